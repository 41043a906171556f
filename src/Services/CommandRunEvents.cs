using System;
using System.Collections.Generic;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Response from the <c>GET /api/dev/agent-loop/runs/{runId}/events</c>
    /// poll. The plugin alternates this call with short
    /// <c>ReceiveCommandResultAsync</c> windows so that the close-session
    /// signal fires even when the outgoing token is cancelled.
    /// </summary>
    public class CommandRunEventsBackendResponse
    {
        /// <summary>
        /// When false, read IsAuthenticationError and IsSessionEnded before ErrorMessage, because
        /// auth failures call for re-login rather than a retry.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// Echoes the run that was polled, so a late reply can be matched to its run.
        /// </summary>
        public string RunId { get; set; }
        /// <summary>Run status as reported by the backend
        /// ("queued" / "running" / "succeeded" / "failed" / "cancelled").</summary>
        public string Status { get; set; }
        /// <summary>Most recent phase string, e.g. "running_analyzer".</summary>
        public string CurrentPhase { get; set; }
        /// <summary>
        /// No default here, unlike list properties elsewhere, so this can be null on failure or
        /// when the field is absent.
        /// </summary>
        public List<CommandRunEvent> Events { get; set; }
        /// <summary>
        /// Meaningful only when Success is false.
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>True if the backend returned 401. Caller should prompt re-login.</summary>
        public bool IsAuthenticationError { get; set; }
        /// <summary>
        /// True if the poll's HTTP result was an authorization failure
        /// (401 / 403). Preferred name per the Session Model; mirrors
        /// <see cref="IsAuthenticationError"/>.
        /// </summary>
        public bool IsSessionEnded { get; set; }
    }

    /// <summary>One event row from <c>command_run_events</c>.</summary>
    public class CommandRunEvent
    {
        /// <summary>
        /// Sequence value of the event row. Nothing here guarantees that Events arrives sorted by
        /// it.
        /// </summary>
        public int SequenceNumber { get; set; }
        public string EventType { get; set; }
        /// <summary>Raw JSON body; callers parse as needed per event type.</summary>
        public string Payload { get; set; }
        /// <summary>
        /// Kind (UTC/local) follows the deserialiser settings, not this type.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}
