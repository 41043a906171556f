using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat
{
    /// <summary>
    /// Manages the inline chat UI within the Grasshopper canvas
    /// </summary>
    public class InlineChatManager
    {
        private readonly GH_Canvas _canvas;
        private readonly CommandExecutor _commandExecutor;
        private TextBox _inputBox;
        private Panel _chatPanel;
        private Panel _dragHandle; // Top drag handle
        private Panel _separatorLine; // Line between input and suggestions
        private Panel _resizeHandleBottomRight;
        private Panel _resizeHandleBottomLeft;
        private Panel _resizeHandleTopRight;
        private Panel _resizeHandleTopLeft;
        private ListBox _suggestionBox;
        
        // State tracking
        private bool _isActive = false;
        private bool _isDragging = false;
        private bool _isResizing = false;
        private ResizeDirection _resizeDirection = ResizeDirection.BottomRight;
        private Point _dragStartPoint;
        private Point _dragStartLocation;
        private Size _resizeStartSize;
        private Point _resizeStartPoint;
        private bool _isPlaceholderVisible = false;
        private const string PLACEHOLDER_TEXT = "Type /help for command menu";
        private bool _isSuggestionVisible = false;

        private int _selectedSuggestionIndex = -1;
        
        // Layout constants
        private Size _minPanelSize = new Size(300, 50);
        private Size _maxPanelSize = new Size(800, 400);
        private Size _defaultPanelSize = new Size(400, 50);

        private enum ResizeDirection
        {
            BottomRight,
            BottomLeft,
            TopRight,
            TopLeft
        }
        
        // Available commands and their descriptions
        private readonly List<CommandSuggestion> _availableCommands = new List<CommandSuggestion>
        {
            new CommandSuggestion("/edit", "Use AI to generate your Grasshopper definition"),
            new CommandSuggestion("/ask", "General chat with the AI"),
            new CommandSuggestion("/script", "Generates a script"),
            new CommandSuggestion("/explain", "Explains your Grasshopper definition"),
            new CommandSuggestion("/help", "Shows available commands and help"),
            new CommandSuggestion("/feedback", "Send feedback about the plugin")
        };
        
        /// <summary>
        /// Creates a new inline chat manager
        /// </summary>
        public InlineChatManager(GH_Canvas canvas)
        {
            // Every later step adds to or positions against this canvas, so a missing canvas fails
            // here rather than later.
            _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
            _commandExecutor = new CommandExecutor();
            // Builds the controls once; ShowChat and HideChat only toggle visibility and reset
            // state.
            CreateChatUI();
        }
        
        /// <summary>
        /// Gets whether the chat UI is currently visible
        /// </summary>
        public bool IsActive => _isActive;

        /// <summary>
        /// Creates the chat UI components
        /// </summary>
        private void CreateChatUI()
        {
            // Main chat panel with drag handle
            _chatPanel = new Panel
            {
                Size = _defaultPanelSize,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false
            };

            // Top drag handle area
            _dragHandle = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(400, 10),
                BackColor = Color.FromArgb(240, 240, 240),
                Cursor = Cursors.SizeAll
            };
            
            // Add drag indicator (dots)
            _dragHandle.Paint += (s, e) =>
            {
                // Three 4px dots 12px apart, centred on the handle; for a 400px handle they start
                // at x 186, 198 and 210.
                using (var brush = new SolidBrush(Color.FromArgb(180, 180, 180)))
                {
                    int centerX = _dragHandle.Width / 2;
                    
                    // Draw three dots for drag indicator
                    for (int i = -1; i <= 1; i++)
                    {
                        e.Graphics.FillEllipse(brush, 
                            centerX + (i * 12) - 2, 3, 4, 4);
                    }
                }
            };

            // Subscribe to drag handle events
            _dragHandle.MouseDown += OnPanelMouseDown;
            _dragHandle.MouseMove += OnPanelMouseMove;
            _dragHandle.MouseUp += OnPanelMouseUp;

            // Input text box
            _inputBox = new TextBox
            {
                Location = new Point(2, 12),
                Size = new Size(396, 36),
                BackColor = Color.White,
                ForeColor = Color.Gray,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 11),
                Multiline = true,
                WordWrap = true,
                ScrollBars = ScrollBars.None,
                Text = PLACEHOLDER_TEXT
            };
            _inputBox.TextAlign = HorizontalAlignment.Left;
            _isPlaceholderVisible = true;

            // Subscribe to input box events
            _inputBox.KeyDown += OnInputBoxKeyDown;
            _inputBox.KeyPress += OnInputBoxKeyPress;
            _inputBox.Enter += OnInputBoxEnter;
            _inputBox.Leave += OnInputBoxLeave;
            _inputBox.TextChanged += OnInputBoxTextChanged;
            _inputBox.Click += OnInputBoxClick;
            
            // Create resize handles
            CreateResizeHandles();

            // Separator line between input and suggestions (initially hidden)
            _separatorLine = new Panel
            {
                Location = new Point(2, 48),
                Size = new Size(396, 1),
                BackColor = Color.FromArgb(200, 200, 200),
                Visible = false
            };

            // Suggestion box (initially hidden)
            _suggestionBox = new ListBox
            {
                Location = new Point(2, 50),
                Size = new Size(396, 120),
                BackColor = Color.FromArgb(240, 240, 240),
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10),
                Visible = false,
                IntegralHeight = false,
                ScrollAlwaysVisible = false,
                HorizontalScrollbar = false,
                SelectionMode = SelectionMode.One
            };
            
            // Subscribe to suggestion box events
            _suggestionBox.Click += OnSuggestionBoxClick;
            _suggestionBox.MouseDoubleClick += OnSuggestionBoxDoubleClick;

            // Add controls to panel
            _chatPanel.Controls.Add(_dragHandle);
            _chatPanel.Controls.Add(_inputBox);
            _chatPanel.Controls.Add(_resizeHandleBottomRight);
            _chatPanel.Controls.Add(_resizeHandleBottomLeft);
            _chatPanel.Controls.Add(_resizeHandleTopRight);
            _chatPanel.Controls.Add(_resizeHandleTopLeft);
            _chatPanel.Controls.Add(_separatorLine);
            _chatPanel.Controls.Add(_suggestionBox);

            // Add panel to canvas
            _canvas.Controls.Add(_chatPanel);
        }

        /// <summary>
        /// Shows the chat UI centered on canvas
        /// </summary>
        public void ShowChat()
        {
            // Showing again while open would reset the size and position under the user.
            if (_isActive) return;

            _isActive = true;
            
            // Reset panel to default size
            ResizeChatPanel(_defaultPanelSize.Width, _defaultPanelSize.Height);
            
            // Center panel on canvas
            var canvasBounds = _canvas.ClientRectangle;
            // Centres in client pixels; with a 1000x600 canvas and a 400x50 panel the panel goes
            // to (300, 275).
            _chatPanel.Location = new Point(
                (canvasBounds.Width - _chatPanel.Width) / 2,
                (canvasBounds.Height - _chatPanel.Height) / 2
            );
            
            _chatPanel.Visible = true;
            
            // Ensure placeholder text is shown
            SetPlaceholderText();
            
            // Bring to front and focus
            _chatPanel.BringToFront();
            _inputBox.Select();
            _inputBox.Focus();
            
            // Force focus again once pending messages are processed
            _canvas.BeginInvoke(new Action(() => 
            {
                _inputBox.Focus();
                // Puts the caret at the start so the placeholder is not selected.
                _inputBox.Select(0, 0);
            }));
        }

        /// <summary>
        /// Hides the chat UI
        /// </summary>
        public void HideChat()
        {
            if (!_isActive) return;

            _isActive = false;
            _chatPanel.Visible = false;
            // Also shrinks the panel back around the input box if suggestions were open.
            HideSuggestions();
            
            // Reset to placeholder
            SetPlaceholderText();
            
            // Hands keyboard input back to the canvas so its shortcuts work again.
            _canvas.Focus();
        }

        /// <summary>
        /// Handles key down events in the input box
        /// </summary>
        private void OnInputBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Handle suggestion navigation FIRST (before other processing)
            if (_isSuggestionVisible && _suggestionBox.Items.Count > 0)
            {
                // Navigation runs before the Return and Escape handling so arrow and Tab keys
                // never reach the text box while suggestions show.
                if (e.KeyCode == Keys.Down)
                {
                    // Stays on the last item instead of wrapping; Up below stops at the first.
                    _selectedSuggestionIndex = Math.Min(_selectedSuggestionIndex + 1, _suggestionBox.Items.Count - 1);
                    _suggestionBox.SelectedIndex = _selectedSuggestionIndex;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                else if (e.KeyCode == Keys.Up)
                {
                    _selectedSuggestionIndex = Math.Max(_selectedSuggestionIndex - 1, 0);
                    _suggestionBox.SelectedIndex = _selectedSuggestionIndex;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                else if (e.KeyCode == Keys.Tab)
                {
                    // Tab fills in the command but keeps the list open, and the text change
                    // rebuilds it with the first item selected.
                    ApplySelectedSuggestion(false); // Don't hide suggestions, just update text
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                else if (e.KeyCode == Keys.Return && _selectedSuggestionIndex >= 0)
                {
                    // No return here: the Return branch below runs next and executes the filled-in
                    // command.
                    ApplySelectedSuggestion(true); // Hide suggestions after Enter selection
                    // Fall through to command execution
                }
            }

            if (e.KeyCode == Keys.Return)
            {
                // Execute command or close
                string inputText = _inputBox.Text.Trim();
                // The placeholder check stops the hint text itself from being sent as a command.
                if (!string.IsNullOrWhiteSpace(inputText) && !_isPlaceholderVisible)
                {
                    // Convert chat panel position to canvas coordinates
                    var panelLocation = _chatPanel.Location;
                    var canvasLocation = new System.Drawing.PointF(panelLocation.X, panelLocation.Y);
                    var viewport = _canvas.Viewport;
                    // Turns the panel's top-left corner from control pixels into canvas
                    // coordinates, so the command runs where the box sits whatever the zoom or
                    // pan.
                    var uiCanvasPoint = viewport.UnprojectPoint(canvasLocation);

                    _commandExecutor.ExecuteCommandAsync(inputText, _canvas, uiCanvasPoint);
                }
                // Return always closes the box, also when the input was empty and nothing ran.
                HideChat();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // The first Escape only closes the list and a second one closes the box.
                if (_isSuggestionVisible)
                {
                    HideSuggestions();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                else
                {
                    HideChat();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            }
        }

        /// <summary>
        /// Handles key press events to clear placeholder when user starts typing
        /// </summary>
        private void OnInputBoxKeyPress(object sender, KeyPressEventArgs e)
        {
            // Clear placeholder when user starts typing any printable character
            if (_isPlaceholderVisible && !char.IsControl(e.KeyChar))
            {
                // Clearing before the character is inserted means the typed key replaces the hint
                // instead of being appended to it.
                ClearPlaceholderText();
            }
        }

        /// <summary>
        /// Handles text box enter event
        /// </summary>
        private void OnInputBoxEnter(object sender, EventArgs e)
        {
            // No auto-suggestions - suggestions only appear after typing "/"
        }

        /// <summary>
        /// Handles click event to prevent text selection
        /// </summary>
        private void OnInputBoxClick(object sender, EventArgs e)
        {
            // If placeholder is showing, clear selection and keep cursor at start
            if (_isPlaceholderVisible)
            {
                // Keeps the caret at the start so a click cannot select or split the hint.
                _inputBox.SelectionStart = 0;
                _inputBox.SelectionLength = 0;
            }
        }

        /// <summary>
        /// Handles text box leave event
        /// </summary>
        private void OnInputBoxLeave(object sender, EventArgs e)
        {
            // Show placeholder if text box is empty
            if (string.IsNullOrWhiteSpace(_inputBox.Text))
            {
                // Only whitespace counts as empty, so leaving a box with spaces restores the hint.
                SetPlaceholderText();
            }
        }

        /// <summary>
        /// Handles text changes in the input box
        /// </summary>
        private void OnInputBoxTextChanged(object sender, EventArgs e)
        {
            // Clear placeholder once the text differs from it
            if (_isPlaceholderVisible && _inputBox.Text != PLACEHOLDER_TEXT)
            {
                // Covers changes that skip KeyPress, such as pasting, so the hint is dropped once
                // the text differs from it.
                int hintAt = _inputBox.Text.IndexOf(PLACEHOLDER_TEXT, StringComparison.Ordinal);
                string typed = hintAt >= 0 ? _inputBox.Text.Remove(hintAt, PLACEHOLDER_TEXT.Length) : "";
                ClearPlaceholderText();
                _inputBox.Text = typed;
                _inputBox.SelectionStart = typed.Length;
            }
            
            // Suggestions are refreshed before resizing, and the suggestion layout reads the input
            // box height.
            UpdateSuggestions();
            AutoResizeInputBox();
        }

        /// <summary>
        /// Sets the input box to show placeholder text
        /// </summary>
        private void SetPlaceholderText()
        {
            // Text is assigned before the flag is set, so the TextChanged raised here still sees
            // the old flag value.
            _inputBox.Text = PLACEHOLDER_TEXT;
            _inputBox.ForeColor = Color.Gray;
            _isPlaceholderVisible = true;
        }

        /// <summary>
        /// Clears placeholder text and sets normal text color
        /// </summary>
        private void ClearPlaceholderText()
        {
            // Setting Text raises TextChanged again, which now runs with the flag already cleared.
            _inputBox.Text = "";
            _inputBox.ForeColor = Color.Black;
            _isPlaceholderVisible = false;
        }

        /// <summary>
        /// Handles mouse down on the panel for dragging
        /// </summary>
        private void OnPanelMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _isDragging = true;
                // Grab offset inside the drag handle; the handle sits at (0, 0), so this is also
                // the offset inside the panel.
                _dragStartPoint = e.Location;
                _dragStartLocation = _chatPanel.Location;
                _dragHandle.Cursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// Handles mouse move on the panel for dragging
        /// </summary>
        private void OnPanelMouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                // Works in screen coordinates because e.Location is relative to the handle, which
                // moves with the panel.
                var currentScreenPoint = _chatPanel.PointToScreen(e.Location);
                var canvasScreenPoint = _canvas.PointToScreen(Point.Empty);
                
                // New location is the cursor in canvas client coordinates minus the grab offset; a
                // cursor at canvas (500, 300) grabbed at (20, 5) puts the panel at (480, 295).
                var newX = currentScreenPoint.X - canvasScreenPoint.X - _dragStartPoint.X;
                var newY = currentScreenPoint.Y - canvasScreenPoint.Y - _dragStartPoint.Y;
                
                // Keep within canvas bounds
                newX = Math.Max(0, Math.Min(newX, _canvas.ClientSize.Width - _chatPanel.Width));
                // The outer Max wins when the panel is larger than the canvas, pinning it at 0.
                newY = Math.Max(0, Math.Min(newY, _canvas.ClientSize.Height - _chatPanel.Height));
                
                _chatPanel.Location = new Point(newX, newY);
            }
        }

        /// <summary>
        /// Handles mouse up on the panel for dragging
        /// </summary>
        private void OnPanelMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _isDragging = false;
                _dragHandle.Cursor = Cursors.SizeAll;
            }
        }

        /// <summary>
        /// Updates command suggestions based on current input
        /// </summary>
        private void UpdateSuggestions()
        {
            // Don't show suggestions when placeholder text is visible
            if (_isPlaceholderVisible)
            {
                HideSuggestions();
                return;
            }

            string input = _inputBox.Text.Trim();
            
            // Only input starting with "/" lists commands, so plain chat text never opens the
            // list.
            if (string.IsNullOrEmpty(input) || !input.StartsWith("/"))
            {
                HideSuggestions();
                return;
            }

            // Filter commands that start with the current input
            var matchingCommands = _availableCommands
                .Where(cmd => cmd.Command.StartsWith(input, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matchingCommands.Any())
            {
                // No match hides the list, so Return then sends the typed text unchanged.
                ShowSuggestions(matchingCommands);
            }
            else
            {
                HideSuggestions();
            }
        }

        /// <summary>
        /// Shows the suggestion list with the given suggestions
        /// </summary>
        private void ShowSuggestions(List<CommandSuggestion> suggestions)
        {
            // The list is rebuilt on every change, so the selection is reset to the first item
            // below.
            _suggestionBox.Items.Clear();
            _suggestionBox.Items.AddRange(suggestions.ToArray());
            
            if (!_isSuggestionVisible)
            {
                _isSuggestionVisible = true;
                _separatorLine.Visible = true;
                _suggestionBox.Visible = true;
            }

            UpdateSuggestionsLayout();
            
            // Auto-select first suggestion to show highlight
            if (suggestions.Count > 0)
            {
                // Keeps the index field and the list selection equal; keyboard navigation relies
                // on both.
                _selectedSuggestionIndex = 0;
                _suggestionBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Hides the suggestion list
        /// </summary>
        private void HideSuggestions()
        {
            if (_isSuggestionVisible)
            {
                _isSuggestionVisible = false;
                _separatorLine.Visible = false;
                _suggestionBox.Visible = false;
                // -1 means no selection, which stops Return from applying a suggestion.
                _selectedSuggestionIndex = -1;
                
                // Resize panel to only wrap around input box (remove extra space)
                int minInputHeight = _inputBox.Height;
                // Panel height is the 10px handle, the input and a 10px margin; an input of 36
                // gives 56.
                int totalHeight = 10 + minInputHeight + 10; // Drag handle + input (wrapped) + bottom margin
                ResizeChatPanel(_chatPanel.Width, totalHeight);
            }
        }

        /// <summary>
        /// Applies the selected suggestion to the input box
        /// </summary>
        private void ApplySelectedSuggestion(bool hideSuggestions = true)
        {
            // Guards against a stale index after the list has been rebuilt with fewer items.
            if (_selectedSuggestionIndex >= 0 && _selectedSuggestionIndex < _suggestionBox.Items.Count)
            {
                // The cast holds because the list is only filled from CommandSuggestion items.
                var selectedCommand = (CommandSuggestion)_suggestionBox.Items[_selectedSuggestionIndex];
                // Assigning Text raises TextChanged, which shows the list again for the full
                // command; it is hidden afterwards only when requested.
                _inputBox.Text = selectedCommand.Command;
                _inputBox.SelectionStart = _inputBox.Text.Length;
                _inputBox.SelectionLength = 0;
                
                if (hideSuggestions)
                {
                    HideSuggestions();
                }
            }
        }

        /// <summary>
        /// Handles click on suggestion box items
        /// </summary>
        private void OnSuggestionBoxClick(object sender, EventArgs e)
        {
            // Apply the clicked suggestion and return focus to the input box
            if (_suggestionBox.SelectedIndex >= 0)
            {
                // Takes the index from the mouse selection because keyboard navigation did not set
                // it.
                _selectedSuggestionIndex = _suggestionBox.SelectedIndex;
                ApplySelectedSuggestion(true);
                _inputBox.Focus();
            }
        }

        /// <summary>
        /// Handles double-click on suggestion box items - executes immediately
        /// </summary>
        private void OnSuggestionBoxDoubleClick(object sender, MouseEventArgs e)
        {
            if (_suggestionBox.SelectedIndex >= 0)
            {
                // The applied text is a full command, never the hint, so no placeholder check is
                // needed before running it.
                ApplySelectedSuggestion(true);
                
                // Execute command immediately
                string inputText = _inputBox.Text.Trim();
                if (!string.IsNullOrWhiteSpace(inputText))
                {
                    // Convert chat panel position to canvas coordinates
                    var panelLocation = _chatPanel.Location;
                    var canvasLocation = new System.Drawing.PointF(panelLocation.X, panelLocation.Y);
                    var viewport = _canvas.Viewport;
                    var uiCanvasPoint = viewport.UnprojectPoint(canvasLocation);

                    _commandExecutor.ExecuteCommandAsync(inputText, _canvas, uiCanvasPoint);
                    HideChat();
                }
            }
        }

        /// <summary>
        /// Auto-resizes input box based on text content
        /// </summary>
        private void AutoResizeInputBox()
        {
            // Don't resize when placeholder is visible
            if (_isPlaceholderVisible) return;

            using (var graphics = _inputBox.CreateGraphics())
            {
                var textSize = graphics.MeasureString(_inputBox.Text, _inputBox.Font, _inputBox.Width - 4);
                // Height is at least 36, with 8px padding around the measured text, and wraps at
                // the box width minus 4.
                int requiredHeight = Math.Max(36, (int)Math.Ceiling(textSize.Height) + 8);
                
                // Limit input height to the panel's maximum
                int maxInputHeight = _maxPanelSize.Height - 20; // Leave space for margins
                // With the 400px maximum the input grows to at most 380, leaving 20 for the handle
                // and margin.
                requiredHeight = Math.Min(requiredHeight, maxInputHeight);

                // Resizes only on a change, since ResizeChatPanel sets the input height to panel
                // height minus 20.
                if (requiredHeight != _inputBox.Height)
                {
                    ResizeChatPanel(_chatPanel.Width, 10 + requiredHeight + 10); // Drag handle + input + bottom margin
                }
            }
        }

        /// <summary>
        /// Resizes the chat panel within bounds
        /// </summary>
        private void ResizeChatPanel(int width, int height)
        {
            // Apply size constraints
            width = Math.Max(_minPanelSize.Width, Math.Min(width, _maxPanelSize.Width));
            // Both sizes are clamped to 300..800 by 50..400, so a request of 250x30 becomes
            // 300x50.
            height = Math.Max(_minPanelSize.Height, Math.Min(height, _maxPanelSize.Height));

            _chatPanel.Size = new Size(width, height);
            
            // Update drag handle width
            _dragHandle.Size = new Size(width, 10);
            
            // Update input box size - fixed position below drag handle
            int inputBoxHeight = height - 20; // Total height minus margins
            _inputBox.Size = new Size(width - 4, inputBoxHeight);
            
            // Update resize handle positions
            UpdateResizeHandlePositions(width, height);
            
            // Update separator and suggestions
            int separatorY = 10 + inputBoxHeight + 2; // Below input box
            _separatorLine.Location = new Point(2, separatorY);
            _separatorLine.Size = new Size(width - 4, 1);
            
            // With the list open, the panel height set above is replaced by the suggestion layout.
            if (_isSuggestionVisible)
            {
                UpdateSuggestionsLayout();
            }
        }

        /// <summary>
        /// Lays out the suggestions below the input box and grows the panel to fit them
        /// </summary>
        private void UpdateSuggestionsLayout()
        {
            if (!_isSuggestionVisible) return;

            // Suggestions start just below the input box
            int separatorY = 10 + _inputBox.Height + 3;
            int itemCount = _suggestionBox.Items.Count;
            int suggestionHeight = GetRequiredSuggestionHeight(itemCount);
            _suggestionBox.Location = new Point(2, separatorY);
            _suggestionBox.Size = new Size(_chatPanel.Width - 4, suggestionHeight);

            // Grow the panel to wrap around the suggestions
            int totalHeight = separatorY + suggestionHeight + 5; // Leave bottom margin
            // This height is set directly and is not limited by the maximum panel size.
            _chatPanel.Size = new Size(_chatPanel.Width, totalHeight);
            UpdateResizeHandlePositions(_chatPanel.Width, totalHeight);
        }

        /// <summary>
        /// Calculates required height for suggestions based on item count
        /// </summary>
        private int GetRequiredSuggestionHeight(int itemCount)
        {
            if (itemCount == 0) return 0;
            
            using (var graphics = _suggestionBox.CreateGraphics())
            {
                // Row height is measured from sample text in the list font, so it follows the font
                // size.
                var itemHeight = (int)Math.Ceiling(graphics.MeasureString("Sample Text", _suggestionBox.Font).Height);
                // Each row gets 2px extra plus 8px in total; six 18px rows need 6 x 20 + 8 = 128.
                return (itemCount * (itemHeight + 2)) + 8; // items + padding
            }
        }

        /// <summary>
        /// Creates resize handles for all four corners
        /// </summary>
        private void CreateResizeHandles()
        {
            // Starting positions match the 400x50 default size: the 10px handles sit at x 390 and
            // y 40.
            _resizeHandleBottomRight = CreateResizeHandle(390, 40, Cursors.SizeNWSE, ResizeDirection.BottomRight);
            _resizeHandleBottomLeft = CreateResizeHandle(0, 40, Cursors.SizeNESW, ResizeDirection.BottomLeft);
            _resizeHandleTopRight = CreateResizeHandle(390, 0, Cursors.SizeNESW, ResizeDirection.TopRight);
            _resizeHandleTopLeft = CreateResizeHandle(0, 0, Cursors.SizeNWSE, ResizeDirection.TopLeft);
        }

        /// <summary>
        /// Creates a resize handle for a specific corner
        /// </summary>
        private Panel CreateResizeHandle(int x, int y, Cursor cursor, ResizeDirection direction)
        {
            var handle = new Panel
            {
                Location = new Point(x, y),
                Size = new Size(10, 10),
                BackColor = Color.FromArgb(200, 200, 200),
                Cursor = cursor,
                Visible = true,
                Tag = direction
            };

            handle.MouseDown += OnResizeHandleMouseDown;
            handle.MouseMove += OnResizeHandleMouseMove;
            handle.MouseUp += OnResizeHandleMouseUp;

            // Draw grip indicator
            handle.Paint += (s, e) =>
            {
                using (var brush = new SolidBrush(Color.FromArgb(150, 150, 150)))
                {
                    // Resize dots
                    for (int i = 0; i < 3; i++)
                    {
                        e.Graphics.FillRectangle(brush, 2 + (i * 2), 8 - (i * 2), 2, 2);
                        e.Graphics.FillRectangle(brush, 4 + (i * 2), 6 - (i * 2), 2, 2);
                        e.Graphics.FillRectangle(brush, 6 + (i * 2), 4 - (i * 2), 2, 2);
                    }
                }
            };

            return handle;
        }

        /// <summary>
        /// Updates resize handle positions after panel resize
        /// </summary>
        private void UpdateResizeHandlePositions(int width, int height)
        {
            // Bottom-right corner
            _resizeHandleBottomRight.Location = new Point(width - 10, height - 10);
            
            // Bottom-left corner
            _resizeHandleBottomLeft.Location = new Point(0, height - 10);
            
            // Top-right corner
            _resizeHandleTopRight.Location = new Point(width - 10, 0);
            
            // Top-left corner
            _resizeHandleTopLeft.Location = new Point(0, 0);
        }

        /// <summary>
        /// Handles mouse down on any resize handle
        /// </summary>
        private void OnResizeHandleMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _isResizing = true;
                // The handle's Tag holds its corner, set when the handle was created.
                _resizeDirection = (ResizeDirection)((Panel)sender).Tag;
                _resizeStartSize = _chatPanel.Size;
                // Start point is in screen coordinates.
                _resizeStartPoint = Control.MousePosition;
            }
        }

        /// <summary>
        /// Handles mouse move on any resize handle
        /// </summary>
        private void OnResizeHandleMouseMove(object sender, MouseEventArgs e)
        {
            if (_isResizing)
            {
                var deltaX = Control.MousePosition.X - _resizeStartPoint.X;
                var deltaY = Control.MousePosition.Y - _resizeStartPoint.Y;
                
                int newWidth = _resizeStartSize.Width;
                int newHeight = _resizeStartSize.Height;
                
                switch (_resizeDirection)
                {
                    case ResizeDirection.BottomRight:
                        newWidth += deltaX;
                        newHeight += deltaY;
                        break;
                    case ResizeDirection.BottomLeft:
                        newWidth -= deltaX;
                        newHeight += deltaY;
                        break;
                    case ResizeDirection.TopRight:
                        newWidth += deltaX;
                        newHeight -= deltaY;
                        break;
                    case ResizeDirection.TopLeft:
                        newWidth -= deltaX;
                        newHeight -= deltaY;
                        break;
                }
                
                // Adjust position for corners that resize from top/left
                if (_resizeDirection == ResizeDirection.TopLeft || _resizeDirection == ResizeDirection.TopRight)
                {
                    // For the top corners the panel moves by the height change, so the bottom edge
                    // stays fixed.
                    var heightDiff = newHeight - _chatPanel.Height;
                    if (heightDiff != 0)
                    {
                        _chatPanel.Location = new Point(
                            _chatPanel.Location.X,
                            _chatPanel.Location.Y - heightDiff
                        );
                    }
                }
                
                if (_resizeDirection == ResizeDirection.TopLeft || _resizeDirection == ResizeDirection.BottomLeft)
                {
                    // For the left corners the panel moves by the width change, so the right edge
                    // stays fixed.
                    var widthDiff = newWidth - _chatPanel.Width;
                    if (widthDiff != 0)
                    {
                        _chatPanel.Location = new Point(
                            _chatPanel.Location.X - widthDiff,
                            _chatPanel.Location.Y
                        );
                    }
                }

                // The position is adjusted by the unclamped size, while this call may still clamp
                // the size.
                ResizeChatPanel(newWidth, newHeight);
            }
        }

        /// <summary>
        /// Handles mouse up on any resize handle
        /// </summary>
        private void OnResizeHandleMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _isResizing = false;
            }
        }

        /// <summary>
        /// Cleans up resources
        /// </summary>
        public void Dispose()
        {
            if (_inputBox != null)
            {
                // Handlers are removed before each control is disposed, so no event reaches this
                // manager after disposal.
                _inputBox.KeyDown -= OnInputBoxKeyDown;
                _inputBox.KeyPress -= OnInputBoxKeyPress;
                _inputBox.Enter -= OnInputBoxEnter;
                _inputBox.Leave -= OnInputBoxLeave;
                _inputBox.TextChanged -= OnInputBoxTextChanged;
                _inputBox.Click -= OnInputBoxClick;
                _inputBox.Dispose();
            }

            if (_suggestionBox != null)
            {
                _suggestionBox.Click -= OnSuggestionBoxClick;
                _suggestionBox.MouseDoubleClick -= OnSuggestionBoxDoubleClick;
                _suggestionBox.Dispose();
            }

            if (_separatorLine != null)
            {
                _separatorLine.Dispose();
            }

            // Dispose resize handles
            if (_resizeHandleBottomRight != null)
            {
                _resizeHandleBottomRight.MouseDown -= OnResizeHandleMouseDown;
                _resizeHandleBottomRight.MouseMove -= OnResizeHandleMouseMove;
                _resizeHandleBottomRight.MouseUp -= OnResizeHandleMouseUp;
                _resizeHandleBottomRight.Dispose();
            }
            if (_resizeHandleBottomLeft != null)
            {
                _resizeHandleBottomLeft.MouseDown -= OnResizeHandleMouseDown;
                _resizeHandleBottomLeft.MouseMove -= OnResizeHandleMouseMove;
                _resizeHandleBottomLeft.MouseUp -= OnResizeHandleMouseUp;
                _resizeHandleBottomLeft.Dispose();
            }
            if (_resizeHandleTopRight != null)
            {
                _resizeHandleTopRight.MouseDown -= OnResizeHandleMouseDown;
                _resizeHandleTopRight.MouseMove -= OnResizeHandleMouseMove;
                _resizeHandleTopRight.MouseUp -= OnResizeHandleMouseUp;
                _resizeHandleTopRight.Dispose();
            }
            if (_resizeHandleTopLeft != null)
            {
                _resizeHandleTopLeft.MouseDown -= OnResizeHandleMouseDown;
                _resizeHandleTopLeft.MouseMove -= OnResizeHandleMouseMove;
                _resizeHandleTopLeft.MouseUp -= OnResizeHandleMouseUp;
                _resizeHandleTopLeft.Dispose();
            }

            if (_dragHandle != null)
            {
                _dragHandle.MouseDown -= OnPanelMouseDown;
                _dragHandle.MouseMove -= OnPanelMouseMove;
                _dragHandle.MouseUp -= OnPanelMouseUp;
                _dragHandle.Dispose();
            }

            if (_chatPanel != null)
            {
                // The panel is removed from the canvas before disposal, so the canvas no longer
                // holds it.
                _canvas.Controls.Remove(_chatPanel);
                _chatPanel.Dispose();
            }
        }
    }
}
