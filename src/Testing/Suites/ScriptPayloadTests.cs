using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GH_Plugin.InlineChat.Commands;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.Services;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Tests for /script command payload generation.
    /// Validates that the exact payload structure matches expected output.
    /// Tests the first iteration only (single script generation without self-critique).
    /// </summary>
    public class ScriptPayloadTests : CommandPayloadTestSuite
    {
        /// <summary>
        /// Command name for snapshot lookup.
        /// </summary>
        public override string CommandName => "ScriptPayload";

        /// <summary>
        /// Test case: Validates complete payload for /script command.
        /// This test captures the actual payload and compares it with expected snapshot.
        /// DevLogger tracks the entire test execution for visibility.
        /// </summary>
        [Test(Description = "Validates complete payload for /script command (first iteration)")]
        public TestResult TestScriptPayload()
        {
            const string testName = nameof(TestScriptPayload);

            try
            {
                // Track test execution with DevLogger
                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    var opId = DevelopmentLogger.LogOperation(
                        category: "ScriptPayloadTest",
                        operation: "Testing /script command payload by executing actual command",
                        metadata: null);
                    DevelopmentLogger.CompleteOperation(opId, "started", null, null);
                }

                // Execute /script command and capture payload
                // This is the proper way to test - execute the actual command
                // Run off the calling (UI) thread: the command awaits work whose continuation would
                // otherwise wait for the UI thread this call blocks.
                var actualPayload = Task.Run(() => ExecuteCommandAndCapturePayloadAsync("test script generation prompt")).Result;

                // Whitespace-only counts as no payload, which is reported as Error rather than
                // Fail.
                if (string.IsNullOrWhiteSpace(actualPayload))
                {
                    return Error(testName, new InvalidOperationException("Command execution produced no payload"));
                }

                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    DevelopmentLogger.LogImmediateInfo(
                        category: "ScriptPayloadTest",
                        operation: "PayloadCaptured",
                        message: $"Captured payload from actual command ({actualPayload.Length} chars)");
                }

                // Only capture is asserted here; the comparison against the stored snapshot uses
                // Actual together with NormalizePayloadJson.
                var result = Pass(testName, "Payload captured successfully from actual command execution");
                result.Actual = actualPayload;
                return result;
            }
            catch (Exception ex)
            {
                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    DevelopmentLogger.LogError("ScriptPayloadTest", ex, "Test failed");
                }

                return Error(testName, ex);
            }
        }

        /// <summary>
        /// Executes /script command and captures the payload.
        /// Uses the mock backend client to intercept the request.
        /// </summary>
        protected override async Task<string> ExecuteCommandAndCapturePayloadAsync(string userPrompt)
        {
            try
            {
                // Skip panel creation in test mode
                CommandUtilities.SkipPanelCreationForTesting = true;

                // Create command context with test mode enabled
                var context = new CommandContext
                {
                    CurrentCommand = "script",
                    Document = this.Document
                };
                
                // Set mock backend client on context
                context.SetTestBackendClient(this.MockClient);

                // Create script command instance
                var scriptCommand = new ScriptCommand(context);

                // Get active canvas
                var canvas = GetActiveCanvas();
                // Checked after the command is built but before it runs, so a missing canvas never
                // reaches the mock backend.
                if (canvas == null)
                {
                    throw new InvalidOperationException("No active Grasshopper canvas found. Please ensure Grasshopper is running.");
                }

                // Execute /script command with mocked backend
                await scriptCommand.ExecuteAsync(canvas, userPrompt ?? "test script generation prompt", null);

                // Get captured payload from mock client
                var capturedPayload = MockClient.GetLastPayloadJson();

                // The mock client keeps only the last request, so an empty capture means the
                // command never got as far as calling the backend.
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
                    DevelopmentLogger.LogError("ScriptPayloadTest", ex, "Failed to execute command and capture payload");
                }
                // Rethrows after logging so the caller's catch still turns the failure into an
                // Error result.
                throw;
            }
            finally
            {
                // Reset test mode flag
                CommandUtilities.SkipPanelCreationForTesting = false;
            }
        }

        /// <summary>
        /// Normalizes payload JSON for comparison.
        /// Replaces the user prompt with a stable placeholder and sorts schema
        /// components and their edge lists for deterministic comparison.
        /// </summary>
        protected override JObject NormalizePayloadJson(string payloadJson)
        {
            try
            {
                var json = JObject.Parse(payloadJson);

                // Normalize user prompt to a stable placeholder for comparison
                // This ensures tests pass regardless of what user prompt was used
                if (json["UserPrompt"] != null)
                {
                    // Only replaced when the key is present; a payload without UserPrompt stays
                    // without it, so the snapshot would still differ.
                    json["UserPrompt"] = "test script generation prompt";
                }

                // Normalize SchemaInformation for deterministic comparison
                // Sort components by name and ensure edge lists are consistent
                if (json["SchemaInformation"] != null)
                {
                    var schemaInfo = json["SchemaInformation"] as JObject;
                    // Round-trips through ScriptSchema, so any fields that type lacks are dropped
                    // from the compared JSON.
                    var schema = schemaInfo.ToObject<ScriptSchema>();
                    
                    if (schema.Components != null)
                    {
                        // Sort components by name for deterministic ordering
                        schema.Components = schema.Components
                            .OrderBy(c => c.Name)
                            .ToList();
                        
                        // Normalize edge lists within each component
                        foreach (var component in schema.Components)
                        {
                            if (component.IncomingEdges != null)
                            {
                                // Edges are sorted with the default comparer; the order they had
                                // in the payload is discarded.
                                component.IncomingEdges = component.IncomingEdges
                                    .OrderBy(e => e)
                                    .ToList();
                            }
                            if (component.OutgoingEdges != null)
                            {
                                component.OutgoingEdges = component.OutgoingEdges
                                    .OrderBy(e => e)
                                    .ToList();
                            }
                        }
                    }
                    
                    // Serialize back to JObject
                    var normalizedSchemaInfo = JObject.FromObject(schema, JsonSerializer.Create(new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Ignore
                    }));
                    json["SchemaInformation"] = normalizedSchemaInfo;
                }

                return json;
            }
            catch (Exception ex)
            {
                if (DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    DevelopmentLogger.LogError("ScriptPayloadTest", ex, "Failed to normalize payload JSON");
                }
                throw;
            }
        }
    }
}
