using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.Testing.Comparison;
using GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Runs the <see cref="DefinitionEditorScenarioSuite"/> subclasses in
    /// <see cref="ScenarioSuites"/>: every discovered scenario is executed
    /// and reported as pass/fail/skip.
    ///
    /// Per scenario: <see cref="FixtureLoader.LoadIntoLiveCanvas"/> puts
    /// the scenario's .gh fixture onto the live canvas, the scenario's
    /// <see cref="DefinitionEditRequest"/> runs against that same canvas, the
    /// response and resulting graph get compared against baselines (compare mode)
    /// or written as new baselines (generate mode), and the loaded objects are
    /// removed before the next scenario.
    ///
    /// Suites specify only the bare fixture NAME (e.g. "AddPointComponent") — the
    /// ".gh" extension and the fixtures directory under the project root are
    /// appended automatically.
    /// </summary>
    public static class DefinitionEditorScenarioRunner
    {
        private const string CATEGORY = "DefinitionEditorScenarioRunner";

        private const string FIXTURES_REL_DIR = @"Tests\DefinitionEditor\Fixtures";
        private const string EXPECTED_REL_DIR = @"Tests\DefinitionEditor\ExpectedValues";

        /// <summary>
        /// Delay between scenarios in demo mode only, so the user can see each result before the
        /// next one is applied.
        /// </summary>
        private const int InterScenarioPauseMs = 1500;

        /// <summary>
        /// Collection order matches execution order; adding a suite is a
        /// one-line change here. Keys are the suite names accepted as
        /// suite filter (case-insensitive).
        /// </summary>
        private static readonly Dictionary<string, Type> ScenarioSuites = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "ComponentCreation",   typeof(ComponentCreationScenarios) },
            { "Connection",          typeof(ConnectionScenarios) },
            { "Modification",        typeof(ModificationScenarios) },
            { "Group",               typeof(GroupScenarios) },
            { "SliderAndPanel",      typeof(SliderAndPanelScenarios) },
            { "ColorAndValueList",   typeof(ColorAndValueListScenarios) },
            { "DataTree",            typeof(DataTreeScenarios) },
            { "ScriptParameter",     typeof(ScriptParameterScenarios) },
            { "ScriptCodeInjection", typeof(ScriptCodeInjectionScenarios) },
            { "ComponentParameter",  typeof(ComponentParameterScenarios) },
            { "SpecialComponent",    typeof(SpecialComponentScenarios) },
            { "JsonOps",             typeof(JsonOpsScenarios) }
        };

        /// <summary>
        /// Runs the scenarios and compares their results against the stored baselines.
        /// Empty <paramref name="suiteFilter"/> / <paramref name="scenarioFilter"/>
        /// run the full suite — see <see cref="ResolveSuites"/> +
        /// <see cref="MatchesScenarioFilter"/> for the matching rules.
        /// </summary>
        public static string Run(GH_Document document, string suiteFilter = null, string scenarioFilter = null)
            => Execute(document, Mode.Compare, suiteFilter, scenarioFilter);

        /// <summary>
        /// Applies each scenario to whatever is already on the canvas, pausing between operations.
        /// No fixture is loaded, nothing is compared and nothing is removed.
        /// </summary>
        public static string Demo(GH_Document document, string suiteFilter, string scenarioFilter)
            => Execute(document, Mode.Demo, suiteFilter, scenarioFilter);

        /// <summary>
        /// Overwrites the baselines of every matched scenario with this run's output, regardless of
        /// whether it differs from what was stored.
        /// </summary>
        public static string Generate(GH_Document document, string suiteFilter = null, string scenarioFilter = null)
            => Execute(document, Mode.Generate, suiteFilter, scenarioFilter);

        /// <summary>
        /// Suite names available as suite filter.
        /// </summary>
        public static IReadOnlyCollection<string> GetSuiteNames() => ScenarioSuites.Keys;

        /// <summary>
        /// <c>.gh</c> fixture name for the named suite, or <c>null</c> when
        /// the suite doesn't exist or can't be instantiated.
        /// </summary>
        public static string GetSuiteFixtureName(string suiteName)
        {
            if (string.IsNullOrEmpty(suiteName)) return null;
            if (!ScenarioSuites.TryGetValue(suiteName, out var suiteType)) return null;
            try
            {
                // Construction errors and a null Fixture both come back as null, so callers can't
                // tell a missing suite from a broken one.
                return ((DefinitionEditorScenarioSuite)Activator.CreateInstance(suiteType))?.Fixture;
            }
            catch
            {
                return null;
            }
        }

        /// <param name="suiteFilter">Exact (case-insensitive) suite name; empty / null runs every suite.</param>
        /// <param name="scenarioFilter">Exact (case-insensitive) scenario name; empty / null runs every scenario in scope.</param>
        private static string Execute(
            GH_Document document,
            Mode mode,
            string suiteFilter,
            string scenarioFilter)
        {
            DevelopmentLogger.LogInfo(CATEGORY, "Execute", $"Mode={mode} suiteFilter='{suiteFilter}' scenarioFilter='{scenarioFilter}'");

            if (document == null)
                return "❌ No active Grasshopper document.";

            // Hard-fail for the runner - it's dev-time tooling, the source repo layout is required.
            string projectRoot = DevelopmentSettings.GetProjectRoot();
            // Fixtures and baselines are resolved relative to this root, so nothing can run
            // without it.
            if (string.IsNullOrEmpty(projectRoot))
            {
                return "❌ Could not locate the project root (looking for Ant.csproj).\n\n" +
                       "These tests require a development build of the plugin — run from a checkout of the source repo.";
            }

            var suitesToRun = ResolveSuites(suiteFilter);
            if (suitesToRun.Count == 0)
                return $"❌ No suite matches filter '{suiteFilter}'. Available: {string.Join(", ", ScenarioSuites.Keys)}";

            // Flatten suite/descriptor pairs; scenarios within a suite run in
            // natural numeric name order ("2" before "10").
            var entries = suitesToRun
                .Select(se => (DefinitionEditorScenarioSuite)Activator.CreateInstance(se.Value))
                .SelectMany(suite => suite.DiscoverScenarios()
                    .Where(d => MatchesScenarioFilter(d, scenarioFilter))
                    .OrderBy(d => d.Name, NaturalNumericComparer.Instance)
                    .Select(d => new { Suite = suite, Descriptor = d }))
                .ToList();

            // Demo pauses between scenarios only when there is more than one.
            bool pauseBetween = mode == Mode.Demo && entries.Count > 1;

            var sb = new StringBuilder();
            sb.AppendLine($"Definition Editor Scenarios — {mode.ToString().ToUpper()} mode");
            sb.AppendLine("══════════════════════════════════════════════");
            sb.AppendLine();

            int totalRun = 0, totalPass = 0, totalFail = 0, totalSkip = 0;
            string lastSuiteHeading = null;

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (entry.Suite.SuiteName != lastSuiteHeading)
                {
                    if (lastSuiteHeading != null) sb.AppendLine();
                    // Entries from one suite are contiguous because SelectMany keeps suite order.
                    // Counting per heading therefore matches the block printed beneath it.
                    int scenariosInSuite = entries.Count(e => e.Suite.SuiteName == entry.Suite.SuiteName);
                    sb.AppendLine($"Suite: {entry.Suite.SuiteName}  ({scenariosInSuite} scenario(s))");
                    sb.AppendLine(new string('-', 50));
                    lastSuiteHeading = entry.Suite.SuiteName;
                }

                // Demo leaves the result on the canvas so the user can poke at
                // it; the other modes remove their objects to keep subsequent
                // scenarios starting from a clean canvas.
                bool cleanupAfter = mode != Mode.Demo;
                totalRun++;
                var outcome = ExecuteSingle(document, entry.Suite, entry.Descriptor, mode, projectRoot, cleanupAfter);
                sb.AppendLine(outcome.Line);
                if (outcome.DetailIndented != null)
                    sb.AppendLine(outcome.DetailIndented);
                switch (outcome.Status)
                {
                    case Status.Pass: totalPass++; break;
                    case Status.Fail: totalFail++; break;
                    case Status.Skip: totalSkip++; break;
                }

                // No pause after the last scenario.
                if (pauseBetween && i < entries.Count - 1)
                {
                    Thread.Sleep(InterScenarioPauseMs);
                }
            }

            // With zero entries no suite block was printed, so no separator line is needed.
            if (entries.Count > 0)
                sb.AppendLine();
            sb.AppendLine("Summary");
            sb.AppendLine(new string('-', 50));
            sb.AppendLine($"Run: {totalRun}   Pass: {totalPass}   Fail: {totalFail}   Skip: {totalSkip}");
            sb.AppendLine();
            // Skips don't affect the verdict: a run where every scenario is skipped still reports
            // PASS.
            sb.AppendLine(totalFail == 0
                ? "Result: PASS"
                : "Result: FAIL — see per-scenario details above and dev logs for diffs.");

            return sb.ToString();
        }

        private static Outcome ExecuteSingle(
            GH_Document activeDoc,
            DefinitionEditorScenarioSuite suite,
            ScenarioDescriptor descriptor,
            Mode mode,
            string projectRoot,
            bool cleanupAfter)
        {
            var attr = descriptor.Attribute;
            string scenarioId = $"{suite.SuiteName}.{descriptor.Name}";
            string fixtureName = suite.Fixture;

            // Demo mode: skip fixture loading + cleanup so the result lives on
            // the canvas for the user to inspect, and skip the baseline comparison.
            if (mode == Mode.Demo)
            {
                return RunDemoAgainstOpenDocument(activeDoc, descriptor, attr, scenarioId, fixtureName);
            }

            // A null fixture name resolves to a null path and ends up as a skip here, not a
            // failure.
            string fixturePath = ResolveFixturePath(fixtureName, projectRoot);
            if (fixturePath == null || !File.Exists(fixturePath))
            {
                return new Outcome
                {
                    Status = Status.Skip,
                    Line = $"  ⚠ [skip] {scenarioId} — fixture '{fixtureName}' not found at: {fixturePath ?? "<unresolved>"}"
                };
            }

            // The loader places the .gh definition's contents on the active
            // doc and returns their GUIDs for cleanup.
            var fixtureGuids = FixtureLoader.LoadIntoLiveCanvas(fixturePath, activeDoc, out string loadError);
            // A null result means the load failed. This returns before the try, so cleanup never
            // runs and there are no GUIDs to remove.
            if (fixtureGuids == null)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [fixture-load-error] {scenarioId}",
                    DetailIndented = $"      {loadError ?? "<no error message>"}"
                };
            }

            // Seeded with the fixture objects and extended below with every object the edit
            // creates. The same set decides what the snapshot graph keeps and what cleanup
            // removes.
            var cleanupGuids = new HashSet<Guid>(fixtureGuids);
            try
            {
                var context = new FixtureContext(activeDoc, fixtureName ?? "<unknown>", fixtureGuids);
                DefinitionEditRequest request;
                try
                {
                    request = descriptor.Invoke(context);
                }
                catch (Exception ex)
                {
                    return new Outcome
                    {
                        Status = Status.Fail,
                        Line = $"  ✗ [scenario-build-error] {scenarioId}",
                        DetailIndented = $"      {ex.Message}"
                    };
                }

                if (request == null)
                {
                    return new Outcome
                    {
                        Status = Status.Fail,
                        Line = $"  ✗ [null-request] {scenarioId} — scenario returned null"
                    };
                }

                // When tracked objects include script components, don't schedule
                // a solution after the edit.
                if (activeDoc.Objects.Any(o => o != null
                    && cleanupGuids.Contains(o.InstanceGuid)            // only fixture-tracked components
                    && SDK.Mappers.ScriptMapper.IsScriptComponent(o)))
                {
                    // Options is created on demand and assigned back to the request, so the flag
                    // reaches the editor even when the scenario set no options.
                    var dispatch = request.Options ?? (request.Options = new EditOptions());
                    dispatch.ScheduleSolutionAfter = false;
                }

                var editor = new global::GH_Plugin.InlineChat.Tools.DefinitionEditor.DefinitionEditor();
                var result = editor.Execute(request, activeDoc);

                // Track every newly-created GUID for cleanup.
                foreach (var op in result.Results)
                {
                    // Only successful operations that report a parseable GUID are tracked.
                    // Anything else an operation leaves on the canvas is neither snapshotted nor
                    // removed.
                    if (op.Success && Guid.TryParse(op.CreatedInstanceGuid, out var created))
                        cleanupGuids.Add(created);
                }

                // The snapshot must be taken here, before the finally block runs. Cleanup removes
                // exactly the objects the snapshot is built from.
                var graph = BuildSnapshotGraph(activeDoc, cleanupGuids);

                if (mode == Mode.Generate)
                    return WriteBaselines(scenarioId, descriptor.Name, result, graph, projectRoot);

                return CompareWithBaselines(scenarioId, descriptor.Name, result, graph, attr, projectRoot);
            }
            finally
            {
                // This runs on every exit from the try, including the scenario-build-error and
                // null-request returns. Fixture objects are therefore removed even when no edit
                // ran.
                if (cleanupAfter)
                    CleanupAddedObjects(activeDoc, cleanupGuids);
            }
        }

        /// <summary>
        /// Demo-mode executor: applies the scenario's request directly to the
        /// already-open active document and leaves the result on the canvas. No
        /// fixture cleanup, no comparison against expected baselines.
        /// </summary>
        private static Outcome RunDemoAgainstOpenDocument(
            GH_Document activeDoc,
            ScenarioDescriptor descriptor,
            ScenarioAttribute attr,
            string scenarioId,
            string fixtureName)
        {
            // Demo runs against whatever .gh file the user has opened on the
            // canvas; every object already present is handed to the scenario
            // as its fixture objects.
            var preExistingGuids = activeDoc.Objects
                .Where(o => o != null)
                .Select(o => o.InstanceGuid)
                .ToList();

            var context = new FixtureContext(activeDoc, fixtureName ?? "<unknown>", preExistingGuids);
            DefinitionEditRequest request;
            try
            {
                request = descriptor.Invoke(context);
            }
            catch (Exception ex)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [scenario-build-error] {scenarioId} — is '{fixtureName}.gh' open on the canvas?",
                    DetailIndented = $"      {ex.Message}"
                };
            }

            if (request == null)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [null-request] {scenarioId} — scenario returned null"
                };
            }

            return ExecuteDemoMode(activeDoc, scenarioId, request, attr);
        }

        private static Outcome ExecuteDemoMode(GH_Document activeDoc, string scenarioId, DefinitionEditRequest request, ScenarioAttribute attr)
        {
            var editor = new global::GH_Plugin.InlineChat.Tools.DefinitionEditor.DefinitionEditor();
            // Falls back to 600 ms between operations when the scenario has no attribute or sets
            // no delay.
            int delayMs = attr?.DemoStepDelayMs ?? 600;

            // One context is shared by every operation, so state built up by earlier operations is
            // visible to later ones.
            var context = new OperationContext(activeDoc, request.Options ?? new EditOptions());

            // The request's connection operations, handed to every per-operation dispatch.
            var pendingConnections = (request.Operations ?? new List<EditOperation>())
                .Where(op => op.Type == "addConnection")
                .ToList();

            // OperationId -> GUID of components created so far; used to render
            // later operations' references with their concrete GUIDs.
            var idMap = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            int succeeded = 0, failed = 0;
            var stepDescriptions = new List<string>();

            // Walk operation by operation so we can pause between them.
            foreach (var op in request.Operations ?? Enumerable.Empty<EditOperation>())
            {
                // Every dispatch receives the full list of the request's connection operations,
                // not just the ones still to come.
                var perOpResult = editor.ExecuteOneAgainstContext(op, context, pendingConnections);

                if (perOpResult.Success
                    && !string.IsNullOrEmpty(op.OperationId)
                    && Guid.TryParse(perOpResult.CreatedInstanceGuid, out var created))
                {
                    // Only successful operations that carry an OperationId and report a GUID are
                    // recorded. A later reference to any other operation stays unresolved in the
                    // description.
                    idMap[op.OperationId] = created;
                }

                if (perOpResult.Success) succeeded++;
                else failed++;

                // Short, readable rendering of the operation.
                var summary = DemoOperationDescriber.Describe(RewriteOperationIdReferences(op, idMap), activeDoc);
                var bullet = perOpResult.Success ? "•" : "✗";
                var outcome = "";
                if (perOpResult.Success && !string.IsNullOrEmpty(perOpResult.Message))
                    outcome = "\n          ↳ " + perOpResult.Message;
                else if (!perOpResult.Success)
                    outcome = $"\n          ↳ {perOpResult.ErrorCode}: {perOpResult.ErrorMessage}";
                stepDescriptions.Add($"      {bullet} {summary}{outcome}");

                // This also sleeps after the last operation, so every scenario ends with one extra
                // delay.
                Thread.Sleep(delayMs);
            }

            return new Outcome
            {
                Status = failed == 0 ? Status.Pass : Status.Fail,
                Line = $"  ▶ [demo] {scenarioId} — applied {succeeded + failed} ops " +
                       $"(succeeded={succeeded} failed={failed}). Result left on canvas.",
                DetailIndented = stepDescriptions.Count > 0
                    ? string.Join("\n", stepDescriptions)
                    : null
            };
        }

        /// <summary>
        /// Returns a NEW <see cref="EditOperation"/> whose endpoint and member
        /// OperationId references are replaced with the GUIDs recorded in
        /// <paramref name="idMap"/>; the resolved OperationId is cleared.
        /// References not yet in the map are left unchanged. Returns
        /// <paramref name="op"/> itself when there is nothing to resolve.
        /// </summary>
        private static EditOperation RewriteOperationIdReferences(EditOperation op, Dictionary<string, Guid> idMap)
        {
            // With no mapping there is nothing to resolve, so the original instance is returned
            // and no clone is made.
            if (op == null || idMap == null || idMap.Count == 0) return op;

            // Clone via a Newtonsoft round-trip so the original operation stays untouched.
            var json = JsonConvert.SerializeObject(op);
            var clone = JsonConvert.DeserializeObject<EditOperation>(json);

            ResolveEndpoint(clone.Source, idMap);
            ResolveEndpoint(clone.Target, idMap);

            if (clone.Members != null)
            {
                foreach (var member in clone.Members)
                {
                    // Null members are skipped, not removed, so the member list keeps its length.
                    if (member == null) continue;
                    if (!string.IsNullOrEmpty(member.OperationId)
                        && idMap.TryGetValue(member.OperationId, out var memberGuid))
                    {
                        // The GUID is written out as a string in the default "D" format.
                        member.InstanceGuid = memberGuid.ToString();
                        member.OperationId = null;
                    }
                }
            }

            return clone;
        }

        /// <summary>
        /// Resolve a single <see cref="ConnectionEndpoint.OperationId"/> reference
        /// against <paramref name="idMap"/>. When the reference resolves, clears
        /// the OperationId and writes the GUID string into
        /// <see cref="ConnectionEndpoint.InstanceGuid"/>.
        ///
        /// No-op when the endpoint is null, has no OperationId, or the OperationId
        /// doesn't resolve in the map yet.
        /// </summary>
        private static void ResolveEndpoint(ConnectionEndpoint endpoint, Dictionary<string, Guid> idMap)
        {
            if (endpoint == null) return;
            if (string.IsNullOrEmpty(endpoint.OperationId)) return;
            if (!idMap.TryGetValue(endpoint.OperationId, out var resolvedGuid)) return;

            endpoint.InstanceGuid = resolvedGuid.ToString();
            endpoint.OperationId = null;
        }

        /// <summary>
        /// Removes the fixture objects and everything the scenario added;
        /// failures are logged, not thrown.
        /// </summary>
        private static void CleanupAddedObjects(GH_Document activeDoc, IEnumerable<Guid> fixtureGuids)
        {
            try { FixtureLoader.RemoveLoadedObjects(activeDoc, fixtureGuids); }
            catch (Exception ex) { DevelopmentLogger.LogWarning(CATEGORY, "CleanupAddedObjects", $"Cleanup failed: {ex.Message}"); }
        }

        /// <summary>
        /// Returns the resolved <c>.gh</c> path for the given bare fixture name, or null if no name is given.
        /// </summary>
        private static string ResolveFixturePath(string fixtureName, string projectRoot)
        {
            if (string.IsNullOrEmpty(fixtureName)) return null;
            // Any casing of the extension is stripped and ".gh" is re-added. For example,
            // "AddPointComponent.GH" becomes
            // "<root>\Tests\DefinitionEditor\Fixtures\AddPointComponent.gh".
            string withExt = fixtureName.EndsWith(".gh", StringComparison.OrdinalIgnoreCase)
                ? fixtureName.Substring(0, fixtureName.Length - 3)
                : fixtureName;
            return Path.Combine(projectRoot, FIXTURES_REL_DIR, withExt + ".gh");
        }

        /// <summary>
        /// Filters <see cref="ScenarioSuites"/> by an exact suite name
        /// (case-insensitive). Empty / null filter returns every entry, so
        /// the unfiltered "run all" path is the same code path as the
        /// targeted run. Returns an empty list when nothing matches.
        /// </summary>
        private static List<KeyValuePair<string, Type>> ResolveSuites(string suiteFilter)
        {
            // ToList copies the entries, so callers can't modify the dictionary through the
            // result.
            if (string.IsNullOrEmpty(suiteFilter))
                return ScenarioSuites.ToList();

            return ScenarioSuites
                .Where(kv => string.Equals(kv.Key, suiteFilter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Scenario-name filter. Empty / null filter matches every scenario; otherwise the descriptor's
        /// name must be exactly equal (case-insensitive) to the filter. No
        /// substring / prefix matching.
        /// </summary>
        private static bool MatchesScenarioFilter(ScenarioDescriptor descriptor, string scenarioFilter)
        {
            if (string.IsNullOrEmpty(scenarioFilter)) return true;
            return string.Equals(descriptor.Name, scenarioFilter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a graph snapshot of the tracked objects only: the active
        /// document is round-tripped through a <see cref="GH_Archive"/> into a
        /// scratch document, every untracked object is removed from the copy,
        /// and the graph is built from what remains. Falls back to the full
        /// active document when the round-trip fails.
        /// </summary>
        /// <param name="activeDoc"></param>
        /// <param name="trackedGuids"></param>
        /// <returns></returns>
        private static DefinitionGraphNetwork BuildSnapshotGraph(
           GH_Document activeDoc,
           HashSet<Guid> trackedGuids)
        {
            try
            {
                // The round-trip works on a copy, so removing untracked objects never touches the
                // live canvas.
                var archive = new GH_Archive();
                if (!archive.AppendObject(activeDoc, "Definition"))
                {
                    DevelopmentLogger.LogWarning(CATEGORY, "BuildSnapshotGraph",
                        "GH_Archive.AppendObject returned false; falling back to full doc");
                    // Each fallback builds from the whole active document, untracked objects
                    // included. A fallback snapshot can therefore differ from the baseline even
                    // when the edit matched.
                    return new GraphNetworkBuilder(activeDoc, GraphNetworkBuildConfig.Minimal).Build("", null);
                }

                var buildDoc = new GH_Document();
                if (!archive.ExtractObject(buildDoc, "Definition"))
                {
                    DevelopmentLogger.LogWarning(CATEGORY, "BuildSnapshotGraph",
                        "GH_Archive.ExtractObject returned false; falling back to full doc");
                    return new GraphNetworkBuilder(activeDoc, GraphNetworkBuildConfig.Minimal).Build("", null);
                }

                // The strays are materialized first because removing objects while enumerating
                // buildDoc.Objects would modify the collection being walked.
                var strays = buildDoc.Objects
                    .Where(o => o != null && !trackedGuids.Contains(o.InstanceGuid))
                    .ToList();
                foreach (var stray in strays)
                {
                    // A failed removal is ignored. That object then stays in the copy and appears
                    // in the snapshot.
                    try { buildDoc.RemoveObject(stray, false); } catch { /* best effort */ }
                }

                var remaining = buildDoc.Objects
                    .Where(o => o != null)
                    .ToList();
                var builder = new GraphNetworkBuilder(buildDoc, GraphNetworkBuildConfig.Minimal);
                // Only the objects that survived the filtering are passed on, so the graph covers
                // tracked objects alone.
                return builder.Build("", remaining);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(CATEGORY, ex, "BuildSnapshotGraph failed; falling back to full doc");
                return new GraphNetworkBuilder(activeDoc, GraphNetworkBuildConfig.Minimal).Build("", null);
            }
        }

        private static Outcome WriteBaselines(string scenarioId, string scenarioName,
            DefinitionEditResponse response, DefinitionGraphNetwork graph, string projectRoot)
        {
            // Baseline files are keyed by scenario name only, without the suite name. Scenario
            // names must be unique across all suites, or two scenarios read and write the same
            // files.
            string schemaFile   = Path.Combine(projectRoot, EXPECTED_REL_DIR, scenarioName + "_schema.json");
            string responseFile = Path.Combine(projectRoot, EXPECTED_REL_DIR, scenarioName + "_response.json");

            try
            {
                // Both baseline files share one directory, so a single CreateDirectory covers
                // them.
                Directory.CreateDirectory(Path.GetDirectoryName(schemaFile)!);

                var schemaJson = SchemaNormalizer.SerializeIndented(GraphNetworkSchemaExtractor.ExtractSchema(graph));
                File.WriteAllText(schemaFile, schemaJson, Encoding.UTF8);

                var normalized = ResponseNormalizer.Normalize(response);
                // These serializer settings must stay identical to the ones in
                // CompareWithBaselines. The comparison is an exact string match, so any formatting
                // difference shows up as a mismatch.
                var responseJson = JsonConvert.SerializeObject(normalized, new JsonSerializerSettings
                {
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore
                });
                File.WriteAllText(responseFile, responseJson, Encoding.UTF8);

                return new Outcome
                {
                    Status = Status.Pass,
                    Line = $"  ✓ [baseline] {scenarioId} — wrote schema + response baselines"
                };
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(CATEGORY, ex, "Failed to write baselines");
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [baseline-write-error] {scenarioId}",
                    DetailIndented = $"      {ex.Message}"
                };
            }
        }

        private static Outcome CompareWithBaselines(string scenarioId, string scenarioName,
            DefinitionEditResponse response, DefinitionGraphNetwork graph,
            ScenarioAttribute attr, string projectRoot)
        {
            bool expectFailure = attr?.ExpectFailure ?? false;
            // The failure expectation is checked before any baseline is read. A scenario tagged
            // ExpectFailure that does fail still goes on to the schema and response comparison.
            bool anyFailed = response.FailedOperations > 0;

            // 1) failure expectation must match the actual outcome
            if (expectFailure && !anyFailed)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [expect-failure] {scenarioId} — scenario was tagged ExpectFailure=true but no operation failed"
                };
            }
            if (!expectFailure && anyFailed)
            {
                var firstFail = response.Results.FirstOrDefault(r => !r.Success);
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [unexpected-failure] {scenarioId} — {response.FailedOperations} op(s) failed",
                    DetailIndented = firstFail != null
                        ? $"      first error: [{firstFail.OperationId}] {firstFail.ErrorCode}: {firstFail.ErrorMessage}"
                        : null
                };
            }

            // 2) schema + response comparison against baselines
            string schemaFile   = Path.Combine(projectRoot, EXPECTED_REL_DIR, scenarioName + "_schema.json");
            string responseFile = Path.Combine(projectRoot, EXPECTED_REL_DIR, scenarioName + "_response.json");

            // If either baseline file is missing the scenario counts as a skip, not a failure, so
            // a fresh scenario doesn't break the run before baselines are generated.
            if (!File.Exists(schemaFile) || !File.Exists(responseFile))
            {
                return new Outcome
                {
                    Status = Status.Skip,
                    Line = $"  ⚠ [no-baseline] {scenarioId} — run with --generate first to create baselines"
                };
            }

            string diskSchema;
            string runSchema;
            try
            {
                diskSchema = File.ReadAllText(schemaFile);
                runSchema  = SchemaNormalizer.SerializeIndented(GraphNetworkSchemaExtractor.ExtractSchema(graph));
            }
            catch (Exception ex)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [baseline-read-error] {scenarioId}",
                    DetailIndented = $"      {ex.Message}"
                };
            }

            // This is an ordinal, whole-string comparison. A difference in whitespace or line
            // endings between the file on disk and the fresh serialization counts as a mismatch.
            if (diskSchema != runSchema)
            {
                var diff = JsonDiff.Generate(diskSchema, runSchema, 20);
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [schema-mismatch] {scenarioId}",
                    DetailIndented = IndentBlock(diff, "      ")
                };
            }

            string diskResponse;
            string runResponse;
            try
            {
                diskResponse = File.ReadAllText(responseFile);
                var normalized = ResponseNormalizer.Normalize(response);
                runResponse = JsonConvert.SerializeObject(normalized, new JsonSerializerSettings
                {
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore
                });
            }
            catch (Exception ex)
            {
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [baseline-read-error] {scenarioId}",
                    DetailIndented = $"      {ex.Message}"
                };
            }

            if (diskResponse != runResponse)
            {
                var diff = JsonDiff.Generate(diskResponse, runResponse, 20);
                return new Outcome
                {
                    Status = Status.Fail,
                    Line = $"  ✗ [response-mismatch] {scenarioId}",
                    DetailIndented = IndentBlock(diff, "      ")
                };
            }

            return new Outcome { Status = Status.Pass, Line = $"  ✓ {scenarioId}" };
        }

        private static string IndentBlock(string block, string indent)
        {
            if (string.IsNullOrEmpty(block)) return block;
            // Splits on '\n' only, so a '\r' from CRLF input stays at the end of each line.
            return string.Join("\n", block.Split('\n').Select(l => indent + l));
        }

        /// <summary>
        /// Execution mode: <see cref="Compare"/>, <see cref="Demo"/> or <see cref="Generate"/>.
        /// </summary>
        public enum Mode
        {
            /// <summary>Run each scenario, compare JSON response + graph-schema against baselines.</summary>
            Compare,
            /// <summary>Apply each scenario's request to the already-open canvas without compare/cleanup.</summary>
            Demo,
            /// <summary>Overwrite each scenario's baseline schema + response with the current run's output.</summary>
            Generate
        }

        private enum Status { Pass, Fail, Skip }

        /// <summary>
        /// One scenario's result: the status tallied in the summary, the report line, and optional
        /// detail text that is already indented.
        /// </summary>
        private struct Outcome
        {
            public Status Status;
            public string Line;
            public string DetailIndented;
        }

        /// <summary>
        /// Natural-order comparer for scenario names. Numeric tokens
        /// compare numerically with an ordinal tie-break; non-numeric
        /// text compares case-insensitively.
        /// </summary>
        private sealed class NaturalNumericComparer : IComparer<string>
        {
            public static readonly NaturalNumericComparer Instance = new NaturalNumericComparer();
            private static readonly Regex TokenRegex = new Regex(@"\d+|\D+", RegexOptions.Compiled);

            public int Compare(string x, string y)
            {
                // Null sorts before any string, and two nulls (or the same reference) compare
                // equal.
                if (ReferenceEquals(x, y)) return 0;
                if (x == null) return -1;
                if (y == null) return 1;

                // The pattern splits the name into alternating runs of digits and non-digits, and
                // every token is non-empty, so a[0] below is always safe.
                var left = TokenRegex.Matches(x);
                var right = TokenRegex.Matches(y);
                int count = Math.Min(left.Count, right.Count);

                for (int index = 0; index < count; index++)
                {
                    string a = left[index].Value;
                    string b = right[index].Value;
                    bool aNumeric = char.IsDigit(a[0]);
                    bool bNumeric = char.IsDigit(b[0]);
                    int result;
                    if (aNumeric && bNumeric)
                    {
                        // Numeric runs compare by value: "Case2" sorts before "Case10" because 2 <
                        // 10. Equal values fall back to ordinal order, so "Case02" sorts before
                        // "Case2".
                        result = long.Parse(a).CompareTo(long.Parse(b));
                        if (result == 0) result = string.CompareOrdinal(a, b);
                    }
                    else
                        result = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
                    if (result != 0) return result;
                }

                // When all shared tokens are equal, the name with fewer tokens comes first: "Case"
                // before "Case1".
                return left.Count.CompareTo(right.Count);
            }
        }
    }
}
