using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using EtoHeadless;
using GH_Plugin.InlineChat;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Configuration;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ant.Tests
{
    /// <summary>
    /// The chat window's page messages for clarification, rating, revert, theme, feedback, welcome
    /// cards, health, usage, copy and links, delivered as the page posts them after the host's start.
    /// </summary>
    public class ChatWindowMoreTests
    {
        /// <summary>
        /// A single host instance is shared with the other test classes, so every wait counts only
        /// scripts past a mark taken within the test.
        /// </summary>
        private static readonly PluginHost P = PluginHost.Instance;

        [Fact]
        public void Clarification_CaptureSelectionAndAnswer_ResumeTheBuildWithTheChosenComponent()
        {
            // The chat is opened before the document is cleared, so the build below starts from an
            // empty canvas.
            var wv = OpenChat();
            P.ClearDocument();
            int from = Count(wv);
            Post(wv, "submitPrompt", new JObject { ["text"] = "make something nice", ["mode"] = "Build" });
            var question = (JObject)Dispatched(wv, from, "showClarification")["questions"][0];
            Assert.Contains(question["Options"], o => (string)o["Value"] == "Panel");

            // The slider is added and selected inside P.Ui, so the capture below has exactly one
            // selected object to report.
            var slider = P.Ui(() =>
            {
                var s = new GH_NumberSlider();
                P.Document.AddObject(s, false);
                s.Attributes.Selected = true;
                return s;
            });
            from = Count(wv);
            // This message carries the id "r1" with kind "request", so its answer comes back as a
            // window.ant.resolve call keyed by that id rather than as a dispatch.
            HeadlessPlatform.PostFromPage(wv, new JObject { ["type"] = "captureSelection", ["id"] = "r1", ["kind"] = "request", ["payload"] = new JObject { ["questionId"] = question["Id"] } }.ToString());
            const string resolve = "window.ant&&window.ant.resolve(";
            // The second resolve argument is a JSON string; it is read through Args and then
            // parsed again to get the capture object.
            var capture = JObject.Parse((string)Args(WaitScript(wv, from, s => s.StartsWith(resolve + "\"r1\""), "the capture answer"), resolve)[1]);
            Assert.Equal(1, (int)capture["selectedCount"]);
            Assert.Contains(slider.InstanceGuid.ToString(), (string)capture["graphData"]);

            // The answers are keyed by question id, and choosing the Panel option is what the
            // resumed build acts on.
            Post(wv, "clarificationSubmit", new JObject
            {
                [(string)question["Id"]] = new JObject { ["QuestionId"] = question["Id"], ["TextValue"] = null, ["SelectedOption"] = "Panel", ["SelectedComponentsSchema"] = null },
            });
            // The build resumes in the background, so the test polls for a panel for up to 30 s
            // instead of waiting on a task.
            PluginHost.WaitFor(() => P.Ui(() => P.Document.Objects.OfType<GH_Panel>().Any()), "the resumed build adding a panel", 30000);
            Assert.Contains(P.Backend.Requests, r => r.Path == "/api/commands/build/resume" && r.Body.Contains("\"clarification\"") && r.Body.Contains("\"Panel\""));
            WaitIdle();
        }

        [Fact]
        public void RateResponse_PostsTheRatingForTheRun()
        {
            var wv = OpenChat();
            int from = Count(wv);
            Post(wv, "submitPrompt", new JObject { ["text"] = "What is on the canvas?", ["mode"] = "Ask" });
            // The run id is taken from the single-quoted first argument of addFeedbackPrompt. For
            // a script addFeedbackPrompt('abc', …) the group holds abc.
            var runId = Regex.Match(WaitScript(wv, from, s => s.Contains("addFeedbackPrompt('"), "the rating prompt", 30000), @"addFeedbackPrompt\('([^']+)'").Groups[1].Value;
            WaitIdle();

            Post(wv, "rateResponse", new JObject { ["runId"] = runId, ["positive"] = false });
            // A request counts only when both its RunId and its IsPositive value match. A bool?
            // cast keeps a missing IsPositive from throwing.
            PluginHost.WaitFor(() => P.Backend.Requests.Any(r => r.Path == "/api/commands/response-rating"
                && (string)JObject.Parse(r.Body)["RunId"] == runId && (bool?)JObject.Parse(r.Body)["IsPositive"] == false), "the rating request");
        }

        [Fact]
        public void RevertStep_RestoresTheStepSnapshotThenThePreBuildSnapshot()
        {
            var wv = OpenChat();
            P.ClearDocument();
            int from = Count(wv);
            Post(wv, "submitPrompt", new JObject { ["text"] = "Number Slider then Panel", ["mode"] = "Build" });
            // The finished card's payload carries the run id that the revert messages refer to.
            var runId = (string)Dispatched(wv, from, "finishBuildCard", 30000)["runId"];
            WaitIdle();
            // Names() is sorted, so this order does not depend on the order the objects were
            // added.
            Assert.Equal(new[] { "Number Slider", "Panel" }, Names());

            from = Count(wv);
            // Reverting index 1 restores the snapshot taken before step 2, so only the first
            // step's slider remains.
            Post(wv, "revertStep", new JObject { ["runId"] = runId, ["index"] = 1 });
            WaitScript(wv, from, s => s.Contains("Reverted the canvas to before step 2."), "the step revert");
            Assert.Equal(new[] { "Number Slider" }, Names());
            Assert.Equal(runId, (string)Dispatched(wv, from, "removeBuildStepsFrom")["runId"]);

            from = Count(wv);
            // Reverting index 0 goes back to before the whole build: the canvas empties and the
            // prompt returns to the composer.
            Post(wv, "revertStep", new JObject { ["runId"] = runId, ["index"] = 0 });
            Assert.Equal("Number Slider then Panel", (string)Dispatched(wv, from, "setComposerText")["text"]);
            Assert.Empty(Names());
            PluginHost.WaitFor(() => P.Backend.Requests.Count(r => r.Path.EndsWith("/truncate")) >= 2, "the backend truncations");
            // Reverse().Take(2) yields the last two truncations, newest first. The index-0 revert
            // kept 0 steps and the earlier index-1 revert kept 1, giving {0, 1}.
            var keep = P.Backend.Requests.Where(r => r.Path.EndsWith("/truncate")).Reverse().Take(2).Select(r => (int)JObject.Parse(r.Body)["KeepStepCount"]);
            Assert.Equal(new[] { 0, 1 }, keep);
        }

        [Fact]
        public void ToggleTheme_SwitchesPushesAndSavesTheTheme()
        {
            var wv = OpenChat();
            // The mode and dark flag are read before the toggle; the finally puts the mode back so
            // later tests see the theme they started with.
            var before = ChatThemeManager.Instance.Mode;
            bool wasDark = ChatThemeManager.Instance.IsDark;
            try
            {
                int from = Count(wv);
                Post(wv, "toggleTheme", null);
                Assert.Equal(!wasDark, (bool)Dispatched(wv, from, "setThemeMode")["isDark"]);
                Assert.Contains(P.Ui(() => HeadlessPlatform.ScriptsOf(wv).Skip(from).ToList()), s => s.Contains("updateTheme('"));
                // The toggled theme is saved to the state store's theme section as "Dark" or
                // "Light", the opposite of the starting state.
                Assert.Equal(wasDark ? "Light" : "Dark", (string)AntStateStore.GetSection<JObject>("theme")["Mode"]);
            }
            finally { ChatThemeManager.Instance.SetMode(before); }
        }

        [Fact]
        public void FeedbackView_SubmitsTheTextToTheBackend()
        {
            var wv = OpenChat();
            int from = Count(wv);
            // Navigating to this antbridge address opens the feedback view, as a link in the page
            // would.
            HeadlessPlatform.Navigate(wv, "antbridge://open-feedback/");
            WaitScript(wv, from, s => s.Contains("dispatch(\"showFeedback\""), "the feedback view");

            Post(wv, "feedbackSubmit", new JObject { ["text"] = "  The revert button saved my afternoon.  " });
            // Waiting for a non-empty success text skips any status dispatches before the thanks.
            var status = WaitDispatched(wv, from, "setFeedbackStatus", p => !string.IsNullOrEmpty((string)p["success"]));
            // Later waits start from this mark, so they see only what follows the thanks.
            int shown = Count(wv);
            Assert.StartsWith("Thank you!", (string)status["success"]);
            // The backend receives the text trimmed of its surrounding spaces.
            Assert.Contains(P.Backend.Requests, r => r.Path == "/api/commands/feedback" && (string)JObject.Parse(r.Body)["FeedbackText"] == "The revert button saved my afternoon.");
            // A second submit while the thanks shows: the view returns once, and no timer tick fails after it.
            object failed = null;
            // Unhandled exceptions from the Eto application are captured, so a failing timer tick
            // after the second submit becomes a test failure.
            EventHandler<Eto.UnhandledExceptionEventArgs> onFailure = (_, e) => failed = e.ExceptionObject;
            P.Ui(() => Eto.Forms.Application.Instance.UnhandledException += onFailure);
            Post(wv, "feedbackSubmit", new JObject { ["text"] = "And the undo." });
            WaitScript(wv, shown, s => s.Contains("dispatch(\"focusComposer\""), "the return to the chat");
            // This pause leaves time for any delayed tick after the thanks to run before the
            // handler is removed and the result checked.
            Thread.Sleep(4500);
            P.Ui(() => Eto.Forms.Application.Instance.UnhandledException -= onFailure);
            Assert.Null(failed);
        }

        [Fact]
        public void NewChat_ShowsTheBackendsWelcomeCards()
        {
            var wv = OpenChat();
            WaitIdle();
            int from = Count(wv);
            Post(wv, "newChat", null);
            // The wait matches the card set that has this title, so an earlier render of other
            // cards does not end it.
            var cards = WaitDispatched(wv, from, "renderWelcomeCards", p => p["cards"].Any(c => (string)c["title"] == "Build from a sentence"));
            // The card links point to the backend's own base address followed by a slash.
            Assert.Contains(cards["cards"], c => (string)c["linkUrl"] == P.Backend.BaseUrl + "/");
        }

        [Fact]
        public void ShowChat_PushesTheBackendHealth()
        {
            var wv = OpenChat();
            P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
            int from = Count(wv);
            // Hiding and then showing the chat again is what prompts the health push checked here.
            P.Ui(() => InlineChatPlugin.ChatManager.ShowChat());
            JObject live;
            // The live health report is fetched directly from the backend, so the pushed values
            // are compared to what it reports now.
            using (var http = new HttpClient())
                live = JObject.Parse(http.GetStringAsync(P.Backend.BaseUrl + "/healthz/full").Result);
            // A first poll has been seen to report "down" in a full run (a connection left from the error-path test's backend restart, likely); the next poll, 15 s on, reads it again.
            var health = WaitDispatched(wv, from, "setBackendHealth", p => (string)p["status"] == (string)live["status"], 20000);
            Assert.Equal((string)live["status"], (string)health["status"]);
            Assert.Equal((string)live["llm"]["status"], (string)health["llm"]["status"]);
            Assert.Equal((string)live["llm"]["message"], (string)health["llm"]["message"]);
        }

        [Fact]
        public void ShowChat_PushesTheAccountsUsageAndPlan()
        {
            var wv = OpenChat();
            P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
            // The plan is set to Studio with a null amount and false; the finally puts back Free
            // with 1.00 and true, so later usage checks start from that plan.
            P.Backend.SetPlan("Studio", null, false);
            try
            {
                int from = Count(wv);
                P.Ui(() => InlineChatPlugin.ChatManager.ShowChat());
                var usage = WaitDispatched(wv, from, "usageUpdated", p => (string)p["planName"] == "Studio");
                Assert.False((bool)usage["hasLimit"]);
                Assert.Equal("Manage plan & billing", (string)usage["upgradeLabel"]);
                Assert.Equal("user@example.com", (string)usage["email"]);
            }
            finally { P.Backend.SetPlan("Free", 1.00m, true); }
        }

        [Fact]
        public void CopyAndOpenUrl_CopyToTheClipboard_AndHandOnlyHttpLinksToTheShell()
        {
            var wv = OpenChat();
            // The copy payload is a JSON string literal in Base64; the clipboard must hold the
            // decoded text without its quotes.
            HeadlessPlatform.Navigate(wv, "antbridge://copy/" + Convert.ToBase64String(Encoding.UTF8.GetBytes("\"print('hi')\"")));
            PluginHost.WaitFor(() => P.Ui(() => new Eto.Forms.Clipboard().Text) == "print('hi')", "the clipboard text");

            // Mono's shell execute runs a URL as a program found on PATH: a recorder placed there
            // stands in for the browser, so the hand-off is seen and nothing is opened.
            var bin = Path.Combine(P.Home, "open-bin");
            var log = Path.Combine(P.Home, "opened.txt");
            // Both schemes get a recorder at the path a URL resolves to under bin. An ftp hand-off
            // would therefore be logged too, which makes the DoesNotContain check meaningful.
            foreach (var scheme in new[] { "http:", "ftp:" })
            {
                var program = Path.Combine(bin, scheme, "127.0.0.1", "ant-open-check");
                Directory.CreateDirectory(Path.GetDirectoryName(program));
                // Each recorder appends its own path ($0) to the log, so the log shows which
                // scheme was handed to the shell.
                File.WriteAllText(program, "#!/bin/sh\necho \"$0\" >> '" + log + "'\n");
                // Without the execute bit, the shell could not run the recorder, so no hand-off
                // would be logged.
                System.Diagnostics.Process.Start("chmod", "+x '" + program + "'").WaitForExit();
            }
            var path = Environment.GetEnvironmentVariable("PATH");
            // PATH is changed for the whole process, and the finally restores it so other tests
            // and processes are not affected.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                foreach (var url in new[] { "ftp://127.0.0.1/ant-open-check", "http://127.0.0.1/ant-open-check" })
                    HeadlessPlatform.Navigate(wv, "antbridge://open-url/" + Convert.ToBase64String(Encoding.UTF8.GetBytes("\"" + url + "\"")));
                // The ftp link is navigated first. Once the later http entry appears, the ftp
                // absence is checked.
                PluginHost.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("http:"), "the http link handed to the shell");
                Assert.DoesNotContain("ftp:", File.ReadAllText(log));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void ErrorPaths_RevertWithoutSnapshots_BlankFeedback_FeedbackWithoutKey()
        {
            var wv = OpenChat();
            WaitIdle();
            int from = Count(wv);
            // No snapshots exist for this run id, so the revert is refused with a message rather
            // than changing the canvas.
            Post(wv, "revertStep", new JObject { ["runId"] = "no-such-run", ["index"] = 0 });
            WaitScript(wv, from, s => s.Contains("its revert points are unavailable"), "the revert refusal");

            HeadlessPlatform.Navigate(wv, "antbridge://open-feedback/");
            WaitScript(wv, from, s => s.Contains("dispatch(\"showFeedback\""), "the feedback view");
            // The feedback request count is taken now. The signed-out submit below must leave it
            // unchanged, proving nothing was sent without a key.
            int feedbackRequests = P.Backend.Requests.Count(r => r.Path == "/api/commands/feedback");
            Post(wv, "feedbackSubmit", new JObject { ["text"] = "   " });
            // Text made only of spaces counts as empty and is rejected before any request is sent.
            Assert.Equal("Please enter your feedback before submitting.", (string)WaitDispatched(wv, from, "setFeedbackStatus", p => (string)p["error"] != "")["error"]);

            // After signing out no key is configured. The finally signs back in, so later tests
            // run signed in even if an assertion fails.
            P.SignOut();
            try
            {
                from = Count(wv);
                Post(wv, "feedbackSubmit", new JObject { ["text"] = "Signed out now" });
                Assert.StartsWith("❌ No API key configured", (string)WaitDispatched(wv, from, "setFeedbackStatus", p => (string)p["error"] != "")["error"]);
                Assert.Equal(feedbackRequests, P.Backend.Requests.Count(r => r.Path == "/api/commands/feedback"));
            }
            finally { P.SignIn(); }
            from = Count(wv);
            // Cancelling the feedback view returns focus to the chat composer.
            Post(wv, "feedbackCancel", null);
            WaitScript(wv, from, s => s.Contains("dispatch(\"focusComposer\""), "the return to the chat");
        }

        // ── helpers ──

        /// <summary>Signs in and opens the chat window as the toolbar does; returns its web view once the page is ready.</summary>
        private static Eto.Forms.WebView OpenChat()
        {
            // Signs in first, so the chat opens in its signed-in state.
            P.SignIn();
            P.Ui(() => InlineChatPlugin.ChatManager.ShowChat());
            // The window is shown through P.Ui, and the wait gives it up to the default timeout to
            // become active.
            PluginHost.WaitFor(() => P.Ui(() => InlineChatPlugin.ChatManager.IsActive), "the chat window");
            var wv = P.Ui(() => Form().Children.OfType<Eto.Forms.WebView>().Single());
            // The page counts as ready once it has received its first script.
            PluginHost.WaitFor(() => Count(wv) > 0, "the page's ready");
            return wv;
        }

        /// <summary>
        /// Single throws unless exactly one ChatWindowForm is still undisposed, so an earlier
        /// closed form cannot be picked.
        /// </summary>
        private static ChatWindowForm Form() => Eto.Forms.Application.Instance.Windows.OfType<ChatWindowForm>().Single(f => !f.IsDisposed);

        /// <summary>
        /// A run counts as finished when the session stops processing, polled for up to 30 s.
        /// </summary>
        private static void WaitIdle() => PluginHost.WaitFor(() => P.Ui(() => !Form().Session.IsProcessing), "the run to finish", 30000);

        /// <summary>
        /// Names are sorted so comparisons do not depend on the order the objects were added.
        /// </summary>
        private static string[] Names() => P.Ui(() => P.Document.Objects.Select(o => o.Name).OrderBy(n => n).ToArray());

        /// <summary>
        /// The number of scripts the page has received so far, used as the start mark for the
        /// waits.
        /// </summary>
        private static int Count(Eto.Forms.WebView wv) => HeadlessPlatform.ScriptsOf(wv).Count;

        /// <summary>
        /// Wraps the payload in the page's message shape with type, a null id and payload; only
        /// captureSelection above sends an id, to get a resolve answer.
        /// </summary>
        private static void Post(Eto.Forms.WebView wv, string type, JObject payload)
            => HeadlessPlatform.PostFromPage(wv, new JObject { ["type"] = type, ["id"] = null, ["payload"] = payload }.ToString());

        private static string WaitScript(Eto.Forms.WebView wv, int from, Func<string, bool> match, string what, int timeoutMs = 15000)
        {
            string found = null;
            // Polls until a script after the mark satisfies the match, then returns it; WaitFor
            // ends the test with the what text if the timeout passes first.
            PluginHost.WaitFor(() => (found = HeadlessPlatform.ScriptsOf(wv).Skip(from).FirstOrDefault(match)) != null, what, timeoutMs);
            return found;
        }

        /// <summary>The payload of the first <c>window.ant.dispatch(type, json)</c> pushed since <paramref name="from"/> that matches.</summary>
        private static JObject WaitDispatched(Eto.Forms.WebView wv, int from, string type, Func<JObject, bool> match, int timeoutMs = 15000)
        {
            JObject found = null;
            // Only scripts that start with a dispatch of the given type are read. Their second
            // argument is the payload JSON string; an empty string becomes an empty object, so
            // match always receives a JObject.
            PluginHost.WaitFor(() => (found = HeadlessPlatform.ScriptsOf(wv).Skip(from)
                .Where(s => s.StartsWith("window.ant&&window.ant.dispatch(\"" + type + "\","))
                .Select(s => (string)Args(s, "window.ant&&window.ant.dispatch(")[1])
                .Select(j => j == "" ? new JObject() : JObject.Parse(j))
                .FirstOrDefault(match)) != null, type, timeoutMs);
            return found;
        }

        /// <summary>The JSON arguments of a <c>prefix(a, b);</c> script.</summary>
        private static JArray Args(string script, string prefix) => JArray.Parse("[" + script.Substring(prefix.Length).TrimEnd(';', ')') + "]");

        /// <summary>
        /// Takes the first dispatch of the type after the mark, whatever its payload.
        /// </summary>
        private static JObject Dispatched(Eto.Forms.WebView wv, int from, string type, int timeoutMs = 15000)
            => WaitDispatched(wv, from, type, _ => true, timeoutMs);
    }
}
