/*
 * Hosts the chat interface as an HTML page inside an Eto WebView and translates between host code
 * and that page. Host code calls public methods that either build escaped JavaScript calls or
 * serialize anonymous objects to JSON and pass them to the bridge under a message name. The page
 * answers through bridge messages and requests. These are routed by type string, parsed into small
 * DTOs on the UI thread, and raised as .NET events or answered through Resolve. A local message
 * list mirrors what was rendered, and a group of clarification fields holds the callbacks of the
 * one pending form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.UI;
using GH_Plugin.InlineChat.Utils;
using GH_Plugin.InlineChat.SDK.Mappers;
using Grasshopper.Kernel;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// HTML/JS-based chat panel using WebView.
    /// </summary>
    public class ChatWebViewPanel : Panel
    {
        /// <summary>
        /// Both are created once in BuildUI and set to null by DisposeEvents. Most public methods
        /// use _bridge without a null check, so they must be called before DisposeEvents.
        /// </summary>
        private WebView _webView;
        private WebViewBridge _bridge;
        /// <summary>
        /// Mirror of the messages sent to the page, in display order. UpdateMessageContent and
        /// MarkAttachmentDeleted search it by id, and UpdateLastAssistantMessage replaces an entry
        /// in it by index.
        /// </summary>
        private readonly List<ChatMessage> _messages = new List<ChatMessage>();
        /// <summary>
        /// True only between ShowLoading and the next RemoveLoadingIndicator, so the page receives
        /// at most one hideLoading() for each showLoading().
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Index in _messages of the assistant message that UpdateLastAssistantMessage may replace,
        /// or -1 when the next update must append. AddMessage, AddClarificationForm, Clear and
        /// ClearMessages reset it to -1.
        /// </summary>
        private int _lastAssistantIndex = -1;
        /// <summary>
        /// State of the one pending clarification form, set together by AddClarificationForm and
        /// nulled together by ClearClarificationState. RemoveClarificationForm reads a null
        /// _clarificationQuestions as no form being shown.
        /// </summary>
        private List<ClarificationQuestion> _clarificationQuestions;
        private string _clarificationContext;
        private Action<Dictionary<string, ClarificationAnswer>> _clarificationOnSubmit;
        private Action _clarificationOnSkip;
        /// <summary>
        /// Document read by CaptureComponentSelection; while no form is pending it is null and a
        /// capture reports zero selected objects.
        /// </summary>
        private GH_Document _clarificationDocument;
        /// <summary>
        /// Kept so DisposeEvents can delete the generated page file.
        /// </summary>
        private string _htmlFilePath;

        /// <summary>
        /// Each event below is raised inside Application.Instance.AsyncInvoke, so handlers run on
        /// the Eto UI thread, and none fires when no Application instance exists.
        /// </summary>
        public event Action<string, int> StepRevertRequested;
        public event Action<string, bool> ResponseRated;
        public event Action FeedbackRequested;
        public event Action NewChatRequested;
        public event Action HistoryRequested;
        public event Action ThemeToggleRequested;
        public event Action UserRequested;
        public event Action CloseWindowRequested;
        public event Action BeginDragRequested;
        public event Action<string, ChatMode> PromptSubmitted;
        public event Action<ChatMode> ModeChangeRequested;
        public event Action ComposerEscapePressed;
        public event Action CancelRequested;
        public event Action HistoryResetRequested;
        public event Action<string> ImagePasted;
        public event Action FilesPickRequested;
        public event Action ViewportCaptureRequested;
        public event Action<string> FileRemoveByKeyRequested;
        public event Action ContextIndicatorRequested;
        public event Action<List<WebDroppedFile>> FilesDropped;
        public event Action<string, string> AttachRejected;
        public event Action<string> PluginRemoveRequested;
        public event Action PluginPickerRequested;
        public event Action<string> WebConversationSelected;
        public event Action<string> WebConversationDeleteRequested;
        public event Action<string> WebContextFileDeleteRequested;
        public event Action<string, bool> WebPluginToggled;
        public event Action<string, string> AuthActionReceived;
        public event Action<string, string> FeedbackActionReceived;

        /// <summary>
        /// Answer the page's historyPrev and historyNext requests. The returned object is
        /// serialized as the reply, and the previous-entry provider receives the composer's current
        /// draft text.
        /// </summary>
        public Func<string, object> HistoryPrevProvider { get; set; }
        public Func<object> HistoryNextProvider { get; set; }

        /// <summary>
        /// The panel takes the theme background before BuildUI creates the WebView. Subscribing to
        /// the singleton theme manager keeps this panel referenced until DisposeEvents unsubscribes
        /// it.
        /// </summary>
        public ChatWebViewPanel()
        {
            var theme = ChatThemeManager.Instance.Colors;
            BackgroundColor = theme.PanelBackground;

            BuildUI();
            ChatThemeManager.Instance.ThemeChanged += OnThemeChanged;
        }

        private void BuildUI()
        {
            // The bridge handlers are attached before the page URL is set, so they are in place
            // before the page can send anything.
            _webView = new WebView();
            _webView.BackgroundColor = ChatThemeManager.Instance.Colors.PanelBackground;

            _bridge = new WebViewBridge(_webView);
            _bridge.MessageReceived += OnBridgeMessage;
            _bridge.RequestReceived += OnBridgeRequest;
            _bridge.CopyRequested += OnCopyRequested;
            _bridge.FeedbackRequested += OnBridgeFeedbackRequested;

            // The assets are extracted and the cache directory is created first, because the HTML
            // is written into that directory and loaded from it.
            ChatAssetExtractor.EnsureExtracted();

            var theme = ChatThemeManager.Instance.Colors;
            string cacheDir = Path.Combine(PlatformHelper.GetPluginDataDirectory(), "ChatCache");

            if (!Directory.Exists(cacheDir))
                Directory.CreateDirectory(cacheDir);

            // WriteWebAssets writes the theme-dependent files into the cache directory. The HTML
            // receives the dark flag, the logo URI (null when it can't be resolved) and whether
            // development logging is on.
            ChatHtmlBuilder.WriteWebAssets(cacheDir, theme);
            var html = ChatHtmlBuilder.BuildChatHtml(ChatThemeManager.Instance.IsDark, ResolveLogoUri(), DevelopmentLogger.IsDevelopmentLoggingEnabled);

            // The page is written as UTF-8 under a fixed name, so each new panel overwrites
            // chat.html, and the WebView loads it from its absolute file path.
            _htmlFilePath = Path.Combine(cacheDir, "chat.html");
            File.WriteAllText(_htmlFilePath, html, System.Text.Encoding.UTF8);
            _webView.Url = new Uri(_htmlFilePath);

            Content = _webView;
        }

        /// <summary>
        /// Appends the message to the mirror and renders it through JavaScript calls whose string
        /// arguments are single-quoted after EscapeForJs. Adding any message ends the replaceable
        /// assistant entry, so a following UpdateLastAssistantMessage appends instead of replacing.
        /// With dismissLoading false, the loading indicator stays as it is.
        /// </summary>
        public void AddMessage(ChatMessage message, bool dismissLoading = true)
        {
            if (dismissLoading) RemoveLoadingIndicator();
            _lastAssistantIndex = -1;

            _messages.Add(message);

            var escapedContent = EscapeForJs(message.Content ?? "");
            // The mode is sent upper-case, or empty when absent, and the role lower-case.
            // hasDefChanges is emitted as a bare JavaScript boolean, not a quoted string.
            var escapedMode = message.Mode.HasValue ? message.Mode.Value.ToString().ToUpper() : "";
            var roleStr = message.Role.ToString().ToLower();
            var hasDefChanges = message.HasDefinitionChanges ? "true" : "false";

            _bridge.ExecuteScriptAsync($"addMessage('{EscapeForJs(message.Id)}', '{roleStr}', '{escapedContent}', '{escapedMode}', {hasDefChanges})");

            if (message.Attachments != null && message.Attachments.Count > 0)
            {
                // Only attachments with IsUploaded get badges. Names and ids are joined with '|'
                // in the same order so the page can pair them by position: a.png with id f1 and
                // b.pdf with no id give 'a.png|b.pdf' and 'f1|'.
                var uploadedFiles = message.Attachments.Where(f => f.IsUploaded).ToList();
                if (uploadedFiles.Count > 0)
                {
                    var names = string.Join("|", uploadedFiles.Select(f => f.FileName));
                    var ids = string.Join("|", uploadedFiles.Select(f => f.FileId ?? ""));
                    _bridge.ExecuteScriptAsync($"addFileBadges('{EscapeForJs(message.Id)}', '{EscapeForJs(names)}', '{EscapeForJs(ids)}')");
                }
            }

            // A badge is added only for a positive count; a null or zero count adds nothing.
            if (message.SelectedComponentCount.HasValue && message.SelectedComponentCount.Value > 0)
                _bridge.ExecuteScriptAsync($"addSelectionBadge('{EscapeForJs(message.Id)}', {message.SelectedComponentCount.Value})");

            if (message.SelectedPlugins != null && message.SelectedPlugins.Count > 0)
            {
                // Plugin badges use the same '|' pairing, with a null display name sent as empty
                // and each colour as #RRGGBB from ColorToHex.
                var names = string.Join("|", message.SelectedPlugins.Select(p => p.DisplayName ?? ""));
                var dots = string.Join("|", message.SelectedPlugins.Select(p => ColorToHex(p.DotColor)));
                _bridge.ExecuteScriptAsync($"addPluginBadges('{EscapeForJs(message.Id)}', '{EscapeForJs(names)}', '{EscapeForJs(dots)}')");
            }
        }

        /// <summary>
        /// A null or empty runId sends nothing to the page.
        /// </summary>
        public void AddFeedbackPrompt(string runId)
        {
            if (string.IsNullOrEmpty(runId))
                return;
            _bridge.ExecuteScriptAsync("addFeedbackPrompt('" + EscapeForJs(runId) + "')");
        }

        /// <summary>
        /// Any shown indicator is hidden first, so two showLoading() calls always have a
        /// hideLoading() between them and _isLoading tracks the latest one.
        /// </summary>
        public void ShowLoading()
        {
            RemoveLoadingIndicator();
            _isLoading = true;
            _bridge.ExecuteScriptAsync("showLoading()");
        }

        /// <summary>
        /// Does nothing unless ShowLoading ran since the last removal, so the many methods that
        /// dismiss the indicator defensively send no repeated hideLoading() calls.
        /// </summary>
        public void RemoveLoadingIndicator()
        {
            if (!_isLoading) return;

            _isLoading = false;
            _bridge.ExecuteScriptAsync("hideLoading()");
        }

        /// <summary>
        /// The mirror is updated only if a message with this id exists, but updateMessage() is sent
        /// to the page either way. Null content becomes an empty string in both places.
        /// </summary>
        public void UpdateMessageContent(string messageId, string newContent)
        {
            if (string.IsNullOrEmpty(messageId)) return;

            var message = _messages.FirstOrDefault(m => m.Id == messageId);
            if (message != null)
                message.Content = newContent ?? "";

            var escapedContent = EscapeForJs(newContent ?? "");
            _bridge.ExecuteScriptAsync($"updateMessage('{EscapeForJs(messageId)}', '{escapedContent}')");
        }

        /// <summary>
        /// Replaces the tracked assistant message when there is one: the old entry is removed from
        /// the mirror and the page, then the new one is appended and tracked. With [user,
        /// assistant] and index 1, the old reply is removed, the update is appended, and the index
        /// is 1 again.
        /// </summary>
        public void UpdateLastAssistantMessage(ChatMessage updatedMessage)
        {
            RemoveLoadingIndicator();

            if (_lastAssistantIndex >= 0 && _lastAssistantIndex < _messages.Count)
            {
                var oldId = _messages[_lastAssistantIndex].Id;
                _messages.RemoveAt(_lastAssistantIndex);
                _bridge.ExecuteScriptAsync($"removeMessage('{EscapeForJs(oldId)}')");
            }

            _messages.Add(updatedMessage);
            // The new entry is always last, so the index is the list length minus one.
            _lastAssistantIndex = _messages.Count - 1;

            var escapedContent = EscapeForJs(updatedMessage.Content ?? "");
            _bridge.ExecuteScriptAsync($"addMessage('{EscapeForJs(updatedMessage.Id)}', 'assistant', '{escapedContent}', '')");
        }

        /// <summary>
        /// A null list is sent as an empty cards array, so the page always receives a cards
        /// property.
        /// </summary>
        public void ShowWelcomeCards(List<WelcomeCardData> cards)
        {
            var json = JsonConvert.SerializeObject(new { cards = cards ?? new List<WelcomeCardData>() });
            _bridge.Dispatch("renderWelcomeCards", json);
        }

        /// <summary>
        /// Only one clarification form is kept. A previous form is removed from the page and its
        /// callbacks are dropped before the new callbacks and document are stored. These callbacks
        /// run later, when the page reports a submit or a skip.
        /// </summary>
        public void AddClarificationForm(List<ClarificationQuestion> questions, string context,
            Action<Dictionary<string, ClarificationAnswer>> onSubmit, Action onSkip, GH_Document document = null)
        {
            RemoveLoadingIndicator();
            RemoveClarificationForm();
            _lastAssistantIndex = -1;

            _clarificationQuestions = questions;
            _clarificationContext = context;
            _clarificationOnSubmit = onSubmit;
            _clarificationOnSkip = onSkip;
            _clarificationDocument = document;

            // Null questions go out as an empty array and null context as an empty string.
            var json = JsonConvert.SerializeObject(new { questions = questions ?? new List<ClarificationQuestion>(), context = context ?? "" });
            _bridge.Dispatch("showClarification", json);
        }

        /// <summary>
        /// Unlike RemoveClarificationForm, this dispatches removeClarification even when no form
        /// state is held. It then records the summary as a System message in the mirror and renders
        /// it with the role 'system'.
        /// </summary>
        public void ReplaceClarificationWithSummary(string summaryText)
        {
            ClearClarificationState();
            _bridge.Dispatch("removeClarification", null);

            var msg = new ChatMessage(MessageRole.System, summaryText);
            _messages.Add(msg);
            var escaped = EscapeForJs(summaryText ?? "");
            _bridge.ExecuteScriptAsync($"addMessage('{EscapeForJs(msg.Id)}', 'system', '{escaped}', '')");
        }

        /// <summary>
        /// Clear and ClearMessages reset the same local state: the loading flag, the clarification
        /// callbacks, the mirror and the tracked assistant index. They differ only in the page
        /// function they call, clearAll() or clearMessages().
        /// </summary>
        public void Clear()
        {
            RemoveLoadingIndicator();
            ClearClarificationState();
            _messages.Clear();
            _lastAssistantIndex = -1;
            _bridge.ExecuteScriptAsync("clearAll()");
        }

        public void ClearMessages()
        {
            RemoveLoadingIndicator();
            ClearClarificationState();
            _messages.Clear();
            _lastAssistantIndex = -1;
            _bridge.ExecuteScriptAsync("clearMessages()");
        }

        public void NotifyResized()
        {
        }

        /// <summary>
        /// The mode goes out as its enum name, the same form that ParseMode accepts when the page
        /// sends a mode back.
        /// </summary>
        public void SetSelectionCount(int count, ChatMode mode)
        {
            var json = JsonConvert.SerializeObject(new { count = count, mode = mode.ToString() });
            _bridge.Dispatch("setSelectionCount", json);
        }

        public void SetLoginState(bool loggedIn)
        {
            _bridge.Dispatch("setLoginState", JsonConvert.SerializeObject(new { loggedIn = loggedIn }));
        }

        /// <summary>
        /// A null response sends nothing. Missing Ant or Llm sections are sent with null status
        /// fields instead of being omitted.
        /// </summary>
        public void SetBackendHealth(BackendHealthResponse health)
        {
            if (health == null) return;
            var json = JsonConvert.SerializeObject(new
            {
                status = health.Status,
                ant = new { status = health.Ant?.Status },
                llm = new { status = health.Llm?.Status, message = health.Llm?.Message }
            });
            _bridge.Dispatch("setBackendHealth", json);
        }

        /// <summary>
        /// usageJson is forwarded unparsed, so it must already be valid JSON for the page. Null or
        /// empty input, or a disposed bridge, sends nothing.
        /// </summary>
        public void SetUsage(string usageJson)
        {
            if (_bridge == null || string.IsNullOrEmpty(usageJson)) return;
            _bridge.Dispatch("usageUpdated", usageJson);
        }

        /// <summary>
        /// OnThemeChanged also calls this after updating the colours, so the page gets both the new
        /// palette and the dark flag.
        /// </summary>
        public void SetThemeMode(bool isDark)
        {
            _bridge.Dispatch("setThemeMode", JsonConvert.SerializeObject(new { isDark = isDark }));
        }

        public void SetDevMode(bool enabled)
        {
            if (_bridge == null) return;
            _bridge.Dispatch("setDevMode", JsonConvert.SerializeObject(new { enabled = enabled }));
        }

        public void SetComposerProcessing(bool processing)
        {
            _bridge.Dispatch("setComposerProcessing", JsonConvert.SerializeObject(new { processing = processing }));
        }

        public void ResetComposer()
        {
            _bridge.Dispatch("resetComposer", null);
        }

        public void FocusComposer()
        {
            _bridge.Dispatch("focusComposer", null);
        }

        public void SetComposerText(string text)
        {
            _bridge.Dispatch("setComposerText", JsonConvert.SerializeObject(new { text = text ?? "" }));
        }

        public void SetComposerMode(ChatMode mode)
        {
            _bridge.Dispatch("setComposerMode", JsonConvert.SerializeObject(new { mode = mode.ToString() }));
        }

        /// <summary>
        /// Each chip carries its FileKey, and a removeFile message from the page returns that key
        /// through FileRemoveByKeyRequested, so host code can find the file again.
        /// </summary>
        public void SetFileChips(List<AttachedFileInfo> files)
        {
            var chips = (files ?? new List<AttachedFileInfo>()).Select(f => new
            {
                key = FileKey(f),
                name = f.FileName,
                uploading = f.IsUploading,
                uploaded = f.IsUploaded,
                error = f.HasError,
                errorMessage = f.ErrorMessage,
                inContext = f.IsInContext,
                expired = f.IsExpired
            });
            _bridge.Dispatch("setFileChips", JsonConvert.SerializeObject(new { files = chips }));
        }

        public void ClearFileChips()
        {
            _bridge.Dispatch("clearFileChips", null);
        }

        /// <summary>
        /// Each thumbnail is stored under both the file's FileKey and its FileId, so the page can
        /// look it up by either one. A file with path C:\a.png and id f1 yields two entries with
        /// the same data URL. Files without a thumbnail are skipped, and a later file with the same
        /// key overwrites an earlier one.
        /// </summary>
        public void SetFileThumbnails(IEnumerable<AttachedFileInfo> files)
        {
            var thumbs = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var f in files ?? Enumerable.Empty<AttachedFileInfo>())
            {
                if (f == null || string.IsNullOrEmpty(f.ThumbnailDataUrl)) continue;
                var key = FileKey(f);
                if (!string.IsNullOrEmpty(key)) thumbs[key] = f.ThumbnailDataUrl;
                if (!string.IsNullOrEmpty(f.FileId)) thumbs[f.FileId] = f.ThumbnailDataUrl;
            }
            _bridge.Dispatch("setFileThumbnails", JsonConvert.SerializeObject(new { thumbs = thumbs }));
        }

        /// <summary>
        /// hasPlugins is sent as given, whether or not the selected list is empty. A null list is
        /// sent as an empty array.
        /// </summary>
        public void SetSelectedPlugins(bool hasPlugins, IReadOnlyList<PluginInfo> selected)
        {
            var chips = (selected ?? new List<PluginInfo>()).Select(p => new
            {
                id = p.Id,
                name = p.DisplayName,
                dot = ColorToHex(p.DotColor)
            });
            _bridge.Dispatch("setSelectedPlugins", JsonConvert.SerializeObject(new { hasPlugins = hasPlugins, selected = chips }));
        }

        // The key the JS markers use: path first, then fileId, then name.
        internal static string FileKey(AttachedFileInfo f) => f?.FilePath ?? f?.FileId ?? f?.FileName ?? "";

        /// <summary>
        /// Timestamps use the round-trip 'o' format with the invariant culture, so the page
        /// receives ISO 8601 strings whatever the user's locale is.
        /// </summary>
        public void SetHistory(IEnumerable<ConversationListItem> items)
        {
            var conversations = (items ?? Enumerable.Empty<ConversationListItem>()).Select(c => new
            {
                id = c.Id,
                title = c.Title,
                messageCount = c.MessageCount,
                lastMessageAt = c.LastMessageAt.ToString("o", CultureInfo.InvariantCulture)
            });
            _bridge.Dispatch("setHistory", JsonConvert.SerializeObject(new { conversations = conversations }));
        }

        /// <summary>
        /// Files are sorted by upload time, oldest first, before serializing. Sizes are sent as raw
        /// byte counts.
        /// </summary>
        public void SetContextFiles(IEnumerable<ConversationFileResponse> files)
        {
            var list = (files ?? Enumerable.Empty<ConversationFileResponse>())
                .OrderBy(f => f.UploadedAt)
                .Select(f => new
                {
                    id = f.Id,
                    name = f.FileName,
                    size = f.OriginalSizeBytes,
                    uploadedAt = f.UploadedAt.ToString("o", CultureInfo.InvariantCulture),
                    expired = f.IsExpired
                });
            _bridge.Dispatch("setContextFiles", JsonConvert.SerializeObject(new { files = list }));
        }

        /// <summary>
        /// Selection is matched against ids ignoring case, so 'Abc' in selectedIds marks plugin
        /// 'abc' as selected. Null selectedIds marks none.
        /// </summary>
        public void SetPluginCatalog(IReadOnlyList<PluginInfo> all, IEnumerable<string> selectedIds)
        {
            var selected = new HashSet<string>(selectedIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var list = (all ?? new List<PluginInfo>()).Select(p => new
            {
                id = p.Id,
                name = p.DisplayName,
                color = ColorToHex(p.DotColor),
                selected = selected.Contains(p.Id),
                deepSupport = p.DeepSupport,
                supportNote = p.SupportNote
            });
            _bridge.Dispatch("setPluginCatalog", JsonConvert.SerializeObject(new { plugins = list }));
        }

        public void CloseOverlays()
        {
            _bridge.Dispatch("closeOverlays", null);
        }

        /// <summary>
        /// The build-card methods below address a card by runId and a step within it by index, and
        /// send their values through unchanged apart from turning null text into empty strings.
        /// Whether that card or step exists is left to the page.
        /// </summary>
        public void RenderBuildCard(string runId)
        {
            _bridge.Dispatch("renderBuildCard", JsonConvert.SerializeObject(new { runId = runId }));
        }

        public void RenderBuildPlan(string runId, IReadOnlyList<BuildCardPlanStep> steps, string note)
        {
            var list = (steps ?? new List<BuildCardPlanStep>()).Select(s => new { kind = s.Kind, label = s.Label });
            _bridge.Dispatch("renderBuildPlan", JsonConvert.SerializeObject(new { runId = runId, steps = list, note = note ?? "" }));
        }

        public void MarkPlanUpdated(string runId, string note)
        {
            _bridge.Dispatch("markPlanUpdated", JsonConvert.SerializeObject(new { runId = runId, note = note ?? "" }));
        }

        public void RevisePlan(string runId, IReadOnlyList<BuildCardPlanStep> steps)
        {
            var list = (steps ?? new List<BuildCardPlanStep>()).Select(s => new { kind = s.Kind, label = s.Label });
            _bridge.Dispatch("revisePlan", JsonConvert.SerializeObject(new { runId = runId, steps = list }));
        }

        public void SetBuildStepAgent(string runId, int index, string kind)
        {
            _bridge.Dispatch("setBuildStepAgent", JsonConvert.SerializeObject(new { runId = runId, index = index, kind = kind ?? "" }));
        }

        public void UpdateBuildStepState(string runId, int index, string state, string sub)
        {
            // A null state is sent as 'pending' instead of empty.
            _bridge.Dispatch("updateBuildStepState", JsonConvert.SerializeObject(new { runId = runId, index = index, state = state ?? "pending", sub = sub ?? "" }));
        }

        /// <summary>
        /// attempt identifies a pass within one step. AddPassChip, SetPassMessage and SetPassResult
        /// address the same pass by runId, index and attempt.
        /// </summary>
        public void AddPass(string runId, int index, int attempt, string label)
        {
            _bridge.Dispatch("addPass", JsonConvert.SerializeObject(new { runId = runId, index = index, attempt = attempt, label = label ?? "" }));
        }

        public void AddPassChip(string runId, int index, int attempt, string toolName)
        {
            _bridge.Dispatch("addPassChip", JsonConvert.SerializeObject(new { runId = runId, index = index, attempt = attempt, toolName = toolName ?? "" }));
        }

        public void AddPlanChip(string runId, int index, string toolName)
        {
            _bridge.Dispatch("addPlanChip", JsonConvert.SerializeObject(new { runId = runId, index = index, toolName = toolName ?? "" }));
        }

        public void SetPlanMessage(string runId, int index, string message)
        {
            _bridge.Dispatch("setPlanMessage", JsonConvert.SerializeObject(new { runId = runId, index = index, message = message ?? "" }));
        }

        public void MarkStepFix(string runId, int index)
        {
            _bridge.Dispatch("markStepFix", JsonConvert.SerializeObject(new { runId = runId, index = index }));
        }

        public void SetPassMessage(string runId, int index, int attempt, string message)
        {
            _bridge.Dispatch("setPassMessage", JsonConvert.SerializeObject(new { runId = runId, index = index, attempt = attempt, message = message ?? "" }));
        }

        public void SetPassResult(string runId, int index, int attempt, string text)
        {
            _bridge.Dispatch("setPassResult", JsonConvert.SerializeObject(new { runId = runId, index = index, attempt = attempt, text = text ?? "" }));
        }

        public void FinishBuildCard(string runId, bool success, string summary)
        {
            _bridge.Dispatch("finishBuildCard", JsonConvert.SerializeObject(new { runId = runId, success = success, summary = summary ?? "" }));
        }

        public void RemoveBuildStepsFrom(string runId, int fromIndex)
        {
            _bridge.Dispatch("removeBuildStepsFrom", JsonConvert.SerializeObject(new { runId = runId, fromIndex = fromIndex }));
        }

        /// <summary>
        /// TruncateChatFrom and TruncateChatAfter both ignore a null or empty anchor, and neither
        /// changes the local mirror in _messages.
        /// </summary>
        public void TruncateChatFrom(string anchorDomId)
        {
            if (string.IsNullOrEmpty(anchorDomId)) return;
            _bridge.Dispatch("truncateChatFrom", JsonConvert.SerializeObject(new { anchorDomId = anchorDomId }));
        }

        public void TruncateChatAfter(string anchorDomId)
        {
            if (!string.IsNullOrEmpty(anchorDomId)) _bridge.Dispatch("truncateChatAfter", JsonConvert.SerializeObject(new { anchorDomId = anchorDomId }));
        }

        /// <summary>
        /// traceJson is embedded as a string property, so the page receives it encoded twice and
        /// must parse the trace field itself. Blank traces send nothing.
        /// </summary>
        public void ReplayBuildCard(string runId, string traceJson)
        {
            if (string.IsNullOrWhiteSpace(traceJson))
                return;
            _bridge.Dispatch("replayBuildCard", JsonConvert.SerializeObject(new { runId = runId, trace = traceJson }));
        }

        /// <summary>
        /// The auth JSON is passed through unparsed and unchecked.
        /// </summary>
        public void SetAuthState(string json) { _bridge.Dispatch("setAuthState", json); }
        public void SetAuthStatus(string json) { _bridge.Dispatch("setAuthStatus", json); }
        public void HideAuth() { _bridge.Dispatch("hideAuth", null); }
        public void ShowFeedback() { _bridge.Dispatch("showFeedback", null); }
        /// <summary>
        /// An absent error or success text is sent as an empty string, so the page always receives
        /// all three fields.
        /// </summary>
        public void SetFeedbackStatus(string error = null, bool submitting = false, string success = null)
        { _bridge.Dispatch("setFeedbackStatus", JsonConvert.SerializeObject(new { error = error ?? "", submitting = submitting, success = success ?? "" })); }
        public void HideFeedback() { _bridge.Dispatch("hideFeedback", null); }

        /// <summary>
        /// Converts the extracted logo's file path to an absolute file URI. A missing path or any
        /// exception yields null, which BuildChatHtml then receives as the logo argument.
        /// </summary>
        private static string ResolveLogoUri()
        {
            try
            {
                var logoPath = ChatAssetExtractor.GetAssetPath("AntIconCircle.png");
                return string.IsNullOrEmpty(logoPath) ? null : new Uri(logoPath).AbsoluteUri;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The refresh is queued onto the UI thread with AsyncInvoke. It updates the panel and
        /// WebView backgrounds, then the page colours through updateTheme(), then the dark flag.
        /// Without an Application instance nothing is refreshed.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                var theme = ChatThemeManager.Instance.Colors;
                BackgroundColor = theme.PanelBackground;
                if (_webView != null) _webView.BackgroundColor = theme.PanelBackground;

                // The theme JSON is escaped into a single-quoted JavaScript string literal, so
                // updateTheme receives it as text.
                var themeJson = EscapeForJs(ChatHtmlBuilder.BuildThemeUpdateJson(theme));
                _bridge.ExecuteScriptAsync($"updateTheme('{themeJson}')");
                SetThemeMode(ChatThemeManager.Instance.IsDark);
            });
        }

        /// <summary>
        /// Any type starting with 'auth' or 'feedback' (ordinal, case-sensitive) is forwarded whole
        /// with its raw payload before the switch is reached. Every other type goes to a parser or
        /// straight to a parameterless event, and unknown or null types are ignored.
        /// </summary>
        private void OnBridgeMessage(string type, string payloadJson)
        {
            if (type != null && type.StartsWith("auth", StringComparison.Ordinal))
            {
                Eto.Forms.Application.Instance?.AsyncInvoke(() =>
                {
                    AuthActionReceived?.Invoke(type, payloadJson);
                });
                return;
            }
            if (type != null && type.StartsWith("feedback", StringComparison.Ordinal))
            {
                Eto.Forms.Application.Instance?.AsyncInvoke(() =>
                {
                    FeedbackActionReceived?.Invoke(type, payloadJson);
                });
                return;
            }
            switch (type)
            {
                case "clarificationSubmit":
                    OnClarificationSubmitted(payloadJson);
                    break;

                case "clarificationSkip":
                    OnClarificationSkipped();
                    break;

                case "revertStep":
                    OnRevertStep(payloadJson);
                    break;

                case "rateResponse":
                    OnRateResponse(payloadJson);
                    break;

                case "newChat":
                    // Events without a payload are also raised through AsyncInvoke, so every event
                    // from this panel runs on the UI thread.
                    Application.Instance?.AsyncInvoke(() => NewChatRequested?.Invoke());
                    break;

                case "openHistory":
                    Application.Instance?.AsyncInvoke(() => HistoryRequested?.Invoke());
                    break;

                case "toggleTheme":
                    Application.Instance?.AsyncInvoke(() => ThemeToggleRequested?.Invoke());
                    break;

                case "openUser":
                    Application.Instance?.AsyncInvoke(() => UserRequested?.Invoke());
                    break;

                case "closeWindow":
                    Application.Instance?.AsyncInvoke(() => CloseWindowRequested?.Invoke());
                    break;

                case "beginDrag":
                    Application.Instance?.AsyncInvoke(() => BeginDragRequested?.Invoke());
                    break;

                case "submitPrompt":
                    OnComposerSubmit(payloadJson);
                    break;

                case "modeChange":
                    OnComposerModeChange(payloadJson);
                    break;

                case "composerEscape":
                    Application.Instance?.AsyncInvoke(() => ComposerEscapePressed?.Invoke());
                    break;

                case "cancelCommand":
                    Application.Instance?.AsyncInvoke(() => CancelRequested?.Invoke());
                    break;

                case "historyReset":
                    Application.Instance?.AsyncInvoke(() => HistoryResetRequested?.Invoke());
                    break;

                case "pasteImage":
                    OnComposerPasteImage(payloadJson);
                    break;

                case "pickFiles":
                    Application.Instance?.AsyncInvoke(() => FilesPickRequested?.Invoke());
                    break;

                case "captureViewport":
                    Application.Instance?.AsyncInvoke(() => ViewportCaptureRequested?.Invoke());
                    break;

                case "removeFile":
                    OnComposerRemoveFile(payloadJson);
                    break;

                case "openContextFiles":
                    Application.Instance?.AsyncInvoke(() => ContextIndicatorRequested?.Invoke());
                    break;

                case "dropFiles":
                    OnComposerDropFiles(payloadJson);
                    break;

                case "attachRejected":
                    OnComposerAttachRejected(payloadJson);
                    break;

                case "removePlugin":
                    OnComposerRemovePlugin(payloadJson);
                    break;

                case "openPluginPicker":
                    Application.Instance?.AsyncInvoke(() => PluginPickerRequested?.Invoke());
                    break;

                case "selectConversation":
                    OnWebId(payloadJson, id => WebConversationSelected?.Invoke(id));
                    break;

                case "deleteConversation":
                    OnWebId(payloadJson, id => WebConversationDeleteRequested?.Invoke(id));
                    break;

                case "deleteContextFile":
                    OnWebId(payloadJson, id => WebContextFileDeleteRequested?.Invoke(id));
                    break;

                case "togglePlugin":
                    OnComposerTogglePlugin(payloadJson);
                    break;

                // Script errors reported by the page are only logged as warnings and raise no
                // event.
                case "clienterror":
                    DevelopmentLogger.LogWarning("ChatWebViewPanel", "JS clienterror: " + payloadJson);
                    break;
            }
        }

        /// <summary>
        /// The lower-case property names mirror the keys in the page's JSON payloads. Json.NET
        /// matches names case-insensitively by default, so the PascalCase WebDroppedFile binds the
        /// same way.
        /// </summary>
        private sealed class ComposerSubmitDto
        {
            public string text { get; set; }
            public string mode { get; set; }
        }

        private sealed class ComposerModeDto
        {
            public string mode { get; set; }
        }

        private sealed class HistoryDraftDto
        {
            public string draft { get; set; }
        }

        private sealed class PasteImageDto
        {
            public string dataUrl { get; set; }
            public string mime { get; set; }
        }

        private sealed class RemoveFileDto
        {
            public string key { get; set; }
        }

        private sealed class DropFilesDto
        {
            public List<WebDroppedFile> files { get; set; }
        }

        /// <summary>
        /// Public because FilesDropped hands these objects to host code.
        /// </summary>
        public sealed class WebDroppedFile
        {
            public string Name { get; set; }
            public string DataUrl { get; set; }
        }

        private sealed class AttachRejectedDto
        {
            public string name { get; set; }
            public string reason { get; set; }
        }

        private sealed class RemovePluginDto
        {
            public string id { get; set; }
        }

        private sealed class IdDto
        {
            public string id { get; set; }
        }

        private sealed class TogglePluginDto
        {
            public string id { get; set; }
            public bool selected { get; set; }
        }

        private sealed class RevertStepDto
        {
            public string runId { get; set; }
            public int index { get; set; }
        }

        private sealed class RateResponseDto
        {
            public string runId { get; set; }
            public bool positive { get; set; }
        }

        /// <summary>
        /// The parsing handlers share one pattern. Each one parses on the UI thread inside
        /// AsyncInvoke, drops payloads that are null or lack the required field, and logs parse
        /// failures instead of throwing, so a malformed message from the page raises no event.
        /// </summary>
        private void OnComposerPasteImage(string payloadJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<PasteImageDto>(payloadJson);
                    if (dto == null || string.IsNullOrEmpty(dto.dataUrl)) return;
                    ImagePasted?.Invoke(dto.dataUrl);
                }
                catch (Exception ex) { LogError(nameof(OnComposerPasteImage), "Failed to parse paste payload: " + ex.Message); }
            });
        }

        private void OnComposerRemoveFile(string payloadJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<RemoveFileDto>(payloadJson);
                    if (dto != null && !string.IsNullOrEmpty(dto.key))
                        FileRemoveByKeyRequested?.Invoke(dto.key);
                }
                catch (Exception ex) { LogError(nameof(OnComposerRemoveFile), "Failed to parse remove payload: " + ex.Message); }
            });
        }

        private void OnComposerDropFiles(string payloadJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<DropFilesDto>(payloadJson);
                    if (dto?.files != null && dto.files.Count > 0)
                        FilesDropped?.Invoke(dto.files);
                }
                catch (Exception ex) { LogError(nameof(OnComposerDropFiles), "Failed to parse drop payload: " + ex.Message); }
            });
        }

        private void OnComposerAttachRejected(string payloadJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<AttachRejectedDto>(payloadJson);
                    // Only the DTO itself is checked, so name and reason may still be null when
                    // the event fires.
                    if (dto != null)
                        AttachRejected?.Invoke(dto.name, dto.reason);
                }
                catch (Exception ex) { LogError(nameof(OnComposerAttachRejected), "Failed to parse reject payload: " + ex.Message); }
            });
        }

        private void OnComposerRemovePlugin(string payloadJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<RemovePluginDto>(payloadJson);
                    if (dto != null && !string.IsNullOrEmpty(dto.id))
                        PluginRemoveRequested?.Invoke(dto.id);
                }
                catch (Exception ex) { LogError(nameof(OnComposerRemovePlugin), "Failed to parse removePlugin payload: " + ex.Message); }
            });
        }

        /// <summary>
        /// Shared by the conversation and context-file messages; the action runs only when a
        /// non-empty id is present.
        /// </summary>
        private void OnWebId(string payloadJson, Action<string> action)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<IdDto>(payloadJson);
                    if (dto != null && !string.IsNullOrEmpty(dto.id)) action(dto.id);
                }
                catch (Exception ex) { LogError("OnWebId", "Failed to parse overlay id payload: " + ex.Message); }
            });
        }

        private void OnRevertStep(string payloadJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<RevertStepDto>(payloadJson);
                    // index is an int, so a payload without it reports step 0.
                    if (dto != null && !string.IsNullOrEmpty(dto.runId))
                        StepRevertRequested?.Invoke(dto.runId, dto.index);
                }
                catch (Exception ex) { LogError(nameof(OnRevertStep), "Failed to parse revertStep payload: " + ex.Message); }
            });
        }

        private void OnRateResponse(string payloadJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<RateResponseDto>(payloadJson);
                    if (dto != null && !string.IsNullOrEmpty(dto.runId))
                        ResponseRated?.Invoke(dto.runId, dto.positive);
                }
                catch (Exception ex) { LogError(nameof(OnRateResponse), "Failed to parse rateResponse payload: " + ex.Message); }
            });
        }

        private void OnComposerTogglePlugin(string payloadJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<TogglePluginDto>(payloadJson);
                    if (dto != null && !string.IsNullOrEmpty(dto.id))
                        WebPluginToggled?.Invoke(dto.id, dto.selected);
                }
                catch (Exception ex) { LogError(nameof(OnComposerTogglePlugin), "Failed to parse togglePlugin payload: " + ex.Message); }
            });
        }

        /// <summary>
        /// Blank or whitespace-only text is dropped. Other text is forwarded as sent, without
        /// trimming, together with the mode parsed by ParseMode.
        /// </summary>
        private void OnComposerSubmit(string payloadJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<ComposerSubmitDto>(payloadJson);
                    if (dto == null || string.IsNullOrWhiteSpace(dto.text)) return;
                    PromptSubmitted?.Invoke(dto.text, ParseMode(dto.mode));
                }
                catch (Exception ex)
                {
                    LogError(nameof(OnComposerSubmit), "Failed to parse submit payload: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Unlike submit, a payload with no mode still raises ModeChangeRequested, with ParseMode's
        /// fallback of Ask.
        /// </summary>
        private void OnComposerModeChange(string payloadJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<ComposerModeDto>(payloadJson);
                    if (dto == null) return;
                    ModeChangeRequested?.Invoke(ParseMode(dto.mode));
                }
                catch (Exception ex)
                {
                    LogError(nameof(OnComposerModeChange), "Failed to parse mode payload: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Parses the enum name ignoring case. Null, empty or unknown text such as 'xyz' falls back
        /// to ChatMode.Ask, and numeric text is accepted by Enum.TryParse as an underlying value.
        /// </summary>
        private static ChatMode ParseMode(string s)
        {
            return Enum.TryParse(s, true, out ChatMode mode) ? mode : ChatMode.Ask;
        }

        /// <summary>
        /// Requests carry an id that the reply must be resolved against. Each handled type builds
        /// its reply on the UI thread and resolves it there. Unhandled types, and any request
        /// arriving when no Application instance exists, get no reply.
        /// </summary>
        private void OnBridgeRequest(string id, string type, string payloadJson)
        {
            switch (type)
            {
                case "captureSelection":
                    Application.Instance?.AsyncInvoke(() =>
                    {
                        var r = CaptureComponentSelection();
                        // The null check covers DisposeEvents running between queuing this
                        // callback and running it.
                        _bridge?.Resolve(id, JsonConvert.SerializeObject(r));
                    });
                    break;

                case "historyPrev":
                {
                    var app = Application.Instance; if (app == null) break;
                    app.AsyncInvoke(() =>
                    {
                        string draft = "";
                        // A malformed payload is treated as an empty draft, so the request is
                        // still answered.
                        try { draft = JsonConvert.DeserializeObject<HistoryDraftDto>(payloadJson)?.draft ?? ""; } catch { }
                        // Without a provider, or when it returns null, the page receives {text:
                        // null}. The historyNext fallback also sets shouldReset to true.
                        var r = HistoryPrevProvider?.Invoke(draft) ?? (object)new { text = (string)null };
                        _bridge?.Resolve(id, JsonConvert.SerializeObject(r));
                    });
                    break;
                }
                case "historyNext":
                {
                    var app = Application.Instance; if (app == null) break;
                    app.AsyncInvoke(() =>
                    {
                        var r = HistoryNextProvider?.Invoke() ?? (object)new { text = (string)null, shouldReset = true };
                        _bridge?.Resolve(id, JsonConvert.SerializeObject(r));
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// The callback is copied before the state is cleared and invoked afterwards, so it runs
        /// once and can open a new clarification form without that form being wiped. If the answers
        /// fail to parse, nothing is cleared and the form's callbacks stay in place.
        /// </summary>
        private void OnClarificationSubmitted(string answersJson)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    var answers = JsonConvert.DeserializeObject<Dictionary<string, ClarificationAnswer>>(answersJson);
                    var submit = _clarificationOnSubmit;
                    ClearClarificationState();
                    submit?.Invoke(answers);
                }
                catch (Exception ex)
                {
                    LogError("OnClarificationSubmitted", "Failed to parse answers: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Same copy, clear, invoke order as submit. With no pending form the copied callback is
        /// null and only the already empty state is cleared.
        /// </summary>
        private void OnClarificationSkipped()
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                var onSkip = _clarificationOnSkip;
                ClearClarificationState();
                onSkip?.Invoke();
            });
        }

        /// <summary>
        /// Every path returns the same three-field shape, with zero and empty strings when no
        /// document is stored, nothing is selected, or an exception occurs. graphData is the
        /// selection's schema as JSON, taken from a graph built with the minimal configuration.
        /// </summary>
        private object CaptureComponentSelection()
        {
            if (_clarificationDocument == null)
                return new { selectedCount = 0, summary = "", graphData = "" };

            try
            {
                var selected = DocumentMapper.GetSelectedObjects(_clarificationDocument);
                if (selected == null || selected.Count == 0)
                    return new { selectedCount = 0, summary = "", graphData = "" };

                var builder = new GraphNetworkBuilder(_clarificationDocument, GraphNetworkBuildConfig.Minimal);
                var network = builder.Build("", selected);
                var schema = GraphNetworkSchemaExtractor.ExtractSchema(network);
                var graphData = GraphNetworkSchemaExtractor.ToJson(schema);

                // The summary lists up to three non-empty names and counts the rest, so names A to
                // E give 'A, B, C +2 more'. Unnamed objects are left out of the summary but still
                // counted in selectedCount: five selected with one unnamed gives 'A, B, C +1 more'
                // and a selectedCount of 5.
                var names = selected.Select(obj => ComponentMapper.GetName(obj)).Where(n => !string.IsNullOrEmpty(n)).ToList();
                var summary = names.Count <= 3
                    ? string.Join(", ", names)
                    : string.Join(", ", names.Take(3)) + " +" + (names.Count - 3) + " more";

                return new { selectedCount = selected.Count, summary = summary, graphData = graphData };
            }
            catch (Exception ex)
            {
                LogError("CaptureComponentSelection", "Failed to capture selection: " + ex.Message);
                return new { selectedCount = 0, summary = "", graphData = "" };
            }
        }

        /// <summary>
        /// Clears IsInContext on every mirrored attachment with this file id across all messages,
        /// then updates the matching badges on the page. A null or empty id changes nothing.
        /// </summary>
        public void MarkAttachmentDeleted(string fileId)
        {
            if (string.IsNullOrEmpty(fileId)) return;
            foreach (var msg in _messages)
            {
                if (msg.Attachments == null) continue;
                foreach (var att in msg.Attachments.Where(a => a.FileId == fileId))
                    att.IsInContext = false;
            }
            _bridge.ExecuteScriptAsync($"markFileBadgeDeleted('{EscapeForJs(fileId)}')");
        }

        private void OnBridgeFeedbackRequested()
        {
            Application.Instance?.AsyncInvoke(() => FeedbackRequested?.Invoke());
        }

        /// <summary>
        /// The clipboard is written on the UI thread; on failure the copy is dropped and the error
        /// logged.
        /// </summary>
        private void OnCopyRequested(string text)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    new Clipboard().Text = text;
                }
                catch (Exception ex)
                {
                    LogError(nameof(OnCopyRequested), "Clipboard copy failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Acts only while _clarificationQuestions is set, so with no pending form nothing is sent
        /// to the page.
        /// </summary>
        private void RemoveClarificationForm()
        {
            if (_clarificationQuestions == null)
                return;

            ClearClarificationState();
            _bridge.Dispatch("removeClarification", null);
        }

        /// <summary>
        /// Drops the callbacks and the document reference without touching the page. Callers that
        /// also want the form gone must dispatch removeClarification themselves.
        /// </summary>
        private void ClearClarificationState()
        {
            _clarificationQuestions = null;
            _clarificationContext = null;
            _clarificationOnSubmit = null;
            _clarificationOnSkip = null;
            _clarificationDocument = null;
        }

        /// <summary>
        /// Uses the byte components and drops alpha: red 255, green 128, blue 0 gives '#FF8000'.
        /// </summary>
        private static string ColorToHex(Color color)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", color.Rb, color.Gb, color.Bb);
        }

        /// <summary>
        /// Prepares text for a single- or double-quoted JavaScript string literal. Backslash, both
        /// quote kinds, newline, carriage return and tab are escaped, NUL characters are removed,
        /// and everything else is copied unchanged. The text don't becomes don\'t, and a line break
        /// becomes a backslash followed by n. Null or empty input returns an empty string.
        /// </summary>
        internal static string EscapeForJs(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new System.Text.StringBuilder(text.Length + 16);
            foreach (var c in text)
            {
                switch (c)
                {
                    case '\0':   break;
                    case '\\':   sb.Append("\\\\"); break;
                    case '\'':   sb.Append("\\'"); break;
                    case '"':    sb.Append("\\\""); break;
                    case '\n':   sb.Append("\\n"); break;
                    case '\r':   sb.Append("\\r"); break;
                    case '\t':   sb.Append("\\t"); break;
                    default:     sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every error is logged under the ChatWebViewPanel source, prefixed with the reporting
        /// member's name.
        /// </summary>
        private static void LogError(string source, string message)
        {
            DevelopmentLogger.LogError("ChatWebViewPanel", $"{source}: {message}");
        }

        /// <summary>
        /// Unsubscribes from the theme manager and the bridge, disposes the bridge and releases the
        /// WebView reference. Safe to call more than once.
        /// </summary>
        public void DisposeEvents()
        {
            // The handlers are removed before the bridge is disposed, and the field is nulled.
            // SetUsage, SetDevMode and the queued request callbacks check for that null.
            ChatThemeManager.Instance.ThemeChanged -= OnThemeChanged;
            if (_bridge != null)
            {
                _bridge.MessageReceived -= OnBridgeMessage;
                _bridge.RequestReceived -= OnBridgeRequest;
                _bridge.CopyRequested -= OnCopyRequested;
                _bridge.FeedbackRequested -= OnBridgeFeedbackRequested;
                _bridge.Dispose();
                _bridge = null;
            }
            if (_webView != null)
            {
                // Setting Url to null is attempted and any exception is ignored, since the
                // reference is dropped either way.
                try { _webView.Url = null; } catch { }
                _webView = null;
            }
            // Best-effort cleanup of the cached HTML file
            try { if (!string.IsNullOrEmpty(_htmlFilePath) && File.Exists(_htmlFilePath)) File.Delete(_htmlFilePath); } catch { }
        }
    }
}
