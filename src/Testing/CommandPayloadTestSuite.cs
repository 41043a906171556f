using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using Newtonsoft.Json.Linq;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Base class for comprehensive payload testing across all command types.
    /// Provides common functionality for testing command behavior consistency.
    /// </summary>
    public abstract class CommandPayloadTestSuite
    {
        /// <summary>
        /// The command name to test (e.g., "update_definition", "clarify_request", "describe_network").
        /// </summary>
        public abstract string CommandName { get; }
        
        /// <summary>
        /// The Grasshopper document to test against.
        /// </summary>
        protected GH_Document Document { get; set; }
        
        /// <summary>
        /// Selected components for context building.
        /// </summary>
        protected List<IGH_DocumentObject> SelectedComponents { get; set; }
        
        /// <summary>
        /// Mock API client for controlled testing.
        /// </summary>
        protected MockBackendApiClient MockClient { get; private set; }
        
        /// <summary>
        /// Initialize the test suite with required context.
        /// </summary>
        public void Initialize(GH_Document document, List<IGH_DocumentObject> selectedComponents)
        {
            Document = document;
            SelectedComponents = selectedComponents;
            // Every Initialize call replaces the mock client, dropping any state the previous
            // client held.
            MockClient = new MockBackendApiClient();
        }
        
        /// <summary>
        /// Discovers all test methods marked with [Test] attribute.
        /// </summary>
        public List<MethodInfo> DiscoverTests()
        {
            var testMethods = new List<MethodInfo>();
            // Only public instance and static methods are returned, including inherited ones, so
            // private or protected methods marked [Test] are never run.
            var methods = GetType().GetMethods();
            
            foreach (var method in methods)
            {
                var attribute = Attribute.GetCustomAttribute(method, typeof(TestAttribute));
                if (attribute != null)
                {
                    testMethods.Add(method);
                }
            }
            
            return testMethods;
        }
        
        /// <summary>
        /// Executes a single test method and returns the result.
        /// </summary>
        public TestResult ExecuteTest(MethodInfo testMethod)
        {
            var testName = testMethod.Name;
            var startTime = DateTime.Now;
            
            try
            {
                // Test methods must be parameterless and return TestResult; a wrong signature or a
                // null return surfaces in the catch below as an error result.
                var result = (TestResult)testMethod.Invoke(this, null);
                // Wall-clock time, so this figure includes any time spent inside the test and
                // shifts if the system clock changes.
                result.ExecutionTimeMs = (long)(DateTime.Now - startTime).TotalMilliseconds;
                return result;
            }
            catch (Exception ex)
            {
                // Invoke wraps exceptions from the test in TargetInvocationException, so the inner
                // exception is reported when present.
                var innerEx = ex.InnerException ?? ex;
                DevelopmentLogger.LogError("CommandPayloadTest", innerEx, $"Test {testName} threw exception");
                return TestResult.Error(testName, CommandName, innerEx);
            }
        }
        
        /// <summary>
        /// Allows derived test suites to supply the exact JSON payload shape expected by the command.
        /// Implementations should strip non-deterministic fields (e.g., timestamps, identifiers) that
        /// are not part of the contract being verified.
        /// </summary>
        /// <param name="payloadJson">Raw payload string produced by the command under test.</param>
        /// <returns>Normalized JSON object that represents the command contract.</returns>
        protected abstract JObject NormalizePayloadJson(string payloadJson);

        /// <summary>
        /// Executes the command under test with the supplied prompt and returns the payload string
        /// captured by instrumentation included in the test.
        /// </summary>
        protected abstract Task<string> ExecuteCommandAndCapturePayloadAsync(string userPrompt);
        
        /// <summary>
        /// Builds a preview graph network using the configured Grasshopper document state.
        /// Selection metadata is propagated to the builder so downstream tests see the same
        /// inputs that a real invocation would provide.
        /// </summary>
        /// <returns>Graph network snapshot for LLM payload validation.</returns>
        protected DefinitionGraphNetwork BuildGraphNetworkFromSelection()
        {
            try
            {
                if (Document == null)
                    throw new InvalidOperationException("Document is not initialized");
                
                var networkBuilder = new GraphNetworkBuilder(Document, GraphNetworkBuildConfig.Minimal);
                // An empty selection is passed as null so the builder receives no selection rather
                // than an empty list.
                var networkPreview = networkBuilder.Build("", SelectedComponents?.Any() == true ? SelectedComponents : null);
                
                if (networkPreview == null)
                    throw new InvalidOperationException("Failed to build graph network");
                
                return networkPreview;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("CommandPayloadTest", ex, "Failed to build graph network");
                // Logged, then rethrown so the calling test reports it as an error instead of
                // proceeding with no network.
                throw;
            }
        }
        
        /// <summary>
        /// Compares normalized JSON structures with detailed diff logging on mismatches.
        /// </summary>
        /// <returns>Test result indicating success, failure, or error details.</returns>
        protected TestResult ComparePayloads(string testName, string expectedJson, string actualJson)
        {
            try
            {
                // Parse both JSON strings into JObjects
                if (string.IsNullOrWhiteSpace(expectedJson))
                    return TestResult.Error(testName, CommandName, new InvalidOperationException("Expected JSON is null or empty"));
                    
                if (string.IsNullOrWhiteSpace(actualJson))
                    return TestResult.Error(testName, CommandName, new InvalidOperationException("Actual JSON is null or empty"));
                
                // Both sides pass through the same normalization, so fields that are stripped
                // never cause a mismatch on either side.
                var expectedObj = NormalizePayloadJson(expectedJson);
                var actualObj = NormalizePayloadJson(actualJson);

                var expectedPretty = expectedObj.ToString(Newtonsoft.Json.Formatting.Indented);
                var actualPretty = actualObj.ToString(Newtonsoft.Json.Formatting.Indented);
                
                // Perform deep comparison
                if (JToken.DeepEquals(expectedObj, actualObj))
                {
                    var passResult = TestResult.Pass(testName, CommandName);
                    // A pass keeps the raw payload string, while a fail stores the indented
                    // normalized forms for side-by-side reading.
                    passResult.Actual = actualJson;
                    passResult.Message = "Payload matches expected structure";
                    return passResult;
                }
                
                // Generate detailed diff
                var diffInfo = GeneratePayloadDiff(expectedObj, actualObj);
                
                var failResult = TestResult.Fail(testName, CommandName, $"Payload does not match expected structure:\n{diffInfo}");
                failResult.Expected = expectedPretty;
                failResult.Actual = actualPretty;
                return failResult;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("CommandPayloadTest", ex, "Payload comparison failed");
                return TestResult.Error(testName, CommandName, ex);
            }
        }
        
        /// <summary>
        /// Generates a detailed diff between two JSON objects.
        /// </summary>
        private string GeneratePayloadDiff(JObject expected, JObject actual)
        {
            var differences = new List<string>();
            
            // Compare structure recursively
            CompareJTokens(expected, actual, "", differences);
            
            // Reached only when DeepEquals reported a mismatch but the walk found nothing, such as
            // a differing token type the switch below does not handle.
            if (differences.Count == 0)
                return "  • JSON structure differences detected (see detailed logs)";
            
            // With 57 differences collected, 20 are listed and the tail reads "and 37 more";
            // because collection stops near 50, this count can understate the real total.
            var limitedDifferences = differences.Count > 20 ? differences.GetRange(0, 20) : differences;
            var diffSummary = string.Join("\n", limitedDifferences.Select(d => $"  • {d}"));
            
            if (differences.Count > 20)
            {
                diffSummary += $"\n  • ... and {differences.Count - 20} more differences";
            }
            
            return diffSummary;
        }
        
        /// <summary>
        /// Recursively compares JSON tokens and collects differences.
        /// </summary>
        private void CompareJTokens(JToken expected, JToken actual, string path, List<string> differences)
        {
            // The walk stops after 50 entries to bound cost on large payloads; the summary shows
            // at most 20 of them.
            if (differences.Count >= 50)
                return;
            
            if (expected == null && actual == null)
                return;
            
            if (expected == null)
            {
                differences.Add($"[{path}] Expected: null, Actual: {actual.Type}");
                return;
            }
            
            if (actual == null)
            {
                differences.Add($"[{path}] Expected: {expected.Type}, Actual: null");
                return;
            }
            
            // Type is compared before value, so an Integer 1 against a Float 1.0 is reported as a
            // type mismatch.
            if (expected.Type != actual.Type)
            {
                differences.Add($"[{path}] Type mismatch - Expected: {expected.Type}, Actual: {actual.Type}");
                return;
            }
            
            // Null, Undefined, Raw and similar token types fall through with no check, so two such
            // tokens of the same type always compare as equal here.
            switch (expected.Type)
            {
                case JTokenType.Object:
                    CompareObjects((JObject)expected, (JObject)actual, path, differences);
                    break;
                    
                case JTokenType.Array:
                    CompareArrays((JArray)expected, (JArray)actual, path, differences);
                    break;
                    
                case JTokenType.String:
                case JTokenType.Integer:
                case JTokenType.Float:
                case JTokenType.Boolean:
                case JTokenType.Date:
                case JTokenType.Bytes:
                case JTokenType.Guid:
                case JTokenType.Uri:
                case JTokenType.TimeSpan:
                    if (!JToken.DeepEquals(expected, actual))
                    {
                        differences.Add($"[{path}] Expected: {expected}, Actual: {actual}");
                    }
                    break;
            }
        }
        
        /// <summary>
        /// Compares JSON objects property by property.
        /// </summary>
        private void CompareObjects(JObject expected, JObject actual, string path, List<string> differences)
        {
            var expectedProperties = expected.Properties().Select(p => p.Name).ToHashSet();
            var actualProperties = actual.Properties().Select(p => p.Name).ToHashSet();
            
            // Check for missing properties
            foreach (var prop in expectedProperties)
            {
                if (!actualProperties.Contains(prop))
                {
                    // Built from the raw path, so a root-level key shows as ".key", while nested
                    // paths use newPath without a leading dot.
                    differences.Add($"[{path}.{prop}] Missing in actual");
                }
                else
                {
                    var newPath = string.IsNullOrEmpty(path) ? prop : $"{path}.{prop}";
                    CompareJTokens(expected[prop], actual[prop], newPath, differences);
                }
            }
            
            // Check for extra properties
            foreach (var prop in actualProperties)
            {
                if (!expectedProperties.Contains(prop))
                {
                    differences.Add($"[{path}.{prop}] Extra property in actual");
                }
            }
        }
        
        /// <summary>
        /// Compares JSON arrays element by element.
        /// </summary>
        private void CompareArrays(JArray expected, JArray actual, string path, List<string> differences)
        {
            if (expected.Count != actual.Count)
            {
                // The length mismatch is reported once, then only the shared prefix is compared;
                // surplus elements on either side are not listed one by one.
                differences.Add($"[{path}] Array length mismatch - Expected: {expected.Count}, Actual: {actual.Count}");
            }
            
            var minLength = Math.Min(expected.Count, actual.Count);
            for (int i = 0; i < minLength; i++)
            {
                CompareJTokens(expected[i], actual[i], $"{path}[{i}]", differences);
            }
        }
        
        /// <summary>
        /// Provides access to active Grasshopper canvas for integration tests.
        /// </summary>
        protected GH_Canvas GetActiveCanvas()
        {
            // This may be null when no canvas is open, so integration tests should check the
            // result before using it.
            return Instances.ActiveCanvas;
        }
        
        /// <summary>
        /// Creates a passing test result with the given message.
        /// </summary>
        protected TestResult Pass(string testName, string message)
        {
            var result = TestResult.Pass(testName, CommandName);
            result.Message = message;
            return result;
        }
        
        /// <summary>
        /// Creates a failing test result with the given message.
        /// </summary>
        protected TestResult Fail(string testName, string message)
        {
            return TestResult.Fail(testName, CommandName, message);
        }
        
        /// <summary>
        /// Creates an error test result from an exception.
        /// </summary>
        protected TestResult Error(string testName, Exception exception)
        {
            return TestResult.Error(testName, CommandName, exception);
        }
    }
}
