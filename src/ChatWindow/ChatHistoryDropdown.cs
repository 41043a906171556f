/*
 * Shows past conversations as a scrollable list grouped into Today, Yesterday, This Week and Older
 * buckets. SetConversations clears the stack, buckets items through GroupByTimePeriod, adds a
 * header panel plus one owner-drawn row per conversation, sums their fixed heights into
 * DesiredHeight and raises ContentHeightChanged so the host can resize. Each row keeps its own
 * hover flags in captured locals shared by its paint and mouse handlers, and a primary click
 * raises either the delete or the select event with the row's id and title. ShowLoading swaps the
 * list for a placeholder, and DisposeEvents detaches from the shared theme manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// EventArgs for conversation selection
    /// </summary>
    public class ConversationSelectedEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are copied straight from the clicked row's ConversationListItem, so Title
        /// can be null even though the row displays a fallback text.
        /// </summary>
        public string ConversationId { get; }
        public string Title { get; }
        
        public ConversationSelectedEventArgs(string conversationId, string title)
        {
            ConversationId = conversationId;
            Title = title;
        }
    }
    
    /// <summary>
    /// Panel that displays conversation history grouped by time period.
    /// Shows when user clicks the History icon in the header.
    /// </summary>
    public class ChatHistoryDropdown : Panel
    {
        #region Fields
        
        private Scrollable _scrollable;
        private StackLayout _listLayout;
        /// <summary>
        /// Built once and reused: every empty SetConversations call clears the stack and re-adds
        /// this same panel.
        /// </summary>
        private Panel _emptyState;
        /// <summary>
        /// ITEM_HEIGHT and GROUP_HEADER_HEIGHT both size the controls and feed the DesiredHeight
        /// sum, so changing one keeps layout and reported height in step.
        /// </summary>
        private const int ITEM_HEIGHT = 52;
        private const int GROUP_HEADER_HEIGHT = 28;
        /// <summary>
        /// Upper bound on DesiredHeight; taller content scrolls inside _scrollable instead of
        /// growing the popup.
        /// </summary>
        private const int MAX_HEIGHT = 350;
        /// <summary>
        /// Used only for the row text indent, 8 * 1.5 = 12 px.
        /// </summary>
        private const int PADDING = 8;
        
        #endregion
        
        #region Public Properties
        
        /// <summary>
        /// Gets the desired height of the dropdown based on conversation count
        /// </summary>
        public int DesiredHeight { get; private set; } = 76;
        
        #endregion
        
        #region Events
        
        /// <summary>
        /// Fired when user selects a conversation to resume
        /// </summary>
        public event EventHandler<ConversationSelectedEventArgs> ConversationSelected;
        
        /// <summary>
        /// Fired when user requests to delete a conversation
        /// </summary>
        public event EventHandler<ConversationSelectedEventArgs> ConversationDeleteRequested;
        
        /// <summary>
        /// Fired when the content height changes (e.g., after loading conversations).
        /// The parent should resize the popup accordingly.
        /// </summary>
        public event EventHandler ContentHeightChanged;
        
        #endregion
        
        #region Constructor
        
        public ChatHistoryDropdown()
        {
            BuildUI();

            // The singleton's event keeps a reference to this panel until DisposeEvents removes
            // the handler.
            ChatThemeManager.Instance.ThemeChanged += OnThemeChanged;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            var colors = ChatThemeManager.Instance.Colors;
            // Rows read theme colors inside their Paint handlers, so they pick up the new theme
            // when next repainted.
            this.BackgroundColor = colors.InputBackground;
            _scrollable.BackgroundColor = colors.InputBackground;
            this.Invalidate();
        }
        
        #endregion
        
        #region UI Building
        
        private void BuildUI()
        {
            var colors = ChatThemeManager.Instance.Colors;
            this.BackgroundColor = colors.InputBackground;

            // Stretch alignment makes every row as wide as the list, which is the item.Width that
            // places the delete cross and separator.
            _listLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 0,
                Padding = new Padding(0)
            };
            
            // ExpandContentWidth lets the stack fill the scrollable's width instead of shrinking
            // to its content.
            _scrollable = new Scrollable
            {
                Border = BorderType.None,
                BackgroundColor = colors.InputBackground,
                Content = _listLayout,
                ExpandContentWidth = true
            };
            
            // Empty state
            _emptyState = new Panel
            {
                Height = 80,
                Content = new Label
                {
                    Text = "No previous conversations",
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextColor = colors.SecondaryText
                }
            };

            Content = _scrollable;
        }
        
        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// Updates the list with conversations, grouped by time period
        /// </summary>
        public void SetConversations(List<ConversationListItem> conversations)
        {
            // Clearing first makes each call replace the list rather than append to it.
            _listLayout.Items.Clear();
            
            if (conversations == null || conversations.Count == 0)
            {
                _listLayout.Items.Add(new StackLayoutItem(_emptyState, false));
                // 96 = the 80 px empty-state panel + 16 px padding, matching the +16 used for
                // populated lists.
                DesiredHeight = 96; // 80 + 16 padding
                ContentHeightChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            
            // Group by time period
            var groups = GroupByTimePeriod(conversations);
            
            // Example: one group with three rows gives 28 + 3 * 52 = 184, so DesiredHeight = 200.
            int totalHeight = 0;
            
            foreach (var group in groups)
            {
                // Group header
                var header = CreateGroupHeader(group.Key);
                _listLayout.Items.Add(new StackLayoutItem(header, false));
                totalHeight += GROUP_HEADER_HEIGHT;
                
                // Conversation items
                foreach (var conv in group.Value)
                {
                    var item = CreateConversationItem(conv);
                    _listLayout.Items.Add(new StackLayoutItem(item, false));
                    totalHeight += ITEM_HEIGHT;
                }
            }
            
            // Example: eight rows under one header give 28 + 416 + 16 = 460, capped to 350 with
            // the rest scrolling.
            DesiredHeight = Math.Min(totalHeight + 16, MAX_HEIGHT);
            ContentHeightChanged?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Shows loading state
        /// </summary>
        public void ShowLoading()
        {
            _listLayout.Items.Clear();
            var col = ChatThemeManager.Instance.Colors;
            var loading = new Panel
            {
                Height = 60,
                Content = new Label
                {
                    Text = "Loading conversations...",
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextColor = col.SecondaryText
                }
            };
            _listLayout.Items.Add(new StackLayoutItem(loading, false));
            // 76 = the 60 px loading panel + 16 px padding, the same value DesiredHeight starts
            // with.
            DesiredHeight = 76;
            ContentHeightChanged?.Invoke(this, EventArgs.Empty);
        }
        
        #endregion
        
        #region Private Methods
        
        private Panel CreateGroupHeader(string title)
        {
            var col = ChatThemeManager.Instance.Colors;
            var label = new Label
            {
                Text = title,
                Font = new Font(SystemFont.Bold, 9),
                TextColor = col.SecondaryText,
                VerticalAlignment = VerticalAlignment.Center
            };

            return new Panel
            {
                Height = GROUP_HEADER_HEIGHT,
                Padding = new Padding(12, 4, 12, 2),
                Content = label
            };
        }
        
        private Drawable CreateConversationItem(ConversationListItem conv)
        {
            var item = new Drawable
            {
                Height = ITEM_HEIGHT,
                Cursor = Cursors.Pointer
            };
            
            // Captured per call, so each row owns separate hover state shared between its Paint,
            // MouseMove and MouseLeave handlers.
            bool isHovered = false;
            bool isDeleteHovered = false;
            
            item.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.AntiAlias = true;
                
                var colors = ChatThemeManager.Instance.Colors;
                int w = item.Width;
                
                if (isHovered)
                {
                    g.FillRectangle(colors.IconHoverBackground, 0, 0, w, ITEM_HEIGHT);
                }
                
                // Title
                var titleFont = new Font(SystemFont.Default, 10);
                var titleText = conv.Title ?? "Untitled conversation";
                
                // Line breaks become spaces so the title stays on one line; a title longer than 40
                // characters is cut to 37 plus "...", giving exactly 40.
                titleText = titleText.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
                if (titleText.Length > 40) titleText = titleText.Substring(0, 37) + "...";
                
                float x = PADDING * 1.5f;
                float y = 8;
                g.DrawText(titleFont, colors.PrimaryText, x, y, titleText);
                
                // Time ago + message count
                var metaFont = new Font(SystemFont.Default, 8);
                var timeAgo = FormatTimeAgo(conv.LastMessageAt);
                var metaText = $"{timeAgo} · {conv.MessageCount} messages";
                g.DrawText(metaFont, colors.SecondaryText, x, y + 20, metaText);
                
                // Delete button (visible on hover)
                if (isHovered)
                {
                    // With deleteSize 16 this puts the cross at x = w - 32, y = (52 - 16) / 2 =
                    // 18; the MouseMove hit test repeats these numbers as literals, so both must
                    // change together.
                    float deleteSize = 16;
                    float deleteX = w - deleteSize - 16;
                    float deleteY = (ITEM_HEIGHT - deleteSize) / 2f;
                    
                    if (isDeleteHovered)
                    {
                        g.FillEllipse(colors.BadgeRed, deleteX, deleteY, deleteSize, deleteSize);
                    }
                    
                    float cx = deleteX + deleteSize / 2;
                    float cy = deleteY + deleteSize / 2;
                    float s2 = 3.5f;
                    
                    Color iconColor = isDeleteHovered ? Colors.White : colors.SecondaryText;
                    
                    using (var pen = new Pen(iconColor, 1.2f))
                    {
                        g.DrawLine(pen, cx - s2, cy - s2, cx + s2, cy + s2);
                        g.DrawLine(pen, cx + s2, cy - s2, cx - s2, cy + s2);
                    }
                }
                
                // Separator line
                using (var borderPen = new Pen(colors.SeparatorColor, 0.5f))
                {
                    g.DrawLine(borderPen, 12, ITEM_HEIGHT - 1, w - 12, ITEM_HEIGHT - 1);
                }
            };
            
            // Any movement inside the row marks it hovered; the repaint happens only when a flag
            // actually changes, not on every move.
            item.MouseMove += (s, e) =>
            {
                bool wasHovered = isHovered;
                bool wasDeleteHovered = isDeleteHovered;
                
                isHovered = true;
                
                // Check if hovering over delete button
                float deleteX = item.Width - 32;
                float deleteY = 18;
                // Inclusive 16 x 16 square matching the painted cross at (w - 32, 18).
                isDeleteHovered = (e.Location.X >= deleteX && e.Location.X <= deleteX + 16 &&
                                   e.Location.Y >= deleteY && e.Location.Y <= deleteY + 16);
                
                if (wasHovered != isHovered || wasDeleteHovered != isDeleteHovered)
                    item.Invalidate();
            };
            
            item.MouseLeave += (s, e) =>
            {
                // Both flags reset together so the cross disappears as soon as the pointer leaves
                // the row.
                if (isHovered || isDeleteHovered)
                {
                    isHovered = false;
                    isDeleteHovered = false;
                    item.Invalidate();
                }
            };
            
            item.MouseDown += (s, e) =>
            {
                // Secondary and middle clicks are ignored.
                if (e.Buttons != MouseButtons.Primary) return;
                
                // The choice relies on isDeleteHovered from the last MouseMove, not on the click
                // location itself.
                if (isDeleteHovered)
                {
                    ConversationDeleteRequested?.Invoke(this, new ConversationSelectedEventArgs(conv.Id, conv.Title));
                }
                else
                {
                    ConversationSelected?.Invoke(this, new ConversationSelectedEventArgs(conv.Id, conv.Title));
                }
            };
            
            return item;
        }
        
        private Dictionary<string, List<ConversationListItem>> GroupByTimePeriod(List<ConversationListItem> conversations)
        {
            // Buckets compare against UTC calendar dates, the same UTC basis FormatTimeAgo uses
            // for LastMessageAt.
            var now = DateTime.UtcNow;
            var today = now.Date;
            var yesterday = today.AddDays(-1);
            // Midnight seven days before today: anything from that moment on that is not today or
            // yesterday lands in This Week, anything earlier in Older.
            var weekAgo = today.AddDays(-7);
            
            var groups = new Dictionary<string, List<ConversationListItem>>();
            
            foreach (var conv in conversations)
            {
                string group;
                if (conv.LastMessageAt.Date == today)
                    group = "Today";
                else if (conv.LastMessageAt.Date == yesterday)
                    group = "Yesterday";
                else if (conv.LastMessageAt >= weekAgo)
                    group = "This Week";
                else
                    group = "Older";
                
                // Within a bucket, conversations keep the order they had in the input list.
                if (!groups.ContainsKey(group))
                    groups[group] = new List<ConversationListItem>();
                
                groups[group].Add(conv);
            }
            
            // Return in chronological order
            var orderedGroups = new Dictionary<string, List<ConversationListItem>>();
            // The result is filled in this fixed order, and SetConversations adds headers in the
            // order it enumerates the dictionary; empty buckets are skipped so no header appears
            // for them.
            foreach (var key in new[] { "Today", "Yesterday", "This Week", "Older" })
            {
                if (groups.ContainsKey(key))
                    orderedGroups[key] = groups[key];
            }
            
            return orderedGroups;
        }
        
        private string FormatTimeAgo(DateTime utcTime)
        {
            // A time in the future gives a negative difference and falls into "Just now".
            var diff = DateTime.UtcNow - utcTime;
            
            if (diff.TotalMinutes < 1) return "Just now";
            // Casts truncate: 90 minutes is past the hour check and shows "1h ago"; 3.9 days shows
            // "3d ago".
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}d ago";
            
            // Seven days or more switch to an absolute month and day in local time, formatted with
            // the current culture.
            return utcTime.ToLocalTime().ToString("MMM d");
        }
        
        #endregion
        #region Cleanup

        /// <summary>
        /// Call when discarding the dropdown so the theme manager no longer references it or
        /// repaints it.
        /// </summary>
        public void DisposeEvents()
        {
            ChatThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        }

        #endregion
    }
}
