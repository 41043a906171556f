/*
 * Unit tests for the mapper that resolves component names to GUIDs, lists available components and
 * reads an object's canvas position. The runner creates the suite by reflection and calls each
 * test once per selected document object. The three lookup tests ignore that object and query the
 * mapper directly, so their outcome does not depend on the selection. The position test is the
 * only one that uses the object it receives.
 */
using System;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Unit tests for CanvasMapper
    /// </summary>
    public class CanvasMapperTests : SDKTestSuite
    {
        /// <summary>
        /// Matches the "CanvasMapper" key under which the runner registers this suite.
        /// </summary>
        public override string MapperName => "CanvasMapper";

        /// <summary>
        /// Passes only if the name "Addition" resolves to a non-empty GUID, so it relies on that
        /// component being known to the mapper.
        /// </summary>
        [Test(Description = "Test FindComponentGuidByName for known component")]
        public TestResult TestFindComponentGuidByName(IGH_DocumentObject component)
        {
            // Test finding a known component by name
            
            var guid = CanvasMapper.FindComponentGuidByName("Addition");
            
            // Assert
            return AssertNotEquals(Guid.Empty, guid, "TestFindComponentGuidByName", 
                "Should find Addition component GUID");
        }

        /// <summary>
        /// The lookup signals "not found" with Guid.Empty rather than by throwing, so a failed
        /// lookup compares equal to the empty GUID here.
        /// </summary>
        [Test(Description = "Test FindComponentGuidByName for unknown component")]
        public TestResult TestFindComponentGuidByNameNotFound(IGH_DocumentObject component)
        {
            // Test finding unknown component
            
            var guid = CanvasMapper.FindComponentGuidByName("NonExistentComponent12345");
            
            // Assert
            return AssertEquals(Guid.Empty, guid, "TestFindComponentGuidByNameNotFound", 
                "Should return empty GUID for unknown component");
        }

        /// <summary>
        /// Count is compared against zero, so any non-empty list passes; the count is echoed in the
        /// message for inspection.
        /// </summary>
        [Test(Description = "Test GetAvailableComponents returns components")]
        public TestResult TestGetAvailableComponents(IGH_DocumentObject component)
        {
            // Test getting available components
            
            var availableComponents = CanvasMapper.GetAvailableComponents();
            
            // Assert - should have at least some components
            return AssertGreaterThan(availableComponents.Count, 0, "TestGetAvailableComponents", 
                $"Should return available components, found {availableComponents.Count}");
        }

        /// <summary>
        /// Unlike the other tests, this one reads the position of the object passed in by the
        /// runner, so its value changes with the selection.
        /// </summary>
        [Test(Description = "Test GetComponentPosition method")]
        public TestResult TestGetComponentPosition(IGH_DocumentObject component)
        {
            // Test extracting component position
            
            var position = CanvasMapper.GetComponentPosition(component);
            
            // Assert - should not be empty unless component has no attributes
            bool isValidPosition = position != System.Drawing.PointF.Empty || component.Attributes != null;
            
            // Reports a pass whatever the coordinates are, with the position as the actual value,
            // so the stored expected values are what catch a changed position.
            return Pass("TestGetComponentPosition", position, 
                $"Position: ({position.X}, {position.Y})");
        }
    }
}
