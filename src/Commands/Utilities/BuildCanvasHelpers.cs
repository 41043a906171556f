using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;

namespace GH_Plugin.InlineChat.Commands.Utilities
{
    /// <summary>
    /// Pure helpers used by the unified <c>/build</c> command loop. These handle parsing the
    /// <c>definition_edit</c> operations the backend emits (whether wrapped
    /// in markdown, in an <c>editRequest</c> envelope, in a raw
    /// <c>operations</c> list, or under a <c>data</c> envelope), executing
    /// them through the existing <see cref="DefinitionEditor"/> tool against
    /// a document, and building compact schemas around the
    /// nodes that were just added or changed.
    /// </summary>
    public static class BuildCanvasHelpers
    {
        /// <summary>
        /// Parses any of the operation shapes the backend may emit:
        /// <list type="bullet">
        ///   <item>Raw JSON <c>{ "operations": [...], "options": {...} }</c></item>
        ///   <item>Envelope <c>{ "editRequest": { "operations": [...] } }</c></item>
        ///   <item>Data envelope <c>{ "data": { "operations": [...] } }</c></item>
        ///   <item>Markdown <c>```json {...} ```</c> wrapper (common with LLMs)</item>
        /// </list>
        /// Returns <c>null</c> if no valid operations could be located.
        /// </summary>
        public static DefinitionEditRequest ParseEditOperationsJson(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;

            // Strip markdown if present (```json ... ``` or leading {...})
            var jsonString = ExtractJsonFromMarkdown(content);

            // Try raw deserialization into DefinitionEditRequest first
            try
            {
                // A payload that deserializes but has no "operations" key yields null Operations,
                // so it falls through to the envelope checks rather than being returned as an
                // empty request.
                var direct = JsonConvert.DeserializeObject<DefinitionEditRequest>(jsonString);
                if (direct?.Operations != null) return direct;
            }
            catch
            {
                // fall through to envelope handling
            }

            // Try known envelope keys
            try
            {
                var parsed = JObject.Parse(jsonString);

                // Reached when the direct deserialize threw or returned null Operations while the
                // key exists; this second attempt is not guarded separately, so a throw here also
                // ends in null.
                if (parsed.TryGetValue("operations", out _))
                {
                    return JsonConvert.DeserializeObject<DefinitionEditRequest>(jsonString);
                }

                // Envelope keys are checked in a fixed order, so a payload carrying both
                // "editRequest" and "data" is read from "editRequest" only.
                if (parsed.TryGetValue("editRequest", out var editRequest))
                {
                    return editRequest.ToObject<DefinitionEditRequest>();
                }

                if (parsed.TryGetValue("data", out var data))
                {
                    return data.ToObject<DefinitionEditRequest>();
                }
            }
            catch
            {
                // ignore and return null below
            }

            // Also reached for JSON arrays, since JObject.Parse throws on a top-level array.
            return null;
        }

        /// <summary>
        /// Reads the <c>status</c> field from an iterator JSON response
        /// (one of "continue" / "complete" / "error"). Returns an empty
        /// string if the content is not a valid iterator envelope.
        /// </summary>
        public static string ReadIteratorStatus(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return string.Empty;

            try
            {
                var jsonString = ExtractJsonFromMarkdown(content);
                var parsed = JObject.Parse(jsonString);
                // A missing or null status becomes an empty string, the same as unparseable
                // content, so callers cannot tell the two apart.
                return parsed.Value<string>("status") ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs the parsed operations through the existing <see cref="DefinitionEditor"/> tool
        /// against the supplied document, with solution scheduling disabled inside the batch.
        ///
        /// Returns the composite <see cref="DefinitionEditResponse"/> plus the list of instance
        /// GUIDs the batch produced (best-effort; failures yield partial results).
        /// </summary>
        public static (DefinitionEditResponse response, List<Guid> touchedGuids) ExecuteEditOperations(
            GH_Document document,
            DefinitionEditRequest request)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // An empty batch never reaches the editor, but the request's output message and notes
            // are still carried into the response.
            if (request == null || request.Operations == null || request.Operations.Count == 0)
            {
                return (new DefinitionEditResponse
                {
                    TotalOperations = 0,
                    SuccessfulOperations = 0,
                    FailedOperations = 0,
                    Message = "No operations to execute",
                    OutputMessage = request?.OutputMessage,
                    Notes = request?.Notes
                }, new List<Guid>());
            }

            // Always disable automatic solution scheduling inside the batch.
            request.Options ??= new EditOptions();
            // This mutates the caller's request object, so the flag stays false if the same
            // request is reused later.
            request.Options.ScheduleSolutionAfter = false;

            var editor = new GH_Plugin.InlineChat.Tools.DefinitionEditor.DefinitionEditor();
            var response = editor.Execute(request, document);

            // Output message and notes are copied from the request after execution, overwriting
            // anything the editor set on the response.
            response.OutputMessage = request.OutputMessage;
            response.Notes = request.Notes;

            var touched = ExtractTouchedGuids(request, response);

            return (response, touched);
        }

        /// <summary>
        /// Pulls instance GUIDs out of add/connect results, falling back to the original request
        /// values when the editor reports them. Duplicate GUIDs are deduplicated in order.
        /// </summary>
        public static List<Guid> ExtractTouchedGuids(DefinitionEditRequest request, DefinitionEditResponse result)
        {
            var seen = new HashSet<Guid>();
            // Both request and results are needed: results supply created GUIDs, requests supply
            // the endpoints and existing GUIDs of operations that created nothing.
            if (request?.Operations == null || result?.Results == null) return new List<Guid>();

            // opId -> created instance guid map for added/pasted/duplicated/replaced operations
            var opIdToCreatedGuid = new Dictionary<string, Guid>(StringComparer.Ordinal);
            // First pass builds the opId map so a connect operation that names its endpoint by an
            // earlier operation's id can resolve to the instance that operation created.
            foreach (var opResult in result.Results)
            {
                if (opResult == null || !opResult.Success) continue;
                if (string.IsNullOrEmpty(opResult.OperationId)) continue;
                if (string.IsNullOrEmpty(opResult.CreatedInstanceGuid)) continue;
                if (!Guid.TryParse(opResult.CreatedInstanceGuid, out var createdGuid)) continue;
                // A repeated operation id keeps the last created GUID.
                opIdToCreatedGuid[opResult.OperationId] = createdGuid;
            }

            var opsById = new Dictionary<string, EditOperation>(StringComparer.Ordinal);
            foreach (var op in request.Operations)
            {
                if (op == null || string.IsNullOrEmpty(op.OperationId)) continue;
                // Duplicate operation ids in the request keep the last operation.
                opsById[op.OperationId] = op;
            }

            foreach (var opResult in result.Results)
            {
                if (opResult == null || !opResult.Success) continue;

                // A created instance wins over everything else: the operation's own source, target
                // or instance GUID is not added.
                if (!string.IsNullOrEmpty(opResult.CreatedInstanceGuid) &&
                    Guid.TryParse(opResult.CreatedInstanceGuid, out var createdGuid))
                {
                    seen.Add(createdGuid);
                    continue;
                }

                if (string.IsNullOrEmpty(opResult.OperationId)) continue;
                if (!opsById.TryGetValue(opResult.OperationId, out var op)) continue;

                // Connection operations mark both endpoint nodes as touched, not the wire itself.
                if (op.Source != null || op.Target != null)
                {
                    AddEndpointGuid(op.Source, opIdToCreatedGuid, seen);
                    AddEndpointGuid(op.Target, opIdToCreatedGuid, seen);
                    continue;
                }

                if (!string.IsNullOrEmpty(op.InstanceGuid) &&
                    Guid.TryParse(op.InstanceGuid, out var existingGuid))
                {
                    seen.Add(existingGuid);
                }
            }

            // HashSet order is not guaranteed by contract, so the "in order" of the summary rests
            // on insertion order being preserved by the current implementation.
            return seen.ToList();
        }

        private static void AddEndpointGuid(
            ConnectionEndpoint endpoint,
            Dictionary<string, Guid> opIdToCreatedGuid,
            HashSet<Guid> touched)
        {
            if (endpoint == null) return;
            // A literal instance GUID on the endpoint is preferred over resolving its operation
            // id.
            if (!string.IsNullOrEmpty(endpoint.InstanceGuid) &&
                Guid.TryParse(endpoint.InstanceGuid, out var directGuid))
            {
                touched.Add(directGuid);
                return;
            }
            if (!string.IsNullOrEmpty(endpoint.OperationId) &&
                opIdToCreatedGuid.TryGetValue(endpoint.OperationId, out var resolvedGuid))
            {
                touched.Add(resolvedGuid);
            }
        }

        /// <summary>
        /// Builds a compact schema for the supplied
        /// instance GUIDs (added or modified nodes from the last batch).
        /// </summary>
        public static CompressedSchema BuildIterationSchema(GH_Document document, IEnumerable<Guid> touchedGuids)
        {
            if (document == null) return null;

            var focus = new List<IGH_DocumentObject>();
            if (touchedGuids != null)
            {
                foreach (var guid in touchedGuids)
                {
                    var obj = DocumentMapper.FindObject(document, guid);
                    if (obj != null) focus.Add(obj);
                }
            }

            var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
            // With no resolvable GUIDs the builder gets null focus instead of an empty list,
            // unlike BuildEditorContextSchema which returns an empty schema in that case.
            var network = builder.Build(string.Empty, focus.Count > 0 ? focus : null);
            return GraphNetworkSchemaExtractor.ExtractSchema(network);
        }

        /// <summary>
        /// Builds a compact schema memory for editor seed GUIDs, used immediately
        /// before delta ops are parsed. This gives the editor the actual current
        /// component/input/output state instead of only the high-level analysis.
        /// </summary>
        public static CompressedSchema BuildEditorContextSchema(GH_Document document, IEnumerable<string> seedGuids)
        {
            // Returns an empty schema, not null, so callers can read it without a null check.
            if (document == null) return CompressedSchema.Create();

            var focus = new List<IGH_DocumentObject>();
            if (seedGuids != null)
            {
                foreach (var guidText in seedGuids)
                {
                    if (!Guid.TryParse(guidText, out var guid)) continue;
                    var obj = DocumentMapper.FindObject(document, guid);
                    if (obj != null) focus.Add(obj);
                }
            }

            // Empty focus returns early so the builder is never asked for an unfocused graph here.
            if (focus.Count == 0) return CompressedSchema.Create();

            var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
            var network = builder.Build(string.Empty, focus);
            return GraphNetworkSchemaExtractor.ExtractSchema(network);
        }

        /// <summary>
        /// Only Components are read; Neighbors are left out, and blank instance GUIDs are skipped.
        /// </summary>
        public static List<string> ExtractNonNeighbourGuids(CompressedSchema schema)
        {
            var guids = new List<string>();
            if (schema?.Components == null) return guids;

            foreach (var component in schema.Components)
            {
                if (!string.IsNullOrWhiteSpace(component?.InstanceGuid))
                    guids.Add(component.InstanceGuid);
            }

            return guids;
        }

        /// <summary>
        /// True when the schema carries any warnings or errors anywhere.
        /// </summary>
        public static bool SchemaHasIssues(CompressedSchema schema)
        {
            if (schema?.Components != null)
            {
                // Components are not null-checked here, so a null entry in the list throws.
                foreach (var c in schema.Components)
                    if ((c.Errors?.Count ?? 0) > 0 || (c.Warnings?.Count ?? 0) > 0) return true;
            }
            if (schema?.Neighbors != null)
            {
                foreach (var n in schema.Neighbors)
                    if ((n.Errors?.Count ?? 0) > 0 || (n.Warnings?.Count ?? 0) > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Warnings are not counted, so this can be zero while SchemaHasIssues is true.
        /// </summary>
        public static int CountSchemaErrors(CompressedSchema schema)
        {
            var count = 0;
            if (schema?.Components != null)
            {
                foreach (var c in schema.Components) count += c.Errors?.Count ?? 0;
            }
            if (schema?.Neighbors != null)
            {
                foreach (var n in schema.Neighbors) count += n.Errors?.Count ?? 0;
            }
            return count;
        }

        /// <summary>
        /// Concatenates the (already string-stripped) error messages from
        /// a compressed schema into a flat list for the definition editor.
        /// </summary>
        public static List<string> CollectSchemaErrorStrings(CompressedSchema schema)
        {
            var messages = new List<string>();
            if (schema?.Components != null)
            {
                foreach (var c in schema.Components)
                {
                    if (c.Errors == null) continue;
                    foreach (var err in c.Errors)
                    {
                        if (!string.IsNullOrEmpty(err?.Msg)) messages.Add(err.Msg);
                    }
                }
            }
            if (schema?.Neighbors != null)
            {
                foreach (var n in schema.Neighbors)
                {
                    if (n.Errors == null) continue;
                    foreach (var err in n.Errors)
                    {
                        if (!string.IsNullOrEmpty(err?.Msg)) messages.Add(err.Msg);
                    }
                }
            }
            return messages;
        }

        /// <summary>
        /// Combines the operations from a (previously accepted) delta op set
        /// with the next-iteration delta set. Returns the combined JSON string,
        /// or the accumulated JSON unchanged when the delta has no ops or cannot be merged.
        /// </summary>
        public static string AppendOperationsJson(string accumulatedJson, string deltaOpsJson)
        {
            if (string.IsNullOrWhiteSpace(deltaOpsJson)) return accumulatedJson;

            try
            {
                // A null accumulated string starts from an empty operations list; an empty or
                // whitespace one fails to parse and returns it unchanged through the catch.
                var accumulated = JObject.Parse(accumulatedJson ?? "{\"operations\":[]}");
                var delta = JObject.Parse(deltaOpsJson);

                // A missing or non-array "operations" on the accumulated side is replaced by a
                // fresh array, discarding whatever value it had.
                var accOps = accumulated["operations"] as JArray ?? new JArray();
                var deltaOps = delta["operations"] as JArray;
                // Returns the original string, not a reserialized one, so formatting is unchanged
                // when there is nothing to add.
                if (deltaOps == null || deltaOps.Count == 0) return accumulatedJson;

                foreach (var op in deltaOps)
                    accOps.Add(op.DeepClone());

                accumulated["operations"] = accOps;
                // Other top-level keys of the accumulated JSON such as options are kept; only the
                // delta's operations are taken.
                return accumulated.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(
                    nameof(BuildCanvasHelpers),
                    nameof(AppendOperationsJson),
                    "Failed to merge delta ops into accumulated JSON: " + ex.Message);
                return accumulatedJson;
            }
        }

        /// <summary>
        /// Picks the most recent script component (CSharpScript / PythonScript
        /// / *Script derivative) to receive build code. Preference order:
        /// <list type="number">
        ///   <item>Newest touched GUIDs that match a script component.</item>
        ///   <item>Currently selected canvas objects that match the script family.</item>
        ///   <item>Any selected script component (first one), regardless of language.</item>
        /// </list>
        /// </summary>
        public static IGH_DocumentObject FindBuildScriptTarget(
            GH_Document document,
            string language,
            IList<IGH_DocumentObject> selectedObjects,
            IEnumerable<Guid> recentlyTouchedGuids)
        {
            if (document == null) return null;

            if (recentlyTouchedGuids != null)
            {
                foreach (var guid in recentlyTouchedGuids)
                {
                    var obj = DocumentMapper.FindObject(document, guid);
                    // Touched GUIDs are tried in the order supplied, so callers must pass the
                    // newest first for "newest" to hold.
                    if (obj != null && ScriptMapper.IsScriptComponent(obj) && LanguageMatches(obj, language))
                        return obj;
                }
            }

            if (selectedObjects != null)
            {
                foreach (var obj in selectedObjects)
                {
                    if (ScriptMapper.IsScriptComponent(obj) && LanguageMatches(obj, language))
                        return obj;
                }

                // Last resort ignores language, so a selected script of another language can still
                // be returned.
                var anyScript = selectedObjects.FirstOrDefault(ScriptMapper.IsScriptComponent);
                if (anyScript != null) return anyScript;
            }

            return null;
        }

        /// <summary>
        /// Resolves the existing script component to use for a build loop,
        /// along with a compact focused schema memory around it.
        ///
        /// Resolution order:
        /// <list type="number">
        ///   <item>The <c>targetScriptInstanceGuid</c> hint, when it names a script component.</item>
        ///   <item>Newest touched instances from the last edit pass.</item>
        ///   <item>Selected script components.</item>
        /// </list>
        /// </summary>
        public static (IGH_DocumentObject scriptTarget, string compactSchemaJson) BuildScopedScriptContext(
            GH_Document document,
            string language,
            Dictionary<string, object> hints,
            IList<IGH_DocumentObject> selectedObjects,
            IEnumerable<Guid> recentlyTouchedGuids)
        {
            if (document == null)
                return (null, null);

            var target =
                ResolveHintedScriptTarget(document, hints) ??
                FindBuildScriptTarget(document, language, selectedObjects, recentlyTouchedGuids);

            if (target == null)
                return (null, null);

            // The schema is focused on the target alone; neighbors come from what the minimal
            // builder config adds around it.
            var schema = BuildIterationSchema(document, new[] { target.InstanceGuid });
            var schemaJson = schema != null ? GraphNetworkSchemaExtractor.ToJson(schema) : null;
            return (target, schemaJson);
        }

        private static IGH_DocumentObject ResolveHintedScriptTarget(GH_Document document, Dictionary<string, object> hints)
        {
            if (hints == null)
                return null;
            // The hint value may be any object; its ToString must yield GUID text.
            if (!hints.TryGetValue("targetScriptInstanceGuid", out var raw) || raw == null)
                return null;
            if (!Guid.TryParse(raw.ToString(), out var guid))
                return null;
            var obj = DocumentMapper.FindObject(document, guid);
            if (obj == null || !ScriptMapper.IsScriptComponent(obj))
                return null;
            return obj;
        }

        /// <summary>Returns true if the component matches the desired language
        /// or if the component's language is unknown. Loose match by design --
        /// CSharpScript and csharp are the same family.</summary>
        private static bool LanguageMatches(IGH_DocumentObject scriptComponent, string desiredLanguage)
        {
            // Missing desired language or unknown actual language both count as a match, so only
            // two known, different languages reject.
            if (string.IsNullOrEmpty(desiredLanguage)) return true;

            var actual = ScriptMapper.GetScriptLanguage(scriptComponent);
            if (string.IsNullOrEmpty(actual)) return true;
            if (actual.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) return true;

            return NormalizeLanguage(actual) == NormalizeLanguage(desiredLanguage);
        }

        private static string NormalizeLanguage(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var normalized = raw.Trim().ToLowerInvariant();
            // For example "C#" and "cs" both map to "csharp"; unrecognised names compare by their
            // lowercased trimmed text.
            return normalized switch
            {
                "csharp" or "cs" or "c#" => "csharp",
                "python" or "py" or "python3" => "python",
                _ => normalized
            };
        }

        /// <summary>
        /// Strips common ```json wrappers (and leading/trailing whitespace) and returns the inner JSON.
        /// If no markdown detected, assumes content is already raw JSON.
        /// </summary>
        public static string ExtractJsonFromMarkdown(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return content;

            var trimmed = content.Trim();

            // Quick exit if already leading with brace
            if (trimmed.StartsWith("{") || trimmed.StartsWith("[")) return content;

            int fenceStart = content.IndexOf("```json", StringComparison.OrdinalIgnoreCase);
            if (fenceStart < 0)
            {
                // Any fence is accepted when no json-tagged fence exists, so a language tag after
                // the backticks ends up skipped by the newline search below.
                fenceStart = content.IndexOf("```");
            }

            if (fenceStart >= 0)
            {
                int contentStart = content.IndexOf('\n', fenceStart);
                if (contentStart < 0)
                {
                    // no newline, maybe ```{...}```
                    contentStart = content.IndexOf('{', fenceStart);
                }
                else
                {
                    contentStart += 1; // after newline
                }

                if (contentStart >= 0)
                {
                    int fenceEnd = content.IndexOf("```", contentStart);
                    // An unclosed fence falls through to the brace scan.
                    if (fenceEnd > contentStart)
                    {
                        return content.Substring(contentStart, fenceEnd - contentStart).Trim();
                    }
                }
            }

            // Fallback: find first { and last }
            int firstBrace = content.IndexOf('{');
            if (firstBrace >= 0)
            {
                // Braces inside string values are counted too, so an unbalanced brace within a
                // string can cut the object short or leave it unmatched.
                int braceCount = 0;
                int lastBrace = -1;
                for (int i = firstBrace; i < content.Length; i++)
                {
                    if (content[i] == '{') braceCount++;
                    else if (content[i] == '}')
                    {
                        braceCount--;
                        if (braceCount == 0)
                        {
                            lastBrace = i;
                            break;
                        }
                    }
                }

                // With no matching close brace the whole original content is returned.
                if (lastBrace > firstBrace)
                {
                    return content.Substring(firstBrace, lastBrace - firstBrace + 1);
                }
            }

            return content;
        }
    }
}
