using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GH_Plugin.InlineChat.GraphNetwork.Core;

namespace GH_Plugin.InlineChat.Testing.Comparison
{
    /// <summary>
    /// What: Normalizes graph networks so that logically identical networks compare equal. It also
    /// serialises them deterministically for the expected-output files.
    ///
    /// Why: transient data would make every run differ. That data includes fresh Guids, creation
    /// timestamps, canvas positions and the prompt that produced the network. Normalize() blanks
    /// those fields. SerializeIndented() goes further: it re-keys Nodes/SuperNodes by a stable
    /// label, replaces node and group guids with placeholders derived from that label, and sorts
    /// collections into a fixed order.
    /// </summary>
    public static class GraphNormalizer
    {
        /// <summary>
        /// What: Returns a deep copy of a network with the transient fields (Guids, CreatedAt, the
        /// originating prompt) and canvas layout (node/group Position and Size) blanked out.
        /// Why: keeps the comparison about topology, components and parameters only.
        /// </summary>
        public static DefinitionGraphNetwork Normalize(DefinitionGraphNetwork network)
        {
            if (network == null) return null;

            // A JSON round trip gives a deep copy, so blanking fields below never alters the
            // caller's network; loops are skipped so serialisation does not throw.
            var clone = JsonConvert.DeserializeObject<DefinitionGraphNetwork>(
                JsonConvert.SerializeObject(network, new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    Formatting = Formatting.None
                }));

            clone.Id = Guid.Empty;
            clone.CreatedAt = DateTime.MinValue;
            clone.UserPrompt = string.Empty;

            // Edge ids are blanked, but edges keep their component references; those are left as
            // they are here.
            if (clone.Edges != null)
                foreach (var edge in clone.Edges)
                    edge.Id = Guid.Empty;

            if (clone.Nodes != null)
                foreach (var node in clone.Nodes.Values)
                    if (node != null)
                    {
                        node.Position = PointF.Empty;
                        node.Size = SizeF.Empty;
                    }

            if (clone.SuperNodes != null)
                foreach (var group in clone.SuperNodes.Values)
                    if (group != null)
                    {
                        group.Position = PointF.Empty;
                        group.Size = SizeF.Empty;
                    }

            return clone;
        }

        /// <summary>
        /// What: Serialises an already-normalized network with stable ordering. Node and group guids
        /// are replaced by stable placeholders.
        /// Why: Grasshopper mints a fresh Guid for every newly added component on each run, so raw
        /// ids would make the output differ from run to run. Three things are done here:
        /// 1. Nodes/SuperNodes keys are rewritten to label-based placeholders (see
        /// BuildPlaceholderMap).
        /// 2. The ComponentId/InstanceGuid fields of each Nodes entry, the InstanceGuid of each
        /// SuperNodes entry and the entries of SelectedComponentIds are rewritten to the same
        /// placeholders.
        /// 3. Nodes/SuperNodes are sorted by key, SelectedComponentIds by value and Edges by
        /// EdgeSortKey.
        /// Guids that are not in the map are left as they are.
        /// </summary>
        public static string SerializeIndented(DefinitionGraphNetwork normalized)
        {
            var settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Formatting.None
            };
            if (normalized == null) return JsonConvert.SerializeObject(null, settings);

            var root = JObject.Parse(JsonConvert.SerializeObject(normalized, settings));

            var map = BuildPlaceholderMap(normalized);
            CanonicalizeGuids(root, map);
            SortForDeterminism(root);

            return root.ToString(Formatting.Indented);
        }

        // Maps each node's InstanceGuid/ComponentId to "{node:<SimpleId>}" and each group's
        // InstanceGuid to "{group:<SimpleId>}". An entry without a SimpleId uses "node" or "group"
        // as its label.
        // When two entries get the same label, the later ones receive a "#n" suffix. Entries are
        // visited in a fixed order: simple id, then name, then nickname, with the Guid string as
        // the last tiebreak.
        private static Dictionary<string, string> BuildPlaceholderMap(DefinitionGraphNetwork network)
        {
            // Keys are guid "D" strings; the case-insensitive comparer matches a guid whatever its
            // letter case.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // usedLabels is shared by nodes and groups, but the "node:" and "group:" prefixes keep
            // their base labels distinct.
            var usedLabels = new Dictionary<string, int>(StringComparer.Ordinal);

            if (network.Nodes != null)
                foreach (var node in OrderForLabelling(network.Nodes.Values, n => n.SimpleId, n => n.Name, n => n.NickName, n => n.InstanceGuid))
                {
                    var rawLabel = string.IsNullOrEmpty(node.SimpleId) ? "node" : node.SimpleId;
                    var placeholder = MakeUniquePlaceholder("node", rawLabel, usedLabels);
                    AddGuid(map, node.InstanceGuid, placeholder);
                    // ComponentId maps to the same placeholder as InstanceGuid; AddGuid keeps the
                    // first mapping, so a guid already taken keeps its earlier placeholder.
                    AddGuid(map, node.ComponentId, placeholder);
                }

            if (network.SuperNodes != null)
                foreach (var group in OrderForLabelling(network.SuperNodes.Values, s => s.SimpleId, s => s.Name, s => s.NickName, s => s.InstanceGuid))
                {
                    var rawLabel = string.IsNullOrEmpty(group.SimpleId) ? "group" : group.SimpleId;
                    var placeholder = MakeUniquePlaceholder("group", rawLabel, usedLabels);
                    AddGuid(map, group.InstanceGuid, placeholder);
                }

            return map;
        }

        /// <summary>
        /// Entries with a SimpleId sort before those without, so the named ones get unsuffixed
        /// placeholders; nulls are dropped.
        /// </summary>
        private static IEnumerable<T> OrderForLabelling<T>(IEnumerable<T> items, Func<T, string> simpleId, Func<T, string> name, Func<T, string> nickName, Func<T, Guid> instanceGuid) where T : class =>
            items.Where(x => x != null)
                 .OrderBy(x => string.IsNullOrEmpty(simpleId(x)) ? 1 : 0)
                 .ThenBy(x => simpleId(x) ?? string.Empty, StringComparer.Ordinal)
                 .ThenBy(x => name(x) ?? string.Empty, StringComparer.Ordinal)
                 .ThenBy(x => nickName(x) ?? string.Empty, StringComparer.Ordinal)
                 .ThenBy(x => instanceGuid(x).ToString());

        /// <summary>
        /// Example: the first "a" gives "{node:a}", the second "{node:a#2}" and the third
        /// "{node:a#3}"; no "#1" is ever produced.
        /// </summary>
        private static string MakeUniquePlaceholder(string kind, string label, Dictionary<string, int> usedLabels)
        {
            var baseLabel = $"{{{kind}:{label}}}";
            if (usedLabels.TryGetValue(baseLabel, out var seen))
            {
                seen += 1;
                usedLabels[baseLabel] = seen;
                return $"{{{kind}:{label}#{seen}}}";
            }

            usedLabels[baseLabel] = 1;
            return baseLabel;
        }

        private static void AddGuid(Dictionary<string, string> map, Guid guid, string placeholder)
        {
            // Guid.Empty is never mapped, so unset ids stay as they are and are not merged into
            // one placeholder.
            if (guid == Guid.Empty) return;
            // First assignment wins, so a guid shared by several entries keeps its first placeholder.
            var key = guid.ToString("D");
            if (!map.ContainsKey(key)) map[key] = placeholder;
        }

        // Guid-valued fields inside Nodes and SuperNodes entries that are substituted with placeholders.
        private static readonly string[] NodeGuidFields = { "ComponentId", "InstanceGuid" };
        private static readonly string[] SuperNodeGuidFields = { "InstanceGuid" };

        private static void CanonicalizeGuids(JObject root, Dictionary<string, string> map)
        {
            // With no mapped guids there is nothing to substitute; sorting still runs afterwards.
            if (map.Count == 0) return;

            RewriteKeyedObject(root, "Nodes", map, NodeGuidFields);
            RewriteKeyedObject(root, "SuperNodes", map, SuperNodeGuidFields);

            if (root["SelectedComponentIds"] is JArray selected)
                for (var i = 0; i < selected.Count; i++)
                {
                    var substituted = TrySubstitute(selected[i], map);
                    if (substituted != null) selected[i] = substituted;
                }
        }

        // Rewrites a guid-keyed network dictionary ("Nodes"/"SuperNodes") into a placeholder-keyed
        // object. The entry's own guid-valued fields are substituted too. Keys that aren't a mapped
        // guid are kept as they are.
        private static void RewriteKeyedObject(JObject root, string propertyName, Dictionary<string, string> map, string[] valueFields)
        {
            if (!(root[propertyName] is JObject source)) return;

            var rewritten = new JObject();
            foreach (var property in source.Properties())
            {
                string newKey = property.Name;
                // Parsing and reformatting as "D" matches keys written in any guid format or case.
                if (Guid.TryParse(property.Name, out var guid) && map.TryGetValue(guid.ToString("D"), out var placeholder))
                    newKey = placeholder;

                if (property.Value is JObject entry)
                    foreach (var field in valueFields)
                    {
                        var substituted = TrySubstitute(entry[field], map);
                        if (substituted != null) entry[field] = substituted;
                    }

                // Entries are cloned into a new object; insertion order here is still the source
                // order, and SortForDeterminism sorts it afterwards.
                rewritten.Add(newKey, property.Value.DeepClone());
            }

            root[propertyName] = rewritten;
        }

        private static JToken TrySubstitute(JToken token, Dictionary<string, string> map)
        {
            // Returns null for a value that should be left unchanged: a missing, non-string, empty
            // or non-guid token, or a guid with no placeholder.
            if (token == null || token.Type != JTokenType.String) return null;

            var value = token.Value<string>();
            if (string.IsNullOrEmpty(value)) return null;
            if (!Guid.TryParse(value, out var guid)) return null;
            return map.TryGetValue(guid.ToString("D"), out var placeholder)
                ? new JValue(placeholder)
                : null;
        }

        /// <summary>
        /// Must run after CanonicalizeGuids, so the order follows the placeholders and not fresh
        /// guids.
        /// </summary>
        private static void SortForDeterminism(JObject root)
        {
            SortObjectByKey(root, "Nodes");
            SortObjectByKey(root, "SuperNodes");

            if (root["SelectedComponentIds"] is JArray selected)
                root["SelectedComponentIds"] = SortedArray(selected, t => t.Type == JTokenType.String ? (t.Value<string>() ?? string.Empty) : t.ToString());

            if (root["Edges"] is JArray edges)
                root["Edges"] = SortedArray(edges, EdgeSortKey);
        }

        private static void SortObjectByKey(JObject root, string propertyName)
        {
            if (!(root[propertyName] is JObject obj)) return;

            var sorted = new JObject();
            foreach (var prop in obj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
                sorted.Add(prop.Name, prop.Value.DeepClone());

            root[propertyName] = sorted;
        }

        private static JArray SortedArray(JArray source, Func<JToken, string> keySelector)
        {
            var sorted = new JArray();
            // OrderBy is stable, so tokens with equal keys keep their relative order.
            foreach (var token in source.OrderBy(keySelector, StringComparer.Ordinal))
                sorted.Add(token.DeepClone());

            return sorted;
        }

        // Sort key for an edge, built from its connection string, its two endpoints and its two
        // parameter names. The edge Id is not part of the key.
        private static string EdgeSortKey(JToken edge)
        {
            if (!(edge is JObject obj)) return string.Empty;

            string Field(string name)
            {
                var token = obj[name];
                return token != null && token.Type == JTokenType.String ? (token.Value<string>() ?? string.Empty) : string.Empty;
            }

            // The \x01 separator keeps field boundaries apart, so "ab"+"c" and "a"+"bc" give
            // different keys.
            return string.Join("\x01", Field("ConnectionString"), Field("SourceComponentId"), Field("TargetComponentId"), Field("SourceParamName"), Field("TargetParamName"));
        }
    }
}
