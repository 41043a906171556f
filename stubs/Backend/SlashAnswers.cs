// Stand-in for the plug-in's backend service: the explain, script (orchestrate and code) and general
// (classifier) commands, each answer computed from the request it answers (schema, prompt, errors).
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public sealed partial class BackendServer
    {
        /// <summary>POST /api/commands/explain: walks the ExplainSchema's components in flow order.</summary>
        private Reply Explain(Request r)
        {
            string limit = LimitReached(r.Account);
            if (limit != null) return new Reply(429, new { success = false, status = "usage_limit_exceeded", errorMessage = limit });

            string prompt = r.Str("UserPrompt") ?? "";
            string schemaJson = r.Str("SchemaInformation") ?? "";
            JObject schema;
            try { schema = JObject.Parse(schemaJson); }
            catch (JsonException) { return new Reply(400, new { success = false, errorMessage = "SchemaInformation is not an explain schema." }); }

            var components = (schema.GetValue("Components", StringComparison.OrdinalIgnoreCase) as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            var groups = (schema.GetValue("Groups", StringComparison.OrdinalIgnoreCase) as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            var names = components.ToDictionary(c => Str(c, "SimpleId") ?? "", c => Str(c, "Name") ?? "");
            string Owner(string reference) => SchemaView.RefOwner(reference);

            var sb = new StringBuilder();
            sb.AppendLine(string.IsNullOrWhiteSpace(prompt) ? "**What the selection does**" : $"**Your question:** {prompt.Trim()}");
            sb.AppendLine();
            sb.AppendLine($"The selection holds {components.Count} component{(components.Count == 1 ? "" : "s")}; in the order data flows through them:");
            int i = 0;
            foreach (var c in components)
            {
                var inputs = (Get(c, "IncomingEdges") as JArray)?.Select(e => e.ToString()).ToList() ?? new List<string>();
                var from = inputs.Select(e => e.Split(new[] { "<<", ">>", "<-", "->" }, StringSplitOptions.None).Last().Trim())
                    .Select(Owner).Select(id => names.TryGetValue(id, out var n) ? $"{n} ({id})" : id).Distinct().ToList();
                bool source = Get(c, "IsSource")?.Type == JTokenType.Boolean && (bool)Get(c, "IsSource");
                string role = source ? "starts the flow" : from.Count == 0 ? "has no wired inputs" : "takes data from " + string.Join(", ", from);
                sb.Append($"{++i}. **{Str(c, "Name")}** ({Str(c, "SimpleId")}) {role}");
                if (Get(c, "IsSink")?.Type == JTokenType.Boolean && (bool)Get(c, "IsSink")) sb.Append(" and ends it");
                sb.AppendLine(".");
            }
            foreach (var g in groups)
                sb.AppendLine($"Group \"{Str(g, "Name")}\" holds {string.Join(", ", (Get(g, "ChildNodeIds") as JArray ?? new JArray()).Select(t => t.ToString()))}.");

            string answer = sb.ToString().TrimEnd();
            var data = Charge(r.Account, prompt.Length + schemaJson.Length, answer.Length);
            return Json(new { success = true, status = "complete", response = answer, additionalData = data });
        }

        /// <summary>
        /// POST /api/commands/script/orchestrate: edit the script component in scope whose language the
        /// prompt names (or the only one), else add a new one in that language (Python 3 by default).
        /// </summary>
        private Reply ScriptOrchestrate(Request r)
        {
            string limit = LimitReached(r.Account);
            if (limit != null) return new Reply(429, new { success = false, status = "usage_limit_exceeded", errorMessage = limit });

            string prompt = r.Str("UserPrompt") ?? "";
            string asked = Backend.Planner.ScriptLanguage(prompt);
            JObject schema = null;
            try { schema = JObject.Parse(r.Str("SchemaInformation") ?? "{}"); } catch (JsonException) { }
            var scripts = ((Get(Get(schema, "scriptComponents") as JObject, "Components")) as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            string LanguageOf(JObject s) => Regex.IsMatch((Str(s, "Language") ?? "") + " " + (Str(s, "Name") ?? ""), "python", RegexOptions.IgnoreCase) ? "python" : "csharp";
            var target = scripts.Where(s => asked == null || LanguageOf(s) == asked).ToList();

            string conversationId = r.Str("ConversationId") ?? NewId();
            string plan = $"Script plan: {Backend.Planner.Shorten(prompt, 120)}";
            if (target.Count == 1)
            {
                string language = LanguageOf(target[0]);
                return Json(new
                {
                    success = true, status = "complete", plan, conversationId, response = (string)null,
                    additionalData = new { requiresDefinitionEdit = false, intentKind = "EditExisting", language, scriptPlan = plan, targetScriptComponentId = Str(target[0], "InstanceGuid") }
                });
            }

            string lang = asked ?? "python";
            var ops = new JObject { ["operations"] = new JArray { new JObject { ["type"] = lang == "python" ? "addPython3Script" : "addCSharpScript", ["operationId"] = "script1" } } };
            return Json(new
            {
                success = true, status = "complete", plan, conversationId, response = ops.ToString(Formatting.None),
                additionalData = new { requiresDefinitionEdit = true, intentKind = "CreateNew", language = lang, scriptPlan = plan }
            });
        }

        /// <summary>POST /api/commands/script: the code for the component's default ports, derived from the prompt.</summary>
        private Reply ScriptCode(Request r)
        {
            string limit = LimitReached(r.Account);
            if (limit != null) return new Reply(429, new { success = false, status = "usage_limit_exceeded", errorMessage = limit });

            string prompt = r.Str("UserPrompt") ?? "";
            string language = (r.Str("Language") ?? "python").ToLowerInvariant().Contains("python") ? "python" : "csharp";
            string code = Answers.ScriptCode(language, prompt);
            string previousError = r.Str("PreviousError");
            string message = $"Wrote {code.TrimEnd().Split('\n').Length} lines of {(language == "python" ? "Python" : "C#")} for: {Backend.Planner.Shorten(prompt, 60)}"
                + (string.IsNullOrEmpty(previousError) ? "" : $" (after: {Backend.Planner.Shorten(previousError, 60)})");
            var data = Charge(r.Account, prompt.Length + (r.Str("SchemaInformation") ?? "").Length, code.Length);
            return Json(new { success = true, code, message, conversationId = r.Str("ConversationId"), additionalData = data });
        }

        /// <summary>POST /api/commands/general: names the slash command the prompt's words call for.</summary>
        private Reply General(Request r)
        {
            string prompt = (r.Str("UserPrompt") ?? "").Trim();
            string t = prompt.ToLowerInvariant();
            string command =
                Regex.IsMatch(t, @"\bexplain\b|\bwhat does (this|it)\b") ? "explain"
                : Backend.Planner.ScriptLanguage(t) != null || Regex.IsMatch(t, @"\bscript\b|\bcode\b") ? "script"
                : Backend.Planner.Mentions(prompt).Count > 0 && Regex.IsMatch(t, @"\b(add|create|make|build|draw|connect)\b") ? "build"
                : Regex.IsMatch(t, @"\?|^(why|what|how|which|where|when|is|are|can|does)\b") ? "ask"
                : null;
            if (command == null)
                return Json(new { success = true, isSafe = true, isClassified = false, userMessage = "I could not tell which command this is for. Try /ask, /build, /explain or /script with your prompt." });
            return Json(new { success = true, isSafe = true, isClassified = true, classifiedCommand = command });
        }
    }
}
