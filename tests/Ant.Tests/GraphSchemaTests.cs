/*
 * Builds a small definition as a user would (a number slider wired into a C# script's input x, the
 * script's output a wired into a panel, and a group holding the slider and script), selects all
 * three, and feeds it to the graph network builder three times as the ask, explain and script
 * commands do. Each schema's JSON is then checked for the same components in the order they were
 * added, their short refs and names, every wire in that schema's own notation, and the group's
 * membership. The ask schema writes each wire from both ends, the explain schema only from the
 * receiving end, and the script schema marks the script component's wires as neighbour edges.
 */
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.SDK.Mappers;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ant.Tests
{
    /// <summary>
    /// The graph network builder: the ask, explain and script schemas the commands send, built as
    /// the commands build them, describe the document's components, wires and groups.
    /// </summary>
    public class GraphSchemaTests
    {
        /// <summary>
        /// Shared host: the document is cleared first and last so other tests see no leftover
        /// objects.
        /// </summary>
        private static readonly PluginHost P = PluginHost.Instance;

        [Fact]
        public void Schemas_DescribeExactlyTheComponentsWiresAndGroup()
        {
            P.ClearDocument();
            var (slider, script, panel, group) = P.Ui(() =>
            {
                var s = new GH_NumberSlider { NickName = "Count" };
                var c = new GH_CSharpScriptComponent();
                var p = new GH_Panel { NickName = "Result" };
                var g = new GH_Group { NickName = "Inputs" };
                // Attributes are created before Selected is set, and all three are selected so the
                // selection-based builds below take in the whole definition.
                foreach (var o in new IGH_DocumentObject[] { s, c, p }) { o.CreateAttributes(); o.Attributes.Selected = true; P.Document.AddObject(o, false); }
                // The slider feeds the script's first input, which the schemas name x; the panel
                // reads the script's second output, named a.
                c.Params.Input[0].AddSource(s);
                p.AddSource(c.Params.Output[1]);
                // Children are added by instance id, so the components must already be in the
                // document before the group is.
                g.AddObject(s.InstanceGuid);
                g.AddObject(c.InstanceGuid);
                g.CreateAttributes();
                P.Document.AddObject(g, false);
                // A solution is run before any schema is built.
                P.Document.NewSolution(false);
                return (s, c, p, g);
            });

            var (ask, explain, orchestrate) = P.Ui(() =>
            {
                var document = P.Document;
                // Ask always passes the selection; explain and script pass null when it is empty,
                // which does not arise here since three objects are selected.
                var selected = DocumentMapper.GetSelectedObjects(document);
                // AskCommand: the selection through the minimal builder, compressed.
                var askNetwork = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal).Build("", selected);
                var askJson = GraphNetworkSchemaExtractor.ToJson(GraphNetworkSchemaExtractor.ExtractSchema(askNetwork));
                // ExplainCommand and ScriptCommand (orchestration): the selection, or null when empty.
                var explainNetwork = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal).Build(string.Empty, selected.Any() ? selected : null);
                var explainJson = GraphNetworkSchemaExtractor.ToJson(GraphNetworkSchemaExtractor.ExtractExplainSchema(explainNetwork));
                var scriptNetwork = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal).Build(userPrompt: "", selectedObjects: selected.Any() ? selected : null);
                var orchestrateJson = GraphNetworkSchemaExtractor.ToJson(GraphNetworkSchemaExtractor.ExtractScriptOrchestrateSchema(scriptNetwork));
                return (askJson, explainJson, orchestrateJson);
            });
            // Expected ids, refs and names in the order the objects were added; only the slider
            // and script are group children.
            var ids = new IGH_DocumentObject[] { slider, script, panel }.Select(o => o.InstanceGuid.ToString()).ToArray();
            var refs = new[] { "number_slider_1", "c_script_1", "panel_1" };
            var names = new[] { "Number Slider", "C# Script", "Panel" };
            var children = new[] { "number_slider_1", "c_script_1" };

            // Ask (compressed): the three components, each wire seen from both of its ends, the group, no neighbours.
            var a = JObject.Parse(ask);
            var components = a["components"].ToList();
            Assert.Equal(ids, components.Select(c => (string)c["id"]));
            Assert.Equal(refs, components.Select(c => (string)c["ref"]));
            Assert.Equal(names, components.Select(c => (string)c["name"]));
            var wires = new[] { "number_slider_1 -> c_script_1.x", "c_script_1.a -> panel_1" };
            // A port whose nick equals its component's ref is written bare, as for the panel's
            // single port, otherwise as ref.nick, for example c_script_1 with port x gives
            // c_script_1.x.
            string End(JToken c, JToken port) => (string)port["nick"] == (string)c["ref"] ? (string)c["ref"] : c["ref"] + "." + port["nick"];
            // Wires rebuilt from input ends and from output ends must both equal the same list, so
            // each wire appears once at each end.
            Assert.Equal(wires, components.SelectMany(c => c["in"].SelectMany(p => (p["from"] ?? new JArray()).Select(f => f + " -> " + End(c, p)))));
            Assert.Equal(wires, components.SelectMany(c => c["out"].SelectMany(p => (p["to"] ?? new JArray()).Select(t => End(c, p) + " -> " + t))));
            var askGroup = Assert.Single(a["groups"]);
            Assert.Equal(group.InstanceGuid.ToString(), (string)askGroup["id"]);
            Assert.Equal("Inputs", (string)askGroup["nick"]);
            Assert.Equal(children, askGroup["children"].Values<string>());
            // The panel is outside the group, so its grp is null.
            Assert.Equal(new[] { "group_1", "group_1", null }, components.Select(c => (string)c["grp"]));
            // The compressed ask schema has no neighbours key, since every component is selected.
            Assert.Null(a["neighbors"]);

            // Explain: the same components, their incoming wires and the group.
            var e = JObject.Parse(explain);
            Assert.Equal(refs, e["Components"].Select(c => (string)c["SimpleId"]));
            Assert.Equal(names, e["Components"].Select(c => (string)c["Name"]));
            // Explain writes only incoming edges, as target << source.
            Assert.Equal(new[] { "x << number_slider_1", "panel_1 << c_script_1.a" }, e["Components"].SelectMany(c => c["IncomingEdges"].Values<string>()));
            var explainGroup = Assert.Single(e["Groups"]);
            Assert.Equal(("group_1", "Inputs"), ((string)explainGroup["SimpleId"], (string)explainGroup["Name"]));
            Assert.Equal(children, explainGroup["ChildNodeIds"].Values<string>());

            // Script (orchestration): the definition with its wires and group, and the one script component.
            var o = JObject.Parse(orchestrate);
            var definition = o["definition"]["components"].ToList();
            Assert.Equal(ids, definition.Select(c => (string)c["id"]));
            Assert.Equal(names, definition.Select(c => (string)c["n"]));
            // Only entries holding << or >> are wires; the filter drops any other entries in the
            // in and out lists.
            Assert.Equal(new[] { "x << number_slider_1", "panel_1 << c_script_1.a" }, definition.SelectMany(c => c["in"].Values<string>()).Where(w => w.Contains("<<")));
            Assert.Equal(new[] { "number_slider_1 >> c_script_1.x", "a >> panel_1" }, definition.SelectMany(c => c["out"].Values<string>()).Where(w => w.Contains(">>")));
            Assert.Equal(children, Assert.Single(o["definition"]["groups"])["children"].Values<string>());
            // The only script component here is the C# one, and its wires to components outside it
            // are tagged [neighbour].
            var scriptEntry = Assert.Single(o["scriptComponents"]["Components"]);
            Assert.Equal(script.InstanceGuid.ToString(), (string)scriptEntry["InstanceGuid"]);
            Assert.Equal(new[] { "x << number_slider_1 [neighbour]" }, scriptEntry["IncomingEdges"].Values<string>());
            Assert.Equal(new[] { "a >> panel_1 [neighbour]" }, scriptEntry["OutgoingEdges"].Values<string>());
            P.ClearDocument();
        }
    }
}
