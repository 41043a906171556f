using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Tools.ParameterDataSampler;

namespace GH_Plugin.InlineChat.Testing.Comparison
{
    /// <summary>
    /// Deterministic JSON form of a <see cref="ParameterDataSampleResponse"/> for golden
    /// snapshot comparison, following the same approach as <see cref="SchemaNormalizer"/>.
    /// Instance GUIDs change between runs, and a sample response embeds them in the
    /// componentInstanceGuid and requestId fields, so it must be normalized before
    /// comparison.
    /// </summary>
    public static class SampleResponseNormalizer
    {
        /// <param name="response">The sample response to normalize.</param>
        /// <param name="document">The document the response was sampled from. Optional:
        /// pass null when labels should not be resolved. When supplied, each sampled
        /// target's instance GUID is substituted with the live object's NickName
        /// (falling back to Name) as <c>{node:Label}</c>, suffixed with <c>#N</c> on
        /// collisions, in the label/part/index order <see cref="BuildPlaceholderMap"/>
        /// iterates.</param>
        public static string SerializeIndented(ParameterDataSampleResponse response, GH_Document document)
        {
            if (response == null)
                return "null";

            string json = JsonConvert.SerializeObject(
                response,
                Formatting.Indented,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Include,
                });

            JObject root = JObject.Parse(json);

            var map = BuildPlaceholderMap(root, document);
            RewriteResultGuids(root, map);
            SortResults(root);

            return root.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Builds the map from canonical "D"-form GUID to placeholder. Keys compare
        /// case-insensitively, so upper- and lower-case spellings of one GUID share an entry;
        /// placeholder counting is ordinal, so "{node:A}" and "{node:a}" are counted separately.
        /// </summary>
        private static Dictionary<string, string> BuildPlaceholderMap(
            JObject root, GH_Document document)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var usedLabels = new Dictionary<string, int>(StringComparer.Ordinal);

            if (root["results"] is not JArray results)
                return map;

            var docLookup = BuildDocLookup(document);

            // Sort the sampled targets by label (ordinal), then by the part they
            // exist on (false=Input before true=Output) and their index within that
            // part, and number them in that order rather than in iteration order.
            var entries = results
                .OfType<JObject>()
                .Select(r => new
                {
                    Result = r,
                    Guid = r["componentInstanceGuid"]?.Value<string>(),
                    Label = ResolveLabel(r["componentInstanceGuid"]?.Value<string>(), docLookup),
                    IsOutput = r["isOutput"]?.Value<bool>() ?? false,
                    ParamIndex = r["parameterIndex"]?.Value<int>() ?? 0
                })
                .OrderBy(x => x.Label ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(x => x.IsOutput)
                .ThenBy(x => x.ParamIndex)
                .ToList();

            foreach (var entry in entries)
            {
                // Results with no GUID or an unparseable one get no placeholder and keep their raw
                // value in the output.
                if (string.IsNullOrEmpty(entry.Guid)) continue;

                if (!Guid.TryParse(entry.Guid, out Guid g)) continue;

                string canonical = g.ToString("D");
                // A component sampled on several parameters appears once per parameter; only its
                // first entry in sorted order claims a placeholder, so all of its results share
                // one label.
                if (map.ContainsKey(canonical)) continue;

                // Placeholder syntax {kind:label}, using the display label
                // (NickName/Name), or "node" when no label is known.
                string label = string.IsNullOrEmpty(entry.Label) ? "node" : entry.Label;
                // Two different components with the same NickName become "{node:Add}" and
                // "{node:Add#2}", numbered by the sort above. Every unresolved GUID collapses to
                // "node", so three of them give "{node:node}", "{node:node#2}", "{node:node#3}".
                map[canonical] = MakeUniquePlaceholder("node", label, usedLabels);
            }

            return map;
        }

        /// <summary>
        /// Maps the document objects' instance GUIDs to their NickName, falling back
        /// to Name, for display-label placeholder derivation. Empty when the document
        /// is null.
        /// </summary>
        private static Dictionary<Guid, string> BuildDocLookup(GH_Document document)
        {
            // Uses the default Guid equality, so lookups by parsed Guid ignore the textual form of
            // the GUID string in the JSON.
            var lookup = new Dictionary<Guid, string>();
            if (document?.Objects == null) return lookup;

            foreach (var obj in document.Objects)
            {
                // Objects without an instance description cannot supply a label and are left out,
                // so their GUIDs fall back to "node".
                if (obj is not IGH_InstanceDescription desc) continue;
                string nick = desc.NickName;
                string name = desc.Name;
                string label = !string.IsNullOrWhiteSpace(nick) ? nick : name;
                if (string.IsNullOrWhiteSpace(label)) continue;
                // A later object with the same InstanceGuid overwrites the earlier label.
                lookup[desc.InstanceGuid] = label;
            }
            return lookup;
        }

        /// <summary>
        /// NickName/Name for <paramref name="guidStr"/> from <paramref name="lookup"/>,
        /// or null when the string isn't a Guid or the document has no such object;
        /// the caller then falls back to the fixed "node" label.
        /// </summary>
        private static string ResolveLabel(string guidStr, Dictionary<Guid, string> lookup)
        {
            if (string.IsNullOrEmpty(guidStr)) return null;
            if (!Guid.TryParse(guidStr, out Guid g)) return null;
            return lookup.TryGetValue(g, out string label) ? label : null;
        }

        /// <summary>
        /// Bare {kind:label} on first sighting; suffixed #N on the Nth+ sighting of
        /// the same exact placeholder string, in the caller's deterministic order.
        /// </summary>
        private static string MakeUniquePlaceholder(string kind, string label, Dictionary<string, int> usedLabels)
        {
            string basePlaceholder = "{" + kind + ":" + label + "}";
            // The count starts at 1 for the bare form, so the first collision is suffixed #2, not
            // #1.
            if (usedLabels.TryGetValue(basePlaceholder, out int count))
            {
                count++;
                usedLabels[basePlaceholder] = count;
                return "{" + kind + ":" + label + "#" + count + "}";
            }
            else
            {
                usedLabels[basePlaceholder] = 1;
                return basePlaceholder;
            }
        }

        private static void RewriteResultGuids(JObject root, Dictionary<string, string> map)
        {
            // With no placeholders nothing can match, so the pass is skipped and raw GUIDs stay in
            // place.
            if (map.Count == 0) return;

            if (root["results"] is not JArray results) return;

            foreach (var resultToken in results.OfType<JObject>())
            {
                // Guid substitution goes through Guid.TryParse rather than a bare
                // string replace, so every accepted GUID form maps to the canonical
                // key. Same approach as SchemaNormalizer.TrySubstitute.
                if (resultToken["componentInstanceGuid"] is JValue compVal &&
                    compVal.Type == JTokenType.String)
                {
                    string guidStr = compVal.Value<string>();
                    // Parsing before lookup lets braced, upper-case or dash-less GUIDs match the
                    // "D"-form key.
                    if (!string.IsNullOrEmpty(guidStr) && Guid.TryParse(guidStr, out Guid g))
                    {
                        if (map.TryGetValue(g.ToString("D"), out string key))
                            resultToken["componentInstanceGuid"] = key;
                    }
                }

                if (resultToken["requestId"] is JValue reqVal &&
                    reqVal.Type == JTokenType.String)
                {
                    string reqId = reqVal.Value<string>();
                    // Null, empty and non-string requestIds are left as serialized.
                    if (!string.IsNullOrEmpty(reqId))
                    {
                        string rewritten = RewriteRequestIdGuid(reqId, map);
                        if (rewritten != null)
                            resultToken["requestId"] = rewritten;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the leading Guid of a "{guid}#{suffix}" requestId via the same
        /// Guid.TryParse path as the componentInstanceGuid field above. Returns null
        /// when the id isn't a parseable Guid or has no substitution, leaving it
        /// untouched.
        /// </summary>
        private static string RewriteRequestIdGuid(string requestId, Dictionary<string, string> map)
        {
            // Split at the first '#': the part before it is the Guid, the rest is kept
            // as is.
            int hashIndex = requestId.IndexOf('#');
            // For "3f2a...-...#out0" the Guid part is everything before the first '#' and the
            // suffix "#out0" keeps its '#'; with no '#' the whole id is parsed and the suffix is
            // empty.
            string guidPart = hashIndex >= 0 ? requestId.Substring(0, hashIndex) : requestId;
            string suffix = hashIndex >= 0 ? requestId.Substring(hashIndex) : string.Empty;

            if (!Guid.TryParse(guidPart, out Guid g)) return null;

            if (!map.TryGetValue(g.ToString("D"), out string key)) return null;
            return key + suffix;
        }

        /// <summary>
        /// Runs after the GUID rewrite, so the primary key is the placeholder text rather than the
        /// unstable GUID; sorting first would reintroduce run-to-run order changes.
        /// </summary>
        private static void SortResults(JObject root)
        {
            if (root["results"] is not JArray results) return;

            // Sort by componentInstanceGuid, then isOutput, then parameterIndex; missing
            // values fall back via the `??` defaults below.
            var sortedItems = results
                .OfType<JToken>()
                .Select(t => new
                {
                    Guid = (t as JObject)?["componentInstanceGuid"]?.Value<string>() ?? string.Empty,
                    IsOutput = ((t as JObject)?["isOutput"]?.Value<bool>() ?? false),
                    ParamIndex = ((t as JObject)?["parameterIndex"]?.Value<int>() ?? 0),
                    SortableItem = t
                })
                .OrderBy(x => x.Guid, StringComparer.Ordinal)
                .ThenBy(x => x.IsOutput)
                .ThenBy(x => x.ParamIndex)
                .Select(x => x.SortableItem.DeepClone())
                .ToList();

            root["results"] = new JArray(sortedItems);
        }
    }
}
