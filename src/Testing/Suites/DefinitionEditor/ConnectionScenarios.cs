/*
 * Builds requests that add, remove and rewire connections in the "BasicCircuit" fixture. Fixture
 * objects are found by nickname or by component name and addressed by InstanceGuid strings.
 * Objects created within the same request are addressed by OperationId instead. On the Circle
 * component, ParameterName or ParameterIndex picks the parameter: "Radius" as an input, "Circle"
 * as an output. Slider and panel endpoints give only the object, with no parameter.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor
{
    public class ConnectionScenarios : DefinitionEditorScenarioSuite
    {
        public override string SuiteName => "Connection";
        /// <summary>
        /// The scenarios expect this fixture to hold sliders nicknamed "radius" and "height", a
        /// component named "Circle", and a panel nicknamed "out_panel". They also expect a
        /// radius→Circle.Radius wire and a Circle.Circle→out_panel wire to be present.
        /// </summary>
        public override string Fixture => "BasicCircuit";

        [Scenario(Description = "Wire a newly-added panel onto the fixture's existing 'radius' slider")]
        public DefinitionEditRequest TestAddConnectionToFixtureSlider(FixtureContext ctx)
        {
            // The source is an existing fixture object, so it is given by InstanceGuid, while the
            // target is the panel added earlier in this same request, given by OperationId.
            IGH_DocumentObject radius = ctx.FindByNickname("radius");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        Type = "addPanel",
                        OperationId = "monitor",
                        Position = new PositionInfo { X = 600f, Y = 50f },
                        Properties = new ComponentProperties { Nickname = "Monitor" }
                    },
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "wire",
                        Source = new ConnectionEndpoint { InstanceGuid = radius.InstanceGuid.ToString() },
                        Target = new ConnectionEndpoint { OperationId = "monitor" }
                    }
                }
            };
        }

        /// <summary>
        /// Both ends are fixture objects. The target names the "Radius" parameter because Circle
        /// has more than one input, while the slider source needs no parameter.
        /// </summary>
        [Scenario(Description = "Remove the pre-existing radius→Circle.R wire")]
        public DefinitionEditRequest TestRemoveConnectionInFixture(FixtureContext ctx)
        {
            IGH_DocumentObject radius = ctx.FindByNickname("radius");
            IGH_DocumentObject circle = ctx.FindByName("Circle");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        Type = "removeConnection",
                        OperationId = "rm",
                        Source = new ConnectionEndpoint { InstanceGuid = radius.InstanceGuid.ToString() },
                        Target = new ConnectionEndpoint
                        {
                            InstanceGuid = circle.InstanceGuid.ToString(),
                            ParameterName = "Radius"
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Five operations run as one request. The two old wires are removed first, then the height
        /// slider is wired into Radius, and finally a new panel is added and fed from Circle's
        /// "Circle" output.
        /// </summary>
        [Scenario(Description = "Rebuild: remove radius→Circle.R and Circle.C→panel, wire height→Circle.R and a fresh panel onto Circle.C")]
        public DefinitionEditRequest TestRebuildCircuitConnections(FixtureContext ctx)
        {
            IGH_DocumentObject radius = ctx.FindByNickname("radius");
            IGH_DocumentObject height = ctx.FindByNickname("height");
            IGH_DocumentObject circle = ctx.FindByName("Circle");
            IGH_DocumentObject oldPanel = ctx.FindByNickname("out_panel");

            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // The removal of radius→Radius comes before height is wired into the same
                        // input, so the final state leaves only height feeding Radius.
                        Type = "removeConnection",
                        OperationId = "rm_r",
                        Source = new ConnectionEndpoint { InstanceGuid = radius.InstanceGuid.ToString() },
                        Target = new ConnectionEndpoint
                        {
                            InstanceGuid = circle.InstanceGuid.ToString(),
                            ParameterName = "Radius"
                        }
                    },
                    new EditOperation
                    {
                        Type = "removeConnection",
                        OperationId = "rm_p",
                        Source = new ConnectionEndpoint
                        {
                            InstanceGuid = circle.InstanceGuid.ToString(),
                            ParameterName = "Circle"
                        },
                        Target = new ConnectionEndpoint { InstanceGuid = oldPanel.InstanceGuid.ToString() }
                    },
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "add_h",
                        Source = new ConnectionEndpoint { InstanceGuid = height.InstanceGuid.ToString() },
                        Target = new ConnectionEndpoint
                        {
                            InstanceGuid = circle.InstanceGuid.ToString(),
                            ParameterName = "Radius"
                        }
                    },
                    new EditOperation
                    {
                        Type = "addPanel",
                        OperationId = "new_panel",
                        Position = new PositionInfo { X = 600f, Y = 50f },
                        Properties = new ComponentProperties { Nickname = "Result" }
                    },
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "add_p",
                        Source = new ConnectionEndpoint
                        {
                            InstanceGuid = circle.InstanceGuid.ToString(),
                            ParameterName = "Circle"
                        },
                        Target = new ConnectionEndpoint { OperationId = "new_panel" }
                    }
                }
            };
        }

        /// <summary>
        /// The slider is created in the same request and referenced as "s". Its start value of 7
        /// lies within 0 to 10, and the Circle input is chosen by the name "Radius".
        /// </summary>
        [Scenario(Description = "Wire new slider to Circle via ParameterName='Radius'")]
        public DefinitionEditRequest TestAddConnectionByParameterName(FixtureContext ctx)
        {
            IGH_DocumentObject circle = ctx.FindByName("Circle");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        Type = "addNumberSlider",
                        OperationId = "s",
                        Position = new PositionInfo { X = -200f, Y = 50f },
                        Minimum = 0, Maximum = 10, Value = 7, DecimalPlaces = 1,
                        Properties = new ComponentProperties { Nickname = "ByName" }
                    },
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "w",
                        Source = new ConnectionEndpoint { OperationId = "s" },
                        Target = new ConnectionEndpoint
                        {
                            InstanceGuid = circle.InstanceGuid.ToString(),
                            ParameterName = "Radius"
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Mirrors the by-name scenario but selects the input by position. Index 1 is the second
        /// input, which on Grasshopper's Circle component is Radius, after Plane at index 0.
        /// </summary>
        [Scenario(Description = "Wire new slider to Circle via ParameterIndex=1")]
        public DefinitionEditRequest TestAddConnectionByParameterIndex(FixtureContext ctx)
        {
            IGH_DocumentObject circle = ctx.FindByName("Circle");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // Uses a start value of 3 and the nickname "ByIndex" so its slider is
                        // distinct from the one in the by-name scenario.
                        Type = "addNumberSlider",
                        OperationId = "s",
                        Position = new PositionInfo { X = -200f, Y = 50f },
                        Minimum = 0, Maximum = 10, Value = 3, DecimalPlaces = 1,
                        Properties = new ComponentProperties { Nickname = "ByIndex" }
                    },
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "w",
                        Source = new ConnectionEndpoint { OperationId = "s" },
                        Target = new ConnectionEndpoint
                        {
                            InstanceGuid = circle.InstanceGuid.ToString(),
                            ParameterIndex = 1
                        }
                    }
                }
            };
        }
    }
}
