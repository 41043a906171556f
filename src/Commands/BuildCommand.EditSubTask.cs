/*
 * Applies one edit sub-task's operations to a Grasshopper document, then runs up to three repair
 * rounds. In each round the solved document is checked for issues, and a backend iterator is asked
 * for fix-up operations. Every guid returned by an executed pass is added to the caller-owned
 * allTouchedGuids set, which also limits which components each iteration's schema covers.
 * Succeeded and failed counts, failed-operation details and the iteration history build up across
 * passes. Progress-card messages use pass 1 for the initial operations and fixTx + 1 for each
 * repair round. The result fails when the iterator asks for user action or when any operation
 * failed in any pass, and telemetry reports both cases.
 */
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.SDK.Mappers;
using Grasshopper.Kernel.Undo;
using Grasshopper.GUI.Canvas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GH_Plugin.InlineChat.Commands
{
    public partial class BuildCommand : CommandBase
	{
		/// <summary>
		/// Mutates the document and allTouchedGuids in place and returns the sub-task's result
		/// payload; the rollback snapshot is keyed by SubTaskIndex.
		/// </summary>
		private async Task<BuildSubTaskResultPayload> ExecuteEditSubTaskAsync(
			GH_Document document,
			BuildSubTaskInfo subTask,
			BackendResponse stepResponse,
			HashSet<Guid> allTouchedGuids,
			IReadOnlyList<string> displayNames,
			GH_Canvas canvas)
		{
			// One snapshot per sub-task, taken BEFORE the editor mutates anything,
			// as a rollback point for this sub-task.
			CaptureStepSnapshot(document, subTask.SubTaskIndex);

			// Pass 1: apply the editor's initial operations.
			var parsed = BuildCanvasHelpers.ParseEditOperationsJson(stepResponse.Content);
			// A null or empty operation list counts as success and returns early, so no repair
			// loop, final solve or canvas refresh runs.
			if (parsed == null || parsed.Operations == null || parsed.Operations.Count == 0)
			{
				var noopSummary = "Editor returned no operations for this sub-task.";
				Card?.SetPassMessage(Context.RunId, subTask.SubTaskIndex, 1, noopSummary);
				return BuildSuccessResult(subTask, noopSummary);
			}

			// Gives back the operation counts plus the guids the operations touched; those guids
			// decide what later schemas inspect.
			var (editResponse, pass1Guids) = BuildCanvasHelpers.ExecuteEditOperations(document, parsed);
			foreach (var guid in pass1Guids)
			{
				allTouchedGuids.Add(guid);
			}

			var editorOutputMessage = parsed.OutputMessage;
			Card?.SetPassMessage(Context.RunId, subTask.SubTaskIndex, 1, editorOutputMessage);
			// A pass result line is shown only when at least one operation succeeded; the message
			// above is set regardless.
			if (editResponse.SuccessfulOperations > 0)
				Card?.SetPassResult(Context.RunId, subTask.SubTaskIndex, 1, OpsLine(editResponse.SuccessfulOperations));

			// Cumulative operations sent back to the iterator as context.
			var previousOperations = stepResponse.Content;

			// Cumulative tally across the initial pass and every fix-it iteration.
			var totalSucceeded = editResponse.SuccessfulOperations;
			// Example: 5 succeeded and 1 failed at first, then a fix pass with 2 succeeded and 0
			// failed gives 7 and 1, and the sub-task still fails because earlier failures are
			// never subtracted.
			var totalFailed = editResponse.FailedOperations;

			// Every operation the editor tried across all passes that then failed.
			var failedOps = new List<FailedOperationInfo>();
			CollectFailedOps(failedOps, editResponse);

			// Iteration 0 = our own operations above; the loop below continues from 1.
			var iterationHistory = new List<IterationHistoryEntry>();

			// Stays false if the loop resolves cleanly; set true only when the iterator
			// reports needs_user_action, which forces this sub-task to fail.
			var needsUserAction = false;
			string needsUserActionMessage = null;
			string finalFixMessage = null;

			// With fixTx running 1 to 3, repair passes appear on the card as passes 2 to 4.
			const int maxFixTransactions = 3;

			for (var fixTx = 1; fixTx <= maxFixTransactions; fixTx++)
			{
				// Cancellation is checked only at the top of an iteration; after breaking, the
				// document is still solved and refreshed below and the result reflects the counts
				// so far.
				if (Context.CancellationToken.IsCancellationRequested)
					break;

				// Resync the solver with whatever we just wrote before reading errors back.
				await DocumentMapper.SolveAndWaitAsync(document, 5000);

				// Only touched components are checked; if they show no issues, the loop ends
				// without calling the backend.
				var freshSchema = BuildCanvasHelpers.BuildIterationSchema(document, allTouchedGuids);
				if (!BuildCanvasHelpers.SchemaHasIssues(freshSchema))
					break;

				await LogSecondSolveProbeEditAsync(document, allTouchedGuids, subTask.SubTaskIndex);

				// Captured before any fix runs, so the history entry records the errors this
				// iteration was asked to address.
				var preFixFailures = BuildCanvasHelpers.CountSchemaErrors(freshSchema);
				var preFixErrors = BuildCanvasHelpers.CollectSchemaErrorStrings(freshSchema);

				Context.ChatOutput?.ShowLoading(
					$"Sub-task {subTask.SubTaskIndex + 1}: fixing errors (iteration {fixTx}/{maxFixTransactions})...");

				var schemaJson = GraphNetworkSchemaExtractor.ToJson(freshSchema);
				var backend = Context.GetBackendClient();
				BackendResponse iterateResponse;
				// A fresh client is obtained and disposed on every iteration.
				using (backend)
				{
					iterateResponse = await backend.SendBuildIterateEditAsync(
						runId: Context.RunId,
						schemaInformation: schemaJson,
						errorsAndWarnings: BuildErrorsAndWarningsPayload(freshSchema),
						iterationNumber: fixTx,
						subTaskIndex: subTask.SubTaskIndex,
						originalPlan: subTask.Instruction,
						editorOutputMessage: editorOutputMessage,
						previousOperations: previousOperations,
						selectedPluginNames: displayNames,
						conversationId: Context.ConversationId,
						iterationHistory: iterationHistory,
						cancellationToken: Context.CancellationToken);
				}

				// A cancelled reply ends the loop before any history entry or pass message is
				// written.
				if (iterateResponse.Status == "cancelled")
					break;
					
				// Record this iteration regardless of success/failure of the call itself --
				// the loop uses every iteration already tried as context for the next call.
				var iterateParsedOk = iterateResponse.Success && !string.IsNullOrEmpty(iterateResponse.Content);
				// A failed call leaves the status empty, so none of the status checks below match
				// it.
				var iterationStatus = iterateParsedOk ? BuildCanvasHelpers.ReadIteratorStatus(iterateResponse.Content) : string.Empty;
				var iterateParsed = iterateParsedOk ? BuildCanvasHelpers.ParseEditOperationsJson(iterateResponse.Content) : null;

				// The parsed output message is preferred; otherwise the response's Message is
				// used, falling back to an empty string.
				var rawOutput = !string.IsNullOrWhiteSpace(iterateParsed?.OutputMessage)
					? iterateParsed.OutputMessage
					: (iterateResponse.Message ?? string.Empty);
				
				iterationHistory.Add(new IterationHistoryEntry
				{
					Iter = fixTx,
					Status = iterationStatus,
					Summary = $"Iteration {fixTx}: requested fixes for {preFixFailures} error(s).",
					OutputMessage = rawOutput,
					ErrorsRemaining = preFixErrors
				});
				// This pass produced fixes for the state BEFORE it ran -- surface its own output
				// immediately so consecutive passes each show progress.
				var executingPass = fixTx + 1;
				Card?.SetPassMessage(Context.RunId, subTask.SubTaskIndex, executingPass, rawOutput);

				// Overwrites this pass's message with the error text before stopping.
				if (!iterateResponse.Success || string.IsNullOrEmpty(iterateResponse.Content))
				{
					Card?.SetPassMessage(Context.RunId, subTask.SubTaskIndex, executingPass, $"Could not resolve errors. {iterateResponse.ErrorMessage}");
					break;
				}

				// Checked before execution, so any operations included alongside needs_user_action
				// are never applied.
				if (iterationStatus == "needs_user_action")
				{
					needsUserAction = true;
					needsUserActionMessage = !string.IsNullOrWhiteSpace(iterateParsed?.OutputMessage)
						? iterateParsed.OutputMessage
						: !string.IsNullOrWhiteSpace(iterateResponse.Message)
							? iterateResponse.Message
							: "This sub-task needs your input before it can continue.";
					Card?.SetPassMessage(Context.RunId, subTask.SubTaskIndex, executingPass, needsUserActionMessage);
					break;
				}

				// Kept only for the "fixed" status and appended to the final summary.
				if (iterationStatus == "fixed" && !string.IsNullOrWhiteSpace(rawOutput))
				{
					finalFixMessage = rawOutput;
				}

				// An iteration that returns no operations stops the loop even if errors remain.
				if (iterateParsed == null || iterateParsed.Operations == null || iterateParsed.Operations.Count == 0)
					break;

				var (fixResponse, fixGuids) = BuildCanvasHelpers.ExecuteEditOperations(document, iterateParsed);
				foreach (var guid in fixGuids)
				{
					allTouchedGuids.Add(guid);
				}

				totalSucceeded += fixResponse.SuccessfulOperations;
				totalFailed += fixResponse.FailedOperations;
				CollectFailedOps(failedOps, fixResponse);
				// The context sent to the next iteration grows with each applied response.
				previousOperations = BuildCanvasHelpers.AppendOperationsJson(previousOperations, iterateResponse.Content);
				if (fixResponse.SuccessfulOperations > 0)
					Card?.SetPassResult(Context.RunId, subTask.SubTaskIndex, executingPass, OpsLine(fixResponse.SuccessfulOperations));

				// Status was "fixed" -- no more errors to repair after this pass, so the loop
				// doesn't need to resync and re-verify.
				if (iterationStatus == "fixed")
				{
					break;
				}

				freshSchema = null;
				preFixErrors = null;
			}

			// Reached on every exit from the loop, so the document is re-solved and the canvas
			// redrawn even after a cancellation or a failed call.
			await DocumentMapper.SolveAndWaitAsync(document, 5000);
			canvas.Refresh();

			// User action overrides the counts: the result fails even if every operation
			// succeeded, and the iterator's message becomes the summary.
			if (needsUserAction)
			{
				const string PhaseName = "canvas_apply";
				var failMsg = $"Edit sub-task needs user action: {needsUserActionMessage}";
				Telemetry.ReportWarning(PhaseName, failMsg, null,
					Context?.RunId, new Dictionary<string, string>
					{
						["kind"] = subTask.Kind,
						["subTaskIndex"] = subTask.SubTaskIndex.ToString()
					});
				return new BuildSubTaskResultPayload
				{
					Kind = subTask.Kind,
					Success = false,
					Summary = needsUserActionMessage,
					ErrorMessage = $"Needs user action: {needsUserActionMessage}",
					SubTaskIndex = subTask.SubTaskIndex,
					FailedOperations = GroupFailedOps(failedOps)
				};
			}

			// Example: 7 succeeded and 1 failed gives "Applied 7 operation(s); 1 failed."
			var summary = totalFailed == 0
				? $"Applied {totalSucceeded} operation(s) to the canvas."
				: $"Applied {totalSucceeded} operation(s); {totalFailed} failed.";

			if (!string.IsNullOrWhiteSpace(finalFixMessage))
			{
				summary += $" {finalFixMessage}";
			}

			// A warning is reported for user action, but an error is reported for failed
			// operations.
			if (totalFailed > 0)
			{
				const string PhaseName = "canvas_apply";
				var failMsg = $"Edit sub-task: {totalFailed} of {totalSucceeded + totalFailed} operation(s) failed to apply.";
				var failCtx = new Dictionary<string, string>
				{
					["kind"] = subTask.Kind,
					["subTaskIndex"] = subTask.SubTaskIndex.ToString(),
					["failed"] = totalFailed.ToString(),
					["succeeded"] = totalSucceeded.ToString()
				};
				// Telemetry receives the raw failed-operation list, while the payload below
				// carries the grouped form.
				if (failedOps.Count > 0)
					failCtx["failedOperations"] = Newtonsoft.Json.JsonConvert.SerializeObject(failedOps);
				Telemetry.ReportError(PhaseName, failMsg, null,
					Context?.RunId, failCtx);
			}

			// Success depends only on the failure count; issues still left in the schema after the
			// last iteration do not affect it.
			return new BuildSubTaskResultPayload
			{
				Kind = subTask.Kind,
				Success = totalFailed == 0,
				Summary = summary,
				ErrorMessage = totalFailed == 0 ? null : $"{totalFailed} operation(s) failed",
				SubTaskIndex = subTask.SubTaskIndex,
				FailedOperations = GroupFailedOps(failedOps)
			};
		}
	}
}
