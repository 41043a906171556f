/*
 * Root record for one command run. It nests CommandInfo, EnvironmentInfo, PluginInfo, SchemaInfo
 * and PerformanceMetrics, and it collects per-step OperationLog, ApiCallLog and ErrorLog lists,
 * all serialized with snake_case keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace InlineChat.Logging
{
    /// <summary>
    /// Root log entry for a single command invocation (session)
    /// </summary>
    public class CommandLogEntry
    {
        [JsonProperty("session_id")]
        public string SessionId { get; set; }

        [JsonProperty("timestamp")]
        public System.DateTime Timestamp { get; set; }

        /// <summary>
        /// Nested objects are not created here and stay null until assigned.
        /// </summary>
        [JsonProperty("command")]
        public CommandInfo Command { get; set; }

        [JsonProperty("environment")]
        public EnvironmentInfo Environment { get; set; }

        [JsonProperty("plugin")]
        public PluginInfo Plugin { get; set; }

        /// <summary>
        /// The three lists start empty so entries can be appended without a null check, though the
        /// public setters can still replace them with null.
        /// </summary>
        [JsonProperty("operations")]
        public List<OperationLog> Operations { get; set; } = new List<OperationLog>();

        [JsonProperty("schema")]
        public SchemaInfo Schema { get; set; }

        [JsonProperty("api_calls")]
        public List<ApiCallLog> ApiCalls { get; set; } = new List<ApiCallLog>();

        [JsonProperty("errors")]
        public List<ErrorLog> Errors { get; set; } = new List<ErrorLog>();

        [JsonProperty("performance")]
        public PerformanceMetrics Performance { get; set; }

        [JsonProperty("completion_status")]
        public string CompletionStatus { get; set; } // success, failure, cancelled

        [JsonProperty("total_duration_ms")]
        public long? TotalDurationMs { get; set; }
    }
}
