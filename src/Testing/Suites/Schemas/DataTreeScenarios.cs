using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Testing.Suites.Schemas
{
    // Covers data-tree-related component state on the schema for the whole fixture.
    public class DataTreeScenarios : SchemasScenarioSuite
    {
        public override string SuiteName => "DataTree";
        /// <summary>
        /// The fixture name selects which fixture content is loaded for this suite.
        /// </summary>
        public override string Fixture => "DataTree";

        [Scenario(Description = "Schema captures data-tree-related component state for the whole fixture")]
        public IEnumerable<IGH_DocumentObject> TestSchema(FixtureContext ctx) => ctx.AllFixtureObjects;
    }
}
