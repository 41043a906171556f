/*
 * Turns a DefinitionGraphNetwork into JSON-ready schema records in four shapes: a compressed
 * schema, an explain schema, a script listing and an edit schema, plus a wrapper pairing the edit
 * schema with the script listing. Each extractor first picks the nodes in scope from
 * SelectedComponentIds and copies node fields into schema records. It also tags edge references
 * whose component lies outside that scope with " [neighbour]". All but the script listing then
 * order components by dataflow layer and SimpleId and add the groups touching the scope, and the
 * compressed and edit schemas also collect boundary neighbours keyed by SimpleId. Only the ToJson
 * overloads turn a schema into text, and their null-dropping rules differ by schema kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Utils;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.GraphNetwork.Schema
{
    /// <summary>
    /// Stateless: each method works only on its arguments, and the one static field is a read-only
    /// set, so the extractors can be called in any order.
    /// </summary>
    public static class GraphNetworkSchemaExtractor
    {
        // Categories outside this native set are serialized explicitly.
        private static readonly HashSet<string> NativeCategories = new HashSet<string>(
            new[] { "Params", "Maths", "Sets", "Vector", "Curve", "Surface", "Mesh",
                    "Intersect", "Transform", "Display" },
            StringComparer.Ordinal);

        /// <summary>
        /// The scope is the explicit selection only. With nothing selected, the component list is
        /// empty and no neighbours are collected, so the serialized result carries the note instead
        /// of the legend. Any exception here is logged and rethrown, whereas the ordering, flag and
        /// neighbour helpers log and carry on.
        /// </summary>
        public static CompressedSchema ExtractSchema(DefinitionGraphNetwork network)
        {
            try
            {
                CompressedSchema schema = CompressedSchema.Create();
                var selectedIds = new HashSet<Guid>(network.SelectedComponentIds);

                // Get selected nodes only (scope)
                var nodeList = selectedIds.Any()
                    ? network.Nodes.Values.Where(n => selectedIds.Contains(n.InstanceGuid)).ToList()
                    : Enumerable.Empty<GraphNode>().ToList();

                // Built from the scoped nodes so AnnotatePortBoundary can tag port references to
                // any component outside them with " [neighbour]".
                var includedSimpleIds = new HashSet<string>(nodeList.Select(n => n.SimpleId), StringComparer.Ordinal);

                // Build compressed components
                foreach (var node in nodeList)
                {
                    // Messages are built before the record so that empty lists can be mapped to
                    // null and left out of the JSON.
                    var (errs, warns) = BuildAttributedMessages(node);
                    // Fields holding their usual value are set to null so they drop out of the
                    // JSON: enabled or previewed components carry no flag, native categories no
                    // category, and empty strings become null. A disabled component gets IsEnabled
                    // false, which is still written because the default of bool? is null. Ports
                    // are cloned before tagging, so the network's own From and To lists are not
                    // rewritten.
                    var compNode = new CompressedComponent
                    {
                        InstanceGuid = node.InstanceGuid.ToString(),
                        SimpleId = node.SimpleId,
                        Name = node.Name,
                        Nickname = node.NickName,
                        Inputs = node.IncomingPorts != null && node.IncomingPorts.Count > 0
                            ? node.IncomingPorts.Select(p => AnnotatePortBoundary(ClonePort(p), includedSimpleIds)).ToList()
                            : new List<CompressedPort>(),
                        Outputs = node.OutgoingPorts != null && node.OutgoingPorts.Count > 0
                            ? node.OutgoingPorts.Select(p => AnnotatePortBoundary(ClonePort(p), includedSimpleIds)).ToList()
                            : new List<CompressedPort>(),
                        Description = !string.IsNullOrEmpty(node.Description) ? node.Description : null,
                        IsEnabled = node.IsEnabled ? (bool?)null : false,
                        PreviewEnabled = node.PreviewEnabled ? (bool?)null : false,
                        Category = NativeCategories.Contains(node.Category) ? null : node.Category,
                        Value = !string.IsNullOrEmpty(node.SourceContent) ? node.SourceContent : null,
                        ScriptCode = !string.IsNullOrEmpty(node.ScriptCode) ? node.ScriptCode : null,
                        ParentGroupId = !string.IsNullOrEmpty(node.ParentGroupId) ? node.ParentGroupId : null,
                        Errors = errs.Count > 0 ? errs : null,
                        Warnings = warns.Count > 0 ? warns : null
                    };
                    schema.Components.Add(compNode);
                }

                // The order must be set before the sort below reads TopologicalOrder; the flags
                // and Position set by the next call do not depend on it.
                ComputeTopologicalOrder(schema.Components, network);
                ComputeSourceAndSinkFlags(schema.Components, network, selectedIds, nodeList);

                // Ties within a layer break by ordinal SimpleId, so the output is deterministic: A
                // at layer 0 and C and B at layer 1 sort as A, B, C.
                schema.Components.Sort((a, b) => {
                    int ord = a.TopologicalOrder.CompareTo(b.TopologicalOrder);
                    return ord != 0 ? ord : StringComparer.Ordinal.Compare(a.SimpleId, b.SimpleId);
                });

                // Extract neighbor components (incoming boundary sources, outgoing boundary targets)
                if (selectedIds.Any())
                {
                    // Neighbours are stored only when at least one exists, so Neighbors otherwise
                    // stays null and is left out of the JSON.
                    var neighbors = ExtractNeighborComponents(network, selectedIds);
                    if (neighbors.Any()) schema.Neighbors = neighbors;
                }

                // Only groups with a selected direct child node are listed here; nested groups are
                // not followed, unlike GroupsInScope.
                ExtractCompressedGroups(schema, network, selectedIds);

                return schema;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("CompressedSchemaExtraction", ex, "Failed to extract compressed schema");
                // Rethrowing keeps the original stack trace, and callers receive no partial
                // schema.
                throw;
            }
        }

        /// <summary>
        /// Binds the generic layering to the SimpleId and TopologicalOrder of CompressedComponent.
        /// </summary>
        private static void ComputeTopologicalOrder(List<CompressedComponent> components, DefinitionGraphNetwork network)
        {
            ComputeTopologicalOrderFromEdges(
                components,
                c => c.SimpleId,
                (c, o) => c.TopologicalOrder = o,
                network,
                "TopologicalSort");
        }

        // Longest-path layering on the directed dataflow, edges only among the
        // supplied nodes (bounded to the selection), so serialization order
        // reflects dataflow depth. On failure the order falls back to input order.
        private static void ComputeTopologicalOrderFromEdges<T>(
            List<T> components,
            Func<T, string> getId,
            Action<T, int> setOrder,
            DefinitionGraphNetwork network,
            string logTag)
        {
            // A null or empty list returns before the network is touched.
            if (components == null || !components.Any()) return;
            try
            {
                // Duplicate ids collapse into one entry, and components sharing an id then receive
                // the same layer.
                var nodeIds = new HashSet<string>(components.Select(getId));
                // Every id gets an entry, even with no incoming edges, so the incoming[id] lookup
                // passed to the layering call finds a set for every id.
                var incoming = nodeIds.ToDictionary(id => id, _ => new HashSet<string>());
                foreach (var edge in network.Edges)
                {
                    // Edges with a blank end, self-loops and edges leaving the set are dropped. A
                    // self-loop would make a node its own predecessor, and an edge leaving the set
                    // would index a key the dictionary lacks.
                    if (string.IsNullOrEmpty(edge.SourceComponentId) || string.IsNullOrEmpty(edge.TargetComponentId)) continue;
                    if (edge.SourceComponentId == edge.TargetComponentId) continue;
                    if (!nodeIds.Contains(edge.SourceComponentId) || !nodeIds.Contains(edge.TargetComponentId)) continue;
                    // A set, so parallel wires between the same two components count as one
                    // predecessor.
                    incoming[edge.TargetComponentId].Add(edge.SourceComponentId);
                }

                // With A→B, B→C and A→C, longest-path layering places C at 2 rather than 1,
                // because its longest chain of predecessors has two steps.
                var layer = TopologicalOrderUtil.ComputeLongestPathLayers(
                    nodeIds,
                    id => incoming[id],
                    StringComparer.Ordinal);

                // Each component reads its layer through its id, so components sharing an id share
                // a layer.
                foreach (var c in components) setOrder(c, layer[getId(c)]);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(logTag, ex, "Failed to compute topological order");
                // The fallback order is the list index, such as 0, 1, 2 for three components, so
                // the later sort by order keeps the incoming list order.
                for (int i = 0; i < components.Count; i++) setOrder(components[i], i);
            }
        }

        /// <summary>
        /// Marks each scoped component as a source when no wire from another selected component
        /// enters it, and as a sink when none leaves it to one. It also copies the canvas position.
        /// Both flags are true or null, never false, so the JSON lists only the true ones.
        /// </summary>
        private static void ComputeSourceAndSinkFlags(
            List<CompressedComponent> components,
            DefinitionGraphNetwork network,
            HashSet<Guid> selectedIds,
            List<GraphNode> nodeList)
        {
            try
            {
                // ToDictionary throws on a repeated SimpleId; the catch then logs the failure and
                // leaves flags and positions unset for every component.
                var byId = components.ToDictionary(c => c.SimpleId, c => c);
                var nodeById = nodeList.ToDictionary(n => n.SimpleId, n => n);

                // Track nodes with incoming/outgoing edges within the selection
                var hasIncomingWithinSelection = new HashSet<string>();
                var hasOutgoingWithinSelection = new HashSet<string>();

                foreach (var edge in network.Edges)
                {
                    // Edge ends are resolved by SimpleId, and selection membership is then tested
                    // with each node's ComponentId against the selected Guids. Edges with an end
                    // that does not resolve are skipped.
                    var sourceNode = network.GetNodeBySimpleId(edge.SourceComponentId);
                    var targetNode = network.GetNodeBySimpleId(edge.TargetComponentId);

                    if (sourceNode == null || targetNode == null) continue;

                    bool sourceInSelection = selectedIds.Contains(sourceNode.ComponentId);
                    bool targetInSelection = selectedIds.Contains(targetNode.ComponentId);

                    // Only wires with both ends in the selection count, so a component fed only
                    // from outside the selection is still a source.
                    if (sourceInSelection && targetInSelection)
                    {
                        hasOutgoingWithinSelection.Add(edge.SourceComponentId);
                        hasIncomingWithinSelection.Add(edge.TargetComponentId);
                    }
                }

                // Set flags
                foreach (var comp in components)
                {
                    bool hasIncoming = hasIncomingWithinSelection.Contains(comp.SimpleId);
                    bool hasOutgoing = hasOutgoingWithinSelection.Contains(comp.SimpleId);

                    comp.IsSource = !hasIncoming ? (bool?)true : null;
                    comp.IsSink = !hasOutgoing ? (bool?)true : null;

                    // Position comes from the GraphNode, not from the component record, hence the
                    // second lookup.
                    if (nodeById.TryGetValue(comp.SimpleId, out var node))
                    {
                        comp.Position = new PositionData(node.Position);
                    }
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceSinkComputation", ex, "Failed to compute source/sink flags");
            }
        }

        /// <summary>
        /// Collects the components just outside the selection that share a wire with it, one record
        /// per SimpleId. An edge from outside into the selection makes its source "upstream", and
        /// an edge from inside to outside makes its target "downstream"; a component seen both ways
        /// becomes "both". Edges with both ends inside or both ends outside are ignored. On an
        /// exception, the neighbours found so far are still returned.
        /// </summary>
        private static List<CompressedNeighborComponent> ExtractNeighborComponents(
            DefinitionGraphNetwork network,
            HashSet<Guid> selectedIds)
        {
            var neighbors = new Dictionary<string, CompressedNeighborComponent>();

            try
            {
                foreach (var edge in network.Edges)
                {
                    var sourceNode = network.GetNodeBySimpleId(edge.SourceComponentId);
                    var targetNode = network.GetNodeBySimpleId(edge.TargetComponentId);

                    if (sourceNode == null || targetNode == null) continue;

                    bool sourceInSelection = selectedIds.Contains(sourceNode.ComponentId);
                    bool targetInSelection = selectedIds.Contains(targetNode.ComponentId);

                    if (!sourceInSelection && targetInSelection)
                    {
                        // The first sighting builds the record with its ports and messages; later
                        // sightings from the same side only add their connection string.
                        if (!neighbors.TryGetValue(sourceNode.SimpleId, out var neighbor))
                        {
                            neighbor = new CompressedNeighborComponent
                            {
                                InstanceGuid = sourceNode.InstanceGuid.ToString(),
                                SimpleId = sourceNode.SimpleId,
                                Name = sourceNode.Name,
                                Nickname = sourceNode.NickName,
                                Relationship = "upstream"
                            };
                            AttachNeighborPorts(neighbor, sourceNode);
                            AttachNeighborMessages(neighbor, sourceNode);
                            neighbors[sourceNode.SimpleId] = neighbor;
                        }
                        else if (neighbor.Relationship == "downstream")
                        {
                            // The component was seen downstream and is now upstream, so ports are
                            // attached again to add the output ports the downstream pass skipped;
                            // messages are not attached a second time.
                            neighbor.Relationship = "both";
                            AttachNeighborPorts(neighbor, sourceNode);
                        }

                        // Every boundary edge adds its connection string, so a neighbour wired
                        // twice into the selection lists both wires.
                        if (!string.IsNullOrEmpty(edge.ConnectionString))
                            neighbor.BoundaryConnections.Add(edge.ConnectionString);
                    }
                    else if (sourceInSelection && !targetInSelection)
                    {
                        if (!neighbors.TryGetValue(targetNode.SimpleId, out var neighbor))
                        {
                            neighbor = new CompressedNeighborComponent
                            {
                                InstanceGuid = targetNode.InstanceGuid.ToString(),
                                SimpleId = targetNode.SimpleId,
                                Name = targetNode.Name,
                                Nickname = targetNode.NickName,
                                Relationship = "downstream"
                            };
                            AttachNeighborPorts(neighbor, targetNode);
                            AttachNeighborMessages(neighbor, targetNode);
                            neighbors[targetNode.SimpleId] = neighbor;
                        }
                        else if (neighbor.Relationship == "upstream")
                        {
                            // Mirror of the upstream case: the second pass adds the input ports,
                            // while the output entries already present are skipped as duplicates.
                            neighbor.Relationship = "both";
                            AttachNeighborPorts(neighbor, targetNode);
                        }

                        if (!string.IsNullOrEmpty(edge.ConnectionString))
                            neighbor.BoundaryConnections.Add(edge.ConnectionString);
                    }
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("NeighborExtraction", ex, "Failed to extract neighbor components");
            }

            // Sorted upstream, then both, then downstream, and within each by ordinal SimpleId, so
            // repeated runs give the same list.
            return neighbors.Values
                .OrderBy(n => RelationshipOrder(n.Relationship))
                .ThenBy(n => n.SimpleId, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Unknown labels sort after the three known ones.
        /// </summary>
        private static int RelationshipOrder(string relationship)
        {
            switch (relationship)
            {
                case "upstream": return 0;
                case "both": return 1;
                case "downstream": return 2;
                default: return 3;
            }
        }

        // Neighbor port maps depend on relationship: an upstream neighbor
        // exposes its outputs, a downstream neighbor its inputs, and a
        // neighbor on both sides ("both") exposes its full port surface.
        private static void AttachNeighborPorts(CompressedNeighborComponent neighbor, GraphNode node)
        {
            // A null node leaves the port lists as they were.
            if (node == null) return;

            // For "both", both flags are true, so a call adds outputs and inputs; the Contains
            // checks keep a repeated call from duplicating entries.
            bool feedsSelection = neighbor.Relationship == "upstream"   || neighbor.Relationship == "both";
            bool consumedBySelection = neighbor.Relationship == "downstream" || neighbor.Relationship == "both";

            if (feedsSelection && node.OutputParameters != null && node.OutputParameters.Count > 0)
            {
                // The list is created only when there are ports to add, so a neighbour without
                // them keeps a null list.
                if (neighbor.OutputPorts == null) neighbor.OutputPorts = new List<string>();
                foreach (var p in node.OutputParameters)
                {
                    if (p == null) continue;
                    string entry = FormatNeighborPortEntry(p);
                    // Entries are compared as whole formatted strings, so two parameters with the
                    // same nick, name and type appear once.
                    if (!string.IsNullOrEmpty(entry) && !neighbor.OutputPorts.Contains(entry))
                        neighbor.OutputPorts.Add(entry);
                }
            }

            if (consumedBySelection && node.InputParameters != null && node.InputParameters.Count > 0)
            {
                if (neighbor.InputPorts == null) neighbor.InputPorts = new List<string>();
                foreach (var p in node.InputParameters)
                {
                    if (p == null) continue;
                    string entry = FormatNeighborPortEntry(p);
                    if (!string.IsNullOrEmpty(entry) && !neighbor.InputPorts.Contains(entry))
                        neighbor.InputPorts.Add(entry);
                }
            }
        }

        // NickName (Name): Type
        private static string FormatNeighborPortEntry(ParameterInfo p)
        {
            // The type falls back from RhinoDataType to TypeHint to GHDataType; for example, nick
            // "C", name "Curve" and RhinoDataType "NurbsCurve" give "C (Curve): NurbsCurve".
            string name = p.Name ?? string.Empty;
            string nick = p.NickName ?? string.Empty;
            string type = !string.IsNullOrEmpty(p.RhinoDataType) ? p.RhinoDataType
                        : (!string.IsNullOrEmpty(p.TypeHint) ? p.TypeHint
                        : (p.GHDataType ?? string.Empty));

            // With neither a name nor a nick, the entry is null and the caller skips it, even when
            // a type is known.
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(nick)) return null;

            // A missing nick, or a nick equal to the name, shows the name alone: nick "Curve" with
            // name "Curve" gives "Curve". A missing name shows the nick alone.
            string label = string.IsNullOrEmpty(nick) || string.Equals(nick, name, StringComparison.Ordinal)
                ? name
                : (string.IsNullOrEmpty(name) ? nick : $"{nick} ({name})");

            // Without any type, the label stands alone with no trailing colon.
            return string.IsNullOrEmpty(type) ? label : $"{label}: {type}";
        }

        // Neighbours carry the same attributed errors and warnings as
        // selected components.
        private static void AttachNeighborMessages(CompressedNeighborComponent neighbor, GraphNode node)
        {
            if (node == null) return;
            // Only non-empty lists are assigned, so Errors and Warnings otherwise stay as the
            // record left them.
            var (errs, warns) = BuildAttributedMessages(node);
            if (errs.Count > 0) neighbor.Errors = errs;
            if (warns.Count > 0) neighbor.Warnings = warns;
        }

        /// <summary>
        /// Finds each child by a linear search over all nodes and stops at the first selected
        /// child. Matching groups are copied with a fresh child list, and a null list becomes an
        /// empty one.
        /// </summary>
        private static void ExtractCompressedGroups(CompressedSchema schema, DefinitionGraphNetwork network, HashSet<Guid> selectedIds)
        {
            // With no SuperNodes map there are no groups, and Groups stays the empty list created
            // with the schema.
            if (network.SuperNodes == null) return;
            foreach (var sn in network.SuperNodes.Values)
            {
                bool containsSelected = false;
                if (sn.ChildNodeIds != null)
                {
                    foreach (var childSimpleId in sn.ChildNodeIds)
                    {
                        var node = network.Nodes.Values.FirstOrDefault(n => n.SimpleId == childSimpleId);
                        if (node != null && selectedIds.Contains(node.InstanceGuid))
                        {
                            containsSelected = true;
                            break;
                        }
                    }
                }
                if (containsSelected)
                {
                    schema.Groups.Add(new CompressedGroup
                    {
                        Name = sn.Name,
                        Nickname = !string.IsNullOrEmpty(sn.NickName) ? sn.NickName : null,
                        SimpleId = sn.SimpleId,
                        InstanceGuid = sn.InstanceGuid.ToString(),
                        ChildNodeIds = sn.ChildNodeIds != null ? new List<string>(sn.ChildNodeIds) : new List<string>()
                    });
                }
            }
        }

        /// <summary>
        /// Explain covers the selection only, so with nothing selected the schema is empty. Order,
        /// source/sink flags and the [neighbour] tags on edges are relative to the selection.
        /// </summary>
        public static ExplainSchema ExtractExplainSchema(DefinitionGraphNetwork network)
        {
            var schema = new ExplainSchema();
            // With allWhenNoneSelected false, an empty selection gives no nodes, and a node in
            // SelectedComponentIds must also have IsSelected set.
            var nodes = ScopeNodes(network, allWhenNoneSelected: false);
            var included = new HashSet<string>(nodes.Select(n => n.SimpleId), StringComparer.Ordinal);
            // The flags come from wires between included nodes. IsSource and IsSink are plain
            // bools here, so false is written too, unlike the true-or-null flags of the edit
            // schema.
            var (hasIncoming, hasOutgoing) = WiresWithin(network, included);

            foreach (var node in nodes)
            {
                // ParentGroupId is copied as it is, so an empty string is written rather than
                // dropped. Incoming edges are copied with outside references tagged, and a null
                // list gives an empty one.
                schema.Components.Add(new ExplainComponent
                {
                    Name = node.Name,
                    SimpleId = node.SimpleId,
                    Description = !string.IsNullOrEmpty(node.Description) ? node.Description : null,
                    ParentGroupId = node.ParentGroupId,
                    ScriptCode = !string.IsNullOrEmpty(node.ScriptCode) ? node.ScriptCode : null,
                    SourceContent = !string.IsNullOrEmpty(node.SourceContent) ? node.SourceContent : null,
                    IsSource = !hasIncoming.Contains(node.SimpleId),
                    IsSink = !hasOutgoing.Contains(node.SimpleId),
                    IncomingEdges = (node.IncomingEdges ?? new List<string>()).Select(e => AnnotateBoundaryReferences(e, included)).ToList()
                });
            }

            // Layers come from wires among the included nodes only, and ties are broken by ordinal
            // SimpleId as in ExtractSchema.
            ComputeTopologicalOrderFromEdges(schema.Components, c => c.SimpleId, (c, o) => c.TopologicalOrder = o, network, "ExplainTopologicalSort");
            schema.Components = schema.Components
                .OrderBy(c => c.TopologicalOrder)
                .ThenBy(c => c.SimpleId, StringComparer.Ordinal)
                .ToList();

            // The groups listed are those holding an included node directly or through nested
            // groups, and each keeps both its child node and child group ids.
            foreach (var sn in GroupsInScope(network, included))
            {
                schema.Groups.Add(new ExplainGroup
                {
                    Name = GroupLabel(sn),
                    SimpleId = sn.SimpleId,
                    ChildNodeIds = new List<string>(sn.ChildNodeIds),
                    ChildGroupIds = new List<string>(sn.ChildGroupIds)
                });
            }

            return schema;
        }

        /// <summary>
        /// Lists the script components in scope: the selection, or the whole canvas when nothing
        /// is selected. Edge references to anything not listed end in " [neighbour]".
        /// </summary>
        public static ScriptSchema ExtractScriptSchema(DefinitionGraphNetwork network)
        {
            var schema = new ScriptSchema();
            // The scope is filtered to nodes with a script language, and included holds only these
            // nodes. A wire to a non-script component inside the selection is therefore still
            // tagged " [neighbour]".
            var scripts = ScopeNodes(network, allWhenNoneSelected: true)
                .Where(n => !string.IsNullOrEmpty(n.ScriptLanguage))
                .ToList();
            var included = new HashSet<string>(scripts.Select(n => n.SimpleId), StringComparer.Ordinal);

            foreach (var node in scripts)
            {
                // Message lists are copied into new lists, with null becoming empty, so the schema
                // holds no list that belongs to the network.
                schema.Components.Add(new ScriptComponent
                {
                    InstanceGuid = node.InstanceGuid.ToString(),
                    SimpleId = node.SimpleId,
                    Name = node.Name,
                    NickName = node.NickName,
                    Language = node.ScriptLanguage,
                    ScriptCode = node.ScriptCode,
                    Inputs = node.InputParameters.Select(ToScriptParameter).ToList(),
                    Outputs = node.OutputParameters.Select(ToScriptParameter).ToList(),
                    IncomingEdges = (node.IncomingEdges ?? new List<string>()).Select(e => AnnotateBoundaryReferences(e, included)).ToList(),
                    OutgoingEdges = (node.OutgoingEdges ?? new List<string>()).Select(e => AnnotateBoundaryReferences(e, included)).ToList(),
                    HasErrors = node.HasErrors,
                    ErrorMessages = new List<string>(node.ErrorMessages ?? new List<string>()),
                    HasWarnings = node.HasWarnings,
                    WarningMessages = new List<string>(node.WarningMessages ?? new List<string>())
                });
            }

            return schema;
        }

        /// <summary>
        /// The definition in edit form plus its script components, both over the selection or,
        /// with nothing selected, the whole canvas.
        /// </summary>
        public static ScriptOrchestrateSchema ExtractScriptOrchestrateSchema(DefinitionGraphNetwork network)
            => new ScriptOrchestrateSchema
            {
                Definition = ExtractEditSchema(network),
                ScriptComponents = ExtractScriptSchema(network)
            };

        /// <summary>
        /// Edit-form schema over the selection (with its boundary neighbours), or over the whole
        /// canvas when nothing is selected. Ports are strings: the nick alone when unwired,
        /// otherwise the wire string with [neighbour] tags.
        /// </summary>
        public static CompressedEditSchema ExtractEditSchema(DefinitionGraphNetwork network)
        {
            var schema = CompressedEditSchema.Create();
            // With a selection, the nodes taken are those whose InstanceGuid is selected, whether
            // or not IsSelected is set; with none, every node is taken.
            var nodes = ScopeNodes(network, allWhenNoneSelected: true);
            var included = new HashSet<string>(nodes.Select(n => n.SimpleId), StringComparer.Ordinal);
            var (hasIncoming, hasOutgoing) = WiresWithin(network, included);

            foreach (var node in nodes)
            {
                // The flags are true or null, so only true ones are written. Ports become strings
                // through PortWire, and empty message lists become null.
                schema.Components.Add(new CompressedEditComponent
                {
                    InstanceGuid = node.InstanceGuid.ToString(),
                    SimpleId = node.SimpleId,
                    Name = node.Name,
                    Nickname = node.NickName,
                    Description = !string.IsNullOrEmpty(node.Description) ? node.Description : null,
                    Value = !string.IsNullOrEmpty(node.SourceContent) ? node.SourceContent : null,
                    ScriptCode = !string.IsNullOrEmpty(node.ScriptCode) ? node.ScriptCode : null,
                    ParentGroupId = !string.IsNullOrEmpty(node.ParentGroupId) ? node.ParentGroupId : null,
                    IsSource = !hasIncoming.Contains(node.SimpleId) ? (bool?)true : null,
                    IsSink = !hasOutgoing.Contains(node.SimpleId) ? (bool?)true : null,
                    Inputs = (node.IncomingPorts ?? new List<CompressedPort>()).Select(p => PortWire(p.Nick, "<<", p.From, included)).ToList(),
                    Outputs = (node.OutgoingPorts ?? new List<CompressedPort>()).Select(p => PortWire(p.Nick, ">>", p.To, included)).ToList(),
                    Errors = node.ErrorMessages?.Count > 0 ? new List<string>(node.ErrorMessages) : null,
                    Warnings = node.WarningMessages?.Count > 0 ? new List<string>(node.WarningMessages) : null,
                    Position = new PositionData(node.Position)
                });
            }

            ComputeTopologicalOrderFromEdges(schema.Components, c => c.SimpleId, (c, o) => c.TopologicalOrder = o, network, "EditTopologicalSort");
            schema.Components = schema.Components
                .OrderBy(c => c.TopologicalOrder)
                .ThenBy(c => c.SimpleId, StringComparer.Ordinal)
                .ToList();

            // Edit groups carry their child node ids only, without the child group ids that
            // explain groups keep.
            foreach (var sn in GroupsInScope(network, included))
            {
                schema.Groups.Add(new CompressedEditGroup
                {
                    Name = GroupLabel(sn),
                    SimpleId = sn.SimpleId,
                    ChildNodeIds = new List<string>(sn.ChildNodeIds)
                });
            }

            // Neighbours are collected only for an explicit selection; with the whole canvas in
            // scope, every node is included. A null SelectedComponentIds counts as empty.
            var selectedIds = new HashSet<Guid>(network.SelectedComponentIds ?? new List<Guid>());
            if (selectedIds.Any())
            {
                var neighbors = ExtractNeighborComponents(network, selectedIds);
                if (neighbors.Any()) schema.Neighbors = neighbors;
            }

            return schema;
        }

        // Nodes in scope; all nodes when the scope is empty and the caller asks for it. Otherwise
        // only the nodes marked selected: the builder scopes an empty selection to every node
        // without marking them.
        private static List<GraphNode> ScopeNodes(DefinitionGraphNetwork network, bool allWhenNoneSelected)
        {
            var selectedIds = new HashSet<Guid>(network.SelectedComponentIds ?? new List<Guid>());
            // For example, no selection with allWhenNoneSelected true gives every node, while no
            // selection with false gives an empty list because no Guid can match.
            if (selectedIds.Count == 0 && allWhenNoneSelected) return network.Nodes.Values.ToList();
            // With allWhenNoneSelected false, a node must also have IsSelected set; with true,
            // membership in SelectedComponentIds alone is enough.
            return network.Nodes.Values.Where(n => selectedIds.Contains(n.InstanceGuid) && (allWhenNoneSelected || n.IsSelected)).ToList();
        }

        // SimpleIds with an incoming / outgoing wire whose other end is also included.
        private static (HashSet<string> HasIncoming, HashSet<string> HasOutgoing) WiresWithin(DefinitionGraphNetwork network, HashSet<string> included)
        {
            var hasIncoming = new HashSet<string>(StringComparer.Ordinal);
            var hasOutgoing = new HashSet<string>(StringComparer.Ordinal);
            foreach (var edge in network.Edges)
            {
                // Self-loops are ignored, so a component wired only to itself is both a source and
                // a sink.
                if (edge.SourceComponentId == edge.TargetComponentId) continue;
                // Null ends are looked up as the empty string, which matches only when an included
                // SimpleId is empty.
                if (!included.Contains(edge.SourceComponentId ?? string.Empty) || !included.Contains(edge.TargetComponentId ?? string.Empty)) continue;
                hasOutgoing.Add(edge.SourceComponentId);
                hasIncoming.Add(edge.TargetComponentId);
            }
            return (hasIncoming, hasOutgoing);
        }

        // Groups holding an included node, directly or through nested groups.
        private static List<SuperNode> GroupsInScope(DefinitionGraphNetwork network, HashSet<string> included)
        {
            // Returns a new empty list when there is no SuperNodes map.
            if (network.SuperNodes == null) return new List<SuperNode>();
            // The index resolves ChildGroupIds by SimpleId: the first group with a given id wins,
            // and groups without an id are left out.
            var bySimpleId = new Dictionary<string, SuperNode>(StringComparer.Ordinal);
            foreach (var sn in network.SuperNodes.Values)
                if (sn.SimpleId != null && !bySimpleId.ContainsKey(sn.SimpleId)) bySimpleId[sn.SimpleId] = sn;

            // The seen set is shared across one top-level check, so a group already visited yields
            // false; this stops cycles such as G1 containing G2 containing G1. The walk stops at
            // the first group holding an included node.
            bool Holds(SuperNode sn, HashSet<string> seen) =>
                seen.Add(sn.SimpleId ?? string.Empty)
                && (sn.ChildNodeIds.Any(included.Contains)
                    || sn.ChildGroupIds.Any(id => bySimpleId.TryGetValue(id, out var child) && Holds(child, seen)));

            // Each group starts with a fresh seen set, so a nested group holding an included node
            // is listed together with every ancestor that reaches it.
            return network.SuperNodes.Values.Where(sn => Holds(sn, new HashSet<string>(StringComparer.Ordinal))).ToList();
        }

        // The user's label for a group, else its type name.
        private static string GroupLabel(SuperNode sn) => !string.IsNullOrEmpty(sn.NickName) ? sn.NickName : sn.Name;

        /// <summary>
        /// An unwired port shows its nick alone. Otherwise FormatEdge builds the wire text, and
        /// only the references after its first "&lt;&lt;" or "&gt;&gt;" marker can receive "
        /// [neighbour]".
        /// </summary>
        private static string PortWire(string nick, string marker, List<string> refs, HashSet<string> included)
            => refs == null || refs.Count == 0
                ? nick
                : AnnotateBoundaryReferences(GraphNetworkBuilder.FormatEdge(nick, marker, refs), included);

        /// <summary>
        /// DataType prefers TypeHint, then RhinoDataType, then GHDataType, swapping the first two
        /// compared with FormatNeighborPortEntry. When the first two are empty, GHDataType is used
        /// as it is, which may be null or empty.
        /// </summary>
        private static ScriptParameterInfo ToScriptParameter(ParameterInfo p) => new ScriptParameterInfo
        {
            Name = p.Name,
            NickName = p.NickName,
            DataType = !string.IsNullOrEmpty(p.TypeHint) ? p.TypeHint
                     : (!string.IsNullOrEmpty(p.RhinoDataType) ? p.RhinoDataType : p.GHDataType),
            HasErrors = p.HasErrors,
            ErrorMessages = new List<string>(p.ErrorMessages ?? new List<string>()),
            HasWarnings = p.HasWarnings,
            WarningMessages = new List<string>(p.WarningMessages ?? new List<string>()),
            DataArchitecture = p.DataArchitecture,
            TreeStructure = p.TreeStructure,
            AccessType = p.AccessType
        };

        /// <summary>
        /// Drops null and default values, so TopologicalOrder 0 and false plain bools vanish. The
        /// true-or-null flags survive: true is written, null is dropped, and the nullable false of
        /// IsEnabled is kept.
        /// </summary>
        public static string ToJson(CompressedSchema schema)
            => JsonConvert.SerializeObject(schema, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore,
            });

        /// <summary>
        /// The explain, script and edit schemas drop null fields only, so zero orders and false
        /// flags are still written.
        /// </summary>
        public static string ToJson(ExplainSchema schema) => SerializeWithoutNulls(schema);
        public static string ToJson(ScriptSchema schema) => SerializeWithoutNulls(schema);
        public static string ToJson(ScriptOrchestrateSchema schema) => SerializeWithoutNulls(schema);
        public static string ToJson(CompressedEditSchema schema) => SerializeWithoutNulls(schema);

        /// <summary>
        /// Only nulls are dropped; empty strings, empty lists, zeros and false are still written.
        /// </summary>
        private static string SerializeWithoutNulls(object schema)
            => JsonConvert.SerializeObject(schema, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

        // Recognize the serializer's boundary markers and mark references outside
        // the included node set as neighbours. Returns input unchanged if no markers.
        private static string AnnotateBoundaryReferences(string edgeString, HashSet<string> includedSimpleIds)
        {
            // Returns the input unchanged when it is blank, when no set is given, or when neither
            // "<<" nor ">>" appears.
            if (string.IsNullOrEmpty(edgeString) || includedSimpleIds == null) return edgeString;
            int multiIdx  = edgeString.IndexOf("<<", StringComparison.Ordinal);
            int singleIdx = edgeString.IndexOf(">>", StringComparison.Ordinal);
            int markIdx;
            // The earlier marker wins: in "a << b >> c" the split falls after "<<", and "b >> c"
            // is treated as one reference.
            if (multiIdx >= 0 && (singleIdx < 0 || multiIdx < singleIdx)) markIdx = multiIdx;
            else if (singleIdx >= 0) markIdx = singleIdx;
            else return edgeString;

            // The prefix keeps the marker and the rest is trimmed, so "A.x <<   B.y" becomes "A.x
            // << B.y", or "A.x << B.y [neighbour]" when B is outside.
            string prefix = edgeString.Substring(0, markIdx + 2);
            string rest = edgeString.Substring(markIdx + 2).Trim();
            if (string.IsNullOrEmpty(rest)) return edgeString;

            // A bracketed list is split on commas and rejoined with ", ": with included {A, B},
            // "A.x << [B.y,C.z]" becomes "A.x << [B.y, C.z [neighbour]]".
            if (rest.StartsWith("[", StringComparison.Ordinal) && rest.EndsWith("]", StringComparison.Ordinal))
            {
                var inner = rest.Substring(1, rest.Length - 2);
                var refs = inner.Split(',').Select(r => r.Trim()).ToList();
                var annotated = refs.Select(r => AnnotateSingleRef(r, includedSimpleIds)).ToList();
                return prefix + " [" + string.Join(", ", annotated) + "]";
            }
            return prefix + " " + AnnotateSingleRef(rest, includedSimpleIds);
        }

        private static string AnnotateSingleRef(string singleRef, HashSet<string> includedSimpleIds)
        {
            // Blank references pass through, and an already tagged reference is returned as it is,
            // so tagging twice adds no second suffix.
            if (string.IsNullOrWhiteSpace(singleRef)) return singleRef;
            if (singleRef.EndsWith(" [neighbour]", StringComparison.Ordinal)) return singleRef;
            // The component id is the text before the first dot, so "C.z" checks "C"; a reference
            // without a dot checks the whole string.
            int dotIndex = singleRef.IndexOf('.');
            string targetSimpleId = dotIndex >= 0 ? singleRef.Substring(0, dotIndex) : singleRef;
            if (!includedSimpleIds.Contains(targetSimpleId)) return singleRef + " [neighbour]";
            return singleRef;
        }

        /// <summary>
        /// Rewrites From and To in place, which is why ExtractSchema passes a ClonePort copy and
        /// the network's own port lists stay untouched.
        /// </summary>
        private static CompressedPort AnnotatePortBoundary(CompressedPort port, HashSet<string> includedSimpleIds)
        {
            if (port == null || includedSimpleIds == null) return port;
            if (port.From != null)
                for (int i = 0; i < port.From.Count; i++) port.From[i] = AnnotateSingleRef(port.From[i], includedSimpleIds);
            if (port.To != null)
                for (int i = 0; i < port.To.Count; i++) port.To[i] = AnnotateSingleRef(port.To[i], includedSimpleIds);
            return port;
        }

        /// <summary>
        /// The lists are copied so that tagging the clone leaves the source port unchanged; the
        /// other fields are assigned as they are.
        /// </summary>
        private static CompressedPort ClonePort(CompressedPort src)
        {
            if (src == null) return null;
            return new CompressedPort
            {
                Nick = src.Nick,
                Name = src.Name,
                Description = src.Description,
                DataType = src.DataType,
                TypeHint = src.TypeHint,
                Tree = src.Tree,
                Access = src.Access,
                Modifiers = src.Modifiers != null ? new List<string>(src.Modifiers) : null,
                From = src.From != null ? new List<string>(src.From) : null,
                To = src.To != null ? new List<string>(src.To) : null
            };
        }

        private static bool ShouldIncludeSourceContent(GraphNode node)
        {
            try { return !string.IsNullOrEmpty(node.SourceContent); } catch (Exception) { return false; }
        }

        // Build errors/warnings carrying their attachment site:
        //  - parameter-scoped messages come from ParameterInfo.ErrorMessages/
        //    WarningMessages, tagged with the parameter's NickName and io direction.
        //  - component-scoped messages come from the GraphNode's aggregated lists;
        //    any that match a parameter-owned message are excluded before the
        //    rest are emitted as io-less (component-scoped) rows.
        private static (List<SchemaMessage> Errors, List<SchemaMessage> Warnings) BuildAttributedMessages(GraphNode node)
        {
            var errors = new List<SchemaMessage>();
            var warnings = new List<SchemaMessage>();

            AddParamMessages(node.InputParameters,  "in",  errors, warnings);
            AddParamMessages(node.OutputParameters, "out", errors, warnings);

            // The parameter rows must be added first, because AddComponentOwnMessages reads them
            // back from the same lists to know which aggregated messages to drop.
            AddComponentOwnMessages(node.ErrorMessages,   errors);
            AddComponentOwnMessages(node.WarningMessages, warnings);

            return (errors, warnings);
        }

        /// <summary>
        /// Adds one row per message, tagged with the parameter's NickName and the io value "in" or
        /// "out"; null message lists are skipped.
        /// </summary>
        private static void AddParamMessages(List<ParameterInfo> parameters, string io,
            List<SchemaMessage> errors, List<SchemaMessage> warnings)
        {
            if (parameters == null) return;
            foreach (var p in parameters)
            {
                if (p.ErrorMessages != null)
                    foreach (var m in p.ErrorMessages)
                        errors.Add(new SchemaMessage { Msg = m, Param = p.NickName, Io = io });
                if (p.WarningMessages != null)
                    foreach (var m in p.WarningMessages)
                        warnings.Add(new SchemaMessage { Msg = m, Param = p.NickName, Io = io });
            }
        }

        private static void AddComponentOwnMessages(List<string> aggregated, List<SchemaMessage> output)
        {
            // A null or empty aggregate adds nothing.
            if (aggregated == null || aggregated.Count == 0) return;

            // Remove occurrences already attributed to a parameter: matching is
            // by string equality with one occurrence removed per param-owned message.
            var remaining = new List<string>(aggregated);
            // At this point the output holds only parameter rows, because this method is called
            // once per list right after the parameter pass.
            var paramOwned = new List<string>(output.Count);
            foreach (var m in output) paramOwned.Add(m.Msg);
            // For example, aggregated ["bad", "bad", "slow"] with one parameter row "bad" leaves
            // ["bad", "slow"], emitted as rows without param or io.
            foreach (var pm in paramOwned)
            {
                int idx = remaining.IndexOf(pm);
                if (idx >= 0) remaining.RemoveAt(idx);
            }

            foreach (var m in remaining)
                output.Add(new SchemaMessage { Msg = m });
        }
    }

    /// <summary>
    /// The top-level compressed result. An instance from Create has its legend set, and the three
    /// lists decide which of legend or note is written.
    /// </summary>
    public class CompressedSchema
    {
        [JsonProperty("legend")]
        public SchemaLegend Legend { get; set; }

        /// <summary>
        /// Get-only with fixed text; it is written only when ShouldSerializeNote allows.
        /// </summary>
        [JsonProperty("note")]
        public string Note => "No components or groups are selected on the Grasshopper canvas.";

        [JsonProperty("components")]
        public List<CompressedComponent> Components { get; set; } = new List<CompressedComponent>();

        [JsonProperty("groups")]
        public List<CompressedGroup> Groups { get; set; } = new List<CompressedGroup>();

        /// <summary>
        /// Null unless ExtractSchema found neighbours; the attribute drops it even when the
        /// serializer settings keep nulls.
        /// </summary>
        [JsonProperty("neighbors", NullValueHandling = NullValueHandling.Ignore)]
        public List<CompressedNeighborComponent> Neighbors { get; set; }

        /// <summary>
        /// Use Create rather than new, because a plain instance has a null Legend.
        /// </summary>
        public static CompressedSchema Create() => new CompressedSchema { Legend = SchemaLegend.Default };

        /// <summary>
        /// Newtonsoft calls these ShouldSerialize methods, so the legend and the note never appear
        /// together: any component, group or neighbour writes the legend, and an empty schema
        /// writes the note.
        /// </summary>
        public bool ShouldSerializeLegend() => Components?.Count > 0 || Groups?.Count > 0 || Neighbors?.Count > 0;
        public bool ShouldSerializeNote() => !ShouldSerializeLegend();
    }

    /// <summary>Per-message record with the attachment site.</summary>
    public class SchemaMessage
    {
        /// <summary>
        /// Component-scoped rows leave Param and Io null, so they serialize as msg alone.
        /// </summary>
        [JsonProperty("msg")]                      public string Msg { get; set; }
        [JsonProperty("param", NullValueHandling = NullValueHandling.Ignore)] public string Param { get; set; }
        [JsonProperty("io",    NullValueHandling = NullValueHandling.Ignore)] public string Io { get; set; }
    }
}
