/*
 * Drives the chat window through the headless Eto platform: each test signs in through the shared
 * PluginHost, opens the chat as the plug-in does, posts bridge envelopes as the page would, and
 * then watches two logs, the scripts pushed to the page and the requests the backend recorded.
 * Mark, WaitScript and WaitRequest work as a set: Mark takes the current length of a log, and the
 * waits skip that many entries so only output produced after the mark can match. FreshChat gives a
 * test a signed-in, idle, new chat, and Send wraps a composer prompt with waiting for its reply
 * and for the command to end. All tests share one host and the plug-in's single chat manager, so
 * most begin by clearing the document, and those that change dev settings, the backend plan or the
 * backend's running state put them back in finally blocks.
 */
using System.Reflection;
using Eto.Forms;
using EtoHeadless;
using GH_Plugin.InlineChat;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.ChatWindow;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ant.Tests
{
    /// <summary>
    /// The chat window's jobs (7–16): the chat opened as the plug-in opens it, the page's bridge
    /// messages posted as the page posts them, and what comes back (backend requests, scripts
    /// pushed to the page, the window's state).
    /// </summary>
    public class ChatWindowTests
    {
        /// <summary>
        /// The single host shared by every test, so documents, sign-in state and the backend carry
        /// over between tests unless a test resets them.
        /// </summary>
        private static readonly PluginHost P = PluginHost.Instance;
        /// <summary>
        /// Default account for FreshChat; tests that need another identity pass their own email.
        /// </summary>
        private const string User = "chat1@example.com";
        private static GH_Plugin.InlineChat.Configuration.DevelopmentSettings DevSettings => GH_Plugin.InlineChat.Configuration.DevelopmentSettings.Instance;

        /// <summary>
        /// Reads the manager's private _chatForm field by reflection on the UI thread; the value is
        /// null while no form exists, which the build and plugin-picker tests wait for after a
        /// document is closed.
        /// </summary>
        private static ChatWindowForm Form => P.Ui(() => (ChatWindowForm)typeof(ChatWindowManager)
            .GetField("_chatForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(InlineChatPlugin.ChatManager));

        /// <summary>Opens the chat window and returns its page, once the page has signalled ready.</summary>
        private static WebView OpenChat()
        {
            // ShowChat creates the form if needed; Single below throws unless the form holds
            // exactly one WebView.
            P.Ui(() => InlineChatPlugin.ChatManager.ShowChat());
            var webView = P.Ui(() => Form.Children.OfType<WebView>().Single());
            // The first script the page receives is taken as the sign that the page is loaded and
            // its bridge is live.
            PluginHost.WaitFor(() => HeadlessPlatform.ScriptsOf(webView).Count > 0, "the chat page's first script");
            return webView;
        }

        /// <summary>Opens the chat signed in, on a new chat with no command running.</summary>
        internal static WebView FreshChat(string email = User)
        {
            P.SignIn(email);
            var webView = OpenChat();
            // A command left running by an earlier test would swallow the next prompt, so it is
            // cancelled first.
            if (P.Ui(() => Form.Session.IsProcessing)) Post(webView, "cancelCommand", new { });
            PluginHost.WaitFor(() => !P.Ui(() => Form.Session.IsProcessing), "no command running");
            // The mark is taken before newChat so that welcome cards from an earlier chat in the
            // same log cannot satisfy the wait.
            int from = Mark(webView);
            Post(webView, "newChat", null);
            WaitScript(webView, from, s => s.Contains("renderWelcomeCards"), "the new chat's welcome cards");
            return webView;
        }

        /// <summary>The page posts an envelope as window.ant.post does.</summary>
        private static void Post(WebView webView, string type, object payload)
            => HeadlessPlatform.PostFromPage(webView, JsonConvert.SerializeObject(new { type, id = (string)null, payload }));

        /// <summary>The page sends a request (window.ant.request); C# answers it with window.ant.resolve(id, json).</summary>
        private static string Request(WebView webView, string id, string type, object payload)
        {
            // Unlike Post, which sends a null id, a request carries an id and kind "request" so
            // the answer can be matched to it.
            int from = Mark(webView);
            HeadlessPlatform.PostFromPage(webView, JsonConvert.SerializeObject(new { type, id, kind = "request", payload }));
            var resolve = WaitScript(webView, from, s => s.Contains("window.ant.resolve(\"" + id + "\""), "the answer to " + type);
            // The answer has the shape window.ant.resolve("h1","{\"text\":\"x\"}"); so the text
            // after the first comma, with trailing ')' and ';' trimmed, is a JSON string literal
            // that DeserializeObject<string> unquotes to {"text":"x"}. The first comma must be the
            // separator, so ids must contain no comma.
            var json = resolve.Substring(resolve.IndexOf(',') + 1).TrimEnd(';', ')');
            return JsonConvert.DeserializeObject<string>(json);
        }

        /// <summary>
        /// Thirty seconds, twice the default wait, since some commands run through several backend
        /// round trips.
        /// </summary>
        private static void WaitIdle() => PluginHost.WaitFor(() => !P.Ui(() => Form.Session.IsProcessing), "the command to end", 30000);

        /// <summary>
        /// Sends a prompt from the composer and waits for the chat's reply (the first assistant
        /// message, or the first message holding <paramref name="expect"/>) and the end of the command.
        /// </summary>
        internal static string Send(WebView webView, string text, string mode, string expect = null)
        {
            // With expect set, any addMessage script holding that text matches, system notices
            // included, not only assistant messages.
            int from = Mark(webView);
            Post(webView, "submitPrompt", new { text, mode });
            var reply = WaitScript(webView, from, s => s.Contains("addMessage(") && (expect == null ? s.Contains("'assistant'") : s.Contains(expect)),
                "the reply to " + text, 30000);
            // Waiting for the command to end keeps the next Send or Post from arriving while the
            // session is still processing.
            WaitIdle();
            return reply;
        }

        /// <summary>
        /// Dev mode as an admin gets it: dev-settings.json's switch on, and the admin account
        /// signed in through the chat's account view (which resolves the admin flag).
        /// </summary>
        private static void EnterDevMode(WebView webView)
        {
            // An admin address for which the backend is expected to set the admin flag once the
            // chat's own sign-in resolves it.
            const string admin = "admin@example.com";
            // The dev-settings switch is half of the condition for Dev mode; callers save and
            // restore it around this method.
            DevSettings.IsDevelopmentLoggingEnabled = true;
            P.SignIn(admin);
            // The host ends signed out, so opening the account view below walks through the email
            // and one-time-code steps.
            P.SignOut();
            // A login dialog left open elsewhere keeps the account view from opening: close it as the user would.
            P.Ui(() => (typeof(AuthenticationManager).GetField("_loginDialog", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(AuthenticationManager.Instance) as Eto.Forms.Window)?.Close());
            // One mark serves both waits below, so the setDevMode script must come after openUser
            // was posted.
            int from = Mark(webView);
            Post(webView, "openUser", null);
            WaitScript(webView, from, s => s.Contains("setAuthState"), "the sign-in view");
            Post(webView, "authSubmitEmail", new { email = admin });
            // The code exists only after authSubmitEmail has reached the backend, so the wait is
            // needed before posting it.
            PluginHost.WaitFor(() => P.Backend.OtpFor(admin) != null, "the one-time code");
            Post(webView, "authSubmitOtp", new { otp = P.Backend.OtpFor(admin) });
            // The script must hold both setDevMode and the text true, so a pill being cleared does
            // not count.
            WaitScript(webView, from, s => s.Contains("setDevMode") && s.Contains("true"), "the Dev mode pill");
            Post(webView, "authBack", null);
            // The login flow ending is the chat's own signal that it has left the account view and
            // will take prompts again.
            PluginHost.WaitFor(() => !AuthenticationManager.Instance.IsLoginFlowActive, "back to the chat");
        }

        /// <summary>
        /// Every wait below relies on this log only growing at its end, so an index taken here
        /// still marks the same point later.
        /// </summary>
        private static int Mark(WebView webView) => HeadlessPlatform.ScriptsOf(webView).Count;

        /// <summary>
        /// Polls until a script after index from satisfies match; hit is set inside the predicate
        /// on each poll so the matched text can be returned, with fifteen seconds as the default
        /// limit.
        /// </summary>
        private static string WaitScript(WebView webView, int from, Func<string, bool> match, string what, int timeoutMs = 15000)
        {
            string hit = null;
            PluginHost.WaitFor(() => (hit = HeadlessPlatform.ScriptsOf(webView).Skip(from).FirstOrDefault(match)) != null, what, timeoutMs);
            return hit;
        }

        /// <summary>
        /// Same marking scheme as Mark, applied to the backend's request log.
        /// </summary>
        private static int Requests => P.Backend.Requests.Count;

        private static Backend.BackendServer.LoggedRequest WaitRequest(int from, string method, string path, string what)
        {
            Backend.BackendServer.LoggedRequest hit = null;
            // The path is matched as a prefix, so "/api/conversations" also accepts
            // "/api/conversations/{id}"; method must match exactly.
            PluginHost.WaitFor(() => (hit = P.Backend.Requests.Skip(from).FirstOrDefault(r => r.Method == method && r.Path.StartsWith(path))) != null, what);
            return hit;
        }

        /// <summary>
        /// Builds the slider on the UI thread; attributes must be created before Selected can be
        /// set on them.
        /// </summary>
        private static Grasshopper.Kernel.IGH_DocumentObject AddSlider(string nickName, bool selected = false) => P.Ui(() =>
        {
            var slider = new Grasshopper.Kernel.Special.GH_NumberSlider { NickName = nickName };
            slider.CreateAttributes();
            slider.Attributes.Selected = selected;
            P.Document.AddObject(slider, false);
            return (Grasshopper.Kernel.IGH_DocumentObject)slider;
        });

        /// <summary>
        /// Shows the chat, checks it is centred on the canvas, that the selection count reaches the
        /// page both at open and when the selection later changes, that the page's assets sit
        /// beside it, and that closeWindow hides rather than disposes the window.
        /// </summary>
        [Fact]
        public void ShowHideAndPlace_CentresOnTheCanvas_CountsTheSelection_AndHidesOnClose()
        {
            P.ClearDocument();
            // Hidden first so OpenChat goes through showing the window and its centring.
            P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
            AddSlider("a", selected: true);
            var second = AddSlider("b");
            // A form kept from an earlier test already has scripts in its log; marking it keeps an
            // old selection count from matching.
            var before = P.Ui(() => Form?.Children.OfType<WebView>().Single());
            int from = before == null ? 0 : Mark(before);

            var webView = OpenChat();
            // If showing produced a new WebView, its log is fresh and every entry counts.
            if (webView != before) from = 0;
            Assert.True(P.Ui(() => InlineChatPlugin.ChatManager.IsActive && Form.Visible));
            // Expected position is the canvas's screen origin plus half the spare space: with
            // origin x 50, client width 1000 and form width 400, x is 50 + (1000 - 400) / 2 = 350,
            // and y is worked the same way.
            var (location, expected) = P.Ui(() =>
            {
                var origin = P.Host.Canvas.PointToScreen(System.Drawing.Point.Empty);
                var client = P.Host.Canvas.ClientSize;
                return (Form.Location, new Eto.Drawing.Point(origin.X + (client.Width - Form.Size.Width) / 2, origin.Y + (client.Height - Form.Size.Height) / 2));
            });
            Assert.Equal(expected, location);
            // The payload is JSON inside a JavaScript string, so its quotes appear escaped in the
            // script text, as count\":1.
            WaitScript(webView, from, s => s.Contains("setSelectionCount") && s.Contains("count\\\":1"), "the selection count 1");

            // The page and its assets (the logo and fonts are blank placeholders) lie next to each other.
            var page = P.Ui(() => webView.Url.LocalPath);
            // The logo's src is a file URI, so it is turned into a local path before checking that
            // the file exists.
            var logo = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(page), "<img src='([^']+)'").Groups[1].Value;
            Assert.True(File.Exists(new Uri(logo).LocalPath));
            foreach (var asset in new[] { "chat.css", "IBMPlexSans-Regular.woff2", "IBMPlexMono-Regular.woff2" })
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(page), asset)), asset);

            from = Mark(webView);
            // No bridge message is sent here; the count of 2 can only reach the page through the
            // window reading the selection itself.
            P.Ui(() => second.Attributes.Selected = true);
            WaitScript(webView, from, s => s.Contains("setSelectionCount") && s.Contains("count\\\":2"), "the polled selection count 2");

            Post(webView, "closeWindow", null);
            // The form stays non-null after closeWindow, so both checks read it; IsActive and
            // Visible must both turn false.
            PluginHost.WaitFor(() => P.Ui(() => !InlineChatPlugin.ChatManager.IsActive && !Form.Visible), "closeWindow hiding the chat");
            P.ClearDocument();
        }

        /// <summary>
        /// One selected slider named Radius is the whole document, so the schema and the answer
        /// both name it and count one component.
        /// </summary>
        [Fact]
        public void AskMode_SendsTheQuestionWithTheSchema_AndShowsTheAnswer()
        {
            P.ClearDocument();
            AddSlider("Radius", selected: true);
            var webView = FreshChat();
            int scripts = Mark(webView), requests = Requests;

            Post(webView, "submitPrompt", new { text = "What does Radius do?", mode = "Ask" });

            var ask = WaitRequest(requests, "POST", "/api/commands/ask", "the ask request");
            Assert.Contains("What does Radius do?", ask.Body);
            // SchemaInformation is a string field of the request body, so it is read as text
            // before looking for the slider's name.
            Assert.Contains("Radius", (string)JObject.Parse(ask.Body)["SchemaInformation"]);
            var answer = WaitScript(webView, scripts, s => s.Contains("addMessage(") && s.Contains("'assistant'"), "the answer");
            Assert.Contains("1 component", answer);
            Assert.Contains("Radius", answer);
            P.ClearDocument();
        }

        [Fact]
        public void BuildMode_BuildsFromThePrompt_AndUpdatesTheBuildCardFromRunEvents()
        {
            // Closing another document gives the chat a new window; the run's events reach the window of its time. The
            // stand-in answers at once, so the run ends before the event poller's first tick.
            P.Ui(() => Grasshopper.Instances.DocumentServer.RemoveDocument(Grasshopper.Instances.DocumentServer.AddNewDocument()));
            // A new window has to exist before FreshChat, or the run's events would go to the
            // window that was open when the run started.
            PluginHost.WaitFor(() => Form == null, "the chat window disposed with the document");
            P.ClearDocument();
            var webView = FreshChat();
            int scripts = Mark(webView), requests = Requests;
            Post(webView, "submitPrompt", new { text = "Add a Number Slider then a Circle", mode = "Build" });

            var planner = WaitRequest(requests, "POST", "/api/commands/build/planner", "the planner request");
            Assert.Contains("Add a Number Slider then a Circle", planner.Body);
            // Step texts and states come only from run events, so these waits check that the event
            // stream is read and forwarded to the card.
            WaitScript(webView, scripts, s => s.Contains("renderBuildPlan") && s.Contains("Add Circle"), "the plan drawn from the plan_outlined event", 30000);
            WaitScript(webView, scripts, s => s.Contains("updateBuildStepState") && s.Contains("active"), "a step marked active from its dispatch event", 30000);
            // Each loop pass records where step i's done update sits in the full log; after both
            // passes done is the position of step 2's update, so finishBuildCard must come at or
            // after it. The pattern expands to index\":0,\"state\":\"done for the first step.
            int done = 0;
            foreach (var i in new[] { 0, 1 })
                done = HeadlessPlatform.ScriptsOf(webView).ToList().IndexOf(WaitScript(webView, scripts, s => s.Contains("updateBuildStepState")
                    && s.Contains($"index\\\":{i},\\\"state\\\":\\\"done"), $"step {i + 1} done", 30000));
            WaitScript(webView, done, s => s.Contains("finishBuildCard") && s.Contains("success\\\":true"), "the card finished after its steps", 30000);
            // At least one request to a path ending in /events shows the window polled the run's
            // events.
            Assert.Contains(P.Backend.Requests.Skip(requests), r => r.Path.EndsWith("/events"));
            // The build must have changed the document, not only the card.
            Assert.True(P.Ui(() => P.Document.Objects.Any(o => o.Name == "Circle")));
            P.ClearDocument();
        }

        [Fact]
        public void DevMode_AdminGetsTheDevPill_AndRawSlashCommandsRun()
        {
            P.ClearDocument();
            var webView = FreshChat();
            // Saved before EnterDevMode turns it on and restored in finally so later tests keep
            // the setting they started with.
            bool devSwitch = DevSettings.IsDevelopmentLoggingEnabled;
            try
            {
                EnterDevMode(webView);
                Post(webView, "modeChange", new { mode = "Dev" });
                // A Dev prompt without a leading slash is answered with a hint instead of going to
                // the backend.
                Send(webView, "what is this", "Dev", "Please prefix your message with a slash command");

                int requests = Requests;
                var answer = Send(webView, "/ask What is on the canvas?", "Dev");
                // The slash command's name and the space after it are removed, so the backend gets
                // only the question as UserPrompt.
                Assert.Equal("What is on the canvas?", (string)JObject.Parse(WaitRequest(requests, "POST", "/api/commands/ask", "the ask request").Body)["UserPrompt"]);
                Assert.Contains("What is on the canvas?", answer);

                // The C# text \\' becomes \' in the script, since the message sits inside a
                // single-quoted JavaScript string.
                Send(webView, "/nosuch now", "Dev", "Unknown command: \\'nosuch\\'");
            }
            finally { DevSettings.IsDevelopmentLoggingEnabled = devSwitch; }
        }

        /// <summary>
        /// A vague Build prompt makes the build stop on a clarifying question; cancelling then must
        /// end it without resuming the build.
        /// </summary>
        [Fact]
        public void Cancel_StopsTheRunningBuild_WhileItWaitsForAnAnswer()
        {
            P.ClearDocument();
            var webView = FreshChat();
            int scripts = Mark(webView), requests = Requests;
            Post(webView, "submitPrompt", new { text = "Make something nice for me", mode = "Build" });
            WaitScript(webView, scripts, s => s.Contains("showClarification"), "the build's clarifying question");

            Post(webView, "cancelCommand", new { });

            WaitScript(webView, scripts, s => s.Contains("removeClarification"), "the question taken away");
            WaitScript(webView, scripts, s => s.Contains("addMessage(") && s.Contains("'system'") && s.Contains("Request cancelled."), "the cancelled notice");
            WaitIdle();
            // No resume request after the cancel shows the question was dropped rather than
            // answered.
            Assert.DoesNotContain(P.Backend.Requests.Skip(requests), r => r.Path == "/api/commands/build/resume");
        }

        [Fact]
        public void NewChat_ClearsTheConversation_AndTheNextPromptStartsANewOne()
        {
            P.ClearDocument();
            var webView = FreshChat();
            Send(webView, "First question", "Ask");
            // The first Ask gives the session a conversation id, which newChat must then clear.
            var first = P.Ui(() => Form.Session.ConversationId);
            Assert.False(string.IsNullOrEmpty(first));

            int scripts = Mark(webView), requests = Requests;
            Post(webView, "newChat", null);
            WaitScript(webView, scripts, s => s.Contains("renderWelcomeCards"), "the welcome cards");
            // The page is told to clear its messages in the same stretch of scripts as the welcome
            // cards.
            Assert.Contains(HeadlessPlatform.ScriptsOf(webView).Skip(scripts), s => s.Contains("clearAll()"));
            Assert.Null(P.Ui(() => Form.Session.ConversationId));

            Send(webView, "Second question", "Ask");
            var ask = JObject.Parse(WaitRequest(requests, "POST", "/api/commands/ask", "the second ask").Body);
            // A missing ConversationId key and an explicit null both count as null, since ?. and
            // ?? turn a missing key into Null.
            Assert.Equal(JTokenType.Null, ask["ConversationId"]?.Type ?? JTokenType.Null);
            // The second prompt starts a new conversation rather than reusing the first.
            Assert.NotEqual(first, P.Ui(() => Form.Session.ConversationId));
        }

        [Fact]
        public void History_ListsOpensAndDeletesConversations()
        {
            P.ClearDocument();
            var webView = FreshChat();
            Send(webView, "A question about lofts", "Ask");
            var id = P.Ui(() => Form.Session.ConversationId);
            // Starting a new chat first lets the later pick be seen restoring a conversation the
            // session is not already in.
            Post(webView, "newChat", null);

            int scripts = Mark(webView), requests = Requests;
            Post(webView, "openHistory", null);
            // The list comes from the backend each time the history view opens.
            WaitRequest(requests, "GET", "/api/conversations", "the conversation list");
            var list = WaitScript(webView, scripts, s => s.Contains("setHistory"), "the history list");
            Assert.Contains(id, list);
            Assert.Contains("A question about lofts", list);

            scripts = Mark(webView);
            Post(webView, "selectConversation", new { id });
            // Same request mark as the list, so the wait looks for the GET of this conversation
            // anywhere after that mark.
            WaitRequest(requests, "GET", "/api/conversations/" + id, "the conversation");
            WaitScript(webView, scripts, s => s.Contains("addMessage(") && s.Contains("'user'") && s.Contains("A question about lofts"), "the restored question");
            WaitScript(webView, scripts, s => s.Contains("addMessage(") && s.Contains("'assistant'"), "the restored answer");
            // Restoring runs as a command, so the session is idle only once every restored message
            // is in.
            WaitIdle();
            Assert.Equal(id, P.Ui(() => Form.Session.ConversationId));

            scripts = Mark(webView);
            Post(webView, "deleteConversation", new { id });
            WaitRequest(requests, "DELETE", "/api/conversations/" + id, "the delete");
            // The delete is followed by a fresh list that no longer holds the id.
            Assert.DoesNotContain(id, WaitScript(webView, scripts, s => s.Contains("setHistory"), "the reloaded list"));

            // A pick the backend no longer has fails and leaves the chat free for the next prompt.
            scripts = Mark(webView);
            Post(webView, "selectConversation", new { id });
            WaitScript(webView, scripts, s => s.Contains("Conversation not found"), "the failed pick");
            // A normal Send after the failed pick proves the failure left no command running.
            Send(webView, "Still there?", "Ask");
        }

        /// <summary>
        /// Accepts a chip list holding the name only when no chip in that same script is still
        /// flagged uploading\":true, so every chip shown in it has finished.
        /// </summary>
        private static string WaitChips(WebView webView, int from, string name)
            => WaitScript(webView, from, s => s.Contains("setFileChips") && s.Contains(name) && !s.Contains("uploading\\\":true"), name + " uploaded", 20000);

        /// <summary>
        /// Four ways of attaching a file each end in an upload, a fifth file is refused by the
        /// page, and the uploaded ids are sent with the next prompt and then listed and deleted
        /// through the context files view.
        /// </summary>
        [Fact]
        public void Attachments_PickedPastedDroppedAndCaptured_AreUploadedSentAndListed()
        {
            P.ClearDocument();
            var webView = FreshChat();
            // A random name keeps runs from meeting an earlier file and makes the chip easy to
            // find.
            var notes = Path.Combine(Path.GetTempPath(), "notes-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(notes, "The beam spans 6 m.");
            // Decoding and re-encoding the base64 text checks the literal is valid base64 before
            // it becomes a data URL.
            string png = "data:image/png;base64," + Convert.ToBase64String(Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
            int scripts = Mark(webView), requests = Requests;

            // The headless platform returns these paths from the next open-file dialog, so
            // pickFiles runs without a user.
            HeadlessPlatform.NextOpenFilePaths = new[] { notes };
            Post(webView, "pickFiles", null);
            WaitChips(webView, scripts, Path.GetFileName(notes));
            Post(webView, "pasteImage", new { dataUrl = png, mime = "image/png" });
            WaitChips(webView, scripts, "clipboard-");
            Post(webView, "dropFiles", new { files = new[] { new { name = "loads.csv", dataUrl = "data:text/csv;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("a,b\n1,2")) } } });
            WaitChips(webView, scripts, "loads.csv");
            // A new RhinoView becomes the active view for the capture; the old one is put back in
            // finally.
            var views = Rhino.RhinoDoc.ActiveDoc.Views;
            var activeView = views.ActiveView;
            views.ActiveView = new Rhino.Display.RhinoView();
            try
            {
                Post(webView, "captureViewport", null);
                WaitChips(webView, scripts, "viewport-");
            }
            finally { views.ActiveView = activeView; }
            // A file refused by the page only gets a chip with its reason and no upload, so four
            // uploads are expected: picked, pasted, dropped and captured.
            Post(webView, "attachRejected", new { name = "huge.png", reason = "too-large" });
            WaitScript(webView, scripts, s => s.Contains("setFileChips") && s.Contains("File is too large (max 10 MB)."), "the rejected file's chip");

            var uploads = P.Backend.Requests.Skip(requests).Where(r => r.Path == "/api/commands/files/upload").ToList();
            Assert.Equal(4, uploads.Count);
            Assert.Contains(uploads, r => r.Body.Contains("The beam spans 6 m."));
            // Only files marked uploaded count; their ids are what the ask must carry.
            var files = P.Ui(() => Form.Session.SessionFiles.Where(f => f.IsUploaded).Select(f => f.FileId).ToList());
            Assert.Equal(4, files.Count);

            requests = Requests;
            Send(webView, "What do the attached files say?", "Ask");
            var ask = JObject.Parse(WaitRequest(requests, "POST", "/api/commands/ask", "the ask").Body);
            // Both lists are sorted before comparing, so only the set of ids matters, not the
            // order they were attached.
            Assert.Equal(files.OrderBy(f => f), ask["AttachedFileIds"].Select(t => (string)t).OrderBy(f => f));

            scripts = Mark(webView);
            var cid = P.Ui(() => Form.Session.ConversationId);
            Post(webView, "openContextFiles", null);
            // Context files are fetched by conversation id, which exists only after the ask.
            WaitRequest(requests, "GET", "/api/commands/files/" + cid, "the context files");
            Assert.Contains("loads.csv", WaitScript(webView, scripts, s => s.Contains("setContextFiles"), "the context files list"));

            scripts = Mark(webView);
            Post(webView, "deleteContextFile", new { id = files[0] });
            WaitRequest(requests, "DELETE", "/api/commands/files/" + files[0], "the file delete");
            // The message badge for the deleted file is greyed by its id, and the refreshed list
            // below drops it.
            WaitScript(webView, scripts, s => s.Contains("markFileBadgeDeleted('" + files[0] + "')"), "the greyed badge");
            Assert.DoesNotContain(files[0], WaitScript(webView, scripts, s => s.Contains("setContextFiles"), "the refreshed list"));
        }

        /// <summary>A component of another installed plug-in (its own toolbar category).</summary>
        private sealed class KarambaBeam : Grasshopper.Kernel.GH_Component
        {
            /// <summary>
            /// The category argument, Karamba3D, is what the picker's catalog shows for this
            /// plug-in.
            /// </summary>
            public KarambaBeam() : base("Beam", "Beam", "A beam element", "Karamba3D", "Elements") { }
            /// <summary>
            /// A fixed id, since Grasshopper identifies a component type by the id it returns.
            /// </summary>
            public override Guid ComponentGuid => new Guid("5b0e5d1e-0c4b-4a47-9d8f-6c2f3c1e7a01");
            protected override void RegisterInputParams(GH_InputParamManager pManager) { }
            protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
            /// <summary>
            /// No parameters and no work: the component only needs to appear in the catalog.
            /// </summary>
            protected override void SolveInstance(Grasshopper.Kernel.IGH_DataAccess DA) { }
        }

        [Fact]
        public void PluginPicker_ListsInstalledPlugins_AndSendsTheSelectedOnes()
        {
            // Another plug-in is installed; the chat window built after a document is closed reads the catalog again.
            var beam = new Grasshopper.Kernel.GH_ObjectProxy(() => new KarambaBeam(), Guid.NewGuid());
            P.Ui(() =>
            {
                Grasshopper.Instances.ComponentServer.AddProxy(beam);
                var extra = Grasshopper.Instances.DocumentServer.AddNewDocument();
                Grasshopper.Instances.DocumentServer.RemoveDocument(extra);
            });
            // Only a window built after this point reads the catalog that now holds the proxy.
            PluginHost.WaitFor(() => P.Ui(() => Form == null), "the chat window disposed with the document");
            P.ClearDocument();
            var webView = FreshChat();

            int scripts = Mark(webView), requests = Requests;
            Post(webView, "openPluginPicker", null);
            var catalog = WaitScript(webView, scripts, s => s.Contains("setPluginCatalog"), "the plugin catalog");
            Assert.Contains("Karamba3D", catalog);
            // The page refers to the plug-in by a lower-case id, while the catalog, the chip and
            // the request use the category name.
            Post(webView, "togglePlugin", new { id = "karamba3d", selected = true });
            WaitScript(webView, scripts, s => s.Contains("setSelectedPlugins") && s.Contains("Karamba3D"), "the selected plugin chip");

            Send(webView, "How do I model a beam?", "Ask");
            var ask = JObject.Parse(WaitRequest(requests, "POST", "/api/commands/ask", "the ask").Body);
            Assert.Equal(new[] { "Karamba3D" }, ask["SelectedPluginNames"].Select(t => (string)t));
            // The user's message carries badges for the plug-ins that were selected when it was
            // sent.
            Assert.Contains(HeadlessPlatform.ScriptsOf(webView).Skip(scripts), s => s.Contains("addPluginBadges(") && s.Contains("Karamba3D"));

            scripts = Mark(webView);
            Post(webView, "removePlugin", new { id = "karamba3d" });
            // The selection script then holds an empty selected list, written with escaped quotes.
            WaitScript(webView, scripts, s => s.Contains("setSelectedPlugins") && s.Contains("selected\\\":[]"), "the plugin removed");
            // Uninstalled again: /unittest --payload compares the installed libraries with its baseline.
            P.Ui(() => Grasshopper.Instances.ComponentServer.ObjectProxies.Remove(beam));
        }

        [Fact]
        public void Composer_ModesHistoryAndEscape()
        {
            // Checks the composer's mode badge, its prompt history across requests, and that
            // Escape hides the window.
            P.ClearDocument();
            var webView = FreshChat();
            int scripts = Mark(webView);
            Post(webView, "modeChange", new { mode = "Ask" });
            Post(webView, "modeChange", new { mode = "Build" });
            // The mode shows in the selection badge, so the script after the Build change must
            // name Build.
            WaitScript(webView, scripts, s => s.Contains("setSelectionCount") && s.Contains("Build"), "the badge in Build colours");
            bool devSwitch = DevSettings.IsDevelopmentLoggingEnabled;
            try
            {
                EnterDevMode(webView);
                // The two prompts sent here are the entries the history requests below walk
                // through, newest first.
                Send(webView, "/first one", "Dev");
                Send(webView, "/second one", "Dev");

                // The first historyPrev stores the draft and returns the newest entry; the second
                // passes an empty draft and steps to the older one.
                Assert.Equal("/second one", (string)JObject.Parse(Request(webView, "h1", "historyPrev", new { draft = "half typed" }))["text"]);
                Assert.Equal("/first one", (string)JObject.Parse(Request(webView, "h2", "historyPrev", new { draft = "" }))["text"]);
                Assert.Equal("/second one", (string)JObject.Parse(Request(webView, "h3", "historyNext", new { }))["text"]);
                // Stepping past the newest entry gives back the stored draft and reports exited as
                // true.
                var back = JObject.Parse(Request(webView, "h4", "historyNext", new { }));
                Assert.Equal("half typed", (string)back["text"]);
                Assert.True((bool)back["exited"]);
            }
            finally { DevSettings.IsDevelopmentLoggingEnabled = devSwitch; }

            // Escape hides the window as closeWindow does, leaving the form in place.
            Post(webView, "composerEscape", null);
            PluginHost.WaitFor(() => P.Ui(() => !InlineChatPlugin.ChatManager.IsActive && !Form.Visible), "Escape hiding the chat");
        }

        [Fact]
        public void ErrorPaths_NotLoggedIn_BackendDown_UsageLimit_EmptyPrompt()
        {
            P.ClearDocument();
            var webView = FreshChat();

            // Empty prompt: the composer drops it; only the next real prompt reaches the backend.
            int scripts = Mark(webView), requests = Requests;
            // A prompt of only spaces is dropped, so exactly one user message and one ask request
            // come from the two posts.
            Post(webView, "submitPrompt", new { text = "   ", mode = "Ask" });
            Send(webView, "A real question", "Ask");
            Assert.Single(HeadlessPlatform.ScriptsOf(webView).Skip(scripts), s => s.Contains("addMessage(") && s.Contains("'user'"));
            Assert.Single(P.Backend.Requests.Skip(requests), r => r.Path == "/api/commands/ask");

            // Usage limit: once this month's spending reaches the plan's cap, the backend refuses.
            P.Backend.SetPlan("Free", 0.000001m, true);
            try { Assert.Contains("'system'", Send(webView, "One more question", "Ask", "Monthly limit of $0.000001 on the Free plan reached")); }
            finally { P.Backend.SetPlan("Free", 1.00m, true); }

            // Backend down.
            P.Backend.Dispose();
            try { Send(webView, "Anyone there?", "Ask", "Backend service is not available. Please ensure the backend is running."); }
            finally { P.Backend.Start(); }

            // Not logged in: a notice and the sign-in view.
            P.SignOut();
            scripts = Mark(webView);
            // Sending while signed out gives a system notice and also opens the sign-in view.
            Assert.Contains("'system'", Send(webView, "Who am I?", "Ask", "Please log in to use this command."));
            WaitScript(webView, scripts, s => s.Contains("setAuthState"), "the sign-in view");
            // Leaving the sign-in view ends the login flow so later tests find the chat free.
            Post(webView, "authBack", null);
            PluginHost.WaitFor(() => !AuthenticationManager.Instance.IsLoginFlowActive, "back to the chat");
        }
    }
}
