/*
 * Builds one DefinitionEditRequest per scenario against the BasicCircuit fixture. Three scenarios
 * adjust the existing slider nicknamed 'radius' through its instance GUID. One creates a panel and
 * fills it within the same batch. The out-of-range slider case carries no ExpectFailure flag, so
 * it is not marked as an expected failure.
 */
using System.Collections.Generic;
using GH_Plugin.InlineChat.Testing;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor;

/// <summary>
/// Scenarios for the slider-value and panel-content ops against the
/// BasicCircuit fixture:
///
///   - setSliderValue on the radius NumberSlider
///   - setPanelContent on a panel created in the same batch
/// </summary>
public class SliderAndPanelScenarios : DefinitionEditorScenarioSuite
{
    public override string SuiteName => "SliderAndPanel";
    public override string Fixture => "BasicCircuit";

    [Scenario(Description = "Set the radius slider to 7.5")]
    public DefinitionEditRequest TestSetSliderValue(FixtureContext ctx)
    {
        // Only SliderValue is set, so the slider's existing range and decimal places are not part
        // of this request.
        var radius = ctx.FindByNickname("radius");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "setSliderValue",
                    OperationId = "set",
                    InstanceGuid = radius.InstanceGuid.ToString(),
                    SliderValue = 7.5m
                }
            }
        };
    }

    [Scenario(Description = "Set slider value plus new range and decimal places in one op")]
    public DefinitionEditRequest TestSetSliderValueAndRange(FixtureContext ctx)
    {
        var radius = ctx.FindByNickname("radius");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    // The value 50 lies inside the new 0..100 range and has no fractional part, so
                    // it fits DecimalPlaces 0.
                    Type = "setSliderValue",
                    OperationId = "set",
                    InstanceGuid = radius.InstanceGuid.ToString(),
                    SliderValue = 50m,
                    SliderMinimum = 0m,
                    SliderMaximum = 100m,
                    SliderDecimalPlaces = 0
                }
            }
        };
    }

    [Scenario(Description = "Create a standalone panel and overwrite its content")]
    public DefinitionEditRequest TestSetPanelContent(FixtureContext ctx)
    {
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    // The panel gets an explicit canvas position (600, 200) and the nickname
                    // 'content_panel'. setPanelContent then finds it through Source.OperationId
                    // 'panel', because the panel has no instance GUID until this batch creates it.
                    Type = "addPanel",
                    OperationId = "panel",
                    Position = new PositionInfo { X = 600f, Y = 200f },
                    Properties = new ComponentProperties { Nickname = "content_panel" }
                },
                new EditOperation
                {
                    Type = "setPanelContent",
                    OperationId = "set",
                    Source = new ConnectionEndpoint { OperationId = "panel" },
                    PanelContent = "Hello from SliderAndPanelScenarios"
                }
            }
        };
    }

    [Scenario(Description = "setSliderValue with a value above current Maximum — Grasshopper clamps; we capture whatever the real behavior is")]
    public DefinitionEditRequest TestSetSliderValueOutOfRange(FixtureContext ctx)
    {
        // This is the same single-field request as TestSetSliderValue, except the value is 999. No
        // range fields are sent, so the current Maximum is left as is.
        var radius = ctx.FindByNickname("radius");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "setSliderValue",
                    OperationId = "set",
                    InstanceGuid = radius.InstanceGuid.ToString(),
                    // OUT OF RANGE — the engine's behavior here is what we're documenting.
                    SliderValue = 999m
                }
            }
        };
    }
}
