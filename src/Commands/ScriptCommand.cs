/*
 * Turns a user's request into working code inside a Grasshopper script component, using two
 * backend stages. The first is an orchestrate call that plans the task; it may return
 * definition-edit operations, or pause for clarifications or right-click property lookups. The
 * second is a code-generation call repeated up to MAX_SCRIPT_ITERATIONS times. ExecuteAsync builds
 * a minimal graph network and schema, applies any returned edits, resolves the component to fill,
 * then loops: inject code, re-run the component, send detected errors back as previousCode and
 * previousErrors. After a pause, ResumeAfterClarificationAsync repeats that sequence, reached from
 * chat callbacks or from HandleScriptRightClickExtractionPauseAsync. Progress goes to a canvas
 * panel when there is no chat window, otherwise to the chat output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using GH_Plugin.InlineChat.UI;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Script command: Generates and injects code into Grasshopper script components (C#/Python).
    /// Uses SendScriptOrchestrateAsync to plan and set up the script component,
    /// then the code generation endpoint to write the actual script code.
    /// </summary>
    /// <remarks>
    /// <para><strong>Design Decision:</strong> ModifiesDefinition returns <c>true</c> (yes, it can modify the definition).</para>
    ///
    /// <para><strong>Why Script Commands Modify Definitions:</strong></para>
    /// <list type="bullet">
    /// <item><description>The orchestrate step can create new script components and add input/output parameters</description></item>
    /// <item><description>The command then injects the generated script code into the component</description></item>
    /// <item><description>If a new component was created, it should remain after undo (matching Grasshopper's behavior)</description></item>
    /// </list>
    /// </remarks>
    public class ScriptCommand : CommandBase
    {
        // Maximum number of script execution iterations
        private const int MAX_SCRIPT_ITERATIONS = 5;

        // Agentic mode is always enabled
        private const bool USE_AGENTIC_MODE = true;

        /// <summary>
        /// Holds no state of its own; every call reads and writes the shared CommandContext passed
        /// to the base class, including the document, the conversation id and the chat output.
        /// </summary>
        public ScriptCommand(CommandContext context) : base(context) { }

        public override string CommandName => "script";

        // ModifiesDefinition = true because when a new component is created, it should remain after undo
        public override bool ModifiesDefinition => true;

        public override bool RequiresBackend => true;

        /// <summary>
        /// Runs the first pass: availability check, graph build, orchestrate call, edits, target
        /// resolution and the generate-inject-check loop. Every early return and any exception
        /// still pass through the outer finally block, which hides loading, reports completion with
        /// the current success flag, restores the stored selection and logs the end. A canvas
        /// without a document returns before any of this runs.
        /// </summary>
        public override async Task ExecuteAsync(GH_Canvas canvas, string arguments, System.Drawing.PointF? chatLocation)
        {
            // Set document context on CommandContext
            var document = canvas.Document;
            if (document == null)
                return;

            Context.Document = document;
            // The selection is stored before anything else so RestoreSelection in the finally
            // block can put it back on every exit path.
            StoreCurrentSelection(document);
            LogCommandStart(arguments);
            CapturePreExecutionSnapshot();

            // Declared outside the try blocks so the catch can reach the panel and the finally
            // block can read success; success stays false unless the iteration loop sets it.
            Grasshopper.Kernel.Special.GH_Panel panel = null;
            IGH_DocumentObject scriptComponent = null;
            DefinitionGraphNetwork graphNetwork = null;
            GraphNode scriptNode = null;
            bool success = false;

            try
            {
                try
                {
                    bool isAvailable;
                    // Each backend request opens its own client and disposes it when the call
                    // returns; later calls in this file follow the same pattern.
                    using (var backendClient = Context.GetBackendClient())
                    {
                        isAvailable = await backendClient.IsBackendAvailableAsync();
                    }

                    if (!isAvailable)
                    {
                        // Nothing else runs without a backend. A fresh panel is created here
                        // because no progress panel exists yet.
                        CommandUtilities.CreatePanelWithMessage(canvas,
                            "❌ Backend service is not available. Please ensure the backend is running.",
                            "Error", chatLocation, Context.CurrentCommand);
                        return;
                    }

                    // The selection is read once here and reused for the graph build, the allowed
                    // edit targets and the fallback target lookup. Selection changes made later in
                    // this run are not seen by this pass.
                    var selectedObjects = DocumentMapper.GetSelectedObjects(document);

                    // Check if there are any script components on the canvas (create new or edit existing allowed)
                    var scriptComponentsInSelection = selectedObjects
                        .Where(obj => ScriptMapper.IsScriptComponent(obj))
                        .ToList();

                    // Start time for the processing-time figure in the schema log, which therefore
                    // covers the graph build plus schema extraction and serialization.
                    var graphBuildStartTime = DateTime.Now;

                    // Step 1: Build the graph network for the current document
                    string graphBuildOpId = null;
                    if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                    {
                        // The operation id stays null when development logging is off, and the
                        // null check later uses that to skip both the failure and the completion
                        // entries.
                        graphBuildOpId = DevelopmentLogger.LogOperation(
                            "GraphNetworkBuild",
                            "Building graph network for script orchestration");
                    }

                    // The build runs off the UI thread and assigns graphNetwork through the
                    // closure. It receives an empty user prompt, and an empty selection is passed
                    // as null rather than as an empty list.
                    await Task.Run(() =>
                    {
                        try
                        {
                            var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                            graphNetwork = builder.Build(userPrompt: "",
                                selectedObjects: selectedObjects.Any() ? selectedObjects : null);
                        }
                        catch (Exception ex)
                        {
                            // The log operation is closed as failed before the rethrow, so the
                            // completion entry after the await is written only on success. The
                            // wrapped exception reaches the outer catch, which shows its message.
                            if (DevelopmentLogger.IsDevelopmentLoggingEnabled && graphBuildOpId != null)
                            {
                                DevelopmentLogger.CompleteOperation(graphBuildOpId, "failed", null, ex.Message);
                            }
                            throw new Exception($"Failed to analyze definition: {ex.Message}", ex);
                        }
                    });

                    // Covers a Build that returns null without throwing.
                    if (graphNetwork == null)
                        throw new Exception("Failed to analyze definition");

                    // Log completion
                    if (DevelopmentLogger.IsDevelopmentLoggingEnabled && graphBuildOpId != null)
                    {
                        DevelopmentLogger.CompleteOperation(graphBuildOpId, "completed", new Dictionary<string, object>
                        {
                            { "nodes_count", graphNetwork.Nodes?.Count ?? 0 },
                            { "edges_count", graphNetwork.Edges?.Count ?? 0 }
                        });
                    }

                    // Step 2: Build ScriptOrchestrateSchema (orchestrate needs full context for planning)
                    var schema = GraphNetworkSchemaExtractor.ExtractScriptOrchestrateSchema(graphNetwork);

                    // This JSON is the orchestrate schema for the whole minimal network. It is
                    // replaced later by the narrower per-component script schema before any
                    // code-generation request.
                    var schemaJson = GraphNetworkSchemaExtractor.ToJson(schema);

                    if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                    {
                        // relevantNodes is logged as a literal 0, and nodesInSchema equals the
                        // full node count because the orchestrate schema is built from the whole
                        // network.
                        DevelopmentLogger.LogSchemaInfo(
                            totalNodes: graphNetwork.Nodes?.Count ?? 0,
                            selectedNodes: selectedObjects.Count,
                            totalEdges: graphNetwork.Edges?.Count ?? 0,
                            relevantNodes: 0,
                            schemaSize: schemaJson?.Length ?? 0,
                            schemaType: "ScriptOrchestrateSchema",
                            nodesInSchema: graphNetwork.Nodes?.Count ?? 0,
                            edgesInSchema: graphNetwork.Edges?.Count ?? 0,
                            processingTimeMs: (long)(DateTime.Now - graphBuildStartTime).TotalMilliseconds,
                            graphNetworkJson: schemaJson);
                    }

                    // Store original location for panel updates (used throughout command)
                    var originalLocation = chatLocation;

                    // Create initial panel for progress updates (required by orchestrate flow)
                    panel = CommandUtilities.CreatePanelWithMessage(canvas, "Planning script task...", "Script Code Generation", chatLocation, Context.CurrentCommand);

                    // Step 3: Check assembly version and update database if needed (automatic)
                    await Database.AssemblyVersionTracker.CheckAndUpdateAsync();

                    // CheckAndUpdateAsync runs first so this flag is current when read; the flag
                    // decides whether the orchestrate request carries the component database.
                    bool needsDatabaseSend = Database.AssemblyVersionTracker.DatabaseInitRequired;
                    string componentsDatabaseJson = null;

                    if (needsDatabaseSend)
                    {
                        // Build components database from live ObjectCatalogue
                        try
                        {
                            // Builds the database from the live component catalogue; the flag
                            // passed in only controls whether the builder logs.
                            await Database.ComponentDatabaseBuilder.BuildDatabaseAsync(DevelopmentLogger.IsDevelopmentLoggingEnabled);
                            if (Database.ComponentDatabaseBuilder.Database != null)
                            {
                                // Null values are dropped and reference loops skipped, so cyclic
                                // object graphs in the database do not make serialization throw.
                                componentsDatabaseJson = Newtonsoft.Json.JsonConvert.SerializeObject(
                                    Database.ComponentDatabaseBuilder.Database,
                                    new Newtonsoft.Json.JsonSerializerSettings
                                    {
                                        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                                        ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
                                    });
                            }
                        }
                        catch (Exception ex)
                        {
                            if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                                DevelopmentLogger.LogError("ScriptCommand", ex, "Failed to build components database");
                            // A failed build clears the flag, so the request goes out without the
                            // database and the tracker is not confirmed below.
                            needsDatabaseSend = false;
                        }
                    }

                    BackendResponse scriptResponse;
                    using (var backendClient = Context.GetBackendClient())
                    {
                        // Sends the raw user arguments, the full-network schema, the database flag
                        // with its JSON, and the current conversation id so the backend continues
                        // the same conversation.
                        scriptResponse = await backendClient.SendScriptOrchestrateAsync(arguments, schemaJson, needsDatabaseSend, componentsDatabaseJson, conversationId: Context.ConversationId);
                    }

                    // Confirm database was sent successfully
                    if (needsDatabaseSend && scriptResponse.Success)
                    {
                        // Confirmation follows only a successful response, so a database that was
                        // built but not accepted is not recorded as sent.
                        Database.AssemblyVersionTracker.ConfirmDatabaseSent();
                    }

                    // Update conversation ID from backend response if available
                    if (!string.IsNullOrEmpty(scriptResponse.ConversationId))
                    {
                        // Later requests in this run read Context.ConversationId, so
                        // code-generation calls join the conversation the orchestrate step
                        // returned. The chat window keeps its own copy, updated in step.
                        Context.ConversationId = scriptResponse.ConversationId;
                        if (Context.ChatOutput != null)
                        {
                            Context.ChatOutput.ConversationId = scriptResponse.ConversationId;
                        }
                    }

                    // Authentication errors are handled here only when a chat window exists;
                    // without one, the response falls through to the rate-limit, pause and failure
                    // checks below. The return still runs the finally block.
                    if (scriptResponse.IsAuthenticationError && Context.ChatOutput != null)
                    {
                        Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                            ChatWindow.MessageRole.System,
                            "Your session has expired. Please log in again."));
                        Context.ChatOutput.OnCommandComplete(false);
                        Context.ChatOutput.ShowLoginView();
                        return;
                    }

                    // The backend's rate-limit text is shown verbatim: in chat when available,
                    // otherwise in the panel under the title "Limit reached".
                    if (scriptResponse.IsRateLimited)
                    {
                        if (Context.ChatOutput != null)
                        {
                            Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(ChatWindow.MessageRole.System, scriptResponse.ErrorMessage));
                            Context.ChatOutput.OnCommandComplete(false);
                        }
                        else
                        {
                            panel = CommandUtilities.UpdatePanelMessage(panel, canvas, scriptResponse.ErrorMessage,
                                "Limit reached", Context.CurrentCommand, originalLocation);
                        }
                        return;
                    }

                    // Check if response has a clarification pause (clarification-pause flow)
                    if (scriptResponse.IsPaused && scriptResponse.PausedState != null)
                    {
                        // A pause without a type counts as a clarification pause. Only the exact
                        // string "extract_right_click_schemas" selects the property-extraction
                        // path.
                        var pauseType = scriptResponse.PausedState.PauseType ?? "clarification";
                        if (pauseType == "extract_right_click_schemas")
                        {
                            DevelopmentLogger.LogInfo("ScriptCommand", "ExecuteAsync",
                                $"Right-click extraction pause: {scriptResponse.PausedState.RequestedComponentGuids?.Count ?? 0} guids, roundtrip {scriptResponse.PausedState.RoundtripCount}");
                            // Awaited, so the extraction round trip and the resumed generation
                            // both finish before this method returns and its finally block runs.
                            await HandleScriptRightClickExtractionPauseAsync(
                                canvas, document, arguments, scriptResponse.PausedState, panel, originalLocation);
                            return;
                        }

                        panel = CommandUtilities.UpdatePanelMessage(panel, canvas,
                            "Waiting for your input...", "Script Planning", Context.CurrentCommand, originalLocation);

                        // Show inline clarification questions (same UX as Ask/Edit commands)
                        if (Context.ChatOutput != null)
                        {
                            var pausedState = scriptResponse.PausedState; // Capture local variable
                            // Answering resumes with skipped false and the given answers; skipping
                            // resumes with an empty answer dictionary and skipped true. Both
                            // callbacks discard the returned task, so
                            // ResumeAfterClarificationAsync reports its own outcome through the
                            // panel and chat.
                            Context.ChatOutput.ShowClarificationQuestions(
                                pausedState.Questions,
                                pausedState.Context,
                                answers => _ = ResumeAfterClarificationAsync(
                                    canvas, document, arguments, pausedState, answers, false, null, panel, originalLocation),
                                () => _ = ResumeAfterClarificationAsync(
                                    canvas, document, arguments, pausedState, new Dictionary<string, ClarificationAnswer>(), true, null, panel, originalLocation),
                                document
                            );
                        }
                        else
                        {
                            // Clarification needs the chat window. With only a panel the command
                            // stops here and the questions are never shown.
                            panel = CommandUtilities.UpdatePanelMessage(panel, canvas,
                                "Clarification needed but no chat window available. Please use the chat window for script mode.",
                                "Script Planning", Context.CurrentCommand, originalLocation);
                        }
                        // Ends this pass while questions are pending. The finally block still
                        // hides loading, completes with success false and restores the selection;
                        // later work happens in the callbacks.
                        return;
                    }

                    // Checked after the pause branch because a paused response is handled above
                    // whatever its Success value.
                    if (!scriptResponse.Success)
                    {
                        panel = CommandUtilities.UpdatePanelMessage(panel, canvas,
                            $"❌ Script planning failed: {scriptResponse.ErrorMessage}",
                            "Script Planning Failed", Context.CurrentCommand, originalLocation);
                        return;
                    }

                    // Display plan from backend if present (agentic answer)
                    if (!string.IsNullOrEmpty(scriptResponse.Plan) && Context.ChatOutput != null)
                    {
                        // The plan text is shown once as an assistant message in Script mode,
                        // before any edits are applied.
                        Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                            ChatWindow.MessageRole.Assistant, scriptResponse.Plan, ChatWindow.ChatMode.Script));
                    }

                    // Extract definition edit fields from orchestrate response
                    bool requiresDefinitionEdit = scriptResponse.AdditionalData?.ContainsKey("requiresDefinitionEdit") == true
                        && (bool)scriptResponse.AdditionalData["requiresDefinitionEdit"];
                    // All orchestrate outputs come from AdditionalData by key. A missing
                    // requiresDefinitionEdit means false; a present one is unboxed straight to
                    // bool, so any other type throws into the outer catch. Missing scriptPlan,
                    // clarificationContext and targetScriptComponentId stay null.
                    string scriptPlan = scriptResponse.AdditionalData?.ContainsKey("scriptPlan") == true
                        ? scriptResponse.AdditionalData["scriptPlan"]?.ToString() : null;
                    string clarificationContext = scriptResponse.AdditionalData?.ContainsKey("clarificationContext") == true
                        ? scriptResponse.AdditionalData["clarificationContext"]?.ToString() : null;
                    // Defaults to "python" when absent. The value is provisional and is
                    // overwritten once the target component is found, if that component reports a
                    // known language.
                    string scriptLanguage = scriptResponse.AdditionalData?.ContainsKey("language") == true
                        ? scriptResponse.AdditionalData["language"]?.ToString() : "python";
                    string targetScriptComponentId = scriptResponse.AdditionalData?.ContainsKey("targetScriptComponentId") == true
                        ? scriptResponse.AdditionalData["targetScriptComponentId"]?.ToString() : null;
                    // A missing intentKind counts as CreateNew. A present but null value, an empty
                    // string or any other text takes the edit-in-place branch, because the
                    // case-insensitive comparison fails.
                    string intentKind = scriptResponse.AdditionalData?.ContainsKey("intentKind") == true
                        ? scriptResponse.AdditionalData["intentKind"]?.ToString() : "CreateNew";
                    bool isCreateNew = string.Equals(intentKind, "CreateNew", StringComparison.OrdinalIgnoreCase);

                    // Apply definition operations from orchestrate response (add/remove components)
                    DefinitionEditResponse definitionEditResponse = null;
                    // Edits run only when the flag is set and Response holds non-blank text;
                    // Response is parsed as a DefinitionEditRequest JSON body.
                    if (requiresDefinitionEdit && !string.IsNullOrWhiteSpace(scriptResponse.Response))
                    {
                        panel = CommandUtilities.UpdatePanelMessage(panel, canvas,
                            "Setting up components and connections...", "Script Code Generation", Context.CurrentCommand, originalLocation);

                        try
                        {
                            var definitionEditRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<DefinitionEditRequest>(scriptResponse.Response);
                            // A missing or empty Operations list runs nothing and leaves
                            // definitionEditResponse null. In CreateNew mode that leads to the "No
                            // script component was created" message below.
                            if (definitionEditRequest?.Operations != null && definitionEditRequest.Operations.Count > 0)
                            {
                                var editor = new Tools.DefinitionEditor.DefinitionEditor();
                                // Runs the operations against the live document. The response's
                                // Results are searched below for the created script component's
                                // instance guid.
                                definitionEditResponse = editor.Execute(definitionEditRequest, document);

                                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                                {
                                    // The log operation is opened and closed at once and records
                                    // only the operation counts.
                                    var opId = DevelopmentLogger.LogOperation("ApplyDefinitionOperations",
                                        $"Applied {definitionEditResponse.SuccessfulOperations}/{definitionEditResponse.TotalOperations} operations");
                                    DevelopmentLogger.CompleteOperation(opId, "completed", new Dictionary<string, object>
                                    {
                                        { "successful", definitionEditResponse.SuccessfulOperations },
                                        { "failed", definitionEditResponse.FailedOperations },
                                        { "total", definitionEditResponse.TotalOperations }
                                    });
                                }

                                // Delay to ensure created components are fully registered before generating code
                                await Task.Delay(500);

                                // Force solution update to ensure ObjectCatalogue has registered the new components
                                document.NewSolution(true);
                                // Together with the 500 ms wait and the forced solution above,
                                // this adds 800 ms of waiting after each applied edit batch before
                                // the document is read again.
                                await Task.Delay(300); // Small delay after solution update to ensure processing
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure here, including malformed JSON, is logged only in
                            // development mode and otherwise swallowed; generation continues with
                            // whatever the document now contains.
                            if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                                DevelopmentLogger.LogError("ScriptCommand", ex, "Failed to apply definition operations");
                            // Continue with script generation even if definition edit fails
                        }
                    }

                    // Identify the target script component after definition operations
                    var allObjectsAfterEdit = DocumentMapper.GetAllObjects(document);

                    // Built from the selection and graph captured before the edits, so components
                    // added by the edit operations are not in this set.
                    var allowedEditTargets = BuildAllowedEditTargets(graphNetwork, selectedObjects);
                    IGH_DocumentObject createdScriptComponent = null;

                    // Only substitute brand-new script components for CreateNew; otherwise the
                    // targeted or selected script component is edited in place.
                    if (isCreateNew)
                    {
                        // Takes the instance guid of the last successful addCSharpScript or
                        // addPython3Script result with a parseable guid. Null Results gives null;
                        // no match gives Guid.Empty via LastOrDefault. Both are rejected below.
                        // Example: results [addPython3Script ok A, another type ok B,
                        // addCSharpScript ok C] give C.
                        Guid? createdScriptGuid = definitionEditResponse?.Results?
                            .Where(r => r.Success &&
                                (string.Equals(r.Type, "addCSharpScript", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(r.Type, "addPython3Script", StringComparison.OrdinalIgnoreCase)) &&
                                !string.IsNullOrEmpty(r.CreatedInstanceGuid) &&
                                Guid.TryParse(r.CreatedInstanceGuid, out _))
                            .Select(r => Guid.Parse(r.CreatedInstanceGuid))
                            .LastOrDefault();

                        if (createdScriptGuid.HasValue && createdScriptGuid.Value != Guid.Empty)
                        {
                            // The guid is looked up in the post-edit object list, so the created
                            // object must exist in the document after the edits.
                            createdScriptComponent = allObjectsAfterEdit.FirstOrDefault(obj =>
                                ComponentMapper.GetInstanceGuid(obj) == createdScriptGuid.Value);
                        }

                        // In CreateNew mode a selected existing script is never used as a
                        // fallback; without a created component the run ends here.
                        if (createdScriptComponent == null)
                        {
                            panel = CommandUtilities.UpdatePanelMessage(panel, canvas,
                                "❌ No script component was created. Please retry with a clearer request.",
                                "Script Command", Context.CurrentCommand, originalLocation);
                            return;
                        }
                        // The orchestrate target id is not consulted in CreateNew mode; only the
                        // created component is filled.
                        scriptComponent = createdScriptComponent;
                    }
                    else
                    {
                        // The backend's target id is used only when it parses as a guid and is in
                        // the allowed set. An id naming any other object is ignored and the
                        // selection fallback applies.
                        if (!string.IsNullOrEmpty(targetScriptComponentId)
                            && Guid.TryParse(targetScriptComponentId, out var targetGuid)
                            && allowedEditTargets.Contains(targetGuid))
                        {
                            scriptComponent = allObjectsAfterEdit.FirstOrDefault(obj =>
                                ComponentMapper.GetInstanceGuid(obj) == targetGuid);
                        }

                        if (scriptComponent == null)
                        {
                            // The fallback takes the last script component in the order
                            // GetSelectedObjects returned.
                            scriptComponent = selectedObjects
                                .LastOrDefault(obj => ScriptMapper.IsScriptComponent(obj));
                        }
                        if (scriptComponent == null)
                        {
                            panel = CommandUtilities.UpdatePanelMessage(panel, canvas,
                                "❌ Could not identify the target script component. Select the script you want to edit and try again.",
                                "Script Command", Context.CurrentCommand, originalLocation);
                            return;
                        }
                    }

                    // Reclassify language from the actual component—orchestrate may have guessed wrong
                    var resolvedScriptLanguage = ScriptMapper.GetScriptLanguage(scriptComponent);
                    // An empty or "Unknown" language from the component keeps the orchestrate
                    // value or the "python" default. Otherwise the component's own language
                    // replaces whatever orchestrate said.
                    if (!string.IsNullOrEmpty(resolvedScriptLanguage) &&
                        !resolvedScriptLanguage.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                    {
                        scriptLanguage = resolvedScriptLanguage;
                    }

                    // Looked up in the pre-edit network, so a newly created component has no node
                    // here and scriptNode stays null. It is used only for the component nickname
                    // in the final status.
                    scriptNode = graphNetwork?.Nodes?.Values
                        .FirstOrDefault(n => n.ComponentId == ComponentMapper.GetInstanceGuid(scriptComponent));

                    // A one-element selection that narrows each minimal graph build to the target
                    // component; reused for the error check in every iteration.
                    var scriptSelectedObjects = new List<IGH_DocumentObject> { scriptComponent };

                    DefinitionGraphNetwork scriptGraphNetwork = null;

                    // Build failures are swallowed and leave scriptGraphNetwork null; schema
                    // extraction then falls back to the whole pre-edit network.
                    await Task.Run(() =>
                    {
                        try
                        {
                            var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                            scriptGraphNetwork = builder.Build(userPrompt: "",
                                                              selectedObjects: scriptSelectedObjects);
                        }
                        catch { }
                    });

                    // The schema reflects the actual state of the matched component, so the backend
                    // knows which inputs/outputs are really available
                    var scriptSchema = GraphNetworkSchemaExtractor.ExtractScriptSchema(scriptGraphNetwork ?? graphNetwork);

                    // From here on every code-generation request carries the script-component
                    // schema instead of the orchestrate schema.
                    schemaJson = GraphNetworkSchemaExtractor.ToJson(scriptSchema);

                    if (Context.ChatOutput != null)
                    {
                        // The wording depends only on the flag, not on whether the edit operations
                        // succeeded.
                        if (requiresDefinitionEdit)
                            Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(ChatWindow.MessageRole.System, "Components and connections set up. Generating script code..."));
                        else
                            Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(ChatWindow.MessageRole.System, "Generating script code..."));
                    }
                    // Show centered loading indicator in chat output
                    // MUST be called after any AddMessage/updates are done
                    Context.ChatOutput?.ShowLoading();
                    // This panel update happens even when a chat window exists. Inside the loop
                    // the panel changes only when there is no chat window.
                    panel = CommandUtilities.UpdatePanelMessage(panel, canvas, "Generating script code...", "Script Code Generation", Context.CurrentCommand, originalLocation);

                    // Call the script command endpoint for code generation, iterating on runtime errors
                    string scriptCode = null;
                    // Both start null so the first request is a fresh generation. They are set
                    // only when an iteration detects runtime errors.
                    string previousCode = null;
                    string previousErrors = null;
                    // Gathers one line per attempt and its outcome. It becomes the panel text
                    // without a chat window and the body of the final status.
                    var iterationNotes = new System.Text.StringBuilder();
                    // Only the no-error branches of the loop set this to true.
                    success = false;

                    if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                    {
                        DevelopmentLogger.LogInfo("ScriptCommand", "IterationLoop",
                            $"Starting iterative script generation, max iterations: {MAX_SCRIPT_ITERATIONS}");
                    }

                    // Initialize chat message variable for iteration loop
                    ChatWindow.ChatMessage iterationChatMessage = null;

                    // Each iteration requests code, injects it, re-runs the component and checks
                    // its errors. The loop ends on a backend failure, empty code, a failed
                    // injection, no errors or no node found; auth and rate-limit responses return
                    // from the method. If errors persist through all five attempts, the loop ends
                    // after the fifth with success false.
                    for (int iteration = 1; iteration <= MAX_SCRIPT_ITERATIONS; iteration++)
                    {
                        // Update status for generation phase (panel still accepts updates)
                        var iterationStatus = $"Generating script code (Iteration Attempt {iteration}/{MAX_SCRIPT_ITERATIONS})...";
                        // Example: the third pass shows "Fixing errors (Iteration Attempt
                        // 3/5)...".
                        if (iteration > 1)
                        {
                            iterationStatus = $"Fixing errors (Iteration Attempt {iteration}/{MAX_SCRIPT_ITERATIONS})...";
                        }

                        // Without a chat window the panel shows every note so far, followed by the
                        // current status.
                        if (Context.ChatOutput == null)
                        {
                            panel = CommandUtilities.UpdatePanelMessage(panel, canvas, iterationNotes.ToString() + iterationStatus,
                                "Script Code Generation", Context.CurrentCommand, originalLocation);
                        }

                        // Add fix notification to chat output if fixing errors (not first iteration)
                        if (iteration > 1 && Context.ChatOutput != null)
                        {
                            var fixMessage = $"Fixing errors (attempt {iteration}/{MAX_SCRIPT_ITERATIONS})...";
                            // One chat message is created on the first retry and edited in place
                            // on later retries, so the chat holds a single progress line rather
                            // than one per attempt.
                            if (iterationChatMessage == null)
                            {
                                iterationChatMessage = new ChatWindow.ChatMessage(ChatWindow.MessageRole.System, fixMessage);
                                Context.ChatOutput.AddMessage(iterationChatMessage);
                            }
                            else
                            {
                                Context.ChatOutput.UpdateMessage(iterationChatMessage.Id, fixMessage);
                            }
                        }

                        // Show centered loading indicator in chat output
                        // MUST be called after any AddMessage/updates are done
                        Context.ChatOutput?.ShowLoading();

                        // Execute code generation request
                        BackendResponse codeResponse;
                        using (var backendClient = Context.GetBackendClient())
                        {
                            // The plan and clarification context go only with the first request.
                            // Later requests carry the previous code and its errors, the iteration
                            // number and limit, and the schema rebuilt after the failed run.
                            codeResponse = await backendClient.SendScriptCommandAsync(
                                                 arguments,
                                                 scriptLanguage,
                                                 schemaJson,
                                                 iteration,
                                                 MAX_SCRIPT_ITERATIONS,
                                                 previousCode,
                                                 previousErrors,
                                                 skipGuardian: Context.SkipGuardian,
                                                 useAgenticMode: USE_AGENTIC_MODE,
                                                 conversationId: Context.ConversationId,
                                                 scriptPlan: iteration == 1 ? scriptPlan : null,
                                                 clarificationContext: iteration == 1 ? clarificationContext : null);
                        }

                        // Each code response may move the conversation on, so later iterations use
                        // the newest id.
                        if (!string.IsNullOrEmpty(codeResponse.ConversationId))
                        {
                            Context.ConversationId = codeResponse.ConversationId;
                            if (Context.ChatOutput != null)
                            {
                                Context.ChatOutput.ConversationId = codeResponse.ConversationId;
                            }
                        }

                        // Same handling as for the orchestrate response, with wording that also
                        // covers an invalid key, and again only when a chat window exists.
                        if (codeResponse.IsAuthenticationError && Context.ChatOutput != null)
                        {
                            Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                                ChatWindow.MessageRole.System,
                                "Your session has expired or your API key is invalid. Please log in again."));
                            Context.ChatOutput.OnCommandComplete(false);
                            Context.ChatOutput.ShowLoginView();
                            return;
                        }

                        // Returns with success false, so the finally block reports completion as
                        // failed.
                        if (codeResponse.IsRateLimited)
                        {
                            if (Context.ChatOutput != null)
                            {
                                Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(ChatWindow.MessageRole.System, codeResponse.ErrorMessage));
                                Context.ChatOutput.OnCommandComplete(false);
                            }
                            else
                            {
                                panel = CommandUtilities.UpdatePanelMessage(panel, canvas, codeResponse.ErrorMessage,
                                    "Limit reached", Context.CurrentCommand, originalLocation);
                            }
                            return;
                        }

                        // A failed request ends the loop with success false. Backend errors are
                        // not retried; only runtime errors found after injection lead to another
                        // attempt.
                        if (!codeResponse.Success)
                        {
                            iterationNotes.AppendLine($"❌ Iteration Attempt {iteration}: Failed to generate code - {codeResponse.ErrorMessage}");

                            if (Context.ChatOutput == null)
                            {
                                panel = CommandUtilities.UpdatePanelMessage(panel, canvas, iterationNotes.ToString(),
                                    "Generation Failed", Context.CurrentCommand, originalLocation);
                            }

                            // Show error message in chat output
                            Context.ChatOutput?.AddMessage(new ChatWindow.ChatMessage(ChatWindow.MessageRole.System, $"Attempt {iteration}: Failed to generate code."));

                            if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                            {
                                DevelopmentLogger.LogInfo("ScriptCommand", "IterationLoop",
                                    $"[ChatUI] Showed API failure for iteration {iteration} in chat");
                            }

                            // Exit the loop - can't continue without code
                            break;
                        }

                        // Extract code content
                        if (!string.IsNullOrWhiteSpace(codeResponse.Code))
                        {
                            // Code takes priority over Content. Content is only a fallback and is
                            // logged as an error in development mode; whitespace-only values count
                            // as missing.
                            scriptCode = codeResponse.Code;
                        }
                        else if (!string.IsNullOrWhiteSpace(codeResponse.Content))
                        {
                            scriptCode = codeResponse.Content;
                            if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                            {
                                DevelopmentLogger.LogError("ScriptCommand",
                                    new InvalidOperationException("Script response missing Code field, falling back to Content field"),
                                    "Script command response parsing");
                            }
                        }
                        else
                        {
                            // With no usable code in either field the loop ends without touching
                            // the component.
                            iterationNotes.AppendLine($"❌ Iteration Attempt {iteration}: No code was generated");

                            if (Context.ChatOutput == null)
                            {
                                panel = CommandUtilities.UpdatePanelMessage(panel, canvas, iterationNotes.ToString(),
                                    "Generation Failed", Context.CurrentCommand, originalLocation);
                            }

                            break;
                        }

                        // Strip garbage characters from code before injection.
                        scriptCode = ScriptUtilities.CleanGeneratedCode(scriptCode.Trim());

                        // Show message from backend during iteration loop
                        var iterationMessage = !string.IsNullOrWhiteSpace(codeResponse.Message)
                            ? codeResponse.Message
                            : $"Script generated (attempt {iteration})";
                        // Uses the backend's message when present, otherwise "Script generated
                        // (attempt n)".
                        iterationNotes.AppendLine($"✅ Attempt {iteration}: {iterationMessage}");

                        // Log script generation complete for this iteration
                        if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                        {
                            var scriptOpId = DevelopmentLogger.LogOperation(
                                $"ScriptGeneration_Iteration{iteration}",
                                iterationMessage);
                            // The component's instance guid is read directly here; the target is
                            // non-null at this point because the resolution steps above return
                            // when it is missing.
                            DevelopmentLogger.CompleteOperation(scriptOpId, "completed", new Dictionary<string, object>
                            {
                                { "code_length", scriptCode.Length },
                                { "iteration", iteration },
                                { "script_component_guid", scriptComponent.InstanceGuid.ToString() }
                            });
                        }

                        // Inject code into script component (must be on UI thread for ObjectCatalogue access)
                        bool injectionSuccess = false;
                        // Grasshopper objects are touched on the UI thread. Off that thread, the
                        // synchronous canvas.Invoke is wrapped in Task.Run so the wait happens on
                        // a worker thread. injectionSuccess is set through the closure before the
                        // awaited task finishes.
                        if (canvas.InvokeRequired)
                        {
                            // Perform injection on UI thread without blocking execution context
                            await Task.Run(() =>
                            {
                                canvas.Invoke((Action)(() =>
                                {
                                    // A target that is not an IGH_Component counts as a failed
                                    // injection.
                                    var injectTarget = scriptComponent as IGH_Component;
                                    injectionSuccess = injectTarget != null && ScriptMapper.InjectScriptContent(injectTarget, scriptCode);
                                }));
                            });
                        }
                        else
                        {
                            var injectTarget = scriptComponent as IGH_Component;
                            injectionSuccess = injectTarget != null && ScriptMapper.InjectScriptContent(injectTarget, scriptCode);
                        }

                        // On failure the generated code is appended to the panel text so it can be
                        // pasted by hand. With a chat window only the notes change, and the loop
                        // ends either way.
                        if (!injectionSuccess)
                        {
                            iterationNotes.AppendLine($"⚠️ Code injection failed. Manual paste required.");
                            var injectionFailedStatus = iterationNotes.ToString() +
                                $"\n\n📋 Generated code (copy and paste manually):\n\n{scriptCode}";

                            if (Context.ChatOutput == null)
                            {
                                panel = CommandUtilities.UpdatePanelMessage(panel, canvas, injectionFailedStatus,
                                    "Script Code Generated", Context.CurrentCommand, originalLocation);
                            }
                            break;
                        }

                        // Apply parameter modifications from the coding agent response.
                        // The coding agent may request that the final script component be
                        // configured differently from the planner's guessed defaults.
                        if (codeResponse.ParameterModifications != null && codeResponse.ParameterModifications.Any())
                        {
                            // Applied after a successful injection and before the component is
                            // expired, so the re-run below uses the new parameters. Here
                            // canvas.Invoke is called directly, so this thread waits until the UI
                            // thread has finished.
                            if (scriptComponent is IGH_Component modifiableComp)
                            {
                                var modsToApply = codeResponse.ParameterModifications;
                                if (canvas.InvokeRequired)
                                    canvas.Invoke((Action)(() => ApplyParameterModifications(modifiableComp, modsToApply)));
                                else
                                    ApplyParameterModifications(modifiableComp, modsToApply);
                            }
                        }

                        // Force solution recalculation to update the script
                        scriptComponent.ExpireSolution(true);

                        // Delay to allow the script to execute and surface errors
                        await Task.Delay(500);

                        // Collect any runtime errors from the component itself
                        if (scriptComponent is IGH_Component scriptCompForData)
                        {
                            // Collecting and computing directly makes the component produce its
                            // runtime messages before the graph is rebuilt. The 500 ms wait above
                            // gives the triggered solution time to run first.
                            scriptCompForData.CollectData();
                            scriptCompForData.ComputeData();
                        }

                        // Rebuild definition graph network to check for errors
                        DefinitionGraphNetwork updatedGraphNetwork = null;
                        // Rebuilt around the target component only. A failed build leaves the
                        // network null, which the branch below treats as success.
                        await Task.Run(() =>
                        {
                            try
                            {
                                var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                                updatedGraphNetwork = builder.Build(userPrompt: "",
                                                                  selectedObjects: scriptSelectedObjects);
                            }
                            catch
                            {
                                updatedGraphNetwork = null;
                            }
                        });

                        // Check for errors on the script node
                        var updatedScriptNode = updatedGraphNetwork?.Nodes?.Values
                            .FirstOrDefault(n => n.ComponentId == scriptComponent.InstanceGuid);

                        // updatedScriptNode is null when the build failed or the component has no
                        // node. The loop then assumes success because there is nothing to check.
                        if (updatedScriptNode != null)
                        {
                            if (updatedScriptNode.ErrorMessages != null && updatedScriptNode.ErrorMessages.Any())
                            {
                                // Errors detected - prepare for re-iteration
                                previousCode = scriptCode;
                                // Errors are joined one per line and sent with the next request,
                                // together with the code that produced them.
                                previousErrors = string.Join("\n", updatedScriptNode.ErrorMessages);

                                // Update schema for next iteration
                                var updatedSchema = GraphNetworkSchemaExtractor.ExtractScriptSchema(updatedGraphNetwork);

                                // The next request's schema comes from the rebuilt network, so it
                                // reflects the component's current parameters and error state.
                                schemaJson = GraphNetworkSchemaExtractor.ToJson(updatedSchema);

                                // Log schema with node information
                                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                                {
                                    // The error count includes components flagged by either a
                                    // non-empty ErrorMessages list or HasErrors.
                                    DevelopmentLogger.LogInfo("ScriptCommand", $"IterationSchema_{iteration}",
                                        $"Updated minimal schema for iteration {iteration} (error fixing):\n" +
                                        $"  Components with errors: {updatedSchema.Components?.Count(c => c.ErrorMessages?.Any() == true || c.HasErrors) ?? 0}\n" +
                                        $"  Schema size: {schemaJson.Length} chars\n" +
                                        $"  Schema JSON: {schemaJson}");
                                }

                                iterationNotes.AppendLine($"⚠️ Errors detected: {previousErrors}");

                                // Show error detection in chat output
                                if (Context.ChatOutput != null)
                                {
                                    // Extract concise error summary for chat output
                                    var errorSummary = previousErrors.Length > 150
                                        ? previousErrors.Substring(0, 150) + "..."
                                        : previousErrors;

                                    // The chat shows at most 150 characters of the errors plus
                                    // "..."; for example, 400 characters of errors become a
                                    // 153-character summary. The panel notes keep the full text.
                                    Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                                        ChatWindow.MessageRole.Assistant,
                                        $"Attempt {iteration}: Errors detected — {errorSummary}"));
                                }

                                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                                {
                                    DevelopmentLogger.LogInfo("ScriptCommand", "IterationLoop",
                                        $"[ChatUI] Showed error detection for iteration {iteration} in chat. Errors: {previousErrors}");
                                }

                                // On the last iteration the notes get debugging suggestions
                                // instead of a retry notice, and the loop then ends with success
                                // still false.
                                if (iteration < MAX_SCRIPT_ITERATIONS)
                                {
                                    iterationNotes.AppendLine($"🔄 Attempting to fix errors...");
                                }
                                else
                                {
                                    iterationNotes.AppendLine($"Reached maximum iterations. Some errors may remain.");
                                    iterationNotes.AppendLine($"\n Debugging suggestions:");
                                    iterationNotes.AppendLine($"• Check input data types match expected types");
                                    iterationNotes.AppendLine($"• Verify all required imports are included");
                                    iterationNotes.AppendLine($"• Ensure proper null/empty handling");
                                }
                            }
                            else
                            {
                                // Success!
                                success = true;
                                // Set only here and in the no-node branch. It chooses the final
                                // message and is passed to OnCommandComplete in the finally block.
                                iterationNotes.AppendLine($"Code executed successfully!");

                                // Show success message in chat output
                                if (iteration > 1 && Context.ChatOutput != null)
                                {
                                    Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(ChatWindow.MessageRole.System, $"Attempt {iteration}: Errors resolved successfully."));
                                }

                                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                                {
                                    DevelopmentLogger.LogInfo("ScriptCommand", "IterationLoop",
                                        $"[ChatUI] Script succeeded on iteration {iteration}");
                                }

                                break;
                            }
                        }
                        else
                        {
                            // Can't check node errors, assume success
                            success = true;
                            break;
                        }
                    }

                    // Save final graph network state if logging enabled
                    if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                    {
                        try
                        {
                            // Saves the graph network built at the start of the run, not the
                            // rebuilt ones. Any failure is ignored because this output exists only
                            // for development logging.
                            GraphNetwork.Persistence.GraphNetworkPersistence.SaveGraphNetwork(graphNetwork, null);
                        }
                        catch { }
                    }

                    // Show final results in panel
                    var finalStatus = iterationNotes.ToString();

                    // Details are appended only on success. The component line appears only when
                    // the target had a node in the first network.
                    if (success)
                    {
                        finalStatus += "\n\n Script Details:\n";
                        finalStatus += $"• Language: {scriptLanguage}\n";
                        if (scriptNode != null)
                            finalStatus += $"• Component: {scriptNode.NickName}\n";
                        finalStatus += $"• User Request: {arguments}";
                    }

                    // Add completion message as separate chat UI message (not in panel)
                    if (Context.ChatOutput != null)
                    {
                        // With a chat window only this one-line summary is shown; the finalStatus
                        // text built above is not displayed.
                        var completionMessage = success ? "Script generated and executed successfully." : "Script generation complete. Check the component for any remaining errors.";
                        Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                            ChatWindow.MessageRole.Assistant,
                            completionMessage,
                            ChatWindow.ChatMode.Script));
                    }
                    else
                    {
                        // Only show panel completion message when no chat output (slash commands)
                        panel = CommandUtilities.UpdatePanelMessage(panel, canvas, finalStatus,
                            "Script Generation Complete", Context.CurrentCommand, originalLocation);
                    }

                    // Update solution display
                    document.NewSolution(true);
                }
                catch (Exception ex)
                {
                    // Catches everything above, including wrapped graph-build failures, JSON
                    // unboxing errors and exceptions from the backend client.
                    var errorMessage = $"❌ Error in script command:\n{ex.Message}";

                    // Update panel if it exists, otherwise create a new one
                    if (panel != null)
                    {
                        // An existing progress panel is reused; if the failure came before it was
                        // created, a new error panel is made instead.
                        panel = CommandUtilities.UpdatePanelMessage(panel, canvas, errorMessage,
                            "Error", Context.CurrentCommand, chatLocation);
                    }
                    else
                    {
                        // Create a panel to show the error if none exists
                        CommandUtilities.CreatePanelWithMessage(canvas, errorMessage,
                            "Error", chatLocation, Context.CurrentCommand);
                    }

                    // The same error text also goes to the chat when a window exists, alongside
                    // the panel.
                    Context.ChatOutput?.AddMessage(new ChatWindow.ChatMessage(ChatWindow.MessageRole.System, errorMessage));
                    LogCommandEnd("failed");
                }
            }
            finally
            {
                // Always reset chat input state when command completes (crucial for context reset)
                if (Context.ChatOutput != null)
                {
                    // Wrapped so an exception while resetting the chat window cannot replace an
                    // earlier exception or skip the selection restore that follows.
                    try
                    {
                        // Hide loading indicator
                        Context.ChatOutput.HideLoading();

                        // Reset chat input state
                        Context.ChatOutput.OnCommandComplete(success);
                    }
                    catch (Exception ex)
                    {
                        DevelopmentLogger.LogWarning("ScriptCommand", "FinalCleanup",
                            $"Failed to reset chat input state: {ex.Message}");
                    }
                }

                // Restores the selection stored at the start on every exit path, including the
                // early returns.
                RestoreSelection(document);
                LogCommandEnd("completed");
            }
        }

        /// <summary>
        /// Resume script execution after a clarification pause.
        /// Sends answers back to backend, receives generated plan, then executes the full script flow.
        /// </summary>
        private async Task ResumeAfterClarificationAsync(
            GH_Canvas canvas,
            GH_Document document,
            string arguments,
            EditPausedState pausedState,
            System.Collections.Generic.Dictionary<string, ClarificationAnswer> answers,
            bool skipped,
            string additionalSchemaInformation,
            Grasshopper.Kernel.Special.GH_Panel panel,
            System.Drawing.PointF? originalLocation,
            BackendResponse precomputedResponse = null)
        {
            // Works on a local copy of the panel reference. It is reached either from chat
            // callbacks with answers or from the extraction handler with a precomputed response.
            // It never rethrows: errors go to the panel and to OnCommandComplete(false).
            Grasshopper.Kernel.Special.GH_Panel localPanel = panel;

            try
            {
                localPanel = CommandUtilities.UpdatePanelMessage(localPanel, canvas,
                    "Resuming script planning...", "Script Code Generation", Context.CurrentCommand, originalLocation);

                // Send resume request (answers or skipped) — reuse pre-computed response if available
                BackendResponse response;
                // The extraction handler has already sent its resume request, so its response is
                // reused here instead of a second call with empty answers.
                if (precomputedResponse != null)
                {
                    response = precomputedResponse;
                }
                else
                {
                    using (var backendClient = Context.GetBackendClient())
                    {
                        // additionalSchemaInformation is passed through unchanged; every call site
                        // in this file passes null.
                        response = await backendClient.ResumeScriptOrchestrateAsync(pausedState, answers, skipped, additionalSchemaInformation);
                    }
                }

                // Handle another pause (right-click extraction or nested clarification)
                if (response.IsPaused && response.PausedState != null)
                {
                    // A further pause is handled like the first. Extraction goes back through the
                    // handler; clarification shows new questions whose callbacks resume with the
                    // new paused state. Clarification rounds can therefore repeat with no limit
                    // set in this method.
                    var pauseType = response.PausedState.PauseType ?? "clarification";
                    if (pauseType == "extract_right_click_schemas")
                    {
                        DevelopmentLogger.LogInfo("ScriptCommand", "ResumeAfterClarificationAsync",
                            $"Right-click extraction pause after resume: {response.PausedState.RequestedComponentGuids?.Count ?? 0} guids, roundtrip {response.PausedState.RoundtripCount}");
                        await HandleScriptRightClickExtractionPauseAsync(
                            canvas, document, arguments, response.PausedState, localPanel, originalLocation);
                        return;
                    }

                    DevelopmentLogger.LogWarning("ScriptCommand", "ResumeAfterClarificationAsync",
                        "Nested clarification on script orchestrate resume");

                    var nestedPausedState = response.PausedState;

                    // Without a chat window a nested clarification returns with no further
                    // message.
                    if (Context.ChatOutput != null)
                    {
                        Context.ChatOutput.ShowClarificationQuestions(
                            nestedPausedState.Questions,
                            nestedPausedState.Context,
                            ans => _ = ResumeAfterClarificationAsync(
                                canvas, document, arguments, nestedPausedState, ans, false, null, localPanel, originalLocation),
                            () => _ = ResumeAfterClarificationAsync(
                                canvas, document, arguments, nestedPausedState, new Dictionary<string, ClarificationAnswer>(), true, null, localPanel, originalLocation),
                            document
                        );
                    }
                    return;
                }

                // This method has no finally block, so each early exit calls OnCommandComplete
                // itself.
                if (!response.Success)
                {
                    localPanel = CommandUtilities.UpdatePanelMessage(localPanel, canvas,
                        $"❌ Resume failed: {response.ErrorMessage}",
                        "Script Planning Failed", Context.CurrentCommand, originalLocation);
                    if (Context.ChatOutput != null) Context.ChatOutput.OnCommandComplete(false);
                    return;
                }

                // Display plan from backend if present (agentic answer)
                if (!string.IsNullOrEmpty(response.Plan) && Context.ChatOutput != null)
                {
                    // Shown before edits, as in the first pass.
                    Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                        ChatWindow.MessageRole.Assistant, response.Plan, ChatWindow.ChatMode.Script));
                }

                // Extract definition fields (same as original flow)
                bool requiresDefinitionEdit = response.AdditionalData?.ContainsKey("requiresDefinitionEdit") == true
                    && (bool)response.AdditionalData["requiresDefinitionEdit"];
                // Same keys and defaults as the first pass. Missing plan, clarification context
                // and target id stay null; the language defaults to "python".
                string scriptPlan = response.AdditionalData?.ContainsKey("scriptPlan") == true
                    ? response.AdditionalData["scriptPlan"]?.ToString() : null;
                string clarificationContext = response.AdditionalData?.ContainsKey("clarificationContext") == true
                    ? response.AdditionalData["clarificationContext"]?.ToString() : null;
                string scriptLanguage = response.AdditionalData?.ContainsKey("language") == true
                    ? response.AdditionalData["language"]?.ToString() : "python";

                string targetScriptComponentId = response.AdditionalData?.ContainsKey("targetScriptComponentId") == true
                    ? response.AdditionalData["targetScriptComponentId"]?.ToString() : null;

                // Apply definition operations
                // Only brand-new script components are created for CreateNew; otherwise the matched/selected
                // script component is edited in place.
                var intentKind = response.AdditionalData?.ContainsKey("intentKind") == true
                    ? response.AdditionalData["intentKind"]?.ToString() : "CreateNew";
                // A missing intentKind again means CreateNew; any other value, including null,
                // edits in place.
                var isCreateNew = string.Equals(intentKind, "CreateNew", StringComparison.OrdinalIgnoreCase);
                DefinitionEditResponse definitionEditResponse = null;
                if (requiresDefinitionEdit && !string.IsNullOrWhiteSpace(response.Response))
                {
                    localPanel = CommandUtilities.UpdatePanelMessage(localPanel, canvas,
                        "Setting up components and connections...", "Script Code Generation",
                        Context.CurrentCommand, originalLocation);

                    try
                    {
                        var definitionEditRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<DefinitionEditRequest>(response.Response);
                        if (definitionEditRequest?.Operations != null && definitionEditRequest.Operations.Count > 0)
                        {
                            var editor = new Tools.DefinitionEditor.DefinitionEditor();
                            // Uses the same waits and forced solution as the first pass. The
                            // response is kept for the created-guid search below.
                            definitionEditResponse = editor.Execute(definitionEditRequest, document);

                            await Task.Delay(500);
                            document.NewSolution(true);
                            await Task.Delay(300);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures go to the immediate error log in development mode and are
                        // otherwise ignored.
                        if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                            DevelopmentLogger.LogImmediateError("ScriptCommand", "ResumeAfterClarification",
                                $"Failed to apply definition operations on resume: {ex.GetType().Name}: {ex.Message}");
                    }
                }

                // Identify target script component
                var allObjectsAfterEdit = DocumentMapper.GetAllObjects(document);
                // Here the allowed targets are only the objects selected now, after the edits,
                // with empty guids removed; graph-network nodes are not added. A backend target id
                // naming an unselected script is therefore ignored in this path.
                var selectedObjectsAfterEdit = DocumentMapper.GetSelectedObjects(document);
                var allowedEditTargets = new HashSet<Guid>(selectedObjectsAfterEdit
                    .Select(ComponentMapper.GetInstanceGuid)
                    .Where(g => g != Guid.Empty));

                IGH_DocumentObject scriptComponent = null;

                // Only substitute brand-new script components for CreateNew; otherwise the
                // targeted or selected script component is edited in place.
                if (isCreateNew)
                {
                    // Same search as the first pass: the last successful script-add result with a
                    // parseable guid. Null Results gives null and no match gives Guid.Empty.
                    Guid? createdScriptGuid = definitionEditResponse?.Results?
                        .Where(r => r.Success &&
                            (string.Equals(r.Type, "addCSharpScript", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(r.Type, "addPython3Script", StringComparison.OrdinalIgnoreCase)) &&
                            !string.IsNullOrEmpty(r.CreatedInstanceGuid) &&
                            Guid.TryParse(r.CreatedInstanceGuid, out _))
                        .Select(r => Guid.Parse(r.CreatedInstanceGuid))
                        .LastOrDefault();

                    if (createdScriptGuid.HasValue && createdScriptGuid.Value != Guid.Empty)
                    {
                        scriptComponent = allObjectsAfterEdit.FirstOrDefault(obj =>
                            ComponentMapper.GetInstanceGuid(obj) == createdScriptGuid.Value);
                    }

                    if (scriptComponent == null)
                    {
                        localPanel = CommandUtilities.UpdatePanelMessage(localPanel, canvas,
                            "❌ No script component was created. Please retry with a clearer request.",
                            "Script Command", Context.CurrentCommand, originalLocation);
                        if (Context.ChatOutput != null) Context.ChatOutput.OnCommandComplete(false);
                        return;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(targetScriptComponentId)
                        && Guid.TryParse(targetScriptComponentId, out var targetGuid)
                        && allowedEditTargets.Contains(targetGuid))
                    {
                        scriptComponent = allObjectsAfterEdit.FirstOrDefault(obj =>
                            ComponentMapper.GetInstanceGuid(obj) == targetGuid);
                    }

                    if (scriptComponent == null)
                    {
                        // The fallback reads the current selection, which the user may have
                        // changed while answering questions.
                        scriptComponent = selectedObjectsAfterEdit
                            .LastOrDefault(obj => ScriptMapper.IsScriptComponent(obj));
                    }
                    if (scriptComponent == null)
                    {
                        localPanel = CommandUtilities.UpdatePanelMessage(localPanel, canvas,
                            "❌ Could not identify the target script component. Select the script you want to edit and try again.",
                            "Script Command", Context.CurrentCommand, originalLocation);
                        if (Context.ChatOutput != null) Context.ChatOutput.OnCommandComplete(false);
                        return;
                    }
                }

                // Reclassify language from the actual component—orchestrate may have guessed wrong
                var resolvedScriptLanguage = ScriptMapper.GetScriptLanguage(scriptComponent);
                // Same rule as the first pass: the component's own language wins unless it is
                // empty or "Unknown".
                if (!string.IsNullOrEmpty(resolvedScriptLanguage) &&
                    !resolvedScriptLanguage.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    scriptLanguage = resolvedScriptLanguage;
                }

                var scriptSelectedObjects = new List<IGH_DocumentObject> { scriptComponent };

                // Rebuild graph network for schema extraction
                DefinitionGraphNetwork scriptGraphNetwork = null;
                // There is no wider network to fall back on here; ExtractScriptSchema receives
                // whatever this build produced.
                await Task.Run(() =>
                {
                    try
                    {
                        var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                        scriptGraphNetwork = builder.Build(userPrompt: "",
                                                          selectedObjects: scriptSelectedObjects);
                    }
                    catch { }
                });

                var scriptSchema = GraphNetworkSchemaExtractor.ExtractScriptSchema(scriptGraphNetwork);
                var schemaJson = GraphNetworkSchemaExtractor.ToJson(scriptSchema);

                // Generate script code (uses SendScriptCommandAsync, not orchestrate)
                if (Context.ChatOutput != null)
                {
                    if (requiresDefinitionEdit)
                        Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(ChatWindow.MessageRole.System, "Components and connections set up. Generating script code..."));
                    else
                        Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(ChatWindow.MessageRole.System, "Generating script code..."));
                }
                // Called after the chat messages above, as in the first pass.
                Context.ChatOutput?.ShowLoading();
                localPanel = CommandUtilities.UpdatePanelMessage(localPanel, canvas,
                    "Generating script code...", "Script Code Generation", Context.CurrentCommand, originalLocation);

                // previousCode and previousErrors start null so the first request is a fresh
                // generation.
                string previousCode = null;
                string previousErrors = null;
                // These notes are not shown during the loop. They appear in the final panel update
                // when there is no chat window and are searched for the success text.
                var iterationNotes = new System.Text.StringBuilder();

                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    DevelopmentLogger.LogInfo("ScriptCommand", "IterationLoop",
                        $"Starting iterative script generation (resume flow), max iterations: {MAX_SCRIPT_ITERATIONS}");
                }

                // Same generate-inject-check cycle as ExecuteAsync with fewer branches.
                // Authentication and rate-limit flags are not inspected separately, and
                // conversation ids from these responses are not stored in the context.
                for (int iteration = 1; iteration <= MAX_SCRIPT_ITERATIONS; iteration++)
                {
                    // Each retry adds a new chat message rather than editing one in place.
                    if (iteration > 1 && Context.ChatOutput != null)
                    {
                        Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                            ChatWindow.MessageRole.System, $"Fixing errors (attempt {iteration}/{MAX_SCRIPT_ITERATIONS})..."));
                    }
                    Context.ChatOutput?.ShowLoading();

                    BackendResponse scriptResponse;
                    using (var backendClient = Context.GetBackendClient())
                    {
                        scriptResponse = await backendClient.SendScriptCommandAsync(
                            arguments, scriptLanguage, schemaJson,
                            iteration, MAX_SCRIPT_ITERATIONS, previousCode, previousErrors,
                            skipGuardian: Context.SkipGuardian, useAgenticMode: USE_AGENTIC_MODE,
                            conversationId: Context.ConversationId,
                            scriptPlan: iteration == 1 ? scriptPlan : null,
                            clarificationContext: iteration == 1 ? clarificationContext : null);
                    }

                    // Any unsuccessful response ends the loop.
                    if (!scriptResponse.Success)
                    {
                        iterationNotes.AppendLine($"❌ Iteration {iteration}: {scriptResponse.ErrorMessage}");
                        Context.ChatOutput?.AddMessage(new ChatWindow.ChatMessage(
                            ChatWindow.MessageRole.System, $"Attempt {iteration}: Failed to generate code."));
                        if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                        {
                            DevelopmentLogger.LogInfo("ScriptCommand", "IterationLoop",
                                $"[ChatUI] Showed API failure for iteration {iteration} in chat (resume)");
                        }
                        break;
                    }

                    // Code wins over Content. Whitespace-only in both fields ends the loop below.
                    var code = !string.IsNullOrWhiteSpace(scriptResponse.Code) ? scriptResponse.Code : scriptResponse.Content;
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        iterationNotes.AppendLine($"❌ Iteration {iteration}: No code generated");
                        break;
                    }

                    // Trimmed and cleaned the same way as the first pass before injection.
                    code = ScriptUtilities.CleanGeneratedCode(code.Trim());
                    iterationNotes.AppendLine($"✅ Attempt {iteration}: {scriptResponse.Message ?? "Code generated"}");

                    // Inject code into script component
                    bool injected = false;
                    // Parameter modifications are applied and the component is expired, collected
                    // and computed whether or not injection succeeded. A false injection ends the
                    // loop only after that.
                    if (scriptComponent is IGH_Component comp)
                    {
                        if (canvas.InvokeRequired)
                        {
                            await Task.Run(() =>
                                canvas.Invoke((Action)(() =>
                                {
                                    injected = ScriptMapper.InjectScriptContent(comp, code);
                                })));
                        }
                        else
                        {
                            injected = ScriptMapper.InjectScriptContent(comp, code);
                        }

                        // Apply parameter modifications from the coding agent response.
                        // The coding agent may request that the final script component be
                        // configured differently from the planner's guessed defaults.
                        if (scriptResponse.ParameterModifications != null && scriptResponse.ParameterModifications.Any())
                        {
                            if (canvas.InvokeRequired)
                                canvas.Invoke((Action)(() => ApplyParameterModifications(comp, scriptResponse.ParameterModifications)));
                            else
                                ApplyParameterModifications(comp, scriptResponse.ParameterModifications);
                        }

                        // Same 500 ms wait between triggering the solution and collecting data as
                        // the first pass.
                        comp.ExpireSolution(true);
                        await Task.Delay(500);
                        comp.CollectData();
                        comp.ComputeData();
                    }

                    // A target that is not an IGH_Component leaves injected false and also ends
                    // the loop here.
                    if (!injected) break;

                    // Schema-based error detection: rebuild graph network and check this component for errors
                    DefinitionGraphNetwork updatedNetwork = null;
                    // A build failure yields null. The check below treats a null network or a
                    // missing node as having no errors.
                    await Task.Run(() =>
                    {
                        try
                        {
                            var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                            updatedNetwork = builder.Build(userPrompt: "",
                                                          selectedObjects: scriptSelectedObjects);
                        }
                        catch { updatedNetwork = null; }
                    });

                    var updatedNode = updatedNetwork?.Nodes?.Values
                        .FirstOrDefault(n => n.ComponentId == scriptComponent.InstanceGuid);

                    // The null-conditional chain makes a missing node, a null error list or an
                    // empty list all take the success branch.
                    if (updatedNode?.ErrorMessages?.Any() == true)
                    {
                        // Errors detected — rebuild the schema from the updated network and continue.
                        previousCode = code;
                        // Same hand-over as the first pass: the failing code and its errors, one
                        // per line, go into the next request with a schema from the rebuilt
                        // network.
                        previousErrors = string.Join("\n", updatedNode.ErrorMessages);
                        var errorSchema = GraphNetworkSchemaExtractor.ExtractScriptSchema(updatedNetwork);
                        schemaJson = GraphNetworkSchemaExtractor.ToJson(errorSchema);
                        iterationNotes.AppendLine($"⚠️ Errors: {previousErrors}");
                        if (Context.ChatOutput != null)
                        {
                            // Same 150-character truncation for the chat summary.
                            var errorSummary = previousErrors.Length > 150
                                ? previousErrors.Substring(0, 150) + "..."
                                : previousErrors;
                            Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                                ChatWindow.MessageRole.Assistant,
                                $"Attempt {iteration}: Errors detected — {errorSummary}"));
                        }
                        if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                        {
                            DevelopmentLogger.LogInfo("ScriptCommand", "IterationLoop",
                                $"[ChatUI] Showed error detection for iteration {iteration} in chat (resume). Errors: {previousErrors}");
                        }
                        // No debugging suggestions are added on the last attempt in this path.
                        if (iteration < MAX_SCRIPT_ITERATIONS)
                            iterationNotes.AppendLine("🔄 Fixing errors...");
                    }
                    else
                    {
                        iterationNotes.AppendLine("Code executed successfully!");
                        if (iteration > 1 && Context.ChatOutput != null)
                        {
                            Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                                ChatWindow.MessageRole.System, $"Attempt {iteration}: Errors resolved successfully."));
                        }
                        if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                        {
                            DevelopmentLogger.LogInfo("ScriptCommand", "IterationLoop",
                                $"[ChatUI] Script succeeded on iteration {iteration} (resume)");
                        }
                        break;
                    }
                }

                // Show final result
                if (Context.ChatOutput != null)
                {
                    // The final message is chosen by searching the notes for "successfully", which
                    // the success branch adds as "Code executed successfully!". The notes also
                    // contain the backend's per-attempt messages.
                    var messageText = iterationNotes.ToString().Contains("successfully")
                        ? "Script generated and executed successfully."
                        : "Script generation complete. Check the component for any remaining errors.";
                    Context.ChatOutput.AddMessage(new ChatWindow.ChatMessage(
                        ChatWindow.MessageRole.Assistant, messageText, ChatWindow.ChatMode.Script));
                }
                else
                {
                    localPanel = CommandUtilities.UpdatePanelMessage(localPanel, canvas,
                        iterationNotes.ToString(), "Script Generation Complete", Context.CurrentCommand, originalLocation);
                }

                // Forces a final solution so the document recomputes with the last injected code.
                document.NewSolution(true);

                if (Context.ChatOutput != null)
                    Context.ChatOutput.OnCommandComplete(true);
            }
            catch (Exception ex)
            {
                // The returned panel is discarded because nothing follows in this method.
                CommandUtilities.UpdatePanelMessage(localPanel, canvas,
                    $"❌ Error resuming script: {ex.Message}", "Error", Context.CurrentCommand, originalLocation);
                if (Context.ChatOutput != null) Context.ChatOutput.OnCommandComplete(false);
            }
        }

        /// <summary>
        /// Handles the backend's request mid-script-orchestrate to inspect right-click properties of
        /// the requested components, then resumes through ResumeAfterClarificationAsync.
        /// </summary>
        private async Task HandleScriptRightClickExtractionPauseAsync(
            GH_Canvas canvas,
            GH_Document document,
            string arguments,
            EditPausedState pausedState,
            Grasshopper.Kernel.Special.GH_Panel panel,
            System.Drawing.PointF? originalLocation)
        {
            // Sends the current right-click properties of the requested components back to the
            // orchestrate step, then hands the next response to ResumeAfterClarificationAsync. A
            // null paused state gives an empty request list and a roundtrip count of 0.
            try
            {
                // Entries may be guids or names; both are passed unchanged to the schema lookup.
                var requestedGuidsOrNames = pausedState?.RequestedComponentGuids
                    ?? new List<string>();

                DevelopmentLogger.LogInfo("ScriptCommand", "HandleScriptRightClickExtractionPauseAsync",
                    $"Detected right-click extraction pause: {requestedGuidsOrNames.Count} guids requested, roundtrip {pausedState?.RoundtripCount ?? 0}");

                var requestedSchemas = ExtractRightClickSchemas(requestedGuidsOrNames);
                // A schema counts as extracted when its JSON is non-empty. Failures stay in the
                // dictionary as null so every distinct requested key reaches the backend. Example:
                // three distinct entries, one not found, give okCount 2 and failedCount 1.
                int okCount = requestedSchemas.Count(kv => !string.IsNullOrEmpty(kv.Value));
                int failedCount = requestedSchemas.Count - okCount;
                DevelopmentLogger.LogInfo("ScriptCommand", "HandleScriptRightClickExtractionPauseAsync",
                    $"Extracted {okCount}/{requestedSchemas.Count} schemas; {failedCount} failures (sent as null to backend).");

                BackendResponse response;
                using (var backendClient = Context.GetBackendClient())
                {
                    // Carries the paused state and the dictionary of serialized schemas keyed by
                    // the requested strings.
                    response = await backendClient.ResumeScriptOrchestrateWithPropertiesAsync(
                        pausedState, requestedSchemas);
                }

                // The roundtrip number is the incoming RoundtripCount plus one. A first pause with
                // count 0 is roundtrip 1, so one more extraction pause is let through. If that
                // pause arrives with count 1, it is roundtrip 2, and a further extraction request
                // is refused below.
                DevelopmentLogger.LogInfo("ScriptCommand", "HandleScriptRightClickExtractionPauseAsync",
                    $"Right-click roundtrip {(pausedState?.RoundtripCount ?? 0) + 1} returned: paused={response.IsPaused}, success={response.Success}");

                // Extraction roundtrips are capped at 2
                if ((pausedState?.RoundtripCount ?? 0) + 1 >= 2 &&
                    response.IsPaused && response.PausedState?.PauseType == "extract_right_click_schemas")
                {
                    // The refusal ends the flow with a panel message and OnCommandComplete(false);
                    // the paused response is not resumed.
                    DevelopmentLogger.LogWarning("ScriptCommand", "HandleScriptRightClickExtractionPauseAsync",
                        "Backend signalled another extraction roundtrip past the cap of 2; aborting.");
                    panel = CommandUtilities.UpdatePanelMessage(panel, canvas,
                        "Internal error during right-click property extraction.",
                        "Error", Context.CurrentCommand, originalLocation);
                    Context.ChatOutput?.OnCommandComplete(false);
                    return;
                }

                // pausedState and the empty answers are not used for any request because
                // precomputedResponse is set. ResumeAfterClarificationAsync takes the response
                // from there, including any further pause.
                await ResumeAfterClarificationAsync(
                    canvas, document, arguments,
                    pausedState, new Dictionary<string, ClarificationAnswer>(),
                    skipped: true, additionalSchemaInformation: null,
                    panel, originalLocation,
                    precomputedResponse: response);
            }
            catch (Exception ex)
            {
                // Logged whether or not development logging is on, then reported in the panel and
                // through OnCommandComplete(false).
                DevelopmentLogger.LogError("ScriptCommand", ex, "Failed during right-click extraction roundtrip");
                CommandUtilities.UpdatePanelMessage(panel, canvas,
                    $"Error during right-click extraction:\n{ex.Message}",
                    "Error", Context.CurrentCommand, originalLocation);
                Context.ChatOutput?.OnCommandComplete(false);
            }
        }

        /// <summary>
        /// Looks up the right-click schema for each requested guid or name and serializes it.
        /// Entries that cannot be resolved map to null.
        /// </summary>
        private Dictionary<string, string> ExtractRightClickSchemas(IList<string> guidsOrNames)
        {
            // Keys are the distinct non-blank requested strings. Values are JSON for found schemas
            // and null otherwise; a null list gives an empty dictionary.
            var result = new Dictionary<string, string>();
            if (guidsOrNames == null) return result;

            foreach (var requested in guidsOrNames)
            {
                if (string.IsNullOrWhiteSpace(requested)) continue;
                // Duplicates are looked up once, and the first result is kept.
                if (result.ContainsKey(requested)) continue;

                try
                {
                    var lookup = Tools.RightClickSchemaTool.RightClickSchemaTool.GetSchema(requested);
                    // A schema is accepted only when the lookup found it, it is non-null and its
                    // Error is empty. A schema that carries an error maps to null rather than
                    // being sent.
                    if (lookup != null && lookup.Found && lookup.Schema != null && string.IsNullOrEmpty(lookup.Schema.Error))
                    {
                        result[requested] = Newtonsoft.Json.JsonConvert.SerializeObject(lookup.Schema);
                    }
                    else
                    {
                        result[requested] = null;
                    }
                }
                catch (Exception ex)
                {
                    // A throwing lookup is logged and mapped to null, so one bad entry does not
                    // stop the others.
                    DevelopmentLogger.LogError("ScriptCommand", ex, $"RightClickSchemaTool.GetSchema threw for '{requested}'");
                    result[requested] = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Apply parameter modifications that the coding agent requested for the final script component.
        /// This handles cases where the planner added a generic input but the coding agent determines it should be a list instead.
        /// </summary>
        /// <param name="component">The script component to modify.</param>
        /// <param name="modifications">List of modifications to apply.</param>
        private void ApplyParameterModifications(IGH_Component component, List<ParameterModificationData> modifications)
        {
            // Process removals first (highest index first to avoid shifting issues)
            var removals = modifications
                .Where(m => string.Equals(m.Action, "remove", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => m.Index ?? int.MaxValue)
                .ToList();

            // Removals run first so later index-based additions land on the reduced list.
            // Descending order keeps earlier indices valid: removing inputs 1 and 3 removes 3
            // first, so 1 still names the original parameter. Entries without an index sort as
            // int.MaxValue and are removed by name before any indexed removal.
            foreach (var mod in removals)
            {
                // Any ParameterKind other than "input" (case-insensitive), including null, is
                // treated as output.
                var paramSide = string.Equals(mod.ParameterKind, "input", StringComparison.OrdinalIgnoreCase)
                    ? GH_ParameterSide.Input
                    : GH_ParameterSide.Output;

                bool removed;
                // An index takes precedence over the name; the boolean result is only logged.
                if (mod.Index.HasValue)
                    removed = ScriptMapper.RemoveScriptParameter(component, paramSide, mod.Index.Value);
                else
                    removed = ScriptMapper.RemoveScriptParameter(component, paramSide, mod.Name);

                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                    DevelopmentLogger.LogDebug("ScriptCommand", "ApplyParameterModifications",
                        $"RemoveScriptParameter('{mod.Name}', {mod.ParameterKind}, index={mod.Index}) = {removed}");
            }

            // Process additions second (sorted by index ascending so insertion order is correct)
            var additions = modifications
                .Where(m => string.Equals(m.Action, "add", StringComparison.OrdinalIgnoreCase))
                .OrderBy(m => m.Index ?? int.MaxValue)
                .ToList();

            // Additions run in ascending index order, so each insertion index refers to the list
            // as it stands after earlier insertions. Entries without an index sort last as
            // int.MaxValue. Example: adds at 0 and 2 insert at 0 first, then at 2 of the shifted
            // list.
            foreach (var mod in additions)
            {
                var paramSide = string.Equals(mod.ParameterKind, "input", StringComparison.OrdinalIgnoreCase)
                    ? GH_ParameterSide.Input
                    : GH_ParameterSide.Output;

                // A blank Access leaves access null and it is passed on as null. Any other value
                // except "list" or "tree" becomes item.
                GH_ParamAccess? access = null;
                if (!string.IsNullOrWhiteSpace(mod.Access))
                {
                    access = mod.Access.ToLowerInvariant() switch
                    {
                        "list" => GH_ParamAccess.list,
                        "tree" => GH_ParamAccess.tree,
                        _ => GH_ParamAccess.item,
                    };
                }

                // The index is passed as given, including null. A null result is logged as failed
                // and the remaining additions continue.
                var added = ScriptMapper.AddScriptParameter(
                    component, paramSide, mod.Name, mod.TypeHint, access, mod.Index);

                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                    DevelopmentLogger.LogDebug("ScriptCommand", "ApplyParameterModifications",
                        $"AddScriptParameter('{mod.Name}', {mod.ParameterKind}, typeHint={mod.TypeHint}, access={mod.Access}, index={mod.Index}) = {(added != null ? "success" : "failed")}");
            }

            // Process configure/retype last (defaults to configure when action is empty for backward compat)
            var configures = modifications
                .Where(m => string.IsNullOrEmpty(m.Action) || string.Equals(m.Action, "configure", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Entries whose Action is not remove, add, configure or empty are ignored. With
            // nothing to configure, the parameter lists are not read at all.
            if (configures.Count == 0) return;

            // Read after removals and additions, so the lookups see the final parameter layout.
            var inputs = ComponentMapper.GetInputParameters(component);
            var outputs = ComponentMapper.GetOutputParameters(component);
            // Nickname lookups ignore case, so "Pts" and "pts" match the same parameter.
            var inputsByNickName = inputs.ToDictionary(p => p.NickName, StringComparer.OrdinalIgnoreCase);
            var outputsByNickName = outputs.ToDictionary(p => p.NickName, StringComparer.OrdinalIgnoreCase);

            foreach (var mod in configures)
            {
                bool isInput = string.Equals(mod.ParameterKind, "input", StringComparison.OrdinalIgnoreCase);
                var byNick = isInput ? inputsByNickName : outputsByNickName;

                // Match by nickname first, fall back to Name
                if (!byNick.TryGetValue(mod.Name, out var paramToConfigure))
                {
                    // The fallback matches the full Name, ignoring case; the first match wins.
                    var allParams = isInput ? inputs : outputs;
                    paramToConfigure = allParams.FirstOrDefault(p =>
                        string.Equals(p.Name, mod.Name, StringComparison.OrdinalIgnoreCase));
                }

                // An unmatched name is skipped and logged only in development mode; the other
                // modifications still apply.
                if (paramToConfigure == null)
                {
                    if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                        DevelopmentLogger.LogDebug("ScriptCommand", "ApplyParameterModifications",
                            $"Parameter '{mod.Name}' ({mod.ParameterKind}) not found on component — skipping.");
                    continue;
                }

                // Set type hint (override)
                if (!string.IsNullOrWhiteSpace(mod.TypeHint))
                {
                    // The type hint is applied to inputs and outputs alike; its result is only
                    // logged.
                    var typeHintResult = ScriptMapper.SetParameterTypeHint(paramToConfigure, mod.TypeHint);
                    if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                        DevelopmentLogger.LogDebug("ScriptCommand", "ApplyParameterModifications",
                            $"SetParameterTypeHint('{mod.Name}', '{mod.TypeHint}') = {typeHintResult}");
                }

                // Set access level (item/list/tree)
                if (isInput && !string.IsNullOrWhiteSpace(mod.Access))
                {
                    // Access changes only for inputs; an Access value on an output configure entry
                    // is ignored. Unknown values become item, as for additions.
                    var access = mod.Access.ToLowerInvariant() switch
                    {
                        "list" => GH_ParamAccess.list,
                        "tree" => GH_ParamAccess.tree,
                        _ => GH_ParamAccess.item,
                    };
                    var accessResult = ScriptMapper.SetParameterAccess(paramToConfigure, access);
                    if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                        DevelopmentLogger.LogDebug("ScriptCommand", "ApplyParameterModifications",
                            $"SetParameterAccess('{mod.Name}', {access}) = {accessResult}");
                }
            }
        }

        /// <summary>
        /// Returns the set of guids the script command may edit during the current turn:
        /// the user's selected objects plus the nodes of the graph network.
        /// Anything outside this set is treated as an unknown id and rejected.
        /// </summary>
        private static HashSet<Guid> BuildAllowedEditTargets(
            DefinitionGraphNetwork graphNetwork,
            IList<IGH_DocumentObject> selectedObjects)
        {
            // The set is the union of the selection's instance guids and every non-null graph
            // node's InstanceGuid, with Guid.Empty excluded from both. Null arguments add nothing,
            // so two nulls give an empty set and every backend target id is rejected.
            var allowed = new HashSet<Guid>();
            if (selectedObjects != null)
            {
                foreach (var obj in selectedObjects)
                {
                    var g = ComponentMapper.GetInstanceGuid(obj);
                    if (g != Guid.Empty) allowed.Add(g);
                }
            }
            if (graphNetwork?.Nodes != null)
            {
                foreach (var kvp in graphNetwork.Nodes)
                {
                    // Node entries are read through their InstanceGuid property; the dictionary
                    // keys are not used.
                    if (kvp.Value != null && kvp.Value.InstanceGuid != Guid.Empty)
                        allowed.Add(kvp.Value.InstanceGuid);
                }
            }
            return allowed;
        }
    }
}
