// SchemasScenarioSuite.cs
// Abstract base class for "schemas" tests. Every report identifier
// points at the GraphNetwork.Schema namespace pipeline.
//
// Each named suite (GroupAndState, Panels, Sources, Scripts, …) lives
// in its own class under InlineChat.Testing.Suites.Schemas and inherits
// from this base. Within a suite, scenario methods are decorated with
// [Scenario] and return the list of GH document objects the scenario
// considers "the active selection" — the runner builds the graph from
// only those objects before extracting the schema, which lets the same
// fixture .gh feed many structurally different scenarios.

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Base class for every Schemas test suite. Discovers scenario methods
    /// via <see cref="ScenarioAttribute"/> and exposes the suite's Fixture
    /// name for the runner to load before running the scenarios.
    /// </summary>
    public abstract class SchemasScenarioSuite
    {
        /// <summary>
        /// The suite's identity — used in report lines and as the stem under
        /// which all of the suite's baseline schema JSON is stored
        /// (Tests/Schemas/ExpectedValues/{SuiteName}_schema.json).
        /// </summary>
        public abstract string SuiteName { get; }

        /// <summary>
        /// The .gh fixture this suite depends on. The runner loads this
        /// fixture into the live GH document before invoking any
        /// scenario method. The runner appends <c>.gh</c> if the
        /// returned value lacks the extension.
        /// </summary>
        public abstract string Fixture { get; }

        /// <summary>
        /// Returns every public method on the suite that carries
        /// <see cref="ScenarioAttribute"/>. The runner invokes these in
        /// alphabetical order.
        /// </summary>
        public List<MethodInfo> DiscoverScenarios() =>
            GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                     .Where(m => m.GetCustomAttribute<ScenarioAttribute>() != null)
                     .ToList();
    }
}
