/*
 * Builds requests that add or remove input parameters on variable-parameter components in the
 * "VariableParamComponents" fixture. Each scenario first finds its target component by nickname
 * through FixtureContext. It then addresses that component by its InstanceGuid string and picks
 * the side with ParameterSide = "input". Some scenarios set fields that, per their descriptions,
 * the operation ignores, so the result message should report the ignored field. One scenario
 * removes an index far past the end and is marked ExpectFailure.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor
{
    public class ComponentParameterScenarios : DefinitionEditorScenarioSuite
    {
        public override string SuiteName => "ComponentParameter";
        /// <summary>
        /// The fixture must contain components nicknamed "merge" and "entwine", because the
        /// scenarios look them up by those exact strings.
        /// </summary>
        public override string Fixture => "VariableParamComponents";

        [Scenario(Description = "Append a new input to the Merge component (auto-named via VariableParameterMaintenance)")]
        public DefinitionEditRequest TestAddInputToMerge(FixtureContext ctx)
        {
            // The fixture object is resolved when the request is built, and its InstanceGuid is
            // turned into text for the operation.
            IGH_DocumentObject merge = ctx.FindByNickname("merge");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // No index or name is given, so the new input is appended; the description
                        // says its name comes from VariableParameterMaintenance.
                        Type = "addComponentParameter",
                        OperationId = "add",
                        InstanceGuid = merge.InstanceGuid.ToString(),
                        ParameterSide = "input"
                    }
                }
            };
        }

        [Scenario(Description = "scriptParameterIndex is ignored on addComponentParameter — param appends, message reports the ignore")]
        public DefinitionEditRequest TestAddInputIndexIgnoredOnEntwine(FixtureContext ctx)
        {
            IGH_DocumentObject entwine = ctx.FindByNickname("entwine");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // ScriptParameterIndex = 0 would ask for the front position, but per the
                        // description the parameter is still appended and the message notes the
                        // ignored index.
                        Type = "addComponentParameter",
                        OperationId = "add",
                        InstanceGuid = entwine.InstanceGuid.ToString(),
                        ParameterSide = "input",
                        ScriptParameterIndex = 0
                    }
                }
            };
        }

        [Scenario(Description = "Remove the second input from Merge by index; remaining inputs renumber")]
        public DefinitionEditRequest TestRemoveInputFromMerge(FixtureContext ctx)
        {
            IGH_DocumentObject merge = ctx.FindByNickname("merge");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // ScriptParameterIndex = 1 selects the second input, counting from zero,
                        // and the inputs after it are expected to renumber.
                        Type = "removeComponentParameter",
                        OperationId = "rm",
                        InstanceGuid = merge.InstanceGuid.ToString(),
                        ParameterSide = "input",
                        ScriptParameterIndex = 1
                    }
                }
            };
        }

        [Scenario(Description = "parameterName is ignored on addComponentParameter — success message reports the ignore")]
        public DefinitionEditRequest TestParameterNameIgnoredOnNonScript(FixtureContext ctx)
        {
            IGH_DocumentObject merge = ctx.FindByNickname("merge");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // ParameterName is set to a throwaway value, which the description says is
                        // ignored on this operation and reported in the success message.
                        Type = "addComponentParameter",
                        OperationId = "add",
                        InstanceGuid = merge.InstanceGuid.ToString(),
                        ParameterSide = "input",
                        ParameterName = "ignored_name"
                    }
                }
            };
        }

        [Scenario(Description = "Remove a Merge input that does not exist (out-of-range index) — clean failure",
                  ExpectFailure = true)]
        public DefinitionEditRequest TestRemoveOutOfRangeIndex(FixtureContext ctx)
        {
            IGH_DocumentObject merge = ctx.FindByNickname("merge");
            return new DefinitionEditRequest
            {
                Operations = new List<EditOperation>
                {
                    new EditOperation
                    {
                        // Index 99 is well past the inputs a fixture Merge component has, so the
                        // removal should fail without changing the component.
                        Type = "removeComponentParameter",
                        OperationId = "rm",
                        InstanceGuid = merge.InstanceGuid.ToString(),
                        ParameterSide = "input",
                        ScriptParameterIndex = 99
                    }
                }
            };
        }
    }
}
