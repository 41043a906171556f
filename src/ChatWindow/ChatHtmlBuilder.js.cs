using System;

namespace GH_Plugin.InlineChat.ChatWindow
{
    internal static partial class ChatHtmlBuilder
    {
        /// <summary>
        /// Returns a constant, so every call yields the same text and the method has no inputs or
        /// side effects. The string is verbatim and not interpolated, so the many JavaScript braces
        /// need no escaping. Only double quotes must be doubled, which is why HTML attributes
        /// inside the script read as pairs of quotes in this source.
        /// </summary>
        private static string BuildJavaScript()
        {
            // Inside this literal, each doubled quote reaches the browser as one quote, and
            // backslashes pass through untouched, so regexes such as \s or '\\\\' arrive exactly
            // as written. escapeHtml is declared twice in the same function scope. Under
            // JavaScript hoisting, the later declaration is the one every caller receives. It
            // returns an empty string for falsy input and also escapes double quotes and
            // apostrophes. MAX_UPLOAD_BYTES is declared with var after the paste handler that
            // reads it. Hoisting, plus the synchronous run of wireComposer, assigns it before any
            // paste event can fire.
            return @"
(function() {
    'use strict';

    // ─── Bridge helper ───
    function bridgeCall(action, data) {
        var payload = '';
        if (data !== null && data !== undefined) {
            payload = btoa(unescape(encodeURIComponent(JSON.stringify(data))));
        }
        var url = 'antbridge://' + action + '/' + payload;
        // Share window.ant's single send queue so this doesn't race the structured channel
        // (e.g. the 'ready' signal getting clobbered by a deferred post). Fall back to a
        // direct navigation only if the bridge bootstrap somehow isn't present.
        if (window.ant && window.ant._enqueue) { window.ant._enqueue(url); }
        else { window.location = url; }
    }

    function bridgeLog(msg) {
        bridgeCall('log', msg);
    }

    // ─── Loading words (same as LoadingIndicator.cs) ───
    var funWords = [
        'Dreaming in NURBS...', 'Whispering to the solver...', 'Channeling the Rhino...',
        'Asking the grasshopper...', 'Riding the data tree...', 'Wandering the canvas...',
        'Admiring your wires...', 'Counting control points...', 'Contemplating meshes...',
        'Surfing the brep...', 'Befriending a kangaroo...', 'Studying your graph...',
        'Reading the spaghetti...', 'Petting the ladybug...', 'Decoding your logic...',
        'Meditating on geometry...', 'Gazing at the viewport...', 'Inspecting the normals...',
        'Tracing the isocurves...', 'Consulting the octree...', 'Poking the mesh rabbit...',
        'Navigating the branches...', 'Following the wires...', 'Chatting with Galapagos...',
        'Lost in the data tree...', 'Sketching in 4D...', 'Unboxing parameters...',
        'Thinking hard...', 'Cogitating...', 'Pondering deeply...', 'Crunching numbers...',
        'Consulting the oracle...', 'Wrangling thoughts...', 'Untangling ideas...',
        'Polishing pixels...', 'Calibrating flux...', 'Reticulating splines...',
        'Synthesizing results...', 'Compiling wisdom...', 'Brainstorming...',
        'Defragmenting ideas...', 'Shuffling bits...', 'Herding electrons...',
        'Distilling insights...', 'Assembling answer...', 'Almost there...',
        'Rummaging through data...', 'Feeding the algorithm...', 'Warming up neurons...',
        'Connecting the dots...', 'Mining for answers...', 'Tuning the frequencies...',
        'Juggling vectors...', 'Deciphering intent...', 'Orchestrating logic...',
        'Sifting through tokens...', 'Conjuring a response...'
    ];

    // ─── Inline button icons reused in tips ───
    // Self-contained (stroke/fill set here, not via the page's .stroke rule) and drawn in
    // currentColor so they match the surrounding text and recolor with the theme. Geometry
    // mirrors the real composer/header buttons.
    var TIP_ICONS = {
        camera: ""<svg class='tip-ic' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round'><path d='M23 19a2 2 0 0 1-2 2H3a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h3l2-3h8l2 3h3a2 2 0 0 1 2 2z'/><circle cx='12' cy='13' r='4'/></svg>"",
        attach:  ""<svg class='tip-ic' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round'><path d='M21.44 11.05l-9.19 9.19a6 6 0 0 1-8.49-8.49l9.19-9.19a4 4 0 0 1 5.66 5.66l-9.2 9.19a2 2 0 0 1-2.83-2.83l8.49-8.48'/></svg>"",
        account: ""<svg class='tip-ic' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' stroke-linecap='round' stroke-linejoin='round'><circle cx='8' cy='5.4' r='2.7'/><path d='M3.3 13 A4.9 4.9 0 0 1 12.7 13'/></svg>"",
        stop:    ""<svg class='tip-ic' viewBox='0 0 24 24' fill='currentColor'><rect x='6' y='6' width='12' height='12' rx='2'/></svg>""
    };

    // ─── How-to tips (alternated with funWords) ───
    // {name} placeholders expand to the matching TIP_ICONS so the real button icon shows inline.
    var tips = [
        'Tip: Nothing selected? Ant starts from a blank slate.',
        'Tip: Select components to give Ant context for a message.',
        'Tip: A selection counts only for that one message.',
        'Tip: Use Ask mode for advice on your definition.',
        'Tip: Use Build mode to create definitions from a prompt.',
        'Tip: Build supports native components, Python and C#.',
        'Tip: Pick the plugins Ant should use for this chat.',
        'Tip: No plugins selected = vanilla Grasshopper only.',
        'Tip: Tap {camera} to capture your Rhino viewport.',
        'Tip: Attach {attach} images and files for more context.',
        'Tip: Uploaded files stay in context until removed.',
        'Tip: See your usage and reset time in the Account tab {account}.',
        'Tip: Hit {stop} to cancel a running command.',
        'Tip: Add Custom Instructions in the Account tab {account}.',
        'Tip: Found a bug or want a feature? Send us feedback.'
    ];

    // ─── Typewriter engine state ───
    var loadingTimer = null;          // single setTimeout handle (typing tick OR hold)
    var lastFunIdx = -1, lastTipIdx = -1, lastWasTip = false;

    function escapeHtml(s) {
        return s.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
    }
    // Split a line into typing units: each unit is either one escaped character or a whole
    // icon, so an icon appears in a single step and is never split (or erased) mid-glyph.
    function toLoadingUnits(line) {
        var units = [], re = /\{(\w+)\}/g, last = 0, m;
        while ((m = re.exec(line)) !== null) {
            for (var i = last; i < m.index; i++) units.push(escapeHtml(line.charAt(i)));
            var icon = TIP_ICONS[m[1]];
            if (icon) units.push(icon);
            else for (var k = m.index; k < m.index + m[0].length; k++) units.push(escapeHtml(line.charAt(k)));
            last = m.index + m[0].length;
        }
        for (var j = last; j < line.length; j++) units.push(escapeHtml(line.charAt(j)));
        return units;
    }
    // Mostly witty lines; a tip surfaces sparingly (~1 in 4) and never two in a row.
    // Never repeat the same entry back-to-back within a list.
    function nextLoadingLine() {
        var pickTip = !lastWasTip && Math.random() < 0.25;
        var list = pickTip ? tips : funWords;
        var lastIdx = pickTip ? lastTipIdx : lastFunIdx;
        var n;
        do { n = Math.floor(Math.random() * list.length); }
        while (n === lastIdx && list.length > 1);
        if (pickTip) lastTipIdx = n; else lastFunIdx = n;
        lastWasTip = pickTip;
        return list[n];
    }

    // ─── Markdown to HTML ───
    function markdownToHtml(text) {
        if (!text) return '';

        var lines = text.split('\n');
        var html = [];
        var i = 0;

        while (i < lines.length) {
            var line = lines[i];
            var trimmed = line.replace(/^\s+/, '');

            // Code block
            if (trimmed.indexOf('```') === 0) {
                var lang = trimmed.length > 3 ? trimmed.substring(3).replace(/^\s+|\s+$/g, '') : '';
                var codeLines = [];
                i++;
                while (i < lines.length && lines[i].replace(/^\s+/, '').indexOf('```') !== 0) {
                    codeLines.push(escapeHtml(lines[i]));
                    i++;
                }
                if (i < lines.length) i++; // skip closing ```
                var langHtml = lang ? '<div class=""code-lang"">' + escapeHtml(lang) + '</div>' : '';
                html.push('<pre>' + langHtml + '<code>' + codeLines.join('\n') + '</code></pre>');
                continue;
            }

            // Header
            if (/^#{1,3}\s/.test(trimmed)) {
                var level = trimmed.match(/^(#{1,3})\s/)[1].length;
                var headerText = trimmed.replace(/^#{1,3}\s+/, '');
                html.push('<h' + level + '>' + inlineMarkdown(headerText) + '</h' + level + '>');
                i++;
                continue;
            }

            // === Title === pattern
            if (/^===.+===$/.test(trimmed)) {
                var titleText = trimmed.replace(/^===\s*/, '').replace(/\s*===$/, '');
                html.push('<h2>' + inlineMarkdown(titleText) + '</h2>');
                i++;
                continue;
            }

            // List item
            if (/^[-*]\s/.test(trimmed) || /^\d+\.\s/.test(trimmed)) {
                var isOrdered = /^\d+\.\s/.test(trimmed);
                var listItems = [];
                while (i < lines.length) {
                    var listLine = lines[i].replace(/^\s+/, '');
                    if (/^[-*]\s/.test(listLine)) {
                        listItems.push('<li>' + inlineMarkdown(listLine.substring(2)) + '</li>');
                        i++;
                    } else if (/^\d+\.\s/.test(listLine)) {
                        var dotPos = listLine.indexOf('. ');
                        listItems.push('<li>' + inlineMarkdown(listLine.substring(dotPos + 2)) + '</li>');
                        i++;
                    } else {
                        break;
                    }
                }
                var tag = isOrdered ? 'ol' : 'ul';
                html.push('<' + tag + '>' + listItems.join('') + '</' + tag + '>');
                continue;
            }

            // Empty line
            if (/^\s*$/.test(line)) {
                i++;
                continue;
            }

            // Paragraph — collect until empty line or special block
            var paraLines = [line];
            i++;
            while (i < lines.length) {
                var nextLine = lines[i];
                var nextTrimmed = nextLine.replace(/^\s+/, '');
                if (/^\s*$/.test(nextLine) || nextTrimmed.indexOf('```') === 0 ||
                    /^#{1,3}\s/.test(nextTrimmed) || /^===.+===$/.test(nextTrimmed) ||
                    /^[-*]\s/.test(nextTrimmed) || /^\d+\.\s/.test(nextTrimmed)) {
                    break;
                }
                paraLines.push(nextLine);
                i++;
            }
            html.push('<p>' + inlineMarkdown(paraLines.join('\n')) + '</p>');
        }

        return html.join('');
    }

    function inlineMarkdown(text) {
        // Escape HTML first
        text = escapeHtml(text);
        // Markdown link [label](url) — emits a welcome-link span wired to openUrl()
        text = text.replace(/\[([^\]]+)\]\(([^)]+)\)/g, function(_, label, url) {
            var jsUrl = url.replace(/\\/g, '\\\\').replace(/&#39;/g, '\\&#39;');
            return '<span class=""welcome-link"" onclick=""openUrl(\'' + jsUrl + '\')"">' + label + '</span>';
        });
        // Bold **text**
        text = text.replace(/\*\*(.+?)\*\*/g, '<strong>$1</strong>');
        // Italic *text* (but not inside a bold)
        text = text.replace(/(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)/g, '<em>$1</em>');
        // Inline code `code`
        text = text.replace(/`([^`]+?)`/g, '<code>$1</code>');
        // Line breaks
        text = text.replace(/\n/g, '<br>');
        return text;
    }

    function escapeHtml(text) {
        if (!text) return '';
        return text
            .replace(/&/g, '&amp;')
            .replace(/</g, '&lt;')
            .replace(/>/g, '&gt;')
            .replace(/\u0022/g, '&quot;')
            .replace(/'/g, '&#39;');
    }

    // ─── Scroll ───
    // Nudges an element into view, retrying to catch layout reflows.
    // block: 'nearest' = minimum scroll; 'start' = align to top of viewport.
    function scrollElementIntoView(el, block) {
        if (!el) return;
        function doScroll() {
            el.scrollIntoView({ block: block, behavior: 'instant' });
        }
        doScroll();
        setTimeout(doScroll, 80);
        setTimeout(doScroll, 200);
    }
    function scrollIntoViewNearest(el) { scrollElementIntoView(el, 'nearest'); }

    // Coalesced scroll for the live build card: a burst of card/step/marker updates
    // (which arrive as several rapid WebView dispatches per poll) collapses into ONE
    // scroll to the most-recent target after layout settles — so the card no longer
    // bounces between positions while it grows, which read as it flashing in and out.
    var _buildScrollTarget = null, _buildScrollTimer = null;
    function scrollBuildIntoView(el) {
        if (!el) return;
        _buildScrollTarget = el;
        if (_buildScrollTimer) clearTimeout(_buildScrollTimer);
        _buildScrollTimer = setTimeout(function () {
            _buildScrollTimer = null;
            if (_buildScrollTarget) _buildScrollTarget.scrollIntoView({ block: 'nearest', behavior: 'instant' });
        }, 60);
    }

    // ─── Public API (called from C# via ExecuteScript) ───

    window.addMessage = function(id, role, content, modeLabel, hasChanges) {
        var container = document.getElementById('messages-container');
        var wrapper = document.createElement('div');
        wrapper.id = 'msg-' + id;
        wrapper.className = 'message-wrapper msg-' + role;

        var bubble = document.createElement('div');
        bubble.className = 'message-bubble';

        // Mode indicator for user messages
        if (modeLabel && role === 'user') {
            var modeDiv = document.createElement('div');
            modeDiv.className = 'mode-indicator';
            modeDiv.textContent = modeLabel;
            bubble.appendChild(modeDiv);
        }

        var contentDiv = document.createElement('div');
        contentDiv.className = 'message-content';

        if (role === 'user') {
            // User messages: plain text (preserve whitespace)
            var userText = document.createElement('div');
            userText.className = 'user-text';
            userText.textContent = content;
            contentDiv.appendChild(userText);
        } else {
            // Assistant, system, error: render markdown
            contentDiv.innerHTML = markdownToHtml(content);
        }

        bubble.appendChild(contentDiv);
        wrapper.appendChild(bubble);
        container.appendChild(wrapper);
        // Assistant replies can be tall; align THIS message's top to the viewport so
        // the user reads from the first line (matches Build mode + the clarification
        // form, which both use 'start'). 'nearest' on a tall element appended at the
        // bottom lands on its bottom edge -> jumps to the end of the answer. Scoped to
        // the new wrapper, so it's the top of the latest reply, not the session start.
        if (role === 'assistant') {
            scrollElementIntoView(wrapper, 'start');
        } else {
            scrollIntoViewNearest(wrapper);
        }
    };

    // Appends the feedback panel as its own row at the end of the chat, styled like the
    // system notices so it reads as the chat asking a question rather than as a footnote
    // on the reply. Called only for replies the backend sampled (askForRating), right
    // after that reply is rendered, and never on history replay — a reloaded conversation
    // has no live run to rate against. The runId is captured in the click closure, so
    // answering minutes and several prompts later still records against this reply.
    window.addFeedbackPrompt = function(runId) {
        var container = document.getElementById('messages-container');
        if (!container) return;

        var wrapper = document.createElement('div');
        wrapper.className = 'message-wrapper msg-feedback';

        var panel = document.createElement('div');
        panel.className = 'msg-feedback-panel';

        var label = document.createElement('span');
        label.className = 'msg-feedback-label';
        label.textContent = 'Did that work?';
        panel.appendChild(label);

        function settle() {
            var done = document.createElement('div');
            done.className = 'msg-feedback-done';
            done.textContent = 'Thanks for letting us know';
            wrapper.replaceChild(done, panel);
        }

        function addButton(text, positive) {
            var btn = document.createElement('span');
            btn.className = 'msg-feedback-btn ' + (positive ? 'msg-feedback-yes' : 'msg-feedback-no');
            btn.textContent = text;
            btn.addEventListener('click', function(e) {
                e.stopPropagation();
                // Settle the UI first — the POST is fire-and-forget, so a slow or failed
                // network never leaves the user clicking a dead button.
                settle();
                window.ant.post('rateResponse', { runId: runId, positive: positive });
            });
            panel.appendChild(btn);
        }

        addButton('Yes', true);
        addButton('No', false);

        wrapper.appendChild(panel);
        container.appendChild(wrapper);
        // Deliberately no scroll: the reply above already aligned its own top to the
        // viewport, and scrolling down to this panel would drag the user to the end of
        // a long answer they haven't read yet.
    };

    window.addFileBadges = function(id, fileNames, fileIds) {
        var wrapper = document.getElementById('msg-' + id);
        if (!wrapper) return;
        var bubble = wrapper.querySelector('.message-bubble');
        if (!bubble) return;

        var badgesDiv = document.createElement('div');
        badgesDiv.className = 'file-badges';

        var names = fileNames.split('|');
        var ids = (fileIds || '').split('|');
        for (var i = 0; i < names.length; i++) {
            if (!names[i]) continue;
            var badge = document.createElement('span');
            badge.className = 'file-badge';
            // data-file-id lets C# mark this badge as deleted later when the user
            // removes the file from the conversation-context popover, and drives the
            // hover image preview (wireImagePreview) via the thumbnail registry.
            badge.setAttribute('data-file-id', ids[i] || '');
            badge.textContent = names[i];
            badgesDiv.appendChild(badge);
        }

        bubble.appendChild(badgesDiv);
    };

    // Called from C# after a file is removed from the conversation (either by the
    // user via the context popover, or by backend cleanup). Marks every badge with
    // this fileId across the chat as ""deleted"" — visible to the user as a struck-
    // through label so the LLM still sees the historical reference but the user
    // knows the bytes are no longer in context.
    window.markFileBadgeDeleted = function(fileId) {
        if (!fileId) return;
        var badges = document.querySelectorAll('.file-badge[data-file-id=""' + fileId + '""]');
        for (var i = 0; i < badges.length; i++) {
            badges[i].classList.add('file-badge-deleted');
            badges[i].title = 'File removed from conversation context';
        }
    };

    window.addPluginBadges = function(id, names, colors) {
        var wrapper = document.getElementById('msg-' + id);
        if (!wrapper) return;
        var bubble = wrapper.querySelector('.message-bubble');
        if (!bubble) return;

        var badgesDiv = document.createElement('div');
        badgesDiv.className = 'plugin-badges';

        var nameList = (names || '').split('|');
        var colorList = (colors || '').split('|');
        for (var i = 0; i < nameList.length; i++) {
            if (!nameList[i]) continue;
            var badge = document.createElement('span');
            badge.className = 'plugin-badge';

            var dot = document.createElement('span');
            dot.className = 'plugin-dot';
            dot.style.backgroundColor = colorList[i] || '#888';
            badge.appendChild(dot);

            var text = document.createTextNode(nameList[i]);
            badge.appendChild(text);

            badgesDiv.appendChild(badge);
        }

        bubble.appendChild(badgesDiv);
    };

    window.addSelectionBadge = function(id, count) {
        if (!count || count <= 0) return;
        var wrapper = document.getElementById('msg-' + id);
        if (!wrapper) return;
        var bubble = wrapper.querySelector('.message-bubble');
        if (!bubble) return;

        var badge = document.createElement('div');
        badge.className = 'selection-badge';
        badge.textContent = count === 1 ? '1 object selected' : (count + ' objects selected');
        bubble.appendChild(badge);
    };

    window.updateMessage = function(id, content) {
        var wrapper = document.getElementById('msg-' + id);
        if (!wrapper) return;
        var contentDiv = wrapper.querySelector('.message-content');
        if (contentDiv) {
            contentDiv.innerHTML = markdownToHtml(content);
            scrollIntoViewNearest(wrapper);
        }
    };

    window.removeMessage = function(id) {
        var el = document.getElementById('msg-' + id);
        if (el && el.parentNode) el.parentNode.removeChild(el);
    };

    // Removes a node in #messages-container and every sibling after it (inclusive). Used by a
    // whole-build revert: anchor = the build's user-message wrapper, so the prompt, its card,
    // the final-summary bubble and anything later all disappear together.
    window.truncateChatFrom = function(anchorId) {
        var el = document.getElementById(anchorId);
        if (!el || !el.parentNode) return;
        while (el.nextSibling) el.parentNode.removeChild(el.nextSibling);
        el.parentNode.removeChild(el);
    };

    // Removes every sibling AFTER a node (keeps the node). Used by a partial step-revert:
    // anchor = the build card, so the final-summary bubble and anything later are removed while
    // the (now step-trimmed) card stays.
    window.truncateChatAfter = function(anchorId) {
        var el = document.getElementById(anchorId);
        if (!el || !el.parentNode) return;
        while (el.nextSibling) el.parentNode.removeChild(el.nextSibling);
    };

    // ─── Loading (typewriter line alternating witty messages and how-to tips) ───
    window.showLoading = function() {
        var el = document.getElementById('loading-indicator');
        el.style.display = 'block';
        var textEl = el.querySelector('.loading-text');

        if (loadingTimer) { clearTimeout(loadingTimer); loadingTimer = null; }
        // Reset alternation; lastWasTip = true forces the first line to be a witty one.
        lastWasTip = true; lastFunIdx = -1; lastTipIdx = -1;

        function typeLine() {
            if (!textEl) return;
            var units = toLoadingUnits(nextLoadingLine());
            var i = 0;
            var charMs = 1000 / 22; // ~22 chars/sec (relaxed typewriter pace)
            (function step() {
                var html = units.slice(0, i).join('');
                if (i < units.length) {
                    textEl.innerHTML = html + ""<span class='loading-caret'></span>"";
                    i++;
                    loadingTimer = setTimeout(step, charMs);
                } else {
                    textEl.innerHTML = html; // drop the caret while holding
                    // Hold longer for longer lines, then instant-swap to the next.
                    var hold = Math.min(4200, 1400 + units.length * 45);
                    loadingTimer = setTimeout(typeLine, hold);
                }
            })();
        }
        typeLine();

        scrollIntoViewNearest(el);
    };

    window.hideLoading = function() {
        var el = document.getElementById('loading-indicator');
        el.style.display = 'none';
        if (loadingTimer) { clearTimeout(loadingTimer); loadingTimer = null; }
    };

    // ─── Welcome cards ───
    window.openUrl = function(url) {
        // Sentinel: an admin-authored 'ant:feedback' link opens the in-app feedback view
        // instead of the browser (preserves the original Send Feedback action).
        if (url === 'ant:feedback') { window.openFeedback(); return; }
        bridgeCall('open-url', url);
    };

    window.openFeedback = function() {
        bridgeCall('open-feedback', null);
    };

    window.copyPromoCode = function(btn, code) {
        bridgeCall('copy', code);
        var promo = btn.parentElement;
        promo.classList.add('copied');
        setTimeout(function() {
            promo.classList.remove('copied');
        }, 1500);
    };

    // Builds a single card element from admin-configured data. The body is rendered through
    // markdownToHtml, which HTML-escapes first and then applies the safe markdown subset \u2014 so
    // admin content can never inject raw HTML/script. An optional link is wired to openUrl().
    function buildWelcomeCard(card) {
        var outer = document.createElement('div');
        outer.className = 'welcome-card';
        var inner = document.createElement('div');
        inner.className = 'welcome-card-inner';

        var header = document.createElement('div');
        header.className = 'welcome-card-header';
        header.textContent = (card && card.title) || '';

        var body = document.createElement('div');
        body.className = 'welcome-card-body';
        body.innerHTML = markdownToHtml((card && card.body) || '');

        inner.appendChild(header);
        inner.appendChild(body);

        var linkLabel = card && card.linkLabel;
        var linkUrl = card && card.linkUrl;
        if (linkLabel && linkUrl) {
            var linkWrap = document.createElement('div');
            linkWrap.className = 'welcome-card-link';
            var link = document.createElement('span');
            link.className = 'welcome-link';
            link.textContent = linkLabel;
            link.addEventListener('click', function() { window.openUrl(linkUrl); });
            linkWrap.appendChild(link);
            inner.appendChild(linkWrap);
        }

        outer.appendChild(inner);
        return outer;
    }

    // Data-driven render. C# pushes the active cards via ant.dispatch('renderWelcomeCards', {cards})
    // (handler registered below); the array is already parsed at this boundary.
    window.renderWelcomeCards = function(cards) {
        var container = document.getElementById('welcome-cards');
        if (!container) return;
        container.innerHTML = '';
        if (!cards || !cards.length) return;
        for (var i = 0; i < cards.length; i++) {
            container.appendChild(buildWelcomeCard(cards[i]));
        }
    };

    window.hideWelcomeCards = function() {
        document.getElementById('welcome-cards').innerHTML = '';
    };

    // ─── Clear messages (preserves welcome cards) ───
    window.clearMessages = function() {
        document.getElementById('messages-container').innerHTML = '';
        document.getElementById('clarification-form').innerHTML = '';
        window.hideLoading();
    };

    // ─── Clear all ───
    window.clearAll = function() {
        document.getElementById('welcome-cards').innerHTML = '';
        window.clearMessages();
    };

    // ─── Theme update ───
    window.updateTheme = function(cssVarsJson) {
        try {
            var vars = JSON.parse(cssVarsJson);
            var root = document.documentElement;
            for (var key in vars) {
                if (vars.hasOwnProperty(key)) {
                    root.style.setProperty(key, vars[key]);
                }
            }
        } catch (e) {
            bridgeLog('updateTheme error: ' + e.message);
        }
    };

    // ─── Clarification form (structured window.ant channel) ───
    // C# delivers questions+context via ant.dispatch('showClarification', json); the handler
    // (registered at the bottom of this function) calls renderClarificationForm with the
    // already-parsed payload — no JSON.parse / string-escaping at this boundary.
    function renderClarificationForm(questions, context) {
        var container = document.getElementById('clarification-form');
        container.innerHTML = '';

        if (!questions || !questions.length) { bridgeLog('showClarification: no questions'); return; }

        bridgeLog('showClarification: questionCount=' + questions.length);

        var bubble = document.createElement('div');
        bubble.className = 'clarification-bubble';

        // Context
        if (context) {
            var ctxDiv = document.createElement('div');
            ctxDiv.className = 'clarification-context';
            ctxDiv.textContent = context;
            bubble.appendChild(ctxDiv);
        }

        var formData = {};
        var otherSelected = {};

        // Render each question
        for (var qi = 0; qi < questions.length; qi++) {
            var q = questions[qi];
            var qDiv = document.createElement('div');
            qDiv.className = 'clarification-question';

            // Question text
            var qText = document.createElement('div');
            qText.className = 'clarification-question-text';
            qText.textContent = questions.length > 1 ? 'Q' + (qi + 1) + ': ' + q.Text : q.Text;
            qDiv.appendChild(qText);

            // Required
            if (q.Required) {
                var reqDiv = document.createElement('div');
                reqDiv.className = 'clarification-required';
                reqDiv.textContent = 'Required';
                qDiv.appendChild(reqDiv);
            }

            // Answer controls by type
            var qId = q.Id;
            otherSelected[qId] = false;
            bridgeLog('clarification: rendering question qId=' + qId + ' type=' + q.Type + ' required=' + q.Required);

            if (q.Type === 'choice') {
                (function(questionId) {
                    var radioName = 'cq_' + questionId;
                    var options = q.Options || [];
                    var otherTextarea = null;

                    bridgeLog('clarification: rendering choice qId=' + questionId + ' optionCount=' + options.length);

                    for (var oi = 0; oi < options.length; oi++) {
                        (function(opt) {
                            var optDiv = document.createElement('div');
                            optDiv.className = 'clarification-option';

                            var radio = document.createElement('input');
                            radio.type = 'radio';
                            radio.name = radioName;
                            radio.value = opt.Value;

                            radio.addEventListener('change', function() {
                                formData[questionId] = opt.Value;
                                otherSelected[questionId] = false;
                                if (otherTextarea) otherTextarea.disabled = true;
                                bridgeLog('clarification: choice selected qId=' + questionId + ' val=' + opt.Value);
                                updateSubmitState();
                            });

                            // Default
                            if (q.DefaultValue && opt.Value === q.DefaultValue) {
                                radio.checked = true;
                                formData[questionId] = opt.Value;
                            }

                            var label = document.createElement('span');
                            label.className = 'clarification-option-label';
                            label.textContent = opt.Label;
                            label.addEventListener('click', function() { radio.checked = true; radio.dispatchEvent(new Event('change')); });

                            optDiv.appendChild(radio);
                            optDiv.appendChild(label);
                            qDiv.appendChild(optDiv);

                            // Description
                            if (opt.Description) {
                                var descDiv = document.createElement('div');
                                descDiv.className = 'clarification-option-desc';
                                descDiv.textContent = opt.Description;
                                qDiv.appendChild(descDiv);
                            }
                        })(options[oi]);
                    }

                    // Other option
                    var otherOptDiv = document.createElement('div');
                    otherOptDiv.className = 'clarification-option';

                    var otherRadio = document.createElement('input');
                    otherRadio.type = 'radio';
                    otherRadio.name = radioName;
                    otherRadio.value = '__other__';

                    var otherLabel = document.createElement('span');
                    otherLabel.className = 'clarification-option-label';
                    otherLabel.textContent = 'Other';
                    otherLabel.addEventListener('click', function() { otherRadio.checked = true; otherRadio.dispatchEvent(new Event('change')); });

                    otherOptDiv.appendChild(otherRadio);
                    otherOptDiv.appendChild(otherLabel);
                    qDiv.appendChild(otherOptDiv);

                    otherTextarea = document.createElement('textarea');
                    otherTextarea.className = 'clarification-other-text';
                    otherTextarea.disabled = true;
                    otherTextarea.rows = 2;
                    qDiv.appendChild(otherTextarea);

                    otherRadio.addEventListener('change', function() {
                        otherTextarea.disabled = false;
                        otherTextarea.focus();
                        formData[questionId] = otherTextarea.value;
                        otherSelected[questionId] = true;
                        bridgeLog('clarification: other selected qId=' + questionId);
                        updateSubmitState();
                    });

                    otherTextarea.addEventListener('input', function() {
                        if (otherRadio.checked) {
                            formData[questionId] = otherTextarea.value;
                            bridgeLog('clarification: other input qId=' + questionId + ' len=' + otherTextarea.value.length);
                            updateSubmitState();
                        }
                    });
                })(qId);

            } else if (q.Type === 'yes_no') {
                var ynRow = document.createElement('div');
                ynRow.className = 'yes-no-row';
                var ynName = 'cq_' + qId;

                (function(questionId, defaultVal) {
                    var yesOpt = document.createElement('div');
                    yesOpt.className = 'clarification-option';
                    var yesRadio = document.createElement('input');
                    yesRadio.type = 'radio'; yesRadio.name = ynName; yesRadio.value = 'true';
                    var yesLabel = document.createElement('span');
                    yesLabel.className = 'clarification-option-label';
                    yesLabel.textContent = 'Yes';
                    yesLabel.addEventListener('click', function() { yesRadio.checked = true; yesRadio.dispatchEvent(new Event('change')); });
                    yesOpt.appendChild(yesRadio); yesOpt.appendChild(yesLabel);

                    var noOpt = document.createElement('div');
                    noOpt.className = 'clarification-option';
                    var noRadio = document.createElement('input');
                    noRadio.type = 'radio'; noRadio.name = ynName; noRadio.value = 'false';
                    var noLabel = document.createElement('span');
                    noLabel.className = 'clarification-option-label';
                    noLabel.textContent = 'No';
                    noLabel.addEventListener('click', function() { noRadio.checked = true; noRadio.dispatchEvent(new Event('change')); });
                    noOpt.appendChild(noRadio); noOpt.appendChild(noLabel);

                    yesRadio.addEventListener('change', function() { formData[questionId] = 'true'; bridgeLog('clarification: yes_no qId=' + questionId + ' val=true'); updateSubmitState(); });
                    noRadio.addEventListener('change', function() { formData[questionId] = 'false'; bridgeLog('clarification: yes_no qId=' + questionId + ' val=false'); updateSubmitState(); });

                    if (defaultVal) {
                        if (defaultVal.toLowerCase() === 'true' || defaultVal.toLowerCase() === 'yes') {
                            yesRadio.checked = true; formData[questionId] = 'true';
                        } else {
                            noRadio.checked = true; formData[questionId] = 'false';
                        }
                    }

                    ynRow.appendChild(yesOpt);
                    ynRow.appendChild(noOpt);
                })(qId, q.DefaultValue);

                qDiv.appendChild(ynRow);

            } else if (q.Type === 'text') {
                (function(questionId, defaultVal) {
                    var textInput = document.createElement('textarea');
                    textInput.className = 'clarification-text-input';
                    textInput.rows = 2;
                    if (defaultVal) {
                        textInput.value = defaultVal;
                        formData[questionId] = defaultVal;
                    }
                    textInput.addEventListener('input', function() {
                        formData[questionId] = textInput.value;
                        bridgeLog('clarification: text input qId=' + questionId + ' len=' + textInput.value.length);
                        updateSubmitState();
                    });
                    qDiv.appendChild(textInput);
                })(qId, q.DefaultValue);

            } else if (q.Type === 'component_selection') {
                (function(questionId, hint) {
                    // Hint label
                    if (hint) {
                        var hintDiv = document.createElement('div');
                        hintDiv.className = 'clarification-context';
                        hintDiv.textContent = hint;
                        qDiv.appendChild(hintDiv);
                    }

                    // Status label
                    var statusDiv = document.createElement('div');
                    statusDiv.className = 'clarification-context';
                    statusDiv.textContent = 'No components selected';
                    statusDiv.id = 'cs-status-' + questionId;

                    // Capture button
                    var captureBtn = document.createElement('button');
                    captureBtn.className = 'clarification-btn clarification-btn-submit';
                    captureBtn.textContent = 'Capture Selection';
                    captureBtn.style.marginTop = '4px';
                    captureBtn.style.width = 'auto';
                    captureBtn.style.padding = '4px 16px';
                    captureBtn.addEventListener('click', function() {
                        // Request/response over the structured channel: C# captures the live canvas
                        // selection and resolves with { selectedCount, summary, graphData }. 15s timeout covers a
                        // large selection's graph-network build (well above the default 5s).
                        window.ant.request('captureSelection', { questionId: questionId }, 15000)
                            .then(function(result) {
                                var count = (result && result.selectedCount) || 0;
                                if (count > 0) {
                                    formData[questionId] = result.graphData;
                                    statusDiv.textContent = count + ' component(s) captured: ' + result.summary;
                                    statusDiv.style.color = '';
                                } else {
                                    statusDiv.textContent = 'No components selected on canvas. Please select components and try again.';
                                }
                                updateSubmitState();
                            })
                            .catch(function(err) {
                                statusDiv.textContent = 'Error capturing selection. Please try again.';
                                bridgeLog('captureSelection error: ' + (err && err.message));
                            });
                    });

                    qDiv.appendChild(captureBtn);
                    qDiv.appendChild(statusDiv);
                })(qId, q.ComponentSelectionHint);
            }

            bubble.appendChild(qDiv);
        }

        // Buttons
        var btnRow = document.createElement('div');
        btnRow.className = 'clarification-buttons';

        var skipBtn = document.createElement('button');
        skipBtn.className = 'clarification-btn clarification-btn-skip';
        skipBtn.textContent = 'Skip';
        skipBtn.addEventListener('click', function() {
            bridgeLog('clarification: skip clicked');
            submitBtn.disabled = true;
            skipBtn.disabled = true;
            window.ant.post('clarificationSkip');
        });

        var submitBtn = document.createElement('button');
        submitBtn.className = 'clarification-btn clarification-btn-submit';
        submitBtn.textContent = 'Submit';
        submitBtn.disabled = true;

        submitBtn.addEventListener('click', function() {
            if (submitBtn.disabled) return;
            submitBtn.disabled = true;
            skipBtn.disabled = true;

            // Collect answers
            var answers = {};
            for (var ai = 0; ai < questions.length; ai++) {
                var aq = questions[ai];
                var answer = { QuestionId: aq.Id, TextValue: null, SelectedOption: null, SelectedComponentsSchema: null };
                var val = formData[aq.Id];
                if (aq.Type === 'choice') {
                    if (otherSelected[aq.Id]) {
                        answer.TextValue = val || '';
                    } else {
                        answer.SelectedOption = val || '';
                    }
                } else if (aq.Type === 'component_selection') {
                    answer.SelectedComponentsSchema = val || null;
                    if (val) answer.TextValue = 'Components selected';
                } else {
                    answer.TextValue = val || '';
                }
                answers[aq.Id] = answer;
            }
            bridgeLog('clarification: submit clicked answerKeys=' + Object.keys(answers).join(','));
            window.ant.post('clarificationSubmit', answers);
        });

        btnRow.appendChild(skipBtn);
        btnRow.appendChild(submitBtn);
        bubble.appendChild(btnRow);
        container.appendChild(bubble);

        // Validation
        function updateSubmitState() {
            var allOk = true;
            var failedQId = null;
            for (var vi = 0; vi < questions.length; vi++) {
                var vq = questions[vi];
                if (!vq.Required) continue;
                var v = formData[vq.Id];
                if (vq.Type === 'component_selection') {
                    if (!v || v === '') { allOk = false; failedQId = vq.Id; break; }
                } else {
                    if (v === undefined || v === null || v === '') { allOk = false; failedQId = vq.Id; break; }
                }
            }
            submitBtn.disabled = !allOk;
            bridgeLog('clarification: updateSubmitState allOk=' + allOk + (failedQId ? ' failedQId=' + failedQId : ''));
        }
        updateSubmitState();
        // Align the preceding message (e.g. ""The AI has some clarifying
        // questions before proceeding."") to the top of the viewport, so it
        // shows above the form with the first question visible below it.
        var precedingMsgs = document.querySelectorAll('#messages-container .message-wrapper');
        var precedingMsg = precedingMsgs.length ? precedingMsgs[precedingMsgs.length - 1] : null;
        scrollElementIntoView(precedingMsg || bubble, 'start');
    }

    function removeClarificationForm() {
        document.getElementById('clarification-form').innerHTML = '';
    }

    // Register clarification on the structured window.ant channel. C# drives the form
    // via ant.dispatch('showClarification' / 'removeClarification', …); submit/skip post back and
    // component-selection capture uses ant.request — see renderClarificationForm above.
    window.ant.on('showClarification', function(p) {
        renderClarificationForm(p && p.questions, p && p.context);
    });
    window.ant.on('removeClarification', removeClarificationForm);

    // Welcome cards — C# pushes the active card set via the structured channel.
    window.ant.on('renderWelcomeCards', function(p) {
        window.renderWelcomeCards((p && p.cards) || []);
    });

    // ─── In-DOM header ───
    // Only wires up when the header DOM is present (FullWeb mode). In Hybrid mode the header
    // div doesn't exist, so this whole block no-ops and the Eto header drives the chrome.
    (function wireHeader() {
        var header = document.getElementById('app-header');
        if (!header) return;

        function onClick(id, type) {
            var el = document.getElementById(id);
            if (el) el.addEventListener('click', function(e) {
                e.preventDefault();
                e.stopPropagation();
                window.ant.post(type);
            });
        }
        onClick('hdr-newchat', 'newChat');
        // 'hdr-history' is owned by wireOverlays — it toggles the in-DOM history overlay.
        onClick('hdr-theme', 'toggleTheme');
        onClick('hdr-user', 'openUser');
        onClick('hdr-close', 'closeWindow');

        // Press on the header background (not on an icon button) → hand the move to the OS.
        // C# runs the native drag loop, so there's no per-frame messaging here (no jank).
        header.addEventListener('mousedown', function(e) {
            if (e.button !== 0) return;
            if (e.target.closest && e.target.closest('.hdr-icon')) return;
            window.ant.post('beginDrag');
        });
    })();

    // ─── Tooltips ───
    // A single shared tooltip element positioned by JS for every [data-tip] trigger, clamped inside
    // the window so labels near an edge (or wide ones) are never trimmed by the panel boundary. The
    // text is read at show time, so dynamically-updated tips (e.g. the theme toggle) just work.
    (function wireTooltips() {
        var tip = document.createElement('div');
        tip.id = 'ant-tooltip';
        document.body.appendChild(tip);
        var current = null;

        function hide() {
            if (!current) return;
            current = null;
            tip.classList.remove('show');
        }

        function position(el) {
            var r = el.getBoundingClientRect();
            var margin = 8, gap = 5;
            var vw = document.documentElement.clientWidth;
            var vh = document.documentElement.clientHeight;
            var tw = tip.offsetWidth, th = tip.offsetHeight;

            // Center on the trigger horizontally, then clamp both edges into the viewport.
            var left = r.left + r.width / 2 - tw / 2;
            if (left + tw > vw - margin) left = vw - margin - tw;
            if (left < margin) left = margin;

            // Prefer below the trigger; flip above when there isn't room below.
            var top = r.bottom + gap;
            if (top + th > vh - margin) top = r.top - gap - th;
            if (top < margin) top = margin;

            tip.style.left = Math.round(left) + 'px';
            tip.style.top = Math.round(top) + 'px';
        }

        function show(el) {
            var text = el.getAttribute('data-tip');
            if (!text) return;
            current = el;
            tip.textContent = text;
            tip.classList.add('show');
            position(el);
        }

        document.addEventListener('mouseover', function(e) {
            var el = e.target.closest ? e.target.closest('[data-tip]') : null;
            if (el && el !== current) show(el);
        });
        document.addEventListener('mouseout', function(e) {
            if (!current) return;
            // Only hide once the pointer actually leaves the active trigger (moving onto a child
            // SVG keeps relatedTarget inside it).
            var to = e.relatedTarget;
            if (!to || !current.contains(to)) hide();
        });
        // Any of these can move or replace the trigger — drop the tooltip rather than leave it stale.
        document.addEventListener('mousedown', hide, true);
        window.addEventListener('scroll', hide, true);
        window.addEventListener('resize', hide);
        window.addEventListener('blur', hide);
    })();

    // Image preview popup — mirrors wireTooltips but shows the session thumbnail (from
    // window.antThumbRegistry) for any file chip/badge/context-row carrying a matching id. Hidden
    // when the pointer leaves, or on any event that could move/replace the trigger.
    (function wireImagePreview() {
        var pop = document.createElement('div');
        pop.id = 'ant-image-preview';
        var img = document.createElement('img');
        pop.appendChild(img);
        document.body.appendChild(pop);
        var current = null;

        function hide() {
            if (!current) return;
            current = null;
            pop.classList.remove('show');
            img.removeAttribute('src');
        }

        function position(el) {
            var r = el.getBoundingClientRect();
            var margin = 8, gap = 6;
            var vw = document.documentElement.clientWidth;
            var vh = document.documentElement.clientHeight;
            var pw = pop.offsetWidth, ph = pop.offsetHeight;

            var left = r.left + r.width / 2 - pw / 2;
            if (left + pw > vw - margin) left = vw - margin - pw;
            if (left < margin) left = margin;

            // Prefer above the trigger (chips sit at the bottom of the composer); flip below if no room.
            var top = r.top - gap - ph;
            if (top < margin) top = r.bottom + gap;
            if (top + ph > vh - margin) top = Math.max(margin, vh - margin - ph);

            pop.style.left = Math.round(left) + 'px';
            pop.style.top = Math.round(top) + 'px';
        }

        function thumbFor(el) {
            var reg = window.antThumbRegistry || {};
            var id = el.getAttribute('data-thumb-id') || el.getAttribute('data-file-id');
            return (id && reg[id]) || null;
        }

        function show(el, url) {
            current = el;
            img.src = url;
            // Position once the image has dimensions so above/below flip is accurate.
            if (img.complete) { pop.classList.add('show'); position(el); }
            else img.onload = function() { if (current === el) { pop.classList.add('show'); position(el); } };
        }

        document.addEventListener('mouseover', function(e) {
            var el = e.target.closest ? e.target.closest('[data-thumb-id],[data-file-id]') : null;
            if (!el || el === current) return;
            var url = thumbFor(el);
            if (url) show(el, url); else hide();
        });
        document.addEventListener('mouseout', function(e) {
            if (!current) return;
            var to = e.relatedTarget;
            if (!to || !current.contains(to)) hide();
        });
        document.addEventListener('mousedown', hide, true);
        window.addEventListener('scroll', hide, true);
        window.addEventListener('resize', hide);
        window.addEventListener('blur', hide);
    })();

    // Selection badge — count + mode pushed from C#; thresholds mirror ChatHeaderPanel.PaintBadge.
    window.ant.on('setSelectionCount', function(p) {
        var badge = document.getElementById('hdr-badge');
        if (!badge) return;
        var count = (p && p.count) || 0;
        var mode = (p && p.mode) || 'Ask';
        if (count <= 0) { badge.style.display = 'none'; return; }
        badge.style.display = 'inline-flex';
        badge.textContent = count === 1 ? '1 object selected' : (count + ' objects selected');
        var color;
        if (mode === 'Ask' || mode === 'Build') {
            color = count <= 50 ? 'var(--badge-green)' : (count <= 70 ? 'var(--badge-orange)' : 'var(--badge-red)');
        } else {
            color = count < 30 ? 'var(--badge-green)' : (count <= 40 ? 'var(--badge-orange)' : 'var(--badge-red)');
        }
        badge.style.background = color;
    });

    // Logged-in indicator — toggles the green dot on the account icon.
    window.ant.on('setLoginState', function(p) {
        var dot = document.getElementById('hdr-user-dot');
        if (dot) dot.style.display = (p && p.loggedIn) ? 'block' : 'none';
    });

    // Theme mode — swaps the sun/moon icon and the toggle's tooltip (CSS vars handle colors).
    window.ant.on('setThemeMode', function(p) {
        var dark = !!(p && p.isDark);
        document.body.classList.toggle('dark', dark);
        var t = document.getElementById('hdr-theme');
        if (t) t.setAttribute('data-tip', dark ? 'Switch to light theme' : 'Switch to dark theme');
    });

    // ─── In-DOM composer ───
    // Self-gates: only wires up when #composer is present (FullWeb + webInput). In every other
    // mode the composer DOM is absent, so this whole block no-ops and the Eto input panel drives
    // the input. SlashCommandHistory stays in C#; JS keeps only a lightweight nav-state mirror so
    // the Up/Down preventDefault decision can be made synchronously (the bridge is async).
    (function wireComposer() {
        var composer = document.getElementById('composer');
        if (!composer) return;

        var input = document.getElementById('composer-input');
        var sendBtn = document.getElementById('composer-send');
        var wrap = document.getElementById('composer-input-wrap');
        var attachBtn = document.getElementById('composer-attach');
        var captureBtn = document.getElementById('composer-capture');
        var filesBox = document.getElementById('composer-files');
        var contextBox = document.getElementById('composer-context');
        var pluginRow = document.getElementById('composer-plugins');
        var plugChips = document.getElementById('plug-chips');
        var plugAdd = document.getElementById('plug-add');
        var modeButtons = composer.querySelectorAll('.composer-mode');
        var devMode = composer.getAttribute('data-dev') === '1';

        var placeholders = {
            Ask: 'Ask questions or get help with planning...',
            Build: 'Describe what to build — components, connections, scripts...',
            Dev: 'Type a slash command (e.g. /unittest --sdk)...'
        };

        var currentMode = 'Ask';
        var processing = false;
        var navigating = false;    // mirrors C# slash-history nav state for the sync preventDefault
        var suppressInput = false; // true while we set .value programmatically (recall/reset/setText)

        function autoGrow() {
            input.style.height = 'auto';
            input.style.height = Math.min(150, Math.max(22, input.scrollHeight)) + 'px';
        }

        function setMode(mode) {
            currentMode = mode;
            for (var i = 0; i < modeButtons.length; i++) {
                modeButtons[i].classList.toggle('active', modeButtons[i].getAttribute('data-mode') === mode);
            }
            input.placeholder = placeholders[mode] || 'Ask Ant anything...';
        }

        function applyRecall(text) {
            suppressInput = true;
            input.value = text || '';
            suppressInput = false;
            autoGrow();
            try { input.selectionStart = input.selectionEnd = input.value.length; } catch (e) {}
        }

        function send() {
            if (processing) return;
            var text = (input.value || '').replace(/^\s+|\s+$/g, '');
            if (!text) return;
            window.ant.post('submitPrompt', { text: text, mode: currentMode });
            // Clear immediately — C# echoes the user bubble; matches Eto ResetInput-on-send.
            suppressInput = true;
            input.value = '';
            suppressInput = false;
            autoGrow();
            navigating = false;
        }

        for (var mi = 0; mi < modeButtons.length; mi++) {
            (function(btn) {
                btn.addEventListener('click', function() {
                    if (processing) return;
                    var mode = btn.getAttribute('data-mode');
                    setMode(mode);
                    window.ant.post('modeChange', { mode: mode });
                    try { input.focus(); } catch (e) {}
                });
            })(modeButtons[mi]);
        }

        sendBtn.addEventListener('click', function() {
            if (processing) {
                // Stop mode: the button is showing the red stop square. Cancel the in-flight
                // command and disable until C# clears processing (setComposerProcessing(false)).
                window.ant.post('cancelCommand', {});
                sendBtn.disabled = true;
                return;
            }
            send();
        });

        // Clicking the padding around the box focuses the text area.
        wrap.addEventListener('mousedown', function(e) {
            if (e.target === wrap) { e.preventDefault(); try { input.focus(); } catch (ex) {} }
        });
        input.addEventListener('focus', function() { wrap.classList.add('focused'); });
        input.addEventListener('blur', function() { wrap.classList.remove('focused'); });

        input.addEventListener('input', function() {
            // A genuine edit (not a programmatic set) ends any history-recall sequence.
            if (!suppressInput && navigating) { navigating = false; window.ant.post('historyReset'); }
            autoGrow();
        });

        input.addEventListener('keydown', function(e) {
            // Never act on keys delivered mid-IME-composition (this guard just
            // prevents Enter from sending while a CJK candidate is open).
            if (e.isComposing || e.keyCode === 229) return;

            if (devMode) {
                if (e.key === 'ArrowUp') {
                    var multiline = (input.value || '').indexOf('\n') >= 0;
                    if (!multiline || navigating) {
                        e.preventDefault();
                        window.ant.request('historyPrev', { draft: input.value || '' })
                            .then(function(r) {
                                if (r && r.text !== null && r.text !== undefined) {
                                    applyRecall(r.text);
                                    navigating = true;
                                }
                            }).catch(function() {});
                        return;
                    }
                } else if (e.key === 'ArrowDown') {
                    if (navigating) {
                        e.preventDefault();
                        window.ant.request('historyNext', {})
                            .then(function(r) {
                                if (r && r.text !== null && r.text !== undefined) applyRecall(r.text);
                                if (r && r.exited) navigating = false;
                            }).catch(function() {});
                        return;
                    }
                }
            }

            if (e.key === 'Enter' && !e.shiftKey) {
                e.preventDefault();
                send();
            } else if (e.key === 'Escape') {
                e.preventDefault();
                window.ant.post('composerEscape');
            }
        });

        // Clipboard image paste. The browser hands us the image bytes directly — no OS
        // clipboard round-trip — so a screenshot / 'Copy image' pastes straight through. We send the
        // data URL over the chunked transport (auto-split for big images); C# decodes it to a temp PNG
        // and feeds the SAME upload pipeline as the Eto path. Non-image (text) pastes fall through to
        // the textarea's native paste. OS-file paths / drag-drop stay native.
        input.addEventListener('paste', function(e) {
            if (processing) return;
            var cd = e.clipboardData;
            var items = (cd && cd.items) || [];
            var imageItem = null;
            for (var i = 0; i < items.length; i++) {
                if (items[i].kind === 'file' && items[i].type && items[i].type.indexOf('image/') === 0) {
                    imageItem = items[i];
                    break;
                }
            }
            // Fallback: some engines expose the image only via clipboardData.files, not .items.
            var file = imageItem ? imageItem.getAsFile() : null;
            if (!file && cd && cd.files) {
                for (var fi = 0; fi < cd.files.length; fi++) {
                    if (cd.files[fi].type && cd.files[fi].type.indexOf('image/') === 0) { file = cd.files[fi]; break; }
                }
            }
            if (!file) return;                // not an image → let the normal text paste happen
            e.preventDefault();
            if (file.size > MAX_UPLOAD_BYTES) {  // don't base64 a huge image into WebView memory
                window.ant.post('attachRejected', { name: file.name || 'pasted image', reason: 'too-large' });
                return;
            }
            var reader = new FileReader();
            reader.onload = function() {
                window.ant.post('pasteImage', { dataUrl: reader.result, mime: file.type || 'image/png' });
            };
            reader.onerror = function() {
                window.ant.post('clienterror', { where: 'pasteImage', message: 'FileReader failed' });
            };
            reader.readAsDataURL(file);
        });

        // ─── Native attachments + file chips ───
        // Paperclip → OS file picker; camera → Rhino viewport capture. Both are native (C# owns the
        // dialog / Rhino capture); the composer just posts the intent.
        if (attachBtn) attachBtn.addEventListener('click', function() { if (!processing) window.ant.post('pickFiles'); });
        if (captureBtn) captureBtn.addEventListener('click', function() { if (!processing) window.ant.post('captureViewport'); });

        // Renders the file-chip strip + 'N files in conversation context' pill from pushed state.
        // Partition mirrors the Eto ChatInputPanel: pending files → chips; promoted (in-context,
        // uploaded, not expired) → counted on the pill.
        function renderFiles(payload) {
            if (!filesBox || !contextBox) return;
            filesBox.innerHTML = '';
            contextBox.innerHTML = '';
            var list = (payload && payload.files) || [];
            var pending = [], contextCount = 0;
            for (var i = 0; i < list.length; i++) {
                var f = list[i];
                if (f.inContext) { if (f.uploaded && !f.expired) contextCount++; }
                else pending.push(f);
            }
            for (var j = 0; j < pending.length; j++) {
                (function(f) {
                    var chip = document.createElement('div');
                    chip.className = 'cfile-chip' + (f.error ? ' error' : '');
                    // Drives the hover image preview (wireImagePreview): resolves a thumbnail by key
                    // from thumbRegistry. No-op for non-images / files without a thumbnail.
                    if (f.key) chip.setAttribute('data-thumb-id', f.key);
                    if (f.uploading) {
                        var sp = document.createElement('span'); sp.className = 'cfile-spinner'; chip.appendChild(sp);
                    } else if (f.error) {
                        var ex = document.createElement('span'); ex.textContent = '⚠'; chip.appendChild(ex);
                    } else {
                        var ck = document.createElement('span'); ck.className = 'cfile-check'; ck.textContent = '✓'; chip.appendChild(ck);
                    }
                    var nm = document.createElement('span'); nm.className = 'cfile-name';
                    nm.textContent = f.name || 'file';
                    chip.appendChild(nm);
                    if (f.error && f.errorMessage) chip.title = f.errorMessage;
                    if (!f.uploading) {
                        var rm = document.createElement('span'); rm.className = 'cfile-remove';
                        rm.textContent = '×'; rm.setAttribute('aria-label', 'Remove file');
                        rm.addEventListener('click', function() { window.ant.post('removeFile', { key: f.key }); });
                        chip.appendChild(rm);
                    }
                    filesBox.appendChild(chip);
                })(pending[j]);
            }
            if (contextCount > 0) {
                var pill = document.createElement('div');
                pill.className = 'ccontext-pill';
                pill.title = 'Click to manage files';
                var cnt = document.createElement('span'); cnt.className = 'ccontext-count'; cnt.textContent = contextCount;
                var lbl = document.createElement('span');
                lbl.textContent = (contextCount === 1 ? 'file' : 'files') + ' in conversation context';
                pill.appendChild(cnt); pill.appendChild(lbl);
                var svgNs = 'http://www.w3.org/2000/svg';
                var chev = document.createElementNS(svgNs, 'svg');
                chev.setAttribute('viewBox', '0 0 16 16');
                var poly = document.createElementNS(svgNs, 'polyline');
                poly.setAttribute('class', 'stroke');
                poly.setAttribute('points', '4 6 8 10 12 6');
                chev.appendChild(poly);
                pill.appendChild(chev);
                // Click is handled by wireOverlays via delegation on #composer-context,
                // which toggles the in-DOM context-files overlay.
                contextBox.appendChild(pill);
            }
        }
        window.ant.on('setFileChips', renderFiles);
        window.ant.on('clearFileChips', function() {
            if (filesBox) filesBox.innerHTML = '';
            if (contextBox) contextBox.innerHTML = '';
        });

        // Image preview thumbnails for the current session, keyed by file key / FileId. Pushed by
        // C# (ChatWebViewPanel.SetFileThumbnails) as a full-map replace; consumed by wireImagePreview
        // to show a hover popup over any [data-thumb-id]/[data-file-id] element with a matching entry.
        window.antThumbRegistry = {};
        window.ant.on('setFileThumbnails', function(p) {
            window.antThumbRegistry = (p && p.map) || {};
        });

        // OS file drag-drop. The browser hands us the dropped File objects directly, so we
        // read their bytes (FileReader) and ship them over the bridge — the SAME path as paste, no
        // native OS drop target / real-path plumbing needed. We must preventDefault on dragover or the
        // WebView would navigate to the dropped file. Only react when actual files are being dragged.
        function dragHasFiles(e) {
            var t = e.dataTransfer && e.dataTransfer.types;
            if (!t) return false;
            for (var i = 0; i < t.length; i++) if (t[i] === 'Files') return true;
            return false;
        }
        // Mirrors the backend's [RequestSizeLimit]; files above this are rejected BEFORE the base64
        // read so a huge drop/paste can't be fully encoded into WebView memory first.
        var MAX_UPLOAD_BYTES = 10 * 1024 * 1024;
        function readDrop(fileList) {
            // Drop oversized files up front (cheap size peek — no read) and report them so the host
            // shows an error chip. Only the survivors are read into data URLs and shipped.
            var valid = [];
            for (var k = 0; k < fileList.length; k++) {
                if (fileList[k].size > MAX_UPLOAD_BYTES) {
                    window.ant.post('attachRejected', { name: fileList[k].name || 'file', reason: 'too-large' });
                } else {
                    valid.push(fileList[k]);
                }
            }
            var out = [];
            var remaining = valid.length;
            if (!remaining) return;
            for (var i = 0; i < valid.length; i++) {
                (function(f) {
                    var reader = new FileReader();
                    reader.onload = function() {
                        out.push({ name: f.name || 'file', dataUrl: reader.result });
                        if (--remaining === 0) window.ant.post('dropFiles', { files: out });
                    };
                    reader.onerror = function() {
                        if (--remaining === 0 && out.length) window.ant.post('dropFiles', { files: out });
                    };
                    reader.readAsDataURL(f);
                })(valid[i]);
            }
        }
        document.addEventListener('dragover', function(e) {
            if (!dragHasFiles(e)) return;
            e.preventDefault();
            if (!processing) composer.classList.add('drag-over');
        });
        document.addEventListener('dragleave', function(e) {
            if (e.relatedTarget === null) composer.classList.remove('drag-over');
        });
        document.addEventListener('drop', function(e) {
            if (!dragHasFiles(e)) return;
            e.preventDefault();
            composer.classList.remove('drag-over');
            if (processing) return;
            if (e.dataTransfer && e.dataTransfer.files && e.dataTransfer.files.length) readDrop(e.dataTransfer.files);
        });

        // ─── Plugin selector chip row ───
        // chips render the active selection. The catalog + selection live in C# (ChatInputPanel) —
        // JS only renders pushed state and posts removals. The +Add button is owned by wireOverlays
        // — it toggles the in-DOM plugin picker overlay.
        function renderPlugins(payload) {
            if (!pluginRow || !plugChips) return;
            pluginRow.classList.toggle('has-plugins', !!(payload && payload.hasPlugins));
            plugChips.innerHTML = '';
            var plugins = (payload && payload.plugins) || [];
            for (var i = 0; i < plugins.length; i++) {
                (function(p) {
                    var chip = document.createElement('div'); chip.className = 'plug-chip';
                    var dot = document.createElement('span'); dot.className = 'plug-dot';
                    dot.style.backgroundColor = p.color || '#888';
                    chip.appendChild(dot);
                    var nm = document.createElement('span'); nm.textContent = p.name || '';
                    chip.appendChild(nm);
                    var rm = document.createElement('span'); rm.className = 'plug-remove';
                    rm.textContent = '×'; rm.setAttribute('aria-label', 'Remove plugin');
                    rm.addEventListener('click', function() { window.ant.post('removePlugin', { id: p.id }); });
                    chip.appendChild(rm);
                    plugChips.appendChild(chip);
                })(plugins[i]);
            }
        }
        window.ant.on('setSelectedPlugins', renderPlugins);

        // ─── C# -> JS pushes (no-op unless the form drives them) ───
        window.ant.on('setComposerProcessing', function(p) {
            processing = !!(p && p.processing);
            input.disabled = processing;
            // Morph send <-> stop instead of disabling: the send button stays clickable while
            // processing and acts as Stop (red square). When processing clears it reverts to send.
            sendBtn.disabled = false;
            sendBtn.classList.toggle('is-stop', processing);
            sendBtn.setAttribute('data-tip', processing ? 'Stop' : 'Send message');
            sendBtn.setAttribute('aria-label', processing ? 'Stop' : 'Send message');
            if (attachBtn) attachBtn.disabled = processing;
            if (captureBtn) captureBtn.disabled = processing;
            if (!processing) setTimeout(function() { try { input.focus(); } catch (e) {} }, 0);
        });
        window.ant.on('resetComposer', function() {
            suppressInput = true; input.value = ''; suppressInput = false;
            autoGrow(); navigating = false;
        });
        window.ant.on('focusComposer', function() { try { input.focus(); } catch (e) {} });
        window.ant.on('setComposerText', function(p) {
            applyRecall((p && p.text) || '');
            try { input.focus(); } catch (e) {}
        });
        window.ant.on('setComposerMode', function(p) { if (p && p.mode) setMode(p.mode); });

        // Admin status is resolved from the backend AFTER this HTML is first built (the chat window
        // is built once per Rhino session and only hidden/shown thereafter), so the dev-mode toggle
        // is added/removed live here when C# pushes the resolved state. No-op when unchanged, so a
        // non-admin (the normal case) never sees any change.
        window.ant.on('setDevMode', function(p) {
            var enable = !!(p && p.enabled);
            if (enable === devMode) return;
            devMode = enable;
            composer.setAttribute('data-dev', enable ? '1' : '0');
            var modesWrap = composer.getElementsByClassName('composer-modes')[0];
            if (!modesWrap) return;
            var existing = null, btns = modesWrap.getElementsByClassName('composer-mode');
            for (var i = 0; i < btns.length; i++) {
                if (btns[i].getAttribute('data-mode') === 'Dev') { existing = btns[i]; break; }
            }
            if (enable && !existing) {
                var b = document.createElement('button');
                b.className = 'composer-mode';
                b.type = 'button';
                b.setAttribute('data-mode', 'Dev');
                b.textContent = 'Dev';
                b.addEventListener('click', function() {
                    if (processing) return;
                    setMode('Dev');
                    window.ant.post('modeChange', { mode: 'Dev' });
                    try { input.focus(); } catch (e) {}
                });
                modesWrap.appendChild(b);
            } else if (!enable && existing) {
                // Dev mode revoked (e.g. sign-out): fall back to Ask if it was the active mode.
                if (currentMode === 'Dev') { setMode('Ask'); window.ant.post('modeChange', { mode: 'Ask' }); }
                existing.parentNode.removeChild(existing);
            }
            // setMode() iterates this collection, so refresh it after add/remove.
            modeButtons = composer.getElementsByClassName('composer-mode');
        });

        autoGrow();
    })();

    // ─── In-DOM overlays: history, context-files, plugin picker ───
    // Replaces the three borderless Eto popup Forms (ChatHistoryDropdown / ContextFilesDropdown /
    // PluginSelectorPopup). JS owns open/close + click-outside dismiss; C# supplies the data
    // (setHistory / setContextFiles / setPluginCatalog) and handles item actions over the bridge.
    // Self-gates on the presence of the trigger DOM, so it no-ops in Hybrid (no header/composer).
    (function wireOverlays() {
        var historyTrigger = document.getElementById('hdr-history');
        var pluginTrigger = document.getElementById('plug-add');
        var healthTrigger = document.getElementById('hdr-health');
        var contextBox = document.getElementById('composer-context');
        var composer = document.getElementById('composer');
        if (!historyTrigger && !pluginTrigger && !contextBox && !healthTrigger) return;

        var backdrop = document.createElement('div');
        backdrop.id = 'overlay-backdrop';
        document.body.appendChild(backdrop);

        function makeOverlay(id) {
            var el = document.createElement('div');
            el.id = id; el.className = 'ant-overlay';
            document.body.appendChild(el);
            return el;
        }
        var ovHistory = makeOverlay('ov-history');
        var ovContext = makeOverlay('ov-context');
        var ovPlugins = makeOverlay('ov-plugins');
        var ovHealth = makeOverlay('ov-health');

        var openName = null;
        var pluginQuery = '';
        // Backend-health state, pushed by the C# poller via setBackendHealth.
        var healthData = null;     // last snapshot { status, ant:{status}, llm:{status, provider} }
        var healthAt = 0;          // Date.now() of last push, for the Updated-Xs-ago footer
        var healthFootTimer = null;

        function hideAll() {
            ovHistory.classList.remove('open');
            ovContext.classList.remove('open');
            ovPlugins.classList.remove('open');
            ovHealth.classList.remove('open');
            backdrop.classList.remove('open');
            if (healthFootTimer) { clearInterval(healthFootTimer); healthFootTimer = null; }
            openName = null;
        }
        // Anchor a composer-relative overlay just above the composer (bottom-left / -right). Falls
        // back to a fixed offset if the composer isn't present.
        function anchorAboveComposer(el, side) {
            if (composer) {
                var r = composer.getBoundingClientRect();
                el.style.bottom = (window.innerHeight - r.top + 6) + 'px';
            } else {
                el.style.bottom = '72px';
            }
            if (side === 'right') { el.style.right = '10px'; el.style.left = 'auto'; }
            else { el.style.left = '8px'; el.style.right = 'auto'; }
        }
        // Anchor the health popover just below the header, aligned to the right icon group.
        function anchorUnderHeader(el) {
            var hdr = document.getElementById('app-header');
            el.style.top = (hdr ? hdr.getBoundingClientRect().bottom + 4 : 40) + 'px';
            el.style.right = '8px'; el.style.left = 'auto'; el.style.bottom = 'auto';
        }
        function capWord(s) { s = s || 'unknown'; return s.charAt(0).toUpperCase() + s.slice(1); }
        function healthSummaryText(overall) {
            if (overall === 'operational') return 'All systems operational';
            if (overall === 'degraded') return 'Some services degraded';
            if (overall === 'down') return 'Backend unavailable';
            return 'Status unknown';
        }
        function updatedAgoText() {
            if (!healthAt) return '';
            var s = Math.max(0, Math.round((Date.now() - healthAt) / 1000));
            if (s < 60) return 'Updated ' + s + 's ago';
            return 'Updated ' + Math.floor(s / 60) + 'm ago';
        }
        function healthRow(label, status) {
            return '<div class=""health-row""><span>' + label + '</span>'
                + '<span class=""hr-status""><span class=""hr-dot st-' + escapeHtml(status) + '""></span>'
                + escapeHtml(capWord(status)) + '</span></div>';
        }
        function renderHealth() {
            if (!ovHealth.classList.contains('open')) return;
            if (!healthData) { ovHealth.innerHTML = '<div class=""ov-loading"">Checking…</div>'; return; }
            var ant = (healthData.ant && healthData.ant.status) || 'unknown';
            var llm = (healthData.llm && healthData.llm.status) || 'unknown';
            var antMsg = (ant === 'down')
                ? 'Unable to reach the Ant backend. Chat and AI features are unavailable.'
                : '';
            var antMsgHtml = antMsg ? '<div class=""health-msg"">' + antMsg + '</div>' : '';
            var llmMsg = (healthData.llm && healthData.llm.message) || '';
            var llmMsgHtml = llmMsg ? '<div class=""health-msg"">' + escapeHtml(llmMsg) + '</div>' : '';
            ovHealth.innerHTML =
                '<div class=""health-summary"">' + healthSummaryText(healthData.status) + '</div>'
                + healthRow('Ant backend', ant)
                + antMsgHtml
                + healthRow('LLM provider', llm)
                + llmMsgHtml
                + '<div class=""health-foot"" id=""health-updated"">' + updatedAgoText() + '</div>';
        }
        function open(name) {
            hideAll();
            openName = name;
            backdrop.classList.add('open');
            if (name === 'health') {
                anchorUnderHeader(ovHealth);
                ovHealth.classList.add('open');
                renderHealth();
                healthFootTimer = setInterval(function() {
                    var f = document.getElementById('health-updated');
                    if (f) f.textContent = updatedAgoText();
                }, 1000);
            } else if (name === 'history') {
                ovHistory.innerHTML = '<div class=""ov-loading"">Loading…</div>';
                ovHistory.classList.add('open');
                window.ant.post('openHistory');
            } else if (name === 'contextFiles') {
                ovContext.innerHTML = '<div class=""ov-loading"">Loading…</div>';
                anchorAboveComposer(ovContext, 'right');
                ovContext.classList.add('open');
                window.ant.post('openContextFiles');
            } else if (name === 'plugins') {
                pluginQuery = '';
                ovPlugins.innerHTML = '<div class=""ov-loading"">Loading…</div>';
                anchorAboveComposer(ovPlugins, 'left');
                ovPlugins.classList.add('open');
                window.ant.post('openPluginPicker');
            }
        }
        function toggle(name) { if (openName === name) hideAll(); else open(name); }

        backdrop.addEventListener('click', hideAll);
        // Capture phase so this runs BEFORE the composer textarea's own Escape handler (which would
        // otherwise close the whole window): when an overlay is open, Escape dismisses it and stops there.
        document.addEventListener('keydown', function(e) {
            if (e.key === 'Escape' && openName) { e.preventDefault(); e.stopPropagation(); hideAll(); }
        }, true);

        if (historyTrigger) historyTrigger.addEventListener('click', function(e) {
            e.preventDefault(); e.stopPropagation(); toggle('history');
        });
        if (healthTrigger) healthTrigger.addEventListener('click', function(e) {
            e.preventDefault(); e.stopPropagation(); toggle('health');
        });
        // C# poller pushes a fresh snapshot (or a synthetic Down on failure) every ~30s.
        // Always recolour the dot; re-render the popover only if it's open.
        window.ant.on('setBackendHealth', function(p) {
            healthData = p || null;
            healthAt = Date.now();
            if (healthTrigger) {
                healthTrigger.classList.remove('st-degraded', 'st-down', 'st-unknown');
                var st = (p && p.status) || 'unknown';
                if (st === 'degraded') healthTrigger.classList.add('st-degraded');
                else if (st === 'down') healthTrigger.classList.add('st-down');
                else if (st !== 'operational') healthTrigger.classList.add('st-unknown');
            }
            renderHealth();
        });
        if (pluginTrigger) pluginTrigger.addEventListener('click', function(e) {
            e.preventDefault(); e.stopPropagation(); toggle('plugins');
        });
        if (contextBox) contextBox.addEventListener('click', function(e) {
            if (e.target.closest && e.target.closest('.ccontext-pill')) {
                e.preventDefault(); e.stopPropagation(); toggle('contextFiles');
            }
        });

        // ── History (grouped by time, delete per item) ──
        function timeAgo(iso) {
            var d = new Date(iso), diff = (Date.now() - d.getTime()) / 1000;
            if (diff < 60) return 'Just now';
            if (diff < 3600) return Math.floor(diff / 60) + 'm ago';
            if (diff < 86400) return Math.floor(diff / 3600) + 'h ago';
            if (diff < 604800) return Math.floor(diff / 86400) + 'd ago';
            return d.toLocaleDateString(undefined, { month: 'short', day: 'numeric' });
        }
        function groupOf(iso) {
            var t = new Date(iso).getTime(), now = new Date();
            var startToday = new Date(now.getFullYear(), now.getMonth(), now.getDate()).getTime();
            if (t >= startToday) return 'Today';
            if (t >= startToday - 86400000) return 'Yesterday';
            if (t >= startToday - 7 * 86400000) return 'This Week';
            return 'Older';
        }
        window.ant.on('setHistory', function(p) {
            var items = (p && p.items) || [];
            if (!items.length) { ovHistory.innerHTML = '<div class=""ov-empty"">No previous conversations</div>'; return; }
            var order = ['Today', 'Yesterday', 'This Week', 'Older'], groups = {};
            for (var i = 0; i < items.length; i++) {
                var g = groupOf(items[i].lastMessageAt);
                (groups[g] = groups[g] || []).push(items[i]);
            }
            var scroll = document.createElement('div'); scroll.className = 'ant-overlay-scroll';
            order.forEach(function(g) {
                if (!groups[g]) return;
                var h = document.createElement('div'); h.className = 'ovh-group'; h.textContent = g; scroll.appendChild(h);
                groups[g].forEach(function(it) {
                    var row = document.createElement('div'); row.className = 'ovh-item';
                    var title = document.createElement('div'); title.className = 'ovh-title';
                    title.textContent = (it.title || 'Untitled conversation').replace(/[\r\n]+/g, ' ').trim();
                    var sub = document.createElement('div'); sub.className = 'ovh-sub';
                    sub.textContent = timeAgo(it.lastMessageAt) + ' · ' + (it.messageCount || 0) + ' messages';
                    var del = document.createElement('div'); del.className = 'ovh-del';
                    del.innerHTML = '<svg viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><polyline points=""3 6 5 6 21 6""/><path d=""M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6m3 0V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2""/><line x1=""10"" y1=""11"" x2=""10"" y2=""17""/><line x1=""14"" y1=""11"" x2=""14"" y2=""17""/></svg>';
                    del.setAttribute('aria-label', 'Delete conversation');
                    del.addEventListener('click', function(ev) { ev.stopPropagation(); window.ant.post('deleteConversation', { id: it.id }); });
                    row.appendChild(title); row.appendChild(sub); row.appendChild(del);
                    row.addEventListener('click', function() { hideAll(); window.ant.post('selectConversation', { id: it.id }); });
                    scroll.appendChild(row);
                });
            });
            ovHistory.innerHTML = ''; ovHistory.appendChild(scroll);
        });

        // ── Context files (name + size + 7-day TTL + remove) ──
        function fmtBytes(b) {
            if (b < 1024) return b + ' B';
            if (b < 1048576) return (b / 1024).toFixed(1) + ' KB';
            return (b / 1048576).toFixed(1) + ' MB';
        }
        function ttlLabel(iso) {
            var expires = new Date(iso).getTime() + 7 * 86400000;
            var days = Math.ceil((expires - Date.now()) / 86400000);
            if (days <= 0) return 'expires today';
            if (days === 1) return 'expires in 1 day';
            return 'expires in ' + days + ' days';
        }
        window.ant.on('setContextFiles', function(p) {
            var files = (p && p.files) || [];
            ovContext.innerHTML = '';
            var head = document.createElement('div'); head.className = 'ovc-header';
            var ht = document.createElement('span'); ht.textContent = 'Conversation context';
            var hc = document.createElement('span'); hc.className = 'ovc-count';
            hc.textContent = files.length === 1 ? '1 file' : files.length + ' files';
            head.appendChild(ht); head.appendChild(hc); ovContext.appendChild(head);
            if (!files.length) {
                var em = document.createElement('div'); em.className = 'ov-empty';
                em.textContent = 'No files in this conversation'; ovContext.appendChild(em); return;
            }
            var scroll = document.createElement('div'); scroll.className = 'ant-overlay-scroll';
            files.forEach(function(f) {
                var row = document.createElement('div'); row.className = 'ovc-row';
                // Hover image preview for files attached this session (matched by FileId in the
                // thumbnail registry); restored/older files have no entry → no preview.
                if (f.id) row.setAttribute('data-thumb-id', f.id);
                var nm = document.createElement('span'); nm.className = 'ovc-name'; nm.textContent = f.name || '(unnamed)';
                var meta = document.createElement('span'); meta.className = 'ovc-meta';
                meta.textContent = fmtBytes(f.size || 0) + ' · ' + (f.expired ? 'expired' : ttlLabel(f.uploadedAt));
                var rm = document.createElement('span'); rm.className = 'ovc-remove'; rm.textContent = '×';
                rm.setAttribute('aria-label', 'Remove file from context');
                rm.addEventListener('click', function() { window.ant.post('deleteContextFile', { id: f.id }); });
                row.appendChild(nm); row.appendChild(meta); row.appendChild(rm);
                scroll.appendChild(row);
            });
            ovContext.appendChild(scroll);
        });

        // ── Plugin picker (search + checkbox rows; selection toggles post to C#) ──
        var allPlugins = [];
        function renderPluginPicker() {
            ovPlugins.innerHTML = '';
            var search = document.createElement('input'); search.className = 'ovp-search';
            search.type = 'text'; search.placeholder = 'Search plugins...'; search.value = pluginQuery;
            var scroll = document.createElement('div'); scroll.className = 'ant-overlay-scroll';
            var footer = document.createElement('div'); footer.className = 'ovp-footer';
            var count = document.createElement('div'); count.className = 'ovp-count';
            var explain = document.createElement('div'); explain.className = 'ovp-explain';
            // Only worth explaining the split when at least one plugin is deeply supported.
            var anyDeep = allPlugins.some(function(pl) { return pl.deep; });
            footer.appendChild(count);
            if (anyDeep) {
                explain.innerHTML = '<b>Deep knowledge:</b> Ant is specifically trained on these plugins for stronger, more reliable results. Other plugins rely on general AI knowledge.';
                footer.appendChild(explain);
            }

            // Build a single picker row. Only rows that supply a `note` (currently just the
            // Ladybug Tools umbrella, whose sub-plugins split across deep/general support) get an
            // ⓘ marker; hovering it shows the note via the shared #ant-tooltip (document-
            // delegated, viewport-clamped).
            function makeRow(pl) {
                var row = document.createElement('div'); row.className = 'ovp-row' + (pl.selected ? ' checked' : '');
                var ck = document.createElement('span'); ck.className = 'ovp-check'; ck.textContent = pl.selected ? '✓' : '';
                var dot = document.createElement('span'); dot.className = 'ovp-dot'; dot.style.backgroundColor = pl.color || '#888';
                var nm = document.createElement('span'); nm.className = 'ovp-name'; nm.textContent = pl.name || '';
                row.appendChild(ck); row.appendChild(dot); row.appendChild(nm);
                if (pl.note) {
                    var info = document.createElement('span'); info.className = 'ovp-info'; info.textContent = 'i';
                    info.setAttribute('data-tip', pl.note);
                    // The marker is informational only — never toggle selection from it.
                    info.addEventListener('click', function(e) { e.stopPropagation(); });
                    row.appendChild(info);
                }
                row.addEventListener('click', function() {
                    pl.selected = !pl.selected;
                    window.ant.post('togglePlugin', { id: pl.id, selected: pl.selected });
                    paintRows();
                });
                return row;
            }

            function paintRows() {
                scroll.innerHTML = '';
                var q = pluginQuery.toLowerCase(), selCount = 0;
                var deep = [], rest = [];
                allPlugins.forEach(function(pl) {
                    if (pl.selected) selCount++;
                    if (q && (pl.name || '').toLowerCase().indexOf(q) < 0) return;
                    (pl.deep ? deep : rest).push(pl);
                });
                function section(label, list) {
                    if (!list.length) return;
                    var head = document.createElement('div'); head.className = 'ovp-group-head'; head.textContent = label;
                    scroll.appendChild(head);
                    list.forEach(function(pl) { scroll.appendChild(makeRow(pl)); });
                }
                // Only label the groups when there's actually a deep-support set to set apart.
                if (deep.length) {
                    section('✦ Deep knowledge', deep);
                    section('General AI knowledge', rest);
                } else {
                    rest.forEach(function(pl) { scroll.appendChild(makeRow(pl)); });
                }
                count.textContent = selCount ? selCount + ' selected' : '';
                // Hide the footer entirely only when there's nothing to show (no selection
                // and no deep-support explainer); otherwise the explainer keeps it visible.
                footer.style.display = (selCount || anyDeep) ? '' : 'none';
            }
            search.addEventListener('input', function() { pluginQuery = search.value || ''; paintRows(); });
            ovPlugins.appendChild(search); ovPlugins.appendChild(scroll); ovPlugins.appendChild(footer);
            paintRows();
            setTimeout(function() { try { search.focus(); } catch (e) {} }, 0);
        }
        window.ant.on('setPluginCatalog', function(p) {
            allPlugins = ((p && p.plugins) || []).map(function(x) {
                return { id: x.id, name: x.name, color: x.color, selected: !!x.selected, deep: !!x.deep, note: x.note || '' };
            });
            if (openName === 'plugins') renderPluginPicker();
        });

        window.ant.on('closeOverlays', hideAll);
    })();

    // ─── In-DOM login + feedback views ───
    // Replaces the Eto ChatLoginPanel / ChatFeedbackPanel. JS renders + collects only; the login
    // state machine + auth API calls + feedback submit live in C# (WebLoginController /
    // WebFeedbackController), which drives these via setAuthState / setAuthStatus / showFeedback /
    // setFeedbackStatus and consumes the auth*/feedback* posts. Self-gates on #composer (FullWeb +
    // webInput), so this whole block no-ops in Hybrid and the Eto panels drive login/feedback there.
    (function wireAuth() {
        var composer = document.getElementById('composer');
        var scroll = document.getElementById('scroll-area');
        if (!composer || !scroll) return;

        var authView = document.createElement('div'); authView.id = 'auth-view'; document.body.appendChild(authView);
        var fbView = document.createElement('div'); fbView.id = 'feedback-view'; document.body.appendChild(fbView);

        var otpTimer = null;
        function clearOtpTimer() { if (otpTimer) { clearInterval(otpTimer); otpTimer = null; } }

        function el(tag, cls, text) {
            var e = document.createElement(tag);
            if (cls) e.className = cls;
            if (text !== undefined && text !== null) e.textContent = text;
            return e;
        }
        function checkIcon() {
            var ns = 'http://www.w3.org/2000/svg';
            var svg = document.createElementNS(ns, 'svg');
            svg.setAttribute('class', 'auth-check'); svg.setAttribute('viewBox', '0 0 18 18');
            var c = document.createElementNS(ns, 'circle');
            c.setAttribute('cx', '9'); c.setAttribute('cy', '9'); c.setAttribute('r', '8');
            c.setAttribute('fill', 'var(--accent-primary)');
            var path = document.createElementNS(ns, 'path');
            path.setAttribute('d', 'M5 9.4 L8 12 L13 6');
            path.setAttribute('fill', 'none'); path.setAttribute('stroke', 'var(--accent-text)');
            path.setAttribute('stroke-width', '1.8'); path.setAttribute('stroke-linecap', 'round'); path.setAttribute('stroke-linejoin', 'round');
            svg.appendChild(c); svg.appendChild(path);
            return svg;
        }
        function backLink(post) {
            var b = el('div', 'auth-back', '← Back to Chat');
            b.addEventListener('click', function() { window.ant.post(post); });
            return b;
        }
        // A bordered field wrapper whose border lights up on focus (mirrors the Eto border-panel).
        function field(inputEl) {
            var w = el('div', 'auth-field');
            inputEl.addEventListener('focus', function() { w.classList.add('focused'); });
            inputEl.addEventListener('blur', function() { w.classList.remove('focused'); });
            w.appendChild(inputEl);
            return w;
        }
        // The state's primary action button. id='auth-primary' so setAuthStatus can toggle its
        // disabled state during async calls without rebuilding (which would wipe typed input).
        function primaryBtn(label, onClick) {
            var b = el('button', 'auth-btn', label); b.type = 'button'; b.id = 'auth-primary';
            b.addEventListener('click', function() { if (!b.disabled) onClick(); });
            return b;
        }
        // Builds the country <select> (placeholder + options from p.countries, preselected p.country).
        // Shared by the full required-profile form and the account-tab edit form.
        function buildCountrySelect(p) {
            var sel = el('select', 'auth-input');
            var ph = document.createElement('option'); ph.value = ''; ph.textContent = 'Select your country';
            sel.appendChild(ph);
            var list = (p && p.countries) || [];
            for (var i = 0; i < list.length; i++) {
                var o = document.createElement('option'); o.value = list[i].code; o.textContent = list[i].name;
                sel.appendChild(o);
            }
            if (p && p.country) sel.value = p.country;
            return sel;
        }
        // Builds the Account type select + conditional VAT field (VAT visible only for Business).
        // Appends both to inner and returns { acctSel, vat } for the caller to read on submit.
        // Shared by the full required-profile form and the account-tab edit form.
        function buildAccountTypeFields(inner, p) {
            inner.appendChild(el('div', 'auth-flabel', 'Account type'));
            var acctSel = el('select', 'auth-input');
            var oP = document.createElement('option'); oP.value = 'personal'; oP.textContent = 'Personal'; acctSel.appendChild(oP);
            var oB = document.createElement('option'); oB.value = 'business'; oB.textContent = 'Business'; acctSel.appendChild(oB);
            acctSel.value = (p && p.accountType) ? p.accountType : 'personal';
            inner.appendChild(field(acctSel));

            var vatWrap = el('div');
            var gapV = el('div'); gapV.style.height = '12px'; vatWrap.appendChild(gapV);
            vatWrap.appendChild(el('div', 'auth-flabel', 'VAT ID'));
            var vat = el('input', 'auth-input'); vat.type = 'text'; vat.placeholder = 'e.g. DE123456789';
            if (p && p.vatId) vat.value = p.vatId;
            vatWrap.appendChild(field(vat));
            inner.appendChild(vatWrap);
            function syncVat() { vatWrap.style.display = (acctSel.value === 'business') ? 'block' : 'none'; }
            acctSel.addEventListener('change', syncVat); syncVat();
            return { acctSel: acctSel, vat: vat };
        }

        // ── State renderers ──
        function renderEmail(inner) {
            inner.appendChild(el('div', 'auth-title', 'Log in or Sign up'));
            inner.appendChild(el('div', 'auth-msg', 'Enter your email and we\'ll send a verification code.'));
            inner.appendChild(el('div', 'auth-flabel', 'Email address'));
            var input = el('input', 'auth-input'); input.type = 'email'; input.id = 'auth-email';
            input.placeholder = 'you@example.com'; input.autocapitalize = 'off'; input.spellcheck = false;
            inner.appendChild(field(input));
            var err = el('div', 'auth-error'); err.id = 'auth-error'; inner.appendChild(err);
            function submit() { window.ant.post('authSubmitEmail', { email: (input.value || '').replace(/^\s+|\s+$/g, '') }); }
            inner.appendChild(primaryBtn('Send code', submit));
            input.addEventListener('keydown', function(e) { if (e.key === 'Enter') { e.preventDefault(); submit(); } });
            setTimeout(function() { try { input.focus(); } catch (e) {} }, 0);
        }

        function renderOtp(inner, p) {
            inner.appendChild(el('div', 'auth-title', 'Enter verification code'));
            var sub = el('div', 'auth-sub'); var subRow = el('span', null, 'Code sent to ');
            var bold = el('b', null, (p && p.email) || ''); var change = el('span', 'auth-link', '  Change email');
            change.style.marginLeft = '6px';
            change.addEventListener('click', function() { window.ant.post('authChangeEmail'); });
            sub.appendChild(subRow); sub.appendChild(bold); sub.appendChild(change);
            inner.appendChild(sub);

            var row = el('div', 'otp-row');
            var boxes = [];
            for (var i = 0; i < 6; i++) {
                var box = el('input', 'otp-box'); box.type = 'text'; box.maxLength = 1;
                box.setAttribute('inputmode', 'numeric');
                row.appendChild(box); boxes.push(box);
            }
            inner.appendChild(row);
            wireOtpBoxes(boxes);

            var info = el('div', 'auth-row');
            var exp = el('span', 'auth-info', 'Expires in ');
            var cd = el('span', 'auth-info auth-countdown'); cd.id = 'auth-countdown';
            var resend = el('span', 'auth-link', 'Resend code'); resend.style.marginLeft = '6px';
            resend.addEventListener('click', function() { window.ant.post('authResendOtp'); });
            exp.appendChild(cd); info.appendChild(exp); info.appendChild(resend);
            inner.appendChild(info);

            var att = el('div', 'auth-attempts', 'Attempts remaining: ' + ((p && p.remainingAttempts) || 0));
            att.id = 'auth-attempts'; inner.appendChild(att);

            var err = el('div', 'auth-error'); err.id = 'auth-error'; inner.appendChild(err);
            inner.appendChild(primaryBtn('Verify', function() { window.ant.post('authSubmitOtp', { otp: getOtp(boxes) }); }));

            startCountdown((p && p.otpExpiresInSeconds) || 0);
            setTimeout(function() { try { boxes[0].focus(); } catch (e) {} }, 0);
        }
        function getOtp(boxes) {
            var s = '';
            for (var i = 0; i < boxes.length; i++) s += (boxes[i].value || '').replace(/\D/g, '');
            return s;
        }
        function wireOtpBoxes(boxes) {
            for (var i = 0; i < boxes.length; i++) {
                (function(idx) {
                    var box = boxes[idx];
                    box.addEventListener('input', function() {
                        var d = (box.value || '').replace(/\D/g, '');
                        box.value = d.slice(-1);
                        if (box.value && idx + 1 < boxes.length) boxes[idx + 1].focus();
                    });
                    box.addEventListener('keydown', function(e) {
                        if (e.key === 'Enter') { e.preventDefault(); window.ant.post('authSubmitOtp', { otp: getOtp(boxes) }); return; }
                        if (e.key === 'Backspace' && !box.value && idx > 0) {
                            e.preventDefault(); boxes[idx - 1].value = ''; boxes[idx - 1].focus();
                        }
                    });
                    box.addEventListener('paste', function(e) {
                        var txt = (e.clipboardData && e.clipboardData.getData('text')) || '';
                        var digits = txt.replace(/\D/g, '');
                        if (!digits) return;
                        e.preventDefault();
                        var w = idx;
                        for (var k = 0; k < digits.length && w < boxes.length; k++, w++) boxes[w].value = digits.charAt(k);
                        boxes[Math.min(w, boxes.length - 1)].focus();
                    });
                })(i);
            }
        }
        function fmtCountdown(s) {
            var m = Math.floor(s / 60), sec = s % 60;
            return m + ':' + (sec < 10 ? '0' + sec : sec);
        }
        function startCountdown(total) {
            clearOtpTimer();
            var remaining = total;
            var cd = document.getElementById('auth-countdown');
            if (cd) cd.textContent = fmtCountdown(Math.max(0, remaining));
            otpTimer = setInterval(function() {
                remaining--;
                cd = document.getElementById('auth-countdown');
                if (remaining <= 0) {
                    clearOtpTimer();
                    if (cd) { cd.textContent = '0:00'; cd.style.color = 'var(--error-text)'; }
                    var err = document.getElementById('auth-error');
                    if (err) err.textContent = 'Code has expired. Please request a new one.';
                    return;
                }
                if (cd) cd.textContent = fmtCountdown(remaining);
            }, 1000);
        }

        function renderProfile(inner, p) {
            // When requireProfile is set the form collects the full required profile
            // (country / account type / VAT / terms). Otherwise it's the legacy name-only form.
            var requireProfile = !!(p && p.requiresFullProfile);
            var accountMode = !!(p && p.accountMode); // command-time (already authenticated) vs login-time

            inner.appendChild(el('div', 'auth-title',
                accountMode ? 'Complete your profile'
                : ((p && p.isNewUser) ? 'Create your account' : 'Complete your profile')));
            if (p && p.email) inner.appendChild(el('div', 'auth-sub', 'Email: ' + p.email));
            inner.appendChild(el('div', 'auth-msg', requireProfile
                ? 'Please complete your account details to continue using Ant.'
                : ((p && p.isNewUser)
                    ? 'Please enter your name to create your account. We\'ll then send a verification code to your email.'
                    : 'Please enter your name to complete your profile.')));

            inner.appendChild(el('div', 'auth-flabel', 'First name'));
            var first = el('input', 'auth-input'); first.type = 'text'; first.placeholder = 'John';
            if (p && p.firstName) first.value = p.firstName;
            inner.appendChild(field(first));
            var gap1 = el('div'); gap1.style.height = '12px'; inner.appendChild(gap1);
            inner.appendChild(el('div', 'auth-flabel', 'Last name'));
            var last = el('input', 'auth-input'); last.type = 'text'; last.placeholder = 'Doe';
            if (p && p.lastName) last.value = p.lastName;
            inner.appendChild(field(last));

            var countrySel, acctSel, vat, terms;
            if (requireProfile) {
                var gapC = el('div'); gapC.style.height = '12px'; inner.appendChild(gapC);
                inner.appendChild(el('div', 'auth-flabel', 'Country'));
                countrySel = buildCountrySelect(p);
                inner.appendChild(field(countrySel));

                var gapA = el('div'); gapA.style.height = '12px'; inner.appendChild(gapA);
                var atf = buildAccountTypeFields(inner, p);
                acctSel = atf.acctSel; vat = atf.vat;

                var gapT = el('div'); gapT.style.height = '12px'; inner.appendChild(gapT);
                var termsRow = el('div'); termsRow.style.display = 'flex'; termsRow.style.alignItems = 'flex-start'; termsRow.style.gap = '8px';
                terms = document.createElement('input'); terms.type = 'checkbox'; terms.className = 'auth-check'; terms.style.marginTop = '3px';
                termsRow.appendChild(terms);
                var termsLbl = el('span', null); termsLbl.style.fontSize = '13px';
                termsLbl.appendChild(document.createTextNode('I agree to the '));
                var tA = el('a', null, 'Terms & Conditions'); tA.href = '#'; tA.style.color = 'var(--accent-primary)'; tA.style.textDecoration = 'underline';
                tA.addEventListener('click', function(e) { e.preventDefault(); if (p && p.termsUrl) window.openUrl(p.termsUrl); });
                termsLbl.appendChild(tA);
                termsLbl.appendChild(document.createTextNode(' and '));
                var pA = el('a', null, 'Privacy Policy'); pA.href = '#'; pA.style.color = 'var(--accent-primary)'; pA.style.textDecoration = 'underline';
                pA.addEventListener('click', function(e) { e.preventDefault(); if (p && p.privacyUrl) window.openUrl(p.privacyUrl); });
                termsLbl.appendChild(pA);
                termsLbl.appendChild(document.createTextNode('.'));
                termsRow.appendChild(termsLbl);
                inner.appendChild(termsRow);
            }

            var err = el('div', 'auth-error'); err.id = 'auth-error'; inner.appendChild(err);
            function submit() {
                var payload = {
                    firstName: (first.value || '').replace(/^\s+|\s+$/g, ''),
                    lastName: (last.value || '').replace(/^\s+|\s+$/g, '')
                };
                if (requireProfile) {
                    payload.country = countrySel.value || '';
                    payload.accountType = acctSel.value || '';
                    payload.vatId = (vat.value || '').replace(/^\s+|\s+$/g, '');
                    payload.acceptTerms = !!terms.checked;
                }
                window.ant.post('authCompleteProfile', payload);
            }
            inner.appendChild(primaryBtn('Continue', submit));
            last.addEventListener('keydown', function(e) { if (e.key === 'Enter' && !requireProfile) { e.preventDefault(); submit(); } });
            if (!accountMode) {
                var change = el('div', 'auth-link', 'Change email'); change.style.marginTop = '10px';
                change.addEventListener('click', function() { window.ant.post('authChangeEmail'); });
                inner.appendChild(change);
            }
            setTimeout(function() { try { first.focus(); } catch (e) {} }, 0);
        }

        // Account-tab edit form: name, country, account type + VAT (VAT shown only for Business).
        // Saving posts authSaveProfile; the controller reuses the shared profile write and
        // re-confirms the already-accepted terms silently (no terms checkbox here).
        function renderEditProfile(inner, p) {
            inner.appendChild(el('div', 'auth-title', 'Edit profile'));
            inner.appendChild(el('div', 'auth-msg', 'Update your name, country, and account details.'));

            inner.appendChild(el('div', 'auth-flabel', 'First name'));
            var first = el('input', 'auth-input'); first.type = 'text'; first.placeholder = 'John';
            if (p && p.firstName) first.value = p.firstName;
            inner.appendChild(field(first));

            var gap1 = el('div'); gap1.style.height = '12px'; inner.appendChild(gap1);
            inner.appendChild(el('div', 'auth-flabel', 'Last name'));
            var last = el('input', 'auth-input'); last.type = 'text'; last.placeholder = 'Doe';
            if (p && p.lastName) last.value = p.lastName;
            inner.appendChild(field(last));

            var gap2 = el('div'); gap2.style.height = '12px'; inner.appendChild(gap2);
            inner.appendChild(el('div', 'auth-flabel', 'Country'));
            var countrySel = buildCountrySelect(p);
            inner.appendChild(field(countrySel));

            var gap3 = el('div'); gap3.style.height = '12px'; inner.appendChild(gap3);
            var atf = buildAccountTypeFields(inner, p);

            var err = el('div', 'auth-error'); err.id = 'auth-error'; inner.appendChild(err);
            function submit() {
                window.ant.post('authSaveProfile', {
                    firstName: (first.value || '').replace(/^\s+|\s+$/g, ''),
                    lastName: (last.value || '').replace(/^\s+|\s+$/g, ''),
                    country: countrySel.value || '',
                    accountType: atf.acctSel.value || '',
                    vatId: (atf.vat.value || '').replace(/^\s+|\s+$/g, '')
                });
            }
            inner.appendChild(primaryBtn('Save', submit));
            var cancel = el('div', 'auth-link', 'Cancel'); cancel.style.marginTop = '10px';
            cancel.addEventListener('click', function() { window.ant.post('authCancelEdit'); });
            inner.appendChild(cancel);
            setTimeout(function() { try { first.focus(); } catch (e) {} }, 0);
        }

        // Account-tab custom instructions: one saved note the AI reads before every answer.
        // Read-only with an Edit button once something is saved; typeable with Save + Cancel while
        // editing (and on the empty state, which the controller opens straight into editing).
        // maxlength is a soft stop — the authoritative length + safety checks are server-side.
        function renderCustomInstructions(inner, p) {
            var editing = !!(p && p.ciEditing);
            var max = (p && p.ciMaxLength) || 0;
            var saved = (p && p.customInstructions) || '';

            inner.appendChild(el('div', 'auth-title', 'Custom instructions'));
            inner.appendChild(el('div', 'auth-msg',
                'Preferences that Ant applies to every prompt — how you like answers written, ' +
                'conventions to follow etc.'));

            var ta = el('textarea', 'ci-textarea'); ta.id = 'ci-text';
            ta.placeholder = 'e.g. Keep explanations brief and add comments to any script you write.';
            ta.value = saved;
            ta.readOnly = !editing;
            if (max > 0) ta.maxLength = max;
            inner.appendChild(field(ta));

            // Error (left) + live counter (right) on one row, directly under the textarea.
            var meta = el('div', 'ci-meta');
            var err = el('div', 'auth-error'); err.id = 'auth-error';
            var count = el('div', 'ci-count');
            function syncCount() {
                count.textContent = max > 0 ? ((ta.value || '').length + ' / ' + max) : ((ta.value || '').length + '');
            }
            ta.addEventListener('input', syncCount); syncCount();
            meta.appendChild(err); meta.appendChild(count);
            inner.appendChild(meta);

            var row = el('div', 'auth-btn-row');
            if (editing) {
                row.appendChild(primaryBtn('Save', function() {
                    window.ant.post('authSaveCustomInstructions', {
                        instructions: (ta.value || '').replace(/^\s+|\s+$/g, '')
                    });
                }));
            } else {
                row.appendChild(primaryBtn('Edit', function() {
                    window.ant.post('authEditCustomInstructions');
                }));
            }
            var back = el('button', 'auth-btn secondary', editing ? 'Cancel' : 'Back'); back.type = 'button';
            back.addEventListener('click', function() { window.ant.post('authCancelCustomInstructions'); });
            row.appendChild(back);
            inner.appendChild(row);

            if (editing) setTimeout(function() { try { ta.focus(); } catch (e) {} }, 0);
        }

        // ── Usage-limit viewer (account-tab bar + composer mini-ring) ──
        var _usage = null;       // last usageUpdated snapshot (cached for re-render)
        var _authState = null;   // current auth view state, so a usage refresh only re-renders the account view

        // Renders the identity row + monthly-usage bar + upgrade link into the account view.
        // Returns true when it rendered (a usage snapshot was available), false otherwise.
        function renderUsageBlock(inner) {
            var u = _usage;
            if (!u || !u.hasUsage) return false;

            var idRow = el('div', 'acct-row');
            idRow.appendChild(el('div', 'acct-avatar', u.initial || '?'));
            var idText = el('div');
            var fullName = ((u.firstName || '') + ' ' + (u.lastName || '')).replace(/^\s+|\s+$/g, '');
            idText.appendChild(el('div', 'acct-name', fullName || 'Your account'));
            if (u.email) idText.appendChild(el('div', 'acct-mail', u.email));
            idRow.appendChild(idText);
            inner.appendChild(idRow);
            inner.appendChild(el('div', 'acct-sep'));

            var card = el('div', 'usage-card');
            var top = el('div', 'usage-top');
            var title = el('div', 'usage-title');
            title.appendChild(el('span', null, 'Monthly usage'));
            title.appendChild(el('span', 'usage-pill', u.planName || 'Free'));
            top.appendChild(title);
            if (u.hasLimit) top.appendChild(el('div', 'usage-pct', u.usedPct + '%'));
            card.appendChild(top);

            if (u.hasLimit) {
                var track = el('div', 'usage-track');
                var fill = el('div', 'usage-fill lvl-' + (u.level || 'green'));
                fill.style.width = u.usedPct + '%';
                track.appendChild(fill);
                card.appendChild(track);
                var bottom = el('div', 'usage-bottom');
                bottom.appendChild(el('span', null, u.leftPct + '% left'));
                bottom.appendChild(el('span', null, u.resetText || ''));
                card.appendChild(bottom);
            } else {
                card.appendChild(el('div', 'usage-bottom-single',
                    'Unlimited usage on your ' + (u.planName || '') + ' plan'));
            }
            inner.appendChild(card);

            var up = el('div', 'usage-upgrade', u.upgradeLabel || 'Manage plan & billing');
            up.addEventListener('click', function() { if (u.upgradeUrl) window.openUrl(u.upgradeUrl); });
            inner.appendChild(up);

            inner.appendChild(el('div', 'acct-sep'));
            return true;
        }

        // Shows/updates the composer mini-ring — visible only at >= 90% usage (always red).
        function updateMiniRing(u) {
            var wrap = document.getElementById('composer-usage');
            if (!wrap) return;
            if (u && u.hasUsage && u.hasLimit && u.showMiniRing) {
                var ring = document.getElementById('composer-usage-ring');
                if (ring) ring.style.setProperty('--p', u.usedPct);
                var lbl = document.getElementById('composer-usage-pct');
                if (lbl) lbl.textContent = u.usedPct + '%';
                wrap.setAttribute('title', u.usedPct + '% of your monthly usage used');
                wrap.style.display = 'flex';
            } else {
                wrap.style.display = 'none';
            }
        }

        function onUsageUpdated(u) {
            _usage = u;
            updateMiniRing(u);
            // If the account view is currently open, re-render it so the bar reflects the new snapshot.
            if (_authState === 'AlreadyConfigured' && authView.classList.contains('open')) {
                renderAuth({ state: 'AlreadyConfigured' });
            }
        }
        window.ant.on('usageUpdated', onUsageUpdated);

        function renderConfigured(inner) {
            var hasIdentity = renderUsageBlock(inner);
            if (!hasIdentity) inner.appendChild(el('div', 'auth-title', 'You\'re all set'));

            // Edit profile (name, country, account type + VAT). Reuses the shared profile write;
            // the controller re-confirms the already-accepted terms silently.
            var editBtn = el('button', 'auth-btn secondary', 'Edit profile'); editBtn.type = 'button';
            editBtn.id = 'auth-primary'; // lets setAuthStatus disable it while the profile loads
            editBtn.addEventListener('click', function() { window.ant.post('authEditProfile'); });

            // Custom instructions (the standing note the AI reads before every answer). Its own id —
            // 'auth-primary' belongs to Edit profile, and setAuthStatus disables that single id.
            var ciBtn = el('button', 'auth-btn secondary', 'Custom instructions'); ciBtn.type = 'button';
            ciBtn.id = 'auth-custom-instructions';
            ciBtn.addEventListener('click', function() { window.ant.post('authCustomInstructions'); });

            var acctBtns = el('div', 'auth-btn-row');
            acctBtns.appendChild(editBtn); acctBtns.appendChild(ciBtn);
            inner.appendChild(acctBtns);

            var cfgErr = el('div', 'auth-error'); cfgErr.id = 'auth-error'; inner.appendChild(cfgErr);
            inner.appendChild(el('div', 'auth-spacer'));

            // Green status card
            var green = el('div', 'auth-card green');
            var iconRow = el('div', 'auth-row');
            iconRow.appendChild(checkIcon());
            iconRow.appendChild(el('span', 'auth-check-text', 'Signed in'));
            green.appendChild(iconRow);
            var greenDesc = el('div', 'auth-card-desc',
                'You\'re signed in on this machine.');
            green.appendChild(greenDesc);

            // Sign out, with an inline confirm step so an accidental click doesn't log the user out.
            var signOut = el('button', 'auth-btn secondary', 'Sign out'); signOut.type = 'button';
            var confirmRow = el('div', 'auth-signout-confirm');
            confirmRow.style.display = 'none';
            var confirmBtn = el('button', 'auth-btn', 'Confirm sign out'); confirmBtn.type = 'button';
            var cancelBtn = el('button', 'auth-btn secondary', 'Cancel'); cancelBtn.type = 'button';
            confirmRow.appendChild(confirmBtn);
            confirmRow.appendChild(cancelBtn);

            signOut.addEventListener('click', function() {
                signOut.style.display = 'none';
                greenDesc.textContent = 'Sign out of Ant on this machine? You\'ll need to sign in again to continue.';
                confirmRow.style.display = '';
            });
            cancelBtn.addEventListener('click', function() {
                confirmRow.style.display = 'none';
                greenDesc.textContent = 'You\'re signed in on this machine.';
                signOut.style.display = '';
            });
            confirmBtn.addEventListener('click', function() { window.ant.post('authSignOut'); });

            green.appendChild(signOut);
            green.appendChild(confirmRow);
            inner.appendChild(green);

            inner.appendChild(el('div', 'auth-spacer'));

            // Feedback card: text left, button right
            var card = el('div', 'auth-card');
            var fbCard = el('div', 'auth-fb-card');
            var textCol = el('div', 'auth-fb-text');
            textCol.appendChild(el('div', 'auth-fb-head', 'Got bugs, improvements, or ideas?'));
            textCol.appendChild(el('div', 'auth-card-desc', 'Send feedback or report an issue.'));
            textCol.querySelector('.auth-card-desc').style.margin = '4px 0 0 0';
            var sendFb = el('button', 'auth-btn secondary', 'Send Feedback'); sendFb.type = 'button';
            sendFb.style.alignSelf = 'auto';
            sendFb.addEventListener('click', function() { window.ant.post('authFeedback'); });
            fbCard.appendChild(textCol); fbCard.appendChild(sendFb);
            card.appendChild(fbCard);
            inner.appendChild(card);
        }

        function renderSuccess(inner, p) {
            inner.appendChild(el('div', 'auth-title', 'Setup Completed!'));
            var row = el('div', 'auth-row');
            row.appendChild(checkIcon());
            row.appendChild(el('span', 'auth-check-text', (p && p.isNewUser) ? 'Account created' : 'API key configured'));
            inner.appendChild(row);
            if (p && p.firstName) inner.appendChild(el('div', 'auth-sub', 'Welcome, ' + p.firstName + '.'));
            var ready = el('div', 'auth-msg', 'You can now use Ant.'); ready.style.marginTop = '6px';
            inner.appendChild(ready);
            var done = el('button', 'auth-btn', 'Done'); done.type = 'button';
            done.addEventListener('click', function() { window.ant.post('authBack'); });
            inner.appendChild(done);
        }

        function renderAuth(p) {
            clearOtpTimer();
            var st = (p && p.state) || 'Email';
            _authState = st;
            authView.innerHTML = '';
            var inner = el('div', 'auth-inner');
            inner.appendChild(backLink('authBack'));
            if (st === 'Email') renderEmail(inner, p);
            else if (st === 'Otp') renderOtp(inner, p);
            else if (st === 'ProfileCompletion') renderProfile(inner, p);
            else if (st === 'EditProfile') renderEditProfile(inner, p);
            else if (st === 'CustomInstructions') renderCustomInstructions(inner, p);
            else if (st === 'AlreadyConfigured') renderConfigured(inner, p);
            else if (st === 'Success') renderSuccess(inner, p);
            authView.appendChild(inner);
            fbView.classList.remove('open');
            authView.classList.add('open');
        }
        // Lightweight in-place update of the CURRENT rendered state (error / loading / attempts /
        // clear-OTP) so typed input isn't wiped — mirrors the Eto ShowError / SetLoading / attempts path.
        function setAuthStatus(p) {
            var err = document.getElementById('auth-error');
            if (err) err.textContent = (p && p.error) || '';
            var btn = document.getElementById('auth-primary');
            if (btn) btn.disabled = !!(p && p.loading);
            if (p && p.attemptsText) {
                var att = document.getElementById('auth-attempts');
                if (att) att.textContent = p.attemptsText;
            }
            if (p && p.clearOtp) {
                var boxes = authView.querySelectorAll('.otp-box');
                for (var i = 0; i < boxes.length; i++) boxes[i].value = '';
                if (boxes[0]) { try { boxes[0].focus(); } catch (e) {} }
            }
        }
        window.ant.on('setAuthState', renderAuth);
        window.ant.on('setAuthStatus', setAuthStatus);
        window.ant.on('hideAuth', function() { clearOtpTimer(); authView.classList.remove('open'); });

        // ── Feedback view ──
        function renderFeedback() {
            clearOtpTimer();
            fbView.innerHTML = '';
            var inner = el('div', 'auth-inner');
            inner.appendChild(backLink('feedbackCancel'));
            inner.appendChild(el('div', 'auth-title', 'Send feedback'));
            inner.appendChild(el('div', 'auth-msg',
                'Help us improve Ant. Share suggestions, report issues, or tell us what you like.'));
            inner.appendChild(el('div', 'auth-flabel', 'Your feedback'));
            var ta = el('textarea', 'fb-textarea'); ta.id = 'fb-text';
            ta.placeholder = 'What\'s on your mind? Bugs, ideas, things that feel slow — anything goes.';
            inner.appendChild(field(ta));
            var err = el('div', 'auth-error'); err.id = 'fb-error'; inner.appendChild(err);
            var ok = el('div', 'fb-success'); ok.id = 'fb-success'; inner.appendChild(ok);
            inner.appendChild(el('div', 'auth-spacer'));
            inner.appendChild(el('div', 'fb-sep'));
            var row = el('div', 'fb-buttons');
            var cancel = el('button', 'auth-btn secondary', 'Cancel'); cancel.type = 'button';
            cancel.addEventListener('click', function() { window.ant.post('feedbackCancel'); });
            var submit = el('button', 'auth-btn', 'Submit'); submit.type = 'button'; submit.id = 'fb-submit';
            submit.addEventListener('click', function() {
                if (submit.disabled) return;
                var t = (ta.value || '').replace(/^\s+|\s+$/g, '');
                if (!t) { err.textContent = 'Please enter your feedback before submitting.'; return; }
                err.textContent = ''; ok.textContent = '';
                window.ant.post('feedbackSubmit', { text: t });
            });
            row.appendChild(cancel); row.appendChild(submit);
            inner.appendChild(row);
            fbView.appendChild(inner);
            authView.classList.remove('open');
            fbView.classList.add('open');
            setTimeout(function() { try { ta.focus(); } catch (e) {} }, 0);
        }
        function setFeedbackStatus(p) {
            var submitting = !!(p && p.submitting), success = (p && p.success) || '';
            var submit = document.getElementById('fb-submit');
            if (submit) { submit.disabled = submitting || !!success; submit.textContent = submitting ? 'Sending...' : 'Submit'; }
            var err = document.getElementById('fb-error'); if (err) err.textContent = (p && p.error) || '';
            var ok = document.getElementById('fb-success'); if (ok) ok.textContent = success;
            var ta = document.getElementById('fb-text'); if (ta && success) ta.readOnly = true;
        }
        window.ant.on('showFeedback', renderFeedback);
        window.ant.on('setFeedbackStatus', setFeedbackStatus);
        window.ant.on('hideFeedback', function() { fbView.classList.remove('open'); });
    })();

    // ─── Build card (Build mode only) ───
    // One live card per Build run, keyed by runId, rendered into #messages-container and
    // updated in place by the event poller (Feed A).
    function buildAgentLabel(kind) {
        if (kind === 'csharp') return 'C# Scriptor';
        if (kind === 'python') return 'Python Scriptor';
        if (kind === 'edit') return 'Edit agent';
        return '';
    }
    function buildDefaultLabel(kind) {
        if (kind === 'csharp') return 'Write a C# script';
        if (kind === 'python') return 'Write a Python script';
        if (kind === 'edit') return 'Edit the canvas';
        return 'Working…';
    }
    function buildStepGlyph(state, index) {
        switch (state) {
            case 'done': return '✓';      // ✓
            case 'active': return '⟳';    // ⟳
            case 'failed': return '✕';    // ✕
            case 'needs_action': return '?';
            default: return String(index + 1); // pending → step number
        }
    }
    function buildCardEl(runId) { return document.getElementById('build-card-' + runId); }

    // A step has 'started' once it leaves pending — its icon carries an active/done/failed/
    // action class. A plan revision must NOT relabel or drop a started step (its live work +
    // pass timeline have to survive a re-outline); only pending steps are safe to rewrite.
    function buildStepStarted(step) {
        if (!step) return false;
        var ico = step.querySelector('.build-step-ico');
        if (!ico) return false;
        return /\bico-(active|done|failed|action)\b/.test(ico.className);
    }
    function ensureBuildCard(runId) {
        if (!runId) return null;
        var existing = buildCardEl(runId);
        if (existing) return existing;
        var container = document.getElementById('messages-container');
        if (!container) return null;
        var card = document.createElement('div');
        card.id = 'build-card-' + runId;
        card.className = 'build-card';
        card.innerHTML =
            '<div class=""build-head"">'
              + '<div class=""build-head-main"">'
                + '<div class=""build-title"">Building your definition</div>'
                + '<div class=""build-progbar""><i></i></div>'
              + '</div>'
              + '<span class=""build-prog""></span>'
            + '</div>'
            + '<div class=""build-steps""></div>'
            + '<div class=""build-note"">This plan may change as Ant builds your definition step by step.</div>';
        container.appendChild(card);
        scrollBuildIntoView(card);
        return card;
    }

    function ensureBuildStep(runId, index) {
        var card = ensureBuildCard(runId);
        if (!card) return null;
        var id = 'build-step-' + runId + '-' + index;
        var step = document.getElementById(id);
        if (step) return step;

        step = document.createElement('div');
        step.id = id;
        // Created hidden ('build-step-nolabel') so a feed that lazily creates the row before the
        // plan names it doesn't flash a bare numbered badge. Revealed once a label is set.
        step.className = 'build-step build-step-nolabel';
        step.setAttribute('data-index', index);
        step.innerHTML =
            '<div class=""build-step-row"">'
              + '<span class=""build-step-ico ico-pending"">' + (index + 1) + '</span>'
              + '<div class=""build-step-label"">'
                + '<div class=""build-step-text""></div>'
                + '<div class=""build-step-sub""></div>'
              + '</div>'
              + '<span class=""build-step-agent""></span>'
              + '<span class=""build-chev"">▶</span>'
            + '</div>'
            + '<div class=""build-step-body""><div class=""build-pass-meta"">Not started yet.</div></div>';
        step.querySelector('.build-step-row').addEventListener('click', function() {
            step.classList.toggle('open');
        });

        // Insert in index order so out-of-order arrivals still read top-to-bottom.
        var stepsEl = card.querySelector('.build-steps');
        var sibling = null;
        var rows = stepsEl.children;
        for (var i = 0; i < rows.length; i++) {
            var sib = parseInt(rows[i].getAttribute('data-index'), 10);
            if (!isNaN(sib) && sib > index) { sibling = rows[i]; break; }
        }
        stepsEl.insertBefore(step, sibling);
        return step;
    }

    function setBuildStepText(step, text) {
        if (!step || !text) return;
        var el = step.querySelector('.build-step-text');
        if (el) el.textContent = text;
        // The row now has a real label — reveal it (this is the plan/skeleton path).
        step.classList.remove('build-step-nolabel');
    }

    function updateBuildProgress(runId) {
        var card = buildCardEl(runId);
        if (!card) return;
        var steps = card.querySelectorAll('.build-step');
        var total = steps.length;
        var done = card.querySelectorAll('.build-step-ico.ico-done').length;
        var prog = card.querySelector('.build-prog');
        var bar = card.querySelector('.build-progbar > i');

        var current = done;
        var active = card.querySelector('.build-step-ico.ico-active, .build-step-ico.ico-action');
        if (active) {
            var owner = active.closest('.build-step');
            var idx = owner ? parseInt(owner.getAttribute('data-index'), 10) : NaN;
            if (!isNaN(idx)) current = idx + 1;
        }
        if (total > 0) {
            current = Math.min(Math.max(current, 1), total);
            if (prog) prog.textContent = 'Step ' + current + ' of ' + total;
            if (bar) bar.style.width = Math.round((done / total) * 100) + '%';
        }
    }

    window.renderBuildCard = function(runId) { ensureBuildCard(runId); };

    window.renderBuildPlan = function(runId, steps, note) {
        ensureBuildCard(runId);
        steps = steps || [];
        for (var i = 0; i < steps.length; i++) {
            var s = steps[i] || {};
            var step = ensureBuildStep(runId, i);
            if (!step) continue;
            setBuildStepText(step, s.label || buildDefaultLabel(s.kind));
            var agent = step.querySelector('.build-step-agent');
            if (agent) agent.textContent = buildAgentLabel(s.kind);
        }
        if (note) {
            var card = buildCardEl(runId);
            var noteEl = card && card.querySelector('.build-note');
            if (noteEl) noteEl.textContent = note;
        }
        updateBuildProgress(runId);
    };

    window.setBuildStepAgent = function(runId, index, kind) {
        var step = ensureBuildStep(runId, index);
        if (!step) return;
        var agent = step.querySelector('.build-step-agent');
        if (agent) agent.textContent = buildAgentLabel(kind);
        // Fill a placeholder label from the kind only if the forecast didn't supply one.
        var text = step.querySelector('.build-step-text');
        if (text && !text.textContent) text.textContent = buildDefaultLabel(kind);
        // The row now carries a label (real or kind-default) — reveal it.
        step.classList.remove('build-step-nolabel');
    };

    window.updateBuildStepState = function(runId, index, state, sub) {
        var step = ensureBuildStep(runId, index);
        if (!step) return;
        // Safety net: a step changing state must be visible (the dispatch path labels it via
        // setBuildStepAgent first, so this normally already happened) — never leave it hidden.
        step.classList.remove('build-step-nolabel');
        var ico = step.querySelector('.build-step-ico');
        if (ico) {
            // needs_action shares the 'action' icon style; other states map 1:1 to ico-<state>.
            var cls = state === 'needs_action' ? 'action' : state;
            ico.className = 'build-step-ico ico-' + cls;
            ico.textContent = buildStepGlyph(state, index);
        }
        if (sub) {
            var subEl = step.querySelector('.build-step-sub');
            if (subEl) subEl.textContent = sub;
        }
        // Step is live → drop its 'Not started yet.' placeholder.
        if (state === 'active' || state === 'needs_action') clearBuildPlaceholder(step);
        // Step settled → it's no longer fixing or running: drop the fixing badge (restoring
        // the agent pill) and clear any pass that was still glowing.
        if (state === 'done' || state === 'failed') {
            var rowEl = step.querySelector('.build-step-row');
            var fix = rowEl && rowEl.querySelector('.build-step-fix');
            if (fix && fix.parentNode) fix.parentNode.removeChild(fix);
            var agentEl = rowEl && rowEl.querySelector('.build-step-agent');
            if (agentEl) agentEl.style.display = '';
            clearStepLive(step);
        }
        // Auto-expand the live step (watch it work) and auto-collapse it once done. A step
        // under a fix is re-marked 'active' by the iteration_attempt handler, so it reopens
        // for the fix and only closes on the final done. Failed / needs_action stay open.
        // All steps remain re-openable via the row click handler.
        if (state === 'active' || state === 'needs_action') step.classList.add('open');
        else if (state === 'done') step.classList.remove('open');
        if (state === 'active' || state === 'needs_action') scrollBuildIntoView(step);
        updateBuildProgress(runId);
    };

    // ─── Plan revision ───
    // The forecast is non-binding: the planner may re-outline mid-run. markPlanUpdated shows
    // an inline 'Plan updated' banner; revisePlan reconciles the step list in place WITHOUT
    // disturbing steps already in flight or finished.

    window.markPlanUpdated = function(runId, note) {
        var card = buildCardEl(runId);
        if (!card) return;
        var marker = card.querySelector('.build-plan-updated');
        if (!marker) {
            marker = document.createElement('div');
            marker.className = 'build-plan-updated';
            var steps = card.querySelector('.build-steps');
            if (steps) card.insertBefore(marker, steps);
            else card.appendChild(marker);
        }
        marker.textContent = note ? ('Plan updated · ' + note) : 'Plan updated';
        // Restart the flash on every revision (remove → reflow → re-add).
        marker.classList.remove('flash');
        void marker.offsetWidth;
        marker.classList.add('flash');
        scrollBuildIntoView(marker);
    };

    window.revisePlan = function(runId, steps) {
        ensureBuildCard(runId);
        steps = steps || [];
        var card = buildCardEl(runId);
        if (!card) return;
        for (var i = 0; i < steps.length; i++) {
            var s = steps[i] || {};
            var step = ensureBuildStep(runId, i);
            if (!step) continue;
            // Only rewrite steps not yet begun — preserve in-flight/finished labels, state,
            // and their pass timelines across the re-outline. A grown plan's new steps just
            // appear (no badge/animation) — we don't surface plan-change history.
            if (!buildStepStarted(step)) {
                setBuildStepText(step, s.label || buildDefaultLabel(s.kind));
                var agent = step.querySelector('.build-step-agent');
                if (agent) agent.textContent = buildAgentLabel(s.kind);
            }
        }
        // Forecast steps the revision dropped (trailing, beyond the new plan length):
        // remove not-yet-started ones outright so only the new plan shows — no struck-out
        // history. revisePlan rewrites steps 0..len-1 positionally, so the surviving steps
        // keep their indices; only the trailing extras go, which never misaligns the
        // backend's index addressing. A started step is never dropped (its work must stay).
        var all = card.querySelectorAll('.build-step');
        for (var j = 0; j < all.length; j++) {
            var idx = parseInt(all[j].getAttribute('data-index'), 10);
            if (isNaN(idx) || idx < steps.length) continue;
            if (!buildStepStarted(all[j]) && all[j].parentNode) all[j].parentNode.removeChild(all[j]);
        }
        updateBuildProgress(runId);
    };

    // ─── Inner per-pass detail ───
    // Each step's .build-step-body holds a vertical timeline of passes keyed by attempt
    // (1 = initial executor pass, iter+1 = the Nth iterator debug attempt). Two feeds
    // populate it: Feed A (poller) creates passes + tool chips + marks the fix badge;
    // Feed B (BuildCommand) sets the per-pass message + error-delta. Both key on
    // (runId, index, attempt), so feed-ordering races are harmless.
    // Pass label, reference-style: the initial executor pass is tagged with its agent
    // (e.g. 'C# Scriptor · initial pass'); each debug attempt is an 'Iterator · fix
    // attempt N'. agentName is read from the step's agent pill; falls back to a plain
    // 'Initial pass' when the dispatch hasn't named the agent yet.
    function buildPassLabel(attempt, agentName) {
        if (attempt <= 1) return agentName ? (agentName + ' · initial pass') : 'Initial pass';
        return 'Iterator · fix attempt ' + (attempt - 1);
    }
    // Friendly per-tool labels shown on chips (tool identity only — no args/results).
    // Covers both the planner's read tools (Plan node) and the leaf agents' tools (passes).
    function buildToolChipLabel(toolName) {
        switch (toolName) {
            case 'search_components': return 'Searched the component library';
            case 'search_plugin_knowledge': return 'Searched plugin documentation';
            case 'parameter_data_sample': return 'Sampled live canvas data';
            case 'request_user_clarification': return 'Asked a clarifying question';
            default: return (toolName || 'tool').replace(/_/g, ' ');
        }
    }
    // Appends a tool chip to a .build-chips container, deduped by tool identity:
    // a repeated tool reuses its existing chip and bumps a trailing count suffix instead
    // of stacking duplicate chips (chips carry no args, so repeats add no new signal).
    function addToolChip(chips, toolName) {
        if (!chips) return;
        var label = buildToolChipLabel(toolName);
        var existing = null;
        var kids = chips.children;
        for (var i = 0; i < kids.length; i++) {
            if (kids[i].getAttribute('data-tool') === toolName) { existing = kids[i]; break; }
        }
        if (existing) {
            var n = (parseInt(existing.getAttribute('data-count'), 10) || 1) + 1;
            existing.setAttribute('data-count', n);
            existing.textContent = label + ' ×' + n;
            return;
        }
        var chip = document.createElement('span');
        chip.className = 'build-chip';
        chip.setAttribute('data-tool', toolName);
        chip.setAttribute('data-count', '1');
        chip.textContent = label;
        chips.appendChild(chip);
    }
    function buildPassEl(runId, index, attempt) {
        return document.getElementById('build-pass-' + runId + '-' + index + '-' + attempt);
    }
    function ensureBuildPass(runId, index, attempt, label) {
        var step = ensureBuildStep(runId, index);
        if (!step) return null;
        var body = step.querySelector('.build-step-body');
        if (!body) return null;
        var pass = buildPassEl(runId, index, attempt);
        if (pass) return pass;

        clearBuildPlaceholder(step); // real content arriving → drop the placeholder
        pass = document.createElement('div');
        pass.id = 'build-pass-' + runId + '-' + index + '-' + attempt;
        pass.className = 'build-pass';
        pass.setAttribute('data-attempt', attempt);
        // Dot colour by pass kind: green for the initial executor pass, orange for a fix.
        var dotCls = attempt > 1 ? 'build-node-dot dot-fix' : 'build-node-dot';
        pass.innerHTML =
            '<div class=""build-pass-head"">'
              + '<span class=""' + dotCls + '""></span>'
              + '<span class=""build-pass-num""></span>'
            + '</div>'
            + '<div class=""build-pass-result""></div>'
            + '<div class=""build-chips""></div>'
            + '<div class=""build-pass-msg-wrap""></div>';
        var agentEl = step.querySelector('.build-step-agent');
        var agentName = agentEl ? agentEl.textContent : '';
        var numEl = pass.querySelector('.build-pass-num');
        if (numEl) numEl.textContent = label || buildPassLabel(attempt, agentName);

        // Insert in attempt order so out-of-order arrivals still read top-to-bottom.
        var sibling = null;
        var rows = body.children;
        for (var i = 0; i < rows.length; i++) {
            var sib = parseInt(rows[i].getAttribute('data-attempt'), 10);
            if (!isNaN(sib) && sib > attempt) { sibling = rows[i]; break; }
        }
        body.insertBefore(pass, sibling);
        markLatestPassLive(step); // newest pass glows + reads running; older ones settle
        return pass;
    }

    // Marks the highest-attempt pass in a step as live (pulsing dot + running suffix)
    // and settles every earlier pass. Passes sit in attempt order, so the last .build-pass
    // child is the in-flight one.
    function markLatestPassLive(step) {
        var body = step && step.querySelector('.build-step-body');
        if (!body) return;
        var passes = body.querySelectorAll('.build-pass');
        for (var i = 0; i < passes.length; i++) {
            var isLast = (i === passes.length - 1);
            var dot = passes[i].querySelector('.build-node-dot');
            if (dot) { if (isLast) dot.classList.add('live'); else dot.classList.remove('live'); }
            var num = passes[i].querySelector('.build-pass-num');
            var run = passes[i].querySelector('.build-pass-running');
            if (isLast) {
                if (!run && num) {
                    run = document.createElement('span');
                    run.className = 'build-pass-running';
                    run.textContent = ' · running…';
                    num.appendChild(run);
                }
            } else if (run && run.parentNode) {
                run.parentNode.removeChild(run);
            }
        }
    }

    // Clears the live state from every pass in a step — used when the step settles
    // (done/failed/needs_action), so no dot keeps glowing after the work stops.
    function clearStepLive(step) {
        var body = step && step.querySelector('.build-step-body');
        if (!body) return;
        var dots = body.querySelectorAll('.build-node-dot.live');
        for (var i = 0; i < dots.length; i++) dots[i].classList.remove('live');
        var runs = body.querySelectorAll('.build-pass-running');
        for (var j = 0; j < runs.length; j++) if (runs[j].parentNode) runs[j].parentNode.removeChild(runs[j]);
    }

    // Removes the placeholder a pending step body carries, called the
    // moment real content (a pass or the Plan node) lands or the step goes active.
    function clearBuildPlaceholder(step) {
        var body = step && step.querySelector('.build-step-body');
        if (!body) return;
        var ph = body.querySelector('.build-pass-meta');
        if (ph && ph.parentNode === body) body.removeChild(ph);
    }

    window.addPass = function(runId, index, attempt, label) {
        ensureBuildPass(runId, index, attempt, label);
    };

    window.addPassChip = function(runId, index, attempt, toolName) {
        var pass = ensureBuildPass(runId, index, attempt);
        if (!pass) return;
        addToolChip(pass.querySelector('.build-chips'), toolName);
    };

    // The planner Plan node — the first row in a step body, holding the planner's
    // read-tool chips (deduped) and its per-step narration. Created lazily because the
    // planner's reads can arrive before the dispatch event that names the step.
    function ensureBuildPlanNode(runId, index) {
        var step = ensureBuildStep(runId, index);
        if (!step) return null;
        var body = step.querySelector('.build-step-body');
        if (!body) return null;
        var node = body.querySelector('.build-plan-node');
        if (node) return node;

        clearBuildPlaceholder(step); // real content arriving → drop the placeholder
        node = document.createElement('div');
        node.className = 'build-plan-node';
        node.innerHTML =
            '<div class=""build-plan-title""><span class=""build-node-dot dot-plan""></span>Plan</div>'
            + '<div class=""build-chips""></div>'
            + '<div class=""build-pass-msg-wrap""></div>';
        // Always the first child of the step body, above the agent passes.
        body.insertBefore(node, body.firstChild);
        return node;
    }

    window.addPlanChip = function(runId, index, toolName) {
        var node = ensureBuildPlanNode(runId, index);
        if (!node) return;
        // Same dedupe-with-count as the agent passes — show WHICH tools the planner
        // used, with a ×N count when a tool repeats.
        addToolChip(node.querySelector('.build-chips'), toolName);
    };

    window.setPlanMessage = function(runId, index, message) {
        var node = ensureBuildPlanNode(runId, index);
        if (!node || !message) return;
        var wrap = node.querySelector('.build-pass-msg-wrap');
        if (!wrap) return;
        wrap.innerHTML =
            '<span class=""build-pass-msg-toggle"">Show message</span>'
            + '<div class=""build-pass-msg"">' + markdownToHtml(message) + '</div>';
        var toggle = wrap.querySelector('.build-pass-msg-toggle');
        if (toggle) {
            toggle.addEventListener('click', function() {
                var open = wrap.classList.toggle('open');
                toggle.textContent = open ? 'Hide message' : 'Show message';
            });
        }
    };

    window.markStepFix = function(runId, index) {
        var step = ensureBuildStep(runId, index);
        if (!step) return;
        var row = step.querySelector('.build-step-row');
        if (!row || row.querySelector('.build-step-fix')) return;
        var badge = document.createElement('span');
        badge.className = 'build-step-fix';
        badge.textContent = '🔧 fixing';
        var chev = row.querySelector('.build-chev');
        row.insertBefore(badge, chev);
        // While fixing, the badge stands in for the agent pill — hide it so the row reads
        // as one status (the pill is restored when the step settles).
        var agent = row.querySelector('.build-step-agent');
        if (agent) agent.style.display = 'none';
    };

    window.setPassMessage = function(runId, index, attempt, message) {
        var pass = ensureBuildPass(runId, index, attempt);
        if (!pass || !message) return;
        var wrap = pass.querySelector('.build-pass-msg-wrap');
        if (!wrap) return;
        wrap.innerHTML =
            '<span class=""build-pass-msg-toggle"">Show message</span>'
            + '<div class=""build-pass-msg"">' + markdownToHtml(message) + '</div>';
        var toggle = wrap.querySelector('.build-pass-msg-toggle');
        if (toggle) {
            toggle.addEventListener('click', function() {
                var open = wrap.classList.toggle('open');
                toggle.textContent = open ? 'Hide message' : 'Show message';
            });
        }
    };

    window.setPassResult = function(runId, index, attempt, text) {
        var pass = ensureBuildPass(runId, index, attempt);
        if (!pass || !text) return;
        var result = pass.querySelector('.build-pass-result');
        if (result) result.textContent = text;
    };

    window.toggleBuildMsg = function(runId, index, attempt) {
        var pass = buildPassEl(runId, index, attempt);
        if (!pass) return;
        var wrap = pass.querySelector('.build-pass-msg-wrap');
        if (!wrap) return;
        var open = wrap.classList.toggle('open');
        var toggle = wrap.querySelector('.build-pass-msg-toggle');
        if (toggle) toggle.textContent = open ? 'Hide message' : 'Show message';
    };

    window.finishBuildCard = function(runId, success, summary) {
        var card = buildCardEl(runId);
        if (!card) return;
        card.classList.add(success ? 'done' : 'failed');
        var bar = card.querySelector('.build-progbar > i');
        if (success && bar) bar.style.width = '100%';
        var prog = card.querySelector('.build-prog');
        var total = card.querySelectorAll('.build-step').length;
        if (success && prog && total > 0) prog.textContent = 'Step ' + total + ' of ' + total;

        // Settle any step still mid-flight — on the stop/failed path the in-flight step never
        // receives a terminal updateBuildStepState, so its spinner, glow dot, and running text
        // would keep animating forever. clearStepLive drops the glow dot + running text;
        // the active/action icon is neutralized into a calm grey 'stopped' state (no animation).
        // On success every step already settled via updateBuildStepState('done'), so this is a
        // no-op there (no .live passes, no active icons left).
        var steps = card.querySelectorAll('.build-step');
        for (var s = 0; s < steps.length; s++) {
            clearStepLive(steps[s]);
            var ico = steps[s].querySelector('.build-step-ico.ico-active, .build-step-ico.ico-action');
            if (ico) { ico.className = 'build-step-ico ico-stopped'; ico.textContent = '■'; }
        }

        // The final wrap-up message is now its own chat bubble (emitted by BuildCommand),
        // NOT rendered in the card — the card just shows a done/failed state. `summary` is
        // ignored here and is expected to be null; we only clear the live-plan note (or mark
        // it stopped on failure).
        var note = card.querySelector('.build-note');
        if (note) note.textContent = success ? '' : 'Build stopped before finishing.';

        // Run has settled (complete / failed / stopped) — now reveal the per-step revert
        // arrows. They are never added while a run is live, so they can't be confused with
        // the iterator spinner or let the user rewind mid-execution. Suppressed on history
        // reload (_replayingCard): a reloaded card belongs to a past session whose canvas
        // snapshots no longer exist, so its steps can't be reverted.
        if (!_replayingCard) addStepRevertsForCard(runId);
    };

    // Set while replayBuildCard rebuilds a finished card from a persisted trace, so the
    // finishBuildCard it calls internally doesn't attach (dead) revert arrows.
    var _replayingCard = false;

    // Adds a revert arrow to every started step row of a settled card (idempotent).
    // Steps still pending when the run settled (e.g. a Stop before they ran) made no
    // canvas change, so they get no arrow — only done/failed/stopped steps do.
    function addStepRevertsForCard(runId) {
        var card = buildCardEl(runId);
        if (!card) return;
        var steps = card.querySelectorAll('.build-step');
        for (var i = 0; i < steps.length; i++) {
            var ico = steps[i].querySelector('.build-step-ico');
            if (ico && /\bico-pending\b/.test(ico.className)) continue;
            var idx = parseInt(steps[i].getAttribute('data-index'), 10);
            if (!isNaN(idx)) window.addStepRevert(runId, idx);
        }
    }

    // Adds the ↺ revert affordance to one step row. First click arms it ('Revert?'); a
    // second click within 3s posts the revert to C#. stopPropagation keeps the row's
    // expand/collapse toggle from firing.
    window.addStepRevert = function(runId, index) {
        var step = document.getElementById('build-step-' + runId + '-' + index);
        if (!step) return;
        var row = step.querySelector('.build-step-row');
        if (!row || row.querySelector('.build-step-revert')) return;

        var btn = document.createElement('span');
        btn.className = 'build-step-revert';
        btn.setAttribute('role', 'button');
        btn.setAttribute('title', 'Revert the definition to before this step');
        btn.textContent = '↺';
        var armTimer = null;
        btn.addEventListener('click', function(e) {
            e.stopPropagation();
            if (btn.classList.contains('confirm')) {
                if (armTimer) { clearTimeout(armTimer); armTimer = null; }
                btn.classList.remove('confirm');
                btn.textContent = '↺';
                window.ant.post('revertStep', { runId: runId, index: index });
            } else {
                btn.classList.add('confirm');
                btn.textContent = 'Revert?';
                armTimer = setTimeout(function() {
                    btn.classList.remove('confirm');
                    btn.textContent = '↺';
                    armTimer = null;
                }, 3000);
            }
        });
        var chev = row.querySelector('.build-chev');
        row.insertBefore(btn, chev);
    };

    // Surgically trims a settled card to the kept steps after a partial step-revert:
    // removes every step row with data-index >= index and refreshes the progress header.
    // The run's final-message bubble (a separate chat message) is removed by the C# side.
    window.removeBuildStepsFrom = function(runId, index) {
        var card = buildCardEl(runId);
        if (!card) return;
        var steps = card.querySelectorAll('.build-step');
        for (var i = 0; i < steps.length; i++) {
            var si = parseInt(steps[i].getAttribute('data-index'), 10);
            if (!isNaN(si) && si >= index && steps[i].parentNode) {
                steps[i].parentNode.removeChild(steps[i]);
            }
        }
        updateBuildProgress(runId);
    };

    // ─── Finished-card replay (history reload) ───
    // Read-path counterpart to the live feeds: rebuilds a completed Build card from a persisted
    // BuildCardTrace using the SAME primitives the live feeds drive, then settles every step into
    // its terminal state so nothing animates. Per-pass notes and error-deltas are intentionally
    // absent (frontend-only data, never persisted). The run's final message renders as its own
    // assistant bubble after the card, mirroring the live flow.
    window.replayBuildCard = function(runId, traceJson) {
        if (!runId || !traceJson) return;
        var trace;
        try { trace = JSON.parse(traceJson); } catch (e) { return; }
        if (!trace) return;

        ensureBuildCard(runId);
        var steps = trace.steps || [];
        for (var i = 0; i < steps.length; i++) {
            var s = steps[i] || {};
            var idx = (typeof s.index === 'number') ? s.index : i;
            var step = ensureBuildStep(runId, idx);
            if (!step) continue;
            setBuildStepText(step, s.label || buildDefaultLabel(s.kind));
            var agent = step.querySelector('.build-step-agent');
            if (agent) agent.textContent = buildAgentLabel(s.kind);
            step.classList.remove('build-step-nolabel');

            // Recreate one pass row per recorded pass (1 = initial, then one per fix attempt).
            // The extra pass rows are the finished card's fixed-step signal — the live fix badge
            // is transient (the terminal updateBuildStepState below strips it anyway).
            var passCount = (s.passCount > 0) ? s.passCount : 1;
            for (var a = 1; a <= passCount; a++) window.addPass(runId, idx, a, null);

            // Tool chips have no stored per-pass attribution → attach to the initial pass.
            // Replay the recorded count so the chip's ×N dedupe suffix matches the live card.
            var chips = s.toolChips || [];
            for (var c = 0; c < chips.length; c++) {
                var chip = chips[c] || {};
                var n = (chip.count > 0) ? chip.count : 1;
                for (var k = 0; k < n; k++) window.addPassChip(runId, idx, 1, chip.toolName);
            }

            // Settle into the terminal state — this also clears the live glow addPass added.
            window.updateBuildStepState(runId, idx, s.success ? 'done' : 'failed', s.summary || '');
        }

        _replayingCard = true;
        try { window.finishBuildCard(runId, !!trace.success, null); }
        finally { _replayingCard = false; }

        if (trace.finalMessage) {
            window.addMessage(runId + '-final', 'assistant', trace.finalMessage, '', false);
        }
    };

    // Structured-envelope entry points the C# build-card feeds dispatch to.
    window.ant.on('renderBuildCard', function(p) { if (p) window.renderBuildCard(p.runId); });
    window.ant.on('renderBuildPlan', function(p) { if (p) window.renderBuildPlan(p.runId, p.steps, p.note); });
    window.ant.on('markPlanUpdated', function(p) { if (p) window.markPlanUpdated(p.runId, p.note); });
    window.ant.on('revisePlan', function(p) { if (p) window.revisePlan(p.runId, p.steps); });
    window.ant.on('setBuildStepAgent', function(p) { if (p) window.setBuildStepAgent(p.runId, p.index, p.kind); });
    window.ant.on('updateBuildStepState', function(p) { if (p) window.updateBuildStepState(p.runId, p.index, p.state, p.sub); });
    window.ant.on('addPass', function(p) { if (p) window.addPass(p.runId, p.index, p.attempt, p.label); });
    window.ant.on('addPassChip', function(p) { if (p) window.addPassChip(p.runId, p.index, p.attempt, p.toolName); });
    window.ant.on('addPlanChip', function(p) { if (p) window.addPlanChip(p.runId, p.index, p.toolName); });
    window.ant.on('setPlanMessage', function(p) { if (p) window.setPlanMessage(p.runId, p.index, p.message); });
    window.ant.on('markStepFix', function(p) { if (p) window.markStepFix(p.runId, p.index); });
    window.ant.on('setPassMessage', function(p) { if (p) window.setPassMessage(p.runId, p.index, p.attempt, p.message); });
    window.ant.on('setPassResult', function(p) { if (p) window.setPassResult(p.runId, p.index, p.attempt, p.text); });
    window.ant.on('finishBuildCard', function(p) { if (p) window.finishBuildCard(p.runId, p.success, p.summary); });
    window.ant.on('replayBuildCard', function(p) { if (p) window.replayBuildCard(p.runId, p.trace); });
    window.ant.on('removeBuildStepsFrom', function(p) { if (p) window.removeBuildStepsFrom(p.runId, p.index); });
    window.ant.on('truncateChatFrom', function(p) { if (p && p.anchorId) window.truncateChatFrom(p.anchorId); });
    window.ant.on('truncateChatAfter', function(p) { if (p && p.anchorId) window.truncateChatAfter(p.anchorId); });

    // ─── Signal readiness ───
    bridgeCall('ready', null);
})();
";
        }
    }
}
