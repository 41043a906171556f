using System;
using System.Collections.Generic;
using System.Linq;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor
{
    /// <summary>
    /// Suite whose scenarios are loaded from the <c>JsonOps.gh</c> fixture's panels,
    /// rather than constructed in C#. Each scenario is a panel whose user text is the
    /// <see cref="DefinitionEditRequest"/> to run.
    ///
    /// Discovery is dynamic. <see cref="DefinitionEditorScenarioSuite.DiscoverScenarios"/>
    /// is overridden here to emit one descriptor per <c>Scenario&lt;N&gt;:</c> panel
    /// (no method required). Each descriptor's <see cref="ScenarioDescriptor.Invoke"/>
    /// lambda body reads the panel's user text from the live fixture context at run time.
    ///
    /// Choose between (a) adding a new panel to JsonOps.gh and bumping
    /// <see cref="ScenarioCount"/>, or (b) writing a scenario method
    /// in a separate suite class — either works.
    /// </summary>
    public class JsonOpsScenarios : DefinitionEditorScenarioSuite
    {
        public override string SuiteName => "JsonOps";
        public override string Fixture   => "JsonOps";

        /// <summary>
        /// Number of <c>Scenario&lt;N&gt;:</c> panels expected in the fixture. The
        /// range is enumerated explicitly (instead of "any panel whose name matches")
        /// so a missing or misnamed panel makes its scenario fail loudly instead of
        /// being skipped. Add/remove ScenarioN panels in JsonOps.gh, then bump
        /// this number.
        /// </summary>
        private const int ScenarioCount = 29;

        /// <summary>
        /// Marker that, anywhere inside a panel's nickname (case-insensitive), flags the
        /// scenario as expected to fail (we test the validation path too).
        /// </summary>
        private const string FailMarker = "[fail]";

        /// <summary>
        /// Scenario numbers run from 1 to ScenarioCount inclusive, so with 29 the names go from
        /// Scenario1 to Scenario29.
        /// </summary>
        public override List<ScenarioDescriptor> DiscoverScenarios()
        {
            return Enumerable.Range(1, ScenarioCount)
                .Select(MakeDescriptor)
                .ToList();
        }

        private ScenarioDescriptor MakeDescriptor(int n)
        {
            // The descriptor is declared before it is assigned so the Invoke lambda can capture
            // it. The lambda reads descriptor.Attribute when it runs, and by then the variable
            // already holds the built descriptor.
            ScenarioDescriptor descriptor = null;
            descriptor = new ScenarioDescriptor
            {
                Name      = $"Scenario{n}",
                Attribute = new ScenarioAttribute(),
                Invoke    = ctx => LoadFromPanel(ctx, n, descriptor.Attribute)
            };
            return descriptor;
        }

        /// <summary>
        /// Locate the panel named <c>Scenario&lt;N&gt;:</c> in the fixture, deserialise
        /// its user text as a <see cref="DefinitionEditRequest"/>, and (if the panel's
        /// nickname contains <see cref="FailMarker"/>) flip the descriptor's
        /// <c>ExpectFailure</c> on the Attribute the runner uses for pass/fail
        /// reporting.
        /// </summary>
        private static DefinitionEditRequest LoadFromPanel(FixtureContext ctx, int n, ScenarioAttribute attr)
        {
            // The trailing colon is part of the prefix so that "Scenario1:" does not also match
            // panels named "Scenario10" to "Scenario19". If more than one panel starts with the
            // prefix, only the first one found is used.
            string prefix = $"Scenario{n}:";
            GH_Panel panel = ctx.AllFixtureObjects
                .OfType<GH_Panel>()
                .FirstOrDefault(p => (p.NickName ?? string.Empty).StartsWith(prefix, System.StringComparison.Ordinal));
            if (panel == null)
            {
                throw new InvalidOperationException(
                    $"Fixture 'JsonOps.gh' has no panel with nickname starting '{prefix}'. " +
                    $"Either add the panel or lower ScenarioCount in JsonOpsScenarios.cs.");
            }

            string probe = panel.NickName ?? string.Empty;
            // ExpectFailure is set only while the scenario runs, after the panel is found. A panel
            // that is missing or has bad text throws before this point.
            attr.ExpectFailure = probe.IndexOf(FailMarker, System.StringComparison.OrdinalIgnoreCase) >= 0;

            // Everything from here on expects the panel's user text to hold the request as JSON.
            string userText = SDK.Mappers.SourceMapper.GetPanelUserText(panel);
            if (string.IsNullOrWhiteSpace(userText))
            {
                throw new InvalidOperationException(
                    $"Panel '{prefix}' in JsonOps.gh has empty UserText — expected a DefinitionEditRequest JSON.");
            }

            // JSON errors are rethrown with the panel's prefix added, so the failing panel can be
            // identified. The literal JSON text "null" gives back a null request and does not
            // throw.
            try
            {
                return JsonConvert.DeserializeObject<DefinitionEditRequest>(userText);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException(
                    $"Panel '{prefix}' in JsonOps.gh: UserText is not a valid DefinitionEditRequest JSON — {ex.Message}");
            }
        }
    }
}
