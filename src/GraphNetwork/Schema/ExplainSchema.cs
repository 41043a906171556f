using System.Collections.Generic;

namespace GH_Plugin.InlineChat.GraphNetwork.Schema
{
    /// <summary>
    /// Schema for the "explain" tool.  Captures what the model needs to produce
    /// a logical analysis — script code, incoming edges, topological order and
    /// group structure.
    /// </summary>
    public class ExplainSchema
    {
        /// <summary>
        /// Both lists start empty, never null, so serialized output always carries the arrays.
        /// </summary>
        public List<ExplainComponent> Components { get; set; } = new List<ExplainComponent>();
        public List<ExplainGroup> Groups { get; set; } = new List<ExplainGroup>();
    }

    public class ExplainComponent
    {
        public string Name { get; set; }
        public string SimpleId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This refers to an ExplainGroup's SimpleId and is empty for a component that is in no
        /// group.
        /// </summary>
        public string ParentGroupId { get; set; }

        /// <summary>Full script body for script nodes; null for non-script nodes.</summary>
        public string ScriptCode { get; set; }

        /// <summary>Source content of file-style components; null otherwise.</summary>
        public string SourceContent { get; set; }

        /// <summary>Topological order; null when not computed.</summary>
        public int? TopologicalOrder { get; set; }

        /// <summary>
        /// Source and sink flags are kept apart from TopologicalOrder, so they stay usable when no
        /// order was computed.
        /// </summary>
        public bool IsSource { get; set; }
        public bool IsSink { get; set; }

        /// <summary>Incoming edges, one entry each.</summary>
        public List<string> IncomingEdges { get; set; } = new List<string>();
    }

    public class ExplainGroup
    {
        public string Name { get; set; }
        public string SimpleId { get; set; }
        /// <summary>
        /// Members are listed by SimpleId, and nested groups are kept apart from nodes so the group
        /// tree can be rebuilt.
        /// </summary>
        public List<string> ChildNodeIds { get; set; } = new List<string>();
        public List<string> ChildGroupIds { get; set; } = new List<string>();
    }
}
