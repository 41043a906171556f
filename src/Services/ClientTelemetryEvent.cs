using System;
using System.Collections.Generic;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// One unauthenticated client-reported telemetry event. The plugin
    /// buffers uncaught exceptions + C# errors via DevelopmentLogger and
    /// ships them to <c>POST /api/dev/client-telemetry</c>; the backend
    /// redacts PII and persists to <c>client_telemetry_events</c>.
    /// </summary>
    public class ClientTelemetryEvent
    {
        /// <summary>"error" | "unhandled_exception". Server validates against this set.</summary>
        public string Severity { get; set; }
        /// <summary>Plugin subsystem tag, e.g. "ChatDockWindow" or "LocalRhinoPythonService".</summary>
        public string Source { get; set; }
        /// <summary>Exception message or short error description.</summary>
        public string Message { get; set; }
        /// <summary>Exception stack trace, when available. Not yet populated by the plugin but plumbed through.</summary>
        public string StackTrace { get; set; }
        /// <summary>Optional cross-ref to command_runs.id when the error occurred during a build/chat turn.</summary>
        public string CommandRunId { get; set; }
        /// <summary>Inferred category builder picks: "auth" | "network" | "tooling" | "plugin_state" | "ui" | "unknown".</summary>
        public string Category { get; set; }
        /// <summary>UTC moment the event was captured client-side. Server stamps received_at separately.</summary>
        public DateTime? ClientOccurredAt { get; set; }
        /// <summary>Plugin semver, e.g. "3.1.3". Drives the dashboard's plugin-version-filter rail.</summary>
        public string PluginVersion { get; set; }
        /// <summary>Rhino host version string. Used to triage host-specific failure clusters.</summary>
        public string RhinoVersion { get; set; }
        /// <summary>"Windows" | "macOS". Triage signal only (Windows-dominant user base assumption).</summary>
        public string Os { get; set; }
        /// <summary>2026-07-27 telemetry expansion: opaque diagnostic bag (e.g. process name, elapsed_ms, friendly message) surfaced as a collapsible card on the dashboard.</summary>
        public Dictionary<string, string> Extra { get; set; }
    }
}
