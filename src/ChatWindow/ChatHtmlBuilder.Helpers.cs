using System;
using System.Text;

namespace GH_Plugin.InlineChat.ChatWindow
{
    // Builds the HTML content for the WebView.
    // All message content is rendered in the browser.
    internal static partial class ChatHtmlBuilder
    {
        private static readonly bool IsWindows = Utils.PlatformHelper.IsWindows;

        // ---- Color conversion ----

        internal static string ColorToHex(Eto.Drawing.Color c)
        {
            // Alpha is dropped, so a translucent colour is written as fully opaque; output is
            // always seven characters, e.g. (4, 152, 118) gives "#049876".
            return $"#{c.Rb:X2}{c.Gb:X2}{c.Bb:X2}";
        }

        // ---- Inline code background: blend InlineCodeForeground into AssistantBubble ----

        private static string ComputeInlineCodeBg(ChatThemeColors theme)
        {
            var tint = theme.InlineCodeForeground;
            var bg = theme.AssistantBubble;

            // Blend tint at 12% opacity into assistant bubble background.
            int r = (int)(bg.Rb + (tint.Rb - bg.Rb) * 0.12);
            int g = (int)(bg.Gb + (tint.Gb - bg.Gb) * 0.12);
            int b = (int)(bg.Bb + (tint.Bb - bg.Bb) * 0.12);
            // With both inputs in 0..255 the blend stays in range; the clamp keeps the two-digit
            // hex format if the factor is ever changed.
            r = Math.Max(0, Math.Min(255, r));
            g = Math.Max(0, Math.Min(255, g));
            b = Math.Max(0, Math.Min(255, b));
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        private static readonly string[] FontFileNames =
        {
            "IBMPlexSans-Regular.woff2",
            "IBMPlexSans-Italic.woff2",
            "IBMPlexSans-Bold.woff2",
            "IBMPlexMono-Regular.woff2"
        };

        // ---- JSON property helper ----
        // Appends a "key":"value" pair, preceded by a comma unless it is the first.

        private static void AppendJsonProp(StringBuilder sb, string key, string value, bool first = false)
        {
            // The caller sets first on the opening pair; the value is written as given, with no
            // escaping of quotes or backslashes.
            if (!first) sb.Append(",");
            sb.Append($"\"{key}\":\"{value}\"");
        }
    }
}
