using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Base class for database-component scenario suites.
    ///
    /// Unlike UnitTestScenarioSuite (which builds a graph and inspects it), a
    /// scenario here is given the full graph of a .gh fixture and selects a subset
    /// of components; the runner then runs the ComponentDatabaseBuilder pipeline
    /// over the selection and compares the {componentGuid: info} dictionary
    /// against a JSON baseline on disk.
    ///
    /// Selection happens on the live Grasshopper instance via the
    /// <see cref="FixtureContext"/> helpers.
    /// </summary>
    public abstract class ComponentsDatabaseScenarioSuite
    {
        /// <summary>Suite identifier (e.g. "Components") — used for filtering and baseline filenames.</summary>
        public abstract string SuiteName { get; }

        /// <summary>Fixture file name without extension (e.g. "components").</summary>
        public abstract string Fixture { get; }

        /// <summary>
        /// Discover all scenarios on this type — public instance methods
        /// decorated with <see cref="ScenarioAttribute"/>.
        /// </summary>
        public List<MethodInfo> DiscoverScenarios()
        {
            // Only public instance methods are found, including inherited ones; private or static
            // [Scenario] methods are silently ignored. Reflection gives no guaranteed order, so
            // the runner sorts by name.
            return GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetCustomAttribute<ScenarioAttribute>() != null)
                .ToList();
        }
    }
}
