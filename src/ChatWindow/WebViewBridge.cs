/*
 * Carries messages both ways between a page in an Eto WebView and C#. Outgoing JavaScript is
 * queued until the page navigates to the ready action and is then run on the UI thread. Incoming
 * navigations to the antbridge scheme are cancelled and dispatched by host name into events.
 * ExecuteScriptAsync wraps a script so the page reports back through an ack navigation; the
 * returned task completes true on that ack, or false after five seconds or on Dispose. Large
 * messages arrive as numbered chunks that are buffered per transfer id and decoded once every part
 * is present.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Message-passing bridge between the embedded React chat UI and the C# host, spoken over
    /// Eto's <c>WebView</c>. Navigating to <c>antbridge://&lt;action&gt;/&lt;base64-data&gt;</c>
    /// raises an inbound message; the C# host sends messages back into the React bridge via
    /// <see cref="Dispatch"/>.
    /// </summary>
    public class WebViewBridge : IDisposable
    {
        private readonly WebView _webView;
        /// <summary>
        /// Read and written under the _pendingScripts lock, together with the queue.
        /// </summary>
        private bool _isReady;
        private bool _disposed;

        /// <summary>
        /// How long ExecuteScriptAsync waits for an ack before completing false.
        /// </summary>
        private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Incremented with Interlocked, so the first operation id is 1.
        /// </summary>
        private long _nextOpId;

        /// <summary>React requested a copy to the system clipboard.</summary>
        public event Action<string> CopyRequested;

        /// <summary>React's feedback link was activated.</summary>
        public event Action FeedbackRequested;

        /// <summary>Any inbound bridge message (type, payload).</summary>
        public event Action<string, string> MessageReceived;

        /// <summary>An inbound request that expects a resolved response (id, type, payload).</summary>
        public event Action<string, string, string> RequestReceived;

        /// <summary>
        /// Also serves as the lock object for the ready flag.
        /// </summary>
        private readonly Queue<string> _pendingScripts = new Queue<string>();
        /// <summary>
        /// Each entry is removed by whichever comes first: the ack, the timeout callback or
        /// Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<long, TaskCompletionSource<bool>> _pendingAcks
            = new ConcurrentDictionary<long, TaskCompletionSource<bool>>();
        /// <summary>
        /// Maps a transfer id to its part slots; a null slot marks a part that has not arrived yet.
        /// </summary>
        private readonly Dictionary<string, string[]> _chunkBuffers = new Dictionary<string, string[]>();

        public WebViewBridge(WebView webView)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
            _webView.DocumentLoading += OnDocumentLoading;
        }

        /// <summary>Whether the React bridge has signalled `ready` (Dispatch calls are deferred until then).</summary>
        public bool IsReady => _isReady;

        #region C# → React

        /// <summary>Evaluates JavaScript in the page, deferring until React signals <c>ready</c>.</summary>
        public void ExecuteScript(string js)
        {
            if (_disposed)
                return;

            // The check and the enqueue share the lock taken by the ready handler, so a script
            // cannot be queued after the queue has been flushed.
            lock (_pendingScripts)
            {
                if (_isReady)
                    RunScript(js);
                else
                    _pendingScripts.Enqueue(js);
            }
        }

        /// <summary>
        /// Evaluates JavaScript and resolves once the page confirms execution (or the wait times out).
        /// Completion relies on the injected script navigating to <c>antbridge://ack/&lt;opId&gt;</c>,
        /// which <see cref="OnDocumentLoading"/> intercepts.
        /// </summary>
        public Task ExecuteScriptAsync(string js)
        {
            if (_disposed || string.IsNullOrEmpty(js))
                return Task.CompletedTask;

            var opId = Interlocked.Increment(ref _nextOpId);
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingAcks[opId] = tcs;

            // Script errors are reported through a log navigation, and the ack is sent from
            // finally, so it fires whether or not the script threw.
            var wrapped =
                "(function(){try{" + js + "}catch(e){" +
                "  try{window.location.href='antbridge://log/' + btoa('script_error:'+e.message);}catch(_){}" +
                "}finally{" +
                "  try{window.location.href='antbridge://ack/" + opId + "';}catch(_){}" +
                "}})();";

            ExecuteScript(wrapped);

            // Completes false after the timeout only if no ack has removed the entry yet;
            // otherwise TryRemove fails and nothing happens. The task therefore never faults.
            var cts = new CancellationTokenSource(AckTimeout);
            cts.Token.Register(() =>
            {
                if (_pendingAcks.TryRemove(opId, out var pending))
                    pending.TrySetResult(false);
                cts.Dispose();
            });

            return tcs.Task;
        }

        /// <summary>Sends a fire-and-forget message to the React bridge.</summary>
        public void Dispatch(string type, string payloadJson)
        {
            ExecuteScript(BridgeProtocol.BuildDispatch(type, payloadJson));
        }

        /// <summary>Sends a request and awaits execution acknowledgement.</summary>
        public Task DispatchAsync(string type, string payloadJson)
        {
            return ExecuteScriptAsync(BridgeProtocol.BuildDispatch(type, payloadJson));
        }

        /// <summary>Resolves a previously received request.</summary>
        public void Resolve(string id, string json)
        {
            ExecuteScript(BridgeProtocol.BuildResolve(id, json));
        }

        /// <summary>Runs the script on Eto's UI thread and logs failures.</summary>
        private void RunScript(string js)
        {
            // Marshals to the UI thread with AsyncInvoke. The continuation flags exclude
            // successful and cancelled runs, so only faulted scripts are logged. When there is no
            // Application instance, nothing runs.
            try
            {
                Application.Instance?.AsyncInvoke(() =>
                {
                    try
                    {
                        _webView.ExecuteScriptAsync(js)?.ContinueWith(t =>
                        {
                            LogError("RunScript", "ExecuteScriptAsync failed: " +
                                                  t.Exception?.GetBaseException().Message);
                        }, CancellationToken.None,
                            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                            TaskContinuationOptions.ExecuteSynchronously,
                            TaskScheduler.Default);
                    }
                    catch (Exception ex)
                    {
                        LogError("RunScript", "ExecuteScriptAsync threw: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                LogError("RunScript", "AsyncInvoke failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Called only while holding the _pendingScripts lock.
        /// </summary>
        private void FlushPendingScripts()
        {
            while (_pendingScripts.Count > 0)
            {
                var script = _pendingScripts.Dequeue();
                RunScript(script);
            }
        }

        #endregion

        #region React → C#

        // Intercepts antbridge:// navigations and cancels them before they load.
        private void OnDocumentLoading(object sender, WebViewLoadingEventArgs e)
        {
            if (e.Uri == null)
                return;

            if (e.Uri.Scheme.Equals("antbridge", StringComparison.OrdinalIgnoreCase))
            {
                // Cancelling keeps the WebView from leaving the current page.
                e.Cancel = true;

                var action = e.Uri.Host ?? "";
                var base64Data = e.Uri.AbsolutePath?.TrimStart('/') ?? "";
                DispatchAction(action, base64Data);
            }
        }

        private void DispatchAction(string action, string base64Data)
        {
            try
            {
                // Action names are matched case-insensitively. Unknown actions are ignored, and
                // any exception is logged rather than thrown back into the WebView event.
                switch (action.ToLowerInvariant())
                {
                    case "ready":
                        lock (_pendingScripts)
                        {
                            _isReady = true;
                            FlushPendingScripts();
                        }
                        break;

                    case "ack":
                        // The ack data is the plain decimal operation id, not base64. An ack that
                        // arrives after the timeout finds no entry and is ignored.
                        if (long.TryParse(base64Data, out var opId) &&
                            _pendingAcks.TryRemove(opId, out var pending))
                        {
                            pending.TrySetResult(true);
                        }
                        break;

                    case "copy":
                        var copyJson = DecodeBase64(base64Data);
                        string copyText;
                        try
                        {
                            // Example: data decoding to "\"hi\"" yields hi; text that is not a
                            // JSON string falls back to stripping surrounding quotes.
                            copyText = JsonConvert.DeserializeObject<string>(copyJson); // React sends JSON-encoded text
                        }
                        catch
                        {
                            copyText = copyJson?.Trim('"');
                        }
                        CopyRequested?.Invoke(copyText);
                        break;

                    case "open-url":
                        var url = DecodeBase64(base64Data)?.Trim('"');
                        // Only http and https URLs are handed to the shell.
                        if (!string.IsNullOrEmpty(url) && (url.StartsWith("https://") || url.StartsWith("http://")))
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = url,
                                UseShellExecute = true
                            });
                        }
                        break;

                    case "open-feedback":
                        FeedbackRequested?.Invoke();
                        break;

                    case "msg":
                        RaiseEnvelope(DecodeBase64(base64Data));
                        break;

                    case "chunk":
                        HandleChunk(base64Data);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogError("DispatchAction", $"Error handling action '{action}': " + ex.Message);
            }
        }

        /// <summary>
        /// Undecodable envelopes are dropped without raising any event.
        /// </summary>
        private void RaiseEnvelope(string envJson)
        {
            var envelope = BridgeProtocol.TryDecode(envJson);
            if (envelope == null)
                return;

            // Requests are also delivered as messages.
            MessageReceived?.Invoke(envelope.Type, envelope.PayloadJson);

            if (envelope.IsRequest)
                RequestReceived?.Invoke(envelope.Id, envelope.Type, envelope.PayloadJson);
        }

        /// <summary>
        /// Reassembles <c>chunk/&lt;transferId&gt;/&lt;index&gt;/&lt;total&gt;/&lt;data&gt;</c> parts
        /// and raises the envelope once complete.
        /// </summary>
        private void HandleChunk(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            // Splitting into at most four segments keeps any '/' inside the data. Example:
            // "t1/0/3/QUJD" gives transfer t1, index 0 of 3 parts.
            var segments = path.Split(new[] { '/' }, 4);
            if (segments.Length < 4)
                return;

            var transferId = segments[0];
            if (string.IsNullOrEmpty(transferId))
                return;

            if (!int.TryParse(segments[1], out var index))
                return;

            // Totals outside 1 to 100,000 are ignored before any buffer is allocated.
            if (!int.TryParse(segments[2], out var total) || total <= 0 || total > 100_000)
                return;

            var data = segments[3];

            if (!_chunkBuffers.TryGetValue(transferId, out var buffer))
            {
                buffer = new string[total];
                _chunkBuffers[transferId] = buffer;
            }

            // A part whose total differs from the one that created the buffer, or whose index is
            // out of range, is dropped; a repeated index overwrites the earlier part.
            if (buffer.Length != total || index < 0 || index >= buffer.Length)
                return;

            buffer[index] = data ?? "";

            // Assemble once every part is present.
            foreach (var part in buffer)
            {
                if (part == null)
                    return; // still waiting on parts
            }

            // The buffer is removed before raising, so a reused transfer id starts a new transfer.
            _chunkBuffers.Remove(transferId);
            RaiseEnvelope(DecodeBase64(string.Concat(buffer)));
        }

        private static string DecodeBase64(string base64)
        {
            if (string.IsNullOrEmpty(base64))
                return null;

            try
            {
                // The React bridge encodes with URL-safe base64 (`-`/`_`, unpadded).
                var normalized = base64.Replace('-', '+').Replace('_', '/');
                // A length that leaves remainder 1 is invalid base64 and ends in the catch,
                // returning null. Example: "YWI" becomes "YWI=" and decodes to "ab".
                switch (normalized.Length % 4)
                {
                    case 2: normalized += "=="; break;
                    case 3: normalized += "="; break;
                }

                var bytes = Convert.FromBase64String(normalized);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return null;
            }
        }

        #endregion

        private static void LogError(string source, string message)
        {
            DevelopmentLogger.LogError("WebViewBridge", $"{source}: {message}");
        }

        #region IDisposable

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed)
                return;

            _disposed = true;

            _webView.DocumentLoading -= OnDocumentLoading;
            lock (_pendingScripts)
                _pendingScripts.Clear();
            _chunkBuffers.Clear();
            // Releases any awaiting callers with false instead of leaving them to time out.
            foreach (var pending in _pendingAcks)
                pending.Value.TrySetResult(false);
            _pendingAcks.Clear();
        }

        #endregion
    }
}
