using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using GH_Plugin.InlineChat.UI;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Commands
{
    public partial class BuildCommand : CommandBase
    {
        private const int MaxOrchestrationCycles = 30;
        private const int MaxEditIterationsPerSubTask = 3;
        private const int MaxScriptIterationsPerSubTask = 3;
        private const int MaxSampleIdsPerFailureGroup = 3;
        private const int MaxFailureGroupsPerSubTask = 12;

        public BuildCommand(CommandContext context) : base(context)
        {
        }

        private IBuildCardOutput Card => Context.ChatOutput as IBuildCardOutput;

        public override string CommandName => "build";
        public override bool RequiresBackend => true;
        public override bool ModifiesDefinition => true;

#if BUILDCOMMAND_LEGACY // older copies of ExecuteAsync (built: BuildCommand.Execute.cs) and DriveOrchestrationLoopAsync (built: BuildCommand.OrchestrationLoop.cs), left out of the build
        public override async Task ExecuteAsync(GH_Canvas canvas, string arguments, PointF? chatLocation)
        {
            LogCommandStart("build", arguments);

            if (!Context.IsAuthenticated)
            {
                ShowAuthErrorAndReturn();
                return;
            }

            var document = canvas?.Document;
            if (document == null)
            {
                Context.ChatOutput?.ShowError("No Grasshopper document is open.");
                Context.ChatOutput?.OnCommandComplete(false, "No document");
                return;
            }

            Credential.EnsureApiKeyFilterInstalled();

            // The backend must see the same schema the user does, so any pending
            // ETo dialog has to be committed and committed controls need to be
            // flushed to attributes before we read the definition.
            PreparePluginParamEditorForDefinitionRead(canvas, document);

            // The user's verbatim prompt, captured before control visibility or
            // backend enrichment can touch Context.Arguments. Sub-task payloads echo
            // this back to the backend so multi-step planners can say "build sine(x)"
            // instead of the enriched "Build: build sine(x)" wrapper.
            var originalUserPrompt = arguments ?? Context.Arguments ?? string.Empty;

            InputControlSchemaService.EnsureAllowedControlsForPrompt(document, originalUserPrompt);

            // Initial schema captured even when document is empty so the planner can author an
            // operation-based initial graph (addComponent / addScriptComponent) without needing a
            // legacy add-nodes fallback. The compressed builder caps neighbour discovery at ~100
            // reachable nodes, so even a large existing graph fits the 200K-char query budget.
            var compressedSchema = document.ActiveObjects().Count > 0
                ? GraphNetworkSchemaExtractor.ExtractFromGhDocument(document)
                : null;

            var selectedComponents = GetSelectedDisplayNames(document);
            var request = new BuildQueryRequest
            {
                Query = Context.Arguments,
                Schema = compressedSchema,
                History = Context.GetHistory(),
                SelectedComponents = selectedComponents,
                PluginSessionId = Context.PluginSessionId,
                PluginSource = "grasshopper_inline_chat",
                OriginContext = Context.CreateOriginContext("build")
            };

            LogBackendRequest("build", request);

            var backendResult = await Context.Backend.GetBuildResponseWithProgressAsync(
                request,
                Context.CancellationToken,
                status => Context.ChatOutput?.ShowBuildStatus(status));
            if (!backendResult.Success || backendResult.Response == null)
            {
                // A null response is replaced by a stub so the card summary can still finish and
                // post its fallback message.
                FinishBuildCardSummary(backendResult.Response ?? new BackendResponse { Message = "No response" }, false);
                Context.ChatOutput?.ShowError(backendResult.Error ?? "Failed to connect to backend");
                Context.ChatOutput?.OnCommandComplete(false, "Backend error");
                LogCommandEnd("backend_error");
                return;
            }

            await DriveOrchestrationLoopAsync(
                canvas,
                document,
                backendResult.Response,
                originalUserPrompt,
                selectedComponents);
        }

        private async Task DriveOrchestrationLoopAsync(
            GH_Canvas canvas,
            GH_Document document,
            BackendResponse initialResponse,
            string originalUserPrompt,
            IReadOnlyList<string> displayNames)
        {
            var response = initialResponse;
            SyncContextFromResponse(response);

            var allTouchedGuids = new HashSet<Guid>();
            var failedOps = new List<FailedOperationInfo>();
            var completed = new List<BuildSubTaskInfo>();
            var skipped = new List<BuildSkipEntry>();

            // The cycle cap bounds the backend round-trips even if the backend keeps returning
            // sub-tasks forever.
            for (int cycle = 0; cycle < MaxOrchestrationCycles; cycle++)
            {
                // Cancellation is checked once per cycle, before the next sub-task starts. A
                // sub-task that is already running is not interrupted here.
                if (Context.CancellationToken.IsCancellationRequested)
                {
                    await EndAsCancelledAsync();
                    return;
                }

                if (response?.SubTasks == null || response.SubTasks.Count == 0)
                {
                    // A response with no sub-tasks at any depth (including after
                    // a clean "done" for the last sub-task) ends the run — the
                    // backend has nothing more for us to execute.
                    var finalResponse = response ?? new BackendResponse { Message = "No response" };
                    FinishBuildCardSummary(finalResponse, response != null);
                    Context.ChatOutput?.OnCommandComplete(response != null, finalResponse.FinalSummary);
                    LogCommandEnd(response != null ? "complete" : "complete_with_error");
                    return;
                }

                // Only the head of the queue runs per cycle. The backend's continue response
                // carries the rest, so at most MaxOrchestrationCycles (30) sub-tasks run per
                // request.
                var subTask = response.SubTasks[0];
                var previousStep = response.PreviousStepResult;
                // Step snapshots are keyed by the previous step's index. The first sub-task sees
                // index 0, which CaptureStepSnapshot ignores, so snapshots start from step 1.
                CaptureStepSnapshot(document, previousStep?.SubTaskIndex ?? 0);
                var subResult = await RunSubTaskAsync(
                    canvas, document, subTask, originalUserPrompt, displayNames, allTouchedGuids);

                // Snapshot per-sub-task schema before postEditSchema gets
                // overwritten next iteration. Only edit/script kinds produce a
                // schema worth feeding back; skipped/pause/cancel payloads
                // leave PostSubTaskSchema empty so the backend no-ops.
                AttachPerStepSchema(document, subResult, subResult.TouchedGuids);

                bool wasDone = string.Equals(response.NextAction, "done", StringComparison.OrdinalIgnoreCase);
                if (subResult.EndRun)
                {
                    FinishBuildCardSummary(response, subResult.Success);

                    if (!subResult.Success && !string.IsNullOrWhiteSpace(subResult.ErrorMessage))
                    {
                        Context.ChatOutput?.ShowError(subResult.ErrorMessage);
                    }

                    // NextAction="done" with EndRun means the Planner marked the whole
                    // run successfully complete — any fallback-continue tasks the server
                    // appended after it are still the same missed work, so surfacing
                    // them would just contradict FinalSummary and trigger a bogus
                    // "Build finished with issues" popup. Clear them and let the UI
                    // report a clean success. Being explicit about overriding the
                    // fallback also documents the contract: FallbackContinueTasks is a
                    // safety net for a silent bail-out, not an authoritative override.
                    if (wasDone && subResult.Success)
                    {
                        // A clean "done" finish drops the skip list so leftover fallback tasks do
                        // not contradict the final summary.
                        skipped.Clear();
                    }

                    Context.ChatOutput?.OnCommandComplete(subResult.Success, response.FinalSummary);
                    LogCommandEnd(subResult.Success ? "complete" : "complete_with_error");
                    return;
                }

                // Success records the sub-task as completed and reports the result back before the
                // next cycle. Failures fall through and are recorded as skips, and the run still
                // continues.
                if (subResult.Success)
                {
                    completed.Add(subTask);
                    response = await Context.Backend.ContinueBuildWithProgressAsync(
                        Context.RunId, subResult, status => Context.ChatOutput?.ShowBuildStatus(status));
                    SyncContextFromResponse(response);
                    continue;
                }

                // Planner skips keep their own code and prefer the question text as reason. Other
                // failures default to SubTaskErrorCodes.Unknown so every skip entry carries a
                // code.
                if (string.Equals(subResult.ErrorCode, SubTaskErrorCodes.Skipped, StringComparison.Ordinal))
                {
                    skipped.Add(new BuildSkipEntry
                    {
                        SubTask = subTask,
                        Reason = subResult.ErrorMessage ?? subResult.Summary ?? "Skipped by user",
                        Code = subResult.ErrorCode
                    });
                }
                else
                {
                    skipped.Add(new BuildSkipEntry
                    {
                        SubTask = subTask,
                        Reason = subResult.ErrorMessage ?? "Sub-task failed",
                        Code = subResult.ErrorCode ?? SubTaskErrorCodes.Unknown
                    });
                }

                response = await Context.Backend.ContinueBuildWithProgressAsync(
                    Context.RunId, subResult, status => Context.ChatOutput?.ShowBuildStatus(status));
                SyncContextFromResponse(response);
            }

            // Safety net: we hit MaxOrchestrationCycles and the dispatcher
            // queue is still non-empty. Requeue any remaining sub-tasks as
            // skipped so the completion report stays accurate.
            if (response?.SubTasks != null)
            {
                foreach (var leftover in response.SubTasks)
                {
                    skipped.Add(new BuildSkipEntry
                    {
                        SubTask = leftover,
                        Reason = "Exceeded maximum orchestration cycles",
                        Code = SubTaskErrorCodes.Unknown
                    });
                }
            }

            var envelope = new BuildEnvelope
            {
                Ops = failedOps,
                Completed = completed,
                Skipped = skipped,
                FinalGraphStatus = new BuildFinalGraphStatus
                {
                    Errors = new List<BuildGraphEntry>(),
                    Warnings = new List<BuildGraphEntry>()
                },
                Summary = "Build run hit the client safety limit and is waiting for a new request."
            };

            var result = new DefinitionEditResponse
            {
                Success = false,
                Message = envelope.Summary
            };

            Context.ChatOutput?.ShowBuildPauseResult(result, Array.Empty<ClarificationQuestion>(), "cycle_cap");
            Context.ChatOutput?.OnCommandComplete(false, envelope.Summary);
            LogCommandEnd("cycle_cap");
        }
#endif // BUILDCOMMAND_LEGACY

        private async Task EndAsCancelledAsync()
        {
            if (Context.ChatOutput != null)
            {
                Context.ChatOutput.AddMessage(new ChatMessage(
                    MessageRole.System,
                    "Previous request cancelled — tell me when you're ready to continue."));
            }
            LogCommandEnd("cancelled");
        }

#if BUILDCOMMAND_LEGACY // older copies of RunSubTaskAsync (built: BuildCommand.RunSubTask.cs) and ApplyEditSubTaskAsync (built: ExecuteEditSubTaskAsync in BuildCommand.EditSubTask.cs), left out of the build
        private async Task<BuildSubTaskResultPayload> RunSubTaskAsync(
            GH_Canvas canvas,
            GH_Document document,
            BuildSubTaskInfo subTask,
            string originalUserPrompt,
            IReadOnlyList<string> displayNames,
            HashSet<Guid> allTouchedGuids)
        {
            // The conversation id is synced before dispatch. SyncContextFromResponse ignores a
            // null or empty id, so sub-tasks without one keep the current conversation.
            SyncContextFromResponse(new BackendResponse { ConversationId = subTask.ConversationId });

            // A null Kind becomes an empty string, falls to the default branch and is reported as
            // an unknown kind rather than throwing.
            switch ((subTask.Kind ?? string.Empty).ToLowerInvariant())
            {
                case "edit":
                    if (subTask.Response == null)
                    {
                        return BuildFailureResult(subTask, "Edit sub-task had no response body");
                    }
                    return await ApplyEditSubTaskAsync(
                        canvas, document, subTask, subTask.Response,
                        originalUserPrompt, displayNames, allTouchedGuids);

                case "skip":
                    return new BuildSubTaskResultPayload
                    {
                        Kind = subTask.Kind,
                        Success = false,
                        ErrorCode = SubTaskErrorCodes.Skipped,
                        ErrorMessage = subTask.Question ?? "Skipped by Planner",
                        Summary = subTask.Question ?? "Skipped by Planner",
                        SubTaskIndex = subTask.SubTaskIndex
                    };

                case "csharp":
                case "python":
                    // Any kind other than "python" that reaches this branch is treated as C#.
                    var language = string.Equals(subTask.Kind, "python", StringComparison.OrdinalIgnoreCase)
                        ? ScriptComponentLanguage.Python
                        : ScriptComponentLanguage.CSharp;

                    // Two entry paths into the script loop, distinguished by the
                    // presence of sub-task.Response (the planner handoff payload):
                    //
                    //  - Handoff entry (Response != null): Planner already emitted
                    //    an explicit setScriptCode op. Apply it against the
                    //    pre-resolved target, then hand over to the loop.
                    //
                    //  - Script-prompt entry (Response == null): the deliverable is
                    //    a script with no place in the explicit-op vocabulary. Skip
                    //    the first apply and seed the loop with empty code so the
                    //    inner backend call generates it from scratch.
                    if (subTask.Response != null)
                    {
                        // The handoff path returns whatever ApplyScriptSubTaskAsync produces. The
                        // language computed above is used only on the script-prompt path, because
                        // the handoff reads ScriptLanguage from the response instead.
                        var immediateResult = await ApplyScriptSubTaskAsync(
                            canvas, document, subTask, subTask.Response,
                            originalUserPrompt, displayNames, allTouchedGuids, null);
                        return immediateResult;
                    }

                    return await RunScriptLoopAsync(
                        canvas, document, subTask,
                        lastCode: null,
                        originalUserPrompt, displayNames, allTouchedGuids,
                        entryErrors: null,
                        language: language,
                        startIteration: 0,
                        preResolvedTarget: null);

                default:
                    return BuildFailureResult(subTask, $"Unknown sub-task kind '{subTask.Kind}'");
            }
        }

        private async Task<BuildSubTaskResultPayload> ApplyEditSubTaskAsync(
            GH_Canvas canvas,
            GH_Document document,
            BuildSubTaskInfo subTask,
            BackendResponse stepResponse,
            string originalUserPrompt,
            IReadOnlyList<string> displayNames,
            HashSet<Guid> allTouchedGuids)
        {
            // Commands raise events via Grasshopper's command queue and look at the
            // canvas's live handlers, so applying the real commands on this thread
            // is still the only supported way to modify the canvas. Everything around
            // it (planner pauses, script iteration, actor/critic, backend round-trips)
            // is now pure async and does not block the main thread.
            Context.ChatOutput?.ShowBuildStatus(string.IsNullOrWhiteSpace(subTask.Title)
                ? "Executing canvas tool call..."
                : $"Starting sub-task: {subTask.Title} (edit)");
            // This increment is paired with the Interlocked.Decrement in the finally block below.
            // Any early return added between them must go through that finally.
            GroupUtility.EditBeginSuppressionCount++;
            var (context, _) = BuildTimelineCommand.BeginTimeline(document, $"Inline Chat: {Context.RunId}");
            // Seeded with a failure so the finally block has a non-null outcome to report if the
            // await throws before assigning it.
            var outcome = BuilderOutcome.Fail("Edit sub-task did not run", "EditDidNotRun");
            try
            {
                outcome = await InlineEditBuilder.ApplyOperationsAsync(
                    canvas,
                    document,
                    stepResponse.Operations ?? new List<EditOperation>(),
                    stepResponse.ControlsToTweak,
                    stepResponse.GroupsToCreate,
                    stepResponse.ParameterSwaps,
                    stepResponse.NewControls,
                    originalUserPrompt,
                    displayNames,
                    subTask.Title,
                    Context.Arguments);
            }
            finally
            {
                // The timeline is closed in the finally block so an exception from
                // ApplyOperationsAsync still ends it; outcome keeps its "EditDidNotRun" failure
                // value in that case, so the failed summary is recorded.
                BuildTimelineCommand.EndTimeline(context, outcome?.Success == true
                    ? BuildTimelineCommand.GetSuccessfulBuildSummary(Context.RunId)
                    : BuildTimelineCommand.GetFailedBuildSummary(Context.RunId));
                // This undoes the ++ above. It must stay in the finally block, or one thrown edit
                // would leave group edit-begin handling suppressed for every later edit.
                Interlocked.Decrement(ref GroupUtility.EditBeginSuppressionCount);
            }

            if (outcome.RequestId != null)
            {
                Context.RunId = outcome.RequestId;
            }

            if (outcome.TouchedGuids != null)
            {
                allTouchedGuids.UnionWith(outcome.TouchedGuids);
            }

            AccumulateFailedOps(subTask, outcome.Result, allTouchedGuids);

            // Handoff-path inline script loop: when the Planner emits a script sub-task
            // with an explicit `setScriptCode` op, ApplyOperationsAsync runs it once. If the
            // op lands but the script then fires compile errors, run the iterate loop inline
            // until either the script is clean or we bail with a user-facing message.
            if (outcome?.Success == true
                && TryResolveScriptTargetGuid(document, stepResponse?.Operations, out var scriptGuid)
                && CollectScriptErrors(document, scriptGuid) is List<string> initialErrors
                && initialErrors.Count > 0)
            {
                // When the errors do not reveal the language, C# is used as the fallback.
                var lang = ResolveScriptLanguageFromErrors(initialErrors, scriptGuid)
                            ?? ScriptComponentLanguage.CSharp;
                var preResolved = document.FindComponent(scriptGuid);
                return await RunScriptLoopAsync(
                    canvas, document, subTask,
                    lastCode: ExtractScriptCodeFromOps(stepResponse),
                    originalUserPrompt, displayNames, allTouchedGuids,
                    entryErrors: initialErrors,
                    language: lang,
                    startIteration: 0,
                    preResolvedTarget: preResolved);
            }

            var editResult = BuildSuccessResult(subTask, outcome.Result?.Message ?? "Edit applied");
            editResult.TouchedGuids = outcome.TouchedGuids != null ? new HashSet<Guid>(outcome.TouchedGuids) : null;
            return editResult;
        }
#endif // BUILDCOMMAND_LEGACY

        private static string OpsLine(int n)
        {
            // For example, 1 gives "1 operation implemented" and 3 gives "3 operations
            // implemented".
            return $"{n} operation{(n == 1 ? "" : "s")} implemented";
        }

        private static void CollectFailedOps(
            List<FailedOperationInfo> failedOps,
            DefinitionEditResponse result)
        {
            if (result?.Results == null)
            {
                return;
            }
            foreach (var op in result.Results)
            {
                if (op == null || op.Success)
                {
                    continue;
                }
                failedOps.Add(new FailedOperationInfo
                {
                    Type = op.Type,
                    OperationId = op.OperationId,
                    ErrorCode = op.ErrorCode,
                    ErrorMessage = op.ErrorMessage
                });
            }
        }

        /// <summary>
        /// Collapses the failed-op list to one entry per unique (type, errorCode,
        /// errorMessage) tuple, preserving the original order of first appearance.
        /// This is load-bearing: a bad operation placement (e.g. multiple
        /// addComponent ops all targeting the same (x, y) canvas anchor) bails
        /// partway through an operation batch and the same validation error is
        /// returned once per skipped op. Flooding the chat with N identical
        /// failure lines with different operation ids is noise, and worse, masks
        /// the real remediation guidance the Critic and the user both need. One
        /// card, many sample ids.
        /// </summary>
        internal static List<FailedOperationGroup> GroupFailedOps(
            IReadOnlyList<FailedOperationInfo> failedOps)
        {
            // Returns null for both null and empty input, so callers must handle null rather than
            // an empty list.
            if (failedOps == null || failedOps.Count == 0)
            {
                return null;
            }

            // The index is captured before grouping so each group remembers its first appearance,
            // which is used as the tie-break below.
            var groups = failedOps
                .Select((op, index) => new { op, index })
                .GroupBy(x => new
                {
                    Type = x.op.Type ?? string.Empty,
                    ErrorCode = x.op.ErrorCode ?? string.Empty,
                    ErrorMessage = x.op.ErrorMessage ?? string.Empty
                })
                .Select(g => new
                {
                    FirstIndex = g.Min(x => x.index),
                    Group = new FailedOperationGroup
                    {
                        Type = g.Key.Type,
                        ErrorCode = g.Key.ErrorCode,
                        ErrorMessage = g.Key.ErrorMessage,
                        Count = g.Count(),
                        OperationIds = g
                            .Select(x => x.op.OperationId)
                            .Where(id => !string.IsNullOrEmpty(id))
                            .Distinct(StringComparer.Ordinal)
                            .Take(MaxSampleIdsPerFailureGroup)
                            .ToList()
                    }
                })
                // Largest cluster first — that is where the dominant root cause
                // almost always lives. FirstIndex breaks ties so mixed-signal
                // testcases keep their order of discovery.
                .OrderByDescending(x => x.Group.Count)
                .ThenBy(x => x.FirstIndex)
                .Select(x => x.Group)
                .ToList();

            if (groups.Count <= MaxFailureGroupsPerSubTask)
            {
                return groups;
            }

            // For example, with 15 groups the first 12 are kept, and a 13th "(more)" entry with
            // Count = 3 stands in for the rest. That entry's Count is a number of groups, not of
            // ops.
            var overflowCount = groups.Count - MaxFailureGroupsPerSubTask;
            var capped = groups.Take(MaxFailureGroupsPerSubTask).ToList();
            capped.Add(new FailedOperationGroup
            {
                Type = "(more)",
                ErrorCode = "OMITTED",
                ErrorMessage = $"{overflowCount} further distinct failure reason(s) are not listed here. " +
                               "The reasons above are representative of what the canvas rejected.",
                Count = overflowCount
            });
            return capped;
        }

#if BUILDCOMMAND_LEGACY // older copies of ApplyScriptSubTaskAsync (built: ExecuteScriptSubTaskAsync in BuildCommand.ScriptSubTask.cs), left out of the build
        private async Task<BuildSubTaskResultPayload> ApplyScriptSubTaskAsync(
            GH_Canvas canvas,
            GH_Document document,
            BuildSubTaskInfo subTask,
            BackendResponse stepResponse,
            string originalUserPrompt,
            IReadOnlyList<string> displayNames,
            HashSet<Guid> allTouchedGuids,
            IGH_DocumentObject preResolvedTarget)
        {
            // Unlike the edit path, this apply runs synchronously through GhEditCommands.CallOn. A
            // failure of the wrapper is checked separately from a failure of the edit outcome.
            var (wrapped, outcome) = GhEditCommands.CallOn(
                document,
                () => InlineEditBuilder.ApplyOperations(
                    canvas,
                    document,
                    stepResponse.Operations ?? new List<EditOperation>(),
                    stepResponse.ControlsToTweak,
                    stepResponse.GroupsToCreate,
                    stepResponse.ParameterSwaps,
                    stepResponse.NewControls,
                    originalUserPrompt,
                    displayNames,
                    subTask.Title,
                    Context.Arguments));

            if (!wrapped.Success)
            {
                return BuildFailureResult(subTask, wrapped.ErrorMessage ?? "Script sub-task did not run");
            }

            if (outcome == null || !outcome.Success)
            {
                return BuildFailureResult(subTask, outcome?.Result?.Message ?? "Script sub-task did not run");
            }

            if (outcome.RequestId != null)
            {
                Context.RunId = outcome.RequestId;
            }

            if (outcome.TouchedGuids != null)
            {
                allTouchedGuids.UnionWith(outcome.TouchedGuids);
            }

            // Allow the provisional Planner-time script language to be overridden
            // before we enter the loop, so Iterate inherits whatever the user
            // explicitly confirmed in the card (or whatever Planner inferred).
            var language = stepResponse.ScriptLanguage ?? ScriptComponentLanguage.CSharp;

            return await RunScriptLoopAsync(
                canvas, document, subTask,
                lastCode: ExtractScriptCodeFromOps(stepResponse),
                originalUserPrompt, displayNames, allTouchedGuids,
                entryErrors: null,
                language: language,
                startIteration: 0,
                preResolvedTarget: preResolvedTarget);
        }
#endif // BUILDCOMMAND_LEGACY

        private static string ExtractScriptCodeFromOps(DefinitionEditRequest request)
        {
            if (request?.Operations == null)
            {
                return null;
            }

            // Keeps the last setScriptCode op, so a batch that sets code twice feeds the loop the
            // final version. Returns null when there is no such op.
            string lastCode = null;
            foreach (var op in request.Operations)
            {
                if (op == null)
                {
                    continue;
                }
                if (!string.Equals(op.Type, "setScriptCode", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                lastCode = op.ScriptCode;
            }
            return lastCode;
        }

        private static IGH_DocumentObject ResolveScriptTargetFromOperations(
            GH_Document document,
            DefinitionEditRequest request)
        {
            if (request?.Operations == null)
            {
                return null;
            }
            foreach (var op in request.Operations)
            {
                if (op == null) continue;
                if (!string.Equals(op.Type, "setScriptCode", StringComparison.OrdinalIgnoreCase)) continue;
                // Ops whose InstanceGuid does not parse, or that point to no object in the
                // document, are passed over. The first resolvable target wins.
                if (!Guid.TryParse(op.InstanceGuid, out var guid)) continue;
                var obj = DocumentMapper.FindObject(document, guid);
                if (obj != null)
                {
                    return obj;
                }
            }
            return null;
        }

        private static List<string> CollectScriptErrors(GH_Document document, Guid scriptGuid)
        {
            var buildConfig = GraphNetworkBuildConfig.Minimal;
            var builder = new GraphNetworkBuilder(document, buildConfig);
            // A missing object is filtered out, so the builder gets an empty list instead of a
            // null entry.
            var network = builder.Build("", new List<IGH_DocumentObject> { DocumentMapper.FindObject(document, scriptGuid) }
                .Where(o => o != null)
                .ToList());
            var node = network?.Nodes?.Values?.FirstOrDefault(n => n.ComponentId == scriptGuid);
            // Returns null, not an empty list, when there are no errors. Callers rely on the "is
            // List<string>" pattern and on "?? 0" to treat null as clean.
            if (node?.ErrorMessages == null || node.ErrorMessages.Count == 0)
            {
                return null;
            }
            return node.ErrorMessages.ToList();
        }

        private static async System.Threading.Tasks.Task LogSecondSolveProbeEditAsync(
            GH_Document document,
            HashSet<Guid> touchedGuids,
            int subTaskIndex)
        {
            // The probe waits up to 5000 for a second solve, then only logs whether the errors
            // cleared. It does not change the result.
            await DocumentMapper.SolveAndWaitAsync(document, 5000);
            var after = BuildCanvasHelpers.BuildIterationSchema(document, touchedGuids);
            var clean = !BuildCanvasHelpers.SchemaHasIssues(after);
            var remaining = BuildCanvasHelpers.CountSchemaErrors(after);
            DevelopmentLogger.LogInfo("BuildCommand",
                $"SecondSolveProbe: sub-task {subTaskIndex + 1} edit entry-gate tripped — {remaining} error(s) remain after a probe 2nd solve (clearedBySecondSolve={clean}).");
        }

        private static async System.Threading.Tasks.Task LogSecondSolveProbeScriptAsync(
            GH_Document document,
            Guid scriptGuid,
            int firstErrorCount,
            int subTaskIndex)
        {
            await DocumentMapper.SolveAndWaitAsync(document, 5000);
            var errors = CollectScriptErrors(document, scriptGuid);
            var remaining = errors?.Count ?? 0;
            var clean = remaining == 0;
            DevelopmentLogger.LogInfo("BuildCommand",
                $"SecondSolveProbe: sub-task {subTaskIndex + 1} script entry-gate tripped — {firstErrorCount} error(s) before, {remaining} remaining after probe 2nd solve (clearedBySecondSolve={clean}).");
        }

        private static string BuildErrorsAndWarningsPayload(CompressedSchema schema)
        {
            var sb = new StringBuilder();
            if (schema?.Components != null)
            {
                foreach (var c in schema.Components)
                {
                    if (c.Errors != null)
                    {
                        foreach (var err in c.Errors)
                        {
                            sb.AppendLine($"[error] {c.InstanceGuid}: {FormatSchemaMessage(err)}");
                        }
                    }
                    if (c.Warnings != null)
                    {
                        foreach (var warn in c.Warnings)
                        {
                            sb.AppendLine($"[warning] {c.InstanceGuid}: {FormatSchemaMessage(warn)}");
                        }
                    }
                }
            }
            if (schema?.Neighbors != null)
            {
                foreach (var n in schema.Neighbors)
                {
                    if (n.Errors != null)
                    {
                        foreach (var err in n.Errors)
                        {
                            sb.AppendLine($"[error] {n.InstanceGuid}: {FormatSchemaMessage(err)}");
                        }
                    }
                    if (n.Warnings != null)
                    {
                        foreach (var warn in n.Warnings)
                        {
                            sb.AppendLine($"[warning] {n.InstanceGuid}: {FormatSchemaMessage(warn)}");
                        }
                    }
                }
            }
            return sb.ToString();
        }

        private static string FormatSchemaMessage(SchemaMessage m)
        {
            if (m == null)
            {
                return string.Empty;
            }
            var label = m.Msg ?? string.Empty;
            if (!string.IsNullOrEmpty(m.Param))
            {
                // Without Io, the label defaults to "param", for example "msg (param: x)".
                var io = string.IsNullOrEmpty(m.Io) ? "param" : m.Io;
                label = $"{label} ({io}: {m.Param})";
            }
            return label;
        }

        private Task ShowBuildClarificationAsync(
            GH_Canvas canvas,
            GH_Document document,
            EditPausedState pausedState,
            string originalUserPrompt,
            IReadOnlyList<string> displayNames)
        {
            // Hand off to the chat UI and let the caller await the user's reply
            // through a TaskCompletionSource. Cancel and skip paths resume the
            // same task, so async bail points can cooperate cleanly.
            var tcs = new TaskCompletionSource<bool>();
            // The registration is declared first so the answer and skip callbacks can dispose it.
            // Disposing stops a later cancellation from dismissing a clarification that was
            // already answered.
            var stopWhilePaused = default(System.Threading.CancellationTokenRegistration);
            stopWhilePaused = Context.CancellationToken.Register(() =>
            {
                Context.ChatOutput?.DismissClarification("Request cancelled.");
                Context.ChatOutput?.OnCommandComplete(false, null);
                // TrySetResult is used because cancellation and a resume can both try to complete
                // the same task, and only the first should win.
                tcs.TrySetResult(false);
            });

            if (Context.ChatOutput != null)
            {
                Context.ChatOutput.ShowClarificationQuestions(
                    pausedState.Questions,
                    pausedState.Context,
                    answers =>
                    {
                        stopWhilePaused.Dispose();
                        // Fire-and-forget is used here: the awaiting caller observes completion
                        // only through tcs, which SafeResumeClarificationAsync sets once the
                        // resume finishes.
                        _ = SafeResumeClarificationAsync(pausedState, answers, false, canvas, document,
                            originalUserPrompt, displayNames, tcs);
                    },
                    () =>
                    {
                        stopWhilePaused.Dispose();
                        _ = SafeResumeClarificationAsync(pausedState,
                            new Dictionary<string, ClarificationAnswer>(), true, canvas, document,
                            originalUserPrompt, displayNames, tcs);
                    },
                    document);
                return tcs.Task;
            }

            Context.ChatOutput?.AddMessage(new ChatMessage(
                MessageRole.System,
                "Build paused for clarification but no chat surface is available. Please use the inline chat window."));
            // With no chat surface the task completes false at once, so the caller never waits for
            // an answer that cannot come.
            tcs.TrySetResult(false);
            return tcs.Task;
        }

#if BUILDCOMMAND_LEGACY // older copies of SafeResumeClarificationAsync (built: BuildCommand.ClarificationResume.cs), left out of the build
        private async Task SafeResumeClarificationAsync(
            GH_Canvas canvas,
            GH_Document document,
            EditPausedState pausedState,
            Dictionary<string, ClarificationAnswer> answers,
            bool skipped,
            string originalUserPrompt,
            IReadOnlyList<string> displayNames,
            HashSet<Guid> allTouchedGuids,
            TaskCompletionSource<bool> tcs)
        {
            bool result;
            try
            {
                result = await RunBuildClarificationResumeAsync(
                    canvas, document, pausedState, answers, skipped,
                    originalUserPrompt, displayNames, allTouchedGuids);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BuildCommand", ex, "Build clarification resume failed");
                tcs.TrySetResult(false);
                return;
            }

            // Emit clarification resume log
            var answersCount = answers?.Count ?? 0;
            // Skip is recorded as a count of 0 or 1 because one clarification round is either
            // skipped as a whole or answered.
            var skippedCount = skipped ? 1 : 0;
            DevelopmentLogger.CommandClarificationResume(
                "build",
                Context?.Canvas,
                answersCount,
                skippedCount);

            // If RunBuildClarificationResumeAsync throws, the catch above completes the
            // awaiting caller's task with false instead.
            tcs.TrySetResult(result);
        }
#endif // BUILDCOMMAND_LEGACY

        private void SyncContextFromResponse(BackendResponse response)
        {
            // Empty ids are ignored, so a response without a conversation or run id never clears
            // the values already held.
            if (!string.IsNullOrEmpty(response?.ConversationId))
            {
                Context.ConversationId = response.ConversationId;
                if (Context.ChatOutput != null)
                {
                    Context.ChatOutput.ConversationId = response.ConversationId;
                }
            }
            if (!string.IsNullOrEmpty(response?.RunId))
            {
                Context.RunId = response.RunId;
                // The run anchor is registered only when the output is the full chat window. Other
                // outputs just receive the ids.
                if (Context.ChatOutput is ChatWindowForm chat)
                {
                    chat.Session.RegisterBuildRunAnchor(
                        Context.RunId,
                        Context.UserMessageId,
                        Context.ConversationId);
                }
            }
        }

        private void CaptureStepSnapshot(GH_Document document, int stepIndex)
        {
            // Steps below 1, and runs without an id, are not snapshotted. Each (run, step) pair is
            // captured at most once because of the HasStepSnapshot check below.
            if (stepIndex < 1 || document == null || string.IsNullOrEmpty(Context.RunId))
            {
                return;
            }

            if (!(Context.ChatOutput is ChatWindowForm chat))
            {
                return;
            }

            var session = chat.Session;
            if (session.SnapshotStore.HasStepSnapshot(Context.RunId, stepIndex))
            {
                return;
            }

            var userMessage = session.Messages.FindLast(message => message.Role == MessageRole.User);
            // The index is -1 when the session has no user message yet.
            var userMessageIndex = userMessage != null ? session.Messages.IndexOf(userMessage) : -1;
            session.SnapshotStore.CaptureStepSnapshot(
                Context.RunId,
                stepIndex,
                document,
                session.ConversationId,
                Context.UserMessageId,
                userMessageIndex);
        }

        private void ShowAuthErrorAndReturn()
        {
            if (Context.ChatOutput != null)
            {
                Context.ChatOutput.AddMessage(new ChatMessage(
                    MessageRole.System,
                    "Your session has expired or your API key is invalid. Please log in again."));
                Context.ChatOutput.OnCommandComplete(false, null);
                Context.ChatOutput.ShowLoginView();
            }
            LogCommandEnd("auth_error");
        }

        private void FinishBuildCardSummary(BackendResponse response, bool success)
        {
            // The assistant text prefers FinalAssistantText, then FinalSummary, then a fixed
            // fallback, so the chat always gets a non-blank message.
            var assistantText = !string.IsNullOrWhiteSpace(response.FinalAssistantText)
                ? response.FinalAssistantText
                : !string.IsNullOrWhiteSpace(response.FinalSummary)
                    ? response.FinalSummary
                    : "Build run complete.";

            // The build card is closed only when a run id exists. Without one, the chat message
            // below is still added.
            if (Card != null && !string.IsNullOrEmpty(Context.RunId))
            {
                Card.FinishBuildCard(Context.RunId, success, null);
            }

            Context.ChatOutput?.AddMessage(new ChatMessage(
                MessageRole.Assistant,
                assistantText,
                ChatMode.Build));

            if (response.AskForRating)
            {
                // The rating is tied to the response's run id, or to the context's run id when the
                // response has none.
                Context.ChatOutput?.AddResponseFeedbackPrompt(response.RunId ?? Context.RunId);
            }
        }

        private static string DescribeKind(string kind)
        {
            switch (kind)
            {
                case "edit":   return "Editing canvas";
                case "csharp": return "Writing C# script";
                case "python": return "Writing Python script";
                default:       return kind ?? "(unknown)";
            }
        }

        private static BuildSubTaskResultPayload BuildSuccessResult(BuildSubTaskInfo subTask, string summary)
        {
            return new BuildSubTaskResultPayload
            {
                Kind = subTask.Kind,
                Success = true,
                Summary = summary,
                SubTaskIndex = subTask.SubTaskIndex
            };
        }

        private static BuildSubTaskResultPayload BuildFailureResult(BuildSubTaskInfo subTask, string error)
        {
            // Summary falls back to a generic text while ErrorMessage stays null, which the
            // orchestration loop later maps to "Sub-task failed".
            return new BuildSubTaskResultPayload
            {
                Kind = subTask.Kind,
                Success = false,
                Summary = error ?? "Sub-task failed",
                ErrorMessage = error,
                SubTaskIndex = subTask.SubTaskIndex
            };
        }

        /// <summary>
        /// Snapshot a compressed schema of the just-executed sub-task into the
        /// result payload so the backend MultiStepBuildHandler can merge it onto
        /// the persisted run row, seeded from the GUIDs the step touched. Leaves
        /// <see cref="BuildSubTaskResultPayload.PostSubTaskSchema"/> empty when the
        /// step touched nothing.
        /// </summary>
        private static void AttachPerStepSchema(
            GH_Document document,
            BuildSubTaskResultPayload payload,
            HashSet<Guid> stepTouched)
        {
            // A step that touched nothing leaves PostSubTaskSchema unset, and the backend treats
            // that as a no-op.
            if (document == null || payload == null || stepTouched == null || stepTouched.Count == 0)
            {
                return;
            }

            try
            {
                var schema = BuildCanvasHelpers.BuildIterationSchema(document, stepTouched);
                if (schema == null) return;

                payload.PostSubTaskSchema = GraphNetworkSchemaExtractor.ToJson(schema);

                var seeds = BuildCanvasHelpers.ExtractNonNeighbourGuids(schema);
                payload.SeedGuids = seeds;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BuildCommand", ex, "Failed to build per-step schema for Planner resume");
            }
        }
    }
}
