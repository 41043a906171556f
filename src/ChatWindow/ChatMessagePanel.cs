/*
 * Shows a scrolling chat transcript: each ChatMessage is turned into a control by MessageRenderer
 * at a width taken from the scroll area, and the messages and their controls are kept in two
 * parallel lists with matching indexes. RebuildLayout replaces the whole StackLayout, putting the
 * welcome cards first, then the message controls, then any clarification form. The loading
 * indicator is only appended to the live stack, so it disappears on the next rebuild. Theme
 * changes and NotifyResized re-render everything at the current width and recreate the welcome
 * cards and the form from their saved arguments. Scroll moves are posted through
 * Application.AsyncInvoke so they run after the new layout is in place.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using GH_Plugin.InlineChat.UI;

namespace GH_Plugin.InlineChat.ChatWindow
{
    public class ChatMessagePanel : Panel
    {
        private Scrollable _scrollable;
        private StackLayout _messageStack;
        /// <summary>
        /// Controls rendered for _messages, index for index; both lists must change together, since
        /// ReRenderAllMessages rebuilds this list from _messages alone.
        /// </summary>
        private readonly List<Control> _renderedControls = new List<Control>();
        private readonly List<ChatMessage> _messages = new List<ChatMessage>();
        /// <summary>
        /// Placeholder shown while a reply is pending; it is not part of _messages, and
        /// RebuildLayout does not lay it out.
        /// </summary>
        private Control _loadingControl;
        private Control _clarificationFormControl;
        /// <summary>
        /// Index in both lists of the assistant message that UpdateLastAssistantMessage replaces;
        /// -1 means the next update appends instead.
        /// </summary>
        private int _lastAssistantIndex = -1;

        // Clarification controls 재생성용 저장
        private List<ClarificationQuestion> _clarificationQuestions;
        private string _clarificationContext;
        private Action<Dictionary<string, ClarificationAnswer>> _clarificationOnSubmit;
        private Action _clarificationOnSkip;
        /// <summary>
        /// Non-null while the welcome cards are to be shown; RebuildLayout places them above all
        /// messages.
        /// </summary>
        private Control _welcomeCards;

        public ChatMessagePanel()
        {
            var colors = ChatThemeManager.Instance.Colors;
            BackgroundColor = colors.PanelBackground;
            BuildUI();

            // Subscribed after BuildUI so the handler always finds _scrollable; the singleton
            // keeps calling this panel until DisposeEvents removes the handler.
            ChatThemeManager.Instance.ThemeChanged += OnThemeChanged;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Posted to the UI thread so the rebuild runs there, whichever thread raised
            // ThemeChanged.
            Application.Instance?.AsyncInvoke(() =>
            {
                var colors = ChatThemeManager.Instance.Colors;

                BackgroundColor = colors.PanelBackground;
                _scrollable.BackgroundColor = colors.PanelBackground;

                // 현재 스크롤 위치 보존하면서 재렌더링
                ReRenderAllMessages(preserveScrollPosition: true);

                // Welcome Cards 재생성
                if (_welcomeCards != null)
                {
                    int width = GetAvailableWidth();
                    _welcomeCards = MessageRenderer.RenderAllWelcomeCards(width);
                    RebuildLayout();
                }

                // Clarification Form 재생성
                if (_clarificationFormControl != null && _clarificationQuestions != null)
                {
                    int width = GetAvailableWidth();
                    // Rebuilt from the saved questions and callbacks because the existing form
                    // control was rendered with the previous colors.
                    _clarificationFormControl = ClarificationRenderer.RenderClarificationPanel(
                        _clarificationQuestions, _clarificationContext, width,
                        _clarificationOnSubmit, _clarificationOnSkip);
                    RebuildLayout();
                    ScrollToBottom();
                }
            });
        }

        private void ReRenderAllMessages(bool preserveScrollPosition = false)
        {
            // 스크롤 위치 저장
            Eto.Drawing.Point savedScrollPosition = Eto.Drawing.Point.Empty;
            if (preserveScrollPosition)
            {
                // Reading the position can throw; the failure is swallowed and the top-left origin
                // is restored instead.
                try
                {
                    // ✅ 실제 스크롤 위치 가져오기
                    savedScrollPosition = _scrollable.ScrollPosition;
                }
                catch { }
            }

            int width = GetAvailableWidth();
            // Every control is re-rendered from _messages, so width and theme changes apply to the
            // whole history.
            _renderedControls.Clear();

            foreach (var msg in _messages)
            {
                var control = MessageRenderer.RenderMessage(msg, width);
                _renderedControls.Add(control);
            }

            RebuildLayout();

            // ✅ 스크롤 위치 복원
            if (preserveScrollPosition)
            {
                // Restored in a posted call so it applies to the new content after it has been
                // laid out.
                Application.Instance?.AsyncInvoke(() =>
                {
                    try
                    {
                        _scrollable.ScrollPosition = savedScrollPosition;
                    }
                    catch { }
                });
            }
            else
            {
                ScrollToBottom();
            }
        }

        private void BuildUI()
        {
            var colors = ChatThemeManager.Instance.Colors;
            _messageStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 2,
                BackgroundColor = colors.PanelBackground
            };

            // ExpandContentHeight is false so the stack can grow taller than the viewport and
            // scroll vertically.
            _scrollable = new Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                BackgroundColor = colors.PanelBackground,
                Content = _messageStack
            };

            Content = _scrollable;
        }

        private int GetAvailableWidth()
        {
            // ✅ _scrollable.Width가 0이면 기본값(400px) 사용
            int scrollableWidth = _scrollable.Width > 0
                ? _scrollable.Width - 20  // 스크롤바 여유
                : 400;

            // ✅ 최소 200px 보장
            return Math.Max(scrollableWidth, 200);
        }

        /// <summary>
        /// Reads the width again so all message controls, the welcome cards and any form match the
        /// new scroll area.
        /// </summary>
        public void NotifyResized()
        {
            // 스크롤 위치 보존해서 재렌더링
            ReRenderAllMessages(preserveScrollPosition: true);

            // Welcome Cards도 재생성
            if (_welcomeCards != null)
            {
                int width = GetAvailableWidth();
                _welcomeCards = MessageRenderer.RenderAllWelcomeCards(width);
                RebuildLayout();
            }

            // Clarification Form도 재생성
            if (_clarificationFormControl != null && _clarificationQuestions != null)
            {
                int width = GetAvailableWidth();
                _clarificationFormControl = ClarificationRenderer.RenderClarificationPanel(
                    _clarificationQuestions, _clarificationContext, width,
                    _clarificationOnSubmit, _clarificationOnSkip);
                RebuildLayout();
            }
        }

        public void ShowWelcomeCards()
        {
            int width = GetAvailableWidth();
            _welcomeCards = MessageRenderer.RenderAllWelcomeCards(width);
            RebuildLayout();
        }

        public void AddMessage(ChatMessage message)
        {
            RemoveLoadingIndicator();
            // Resets the update target so a later UpdateLastAssistantMessage appends a new entry
            // rather than overwriting the message added here.
            _lastAssistantIndex = -1;

            int width = GetAvailableWidth();
            var control = MessageRenderer.RenderMessage(message, width);
            _messages.Add(message);
            _renderedControls.Add(control);
            // Appended to the live stack without a rebuild, so it lands after whatever is
            // currently last, such as a clarification form; the next RebuildLayout restores the
            // order of welcome cards, messages, form.
            _messageStack.Items.Add(new StackLayoutItem(control, HorizontalAlignment.Stretch));

            ScrollToBottom();
        }

        public void ShowLoading()
        {
            // Keeps at most one loading indicator on screen.
            RemoveLoadingIndicator();

            // ✅ IsLoading을 명시적으로 true로 설정
            var loadingMessage = new ChatMessage
            {
                Role = MessageRole.Assistant,
                IsLoading = true  // 명시적 설정
            };

            int width = GetAvailableWidth();
            _loadingControl = MessageRenderer.RenderMessage(loadingMessage, width);
            // Added directly and not to _renderedControls, so any later RebuildLayout drops it
            // from view.
            _messageStack.Items.Add(new StackLayoutItem(_loadingControl, HorizontalAlignment.Stretch));
            ScrollToBottom();
        }

        public void RemoveLoadingIndicator()
        {
            if (_loadingControl != null)
            {
                // ✅ 재귀적으로 자식 컨트롤 찾아서 애니메이션 중지
                StopLoadingAnimation(_loadingControl);

                _loadingControl = null;
                // The rebuilt stack leaves out the loading control, which is what takes it off
                // screen.
                RebuildLayout();
            }
        }

        public void UpdateLastAssistantMessage(ChatMessage updatedMessage)
        {
            RemoveLoadingIndicator();

            // Example: with three messages and the index at -1, the update is appended at 3 and
            // the index becomes 3; the next update removes entry 3 and appends again, so repeated
            // updates replace one entry instead of piling up.
            if (_lastAssistantIndex >= 0 && _lastAssistantIndex < _renderedControls.Count)
            {
                _renderedControls.RemoveAt(_lastAssistantIndex);
                _messages.RemoveAt(_lastAssistantIndex);
            }

            int width = GetAvailableWidth();
            var control = MessageRenderer.RenderMessage(updatedMessage, width);
            _messages.Add(updatedMessage);
            _renderedControls.Add(control);
            _lastAssistantIndex = _renderedControls.Count - 1;

            RebuildLayout();
            ScrollToBottom();
        }

        public void AddClarificationForm(List<ClarificationQuestion> questions, string context,
            Action<Dictionary<string, ClarificationAnswer>> onSubmit, Action onSkip)
        {
            RemoveLoadingIndicator();
            // Drops any earlier form so at most one is shown.
            RemoveClarificationForm();
            _lastAssistantIndex = -1;

            // 재생성용 인자 저장
            _clarificationQuestions = questions;
            _clarificationContext = context;
            _clarificationOnSubmit = onSubmit;
            _clarificationOnSkip = onSkip;

            int width = GetAvailableWidth();
            _clarificationFormControl = ClarificationRenderer.RenderClarificationPanel(questions, context, width, onSubmit, onSkip);
            // Added to the live stack; later rebuilds keep it last through
            // _clarificationFormControl.
            _messageStack.Items.Add(new StackLayoutItem(_clarificationFormControl, HorizontalAlignment.Stretch));
            ScrollToBottom();
        }

        public void ReplaceClarificationWithSummary(string summaryText)
        {
            // Does nothing when no form is open, so a repeat call adds no second summary.
            if (_clarificationFormControl == null) return;

            // 폼 제거 + 재생성용 인자 클리어
            _clarificationFormControl = null;
            _clarificationQuestions = null;
            _clarificationContext = null;
            _clarificationOnSubmit = null;
            _clarificationOnSkip = null;

            // 요약 메시지 삽입
            var summaryMessage = new ChatMessage(MessageRole.System, summaryText);
            int width = GetAvailableWidth();
            var summaryControl = MessageRenderer.RenderMessage(summaryMessage, width);
            _messages.Add(summaryMessage);
            _renderedControls.Add(summaryControl);
            RebuildLayout();
            ScrollToBottom();
        }

        private void RemoveClarificationForm()
        {
            if (_clarificationFormControl != null)
            {
                // Clearing the field is enough to remove the form, because RebuildLayout only lays
                // out what the fields still hold.
                _clarificationFormControl = null;
                // 재생성용 인자 클리어
                _clarificationQuestions = null;
                _clarificationContext = null;
                _clarificationOnSubmit = null;
                _clarificationOnSkip = null;
                RebuildLayout();
            }
        }

        public void Clear()
        {
            RemoveLoadingIndicator();
            // The clarification form fields are left as they are, so an open form is laid out
            // again by the rebuild below.
            _welcomeCards = null;
            _renderedControls.Clear();
            _messages.Clear();
            _lastAssistantIndex = -1;
            RebuildLayout();
        }

        private void RebuildLayout()
        {
            var colors = ChatThemeManager.Instance.Colors;
            // A fresh StackLayout is built each time instead of editing Items in place;
            // reassigning _messageStack makes later direct appends go to the stack on screen.
            _messageStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 2,
                BackgroundColor = colors.PanelBackground
            };

            // ✅ Welcome Cards를 맨 앞에 배치
            if (_welcomeCards != null)
            {
                _messageStack.Items.Add(new StackLayoutItem(_welcomeCards, HorizontalAlignment.Stretch));
            }

            foreach (var control in _renderedControls)
                _messageStack.Items.Add(new StackLayoutItem(control, HorizontalAlignment.Stretch));

            if (_clarificationFormControl != null)
                _messageStack.Items.Add(new StackLayoutItem(_clarificationFormControl, HorizontalAlignment.Stretch));

            _scrollable.Content = _messageStack;
        }

        private void ScrollToBottom()
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    // A very large vertical offset moves the view to the end of the content;
                    // posting the call lets newly added items finish layout first, and errors are
                    // ignored.
                    _scrollable.ScrollPosition = new Eto.Drawing.Point(0, int.MaxValue / 2);
                }
                catch { }
            });
        }

        // ✅ 재귀적으로 모든 애니메이션 중지하는 헬퍼 메서드
        private static void StopLoadingAnimation(Control control)
        {
            // Follows only chains of Panel.Content, so an indicator inside any other kind of
            // container is not reached; exceptions are swallowed.
            try
            {
                // LoadingIndicator 직접 체크
                if (control is LoadingIndicator indicator)
                {
                    indicator.StopAnimation();
                    return;
                }

                // Panel인 경우 Content 확인
                if (control is Panel panel && panel.Content != null)
                {
                    StopLoadingAnimation(panel.Content);
                    return;
                }
            }
            catch { }
        }

        // ⭐ 이벤트 정리 시 안전한 언구독
        public void DisposeEvents()
        {
            // Must be called when the panel is discarded; otherwise ThemeChanged keeps rebuilding
            // a panel that is no longer shown.
            ChatThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        }
    }
}
