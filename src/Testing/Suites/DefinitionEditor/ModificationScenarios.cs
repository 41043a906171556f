/*
 * Collects the Modification suite's scenarios on the BasicCircuit fixture, each returning a
 * request that edits, disables or removes objects in it. Targets are found by nickname, except the
 * Circle component, which is found by name. Each editComponent scenario sets only one or two
 * fields of ComponentProperties, so it exercises those fields alone. The last scenario chains a
 * removal and an addPanel in one request, with the removal listed first.
 */
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor
{
    public class ModificationScenarios : DefinitionEditorScenarioSuite
    {
        public override string SuiteName => "Modification";
        public override string Fixture   => "BasicCircuit";

        /// <summary>
        /// Only Nickname is set, so the change under test is the rename to "BigRadius".
        /// </summary>
        [Scenario(Description = "Change the radius slider's nickname")]
        public DefinitionEditRequest TestEditComponentNickname(FixtureContext ctx)
        {
            var radiusSlider = ctx.FindByNickname("radius");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type         = "editComponent",
                        OperationId  = "edit",
                        InstanceGuid = radiusSlider.InstanceGuid.ToString(),
                        Properties   = new ComponentProperties { Nickname = "BigRadius" }
                    }
                }
            };
        }

        /// <summary>
        /// Locking and moving are two properties on one editComponent operation. Here Position sits
        /// inside Properties, unlike the top-level Position used by operations that add objects.
        /// </summary>
        [Scenario(Description = "Lock and move the height slider")]
        public DefinitionEditRequest TestEditComponentLockAndPosition(FixtureContext ctx)
        {
            var heightSlider = ctx.FindByNickname("height");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type         = "editComponent",
                        OperationId  = "edit",
                        InstanceGuid = heightSlider.InstanceGuid.ToString(),
                        Properties   = new ComponentProperties
                        {
                            Locked   = true,
                            Position = new PositionInfo { X = 500.0f, Y = 500.0f }
                        }
                    }
                }
            };
        }

        [Scenario(Description = "Disable the Circle component")]
        public DefinitionEditRequest TestEditAndDisableComponent(FixtureContext ctx)
        {
            // The Circle component is looked up by its name rather than by a nickname. Enabled =
            // false is the single property changed.
            var circle = ctx.FindByName("Circle");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type         = "editComponent",
                        OperationId  = "edit",
                        InstanceGuid = circle.InstanceGuid.ToString(),
                        Properties   = new ComponentProperties { Enabled = false }
                    }
                }
            };
        }

        /// <summary>
        /// removeComponent needs only the target's GUID; no properties or position are passed.
        /// </summary>
        [Scenario(Description = "Remove the output panel from the fixture")]
        public DefinitionEditRequest TestRemoveFixtureComponent(FixtureContext ctx)
        {
            var panel = ctx.FindByNickname("out_panel");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type         = "removeComponent",
                        OperationId  = "rm",
                        InstanceGuid = panel.InstanceGuid.ToString()
                    }
                }
            };
        }

        /// <summary>
        /// The removal is listed before the addPanel operation. The new panel is placed at (450,
        /// 50), with "Replacement" as both its content and its nickname.
        /// </summary>
        [Scenario(Description = "Remove the output panel and add a replacement at the same position")]
        public DefinitionEditRequest TestRemoveAndReAdd(FixtureContext ctx)
        {
            var oldPanel = ctx.FindByNickname("out_panel");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type         = "removeComponent",
                        OperationId  = "rm",
                        InstanceGuid = oldPanel.InstanceGuid.ToString()
                    },
                    new EditOperation
                    {
                        Type        = "addPanel",
                        OperationId = "new_panel",
                        Position    = new PositionInfo { X = 450.0f, Y = 50.0f },
                        Content     = "Replacement",
                        Properties  = new ComponentProperties { Nickname = "Replacement" }
                    }
                }
            };
        }
    }
}
