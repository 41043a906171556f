/*
 * Runs one script sub-task of a build: it applies the scriptor's edit operations to the document,
 * then alternates solving with Iterator fix requests until the script component reports no runtime
 * errors, Iterator escalates or stops, or the attempt budget runs out. The set of touched GUIDs is
 * shared with the caller and grows with every applied operation. The loop's counters, current
 * script code and iteration trace feed a final solve, a telemetry report and a
 * BuildSubTaskResultPayload whose summary, success flag and grouped failed operations describe the
 * outcome on the sub-task card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Execute phase of the Build flow: for each script sub-task, apply the
    /// edit operations, solve, ask Iterator to fix residual errors, update the
    /// canvas, and report results.
    /// </summary>
    public partial class BuildCommand : CommandBase
    {
        /// <summary>
        /// Returns a failure payload straight away when the step response has no operations.
        /// Otherwise it adds every GUID it edits to allTouchedGuids, so the caller's set changes
        /// even when the sub-task fails. Card pass 1 is the scriptor's output, and each Iterator
        /// request reports on the following pass.
        /// </summary>
        private async Task<BuildSubTaskResultPayload> ExecuteScriptSubTaskAsync(
            GH_Document document,
            BuildSubTaskInfo subTask,
            BackendResponse stepResponse,
            IGH_DocumentObject preResolvedTarget,
            HashSet<Guid> allTouchedGuids,
            string originalUserPrompt,
            IReadOnlyList<string> displayNames,
            GH_Canvas canvas)
        {
            // The snapshot is taken before any operation runs, so it holds the canvas as it was
            // before this sub-task.
            CaptureStepSnapshot(document, subTask.SubTaskIndex);
            // A null result, a null list and an empty list all take the early failure exit below.
            var stepEditRequest = BuildCanvasHelpers.ParseEditOperationsJson(stepResponse.Content);

            // The scriptor must return edit operations for this sub-task.
            if (stepEditRequest == null || stepEditRequest.Operations == null || stepEditRequest.Operations.Count == 0)
            {
                // The error goes to pass 1 of the card and is also the failure result's message.
                const string err = "Scriptor returned no operations for this sub-task.";
                Card?.SetPassMessage(Context.RunId, subTask.SubTaskIndex, 1, err);
                return BuildFailureResult(subTask, err);
            }

            // Resolve the script component: the pre-resolved target, the target
            // named by the operations, or a lookup on the canvas.
            var selectedBefore = DocumentMapper.GetSelectedObjects(document);
            // Order matters: a caller-supplied target wins, then a target named in the operations,
            // then a canvas search using the kind, the selection captured before any edits, and
            // the GUIDs touched so far. All three can yield null.
            var scriptTarget = preResolvedTarget
                ?? ResolveScriptTargetFromOperations(document, stepEditRequest)
                ?? BuildCanvasHelpers.FindBuildScriptTarget(document, subTask.Kind, selectedBefore, allTouchedGuids);

            // The scriptor's narration, if any, replaces the pass 1 text set by the guard above.
            if (!string.IsNullOrWhiteSpace(stepResponse.Message))
            {
                Card?.SetPassMessage(Context.RunId, subTask.SubTaskIndex, 1, stepResponse.Message);
            }

            // The first batch of edits is applied before the loop, so the loop's first solve
            // already includes the injected code.
            var (firstStepExecution, firstStepTouched) =
                BuildCanvasHelpers.ExecuteEditOperations(document, stepEditRequest);
            foreach (var g in firstStepTouched)
            {
                allTouchedGuids.Add(g);
            }
            // Registered even when the operations did not touch it, so later steps see the
            // resolved target.
            if (scriptTarget != null)
            {
                allTouchedGuids.Add(scriptTarget.InstanceGuid);
            }

            // Keep the script target alive across retry iterations.
            var scriptGuidForRetry = scriptTarget?.InstanceGuid ?? firstStepTouched.FirstOrDefault();

            int cumulativeSucceeded = firstStepExecution.SuccessfulOperations;
            int cumulativeFailed = firstStepExecution.FailedOperations;
            string currentResponseContent = stepResponse.Content;
            string currentScriptCode = ExtractScriptCodeFromOps(stepEditRequest) ?? string.Empty;

            // Also read after the loop: each fix request raises it by one. With three fix requests
            // it ends at 4.
            int scriptRetryAttempt = 1; // 1-based count of solve attempts so far.
            var failedOpsForCard = new List<FailedOperationInfo>();
            // Failed operations from every batch build up in this one list and are grouped only
            // when the payload is built.
            CollectFailedOps(failedOpsForCard, firstStepExecution);
            if (!string.IsNullOrEmpty(currentScriptCode))
            {
                Card?.SetPassResult(Context.RunId, subTask.SubTaskIndex, 1, "Code injected");
            }

            // Trace of every fix iteration the loop ran, passed back to Iterator.
            var iterationHistory = new List<IterationHistoryEntry>();
            // These three values carry the loop's outcome to the post-loop reporting.
            bool scriptNeedsUserAction = false;
            string scriptNeedsUserActionMessage = null;
            string lastFixOutputMessage = null;

            // ---- Iterator-driven fix loop --------------------------------
            // Solve the canvas, ask Iterator to fix if there are residual
            // runtime errors, re-apply, repeat (at most three attempts).
            const int scriptMaxAttempts = 3;
            // Each pass solves and then makes at most one Iterator request. Because the counter
            // rises after each request, at most three requests are made before the condition
            // fails.
            while (scriptRetryAttempt <= scriptMaxAttempts)
            {
                // Cancellation is checked only at the top of each pass. An in-flight backend call
                // is given the token instead.
                if (Context.CancellationToken.IsCancellationRequested) break;

                // Solve and wait.
                await DocumentMapper.SolveAndWaitAsync(document, 5000);

                // Null and an empty list both mean the script is clean, so the loop ends without
                // contacting Iterator.
                var runtimeErrors = scriptGuidForRetry != Guid.Empty
                    ? CollectScriptErrors(document, scriptGuidForRetry)
                    : null;

                if (runtimeErrors == null || runtimeErrors.Count == 0)
                {
                    break;
                }

                // Logs the error count for this solve before the fix request is built.
                await LogSecondSolveProbeScriptAsync(
                    document, scriptGuidForRetry, runtimeErrors.Count, subTask.SubTaskIndex);

                // Errors are newline-joined into one message for Iterator.
                string errorText = string.Join("\n", runtimeErrors);

                // For example, on the first pass of sub-task index 0 this reads "Sub-task 1:
                // fixing script errors (iteration 1/3)...".
                Context.ChatOutput?.ShowLoading(
                    $"Sub-task {subTask.SubTaskIndex + 1}: fixing script errors (iteration {scriptRetryAttempt}/{scriptMaxAttempts})...");

                // Gives Iterator the schema of only the script component when one was resolved, or
                // passes null otherwise.
                String scriptSchemaJson = scriptTarget != null
                    ? await BuildSchemaJsonAsync(document, new List<IGH_DocumentObject> { scriptTarget })
                    : await BuildSchemaJsonAsync(document, null);

                // A fresh client is created for each request and disposed right after the call.
                dynamic backendClient = Context.GetBackendClient();
                BackendResponse fixResponse;
                using (backendClient)
                {
                    // The history passed in holds only earlier iterations, because this
                    // iteration's entry is added after the response returns.
                    fixResponse = await backendClient.SendBuildIterateScriptAsync(
                        runId: Context.RunId,
                        language: subTask.Kind,
                        previousCode: currentScriptCode,
                        errorMessage: errorText,
                        originalUserPrompt: originalUserPrompt,
                        schemaInformation: scriptSchemaJson,
                        iterationNumber: scriptRetryAttempt,
                        subTaskIndex: subTask.SubTaskIndex,
                        scriptPlan: subTask.Instruction,
                        maxIterations: scriptMaxAttempts,
                        conversationId: Context.ConversationId,
                        selectedPluginNames: displayNames,
                        userMessageId: Context.UserMessageId,
                        iterationHistory: iterationHistory,
                        cancellationToken: Context.CancellationToken);
                }

                // A cancelled response leaves the loop without recording the iteration or changing
                // the card.
                if (fixResponse.Status == "cancelled") break;

                // Append this iteration to the trace before the success check so
                // transport-level failures still appear (with an empty Status).
                var iterStatus = fixResponse.Success && !string.IsNullOrEmpty(fixResponse.Content)
                    ? BuildCanvasHelpers.ReadIteratorStatus(fixResponse.Content)
                    : string.Empty;
                // ErrorsRemaining holds the errors that prompted this request, not the errors left
                // after its fix.
                iterationHistory.Add(new IterationHistoryEntry
                {
                    Iter = scriptRetryAttempt,
                    Status = iterStatus,
                    Summary = $"Iteration {scriptRetryAttempt}: requested fix for {runtimeErrors.Count} script error(s).",
                    OutputMessage = fixResponse.Message ?? string.Empty,
                    ErrorsRemaining = runtimeErrors,
                });

                // A fix requested while the attempt count is n is shown on card pass n + 1, so the
                // first Iterator reply lands on pass 2.
                var nextPass = scriptRetryAttempt + 1;
                Card?.SetPassMessage(
                    Context.RunId, subTask.SubTaskIndex, nextPass, fixResponse.Message);

                // Raised before the success check, so a failed request still counts as an attempt
                // in the later summary and telemetry.
                scriptRetryAttempt++;

                if (!fixResponse.Success || string.IsNullOrEmpty(fixResponse.Content))
                {
                    // Overwrites the Iterator message just written to the same pass.
                    Card?.SetPassMessage(
                        Context.RunId, subTask.SubTaskIndex, nextPass,
                        $"Could not fix the script. {fixResponse.ErrorMessage}");
                    break;
                }

                // May be null, so the code below guards each use with null-conditional checks.
                var fixRequest = BuildCanvasHelpers.ParseEditOperationsJson(fixResponse.Content);
                if (iterStatus == "needs_user_action")
                {
                    // Honour Iterator's explicit "escalate" contract — do NOT
                    // re-apply its ops. Stop the loop, mark the sub-task as
                    // needing user action, and surface the reason.
                    scriptNeedsUserAction = true;
                    // Fallback order: the parsed OutputMessage, then the response Message, then a
                    // fixed prompt. The reason is therefore never blank.
                    scriptNeedsUserActionMessage = !string.IsNullOrWhiteSpace(fixRequest?.OutputMessage)
                        ? fixRequest.OutputMessage
                        : (!string.IsNullOrWhiteSpace(fixResponse.Message)
                            ? fixResponse.Message
                            : "This script sub-task needs your input before it can continue.");
                    Card?.SetPassMessage(Context.RunId, subTask.SubTaskIndex, nextPass, scriptNeedsUserActionMessage);
                    break;
                }

                // Keep a 'fixed' OutputMessage so the user sees the Iterator's
                // narration in the sub-task summary.
                if (iterStatus == "fixed")
                {
                    // Stored before the empty-operations check, so a fixed reply with no
                    // operations still adds its narration to the summary.
                    var fixedMsg = !string.IsNullOrWhiteSpace(fixRequest?.OutputMessage)
                        ? fixRequest.OutputMessage
                        : fixResponse.Message;
                    if (!string.IsNullOrWhiteSpace(fixedMsg)) lastFixOutputMessage = fixedMsg;
                }
                // With nothing to apply, the loop stops and the post-loop solve decides the final
                // state.
                if (fixRequest == null || fixRequest.Operations == null || fixRequest.Operations.Count == 0)
                {
                    break;
                }

                var (fixExecution, fixTouched) =
                    BuildCanvasHelpers.ExecuteEditOperations(document, fixRequest);
                foreach (var g in fixTouched) allTouchedGuids.Add(g);

                // Totals span the first batch and every applied fix. The later summary and success
                // flag read only these totals.
                cumulativeSucceeded += fixExecution.SuccessfulOperations;
                cumulativeFailed += fixExecution.FailedOperations;
                CollectFailedOps(failedOpsForCard, fixExecution);

                // A fix without script code keeps the previous code, so the next request still
                // sends the latest known code.
                var fixCode = ExtractScriptCodeFromOps(fixRequest);
                if (!string.IsNullOrEmpty(fixCode)) currentScriptCode = fixCode;

                // Append Iterator's ops to the running response content so the
                // full edit chain is kept.
                currentResponseContent = BuildCanvasHelpers.AppendOperationsJson(currentResponseContent, fixResponse.Content);

                // Replace prior card text with "Code injected" on each apply.
                if (!string.IsNullOrEmpty(fixCode))
                {
                    // Replaces the Iterator message on this pass only when new code was injected.
                    Card?.SetPassResult(Context.RunId, subTask.SubTaskIndex, nextPass, "Code injected");
                }

                // Iterator already evaluated the ops it returned in the same call.
                if (iterStatus == "fixed")
                {
                    // Stops after applying a fixed reply without another loop solve. The solve
                    // after the loop still checks the result.
                    break;
                }
            }

            // This solve always runs, even after a cancelled or failed pass, so the error check
            // below sees the document with all applied edits.
            await DocumentMapper.SolveAndWaitAsync(document, 5000);

            // If Iterator flagged this sub-task as needing user action, report
            // that instead of a success/failure result.
            if (scriptNeedsUserAction)
            {
                // Escalation is reported as a warning rather than an error and skips the runtime
                // error check below.
                Telemetry.ReportWarning(
                    "script_apply",
                    $"Script sub-task needs user action: {scriptNeedsUserActionMessage}",
                    null,
                    Context?.RunId,
                    new Dictionary<string, string>
                    {
                        ["kind"] = subTask.Kind,
                        ["subTaskIndex"] = subTask.SubTaskIndex.ToString(),
                    });

                // Force the next canvas paint so the status shows right away.
                canvas.Refresh();

                // Needs-user-action is returned as a failure, with the Iterator reason as the
                // summary and as the prefixed error message.
                return new BuildSubTaskResultPayload
                {
                    Kind = subTask.Kind,
                    Success = false,
                    Summary = scriptNeedsUserActionMessage,
                    ErrorMessage = $"Needs user action: {scriptNeedsUserActionMessage}",
                    SubTaskIndex = subTask.SubTaskIndex,
                    FailedOperations = GroupFailedOps(failedOpsForCard),
                };
            }

            // ---- Post-loop success check ----
            // One more check after the final solve so the card status reflects
            // any runtime errors the script still produces.
            var finalRuntimeErrors = scriptGuidForRetry != Guid.Empty
                ? CollectScriptErrors(document, scriptGuidForRetry)
                : null;
            // The same Guid.Empty rule applies here: with no script GUID there is nothing to
            // check, so the script does not count as failing.
            bool scriptStillFails = finalRuntimeErrors != null && finalRuntimeErrors.Count > 0;

            if (scriptStillFails)
            {
                string errorsText = string.Join(" | ", finalRuntimeErrors);
                // Only the telemetry copy is cut to 2000 characters. The payload's error message
                // below joins the full list.
                if (errorsText.Length > 2000)
                {
                    errorsText = errorsText.Substring(0, 2000);
                }
                Telemetry.ReportError(
                    "script_apply",
                    $"Script sub-task: {finalRuntimeErrors.Count} runtime error(s) remain after {scriptRetryAttempt} attempt(s).",
                    null,
                    Context?.RunId,
                    new Dictionary<string, string>
                    {
                        ["kind"] = subTask.Kind,
                        ["subTaskIndex"] = subTask.SubTaskIndex.ToString(),
                        ["errorCount"] = finalRuntimeErrors.Count.ToString(),
                        ["attempts"] = scriptRetryAttempt.ToString(),
                        ["errors"] = errorsText,
                    });
            }

            string summary;
            // Zero successful operations across all batches outranks the runtime error check and
            // always yields the "nothing updated" text.
            if (cumulativeSucceeded == 0)
            {
                summary = $"No {DescribeKind(subTask.Kind)} script component could be updated on the canvas. " +
                          "Ask Build to create one first, or select an existing script before retrying.";
            }
            else if (!scriptStillFails)
            {
                // For example, a script fixed by the first Iterator request has a count of 2 and
                // reads "resolved after 2 attempt(s)".
                summary = scriptRetryAttempt > 1
                    ? $"Script attached and runs cleanly (resolved after {scriptRetryAttempt} attempt(s))."
                    : "Script attached and runs cleanly.";
            }
            else
            {
                summary = $"Script attached but {finalRuntimeErrors.Count} runtime error(s) remain after {scriptRetryAttempt} attempt(s).";
            }

            // Append any Iterator iteration narration so the user sees what changed
            // in the same place as the canned summary.
            if (!string.IsNullOrWhiteSpace(lastFixOutputMessage))
            {
                // Only the last non-blank narration from a fixed reply is appended.
                summary = summary + " " + lastFixOutputMessage;
            }

            // Force the next canvas paint so the result shows right away.
            canvas.Refresh();

            // Success needs at least one applied operation and a clean final check. ErrorMessage
            // lists the remaining runtime errors first, then the no-operations reason, and is
            // otherwise null.
            var scriptResult = new BuildSubTaskResultPayload
            {
                Kind = subTask.Kind,
                Success = cumulativeSucceeded > 0 && !scriptStillFails,
                Summary = summary,
                ErrorMessage = scriptStillFails
                    ? string.Join("; ", finalRuntimeErrors)
                    : (cumulativeSucceeded == 0 ? "No operations applied to a script component" : null),
                SubTaskIndex = subTask.SubTaskIndex,
                FailedOperations = GroupFailedOps(failedOpsForCard),
            };
            // An empty set is passed when no script GUID is known.
            AttachPerStepSchema(
                document,
                scriptResult, scriptGuidForRetry != Guid.Empty ? new HashSet<Guid> { scriptGuidForRetry } : new HashSet<Guid>());
            return scriptResult;
        }
    }
}
