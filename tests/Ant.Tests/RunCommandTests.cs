using System.Reflection;
using Eto.Forms;
using EtoHeadless;
using GH_Plugin.InlineChat;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.UI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Xunit;
using static Ant.Tests.SlashCommandTests;

namespace Ant.Tests
{
    /// <summary>
    /// The dev-only /run command (admin and the dev setting), run from the inline panel, and the
    /// slash commands run from the chat window's Dev mode.
    /// </summary>
    public class RunCommandTests
    {
        /// <summary>
        /// On first use this starts the host and loads the plug-in; later uses return the same
        /// instance.
        /// </summary>
        private static readonly PluginHost P = PluginHost.Instance;

        // ------------------------------------------------------------ the chat window, as its page drives it

        private static object Private(object owner, string field) =>
            owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// The form is read from the chat manager's private field on each access, so it is the form
        /// the manager holds at that moment.
        /// </summary>
        private static ChatWindowForm ChatForm => (ChatWindowForm)Private(InlineChatPlugin.ChatManager, "_chatForm");

        /// <summary>
        /// The web view sits two fields down, first the form's message panel and then that panel's
        /// view; PostFromPage needs it as the target of each bridge message.
        /// </summary>
        private static WebView Page => (WebView)Private(Private(ChatForm, "_messagePanel"), "_webView");

        /// <summary>
        /// ShowChat runs on the UI thread, but the window only becomes active later, so the test
        /// thread polls IsActive.
        /// </summary>
        private static void OpenChat()
        {
            P.Ui(() => InlineChatPlugin.ChatManager.ShowChat());
            PluginHost.WaitFor(() => P.Ui(() => InlineChatPlugin.ChatManager.IsActive), "the chat window opening");
        }

        /// <summary>The page posts a bridge message, as its script does.</summary>
        private static void Post(string type, JObject payload) =>
            HeadlessPlatform.PostFromPage(Page, new JObject { ["type"] = type, ["kind"] = "notify", ["payload"] = payload }.ToString());

        /// <summary>
        /// The session's messages are copied into a list on the UI thread, so the test thread can
        /// enumerate them while new messages arrive.
        /// </summary>
        private static List<ChatMessage> Messages() => P.Ui(() => ChatForm.Session.Messages.ToList());

        /// <summary>Waits for a chat message, after the first <paramref name="from"/> ones, that holds all the parts.</summary>
        private static void WaitForMessage(int from, params string[] parts) =>
            PluginHost.WaitFor(() => Messages().Skip(from).Any(m => parts.All(s => (m.Content ?? "").Contains(s))),
                "a chat message saying " + string.Join(" … ", parts), 30000);

        /// <summary>Sends a prompt in the chat window's Dev mode, after the previous one has finished.</summary>
        private static void DevSend(string text)
        {
            // Waiting for IsProcessing to clear means a prompt is never posted while the previous
            // one is still running.
            PluginHost.WaitFor(() => P.Ui(() => !ChatForm.Session.IsProcessing), "the chat to be idle");
            Post("submitPrompt", new JObject { ["text"] = text, ["mode"] = "Dev" });
        }

        /// <summary>
        /// Signs in through the chat window's own login view: signed out, a backend command in Dev
        /// mode says so and opens the login view; the e-mail and the one-time code are then
        /// entered there, which resolves the account's admin flag from the backend.
        /// </summary>
        internal static void SignInThroughChatWindow(string email)
        {
            P.SignIn(email);                     // the account exists with a full profile
            // With the key removed again, the chat window starts signed out, and that is what
            // makes the next backend command open the login view.
            P.SignOut();
            CloseLoginDialog();
            OpenChat();

            // Counting first means only replies to this prompt are searched, e.g. with 12 messages
            // present the search starts at the 13th.
            int from = Messages().Count;
            DevSend("/ask who am I?");
            WaitForMessage(from, "Please log in to use this command.");
            PluginHost.WaitFor(() => AuthenticationManager.Instance.IsLoginFlowActive, "the login view opening");

            // The count taken before the e-mail is posted lets the wait below tell the new code
            // request apart from the one SignIn already made.
            int otps = P.Backend.Requests.Count(r => r.Path == "/api/auth/request-otp");
            Post("authSubmitEmail", new JObject { ["email"] = email });
            PluginHost.WaitFor(() => P.Backend.Requests.Count(r => r.Path == "/api/auth/request-otp") > otps, "a one-time code request");
            Post("authSubmitOtp", new JObject { ["otp"] = P.Backend.OtpFor(email) });
            PluginHost.WaitFor(() => ApiKeyManager.GetEffectiveApiKey() != null, "the login storing the key");
            Post("authBack", new JObject());
            PluginHost.WaitFor(() => !AuthenticationManager.Instance.IsLoginFlowActive, "back to the chat");
            // Only the admin account may come back with the admin flag set; any other e-mail must
            // leave it false.
            Assert.Equal(email == "admin@example.com", AuthenticationManager.CurrentUserIsAdmin);
        }

        /// <summary>A login dialog the Login component opened is closed, as its user would close it.</summary>
        private static void CloseLoginDialog()
        {
            // The dialog is private to the authentication manager. A null or non-Window value
            // means no dialog is open, and nothing is closed.
            var dialog = typeof(AuthenticationManager).GetField("_loginDialog", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(AuthenticationManager.Instance) as Window;
            if (dialog != null) P.Ui(() => dialog.Close());
        }

        /// <summary>Runs the body as the backend's admin with the dev setting on (the gate of /run).</summary>
        private static void AsDeveloper(Action body)
        {
            // A new sign-in is skipped only while the admin flag is set and the effective key is
            // still the cached admin key. A test that signed in as another user changes the key
            // and forces a new sign-in.
            if (!AuthenticationManager.CurrentUserIsAdmin || _adminKey == null || ApiKeyManager.GetEffectiveApiKey() != _adminKey)
            {
                SignInThroughChatWindow("admin@example.com");
                _adminKey = ApiKeyManager.GetEffectiveApiKey();
            }
            // The dev setting is the second half of the gate. The finally below turns it off even
            // when an assertion in the body fails, so later tests start with it off.
            DevelopmentSettings.Instance.IsDevelopmentLoggingEnabled = true;
            try { body(); }
            finally { DevelopmentSettings.Instance.IsDevelopmentLoggingEnabled = false; }
        }

        /// <summary>
        /// Null until the first admin sign-in, then shared by all tests in the class.
        /// </summary>
        private static string _adminKey;

        /// <summary>
        /// Single throws on zero or several matches, so each use also asserts that exactly one
        /// object of the type exists.
        /// </summary>
        private static T Only<T>() where T : class, IGH_DocumentObject => P.Ui(() => P.Document.Objects.OfType<T>().Single());

        /// <summary>
        /// Single also asserts that exactly one object has this name.
        /// </summary>
        private static IGH_DocumentObject Named(string name) => P.Ui(() => P.Document.Objects.Single(o => o.Name == name));

        // ------------------------------------------------------------ jobs

        [Fact]
        public void Gate_RunNeedsAnAdminAndTheDevSetting()
        {
            P.ClearDocument();
            // A signed-in non-admin with the dev setting on must still get /run treated as an
            // unknown command.
            SignInThroughChatWindow("user@example.com");
            DevelopmentSettings.Instance.IsDevelopmentLoggingEnabled = true;
            try
            {
                Run("/run help");
                WaitForPanel("Unknown command: 'run'");
            }
            finally { DevelopmentSettings.Instance.IsDevelopmentLoggingEnabled = false; }

            SignInThroughChatWindow("admin@example.com");
            // Caching the key here lets AsDeveloper below skip another sign-in.
            _adminKey = ApiKeyManager.GetEffectiveApiKey();
            P.ClearDocument();
            Run("/run help");                                     // admin, but the dev setting is off
            WaitForPanel("Unknown command: 'run'");

            AsDeveloper(() =>
            {
                // Only with both the admin flag and the dev setting does /run print its help text.
                Run("/run help");
                WaitForPanel("=== /run ===", "Dev-only tool runner", "/run rag-plug");
            });
        }

        [Fact]
        public void EditVerbs_AddConnectSetGroupDisconnectRemove_ChangeTheDocument()
        {
            P.ClearDocument();
            AsDeveloper(() =>
            {
                Run("/run add slider min=0 max=10 value=5");
                WaitForPanel("add slider: 1/1 succeeded");
                // The quoted name picks the component and nickname= sets its nickname, which the
                // assert below reads back.
                Run("/run add component \"Circle\" nickname=Ring");
                WaitForPanel("add component: 1/1 succeeded");
                var slider = Only<GH_NumberSlider>();
                var circle = (IGH_Component)Named("Circle");
                Assert.Equal("Ring", circle.NickName);

                Select(o => o == slider || o == circle);
                // s1 and s2 name the two selected objects. The assert shows that s2.R is the
                // circle's second input, Input[1], and that the slider is its only source.
                Run("/run connect s1 -> s2.R");
                WaitForPanel("connect: 1/1 succeeded");
                Assert.Same(slider, P.Ui(() => circle.Params.Input[1].Sources.Single()));

                Select(o => o == slider);
                // With only the slider selected, set applies to s1 and changes its value from 5 to
                // 7.
                Run("/run set value=7");
                WaitForPanel("set on s1: 1/1 succeeded");
                Assert.Equal(7m, P.Ui(() => SourceMapper.GetSliderValue(slider)));

                Select(o => o == slider || o == circle);
                // Both selected objects go into one new group, whose nickname comes from name=.
                Run("/run group name=Rings colour=#ff8800");
                WaitForPanel("group: 1/1 succeeded");
                var group = Only<GH_Group>();
                Assert.Equal("Rings", P.Ui(() => group.NickName));

                // Each kind is added in turn, and its success message uses only the spec's first
                // word, e.g. "panel content=..." waits for "add panel: 1/1 succeeded".
                foreach (var add in new[] { "toggle value=true", "panel content=\"hello there\"", "valuelist items=\"A=1, B=2\"", "colourswatch colour=#00ff00", "csharp", "python" })
                {
                    Run("/run add " + add);
                    WaitForPanel("add " + add.Split(' ')[0] + ": 1/1 succeeded");
                }
                var toggle = Only<GH_BooleanToggle>();
                Assert.True(P.Ui(() => toggle.Value));
                Assert.Equal(new[] { "A", "B" }, P.Ui(() => Only<GH_ValueList>().ListItems.Select(i => i.Name).ToArray()));
                Assert.Contains(P.Ui(() => P.Document.Objects.OfType<GH_Panel>().ToList()), p => p.UserText == "hello there");
                // The csharp and python additions both count as script components, hence 2.
                Assert.Equal(2, P.Ui(() => P.Document.Objects.Count(o => ScriptMapper.IsScriptComponent(o))));
                Assert.Single(P.Ui(() => P.Document.Objects.OfType<GH_ColourSwatch>().ToList()));

                Select(o => o == group || o == toggle);
                // With the group and the toggle selected, group-add puts the toggle into the
                // group, taking it from 2 objects to 3; group-remove below takes it out again.
                Run("/run group-add");
                WaitForPanel("group-add: 1/1 succeeded");
                Assert.Equal(3, P.Ui(() => group.Objects().Count));
                Run("/run group-remove");
                WaitForPanel("group-remove: 1/1 succeeded");
                Assert.Equal(2, P.Ui(() => group.Objects().Count));

                Select(o => o == slider || o == circle);
                Run("/run disconnect s1 -> s2.R");
                WaitForPanel("disconnect: 1/1 succeeded");
                Assert.Empty(P.Ui(() => circle.Params.Input[1].Sources));

                Select(o => o == toggle || o == slider);
                Run("/run remove");
                // Two selected objects give 2/2, and both must then be gone from the document.
                WaitForPanel("remove: 2/2 succeeded");
                Assert.DoesNotContain(slider, P.Ui(() => P.Document.Objects.ToList()));
                Assert.DoesNotContain(toggle, P.Ui(() => P.Document.Objects.ToList()));
            });
        }

        [Fact]
        public void ScriptParamAndOps_EditScriptsAndRunPanelOperations()
        {
            P.ClearDocument();
            AsDeveloper(() =>
            {
                Run("/run add python");
                WaitForPanel("add python: 1/1 succeeded");
                // Single also proves exactly one script component exists before it is selected.
                var script = P.Ui(() => (IGH_Component)P.Document.Objects.Single(o => ScriptMapper.IsScriptComponent(o)));
                Select(o => o == script);
                Run("/run script add-input z");
                WaitForPanel("script add-input: 1/1 succeeded");
                Assert.Contains("z", P.Ui(() => script.Params.Input.Select(p => p.NickName).ToList()));
                Run("/run script set-body a = x * 2");
                // The body is checked by polling the extracted script content rather than waiting
                // for a panel message.
                PluginHost.WaitFor(() => P.Ui(() => ScriptMapper.ExtractScriptContent(script).Content).Contains("a = x * 2"), "the script body set");
                // The count taken before param add-input lets the check below require exactly one
                // more input.
                int inputs = P.Ui(() => script.Params.Input.Count);
                Run("/run param add-input");
                WaitForPanel("param add-input: 1/1 succeeded");
                Assert.Equal(inputs + 1, P.Ui(() => script.Params.Input.Count));

                // The panel text is an escaped JSON operations list that adds a number slider with
                // minimum 0, maximum 9 and value 3. Running /run ops on the selected panel applies
                // it, so the new slider must read 3.
                Run("/run add panel content=\"{\\\"operations\\\":[{\\\"type\\\":\\\"addNumberSlider\\\",\\\"operationId\\\":\\\"s\\\",\\\"minimum\\\":0,\\\"maximum\\\":9,\\\"value\\\":3}]}\"");
                WaitForPanel("add panel: 1/1 succeeded");
                var opsPanel = P.Ui(() => P.Document.Objects.OfType<GH_Panel>().Single(p => p.UserText.StartsWith("{\"operations\"")));
                Select(o => o == opsPanel);
                Run("/run ops");
                WaitForPanel("ops: 1/1 succeeded");
                Assert.Equal(3m, P.Ui(() => SourceMapper.GetSliderValue(Only<GH_NumberSlider>())));
            });
        }

        [Fact]
        public void LayoutAndDumps_OrganizerSchemaGraphSampleDbinfo()
        {
            P.ClearDocument();
            AddSliderIntoCircle();
            AsDeveloper(() =>
            {
                var slider = Only<GH_NumberSlider>();
                var circle = Named("Circle");
                // Moving the circle far to the left of the slider means the left-to-right check
                // only passes if the organizer really moved the objects.
                P.Ui(() => { circle.Attributes.Pivot = new System.Drawing.PointF(-400, 300); });
                // Every object is selected, hence 2/2.
                Select(o => true);
                Run("/run organizer");
                WaitForPanel("organizer: 2/2 succeeded");
                Assert.True(P.Ui(() => circle.Attributes.Pivot.X > slider.Attributes.Pivot.X));   // laid out left to right

                Run("/run schema what sets the radius");
                // With both objects selected, the schema output reports 2 and echoes the prompt.
                WaitForPanel("=== /run schema ===", "Selected: 2", "Prompt: \"what sets the radius\"", "Circle");

                Select(o => false);
                Run("/run schema");
                // With nothing selected, it reports 0 and an empty component list.
                WaitForPanel("=== /run schema ===", "Selected: 0", "\"components\": []");
                Run("/run graph");
                // With nothing selected, graph covers the whole definition and finds the single
                // slider-to-circle edge.
                WaitForPanel("=== /run graph ===", "Scope: whole definition", "Edges: 1", "\"Name\": \"Circle\"");

                Select(o => o == slider);
                Run("/run sample");
                // With the slider selected, sample must make one request, and that request must
                // succeed.
                WaitForPanel("=== /run sample ===", "Requests: 1  OK: 1");

                Select(o => o == circle);
                Run("/run dbinfo");
                WaitForPanel("=== /run dbinfo ===", "DbInfo: 1 component(s)", "\"Name\": \"Circle\"");
            });
        }

        [Fact]
        public void RagProbes_AskTheBackendsDevSearch()
        {
            P.ClearDocument();
            AsDeveloper(() =>
            {
                // Besides the printed output, the request body the backend recorded is parsed, to
                // check that --q and --category reached it.
                Run("/run rag-comp --q \"number slider\" --category Params");
                WaitForPanel("=== /run rag-comp ===", "Endpoint: POST /api/dev/search-components", "\"number slider\"", "libraryComponents");
                var comp = JObject.Parse(P.Backend.Requests.Last(r => r.Path == "/api/dev/search-components").Body);
                Assert.Equal("number slider", (string)comp["Queries"][0]);
                Assert.Equal("Params", (string)comp["Category"]);

                // --q must arrive as Queries[0].Query in the plug-in knowledge request, and --mode
                // as Mode.
                Run("/run rag-plug --q \"solar radiation\" --plugin ladybug-tools --mode ask");
                WaitForPanel("=== /run rag-plug ===", "Mode:     ask", "plugin=ladybug-tools", "libraryComponents");
                var plug = JObject.Parse(P.Backend.Requests.Last(r => r.Path == "/api/dev/search-plugin-knowledge").Body);
                Assert.Equal("ask", (string)plug["Mode"]);
                Assert.Equal("solar radiation", (string)plug["Queries"][0]["Query"]);
            });
        }

        [Fact]
        public void ChatDevMode_RunsSlashCommands_UiDemosAndClarify()
        {
            P.ClearDocument();
            AddSliderIntoCircle();
            Select(o => true);
            AsDeveloper(() =>
            {
                OpenChat();
                // Both the /help and the /ask replies are searched from this count.
                int from = Messages().Count;
                DevSend("/help");
                WaitForMessage(from, "Welcome to Ant", "/explain <prompt>");
                DevSend("/ask what drives the Circle?");
                WaitForMessage(from, "**Your question:** what drives the Circle?", "Circle");

                int before = Messages().Count;
                DevSend("/run ui messages");
                // The demo must post messages with at least four distinct roles after this point.
                PluginHost.WaitFor(() => Messages().Skip(before).Select(m => m.Role).Distinct().Count() >= 4, "one message of every kind");

                DevSend("/run clarify --file " + ClarifyFile());
                // The message panel's private clarification callback being set shows the questions
                // are on screen. The bridge message then answers the shape question with the
                // square option.
                PluginHost.WaitFor(() => P.Ui(() => Private(Private(ChatForm, "_messagePanel"), "_clarificationOnSubmit") != null), "the questions shown in the chat");
                Post("clarificationSubmit", new JObject { ["shape"] = new JObject { ["questionId"] = "shape", ["selectedOption"] = "square" } });
                // The answer comes back as a chat message holding the question id and the chosen
                // option.
                WaitForMessage(before, "\"shape\"", "\"selectedOption\": \"square\"");
            });
        }

        /// <summary>
        /// Writes one choice question, id shape with options circle and square, into the private
        /// HOME and returns its path for --file; each call overwrites the same file.
        /// </summary>
        private static string ClarifyFile()
        {
            string file = Path.Combine(P.Home, "clarify.json");
            File.WriteAllText(file, new JObject
            {
                ["context"] = "Which shape?",
                ["questions"] = new JArray { new JObject { ["id"] = "shape", ["text"] = "Pick a shape", ["type"] = "choice",
                    ["options"] = new JArray { new JObject { ["value"] = "circle", ["label"] = "Circle" }, new JObject { ["value"] = "square", ["label"] = "Square" } } } }
            }.ToString());
            return file;
        }

        [Fact]
        public void InlinePanelClarify_AsksInTheStandaloneDialog()
        {
            P.ClearDocument();
            AsDeveloper(() =>
            {
                Run("/run clarify --file " + ClarifyFile());
                ClarificationDialog dialog = null;
                // The visible clarification dialog is captured in dialog while polling, so the UI
                // actions below can use it.
                PluginHost.WaitFor(() => (dialog = P.Ui(() => Application.Instance.Windows.OfType<ClarificationDialog>().FirstOrDefault(d => d.Visible))) != null, "the clarification dialog");
                P.Ui(() =>
                {
                    var submit = dialog.Children.OfType<Button>().Single(b => b.Text == "Submit");
                    Assert.False(submit.Enabled);                       // nothing chosen yet
                    dialog.Children.OfType<RadioButton>().Single(b => b.Text == "Square").Checked = true;
                    // The click is raised as an event through the headless platform, since there
                    // is no real mouse input.
                    HeadlessPlatform.RaiseEvent(submit, "OnClick", EventArgs.Empty);
                });
                // After Submit, the panel reports the submitted status and the chosen option, and
                // the dialog must be hidden.
                WaitForPanel("Status:               submitted", "\"selectedOption\": \"square\"");
                Assert.False(P.Ui(() => dialog.Visible));
            });
        }

        // ------------------------------------------------------------ error paths

        [Fact]
        public void Errors_BadRunArguments_AreReported()
        {
            P.ClearDocument();
            AddSliderIntoCircle();
            AsDeveloper(() =>
            {
                Run("/run add gizmo");
                // An unknown kind, subcommand, missing arrow or unknown phase each gets its own
                // message, and the next command still runs.
                WaitForPanel("=== /run add ===", "Unknown kind 'gizmo'");
                Run("/run frobnicate");
                WaitForPanel("Unknown /run subcommand: 'frobnicate'");
                Select(o => true);
                Run("/run connect s1 s2");
                WaitForPanel("=== /run connect ===", "Missing '->'");
                Run("/run organizer phase=zigzag");
                WaitForPanel("=== /run organizer ===", "Unknown phase 'zigzag'");
                // --clipboard and --file together are rejected before any file is read.
                Run("/run clarify --clipboard --file x.json");
                WaitForPanel("Specify only one of --clipboard or --file.");
                Select(o => false);
                Run("/run remove");
                // With nothing selected, remove only reports it.
                WaitForPanel("=== /run remove ===", "No components selected");
                // Panels are left out of the count; two remaining objects means none of the
                // failing commands added or removed anything.
                Assert.Equal(2, P.Ui(() => P.Document.Objects.Count(o => !(o is GH_Panel))));   // nothing changed
            });
        }
    }
}
