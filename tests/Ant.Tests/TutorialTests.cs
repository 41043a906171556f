/*
 * Places each tutorial component on the host's canvas and checks that it starts its tutorial with
 * an instruction panel. Each command typed into the inline chat panel must move TutorialManager to
 * a new step and reach the row's backend endpoint. The tutorial then ends at Complete with the
 * expected object on the canvas, and Escape resets it. Before the steps run, the quickstart row
 * checks that a command other than the one asked for is refused without a request. The other rows
 * check that a failed backend call leaves the step unchanged.
 */
using System.Reflection;
using EtoHeadless;
using GH_Plugin.InlineChat;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Tutorial;
using Grasshopper.Kernel.Special;
using Xunit;
using Keys = System.Windows.Forms.Keys;

namespace Ant.Tests
{
    /// <summary>
    /// A tutorial component starts its tutorial; Shift+/ and the commands typed into the
    /// inline panel take it through its steps, each command run against the backend stand-in.
    /// </summary>
    public class TutorialTests
    {
        private static readonly PluginHost P = PluginHost.Instance;

        /// <summary>
        /// Each row gives the component, a nickname or script text expected on the canvas at the
        /// end, the endpoint each command must reach, and the commands in step order.
        /// </summary>
        [Theory]
        [InlineData("Quickstart Tutorial", "Move", "/api/commands/build/planner", "/edit Create a hexagon", "/edit move this in z direction 10 units")]
        [InlineData("Ask Tutorial", "AI Response", "/api/commands/ask", "/ask how to fix this?")]
        [InlineData("Explain Tutorial", "AI Explanation", "/api/commands/explain", "/explain")]
        [InlineData("Script Tutorial", "Tower created successfully", "/api/commands/script/orchestrate", "/script create a tower with the given inputs")]
        public void Tutorial_RunsFromItsComponentThroughEveryStep(string component, string madeAtEnd, string backendPath, params string[] commands)
        {
            P.SignIn();
            P.ClearDocument();
            P.Ui(() => P.Host.PlaceComponent(component));
            // The tutorial is running once it waits for Shift+/ and its panel nicknamed "Ant
            // Tutorial" is on the canvas.
            PluginHost.WaitFor(() => P.Ui(() => TutorialManager.Instance.CurrentStep == TutorialStep.WaitingForShiftSlash && InstructionPanel() != null),
                component + " starting its tutorial");

            // The quickstart answers a command other than the one its step asks for on its panel.
            if (component == "Quickstart Tutorial")
            {
                int sent = P.Backend.Requests.Count(r => r.Path == backendPath);
                // /build instead of the /edit the step asks for: the step must not change, the
                // panel repeats what to type, and no planner request is sent.
                Submit("/build Create a hexagon");
                Assert.Equal(TutorialStep.WaitingForHexagonCommand, TutorialManager.Instance.CurrentStep);
                Assert.Contains("please type:\n\n/edit Create a hexagon", P.Ui(() => InstructionPanel().UserText));
                Assert.Equal(sent, P.Backend.Requests.Count(r => r.Path == backendPath));
            }
            else
            {
                // With the backend down the command fails: the tutorial stays on its step.
                var settings = GH_Plugin.InlineChat.Configuration.DevelopmentSettings.Instance;
                // Points the plug-in at a free port with nothing listening, so the first command's
                // backend call fails.
                settings.BackendUrlLocal = "http://127.0.0.1:" + Backend.BackendServer.FindFreePort();
                var step = Submit(commands[0]);
                SlashCommandTests.WaitForPanel("Backend service is not available");
                settings.BackendUrlLocal = P.Backend.BaseUrl;
                Assert.Equal(step, P.Ui(() => TutorialManager.Instance.CurrentStep));
            }

            foreach (var command in commands)
            {
                int sent = P.Backend.Requests.Count(r => r.Path == backendPath);
                var step = Submit(command);
                // Waits up to a minute for each command to move the tutorial off the step it was
                // typed at.
                PluginHost.WaitFor(() => P.Ui(() => TutorialManager.Instance.CurrentStep != step), command + " advancing the tutorial", 60000);
                // The request count for the endpoint must have grown, so the step moved because of
                // a backend call.
                Assert.True(P.Backend.Requests.Count(r => r.Path == backendPath) > sent, command + " reaching " + backendPath);
            }

            Assert.Equal(TutorialStep.Complete, TutorialManager.Instance.CurrentStep);
            Assert.Contains("Tutorial Complete!", P.Ui(() => InstructionPanel().UserText));
            // Matches either a nickname or the text inside a script component; for the script row
            // that is "Tower created successfully".
            Assert.True(P.Ui(() => P.Document.Objects.Any(o => o.NickName == madeAtEnd || ScriptMapper.ExtractScriptContent(o).Content.Contains(madeAtEnd))), madeAtEnd + " on the canvas");

            P.Ui(() => P.Host.PressKey(Keys.Escape));      // as its panel says
            // Escape removes the instruction panel and returns the tutorial to NotStarted.
            Assert.Null(P.Ui(() => InstructionPanel()));
            Assert.Equal(TutorialStep.NotStarted, TutorialManager.Instance.CurrentStep);
        }

        /// <summary>
        /// The instruction panel is found by its nickname; null when none is on the canvas.
        /// </summary>
        private static GH_Panel InstructionPanel() => P.Document.Objects.OfType<GH_Panel>().FirstOrDefault(p => p.NickName == "Ant Tutorial");

        /// <summary>
        /// Selects everything (the steps ask for their components selected), opens the inline panel
        /// with Shift+/, types the command and presses Enter; returns the step it was typed at.
        /// </summary>
        private static TutorialStep Submit(string command)
        {
            // The tutorial's own panel is left unselected.
            P.Ui(() => { foreach (var o in P.Document.Objects) o.Attributes.Selected = o.NickName != "Ant Tutorial"; });
            // OemQuestion combined with Shift is Shift+/, which opens the inline panel.
            P.Ui(() => P.Host.PressKey(Keys.OemQuestion | Keys.Shift));
            PluginHost.WaitFor(() => P.Ui(() => InlineChatPlugin.InlinePanel.IsActive), "Shift+/");
            // The inline panel's private input area, read by reflection.
            var input = (Eto.Forms.TextArea)typeof(EtoInlineChatManager).GetField("_inputArea", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(InlineChatPlugin.InlinePanel);
            return P.Ui(() =>
            {
                // The step is read in the same UI-thread call as the Enter key, so it is the step
                // the command was typed at.
                var step = TutorialManager.Instance.CurrentStep;
                input.Text = command;
                HeadlessPlatform.RaiseEvent(input, "OnKeyDown", new Eto.Forms.KeyEventArgs(Eto.Forms.Keys.Enter, Eto.Forms.KeyEventType.KeyDown));
                return step;
            });
        }
    }
}
