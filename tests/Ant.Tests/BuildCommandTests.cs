/*
 * Runs /build commands end to end and checks what they leave behind. OpenBuild signs in, opens the
 * chat window, and points the manager's private CommandExecutor at that window. Run then starts
 * ExecuteCommandAsync inside P.Ui against the host canvas. Each test first records how many page
 * scripts and backend requests already exist, because PluginHost.Instance is shared by every test
 * class. It then checks only what came after those marks: request paths, the objects left in the
 * document, the saved step snapshots, and the scripts that finish the build card.
 */
using System.Reflection;
using Eto.Forms;
using EtoHeadless;
using GH_Plugin.InlineChat;
using GH_Plugin.InlineChat.ChatWindow;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ant.Tests
{
    /// <summary>
    /// The Build job (/build): a build prompt sent through the program's CommandExecutor (the chat
    /// window manager's) runs BuildCommand against the backend stand-in, with the chat window as
    /// its output.
    /// </summary>
    public class BuildCommandTests
    {
        /// <summary>
        /// One host is shared by all test classes, so the document, sign-in and backend records
        /// carry over between tests. That is why each test clears the document and counts from
        /// marks.
        /// </summary>
        private static readonly PluginHost P = PluginHost.Instance;
        private const string User = "buildjob@example.com";

        /// <summary>
        /// Reads a private instance field by reflection. If the field is missing, GetField returns
        /// null and the GetValue call throws, so a renamed field fails the test at this point.
        /// </summary>
        private static T Field<T>(object owner, string name) => (T)owner.GetType()
            .GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Signs in, opens the chat window and points the manager's executor at it, as the chat does before each command.</summary>
        private static (CommandExecutor Executor, ChatWindowForm Form, WebView Page) OpenBuild()
        {
            P.SignIn(User);
            P.Ui(() => InlineChatPlugin.ChatManager.ShowChat());
            var form = P.Ui(() => Field<ChatWindowForm>(InlineChatPlugin.ChatManager, "_chatForm"));
            var page = P.Ui(() => form.Children.OfType<WebView>().Single());
            // The page counts as loaded once it has received at least one script; the executor is
            // only pointed at the form after that.
            PluginHost.WaitFor(() => HeadlessPlatform.ScriptsOf(page).Count > 0, "the chat page");
            var executor = P.Ui(() => Field<CommandExecutor>(InlineChatPlugin.ChatManager, "_commandExecutor"));
            // RunId is cleared before each command, so the RunId read after a run is that run's
            // own id, later used for the snapshot store and the cancel request.
            P.Ui(() => { executor.SetChatOutput(form); executor.RunId = null; });
            return (executor, form, page);
        }

        /// <summary>
        /// The command is started inside P.Ui and the returned Task is waited on from the test
        /// thread. Wait(timeout) returns false on timeout rather than throwing, hence the
        /// Assert.True around it.
        /// </summary>
        private static Task Run(CommandExecutor executor, string command)
            => P.Ui(() => executor.ExecuteCommandAsync(command, P.Host.Canvas));

        /// <summary>
        /// Only the scripts pushed after the from mark, so cards from earlier tests cannot satisfy
        /// a wait.
        /// </summary>
        private static List<string> ScriptsFrom(WebView page, int from) => HeadlessPlatform.ScriptsOf(page).Skip(from).ToList();

        [Fact]
        public void Build_AppliesTheReturnedOperations_AndFinishesTheCard()
        {
            P.ClearDocument();
            var (executor, form, page) = OpenBuild();
            // Both marks are taken after OpenBuild, so the scripts and requests from opening the
            // chat are excluded as well.
            int scripts = HeadlessPlatform.ScriptsOf(page).Count, requests = P.Backend.Requests.Count;

            var run = Run(executor, "/build Add a Number Slider from 1 to 5 and a Circle, then a C# script that adds x and y");
            Assert.True(run.Wait(60000), "the build run finishing");

            var paths = P.Backend.Requests.Skip(requests).Select(r => r.Path).ToList();
            Assert.Contains("/api/commands/build/planner", paths);
            Assert.Contains("/api/commands/build/edit", paths);
            // The Circle's unwired Plane warns after the edit; the fix pass sends it and applies the answer.
            Assert.Contains("Input parameter P failed to collect data", P.Backend.Requests.Skip(requests).Single(r => r.Path == "/api/commands/build/iterate-edit").Body);
            Assert.Contains("/api/commands/build/csharp", paths);
            // Exactly two resume calls are expected for this run, matching the two steps named in
            // the final summary checked below.
            Assert.Equal(2, paths.Count(p => p == "/api/commands/build/resume"));

            P.Ui(() =>
            {
                var objects = P.Document.Objects.ToList();
                var slider = Assert.Single(objects.OfType<GH_NumberSlider>());
                var circle = Assert.Single(objects.OfType<IGH_Component>(), o => o.Name == "Circle");
                var script = Assert.Single(objects.OfType<GH_CSharpScriptComponent>());
                Assert.Equal(1.0, (double)slider.Slider.Minimum);
                Assert.Equal(5.0, (double)slider.Slider.Maximum);
                Assert.Contains(slider, circle.Params.Input.Single(p => p.Name == "Radius").Sources);
                var plane = Assert.Single(circle.Params.Input.Single(p => p.Name == "Plane").Sources);
                // The Plane input's source is a parameter. Its top-level document object is the
                // component that owns it, which must be a Construct Point added by the fix pass.
                Assert.Equal("Construct Point", plane.Attributes.GetTopLevel.DocObject.Name);
                Assert.True(script.TryGetSource(out var code));
                Assert.Contains("a = xv + yv;", code);
            });

            // The snapshot taken before step 2 (index 1) holds the first step's canvas, without the script.
            var runId = P.Ui(() => executor.RunId);
            // The snapshot is restored into a fresh GH_Document, so the live canvas is untouched.
            // Step indexes count from 0, so index 1 is the state saved just before step 2.
            var beforeStep2 = P.Ui(() =>
            {
                var restored = new GH_Document();
                Assert.True(DefinitionSnapshotStore.RestoreDocument(form.Session.SnapshotStore.LoadStepSnapshotBytes(runId, 1), restored));
                return restored.Objects.Select(o => o.Name).OrderBy(n => n).ToList();
            });
            Assert.Equal(new[] { "Circle", "Construct Point", "Number Slider" }, beforeStep2);

            // The card's payload is JSON quoted inside the script's string literal, so its quote
            // marks arrive escaped with a backslash; the check includes that backslash.
            PluginHost.WaitFor(() => ScriptsFrom(page, scripts).Any(s => s.Contains("finishBuildCard") && s.Contains("success\\\":true")), "the finished build card");
            PluginHost.WaitFor(() => ScriptsFrom(page, scripts).Any(s => s.Contains("addMessage(") && s.Contains("'assistant'") && s.Contains("in 2 step(s)")), "the build's final summary");

            // A next build with nothing selected sends the planner an empty schema, not the canvas.
            SlashCommandTests.Select(_ => false);
            requests = P.Backend.Requests.Count;
            Assert.True(Run(executor, "/build Add a Panel").Wait(60000), "the next build finishing");
            // SchemaInformation is itself a JSON string inside the request body, so it is parsed a
            // second time to reach its components array.
            var planner = JObject.Parse(P.Backend.Requests.Skip(requests).Single(r => r.Path == "/api/commands/build/planner").Body);
            Assert.Empty(JObject.Parse((string)planner["SchemaInformation"])["components"]);
            // Clears the canvas so the Panel and the first build's objects do not reach later
            // tests.
            P.ClearDocument();
        }

        [Fact]
        public void Cancel_StopsTheRunningBuild_ClosesTheCard_AndTellsTheBackend()
        {
            P.ClearDocument();
            var (executor, _, page) = OpenBuild();
            int scripts = HeadlessPlatform.ScriptsOf(page).Count, requests = P.Backend.Requests.Count;
            // Each Build answer takes a while, as a language model's does, so the run is still going when Stop comes.
            P.Backend.BuildLatency = TimeSpan.FromMilliseconds(1500);
            // BuildLatency is put back to zero in finally, even when an assertion fails, so later
            // builds from other tests are not slowed.
            try
            {
                var run = Run(executor, "/build Add a Number Slider then a Circle, then a Python script that multiplies x and y");
                // Stop is sent only once the edit request has arrived, so the cancel lands while
                // the first step is still waiting on its slow answer.
                PluginHost.WaitFor(() => P.Backend.Requests.Skip(requests).Any(r => r.Path == "/api/commands/build/edit"), "the first step running");
                P.Ui(() => executor.CancelCurrent());
                Assert.True(run.Wait(30000), "the build ending after the cancel");

                var runId = P.Ui(() => executor.RunId);
                var cancel = Assert.Single(P.Backend.Requests.Skip(requests), r => r.Path == "/api/commands/build/cancel");
                Assert.Contains(runId, cancel.Body);
                // No python request means the run stopped before its script step.
                Assert.DoesNotContain(P.Backend.Requests.Skip(requests), r => r.Path == "/api/commands/build/python");
                // The canvas is empty after the cancel, so none of the first step's components are
                // kept.
                Assert.Equal(0, P.Ui(() => P.Document.ObjectCount));
                PluginHost.WaitFor(() => ScriptsFrom(page, scripts).Any(s => s.Contains("finishBuildCard") && s.Contains("success\\\":false")), "the card closed as stopped");
                PluginHost.WaitFor(() => ScriptsFrom(page, scripts).Any(s => s.Contains("addMessage(") && s.Contains("cancelled")), "the cancelled answer");
            }
            finally { P.Backend.BuildLatency = TimeSpan.Zero; }
            P.ClearDocument();
        }
    }
}
