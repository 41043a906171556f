/*
 * Produces the complete stylesheet for the chat web view as one C# string, built fresh from a
 * ChatThemeColors instance on each call. The :root block turns each theme colour into a CSS custom
 * property through ColorToHex. The inline-code background comes from ComputeInlineCodeBg, and the
 * monospace stack appends MonoFont. Every later rule reads colours only through var(--…), so a
 * different palette needs only a rebuilt :root block, not changes to any selector. Sections for
 * the header, composer, overlays, auth views and build cards match only the elements the page
 * actually emits.
 */
using System.Globalization;

namespace GH_Plugin.InlineChat.ChatWindow;

/// <summary>
/// Builds the stylesheet for the chat web view from the live <see cref="ChatThemeColors"/>.
/// Every colour is emitted as a CSS custom property so the rule blocks below only refer
/// to theme variables.
/// </summary>
internal static partial class ChatHtmlBuilder
{
    /// <summary>
    /// Reads every colour property on theme once, in the order the :root declarations appear, so a
    /// null theme throws NullReferenceException on the first access, to PanelBackground. The one
    /// numeric value, RevertSeparatorOpacity, is formatted with the invariant culture so CSS always
    /// receives a period as the decimal mark. For example, 0.5 becomes "0.5" even where the current
    /// culture would write "0,5", which a browser would reject as an invalid opacity. To add a
    /// themed colour, add a property line here and then reference its var() name in the rules.
    /// </summary>
    private static string BuildCss(ChatThemeColors theme)
    {
        // This is an interpolated verbatim string, so every literal CSS brace is written as {{ or
        // }} and every literal double quote as "". A single brace opens an interpolation hole and
        // breaks the build, as in the radio-input selector and the select-arrow data URI, where
        // %23 is the URL-encoded '#'. Later rules override earlier ones at equal specificity. For
        // example, the shared notice block sets --system-bubble on .msg-error, and the following
        // .msg-error rule replaces it with --error-bubble. In .mini-ring, --p: 90 gives calc(90 *
        // 1%) = 90%, so the conic gradient paints nine tenths of the ring red.
        return $@"
:root {{
    --panel-bg: {ColorToHex(theme.PanelBackground)};
    --primary-text: {ColorToHex(theme.PrimaryText)};
    --secondary-text: {ColorToHex(theme.SecondaryText)};
    --user-bubble: {ColorToHex(theme.UserBubble)};
    --assistant-bubble: {ColorToHex(theme.AssistantBubble)};
    --system-bubble: {ColorToHex(theme.SystemBubble)};
    --error-bubble: {ColorToHex(theme.ErrorBubble)};
    --error-text: {ColorToHex(theme.ErrorText)};
    --warning-bubble: {ColorToHex(theme.WarningBubble)};
    --warning-text: {ColorToHex(theme.WarningText)};
    --code-bg: {ColorToHex(theme.CodeBlockBackground)};
    --code-fg: {ColorToHex(theme.CodeBlockForeground)};
    --code-lang-bg: {ColorToHex(theme.CodeLanguageBackground)};
    --code-lang-text: {ColorToHex(theme.CodeLanguageText)};
    --inline-code-fg: {ColorToHex(theme.InlineCodeForeground)};
    --accent-primary: {ColorToHex(theme.AccentPrimary)};
    --accent-primary-hover: {ColorToHex(theme.AccentPrimaryHover)};
    --accent-text: {ColorToHex(theme.AccentText)};
    --mode-indicator-text: {ColorToHex(theme.ModeIndicatorText)};
    --loading-dot-color: {ColorToHex(theme.LoadingDotColor)};
    --input-bg: {ColorToHex(theme.InputBackground)};
    --input-text: {ColorToHex(theme.InputText)};
    --disabled-bg: {ColorToHex(theme.DisabledBackground)};
    --disabled-text: {ColorToHex(theme.DisabledText)};
    --secondary-btn-bg: {ColorToHex(theme.SecondaryButtonBackground)};
    --secondary-btn-hover: {ColorToHex(theme.SecondaryButtonHoverBackground)};
    --secondary-btn-text: {ColorToHex(theme.SecondaryButtonText)};
    --success-text: {ColorToHex(theme.SuccessText)};
    --inline-code-bg: {ComputeInlineCodeBg(theme)};
    --revert-label-color: {ColorToHex(theme.RevertLabelColor)};
    --revert-label-hover-color: {ColorToHex(theme.RevertLabelHoverColor)};
    --revert-separator-opacity: {theme.RevertSeparatorOpacity.ToString(CultureInfo.InvariantCulture)};
    --header-bg: {ColorToHex(theme.HeaderBackground)};
    --separator: {ColorToHex(theme.SeparatorColor)};
    --icon-idle: {ColorToHex(theme.IconIdle)};
    --icon-hover: {ColorToHex(theme.IconHover)};
    --icon-hover-bg: {ColorToHex(theme.IconHoverBackground)};
    --badge-green: {ColorToHex(theme.BadgeGreen)};
    --badge-orange: {ColorToHex(theme.BadgeOrange)};
    --badge-red: {ColorToHex(theme.BadgeRed)};
    --badge-text: {ColorToHex(theme.BadgeText)};
    --input-border: {ColorToHex(theme.BorderColor)};
    --input-border-focused: {ColorToHex(theme.BorderFocused)};
    --placeholder-text: {ColorToHex(theme.PlaceholderText)};
    --mode-inactive-bg: {ColorToHex(theme.ModeInactiveBackground)};
    --mode-inactive-text: {ColorToHex(theme.ModeInactiveText)};
    --send-disabled-bg: {ColorToHex(theme.SendDisabledBackground)};
    --font-mono: 'IBM Plex Mono', {MonoFont}, monospace;
}}

/* ─── Bundled fonts (extracted next to chat.css by WriteWebAssets; loaded by relative url). ───
   IBM Plex Sans → message prose; IBM Plex Mono → code. Each declaration keeps the system stack
   as a fallback so a failed/absent woff2 silently reverts to Segoe UI / SF. */
@font-face {{
    font-family: 'IBM Plex Sans'; font-style: normal; font-weight: 400;
    src: url('IBMPlexSans-Regular.woff2') format('woff2');
}}
@font-face {{
    font-family: 'IBM Plex Sans'; font-style: italic; font-weight: 400;
    src: url('IBMPlexSans-Italic.woff2') format('woff2');
}}
@font-face {{
    font-family: 'IBM Plex Sans'; font-style: normal; font-weight: 700;
    src: url('IBMPlexSans-Bold.woff2') format('woff2');
}}
@font-face {{
    font-family: 'IBM Plex Mono'; font-style: normal; font-weight: 400;
    src: url('IBMPlexMono-Regular.woff2') format('woff2');
}}

* {{ margin: 0; padding: 0; box-sizing: border-box; }}

html, body {{
    width: 100%; height: 100%;
    background: var(--panel-bg);
    font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif;
    font-size: 10pt;
    color: var(--primary-text);
    overflow-x: hidden;
    overflow-y: auto;
}}

/* Scrollbar styling (WebKit) */
::-webkit-scrollbar {{ width: 6px; }}
::-webkit-scrollbar-track {{ background: transparent; }}
::-webkit-scrollbar-thumb {{ background: var(--loading-dot-color); border-radius: 3px; }}
::-webkit-scrollbar-thumb:hover {{ background: var(--secondary-text); }}

/* ─── In-DOM header (only present + active when body.has-header) ─── */
/* When the header is present the body becomes a non-scrolling flex column and the
   message content scrolls inside #scroll-area; without .has-header the body scrolls
   exactly as before (Hybrid mode is byte-for-byte unchanged). */
body.has-header {{ display: flex; flex-direction: column; overflow: hidden; }}
body.has-header #scroll-area {{
    flex: 1 1 auto;
    min-height: 0;
    overflow-y: auto;
    overflow-x: hidden;
}}

#app-header {{
    flex: 0 0 auto;
    height: 36px;
    position: relative;
    display: flex;
    align-items: center;
    background: var(--header-bg);
    border-bottom: 1px solid var(--separator);
    user-select: none;
    -webkit-user-select: none;
}}
.hdr-group {{ display: flex; align-items: center; gap: 8px; }}
.hdr-left {{ padding-left: 12px; }}
.hdr-right {{ margin-left: auto; padding-right: 8px; }}
.hdr-logo {{
    position: absolute;
    left: 50%; top: 50%;
    transform: translate(-50%, -50%);
    width: 28px; height: 28px;
    pointer-events: none;
    display: flex; align-items: center; justify-content: center;
    font-weight: 600; font-size: 12px; color: var(--primary-text);
}}
.hdr-logo img {{ width: 100%; height: 100%; object-fit: contain; }}
.hdr-icon {{
    width: 24px; height: 24px;
    padding: 0; border: none; background: transparent;
    display: flex; align-items: center; justify-content: center;
    border-radius: 50%; cursor: pointer; position: relative;
    color: var(--icon-idle);
}}
.hdr-icon:hover {{ background: var(--icon-hover-bg); color: var(--icon-hover); }}
.hdr-icon svg {{ width: 15px; height: 15px; display: block; overflow: visible; }}
.hdr-icon svg .stroke {{ fill: none; stroke: currentColor; stroke-width: 1.5; stroke-linecap: round; stroke-linejoin: round; }}
.hdr-icon svg .fill {{ fill: currentColor; stroke: none; }}
/* Theme toggle: sun shown in dark mode (click → light), moon shown in light mode */
.theme-sun {{ display: none; }}
.theme-moon {{ display: block; }}
body.dark .theme-sun {{ display: block; }}
body.dark .theme-moon {{ display: none; }}
/* Logged-in dot on the account icon (white ring matches the Eto header) */
#hdr-user-dot {{ display: none; }}
#hdr-user-dot .dot {{ fill: var(--badge-green); }}
#hdr-user-dot .ring {{ fill: none; stroke: var(--header-bg); stroke-width: 1; }}
/* Backend-health status dot — colour tracks worst-of(ant backend, llm provider). */
#hdr-health-dot {{ fill: var(--badge-green); transition: fill .2s; }}
#hdr-health .ring {{ fill: none; stroke: var(--header-bg); stroke-width: 1; }}
#hdr-health.st-degraded #hdr-health-dot {{ fill: var(--badge-orange); }}
#hdr-health.st-down #hdr-health-dot {{ fill: var(--badge-red); }}
#hdr-health.st-unknown #hdr-health-dot {{ fill: var(--icon-idle); }}
.hdr-badge {{
    display: none;
    align-items: center;
    height: 20px;
    padding: 0 8px;
    border-radius: 10px;
    font-size: 8pt;
    line-height: 1;
    white-space: nowrap;
    color: var(--badge-text);
    background: var(--badge-green);
}}
/* In-DOM tooltip — one shared element positioned by JS (wireTooltips) and clamped inside the
   window so labels near an edge (or wide ones) are never trimmed by the panel boundary. Replaces
   the per-element ::after pop-ups that were centered on their trigger and clipped at the edges. */
#ant-tooltip {{
    position: fixed;
    z-index: 1000;
    display: none;
    top: 0; left: 0;
    max-width: calc(100vw - 16px);
    padding: 3px 7px;
    border-radius: 4px;
    background: var(--primary-text);
    color: var(--panel-bg);
    font-size: 8pt;
    line-height: 1.3;
    text-align: center;
    white-space: pre-line;
    pointer-events: none;
}}
#ant-tooltip.show {{ display: block; }}

/* In-DOM image preview — one shared popup positioned by JS (wireImagePreview), shown on hover over
   any file chip/badge/context-row that has a session thumbnail. Sits above the text tooltip. */
#ant-image-preview {{
    position: fixed;
    z-index: 1001;
    display: none;
    top: 0; left: 0;
    max-width: 240px;
    max-height: 240px;
    padding: 3px;
    border-radius: 6px;
    background: var(--panel-bg);
    border: 1px solid var(--input-border);
    box-shadow: 0 4px 14px rgba(0, 0, 0, 0.3);
    pointer-events: none;
}}
#ant-image-preview.show {{ display: block; }}
#ant-image-preview img {{ display: block; max-width: 234px; max-height: 234px; border-radius: 4px; }}

#messages-container {{
    display: flex;
    flex-direction: column;
    gap: 2px;
}}

/* ─── Message wrappers ─── */
.message-wrapper {{
    padding: 4px 12px;
}}

.message-bubble {{
    border-radius: 8px;
    padding: 8px 12px;
    word-wrap: break-word;
    overflow-wrap: break-word;
}}

/* User messages */
.msg-user .message-bubble {{
    background: var(--user-bubble);
}}

/* Assistant messages */
.msg-assistant .message-bubble {{
    background: var(--assistant-bubble);
}}

/* System messages — and errors/warnings, which reuse the same centered, compact
   notice layout so they read as a system notice rather than a conversation bubble. */
.msg-system,
.msg-error,
.msg-warning {{
    padding: 4px 24px;
}}
.msg-system .message-bubble,
.msg-error .message-bubble,
.msg-warning .message-bubble {{
    background: var(--system-bubble);
    padding: 6px 12px;
    text-align: center;
}}
.msg-system .message-content,
.msg-error .message-content,
.msg-warning .message-content {{
    color: var(--mode-indicator-text);
    font-size: 9pt;
}}

/* Error messages — same notice layout as system, but red. */
.msg-error .message-bubble {{
    background: var(--error-bubble);
}}
.msg-error .message-content {{
    color: var(--error-text);
}}

/* Warning notices (e.g. conversation getting long) — same layout, amber. */
.msg-warning .message-bubble {{
    background: var(--warning-bubble);
}}
.msg-warning .message-content {{
    color: var(--warning-text);
}}

/* ─── Response feedback panel ───
   Its own row below the answer, styled like the system notices above so it reads
   as the chat asking a question rather than as a footnote on the reply. Appended
   only when the backend flags the reply for sampling. One click settles it: the
   panel is replaced by the thanks note. */
.msg-feedback {{
    padding: 6px 24px;
}}
.msg-feedback-panel,
.msg-feedback-done {{
    background: var(--system-bubble);
    border-radius: 8px;
    padding: 8px 12px;
    font-size: 9pt;
    text-align: center;
    user-select: none;
}}
.msg-feedback-panel {{
    display: flex;
    align-items: center;
    justify-content: center;
    gap: 10px;
    /* Full-strength text, unlike the system notices this borrows its shape from —
       this row wants an answer, so it shouldn't read as background chatter. */
    color: var(--primary-text);
}}
/* The question itself carries the accent, the same treatment links and headings
   get elsewhere in the chat. */
.msg-feedback-label {{
    color: var(--accent-primary);
    font-weight: 600;
}}
/* Settled state steps back down to notice-grey — it's an acknowledgement, not an ask. */
.msg-feedback-done {{
    color: var(--mode-indicator-text);
    opacity: 0.8;
}}
.msg-feedback-btn {{
    cursor: pointer;
    line-height: 1;
    padding: 4px 14px;
    border-radius: 6px;
    border: 1px solid var(--input-border);
    background: transparent;
    color: inherit;
    font-size: 8.5pt;
    transition: background 0.15s;
}}
/* Outline each answer in its own colour so the two are told apart at a glance. Both
   pick theme-aware vars, so they stay legible on the light and dark panels alike. */
.msg-feedback-yes {{ border-color: var(--accent-primary); }}
.msg-feedback-no {{ border-color: var(--error-text); }}
.msg-feedback-yes:hover {{ background: var(--assistant-bubble); }}
.msg-feedback-no:hover {{ background: var(--error-bubble); }}

/* Mode indicator */
.mode-indicator {{
    text-transform: uppercase;
    font-size: 8pt;
    font-weight: bold;
    color: var(--mode-indicator-text);
    margin-bottom: 2px;
}}

/* File badges (attached files shown on user messages) */
.file-badges {{
    display: flex;
    flex-wrap: wrap;
    gap: 10px;
    margin-top: 4px;
}}
/* Plain text aligned flush with the message text — no chip background or inset (mirrors
   .selection-badge) so the filename lines up under the message rather than indented by chip padding. */
.file-badge {{
    font-size: 7.5pt;
    color: var(--mode-indicator-text);
    white-space: nowrap;
}}
.file-badge-deleted {{
    text-decoration: line-through;
    opacity: 0.55;
}}

/* Plugin badges (plugin scope active when the message was sent) */
.plugin-badges {{
    display: flex;
    flex-wrap: wrap;
    gap: 10px;
    margin-top: 4px;
}}
/* Plain text + colored dot, flush with the message text — no chip background or inset (mirrors
   .selection-badge / .file-badge). The dot stays to keep plugins visually distinguishable. */
.plugin-badge {{
    display: inline-flex;
    align-items: center;
    gap: 4px;
    font-size: 7.5pt;
    color: var(--mode-indicator-text);
    white-space: nowrap;
}}
.plugin-dot {{
    display: inline-block;
    width: 7px;
    height: 7px;
    border-radius: 50%;
    flex-shrink: 0;
}}

/* Selection label (how many canvas objects were selected when the message was sent).
   Plain text aligned flush with the message text — no chip background or inset. */
.selection-badge {{
    font-size: 7.5pt;
    margin-top: 4px;
    color: var(--mode-indicator-text);
    white-space: nowrap;
}}

/* ─── Markdown content ─── */
/* Message prose (the user's prompt + the LLM reply) uses IBM Plex Sans; everything else
   (header, composer, badges) keeps the system stack. Code keeps --font-mono (Plex Mono).
   Antialiasing evens out Plex's weight on the macOS WebView so it doesn't render heavy.
   .build-pass-msg (the agent output messages in build cards) shares the same markdown
   styling as the bubbles, so it rides every .message-content rule below. */
.user-text,
.message-content,
.build-pass-msg {{
    font-family: 'IBM Plex Sans', -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif;
    -webkit-font-smoothing: antialiased;
}}
.message-content p {{
    margin: 4px 0;
    line-height: 1.5;
}}
.message-content p:first-child {{
    margin-top: 0;
}}
.message-content p:last-child {{
    margin-bottom: 0;
}}

.message-content strong {{
    font-weight: bold;
}}

.message-content em {{
    font-style: italic;
}}

/* Inline code (parameter names, values, menu commands) — no chip background. The green
   monospace text alone marks these as literal tokens, without the boxed-button look that
   made dense lists feel busy. (Block code keeps its own background, below.) */
.message-content code,
.build-pass-msg code {{
    font-family: var(--font-mono);
    color: var(--inline-code-fg);
    font-size: 9.5pt;
}}

.message-content pre {{
    margin: 4px 0;
    border-radius: 6px;
    overflow: hidden;
}}

.message-content pre .code-lang,
.build-pass-msg pre .code-lang {{
    background: var(--code-lang-bg);
    color: var(--code-lang-text);
    font-size: 8pt;
    padding: 2px 8px;
    font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif;
}}

.message-content pre code,
.build-pass-msg pre code {{
    display: block;
    background: var(--code-bg);
    color: var(--code-fg);
    padding: 8px 12px;
    overflow-x: auto;
    white-space: pre;
    border-radius: 0;
    font-size: 9pt;
    line-height: 1.4;
    max-height: 300px;
}}

.message-content h1,
.message-content h2,
.message-content h3 {{
    font-weight: bold;
    font-size: 11pt;
    margin: 6px 0 4px 0;
    color: var(--primary-text);
}}

.message-content ul,
.message-content ol {{
    padding-left: 20px;
    margin: 4px 0;
}}

.message-content li {{
    margin: 2px 0;
    line-height: 1.5;
}}

/* User content (plain text, no markdown) */
.user-text {{
    white-space: pre-wrap;
    line-height: 1.5;
}}

/* ─── Loading indicator ─── */
#loading-indicator {{
    display: none;
    padding: 6px 12px;
}}

#loading-indicator .message-bubble {{
    background: var(--assistant-bubble);
    padding: 10px 12px;
    border-radius: 8px;
}}

.loading-container {{
    display: flex;
    align-items: center;
    gap: 8px;
    /* Reserve a single text line so the bubble matches a normal one-line message and
       doesn't collapse to spinner height while a line types out; content stays centered.
       A tip that wraps to two lines grows the bubble for its duration (accepted). */
    min-height: 20px;
}}

.spinner {{
    width: 16px;
    height: 16px;
    border: 2px solid transparent;
    border-top-color: var(--accent-primary);
    border-radius: 50%;
    animation: spin 0.8s linear infinite;
    flex-shrink: 0;
}}

@keyframes spin {{
    to {{ transform: rotate(360deg); }}
}}

.loading-text {{
    color: var(--loading-dot-color);
    font-size: 10pt;
    line-height: 1.5;
}}

/* Inline button icons inside tips — sized to the text, recolor with the theme. */
.tip-ic {{
    width: 1.05em;
    height: 1.05em;
    vertical-align: -0.18em;
    margin: 0 1px;
}}

/* Blinking caret shown while the loading line types itself out. */
.loading-caret {{
    display: inline-block;
    width: 1px;
    height: 1em;
    background: var(--loading-dot-color);
    vertical-align: -0.12em;
    margin-left: 1px;
    animation: blink 1s step-end infinite;
}}

@keyframes blink {{
    0%, 50% {{ opacity: 1; }}
    50.01%, 100% {{ opacity: 0; }}
}}

/* ─── Welcome cards ─── */
.welcome-card {{
    padding: 4px 12px;
}}
.welcome-card-inner {{
    background: var(--assistant-bubble);
    border-radius: 8px;
    padding: 8px 12px;
}}
.welcome-card-header {{
    font-weight: bold;
    font-size: 11pt;
    color: var(--accent-primary);
    margin-bottom: 6px;
}}
.welcome-card-body {{
    font-size: 9.5pt;
    color: var(--secondary-text);
    line-height: 1.4;
}}
.welcome-link {{
    color: var(--accent-primary);
    text-decoration: none;
    cursor: pointer;
}}
.welcome-link:hover {{
    text-decoration: underline;
}}
.welcome-card-link {{
    margin-top: 8px;
    font-size: 9.5pt;
    font-weight: 500;
}}
.welcome-card-body p {{
    margin: 4px 0;
}}
.welcome-card-body ul {{
    margin: 4px 0 4px 16px;
    padding: 0;
}}
.welcome-card-body li {{
    margin: 2px 0;
}}
.welcome-promo {{
    display: inline-flex;
    align-items: center;
    gap: 4px;
    vertical-align: middle;
    position: relative;
}}
.welcome-promo::after {{
    content: 'Copied!';
    position: absolute;
    left: 100%;
    margin-left: 6px;
    color: var(--accent-primary);
    font-size: 8.5pt;
    font-weight: 500;
    opacity: 0;
    pointer-events: none;
    transition: opacity 0.15s ease;
    white-space: nowrap;
}}
.welcome-promo.copied::after {{
    opacity: 1;
}}
.welcome-promo-code {{
    font-family: Consolas, Menlo, monospace;
    font-size: 9pt;
    padding: 1px 6px;
    border-radius: 4px;
    background: rgba(127, 127, 127, 0.15);
    color: var(--accent-primary);
    user-select: all;
}}
.welcome-promo-copy {{
    display: inline-flex;
    align-items: center;
    justify-content: center;
    background: transparent;
    border: none;
    padding: 2px;
    margin: 0;
    cursor: pointer;
    color: var(--secondary-text);
    border-radius: 3px;
    line-height: 0;
}}
.welcome-promo-copy:hover {{
    color: var(--accent-primary);
    background: rgba(127, 127, 127, 0.12);
}}
.welcome-promo.copied .welcome-promo-copy {{
    color: var(--accent-primary);
}}

/* ─── Clarification form ─── */
#clarification-form {{
    padding: 4px 12px;
}}
#clarification-form:empty {{
    display: none;
}}

.clarification-bubble {{
    background: var(--assistant-bubble);
    border-radius: 8px;
    padding: 10px 12px;
}}

.clarification-context {{
    color: var(--secondary-text);
    font-size: 10pt;
    margin-bottom: 10px;
    line-height: 1.4;
}}

.clarification-question {{
    margin-bottom: 12px;
}}

.clarification-question-text {{
    font-weight: bold;
    font-size: 11pt;
    color: var(--primary-text);
    margin-bottom: 4px;
}}

.clarification-required {{
    font-size: 8pt;
    color: var(--mode-indicator-text);
    margin-bottom: 6px;
}}

.clarification-option {{
    display: flex;
    align-items: flex-start;
    gap: 6px;
    margin: 4px 0;
    cursor: pointer;
}}

.clarification-option input[type=""radio""] {{
    margin-top: 3px;
    accent-color: var(--accent-primary);
    flex-shrink: 0;
}}

.clarification-option-label {{
    color: var(--primary-text);
    font-size: 10pt;
}}

.clarification-option-desc {{
    color: var(--secondary-text);
    font-size: 9pt;
    margin-left: 22px;
    margin-bottom: 2px;
}}

.clarification-other-text {{
    width: calc(100% - 22px);
    margin-left: 22px;
    margin-top: 4px;
    padding: 6px 8px;
    background: var(--input-bg);
    color: var(--input-text);
    border: 1px solid var(--disabled-bg);
    border-radius: 4px;
    font-family: inherit;
    font-size: 10pt;
    resize: vertical;
    min-height: 36px;
}}
.clarification-other-text:disabled {{
    opacity: 0.5;
}}

.clarification-text-input {{
    width: 100%;
    padding: 6px 8px;
    background: var(--input-bg);
    color: var(--input-text);
    border: 1px solid var(--disabled-bg);
    border-radius: 4px;
    font-family: inherit;
    font-size: 10pt;
    resize: vertical;
    min-height: 36px;
}}

.clarification-buttons {{
    display: flex;
    justify-content: flex-end;
    gap: 8px;
    margin-top: 10px;
}}

.clarification-btn {{
    padding: 6px 16px;
    border: none;
    border-radius: 10px;
    font-size: 9pt;
    cursor: pointer;
    font-family: inherit;
}}

.clarification-btn-submit {{
    background: var(--accent-primary);
    color: var(--accent-text);
}}
.clarification-btn-submit:hover:not(:disabled) {{
    background: var(--accent-primary-hover);
}}
.clarification-btn-submit:disabled {{
    background: var(--disabled-bg);
    color: var(--disabled-text);
    cursor: default;
}}

.clarification-btn-skip {{
    background: var(--secondary-btn-bg);
    color: var(--secondary-btn-text);
}}
.clarification-btn-skip:hover:not(:disabled) {{
    background: var(--secondary-btn-hover);
}}
.clarification-btn-skip:disabled {{
    background: var(--disabled-bg);
    color: var(--disabled-text);
    cursor: default;
}}

.yes-no-row {{
    display: flex;
    gap: 20px;
}}

/* ─── In-DOM composer (present only in FullWeb + webInput) ─── */
/* Fixed bottom bar in the flex column. Self-gates: when #composer isn't emitted
   (Hybrid, or FullWeb without webInput) none of these rules match anything. */
#composer {{
    flex: 0 0 auto;
    background: var(--panel-bg);
    border-top: 1px solid var(--separator);
    padding: 4px 8px 8px 8px;
    user-select: none;
    -webkit-user-select: none;
}}
#composer-context-banner {{
    text-align: center;
    color: var(--mode-indicator-text);
    font-size: 8pt;
    line-height: 1.3;
    padding: 4px 8px 6px 8px;
}}
#composer-input-wrap {{
    background: var(--input-bg);
    border: 1px solid var(--input-border);
    border-radius: 6px;
    padding: 4px 8px;
}}
#composer-input-wrap.focused {{ border-color: var(--input-border-focused); }}
#composer-input {{
    display: block;
    width: 100%;
    box-sizing: border-box;
    border: none;
    outline: none;
    resize: none;
    background: transparent;
    color: var(--input-text);
    font-family: inherit;
    font-size: 10pt;
    line-height: 1.4;
    min-height: 22px;
    max-height: 150px;
    overflow-y: auto;
    /* Re-enable selection/caret inside the box despite the composer's user-select:none. */
    user-select: text;
    -webkit-user-select: text;
}}
#composer-input::placeholder {{ color: var(--placeholder-text); }}
#composer-input::-webkit-input-placeholder {{ color: var(--placeholder-text); }}
#composer-input:disabled {{ opacity: 0.6; }}
#composer-bottom {{
    display: flex;
    align-items: center;
    gap: 6px;
    margin-top: 6px;
}}
.composer-modes {{ display: flex; align-items: center; gap: 4px; margin-right: auto; }}
.composer-mode {{
    display: inline-flex;
    align-items: center;
    justify-content: center;
    height: 24px;
    min-width: 56px;
    box-sizing: border-box;
    border: none;
    border-radius: 12px;
    padding: 0 14px;
    font-family: inherit;
    font-size: 9pt;
    line-height: 1;
    cursor: pointer;
    background: var(--mode-inactive-bg);
    color: var(--mode-inactive-text);
    position: relative;
}}
.composer-mode.active {{ background: var(--accent-primary); color: var(--accent-text); }}
#composer-send {{
    width: 32px; height: 32px;
    border: none; border-radius: 50%;
    background: var(--accent-primary);
    color: var(--accent-text);
    display: flex; align-items: center; justify-content: center;
    cursor: pointer; position: relative;
    flex-shrink: 0;
}}
#composer-send:hover:not(:disabled) {{ background: var(--accent-primary-hover); }}
#composer-send:disabled {{ background: var(--send-disabled-bg); cursor: default; }}
#composer-send svg {{ width: 18px; height: 18px; display: block; }}
#composer-send svg .stroke {{ fill: none; stroke: currentColor; stroke-width: 2; stroke-linecap: round; stroke-linejoin: round; }}
/* Stop mode: while a request is processing the send button morphs into a stop square
   (same spot, same size, same accent color — only the glyph changes). These rules follow
   :disabled so they win on equal specificity. */
#composer-send .ic-stop {{ display: none; }}
#composer-send.is-stop .ic-send {{ display: none; }}
#composer-send.is-stop .ic-stop {{ display: block; }}
#composer-send.is-stop, #composer-send.is-stop:disabled {{ background: var(--accent-primary); cursor: pointer; }}
#composer-send.is-stop:hover {{ filter: brightness(1.08); }}

/* ─── Composer attach / capture icon buttons ─── */
.composer-icon {{
    width: 28px; height: 28px;
    padding: 0; border: none; background: transparent;
    display: inline-flex; align-items: center; justify-content: center;
    border-radius: 50%; cursor: pointer; position: relative;
    color: var(--input-text); flex-shrink: 0;
}}
.composer-icon:hover:not(:disabled) {{ background: var(--mode-inactive-bg); }}
.composer-icon:disabled {{ opacity: 0.45; cursor: default; }}
.composer-icon svg {{ width: 17px; height: 17px; display: block; }}
.composer-icon svg .stroke {{ fill: none; stroke: currentColor; stroke-width: 1.6; stroke-linecap: round; stroke-linejoin: round; }}

/* ─── Composer file chips ─── */
#composer-files {{ display: flex; flex-wrap: wrap; gap: 4px; padding: 6px 2px 0 2px; }}
#composer-files:empty {{ display: none; }}
.cfile-chip {{
    display: inline-flex; align-items: center; gap: 5px;
    max-width: 100%;
    padding: 2px 7px;
    border-radius: 6px;
    background: var(--panel-bg);
    border: 1px solid var(--input-border);
    font-size: 8.5pt;
    color: var(--input-text);
}}
.cfile-chip.error {{ color: var(--error-text); border-color: var(--error-text); }}
.cfile-name {{ overflow: hidden; text-overflow: ellipsis; white-space: nowrap; max-width: 160px; }}
.cfile-check {{ color: var(--success-text); font-size: 8pt; }}
.cfile-remove {{
    cursor: pointer; color: var(--secondary-text);
    display: inline-flex; align-items: center; line-height: 1; font-size: 11pt;
}}
.cfile-remove:hover {{ color: var(--primary-text); }}
.cfile-spinner {{
    width: 10px; height: 10px;
    border: 1.5px solid transparent;
    border-top-color: var(--accent-primary);
    border-radius: 50%;
    animation: spin 0.8s linear infinite;
    flex-shrink: 0;
}}

/* ─── Composer 'N files in conversation context' pill ─── */
#composer-context {{ display: flex; justify-content: flex-end; padding: 6px 2px 0 2px; }}
#composer-context:empty {{ display: none; }}
.ccontext-pill {{
    display: inline-flex; align-items: center; gap: 6px;
    cursor: pointer; font-size: 8.5pt; color: var(--secondary-text);
}}
.ccontext-count {{
    display: inline-flex; align-items: center; justify-content: center;
    box-sizing: border-box;
    min-width: 16px; height: 16px; padding: 0 4px;
    border-radius: 8px;
    background: var(--accent-primary); color: var(--accent-text);
    font-size: 8pt; line-height: 1; font-weight: 600;
}}
.ccontext-pill svg {{ width: 9px; height: 9px; }}
.ccontext-pill svg .stroke {{ fill: none; stroke: var(--secondary-text); stroke-width: 1.6; stroke-linecap: round; stroke-linejoin: round; }}

/* Drag-over cue for OS file drag-drop */
#composer.drag-over {{ box-shadow: inset 0 0 0 2px var(--accent-primary); }}

/* ─── Composer plugin selector chip row ─── */
#composer-plugins {{
    display: none;            /* shown via .has-plugins when the catalog is non-empty */
    align-items: center;
    flex-wrap: wrap;
    gap: 6px;
    background: var(--input-bg);
    border-radius: 8px;
    padding: 5px 8px;
    margin: 0 2px 6px 2px;
}}
#composer-plugins.has-plugins {{ display: flex; }}
.plug-label {{
    font-size: 8pt; font-weight: bold; letter-spacing: 0.3px;
    color: var(--secondary-text); flex-shrink: 0;
}}
.plug-add {{
    width: 20px; height: 18px; padding: 0;
    border: 1px solid var(--input-border); border-radius: 4px;
    background: var(--panel-bg); color: var(--input-text);
    cursor: pointer; font-size: 11pt; line-height: 1; flex-shrink: 0;
    display: inline-flex; align-items: center; justify-content: center;
}}
.plug-add:hover {{ color: var(--primary-text); }}
#plug-chips {{ display: flex; flex-wrap: wrap; gap: 6px; }}
.plug-chip {{
    display: inline-flex; align-items: center; gap: 5px;
    padding: 1px 6px;
    border: 1px solid var(--input-border); border-radius: 4px;
    background: var(--panel-bg); font-size: 8.5pt; color: var(--input-text);
}}
.plug-dot {{ width: 8px; height: 8px; border-radius: 50%; flex-shrink: 0; }}
.plug-remove {{ cursor: pointer; color: var(--secondary-text); font-size: 10pt; line-height: 1; }}
.plug-remove:hover {{ color: var(--primary-text); }}

/* ─── In-DOM overlays: history, context-files, plugin picker ─── */
/* Replace the three borderless Eto popup Forms. A transparent full-window backdrop
   captures click-outside; overlays are position:fixed, clamped to the window, and
   scroll internally so none need to escape window bounds. */
#overlay-backdrop {{ display: none; position: fixed; inset: 0; z-index: 90; }}
#overlay-backdrop.open {{ display: block; }}
.ant-overlay {{
    display: none;
    position: fixed;
    z-index: 100;
    background: var(--input-bg);
    border: 1px solid var(--input-border);
    border-radius: 8px;
    box-shadow: 0 4px 18px rgba(0,0,0,0.30);
    overflow: hidden;
    flex-direction: column;
}}
.ant-overlay.open {{ display: flex; }}
.ant-overlay-scroll {{ flex: 1 1 auto; min-height: 0; overflow-y: auto; overflow-x: hidden; }}
.ov-empty, .ov-loading {{ padding: 16px; text-align: center; color: var(--secondary-text); font-size: 9pt; }}

/* Backend-health overlay — anchored top-right under the header (Ant backend + LLM provider rows). */
#ov-health {{ width: 260px; max-width: calc(100% - 16px); }}
.health-summary {{ padding: 9px 12px 6px; font-size: 9.5pt; font-weight: 600; color: var(--primary-text); }}
.health-row {{ display: flex; justify-content: space-between; align-items: center; gap: 12px; padding: 6px 12px; font-size: 9pt; color: var(--primary-text); }}
.health-row .hr-status {{ display: inline-flex; align-items: center; gap: 6px; color: var(--secondary-text); white-space: nowrap; }}
.health-row .hr-dot {{ width: 8px; height: 8px; border-radius: 50%; background: var(--badge-green); flex-shrink: 0; }}
.hr-dot.st-operational {{ background: var(--badge-green); }}
.hr-dot.st-degraded {{ background: var(--badge-orange); }}
.hr-dot.st-down {{ background: var(--badge-red); }}
.hr-dot.st-unknown {{ background: var(--icon-idle); }}
.health-msg {{ padding: 2px 12px 8px; font-size: 8pt; line-height: 1.35; color: var(--secondary-text); }}
.health-foot {{ padding: 6px 12px 9px; font-size: 8pt; color: var(--secondary-text); opacity: .8; }}

/* History overlay — full width under the header, grouped by time period. */
#ov-history {{ top: 42px; left: 6px; right: 6px; max-height: 62%; }}
.ovh-group {{ font-size: 8pt; font-weight: bold; color: var(--secondary-text); padding: 8px 12px 2px; }}
.ovh-item {{ position: relative; padding: 8px 34px 8px 12px; cursor: pointer; border-bottom: 1px solid var(--separator); }}
.ovh-item:hover {{ background: var(--icon-hover-bg); }}
.ovh-title {{ font-size: 9.5pt; color: var(--primary-text); white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }}
.ovh-sub {{ font-size: 8pt; color: var(--secondary-text); margin-top: 2px; }}
.ovh-del {{
    position: absolute; right: 8px; top: 50%; transform: translateY(-50%);
    display: none; align-items: center; justify-content: center;
    color: var(--secondary-text); line-height: 1; cursor: pointer;
}}
.ovh-del svg {{ width: 14px; height: 14px; }}
.ovh-item:hover .ovh-del {{ display: inline-flex; }}
.ovh-del:hover {{ color: var(--badge-red); }}

/* Context-files overlay — anchored above the composer, bottom-right. */
#ov-context {{ width: 300px; max-width: calc(100% - 20px); max-height: 52%; }}
.ovc-header {{
    display: flex; justify-content: space-between; align-items: center;
    padding: 8px 12px; font-size: 8pt; font-weight: bold; color: var(--secondary-text);
    border-bottom: 1px solid var(--separator); flex: 0 0 auto;
}}
.ovc-count {{ font-weight: normal; }}
.ovc-row {{ display: flex; align-items: center; gap: 8px; padding: 7px 8px 7px 12px; }}
.ovc-name {{ flex: 1 1 auto; font-size: 8.5pt; color: var(--primary-text); white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }}
.ovc-meta {{ font-size: 7.5pt; color: var(--secondary-text); white-space: nowrap; flex-shrink: 0; }}
.ovc-remove {{ cursor: pointer; color: var(--secondary-text); font-size: 12pt; line-height: 1; width: 18px; text-align: center; flex-shrink: 0; }}
.ovc-remove:hover {{ color: var(--primary-text); }}

/* Plugin picker overlay — anchored above the composer, bottom-left. */
#ov-plugins {{ width: 280px; max-width: calc(100% - 20px); max-height: 56%; }}
.ovp-search {{
    margin: 8px; padding: 5px 8px;
    border: 1px solid var(--input-border); border-radius: 6px;
    background: var(--panel-bg); color: var(--input-text); font-size: 9pt; outline: none;
    flex: 0 0 auto;
}}
.ovp-search:focus {{ border-color: var(--input-border-focused); }}
.ovp-row {{ display: flex; align-items: center; gap: 8px; padding: 6px 12px; cursor: pointer; }}
.ovp-row:hover {{ background: var(--icon-hover-bg); }}
.ovp-check {{
    width: 14px; height: 14px; flex-shrink: 0;
    border: 1px solid var(--secondary-text); border-radius: 3px;
    display: inline-flex; align-items: center; justify-content: center;
    font-size: 8pt; color: var(--accent-text);
}}
.ovp-row.checked .ovp-check {{ background: var(--accent-primary); border-color: var(--accent-primary); }}
.ovp-dot {{ width: 9px; height: 9px; border-radius: 50%; flex-shrink: 0; }}
.ovp-name {{ font-size: 9pt; color: var(--primary-text); white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }}
.ovp-group-head {{ font-size: 8pt; font-weight: 700; letter-spacing: 0.4px; text-transform: uppercase; color: var(--secondary-text); padding: 8px 12px 3px; }}
.ovp-info {{
    width: 14px; height: 14px; flex-shrink: 0; border-radius: 50%;
    border: 1px solid var(--secondary-text); color: var(--secondary-text);
    font-size: 8pt; font-style: italic; font-weight: 700; line-height: 1;
    display: inline-flex; align-items: center; justify-content: center; cursor: default;
}}
.ovp-row:hover .ovp-info {{ color: var(--primary-text); border-color: var(--primary-text); }}
.ovp-footer {{ padding: 5px 8px; text-align: center; font-size: 8pt; color: var(--secondary-text); border-top: 1px solid var(--separator); flex: 0 0 auto; }}
.ovp-footer:empty {{ display: none; }}
.ovp-explain {{ margin-top: 4px; text-align: left; line-height: 1.35; color: var(--secondary-text); }}
.ovp-explain b {{ color: var(--primary-text); font-weight: 600; }}

/* ─── In-DOM login + feedback views ─── */
/* Replace the Eto ChatLoginPanel / ChatFeedbackPanel. An opaque, scrollable view covers the
   content below the header (scroll-area + composer); the DOM header stays visible, mirroring the
   Eto hybrid where the header row persisted during login/feedback. Present only in FullWeb + webInput
   (wireAuth self-gates on #composer), so these rules match nothing in Hybrid. */
#auth-view, #feedback-view {{
    display: none;
    position: fixed;
    top: 36px; left: 0; right: 0; bottom: 0;
    z-index: 80;
    background: var(--panel-bg);
    overflow-y: auto; overflow-x: hidden;
}}
#auth-view.open, #feedback-view.open {{ display: block; }}
.auth-inner {{
    box-sizing: border-box;
    min-height: 100%;
    display: flex; flex-direction: column;
    padding: 12px 20px 20px 20px;
}}
.auth-back {{
    align-self: flex-start;
    color: var(--accent-primary); cursor: pointer; font-size: 9.5pt;
    margin-bottom: 12px;
}}
.auth-back:hover {{ text-decoration: underline; }}
.auth-title {{ font-size: 14pt; font-weight: bold; color: var(--primary-text); margin-bottom: 8px; }}
.auth-msg {{ font-size: 10pt; color: var(--secondary-text); line-height: 1.4; margin-bottom: 12px; }}
.auth-flabel {{ font-size: 10pt; color: var(--primary-text); margin-bottom: 6px; }}
.auth-field {{
    background: var(--input-bg);
    border: 1px solid var(--input-border); border-radius: 6px;
    padding: 6px 8px;
}}
.auth-field.focused {{ border-color: var(--input-border-focused); }}
.auth-input {{
    display: block; width: 100%; box-sizing: border-box;
    border: none; outline: none; background: transparent;
    color: var(--input-text); font-family: inherit; font-size: 11pt;
}}
.auth-input::placeholder {{ color: var(--placeholder-text); }}
.auth-input::-webkit-input-placeholder {{ color: var(--placeholder-text); }}
/* Native <select> + checkbox theming so the profile form follows the color theme.
   Without these the closed select keeps the OS chrome, the dropdown list and its
   <option> rows render white, and the checkbox shows the default accent. */
select.auth-input {{
    -webkit-appearance: none; -moz-appearance: none; appearance: none;
    cursor: pointer; padding-left: 4px; padding-right: 22px;
    background-image: url(""data:image/svg+xml,<svg xmlns='http://www.w3.org/2000/svg' width='10' height='6'><path d='M0 0l5 6 5-6z' fill='%23888888'/></svg>"");
    background-repeat: no-repeat; background-position: right 6px center; background-size: 10px 6px;
}}
select.auth-input option {{ background: var(--input-bg); color: var(--input-text); padding-left: 4px; }}
.auth-check {{ accent-color: var(--accent-primary); width: 15px; height: 15px; cursor: pointer; }}
.auth-error {{ min-height: 16px; font-size: 9pt; color: var(--error-text); margin: 6px 0; }}
.auth-btn {{
    align-self: flex-start;
    border: none; border-radius: 10px;
    height: 28px; min-width: 90px; padding: 0 16px;
    background: var(--accent-primary); color: var(--accent-text);
    font-family: inherit; font-size: 9.5pt; cursor: pointer;
}}
.auth-btn:hover:not(:disabled) {{ background: var(--accent-primary-hover); }}
.auth-btn:disabled {{ background: var(--disabled-bg); color: var(--disabled-text); cursor: default; }}
.auth-btn.secondary {{ background: var(--secondary-btn-bg); color: var(--secondary-btn-text); }}
.auth-btn.secondary:hover:not(:disabled) {{ background: var(--secondary-btn-hover); }}
.auth-row {{ display: flex; align-items: center; gap: 6px; flex-wrap: wrap; }}
.auth-signout-confirm {{ display: flex; gap: 8px; flex-wrap: wrap; }}
.auth-signout-confirm .auth-btn {{ align-self: auto; }}
.auth-link {{ color: var(--accent-primary); cursor: pointer; font-size: 9.5pt; }}
.auth-link:hover {{ text-decoration: underline; }}
.auth-sub {{ font-size: 10pt; color: var(--secondary-text); }}
.auth-info {{ font-size: 9pt; color: var(--mode-indicator-text); }}
.auth-countdown {{ font-family: var(--font-mono); font-weight: bold; }}
.auth-attempts {{ font-size: 9pt; color: var(--mode-indicator-text); margin-bottom: 4px; }}
.auth-spacer {{ flex: 1 1 auto; min-height: 12px; }}
/* OTP segmented input */
.otp-row {{ display: flex; gap: 8px; margin-bottom: 12px; }}
.otp-box {{
    width: 38px; height: 44px; box-sizing: border-box;
    text-align: center; font-size: 16pt;
    border: 1px solid var(--input-border); border-radius: 6px;
    background: var(--input-bg); color: var(--input-text);
    outline: none; font-family: inherit;
}}
.otp-box:focus {{ border-color: var(--input-border-focused); }}
/* AlreadyConfigured / Success cards */
.auth-card {{
    border: 1px solid var(--input-border); border-radius: 6px;
    background: var(--assistant-bubble); padding: 14px; margin-bottom: 12px;
}}
.auth-card.green {{ border-color: var(--accent-primary); background: var(--user-bubble); }}
.auth-check {{ width: 18px; height: 18px; flex-shrink: 0; }}
.auth-check-text {{ font-size: 11pt; font-weight: bold; color: var(--accent-primary); }}
.auth-card-desc {{ font-size: 10pt; color: var(--secondary-text); line-height: 1.4; margin: 10px 0; }}
.auth-fb-card {{ display: flex; align-items: center; gap: 12px; }}
.auth-fb-text {{ flex: 1 1 auto; }}
.auth-fb-head {{ font-size: 11pt; font-weight: bold; color: var(--primary-text); margin-bottom: 4px; }}
/* Feedback view */
.fb-textarea {{
    display: block; width: 100%; box-sizing: border-box;
    height: 120px; resize: none;
    border: none; outline: none; background: transparent;
    color: var(--input-text); font-family: inherit; font-size: 10pt; line-height: 1.4;
}}
.fb-textarea::placeholder {{ color: var(--placeholder-text); }}
/* Custom-instructions view: same textarea treatment as feedback, but taller (this is a note the
   user re-reads and edits) and with a live character counter under it. */
.ci-textarea {{
    display: block; width: 100%; box-sizing: border-box;
    height: 220px; resize: none;
    border: none; outline: none; background: transparent;
    color: var(--input-text); font-family: inherit; font-size: 10pt; line-height: 1.4;
}}
.ci-textarea::placeholder {{ color: var(--placeholder-text); }}
/* Error and character counter share one row so the reserved error space doesn't stack an
   extra empty band between the textarea and the buttons. */
.ci-meta {{ display: flex; align-items: center; justify-content: space-between; gap: 10px; }}
.ci-meta .auth-error {{ flex: 1 1 auto; margin: 6px 0; }}
.ci-count {{ font-size: 9pt; color: var(--mode-indicator-text); white-space: nowrap; }}
/* Side-by-side action buttons (account-tab pair, Save + Cancel). .auth-btn is align-self:
   flex-start for the stacked case, so it needs releasing inside a row. */
.auth-btn-row {{ display: flex; gap: 8px; flex-wrap: wrap; }}
.auth-btn-row .auth-btn {{ align-self: auto; }}
.fb-success {{ min-height: 16px; font-size: 9pt; color: var(--success-text); margin: 4px 0; }}
.fb-sep {{ height: 1px; background: var(--separator); margin: 8px 0; }}
.fb-buttons {{ display: flex; justify-content: flex-end; gap: 10px; }}
.fb-buttons .auth-btn {{ align-self: auto; min-width: 75px; }}

/* ─── Build card (Build mode only; one card per run, fed by the event poller) ─── */
/* Outer = the live plan (done/active/pending/failed steps + progress); middle = the agent
   that owns each step; inner per-pass detail (tool chips, messages) goes into the
   .build-step-body container. Present only when a
   Build run renders a card into #messages-container, so these rules match nothing otherwise. */
.build-card {{
    margin: 4px 12px;
    background: var(--assistant-bubble);
    border: 1px solid var(--separator);
    border-radius: 8px;
    overflow: hidden;
}}
.build-head {{
    display: flex;
    align-items: center;
    gap: 10px;
    padding: 10px 12px;
    background: var(--system-bubble);
    border-bottom: 1px solid var(--separator);
}}
.build-head-main {{ flex: 1; min-width: 0; }}
.build-title {{ font-weight: 600; font-size: 10.5pt; color: var(--primary-text); }}
.build-progbar {{
    height: 4px;
    background: var(--disabled-bg);
    border-radius: 3px;
    margin-top: 7px;
    overflow: hidden;
}}
.build-progbar > i {{
    display: block;
    height: 100%;
    width: 0;
    background: var(--badge-green);
    transition: width 0.25s ease;
}}
.build-card.failed .build-progbar > i {{ background: var(--badge-red); }}
.build-prog {{
    margin-left: auto;
    flex-shrink: 0;
    font-size: 8.5pt;
    color: var(--secondary-text);
    white-space: nowrap;
}}

.build-step {{ border-bottom: 1px solid var(--separator); }}
.build-step:last-child {{ border-bottom: none; }}
/* A row created lazily by a feed (Plan-node message / pass) before the plan has named it
   stays hidden until it gets a real label — so the skeleton shows labels first, never a bare number. */
.build-step.build-step-nolabel {{ display: none; }}
.build-step-row {{
    display: flex;
    align-items: center;
    gap: 9px;
    padding: 9px 12px;
    cursor: pointer;
}}
.build-step-row:hover {{ background: var(--system-bubble); }}
.build-step-ico {{
    width: 18px; height: 18px;
    flex: 0 0 18px;
    display: flex; align-items: center; justify-content: center;
    font-size: 9pt; font-weight: 600;
    border-radius: 50%;
    background: rgba(127, 127, 127, 0.15);
    color: var(--secondary-text);
}}
.build-step-ico.ico-done {{ color: var(--badge-green); }}
.build-step-ico.ico-active {{ color: var(--badge-orange); }}
.build-step-ico.ico-failed {{ color: var(--badge-red); }}
.build-step-ico.ico-action {{ color: var(--badge-orange); }}
/* Stopped: a step that was still in flight when the user pressed Stop — neutral grey,
   no animation (the spin/pulse rules below only target ico-active/ico-action). */
.build-step-ico.ico-stopped {{ color: var(--secondary-text); }}
/* Active step → the ⟳ glyph spins (work in progress). needs_action keeps the gentle
   opacity pulse (waiting on the user, not churning). */
.build-step-ico.ico-active {{ animation: build-spin 1s linear infinite; }}
.build-step-ico.ico-action {{ animation: build-pulse 1.4s ease-in-out infinite; }}
@keyframes build-spin {{ to {{ transform: rotate(360deg); }} }}
@keyframes build-pulse {{ 0%, 100% {{ opacity: 1; }} 50% {{ opacity: 0.45; }} }}
.build-step-label {{ flex: 1; min-width: 0; }}
.build-step-text {{ font-size: 9.5pt; color: var(--primary-text); }}
.build-step-sub {{ font-size: 8pt; color: var(--secondary-text); margin-top: 2px; }}
.build-step-sub:empty {{ display: none; }}
.build-step-agent {{
    font-size: 8pt;
    padding: 2px 8px;
    border-radius: 6px;
    background: var(--mode-inactive-bg);
    color: var(--secondary-text);
    white-space: nowrap;
    flex-shrink: 0;
}}
.build-step-agent:empty {{ display: none; }}
.build-chev {{
    color: var(--secondary-text);
    font-size: 8pt;
    flex-shrink: 0;
    transition: transform 0.15s ease;
}}
.build-step.open .build-chev {{ transform: rotate(90deg); }}
/* Per-step revert affordance (↺) — added only after the run settles, so it never
   coexists with the live iterator spinner. First click arms ('Revert?'); a second
   confirms. Distinct from the step icon: it sits to the right of the agent pill. */
.build-step-revert {{
    font-size: 10pt;
    line-height: 1;
    color: var(--secondary-text);
    cursor: pointer;
    flex-shrink: 0;
    padding: 1px 6px;
    border-radius: 6px;
    opacity: 0.65;
    user-select: none;
    transition: opacity 0.15s, color 0.15s, background 0.15s;
}}
.build-step-revert:hover {{ opacity: 1; color: var(--primary-text); background: var(--system-bubble); }}
.build-step-revert.confirm {{
    opacity: 1;
    font-size: 8pt;
    font-weight: 600;
    color: var(--error-text);
    background: var(--error-bubble);
}}
/* Inner per-pass body — a vertical timeline of executor/iterator passes;
   hidden until the step is expanded. */
.build-step-body {{ display: none; padding: 2px 12px 12px 39px; }}
.build-step.open .build-step-body {{ display: block; }}
.build-step-body:empty {{ display: none; }}

/* The fixing badge on a step's middle row — shown while an iterator is resolving the
   step's errors; removed (and the agent pill restored) once the step settles. */
.build-step-fix {{
    display: inline-flex;
    align-items: center;
    gap: 4px;
    font-size: 8pt;
    font-weight: 500;
    padding: 2px 8px;
    border-radius: 6px;
    background: rgba(245, 158, 11, 0.15);
    color: var(--badge-orange);
    white-space: nowrap;
    flex-shrink: 0;
}}

/* One pass row (initial executor pass + one per iterator debug attempt). The 16px left
   gutter holds the timeline dot + connector rail (see .build-node-dot / ::before). */
.build-pass {{
    position: relative;
    padding: 4px 0 4px 16px;
    margin-top: 8px;
}}
.build-pass:first-child {{ margin-top: 2px; }}
.build-pass-head {{ display: flex; align-items: center; gap: 8px; }}
.build-pass-num {{ font-size: 8.5pt; font-weight: 600; color: var(--primary-text); }}
/* Coloured status dot sitting on the timeline rail in each node's left gutter. Base =
   green (an executor/initial pass); .dot-plan = accent (planner Plan node); .dot-fix =
   orange (an iterator fix attempt); .live = a pulsing glow while that pass is in flight. */
.build-node-dot {{
    position: absolute;
    left: 0; top: 6px;
    width: 8px; height: 8px;
    border-radius: 50%;
    background: var(--badge-green);
    z-index: 1;
}}
.build-node-dot.dot-plan {{ background: var(--accent-primary); }}
.build-node-dot.dot-fix {{ background: var(--badge-orange); }}
.build-node-dot.live {{ animation: build-dot-pulse 1.4s infinite; }}
/* Vertical connector linking each node's dot down to the next — a single timeline.
   Hidden on the last node so the rail doesn't dangle. */
.build-plan-node::before, .build-pass::before {{
    content: '';
    position: absolute;
    left: 3px; top: 6px; bottom: -14px;
    width: 2px;
    background: var(--separator);
}}
.build-step-body > :last-child::before {{ display: none; }}
@keyframes build-dot-pulse {{
    0% {{ box-shadow: 0 0 0 0 rgba(245, 158, 11, 0.5); }}
    70% {{ box-shadow: 0 0 0 6px rgba(245, 158, 11, 0); }}
    100% {{ box-shadow: 0 0 0 0 rgba(245, 158, 11, 0); }}
}}
/* The running-suffix appended to the label of the in-flight pass. */
.build-pass-running {{ color: var(--badge-orange); font-weight: 400; font-size: 8pt; }}
/* Placeholder shown in a not-yet-started step's body when expanded. */
.build-pass-meta {{ font-size: 8.5pt; color: var(--secondary-text); padding: 4px 0; }}
.build-pass-result {{ font-size: 8pt; color: var(--secondary-text); padding: 2px 0; }}
.build-pass-result:empty {{ display: none; }}
/* Tool-call chips — tool name only, no args/results. */
.build-chips {{ display: flex; flex-direction: column; align-items: flex-start; gap: 5px; margin-top: 5px; }}
.build-chips:empty {{ display: none; }}
.build-chip {{
    font-size: 8pt;
    padding: 1px 7px;
    border-radius: 10px;
    background: var(--mode-inactive-bg);
    color: var(--secondary-text);
    white-space: nowrap;
}}
/* Per-pass output message — collapsed behind a show/hide toggle. */
.build-pass-msg-wrap {{ margin-top: 5px; }}
.build-pass-msg-wrap:empty {{ display: none; }}
.build-pass-msg-toggle {{
    font-size: 8pt;
    color: var(--badge-orange);
    cursor: pointer;
    user-select: none;
}}
.build-pass-msg-toggle:hover {{ text-decoration: underline; }}
/* Styled message box — the agent's prose sits in a bordered, padded card so it reads as
   a distinct block rather than bare text bleeding into the timeline. */
.build-pass-msg {{
    display: none;
    margin-top: 5px;
    font-size: 9pt;
    line-height: 1.5;
    color: var(--primary-text);
    background: var(--system-bubble);
    border-left: 2px solid var(--separator);
    border-radius: 6px;
    padding: 8px 11px;
}}
.build-pass-msg-wrap.open .build-pass-msg {{ display: block; }}
/* Markdown structure inside the message box — keep the list-heavy plan narration tidy. */
.build-pass-msg p {{ margin: 0 0 6px; }}
.build-pass-msg p:last-child {{ margin-bottom: 0; }}
.build-pass-msg ul, .build-pass-msg ol {{ margin: 4px 0; padding-left: 20px; }}
.build-pass-msg li {{ margin: 2px 0; }}
.build-pass-msg pre {{ margin: 6px 0; border-radius: 6px; overflow: hidden; }}

/* Planner Plan node — sits at the top of a step body, above the agent passes.
   Holds the planner's read-tool chips (deduped) + its per-step narration message.
   Accent-coloured left border distinguishes it from the agent (separator-grey) passes. */
.build-plan-node {{
    position: relative;
    padding: 4px 0 4px 16px;
    margin-top: 2px;
}}
.build-plan-title {{ display: flex; align-items: center; gap: 6px; font-size: 8.5pt; font-weight: 600; color: var(--accent-primary); }}

/* Final wrap-up message rendered in the card footer on finish. */
.build-summary {{ color: var(--primary-text); font-size: 9.5pt; padding: 8px 12px; }}

.build-note {{
    font-size: 8pt;
    color: var(--secondary-text);
    padding: 8px 12px;
}}
.build-note:empty {{ display: none; }}

/* ─── Plan-revision marker + step add/remove states + entrance animation ─── */
/* All colours come from theme vars, so a ChatTheme switch needs no re-extraction.
   Animations use only transform/opacity keyframes + the offsetWidth reflow restart —
   supported identically on WebView2 (Chromium) and WKWebView (WebKit). */
.build-plan-updated {{
    font-size: 8pt;
    font-weight: 600;
    color: var(--badge-orange);
    padding: 6px 12px;
    background: var(--system-bubble);
    border-bottom: 1px solid var(--separator);
}}
.build-plan-updated.flash {{ animation: build-flash 1.1s ease; }}
@keyframes build-flash {{
    0% {{ background: var(--badge-orange); color: #fff; }}
    100% {{ background: var(--system-bubble); color: var(--badge-orange); }}
}}

/* Passes fade in as they arrive live. */
.build-pass {{ animation: build-fade-in 0.3s ease; }}
@keyframes build-fade-in {{
    0% {{ opacity: 0; }}
    100% {{ opacity: 1; }}
}}

/* ─── Usage-limit viewer: account-tab identity + bar, composer mini-ring ─── */
.acct-row {{ display: flex; align-items: center; gap: 12px; margin-bottom: 4px; }}
.acct-avatar {{ width: 40px; height: 40px; border-radius: 50%; background: var(--user-bubble); color: var(--accent-primary); display: grid; place-items: center; font-weight: 700; font-size: 16px; flex: none; }}
.acct-name {{ font-size: 14px; font-weight: 600; color: var(--primary-text); }}
.acct-mail {{ font-size: 12px; color: var(--secondary-text); margin-top: 1px; word-break: break-all; }}
.acct-sep {{ height: 1px; background: var(--separator); margin: 12px 0; }}

.usage-card {{ background: var(--assistant-bubble); border: 1px solid var(--separator); border-radius: 12px; padding: 13px 15px; }}
.usage-top {{ display: flex; align-items: baseline; justify-content: space-between; margin-bottom: 9px; }}
.usage-title {{ font-size: 13px; font-weight: 600; color: var(--primary-text); display: flex; align-items: center; gap: 8px; }}
.usage-pill {{ font-size: 10px; font-weight: 700; color: var(--accent-primary); background: var(--user-bubble); padding: 2px 7px; border-radius: 6px; text-transform: uppercase; letter-spacing: .4px; }}
.usage-pct {{ font-size: 13px; font-weight: 700; color: var(--primary-text); }}
.usage-track {{ height: 8px; border-radius: 999px; background: var(--separator); overflow: hidden; }}
.usage-fill {{ height: 100%; border-radius: 999px; background: var(--accent-primary); transition: width .35s ease; }}
.usage-fill.lvl-amber {{ background: var(--badge-orange); }}
.usage-fill.lvl-red {{ background: var(--badge-red); }}
.usage-bottom {{ display: flex; justify-content: space-between; margin-top: 9px; font-size: 11.5px; color: var(--secondary-text); }}
.usage-bottom-single {{ margin-top: 4px; font-size: 11.5px; color: var(--secondary-text); }}
.usage-upgrade {{ display: inline-flex; align-items: center; gap: 6px; font-size: 12.5px; color: var(--accent-primary); cursor: pointer; padding: 9px 2px 2px; font-weight: 600; }}
.usage-upgrade:hover {{ text-decoration: underline; }}

/* composer mini-ring — only shown at >= 90% (always red) */
.composer-usage {{ display: none; align-items: center; gap: 6px; font-size: 11px; color: var(--badge-red); margin-right: 2px; }}
.mini-ring {{ --p: 90; width: 18px; height: 18px; border-radius: 50%; flex: none;
    background: radial-gradient(closest-side, var(--panel-bg) 62%, transparent 63% 100%),
                conic-gradient(var(--badge-red) calc(var(--p) * 1%), var(--separator) 0); }}
.mini-pct {{ font-weight: 600; color: var(--badge-red); }}
";
    }
}
