/*
 * Turns Grasshopper document objects into compressed schema JSON. Each method does its work
 * synchronously and returns an already completed Task. BuildInitialSelectionSchemaAsync builds a
 * minimal graph network from the current selection and extracts its schema. From that one schema
 * it returns both the JSON and a list of non-neighbour GUIDs. BuildEditorContextSchemaJsonAsync
 * hands seed GUIDs to a canvas helper, and BuildSchemaJsonAsync works from given seed objects or,
 * failing those, the selection. On any exception each method logs a warning and returns fallback
 * JSON instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Script;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System.Windows.Forms;
using Rhino;
using Rhino.Geometry;
using InlineChat.Logging;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.UI;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Command for executing Build operations on the Grasshopper canvas.
    /// </summary>
    public partial class BuildCommand : CommandBase
    {
        private static Task<(string schemaJson, List<string> nonNeighbourGuids)> BuildInitialSelectionSchemaAsync(GH_Document document)
        {
            try
            {
                // A null selection result becomes an empty list, so the count check below always
                // has a list to test.
                var selectedObjects = DocumentMapper.GetSelectedObjects(document)?.ToList() ?? new List<IGH_DocumentObject>();
                CompressedSchema schema;

                // With nothing selected, no builder is created and an empty schema is used
                // directly.
                if (selectedObjects.Count > 0)
                {
                    var schemaBuilder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                    var selectedNetwork = schemaBuilder.Build("", selectedObjects);
                    schema = GraphNetworkSchemaExtractor.ExtractSchema(selectedNetwork);
                }
                else
                {
                    schema = CompressedSchema.Create();
                }

                // The JSON and the GUID list come from the same schema instance, so they describe
                // one extraction.
                return Task.FromResult((GraphNetworkSchemaExtractor.ToJson(schema),
                    BuildCanvasHelpers.ExtractNonNeighbourGuids(schema)));
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("BuildCommand", "BuildInitialSelectionSchemaAsync", $"Failed to build initial selection schema: {ex.Message}");
                // The fallback keeps the success shape: empty-schema JSON plus an empty GUID list.
                return Task.FromResult((GraphNetworkSchemaExtractor.ToJson(CompressedSchema.Create()), new List<string>()));
            }
        }

        private static Task<string> BuildEditorContextSchemaJsonAsync(GH_Document document, List<string> seedGuids)
        {
            try
            {
                // The seed GUIDs go to the helper unchanged; this method adds only serialization
                // and the fallback.
                var schema = BuildCanvasHelpers.BuildEditorContextSchema(document, seedGuids);
                return Task.FromResult(GraphNetworkSchemaExtractor.ToJson(schema));
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("BuildCommand", "BuildEditorContextSchemaJsonAsync", $"Failed to build editor context schema: {ex.Message}");
                return Task.FromResult(GraphNetworkSchemaExtractor.ToJson(CompressedSchema.Create()));
            }
        }

        private static Task<string> BuildSchemaJsonAsync(GH_Document document, IList<IGH_DocumentObject> seedObjects = null)
        {
            try
            {
                var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                List<IGH_DocumentObject> sel;
                // Any non-null seed list, even an empty one, takes priority, so the selection is
                // read only when no seeds are passed.
                if (seedObjects != null)
                    sel = seedObjects.ToList();
                else
                    sel = DocumentMapper.GetSelectedObjects(document).ToList();
                // An empty list is passed to Build as null, whereas the initial-selection method
                // skips Build when nothing is selected.
                var network = builder.Build("", sel.Count > 0 ? sel : null);
                var schema = GraphNetworkSchemaExtractor.ExtractSchema(network);
                return Task.FromResult(GraphNetworkSchemaExtractor.ToJson(schema));
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("BuildCommand", "BuildSchemaJsonAsync", $"Failed to build schema: {ex.Message}");
                // This fallback is the literal "{}" rather than the serialized empty schema the
                // other two methods return.
                return Task.FromResult("{}");
            }
        }
    }
}
