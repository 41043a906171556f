using System;

namespace GH_Plugin.InlineChat.Services {
    /// <summary>
    /// Health probe for the connection-health widget. Hits both backends in
    /// one round-trip:
    ///
    ///   - <c>Ant</c> - the RhinoCodeAgentLoopService FastAPI process. Down
    ///     when this is unreachable; there's no useful fallback.
    ///   - <c>Llm</c> - the LLM provider's own liveness probe (Gemini's
    ///     <c>models.list</c>, NanoGPT's <c>/models</c>, etc.) reported by
    ///     Ant via the AI-service chain. <c>null</c> when the chain hasn't
    ///     probed yet (cold start or every probe-capable provider failed
    ///     recently); the plugin treats null as "unknown" and hides the LLM
    ///     line so we don't surface flakiness in the cache warm-up.
    ///
    /// Status values mirror the C# enum lowercased: "ok" / "degraded" / "down".
    /// </summary>
    public class BackendHealthResponse {
        public bool Success { get; set; }
        public string Status { get; set; }
        public HealthRow Ant { get; set; }
        public LlmHealthRow Llm { get; set; }
        public DateTime Timestamp { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Failure fallback. The overall status and the Ant row are "down", but the LLM row is
        /// "unknown" because no probe result exists, so the widget hides that line rather than
        /// showing a false outage. The timestamp is local UtcNow, not server time.
        /// </summary>
        public static BackendHealthResponse Down(string why) => new BackendHealthResponse {
            Success = false,
            Status = "down",
            Ant = new HealthRow { Status = "down", Label = "Ant backend" },
            Llm = new LlmHealthRow { Status = "unknown", Label = "LLM provider" },
            Timestamp = DateTime.UtcNow,
            ErrorMessage = why
        };
    }
    public class HealthRow {
        /// <summary>
        /// "idle" is a row-only value; the overall Status uses just ok/degraded/down.
        /// </summary>
        public string Status { get; set; }   // "ok" | "degraded" | "down" | "idle"
        public string Label { get; set; }    // human-readable text for the chip
    }
    /// <summary>
    /// Shares Status and Label with HealthRow so both chips render the same way. The LLM row can
    /// also carry "unknown", as in Down.
    /// </summary>
    public class LlmHealthRow : HealthRow {
        public string Message { get; set; }  // optional short context (per-provider detail)
    }
}
