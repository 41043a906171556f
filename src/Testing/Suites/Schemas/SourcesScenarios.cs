/*
 * Passes every object of the Sources fixture, unfiltered, to the schema pipeline in a single
 * scenario, so each source component on that canvas is included.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Testing.Suites.Schemas
{
    // Covers the source-component fields on the schema.
    public class SourcesScenarios : SchemasScenarioSuite
    {
        public override string SuiteName => "Sources";
        public override string Fixture => "Sources";

        [Scenario(Description = "Schema captures values of every source component (sliders, gradient, swatch, expression, …)")]
        public IEnumerable<IGH_DocumentObject> TestSchema(FixtureContext ctx) => ctx.AllFixtureObjects;
    }
}
