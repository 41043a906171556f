/*
 * Builds the Group suite's scenarios on the BasicCircuit fixture: creating groups, adding a member
 * to an existing group, and removing one from it. Members are MemberReference entries that point
 * either at an existing object's instance GUID or at the OperationId of an object created earlier
 * in the same request. That is why, in the mixed scenario, both slider operations are listed
 * before the createGroup that cites them. For addToGroup and removeFromGroup, the operation's own
 * InstanceGuid names the group, which is found by nickname, while Members names the objects to
 * move.
 */
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor
{
    public class GroupScenarios : DefinitionEditorScenarioSuite
    {
        public override string SuiteName => "Group";
        public override string Fixture   => "BasicCircuit";

        /// <summary>
        /// Both members already exist in the fixture, so they are referenced by instance GUID. The
        /// group's name "Inputs" goes into Name rather than into Properties.
        /// </summary>
        [Scenario(Description = "Wrap the fixture's two sliders in a named group")]
        public DefinitionEditRequest TestCreateGroupAroundFixtureComponents(FixtureContext ctx)
        {
            var radius = ctx.FindByNickname("radius");
            var height = ctx.FindByNickname("height");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type        = "createGroup",
                        OperationId = "g",
                        Name        = "Inputs",
                        Members     = new System.Collections.Generic.List<MemberReference>
                        {
                            new MemberReference { InstanceGuid = radius.InstanceGuid.ToString() },
                            new MemberReference { InstanceGuid = height.InstanceGuid.ToString() }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Nothing is looked up in the fixture. These sliders are created by this same request and
        /// have no GUID yet, so the group must reference them through their OperationId values "s1"
        /// and "s2".
        /// </summary>
        [Scenario(Description = "Create two new sliders and group them via operationId references")]
        public DefinitionEditRequest TestCreateGroupWithCreatedComponents(FixtureContext ctx)
        {
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        // Each slider's Value lies inside its 0 to 1 range (0.5 here, 0.25 in the
                        // second) with two decimal places. The two sliders share X = -200 and sit
                        // 100 units apart in Y, at 50 and 150.
                        Type        = "addNumberSlider",
                        OperationId = "s1",
                        Position    = new PositionInfo { X = -200.0f, Y =   50.0f },
                        Minimum     = 0.0m,
                        Maximum     = 1.0m,
                        Value       = 0.5m,
                        DecimalPlaces = 2,
                        Properties  = new ComponentProperties { Nickname = "Alpha" }
                    },
                    new EditOperation
                    {
                        Type        = "addNumberSlider",
                        OperationId = "s2",
                        Position    = new PositionInfo { X = -200.0f, Y =  150.0f },
                        Minimum     = 0.0m,
                        Maximum     = 1.0m,
                        Value       = 0.25m,
                        DecimalPlaces = 2,
                        Properties  = new ComponentProperties { Nickname = "Beta" }
                    },
                    new EditOperation
                    {
                        Type        = "createGroup",
                        OperationId = "g",
                        Name        = "Fresh",
                        Members     = new System.Collections.Generic.List<MemberReference>
                        {
                            new MemberReference { OperationId = "s1" },
                            new MemberReference { OperationId = "s2" }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Adds Description and Color to the same two-member group. Color is given as 0–255
        /// channels, R 100, G 149, B 237, with A = 255 meaning fully opaque.
        /// </summary>
        [Scenario(Description = "Group fixture components with explicit description and blue border colour")]
        public DefinitionEditRequest TestCreateGroupColorAndDescription(FixtureContext ctx)
        {
            var radius = ctx.FindByNickname("radius");
            var height = ctx.FindByNickname("height");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type        = "createGroup",
                        OperationId = "g",
                        Name        = "Dimensions",
                        Description = "Sliders that drive the circle radius and height.",
                        Color       = new ColorInfo { R = 100, G = 149, B = 237, A = 255 },
                        Members     = new System.Collections.Generic.List<MemberReference>
                        {
                            new MemberReference { InstanceGuid = radius.InstanceGuid.ToString() },
                            new MemberReference { InstanceGuid = height.InstanceGuid.ToString() }
                        }
                    }
                }
            };
        }

        [Scenario(Description = "Add the fixture's standalone 'height' slider to the existing 'Create Polygon' group")]
        public DefinitionEditRequest TestAddComponentToExistingGroup(FixtureContext ctx)
        {
            // FindGroupByNickname resolves the group object itself, and its GUID becomes the
            // operation's InstanceGuid rather than a member.
            var group  = ctx.FindGroupByNickname("Create Polygon");
            var height = ctx.FindByNickname("height");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        // Only the height slider is listed, so this checks adding a single outside
                        // object to a group that already has members.
                        Type         = "addToGroup",
                        OperationId  = "add",
                        InstanceGuid = group.InstanceGuid.ToString(),
                        Members      = new System.Collections.Generic.List<MemberReference>
                        {
                            new MemberReference { InstanceGuid = height.InstanceGuid.ToString() }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Mirrors the add case: the group again fills InstanceGuid, and the 'sides' slider is the
        /// single member to take out of it.
        /// </summary>
        [Scenario(Description = "Remove the 'sides' slider from the existing 'Create Polygon' group")]
        public DefinitionEditRequest TestRemoveComponentFromExistingGroup(FixtureContext ctx)
        {
            var group = ctx.FindGroupByNickname("Create Polygon");
            var sides = ctx.FindByNickname("sides");
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type         = "removeFromGroup",
                        OperationId  = "rm",
                        InstanceGuid = group.InstanceGuid.ToString(),
                        Members      = new System.Collections.Generic.List<MemberReference>
                        {
                            new MemberReference { InstanceGuid = sides.InstanceGuid.ToString() }
                        }
                    }
                }
            };
        }
    }
}
