/*
 * Turns a Grasshopper document into a graph network. Build collects every document object, keeps
 * the components and free-standing parameters, and sorts them by dataflow layer. It gives each one
 * a readable simple id, then builds nodes, wire edges, group super nodes, the selection scope and
 * the overview, each step gated by a config flag. The simpleIds map and the counters dictionary
 * are shared by every step, so group ids continue the same numbering as node ids. Edges and
 * selection look nodes up in network.Nodes, so with BuildNodes off both come out empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using InlineChat.Logging;
using GH_Plugin.InlineChat.GraphNetwork.DataAnalysis;
using GH_Plugin.InlineChat.GraphNetwork.Extraction;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.GraphNetwork.Utils;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.GraphNetwork.Core
{
    /// <summary>
    /// Builds a DefinitionGraphNetwork from a Grasshopper document: one node per component or
    /// free-standing parameter, one edge per wire, one super node per group. Nodes always cover
    /// the whole document; the objects passed to Build only set the selection scope
    /// (SelectedComponentIds) that the schema extractors read.
    /// </summary>
    public class GraphNetworkBuilder
    {
        private const string CLASS_NAME = nameof(GraphNetworkBuilder);

        private readonly GH_Document _document;
        private readonly GraphNetworkBuildConfig _config;
        /// <summary>
        /// One extractor and one analyzer serve every node and parameter of a build.
        /// </summary>
        private readonly SourceExtractor _sourceExtractor = new SourceExtractor();
        private readonly DataStructureAnalyzer _dataAnalyzer = new DataStructureAnalyzer();

        public GraphNetworkBuilder(GH_Document document, GraphNetworkBuildConfig config)
        {
            _document = document;
            _config = config;
        }

        /// <summary>
        /// Null or empty selectedObjects scopes SelectedComponentIds to every node, none marked
        /// selected. A selected group brings its members (and its nested groups' members) into the
        /// selection.
        /// </summary>
        public DefinitionGraphNetwork Build(string userPrompt = "", List<IGH_DocumentObject> selectedObjects = null)
        {
            var network = new DefinitionGraphNetwork { UserPrompt = userPrompt };
            // This list also holds groups and other canvas objects; only components and parameters
            // become nodes below.
            var objects = DocumentMapper.GetAllObjects(_document);
            var groups = objects.OfType<GH_Group>().ToList();

            // Nodes are created in dataflow order (longest-path layer, then document order), so
            // simple ids count up from the sources.
            var nodeObjects = OrderTopologically(objects.Where(o => o is IGH_Component || o is IGH_Param).ToList());

            // Group ids are drawn from this same dictionary later, so a stem used by both nodes
            // and groups never yields the same id twice.
            var counters = new Dictionary<string, int>(StringComparer.Ordinal);
            // Ids are assigned even when BuildNodes is off, so super nodes can still list their
            // members by simple id.
            var simpleIds = new Dictionary<Guid, string>();
            foreach (var obj in nodeObjects)
                simpleIds[obj.InstanceGuid] = NextSimpleId(obj.Name, counters);

            if (_config.BuildNodes)
            {
                foreach (var obj in nodeObjects)
                    network.Nodes[obj.InstanceGuid] = BuildNode(obj, simpleIds[obj.InstanceGuid]);
            }

            if (_config.BuildEdges)
            {
                // The TryGetValue check skips objects with no node, which is every object when
                // BuildNodes is off.
                foreach (var obj in nodeObjects)
                {
                    if (network.Nodes.TryGetValue(obj.InstanceGuid, out var node))
                        BuildWires(obj, node, network, simpleIds);
                }
            }

            // Groups are numbered after all nodes. For example, after two sliders a group named
            // "Number Slider" becomes number_slider_3.
            if (_config.BuildSuperNodes)
                BuildSuperNodes(groups, network, simpleIds, counters);

            if (selectedObjects == null || selectedObjects.Count == 0)
            {
                network.SelectedComponentIds = nodeObjects.Select(o => o.InstanceGuid).ToList();
            }
            else
            {
                // Each selected object gets a fresh visited set, so a group reached from two
                // selected objects is walked twice; the HashSet keeps each id once.
                var selected = new HashSet<Guid>();
                foreach (var obj in selectedObjects)
                    AddToSelection(obj, network, selected, new HashSet<Guid>());
                // The selection is listed in dataflow order rather than the order in which objects
                // were passed, with duplicates removed.
                network.SelectedComponentIds = nodeObjects.Select(o => o.InstanceGuid).Where(selected.Contains).ToList();
                // Every id here is a key of Nodes, because AddToSelection adds only ids that Nodes
                // already holds.
                foreach (var id in network.SelectedComponentIds)
                    network.Nodes[id].IsSelected = true;
            }

            if (_config.GenerateOverview)
            {
                // TotalComponents counts document objects directly, while the other totals count
                // what was built, so they are zero when their config flag is off.
                network.Overview = new GraphOverview
                {
                    TotalComponents = nodeObjects.Count(o => o is IGH_Component),
                    TotalNodes = network.Nodes.Count,
                    TotalEdges = network.Edges.Count,
                    TotalGroups = network.SuperNodes.Count
                };
            }

            if (_config.EnableLogging)
            {
                DevelopmentLogger.LogInfo(CLASS_NAME,
                    $"Built graph: {network.Nodes.Count} nodes, {network.Edges.Count} edges, {network.SuperNodes.Count} groups, {network.SelectedComponentIds.Count} selected");
            }

            return network;
        }

        private List<IGH_DocumentObject> OrderTopologically(List<IGH_DocumentObject> nodeObjects)
        {
            // ToDictionary requires each InstanceGuid to occur only once in the list.
            var byGuid = nodeObjects.ToDictionary(o => o.InstanceGuid);
            // For each node id, the dependencies are the owners of the wires arriving at its
            // inputs. Self-references and owners outside this node set are left out.
            var layers = TopologicalOrderUtil.ComputeLongestPathLayers(
                byGuid.Keys,
                id => GetInputs(byGuid[id])
                    .SelectMany(ParameterMapper.GetSources)
                    .Select(Owner)
                    .Where(o => o != null && o.InstanceGuid != id && byGuid.ContainsKey(o.InstanceGuid))
                    .Select(o => o.InstanceGuid));

            // OrderBy is stable, so objects on one layer keep their document order.
            return nodeObjects.OrderBy(o => layers[o.InstanceGuid]).ToList();
        }

        private GraphNode BuildNode(IGH_DocumentObject obj, string simpleId)
        {
            var node = new GraphNode
            {
                ComponentId = obj.InstanceGuid,
                ComponentGuid = ComponentMapper.GetComponentGuid(obj).ToString(),
                InstanceGuid = obj.InstanceGuid,
                Name = ComponentMapper.GetName(obj),
                NickName = ComponentMapper.GetNickName(obj),
                Category = ComponentMapper.GetCategory(obj),
                Subcategory = ComponentMapper.GetSubCategory(obj),
                Description = ComponentMapper.GetDescription(obj),
                SimpleId = simpleId,
                Position = CanvasMapper.GetComponentPosition(obj),
                Size = obj.Attributes?.Bounds.Size ?? System.Drawing.SizeF.Empty,
                IsLocked = ComponentMapper.IsLocked(obj),
                IsEnabled = ComponentMapper.IsEnabled(obj),
                // Objects without a preview (sliders, panels) count as previewed, so only a
                // hidden preview is reported.
                PreviewEnabled = !ComponentMapper.IsHidden(obj),
                ErrorMessages = ComponentMapper.GetErrorMessages(obj),
                WarningMessages = ComponentMapper.GetWarningMessages(obj),
                SourceContent = _sourceExtractor.ExtractSourceContent(obj)
            };
            // The flags are derived from the message lists, so they always agree with them.
            node.HasErrors = node.ErrorMessages.Count > 0;
            node.HasWarnings = node.WarningMessages.Count > 0;

            bool isScript = ScriptMapper.IsScriptComponent(obj);
            if (isScript)
            {
                var (code, language) = ScriptMapper.ExtractScriptContent(obj);
                // An empty script body is stored as null rather than as an empty string.
                node.ScriptCode = string.IsNullOrEmpty(code) ? null : code;
                node.ScriptLanguage = language;
            }

            if (_config.IdentifyNodeTypes)
            {
                // Non-component objects are split by SourceContent: a parameter with extracted
                // source content is a "Source", and any other is a "Parameter". With
                // IdentifyNodeTypes off, NodeType stays null.
                node.NodeType = obj is IGH_Component
                    ? (isScript ? "Script" : "Component")
                    : (node.SourceContent != null ? "Source" : "Parameter");
            }

            // A free-standing parameter is its own single port on each side; it carries the
            // node's simple id as its nick and no name.
            bool standalone = !(obj is IGH_Component);
            // Ports are added in parameter order and line up index by index with InputParameters.
            // BuildWires calls GetInputs again and addresses IncomingPorts[i], so both calls must
            // yield the same list.
            foreach (var p in GetInputs(obj))
            {
                var info = BuildParameterInfo(p, standalone);
                node.InputParameters.Add(info);
                node.IncomingPorts.Add(BuildPort(info, standalone ? simpleId : null, isScript, isInput: true));
            }
            // Output ports line up with OutputParameters the same way, and BuildWires relies on
            // this for OutgoingPorts[i].
            foreach (var p in GetOutputs(obj))
            {
                var info = BuildParameterInfo(p, standalone);
                node.OutputParameters.Add(info);
                node.OutgoingPorts.Add(BuildPort(info, standalone ? simpleId : null, isScript, isInput: false));
            }

            return node;
        }

        /// <summary>
        /// A free-standing parameter's runtime messages are the node's own, so its port carries
        /// none (the schema would otherwise list each message once per side).
        /// </summary>
        private ParameterInfo BuildParameterInfo(IGH_Param p, bool standalone)
        {
            // Flatten and Graft both compare the data mapping string, so at most one of them is
            // true.
            var info = new ParameterInfo
            {
                Name = ParameterMapper.GetName(p),
                NickName = ParameterMapper.GetNickName(p),
                Description = ParameterMapper.GetDescription(p),
                IsOptional = ParameterMapper.IsOptional(p),
                Flatten = ParameterMapper.GetDataMapping(p) == "flatten",
                Graft = ParameterMapper.GetDataMapping(p) == "graft",
                Reverse = ParameterMapper.GetReverse(p),
                Simplify = ParameterMapper.GetSimplify(p),
                IsConnected = ParameterMapper.IsConnected(p),
                AccessType = ParameterMapper.GetAccess(p),
                ErrorMessages = standalone ? new List<string>() : ComponentMapper.GetErrorMessages(p),
                WarningMessages = standalone ? new List<string>() : ComponentMapper.GetWarningMessages(p)
            };
            info.HasErrors = info.ErrorMessages.Count > 0;
            info.HasWarnings = info.WarningMessages.Count > 0;

            // Without comprehensive info, TypeName, both data types, TypeHint and TreeStructure
            // stay null. BuildPort then gives DataType null and Tree "<Empty>".
            if (_config.CollectComprehensiveInfo)
            {
                info.TypeName = ParameterMapper.GetComprehensiveTypeInfo(p);
                info.GHDataType = p.TypeName;
                info.RhinoDataType = ParameterMapper.GetRhinoDataType(p);
                info.TypeHint = ParameterMapper.GetTypeHint(p);
                info.HasVolatileData = ParameterMapper.HasVolatileData(p);
                info.HasPersistentData = ParameterMapper.HasPersistentData(p);
                info.HasData = info.HasVolatileData || info.HasPersistentData;

                var volatileData = ParameterMapper.GetVolatileData(p);
                // The tree analysis runs only when volatile data exists; otherwise
                // DataArchitecture and TreeStructure stay unset.
                if (volatileData != null)
                {
                    var (architecture, tree) = _dataAnalyzer.AnalyzeDataArchitectureWithDetails(volatileData);
                    info.DataArchitecture = architecture;
                    info.TreeStructure = tree;
                }
            }

            return info;
        }

        private static CompressedPort BuildPort(ParameterInfo info, string standaloneId, bool isScript, bool isInput)
        {
            // Modifiers are always listed in this fixed order, regardless of the order in which
            // they were set on the parameter.
            var modifiers = new List<string>();
            if (info.Flatten) modifiers.Add("Flatten");
            if (info.Graft) modifiers.Add("Graft");
            if (info.Simplify) modifiers.Add("Simplify");
            if (info.Reverse) modifiers.Add("Reverse");

            // For a free-standing parameter, Nick is the node's simple id and Name is null. Access
            // is given only on script inputs, where Capitalize turns "list" into "List".
            return new CompressedPort
            {
                Nick = standaloneId ?? info.NickName,
                Name = standaloneId == null ? info.Name : null,
                Description = string.IsNullOrEmpty(info.Description) ? null : info.Description,
                DataType = !string.IsNullOrEmpty(info.RhinoDataType) ? info.RhinoDataType : info.GHDataType,
                Tree = DescribeTree(info.TreeStructure),
                Access = isScript && isInput ? Capitalize(info.AccessType) : null,
                TypeHint = isScript ? info.TypeHint : null,
                Modifiers = modifiers.Count > 0 ? modifiers : null
            };
        }

        // "<Reg, Paths:1, Items:3/path, PathRange:{0}>", or "<Empty>" when no data flows.
        private static string DescribeTree(TreeStructureInfo tree)
        {
            if (tree == null || tree.PathCount == 0 || tree.TotalDataCount == 0) return "<Empty>";
            // A per-path count is given only when the items divide evenly. With 2 paths and 6
            // items this gives "Items:3/path", while 7 items or an irregular tree give "Items:7
            // total".
            bool even = tree.IsRegularTree && tree.TotalDataCount % tree.PathCount == 0;
            string items = even ? $"{tree.TotalDataCount / tree.PathCount}/path" : $"{tree.TotalDataCount} total";
            return $"<{(tree.IsRegularTree ? "Reg" : "Irreg")}, Paths:{tree.PathCount}, Items:{items}, PathRange:{string.Join("-", tree.PathRange)}>";
        }

        /// <summary>
        /// Adds one edge per wire arriving at the object's inputs, and fills the node's port
        /// references and edge strings on both sides.
        /// </summary>
        private static void BuildWires(IGH_DocumentObject obj, GraphNode node, DefinitionGraphNetwork network, Dictionary<Guid, string> simpleIds)
        {
            // Edges are created only from the input side, so each wire yields exactly one
            // GraphEdge.
            var inputs = GetInputs(obj);
            for (int i = 0; i < inputs.Count; i++)
            {
                var refs = new List<string>();
                foreach (var source in ParameterMapper.GetSources(inputs[i]))
                {
                    var owner = Owner(source);
                    // A source whose owner has no simple id is skipped: it has no edge and no ref.
                    if (owner == null || !simpleIds.TryGetValue(owner.InstanceGuid, out var ownerId)) continue;
                    string sourceRef = PortRef(owner, ownerId, source);
                    // A component input is referenced as "addition_1.A", while a free-standing
                    // parameter target is referenced by its simple id alone.
                    string targetRef = PortRef(obj, node.SimpleId, inputs[i]);
                    refs.Add(sourceRef);
                    // For a slider wired into input A of addition_1, ConnectionString is
                    // "number_slider_1>addition_1.A".
                    network.Edges.Add(new GraphEdge
                    {
                        SourceComponentId = ownerId,
                        TargetComponentId = node.SimpleId,
                        SourceParamName = ParameterMapper.GetName(source),
                        TargetParamName = ParameterMapper.GetName(inputs[i]),
                        ConnectionString = $"{sourceRef}>{targetRef}"
                    });
                }
                // Ports without any wire keep From as null and add no IncomingEdges entry.
                if (refs.Count == 0) continue;
                node.IncomingPorts[i].From = refs;
                node.IncomingEdges.Add(FormatEdge(node.IncomingPorts[i].Nick, "<<", refs));
            }

            var outputs = GetOutputs(obj);
            // Output wires only fill To and OutgoingEdges; their GraphEdge was already made from
            // the recipient's input side.
            for (int i = 0; i < outputs.Count; i++)
            {
                var refs = new List<string>();
                foreach (var recipient in ParameterMapper.GetRecipients(outputs[i]))
                {
                    var owner = Owner(recipient);
                    if (owner != null && simpleIds.TryGetValue(owner.InstanceGuid, out var ownerId))
                        refs.Add(PortRef(owner, ownerId, recipient));
                }
                if (refs.Count == 0) continue;
                node.OutgoingPorts[i].To = refs;
                node.OutgoingEdges.Add(FormatEdge(node.OutgoingPorts[i].Nick, ">>", refs));
            }
        }

        /// <summary>
        /// "Nick &lt;&lt; ref" for one reference, "Nick &lt;&lt; [ref, ref]" for several; the schema
        /// extractor recognises these markers when it tags references outside the selection.
        /// </summary>
        internal static string FormatEdge(string nick, string marker, List<string> refs)
            => refs.Count == 1 ? $"{nick} {marker} {refs[0]}" : $"{nick} {marker} [{string.Join(", ", refs)}]";

        private static void BuildSuperNodes(List<GH_Group> groups, DefinitionGraphNetwork network,
            Dictionary<Guid, string> simpleIds, Dictionary<string, int> counters)
        {
            // Group ids continue the counters used for nodes; for example, two unnamed groups
            // after no other unnamed object become object_1 and object_2.
            var groupIds = groups.ToDictionary(g => g.InstanceGuid, g => NextSimpleId(g.Name, counters));
            var parentOf = new Dictionary<Guid, Guid>();

            foreach (var group in groups)
            {
                // A group without attributes gets an empty position and size.
                var bounds = group.Attributes?.Bounds ?? System.Drawing.RectangleF.Empty;
                var superNode = new SuperNode
                {
                    InstanceGuid = group.InstanceGuid,
                    Name = group.Name,
                    NickName = GroupMapper.GetGroupName(group),
                    SimpleId = groupIds[group.InstanceGuid],
                    Position = bounds.Location,
                    Size = bounds.Size
                };
                foreach (var member in GroupMapper.GetGroupMembers(group))
                {
                    // A nested group is kept as a child group, not as a node. If several groups
                    // list it, the last one seen becomes its parent in parentOf.
                    if (member is GH_Group inner && groupIds.TryGetValue(inner.InstanceGuid, out var innerId))
                    {
                        superNode.ChildGroupIds.Add(innerId);
                        parentOf[inner.InstanceGuid] = group.InstanceGuid;
                    }
                    else if (member != null && simpleIds.ContainsKey(member.InstanceGuid))
                    {
                        superNode.ChildNodeIds.Add(simpleIds[member.InstanceGuid]);
                    }
                }
                network.SuperNodes[group.InstanceGuid] = superNode;
            }

            // A node sits in its innermost group: of the groups listing it, the most deeply nested.
            int Depth(Guid g) { int d = 0; var seen = new HashSet<Guid>(); while (parentOf.TryGetValue(g, out g) && seen.Add(g)) d++; return d; }
            // When group A holds group B and both list a node, Depth(A) is 0 and Depth(B) is 1, so
            // the node gets B. When several groups have equal depth, the stable sort keeps the
            // first in SuperNodes order.
            foreach (var node in network.Nodes.Values)
            {
                node.ParentGroupId = network.SuperNodes.Values
                    .Where(s => s.ChildNodeIds.Contains(node.SimpleId))
                    .OrderByDescending(s => Depth(s.InstanceGuid))
                    .Select(s => s.SimpleId)
                    .FirstOrDefault();
            }
        }

        private static void AddToSelection(IGH_DocumentObject obj, DefinitionGraphNetwork network, HashSet<Guid> selected, HashSet<Guid> visitedGroups)
        {
            if (obj == null) return;
            if (obj is GH_Group group)
            {
                // The visited set stops the walk when groups contain each other in a loop.
                if (!visitedGroups.Add(group.InstanceGuid)) return;
                foreach (var member in GroupMapper.GetGroupMembers(group))
                    AddToSelection(member, network, selected, visitedGroups);
            }
            else if (network.Nodes.ContainsKey(obj.InstanceGuid))
            {
                selected.Add(obj.InstanceGuid);
            }
        }

        private static List<IGH_Param> GetInputs(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component component) return ComponentMapper.GetInputParameters(component);
            // Value controls have no input grip; every other free-standing parameter (panel,
            // geometry parameters) can receive wires.
            if (obj is IGH_Param param && !(ComponentMapper.IsNumberSlider(obj) || ComponentMapper.IsBooleanToggle(obj)
                || ComponentMapper.IsValueList(obj) || ComponentMapper.IsMDSlider(obj) || ComponentMapper.IsColourComponent(obj)))
                return new List<IGH_Param> { param };
            // Objects that are neither components nor parameters have no ports.
            return new List<IGH_Param>();
        }

        private static List<IGH_Param> GetOutputs(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component component) return ComponentMapper.GetOutputParameters(component);
            // Every free-standing parameter, including value controls without an input, has its
            // own single output.
            if (obj is IGH_Param param) return new List<IGH_Param> { param };
            return new List<IGH_Param>();
        }

        // The component owning a parameter; a free-standing parameter owns itself.
        private static IGH_DocumentObject Owner(IGH_Param param) => param?.Attributes?.GetTopLevel?.DocObject;

        /// <summary>
        /// A component's port is addressed as "SimpleId.Nick", and a free-standing parameter by its
        /// simple id alone, since it is its own only port.
        /// </summary>
        private static string PortRef(IGH_DocumentObject owner, string ownerId, IGH_Param param)
            => owner is IGH_Component ? $"{ownerId}.{ParameterMapper.GetNickName(param)}" : ownerId;

        // "Number Slider" gives number_slider_1, number_slider_2, ...
        private static string NextSimpleId(string name, Dictionary<string, int> counters)
        {
            // "Number Slider" becomes "number_slider", and runs of any other characters collapse
            // to one underscore. A name with no letters or digits falls back to "object".
            var stem = Regex.Replace((name ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
            if (stem.Length == 0) stem = "object";
            // A missing stem leaves n at 0, so the first id of each stem ends in _1.
            counters.TryGetValue(stem, out int n);
            counters[stem] = ++n;
            return $"{stem}_{n}";
        }

        /// <summary>
        /// Only the first character is changed; null and empty strings are returned as they are.
        /// </summary>
        private static string Capitalize(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
