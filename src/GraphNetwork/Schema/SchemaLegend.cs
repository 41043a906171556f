using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.GraphNetwork.Schema
{
    /// <summary>
    /// Legend of schema keys for the LLM to interpret the graph JSON.
    /// </summary>
    public class SchemaLegend
    {
        /// <summary>
        /// Gets or sets the value associated with the Id property.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")] public string? Id { get; set; }

        /// <summary>
        /// Gets or sets the reference string.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ref")]
        public string? Ref { get; set; }

        /// <summary>
        /// Gets or sets the name associated with the entity.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the nickname for the item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("nick")]
        public string? Nickname { get; set; }

        /// <summary>
        /// Gets or sets the description of the item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("desc")]
        public string? Description { get; set; }

        /// <summary>
        /// Gets or sets whether the item is enabled.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("enab")]
        public string? Enabled { get; set; }

        /// <summary>
        /// Gets or sets whether the item has preview enabled.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("pv")] public string? Preview { get; set; }

        /// <summary>
        /// Gets or sets the category.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cat")] public string? Category { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("val")] public string? Value { get; set; }

        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("code")] public string? Code { get; set; }

        /// <summary>
        /// Gets or sets the group.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("grp")] public string? Group { get; set; }

        /// <summary>
        /// Gets or sets the order in which items should be processed.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("order")]
        public string? Order { get; set; }

        /// <summary>
        /// Gets or sets the source from which data originates.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("src")] public string? Source { get; set; }

        /// <summary>
        /// Gets or sets the sink to which data is directed.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sink")] public string? Sink { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("err")] public string? Errors { get; set; }

        /// <summary>
        /// Gets or sets the warning message.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("warn")] public string? Warnings { get; set; }

        /// <summary>
        /// Gets or sets the input value.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("in")] public string? Inputs { get; set; }

        /// <summary>
        /// Gets or sets the output.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("out")] public string? Outputs { get; set; }

        /// <summary>
        /// Gets or sets the per-port field description.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("port")] public string? Port { get; set; }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("pos")] public string? Position { get; set; }

        /// <summary>
        /// Gets or sets the description of the boundary neighbors.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("neighbors")]
        public string? Neighbors { get; set; }

        /// <summary>
        /// Gets the default instance of the SchemaLegend class.
        /// </summary>
        public static SchemaLegend Default
        {
            get
            {
                return new SchemaLegend
                {
                    Id = "Instance GUID — appears on components, groups, and neighbors. Use for connection ops.",
                    Ref = "Simple identifier — appears on components, groups, and neighbors (e.g. 'slider_1', 'circle_2', 'group_1').",
                    Name = "Name of the described entity: component type at the component level (e.g. 'Number Slider'), parameter name at the port level (e.g. 'Center'), group type at the group level.",
                    Nickname = "User-assigned nickname: component nickname at the component level, parameter nickname at the port level. For source components (sliders, panels, value lists), the output port's nick carries the component's SimpleId instead — see the port legend.",
                    Description =
                        "Description text — appears on components and ports. Omitted when empty.",
                    Enabled = "Enabled? (Boolean) — emitted only when the component is disabled (right-click → Disabled). Absence means the component is enabled, which is the default state.",
                    Preview = "Preview state (Boolean) — emitted only when geometry preview is turned off in the viewport. Absence means preview is turned on, which is the default state.",
                    Category = "Plugin category (String) — top-level Grasshopper tab the component lives under, e.g. 'Kangaroo 2', 'LunchBox', 'Pufferfish'. Emitted only for components from third-party plugins. Omitted for native Grasshopper components (Params, Maths, Sets, Vector, Curve, Surface, Mesh, Intersect, Transform, Display) because those are universally known.",
                    Value = "Value / Source Content (String - for Sliders, Panels, etc.)",
                    Code = "Script Code (String - for C#/Python nodes)",
                    Group = "Parent Group ID (String)",
                    Order = "Local Topological Sort Order WITHIN the selection (Integer). This is the order computed using only edges between selected components — it does NOT represent the component's global sort order in the full graph.",
                    Source =
                        "Is Source? (Boolean - true if no upstream inputs from other selected components). NOTE: this is a LOCAL source flag relative to the selection only — the component may still receive data from upstream components OUTSIDE the selection in the global graph. Check the 'in' field for refs tagged [neighbour].",
                    Sink =
                        "Is Sink? (Boolean - true if no downstream outputs to other selected components). NOTE: this is a LOCAL sink flag relative to the selection only — the component may still send data to downstream components OUTSIDE the selection in the global graph. Check the 'out' field for refs tagged [neighbour].",
                    Errors = "Errors - list of error message objects. Each entry has: msg = the error text; param = nickname of the input/output parameter the error originated from (omitted when the error is attached to the component itself); io = 'in' or 'out' to disambiguate which side the parameter sits on (omitted when param is omitted).",
                    Warnings = "Warnings - list of warning message objects. Same shape as 'err': each entry has msg, optional param, and optional io.",
                    Inputs = "Inputs - List of input port objects. See the 'port' legend entry for field documentation.",
                    Outputs =
                        "Outputs - List of output port objects. See the 'port' legend entry for field documentation.",
                    Port =
                        "Per-port object fields (used inside 'in' and 'out'): " +
                        "nick = parameter nickname (e.g. 'C'); for source components (sliders, panels, value lists) this carries the component's simple id instead. " +
                        "name = parameter name (e.g. 'Center'); omitted on source components. " +
                        "desc = parameter description; omitted when empty. " +
                        "dt = data type — the type of data actually flowing through the parameter (e.g. 'Point3d', 'Number', 'Curve'); see th for a script parameter's declared type hint. " +
                        "tree = tree-structure descriptor, e.g. '<Reg, Paths:1, Items:1/path, PathRange:{0}>' or '<Empty>'. Reg = all paths share the same dimensional depth; Irreg = paths have mixed depths. Paths = number of branches. Items = 'X/path' when regular, otherwise 'N total'. PathRange = first path label, '-lastPath' appended when more than one path exists. " +
                        "acc = access mode (Item|List|Tree); emitted only on script-component inputs. " +
                        "th = script-component type hint (e.g. 'Point3d', 'int', 'str'): the type the script author DECLARED the parameter should be coerced to. This is distinct from dt — dt is the type of data the parameter is actually receiving/producing, while th is the static declared intent, independent of wiring or runtime data. They can differ (e.g. dt='Point3d' while th='double'). Emitted only on script-component parameters that have a hint; present even when the parameter is unconnected (where dt may read 'Generic Data'). " +
                        "mods = active data-tree modifiers, any subset of ['Flatten', 'Graft', 'Simplify', 'Reverse']; Flatten and Graft are mutually exclusive; omitted when no modifiers are set. " +
                        "from = list of source refs (e.g. 'Center_1.Center') for input ports; omitted on outputs and on unconnected inputs. " +
                        "to = list of target refs for output ports; omitted on inputs and on unconnected outputs. " +
                        "A trailing ' [neighbour]' suffix on a from/to entry means the referenced component is NOT in the current selection — it lives in the global graph and is shown only as a boundary reference.",
                    Position = "Position {x, y} (for all selected components)",
                    Neighbors =
                        "Boundary neighbors (NOT selected, read-only context). " +
                        "id: instance GUID (use for connections). " +
                        "ref/name/nick: identity. " +
                        "rel: 'upstream'|'downstream'|'both'. " +
                        "connections: boundary wire strings in the canonical format 'sourceId.sourceParam>targetId.targetParam' (a simpler shape than the structured port objects in 'in'/'out'). " +
                        "err: same shape as the main-node 'err' (list of { msg, param?, io? }) — all runtime errors on the neighbour, not just those on boundary ports. " +
                        "warn: same shape as the main-node 'warn' — all runtime warnings on the neighbour. " +
                        "in: input port identities for downstream neighbors, format 'Nickname (Name): DataType'. " +
                        "out: output port identities for upstream neighbors, same format. " +
                        "Use these parameter names verbatim in addConnection/removeConnection ops — do NOT guess parameter names."
                };
            }
        }
    }

    /// <summary>
    /// Port in the new format.
    /// </summary>
    public class CompressedPort
    {
        /// <summary>
        /// Gets or sets the nickname.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("nick")] public string? Nick { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("desc", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? Description { get; set; }

        /// <summary>
        /// Gets or sets the data type.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("dt")] public string? DataType { get; set; }

        /// <summary>
        /// Gets or sets the tree.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("tree")] public string? Tree { get; set; }

        /// <summary>
        /// Gets or sets the access mode as a string.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("acc", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? Access { get; set; }

        /// <summary>
        /// Gets or sets the type hint on a script component's parameter. The hint is the
        /// statically declared type the script author has asked the component to coerce
        /// values to. Emitted only on script-component ports.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("th", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? TypeHint { get; set; }

        /// <summary>
        /// Gets or sets the data tree modifiers currently applied to this parameter.
        /// Subset of ["Flatten", "Graft", "Simplify", "Reverse"]. Flatten and Graft are
        /// mutually exclusive. Null when no modifiers are set (the common case).
        /// </summary>
        [Newtonsoft.Json.JsonProperty("mods", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string>? Modifiers { get; set; }

        /// <summary>
        /// Gets or sets the from references.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("from", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string>? From { get; set; }

        /// <summary>
        /// Gets or sets the to references.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("to", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string>? To { get; set; }
    }

    /// <summary>
    /// Component in the new format.
    /// </summary>
    public class CompressedComponent
    {
        /// <summary>
        /// Gets or sets the instance identifier.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")] public string? InstanceGuid { get; set; }

        /// <summary>
        /// Gets or sets the reference identifier.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ref")] public string? SimpleId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name")] public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the nickname.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("nick")] public string? Nickname { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("desc", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? Description { get; set; }

        /// <summary>
        /// Gets or sets whether the component is enabled. Null (omitted from JSON) means
        /// enabled, which is Grasshopper's default state — matches how CompressedPort omits
        /// default-valued fields.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("enab", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether the component's custom preview is enabled in the viewport.
        /// Null (omitted from JSON) means preview rendering is on, which is Grasshopper's
        /// default state.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("pv", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? PreviewEnabled { get; set; }

        /// <summary>
        /// Gets or sets the plugin category for this component (e.g. "Kangaroo 2",
        /// "LunchBox", "Pufferfish"). Emitted only for components from third-party plugins;
        /// null for native Grasshopper components, which are universally known and skip the
        /// tab grouping.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cat", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? Category { get; set; }

        /// <summary>
        /// Gets or sets the stored value for source components such as sliders and panels.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("val", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? Value { get; set; }

        /// <summary>
        /// Gets or sets the script code.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("code", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? ScriptCode { get; set; }

        /// <summary>
        /// Gets or sets the parent group identifier.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("grp", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? ParentGroupId { get; set; }

        /// <summary>
        /// Gets or sets the local topological order within the current selection. Always emitted — the first component in the selection has order 0, and 0 must not be silently dropped as a "default" by Newtonsoft.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("order", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Include)]
        public int TopologicalOrder { get; set; }

        /// <summary>
        /// Gets or sets whether the component is a source within the selected subgraph.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("src", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? IsSource { get; set; }

        /// <summary>
        /// Gets or sets whether the component is a sink within the selected subgraph.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sink", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? IsSink { get; set; }

        /// <summary>
        /// Gets or sets the runtime errors attached to the component or its parameters.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("err", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<SchemaMessage>? Errors { get; set; }

        /// <summary>
        /// Gets or sets the runtime warnings attached to the component or its parameters.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("warn", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<SchemaMessage>? Warnings { get; set; }

        /// <summary>
        /// Gets or sets the component position.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("pos", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PositionData? Position { get; set; }

        /// <summary>
        /// Gets or sets the input port descriptors.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("in")] public List<CompressedPort> Inputs { get; set; } = new();

        /// <summary>
        /// Gets or sets the output port descriptors.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("out")] public List<CompressedPort> Outputs { get; set; } = new();
    }

    /// <summary>
    /// Neighbor in the new format.
    /// </summary>
    public class CompressedNeighborComponent
    {
        /// <summary>
        /// Gets or sets the instance identifier.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")] public string? InstanceGuid { get; set; }

        /// <summary>
        /// Gets or sets the reference identifier.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ref")] public string? SimpleId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name")] public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the nickname.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("nick")] public string? Nickname { get; set; }

        /// <summary>
        /// Gets or sets the neighbor relationship.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rel")] public string? Relationship { get; set; }

        /// <summary>
        /// Gets or sets the runtime errors attached to the neighbor. Uses the same shared shape as the main-node `err`.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("err", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<SchemaMessage>? Errors { get; set; }

        /// <summary>
        /// Gets or sets the runtime warnings attached to the neighbor. Uses the same shared shape as the main-node `warn`.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("warn", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<SchemaMessage>? Warnings { get; set; }

        /// <summary>
        /// Gets or sets the boundary input-port identity (with ': DataType') for downstream
        /// neighbours, so the LLM has an explicit address to wire into.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("in", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string>? InputPorts { get; set; }

        /// <summary>
        /// Gets or sets the boundary output-port identity (with ': DataType') for upstream
        /// neighbours, so the LLM has an explicit address to wire from.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("out", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string>? OutputPorts { get; set; }

        /// <summary>
        /// Gets or sets the boundary connection wire strings.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("connections")]
        public List<string> BoundaryConnections { get; set; } = new();
    }

    /// <summary>
    /// Stores 2D position data.
    /// </summary>
    public class PositionData
    {
        /// <summary>
        /// Gets or sets the x position.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("x")] public float X { get; set; }

        /// <summary>
        /// Gets or sets the y position.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("y")] public float Y { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="PositionData"/> class.
        /// </summary>
        public PositionData()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PositionData"/> class.
        /// </summary>
        /// <param name="x">The x position.</param>
        /// <param name="y">The y position.</param>
        public PositionData(float x, float y)
        {
            // Both coordinates are stored as given, with no rounding or clamping. With
            // Newtonsoft's default float formatting, a position such as (120.5, -40) is written as
            // {"x":120.5,"y":-40.0}. Negative values are legal, since canvas coordinates can lie
            // left of or above the origin.
            X = x;
            Y = y;
        }

        /// <summary>
        /// Creates from a point.
        /// </summary>
        /// <param name="point">The position.</param>
        public PositionData(PointF point)
        {
            // PointF already carries single-precision X and Y, so each component is copied across
            // with no conversion or loss. For example, new PointF(10.25f, 3f) becomes X = 10.25
            // and Y = 3. This constructor leaves any choice of reference point, such as a pivot or
            // the bounds' top-left corner, to the caller, and it stores only what it is given.
            X = point.X;
            Y = point.Y;
        }
    }

    /// <summary>
    /// Group definition in the new format.
    /// </summary>
    public class CompressedGroup
    {
        /// <summary>
        /// Gets or sets the instance identifier.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")] public string? InstanceGuid { get; set; }

        /// <summary>
        /// Gets or sets the reference identifier.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ref")] public string? SimpleId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name")] public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the nickname.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("nick", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? Nickname { get; set; }

        /// <summary>
        /// Gets or sets the child node ids.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("children")]
        public List<string> ChildNodeIds { get; set; } = new();
    }
}
