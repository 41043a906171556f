/*
 * Runs the feedback chat command: it sends the user's text to the backend and reports the outcome
 * in a canvas panel. ExecuteAsync puts the canvas document into the shared context and saves the
 * current selection. It then rejects empty input, checks that the backend is available with one
 * client, and sends the trimmed text through a second client. A panel first shows a pending
 * message and is then updated with success or error text. Authentication failures are reported
 * through the chat output instead, which is told the command failed and shown the login view.
 */
using System;
using System.Threading.Tasks;
using GH_Plugin.InlineChat.Commands.Utilities;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Command to submit user feedback about the plugin
    /// </summary>
    public class FeedbackCommand : CommandBase
    {
        public FeedbackCommand(CommandContext context) : base(context)
        {
        }

        public override string CommandName => "feedback";

        public override bool RequiresBackend => true;

        public override async Task ExecuteAsync(GH_Canvas canvas, string arguments, System.Drawing.PointF? chatLocation)
        {
            var doc = canvas.Document;
            // Without a document the command ends silently, before any selection is stored or
            // anything is logged.
            if (doc == null) return;
            
            // Assigned before the selection is stored and the start is logged, so both run with
            // this canvas's document in the context.
            this.Context.Document = doc;
            StoreCurrentSelection(doc);
            LogCommandStart(arguments);
            
            try
            {
                // Check if feedback text was provided
                if (string.IsNullOrWhiteSpace(arguments))
                {
                    // Whitespace-only arguments count as empty, so nothing is sent and the panel
                    // only shows usage text.
                    CommandUtilities.CreatePanelWithMessage(
                        canvas,
                        "❌ Please provide your feedback message.\n\nUsage: /feedback Your feedback message here",
                        "Feedback",
                        chatLocation,
                        this.Context.CurrentCommand
                    );
                    LogCommandEnd("failed - no feedback text");
                    return;
                }
                
                // This client is disposed at the end of the using block, before the status panel
                // exists; the actual submission gets a fresh client further down.
                using (var client = this.Context.GetBackendClient())
                {
                    if (!await client.IsBackendAvailableAsync())
                    {
                        CommandUtilities.CreatePanelWithMessage(
                            canvas,
                            "❌ Backend service is not available. Please ensure the backend is running.",
                            "Error",
                            chatLocation,
                            this.Context.CurrentCommand
                        );
                        LogCommandEnd("failed - backend unavailable");
                        return;
                    }
                }
                
                // Keep track of the chat location
                var currentChatLocation = chatLocation;
                
                // Create a panel to show feedback submission status
                var statusPanel = CommandUtilities.CreatePanelWithMessage(
                    canvas,
                    "⏳ Submitting your feedback...",
                    "Feedback",
                    chatLocation,
                    this.Context.CurrentCommand
                );
                
                // The inner handler catches failures from the send itself, so the pending panel is
                // updated in place instead of the outer handler creating a second panel.
                try
                {
                    using var feedbackClient = this.Context.GetBackendClient();
                    // Send the feedback
                    var result = await feedbackClient.SendFeedbackAsync(arguments.Trim(), this.Context.CancellationToken);
                    
                    // Check for authentication errors
                    if (result != null && result.IsAuthenticationError && this.Context.ChatOutput != null)
                    {
                        // Add system message about expired session
                        this.Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                            ChatWindow.MessageRole.System, 
                            "Your session has expired or your API key is invalid. Please log in again.", 
                            null));
                        
                        // Notify command complete with failure to reset status
                        this.Context.ChatOutput.OnCommandComplete(false, null);
                        
                        // Show login view
                        this.Context.ChatOutput.ShowLoginView();
                        
                        // This path leaves the status panel showing the pending message and writes
                        // no end log entry, though the finally block still restores the selection.
                        // If ChatOutput is null, an authentication error falls through to the
                        // generic failure branch below.
                        return;
                    }
                    
                    // A null result fails this check and is treated as a failed submission.
                    if (result?.Success == true)
                    {
                        // Update the status panel to show success
                        statusPanel = CommandUtilities.UpdatePanelMessage(
                            statusPanel,
                            canvas,
                            "✅ Thank you for your feedback!\n\nYour feedback has been successfully logged and will help us improve the plugin.",
                            "Feedback",
                            this.Context.CurrentCommand,
                            currentChatLocation
                        );
                        
                        LogCommandEnd("success");
                    }
                    else
                    {
                        // For a null result, or a result without an error message, the panel reads
                        // "Unknown error occurred".
                        var errorMessage = result?.ErrorMessage ?? "Unknown error occurred";
                        
                        // Update the status panel to show error
                        statusPanel = CommandUtilities.UpdatePanelMessage(
                            statusPanel,
                            canvas,
                            string.Format("❌ Failed to submit feedback:\n{0}\n\nPlease try again later or contact support.", errorMessage),
                            "Feedback",
                            this.Context.CurrentCommand,
                            currentChatLocation
                        );
                        
                        LogCommandEnd("failed - api error");
                    }
                }
                catch (Exception ex)
                {
                    // The log context "API call failed" marks errors raised during the send,
                    // separate from the outer handler's message.
                    global::InlineChat.Logging.DevelopmentLogger.LogError("FeedbackCommand", ex, "API call failed");
                    
                    // Update the status panel to show error
                    statusPanel = CommandUtilities.UpdatePanelMessage(
                        statusPanel,
                        canvas,
                        $"❌ Failed to submit feedback:\n{ex.Message}\n\nPlease try again later or contact support.",
                        "Error",
                        this.Context.CurrentCommand,
                        currentChatLocation
                    );
                    
                    LogCommandEnd("failed - exception");
                }
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError("FeedbackCommand", ex, "Feedback command failed");
                // Reached by failures outside the send, such as the availability check or creating
                // the pending panel. It places a new panel at the original chat location.
                CommandUtilities.CreatePanelWithMessage(
                    canvas,
                    $"❌ Error submitting feedback:\n{ex.Message}",
                    "Error",
                    chatLocation,
                    this.Context.CurrentCommand
                );
                LogCommandEnd("failed - general exception");
            }
            finally
            {
                // Runs after every return and exception inside the try, including the empty-input,
                // backend-unavailable and authentication exits, so the selection saved at the
                // start is always restored.
                RestoreSelection(doc);
            }
        }
    }
}
