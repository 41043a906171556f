/*
 * Runs the chat window for a Grasshopper plugin: a borderless Eto form whose only content is a
 * ChatWebViewPanel. A ChatComposerState holds the mode, plugin selection and prompt history, and a
 * ChatSession holds messages, attached files and the conversation id. The web panel raises events
 * for each user action. The form turns each one into a session change, a backend call through
 * BackendApiClient, or one of its own outward events such as CommandRequested. The orchestrator
 * then calls back through the IChatOutput and IBuildCardOutput members to stream replies and
 * build-card progress, and nearly all of those calls are moved onto the UI thread with AsyncInvoke
 * before they touch the session or panel. A ChatView value picks the chat, login, feedback or
 * account screen, and each screen's web controller exists only while that screen is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.UI;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.Utils;
using Rhino;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Implements both output interfaces, so one window receives plain chat output and build-card
    /// progress. The OS close is cancelled rather than carried out, so the same instance can be
    /// hidden and shown again.
    /// </summary>
    public class ChatWindowForm : Form, IChatOutput, IBuildCardOutput
    {
        // ── Controls ──
        private ChatWebViewPanel _messagePanel;
        // Chips are owned by ChatWebViewPanel (DOM chips strip).
        // Resize gutter (Windows only): same bg as the chat area so it reads as
        // one continuous surface. macOS uses NativeWindowHelper.EnableBorderlessResize.
        private Panel _resizeGutterPanel;

        // ── State ──
        private ChatSession _session;
        /// <summary>
        /// Created in BuildUI. Its ModeChanged and SelectedPluginsChanged events are mirrored back
        /// to the session and the DOM strip.
        /// </summary>
        private ChatComposerState _composer;
        /// <summary>
        /// The assistant message currently being streamed. UpdateLastAssistantMessage creates it on
        /// first use. It is reset to null on new chat, restore, send, rebuild and command
        /// completion, so the next reply starts a fresh message instead of overwriting the previous
        /// one.
        /// </summary>
        private ChatMessage _currentAssistantMessage;
        // Cached welcome cards fetched from the backend. When null (first window
        // open before fetch completes, or backend unavailable), the built-in
        // DefaultWelcomeCards are used.
        internal static readonly List<WelcomeCardData> DefaultWelcomeCards = new List<WelcomeCardData>
        {
            new WelcomeCardData
            {
                Title = "Welcome to Ant",
                Body  = "Ant is under active development. Got ideas, bugs, or workflow wishes? [Send Feedback](ant:feedback) here or join the [Discord](https://community.example/invite) channel to share them and see what others are building.",
            },
            new WelcomeCardData
            {
                Title = "Getting Started",
                Body  = "- **Ask** - Ask questions, debug, or plan your task.\n- **Build** - Generate or edit a definition and write scripts. Works best in small steps.",
            },
        };
        /// <summary>
        /// Set only by FetchAndApplyWelcomeCardsAsync, and only when the backend returns a non-null
        /// list. It is never cleared, so later new chats in this window reuse the fetched cards.
        /// </summary>
        private List<WelcomeCardData> _cachedWelcomeCards;
        /// <summary>
        /// Set before the fetch starts and never reset, so each form makes at most one welcome-card
        /// request, even if that request fails.
        /// </summary>
        private bool _welcomeCardsFetchStarted;
        /// <summary>
        /// Non-null only while the Login view is shown. ShowLoginView creates it and
        /// DisposeWebLoginController unhooks and drops it.
        /// </summary>
        private WebLoginController _webLoginController;
        /// <summary>
        /// Non-null only while the Feedback view is shown. ShowFeedbackView creates it and
        /// DisposeWebFeedbackController removes it.
        /// </summary>
        private WebFeedbackController _webFeedbackController;
        /// <summary>
        /// Non-null only while the Account view is shown. ShowProfileCompletionView creates it and
        /// DisposeWebAccountController removes it.
        /// </summary>
        private WebAccountController _webAccountController;
        /// <summary>
        /// Starts as Chat, the enum's first value. The user-icon toggle, the view guards and the
        /// welcome-card refresh all compare against this field.
        /// </summary>
        private ChatView _currentView;

        // Set once the borderless native resize has been enabled on the window handle.
        private bool _nativeResizeEnabled;

        /// <summary>
        /// Last Grasshopper selection count reported through UpdateSelectionCount. It is re-sent
        /// when the mode changes and stamped on outgoing user messages when above zero.
        /// </summary>
        private int _lastSelectionCount = 0;
        /// <summary>
        /// Keeps the long-conversation warning to one per conversation. New chat, restore and
        /// RebuildMessageView reset it.
        /// </summary>
        private bool _conversationLengthNoticeShown;

        // Called to delete a conversation context file on the backend.
        public Func<string, Task<bool>> ContextFileDeleteHandler { get; set; }

        // ── Events ──
        public event EventHandler<CommandSubmission> CommandRequested;
        /// <summary>
        /// Raised by the close button, the composer Escape, the form-level Escape and the cancelled
        /// OS close. The form never closes itself, so hiding or disposing is up to the subscriber.
        /// </summary>
        public event EventHandler CloseRequested;
        /// <summary>
        /// Carries the run id and step index from the panel's revert button through to the
        /// subscriber unchanged.
        /// </summary>
        public event EventHandler<StepRevertEventArgs> StepRevertRequested;
        /// <summary>
        /// Arguments are the run id and true for a thumbs-up or false for a thumbs-down.
        /// </summary>
        public event Action<string, bool> ResponseRated;
        /// <summary>
        /// Forwarded straight from the web panel's cancel action; the form itself does not change
        /// any processing state here.
        /// </summary>
        public event Action CancelRequested;

        // ── Constructor ──
        public ChatWindowForm(ChatSession session)
        {
            // The session is required up front because BuildUI, LoadExistingMessages and nearly
            // every handler read it without null checks.
            _session = session ?? throw new ArgumentNullException(nameof(session));

            // Only the form background is taken from the theme here; the gutter colour is set in
            // BuildUI and both are repainted by OnThemeChanged.
            var colors = ChatThemeManager.Instance.Colors;

            // Configure form
            Title = "Ant Chat";
            // Min/max buttons and the taskbar entry are turned off so the window behaves as a
            // floating tool panel over the host application.
            Minimizable = false;
            Maximizable = false;
            ShowInTaskbar = false;
            // Resizable is false because the OS frame is removed. Resizing instead comes from the
            // native hook installed in the Shown handler.
            Resizable = false;
            // DefaultSize is a static field declared at the end of the class. Static fields are
            // initialised before any instance constructor runs, so it already holds 470x550 here.
            Size = DefaultSize;
            BackgroundColor = colors.FormBackground;
            // Borderless window.
            WindowStyle = WindowStyle.None;

            // BuildUI must run before WireEvents, because WireEvents subscribes to the panel and
            // composer that BuildUI creates.
            BuildUI();
            WireEvents();

            // Load existing messages
            LoadExistingMessages();

            // Apply native borderless resize once the handle exists.
            Shown += (s, e) =>
            {
                // Tells the web content to re-measure each time the window is shown, since its
                // real size is only known at this point.
                _messagePanel.NotifyResized();
                // The flag is only set when the helper reports success. Later shows skip
                // reinstalling a working hook, and a failed attempt is retried on the next show.
                if (!_nativeResizeEnabled)
                {
                    // Both branches pass the same limits, minimum 350x300 and maximum 800x800. On
                    // any other platform no hook is installed and the window keeps its current
                    // size.
                    if (IsWindows)
                        _nativeResizeEnabled = NativeWindowHelper.EnableBorderlessResize(
                            NativeHandle, MinFormSize.Width, MinFormSize.Height,
                            MaxFormSize.Width, MaxFormSize.Height);
                    else if (PlatformHelper.IsMacOS)
                        _nativeResizeEnabled = NativeWindowHelper.EnableBorderlessResize(
                            NativeHandle, MinFormSize.Width, MinFormSize.Height,
                            MaxFormSize.Width, MaxFormSize.Height);
                }
            };

            // Paired with the unsubscribe in Dispose. The theme manager is a singleton, so without
            // that unsubscribe it would keep a reference to this form.
            ChatThemeManager.Instance.ThemeChanged += OnThemeChanged;
        }

        // ── Accessors ──
        public ChatSession Session => _session;
        /// <summary>
        /// Reads the composer created in BuildUI. The constructor order guarantees it exists before
        /// any caller can reach this property.
        /// </summary>
        public ChatMode CurrentMode => _composer.CurrentMode;
        /// <summary>
        /// Pass-through to the session, so an id set here is the one later uploads, context-file
        /// lookups and sends use.
        /// </summary>
        public string ConversationId
        {
            get => _session.ConversationId;
            set => _session.ConversationId = value;
        }

        /// <summary>
        /// The null-conditional fallback returns an empty array rather than null if the composer
        /// has not been created.
        /// </summary>
        public IReadOnlyList<string> GetSelectedPluginDisplayNames()
            => _composer?.GetSelectedPluginDisplayNames() ?? Array.Empty<string>();
        public IReadOnlyList<string> GetSelectedSubPluginDisplayNames()
            => _composer?.GetSelectedSubPluginDisplayNames() ?? Array.Empty<string>();

        // ── Theme ──
        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Repaints only the native surfaces around the web panel. The work goes through
            // AsyncInvoke so the Eto properties are set on the UI thread.
            Application.Instance?.AsyncInvoke(() =>
            {
                var colors = ChatThemeManager.Instance.Colors;
                BackgroundColor = colors.FormBackground;
                // The gutter exists only on Windows, so it is null elsewhere and only the form
                // background changes.
                if (_resizeGutterPanel != null)
                    _resizeGutterPanel.BackgroundColor = colors.FormBackground;
            });
        }

        // ── UI Construction ──
        private void BuildUI()
        {
            var colors = ChatThemeManager.Instance.Colors;

            // The panel and composer are created before anything is pushed to them;
            // PushSelectedPlugins and SetLoginState below need both.
            _messagePanel = new ChatWebViewPanel();
            _composer = new ChatComposerState();
            try
            {
                // Loads the installed plugin list into the composer. The picker and the
                // selected-plugin strip read from this list later.
                _composer.SetAvailablePlugins(PluginCatalog.GetLoadedPlugins());
            }
            catch (Exception pex)
            {
                // Enumeration failure must not abort the whole window build.
                // Empty list keeps the row hidden.
                DevelopmentLogger.LogWarning("ChatWindowForm",
                    $"Plugin catalog enumeration failed; row will stay hidden: {pex.Message}");
                // An empty list makes HasAvailablePlugins false for the call to
                // PushSelectedPlugins below.
                _composer.SetAvailablePlugins(new List<PluginInfo>());
            }
            // Push the plugin selection to the DOM strip.
            PushSelectedPlugins();

            // Set login state - check if user has stored API key (persists across Rhino sessions)
            bool isLoggedIn = ApiKeyManager.HasStoredApiKey();
            // Login state comes only from local key storage here; no backend call is made to
            // confirm it.
            _messagePanel.SetLoginState(isLoggedIn);
            // The web page gets the starting dark/light mode once at build time.
            _messagePanel.SetThemeMode(ChatThemeManager.Instance.IsDark);

            // Restore the admin flag from the backend when it is not yet resolved.
            if (isLoggedIn && !AuthenticationManager.AdminStatusResolved)
                _ = RefreshAdminStatusAsync();

            // On Windows the panel sits inside a panel with 6 pixels of padding on each side and
            // the form's background colour. On other platforms the panel fills the window
            // directly.
            if (IsWindows)
            {
                _resizeGutterPanel = new Panel
                {
                    Padding = new Eto.Drawing.Padding(6),
                    BackgroundColor = colors.FormBackground,
                    Content = _messagePanel
                };
                // The gutter, not the panel, becomes the form content, so the panel is inset by
                // the padding on every side.
                Content = _resizeGutterPanel;
            }
            else
            {
                Content = _messagePanel;
            }
        }

        // ── Event Wiring ──
        private void WireEvents()
        {
            // Step revert from chat panel
            _messagePanel.StepRevertRequested += OnStepRevertRequested;

            // Response rating from chat panel
            _messagePanel.ResponseRated += OnResponseRated;

            // Welcome card feedback button
            _messagePanel.FeedbackRequested += OnWelcomeFeedbackRequested;

            // DOM-bridged callbacks
            _messagePanel.NewChatRequested += () => OnNewChatClicked(this, EventArgs.Empty);
            // The history list is fetched fresh from the backend each time the dropdown asks for
            // it.
            _messagePanel.HistoryRequested += OnHistoryRequested;
            // Toggling raises the manager's ThemeChanged, which comes back into OnThemeChanged to
            // repaint the native background.
            _messagePanel.ThemeToggleRequested += () => ChatThemeManager.Instance.Toggle();
            // Reuses the icon handler, which switches between the chat and login views.
            _messagePanel.UserRequested += () => OnUserIconClicked(this, EventArgs.Empty);
            // The page's close button only raises CloseRequested; what closing means is left to
            // the subscriber.
            _messagePanel.CloseWindowRequested += () => CloseRequested?.Invoke(this, EventArgs.Empty);
            // The borderless window has no native title bar to grab, so the page asks the native
            // helper to start a window drag.
            _messagePanel.BeginDragRequested += () => NativeWindowHelper.BeginWindowDrag(NativeHandle);
            // Selecting a history entry restores that conversation. Deleting one removes it on the
            // backend and reloads the list.
            _messagePanel.WebConversationSelected += OnWebConversationSelected;
            _messagePanel.WebConversationDeleteRequested += OnWebConversationDelete;
            // The prompt text and the mode currently shown in the page arrive together;
            // OnWebPromptSubmitted applies the mode before sending.
            _messagePanel.PromptSubmitted += OnWebPromptSubmitted;
            // Setting CurrentMode raises ModeChanged, which OnModeChanged uses to refresh the
            // selection count for the new mode.
            _messagePanel.ModeChangeRequested += m => _composer.CurrentMode = m;
            // Escape inside the composer closes the window, the same way the form-level Escape
            // does.
            _messagePanel.ComposerEscapePressed += () => CloseRequested?.Invoke(this, EventArgs.Empty);
            _messagePanel.CancelRequested += () => CancelRequested?.Invoke();
            _messagePanel.HistoryResetRequested += () => _composer.HistoryReset();
            // Paste, picker, viewport capture and drop all end in OnFilesAttached, so every
            // attachment uses the same upload path.
            _messagePanel.ImagePasted += OnWebImagePasted;
            _messagePanel.FilesPickRequested += ShowWebFilePicker;
            _messagePanel.ViewportCaptureRequested += () => OnCaptureViewportRequested(this, EventArgs.Empty);
            // Chips are found by the key ChatWebViewPanel.FileKey produces, not by their position
            // in the list.
            _messagePanel.FileRemoveByKeyRequested += RemoveWebFile;
            _messagePanel.ContextIndicatorRequested += ShowWebContextFiles;
            // Deleting a context file goes through ContextFileDeleteHandler, which the owner
            // supplies, and then refetches the list.
            _messagePanel.WebContextFileDeleteRequested += OnWebContextFileDelete;
            // Drop and plugin picker events
            _messagePanel.FilesDropped += OnWebFilesDropped;
            // Files the page refused before sending, for example over the size limit, still get a
            // chip that explains why.
            _messagePanel.AttachRejected += OnWebAttachRejected;
            // Plugin edits go to the composer. Its SelectedPluginsChanged then updates the session
            // and the DOM strip through OnSelectedPluginsChanged.
            _messagePanel.PluginRemoveRequested += id => _composer.RemoveSelectedPlugin(id);
            // The full plugin catalog and current selection are sent only when the picker opens,
            // not on every change.
            _messagePanel.PluginPickerRequested += PushPluginCatalog;
            _messagePanel.WebPluginToggled += (id, sel) => _composer.SetPluginSelected(id, sel);

            // Arrow-key history slots — JS requests current state; C# applies + returns
            // The page reads the reply as { text } and, going newer, { text, exited }.
            _messagePanel.HistoryPrevProvider = draft => new { text = _composer.HistoryRecallOlder(draft) };
            // HistoryRecallNewer returns a tuple. Its atCurrentDraft field is renamed to exited
            // because the page reads that name when the user steps back past the newest entry.
            _messagePanel.HistoryNextProvider = () => { var r = _composer.HistoryRecallNewer(); return new { r.text, exited = r.atCurrentDraft }; };

            // Composer state changes (mirrored to DOM)
            _composer.ModeChanged += OnModeChanged;
            // Keeps the session's plugin ids in step with the composer, so a restored or new chat
            // starts from the composer's state.
            _composer.SelectedPluginsChanged += OnSelectedPluginsChanged;

            // Form closing — intercept so the window hides on the X button instead of
            // being destroyed.
            Closing += OnFormClosing;

            // Escape key to close.
            KeyDown += OnFormKeyDown;
        }

        // ── Chat History Methods ──
        private void LoadExistingMessages()
        {
            // Replays whatever the session already holds when the form is built, with no loading
            // indicator, since none of these messages is in flight.
            foreach (var msg in _session.Messages)
            {
                _messagePanel.AddMessage(msg, dismissLoading: true);
            }

            // Welcome cards appear only when the session has no messages.
            if (_session.Messages.Count == 0)
                ShowWelcomeMessages();
        }

        /// <summary>
        /// Shows the cached or default cards at once, then starts at most one backend fetch per
        /// form. The fetch swaps in new cards later only if the empty chat is still showing.
        /// </summary>
        private void ShowWelcomeMessages()
        {
            // Before the first fetch finishes, or if it fails, the two built-in cards are shown.
            _messagePanel.ShowWelcomeCards(_cachedWelcomeCards ?? DefaultWelcomeCards);
            // Both conditions are needed: a cache hit needs no fetch, and a fetch already in
            // flight must not start again.
            if (_cachedWelcomeCards == null && !_welcomeCardsFetchStarted)
            {
                _welcomeCardsFetchStarted = true;
                // The task is discarded on purpose; FetchAndApplyWelcomeCardsAsync catches and
                // logs its own errors.
                _ = FetchAndApplyWelcomeCardsAsync();
            }
        }


        /// <summary>
        /// Restore the admin flag from the backend profile status (only when not already
        /// resolved) and refresh the dev-mode affordance.
        /// </summary>
        private async Task RefreshAdminStatusAsync()
        {
            // Runs unawaited from BuildUI, so every exception is caught and logged here and
            // nothing escapes to the caller.
            try
            {
                using (var client = new BackendApiClient())
                {
                    // Runs on whatever thread the await resumes on, which is why
                    // RefreshDevModeAffordance dispatches its own UI work.
                    var status = await client.GetProfileStatusAsync();
                    // A null status leaves the admin flag unresolved, so the next form build tries
                    // again.
                    if (status != null)
                    {
                        // Stores the resolved flag so later form builds skip this call.
                        AuthenticationManager.SetAdminStatus(status.IsAdmin);
                        // Re-reads the dev-logging flag after the admin status changes and pushes
                        // it to the page.
                        RefreshDevModeAffordance();
                    }
                }
            }
            catch (Exception ex) { DevelopmentLogger.LogError("ChatWindowForm", ex, "RefreshAdminStatusAsync failed"); }
        }

        /// <summary>
        /// Reads the flag on the calling thread and applies it to the panel on the UI thread. It is
        /// called after admin status is set, after login and after sign-out.
        /// </summary>
        private void RefreshDevModeAffordance()
        {
            // The value is captured before dispatching, so the panel gets the flag as it was when
            // this was called.
            bool enabled = DevelopmentLogger.IsDevelopmentLoggingEnabled;
            Application.Instance?.AsyncInvoke(() =>
            {
                _messagePanel?.SetDevMode(enabled);
            });
        }

        /// <summary>
        /// On failure the cards already shown simply stay; nothing is retried.
        /// </summary>
        private async Task FetchAndApplyWelcomeCardsAsync()
        {
            // Stays null when the request throws, which sends control to the early return below.
            List<WelcomeCardData> cards = null;
            try
            {
                using (var client = new BackendApiClient())
                    cards = await client.GetWelcomeCardsAsync();
            }
            catch (Exception ex) { DevelopmentLogger.LogError("ChatWindowForm", ex, "FetchAndApplyWelcomeCardsAsync failed"); }

            // A null result leaves the cache empty and the default cards in place.
            if (cards == null) return;

            // Written before the UI dispatch, so a new chat started before the dispatch runs
            // already picks up these cards in ShowWelcomeMessages.
            _cachedWelcomeCards = cards;
            // The check runs on the UI thread at the time of the swap. If the user has sent a
            // message or opened login meanwhile, the cards are cached but not shown.
            Application.Instance?.AsyncInvoke(() =>
            {
                // Only replace the cards while the empty chat is still showing them.
                if (_session != null && _session.Messages.Count == 0 && _currentView == ChatView.Chat)
                    _messagePanel.ShowWelcomeCards(_cachedWelcomeCards);
            });
        }

        /// <summary>
        /// Resets the window to an empty conversation. It is ignored while a command runs, so a
        /// reply can never stream into a cleared session.
        /// </summary>
        private void OnNewChatClicked(object sender, EventArgs e)
        {
            if (_session.IsProcessing) return;

            // Returning to chat first disposes any login, feedback or account controller, so their
            // screens do not stay over the new chat.
            if (_currentView != ChatView.Chat)
                ShowChatView();

            // Both the session and the display are cleared, and the file chips too, because
            // attachments belong to one conversation.
            _session.Clear();
            _messagePanel.Clear();
            ClearChips();
            // Plugin selection is per-conversation.
            _composer.SetSelectedPluginIds(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            PushSelectedPlugins();
            // Drops the link to the old streamed message so the next reply creates a new one.
            _currentAssistantMessage = null;
            // A fresh conversation may show the length warning again.
            _conversationLengthNoticeShown = false;
            // Closes dropdowns such as history, which could still show entries for the old
            // conversation.
            _messagePanel.CloseOverlays();
            // Goes through ShowWelcomeMessages, so the cached cards are reused or a first fetch is
            // started.
            ShowWelcomeMessages();
            // The composer is reset and focused last, after the panel has been rebuilt.
            _messagePanel.ResetComposer();
            _messagePanel.FocusComposer();
        }

        /// <summary>
        /// Raised by the composer whenever its selection changes. It copies the ids into the
        /// session and refreshes the strip.
        /// </summary>
        private void OnSelectedPluginsChanged(object sender, HashSet<string> ids)
        {
            // A null set becomes an empty case-insensitive set, so the session never holds null.
            _session.SelectedPluginIds = ids ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            PushSelectedPlugins();
        }

        /// <summary>
        /// Sends the strip both whether any plugins are installed and which ones are selected; the
        /// page uses the first to decide whether to show the row.
        /// </summary>
        private void PushSelectedPlugins()
        {
            // Always reads from the composer, so the strip shows the composer's state, not the
            // session's.
            _messagePanel.SetSelectedPlugins(_composer.HasAvailablePlugins, _composer.GetSelectedPluginInfos());
        }

        /// <summary>
        /// This is async void because it is an event handler. LoadConversationHistoryAsync catches
        /// all of its own errors, so nothing escapes here.
        /// </summary>
        private async void OnHistoryRequested()
        {
            // Opening history during a run is ignored, because picking an entry would restore over
            // the active session.
            if (_session.IsProcessing) return;
            await LoadConversationHistoryAsync();
        }

        /// <summary>
        /// Closes every overlay the panel has open, not just the history list.
        /// </summary>
        public void HideHistoryDropdown()
        {
            _messagePanel?.CloseOverlays();
        }

        /// <summary>
        /// Passed straight to the panel without dispatch, so callers must already be on the UI
        /// thread.
        /// </summary>
        public void SetBackendHealth(BackendHealthResponse health)
        {
            _messagePanel?.SetBackendHealth(health);
        }

        /// <summary>
        /// Raised when the login/account view opens and again when the profile is updated there, so
        /// subscribers can refresh account data such as usage.
        /// </summary>
        public event EventHandler AccountViewOpened;

        /// <summary>
        /// Also not marshalled; the JSON string reaches the panel unchanged.
        /// </summary>
        public void SetUsage(string usageJson) => _messagePanel?.SetUsage(usageJson);

        /// <summary>
        /// Every outcome, including an exception, ends in exactly one PushHistory call on the UI
        /// thread, so the dropdown always gets an answer.
        /// </summary>
        private async Task LoadConversationHistoryAsync()
        {
            try
            {
                using (var client = new BackendApiClient())
                {
                    // A single request is made; the dropdown shows only what this one response
                    // returns.
                    ConversationListBackendResponse response = await client.GetConversationsAsync(1, 50);

                    // Both Success and a non-null list are required. A successful response with no
                    // list falls to the empty-list branch.
                    if (response.Success && response.Conversations != null)
                    {
                        // Copies the backend fields into the panel's list type; nothing is sorted
                        // or filtered here.
                        var items = response.Conversations.Select(c => new ConversationListItem
                        {
                            Id = c.Id,
                            Title = c.Title,
                            LastMessageAt = c.LastMessageAt,
                            CreatedAt = c.CreatedAt,
                            MessageCount = c.MessageCount
                        }).ToList();

                        DevelopmentLogger.LogInfo("ChatWindowForm", $"Conversation history loaded: {items.Count} conversation(s)");
                        // The list is built on the await's thread and handed to the panel on the
                        // UI thread.
                        Application.Instance?.AsyncInvoke(() =>
                        {
                            PushHistory(items);
                        });
                    }
                    else
                    {
                        // A failed response still pushes an empty list, so the dropdown is never
                        // left waiting.
                        Application.Instance?.AsyncInvoke(() =>
                        {
                            PushHistory(new List<ConversationListItem>());
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, as a warning, because a missing history list does
                // not stop the chat.
                DevelopmentLogger.LogWarning("ChatWindowForm", "Failed to load conversation history: " + ex.Message);
                Application.Instance?.AsyncInvoke(() =>
                {
                    PushHistory(new List<ConversationListItem>());
                });
            }
        }

        /// <summary>
        /// The one place the history list reaches the panel, so all three outcomes above render the
        /// same way.
        /// </summary>
        private void PushHistory(List<ConversationListItem> items)
        {
            _messagePanel.SetHistory(items);
        }

        /// <summary>
        /// A null or empty id, or a busy session, leaves the current chat untouched.
        /// </summary>
        private async void OnWebConversationSelected(string conversationId)
        {
            if (string.IsNullOrEmpty(conversationId) || _session.IsProcessing) return;
            // Overlays close before the restore begins, so the loading indicator is not hidden
            // behind the history list.
            _messagePanel.CloseOverlays();
            // RestoreConversationAsync handles its own errors, so nothing escapes from this async
            // void handler.
            await RestoreConversationAsync(conversationId);
        }

        /// <summary>
        /// Deletes on the backend and then reloads the list. The open conversation is not cleared,
        /// even if it is the one deleted.
        /// </summary>
        private async void OnWebConversationDelete(string conversationId)
        {
            // An empty id makes no backend call and no reload.
            if (string.IsNullOrEmpty(conversationId)) return;
            try
            {
                using (var client = new BackendApiClient())
                    await client.DeleteConversationAsync(conversationId);
                // The reload happens only after the delete returns, so the list reflects the
                // deletion.
                await LoadConversationHistoryAsync();
            }
            catch (Exception ex)
            { DevelopmentLogger.LogWarning("ChatWindowForm", "Failed to delete conversation: " + ex.Message); }
        }

        // Fetch files for the CURRENT conversation and push them to the indicator,
        // based on the backend's file list for the conversation.
        private async void ShowWebContextFiles()
        {
            // A new chat has no id until the first upload or reply assigns one.
            string cid = _session?.ConversationId;
            if (string.IsNullOrEmpty(cid))
            {
                // Without an id there is nothing to ask the backend for, so the indicator gets an
                // empty list at once.
                _messagePanel.SetContextFiles(new List<ConversationFileResponse>());
                return;
            }
            try
            {
                using (var client = new BackendApiClient())
                {
                    // Files come from the backend, not from _session.SessionFiles, so the list
                    // also includes files attached in earlier sessions of this conversation.
                    var resp = await client.GetConversationFilesAsync(cid);
                    // A null response, a failure or a missing list all become an empty list.
                    List<ConversationFileResponse> files = (resp != null && resp.Success && resp.Files != null)
                        ? resp.Files : new List<ConversationFileResponse>();
                    // The result is applied on the UI thread because the await may resume
                    // elsewhere.
                    Application.Instance?.AsyncInvoke(() => _messagePanel.SetContextFiles(files));
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ChatWindowForm", "Failed to load context files: " + ex.Message);
                // The panel still gets an empty list so the indicator does not keep stale entries.
                Application.Instance?.AsyncInvoke(() => _messagePanel.SetContextFiles(new List<ConversationFileResponse>()));
            }
        }

        /// <summary>
        /// Does nothing unless the owner has set ContextFileDeleteHandler.
        /// </summary>
        private async void OnWebContextFileDelete(string fileId)
        {
            // Both a missing id and a missing handler return silently, with no log.
            if (string.IsNullOrEmpty(fileId) || ContextFileDeleteHandler == null) return;
            try
            {
                // The handler decides whether the delete succeeded; a false result leaves the list
                // as it is.
                if (await ContextFileDeleteHandler(fileId))
                {
                    // Refetches the whole list, so the indicator matches the backend after the
                    // delete.
                    ShowWebContextFiles();
                }
            }
            catch (Exception ex)
            { DevelopmentLogger.LogWarning("ChatWindowForm", "Failed to delete context file: " + ex.Message); }
        }

        /// <summary>
        /// Sends the full catalog and the current selection each time the picker opens.
        /// </summary>
        private void PushPluginCatalog()
        {
            _messagePanel.SetPluginCatalog(_composer.AvailablePlugins, _composer.SelectedPluginIds);
        }

        /// <summary>
        /// Replaces the current chat with a saved one. The session is cleared only after the
        /// backend detail has loaded, so a failed load leaves the current chat as it was.
        /// </summary>
        private async Task RestoreConversationAsync(string conversationId)
        {
            try
            {
                // ShowLoading queues IsProcessing = true and a busy composer. Each exit path below
                // therefore clears both, or the composer would stay locked.
                ShowLoading("Loading conversation...");

                ConversationDetailBackendResponse detail;
                using (var client = new BackendApiClient())
                {
                    // If the backend returns a null detail, the Success check below throws, and
                    // the catch block clears the busy state.
                    detail = await client.GetConversationDetailAsync(conversationId);

                    // On a failed load the current conversation is left untouched; as in the catch
                    // below, the busy state ShowLoading set is cleared and an error message appended.
                    if (!detail.Success || detail.Messages == null)
                    {
                        HideLoading();
                        // Runs on the UI thread after ShowLoading's queued work, so the busy state
                        // is reliably cleared.
                        Application.Instance?.AsyncInvoke(() => { _session.IsProcessing = false; _messagePanel.SetComposerProcessing(false); });
                        // AddMessage dispatches on its own, so it can be called from the await's
                        // thread.
                        AddMessage(new ChatMessage(MessageRole.Error, detail.ErrorMessage ?? "Failed to load conversation."));
                        return;
                    }
                }

                // UI-thread dispatch: none of the remaining work (session clear, message
                // panel, DOM chips) may touch Eto off the UI thread.
                Application.Instance?.AsyncInvoke(() =>
                {
                // Mirrors OnNewChatClicked's reset, since a restored conversation starts from a
                // clean window.
                _session.Clear();
                _messagePanel.Clear();
                ClearChips();
                // Plugin selection is per-conversation.
                _composer.SetSelectedPluginIds(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                PushSelectedPlugins();
                _currentAssistantMessage = null;
                _conversationLengthNoticeShown = false;

                // Later uploads, context-file lookups and sends use this id, so the restored
                // conversation continues rather than a new one starting.
                _session.ConversationId = conversationId;

                // Maps each file id to its backend record so message attachments can be resolved
                // below.
                var fileIdToInfo = (detail.Files ?? new List<ConversationFileResponse>())
                    .ToDictionary(f => f.Id, f => f);

                foreach (var msg in detail.Messages)
                {
                    // Anything other than "user" is shown as an assistant message.
                    var role = msg.Role == "user" ? MessageRole.User : MessageRole.Assistant;
                    // An unknown or missing mode becomes null, so the message carries no mode.
                    var mode = ParseChatMode(msg.Mode);
                    // A missing id gets a fresh GUID, so build-card replay and later updates by id
                    // still have a key.
                    var message = new ChatMessage(role, msg.Content, mode)
                    {
                        Id = string.IsNullOrEmpty(msg.Id) ? Guid.NewGuid().ToString() : msg.Id,
                        Timestamp = msg.CreatedAt.ToLocalTime()
                    };

                    // Attachment chips are built only when the message lists file ids.
                    if (msg.AttachmentFileIds != null && msg.AttachmentFileIds.Count > 0)
                    {
                        message.Attachments = new List<AttachedFileInfo>();
                        foreach (var fileId in msg.AttachmentFileIds)
                        {
                            // Ids with no matching file record are skipped, so the message shows
                            // fewer chips than it lists.
                            if (fileIdToInfo.TryGetValue(fileId, out var fileInfo))
                            {
                                // Expired files keep their chip, but with IsUploaded and
                                // IsInContext false and IsExpired true.
                                message.Attachments.Add(new AttachedFileInfo
                                {
                                    FileId = fileInfo.Id,
                                    FileName = fileInfo.FileName,
                                    SizeBytes = fileInfo.OriginalSizeBytes,
                                    IsUploaded = !fileInfo.IsExpired,
                                    IsExpired = fileInfo.IsExpired,
                                    IsInContext = !fileInfo.IsExpired
                                });
                            }
                        }
                    }

                    // Messages enter the session in backend order, before the panel draws each
                    // one.
                    _session.AddMessage(message);

                    // Assistant turns that stored a build trace are redrawn as build cards instead
                    // of plain text.
                    if (role == MessageRole.Assistant && !string.IsNullOrEmpty(msg.BuildTraceJson))
                        _messagePanel.ReplayBuildCard(message.Id, msg.BuildTraceJson);
                    else
                        _messagePanel.AddMessage(message, dismissLoading: true);
                }

                // Without a file list, the session starts with no files and no chips.
                if (detail.Files != null)
                {
                    foreach (var file in detail.Files)
                    {
                        // IsInContext is true for every restored file, expired or not. SendMessage
                        // takes only IsUploaded files that are not yet in context, so restored
                        // files are never attached to a new message again.
                        _session.SessionFiles.Add(new AttachedFileInfo
                        {
                            FileId = file.Id,
                            FileName = file.FileName,
                            SizeBytes = file.OriginalSizeBytes,
                            IsUploaded = !file.IsExpired,
                            IsExpired = file.IsExpired,
                            IsInContext = true
                        });
                    }

                    // Chips are refreshed only when at least one file was restored.
                    if (_session.SessionFiles.Count > 0)
                        RefreshChips(_session.SessionFiles);

                    // Mark expired attachment badges on user messages that reference expired files
                    var expiredIds = detail.Files.Where(f => f.IsExpired).Select(f => f.Id).ToList();
                    // Runs after every message is drawn, so the badges it marks are already in the
                    // DOM.
                    foreach (var id in expiredIds)
                        _messagePanel.MarkAttachmentDeleted(id);
                }

                // The same cleanup as the failure paths, plus focusing the composer for the next
                // prompt.
                HideLoading();
                _session.IsProcessing = false;
                _messagePanel.SetComposerProcessing(false);
                _messagePanel.FocusComposer();
                });
            }
            catch (Exception ex)
            {
                // Everything up to the dispatch is covered here, including a throw from
                // GetConversationDetailAsync or a null detail.
                DevelopmentLogger.LogWarning("ChatWindowForm", "Failed to restore conversation: " + ex.Message);
                // UI-thread marshal: we may be on a thread-pool thread here.
                Application.Instance?.AsyncInvoke(() =>
                {
                    HideLoading();
                    _session.IsProcessing = false;
                    _messagePanel.SetComposerProcessing(false);
                    // The exception text is shown to the user as well as logged.
                    AddMessage(new ChatMessage(MessageRole.Error, "Failed to load conversation: " + ex.Message));
                });
            }
        }

        /// <summary>
        /// Case-insensitive: "Build" and "BUILD" both give ChatMode.Build. Null, empty or any other
        /// text gives null.
        /// </summary>
        private ChatMode? ParseChatMode(string mode)
        {
            if (string.IsNullOrEmpty(mode)) return null;
            switch (mode.ToLower())
            {
                case "ask": return ChatMode.Ask;
                case "build": return ChatMode.Build;
                default: return null;
            }
        }

        // ── Public Methods ──
        public void AddMessage(ChatMessage message)
        {
            // Safe to call from any thread. The session append and the panel update run together
            // on the UI thread, in that order.
            Application.Instance?.AsyncInvoke(() =>
            {
                _session.AddMessage(message);
                _messagePanel.AddMessage(message, dismissLoading: true);
            });
        }

        public void AddStatusMessage(ChatMessage message)
        {
            // Unlike AddMessage, this keeps any loading indicator visible, so progress notes can
            // appear while a run continues.
            Application.Instance?.AsyncInvoke(() =>
            {
                _session.AddMessage(message);
                _messagePanel.AddMessage(message, dismissLoading: false);
            });
        }

        public void NotifyConversationGettingLong()
        {
            // The flag is set before dispatching, so a second call made before the first reaches
            // the UI thread is still dropped.
            if (_conversationLengthNoticeShown) return;
            _conversationLengthNoticeShown = true;
            Application.Instance?.AsyncInvoke(() =>
            {
                // Added as a Warning message to both the session and the panel, so
                // RebuildMessageView replays it too.
                var msg = new ChatMessage(MessageRole.Warning, "This conversation is getting long, so older messages may be left out of the AI's context. Start a New Chat for the most accurate responses.");
                _session.AddMessage(msg);
                _messagePanel.AddMessage(msg, dismissLoading: true);
            });
        }

        // Updates a specific message's content, persisting the change to the session
        public void UpdateMessage(string messageId, string content)
        {
            // Updates the session copy and the displayed copy of one message by id.
            Application.Instance?.AsyncInvoke(() =>
            {
                // If the id is not in the session, the panel is still told to update.
                var msg = _session.Messages.FirstOrDefault(m => m.Id == messageId);
                // A null content is stored as an empty string in the session, while the panel
                // receives the original value.
                if (msg != null)
                    msg.Content = content ?? "";

                _messagePanel.UpdateMessageContent(messageId, content);
            });
        }

        // Updates the current assistant message with streamed content
        public void UpdateLastAssistantMessage(string content, string title = null)
        {
            // Streaming entry point. Each call replaces the whole content rather than appending.
            Application.Instance?.AsyncInvoke(() =>
            {
                // The first chunk after a reset creates the message and adds it to the session;
                // later chunks reuse the same object.
                if (_currentAssistantMessage == null)
                {
                    _currentAssistantMessage = new ChatMessage(MessageRole.Assistant, "");
                    _session.AddMessage(_currentAssistantMessage);
                }
                _currentAssistantMessage.Content = content;
                // The first content clears the loading flag, so the panel stops drawing the
                // message as pending.
                _currentAssistantMessage.IsLoading = false;
                // The panel gets the same object the session holds, so both always agree.
                _messagePanel.UpdateLastAssistantMessage(_currentAssistantMessage);
            });
        }

        // Shows the loading indicator in the message panel
        // Note: Does NOT add a chat message - the "Thinking..." card is shown instead
        public void ShowLoading(string description = null)
        {
            // The description argument is not used; the panel shows its standard loading card.
            Application.Instance?.AsyncInvoke(() =>
            {
                // IsProcessing is what makes send, new chat, history, restore, paste, drop, picker
                // and capture return early. OnCommandComplete or a restore path clears it.
                _session.IsProcessing = true;
                _messagePanel.SetComposerProcessing(true);
                _messagePanel.ShowLoading();
            });
        }

        public void HideLoading()
        {
            // Removes only the indicator. IsProcessing and the busy composer are left for the
            // caller to clear.
            Application.Instance?.AsyncInvoke(() =>
            {
                _messagePanel.RemoveLoadingIndicator();
            });
        }

        // Adds the "Was this run useful?" prompt after a completed run.
        public void AddResponseFeedbackPrompt(string runId)
        {
            // An empty run id would give the prompt nothing to rate, so no prompt is added.
            if (string.IsNullOrEmpty(runId)) return;
            Application.Instance?.AsyncInvoke(() =>
            {
                _messagePanel.AddFeedbackPrompt(runId);
            });
        }

        public void OnCommandComplete(bool success, string summary)
        {
            // Ends a run: removes the indicator, unlocks the composer and drops the streamed
            // message reference so the next reply starts fresh.
            Application.Instance?.AsyncInvoke(() =>
            {
                _messagePanel.RemoveLoadingIndicator();
                _session.IsProcessing = false;
                _messagePanel.SetComposerProcessing(false);
                _currentAssistantMessage = null;
            });
        }

        public void ShowClarificationQuestions(
            List<ClarificationQuestion> questions,
            string context,
            Action<Dictionary<string, ClarificationAnswer>> onSubmit,
            Action onSkip,
            GH_Document document = null)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                // The loading card is removed first so the questions appear in its place.
                _messagePanel.RemoveLoadingIndicator();

                // A System message introducing the questions goes into the session too, so it
                // survives a RebuildMessageView.
                var msg = new ChatMessage(MessageRole.System, "The AI has some clarifying questions before proceeding.");
                _session.AddMessage(msg);
                _messagePanel.AddMessage(msg, dismissLoading: true);

                // The document is passed through to the form unchanged.
                _messagePanel.AddClarificationForm(questions, context, answers =>
                {
                    // DOM changes go through AsyncInvoke, while onSubmit runs immediately on the
                    // callback's thread. The caller therefore gets the answers before the UI swap
                    // is drawn.
                    Application.Instance?.AsyncInvoke(() =>
                    {
                        _messagePanel.ReplaceClarificationWithSummary("Answers submitted.");
                        // A fresh loading indicator covers the wait while the orchestrator
                        // continues.
                        _messagePanel.ShowLoading();
                    });
                    onSubmit?.Invoke(answers);
                }, () =>
                {
                    Application.Instance?.AsyncInvoke(() =>
                    {
                        _messagePanel.ReplaceClarificationWithSummary("Skipped clarification.");
                        _messagePanel.ShowLoading();
                    });
                    // Skipping follows the same pattern with a different summary, and onSkip is
                    // called instead of onSubmit.
                    onSkip?.Invoke();
                }, document);
            });
        }

        // Replaces an open clarification form with a summary line.
        public void DismissClarification(string summary)
        {
            // Used when the run moves on without the form, so the question form does not stay
            // open.
            Application.Instance?.AsyncInvoke(() =>
            {
                _messagePanel.ReplaceClarificationWithSummary(summary);
            });
        }

        // ── Build card forwarders (marshalled to the UI thread) ──
        public void RenderBuildCard(string runId)
        {
            // Each build-card forwarder only dispatches to the panel. Run ids, indexes and text
            // pass through unchanged, and matching them to cards is left to the panel.
            Application.Instance?.AsyncInvoke(() =>
            {
                _messagePanel.RenderBuildCard(runId);
            });
        }

        /// <summary>
        /// Steps and note are handed over as given; the list is not copied before dispatch.
        /// </summary>
        public void RenderBuildPlan(string runId,
            System.Collections.Generic.IReadOnlyList<BuildCardPlanStep> steps, string note)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.RenderBuildPlan(runId, steps, note));
        }

        public void MarkPlanUpdated(string runId, string note)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.MarkPlanUpdated(runId, note));
        }

        public void RevisePlan(string runId,
            System.Collections.Generic.IReadOnlyList<BuildCardPlanStep> steps)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.RevisePlan(runId, steps));
        }

        public void SetBuildStepAgent(string runId, int index, string kind)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.SetBuildStepAgent(runId, index, kind));
        }

        public void UpdateBuildStepState(string runId, int index, string state, string sub)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.UpdateBuildStepState(runId, index, state, sub));
        }

        /// <summary>
        /// attempt separates repeated passes of the same step index.
        /// </summary>
        public void AddPass(string runId, int index, int attempt, string label)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.AddPass(runId, index, attempt, label));
        }

        public void AddPassChip(string runId, int index, int attempt, string toolName)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.AddPassChip(runId, index, attempt, toolName));
        }

        public void AddPlanChip(string runId, int index, string toolName)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.AddPlanChip(runId, index, toolName));
        }

        public void SetPlanMessage(string runId, int index, string message)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.SetPlanMessage(runId, index, message));
        }

        public void MarkStepFix(string runId, int index)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.MarkStepFix(runId, index));
        }

        public void SetPassMessage(string runId, int index, int attempt, string message)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.SetPassMessage(runId, index, attempt, message));
        }

        public void SetPassResult(string runId, int index, int attempt, string text)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.SetPassResult(runId, index, attempt, text));
        }

        public void FinishBuildCard(string runId, bool success, string summary)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.FinishBuildCard(runId, success, summary));
        }

        public void RemoveBuildStepsFrom(string runId, int fromIndex)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.RemoveBuildStepsFrom(runId, fromIndex));
        }

        public void TruncateChatFrom(string anchorDomId)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.TruncateChatFrom(anchorDomId));
        }

        public void TruncateChatAfter(string anchorDomId)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.TruncateChatAfter(anchorDomId));
        }

        public void SetComposerText(string text)
        {
            Application.Instance?.AsyncInvoke(() =>
                _messagePanel.SetComposerText(text));
        }

        /// <summary>
        /// Unlike the other forwarders, this calls the panel directly without AsyncInvoke, so it
        /// must be called on the UI thread.
        /// </summary>
        public void MarkAttachmentDeleted(string fileId)
        {
            // Badge state is owned by the WebView composer chips.
            _messagePanel?.MarkAttachmentDeleted(fileId);
        }

        /// <summary>
        /// Re-renders the chips from the session list, or an empty list if the session is null.
        /// </summary>
        public void RefreshContextFileChips()
        {
            Application.Instance?.AsyncInvoke(() =>
                RefreshChips(_session?.SessionFiles ?? new List<AttachedFileInfo>()));
        }

        /// <summary>
        /// Redraws the panel from the session list. It clears only messages, not chips or overlays.
        /// </summary>
        public void RebuildMessageView()
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                // ClearMessages, not Clear, is used, so the rest of the panel state is kept.
                _messagePanel.ClearMessages();
                foreach (var msg in _session.Messages)
                    _messagePanel.AddMessage(msg, dismissLoading: true);
                // After a rebuild no message is treated as still streaming, and the length warning
                // may appear again.
                _currentAssistantMessage = null;
                _conversationLengthNoticeShown = false;
            });
        }

        public void UpdateSelectionCount(int count)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                // The count is stored for OnModeChanged and SendMessage before the panel shows it
                // for the current mode.
                _lastSelectionCount = count;
                _messagePanel.SetSelectionCount(count, CurrentMode);
            });
        }

        public void FocusInput()
        {
            // Not marshalled; callers must already be on the UI thread.
            _messagePanel.FocusComposer();
        }

        /// <summary>
        /// Update the UI to reflect the current login state
        /// </summary>
        public void UpdateLoginState()
        {
            // Re-reads local key storage, the same check BuildUI uses, and pushes the result to
            // the page.
            bool isLoggedIn = ApiKeyManager.HasStoredApiKey();
            _messagePanel.SetLoginState(isLoggedIn);
        }

        // ── Demo harness ──
        public void DemoSetInputText(string text)
        {
            // Demo helper that fills the composer text the same way SetComposerText does.
            Application.Instance?.AsyncInvoke(() => _messagePanel.SetComposerText(text));
        }
        public void DemoSetFileChips(List<AttachedFileInfo> files)
        {
            // A null list shows no chips; the list is not added to _session.SessionFiles.
            Application.Instance?.AsyncInvoke(() => RefreshChips(files ?? new List<AttachedFileInfo>()));
        }
        public void DemoResizeWindow(string mode)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                // "wide" gives 800x800 and "narrow" gives 350x300. Any other value, including
                // null, gives the default 470x550.
                switch (mode)
                {
                    case "wide": Size = MaxFormSize; break;
                    case "narrow": Size = MinFormSize; break;
                    default: Size = DefaultSize; break;
                }
                // The web content re-measures after each programmatic resize, as it does on Shown.
                _messagePanel.NotifyResized();
            });
        }

        // ── Authentication Methods ──
        private void OnUserIconClicked(object sender, EventArgs e)
        {
            // The user icon toggles: from chat it opens login, and from any other view it returns
            // to chat.
            if (_currentView == ChatView.Chat)
                ShowLoginView();
            else
                ShowChatView();
        }

        public void ShowLoginView()
        {
            // Dispatched so it can be called from outside the UI thread, for example when a
            // request needs the user to sign in.
            Application.Instance?.AsyncInvoke(() =>
            {
                // Already on the login screen: a second controller is never created.
                if (_currentView == ChatView.Login)
                    return;

                // An authentication flow already running elsewhere blocks a second login screen.
                if (AuthenticationManager.Instance.IsLoginFlowActive)
                    return;

                // The view is set before the controller starts, so handlers it raises at once see
                // Login.
                _currentView = ChatView.Login;
                bool isLoggedIn = ApiKeyManager.HasStoredApiKey();
                // Each visit creates a new controller; DisposeWebLoginController removes the
                // previous one when leaving.
                _webLoginController = new WebLoginController(_messagePanel, isLoggedIn);
                _webLoginController.LoginSuccess += OnLoginSuccess;
                _webLoginController.BackToChat += OnBackToChat;
                _webLoginController.FeedbackRequested += OnLoginFeedbackRequested;
                _webLoginController.SignOutRequested += OnSignOut;
                // ProfileUpdated re-raises AccountViewOpened, the same event fired when the view
                // opens.
                _webLoginController.ProfileUpdated += (s, e) => AccountViewOpened?.Invoke(this, EventArgs.Empty);
                _webLoginController.Start();
                // Raised after Start, so subscribers react once the controller is running.
                AccountViewOpened?.Invoke(this, EventArgs.Empty);
            });
        }

        public void ShowProfileCompletionView(PluginProfileStatus status)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                // Ignored if the account screen is already open or a login flow is active, like
                // the login guards.
                if (_currentView == ChatView.Account) return;
                if (AuthenticationManager.Instance.IsLoginFlowActive) return;

                _currentView = ChatView.Account;
                // The profile status decides what the controller asks for; the form just hosts it.
                _webAccountController = new WebAccountController(_messagePanel, status);
                _webAccountController.ProfileCompleted += OnAccountProfileCompleted;
                _webAccountController.BackToChat += OnBackToChat;
                // Finishing the profile returns to chat through OnAccountProfileCompleted.
                _webAccountController.Start();
            });
        }

        private void ShowChatView()
        {
            // Returning to chat when already there does nothing, not even a refocus.
            if (_currentView == ChatView.Chat) return;

            _currentView = ChatView.Chat;
            // All three controllers are disposed because only one can be alive; each dispose does
            // nothing when its field is null.
            DisposeWebLoginController();
            DisposeWebFeedbackController();
            DisposeWebAccountController();

            // Focus returns to the composer after the overlays are hidden.
            _messagePanel.FocusComposer();
        }

        /// <summary>
        /// Unhooks the four named handlers before disposing, so a late event from the controller
        /// cannot reach this form.
        /// </summary>
        private void DisposeWebLoginController()
        {
            if (_webLoginController == null) return;
            _webLoginController.LoginSuccess -= OnLoginSuccess;
            _webLoginController.BackToChat -= OnBackToChat;
            _webLoginController.FeedbackRequested -= OnLoginFeedbackRequested;
            _webLoginController.SignOutRequested -= OnSignOut;
            _webLoginController.Dispose();
            _webLoginController = null;
            // HideAuth is called only when a controller existed, so an idle call changes no DOM.
            _messagePanel.HideAuth();
        }

        /// <summary>
        /// Removes the account controller in the same way, ending with HideAuth, which the login
        /// screen also uses.
        /// </summary>
        private void DisposeWebAccountController()
        {
            if (_webAccountController == null) return;
            _webAccountController.ProfileCompleted -= OnAccountProfileCompleted;
            _webAccountController.BackToChat -= OnBackToChat;
            _webAccountController.Dispose();
            _webAccountController = null;
            _messagePanel.HideAuth();
        }

        /// <summary>
        /// The pending prompt is not resent; the system message asks the user to send it again.
        /// </summary>
        private void OnAccountProfileCompleted(object sender, EventArgs e)
        {
            ShowChatView();
            // AddMessage dispatches, so the message lands after the view switch on the UI thread.
            AddMessage(new ChatMessage(MessageRole.System, "Thanks — your profile is complete. Please re-send your prompt to continue."));
        }

        /// <summary>
        /// Unlike the other two, this ends with HideFeedback, since feedback has its own overlay.
        /// </summary>
        private void DisposeWebFeedbackController()
        {
            if (_webFeedbackController == null) return;
            _webFeedbackController.BackToChat -= OnWebFeedbackBackToChat;
            _webFeedbackController.AuthenticationRequired -= OnWebFeedbackAuthRequired;
            _webFeedbackController.Dispose();
            _webFeedbackController = null;
            _messagePanel.HideFeedback();
        }

        /// <summary>
        /// The view is not changed here, so the login screen stays open after success.
        /// </summary>
        private void OnLoginSuccess(object sender, string apiKey)
        {
            // The key is stored first; the UI shows signed-in only if storing worked.
            if (ApiKeyManager.StoreApiKey(apiKey))
            {
                DevelopmentLogger.LogInfo("ChatWindowForm", "Login succeeded; API key stored");
                // The signed-in state is updated before dev mode and environment reporting, which
                // need authentication.
                _messagePanel.SetLoginState(true);
                // Admin status is not fetched here, so the dev-mode flag reflects whatever was
                // already resolved.
                RefreshDevModeAffordance();
                // Report OS / Rhino / GH to the backend now that auth is live.
                EnvironmentReporter.ReportIfChanged();
            }
            else
            {
                DevelopmentLogger.LogWarning("ChatWindowForm", "Failed to store API key locally");
                // A failed save is shown in the chat as an error message; the page stays signed
                // out.
                AddMessage(new ChatMessage(MessageRole.Error, "Login succeeded but the API key could not be saved locally. Please try again."));
            }
        }

        private void OnSignOut(object sender, EventArgs e)
        {
            // The UI shows signed-out only if the stored key was actually removed.
            if (ApiKeyManager.RemoveApiKey())
            {
                DevelopmentLogger.LogInfo("ChatWindowForm", "User signed out; API key removed");
                _messagePanel.SetLoginState(false);
                // Admin status is cleared locally, so dev-mode UI goes away without a backend
                // call.
                AuthenticationManager.SetAdminStatus(false);
                RefreshDevModeAffordance();
            }
            else
            {
                DevelopmentLogger.LogWarning("ChatWindowForm", "Failed to remove API key on sign-out");
                // If removal fails, the page keeps its signed-in state and the user is told to
                // retry.
                AddMessage(new ChatMessage(MessageRole.Error, "Could not fully sign out — the saved login could not be removed. Please try again."));
            }
        }

        /// <summary>
        /// Shared by the login and account controllers; returning to chat disposes whichever one is
        /// active.
        /// </summary>
        private void OnBackToChat(object sender, EventArgs e)
        {
            ShowChatView();
        }

        private void OnLoginFeedbackRequested(object sender, EventArgs e)
        {
            ShowFeedbackView();
        }

        private void ShowFeedbackView()
        {
            // Dispatched because the welcome card and the login screen can both request feedback.
            Application.Instance?.AsyncInvoke(() =>
            {
                // A second feedback request while the screen is open is ignored.
                if (_currentView == ChatView.Feedback)
                    return;

                // Coming from login, that controller is disposed first so its screen is hidden
                // before feedback starts.
                if (_currentView == ChatView.Login)
                    DisposeWebLoginController();

                _currentView = ChatView.Feedback;
                // The controller shares the same web panel, and its events are unhooked in
                // DisposeWebFeedbackController.
                _webFeedbackController = new WebFeedbackController(_messagePanel);
                _webFeedbackController.BackToChat += OnWebFeedbackBackToChat;
                _webFeedbackController.AuthenticationRequired += OnWebFeedbackAuthRequired;
                _webFeedbackController.Start();
            });
        }

        private void OnWebFeedbackBackToChat(object sender, EventArgs e)
        {
            ShowChatView();
        }

        /// <summary>
        /// Feedback needs a signed-in user. The feedback screen is closed and login opens in its
        /// place.
        /// </summary>
        private void OnWebFeedbackAuthRequired(object sender, EventArgs e)
        {
            DisposeWebFeedbackController();
            // Set by hand because the feedback controller is already gone; ShowLoginView then
            // moves the view to Login.
            _currentView = ChatView.Chat;
            ShowLoginView();
        }

        // ── Step Revert ──
        private void OnStepRevertRequested(string runId, int index)
        {
            // Logs the request, then passes it outward unchanged; the revert itself belongs to the
            // subscriber.
            DevelopmentLogger.LogInfo("ChatWindowForm", $"Step revert requested for run {runId} step {index}");
            StepRevertRequested?.Invoke(this, new StepRevertEventArgs(runId, index));
        }

        // ── Response Rating ──
        private void OnResponseRated(string runId, bool isPositive)
        {
            // Logs the rating as "up" or "down", then forwards the raw boolean.
            DevelopmentLogger.LogInfo("ChatWindowForm", $"Response rated for run {runId}: {(isPositive ? "up" : "down")}");
            ResponseRated?.Invoke(runId, isPositive);
        }

        // ── Welcome Card Feedback ──
        private void OnWelcomeFeedbackRequested()
        {
            // The welcome card's feedback link opens the same feedback screen as the login page.
            ShowFeedbackView();
        }

        // ── Event Handlers ──
        private void OnModeChanged(object sender, ChatMode newMode)
        {
            // The count is stored but shown per mode, so a mode change redraws it with the last
            // known value.
            _messagePanel.SetSelectionCount(_lastSelectionCount, newMode);
        }

        // ── File Events ──
        private void OnFilesAttached(string[] filePaths)
        {
            // _session.SessionFiles is the source of truth; the panel is a pure
            // display synced via RefreshChips/ClearChips.
            Task.Run(async () =>
            {
                // All files are handled one after another in a single background task, so uploads
                // run in sequence, not in parallel.
                foreach (var filePath in filePaths)
                {
                    var fileName = Path.GetFileName(filePath);
                    // The size is read from disk before the type check, so rejected files still
                    // show their size.
                    var sizeBytes = new FileInfo(filePath).Length;

                    // Unsupported types get an error chip and are never uploaded.
                    if (!ChatComposerState.IsSupportedFile(filePath))
                    {
                        var rejected = new AttachedFileInfo
                        {
                            FileName = fileName,
                            FilePath = filePath,
                            SizeBytes = sizeBytes,
                            IsUploading = false,
                            ErrorMessage = "Unsupported file type. Allowed: " + ChatComposerState.SupportedExtensionsLabel
                        };
                        Application.Instance?.AsyncInvoke(() =>
                        {
                            _session.SessionFiles.Add(rejected);
                            RefreshChips(_session.SessionFiles);
                        });
                        // Moves on to the next file; a rejected file does not stop the rest.
                        continue;
                    }

                    // The chip starts as uploading. This same object is later updated in place, so
                    // the final refresh shows the result without replacing it.
                    var fileInfo = new AttachedFileInfo
                    {
                        FileName = fileName,
                        FilePath = filePath,
                        SizeBytes = sizeBytes,
                        IsUploading = true
                    };
                    // Images get a thumbnail data URL, built with 240 as the size argument, so the
                    // chip can show a preview while uploading.
                    if (ChatComposerState.IsImageFile(filePath))
                        fileInfo.ThumbnailDataUrl = ImageThumbnailHelper.TryBuildDataUrl(filePath, 240);
                    // The chip is added on the UI thread before the upload starts, so the user
                    // sees it at once.
                    Application.Instance?.AsyncInvoke(() =>
                    {
                        _session.SessionFiles.Add(fileInfo);
                        RefreshChips(_session.SessionFiles);
                    });

                    try
                    {
                        using (var client = new BackendApiClient())
                        {
                            // For a new chat the id is still empty, and the backend may return one
                            // with the upload.
                            var uploadResponse = await client.UploadFileAsync(filePath, _session.ConversationId);

                            if (uploadResponse.Success)
                            {
                                fileInfo.FileId = uploadResponse.FileId;
                                fileInfo.IsUploaded = true;
                                fileInfo.IsUploading = false;

                                // Only the first successful upload of a new chat adopts the
                                // returned id; later files in this loop see it already set.
                                if (string.IsNullOrEmpty(_session.ConversationId) && !string.IsNullOrEmpty(uploadResponse.ConversationId))
                                {
                                    // Invoke, not AsyncInvoke, blocks until the id is stored, so
                                    // the next file in the loop uploads to the same conversation.
                                    Application.Instance?.Invoke(() => { _session.ConversationId = uploadResponse.ConversationId; });
                                }
                            }
                            else
                            {
                                // A failed response becomes an error chip, using the backend's
                                // message or "Upload failed".
                                fileInfo.IsUploading = false;
                                fileInfo.ErrorMessage = uploadResponse.ErrorMessage ?? "Upload failed";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A thrown error also becomes an error chip instead of stopping the loop.
                        fileInfo.IsUploading = false;
                        fileInfo.ErrorMessage = $"Upload error: {ex.Message}";
                    }

                    // One refresh per file shows that file's final state.
                    Application.Instance?.AsyncInvoke(() => RefreshChips(_session.SessionFiles));
                }
            });
        }

        private void OnCaptureViewportRequested(object sender, EventArgs e)
        {
            // Capture is blocked during a run, like paste and drop.
            if (_session.IsProcessing) return;

            var doc = RhinoDoc.ActiveDoc;
            var view = doc?.Views?.ActiveView;
            // No open document or active view logs a warning, and nothing is attached.
            if (view == null)
            {
                DevelopmentLogger.LogWarning("ChatWindowForm", "Capture viewport requested but no active Rhino view is available.");
                return;
            }

            System.Drawing.Bitmap bitmap;
            try
            {
                // Capture runs on the calling thread; only saving to disk is moved off it.
                bitmap = view.CaptureToBitmap();
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ChatWindowForm", "Failed to capture viewport: " + ex.Message);
                return;
            }

            // A null bitmap is treated like a failed capture.
            if (bitmap == null)
            {
                DevelopmentLogger.LogWarning("ChatWindowForm", "Viewport capture returned a null bitmap.");
                return;
            }

            // The timestamp goes down to milliseconds, so captures taken close together get
            // different temp names.
            var tempPath = Path.Combine(Path.GetTempPath(), $"viewport-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");

            // The PNG is written off the UI thread, and the using block disposes the bitmap after
            // saving.
            Task.Run(() =>
            {
                try
                {
                    using (bitmap)
                    {
                        bitmap.Save(tempPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // Route through the same attach path as paste/drop so the capture
                    // becomes a normal attachment (single upload path).
                    Application.Instance?.AsyncInvoke(() => OnFilesAttached(new[] { tempPath }));
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogError("ChatWindowForm", $"Failed to save viewport screenshot to '{tempPath}': {ex.Message}");
                }
            });
        }

        // ---- Web composer bridge (see ChatWebViewPanel.OnBridgeMessage) ----

        private void OnWebImagePasted(string dataUrl)
        {
            // Busy sessions ignore pastes, so nothing is attached while a command runs.
            if (_session.IsProcessing) return;
            // dataUrl = "data:image/<subtype>;base64,<data>"
            if (string.IsNullOrEmpty(dataUrl)) return;
            // The header is everything before the first comma and the base64 body is everything
            // after it.
            int comma = dataUrl.IndexOf(',');
            // No comma, or a comma at index 0, means there is no header, and the paste is ignored.
            if (comma <= 0) return;
            string header = dataUrl.Substring(0, comma);
            string base64 = dataUrl.Substring(comma + 1);
            // "data:image/jpeg;base64,…" gives .jpg and "data:image/webp;…" gives .webp. Any other
            // subtype is saved with a .png name.
            string ext = header.IndexOf("image/jpeg", StringComparison.OrdinalIgnoreCase) >= 0 ? ".jpg"
                       : header.IndexOf("image/webp", StringComparison.OrdinalIgnoreCase) >= 0 ? ".webp"
                       : ".png";
            // The millisecond timestamp keeps back-to-back pastes from overwriting each other.
            var tempPath = Path.Combine(Path.GetTempPath(),
                $"clipboard-{DateTime.Now:yyyyMMdd-HHmmss-fff}{ext}");
            Task.Run(() =>
            {
                try
                {
                    // Invalid base64 throws here and is only logged, so no chip appears.
                    var bytes = Convert.FromBase64String(base64);
                    File.WriteAllBytes(tempPath, bytes);
                    // The attach step goes back through the UI thread, because OnFilesAttached
                    // reads the session.
                    Application.Instance?.AsyncInvoke(() => OnFilesAttached(new[] { tempPath }));
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogError("ChatWindowForm", $"Failed to decode/save pasted image to '{tempPath}': {ex.Message}");
                }
            });
        }

        private void ShowWebFilePicker()
        {
            // The picker is not opened during a run.
            if (_session.IsProcessing) return;
            // The first filter merges both extension lists, so the default view shows every
            // supported file.
            var dialog = new OpenFileDialog
            {
                MultiSelect = true,
                Title = "Attach files to conversation",
                Filters =
                {
                    new FileFilter("Supported Files",
                        ChatComposerState.SupportedTextExtensions.Concat(ChatComposerState.SupportedImageExtensions).ToArray()),
                    new FileFilter("Text/Code Files", ChatComposerState.SupportedTextExtensions),
                    new FileFilter("Image Files", ChatComposerState.SupportedImageExtensions)
                }
            };
            // ShowDialog(this) makes the dialog modal to the chat window.
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                var paths = dialog.Filenames.ToArray();
                // Cancelling or choosing nothing attaches nothing.
                if (paths.Length > 0)
                    OnFilesAttached(paths);
            }
        }

        // ---- DOM chip strip bridge (these mutate _session.SessionFiles) ----

        private void RemoveWebFile(string key)
        {
            // An empty key is ignored; so is a key that matches no file.
            if (string.IsNullOrEmpty(key)) return;
            // FileKey is computed for each session file and compared with the key from the page.
            var hit = _session.SessionFiles.FirstOrDefault(f => ChatWebViewPanel.FileKey(f) == key);
            // Removal goes through OnFileRemoveRequested, which also deletes the backend copy.
            if (hit != null) OnFileRemoveRequested(hit);
        }

        private void OnWebFilesDropped(System.Collections.Generic.List<ChatWebViewPanel.WebDroppedFile> files)
        {
            // Drops during a run are ignored, like paste.
            if (_session.IsProcessing) return;
            if (files == null || files.Count == 0) return;
            // Write each dropped file to a temp dir, then route through the SAME
            // OnFilesAttached upload path as the file picker.
            Task.Run(() =>
            {
                string tempDir;
                try
                {
                    // A new folder per drop keeps same-named files from different drops apart.
                    // Within one drop, a later file with the same name overwrites the earlier one.
                    tempDir = Path.Combine(Path.GetTempPath(), "AntDrop-" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                    Directory.CreateDirectory(tempDir);
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogError("ChatWindowForm", "drop: temp dir failed: " + ex.Message);
                    return;
                }

                var paths = new System.Collections.Generic.List<string>();
                foreach (var f in files)
                {
                    // Entries with no data are skipped.
                    if (string.IsNullOrEmpty(f?.DataUrl)) continue;
                    int comma = f.DataUrl.IndexOf(',');
                    // Entries without a usable header are skipped, like pasted images.
                    if (comma <= 0) continue;
                    try
                    {
                        // Only the part after the first comma is decoded; the MIME header is not
                        // used to pick an extension.
                        byte[] bytes = Convert.FromBase64String(f.DataUrl.Substring(comma + 1));
                        // The dropped name is cleaned so it cannot leave the temp folder or
                        // contain invalid characters.
                        string targetPath = Path.Combine(tempDir, MakeSafeFileName(f.Name));
                        File.WriteAllBytes(targetPath, bytes);
                        paths.Add(targetPath);
                    }
                    catch (Exception ex)
                    {
                        // One bad file is logged and skipped; the rest of the drop still attaches.
                        DevelopmentLogger.LogError("ChatWindowForm", "drop: decode/write '" + f?.Name + "' failed: " + ex.Message);
                    }
                }
                // Only files that were written reach OnFilesAttached, in a single batch on the UI
                // thread.
                if (paths.Count > 0)
                    Application.Instance?.AsyncInvoke(() => OnFilesAttached(paths.ToArray()));
            });
        }

        /// <summary>
        /// Null or whitespace names become "file". Each invalid character is replaced with '_', so
        /// on Windows "a:b.txt" becomes "a_b.txt".
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "file";
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        // Rejected attachments are shown as an error chip.
        private void OnWebAttachRejected(string fileName, string reason)
        {
            // A missing name is shown as "file".
            string name = string.IsNullOrWhiteSpace(fileName) ? "file" : fileName;
            // Only "too-large" has its own text. Any other reason, including null, gets the
            // generic message.
            string msg = reason == "too-large"
                ? "File is too large (max 10 MB)."
                : "File could not be attached.";
            // No FileId is set, so OnFileRemoveRequested only drops this chip locally.
            _session.SessionFiles.Add(new AttachedFileInfo { FileName = name, IsUploading = false, ErrorMessage = msg });
            RefreshChips(_session.SessionFiles);
        }

        // Single choke point for the composer's file strip.
        private void RefreshChips(System.Collections.Generic.List<AttachedFileInfo> files)
        { _messagePanel?.SetFileChips(files); _messagePanel?.SetFileThumbnails(files); }

        /// <summary>
        /// Clears only the displayed chips; the session list is not touched here.
        /// </summary>
        private void ClearChips()
        { _messagePanel?.ClearFileChips(); }

        private void OnFileRemoveRequested(AttachedFileInfo file)
        {
            // Local state mutation first, then sync the displayed chips.
            _session.SessionFiles.Remove(file);
            // The chip disappears at once, before any backend work.
            RefreshChips(_session.SessionFiles);

            // Only files the backend accepted have a FileId; local-only or failed chips are just
            // dropped.
            if (!string.IsNullOrEmpty(file.FileId))
            {
                // The backend delete runs in the background and any failure is ignored, so the
                // chip is gone locally either way.
                Task.Run(async () =>
                {
                    try
                    {
                        using (var client = new BackendApiClient())
                        {
                            await client.DeleteFileAsync(file.FileId);
                        }
                    }
                    catch { }
                });
            }
        }

        // ── Composer events wired from the WebView prompt/mode bridge ──
        private void OnWebPromptSubmitted(string text, ChatMode mode)
        {
            // A prompt sent during a run is dropped here, and nothing is queued.
            if (_session.IsProcessing) return;
            // The mode shown in the page wins over the composer's, so the send uses what the user
            // saw.
            _composer.CurrentMode = mode;
            // Recorded before sending, so the slash command is saved even if the send returns
            // early.
            _composer.RecordSlashCommand(text);
            SendMessage(text);
        }

        // ── Message Sending ──
        private void SendMessage(string text)
        {
            // Repeats the busy check, so SendMessage is guarded on its own.
            if (_session.IsProcessing) return;

            // The mode is read once, so the user message and the CommandSubmission always carry
            // the same mode.
            var requestMode = _composer.CurrentMode;

            var userMessage = new ChatMessage(MessageRole.User, text, requestMode);

            // Only uploaded files not yet sent go with this message, and marking them IsInContext
            // attaches each file to one user message. For example, with A uploaded and new, B
            // uploaded and sent earlier, and C still uploading, only A is attached.
            var newFiles = _session.SessionFiles.Where(f => f.IsUploaded && !f.IsInContext).ToList();
            if (newFiles.Count > 0)
            {
                userMessage.Attachments = newFiles;
                foreach (var file in newFiles)
                    file.IsInContext = true;
            }

            // Plugin selection is optional context: only attach to the message when
            // the user has actually selected something.
            var selectedPlugins = _composer.GetSelectedPluginInfos();
            // The plugin list is set only when at least one plugin is selected.
            if (selectedPlugins.Count > 0) userMessage.SelectedPlugins = selectedPlugins;

            // Component count is only meaningful with a live selection.
            if (_lastSelectionCount > 0)
                userMessage.SelectedComponentCount = _lastSelectionCount;

            // The message goes into the session before the panel, matching AddMessage's order.
            _session.AddMessage(userMessage);
            _messagePanel.AddMessage(userMessage, dismissLoading: true);

            // Refreshing after the IsInContext changes lets the chips show the new state.
            RefreshChips(_session.SessionFiles);
            // Clearing the streamed message makes the reply to this prompt create a new assistant
            // message.
            _currentAssistantMessage = null;
            // ShowLoading queues its work, so IsProcessing becomes true after this method returns,
            // not before CommandRequested is raised.
            ShowLoading();

            // Raise event for orchestrator to handle
            CommandRequested?.Invoke(this, new CommandSubmission(requestMode, text));
        }

        // ── Form Lifecycle ──
        private void OnFormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Block the OS close so clicking X hides instead of destroying.
            e.Cancel = true;
            // Overlays close before hiding, so they are not left open when the window is shown
            // again.
            _messagePanel?.CloseOverlays();
            // The subscriber decides whether to hide or dispose the window.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        // Escape closes the window.
        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape is handled, and it is marked handled so it goes no further.
            if (e.Key == Keys.Escape)
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        }

        // ── Disposal ──
        public void Dispose()
        {
            // The theme subscription is removed first, so theme callbacks cannot reach a disposed
            // form.
            ChatThemeManager.Instance.ThemeChanged -= OnThemeChanged;

            // Dispose web controllers if active
            DisposeWebLoginController();
            // The login and feedback controllers are unhooked and disposed; each call does nothing
            // if no controller is alive.
            DisposeWebFeedbackController();

            // Removes the two composer handlers wired in WireEvents.
            if (_composer != null)
            {
                _composer.ModeChanged -= OnModeChanged;
                _composer.SelectedPluginsChanged -= OnSelectedPluginsChanged;
            }

            // Unwire chat panel events
            if (_messagePanel != null)
            {
                // Only these two named handlers are removed here; the rest of the panel wiring is
                // handled by DisposeEvents below.
                _messagePanel.StepRevertRequested -= OnStepRevertRequested;
                _messagePanel.ResponseRated -= OnResponseRated;
            }

            // Detach the panel's own event handlers before disposal.
            _messagePanel?.DisposeEvents();

            // The form's own handlers are removed before the base Dispose runs.
            Closing -= OnFormClosing;
            KeyDown -= OnFormKeyDown;
            base.Dispose();
        }

        /// <summary>
        /// Which screen the shared web panel shows. Each controller field is non-null only while
        /// its own Login, Feedback or Account view is active.
        /// </summary>
        private enum ChatView { Chat, Login, Feedback, Account }

        // Platform constant (resize gutter and native resize).
        private static readonly bool IsWindows = PlatformHelper.IsWindows;

        // Form dimensions: default, minimum and maximum.
        private static readonly Size DefaultSize = new(470, 550);
        /// <summary>
        /// Used as the native resize limits and by DemoResizeWindow's "narrow" and "wide" modes.
        /// </summary>
        private static readonly Size MinFormSize = new(350, 300);
        private static readonly Size MaxFormSize = new(800, 800);
    }
}
