// Stand-in for the plug-in's backend service: ask answers, script code and iterate fixes, each
// computed from the request it answers (schema, prompt, instruction, errors); nothing is canned.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class Answers
    {
        // ---------------------------------------------------------------- ask

        private static HashSet<string> Words(string text)
            => new HashSet<string>(Regex.Matches((text ?? "").ToLowerInvariant(), @"[a-z0-9#]+").Cast<Match>()
                .SelectMany(m => new[] { m.Value, m.Value.EndsWith("s") ? m.Value.TrimEnd('s') : m.Value }));

        private static bool Names(HashSet<string> words, string name)
        {
            var parts = Regex.Matches((name ?? "").ToLowerInvariant(), @"[a-z0-9#]+").Cast<Match>().Select(m => m.Value).ToList();
            return parts.Count > 0 && parts.All(p => p.Length > 1 && words.Contains(p));
        }

        /// <summary>True when the question asks about values, so the answer first samples the canvas.</summary>
        public static bool WantsValues(string prompt, SchemaView schema)
            => schema.Components.Any(c => c.Out.Count > 0)
               && Regex.IsMatch(prompt ?? "", @"\b(values?|data|outputs?|results?)\b", RegexOptions.IgnoreCase);

        /// <summary>Output ports to sample: the named components, else the sinks of the flow (at most three).</summary>
        public static JArray SampleQueries(string prompt, SchemaView schema)
        {
            var words = Words(prompt);
            var withOutputs = schema.Components.Where(c => c.Out.Count > 0).ToList();
            var chosen = withOutputs.Where(c => Names(words, c.Name) || Names(words, c.Nick)).ToList();
            if (chosen.Count == 0) chosen = withOutputs.Where(c => c.Sink).ToList();
            if (chosen.Count == 0) chosen = withOutputs;
            var queries = new JArray();
            int i = 0;
            foreach (var c in chosen.Take(3))
                queries.Add(new JObject
                {
                    ["requestId"] = "q" + (++i), ["componentInstanceGuid"] = c.Id,
                    ["parameterName"] = c.Out[0].Label, ["parameterIndex"] = 0, ["isOutput"] = true
                });
            return queries;
        }

        /// <summary>The ask answer: what the schema sent holds, led by what the question names.</summary>
        public static string Ask(string prompt, SchemaView schema, string customInstructions, JToken samples = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"**Your question:** {prompt.Trim()}");
            sb.AppendLine();
            if (schema.Components.Count == 0)
            {
                sb.AppendLine(schema.Readable
                    ? "The definition I was sent holds no components or groups, so there is nothing on the canvas to explain yet. Add or select components and ask again."
                    : "I could not read the definition schema that came with the question, so I cannot describe the canvas.");
                AppendInstructions(sb, customInstructions);
                return sb.ToString().TrimEnd();
            }

            var words = Words(prompt);
            var byRef = schema.Components.Concat(schema.Neighbors).GroupBy(c => c.Ref).ToDictionary(g => g.Key, g => g.First());
            string Who(string reference) => byRef.TryGetValue(SchemaView.RefOwner(reference), out var c) ? c.Title : SchemaView.RefOwner(reference);

            int wires = schema.WireCount;
            sb.Append($"The definition I was sent holds {Count(schema.Components.Count, "component")} joined by {Count(wires, "wire")}");
            if (schema.Groups.Count > 0) sb.Append($" in {Count(schema.Groups.Count, "group")}");
            sb.AppendLine(".");

            var named = schema.Components.Where(c => Names(words, c.Name) || Names(words, c.Nick)).ToList();
            if (named.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("### What you asked about");
                foreach (var c in named)
                {
                    sb.AppendLine($"- **{c.Title}** ({c.Ref})" + (c.Value != null ? $" holds `{Planner.Shorten(c.Value, 60)}`" : "") + ".");
                    foreach (var p in c.In)
                        sb.AppendLine($"  - input {p.Label}: " + (p.From.Count > 0 ? "from " + string.Join(", ", p.From.Select(Who)) : "not connected"));
                    foreach (var p in c.Out)
                        sb.AppendLine($"  - output {p.Label}: " + (p.To.Count > 0 ? "to " + string.Join(", ", p.To.Select(Who)) : "not used downstream"));
                }
            }

            sb.AppendLine();
            sb.AppendLine("### How the data flows");
            int n = 0;
            foreach (var c in schema.Components)
            {
                var feeds = c.In.SelectMany(p => p.From).Select(Who).Distinct().ToList();
                string line = $"{++n}. **{c.Title}**";
                if (c.Value != null) line += $" = `{Planner.Shorten(c.Value, 40)}`";
                if (feeds.Count > 0) line += " ← " + string.Join(", ", feeds);
                else if (c.In.Count == 0) line += " (source)";
                if (c.Code != null) line += $" — script of {Count(c.Code.Split('\n').Length, "line")}";
                sb.AppendLine(line);
            }

            if (schema.Groups.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("### Groups");
                foreach (var g in schema.Groups)
                    sb.AppendLine($"- **{(string.IsNullOrEmpty(g.Name) ? "(unnamed)" : g.Name)}**: {string.Join(", ", g.Children.Select(Who))}");
            }

            var issues = schema.Components.SelectMany(c => c.Errors.Select(e => $"- ❌ {c.Title}: {e}")
                .Concat(c.Warnings.Select(w => $"- ⚠️ {c.Title}: {w}"))).ToList();
            sb.AppendLine();
            if (issues.Count > 0)
            {
                sb.AppendLine("### Messages on the canvas");
                foreach (var i in issues) sb.AppendLine(i);
            }
            else
            {
                sb.AppendLine("No component reports an error or a warning.");
            }

            if (samples != null) AppendSamples(sb, samples, schema);
            AppendInstructions(sb, customInstructions);
            return sb.ToString().TrimEnd();
        }

        private static void AppendSamples(StringBuilder sb, JToken samples, SchemaView schema)
        {
            sb.AppendLine();
            sb.AppendLine("### Values sampled from the canvas");
            var results = samples["results"] as JArray;
            if (results == null || results.Count == 0)
            {
                sb.AppendLine("The canvas returned no samples.");
                return;
            }
            foreach (var r in results)
            {
                string id = (string)r["componentInstanceGuid"];
                string who = schema.Components.FirstOrDefault(c => c.Id == id)?.Title ?? id;
                string port = (string)r["parameterNickname"] ?? (string)r["parameterName"] ?? "output";
                if (r["success"]?.Type == JTokenType.Boolean && !(bool)r["success"])
                {
                    sb.AppendLine($"- {who} {port}: could not be sampled ({(string)r["errorMessage"] ?? (string)r["errorCode"]}).");
                    continue;
                }
                var items = (r["sampledPaths"] as JArray ?? new JArray())
                    .SelectMany(p => (p["sampledItems"] as JArray ?? new JArray()).Select(i => i["value"]?.ToString()))
                    .ToList();
                sb.AppendLine($"- {who} {port}: " + (items.Count == 0 ? "no data" : string.Join(", ", items.Take(8)) + (items.Count > 8 ? ", …" : "")));
            }
        }

        private static void AppendInstructions(StringBuilder sb, string customInstructions)
        {
            if (string.IsNullOrWhiteSpace(customInstructions)) return;
            sb.AppendLine();
            sb.AppendLine($"_Your custom instructions were applied: {Planner.Shorten(customInstructions, 80)}_");
        }

        private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";

        // ---------------------------------------------------------------- script steps

        private static readonly (string Pattern, string Python, string CSharp)[] Operations =
        {
            (@"\b(add|adds|sum|plus)\b", "x + y", "xv + yv"),
            (@"\b(subtract|subtracts|minus|difference)\b", "x - y", "xv - yv"),
            (@"\b(multiply|multiplies|product|times)\b", "x * y", "xv * yv"),
            (@"\b(divide|divides|quotient|ratio)\b", "x / y if y else None", "yv != 0 ? (object)(xv / yv) : null"),
            (@"\b(average|mean)\b", "(x + y) / 2.0", "(xv + yv) / 2.0"),
            (@"\b(square|squares|squared)\b", "x * x", "xv * xv"),
            (@"\b(power|exponent)\b", "x ** y", "Math.Pow(xv, yv)"),
            (@"\b(max|maximum|larger|greater)\b", "max(x, y)", "Math.Max(xv, yv)"),
            (@"\b(min|minimum|smaller|lesser)\b", "min(x, y)", "Math.Min(xv, yv)"),
        };

        /// <summary>The quoted text an instruction asks to output, else the instruction itself.</summary>
        private static string TextOf(string instruction)
        {
            var q = Regex.Match(instruction, "[\"“']([^\"”']+)[\"”']");
            return q.Success ? q.Groups[1].Value : instruction.Trim();
        }

        /// <summary>Script code for the component's default ports (x, y in; a out), derived from the instruction.</summary>
        public static string ScriptCode(string language, string instruction)
        {
            var op = Operations.FirstOrDefault(o => Regex.IsMatch(instruction ?? "", o.Pattern, RegexOptions.IgnoreCase));
            string comment = Regex.Replace(instruction ?? "", @"\s+", " ").Trim();
            if (language == "python")
            {
                var sb = new StringBuilder();
                sb.AppendLine("# " + comment);
                if (op.Python != null)
                {
                    sb.AppendLine("x = 0 if x is None else x");
                    sb.AppendLine("y = 0 if y is None else y");
                    sb.AppendLine("a = " + op.Python);
                }
                else
                {
                    sb.AppendLine("a = " + JsonConvert.ToString(TextOf(instruction ?? "")));
                }
                return sb.ToString();
            }

            string body = op.CSharp != null
                ? "        double xv = x == null ? 0.0 : Convert.ToDouble(x);\n" +
                  "        double yv = y == null ? 0.0 : Convert.ToDouble(y);\n" +
                  $"        a = {op.CSharp};\n"
                : $"        a = {JsonConvert.ToString(TextOf(instruction ?? ""))};\n";
            return "// " + comment + "\n" +
                   "using System;\nusing System.Collections;\nusing System.Collections.Generic;\n\n" +
                   "using Rhino;\nusing Rhino.Geometry;\n\n" +
                   "using Grasshopper;\nusing Grasshopper.Kernel;\nusing Grasshopper.Kernel.Data;\nusing Grasshopper.Kernel.Types;\n\n" +
                   "public class Script_Instance : GH_ScriptInstance\n{\n" +
                   "    private void RunScript(object x, object y, ref object a)\n    {\n" +
                   body +
                   "    }\n}\n";
        }

        /// <summary>Operations for a C#/Python step: set the code of the script the schema or hints name, else add one and set its code.</summary>
        public static (JObject Request, string Message) ScriptOperations(string language, string instruction, JObject hints, SchemaView schema)
        {
            string code = ScriptCode(language, instruction);
            string target = (string)hints?["targetScriptInstanceGuid"];
            if (string.IsNullOrEmpty(target))
                target = schema.Components.FirstOrDefault(c => c.IsScript(language))?.Id;
            string languageName = language == "python" ? "Python 3" : "C#";
            var ops = new JArray();
            string message;
            if (!string.IsNullOrEmpty(target))
            {
                ops.Add(new JObject { ["type"] = "setScriptCode", ["operationId"] = "code1", ["instanceGuid"] = target, ["scriptCode"] = code });
                message = $"Replaced the code of the {languageName} script {target} ({Count(code.TrimEnd().Split('\n').Length, "line")}).";
            }
            else
            {
                ops.Add(new JObject { ["type"] = language == "python" ? "addPython3Script" : "addCSharpScript", ["operationId"] = "script1" });
                ops.Add(new JObject { ["type"] = "setScriptCode", ["operationId"] = "code1", ["source"] = new JObject { ["operationId"] = "script1" }, ["scriptCode"] = code });
                message = $"Added a {languageName} script (script1) with {Count(code.TrimEnd().Split('\n').Length, "line")} of code.";
            }
            return (new JObject { ["operations"] = ops, ["outputMessage"] = message }, message);
        }

        // ---------------------------------------------------------------- iterate steps

        private static readonly Regex MessageLine = new Regex(@"^\[(error|warning)\]\s*([0-9a-fA-F-]{36})?:?\s*(.*)$");

        /// <summary>
        /// iterate-edit: each "failed to collect data" message on an input gets a source of the
        /// input's type wired to it (slider, toggle, Construct Point, Unit Z). "fixed" when every
        /// message is answered (or none was sent); else needs_user_action naming the first one left.
        /// </summary>
        public static JObject IterateEdit(string errorsAndWarnings, SchemaView schema)
        {
            var lines = (errorsAndWarnings ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var ops = new JArray();
            var done = new List<string>();
            var left = new List<string>();
            int n = 0;
            foreach (string line in lines)
            {
                var m = MessageLine.Match(line);
                string guid = m.Success ? m.Groups[2].Value : "";
                string text = m.Success ? m.Groups[3].Value : line;
                var component = schema.Components.Concat(schema.Neighbors).FirstOrDefault(c => c.Id == guid);
                var param = Regex.Match(text, @"\((?:in|param): ([^)]+)\)\s*$");
                var named = Regex.Match(text, @"Input parameter (\S+) failed to collect data", RegexOptions.IgnoreCase);
                string portName = param.Success ? param.Groups[1].Value : named.Success ? named.Groups[1].Value : null;
                if (component == null || portName == null || text.IndexOf("failed to collect data", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    left.Add(line);
                    continue;
                }
                var port = component.In.FirstOrDefault(p => string.Equals(p.Nick, portName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Name, portName, StringComparison.OrdinalIgnoreCase)) ?? new SchemaPort { Name = portName };
                string type = Planner.InputTypeOf(Planner.Find(component.Name), port);
                string id = "fix" + (++n);
                JObject add;
                switch (type)
                {
                    case "num": add = new JObject { ["type"] = "addNumberSlider", ["operationId"] = id, ["minimum"] = 0, ["maximum"] = 10, ["value"] = 1, ["decimalPlaces"] = 0 }; break;
                    case "bool": add = new JObject { ["type"] = "addBooleanToggle", ["operationId"] = id, ["boolValue"] = true }; break;
                    case "pt":
                    case "plane": add = new JObject { ["type"] = "addComponent", ["operationId"] = id, ["componentName"] = "Construct Point" }; break;
                    case "vec": add = new JObject { ["type"] = "addComponent", ["operationId"] = id, ["componentName"] = "Unit Z" }; break;
                    default: left.Add(line); continue;
                }
                ops.Add(add);
                var source = new JObject { ["operationId"] = id };
                if ((string)add["type"] == "addComponent") source["parameterIndex"] = 0;
                ops.Add(new JObject
                {
                    ["type"] = "addConnection", ["source"] = source,
                    ["target"] = new JObject { ["instanceGuid"] = component.Id, ["parameterName"] = port.Label }
                });
                done.Add($"fed {component.Title}.{port.Label} from {id} ({(string)add["componentName"] ?? (string)add["type"]})");
            }

            string status = left.Count == 0 ? "fixed" : "needs_user_action";
            string message = lines.Count == 0 ? "No errors or warnings were sent; nothing to fix."
                : left.Count == 0 ? "Fixed: " + string.Join("; ", done) + "."
                : (done.Count > 0 ? "Fixed: " + string.Join("; ", done) + ". " : "") + "Needs your input: " + left[0];
            return new JObject { ["status"] = status, ["operations"] = left.Count == 0 ? ops : new JArray(), ["outputMessage"] = message };
        }

        /// <summary>
        /// iterate-script: "fixed" with no operations when no error was sent; an undefined name gets
        /// a definition in front of the code; anything else needs the user.
        /// </summary>
        public static JObject IterateScript(string language, string previousCode, string errorMessage, SchemaView schema)
        {
            var errors = (errorMessage ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (errors.Count == 0)
                return new JObject { ["status"] = "fixed", ["operations"] = new JArray(), ["outputMessage"] = "No script errors were sent; nothing to fix." };

            var undefined = errors.Select(e => Regex.Match(e, @"name '(\w+)' is not defined|The name '(\w+)' does not exist"))
                .Where(m => m.Success).Select(m => m.Groups[1].Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : m.Groups[2].Value)
                .Distinct().ToList();
            var target = schema.Components.FirstOrDefault(c => c.IsScript(language == "python" ? "python" : "csharp"));
            if (undefined.Count == 0 || target == null || previousCode == null)
                return new JObject { ["status"] = "needs_user_action", ["operations"] = new JArray(), ["outputMessage"] = errors[0] };

            string code = previousCode;
            if (language == "python")
            {
                code = string.Concat(undefined.Select(v => $"{v} = 0\n")) + code;
            }
            else
            {
                var open = Regex.Match(code, @"RunScript\([^)]*\)\s*\{");
                string defs = string.Concat(undefined.Select(v => $"\n        double {v} = 0;"));
                code = open.Success ? code.Insert(open.Index + open.Length, defs) : code;
            }
            return new JObject
            {
                ["status"] = "fixed",
                ["operations"] = new JArray { new JObject { ["type"] = "setScriptCode", ["operationId"] = "fix1", ["instanceGuid"] = target.Id, ["scriptCode"] = code } },
                ["outputMessage"] = "Defined " + string.Join(", ", undefined) + " before use."
            };
        }
    }
}
