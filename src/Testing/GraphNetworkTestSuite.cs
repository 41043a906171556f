using System;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.Testing.Comparison;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Base class for graph network test suites.
    /// Provides graph network comparison using GraphNormalizer and JsonDiff.
    /// </summary>
    public abstract class GraphNetworkTestSuite
    {
        /// <summary>
        /// Name of the test suite (e.g., "GraphNetwork.Basic", "GraphNetwork.Hierarchical")
        /// </summary>
        public abstract string SuiteName { get; }

        /// <summary>
        /// Normalize a graph network for comparison (remove position-dependent data)
        /// </summary>
        protected DefinitionGraphNetwork NormalizeGraphNetwork(DefinitionGraphNetwork network)
        {
            // Same normalizer as CompareGraphNetworks, so a subclass sees exactly the form being
            // compared.
            return GraphNormalizer.Normalize(network);
        }

        /// <summary>
        /// Compare two graph networks and return detailed diff
        /// </summary>
        protected TestResult CompareGraphNetworks(DefinitionGraphNetwork expected, DefinitionGraphNetwork actual, string testName)
        {
            try
            {
                // Two null networks count as a pass. Only one null is a failure, with the expected
                // and actual text showing which side it was.
                if (expected == null && actual == null)
                {
                    return TestResult.Pass(testName, SuiteName, "Both graph networks are null");
                }

                if (expected == null)
                {
                    return TestResult.Fail(testName, SuiteName, "Expected graph network is null but actual is not", "null", "not null");
                }

                if (actual == null)
                {
                    return TestResult.Fail(testName, SuiteName, "Actual graph network is null but expected is not", "not null", "null");
                }

                // Normalize both graphs (remove position-dependent properties)
                var normalizedExpected = GraphNormalizer.Normalize(expected);
                // Both sides must go through the same normalization, or position-dependent data
                // alone would produce a mismatch.
                var normalizedActual = GraphNormalizer.Normalize(actual);

                // Serialize to JSON for comparison
                var expectedJson = GraphNormalizer.SerializeIndented(normalizedExpected);
                var actualJson = GraphNormalizer.SerializeIndented(normalizedActual);

                // An exact string comparison of the indented output. Any difference in property
                // order or formatting from the serializer counts as a mismatch, so normalization
                // must be deterministic.
                if (expectedJson == actualJson)
                {
                    return TestResult.Pass(testName, SuiteName, 
                        $"Graph networks match");
                }

                // Generate JSON diff
                var diff = JsonDiff.Generate(expectedJson, actualJson, 20);

                var message = $"Graph networks do not match:\n{diff}";
                return TestResult.Fail(testName, SuiteName, message, 
                    "Graph networks to match", "Differences found");
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("GraphNetworkTestSuite", ex, "Error comparing graph networks");
                // Any exception, including from normalization or serialization, is reported as an
                // error result, not a failure.
                return TestResult.Error(testName, SuiteName, ex);
            }
        }

        /// <summary>
        /// Generate a summary of graph network for logging/debugging
        /// </summary>
        protected string GenerateGraphNetworkSummary(DefinitionGraphNetwork network)
        {
            if (network == null)
            {
                return "null";
            }

            // Assumes Nodes, Edges and SuperNodes are all non-null. A null collection throws here.
            return $"Nodes: {network.Nodes.Count}, " +
                   $"Edges: {network.Edges.Count}, " +
                   $"SuperNodes: {network.SuperNodes.Count}";
        }

        /// <summary>
        /// Helper method to create a passing test result
        /// </summary>
        protected TestResult Pass(string testName, string message = null)
        {
            return TestResult.Pass(testName, SuiteName, message);
        }

        /// <summary>
        /// Helper method to create a failing test result
        /// </summary>
        protected TestResult Fail(string testName, string message)
        {
            // Carries no expected or actual text, only the message.
            return TestResult.Fail(testName, SuiteName, message, null, null);
        }

        /// <summary>
        /// Helper method to create an error test result
        /// </summary>
        protected TestResult Error(string testName, Exception ex)
        {
            return TestResult.Error(testName, SuiteName, ex);
        }
    }
}
