using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using GH_Plugin.InlineChat.GraphNetwork.Schema;

namespace GH_Plugin.InlineChat.Testing.Comparison
{
    /// <summary>
    /// Normalizes a <see cref="CompressedSchema"/>'s deterministic-serializer output
    /// into a golden-snapshot-safe form.
    ///
    /// GH_Documents are not byte-reproducible: instance GUIDs can differ between
    /// loads, so comparing a snapshot byte-for-byte against a fresh extraction would
    /// fail on every run. This normalizer makes structural snapshots stable:
    ///
    ///   - Component GUIDs (id, grp), group GUIDs (id) and neighbor GUIDs (id) are
    ///     substituted with placeholders: {node:label} for components and
    ///     neighbors, {group:label} for groups.
    ///   - Node positions (x, y) are zeroed (canvas layout may vary between saves
    ///     without changing the graph's structure).
    ///   - The groups array is sorted by ref, then id.
    ///   - The "legend" and "note" blocks are excluded as non-structural content.
    ///
    /// The mapping from actual GUID to placeholder is rebuilt from the same
    /// CompressedSchema on every run and never stored.
    /// </summary>
    public static class SchemaNormalizer
    {
        /// <summary>
        /// Serializes <paramref name="schema"/> deterministically (via its own
        /// unchanged ToJson) and returns a normalized indented JSON string safe to
        /// store as a golden snapshot.
        /// </summary>
        public static string SerializeIndented(CompressedSchema schema)
        {
            if (schema == null) return "null";

            // Placeholders are derived only after the serializer's own output is parsed, so the
            // rules here apply to its field names ("id", "grp", "ref", "pos").
            string json = GraphNetworkSchemaExtractor.ToJson(schema);
            JObject root = JObject.Parse(json);

            // Exclude the "legend" prose block and "note" before anything else -- they're
            // advisory, non-structural content (see class summary).
            root.Remove("legend");
            // Removing these first keeps any GUIDs or prose inside them out of the placeholder map
            // and substitution.
            root.Remove("note");

            var map = BuildPlaceholderMap(root);
            CanonicalizeGuids(root, map);
            ZeroPositions(root);
            SortForDeterminism(root);

            return root.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        private static Dictionary<string, string> BuildPlaceholderMap(JObject root)
        {
            // Keyed by canonical "D"-form GUID, compared case-insensitively. The same usedLabels
            // dictionary spans all three arrays, so a neighbor sharing a component's ref is
            // suffixed after it.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var usedLabels = new Dictionary<string, int>(StringComparer.Ordinal);

            // Order: components, then groups, then neighbors. Within each array,
            // entries with a ref come first, sorted by ref, with the id string only
            // breaking ties between entries with the same ref, so duplicate-ref
            // placeholders depend on the schema's content rather than load order.
            AddFromArray(root, "components", "node", map, usedLabels);
            AddFromArray(root, "groups", "group", map, usedLabels);
            // Components come first: if the same GUID also appears as a neighbor, the component's
            // placeholder wins, because later arrays never overwrite an existing key.
            AddFromArray(root, "neighbors", "node", map, usedLabels);

            return map;
        }

        /// <summary>
        /// Each distinct ref keeps its <c>{kind:name}</c> label; only a collision
        /// (an exact duplicate of an already-emitted placeholder string) gets a
        /// <c>#N</c> suffix, where N counts the occurrences emitted in the same
        /// sorted order (the first occurrence keeps the unsuffixed form).
        /// </summary>
        private static string MakeUniquePlaceholder(string kind, string label, Dictionary<string, int> usedLabels)
        {
            // Construct the exact placeholder string form first.
            string basePlaceholder = "{" + kind + ":" + label + "}";

            // Counting starts at 1, so the second occurrence of "{node:Add}" becomes
            // "{node:Add#2}".
            if (usedLabels.TryGetValue(basePlaceholder, out int count))
            {
                // Collision: increment count and return suffixed version.
                count++;
                usedLabels[basePlaceholder] = count;
                return "{" + kind + ":" + label + "#" + count + "}";
            }
            else
            {
                // No collision. Track first occurrence and return bare placeholder.
                usedLabels[basePlaceholder] = 1;
                return basePlaceholder;
            }
        }

        private static void AddFromArray(
            JObject root,
            string arrayName,
            string kind,
            Dictionary<string, string> map,
            Dictionary<string, int> usedLabels)
        {
            if (root[arrayName] is not JArray arr) return;

            // Entries without a ref sort last, so labelled entries get the unsuffixed placeholders
            // and ref-less ones share the "{kind:kind}" series; ordinal ordering keeps this
            // culture-independent.
            foreach (var token in arr.OfType<JObject>()
                .OrderBy(o => string.IsNullOrEmpty(o["ref"]?.Value<string>()) ? 1 : 0)
                .ThenBy(o => o["ref"]?.Value<string>() ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(o => o["id"]?.Value<string>() ?? string.Empty, StringComparer.Ordinal)
                .ToList())
            {
                string idStr = token["id"]?.Value<string>();
                if (string.IsNullOrEmpty(idStr)) continue;

                // Non-GUID ids consume no placeholder number and are left unchanged later.
                if (Guid.TryParse(idStr, out Guid g))
                {
                    string label = token["ref"]?.Value<string>();
                    string fallbackLabel = string.IsNullOrEmpty(label) ? kind : label;

                    // Placeholder syntax {kind:label}, brace-wrapped with a kind prefix.
                    string placeholder = MakeUniquePlaceholder(kind, fallbackLabel, usedLabels);

                    string canonical = g.ToString("D");
                    // A placeholder number has already been used even when the GUID was mapped
                    // earlier, so duplicate ids still advance the #N counter.
                    if (!map.ContainsKey(canonical))
                        map[canonical] = placeholder;
                }
            }
        }

        private static void CanonicalizeGuids(JObject root, Dictionary<string, string> map)
        {
            if (map.Count == 0) return;

            SubstituteFieldInArray(root, "components", "id", map);
            // "grp" on a component is rewritten with the group map; a group that is missing from
            // the groups array leaves its raw GUID in place.
            SubstituteFieldInArray(root, "components", "grp", map);
            SubstituteFieldInArray(root, "groups", "id", map);
            SubstituteFieldInArray(root, "neighbors", "id", map);
        }

        private static void SubstituteFieldInArray(
            JObject root, string arrayName, string fieldName, Dictionary<string, string> map)
        {
            if (root[arrayName] is not JArray arr) return;

            foreach (var token in arr.OfType<JObject>())
            {
                var field = token[fieldName];
                if (TrySubstitute(field, map) is JToken replacement)
                    token[fieldName] = replacement;
            }
        }

        private static JToken TrySubstitute(JToken token, Dictionary<string, string> map)
        {
            // Returns null to mean "leave the field as is"; non-string, empty, unparseable or
            // unmapped values all fall here.
            if (token == null || token.Type != JTokenType.String) return null;
            string valueStr = token.Value<string>();
            if (string.IsNullOrEmpty(valueStr)) return null;

            if (!Guid.TryParse(valueStr, out Guid g)) return null;

            if (!map.TryGetValue(g.ToString("D"), out string placeholder)) return null;
            return new JValue(placeholder);
        }
 
        private static void ZeroPositions(JObject root)
        {
            if (root["components"] is not JArray components) return;

            foreach (var comp in components.OfType<JObject>())
            {
                if (comp["pos"] is JObject pos)
                {
                    // Only keys that exist are zeroed; positions are not added where they are
                    // missing, so the snapshot keeps its shape.
                    if (pos["x"] != null) pos["x"] = 0f;
                    if (pos["y"] != null) pos["y"] = 0f;
                }
            }
        }

        private static void SortForDeterminism(JObject root)
        {
            // The groups array is sorted by ref, then id, so its entry order does
            // not depend on upstream storage order.
            SortArrayByRef(root, "groups");
        }

        private static void SortArrayByRef(JObject root, string arrayName)
        {
            if (root[arrayName] is not JArray arr) return;

            // Sorting uses the ref and id values after substitution, so the ordering depends on
            // placeholders, not GUIDs. Ties on ref are settled by placeholder text.
            var sortedItems = arr.OfType<JToken>()
                .OrderBy(t => (t as JObject)?["ref"]?.Value<string>() ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(t => (t as JObject)?["id"]?.Value<string>() ?? string.Empty, StringComparer.Ordinal)
                .Select(t => t.DeepClone())
                .ToList();

            // Replacing the array requires deep clones, since the sorted tokens still have the old
            // array as parent.
            root[arrayName] = new JArray(sortedItems);
        }
    }
}
