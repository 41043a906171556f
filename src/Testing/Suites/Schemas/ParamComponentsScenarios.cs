using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Testing.Suites.Schemas
{
    // Covers the 'from' field on standalone parameter components that have
    // sources wired in.
    public class ParamComponentsScenarios : SchemasScenarioSuite
    {
        public override string SuiteName => "ParamComponents";
        /// <summary>
        /// The fixture name selects which fixture content is loaded for this suite.
        /// </summary>
        public override string Fixture => "ParamComponents";

        [Scenario(Description = "Schema records 'from' on standalone parameter components that receive wires")]
        public IEnumerable<IGH_DocumentObject> TestSchema(FixtureContext ctx) => ctx.AllFixtureObjects;
    }
}
