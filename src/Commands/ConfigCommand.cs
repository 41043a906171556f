/*
 * Reports whether an API key is stored, or stores the key given as the argument, and shows the
 * outcome in a message panel on the canvas. Every run follows one path: record the document in the
 * shared context, save the current selection, log the start, branch on the argument, then restore
 * the selection and log the end in a finally block. The work stays local and is limited to
 * ApiKeyManager calls and panel creation. The command reports itself as disabled.
 */
using System;
using System.Threading.Tasks;
using Grasshopper.GUI.Canvas;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.Configuration;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Handles the /config command for setting up API key configuration
    /// </summary>
    public class ConfigCommand : CommandBase
    {
        /// <summary>
        /// Hands the shared context to the base class; this command keeps no state of its own.
        /// </summary>
        public ConfigCommand(CommandContext context) : base(context)
        {
        }

        public override string CommandName => "config";
        public override bool RequiresBackend => false; // Local configuration only
        /// <summary>
        /// ExecuteAsync does not read this flag itself, so it still runs in full if called
        /// directly.
        /// </summary>
        public override bool IsEnabled => false;

        public override async Task ExecuteAsync(Grasshopper.GUI.Canvas.GH_Canvas canvas, string arguments, System.Drawing.PointF? chatLocation)
        {
            // The document is kept in a local as well as in the context so that the finally block
            // restores the selection on this same document.
            var doc = canvas.Document;
            Context.Document = doc;
            
            // Store selection at command start
            StoreCurrentSelection(doc);
            
            LogCommandStart(arguments);

            // Validation, storing and panel creation are all inside the try, so any exception ends
            // in an error panel instead of leaving the command half done.
            try
            {
                // If no arguments provided, show help information
                if (string.IsNullOrWhiteSpace(arguments))
                {
                    // The status line is worked out fresh on each call and tells only whether a
                    // key exists, never any of its characters.
                    string currentApiKeyStatus = ApiKeyManager.HasStoredApiKey() ? "✅ API key is configured" : "❌ No API key configured";

                    var configHelp = "Configuration Status:\n" +
                        currentApiKeyStatus + "\n\n" +
                        "Usage: /config <your_api_key>\n\n" +
                        "Your API key will be securely encrypted and stored locally.\n" +
                        "Get your API key from your account dashboard.";

                    // chatLocation may be null; it is passed through unchanged to place the panel.
                    CommandUtilities.CreatePanelWithMessage(
                        canvas, 
                        configHelp,
                        "API Key Configuration",
                        chatLocation,
                        Context.CurrentCommand
                    );
                    // Returning here still runs the finally block, so the selection is restored
                    // and the end is logged.
                    return;
                }

                // Process API key configuration
                var apiKey = arguments.Trim();
                
                // Basic validation
                if (apiKey.Length < 10)
                {
                    // The length check runs on the trimmed text, so "  abc123  " counts as 6
                    // characters and is rejected without anything being stored.
                    CommandUtilities.CreatePanelWithMessage(
                        canvas,
                        "❌ Invalid API key format.\nAPI keys should be at least 10 characters long.",
                        "Configuration Error",
                        chatLocation,
                        Context.CurrentCommand
                    );
                    return;
                }

                // Store the API key
                bool success = ApiKeyManager.StoreApiKey(apiKey);

                // StoreApiKey reports failure through its return value; a false result gets its
                // own error panel, separate from the exception path.
                if (success)
                {
                    var successMessage = "✅ API key configured successfully!\n\n" +
                        "Your API key has been securely encrypted and stored.\n" +
                        "You can now use AI commands (/ask, /script, /explain).";

                    CommandUtilities.CreatePanelWithMessage(
                        canvas,
                        successMessage,
                        "Configuration Success",
                        chatLocation,
                        Context.CurrentCommand
                    );

                    // Both logger checks must pass before anything is logged, and the log records
                    // only the key's length, never its value.
                    if (global::InlineChat.Logging.DevelopmentLogger.IsDevelopmentLoggingEnabled && global::InlineChat.Logging.DevelopmentLogger.IsInCommandSession())
                    {
                        global::InlineChat.Logging.DevelopmentLogger.LogOperation("ConfigCommand", $"API key configured via /config command - Length: {apiKey.Length}", null);
                    }
                }
                else
                {
                    CommandUtilities.CreatePanelWithMessage(
                        canvas,
                        "❌ Failed to store API key.\nPlease try again or check the logs for details.",
                        "Configuration Error",
                        chatLocation,
                        Context.CurrentCommand
                    );
                }

                // The method has no other await, so this completes at once.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // The exception is logged before its message is shown to the user in the panel.
                global::InlineChat.Logging.DevelopmentLogger.LogError("ConfigCommand", ex, "Error executing config command");
                CommandUtilities.CreatePanelWithMessage(
                    canvas,
                    $"❌ Error configuring API key:\n{ex.Message}",
                    "Configuration Error",
                    chatLocation,
                    Context.CurrentCommand
                );
            }
            finally
            {
                // Always restore selection when command completes
                RestoreSelection(doc);
                // This line runs on every path, including the early returns and the catch, so each
                // start log has a matching end log.
                LogCommandEnd("completed");
            }
        }
    }
}
