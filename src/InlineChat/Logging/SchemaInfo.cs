/*
 * Summarizes an extracted schema as counts of components, connections, groups, nodes, edges and
 * flagged components. It also holds the schema's JSON length, a per-type tally, timings and the
 * schema object itself, all serialized under snake_case keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace InlineChat.Logging
{
    /// <summary>
    /// Information about the extracted schema
    /// </summary>
    public class SchemaInfo
    {
        [JsonProperty("total_components")]
        public int TotalComponents { get; set; }

        [JsonProperty("selected_components")]
        public int SelectedComponents { get; set; }

        [JsonProperty("total_connections")]
        public int TotalConnections { get; set; }

        [JsonProperty("total_groups")]
        public int TotalGroups { get; set; }

        [JsonProperty("schema_json_length")]
        public int SchemaJsonLength { get; set; }

        [JsonProperty("extraction_profile")]
        public string ExtractionProfile { get; set; } // full, selection, etc.

        /// <summary>
        /// Starts empty so counts can be added per type without a null check.
        /// </summary>
        [JsonProperty("component_types")]
        public Dictionary<string, int> ComponentTypes { get; set; } = new Dictionary<string, int>(); // Count by component type

        [JsonProperty("nodes_count")]
        public int NodesCount { get; set; }

        [JsonProperty("edges_count")]
        public int EdgesCount { get; set; }

        [JsonProperty("error_components")]
        public int ErrorComponents { get; set; }

        [JsonProperty("warning_components")]
        public int WarningComponents { get; set; }
        
        /// <summary>
        /// The same two timing keys appear in PerformanceMetrics, and each type holds its own
        /// value, so both must be set to report the timings in both places.
        /// </summary>
        [JsonProperty("graph_build_time_ms")]
        public long? GraphBuildTimeMs { get; set; }
        
        [JsonProperty("schema_extraction_time_ms")]
        public long? SchemaExtractionTimeMs { get; set; }
        
        /// <summary>
        /// Typed as object, so Newtonsoft writes the full structure of the assigned value into the
        /// log.
        /// </summary>
        [JsonProperty("full_schema_json")]
        public object FullSchemaJson { get; set; } // The actual schema JSON/object sent to backend
    }
}
