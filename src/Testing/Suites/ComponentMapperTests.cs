/*
 * Exercises the static ComponentMapper API against one live Grasshopper document object, with one
 * test method per mapper call. Each test receives the same object, makes a single call and turns
 * the outcome into a TestResult through the base suite's helpers. It uses Assert* calls where
 * there is a definite expectation (true, a non-empty GUID, a non-null string or list), and Pass
 * with the raw value where any answer is acceptable, such as selection or lock state. The tests
 * share no state, so they can run in any order. The two parameter-list tests need an IGH_Component
 * and return Skip for anything else.
 */
using System;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for ComponentMapper - tests all component methods
    /// </summary>
    public class ComponentMapperTests : SDKTestSuite
    {
        /// <summary>
        /// Identifies the mapper under test by name; it matches the ComponentMapper class these
        /// tests call.
        /// </summary>
        public override string MapperName => "ComponentMapper";

        [Test(Description = "Test IsComponent method")]
        public TestResult TestIsComponent(IGH_DocumentObject component)
        {
            bool result = ComponentMapper.IsComponent(component);
            // Expects true unconditionally, so this test passes only when the supplied object is a
            // component; a standalone parameter would fail here while the other tests still run.
            return AssertEquals(true, result, "TestIsComponent", "Should be identified as a component");
        }

        [Test(Description = "Test IsParameter method")]
        public TestResult TestIsParameter(IGH_DocumentObject component)
        {
            bool result = ComponentMapper.IsParameter(component);
            // IsParameter can legitimately return either value, so the result is reported through
            // Pass rather than compared with an expectation.
            return Pass("TestIsParameter", result, $"IsParameter returned: {result}");
        }

        [Test(Description = "Test GetComponentGuid method")]
        public TestResult TestGetComponentGuid(IGH_DocumentObject component)
        {
            Guid result = ComponentMapper.GetComponentGuid(component);
            // Only Guid.Empty is rejected; any other GUID is accepted.
            return AssertNotEquals(Guid.Empty, result, "TestGetComponentGuid", "Component GUID should not be empty");
        }

        [Test(Description = "Test GetInstanceGuid method")]
        public TestResult TestGetInstanceGuid(IGH_DocumentObject component)
        {
            Guid result = ComponentMapper.GetInstanceGuid(component);
            // Same check as the component GUID test, but for the per-instance identifier;
            // DocumentMapperTests relies on this value to look the object up again in its
            // document.
            return AssertNotEquals(Guid.Empty, result, "TestGetInstanceGuid", "Instance GUID should not be empty");
        }

        [Test(Description = "Test GetName method")]
        public TestResult TestGetName(IGH_DocumentObject component)
        {
            string result = ComponentMapper.GetName(component);
            // The name must have content, which is stricter than the nickname, description,
            // category and subcategory checks below; those reject only null and accept an empty
            // string.
            return AssertNotNullOrEmpty(result, "TestGetName", "Component name should not be null or empty");
        }

        [Test(Description = "Test GetNickName method")]
        public TestResult TestGetNickName(IGH_DocumentObject component)
        {
            string result = ComponentMapper.GetNickName(component);
            return AssertNotNull(result, "TestGetNickName", "Component nickname should not be null");
        }

        [Test(Description = "Test GetDescription method")]
        public TestResult TestGetDescription(IGH_DocumentObject component)
        {
            string result = ComponentMapper.GetDescription(component);
            return AssertNotNull(result, "TestGetDescription", "Component description should not be null");
        }

        [Test(Description = "Test GetCategory method")]
        public TestResult TestGetCategory(IGH_DocumentObject component)
        {
            string result = ComponentMapper.GetCategory(component);
            return AssertNotNull(result, "TestGetCategory", "Component category should not be null");
        }

        [Test(Description = "Test GetSubCategory method")]
        public TestResult TestGetSubCategory(IGH_DocumentObject component)
        {
            string result = ComponentMapper.GetSubCategory(component);
            return AssertNotNull(result, "TestGetSubCategory", "Component subcategory should not be null");
        }

        [Test(Description = "Test IsObsolete method")]
        public TestResult TestIsObsolete(IGH_DocumentObject component)
        {
            bool result = ComponentMapper.IsObsolete(component);
            // The obsolete, selected, error, warning, locked, enabled, preview and hidden flag
            // tests all follow this pattern: whatever the mapper returns is recorded in the result
            // and message rather than judged.
            return Pass("TestIsObsolete", result, $"IsObsolete returned: {result}");
        }

        [Test(Description = "Test IsSelected method")]
        public TestResult TestIsSelected(IGH_DocumentObject component)
        {
            bool result = ComponentMapper.IsSelected(component);
            return Pass("TestIsSelected", result, $"IsSelected returned: {result}");
        }

        [Test(Description = "Test GetInputParameters method")]
        public TestResult TestGetInputParameters(IGH_DocumentObject component)
        {
            // Input and output lists are read from IGH_Component, so other document objects, such
            // as standalone parameters, are skipped instead of failed.
            var ghComponent = component as IGH_Component;
            if (ghComponent == null)
            {
                return Skip("TestGetInputParameters", "Component is not an IGH_Component");
            }

            var result = ComponentMapper.GetInputParameters(ghComponent);
            // An empty list still passes and only a null return fails, so a component with no
            // inputs is valid here.
            return AssertNotNull(result, "TestGetInputParameters", "Input parameters list should not be null");
        }

        [Test(Description = "Test GetOutputParameters method")]
        public TestResult TestGetOutputParameters(IGH_DocumentObject component)
        {
            var ghComponent = component as IGH_Component;
            if (ghComponent == null)
            {
                return Skip("TestGetOutputParameters", "Component is not an IGH_Component");
            }

            var result = ComponentMapper.GetOutputParameters(ghComponent);
            // Mirrors the input test; the output list is also what DataStructureMapperTests
            // samples for its tree data.
            return AssertNotNull(result, "TestGetOutputParameters", "Output parameters list should not be null");
        }

        [Test(Description = "Test HasErrors method")]
        public TestResult TestHasErrors(IGH_DocumentObject component)
        {
            bool result = ComponentMapper.HasErrors(component);
            return Pass("TestHasErrors", result, $"HasErrors returned: {result}");
        }

        [Test(Description = "Test HasWarnings method")]
        public TestResult TestHasWarnings(IGH_DocumentObject component)
        {
            bool result = ComponentMapper.HasWarnings(component);
            return Pass("TestHasWarnings", result, $"HasWarnings returned: {result}");
        }

        [Test(Description = "Test GetErrorMessages method")]
        public TestResult TestGetErrorMessages(IGH_DocumentObject component)
        {
            var result = ComponentMapper.GetErrorMessages(component);
            // The list must exist even when the object has no errors, so an empty list is the
            // expected outcome for a clean component.
            return AssertNotNull(result, "TestGetErrorMessages", "Error messages list should not be null");
        }

        [Test(Description = "Test GetWarningMessages method")]
        public TestResult TestGetWarningMessages(IGH_DocumentObject component)
        {
            var result = ComponentMapper.GetWarningMessages(component);
            return AssertNotNull(result, "TestGetWarningMessages", "Warning messages list should not be null");
        }

        [Test(Description = "Test IsLocked method")]
        public TestResult TestIsLocked(IGH_DocumentObject component)
        {
            bool result = ComponentMapper.IsLocked(component);
            return Pass("TestIsLocked", result, $"IsLocked returned: {result}");
        }

        [Test(Description = "Test IsEnabled method")]
        public TestResult TestIsEnabled(IGH_DocumentObject component)
        {
            bool result = ComponentMapper.IsEnabled(component);
            // Reported as-is; a disabled object still produces a Pass result carrying false.
            return Pass("TestIsEnabled", result, $"IsEnabled returned: {result}");
        }

        [Test(Description = "Test IsPreviewEnabled method")]
        public TestResult TestIsPreviewEnabled(IGH_DocumentObject component)
        {
            bool result = ComponentMapper.IsPreviewEnabled(component);
            return Pass("TestIsPreviewEnabled", result, $"IsPreviewEnabled returned: {result}");
        }

        [Test(Description = "Test IsHidden method")]
        public TestResult TestIsHidden(IGH_DocumentObject component)
        {
            bool result = ComponentMapper.IsHidden(component);
            return Pass("TestIsHidden", result, $"IsHidden returned: {result}");
        }
    }
}
