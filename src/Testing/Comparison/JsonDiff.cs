/*
 * Compares two JSON texts by parsing both into token trees and walking them side by side, writing
 * one "[path] ..." line for each leaf-level difference. Generate is the entry point. It parses
 * both inputs, calls CompareJTokens from an empty root path, and trims the collected list to a
 * display limit. CompareJTokens dispatches on token type to CompareObjects and CompareArrays,
 * which recurse back into it with a longer path. Every call shares one differences list, which
 * also serves as the stop signal once it holds MaxDifferences entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GH_Plugin.InlineChat.Testing.Comparison
{
    /// <summary>
    /// What: Finds the leaf-level differences between two dumped JSON documents.
    ///
    /// Why: explains a mismatch between a dump and its expected file. It returns a compact
    /// "[path] ..." summary instead of both whole payloads.
    /// </summary>
    public static class JsonDiff
    {
        /// <summary>
        /// Recursion cap: CompareJTokens returns at entry once the shared list holds this many
        /// entries, so a badly drifted document is not walked in full.
        /// </summary>
        private const int MaxDifferences = 50;

        /// <summary>
        /// What: Describes, one per line, the first few leaf-level differences between two JSON
        /// documents. Used to explain a drift without dumping both whole payloads.
        /// </summary>
        public static string Generate(string expectedJson, string actualJson, int displayLimit = 20)
        {
            // Any exception, including a parse failure of either input, becomes an "Error
            // generating diff: ..." string, so the caller gets text back either way.
            try
            {
                var expected = JToken.Parse(expectedJson);
                var actual = JToken.Parse(actualJson);
                var differences = new List<string>();
                CompareJTokens(expected, actual, "", differences);

                // Every leaf matched but the caller saw the strings differ, so the gap lies in
                // something this walk ignores, such as whitespace or property order.
                if (differences.Count == 0)
                    return "No differences found (but JSON strings don't match - possible formatting difference)";

                // Example: with 35 recorded differences and the default limit of 20, the first 20
                // lines print, followed by "... and 15 more differences". The count covers only
                // what was recorded before the cap.
                var displayDiffs = differences.Count > displayLimit
                    ? differences.GetRange(0, displayLimit)
                    : differences;
                var result = string.Join("\n", displayDiffs);
                if (differences.Count > displayLimit)
                    result += $"\n... and {differences.Count - displayLimit} more differences";

                return result;
            }
            catch (Exception ex)
            {
                return "Error generating diff: " + ex.Message;
            }
        }

        /// <summary>
        /// What: Recursively records the leaf-level differences between two JSON values.
        /// </summary>
        public static void CompareJTokens(JToken expected, JToken actual, string path, List<string> differences)
        {
            if (differences.Count >= MaxDifferences) return;

            // These checks are for C# null, meaning an absent token. A JSON null literal is a
            // token of type Null and goes on to the type comparison instead.
            if (expected == null && actual == null) return;
            if (expected == null)
            {
                differences.Add($"[{path}] Expected: null, Actual: {actual.Type}");
                return;
            }
            if (actual == null)
            {
                differences.Add($"[{path}] Expected: {expected.Type}, Actual: null");
                return;
            }
            // Types must match exactly before values are compared, so 1 against 1.0 (Integer vs
            // Float) is reported as a type mismatch rather than as equal numbers.
            if (expected.Type != actual.Type)
            {
                differences.Add($"[{path}] Type mismatch - Expected: {expected.Type}, Actual: {actual.Type}");
                return;
            }

            switch (expected.Type)
            {
                case JTokenType.Object:
                    CompareObjects((JObject)expected, (JObject)actual, path, differences);
                    break;
                case JTokenType.Array:
                    CompareArrays((JArray)expected, (JArray)actual, path, differences);
                    break;
                case JTokenType.Integer:
                case JTokenType.Float:
                case JTokenType.String:
                case JTokenType.Boolean:
                case JTokenType.Date:
                case JTokenType.Bytes:
                case JTokenType.Guid:
                case JTokenType.Uri:
                case JTokenType.TimeSpan:
                    // Leaf values are compared with DeepEquals, and both sides are printed as
                    // their JSON text.
                    if (!JToken.DeepEquals(expected, actual))
                        differences.Add($"[{path}] Expected: {expected}, Actual: {actual}");
                    break;
                // Null, Undefined and any other token kinds record nothing once their types match.
                default:
                    break;
            }
        }

        private static void CompareObjects(JObject expected, JObject actual, string path, List<string> differences)
        {
            // Properties are matched by name, so a reordered object yields no differences. A
            // property missing from actual is reported once, without descending into it, and extra
            // properties are reported after all the shared ones.
            var expectedProps = new HashSet<string>(expected.Properties().Select(p => p.Name));
            var actualProps = new HashSet<string>(actual.Properties().Select(p => p.Name));

            foreach (var prop in expectedProps)
            {
                if (!actualProps.Contains(prop))
                {
                    differences.Add($"[{path}.{prop}] Missing in actual");
                    continue;
                }

                var currentPath = string.IsNullOrEmpty(path) ? prop : $"{path}.{prop}";
                CompareJTokens(expected[prop], actual[prop], currentPath, differences);
            }

            foreach (var prop in actualProps)
            {
                if (!expectedProps.Contains(prop))
                    differences.Add($"[{path}.{prop}] Extra property in actual");
            }
        }

        private static void CompareArrays(JArray expected, JArray actual, string path, List<string> differences)
        {
            // A length mismatch adds one entry. After that, only the shared prefix is compared
            // element by element, so trailing extra elements are not described one by one, and an
            // element inserted near the start can make every later index differ.
            if (expected.Count != actual.Count)
                differences.Add($"[{path}] Array length mismatch - Expected: {expected.Count}, Actual: {actual.Count}");

            var minCount = Math.Min(expected.Count, actual.Count);
            for (int i = 0; i < minCount; i++)
                CompareJTokens(expected[i], actual[i], $"{path}[{i}]", differences);
        }
    }
}
