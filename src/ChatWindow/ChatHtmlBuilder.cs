/*
 * Builds the chat panel's HTML page and writes the CSS, the bridge script, the app script and the
 * bundled fonts into a directory. The markup from BuildChatHtml points to those three files by
 * relative name, so WriteWebAssets has to have written them into the same directory the page is
 * loaded from. ExtractFonts copies embedded font resources only when they are absent.
 * BuildThemeUpdateJson turns a theme into a JSON object keyed by CSS custom property names.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Generates the HTML string for the WebBrowser control, CSS for theming,
    /// and JavaScript for the runtime chat interface.
    /// </summary>
    internal static partial class ChatHtmlBuilder
    {
        // ─── External resource file names ───

        private const string CssFileName = "chat.css";
        /// <summary>
        /// These names are used both in the page's link and script tags and as the names of the
        /// files WriteWebAssets writes, which keeps the two in step.
        /// </summary>
        private const string BridgeJsFileName = "ant-bridge.js";
        private const string AppJsFileName = "chat.js";

        // On macOS use system font names so WKWebView finds them installed.
        private static string MonoFont => IsWindows ? "'Consolas'" : "'Menlo'";

        /// <summary>
        /// Builds the HTML document that the WebBrowser control loads.
        /// </summary>
        public static string BuildChatHtml(bool isDark, string? logoUri = null, bool devMode = false)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html>");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"utf-8\">");
            // Asks an Internet Explorer based WebBrowser control to use its newest document mode
            // instead of a legacy compatibility mode.
            sb.AppendLine("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">");
            // The relative href resolves against the page's own location, so chat.css must sit
            // beside the loaded page.
            sb.AppendLine($"<link rel=\"stylesheet\" href=\"{CssFileName}\">");
            sb.AppendLine("</head>");

            // The body always gets "has-header", and "dark" is added only when isDark is true. The
            // leading space lets the interpolation below produce "<body class=...>".
            var bodyClass = isDark ? " class=\"has-header dark\"" : " class=\"has-header\"";
            sb.AppendLine($"<body{bodyClass}>");

            sb.AppendLine(BuildHeaderHtml(logoUri));

            // The welcome cards, messages, loading indicator and clarification form sit inside the
            // scroll area in this order. The composer is appended after the scroll area and
            // outside it.
            sb.AppendLine("<div id=\"scroll-area\">");
            sb.AppendLine("<div id=\"welcome-cards\"></div>");
            sb.AppendLine("<div id=\"messages-container\"></div>");
            sb.AppendLine(BuildLoadingHtml());
            sb.AppendLine("<div id=\"clarification-form\"></div>");
            sb.AppendLine("</div>");

            sb.AppendLine(BuildComposerHtml(devMode));

            // Scripts without async or defer run in document order, so chat.js can rely on
            // anything ant-bridge.js defines at load. Because both scripts come at the end of the
            // body, the elements above already exist when they run.
            sb.AppendLine($"<script src=\"{BridgeJsFileName}\"></script>");
            sb.AppendLine($"<script src=\"{AppJsFileName}\"></script>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            return sb.ToString();
        }

        /// <summary>
        /// Each call overwrites the CSS and both scripts, so the CSS always reflects the theme
        /// passed in. Fonts are written only if missing. Errors from the three text writes, such as
        /// a nonexistent dir, propagate to the caller, while font errors are only logged.
        /// </summary>
        public static void WriteWebAssets(
            string dir,
            ChatThemeColors theme)
        {
            File.WriteAllText(Path.Combine(dir, CssFileName), BuildCss(theme), Encoding.UTF8);
            File.WriteAllText(Path.Combine(dir, BridgeJsFileName), BuildAntBridgeJs(), Encoding.UTF8);
            File.WriteAllText(Path.Combine(dir, AppJsFileName), BuildJavaScript(), Encoding.UTF8);

            ExtractFonts(dir);
        }

        /// <summary>
        /// Extracts the bundled TTF fonts from plugin resources into the target directory.
        /// </summary>
        private static void ExtractFonts(string dir)
        {
            // Resource names are read once and searched for each font in the loop.
            var asm = typeof(ChatHtmlBuilder).Assembly;
            var resourceNames = asm.GetManifestResourceNames();

            foreach (var fileName in FontFileNames)
            {
                try
                {
                    var dest = Path.Combine(dir, fileName);
                    // An existing file is never replaced, so a font written on an earlier run
                    // stays as it is.
                    if (File.Exists(dest)) continue;

                    // The match is on a case-insensitive suffix because manifest resource names
                    // carry a namespace and folder prefix before the file name. If several
                    // resources end with the same text, Array.Find returns the first one in array
                    // order.
                    var resourceName = Array.Find(resourceNames,
                        n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
                    // A font with no matching resource is skipped without a warning.
                    if (resourceName == null) continue;

                    using var stream = asm.GetManifestResourceStream(resourceName);
                    if (stream == null) continue;
                    using var file = File.Create(dest);
                    stream.CopyTo(file);
                }
                catch (Exception ex)
                {
                    // The try sits inside the loop, so a failure on one font is logged and the
                    // remaining fonts are still attempted.
                    DevelopmentLogger.LogWarning("ChatHtmlBuilder", $"Font extraction failed for {fileName}: {ex.Message}");
                }
            }
        }

        // ─── Theme Updates ───

        public static string BuildThemeUpdateJson(ChatThemeColors theme)
        {
            // The JSON is assembled by hand. The boolean argument is true only for the first entry
            // and false for every later one.
            var sb = new StringBuilder();
            sb.Append("{");
            AppendJsonProp(sb, "--panel-bg", ColorToHex(theme.PanelBackground), true);
            AppendJsonProp(sb, "--primary-text", ColorToHex(theme.PrimaryText), false);
            AppendJsonProp(sb, "--secondary-text", ColorToHex(theme.SecondaryText), false);
            AppendJsonProp(sb, "--user-bubble", ColorToHex(theme.UserBubble), false);
            AppendJsonProp(sb, "--assistant-bubble", ColorToHex(theme.AssistantBubble), false);
            AppendJsonProp(sb, "--system-bubble", ColorToHex(theme.SystemBubble), false);
            AppendJsonProp(sb, "--error-bubble", ColorToHex(theme.ErrorBubble), false);
            AppendJsonProp(sb, "--error-text", ColorToHex(theme.ErrorText), false);
            AppendJsonProp(sb, "--warning-bubble", ColorToHex(theme.WarningBubble), false);
            AppendJsonProp(sb, "--warning-text", ColorToHex(theme.WarningText), false);
            AppendJsonProp(sb, "--code-bg", ColorToHex(theme.CodeBlockBackground), false);
            AppendJsonProp(sb, "--code-fg", ColorToHex(theme.CodeBlockForeground), false);
            AppendJsonProp(sb, "--code-lang-bg", ColorToHex(theme.CodeLanguageBackground), false);
            AppendJsonProp(sb, "--code-lang-text", ColorToHex(theme.CodeLanguageText), false);
            AppendJsonProp(sb, "--inline-code-fg", ColorToHex(theme.InlineCodeForeground), false);
            AppendJsonProp(sb, "--accent-primary", ColorToHex(theme.AccentPrimary), false);
            AppendJsonProp(sb, "--accent-primary-hover", ColorToHex(theme.AccentPrimaryHover), false);
            AppendJsonProp(sb, "--accent-text", ColorToHex(theme.AccentText), false);
            AppendJsonProp(sb, "--mode-indicator-text", ColorToHex(theme.ModeIndicatorText), false);
            AppendJsonProp(sb, "--loading-dot-color", ColorToHex(theme.LoadingDotColor), false);
            AppendJsonProp(sb, "--input-bg", ColorToHex(theme.InputBackground), false);
            AppendJsonProp(sb, "--input-text", ColorToHex(theme.InputText), false);
            AppendJsonProp(sb, "--disabled-bg", ColorToHex(theme.DisabledBackground), false);
            AppendJsonProp(sb, "--disabled-text", ColorToHex(theme.DisabledText), false);
            AppendJsonProp(sb, "--secondary-btn-bg", ColorToHex(theme.SecondaryButtonBackground), false);
            AppendJsonProp(sb, "--secondary-btn-hover", ColorToHex(theme.SecondaryButtonHoverBackground), false);
            AppendJsonProp(sb, "--secondary-btn-text", ColorToHex(theme.SecondaryButtonText), false);
            AppendJsonProp(sb, "--success-text", ColorToHex(theme.SuccessText), false);
            // This value is derived by ComputeInlineCodeBg from the theme rather than read from a
            // single theme colour.
            AppendJsonProp(sb, "--inline-code-bg", ComputeInlineCodeBg(theme), false);
            AppendJsonProp(sb, "--revert-label-color", ColorToHex(theme.RevertLabelColor), false);
            AppendJsonProp(sb, "--revert-label-hover-color", ColorToHex(theme.RevertLabelHoverColor), false);
            // The invariant culture keeps a dot as the decimal separator. For example, 0.5 would
            // become "0,5" under a culture that uses commas, which is not a valid CSS number.
            AppendJsonProp(sb, "--revert-separator-opacity", theme.RevertSeparatorOpacity.ToString(CultureInfo.InvariantCulture), false);
            AppendJsonProp(sb, "--header-bg", ColorToHex(theme.HeaderBackground), false);
            AppendJsonProp(sb, "--separator", ColorToHex(theme.SeparatorColor), false);
            AppendJsonProp(sb, "--icon-idle", ColorToHex(theme.IconIdle), false);
            AppendJsonProp(sb, "--icon-hover", ColorToHex(theme.IconHover), false);
            AppendJsonProp(sb, "--icon-hover-bg", ColorToHex(theme.IconHoverBackground), false);
            AppendJsonProp(sb, "--badge-green", ColorToHex(theme.BadgeGreen), false);
            AppendJsonProp(sb, "--badge-orange", ColorToHex(theme.BadgeOrange), false);
            AppendJsonProp(sb, "--badge-red", ColorToHex(theme.BadgeRed), false);
            AppendJsonProp(sb, "--badge-text", ColorToHex(theme.BadgeText), false);
            // The keys do not always mirror the property names: --input-border comes from
            // BorderColor and --input-border-focused from BorderFocused.
            AppendJsonProp(sb, "--input-border", ColorToHex(theme.BorderColor), false);
            AppendJsonProp(sb, "--input-border-focused", ColorToHex(theme.BorderFocused), false);
            AppendJsonProp(sb, "--placeholder-text", ColorToHex(theme.PlaceholderText), false);
            AppendJsonProp(sb, "--mode-inactive-bg", ColorToHex(theme.ModeInactiveBackground), false);
            AppendJsonProp(sb, "--mode-inactive-text", ColorToHex(theme.ModeInactiveText), false);
            AppendJsonProp(sb, "--send-disabled-bg", ColorToHex(theme.SendDisabledBackground), false);
            sb.Append("}");
            return sb.ToString();
        }
    }
}
