using System;
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Tools.Organizer
{
    /// <summary>
    /// Four-phase layout for newly created Grasshopper components:
    /// 1 X assignment, 2 Y barycenter iteration, 3 overlap resolution,
    /// 4 global normalization.
    /// </summary>
    public interface IComponentOrganizer
    {
        /// <summary>
        /// Lays out only the components whose Guids are passed, within the given document, under
        /// the given group name.
        /// </summary>
        OrganizeResult Organize(
            IReadOnlyList<Guid> createdGuids,
            GH_Document document,
            string groupName);
    }

    public enum OrganizePhase
    {
        /// <summary>
        /// Numbered in the order the phases run, from zero.
        /// </summary>
        XAssignment = 0,
        BarycenterY = 1,
        OverlapResolution = 2,
        GlobalNormalize = 3
    }
}
