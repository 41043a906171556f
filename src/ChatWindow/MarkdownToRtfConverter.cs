using System;
using System.Text;
using Eto.Forms;
using Eto.Drawing;
using GH_Plugin.InlineChat.Utils;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Converts markdown text to RTF for display in Eto.Forms RichTextArea.
    /// Handles bold, italic, and simple formatting.
    /// </summary>
    internal static class MarkdownToRtfConverter
    {
        /// <summary>
        /// Read once when the class is first used; RTF support is decided per process, not per
        /// call.
        /// </summary>
        private static readonly bool IsWindows = PlatformHelper.IsWindows;

        /// <summary>
        /// Converts markdown-formatted text to RTF string.
        /// Supports: **bold**, *italic*, newlines.
        /// </summary>
        public static string Convert(string text, ChatThemeColors theme, float fontSize = 10f)
        {
            if (string.IsNullOrEmpty(text))
                return BuildRtfDocument("", theme, fontSize);

            // Converting inline markdown first yields already-escaped RTF, which is inserted into
            // the document as it stands.
            string converted = ConvertInlineMarkdown(text, fontSize);
            return BuildRtfDocument(converted, theme, fontSize);
        }

        /// <summary>
        /// Returns true if the platform supports RTF rendering reliably.
        /// macOS: Eto.Mac RichTextArea RTF support is experimental.
        /// </summary>
        public static bool IsRtfSupported
        {
            // RTF is only used on Windows; every other platform takes the plain text path in the
            // renderer.
            get { return IsWindows; }
        }

        /// <summary>
        /// Builds a complete RTF document with the given body and theme colours.
        /// </summary>
        private static string BuildRtfDocument(string body, ChatThemeColors theme, float fontSize)
        {
            // RTF font sizes are in half points, so 10 pt becomes fs20.
            int halfPoints = (int)(fontSize * 2);

            // Theme colors (RTF uses color table indices)
            int c1r = theme.PrimaryText.Rb, c1g = theme.PrimaryText.Gb, c1b = theme.PrimaryText.Bb;
            int c2r = theme.InlineCodeForeground.Rb, c2g = theme.InlineCodeForeground.Gb, c2b = theme.InlineCodeForeground.Bb;
            int c3r = theme.CodeBlockBackground.Rb, c3g = theme.CodeBlockBackground.Gb, c3b = theme.CodeBlockBackground.Bb;

            StringBuilder sb = new StringBuilder();
            // Declares ANSI code page 1252, so any character above 127 must be written as a
            // unicode escape by EscapeRtf.
            sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0");
            sb.AppendLine();

            // Font table
            sb.Append(@"{\fonttbl");
            // f0 is the body font and f1 the monospace font used for inline code runs.
            sb.Append(@"{\f0\froman\fcharset0 Arial;}");
            sb.Append(@"{\f1\fmodern\fcharset0 Consolas;}");
            sb.Append(@"}");
            sb.AppendLine();

            // Color table
            sb.Append(@"{\colortbl ;" +
                      $@"\red{c1r}\green{c1g}\blue{c1b};" +
                      $@"\red{c2r}\green{c2g}\blue{c2b};" +
                      $@"\red{c3r}\green{c3g}\blue{c3b};" +
                      @"}");
            sb.AppendLine();

            // Body
            sb.Append($@"\f0\fs{halfPoints}\cf1\widowctrl\hyphauto0 ");
            sb.Append(body);
            // Closes the group opened by rtf1; the body must therefore have balanced braces, which
            // EscapeRtf keeps by escaping literal ones.
            sb.Append(@"}");

            return sb.ToString();
        }

        /// <summary>
        /// Converts markdown bold/italic/code to RTF control words.
        /// </summary>
        private static string ConvertInlineMarkdown(string text, float fontSize)
        {
            int halfPoints = (int)(fontSize * 2);
            StringBuilder sb = new StringBuilder();
            int i = 0;
            int len = text.Length;

            while (i < len)
            {
                // Handle newlines -> RTF line break
                if (text[i] == '\n')
                {
                    sb.Append(@"\line ");
                    i++;
                    continue;
                }

                // Handle \r\n
                if (text[i] == '\r')
                {
                    // Dropped so that a CRLF pair yields exactly one line break, from the LF.
                    i++; // skip \r, we'll handle \n next
                    continue;
                }

                // Handle **bold**
                if (i + 1 < len && text[i] == '*' && text[i + 1] == '*')
                {
                    int endBold = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                    // IndexOf returns -1 when no closing marker exists; the text then falls
                    // through and the asterisks print literally.
                    if (endBold > i + 1)
                    {
                        string boldText = text.Substring(i + 2, endBold - i - 2);
                        sb.Append(@"\b ");
                        sb.Append(EscapeRtf(boldText));
                        sb.Append(@"\b0 ");
                        i = endBold + 2;
                        continue;
                    }
                }

                // Handle *italic*
                if (text[i] == '*')
                {
                    // Italics end at the next single asterisk even across lines; a lone asterisk
                    // with no partner is printed as is.
                    int endItalic = text.IndexOf('*', i + 1);
                    if (endItalic > i)
                    {
                        string italicText = text.Substring(i + 1, endItalic - i - 1);
                        sb.Append(@"\i ");
                        sb.Append(EscapeRtf(italicText));
                        sb.Append(@"\i0 ");
                        i = endItalic + 1;
                        continue;
                    }
                }

                // Handle `inline code`
                if (text[i] == '`')
                {
                    // Inline code is not parsed for bold or italic; its body is only escaped.
                    int endCode = text.IndexOf('`', i + 1);
                    if (endCode > i)
                    {
                        string codeText = text.Substring(i + 1, endCode - i - 1);
                        // Use Consolas font and colour for inline code
                        sb.Append($@"{{\f1\fs{halfPoints}\cf2 ");
                        sb.Append(EscapeRtf(codeText));
                        sb.Append(@"}");
                        i = endCode + 1;
                        continue;
                    }
                }

                // Default character
                sb.Append(EscapeRtf(text[i].ToString()));
                i++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Escapes characters that have special meaning in RTF.
        /// </summary>
        private static string EscapeRtf(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            StringBuilder sb = new StringBuilder(text.Length + 8);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '{': sb.Append(@"\{"); break;
                    case '}': sb.Append(@"\}"); break;
                    case '\n': sb.Append(@"\line "); break;
                    // Carriage returns are dropped so a CRLF inside a formatted run gives one
                    // break.
                    case '\r': break; // skip, handled by \line
                    default:
                        // Escape non-ASCII characters as RTF unicode escapes
                        if (c > 127)
                        {
                            // RTF unicode escapes take a signed 16 bit value; the question mark is
                            // the fallback shown by readers that ignore the escape. Characters
                            // above 32767 give a value over that range, and surrogate pairs are
                            // written as two separate escapes.
                            sb.Append($"\\u{(int)c}?");
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Estimates the pixel height needed to display the text.
        /// </summary>
        public static int EstimateHeight(string text, int controlWidth, float fontSize = 10f)
        {
            // Empty text still gets one line of height, 20 pixels at 10 pt.
            if (string.IsNullOrEmpty(text))
                return (int)(fontSize * 2);

            // At 10 pt a line is 18 pixels and an average character 5.8 pixels, so a 300 pixel
            // width fits 51 characters per line.
            float lineHeight = fontSize * 1.6f + 2; // line height in pixels
            float charWidth = fontSize * 0.58f;     // approximate average char width
            // At least one character per line, so a tiny or zero width cannot divide by zero
            // below.
            int charsPerLine = Math.Max(1, (int)(controlWidth / charWidth));

            // Count lines needed (strip markdown markers for estimate)
            var lines = StripMarkersForEstimate(text).Split('\n');
            int totalLines = 0;
            foreach (var line in lines)
            {
                // Blank lines still count as one line. With 51 characters per line a 120 character
                // line needs 3 lines.
                int wrappedLines = Math.Max(1, (int)Math.Ceiling((double)line.Length / charsPerLine));
                totalLines += wrappedLines;
            }

            // Three lines at 10 pt: 3 × 18 × 1.1 + 4 = 63 pixels.
            return (int)(totalLines * lineHeight * 1.1f + 4); // 10% padding
        }

        private static string StripMarkersForEstimate(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Double markers are removed before single asterisks so the count reflects the visible
            // text.
            return text
                .Replace("**", "")
                .Replace("__", "")
                .Replace("`", "")
                .Replace("*", "");
        }
    }
}
