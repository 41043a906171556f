using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GH_Plugin.InlineChat.Commands;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.GraphNetwork.Schema;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for validating /ask command payload structure
    /// </summary>
    public class AskPayloadTests : CommandPayloadTestSuite
    {
        /// <summary>
        /// Suite name reported to the base class; it is not the command string, which is set to
        /// "ask" on the context below.
        /// </summary>
        public override string CommandName => "AskPayload";

        [Test(Description = "Validates complete payload for /ask command")]
        public TestResult TestAskPayload()
        {
            // nameof keeps the reported test name in step with the method name if it is renamed.
            var testName = nameof(TestAskPayload);
            // Calling .Result blocks until the async helper finishes, and its exceptions arrive
            // wrapped in an AggregateException, which the catch below turns into an Error result.
            try
            {
                // Logging is gated so nothing is built when development logging is off; the
                // operation is opened and closed at once with the status "started".
                if (global::InlineChat.Logging.DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    var logId = global::InlineChat.Logging.DevelopmentLogger.LogOperation("AskPayloadTest", "Testing /ask command payload by executing actual command");
                    global::InlineChat.Logging.DevelopmentLogger.CompleteOperation(logId, "started");
                }

                // Use shared method to execute command and capture payload
                var capturedJson = ExecuteCommandAndCapturePayloadAsync("test user question").Result;
                
                // An empty payload is reported as Error rather than Fail, with a synthetic
                // exception naming the cause.
                if (string.IsNullOrWhiteSpace(capturedJson))
                {
                    return Error(
                        testName, 
                        new InvalidOperationException("Command execution produced no payload"));
                }

                if (global::InlineChat.Logging.DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    global::InlineChat.Logging.DevelopmentLogger.LogInfo("AskPayloadTest", "PayloadCaptured", $"Captured payload from actual command ({capturedJson.Length} chars)");
                }

                // Passes when a non-empty payload was captured
                var result = Pass(testName, "Payload captured successfully from actual command execution");
                // The raw captured JSON travels on the result so the caller can inspect or compare
                // it.
                result.Actual = capturedJson;

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the blocked async call, becomes an Error
                // result under the same test name.
                if (global::InlineChat.Logging.DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    global::InlineChat.Logging.DevelopmentLogger.LogError("AskPayloadTest", ex, "Test failed");
                }
                return Error(testName, ex);
            }
        }

        /// <summary>
        /// Executes the /ask command and captures the complete HTTP payload
        /// </summary>
        protected override async Task<string> ExecuteCommandAndCapturePayloadAsync(string userPrompt)
        {
            // The try/finally exists so the static SkipPanelCreationForTesting flag is reset even
            // when the command throws; otherwise it would stay true for every later command.
            try
            {
                // Set panel creation skip flag for testing
                CommandUtilities.SkipPanelCreationForTesting = true;

                // Create command context
                var context = new CommandContext
                {
                    CurrentCommand = "ask",
                    Document = Document
                };
                
                // Inject mock backend client
                context.SetTestBackendClient(MockClient);

                // Create and execute AskCommand
                var askCommand = new AskCommand(context);
                
                // Get the active canvas
                var fakeCanvas = GetActiveCanvas();
                // Without an active canvas the command is never run, and the error surfaces
                // through the catch and rethrow below.
                if (fakeCanvas == null)
                {
                    throw new InvalidOperationException("No active Grasshopper canvas found. Please ensure Grasshopper is running.");
                }

                // Execute the command
                await askCommand.ExecuteAsync(fakeCanvas, userPrompt ?? "test user question", null);

                // Capture the payload
                var capturedPayload = MockClient.GetLastPayloadJson();
                // An empty capture is treated as failure here, so callers never receive a blank
                // payload from this method.
                if (string.IsNullOrWhiteSpace(capturedPayload))
                {
                    throw new InvalidOperationException("No payload was captured from the command execution");
                }

                return capturedPayload;
            }
            catch (Exception ex)
            {
                if (global::InlineChat.Logging.DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    global::InlineChat.Logging.DevelopmentLogger.LogError("AskPayloadTest", ex, "Failed to execute command and capture payload");
                }
                // Rethrowing with a bare throw keeps the original stack trace for the caller's
                // catch.
                throw;
            }
            finally
            {
                // Reset flag after test
                CommandUtilities.SkipPanelCreationForTesting = false;
            }
        }

        /// <summary>
        /// Custom normalization for /ask payloads with nested structures
        /// </summary>
        protected override JObject NormalizePayloadJson(string payloadJson)
        {
            // Parse or cast errors are logged and rethrown, so a malformed payload fails the
            // caller instead of being compared half-normalized.
            try
            {
                var payload = JObject.Parse(payloadJson);

                // Normalize user prompt
                if (payload["UserPrompt"] != null)
                {
                    // The prompt is replaced with the same text used as the default prompt, so
                    // payloads from different prompts compare equal.
                    payload["UserPrompt"] = "test user question";
                }

                // Normalize system information
                if (payload["SystemInformation"] != null)
                {
                    // Only the operating system, Grasshopper version and Rhino version fields are
                    // overwritten, and only when present; other fields keep their values.
                    var sysInfo = payload["SystemInformation"] as JObject;
                    if (sysInfo["OperatingSystem"] != null)
                    {
                        sysInfo["OperatingSystem"] = "Normalized";
                    }
                    if (sysInfo["GrasshopperVersion"] != null)
                    {
                        sysInfo["GrasshopperVersion"] = "Normalized";
                    }
                    if (sysInfo["RhinoVersion"] != null)
                    {
                        sysInfo["RhinoVersion"] = "Normalized";
                    }
                    payload["SystemInformation"] = sysInfo;
                }

                // Normalize schema information (sort arrays for consistent comparison)
                if (payload["SchemaInformation"] != null)
                {
                    var schemaData = payload["SchemaInformation"] as JObject;
                    // Deserializing into AskSchema lets the component and group lists be sorted as
                    // typed collections.
                    var schema = schemaData.ToObject<AskSchema>();

                    if (schema.Components != null)
                    {
                        // Sorting by Name removes dependence on canvas order; for example,
                        // components "Slider" then "Add" become "Add" then "Slider". OrderBy is
                        // stable, so equal names keep their incoming order.
                        schema.Components = schema.Components.OrderBy(c => c.Name).ToList();
                        foreach (var comp in schema.Components)
                        {
                            // Nulling SimpleId, together with NullValueHandling.Ignore below,
                            // removes the field from the normalized output entirely.
                            comp.SimpleId = null; // Remove auto-generated ID
                            if (comp.IncomingEdges != null)
                            {
                                // Edges are sorted by their own natural ordering, so the same
                                // connections listed in any order compare equal.
                                comp.IncomingEdges = comp.IncomingEdges.OrderBy(e => e).ToList();
                            }
                        }
                    }

                    if (schema.Groups != null)
                    {
                        // Groups get the same treatment as components: sorted by name, ids
                        // cleared, child id lists sorted.
                        schema.Groups = schema.Groups.OrderBy(g => g.Name).ToList();
                        foreach (var group in schema.Groups)
                        {
                            group.SimpleId = null; // Remove auto-generated ID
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

                    // Serialize back to payload
                    var normalizedSchema = JObject.FromObject(schema, JsonSerializer.Create(new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Ignore
                    }));
                    // The schema was serialized with null and default values ignored, so cleared
                    // ids, zeros, falses and nulls are absent from the normalized JSON on both
                    // sides of a comparison.
                    payload["SchemaInformation"] = normalizedSchema;
                }

                // The parsed object is returned after being changed in place.
                return payload;
            }
            catch (Exception ex)
            {
                if (global::InlineChat.Logging.DevelopmentLogger.IsDevelopmentLoggingEnabled)
                {
                    global::InlineChat.Logging.DevelopmentLogger.LogError("AskPayloadTest", ex, "Failed to normalize payload JSON");
                }
                throw;
            }
        }
    }
}
