/*
 * Holds JSON data classes that describe a component graph in compact form, using short property
 * keys. CompressedEditSchema is the root object. It holds component and group lists, plus optional
 * neighbor and reusable-source lists. Components point to a group through ParentGroupId, and each
 * group lists its child ids. Properties marked with NullValueHandling.Ignore are left out of the
 * JSON when they are null; every other property is written even when it is null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.GraphNetwork.Schema
{
    // Compressed edit-focused schema optimized for LLM editing reliability
    // - Flattens group structure into serializable list with member references
    public class CompressedEditSchema
    {
        /// <summary>
        /// The comment names "context" and "edit", but any string is accepted here.
        /// </summary>
        [JsonProperty("mode")]
        public string Mode { get; set; } = "context"; // context | edit

        /// <summary>
        /// The constructor leaves Legend null; only Create fills it in, so a schema built with new
        /// writes legend as null.
        /// </summary>
        [JsonProperty("legend")]
        public SchemaLegend Legend { get; set; }

        [JsonProperty("components")]
        public List<CompressedEditComponent> Components { get; set; } = new List<CompressedEditComponent>();

        [JsonProperty("groups")]
        public List<CompressedEditGroup> Groups { get; set; } = new List<CompressedEditGroup>();

        /// <summary>
        /// Neighbors and ReusableSources start as null and are left out of the JSON until assigned,
        /// whereas Components and Groups start as empty lists and so always appear, at least as [].
        /// </summary>
        [JsonProperty("neighbors", NullValueHandling = NullValueHandling.Ignore)]
        public List<CompressedNeighborComponent> Neighbors { get; set; }

        [JsonProperty("reusableSources", NullValueHandling = NullValueHandling.Ignore)]
        public List<ReusableSource> ReusableSources { get; set; }

        /// <summary>
        /// The factory to use when the default legend is wanted. For example, Create("edit") gives
        /// mode "edit", the default legend, and empty component and group lists.
        /// </summary>
        public static CompressedEditSchema Create(string mode = "context")
        {
            return new CompressedEditSchema
            {
                Mode = mode,
                Legend = SchemaLegend.Default
            };
        }
    }

    public class CompressedEditComponent
    {
        /// <summary>
        /// The full instance id goes out under the key "id", while the short label goes under
        /// "ref".
        /// </summary>
        [JsonProperty("id")]
        public string InstanceGuid { get; set; }

        [JsonProperty("ref")]
        public string SimpleId { get; set; } // A1, A2, etc.

        [JsonProperty("n")]
        public string Name { get; set; }

        [JsonProperty("nick")]
        public string Nickname { get; set; }

        [JsonProperty("d", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }

        [JsonProperty("v", NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }

        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string ScriptCode { get; set; }

        /// <summary>
        /// Left out of the JSON for components that have no group.
        /// </summary>
        [JsonProperty("grp", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentGroupId { get; set; }

        /// <summary>
        /// Always written, so an unset order appears as 0.
        /// </summary>
        [JsonProperty("order")]
        public int TopologicalOrder { get; set; }

        /// <summary>
        /// Because the value is nullable and null is ignored, "src" appears only when it has been
        /// set, and then as either true or false.
        /// </summary>
        [JsonProperty("src", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsSource { get; set; } // True when node has no inputs

        [JsonProperty("sink", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsSink { get; set; } // True when node has no outputs

        /// <summary>
        /// The "in" and "out" lists are always written, empty when the node has no connections.
        /// </summary>
        [JsonProperty("in")]
        public List<string> Inputs { get; set; } = new List<string>();

        [JsonProperty("out")]
        public List<string> Outputs { get; set; } = new List<string>();

        [JsonProperty("err", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Errors { get; set; }

        [JsonProperty("warn", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Warnings { get; set; }

        [JsonProperty("pos", NullValueHandling = NullValueHandling.Ignore)]
        public PositionData Position { get; set; }
    }

    /// <summary>
    /// Describes a component that can be reused as a source. The "kind" and "outputType" keys are
    /// always written, while "outputParam" and "value" are dropped when null.
    /// </summary>
    public class ReusableSource
    {
        [JsonProperty("id")]
        public string InstanceGuid { get; set; }

        [JsonProperty("n")]
        public string Name { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("outputType")]
        public string OutputType { get; set; }

        [JsonProperty("outputParam", NullValueHandling = NullValueHandling.Ignore)]
        public string OutputParam { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public string CurrentValue { get; set; }
    }

    public class CompressedEditGroup
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// In a group the key "id" carries the short label, whereas in a component "id" carries the
        /// instance id and the short label sits under "ref".
        /// </summary>
        [JsonProperty("id")]
        public string SimpleId { get; set; } // G1, G2, etc.

        /// <summary>
        /// Always written, so a group with no members serializes as "children": [].
        /// </summary>
        [JsonProperty("children")]
        public List<string> ChildNodeIds { get; set; } = new List<string>();
    }
}
