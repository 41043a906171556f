/*
 * Drives the inline command panel inside a headless Eto host. Each test opens the panel with a
 * Shift+/ key press on the canvas, writes into its text area, and raises key-down events on that
 * area. It then polls the document until the GH_Panel that the command drops onto the canvas
 * contains the expected text. Helpers read the panel's private fields by reflection, build a
 * slider wired into a Circle through DefinitionEditor, set the selection, and count the fake
 * backend's recorded requests by path. Every UI access goes through P.Ui, while the waits poll
 * from the test thread. Tests that change the document's file path, the backend address or the
 * plan cap put the old value back in a finally block.
 */
using System.Reflection;
using Eto.Forms;
using EtoHeadless;
using GH_Plugin.InlineChat;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Xunit;
using EtoKeys = Eto.Forms.Keys;
using WinKeys = System.Windows.Forms.Keys;

namespace Ant.Tests
{
    /// <summary>
    /// The inline command panel (Shift+/) and the slash commands it runs: typed into the panel's
    /// own text area and sent with its Enter handler; answers land in panels on the canvas.
    /// </summary>
    public class SlashCommandTests
    {
        /// <summary>
        /// Every test uses this one host, so its document, settings and request log carry over from
        /// test to test. That is why each test clears the document and compares request counts
        /// against a baseline it reads first.
        /// </summary>
        private static readonly PluginHost P = PluginHost.Instance;

        // ------------------------------------------------------------ the panel, as the user drives it

        private static T PanelField<T>(string name) => (T)typeof(EtoInlineChatManager)
            .GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(InlineChatPlugin.InlinePanel);

        /// <summary>
        /// PanelField reads private instance fields of the inline panel by name, so these strings
        /// must match EtoInlineChatManager's field names. An unknown name makes GetField return
        /// null, and the call then throws.
        /// </summary>
        internal static TextArea Input => PanelField<TextArea>("_inputArea");

        /// <summary>Opens the panel with Shift+/ on the canvas.</summary>
        internal static void OpenPanel()
        {
            // Both the chat window and the panel are hidden first, so the key press always opens
            // the panel from a closed state. The IsActive wait below therefore sees this opening
            // and not an earlier one.
            P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
            P.Ui(() => InlineChatPlugin.InlinePanel.HideChat());
            // OemQuestion with Shift is the Shift+/ shortcut. It is pressed on the canvas as
            // WinForms keys, not on the Eto panel.
            P.Ui(() => P.Host.PressKey(WinKeys.OemQuestion | WinKeys.Shift));
            PluginHost.WaitFor(() => P.Ui(() => InlineChatPlugin.InlinePanel.IsActive), "Shift+/ opening the panel");
        }

        /// <summary>
        /// Replaces the whole text at once rather than simulating keystrokes, so a second Type
        /// overwrites the first.
        /// </summary>
        internal static void Type(string text) => P.Ui(() => { Input.Text = text; });

        /// <summary>
        /// Reaches the panel's own Enter, Tab, Escape and arrow handling by invoking the text
        /// area's protected OnKeyDown through the headless platform.
        /// </summary>
        internal static void Press(EtoKeys key) =>
            P.Ui(() => HeadlessPlatform.RaiseEvent(Input, "OnKeyDown", new KeyEventArgs(key, KeyEventType.KeyDown)));

        /// <summary>Opens the panel, types the command and presses Enter.</summary>
        internal static void Run(string command)
        {
            // The panel must be open before typing, because Input is only meaningful on the live
            // panel and Enter is what runs the command.
            OpenPanel();
            Type(command);
            Press(EtoKeys.Enter);
        }

        /// <summary>
        /// The list is built on the UI thread and copied, so callers can enumerate it from the test
        /// thread while the canvas keeps changing.
        /// </summary>
        internal static List<GH_Panel> Panels() => P.Ui(() => P.Document.Objects.OfType<GH_Panel>().ToList());

        /// <summary>Waits for a canvas panel whose text holds all the given parts, and returns it.</summary>
        internal static GH_Panel WaitForPanel(params string[] parts)
        {
            // A 30-second deadline, checked only after each scan, so a panel that is already
            // present is found without any wait.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                var panels = Panels();
                // A null UserText counts as empty. All the parts must appear, in any order and
                // anywhere in the text.
                var found = panels.FirstOrDefault(p => parts.All(s => (p.UserText ?? "").Contains(s)));
                if (found != null) return found;
                // On timeout the failure message lists every panel's text, separated by "---",
                // which shows what the command produced instead.
                if (DateTime.UtcNow > until)
                    Assert.Fail("No panel saying " + string.Join(" … ", parts) + "; panels:\n" + string.Join("\n---\n", panels.Select(p => p.UserText)));
                Thread.Sleep(20);
            }
        }

        /// <summary>Adds a slider wired into a Circle's radius, as a user would build it.</summary>
        internal static void AddSliderIntoCircle() => P.Ui(() => new DefinitionEditor().Execute(new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation { Type = "addNumberSlider", OperationId = "r", Minimum = 1, Maximum = 10, Value = 4, Position = new PositionInfo { X = 0f, Y = 0f } },
                new EditOperation { Type = "addComponent", OperationId = "c", ComponentName = "Circle", Position = new PositionInfo { X = 250f, Y = 0f } },
                new EditOperation { Type = "addConnection", OperationId = "w",
                    Source = new ConnectionEndpoint { OperationId = "r" }, Target = new ConnectionEndpoint { OperationId = "c", ParameterName = "Radius" } },
            }
        }, P.Document));

        /// <summary>
        /// Assigns Selected on every object, so objects the predicate rejects are also deselected.
        /// </summary>
        internal static void Select(Func<IGH_DocumentObject, bool> which) => P.Ui(() =>
        {
            foreach (var o in P.Document.Objects) o.Attributes.Selected = which(o);
        });

        /// <summary>
        /// Counts exact path matches across the whole log, which spans earlier tests, so callers
        /// compare before and after counts.
        /// </summary>
        private static int Requests(string path) => P.Backend.Requests.Count(r => r.Path == path);

        // ------------------------------------------------------------ jobs

        [Fact]
        public void Panel_SuggestionsFilterMoveAndComplete_EnterRunsHelp_EscapeCloses()
        {
            P.SignIn();
            P.ClearDocument();
            // The suggestion list is a private ListBox, read by reflection like the input.
            var suggestions = PanelField<ListBox>("_suggestionBox");

            OpenPanel();
            // Height with an empty single line, used as the baseline for the growth check.
            int oneLine = P.Ui(() => Input.Height);
            Type("first line\nsecond line\nthird line");
            Assert.True(P.Ui(() => Input.Height) > oneLine);     // the input grows with its text
            Type("/e");
            Assert.True(P.Ui(() => suggestions.Visible));
            // Only the first word of each suggestion is compared. "/e" must match exactly these
            // two commands, in this order.
            Assert.Equal(new[] { "/edit", "/explain" }, P.Ui(() => suggestions.Items.Select(i => i.Text.Split(' ')[0]).ToArray()));
            Press(EtoKeys.Down);
            // Down moves the highlight from the first item (index 0) to the second, and Up returns
            // it.
            Assert.Equal(1, P.Ui(() => suggestions.SelectedIndex));
            Press(EtoKeys.Up);
            Assert.Equal(0, P.Ui(() => suggestions.SelectedIndex));
            Press(EtoKeys.Escape);                        // first Escape closes the list only
            Assert.False(P.Ui(() => suggestions.Visible));
            Assert.True(P.Ui(() => InlineChatPlugin.InlinePanel.IsActive));
            Press(EtoKeys.Escape);                        // the second closes the panel
            Assert.False(P.Ui(() => InlineChatPlugin.InlinePanel.IsActive));

            OpenPanel();
            Type("/he");
            // Tab completes the highlighted "/help" into the input, replacing the partial "/he".
            Press(EtoKeys.Tab);
            Assert.Equal("/help", P.Ui(() => Input.Text));
            var form = PanelField<Form>("_chatForm");
            // The expected drop point is computed before Enter closes the panel. The form's screen
            // location minus the canvas's screen origin gives a client point: a form at (500, 300)
            // over a canvas origin at (100, 50) gives (400, 250). The viewport then unprojects
            // that point into canvas coordinates.
            var expected = P.Ui(() =>
            {
                var origin = P.Host.Canvas.PointToScreen(System.Drawing.Point.Empty);
                return P.Host.Canvas.Viewport.UnprojectPoint(new System.Drawing.PointF(form.Location.X - origin.X, form.Location.Y - origin.Y));
            });
            Press(EtoKeys.Enter);

            // The help panel must list at least the ask and feedback usages along with its
            // heading.
            var help = WaitForPanel("=== Ant Help ===", "/ask <prompt>", "/feedback <message>");
            Assert.False(P.Ui(() => InlineChatPlugin.InlinePanel.IsActive));
            // The answer panel's top-left corner must equal the unprojected point exactly.
            Assert.Equal(expected, P.Ui(() => help.Attributes.Bounds.Location));   // dropped where the panel stood
        }

        [Fact]
        public void Ask_AnswersFromTheCanvasSchema_AndSaveWritesTheAnswerNextToTheFile()
        {
            P.SignIn();
            P.ClearDocument();
            AddSliderIntoCircle();
            Select(o => false);                                   // nothing selected: the whole definition is sent
            // A fresh directory per run lets the Single() below match only this run's saved file.
            string dir = Path.Combine(P.Home, "ask-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The saved answer is named after this file's stem: "rings" reappears in the
            // rings_ask_*.md pattern.
            P.Ui(() => { P.Document.FilePath = Path.Combine(dir, "rings.gh"); });

                        // The finally block clears FilePath, so later tests do not save into this
                        // directory.
                        try
            {
                Run("/ask what feeds the circle? --save");

                // "Saved to:" in the panel shows that the --save flag was honoured.
                var answer = WaitForPanel("=== AI Explanation ===", "what feeds the circle?", "Number Slider", "Circle", "Saved to:");
                var saved = Directory.GetFiles(dir, "rings_ask_*.md").Single();
                Assert.Contains("Circle", File.ReadAllText(saved));
                Assert.Contains(saved, answer.UserText);
                var sent = JObject.Parse(P.Backend.Requests.Last(r => r.Path == "/api/commands/ask").Body);
                Assert.Equal("what feeds the circle?", (string)sent["UserPrompt"]);   // the flag is not sent
                // SchemaInformation is a JSON string inside the JSON body, so it is parsed a
                // second time. The component names must come in this exact order.
                Assert.Equal(new[] { "Number Slider", "Circle" }, JObject.Parse((string)sent["SchemaInformation"])["components"].Select(c => (string)c["name"]));
            }
            finally { P.Ui(() => { P.Document.FilePath = null; }); }
        }

        [Fact]
        public void Explain_ExplainsTheSelectionInFlowOrder_AndSaveWritesIt()
        {
            P.SignIn();
            P.ClearDocument();
            AddSliderIntoCircle();
            // Selects both objects, so the explanation covers the slider and the Circle.
            Select(o => true);
            string dir = Path.Combine(P.Home, "explain-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            P.Ui(() => { P.Document.FilePath = Path.Combine(dir, "rings.gh"); });

            try
            {
                Run("/explain how is the radius set --save");

                var answer = WaitForPanel("=== AI Explanation ===", "how is the radius set", "Number Slider", "Circle", "Saved to:");
                // The slider's name must come before the bolded Circle heading, which is what the
                // test calls flow order.
                Assert.True(answer.UserText.IndexOf("Number Slider") < answer.UserText.IndexOf("**Circle**"));   // flow order
                // Explain saves a .txt file with an _explanation_ stem, while ask saves .md.
                Assert.Contains("Circle", File.ReadAllText(Directory.GetFiles(dir, "rings_explanation_*.txt").Single()));
            }
            finally { P.Ui(() => { P.Document.FilePath = null; }); }
        }

        [Fact]
        public void Script_AddsAPythonScript_AndWritesTheCodeTheRequestAsksFor()
        {
            P.SignIn();
            P.ClearDocument();

            Run("/script python that adds x and y");

            // The completion panel echoes the language and the request without the "/script"
            // prefix.
            WaitForPanel("=== Script Generation Complete ===", "Language: Python", "User Request: python that adds x and y");
            // Single() also asserts that exactly one script component was added.
            var script = P.Ui(() => P.Document.Objects.Single(o => ScriptMapper.IsScriptComponent(o)));
            Assert.Equal("python", P.Ui(() => ScriptMapper.GetScriptLanguage(script)).ToLowerInvariant());
            Assert.Contains("a = x + y", P.Ui(() => ScriptMapper.ExtractScriptContent(script).Content));
            // Generated code that opens with a docstring keeps it whole.
            Assert.Equal("'''Adds.'''\na = x + y", GH_Plugin.InlineChat.Commands.Utilities.ScriptUtilities.CleanGeneratedCode("```python\n'''Adds.'''\na = x + y\n```"));
        }

        [Fact]
        public void General_ClassifiesThePrompt_ThenRunsTheCommandItNames()
        {
            P.SignIn();
            P.ClearDocument();
            AddSliderIntoCircle();
            Select(o => true);
            // Baseline, so only the ask request caused by this prompt is counted.
            int asks = Requests("/api/commands/ask");

            Run("/general why is my Circle so big?");

            WaitForPanel("=== AI Explanation ===", "why is my Circle so big?", "Circle");
            // Exactly one more ask request shows that the classifier's answer was run as /ask
            // once.
            Assert.Equal(asks + 1, Requests("/api/commands/ask"));
            Assert.DoesNotContain(Panels(), p => (p.UserText ?? "").Contains("Classifying"));   // the classifier's panel is gone
        }

        [Fact]
        public void Feedback_IsSentToTheBackend_AndThanked()
        {
            ChatWindowTests.Send(ChatWindowTests.FreshChat(), "Hello", "Ask");   // after a chat prompt the panel still answers on the canvas
            P.SignIn();
            P.ClearDocument();

            Run("/feedback the inline panel is quick");

            WaitForPanel("=== Feedback ===", "Thank you for your feedback");
            // Only the text after the command name is sent, under FeedbackText.
            Assert.Equal("the inline panel is quick", (string)JObject.Parse(P.Backend.Requests.Last(r => r.Path == "/api/commands/feedback").Body)["FeedbackText"]);
        }

        [Fact]
        public void Test_ReportsTheConfiguredBackendAsAvailable()
        {
            P.ClearDocument();
            // DevelopmentSettings is a shared instance, so this change is visible to every later
            // test until the last line restores it.
            var settings = GH_Plugin.InlineChat.Configuration.DevelopmentSettings.Instance;
            settings.BackendUrl = "http://127.0.0.1:1";     // not the one the dev settings select

            Run("/test");

            // The report must name the fake backend's URL, not the BackendUrl just written, and
            // call it available.
            WaitForPanel("=== Backend Connection Test ===", "Backend URL: " + P.Backend.BaseUrl, "Backend is AVAILABLE");
            settings.BackendUrl = P.Backend.BaseUrl;
        }

        // ------------------------------------------------------------ error paths

        [Fact]
        public void Errors_UnknownOrDisabledCommand_EmptyPrompt_EmptyPanel_SignedOut()
        {
            P.SignIn();
            P.ClearDocument();
            // The key is read before the disabled /config runs, so the check below can prove it
            // was left unchanged.
            string key = GH_Plugin.InlineChat.Configuration.ApiKeyManager.GetEffectiveApiKey();

            // The unknown name is echoed without its leading slash.
            Run("/frobnicate the canvas");
            WaitForPanel("Unknown command: 'frobnicate'");
            Run("/config 0123456789abcdef");                      // disabled: answered as unknown, key untouched
            WaitForPanel("Unknown command: 'config'");
            Assert.Equal(key, GH_Plugin.InlineChat.Configuration.ApiKeyManager.GetEffectiveApiKey());

            Run("/ask");                                          // Enter takes the suggestion, then runs it with no prompt
            WaitForPanel("=== Error ===", "Please provide a question or prompt");
            // A message of only spaces counts as empty.
            Run("/feedback   ");
            WaitForPanel("=== Feedback ===", "Please provide your feedback message");

            // Baseline count. The placeholder Enter and the signed-out /ask below must add nothing
            // to it.
            int panels = Panels().Count;
            OpenPanel();                                          // Enter on the placeholder runs nothing and closes
            Press(EtoKeys.Enter);
            Assert.False(P.Ui(() => InlineChatPlugin.InlinePanel.IsActive));

            // Signed out, a backend command is not run from the panel (it has no chat to open the login in).
            P.SignOut();
            int asks = Requests("/api/commands/ask");
            // /help runs after /ask, so once the help panel appears the /ask has already been
            // handled.
            Run("/ask why is it empty?");
            Run("/help");
            WaitForPanel("=== Ant Help ===");
            Assert.Equal(asks, Requests("/api/commands/ask"));
            // Exactly one new panel, the help, shows that neither the placeholder Enter nor the
            // signed-out /ask dropped one.
            Assert.Equal(panels + 1, Panels().Count);
        }

        [Fact]
        public void Errors_BackendDown_AndUsageLimit()
        {
            P.SignIn("limits@example.com");
            P.ClearDocument();

            // The backend is down: the address the setting names answers nothing.
            var settings = GH_Plugin.InlineChat.Configuration.DevelopmentSettings.Instance;
            // The old address is kept and restored in finally, so later tests reach the fake
            // backend again.
            string url = settings.BackendUrlLocal;
            settings.BackendUrlLocal = "http://127.0.0.1:" + Backend.BackendServer.FindFreePort();
            try
            {
                Run("/ask is anyone there?");
                WaitForPanel("=== Error ===", "Backend service is not available");
                Run("/explain --save");
                // The ask panel and the explain panel share the same error text, so the wait
                // counts two of them.
                PluginHost.WaitFor(() => Panels().Count(p => p.UserText.Contains("Backend service is not available")) == 2, "explain saying the backend is down");
            }
            finally
            {
                settings.BackendUrlLocal = url;
            }

            AddSliderIntoCircle();
            Select(o => true);
            // A tiny monthly cap on the Free plan, so a single paid request uses it up.
            P.Backend.SetPlan("Free", 0.000001m, true);
            try
            {
                Run("/ask first question");                       // costs something: the month's cap is then reached
                WaitForPanel("**Your question:** first question");
                Run("/ask second question");
                // The limit message quotes the cap and the plan name as SetPlan set them.
                WaitForPanel("=== Limit reached ===", "Monthly limit of $0.000001 on the Free plan reached");
                Run("/explain the selection");
                // Two "Limit reached" panels: the second /ask's and the explain's.
                PluginHost.WaitFor(() => Panels().Count(p => p.UserText.Contains("=== Limit reached ===")) == 2, "explain saying the limit is reached");
            }
            finally
            {
                // Restores a 1.00 cap, so later tests are not stopped by the limit.
                P.Backend.SetPlan("Free", 1.00m, true);
            }
        }
    }
}
