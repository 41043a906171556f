/*
 * Base class for chat commands that holds the shared CommandContext and gives subclasses helpers.
 * These build the selection-limit message, save and restore the canvas selection by instance GUID,
 * log command sessions, and capture a document snapshot before a definition-changing command runs.
 * RestoreSelection only acts on what an earlier StoreCurrentSelection saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.GUI.Canvas;
using InlineChat.Logging;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.UI;

namespace GH_Plugin.InlineChat.Commands
{
    public abstract class CommandBase : ICommand
    {
        /// <summary>
        /// Used in SelectionLimitExceededMessage. With 85 objects selected, the message reads "up
        /// to 70" and "You have selected 85".
        /// </summary>
        public const int MaxSelectedObjects = 70;

        protected readonly CommandContext Context;
        public abstract string CommandName { get; }
        public abstract bool RequiresBackend { get; }
        public abstract Task ExecuteAsync(GH_Canvas canvas, string arguments, PointF? chatLocation);

        protected static string SelectionLimitExceededMessage(int selectedCount)
        {
            return $"Selection limit exceeded.\n\n" +
                   $"You can select up to {MaxSelectedObjects} objects as context for a command. " +
                   $"You have selected {selectedCount}.\n\n" +
                   $"Please reduce your selection and try again.";
        }

        protected CommandBase(CommandContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public virtual bool IsEnabled => true;
        public virtual bool ModifiesDefinition => false;

        protected void StoreCurrentSelection(GH_Document document)
        {
            // The list is cleared first, so a null document leaves it empty and a later
            // RestoreSelection does nothing.
            Context.SavedSelection.Clear();
            if (document != null)
            {
                var selected = SDK.Mappers.DocumentMapper.GetSelectedObjects(document);
                Context.SavedSelection.AddRange(selected.Select(obj => SDK.Mappers.ComponentMapper.GetInstanceGuid(obj)));
            }
        }

        protected void RestoreSelection(GH_Document document)
        {
            if (document == null || !Context.SavedSelection.Any()) return;
            // GUIDs that no longer resolve, such as objects deleted since they were stored, are
            // skipped. Any exception is swallowed, so restoring never fails the command.
            try
            {
                SDK.Mappers.DocumentMapper.DeselectAll(document);
                foreach (var guid in Context.SavedSelection)
                {
                    var obj = SDK.Mappers.DocumentMapper.FindObject(document, guid);
                    if (obj != null) SDK.Mappers.EditorMapper.SetSelected(obj, true);
                }
                SDK.Mappers.DocumentMapper.ScheduleSolution(document, 0);
            }
            catch (Exception) { }
        }

        protected void LogCommandStart(string arguments)
        {
            DevelopmentLogger.StartCommandSession(CommandName, CommandName, arguments, arguments);
        }

        protected void LogCommandEnd(string status = "completed")
        {
            // The flag is only set here, never cleared. Any status other than "completed",
            // "complete" or "success", for example "cancelled", sets it, and later successful
            // commands leave it true.
            Utilities.CommandUtilities.CommandFailed |= status != "completed" && status != "complete" && status != "success";
            DevelopmentLogger.EndCommandSession(status);
        }

        protected void CapturePreExecutionSnapshot()
        {
            // A snapshot is taken only for commands that override ModifiesDefinition to true and
            // report to a ChatWindowForm.
            if (!ModifiesDefinition) return;
            if (!(Context.ChatOutput is ChatWindowForm frm)) return;

            var session = frm.Session;
            var lastUserMsg = session.Messages.FindLast(m => m.Role == MessageRole.User);
            if (lastUserMsg == null) return;

            // The snapshot is keyed by the latest user message id and an existing one is kept.
            // Several commands from one message therefore keep the state from before the first of
            // them.
            if (session.SnapshotStore.HasSnapshot(lastUserMsg.Id)) return;

            if (!session.SnapshotStore.CaptureSnapshot(lastUserMsg.Id, Context.Document,
                    session.ConversationId, session.Messages.IndexOf(lastUserMsg)))
            {
                DevelopmentLogger.LogWarning("CommandBase", "Failed to capture pre-execution snapshot");
            }
        }
    }
}
