using System.Collections.Generic;
using InlineChat.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Lookup request sent to the backend by the <c>use_ask_mode</c>
    /// exploration agent. The backend's
    /// <c>DevToolLookupService</c> routes this anonymously to
    /// <c>/api/dev/search-components</c> and returns a text block the LLM
    /// reads through its tool-result message.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Why a typed wrapper rather than letting the LLM call:</b> assembling
    /// the HTTP call inline in the tool implementation would duplicate auth,
    /// telemetry-hook, and cancellation-token wiring that
    /// <c>BackendApiClient.TrySendAsync</c> already centralises. Routing
    /// through a typed method means a future caller (e.g. a debug CLI) can
    /// invoke the same path without re-shaping anything.
    /// </para>
    /// </remarks>
    public class DevSearchComponentsRequest
    {
        /// <summary>Queries to fan-out in parallel (max 5 server-side).</summary>
        public List<string> Queries { get; set; } = new List<string>();

        /// <summary>
        /// Optional category filter - lets the agent narrow a search to e.g.
        /// "math" or "parameters" so the backend's metadata index can skip a
        /// few hundred irrelevant components per query.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Optional plugin filter. Restricts the search to a
        /// single plugin's components by passing the plugin's UUID - the
        /// value the backend stamps in plugins.json as plugin_id. 2026-05-22:
        /// switched from friendly name to UUID so renaming a plugin in the
        /// registry doesn't break the filter, and so the value matches the
        /// PluginId column the RAG re-rank CTE compares against.
        /// </summary>
        public string PluginName { get; set; }
    }

    /// <summary>
    /// Dedicated search-only request shape for the model-facing façade. Unlike
    /// <see cref="DevSearchComponentsRequest"/>, this keeps per-query
    /// filters on each query rather than collapsing them into a single field.
    /// </summary>
    public class DevSearchPluginKnowledgeRequest
    {
        /// <summary>
        /// Passed through as set; nothing here checks it or supplies a default.
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// Starts as an empty list so callers can add queries without a null check. An empty list
        /// is still sent as-is.
        /// </summary>
        public List<DevPluginKnowledgeQuery> Queries { get; set; } = new List<DevPluginKnowledgeQuery>();
    }

    /// <summary>
    /// One query of the façade request. Its filters apply only to this query, so two queries in one
    /// request can target different plugins.
    /// </summary>
    public class DevPluginKnowledgeQuery
    {
        public string Query { get; set; }

        /// <summary>
        /// Null leaves this query without a plugin filter. Nothing on this side validates the
        /// value.
        /// </summary>
        public string PluginFilter { get; set; }

        /// <summary>
        /// Set independently of PluginFilter; this shape does not tie the two together.
        /// </summary>
        public string SubPluginFilter { get; set; }

        /// <summary>
        /// An array rather than a single string, so one query can allow several kinds. Null and an
        /// empty array are distinct values on the wire.
        /// </summary>
        public string[] KindFilter { get; set; }
    }
}
