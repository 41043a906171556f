/*
 * Runs the component-database scenario suites against a Grasshopper document and returns a
 * plain-text report. Execute resolves the suites from the filter and creates one instance of each
 * by reflection. It lists each suite's matching scenario methods sorted by name, runs each through
 * ExecuteSingle, and tallies Pass, Fail and Skip outcomes. In Compare and Generate modes a fixture
 * .gh file is loaded into the active document and the scenario returns the objects to use.
 * BuildAndSerialize then turns their active components into a JSON dictionary, which is either
 * written as the suite's baseline or compared with it, and the loaded objects are removed in a
 * finally block. Demo mode loads no fixture and writes no files; it reports JSON built from
 * everything already on the open canvas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GH_Plugin.InlineChat.Database;
using GH_Plugin.InlineChat.Testing.Comparison;
using GH_Plugin.InlineChat.Testing.Suites.ComponentsDatabase;
using Grasshopper.Kernel;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Runs ComponentsDatabase suites: each scenario is given the full component
    /// selection of a saved <c>.gh</c> fixture, builds the database export over it
    /// (<see cref="ComponentDatabaseBuilder.GetComponentInfoByProxy"/>, the same dbinfo
    /// generator the chat build path uses) and compares the JSON against a baseline.
    ///
    /// The fixture is loaded into the active document, each scenario inspects it,
    /// and the loaded objects are removed again afterwards.
    ///
    /// Modes mirror UnitTestScenarioRunner:
    ///   Compare  – compare against baselines, flag differences (regression testing)
    ///   Demo     – render JSON inline in Rhino only; no files written (AI context testing)
    ///   Generate – compare and write new baselines (create/update)
    /// </summary>
    public static class ComponentsDatabaseScenarioRunner
    {
        /// <summary>
        /// Demo never loads a fixture or touches disk, Generate writes the baseline without reading
        /// it, and Compare only reads it.
        /// </summary>
        public enum Mode { Compare, Demo, Generate }

        private const string CATEGORY = nameof(ComponentsDatabaseScenarioRunner);
        /// <summary>
        /// Both folders are joined to the project root, so fixtures and baselines live inside the
        /// source checkout rather than next to the installed plugin.
        /// </summary>
        private const string FIXTURES_REL_DIR = @"Tests\ComponentsDatabase\Fixtures";
        private const string EXPECTED_REL_DIR = @"Tests\ComponentsDatabase\ExpectedValues";

        /// <summary>Compare scenarios against baselines (regression testing).</summary>
        public static string Run(GH_Document document, string suiteFilter = null, string scenarioFilter = null)
            => Execute(document, Mode.Compare, suiteFilter, scenarioFilter);

        /// <summary>Render component JSON inline to Rhino only — no files written.</summary>
        public static string Demo(GH_Document document, string suiteFilter, string scenarioFilter)
            => Execute(document, Mode.Demo, suiteFilter, scenarioFilter);

        /// <summary>Generate new baselines (compare + write).</summary>
        public static string Generate(GH_Document document, string suiteFilter = null, string scenarioFilter = null)
            => Execute(document, Mode.Generate, suiteFilter, scenarioFilter);

        /// <summary>Suites this runner knows about, by key.</summary>
        public static IReadOnlyCollection<string> GetSuiteNames() => ScenarioSuites.Keys;

        /// <summary>Fixture name (e.g. "components") a suite needs; null if unknown.</summary>
        public static string GetSuiteFixtureName(string suiteName)
        {
            if (string.IsNullOrEmpty(suiteName)) return null;
            // The registry uses an OrdinalIgnoreCase comparer, so "components" finds the
            // "Components" suite.
            if (!ScenarioSuites.TryGetValue(suiteName, out var type)) return null;
            // A throwaway suite instance is built just to read Fixture; any exception from the
            // constructor or getter gives null, the same answer as an unknown suite name.
            try { return ((ComponentsDatabaseScenarioSuite)Activator.CreateInstance(type))?.Fixture; }
            catch { return null; }
        }

        // ── Suite registry ───────────────────────────────────────────────────────

        private static readonly Dictionary<string, Type> ScenarioSuites =
            new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
            {
                { "Components", typeof(ComponentsScenarios) }
            };

        // ── Core execution ───────────────────────────────────────────────────────

        private static string Execute(GH_Document document, Mode mode, string suiteFilter, string scenarioFilter)
        {
            DevelopmentLogger.LogInfo(CATEGORY, nameof(Execute), $"Mode={mode} suiteFilter='{suiteFilter}' scenarioFilter='{scenarioFilter}'");

            // A null document returns the error text at once, before anything is logged as run.
            if (document == null)
                return "❌ No active Grasshopper document.";

            // This check runs before the mode is looked at, so Demo also needs a project root even
            // though it reads and writes nothing under it.
            var projectRoot = Configuration.DevelopmentSettings.GetProjectRoot();
            if (string.IsNullOrEmpty(projectRoot))
                return "❌ Could not locate the project root (looking for Ant.csproj).\n\nThese tests require a development build of the plugin — run from a checkout of the source repo.";

            // An empty filter selects every registered suite; otherwise only an exact,
            // case-insensitive key match counts, so a partial name yields zero suites and the
            // error lists the valid keys.
            var suitesToRun = ResolveSuites(suiteFilter);
            if (suitesToRun.Count == 0)
                return "❌ No suite matches filter '" + suiteFilter + "'. Available: " + string.Join(", ", ScenarioSuites.Keys);

            var sb = new StringBuilder();
            sb.AppendLine($"ComponentsDatabase Scenarios — {mode.ToString().ToUpper()} mode");
            sb.AppendLine("══════════════════════════════════════════════");
            sb.AppendLine();

            int runCount = 0, passCount = 0, failCount = 0, skipCount = 0;

            // Scenarios are flattened into one list grouped by suite and sorted by method name
            // within each suite. The list is materialized so it can be counted and enumerated
            // several times below.
            var scenarios = suitesToRun
                .Select(se => new { Suite = (ComponentsDatabaseScenarioSuite)Activator.CreateInstance(se.Value), se })
                .SelectMany(s => s.Suite.DiscoverScenarios()
                                .Where(m => MatchesScenarioFilter(m, scenarioFilter))
                                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                                .Select(m => new { suite = s.Suite, method = m }))
                .ToList();

            string lastSuite = null;

            foreach (var entry in scenarios)
            {
                // A header is written each time the suite name changes; because the list is
                // grouped by suite, each suite gets exactly one header.
                if (entry.suite.SuiteName != lastSuite)
                {
                    if (lastSuite != null) sb.AppendLine();
                    // Counts over the whole flattened list, so the header shows only scenarios
                    // that passed the scenario filter.
                    int suiteCount = scenarios.Count(e => e.suite.SuiteName == entry.suite.SuiteName);
                    sb.AppendLine($"Suite: {entry.suite.SuiteName}  ({suiteCount} scenario(s))");
                    sb.AppendLine(new string('-', 50));
                    lastSuite = entry.suite.SuiteName;
                }

                // Demo needs the fixture left open so the user can see what was inspected.
                bool cleanupAfter = (mode != Mode.Demo);
                // Every attempted scenario counts as run, including ones that end up skipped.
                runCount++;
                var result = ExecuteSingle(document, entry.suite, entry.method, mode, projectRoot, cleanupAfter);
                sb.AppendLine(result.Line);
                if (result.DetailIndented != null) sb.AppendLine(result.DetailIndented);

                switch (result.Status)
                {
                    case Status.Pass: passCount++; break;
                    case Status.Fail: failCount++; break;
                    case Status.Skip: skipCount++; break;
                }
            }

            // With no scenarios there is no per-suite output, so the blank separator is omitted.
            if (scenarios.Count > 0) sb.AppendLine();
            sb.AppendLine("Summary");
            sb.AppendLine(new string('-', 50));
            sb.AppendLine($"Run: {runCount}   Pass: {passCount}   Fail: {failCount}   Skip: {skipCount}");
            sb.AppendLine();
            // Skips never fail the run, so a scenario filter that matches nothing gives "Run: 0"
            // and "Result: PASS".
            sb.AppendLine(failCount == 0 ? "Result: PASS" : "Result: FAIL — see per-scenario details above and dev logs for diffs.");

            return sb.ToString();
        }

        private enum Status { Pass, Fail, Skip }

        /// <summary>
        /// Line is always set and printed; DetailIndented is printed on the following line only
        /// when non-null.
        /// </summary>
        private struct Outcome
        {
            public Status Status;
            public string Line;
            public string DetailIndented;
        }

        // ── Per-scenario execution ───────────────────────────────────────────────

        private static Outcome ExecuteSingle(GH_Document activeDoc, ComponentsDatabaseScenarioSuite suite,
            System.Reflection.MethodInfo scenarioMethod, Mode mode, string projectRoot, bool cleanupAfter)
        {
            // For example, method Basic in suite Components gives the id "Components.Basic".
            string scenarioId = suite.SuiteName + "." + scenarioMethod.Name;
            string fixtureName = suite.Fixture;

            // Demo inspects the fixture the user has open on the active canvas.
            if (mode == Mode.Demo)
                return RunDemoAgainstOpenDocument(activeDoc, suite, scenarioMethod, scenarioId, fixtureName);

            // A missing fixture is reported as a skip, not a failure, so a checkout without
            // fixture files still reports PASS.
            var fixturePath = ResolveFixturePath(fixtureName, projectRoot);
            if (fixturePath == null || !File.Exists(fixturePath))
                return new Outcome { Status = Status.Skip, Line = $"  ⚠ [skip] {scenarioId} — fixture '{fixtureName}' not found at: {fixturePath ?? "<unresolved>"}" };

            // Instance GUIDs of the loaded fixture objects.
            var loadedGuids = FixtureLoader.LoadIntoLiveCanvas(fixturePath, activeDoc, out var loadError);
            // A null GUID list means the load failed; this return happens before the try, so the
            // finally cleanup is not run.
            if (loadedGuids == null)
                return new Outcome { Status = Status.Fail, Line = "  ✗ [fixture-load-error] " + scenarioId, DetailIndented = "      " + (loadError ?? "<no error message>") };

            // The finally removes the loaded fixture objects even when the scenario throws or an
            // early return fires, so the next scenario loads into a canvas without the previous
            // fixture's objects.
            try
            {
                // The context is given only the GUIDs just loaded, not every object on the canvas.
                var ctx = new FixtureContext(activeDoc, fixtureName ?? "<unknown>", loadedGuids);

                List<IGH_DocumentObject> selection;
                try
                {
                    selection = InvokeScenarioForSelection(suite, scenarioMethod, ctx);
                }
                catch (Exception ex)
                {
                    // MethodInfo.Invoke wraps exceptions thrown by the scenario in
                    // TargetInvocationException, so the inner exception carries the scenario's own
                    // message.
                    var inner = ex.InnerException ?? ex;
                    return new Outcome { Status = Status.Fail, Line = "  ✗ [scenario-build-error] " + scenarioId, DetailIndented = "      " + inner.Message };
                }

                // Full dbinfo pipeline: componentGuid -> proxy -> GetComponentInfoByProxy
                // (the exact same call the chat build path makes for its {guid:info} database),
                // with the machine's assembly paths reduced to file names.
                var actualJson = ResponseNormalizer.NormalizeAssemblyLocations(BuildAndSerialize(selection));

                // Generate writes the new JSON straight to disk without comparing it to the old
                // baseline.
                if (mode == Mode.Generate)
                    return WriteBaseline(scenarioId, suite.SuiteName, actualJson, projectRoot);
                else
                    return CompareWithBaseline(scenarioId, suite.SuiteName, actualJson, projectRoot);
            }
            finally
            {
                // This path is never reached in Demo mode, so cleanupAfter is true here in
                // practice.
                if (cleanupAfter)
                    FixtureLoader.RemoveLoadedObjects(activeDoc, loadedGuids);
            }
        }

        /// <summary>
        /// Demo treats every non-null object on the canvas as the fixture; fixtureName is used only
        /// in messages, and the JSON skips assembly-path normalization, so full machine paths
        /// appear.
        /// </summary>
        private static Outcome RunDemoAgainstOpenDocument(GH_Document activeDoc,
            ComponentsDatabaseScenarioSuite suite, System.Reflection.MethodInfo scenarioMethod,
            string scenarioId, string fixtureName)
        {
            // Every object on the open canvas.
            var selectedGuids = activeDoc.Objects
                .Where(o => o != null)
                .Select(o => o.InstanceGuid)
                .ToList();

            // An empty canvas fails rather than skips, because Demo has no fixture file to fall
            // back on.
            if (selectedGuids.Count == 0)
                return new Outcome { Status = Status.Fail, Line = $"  ✗ [empty-canvas] {scenarioId} — open '{fixtureName}.gh' before running --demo." };

            var ctx = new FixtureContext(activeDoc, fixtureName ?? "<unknown>", selectedGuids);

            List<IGH_DocumentObject> selection;
            try
            {
                selection = InvokeScenarioForSelection(suite, scenarioMethod, ctx);
            }
            catch (Exception ex)
            {
                // Unwrapped the same way as in ExecuteSingle, with a hint that the wrong file may
                // be open.
                var inner = ex.InnerException ?? ex;
                return new Outcome { Status = Status.Fail, Line = "  ✗ [scenario-build-error] " + scenarioId + $" — is '{fixtureName}.gh' open on the canvas?", DetailIndented = "      " + inner.Message };
            }

            try
            {
                var actualJson = BuildAndSerialize(selection);

                var json = new StringBuilder();
                json.AppendLine("```json");
                json.Append(actualJson);
                // Ensures the closing code fence sits on its own line whatever the serializer's
                // last character is.
                if (!actualJson.EndsWith("\n")) json.AppendLine();
                json.Append("```");

                // This counts active objects, not JSON entries; two instances of the same
                // component type count as 2 but share one dictionary key, so the JSON shows one
                // entry.
                int componentCount = selection.OfType<IGH_ActiveObject>().Count();
                return new Outcome
                {
                    Status = Status.Pass,
                    Line = $"  ▶ [demo] {scenarioId} — dumped dbinfo for {componentCount} active component(s). JSON below:",
                    DetailIndented = json.ToString()
                };
            }
            catch (Exception ex)
            {
                // Catches serialization errors; per-object lookup errors are already absorbed
                // inside BuildAndSerialize.
                return new Outcome { Status = Status.Fail, Line = "  ✗ [dbinfo-error] " + scenarioId, DetailIndented = "      " + ex.Message };
            }
        }

        // ── Scenario invocation & database-info pipeline ─────────────────────────

        /// <summary>
        /// Invoke a scenario method decorated with [Scenario] on the suite and return
        /// its IEnumerable&lt;IGH_DocumentObject&gt; result as a list.
        /// </summary>
        private static List<IGH_DocumentObject> InvokeScenarioForSelection(ComponentsDatabaseScenarioSuite suite,
            System.Reflection.MethodInfo scenarioMethod, FixtureContext ctx)
        {
            // The scenario must take exactly one FixtureContext parameter; any other signature
            // throws here, and the caller reports it as a scenario-build-error.
            var result = scenarioMethod.Invoke(suite, new object[] { ctx });
            if (result == null)
                throw new InvalidOperationException($"Scenario {scenarioMethod.Name} returned null — return an empty list, not null, to select nothing.");
            // IEnumerable is covariant, so a List<GH_Component> or any sequence of concrete
            // document-object classes also passes this check.
            if (!(result is System.Collections.Generic.IEnumerable<IGH_DocumentObject> selection))
                throw new InvalidOperationException($"Scenario {scenarioMethod.Name} returned {result.GetType().Name}; expected IEnumerable<IGH_DocumentObject>.");
            // Null entries are dropped, and the sequence is enumerated once here, so lazy scenario
            // queries run before the fixture is removed.
            return selection.Where(o => o != null).ToList();
        }

        /// <summary>
        /// Resolve selected canvas objects to proxies, run
        /// <see cref="ComponentDatabaseBuilder.GetComponentInfoByProxy"/> on each, and
        /// serialize the resulting {componentGuid: ComponentInfo} dictionary to indented JSON.
        /// This is the identical pipeline the chat build path uses to generate its
        /// database (see ComponentDatabaseLoader.BuildDatabaseFromGrasshopper).
        /// </summary>
        private static string BuildAndSerialize(List<IGH_DocumentObject> selection)
        {
            // Keys are ComponentGuid strings (the component type), not InstanceGuid, so several
            // instances of one type collapse into a single entry, with the last one written
            // winning.
            var database = new Dictionary<string, ComponentDatabaseBuilder.ComponentInfo>();

            // Mirror the chat context step: active components only — Params are
            // execution-context (already live in the app), not database components.
            var active = (selection ?? new List<IGH_DocumentObject>()).OfType<IGH_ActiveObject>().Cast<IGH_DocumentObject>();

            // A failing object is left out of the database instead of aborting the loop, so one
            // bad component cannot hide the rest.
            var failures = new List<string>();
            foreach (var obj in active)
            {
                try
                {
                    var componentGuid = obj.ComponentGuid.ToString();
                    var proxy = ComponentDatabaseBuilder.FindProxyForComponent(obj);
                    // Without a proxy a placeholder entry carrying an Error message is stored, so
                    // the gap appears in the JSON and therefore in baselines and diffs.
                    if (proxy == null)
                    {
                        database[componentGuid] = new ComponentDatabaseBuilder.ComponentInfo
                        {
                            Guid = componentGuid,
                            Name = (obj as IGH_InstanceDescription)?.Name ?? obj.GetType().Name,
                            Error = "No proxy found for componentGuid " + componentGuid
                        };
                        continue;
                    }

                    // A null info result leaves no entry at all; otherwise the info's own Guid is
                    // preferred as the key when it has one.
                    var info = ComponentDatabaseBuilder.GetComponentInfoByProxy(proxy);
                    if (info != null)
                        database[info.Guid ?? componentGuid] = info;
                }
                catch (Exception ex)
                {
                    failures.Add($"{obj?.GetType().Name}: {ex.GetType().Name}: {ex.Message}");
                }
            }

            // Only the total count and the first three messages are logged, to keep the warning
            // short.
            if (failures.Count > 0)
                DevelopmentLogger.LogWarning(CATEGORY, nameof(BuildAndSerialize),
                    $"Failed for {failures.Count} object(s), e.g. {string.Join("; ", failures.Take(3))}");

            // Entries are re-added in ordinal-ignore-case key order, so the output order does not
            // depend on the order of objects on the canvas.
            var sorted = database
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

            // Null properties are left out of the JSON, and reference cycles are skipped instead
            // of causing the serializer to throw.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };

            // The indented text is what gets compared and stored, so the formatting is part of the
            // baseline.
            return JsonConvert.SerializeObject(sorted, Formatting.Indented, settings);
        }

        private static Outcome WriteBaseline(string scenarioId, string suiteName, string actualJson, string projectRoot)
        {
            // The file name depends only on the suite, so Components maps to
            // ExpectedValues\Components_dbinfo.json and every scenario in that suite shares that
            // one file.
            var expectedPath = Path.Combine(projectRoot, EXPECTED_REL_DIR, suiteName + "_dbinfo.json");
            try
            {
                // CreateDirectory does nothing when the folder already exists, so repeated runs
                // are fine.
                Directory.CreateDirectory(Path.GetDirectoryName(expectedPath));
                // Encoding.UTF8 writes a byte-order mark; File.ReadAllText detects and strips it,
                // so the text read back in CompareWithBaseline matches what was written.
                File.WriteAllText(expectedPath, actualJson, Encoding.UTF8);
                return new Outcome { Status = Status.Pass, Line = "  ✓ [baseline] " + scenarioId + " — wrote dbinfo baseline" };
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(CATEGORY, ex, "Failed to write dbinfo baseline");
                return new Outcome { Status = Status.Fail, Line = "  ✗ [baseline-write-error] " + scenarioId, DetailIndented = "      " + ex.Message };
            }
        }

        private static Outcome CompareWithBaseline(string scenarioId, string suiteName, string actualJson, string projectRoot)
        {
            var expectedPath = Path.Combine(projectRoot, EXPECTED_REL_DIR, suiteName + "_dbinfo.json");
            // A missing baseline is a skip, not a failure, so a fresh checkout passes until
            // Generate is run.
            if (!File.Exists(expectedPath))
                return new Outcome { Status = Status.Skip, Line = "  ⚠ [no-baseline] " + scenarioId + " — run with --generate first to create the baseline" };

            string expectedJson;
            try { expectedJson = File.ReadAllText(expectedPath); }
            catch (Exception ex)
            {
                return new Outcome { Status = Status.Fail, Line = "  ✗ [baseline-read-error] " + scenarioId, DetailIndented = "      " + ex.Message };
            }

            // This is an exact ordinal string comparison, so a change in whitespace, line endings
            // or key order counts as a mismatch just like a changed value.
            if (expectedJson != actualJson)
            {
                var diffBlock = JsonDiff.Generate(expectedJson, actualJson, 20);
                return new Outcome { Status = Status.Fail, Line = "  ✗ [dbinfo-mismatch] " + scenarioId, DetailIndented = IndentBlock(diffBlock, "      ") };
            }

            return new Outcome { Status = Status.Pass, Line = "  ✓ " + scenarioId };
        }

        // ── Helpers ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Fixture name (e.g. "components") → absolute path under project root, tolerating a trailing ".gh".
        /// </summary>
        private static string ResolveFixturePath(string fixtureName, string projectRoot)
        {
            // A null or empty name returns null, which ExecuteSingle reports as a skip with
            // "<unresolved>".
            if (string.IsNullOrEmpty(fixtureName)) return null;
            // For example, "components.GH" and "components" both resolve to Fixtures\components.gh
            // under the project root.
            var stem = fixtureName.EndsWith(".gh", StringComparison.OrdinalIgnoreCase)
                ? fixtureName.Substring(0, fixtureName.Length - 3)
                : fixtureName;
            return Path.Combine(projectRoot, FIXTURES_REL_DIR, stem + ".gh");
        }

        private static List<KeyValuePair<string, Type>> ResolveSuites(string suiteFilter)
        {
            if (string.IsNullOrEmpty(suiteFilter))
                return ScenarioSuites.ToList();
            return ScenarioSuites.Where(kv => string.Equals(kv.Key, suiteFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static bool MatchesScenarioFilter(System.Reflection.MethodInfo method, string scenarioFilter)
        {
            // The filter must equal the method name exactly, ignoring case; there are no wildcards
            // or partial matches.
            if (string.IsNullOrEmpty(scenarioFilter)) return true;
            return string.Equals(method.Name, scenarioFilter, StringComparison.OrdinalIgnoreCase);
        }

        private static string IndentBlock(string block, string indent)
        {
            // The block is split only on '\n', so with CRLF text each '\r' stays at the end of its
            // indented line.
            if (string.IsNullOrEmpty(block)) return block;
            return string.Join("\n", block.Split('\n').Select(l => indent + l));
        }
    }
}
