/*
 * Sends a free-form prompt to the backend for a safety check and classification, then either
 * reports the outcome or hands the same prompt to the handler registered for the classified
 * command. A status panel is created after the availability check and is replaced by each later
 * outcome message. On success that panel is removed before the delegated handler runs.
 * Context.SkipGuardian is raised around the delegated call, and the finally block reads it
 * together with analysisPanel to decide whether to restore the stored selection.
 */
using System;
using System.Threading.Tasks;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.ChatWindow;
using global::InlineChat.Logging;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Handles general/unclassified prompts by classifying them using the backend
    /// </summary>
    public class GeneralCommand : CommandBase
    {
        public GeneralCommand(CommandContext context) : base(context) { }

        public override string CommandName => "general";
        public override bool RequiresBackend => true;

        public override async Task ExecuteAsync(GH_Canvas canvas, string arguments, PointF? chatLocation)
        {
            GH_Document document = canvas.Document;
            // Returning here happens before the selection is stored or the start is logged, so
            // nothing is logged for this run.
            if (document == null) return;

            Context.Document = document;
            StoreCurrentSelection(document);
            LogCommandStart(arguments);

            GH_Panel analysisPanel = null;
            // Kept apart from chatLocation and passed to every UpdatePanelMessage call, so each
            // status update is given the same location as the first panel.
            PointF? panelLocation = chatLocation;

            try
            {
                dynamic backendClient = Context.GetBackendClient();
                bool isAvailable;
                // This client is disposed right after the availability probe, and a fresh one is
                // obtained for the classification call below.
                using (backendClient)
                {
                    isAvailable = await backendClient.IsBackendAvailableAsync();
                }

                if (!isAvailable)
                {
                    // The error panel is not stored in analysisPanel, so the finally block neither
                    // restores the selection nor logs "completed" for this path.
                    CommandUtilities.CreatePanelWithMessage(canvas, "Backend service is not available. Please ensure the backend is running.", "Error", chatLocation, Context.CurrentCommand);
                    LogCommandEnd("failed");
                    return;
                }

                // From here on, analysisPanel is non-null, so any return that leaves it set lets
                // the finally block restore the selection.
                analysisPanel = CommandUtilities.CreatePanelWithMessage(canvas, "Classifying your request...", "General", chatLocation, Context.CurrentCommand);

                // Send general command to backend - it handles prompt safety and classification
                GeneralCommandBackendResponse response;
                using (var client = Context.GetBackendClient())
                {
                    response = await client.SendGeneralCommandAsync(arguments);
                }

                // The session error is handled only when a chat output exists. Without one, the
                // response falls through to the rate-limit and Success checks below.
                if (response.IsAuthenticationError && Context.ChatOutput != null)
                {
                    Context.ChatOutput.AddMessage(new ChatMessage(MessageRole.System, 
                        "Your session has expired or your API key is invalid. Please log in again.", 
                        null));
                    Context.ChatOutput.OnCommandComplete(false, null);
                    Context.ChatOutput.ShowLoginView();
                    return;
                }

                // Rate-limit messages go to the chat when it is available and otherwise replace
                // the status panel text.
                if (response.IsRateLimited)
                {
                    if (Context.ChatOutput != null)
                    {
                        Context.ChatOutput.AddMessage(new ChatMessage(MessageRole.System, 
                            response.ErrorMessage, 
                            null));
                        Context.ChatOutput.OnCommandComplete(false, null);
                    }
                    else
                    {
                        analysisPanel = CommandUtilities.UpdatePanelMessage(analysisPanel, canvas, response.ErrorMessage, "Limit reached", Context.CurrentCommand, panelLocation);
                    }
                    LogCommandEnd("rate_limited");
                    return;
                }

                // The checks run in a fixed order: transport success first, then safety, then
                // classification. A failed call is therefore never treated as a blocked or
                // unclassified prompt.
                if (!response.Success)
                {
                    analysisPanel = CommandUtilities.UpdatePanelMessage(analysisPanel, canvas, $"Error: {response.ErrorMessage}", "Error", Context.CurrentCommand, panelLocation);
                    LogCommandEnd("failed");
                    return;
                }

                // Check if the prompt is safe
                if (!response.IsSafe)
                {
                    analysisPanel = CommandUtilities.UpdatePanelMessage(analysisPanel, canvas, 
                        response.ErrorMessage ?? "Your request could not be processed. Please ensure your prompt is related to Grasshopper/Rhino design work.", 
                        "Blocked", Context.CurrentCommand, panelLocation);
                    LogCommandEnd("blocked");
                    return;
                }

                // Check if the backend identified the prompt as unclassified (suggesting slash commands)
                if (!response.IsClassified)
                {
                    // The backend's UserMessage takes priority over the built-in suggestion, and
                    // the original prompt is echoed after a blank line.
                    string suggestionMessage = response.UserMessage ?? "Please use one of the existing slash commands: /ask, /edit, /explain or /script along with your prompt.";
                    suggestionMessage += $"\n\nYour prompt: {arguments}";
                    
                    analysisPanel = CommandUtilities.UpdatePanelMessage(analysisPanel, canvas, suggestionMessage, "Suggestion", Context.CurrentCommand, panelLocation);
                    LogCommandEnd("unclassified");
                    return;
                }

                // Prompt was safe and classified successfully
                string classifiedCommand = response.ClassifiedCommand;
                
                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    DevelopmentLogger.LogInfo("GeneralCommand", "Classification", $"Classified as /{classifiedCommand}");
                }

                // Get the actual command handler
                ICommand commandHandler;
                // A missing registry is treated the same as an unknown command name.
                if (Context.CommandRegistry == null || !Context.CommandRegistry.TryGetValue(classifiedCommand, out commandHandler))
                {
                    analysisPanel = CommandUtilities.UpdatePanelMessage(analysisPanel, canvas, 
                        $"Classified as /{classifiedCommand} but command handler not found.", 
                        "Error", Context.CurrentCommand, panelLocation);
                    LogCommandEnd("failed");
                    return;
                }

                // Show the detected command, then delete the analysis panel
                analysisPanel = CommandUtilities.UpdatePanelMessage(analysisPanel, canvas, 
                    $"Detected command: /{classifiedCommand}. Executing...", 
                    "General", Context.CurrentCommand, panelLocation);
                
                // Setting analysisPanel to null means the finally block neither restores the
                // selection nor logs "completed" on the delegated path.
                if (analysisPanel != null && document != null)
                {
                    document.RemoveObject(analysisPanel, false);
                    analysisPanel = null;
                }

                // Execute the classified command
                // Bypass Guardian post-execution check since GeneralCommand's restore will wipe out new panels
                Context.SkipGuardian = true;
                try
                {
                    // CurrentCommand is switched to the classified name and is not reset
                    // afterward. The arguments and chatLocation are forwarded unchanged.
                    Context.CurrentCommand = classifiedCommand;
                    await commandHandler.ExecuteAsync(canvas, arguments, chatLocation);
                }
                finally
                {
                    // The flag is cleared even when the handler throws, and the exception then
                    // reaches the outer catch. Because analysisPanel is already null at that
                    // point, the error appears in a new panel.
                    Context.SkipGuardian = false;
                }
            }
            catch (Exception ex)
            {
                // The existing status panel is reused when it is still present. Otherwise a new
                // error panel is created at the chat location.
                string errorMessage = $"Error processing your request:\n{ex.Message}";
                if (analysisPanel != null)
                {
                    CommandUtilities.UpdatePanelMessage(analysisPanel, canvas, errorMessage, "Error", Context.CurrentCommand, panelLocation);
                }
                else
                {
                    CommandUtilities.CreatePanelWithMessage(canvas, errorMessage, "Error", chatLocation, Context.CurrentCommand);
                }
                DevelopmentLogger.LogError("GeneralCommand", ex, "Failed to execute general command");
                LogCommandEnd("failed");
            }
            finally
            {
                // The selection is restored only when a status panel remained and the delegated
                // path was not taken.
                if (!Context.SkipGuardian && analysisPanel != null)
                {
                    RestoreSelection(document);
                }
                if (analysisPanel != null)
                {
                    LogCommandEnd("completed");
                }
            }
        }
    }
}
