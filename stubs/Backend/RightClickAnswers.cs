// Stand-in for the plug-in's backend service: the script orchestrator's right-click pause. A
// script prompt about the right-click (context-menu) options of components in the definition it
// was sent first asks the plug-in for those components' menus; the resume answers as the
// orchestrator does, with the menus it received listed in the plan.
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public sealed partial class BackendServer
    {
        /// <summary>Paused script requests by run id, kept until their resume.</summary>
        private readonly Dictionary<string, JToken> _rightClickPauses = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The extract_right_click_schemas pause for a script prompt that asks about right-click
        /// options, naming the definition's components whose names the prompt mentions; null otherwise.
        /// </summary>
        private Reply RightClickPause(Request r)
        {
            string prompt = r.Str("UserPrompt") ?? "";
            if (!Regex.IsMatch(prompt, @"right[- ]click|context menu|\bmenu\b", RegexOptions.IgnoreCase)) return null;
            JObject schema = null;
            try { schema = JObject.Parse(r.Str("SchemaInformation") ?? "{}"); } catch (JsonException) { }
            // The definition's components carry their instance guid as "id" and their name as "n".
            var components = (Get(Get(schema, "definition") as JObject, "components") as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
            var named = components
                .Where(c => !string.IsNullOrEmpty(Str(c, "n")) && Regex.IsMatch(prompt, @"\b" + Regex.Escape(Str(c, "n")) + @"\b", RegexOptions.IgnoreCase))
                .Select(c => Str(c, "id")).ToList();
            if (named.Count == 0) return null;

            string runId = NewId();
            _rightClickPauses[runId] = r.Json.DeepClone();
            return Json(new
            {
                success = true, status = "paused", runId, conversationId = r.Str("ConversationId"),
                pausedState = new
                {
                    isPaused = true, pauseType = "extract_right_click_schemas", runId, roundtripCount = 0,
                    requestedComponentGuids = named,
                    context = "Reading the right-click options of the components the prompt names."
                }
            });
        }

        /// <summary>POST /api/commands/script/orchestrate/resume: the orchestrator's answer, its plan listing the menus received.</summary>
        private Reply ScriptOrchestrateResume(Request r)
        {
            string runId = r.Str("RunId") ?? "";
            if (!_rightClickPauses.TryGetValue(runId, out var original))
                return new Reply(410, new { success = false, status = "session_expired", errorMessage = "No paused script request for this run." });
            _rightClickPauses.Remove(runId);

            var resolution = (r.Tok("PendingPauseResolutions") as JArray)?.OfType<JObject>()
                .FirstOrDefault(x => Str(x, "PauseType") == "extract_right_click_schemas");
            JObject schemas;
            try { schemas = JObject.Parse(Str(resolution, "AdditionalSchemaInformation") ?? "{}"); }
            catch (JsonException) { return new Reply(400, new { success = false, errorMessage = "AdditionalSchemaInformation is not a JSON object." }); }

            var lines = new List<string>();
            foreach (var entry in schemas.Properties())
            {
                if (entry.Value.Type != JTokenType.String) { lines.Add($"{entry.Name}: could not be read"); continue; }
                var menu = JObject.Parse((string)entry.Value);
                string Items(JToken list) => string.Join(", ", (list as JArray ?? new JArray()).Select(i => string.Join("/", i["FullPath"] ?? new JArray())));
                var parts = new List<string>();
                if (menu["ComponentLevel"] is JArray own && own.Count > 0) parts.Add("component: " + Items(own));
                foreach (var side in new[] { "Inputs", "Outputs" })
                    foreach (var p in (menu[side] as JObject ?? new JObject()).Properties())
                        parts.Add($"{side.TrimEnd('s').ToLowerInvariant()} {p.Name}: {Items(p.Value)}");
                lines.Add($"{entry.Name}: " + (parts.Count == 0 ? "no options" : string.Join("; ", parts)));
            }

            var reply = ScriptOrchestrate(new Request { Method = r.Method, Path = r.Path, Raw = r.Raw, Json = original, Account = r.Account, Segments = r.Segments });
            if (reply.Status != 200) return reply;
            var body = JObject.Parse(reply.Body);
            body["runId"] = runId;
            body["plan"] = (string)body["plan"] + "\nRight-click options: " + string.Join(" | ", lines);
            return new Reply(200, body.ToString(Formatting.None));
        }
    }
}
