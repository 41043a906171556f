/*
 * Applies a batch of edit operations to a Grasshopper document and reports one result per
 * operation. Execute mutes document solutions, opens one undo scope and hands each operation to
 * ExecuteOperation. ExecuteOperation dispatches on the type string to a handler, which resolves
 * its target through the shared OperationContext, records undo state, calls a mapper and returns
 * an OperationResult. Objects and parameters created by earlier operations are registered in that
 * context, so later operations in the same batch can refer to them by operation id. The collected
 * results yield the response counts, a summary message and a log line, and JSON helpers wrap the
 * same path.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.SDK.Constants;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Tools.DefinitionEditor
{
    /// <summary>
    /// Main orchestrator for executing definition edit operations.
    /// Manages component references and executes all edit operations.
    /// </summary>
    public class DefinitionEditor
    {
        /// <summary>
        /// The class name, used as the source tag in DevelopmentLogger calls that also pass a
        /// method name.
        /// </summary>
        private const string CLASS_NAME = nameof(DefinitionEditor);

        /// <summary>
        /// Executes a definition edit request against a Grasshopper document.
        /// </summary>
        /// <param name="request">The edit request containing operations to execute.</param>
        /// <param name="document">The Grasshopper document to edit.</param>
        /// <returns>A response containing the results of all operations.</returns>
        public DefinitionEditResponse Execute(DefinitionEditRequest request, GH_Document document)
        {
            // A null request gives an all-zero response with no Results list, so callers must not
            // assume Results is populated. The document is not touched and no undo scope is
            // opened.
            if (request == null)
            {
                return new DefinitionEditResponse
                {
                    TotalOperations = 0,
                    SuccessfulOperations = 0,
                    FailedOperations = 0,
                    Message = "Request is null"
                };
            }

            // With no document, every requested operation counts as failed: a request of 4
            // operations yields TotalOperations 4 and FailedOperations 4. No per-operation results
            // are produced, because none was attempted.
            if (document == null)
            {
                return new DefinitionEditResponse
                {
                    TotalOperations = request.Operations?.Count ?? 0,
                    SuccessfulOperations = 0,
                    FailedOperations = request.Operations?.Count ?? 0,
                    Message = "Document is null"
                };
            }

            // Missing options fall back to a default EditOptions. The same object goes into the
            // context and is read again after the batch for ScheduleSolutionAfter.
            var options = request.Options ?? new EditOptions();
            // One context is shared by every operation in the batch, which is what lets a later
            // operation resolve a component or parameter that an earlier one created.
            var context = new OperationContext(document, options);
            // Grows in request order with one entry per operation, failures included. It later
            // drives the commit decision, the response counts and the log summary.
            var results = new List<OperationResult>();
            // Start time for the elapsed milliseconds that LogOperationSummary prints. It is taken
            // before the undo name and connection list are built, so their time is included.
            var executeStart = DateTime.Now;

            // Build meaningful undo name
            var undoName = BuildUndoName(request);

            // Pre-collect addConnection operations for auto-layout
            var connectionOps = request.Operations?
                .Where(op => op.Type == "addConnection")
                .ToList() ?? new List<EditOperation>();

            // Disable solutions during batch operations for better performance
            bool originalSolutionsEnabled = GH_Document.EnableSolutions;
            // EnableSolutions is a static switch for the whole application, so its previous value
            // is captured first and restored in the finally below. Muting it keeps the document
            // from solving while the batch is only half applied.
            GH_Document.EnableSolutions = false;

            // Use UndoContext for centralized undo recording
            using (var undo = new UndoContext(document, undoName))
            {
                // Handing the undo scope to the context is what makes context.UndoContext non-null
                // inside the handlers. The handlers call it with the null-conditional operator, so
                // they also run when a caller's context carries no undo scope.
                context.SetUndoContext(undo);
                // The try/finally sits inside the using block, so the solution switch is restored
                // even if the loop throws, and it is restored before the undo scope is disposed.
                try
                {
                    // A null Operations list is iterated as empty; the batch then changes nothing
                    // and results stays empty.
                    foreach (var operation in request.Operations ?? new List<EditOperation>())
                    {
                        // ExecuteOperation turns exceptions into failed results, so one failing
                        // operation does not stop the loop and the operations after it still run.
                        var result = ExecuteOperation(operation, context, connectionOps);
                        results.Add(result);

                        // Register created components so later operations can reference them
                        if (result.Success &&
                            !string.IsNullOrEmpty(result.CreatedInstanceGuid) &&
                            Guid.TryParse(result.CreatedInstanceGuid, out var createdGuid))
                        {
                            // Keyed by the operation's own OperationId as supplied, not by the
                            // GUID that ExecuteOperation invents for a null id. An empty or
                            // unparseable CreatedInstanceGuid skips registration. For example, a
                            // successful addPanel with id "p1" lets a later setPanelContent give
                            // Source.OperationId "p1".
                            context.RegisterCreatedComponent(operation.OperationId, createdGuid);
                        }
                    }

                    // Commit undo history only if we have successful operations
                    if (results.Any(r => r.Success))
                    {
                        // Commit is skipped when every operation failed or there were none, so
                        // such a batch leaves the using block without Commit having been called.
                        undo.Commit();
                    }
                }
                finally
                {
                    // Restore solution state
                    GH_Document.EnableSolutions = originalSolutionsEnabled;
                }
            }

            // Trigger solution update if options require it.
            if (options.ScheduleSolutionAfter && originalSolutionsEnabled)
            {
                // Runs only when the caller asked for it and solutions were on before the batch.
                // Passing true asks Grasshopper to expire all objects, unlike the non-forced call
                // in ExecuteOneAgainstContext, and by now EnableSolutions has been restored, so
                // the solve is not suppressed.
                document.NewSolution(true);
            }

            // The counts come from the results alone, so the response reflects what was attempted
            // rather than what the request declared.
            var response = BuildResponse(results);
            // Every result, successful or not, feeds the summary and the per-failure warnings.
            LogOperationSummary(results, executeStart);
            return response;
        }

        /// <summary>
        /// Executes a single operation against an existing OperationContext, WITHOUT
        /// opening an UndoContext (caller owns undo recording).
        ///
        /// EnableSolutions is muted while the operation runs; if solutions were
        /// enabled beforehand, a non-forced solution is scheduled afterwards.
        /// </summary>
        internal OperationResult ExecuteOneAgainstContext(
            EditOperation operation,
            OperationContext context,
            List<EditOperation> connectionOps)
        {
            // Same muting pattern as Execute: the static switch's previous value is remembered so
            // the caller gets its own state back.
            bool originalSolutionsEnabled = GH_Document.EnableSolutions;
            GH_Document.EnableSolutions = false;
            // Declared outside the try so it can be returned after the finally. ExecuteOperation
            // already turns handler exceptions into a failed result, so the try always assigns it
            // unless registration itself throws.
            OperationResult result;
            try
            {
                result = ExecuteOperation(operation, context, connectionOps);

                // Registration mirrors Execute, so a caller that runs operations one at a time
                // through the same context still gets back-references between them.
                if (result.Success &&
                    !string.IsNullOrEmpty(result.CreatedInstanceGuid) &&
                    Guid.TryParse(result.CreatedInstanceGuid, out var createdGuid))
                {
                    context.RegisterCreatedComponent(operation.OperationId, createdGuid);
                }
            }
            finally
            {
                // Restored in the finally so that an exception from registration cannot leave
                // solutions disabled for the whole application.
                GH_Document.EnableSolutions = originalSolutionsEnabled;
            }

            // If solutions were off before the call, no solve is scheduled and the caller decides
            // when to recompute.
            if (originalSolutionsEnabled)
            {
                // false requests a solution without expiring every object, so only objects that
                // were expired recompute, such as a script component expired by
                // ComponentMapper.ExpireSolution in a handler.
                context.Document.NewSolution(false);
            }

            return result;
        }

        /// <summary>
        /// Logs a summary of the applied operations (placed, wired and
        /// property-setting counts, failures and elapsed time), followed by
        /// one warning per failed operation.
        /// </summary>
        private static void LogOperationSummary(
            List<OperationResult> results,
            DateTime executeStart)
        {
            // Three tallies for the summary line. Operations of types outside the switch, such as
            // removeComponent, createGroup, addToGroup and removeFromGroup, count toward the total
            // and the failure count but toward none of these.
            int placedCount = 0;
            int wiredCount = 0;
            int setCount = 0;
            foreach (var r in results)
            {
                // Failed operations are skipped here and counted separately below.
                if (!r.Success) continue;
                // Type is the operation-type string each handler passed into its result, compared
                // here against the EditOperationType constants.
                switch (r.Type)
                {
                    // Creation operations. A successful addComponent, addPanel and two
                    // addNumberSlider operations give placed=4.
                    case EditOperationType.AddComponent:
                    case EditOperationType.AddValueList:
                    case EditOperationType.AddNumberSlider:
                    case EditOperationType.AddColourSwatch:
                    case EditOperationType.AddCSharpScript:
                    case EditOperationType.AddBooleanToggle:
                    case EditOperationType.AddPython3Script:
                    case EditOperationType.AddPanel:
                        placedCount++;
                        break;
                    // Removing a wire counts as wiring too, so one addConnection plus one
                    // removeConnection give wired=2.
                    case EditOperationType.RemoveConnection:
                    case EditOperationType.AddConnection:
                        wiredCount++;
                        break;
                    // In-place changes to existing objects land here, including adding or removing
                    // parameters on components.
                    case EditOperationType.SetPanelContent:
                    case EditOperationType.SetImageSampler:
                    case EditOperationType.SetExpression:
                    case EditOperationType.SetScriptCode:
                    case EditOperationType.EditComponent:
                    case EditOperationType.SetSliderValue:
                    case EditOperationType.SetToggleValue:
                    case EditOperationType.SetColourValue:
                    case EditOperationType.SetDataMapping:
                    case EditOperationType.SetGraphMapper:
                    case EditOperationType.SetValueListSelection:
                    case EditOperationType.RemoveScriptParameter:
                    case EditOperationType.AddComponentParameter:
                    case EditOperationType.SetValueListItems:
                    case EditOperationType.SetMDSliderValues:
                    case EditOperationType.SetGradientControl:
                    case EditOperationType.SetScriptParameter:
                    case EditOperationType.AddScriptParameter:
                    case EditOperationType.RemoveComponentParameter:
                        setCount++;
                        break;
                }
            }
            // Failures are counted over all results regardless of type. For example, 5 results
            // with 1 failure log "applied 5 ops: ... 1 failed".
            int failed = results.Count(r => !r.Success);
            // Wall-clock time from DateTime.Now, truncated to whole milliseconds by the cast.
            long ms = (long)(DateTime.Now - executeStart).TotalMilliseconds;
            const string LOG = nameof(DefinitionEditor);
            // Written even for an empty batch, which then reads "applied 0 ops: placed=0 wired=0
            // properties-set=0, 0 failed".
            global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOG,
                $"applied {results.Count} ops: placed={placedCount} wired={wiredCount} " +
                $"properties-set={setCount}, {failed} failed ({ms}ms)");
            // Surface every failed op with its full error text.
            foreach (var failedOp in results.Where(x => !x.Success))
            {
                const string TAG = nameof(DefinitionEditor);
                // A null Type or OperationId prints as "?". That covers the failure
                // ExecuteOperation returns for a null operation, whose id and type are both null.
                global::InlineChat.Logging.DevelopmentLogger.LogWarning(TAG,
                    $"op '{failedOp.Type ?? "?"}' (id={failedOp.OperationId ?? "?"}) failed: [{failedOp.ErrorCode}] {failedOp.ErrorMessage}");
            }
        }

        /// <summary>
        /// Executes a definition edit request from a JSON string.
        /// </summary>
        /// <param name="requestJson">The JSON string containing the edit request.</param>
        /// <param name="document">The Grasshopper document to edit.</param>
        /// <returns>A response containing the results of all operations.</returns>
        public DefinitionEditResponse ExecuteFromJson(string requestJson, GH_Document document)
        {
            try
            {
                // If deserialization yields null, Execute answers with its null-request response
                // rather than throwing.
                var request = JsonConvert.DeserializeObject<DefinitionEditRequest>(requestJson);
                return Execute(request, document);
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught here; any other exception type reaches the caller.
                DevelopmentLogger.LogError(CLASS_NAME, nameof(ExecuteFromJson), $"Failed to parse request JSON: {ex.Message}");
                // The parse failure is reported as one synthetic failed "parse" result, so
                // FailedOperations is 1 while TotalOperations stays 0.
                return new DefinitionEditResponse
                {
                    TotalOperations = 0,
                    SuccessfulOperations = 0,
                    FailedOperations = 1,
                    Message = $"Failed to parse request: {ex.Message}",
                    Results = new List<OperationResult>
                    {
                        OperationResult.Failed("parse", "parse", "EXECUTION_ERROR", ex.Message)
                    }
                };
            }
        }

        /// <summary>
        /// Resolves the target component for an operation.
        ///
        /// Resolution order:
        /// 1. Operation-level <see cref="EditOperation.InstanceGuid"/>.
        /// 2. <see cref="SourceReference.InstanceGuid"/> on Source.
        /// 3. <see cref="SourceReference.OperationId"/> on Source — back-reference to
        ///    an earlier op in the same batch.
        ///
        /// The operation-level <c>OperationId</c> is never a lookup target; it
        /// identifies THIS op, not the component it acts on.
        /// </summary>
        private static IGH_DocumentObject ResolveOpTarget(
            EditOperation operation,
            OperationContext context,
            out string errorCode,
            out string errorMessage)
        {
            // Prefer operation-level InstanceGuid; fall back to Source.InstanceGuid.
            string primaryGuid = !string.IsNullOrEmpty(operation.InstanceGuid)
                ? operation.InstanceGuid
                : operation.Source?.InstanceGuid;

            // Source.OperationId is only consulted when no GUID was given.
            string sourceOperationId = string.IsNullOrEmpty(primaryGuid)
                ? operation.Source?.OperationId
                : null;

            // Example: an empty InstanceGuid and Source { InstanceGuid: null, OperationId: "add1"
            // } pass (null, "add1"). If Source.InstanceGuid is also set, the "add1" back-reference
            // is dropped and only the GUID is looked up. The error code and message come straight
            // from the context for the handler to return.
            return context.ResolveComponentReference(
                primaryGuid,
                sourceOperationId,
                out errorCode,
                out errorMessage);
        }

        /// <summary>
        /// If the operation's Source.OperationId refers to a parameter that was
        /// created earlier in the same batch (by an addScriptParameter or
        /// addComponentParameter op), returns that IGH_Param plus its owning
        /// component.
        /// </summary>
        private static bool TryResolveCreatedParameter(
            EditOperation operation,
            OperationContext context,
            out IGH_Param param,
            out IGH_Component owner)
        {
            // Both outputs are cleared first, so every false return leaves them null.
            param = null;
            owner = null;
            var sourceOperationId = operation.Source?.OperationId;
            // Only Source.OperationId is examined. An id placed in the operation-level
            // InstanceGuid is not looked up as a created parameter here.
            if (string.IsNullOrEmpty(sourceOperationId)) return false;
            // A null return is treated as "not a created parameter", which sends the caller to its
            // ordinary addressing path.
            var created = context.GetCreatedParameter(sourceOperationId);
            if (created == null) return false;
            // The owner is found through the parameter's top-level attributes. A parameter with no
            // attributes, or whose top-level object is not a component, gives false.
            owner = created.Attributes?.GetTopLevel?.DocObject as IGH_Component;
            if (owner == null) return false;
            param = created;
            return true;
        }

        /// <summary>
        /// Runs one operation: it guards against null, picks the handler by the exact,
        /// case-sensitive type string, and turns any exception into a failed result so a batch
        /// keeps going.
        /// </summary>
        private OperationResult ExecuteOperation(
            EditOperation operation,
            OperationContext context,
            List<EditOperation> connectionOps)
        {
            if (operation == null)
            {
                // A null operation still produces a result entry, with null id and type, so the
                // number of results matches the number of requested operations.
                return OperationResult.Failed(null, null, "INVALID_OPERATION", "Operation is null");
            }

            // The generated id is used only in the failure results built here. Handlers read
            // operation.OperationId themselves and substitute "" when it is null.
            string operationId = operation.OperationId ?? Guid.NewGuid().ToString();
            // A null type becomes "" and lands in the default branch as an unknown operation type.
            string operationType = operation.Type ?? "";

            try
            {
                switch (operationType)
                {
                    case EditOperationType.AddComponent:
                        return ExecuteAddComponent(operation, context, connectionOps);

                    case EditOperationType.AddNumberSlider:
                        return ExecuteAddNumberSlider(operation, context, connectionOps);

                    case EditOperationType.AddBooleanToggle:
                        return ExecuteAddBooleanToggle(operation, context, connectionOps);

                    case EditOperationType.AddPanel:
                        return ExecuteAddPanel(operation, context, connectionOps);

                    case EditOperationType.AddValueList:
                        return ExecuteAddValueList(operation, context, connectionOps);

                    case EditOperationType.EditComponent:
                        return ExecuteEditComponent(operation, context);

                    case EditOperationType.AddConnection:
                        return ExecuteAddConnection(operation, context);

                    case EditOperationType.RemoveConnection:
                        return ExecuteRemoveConnection(operation, context);

                    case EditOperationType.RemoveComponent:
                        return ExecuteRemoveComponent(operation, context);

                    case EditOperationType.CreateGroup:
                        return ExecuteCreateGroup(operation, context);

                    case EditOperationType.AddToGroup:
                        return ExecuteAddToGroup(operation, context);

                    case EditOperationType.RemoveFromGroup:
                        return ExecuteRemoveFromGroup(operation, context);

                    case EditOperationType.SetSliderValue:
                        return ExecuteSetSliderValue(operation, context);

                    case EditOperationType.SetToggleValue:
                        return ExecuteSetToggleValue(operation, context);

                    case EditOperationType.SetPanelContent:
                        return ExecuteSetPanelContent(operation, context);

                    case EditOperationType.SetValueListSelection:
                        return ExecuteSetValueListSelection(operation, context);

                    case EditOperationType.SetValueListItems:
                        return ExecuteSetValueListItems(operation, context);

                    case EditOperationType.SetMDSliderValues:
                        return ExecuteSetMDSliderValues(operation, context);

                    case EditOperationType.AddColourSwatch:
                        return ExecuteAddColourSwatch(operation, context, connectionOps);

                    case EditOperationType.SetColourValue:
                        return ExecuteSetColourValue(operation, context);

                    case EditOperationType.SetDataMapping:
                        return ExecuteSetDataMapping(operation, context);

                    case EditOperationType.SetGraphMapper:
                        return ExecuteSetGraphMapper(operation, context);

                    case EditOperationType.SetGradientControl:
                        return ExecuteSetGradientControl(operation, context);

                    case EditOperationType.SetImageSampler:
                        return ExecuteSetImageSampler(operation, context);

                    case EditOperationType.SetExpression:
                        return ExecuteSetExpression(operation, context);

                    case EditOperationType.AddScriptParameter:
                        return ExecuteAddScriptParameter(operation, context);

                    case EditOperationType.RemoveScriptParameter:
                        return ExecuteRemoveScriptParameter(operation, context);

                    case EditOperationType.SetScriptParameter:
                        return ExecuteSetScriptParameter(operation, context);

                    case EditOperationType.SetScriptCode:
                        return ExecuteSetScriptCode(operation, context);

                    case EditOperationType.AddComponentParameter:
                        return ExecuteAddComponentParameter(operation, context);

                    case EditOperationType.RemoveComponentParameter:
                        return ExecuteRemoveComponentParameter(operation, context);

                    case EditOperationType.AddCSharpScript:
                        // Both script variants share one handler and differ only in GUID
                        // candidates, name fallbacks and the language check. opType is passed in
                        // so the results carry the right type.
                        return ExecuteAddScriptComponent(
                            operation, context, connectionOps,
                            ScriptConstants.CSharpGuidsOrdered,
                            ScriptConstants.CSharpNamesFallback,
                            expectedLanguage: "C#",
                            opType: EditOperationType.AddCSharpScript);

                    case EditOperationType.AddPython3Script:
                        return ExecuteAddScriptComponent(
                            operation, context, connectionOps,
                            ScriptConstants.Python3GuidsOrdered,
                            ScriptConstants.Python3NamesFallback,
                            expectedLanguage: "Python",
                            opType: EditOperationType.AddPython3Script);

                    default:
                        // An unknown type fails without touching the document and the loop moves
                        // on. The message echoes the raw Type, which may be null.
                        return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Unknown operation type: {operation.Type}");
                }
            }
            catch (Exception ex)
            {
                // The log uses the resolved id, so even an operation without an id can be matched
                // with its failed result, which carries the same generated GUID.
                DevelopmentLogger.LogError(CLASS_NAME, nameof(ExecuteOperation), $"Exception executing operation '{operationId}': {ex.Message}");
                // Nothing here reverts changes a handler made before it threw; only the result is
                // marked as failed.
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", ex.Message);
            }
        }

        /// <summary>
        /// Places a component found by its type GUID or by name, then applies the shared Properties
        /// and strips the default C# script line.
        /// </summary>
        private OperationResult ExecuteAddComponent(
            EditOperation operation,
            OperationContext context,
            List<EditOperation> connectionOps)
        {
            // When the caller sent no id, the handlers report "" rather than a generated one.
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.AddComponent;

            // The position is computed before the component exists, from this operation and the
            // pre-collected connection operations, and is returned as createdAt. A Position in
            // Properties later moves the object anyway.
            var position = AutoLayoutCalculator.CalculatePositionForOperation(operation, context, connectionOps);
            IGH_DocumentObject component = null;

            if (!string.IsNullOrEmpty(operation.ComponentGuid))
            {
                // A GUID that fails to parse is rejected at once, even if ComponentName is also
                // supplied; the name is used only when ComponentGuid is empty.
                if (!Guid.TryParse(operation.ComponentGuid, out var guid))
                {
                    return OperationResult.Failed(operationId, operationType, "INVALID_GUID", $"Invalid component GUID: {operation.ComponentGuid}");
                }
                component = EditorMapper.AddComponentByGuid(context.Document, guid, position);
            }
            else if (!string.IsNullOrEmpty(operation.ComponentName))
            {
                component = EditorMapper.AddComponentByName(context.Document, operation.ComponentName, position);
            }
            else
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "Either componentGuid or componentName is required");
            }

            if (component == null)
            {
                // The message shows the GUID when one was given and the name otherwise, which is
                // whichever lookup was tried.
                return OperationResult.Failed(operationId, operationType, "COMPONENT_NOT_FOUND", $"Component not found: {operation.ComponentGuid ?? operation.ComponentName}");
            }

            // Recorded right after the object enters the document and before its properties
            // change.
            context.UndoContext?.RecordObjectAddition(component);

            // Apply component properties immediately
            ApplyComponentProperties(component, operation.Properties);

            // Strip the default `a = null;` output line from freshly-added
            // C# script components.
            StripDefaultCSharpScriptOutput(component);

            // Returning InstanceGuid is what lets Execute register this object for later
            // same-batch references.
            return OperationResult.Succeeded(
                operationId,
                operationType,
                $"Component '{component.Name}' added",
                instanceGuid: component.InstanceGuid,
                createdAt: position);
        }

        /// <summary>
        /// Generic script-component add path shared by addCSharpScript and
        /// addPython3Script. Tries each GUID candidate in order; the first
        /// whose proxy matches the expected language and can be instantiated
        /// wins. If none does, the name fallbacks are tried in order.
        /// </summary>
        private OperationResult ExecuteAddScriptComponent(
            EditOperation operation,
            OperationContext context,
            List<EditOperation> connectionOps,
            IReadOnlyList<string> guidCandidates,
            IReadOnlyList<string> nameFallbacks,
            string expectedLanguage,
            string opType)
        {
            // As in the other add handlers, the reported id is "" when none was supplied.
            string operationId = operation.OperationId ?? "";
            var position = AutoLayoutCalculator.CalculatePositionForOperation(operation, context, connectionOps);

            IGH_DocumentObject component = null;
            // Example: with candidates ["not-a-guid", G1, G2], the first is skipped as
            // unparseable, G1 is skipped if its proxy name fails the language check, and G2 is
            // tried. The loop stops at the first successful instantiation.
            foreach (var guidStr in guidCandidates)
            {
                if (!Guid.TryParse(guidStr, out var candidate)) continue;
                if (!ProxyMatchesLanguage(candidate, expectedLanguage)) continue;
                component = EditorMapper.AddComponentByGuid(context.Document, candidate, position);
                if (component != null) break;
            }

            // Name-based fallback when no GUID candidate could be instantiated.
            if (component == null)
            {
                // The name fallbacks are not checked against the expected language, so whatever
                // AddComponentByName finds for a name is accepted.
                foreach (var name in nameFallbacks)
                {
                    component = EditorMapper.AddComponentByName(context.Document, name, position);
                    if (component != null) break;
                }
            }

            if (component == null)
            {
                // The failure message lists every candidate string, including GUID strings that
                // did not parse.
                string candidateList = string.Join(", ", guidCandidates);
                string nameList = string.Join(", ", nameFallbacks);
                return OperationResult.Failed(
                    operationId,
                    opType,
                    "COMPONENT_NOT_FOUND",
                    $"No script component could be instantiated. Tried GUIDs: [{candidateList}], Names: [{nameList}]. The script library may not be installed in this Rhino session.");
            }

            // Undo recording and properties follow the same order as ExecuteAddComponent, so a
            // Position property overrides the computed layout point.
            context.UndoContext?.RecordObjectAddition(component);
            ApplyComponentProperties(component, operation.Properties);

            // C# Script default-wrapper strip — see ExecuteAddComponent.
            StripDefaultCSharpScriptOutput(component);

            return OperationResult.Succeeded(
                operationId,
                opType,
                $"Script component '{component.Name}' added",
                instanceGuid: component.InstanceGuid,
                createdAt: position);
        }

        /// <summary>
        /// Removes the default `a = null;` line from a freshly-added C# script
        /// component and re-injects the stripped code via ScriptMapper, then
        /// expires the component's solution.
        ///
        /// No-op for non-script components, non-C# scripts, or C# scripts
        /// that don't carry the default line.
        /// </summary>
        private void StripDefaultCSharpScriptOutput(IGH_DocumentObject created)
        {
            // Each guard returns silently: the object is not a component, not a script component,
            // not C#, has no code, or the strip changed nothing.
            if (!(created is IGH_Component comp)) return;
            if (!ScriptMapper.IsScriptComponent(comp)) return;
            if (ScriptMapper.GetScriptLanguage(comp) != "C#") return;

            string current = ScriptMapper.ExtractScriptContent(comp).Content;
            if (string.IsNullOrEmpty(current)) return;

            string stripped = Commands.Utilities.ScriptUtilities
                .RemoveDefaultCSharpOutputLine(current);
            // An unchanged string means the default line was not present, so nothing is
            // re-injected or expired.
            if (stripped == current) return;

            // If injection fails, the component keeps its original code including the default
            // line, only a warning is logged, and the add operation still succeeds.
            if (!ScriptMapper.InjectScriptContent(comp, stripped))
            {
                DevelopmentLogger.LogWarning(CLASS_NAME,
                    nameof(StripDefaultCSharpScriptOutput),
                    $"Could not re-inject stripped code into '{comp.Name}' — no injection path matched.");
                return;
            }

            // Expiring makes the component recompute with the stripped code at the next solution.
            // During Execute, solutions are muted, so that happens after the batch.
            ComponentMapper.ExpireSolution(comp);

            DevelopmentLogger.LogInfo(CLASS_NAME,
                nameof(StripDefaultCSharpScriptOutput),
                $"Stripped default 'a = null;' line from added C# script '{comp.Name}'.");
        }

        /// <summary>
        /// Checks that the ComponentServer proxy registered under the GUID is a
        /// script component of the expected language, judged by its name.
        ///
        /// For Python, GhPython, "Python 2" and IronPython proxies are
        /// explicitly rejected.
        /// </summary>
        private static bool ProxyMatchesLanguage(Guid guid, string expectedLanguage)
        {
            // Looks up the registered proxy rather than creating an instance, so rejected
            // candidates are never added to the document.
            var proxy = Grasshopper.Instances.ComponentServer.EmitObjectProxy(guid);
            // An unknown GUID, or a proxy without a description, is treated as a mismatch.
            if (proxy?.Desc == null) return false;

            string name = proxy.Desc.Name ?? "";
            // Example: a proxy named "C# Script" passes, while a name with only "Script" or only
            // "C#" does not; the case is ignored.
            if (expectedLanguage == "C#")
            {
                return name.IndexOf("C#", StringComparison.OrdinalIgnoreCase) >= 0
                    && name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // The rejections run first, so a name containing both "IronPython" and "Python3" is
            // still refused, while "Python 3 Script" passes.
            if (expectedLanguage == "Python")
            {
                if (name.IndexOf("GhPython", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (name.IndexOf("Python 2", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (name.IndexOf("IronPython", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                // Accept both "Python 3" and "Python3" spellings.
                return name.IndexOf("Python 3", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Python3", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // Any other expectedLanguage string matches nothing, so every GUID candidate is
            // skipped and only the name fallbacks remain.
            return false;
        }

        /// <summary>
        /// Creates a number slider. Its range, value and precision come from dedicated operation
        /// fields, and Properties still apply afterwards.
        /// </summary>
        private OperationResult ExecuteAddNumberSlider(
            EditOperation operation,
            OperationContext context,
            List<EditOperation> connectionOps)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.AddNumberSlider;

            // The layout position is computed the same way as for other placed objects.
            var position = AutoLayoutCalculator.CalculatePositionForOperation(operation, context, connectionOps);
            // Range defaults to [0..100]; the value falls back to the midpoint
            // when only min and max are supplied, otherwise to 10.
            var numberSlider = EditorMapper.CreateNumberSlider(
                context.Document,
                position,
                minimum: operation.Minimum ?? 0,
                maximum: operation.Maximum ?? 100,
                value: ResolveSliderValue(operation),
                decimalPlaces: operation.DecimalPlaces ?? 2);

            // The mapper signals a failed creation by returning null, which becomes
            // EXECUTION_ERROR.
            if (numberSlider == null)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to create number slider");
            }

            context.UndoContext?.RecordObjectAddition(numberSlider);
            ApplyComponentProperties(numberSlider, operation.Properties);

            return OperationResult.Succeeded(
                operationId,
                operationType,
                "Number slider created",
                instanceGuid: numberSlider.InstanceGuid,
                createdAt: position);
        }

        /// <summary>
        /// Precedence is an explicit Value, then the midpoint of both bounds, then 10. Minimum 2
        /// and Maximum 8 with no Value give 5. Minimum 20 alone gives 10 while the range passed is
        /// 20 to 100; any adjustment of that value is left to CreateNumberSlider.
        /// </summary>
        private static decimal ResolveSliderValue(EditOperation operation)
        {
            if (operation.Value.HasValue)
            {
                return operation.Value.Value;
            }
            if (operation.Minimum.HasValue && operation.Maximum.HasValue)
            {
                // Decimal division keeps fractions exact: Minimum 0 and Maximum 1 give 0.5.
                return (operation.Minimum.Value + operation.Maximum.Value) / 2m;
            }
            return 10m;
        }

        /// <summary>
        /// Places a boolean toggle and applies Properties.
        /// </summary>
        private OperationResult ExecuteAddBooleanToggle(
            EditOperation operation,
            OperationContext context,
            List<EditOperation> connectionOps)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.AddBooleanToggle;

            var position = AutoLayoutCalculator.CalculatePositionForOperation(operation, context, connectionOps);
            // A missing BoolValue creates the toggle switched off.
            var toggle = EditorMapper.CreateBooleanToggle(
                context.Document,
                position,
                value: operation.BoolValue ?? false);

            if (toggle == null)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to create boolean toggle");
            }

            context.UndoContext?.RecordObjectAddition(toggle);
            ApplyComponentProperties(toggle, operation.Properties);

            return OperationResult.Succeeded(
                operationId,
                operationType,
                "Boolean toggle created",
                instanceGuid: toggle.InstanceGuid,
                createdAt: position);
        }

        /// <summary>
        /// Places a panel with optional initial text and applies Properties.
        /// </summary>
        private OperationResult ExecuteAddPanel(
            EditOperation operation,
            OperationContext context,
            List<EditOperation> connectionOps)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.AddPanel;

            var position = AutoLayoutCalculator.CalculatePositionForOperation(operation, context, connectionOps);
            // A missing Content creates an empty panel rather than failing.
            var panel = EditorMapper.CreatePanel(context.Document, position, operation.Content ?? "");

            if (panel == null)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to create panel");
            }

            context.UndoContext?.RecordObjectAddition(panel);
            ApplyComponentProperties(panel, operation.Properties);

            return OperationResult.Succeeded(
                operationId,
                operationType,
                "Panel created",
                instanceGuid: panel.InstanceGuid,
                createdAt: position);
        }

        /// <summary>
        /// Places a value list whose items come from name/expression pairs.
        /// </summary>
        private OperationResult ExecuteAddValueList(
            EditOperation operation,
            OperationContext context,
            List<EditOperation> connectionOps)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.AddValueList;

            var position = AutoLayoutCalculator.CalculatePositionForOperation(operation, context, connectionOps);

            // Convert items list to dictionary
            Dictionary<string, string> items = operation.Items?
                .Where(e => e != null && !string.IsNullOrEmpty(e.Name))
                .ToDictionary(e => e.Name, e => e.Expression ?? "");

            // items is null when operation.Items is null, and that null is passed to the mapper.
            // Entries without a name are dropped, and a repeated name makes ToDictionary throw,
            // which ExecuteOperation reports as EXECUTION_ERROR.
            var valueList = EditorMapper.CreateValueList(context.Document, position, items);

            if (valueList == null)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to create value list");
            }

            context.UndoContext?.RecordObjectAddition(valueList);
            ApplyComponentProperties(valueList, operation.Properties);

            // The count in the message is taken after filtering, so it is 0 when Items was null or
            // every entry lacked a name.
            return OperationResult.Succeeded(
                operationId,
                operationType,
                $"Value list created with {items?.Count ?? 0} items",
                instanceGuid: valueList.InstanceGuid,
                createdAt: position);
        }

        /// <summary>
        /// Changes only the shared Properties (nickname, flags, selection, position) of an existing
        /// object of any kind.
        /// </summary>
        private OperationResult ExecuteEditComponent(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.EditComponent;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            // The object's state is captured before any property changes.
            context.UndoContext?.RecordGenericObjectState(component);
            ApplyComponentProperties(component, operation.Properties);

            return OperationResult.Succeeded(
                operationId,
                operationType,
                $"Component '{component.Name}' modified");
        }

        /// <summary>
        /// Wires a source parameter to a target parameter. Each endpoint is resolved by the context
        /// from its reference, which may name a same-batch operation.
        /// </summary>
        private OperationResult ExecuteAddConnection(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.AddConnection;

            // Source is resolved before Target, so when both are wrong only the source error is
            // reported, prefixed "Source: ".
            if (!context.ResolveConnectionEndpoint(
                operation.Source,
                isSource: true,
                out var sourceObj,
                out var sourceParam,
                out var errorCode,
                out var errorMessage))
            {
                return OperationResult.Failed(operationId, operationType, errorCode, $"Source: {errorMessage}");
            }

            if (!context.ResolveConnectionEndpoint(
                operation.Target,
                isSource: false,
                out var targetObj,
                out var targetParam,
                out errorCode,
                out errorMessage))
            {
                return OperationResult.Failed(operationId, operationType, errorCode, $"Target: {errorMessage}");
            }

            // Only the receiving parameter is recorded, since Grasshopper stores a wire in the
            // target parameter's Sources. The recording happens before CreateConnection, so it
            // also happens when the connection then fails.
            context.UndoContext?.RecordWireAction(targetParam);

            // A false return becomes CONNECTION_INVALID, naming the parameters, while the success
            // message names the owning objects.
            if (!EditorMapper.CreateConnection(sourceParam, targetParam))
            {
                return OperationResult.Failed(
                    operationId,
                    operationType,
                    "CONNECTION_INVALID",
                    $"Failed to create connection from '{sourceParam.Name}' to '{targetParam.Name}'");
            }

            return OperationResult.Succeeded(
                operationId,
                operationType,
                $"Connection created from '{sourceObj.Name}' to '{targetObj.Name}'");
        }

        /// <summary>
        /// Mirrors ExecuteAddConnection, but discards the resolved owning objects because its
        /// messages do not use them.
        /// </summary>
        private OperationResult ExecuteRemoveConnection(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.RemoveConnection;

            if (!context.ResolveConnectionEndpoint(
                operation.Source,
                isSource: true,
                out _,
                out var sourceParam,
                out var errorCode,
                out var errorMessage))
            {
                return OperationResult.Failed(operationId, operationType, errorCode, $"Source: {errorMessage}");
            }

            if (!context.ResolveConnectionEndpoint(
                operation.Target,
                isSource: false,
                out _,
                out var targetParam,
                out errorCode,
                out errorMessage))
            {
                return OperationResult.Failed(operationId, operationType, errorCode, $"Target: {errorMessage}");
            }

            context.UndoContext?.RecordWireAction(targetParam);

            // A failed removal is reported as a generic EXECUTION_ERROR, not as CONNECTION_INVALID
            // as in the add path.
            if (!EditorMapper.RemoveConnection(sourceParam, targetParam))
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to remove connection");
            }

            return OperationResult.Succeeded(operationId, operationType, "Connection removed");
        }

        /// <summary>
        /// Deletes one existing object, addressed like any other target.
        /// </summary>
        private OperationResult ExecuteRemoveComponent(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.RemoveComponent;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            // Recorded before removal, while the object is still in the document.
            context.UndoContext?.RecordObjectRemoval(component);

            // The name is read before removal so that both messages can still show it.
            string name = component.Name;
            if (!EditorMapper.RemoveComponent(context.Document, component))
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", $"Failed to remove component '{name}'");
            }

            return OperationResult.Succeeded(operationId, operationType, $"Component '{name}' removed");
        }

        /// <summary>
        /// Creates a group from resolved member references, with optional name, description and
        /// colour.
        /// </summary>
        private OperationResult ExecuteCreateGroup(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.CreateGroup;

            // Members are resolved before the group exists. The first unresolvable member fails
            // the whole operation, and no group is created.
            var members = new List<IGH_DocumentObject>();
            // A null Members list passes an empty list to CreateGroup.
            if (operation.Members != null)
            {
                foreach (var memberRef in operation.Members)
                {
                    // Each member reference takes a GUID or a same-batch operation id, the same
                    // inputs ResolveOpTarget passes to the context.
                    var member = context.ResolveComponentReference(memberRef.InstanceGuid, memberRef.OperationId, out var errorCode, out var errorMessage);
                    if (member == null)
                    {
                        return OperationResult.Failed(operationId, operationType, errorCode, $"Member: {errorMessage}");
                    }
                    members.Add(member);
                }
            }

            var group = EditorMapper.CreateGroup(context.Document, members, operation.Name);
            if (group == null)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to create group");
            }

            // The group is recorded as an addition once it exists. The description and colour set
            // afterwards belong to that new object.
            context.UndoContext?.RecordObjectAddition(group);

            if (!string.IsNullOrEmpty(operation.Description))
            {
                EditorMapper.SetGroupDescription(group, operation.Description);
            }

            // Colour is set only when supplied and Description only when non-empty. The message
            // uses operation.Name, which may be null.
            if (operation.Color != null)
            {
                EditorMapper.SetGroupColor(group, operation.Color.ToColor());
            }

            // Returning the group's GUID lets Execute register it, so later addToGroup operations
            // can name this operation's id.
            return OperationResult.Succeeded(
                operationId,
                operationType,
                $"Group '{operation.Name}' created with {members.Count} members",
                instanceGuid: group.InstanceGuid);
        }

        /// <summary>
        /// Thin wrapper that selects the adding branch of the shared membership handler.
        /// </summary>
        private OperationResult ExecuteAddToGroup(EditOperation operation, OperationContext context)
        {
            return ExecuteGroupMembershipChange(operation, context, add: true);
        }

        /// <summary>
        /// Thin wrapper that selects the removing branch of the shared membership handler.
        /// </summary>
        private OperationResult ExecuteRemoveFromGroup(EditOperation operation, OperationContext context)
        {
            return ExecuteGroupMembershipChange(operation, context, add: false);
        }

        /// <summary>
        /// Shared by addToGroup and removeFromGroup. The add flag picks the mapper call, the skip
        /// rule and the wording of the message.
        /// </summary>
        private OperationResult ExecuteGroupMembershipChange(
            EditOperation operation,
            OperationContext context,
            bool add)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = add ? EditOperationType.AddToGroup : EditOperationType.RemoveFromGroup;

            // Unlike ResolveOpTarget, the group must be given in the operation-level InstanceGuid;
            // Source is not consulted.
            if (string.IsNullOrEmpty(operation.InstanceGuid))
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "instanceGuid is required (target group's GUID or same-batch operationId)");
            }

            // The group is addressed via `instanceGuid`, the members via
            // `Members[]`. `instanceGuid` may be a real GUID or the id of a
            // sibling op in the same batch; if it does not parse as a GUID it
            // is passed on as an operationId reference instead.
            string? resolvedInstanceGuid = operation.InstanceGuid;
            string? resolvedOperationId = null;
            // Example: instanceGuid "grp1" fails to parse and is looked up as the operation id
            // "grp1", while a parseable GUID is looked up as an instance only.
            if (!Guid.TryParse(resolvedInstanceGuid, out var _))
            {
                resolvedOperationId = resolvedInstanceGuid;
                resolvedInstanceGuid = null;
            }

            var rawGroup = context.ResolveComponentReference(
                resolvedInstanceGuid,
                resolvedOperationId,
                out var errorCode,
                out var errorMessage);
            if (rawGroup == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, $"Group: {errorMessage}");
            }

            // A reference that resolves to something other than a group fails here, with that
            // object's runtime type name in the message.
            if (!(rawGroup is GH_Group group))
            {
                return OperationResult.Failed(
                    operationId,
                    operationType,
                    "INSTANCE_NOT_FOUND",
                    $"Target '{operation.InstanceGuid}' resolved to '{rawGroup.GetType().Name}', not a group");
            }

            // Checked after the group is resolved, so a bad group reference is reported before a
            // missing members list.
            if (operation.Members == null || operation.Members.Count == 0)
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "members list is required and must contain at least one entry");
            }

            var members = new List<IGH_DocumentObject>();
            int skipped = 0;
            foreach (var memberRef in operation.Members)
            {
                // Any unresolvable member aborts before the group is touched or its state
                // recorded.
                var member = context.ResolveComponentReference(memberRef.InstanceGuid, memberRef.OperationId, out errorCode, out errorMessage);
                if (member == null)
                {
                    return OperationResult.Failed(operationId, operationType, errorCode, $"Member: {errorMessage}");
                }

                bool inGroup = GroupMapper.IsInGroup(group, member);
                // Members already in the group (when adding) or absent from it (when removing) are
                // counted and left out rather than treated as errors.
                if (add ? inGroup : !inGroup)
                {
                    skipped++;
                    continue;
                }

                members.Add(member);
            }

            // Recorded even when every member was skipped and the group will not change.
            context.UndoContext?.RecordGenericObjectState(group);

            // If all members were skipped, no mapper is called and the operation still succeeds.
            if (members.Count > 0)
            {
                bool success = add
                    ? EditorMapper.AddToGroup(group, members)
                    : EditorMapper.RemoveFromGroup(group, members);

                if (!success)
                {
                    return OperationResult.Failed(
                        operationId,
                        operationType,
                        "EXECUTION_ERROR",
                        add ? "Failed to add members to group" : "Failed to remove members from group");
                }
            }

            string verb = add ? "Added" : "Removed";
            string preposition = add ? "to" : "from";
            string skipReason = add ? "already in" : "not in";
            // Example: adding 3 members, 1 of which is already in the group, gives "Added 2
            // member(s) to group (skipped 1 already in group)".
            var message = $"{verb} {members.Count} member(s) {preposition} group";
            if (skipped > 0)
            {
                message += $" (skipped {skipped} {skipReason} group)";
            }

            // The group's GUID is returned, so Execute registers it under this operation's id as
            // well.
            return OperationResult.Succeeded(operationId, operationType, message, instanceGuid: group.InstanceGuid);
        }

        /// <summary>
        /// Sets a number slider's value and, optionally, its range and decimal places.
        /// </summary>
        private OperationResult ExecuteSetSliderValue(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetSliderValue;

            // The target is resolved before the value check, so a missing target is reported ahead
            // of a missing sliderValue.
            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            if (!operation.SliderValue.HasValue)
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "sliderValue is required for setSliderValue");
            }

            context.UndoContext?.RecordGenericObjectState(component);

            // Minimum, maximum and decimal places are nullable and passed through unchanged, null
            // included.
            var success = EditorMapper.SetSliderValue(
                component,
                operation.SliderValue.Value,
                operation.SliderMinimum,
                operation.SliderMaximum,
                operation.SliderDecimalPlaces);

            if (!success)
            {
                // The mapper returns only a bool, so the message cannot say which check failed.
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to set slider value - component may not be a number slider");
            }

            return OperationResult.Succeeded(operationId, operationType, "Slider value set");
        }

        /// <summary>
        /// Sets a boolean toggle's state on an existing object.
        /// </summary>
        private OperationResult ExecuteSetToggleValue(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetToggleValue;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            if (!operation.ToggleValue.HasValue)
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "toggleValue is required for setToggleValue");
            }

            context.UndoContext?.RecordGenericObjectState(component);

            // The mapper's bool decides whether the object accepted the value; a false return is
            // reported as a failure.
            var success = EditorMapper.SetToggleValue(component, operation.ToggleValue.Value);

            if (!success)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to set toggle value - component may not be a boolean toggle");
            }

            return OperationResult.Succeeded(operationId, operationType, "Toggle value set");
        }

        /// <summary>
        /// Replaces a panel's text.
        /// </summary>
        private OperationResult ExecuteSetPanelContent(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetPanelContent;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            context.UndoContext?.RecordGenericObjectState(component);

            // A null PanelContent sets the panel to an empty string instead of failing.
            var success = EditorMapper.SetPanelContent(component, operation.PanelContent ?? "");

            if (!success)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to set panel content - component may not be a panel");
            }

            return OperationResult.Succeeded(operationId, operationType, "Panel content set");
        }

        /// <summary>
        /// Selects a value list entry by index or by name.
        /// </summary>
        private OperationResult ExecuteSetValueListSelection(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetValueListSelection;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            context.UndoContext?.RecordGenericObjectState(component);

            bool success;
            // An index, when present, wins over a name. If both are absent the operation fails
            // with MISSING_REQUIRED_FIELD, after the object's state was recorded.
            if (operation.ValueListSelectionIndex.HasValue)
            {
                success = EditorMapper.SetValueListSelection(component, operation.ValueListSelectionIndex.Value);
            }
            else if (!string.IsNullOrEmpty(operation.ValueListSelectionName))
            {
                success = EditorMapper.SetValueListSelectionByName(component, operation.ValueListSelectionName);
            }
            else
            {
                return OperationResult.Failed(
                    operationId,
                    operationType,
                    "MISSING_REQUIRED_FIELD",
                    "Either valueListSelectionIndex or valueListSelectionName is required");
            }

            if (!success)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to set value list selection - component may not be a value list or selection invalid");
            }

            return OperationResult.Succeeded(operationId, operationType, "Value list selection set");
        }

        /// <summary>
        /// Replaces the entries of an existing value list.
        /// </summary>
        private OperationResult ExecuteSetValueListItems(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetValueListItems;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            // Checked before any undo recording. Unnamed entries are filtered afterwards, so a
            // list of only unnamed entries passes this check and reaches the mapper as an empty
            // dictionary.
            if (operation.ValueListItems == null || operation.ValueListItems.Count == 0)
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "valueListItems is required for setValueListItems");
            }

            context.UndoContext?.RecordGenericObjectState(component);

            // Expressions default to "". A duplicate name throws inside ToDictionary, which
            // surfaces as EXECUTION_ERROR through ExecuteOperation after the state was recorded.
            var itemsDict = operation.ValueListItems
                .Where(e => e != null && !string.IsNullOrEmpty(e.Name))
                .ToDictionary(e => e.Name, e => e.Expression ?? "");

            var success = EditorMapper.SetValueListItems(component, itemsDict);

            if (!success)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to set value list items - component may not be a value list");
            }

            // The reported count is taken after filtering, so 3 entries with one unnamed give "(2
            // items)".
            return OperationResult.Succeeded(operationId, operationType, $"Value list items set ({itemsDict.Count} items)");
        }

        /// <summary>
        /// Sets one or more axis values on an MD slider.
        /// </summary>
        private OperationResult ExecuteSetMDSliderValues(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetMDSliderValues;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            // Any single axis is enough; absent axes are passed to the mapper as null.
            if (!operation.MDSliderX.HasValue && !operation.MDSliderY.HasValue && !operation.MDSliderZ.HasValue)
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "At least one of mdSliderX, mdSliderY, or mdSliderZ is required");
            }

            context.UndoContext?.RecordGenericObjectState(component);

            var success = EditorMapper.SetMDSliderValues(
                component,
                operation.MDSliderX,
                operation.MDSliderY,
                operation.MDSliderZ);

            if (!success)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to set MD slider values");
            }

            return OperationResult.Succeeded(operationId, operationType, "MD slider values set");
        }

        /// <summary>
        /// Places a colour swatch with an optional starting colour.
        /// </summary>
        private OperationResult ExecuteAddColourSwatch(
            EditOperation operation,
            OperationContext context,
            List<EditOperation> connectionOps)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.AddColourSwatch;

            var position = AutoLayoutCalculator.CalculatePositionForOperation(operation, context, connectionOps);

            // Without ColourValue the swatch is created white.
            var colour = operation.ColourValue?.ToColor() ?? System.Drawing.Color.White;
            GH_ColourSwatch swatch = EditorMapper.CreateColourSwatch(context.Document, position, colour);

            if (swatch == null)
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", "Failed to create colour swatch");
            }

            context.UndoContext?.RecordObjectAddition(swatch);
            ApplyComponentProperties(swatch, operation.Properties);

            return OperationResult.Succeeded(
                operationId,
                operationType,
                "Colour swatch created",
                instanceGuid: swatch.InstanceGuid,
                createdAt: position);
        }

        /// <summary>
        /// Changes the colour held by an existing object.
        /// </summary>
        private OperationResult ExecuteSetColourValue(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetColourValue;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            if (operation.ColourValue == null)
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "colourValue is required for setColourValue");
            }

            context.UndoContext?.RecordGenericObjectState(component);

            // colourLabel is an out parameter, so it is assigned on both outcomes and echoed in
            // both messages.
            if (!EditorMapper.SetColourValue(component, operation.ColourValue.ToColor(), out var colourLabel))
            {
                return OperationResult.Failed(operationId, operationType, "EXECUTION_ERROR", $"Failed to set colour value — {colourLabel}");
            }

            return OperationResult.Succeeded(operationId, operationType, $"Colour value set — {colourLabel}");
        }

        /// <summary>
        /// Sets data mapping, simplify and reverse on one parameter, reached either through its
        /// component or directly.
        /// </summary>
        private OperationResult ExecuteSetDataMapping(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetDataMapping;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            // ParameterSide is optional here: null or empty is valid only when the target is
            // itself a parameter.
            var parameterSide = operation.ParameterSide;
            var sideIsInput = string.Equals(parameterSide, "input", StringComparison.OrdinalIgnoreCase);
            var sideIsOutput = string.Equals(parameterSide, "output", StringComparison.OrdinalIgnoreCase);

            // Any value other than input or output, ignoring case, is rejected before the target
            // kind is checked, so "in" fails.
            if (!string.IsNullOrEmpty(parameterSide) && !sideIsInput && !sideIsOutput)
            {
                return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Invalid parameterSide: '{parameterSide}'. Use 'input' or 'output'.");
            }

            // The target is disambiguated by what the resolver returned:
            //  - a component: the parameter is picked by parameterSide plus
            //    targetParameterName or targetParameterIndex;
            //  - a parameter: it is used directly.
            IGH_Param? param = null;

            if (component is IGH_Component paramsComponent)
            {
                if (!sideIsInput && !sideIsOutput)
                {
                    return OperationResult.Failed(
                        operationId,
                        operationType,
                        "MISSING_REQUIRED_FIELD",
                        "parameterSide ('input' or 'output') is required when targeting a parameter of a component.");
                }

                // Example: side "output" with targetParameterName "r" matches the first output
                // whose Name or NickName equals "r", ignoring case.
                IEnumerable<IGH_Param> candidates = sideIsOutput ? paramsComponent.Params.Output : paramsComponent.Params.Input;
                // A name takes precedence; the index is used only when no name was given.
                if (!string.IsNullOrEmpty(operation.TargetParameterName))
                {
                    param = candidates.FirstOrDefault(p =>
                        p.Name.Equals(operation.TargetParameterName, StringComparison.OrdinalIgnoreCase) ||
                        p.NickName.Equals(operation.TargetParameterName, StringComparison.OrdinalIgnoreCase));
                }
                else if (operation.TargetParameterIndex.HasValue)
                {
                    var list = candidates.ToList();
                    // An out-of-range index, such as 3 on a component with 3 inputs, leaves param
                    // null and fails as PARAMETER_NOT_FOUND below.
                    if (operation.TargetParameterIndex.Value >= 0 && operation.TargetParameterIndex.Value < list.Count)
                    {
                        param = list[operation.TargetParameterIndex.Value];
                    }
                }
            }
            else if (component is IGH_Param tokenParam)
            {
                // The reference resolved to a parameter directly; use it.
                param = tokenParam;
            }

            // Also reached when the resolved object is neither a component nor a parameter, or
            // when a component was targeted with neither name nor index.
            if (param == null)
            {
                // The side is shown in the message only when one was supplied.
                var sideNote = sideIsInput || sideIsOutput ? $" (side='{parameterSide}')" : "";
                return OperationResult.Failed(
                    operationId,
                    operationType,
                    "PARAMETER_NOT_FOUND",
                    $"Parameter not found: {operation.TargetParameterName ?? operation.TargetParameterIndex?.ToString() ?? "none specified"}{sideNote}");
            }

            // The resolved object is recorded, which is the owning component or the parameter
            // itself, before the mapping string is validated.
            context.UndoContext?.RecordGenericObjectState(component);

            var messages = new List<string>();

            // Set data mapping if specified
            if (!string.IsNullOrEmpty(operation.DataMapping))
            {
                GH_DataMapping mapping;
                // Matching ignores case, so "Flatten" and "GRAFT" are accepted. An invalid value
                // returns before simplify or reverse is touched.
                switch (operation.DataMapping.ToLowerInvariant())
                {
                    case "flatten":
                        mapping = GH_DataMapping.Flatten;
                        break;
                    case "graft":
                        mapping = GH_DataMapping.Graft;
                        break;
                    case "none":
                        mapping = GH_DataMapping.None;
                        break;
                    default:
                        return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Invalid data mapping: '{operation.DataMapping}'. Use 'none', 'flatten', or 'graft'.");
                }
                EditorMapper.SetDataMapping(param, mapping);
                messages.Add($"DataMapping={operation.DataMapping}");
            }

            // Set simplify if specified
            if (operation.DataSimplify.HasValue)
            {
                EditorMapper.SetSimplify(param, operation.DataSimplify.Value);
                messages.Add($"Simplify={operation.DataSimplify.Value}");
            }

            // Set reverse if specified
            if (operation.DataReverse.HasValue)
            {
                EditorMapper.SetReverse(param, operation.DataReverse.Value);
                messages.Add($"Reverse={operation.DataReverse.Value}");
            }

            // Reached after undo recording when none of the three fields is set; nothing was
            // changed in that case.
            if (messages.Count == 0)
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "At least one of dataMapping, simplify, or reverse must be specified");
            }

            // Expire the component so downstream components recompute with
            // the new data tree attributes.
            ComponentMapper.ExpireSolution(component);

            // Example message: "Data tree attributes set on 'Points': DataMapping=flatten,
            // Simplify=True". The booleans print as True or False.
            return OperationResult.Succeeded(
                operationId,
                operationType,
                $"Data tree attributes set on '{param.Name}': {string.Join(", ", messages)}");
        }

        /// <summary>
        /// Switches the curve type of a graph mapper.
        /// </summary>
        private OperationResult ExecuteSetGraphMapper(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetGraphMapper;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            if (string.IsNullOrEmpty(operation.GraphType))
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "graphType is required for setGraphMapper");
            }

            context.UndoContext?.RecordGenericObjectState(component);

            // The mapper reports the strategies it tried in strategiesLabel, which appears in both
            // the failure and the success message.
            if (!EditorMapper.SetGraphMapperType(component, operation.GraphType, out var strategiesLabel))
            {
                return OperationResult.Failed(operationId, operationType, "PROPERTY_VALUE_INVALID", $"Failed to set graph mapper to '{operation.GraphType}' on {OperationErrorText.Describe(component)} — strategies tried: [{strategiesLabel}]");
            }

            return OperationResult.Succeeded(operationId, operationType, $"Graph mapper set to {operation.GraphType} [{strategiesLabel}]");
        }

        /// <summary>
        /// Sets the expression on an object that exposes one.
        /// </summary>
        private OperationResult ExecuteSetExpression(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetExpression;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            // Null is rejected, but an empty expression string is passed on to the mapper.
            if (operation.ExpressionValue == null)
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "expressionValue is required for setExpression");
            }

            context.UndoContext?.RecordGenericObjectState(component);

            if (!EditorMapper.SetExpression(component, operation.ExpressionValue))
            {
                return OperationResult.Failed(operationId, operationType, "PROPERTY_VALUE_INVALID", $"Failed to set expression '{operation.ExpressionValue}' on {OperationErrorText.Describe(component)}: this object has no settable expression. Expressions apply to objects that expose one, such as an Expression component.");
            }

            return OperationResult.Succeeded(operationId, operationType, "Expression set");
        }

        /// <summary>
        /// Applies a named preset to a gradient object.
        /// </summary>
        private OperationResult ExecuteSetGradientControl(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetGradientControl;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            if (string.IsNullOrEmpty(operation.GradientPreset))
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "gradientPreset is required for setGradientControl");
            }

            context.UndoContext?.RecordGenericObjectState(component);

            if (!EditorMapper.SetGradientPreset(component, operation.GradientPreset))
            {
                return OperationResult.Failed(operationId, operationType, "PROPERTY_VALUE_INVALID", $"Failed to apply preset '{operation.GradientPreset}' on " + OperationErrorText.Describe(component));
            }

            return OperationResult.Succeeded(operationId, operationType, $"Gradient preset set to {operation.GradientPreset}");
        }

        /// <summary>
        /// Updates any subset of an image sampler's path, interval, channel, interpolation and wrap
        /// mode.
        /// </summary>
        private OperationResult ExecuteSetImageSampler(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetImageSampler;

            var component = ResolveOpTarget(operation, context, out var errorCode, out var errorMessage);
            if (component == null)
            {
                return OperationResult.Failed(operationId, operationType, errorCode, errorMessage);
            }

            // ImagePath is tested for null, not emptiness, so "" counts as supplied. Channel and
            // wrap mode must be non-empty.
            var hasAny = operation.ImagePath != null
                         || operation.ImageSamplerXMin.HasValue
                         || operation.ImageSamplerXMax.HasValue
                         || operation.ImageSamplerYMin.HasValue
                         || operation.ImageSamplerYMax.HasValue
                         || !string.IsNullOrEmpty(operation.ImageSamplerChannel)
                         || operation.ImageSamplerInterpolate.HasValue
                         || !string.IsNullOrEmpty(operation.ImageSamplerWrapMode);
            if (!hasAny)
            {
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "setImageSampler requires at least one of: imagePath, imageSamplerX/YMin/Max, imageSamplerChannel, imageSamplerInterpolate, imageSamplerWrapMode");
            }

            context.UndoContext?.RecordGenericObjectState(component);

            // Each setter is attempted independently and the results are OR-ed, so one success
            // makes the whole operation succeed. A failing path with a succeeding interpolate flag
            // still returns "Image sampler updated".
            bool anyApplied = false;
            if (operation.ImagePath != null)
            {
                anyApplied |= EditorMapper.SetImageSamplerPath(component, operation.ImagePath);
            }
            if (operation.ImageSamplerXMin.HasValue || operation.ImageSamplerXMax.HasValue ||
                operation.ImageSamplerYMin.HasValue || operation.ImageSamplerYMax.HasValue)
            {
                // When any bound is set, all four go to one call, nulls included.
                anyApplied |= EditorMapper.SetImageSamplerInterval(component,
                    operation.ImageSamplerXMin, operation.ImageSamplerXMax,
                    operation.ImageSamplerYMin, operation.ImageSamplerYMax);
            }
            if (!string.IsNullOrEmpty(operation.ImageSamplerChannel))
            {
                anyApplied |= EditorMapper.SetImageSamplerFilter(component, operation.ImageSamplerChannel);
            }
            if (operation.ImageSamplerInterpolate.HasValue)
            {
                anyApplied |= EditorMapper.SetImageSamplerInterpolate(component, operation.ImageSamplerInterpolate.Value);
            }
            if (!string.IsNullOrEmpty(operation.ImageSamplerWrapMode))
            {
                anyApplied |= EditorMapper.SetImageSamplerWrapMode(component, operation.ImageSamplerWrapMode);
            }

            if (!anyApplied)
            {
                return OperationResult.Failed(operationId, operationType, "PROPERTY_APPLY_FAILED", "No image sampler property was successfully applied — component may not be an Image Sampler");
            }

            return OperationResult.Succeeded(operationId, operationType, "Image sampler updated");
        }

        /// <summary>
        /// Applies optional presentation properties; each is set only when present, in a fixed
        /// order ending with position.
        /// </summary>
        private void ApplyComponentProperties(IGH_DocumentObject component, ComponentProperties props)
        {
            // No properties or no object means no change, which is what happens in every add
            // handler when Properties is omitted.
            if (props == null || component == null)
            {
                return;
            }

            // An empty nickname is ignored rather than clearing the existing one.
            if (!string.IsNullOrEmpty(props.Nickname))
            {
                EditorMapper.SetNickName(component, props.Nickname);
            }

            if (props.Locked.HasValue)
            {
                EditorMapper.SetLocked(component, props.Locked.Value);
            }

            if (props.Enabled.HasValue)
            {
                EditorMapper.SetEnabled(component, props.Enabled.Value);
            }

            if (props.PreviewEnabled.HasValue)
            {
                EditorMapper.SetPreviewEnabled(component, props.PreviewEnabled.Value);
            }

            if (props.Hidden.HasValue)
            {
                EditorMapper.SetHidden(component, props.Hidden.Value);
            }

            if (props.Selected.HasValue)
            {
                EditorMapper.SetSelected(component, props.Selected.Value);
            }

            // Position comes last, so it replaces the layout position used at creation, while
            // createdAt in an add result still reports the computed point.
            if (props.Position != null)
            {
                EditorMapper.SetComponentPosition(component, props.Position.ToPointF());
            }
        }

        /// <summary>
        /// Turns the per-operation results into totals and a one-line summary; the results list
        /// itself is passed through as-is.
        /// </summary>
        private DefinitionEditResponse BuildResponse(List<OperationResult> results)
        {
            var totalOperations = results.Count;
            var successfulOperations = results.Count(r => r.Success);
            var failedOperations = totalOperations - successfulOperations;

            string message;
            // An empty batch has no failures, so it reads "All 0 operations completed
            // successfully."
            if (failedOperations == 0)
            {
                message = $"All {totalOperations} operations completed successfully.";
            }
            else if (successfulOperations == 0)
            {
                message = $"All {totalOperations} operations failed.";
            }
            else
            {
                // Example: 5 results with 2 failures give "3 of 5 operations succeeded, 2 failed."
                message = $"{successfulOperations} of {totalOperations} operations succeeded, {failedOperations} failed.";
            }

            return new DefinitionEditResponse
            {
                TotalOperations = totalOperations,
                SuccessfulOperations = successfulOperations,
                FailedOperations = failedOperations,
                Results = results,
                Message = message
            };
        }

        /// <summary>
        /// Adds a named parameter to a script component, optionally with type hint, access and
        /// insertion index, and registers it for same-batch reference.
        /// </summary>
        private OperationResult ExecuteAddScriptParameter(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.AddScriptParameter;

            // The required-field checks run before target resolution, so missing fields are
            // reported even when the target is also wrong.
            if (string.IsNullOrWhiteSpace(operation.ParameterSide))
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "parameterSide is required.");
            if (string.IsNullOrWhiteSpace(operation.ParameterName))
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "parameterName is required.");

            var maybeComponent = ResolveOpTarget(operation, context, out var targetError, out var targetMessage);
            if (maybeComponent == null)
                return OperationResult.Failed(operationId, operationType, targetError, targetMessage);
            if (!(maybeComponent is IGH_Component component))
                return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Object '{maybeComponent.Name}' is not a component.");
            // Only components that pass ScriptMapper's variable-parameter check are accepted here.
            if (!ScriptMapper.IsVariableParameterComponent(component))
                return OperationResult.Failed(operationId, operationType, "NOT_VARIABLE_PARAMETER", $"Component '{component.Name}' does not support variable parameters.");

            context.UndoContext?.RecordGenericObjectState(maybeComponent);

            // Any side other than "input", ignoring case, means Output, so "in" or "outputs" both
            // add an output.
            var side = string.Equals(operation.ParameterSide, "input", StringComparison.OrdinalIgnoreCase)
                ? GH_ParameterSide.Input
                : GH_ParameterSide.Output;

            GH_ParamAccess? access = null;
            if (!string.IsNullOrWhiteSpace(operation.ParameterAccess))
            {
                // An unrecognised access string falls back to item here, whereas
                // setScriptParameter rejects it. An absent access passes null to the mapper.
                access = operation.ParameterAccess.ToLowerInvariant() switch
                {
                    "item" => GH_ParamAccess.item,
                    "list" => GH_ParamAccess.list,
                    "tree" => GH_ParamAccess.tree,
                    _ => GH_ParamAccess.item
                };
            }

            // ScriptParameterIndex is passed as the insertion index, null when absent.
            var newParam = ScriptMapper.AddScriptParameter(
                component,
                side,
                operation.ParameterName,
                operation.ParameterTypeHint,
                access,
                index: operation.ScriptParameterIndex);

            // A null return means nothing was added, and no parameter is registered.
            if (newParam == null)
                return OperationResult.Failed(operationId, operationType, "CANNOT_ADD_PARAMETER", $"Failed to add {operation.ParameterSide} parameter '{operation.ParameterName}' to '{component.Name}'.");

            // Remember this op created a parameter so follow-up ops in the same
            // batch can resolve the operationId back to the actual IGH_Param
            // instead of the owning component.
            context.RegisterCreatedParameter(operationId, newParam);

            // The result carries no instance GUID, so Execute registers no component for this
            // operation. The parameter was registered above under this operation's id ("" when
            // absent) and is reached later through Source.OperationId.
            return OperationResult.Succeeded(
                operationId,
                operationType,
                $"Added {operation.ParameterSide} parameter '{operation.ParameterName}' to '{component.Name}'");
        }

        /// <summary>
        /// Removes a script parameter, either one created earlier in the batch or one addressed by
        /// side plus name or index.
        /// </summary>
        private OperationResult ExecuteRemoveScriptParameter(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.RemoveScriptParameter;

            // Two addressing modes:
            //  1) Source.OperationId — the param was added earlier in the same
            //     batch; it is looked up on its owning component.
            //  2) parameterSide plus parameterName or scriptParameterIndex on
            //     the resolved component.
            if (TryResolveCreatedParameter(operation, context, out var created, out var compOwner))
            {
                // The same-batch path skips the parameterSide and name/index checks; the side is
                // found from where the parameter sits.
                if (!ScriptMapper.IsVariableParameterComponent(compOwner))
                    return OperationResult.Failed(operationId, operationType, "NOT_VARIABLE_PARAMETER", $"Component '{compOwner.Name}' does not support variable parameters.");

                // Inputs are searched first, then outputs. -1 on both means the parameter is no
                // longer among the component's parameters.
                int createdIdx = compOwner.Params.Input.IndexOf(created);
                var createdSide = GH_ParameterSide.Input;
                if (createdIdx < 0)
                {
                    createdIdx = compOwner.Params.Output.IndexOf(created);
                    createdSide = GH_ParameterSide.Output;
                }
                if (createdIdx < 0)
                    return OperationResult.Failed(operationId, operationType, "PARAMETER_NOT_FOUND", $"Parameter for operationId '{operation.Source?.OperationId}' is no longer on '{compOwner.Name}'.");

                // The label prefers NickName and falls back to Name when NickName is null.
                var createdLabel = $"parameter '{created.NickName ?? created.Name}'";
                context.UndoContext?.RecordGenericObjectState(compOwner);

                // Removal uses the discovered index: a created input now at position 2 is removed
                // as input index 2.
                bool createdRemoved = ScriptMapper.RemoveScriptParameter(compOwner, createdSide, createdIdx);
                if (!createdRemoved)
                    return OperationResult.Failed(operationId, operationType, "CANNOT_REMOVE_PARAMETER", $"Failed to remove {createdLabel} from '{compOwner.Name}'.");
                return OperationResult.Succeeded(operationId, operationType,
                    $"Removed {createdLabel} from '{compOwner.Name}'");
            }

            // Reached when Source.OperationId was absent or did not name a created parameter; the
            // operation is then addressed directly.
            if (string.IsNullOrWhiteSpace(operation.ParameterSide))
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "parameterSide is required.");
            if (string.IsNullOrWhiteSpace(operation.ParameterName) && !operation.ScriptParameterIndex.HasValue)
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "Either parameterName or scriptParameterIndex is required.");

            var maybeComponent = ResolveOpTarget(operation, context, out var targetError, out var targetMessage);
            if (maybeComponent == null)
                return OperationResult.Failed(operationId, operationType, targetError, targetMessage);
            if (!(maybeComponent is IGH_Component component))
                return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Object '{maybeComponent.Name}' is not a component.");
            if (!ScriptMapper.IsVariableParameterComponent(component))
                return OperationResult.Failed(operationId, operationType, "NOT_VARIABLE_PARAMETER", $"Component '{component.Name}' does not support variable parameters.");

            context.UndoContext?.RecordGenericObjectState(maybeComponent);

            var side = string.Equals(operation.ParameterSide, "input", StringComparison.OrdinalIgnoreCase)
                ? GH_ParameterSide.Input
                : GH_ParameterSide.Output;

            bool removed;
            string label;
            // An index takes precedence over a name when both are given.
            if (operation.ScriptParameterIndex.HasValue)
            {
                label = $"{operation.ParameterSide} parameter at index {operation.ScriptParameterIndex.Value}";
                removed = ScriptMapper.RemoveScriptParameter(component, side, operation.ScriptParameterIndex.Value);
            }
            else
            {
                label = $"{operation.ParameterSide} parameter '{operation.ParameterName}'";
                removed = ScriptMapper.RemoveScriptParameter(component, side, operation.ParameterName);
            }

            if (!removed)
                return OperationResult.Failed(operationId, operationType, "CANNOT_REMOVE_PARAMETER", $"Failed to remove {label} from '{component.Name}'.");

            return OperationResult.Succeeded(
                operationId,
                operationType,
                $"Removed {label} from '{component.Name}'");
        }

        /// <summary>
        /// Renames a script parameter, or changes its type hint or access. The target is a created
        /// parameter or one found by side plus name or index.
        /// </summary>
        private OperationResult ExecuteSetScriptParameter(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetScriptParameter;

            // Validated before any target lookup, so an operation with nothing to change fails
            // without touching the document.
            bool hasAnyFieldSet =
                !string.IsNullOrWhiteSpace(operation.ParameterNewName)
                || !string.IsNullOrWhiteSpace(operation.ParameterTypeHint)
                || !string.IsNullOrWhiteSpace(operation.ParameterAccess);
            if (!hasAnyFieldSet)
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "At least one of parameterNewName, parameterTypeHint or parameterAccess is required.");

            IGH_Component component;
            IGH_Param param;
            string paramLabel;
            // Two target shapes:
            //  A. Source.OperationId — operates on the param created earlier in
            //     the same batch.
            //  B. Direct (parameterSide, parameterName|scriptParameterIndex)
            //     addressing using the resolved component.
            if (TryResolveCreatedParameter(operation, context, out var created, out var createdOwner))
            {
                component = createdOwner;
                param = created;
                // The created-parameter path requires a script component, not merely a component
                // with variable parameters.
                if (!ScriptMapper.IsScriptComponent(component))
                    return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Component '{component.Name}' is not a script component.");
                paramLabel = $"parameter '{created.NickName ?? created.Name}'";
            }
            else
            {
                if (string.IsNullOrWhiteSpace(operation.ParameterSide))
                    return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "parameterSide is required.");
                if (string.IsNullOrWhiteSpace(operation.ParameterName) && !operation.ScriptParameterIndex.HasValue)
                    return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "Either parameterName or scriptParameterIndex is required.");

                var maybeComponent = ResolveOpTarget(operation, context, out var targetError, out var targetMessage);
                if (maybeComponent == null)
                    return OperationResult.Failed(operationId, operationType, targetError, targetMessage);
                if (!(maybeComponent is IGH_Component resolvedComponent))
                    return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Object '{maybeComponent.Name}' is not a component.");
                if (!ScriptMapper.IsScriptComponent(resolvedComponent))
                    return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Component '{resolvedComponent.Name}' is not a script component.");

                var sideParam = string.Equals(operation.ParameterSide, "input", StringComparison.OrdinalIgnoreCase)
                    ? GH_ParameterSide.Input
                    : GH_ParameterSide.Output;
                // The index lookup wins over the name lookup, matching the label chosen just
                // below.
                var foundParam = operation.ScriptParameterIndex.HasValue
                    ? ScriptMapper.FindScriptParameter(resolvedComponent, sideParam, operation.ScriptParameterIndex.Value)
                    : ScriptMapper.FindScriptParameter(resolvedComponent, sideParam, operation.ParameterName);
                paramLabel = operation.ScriptParameterIndex.HasValue
                    ? $"{operation.ParameterSide} parameter at index {operation.ScriptParameterIndex.Value}"
                    : $"{operation.ParameterSide} parameter '{operation.ParameterName}'";
                if (foundParam == null)
                    return OperationResult.Failed(operationId, operationType, "PARAMETER_NOT_FOUND", $"{paramLabel} not found on '{resolvedComponent.Name}'.");

                component = resolvedComponent;
                param = foundParam;
            }

            GH_ParamAccess? newAccess = null;
            if (!string.IsNullOrWhiteSpace(operation.ParameterAccess))
            {
                // Unlike addScriptParameter, an unrecognised access string is an error here, and
                // it is caught before any undo state is recorded.
                newAccess = operation.ParameterAccess.ToLowerInvariant() switch
                {
                    "item" => GH_ParamAccess.item,
                    "list" => GH_ParamAccess.list,
                    "tree" => GH_ParamAccess.tree,
                    _ => (GH_ParamAccess?)null
                };
                if (newAccess is null)
                    return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Invalid parameterAccess '{operation.ParameterAccess}'. Use 'item', 'list', or 'tree'.");
            }

            context.UndoContext?.RecordGenericObjectState(component);

            var messages = new List<string>();

            // Changes are applied in the order name, type hint, access. A failure returns at once
            // and leaves this operation's earlier changes in place.
            if (!string.IsNullOrWhiteSpace(operation.ParameterNewName))
            {
                if (!ScriptMapper.SetParameterName(param, operation.ParameterNewName))
                    return OperationResult.Failed(operationId, operationType, "PROPERTY_APPLY_FAILED", $"Failed to rename {paramLabel} to '{operation.ParameterNewName}' on '{component.Name}'.");
                messages.Add($"name '{operation.ParameterNewName}'");
            }

            if (!string.IsNullOrWhiteSpace(operation.ParameterTypeHint))
            {
                if (!ScriptMapper.SetParameterTypeHint(param, operation.ParameterTypeHint))
                    return OperationResult.Failed(operationId, operationType, "PROPERTY_APPLY_FAILED", $"Failed to set type hint '{operation.ParameterTypeHint}' on {paramLabel} of '{component.Name}'.");
                messages.Add($"type hint '{operation.ParameterTypeHint}'");
            }

            if (!string.IsNullOrWhiteSpace(operation.ParameterAccess) && newAccess.HasValue)
            {
                if (!ScriptMapper.SetParameterAccess(param, newAccess.Value))
                    return OperationResult.Failed(operationId, operationType, "PROPERTY_APPLY_FAILED", $"Failed to set access '{operation.ParameterAccess}' on {paramLabel} of '{component.Name}'.");
                messages.Add($"access '{operation.ParameterAccess}'");
            }

            // Expire the component so downstream components pick up the
            // changed parameter.
            ComponentMapper.ExpireSolution(component);

            // The applied changes are joined with " and ", as in "Set name 'pts' and access 'list'
            // on input parameter at index 0 of ...".
            return OperationResult.Succeeded(
                operationId,
                operationType,
                $"Set {string.Join(" and ", messages)} on {paramLabel} of '{component.Name}'");
        }

        /// <summary>
        /// Replaces the body of a script component with cleaned code and expires it.
        /// </summary>
        private OperationResult ExecuteSetScriptCode(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.SetScriptCode;

            var maybeComponent = ResolveOpTarget(operation, context, out var targetError, out var targetMessage);
            if (maybeComponent == null)
                return OperationResult.Failed(operationId, operationType, targetError, targetMessage);

            // Checked after target resolution. An empty string is allowed and is injected after
            // cleaning.
            if (operation.ScriptCode == null)
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "scriptCode is required for setScriptCode");

            // A non-component target and a non-script component give the same INVALID_OPERATION
            // message.
            if (!(maybeComponent is IGH_Component component) || !ScriptMapper.IsScriptComponent(component))
                return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Component '{maybeComponent.Name}' is not a script component.");

            context.UndoContext?.RecordGenericObjectState(maybeComponent);

            // sanitise generated code before injecting.
            // See ScriptUtilities.CleanGeneratedCode for the full rules.
            var cleaned = Commands.Utilities.ScriptUtilities.CleanGeneratedCode(operation.ScriptCode);

            // The cleaned text, not the raw ScriptCode, is what gets injected.
            if (!ScriptMapper.InjectScriptContent(component, cleaned))
                return OperationResult.Failed(operationId, operationType, "PROPERTY_APPLY_FAILED", $"Failed to inject script body into '{component.Name}' — no known injection path matched.");

            // Expire the component so the new script body is recomputed.
            ComponentMapper.ExpireSolution(component);

            // The language is read after injection and appears only in the message.
            var language = ScriptMapper.GetScriptLanguage(component);
            return OperationResult.Succeeded(
                operationId,
                operationType,
                $"Script body set on '{component.Name}' [{language}]");
        }

        /// <summary>
        /// Adds a parameter to a component accepted by VariableParameterMapper. Unlike
        /// addScriptParameter, only the side is used here; name and index are ignored.
        /// </summary>
        private OperationResult ExecuteAddComponentParameter(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.AddComponentParameter;

            if (string.IsNullOrWhiteSpace(operation.ParameterSide))
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "parameterSide is required.");

            var maybeComponent = ResolveOpTarget(operation, context, out var targetError, out var targetMessage);
            if (maybeComponent == null)
                return OperationResult.Failed(operationId, operationType, targetError, targetMessage);
            if (!(maybeComponent is IGH_Component component))
                return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Object '{maybeComponent.Name}' is not a component.");
            if (!VariableParameterMapper.IsVariableParameterComponent(component))
                return OperationResult.Failed(operationId, operationType, "NOT_VARIABLE_PARAMETER", $"Component '{component.Name}' does not support variable parameters.");

            context.UndoContext?.RecordGenericObjectState(maybeComponent);

            var side = string.Equals(operation.ParameterSide, "input", StringComparison.OrdinalIgnoreCase)
                ? GH_ParameterSide.Input
                : GH_ParameterSide.Output;

            // The mapper chooses the position and naming; only the side is chosen here.
            var newParam = VariableParameterMapper.AddParameter(component, side);
            if (newParam == null)
                return OperationResult.Failed(operationId, operationType, "CANNOT_ADD_PARAMETER", $"Failed to add {operation.ParameterSide} parameter to '{component.Name}'.");

            // Remember the new param so later ops in the same batch can
            // reference it by this op's id.
            context.RegisterCreatedParameter(operationId, newParam);

            // The reported index is wherever the new parameter ended up on the chosen side, or -1
            // if it is not found there.
            var paramIndex = (side == GH_ParameterSide.Input ? component.Params.Input : component.Params.Output).IndexOf(newParam);
            var label = newParam.NickName ?? newParam.Name ?? "(unnamed)";
            var baseMsg = $"Added {operation.ParameterSide} parameter '{label}' at index {paramIndex} on '{component.Name}'";

            var extras = new List<string>();
            // Fields that were supplied but not used are mentioned in the success message rather
            // than failing the operation.
            if (!string.IsNullOrWhiteSpace(operation.ParameterName))
                extras.Add($"parameterName '{operation.ParameterName}' ignored — variable-param components manage their own naming; post-maintenance name is '{label}'");
            if (operation.ScriptParameterIndex is int idx)
                extras.Add($"scriptParameterIndex {idx} ignored — variable-param components only append (use addScriptParameter for true insertion on script components)");

            if (extras.Count > 0)
                baseMsg += " (" + string.Join("; ", extras) + ")";

            return OperationResult.Succeeded(operationId, operationType, baseMsg);
        }

        /// <summary>
        /// Removes a parameter by index from a component accepted by VariableParameterMapper.
        /// </summary>
        private OperationResult ExecuteRemoveComponentParameter(EditOperation operation, OperationContext context)
        {
            var operationId = operation.OperationId ?? "";
            var operationType = EditOperationType.RemoveComponentParameter;

            if (string.IsNullOrWhiteSpace(operation.ParameterSide))
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "parameterSide is required.");
            // The index is mandatory and is checked before target resolution.
            if (!operation.ScriptParameterIndex.HasValue)
                return OperationResult.Failed(operationId, operationType, "MISSING_REQUIRED_FIELD", "scriptParameterIndex is required for removeComponentParameter (variable-param components don't have stable names).");

            var maybeComponent = ResolveOpTarget(operation, context, out var targetError, out var targetMessage);
            if (maybeComponent == null)
                return OperationResult.Failed(operationId, operationType, targetError, targetMessage);
            if (!(maybeComponent is IGH_Component component))
                return OperationResult.Failed(operationId, operationType, "INVALID_OPERATION", $"Object '{maybeComponent.Name}' is not a component.");
            if (!VariableParameterMapper.IsVariableParameterComponent(component))
                return OperationResult.Failed(operationId, operationType, "NOT_VARIABLE_PARAMETER", $"Component '{component.Name}' does not support variable parameters.");

            context.UndoContext?.RecordGenericObjectState(maybeComponent);

            var side = string.Equals(operation.ParameterSide, "input", StringComparison.OrdinalIgnoreCase)
                ? GH_ParameterSide.Input
                : GH_ParameterSide.Output;

            int idx = operation.ScriptParameterIndex.Value;
            var label = $"{operation.ParameterSide} parameter at index {idx}";

            // Removal uses the index alone on the chosen side.
            if (!VariableParameterMapper.RemoveParameter(component, side, idx))
                return OperationResult.Failed(operationId, operationType, "CANNOT_REMOVE_PARAMETER", $"Failed to remove {label} from '{component.Name}'.");

            var msg = $"Removed {label} from '{component.Name}'";
            if (!string.IsNullOrWhiteSpace(operation.ParameterName))
                msg += $" (parameterName '{operation.ParameterName}' ignored — index was used)";

            return OperationResult.Succeeded(operationId, operationType, msg);
        }

        /// <summary>
        /// Example: two addComponent, one addNumberSlider and three addConnection give "Edit: 3
        /// components, 3 connections". A batch of only setSliderValue operations falls back to
        /// "Edit Command".
        /// </summary>
        private string BuildUndoName(DefinitionEditRequest request)
        {
            if (request?.Operations == null || request.Operations.Count == 0)
            {
                return "Edit Command";
            }

            // Operations with a null or empty type are ignored when naming the undo step.
            var opCounts = request.Operations
                .Where(op => !string.IsNullOrEmpty(op.Type))
                .GroupBy(o => o.Type)
                .ToDictionary(g => g.Key, g => g.Count());

            var parts = new List<string>();

            // Count component additions
            var componentOps = 0;
            // Script additions and group membership changes are not counted in any of these
            // tallies.
            if (opCounts.TryGetValue("addComponent", out var addCount)) componentOps += addCount;
            if (opCounts.TryGetValue("addNumberSlider", out var sliderCount)) componentOps += sliderCount;
            if (opCounts.TryGetValue("addBooleanToggle", out var toggleCount)) componentOps += toggleCount;
            if (opCounts.TryGetValue("addPanel", out var panelCount)) componentOps += panelCount;
            if (opCounts.TryGetValue("addValueList", out var valueListCount)) componentOps += valueListCount;
            if (opCounts.TryGetValue("addColourSwatch", out var swatchCount)) componentOps += swatchCount;
            if (componentOps > 0)
            {
                // Singular for exactly one, as in "1 component"; plural otherwise.
                parts.Add($"{componentOps} component{(componentOps > 1 ? "s" : "")}");
            }

            // Count connections
            var connectionOps = 0;
            if (opCounts.TryGetValue("addConnection", out var connCount)) connectionOps = connCount;
            if (connectionOps > 0)
            {
                parts.Add($"{connectionOps} connection{(connectionOps > 1 ? "s" : "")}");
            }

            // Count removals
            var removalOps = 0;
            if (opCounts.TryGetValue("removeComponent", out var removeCount)) removalOps = removeCount;
            if (removalOps > 0)
            {
                parts.Add($"{removalOps} removal{(removalOps > 1 ? "s" : "")}");
            }

            // Count groups
            var groupOps = 0;
            if (opCounts.TryGetValue("createGroup", out var groupCount)) groupOps = groupCount;
            if (groupOps > 0)
            {
                parts.Add($"{groupOps} group{(groupOps > 1 ? "s" : "")}");
            }

            // Count script parameters
            var scriptParamOps = 0;
            // Only adding and removing count as param changes; setScriptParameter and the
            // component-parameter operations do not.
            if (opCounts.TryGetValue("addScriptParameter", out var addParamCount)) scriptParamOps += addParamCount;
            if (opCounts.TryGetValue("removeScriptParameter", out var removeParamCount)) scriptParamOps += removeParamCount;
            if (scriptParamOps > 0)
            {
                parts.Add($"{scriptParamOps} param change{(scriptParamOps > 1 ? "s" : "")}");
            }

            if (parts.Count == 0)
            {
                return "Edit Command";
            }

            // The parts appear in a fixed order: components, connections, removals, groups, param
            // changes.
            return $"Edit: {string.Join(", ", parts)}";
        }

        /// <summary>
        /// Serializes a DefinitionEditResponse to a JSON string.
        /// </summary>
        /// <param name="response">The response to serialize.</param>
        /// <returns>A JSON string representation of the response.</returns>
        public static string ToJson(DefinitionEditResponse response)
        {
            // Produces indented JSON, with Newtonsoft's default settings otherwise.
            return JsonConvert.SerializeObject(response, Formatting.Indented);
        }

        /// <summary>
        /// Deserializes a DefinitionEditRequest from a JSON string.
        /// </summary>
        /// <param name="json">The JSON string to deserialize.</param>
        /// <returns>A DefinitionEditRequest object.</returns>
        public static DefinitionEditRequest FromJson(string json)
        {
            // No error handling here, so malformed JSON raises JsonException to the caller, unlike
            // ExecuteFromJson.
            return JsonConvert.DeserializeObject<DefinitionEditRequest>(json);
        }
    }
}
