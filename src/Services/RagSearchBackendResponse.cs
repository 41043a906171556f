namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Result of a single <c>POST /api/dev/agent-loop/run-command/search-plugin-knowledge</c>
    /// call, used by the RAG-search preview window (no LLM follow-up).
    /// Success carries the raw JSON body; failure carries an error string and
    /// the flags the caller needs to drive its UI without re-parsing.
    /// </summary>
    public class RagSearchBackendResponse
    {
        /// <summary>True when the envelope status was "succeeded".</summary>
        public bool Success { get; set; }

        /// <summary>Raw JSON body exactly as the backend returned it (for display).</summary>
        public string RawJson { get; set; }

        /// <summary>Error string (transport / auth / failed status) or null on success.</summary>
        public string ErrorMessage { get; set; }

        /// <summary>HTTP status code, or 0 for transport failures.</summary>
        public int StatusCode { get; set; }

        /// <summary>True if the backend returned 401.</summary>
        public bool IsAuthenticationError { get; set; }

        /// <summary>True if the backend returned 429.</summary>
        public bool IsRateLimited { get; set; }
    }
}
