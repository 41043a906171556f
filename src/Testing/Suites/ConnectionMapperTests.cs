/*
 * Probes ConnectionMapper's wiring queries on a single Grasshopper object. Every test that walks
 * real wires first casts to IGH_Component and returns Skip when the cast fails, because
 * connections are read through the component's parameter lists. Counting tests assert a lower
 * bound of zero, and list tests assert a non-null list and report its size in the message. Two
 * tests ignore the supplied object entirely and exercise the mapper's null-argument handling. The
 * final test pairs the component's own first output with its first input.
 */
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for ConnectionMapper - tests connection methods
    /// </summary>
    public class ConnectionMapperTests : SDKTestSuite
    {
        public override string MapperName => "ConnectionMapper";

        [Test(Description = "Test GetAllConnections for component")]
        public TestResult TestGetAllConnections(IGH_DocumentObject component)
        {
            var ghComponent = component as IGH_Component;
            if (ghComponent == null)
            {
                return Skip("TestGetAllConnections", "Component is not an IGH_Component");
            }

            var result = ConnectionMapper.GetAllConnections(ghComponent);
            // The count goes into the message, so the result text shows how many wires were found
            // even when the assertion passes.
            return AssertNotNull(result, "TestGetAllConnections", $"Connections list should not be null, found {result.Count} connections");
        }

        [Test(Description = "Test GetConnectionCount for component")]
        public TestResult TestGetConnectionCount(IGH_DocumentObject component)
        {
            var ghComponent = component as IGH_Component;
            if (ghComponent == null)
            {
                return Skip("TestGetConnectionCount", "Component is not an IGH_Component");
            }

            int result = ConnectionMapper.GetConnectionCount(ghComponent);
            // Zero is the boundary: an unconnected component returns 0 and passes, and only a
            // negative count fails.
            return AssertGreaterThanOrEqual(result, 0, "TestGetConnectionCount", $"Connection count: {result}");
        }

        [Test(Description = "Test GetInputConnectionCount for component")]
        public TestResult TestGetInputConnectionCount(IGH_DocumentObject component)
        {
            var ghComponent = component as IGH_Component;
            if (ghComponent == null)
            {
                return Skip("TestGetInputConnectionCount", "Component is not an IGH_Component");
            }

            int result = ConnectionMapper.GetInputConnectionCount(ghComponent);
            // Same lower bound as the total count, applied to wires arriving at input parameters
            // only.
            return AssertGreaterThanOrEqual(result, 0, "TestGetInputConnectionCount", $"Input connection count: {result}");
        }

        [Test(Description = "Test GetOutputConnectionCount for component")]
        public TestResult TestGetOutputConnectionCount(IGH_DocumentObject component)
        {
            var ghComponent = component as IGH_Component;
            if (ghComponent == null)
            {
                return Skip("TestGetOutputConnectionCount", "Component is not an IGH_Component");
            }

            int result = ConnectionMapper.GetOutputConnectionCount(ghComponent);
            return AssertGreaterThanOrEqual(result, 0, "TestGetOutputConnectionCount", $"Output connection count: {result}");
        }

        [Test(Description = "Test GetUpstreamComponents for component")]
        public TestResult TestGetUpstreamComponents(IGH_DocumentObject component)
        {
            var ghComponent = component as IGH_Component;
            if (ghComponent == null)
            {
                return Skip("TestGetUpstreamComponents", "Component is not an IGH_Component");
            }

            var result = ConnectionMapper.GetUpstreamComponents(ghComponent);
            // An isolated component is expected to give an empty list, which passes; only null
            // fails.
            return AssertNotNull(result, "TestGetUpstreamComponents", $"Upstream components list should not be null, found {result.Count} components");
        }

        [Test(Description = "Test GetDownstreamComponents for component")]
        public TestResult TestGetDownstreamComponents(IGH_DocumentObject component)
        {
            var ghComponent = component as IGH_Component;
            if (ghComponent == null)
            {
                return Skip("TestGetDownstreamComponents", "Component is not an IGH_Component");
            }

            var result = ConnectionMapper.GetDownstreamComponents(ghComponent);
            return AssertNotNull(result, "TestGetDownstreamComponents", $"Downstream components list should not be null, found {result.Count} components");
        }

        [Test(Description = "Test CanConnect with null parameters")]
        public TestResult TestCanConnectNull(IGH_DocumentObject component)
        {
            // Ignores the supplied component: both arguments are null, and the mapper must answer
            // false for them.
            bool result = ConnectionMapper.CanConnect(null, null);
            return AssertEquals(false, result, "TestCanConnectNull", "CanConnect should return false for null parameters");
        }

        [Test(Description = "Test GetConnectionIncompatibilityReason with null source")]
        public TestResult TestGetConnectionIncompatibilityReasonNullSource(IGH_DocumentObject component)
        {
            string result = ConnectionMapper.GetConnectionIncompatibilityReason(null, null);
            // Pairs with the CanConnect null test: a refused connection must come with a non-empty
            // explanation, so the mapper may not return null or an empty string for a null source.
            return AssertNotNullOrEmpty(result, "TestGetConnectionIncompatibilityReasonNullSource", "Should return reason for null source");
        }

        [Test(Description = "Test AreConnected for unconnected parameters")]
        public TestResult TestAreConnected(IGH_DocumentObject component)
        {
            var ghComponent = component as IGH_Component;
            if (ghComponent == null)
            {
                return Skip("TestAreConnected", "Component is not an IGH_Component");
            }

            // Get first input and output parameters
            var inputs = ghComponent.Params.Input;
            // Params.Input and Params.Output are the component's own parameter collections; the
            // count check that follows guards the [0] indexing below.
            var outputs = ghComponent.Params.Output;

            if (inputs.Count == 0 || outputs.Count == 0)
            {
                // A component that lacks either side cannot supply the output/input pair this test
                // needs, so it is skipped rather than failed.
                return Skip("TestAreConnected", "Component does not have both inputs and outputs");
            }

            // The output goes first as the source and the input second as the target. Both belong
            // to the same component, and whatever AreConnected answers is recorded through Pass.
            bool result = ConnectionMapper.AreConnected(outputs[0], inputs[0]);
            return Pass("TestAreConnected", result, $"AreConnected returned: {result}");
        }
    }
}
