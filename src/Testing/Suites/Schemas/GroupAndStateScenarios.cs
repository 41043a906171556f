/*
 * Returns ctx.AllFixtureObjects for the GroupAndState fixture unfiltered, so grouped and ungrouped
 * objects alike, with their flags, reach the schema in one scenario.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Testing.Suites.Schemas
{
    // Covers group membership and the Preview/Enabled flags on the schema.
    public class GroupAndStateScenarios : SchemasScenarioSuite
    {
        public override string SuiteName => "GroupAndState";
        public override string Fixture => "GroupAndState";

        [Scenario(Description = "Schema reports group membership and Preview/Enabled flags for the whole fixture")]
        public IEnumerable<IGH_DocumentObject> TestSchema(FixtureContext ctx) => ctx.AllFixtureObjects;
    }
}
