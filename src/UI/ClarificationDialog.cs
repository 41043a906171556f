/*
 * Shows a borderless, always-on-top window that asks one or more clarification questions and
 * reports the user's choice through exactly one of three callbacks: submit, skip or cancel. The
 * constructor builds every answer control up front; each control's change handler writes into a
 * per-question answer map and then re-checks whether every required question has content, which
 * enables or disables Submit. Submit turns that map into answer objects keyed by question id. A
 * lock-guarded flag makes sure only the first of submit, skip, Escape, window closing or host
 * shutdown fires a callback. Subscriptions to the Grasshopper document server, canvas and host
 * window tie the dialog's lifetime and stacking to the host.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.GUI.Canvas;
using GH_Plugin.InlineChat.Utils;

namespace GH_Plugin.InlineChat.UI
{
    /// <summary>
    /// Modal dialog for collecting structured answers to clarification questions.
    /// Displayed before plan generation to disambiguate user intent.
    /// </summary>
    public class ClarificationDialog : Form
    {
        private readonly GH_Canvas _canvas;
        private readonly List<ClarificationQuestion> _questions;
        /// <summary>
        /// Answer control per question id, filled by CreateQuestionPanel; a duplicate id overwrites
        /// the earlier entry.
        /// </summary>
        private readonly Dictionary<string, Control> _answerControls = new Dictionary<string, Control>();
        /// <summary>
        /// Current raw answer per question id; the only source read by UpdateSubmitButtonState and
        /// OnSubmitClick. Choice questions store the option value or the Other text, yes/no stores
        /// "true" or "false", and text stores the typed string.
        /// </summary>
        private readonly Dictionary<string, object> _answerData = new Dictionary<string, object>();
        /// <summary>
        /// Per choice question, whether the Other radio is selected, so OnSubmitClick can tell free
        /// text from an option value that both live in _answerData.
        /// </summary>
        private readonly Dictionary<string, bool> _otherSelected = new Dictionary<string, bool>();
        private readonly string _context;
        private readonly Action<Dictionary<string, ClarificationAnswer>> _onSubmit;
        private readonly Action _onSkip;
        private readonly Action _onCancel;

        private TabControl _tabControl;
        private Button _submitButton;
        private Button _skipButton;
        /// <summary>
        /// Set once by whichever of submit, skip, Escape, Closing or CloseWithoutCallback gets
        /// there first; every later path sees it and invokes no callback.
        /// </summary>
        private bool _callbackInvoked = false;
        private readonly object _callbackLock = new object();
        /// <summary>
        /// Set only by CloseWithoutCallback; it makes repeat calls return early and stops the
        /// topmost handlers from touching the closing window.
        /// </summary>
        private bool _isDisposed = false;
        /// <summary>
        /// Host window found from the canvas; may be null, in which case no focus tracking is
        /// attached.
        /// </summary>
        private System.Windows.Forms.Form _grasshopperForm;

        // Window drag support
        private Drawable _dragHandle;
        private bool _isDragging;
        /// <summary>
        /// Mouse position inside the drag handle at press time, in handle coordinates.
        /// </summary>
        private PointF _dragStartPoint;
        
        // Size constraints for increased window size
        private const int FORM_MIN_WIDTH = 350;
        /// <summary>
        /// These bounds clamp both the initial computed size and every edge resize.
        /// </summary>
        private const int FORM_MIN_HEIGHT = 200;
        private const int FORM_MAX_WIDTH = 1000;
        private const int FORM_MAX_HEIGHT = 800;
        /// <summary>
        /// The grip dots are drawn at y = 6 with size 4, so they sit inside this height.
        /// </summary>
        private const int DRAG_HANDLE_HEIGHT = 16;
        
        // Edge resize support
        private const int EDGE_RESIZE_ZONE = 6; // Pixels from edge to trigger resize
        /// <summary>
        /// Resize state captured on mouse down; the start values are kept so each move is computed
        /// from the press, not from the previous move.
        /// </summary>
        private bool _isResizing;
        private ResizeEdge _resizeEdge;
        private Point _resizeStartLocation;
        private Size _resizeStartSize;
        private Point _resizeStartFormLocation;
        
        /// <summary>
        /// Bit flags so a corner is a combination, for example Right | Bottom = 10.
        /// </summary>
        [Flags]
        private enum ResizeEdge
        {
            None = 0,
            Left = 1,
            Right = 2,
            Top = 4,
            Bottom = 8
        }

        /// <summary>
        /// Callbacks may be null and are then skipped. The canvas must be non-null, since its
        /// Disposed event and FindForm are used here.
        /// </summary>
        public ClarificationDialog(
            GH_Canvas canvas,
            List<ClarificationQuestion> questions,
            string context,
            Action<Dictionary<string, ClarificationAnswer>> onSubmit,
            Action onSkip,
            Action onCancel)
        {
            _canvas = canvas;
            // A null question list becomes empty, so the dialog shows only context and buttons.
            _questions = questions ?? new List<ClarificationQuestion>();
            _context = context;
            _onSubmit = onSubmit;
            _onSkip = onSkip;
            _onCancel = onCancel;

            // Controls are built before any subscription, so a host event cannot reach a
            // half-built dialog.
            InitializeUI();
            
            // Subscribe to document and canvas closing events to prevent crashes
            Grasshopper.Instances.DocumentServer.DocumentRemoved += OnDocumentRemoved;
            // Both the last document closing and the canvas going away close the dialog through
            // CloseWithoutCallback, so no callback fires.
            _canvas.Disposed += OnCanvasDisposed;
            
            // Get reference to Grasshopper window for focus management
            _grasshopperForm = _canvas.FindForm();
            if (_grasshopperForm != null)
            {
                // Topmost follows the host: on while the host window is active, off when it loses
                // focus, so other applications can cover the dialog.
                _grasshopperForm.Activated += OnGrasshopperFormActivated;
                _grasshopperForm.Deactivate += OnGrasshopperFormDeactivated;
            }
        }

        private void InitializeUI()
        {
            Title = "Clarification Needed";
            Minimizable = false;
            Maximizable = false;
            Resizable = false;
            ShowInTaskbar = false;
            // With no system frame the window has no title bar or borders, which is why the drag
            // handle and the custom edge resize below exist; Resizable stays false because
            // resizing is done by hand.
            WindowStyle = WindowStyle.None;
            Topmost = true;

            if (PlatformHelper.IsWindows) BackgroundColor = Eto.Drawing.Colors.White;

            // Main layout - vertical stack for drag handle + content
            var mainLayout = new DynamicLayout();
            mainLayout.Padding = new Padding(0); // No padding - let drag handle go edge-to-edge
            mainLayout.Spacing = new Size(0, 0);

            // Drag handle at the top - full width, no padding
            _dragHandle = CreateDragHandle();
            // The handle is the first row of the unpadded outer layout, so it spans the full width
            // at the top.
            mainLayout.Add(_dragHandle);

            // Content panel with padding
            var contentPanel = new Panel
            {
                Padding = new Padding(12, 8, 12, 12)
            };

            var layout = new DynamicLayout();
            layout.Spacing = new Size(0, 10);

            // Context section
            if (!string.IsNullOrEmpty(_context))
            {
                var contextLabel = new Label
                {
                    Text = _context,
                    Wrap = WrapMode.Word,
                    Font = new Font(SystemFont.Default, 10f)
                };
                // Use platform-specific text color
                if (PlatformHelper.IsWindows) contextLabel.TextColor = Eto.Drawing.Color.FromArgb(80, 80, 80, 255);
                layout.Add(contextLabel);
            }

            // Questions section with tabs or single scrollable panel
            var questionsPanel = new Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true,
                ExpandContentHeight = false
            };

            var questionsLayout = new DynamicLayout();
            questionsLayout.Spacing = new Size(0, 10);

            // Two or more questions get one tab each; a single question is placed directly; zero
            // questions leave the scroll area empty.
            if (_questions.Count > 1)
            {
                // Multiple questions: use tabs
                _tabControl = new TabControl();
                foreach (var question in _questions)
                {
                    var tab = CreateQuestionTab(question);
                    _tabControl.Pages.Add(tab);
                }
                questionsLayout.Add(_tabControl, yscale: true);
            }
            else if (_questions.Count == 1)
            {
                // Single question: show directly
                var questionPanel = CreateQuestionPanel(_questions[0]);
                questionsLayout.Add(questionPanel, yscale: true);
            }

            questionsPanel.Content = questionsLayout;
            layout.Add(questionsPanel, yscale: true);

            // Button bar
            var buttonLayout = new DynamicLayout();
            buttonLayout.Spacing = new Size(10, 0);
            buttonLayout.BeginHorizontal();
            // A null item with scaling takes the spare width, pushing both buttons to the right.
            buttonLayout.Add(null, true); // Spacer

            _skipButton = new Button
            {
                Text = "Skip Planning",
                Width = 110,
                Height = 28
            };
            _skipButton.Click += OnSkipClick;
            buttonLayout.Add(_skipButton);

            // Submit starts disabled and is only enabled by UpdateSubmitButtonState.
            _submitButton = new Button
            {
                Text = "Submit",
                Width = 90,
                Height = 28,
                Enabled = false
            };
            _submitButton.Click += OnSubmitClick;
            buttonLayout.Add(_submitButton);

            buttonLayout.EndHorizontal();
            layout.Add(buttonLayout);

            contentPanel.Content = layout;
            mainLayout.Add(contentPanel, yscale: true);
            
            Content = mainLayout;

            // Calculate optimal size based on content BEFORE showing window
            var (optimalWidth, optimalHeight) = CalculateOptimalSize();
            Size = new Size(
                Math.Max(FORM_MIN_WIDTH, Math.Min(optimalWidth, FORM_MAX_WIDTH)),
                Math.Max(FORM_MIN_HEIGHT, Math.Min(optimalHeight, FORM_MAX_HEIGHT))
            );

            // Setup edge resize support for borderless window
            SetupEdgeResize();

            // Handle window closing
            Closing += (s, e) =>
            {
                // The Closing handler runs on every close, including those started by submit, skip
                // and Escape; because those set _callbackInvoked first, only a close from
                // elsewhere reaches the cancel callback here.
                UnsubscribeFromEvents();
                
                lock (_callbackLock)
                {
                    if (_callbackInvoked)
                        return;
                    _callbackInvoked = true;
                }
                _onCancel?.Invoke();
            };

            // Escape claims the flag and invokes cancel before Close, so the Closing handler then
            // sees the flag and does not cancel a second time.
            KeyDown += (s, e) =>
            {
                if (e.Key == Eto.Forms.Keys.Escape)
                {
                    lock (_callbackLock)
                    {
                        if (_callbackInvoked)
                            return;
                        _callbackInvoked = true;
                    }
                    _onCancel?.Invoke();
                    Close();
                }
            };

            // Default values chosen while building may already satisfy every required question,
            // and a list with no required questions enables Submit right away.
            UpdateSubmitButtonState();
        }

        /// <summary>
        /// Calculate optimal window size based on content
        /// </summary>
        private (int width, int height) CalculateOptimalSize()
        {
            int maxTextWidth = 0;
            int maxHeight = 0;
            
            // Calculate based on all questions
            foreach (var question in _questions)
            {
                int textWidth = 0;
                int questionHeight = 0;
                
                // Question text
                int questionTextWidth = (int)(question.Text.Length * 7.5f);
                textWidth = Math.Max(textWidth, questionTextWidth);
                questionHeight += 25; // Question label
                
                // Options
                switch (question.Type)
                {
                    case "choice":
                        foreach (var option in question.Options ?? new List<ClarificationOption>())
                        {
                            // Option labels use about 6.5 px per character plus 30 for the radio
                            // glyph; descriptions use 5.5 px plus their 20 px indent.
                            int optionWidth = (int)(option.Label.Length * 6.5f) + 30;
                            textWidth = Math.Max(textWidth, optionWidth);
                            questionHeight += 28; // Each radio option
                            
                            if (!string.IsNullOrEmpty(option.Description))
                            {
                                int descWidth = 20 + (int)(option.Description.Length * 5.5f);
                                textWidth = Math.Max(textWidth, descWidth);
                                questionHeight += 18;
                            }
                        }
                        // Every choice question also gets the Other radio and its text area,
                        // matching CreateChoiceControl.
                        questionHeight += 28; // "Other" option
                        questionHeight += 85; // Other text area
                        textWidth = Math.Max(textWidth, 420); // Minimum for other text area
                        break;
                    case "yes_no":
                        questionHeight += 35; // Yes/No buttons
                        textWidth = Math.Max(textWidth, 150);
                        break;
                    case "text":
                        questionHeight += 90; // Text area
                        textWidth = Math.Max(textWidth, 300);
                        break;
                    default:
                        questionHeight += 40;
                        break;
                }
                
                maxTextWidth = Math.Max(maxTextWidth, textWidth);
                // Only the tallest question counts, because with tabs just one question is visible
                // at a time.
                maxHeight = Math.Max(maxHeight, questionHeight + 10); // Tallest question plus spacing
            }
            
            // Add padding for window borders, scrollbar, buttons
            int width = maxTextWidth + 24; // padding (12px each side)
            
            // Height calculation: header + questions + button bar
            int height = 86; // padding (12+12) + button bar (62)
            if (!string.IsNullOrEmpty(_context))
            {
                height += 30; // Context text
            }
            if (_questions.Count > 1)
            {
                height += 30; // Tab header
            }
            height += maxHeight;
            
            return (width, height);
        }

        /// <summary>
        /// Create drag handle that allows moving the borderless window
        /// </summary>
        private Drawable CreateDragHandle()
        {
            // A Drawable is used so the handle can paint its own grip and take mouse events across
            // the whole strip.
            var handle = new Drawable
            {
                Height = DRAG_HANDLE_HEIGHT,
                BackgroundColor = Eto.Drawing.Color.FromArgb(245, 245, 245, 255)
            };

            // Paint grip lines for visual affordance
            handle.Paint += (s, e) =>
            {
                var graphics = e.Graphics;
                var gripColor = Eto.Drawing.Color.FromArgb(180, 180, 180, 255);
                
                // Draw three dots in the center
                float centerX = handle.Width / 2f;
                float centerY = 6f;
                float dotSize = 4f;
                float spacing = 10f;
                
                for (int i = -1; i <= 1; i++)
                {
                    graphics.FillEllipse(gripColor,
                        centerX + (i * spacing) - dotSize/2,
                        centerY,
                        dotSize, dotSize);
                }
            };

            // Mouse handlers for dragging
            handle.MouseDown += (s, e) =>
            {
                // Only the primary button starts a drag; other buttons are ignored.
                if (e.Buttons == MouseButtons.Primary)
                {
                    _isDragging = true;
                    _dragStartPoint = new PointF(e.Location.X, e.Location.Y);
                    handle.Cursor = Cursors.Move;
                }
            };

            handle.MouseMove += (s, e) =>
            {
                // The window moves by the offset from the press point. The handle moves with the
                // window, so after each move the cursor is back at roughly the press point and the
                // next delta is only the new motion.
                if (_isDragging)
                {
                    var delta = new PointF(e.Location.X - _dragStartPoint.X,
                                          e.Location.Y - _dragStartPoint.Y);
                    Location = new Point(Location.X + (int)delta.X,
                                        Location.Y + (int)delta.Y);
                }
            };

            handle.MouseUp += (s, e) =>
            {
                // Any mouse up ends the drag, whatever button was pressed.
                _isDragging = false;
                handle.Cursor = Cursors.Default;
            };

            handle.MouseEnter += (s, e) =>
            {
                handle.Cursor = Cursors.Move;
            };

            handle.MouseLeave += (s, e) =>
            {
                // While dragging the move cursor stays even if the pointer leaves the strip.
                if (!_isDragging)
                {
                    handle.Cursor = Cursors.Default;
                }
            };

            return handle;
        }

        /// <summary>
        /// Setup edge-based resize handling for the borderless window
        /// </summary>
        private void SetupEdgeResize()
        {
            MouseDown += (s, e) =>
            {
                // Resize starts only when the press lands within EDGE_RESIZE_ZONE of an edge with
                // the primary button.
                var edge = GetResizeEdge(e.Location);
                if (edge != ResizeEdge.None && e.Buttons == MouseButtons.Primary)
                {
                    _isResizing = true;
                    _resizeEdge = edge;
                    // Screen coordinates are captured because a left-edge resize moves the window,
                    // which would shift form-relative mouse positions mid-drag.
                    var startScreen = Mouse.Position;
                    _resizeStartLocation = new Point((int)startScreen.X, (int)startScreen.Y);
                    _resizeStartSize = Size;
                    _resizeStartFormLocation = Location;
                }
            };

            MouseMove += (s, e) =>
            {
                // New size and position are rebuilt from the values saved at press time plus the
                // total mouse travel since then.
                if (_isResizing)
                {
                    var currentScreen = Mouse.Position;
                    var delta = new Point((int)currentScreen.X - _resizeStartLocation.X,
                                         (int)currentScreen.Y - _resizeStartLocation.Y);
                    
                    int newWidth = _resizeStartSize.Width;
                    int newHeight = _resizeStartSize.Height;
                    int newX = _resizeStartFormLocation.X;
                    int newY = _resizeStartFormLocation.Y;

                    // Handle horizontal resizing
                    if (_resizeEdge.HasFlag(ResizeEdge.Right))
                    {
                        newWidth = _resizeStartSize.Width + delta.X;
                    }
                    else if (_resizeEdge.HasFlag(ResizeEdge.Left))
                    {
                        // Dragging the left edge left makes delta.X negative, so width grows and
                        // the window's X moves by the same amount. Example: start X 100, width
                        // 500, delta -50 gives X 50, width 550.
                        newWidth = _resizeStartSize.Width - delta.X;
                        // When the new width is outside the limits the window stays at its start X
                        // and the width is clamped below.
                        if (newWidth >= FORM_MIN_WIDTH && newWidth <= FORM_MAX_WIDTH)
                        {
                            newX = _resizeStartFormLocation.X + delta.X;
                        }
                    }

                    // Handle vertical resizing
                    if (_resizeEdge.HasFlag(ResizeEdge.Bottom))
                    {
                        newHeight = _resizeStartSize.Height + delta.Y;
                    }
                    else if (_resizeEdge.HasFlag(ResizeEdge.Top))
                    {
                        // Mirrors the left-edge logic for the top edge: height shrinks as the top
                        // moves down and Y is only moved while the height stays within limits.
                        newHeight = _resizeStartSize.Height - delta.Y;
                        if (newHeight >= FORM_MIN_HEIGHT && newHeight <= FORM_MAX_HEIGHT)
                        {
                            newY = _resizeStartFormLocation.Y + delta.Y;
                        }
                    }

                    // Apply constraints
                    newWidth = Math.Max(FORM_MIN_WIDTH, Math.Min(newWidth, FORM_MAX_WIDTH));
                    newHeight = Math.Max(FORM_MIN_HEIGHT, Math.Min(newHeight, FORM_MAX_HEIGHT));

                    Size = new Size(newWidth, newHeight);
                    Location = new Point(newX, newY);
                }
                else
                {
                    // Update cursor based on position
                    var edge = GetResizeEdge(e.Location);
                    this.Cursor = GetCursorForEdge(edge);
                }
            };

            MouseUp += (s, e) =>
            {
                // Any mouse up ends the resize and resets the cursor.
                _isResizing = false;
                _resizeEdge = ResizeEdge.None;
                this.Cursor = Cursors.Default;
            };

            MouseLeave += (s, e) =>
            {
                if (!_isResizing)
                {
                    this.Cursor = Cursors.Default;
                }
            };
        }

        /// <summary>
        /// Determine which edge (if any) the mouse position is on
        /// </summary>
        private ResizeEdge GetResizeEdge(PointF location)
        {
            var edge = ResizeEdge.None;

            if (location.X <= EDGE_RESIZE_ZONE)
                edge |= ResizeEdge.Left;
            else if (location.X >= Size.Width - EDGE_RESIZE_ZONE)
                edge |= ResizeEdge.Right;

            // Only the bottom edge is tested vertically; Top is never set here.
            if (location.Y >= Size.Height - EDGE_RESIZE_ZONE)
                edge |= ResizeEdge.Bottom;

            // No top resize since drag handle is at top
            
            return edge;
        }

        /// <summary>
        /// Get the appropriate cursor for the current resize edge
        /// </summary>
        private Eto.Forms.Cursor GetCursorForEdge(ResizeEdge edge)
        {
            switch (edge)
            {
                case ResizeEdge.Left:
                case ResizeEdge.Right:
                    return Cursors.SizeLeft;
                case ResizeEdge.Top:
                case ResizeEdge.Bottom:
                    return Cursors.SizeTop;
                case ResizeEdge.Left | ResizeEdge.Top:
                    return Cursors.SizeTopLeft;
                case ResizeEdge.Right | ResizeEdge.Top:
                    return Cursors.SizeTopRight;
                case ResizeEdge.Left | ResizeEdge.Bottom:
                    return Cursors.SizeBottomLeft;
                case ResizeEdge.Right | ResizeEdge.Bottom:
                    return Cursors.SizeBottomRight;
                default:
                    return Cursors.Default;
            }
        }

        private TabPage CreateQuestionTab(ClarificationQuestion question)
        {
            // The tab label uses the question's first position in the list plus one, so the first
            // question is "Q1".
            var tabIndex = _questions.IndexOf(question) + 1;
            var tab = new TabPage
            {
                Text = $"Q{tabIndex}",
                Padding = new Padding(10),
                Content = CreateQuestionPanel(question)
            };
            return tab;
        }

        /// <summary>
        /// Builds the bold question label plus the answer control for the question's Type and
        /// records that control by question id. An unrecognised type shows a label and writes no
        /// answer.
        /// </summary>
        private Control CreateQuestionPanel(ClarificationQuestion question)
        {
            var layout = new DynamicLayout();
            layout.Spacing = new Size(0, 10);

            // Question text - more prominent
            var questionLabel = new Label
            {
                Text = question.Text,
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Bold, 11f)
            };
            // Use platform-specific text color
            if (PlatformHelper.IsWindows) questionLabel.TextColor = Eto.Drawing.Colors.Black;
            layout.Add(questionLabel);

            // Answer control based on type
            Control answerControl;
            switch (question.Type)
            {
                case "choice":
                    answerControl = CreateChoiceControl(question);
                    break;
                case "yes_no":
                    answerControl = CreateYesNoControl(question);
                    break;
                case "text":
                    answerControl = CreateTextControl(question);
                    break;
                default:
                    answerControl = new Label { Text = "Unknown question type" };
                    break;
            }

            _answerControls[question.Id] = answerControl;
            layout.Add(answerControl, yscale: true);

            return layout;
        }

        /// <summary>
        /// Builds a radio group with one button per option plus a final Other button and a text
        /// area for free text. Each selection writes the option value, or the Other text, into
        /// _answerData and re-checks Submit.
        /// </summary>
        private Control CreateChoiceControl(ClarificationQuestion question)
        {
            var layout = new DynamicLayout();
            layout.Spacing = new Size(0, 8);

            var radioButtons = new List<RadioButton>();
            RadioButton firstButton = null;
            RadioButton otherButton = null;
            TextArea otherTextArea = null;
            
            // Starts as not Other, so OnSubmitClick treats a default selection as an option value.
            _otherSelected[question.Id] = false;

            foreach (var option in question.Options ?? new List<ClarificationOption>())
            {
                var optionLayout = new DynamicLayout();
                optionLayout.Spacing = new Size(0, 2);
                
                // The first button is made with a null group and every later one joins it, so all
                // options and Other form one exclusive group.
                var radioButton = new RadioButton(firstButton)
                {
                    Text = option.Label,
                    Tag = option.Value
                };

                if (firstButton == null)
                    firstButton = radioButton;

                // The closure reads otherTextArea when the event fires; it is still null here, but
                // by then it is assigned below, so choosing an option disables the Other text
                // area.
                radioButton.CheckedChanged += (s, e) =>
                {
                    if (radioButton.Checked)
                    {
                        _answerData[question.Id] = option.Value;
                        _otherSelected[question.Id] = false;
                        if (otherTextArea != null)
                            otherTextArea.Enabled = false;
                        UpdateSubmitButtonState();
                    }
                };

                // Set default if specified
                if (!string.IsNullOrEmpty(question.DefaultValue) && option.Value == question.DefaultValue)
                {
                    radioButton.Checked = true;
                    _answerData[question.Id] = option.Value;
                }

                radioButtons.Add(radioButton);
                optionLayout.Add(radioButton);

                // Add description if present
                if (!string.IsNullOrEmpty(option.Description))
                {
                    var descLabel = new Label
                    {
                        Text = option.Description,
                        Font = new Font(SystemFont.Default, 9f),
                        Wrap = WrapMode.Word
                    };
                    // Use platform-specific text color
                    if (PlatformHelper.IsWindows) descLabel.TextColor = Eto.Drawing.Color.FromArgb(100, 100, 100, 255);
                    
                    // The description is indented 20 px so it lines up with the radio text, not
                    // the glyph.
                    var descContainer = new Panel
                    {
                        Padding = new Padding(20, 0, 0, 0)
                    };
                    descContainer.Content = descLabel;

                    optionLayout.Add(descContainer);
                }

                layout.Add(optionLayout);
            }

            // Add "Other" option with text field
            var otherLayout = new DynamicLayout();
            otherLayout.Spacing = new Size(0, 4);

            // Joins the same group as the options; with no options, firstButton is null and Other
            // stands alone.
            otherButton = new RadioButton(firstButton)
            {
                Text = "Other",
                Tag = "__other__"
            };
            radioButtons.Add(otherButton);
            otherLayout.Add(otherButton);

            // The text area stays disabled until Other is chosen, so typing only happens in Other
            // mode.
            otherTextArea = new TextArea
            {
                Height = 60,
                Width = 400,  // Explicit wider width
                Wrap = true,
                Enabled = false,
                BackgroundColor = Eto.Drawing.Color.FromArgb(250, 250, 250, 255)
            };

            var textContainer = new DynamicLayout();
            textContainer.Padding = new Padding(20, 4, 0, 0);
            textContainer.Add(otherTextArea);
            otherLayout.Add(textContainer);

            otherButton.CheckedChanged += (s, e) =>
            {
                if (otherButton.Checked)
                {
                    otherTextArea.Enabled = true;
                    otherTextArea.Focus();
                    // Whatever text is already present becomes the answer at once; empty text
                    // counts as unanswered for a required question.
                    _answerData[question.Id] = otherTextArea.Text;
                    _otherSelected[question.Id] = true;
                    UpdateSubmitButtonState();
                }
            };

            otherTextArea.TextChanged += (s, e) =>
            {
                // Text typed while another option is selected would not be saved; only edits made
                // while Other is checked update the answer.
                if (otherButton.Checked)
                {
                    _answerData[question.Id] = otherTextArea.Text;
                    UpdateSubmitButtonState();
                }
            };

            layout.Add(otherLayout);

            return layout;
        }

        /// <summary>
        /// Two grouped radio buttons that write "true" or "false". Nothing is selected unless a
        /// default is given.
        /// </summary>
        private Control CreateYesNoControl(ClarificationQuestion question)
        {
            var layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 20
            };

            var yesButton = new RadioButton
            {
                Text = "Yes",
                Tag = "true"
            };

            var noButton = new RadioButton(yesButton)
            {
                Text = "No",
                Tag = "false"
            };

            yesButton.CheckedChanged += (s, e) =>
            {
                if (yesButton.Checked)
                {
                    _answerData[question.Id] = "true";
                    UpdateSubmitButtonState();
                }
            };

            noButton.CheckedChanged += (s, e) =>
            {
                if (noButton.Checked)
                {
                    _answerData[question.Id] = "false";
                    UpdateSubmitButtonState();
                }
            };

            // Set default
            if (!string.IsNullOrEmpty(question.DefaultValue))
            {
                // "true" or "yes" in any letter case selects Yes; any other non-empty default
                // selects No. Example: "Maybe" selects No.
                if (question.DefaultValue.ToLower() == "true" || question.DefaultValue.ToLower() == "yes")
                {
                    yesButton.Checked = true;
                    _answerData[question.Id] = "true";
                }
                else
                {
                    noButton.Checked = true;
                    _answerData[question.Id] = "false";
                }
            }

            layout.Items.Add(yesButton);
            layout.Items.Add(noButton);

            return layout;
        }

        /// <summary>
        /// A free-text answer; every text change overwrites the stored answer and re-checks Submit.
        /// </summary>
        private Control CreateTextControl(ClarificationQuestion question)
        {
            var textArea = new TextArea
            {
                Height = 80,
                Wrap = true,
                Text = question.DefaultValue ?? ""
            };

            // Initialize answer data with default value if present
            if (!string.IsNullOrEmpty(question.DefaultValue))
            {
                _answerData[question.Id] = question.DefaultValue;
            }

            textArea.TextChanged += (s, e) =>
            {
                _answerData[question.Id] = textArea.Text;
                UpdateSubmitButtonState();
            };

            return textArea;
        }

        /// <summary>
        /// Enables Submit only when every required question has a stored answer with content.
        /// Optional questions are skipped, and the loop stops at the first gap.
        /// </summary>
        private void UpdateSubmitButtonState()
        {
            // Question controls are built in InitializeUI before the Submit button exists, so
            // handlers fired during construction must return here.
            if (_submitButton == null)
                return;

            bool allAnswered = true;
            foreach (var question in _questions)
            {
                if (!question.Required)
                    continue;

                if (!_answerData.TryGetValue(question.Id, out var answer))
                {
                    allAnswered = false;
                    break;
                }
                
                // Also check that the answer has content
                var hasValue = question.Type switch
                {
                    "choice" => answer != null && !string.IsNullOrEmpty(answer.ToString()),
                    "yes_no" => answer != null && !string.IsNullOrEmpty(answer.ToString()),
                    "text" => answer != null && !string.IsNullOrWhiteSpace(answer.ToString()),
                    _ => true
                };
                if (!hasValue)
                {
                    allAnswered = false;
                    break;
                }
            }

            _submitButton.Enabled = allAnswered;
        }

        private void OnSubmitClick(object? sender, EventArgs e)
        {
            // The flag is claimed under the lock before any work, so a second click or a racing
            // close cannot fire another callback.
            lock (_callbackLock)
            {
                if (_callbackInvoked) return;
                _callbackInvoked = true;
            }

            // Both buttons are disabled at once so the window cannot take further input while
            // closing.
            _submitButton.Enabled = false;
            _skipButton.Enabled = false;
            
            // Build answers dictionary
            var answers = new Dictionary<string, ClarificationAnswer>();
            // Every question gets an entry keyed by its id, even unanswered ones, which carry only
            // QuestionId.
            foreach (var question in _questions)
            {
                var answer = new ClarificationAnswer { QuestionId = question.Id };
                
                if (_answerData.TryGetValue(question.Id, out var value))
                {
                    switch (question.Type)
                    {
                        case "choice":
                            // Check if "Other" was selected
                            if (_otherSelected.TryGetValue(question.Id, out var isOther) && isOther)
                            {
                                answer.TextValue = value?.ToString();
                                answer.SelectedOption = null;
                            }
                            else
                            {
                                answer.SelectedOption = value?.ToString();
                            }
                            break;
                        case "yes_no":
                            // Yes/no answers travel as the text "true" or "false" in TextValue.
                            answer.TextValue = value?.ToString();
                            break;
                        case "text":
                            answer.TextValue = value?.ToString();
                            break;
                    }
                }

                answers[question.Id] = answer;
            }

            // Close runs before the submit callback; because the flag is already set, the Closing
            // handler does not also cancel.
            Close();
            _onSubmit?.Invoke(answers);
        }

        /// <summary>
        /// Follows the same claim, disable, close, invoke order as submit, but reports a skip with
        /// no answers.
        /// </summary>
        private void OnSkipClick(object? sender, EventArgs e)
        {
            lock (_callbackLock)
            {
                if (_callbackInvoked) return;
                _callbackInvoked = true;
            }

            _submitButton.Enabled = false;
            _skipButton.Enabled = false;

            Close();
            _onSkip?.Invoke();
        }

        /// <summary>
        /// Handle Grasshopper window activation - keep the dialog on top
        /// </summary>
        private void OnGrasshopperFormActivated(object sender, EventArgs e)
        {
            if (_isDisposed)
                return;
                
            // Queued on the UI thread rather than run inline; by the time it runs the dialog may
            // be closing, hence the catch.
            Eto.Forms.Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    Topmost = true;
                }
                catch
                {
                    // Ignore any errors if dialog is being disposed
                }
            });
        }
        
        /// <summary>
        /// Handle Grasshopper window deactivate - release topmost so other applications can cover the dialog
        /// </summary>
        private void OnGrasshopperFormDeactivated(object sender, EventArgs e)
        {
            if (_isDisposed)
                return;
                
            // Same queued pattern as activation, turning Topmost off so the dialog does not float
            // over other applications.
            Eto.Forms.Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    Topmost = false;
                }
                catch
                {
                    // Ignore if already disposed
                }
            });
        }

        /// <summary>
        /// Handle Grasshopper document removed - close dialog if no documents remain
        /// </summary>
        private void OnDocumentRemoved(Grasshopper.Kernel.GH_DocumentServer sender, Grasshopper.Kernel.GH_Document doc)
        {
            // Closes only when the last open document is removed; removing one of several leaves
            // the dialog open.
            if (sender.DocumentCount == 0)
            {
                CloseWithoutCallback();
            }
        }
        
        /// <summary>
        /// Handle canvas disposed - close dialog to prevent crashes from disposed parent
        /// </summary>
        private void OnCanvasDisposed(object sender, EventArgs e)
        {
            // The canvas has been disposed, so the dialog closes without reporting a cancel.
            CloseWithoutCallback();
        }

        /// <summary>
        /// Safely close the dialog without invoking callbacks (for parent disposal)
        /// </summary>
        private void CloseWithoutCallback()
        {
            if (_isDisposed)
                return;
            
            // Set before any other step so a second host event, or a topmost handler, returns
            // early.
            _isDisposed = true;
            
            try
            {
                lock (_callbackLock)
                {
                    _callbackInvoked = true;
                }
                UnsubscribeFromEvents();
                
                // Invoke waits for the UI thread, so Close has run or failed by the time this
                // method returns.
                Eto.Forms.Application.Instance?.Invoke(() =>
                {
                    try
                    {
                        Close();
                    }
                    catch (Exception ex)
                    {
                        global::InlineChat.Logging.DevelopmentLogger.LogWarning("ClarificationDialog", $"Error closing dialog: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogWarning("ClarificationDialog", $"Error in CloseWithoutCallback: {ex.Message}");
            }
        }

        /// <summary>
        /// Unsubscribe from all events to prevent memory leaks and crashes
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            try
            {
                Grasshopper.Instances.DocumentServer.DocumentRemoved -= OnDocumentRemoved;
                if (_canvas != null)
                {
                    _canvas.Disposed -= OnCanvasDisposed;
                }
                if (_grasshopperForm != null)
                {
                    _grasshopperForm.Activated -= OnGrasshopperFormActivated;
                    _grasshopperForm.Deactivate -= OnGrasshopperFormDeactivated;
                }
            }
            catch
            {
                // Ignore errors during cleanup
            }
        }

        /// <summary>
        /// Show the dialog at the specified canvas position
        /// </summary>
        public void ShowAtCenter(System.Drawing.Point canvasCenter)
        {
            var screenPoint = _canvas.PointToScreen(canvasCenter);
            Location = new Eto.Drawing.Point(
                screenPoint.X - (Size.Width / 2),
                screenPoint.Y - (Size.Height / 2)
            );

            EnsureOnScreen();
            Show();
        }

        /// <summary>
        /// Show the dialog near a node (below it)
        /// </summary>
        public void ShowNearLocation(System.Drawing.PointF location)
        {
            var screenPoint = _canvas.PointToScreen(new System.Drawing.Point((int)location.X, (int)location.Y));
            Location = new Eto.Drawing.Point(
                screenPoint.X,
                screenPoint.Y
            );

            EnsureOnScreen();
            Show();
        }

        private void EnsureOnScreen()
        {
            // Uses the screen holding the top-left corner; if none is found the position is left
            // unchanged.
            var screen = Screen.FromPoint(Location);
            if (screen == null)
                return;

            var workingArea = screen.WorkingArea;
            int x = Location.X;
            int y = Location.Y;

            // Right and bottom overflow are fixed first, then left and top, so a dialog larger
            // than the working area ends up aligned to its left and top. Example: right edge 1920,
            // X 1700, width 400 gives X 1520.
            if (x + Size.Width > workingArea.Right)
                x = (int)workingArea.Right - Size.Width;
            if (y + Size.Height > workingArea.Bottom)
                y = (int)workingArea.Bottom - Size.Height;
            if (x < workingArea.Left)
                x = (int)workingArea.Left;
            if (y < workingArea.Top)
                y = (int)workingArea.Top;

            Location = new Eto.Drawing.Point(x, y);
        }
    }
}
