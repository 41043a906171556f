/*
 * Builds one DefinitionEditRequest per UI-only edit against the ColorAndValueList fixture. Each
 * scenario looks up its target through FixtureContext.FindByNickname and returns a request holding
 * a single EditOperation. That operation names the edit by its Type string and points at the
 * component by its InstanceGuid in string form. The scenarios do not apply the edit themselves;
 * they only build and return the request. Because each request holds one operation, reusing the
 * OperationId "set" in every scenario never puts two operations with the same id into one request.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor
{
    // Covers UI-only operations on the fixture's components — toggle flip,
    // value-list selection & items replacement, MD slider values, colour-swatch
    // setValue and the Expression formula.
    public class ColorAndValueListScenarios : DefinitionEditorScenarioSuite
    {
        /// <summary>
        /// SuiteName and Fixture both return "ColorAndValueList", so every nickname looked up below
        /// must exist in that fixture.
        /// </summary>
        public override string SuiteName => "ColorAndValueList";
        public override string Fixture => "ColorAndValueList";

        [Scenario(Description = "Flip the fixture toggle to false")]
        public DefinitionEditRequest TestSetToggleValue(FixtureContext ctx)
        {
            // The lookup result is dereferenced straight away, so the scenario relies on the
            // fixture containing an object nicknamed "toggle".
            var comp = ctx.FindByNickname("toggle");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation> { new EditOperation
                {
                    // ToggleValue = false is the only value field this operation fills in besides
                    // the shared Type, OperationId and InstanceGuid.
                    Type = "setToggleValue", OperationId = "set",
                    InstanceGuid = comp.InstanceGuid.ToString(), ToggleValue = false,
                }},
            };
        }

        [Scenario(Description = "Pick the value list item at index 2 ('Large')")]
        public DefinitionEditRequest TestSetValueListSelectionByIndex(FixtureContext ctx)
        {
            var comp = ctx.FindByNickname("vlist");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation> { new EditOperation
                {
                    // Only ValueListSelectionIndex is set here, and only ValueListSelectionName in
                    // the next scenario, so the by-index and by-name forms of
                    // setValueListSelection are each exercised on their own.
                    Type = "setValueListSelection", OperationId = "set",
                    InstanceGuid = comp.InstanceGuid.ToString(), ValueListSelectionIndex = 2,
                }},
            };
        }

        [Scenario(Description = "Pick the value list item named 'Medium'")]
        public DefinitionEditRequest TestSetValueListSelectionByName(FixtureContext ctx)
        {
            var comp = ctx.FindByNickname("vlist");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation> { new EditOperation
                {
                    Type = "setValueListSelection", OperationId = "set",
                    InstanceGuid = comp.InstanceGuid.ToString(),
                    ValueListSelectionName = "Medium",
                }},
            };
        }

        [Scenario(Description = "Replace the value list items entirely with three new entries")]
        public DefinitionEditRequest TestSetValueListItems(FixtureContext ctx)
        {
            var comp = ctx.FindByNickname("vlist");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation> { new EditOperation
                {
                    // The three entries replace the list's existing items; each pairs a display
                    // Name with an Expression given as a string, not as a number.
                    Type = "setValueListItems", OperationId = "set",
                    InstanceGuid = comp.InstanceGuid.ToString(),
                    ValueListItems = new List<ValueListEntry>
                    {
                        new ValueListEntry { Name = "Tiny",   Expression = "1" },
                        new ValueListEntry { Name = "Modest", Expression = "5" },
                        new ValueListEntry { Name = "Huge",   Expression = "100" },
                    },
                }},
            };
        }

        [Scenario(Description = "Set the MD slider's X, Y, Z values")]
        public DefinitionEditRequest TestSetMDSliderValues(FixtureContext ctx)
        {
            var comp = ctx.FindByNickname("md");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation> { new EditOperation
                {
                    // The three axis values differ from one another, so a value written to the
                    // wrong axis gives a different result.
                    Type = "setMDSliderValues", OperationId = "set",
                    InstanceGuid = comp.InstanceGuid.ToString(),
                    MDSliderX = 0.25, MDSliderY = 0.75, MDSliderZ = 0.5,
                }},
            };
        }

        [Scenario(Description = "Recolour the fixture's colour swatch to lime green")]
        public DefinitionEditRequest TestSetColourValue(FixtureContext ctx)
        {
            var comp = ctx.FindByNickname("swatch");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation> { new EditOperation
                {
                    // The colour is passed as separate 0–255 channels in a ColorInfo, with A = 255
                    // for full opacity.
                    Type = "setColourValue", OperationId = "set",
                    InstanceGuid = comp.InstanceGuid.ToString(),
                    ColourValue = new ColorInfo { R = 50, G = 205, B = 50, A = 255 },
                }},
            };
        }

        [Scenario(Description = "Set the formula on the fixture's Expression component")]
        public DefinitionEditRequest TestSetExpression(FixtureContext ctx)
        {
            var comp = ctx.FindByNickname("Expression");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation> { new EditOperation
                {
                    // The formula uses two variables, x and y, and ExpressionValue is the only
                    // value field set for this Type.
                    Type = "setExpression", OperationId = "set",
                    InstanceGuid = comp.InstanceGuid.ToString(),
                    ExpressionValue = "x * 2 + y",
                }},
            };
        }
    }
}
