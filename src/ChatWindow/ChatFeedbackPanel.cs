/*
 * An Eto.Forms panel that collects free-text feedback and hands it to its owner through events
 * instead of sending it itself. BuildUI lays out a back link, a title and message, a text area,
 * error and status labels, and two custom-drawn Drawable buttons. Submit validates the trimmed
 * text and raises FeedbackSubmitted, and the owner then reports progress back through
 * SetSubmitting, ShowSuccess and ShowError. Each button keeps its enabled, hover and text state in
 * a StyledButtonState held in its Tag, and every change is made visible by Invalidate. The
 * constructor subscribes to theme changes and DisposeResources removes that subscription.
 */
using Eto.Drawing;
using Eto.Forms;
using GH_Plugin.InlineChat.Utils;
using System;

namespace GH_Plugin.InlineChat.ChatWindow
{
    public class ChatFeedbackPanel : Panel
    {
        /// <summary>
        /// Read once per type; it is used only to shift button text up one pixel when drawing on
        /// Windows.
        /// </summary>
        private static readonly bool IsWindows = PlatformHelper.IsWindows;
        /// <summary>
        /// Static so both buttons measure and draw their labels with the same font.
        /// </summary>
        private static readonly Font StyledButtonFont = new Font(SystemFont.Default, 9);

        private DynamicLayout _contentLayout;
        private Label _titleLabel;
        private Label _messageLabel;
        private TextArea _feedbackTextArea;
        private Drawable _submitButton;
        private Drawable _cancelButton;
        private Label _errorLabel;
        private Label _statusLabel;

        /// <summary>
        /// Set only through SetSubmitting; while true, OnSubmitClicked returns at once, so repeated
        /// clicks cannot raise FeedbackSubmitted again.
        /// </summary>
        private bool _isSubmitting;

        private const int CONTENT_PADDING = 20;
        private const int STYLED_BUTTON_HEIGHT = 28;

        /// <summary>
        /// Read on every use rather than cached, so ApplyThemeColors and button painting pick up
        /// the current palette after a theme switch.
        /// </summary>
        private static ChatThemeColors Theme => ChatThemeManager.Instance.Colors;

        /// <summary>
        /// The argument is always the trimmed, non-blank feedback text.
        /// </summary>
        public event EventHandler<string> FeedbackSubmitted;
        public event EventHandler BackToChat;

        public ChatFeedbackPanel()
        {
            BackgroundColor = Theme.PanelBackground;
            // The singleton holds this handler, and so this panel, until DisposeResources removes
            // it.
            ChatThemeManager.Instance.ThemeChanged += OnThemeChanged;
            BuildUI();
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Posts the recolouring to the UI thread; with no Application.Instance the change is
            // skipped.
            Application.Instance?.AsyncInvoke(() => ApplyThemeColors());
        }

        private void ApplyThemeColors()
        {
            var colors = Theme;
            BackgroundColor = colors.PanelBackground;

            if (_titleLabel != null) _titleLabel.TextColor = colors.PrimaryText;
            if (_messageLabel != null) _messageLabel.TextColor = colors.SecondaryText;
            if (_errorLabel != null) _errorLabel.TextColor = colors.ErrorText;
            if (_statusLabel != null) _statusLabel.TextColor = colors.SuccessText;

            if (_feedbackTextArea != null)
            {
                _feedbackTextArea.TextColor = colors.InputText;
                _feedbackTextArea.BackgroundColor = colors.InputBackground;
            }

            // The buttons read colours only inside Paint, so they must be invalidated to show the
            // new theme.
            _submitButton?.Invalidate();
            _cancelButton?.Invalidate();
        }

        private void BuildUI()
        {
            var colors = Theme;
            var mainLayout = new DynamicLayout
            {
                Padding = new Padding(CONTENT_PADDING, 12, CONTENT_PADDING, CONTENT_PADDING),
                Spacing = new Size(0, 0)
            };

            var backLink = new LinkButton { Text = "← Back to Chat" };
            backLink.Click += (s, e) => BackToChat?.Invoke(this, EventArgs.Empty);
            mainLayout.Add(backLink);

            // Fixed 12-pixel gap, needed because mainLayout itself has zero spacing.
            mainLayout.Add(new Panel { Height = 12 });

            _contentLayout = new DynamicLayout { Spacing = new Size(0, 12) };

            _titleLabel = new Label
            {
                Text = "Send Feedback",
                Font = new Font(SystemFont.Bold, 14),
                TextColor = colors.PrimaryText
            };
            _contentLayout.Add(_titleLabel);

            _messageLabel = new Label
            {
                Text = "Help us improve Ant! Share your suggestions, report issues, or tell us what you like.",
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 10),
                TextColor = colors.SecondaryText
            };
            _contentLayout.Add(_messageLabel);

            var textAreaLayout = new DynamicLayout { Spacing = new Size(0, 4) };
            var fieldLabel = new Label
            {
                Text = "Your Feedback",
                TextColor = colors.PrimaryText,
                Font = new Font(SystemFont.Default, 9)
            };
            textAreaLayout.Add(fieldLabel);

            _feedbackTextArea = new TextArea
            {
                Height = 120,
                TextColor = colors.InputText,
                BackgroundColor = colors.InputBackground,
                Wrap = true
            };

            textAreaLayout.Add(_feedbackTextArea);
            _contentLayout.Add(textAreaLayout);

            _errorLabel = new Label
            {
                Text = "",
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 9),
                TextColor = colors.ErrorText
            };
            _contentLayout.Add(_errorLabel);

            _statusLabel = new Label
            {
                Text = "",
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 9),
                TextColor = colors.SuccessText
            };
            _contentLayout.Add(_statusLabel);

            // An empty row with vertical scaling soaks up spare height, which pushes the button
            // row to the bottom.
            _contentLayout.Add(null, null, true);

            var buttonLayout = new DynamicLayout { Spacing = new Size(10, 0) };
            buttonLayout.BeginHorizontal();
            _cancelButton = CreateStyledButton("Cancel", isPrimary: false, width: 75, onClick: () => BackToChat?.Invoke(this, EventArgs.Empty));
            buttonLayout.Add(_cancelButton);
            // A horizontally scaled empty cell keeps Cancel at the left edge and Submit at the
            // right.
            buttonLayout.Add(null, true);
            _submitButton = CreateStyledButton("Submit", isPrimary: true, width: 90, onClick: OnSubmitClicked);
            buttonLayout.Add(_submitButton);
            buttonLayout.EndHorizontal();
            _contentLayout.Add(buttonLayout);

            // Vertical scaling lets the content fill the remaining height so the spacer row above
            // can take effect.
            mainLayout.Add(_contentLayout, null, true);
            Content = mainLayout;
        }

        private void OnSubmitClicked()
        {
            if (_isSubmitting) return;

            // For example, "  great tool \n" becomes "great tool"; a missing text area or text
            // gives null, which the check below rejects.
            var feedback = _feedbackTextArea?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(feedback))
            {
                ShowError("Please enter your feedback before submitting.");
                return;
            }

            // Clears any message left from an earlier attempt before the owner starts handling the
            // new one.
            ShowError("");
            _statusLabel.Text = "";
            FeedbackSubmitted?.Invoke(this, feedback);
        }

        /// <summary>
        /// Disables both buttons while sending and relabels Submit; passing false re-enables both
        /// and restores the "Submit" label. The text area stays editable either way.
        /// </summary>
        public void SetSubmitting(bool isSubmitting)
        {
            _isSubmitting = isSubmitting;

            SetStyledButtonEnabled(_submitButton, !isSubmitting);
            SetStyledButtonEnabled(_cancelButton, !isSubmitting);
            SetStyledButtonText(_submitButton, isSubmitting ? "Sending..." : "Submit");
        }

        /// <summary>
        /// Leaves a final state: the text area becomes read-only and Submit is disabled, while
        /// Cancel stays usable as the way back. A later SetSubmitting(false) would enable Submit
        /// again.
        /// </summary>
        public void ShowSuccess(string message)
        {
            ShowError("");
            if (_statusLabel != null)
            {
                _statusLabel.Text = message;
                _statusLabel.TextColor = Theme.SuccessText;
            }
            if (_feedbackTextArea != null) _feedbackTextArea.ReadOnly = true;
            SetStyledButtonEnabled(_submitButton, false);
        }

        /// <summary>
        /// An empty or null message clears the error. The status label is always cleared, so an
        /// error and a success message never show together.
        /// </summary>
        public void ShowError(string message)
        {
            if (_errorLabel != null) _errorLabel.Text = message ?? "";
            if (_statusLabel != null) _statusLabel.Text = "";
        }

        /// <summary>
        /// The owner must call this when the panel is discarded; otherwise the theme manager keeps
        /// the handler attached.
        /// </summary>
        public void DisposeResources()
        {
            ChatThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        }

        #region Styled Button Helpers

        /// <summary>
        /// Mutable per-button state that the Paint handler reads anew on each repaint.
        /// </summary>
        private class StyledButtonState
        {
            public bool IsEnabled { get; set; } = true;
            public bool IsHovered { get; set; } = false;
            public string Text { get; set; }
        }

        private Drawable CreateStyledButton(string text, bool isPrimary, int width, Action onClick)
        {
            var button = new Drawable
            {
                Size = new Size(width, STYLED_BUTTON_HEIGHT),
                Cursor = Cursors.Pointer
            };

            // The setters below find this state only by casting Tag, so any other Tag value turns
            // them into no-ops.
            button.Tag = new StyledButtonState { IsEnabled = true, Text = text };

            button.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.AntiAlias = true;

                var colors = Theme;
                var state = button.Tag as StyledButtonState;
                // If Tag is not a StyledButtonState, the button paints as enabled, not hovered,
                // with its original text.
                bool enabled = state?.IsEnabled ?? true;
                bool hovered = state?.IsHovered ?? false;
                string buttonText = state?.Text ?? text;

                Color bgColor, textColor;

                // A disabled button takes precedence over hover, so it never shows hover colours.
                if (!enabled)
                {
                    bgColor = colors.DisabledBackground;
                    textColor = colors.DisabledText;
                }
                else if (isPrimary)
                {
                    bgColor = hovered ? colors.AccentPrimaryHover : colors.AccentPrimary;
                    textColor = colors.AccentText;
                }
                else
                {
                    bgColor = hovered ? colors.SecondaryButtonHoverBackground : colors.SecondaryButtonBackground;
                    textColor = colors.SecondaryButtonText;
                }

                // Uses the requested width and fixed height rather than the control's actual size,
                // so the drawn shape stays the same if layout stretches the control.
                var rect = new RectangleF(0, 0, width, STYLED_BUTTON_HEIGHT);
                using (var path = GraphicsPath.GetRoundRect(rect, 10))
                {
                    g.FillPath(bgColor, path);
                }

                var textSize = g.MeasureString(StyledButtonFont, buttonText);
                // Centers the label and rounds to whole pixels: for width 90 and text width 40,
                // textX = 25; for text height 15, (28 - 15) / 2 = 6.5 rounds to 6, then 5 on
                // Windows.
                float textX = (float)Math.Round((width - textSize.Width) / 2);
                float textY = (float)Math.Round((STYLED_BUTTON_HEIGHT - textSize.Height) / 2);
                if (IsWindows) textY -= 1;
                g.DrawText(StyledButtonFont, textColor, textX, textY, buttonText);
            };

            // The click fires on press, not release, and only for the primary button while the
            // button is enabled.
            button.MouseDown += (s, e) =>
            {
                var state = button.Tag as StyledButtonState;
                if (e.Buttons == MouseButtons.Primary && (state?.IsEnabled ?? true))
                {
                    onClick?.Invoke();
                }
            };

            // Hover only changes the colours used in Paint, so the button is invalidated to
            // repaint.
            button.MouseEnter += (s, e) =>
            {
                var state = button.Tag as StyledButtonState;
                if (state != null) state.IsHovered = true;
                button.Invalidate();
            };

            button.MouseLeave += (s, e) =>
            {
                var state = button.Tag as StyledButtonState;
                if (state != null) state.IsHovered = false;
                button.Invalidate();
            };

            return button;
        }

        private static void SetStyledButtonEnabled(Drawable drawable, bool enabled)
        {
            if (drawable == null) return;
            var state = drawable.Tag as StyledButtonState;
            if (state != null)
            {
                state.IsEnabled = enabled;
                drawable.Invalidate();
            }
        }

        private static void SetStyledButtonText(Drawable drawable, string text)
        {
            if (drawable == null) return;
            var state = drawable.Tag as StyledButtonState;
            if (state != null)
            {
                state.Text = text;
                drawable.Invalidate();
            }
        }

        #endregion
    }
}
