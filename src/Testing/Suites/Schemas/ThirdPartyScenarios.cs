/*
 * Passes every object of the ThirdParty fixture, unfiltered, to the schema pipeline in one
 * scenario, so plugin components are captured along with any other objects present.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Testing.Suites.Schemas
{
    // Covers 3rd-party plugin components on the schema.
    public class ThirdPartyScenarios : SchemasScenarioSuite
    {
        public override string SuiteName => "ThirdParty";
        public override string Fixture => "ThirdParty";

        [Scenario(Description = "Schema includes 3rd-party plugin components with their category tag")]
        public IEnumerable<IGH_DocumentObject> TestSchema(FixtureContext ctx) => ctx.AllFixtureObjects;
    }
}
