using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using Newtonsoft.Json;
using Xunit;

namespace Ant.Tests
{
    /// <summary>The plug-in's DefinitionEditor drives a host document; the SDK mappers and the schema read it back.</summary>
    public class HostDocumentTests
    {
        internal static DefinitionEditResponse AddSliderPanelGroup(GH_Document doc) => new DefinitionEditor().Execute(new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation { Type = "addNumberSlider", OperationId = "slider", Position = new PositionInfo { X = 0f, Y = 0f },
                    Minimum = 0, Maximum = 10, Value = 5, DecimalPlaces = 1, Properties = new ComponentProperties { Nickname = "Value" } },
                new EditOperation { Type = "addPanel", OperationId = "panel", Position = new PositionInfo { X = 250f, Y = 0f } },
                new EditOperation { Type = "addConnection", OperationId = "wire",
                    Source = new ConnectionEndpoint { OperationId = "slider" }, Target = new ConnectionEndpoint { OperationId = "panel" } },
                new EditOperation { Type = "createGroup", OperationId = "g", Name = "Pair",
                    Members = new List<MemberReference> { new MemberReference { OperationId = "slider" }, new MemberReference { OperationId = "panel" } } },
            }
        }, doc);

        [Fact]
        public void DefinitionEditor_AddsConnectsAndGroups_AndSchemaReadsItBack()
        {
            var doc = new GH_Document();
            var response = AddSliderPanelGroup(doc);

            Assert.Equal(0, response.FailedOperations);
            var slider = doc.Objects.OfType<GH_NumberSlider>().Single();
            var panel = doc.Objects.OfType<GH_Panel>().Single();
            var group = doc.Objects.OfType<GH_Group>().Single();
            Assert.Same(slider, panel.Sources.Single());
            Assert.Contains(panel, slider.Recipients);
            Assert.Equal(2, group.Objects().Count);
            Assert.Equal(5m, SourceMapper.GetSliderValue(slider));

            var schema = GraphNetworkSchemaExtractor.ExtractSchema(
                new GraphNetworkBuilder(doc, GraphNetworkBuildConfig.Minimal).Build("", doc.Objects.ToList()));
            Assert.Equal(2, schema.Components.Count);
            Assert.Single(schema.Groups);

            // The stand-in's archive keeps the document whole (snapshots and fixtures rest on it).
            var archive = new GH_Archive();
            archive.AppendObject(doc, "Definition");
            var copy = new GH_Archive();
            Assert.True(copy.Deserialize_Binary(archive.Serialize_Binary()));
            var doc2 = new GH_Document();
            Assert.True(copy.ExtractObject(doc2, "Definition"));
            doc2.NewSolution(true);
            var schema2 = GraphNetworkSchemaExtractor.ExtractSchema(
                new GraphNetworkBuilder(doc2, GraphNetworkBuildConfig.Minimal).Build("", doc2.Objects.ToList()));
            Assert.Equal(JsonConvert.SerializeObject(schema), JsonConvert.SerializeObject(schema2));
        }
    }
}
