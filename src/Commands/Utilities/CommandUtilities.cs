using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI.Canvas;
using Newtonsoft.Json;
using System.Drawing;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Services;

namespace GH_Plugin.InlineChat.Commands.Utilities
{
    /// <summary>
    /// Utilities for Grasshopper commands including response notification,
    /// panel creation and updates, and clipboard JSON extraction.
    /// Supports dual output to canvas panels and/or chat windows.
    /// </summary>
    public static class CommandUtilities
    {
        /// <summary>When true, skips creating visible GH panels in CreatePanelWithMessage.</summary>
        public static bool SkipPanelCreationForTesting { get; set; } = false;

        /// <summary>
        /// The currently active chat output target. When set, UpdatePanelMessage/CreatePanelWithMessage
        /// write to this output instead of creating GH canvas panels.
        /// </summary>
        public static IChatOutput ActiveChatOutput { get; set; } = null;

        /// <summary>
        /// Set when the running command answers with an error or ends with a failed status; the
        /// executor clears it before each command and hands the outcome to the tutorial.
        /// </summary>
        public static bool CommandFailed { get; set; }

        /// <summary>An "Error" or "Limit reached" panel answers a failed command.</summary>
        private static void NoteFailureTitle(string title) => CommandFailed |= title == "Error" || title == "Limit reached";

        /// <summary>
        /// Shows the "Conversation getting long" notice
        /// when the backend reports that older messages were dropped from the
        /// provided context. Keys off <see cref="ContextInfoResponse.WindowedMessages"/>.
        /// </summary>
        public static void MaybeNotifyConversationGettingLong(IChatOutput output, BackendResponse response)
        {
            var contextInfo = response?.ContextInfo;
            if (output == null || contextInfo == null) return;
            // Fires only when the backend windowed fewer messages than it holds; equal counts mean
            // nothing was dropped.
            if (contextInfo.WindowedMessages >= contextInfo.TotalMessages) return;
            output.NotifyConversationGettingLong();
        }

        #region Panel Management

        private static bool IsProgressMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            // Short single-line text ending in "..." is treated as a transient status and never
            // written to chat, so it cannot overwrite the real reply.
            return message.EndsWith("...") && message.Length < 100 && !message.Contains("\n");
        }

        /// <summary>
        /// Create a properly configured panel with response. If an active chat output is set,
        /// messages are sent to the chat output instead of a canvas panel.
        /// </summary>
        public static GH_Panel CreatePanelWithMessage(GH_Canvas canvas, string message, string title = null, PointF? chatLocation = null, string currentCommand = null)
        {
            NoteFailureTitle(title);
            try
            {
                if (ActiveChatOutput != null)
                {
                    // Chat output takes precedence over the testing flag and over canvas panels.
                    if (IsProgressMessage(message)) return null;
                    ActiveChatOutput.UpdateLastAssistantMessage(message, title);
                    ActiveChatOutput.OnCommandComplete(true);
                    return null;
                }

                if (SkipPanelCreationForTesting) return null;

                var document = canvas.Document;
                if (document == null) return null;

                var panel = new GH_Panel();
                // Test commands keep the default panel nickname.
                bool isTestCommand = currentCommand == "test" || currentCommand == "testbackend";

                // Use configurable panel name
                if (!isTestCommand)
                {
                    var config = PanelConfiguration.Instance;
                    EditorMapper.SetNickName(panel, config.GetPanelName());
                }

                // Add title as a header if provided
                if (!string.IsNullOrEmpty(title))
                {
                    SourceMapper.SetPanelUserText(panel, $"\n=== {title} ===\n\n{message}");
                }
                else
                {
                    SourceMapper.SetPanelUserText(panel, message);
                }

                // Configure appearance for maximum visibility
                panel.Properties.Multiline = true;
                // Wrapping is off, so long lines extend past the panel width instead of breaking.
                panel.Properties.Wrap = false;
                panel.Properties.DrawIndices = false;
                panel.Properties.DrawPaths = false;

                if (chatLocation.HasValue)
                {
                    // Use chat window location
                    panel.CreateAttributes();
                    // Example: a chat location of (100, 50) gives a pivot of (300, 200) and bounds
                    // from (100, 50) to (500, 350).
                    var panelWidth = 400f;
                    var panelHeight = 300f;

                    // Position panel near chat window but not overlapping
                    var bounds = new RectangleF(
                        chatLocation.Value.X,
                        chatLocation.Value.Y,
                        panelWidth,
                        panelHeight
                    );

                    panel.Attributes.Pivot = new PointF(
                        chatLocation.Value.X + panelWidth / 2,
                        chatLocation.Value.Y + panelHeight / 2
                    );
                    panel.Attributes.Bounds = bounds;
                }
                else
                {
                    // Place at current view center
                    panel.CreateAttributes();
                    var clientRect = canvas.ClientRectangle;
                    var screenCenter = new PointF(clientRect.Width / 2f, clientRect.Height / 2f);
                    // The view's screen centre is converted to canvas coordinates so the panel
                    // appears where the user is looking, whatever the zoom and pan.
                    var canvasCenter = canvas.Viewport.UnprojectPoint(screenCenter);

                    // Center the panel on the view
                    var panelWidth = 400f;
                    var panelHeight = 300f;
                    var bounds = new RectangleF(
                        canvasCenter.X - panelWidth / 2,
                        canvasCenter.Y - panelHeight / 2,
                        panelWidth,
                        panelHeight
                    );

                    // Set the panel location
                    panel.Attributes.Pivot = canvasCenter;
                    panel.Attributes.Bounds = bounds;
                }

                // Add to document
                document.AddObject(panel, false);

                // Refresh canvas to show the new panel
                canvas.Refresh();

                // Schedule solution to ensure panel is displayed
                document.ScheduleSolution(10);

                return panel;
            }
            catch (Exception)
            {
                // Any failure yields null, the same as the chat-output and test paths, so callers
                // cannot tell failure from redirection.
                return null;
            }
        }

        /// <summary>
        /// Update an existing panel with new message content in-place.
        /// If an active chat output is set, updates the chat message instead.
        /// </summary>
        public static GH_Panel UpdatePanelMessage(GH_Panel panel, GH_Canvas canvas, string message, string title = null, string currentCommand = null, PointF? originalLocation = null)
        {
            NoteFailureTitle(title);

            // If chat output is active, update the last assistant message
            if (ActiveChatOutput != null)
            {
                // Returns null in chat mode, so callers holding a panel reference lose it.
                if (IsProgressMessage(message)) return null;
                ActiveChatOutput.UpdateLastAssistantMessage(message, title);
                ActiveChatOutput.OnCommandComplete(true);
                return null;
            }

            if (canvas?.Document == null) return null;

            // Check if panel still exists
            if (panel == null || !canvas.Document.Objects.Contains(panel))
            {
                // Panel was deleted, create new one
                return CreatePanelWithMessage(canvas, message, title, originalLocation, currentCommand);
            }

            bool isTestCommand = currentCommand == "test" || currentCommand == "testbackend";
            // Unlike panel creation, the nickname is only reset when a command name is given.
            if (!isTestCommand && !string.IsNullOrEmpty(currentCommand))
            {
                // Also improve the visual appearance using configurable name
                var config = PanelConfiguration.Instance;
                panel.NickName = config.GetPanelName();
            }

            if (!string.IsNullOrEmpty(title))
            {
                panel.UserText = $"\n=== {title} ===\n\n{message}";
            }
            else
            {
                panel.UserText = message;
            }

            // Expiring the panel makes it redraw the new text.
            ComponentMapper.ExpireSolution(panel, true);
            canvas.Refresh();

            return panel;
        }
        #endregion

        #region JSON Extraction

        /// <summary>
        /// Extract JSON content from response text (handles markdown formatting)
        /// </summary>
        public static string ExtractJsonFromResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
                return null;

            try
            {
                // Look for JSON content between ```json and ``` or just try to parse as JSON
                var trimmed = response.Trim();

                if (trimmed.StartsWith("```json"))
                {
                    var startIndex = trimmed.IndexOf("```json") + 7;
                    // Uses the last fence, so text after an inner fence is included up to the
                    // final closing backticks.
                    var endIndex = trimmed.LastIndexOf("```");
                    if (endIndex > startIndex)
                    {
                        return trimmed.Substring(startIndex, endIndex - startIndex).Trim();
                    }
                }
                else if (trimmed.StartsWith("```") && trimmed.Contains("{"))
                {
                    // Look for generic code block containing JSON
                    var startIndex = trimmed.IndexOf("{");
                    // Last close brace in the block, so trailing prose containing a brace would be
                    // swallowed.
                    var endIndex = trimmed.LastIndexOf("}");
                    if (startIndex >= 0 && endIndex > startIndex)
                    {
                        return trimmed.Substring(startIndex, endIndex - startIndex + 1);
                    }
                }
                else if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
                {
                    // Assume entire response is JSON
                    return trimmed;
                }

                // Try to find JSON object anywhere in the response
                var jsonStart = response.IndexOf("{");
                // From the first open brace to the last close brace; several objects in one reply
                // come back as one invalid span.
                var jsonEnd = response.LastIndexOf("}");
                if (jsonStart >= 0 && jsonEnd > jsonStart)
                {
                    return response.Substring(jsonStart, jsonEnd - jsonStart + 1);
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion
    }
}
