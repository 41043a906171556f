/*
 * Defines the DataTree suite's scenarios against the DataTreeOps fixture. Each scenario returns a
 * single-operation DefinitionEditRequest of type setDataMapping, built from objects looked up by
 * nickname in the live fixture context. A component target is addressed by its instance GUID plus
 * either a parameter index or a parameter name, and an input or output side. A standalone
 * parameter object needs only its GUID. The last two scenarios carry ExpectFailure, so a rejected
 * request is the expected outcome: one uses an index out of range and one omits the side.
 */
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor
{
    public class DataTreeScenarios : DefinitionEditorScenarioSuite
    {
        public override string SuiteName => "DataTree";
        /// <summary>
        /// Every scenario resolves its targets inside this fixture, so the nicknames 'picker' and
        /// 'panel_2' must exist in it.
        /// </summary>
        public override string Fixture   => "DataTreeOps";

        /// <summary>
        /// Index 0 with side "input" picks the picker's first input, the 'L' input named in the
        /// description. Flatten is the mapping under test, and the other data flags are left unset.
        /// </summary>
        [Scenario(Description = "Flatten the List Item 'L' input")]
        public DefinitionEditRequest TestSetDataMappingFlatten(FixtureContext ctx)
        {
            // The lookup runs against the fixture at invocation time. The GUID goes into the
            // operation in its string form because EditOperation carries object references as
            // strings.
            var picker = ctx.FindByNickname("picker");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type               = "setDataMapping",
                        OperationId        = "set",
                        InstanceGuid       = picker.InstanceGuid.ToString(),
                        TargetParameterIndex = 0,
                        ParameterSide      = "input",
                        DataMapping        = "flatten"
                    }
                }
            };
        }

        /// <summary>
        /// Same target and fields as the flatten case, with only the mapping value changed, so
        /// comparing the two results isolates graft from flatten.
        /// </summary>
        [Scenario(Description = "Graft the List Item 'L' input")]
        public DefinitionEditRequest TestSetDataMappingGraft(FixtureContext ctx)
        {
            var picker = ctx.FindByNickname("picker");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type               = "setDataMapping",
                        OperationId        = "set",
                        InstanceGuid       = picker.InstanceGuid.ToString(),
                        TargetParameterIndex = 0,
                        ParameterSide      = "input",
                        DataMapping        = "graft"
                    }
                }
            };
        }

        /// <summary>
        /// One operation carries the mapping together with the Simplify and Reverse flags. "none"
        /// is the mapping value here, while the two booleans switch those options on.
        /// </summary>
        [Scenario(Description = "Reset mapping to none plus apply Simplify and Reverse")]
        public DefinitionEditRequest TestSetDataMappingNoneSimplifyReverse(FixtureContext ctx)
        {
            var picker = ctx.FindByNickname("picker");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type               = "setDataMapping",
                        OperationId        = "set",
                        InstanceGuid       = picker.InstanceGuid.ToString(),
                        TargetParameterIndex = 0,
                        ParameterSide      = "input",
                        DataMapping        = "none",
                        DataSimplify       = true,
                        DataReverse        = true
                    }
                }
            };
        }

        /// <summary>
        /// TargetParameterName takes the place of TargetParameterIndex, so the input must be
        /// resolved by the name "L" rather than by position. The side is still given because the
        /// picker is a component.
        /// </summary>
        [Scenario(Description = "Set data mapping by parameter name ('L') instead of index")]
        public DefinitionEditRequest TestSetDataMappingByParameterName(FixtureContext ctx)
        {
            var picker = ctx.FindByNickname("picker");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type                 = "setDataMapping",
                        OperationId          = "set",
                        InstanceGuid         = picker.InstanceGuid.ToString(),
                        TargetParameterName  = "L",
                        ParameterSide        = "input",
                        DataMapping          = "flatten"
                    }
                }
            };
        }

        /// <summary>
        /// No TargetParameterIndex, TargetParameterName or ParameterSide is set, because the
        /// panel's own GUID names the parameter whose mapping changes.
        /// </summary>
        [Scenario(Description = "Set data mapping on the standalone 'panel_2' panel — the object is the parameter, so no target parameter or side is needed. The panel carries multiple items, so the graft visibly restructures its data tree.")]
        public DefinitionEditRequest TestSetDataMappingStandaloneParam(FixtureContext ctx)
        {
            var panel = ctx.FindByNickname("panel_2");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type         = "setDataMapping",
                        OperationId  = "set",
                        InstanceGuid = panel.InstanceGuid.ToString(),
                        DataMapping  = "graft"
                    }
                }
            };
        }

        /// <summary>
        /// Index 99 lies past the picker's inputs, so the operation should be rejected.
        /// ExpectFailure makes that rejection the passing result.
        /// </summary>
        [Scenario(Description = "setDataMapping with an out-of-range parameter index fails", ExpectFailure = true)]
        public DefinitionEditRequest TestSetDataMappingInvalidParam(FixtureContext ctx)
        {
            var picker = ctx.FindByNickname("picker");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type                 = "setDataMapping",
                        OperationId          = "set",
                        InstanceGuid         = picker.InstanceGuid.ToString(),
                        TargetParameterIndex = 99,
                        ParameterSide        = "input",
                        DataMapping          = "flatten"
                    }
                }
            };
        }

        /// <summary>
        /// This request is identical to the index-0 flatten request apart from the missing
        /// ParameterSide, so the expected failure can only stem from that omitted field.
        /// </summary>
        [Scenario(Description = "setDataMapping targeting a component parameter without ParameterSide fails with MISSING_REQUIRED_FIELD", ExpectFailure = true)]
        public DefinitionEditRequest TestSetDataMappingMissingSide(FixtureContext ctx)
        {
            var picker = ctx.FindByNickname("picker");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type                 = "setDataMapping",
                        OperationId          = "set",
                        InstanceGuid         = picker.InstanceGuid.ToString(),
                        TargetParameterIndex = 0,
                        DataMapping          = "flatten" // no ParameterSide
                    }
                }
            };
        }
    }
}
