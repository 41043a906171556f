using System;
using System.Threading;
using Eto.Forms;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Services {
    /// <summary>
    /// Polls <c>GET /api/dev/health</c> on a 15-second interval and invokes
    /// the supplied <see cref="Action{T}"/> on the UI thread with each
    /// refreshed payload. Drives the connection-health widget - the two-line
    /// chip at the bottom-right of DockPanel that surfaces "Gemini ONLINE"
    /// and "Ant Backend ONLINE" so the user knows whether the plugin is
    /// expected to work before they hit Send.
    ///
    /// Lifecycle: <see cref="Start"/> on dock activation, <see cref="Dispose"/>
    /// on dock disposal. <see cref="Stop"/> is provided for callers who want
    /// to pause polling without destroying the poller (currently unused;
    /// kept so the API isn't asymmetric).
    /// </summary>
    public class BackendHealthPoller : IDisposable {
        // 15s interval. Kicked immediately on Start so the chip paints with
        // real data on first dock open.
        private const double PollIntervalSeconds = 15.0;

        // Safety ceiling on a single tick's HTTP round-trip. The backend
        // endpoint has its own internal time budgets, but this guards
        // network stalls that would keep the _isFetching guard set.
        private static readonly TimeSpan PerTickTimeout = TimeSpan.FromSeconds(10);

        private readonly BackendApiClient _backendClient;
        private readonly Action<BackendHealthResponse> _onHealth;

        private UITimer _timer;
        private CancellationTokenSource _cts;
        private bool _isFetching;
        private bool _disposed;

        /// <param name="backendClient">Backend HTTP client used to call GetHealthAsync.</param>
        /// <param name="onHealth">
        /// Callback invoked on the UI thread with each refreshed payload.
        /// Invoked once immediately on Start (so the chip is correct on
        /// first paint, not 15s later).
        /// </param>
        public BackendHealthPoller(BackendApiClient backendClient, Action<BackendHealthResponse> onHealth) {
            // Fails at construction rather than on the first tick, where the catch-all in the
            // async void handler would hide the error.
            _backendClient = backendClient ?? throw new ArgumentNullException(nameof(backendClient));
            _onHealth = onHealth ?? throw new ArgumentNullException(nameof(onHealth));
        }

        /// <summary>
        /// Begins polling. Idempotent - calling Start on an already-running
        /// poller is a no-op (multiple call sites can't accidentally double-start).
        /// </summary>
        public void Start() {
            // A disposed poller never restarts, and a non-null timer means polling is already
            // running.
            if (_disposed || _timer != null) return;

            // A fresh token on each Start means a poll still in flight from before a Stop keeps
            // the old cancelled token and drops its result.
            _cts = new CancellationTokenSource();

            // Eto's UITimer Interval is in seconds.
            _timer = new UITimer { Interval = PollIntervalSeconds };
            _timer.Elapsed += OnTimerElapsed;
            _timer.Start();

            // Fire immediately so the chip paints with real data on first
            // dock open, rather than sitting on its "init" placeholder for
            // the full 15-second interval.
            OnTimerElapsed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops the timer without disposing - separated from Dispose so a
        /// future "pause polling when window loses focus" optimisation can
        /// resume cleanly. Currently unused; reserved.
        /// </summary>
        public void Stop() {
            try {
                _timer?.Stop();
                _timer?.Dispose();
            }
            catch { /* swallow Eto UITimer dispose errors during shutdown */ }
            // Cleared even if dispose threw, so a later Start is not blocked.
            _timer = null;

            try {
                _cts?.Cancel();
                _cts?.Dispose();
            }
            catch { /* swallow */ }
            _cts = null;

            // Reset so a new Start is not blocked by a poll abandoned mid-flight. That old poll's
            // finally also clears the flag later.
            _isFetching = false;
        }

        public void Dispose() {
            if (_disposed) return;
            // Set before Stop so any Start during teardown returns early.
            _disposed = true;
            Stop();
        }

        // Timer-driven async method; an exception that escapes here just
        // disappears (UITimer.Elapsed handlers are fire-and-forget) hence
        // the explicit catch-all around the whole body.
        private async void OnTimerElapsed(object sender, EventArgs e) {
            // Don't stack polls if the previous one hasn't returned yet
            // (slow Ant response or a hung endpoint shouldn't pile requests).
            if (_isFetching) return;

            // Local copy because Stop nulls _cts; the post-await check must test the token this
            // tick started with.
            var tokenSource = _cts;
            if (tokenSource == null) return;  // stopped between tick + entry

            _isFetching = true;
            CancellationTokenSource linked = null;
            try {
                // Wall-clock guard so a stuck HTTP transport can't keep the
                // next tick from dispatching.
                linked = CancellationTokenSource.CreateLinkedTokenSource(tokenSource.Token);
                // At 10 s this stays below the 15 s interval, so a stalled request is cancelled
                // before the next tick would otherwise be skipped.
                linked.CancelAfter(PerTickTimeout);
                var result = await _backendClient.GetHealthAsync(linked.Token);
                // Checks the poller's own token, not the linked one, so only Stop or Dispose
                // suppresses delivery of a result that has already arrived.
                if (tokenSource.Token.IsCancellationRequested) return;

                // Hop to UI thread before invoking the callback so callers
                // can safely touch Eto controls. `AsyncInvoke` is fine here
                // (already inside an async method, no need to block).
                Application.Instance?.AsyncInvoke(() => {
                    // Runs later on the UI thread, after the finally has already cleared
                    // _isFetching.
                    try { _onHealth(result); }
                    catch { /* swallow caller-side errors - never crash the dock */ }
                });
            }
            catch (OperationCanceledException) {
                // Expected on shutdown
            }
            catch (Exception ex) {
                // Logged rather than rethrown: an exception escaping an async void handler has no
                // awaiting caller.
                DevelopmentLogger.LogError("BackendHealthPoller", ex, "Health poll tick failed");
            }
            finally {
                try { linked?.Dispose(); } catch { }
                // In finally so that any failure or cancellation still lets the next tick run.
                _isFetching = false;
            }
        }
    }
}
