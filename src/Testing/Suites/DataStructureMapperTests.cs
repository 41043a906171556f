/*
 * Reads the volatile data tree of one parameter and feeds it to DataStructureMapper's counting and
 * description calls. Each test branches the same way: a standalone parameter is used directly, a
 * component contributes its first output parameter, and any other object is reported without a
 * tree being examined. Every branch ends in Pass, so the tests record what the mapper computed
 * rather than comparing it with an expected value.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for DataStructureMapper - tests data structure methods
    /// </summary>
    public class DataStructureMapperTests : SDKTestSuite
    {
        public override string MapperName => "DataStructureMapper";

        [Test(Description = "Test GetPathCount method")]
        public TestResult TestGetPathCount(IGH_DocumentObject component)
        {
            // Can test with parameters or components with output
            if (component is IGH_Param param)
            {
                var tree = ParameterMapper.GetVolatileData(param);
                int pathCount = DataStructureMapper.GetPathCount(tree);
                // IGH_Param is checked before IGH_Component, so an object that implements both is
                // treated as a parameter.
                return Pass("TestGetPathCount", pathCount, $"Path count: {pathCount}");
            }
            else if (component is IGH_Component ghComponent)
            {
                var outputs = ComponentMapper.GetOutputParameters(ghComponent);
                if (outputs != null && outputs.Count > 0)
                {
                    var tree = ParameterMapper.GetVolatileData(outputs[0]);
                    // Only outputs[0] is sampled; for a component with three outputs, the trees of
                    // the other two are never counted.
                    int pathCount = DataStructureMapper.GetPathCount(tree);
                    return Pass("TestGetPathCount", pathCount, $"Path count: {pathCount}");
                }
                // -1 marks that no tree was read, which distinguishes this case from a real tree
                // that holds zero paths.
                return Pass("TestGetPathCount", -1, "No output parameters available");
            }
            return Pass("TestGetPathCount", -1, "Component type not suitable");
        }

        [Test(Description = "Test GetDataCount method")]
        public TestResult TestGetDataCount(IGH_DocumentObject component)
        {
            // Can test with parameters or components with output
            if (component is IGH_Param param)
            {
                var tree = ParameterMapper.GetVolatileData(param);
                // Uses the same branching as TestGetPathCount, so for a given object both tests
                // describe the same tree.
                int dataCount = DataStructureMapper.GetDataCount(tree);
                return Pass("TestGetDataCount", dataCount, $"Data count: {dataCount}");
            }
            else if (component is IGH_Component ghComponent)
            {
                var outputs = ComponentMapper.GetOutputParameters(ghComponent);
                if (outputs != null && outputs.Count > 0)
                {
                    var tree = ParameterMapper.GetVolatileData(outputs[0]);
                    int dataCount = DataStructureMapper.GetDataCount(tree);
                    return Pass("TestGetDataCount", dataCount, $"Data count: {dataCount}");
                }
                return Pass("TestGetDataCount", -1, "No output parameters available");
            }
            return Pass("TestGetDataCount", -1, "Component type not suitable");
        }

        [Test(Description = "Test GetTopologyDescription method")]
        public TestResult TestGetTopologyDescription(IGH_DocumentObject component)
        {
            // Can test with parameters or components with output
            if (component is IGH_Param param)
            {
                var tree = ParameterMapper.GetVolatileData(param);
                string topology = DataStructureMapper.GetTopologyDescription(tree);
                // A null description becomes the literal text "null", so both the value and the
                // message stay printable.
                return Pass("TestGetTopologyDescription", topology ?? "null", $"Topology: {topology ?? "null"}");
            }
            else if (component is IGH_Component ghComponent)
            {
                var outputs = ComponentMapper.GetOutputParameters(ghComponent);
                if (outputs != null && outputs.Count > 0)
                {
                    var tree = ParameterMapper.GetVolatileData(outputs[0]);
                    string topology = DataStructureMapper.GetTopologyDescription(tree);
                    return Pass("TestGetTopologyDescription", topology ?? "null", $"Topology: {topology ?? "null"}");
                }
                // Uses "N/A" instead of -1 because this result is text; it marks that no tree was
                // examined.
                return Pass("TestGetTopologyDescription", "N/A", "No output parameters available");
            }
            return Pass("TestGetTopologyDescription", "N/A", "Component type not suitable");
        }

    }
}
