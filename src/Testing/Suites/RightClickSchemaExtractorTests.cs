/*
 * Checks what the right-click schema extractor returns for a single Grasshopper document object.
 * Each test calls Extract on the component it is given and checks one rule about the schema: it is
 * not null, something was extracted, no denylisted or dialog-style names appear, radio groups
 * carry options, known keys use expected prefixes, and FullPath equals Path plus DisplayName.
 * Three tests apply only to one component type, matched by runtime type name, and skip all other
 * components. AllItems flattens component-level, input and output items into one sequence that
 * most tests scan. Apart from the static denylist, the tests share no state, and each one extracts
 * the schema again.
 */
using System.Collections.Generic;
using System.Linq;
using GH_Plugin.InlineChat.Tools.RightClickSchemaTool;
using Grasshopper.Kernel;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Unit tests for <see cref="SDK.Mappers.RightClickSchemaExtractor"/>.
    /// Verifies the extractor filters dialog-opening / state-changing entries
    /// and emits consistent menu items.
    /// </summary>
    public class RightClickSchemaExtractorTests : SDKTestSuite
    {
        public override string MapperName => "RightClickSchemaExtractor";

        // Display names that MUST be filtered out by the denylist.
        private static readonly string[] DenylistedNames = new string[]
        {
            "Bake", "Bake...", "Bake…",
            "Disable Solver", "Enable Solver",
            "Expire Solution", "Preview", "Integrate",
            "Help", "Help..."
        };

        /// <summary>
        /// Yields component-level items first, then input items and then output items, each in
        /// dictionary enumeration order. A null schema or a null collection yields nothing, so
        /// tests that scan this sequence pass when the schema is null or empty.
        /// </summary>
        private static IEnumerable<RightClickMenuItem> AllItems(RightClickSchema s)
        {
            // A null schema is not reported here; TestExtractReturnsNonNull is the test that
            // catches it.
            if (s == null) yield break;
            if (s.ComponentLevel != null)
                foreach (RightClickMenuItem m in s.ComponentLevel) yield return m;
            if (s.Inputs != null)
                foreach (KeyValuePair<int, List<RightClickMenuItem>> kv in s.Inputs)
                    foreach (RightClickMenuItem m in kv.Value) yield return m;
            if (s.Outputs != null)
                foreach (KeyValuePair<int, List<RightClickMenuItem>> kv in s.Outputs)
                    foreach (RightClickMenuItem m in kv.Value) yield return m;
        }

        [Test(Description = "Extract returns a non-null schema")]
        public TestResult TestExtractReturnsNonNull(IGH_DocumentObject component)
        {
            RightClickSchema schema = SDK.Mappers.RightClickSchemaExtractor.Extract(component);
            return AssertNotNull(schema, nameof(TestExtractReturnsNonNull),
                "Extract must never return null");
        }

        [Test(Description = "Schema has ComponentLevel items or Error set")]
        public TestResult TestComponentLevelPopulatedOrError(IGH_DocumentObject component)
        {
            RightClickSchema schema = SDK.Mappers.RightClickSchemaExtractor.Extract(component);
            if (schema == null)
                return Fail(nameof(TestComponentLevelPopulatedOrError), "Schema is null");

            // Any one of the three conditions is enough to pass. Inputs and Outputs are counted by
            // dictionary entries, meaning parameter indexes that have items, not by the number of
            // menu items.
            bool hasItems = schema.ComponentLevel != null && schema.ComponentLevel.Count > 0;
            bool hasError = !string.IsNullOrEmpty(schema.Error);
            bool hasInOut = (schema.Inputs != null && schema.Inputs.Count > 0) ||
                            (schema.Outputs != null && schema.Outputs.Count > 0);

            // The pass message summarises the counts, for example "CL=3 In=1 Out=0 Err=False".
            if (hasItems || hasError || hasInOut)
                return Pass(nameof(TestComponentLevelPopulatedOrError),
                    $"CL={(schema.ComponentLevel?.Count ?? 0)} In={(schema.Inputs?.Count ?? 0)} " +
                    $"Out={(schema.Outputs?.Count ?? 0)} Err={hasError}");
            return Fail(nameof(TestComponentLevelPopulatedOrError),
                "Schema has no items and no Error — nothing was extracted");
        }

        [Test(Description = "No menu item matches the denylist")]
        public TestResult TestNoDenylistedItems(IGH_DocumentObject component)
        {
            RightClickSchema schema = SDK.Mappers.RightClickSchemaExtractor.Extract(component);
            // The whole name must match, ignoring case, so "bake" is caught but "Bake Selected" is
            // not. Items with a null DisplayName are skipped.
            RightClickMenuItem bad = AllItems(schema)
                .FirstOrDefault(m => m.DisplayName != null &&
                                     DenylistedNames.Any(d =>
                                         string.Equals(d, m.DisplayName, System.StringComparison.OrdinalIgnoreCase)));
            if (bad != null)
                return Fail(nameof(TestNoDenylistedItems),
                    $"Found denylisted item: '{bad.DisplayName}' (Kind={bad.Kind})");
            return Pass(nameof(TestNoDenylistedItems), "No denylisted items present");
        }

        [Test(Description = "No dialog items (ending with ... or …)")]
        public TestResult TestNoDialogItems(IGH_DocumentObject component)
        {
            RightClickSchema schema = SDK.Mappers.RightClickSchemaExtractor.Extract(component);
            // Catches any name that ends in three ASCII dots or in the single ellipsis character,
            // including names the denylist does not hold.
            RightClickMenuItem bad = AllItems(schema).FirstOrDefault(m =>
                !string.IsNullOrEmpty(m.DisplayName) &&
                (m.DisplayName.EndsWith("...") || m.DisplayName.EndsWith("…")));
            if (bad != null)
                return Fail(nameof(TestNoDialogItems),
                    $"Dialog-opening item leaked through: '{bad.DisplayName}'");
            return Pass(nameof(TestNoDialogItems), "No dialog items present");
        }

        [Test(Description = "Radio groups have at least 2 GroupOptions")]
        public TestResult TestRadioGroupConsistency(IGH_DocumentObject component)
        {
            RightClickSchema schema = SDK.Mappers.RightClickSchemaExtractor.Extract(component);
            foreach (RightClickMenuItem item in AllItems(schema))
            {
                // Kind is compared case-sensitively to "radio". The first group with a null list
                // or fewer than two options fails the test.
                if (item.Kind != "radio") continue;
                if (item.GroupOptions == null || item.GroupOptions.Count < 2)
                    return Fail(nameof(TestRadioGroupConsistency),
                        $"Radio group '{item.DisplayName}' has <2 GroupOptions");
            }
            return Pass(nameof(TestRadioGroupConsistency), "All radio groups consistent");
        }

        [Test(Description = "Known keys are assigned for known menu items")]
        public TestResult TestKnownKeysAssigned(IGH_DocumentObject component)
        {
            RightClickSchema schema = SDK.Mappers.RightClickSchemaExtractor.Extract(component);
            List<RightClickMenuItem> keyed = AllItems(schema)
                .Where(m => !string.IsNullOrEmpty(m.KnownKey))
                .ToList();
            // Passing with a count of 0 means components with no well-known items still pass.
            if (keyed.Count == 0)
                return Pass(nameof(TestKnownKeysAssigned), 0,
                    "No well-known items surfaced — nothing to verify");

            string[] base_ = new string[] {
                "dataMapping", "access", "wireDisplay",
                "simplify", "reverse", "optional", "principal"
            };
            foreach (RightClickMenuItem m in keyed)
            {
                // KnownKey is non-empty here because of the filter above. A key passes when it
                // equals a base name or starts with the base name plus a dot: "dataMapping" and
                // "dataMapping.flatten" pass, "dataMappingX" fails.
                bool ok = base_.Any(p => m.KnownKey == p || m.KnownKey.StartsWith(p + "."));
                if (!ok)
                    return Fail(nameof(TestKnownKeysAssigned),
                        $"Item '{m.DisplayName}' has unexpected KnownKey '{m.KnownKey}'");
            }
            return Pass(nameof(TestKnownKeysAssigned), keyed.Count,
                $"{keyed.Count} well-known items resolved");
        }

        [Test(Description = "FullPath equals Path + [DisplayName] for every emitted item (Phase 1.5)")]
        public TestResult TestFullPathInvariant(IGH_DocumentObject component)
        {
            RightClickSchema schema = SDK.Mappers.RightClickSchemaExtractor.Extract(component);
            int checkedCount = 0;
            foreach (RightClickMenuItem m in AllItems(schema))
            {
                if (m.FullPath == null)
                    return Fail(nameof(TestFullPathInvariant),
                        $"Item '{m.DisplayName}' has null FullPath");
                // A null Path counts as empty, so such an item needs FullPath == [DisplayName].
                // For example, Path ["Graph types"] with DisplayName "Sine" expects ["Graph
                // types","Sine"]. SequenceEqual compares strings ordinally and case-sensitively.
                List<string> expected = new List<string>(m.Path ?? new List<string>()) { m.DisplayName };
                if (!m.FullPath.SequenceEqual(expected))
                    return Fail(nameof(TestFullPathInvariant),
                        $"Item '{m.DisplayName}' FullPath=[{string.Join(",", m.FullPath)}] != Path+[DisplayName]=[{string.Join(",", expected)}]");
                // Only items that passed are counted, and the total is reported as the pass count.
                checkedCount++;
            }
            return Pass(nameof(TestFullPathInvariant), checkedCount,
                $"FullPath invariant holds across {checkedCount} items");
        }

        [Test(Description = "Graph Mapper exposes Graph types radio group (Phase 1.5 regression)")]
        public TestResult TestGraphMapperHasGraphTypesRadio(IGH_DocumentObject component)
        {
            // Matching is by the simple runtime type name, so any type not named exactly
            // GH_GraphMapper is skipped.
            if (component == null || component.GetType().Name != "GH_GraphMapper")
                return Skip(nameof(TestGraphMapperHasGraphTypesRadio),
                    $"Not a GH_GraphMapper (got {component?.GetType().Name ?? "null"})");

            RightClickSchema schema = SDK.Mappers.RightClickSchemaExtractor.Extract(component);
            // The group must be top-level: its FullPath has exactly one element, "Graph types" in
            // any case.
            RightClickMenuItem graphTypes = schema.ComponentLevel
                .FirstOrDefault(m => m.Kind == "radio" &&
                                     m.FullPath != null && m.FullPath.Count == 1 &&
                                     string.Equals(m.FullPath[0], "Graph types",
                                         System.StringComparison.OrdinalIgnoreCase));
            if (graphTypes == null)
                return Fail(nameof(TestGraphMapperHasGraphTypesRadio),
                    "GH_GraphMapper has no 'Graph types' radio group — Phase 1.5 extractor retrofit regressed");
            if (graphTypes.GroupOptions == null || graphTypes.GroupOptions.Count < 2)
                return Fail(nameof(TestGraphMapperHasGraphTypesRadio),
                    $"'Graph types' group has <2 GroupOptions: [" +
                    string.Join(", ", graphTypes.GroupOptions ?? new List<string>()) + "]");

            // These two option names must be present, ignoring case; extra options are allowed.
            string[] expectedTypes = new string[] { "Linear", "Sine" };
            foreach (string required in expectedTypes)
            {
                if (!graphTypes.GroupOptions.Any(n =>
                        string.Equals(n, required, System.StringComparison.OrdinalIgnoreCase)))
                {
                    return Fail(nameof(TestGraphMapperHasGraphTypesRadio),
                        $"Graph types GroupOptions missing '{required}' — found: [" +
                        string.Join(", ", graphTypes.GroupOptions) + "]");
                }
            }

            return Pass(nameof(TestGraphMapperHasGraphTypesRadio), graphTypes.GroupOptions.Count,
                $"Graph types group has {graphTypes.GroupOptions.Count} options: [{string.Join(", ", graphTypes.GroupOptions)}]");
        }

        [Test(Description = "Number Slider exposes its type radio group (Phase 1.5 regression)")]
        public TestResult TestNumberSliderHasTypeRadio(IGH_DocumentObject component)
        {
            // Skips every component whose runtime type name is not exactly GH_NumberSlider.
            if (component == null || component.GetType().Name != "GH_NumberSlider")
                return Skip(nameof(TestNumberSliderHasTypeRadio),
                    $"Not a GH_NumberSlider (got {component?.GetType().Name ?? "null"})");

            RightClickSchema schema = SDK.Mappers.RightClickSchemaExtractor.Extract(component);
            List<RightClickMenuItem> radios = schema.ComponentLevel
                .Where(m => m.Kind == "radio")
                .ToList();
            if (radios.Count == 0)
                return Fail(nameof(TestNumberSliderHasTypeRadio),
                    "GH_NumberSlider has no radio groups — extractor regressed");

            // One of the radio groups should be the slider precision/type. Its options
            // list should include tokens akin to Integer and Float.
            RightClickMenuItem typeGroup = radios.FirstOrDefault(g =>
            {
                // A group qualifies when one option contains "Integer" and one contains "Float" as
                // substrings, ignoring case. For example, options ["Integer Numbers","Floating
                // Point Numbers"] match.
                if (g.GroupOptions == null) return false;
                bool hasIntLike = g.GroupOptions.Any(n => n.IndexOf("Integer", System.StringComparison.OrdinalIgnoreCase) >= 0);
                bool hasFloat = g.GroupOptions.Any(n =>
                    n.IndexOf("Float", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Floating", System.StringComparison.OrdinalIgnoreCase) >= 0);
                return hasIntLike && hasFloat;
            });
            // The failure message lists every radio group with its options, so the actual menu can
            // be seen.
            if (typeGroup == null)
                return Fail(nameof(TestNumberSliderHasTypeRadio),
                    "No slider radio group has both int-like and float-like options. Groups found: " +
                    string.Join(" | ", radios.Select(g =>
                        $"{g.DisplayName}=[{string.Join(",", g.GroupOptions ?? new List<string>())}]")));

            return Pass(nameof(TestNumberSliderHasTypeRadio), typeGroup.GroupOptions.Count,
                $"Slider type group '{typeGroup.DisplayName}' has options: [" +
                string.Join(", ", typeGroup.GroupOptions) + "]");
        }

        [Test(Description = "Panel exposes Multiline toggle (Phase 1.5 regression)")]
        public TestResult TestPanelHasMultilineToggle(IGH_DocumentObject component)
        {
            if (component == null || component.GetType().Name != "GH_Panel")
                return Skip(nameof(TestPanelHasMultilineToggle),
                    $"Not a GH_Panel (got {component?.GetType().Name ?? "null"})");

            RightClickSchema schema = SDK.Mappers.RightClickSchemaExtractor.Extract(component);
            // The toggle is found by Kind and DisplayName; the next check also requires it to sit
            // at the top level, with FullPath exactly ["Multiline"] and not inside a submenu.
            RightClickMenuItem multiline = schema.ComponentLevel
                .FirstOrDefault(m => m.Kind == "toggle" && string.Equals(m.DisplayName, "Multiline",
                    System.StringComparison.OrdinalIgnoreCase));
            if (multiline == null)
                return Fail(nameof(TestPanelHasMultilineToggle),
                    "GH_Panel has no 'Multiline' toggle — extractor regressed");
            if (!(multiline.FullPath != null && multiline.FullPath.Count == 1 &&
                  string.Equals(multiline.FullPath[0], "Multiline", System.StringComparison.OrdinalIgnoreCase)))
                return Fail(nameof(TestPanelHasMultilineToggle),
                    $"Multiline toggle has unexpected FullPath=[" +
                    string.Join(",", multiline.FullPath ?? new List<string>()) + "]");

            return Pass(nameof(TestPanelHasMultilineToggle),
                "Multiline toggle present with FullPath=[" + string.Join(",", multiline.FullPath) + "]");
        }
    }
}
