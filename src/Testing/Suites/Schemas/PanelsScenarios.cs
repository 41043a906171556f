using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Testing.Suites.Schemas
{
    // Pins the panel field on the schema for source, intermediate, sink and
    // isolated panels, all exercised in one fixture.
    public class PanelsScenarios : SchemasScenarioSuite
    {
        public override string SuiteName => "Panels";
        /// <summary>
        /// The fixture name selects which fixture content is loaded for this suite.
        /// </summary>
        public override string Fixture => "Panels";

        [Scenario(Description = "Schema renders panel content for source, intermediate, sink and isolated panels")]
        public IEnumerable<IGH_DocumentObject> TestSchema(FixtureContext ctx) => ctx.AllFixtureObjects;
    }
}
