// Stand-in for the plug-in's backend service: the Build planner and edit steps. Plans and edit
// operations are derived from the prompt (the Grasshopper components it names, in order) and from
// the schema and component library the plug-in sent; nothing is canned.
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal sealed class VocabPort
    {
        public string Name, Nick, Type;
        public VocabPort(string name, string nick, string type) { Name = name; Nick = nick; Type = type; }
    }

    /// <summary>A standard Grasshopper object the planner recognises in a prompt, with its ports in catalog order.</summary>
    internal sealed class VocabEntry
    {
        public string Name;
        public string Kind; // slider, toggle, panel, component
        public string[] Aliases;
        public VocabPort[] Inputs = new VocabPort[0];
        public VocabPort[] Outputs = new VocabPort[0];

        public string OutType => Kind == "slider" ? "num" : Kind == "toggle" ? "bool" : Outputs.Length > 0 ? Outputs[0].Type : "any";
    }

    internal sealed class PlanStep
    {
        public string Kind = "edit";
        public string Instruction = "";
        public string Label = "";
        public Dictionary<string, object> Hints = new Dictionary<string, object>();
    }

    internal static class Planner
    {
        private static VocabPort P(string name, string nick, string type) => new VocabPort(name, nick, type);

        private static VocabEntry C(string name, string[] aliases, VocabPort[] inputs, VocabPort[] outputs)
            => new VocabEntry { Name = name, Kind = "component", Aliases = aliases, Inputs = inputs, Outputs = outputs };

        /// <summary>Port types: num, bool, pt, plane, vec, crv, geo, any.</summary>
        public static readonly List<VocabEntry> Vocabulary = new List<VocabEntry>
        {
            new VocabEntry { Name = "Number Slider", Kind = "slider", Aliases = new[] { "number slider", "slider" } },
            new VocabEntry { Name = "Boolean Toggle", Kind = "toggle", Aliases = new[] { "boolean toggle", "toggle" } },
            new VocabEntry { Name = "Panel", Kind = "panel", Aliases = new[] { "panel" } },
            C("Point", new[] { "point parameter", "point param" }, new[] { P("Point", "Pt", "pt") }, new[] { P("Point", "Pt", "pt") }),
            C("Construct Point", new[] { "construct point", "point" },
                new[] { P("X coordinate", "X", "num"), P("Y coordinate", "Y", "num"), P("Z coordinate", "Z", "num") }, new[] { P("Point", "Pt", "pt") }),
            C("Circle", new[] { "circle" }, new[] { P("Plane", "P", "plane"), P("Radius", "R", "num") }, new[] { P("Circle", "C", "crv") }),
            C("Polygon", new[] { "polygon" },
                new[] { P("Plane", "P", "plane"), P("Radius", "R", "num"), P("Segments", "S", "num"), P("Fillet Radius", "Rf", "num") },
                new[] { P("Polygon", "P", "crv"), P("Length", "L", "num") }),
            C("Rectangle", new[] { "rectangle" },
                new[] { P("Plane", "P", "plane"), P("X Size", "X", "num"), P("Y Size", "Y", "num"), P("Radius", "R", "num") },
                new[] { P("Rectangle", "R", "crv"), P("Length", "L", "num") }),
            C("Line", new[] { "line" }, new[] { P("Start Point", "A", "pt"), P("End Point", "B", "pt") }, new[] { P("Line", "L", "crv") }),
            C("Divide Curve", new[] { "divide curve" }, new[] { P("Curve", "C", "crv"), P("Count", "N", "num"), P("Kinks", "K", "bool") },
                new[] { P("Points", "P", "pt"), P("Tangents", "T", "vec"), P("Parameters", "t", "num") }),
            C("Move", new[] { "move" }, new[] { P("Geometry", "G", "geo"), P("Motion", "T", "vec") }, new[] { P("Geometry", "G", "geo"), P("Transform", "X", "any") }),
            C("Scale", new[] { "scale" }, new[] { P("Geometry", "G", "geo"), P("Center", "C", "pt"), P("Factor", "F", "num") },
                new[] { P("Geometry", "G", "geo"), P("Transform", "X", "any") }),
            C("Rotate", new[] { "rotate" }, new[] { P("Geometry", "G", "geo"), P("Angle", "A", "num"), P("Plane", "P", "plane") },
                new[] { P("Geometry", "G", "geo"), P("Transform", "X", "any") }),
            C("Extrude", new[] { "extrude", "extrusion" }, new[] { P("Base", "B", "geo"), P("Direction", "D", "vec") }, new[] { P("Extrusion", "E", "geo") }),
            C("Unit X", new[] { "unit x" }, new[] { P("Factor", "F", "num") }, new[] { P("Unit vector", "V", "vec") }),
            C("Unit Y", new[] { "unit y" }, new[] { P("Factor", "F", "num") }, new[] { P("Unit vector", "V", "vec") }),
            C("Unit Z", new[] { "unit z" }, new[] { P("Factor", "F", "num") }, new[] { P("Unit vector", "V", "vec") }),
            C("Vector XYZ", new[] { "vector xyz", "vector" },
                new[] { P("X component", "X", "num"), P("Y component", "Y", "num"), P("Z component", "Z", "num") },
                new[] { P("Vector", "V", "vec"), P("Length", "L", "num") }),
            C("Sphere", new[] { "sphere" }, new[] { P("Base", "B", "plane"), P("Radius", "R", "num") }, new[] { P("Sphere", "S", "geo") }),
            C("Addition", new[] { "addition", "plus" }, new[] { P("A", "A", "num"), P("B", "B", "num") }, new[] { P("Result", "R", "num") }),
            C("Subtraction", new[] { "subtraction", "minus" }, new[] { P("A", "A", "num"), P("B", "B", "num") }, new[] { P("Result", "R", "num") }),
            C("Multiplication", new[] { "multiplication", "multiply", "times" }, new[] { P("A", "A", "num"), P("B", "B", "num") }, new[] { P("Result", "R", "num") }),
            C("Division", new[] { "division" }, new[] { P("A", "A", "num"), P("B", "B", "num") }, new[] { P("Result", "R", "num") }),
            C("Series", new[] { "series" }, new[] { P("Start", "S", "num"), P("Step", "N", "num"), P("Count", "C", "num") }, new[] { P("Series", "S", "num") }),
            C("Range", new[] { "range component", "range of numbers" }, new[] { P("Domain", "D", "num"), P("Steps", "N", "num") }, new[] { P("Range", "R", "num") }),
        };

        public static VocabEntry Find(string componentName)
            => Vocabulary.FirstOrDefault(v => string.Equals(v.Name, componentName, StringComparison.OrdinalIgnoreCase));

        public static string ScriptLanguage(string text)
        {
            string t = (text ?? "").ToLowerInvariant();
            if (Regex.IsMatch(t, @"\bpython\b")) return "python";
            if (Regex.IsMatch(t, @"c#|\bcsharp\b|\bc sharp\b")) return "csharp";
            return null;
        }

        // ---------------------------------------------------------------- prompt reading

        internal sealed class Mention
        {
            public VocabEntry Entry;
            public int Position;
            public int Count = 1;
        }

        private static readonly Dictionary<string, int> NumberWords = new Dictionary<string, int>
        {
            ["a"] = 1, ["an"] = 1, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5, ["six"] = 6,
        };

        /// <summary>The vocabulary objects a text names, in the order it names them; longer names win over the words inside them.</summary>
        public static List<Mention> Mentions(string text)
        {
            string lower = (text ?? "").ToLowerInvariant();
            var taken = new bool[lower.Length];
            var found = new List<Mention>();
            foreach (var (entry, alias) in Vocabulary.SelectMany(v => v.Aliases.Select(a => (v, a))).OrderByDescending(x => x.a.Length))
            {
                foreach (Match m in Regex.Matches(lower, @"\b" + Regex.Escape(alias) + @"(e?s)?\b"))
                {
                    if (Enumerable.Range(m.Index, m.Length).Any(i => taken[i])) continue;
                    for (int i = m.Index; i < m.Index + m.Length; i++) taken[i] = true;
                    var mention = new Mention { Entry = entry, Position = m.Index };
                    var before = Regex.Match(lower.Substring(0, m.Index), @"(\w+)\s+$");
                    if (before.Success)
                    {
                        string w = before.Groups[1].Value;
                        if (int.TryParse(w, out int n) && n > 0 && n <= 6) mention.Count = n;
                        else if (NumberWords.TryGetValue(w, out n)) mention.Count = n;
                    }
                    found.Add(mention);
                }
            }
            return found.OrderBy(m => m.Position).ToList();
        }

        private static readonly Regex RangePattern = new Regex(
            @"(?:from|between)?\s*(-?\d+(?:\.\d+)?)\s*(?:to|and|\.\.)\s*(-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);

        /// <summary>Every "from A to B" / "between A and B" in the text, in order.</summary>
        public static List<(decimal Min, decimal Max, int Decimals)> Ranges(string text)
        {
            var list = new List<(decimal, decimal, int)>();
            foreach (Match m in RangePattern.Matches(text ?? ""))
            {
                decimal a = decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                decimal b = decimal.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                int decimals = Math.Max(Decimals(m.Groups[1].Value), Decimals(m.Groups[2].Value));
                list.Add((Math.Min(a, b), Math.Max(a, b), decimals));
            }
            return list;
        }

        private static int Decimals(string number)
        {
            int dot = number.IndexOf('.');
            return dot < 0 ? 0 : number.Length - dot - 1;
        }

        // ---------------------------------------------------------------- planning

        /// <summary>
        /// Splits a Build prompt into steps: one per clause ("then", ";", sentence ends) that names
        /// components or a script language. A clause that names neither adds detail to the step
        /// before it. An empty plan means the prompt named nothing the planner knows.
        /// </summary>
        public static List<PlanStep> Plan(string prompt, SchemaView selection)
        {
            var steps = new List<PlanStep>();
            var clauses = Regex.Split(prompt ?? "", @"(?:\r?\n|;|\.(?=\s|$)|,?\s+\bthen\b\s+)", RegexOptions.IgnoreCase)
                .Select(c => c.Trim()).Where(c => c.Length > 0);
            foreach (string clause in clauses)
            {
                string language = ScriptLanguage(clause);
                var mentions = Mentions(clause);
                if (language == null && mentions.Count == 0)
                {
                    if (steps.Count > 0) steps[steps.Count - 1].Instruction += ". " + clause;
                    continue;
                }

                var step = new PlanStep { Instruction = clause };
                if (language != null)
                {
                    step.Kind = language;
                    step.Label = (language == "python" ? "Python" : "C#") + " script: " + Shorten(clause, 48);
                    var target = selection.Components.FirstOrDefault(c => c.IsScript(language));
                    if (target != null) step.Hints["targetScriptInstanceGuid"] = target.Id;
                }
                else
                {
                    step.Label = "Add " + string.Join(", ", mentions.Select(m => m.Count > 1 ? $"{m.Count} × {m.Entry.Name}" : m.Entry.Name));
                }
                steps.Add(step);
            }
            return steps;
        }

        public static string Shorten(string s, int max)
        {
            s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
            return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        }

        // ---------------------------------------------------------------- edit operations

        private sealed class Placed
        {
            public JObject Endpoint;      // {operationId} or {instanceGuid}
            public string Label;
            public VocabEntry Entry;      // null for schema components not in the vocabulary
            public List<SchemaPort> SchemaInputs; // for components already on the canvas
            public bool[] Used;
            public bool Feeds;            // its output is wired somewhere
            public bool New;
        }

        /// <summary>
        /// The DefinitionEditRequest for one edit instruction: adds the components it names in
        /// order and wires each one's first output into the next compatible free input; sliders and
        /// toggles feed the first free numeric (boolean) input; a panel shows what comes before it.
        /// Components already in the schema (the previous step's) continue the chain.
        /// </summary>
        public static (JObject Request, string Message) EditOperations(string instruction, SchemaView schema, ComponentLibrary library)
        {
            var ops = new JArray();
            var said = new List<string>();
            var skipped = new List<string>();
            var wires = new List<string>();
            var ranges = new Queue<(decimal Min, decimal Max, int Decimals)>(Ranges(instruction));
            var ids = new Dictionary<string, int>();
            var placed = new List<Placed>();
            var pending = new List<Placed>();
            Placed chain = null;
            string chainType = null;

            // The chain starts at the last sink of the components the step was given.
            var existing = schema.Components.Where(c => c.Out.Count > 0).ToList();
            var last = existing.Where(c => c.Sink).OrderBy(c => c.Order).LastOrDefault() ?? existing.LastOrDefault();
            foreach (var c in schema.Components)
            {
                var entry = Find(c.Name);
                placed.Add(new Placed
                {
                    Endpoint = new JObject { ["instanceGuid"] = c.Id },
                    Label = c.Title,
                    Entry = entry,
                    SchemaInputs = c.In,
                    Used = c.In.Select(p => p.From.Count > 0).ToArray()
                });
            }
            if (last != null)
            {
                chain = placed[schema.Components.IndexOf(last)];
                chainType = Find(last.Name)?.OutType ?? "any";
            }

            string NewId(string name)
            {
                string key = Regex.Replace(name.ToLowerInvariant(), @"[^a-z0-9]", "");
                ids[key] = ids.TryGetValue(key, out int n) ? n + 1 : 1;
                return key + ids[key];
            }

            bool Connect(Placed from, int fromIndex, string fromType, Placed to)
            {
                int slot = FreeInput(to, fromType);
                if (slot < 0) return false;
                to.Used[slot] = true;
                var source = (JObject)from.Endpoint.DeepClone();
                if (from.Entry == null || from.Entry.Kind == "component") source["parameterIndex"] = fromIndex;
                var target = (JObject)to.Endpoint.DeepClone();
                if (to.SchemaInputs != null) target["parameterName"] = to.SchemaInputs[slot].Label;
                else target["parameterIndex"] = library.InputIndex(to.Entry, slot);
                ops.Add(new JObject { ["type"] = "addConnection", ["source"] = source, ["target"] = target });
                wires.Add($"{from.Label} → {to.Label}{PortSuffix(to, slot)}");
                from.Feeds = true;
                return true;
            }

            foreach (var mention in Mentions(instruction))
            {
                var entry = mention.Entry;
                if (entry.Kind == "component" && !library.Has(entry.Name))
                {
                    skipped.Add(entry.Name);
                    continue;
                }
                (decimal, decimal, int)? mentionRange = null;
                for (int k = 0; k < mention.Count; k++)
                {
                    string id = NewId(entry.Name);
                    var item = new Placed { Endpoint = new JObject { ["operationId"] = id }, Label = id, Entry = entry, Used = new bool[entry.Inputs.Length], New = true };
                    switch (entry.Kind)
                    {
                        case "slider":
                        {
                            // "two sliders from 1 to 10": copies share their mention's range.
                            if (ranges.Count > 0) mentionRange = ranges.Dequeue();
                            var (min, max, decimals) = mentionRange ?? (0m, 10m, 0);
                            decimal value = Math.Round((min + max) / 2m, decimals, MidpointRounding.AwayFromZero);
                            ops.Add(new JObject
                            {
                                ["type"] = "addNumberSlider", ["operationId"] = id,
                                ["minimum"] = min, ["maximum"] = max, ["value"] = value, ["decimalPlaces"] = decimals
                            });
                            said.Add($"{id} ({min.ToString(CultureInfo.InvariantCulture)}..{max.ToString(CultureInfo.InvariantCulture)})");
                            pending.Add(item);
                            break;
                        }
                        case "toggle":
                            ops.Add(new JObject { ["type"] = "addBooleanToggle", ["operationId"] = id, ["boolValue"] = Regex.IsMatch(instruction, @"\b(true|on)\b", RegexOptions.IgnoreCase) });
                            said.Add(id);
                            pending.Add(item);
                            break;
                        case "panel":
                        {
                            Placed feed = chain ?? pending.LastOrDefault();
                            ops.Add(new JObject { ["type"] = "addPanel", ["operationId"] = id, ["content"] = feed == null ? instruction : "" });
                            said.Add(id);
                            if (feed != null)
                            {
                                var source = (JObject)feed.Endpoint.DeepClone();
                                if (feed.Entry == null || feed.Entry.Kind == "component") source["parameterIndex"] = 0;
                                ops.Add(new JObject { ["type"] = "addConnection", ["source"] = source, ["target"] = new JObject { ["operationId"] = id } });
                                wires.Add($"{feed.Label} → {id}");
                                feed.Feeds = true;
                                pending.Remove(feed);
                            }
                            break;
                        }
                        default:
                        {
                            ops.Add(new JObject { ["type"] = "addComponent", ["operationId"] = id, ["componentName"] = entry.Name });
                            said.Add(id);
                            placed.Add(item);
                            if (chain != null) Connect(chain, 0, chainType, item);
                            foreach (var src in pending.ToList())
                                if (Connect(src, 0, src.Entry.OutType, item)) pending.Remove(src);
                            chain = item;
                            chainType = entry.OutType;
                            break;
                        }
                    }
                }
            }

            // "extrude a circle": a new component whose output is unused feeds the nearest earlier one with room.
            var added = placed.Where(x => x.New).ToList();
            for (int i = added.Count - 1; i > 0; i--)
            {
                if (added[i].Feeds) continue;
                for (int j = i - 1; j >= 0; j--)
                    if (Connect(added[i], 0, added[i].Entry.OutType, added[j])) break;
            }

            // Sources named after the component they feed go to the latest component with room.
            foreach (var src in pending.ToList())
                foreach (var target in Enumerable.Reverse(placed))
                    if (Connect(src, 0, src.Entry.OutType, target)) { pending.Remove(src); break; }

            var message = new List<string>();
            if (said.Count > 0) message.Add("Added " + string.Join(", ", said) + ".");
            if (wires.Count > 0) message.Add("Wired " + string.Join("; ", wires) + ".");
            if (pending.Count > 0) message.Add("Left unconnected: " + string.Join(", ", pending.Select(p => p.Label)) + " (no free input of a matching type).");
            if (skipped.Count > 0) message.Add("Not in your component library: " + string.Join(", ", skipped.Distinct()) + ".");
            if (said.Count == 0) message.Add("The instruction names no Grasshopper component I know (for example " +
                string.Join(", ", Vocabulary.Take(6).Select(v => v.Name)) + ").");

            var request = new JObject { ["operations"] = ops, ["outputMessage"] = string.Join(" ", message) };
            return (request, request["outputMessage"].ToString());
        }

        private static string PortSuffix(Placed to, int slot)
        {
            if (to.SchemaInputs != null) return "." + to.SchemaInputs[slot].Label;
            return to.Entry.Inputs.Length > 1 ? "." + to.Entry.Inputs[slot].Name : "";
        }

        private static int FreeInput(Placed to, string outType)
        {
            for (int i = 0; i < to.Used.Length; i++)
            {
                if (to.Used[i]) continue;
                string inType = to.SchemaInputs != null ? InputTypeOf(to.Entry, to.SchemaInputs[i]) : to.Entry.Inputs[i].Type;
                if (Accepts(inType, outType)) return i;
            }
            return -1;
        }

        /// <summary>The type of an input already on the canvas: from the vocabulary when the component is known, else from its name.</summary>
        public static string InputTypeOf(VocabEntry entry, SchemaPort port)
        {
            var known = entry?.Inputs.FirstOrDefault(p =>
                string.Equals(p.Name, port.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Nick, port.Nick, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Nick, port.Name, StringComparison.OrdinalIgnoreCase));
            if (known != null) return known.Type;
            string n = (port.Label ?? "").ToLowerInvariant();
            if (Regex.IsMatch(n, @"\b(radius|count|factor|size|number|steps?|start|length|angle|height|width|x|y|z|a|b|n|r|f)\b")) return "num";
            if (Regex.IsMatch(n, @"\b(point|center|origin|pt)\b")) return "pt";
            if (Regex.IsMatch(n, @"\b(plane|p)\b")) return "plane";
            if (Regex.IsMatch(n, @"\b(direction|motion|vector|d|t|v)\b")) return "vec";
            return "any";
        }

        public static bool Accepts(string inType, string outType)
        {
            if (inType == "any" || outType == "any") return true;
            switch (inType)
            {
                case "plane": return outType == "plane" || outType == "pt";
                case "geo": return outType == "geo" || outType == "crv" || outType == "pt";
                default: return inType == outType;
            }
        }
    }

    /// <summary>The component library (ComponentsDatabase) the plug-in uploads with its first ask or build.</summary>
    internal sealed class ComponentLibrary
    {
        private readonly Dictionary<string, JObject> _byName = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        public int Count => _byName.Count;
        public IEnumerable<JObject> Components => _byName.Values;

        public static readonly ComponentLibrary Empty = new ComponentLibrary();

        public static ComponentLibrary Parse(string json)
        {
            var lib = new ComponentLibrary();
            var root = JObject.Parse(json);
            var components = root.GetValue("Components", StringComparison.OrdinalIgnoreCase) as JObject
                ?? throw new FormatException("the database has no Components object");
            foreach (var prop in components.Properties())
            {
                if (!(prop.Value is JObject c)) continue;
                string name = (string)c.GetValue("Name", StringComparison.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(name) && !lib._byName.ContainsKey(name)) lib._byName[name] = c;
            }
            return lib;
        }

        /// <summary>With no library uploaded every vocabulary name is assumed present.</summary>
        public bool Has(string name) => Count == 0 || _byName.ContainsKey(name);

        /// <summary>The catalog's index of a vocabulary input, matched by name or nickname; the vocabulary order otherwise.</summary>
        public int InputIndex(VocabEntry entry, int slot)
        {
            if (!_byName.TryGetValue(entry.Name, out var c)) return slot;
            var inputs = c.GetValue("Inputs", StringComparison.OrdinalIgnoreCase) as JArray;
            if (inputs == null) return slot;
            var want = entry.Inputs[slot];
            for (int i = 0; i < inputs.Count; i++)
            {
                string n = (string)inputs[i]["Name"], nick = (string)inputs[i]["Nickname"];
                if (string.Equals(n, want.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(nick, want.Nick, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return slot;
        }
    }
}
