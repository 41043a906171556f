using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using GH_Plugin.InlineChat.Configuration;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Fire-and-forget client error shipper. Captures warnings/errors from the plugin and
    /// sends them to the backend.
    ///
    /// Design rules:
    /// - NEVER throws, NEVER blocks a caller, NEVER shows UI. Every public method is wrapped in
    ///   try/catch; a telemetry failure must not be able to disrupt chat or the canvas.
    /// - Events are queued in a bounded ConcurrentQueue and flushed on a timer (and on Stop),
    ///   in batches of up to 50.
    /// </summary>
    public static class Telemetry
    {
        /// <summary>
        /// Checked before enqueueing, so under concurrent callers the queue can slightly exceed
        /// 500.
        /// </summary>
        private const int MaxQueue = 500;           // hard cap; new events are dropped on overflow
        private const int BatchSize = 50;
        private const int MaxMessageChars = 8_000;
        private const int MaxStackChars = 16_000;

        private static readonly ConcurrentQueue<ClientTelemetryEvent> _queue
            = new ConcurrentQueue<ClientTelemetryEvent>();
        private static readonly object _gate = new object();

        private static Timer _timer;
        /// <summary>
        /// 0 = idle, 1 = flushing; changed only through Interlocked so the timer and Stop never
        /// flush together.
        /// </summary>
        private static int _flushing;
        private static bool _contextLoaded;
        private static string _pluginVersion;
        private static string _rhinoVersion;
        private static string _os;

        /// <summary>Off-switch. Flipping this to false disables enqueue + flush.</summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>Start the background flush timer. Safe to call multiple times.</summary>
        public static void Start()
        {
            lock (_gate)
            {
                if (_timer != null) return;
                // First flush after 5 s, then every 10 s; at 50 per batch that drains at most 300
                // events per minute.
                _timer = new Timer(_ => Flush(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>Stop the background flush timer and final-flush any queued events.</summary>
        public static void Stop()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
            // Called outside the lock so a slow network send never holds _gate. Only one batch of
            // up to 50 is sent; the rest stay queued.
            Flush();
        }

        /// <summary>
        /// Enqueue a client-side error event. Best-effort; no-op when Enabled is false or
        /// anything inside the try block fails.
        /// </summary>
        public static void ReportError(
            string source,
            string message,
            Exception ex = null,
            string commandRunId = null,
            IDictionary<string, string> extra = null)
        {
            Enqueue("error", source, message, ex, commandRunId, extra);
        }

        /// <summary>Same as <see cref="ReportError"/> but with a "warning" severity.</summary>
        public static void ReportWarning(
            string source,
            string message,
            Exception ex = null,
            string commandRunId = null,
            IDictionary<string, string> extra = null)
        {
            Enqueue("warning", source, message, ex, commandRunId, extra);
        }

        private static void Enqueue(
            string severity,
            string source,
            string message,
            Exception ex,
            string commandRunId,
            IDictionary<string, string> extra)
        {
            try
            {
                if (!Enabled) return;
                // Blank messages are dropped before the cap check and before any context is
                // gathered.
                if (string.IsNullOrWhiteSpace(message)) return;

                // Hard cap to avoid unbounded memory growth if the backend goes away for hours.
                // Drop silently — a low-fidelity log is preferable to leaking memory.
                if (_queue.Count >= MaxQueue) return;

                // Gathered lazily on the first event; concurrent first calls may each take a
                // snapshot, which is harmless because they write identical values.
                EnsureContext();

                var dto = new ClientTelemetryEvent
                {
                    Severity = severity,
                    Source = string.IsNullOrWhiteSpace(source) ? "plugin" : source,
                    Message = Truncate(message, MaxMessageChars),
                    StackTrace = ex != null ? Truncate(ex.ToString(), MaxStackChars) : null,
                    CommandRunId = string.IsNullOrWhiteSpace(commandRunId) ? null : commandRunId,
                    Category = "client",
                    ClientOccurredAt = DateTime.UtcNow,
                    PluginVersion = _pluginVersion,
                    RhinoVersion = _rhinoVersion,
                    Os = _os,
                    Extra = extra != null ? new Dictionary<string, string>(extra) : null
                };

                _queue.Enqueue(dto);
            }
            catch
            {
                // swallow — telemetry is best-effort
            }
        }

        /// <summary>
        /// Send one batch (up to <see cref="BatchSize"/>) to the backend. The batch is dropped
        /// on failure. Caller must NOT be on UI thread (timer callback / background thread is fine).
        /// </summary>
        private static void Flush()
        {
            // Single-flight: never let two timer ticks run flushes in parallel.
            if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0) return;

            try
            {
                if (!Enabled) return;
                if (_queue.IsEmpty) return;
                // Client errors are only sent for users with an API key.
                if (string.IsNullOrWhiteSpace(ApiKeyManager.GetEffectiveApiKey())) return;

                var batch = new List<ClientTelemetryEvent>();
                // Dequeued before sending, so a failed send loses these events rather than
                // retrying them.
                while (batch.Count < BatchSize && _queue.TryDequeue(out var next))
                {
                    batch.Add(next);
                }

                if (batch.Count == 0) return;

                bool ok;
                try
                {
                    using var client = new BackendApiClient();
                    // Blocks this thread pool thread on the async send; fine from a timer callback
                    // but it would freeze the UI thread.
                    ok = client.SendClientEventsAsync(batch).GetAwaiter().GetResult();
                }
                catch
                {
                    ok = false;
                }

                if (!ok)
                {
                    // Best-effort: drop the batch rather than re-queuing. Telemetry losses are
                    // tolerable — diagnostics, not user data.
                    DevelopmentLogger.LogDebug(
                        nameof(Telemetry),
                        $"Dropped {batch.Count} telemetry event(s) — post failed",
                        null);
                }
            }
            catch
            {
                // never propagate; timer callback would crash the process
            }
            finally
            {
                Interlocked.Exchange(ref _flushing, 0);
            }
        }

        /// <summary>
        /// Snapshot environment values once per process so every event carries the same
        /// envelope.
        /// </summary>
        private static void EnsureContext()
        {
            if (_contextLoaded) return;
            var snap = EnvironmentInfoProvider.GetSnapshot();
            _pluginVersion = snap.AntVersion;
            _rhinoVersion = snap.RhinoVersion;
            _os = snap.OperatingSystem;
            _contextLoaded = true;
        }

        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // Result may exceed max by the length of the suffix; e.g. a 9,000-character message
            // becomes 8,000 characters plus "…[truncated]".
            return value.Length <= max ? value : value.Substring(0, max) + "…[truncated]";
        }
    }
}
