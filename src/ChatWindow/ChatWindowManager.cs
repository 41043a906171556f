/*
 * Shows a small draggable icon window over the Grasshopper canvas and, when it is clicked, a chat
 * window in its place, then routes what the chat form asks for (commands, step reverts, ratings,
 * file deletions) to the command executor, the chat session and the backend client. The
 * constructor builds the icon, restores its saved position, hooks document, canvas and editor-form
 * events, and starts a half-second timer that both refreshes the selection count and watches
 * whether the editor window is minimized or hidden. Each command starts a run-id watcher that
 * hands the run id to an event poller once it appears. Dispose unhooks everything, stops timers
 * and pollers, then closes and disposes both windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eto.Forms;
using Eto.Drawing;
using Grasshopper.Kernel;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.Utils;
using InlineChat.Logging;
using Newtonsoft.Json;
using ComponentModel = System.ComponentModel;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Manages the lifecycle and visibility of the chat window.
    /// Owns the singleton ChatSession and coordinates open/close with canvas events.
    /// </summary>
    public class ChatWindowManager : IDisposable
    {
        /// <summary>
        /// Cached once per process; selects the DPI-aware positioning paths and the
        /// reflection-based DPI lookup.
        /// </summary>
        private static readonly bool IsWindows = PlatformHelper.IsWindows;

        /// <summary>
        /// The canvas this manager is bound to; its screen origin and client size are the reference
        /// frame for every widget and chat-form position computed here.
        /// </summary>
        private readonly GH_Canvas _canvas;
        /// <summary>
        /// Shared across all commands so ConversationId, RunId and CurrentCommand carry from one
        /// run to the next and can be read by the run-id watcher while a command is in flight.
        /// </summary>
        private readonly CommandExecutor _commandExecutor;

        /// <summary>
        /// Created lazily on the first ShowChat and reused across hide/show; set back to null when
        /// a document is removed so the next ShowChat builds a fresh form.
        /// </summary>
        private ChatWindowForm _chatForm;
        /// <summary>
        /// Created once in the constructor and never replaced; OnDocumentRemoved clears its
        /// contents instead, so a new chat form can be bound to the same session object.
        /// </summary>
        private ChatSession _session;
        private Form _widgetForm;
        private Drawable _widgetDrawable;
        private Bitmap _antIconBitmap;
        private bool _isWidgetHovered;
        private bool _isWidgetDragging;
        /// <summary>
        /// Screen-space position of the last processed drag point; it is reset after every move so
        /// each MouseMove applies only the delta since the previous one.
        /// </summary>
        private Point _widgetDragStartScreenPoint;
        /// <summary>
        /// Separates a click from a drag: it becomes true only once the pointer travels at least 4
        /// pixels on either axis, and MouseUp uses it to choose between saving the position and
        /// opening the chat.
        /// </summary>
        private bool _widgetDragMoved;
        /// <summary>
        /// Saved widget position as fractions of the canvas's logical width and height (0.5 means
        /// the widget's left edge sits halfway across); null means the default right-center
        /// placement is used.
        /// </summary>
        private float? _savedWidgetFractionX;
        private float? _savedWidgetFractionY;
        /// <summary>
        /// Width and height of the square widget in logical pixels; also the size of the rounded
        /// clip and border drawn in OnWidgetPaint.
        /// </summary>
        private const int WIDGET_SIZE = 48;
        /// <summary>
        /// Gap kept between the widget and the canvas's right edge in the default placement.
        /// </summary>
        private const int WIDGET_MARGIN = 16;
        /// <summary>
        /// True while the chat window is meant to be shown; the widget is shown only when this is
        /// false, and the selection timer pushes counts only when it is true.
        /// </summary>
        private bool _isActive;
        private bool _isDisposed;
        /// <summary>
        /// Last selection count pushed to the chat form, used by the timer to send an update only
        /// when the count changes.
        /// </summary>
        private int _selectionCount;
        private UITimer _selectionTimer;
        private CommandEventPoller _eventPoller;
        private BackendHealthPoller _healthPoller;
        /// <summary>
        /// Created fresh for each command and discarded as soon as a run id is seen, the command
        /// finishes, or a tick fails.
        /// </summary>
        private UITimer _runIdWatcher;
        private System.Windows.Forms.Form _grasshopperForm; // GH form for proper window ownership

        /// <summary>
        /// Edge-detection flag for CheckGrasshopperWindowState, so that hiding on minimize and
        /// restoring on un-minimize each happen once per transition rather than on every timer
        /// tick.
        /// </summary>
        private bool _wasGHMinimizedOrHidden;
        /// <summary>
        /// Remembers that the chat was open when the editor window was minimized or hidden, so the
        /// restore transition reopens the chat instead of just showing the widget.
        /// </summary>
        private bool _wasActiveBeforeMinimize;

        /// <summary>Whether the chat window is currently open</summary>
        public bool IsActive => _isActive;

        /// <summary>
        /// Create the window manager for the given Grasshopper canvas
        /// </summary>
        /// <param name="canvas">The Grasshopper canvas to attach to</param>
        public ChatWindowManager(GH_Canvas canvas)
        {
            // A null canvas fails fast because every positioning method dereferences it.
            _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
            _commandExecutor = new CommandExecutor();
            _session = new ChatSession();

            // The widget form must exist before its saved position is loaded and before the
            // deferred ShowWidget below positions it.
            CreateWidgetForm();
            LoadWidgetPositionFromFile();

            // Hook into Grasshopper events for cleanup
            HookGrasshopperEvents();

            // Selection timer starts immediately so the count is ready when the user clicks the icon
            _selectionTimer = new UITimer { Interval = 0.5 };
            // The tick handler also runs CheckGrasshopperWindowState, so this timer keeps running
            // even while the chat is closed; ShowWidget and ShowChat restart it.
            _selectionTimer.Elapsed += OnSelectionTimerElapsed;

            // Delay the initial widget show so GH's canvas is fully ready first.
            // Calling _widgetForm.Show() synchronously from within GH's own ShowEditor() is
            // what causes the handle-not-initialized exception.
            Application.Instance?.AsyncInvoke(() =>
            {
                ShowWidget();
            });
        }

        /// <summary>
        /// Show the chat window near the canvas center
        /// </summary>
        public void ShowChat()
        {
            // Calling this while already open or after disposal does nothing, so the widget click
            // and the restore-after-minimize path can both call it without double-subscribing or
            // re-showing.
            if (_isActive || _isDisposed) return;

            // Set before HideWidget so that any widget or canvas handlers that run in between see
            // the chat as active and do not re-show or reposition the widget.
            _isActive = true;

            // Widget hidden while chat is active
            HideWidget();

            // Form events are subscribed only when the form is created; since the form survives
            // hide/show, resubscribing on every open would deliver each event more than once.
            if (_chatForm == null)
            {
                _chatForm = new ChatWindowForm(_session);
                _chatForm.CommandRequested += OnCommandRequested;
                _chatForm.CloseRequested += (s, e) => HideChat();
                _chatForm.StepRevertRequested += OnStepRevertRequested;
                _chatForm.ResponseRated += OnResponseRated;
                _chatForm.CancelRequested += () => _commandExecutor.CancelCurrent();
                // The form calls this delegate directly and awaits its bool, so the form can tell
                // whether the backend actually removed the file.
                _chatForm.ContextFileDeleteHandler = DeleteContextFileAsync;
                // RefreshUsageAsync returns a Task that is discarded here, so a slow or failing
                // usage fetch never blocks the account view.
                _chatForm.AccountViewOpened += (s, e) => RefreshUsageAsync();
            }

            // Login state is refreshed on every open, not only at creation, because the form
            // object is reused across hide/show.
            _chatForm.UpdateLoginState();

            // Positioned before Show so the window appears directly at the canvas center instead
            // of jumping there after becoming visible.
            PositionFormAtCanvasCenter();
            // Sets the baseline count and pushes it at once, so the form is correct on open and
            // the timer only sends later changes.
            UpdateSelectionCountImmediate();
            _selectionTimer?.Start();

            _chatForm.Show();
            // Ownership is reapplied on each open; when it cannot be set the form falls back to
            // Topmost inside ApplyNativeOwnership.
            ApplyNativeOwnership(_chatForm);
            _chatForm.BringToFront();
            _chatForm.FocusInput();

            // The health poller is made once and kept across hide/show; its callback goes through
            // _chatForm?, so results go to whichever form is current and are dropped while there
            // is none.
            if (_healthPoller == null)
            {
                _healthPoller = new BackendHealthPoller(
                    new BackendApiClient(),
                    h => _chatForm?.SetBackendHealth(h));
            }
            _healthPoller.Start();

            Telemetry.Start();

            EnvironmentReporter.ReportIfChanged();

            // Not awaited, so opening the chat returns immediately and the usage indicator fills
            // in when the backend answers.
            RefreshUsageAsync();

            DevelopmentLogger.LogInfo("ChatWindowManager", "Chat window opened");
        }

        /// <summary>
        /// Fetch current usage / quota state from the backend and push it to the open chat form's
        /// indicator widget. Fire-and-forget — errors are only logged.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshUsageAsync()
        {
            // Checked before the request and again after it, because the form can be torn down or
            // the manager disposed while the await is pending.
            if (_isDisposed || _chatForm == null) return;
            try
            {
                UserAccountUsageResponse resp;
                // A fresh client per call, disposed as soon as the response arrives.
                using (var client = new BackendApiClient())
                {
                    resp = await client.GetAccountUsageAsync();
                }
                if (_isDisposed || _chatForm == null) return;
                // A null or unsuccessful response leaves the indicator unchanged rather than
                // clearing it.
                if (resp == null || !resp.Success) return;

                // The response is turned into the indicator state and handed to the form as a JSON
                // string.
                var state = UsageIndicatorState.FromResponse(resp);
                _chatForm.SetUsage(state.ToJson());
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ChatWindowManager", $"RefreshUsageAsync failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Hide the chat window and restore the widget
        /// </summary>
        public void HideChat()
        {
            // Hiding an already hidden chat does nothing, so the several callers (close button,
            // editor move/resize, document removal, minimize) can each call it freely.
            if (!_isActive) return;

            _isActive = false;

            if (_chatForm != null)
            {
                // The history dropdown is closed before the form is hidden, so it does not stay on
                // screen without its window.
                _chatForm.HideHistoryDropdown();
                // The form is hidden, not closed, so its state and event subscriptions survive
                // until the next ShowChat.
                _chatForm.Visible = false;
            }

            // The health poller runs only while the chat is visible; ShowChat starts it again.
            _healthPoller?.Stop();
            ShowWidget();

            // Focus goes back to the canvas; any exception, for example from a canvas already
            // being torn down, is swallowed.
            try { _canvas.Focus(); } catch { }

            DevelopmentLogger.LogInfo("ChatWindowManager", "Chat window hidden");
        }

        // Event handlers

        private async void OnCommandRequested(object sender, CommandSubmission submission)
        {
            // Without a document there is nothing to run against, so the request is ignored
            // without any message to the user.
            if (_canvas?.Document == null || submission == null) return;

            // The executor writes to the current form on each command, since the form may have
            // been rebuilt after a document removal.
            _commandExecutor.SetChatOutput(_chatForm);

            // Continue the existing conversation if this isn't the first command
            _commandExecutor.ConversationId = _session.ConversationId;
            // RunId is cleared before execution so the run-id watcher only reacts to an id
            // produced by this command, not one left from the previous run.
            _commandExecutor.RunId = null;

            // Clear the previous run's id so no stale reference lingers
            // while the new command is in flight.
            _session.CurrentRunId = null;

            // Started before the await so the event poller can begin streaming as soon as the
            // executor publishes a run id, while the command is still running.
            StartRunIdWatcher();

            // Pass the most recent user message id + attached file ids so build runs
            // can link the undo snapshot and include user-attached context.
            ChatMessage lastUserMsg = _session.Messages.LastOrDefault(m => m.Role == MessageRole.User);
            _commandExecutor.UserMessageId = lastUserMsg?.Id;
            _commandExecutor.AttachedFileIds = (lastUserMsg?.Attachments ?? new List<AttachedFileInfo>())
                .Where(f => f.IsUploaded && !string.IsNullOrEmpty(f.FileId))
                .Select(f => f.FileId)
                .ToList();

            // Captured before the command starts, so where new components are placed follows where
            // the chat form sat when the command was sent.
            System.Drawing.PointF? targetDocLocation = GetDocumentLocationFromFormPosition();

            try
            {
                // Dev mode goes through ExecuteCommandAsync with the raw text; every other mode is
                // passed through ExecuteModeAsync with the mode value.
                if (submission.Mode == ChatMode.Dev)
                {
                    await _commandExecutor.ExecuteCommandAsync(submission.Text, _canvas, targetDocLocation);
                }
                else
                {
                    await _commandExecutor.ExecuteModeAsync(submission.Mode, submission.Text, _canvas, targetDocLocation);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged here; the finally block still finishes the run and
                // resets the form if needed.
                DevelopmentLogger.LogError("ChatWindowManager", ex, $"Command execution failed (mode={submission.Mode})");
            }
            finally
            {
                // Records the run id that actually ran (null if none arrived) so later steps such
                // as rating and revert can refer to it.
                _session.CurrentRunId = _commandExecutor.RunId;

                // The watcher is stopped first so it cannot start a second poller concurrently
                // with the one set up below.
                StopRunIdWatcher();
                // The run's remaining events (all of them when it ended before polling began) are
                // fetched and rendered once before polling stops.
                if (_chatForm != null && !string.IsNullOrEmpty(_commandExecutor.RunId))
                    StartEventPoller(_commandExecutor.RunId);
                // If no poller was ever created (no form, or no run id) this does nothing.
                _eventPoller?.FetchRemainingAndStop();

                // Usage is refreshed after every command, because a run can change quota state.
                RefreshUsageAsync();

                // If the session still reports processing after the executor returned, the form is
                // told the command completed (with a false flag and no payload) on the UI thread,
                // so the composer is not left in a busy state.
                if (_session.IsProcessing)
                {
                    Application.Instance?.AsyncInvoke(() =>
                    {
                        _chatForm?.OnCommandComplete(false, null);
                    });
                }
            }
        }

        /// <summary>
        /// Any previous watcher and poller are stopped first, so at most one watcher exists and the
        /// previous run's events stop arriving.
        /// </summary>
        private void StartRunIdWatcher()
        {
            StopRunIdWatcher();
            _eventPoller?.Stop();
            if (_chatForm == null) return;

            // Checks every half second whether the executor has published a run id; the first tick
            // that sees one starts the poller and stops the watcher.
            _runIdWatcher = new UITimer { Interval = 0.5 };
            _runIdWatcher.Elapsed += (s, e) =>
            {
                try
                {
                    // Disposal can happen between ticks; the watcher then removes itself instead
                    // of touching the disposed form.
                    if (_isDisposed)
                    {
                        StopRunIdWatcher();
                        return;
                    }
                    // Give up if the command already finished (e.g. execution failed
                    // before a run id ever arrived).
                    if (!_session.IsProcessing)
                    {
                        StopRunIdWatcher();
                        return;
                    }

                    string id = _commandExecutor.RunId;
                    // No id yet: keep waiting for the next tick.
                    if (string.IsNullOrEmpty(id)) return;

                    StartEventPoller(id);
                    // Stopping from inside its own Elapsed handler is allowed; StopRunIdWatcher
                    // disposes the timer and nulls the field.
                    StopRunIdWatcher();
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogError("ChatWindowManager", $"RunId watcher tick failed: {ex.Message}");
                    // Any failure ends the watcher, leaving the finally block of
                    // OnCommandRequested to fetch the run's events once the command ends.
                    StopRunIdWatcher();
                }
            };
            _runIdWatcher.Start();
        }

        private void StartEventPoller(string id)
        {
            // The poller is created once per form, bound to the form that exists at that moment,
            // and reused for later runs. Only its mode flags and run id change per
            // command.
            if (_eventPoller == null)
                _eventPoller = new CommandEventPoller(new BackendApiClient(), _chatForm);
            // Mode flags are set from the executor's current command on every start; the
            // comparison ignores case, so Build and build both turn build mode on.
            _eventPoller.IsBuildMode = string.Equals(_commandExecutor.CurrentCommand, "build", StringComparison.OrdinalIgnoreCase);
            // An ask command sets ToolEventsOnly; any other command turns both flags off unless it
            // is build.
            _eventPoller.ToolEventsOnly = string.Equals(_commandExecutor.CurrentCommand, "ask", StringComparison.OrdinalIgnoreCase);
            _eventPoller.Start(id);
        }

        /// <summary>
        /// Safe to call when no watcher exists and from inside the watcher's own tick; nulling the
        /// field afterwards lets StartRunIdWatcher create a fresh one.
        /// </summary>
        private void StopRunIdWatcher()
        {
            try
            {
                _runIdWatcher?.Stop();
                _runIdWatcher?.Dispose();
            }
            catch { }
            _runIdWatcher = null;
        }

        /// <summary>
        /// async void because it is an event handler; every exception is caught and logged so a
        /// rating failure never reaches the UI thread.
        /// </summary>
        private async void OnResponseRated(string runId, bool isPositive)
        {
            // Ratings need a run id; a message without one is ignored.
            if (string.IsNullOrEmpty(runId)) return;

            try
            {
                using (var client = new BackendApiClient())
                {
                    var accepted = await client.RateResponseAsync(runId, isPositive);
                    // The backend can answer without recording the rating; that is logged as a
                    // warning and the user is not told.
                    if (!accepted)
                    {
                        DevelopmentLogger.LogWarning("ChatWindowManager", $"Response rating for run {runId} was not recorded by the backend.");
                    }
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Failed to send response rating for run {runId}: {ex.Message}");
            }
        }

        private async void OnStepRevertRequested(object sender, StepRevertEventArgs e)
        {
            // Reverts are keyed by run id; a request without one has nothing to look up.
            if (e == null || string.IsNullOrEmpty(e.RunId)) return;

            // Refused while a command is running, because restoring the document would conflict
            // with a build that is still changing it.
            if (_canvas?.Document == null || _session.IsProcessing)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager",
                    $"Step revert blocked: document={_canvas?.Document != null}, isProcessing={_session.IsProcessing}");
                return;
            }

            // The anchor links a build run to the user message that started it and to its
            // conversation; without it neither snapshots nor backend history can be found, so the
            // user is told the build cannot be reverted.
            if (!_session.BuildRunAnchors.TryGetValue(e.RunId, out BuildRunAnchor anchor) || anchor == null)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Step revert skipped: no anchor for run={e.RunId}");
                _chatForm?.AddMessage(new ChatMessage(MessageRole.System,
                    "This build can no longer be reverted — its revert points are unavailable."));
                return;
            }

            try
            {
                // Index 0 or lower restores the pre-build snapshot; index 2 restores the snapshot
                // for step 2 and keeps steps 0 and 1 in the backend history.
                if (e.Index <= 0)
                {
                    // Reverting to step 0 (or lower) restores the whole run.
                    await RevertWholeBuildAsync(e.RunId, anchor);
                }
                else
                {
                    await RevertToStepAsync(e.RunId, e.Index, anchor);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ChatWindowManager", $"Failed step revert: {ex.Message}");
                // Errors are both logged and shown inline as an Error message, so a failed restore
                // is visible in the chat.
                _chatForm?.AddMessage(new ChatMessage(MessageRole.Error, $"Failed to revert: {ex.Message}"));
            }
        }

        /// <summary>
        /// Restore the document to its pre-build snapshot (used when reverting to step 0).
        /// </summary>
        private async Task RevertWholeBuildAsync(string runId, BuildRunAnchor anchor)
        {
            // The snapshot's metadata is read before RemoveRun below discards it, because its
            // ConversationId is needed afterwards to rewind the conversation.
            DefinitionSnapshot snap = _session.SnapshotStore.GetSnapshot(anchor.UserMessageId);
            byte[] bytes = _session.SnapshotStore.LoadSnapshotBytes(anchor.UserMessageId);
            // A missing snapshot file stops the revert before anything changes, and the user is
            // pointed to Undo instead.
            if (bytes == null)
            {
                _chatForm?.AddMessage(new ChatMessage(MessageRole.System,
                    "This build's original snapshot is no longer available. You can use Grasshopper's Undo (Ctrl+Z) to revert recent changes."));
                return;
            }

            // If the restore fails, chat history, snapshots and anchors are left as they were, so
            // the user can try again.
            if (!DefinitionSnapshotStore.RestoreDocument(bytes, _canvas.Document))
            {
                _chatForm?.AddMessage(new ChatMessage(MessageRole.Error, "Failed to restore the definition from snapshot."));
                return;
            }
            // The canvas is redrawn to show the restored document before the chat is trimmed.
            _canvas.Refresh();

            // Drop everything from the user message anchor forward and prefill
            // the composer so the user can rephrase their request.
            int msgIdx = _session.Messages.FindIndex(m => m.Id == anchor.UserMessageId);
            // The original request text is read before truncation removes its message, so it can
            // be put back in the composer.
            string originalText = msgIdx >= 0 ? _session.Messages[msgIdx].Content : null;
            if (msgIdx >= 0)
            {
                // When the anchor message is not found, the session list is left as it is, but the
                // chat view is still trimmed from that message's element id below.
                _session.TruncateAfter(msgIdx);
            }
            _chatForm?.TruncateChatFrom($"msg-{anchor.UserMessageId}");
            if (!string.IsNullOrEmpty(originalText))
            {
                _chatForm?.SetComposerText(originalText);
            }

            // After a whole-build revert the run's snapshots and its anchor are dropped, so the
            // same build cannot be reverted twice.
            _session.SnapshotStore.RemoveRun(runId, anchor.UserMessageId);
            _session.BuildRunAnchors.Remove(runId);
            // The conversation goes back to the one recorded with the snapshot (null if no
            // metadata was found), and the executor is updated so the next command continues from
            // there.
            _session.ConversationId = snap?.ConversationId;
            _commandExecutor.ConversationId = _session.ConversationId;

            // keepStepCount 0 asks the backend to keep none of this run's steps.
            await TruncateBackendAsync(anchor, keepStepCount: 0);
        }

        /// <summary>
        /// Restore the document to its state after the given step index within runId.
        /// </summary>
        private async Task RevertToStepAsync(string runId, int index, BuildRunAnchor anchor)
        {
            // Step snapshots are stored per run and index; the one for index n restores the
            // document as it was before step n ran.
            byte[] bytes = _session.SnapshotStore.LoadStepSnapshotBytes(runId, index);
            if (bytes == null)
            {
                _chatForm?.AddMessage(new ChatMessage(MessageRole.System,
                    "This step's snapshot is no longer available. You can use Grasshopper's Undo (Ctrl+Z) to revert recent changes."));
                return;
            }

            if (!DefinitionSnapshotStore.RestoreDocument(bytes, _canvas.Document))
            {
                _chatForm?.AddMessage(new ChatMessage(MessageRole.Error, "Failed to restore the definition from snapshot."));
                return;
            }
            _canvas.Refresh();

            int msgIdx = _session.Messages.FindIndex(m => m.Id == anchor.UserMessageId);
            if (msgIdx >= 0)
            {
                // Truncates one index later than the whole-build revert, so the user message that
                // started the build is kept and only what followed it goes.
                _session.TruncateAfter(msgIdx + 1);
            }
            // The form drops step n and later from the build card, then removes every chat element
            // after that card.
            _chatForm?.RemoveBuildStepsFrom(runId, index);
            _chatForm?.TruncateChatAfter($"build-card-{runId}");

            // Snapshots for this step and later go; earlier step snapshots stay, so the user can
            // still revert further back.
            _session.SnapshotStore.RemoveSnapshotsForRunFrom(runId, index);

            // Passing index as keepStepCount keeps steps 0 to index-1; for index 2 the backend
            // keeps two steps.
            await TruncateBackendAsync(anchor, keepStepCount: index);

            // Indices start at 0 while the message counts from 1, so reverting to index 2 reports
            // "before step 3".
            _chatForm?.AddMessage(new ChatMessage(MessageRole.System,
                $"Reverted the canvas to before step {index + 1}."));
        }

        /// <summary>
        /// Ask the backend to trim persisted tool_calls + revert side effects so
        /// a reload reflects the post-revert state.
        /// </summary>
        private async Task TruncateBackendAsync(BuildRunAnchor anchor, int keepStepCount)
        {
            // Without a conversation id or user message id the backend cannot find the history, so
            // the revert stays local only.
            if (string.IsNullOrEmpty(anchor?.ConversationId) || string.IsNullOrEmpty(anchor?.UserMessageId)) return;

            try
            {
                using (var client = new BackendApiClient())
                {
                    var ok = await client.TruncateConversationAsync(
                        anchor.ConversationId,
                        anchor.UserMessageId,
                        keepStepCount);
                    // A refused truncate is told to the user as a system message, because the
                    // canvas has already been reverted and only the saved history is behind.
                    if (!ok)
                    {
                        DevelopmentLogger.LogWarning("ChatWindowManager",
                            "Backend truncate did not succeed; saved history may still show reverted steps.");
                        _chatForm?.AddMessage(new ChatMessage(MessageRole.System,
                            "The canvas was reverted, but the saved chat history couldn't be updated right now."));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged; unlike a refused truncate, it does not add a
                // message to the chat.
                DevelopmentLogger.LogError("ChatWindowManager", $"Backend truncate failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete an attached context file the user explicitly removed from the
        /// chat composer. Returns <c>true</c> only when the backend confirmed
        /// the deletion.
        /// </summary>
        /// <param name="fileId">Id of the TemporaryFile to delete.</param>
        /// <returns>True if the backend confirmed deletion, false otherwise.</returns>
        public async Task<bool> DeleteContextFileAsync(string fileId)
        {
            // An empty id is refused before any request is made and reported as not deleted.
            if (string.IsNullOrEmpty(fileId))
            {
                DevelopmentLogger.LogWarning("ChatWindowManager",
                    "Ignoring context-file delete request with empty fileId");
                return false;
            }

            bool ok;
            try
            {
                using (var client = new BackendApiClient())
                {
                    ok = await client.DeleteFileAsync(fileId);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ChatWindowManager", $"DeleteFileAsync threw: {ex.Message}");
                // An exception counts as a failed deletion, so callers see the same false result
                // for a refusal and for a network failure.
                ok = false;
            }

            if (!ok)
            {
                // Surface an inline warning so the user knows the server copy
                // wasn't removed.
                var msg = new ChatMessage(MessageRole.Error,
                    "Could not remove the file. It may already be deleted or you may be offline.");
                // The error goes into the session and the view is rebuilt from it, so the warning
                // stays in the chat history.
                _session?.AddMessage(msg);
                _chatForm?.RebuildMessageView();
                return false;
            }

            // Mark the bubble attachment deleted, and drop the file from the
            // session ledger / per-message lists so the next build doesn't
            // re-send the now-deleted file id.
            _chatForm?.MarkAttachmentDeleted(fileId);
            if (_session?.SessionFiles != null)
            {
                // Every ledger entry with this id is removed, duplicates included.
                _session.SessionFiles.RemoveAll(f => f.FileId == fileId);
            }
            if (_session?.Messages != null)
            {
                foreach (var m in _session.Messages)
                {
                    // Messages without attachments are skipped; every matching attachment on every
                    // message is marked out of context but stays in place, so the bubble still
                    // shows it.
                    if (m.Attachments == null) continue;
                    foreach (var a in m.Attachments.Where(a => a.FileId == fileId))
                        a.IsInContext = false;
                }
            }
            _chatForm?.RefreshContextFileChips();
            return true;
        }

        /// <summary>
        /// Builds the borderless, transparent widget window around a drawable that paints the icon
        /// and handles its own mouse input.
        /// </summary>
        private void CreateWidgetForm()
        {
            // Load the Ant icon from embedded resources
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The icon comes from an embedded resource; if it is missing or cannot be read,
                // _antIconBitmap stays null and OnWidgetPaint draws a vector fallback.
                var stream = assembly.GetManifestResourceStream("Ant.Resources.AntIconSquare.png");
                if (stream != null)
                {
                    _antIconBitmap = new Bitmap(stream);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Failed to load Ant icon: {ex.Message}");
            }

            _widgetDrawable = new Drawable
            {
                Size = new Size(WIDGET_SIZE, WIDGET_SIZE),
                BackgroundColor = Colors.Transparent,
                ToolTip = "Ant: AI Copilot. Press Shift twice for shortcut."
            };

            _widgetDrawable.Paint += OnWidgetPaint;
            _widgetDrawable.MouseDown += OnWidgetMouseDown;
            _widgetDrawable.MouseMove += OnWidgetMouseMove;
            _widgetDrawable.MouseUp += OnWidgetMouseUp;
            _widgetDrawable.MouseEnter += OnWidgetMouseEnter;
            _widgetDrawable.MouseLeave += OnWidgetMouseLeave;

            // Borderless, not resizable and kept off the taskbar, so the widget looks like a
            // floating button over the canvas.
            _widgetForm = new Form
            {
                Content = _widgetDrawable,
                Minimizable = false,
                Maximizable = false,
                ShowInTaskbar = false,
                Resizable = false,
                WindowStyle = WindowStyle.None,
                Size = new Size(WIDGET_SIZE, WIDGET_SIZE),
                BackgroundColor = Colors.Transparent
            };

            // Closing is cancelled and turned into hiding while the manager is alive, so a system
            // close cannot destroy the widget; Dispose sets _isDisposed first, so its own Close
            // goes through.
            _widgetForm.Closing += (s, e) =>
            {
                if (!_isDisposed)
                {
                    e.Cancel = true;
                    _widgetForm.Visible = false;
                }
            };
        }

        /// <summary>
        /// Paint the widget icon using the Ant icon image
        /// </summary>
        private void OnWidgetPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;
            g.ImageInterpolation = ImageInterpolation.High;

            // With a bitmap, the image is clipped to a rounded square of radius 8, and a hover
            // border is drawn on the same path.
            if (_antIconBitmap != null)
            {
                using (var clipPath = GraphicsPath.GetRoundRect(
                    new RectangleF(0, 0, WIDGET_SIZE, WIDGET_SIZE), 8))
                {
                    // The clip is set while the path is alive; it stays in force on the graphics
                    // after the path is disposed until ResetClip.
                    g.SetClip(clipPath);
                }
                g.DrawImage(_antIconBitmap, 0, 0, WIDGET_SIZE, WIDGET_SIZE);
                g.ResetClip();

                // Hover only adds a translucent white 2-pixel outline; MouseEnter and MouseLeave
                // invalidate the drawable to repaint it.
                if (_isWidgetHovered)
                {
                    using (var borderPath = GraphicsPath.GetRoundRect(
                        new RectangleF(0, 0, WIDGET_SIZE, WIDGET_SIZE), 8))
                    using (var borderPen = new Pen(Color.FromArgb(255, 255, 255, 160), 2))
                    {
                        g.DrawPath(borderPen, borderPath);
                    }
                }
            }
            else
            {
                // Fallback with no bitmap: a filled rounded square with three stacked ellipses
                // drawn around the center point.
                using (var bgPath = GraphicsPath.GetRoundRect(
                    new RectangleF(0, 0, WIDGET_SIZE, WIDGET_SIZE), 8))
                {
                    g.FillPath(Color.FromArgb(0, 154, 120, 255), bgPath);
                }
                var antColor = Color.FromArgb(50, 50, 50, 255);
                float centerX = WIDGET_SIZE / 2f;
                float centerY = WIDGET_SIZE / 2f;
                g.FillEllipse(antColor, centerX - 5, centerY - 8, 10, 8); // head
                g.FillEllipse(antColor, centerX - 4, centerY, 8, 6);      // thorax
                g.FillEllipse(antColor, centerX - 3, centerY + 5, 6, 5);  // abdomen
            }
        }

        private void OnWidgetMouseDown(object sender, MouseEventArgs e)
        {
            // Only the primary button starts a drag or click; other buttons are ignored.
            if (e.Buttons == MouseButtons.Primary)
            {
                _isWidgetDragging = true;
                _widgetDragMoved = false;
                // The press point is stored in screen coordinates (window origin plus the point
                // inside the drawable), because the drawable moves with the window and its local
                // coordinates would shift during the drag.
                _widgetDragStartScreenPoint = new Point(
                    _widgetForm.Location.X + (int)e.Location.X,
                    _widgetForm.Location.Y + (int)e.Location.Y);
            }
        }

        private void OnWidgetMouseMove(object sender, MouseEventArgs e)
        {
            if (_isWidgetDragging && e.Buttons == MouseButtons.Primary)
            {
                // The current pointer position is rebuilt in screen coordinates the same way, so
                // the delta is measured against the stored screen point.
                int currentScreenX = _widgetForm.Location.X + (int)e.Location.X;
                int currentScreenY = _widgetForm.Location.Y + (int)e.Location.Y;
                int deltaX = currentScreenX - _widgetDragStartScreenPoint.X;
                int deltaY = currentScreenY - _widgetDragStartScreenPoint.Y;

                // Don't mark as moved unless the drag is a meaningful distance,
                // so a click with a slight jitter still opens the chat.
                if (!_widgetDragMoved && Math.Abs(deltaX) < 4 && Math.Abs(deltaY) < 4)
                {
                    // Before the drag counts as real, a move of 3 pixels is ignored, while 4
                    // pixels on either axis starts moving the window; after that every delta is
                    // applied.
                    return;
                }

                _widgetDragMoved = true;
                // Moving the window by the delta and then resetting the anchor to the current
                // point keeps the widget under the pointer without building up error.
                _widgetForm.Location = new Eto.Drawing.Point(
                    _widgetForm.Location.X + deltaX,
                    _widgetForm.Location.Y + deltaY);
                _widgetDragStartScreenPoint = new Point(currentScreenX, currentScreenY);
            }
        }

        private void OnWidgetMouseUp(object sender, MouseEventArgs e)
        {
            // A release without a matching primary press, or after MouseLeave cancelled the drag,
            // does nothing.
            if (!_isWidgetDragging) return;

            _isWidgetDragging = false;

            if (_widgetDragMoved)
            {
                // A drag is saved as fractions of the canvas size and never opens the chat.
                SaveWidgetPositionFraction();
                return;
            }

            if (!_isActive)
            {
                // A click on an empty editor first creates a document, so the chat has a canvas
                // document to work on.
                EnsureDocumentExists();
                ShowChat();
            }
        }

        private void OnWidgetMouseEnter(object sender, MouseEventArgs e)
        {
            _isWidgetHovered = true;
            _widgetDrawable?.Invalidate();
            _widgetForm.Cursor = Cursors.Pointer;
        }

        private void OnWidgetMouseLeave(object sender, MouseEventArgs e)
        {
            _isWidgetHovered = false;
            // Leaving the drawable cancels any drag in progress, so a release outside it neither
            // saves a position nor opens the chat.
            _isWidgetDragging = false;
            _widgetDrawable?.Invalidate();
            _widgetForm.Cursor = Cursors.Default;
        }

        private void ShowWidget()
        {
            // After disposal the widget is never re-shown, even by deferred calls queued earlier.
            if (_widgetForm == null || _isDisposed) return;

            // The widget is repositioned on every show, so it follows canvas moves and resizes
            // that happened while it was hidden.
            PositionWidget();

            if (!_widgetForm.Visible)
            {
                _widgetForm.Show();
                // Ownership is applied only when the widget actually changes from hidden to shown.
                ApplyNativeOwnership(_widgetForm);
            }

            // Restarts the selection/window-state timer, which must keep running while only the
            // widget is visible.
            _selectionTimer?.Start();
        }

        private void HideWidget()
        {
            if (_widgetForm == null) return;

            if (_widgetForm.Visible)
            {
                _widgetForm.Visible = false;
            }
        }

        /// <summary>
        /// Position the widget on the right-center of the Grasshopper canvas
        /// </summary>
        private void PositionWidget()
        {
            // Canvas pixels are turned into logical units by dividing by the DPI scale; at 1.5 a
            // 1200x900 canvas at screen (300,150) becomes 800x600 at (200,100).
            if (_widgetForm == null || _canvas == null || _isDisposed) return;

            try
            {
                var canvasScreenLocation = _canvas.PointToScreen(System.Drawing.Point.Empty);
                var clientSize = _canvas.ClientSize;

                float dpiScaling = GetDpiScaling();
                int logicalWidth = (int)(clientSize.Width / dpiScaling);
                int logicalHeight = (int)(clientSize.Height / dpiScaling);
                int logicalCanvasX = (int)(canvasScreenLocation.X / dpiScaling);
                int logicalCanvasY = (int)(canvasScreenLocation.Y / dpiScaling);

                int widgetX, widgetY;

                // The saved position is used only when both fractions exist; fractions 0.5 and 0.5
                // on that canvas give (600,400).
                if (_savedWidgetFractionX.HasValue && _savedWidgetFractionY.HasValue)
                {
                    widgetX = logicalCanvasX + (int)(_savedWidgetFractionX.Value * logicalWidth);
                    widgetY = logicalCanvasY + (int)(_savedWidgetFractionY.Value * logicalHeight);
                }
                else
                {
                    // Default right-center: with the example canvas, X = 200+800-48-16 = 936 and Y
                    // = 100+(600-48)/2 = 376.
                    widgetX = logicalCanvasX + logicalWidth - WIDGET_SIZE - WIDGET_MARGIN;
                    widgetY = logicalCanvasY + (logicalHeight - WIDGET_SIZE) / 2;
                }

                // Clamped so the whole widget stays inside the canvas: X stays in [200, 952] for
                // the example. When the canvas is narrower than the widget, Max wins and the
                // widget is pinned to the canvas's left edge.
                widgetX = Math.Max(logicalCanvasX, Math.Min(widgetX, logicalCanvasX + logicalWidth - WIDGET_SIZE));
                widgetY = Math.Max(logicalCanvasY, Math.Min(widgetY, logicalCanvasY + logicalHeight - WIDGET_SIZE));

                _widgetForm.Location = new Point(widgetX, widgetY);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Could not position widget: {ex.Message}");
            }
        }

        private float GetDpiScaling()
        {
            // Off Windows no scaling is applied, so canvas pixels are treated as logical units.
            if (!IsWindows) return 1.0f;

            try
            {
                // DeviceDpi is read through reflection; 96 DPI is the 1.0 baseline, so 144 gives
                // 1.5 and 120 gives 1.25.
                var deviceDpiProperty = _canvas.GetType().GetProperty("DeviceDpi");
                if (deviceDpiProperty != null)
                {
                    int deviceDpi = (int)deviceDpiProperty.GetValue(_canvas);
                    return deviceDpi / 96.0f;
                }
            }
            catch { }
            // A missing property or any reflection failure falls back to a scale of 1.
            return 1.0f;
        }

        /// <summary>
        /// Converts the widget's current location back into canvas-relative fractions, the inverse
        /// of PositionWidget, so the position holds up under canvas resizes.
        /// </summary>
        private void SaveWidgetPositionFraction()
        {
            try
            {
                var canvasScreenLocation = _canvas.PointToScreen(System.Drawing.Point.Empty);
                var clientSize = _canvas.ClientSize;
                float dpiScaling = GetDpiScaling();
                int logicalWidth = (int)(clientSize.Width / dpiScaling);
                int logicalHeight = (int)(clientSize.Height / dpiScaling);
                int logicalCanvasX = (int)(canvasScreenLocation.X / dpiScaling);
                int logicalCanvasY = (int)(canvasScreenLocation.Y / dpiScaling);

                var widgetLoc = _widgetForm.Location;
                // With the canvas at logical (200,100) sized 800x600, a widget at (600,400) is
                // saved as 0.5 and 0.5.
                _savedWidgetFractionX = (float)(widgetLoc.X - logicalCanvasX) / logicalWidth;
                _savedWidgetFractionY = (float)(widgetLoc.Y - logicalCanvasY) / logicalHeight;

                SaveWidgetPositionToFile();
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Could not save widget position: {ex.Message}");
            }
        }

        private void SaveWidgetPositionToFile()
        {
            try
            {
                // Written to the shared state store under the widgetPosition section; a write
                // failure only logs, and the in-memory fractions still apply for this session.
                Configuration.AntStateStore.SetSection(
                    "widgetPosition",
                    new WidgetPositionData { FractionX = _savedWidgetFractionX, FractionY = _savedWidgetFractionY });
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Could not write widget position: {ex.Message}");
            }
        }

        private void LoadWidgetPositionFromFile()
        {
            try
            {
                var data = Configuration.AntStateStore.GetSection<WidgetPositionData>(
                    "widgetPosition");
                // Both fractions must be present; a section with only one falls back to the
                // default placement.
                if (data?.FractionX != null && data.FractionY != null)
                {
                    _savedWidgetFractionX = data.FractionX;
                    _savedWidgetFractionY = data.FractionY;
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Could not read widget position: {ex.Message}");
            }
        }

        /// <summary>
        /// Serialization shape of the widgetPosition section; nullable fields tell a missing value
        /// apart from 0.
        /// </summary>
        private sealed class WidgetPositionData
        {
            public float? FractionX { get; set; }
            public float? FractionY { get; set; }
        }

        /// <summary>
        /// Position the chat form at the center of the canvas
        /// </summary>
        private void PositionFormAtCanvasCenter()
        {
            if (_chatForm == null) return;

            try
            {
                // On Windows the computation goes through physical pixels and DPI scaling;
                // elsewhere canvas and form sizes are used directly.
                if (IsWindows)
                {
                    PositionFormAtCanvasCenterWindows();
                }
                else
                {
                    var canvasScreenLocation = _canvas.PointToScreen(System.Drawing.Point.Empty);
                    var canvasClientSize = _canvas.ClientSize;
                    int formWidth = _chatForm.Size.Width;
                    int formHeight = _chatForm.Size.Height;
                    // Centers by splitting the spare space on each side, so a form wider than the
                    // canvas gets a negative offset and overhangs the canvas's left edge.
                    int x = canvasScreenLocation.X + (canvasClientSize.Width - formWidth) / 2;
                    int y = canvasScreenLocation.Y + (canvasClientSize.Height - formHeight) / 2;
                    _chatForm.Location = new Point(x, y);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Could not center form: {ex.Message}");
            }
        }

        /// <summary>
        /// The form size is logical while the canvas rectangle and screen origin are physical, so
        /// the form size is scaled up, centered, then the screen point is scaled back down.
        /// </summary>
        private void PositionFormAtCanvasCenterWindows()
        {
            var canvasClientRect = _canvas.ClientRectangle;
            var canvasScreenLocation = _canvas.PointToScreen(System.Drawing.Point.Empty);
            float dpiScaling = GetDpiScaling();

            int width = _chatForm.Size.Width;
            int height = _chatForm.Size.Height;

            // At scale 1.5 a 400x500 form takes 600x750 physical pixels.
            int physicalWidth = (int)(width * dpiScaling);
            int physicalHeight = (int)(height * dpiScaling);

            // On a 1200x900 canvas this gives an offset of (300,75).
            int x = (canvasClientRect.Width - physicalWidth) / 2;
            int y = (canvasClientRect.Height - physicalHeight) / 2;

            int physicalScreenX = canvasScreenLocation.X + x;
            int physicalScreenY = canvasScreenLocation.Y + y;

            // With the canvas origin at physical (300,150), the physical point (600,225) becomes
            // logical (400,150).
            int logicalX = (int)(physicalScreenX / dpiScaling);
            int logicalY = (int)(physicalScreenY / dpiScaling);

            _chatForm.Location = new Point(logicalX, logicalY);
        }

        /// <summary>
        /// Read the current form position and convert to approximate document location
        /// using Grasshopper's coordinate conversion: Form -> Screen -> Canvas -> Document
        /// </summary>
        private System.Drawing.PointF? GetDocumentLocationFromFormPosition()
        {
            if (_chatForm == null) return null;

            try
            {
                var formLocation = _chatForm.Location;
                var canvasScreenLocation = _canvas.PointToScreen(System.Drawing.Point.Empty);

                // Form at (500,300) over a canvas origin at (200,100) gives canvas pixel (300,200)
                // before unprojecting.
                int canvasRelativeX = formLocation.X - canvasScreenLocation.X;
                int canvasRelativeY = formLocation.Y - canvasScreenLocation.Y;

                var canvasRelativePoint = new System.Drawing.PointF(canvasRelativeX, canvasRelativeY);
                // UnprojectPoint applies the viewport's inverse pan and zoom, turning the canvas
                // pixel into document coordinates.
                var unprojectedPoint = _canvas.Viewport.UnprojectPoint(canvasRelativePoint);

                return unprojectedPoint;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Could not convert position: {ex.Message}");
                // Any failure returns null, and the command then runs without a target location.
                return null;
            }
        }

        /// <summary>
        /// Apply native window ownership for proper Z-order behavior
        /// </summary>
        private void ApplyNativeOwnership(Form form)
        {
            // Use the Grasshopper form handle as the owner.
            if (_grasshopperForm == null || form == null) return;

            try
            {
                var childHandle = form.NativeHandle;
                var ownerHandle = _grasshopperForm.Handle;

                // Setting the editor window as owner keeps the child window above the editor
                // without making it topmost over other applications.
                if (!NativeWindowHelper.SetOwnerWindow(childHandle, ownerHandle))
                {
                    // Ownership rejected — fall back to Topmost.
                    form.Topmost = true;
                    DevelopmentLogger.LogWarning("ChatWindowManager", "Native ownership failed, falling back to Topmost");
                }
            }
            catch (Exception ex)
            {
                form.Topmost = true;
                DevelopmentLogger.LogWarning("ChatWindowManager", $"ApplyNativeOwnership error, falling back to Topmost: {ex.Message}");
            }
        }

        /// <summary>
        /// Hook into Grasshopper's document, canvas and form events.
        /// </summary>
        private void HookGrasshopperEvents()
        {
            // The document server event is global, so Dispose must unhook it to stop a disposed
            // manager from reacting to later document removals.
            Instances.DocumentServer.DocumentRemoved += OnDocumentRemoved;
            _canvas.Disposed += OnCanvasDisposed;
            _canvas.Resize += OnCanvasResize;

            // Hook to Grasshopper form to track activation and reposition ourselves
            // when GH's own window moves (since we're not a child form).
            try
            {
                // The editor window is also the native owner used by ApplyNativeOwnership; if this
                // fails, ownership is skipped and only the canvas events stay hooked.
                _grasshopperForm = Instances.DocumentEditor;
                if (_grasshopperForm != null)
                {
                    _grasshopperForm.Activated += OnGrasshopperFormActivated;
                    _grasshopperForm.Deactivate += OnGrasshopperFormDeactivated;
                    // Capture move/resize events for GH window so we can reposition ourselves.
                    _grasshopperForm.Move += OnGrasshopperFormMove;
                    _grasshopperForm.Resize += OnGrasshopperFormResize;
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Could not hook GH form events: {ex.Message}");
            }
        }

        /// <summary>
        /// Document was closed. Close the chat if no documents remain,
        /// otherwise reset the session and tear down the chat form.
        /// </summary>
        private void OnDocumentRemoved(GH_DocumentServer sender, GH_Document doc)
        {
            // With no documents left the chat and widget are closed at once; otherwise the reset
            // is deferred to the UI loop.
            if (sender.DocumentCount == 0)
            {
                ForceClose();
            }
            else
            {
                Application.Instance?.AsyncInvoke(() =>
                {
                    // The session is cleared and the form disposed, so the conversation does not
                    // carry over into the remaining document.
                    _session.Clear();
                    if (_chatForm != null)
                    {
                        if (_isActive)
                        {
                            // Hiding first stops the health poller and shows the widget before the
                            // form goes away.
                            HideChat();
                        }
                        _chatForm.CommandRequested -= OnCommandRequested;
                        _chatForm.StepRevertRequested -= OnStepRevertRequested;
                        _chatForm.ResponseRated -= OnResponseRated;
                        _chatForm.Dispose();
                        // Nulling the form makes the next ShowChat build a new one bound to the
                        // cleared session.
                        _chatForm = null;
                        // The event poller renders to the form it was made with, so it goes with that form.
                        _eventPoller?.Dispose();
                        _eventPoller = null;
                    }
                });
            }
        }

        /// <summary>
        /// Canvas was disposed (tab closed). Force-close the chat.
        /// </summary>
        private void OnCanvasDisposed(object sender, EventArgs e)
        {
            // Disposal of the canvas closes the chat but does not dispose the manager; Dispose
            // stays the caller's job.
            ForceClose();
        }


        /// <summary>
        /// Canvas was resized. Reposition the widget if open.
        /// </summary>
        private void OnCanvasResize(object sender, EventArgs e)
        {
            // Only the visible widget follows canvas resizes; while the chat is open it is hidden
            // and is repositioned on its next ShowWidget.
            if (!_isActive && _widgetForm != null && _widgetForm.Visible)
            {
                Application.Instance?.AsyncInvoke(() =>
                {
                    PositionWidget();
                });
            }
        }

        /// <summary>
        /// GH move: hide the chat if it is open, then reposition the widget
        /// so it follows the GH form.
        /// </summary>
        private void OnGrasshopperFormMove(object sender, EventArgs e)
        {
            // Deferred to the UI loop so the move finishes before the widget reads the canvas's
            // new screen position.
            Application.Instance?.AsyncInvoke(() =>
            {
                if (_isActive)
                {
                    HideChat();
                }
                if (_widgetForm != null && _widgetForm.Visible)
                {
                    PositionWidget();
                }
            });
        }

        private void OnGrasshopperFormResize(object sender, EventArgs e)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                // The chat-open state is recorded here because the HideChat call below clears
                // _isActive before the timer's window-state check runs; without this, restoring
                // from minimize would only show the widget.
                if (_grasshopperForm != null && _grasshopperForm.WindowState == System.Windows.Forms.FormWindowState.Minimized && _isActive)
                {
                    _wasActiveBeforeMinimize = true;
                }

                if (_isActive)
                {
                    // Same rationale as OnGrasshopperFormMove: don't try to track GH across
                    // resizes while the chat is open. Hide the chat and restore the widget.
                    HideChat();
                }
                if (_widgetForm != null && _widgetForm.Visible)
                {
                    PositionWidget();
                }
            });
        }

        /// <summary>
        /// Re-shows the widget whenever the editor regains focus while the chat is closed, covering
        /// cases where it was hidden without a later restore transition.
        /// </summary>
        private void OnGrasshopperFormActivated(object sender, EventArgs e)
        {
            if (_isDisposed) return;

            // When GH regains focus (e.g., user Alt+Tabs back), ensure our widget is visible
            // if the chat window isn't active.
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    if (!_isActive)
                    {
                        ShowWidget();
                    }
                }
                catch { }
            });
        }

        private void OnGrasshopperFormDeactivated(object sender, EventArgs e)
        {
            // Do NOT auto-minimize or close our windows here.
        }

        /// <summary>
        /// Called on every selection-timer tick; it acts only on transitions, using
        /// _wasGHMinimizedOrHidden to remember the previous state.
        /// </summary>
        private void CheckGrasshopperWindowState()
        {
            if (_grasshopperForm == null || _isDisposed) return;

            bool isHidden = !_grasshopperForm.Visible;
            bool isMinimized = _grasshopperForm.WindowState == System.Windows.Forms.FormWindowState.Minimized;

            if (isHidden || isMinimized)
            {
                // Only the first tick of a minimize records whether the chat was open; later ticks
                // see the chat already hidden and must not overwrite that.
                if (!_wasGHMinimizedOrHidden && _isActive)
                {
                    _wasActiveBeforeMinimize = true;
                }
                _wasGHMinimizedOrHidden = true;

                if (_isActive)
                {
                    HideChat();
                }
                // Both windows are hidden while the editor is minimized or hidden, so they do not
                // float over other applications.
                HideWidget();
            }
            else
            {
                // On the first tick after the editor comes back, the flags are reset and the chat
                // is reopened if it was open before; otherwise just the widget is shown.
                if (_wasGHMinimizedOrHidden)
                {
                    _wasGHMinimizedOrHidden = false;
                    // Both flags are cleared before the deferred show runs, so a later tick cannot
                    // restore twice.
                    bool restoreChat = _wasActiveBeforeMinimize;
                    _wasActiveBeforeMinimize = false;

                    if (restoreChat)
                    {
                        Application.Instance?.AsyncInvoke(() =>
                        {
                            ShowChat();
                        });
                    }
                    else if (!_isActive)
                    {
                        Application.Instance?.AsyncInvoke(() =>
                        {
                            ShowWidget();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Create a new GH document if none exists (empty canvas scenario)
        /// </summary>
        private void EnsureDocumentExists()
        {
            try
            {
                var gdoc = Instances.DocumentEditor;
                if (gdoc == null) return;

                // A new document is created only when there is no active canvas or it has no
                // document; an existing document is never replaced.
                if (Instances.ActiveCanvas == null || Instances.ActiveCanvas.Document == null)
                {
                    gdoc.ScriptAccess_NewDocument();
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ChatWindowManager", ex, "Failed to create new document");
            }
        }

        /// <summary>
        /// Force close the chat window immediately
        /// </summary>
        public void ForceClose()
        {
            // Unlike Dispose, this leaves the manager usable: timers, pollers and event hooks stay
            // in place, and the form is closed rather than hidden.
            if (_isDisposed) return;

            try
            {
                // _isActive is cleared directly instead of through HideChat, so the widget is not
                // re-shown and the canvas does not take focus.
                _isActive = false;
                HideWidget();

                if (_chatForm != null)
                {
                    // The close is deferred to the UI loop, so it can be triggered from inside
                    // document or canvas teardown without closing the form in the middle of that
                    // event.
                    Application.Instance?.AsyncInvoke(() =>
                    {
                        try
                        {
                            _chatForm?.Close();
                        }
                        catch { }
                    });
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowManager", $"Error during ForceClose: {ex.Message}");
            }
        }

        private void OnSelectionTimerElapsed(object sender, EventArgs e)
        {
            // Always check GH window state regardless of chat open/closed
            try { CheckGrasshopperWindowState(); } catch { }

            // Selection counting runs only while the chat is open and a document exists.
            if (!_isActive || _canvas?.Document == null) return;

            try
            {
                int count = DocumentMapper.GetSelectedObjects(_canvas.Document)?.Count ?? 0;
                // The form is updated only when the count changes, so it does not redraw twice a
                // second for nothing.
                if (count != _selectionCount)
                {
                    _selectionCount = count;
                    _chatForm?.UpdateSelectionCount(_selectionCount);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on open so the form shows the current count at once and the timer's change check
        /// starts from the right value; a null result counts as 0.
        /// </summary>
        private void UpdateSelectionCountImmediate()
        {
            try
            {
                var selected = DocumentMapper.GetSelectedObjects(_canvas.Document);
                _selectionCount = selected?.Count ?? 0;
                _chatForm?.UpdateSelectionCount(_selectionCount);
            }
            catch { }
        }

        /// <summary>
        /// Clean up all resources
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            // Set before anything else, so the widget's Closing handler lets the close go through
            // and any timer tick or deferred callback that still runs bails out.
            _isDisposed = true;

            // Unhook events
            try
            {
                Instances.DocumentServer.DocumentRemoved -= OnDocumentRemoved;
                _canvas.Disposed -= OnCanvasDisposed;
                _canvas.Resize -= OnCanvasResize;

                // Unhook GH form events
                if (_grasshopperForm != null)
                {
                    _grasshopperForm.Activated -= OnGrasshopperFormActivated;
                    _grasshopperForm.Deactivate -= OnGrasshopperFormDeactivated;
                    _grasshopperForm.Move -= OnGrasshopperFormMove;
                    _grasshopperForm.Resize -= OnGrasshopperFormResize;
                }
            }
            catch { }

            // Stop and dispose timer
            if (_selectionTimer != null)
            {
                _selectionTimer.Stop();
                _selectionTimer.Elapsed -= OnSelectionTimerElapsed;
                _selectionTimer.Dispose();
                _selectionTimer = null;
            }

            // Ensure the run-id watcher and backend health poller are stopped before the
            // chat window is torn down; otherwise they keep touching the disposed form.
            StopRunIdWatcher();
            try { _eventPoller?.Dispose(); } catch { }
            _eventPoller = null;
            try { _healthPoller?.Dispose(); } catch { }
            _healthPoller = null;

            try { Telemetry.Stop(); } catch { }

            // Remove from ownership/ancestry before closing/disposing
            if (_grasshopperForm != null)
            {
                // Ownership links are removed before the forms are closed and disposed, while both
                // native handles are still valid.
                var ghHandle = _grasshopperForm.Handle;

                if (_chatForm != null)
                {
                    try { NativeWindowHelper.RemoveOwnerWindow(_chatForm.NativeHandle, ghHandle); }
                    catch { }
                }
                if (_widgetForm != null)
                {
                    try { NativeWindowHelper.RemoveOwnerWindow(_widgetForm.NativeHandle, ghHandle); }
                    catch { }
                }
            }

            if (_chatForm != null)
            {
                // The three named handlers are detached before the form is closed and disposed, so
                // any late event from it does not reach this manager.
                _chatForm.CommandRequested -= OnCommandRequested;
                _chatForm.StepRevertRequested -= OnStepRevertRequested;
                _chatForm.ResponseRated -= OnResponseRated;
                try { _chatForm.Close(); } catch { }
                _chatForm.Dispose();
                _chatForm = null;
            }

            if (_widgetForm != null)
            {
                // Close runs with _isDisposed already true, so the widget's Closing handler no
                // longer cancels it.
                try { _widgetForm.Close(); } catch { }
                _widgetForm.Dispose();
                _widgetForm = null;
            }

            // Clean up widget resources
            if (_widgetDrawable != null)
            {
                // Every handler attached in CreateWidgetForm is detached before the drawable is
                // disposed.
                _widgetDrawable.Paint -= OnWidgetPaint;
                _widgetDrawable.MouseDown -= OnWidgetMouseDown;
                _widgetDrawable.MouseMove -= OnWidgetMouseMove;
                _widgetDrawable.MouseUp -= OnWidgetMouseUp;
                _widgetDrawable.MouseEnter -= OnWidgetMouseEnter;
                _widgetDrawable.MouseLeave -= OnWidgetMouseLeave;
                _widgetDrawable.Dispose();
                _widgetDrawable = null;
            }

            if (_antIconBitmap != null)
            {
                // The bitmap is disposed last, after the drawable that paints it is gone.
                _antIconBitmap.Dispose();
                _antIconBitmap = null;
            }
        }
    }
}
