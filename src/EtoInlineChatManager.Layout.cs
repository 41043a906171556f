using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat
{
    /// <summary>
    /// Suggestion list, placement and sizing of the inline chat form
    /// </summary>
    public partial class EtoInlineChatManager
    {
        /// <summary>
        /// Shows the suggestion list with the given suggestions
        /// </summary>
        private void ShowSuggestions(List<CommandSuggestion> suggestions)
        {
            // The list is rebuilt on every change; each item's Tag holds its CommandSuggestion,
            // which ApplySelectedSuggestion reads back.
            _suggestionBox.Items.Clear();
            foreach (var suggestion in suggestions)
            {
                _suggestionBox.Items.Add(new ListItem { Text = suggestion.ToString(), Tag = suggestion });
            }

            if (!_isSuggestionVisible)
            {
                _isSuggestionVisible = true;
                _suggestionBox.Visible = true;
            }

            UpdateFormHeight();

            // Auto-select first suggestion to show highlight
            if (suggestions.Count > 0)
            {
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
                _suggestionBox.Visible = false;
                // -1 means no selection, which stops Enter and Tab from applying a suggestion.
                _selectedSuggestionIndex = -1;

                // Shrink the form to wrap only the drag handle and the input area
                UpdateFormHeight();
            }
        }

        /// <summary>
        /// Places the chat form at the centre of the canvas, in screen coordinates
        /// </summary>
        private void PositionFormAtCanvasCenter()
        {
            try
            {
                var canvasBounds = GetScaledCanvasBounds();

                // With a 1000x600 canvas at (0, 0) and a 400x44 form the form goes to (300, 278).
                int x = canvasBounds.X + (canvasBounds.Width - _chatForm.Width) / 2;
                int y = canvasBounds.Y + (canvasBounds.Height - _chatForm.Height) / 2;

                _chatForm.Location = new Point(x, y);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("EtoInlineChatManager", $"Could not center form: {ex.Message}");
            }
        }

        /// <summary>
        /// The canvas's rectangle on screen in Eto units. Canvas coordinates are in device pixels
        /// and Eto locations are in logical units, so both are divided by the DPI scale. For
        /// example, at 144 DPI the scale is 1.5 and a 1200 px wide canvas becomes 800 units.
        /// </summary>
        private Rectangle GetScaledCanvasBounds()
        {
            var canvasScreenPoint = _canvas.PointToScreen(System.Drawing.Point.Empty);
            var canvasSize = _canvas.ClientSize;
            float dpiScale = GetDpiScaling();
            return new Rectangle(
                (int)(canvasScreenPoint.X / dpiScale),
                (int)(canvasScreenPoint.Y / dpiScale),
                (int)(canvasSize.Width / dpiScale),
                (int)(canvasSize.Height / dpiScale));
        }

        /// <summary>
        /// Grows or shrinks the input area to fit its text, between MIN_INPUT_HEIGHT and
        /// MAX_INPUT_HEIGHT
        /// </summary>
        private void AutoResizeInputArea()
        {
            // Don't resize when placeholder is visible
            if (_isPlaceholderVisible) return;

            var font = _inputArea.Font;
            var text = _inputArea.Text ?? "";
            // The text wraps at the form width minus the layout padding.
            float availableWidth = Math.Max(1, _chatForm.Width - PADDING * 2);

            // Each explicit line takes as many wrapped lines as its width needs, and at least one.
            int lineCount = 0;
            foreach (var line in text.Split('\n'))
            {
                float lineWidth = font.MeasureString(line.TrimEnd('\r')).Width;
                lineCount += Math.Max(1, (int)Math.Ceiling(lineWidth / availableWidth));
            }

            int requiredHeight = Math.Max(MIN_INPUT_HEIGHT, (int)Math.Ceiling(lineCount * font.LineHeight) + 8);
            requiredHeight = Math.Min(requiredHeight, MAX_INPUT_HEIGHT);

            // Resizes only on a change
            if (requiredHeight != _currentInputHeight)
            {
                _currentInputHeight = requiredHeight;
                _inputArea.Height = requiredHeight;
                UpdateFormHeight();
            }
        }

        /// <summary>
        /// Sets the form height from the drag handle, the input area and, when shown, the
        /// suggestion list
        /// </summary>
        private void UpdateFormHeight()
        {
            int height = DRAG_HANDLE_HEIGHT + _currentInputHeight + PADDING * 2;
            if (_isSuggestionVisible)
            {
                int suggestionHeight = GetRequiredSuggestionHeight(_suggestionBox.Items.Count);
                _suggestionBox.Height = suggestionHeight;
                // The list height is added unclamped, so every suggestion shows.
                height += suggestionHeight + PADDING;
            }
            else
            {
                height = Math.Max(_minFormSize.Height, Math.Min(height, _maxFormSize.Height));
            }

            // The width is kept, so a width the user chose survives.
            _chatForm.Size = new Size(_chatForm.Width, height);
        }

        /// <summary>
        /// Calculates required height for suggestions based on item count
        /// </summary>
        private int GetRequiredSuggestionHeight(int itemCount)
        {
            if (itemCount == 0) return 0;

            // Row height is measured from sample text in the list font, so it follows the font
            // size; each row gets 2px extra plus 8px in total.
            var itemHeight = (int)Math.Ceiling(_suggestionBox.Font.MeasureString("Sample Text").Height);
            return (itemCount * (itemHeight + 2)) + 8;
        }
    }
}
