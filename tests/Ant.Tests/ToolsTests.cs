/*
 * Exercises the plug-in's tools and background services through the chat window, a headless Eto
 * host and a fake backend. Send opens the chat, posts a submitPrompt bridge message into the
 * page's web view, and polls the session until an assistant reply exists and processing has ended.
 * Tests then compare what the backend received, or what changed on the canvas or on disk, with
 * values taken from the live component server and document. InDevMode signs in as the backend's
 * admin, sets admin status from the profile endpoint, and turns dev logging on around an action,
 * which opens /run and the dev-only paths. Private widget, form and dialog fields are read by
 * reflection, and mouse events are raised on them through the headless platform.
 */
using System.Drawing;
using System.Reflection;
using System.Text;
using Eto.Forms;
using EtoHeadless;
using GH_Plugin.InlineChat;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Services;
using GH_Plugin.InlineChat.UI;
using GH_Plugin.InlineChat.Utils;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ant.Tests
{
    /// <summary>The plug-in's tools and background services, each started from the job that calls it.</summary>
    public class ToolsTests
    {
        /// <summary>
        /// One host shared by every test, so signing in, settings and the document persist across
        /// tests unless a test resets them.
        /// </summary>
        private static readonly PluginHost P = PluginHost.Instance;

        // /ask fingerprints the installed plug-ins, builds the component database and sends it; /run dbinfo dumps it.
        [Fact]
        public void Ask_SendsTheComponentDatabaseOfTheInstalledComponents()
        {
            P.ClearDocument();
            P.SignIn("library@example.com");
            Send("what is on the canvas?", "ask");

            // Client reports are kept per signed-in user. The "library" names are sorted so that
            // order does not matter.
            var received = P.Backend.ClientReportsOf("library@example.com")["library"].Values<string>().OrderBy(n => n).ToList();
            // Distinct sorted names from the component server. The equality means the report lists
            // each installed name exactly once.
            var installed = P.Ui(() => Instances.ComponentServer.ObjectProxies.Select(p => p.Desc.Name).Distinct().OrderBy(n => n).ToList());
            Assert.Equal(installed, received);

            string dump = null;
            // Assigned inside the lambda because InDevMode returns nothing.
            InDevMode(() => dump = Send("/run dbinfo", "dev"));
            // The dump's total must equal the proxy count itself, not the number of distinct
            // names.
            Assert.Contains($"Total components: {P.Ui(() => Instances.ComponentServer.ObjectProxies.Count)}", dump);
        }

        // The backend's parameter_data_sample pause is answered with samples of the named output's tree.
        [Fact]
        public void Ask_AboutValues_AnswersThePauseWithSamplesOfTheTree()
        {
            P.ClearDocument();
            P.SignIn("sampler@example.com");
            var items = P.Ui(() =>
            {
                // Two values go in branch {0} and one in branch {1}, so the sample has to cover
                // more than one branch.
                var param = Place(new Param_Number(), 100, 100);
                param.PersistentData.Append(new GH_Number(1.5), new GH_Path(0));
                param.PersistentData.Append(new GH_Number(2.5), new GH_Path(0));
                param.PersistentData.Append(new GH_Number(7), new GH_Path(1));
                param.Attributes.Selected = true;
                // Solves the document so the parameter holds its data before the question is
                // asked.
                P.Document.NewSolution(false);
                // The expected items are the string forms of every value, in path order and then
                // branch order.
                return param.PersistentData.Paths.SelectMany(p => param.PersistentData.get_Branch(p).Cast<object>()).Select(g => g.ToString()).ToList();
            });

            string reply = Send("what values does the Number output hold?", "ask");

            // Takes the text after "### Values sampled", requires exactly one "- " line there, and
            // keeps what follows its first ": ". A line "- Number: a, b, c" would yield "a, b, c".
            var sampled = reply.Substring(reply.IndexOf("### Values sampled")).Split('\n').Single(l => l.StartsWith("- ")).Split(new[] { ": " }, 2, StringSplitOptions.None)[1].Trim();
            // The sampled values must be the tree's items joined with ", " in the same order.
            Assert.Equal(string.Join(", ", items), sampled);
        }

        // /script's right-click pause is answered with the context-menu options of the component it names.
        [Fact]
        public void Script_RightClickPause_IsAnsweredWithTheComponentsMenu()
        {
            P.ClearDocument();
            P.SignIn("rightclick@example.com");
            var (id, inputs, outputs) = P.Ui(() =>
            {
                var add = (IGH_Component)Place(Create("Addition"), 200, 200);
                add.Attributes.Selected = true;
                // The instance id and port counts build the expected reply below, so the test does
                // not hard-code Addition's shape.
                return (add.InstanceGuid.ToString(), add.Params.Input.Count, add.Params.Output.Count);
            });

            string reply = Send("/script read the right-click options of Addition, then sum its inputs in python", "dev");

            const string mapping = "Flatten, Graft, Simplify, Reverse";
            // Every input and output index lists the same four options. Two inputs and one output
            // give "input 0: …; input 1: …; output 0: …".
            var ports = Enumerable.Range(0, inputs).Select(i => $"input {i}: {mapping}").Concat(Enumerable.Range(0, outputs).Select(i => $"output {i}: {mapping}"));
            Assert.Contains($"Right-click options: {id}: " + string.Join("; ", ports), reply);
        }

        // /run organizer lays the selection out by its wires.
        [Fact]
        public void RunOrganizer_PutsWiredComponentsLeftToRightWithoutOverlap()
        {
            P.ClearDocument();
            // All three objects share the pivot (300, 300), so they start out overlapping. They
            // are wired number → add → mul.
            var chain = P.Ui(() =>
            {
                var number = Place(new Param_Number(), 300, 300);
                var add = (IGH_Component)Place(Create("Addition"), 300, 300);
                var mul = (IGH_Component)Place(Create("Multiplication"), 300, 300);
                add.Params.Input[0].AddSource(number);
                mul.Params.Input[0].AddSource(add.Params.Output[0]);
                foreach (var o in P.Document.Objects) o.Attributes.Selected = true;
                return new IGH_DocumentObject[] { number, add, mul };
            });

            InDevMode(() => Send("/run organizer", "dev"));

            var bounds = P.Ui(() => chain.Select(o => o.Attributes.Bounds).ToList());
            // Each object's right edge must be at or left of the next one's left edge in wire
            // order. Touching edges are allowed.
            for (int i = 1; i < bounds.Count; i++)
                Assert.True(bounds[i - 1].Right <= bounds[i].Left, $"{chain[i - 1].Name} ends at {bounds[i - 1].Right}, {chain[i].Name} starts at {bounds[i].Left}");
        }

        // /explain in dev mode saves the definition's graph network as a .gngraph file.
        [Fact]
        public void Explain_InDevMode_SavesTheGraphNetwork()
        {
            P.ClearDocument();
            var ids = P.Ui(() =>
            {
                var number = Place(new Param_Number(), 100, 100);
                var add = (IGH_Component)Place(Create("Addition"), 300, 100);
                add.Params.Input[0].AddSource(number);
                number.Attributes.Selected = add.Attributes.Selected = true;
                return new[] { number.InstanceGuid.ToString(), add.InstanceGuid.ToString() };
            });
            // The graph files are redirected to a fresh directory, and the previous directory is
            // restored in finally.
            string dir = Path.Combine(P.Home, "graphs-" + Guid.NewGuid().ToString("N"));
            var settings = DevelopmentSettings.Instance;
            string before = settings.GraphNetworkDirectory;
            settings.GraphNetworkDirectory = dir;
            try { InDevMode(() => Send("/explain what does this do?", "dev")); }
            finally { settings.GraphNetworkDirectory = before; }

            // Single() requires exactly one saved graph.
            var saved = Directory.GetFiles(dir, "*.gngraph").Single();
            var text = File.ReadAllText(saved);
            // Both selected objects' instance GUIDs must appear in the saved file.
            Assert.All(ids, id => Assert.Contains(id, text));
        }

        // A command run with dev logging on writes its own session log under the log directory.
        [Fact]
        public void DevLogging_WritesASessionLogPerCommand()
        {
            // Guards that dev settings still point at the fake backend before the logging run.
            Assert.Equal(P.Backend.BaseUrl, DevelopmentSettings.Instance.GetEffectiveBackendUrl());
            string logDir = InlineChat.Logging.DevelopmentLogger.GetLogDirectory();
            // Logs that existed before the run, so Except finds only the new one.
            var before = Directory.Exists(logDir) ? Directory.GetFiles(logDir, "run_*.log") : new string[0];

            InDevMode(() => Send("/run help", "dev"));

            // Exactly one new run_*.log must come from this single command.
            var log = Directory.GetFiles(logDir, "run_*.log").Except(before).Single();
            var text = File.ReadAllText(log);
            Assert.Contains("=== SESSION run", text);
            Assert.Contains("prompt: help", text);
        }

        // The environment report goes once per change, system information with /ask, telemetry only while signed in.
        [Fact]
        public void Reports_EnvironmentOncePerChange_SystemInfoWithAsk_TelemetryWhenSignedIn()
        {
            P.ClearDocument();
            P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
            // Snapshot of the current environment that the cache and reports are compared against.
            var current = EnvironmentInfoProvider.GetSnapshot();
            // A report still on its way from an earlier opening would overwrite the older entry set below.
            P.SignIn("env0@example.com");
            // Waits until the cache holds the current snapshot before writing the older one.
            EnvironmentReporter.ReportIfChanged();
            PluginHost.WaitFor(() => AntStateStore.GetSection<EnvironmentSnapshot>("environment").Matches(current), "an earlier report to land");
            // A copy with a different AntVersion, stored as the cache, so the next report sees a
            // change and is sent.
            var older = EnvironmentInfoProvider.GetSnapshot();
            older.AntVersion = "0.0.0";
            AntStateStore.SetSection("environment", older);

            P.SignIn("env1@example.com");
            // Opening the chat as a new user is what triggers the environment report.
            OpenChat();
            PluginHost.WaitFor(() => P.Backend.ClientReportsOf("env1@example.com")["environment"].Type == JTokenType.Object, "the environment report");
            // The report carries the current version, not the cached "0.0.0".
            Assert.Equal(current.AntVersion, (string)P.Backend.ClientReportsOf("env1@example.com")["environment"]["AntVersion"]);
            // After sending, the cache holds the current snapshot again.
            PluginHost.WaitFor(() => AntStateStore.GetSection<EnvironmentSnapshot>("environment").Matches(current), "the cached report");

            P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
            P.SignIn("env2@example.com");
            Send("what is on the canvas?", "ask");
            var reports = P.Backend.ClientReportsOf("env2@example.com");
            // The cache now matches, so no environment report goes out for this user. Only the
            // /ask's system information does.
            Assert.Equal(JTokenType.Null, reports["environment"].Type);
            // systemInformation is a JSON string, parsed on its own.
            var system = JObject.Parse((string)reports["systemInformation"]);
            Assert.Equal(typeof(GH_Component).Assembly.GetName().Version.ToString(), (string)system["GrasshopperVersion"]);
            // Library GUIDs of the non-hidden, non-obscure proxies. LoadedPlugins must list
            // exactly these GUIDs.
            var libraries = P.Ui(() => Instances.ComponentServer.ObjectProxies
                .Where(p => p.Exposure != GH_Exposure.hidden && p.Exposure != GH_Exposure.obscure)
                .Select(p => p.LibraryGuid.ToString()).Distinct().OrderBy(g => g).ToList());
            Assert.Equal(libraries, system["LoadedPlugins"].Select(p => (string)p["Guid"]).OrderBy(g => g).ToList());

            P.SignOut();
            // Raised while signed out. The test passes only if, after the 11-second pause and
            // signing in, the event still arrives in env3's reports within 20 seconds.
            Telemetry.ReportWarning("canvas_apply", "Edit sub-task needs user action: a wire is missing");
            Thread.Sleep(11000);
            P.SignIn("env3@example.com");
            PluginHost.WaitFor(() => (int)P.Backend.ClientReportsOf("env3@example.com")["telemetryEvents"] > 0, "the queued telemetry event", 20000);
        }

        // The API key, the state sections and the definition snapshots are stored encrypted and read back as written.
        [Fact]
        public void LocalState_IsEncrypted_AndReadsBackAsWritten()
        {
            string dataDir = Path.Combine(P.Home, ".config", "Ant");
            string key = P.SignIn("state@example.com");
            // The stored key file must not contain the key as UTF-8 plain text, but ApiKeyManager
            // must still return it.
            Assert.DoesNotContain(key, Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dataDir, "api_key.dat"))));
            Assert.Equal(key, ApiKeyManager.GetApiKey());

            P.ClearDocument();
            // The canvas holds only a Number parameter before the build adds a Circle.
            P.Ui(() => Place(new Param_Number(), 100, 100));
            var form = OpenChat();
            Send("add a Circle", "build");

            // A plain-text state file would show "sections". Its absence is the test's encryption
            // check.
            Assert.DoesNotContain("sections", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dataDir, "ant_state.dat"))));

            var (restoredOk, snapshot) = P.Ui(() =>
            {
                // The snapshot is taken for the last user message, so restoring it must give the
                // canvas as it was before the build.
                var userMessage = form.Session.Messages.Last(m => m.Role == MessageRole.User);
                var restored = new GH_Document();
                bool ok = DefinitionSnapshotStore.RestoreDocument(form.Session.SnapshotStore.LoadSnapshotBytes(userMessage.Id), restored);
                return (ok, restored.Objects.Select(o => o.Name).ToList());
            });
            Assert.True(restoredOk);
            // Only the Number is restored, while the live document below also has the Circle.
            Assert.Equal(new[] { "Number" }, snapshot);
            Assert.Contains("Circle", P.Ui(() => P.Document.Objects.Select(o => o.Name).ToList()));
        }

        // The floating widget opens the chat on a click and keeps its place after a drag.
        [Fact]
        public void Widget_DragSavesItsPosition_ClickOpensTheChat()
        {
            var manager = InlineChatPlugin.ChatManager;
            P.Ui(() => manager.HideChat());
            var widget = P.Ui(() => (Drawable)Field(manager, "_widgetDrawable"));
            var widgetForm = P.Ui(() => (Form)Field(manager, "_widgetForm"));
            var start = P.Ui(() => widgetForm.Location);

            // Pressing at (10, 10) and releasing at (-90, -40) is a drag of (-100, -50).
            Mouse(widget, "OnMouseDown", 10, 10);
            Mouse(widget, "OnMouseMove", -90, -40);
            Mouse(widget, "OnMouseUp", -90, -40);
            var moved = P.Ui(() => widgetForm.Location);
            // The widget's form moves by exactly that drag offset.
            Assert.Equal(new Eto.Drawing.Point(start.X - 100, start.Y - 50), moved);
            // A drag must not open the chat.
            Assert.False(P.Ui(() => manager.IsActive));
            var (origin, size) = P.Ui(() => (P.Host.Canvas.PointToScreen(Point.Empty), P.Host.Canvas.ClientSize));
            var saved = AntStateStore.GetSection<JObject>("widgetPosition");
            // The position is saved as fractions of the canvas client size, measured from the
            // canvas's screen origin: x 600 with origin 100 and width 1000 saves 0.5. Matches are
            // checked to four decimal places.
            Assert.Equal((moved.X - origin.X) / (float)size.Width, (float)saved["FractionX"], 4);
            Assert.Equal((moved.Y - origin.Y) / (float)size.Height, (float)saved["FractionY"], 4);

            // Down and up at the same point with no move counts as a click, which opens the chat.
            Mouse(widget, "OnMouseDown", 10, 10);
            Mouse(widget, "OnMouseUp", 10, 10);
            PluginHost.WaitFor(() => P.Ui(() => manager.IsActive), "the chat window opened by the click");
            P.Ui(() => manager.HideChat());
        }

        // The inline panel's widget shows the getting-started dialog first; "do not show again" is kept.
        [Fact]
        public void InlineWidget_ShowsGettingStartedOnce_ThenTheCommandPanel()
        {
            var panel = InlineChatPlugin.InlinePanel;
            P.Ui(() => panel.HideChat());
            var widget = P.Ui(() => (Drawable)Field(panel, "_widgetDrawable"));
            string preferenceFile = Path.Combine(P.Home, ".config", "Ant", "getting-started-preference.json");
            // Deleting the preference file makes the next click behave like a first run.
            File.Delete(preferenceFile); // a first run: no choice saved yet

            Mouse(widget, "OnMouseDown", 10, 10);
            Mouse(widget, "OnMouseUp", 10, 10);
            var dialog = P.Ui(() => (GettingStartedDialog)Field(panel, "_gettingStartedDialog"));
            Assert.NotNull(dialog);
            // The dialog opens in place of the panel, not alongside it.
            Assert.False(P.Ui(() => panel.IsActive));
            P.Ui(() =>
            {
                // Ticks the dialog's only checkbox, then raises its Close button's click.
                dialog.Children.OfType<CheckBox>().Single().Checked = true;
                HeadlessPlatform.RaiseEvent(dialog.Children.OfType<Button>().Single(b => b.Text == "Close"), "OnClick", EventArgs.Empty);
            });
            PluginHost.WaitFor(() => P.Ui(() => panel.IsActive), "the command panel after the dialog");
            var preference = JObject.Parse(File.ReadAllText(preferenceFile));
            // The choice is written to the preference file as DoNotShowAgain.
            Assert.True((bool)preference["DoNotShowAgain"]);

            P.Ui(() => panel.HideChat());
            Mouse(widget, "OnMouseDown", 10, 10);
            Mouse(widget, "OnMouseUp", 10, 10);
            Assert.True(P.Ui(() => panel.IsActive));
            // The second click opens the panel directly and leaves the dialog field null.
            Assert.Null(P.Ui(() => Field(panel, "_gettingStartedDialog")));
            P.Ui(() => panel.HideChat());
        }

        // Error paths the tools handle: nothing selected for the organizer or the sampler.
        [Fact]
        public void RunTools_WithNothingSelected_SayWhatToSelect()
        {
            P.ClearDocument();
            InDevMode(() =>
            {
                // Each tool names itself in its hint. The document was just cleared, so nothing is
                // selected.
                Assert.Contains("Select at least one component on the canvas, then run /run organizer.", Send("/run organizer", "dev"));
                Assert.Contains("Select at least one component on the canvas, then run /run sample.", Send("/run sample", "dev"));
            });
        }

        // ---------------------------------------------------------------- helpers

        private static void Mouse(Drawable widget, string callback, float x, float y)
            => P.Ui(() => HeadlessPlatform.RaiseEvent(widget, callback, new MouseEventArgs(MouseButtons.Primary, Keys.None, new Eto.Drawing.PointF(x, y))));

        /// <summary>The chat page posts a bridge message, as its window.ant.post does.</summary>
        private static void PostFromPage(ChatWindowForm form, string type, JObject payload)
        {
            // Follows private fields from the form to its message panel to that panel's web view.
            var web = P.Ui(() => (WebView)Field(Field(form, "_messagePanel"), "_webView"));
            // The same envelope as the page's own posts: a type, kind "notify" and a payload.
            HeadlessPlatform.PostFromPage(web, new JObject { ["type"] = type, ["kind"] = "notify", ["payload"] = payload }.ToString());
        }

        private static IGH_DocumentObject Create(string name) => Instances.ComponentServer.FindObjectByName(name, false, false).CreateInstance();

        /// <summary>
        /// Runs an action signed in as the backend's admin with the dev setting on, the way a
        /// developer's dev-settings.json and an admin login open /run and the dev-only paths.
        /// </summary>
        private static void InDevMode(Action action)
        {
            P.SignIn("admin@example.com");
            // Blocks on .Result. The admin flag comes from the backend's profile, not from the
            // email.
            using (var client = new BackendApiClient())
                AuthenticationManager.SetAdminStatus(client.GetProfileStatusAsync().Result.IsAdmin);
            var settings = DevelopmentSettings.Instance;
            // The earlier flag is restored in finally, even if the action throws.
            bool wasDev = settings.IsDevelopmentLoggingEnabled;
            settings.IsDevelopmentLoggingEnabled = true;
            try { action(); }
            finally { settings.IsDevelopmentLoggingEnabled = wasDev; }
        }

        /// <summary>Puts an object on the host's canvas at a position (call on the UI thread).</summary>
        private static T Place<T>(T obj, float x, float y) where T : IGH_DocumentObject
        {
            // Attributes must exist before the pivot can be set. AddObject is given false.
            obj.CreateAttributes();
            obj.Attributes.Pivot = new PointF(x, y);
            P.Document.AddObject(obj, false);
            return obj;
        }

        private static object Field(object owner, string name)
            => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Opens the chat window as the chat component does and returns its form.</summary>
        private static ChatWindowForm OpenChat()
        {
            // ShowChat creates the form, which is then read from the manager's private field.
            P.Ui(() => InlineChatPlugin.ChatManager.ShowChat());
            return P.Ui(() => (ChatWindowForm)Field(InlineChatPlugin.ChatManager, "_chatForm"));
        }

        /// <summary>Submits a prompt from the chat page's composer and returns the assistant's replies once the run ends.</summary>
        private static string Send(string text, string mode)
        {
            var form = OpenChat();
            // The message count before posting; the user prompt becomes the first message after
            // it.
            int before = P.Ui(() => form.Session.Messages.Count);
            PostFromPage(form, "submitPrompt", new JObject { ["text"] = text, ["mode"] = mode });
            string reply = null;
            PluginHost.WaitFor(() => P.Ui(() =>
            {
                // Skips the new user message and gathers every assistant message after it, joined
                // by newlines.
                var answers = form.Session.Messages.Skip(before + 1).Where(m => m.Role == MessageRole.Assistant).ToList();
                reply = string.Join("\n", answers.Select(m => m.Content));
                // Done once there is at least one answer and the session has stopped processing,
                // since replies can come in several parts. The wait allows up to 90 seconds.
                return answers.Count > 0 && !form.Session.IsProcessing;
            }), "the reply to " + text, 90000);
            return reply;
        }
    }
}
