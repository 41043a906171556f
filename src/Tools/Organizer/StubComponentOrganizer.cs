/*
 * Provides an IComponentOrganizer that computes no layout, so callers receive no pivot positions
 * to apply.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Tools.Organizer
{
    /// <summary>
    /// 不做排版的 implementation，一律回 OrganizeResult.Empty。
    /// </summary>
    public sealed class StubComponentOrganizer : IComponentOrganizer
    {
        public OrganizeResult Organize(IReadOnlyList<Guid> createdGuids, GH_Document document, string groupName)
        {
            // Arguments are never read, so even a null document or empty guid list yields the
            // shared empty result.
            return OrganizeResult.Empty;
        }
    }
}
