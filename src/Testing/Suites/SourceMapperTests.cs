/*
 * Tests SourceMapper's value extraction for source components: number sliders, toggles, value
 * lists, panels and MD sliders. TestSourceComponentDataExtraction classifies the component through
 * ComponentMapper's Is… checks and hands it to one private helper. That helper wraps the
 * SourceMapper calls in try/catch, so an extraction error becomes a Fail instead of an exception.
 * The remaining tests each target one getter, skip any component of the wrong type and pass with
 * the extracted value. Value-list and panel text is held to at most 1003 characters, and panel
 * text ending in "..." is labelled truncated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for SourceMapper functionality
    /// </summary>
    public class SourceMapperTests : SDKTestSuite
    {
        public override string MapperName => "SourceMapper";

        [Test(Description = "Test source component type detection and data extraction")]
        public TestResult TestSourceComponentDataExtraction(IGH_DocumentObject component)
        {
            // A null component fails outright instead of skipping, because none of the type checks
            // below could classify it.
            if (component == null)
            {
                return Fail("TestSourceComponentDataExtraction", "Component is null");
            }

            var componentName = ComponentMapper.GetName(component);
            // The GUID is only used in the skip message for unsupported components.
            var componentGuid = ComponentMapper.GetComponentGuid(component);

            // Test Number Slider
            if (ComponentMapper.IsNumberSlider(component))
            {
                // The checks run in a fixed order and the first match returns, so a component
                // matching several checks is tested only as the earliest type.
                return TestNumberSliderExtraction(component, componentName);
            }

            // Test Boolean Toggle
            if (ComponentMapper.IsBooleanToggle(component))
            {
                return TestBooleanToggleExtraction(component, componentName);
            }

            // Test Value List
            if (ComponentMapper.IsValueList(component))
            {
                return TestValueListExtraction(component, componentName);
            }

            // Test Panel
            if (ComponentMapper.IsPanel(component))
            {
                return TestPanelExtraction(component, componentName);
            }

            // Test MD Slider
            if (ComponentMapper.IsMDSlider(component))
            {
                return TestMDSliderExtraction(component, componentName);
            }

            // Anything that is not one of the five handled types is skipped, not failed.
            return Skip("TestSourceComponentDataExtraction", $"Component '{componentName}' (GUID: {componentGuid}) is not a supported source component");
        }

        private TestResult TestNumberSliderExtraction(IGH_DocumentObject component, string componentName)
        {
            try
            {
                var value = SourceMapper.GetSliderValue(component);
                var min = SourceMapper.GetSliderMinimum(component);
                // All three getters run inside the try, so an exception from any of them is
                // reported as a Fail naming the Number Slider.
                var max = SourceMapper.GetSliderMaximum(component);

                // Basic validation
                if (value < min || value > max)
                {
                    // The range test is inclusive at both ends: with Min=0 and Max=10, a value of
                    // 10 passes and 10.5 fails.
                    return Fail("TestSourceComponentDataExtraction", $"Number Slider value {value} is outside range [{min}, {max}]");
                }

                return Pass("TestSourceComponentDataExtraction", $"Number Slider '{componentName}': Value={value}, Min={min}, Max={max}");
            }
            catch (Exception ex)
            {
                return Fail("TestSourceComponentDataExtraction", $"Error extracting Number Slider data: {ex.Message}");
            }
        }

        private TestResult TestBooleanToggleExtraction(IGH_DocumentObject component, string componentName)
        {
            try
            {
                // Any value the getter returns is a pass; only an exception fails.
                var value = SourceMapper.GetToggleValue(component);
                return Pass("TestSourceComponentDataExtraction", $"Boolean Toggle '{componentName}': Value={value}");
            }
            catch (Exception ex)
            {
                return Fail("TestSourceComponentDataExtraction", $"Error extracting Boolean Toggle data: {ex.Message}");
            }
        }

        private TestResult TestValueListExtraction(IGH_DocumentObject component, string componentName)
        {
            try
            {
                // Both getters run inside the try, so an exception from either becomes a Fail
                // naming the Value List.
                var allItems = SourceMapper.GetValueListAllItems(component);
                // The selected item is only reported; the length limit is applied to the all-items
                // text alone.
                var selectedItem = SourceMapper.GetValueListSelectedItem(component);

                // Validate 1000 character limit
                if (allItems.Length > 1003) // 1003 = 1000 + 3 characters for "..." suffix
                {
                    // A string of exactly 1003 characters still passes; 1004 fails.
                    return Fail("TestSourceComponentDataExtraction", $"Value List all items exceeded 1000 char limit: {allItems.Length} chars");
                }

                return Pass("TestSourceComponentDataExtraction", $"Value List '{componentName}': Selected='{selectedItem}', AllItems={allItems.Length} chars");
            }
            catch (Exception ex)
            {
                return Fail("TestSourceComponentDataExtraction", $"Error extracting Value List data: {ex.Message}");
            }
        }

        private TestResult TestPanelExtraction(IGH_DocumentObject component, string componentName)
        {
            try
            {
                // Only the length and the trailing dots of the content are checked, not its text.
                var content = SourceMapper.GetPanelContent(component);

                // Validate 1000 character limit
                if (content.Length > 1003) // 1003 = 1000 + 3 characters for "..." suffix
                {
                    return Fail("TestSourceComponentDataExtraction", $"Panel content exceeded 1000 char limit: {content.Length} chars");
                }

                // Truncation is inferred only from a trailing "...", not from the length, so a
                // 40-character text ending in "..." is labelled truncated too.
                var truncationInfo = content.EndsWith("...") ? " (truncated)" : "";
                return Pass("TestSourceComponentDataExtraction", $"Panel '{componentName}': {content.Length} chars{truncationInfo}");
            }
            catch (Exception ex)
            {
                return Fail("TestSourceComponentDataExtraction", $"Error extracting Panel data: {ex.Message}");
            }
        }

        private TestResult TestMDSliderExtraction(IGH_DocumentObject component, string componentName)
        {
            try
            {
                // No limit or range applies to MD slider values; only an exception from the getter
                // fails the test.
                var values = SourceMapper.GetMDSliderValues(component);

                // Values are joined with ", ", so three values 1, 2 and 3 are reported as
                // Values=[1, 2, 3] next to a count of 3 dimensions.
                var valueString = string.Join(", ", values);
                return Pass("TestSourceComponentDataExtraction", $"MD Slider '{componentName}': {values.Count} dimensions, Values=[{valueString}]");
            }
            catch (Exception ex)
            {
                return Fail("TestSourceComponentDataExtraction", $"Error extracting MD Slider data: {ex.Message}");
            }
        }

        [Test(Description = "Test Number Slider value extraction")]
        public TestResult TestGetSliderValue(IGH_DocumentObject component)
        {
            // The single-getter tests below do not catch exceptions, and the three slider tests
            // pass any value without the range check done above.
            if (!ComponentMapper.IsNumberSlider(component))
            {
                return Skip("TestGetSliderValue", "Component is not a Number Slider");
            }

            var value = SourceMapper.GetSliderValue(component);
            // The raw value goes into the result alongside the message.
            return Pass("TestGetSliderValue", value, $"Slider value: {value}");
        }

        [Test(Description = "Test Number Slider minimum extraction")]
        public TestResult TestGetSliderMinimum(IGH_DocumentObject component)
        {
            if (!ComponentMapper.IsNumberSlider(component))
            {
                return Skip("TestGetSliderMinimum", "Component is not a Number Slider");
            }

            var min = SourceMapper.GetSliderMinimum(component);
            return Pass("TestGetSliderMinimum", min, $"Slider minimum: {min}");
        }

        [Test(Description = "Test Number Slider maximum extraction")]
        public TestResult TestGetSliderMaximum(IGH_DocumentObject component)
        {
            if (!ComponentMapper.IsNumberSlider(component))
            {
                return Skip("TestGetSliderMaximum", "Component is not a Number Slider");
            }

            var max = SourceMapper.GetSliderMaximum(component);
            return Pass("TestGetSliderMaximum", max, $"Slider maximum: {max}");
        }

        [Test(Description = "Test Boolean Toggle value extraction")]
        public TestResult TestGetToggleValue(IGH_DocumentObject component)
        {
            if (!ComponentMapper.IsBooleanToggle(component))
            {
                return Skip("TestGetToggleValue", "Component is not a Boolean Toggle");
            }

            var value = SourceMapper.GetToggleValue(component);
            return Pass("TestGetToggleValue", value, $"Toggle value: {value}");
        }

        [Test(Description = "Test Value List all items extraction")]
        public TestResult TestGetValueListAllItems(IGH_DocumentObject component)
        {
            if (!ComponentMapper.IsValueList(component))
            {
                return Skip("TestGetValueListAllItems", "Component is not a Value List");
            }

            var allItems = SourceMapper.GetValueListAllItems(component);

            // Verify 1000 character limit
            if (allItems.Length > 1003)
            {
                // The same 1003-character bound as in TestValueListExtraction applies here.
                return Fail("TestGetValueListAllItems", $"All items exceeded 1000 char limit: {allItems.Length} chars");
            }

            return Pass("TestGetValueListAllItems", allItems, $"All items: {allItems.Length} chars");
        }

        [Test(Description = "Test Value List selected item extraction")]
        public TestResult TestGetValueListSelectedItem(IGH_DocumentObject component)
        {
            if (!ComponentMapper.IsValueList(component))
            {
                return Skip("TestGetValueListSelectedItem", "Component is not a Value List");
            }

            var selectedItem = SourceMapper.GetValueListSelectedItem(component);
            // The quotes in the message show any leading or trailing spaces in the selected item.
            return Pass("TestGetValueListSelectedItem", selectedItem, $"Selected item: '{selectedItem}'");
        }

        [Test(Description = "Test Panel content extraction")]
        public TestResult TestGetPanelContent(IGH_DocumentObject component)
        {
            if (!ComponentMapper.IsPanel(component))
            {
                return Skip("TestGetPanelContent", "Component is not a Panel");
            }

            var content = SourceMapper.GetPanelContent(component);

            // Verify 1000 character limit
            if (content.Length > 1003)
            {
                return Fail("TestGetPanelContent", $"Panel content exceeded 1000 char limit: {content.Length} chars");
            }

            // Same trailing-"..." rule as TestPanelExtraction; the full content is passed along as
            // the result value.
            var truncationInfo = content.EndsWith("...") ? " (truncated)" : "";
            return Pass("TestGetPanelContent", content, $"Panel content: {content.Length} chars{truncationInfo}");
        }

        [Test(Description = "Test MD Slider values extraction")]
        public TestResult TestGetMDSliderValues(IGH_DocumentObject component)
        {
            if (!ComponentMapper.IsMDSlider(component))
            {
                return Skip("TestGetMDSliderValues", "Component is not an MD Slider");
            }

            var values = SourceMapper.GetMDSliderValues(component);
            AssertNotNull(values, "TestGetMDSliderValues", "Values list should not be null");

            // The joined string, not the list, is the value carried by the result.
            var valueString = string.Join(", ", values);
            return Pass("TestGetMDSliderValues", valueString, $"MD Slider values: [{valueString}]");
        }
    }
}
