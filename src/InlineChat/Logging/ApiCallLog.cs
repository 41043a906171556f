/*
 * Describes one backend HTTP call as a flat record that Newtonsoft.Json writes under the
 * snake_case keys set by each JsonProperty attribute. CommandLogEntry gathers these records in its
 * ApiCalls list.
 */
using Newtonsoft.Json;

namespace InlineChat.Logging
{
    /// <summary>
    /// Log entry for API calls to backend
    /// </summary>
    public class ApiCallLog
    {
        [JsonProperty("correlation_id")]
        public string CorrelationId { get; set; }

        [JsonProperty("backend_endpoint")]
        public string BackendEndpoint { get; set; }

        [JsonProperty("http_method")]
        public string HttpMethod { get; set; }

        [JsonProperty("request_path")]
        public string RequestPath { get; set; }

        /// <summary>
        /// Both sizes are nullable, so a call can be logged without a measured body, and they stay
        /// null unless assigned.
        /// </summary>
        [JsonProperty("request_size_bytes")]
        public long? RequestSizeBytes { get; set; }

        [JsonProperty("response_size_bytes")]
        public long? ResponseSizeBytes { get; set; }

        [JsonProperty("http_status")]
        public int? HttpStatus { get; set; }

        /// <summary>
        /// Unlike the nullable fields, LatencyMs and Success are value types that default to 0 and
        /// false, so an entry that is never filled in still carries those values.
        /// </summary>
        [JsonProperty("latency_ms")]
        public long LatencyMs { get; set; }

        [JsonProperty("start_time")]
        public System.DateTime StartTime { get; set; }

        [JsonProperty("end_time")]
        public System.DateTime? EndTime { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }

        [JsonProperty("request_id")]
        public string RequestId { get; set; } // X-Request-ID from backend response

        [JsonProperty("retry_count")]
        public int RetryCount { get; set; }

        /// <summary>
        /// Typed as object, so Newtonsoft serializes whatever runtime value is assigned, whether a
        /// nested object or a string.
        /// </summary>
        [JsonProperty("request_body")]
        public object RequestBody { get; set; }
    }
}
