using System;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Commands;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for validating explain command payload structure.
    /// Tests complete payload generation and normalization for explain commands.
    /// </summary>
    public class ExplainPayloadTests : CommandPayloadTestSuite
    {
        #region ICommandTestSuite Implementation

        public override string CommandName => "ExplainPayload";

        #endregion

        #region Explain-Specific Test Methods

        [Test(Description = "Validates complete payload for /explain command")]
        public TestResult TestExplainPayload()
        {
            const string testName = nameof(TestExplainPayload);

            try
            {
                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    var operationId = DevelopmentLogger.LogOperation("ExplainPayloadTest",
                        "Testing /explain command payload by executing actual command");
                    DevelopmentLogger.CompleteOperation(operationId, "started");
                }

                // Execute the actual /explain command and capture the real payload
                // Run off the calling (UI) thread: the command awaits Task.Run, whose continuation
                // would otherwise wait for the UI thread this call blocks.
                var actualPayload = Task.Run(() => ExecuteCommandAndCapturePayloadAsync("")).Result;

                if (string.IsNullOrWhiteSpace(actualPayload))
                {
                    return Error(testName, new InvalidOperationException("Command execution produced no payload"));
                }

                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    DevelopmentLogger.LogInfo("ExplainPayloadTest", "PayloadCaptured",
                        $"Captured payload from actual command ({actualPayload.Length} chars)");
                }

                var result = Pass(testName, "Payload captured successfully from actual command execution");
                result.Actual = actualPayload;
                return result;
            }
            catch (Exception ex)
            {
                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    DevelopmentLogger.LogError("ExplainPayloadTest", ex, "Test failed");
                }
                return Error(testName, ex);
            }
        }

        #endregion

        #region Abstract Method Implementations

        /// <summary>
        /// Executes the /explain command and captures the generated payload.
        /// </summary>
        protected override async Task<string> ExecuteCommandAndCapturePayloadAsync(string userPrompt)
        {
            // Any failure is logged and rethrown unchanged, so the caller's catch turns it into an
            // Error result rather than a Fail.
            try
            {
                // Skip panel creation for testing
                CommandUtilities.SkipPanelCreationForTesting = true;

                // Create command context with test document
                var context = new CommandContext
                {
                    CurrentCommand = "explain",
                    Document = Document
                };

                // Use mock client for testing
                context.SetTestBackendClient(MockClient);

                var explainCommand = new ExplainCommand(context);

                // Get canvas for execution
                var canvas = GetActiveCanvas();
                // Without a canvas the command cannot run, so this stops early with a clear
                // message instead of an unrelated failure deeper in the command.
                if (canvas == null)
                {
                    throw new InvalidOperationException("No active Grasshopper canvas found. Please ensure Grasshopper is running.");
                }

                // Execute the actual /explain command
                await explainCommand.ExecuteAsync(canvas, userPrompt ?? "", null);

                // Capture the payload that was generated
                var capturedPayload = MockClient.GetLastPayloadJson();

                // An empty capture means the command returned without sending a request, which is
                // treated as an error rather than an empty payload.
                if (string.IsNullOrWhiteSpace(capturedPayload))
                {
                    throw new InvalidOperationException("No payload was captured from the command execution");
                }

                return capturedPayload;
            }
            catch (Exception ex)
            {
                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    DevelopmentLogger.LogError("ExplainPayloadTest", ex, "Failed to execute command and capture payload");
                }
                throw;
            }
            finally
            {
                // Re-enable panel creation for normal operation
                CommandUtilities.SkipPanelCreationForTesting = false;
            }
        }

        /// <summary>
        /// Normalizes JSON by sorting collections alphabetically for stable comparison.
        /// </summary>
        protected override JObject NormalizePayloadJson(string payloadJson)
        {
            try
            {
                // Parse the payload
                var payloadObj = JObject.Parse(payloadJson);

                // Extract and normalize the SchemaInformation if present
                if (payloadObj["SchemaInformation"] != null)
                {
                    var schemaInfo = payloadObj["SchemaInformation"] as JObject;
                    // Round-tripping through ExplainSchema drops any JSON field the type does not
                    // map, so only mapped fields take part in the comparison.
                    var explainSchema = schemaInfo.ToObject<ExplainSchema>();

                    // Sort components alphabetically by name
                    if (explainSchema.Components != null)
                    {
                        // OrderBy is stable, so components with equal names keep their captured
                        // order, and that order can still differ between runs.
                        explainSchema.Components = explainSchema.Components
                            .OrderBy(c => c.Name)
                            .ToList();

                        // Clear SimpleId fields as they're non-deterministic (GUID-based)
                        foreach (var component in explainSchema.Components)
                        {
                            // SimpleId is nulled rather than sorted on because it changes from run
                            // to run; with NullValueHandling.Ignore below it then vanishes from
                            // the output.
                            component.SimpleId = null; // Remove from comparison since it's auto-generated
                            
                            // Also sort IncomingEdges for stability within each component
                            if (component.IncomingEdges != null)
                            {
                                component.IncomingEdges = component.IncomingEdges
                                    .OrderBy(e => e)
                                    .ToList();
                            }
                        }
                    }

                    // Sort groups alphabetically by name
                    if (explainSchema.Groups != null)
                    {
                        // Groups are sorted and stripped the same way as components; child id
                        // lists are sorted so membership compares equal regardless of traversal
                        // order.
                        explainSchema.Groups = explainSchema.Groups
                            .OrderBy(g => g.Name)
                            .ToList();

                        // Clear SimpleId fields and sort child collections for stability
                        foreach (var group in explainSchema.Groups)
                        {
                            group.SimpleId = null; // Remove from comparison since it's auto-generated

                            // Sort child collections for stability
                            if (group.ChildNodeIds != null)
                            {
                                group.ChildNodeIds = group.ChildNodeIds.OrderBy(id => id).ToList();
                            }

                            if (group.ChildGroupIds != null)
                            {
                                group.ChildGroupIds = group.ChildGroupIds.OrderBy(id => id).ToList();
                            }
                        }
                    }

                    // Re-serialize the normalized schema information
                    var normalizedSchemaInfo = JObject.FromObject(explainSchema, JsonSerializer.Create(new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,  // Ignore null fields
                        DefaultValueHandling = DefaultValueHandling.Ignore  // Ignore default values
                    }));
                    // The Ignore settings also drop fields equal to their type default, such as
                    // false or 0, so a real false value and an absent field look the same after
                    // normalization.
                    payloadObj["SchemaInformation"] = normalizedSchemaInfo;
                }

                return payloadObj;
            }
            catch (Exception ex)
            {
                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    DevelopmentLogger.LogError("ExplainPayloadTest", ex, "Failed to normalize payload JSON");
                }
                throw;
            }
        }


        #endregion
    }
}
