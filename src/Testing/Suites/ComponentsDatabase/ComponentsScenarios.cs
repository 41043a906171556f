using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Testing.Suites.ComponentsDatabase
{
    /// <summary>
    /// What: Scenarios for the components database harness. The harness dumps the DbInfo
    /// descriptor JSON for each component, rather than a graph or tool result.
    ///
    /// Why: the dump is the expected artifact for this harness.
    /// </summary>
    public class ComponentsScenarios : ComponentsDatabaseScenarioSuite
    {
        public override string SuiteName => "Components";

        // The full fixture is the whole database; these scenarios exist to dump it.
        public override string Fixture => "Components";

        /// <summary>
        /// Returns objects rather than an edit request; the harness dumps DbInfo for each one, so
        /// the expected file lists the whole fixture.
        /// </summary>
        [Scenario(Description = "Dumps the dbinfo JSON for every component on the fixture")]
        public IEnumerable<IGH_DocumentObject> TestDbInfo(FixtureContext ctx) => ctx.AllFixtureObjects;
    }
}
