/*
 * Handles the ask command. It checks the prompt and the selection, confirms the backend is
 * reachable, builds a minimal graph of the document or selection as JSON, and sends that JSON with
 * the question and chat context to the backend. The result is shown in a canvas panel or in the
 * chat. ExecuteAsync drives the flow and hands the response to HandleAskResponseAsync, which
 * dispatches on its status. When the backend pauses for clarification, ShowAskClarificationAsync
 * shows the questions and SafeResumeAskClarificationAsync sends the answers back, passing the new
 * response into HandleAskResponseAsync again, so the loop can repeat. Conversation id, run id,
 * cancellation token and chat output are shared across these calls through Context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI.Canvas;
using System.Drawing;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Database;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.UI;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// /ask prompt - Ask a question about the current Grasshopper state
    /// </summary>
    public class AskCommand : CommandBase
    {
        public AskCommand(CommandContext context) : base(context) { }

        public override string CommandName => "ask";

        // Requires backend
        public override bool RequiresBackend => true;

        /// <summary>
        /// Runs the whole ask flow. The early exits before the try block (no document, empty
        /// prompt, too many selected objects) return without reaching the finally block that
        /// restores the selection.
        /// </summary>
        public override async Task ExecuteAsync(GH_Canvas canvas, string arguments, PointF? chatLocation)
        {
            // A canvas with no document ends the command silently, before anything is logged or
            // stored.
            GH_Document? document = canvas.Document;
            if (document == null)
                return;

            // Store document in context
            Context.Document = document;

            // The selection is captured before any work so the finally block can put it back after
            // the backend stage, whatever its outcome.
            StoreCurrentSelection(document);
            LogCommandStart(arguments);

            // Strips every occurrence of the flag from the prompt, e.g. "explain this graph
            // --save" becomes "explain this graph" with saving turned on.
            bool shouldSaveToFile = false;
            if (!string.IsNullOrWhiteSpace(arguments) && arguments.Contains("--save"))
            {
                shouldSaveToFile = true;
                arguments = arguments.Replace("--save", "").Trim();
            }

            // Runs after the flag is removed, so a prompt of only "--save" ends up empty and gets
            // this usage panel.
            if (string.IsNullOrWhiteSpace(arguments))
            {
                CommandUtilities.CreatePanelWithMessage(canvas, "❌ Please provide a question or prompt.\n\nUsage: /ask <your question>\n\nExample: /ask How do I create a parametric surface from curves?", "Error", chatLocation, Context.CurrentCommand);
                LogCommandEnd("failed");
                return;
            }

            var selectedObjects = DocumentMapper.GetSelectedObjects(document);
            // The cap comes from the base class. Exceeding it is reported in the chat rather than
            // on the canvas, and the command is marked as not successful.
            if (selectedObjects.Count > MaxSelectedObjects)
            {
                Context.ChatOutput?.AddMessage(new ChatMessage(MessageRole.Error, SelectionLimitExceededMessage(selectedObjects.Count)));
                Context.ChatOutput?.OnCommandComplete(false);
                LogCommandEnd("failed");
                return;
            }

            try
            {
                bool isBackendAvailable;
                // The client is dynamic, so its methods bind at runtime. It is disposed right
                // after the availability check, and a fresh client is taken later for the actual
                // request.
                using (dynamic backendClient = Context.GetBackendClient())
                {
                    isBackendAvailable = await backendClient.IsBackendAvailableAsync();
                }

                if (!isBackendAvailable)
                {
                    // This return sits inside the try block, so the finally block still restores
                    // the selection and logs the end.
                    CommandUtilities.CreatePanelWithMessage(canvas, "❌ Backend service is not available. Please ensure the backend is running.", "Error", chatLocation, Context.CurrentCommand);
                    return;
                }

                // Decide whether to upload the bundled component database.
                var (forceDatabaseUpload, sentDb) = await ComponentDatabaseUpload.PrepareAsync(Context.ChatOutput);

                // Collected once per run and sent alongside the schema.
                var systemInfoJson = SystemInformationCollector.CollectSystemInformation();

                // Step 1: Capture the complete Grasshopper document or selection as JSON
                var schemaStart = DateTime.Now;
                DefinitionGraphNetwork? schema = null;
                string? schemaJson = null;
                try
                {
                    // Builds a minimal graph network. Passing the selected objects lets the schema
                    // record which components are selected, which the later log line reports as
                    // the selected count.
                    var networkBuilder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                    var selectedIdsForSchema = DocumentMapper.GetSelectedObjects(document);
                    schema = networkBuilder.Build("", selectedIdsForSchema);
                    schemaJson = GraphNetworkSchemaExtractor.ToJson(GraphNetworkSchemaExtractor.ExtractSchema(schema));
                }
                catch (Exception ex)
                {
                    // Propagate to outer catch, which surfaces the error as a panel.
                    throw new Exception($"Failed to execute command: {ex.Message}", ex);
                }

                // Guards against Build returning null without throwing. Everything after this line
                // dereferences the schema.
                if (schema == null)
                {
                    throw new Exception("Failed to execute command");
                }

                // Each update returns a panel that replaces the held reference, so later updates
                // always target whatever panel the helper last returned.
                var panel = CommandUtilities.CreatePanelWithMessage(canvas, "Thinking...", "AI Explanation", chatLocation, Context.CurrentCommand);

                panel = CommandUtilities.UpdatePanelMessage(panel, canvas, "Processing your question...", "AI Explanation", Context.CurrentCommand, chatLocation);

                // The size is characters divided by 1024, e.g. a 5120-character schema logs as
                // 5.0KB. The build time is measured from before the network builder was created.
                DevelopmentLogger.LogInfo("AskCommand", $"schema: {schema.Nodes?.Count ?? 0} components ({schema.SelectedComponentIds?.Count ?? 0} selected), {schema.Edges?.Count ?? 0} edges, {schema.SuperNodes?.Count ?? 0} groups, {(schemaJson?.Length ?? 0) / 1024.0:F1}KB, build {(long)(DateTime.Now - schemaStart).TotalMilliseconds}ms");

                panel = CommandUtilities.UpdatePanelMessage(panel, canvas, "Generating AI response...", "AI Explanation", Context.CurrentCommand, chatLocation);

                // Get selected plugin display names from dropdown (tier 0 focus)
                var pluginDisplayNames = Context.ChatOutput?.GetSelectedPluginDisplayNames();

                // Get selected sub-plugin display names from dropdown (tier 1 focus)
                var subPluginDisplayNames = Context.ChatOutput?.GetSelectedSubPluginDisplayNames();

                // A new run id is set before sending so the feedback prompt has a fallback.
                // HandleAskResponseAsync replaces it if the backend returns its own.
                var runId = Guid.NewGuid().ToString();
                Context.RunId = runId;

                Services.BackendResponse backendResponse;
                using (dynamic backendClient = Context.GetBackendClient())
                {
                    // The call is dynamic, so the argument order must match the client's parameter
                    // list. A mismatch only fails at runtime and lands in the outer catch.
                    backendResponse = await backendClient.SendAskCommandAsync(
                        schemaJson,
                        arguments,
                        systemInfoJson,
                        Context.SkipGuardian,
                        Context.ConversationId,
                        pluginDisplayNames,
                        Context.UserMessageId,
                        Context.AttachedFileIds,
                        forceDatabaseUpload,
                        sentDb,
                        runId,
                        subPluginDisplayNames,
                        Context.CancellationToken);
                }

                // Only relevant when the database upload was forced. A reported database error
                // goes to the chat without failing the ask, and only a successful response with no
                // database error confirms that the database was sent.
                if (forceDatabaseUpload)
                {
                    string? dbError = ComponentDatabaseUpload.ReadDbError(backendResponse);
                    if (dbError != null)
                    {
                        Context.ChatOutput?.AddMessage(new ChatMessage(MessageRole.Error,
                            $"Component database initialization failed, so component search may be unavailable. {dbError}"));
                    }
                    else if (backendResponse.Success)
                    {
                        AssemblyVersionTracker.ConfirmDatabaseSent();
                    }
                }

                // After this the handler owns the panel. Clearing the local reference leaves the
                // panel untouched and only drops this method's hold on it.
                await HandleAskResponseAsync(canvas, document, backendResponse, panel, chatLocation, shouldSaveToFile);
                panel = null;
            }
            catch (Exception ex)
            {
                // Catches failures from schema building, the backend calls, the handler, and any
                // exception set on the clarification task. They are shown as a new panel rather
                // than through the existing one.
                string errorMessage = $"❌ Error generating AI response:\n{ex.Message}";
                var panel = CommandUtilities.CreatePanelWithMessage(canvas, errorMessage, null, chatLocation, Context.CurrentCommand);
                LogCommandEnd("failed");
            }
            finally
            {
                // Restores the selection captured at the start, on success or failure, once the
                // try block has been entered.
                RestoreSelection(document);
                LogCommandEnd("completed");
            }
        }

        /// <summary>
        /// Handle an ask backend response asynchronously.
        /// </summary>
        private async Task HandleAskResponseAsync(GH_Canvas canvas, GH_Document document, Services.BackendResponse response, Grasshopper.Kernel.Special.GH_Panel panel, PointF? originalLocation, bool shouldSaveToFile)
        {
            // Account problems are checked before the status and take precedence over it. Each of
            // these checks requires a chat output; without one, the flags fall through to the
            // status switch below.
            if (response.IsAuthenticationError && Context.ChatOutput != null)
            {
                Context.ChatOutput.AddMessage(new ChatMessage(
                    MessageRole.System,
                    "Your session has expired or your API key is invalid. Please log in again."));
                Context.ChatOutput.OnCommandComplete(false);
                Context.ChatOutput.ShowLoginView();
                return;
            }

            if (response.IsSessionExpired && Context.ChatOutput != null)
            {
                Context.ChatOutput.AddMessage(new ChatMessage(
                    MessageRole.System,
                    "This paused session has expired. Please re-send your prompt to start over."));
                Context.ChatOutput.OnCommandComplete(false);
                return;
            }

            if (response.IsProfileIncomplete && Context.ChatOutput != null)
            {
                Context.ChatOutput.AddMessage(new ChatMessage(
                    MessageRole.System,
                    response.ErrorMessage ?? "Please complete your account profile to continue using Ant."));
                Context.ChatOutput.OnCommandComplete(false);
                Context.ChatOutput.ShowProfileCompletionView(response.ProfileStatus);
                return;
            }

            // Adopts the backend's conversation id and mirrors it into the chat output so both
            // report the same conversation on the next request.
            if (!string.IsNullOrEmpty(response.ConversationId))
            {
                Context.ConversationId = response.ConversationId;
                // Keep context and chat output in sync
                if (Context.ChatOutput != null)
                {
                    Context.ChatOutput.ConversationId = response.ConversationId;
                }
            }

            if (!string.IsNullOrEmpty(response.RunId))
            {
                Context.RunId = response.RunId;
            }

            // Called for every response that gets past the account checks, whatever its status.
            CommandUtilities.MaybeNotifyConversationGettingLong(Context.ChatOutput, response);

            // Each status has its own terminal rendering. Only "awaiting_clarification" leads to
            // another backend round trip.
            switch (response.Status)
            {
                // Reported in the chat when there is one, otherwise written into the canvas panel.
                case "cancelled":
                    if (Context.ChatOutput != null)
                    {
                        Context.ChatOutput.AddMessage(new ChatMessage(MessageRole.System, "Request cancelled."));
                        Context.ChatOutput.OnCommandComplete(false);
                    }
                    else
                    {
                        CommandUtilities.UpdatePanelMessage(panel, canvas, "Request cancelled.", "Cancelled", Context.CurrentCommand, originalLocation);
                    }
                    LogCommandEnd("cancelled");
                    break;

                case "usage_limit_exceeded":
                    if (Context.ChatOutput != null)
                    {
                        Context.ChatOutput.AddMessage(new ChatMessage(MessageRole.System, response.ErrorMessage ?? "Usage limit reached."));
                        Context.ChatOutput.OnCommandComplete(false);
                    }
                    else
                    {
                        CommandUtilities.UpdatePanelMessage(panel, canvas, response.ErrorMessage ?? "Usage limit reached.", "Limit reached", Context.CurrentCommand, originalLocation);
                    }
                    break;

                case "complete":
                    {
                        // Saving failures do not fail the command. The error is appended to the
                        // response text, so the answer is still shown.
                        string content = response.Content;

                        if (shouldSaveToFile)
                        {
                            try
                            {
                                var savedPath = SaveResponseToFile(document, response.Content);
                                content = response.Content + "\n\n Saved to: " + savedPath;
                            }
                            catch (Exception ex)
                            {
                                DevelopmentLogger.LogError("AskCommand", $"Failed to save response to file: {ex.Message}");
                                content = response.Content + "\n\n❌ Error saving file: " + ex.Message;
                            }
                        }

                        CommandUtilities.UpdatePanelMessage(panel, canvas, content, "AI Explanation", Context.CurrentCommand, originalLocation);

                        if (response.AskForRating)
                        {
                            // Uses the backend's run id when present, otherwise the one stored on
                            // the context.
                            Context.ChatOutput?.AddResponseFeedbackPrompt(response.RunId ?? Context.RunId);
                        }
                        break;
                    }

                case "awaiting_clarification":
                    {
                        // Without a paused state there is nothing to resume, so the user is asked
                        // to re-send.
                        if (response.PausedState == null)
                        {
                            CommandUtilities.UpdatePanelMessage(panel, canvas, "Ask paused for clarification but returned no questions. Please re-send your prompt.", "Error", Context.CurrentCommand, originalLocation);
                            break;
                        }

                        // Awaited so this handler finishes only after the user answers, skips or
                        // cancels and any resumed request has been handled.
                        await ShowAskClarificationAsync(canvas, document, response, panel, originalLocation, shouldSaveToFile);
                        break;
                    }

                case "blocked_by_guardian":
                case "failed":
                default:
                    // Any status other than complete / cancelled / usage_limit_exceeded /
                    // awaiting_clarification is a failure. Anchor the final else here so
                    // an unknown/future status doesn't fall through to the success path
                    // and report "complete". Unknown statuses are diagnosed to the log
                    // rather than surfaced as a raw value in the user-facing error.
                    if (response.Status != "failed" && response.Status != "blocked_by_guardian")
                    {
                        DevelopmentLogger.LogWarning("AskCommand", "HandleAskResponseAsync", $"Unexpected response.Status='{response.Status}'; treating as failure.");
                    }
                    // A null ErrorMessage leaves the second line of the panel empty.
                    string errorMessage = $"❌ Error from backend:\n{response.ErrorMessage}";
                    CommandUtilities.UpdatePanelMessage(panel, canvas, errorMessage, "Error", Context.CurrentCommand, originalLocation);
                    break;
            }
        }

        /// <summary>
        /// Render clarification intake questions onto the unified chat. The user
        /// answers (or skips) to resume. The spinner panel stays up while the chat
        /// waits on the user, and a cancellation during that wait dismisses the
        /// questions and ends the command.
        /// </summary>
        private Task ShowAskClarificationAsync(GH_Canvas canvas, GH_Document document, Services.BackendResponse response, GH_Panel panel, PointF? originalLocation, bool shouldSaveToFile)
        {
            // The caller has already checked that PausedState is not null.
            var pausedState = response.PausedState!;
            // Bridges the chat's callback-based questions into a task the caller can await. It
            // completes with true after a resume, false on cancellation, or with the resume's
            // exception.
            var tcs = new TaskCompletionSource<bool>();

            // If the token is cancelled while the questions are waiting, the questions are
            // dismissed and the task completes with false. TrySetResult keeps a later resume from
            // throwing on an already completed source.
            var stopWhilePaused = Context.CancellationToken.Register(() =>
            {
                Context.ChatOutput?.DismissClarification("Request cancelled.");
                Context.ChatOutput?.OnCommandComplete(false);
                tcs.TrySetResult(false);
            });

            if (Context.ChatOutput != null)
            {
                Context.ChatOutput.ShowClarificationQuestions(
                    pausedState.Questions,
                    pausedState.Context,
                    answers =>
                    {
                        // Unregistering first means a cancellation after answering no longer
                        // dismisses the questions. From here on, cancellation reaches the resumed
                        // backend call through the token.
                        stopWhilePaused.Dispose();
                        // The returned task is discarded because the resume method reports both
                        // success and failure through the completion source.
                        _ = SafeResumeAskClarificationAsync(canvas, document, pausedState, answers, false, panel, originalLocation, shouldSaveToFile, tcs);
                    },
                    () =>
                    {
                        stopWhilePaused.Dispose();
                        // A skip sends an empty answer set with the skipped flag, so no component
                        // schema is gathered.
                        _ = SafeResumeAskClarificationAsync(canvas, document, pausedState, new Dictionary<string, ClarificationAnswer>(), true, panel, originalLocation, shouldSaveToFile, tcs);
                    },
                    document);

                return tcs.Task;
            }
            else
            {
                // Without a chat there is no way to collect answers, so the pause is reported on
                // the panel and the task completes at once with false.
                CommandUtilities.UpdatePanelMessage(panel, canvas, "Ask paused for clarification but no chat surface is available. Please use the inline chat window.", "Error", Context.CurrentCommand, originalLocation);
                tcs.TrySetResult(false);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Sends the clarification answers back and processes the new response, turning any failure
        /// into a panel message and a faulted completion source.
        /// </summary>
        private async Task SafeResumeAskClarificationAsync(
            GH_Canvas canvas,
            GH_Document document,
            EditPausedState pausedState,
            Dictionary<string, ClarificationAnswer> answers,
            bool skipped,
            GH_Panel panel,
            PointF? originalLocation,
            bool shouldSaveToFile,
            TaskCompletionSource<bool> tcs)
        {
            try
            {
                string? selectedComponentsSchema = null;
                if (!skipped)
                {
                    // Collects the non-empty component schemas attached to the answers. For
                    // example, two answers carrying schemas A and B give "A\nB", and none gives
                    // null.
                    var selected = answers.Values
                        .Where(a => !string.IsNullOrEmpty(a.SelectedComponentsSchema))
                        .Select(a => a.SelectedComponentsSchema!)
                        .ToList();
                    if (selected.Count > 0)
                    {
                        selectedComponentsSchema = string.Join("\n", selected);
                    }
                }

                Services.BackendResponse response;
                using (dynamic backendClient = Context.GetBackendClient())
                {
                    response = await backendClient.ResumeAskAfterClarificationAsync(
                        pausedState,
                        answers,
                        skipped,
                        selectedComponentsSchema,
                        Context.CancellationToken);
                }

                // Reentrant: if the resumed run pauses again, this await waits on the next round
                // of questions before the outer completion source is set.
                await HandleAskResponseAsync(canvas, document, response, panel, originalLocation, shouldSaveToFile);
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("AskCommand", ex, "Failed in SafeResumeAskClarificationAsync");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ Error resuming after clarification:\n{ex.Message}", "Error", Context.CurrentCommand, originalLocation);
                // The exception reaches whoever awaits the clarification task, which for the first
                // pause is ExecuteAsync's outer catch.
                tcs.TrySetException(ex);
            }
        }

        /// <summary>
        /// Writes the response as a Markdown file next to the saved definition. A document with no
        /// file path throws, and the caller catches that and shows it in the response text.
        /// </summary>
        private string SaveResponseToFile(GH_Document document, string content)
        {
            var filePath = DocumentMapper.GetFilePath(document);
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new InvalidOperationException("The Grasshopper file must be saved before using the --save flag. Please save your .gh file first.");
            }

            string dir = System.IO.Path.GetDirectoryName(filePath);
            string baseName = System.IO.Path.GetFileNameWithoutExtension(filePath);

            // Makes names like "tower_ask_yyyyMMdd_HHmmss.md" for "tower.gh". The timestamp has
            // one-second resolution, so two saves within the same second share a name.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string newFileName = $"{baseName}_ask_{timestamp}.md";
            string fullPath = System.IO.Path.Combine(dir, newFileName);

            // WriteAllText replaces any existing file at that path.
            System.IO.File.WriteAllText(fullPath, content);
            DevelopmentLogger.LogInfo("AskCommand", "Response saved to: " + fullPath);

            return fullPath;

        }
    }
}
