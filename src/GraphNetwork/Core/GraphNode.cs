using System;
using System.Collections.Generic;
using System.Drawing;
using GH_Plugin.InlineChat.GraphNetwork.Schema;

namespace GH_Plugin.InlineChat.GraphNetwork.Core
{
    /// <summary>
    /// One canvas object (component or free-standing parameter) in the graph network, with its
    /// parameters as input and output ports. Built by GraphNetworkBuilder; the persisted form is
    /// SerializableGraphNode, which carries the same members without the two port lists.
    /// </summary>
    public class GraphNode
    {
        /// <summary>The object's instance Guid (same value as InstanceGuid).</summary>
        public Guid ComponentId { get; set; }
        /// <summary>The Guid of the object's type (its proxy), as a string.</summary>
        public string ComponentGuid { get; set; }
        public Guid InstanceGuid { get; set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public string Description { get; set; }
        /// <summary>Readable id such as "number_slider_1"; edges and groups refer to nodes by it.</summary>
        public string SimpleId { get; set; }
        public PointF Position { get; set; }
        public SizeF Size { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsExpired { get; set; }
        public bool IsLocked { get; set; }
        public bool HasErrors { get; set; }
        public bool HasWarnings { get; set; }
        public bool PreviewEnabled { get; set; }
        public bool IsSelected { get; set; }
        public List<string> ErrorMessages { get; set; } = new List<string>();
        public List<string> WarningMessages { get; set; } = new List<string>();
        public TimeSpan? SolutionDuration { get; set; }
        public bool IsBakeCapable { get; set; }
        public bool HasBakedGeometry { get; set; }
        public List<string> BakedObjectIds { get; set; } = new List<string>();
        public List<ParameterInfo> InputParameters { get; set; } = new List<ParameterInfo>();
        public List<ParameterInfo> OutputParameters { get; set; } = new List<ParameterInfo>();
        /// <summary>"Component", "Script", "Source" or "Parameter".</summary>
        public string NodeType { get; set; }
        /// <summary>SimpleId of the innermost group holding this node; null when in no group.</summary>
        public string ParentGroupId { get; set; }

        // Source content for editor extraction
        public string SourceContent { get; set; }
        public string ScriptCode { get; set; }
        public string ScriptLanguage { get; set; }

        /// <summary>
        /// One entry per connected input port: "Nick &lt;&lt; ref" or "Nick &lt;&lt; [ref, ref]", where a
        /// ref is "SimpleId.Nick" for a component's port and the bare SimpleId for a
        /// free-standing parameter.
        /// </summary>
        public List<string> IncomingEdges { get; set; } = new List<string>();
        /// <summary>One entry per connected output port: "Nick &gt;&gt; ref" or "Nick &gt;&gt; [ref, ref]".</summary>
        public List<string> OutgoingEdges { get; set; } = new List<string>();

        // Ports in the compressed-schema shape, in parameter order
        public List<CompressedPort> IncomingPorts { get; set; } = new List<CompressedPort>();
        public List<CompressedPort> OutgoingPorts { get; set; } = new List<CompressedPort>();
    }
}
