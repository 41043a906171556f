/*
 * Builds one edit request per scenario, each adding one or a few objects to the "Empty" fixture.
 * Within a request, operations name each other by their OperationId strings. Positions are
 * supplied as canvas X/Y floats. Widget values such as slider range, toggle state, list items and
 * panel text travel as fields on the same EditOperation type. Two scenarios add the same Circle
 * component, once by display name and once by component GUID. The last scenario carries
 * ExpectFailure = true, marking its request as one that should be rejected.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor
{
    /// <summary>
    /// Every scenario method takes a FixtureContext and returns a fresh DefinitionEditRequest. Each
    /// one starts its layout at the origin, except the panel in the first scenario, which is offset
    /// to X = 250.
    /// </summary>
    public class ComponentCreationScenarios : DefinitionEditorScenarioSuite
    {
        /// <summary>
        /// Component GUID in string form, passed as ComponentGuid by TestAddCircleByGuid. It pairs
        /// with TestAddCircleByName, which gives ComponentName = "Circle" for the same component.
        /// </summary>
        private const string CircleComponentGuid = "807b86e3-be8d-4970-92b5-f8cdcb45b06b";

        public override string SuiteName => "ComponentCreation";
        /// <summary>
        /// No fixture objects are looked up, so each request builds everything it touches from
        /// scratch.
        /// </summary>
        public override string Fixture => "Empty";

        /// <summary>
        /// Three operations in one request: a slider, a panel 250 units to its right, and a wire
        /// between them. The wire names both ends only by the OperationId strings "slider" and
        /// "panel", so renaming either operation means changing the matching endpoint too.
        /// </summary>
        [Scenario(Description = "Slider + panel + connection")]
        public DefinitionEditRequest TestAddSliderAndPanel(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // Range 0 to 10 with a start value of 5 sits inside the range, and
                        // DecimalPlaces = 1 asks for one-decimal steps.
                        Type = "addNumberSlider",
                        OperationId = "slider",
                        Position = new PositionInfo { X = 0f, Y = 0f },
                        Minimum = 0,
                        Maximum = 10,
                        Value = 5,
                        DecimalPlaces = 1,
                        Properties = new ComponentProperties { Nickname = "Value" }
                    },
                    new EditOperation
                    {
                        Type = "addPanel",
                        OperationId = "panel",
                        Position = new PositionInfo { X = 250f, Y = 0f },
                        Properties = new ComponentProperties { Nickname = "Display" }
                    },
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "wire",
                        Source = new ConnectionEndpoint { OperationId = "slider" },
                        Target = new ConnectionEndpoint { OperationId = "panel" }
                    }
                }
            };
        }

        [Scenario(Description = "Standalone boolean toggle (true)")]
        public DefinitionEditRequest TestAddBooleanToggle(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // BoolValue carries the toggle's initial state; this scenario checks the
                        // true case.
                        Type = "addBooleanToggle",
                        OperationId = "toggle",
                        Position = new PositionInfo { X = 0f, Y = 0f },
                        BoolValue = true,
                        Properties = new ComponentProperties { Nickname = "Enabled" }
                    }
                }
            };
        }

        [Scenario(Description = "Value list with custom items dictionary")]
        public DefinitionEditRequest TestAddValueListWithCustomItems(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // Each ValueListEntry pairs a display name with an expression string. The
                        // values 10, 25 and 50 are passed as text, not numbers, and the entries
                        // are listed in the order the list should show them.
                        Type = "addValueList",
                        OperationId = "vlist",
                        Position = new PositionInfo { X = 0f, Y = 0f },
                        Items = new List<ValueListEntry>
                        {
                            new ValueListEntry { Name = "Small",  Expression = "10" },
                            new ValueListEntry { Name = "Medium", Expression = "25" },
                            new ValueListEntry { Name = "Large",  Expression = "50" }
                        },
                        Properties = new ComponentProperties { Nickname = "Size" }
                    }
                }
            };
        }

        [Scenario(Description = "Panel with multi-line content")]
        public DefinitionEditRequest TestAddPanelWithRichContent(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // Content embeds "\n" separators, so the panel text has three lines: "Line
                        // one", "Line two" and "Line three".
                        Type = "addPanel",
                        OperationId = "panel",
                        Position = new PositionInfo { X = 0f, Y = 0f },
                        Content = "Line one\nLine two\nLine three",
                        Properties = new ComponentProperties { Nickname = "Notes" }
                    }
                }
            };
        }

        [Scenario(Description = "Add Circle component by name")]
        public DefinitionEditRequest TestAddCircleByName(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // Only ComponentName identifies the component here. Compare the GUID
                        // variant below, which keeps the same OperationId and position and swaps
                        // this field for ComponentGuid.
                        Type = "addComponent",
                        OperationId = "circle",
                        ComponentName = "Circle",
                        Position = new PositionInfo { X = 0f, Y = 0f }
                    }
                }
            };
        }

        [Scenario(Description = "Add Circle component by GUID")]
        public DefinitionEditRequest TestAddCircleByGuid(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // Lookup by the CircleComponentGuid constant instead of by name; no
                        // ComponentName is set.
                        Type = "addComponent",
                        OperationId = "circle",
                        ComponentGuid = CircleComponentGuid,
                        Position = new PositionInfo { X = 0f, Y = 0f }
                    }
                }
            };
        }

        [Scenario(Description = "Colour swatch with explicit RGB")]
        public DefinitionEditRequest TestAddColourSwatch(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // Only the type, position and nickname are given; no colour field is set
                        // on this operation.
                        Type = "addColourSwatch",
                        OperationId = "swatch",
                        Position = new PositionInfo { X = 0f, Y = 0f },
                        Properties = new ComponentProperties { Nickname = "Tint" }
                    }
                }
            };
        }

        [Scenario(Description = "Empty C# script component")]
        public DefinitionEditRequest TestAddCSharpScriptEmpty(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // Adds a C# script component with just a nickname, giving it no script
                        // body or parameters.
                        Type = "addCSharpScript",
                        OperationId = "csharp",
                        Position = new PositionInfo { X = 0f, Y = 0f },
                        Properties = new ComponentProperties { Nickname = "CS" }
                    }
                }
            };
        }

        [Scenario(Description = "Empty Python 3 script component")]
        public DefinitionEditRequest TestAddPython3Script(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // Same shape as the C# case but with the "addPython3Script" type and
                        // nickname "Py".
                        Type = "addPython3Script",
                        OperationId = "python",
                        Position = new PositionInfo { X = 0f, Y = 0f },
                        Properties = new ComponentProperties { Nickname = "Py" }
                    }
                }
            };
        }

        /// <summary>
        /// ExpectFailure marks this as a negative scenario. The description names
        /// COMPONENT_NOT_FOUND as the failure this name should produce.
        /// </summary>
        [Scenario(Description = "addComponent with bogus name fails with COMPONENT_NOT_FOUND",
                  ExpectFailure = true)]
        public DefinitionEditRequest TestAddComponentInvalidName(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // The name is a made-up string chosen so that no installed component
                        // matches it.
                        Type = "addComponent",
                        OperationId = "bogus",
                        ComponentName = "This_Component_Does_Not_Exist_XYZ_123",
                        Position = new PositionInfo { X = 0f, Y = 0f }
                    }
                }
            };
        }
    }
}
