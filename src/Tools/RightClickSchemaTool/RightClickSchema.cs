/*
 * A plain data model for a component's right-click menu: component-level items, plus input and
 * output items keyed by an integer that the lookup tool logs as the parameter index. Each item
 * records its menu path, kind, options, known key and display name.
 */
using System.Collections.Generic;

namespace GH_Plugin.InlineChat.Tools.RightClickSchemaTool
{
    public class RightClickSchema
    {
        public List<RightClickMenuItem> ComponentLevel { get; set; } = new List<RightClickMenuItem>();

        public Dictionary<int, List<RightClickMenuItem>> Inputs { get; set; } = new Dictionary<int, List<RightClickMenuItem>>();

        public Dictionary<int, List<RightClickMenuItem>> Outputs { get; set; } = new Dictionary<int, List<RightClickMenuItem>>();

        /// <summary>
        /// When extraction throws, the lookup tool fills this in place of menu items and still
        /// returns the schema.
        /// </summary>
        public string Error { get; set; }
    }

    public class RightClickMenuItem
    {
        public List<string> Path { get; set; } = new List<string>();

        public List<string> FullPath { get; set; } = new List<string>();

        // "Toggle" | "Multiple" | "Single" | "KnownKey"
        public string Kind { get; set; }

        // For Multiple/Single only
        public List<string> GroupOptions { get; set; }

        // For KnownKey only: e.g. "Plane_WorldLocation_KnownKey"
        public string KnownKey { get; set; }

        public string DisplayName { get; set; }
    }
}
