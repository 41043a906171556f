using System;
using System.Text;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Constructs all HTML content strings for the native chat window.
    /// Includes panels, header, composer, and loading indicator components.
    /// </summary>
    internal static partial class ChatHtmlBuilder
    {
        /// <summary>
        /// Builds the HTML for the loading indicator bubble.
        /// </summary>
        private static string BuildLoadingHtml()
        {
            // Verbatim string, so each doubled quote becomes one double quote in the output. The
            // markup is constant, so every call returns the same indicator, with the id
            // loading-indicator and the text Thinking....
            return @"<div id=""loading-indicator"">
  <div class=""message-bubble"">
    <div class=""loading-container"">
      <div class=""spinner""></div>
      <span class=""loading-text"">Thinking...</span>
    </div>
  </div>
</div>";
        }

        /// <summary>
        /// Builds the single-row app header (new-chat / history buttons and model badge left,
        /// centred logo, status / theme / account / close icon buttons right).
        /// </summary>
        private static string BuildHeaderHtml(string logoUri)
        {
            // Eight small radial tick marks just outside the sun centre, shared by both themes.
            const double center = 8.0;
            // The sun disc drawn below has radius 3 around (8,8). Ticks running from radius 4.8 to
            // 7 leave a gap around the disc and end at 15, inside the 0–16 viewBox.
            const double innerR = 4.8, outerR = 7;
            // Collects the eight line elements, which are then interpolated as {ticks} into the
            // theme button's stroke group.
            var ticks = new StringBuilder();
            // Eight steps of a quarter-pi angle give a tick every 45 degrees around the full
            // circle.
            for (int i = 0; i < 8; i++)
            {
                // The angle is in radians: i=0 gives 0 (pointing right along +x), i=2 gives pi/2,
                // and i=4 gives pi.
                double ang = i * Math.PI / 4.0;
                // Inner endpoint. For i=0 this is 8 + 1·4.8 = 12.8. For i=1 it is 8 + 0.7071·4.8 ≈
                // 11.39.
                double x1 = center + Math.Cos(ang) * innerR;
                // SVG's y axis points down, so angles increase clockwise on screen. For i=1, y1
                // also comes to about 11.39.
                double y1 = center + Math.Sin(ang) * innerR;
                // Outer endpoint on the same ray. For i=0 this is 8 + 7 = 15. For i=1 it is about
                // 12.95.
                double x2 = center + Math.Cos(ang) * outerR;
                // For i=2, Math.Cos(pi/2) is a tiny nonzero value rather than exactly 0. The
                // two-decimal format below rounds that noise away, so x comes out as plain 8.
                double y2 = center + Math.Sin(ang) * outerR;
                // InvariantCulture forces a dot as the decimal separator, which SVG attributes
                // need even under locales that use a comma. The 0.## format keeps at most two
                // decimals and drops trailing zeros, so 12.8 is written as 12.8 and 15.0 as 15.
                ticks.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "<line x1='{0:0.##}' y1='{1:0.##}' x2='{2:0.##}' y2='{3:0.##}'/>", x1, y1, x2, y2));
            }

            // Center the wordmark when available; fall back to the plain-text wordmark otherwise
            // (e.g. in tests where the image URI is not provided).
            string wordmarkHtml = string.IsNullOrEmpty(logoUri)
                ? "Ant"
                : "<img src='" + logoUri + "' alt='Ant'/>";

            // Interpolated verbatim string that uses single-quoted attributes, so no quote
            // escaping is needed. No literal braces appear, so only {wordmarkHtml} and {ticks} are
            // substituted, and the StringBuilder is inserted through its ToString. The health
            // button starts with the st-unknown class and the badge span starts empty. The theme
            // button holds both the sun and the moon groups at once.
            return $@"<div id='app-header'>
  <div class='hdr-group hdr-left'>
    <button id='hdr-newchat' class='hdr-icon' type='button' data-tip='New chat session' aria-label='New chat session'>
      <svg viewBox='0 0 16 16'><line class='stroke' x1='8' y1='3.5' x2='8' y2='12.5'/><line class='stroke' x1='3.5' y1='8' x2='12.5' y2='8'/></svg>
    </button>
    <button id='hdr-history' class='hdr-icon' type='button' data-tip='Chat history' aria-label='Chat history'>
      <svg viewBox='0 0 16 16'><circle class='stroke' cx='8' cy='8' r='6'/><line class='stroke' x1='8' y1='8' x2='8' y2='4.4'/><line class='stroke' x1='8' y1='8' x2='11' y2='8'/></svg>
    </button>
    <span id='hdr-badge' class='hdr-badge'></span>
  </div>
  <div class='hdr-logo'>{wordmarkHtml}</div>
  <div class='hdr-group hdr-right'>
    <button id='hdr-health' class='hdr-icon st-unknown' type='button' data-tip='Backend status' aria-label='Backend status'>
      <svg viewBox='0 0 16 16'>
        <path class='stroke' d='M1.4 9 H3.9 L5.2 5.6 L7.3 11.8 L8.6 9 H9.9'/>
        <circle class='ring' cx='11.6' cy='4.4' r='3.9'/>
        <circle id='hdr-health-dot' cx='11.6' cy='4.4' r='3.3'/>
      </svg>
    </button>
    <button id='hdr-theme' class='hdr-icon' type='button' data-tip='Switch to dark theme' aria-label='Toggle theme'>
      <svg viewBox='0 0 16 16'>
        <g class='theme-sun'><circle class='fill' cx='8' cy='8' r='3'/><g class='stroke'>{ticks}</g></g>
        <g class='theme-moon'><path class='fill' d='M11 3 A5.5 5.5 0 1 0 11 13 A4.2 4.2 0 1 1 11 3 Z'/></g>
      </svg>
    </button>
    <button id='hdr-user' class='hdr-icon' type='button' data-tip='Account' aria-label='Account'>
      <svg viewBox='0 0 16 16'>
        <circle class='stroke' cx='8' cy='5.4' r='2.7'/>
        <path class='stroke' d='M3.3 13 A4.9 4.9 0 0 1 12.7 13'/>
        <g id='hdr-user-dot'><circle class='ring' cx='12.4' cy='12.4' r='2.7'/><circle class='dot' cx='12.4' cy='12.4' r='2.1'/></g>
      </svg>
    </button>
    <button id='hdr-close' class='hdr-icon' type='button' data-tip='Close chat' aria-label='Close chat'>
      <svg viewBox='0 0 16 16'><line class='stroke' x1='4.2' y1='4.2' x2='11.8' y2='11.8'/><line class='stroke' x1='11.8' y1='4.2' x2='4.2' y2='11.8'/></svg>
    </button>
  </div>
</div>";
        }

        /// <summary>
        /// Builds the HTML for the chat composer.
        /// </summary>
        private static string BuildComposerHtml(bool devMode)
        {
            // The Dev mode pill is only emitted when dev mode is on.
            string devModePill = devMode ? "\n      <button class='composer-mode' type='button' data-mode='Dev'>Dev</button>" : "";

            // data-dev records the dev flag as "1" or "0" on the root element. devModePill starts
            // with a newline and indentation, so when it is present the Dev button lands on its
            // own line after Build. When it is absent, the empty string leaves the Build line
            // unchanged. Ask carries the active class, so it is the mode selected in the initial
            // markup.
            return $@"<div id='composer' data-dev='{(devMode ? "1" : "0")}'>
  <div id='composer-context-banner'>Selected components are sent as context &mdash; with none selected, Ant sees a blank canvas.</div>
  <div id='composer-plugins'>
    <span class='plug-label'>PLUGINS</span>
    <button id='plug-add' class='plug-add' type='button' data-tip='Add plugins to this session' aria-label='Add plugins'>+</button>
    <div id='plug-chips'></div>
  </div>
  <div id='composer-input-wrap'>
    <textarea id='composer-input' rows='1' placeholder='Ask questions or get help with planning...'></textarea>
  </div>
  <div id='composer-files'></div>
  <div id='composer-context'></div>
  <div id='composer-bottom'>
    <button id='composer-attach' class='composer-icon' type='button' data-tip='Attach files — images .png .jpg .jpeg .webp (up to 4) or text/code .txt .csv .json .xml .py .cs .vb .md .yaml .yml (200 KB total)' aria-label='Attach files'>
      <svg viewBox='0 0 24 24'><path class='stroke' d='M21.44 11.05l-9.19 9.19a6 6 0 0 1-8.49-8.49l9.19-9.19a4 4 0 0 1 5.66 5.66l-9.2 9.19a2 2 0 0 1-2.83-2.83l8.49-8.48'/></svg>
    </button>
    <button id='composer-capture' class='composer-icon' type='button' data-tip='Capture active Rhino viewport' aria-label='Capture viewport'>
      <svg viewBox='0 0 24 24'><path class='stroke' d='M23 19a2 2 0 0 1-2 2H3a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h3l2-3h8l2 3h3a2 2 0 0 1 2 2z'/><circle class='stroke' cx='12' cy='13' r='4'/></svg>
    </button>
    <div class='composer-modes'>
      <button class='composer-mode active' type='button' data-mode='Ask' data-tip='Ask the LLM about your definition or get help planning'>Ask</button>
      <button class='composer-mode' type='button' data-mode='Build' data-tip='Build the canvas — components, connections, and scripts together'>Build</button>{devModePill}
    </div>
    <div id='composer-usage' class='composer-usage' aria-label='Monthly usage'>
      <span id='composer-usage-ring' class='mini-ring'></span>
      <span id='composer-usage-pct' class='mini-pct'></span>
    </div>
    <button id='composer-send' type='button' data-tip='Send message' aria-label='Send message'>
      <svg class='ic-send' viewBox='0 0 24 24'><g class='stroke'><line x1='12' y1='19' x2='12' y2='5.5'/><polyline points='6 11 12 5 18 11'/></g></svg>
      <svg class='ic-stop' viewBox='0 0 24 24'><rect x='6' y='6' width='12' height='12' rx='2' fill='currentColor'/></svg>
    </button>
  </div>
</div>";
        }

        /// <summary>
        /// Window.ant postMessage → C# bridge shim.
        /// C#→JS uses ExecuteScriptAsync(\"window.ant.dispatch('type', <payload>)\"); the reply for a
        /// request is JS→C#→JS: JS posts { id } and C# pushes window.ant.resolve('id', JSON).
        /// JS→C# is the antbridge:// URL scheme intercepted by the platform web view.
        /// </summary>
        private static string BuildAntBridgeJs()
        {
            // The script returns early if window.ant already exists, so injecting it again keeps
            // existing handlers and pending requests. All sends go through one outbox that issues
            // one navigation per macrotask and waits until the DOM is ready. Envelopes are JSON
            // encoded as URL-safe base64. One longer than 8000 characters is split into chunks:
            // for example, 20000 characters gives ceil(20000/8000) = 3 chunks of 8000, 8000 and
            // 4000. Chunk ids (c) and request ids (r) share one counter. A request rejects after
            // 5000 ms by default. If a JSON reply fails to parse, resolve delivers the raw string
            // instead. The final ping is queued until sending opens.
            return @"
(function() {
    'use strict';
    if (window.ant) return;

    var handlers = {};   // type -> function(payload)
    var pending = {};     // request id -> { resolve, reject, timer }
    var nextId = 0;

    // Max base64 chars carried in a single antbridge:// URL. Conservative so it stays under
    // both WebView2 and WKWebView URL-length limits; larger envelopes are auto-chunked.
    var MAX_PAYLOAD = 8000;
    var outbox = [];      // queued antbridge:// urls awaiting send
    var sending = false;
    var sendEnabled = false;  // gate: don't navigate until the document is loaded

    // URL-safe base64 (no +, /, =) so slices are safe as URL path segments. The C# side
    // (WebViewBridge.DecodeBase64) reverses -/_ and restores padding.
    function encode(obj) {
        var b = btoa(unescape(encodeURIComponent(JSON.stringify(obj))));
        return b.replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
    }

    // Serialize sends: window.location can only have ONE navigation pending at a time, so
    // firing two in the same turn drops the first. Send one per macrotask and yield so the
    // host can cancel-and-consume each navigation before the next is issued.
    function enqueue(url) { outbox.push(url); drain(); }
    function drain() {
        if (!sendEnabled || sending || !outbox.length) return;
        sending = true;
        var url = outbox.shift();
        try { window.location.href = url; } catch (e) { /* never throw into UI code */ }
        setTimeout(function() { sending = false; drain(); }, 0);
    }

    // Hold all navigations until the document is loaded — window.location posts fired during
    // initial parse are silently dropped by WKWebView. Queued messages flush, in order, here.
    function enableSending() { if (!sendEnabled) { sendEnabled = true; drain(); } }
    if (document.readyState === 'complete' || document.readyState === 'interactive') {
        setTimeout(enableSending, 0);
    } else {
        document.addEventListener('DOMContentLoaded', enableSending);
        window.addEventListener('load', enableSending);
    }

    // JS -> C#: post a structured envelope. Small ones go as antbridge://msg/<b64>; large ones
    // are split into antbridge://chunk/<cid>/<seq>/<total>/<part> and reassembled in C#.
    function rawPost(envelope) {
        var data = encode(envelope);
        if (data.length <= MAX_PAYLOAD) {
            enqueue('antbridge://msg/' + data);
            return;
        }
        var cid = 'c' + (++nextId);
        var total = Math.ceil(data.length / MAX_PAYLOAD);
        for (var i = 0; i < total; i++) {
            enqueue('antbridge://chunk/' + cid + '/' + i + '/' + total + '/' + data.substr(i * MAX_PAYLOAD, MAX_PAYLOAD));
        }
    }

    window.ant = {
        // Fire-and-forget JS -> C#.
        post: function(type, payload) {
            rawPost({ type: type, id: null, payload: (payload === undefined ? null : payload) });
        },
        // JS -> C# request expecting a resolve(). Returns a Promise.
        request: function(type, payload, timeoutMs) {
            var id = 'r' + (++nextId);
            var to = timeoutMs || 5000;
            return new Promise(function(resolve, reject) {
                var timer = setTimeout(function() {
                    if (pending[id]) { delete pending[id]; reject(new Error('ant.request timeout: ' + type)); }
                }, to);
                pending[id] = { resolve: resolve, reject: reject, timer: timer };
                rawPost({ type: type, id: id, kind: 'request', payload: (payload === undefined ? null : payload) });
            });
        },
        // C# -> JS: deliver a message to the registered handler. payloadJson is a JSON string.
        dispatch: function(type, payloadJson) {
            var payload = null;
            if (payloadJson !== undefined && payloadJson !== null && payloadJson !== '') {
                try { payload = JSON.parse(payloadJson); } catch (e) { payload = payloadJson; }
            }
            var fn = handlers[type];
            if (fn) {
                try { fn(payload); }
                catch (e) { window.ant.post('clienterror', { where: 'dispatch:' + type, message: String(e && e.message || e) }); }
            }
        },
        // C# -> JS: resolve a pending request.
        resolve: function(id, json) {
            var p = pending[id];
            if (!p) return;
            delete pending[id];
            clearTimeout(p.timer);
            var val = null;
            if (json !== undefined && json !== null && json !== '') {
                try { val = JSON.parse(json); } catch (e) { val = json; }
            }
            p.resolve(val);
        },
        on: function(type, fn) { handlers[type] = fn; },
        off: function(type) { delete handlers[type]; },
        // Low-level: enqueue a fully-formed antbridge:// url. Exposed so the legacy
        // bridgeCall (ready / clarification-submit / copy / …) shares this single send
        // queue — otherwise its window.location writes race with ours and drop messages.
        _enqueue: function(url) { enqueue(url); }
    };

    // ─── Dev self-test (driven by C#; validates large-payload round-trips) ───
    function checksum(s) {
        s = s || '';
        var h = 0;
        for (var i = 0; i < s.length; i++) { h = (h * 31 + s.charCodeAt(i)) % 1000000007; }
        return h;
    }
    function mkString(n) {
        var a = [];
        for (var i = 0; i < n; i++) { a.push(String.fromCharCode(33 + (i % 94))); }
        return a.join('');
    }
    // C# dispatches a large payload here; we report back its length+checksum.
    window.ant.on('selftestEcho', function(p) {
        var data = (p && p.data) || '';
        window.ant.post('selftestEchoResult', { len: data.length, sum: checksum(data) });
    });
    // C# asks us to post a large payload (tests the JS->C# URL-length cap, esp. on WKWebView).
    window.ant.on('selftestBigRequest', function(p) {
        var n = (p && p.size) || 20000;
        var s = mkString(n);
        window.ant.post('selftestBig', { len: s.length, sum: checksum(s), data: s });
    });

    // Announce the bridge so C# can log it (and, in dev, kick off the self-test).
    // Queued now; actually sent once the document is loaded (see the send gate above).
    window.ant.post('ping', { ua: navigator.userAgent });
})();
";
        }
    }
}
