/*
 * Runs the static GroupMapper accessors against one document object handed in by the suite runner.
 * Every test first casts the object to GH_Group and returns a skip result for anything else, so a
 * non-group object never reaches the mapper. Name, description and members are asserted non-null,
 * and the member count is asserted to be zero or more. Color and IsInGroup go into a pass result
 * without any check on their values.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using InlineChat.Logging;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Unit tests for GroupMapper functionality
    /// </summary>
    public class GroupMapperTests : SDKTestSuite
    {
        /// <summary>
        /// Overrides the base suite's MapperName with a plain label; nothing in this file looks it
        /// up.
        /// </summary>
        public override string MapperName => "GroupMapper";

        #region GroupMapper Tests

        [Test(Description = "Test GetGroupName method")]
        public TestResult TestGetGroupName(IGH_DocumentObject component)
        {
            // The as-cast yields null for any other object type, and the next check turns that
            // into a skip rather than a failure.
            var group = component as GH_Group;
            if (group == null)
            {
                return Skip(nameof(TestGetGroupName), "Component is not a GH_Group");
            }

            var name = GroupMapper.GetGroupName(group);
            return AssertNotNull(name, nameof(TestGetGroupName), "Group name should not be null");
        }

        [Test(Description = "Test GetGroupDescription method")]
        public TestResult TestGetGroupDescription(IGH_DocumentObject component)
        {
            var group = component as GH_Group;
            if (group == null)
            {
                return Skip(nameof(TestGetGroupDescription), "Component is not a GH_Group");
            }

            var description = GroupMapper.GetGroupDescription(group);
            return AssertNotNull(description, nameof(TestGetGroupDescription), "Group description should not be null");
        }

        [Test(Description = "Test GetGroupColor method")]
        public TestResult TestGetGroupColor(IGH_DocumentObject component)
        {
            var group = component as GH_Group;
            if (group == null)
            {
                return Skip(nameof(TestGetGroupColor), "Component is not a GH_Group");
            }

            var color = GroupMapper.GetGroupColor(group);
            // Any color value passes; the test only records it in the result and message.
            return Pass(nameof(TestGetGroupColor), color, $"Group color: {color}");
        }

        [Test(Description = "Test GetGroupMembers method")]
        public TestResult TestGetGroupMembers(IGH_DocumentObject component)
        {
            var group = component as GH_Group;
            if (group == null)
            {
                return Skip(nameof(TestGetGroupMembers), "Component is not a GH_Group");
            }

            var members = GroupMapper.GetGroupMembers(group);
            return AssertNotNull(members, nameof(TestGetGroupMembers), $"Group has {members.Count} members");
        }

        [Test(Description = "Test GetMemberCount method")]
        public TestResult TestGetMemberCount(IGH_DocumentObject component)
        {
            var group = component as GH_Group;
            if (group == null)
            {
                return Skip(nameof(TestGetMemberCount), "Component is not a GH_Group");
            }

            var count = GroupMapper.GetMemberCount(group);
            // A count of zero still passes, so an empty group is accepted here.
            return AssertGreaterThanOrEqual(count, 0, nameof(TestGetMemberCount), $"Member count: {count}");
        }

        [Test(Description = "Test IsInGroup method")]
        public TestResult TestIsInGroup(IGH_DocumentObject component)
        {
            var group = component as GH_Group;
            if (group == null)
            {
                return Skip(nameof(TestIsInGroup), "Component is not a GH_Group");
            }

            // The group is passed as both arguments, asking whether it is in itself; the returned
            // boolean is recorded, not asserted.
            var isInGroup = GroupMapper.IsInGroup(group, group);
            return Pass(nameof(TestIsInGroup), isInGroup, $"IsInGroup returned: {isInGroup}");
        }

        #endregion
    }
}
