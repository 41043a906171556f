/*
 * Groups timing figures for a command run in milliseconds, plus garbage collection counts,
 * serialized under snake_case keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace InlineChat.Logging
{
    /// <summary>
    /// Performance metrics for the command execution
    /// </summary>
    public class PerformanceMetrics
    {
        /// <summary>
        /// Only the total is non-nullable and defaults to 0, while the per-phase times below stay
        /// null unless set.
        /// </summary>
        [JsonProperty("total_execution_time_ms")]
        public long TotalExecutionTimeMs { get; set; }

        [JsonProperty("graph_build_time_ms")]
        public long? GraphBuildTimeMs { get; set; }

        [JsonProperty("schema_extraction_time_ms")]
        public long? SchemaExtractionTimeMs { get; set; }

        [JsonProperty("api_call_time_ms")]
        public long? ApiCallTimeMs { get; set; }

        [JsonProperty("ui_render_time_ms")]
        public long? UiRenderTimeMs { get; set; }

        /// <summary>
        /// Not initialized, unlike the lists in CommandLogEntry, so it is null until assigned.
        /// </summary>
        [JsonProperty("gc_collections")]
        public Dictionary<string, int> GcCollections { get; set; } // GC counts per generation
    }
}
