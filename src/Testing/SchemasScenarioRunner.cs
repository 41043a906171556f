// SchemasScenarioRunner.cs
// REPL-triggered dispatch entry point for the schemas-scenario test
// harness. Speaks the Schemas NAMESPACE vocabulary: suites (named C#
// classes inheriting from SchemasScenarioSuite) load a .gh fixture,
// scenarios pick a subset of the canvas, and the live filtered graph
// network for that subset is stored as a Schemas namespace baseline.
//
//   GH_Plugin.InlineChat.Testing.SchemasScenarioRunner.Run(GH_Document);
//
// REPL ergonomics (Demo/Generate are their own methods rather than a
// mode parameter):
//   // Verify against baselines (default, non-destructive):
//   GH_Plugin.InlineChat.Testing.SchemasScenarioRunner.Run(Instances.ActiveCanvas.Document);
//
//   // Render schemas for the matched scenarios to the output area (no
//   // baseline comparison, no writes):
//   GH_Plugin.InlineChat.Testing.SchemasScenarioRunner.Demo(Instances.ActiveCanvas.Document, "Sources", "ByPrefix");
//
//   // Write/overwrite baselines for the matched scenarios:
//   GH_Plugin.InlineChat.Testing.SchemasScenarioRunner.Generate(Instances.ActiveCanvas.Document, "Panels");
//
// Filters (suiteFilter, scenarioFilter) are optional and case-
// insensitive. Both apply regardless of mode.
//
// Modes:
//   • Run      (default) — load fixture .gh onto the canvas, invoke the
//                          scenario, build the filtered graph network,
//                          namespace-extract + normalize, compare to
//                          stored baseline at
//                          Tests/Schemas/ExpectedValues/{Suite}_schema.json.
//                          Removes the loaded objects when done.
//   • Demo     — build the schema against the currently open document,
//                          skip cleanup, and return the rendered JSON
//                          in the output area. No baseline comparison,
//                          no writes.
//   • Generate — same as Run for fixture load + scenario invocation +
//                schema extraction, but writes the normalized JSON to
//                the suite's baseline file instead of comparing.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Grasshopper.Kernel;
using InlineChat.Logging;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.Testing.Comparison;
using GH_Plugin.InlineChat.Testing.Suites.Schemas;

namespace GH_Plugin.InlineChat.Testing
{
    public static class SchemasScenarioRunner
    {
        private const string CATEGORY = "SchemasScenarioRunner";
        private const string FIXTURES_REL_DIR   = "Tests\\Schemas\\Fixtures";
        private const string EXPECTED_REL_DIR   = "Tests\\Schemas\\ExpectedValues";

        private static readonly Dictionary<string, Type> ScenarioSuites = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "GroupAndState",     typeof(GroupAndStateScenarios) },
            { "Panels",            typeof(PanelsScenarios) },
            { "Sources",           typeof(SourcesScenarios) },
            { "NeighboursAndIssues", typeof(NeighboursAndIssuesScenarios) },
            { "Scripts",           typeof(ScriptsScenarios) },
            { "ThirdParty",        typeof(ThirdPartyScenarios) },
            { "DataTree",          typeof(DataTreeScenarios) },
            { "ParamComponents",   typeof(ParamComponentsScenarios) },
        };

        public enum Mode
        {
            /// <summary>Compare each scenario's normalized schema JSON against the stored baseline. Default. Cleans up loaded objects.</summary>
            Compare,

            /// <summary>Build the schema for each matched scenario against the <i>currently open</i> GH document and return the rendered JSON in the output area. No baseline I/O, no fixture load, no cleanup.</summary>
            Demo,

            /// <summary>Write the normalized schema JSON to the suite's baseline file instead of comparing. Cleans up loaded objects.</summary>
            Generate
        }

        private enum Status { Pass, Fail, Skip }

        private struct Outcome
        {
            public Status Status;
            public string Line;
            public string DetailIndented;
        }

        /// <summary>Names of the registered schemas suites, stable for REPL discovery.</summary>
        public static IReadOnlyCollection<string> GetSuiteNames() => ScenarioSuites.Keys;

        /// <summary>
        /// Looks up the Fixture name declared by a suite. Returns null
        /// if the suite name doesn't resolve.
        /// </summary>
        public static string GetSuiteFixtureName(string suiteName)
        {
            if (string.IsNullOrEmpty(suiteName)) return null;
            if (!ScenarioSuites.TryGetValue(suiteName, out Type suiteType)) return null;
            try
            {
                // Creating an instance runs the suite's constructor; any exception there, or a
                // type that is not a SchemasScenarioSuite, yields null instead of propagating.
                return ((SchemasScenarioSuite)Activator.CreateInstance(suiteType))?.Fixture;
            }
            catch
            {
                return null;
            }
        }

        // -------------------------------------------------------------
        // PUBLIC API — three REPL-friendly entries (Compare default).
        // -------------------------------------------------------------

        /// <summary>Verify current behaviour against stored schema baselines. Runs every [Scenario] method on every registered suite (or just the suites/scenarios that match the filters). Loads each fixture, builds the schema, compares to baseline, cleans up.</summary>
        public static string Run(GH_Document document, string suiteFilter = null, string scenarioFilter = null)
            => Execute(document, Mode.Compare, suiteFilter, scenarioFilter);

        /// <summary>Render the schema for each matched scenario against the <i>currently open</i> GH document and return the rendered JSON in the output area. No fixture load, no baseline comparison, no cleanup.</summary>
        public static string Demo(GH_Document document, string suiteFilter, string scenarioFilter)
            => Execute(document, Mode.Demo, suiteFilter, scenarioFilter);

        /// <summary>Write (or overwrite) schema baselines for the matched scenarios. Loads fixtures, builds the schema, writes the JSON, cleans up.</summary>
        public static string Generate(GH_Document document, string suiteFilter = null, string scenarioFilter = null)
            => Execute(document, Mode.Generate, suiteFilter, scenarioFilter);

        // -------------------------------------------------------------
        // EXECUTION.
        // -------------------------------------------------------------

        private static string Execute(GH_Document document, Mode mode, string suiteFilter, string scenarioFilter)
        {
            DevelopmentLogger.LogInfo(CATEGORY, "Execute",
                $"Mode={mode} suiteFilter='{suiteFilter}' scenarioFilter='{scenarioFilter}'");

            if (document == null)
                return "❌ No active Grasshopper document.";

            // Baselines and fixtures are located relative to the project root, so without it no
            // path in this runner can be resolved.
            string projectRoot = GH_Plugin.InlineChat.Configuration.DevelopmentSettings.GetProjectRoot();
            if (string.IsNullOrEmpty(projectRoot))
                return "❌ Could not locate the project root (looking for Ant.csproj).\n\n" +
                       "These tests require a development build of the plugin — run from a " +
                       "checkout of the source repo.";

            var matchedSuites = ResolveSuites(suiteFilter);
            if (matchedSuites.Count == 0)
                return "❌ No suite matches filter '" + suiteFilter + "'. Available: " +
                       string.Join(", ", ScenarioSuites.Keys);

            var sb = new StringBuilder();
            sb.AppendLine($"Schemas Scenarios — {mode.ToString().ToUpper()} mode");
            sb.AppendLine("══════════════════════════════════════════════");
            sb.AppendLine();

            int runCount = 0, passCount = 0, failCount = 0, skipCount = 0;

            // Enumerate (suite, scenario) pairs up-front so each suite
            // header can show its scenario count. Grouped by suite for
            // legible output.
            var scenarios = matchedSuites
                .Select(s => new { Suite = (SchemasScenarioSuite)Activator.CreateInstance(s.Value), Entry = s })
                .SelectMany(s => s.Suite.DiscoverScenarios()
                    .Where(m => MatchesScenarioFilter(m, scenarioFilter))
                    .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(m => new { Suite = s.Suite, Method = m }))
                .ToList();

            string currentSuite = null;
            for (int i = 0; i < scenarios.Count; i++)
            {
                var entry = scenarios[i];
                if (entry.Suite.SuiteName != currentSuite)
                {
                    if (currentSuite != null) sb.AppendLine();
                    // Counted per header from the full list; this assumes a suite's scenarios are
                    // contiguous, which holds because SelectMany emits them grouped.
                    int sc = scenarios.Count(e => e.Suite.SuiteName == entry.Suite.SuiteName);
                    sb.AppendLine($"Suite: {entry.Suite.SuiteName}  ({sc} scenario(s))");
                    sb.AppendLine(new string('-', 50));
                    currentSuite = entry.Suite.SuiteName;
                }

                // Demo never loads anything, so removing objects would delete the user's own open
                // document content.
                bool cleanupAfter = mode != Mode.Demo;
                runCount++;
                var outcome = ExecuteSingle(document, entry.Suite, entry.Method, mode, projectRoot, cleanupAfter);
                sb.AppendLine(outcome.Line);
                if (outcome.DetailIndented != null)
                    sb.AppendLine(outcome.DetailIndented);

                switch (outcome.Status)
                {
                    case Status.Pass: passCount++; break;
                    case Status.Fail: failCount++; break;
                    case Status.Skip: skipCount++; break;
                }
            }

            if (scenarios.Count > 0) sb.AppendLine();
            sb.AppendLine("Summary");
            sb.AppendLine(new string('-', 50));
            sb.AppendLine($"Run: {runCount}   Pass: {passCount}   Fail: {failCount}   Skip: {skipCount}");
            sb.AppendLine();
            // Skips do not affect the result; only failures do.
            sb.AppendLine(failCount == 0
                ? "Result: PASS"
                : "Result: FAIL — see per-scenario details above and dev logs for diffs.");

            return sb.ToString();
        }

        // -------------------------------------------------------------
        // PER-SCENARIO EXECUTION.
        // -------------------------------------------------------------

        /// <summary>
        /// Per-scenario dispatch. Compare and Generate load the fixture,
        /// drop it on the canvas, invoke the scenario, filter the live
        /// graph, build the schema, and either compare or write — then
        /// clean up. Demo skips the load/cleanup and renders against the
        /// currently open document.
        /// </summary>
        private static Outcome ExecuteSingle(GH_Document activeDoc,
                                              SchemasScenarioSuite suite,
                                              MethodInfo scenarioMethod,
                                              Mode mode,
                                              string projectRoot,
                                              bool cleanupAfter)
        {
            string scenarioId = suite.SuiteName + "." + scenarioMethod.Name;
            string fixtureName = suite.Fixture;

            if (mode == Mode.Demo)
                return RunDemoAgainstOpenDocument(activeDoc, suite, scenarioMethod, scenarioId, fixtureName);

            // ---- Compare / Generate path ----
            string fixturePath = ResolveFixturePath(fixtureName, projectRoot);
            // A missing fixture is a Skip, not a Fail, so it does not turn the overall result to
            // FAIL.
            if (fixturePath == null || !System.IO.File.Exists(fixturePath))
            {
                return new Outcome
                {
                    Status = Status.Skip,
                    Line = $"  ⚠ [skip] {scenarioId} — fixture '{fixtureName}' not found at: {fixturePath ?? "<unresolved>"}"
                };
            }

            var loadedGuids = FixtureLoader.LoadIntoLiveCanvas(fixturePath, activeDoc, out string loadError);
            if (loadedGuids == null)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = "  ✗ [fixture-load-error] " + scenarioId,
                    DetailIndented = "      " + (loadError ?? "<no error message>")
                };
            }

            try
            {
                var ctx = new FixtureContext(activeDoc, fixtureName ?? "<unknown>", loadedGuids);

                List<Guid> selectedGuids;
                try
                {
                    selectedGuids = InvokeScenarioForSelection(suite, scenarioMethod, ctx);
                }
                catch (Exception bex)
                {
                    // MethodInfo.Invoke wraps exceptions thrown by the scenario in
                    // TargetInvocationException, so the inner exception carries the useful
                    // message. Errors thrown by the checks in InvokeScenarioForSelection itself
                    // have no inner exception and are reported as is.
                    var realEx = bex.InnerException ?? bex;
                    return new Outcome
                    {
                        Status = Status.Fail,
                        Line = "  ✗ [scenario-build-error] " + scenarioId,
                        DetailIndented = "      " + realEx.Message
                    };
                }

                // The fixture set is what the graph is clipped to and the selection is what it is
                // built from; objects already on the canvas before the load are in neither, so
                // they cannot enter the schema even if a scenario returns them.
                var filtered = BuildLiveFilteredGraph(activeDoc, new HashSet<Guid>(loadedGuids), new HashSet<Guid>(selectedGuids));
                var schemaRoot = GraphNetworkSchemaExtractor.ExtractSchema(filtered);
                string schemaJson = SchemaNormalizer.SerializeIndented(schemaRoot);

                if (mode == Mode.Generate)
                    return WriteBaseline(scenarioId, suite.SuiteName, schemaJson, projectRoot);

                return CompareWithBaseline(scenarioId, suite.SuiteName, schemaJson, projectRoot);
            }
            finally
            {
                // Runs on every exit from the try, including scenario errors and mismatches, so a
                // failed scenario does not leave fixture objects on the canvas for the next one. A
                // failed load returns before the try, so nothing is removed in that case.
                if (cleanupAfter)
                    FixtureLoader.RemoveLoadedObjects(activeDoc, loadedGuids);
            }
        }

        private static Outcome RunDemoAgainstOpenDocument(GH_Document activeDoc,
                                                           SchemasScenarioSuite suite,
                                                           MethodInfo scenarioMethod,
                                                           string scenarioId,
                                                           string fixtureName)
        {
            // Demo: build a snapshot of every canvas object so the scenario
            // sees the live document, then build the schema for the subset
            // the scenario picks. No load, no cleanup.
            var canvasGuids = activeDoc.Objects
                .Where(o => o != null)
                .Select(o => o.InstanceGuid)
                .ToList();

            // With nothing open there is nothing to select from, so this is reported as a failure
            // rather than producing an empty schema.
            if (canvasGuids.Count == 0)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [empty-canvas] {scenarioId} — open '{fixtureName}.gh' before running --demo."
                };
            }

            var ctx = new FixtureContext(activeDoc, fixtureName ?? "<unknown>", canvasGuids);

            List<Guid> selectedGuids;
            try
            {
                selectedGuids = InvokeScenarioForSelection(suite, scenarioMethod, ctx);
            }
            catch (Exception bex)
            {
                var realEx = bex.InnerException ?? bex;
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [scenario-build-error] {scenarioId} — is '{fixtureName}.gh' open on the canvas?",
                    DetailIndented = "      " + realEx.Message
                };
            }

            try
            {
                // Here the clip set is the whole canvas, so this clip removes nothing that was on
                // the canvas when the snapshot was taken.
                var filtered = BuildLiveFilteredGraph(activeDoc, new HashSet<Guid>(canvasGuids), new HashSet<Guid>(selectedGuids));
                var schemaRoot = GraphNetworkSchemaExtractor.ExtractSchema(filtered);
                string schemaJson = SchemaNormalizer.SerializeIndented(schemaRoot);

                var sb = new StringBuilder();
                sb.AppendLine("```json");
                sb.Append(schemaJson);
                // Ensures the closing fence starts on its own line.
                if (!schemaJson.EndsWith("\n")) sb.AppendLine();
                sb.Append("```");

                return new Outcome
                {
                    Status = Status.Pass,
                    Line = $"  ▶ [demo] {scenarioId} — built schema for {selectedGuids.Count} selected component(s). JSON below:",
                    DetailIndented = sb.ToString()
                };
            }
            catch (Exception ex)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [schema-build-error] {scenarioId}",
                    DetailIndented = "      " + ex.Message
                };
            }
        }

        private static List<Guid> InvokeScenarioForSelection(SchemasScenarioSuite suite,
                                                              MethodInfo scenarioMethod,
                                                              FixtureContext ctx)
        {
            object result = scenarioMethod.Invoke(suite, new object[] { ctx });
            // Null is treated as an error rather than as an empty selection, so a scenario cannot
            // silently select nothing by forgetting to return.
            if (result == null)
                throw new InvalidOperationException(
                    "Scenario " + scenarioMethod.Name + " returned null — return an empty list, not null, to select nothing.");
            if (!(result is IEnumerable<IGH_DocumentObject> enumerable))
                throw new InvalidOperationException(
                    $"Scenario {scenarioMethod.Name} returned {result.GetType().Name}; expected IEnumerable<IGH_DocumentObject>.");
            // Null entries are skipped; duplicates are kept here and collapse later when turned
            // into a HashSet.
            return enumerable.Where(o => o != null).Select(o => o.InstanceGuid).ToList();
        }

        /// <summary>
        /// Builds the live DefinitionGraphNetwork for the schemas
        /// extractor from the selected document objects, then post-filters
        /// the network down to only the fixture's components so objects
        /// outside the fixture don't leak into the schema.
        /// </summary>
        private static DefinitionGraphNetwork BuildLiveFilteredGraph(GH_Document activeDoc,
                                                                       HashSet<Guid> fixtureGuids,
                                                                       HashSet<Guid> selectedGuids)
        {
            var selectedObjects = activeDoc.Objects
                .Where(o => o != null && selectedGuids.Contains(o.InstanceGuid))
                .ToList();

            var builder = new GraphNetworkBuilder(activeDoc, GraphNetworkBuildConfig.Minimal);
            var graph = builder.Build("", selectedObjects);

            FilterGraphToFixture(graph, fixtureGuids);
            return graph;
        }

        private static void FilterGraphToFixture(DefinitionGraphNetwork network, HashSet<Guid> fixtureGuids)
        {
            if (network == null) return;

            var removedNodeGuids = new List<Guid>();
            var removedSimpleIds = new HashSet<string>(StringComparer.Ordinal);

            if (network.Nodes != null)
            {
                foreach (var kv in network.Nodes.Values)
                {
                    if (kv == null) continue;
                    if (!fixtureGuids.Contains(kv.InstanceGuid))
                    {
                        removedNodeGuids.Add(kv.InstanceGuid);
                        // Nodes with no SimpleId are still removed but cannot be matched against
                        // edges or group children, so any edge that refers to them survives.
                        if (!string.IsNullOrEmpty(kv.SimpleId))
                            removedSimpleIds.Add(kv.SimpleId);
                    }
                }
                // Removal is deferred to a second loop because removing from the dictionary while
                // enumerating its Values would throw.
                foreach (var g in removedNodeGuids)
                    network.Nodes.Remove(g);
            }

            if (network.Edges != null && removedSimpleIds.Count > 0)
            {
                // An edge is dropped when either end belongs to a removed node, matched by
                // SimpleId rather than Guid because edges reference components by SimpleId. This
                // runs only when at least one node was removed; with no removals the edge list is
                // left untouched.
                network.Edges.RemoveAll(e =>
                    (e.SourceComponentId != null && removedSimpleIds.Contains(e.SourceComponentId)) ||
                    (e.TargetComponentId != null && removedSimpleIds.Contains(e.TargetComponentId)));
            }

            if (network.SuperNodes != null)
            {
                var removedSuperNodeGuids = network.SuperNodes.Values
                    .Where(g => g != null && !fixtureGuids.Contains(g.InstanceGuid))
                    .Select(g => g.InstanceGuid)
                    .ToList();
                foreach (var g in removedSuperNodeGuids)
                    network.SuperNodes.Remove(g);

                // Built after super node removal so it reflects only survivors. A null SimpleId
                // maps to the empty string, which means a child group id of "" would be kept
                // whenever any surviving group has no SimpleId.
                var survivingGroupSimpleIds = new HashSet<string>(
                    network.SuperNodes.Values.Select(g => g.SimpleId ?? string.Empty),
                    StringComparer.Ordinal);

                foreach (var g in network.SuperNodes.Values)
                {
                    if (g == null) continue;
                    g.ChildNodeIds?.RemoveAll(id => removedSimpleIds.Contains(id));
                    // Child group ids are kept only if a surviving super node carries that
                    // SimpleId, so a group nested in a removed group loses the reference instead
                    // of pointing at nothing. Child node ids, by contrast, are pruned only against
                    // the removed set, so ids that were never in the network stay.
                    g.ChildGroupIds?.RemoveAll(id => !survivingGroupSimpleIds.Contains(id));
                }
            }
        }

        // -------------------------------------------------------------
        // BASELINE I/O + COMPARE.
        // -------------------------------------------------------------

        private static Outcome WriteBaseline(string scenarioId, string suiteName, string actualSchemaJson, string projectRoot)
        {
            // Every scenario in a suite writes the same file, so in Generate mode with several
            // scenarios the last one in name order wins, and Compare checks each scenario against
            // that one file.
            string expectedPath = System.IO.Path.Combine(projectRoot, EXPECTED_REL_DIR, suiteName + "_schema.json");
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(expectedPath));
                System.IO.File.WriteAllText(expectedPath, actualSchemaJson, Encoding.UTF8);
                return new Outcome
                {
                    Status = Status.Pass,
                    Line = $"  ✓ [baseline] {scenarioId} — wrote schema baseline"
                };
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(CATEGORY, ex, "Failed to write schema baseline");
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = "  ✗ [baseline-write-error] " + scenarioId,
                    DetailIndented = "      " + ex.Message
                };
            }
        }

        private static Outcome CompareWithBaseline(string scenarioId, string suiteName, string actualSchemaJson, string projectRoot)
        {
            string expectedPath = System.IO.Path.Combine(projectRoot, EXPECTED_REL_DIR, suiteName + "_schema.json");
            // A missing baseline is likewise a Skip and leaves the result at PASS.
            if (!System.IO.File.Exists(expectedPath))
            {
                return new Outcome
                {
                    Status = Status.Skip,
                    Line = $"  ⚠ [no-baseline] {scenarioId} — run with --generate first to create the baseline"
                };
            }

            string expected;
            try
            {
                expected = System.IO.File.ReadAllText(expectedPath);
            }
            catch (Exception ex)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = "  ✗ [baseline-read-error] " + scenarioId,
                    DetailIndented = "      " + ex.Message
                };
            }

            // An ordinal string comparison: any whitespace or line-ending difference, such as CRLF
            // in a checked-out baseline, counts as a mismatch. Both sides must come from
            // SchemaNormalizer's output for this to be stable.
            if (expected != actualSchemaJson)
            {
                // JSON-specific diff for tree-serialized output.
                string jsonDiff = JsonDiff.Generate(expected, actualSchemaJson, 20);
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = "  ✗ [schema-mismatch] " + scenarioId,
                    DetailIndented = IndentBlock(jsonDiff, "      ")
                };
            }

            return new Outcome
            {
                Status = Status.Pass,
                Line = "  ✓ " + scenarioId
            };
        }

        // -------------------------------------------------------------
        // FILTERS + SMALL HELPERS.
        // -------------------------------------------------------------

        private static string ResolveFixturePath(string fixtureName, string projectRoot)
        {
            if (string.IsNullOrEmpty(fixtureName)) return null;
            // A trailing ".gh" is stripped before re-adding, so "Panels" and "Panels.gh" both
            // resolve to Panels.gh.
            string stem = fixtureName.EndsWith(".gh", StringComparison.OrdinalIgnoreCase)
                ? fixtureName.Substring(0, fixtureName.Length - 3)
                : fixtureName;
            return System.IO.Path.Combine(projectRoot, FIXTURES_REL_DIR, stem + ".gh");
        }

        private static List<KeyValuePair<string, Type>> ResolveSuites(string suiteFilter)
        {
            // Null or empty means every suite; otherwise only an exact case-insensitive key match,
            // so there is no partial or prefix matching.
            if (string.IsNullOrEmpty(suiteFilter))
                return ScenarioSuites.ToList();

            return ScenarioSuites
                .Where(kv => string.Equals(kv.Key, suiteFilter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static bool MatchesScenarioFilter(MethodInfo method, string scenarioFilter)
        {
            // Same rule as the suite filter: exact method name, ignoring case.
            if (string.IsNullOrEmpty(scenarioFilter)) return true;
            return string.Equals(method.Name, scenarioFilter, StringComparison.OrdinalIgnoreCase);
        }

        private static string IndentBlock(string block, string indent)
        {
            if (string.IsNullOrEmpty(block)) return block;
            // Splits on '\n' only, so a CR from CRLF text stays at the end of each indented line.
            return string.Join("\n", block.Split('\n').Select(l => indent + l));
        }
    }
}
