/*
 * Runs one leaf step of a Build plan. It gathers canvas context suited to the step's kind, sends
 * that context through the backend dispatcher, and turns the response into a result payload.
 * Script steps (csharp or python) get context scoped to the current selection, the step's hints
 * and the GUIDs already touched. Edit steps get context seeded from the step's own GUIDs. The
 * caller's touched-GUID set is shared across steps and handed to the executors. A separate probe
 * solves the document again and logs how many script errors remain.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Command handler for Build functionality.
    /// Runs the sub-tasks of a build plan one leaf step at a time against the shared graph.
    /// </summary>
    public partial class BuildCommand : CommandBase
    {
        /// <summary>
        /// Second-solve probe: forces one more document solution and logs how many script errors
        /// remain afterwards. Diagnostic only.
        /// </summary>
        private static async Task RunSecondSolveProbeAsync(GH_Document document, Guid scriptGuid, int subTaskIndex, int firstErrorCount)
        {
            await DocumentMapper.SolveAndWaitAsync(document, 5000);
            // An empty script GUID skips error collection, so the count is 0 and the probe reports
            // the errors as cleared.
            List<string> afterSecond = scriptGuid == Guid.Empty ? null : CollectScriptErrors(document, scriptGuid);
            int after = afterSecond == null ? 0 : afterSecond.Count;
            bool cleared = after == 0;
            DevelopmentLogger.LogInfo("BuildCommand", $"SecondSolveProbe: sub-task {subTaskIndex + 1} script entry-gate tripped — {firstErrorCount} error(s) after 1st solve, {after} remain after a probe 2nd solve " +
                $"(clearedBySecondSolve={cleared}).");
        }

        /// <summary>
        /// The backend is called before the kind is checked. An unknown kind therefore still costs
        /// one dispatch and then returns a failure.
        /// </summary>
        private async Task<BuildSubTaskResultPayload> RunSubTaskAsync(BuildSubTaskInfo subTask, GH_Document document, HashSet<Guid> allTouchedGuids, IReadOnlyList<string> displayNames, GH_Canvas canvas, string originalUserPrompt)
        {
            BuildSubTaskResultPayload result;
            Context.ChatOutput?.ShowLoading();
            IGH_DocumentObject scopedNode = null;
            string contextSchemaJson;
            if (subTask.Kind == "csharp" || subTask.Kind == "python")
            {
                List<IGH_DocumentObject> selObjs = DocumentMapper.GetSelectedObjects(document);
                string contextJson;
                (scopedNode, contextJson) = BuildCanvasHelpers.BuildScopedScriptContext(document, subTask.Kind, subTask.Hints, selObjs, allTouchedGuids);
                // If scoping yields no JSON, the full document schema is sent instead, so the
                // backend always gets some context.
                contextSchemaJson = contextJson ?? await BuildSchemaJsonAsync(document);
            }
            else
            {
                contextSchemaJson = await BuildEditorContextSchemaJsonAsync(document, subTask.ContextSeedGuids);
            }
            BackendResponse response;
            // The client is disposed as soon as the dispatch returns. The response must carry
            // everything the executors need.
            using (dynamic backendClient = Context.GetBackendClient())
            {
                response = await BuildSubTaskDispatcher.DispatchAsync(backendClient, subTask, Context.RunId, contextSchemaJson, displayNames, Context.ConversationId, Context.UserMessageId, Context.CancellationToken);
            }
            // Cancellation is checked first. Even a successful response is discarded once the
            // token has fired, so no edits are applied after the user cancels.
            if (response.Status == "cancelled" || Context.CancellationToken.IsCancellationRequested)
            {
                result = BuildFailureResult(subTask, "Request cancelled.");
            }
            else if (response.IsAuthenticationError)
            {
                ShowAuthErrorAndReturn();
                result = BuildFailureResult(subTask, "Authentication failed");
            }
            else if (response.IsSessionExpired)
            {
                result = BuildFailureResult(subTask, "The Build run for this leaf step has expired.");
            }
            else if (!response.Success)
            {
                // The pass message is set only for plain failures. Cancellation, authentication
                // and expiry failures leave the card's pass text unchanged.
                Card?.SetPassMessage(Context.RunId, subTask.SubTaskIndex, 1, "This step failed: " + response.ErrorMessage);
                result = BuildFailureResult(subTask, response.ErrorMessage ?? "Leaf executor failed");
            }
            else
            {
                // This snapshot is taken before the executor runs. It lets the edit branch below
                // work out which GUIDs this step alone added to the shared set.
                HashSet<Guid> touchedBeforeStep = new HashSet<Guid>(allTouchedGuids);
                BuildSubTaskResultPayload stepResult;
                switch (subTask.Kind)
                {
                    case "edit":
                        stepResult = await ExecuteEditSubTaskAsync(document, subTask, response, allTouchedGuids, displayNames, canvas);
                        break;
                    case "csharp":
                    case "python":
                        stepResult = await ExecuteScriptSubTaskAsync(document, subTask, response, scopedNode, allTouchedGuids, originalUserPrompt, displayNames, canvas);
                        break;
                    default:
                        return BuildFailureResult(subTask, "Unknown sub-task kind '" + subTask.Kind + "'");
                }
                if (subTask.Kind == "edit")
                {
                    // If the set held {A,B} before the step and {A,B,C} after it, only {C} is
                    // attached as this step's schema.
                    HashSet<Guid> addedByStep = new HashSet<Guid>(allTouchedGuids);
                    addedByStep.ExceptWith(touchedBeforeStep);
                    AttachPerStepSchema(document, stepResult, addedByStep);
                }
                result = stepResult;
            }
            return result;
        }
    }
}
