/*
 * Builds one edit request per scenario. Each request adds a single special component and then runs
 * one op that configures it. Every request has the same two-step shape: an addComponent with a
 * local OperationId, then a set op whose Source.OperationId points back to that id, so the set op
 * has to come after the add. Four scenarios set valid values. Three are marked ExpectFailure and
 * pass either a value that is not accepted or no value at all; the expected error code is named in
 * each one's Description.
 */
using System.Collections.Generic;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor
{
    /// <summary>
    /// What: Scenarios for the convenience ops that configure special components — setGraphMapper
    /// (Graph Mapper), setGradientControl (Gradient) and setImageSampler (Image Sampler). Some
    /// scenarios set values. Others confirm that an invalid value, or a call with nothing to set,
    /// is refused.
    ///
    /// Why: checking the dumped values and the refused calls confirms two things. Each op applies
    /// the requested values, and a bad request fails.
    /// </summary>
    public class SpecialComponentScenarios : DefinitionEditorScenarioSuite
    {
        /// <summary>
        /// Component names given to addComponent. They are shared by the valid and the failing
        /// scenario of each component, so both build their component from the same name.
        /// </summary>
        private const string GraphMapperName = "Graph Mapper";
        private const string GradientName = "Gradient";
        private const string ImageSamplerName = "Image Sampler";
        public override string SuiteName => "SpecialComponent";
        /// <summary>
        /// The "Empty" fixture is used, and each request creates its target component itself
        /// instead of relying on one from the fixture.
        /// </summary>
        public override string Fixture => "Empty";

        /// <summary>
        /// The Bezier and Linear scenarios differ only in GraphType, so comparing their two dumps
        /// isolates the effect of that one field.
        /// </summary>
        [Scenario(Description = "Create a Graph Mapper and set its graph type to Bezier")]
        public DefinitionEditRequest TestSetGraphMapperBezier(FixtureContext ctx) => new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    // "gm" is a handle local to this request, and the setGraphMapper op's Source
                    // uses it to reach the component added here. Position and Nickname stay fixed
                    // across the Graph Mapper scenarios, so GraphType is the only input that
                    // changes.
                    Type = "addComponent", OperationId = "gm", ComponentName = GraphMapperName,
                    Position = new PositionInfo { X = 0, Y = 0 },
                    Properties = new ComponentProperties { Nickname = "Mapper" }
                },
                new EditOperation
                {
                    Type = "setGraphMapper", OperationId = "set",
                    Source = new ConnectionEndpoint { OperationId = "gm" },
                    GraphType = "Bezier"
                }
            }
        };

        [Scenario(Description = "Create a Graph Mapper and set its graph type to Linear")]
        public DefinitionEditRequest TestSetGraphMapperLinear(FixtureContext ctx) => new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "addComponent", OperationId = "gm", ComponentName = GraphMapperName,
                    Position = new PositionInfo { X = 0, Y = 0 },
                    Properties = new ComponentProperties { Nickname = "Mapper" }
                },
                new EditOperation
                {
                    Type = "setGraphMapper", OperationId = "set",
                    Source = new ConnectionEndpoint { OperationId = "gm" },
                    GraphType = "Linear"
                }
            }
        };

        /// <summary>
        /// This is the same request as the valid cases, but GraphType is set to a name that is not
        /// a graph type. ExpectFailure makes a refused edit the passing outcome.
        /// </summary>
        [Scenario(Description = "setGraphMapper with an unknown graph type fails with PROPERTY_VALUE_INVALID", ExpectFailure = true)]
        public DefinitionEditRequest TestSetGraphMapperInvalidType(FixtureContext ctx) => new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "addComponent", OperationId = "gm", ComponentName = GraphMapperName,
                    Position = new PositionInfo { X = 0, Y = 0 },
                    Properties = new ComponentProperties { Nickname = "Mapper" }
                },
                new EditOperation
                {
                    Type = "setGraphMapper", OperationId = "set",
                    Source = new ConnectionEndpoint { OperationId = "gm" },
                    GraphType = "NotAGraph"
                }
            }
        };

        /// <summary>
        /// The Gradient component is configured by preset name alone. "Heat" is the valid case, and
        /// the next scenario repeats this request with an unknown preset.
        /// </summary>
        [Scenario(Description = "Create a Gradient Control and apply the Heat preset")]
        public DefinitionEditRequest TestSetGradientControlPreset(FixtureContext ctx) => new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "addComponent", OperationId = "grad", ComponentName = GradientName,
                    Position = new PositionInfo { X = 0, Y = 0 },
                    Properties = new ComponentProperties { Nickname = "Grad" }
                },
                new EditOperation
                {
                    Type = "setGradientControl", OperationId = "set",
                    Source = new ConnectionEndpoint { OperationId = "grad" },
                    GradientPreset = "Heat"
                }
            }
        };

        /// <summary>
        /// Differs from the preset scenario only in GradientPreset, so a failure here comes from
        /// the preset value and not from creating the component.
        /// </summary>
        [Scenario(Description = "setGradientControl with an unknown preset fails with PROPERTY_VALUE_INVALID", ExpectFailure = true)]
        public DefinitionEditRequest TestSetGradientControlInvalidPreset(FixtureContext ctx) => new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "addComponent", OperationId = "grad", ComponentName = GradientName,
                    Position = new PositionInfo { X = 0, Y = 0 },
                    Properties = new ComponentProperties { Nickname = "Grad" }
                },
                new EditOperation
                {
                    Type = "setGradientControl", OperationId = "set",
                    Source = new ConnectionEndpoint { OperationId = "grad" },
                    GradientPreset = "Nonexistent"
                }
            }
        };

        /// <summary>
        /// Sets every Image Sampler field in one op: an X domain of 0 to 2, a Y domain of 0 to 1,
        /// the "val" channel, interpolation on and "Clamp" wrapping. The X and Y maxima differ (2
        /// vs 1), so the two domains can be told apart in the dump.
        /// </summary>
        [Scenario(Description = "Create an Image Sampler and set its sampling domain, channel, interpolation and wrap mode")]
        public DefinitionEditRequest TestSetImageSamplerProperties(FixtureContext ctx) => new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "addComponent", OperationId = "img", ComponentName = ImageSamplerName,
                    Position = new PositionInfo { X = 0, Y = 0 },
                    Properties = new ComponentProperties { Nickname = "Sampler" }
                },
                new EditOperation
                {
                    Type = "setImageSampler", OperationId = "set",
                    Source = new ConnectionEndpoint { OperationId = "img" },
                    ImageSamplerXMin = 0, ImageSamplerXMax = 2,
                    ImageSamplerYMin = 0, ImageSamplerYMax = 1,
                    ImageSamplerChannel = "val", ImageSamplerInterpolate = true,
                    ImageSamplerWrapMode = "Clamp"
                }
            }
        };

        /// <summary>
        /// The setImageSampler op carries only its Source, with none of the ImageSampler fields
        /// set. This is the no-value case that the description expects to be refused with
        /// MISSING_REQUIRED_FIELD.
        /// </summary>
        [Scenario(Description = "setImageSampler with no value fields fails with MISSING_REQUIRED_FIELD", ExpectFailure = true)]
        public DefinitionEditRequest TestSetImageSamplerNoFields(FixtureContext ctx) => new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "addComponent", OperationId = "img", ComponentName = ImageSamplerName,
                    Position = new PositionInfo { X = 0, Y = 0 },
                    Properties = new ComponentProperties { Nickname = "Sampler" }
                },
                new EditOperation
                {
                    Type = "setImageSampler", OperationId = "set",
                    Source = new ConnectionEndpoint { OperationId = "img" }
                }
            }
        };
    }
}
