/*
 * Runs the explain command: it takes the current canvas selection, builds a minimal graph network
 * of it off the UI thread, turns that into an explain schema in JSON and sends it with the user's
 * query to the backend. Progress and the reply appear in one canvas panel. ExecuteAsync works in a
 * fixed order: it stores the selection, parses the --save flag, enforces the 100-object cap,
 * checks that the backend is reachable, builds and extracts, and only then sends. It then branches
 * on authentication, rate-limit, success or error replies. When --save is given,
 * SaveExplanationToFile writes the reply next to the saved .gh file.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Persistence;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Services;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Unified command that analyzes a Grasshopper definition and provides AI-powered explanations
    /// using the schema-based approach with specific node IDs and coordinates
    /// </summary>
    public class ExplainCommand : CommandBase
    {
        public ExplainCommand(CommandContext context) : base(context)
        {}

        public override string CommandName => "explain";

        public override bool RequiresBackend => true;

        /// <summary>
        /// The arguments string holds the free-text question and may also contain the --save flag,
        /// and chatLocation is where every panel this command creates is anchored.
        /// </summary>
        public override async Task ExecuteAsync(GH_Canvas canvas, string arguments, PointF? chatLocation)
        {
            GH_Document document = canvas.Document;

            // A canvas with no document ends the command before any context change, selection
            // storage or logging happens.
            if (document == null)
                return;

            // The document is recorded on the shared context before anything else, so the context
            // refers to this canvas's document for the rest of the run.
            Context.Document = document;

            // The selection stored here is restored by RestoreSelection in the finally block, so
            // every exit from the try block puts the user's selection back.
            StoreCurrentSelection(document);

            LogCommandStart(arguments);
            // Parse arguments for --save flag
            bool saveToFile = false;
            string queryText = arguments;
            
            // The flag is found as a substring anywhere in the text, and Replace removes every
            // occurrence. For example, "--save explain loops" becomes " explain loops" and then
            // "explain loops" after Trim. Only leading and trailing spaces are trimmed, not
            // doubled inner ones.
            if (!string.IsNullOrWhiteSpace(arguments) && arguments.Contains("--save"))
            {
                saveToFile = true;
                queryText = arguments.Replace("--save", "").Trim();
            }

            // Check selection limit FIRST - prevent building graph for > 100 selected objects
            List<IGH_DocumentObject> selectedObjects = DocumentMapper.GetSelectedObjects(document);

            // The cap is checked before any graph is built, so a large selection costs no build
            // time. Exactly 100 objects passes and 101 is rejected.
            if (selectedObjects.Count > 100)
            {
                string limitMessage = "Selection limit exceeded.\n\n" +
                                     "Explanations are not supported for more than 100 selected objects.\n" +
                                     $"You have selected {selectedObjects.Count} objects.\n\n" +
                                     "Please reduce your selection and try again.";
                CommandUtilities.CreatePanelWithMessage(canvas, limitMessage, "Explain Command", chatLocation, Context.CurrentCommand);
                LogCommandEnd("failed");
                return;
            }

            try
            {
                // Check backend availability first
                bool isBackendAvailable;
                // The availability probe uses its own client inside a using block, so it is
                // disposed before the graph build starts. The request itself later opens a second
                // client.
                using (var backendCheck = Context.GetBackendClient())
                {
                    isBackendAvailable = await backendCheck.IsBackendAvailableAsync();
                }

                if (!isBackendAvailable)
                {
                    CommandUtilities.CreatePanelWithMessage(canvas, "❌ Backend service is not available. Please ensure the backend is running.", "Error", chatLocation, Context.CurrentCommand);
                    return;
                }

                // Build unified GraphNetwork and send to backend
                string? logOperationId = null;
                // The start time is taken before the build, so the duration logged later covers
                // the background build, the optional save and the schema extraction.
                DateTime extractionStartTime = DateTime.Now;
                
                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    logOperationId = DevelopmentLogger.LogOperation("GraphNetworkBuild", "Building graph network for explain command");
                }
                
                DefinitionGraphNetwork? graphNetwork = null;
                string? graphFilePath = null;

                // Run graph network building and saving on background thread to avoid blocking UI
                await Task.Run(() =>
                {
                    try
                    {
                        // Build unified graph network with appropriate detail level for explain command
                        var builder = new GraphNetworkBuilder(document, GraphNetworkBuildConfig.Minimal);
                        // The selection is read again on the background thread. An empty selection
                        // is passed to Build as null rather than as an empty list.
                        var selectedForBuild = DocumentMapper.GetSelectedObjects(document);
                        graphNetwork = builder.Build(string.Empty, selectedForBuild.Any() ? selectedForBuild : null);

                        // Only save graph network when development logging is enabled for debugging
                        if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                        {
                            graphFilePath = GraphNetworkPersistence.SaveGraphNetwork(graphNetwork, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Failed to execute command: {ex.Message}", ex);
                    }
                });
                
                // Ensure graphNetwork is not null
                if (graphNetwork == null)
                {
                    // This guard covers a Build that returned null without throwing, so the code
                    // below can dereference graphNetwork.
                    throw new Exception("Failed to execute command");
                }

                // Extract schema from graph network
                ExplainSchema schema = GraphNetworkSchemaExtractor.ExtractExplainSchema(graphNetwork);
                // The JSON is produced before the component check so that its length and text are
                // available for the development log below.
                string schemaJson = GraphNetworkSchemaExtractor.ToJson(schema);

                // Check if there are any selected components
                if (schema?.Components == null || !schema.Components.Any())
                {
                    CommandUtilities.CreatePanelWithMessage(canvas, "❌ No components selected.\n\nPlease select Grasshopper components first, then ask for an explanation.", "Error", chatLocation, Context.CurrentCommand);
                    return;
                }

                // Show processing indicator
                PointF? panelLocation = chatLocation;
                // Each UpdatePanelMessage call returns a panel that is assigned back to
                // processingPanel, so every later update, and the final result, goes to the panel
                // currently on screen.
                var processingPanel = CommandUtilities.CreatePanelWithMessage(canvas, "Analyzing your definition...", "AI Explanation", chatLocation, Context.CurrentCommand);
                processingPanel = CommandUtilities.UpdatePanelMessage(processingPanel, canvas, "Executing command...", "AI Explanation", Context.CurrentCommand, panelLocation);
                
                if (DevelopmentLogger.IsDevelopmentLoggingEnabled && logOperationId != null)
                {
                    // Recalculate extraction time to match actual extraction duration
                    long extractionDurationMs = (long)(DateTime.Now - extractionStartTime).TotalMilliseconds;
                    // Node and edge counts fall back to 0 when the graph's collections are null,
                    // so logging cannot throw here.
                    DevelopmentLogger.CompleteOperation(logOperationId, "completed", new Dictionary<string, object>
                    {
                        ["nodes_count"] = graphNetwork.Nodes?.Count ?? 0,
                        ["edges_count"] = graphNetwork.Edges?.Count ?? 0
                    });
                    
                    // groupsCount is passed as a literal 0 while selectedGroupsCount comes from
                    // the schema. The four unnamed positional arguments are passed as they stand.
                    DevelopmentLogger.LogSchemaInfo(
                        componentsCount: graphNetwork.Nodes?.Count ?? 0,
                        selectedComponentsCount: schema.Components?.Count ?? 0,
                        groupsCount: 0,
                        selectedGroupsCount: schema.Groups?.Count ?? 0,
                        schemaSize: schemaJson?.Length ?? 0,
                        schemaType: "ExplainSchema",
                        nodesCount: graphNetwork.Nodes?.Count ?? 0,
                        edgesCount: graphNetwork.Edges?.Count ?? 0,
                        0,
                        0,
                        extractionDurationMs,
                        null,
                        null,
                        schemaJson);
                }

                // Validate schema was extracted successfully before sending to backend
                if (string.IsNullOrWhiteSpace(schemaJson))
                {
                    // Throwing here sends an empty schema to the outer catch, so it never reaches
                    // the backend.
                    throw new Exception("Failed to extract schema information from the definition");
                }

                // Show processing indicator for sending request
                processingPanel = CommandUtilities.UpdatePanelMessage(processingPanel, canvas, "Generating AI explanation...", "AI Explanation", Context.CurrentCommand, panelLocation);

                // Call backend with "explain" command and schema
                BackendResponse result;
                using (var client = Context.GetBackendClient())
                {
                    // The query text without the --save flag is sent along with the schema and the
                    // context's SkipGuardian setting.
                    result = await client.SendExplainCommandAsync(schemaJson, queryText, Context.SkipGuardian);
                }

                // Check for authentication error before processing success/failure
                if (result.IsAuthenticationError && Context.ChatOutput != null)
                {
                    Context.ChatOutput.AddMessage(
                        new ChatMessage(
                            MessageRole.System,
                            "Your session has expired or your API key is invalid. Please log in again."));
                    Context.ChatOutput.OnCommandComplete(false);
                    Context.ChatOutput.ShowLoginView();
                    return;
                }

                // Check for rate limiting (free tier)
                if (result.IsRateLimited)
                {
                    // The rate-limit message goes to the chat when one is attached. Otherwise it
                    // replaces the processing panel's text under a "Limit reached" title.
                    if (Context.ChatOutput != null)
                    {
                        Context.ChatOutput.AddMessage(new ChatMessage(
                            MessageRole.System, result.ErrorMessage));
                        Context.ChatOutput.OnCommandComplete(false);
                    }
                    else
                    {
                        processingPanel = CommandUtilities.UpdatePanelMessage(processingPanel, canvas, result.ErrorMessage, "Limit reached", Context.CurrentCommand, panelLocation);
                    }
                    return;
                }

                if (result.Success)
                {
                    string displayMessage = result.Content;

                    // Handle file saving if --save flag was used
                    if (saveToFile)
                    {
                        // A failed save does not fail the command. The explanation is still shown,
                        // with the error text appended in place of the saved path.
                        try
                        {
                            string savedFilePath = SaveExplanationToFile(document, result.Content);
                            displayMessage = result.Content + $"\n\n Saved to: {savedFilePath}";
                        }
                        catch (Exception fileEx)
                        {
                            DevelopmentLogger.LogError("ExplainCommand", $"Failed to save explanation to file: {fileEx.Message}");
                            displayMessage = result.Content + $"\n\n❌ Error saving file: {fileEx.Message}";
                        }
                    }

                    // Show the result (update panel message so same panel shows processing then result)
                    processingPanel = CommandUtilities.UpdatePanelMessage(processingPanel, canvas, displayMessage, "AI Explanation", Context.CurrentCommand, panelLocation);

                    // Log command completion
                    if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                    {
                        // A separate completion operation is logged with token use, cost and
                        // whether the reply was saved.
                        string completeOpId = DevelopmentLogger.LogOperation("ExplainComplete", "AI explanation generated successfully");
                        DevelopmentLogger.CompleteOperation(completeOpId, "completed", new Dictionary<string, object>
                        {
                            ["selected_components"] = schema.Components?.Count ?? 0,
                            ["total_components"] = graphNetwork.Nodes?.Count ?? 0,
                            ["tokens_used"] = result.TokensUsed,
                            ["cost"] = result.Cost,
                            ["saved_to_file"] = saveToFile
                        });
                    }
                }
                else
                {
                    // Show error if backend returned error
                    string errorMessage = $"❌ Error from backend:\n{result.ErrorMessage}";
                    // A backend-reported failure reuses the processing panel, so the user sees the
                    // error where the progress message was.
                    processingPanel = CommandUtilities.UpdatePanelMessage(processingPanel, canvas, errorMessage, "Error", Context.CurrentCommand, panelLocation);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step, including the wrapped build failure, are shown in a
                // new panel with a null title. The processing panel, if one was created, is left
                // as it was.
                string errorMessage = $"❌ Error generating AI explanation:\n{ex.Message}";
                CommandUtilities.CreatePanelWithMessage(canvas, errorMessage, null, chatLocation, Context.CurrentCommand);
                LogCommandEnd("failed");
            }
            finally
            {
                // This runs after every path through the try, including its early returns, so the
                // selection stored at the start is always restored there.
                RestoreSelection(document);
                LogCommandEnd("completed");
            }
        }

        /// <summary>
        /// Saves the AI explanation to a text file in the same directory as the .gh file
        /// </summary>
        /// <param name="document">The Grasshopper document</param>
        /// <param name="content">The explanation text to save</param>
        /// <returns>The full path to the saved file</returns>
        private string SaveExplanationToFile(GH_Document document, string content)
        {
            // Get the file path of the .gh file
            string? ghFilePath = DocumentMapper.GetFilePath(document);
            
            // An unsaved document has no path to save beside. The exception reaches the catch
            // around the save call in ExecuteAsync and is shown appended to the explanation.
            if (string.IsNullOrWhiteSpace(ghFilePath))
            {
                throw new InvalidOperationException("The Grasshopper file must be saved before using the --save flag. Please save your .gh file first.");
            }

            // Get directory and filename without extension
            string directory = System.IO.Path.GetDirectoryName(ghFilePath);
            // The name stem comes from the .gh file, so a definition named Bridge.gh yields files
            // named Bridge_explanation_yyyyMMdd_HHmmss.txt in the same folder.
            string ghFileName = System.IO.Path.GetFileNameWithoutExtension(ghFilePath);
            
            // Generate timestamp
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            
            // Create new filename: graphFile_explanation_YYYYMMDD_HHmmss.txt
            string newFileName = $"{ghFileName}_explanation_{timestamp}.txt";
            // The timestamp has one-second resolution, so two saves in the same second produce the
            // same path, and WriteAllText replaces the earlier file.
            string fullPath = System.IO.Path.Combine(directory, newFileName);
            
            // Write the content to the file
            System.IO.File.WriteAllText(fullPath, content);
            
            DevelopmentLogger.LogInfo("ExplainCommand", $"Explanation saved to: {fullPath}");
            
            // The full path is returned so the caller can show the user where the explanation was
            // written.
            return fullPath;
        }
    }
}
