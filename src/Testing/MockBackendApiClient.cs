using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GH_Plugin.InlineChat.Services;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Mock client that mirrors the BackendApiClient methods and captures requests without sending HTTP calls.
    /// Used for testing to generate JSON expected values locally.
    /// </summary>
    public class MockBackendApiClient : IDisposable
    {
        private readonly List<CapturedRequest> _capturedRequests = new List<CapturedRequest>();
        
        public List<CapturedRequest> CapturedRequests => _capturedRequests;
        
        /// <summary>
        /// Null when nothing has been captured yet, so callers must check before reading
        /// PayloadJson.
        /// </summary>
        public CapturedRequest LastCapturedRequest => _capturedRequests.Count > 0 ? _capturedRequests[_capturedRequests.Count - 1] : null;

        /// <summary>
        /// Checks if backend is available (mock always returns true).
        /// </summary>
        public Task<bool> IsBackendAvailableAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Mock implementation of SendAskCommandAsync that captures the request instead of sending HTTP.
        /// </summary>
        /// <remarks>Takes the real client's optional arguments (as AskCommand passes them) and ignores them.</remarks>
        public Task<BackendResponse> SendAskCommandAsync(string schemaInformation, string userPrompt, string systemInformation, bool skipGuardian = false, string conversationId = null, IEnumerable<string> selectedPluginNames = null, string userMessageId = null, IEnumerable<string> attachedFileIds = null, bool databaseInitRequired = false, string componentsDatabase = null, string runId = null, IEnumerable<string> selectedSubPluginNames = null, System.Threading.CancellationToken cancellationToken = default)
        {
            object parsedSchema = ParseJsonOrKeep(schemaInformation);
            object parsedSystemInfo = ParseJsonOrKeep(systemInformation);

            // Build the ask payload, named as the real client's request fields
            var payload = new
            {
                Command = "ask",
                SchemaInformation = parsedSchema,
                UserPrompt = userPrompt ?? string.Empty,
                SystemInformation = parsedSystemInfo
            };

            return CaptureRequestAndReturnMockResponse("ask", payload);
        }

        /// <summary>
        /// Mock implementation of SendExplainCommandAsync that captures the request instead of sending HTTP.
        /// </summary>
        public Task<BackendResponse> SendExplainCommandAsync(string schemaInformation, string userPrompt, bool skipGuardian = false, System.Threading.CancellationToken cancellationToken = default)
        {
            var payload = new
            {
                Command = "explain",
                SchemaInformation = ParseJsonOrKeep(schemaInformation),
                UserPrompt = userPrompt ?? string.Empty
            };

            return CaptureRequestAndReturnMockResponse("explain", payload);
        }

        /// <summary>
        /// Mock implementation of SendScriptOrchestrateAsync that captures the request instead of sending HTTP.
        /// </summary>
        /// <remarks>As for ask, the database and conversation arguments are not captured.</remarks>
        public Task<BackendResponse> SendScriptOrchestrateAsync(string userPrompt, string schemaInformation, bool databaseInitRequired, string componentsDatabase, string conversationId = null, System.Threading.CancellationToken cancellationToken = default)
        {
            var payload = new
            {
                Command = "script",
                UserPrompt = userPrompt ?? string.Empty,
                SchemaInformation = ParseJsonOrKeep(schemaInformation)
            };

            return CaptureRequestAndReturnMockResponse("script/orchestrate", payload);
        }

        /// <summary>
        /// Parses JSON text so the payload embeds it as a nested object rather than an escaped
        /// string. Non-JSON text is kept as a quoted string instead of failing the request, and
        /// null, empty or whitespace input is kept as given (a null serializes as JSON null).
        /// </summary>
        private static object ParseJsonOrKeep(string text)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return JsonConvert.DeserializeObject(text);
                }
            }
            catch
            {
            }
            return text;
        }

        /// <summary>
        /// Mock implementation of SendFeedbackAsync that captures the request instead of sending HTTP.
        /// </summary>
        public Task<BackendResponse> SendFeedbackAsync(string feedbackText)
        {
            // Both fields carry the feedback text; a null argument becomes an empty string in
            // each.
            var payload = new
            {
                action = feedbackText ?? string.Empty,
                data = feedbackText ?? string.Empty
            };

            return CaptureRequestAndReturnMockResponse("feedback", payload);
        }

        private Task<BackendResponse> CaptureRequestAndReturnMockResponse(string endpoint, object payload)
        {
            // Serialization failures are logged and returned as an unsuccessful response, so
            // callers see the same failure shape as from a real client and never get an exception.
            try
            {
                // Serialize the payload
                var jsonContent = JsonConvert.SerializeObject(payload, Formatting.Indented);

                // Capture the request
                var capturedRequest = new CapturedRequest
                {
                    Endpoint = endpoint,
                    Payload = payload,
                    PayloadJson = jsonContent,
                    Timestamp = DateTime.Now
                };

                // Requests are only recorded after serialization succeeds, so every captured entry
                // has a non-null PayloadJson.
                _capturedRequests.Add(capturedRequest);

                // Return a mock successful response
                return Task.FromResult(new BackendResponse
                {
                    Success = true,
                    Content = "Mock response for testing",
                    ErrorMessage = null
                });
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("MockBackendApiClient", ex, "Failed to capture request");
                
                return Task.FromResult(new BackendResponse
                {
                    Success = false,
                    Content = null,
                    ErrorMessage = "Mock client error: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Clears all captured requests.
        /// </summary>
        public void ClearCapturedRequests()
        {
            _capturedRequests.Clear();
        }

        /// <summary>
        /// Gets the JSON of the last captured request.
        /// </summary>
        public string GetLastPayloadJson()
        {
            return LastCapturedRequest?.PayloadJson;
        }

        /// <summary>
        /// Dispose method (no-op for mock).
        /// </summary>
        public void Dispose()
        {
            // No resources to dispose in mock
        }

        /// <summary>
        /// Represents a captured request for testing purposes.
        /// </summary>
        public class CapturedRequest
        {
            public string Endpoint { get; set; }
            /// <summary>
            /// Keeps the original object next to its JSON so tests can inspect either form.
            /// </summary>
            public object Payload { get; set; }
            public string PayloadJson { get; set; }
            /// <summary>
            /// Local time, taken when the request is captured.
            /// </summary>
            public DateTime Timestamp { get; set; }
        }
    }
}
