/*
 * Builds a graph network from a live Grasshopper document with the minimal build configuration and
 * compares it with an expected network supplied by the caller. Any exception is logged and turned
 * into an error result.
 */
using System;
using Grasshopper.Kernel;
using InlineChat.Logging;
using GH_Plugin.InlineChat.GraphNetwork.Core;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Unit tests for GraphNetwork functionality
    /// </summary>
    public class GraphNetworkTests : GraphNetworkTestSuite
    {
        public override string SuiteName => "GraphNetwork";

        #region GraphNetwork Structure Tests

        [Test(Description = "Test complete graph network structure")]
        public TestResult TestGraphNetworkStructure(GH_Document document, DefinitionGraphNetwork expectedNetwork)
        {
            try
            {
                // The actual network is always built with GraphNetworkBuildConfig.Minimal, so the
                // expected network is compared against that configuration only.
                var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                var actualNetwork = builder.Build();
                
                return CompareGraphNetworks(expectedNetwork, actualNetwork, nameof(TestGraphNetworkStructure));
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("GraphNetworkTests", ex, "Error testing graph network structure");
                return Error(nameof(TestGraphNetworkStructure), ex);
            }
        }

        #endregion
    }
}
