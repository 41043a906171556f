/*
 * Runs the plugin's three kinds of tests and returns a text result for each: SDK mapper suites
 * over the selected components, the graph network built from a document, and command payload
 * suites. Suites come from two static registries mapping a name to a suite type, are created by
 * reflection and their test methods discovered. Each run is either a generate run, which executes
 * the tests and saves the actual values through ExpectedValuesManager with instructions for
 * placing the file, or a compare run, which loads saved expected values, executes the tests and
 * formats and logs the results through TestReporter. Each public entry point catches exceptions
 * and returns them as a message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Testing.Suites;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Main test runner for discovering and executing test suites
    /// </summary>
    public class TestRunner
    {
        // Registry of test suites for each mapper
        private static readonly Dictionary<string, Type> MapperTestSuites = new Dictionary<string, Type>
        {
            {"ComponentMapper", typeof(ComponentMapperTests)},
            {"DocumentMapper", typeof(DocumentMapperTests)},
            {"GeometryMapper", typeof(GeometryMapperTests)},
            {"ParameterMapper", typeof(ParameterMapperTests)},
            {"ScriptMapper", typeof(ScriptMapperTests)},
            {"DataStructureMapper", typeof(DataStructureMapperTests)},
            {"GroupMapper", typeof(GroupMapperTests)},
            {"SourceMapper", typeof(SourceMapperTests)},
            {"CanvasMapper", typeof(CanvasMapperTests)},
            {"ConnectionMapper", typeof(ConnectionMapperTests)},
            {"EditorMapper", typeof(EditorMapperTests)},
            {"RightClickSchemaExtractor", typeof(RightClickSchemaExtractorTests)},
            {"RightClickMenuApplier", typeof(RightClickMenuApplierTests)}
        };

        /// <summary>
        /// Run all tests for selected component (keeps existing functionality)
        /// </summary>
        public static string RunTests(List<IGH_DocumentObject> selectedComponents, string mapperFilter = null, string methodFilter = null, bool generateMode = false)
        {
            // Any exception from suite creation, discovery or execution is caught below, so the
            // caller always gets a string back.
            try
            {
                // The ?. and ?? let a null selection be logged as 0 before the null check below
                // rejects it.
                DevelopmentLogger.LogInfo("TestRunner", "RunTests", 
                    $"Starting test run - Components: {selectedComponents?.Count ?? 0}, Mapper: {mapperFilter ?? "ALL"}, Method: {methodFilter ?? "ALL"}, Generate: {generateMode}");

                // Checked before the mapper filter, so an unknown mapper name with an empty
                // selection still gets this message.
                if (selectedComponents == null || selectedComponents.Count == 0)
                {
                    return "No components selected. Please select components and run /unittest --sdk again.";
                }

                // Times suite creation, discovery and every execution; a single-mapper generate
                // run returns before the stopwatch is read.
                var stopwatch = Stopwatch.StartNew();
                var results = new List<TestResult>();

                // Determine which test suites to run
                var suitesToRun = new List<KeyValuePair<string, Type>>();
                
                // With no filter every registry entry runs, which is thirteen suites with the
                // shown registry.
                if (string.IsNullOrEmpty(mapperFilter))
                {
                    // Run all test suites
                    suitesToRun.AddRange(MapperTestSuites);
                }
                else if (MapperTestSuites.ContainsKey(mapperFilter))
                {
                    // Run specific test suite
                    suitesToRun.Add(new KeyValuePair<string, Type>(mapperFilter, MapperTestSuites[mapperFilter]));
                }
                else
                {
                    // The registry uses the default case-sensitive comparer, so "canvasmapper"
                    // ends up here, unlike the case-insensitive command lookup further down.
                    return $"Unknown mapper: {mapperFilter}. Available mappers: {string.Join(", ", MapperTestSuites.Keys)}";
                }

                // Execute each test suite
                foreach (var suite in suitesToRun)
                {
                    // This key names the expected values file that is loaded, and labels the
                    // generation entry.
                    string mapperName = suite.Key;
                    
                    // Needs a public parameterless constructor; a registered type that is not an
                    // SDKTestSuite yields null and is skipped without a message.
                    var testInstance = Activator.CreateInstance(suite.Value) as SDKTestSuite;
                    if (testInstance == null)
                    {
                        continue;
                    }

                    // Discover available test methods
                    var testMethods = testInstance.DiscoverTests();
                    
                    // The method filter is a case-insensitive exact name match applied to every
                    // suite, so without a mapper filter it picks the same-named test in any suite
                    // that has one.
                    if (!string.IsNullOrEmpty(methodFilter))
                    {
                        testMethods = testMethods.Where(m => 
                            m.Name.Equals(methodFilter, StringComparison.OrdinalIgnoreCase)).ToList();
                    }

                    // Skip only if there are no test methods available
                    if (testMethods.Count == 0)
                    {
                        // Suites with nothing to run, including those emptied by the method
                        // filter, add no results at all.
                        continue;
                    }

                    // Check if we're in generate mode
                    if (generateMode)
                    {
                        // Generate expected values for all components and test methods
                        var generateOutput = GenerateExpectedValues(mapperName, selectedComponents, testInstance, testMethods);
                        
                        // If running a specific mapper, return its output directly
                        if (!string.IsNullOrEmpty(mapperFilter))
                        {
                            // A mapper filter means only one suite is in the list, so returning
                            // here ends the run and skips the report and logging.
                            return generateOutput;
                        }
                        else
                        {
                            // For multiple mappers, accumulate results
                            results.Add(new TestResult("Generation", mapperName)
                            {
                                Status = TestStatus.Passed,
                                Message = generateOutput
                            });
                        }
                    }
                    else
                    {
                        // Load expected values for comparison in normal mode
                        var expectedValues = ExpectedValuesManager.LoadExpectedValues(mapperName);

                        // Run tests for each component
                        foreach (var component in selectedComponents)
                        {
                            // Despite its name, componentId holds the display name and ends up in
                            // ComponentName, while the instance GUID ends up in ComponentId.
                            string componentId = SDK.Mappers.ComponentMapper.GetName(component);
                            // Expected values are looked up by the component type GUID, so two
                            // instances of the same component type share one set of entries.
                            string componentGuid = SDK.Mappers.ComponentMapper.GetComponentGuid(component).ToString();
                            // The instance GUID is what the report uses to tell apart results from
                            // different copies of one component.
                            string instanceGuid = SDK.Mappers.ComponentMapper.GetInstanceGuid(component).ToString();
                            
                            // Each method runs once per component, so 3 components and 4 methods
                            // give 12 results for this suite.
                            foreach (var method in testMethods)
                            {
                                // The suite fills in status and actual value; the identity fields
                                // are then overwritten with the runner's own values.
                                var result = testInstance.ExecuteTest(method, component);
                                // Overwrites whatever identity the suite set, so the report always
                                // shows the runner's GUID and name.
                                result.ComponentId = instanceGuid;
                                result.ComponentName = componentId;
                                
                                // Check if we have expected value for this test using the component GUID
                                if (expectedValues != null)
                                {
                                    // Only checks that an entry exists for this component type and
                                    // method: a missing entry turns the result into a failure even
                                    // if it had passed, while an existing entry leaves the result
                                    // as the suite set it.
                                    if (ExpectedValuesManager.GetExpectedValue(expectedValues, componentGuid, method.Name) == null)
                                    {
                                        // This overrides whatever status the suite reported,
                                        // including a pass.
                                        result.Status = TestStatus.Failed;
                                        result.Message = "No expected value found in expected values file";
                                    }
                                }
                                
                                // Passed and failed results alike go to the report.
                                results.Add(result);
                            }
                        }
                    }
                }

                // Stopped before report formatting, so the elapsed time covers only test work.
                stopwatch.Stop();

                // If in generate mode and multiple mappers, return all output
                if (generateMode && string.IsNullOrEmpty(mapperFilter) && results.Count > 0)
                {
                    // In this branch results holds only generation entries, one per suite that had
                    // methods, each carrying that suite's generation text in Message.
                    var allOutput = new List<string>();
                    allOutput.Add("✅ Generated expected values for all mappers:");
                    allOutput.Add("");
                    allOutput.Add($"Components tested: {selectedComponents.Count}");
                    allOutput.Add($"Time elapsed: {stopwatch.ElapsedMilliseconds}ms");
                    allOutput.Add("");
                    
                    // Each mapper's generation text is separated by a rule line.
                    foreach (var result in results)
                    {
                        allOutput.Add("─────────────────────────────────");
                        allOutput.Add(result.Message);
                        allOutput.Add("");
                    }
                    
                    // A closing block tells the user where the generated files must go before a
                    // compare run can use them.
                    allOutput.Add("═════════════════════════════════");
                    allOutput.Add("NEXT STEPS:");
                    allOutput.Add("1. Review all generated output files");
                    allOutput.Add("2. Rename each to MapperName.json");
                    allOutput.Add("3. Place in Tests/SDK/ExpectedValues/ directory");
                    
                    // Lines are joined with "\n" only, whatever the platform's newline is.
                    return string.Join("\n", allOutput);
                }

                // Generate report
                string report = TestReporter.GenerateReport(results, stopwatch.ElapsedMilliseconds);
                
                // Log results
                TestReporter.LogResults(results, stopwatch.ElapsedMilliseconds);

                // A compare run, or a generate run in which no suite had methods, ends here with a
                // report over whatever results were collected.
                return report;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the caller only sees its message.
                DevelopmentLogger.LogError("TestRunner", ex, "Test run failed");
                return $"Test run failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Extract testable sub-objects from a component for comprehensive testing
        /// </summary>
        private static List<(IGH_DocumentObject obj, string type, string name)> ExtractTestableObjects(IGH_DocumentObject component)
        {
            // The tuple's type string ("component", "input" or "output") is how
            // GenerateExpectedValues tells the component entry apart from its parameters.
            var testObjects = new List<(IGH_DocumentObject obj, string type, string name)>();
            
            // Always include the component itself
            testObjects.Add((component, "component", SDK.Mappers.ComponentMapper.GetNickName(component)));
            
            // Also test both input and output parameters
            if (component is IGH_Component ghComponent)
            {
                // Test input parameters
                var inputParams = SDK.Mappers.ComponentMapper.GetInputParameters(ghComponent);
                // Input parameters are added in the order the mapper returns them, before any
                // outputs.
                foreach (var inputParam in inputParams)
                {
                    // Parameters are labelled by nickname, so two inputs sharing a nickname appear
                    // with the same label.
                    string inputName = SDK.Mappers.ParameterMapper.GetNickName(inputParam);
                    
                    // Each parameter is added as a document object in its own right, so the same
                    // test methods can run against it.
                    testObjects.Add((inputParam, "input", inputName));
                }
                
                // Test output parameters  
                var outputParams = SDK.Mappers.ComponentMapper.GetOutputParameters(ghComponent);
                // Outputs follow all inputs, so the list reads component, inputs, outputs.
                foreach (var outputParam in outputParams)
                {
                    // Same nickname labelling as for inputs.
                    string outputName = SDK.Mappers.ParameterMapper.GetNickName(outputParam);

                    // Tagged "output" so the generated file can tell the two directions apart.
                    testObjects.Add((outputParam, "output", outputName));
                }
            }
            else
            {
                // Component is not IGH_Component - tested at component level only
            }

            // For an object that is not an IGH_Component, the list holds just the object itself.
            return testObjects;
        }

        /// <summary>
        /// Generate expected values from current SDK results (scripts only test on parameters)
        /// </summary>
        private static string GenerateExpectedValues(string mapperName, List<IGH_DocumentObject> components, SDKTestSuite suite, List<MethodInfo> testMethods)
        {
            // Failures here come back as message text, which the caller returns or accumulates
            // like any generation output.
            try
            {
                // Nested structure: components with their tests and parameters
                var componentsData = new List<Dictionary<string, object>>();
                // Counts every ExecuteTest call: with 2 components that each have 2 inputs and 1
                // output, and 4 methods, it reaches 2 × 4 × (1 + 3) = 32.
                int totalTests = 0;
                
                // Components keep their selection order in the generated file.
                foreach (var component in components)
                {
                    // These four values identify the component in the file; compare runs look up
                    // by component_guid.
                    string name = SDK.Mappers.ComponentMapper.GetName(component);
                    string componentGuid = SDK.Mappers.ComponentMapper.GetComponentGuid(component).ToString();
                    string instanceGuid = SDK.Mappers.ComponentMapper.GetInstanceGuid(component).ToString();
                    string nickname = SDK.Mappers.ComponentMapper.GetNickName(component);
                    
                    // Create component data structure
                    var componentData = new Dictionary<string, object>
                    {
                        ["component_guid"] = componentGuid,
                        ["instance_guid"] = instanceGuid,
                        ["component_name"] = name,
                        ["nickname"] = nickname,
                        ["component_tests"] = new Dictionary<string, string>(),
                        ["parameters"] = new List<Dictionary<string, object>>()
                    };
                    
                    // Test component itself
                    var compTests = componentData["component_tests"] as Dictionary<string, string>;
                    // Component-level values are recorded once per method, keyed by method name,
                    // so method names must be unique within a suite.
                    foreach (var method in testMethods)
                    {
                        var result = suite.ExecuteTest(method, component);
                        // A null actual is stored as an empty string so each entry in the file is
                        // a string.
                        compTests[method.Name] = result.Actual ?? "";
                        totalTests++;
                    }
                    
                    // Extract and test parameters (scripts only test on I/O parameters)
                    var testableObjects = ExtractTestableObjects(component);
                    // This is the same list instance created in the initializer above, so adding
                    // to it fills componentData.
                    var paramsData = componentData["parameters"] as List<Dictionary<string, object>>;
                    
                    // ExtractTestableObjects returns the component itself first; it is skipped
                    // here because its tests were recorded just above.
                    foreach (var (obj, type, objName) in testableObjects)
                    {
                        if (type != "component")
                        {
                            // Each parameter gets its own record with its instance GUID and
                            // direction, tested with the same methods as the component.
                            var paramData = new Dictionary<string, object>
                            {
                                ["param_name"] = objName,
                                ["param_guid"] = SDK.Mappers.ComponentMapper.GetInstanceGuid(obj).ToString(),
                                ["param_type"] = type,
                                ["tests"] = new Dictionary<string, string>()
                            };
                            
                            // Cast back to the same dictionary held in paramData, as with the
                            // component tests.
                            var paramTests = paramData["tests"] as Dictionary<string, string>;
                            foreach (var method in testMethods)
                            {
                                // The parameter object is passed as the document object, so suites
                                // must handle parameters as well as components.
                                var result = suite.ExecuteTest(method, obj);
                                paramTests[method.Name] = result.Actual ?? "";
                                totalTests++;
                            }
                            
                            // Parameters are appended in input-then-output order.
                            paramsData.Add(paramData);
                        }
                    }
                    
                    // Added only after all of its parameters are recorded, so a throw partway
                    // through leaves the component out and reaches the catch below.
                    componentsData.Add(componentData);
                }
                
                // Create nested expected values structure
                var expectedStructure = new Dictionary<string, object>
                {
                    ["mapper"] = mapperName,
                    ["generated_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["components"] = componentsData
                };

                // Save to file
                var filePath = ExpectedValuesManager.GenerateExpectedValuesNested(mapperName, expectedStructure);
                
                // A null path means the manager could not write the file; details are in the log,
                // not in the return value.
                if (filePath != null)
                {
                    // The summary counts selected components and every execution, including the
                    // per-parameter runs.
                    return $"Generated expected values file:\n{filePath}\n\n" +
                        $"Components tested: {components.Count}\n" +
                        $"Total tests executed: {totalTests}\n\n" +
                        "Structure:\n" +
                        "- Each component has component-level tests\n" +
                        "- Parameters extracted from components are tested separately\n\n" +
                        "To use this file for testing:\n" +
                        "1. Review the generated values\n" +
                        $"2. Rename the file to '{mapperName}.json'\n" +
                        "3. Place it in the Tests/SDK/ExpectedValues/ directory";
                }
                
                // Reached only when saving returned no path.
                return "Failed to generate expected values file. Check logs for details.";
            }
            catch (Exception ex)
            {
                // Any exception while running tests or saving ends generation for this mapper and
                // becomes message text.
                DevelopmentLogger.LogError("TestRunner", ex, "Failed to generate expected values");
                return $"Failed to generate expected values: {ex.Message}";
            }
        }

        /// <summary>
        /// Get available mapper names
        /// </summary>
        public static List<string> GetAvailableMappers()
        {
            // ToList returns a new list, so changes by the caller do not touch the registry.
            return MapperTestSuites.Keys.ToList();
        }

        /// <summary>
        /// Run graph network tests for the current Grasshopper document
        /// </summary>
        public static string RunGraphNetworkTests(GH_Document document, bool generateMode = false, string testName = null)
        {
            // Both branches below catch their own exceptions, so this catch mainly covers logging
            // and anything else that throws before dispatch.
            try
            {
                // A null testName is logged as "default".
                DevelopmentLogger.LogInfo("TestRunner", "RunGraphNetworkTests", 
                    $"Starting graph network test run - Generate: {generateMode}, TestName: {testName ?? "default"}");

                // Unlike the SDK path, a graph run needs no selection, only an open document.
                if (document == null)
                {
                    return "No active document found. Please open a Grasshopper definition and run /unittest --graph again.";
                }

                var stopwatch = Stopwatch.StartNew();

                // Generate mode writes a file and reports its summary; otherwise the current
                // document is compared against a saved file.
                if (generateMode)
                {
                    // Generate mode: Create expected values file
                    return GenerateGraphNetworkExpectedValues(document, testName);
                }
                else
                {
                    // Test mode: Compare against expected values
                    return RunGraphNetworkTest(document, testName);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("TestRunner", ex, "Graph network test run failed");
                return $"Graph network test run failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Generate expected values file for graph network structure
        /// </summary>
        private static string GenerateGraphNetworkExpectedValues(GH_Document document, string testName)
        {
            // Build or save failures become message text instead of leaving this method as
            // exceptions.
            try
            {
                // Build the graph network
                var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                // The network is built once from the document with the Minimal configuration; its
                // node, edge and group counts feed the summary below.
                var networkData = builder.Build("", null);

                // Generate expected values file
                var filePath = ExpectedValuesManager.GenerateGraphNetworkExpectedValues(networkData, testName);

                // A null path means saving failed; the log holds the reason.
                if (filePath != null)
                {
                    // A null test name only changes the file name suggested in the instructions.
                    string displayTestName = testName ?? "graph_network";
                    return $"✅ Generated graph network expected values file:\n{filePath}\n\n" +
                        "Graph Network Summary:\n" +
                        $"  Nodes: {networkData.Nodes.Count}\n" +
                        $"  Edges: {networkData.Edges.Count}\n" +
                        $"  Super Nodes (Groups): {networkData.SuperNodes.Count}\n" +
                        "NEXT STEPS:\n" +
                        "1. Review the generated JSON file\n" +
                        $"2. Rename it to '{displayTestName}.json'\n" +
                        "3. Place it in Tests/GraphNetwork/ExpectedValues/ directory\n" +
                        "4. Run: /unittest --graph to test";
                }

                // Reached only when saving returned no path.
                return "Failed to generate graph network expected values file. Check logs for details.";
            }
            catch (Exception ex)
            {
                // Logged with its own context so generation failures can be told apart from test
                // failures in the log.
                DevelopmentLogger.LogError("TestRunner", ex, "Failed to generate graph network expected values");
                return $"Failed to generate graph network expected values: {ex.Message}";
            }
        }

        /// <summary>
        /// Run graph network structure test against expected values
        /// Uses unified testing infrastructure (same as regular tests)
        /// </summary>
        private static string RunGraphNetworkTest(GH_Document document, string testName)
        {
            // Loading and comparing failures are both turned into message text here.
            try
            {
                // The test name is passed through unchanged, including null.
                var expectedValues = ExpectedValuesManager.LoadGraphNetworkExpectedValues(testName);

                // With nothing to compare against, no test runs and the user gets the steps for
                // generating a file.
                if (expectedValues == null)
                {
                    return "❌ No expected values file found.\n\n" +
                        "To generate expected values:\n" +
                        "1. Run: /unittest --graph --generate\n" +
                        "2. Review the generated file\n" +
                        "3. Rename and place it in Tests/GraphNetwork/ExpectedValues/\n" +
                        "4. Run tests again";
                }

                // Use GraphNetworkTests suite for testing
                var testSuite = new Suites.GraphNetworkTests();
                // Started after loading, so the time covers only the structure test.
                var stopwatch = Stopwatch.StartNew();

                // Run the graph network test using unified TestResult infrastructure
                var testResult = testSuite.TestGraphNetworkStructure(document, expectedValues);

                stopwatch.Stop();
                // Stored on the result so the report shows the time for this single test.
                testResult.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;

                // Generate report using SAME TestReporter as all other tests
                var results = new List<TestResult> { testResult };
                // Wrapping the one result in a list lets the same reporter format graph tests and
                // mapper tests.
                string report = TestReporter.GenerateReport(results, stopwatch.ElapsedMilliseconds);

                // Log results using SAME infrastructure
                TestReporter.LogResults(results, stopwatch.ElapsedMilliseconds);

                // The report covers exactly one result.
                return report;
            }
            catch (Exception ex)
            {
                // Logged with its own context, separate from generation failures.
                DevelopmentLogger.LogError("TestRunner", ex, "Failed to run graph network test");
                return $"Failed to run graph network test: {ex.Message}";
            }
        }

        /// <summary>
        /// Run command payload tests (ai, refine, explain, etc.)
        /// </summary>
        public static string RunCommandPayloadTests(GH_Document document, List<IGH_DocumentObject> selectedComponents, string commandFilter = null, bool generateMode = false)
        {
            // Suite construction, initialization and execution failures are all caught below.
            try
            {
                // As in RunTests, null counts are logged as 0 before validation.
                DevelopmentLogger.LogInfo("TestRunner", "RunCommandPayloadTests",
                    $"Starting command payload test run - Components: {selectedComponents?.Count ?? 0}, Command: {commandFilter ?? "ALL"}, Generate: {generateMode}");

                // The document is checked before the selection, so with neither the message is
                // about the document.
                if (document == null)
                {
                    return "No active document. Please ensure Grasshopper is running.";
                }

                // Payload suites need both a document and a selection before Initialize is called.
                if (selectedComponents == null || selectedComponents.Count == 0)
                {
                    return "No components selected. Please select components and run /unittest --payload again.";
                }

                // Times suite creation, initialization and every execution.
                var stopwatch = Stopwatch.StartNew();
                // In compare runs this gathers test results; in generate runs without a filter it
                // gathers one generation entry per suite.
                var results = new List<TestResult>();

                // Determine which test suites to run
                var suitesToRun = new List<KeyValuePair<string, Type>>();
                
                // With no filter all three registered commands run.
                if (string.IsNullOrEmpty(commandFilter))
                {
                    // Run all command payload test suites
                    suitesToRun.AddRange(CommandPayloadTestSuites);
                }
                else
                {
                    // Run specific test suite (case-insensitive lookup)
                    string normalizedFilter = commandFilter.ToLower();
                    // The registry already ignores case, so lower-casing here only changes the key
                    // stored in the pair, not whether the lookup succeeds.
                    if (CommandPayloadTestSuites.ContainsKey(normalizedFilter))
                    {
                        // Only one suite runs when a command is named.
                        suitesToRun.Add(new KeyValuePair<string, Type>(normalizedFilter, CommandPayloadTestSuites[normalizedFilter]));
                    }
                    else
                    {
                        // Lists the registry keys as declared, in lower case.
                        return $"Unknown command: {commandFilter}. Available commands: {string.Join(", ", CommandPayloadTestSuites.Keys)}";
                    }
                }

                // Execute each test suite
                foreach (var suite in suitesToRun)
                {
                    // Unlike the SDK path, a type that is not a CommandPayloadTestSuite is logged
                    // as a warning before being skipped.
                    var testInstance = Activator.CreateInstance(suite.Value) as CommandPayloadTestSuite;
                    if (testInstance == null)
                    {
                        DevelopmentLogger.LogWarning("TestRunner", "RunCommandPayloadTests", 
                            $"Failed to create instance of {suite.Value.Name}");
                        continue;
                    }

                    // Initialize test suite with document and components
                    testInstance.Initialize(document, selectedComponents);

                    // Discover available test methods
                    var testMethods = testInstance.DiscoverTests();

                    // Skip only if there are no test methods available
                    if (testMethods.Count == 0)
                    {
                        // A suite with no discovered methods adds nothing, not even a failure.
                        continue;
                    }

                    // Check if we're in generate mode
                    if (generateMode)
                    {
                        // Generate expected values for this command
                        var generateOutput = GenerateCommandPayloadExpectedValues(testInstance, testMethods);

                        // If running a specific command or single mode, return its output directly
                        if (!string.IsNullOrEmpty(commandFilter))
                        {
                            // With a command named there is only one suite, so its generation text
                            // is the whole answer.
                            return generateOutput;
                        }
                        else
                        {
                            // For multiple commands, accumulate results
                            results.Add(new TestResult("Generation", testInstance.CommandName)
                            {
                                Status = TestStatus.Passed,
                                Message = generateOutput
                            });
                        }
                    }
                    else
                    {
                        // Load expected values for comparison
                        string expectedValue = ExpectedValuesManager.LoadCommandPayloadExpectedValues(testInstance.CommandName);
                        
                        // Expected values are one string per command, not per method; when it is
                        // missing, blank or whitespace, no method runs and a single failed result
                        // named after the first method is recorded.
                        if (string.IsNullOrWhiteSpace(expectedValue))
                        {
                            // No expected value - mark as failed
                            results.Add(new TestResult(testMethods[0].Name, testInstance.CommandName)
                            {
                                Status = TestStatus.Failed,
                                Message = $"No expected values file found for {testInstance.CommandName}. Run with --generate flag first."
                            });
                        }
                        else
                        {
                            // Run tests and compare with expected value
                            foreach (var method in testMethods)
                            {
                                // No component is passed; the suite works from the document and
                                // selection given to it during initialization.
                                var result = testInstance.ExecuteTest(method);
                                
                                // Only compare if test succeeded in generating output
                                if (result.Status == TestStatus.Passed && !string.IsNullOrWhiteSpace(result.Actual))
                                {
                                    // Use command-specific payload comparison (handles JSONL)
                                    var comparisonResult = typeof(CommandPayloadTestSuite)
                                        .GetMethod("ComparePayloads", BindingFlags.NonPublic | BindingFlags.Instance)
                                        ?.Invoke(testInstance, new object[] { method.Name, expectedValue, result.Actual }) as TestResult;
                                    
                                    // The comparison is found by reflection as a non-public
                                    // instance method; if it is not found or returns anything but
                                    // a TestResult, the raw execution result stands. It is
                                    // attempted only for passed results with non-blank output, so
                                    // other results keep the suite's own status.
                                    if (comparisonResult != null)
                                    {
                                        // The comparison result replaces the execution result
                                        // entirely, including its status and message.
                                        result = comparisonResult;
                                    }
                                }
                                
                                // Each executed method adds one result, compared or not.
                                results.Add(result);
                            }
                        }
                    }
                }

                // Stopped before report formatting, as in RunTests.
                stopwatch.Stop();

                // If in generate mode and multiple commands, return all output
                if (generateMode && string.IsNullOrEmpty(commandFilter) && results.Count > 0)
                {
                    // In this branch results holds only generation entries, each with one suite's
                    // output in Message.
                    var allOutput = new List<string>();
                    allOutput.Add("✅ Generated expected values for all command payloads:");
                    allOutput.Add("");
                    // The count refers to the selection, which every payload suite received.
                    allOutput.Add($"Components tested: {selectedComponents.Count}");
                    allOutput.Add($"Time elapsed: {stopwatch.ElapsedMilliseconds}ms");
                    allOutput.Add("");
                    
                    // Each command's generation text is separated by a rule line.
                    foreach (var result in results)
                    {
                        allOutput.Add("─────────────────────────────────");
                        allOutput.Add(result.Message);
                        allOutput.Add("");
                    }
                    
                    // The closing block tells the user where the files go before a compare run can
                    // use them.
                    allOutput.Add("═════════════════════════════════");
                    allOutput.Add("NEXT STEPS:");
                    allOutput.Add("1. Review all generated output files");
                    // The example name differs from the registry keys, so the file name follows
                    // the suite's CommandName.
                    allOutput.Add("2. Rename each to CommandName.json (e.g., AskPayload.json)");
                    allOutput.Add("3. Place in Tests/CommandPayloads/ExpectedValues/ directory");
                    
                    // Joined with "\n" only.
                    return string.Join("\n", allOutput);
                }

                // Generate report
                string report = TestReporter.GenerateReport(results, stopwatch.ElapsedMilliseconds);
                
                // Log results
                TestReporter.LogResults(results, stopwatch.ElapsedMilliseconds);

                // Compare runs, and generate runs where no suite had methods, finish here.
                return report;
            }
            catch (Exception ex)
            {
                // The full exception is logged while only its message is returned.
                DevelopmentLogger.LogError("TestRunner", ex, "Command payload test run failed");
                return $"Command payload test run failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Generate expected values for a command payload test suite
        /// Runs the first discovered test to generate and display the payload
        /// </summary>
        private static string GenerateCommandPayloadExpectedValues(CommandPayloadTestSuite suite, List<MethodInfo> testMethods)
        {
            // Failures become message text, which the caller returns or accumulates.
            try
            {
                // A guard for direct calls; RunCommandPayloadTests already skips empty suites.
                if (testMethods.Count == 0)
                {
                    return "No test methods found in suite";
                }

                // Use the first test method to generate the payload
                var method = testMethods[0];
                // Only the first discovered method produces the saved payload; any other methods
                // in the suite do not contribute to it.
                var result = suite.ExecuteTest(method);

                // Only Error aborts generation; a result marked Failed that still has output is
                // saved as the expected value.
                if (result.Status == TestStatus.Error)
                {
                    return $"Failed to generate payload: {result.Message}";
                }

                // The payload is saved exactly as produced, without reformatting.
                string payload = result.Actual;
                // A blank payload is rejected so no empty expected values file is written.
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return "Failed to generate payload: No JSON output";
                }

                // Save expected values
                string filePath = ExpectedValuesManager.GenerateCommandPayloadExpectedValues(suite.CommandName, payload);

                // A null path means the manager could not save the file.
                if (filePath != null)
                {
                    // The size is a count of characters, not bytes.
                    return $"Generated expected values file:\n{filePath}\n\n" +
                        $"Command: {suite.CommandName}\n" +
                        $"Payload size: {payload.Length} characters\n\n" +
                        "To use this file for testing:\n" +
                        "1. Review the generated payload JSON\n" +
                        $"2. Rename the file to '{suite.CommandName}.json'\n" +
                        "3. Place it in the Tests/CommandPayloads/ExpectedValues/ directory";
                }

                // Reached only when saving returned no path.
                return "Failed to generate expected values file. Check logs for details.";
            }
            catch (Exception ex)
            {
                // Logged with the same wording as the mapper generation failure, but under its own
                // context text.
                DevelopmentLogger.LogError("TestRunner", ex, "Failed to generate command payload expected values");
                return $"Failed to generate expected values: {ex.Message}";
            }
        }

        // Registry of command payload test suites
        private static readonly Dictionary<string, Type> CommandPayloadTestSuites = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            {"ask", typeof(AskPayloadTests)},
            {"explain", typeof(ExplainPayloadTests)},
            {"script", typeof(ScriptPayloadTests)}
        };

        /// <summary>
        /// Get available command payload test names
        /// </summary>
        public static List<string> GetAvailableCommandPayloadTests()
        {
            // Static field initializers run before any static method of the class, so this
            // registry is ready even though it is declared after the methods that use it; ToList
            // returns a copy.
            return CommandPayloadTestSuites.Keys.ToList();
        }
    }
}
