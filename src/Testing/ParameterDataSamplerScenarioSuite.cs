using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Base class for scenario-driven suites. Subclasses provide <see cref="SuiteName"/> and
    /// <see cref="Fixture"/> and decorate each *test case* method with <see cref="ScenarioAttribute"/>.
    ///
    /// Each scenario method's declared return type is <c>IEnumerable&lt;IGH_DocumentObject&gt;</c>
    /// — returning the set of document objects the sampler should consider.
    ///
    /// The runner calls each scenario method once with a <see cref="FixtureContext"/>, builds a
    /// request from the returned set, samples, and (in Compare mode) diffs.
    /// </summary>
    public abstract class ParameterDataSamplerScenarioSuite
    {
        /// <summary>
        /// Used as the baseline file name prefix and as the report grouping key, so it must be
        /// unique across suites.
        /// </summary>
        public abstract string SuiteName { get; }
        /// <summary>
        /// Given with or without the .gh extension; a null or empty value makes Compare and
        /// Generate skip the suite.
        /// </summary>
        public abstract string Fixture { get; }

        /// <summary>Enumerate every public instance method carrying <see cref="ScenarioAttribute"/>.</summary>
        public List<MethodInfo> DiscoverScenarios()
        {
            // Only public instance methods are found, so a private or static method carrying the
            // attribute is silently ignored. The order is unspecified; the runner sorts by name.
            return GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetCustomAttribute<ScenarioAttribute>() != null)
                .ToList();
        }
    }
}
