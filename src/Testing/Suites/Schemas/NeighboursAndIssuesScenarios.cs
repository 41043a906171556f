using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites.Schemas
{
    // This suite does not model a chat selection (where neighbours are 1 wire
    // outside the selection). It reuses the SCHEMAS pipeline against the
    // NeighboursAndIssues fixture using a flat *group* as a proxy for "selection":
    // the schema must include errors/warnings on the group members AND on their
    // upstream/downstream neighbours, which are not members of the group.
    public class NeighboursAndIssuesScenarios : SchemasScenarioSuite
    {
        /// <summary>
        /// The fixture has to contain a group with exactly this nickname, otherwise the scenario
        /// throws.
        /// </summary>
        private const string SelectionGroupNickname = "Selection Group";

        public override string SuiteName => "NeighboursAndIssues";
        public override string Fixture => "NeighboursAndIssues";

        [Scenario(Description =
            "Schema includes errors/warnings on the selection and neighbours " +
            "from one hop outside the 'Selection Group'")]
        public IEnumerable<IGH_DocumentObject> TestSchema(FixtureContext ctx)
        {
            // Only the group members are returned. The neighbours must be pulled in by the schema
            // pipeline itself, which is the behaviour this scenario checks.
            var group = ctx.FindGroupByNickname(SelectionGroupNickname);
            if (group == null)
            {
                // A missing group throws instead of returning empty, so a broken fixture fails
                // loudly and is not recorded as an empty schema.
                throw new InvalidOperationException(
                    $"Fixture '{ctx.FixtureName}' is missing the required group " +
                    $"with nickname '{SelectionGroupNickname}'.");
            }

            var members = GroupMapper.GetGroupMembers(group);
            // An empty member list is treated as a fixture error too, because an empty selection
            // would check nothing.
            if (members == null || members.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Group '{SelectionGroupNickname}' in fixture '{ctx.FixtureName}' has no members.");
            }

            return members;
        }
    }
}
