// Stand-in for the plug-in's backend service: reads the definition schema (CompressedSchema JSON)
// that the plug-in sends with ask, build and iterate requests.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal sealed class SchemaPort
    {
        public string Name = "";
        public string Nick = "";
        public List<string> From = new List<string>();
        public List<string> To = new List<string>();

        public string Label => string.IsNullOrEmpty(Name) ? Nick : Name;
    }

    internal sealed class SchemaComponent
    {
        public string Id = "";
        public string Ref = "";
        public string Name = "";
        public string Nick = "";
        public string Value;
        public string Code;
        public int Order;
        public bool Sink;
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
        public List<SchemaPort> In = new List<SchemaPort>();
        public List<SchemaPort> Out = new List<SchemaPort>();

        public string Title => string.IsNullOrEmpty(Nick) || string.Equals(Nick, Name, StringComparison.OrdinalIgnoreCase)
            ? Name : $"{Name} \"{Nick}\"";

        public bool IsScript(string language)
        {
            if (language == "python")
                return Name.IndexOf("Python", StringComparison.OrdinalIgnoreCase) >= 0;
            return Name.IndexOf("C#", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    internal sealed class SchemaGroup
    {
        public string Name = "";
        public List<string> Children = new List<string>();
    }

    /// <summary>The parts of a CompressedSchema the answers use. An unreadable or empty schema gives an empty view.</summary>
    internal sealed class SchemaView
    {
        public List<SchemaComponent> Components = new List<SchemaComponent>();
        public List<SchemaGroup> Groups = new List<SchemaGroup>();
        public List<SchemaComponent> Neighbors = new List<SchemaComponent>();
        public bool Readable;

        public static SchemaView Parse(string json)
        {
            var view = new SchemaView();
            if (string.IsNullOrWhiteSpace(json)) return view;
            JObject root;
            try { root = JObject.Parse(json); } catch { return view; }
            view.Readable = true;

            foreach (var c in root["components"] as JArray ?? new JArray())
                if (c is JObject o) view.Components.Add(ReadComponent(o));
            foreach (var n in root["neighbors"] as JArray ?? new JArray())
                if (n is JObject o) view.Neighbors.Add(ReadComponent(o));
            foreach (var g in root["groups"] as JArray ?? new JArray())
            {
                if (!(g is JObject o)) continue;
                view.Groups.Add(new SchemaGroup
                {
                    Name = (string)o["name"] ?? (string)o["nick"] ?? "",
                    Children = (o["children"] as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>()
                });
            }
            view.Components = view.Components.OrderBy(c => c.Order).ToList();
            return view;
        }

        private static SchemaComponent ReadComponent(JObject o)
        {
            var c = new SchemaComponent
            {
                Id = (string)o["id"] ?? "",
                Ref = (string)o["ref"] ?? "",
                Name = (string)o["name"] ?? "",
                Nick = (string)o["nick"] ?? "",
                Value = (string)o["val"],
                Code = (string)o["code"],
                Order = o["order"]?.Type == JTokenType.Integer ? (int)o["order"] : 0,
                Sink = o["sink"]?.Type == JTokenType.Boolean && (bool)o["sink"],
            };
            c.Errors = ReadMessages(o["err"]);
            c.Warnings = ReadMessages(o["warn"]);
            c.In = ReadPorts(o["in"]);
            c.Out = ReadPorts(o["out"]);
            return c;
        }

        private static List<SchemaPort> ReadPorts(JToken token)
        {
            var list = new List<SchemaPort>();
            foreach (var p in token as JArray ?? new JArray())
            {
                // Neighbour entries list plain port names; components list port objects.
                if (p.Type == JTokenType.String) { list.Add(new SchemaPort { Name = p.ToString() }); continue; }
                if (!(p is JObject o)) continue;
                list.Add(new SchemaPort
                {
                    Name = (string)o["name"] ?? "",
                    Nick = (string)o["nick"] ?? "",
                    From = (o["from"] as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>(),
                    To = (o["to"] as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>()
                });
            }
            return list;
        }

        private static List<string> ReadMessages(JToken token)
        {
            var list = new List<string>();
            foreach (var m in token as JArray ?? new JArray())
            {
                if (m.Type == JTokenType.String) { list.Add(m.ToString()); continue; }
                if (!(m is JObject o)) continue;
                string text = (string)o["msg"] ?? "";
                string param = (string)o["param"];
                if (!string.IsNullOrEmpty(param)) text += $" ({(string)o["io"] ?? "param"}: {param})";
                list.Add(text);
            }
            return list;
        }

        /// <summary>The component a reference such as "A1.out0" or "A1 [neighbour]" points at.</summary>
        public static string RefOwner(string reference)
        {
            string r = Regex.Replace(reference ?? "", @"\s*\[neighbour\]$", "");
            int dot = r.IndexOf('.');
            return dot >= 0 ? r.Substring(0, dot) : r;
        }

        public int WireCount => Components.Sum(c => c.In.Sum(p => p.From.Count));
    }
}
