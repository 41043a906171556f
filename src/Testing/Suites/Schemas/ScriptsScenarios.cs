using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Testing.Suites.Schemas
{
    // Covers the script fields on the schema (script body, language, params).
    public class ScriptsScenarios : SchemasScenarioSuite
    {
        public override string SuiteName => "Scripts";
        /// <summary>
        /// The fixture name selects which fixture content is loaded for this suite.
        /// </summary>
        public override string Fixture => "Scripts";

        [Scenario(Description = "Schema captures script body, language and parameters for every script component in the fixture")]
        public IEnumerable<IGH_DocumentObject> TestSchema(FixtureContext ctx) => ctx.AllFixtureObjects;
    }
}
