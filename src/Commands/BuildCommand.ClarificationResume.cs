/*
 * Resumes a Build that paused for clarification. It gathers the component schemas picked in the
 * answers, sends them with the paused state to the backend client, and passes the response to the
 * orchestration loop. The outcome is reported through the supplied TaskCompletionSource, and any
 * failure is also posted to the chat output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using InlineChat.Logging;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.UI;

namespace GH_Plugin.InlineChat.Commands
{
    public partial class BuildCommand : CommandBase
    {
        private async Task SafeResumeClarificationAsync(
            EditPausedState pausedState,
            Dictionary<string, ClarificationAnswer> answers,
            bool skipped,
            GH_Canvas canvas,
            GH_Document document,
            string originalUserPrompt,
            IReadOnlyList<string> displayNames,
            TaskCompletionSource<bool> tcs)
        {
            try
            {
                string selectedSchemas = null;
                // When the user skipped, no schemas are collected and null is sent, even if the
                // answers carry some.
                if (!skipped)
                {
                    var schemas = answers.Values
                        .Where(a => !string.IsNullOrEmpty(a.SelectedComponentsSchema))
                        .Select(a => a.SelectedComponentsSchema)
                        .ToList();
                    // With no schemas the value stays null rather than an empty string. Two
                    // answers with schemas A and B give "A\nB".
                    if (schemas.Count > 0)
                        selectedSchemas = string.Join("\n", schemas);
                }

                BackendResponse response;
                // The client is dynamic so that a test client can stand in. The using block
                // disposes it after this single call, so it must convert to IDisposable at
                // runtime.
                using (dynamic client = Context.GetBackendClient())
                {
                    response = await client.ResumeBuildAfterClarificationAsync(
                        pausedState, answers, skipped, selectedSchemas, Context.CancellationToken);
                }

                SyncContextFromResponse(response);
                await DriveOrchestrationLoopAsync(canvas, document, response, originalUserPrompt, displayNames);
                // TrySet calls do not throw if the task was already completed elsewhere.
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BuildCommand", ex, "Failed in SafeResumeClarificationAsync");
                Context.ChatOutput?.AddMessage(new ChatMessage(MessageRole.System, "Failed to resume Build after clarification: " + ex.Message));
                Context.ChatOutput?.OnCommandComplete(false, null);
                tcs.TrySetException(ex);
            }
        }
    }
}
