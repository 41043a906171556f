/*
 * Builds Eto control trees for chat messages and the welcome cards. RenderMessage chooses a
 * renderer by the loading flag first, then by role. Most renderers wrap their content in an outer
 * padded Panel and an inner coloured bubble Panel, with colours taken from the theme manager when
 * the controls are built. Assistant text and welcome-card bodies go through ParseBlocks, which
 * splits the content line by line into code, header, list and paragraph blocks, and
 * RenderMarkdownContent stacks one control per block. Lists and paragraphs use RTF on Windows and
 * fall back to a plain TextArea otherwise, and every text height is an estimate rather than a
 * measured value.
 */
using System;
using System.Collections.Generic;

namespace GH_Plugin.InlineChat.ChatWindow
{
    using Eto.Drawing;
    using Eto.Forms;

    /// <summary>
    /// Renders a ChatMessage into an Eto.Forms Control for display in the chat window.
    /// Handles code blocks, bold text, and different message roles.
    /// </summary>
    public static class MessageRenderer
    {
        /// <summary>
        /// Read once per process, and decides both the monospace font and, through the converter,
        /// whether RTF is used.
        /// </summary>
        private static readonly bool IsWindows = GH_Plugin.InlineChat.Utils.PlatformHelper.IsWindows;
        /// <summary>
        /// Re-read on every access, so controls built after a theme change use the new colours,
        /// while controls that already exist keep their old ones.
        /// </summary>
        private static ChatThemeColors Theme => ChatThemeManager.Instance.Colors;

        /// <summary>
        /// Picks a monospace family by platform for code blocks.
        /// </summary>
        private static string MonospaceFamily => IsWindows ? "Consolas" : "Menlo";

        /// <summary>
        /// Renders a message into a control based on its role.
        /// </summary>
        public static Control RenderMessage(ChatMessage message, int availableWidth)
        {
            // The loading check comes before the role check, so a loading message of any role
            // shows the spinner instead of its content.
            if (message.IsLoading)
            {
                return RenderLoadingMessage();
            }

            switch (message.Role)
            {
                case MessageRole.User:
                    return RenderUserMessage(message, availableWidth);
                case MessageRole.Assistant:
                    return RenderAssistantMessage(message, availableWidth);
                case MessageRole.System:
                    return RenderSystemMessage(message, availableWidth);
                case MessageRole.Error:
                    return RenderErrorMessage(message, availableWidth);
                default:
                    // Roles not listed above render like assistant messages.
                    return RenderAssistantMessage(message, availableWidth);
            }
        }

        /// <summary>
        /// Number of pixels to reserve for text inside a bubble's padding + scrollbar.
        /// </summary>
        private static int TextWidth(int availableWidth)
        {
            // Reserves 48 px for bubble padding and the scrollbar, with a floor of 100; for
            // example, 400 gives 352, and any width up to 148 gives 100.
            return Math.Max(availableWidth - 48, 100);
        }

        private static Control RenderLoadingMessage()
        {
            var container = new Panel
            {
                Padding = new Padding(12, 6, 12, 6),
            };

            var bubble = new Panel
            {
                BackgroundColor = Theme.AssistantBubble,
                Padding = new Padding(12, 10),
            };

            var indicator = new LoadingIndicator();
            // The indicator's timer keeps running until StopAnimation is called, which its own
            // Dispose does, so the spinner animates for as long as the returned control is alive
            // and undisposed.
            indicator.StartAnimation();
            bubble.Content = indicator;

            container.Content = bubble;
            return container;
        }

        private static Control RenderUserMessage(ChatMessage message, int availableWidth)
        {
            var container = new Panel
            {
                Padding = new Padding(12, 4, 12, 4),
            };

            var bubble = new Panel
            {
                BackgroundColor = Theme.UserBubble,
                Padding = new Padding(12, 8),
            };

            // Every user-bubble control below is sized from this width, not from the container.
            int innerWidth = TextWidth(availableWidth);

            // Vertical stack: optional mode label above the message text
            var stackLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 2,
            };

            // Mode indicator (add full mode name at top)
            if (message.Mode.HasValue)
            {
                // Shows the enum value's name in upper case above the text.
                var modeLabel = new Label
                {
                    Text = message.Mode.Value.ToString().ToUpper(),
                    Font = new Font(SystemFont.Bold, 8),
                    TextColor = Theme.ModeIndicatorText,
                    TextAlignment = TextAlignment.Left,
                };
                stackLayout.Items.Add(modeLabel);
            }

            // User messages are plain text only, no markdown parsing needed
            string plainText = message.Content ?? "";
            // Uses the markdown height estimate on plain text; the estimator removes asterisks and
            // backticks before counting, so text that contains them gets a slightly smaller
            // estimate.
            int estimatedHeight = MarkdownToRtfConverter.EstimateHeight(plainText, innerWidth);

            // A read-only TextArea is used, with an explicit width and the estimated height,
            // because the bubble does not size itself to the wrapped text.
            var textArea = new TextArea
            {
                Text = plainText,
                ReadOnly = true,
                Wrap = true,
                TextColor = Theme.PrimaryText,
                BackgroundColor = Theme.UserBubble,
                Font = new Font(SystemFont.Default, 10),
                Width = innerWidth,
                Height = estimatedHeight,
                Border = BorderType.None,
            };

            stackLayout.Items.Add(textArea);
            bubble.Content = stackLayout;
            container.Content = bubble;
            return container;
        }

        private static Control RenderAssistantMessage(ChatMessage message, int availableWidth)
        {
            var container = new Panel
            {
                Padding = new Padding(12, 4, 12, 4),
            };

            var bubble = new Panel
            {
                BackgroundColor = Theme.AssistantBubble,
                Padding = new Padding(12, 8),
            };

            // Parse content for code blocks and bold, then render
            string content = message.Content ?? "";
            int innerWidth = TextWidth(availableWidth);
            // The bubble's content is a vertical stack of block controls built from the parsed
            // markdown.
            bubble.Content = RenderMarkdownContent(content, innerWidth);

            container.Content = bubble;
            return container;
        }

        private static Control RenderSystemMessage(ChatMessage message, int availableWidth)
        {
            var container = new Panel
            {
                Padding = new Padding(24, 4, 24, 4),
            };

            // Account for outer padding (24+24) and inner padding (12+12) plus scrollbar
            int innerWidth = Math.Max(availableWidth - 72, 100);

            // System messages are a small centred label in word-wrap mode, with no markdown
            // handling.
            var label = new Label
            {
                Text = message.Content ?? "",
                Wrap = WrapMode.Word,
                TextColor = Theme.ModeIndicatorText,
                Font = new Font(SystemFont.Default, 9),
                TextAlignment = TextAlignment.Center,
                Width = innerWidth,
            };

            var bubble = new Panel
            {
                BackgroundColor = Theme.SystemBubble,
                Padding = new Padding(12, 6),
                Content = label,
            };

            container.Content = bubble;
            return container;
        }

        private static Control RenderErrorMessage(ChatMessage message, int availableWidth)
        {
            var container = new Panel
            {
                Padding = new Padding(12, 4, 12, 4),
            };

            var bubble = new Panel
            {
                BackgroundColor = Theme.ErrorBubble,
                Padding = new Padding(12, 8),
            };

            int innerWidth = TextWidth(availableWidth);

            // Error text is shown as a plain label, so any markdown markers appear literally.
            var label = new Label
            {
                Text = message.Content ?? "",
                Wrap = WrapMode.Word,
                TextColor = Theme.ErrorText,
                Font = new Font(SystemFont.Default, 10),
                Width = innerWidth,
                TextAlignment = TextAlignment.Left,
            };

            bubble.Content = label;
            container.Content = bubble;
            return container;
        }

        /// <summary>
        /// Renders the built-in welcome cards (title plus markdown body) as one vertical stack.
        /// </summary>
        public static Control RenderAllWelcomeCards(int availableWidth)
        {
            var cards = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Padding(12, 4, 12, 4),
                Spacing = 8,
            };

            int innerWidth = TextWidth(availableWidth);

            // Each welcome card becomes its own bubble panel that holds a bold title followed by
            // the card body.
            foreach (var card in ChatWindowForm.DefaultWelcomeCards)
            {
                var content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Spacing = 4,
                };
                content.Items.Add(new Label
                {
                    Text = card.Title ?? "",
                    Font = new Font(SystemFont.Bold, 10),
                    TextColor = Theme.PrimaryText,
                    Width = innerWidth,
                });
                // Card bodies go through the same block parser and renderers as assistant
                // messages.
                content.Items.Add(RenderMarkdownContent(card.Body ?? "", innerWidth));

                cards.Items.Add(new Panel
                {
                    BackgroundColor = Theme.AssistantBubble,
                    Padding = new Padding(12, 8),
                    Content = content,
                });
            }

            return cards;
        }

        /// <summary>
        /// Renders markdown content with code blocks, headers, and lists.
        /// </summary>
        private static Control RenderMarkdownContent(string content, int textWidth)
        {
            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 2,
            };

            // Blocks are rendered in source order, one control per block.
            var blocks = ParseBlocks(content);
            foreach (var block in blocks)
            {
                Control control;
                switch (block.Type)
                {
                    case BlockType.CodeBlock:
                        control = RenderCodeBlock(block.Content, block.Language, textWidth);
                        break;
                    case BlockType.Header:
                        control = RenderHeader(block.Content, textWidth);
                        break;
                    case BlockType.List:
                        control = RenderList(block.Content, textWidth);
                        break;
                    default:
                        control = RenderParagraph(block.Content, textWidth);
                        break;
                }
                layout.Items.Add(new StackLayoutItem(control, HorizontalAlignment.Stretch));
            }

            return layout;
        }

        private static Control RenderCodeBlock(string code, string language, int textWidth)
        {
            var container = new Panel
            {
                Padding = new Padding(0, 2),
            };

            // Calculate height based on code lines
            int lineCount = code.Split('\n').Length;
            // Allows 16 px per line plus 16, clamped to 40–300 px; 1 line gives 32, raised to 40,
            // 10 lines give 176, and 20 lines give 336, capped at 300.
            int estimatedHeight = Math.Min(Math.Max(lineCount * 16 + 16, 40), 300);

            // No width is set here, and the stretch alignment of the enclosing stack items decides
            // how wide the code box is.
            var textArea = new TextArea
            {
                Text = code,
                ReadOnly = true,
                Font = new Font(MonospaceFamily, 9, FontStyle.None),
                BackgroundColor = Theme.CodeBlockBackground,
                TextColor = Theme.CodeBlockForeground,
                Wrap = true,
                Height = estimatedHeight,
                Border = BorderType.None,
            };

            var innerLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 0,
            };

            // Add language tag if present
            if (!string.IsNullOrEmpty(language))
            {
                // The language tag is the text after the opening fence, such as "csharp", and it
                // sits in its own tinted strip above the code.
                var langLabel = new Label
                {
                    Text = language,
                    Font = new Font(SystemFont.Default, 8),
                    TextColor = Theme.CodeLanguageText,
                    BackgroundColor = Theme.CodeLanguageBackground,
                    TextAlignment = TextAlignment.Left,
                };
                var langContainer = new Panel
                {
                    BackgroundColor = Theme.CodeLanguageBackground,
                    Padding = new Padding(8, 2),
                    Content = langLabel,
                };
                innerLayout.Items.Add(langContainer);
            }

            innerLayout.Items.Add(new StackLayoutItem(textArea, HorizontalAlignment.Stretch));
            container.Content = innerLayout;
            return container;
        }

        private static Control RenderHeader(string text, int textWidth)
        {
            // Strip # characters and whitespace
            string headerText = text.TrimStart('#').Trim();

            // Also strip === markdown-style headers
            if (headerText.StartsWith("==="))
            {
                // For example, "=== Title ===" is trimmed of its equals signs to give "Title".
                headerText = headerText.Trim('=').Trim();
            }

            var label = new Label
            {
                Text = headerText,
                Font = new Font(SystemFont.Bold, 11),
                TextColor = Theme.PrimaryText,
                Wrap = WrapMode.Word,
                Width = textWidth,
                TextAlignment = TextAlignment.Left,
            };
            return label;
        }

        private static Control RenderList(string content, int textWidth)
        {
            // Convert markdown list markers to bullet points
            var lines = content.Split('\n');
            var processedLines = new List<string>();
            foreach (var line in lines)
            {
                string trimmed = line.TrimStart();
                // For example, "- item" becomes "  • item".
                if (trimmed.StartsWith("- ") || trimmed.StartsWith("* "))
                {
                    // Replace with bullet point
                    processedLines.Add("  • " + trimmed.Substring(2));
                }
                else if (trimmed.Length > 2 && char.IsDigit(trimmed[0]) && trimmed.Contains(". "))
                {
                    // Numbered list
                    int dotIndex = trimmed.IndexOf(". ");
                    // For example, "1. first" gives a dotIndex of 1 and becomes "  1. first"; the
                    // marker is kept and only the leading indentation is normalised to two spaces.
                    processedLines.Add("  " + trimmed.Substring(0, dotIndex + 2) + trimmed.Substring(dotIndex + 2));
                }
                else
                {
                    // Lines that match neither pattern keep their original text, including any
                    // indentation.
                    processedLines.Add(line);
                }
            }

            string processed = string.Join("\n", processedLines);
            // List items go through the same rich-text path as paragraphs, so inline bold, italic
            // and code inside an item are formatted on the RTF path.
            return RenderRichOrFallback(processed, textWidth);
        }

        private static Control RenderParagraph(string text, int textWidth)
        {
            return RenderRichOrFallback(text, textWidth);
        }

        /// <summary>
        /// Renders text using RichTextArea with RTF (Windows) or plain TextArea fallback (Mac).
        /// </summary>
        private static Control RenderRichOrFallback(string text, int textWidth)
        {
            // The height is computed before the path is chosen, so the rich and plain controls get
            // the same estimate.
            int estimatedHeight = MarkdownToRtfConverter.EstimateHeight(text, textWidth);

            if (MarkdownToRtfConverter.IsRtfSupported)
            {
                try
                {
                    // The converter's default 10 pt size matches the 10 pt font of the plain
                    // fallback.
                    string rtf = MarkdownToRtfConverter.Convert(text, Theme);
                    var richArea = new RichTextArea
                    {
                        ReadOnly = true,
                        Width = textWidth,
                        Height = estimatedHeight,
                        Border = BorderType.None,
                        BackgroundColor = Theme.AssistantBubble,
                    };
                    // The RTF is assigned inside the try block, so an exception from conversion or
                    // from setting Rtf leads to the plain-text fallback.
                    richArea.Rtf = rtf;
                    return richArea;
                }
                catch
                {
                    // Fall through to plain text
                }
            }

            // Fallback: plain text with markdown markers stripped (Mac/Linux)
            string plain = StripInlineFormatting(text);
            // Reached on platforms without RTF or after an RTF failure.
            return new TextArea
            {
                Text = plain,
                ReadOnly = true,
                Wrap = true,
                TextColor = Theme.PrimaryText,
                BackgroundColor = Theme.AssistantBubble,
                Font = new Font(SystemFont.Default, 10),
                Width = textWidth,
                Height = estimatedHeight,
                Border = BorderType.None,
            };
        }

        /// <summary>
        /// Strips markdown inline formatting markers for plain text fallback.
        /// </summary>
        private static string StripInlineFormatting(string text)
        {
            // Null or empty text is returned as it is.
            if (string.IsNullOrEmpty(text))
                return text;

            // Remove bold markers since we can't render them in plain TextArea
            text = text.Replace("**", "");
            // Only doubled markers are removed here; single asterisks and backticks stay visible
            // in the fallback text.
            text = text.Replace("__", "");

            return text;
        }

        /// <summary>
        /// Parses markdown content into typed blocks.
        /// </summary>
        private static List<Block> ParseBlocks(string content)
        {
            // Empty content gives no blocks, so the caller renders an empty stack.
            var blocks = new List<Block>();
            if (string.IsNullOrEmpty(content))
                return blocks;

            // Splits on '\n' only, so with CRLF input each line keeps a trailing '\r'; a line
            // holding only "\r" still counts as blank for IsNullOrWhiteSpace.
            var lines = content.Split('\n');
            int i = 0;
            while (i < lines.Length)
            {
                string line = lines[i];
                string trimmedLine = line.TrimStart();

                // Check for code block start
                if (trimmedLine.StartsWith("```"))
                {
                    // For example, "```csharp" gives the language "csharp", and a bare fence gives
                    // an empty language, so no tag is shown.
                    string language = "";
                    if (trimmedLine.Length > 3)
                    {
                        language = trimmedLine.Substring(3).Trim();
                    }

                    var codeLines = new List<string>();
                    i++; // Skip the opening fence

                    // Code lines are kept verbatim, indentation included; if there is no closing
                    // fence, the rest of the message becomes code.
                    while (i < lines.Length && !lines[i].TrimStart().StartsWith("```"))
                    {
                        codeLines.Add(lines[i]);
                        i++;
                    }

                    // The index moves past the closing fence only when one was found, so an
                    // unclosed block does not skip past the end.
                    if (i < lines.Length) i++; // Skip the closing fence

                    blocks.Add(new Block
                    {
                        Type = BlockType.CodeBlock,
                        Content = string.Join("\n", codeLines),
                        Language = language,
                    });
                    continue;
                }

                // Check for header lines (## Header, # Header, or === Header ===)
                if (trimmedLine.StartsWith("#") ||
                    (trimmedLine.StartsWith("===") && trimmedLine.EndsWith("===")))
                {
                    // Any line starting with '#' counts as a header, even without a following
                    // space, as does a line that starts and ends with "===", including "===" on
                    // its own.
                    blocks.Add(new Block
                    {
                        Type = BlockType.Header,
                        Content = trimmedLine,
                    });
                    i++;
                    continue;
                }

                // Check for list lines
                if (trimmedLine.StartsWith("- ") || trimmedLine.StartsWith("* ") ||
                    (trimmedLine.Length > 2 && char.IsDigit(trimmedLine[0]) && trimmedLine.Contains(". ")))
                {
                    // Consecutive matching lines are grouped into one list block, and the first
                    // non-matching line ends it. The numbered test only needs a leading digit and
                    // ". " somewhere in the line, so "3 apples. Done" also counts.
                    var listLines = new List<string> { line };
                    i++;
                    while (i < lines.Length)
                    {
                        string nextTrimmed = lines[i].TrimStart();
                        if (nextTrimmed.StartsWith("- ") || nextTrimmed.StartsWith("* ") ||
                            (nextTrimmed.Length > 2 && char.IsDigit(nextTrimmed[0]) && nextTrimmed.Contains(". ")))
                        {
                            listLines.Add(lines[i]);
                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    blocks.Add(new Block
                    {
                        Type = BlockType.List,
                        Content = string.Join("\n", listLines),
                    });
                    continue;
                }

                // Skip empty lines at block level
                if (string.IsNullOrWhiteSpace(line))
                {
                    // Blank lines only separate blocks and produce no control.
                    i++;
                    continue;
                }

                // Regular paragraph - collect until an empty line or the start of another block
                var paragraphLines = new List<string> { line };
                i++;
                while (i < lines.Length)
                {
                    string nextLine = lines[i];
                    string nextTrimmed = nextLine.TrimStart();
                    // Numbered-list lines are not among these stop conditions, so a line like "1.
                    // item" directly after paragraph text joins the paragraph.
                    if (string.IsNullOrWhiteSpace(nextLine) ||
                        nextTrimmed.StartsWith("```") ||
                        nextTrimmed.StartsWith("#") ||
                        (nextTrimmed.StartsWith("===") && nextTrimmed.EndsWith("===")) ||
                        nextTrimmed.StartsWith("- ") ||
                        nextTrimmed.StartsWith("* "))
                    {
                        break;
                    }
                    paragraphLines.Add(lines[i]);
                    i++;
                }
                blocks.Add(new Block
                {
                    Type = BlockType.Paragraph,
                    Content = string.Join("\n", paragraphLines),
                });
            }

            return blocks;
        }

        private enum BlockType
        {
            Paragraph,
            CodeBlock,
            Header,
            List,
        }

        /// <summary>
        /// Language is set only for code blocks and stays null for the other block types;
        /// RenderCodeBlock treats null and empty the same way.
        /// </summary>
        private class Block
        {
            public BlockType Type;
            public string Content;
            public string Language;
        }
    }
}
