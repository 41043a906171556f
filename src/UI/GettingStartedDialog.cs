/*
 * Shows a borderless, topmost welcome window over the Grasshopper canvas with a looping embedded
 * video, a short usage guide and a "do not show again" checkbox. The static ShouldShow reads a
 * JSON preference file, which HandleClose writes only when the box is checked. The constructor
 * extracts the video and writes an HTML page into a cache folder, then builds the layout, then
 * subscribes to document, canvas and host-window events. Both close paths share a lock-guarded
 * flag, so cleanup runs once. ShowAtCenter centres the window on the canvas and keeps it on screen
 * before showing it.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Utils;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.UI
{
    public class GettingStartedDialog : Form
    {
        private readonly GH_Canvas _canvas;
        /// <summary>
        /// Invoked only by HandleClose; closing because the canvas was disposed or the last
        /// document was removed skips it.
        /// </summary>
        private readonly Action _onClosed;

        private WebView _videoWebView;
        /// <summary>
        /// Stays null if extraction or writing fails; InitializeUI checks it to choose between a
        /// WebView and a grey placeholder, so InitializeVideo must run before InitializeUI.
        /// </summary>
        private string _videoHtmlPath;
        private CheckBox _doNotShowAgainCheckBox;
        /// <summary>
        /// Host WinForms window of the canvas; when it is null, the Topmost syncing with the host's
        /// activation is never wired up.
        /// </summary>
        private System.Windows.Forms.Form _grasshopperForm;
        private Drawable _dragHandle;
        private bool _isDragging = false;
        /// <summary>
        /// Mouse position within the handle at the moment the primary button was pressed; MouseMove
        /// measures its delta from this point.
        /// </summary>
        private PointF _dragStartPoint;

        private const int FORM_WIDTH = 480;
        /// <summary>
        /// Height of the video area, used both for the control size and in the total window height
        /// sum.
        /// </summary>
        private const int GIF_DISPLAY_HEIGHT_DEFAULT = 270;
        private const int DRAG_HANDLE_HEIGHT = 16;

        /// <summary>
        /// Evaluated once, when the type is first used; the same path is read by ShouldShow and
        /// written by SavePreference.
        /// </summary>
        private static readonly string PreferenceFilePath = System.IO.Path.Combine(
            PlatformHelper.GetPluginDataDirectory(),
            "getting-started-preference.json");

        /// <summary>
        /// Returns true when the file is missing, unreadable, unparsable or holds a false flag. A
        /// file containing {"DoNotShowAgain":true} returns false; a JSON null makes pref null,
        /// which returns true.
        /// </summary>
        public static bool ShouldShow()
        {
            try
            {
                if (!System.IO.File.Exists(PreferenceFilePath)) return true;
                var data = System.IO.File.ReadAllText(PreferenceFilePath);
                // The anonymous template gives the result its shape; a missing property keeps the
                // template default of false.
                var pref = JsonConvert.DeserializeAnonymousType(data, new { DoNotShowAgain = false });
                return !(pref?.DoNotShowAgain ?? false);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("GettingStartedDialog", $"Could not read preference: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Overwrites the whole file each time; a failure is only logged, so the dialog will simply
        /// show again next time.
        /// </summary>
        private static void SavePreference(bool doNotShowAgain)
        {
            try
            {
                var directory = System.IO.Path.GetDirectoryName(PreferenceFilePath);
                if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                    System.IO.Directory.CreateDirectory(directory);

                var pref = new { DoNotShowAgain = doNotShowAgain };
                System.IO.File.WriteAllText(PreferenceFilePath, JsonConvert.SerializeObject(pref));
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("GettingStartedDialog", $"Could not save preference: {ex.Message}");
            }
        }

        /// <summary>
        /// Set only by CloseWithoutCallback; it stops the host activation handlers from queuing
        /// Topmost changes on a closing window.
        /// </summary>
        private bool _isDisposed = false;
        /// <summary>
        /// Shared by HandleClose and CloseWithoutCallback; whichever takes the lock first does the
        /// cleanup, and the other returns at once.
        /// </summary>
        private bool _closedHandled = false;
        private readonly object _closeLock = new object();

        public GettingStartedDialog(GH_Canvas canvas, Action onClosed)
        {
            _canvas = canvas;
            _onClosed = onClosed;

            // Video setup must come first because InitializeUI reads _videoHtmlPath.
            InitializeVideo();
            InitializeUI();

            // Each of these subscriptions is removed again in UnsubscribeFromEvents.
            Instances.DocumentServer.DocumentRemoved += OnDocumentRemoved;
            _canvas.Disposed += OnCanvasDisposed;

            _grasshopperForm = _canvas.FindForm();
            if (_grasshopperForm != null)
            {
                _grasshopperForm.Activated += OnGrasshopperFormActivated;
                _grasshopperForm.Deactivate += OnGrasshopperFormDeactivated;
            }
        }

        private void InitializeVideo()
        {
            try
            {
                var cacheDir = System.IO.Path.Combine(PlatformHelper.GetPluginDataDirectory(), "VideoCache");
                if (!System.IO.Directory.Exists(cacheDir))
                    System.IO.Directory.CreateDirectory(cacheDir);

                var videoPath = System.IO.Path.Combine(cacheDir, "Ant_startup.mp4");
                var htmlPath = System.IO.Path.Combine(cacheDir, "Ant_startup.html");

                // An already cached video file is reused as is and is not overwritten.
                if (!System.IO.File.Exists(videoPath))
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    using (var stream = assembly.GetManifestResourceStream("Ant.Resources.Ant_startup.mp4"))
                    {
                        // Returning here skips writing the HTML, leaving _videoHtmlPath null, so
                        // the placeholder panel is shown instead.
                        if (stream == null)
                        {
                            DevelopmentLogger.LogWarning("GettingStartedDialog", "Could not load Ant_startup.mp4 from embedded resources");
                            return;
                        }
                        using (var fileStream = System.IO.File.Create(videoPath))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }
                }

                // The page is rewritten each time and refers to the video by relative name, so
                // both files must stay in the same cache folder.
                var html = GetVideoHtmlTemplate();
                System.IO.File.WriteAllText(htmlPath, html);
                _videoHtmlPath = htmlPath;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("GettingStartedDialog", $"Failed to initialize video: {ex.Message}");
            }
        }

        private static string GetVideoHtmlTemplate()
        {
            // The video is muted, which browsers commonly require before they allow autoplay.
            return @"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"">
<meta http-equiv=""X-UA-Compatible"" content=""IE=edge"">
<style>
  * { margin: 0; padding: 0; }
  html, body {
    width: 100%; height: 100%;
    overflow: hidden;
    background: #FFFFFF;
    display: flex;
    align-items: center;
    justify-content: center;
  }
  video {
    max-width: 100%; max-height: 100%;
    display: block;
  }
</style>
</head>
<body>
<video autoplay loop muted playsinline>
  <source src=""Ant_startup.mp4"" type=""video/mp4"">
</video>
</body>
</html>";
        }

        private void InitializeUI()
        {
            Title = "Getting Started with Ant";
            Minimizable = false;
            Maximizable = false;
            Resizable = false;
            ShowInTaskbar = false;
            // Without a title bar the window can only be moved through the drag handle.
            WindowStyle = WindowStyle.None;
            Topmost = true;

            if (PlatformHelper.IsWindows)
            {
                BackgroundColor = Eto.Drawing.Colors.White;
            }

            var mainLayout = new DynamicLayout();
            mainLayout.Padding = new Padding(0);
            mainLayout.Spacing = new Size(0, 0);

            _dragHandle = CreateDragHandle();
            mainLayout.Add(_dragHandle);

            var contentPanel = new Panel
            {
                Padding = new Padding(20, 12, 20, DRAG_HANDLE_HEIGHT)
            };

            var layout = new DynamicLayout();
            layout.Spacing = new Size(0, 10);

            var titleLabel = new Label
            {
                Text = "Getting Started with Ant",
                Font = new Eto.Drawing.Font(SystemFont.Bold, 14, FontDecoration.None),
                TextAlignment = TextAlignment.Left
            };
            if (PlatformHelper.IsWindows) titleLabel.TextColor = Eto.Drawing.Colors.Black;
            layout.Add(titleLabel);

            var videoHeight = GIF_DISPLAY_HEIGHT_DEFAULT;
            if (_videoHtmlPath != null && System.IO.File.Exists(_videoHtmlPath))
            {
                _videoWebView = new WebView
                {
                    Size = new Size(440, videoHeight)
                };
                // An absolute local path becomes a file URI, so the page's relative video source
                // resolves inside the cache folder.
                _videoWebView.Url = new Uri(_videoHtmlPath);
                layout.Add(_videoWebView);
            }
            else
            {
                var placeholderPanel = new Panel
                {
                    Size = new Size(440, videoHeight),
                    BackgroundColor = Eto.Drawing.Color.FromArgb(240, 240, 240, 255)
                };
                layout.Add(placeholderPanel);
            }

            var guideText = "1. Select components — provides context to AI.\n" +
                           "2. Open command panel (Double Shift or widget button).\n" +
                           "3. Enter a prompt for AI. You can:\n" +
                           "   • Generate and modify definitions\n" +
                           "   • Ask about your definition or chat\n" +
                           "   • Generate C# and Python scripts";

            var guideLabel = new Label
            {
                Text = guideText,
                Wrap = WrapMode.Word,
                Font = new Eto.Drawing.Font(SystemFont.Message, 11, FontDecoration.None),
                TextAlignment = TextAlignment.Left
            };
            if (PlatformHelper.IsWindows) guideLabel.TextColor = Eto.Drawing.Color.FromArgb(60, 60, 60, 255);
            layout.Add(guideLabel);

            // An empty row with vertical scaling takes up the spare height, pushing the checkbox
            // row to the bottom.
            layout.Add(null, yscale: true);

            var bottomLayout = new DynamicLayout();
            bottomLayout.Spacing = new Size(10, 0);

            bottomLayout.BeginHorizontal();

            _doNotShowAgainCheckBox = new CheckBox { Text = "Do not show this again" };
            bottomLayout.Add(_doNotShowAgainCheckBox);

            // A scaling spacer pushes the Close button to the right edge.
            bottomLayout.Add(null, true);

            var closeButton = new Button { Text = "Close", Width = 80, Height = 28 };
            closeButton.Click += OnCloseClick;
            bottomLayout.Add(closeButton);

            bottomLayout.EndHorizontal();
            layout.Add(bottomLayout);

            contentPanel.Content = layout;
            mainLayout.Add(contentPanel, yscale: true);

            Content = mainLayout;

            // With the default video height: 62+270+10+100+10+28+16+20 = 516, which the clamp to
            // the 400–700 range leaves unchanged.
            var totalHeight = 62 + videoHeight + 10 +
                             100 + 10 + 28 + DRAG_HANDLE_HEIGHT + 20;
            totalHeight = Math.Max(400, Math.Min(totalHeight, 700));

            this.Size = new Size(FORM_WIDTH, totalHeight);

            KeyDown += (s, e) =>
            {
                if (e.Key == Eto.Forms.Keys.Escape)
                {
                    HandleClose();
                }
            };

            // A close started by other means also goes through HandleClose; when HandleClose's own
            // Close() raises this event, the flag makes the call return early.
            Closing += (s, e) =>
            {
                HandleClose();
            };
        }

        private Drawable CreateDragHandle()
        {
            var handle = new Drawable
            {
                Height = DRAG_HANDLE_HEIGHT,
                BackgroundColor = Eto.Drawing.Color.FromArgb(245, 245, 245, 255)
            };

            // Draws three 4-pixel dots 10 pixels apart, centred horizontally at y = 6.
            handle.Paint += (s, e) =>
            {
                var g = e.Graphics;
                var gripColor = Eto.Drawing.Color.FromArgb(180, 180, 180, 255);
                float centerX = handle.Width / 2f;
                int dotSize = 4;
                int spacing = 10;
                for (int i = -1; i <= 1; i++)
                {
                    g.FillEllipse(gripColor, centerX + i * spacing - dotSize / 2f, 6, dotSize, dotSize);
                }
            };

            handle.MouseDown += (s, e) =>
            {
                if (e.Buttons == MouseButtons.Primary)
                {
                    _isDragging = true;
                    _dragStartPoint = new PointF(e.Location.X, e.Location.Y);
                    handle.Cursor = Eto.Forms.Cursors.Move;
                }
            };

            handle.MouseMove += (s, e) =>
            {
                if (_isDragging)
                {
                    // The location is relative to the handle, which moves with the window, so the
                    // start point stays fixed. A press at (100,8) and a move to (112,5) shift the
                    // window by (+12,−3), after which the pointer is at (100,8) again.
                    var delta = new PointF(
                        e.Location.X - _dragStartPoint.X,
                        e.Location.Y - _dragStartPoint.Y
                    );
                    // Casting to int truncates fractional deltas toward zero.
                    this.Location = new Point(
                        this.Location.X + (int)delta.X,
                        this.Location.Y + (int)delta.Y
                    );
                }
            };

            handle.MouseUp += (s, e) =>
            {
                _isDragging = false;
                handle.Cursor = Eto.Forms.Cursors.Default;
            };

            handle.MouseEnter += (s, e) => handle.Cursor = Eto.Forms.Cursors.Move;
            // Keeps the move cursor while dragging even if the pointer briefly leaves the handle.
            handle.MouseLeave += (s, e) =>
            {
                if (!_isDragging)
                    handle.Cursor = Eto.Forms.Cursors.Default;
            };

            return handle;
        }

        private void OnCloseClick(object sender, EventArgs e)
        {
            HandleClose();
        }

        /// <summary>
        /// The preference is saved and resources are released before the callback runs, and the
        /// window is closed last. Exceptions from Close are swallowed.
        /// </summary>
        private void HandleClose()
        {
            lock (_closeLock)
            {
                if (_closedHandled) return;
                _closedHandled = true;
            }

            if (_doNotShowAgainCheckBox?.Checked == true)
            {
                SavePreference(true);
            }

            CleanupVideoResources();
            UnsubscribeFromEvents();

            _onClosed?.Invoke();
            try { Close(); } catch { }
        }

        /// <summary>
        /// Used when the canvas or the last document goes away. It neither saves the preference nor
        /// invokes the callback. Close is run through Application.Invoke so that it executes on the
        /// UI thread.
        /// </summary>
        private void CloseWithoutCallback()
        {
            lock (_closeLock)
            {
                if (_closedHandled) return;
                _closedHandled = true;
            }
            _isDisposed = true;
            CleanupVideoResources();
            UnsubscribeFromEvents();
            Eto.Forms.Application.Instance?.Invoke(() =>
            {
                try { Close(); } catch { }
            });
        }

        private void CleanupVideoResources()
        {
            try
            {
                if (_videoWebView != null)
                {
                    // Clearing the URL unloads the page so the looping video stops.
                    try { _videoWebView.Url = null; } catch { }
                    _videoWebView = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Keeps the dialog above Grasshopper only while Grasshopper is active; the matching
        /// Deactivate handler clears Topmost so it does not float over other applications.
        /// </summary>
        private void OnGrasshopperFormActivated(object sender, EventArgs e)
        {
            if (_isDisposed) return;
            // AsyncInvoke queues the change instead of running it inside the host's activation
            // event.
            Eto.Forms.Application.Instance?.AsyncInvoke(() =>
            {
                try { Topmost = true; } catch { }
            });
        }

        private void OnGrasshopperFormDeactivated(object sender, EventArgs e)
        {
            if (_isDisposed) return;
            Eto.Forms.Application.Instance?.AsyncInvoke(() =>
            {
                try { Topmost = false; } catch { }
            });
        }

        private void OnDocumentRemoved(GH_DocumentServer sender, GH_Document doc)
        {
            // Only the removal that leaves no open documents closes the dialog.
            if (sender.DocumentCount == 0) CloseWithoutCallback();
        }

        private void OnCanvasDisposed(object sender, EventArgs e) => CloseWithoutCallback();

        private void UnsubscribeFromEvents()
        {
            try
            {
                Instances.DocumentServer.DocumentRemoved -= OnDocumentRemoved;
                _canvas.Disposed -= OnCanvasDisposed;
                if (_grasshopperForm != null)
                {
                    _grasshopperForm.Activated -= OnGrasshopperFormActivated;
                    _grasshopperForm.Deactivate -= OnGrasshopperFormDeactivated;
                }
            }
            catch { }
        }

        /// <summary>
        /// Size is already final from InitializeUI, so centring and clamping use the real window
        /// size; clamping runs after centring so the clamp has the last word.
        /// </summary>
        public void ShowAtCenter()
        {
            PositionAtCenter();
            EnsureOnScreen();
            Show();
        }

        private void PositionAtCenter()
        {
            try
            {
                if (PlatformHelper.IsWindows)
                {
                    PositionAtCenterWindows();
                }
                else
                {
                    // Example: a canvas at screen (200,100) with a 1000×800 client area and a
                    // 480×516 dialog gives (200+260, 100+142) = (460,242).
                    var canvasLocation = _canvas.PointToScreen(System.Drawing.Point.Empty);
                    var canvasSize = _canvas.ClientSize;

                    int x = canvasLocation.X + (canvasSize.Width - Size.Width) / 2;
                    int y = canvasLocation.Y + (canvasSize.Height - Size.Height) / 2;

                    Location = new Point(x, y);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("GettingStartedDialog", $"Could not center form: {ex.Message}");
            }
        }

        /// <summary>
        /// Treats the canvas's client size and screen origin as physical pixels and the dialog size
        /// as logical pixels, then converts the result back to logical. At 144 DPI the scale is
        /// 1.5, so a width of 480 becomes 720. On a 1920-wide canvas at screen X 0 that gives
        /// (1920−720)/2 = 600, and 600/1.5 = 400.
        /// </summary>
        private void PositionAtCenterWindows()
        {
            var clientRectangle = _canvas.ClientRectangle;
            var canvasLocationOnScreen = _canvas.PointToScreen(System.Drawing.Point.Empty);
            float dpiScale = 1.0f;
            try
            {
                // DeviceDpi is looked up by reflection; if it is absent or reading it throws, the
                // scale stays at 1.0.
                var propDevDpi = _canvas.GetType().GetProperty("DeviceDpi");
                if (propDevDpi != null)
                {
                    int devDpi = (int)propDevDpi.GetValue(_canvas);
                    dpiScale = devDpi / 96f;
                }
            }
            catch { }

            int width = Size.Width;
            int height = Size.Height;

            int physWidth = (int)(width * dpiScale);
            int physHeight = (int)(height * dpiScale);

            int xPhys = (clientRectangle.Width - physWidth) / 2;
            int yPhys = (clientRectangle.Height - physHeight) / 2;

            int screenXPhys = canvasLocationOnScreen.X + xPhys;
            int screenYPhys = canvasLocationOnScreen.Y + yPhys;

            int xScreen = (int)(screenXPhys / dpiScale);
            int yScreen = (int)(screenYPhys / dpiScale);

            Location = new Point(xScreen, yScreen);
        }

        /// <summary>
        /// Right and bottom are clamped before left and top, so a window larger than the working
        /// area ends up aligned to the top-left. Example: with a right edge of 1920, x = 1700 and a
        /// width of 480, x becomes 1440.
        /// </summary>
        private void EnsureOnScreen()
        {
            var screen = Eto.Forms.Screen.FromPoint(Location);
            // When no screen is found, the position from PositionAtCenter is kept unchanged.
            if (screen == null) return;

            var workingArea = screen.WorkingArea;

            int x = Location.X;
            int y = Location.Y;

            if (x + Size.Width > workingArea.Right)
                x = (int)workingArea.Right - Size.Width;
            if (y + Size.Height > workingArea.Bottom)
                y = (int)workingArea.Bottom - Size.Height;
            if (x < workingArea.Left)
                x = (int)workingArea.Left;
            if (y < workingArea.Top)
                y = (int)workingArea.Top;

            Location = new Point(x, y);
        }
    }
}
