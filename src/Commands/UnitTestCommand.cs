/*
 * Handles a chat command that runs developer test suites and visual demos against the active
 * Grasshopper document and shows the outcome in canvas panels. ExecuteAsync first turns the raw
 * argument string into a tuple of flags and filters via ParseArguments. It then picks exactly one
 * branch by a fixed priority order, and each branch hands the filters to a test runner or demo
 * class. Runner branches share one pattern: create a "⏳" panel, yield once, run the suite
 * synchronously, then replace the panel text with the result string. On an exception they log the
 * error and show it in the panel instead. Help requests go to ShowHelp, which picks one of several
 * static or partly generated help texts.
 */
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.Testing;
using GH_Plugin.InlineChat.Testing.Suites;
using InlineChat.Logging;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.SDK.Mappers;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;


namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// /unittest command - Run unit tests on Grasshopper definitions
    /// </summary>
    public class UnitTestCommand : ICommand
    {
        private readonly CommandContext _context;

        public UnitTestCommand(CommandContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Besides naming the command, this value is passed as the command tag on every panel this
        /// class creates or updates.
        /// </summary>
        public string CommandName => "unittest";
        /// <summary>
        /// No branch below contacts a backend; every suite runs locally against the open document
        /// or against no document at all.
        /// </summary>
        public bool RequiresBackend => false;
        /// <summary>
        /// Availability follows the development logging switch, so the command reports itself
        /// enabled only while development logging is on.
        /// </summary>
        public bool IsEnabled => DevelopmentLogger.IsDevelopmentLoggingEnabled;
        /// <summary>
        /// Reported as not modifying the definition, although the demo and scenario branches can
        /// add components to the canvas through the runner classes they call.
        /// </summary>
        public bool ModifiesDefinition => false;

        /// <summary>
        /// Dispatches one invocation: it validates the document, parses the arguments, and runs
        /// exactly the first matching branch in this order: coalesce, help, def-editor, schemas,
        /// sample, db-info, demo, demo-script, demo-organize, graph, payload, and finally the
        /// default SDK run on the current selection. Because every branch returns, a combination
        /// such as "--schemas --demo" runs only the Schemas demo and never the EditorMapper demo.
        /// </summary>
        public async Task ExecuteAsync(GH_Canvas canvas, string arguments, PointF? chatLocation = null)
        {
            // The null-conditional covers a null canvas as well as a canvas with no document; both
            // lead to the error panel, with the canvas passed through as it is.
            var document = canvas?.Document;
            if (document == null)
            {
                CommandUtilities.CreatePanelWithMessage(canvas, "❌ No active document found.", "Error", chatLocation, CommandName);
                return;
            }

            // Parse command arguments
            var (operation, sdkMapper, sdkMethod, generateMode, helpContext, testNameFilter, commandFilter, demoMode, demoScriptMode, demoOrganizeMode, coalesceMode, stepSchemaMode, stepSchemasMode, sampleMode, dbInfoMode) = ParseArguments(arguments);

            // Handle coalesce tests (no canvas work, no component selection needed)
            if (coalesceMode)
            {
                // The coalesce tests are checked before help, so "--coalesce --help" runs the
                // tests instead of showing help. They still need a document, because the document
                // check above comes first.
                await ExecuteCoalesceTests(canvas, chatLocation);
                return;
            }

            // Handle help request
            if (helpContext != null)
            {
                // Help comes before every suite branch, so "--def-editor --help" shows help
                // instead of loading fixtures. An empty helpContext means general help; only null
                // means no help was requested.
                ShowHelp(canvas, chatLocation, helpContext);
                return;
            }

            // Handle definition editor scenarios (loads .gh fixtures, no selection needed).
            // Placed before the generic `demoMode` branch because that flag is shared with
            // the visual EditorMapper demo farther below.
            if (stepSchemaMode)
            {
                // A dotted token such as "ComponentCreation.TestAddSliderAndPanel" arrives here
                // split into sdkMapper="ComponentCreation" and sdkMethod="TestAddSliderAndPanel",
                // which serve as the suite and scenario filters. A plain "ComponentCreation" sets
                // only the suite filter.
                await ExecuteDefinitionEditorScenarios(canvas, document, chatLocation, generateMode, demoMode, sdkMapper, sdkMethod);
                return;
            }

            // Handle Schemas scenarios — the schema the LLM sees per selection.
            if (stepSchemasMode)
            {
                // Uses the same filter mapping as the def-editor branch; the suite name travels in
                // sdkMapper.
                await ExecuteSchemasScenarios(canvas, document, chatLocation, generateMode, demoMode, sdkMapper, sdkMethod);
                return;
            }

            // Handle ParameterDataSampler scenarios — the JSON the sampler tool returns.
            if (sampleMode)
            {
                // Uses the same filter mapping as above; the demo and generate flags are resolved
                // inside the called method.
                await ExecuteSamplerScenarios(canvas, document, chatLocation, generateMode, demoMode, sdkMapper, sdkMethod);
                return;
            }

            // Handle ComponentsDatabase scenarios — the per-component metadata
            // the /run dbinfo selection-mode branch returns for state-file paths.
            if (dbInfoMode)
            {
                // Uses the same filter mapping as above. Because db-info is checked last of the
                // four scenario flags, it runs only when def-editor, schemas and sample are all
                // absent.
                await ExecuteDbInfoScenarios(canvas, document, chatLocation, generateMode, demoMode, sdkMapper, sdkMethod);
                return;
            }

            // Handle demo mode
            if (demoMode)
            {
                // This branch is reached only when none of the four scenario flags is set, since
                // those branches also consume demoMode.
                await ExecuteDemo(canvas, document, chatLocation);
                return;
            }

            // Handle ScriptMapper demo mode
            if (demoScriptMode)
            {
                // Unlike the EditorMapper and Organize demos, this demo receives no start
                // position.
                await ExecuteScriptMapperDemo(canvas, document, chatLocation);
                return;
            }

            // Handle Organize step demo mode
            if (demoOrganizeMode)
            {
                // Each demo flag is independent, but only the first one in this chain runs. For
                // example, "-d -do" runs the EditorMapper demo and skips the Organize demo.
                await ExecuteOrganizeDemo(canvas, document, chatLocation);
                return;
            }

            // Handle graph network test
            if (operation == "graph")
            {
                // The graph test works on the whole document, so it runs without a selection.
                // testNameFilter is null unless a plain token followed "--graph".
                await ExecuteGraphNetworkTest(canvas, document, chatLocation, generateMode, testNameFilter);
                return;
            }

            // Handle command payload test
            if (operation == "payload")
            {
                // The payload branch does its own selection check inside ExecutePayloadTest.
                await ExecutePayloadTest(canvas, document, chatLocation, generateMode, commandFilter);
                return;
            }

            // Get selected components for SDK tests
            var selectedComponents = DocumentMapper.GetSelectedObjects(document);
            // Reaching this point means operation is "sdk", either by default or from "--sdk". The
            // SDK tests work only on selected objects, so an empty or null selection stops here
            // with usage text.
            if (selectedComponents == null || selectedComponents.Count == 0)
            {
                CommandUtilities.CreatePanelWithMessage(canvas, "❌ No components selected.\n\nPlease select components and run the command again.\n\nUsage: /unittest --sdk [mapper] [method]", "Unit Test", chatLocation, CommandName);
                return;
            }

            // Create initial panel to show something is happening
            var originalLocation = chatLocation;
            // For example, three selected components without --generate produce "⏳ Running tests
            // on 3 component(s)...".
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, $"⏳ Running {(generateMode ? "generation" : "tests")} on {selectedComponents.Count} component(s)...", "Unit Test", chatLocation, CommandName);
            // Yields once so the pending panel gets a chance to appear before the synchronous test
            // run below occupies the caller.
            await Task.Yield();

            try
            {
                // A null mapper and null method mean every mapper and method. The returned string
                // replaces the pending panel's text in place, so the result appears where the "⏳"
                // panel was shown.
                var result = TestRunner.RunTests(selectedComponents, sdkMapper, sdkMethod, generateMode);
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "Unit Test Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                // The full stack trace goes only to the development log; the panel shows just the
                // exception message under an "Error" title.
                DevelopmentLogger.LogError("UnitTestCommand", "ExecuteAsync", $"Test execution failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ Test execution failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Scans space-separated tokens left to right. Flags match case-insensitively and a later
        /// flag can overwrite an earlier value. Plain tokens are routed by the suite flags seen so
        /// far, which makes the result depend on token order.
        /// </summary>
        private (string operation, string sdkMapper, string sdkMethod, bool generateMode, string helpContext, string testNameFilter, string commandFilter, bool demoMode, bool demoScriptMode, bool demoOrganizeMode, bool coalesceMode, bool stepSchemaMode, bool stepSchemasMode, bool sampleMode, bool dbInfoMode) ParseArguments(string arguments)
        {
            // "sdk" is the default, so an empty argument string or one with only scenario or demo
            // flags still yields operation "sdk". The mode branches in ExecuteAsync are checked
            // before operation is looked at.
            var operation = "sdk"; // default operation
            string sdkMapper = null;
            string sdkMethod = null;
            bool generateMode = false;
            string helpContext = null;
            string testNameFilter = null;
            string commandFilter = null;
            bool demoMode = false;
            bool demoScriptMode = false;
            bool demoOrganizeMode = false;
            bool coalesceMode = false;
            bool stepSchemaMode = false;
            bool stepSchemasMode = false;
            bool sampleMode = false;
            bool dbInfoMode = false;

            if (string.IsNullOrWhiteSpace(arguments))
            {
                // Empty or whitespace input returns all defaults, which sends ExecuteAsync down
                // the SDK path on the current selection.
                return (operation, null, null, false, null, null, null, false, false, false, false, false, false, false, false);
            }

            // Only the space character separates tokens, so a tab stays inside a token.
            // RemoveEmptyEntries drops the empty tokens that doubled spaces would create.
            var args = arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // These markers record which suite flags have appeared before the current token. They
            // are set but never cleared, so several can be true at once, and they decide both the
            // help context and where a plain token goes.
            bool inSdkMode = false;
            bool inGraphMode = false;
            bool inPayloadMode = false;
            bool inStepSchemaMode = false;
            bool inSchemasMode = false;
            bool inSampleMode = false;
            bool inDbInfoMode = false;

            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];

                // Check for help flag with context
                if (arg.Equals("--help", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-h", StringComparison.OrdinalIgnoreCase))
                {
                    // The help context depends on flags seen before "--help", checked in the order
                    // graph, sdk, payload, def-editor, schemas, sample, db-info. For example,
                    // "--schemas --help" gives "schemas", but "--help --schemas" gives "" (general
                    // help) because the marker was not yet set.
                    if (inGraphMode) helpContext = "graph";
                    else if (inSdkMode) helpContext = "sdk";
                    else if (inPayloadMode) helpContext = "payload";
                    else if (inStepSchemaMode) helpContext = "def-editor";
                    else if (inSchemasMode) helpContext = "schemas";
                    else if (inSampleMode) helpContext = "sample";
                    else if (inDbInfoMode) helpContext = "db-info";
                    else helpContext = ""; // general help
                    continue;
                }

                // Check for generate flag
                if (arg.Equals("--generate", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-g", StringComparison.OrdinalIgnoreCase))
                {
                    // Generate mode applies to every suite that reads it. Its position among the
                    // tokens does not matter.
                    generateMode = true;
                    continue;
                }

                // Check for demo flag
                if (arg.Equals("--demo", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-d", StringComparison.OrdinalIgnoreCase))
                {
                    // One demo flag serves two purposes: with a scenario flag it selects that
                    // runner's Demo method, and without one it triggers the EditorMapper visual
                    // demo.
                    demoMode = true;
                    continue;
                }

                // Check for definition-editor scenario flags
                if (arg.Equals("--def-editor", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-dee", StringComparison.OrdinalIgnoreCase))
                {
                    // Sets both the mode, which selects the branch, and the marker, which routes
                    // help and later suite-name tokens. The next three flags follow the same
                    // pattern.
                    stepSchemaMode = true;
                    inStepSchemaMode = true;
                    continue;
                }

                if (arg.Equals("--schemas", StringComparison.OrdinalIgnoreCase))
                {
                    stepSchemasMode = true;
                    inSchemasMode = true;
                    continue;
                }

                if (arg.Equals("--sample", StringComparison.OrdinalIgnoreCase))
                {
                    sampleMode = true;
                    inSampleMode = true;
                    continue;
                }

                if (arg.Equals("--db-info", StringComparison.OrdinalIgnoreCase))
                {
                    dbInfoMode = true;
                    inDbInfoMode = true;
                    continue;
                }

                // Check for demo script flag
                if (arg.Equals("--demo-script", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-ds", StringComparison.OrdinalIgnoreCase))
                {
                    // Demo-script and demo-organize set no marker, so a plain token after them is
                    // ignored unless another suite flag came earlier.
                    demoScriptMode = true;
                    continue;
                }

                // Check for demo organize flag
                if (arg.Equals("--demo-organize", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-do", StringComparison.OrdinalIgnoreCase))
                {
                    demoOrganizeMode = true;
                    continue;
                }

                // Check for coalesce test flag
                if (arg.Equals("--coalesce", StringComparison.OrdinalIgnoreCase))
                {
                    // Coalesce takes no filters; any other tokens are parsed but unused by that
                    // branch.
                    coalesceMode = true;
                    continue;
                }

                // Check for sdk operation flag
                if (arg.Equals("--sdk", StringComparison.OrdinalIgnoreCase))
                {
                    // The operation keeps only the last of --sdk, --graph or --payload, but the
                    // markers accumulate. For example, "--graph --sdk Foo" yields operation "sdk",
                    // yet Foo goes to testNameFilter because inGraphMode is checked first.
                    inSdkMode = true;
                    operation = "sdk";
                    continue;
                }

                // Check for graph operation flag
                if (arg.Equals("--graph", StringComparison.OrdinalIgnoreCase))
                {
                    inGraphMode = true;
                    operation = "graph";
                    continue;
                }

                // Check for payload operation flag
                if (arg.Equals("--payload", StringComparison.OrdinalIgnoreCase))
                {
                    inPayloadMode = true;
                    operation = "payload";
                    continue;
                }

                // Check for --ask or --script flags (for payload tests)
                if (arg.StartsWith("--") && (arg.Equals("--ask", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("--script", StringComparison.OrdinalIgnoreCase)))
                {
                    // Stores "ask" or "script" whatever mode is active and overwrites any earlier
                    // command filter. It also stops a later plain token from replacing it in
                    // payload mode.
                    commandFilter = arg.Substring(2); // Remove "--" prefix
                    continue;
                }

                // Parse based on context
                if (arg.Contains("."))
                {
                    // Format: MapperName.MethodName
                    var parts = arg.Split('.');
                    // Dotted tokens are handled before the mode checks, so they set mapper and
                    // method in every mode, even graph. For example, "--graph my.test" leaves
                    // testNameFilter null. A token with more than one dot, such as "A.B.C", has
                    // three parts and is ignored.
                    if (parts.Length == 2)
                    {
                        sdkMapper = parts[0];
                        sdkMethod = parts[1];
                    }
                }
                else if (!arg.StartsWith("-"))
                {
                    // It's either operation, mapper, test name, command, or suite name depending on context
                    if (inGraphMode)
                    {
                        // When several plain tokens follow --graph, the last one becomes the test
                        // name.
                        testNameFilter = arg; // Use test name for graph tests
                    }
                    else if (inPayloadMode && commandFilter == null)
                    {
                        // In payload mode the first plain token becomes the command filter. A
                        // later one falls through to the next condition and becomes the mapper
                        // only if another suite marker is also set; otherwise it is dropped.
                        commandFilter = arg; // Use command filter for payload tests
                    }
                    else if (inSdkMode || inStepSchemaMode || inSchemasMode || inSampleMode || inDbInfoMode)
                    {
                        // Use mapper/suite name for SDK tests and definition-editor/Schemas/Sampler/DbInfo suite names
                        sdkMapper = arg;
                    }
                }
            }

            // Tuple fields are positional; the deconstruction in ExecuteAsync must keep this exact
            // order.
            return (operation, sdkMapper, sdkMethod, generateMode, helpContext, testNameFilter, commandFilter, demoMode, demoScriptMode, demoOrganizeMode, coalesceMode, stepSchemaMode, stepSchemasMode, sampleMode, dbInfoMode);
        }

        /// <summary>
        /// Runs the graph-structure test on the entire document. The test name selects which
        /// expected-values file to use, or which name to generate under.
        /// </summary>
        private async Task ExecuteGraphNetworkTest(GH_Canvas canvas, GH_Document document, PointF? chatLocation, bool generateMode, string testName)
        {
            // Create initial panel to show something is happening
            var originalLocation = chatLocation;
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, $"⏳ {(generateMode ? "Generating" : "Running")} graph network test...", "Graph Network Test", chatLocation, CommandName);
            await Task.Yield();

            try
            {
                // A null testName is passed through unchanged and left for the runner to resolve.
                var result = TestRunner.RunGraphNetworkTests(document, generateMode, testName);
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "Graph Network Test Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("UnitTestCommand", "ExecuteGraphNetworkTest", $"Graph network test execution failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ Graph network test execution failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Unlike the graph test, payload tests need a selection, which is read again here because
        /// ExecuteAsync returns before its own selection lookup.
        /// </summary>
        private async Task ExecutePayloadTest(GH_Canvas canvas, GH_Document document, PointF? chatLocation, bool generateMode, string commandFilter)
        {
            var selectedComponents = DocumentMapper.GetSelectedObjects(document);
            if (selectedComponents == null || selectedComponents.Count == 0)
            {
                CommandUtilities.CreatePanelWithMessage(canvas, "❌ No components selected.\n\nPlease select components and run the command again.\n\nUsage: /unittest --payload [command]", "Command Payload Test", chatLocation, CommandName);
                return;
            }

            // Create initial panel to show something is happening
            var originalLocation = chatLocation;
            // With commandFilter "script" the message reads "⏳ Running command payload test
            // (script)..."; with no filter it reads "⏳ Running command payload tests...".
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, $"⏳ {(generateMode ? "Generating" : "Running")} command payload test{(commandFilter != null ? $" ({commandFilter})" : "s")}...", "Command Payload Test", chatLocation, CommandName);
            await Task.Yield();

            try
            {
                var result = TestRunner.RunCommandPayloadTests(document, selectedComponents, commandFilter, generateMode);
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "Command Payload Test Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("UnitTestCommand", "ExecutePayloadTest", $"Command payload test execution failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ Command payload test execution failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Places demo components relative to the chat location; the result text lands in the panel
        /// created first.
        /// </summary>
        private async Task ExecuteDemo(GH_Canvas canvas, GH_Document document, PointF? chatLocation)
        {
            // Create initial panel to show something is happening
            var originalLocation = chatLocation;
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, "⏳ Running EditorMapper visual demo...", "EditorMapper Demo", chatLocation, CommandName);

            // Demo needs to position components, so we'll use a position near the chat or panel location
            var startPosition = chatLocation ?? new PointF(100, 100);
            // Offset it slightly so it doesn't overlap with the command panel
            startPosition = new PointF(startPosition.X + 50, startPosition.Y + 100);

            await Task.Yield();

            try
            {
                // startPosition is the chat location shifted by (+50, +100), or (150, 200) when
                // there is no chat location. For example, a chat at (400, 300) starts the demo at
                // (450, 400).
                var result = EditorMapperTests.RunVisualDemo(document, startPosition);
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "EditorMapper Demo Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("UnitTestCommand", "ExecuteDemo", $"Demo execution failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ Demo execution failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Runs, regenerates or demos the definition editor scenarios. suiteFilter and
        /// scenarioFilter come from a "Suite" or "Suite.Scenario" token, and null means all.
        /// </summary>
        private async Task ExecuteDefinitionEditorScenarios(GH_Canvas canvas, GH_Document document, PointF? chatLocation, bool generateMode, bool demoMode, string suiteFilter, string scenarioFilter)
        {
            var originalLocation = chatLocation;
            // The label checks generate before demo, while the branch below checks demo first.
            // With both flags, the panel reads "Generating baselines for" and the demo runs.
            string modeLabel = generateMode ? "Generating baselines for" : (demoMode ? "Running demo for" : "Running");
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, $"⏳ {modeLabel} DefinitionEditor scenarios...", "Definition Editor Scenarios", chatLocation, CommandName);
            await Task.Yield();

            try
            {
                string result;
                // The demo runs against whatever document is open and does not load a fixture. The
                // hint placed before the result tells the user which fixture should already be
                // open.
                if (demoMode)
                {
                    result = DefinitionEditorScenarioRunner.Demo(document, suiteFilter, scenarioFilter);
                    // A null or empty fixture name, for example when no suite was given, selects
                    // the generic hint instead of naming a .gh file.
                    var fixture = DefinitionEditorScenarioRunner.GetSuiteFixtureName(suiteFilter);
                    var hint = string.IsNullOrEmpty(fixture)
                        ? "ℹ Demo mode: open the suite's fixture file yourself before running. Operations apply to the current document; do not save."
                        : $"ℹ Demo mode: make sure '{fixture}.gh' is already open on the canvas before running. Operations apply to the current document; do not save.";
                    result = hint + "\n\n" + result;
                }
                else if (generateMode)
                {
                    // Generate writes baselines, so it takes precedence over comparison when
                    // --demo is absent.
                    result = DefinitionEditorScenarioRunner.Generate(document, suiteFilter, scenarioFilter);
                }
                else
                {
                    // The default comparison run against stored baselines.
                    result = DefinitionEditorScenarioRunner.Run(document, suiteFilter, scenarioFilter);
                }
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "Definition Editor Scenario Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("UnitTestCommand", "ExecuteDefinitionEditorScenarios", $"Scenarios failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ Definition Editor scenarios failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Same three-way demo, generate or run structure as the definition editor scenarios. Only
        /// the runner class, hint wording and panel titles differ.
        /// </summary>
        private async Task ExecuteSchemasScenarios(GH_Canvas canvas, GH_Document document, PointF? chatLocation, bool generateMode, bool demoMode, string suiteFilter, string scenarioFilter)
        {
            var originalLocation = chatLocation;
            string modeLabel = generateMode ? "Generating baselines for" : (demoMode ? "Running demo for" : "Running");
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, $"⏳ {modeLabel} Schemas scenarios...", "Schemas Scenarios", chatLocation, CommandName);
            await Task.Yield();

            try
            {
                string result;
                // As above, demo is checked before generate, and the hint names the fixture when
                // GetSuiteFixtureName returns one.
                if (demoMode)
                {
                    result = SchemasScenarioRunner.Demo(document, suiteFilter, scenarioFilter);
                    var fixture = SchemasScenarioRunner.GetSuiteFixtureName(suiteFilter);
                    var hint = string.IsNullOrEmpty(fixture)
                        ? "ℹ Demo mode: open the suite's fixture file yourself before running. The schema below reflects what the LLM would see; do not save."
                        : $"ℹ Demo mode: make sure '{fixture}.gh' is already open on the canvas before running. The schema below reflects what the LLM would see; do not save.";
                    result = hint + "\n\n" + result;
                }
                else if (generateMode)
                {
                    result = SchemasScenarioRunner.Generate(document, suiteFilter, scenarioFilter);
                }
                else
                {
                    result = SchemasScenarioRunner.Run(document, suiteFilter, scenarioFilter);
                }
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "Schemas Scenario Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("UnitTestCommand", "ExecuteSchemasScenarios", $"Scenarios failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ Schemas scenarios failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Same structure as the scenario methods above, using ParameterDataSampler runners; its
        /// hints also name the folder holding the fixtures.
        /// </summary>
        private async Task ExecuteSamplerScenarios(GH_Canvas canvas, GH_Document document, PointF? chatLocation, bool generateMode, bool demoMode, string suiteFilter, string scenarioFilter)
        {
            var originalLocation = chatLocation;
            string modeLabel = generateMode ? "Generating baselines for" : (demoMode ? "Running demo for" : "Running");
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, $"⏳ {modeLabel} ParameterDataSampler scenarios...", "Parameter Data Sampler Scenarios", chatLocation, CommandName);
            await Task.Yield();

            try
            {
                string result;
                if (demoMode)
                {
                    result = ParameterDataSamplerScenarioRunner.Demo(document, suiteFilter, scenarioFilter);
                    var fixture = ParameterDataSamplerScenarioRunner.GetSuiteFixtureName(suiteFilter);
                    var hint = string.IsNullOrEmpty(fixture)
                        ? "ℹ Demo mode: open the suite's fixture file from Tests/ParameterDataSampler/Fixtures/ yourself before running. The JSON below reflects what the tool would return; do not save."
                        : $"ℹ Demo mode: make sure '{fixture}.gh' (from Tests/ParameterDataSampler/Fixtures/) is already open on the canvas before running. The JSON below reflects what the tool would return; do not save.";
                    result = hint + "\n\n" + result;
                }
                else if (generateMode)
                {
                    result = ParameterDataSamplerScenarioRunner.Generate(document, suiteFilter, scenarioFilter);
                }
                else
                {
                    result = ParameterDataSamplerScenarioRunner.Run(document, suiteFilter, scenarioFilter);
                }
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "Parameter Data Sampler Scenario Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("UnitTestCommand", "ExecuteSamplerScenarios", $"Scenarios failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ ParameterDataSampler scenarios failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Same structure again, using the ComponentsDatabase runners; its demo hint states that
        /// the JSON mirrors the dbinfo output.
        /// </summary>
        private async Task ExecuteDbInfoScenarios(GH_Canvas canvas, GH_Document document, PointF? chatLocation, bool generateMode, bool demoMode, string suiteFilter, string scenarioFilter)
        {
            var originalLocation = chatLocation;
            string modeLabel = generateMode ? "Generating baselines for" : (demoMode ? "Running demo for" : "Running");
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, $"⏳ {modeLabel} ComponentsDatabase scenarios...", "Components Database Scenarios", chatLocation, CommandName);
            await Task.Yield();

            try
            {
                string result;
                if (demoMode)
                {
                    result = ComponentsDatabaseScenarioRunner.Demo(document, suiteFilter, scenarioFilter);
                    var fixture = ComponentsDatabaseScenarioRunner.GetSuiteFixtureName(suiteFilter);
                    var hint = string.IsNullOrEmpty(fixture)
                        ? "ℹ Demo mode: open the suite's fixture file from Tests/ComponentsDatabase/Fixtures/ yourself before running. The JSON below mirrors `/run dbinfo`; do not save."
                        : $"ℹ Demo mode: make sure '{fixture}.gh' (from Tests/ComponentsDatabase/Fixtures/) is already open on the canvas before running. The JSON below mirrors `/run dbinfo`; do not save.";
                    result = hint + "\n\n" + result;
                }
                else if (generateMode)
                {
                    result = ComponentsDatabaseScenarioRunner.Generate(document, suiteFilter, scenarioFilter);
                }
                else
                {
                    result = ComponentsDatabaseScenarioRunner.Run(document, suiteFilter, scenarioFilter);
                }
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "Components Database Scenario Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("UnitTestCommand", "ExecuteDbInfoScenarios", $"Scenarios failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ ComponentsDatabase scenarios failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Passes only the document; any layout is left to ScriptMapperTests.
        /// </summary>
        private async Task ExecuteScriptMapperDemo(GH_Canvas canvas, GH_Document document, PointF? chatLocation)
        {
            // Create initial panel to show something is happening
            var originalLocation = chatLocation;
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, "⏳ Running ScriptMapper visual demo...", "ScriptMapper Demo", chatLocation, CommandName);

            await Task.Yield();

            try
            {
                var result = ScriptMapperTests.RunVisualDemo(document);
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "ScriptMapper Demo Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("UnitTestCommand", "ExecuteScriptMapperDemo", $"ScriptMapper demo failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ ScriptMapper demo failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Computes its start position exactly as ExecuteDemo does: chat location plus (50, 100),
        /// or (150, 200) without one.
        /// </summary>
        private async Task ExecuteOrganizeDemo(GH_Canvas canvas, GH_Document document, PointF? chatLocation)
        {
            // Create initial panel to show something is happening
            var originalLocation = chatLocation;
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, "⏳ Running Organize step visual demo...", "Organize Step Demo", chatLocation, CommandName);

            // Demo needs to position components, so we'll use a position near the chat or panel location
            var startPosition = chatLocation ?? new PointF(100, 100);
            // Offset it slightly so it doesn't overlap with the command panel
            startPosition = new PointF(startPosition.X + 50, startPosition.Y + 100);

            await Task.Yield();

            try
            {
                // The Organize demo receives the same offset position the EditorMapper demo would
                // use.
                var result = OrganizeStepTests.RunVisualDemo(document, startPosition);
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "Organize Step Demo Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("UnitTestCommand", "ExecuteOrganizeDemo", $"Organize step demo failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ Organize step demo failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Needs no document or selection; the canvas serves only to host the panels.
        /// </summary>
        private async Task ExecuteCoalesceTests(GH_Canvas canvas, PointF? chatLocation)
        {
            var originalLocation = chatLocation;
            var panel = CommandUtilities.CreatePanelWithMessage(canvas, "⏳ Running Coalesce helper tests...", "Coalesce Helper Tests", chatLocation, CommandName);
            await Task.Yield();

            try
            {
                // The runner takes no inputs, so the only way to narrow it is inside
                // CoalesceHelperTests itself.
                var result = CoalesceHelperTests.Run();
                CommandUtilities.UpdatePanelMessage(panel, canvas, result, "Coalesce Helper Test Results", CommandName, originalLocation);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("UnitTestCommand", "ExecuteCoalesceTests", $"Coalesce tests failed: {ex.Message}\n{ex.StackTrace}");
                CommandUtilities.UpdatePanelMessage(panel, canvas, $"❌ Coalesce tests failed:\n{ex.Message}", "Error", CommandName, originalLocation);
            }
        }

        /// <summary>
        /// Maps the context string from ParseArguments to a help panel. Any value not listed,
        /// including the empty string, falls through to general help.
        /// </summary>
        private void ShowHelp(GH_Canvas canvas, PointF? chatLocation, string helpContext)
        {
            if (helpContext == "sdk")
            {
                ShowSdkHelp(canvas, chatLocation);
            }
            else if (helpContext == "graph")
            {
                ShowGraphHelp(canvas, chatLocation);
            }
            else if (helpContext == "payload")
            {
                ShowPayloadHelp(canvas, chatLocation);
            }
            else if (helpContext == "def-editor")
            {
                ShowDefEditorHelp(canvas, chatLocation);
            }
            else if (helpContext == "schemas")
            {
                ShowSchemasHelp(canvas, chatLocation);
            }
            else if (helpContext == "sample")
            {
                ShowSamplerHelp(canvas, chatLocation);
            }
            else if (helpContext == "db-info")
            {
                ShowDbInfoHelp(canvas, chatLocation);
            }
            else // general help
            {
                ShowGeneralHelp(canvas, chatLocation);
            }
        }

        /// <summary>
        /// Fixed text with no runtime lookups, unlike the suite-specific help methods that list
        /// available mappers, commands or suites.
        /// </summary>
        private void ShowGeneralHelp(GH_Canvas canvas, PointF? chatLocation)
        {
            var helpMessage = @"Unit Test Command
═══════════════════════════════════

DESCRIPTION:
  Run unit tests on Grasshopper definitions and components.

AVAILABLE TEST SUITES:
  --sdk                       SDK mapper tests (requires component selection)
  --payload                   Command payload tests (requires component selection)
  --graph                     Graph network structure tests (tests entire definition)
  --def-editor, -dee          Definition Editor scenario tests (loads .gh fixtures into
                              the live canvas, applies operations, diffs graph + response
                              against baselines; supports --demo and --generate)
  --schemas                   Schemas scenario tests (loads .gh fixtures, builds the
                              compressed schema the LLM sees for Ask/Edit/Script and
                              diffs against baselines; supports --demo and --generate)
  --sample                    ParameterDataSampler scenario tests (loads .gh fixtures,
                              samples every input/output, diffs the normalized response
                              JSON against baselines; supports --demo and --generate)
  --db-info                   ComponentsDatabase scenario tests (loads .gh fixtures,
                              builds the /run dbinfo selection-mode JSON for the
                              fixture's components and diffs against baselines;
                              supports --demo and --generate)
  --demo, -d                  Run EditorMapper visual demo (creates components on canvas)
  --demo-script, -ds          Run ScriptMapper visual demo (changes parameter access types)

USAGE:
  /unittest --help                       Show this general help
  /unittest --sdk --help                 Show SDK-specific help
  /unittest --payload --help             Show command payload-specific help
  /unittest --graph --help               Show graph network-specific help
  /unittest --def-editor --help          Show Definition Editor scenarios help
  /unittest --schemas --help             Show Schemas scenarios help
  /unittest --def-editor                 Run all Definition Editor scenarios
  /unittest --def-editor --generate      Regenerate Definition Editor baselines
  /unittest --def-editor --demo Suite.Scenario  Visually replay one scenario
  /unittest --schemas                    Run all Schemas scenarios
  /unittest --schemas --generate         Regenerate Schemas baselines
  /unittest --schemas --demo Suite       Dump one suite's schema into a panel
  /unittest --sample                     Run all ParameterDataSampler scenarios
  /unittest --sample --generate          Regenerate ParameterDataSampler baselines
  /unittest --sample --demo Suite        Dump one suite's sampled JSON into a panel
  /unittest --db-info                    Run all ComponentsDatabase scenarios
  /unittest --db-info --generate         Regenerate ComponentsDatabase baselines
  /unittest --db-info --demo Suite       Dump one suite's dbinfo JSON into a panel
  /unittest --demo                       Run visual demo of EditorMapper capabilities
  /unittest --demo-script                Run ScriptMapper demo (changes parameter access types)

To get started:
  For SDK tests:       /unittest --sdk --help
  For Payload tests:   /unittest --payload --help
  For Graph tests:     /unittest --graph --help
  For DefEditor:       /unittest --def-editor --help
  For Schemas:         /unittest --schemas --help
  For Sampler:         /unittest --sample --help
  For DbInfo:          /unittest --db-info --help
  For EditorMapper:    /unittest --demo
";
            CommandUtilities.CreatePanelWithMessage(canvas, helpMessage, "Unit Test Help", chatLocation, CommandName);
        }

        /// <summary>
        /// Static text describing graph test usage and workflow. The test name argument it mentions
        /// maps to testNameFilter in ParseArguments.
        /// </summary>
        private void ShowGraphHelp(GH_Canvas canvas, PointF? chatLocation)
        {
            var helpMessage = @"Unit Test Command - Graph Network Testing
═══════════════════════════════════

USAGE:
  /unittest --graph [options] [testname]

OPTIONS:
  --help, -h        Show this help message
  --generate, -g    Generate expected values output file
  --graph           Run graph network structure test

ARGUMENTS:
  testname          Optional name for the test (default: 'graph_network')

EXAMPLES:
  /unittest --graph
    Run graph network test on current definition

  /unittest --graph --generate
    Generate expected values file for current definition

  /unittest --graph --generate my_test
    Generate expected values with custom name

  /unittest --graph my_test
    Run test against 'my_test.json' expected values

WORKFLOW:
  1. Open a Grasshopper definition (.gh file)
  2. Run: /unittest --graph --generate
  3. Review the generated JSON file in Logs directory
  4. Rename it (e.g., to 'my_definition.json')
  5. Place it in Tests/GraphNetwork/ExpectedValues/ directory
  6. Run tests: /unittest --graph

WHAT IS TESTED:
  The graph network test validates the complete structure:
  - All nodes (components) and their properties
  - All edges (connections) between components
  - Super nodes (groups) and hierarchies
  - Data flow motifs and patterns
  - Critical paths and analysis results

This ensures the graph network construction is stable
across code changes and refactoring.

NOTE:
  Graph network tests analyze the ENTIRE definition,
  not just selected components.
";
            CommandUtilities.CreatePanelWithMessage(canvas, helpMessage, "Graph Network Test Help", chatLocation, CommandName);
        }

        private void ShowSdkHelp(GH_Canvas canvas, PointF? chatLocation)
        {
            // Built at call time, so the list shows whatever mappers TestRunner reports at that
            // moment. Joining with a newline plus two spaces indents each mapper name under the
            // heading.
            var availableMappers = TestRunner.GetAvailableMappers();
            var helpMessage = $@"Unit Test Command - SDK Testing
═══════════════════════════════════

USAGE:
  /unittest --sdk [options] [mapper] [method]

OPTIONS:
  --help, -h        Show this help message
  --generate, -g    Generate expected values output files
  --sdk             Run SDK mapper tests

ARGUMENTS:
  mapper            Specific mapper to test/generate (optional)
  method            Specific method to test (optional)
                    Format: MapperName.MethodName

EXAMPLES:
  /unittest --sdk
    Run all SDK tests on selected components

  /unittest --sdk ComponentMapper
    Run ComponentMapper tests only

  /unittest --sdk ComponentMapper.TestGetName
    Run single test method

  /unittest --sdk --generate
    Generate expected values files for ALL mappers

  /unittest --sdk --generate ComponentMapper
    Generate expected values file for ComponentMapper only

AVAILABLE MAPPERS:
  {string.Join("\n  ", availableMappers)}

WORKFLOW:
  1. Create test definition (.gh file) with components
  2. Select components to test
  3. Run: /unittest --sdk --generate
  4. Review ALL generated output files
  5. Rename each to MapperName.json and place in Tests/SDK/ExpectedValues/
  6. Run tests: /unittest --sdk
";
            CommandUtilities.CreatePanelWithMessage(canvas, helpMessage, "SDK Unit Test Help", chatLocation, CommandName);
        }

        private void ShowPayloadHelp(GH_Canvas canvas, PointF? chatLocation)
        {
            // Like the SDK help, the command list comes from TestRunner when the panel is built
            // and is indented one item per line.
            var availableCommands = TestRunner.GetAvailableCommandPayloadTests();
            var helpMessage = $@"Unit Test Command - Command Payload Testing
═══════════════════════════════════

DESCRIPTION:
  Tests complete command payloads sent to the backend (Ask, Script).
  Validates that each command generates the expected full request payload structure.

USAGE:
  /unittest --payload [options] [command]

OPTIONS:
  --help, -h        Show this help message
  --generate, -g    Generate expected values output files
  --payload         Run command payload tests

ARGUMENTS:
  command           Specific command to test/generate (optional)
                    Available: ask, script

EXAMPLES:
  /unittest --payload
    Run all command payload tests on selected components

  /unittest --payload script
    Run ScriptPayload tests only

  /unittest --payload --script
    Run ScriptPayload tests (alternative syntax)

  /unittest --payload --generate
    Generate expected values files for ALL commands

  /unittest --payload --generate script
    Generate expected values file for ScriptPayload only

  /unittest --payload --generate --ask
    Generate expected values for AskPayload

AVAILABLE COMMANDS:
  {string.Join("\n  ", availableCommands)}

WORKFLOW:
  1. Create test definition (.gh file) with representative components
  2. Select components to test
  3. Run: /unittest --payload --generate script
  4. Review the generated payload JSON file
  5. Rename to 'ScriptPayload.json' and place in Tests/CommandPayloads/ExpectedValues/
  6. Repeat for 'ask' command
  7. Run tests: /unittest --payload

WHAT IS TESTED:
  Command payload tests validate:
  - Complete request payload structure (Command, SchemaInformation, UserPrompt, etc.)
  - Schema extraction within the payload
  - System information (for Ask command)
  - Iteration parameters (for Script command)
  - All fields that would be sent to the backend API

This ensures the complete data sent to backend is consistent
and prevents regressions when modifying command execution logic.

NOTE:
  Payload tests require component selection, unlike graph tests
  which analyze the entire definition.
";
            CommandUtilities.CreatePanelWithMessage(canvas, helpMessage, "Command Payload Test Help", chatLocation, CommandName);
        }

        private void ShowDefEditorHelp(GH_Canvas canvas, PointF? chatLocation)
        {
            // Suite names are joined on one comma-separated line, so a long list wraps however the
            // panel wraps text.
            var suites = string.Join(", ", DefinitionEditorScenarioRunner.GetSuiteNames());
            var helpMessage = $@"Unit Test Command - Definition Editor Scenarios
═══════════════════════════════════

DESCRIPTION:
  Runs DefinitionEditor scenarios against checked-in .gh fixtures.
  Each scenario loads its fixture onto the live canvas, applies a
  batch of edit operations, builds a GraphNetwork from the result,
  and diffs both the graph and the operation response against
  baseline JSON files under Tests/DefinitionEditor/ExpectedValues/.

USAGE:
  /unittest --def-editor [options] [Suite[.Scenario]]

OPTIONS:
  --help, -h        Show this help message
  --generate, -g    Regenerate baselines (graph + response JSON)
  --demo            Visually replay one scenario on the canvas
                    (requires Suite.Scenario; leaves result on canvas)

ARGUMENTS:
  Suite             Optional suite name
  Suite.Scenario    Optional fully-qualified scenario name

CAUTION:
  Scenarios temporarily add components to your active canvas and
  remove them after each test. Your existing components stay untouched.
  Save your work before the first run just in case.

EXAMPLES:
  /unittest --def-editor
    Run every scenario across all suites
  /unittest --def-editor ComponentCreation
    Run all scenarios in ComponentCreation
  /unittest --def-editor ComponentCreation.TestAddSliderAndPanel
    Run that one scenario
  /unittest --def-editor --generate
    Regenerate every baseline (review the diff before committing!)
  /unittest --def-editor --demo ComponentCreation.TestAddSliderAndPanel
    Visually replay one scenario on the canvas

AVAILABLE SUITES:
  {suites}
";
            CommandUtilities.CreatePanelWithMessage(canvas, helpMessage, "Definition Editor Scenarios Help", chatLocation, CommandName);
        }

        private void ShowSchemasHelp(GH_Canvas canvas, PointF? chatLocation)
        {
            // Suite names come from SchemasScenarioRunner at call time.
            var suites = string.Join(", ", SchemasScenarioRunner.GetSuiteNames());
            var helpMessage = $@"Unit Test Command - Schemas Scenarios
═══════════════════════════════════

DESCRIPTION:
  Runs Schemas scenarios against checked-in .gh fixtures.
  Ask, Edit, and Script all emit the same CompressedSchema to
  the LLM — these tests load each fixture, build the schema for the
  scenario's declared selection, and diff the normalized JSON against
  a checked-in baseline under Tests/Schemas/ExpectedValues/. A
  regression here is a regression in every command.

USAGE:
  /unittest --schemas [options] [Suite]

OPTIONS:
  --help, -h        Show this help message
  --generate, -g    Regenerate the schema baseline JSON
  --demo            Dump the schema JSON into the result panel for inspection
                    (requires the suite's fixture to already be open on canvas)

ARGUMENTS:
  Suite             Optional suite name (one per fixture; see list below)

CAUTION:
  COMPARE / GENERATE temporarily load each fixture into your active
  canvas and remove it after each test. Your existing components stay
  untouched. Save your work before the first run just in case.

EXAMPLES:
  /unittest --schemas
    Run every scenario across all suites
  /unittest --schemas Panels
    Run only the Panels suite
  /unittest --schemas --generate
    Regenerate every baseline (review the diff before committing!)
  /unittest --schemas --demo NeighboursAndIssues
    Build the schema for the NeighboursAndIssues fixture and
    dump the normalized JSON into the result panel

AVAILABLE SUITES (= fixture names):
  {suites}
";
            CommandUtilities.CreatePanelWithMessage(canvas, helpMessage, "Schemas Scenarios Help", chatLocation, CommandName);
        }

        private void ShowSamplerHelp(GH_Canvas canvas, PointF? chatLocation)
        {
            // Suite names come from ParameterDataSamplerScenarioRunner at call time.
            var suites = string.Join(", ", ParameterDataSamplerScenarioRunner.GetSuiteNames());
            var helpMessage = $@"Unit Test Command - ParameterDataSampler Scenarios
═══════════════════════════════════

DESCRIPTION:
  Runs ParameterDataSampler scenarios against checked-in .gh fixtures.
  The sampler is the tool the LLM will call to peek at live parameter
  data — these tests load each fixture, sample every input/output of
  the scenario's declared selection (plus standalone params), normalize
  the response JSON, and diff against a checked-in baseline under
  Tests/ParameterDataSampler/ExpectedValues/. A regression here is a
  regression in the data the model sees.

USAGE:
  /unittest --sample [options] [Suite]

OPTIONS:
  --help, -h        Show this help message
  --generate, -g    Regenerate the sample-response baseline JSON
  --demo            Dump the sampled JSON into the result panel for inspection
                    (requires the suite's fixture to already be open on canvas)

ARGUMENTS:
  Suite             Optional suite name (one per fixture; see list below)

CAUTION:
  COMPARE / GENERATE temporarily load each fixture into your active
  canvas and remove it after each test. Your existing components stay
  untouched. Save your work before the first run just in case.

EXAMPLES:
  /unittest --sample
    Run every scenario across all suites
  /unittest --sample DataTypes
    Run only the DataTypes suite
  /unittest --sample --generate
    Regenerate every baseline (review the diff before committing!)
  /unittest --sample --demo DataTypes
    Sample the DataTypes fixture (must be open) and dump the
    normalized JSON into the result panel

AVAILABLE SUITES (= fixture names):
  {suites}
";
            CommandUtilities.CreatePanelWithMessage(canvas, helpMessage, "ParameterDataSampler Scenarios Help", chatLocation, CommandName);
        }

        private void ShowDbInfoHelp(GH_Canvas canvas, PointF? chatLocation)
        {
            // Suite names come from ComponentsDatabaseScenarioRunner at call time.
            var suites = string.Join(", ", ComponentsDatabaseScenarioRunner.GetSuiteNames());
            // Inside this interpolated verbatim string the doubled braces produce literal "{" and
            // "}", so the text shows "{ componentTypeGuid -> ComponentInfo }" instead of being
            // read as an interpolation.
            var helpMessage = $@"Unit Test Command - ComponentsDatabase Scenarios
═══════════════════════════════════

DESCRIPTION:
  Runs ComponentsDatabase scenarios against checked-in .gh fixtures.
  Mirrors the `/run dbinfo` selection-mode path — for each fixture
  scenario, builds the {{ componentTypeGuid -> ComponentInfo }} JSON the
  LLM sees per retrieved component, and diffs against a checked-in
  baseline under Tests/ComponentsDatabase/ExpectedValues/. A regression
  here is a regression in the model's per-component knowledge.

USAGE:
  /unittest --db-info [options] [Suite]

OPTIONS:
  --help, -h        Show this help message
  --generate, -g    Regenerate the dbinfo baseline JSON
  --demo            Dump the dbinfo JSON into the result panel for inspection
                    (requires the suite's fixture to already be open on canvas)

ARGUMENTS:
  Suite             Optional suite name (one per fixture; see list below)

CAUTION:
  COMPARE / GENERATE temporarily load the fixture into your active
  canvas and remove it after each test. Your existing components stay
  untouched. Save your work before the first run just in case.

EXAMPLES:
  /unittest --db-info
    Run every scenario across all suites
  /unittest --db-info Components
    Run only the Components suite
  /unittest --db-info --generate
    Regenerate every baseline (review the diff before committing!)
  /unittest --db-info --demo Components
    Build the dbinfo JSON for the Components fixture (must be open) and
    dump it into the result panel

AVAILABLE SUITES (= fixture names):
  {suites}
";
            // Help is always a new panel; only the runner branches update an existing pending
            // panel.
            CommandUtilities.CreatePanelWithMessage(canvas, helpMessage, "ComponentsDatabase Scenarios Help", chatLocation, CommandName);
        }
    }
}
