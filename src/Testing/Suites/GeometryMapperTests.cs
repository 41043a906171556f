/*
 * Runs quick checks on GeometryMapper readers for one document object. Three tests pass whenever
 * the call returns, and each records its value as text. Only the top-level lookup asserts
 * anything, and it runs only for parameters.
 */
using System.Drawing;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for GeometryMapper.
    /// </summary>
    public class GeometryMapperTests : SDKTestSuite
    {
        /// <summary>
        /// The name under which this suite reports.
        /// </summary>
        public override string MapperName => "GeometryMapper";
        
        // ========== Position Methods ==========
        
        [Test(Description = "Test GetPivot method")]
        public TestResult TestGetPivot(IGH_DocumentObject component)
        {
            // Passes whenever the call returns without an exception, whatever pivot it reads.
            PointF pivot = GeometryMapper.GetPivot(component);
            return Pass("TestGetPivot", $"({pivot.X}, {pivot.Y})", $"Pivot: ({pivot.X}, {pivot.Y})");
        }
        
        [Test(Description = "Test GetBounds method")]
        public TestResult TestGetBounds(IGH_DocumentObject component)
        {
            RectangleF bounds = GeometryMapper.GetBounds(component);
            return Pass("TestGetBounds", $"({bounds.X}, {bounds.Y}, {bounds.Width}, {bounds.Height})", 
                $"Bounds: ({bounds.X}, {bounds.Y}, {bounds.Width}, {bounds.Height})");
        }
        
        // ========== Selection Methods ==========
        
        [Test(Description = "Test IsSelected method")]
        public TestResult TestIsSelected(IGH_DocumentObject component)
        {
            // The selection state is recorded and not checked; both true and false pass.
            bool isSelected = GeometryMapper.IsSelected(component);
            return Pass("TestIsSelected", isSelected, $"IsSelected returned: {isSelected}");
        }
        
        // ========== Hierarchy Methods ==========
        
        [Test(Description = "Test GetTopLevelObject method")]
        public TestResult TestGetTopLevelObject(IGH_DocumentObject component)
        {
            // GetTopLevelObject works on IGH_Param, not IGH_DocumentObject
            if (component is IGH_Param param)
            {
                // GetTopLevelObject takes an IGH_Param, so only parameter objects reach this call.
                IGH_DocumentObject topLevel = GeometryMapper.GetTopLevelObject(param);
                return AssertNotNull(topLevel, "TestGetTopLevelObject", "Top level object should not be null");
            }
            // Every other object type, components included, is skipped rather than failed.
            return Skip("TestGetTopLevelObject", "Component is not a parameter");
        }
    }
}
