using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Collections.Generic;
using System.ComponentModel;
using Eto.Forms;
using Eto.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper;
using Newtonsoft.Json;
using GH_Plugin.InlineChat.UI;
using GH_Plugin.InlineChat.Utils;
using GH_Plugin.InlineChat.SDK.Mappers;
using Color = Eto.Drawing.Color;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat
{
    /// <summary>
    /// Eto.Forms version of InlineChatManager that can appear over Grasshopper
    /// </summary>
    public partial class EtoInlineChatManager : IDisposable
    {
        private readonly GH_Canvas _canvas;
        private readonly CommandExecutor _commandExecutor;
        private Form _chatForm;
        private Form _badgeForm;
        private Drawable _badgeDrawable;
        private Drawable _dragHandle; // Draggable header area
        private TextArea _inputArea;
        private ListBox _suggestionBox;
        private TableLayout _mainLayout;

        private bool _isActive;
        private bool _isDragging;
        private Point _dragStartScreenPoint;
        private bool _isPlaceholderVisible;
        private bool _isSuggestionVisible;
        private bool _isDisposed;
        private int _selectedSuggestionIndex = -1;
        private int _selectionCount = 0;
        private int _currentInputHeight;
        private System.Timers.Timer _selectionTimer;

        // Getting Started Dialog
        private GettingStartedDialog _gettingStartedDialog;

        // Ant widget (always-on, docked to canvas edge)
        private Form _widgetForm;
        private Drawable _widgetDrawable;
        private Bitmap _antIconBitmap;
        private bool _isWidgetHovered;
        private bool _isWidgetDragging;
        private Point _widgetDragStartScreenPoint;
        private bool _widgetDragMoved;
        private static readonly string WidgetPositionFilePath = Path.Combine(PlatformHelper.GetPluginDataDirectory(), "widget-position.json");

        // Saved widget position as fraction of canvas (survives window resize, small movements)
        private float? _savedWidgetFractionX; // X position as fraction of canvas width (0.0-1.0)
        private float? _savedWidgetFractionY; // Y position as fraction of canvas height (0.0-1.0)

        private static readonly bool IsMac = PlatformHelper.IsMacOS;
        private static readonly bool IsWindows = PlatformHelper.IsWindows;

        // Track the Grasshopper form for z-order management
        private System.Windows.Forms.Form _grasshopperForm;

        // Constants for form sizing
        private const int DRAG_HANDLE_HEIGHT = 10; // Height of draggable header bar
        private const int MIN_INPUT_HEIGHT = 26;
        private const int MAX_INPUT_HEIGHT = 300;
        private const int PADDING = 4;
        private const int FORM_WIDTH = 400; // Displays 50+ characters per line
        private const int BADGE_SIZE = 24; // Small badge for selection count
        private const int WIDGET_SIZE = 48; // Always-on widget size
        private const int WIDGET_MARGIN = 16; // Margin from canvas edges

        // Placeholder text constant
        private const string PLACEHOLDER_TEXT = "Type /help for command menu";
        
        // Form size configurations
        private readonly Size _minFormSize = new Size(300, DRAG_HANDLE_HEIGHT + MIN_INPUT_HEIGHT + PADDING * 2);
        private readonly Size _defaultFormSize = new Size(FORM_WIDTH, DRAG_HANDLE_HEIGHT + MIN_INPUT_HEIGHT + PADDING * 2);
        private readonly Size _maxFormSize = new Size(800, 400);

        // Available commands for autocomplete
        private readonly List<CommandSuggestion> _availableCommands = new List<CommandSuggestion>
        {
            new CommandSuggestion("/edit", "Use AI to generate your Grasshopper definition"),
            new CommandSuggestion("/ask", "General chat with the AI"),
           
            new CommandSuggestion("/script", "Generates a script"),
            new CommandSuggestion("/explain", "Explains your Grasshopper definition"),
            new CommandSuggestion("/help", "Shows available commands and help"),
            new CommandSuggestion("/feedback", "Send feedback about the plugin"),
        };

        public bool IsActive => _isActive;

        public EtoInlineChatManager(GH_Canvas canvas)
        {
            // A null canvas is rejected at once, because every handler below reads it.
            _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
            _commandExecutor = new CommandExecutor();
            _currentInputHeight = MIN_INPUT_HEIGHT; // Initialize height tracking

            CreateChatUI();

            // Subscribe to document events for proper cleanup
            Instances.DocumentServer.DocumentRemoved += OnDocumentRemoved;
            _canvas.Disposed += OnCanvasDisposed;

            // Initialize selection monitoring timer
            _selectionTimer = new System.Timers.Timer(200); // Check every 200ms
            _selectionTimer.Elapsed += OnSelectionTimerElapsed;
            // The timer is created stopped; ShowWidget and ShowChat start it.
            _selectionTimer.AutoReset = true;

            // Monitor Grasshopper form activation to keep our form visible
            _grasshopperForm = _canvas.FindForm();
            if (_grasshopperForm != null)
            {
                _grasshopperForm.Activated += OnGrasshopperFormActivated;
                _grasshopperForm.Deactivate += OnGrasshopperFormDeactivated;
            }

            // Create always-on widget
            CreateWidgetForm();
            LoadWidgetPositionFromFile();

            // Subscribe to canvas resize/move for widget repositioning
            _canvas.Resize += OnCanvasResizeForWidget;
            if (_grasshopperForm != null)
            {
                _grasshopperForm.Move += OnGrasshopperFormMoveForWidget;
            }

            // Show widget on initialization
            Application.Instance?.AsyncInvoke(() => ShowWidget());
        }

        private void CreateChatUI()
        {
            // Create draggable header bar
            _dragHandle = new Drawable
            {
                Height = DRAG_HANDLE_HEIGHT,
                BackgroundColor = Color.FromArgb(240, 240, 240, 255), // Light gray
                Cursor = Cursors.Move
            };
            
            // Draw drag indicator dots in center
            _dragHandle.Paint += (sender, e) =>
            {
                var g = e.Graphics;
                var dotColor = Color.FromArgb(180, 180, 180, 255);
                float centerX = _dragHandle.Width / 2f;
                int dotSize = 4;
                int spacing = 12;
                
                // Draw 3 dots centered
                for (int i = -1; i <= 1; i++)
                {
                    g.FillEllipse(dotColor, 
                        centerX + i * spacing - dotSize / 2f, 
                        3, 
                        dotSize, 
                        dotSize);
                }
            };
            
            _dragHandle.MouseDown += OnDragHandleMouseDown;
            _dragHandle.MouseMove += OnDragHandleMouseMove;
            _dragHandle.MouseUp += OnDragHandleMouseUp;

            // Create input area with fixed initial height
            _inputArea = new TextArea
            {
                Text = PLACEHOLDER_TEXT,
                Font = new Font(SystemFont.Default, 11),
                Wrap = true,
                AcceptsReturn = true,
                AcceptsTab = true,
                Height = MIN_INPUT_HEIGHT,
                BackgroundColor = Colors.White,
                Border = BorderType.None
            };

            // Handle Mac-specific Enter detection on key release
            if (IsMac)
            {
                _inputArea.KeyUp += OnInputAreaKeyUp;
            }
            
            // Set initial placeholder
            _isPlaceholderVisible = true;
            SetPlaceholderStyle();

            // Handle special key presses
            _inputArea.KeyDown += OnInputAreaKeyDown;

            // Handle text changes for suggestions
            _inputArea.TextChanged += OnInputAreaTextChanged;

            // Handle cursor positioning during placeholder
            _inputArea.GotFocus += OnInputAreaGotFocus;
            _inputArea.LostFocus += OnInputAreaLostFocus;
            _inputArea.MouseDown += OnInputAreaMouseDown;

            // Create suggestion dropdown
            _suggestionBox = new ListBox
            {
                Visible = false,
                Font = new Font(SystemFont.Default, 10)
            };
            _suggestionBox.SelectedIndexChanged += OnSuggestionSelectedIndexChanged;
            _suggestionBox.MouseDoubleClick += OnSuggestionBoxDoubleClick;
            _suggestionBox.KeyDown += OnSuggestionBoxKeyDown;

            // Create main layout with drag handle at top
            _mainLayout = new TableLayout
            {
                Padding = new Padding(2),
                Spacing = new Size(0, 2),
                Rows =
                {
                    new TableRow(new TableCell(_dragHandle, true)),
                    new TableRow(new TableCell(_inputArea, true)),
                    new TableRow(new TableCell(_suggestionBox, true))
                }
            };

            // Create the main form
            _chatForm = new Form
            {
                Title = "Inline Chat",
                Content = _mainLayout,
                Minimizable = false,
                Maximizable = false,
                ShowInTaskbar = false,
                Resizable = true, // Enable resizing
                // Don't use WindowStyle.Default on Mac as it conflicts with Owner
                WindowStyle = WindowStyle.None, // Borderless window
                Size = _defaultFormSize,
                Topmost = true,
                BackgroundColor = Colors.White
            };

            // Handle form events
            _chatForm.Closing += OnFormClosing;
            _chatForm.KeyDown += OnFormKeyDown;

            // Create badge form and drawable
            CreateBadgeForm();
        }

        private void CreateBadgeForm()
        {
            // Create badge drawable with custom paint
            _badgeDrawable = new Drawable
            {
                Size = new Size(BADGE_SIZE, BADGE_SIZE),
                BackgroundColor = Colors.Transparent
            };

            // Set up the paint event handler
            _badgeDrawable.Paint += (sender, e) =>
            {
                if (_selectionCount > 0)
                {
                    var graphics = e.Graphics;
                    graphics.AntiAlias = true;

                    // Determine badge appearance based on count
                    Color badgeColor;
                    // The thresholds are: under 30 is green, 30 to 40 is orange, and over 40 is
                    // red.
                    if (_selectionCount < 30)
                        badgeColor = Color.FromArgb(0x4C, 0xAF, 0x50, 255); // Green
                    else if (_selectionCount <= 40)
                        badgeColor = Color.FromArgb(0xFF, 0x98, 0x00, 255); // Orange
                    else
                        badgeColor = Color.FromArgb(0xF4, 0x43, 0x36, 255); // Red

                    // Draw small rounded rectangle background
                    var rect = new RectangleF(0, 0, BADGE_SIZE, BADGE_SIZE);
                    // The rounded path is disposed after each fill; a new one is built on every
                    // paint.
                    using (var path = GraphicsPath.GetRoundRect(rect, 4))
                    {
                        graphics.FillPath(badgeColor, path);
                    }

                    // Draw the count text - no icon, just the number
                    var text = _selectionCount.ToString();
                    var font = new Font(SystemFont.Bold, 9);
                    var textSize = graphics.MeasureString(font, text);

                    // Center the text perfectly
                    float textX = (BADGE_SIZE - textSize.Width) / 2;
                    // Centering uses the measured text size; for a 24 px badge and 10 px wide
                    // text, textX is 7.
                    float textY = (BADGE_SIZE - textSize.Height) / 2 - 1; // Small adjustment for better visual centering
                    graphics.DrawText(font, Colors.White, textX, textY, text);
                }
            };

            // Create the badge form
            _badgeForm = new Form
            {
                Content = _badgeDrawable,
                Minimizable = false,
                Maximizable = false,
                ShowInTaskbar = false,
                Resizable = false,
                // Don't use WindowStyle.Default on Mac as it conflicts with Owner
                WindowStyle = WindowStyle.None, // Borderless
                Size = new Size(BADGE_SIZE, BADGE_SIZE),
                Topmost = true,
                BackgroundColor = Colors.Transparent
            };
        }

        #region Always-On Ant Widget

        private void CreateWidgetForm()
        {
            // Load Ant icon from embedded resources
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var iconStream = assembly.GetManifestResourceStream("Ant.Resources.AntIconSquare.png");
                if (iconStream != null)
                {
                    _antIconBitmap = new Bitmap(iconStream);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("EtoInlineChatManager", $"Failed to load Ant icon: {ex.Message}");
            }

            // Create widget drawable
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

            // Create widget form - small, borderless, always floating
            _widgetForm = new Form
            {
                Content = _widgetDrawable,
                Minimizable = false,
                Maximizable = false,
                ShowInTaskbar = false,
                Resizable = false,
                WindowStyle = WindowStyle.None,
                Size = new Size(WIDGET_SIZE, WIDGET_SIZE),
                Topmost = true,
                BackgroundColor = Colors.Transparent
            };

            // Prevent widget from being closed
            _widgetForm.Closing += OnWidgetFormClosing;
        }

        private void OnWidgetFormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only allow closing on dispose
            if (!_isDisposed)
            {
                e.Cancel = true;
                _widgetForm.Visible = false;
            }
        }

        private void OnWidgetPaint(object sender, PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.AntiAlias = true;
            graphics.ImageInterpolation = ImageInterpolation.High;

            if (_antIconBitmap != null)
            {
                // Draw the Ant icon scaled to widget size
                var destRect = new RectangleF(0, 0, WIDGET_SIZE, WIDGET_SIZE);

                // Clip to rounded corners
                using (var path = GraphicsPath.GetRoundRect(destRect, 8))
                {
                    graphics.SetClip(path);
                }

                graphics.DrawImage(_antIconBitmap, 0, 0, WIDGET_SIZE, WIDGET_SIZE);
                graphics.ResetClip();

                // Subtle glow on hover
                if (_isWidgetHovered)
                {
                    using (var path = GraphicsPath.GetRoundRect(destRect, 8))
                    {
                        using (var glowPen = new Pen(Color.FromArgb(255, 255, 255, 160), 2))
                        {
                            graphics.DrawPath(glowPen, path);
                        }
                    }
                }
            }
            else
            {
                // Fallback: draw a simple ant shape on a green background
                var fallbackRect = new RectangleF(0, 0, WIDGET_SIZE, WIDGET_SIZE);
                using (var path = GraphicsPath.GetRoundRect(fallbackRect, 8))
                {
                    graphics.FillPath(Color.FromArgb(0, 154, 120), path); // Kangaroo green
                }

                // Draw ant shape with ellipses
                var antColor = Color.FromArgb(50, 50, 50); // Dark
                float cx = WIDGET_SIZE / 2f;
                float cy = WIDGET_SIZE / 2f;
                graphics.FillEllipse(antColor, cx - 5, cy - 8, 10, 8);  // Head
                graphics.FillEllipse(antColor, cx - 4, cy, 8, 6);       // Thorax
                graphics.FillEllipse(antColor, cx - 3, cy + 5, 6, 5);   // Abdomen
            }
        }

        private void OnWidgetMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Buttons == MouseButtons.Primary)
            {
                _isWidgetDragging = true;
                _widgetDragMoved = false;
                // The start point is kept in screen coordinates; e.Location is relative to the
                // widget, so the form's location is added to it.
                _widgetDragStartScreenPoint = new Point(
                    _widgetForm.Location.X + (int)e.Location.X,
                    _widgetForm.Location.Y + (int)e.Location.Y);
            }
        }

        private void OnWidgetMouseMove(object sender, MouseEventArgs e)
        {
            if (_isWidgetDragging && e.Buttons == MouseButtons.Primary)
            {
                // Current mouse position in screen coordinates
                int screenCenterX = _widgetForm.Location.X + (int)e.Location.X;
                int screenCenterY = _widgetForm.Location.Y + (int)e.Location.Y;

                // Calculate delta
                int deltaX = screenCenterX - _widgetDragStartScreenPoint.X;
                int deltaY = screenCenterY - _widgetDragStartScreenPoint.Y;

                // Only start dragging after significant movement (avoid treating clicks as drags)
                if (!_widgetDragMoved && Math.Abs(deltaX) < 4 && Math.Abs(deltaY) < 4)
                    return;

                _widgetDragMoved = true;

                // Apply delta to current form position
                _widgetForm.Location = new Point(
                    _widgetForm.Location.X + deltaX,
                    _widgetForm.Location.Y + deltaY);

                _widgetDragStartScreenPoint = new Point(screenCenterX, screenCenterY);
            }
        }

        private void OnWidgetMouseUp(object sender, MouseEventArgs e)
        {
            if (_isWidgetDragging)
            {
                _isWidgetDragging = false;
                // A drag saves the position and returns without opening the chat; only a release
                // with no real movement counts as a click.
                if (_widgetDragMoved)
                {
                    // It was a drag — save position
                    SaveWidgetPositionFraction();
                    return;
                }

                // It was a click (no significant movement) — open chat
                if (!_isActive)
                {
                    EnsureDocumentExists();

                    if (GettingStartedDialog.ShouldShow())
                        ShowGettingStartedDialog();
                    else
                        ShowChat();
                }
            }
        }

        private void OnWidgetMouseEnter(object sender, MouseEventArgs e)
        {
            _isWidgetHovered = true;
            _widgetDrawable?.Invalidate();

            // Set cursor to pointing hand
            if (_widgetForm != null)
            {
                _widgetForm.Cursor = Cursors.Pointer;
            }
        }

        private void OnWidgetMouseLeave(object sender, MouseEventArgs e)
        {
            _isWidgetHovered = false;
            // Leaving the widget ends the drag, so a fast pointer that slips off the 48 px form
            // stops moving it. The release then does nothing because _isWidgetDragging is already
            // false.
            _isWidgetDragging = false;
            _widgetDrawable?.Invalidate();

            // Reset cursor
            if (_widgetForm != null)
            {
                _widgetForm.Cursor = Cursors.Default;
            }
        }

        private void OnCanvasResizeForWidget(object sender, EventArgs e)
        {
            // Repositioning is skipped while the chat is open because the widget is hidden then;
            // ShowWidget places it again when the chat closes.
            if (!_isActive && _widgetForm != null && _widgetForm.Visible)
            {
                // This is deferred with AsyncInvoke so the canvas has its new size and screen
                // position before the widget is placed.
                Application.Instance?.AsyncInvoke(() => PositionWidget());
            }
        }

        private void OnGrasshopperFormMoveForWidget(object sender, EventArgs e)
        {
            if (!_isActive && _widgetForm != null && _widgetForm.Visible)
            {
                Application.Instance?.AsyncInvoke(() => PositionWidget());
            }
        }

        private void PositionWidget()
        {
            if (_widgetForm == null || _canvas == null || _isDisposed) return;

            try
            {
                // Canvas screen position, DPI-scaled to Eto units
                var canvasBounds = GetScaledCanvasBounds();
                int scaledCanvasWidth = canvasBounds.Width;
                int scaledCanvasHeight = canvasBounds.Height;
                int scaledCanvasLeft = canvasBounds.X;
                int scaledCanvasTop = canvasBounds.Y;

                int widgetX, widgetY;

                if (_savedWidgetFractionX.HasValue && _savedWidgetFractionY.HasValue)
                {
                    // Restore position from saved fraction
                    widgetX = scaledCanvasLeft + (int)(_savedWidgetFractionX.Value * scaledCanvasWidth);
                    widgetY = scaledCanvasTop + (int)(_savedWidgetFractionY.Value * scaledCanvasHeight);
                }
                else
                {
                    // Default: right edge, vertically centered
                    widgetX = scaledCanvasLeft + scaledCanvasWidth - WIDGET_SIZE - WIDGET_MARGIN;
                    widgetY = scaledCanvasTop + (scaledCanvasHeight - WIDGET_SIZE) / 2;
                }

                // Ensure widget stays within canvas bounds
                widgetX = Math.Max(scaledCanvasLeft, Math.Min(widgetX, scaledCanvasLeft + scaledCanvasWidth - WIDGET_SIZE));
                widgetY = Math.Max(scaledCanvasTop, Math.Min(widgetY, scaledCanvasTop + scaledCanvasHeight - WIDGET_SIZE));

                _widgetForm.Location = new Point(widgetX, widgetY);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("EtoInlineChatManager", $"Could not position widget: {ex.Message}");
            }
        }

        private float GetDpiScaling()
        {
            // Off Windows the scale is taken as 1, so canvas pixels and Eto units are treated as
            // the same.
            if (!IsWindows) return 1.0f;
            
            try
            {
                // Read the canvas DPI via reflection
                var dpiProperty = _canvas.GetType().GetProperty("DeviceDpi");
                if (dpiProperty != null)
                {
                    var deviceDpi = (int)dpiProperty.GetValue(_canvas);
                    // 96 DPI means a scale of 1.0. For example, 120 DPI gives 1.25.
                    return deviceDpi / 96.0f; // 96 is the standard DPI
                }
            }
            catch 
            {
                // Fallback if we can't determine DPI
            }
            
            return 1.0f;
        }

        /// <summary>
        /// Save widget position as a fraction of the canvas so it's preserved across window resizes.
        /// </summary>
        private void SaveWidgetPositionFraction()
        {
            try
            {
                var canvasBounds = GetScaledCanvasBounds();
                int scaledCanvasWidth = canvasBounds.Width;
                int scaledCanvasHeight = canvasBounds.Height;
                int scaledCanvasLeft = canvasBounds.X;
                int scaledCanvasTop = canvasBounds.Y;

                var widgetLocation = _widgetForm.Location;

                // Store as fraction of canvas dimensions
                _savedWidgetFractionX = (float)(widgetLocation.X - scaledCanvasLeft) / scaledCanvasWidth;
                _savedWidgetFractionY = (float)(widgetLocation.Y - scaledCanvasTop) / scaledCanvasHeight;

                // Persist to file
                SaveWidgetPositionToFile();
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("EtoInlineChatManager", $"Could not save widget position: {ex.Message}");
            }
        }

        /// <summary>
        /// Persist widget position fraction to a small JSON file in the user data directory.
        /// </summary>
        private void SaveWidgetPositionToFile()
        {
            try
            {
                var dir = Path.GetDirectoryName(WidgetPositionFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Each value is written as null when unset; LoadWidgetPositionFromFile ignores
                // nulls.
                var data = new { FractionX = _savedWidgetFractionX, FractionY = _savedWidgetFractionY };
                File.WriteAllText(WidgetPositionFilePath, JsonConvert.SerializeObject(data));
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("EtoInlineChatManager", $"Could not write widget position file: {ex.Message}");
            }
        }

        /// <summary>
        /// Load widget position fraction from the persisted file, if it exists.
        /// </summary>
        private void LoadWidgetPositionFromFile()
        {
            try
            {
                if (!File.Exists(WidgetPositionFilePath)) return;
                var json = File.ReadAllText(WidgetPositionFilePath);
                // Both fractions must be present to be used. A file with only one value, or bad
                // JSON, leaves the default right-edge placement in force.
                var data = JsonConvert.DeserializeAnonymousType(json, new { FractionX = (float?)null, FractionY = (float?)null });
                if (data != null && data.FractionX.HasValue && data.FractionY.HasValue)
                {
                    _savedWidgetFractionX = data.FractionX;
                    _savedWidgetFractionY = data.FractionY;
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("EtoInlineChatManager", $"Could not read widget position file: {ex.Message}");
            }
        }

        private void ShowWidget()
        {
            if (_widgetForm == null || _isDisposed) return;

            PositionWidget();

            if (!_widgetForm.Visible)
            {
                _widgetForm.Show();
            }

            // The timer also runs while only the widget is visible, so minimizing Grasshopper can
            // still hide the widget.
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

        #endregion

        private void UpdateBadgePosition()
        {
            if (_badgeForm == null || _chatForm == null)
                return;

            // Position badge at top-right outside the chat form
            int x = _chatForm.Location.X + _chatForm.Width - BADGE_SIZE;
            int y = _chatForm.Location.Y - BADGE_SIZE;

            _badgeForm.Location = new Point(x, y);
        }

        private void UpdateBadgeVisibility()
        {
            if (_badgeForm == null)
                return;

            // Show badge only when there's a selection and chat is active
            if (_selectionCount > 0 && _isActive)
            {
                UpdateBadgePosition();
                if (!_badgeForm.Visible)
                {
                    _badgeForm.Show();
                }
                _badgeDrawable?.Invalidate(); // Force redraw
            }
            else
            {
                if (_badgeForm.Visible)
                {
                    _badgeForm.Visible = false;
                }
            }
        }

        private void OnDragHandleMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Buttons == MouseButtons.Primary)
            {
                _isDragging = true;
                // Store the current mouse position relative to screen
                // We'll use this to calculate the delta for dragging
                _dragStartScreenPoint = new Point(
                    _chatForm.Location.X + (int)e.Location.X,
                    _chatForm.Location.Y + (int)e.Location.Y
                );
            }
        }

        private void OnDragHandleMouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging && e.Buttons == MouseButtons.Primary)
            {
                // Calculate new position based on current mouse position
                int currentScreenX = _chatForm.Location.X + (int)e.Location.X;
                int currentScreenY = _chatForm.Location.Y + (int)e.Location.Y;

                // Calculate delta from last position
                int deltaX = currentScreenX - _dragStartScreenPoint.X;
                int deltaY = currentScreenY - _dragStartScreenPoint.Y;

                // Apply delta to current form position
                _chatForm.Location = new Point(
                    _chatForm.Location.X + deltaX,
                    _chatForm.Location.Y + deltaY
                );

                // Update the drag start point for next delta calculation
                _dragStartScreenPoint = new Point(currentScreenX, currentScreenY);

                // Update badge position
                UpdateBadgePosition();
            }
        }

        private void OnDragHandleMouseUp(object sender, MouseEventArgs e)
        {
            _isDragging = false;
        }

        private void OnDocumentRemoved(GH_DocumentServer sender, GH_Document doc)
        {
            // If the last document is being closed, force close our chat
            if (sender.DocumentCount == 0)
            {
                ForceClose();
            }
        }

        private void OnCanvasDisposed(object sender, EventArgs e)
        {
            // Canvas is being disposed (new file opened, app closing, etc.)
            ForceClose();
        }
        
        private void OnGrasshopperFormActivated(object sender, EventArgs e)
        {
            if (_isDisposed) return;

            // Ensure our forms maintain their topmost status when Grasshopper window is activated
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    if (_isActive)
                    {
                        // Chat is open - ensure chat and badge stay topmost
                        if (_chatForm != null)
                            _chatForm.Topmost = true;

                        if (_badgeForm != null)
                            _badgeForm.Topmost = true;
                    }
                    else
                    {
                        // Chat is closed - show and keep widget topmost
                        ShowWidget();
                    }

                    // Widget always stays topmost when visible
                    if (_widgetForm != null && _widgetForm.Visible)
                        _widgetForm.Topmost = true;

                    // Dialog should be topmost when open
                    if (_gettingStartedDialog != null)
                        _gettingStartedDialog.Topmost = true;
                }
                catch
                {
                    // Silently ignore any errors during form management
                }
            });
        }
        
        private void OnGrasshopperFormDeactivated(object sender, EventArgs e)
        {
            if (_isDisposed) return;

            // Drop topmost status when Grasshopper loses focus (forms stay visible)
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    if (_chatForm != null)
                        _chatForm.Topmost = false;

                    if (_badgeForm != null)
                        _badgeForm.Topmost = false;

                    if (_widgetForm != null)
                        _widgetForm.Topmost = false;

                    if (_gettingStartedDialog != null)
                        _gettingStartedDialog.Topmost = false;
                }
                catch
                {
                    // Silently ignore any errors during form management
                }
            });
        }

        /// <summary>
        /// Check the Grasshopper window state and hide forms if minimized
        /// </summary>
        private void CheckGrasshopperWindowState()
        {
            if (_grasshopperForm == null || _isDisposed) return;

            bool isMinimized = _grasshopperForm.WindowState == System.Windows.Forms.FormWindowState.Minimized;
            bool isNotVisible = !_grasshopperForm.Visible;

            // A minimized or hidden Grasshopper window hides every floating form. The widget comes
            // back on the next activation.
            if (isMinimized || isNotVisible)
            {
                // Hide chat
                if (_isActive)
                {
                    HideChat();
                }

                // Hide widget
                HideWidget();

                // Hide getting started dialog if open
                if (_gettingStartedDialog != null)
                {
                    try { _gettingStartedDialog.Close(); } catch { }
                    _gettingStartedDialog = null;
                }
            }
        }
        
        /// <summary>
        /// Force close everything - used when canvas/document context is lost
        /// </summary>
        public void ForceClose()
        {
            if (_isDisposed) return;
            
            try
            {
                // Set state flags
                _isActive = false;

                // Hide widget
                HideWidget();

                // Close getting started dialog if open
                if (_gettingStartedDialog != null)
                {
                    try { _gettingStartedDialog.Close(); } catch { }
                    _gettingStartedDialog = null;
                }
                
                // Hide form if it exists, so the next ShowChat can show it again
                if (_chatForm != null)
                {
                    // Hiding raises no Closing, so OnFormClosing stays attached for the next close.
                    // Use Eto's thread marshaling
                    Application.Instance?.Invoke(() =>
                    {
                        try 
                        { 
                            if (_chatForm != null) _chatForm.Visible = false; 
                        } 
                        catch 
                        { 
                            // Ignore errors when hiding form
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("EtoInlineChatManager", $"Error during ForceClose: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Ensure a Grasshopper document exists, create one if needed
        /// </summary>
        private void EnsureDocumentExists()
        {
            try
            {
                var docEditor = Instances.DocumentEditor;
                if (docEditor == null)
                    return;
                    
                // Check if there's an active canvas with document
                if (Instances.ActiveCanvas == null || Instances.ActiveCanvas.Document == null)
                {
                    DevelopmentLogger.LogInfo("EtoInlineChatManager", "No active document, creating new document");
                    
                    // Create new document using ScriptAccess_NewDocument
                    docEditor.ScriptAccess_NewDocument();
                    
                    DevelopmentLogger.LogInfo("EtoInlineChatManager", "New document created successfully");
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("EtoInlineChatManager", ex, "Failed to create new document");
            }
        }

        private void ShowGettingStartedDialog()
        {
            if (_isDisposed) return;

            // Close existing dialog if open
            if (_gettingStartedDialog != null)
            {
                try { _gettingStartedDialog.Close(); } catch { }
                _gettingStartedDialog = null;
            }

            // Hide widget while dialog is open
            HideWidget();

            // Create and show the dialog
            _gettingStartedDialog = new GettingStartedDialog(_canvas, () =>
            {
                _gettingStartedDialog = null;
                // After dialog closes, show the chat
                Application.Instance?.AsyncInvoke(() =>
                {
                    if (!_isActive && !_isDisposed)
                    {
                        ShowChat();
                    }
                });
            });

            _gettingStartedDialog.ShowAtCenter();
        }

        public void ShowChat()
        {
            // Repeat calls and calls after disposal do nothing.
            if (_isActive || _isDisposed) return;

            _isActive = true;

            // Hide widget while chat panel is open
            HideWidget();

            // Reset state for new chat session
            _isSuggestionVisible = false;
            _selectedSuggestionIndex = -1;
            _currentInputHeight = MIN_INPUT_HEIGHT;

            // Set fixed height for input area
            _inputArea.Height = MIN_INPUT_HEIGHT;

            // Reset window size
            _chatForm.Size = _defaultFormSize;

            // Hide suggestion box
            _suggestionBox.Visible = false;

            // Position form at canvas center
            PositionFormAtCanvasCenter();

            // Show placeholder
            SetPlaceholderText();
            
            // Update selection count immediately
            UpdateSelectionCountImmediate();

            // Start monitoring document selection
            _selectionTimer?.Start();

            // Ensure it's visible and focused
            _chatForm.Show();
            _chatForm.BringToFront();
            
            // Show badge if needed
            UpdateBadgeVisibility();

            // Focus the input area after showing
            Application.Instance.AsyncInvoke(() =>
            {
                _inputArea.Focus();
                if (_isPlaceholderVisible)
                {
                    _inputArea.CaretIndex = 0;
                }
            });

            Tutorial.TutorialManager.Instance.OnInlineChatOpened();
        }

        public void HideChat()
        {
            if (!_isActive) return;

            _isActive = false;

            // The form is hidden, not closed, so it can be shown again without being rebuilt.
            _chatForm.Visible = false; // Hide but keep alive for performance

            // Hide badge
            if (_badgeForm != null)
            {
                _badgeForm.Visible = false;
            }
            
            // Stop monitoring selection when hidden
            _selectionTimer?.Stop();
            // The count is zeroed so the next session starts with no badge until the immediate
            // update runs.
            _selectionCount = 0;

            // Hide suggestions
            HideSuggestions();

            // Reset placeholder
            SetPlaceholderText();

            // Reset height only (keep user's preferred width)
            _currentInputHeight = MIN_INPUT_HEIGHT;

            // Show widget again when chat is closed
            ShowWidget();

            // Return focus to Grasshopper canvas
            try
            {
                _canvas.Focus();
            }
            catch
            {
                // Ignore focus errors
            }
        }

        private void SetPlaceholderText()
        {
            _inputArea.Text = PLACEHOLDER_TEXT;
            _isPlaceholderVisible = true;
            SetPlaceholderStyle();
        }

        private void SetPlaceholderStyle()
        {
            _inputArea.TextColor = Colors.Gray;
        }

        private void SetNormalStyle()
        {
            _inputArea.TextColor = Colors.Black;
        }

        private void ClearPlaceholder()
        {
            if (_isPlaceholderVisible)
            {
                _inputArea.Text = "";
                _isPlaceholderVisible = false;
                SetNormalStyle();
            }
        }

        private void OnFormClosing(object sender, CancelEventArgs e)
        {
            // Only hide, don't close (unless disposed)
            if (!_isDisposed)
            {
                // The user closing the form only hides it; a real close happens only once
                // _isDisposed is set.
                e.Cancel = true;
                HideChat();
            }
        }

        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Escape)
            {
                // Smart escape handling: close suggestions first, then chat
                if (_isSuggestionVisible)
                {
                    HideSuggestions();
                    e.Handled = true;
                }
                else
                {
                    HideChat();
                    e.Handled = true;
                }
            }
            else if (e.Key == Keys.Enter)
            {
                // Enter - execute command directly
                ExecuteCurrentCommand();
                e.Handled = true;
            }
            else if (e.Key == Keys.Tab && _isSuggestionVisible && _suggestionBox.Items.Count > 0)
            {
                // Tab to autocomplete with first suggestion
                if (_selectedSuggestionIndex < 0)
                {
                    _selectedSuggestionIndex = 0;
                }
                ApplySelectedSuggestion(false);
                _inputArea.Focus();
                e.Handled = true;
            }
        }

        private void ExecuteCurrentCommand()
        {
            var commandText = _inputArea.Text?.Trim() ?? "";
            // Placeholder text is never sent as a command. Empty input or placeholder text still
            // closes the chat.
            if (!string.IsNullOrWhiteSpace(commandText) && !_isPlaceholderVisible)
            {
                // Get document location from form position
                var insertLocation = GetDocumentLocationFromFormPosition();
                
                // A running tutorial lets through only the command its step asks for, and shows
                // what to type instead on its instruction panel.
                if (Tutorial.TutorialManager.Instance.ValidateCommand(commandText, out var tutorialError))
                {
                    // Execute command
                    _commandExecutor.ExecuteCommandAsync(commandText, _canvas, insertLocation);
                }
                else
                {
                    Tutorial.TutorialManager.Instance.ShowError(tutorialError);
                }
            }

            // Close chat
            HideChat();
        }

        private void OnInputAreaKeyUp(object sender, KeyEventArgs e)
        {
            // Handle Enter on KeyUp (backup for missed key events)
            // This helps catch cases where the keyboard shortcut is processed system-level
            if (e.Key == Keys.Enter && !e.Modifiers.HasFlag(Keys.Shift))
            {
                ExecuteCurrentCommand();
                e.Handled = true;
            }
        }
        
        private void OnInputAreaKeyDown(object sender, KeyEventArgs e)
        {
            // Clear placeholder on any meaningful key press
            if (_isPlaceholderVisible && !IsControlKey(e.Key))
            {
                ClearPlaceholder();
            }

            // Handle Tab key immediately (preempt default GH behavior)
            if (e.Key == Keys.Tab)
            {
                if (_isSuggestionVisible && _suggestionBox.Items.Count > 0)
                {
                    ApplySelectedSuggestion(false); // Apply but don't hide suggestions yet
                }
                // Tab is always consumed, even with no suggestions, so it never reaches
                // Grasshopper and never inserts a tab character.
                e.Handled = true; // Always handle Tab to preempt Grasshopper
                return;
            }
            
            // Handle suggestion navigation
            if (_isSuggestionVisible && _suggestionBox.Items.Count > 0)
            {
                if (e.Key == Keys.Down)
                {
                    // The index is clamped to the list bounds. Starting at -1, the first Down
                    // selects item 0.
                    _selectedSuggestionIndex = Math.Min(_selectedSuggestionIndex + 1, _suggestionBox.Items.Count - 1);
                    _suggestionBox.SelectedIndex = _selectedSuggestionIndex;
                    // Don't update input text or hide suggestions here
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Keys.Up)
                {
                    _selectedSuggestionIndex = Math.Max(_selectedSuggestionIndex - 1, 0);
                    _suggestionBox.SelectedIndex = _selectedSuggestionIndex;
                    // Don't update input text or hide suggestions here
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Keys.Enter && _selectedSuggestionIndex >= 0)
                {
                    // Execute selected suggestion immediately
                    if (!e.Modifiers.HasFlag(Keys.Shift))
                    {
                        ApplySelectedSuggestion(true);
                        ExecuteCurrentCommand();
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Handle Enter for command execution
            if (e.Key == Keys.Enter)
            {
                // Allow Shift+Enter for new lines
                if (e.Modifiers.HasFlag(Keys.Shift))
                {
                    return;
                }

                // Execute command with Plain Enter
                ExecuteCurrentCommand();
                e.Handled = true;
            }
            // Handle Escape for smart close
            else if (e.Key == Keys.Escape)
            {
                if (_isSuggestionVisible)
                {
                    HideSuggestions();
                    e.Handled = true;
                }
                else
                {
                    HideChat();
                    e.Handled = true;
                }
            }
        }

        private bool IsControlKey(Keys key)
        {
            return key == Keys.Shift || key == Keys.Control || key == Keys.Alt ||
                   key == Keys.Up || key == Keys.Down || key == Keys.Left || key == Keys.Right ||
                   key == Keys.Tab || key == Keys.Enter || key == Keys.Escape ||
                   key == Keys.Home || key == Keys.End || key == Keys.PageDown || key == Keys.PageUp ||
                   key == Keys.Insert || key == Keys.Delete || key == Keys.Backspace ||
                   key == Keys.F1 || key == Keys.F2 || key == Keys.F3 || key == Keys.F4 ||
                   key == Keys.F5 || key == Keys.F6 || key == Keys.F7 || key == Keys.F8 ||
                   key == Keys.F9 || key == Keys.F10 || key == Keys.F11 || key == Keys.F12;
        }

        private void OnInputAreaMouseDown(object sender, MouseEventArgs e)
        {
            // If placeholder is visible, reset cursor to start when clicked
            if (_isPlaceholderVisible)
            {
                _inputArea.CaretIndex = 0;
            }
        }

        private void OnInputAreaGotFocus(object sender, EventArgs e)
        {
        }
        
        private void OnInputAreaLostFocus(object sender, EventArgs e)
        {
            // Always restore placeholder if no text
            if (string.IsNullOrWhiteSpace(_inputArea.Text) || _inputArea.Text == "")
            {
                SetPlaceholderText();
            }
        }

        private System.Drawing.PointF? GetDocumentLocationFromFormPosition()
        {
            try
            {
                // Get form position in screen coordinates
                var formLocation = _chatForm.Location;

                // Get canvas position in screen coordinates
                var canvasScreenLocation = _canvas.PointToScreen(System.Drawing.Point.Empty);

                // Calculate relative position
                var relativeX = formLocation.X - canvasScreenLocation.X;
                var relativeY = formLocation.Y - canvasScreenLocation.Y;

                // Convert to document coordinates using viewport unproject
                var canvasPoint = new System.Drawing.PointF(relativeX, relativeY);
                // UnprojectPoint maps canvas control pixels to document coordinates using the
                // current zoom and pan.
                var documentLocation = _canvas.Viewport.UnprojectPoint(canvasPoint);

                return documentLocation;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("EtoInlineChatManager", $"Could not convert position: {ex.Message}");
                return null;
            }
        }

        private void OnSelectionTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Also check if Grasshopper window is minimized/not visible
            try
            {
                if (_canvas.InvokeRequired)
                {
                    // System.Timers.Timer raises Elapsed on a thread-pool thread, so the WinForms
                    // window state is read through the canvas's UI thread whenever InvokeRequired
                    // is true.
                    _canvas.Invoke((Action)(() => CheckGrasshopperWindowState()));
                }
                else
                {
                    CheckGrasshopperWindowState();
                }
            }
            catch { }

            // Continue normal selection checking
            if (!_isActive || _canvas?.Document == null) return;

            try
            {
                // Get current selection count
                var selectedObjects = DocumentMapper.GetSelectedObjects(_canvas.Document);
                var currentCount = selectedObjects?.Count ?? 0;
                
                // Only update if count has changed
                if (currentCount != _selectionCount)
                {
                    _selectionCount = currentCount;
                    
                    // Use Eto's thread marshaling
                    Application.Instance?.AsyncInvoke(() =>
                    {
                        UpdateBadgeTooltip();
                        UpdateBadgeVisibility();
                    });
                }
            }
            catch
            {
                // Ignore errors accessing document
            }
        }
        
        private void UpdateSelectionCountImmediate()
        {
            try
            {
                var selectedObjects = DocumentMapper.GetSelectedObjects(_canvas.Document);
                _selectionCount = selectedObjects?.Count ?? 0;
                
                // Update badge tooltip (still useful for accessibility)
                UpdateBadgeTooltip();
            }
            catch
            {
                // Ignore errors
            }
        }

        private void UpdateBadgeTooltip()
        {
            if (_badgeDrawable != null)
            {
                _badgeDrawable.ToolTip = _selectionCount > 0 
                    ? $"{_selectionCount} objects selected" 
                    : "";
            }
        }

        private void OnInputAreaTextChanged(object sender, EventArgs e)
        {
            // Handle placeholder state - clear placeholder when user types
            if (_inputArea.Text != PLACEHOLDER_TEXT && !string.IsNullOrEmpty(_inputArea.Text))
            {
                _isPlaceholderVisible = false;
                SetNormalStyle();
            }

            // Handle auto-suggestions
            UpdateSuggestions();

            // Auto-resize textarea - use the existing height directly
            AutoResizeInputArea();
        }

        private void UpdateSuggestions()
        {
            if (_isPlaceholderVisible) return;

            var input = _inputArea.Text?.Trim() ?? "";

            // Suggestions appear only for input starting with "/"; matching is by prefix and
            // ignores case.
            if (string.IsNullOrEmpty(input) || !input.StartsWith("/"))
            {
                HideSuggestions();
                return;
            }

            // For example, "/e" matches "/edit" and "/explain", in list order.
            var matchingCommands = _availableCommands
                .Where(cmd => cmd.Command.StartsWith(input, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matchingCommands.Any())
            {
                ShowSuggestions(matchingCommands);
            }
            else
            {
                HideSuggestions();
            }
        }


        private void ApplySelectedSuggestion(bool hideSuggestions = true)
        {
            if (_selectedSuggestionIndex >= 0 && _selectedSuggestionIndex < _suggestionBox.Items.Count)
            {
                // Each item's Tag holds the CommandSuggestion; items without one are ignored.
                var selectedItem = _suggestionBox.Items[_selectedSuggestionIndex] as ListItem;
                var suggestion = selectedItem?.Tag as CommandSuggestion;
                if (suggestion != null)
                {
                    // Apply suggestion
                    _inputArea.Text = suggestion.Command;
                    // The caret goes to the end so typing continues after the command.
                    _inputArea.CaretIndex = _inputArea.Text.Length;
                    _isPlaceholderVisible = false;
                    SetNormalStyle();

                    // Only hide suggestions if explicitly requested
                    if (hideSuggestions)
                    {
                        HideSuggestions();
                    }
                }
            }
        }

        private void OnSuggestionSelectedIndexChanged(object sender, EventArgs e)
        {
            // A cleared selection leaves the last chosen index unchanged.
            if (_suggestionBox.SelectedIndex < 0)
            {
                return;
            }
            _selectedSuggestionIndex = _suggestionBox.SelectedIndex;
            // Don't auto-apply on click either - let user explicitly select with Tab/Enter
        }

        private void OnSuggestionBoxDoubleClick(object sender, MouseEventArgs e)
        {
            if (_suggestionBox.SelectedIndex >= 0)
            {
                ApplySelectedSuggestion();
                ExecuteCurrentCommand(); // Execute the command immediately on double-click
            }
        }

        private void OnSuggestionBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Handle Tab to apply suggestion and return to the input
            if (e.Key == Keys.Tab)
            {
                if (_selectedSuggestionIndex >= 0)
                {
                    ApplySelectedSuggestion(false); // Apply but don't hide
                }
                _inputArea.Focus();
                e.Handled = true;
            }
            else if (e.Key == Keys.Enter)
            {
                if (_selectedSuggestionIndex >= 0)
                {
                    ApplySelectedSuggestion();
                    ExecuteCurrentCommand();
                }
                e.Handled = true;
            }
            else if (e.Key == Keys.Escape)
            {
                HideSuggestions();
                _inputArea.Focus();
                e.Handled = true;
            }
        }

        public void Dispose()
        {
            if (_isDisposed) return;

            // _isDisposed is set before any close, so the Closing handlers let the real close go
            // through instead of cancelling it.
            _isDisposed = true;

            // Unsubscribe from all events first
            try
            {
                Instances.DocumentServer.DocumentRemoved -= OnDocumentRemoved;
                _canvas.Disposed -= OnCanvasDisposed;

                // Unsubscribe from widget events
                _canvas.Resize -= OnCanvasResizeForWidget;
                if (_grasshopperForm != null)
                {
                    _grasshopperForm.Activated -= OnGrasshopperFormActivated;
                    _grasshopperForm.Deactivate -= OnGrasshopperFormDeactivated;
                    _grasshopperForm.Move -= OnGrasshopperFormMoveForWidget;
                }
            }
            catch { }

            // Dispose selection timer
            if (_selectionTimer != null)
            {
                _selectionTimer.Stop();
                _selectionTimer.Elapsed -= OnSelectionTimerElapsed;
                _selectionTimer.Dispose();
                _selectionTimer = null;
            }

            // Unsubscribe from control events and dispose controls
            // This must be done BEFORE closing the form to prevent event handlers
            // from trying to access disposed controls during the close animation

            if (_dragHandle != null)
            {
                _dragHandle.MouseDown -= OnDragHandleMouseDown;
                _dragHandle.MouseMove -= OnDragHandleMouseMove;
                _dragHandle.MouseUp -= OnDragHandleMouseUp;
                _dragHandle.Dispose();
            }

            // Dispose inner controls
            if (_inputArea != null)
            {
                _inputArea.KeyDown -= OnInputAreaKeyDown;
                _inputArea.TextChanged -= OnInputAreaTextChanged;
                _inputArea.GotFocus -= OnInputAreaGotFocus;
                _inputArea.LostFocus -= OnInputAreaLostFocus;
                _inputArea.MouseDown -= OnInputAreaMouseDown;
                
                if (IsMac)
                {
                    _inputArea.KeyUp -= OnInputAreaKeyUp;
                }
                
                _inputArea.Dispose();
            }

            if (_suggestionBox != null)
            {
                _suggestionBox.SelectedIndexChanged -= OnSuggestionSelectedIndexChanged;
                _suggestionBox.MouseDoubleClick -= OnSuggestionBoxDoubleClick;
                _suggestionBox.KeyDown -= OnSuggestionBoxKeyDown;
                _suggestionBox.Dispose();
            }
            
            // Dispose badge form and drawable
            if (_badgeForm != null)
            {
                try { _badgeForm.Close(); } catch { }
                _badgeForm.Dispose();
                _badgeForm = null;
            }
            
            if (_badgeDrawable != null)
            {
                _badgeDrawable.Dispose();
                _badgeDrawable = null;
            }
            
            // Close and dispose getting started dialog
            if (_gettingStartedDialog != null)
            {
                try { _gettingStartedDialog.Close(); } catch { }
                _gettingStartedDialog = null;
            }

            // Dispose widget form and drawable
            if (_widgetForm != null)
            {
                // The closing handler is removed before Close, so the widget form is really closed
                // and not just hidden.
                _widgetForm.Closing -= OnWidgetFormClosing;
                try { _widgetForm.Close(); } catch { }
                _widgetForm.Dispose();
                _widgetForm = null;
            }
            if (_widgetDrawable != null)
            {
                _widgetDrawable.Paint -= OnWidgetPaint;
                _widgetDrawable.MouseDown -= OnWidgetMouseDown;
                _widgetDrawable.MouseMove -= OnWidgetMouseMove;
                _widgetDrawable.MouseUp -= OnWidgetMouseUp;
                _widgetDrawable.MouseEnter -= OnWidgetMouseEnter;
                _widgetDrawable.MouseLeave -= OnWidgetMouseLeave;
                _widgetDrawable.Dispose();
                _widgetDrawable = null;
            }

            // Dispose widget icon bitmap
            if (_antIconBitmap != null)
            {
                _antIconBitmap.Dispose();
                _antIconBitmap = null;
            }

            // Finally dispose the main form
            if (_chatForm != null)
            {
                // The handlers are removed before the final close, so OnFormClosing and
                // OnFormKeyDown don't run during disposal.
                _chatForm.Closing -= OnFormClosing;
                _chatForm.KeyDown -= OnFormKeyDown;
                try { _chatForm.Close(); } catch { }
                _chatForm.Dispose();
            }
        }
    }
}
