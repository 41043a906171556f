/*
 * Runs a multi-step Build by reading each backend response in turn and either ending the command
 * with a chat message and a logged outcome, handing off to a clarification prompt, or running the
 * dispatched sub-task and posting its result back to get the next response. One loop keeps a cycle
 * counter and a set of component ids that is passed to every sub-task it runs. A stop can come
 * from the cancellation token or from a backend status. Both paths go through CancelAsync, which
 * closes the card, reports the stop and then asks the backend to drop the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using InlineChat.Logging;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.UI;
using GH_Plugin.InlineChat.Commands.Utilities;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Executes a Build multi-step design-heavy workflow via the backend.
    ///
    /// The frontend linearly drives the backend's planner, running each
    /// dispatched sub-task and reporting its result, until the backend
    /// reports a terminal status.
    /// </summary>
    public partial class BuildCommand : CommandBase
    {
        /// <summary>
        /// Drives the planner loop: reacts to each backend status, runs
        /// dispatched sub-tasks, and sends their results back until a
        /// terminal status is reached.
        /// </summary>
        private async Task DriveOrchestrationLoopAsync(
            GH_Canvas canvas,
            GH_Document document,
            BackendResponse initialResponse,
            string originalUserPrompt,
            IReadOnlyList<string> displayNames)
        {
            var response = initialResponse;
            var cycles = 0;
            // Shared by every sub-task run in this loop, so later sub-tasks see the ids collected
            // by earlier ones.
            var touchedComponentIds = new HashSet<Guid>();

            // Only the sub-task branch keeps the loop going, by assigning a new response and
            // breaking out of the switch; every other branch returns.
            while (response != null)
            {
                cycles++;
                // The counter rises before the check, so with a cap of 3, responses 1 to 3 are
                // handled and the fourth stops the run.
                if (cycles > MaxOrchestrationCycles)
                {
                    Context.ChatOutput?.AddMessage(new ChatMessage(
                        MessageRole.System,
                        $"Build run hit the {MaxOrchestrationCycles}-cycle safety cap. Stopping."));
                    Context.ChatOutput?.OnCommandComplete(false, null);
                    LogCommandEnd("failed");
                    return;
                }

                // Authentication, session and profile problems are checked before cancellation and
                // before the status switch, so they win over any status the response also carries.
                if (response.IsAuthenticationError)
                {
                    ShowAuthErrorAndReturn();
                    return;
                }

                if (response.IsSessionExpired)
                {
                    Context.ChatOutput?.AddMessage(new ChatMessage(
                        MessageRole.System,
                        "This Build session expired before the next step could run. Please re-send your prompt."));
                    Context.ChatOutput?.OnCommandComplete(false, null);
                    LogCommandEnd("session_expired");
                    return;
                }

                // Without a chat output this check is skipped and the response falls through to
                // the status switch.
                if (response.IsProfileIncomplete && Context.ChatOutput != null)
                {
                    Context.ChatOutput.AddMessage(new ChatMessage(
                        MessageRole.System,
                        response.ErrorMessage ?? "Please complete your account profile to continue using Ant."));
                    Context.ChatOutput.OnCommandComplete(false, null);
                    Context.ChatOutput.ShowProfileCompletionView(response.ProfileStatus);
                    LogCommandEnd("profile_incomplete");
                    return;
                }

                // Checked on each cycle, so a Stop pressed while the previous resume call was
                // pending takes effect before another sub-task starts.
                if (Context.CancellationToken.IsCancellationRequested)
                {
                    await CancelAsync();
                    return;
                }

                // Runs once per cycle on the current response, including the first one.
                CommandUtilities.MaybeNotifyConversationGettingLong(Context.ChatOutput, response);

                switch (response.Status)
                {
                    case "cancelled":
                        await CancelAsync();
                        return;

                    case "usage_limit_exceeded":
                        Context.ChatOutput?.AddMessage(new ChatMessage(
                            MessageRole.System,
                            response.ErrorMessage ?? "Usage limit reached."));
                        Context.ChatOutput?.OnCommandComplete(false, null);
                        LogCommandEnd("rate_limited");
                        return;

                    case "blocked_by_guardian":
                    case "failed":
                        Context.ChatOutput?.AddMessage(new ChatMessage(
                            MessageRole.System,
                            "Build failed: " + response.ErrorMessage));
                        Context.ChatOutput?.OnCommandComplete(false, null);
                        // Both statuses show the same message, but the logged outcome keeps them
                        // apart.
                        LogCommandEnd(response.Status == "blocked_by_guardian" ? "blocked_by_guardian" : "failed");
                        return;

                    // This pause is not resumed here and ends the run as a failure.
                    case "awaiting_parameter_sample":
                        DevelopmentLogger.LogWarning("BuildCommand", "DriveOrchestrationLoopAsync",
                            "Planner left an unresolved parameter_data_sample pause; the silent sampler rail did not absorb it.");
                        Context.ChatOutput?.AddMessage(new ChatMessage(
                            MessageRole.System,
                            "Build couldn't read the live canvas data it needed and stopped. Please re-send your prompt."));
                        Context.ChatOutput?.OnCommandComplete(false, null);
                        LogCommandEnd("failed");
                        return;

                    case "awaiting_clarification":
                    {
                        var pausedState = response.PausedState;
                        if (pausedState == null)
                        {
                            Context.ChatOutput?.AddMessage(new ChatMessage(
                                MessageRole.System,
                                "Build paused for clarification but the backend returned no questions. Please re-send your prompt."));
                            Context.ChatOutput?.OnCommandComplete(false, null);
                            LogCommandEnd("failed");
                            return;
                        }
                        // The original prompt is put on the paused state so it goes along into the
                        // clarification hand-off.
                        pausedState.OriginalUserPrompt = originalUserPrompt;
                        // The loop exits after handing off; the resumed run goes on in a new loop,
                        // which starts its own touchedComponentIds.
                        await ShowBuildClarificationAsync(canvas, document, pausedState,
                            originalUserPrompt, displayNames);
                        return;
                    }

                    case "complete":
                        // The card summary is finished before the chat is told the command is
                        // complete.
                        FinishBuildCardSummary(response, true);
                        Context.ChatOutput?.OnCommandComplete(true, response.FinalSummary);
                        LogCommandEnd("completed");
                        return;

                    case "subtask_dispatched":
                    {
                        if (response.NextSubTask == null)
                        {
                            Context.ChatOutput?.AddMessage(new ChatMessage(
                                MessageRole.System,
                                "Build planner reported a sub-task dispatch but no descriptor was returned. Stopping."));
                            Context.ChatOutput?.OnCommandComplete(false, null);
                            LogCommandEnd("failed");
                            return;
                        }

                        // The plan message is shown on the card before the sub-task starts, keyed
                        // by run id and sub-task index.
                        Card?.SetPlanMessage(Context.RunId,
                            response.NextSubTask.SubTaskIndex,
                            response.NextSubTask.Instruction);

                        // The result is whatever RunSubTaskAsync returns. It is sent back as is,
                        // even if the sub-task did not succeed, and the planner decides the next
                        // step.
                        var subTaskResult = await RunSubTaskAsync(response.NextSubTask, document,
                            touchedComponentIds, displayNames, canvas, originalUserPrompt);

                        // The loading indicator covers the wait for the planner's next response.
                        Context.ChatOutput?.ShowLoading("Planner is choosing the next step...");
                        // A new backend client is created for each resume call and disposed right
                        // after it.
                        using (var client = Context.GetBackendClient())
                        {
                            // The new response replaces the old one and is checked from the top on
                            // the next cycle, including the cap and the token.
                            response = await client.ResumeBuildWithSubTaskResultAsync(
                                Context.RunId, subTaskResult, Context.CancellationToken);
                        }
                        // The context is updated from the new response before the next cycle reads
                        // it.
                        SyncContextFromResponse(response);
                        // Leaves only the switch, so control goes back to the while condition.
                        break;
                    }

                    // An unknown status ends the run as a failure, not a retry, and the log
                    // records the status text.
                    default:
                        DevelopmentLogger.LogWarning("BuildCommand", "DriveOrchestrationLoopAsync",
                            "Unexpected Build response.Status='" + response.Status + "'; treating as failure.");
                        Context.ChatOutput?.AddMessage(new ChatMessage(
                            MessageRole.System,
                            "Unexpected Build response from backend: " + response.Status + ". " + response.ErrorMessage));
                        Context.ChatOutput?.OnCommandComplete(false, null);
                        LogCommandEnd("unexpected_status");
                        return;
                }
            }
        }

        /// <summary>
        /// Cancel hook (user clicked Stop). Closes the build card, reports the
        /// cancellation, then best-effort tells the backend to drop the run.
        /// </summary>
        public async Task CancelAsync()
        {
            // The card is only closed when a run id exists, because FinishBuildCard is keyed by
            // that id.
            if (Card != null && !string.IsNullOrEmpty(Context.RunId))
            {
                Card.FinishBuildCard(Context.RunId, false, null);
            }

            // The user-facing completion is reported before the backend call, so the chat finishes
            // even if that call fails or takes long.
            Context.ChatOutput?.AddMessage(new ChatMessage(
                MessageRole.System,
                "Request cancelled."));
            Context.ChatOutput?.OnCommandComplete(false, null);
            LogCommandEnd("cancelled");

            // Tell the backend to drop the run record right away. Best-effort.
            if (!string.IsNullOrEmpty(Context.RunId))
            {
                try
                {
                    using var client = Context.GetBackendClient();
                    // CancellationToken.None is passed because, on the token path, the context
                    // token is already cancelled and would abort this request.
                    await client.CancelBuildRunAsync(Context.RunId, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // Failures are only logged and not rethrown, so cancellation always completes
                    // for the caller.
                    DevelopmentLogger.LogWarning("BuildCommand",
                        $"Failed to persist partial build on cancel: {ex.Message}", null);
                }
            }
        }
    }
}
