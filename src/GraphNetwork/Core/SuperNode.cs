using System;
using System.Collections.Generic;
using System.Drawing;

namespace GH_Plugin.InlineChat.GraphNetwork.Core
{
    /// <summary>
    /// A canvas group in the graph network. Members are listed by SimpleId; nested groups are
    /// kept apart from nodes so the group tree can be rebuilt.
    /// </summary>
    public class SuperNode
    {
        public Guid InstanceGuid { get; set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string SimpleId { get; set; }
        public List<string> ChildNodeIds { get; set; } = new List<string>();
        public List<string> ChildGroupIds { get; set; } = new List<string>();
        /// <summary>Top-left corner of the group's bounds.</summary>
        public PointF Position { get; set; }
        public SizeF Size { get; set; }
    }
}
