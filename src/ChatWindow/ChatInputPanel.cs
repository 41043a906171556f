/*
 * Builds the chat composer: a placeholder-aware text box, mode toggle buttons, attach,
 * viewport-capture and send buttons, and chips for attached files. Nothing here sends or loads
 * anything itself; key presses, clicks, pastes and drops are turned into events (MessageSent,
 * FilesAttached, ModeChanged, and others) for the owner to handle. The owner pushes state back
 * through IsProcessing, UpdateFileChips and ClearFileChips, which marshal onto the UI thread with
 * AsyncInvoke. The placeholder is real text in the box, so the _isPlaceholderVisible flag decides
 * whether that text counts as input. BuildUI must run before any placeholder or mode method
 * touches the controls, and DisposeEvents releases the theme subscription and the spinner timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Eto.Drawing;
using Grasshopper;
using GH_Plugin.InlineChat.Utils;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Input panel for chat messages with send button and mode indicator.
    /// </summary>
    public class ChatInputPanel : Panel
    {
        // Platform detection for cross-platform UI support
        private static readonly bool IsWindows = PlatformHelper.IsWindows;
        /// <summary>
        /// Read once at type load. IsMac decides whether KeyUp is wired and how wide mode buttons
        /// are; IsWindows shifts mode-button text up by one pixel.
        /// </summary>
        private static readonly bool IsMac = PlatformHelper.IsMacOS;

        /// <summary>
        /// Holds either the user's text or the current mode's placeholder string;
        /// _isPlaceholderVisible tells which.
        /// </summary>
        private TextArea _inputArea;
        private Drawable _sendDrawable;
        private Drawable _attachDrawable;
        private Drawable _captureViewportDrawable;
        /// <summary>
        /// Its 1px padding lets its background show as a thin border around _inputInnerPanel; focus
        /// handlers recolour it.
        /// </summary>
        private Panel _inputBorderPanel;
        private Panel _inputInnerPanel;
        private Panel _separatorPanel;
        /// <summary>
        /// Starts as Ask, so the constructor paints that placeholder and highlights the Ask button.
        /// </summary>
        private ChatMode _currentMode = ChatMode.Ask;
        private StackLayout _fileChipsLayout;
        private StackLayout _contextIndicatorLayout;
        /// <summary>
        /// The list from the latest UpdateFileChips call, kept by reference, or an empty list when
        /// null was passed.
        /// </summary>
        private List<AttachedFileInfo> _displayedFiles = new List<AttachedFileInfo>();
        private Drawable _askButton;
        private Drawable _editButton;
        private Drawable _scriptButton;
        /// <summary>
        /// Stays null unless development logging is enabled when BuildUI runs, so every use goes
        /// through a null check or ?. call.
        /// </summary>
        private Drawable _devButton;
        /// <summary>
        /// True while the text area shows the placeholder rather than user text.
        /// SendCurrentMessage, AutoResizeInput and the focus handlers all check it.
        /// </summary>
        private bool _isPlaceholderVisible = false;
        /// <summary>
        /// Set at once by the IsProcessing setter, so the click, paste, drag and send guards see
        /// the new value before the queued UI update runs.
        /// </summary>
        private bool _isProcessing = false;
        private bool _isSendHovered = false;
        private bool _isAttachHovered = false;
        private bool _isCaptureViewportHovered = false;
        /// <summary>
        /// One timer shared by every upload spinner; null when no spinner is animating.
        /// </summary>
        private UITimer _chipSpinnerTimer;
        /// <summary>
        /// Tick counter shared by all spinners, so they rotate in step; reset to 0 when the timer
        /// stops.
        /// </summary>
        private int _chipSpinnerFrame;
        /// <summary>
        /// Spinners invalidated on each timer tick. Rebuilt by UpdateFileChips and emptied before
        /// the timer stops.
        /// </summary>
        private List<Drawable> _activeSpinnerDrawables = new List<Drawable>();

        /// <summary>
        /// Spinner geometry in pixels, matched to the 10x10 spinner drawable created in
        /// UpdateFileChips.
        /// </summary>
        private const float CHIP_SPINNER_SIZE = 10f;
        private const float CHIP_SPINNER_STROKE = 1.5f;
        private const float CHIP_SPINNER_ARC = 270f;
        /// <summary>
        /// Degrees per tick. At 0.04 s per tick that is 25 ticks and 200 degrees a second, one turn
        /// every 45 ticks (1.8 s).
        /// </summary>
        private const float CHIP_SPINNER_SPEED = 8f;
        private const double CHIP_SPINNER_INTERVAL = 0.04;

        /// <summary>
        /// Text-area height bounds in pixels. AutoResizeInput clamps to them, and ResetInput
        /// returns to the minimum.
        /// </summary>
        private const int MIN_INPUT_HEIGHT = 30;
        private const int MAX_INPUT_HEIGHT = 150;
        private const int SEND_BUTTON_SIZE = 32;
        private const int ATTACH_BUTTON_SIZE = 28;
        /// <summary>
        /// Shared by all mode buttons, both to measure and to draw their labels.
        /// </summary>
        private static readonly Font ModeButtonFont = new Font(SystemFont.Default, 9f);

        /// <summary>
        /// Extensions offered by the file picker filters. Drag-drop and paste do not consult these
        /// lists.
        /// </summary>
        private static readonly string[] SupportedTextExtensions = new[]
        {
            ".txt", ".csv", ".json", ".xml", ".py", ".cs", ".vb", ".md", ".yaml", ".yml", ".ghx", ".gh"
        };

        private static readonly string[] SupportedImageExtensions = new[]
        {
            ".png", ".jpg", ".jpeg", ".webp"
        };

        /// <summary>
        /// Single source of placeholder strings. OnInputTextChanged compares the box text against
        /// the same value to tell a placeholder from typed text.
        /// </summary>
        private static string GetPlaceholderText(ChatMode mode)
        {
            switch (mode)
            {
                case ChatMode.Ask:
                    return "Ask questions or get help with planning...";
                case ChatMode.Edit:
                    return "Describe changes to your definition...";
                case ChatMode.Script:
                    return "Describe a C# or Python script to generate...";
                case ChatMode.Dev:
                    return "Type a slash command (e.g. /unittest --sdk)...";
                // Reached only for modes not listed above.
                default:
                    return "Ask Ant anything...";
            }
        }

        /// <summary>
        /// Theme colors for the current theme.
        /// </summary>
        private static ChatThemeColors Theme => ChatThemeManager.Instance.Colors;

        /// <summary>
        /// Event fired when user sends a message.
        /// </summary>
        public event EventHandler<string> MessageSent;

        /// <summary>
        /// Event fired when escape is pressed.
        /// </summary>
        public event EventHandler EscapePressed;

        /// <summary>
        /// Event fired when mode changes.
        /// </summary>
        public event EventHandler<ChatMode> ModeChanged;

        /// <summary>
        /// Event fired when user attaches files via file picker.
        /// </summary>
        public event EventHandler<string[]> FilesAttached;

        /// <summary>
        /// Event fired when a file chip's remove button is clicked.
        /// Args: AttachedFileInfo of the file to remove.
        /// </summary>
        public event EventHandler<AttachedFileInfo> FileRemoveRequested;

        /// <summary>
        /// Event fired when user requests a capture of the active Rhino viewport.
        /// </summary>
        public event EventHandler CaptureViewportRequested;

        /// <summary>
        /// Event fired when user pastes while image clipboard data is present.
        /// </summary>
        public event EventHandler ClipboardImagePasteRequested;

        /// <summary>
        /// Gets or sets the current chat mode.
        /// </summary>
        public ChatMode CurrentMode
        {
            get => _currentMode;
            // Only a real change repaints the buttons and raises ModeChanged, so setting the same
            // mode again is silent.
            set
            {
                if (_currentMode != value)
                {
                    _currentMode = value;
                    UpdateModeButtons();
                    // Swaps the placeholder only while it is showing, so switching modes never
                    // overwrites text the user typed.
                    if (_isPlaceholderVisible)
                    {
                        SetPlaceholderText();
                    }
                    // Raised for changes made in code as well as for button clicks.
                    ModeChanged?.Invoke(this, _currentMode);
                }
            }
        }

        /// <summary>
        /// Constructs a new ChatInputPanel instance.
        /// </summary>
        public ChatInputPanel()
        {
            // BuildUI must come before UpdateModeButtons and SetPlaceholderText, because both use
            // controls it creates.
            BackgroundColor = Theme.PanelBackground;
            BuildUI();
            UpdateModeButtons();
            // The text area already holds the placeholder string, but this sets the flag and the
            // dimmed colour as well.
            SetPlaceholderText();

            // Subscribe to theme changes
            ChatThemeManager.Instance.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Handles theme change events.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Theme changes may arrive off the UI thread, so the repaint is queued; if there is no
            // Application instance, nothing is applied.
            Application.Instance?.AsyncInvoke(() => ApplyTheme());
        }

        /// <summary>
        /// Applies the current theme colors to UI elements.
        /// </summary>
        private void ApplyTheme()
        {
            // Each control is null-checked, so this also copes with a theme change arriving before
            // BuildUI has built the controls.
            var colors = Theme;
            BackgroundColor = colors.PanelBackground;

            if (_separatorPanel != null) _separatorPanel.BackgroundColor = colors.SeparatorColor;
            if (_inputArea != null)
            {
                _inputArea.BackgroundColor = colors.InputBackground;
                // Keeps the dimmed colour while the placeholder is showing, so a theme switch does
                // not make it look like typed text.
                _inputArea.TextColor = _isPlaceholderVisible ? colors.PlaceholderText : colors.InputText;
            }
            // Picks the focused or normal border colour from the current focus state, matching
            // what the focus handlers would set.
            if (_inputBorderPanel != null) _inputBorderPanel.BackgroundColor = _inputArea?.HasFocus == true ? colors.BorderFocused : colors.BorderColor;
            if (_inputInnerPanel != null) _inputInnerPanel.BackgroundColor = colors.InputBackground;

            // Force redraws
            _askButton?.Invalidate();
            // The custom-drawn buttons read Theme on every paint, so invalidating them is enough
            // to pick up the new colours.
            _editButton?.Invalidate();
            _scriptButton?.Invalidate();
            _devButton?.Invalidate();
            _attachDrawable?.Invalidate();
            _captureViewportDrawable?.Invalidate();
            _sendDrawable?.Invalidate();
        }

        /// <summary>
        /// Gets whether the panel is currently processing (disables input).
        /// </summary>
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                // Stored before the queued UI work, so guards called straight after this setter
                // already see the new state.
                _isProcessing = value;
                // Control changes are queued onto the UI thread, so this setter can be called from
                // a worker thread.
                Application.Instance?.AsyncInvoke(() =>
                {
                    _sendDrawable?.Invalidate(); // Update send button appearance

                    // Disable the text area while processing.
                    _inputArea.Enabled = !_isProcessing;

                    // Focus returns only when processing ends, so the user can type the next
                    // message straight away.
                    if (!_isProcessing)
                    {
                        // Focus input when done processing
                        _inputArea.Focus();
                    }
                });
            }
        }

        /// <summary>
        /// Creates every control, wires its handlers and assembles the layout. Called once from the
        /// constructor.
        /// </summary>
        private void BuildUI()
        {
            var colors = Theme;

            // Separator line at top of panel
            _separatorPanel = new Panel
            {
                Height = 1,
                BackgroundColor = colors.SeparatorColor
            };

            // Mode indicator buttons - use Drawable for full color control
            _askButton = CreateModeDrawable("Ask", ChatMode.Ask, "Ask the LLM about your definition or get help planning");
            // Each mode button is a Drawable painted by CreateModeDrawable, which closes over its
            // ChatMode to decide highlight and click action.
            _editButton = CreateModeDrawable("Edit", ChatMode.Edit, "Have the LLM create or modify components on your canvas");
            _scriptButton = CreateModeDrawable("Python/C#", ChatMode.Script, "Vibe-code C# and Python scripts");

            // Dev button is only created when development logging is enabled
            if (global::InlineChat.Logging.DevelopmentLogger.IsDevelopmentLoggingEnabled)
            {
                // Created without a tooltip.
                _devButton = CreateModeDrawable("Dev", ChatMode.Dev);
            }

            // Input text area
            _inputArea = new TextArea
            {
                Text = GetPlaceholderText(_currentMode),
                Font = new Font(SystemFont.Default, 10f),
                Wrap = true,
                AcceptsReturn = true,
                AcceptsTab = false,
                Height = MIN_INPUT_HEIGHT,
                BackgroundColor = colors.InputBackground,
                Border = BorderType.None
            };

            // Subscribe to events
            _inputArea.KeyDown += OnInputKeyDown;
            // TextChanged drives auto-resize and placeholder detection; focus and mouse handlers
            // manage the placeholder and the border colour.
            _inputArea.TextChanged += OnInputTextChanged;
            _inputArea.GotFocus += OnInputGotFocus;
            _inputArea.LostFocus += OnInputLostFocus;
            _inputArea.MouseDown += OnInputMouseDown;

            // Enable drag and drop for file attachment
            _inputArea.AllowDrop = true;
            // Drops feed the same FilesAttached event as the file picker and Ctrl/Cmd+V.
            _inputArea.DragOver += OnInputDragOver;
            _inputArea.DragDrop += OnInputDragDrop;

            if (IsMac)
            {
                // Only wired on macOS; DisposeEvents removes it under the same IsMac check.
                _inputArea.KeyUp += OnInputKeyUp;
            }

            // Send button - custom drawn as circle with up arrow
            _sendDrawable = new Drawable
            {
                Size = new Size(SEND_BUTTON_SIZE, SEND_BUTTON_SIZE),
                Cursor = Cursors.Pointer,
                ToolTip = "Send/Stop message"
            };

            // The send button is painted by hand: a filled circle with an up arrow.
            _sendDrawable.Paint += OnSendPaint;
            _sendDrawable.MouseDown += (s, e) =>
            {
                // Ignored while processing, so a click cannot start a second send.
                if (e.Buttons == MouseButtons.Primary && !_isProcessing) SendCurrentMessage();
            };
            _sendDrawable.MouseEnter += (s, e) =>
            {
                _isSendHovered = true;
                // Hover changes only repaint; the colour is chosen inside OnSendPaint.
                _sendDrawable.Invalidate();
            };
            _sendDrawable.MouseLeave += (s, e) =>
            {
                _isSendHovered = false;
                _sendDrawable.Invalidate();
            };

            // Attach file button - custom drawn paperclip icon
            _attachDrawable = new Drawable
            {
                Size = new Size(ATTACH_BUTTON_SIZE, ATTACH_BUTTON_SIZE),
                Cursor = Cursors.Pointer,
                ToolTip = "Attach text and image files"
            };

            // Same pattern as the send button: hover flag plus repaint, and clicks ignored while
            // processing.
            _attachDrawable.Paint += OnAttachPaint;
            _attachDrawable.MouseDown += (s, e) =>
            {
                // Opens a modal picker; chosen paths leave through FilesAttached.
                if (e.Buttons == MouseButtons.Primary && !_isProcessing) ShowFilePickerDialog();
            };
            _attachDrawable.MouseEnter += (s, e) =>
            {
                _isAttachHovered = true;
                _attachDrawable.Invalidate();
            };
            _attachDrawable.MouseLeave += (s, e) =>
            {
                _isAttachHovered = false;
                _attachDrawable.Invalidate();
            };

            // Capture viewport button - custom drawn camera icon
            _captureViewportDrawable = new Drawable
            {
                Size = new Size(ATTACH_BUTTON_SIZE, ATTACH_BUTTON_SIZE),
                Cursor = Cursors.Pointer,
                ToolTip = "Capture active Rhino viewport"
            };

            // The camera icon is painted by hand; clicks only raise CaptureViewportRequested.
            _captureViewportDrawable.Paint += OnCaptureViewportPaint;
            _captureViewportDrawable.MouseDown += (s, e) =>
            {
                // Only a primary click while not processing raises the request; the capture itself
                // is done by the handler.
                if (e.Buttons == MouseButtons.Primary && !_isProcessing)
                    CaptureViewportRequested?.Invoke(this, EventArgs.Empty);
            };
            _captureViewportDrawable.MouseEnter += (s, e) =>
            {
                _isCaptureViewportHovered = true;
                _captureViewportDrawable.Invalidate();
            };
            _captureViewportDrawable.MouseLeave += (s, e) =>
            {
                _isCaptureViewportHovered = false;
                _captureViewportDrawable.Invalidate();
            };

            // Border panel for input area
            _inputBorderPanel = new Panel
            {
                BackgroundColor = colors.BorderColor,
                Padding = new Padding(1)
            };

            // The inner panel gives the text area its padding and input-coloured background inside
            // the 1px border.
            _inputInnerPanel = new Panel
            {
                BackgroundColor = colors.InputBackground,
                Padding = new Padding(8, 4, 8, 4),
                Content = _inputArea
            };

            // Nesting: padded container, then the border panel, then the inner panel, then the
            // text area.
            _inputBorderPanel.Content = _inputInnerPanel;

            // Container for the input area
            var inputContainer = new Panel
            {
                Padding = new Padding(8, 4, 8, 4),
                Content = _inputBorderPanel
            };

            // File chips list (below input)
            _fileChipsLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Padding = new Padding(8, 0, 8, 0),
                Visible = false
            };

            // Context indicator (below chips - shows files still in LLM conversation context)
            _contextIndicatorLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Padding = new Padding(8, 0, 8, 0),
                Visible = false
            };

            // Left side: action buttons + mode buttons (attach at start of row before mode)
            var modeButtonsPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    _attachDrawable,
                    _captureViewportDrawable,
                    _askButton,
                    _editButton,
                    _scriptButton
                }
            };

            // Appended last so the Dev toggle sits after the three standard modes.
            if (_devButton != null)
                modeButtonsPanel.Items.Add(_devButton);

            // Button row: mode buttons on left, send button on right
            var bottomRow = new TableLayout
            {
                Padding = new Padding(8, 4, 8, 6),
                Spacing = new Size(8, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(modeButtonsPanel, true),
                        new TableCell(_sendDrawable, false)
                    )
                }
            };

            // Rows stack top to bottom: separator, input, staged-file chips, context summary, then
            // the button row.
            var mainLayout = new DynamicLayout();
            mainLayout.Add(_separatorPanel);
            mainLayout.Add(inputContainer);
            mainLayout.Add(_fileChipsLayout);
            mainLayout.Add(_contextIndicatorLayout);
            mainLayout.Add(bottomRow);
            // The two file rows start hidden and are shown by UpdateFileChips only when they have
            // items.
            Content = mainLayout;
        }

        /// <summary>
        /// Draws the 32px send circle; its fill shows disabled, hovered or normal state.
        /// </summary>
        private void OnSendPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;

            var colors = Theme;

            float size = SEND_BUTTON_SIZE;

            // Draw circle background
            var bgColor = _isProcessing ? colors.SendDisabledBackground :
                          _isSendHovered ? colors.AccentPrimaryHover : colors.AccentPrimary;

            // The circle fills the whole drawable, from (0,0) to (32,32).
            g.FillEllipse(bgColor, 0, 0, size, size);

            // Draw up arrow (↑)
            var arrowColor = colors.AccentText;
            // Arrow coordinates are offsets from the centre (16,16).
            float cx = size / 2f;
            float cy = size / 2f;

            // The shaft runs 10px, from cy+5 to cy-5; the two head strokes start 4px either side
            // at cy-1 and meet at the tip.
            using (var arrowPen = new Pen(arrowColor, 2f))
            {
                // Vertical line
                g.DrawLine(arrowPen, cx, cy + 5, cx, cy - 5);
                // Arrow head left
                g.DrawLine(arrowPen, cx - 4, cy - 1, cx, cy - 5);
                // Arrow head right
                g.DrawLine(arrowPen, cx + 4, cy - 1, cx, cy - 5);
            }
        }

        /// <summary>
        /// Draws a two-loop paperclip outline from lines and arcs inside the 28px button.
        /// </summary>
        private void OnAttachPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;

            var colors = Theme;

            float size = ATTACH_BUTTON_SIZE;

            // Draw subtle hover background
            var bgColor = _isAttachHovered ? colors.ModeInactiveBackground : Colors.Transparent;
            // When not hovered the fill is transparent, so only the icon shows.
            g.FillEllipse(bgColor, 0, 0, size, size);

            // Draw paperclip icon - consistent style with capture button
            var iconColor = _isProcessing ? colors.PlaceholderText : colors.InputText;

            float cx = size / 2f;
            float cy = size / 2f;

            using (var p = new Pen(iconColor, 1.3f)
            {
                LineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            })
            {
                // The outer loop is 7px wide, so each end cap is a half circle of radius 3.5
                // around the stems at cx-3.5 and cx+3.5.
                float r = 7f / 2f;  // U semicircle radius = half the 7px width

                float leftX = cx - r;   // left stem x position
                float topY = cy - 2f;   // top of both stems
                float bottomY = cy + 4f;  // bottom of both stems

                float hookR = 3.5f / 2f;  // inner loop arc radius
                float hookX = cx - hookR; // inner loop left stem x
                float hookY = cy + 2.5f;  // bottom of inner loop stems

                // Outer loop
                g.DrawLine(p, leftX, topY, leftX, bottomY);       // left stem down to bottom
                // A negative sweep draws from 180 degrees back to 0, giving the lower half of the
                // circle that joins the stem bottoms at bottomY.
                g.DrawArc(p, leftX, bottomY - r, 7f, 7f, 180, -180); // bottom U curve
                g.DrawLine(p, leftX + 7f, bottomY, leftX + 7f, topY); // right stem up to top
                // Sweeps from 0 to -180, giving the upper half that closes the outer loop above
                // topY.
                g.DrawArc(p, leftX, topY - r, 7f, 7f, 0, -180);    // top curve

                // Inner loop
                g.DrawLine(p, hookX, topY + 1f, hookX, hookY);     // inner left stem
                // The inner loop is half as wide (3.5px) and ends higher (cy+2.5), nested inside
                // the outer one.
                g.DrawArc(p, hookX, hookY - hookR, hookR * 2f, hookR * 2f, 180, -180); // inner bottom curve
                g.DrawLine(p, hookX + hookR * 2f, hookY, hookX + hookR * 2f, topY - 1f); // inner right stem
            }
        }

        /// <summary>
        /// Draws a camera outline: a rounded body, a trapezoid viewfinder bump and a round lens.
        /// </summary>
        private void OnCaptureViewportPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;
            var colors = Theme;
            // Uses the same 28px size as the attach button, so the two icons line up in the row.
            float size = ATTACH_BUTTON_SIZE;

            // Hover background
            var bgColor = _isCaptureViewportHovered
                ? colors.ModeInactiveBackground
                : Colors.Transparent;
            // Transparent unless hovered, as with the attach button.
            g.FillEllipse(bgColor, 0, 0, size, size);

            // Icon color
            var iconColor = _isProcessing ? colors.PlaceholderText : colors.InputText;

            float cx = size / 2f;
            float cy = size / 2f;

            using (var p = new Pen(iconColor, 1.3f)
            {
                LineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            })
            {
                // Camera body: rounded rectangle
                float bodyW = 14f;
                float bodyH = 9f;
                float bodyX = cx - bodyW / 2f;
                // Body is 14x9 centred on the button, moved down 1px to leave room for the bump
                // above it.
                float bodyY = cy - bodyH / 2f + 1f;  // slightly low to make room for viewfinder bump

                var bodyRect = new RectangleF(bodyX, bodyY, bodyW, bodyH);
                // The corner radius is the 1.5 value of CHIP_SPINNER_STROKE.
                using (var bodyPath = GraphicsPath.GetRoundRect(bodyRect, CHIP_SPINNER_STROKE))
                {
                    g.DrawPath(p, bodyPath);
                }

                // Viewfinder bump on top - two short slanted sides connected by a top line
                float vfWidth = 2.5f;       // half-width of viewfinder opening
                // Each slanted side starts 1.5px further out at the body top than at the bump top,
                // which makes the bump wider at its base.
                float vfHeight = CHIP_SPINNER_STROKE;  // horizontal offset of the slanted sides
                // The bump top sits 1.8px above the body's top edge.
                float vfTopY = bodyY - 1.8f; // top of viewfinder
                float vfLeftX = cx - vfWidth;
                float vfRightX = cx + vfWidth;

                // Left side of viewfinder
                g.DrawLine(p, vfLeftX - vfHeight, bodyY, vfLeftX, vfTopY);
                // Right side of viewfinder
                g.DrawLine(p, vfRightX + vfHeight, bodyY, vfRightX, vfTopY);
                // Top horizontal of viewfinder
                g.DrawLine(p, vfLeftX, vfTopY, vfRightX, vfTopY);

                // Lens: circle centered in the body
                float lensR = 4.5f;
                // The 4.5px lens is centred horizontally and sits near the middle of the body,
                // moved down 0.5px.
                g.DrawEllipse(p, cx - lensR / 2f, bodyY + bodyH / 2f - lensR / 2f + 0.5f, lensR, lensR);
            }
        }

        /// <summary>
        /// Shows a multi-select file dialog and forwards the chosen paths; nothing is raised if the
        /// user cancels or picks nothing.
        /// </summary>
        private void ShowFilePickerDialog()
        {
            var openDialog = new OpenFileDialog
            {
                Title = "Attach files to conversation",
                MultiSelect = true
            };

            // The first filter combines the text and image extensions, so both kinds are listed
            // together by default.
            var filter = new FileFilter("Supported Files", SupportedTextExtensions.Concat(SupportedImageExtensions).ToArray());
            openDialog.Filters.Add(filter);
            openDialog.Filters.Add(new FileFilter("Text/Code Files", SupportedTextExtensions));
            openDialog.Filters.Add(new FileFilter("Image Files", SupportedImageExtensions));
            // This filter lets any extension through, so handlers of FilesAttached may receive
            // unsupported types.
            openDialog.Filters.Add(new FileFilter("All Files", ".*"));

            // ShowDialog blocks until the dialog closes; only Ok continues.
            if (openDialog.ShowDialog(this) == DialogResult.Ok)
            {
                var files = openDialog.Filenames.ToArray();
                if (files.Length > 0)
                {
                    FilesAttached?.Invoke(this, files);
                }
            }
        }

        /// <summary>
        /// Does nothing if a timer already exists, so several uploading chips share one timer.
        /// </summary>
        private void StartChipSpinnerTimer()
        {
            if (_chipSpinnerTimer != null) return;
            _chipSpinnerTimer = new UITimer { Interval = CHIP_SPINNER_INTERVAL };
            // Each tick moves the shared frame forward and repaints every registered spinner,
            // which recomputes its angle from the frame.
            _chipSpinnerTimer.Elapsed += (s, e) =>
            {
                _chipSpinnerFrame++;
                foreach (var drawable in _activeSpinnerDrawables)
                {
                    drawable.Invalidate();
                }
            };
            _chipSpinnerTimer.Start();
        }

        /// <summary>
        /// Safe to call when no timer exists. Resetting the frame makes the next spinner start at
        /// angle 0.
        /// </summary>
        private void StopChipSpinnerTimer()
        {
            _chipSpinnerTimer?.Stop();
            _chipSpinnerTimer?.Dispose();
            _chipSpinnerTimer = null;
            _chipSpinnerFrame = 0;
        }

        /// <summary>
        /// Paints one upload spinner as a 270-degree arc whose start angle comes from the shared
        /// frame counter.
        /// </summary>
        private void OnChipSpinnerPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;

            var colors = Theme;
            var spinnerColor = colors.AccentPrimary;

            // Example: frame 50 gives 400, which wraps to 40 degrees.
            float angle = (_chipSpinnerFrame * CHIP_SPINNER_SPEED) % 360f;
            float strokeWidth = CHIP_SPINNER_STROKE;
            // Arc box is 10 - 2*1.5 = 7px, inset 1.5px, so the 1.5px stroke stays inside the 10x10
            // drawable.
            float centerOffset = CHIP_SPINNER_SIZE - strokeWidth * 2f;

            using (var p = new Pen(spinnerColor, CHIP_SPINNER_STROKE))
            {
                // A 270-degree sweep leaves a 90-degree gap, so the rotation is visible.
                g.DrawArc(p, strokeWidth, strokeWidth, centerOffset, centerOffset, angle, CHIP_SPINNER_ARC);
            }
        }

        /// <summary>
        /// Rebuilds both file rows from the given list on the UI thread. Each call discards earlier
        /// chips, so the list must describe every file.
        /// </summary>
        public void UpdateFileChips(List<AttachedFileInfo> files)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                // A null list is treated as empty, which clears both rows.
                _displayedFiles = files ?? new List<AttachedFileInfo>();
                _fileChipsLayout.Items.Clear();
                _activeSpinnerDrawables.Clear();
                // Stopped before rebuilding and restarted below only if an uploading chip remains,
                // so no timer keeps running for removed spinners.
                StopChipSpinnerTimer();

                // Separate staged chips (not yet sent) from sent chips (in context)
                var stagedFiles = _displayedFiles.Where(f => !f.IsInContext).ToList();
                // A file marked in-context but not uploaded, or already expired, appears in
                // neither row.
                var contextFiles = _displayedFiles.Where(f => f.IsInContext && f.IsUploaded && !f.IsExpired).ToList();

                // Staged chips: normal appearance with remove
                foreach (var file in stagedFiles)
                {
                    // Example: "very_long_filename_example.json" becomes "very_long_fil...json",
                    // 20 characters.
                    var label = TruncateFileName(file.FileName, 20);

                    // Uploading chips show a spinner and have no remove action.
                    if (file.IsUploading)
                    {
                        // Uploading state: spinner + file name
                        var spinner = new Drawable { Size = new Size(10, 10) };
                        spinner.Paint += OnChipSpinnerPaint;
                        // Registered so the shared timer repaints it on each tick.
                        _activeSpinnerDrawables.Add(spinner);

                        var uploadLabel = new Label
                        {
                            Text = label + "...",
                            Font = new Font(SystemFont.Default, 8f),
                            TextColor = Theme.InputText,
                            VerticalAlignment = VerticalAlignment.Center
                        };

                        var chipContainer = new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 4,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Padding = new Padding(2, 0, 0, 0),
                            Items = { spinner, uploadLabel }
                        };

                        _fileChipsLayout.Items.Add(chipContainer);
                    }
                    else
                    {
                        // Error chips show "!" and take their tooltip from ErrorMessage; normal
                        // chips show a check mark and an "x". A click on either kind asks for
                        // removal.
                        var removeLabel = file.HasError ? $"  {label} !" : $"  ✓ {label} x";

                        var chipLabel = new Label
                        {
                            Text = removeLabel,
                            Font = new Font(SystemFont.Default, 8f),
                            TextColor = file.HasError ? Colors.Red : Theme.InputText,
                            VerticalAlignment = VerticalAlignment.Center,
                            Cursor = Cursors.Pointer
                        };

                        // Keeps each chip's click handler bound to its own file.
                        var capturedFile = file;
                        chipLabel.MouseDown += (s, e) =>
                        {
                            if (e.Buttons == MouseButtons.Primary)
                            {
                                // Only raises the request; the chip stays until the owner calls
                                // UpdateFileChips again.
                                FileRemoveRequested?.Invoke(this, capturedFile);
                            }
                        };

                        if (file.HasError)
                        {
                            chipLabel.ToolTip = file.ErrorMessage;
                        }

                        _fileChipsLayout.Items.Add(chipLabel);
                    }
                }

                // Context files: summary label, no remove button
                _contextIndicatorLayout.Items.Clear();
                if (contextFiles.Count > 0)
                {
                    // Singular or plural wording; the tooltip lists every file name in context.
                    var contextLabel = new Label
                    {
                        Text = contextFiles.Count == 1
                            ? "1 file in conversation context"
                            : $"{contextFiles.Count} files in conversation context",
                        Font = new Font(SystemFont.Default, 8f),
                        TextColor = Theme.InputText,
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = string.Join(", ", contextFiles.Select(f => f.FileName))
                    };
                    _contextIndicatorLayout.Items.Add(contextLabel);
                }

                // The timer starts only after all chips are built, so it never ticks over a
                // half-built list.
                if (_activeSpinnerDrawables.Count > 0) StartChipSpinnerTimer();
                // Each row is visible only when it has content, so empty rows take no space.
                _fileChipsLayout.Visible = stagedFiles.Count > 0;
                _contextIndicatorLayout.Visible = contextFiles.Count > 0;
            });
        }

        /// <summary>
        /// Empties the chips, the context summary and the spinner timer on the UI thread, without
        /// raising any event.
        /// </summary>
        public void ClearFileChips()
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                _activeSpinnerDrawables.Clear();
                StopChipSpinnerTimer();
                // Clears the list stored by UpdateFileChips.
                _displayedFiles.Clear();
                _fileChipsLayout.Items.Clear();
                _fileChipsLayout.Visible = false;
                _contextIndicatorLayout.Items.Clear();
                _contextIndicatorLayout.Visible = false;
            });
        }

        /// <summary>
        /// Shortens a name to at most maxLen characters while keeping its extension when there is
        /// room; null, empty and short names come back unchanged.
        /// </summary>
        private static string TruncateFileName(string name, int maxLen)
        {
            if (string.IsNullOrEmpty(name) || name.Length <= maxLen) return name;
            var ext = Path.GetExtension(name);
            var nameNoExt = Path.GetFileNameWithoutExtension(name);
            // Two characters are reserved for the ".." separator.
            int keepChars = maxLen - ext.Length - 2;
            // When the extension leaves fewer than 3 characters for the stem, the name is cut to
            // maxLen-1 characters and "~" is added.
            if (keepChars < 3) return name.Substring(0, maxLen - 1) + "~";
            return nameNoExt.Substring(0, keepChars) + ".." + ext;
        }

        /// <summary>
        /// Makes one rounded, self-painting toggle for a mode; its look and click both depend on
        /// _currentMode at that moment.
        /// </summary>
        private Drawable CreateModeDrawable(string text, ChatMode mode, string tooltip = null)
        {
            // Wider on macOS.
            int btnWidth = IsMac ? 75 : 65;
            int btnHeight = 24;

            var drawable = new Drawable
            {
                Size = new Size(btnWidth, btnHeight),
                Cursor = Cursors.Pointer,
                ToolTip = tooltip
            };

            drawable.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.AntiAlias = true;

                var colors = Theme;

                // Computed on each paint, so UpdateModeButtons only has to invalidate the buttons
                // after a mode change.
                bool isActive = _currentMode == mode;
                var bgColor = isActive ? colors.AccentPrimary : colors.ModeInactiveBackground;
                var textColor = isActive ? colors.AccentText : colors.ModeInactiveText;

                // Draw rounded background
                var rect = new RectangleF(0, 0, btnWidth, btnHeight);
                // A 10px corner radius on a 24px-high button gives nearly pill-shaped ends.
                using (var path = GraphicsPath.GetRoundRect(rect, 10f))
                {
                    g.FillPath(bgColor, path);
                }

                // Draw text centered
                var textSize = g.MeasureString(ModeButtonFont, text);
                // Rounded to whole pixels so the label renders crisply. Example: text 40 wide in a
                // 65px button gives x = round(12.5) = 12 (banker's rounding).
                float x = (float)Math.Round((btnWidth - textSize.Width) / 2);
                float y = (float)Math.Round((btnHeight - textSize.Height) / 2);
                // Raised 1px on Windows only.
                if (IsWindows) y -= 1;

                g.DrawText(ModeButtonFont, textColor, x, y, text);
            };

            drawable.MouseDown += (s, e) =>
            {
                if (e.Buttons == MouseButtons.Primary && !_isProcessing)
                {
                    // Goes through the CurrentMode setter, which repaints, updates the placeholder
                    // and raises ModeChanged.
                    CurrentMode = mode;
                }
            };

            return drawable;
        }

        /// <summary>
        /// Invalidates all mode buttons so each repaints with the current mode as its highlight.
        /// </summary>
        private void UpdateModeButtons()
        {
            _askButton?.Invalidate();
            _editButton?.Invalidate();
            _scriptButton?.Invalidate();
            _devButton?.Invalidate();
        }

        /// <summary>
        /// Puts the mode's placeholder into the box, sets the flag and dims the text. Setting Text
        /// also fires OnInputTextChanged, which leaves the flag set because the text matches.
        /// </summary>
        private void SetPlaceholderText()
        {
            _inputArea.Text = GetPlaceholderText(_currentMode);
            _isPlaceholderVisible = true;
            _inputArea.TextColor = Theme.PlaceholderText;
        }

        /// <summary>
        /// Does nothing when real text is showing, so it never erases user input.
        /// </summary>
        private void ClearPlaceholder()
        {
            if (_isPlaceholderVisible)
            {
                // Cleared before the flag changes; the TextChanged this fires sees empty text and
                // does not touch the flag.
                _inputArea.Text = "";
                _isPlaceholderVisible = false;
                _inputArea.TextColor = Theme.InputText;
            }
        }

        /// <summary>
        /// Clears the input area and resets placeholder.
        /// </summary>
        public void ResetInput()
        {
            // Placeholder first, then height: resize is skipped while the placeholder shows, so
            // the height has to be set here.
            SetPlaceholderText();
            _inputArea.Height = MIN_INPUT_HEIGHT;
        }

        /// <summary>
        /// Handles placeholder clearing, Ctrl/Cmd+V attachment, Tab, Enter-to-send and Escape for
        /// the text area.
        /// </summary>
        private void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            // Clear placeholder on first keypress
            if (_isPlaceholderVisible && !IsControlKey(e.Key))
            {
                // Runs on KeyDown, before the character is inserted, so the first typed character
                // lands in an empty box.
                ClearPlaceholder();
            }

            // Keys.Application is Eto's Command key, so this covers Ctrl on Windows and Cmd on
            // macOS.
            var hasCtrlOrCmd = e.Modifiers.HasFlag(Keys.Control) || e.Modifiers.HasFlag(Keys.Application);

            // Handle Ctrl+V / Cmd+V paste: check for file paths first, then image.
            if (e.Key == Keys.V && hasCtrlOrCmd && !_isProcessing)
            {
                // Copied files arrive as file URIs; checked before the image so a plain
                // image clipboard falls through to ClipboardImagePasteRequested below.
                try
                {
                    // File URIs are checked before image data; if neither applies, the key stays
                    // unhandled and the text area pastes normally.
                    var clipboard = new Clipboard();
                    if (clipboard.ContainsUris)
                    {
                        // Only file URIs are kept, as local paths; web links are dropped.
                        var paths = clipboard.Uris
                            ?.Where(u => u != null && u.IsFile)
                            .Select(u => u.LocalPath)
                            .ToArray();

                        // When the clipboard holds URIs but none are files, the image check below
                        // still runs.
                        if (paths != null && paths.Length > 0)
                        {
                            FilesAttached?.Invoke(this, paths);
                            e.Handled = true;
                            return;
                        }
                    }

                    // No file URIs - check for image data.
                    if (clipboard.Image != null)
                    {
                        // Only signals that an image is on the clipboard; the handler reads it.
                        ClipboardImagePasteRequested?.Invoke(this, EventArgs.Empty);
                        e.Handled = true;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // On a clipboard error the key stays unhandled, so a normal text paste still
                    // happens.
                    global::InlineChat.Logging.DevelopmentLogger.LogImmediateWarning(
                        "ChatWindow", "ChatInputPanel", "Clipboard read failed during paste: " + ex.Message);
                }
            }

            // Block Tab so it is not handled by the text area
            if (e.Key == Keys.Tab)
            {
                // Marked handled so the text area does not insert a tab.
                e.Handled = true;
            }
            else if (e.Key == Keys.Enter)
            {
                if (e.Modifiers.HasFlag(Keys.Shift))
                {
                    // Shift+Enter: leave unhandled so the text area inserts a newline.
                }
                else
                {
                    // Handled after sending, so Enter never adds a newline. If the box is empty or
                    // shows the placeholder, nothing is sent and the key is still swallowed.
                    SendCurrentMessage();
                    e.Handled = true;
                }
            }
            else if (e.Key == Keys.Escape)
            {
                // Only raised; what Escape does is up to the handler.
                EscapePressed?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        }

        /// <summary>
        /// macOS only. If KeyDown already sent the message, ResetInput has restored the
        /// placeholder, so this second call returns early.
        /// </summary>
        private void OnInputKeyUp(object sender, KeyEventArgs e)
        {
            // On Mac, also send on KeyUp for Enter without Shift.
            if (e.Key == Keys.Enter && !e.Modifiers.HasFlag(Keys.Shift))
            {
                SendCurrentMessage();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs for programmatic text changes as well as for typing.
        /// </summary>
        private void OnInputTextChanged(object sender, EventArgs e)
        {
            // Check if user is typing in placeholder
            var placeholder = GetPlaceholderText(_currentMode);
            // Text equal to the placeholder or empty leaves the flag as it is. Any other text
            // means real input, so the flag is cleared and the normal colour restored.
            if (_inputArea.Text != placeholder && !string.IsNullOrEmpty(_inputArea.Text))
            {
                _isPlaceholderVisible = false;
                _inputArea.TextColor = Theme.InputText;
            }

            // Returns early while the placeholder flag is still set.
            AutoResizeInput();
        }

        private void OnInputGotFocus(object sender, EventArgs e)
        {
            // If placeholder is showing, move cursor to start
            if (_isPlaceholderVisible)
            {
                // Puts the caret before the placeholder, so the box reads as empty.
                _inputArea.CaretIndex = 0;
            }

            // Highlight input border on focus
            if (_inputBorderPanel != null)
            {
                // Focus changes only the border colour.
                _inputBorderPanel.BackgroundColor = Theme.BorderFocused;
            }
        }

        private void OnInputLostFocus(object sender, EventArgs e)
        {
            // If empty, restore placeholder
            if (string.IsNullOrWhiteSpace(_inputArea.Text) || _inputArea.Text == "")
            {
                // Whitespace-only input counts as empty and is replaced by the placeholder when
                // the box loses focus.
                SetPlaceholderText();
            }

            // Reset border color on blur
            if (_inputBorderPanel != null)
            {
                _inputBorderPanel.BackgroundColor = Theme.BorderColor;
            }
        }

        private void OnInputMouseDown(object sender, MouseEventArgs e)
        {
            // Clear placeholder on click
            if (_isPlaceholderVisible)
            {
                // Any click in the box while the placeholder shows empties it, ready for typing.
                ClearPlaceholder();
            }
        }

        /// <summary>
        /// Sets the drag cursor. A Copy effect is offered only for URI data while idle.
        /// </summary>
        private void OnInputDragOver(object sender, DragEventArgs e)
        {
            // Only accept URI data while not processing.
            e.Effects = (e.Data != null && e.Data.ContainsUris && !_isProcessing)
                ? DragEffects.Copy
                : DragEffects.None;
        }

        private void OnInputDragDrop(object sender, DragEventArgs e)
        {
            // Repeats the drag-over checks, since a drop event can still arrive when they fail.
            if (_isProcessing || e.Data == null || !e.Data.ContainsUris) return;

            // Non-file URIs are dropped; if none remain, no event is raised.
            var paths = e.Data.Uris
                .Where(u => u != null && u.IsFile)
                .Select(u => u.LocalPath)
                .ToArray();

            if (paths.Length > 0)
            {
                FilesAttached?.Invoke(this, paths);
            }
        }

        /// <summary>
        /// Keys that must not clear the placeholder. Modifiers, Backspace and the keys with their
        /// own actions leave it showing.
        /// </summary>
        private bool IsControlKey(Keys key)
        {
            return key == Keys.Shift || key == Keys.Control || key == Keys.Alt ||
                   key == Keys.LeftShift || key == Keys.RightShift || key == Keys.LeftControl ||
                   key == Keys.RightControl || key == Keys.LeftAlt || key == Keys.RightAlt ||
                   key == Keys.Backspace || key == Keys.Tab || key == Keys.Escape || key == Keys.Enter;
        }

        /// <summary>
        /// Shared by the Enter key, the macOS KeyUp path and the send button. Each guard returns
        /// silently.
        /// </summary>
        private void SendCurrentMessage()
        {
            if (_isProcessing) return;

            // Surrounding whitespace is trimmed before sending; a null Text becomes empty.
            var text = _inputArea.Text?.Trim() ?? "";

            // The placeholder check stops the placeholder string from being sent as a message.
            if (string.IsNullOrWhiteSpace(text) || _isPlaceholderVisible)
                return;

            // Handlers run before the reset, and the box returns to placeholder and minimum height
            // afterwards.
            MessageSent?.Invoke(this, text);
            ResetInput();
        }

        /// <summary>
        /// Estimates line count from the text length and newlines, then clamps the height to 30 to
        /// 150px.
        /// </summary>
        private void AutoResizeInput()
        {
            if (_isPlaceholderVisible) return;

            // Line estimation accounting for word wrapping
            var text = _inputArea.Text ?? "";
            int charWidth = 8; // Approximate character width for the font
            int lineHeight = 18;
            // At least 300px is assumed, so a narrow or not-yet-laid-out panel does not inflate
            // the estimate.
            int availableWidth = Math.Max(this.Width - 20, 300);
            int charsPerLine = Math.Max(1, availableWidth / charWidth);

            // Example: 300px / 8 = 37 chars per line, so 100 chars gives ceil(100/37) = 3 lines.
            int estimatedLines = Math.Max(1, (int)Math.Ceiling((double)text.Length / charsPerLine));

            // Also count actual newlines
            int newlineCount = 0;
            foreach (char c in text)
                if (c == '\n') newlineCount++;
            // Uses whichever is larger, wrapped lines or newline count + 1, without adding the
            // two.
            estimatedLines = Math.Max(estimatedLines, newlineCount + 1);

            // 12px allows for padding. Example: 3 lines gives 3*18+12 = 66; 8 lines gives 156,
            // clamped to 150.
            int newHeight = estimatedLines * lineHeight + 12;
            newHeight = Math.Max(MIN_INPUT_HEIGHT, Math.Min(newHeight, MAX_INPUT_HEIGHT));

            // Only resize if significantly different
            if (Math.Abs(newHeight - _inputArea.Height) > 8)
            {
                // Resizes only when the change exceeds 8px, so the box does not flicker between
                // close heights.
                _inputArea.Height = newHeight;
            }
        }

        /// <summary>
        /// Focuses the input area.
        /// </summary>
        public void FocusInput()
        {
            // Queued on the UI thread, so callers on any thread can use it.
            Application.Instance?.AsyncInvoke(() =>
            {
                _inputArea.Focus();
                if (_isPlaceholderVisible)
                {
                    // Same caret rule as OnInputGotFocus.
                    _inputArea.CaretIndex = 0;
                }
            });
        }

        /// <summary>
        /// Disposes event handlers and prevents memory leaks.
        /// </summary>
        public void DisposeEvents()
        {
            // Stops the spinner timer so it does not keep ticking.
            StopChipSpinnerTimer();

            // Unsubscribe from theme changes
            ChatThemeManager.Instance.ThemeChanged -= OnThemeChanged;

            _inputArea.KeyDown -= OnInputKeyDown;
            _inputArea.TextChanged -= OnInputTextChanged;
            _inputArea.GotFocus -= OnInputGotFocus;
            _inputArea.LostFocus -= OnInputLostFocus;
            _inputArea.MouseDown -= OnInputMouseDown;

            // Mirrors BuildUI, which wires KeyUp only on macOS.
            if (IsMac)
            {
                _inputArea.KeyUp -= OnInputKeyUp;
            }
        }
    }
}
