using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Eto.Forms;
using EtoHeadless;
using GH_IO.Serialization;
using GH_Plugin.InlineChat;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ant.Tests
{
    /// <summary>/unittest from the chat window's Dev mode runs the in-plug-in suites and reports each scenario.</summary>
    public class UnitTestCommandTests
    {
        private static readonly PluginHost P = PluginHost.Instance;

        /// <summary>
        /// Each flag's report lists every scenario (or test) as passed or failed by its own check;
        /// the shipped baselines match.
        /// </summary>
        [Theory]
        [InlineData("--def-editor", false, "Result: PASS")]
        [InlineData("--schemas", false, "Result: PASS")]
        [InlineData("--sample", false, "Result: PASS")]
        [InlineData("--db-info", false, "Run: 1   Pass: 1")]
        [InlineData("--sdk", true, "[PASS] ComponentMapper.TestGetName")]
        [InlineData("--graph graph_network", true, "[PASS] GraphNetwork.TestGraphNetworkStructure")]
        [InlineData("--payload", true, "Passed:  3 (100")]
        [InlineData("--sdk --generate", true, "Generated expected values for all mappers")]
        [InlineData("--coalesce", false, "all 7 cases passed")]
        [InlineData("--demo", false, "Demo Complete!")]
        [InlineData("--demo-script", true, "Access: 2/2")]
        [InlineData("--demo-organize", false, "Demo complete.")]
        public void UnitTest_FromDevMode_ReportsEachScenario(string flags, bool openDefinitions, string expected)
        {
            // The scenario runners load their own fixtures onto the canvas; the other modes work on
            // what the user has open and selected.
            P.ClearDocument();
            if (openDefinitions)
                OpenAndSelectAll("DefinitionEditor/Fixtures/BasicCircuit.gh", "DefinitionEditor/Fixtures/ScriptComponents.gh");
            var report = RunInDevMode("/unittest " + flags);

            Assert.True(report.Contains(expected), report);
            // Scenario runners: one ✓/✗ line per scenario run, none skipped.
            var run = Regex.Match(report, @"Run: (\d+) +Pass: \d+ +Fail: \d+ +Skip: (\d+)");
            if (run.Success)
            {
                Assert.Equal("0", run.Groups[2].Value);
                Assert.Equal(int.Parse(run.Groups[1].Value), Regex.Matches(report, @"^  [✓✗] ", RegexOptions.Multiline).Count);
            }
            // Test runners: one [PASS]/[FAIL]/... row per test in the summary's total.
            var total = Regex.Match(report, @"Total: +(\d+)");
            if (total.Success)
                Assert.Equal(int.Parse(total.Groups[1].Value), Regex.Matches(report, @"^    \[(PASS|FAIL|ERROR|SKIP)\] ", RegexOptions.Multiline).Count);
        }

        /// <summary>Without the dev setting the command answers as an unknown one; --sdk with nothing selected asks for a selection.</summary>
        [Fact]
        public void UnitTest_RefusedWithoutTheDevSetting_AndSdkAsksForASelection()
        {
            P.ClearDocument();
            var refused = RunInDevMode("/unittest --coalesce", devSetting: false);
            Assert.DoesNotContain("Coalesce", refused);
            Assert.Contains("unittest", refused);
            Assert.Contains("No components selected", RunInDevMode("/unittest --sdk"));
        }

        /// <summary>The checkout's src/ folder, found from this file's own path.</summary>
        private static string SourceFolder([CallerFilePath] string thisFile = null)
            => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile), "..", "..", "src"));

        /// <summary>Opens shipped definitions on the canvas (as the host reads a .gh file) and selects everything.</summary>
        private static void OpenAndSelectAll(params string[] files)
        {
            P.Ui(() =>
            {
                foreach (var file in files)
                {
                    var archive = new GH_Archive();
                    Assert.True(archive.ReadFromFile(Path.Combine(SourceFolder(), "Tests", file)));
                    Assert.True(archive.ExtractObject(P.Document, "Definition"));
                }
                foreach (var obj in P.Document.Objects) obj.Attributes.Selected = true;
            });
        }

        private static object Field(object o, string name)
            => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Signs in as the backend's admin with the dev setting on, sends the prompt from the chat
        /// window in Dev mode and returns the report pushed to the page.
        /// </summary>
        private static string RunInDevMode(string prompt, bool devSetting = true)
        {
            P.SignIn("admin@example.com");
            var settings = DevelopmentSettings.Instance;
            string cwd = Directory.GetCurrentDirectory();
            // The dev-settings.json key IsDevelopmentLoggingEnabled, on the settings already loaded.
            settings.IsDevelopmentLoggingEnabled = devSetting;
            // The runners find fixtures and baselines under the project root, the folder holding
            // Ant.csproj, which they look for from the working directory up: run from src/.
            Directory.SetCurrentDirectory(SourceFolder());
            try
            {
                P.Ui(() => InlineChatPlugin.ChatManager.ShowChat());
                var form = (ChatWindowForm)Field(InlineChatPlugin.ChatManager, "_chatForm");
                // The window asks the backend for the admin flag when it is built signed in; it was
                // built earlier, so the same request is made here.
                if (!AuthenticationManager.CurrentUserIsAdmin)
                    P.Ui(() => form.GetType().GetMethod("RefreshAdminStatusAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null));
                PluginHost.WaitFor(() => AuthenticationManager.CurrentUserIsAdmin, "the admin flag");

                var webView = (WebView)Field(Field(form, "_messagePanel"), "_webView");
                int before = P.Ui(() => HeadlessPlatform.ScriptsOf(webView).Count);
                var envelope = new JObject { ["type"] = "submitPrompt", ["kind"] = "notify", ["payload"] = new JObject { ["text"] = prompt, ["mode"] = "dev" } };
                P.Ui(() => HeadlessPlatform.PostFromPage(webView, envelope.ToString()));

                // The chat refreshes the usage card once the command has finished; the report is the
                // last assistant message pushed before that.
                List<string> run = null;
                bool Finished(List<string> r)
                {
                    int answer = r.FindLastIndex(s => s.Contains("', 'assistant', '"));
                    return answer >= 0 && r.Skip(answer).Any(s => s.Contains("\"usageUpdated\""));
                }
                PluginHost.WaitFor(() => Finished(run = P.Ui(() => HeadlessPlatform.ScriptsOf(webView).Skip(before)
                    .SkipWhile(s => !s.Contains("', 'user', '" + prompt + "'")).ToList())),
                    prompt + " to finish", 120000);
                var report = run.Take(run.FindLastIndex(s => s.Contains("\"usageUpdated\""))).Last(s => s.Contains("', 'assistant', '"));
                return Regex.Unescape(Regex.Match(report, @"addMessage\('[^']*', 'assistant', '((?:[^'\\]|\\.)*)'").Groups[1].Value);
            }
            finally
            {
                settings.IsDevelopmentLoggingEnabled = false;
                Directory.SetCurrentDirectory(cwd);
                P.SignOut();
                P.ClearDocument();
            }
        }
    }
}
