/*
 * Records one timed step of a command, with a start time, an optional end time and duration, a
 * status string and free-form details. It is serialized under snake_case keys into
 * CommandLogEntry.Operations.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace InlineChat.Logging
{
    /// <summary>
    /// Log entry for a single operation/phase within the command execution
    /// </summary>
    public class OperationLog
    {
        [JsonProperty("operation_id")]
        public string OperationId { get; set; }

        /// <summary>
        /// Holds another entry's OperationId, which lets operations form a parent-child tree within
        /// one command's list.
        /// </summary>
        [JsonProperty("parent_operation_id")]
        public string ParentOperationId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("start_time")]
        public System.DateTime StartTime { get; set; }

        /// <summary>
        /// EndTime and DurationMs are nullable, so an unfinished operation can be logged without
        /// them.
        /// </summary>
        [JsonProperty("end_time")]
        public System.DateTime? EndTime { get; set; }

        [JsonProperty("duration_ms")]
        public long? DurationMs { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; } // success, failure, cancelled

        /// <summary>
        /// Starts empty, and its object values are serialized by their runtime type.
        /// </summary>
        [JsonProperty("details")]
        public Dictionary<string, object> Details { get; set; } = new Dictionary<string, object>();

        [JsonProperty("operation_context")]
        public string OperationContext { get; set; } // e.g., component_addition, schema_extraction, cache_lookup

        [JsonProperty("error")]
        public string Error { get; set; } // Detailed error information
    }
}
