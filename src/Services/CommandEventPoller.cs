using Eto.Forms;
using GH_Plugin.InlineChat.ChatWindow;
using InlineChat.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using DevLog = InlineChat.Logging.DevelopmentLogger;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Polls the backend for the events of an in-flight command run and renders them either as
    /// status messages in the chat timeline or, for Build runs, onto the build card.
    /// Unknown event types render as nothing (forward compat).
    /// </summary>
    public class CommandEventPoller : IDisposable
    {
        /// <summary>
        /// Statuses after which no further events arrive; matching ignores case, so "Complete" also
        /// stops polling.
        /// </summary>
        private static readonly HashSet<string> TerminalStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "complete",
            "failed",
            "cancelled",
            "blocked_by_guardian",
            "usage_limit_exceeded",
            "session_expired",
            "language_inference_failed"
        };

        /// <summary>
        /// Eto's UITimer interval is in seconds, so this polls every two seconds.
        /// </summary>
        private const double PollIntervalSeconds = 2.0;

        private readonly BackendApiClient _backendClient;
        private readonly IChatOutput _chatOutput;

        private UITimer _timer;
        private CancellationTokenSource _cts;
        private string _runId;
        /// <summary>
        /// Highest sequence number rendered so far; sent as the "after" cursor so each poll asks
        /// only for newer events.
        /// </summary>
        private int _lastSeq;
        /// <summary>The run that <see cref="_lastSeq"/> belongs to; Stop clears _runId but not this.</summary>
        private string _cursorRunId;
        /// <summary>
        /// Set while a fetch is awaited; ticks that fire in the meantime are skipped rather than
        /// queued.
        /// </summary>
        private bool _isFetching;
        private bool _disposed;

        public CommandEventPoller(BackendApiClient backendClient, IChatOutput chatOutput)
        {
            _backendClient = backendClient ?? throw new ArgumentNullException(nameof(backendClient));
            _chatOutput = chatOutput ?? throw new ArgumentNullException(nameof(chatOutput));
        }

        /// <summary>
        /// True when the in-flight run is in Build mode. Its events are then routed onto the
        /// build card through <see cref="IBuildCardOutput"/> instead of the timeline.
        /// </summary>
        public bool IsBuildMode { get; set; }

        /// <summary>
        /// When true, only the agent's <c>tool_called</c> events are rendered to the timeline;
        /// every other event type (<c>plan_ready</c>, <c>coder_attempt</c>, <c>executed</c>, …)
        /// is silently ignored. Used by the Ask flow: Ask is always read-only, so its plan /
        /// coder / executed events would be misleading even though the backend still emits them.
        /// Edit / Create leave this false and render the whole lifecyle.
        /// </summary>
        public bool ToolEventsOnly { get; set; }

        /// <summary>
        /// Start polling for the given runId. Stops any prior polling for a different runId.
        /// </summary>
        public void Start(string runId)
        {
            if (_disposed) return;
            if (string.IsNullOrEmpty(runId))
                return;

            // Same run already polling: restarting would reset the cursor to zero and re-render
            // every event.
            if (string.Equals(_runId, runId, StringComparison.Ordinal) && _timer != null)
                return;

            // Cancels any in-flight fetch for the previous run so its late response is dropped.
            Stop();

            _runId = runId;
            // A new run starts from sequence zero, so the first poll returns its full history; the
            // same run started again (after a terminal status stopped it) goes on from its cursor.
            if (!string.Equals(_cursorRunId, runId, StringComparison.Ordinal)) _lastSeq = 0;
            _cursorRunId = runId;
            _cts = new CancellationTokenSource();

            _timer = new UITimer { Interval = PollIntervalSeconds };
            _timer.Elapsed += OnTimerElapsed;
            _timer.Start();
        }

        public void Stop()
        {
            // Teardown must not throw from Dispose or from a UI callback, so failures here are
            // ignored.
            try { _timer?.Stop(); _timer?.Dispose(); } catch { }
            _timer = null;
            try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
            _cts = null;
            _runId = null;
            // Cleared so a fresh Start can fetch at once even if an old fetch is still awaiting;
            // that fetch is then dropped by the runId check.
            _isFetching = false;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        /// <summary>
        /// Fetches and renders the run's remaining events once, then stops. Called as the command
        /// ends: the events written last, and all of a run shorter than the first tick, come
        /// after the last tick.
        /// </summary>
        public async void FetchRemainingAndStop()
        {
            var runId = _runId;
            // Stop drops the timer and any tick still awaiting a fetch that may predate those
            // events; the one fetch below then continues from the same cursor.
            Stop();
            _runId = runId;
            _cts = new CancellationTokenSource();
            await PollAsync();
            // Queued after the render, as for a terminal status; a newer run's polling is left alone.
            Eto.Forms.Application.Instance?.AsyncInvoke(() => { if (_runId == runId) Stop(); });
        }

        private async void OnTimerElapsed(object sender, EventArgs e) => await PollAsync();

        /// <summary>
        /// One fetch and render. Every exception is caught inside, since the timer's async void
        /// handler could not observe one.
        /// </summary>
        private async Task PollAsync()
        {
            if (_isFetching) return; // skip overlapping fetch
            if (string.IsNullOrEmpty(_runId) || _cts == null) return;

            _isFetching = true;
            // Fields are snapshotted before the await because Stop or Start may replace them while
            // the request is pending.
            var capturedRunId = _runId;
            var capturedAfter = _lastSeq;
            var capturedToken = _cts.Token;

            try
            {
                var response = await _backendClient.GetCommandEventsAsync(capturedRunId, capturedAfter, capturedToken);

                // If the poller was stopped or the runId changed while we were awaiting, drop the response
                if (capturedToken.IsCancellationRequested) return;
                // Cancellation alone does not cover a Start for a new run that completes before
                // this check, so the run id is compared too.
                if (!string.Equals(_runId, capturedRunId, StringComparison.Ordinal)) return;
                if (response == null) return;

                if (response.IsSessionEnded)
                {
                    // Session ended; stop polling gracefully
                    var app = Eto.Forms.Application.Instance;
                    if (app == null) return;
                    // Stop is marshalled to the UI thread because it touches the UITimer and the
                    // fields the UI thread reads.
                    app.AsyncInvoke(() => Stop());
                    return;
                }

                if (!response.Success)
                {
                    if (!string.IsNullOrEmpty(response.ErrorMessage))
                        DevLog.LogWarning(nameof(CommandEventPoller), $"poll failed for runId {capturedRunId}: {response.ErrorMessage}");
                    return;
                }

                var events = response.Events;
                if (events != null && events.Count > 0)
                {
                    // Rendering touches chat controls, so it runs on the UI thread; _lastSeq is
                    // only advanced there, after this tick has ended.
                    Eto.Forms.Application.Instance?.AsyncInvoke(() => RenderEvents(events));
                }

                // Events from this same response are queued for rendering before Stop is queued,
                // so the final events still show.
                if (!string.IsNullOrEmpty(response.Status) && TerminalStatuses.Contains(response.Status))
                {
                    var app = Eto.Forms.Application.Instance;
                    if (app == null) return;
                    app.AsyncInvoke(() => Stop());
                }
            }
            catch (OperationCanceledException)
            {
                // expected on Stop(); swallow
            }
            catch (Exception ex)
            {
                DevLog.LogError(nameof(CommandEventPoller), ex, $"Poll tick failed");
            }
            finally
            {
                // Always cleared, including on cancellation, or polling would stall for the rest
                // of the run.
                _isFetching = false;
            }
        }

        /// <summary>
        /// Render polled events and advance <see cref="_lastSeq"/>. Build runs go to the build card;
        /// other events become status messages, and events without a message are skipped.
        /// </summary>
        private void RenderEvents(List<CommandRunEvent> events)
        {
            // Read once so every event in this batch is routed to the same run even if Stop clears
            // _runId mid-loop.
            var runId = _runId;
            var buildCard = IsBuildMode && !string.IsNullOrEmpty(runId) ? _chatOutput as IBuildCardOutput : null;
            foreach (var evt in events)
            {
                if (evt == null) continue;
                // Cursor advances even for events that are skipped or fail to render, so they are
                // never fetched again.
                if (evt.SequenceNumber > _lastSeq)
                    _lastSeq = evt.SequenceNumber;

                try
                {
                    // Build runs render onto the inline build card via the IBuildCardOutput seam, not the timeline.
                    if (buildCard != null)
                    {
                        // In build mode every event goes to the card; ToolEventsOnly and timeline
                        // text are never applied.
                        RenderBuildCardEvent(evt, runId, buildCard);
                        continue;
                    }

                    // ToolEventsOnly is set for the Ask flow (read-only): only `tool_called`
                    // events pass through; everything else is silently ignored.
                    if (ToolEventsOnly && evt.EventType != "tool_called")
                        continue;

                    // Events that don't map to a user-facing message return null and are silently skipped.
                    var text = RenderEventToBubbleText(evt);
                    if (string.IsNullOrEmpty(text))
                        continue;

                    _chatOutput.AddStatusMessage(new ChatMessage(MessageRole.System, text));
                }
                catch (Exception ex)
                {
                    // One bad event is logged and the rest of the batch still renders.
                    DevLog.LogError(nameof(CommandEventPoller), ex, $"Render failed for event {evt.EventType}");
                }
            }
        }

        /// <summary>
        /// Decode a Build-run event and translate it into an <see cref="IBuildCardOutput"/> call.
        /// Unknown or undecodable events are ignored.
        /// </summary>
        private static void RenderBuildCardEvent(CommandRunEvent evt, string runId, IBuildCardOutput card)
        {
            // An event with no payload still reaches the switch; the parse helpers then yield null
            // or 0.
            if (evt == null || string.IsNullOrEmpty(evt.EventType)) return;
            var payload = ParsePayload(evt.Payload);

            switch (evt.EventType)
            {
                case "plan_outlined":
                    // The plan is known: stand up the card, then draw the step checklist.
                    card.RenderBuildCard(runId);
                    // RenderBuildCard comes first so the plan has a card to draw into.
                    card.RenderBuildPlan(runId, ParsePlanSteps(payload), GetString(payload, "note"));
                    break;

                case "plan_updated":
                    card.RenderBuildCard(runId);
                    card.MarkPlanUpdated(runId, GetString(payload, "note"));
                    card.RevisePlan(runId, ParsePlanSteps(payload));
                    break;

                case "paused":
                    // A subtask dispatch marks the matching card step active.
                    if (GetString(payload, "pauseType") == "subtask_dispatched")
                    {
                        var kind = GetString(payload, "subTaskKind");
                        // A missing or unparsable index reads as 0, so it targets the first step.
                        int index = ParseInt(payload, "subTaskIndex");
                        card.RenderBuildCard(runId);
                        card.SetBuildStepAgent(runId, index, kind);
                        card.UpdateBuildStepState(runId, index, "active");
                    }
                    break;

                case "subtask_completed":
                    card.UpdateBuildStepState(runId, ParseInt(payload, "subTaskIndex"), "done", BuildStepDoneSub(payload));
                    break;

                case "subtask_failed":
                    card.UpdateBuildStepState(runId, ParseInt(payload, "subTaskIndex"), "failed");
                    break;

                case "subtask_needs_user_action":
                    card.UpdateBuildStepState(runId, ParseInt(payload, "subTaskIndex"), "needs_action", "Needs your input");
                    break;

                case "phase_started":
                    // Build phases open the initial pass of their step.
                    var phase = GetString(payload, "phase");
                    if (string.IsNullOrEmpty(phase) || !phase.StartsWith("build_", StringComparison.Ordinal)) break;
                    // Only phases starting with "build_" open a pass; the initial pass is always
                    // numbered 1.
                    card.AddPass(runId, ParseInt(payload, "subTaskIndex"), 1, "Initial pass");
                    break;

                case "iteration_attempt":
                    var iterIndex = ParseInt(payload, "subTaskIndex");
                    var attempt = ParseInt(payload, "attempt");
                    card.UpdateBuildStepState(runId, iterIndex, "active");
                    card.MarkStepFix(runId, iterIndex);
                    // Attempt is offset by one because pass 1 is the initial pass; attempt 1
                    // becomes pass 2.
                    card.AddPass(runId, iterIndex, attempt + 1);
                    break;

                case "tool_called":
                    // Clarification, dispatch and finalize calls get no chip; other tools become
                    // pass chips, or plan chips when no attempt number is known.
                    var toolName = GetString(payload, "toolName");
                    if (toolName == "request_user_clarification"
                        || toolName == "dispatch_subtask"
                        || toolName == "finalize")
                        break;
                    var ttIndex = ParseNullableInt(payload, "subTaskIndex");
                    var ttAttempt = ParseNullableInt(payload, "attemptNumber");
                    // With both an index and an attempt number the tool belongs to a pass; with
                    // only an index it is a plan-level chip; with no index nothing is shown.
                    if (ttIndex.HasValue && ttAttempt.HasValue)
                    {
                        card.AddPassChip(runId, ttIndex.Value, ttAttempt.Value, toolName);
                        break;
                    }
                    if (!ttIndex.HasValue)
                        break;
                    card.RenderBuildCard(runId);
                    card.AddPlanChip(runId, ttIndex.Value, toolName);
                    break;

                case "complete":
                    card.FinishBuildCard(runId, true);
                    break;

                case "failed":
                    card.FinishBuildCard(runId, false);
                    break;
            }
        }

        /// <summary>
        /// Returns null both when the key is absent and when its value is JSON null.
        /// </summary>
        private static string GetString(Dictionary<string, object> payload, string key)
        {
            if (payload == null || !payload.TryGetValue(key, out var value)) return null;
            return value?.ToString();
        }

        /// <summary>
        /// Read the plan_outlined / plan_updated steps[] array into BuildCardPlanStep entries,
        /// preserving order so the entries stay aligned with each step's subTaskIndex.
        /// </summary>
        private static List<BuildCardPlanStep> ParsePlanSteps(Dictionary<string, object> payload)
        {
            var result = new List<BuildCardPlanStep>();
            // Nested arrays come back as JArray because the payload is deserialized into
            // Dictionary<string, object>.
            if (payload == null || !payload.TryGetValue("steps", out var value) || !(value is JArray arr))
                return result;
            foreach (var item in arr)
            {
                // Non-object entries are skipped, which would shift later steps against their
                // subTaskIndex.
                if (!(item is JObject o)) continue;
                result.Add(new BuildCardPlanStep
                {
                    Kind = o["kind"]?.ToString(),
                    Label = o["label"]?.ToString()
                });
            }
            return result;
        }

        /// <summary>Contextual "done" subline for Build-card step updates; stepKind-aware.</summary>
        private static string BuildStepDoneSub(Dictionary<string, object> payload)
        {
            var kind = GetString(payload, "stepKind");
            if (kind == "edit") return "Canvas updated";
            if (kind == "csharp") return "C# script generated";
            if (kind == "python") return "Python script generated";
            if (kind == "iterate_edit") return "Canvas errors addressed";
            if (kind == "iterate_script") return "Script errors addressed";
            return "Done";
        }

        /// <summary>
        /// Map an agent event to the user-facing text rendered as a status message.
        /// Returns null for events that don't map to a message — the caller skips null.
        /// </summary>
        private static string RenderEventToBubbleText(CommandRunEvent evt)
        {
            if (evt == null || string.IsNullOrEmpty(evt.EventType)) return null;

            var payload = ParsePayload(evt.Payload);

            switch (evt.EventType)
            {
                case "phase_started":
                    var phase = GetString(payload, "phase");
                    if (!string.IsNullOrEmpty(phase) && phase.StartsWith("build_", StringComparison.Ordinal))
                        return RenderBuildStepStarted(payload);
                    return phase switch
                    {
                        "planning" => "Planning…",
                        "executing" => "Applying your changes…",
                        "definition_editing" => "Setting up components on the canvas…",
                        "coding" => "Generating script code…",
                        "iterating" => "Checking for runtime errors…",
                        "validating" => "Validating operations…",
                        _ => null
                    };

                case "phase_completed":
                    // Only "build_step" completions produce text; other phase completions show
                    // nothing.
                    if (GetString(payload, "phase") == "build_step")
                        return RenderBuildStepCompleted(payload);
                    return null;

                case "paused":
                    if (GetString(payload, "pauseType") == "subtask_dispatched")
                        return RenderBuildSubTaskDispatched(payload);
                    return null;

                case "tool_called":
                    return GetString(payload, "toolName") switch
                    {
                        "search_components" => "Searched the component library",
                        "search_plugin_knowledge" => "Searched plugin documentation",
                        "parameter_data_sample" => "Sampled live canvas data",
                        "request_user_clarification" => null,
                        _ => null
                    };

                case "plan_ready":
                    return "Plan ready";

                case "coder_attempt":
                    var attempt = ParseInt(payload, "attempt");
                    var maxAttempts = ParseInt(payload, "maxAttempts");
                    var kind = GetString(payload, "kind");
                    // A first attempt shows no text; retries show e.g. "Fixing errors (attempt
                    // 2/3)…".
                    if (attempt <= 1) return null;
                    if (kind == "edit_iterate") return $"Resolving issues (attempt {attempt}/{maxAttempts})…";
                    return $"Fixing errors (attempt {attempt}/{maxAttempts})…";

                case "subtask_completed":
                    return RenderBuildStepCompleted(payload);

                case "subtask_failed":
                    return RenderBuildStepFailed(payload);

                case "iteration_attempt":
                    return RenderBuildIterationAttempt(payload);

                case "subtask_needs_user_action":
                    return RenderBuildNeedsUserAction(payload);

                case "subtask_paused":
                    return "Sampling live canvas data…";

                default:
                    // Other and unknown event types are silently skipped.
                    return null;
            }
        }

        private static Dictionary<string, object> ParsePayload(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // Invalid JSON yields null rather than an exception, so the event simply renders
                // as its defaults.
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            }
            catch
            {
                return null;
            }
        }

        private static int ParseInt(Dictionary<string, object> payload, string key)
        {
            if (payload == null || !payload.TryGetValue(key, out var v) || v == null) return 0;
            // Json.NET boxes JSON integers as long; the cast truncates values outside the int
            // range rather than failing.
            if (v is long l) return (int)l;
            if (v is int i) return i;
            // Numeric strings and doubles are parsed from their text; "3" gives 3, while "2.0"
            // fails and gives 0.
            return int.TryParse(v.ToString(), out var parsed) ? parsed : 0;
        }

        private static int? ParseNullableInt(Dictionary<string, object> payload, string key)
        {
            if (payload == null || !payload.TryGetValue(key, out var v) || v == null) return null;
            if (v is long l) return (int)l;
            if (v is int i) return i;
            // Unlike ParseInt, an absent or unparsable value stays null, so callers can tell
            // "missing" from index 0.
            return int.TryParse(v.ToString(), out var parsed) ? parsed : (int?)null;
        }

        private static string RenderBuildSubTaskDispatched(Dictionary<string, object> payload)
        {
            var kind = GetString(payload, "subTaskKind");
            int index = ParseInt(payload, "subTaskIndex");
            return kind switch
            {
                "edit" => $"Step {index + 1}: editing the canvas…",
                "csharp" => $"Step {index + 1}: writing a C# script…",
                "python" => $"Step {index + 1}: writing a Python script…",
                _ => $"Step {index + 1}: working…"
            };
        }

        private static string RenderBuildStepStarted(Dictionary<string, object> payload)
        {
            var stepKind = GetString(payload, "stepKind");
            int index = ParseInt(payload, "subTaskIndex");
            return stepKind switch
            {
                "edit" => $"Step {index + 1}: applying canvas edits…",
                "csharp" => $"Step {index + 1}: generating C# code…",
                "python" => $"Step {index + 1}: generating Python code…",
                "iterate_edit" => $"Step {index + 1}: fixing canvas errors…",
                "iterate_script" => $"Step {index + 1}: fixing script errors…",
                _ => null
            };
        }

        private static string RenderBuildStepCompleted(Dictionary<string, object> payload)
        {
            var stepKind = GetString(payload, "stepKind");
            int index = ParseInt(payload, "subTaskIndex");
            return stepKind switch
            {
                "edit" => $"Step {index + 1} done.",
                "csharp" => $"Step {index + 1}: C# script generated.",
                "python" => $"Step {index + 1}: Python script generated.",
                "iterate_edit" => $"Step {index + 1}: canvas errors addressed.",
                "iterate_script" => $"Step {index + 1}: script errors addressed.",
                _ => $"Step {index + 1} done."
            };
        }

        private static string RenderBuildStepFailed(Dictionary<string, object> payload)
        {
            int index = ParseInt(payload, "subTaskIndex");
            return $"Step {index + 1} failed.";
        }

        private static string RenderBuildIterationAttempt(Dictionary<string, object> payload)
        {
            var stepKind = GetString(payload, "stepKind");
            int index = ParseInt(payload, "subTaskIndex");
            int attempt = ParseInt(payload, "attempt");
            int maxAttempts = ParseInt(payload, "maxAttempts");
            // Without maxAttempts the total is omitted: "attempt 2" rather than "attempt 2/0".
            var attemptStr = maxAttempts > 0 ? $"attempt {attempt}/{maxAttempts}" : $"attempt {attempt}";
            return stepKind == "iterate_script"
                ? $"Step {index + 1}: fixing script errors ({attemptStr})…"
                : $"Step {index + 1}: fixing canvas errors ({attemptStr})…";
        }

        private static string RenderBuildNeedsUserAction(Dictionary<string, object> payload)
        {
            int index = ParseInt(payload, "subTaskIndex");
            return $"Step {index + 1} needs your input.";
        }
    }
}
