using System;
using Eto.Drawing;
using Eto.Forms;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Header panel for the inline chat that displays selected objects count and close button.
    /// Designed to be completely borderless - content draws at the edges of the panel.
    /// </summary>
    public class ChatHeaderPanel : Panel
    {
        #region Constants
        private const int HEADER_HEIGHT = 36;
        private const int BADGE_SIZE = 24;
        private const int CLOSE_SIZE = 24;
        private const int PADDING_H = 12;
        private const int PADDING_RIGHT = 8;
        private const int NEW_CHAT_SIZE = 24;
        private const int USER_ICON_SIZE = 24;
        private const int THEME_TOGGLE_SIZE = 24;
        private const int HISTORY_ICON_SIZE = 24;
        #endregion

        #region Fields
        private Drawable _headerDrawable;
        private PixelLayout _iconLayout;
        private Drawable _newChatOverlay;
        private Drawable _historyOverlay;
        private Drawable _themeToggleOverlay;
        private Drawable _userIconOverlay;
        private Drawable _closeOverlay;
        private Bitmap _logoBitmap;
        private int _selectionCount = 0;
        private ChatMode _currentMode = ChatMode.Ask;
        private bool _isCloseHovered = false;
        private bool _isNewChatHovered = false;
        private bool _isUserIconHovered = false;
        private bool _isThemeToggleHovered = false;
        private bool _isHistoryHovered = false;
        private bool _isLoggedIn = false;
        #endregion

        #region Events
        public event EventHandler CloseClicked;
        public event EventHandler NewChatClicked;
        public event EventHandler UserIconClicked;
        public event EventHandler ThemeToggleClicked;
        public event EventHandler HistoryClicked;
        public event EventHandler<MouseEventArgs> DragStarted;
        public event EventHandler<MouseEventArgs> DragMoved;
        public event EventHandler<MouseEventArgs> DragEnded;
        #endregion

        #region Constructor
        /// <summary>
        /// Builds a fixed-height header whose icons are painted by one Drawable while transparent
        /// overlay controls on top of it supply hit-testing, cursors and tooltips. Theme
        /// subscription is made last and must be undone with DisposeEvents, or the singleton
        /// manager keeps this panel alive.
        /// </summary>
        public ChatHeaderPanel()
        {
            // Set fixed height
            this.Height = HEADER_HEIGHT;
            
            // Use theme-aware background color
            var colors = ChatThemeManager.Instance.Colors;
            this.BackgroundColor = colors.HeaderBackground;

            // The logo is loaded before BuildUI so the first paint can already use the bitmap; if
            // loading fails the paint falls back to drawn text.
            LoadLogo();
            BuildUI();

            // Subscribe to theme changes
            ChatThemeManager.Instance.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Repaints with the new palette and refreshes the toggle tooltip, whose text depends on
        /// the current theme and is otherwise set only once at construction.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            var colors = ChatThemeManager.Instance.Colors;
            this.BackgroundColor = colors.HeaderBackground;
            _headerDrawable?.Invalidate();

            // Update theme toggle tooltip
            if (_themeToggleOverlay != null)
                _themeToggleOverlay.ToolTip = GetThemeToggleTooltip();
        }

        /// <summary>
        /// A missing resource leaves the stream null and the logo null without logging; only a
        /// decoding exception is logged. The stream is not disposed here because the bitmap is
        /// built from it.
        /// </summary>
        private void LoadLogo()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Resource manifest name: Ant.Resources.AntIconCircle.png
                var stream = assembly.GetManifestResourceStream("Ant.Resources.AntIconCircle.png");
                if (stream != null)
                {
                    _logoBitmap = new Bitmap(stream);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogImmediateWarning("ChatWindow", "ChatHeaderPanel", "Failed to load logo: " + ex.Message);
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the count of currently selected objects
        /// </summary>
        public int SelectionCount
        {
            get => _selectionCount;
            // Invalidates only on a real change, so repeated selection updates with the same count
            // cause no repaint. Zero hides the badge entirely; negative values are not rejected
            // and would also hide it.
            set
            {
                if (_selectionCount != value)
                {
                    _selectionCount = value;
                    _headerDrawable?.Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets the current chat mode.
        /// Used to pick the thresholds for the selection badge color.
        /// </summary>
        public ChatMode CurrentMode
        {
            get => _currentMode;
            // The mode only changes which badge colour thresholds apply, so a redraw is enough.
            set
            {
                if (_currentMode != value)
                {
                    _currentMode = value;
                    _headerDrawable?.Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user is logged in.
        /// Shows a green status dot on the user icon when true.
        /// </summary>
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set
            {
                if (_isLoggedIn != value)
                {
                    _isLoggedIn = value;
                    _headerDrawable?.Invalidate();
                }
            }
        }

        /// <summary>
        /// Sets the tooltip text for the badge (selection count indicator).
        /// Use this to show warnings about performance for large selections.
        /// </summary>
        public string BadgeTooltip
        {
            // Write-only; the tooltip lives on the whole header drawable, so it shows anywhere
            // over the header not covered by an icon overlay. Null or empty clears it. Ignored if
            // set before BuildUI, which cannot happen after construction.
            set
            {
                if (_headerDrawable != null)
                    _headerDrawable.ToolTip = string.IsNullOrEmpty(value) ? null : value;
            }
        }
        #endregion

        #region Theme Helpers

        private static string GetThemeToggleTooltip() =>
            ChatThemeManager.Instance.IsDark ? "Switch to light theme" : "Switch to dark theme";

        #endregion

        #region UI Building

        private void BuildUI()
        {
            // Create main drawable that fills the entire header
            _headerDrawable = new Drawable
            {
                Height = HEADER_HEIGHT,
                Cursor = Cursors.Move
            };

            // All visible icons are painted here, not by the overlays; the overlay positions and
            // the paint positions must stay in step or clicks and pictures will disagree.
            _headerDrawable.Paint += OnHeaderPaint;

            // Create icon overlay controls with tooltips
            // Layout from left to right: New Chat → History → ... → Theme Toggle → User → Close

            // Left side icons
            _newChatOverlay = CreateIconOverlay(NEW_CHAT_SIZE, "New chat session",
                () => NewChatClicked?.Invoke(this, EventArgs.Empty),
                v => _isNewChatHovered = v);

            // The overlays only flip a hover flag and invalidate the header, because the header
            // paint is what draws hover circles.
            _historyOverlay = CreateIconOverlay(HISTORY_ICON_SIZE, "Chat history",
                () => HistoryClicked?.Invoke(this, EventArgs.Empty),
                v => _isHistoryHovered = v);

            // Right side icons
            _themeToggleOverlay = CreateIconOverlay(THEME_TOGGLE_SIZE, GetThemeToggleTooltip(),
                () => ThemeToggleClicked?.Invoke(this, EventArgs.Empty),
                v => _isThemeToggleHovered = v);

            _userIconOverlay = CreateIconOverlay(USER_ICON_SIZE, "Account",
                () => UserIconClicked?.Invoke(this, EventArgs.Empty),
                v => _isUserIconHovered = v);

            _closeOverlay = CreateIconOverlay(CLOSE_SIZE, "Close chat",
                () => CloseClicked?.Invoke(this, EventArgs.Empty),
                v => _isCloseHovered = v);

            // Create a pixel layout to position overlays at fixed positions
            _iconLayout = new PixelLayout();
            // Left side icons
            _iconLayout.Add(_newChatOverlay, PADDING_H, 6);
            // x = 12 + 24 + 8 = 44, matching historyX in OnHeaderPaint.
            _iconLayout.Add(_historyOverlay, PADDING_H + NEW_CHAT_SIZE + 8, 6);
            // Right side icons (positions are updated when the panel is resized)
            _iconLayout.Add(_themeToggleOverlay, 0, 6); // Position set dynamically
            _iconLayout.Add(_userIconOverlay, 0, 6);    // Position set dynamically
            _iconLayout.Add(_closeOverlay, 0, 6);       // Position set dynamically
            _headerDrawable.Content = _iconLayout;

            // Make the drawable handle drag for moving the popup
            _headerDrawable.MouseDown += (s, e) =>
            {
                // Only the primary button starts a drag, but move and up are forwarded for every
                // button, so the receiver must track whether a drag is in progress.
                if (e.Buttons == MouseButtons.Primary)
                    DragStarted?.Invoke(this, e);
            };

            _headerDrawable.MouseMove += (s, e) =>
            {
                DragMoved?.Invoke(this, e);
            };

            _headerDrawable.MouseUp += (s, e) =>
            {
                DragEnded?.Invoke(this, e);
            };

            // Handle size changes to reposition right-side icons
            this.SizeChanged += OnPanelSizeChanged;

            // Set the drawable as this panel's entire content
            this.Content = _headerDrawable;
        }

        /// <summary>
        /// Makes a square hit area: a primary press raises the action at once on MouseDown, not on
        /// release, and enter/leave drive the hover highlight through setHover.
        /// </summary>
        private Drawable CreateIconOverlay(int size, string tooltip, Action onClick, Action<bool> setHover)
        {
            var overlay = new Drawable
            {
                Size = new Size(size, size),
                Cursor = Cursors.Pointer,
                ToolTip = tooltip
            };
            overlay.MouseDown += (s, e) =>
            {
                if (e.Buttons == MouseButtons.Primary)
                    onClick();
            };
            overlay.MouseEnter += (s, e) =>
            {
                setHover(true);
                _headerDrawable?.Invalidate();
            };
            overlay.MouseLeave += (s, e) =>
            {
                setHover(false);
                _headerDrawable?.Invalidate();
            };
            return overlay;
        }

        /// <summary>
        /// Mirrors the right-side maths in OnHeaderPaint so the overlays sit over the painted
        /// icons. For width 400: close 368, user 336, theme 304.
        /// </summary>
        private void OnPanelSizeChanged(object sender, EventArgs e)
        {
            if (_iconLayout == null) return;
            
            int width = this.Width;
            // Skips layout before the panel has a real size, which would place icons at negative
            // x.
            if (width <= 0) return;
            
            // Position right-side icons from right edge
            // Layout: [...] Theme   8px gap   User   8px gap   Close [Padding]
            int baseX = width - PADDING_RIGHT - CLOSE_SIZE;
            int userX = baseX - 8 - USER_ICON_SIZE;
            int themeX = userX - 8 - THEME_TOGGLE_SIZE;
            
            _iconLayout.Move(_closeOverlay, new Point(baseX, 6));
            _iconLayout.Move(_userIconOverlay, new Point(userX, 6));
            _iconLayout.Move(_themeToggleOverlay, new Point(themeX, 6));
        }

        /// <summary>
        /// Paint order matters: background, centred logo, left icons, badge, right icons, then the
        /// bottom border last so nothing covers it. A wide badge or narrow panel can overlap the
        /// logo or right icons; nothing here clips them.
        /// </summary>
        private void OnHeaderPaint(object sender, PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.AntiAlias = true;

            var colors = ChatThemeManager.Instance.Colors;
            int width = _headerDrawable.Width;

            // Draw background
            graphics.FillRectangle(colors.HeaderBackground, 0, 0, width, HEADER_HEIGHT);

            // Draw the logo Bitmap centered, or fallback to text logo
            if (_logoBitmap != null)
            {
                // Scale logo proportionally to fit nicely within header (28px circular)
                int logoDisplaySize = 28;
                // Centred across the full header width, not between the icon groups. For width 400
                // the 28px logo sits at (186, 4).
                float logoX = (width - logoDisplaySize) / 2f;
                float logoY = (HEADER_HEIGHT - logoDisplaySize) / 2f;
                
                // Use high interpolation for clean anti-aliased resize
                graphics.ImageInterpolation = ImageInterpolation.High;
                graphics.DrawImage(_logoBitmap, logoX, logoY, logoDisplaySize, logoDisplaySize);
            }
            else
            {
                // Fallback to text logo if logo bitmap not available
                var logoFont = new Font(SystemFont.Bold, PADDING_H);
                var logoText = "Ant";
                var logoSize = graphics.MeasureString(logoFont, logoText);
                float logoX = (width - logoSize.Width) / 2;
                float logoY = (HEADER_HEIGHT - logoSize.Height) / 2;
                graphics.DrawText(logoFont, colors.PrimaryText, logoX, logoY, logoText);
            }

            // === Left-side icons ===

            // New Chat button at left (x=12)
            float newChatX = PADDING_H;
            float iconY = 6;
            PaintNewChatButton(graphics, newChatX, iconY);

            // History icon next to New Chat (x=44)
            float historyX = newChatX + NEW_CHAT_SIZE + 8;
            float historyY = 6;
            PaintHistoryIcon(graphics, historyX, historyY);

            // Selection badge (right after history icon, always left-aligned)
            if (_selectionCount > 0)
            {
                // x = 44 + 24 + 8 = 76.
                float badgeStartX = historyX + HISTORY_ICON_SIZE + 8;
                PaintBadge(graphics, badgeStartX);
            }

            // === Right-side icons ===

            // Close button (rightmost)
            float closeX = width - PADDING_RIGHT - CLOSE_SIZE;
            float closeY = 6;
            PaintCloseButton(graphics, closeX, closeY);

            // User icon (left of Close)
            float userX = closeX - 8 - USER_ICON_SIZE;
            float userY = 6;
            PaintUserIcon(graphics, userX, userY);

            // Theme toggle (left of User)
            float themeToggleX = userX - 8 - THEME_TOGGLE_SIZE;
            float themeToggleY = 6;
            PaintThemeToggle(graphics, themeToggleX, themeToggleY);

            // Draw bottom border line
            using (var borderPen = new Pen(colors.SeparatorColor, 1))
            {
                // Drawn at y = 35, one pixel inside the 36px header, so it is not clipped.
                graphics.DrawLine(borderPen, 0, HEADER_HEIGHT - 1, width, HEADER_HEIGHT - 1);
            }
        }

        /// <summary>
        /// Colours the count by mode: Ask and Edit are green up to 50, orange 51–70, red above; any
        /// other mode is green below 30, orange 30–40, red above 40. The pill width follows the
        /// measured text.
        /// </summary>
        private void PaintBadge(Graphics g, float startX)
        {
            var colors = ChatThemeManager.Instance.Colors;
            // Determine badge color based on mode-specific thresholds
            // Ask and Edit modes: green up to 50, orange up to 70, red above
            Color badgeColor;
            if (_currentMode == ChatMode.Ask || _currentMode == ChatMode.Edit)
            {
                // Higher thresholds (both Ask and Edit)
                if (_selectionCount <= 50)
                    badgeColor = colors.BadgeGreen;
                else if (_selectionCount <= 70)
                    badgeColor = colors.BadgeOrange;
                else
                    badgeColor = colors.BadgeRed;
            }
            else
            {
                // Other modes - lower thresholds
                if (_selectionCount < 30)
                    badgeColor = colors.BadgeGreen;
                else if (_selectionCount <= 40)
                    badgeColor = colors.BadgeOrange;
                else
                    badgeColor = colors.BadgeRed;
            }

            // Generate text: "1 object selected" or "X objects selected"
            string countText = _selectionCount == 1 ? "1 object selected" : $"{_selectionCount} objects selected";
            var countFont = new Font(SystemFont.Default, 8);
            var textSize = g.MeasureString(countFont, countText);

            float badgePaddingX = 8;
            float badgeWidth = textSize.Width + badgePaddingX * 2;
            float badgeHeight = 20;
            float badgeX = startX;
            // Center the badge vertically
            float badgeY = (HEADER_HEIGHT - badgeHeight) / 2;
            // A radius of half the height gives fully round ends.
            float badgeRadius = badgeHeight / 2;

            // Draw rounded badge background
            var badgeRect = new RectangleF(badgeX, badgeY, badgeWidth, badgeHeight);
            using (var badgePath = GraphicsPath.GetRoundRect(badgeRect, badgeRadius))
            {
                g.FillPath(badgeColor, badgePath);
            }

            // Draw text centered in badge
            float textX = badgeX + (badgeWidth - textSize.Width) / 2;
            // The extra -1 nudges the text one pixel up inside the pill.
            float textY = badgeY + (badgeHeight - textSize.Height) / 2 - 1;
            g.DrawText(countFont, colors.BadgeText, textX, textY, countText);
        }

        private void PaintUserIcon(Graphics g, float x, float y)
        {
            var colors = ChatThemeManager.Instance.Colors;

            // Draw hover background circle
            if (_isUserIconHovered)
            {
                g.FillEllipse(colors.IconHoverBackground, x, y, USER_ICON_SIZE, USER_ICON_SIZE);
            }

            // Integer division: 24 / 2 = 12, exact here only because the sizes are even.
            float centerX = x + USER_ICON_SIZE / 2;
            float centerY = y + USER_ICON_SIZE / 2;

            Color iconColor = _isUserIconHovered ? colors.IconHover : colors.IconIdle;

            // Draw user silhouette: head (circle outline) + shoulders (arc)
            using (var iconPen = new Pen(iconColor, 1.5f))
            {
                // Head circle
                g.DrawEllipse(iconPen, centerX - 3.5f, centerY - 7f, 7, 7);
                // Shoulders arc
                g.DrawArc(iconPen, centerX - 7, centerY + 1, 14, 10, 0, -180);
            }

            // Draw green status dot when logged in (bottom-right of icon)
            if (_isLoggedIn)
            {
                float dotSize = 6f;
                // The dot is 6px and inset 1px from the bottom-right corner of the 24px icon, at
                // offset 17.
                float dotX = x + USER_ICON_SIZE - dotSize - 1;
                float dotY = y + USER_ICON_SIZE - dotSize - 1;
                g.FillEllipse(colors.BadgeGreen, dotX, dotY, dotSize, dotSize);
                // Border in header color for contrast
                using (var borderPen = new Pen(colors.HeaderBackground, 1.0f))
                {
                    g.DrawEllipse(borderPen, dotX, dotY, dotSize, dotSize);
                }
            }
        }

        private void PaintCloseButton(Graphics g, float x, float y)
        {
            var colors = ChatThemeManager.Instance.Colors;

            // Draw hover background circle
            if (_isCloseHovered)
            {
                g.FillEllipse(colors.IconHoverBackground, x, y, CLOSE_SIZE, CLOSE_SIZE);
            }

            float centerX = x + CLOSE_SIZE / 2;
            float centerY = y + CLOSE_SIZE / 2;
            float iconSize = 5;

            Color iconColor = _isCloseHovered ? colors.IconHover : colors.IconIdle;

            using (var iconPen = new Pen(iconColor, 1.5f))
            {
                g.DrawLine(iconPen, centerX - iconSize, centerY - iconSize, centerX + iconSize, centerY + iconSize);
                g.DrawLine(iconPen, centerX + iconSize, centerY - iconSize, centerX - iconSize, centerY + iconSize);
            }
        }

        private void PaintNewChatButton(Graphics g, float x, float y)
        {
            var colors = ChatThemeManager.Instance.Colors;

            // Draw hover background circle
            if (_isNewChatHovered)
            {
                g.FillEllipse(colors.IconHoverBackground, x, y, NEW_CHAT_SIZE, NEW_CHAT_SIZE);
            }

            float centerX = x + NEW_CHAT_SIZE / 2;
            float centerY = y + NEW_CHAT_SIZE / 2;
            float iconSize = 5;

            Color iconColor = _isNewChatHovered ? colors.IconHover : colors.IconIdle;

            using (var iconPen = new Pen(iconColor, 1.5f))
            {
                // Plus symbol for new chat
                g.DrawLine(iconPen, centerX - iconSize, centerY, centerX + iconSize, centerY);
                g.DrawLine(iconPen, centerX, centerY - iconSize, centerX, centerY + iconSize);
            }
        }

        private void PaintThemeToggle(Graphics g, float x, float y)
        {
            var colors = ChatThemeManager.Instance.Colors;
            bool isDark = ChatThemeManager.Instance.IsDark;

            // Draw hover background circle
            if (_isThemeToggleHovered)
            {
                g.FillEllipse(colors.IconHoverBackground, x, y, THEME_TOGGLE_SIZE, THEME_TOGGLE_SIZE);
            }

            float centerX = x + THEME_TOGGLE_SIZE / 2;
            float centerY = y + THEME_TOGGLE_SIZE / 2;

            Color iconColor = _isThemeToggleHovered ? colors.IconHover : colors.IconIdle;

            // The icon shows the theme the click switches to: a sun while dark, a moon while
            // light.
            if (isDark)
            {
                // Currently dark → show sun icon to switch to light
                float sunOuterRadius = 4f;
                float sunCircleRadius = 5f;
                
                // Sun core
                g.FillEllipse(iconColor, centerX - sunOuterRadius, centerY - sunOuterRadius,
                    sunOuterRadius * 2, sunOuterRadius * 2);

                // Sun rays
                using (var rayPen = new Pen(iconColor, 1.5f))
                {
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight rays 45° apart, from radius 5.5 to 7.5, leaving a gap around the
                        // 4px core.
                        double angle = i * Math.PI / 4.0;
                        float innerRay = sunCircleRadius + 0.5f;
                        float outerRay = sunCircleRadius + 2.5f;
                        float innerX = centerX + (float)(Math.Cos(angle) * innerRay);
                        float innerY = centerY + (float)(Math.Sin(angle) * innerRay);
                        float outerX = centerX + (float)(Math.Cos(angle) * outerRay);
                        float outerY = centerY + (float)(Math.Sin(angle) * outerRay);
                        g.DrawLine(rayPen, innerX, innerY, outerX, outerY);
                    }
                }
            }
            else
            {
                // Currently light → show moon icon to switch to dark
                float moonRadius = 6f;
                float crescentOffsetX = 3.5f;  // Adjusted for crescent shape
                float crescentOffsetY = -2.5f;

                // Draw full moon circle
                g.FillEllipse(iconColor, centerX - moonRadius, centerY - moonRadius,
                    moonRadius * 2, moonRadius * 2);

                // Cut crescent shape using header background color
                Color headerBg = colors.HeaderBackground;
                g.FillEllipse(headerBg, centerX - moonRadius + crescentOffsetX, centerY - moonRadius + crescentOffsetY,
                    moonRadius * 2, moonRadius * 2);
            }
        }
        private void PaintHistoryIcon(Graphics g, float x, float y)
        {
            var colors = ChatThemeManager.Instance.Colors;

            if (_isHistoryHovered)
            {
                g.FillEllipse(colors.IconHoverBackground, x, y, HISTORY_ICON_SIZE, HISTORY_ICON_SIZE);
            }

            float centerX = x + HISTORY_ICON_SIZE / 2f;
            float centerY = y + HISTORY_ICON_SIZE / 2f;
            Color iconColor = _isHistoryHovered ? colors.IconHover : colors.IconIdle;

            // Clock face radius (7px)
            float clockRadius = 7f;
            using (var iconPen = new Pen(iconColor, 1.5f))
            {
                // Clock face circle
                g.DrawEllipse(iconPen, centerX - clockRadius, centerY - clockRadius,
                    clockRadius * 2, clockRadius * 2);
                // Hour hand (pointing up, ~4.5px)
                g.DrawLine(iconPen, centerX, centerY,
                    centerX, centerY - 4.5f);
                // Minute hand (pointing right, ~3.5px)
                g.DrawLine(iconPen, centerX, centerY,
                    centerX + 3.5f, centerY);
            }
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Separate from Dispose; after this the header draws the text logo on the next paint.
        /// </summary>
        public void DisposeBitmap()
        {
            _logoBitmap?.Dispose();
            _logoBitmap = null;
        }

        public void DisposeEvents()
        {
            ChatThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        }

        #endregion
    }
}
