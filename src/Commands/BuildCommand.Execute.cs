using GH_Plugin.InlineChat.ChatWindow;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// /build command — takes a textual intent and drives the full agentic loop
    /// to construct the resulting Grasshopper graph from scratch.
    /// </summary>
    public partial class BuildCommand : CommandBase
    {
        public override async Task ExecuteAsync(Grasshopper.GUI.Canvas.GH_Canvas canvas, string arguments, System.Drawing.PointF? chatLocation)
        {
            var document = canvas.Document;
            if (document == null) return;

            Context.Document = document;
            // The current selection is stored here so the finally block can put it back.
            StoreCurrentSelection(document);
            LogCommandStart(arguments);

            // The snapshot is taken before argument validation, so it is captured even for runs
            // that fail immediately.
            CapturePreExecutionSnapshot();

            if (string.IsNullOrWhiteSpace(arguments))
            {
                Context.ChatOutput?.AddMessage(new ChatMessage(MessageRole.System, "Please provide a Build prompt. Example: `/build add a sphere of radius 2 and a Python script that prints its volume`."));
                Context.ChatOutput?.OnCommandComplete(false);
                LogCommandEnd("failed");
                return;
            }

            var selectedObjects = SDK.Mappers.DocumentMapper.GetSelectedObjects(document);
            // The limit is exclusive: exactly 70 selected objects are still accepted.
            if (selectedObjects.Count > MaxSelectedObjects)
            {
                Context.ChatOutput?.AddMessage(new ChatMessage(MessageRole.Error, SelectionLimitExceededMessage(selectedObjects.Count)));
                Context.ChatOutput?.OnCommandComplete(false);
                LogCommandEnd("failed");
                return;
            }

            try
            {
            using (var availabilityClient = Context.GetBackendClient())
            {
                // The availability check uses its own client, which is disposed before the
                // planning request opens a new one.
                if (!await availabilityClient.IsBackendAvailableAsync())
                {
                    Context.ChatOutput?.AddMessage(new ChatMessage(MessageRole.System, "Backend service is not available. Please ensure the backend is running."));
                    Context.ChatOutput?.OnCommandComplete(false);
                    LogCommandEnd("failed");
                    return;
                }
            }

            {
                var (databaseIncluded, databaseSummary) = await Utilities.ComponentDatabaseUpload.PrepareAsync(Context.ChatOutput);

                var (initialSchemaSeed, initialSchemaSeedGuids) =
                    await BuildInitialSelectionSchemaAsync(document);

                var selectedPluginNames = Context.ChatOutput?.GetSelectedPluginDisplayNames();
                var selectedSubPluginNames = Context.ChatOutput?.GetSelectedSubPluginDisplayNames();

                Context.ChatOutput?.ShowLoading("Planning your Build run...");
                Services.BackendResponse response;
                using (var backendClient = Context.GetBackendClient())
                {
                    response = await backendClient.SendBuildPlannerAsync(
                        arguments,
                        initialSchemaSeed,
                        databaseIncluded,
                        databaseSummary,
                        conversationId: Context.ConversationId,
                        selectedPluginNames: selectedPluginNames,
                        userMessageId: Context.UserMessageId,
                        attachedFileIds: Context.AttachedFileIds,
                        initialSchemaSeedGuids: initialSchemaSeedGuids,
                        selectedSubPluginNames: selectedSubPluginNames,
                        cancellationToken: Context.CancellationToken);
                }

                // Context is synced from the response before the authentication check, so the
                // authentication error path also sees the updated context.
                SyncContextFromResponse(response);

                // The catalogue is confirmed as sent only when it was included in this request and
                // the request succeeded.
                if (databaseIncluded && response.Success)
                {
                    GH_Plugin.InlineChat.Database.AssemblyVersionTracker.ConfirmDatabaseSent();
                }

                // Authentication errors stop the run before any construction steps are executed.
                if (response.IsAuthenticationError)
                {
                    ShowAuthErrorAndReturn();
                    return;
                }

                await DriveOrchestrationLoopAsync(canvas, document, response, arguments,
                    selectedPluginNames);
            }
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(nameof(BuildCommand), ex, "Unhandled exception in /build");
                Services.Telemetry.ReportError("build_command", "Unhandled exception in /build", ex, Context?.RunId);
                Context.ChatOutput?.AddMessage(new ChatMessage(MessageRole.System, "Error executing Build command:\n" + ex.Message));
                Context.ChatOutput?.OnCommandComplete(false);
                LogCommandEnd("failed");
            }
            finally
            {
                // Runs on every exit from the try block, including the early return when the
                // backend is unavailable. The earlier validation returns happen before the try, so
                // this does not run for them.
                RestoreSelection(document);
            }
        }

#if BUILDCOMMAND_LEGACY // a third RunSubTaskAsync (a polling loop nothing calls; built: BuildCommand.RunSubTask.cs), left out of the build
        private async Task RunSubTaskAsync(
            Grasshopper.Kernel.GH_Document document,
            Guid scriptGuid,
            int subTaskIndex,
            int firstErrorCount)
        {
            // Polls up to 18 times and stops as soon as the script shows more errors than
            // firstErrorCount. If no new errors appear, it simply returns after the last delay.
            for (int i = 0; i < 18; i++)
            {
                if (ScriptHasNewErrors(scriptGuid, firstErrorCount))
                    break;
                // Backoff schedule: 100 ms for the first six tries, 250 ms for the next six, then
                // 500 ms. The full wait is 6×100 + 6×250 + 6×500 = 5100 ms before giving up.
                int delayMs = i < 6 ? 100 : i < 12 ? 250 : 500;
                await System.Threading.Tasks.Task.Delay(delayMs);
            }
        }
#endif // BUILDCOMMAND_LEGACY
    }
}
