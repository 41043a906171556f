using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Testing.Comparison;
using GH_Plugin.InlineChat.Tools.ParameterDataSampler;
using GH_Plugin.InlineChat.Testing.Suites.ParameterDataSampler;
using GH_Plugin.InlineChat.Tools;
using Grasshopper.Kernel;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Discovery + execution engine for ParameterDataSampler scenario tests.
    ///
    /// For each registered suite:
    ///   1) Resolve the fixture .gh under <c>Tests/ParameterDataSampler/Fixtures/</c>.
    ///   2) Load it into the given <see cref="GH_Document"/>.
    ///   3) For every method carrying <see cref="ScenarioAttribute"/>, invoke it to get the objects to sample.
    ///   4) Run <see cref="ParameterDataSampler.Sample"/>.
    ///   5) In <see cref="Mode.Compare"/>, diff against <c>Tests/ParameterDataSampler/ExpectedValues/&lt;Suite&gt;_sample.json</c>.
    ///      In <see cref="Mode.Generate"/>, write that file. In <see cref="Mode.Demo"/>, sample the
    ///      currently open document (no save/load; use for editing + regenerating).
    /// </summary>
    public static class ParameterDataSamplerScenarioRunner
    {
        private const string CATEGORY = "ParameterDataSamplerScenarioRunner";
        private const string FIXTURES_REL_DIR = "Tests\\ParameterDataSampler\\Fixtures";
        private const string EXPECTED_REL_DIR = "Tests\\ParameterDataSampler\\ExpectedValues";

        /// <summary>Suite registry. Add new suites here.</summary>
        private static readonly Dictionary<string, Type> ScenarioSuites = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "DataTypes", typeof(DataTypesScenarios) }
        };
        
        /// <summary>
        /// Runs the current implementation: loads each scenario fixture file off disk into the
        /// document, runs ParameterDataSampler on the selected objects, compares the result with the
        /// expected values, then removes the loaded objects again.
        /// On sample mismatch, a line diff of expected and actual JSON is added to the report.
        /// </summary>
        public static string Run(GH_Document document, string suiteFilter = null, string scenarioFilter = null)
        {
            return Execute(document, Mode.Compare, suiteFilter, scenarioFilter);
        }

        /// <summary>
        /// Samples the currently open document without loading the fixture. Use when editing a
        /// fixture and you want to inspect its sample JSON without going through the load + sample round-trip.
        /// </summary>
        public static string Demo(GH_Document document, string suiteFilter, string scenarioFilter)
        {
            return Execute(document, Mode.Demo, suiteFilter, scenarioFilter);
        }

        /// <summary>
        /// Generates expected values by using the current implementation of the extension.
        /// Overwrites any existing expected values with newly generated ones.
        /// This is used to create reference outputs when the code has been tested and verified as correct.
        /// </summary>
        public static string Generate(GH_Document document, string suiteFilter = null, string scenarioFilter = null)
        {
            return Execute(document, Mode.Generate, suiteFilter, scenarioFilter);
        }

        /// <summary>Returns every suite key registered in <see cref="ScenarioSuites"/>.</summary>
        public static IReadOnlyCollection<string> GetSuiteNames()
        {
            return ScenarioSuites.Keys;
        }

        /// <summary>Resolves a suite key to an instance's fixture, or null if missing.</summary>
        public static string GetSuiteFixtureName(string suiteName)
        {
            if (string.IsNullOrEmpty(suiteName)) return null;
            if (!ScenarioSuites.TryGetValue(suiteName, out var type)) return null;
            try
            {
                var instance = (ParameterDataSamplerScenarioSuite)Activator.CreateInstance(type);
                return instance?.Fixture;
            }
            catch { return null; }
        }
        
        // These tests come with fixtures for input. They are .gh files in the fixtures folder.
        // Outside Demo mode each fixture gets loaded into the document for the scenario and
        // its loaded objects are removed again once the scenario is done.

        private static string Execute(GH_Document activeDoc, Mode mode, string suiteFilter, string scenarioFilter)
        {
            DevelopmentLogger.LogInfo(CATEGORY, "Execute", $"Mode={mode} suiteFilter='{suiteFilter}' scenarioFilter='{scenarioFilter}'");

            if (activeDoc == null)
            {
                return "❌ No active Grasshopper document.";
            }

            // Fixtures and baselines are resolved relative to this root, so without it no mode can
            // run.
            string projectRoot = DevelopmentSettings.GetProjectRoot();
            if (string.IsNullOrEmpty(projectRoot))
            {
                return "❌ Could not locate the project root (looking for Ant.csproj).\n\n" +
                       "These tests require a development build of the plugin — run from a checkout of the source repo.";
            }

            var suitesToRun = ResolveSuites(suiteFilter);
            if (suitesToRun.Count == 0)
            {
                return "❌ No suite matches filter '" + suiteFilter + "'. Available: " + string.Join(", ", ScenarioSuites.Keys);
            }

            var report = new StringBuilder();
            report.AppendLine($"ParameterDataSampler Scenarios — {mode.ToString().ToUpper()} mode");
            report.AppendLine("══════════════════════════════════════════════");
            report.AppendLine();

            int ran = 0, pass = 0, fail = 0, skip = 0;

            // Flatten suites × scenarios up front so per-suite scenario counts can be computed.
            var plan = suitesToRun
                .Select(s => (Suite: (ParameterDataSamplerScenarioSuite)Activator.CreateInstance(s.Value), Entry: s))
                .SelectMany(s => s.Suite.DiscoverScenarios()
                    .Where(m => MatchesScenarioFilter(m, scenarioFilter))
                    .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(m => (Suite: s.Suite, Method: m)))
                .ToList();

            string currentSuiteHeader = null;

            for (int i = 0; i < plan.Count; i++)
            {
                var entry = plan[i];

                // A header is printed only when the suite changes; this relies on plan keeping
                // each suite's scenarios contiguous, which the SelectMany above ensures.
                if (entry.Suite.SuiteName != currentSuiteHeader)
                {
                    if (currentSuiteHeader != null) report.AppendLine();
                    // Counts are taken from the filtered plan, so a suite header reflects only the
                    // scenarios that will actually run.
                    int suiteCount = plan.Count(e => e.Suite.SuiteName == entry.Suite.SuiteName);
                    report.AppendLine($"Suite: {entry.Suite.SuiteName}  ({suiteCount} scenario(s))");
                    report.AppendLine(new string('-', 50));
                    currentSuiteHeader = entry.Suite.SuiteName;
                }

                // Demo works on the user's open document, so its objects must never be removed
                // afterwards.
                bool cleanupAfter = mode != Mode.Demo;
                ran++;
                var outcome = ExecuteSingle(activeDoc, entry.Suite, entry.Method, mode, projectRoot, cleanupAfter);
                report.AppendLine(outcome.Line);
                if (outcome.DetailIndented != null) report.AppendLine(outcome.DetailIndented);

                switch (outcome.Status)
                {
                    case Status.Pass: pass++; break;
                    case Status.Fail: fail++; break;
                    case Status.Skip: skip++; break;
                }
            }

            if (plan.Count > 0) report.AppendLine();
            report.AppendLine("Summary");
            report.AppendLine(new string('-', 50));
            report.AppendLine($"Run: {ran}   Pass: {pass}   Fail: {fail}   Skip: {skip}");
            report.AppendLine();
            // Skips do not fail the run; only Fail outcomes do.
            report.AppendLine(fail == 0 ? "Result: PASS" : "Result: FAIL — see per-scenario details above and dev logs for diffs.");
            return report.ToString();
        }

        private static Outcome ExecuteSingle(
            GH_Document activeDoc,
            ParameterDataSamplerScenarioSuite suite,
            MethodInfo scenarioMethod,
            Mode mode,
            string projectRoot,
            bool cleanupAfter)
        {
            var scenarioId = suite.SuiteName + "." + scenarioMethod.Name;
            var suiteFixture = suite.Fixture;

            if (mode == Mode.Demo)
            {
                return RunDemoAgainstOpenDocument(activeDoc, suite, scenarioMethod, scenarioId, suiteFixture);
            }

            // A missing fixture is a skip rather than a failure, so a suite without a fixture on
            // disk does not fail the whole run.
            string fixtureAbsolutePath = ResolveFixturePath(suiteFixture, projectRoot);
            if (fixtureAbsolutePath == null || !File.Exists(fixtureAbsolutePath))
            {
                return new Outcome
                {
                    Status = Status.Skip,
                    Line = $"  ⚠ [skip] {scenarioId} — fixture '{suiteFixture}' not found at: {fixtureAbsolutePath ?? "<unresolved>"}"
                };
            }

            // A null result signals a failed load; in that case nothing was added, so there is
            // nothing for the finally block below to remove.
            var loadedObjectIds = FixtureLoader.LoadIntoLiveCanvas(fixtureAbsolutePath, activeDoc, out string loadError);
            if (loadedObjectIds == null)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [fixture-load-error] {scenarioId}",
                    DetailIndented = "      " + (loadError ?? "<no error message>")
                };
            }

            // The finally block removes the loaded objects even when sampling or comparison
            // throws, so fixture objects never pile up across scenarios.
            try
            {
                var context = new FixtureContext(activeDoc, suiteFixture ?? "<unknown>", loadedObjectIds);

                List<Guid> selectedGuids;
                try
                {
                    selectedGuids = InvokeScenarioForSelection(suite, scenarioMethod, context);
                }
                catch (Exception scenErr)
                {
                    // Reflection wraps exceptions thrown inside the scenario in
                    // TargetInvocationException, so the inner message is the useful one.
                    var inner = scenErr.InnerException ?? scenErr;
                    return new Outcome
                    {
                        Status = Status.Fail,
                        Line = $"  ✗ [scenario-build-error] {scenarioId}",
                        DetailIndented = "      " + inner.Message
                    };
                }

                var request = BuildRequestFromSelection(activeDoc, selectedGuids);
                var response = ParameterDataSampler.Sample(activeDoc, request);
                // Baselines are compared as exact strings, so any change to this serialization
                // will make every existing baseline mismatch.
                var actualSampleJson = SampleResponseNormalizer.SerializeIndented(response, activeDoc);

                if (mode == Mode.Generate)
                {
                    // Every scenario of a suite writes to the same file, so the last scenario run
                    // in the suite decides the baseline contents.
                    return WriteBaseline(scenarioId, suite.SuiteName, actualSampleJson, projectRoot);
                }

                // Every scenario of a suite is compared against that same single baseline file.
                return CompareWithBaseline(scenarioId, suite.SuiteName, actualSampleJson, projectRoot);
            }
            finally
            {
                if (cleanupAfter)
                {
                    FixtureLoader.RemoveLoadedObjects(activeDoc, loadedObjectIds);
                }
            }
        }

        /// <summary>
        /// Demo mode: the user has already opened the fixture .gh in the document. Run the scenario
        /// method against every object in it, sample the open document, and hand the JSON back to the user
        /// in a detail block. Does NOT save the .gh or touch disk.
        /// </summary>
        private static Outcome RunDemoAgainstOpenDocument(
            GH_Document activeDoc,
            ParameterDataSamplerScenarioSuite suite,
            MethodInfo scenarioMethod,
            string scenarioId,
            string fixtureName)
        {
            // The whole open canvas becomes the context, standing in for the loaded object set
            // used in the other modes.
            var existingGuids = activeDoc.Objects
                .Where(o => o != null)
                .Select(o => o.InstanceGuid)
                .ToList();
            if (existingGuids.Count == 0)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [empty-canvas] {scenarioId} — open '{fixtureName}.gh' before running --demo."
                };
            }

            var context = new FixtureContext(activeDoc, fixtureName ?? "<unknown>", existingGuids);

            List<Guid> selectedGuids;
            try
            {
                selectedGuids = InvokeScenarioForSelection(suite, scenarioMethod, context);
            }
            catch (Exception scenErr)
            {
                var inner = scenErr.InnerException ?? scenErr;
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [scenario-build-error] {scenarioId} — is '{fixtureName}.gh' open on the canvas?",
                    DetailIndented = "      " + inner.Message
                };
            }

            try
            {
                var request = BuildRequestFromSelection(activeDoc, selectedGuids);
                var response = ParameterDataSampler.Sample(activeDoc, request);
                var sampleJson = SampleResponseNormalizer.SerializeIndented(response, activeDoc);

                var sb = new StringBuilder();
                sb.AppendLine("```json");
                sb.Append(sampleJson);
                // Makes sure the closing fence starts on its own line.
                if (!sampleJson.EndsWith("\n")) sb.AppendLine();
                sb.Append("```");

                return new Outcome
                {
                    Status = Status.Pass,
                    Line = $"  ▶ [demo] {scenarioId} — sampled {response.TotalRequests} request(s) " +
                           $"(OK: {response.SuccessfulRequests}, Failed: {response.FailedRequests}). JSON below:",
                    DetailIndented = sb.ToString()
                };
            }
            catch (Exception sampleErr)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [sample-error] {scenarioId}",
                    DetailIndented = "      " + sampleErr.Message
                };
            }
        }
        
        /// <summary>
        /// Invoke a scenario method. Declared return type is <c>IEnumerable&lt;IGH_DocumentObject&gt;</c>;
        /// we materialise it into <c>List&lt;Guid&gt;</c> normalised against <see cref="IGH_InstanceDescription.InstanceGuid"/>.
        /// A null enumerable is treated as an error — scenario methods must return an explicit (possibly empty) set.
        /// </summary>
        private static List<Guid> InvokeScenarioForSelection(
            ParameterDataSamplerScenarioSuite suite,
            MethodInfo scenarioMethod,
            FixtureContext context)
        {
            var raw = scenarioMethod.Invoke(suite, new object[] { context });
            if (raw == null)
            {
                throw new InvalidOperationException(
                    "Scenario " + scenarioMethod.Name + " returned null — return an empty list, not null, to select nothing.");
            }

            // The check is made on the runtime value, so a scenario declared with a broader return
            // type still passes if the returned object implements this interface.
            if (!(raw is System.Collections.Generic.IEnumerable<IGH_DocumentObject> enumerable))
            {
                throw new InvalidOperationException(
                    $"Scenario {scenarioMethod.Name} returned {raw.GetType().Name}; expected IEnumerable<IGH_DocumentObject>.");
            }

            // Null entries are dropped; an empty result is allowed and produces an empty request.
            return enumerable
                .Where(o => o != null)
                .Select(o => o.InstanceGuid)
                .ToList();
        }
        
        /// <summary>
        /// Builds a ParameterDataSampleRequest from the selection,
        /// converting each selected GUID into either a component input/output query or a direct parameter query.
        /// </summary>
        private static ParameterDataSampleRequest BuildRequestFromSelection(GH_Document document, List<Guid> selectedGuids)
        {
            var request = new ParameterDataSampleRequest();

            if (selectedGuids == null || selectedGuids.Count == 0) return request;

            var selectedSet = new HashSet<Guid>(selectedGuids);

            // Queries follow document object order, not selection order, and a GUID listed twice
            // yields only one set of queries.
            foreach (var obj in document.Objects)
            {
                if (obj == null) continue;
                if (!selectedSet.Contains(obj.InstanceGuid)) continue;

                string instanceId = obj.InstanceGuid.ToString();

                // A component produces one query per input and output, e.g. 2 inputs and 1 output
                // give ids ending #input#0, #input#1 and #output#0.
                if (obj is IGH_Component component)
                {
                    var inputs = ComponentMapper.GetInputParameters(component) ?? new List<IGH_Param>();
                    for (int i = 0; i < inputs.Count; i++)
                    {
                        request.Requests.Add(new ParameterSampleQuery
                        {
                            RequestId = $"{instanceId}#input#{i}",
                            ComponentInstanceGuid = instanceId,
                            ParameterIndex = i,
                            IsOutput = false
                        });
                    }

                    var outputs = ComponentMapper.GetOutputParameters(component) ?? new List<IGH_Param>();
                    for (int i = 0; i < outputs.Count; i++)
                    {
                        request.Requests.Add(new ParameterSampleQuery
                        {
                            RequestId = $"{instanceId}#output#{i}",
                            ComponentInstanceGuid = instanceId,
                            ParameterIndex = i,
                            IsOutput = true
                        });
                    }
                }
                else if (ComponentMapper.IsParameter(obj))
                {
                    // Standalone parameters carry no ParameterIndex and are always queried with
                    // IsOutput false.
                    request.Requests.Add(new ParameterSampleQuery
                    {
                        RequestId = $"{instanceId}#param",
                        ComponentInstanceGuid = instanceId,
                        IsOutput = false
                    });
                }
            }

            return request;
        }
        
        private static Outcome WriteBaseline(string scenarioId, string suiteName, string actualSampleJson, string projectRoot)
        {
            // One baseline per suite, e.g. the DataTypes suite writes
            // ExpectedValues\DataTypes_sample.json.
            string baselinePath = Path.Combine(projectRoot, EXPECTED_REL_DIR, suiteName + "_sample.json");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(baselinePath));
                File.WriteAllText(baselinePath, actualSampleJson, Encoding.UTF8);
                return new Outcome { Status = Status.Pass, Line = $"  ✓ [baseline] {scenarioId} — wrote sample baseline" };
            }
            catch (Exception err)
            {
                DevelopmentLogger.LogError(CATEGORY, err, "Failed to write sample baseline");
                return new Outcome { Status = Status.Fail, Line = $"  ✗ [baseline-write-error] {scenarioId}", DetailIndented = "      " + err.Message };
            }
        }

        private static Outcome CompareWithBaseline(string scenarioId, string suiteName, string actualSampleJson, string projectRoot)
        {
            string baselinePath = Path.Combine(projectRoot, EXPECTED_REL_DIR, suiteName + "_sample.json");
            if (!File.Exists(baselinePath))
            {
                return new Outcome { Status = Status.Skip, Line = $"  ⚠ [no-baseline] {scenarioId} — run with --generate first to create the baseline" };
            }

            string expectedSampleJson;
            try { expectedSampleJson = File.ReadAllText(baselinePath); }
            catch (Exception readErr)
            {
                return new Outcome { Status = Status.Fail, Line = $"  ✗ [baseline-read-error] {scenarioId}", DetailIndented = "      " + readErr.Message };
            }

            // An ordinal comparison, so whitespace or line-ending differences, such as from a
            // checkout that converts newlines, count as mismatches.
            if (expectedSampleJson != actualSampleJson)
            {
                string diff = JsonDiff.Generate(expectedSampleJson, actualSampleJson, 20);
                return new Outcome
                {
                    Status = Status.Fail,
                    Line   = $"  ✗ [sample-mismatch] {scenarioId}",
                    DetailIndented = IndentBlock(diff, "      ")
                };
            }

            return new Outcome { Status = Status.Pass, Line = $"  ✓ {scenarioId}" };
        }

        private static string ResolveFixturePath(string fixtureName, string projectRoot)
        {
            if (string.IsNullOrEmpty(fixtureName)) return null;

            // A trailing .gh is stripped in any case and added back in lower case, so "Foo.GH" and
            // "Foo" both resolve to Foo.gh.
            string fileName = fixtureName.EndsWith(".gh", StringComparison.OrdinalIgnoreCase)
                ? fixtureName.Substring(0, fixtureName.Length - 3)
                : fixtureName;

            return Path.Combine(projectRoot, FIXTURES_REL_DIR, fileName + ".gh");
        }

        private static List<KeyValuePair<string, Type>> ResolveSuites(string suiteFilter)
        {
            // No filter means every registered suite is run, in dictionary order.
            if (string.IsNullOrEmpty(suiteFilter))
            {
                return ScenarioSuites.ToList();
            }

            return ScenarioSuites
                .Where(kv => string.Equals(kv.Key, suiteFilter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static bool MatchesScenarioFilter(MethodInfo method, string scenarioFilter)
        {
            if (string.IsNullOrEmpty(scenarioFilter)) return true;
            // Only an exact, case-insensitive name match counts; partial names select nothing.
            return string.Equals(method.Name, scenarioFilter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Prefix every line of <paramref name="block"/> with <paramref name="indent"/>, preserving existing newlines.</summary>
        private static string IndentBlock(string block, string indent)
        {
            if (string.IsNullOrEmpty(block)) return block;
            // Splitting on \n leaves any \r on each line, so CRLF input keeps its line endings.
            var lines = block.Split('\n');
            return string.Join("\n", lines.Select(l => indent + l));
        }

        // ---------------------------------------------------------------
        // Supporting types
        // ---------------------------------------------------------------

        /// <summary>Controls what the runner does with each scenario. Compare is the default; Generate writes new expected values; Demo samples the currently open document without saving/loading.</summary>
        public enum Mode
        {
            /// <summary>Load the fixture .gh off disk, run the scenario methods against the loaded objects, compare against ExpectedValues JSON.</summary>
            Compare,
            /// <summary>
            /// Skip file load entirely. The caller opened the fixture .gh in the document
            /// and the SDK samples whatever is there. The runner's outcome message hands the user the
            /// JSON for eyeball verification; no file is saved to disk.
            /// </summary>
            Demo,
            /// <summary>Load the fixture .gh off disk, sample it, and overwrite the ExpectedValues JSON.</summary>
            Generate
        }

        private struct Outcome
        {
            public Status Status;
            public string Line;
            public string DetailIndented;
        }

        private enum Status { Pass, Fail, Skip }
    }
}
