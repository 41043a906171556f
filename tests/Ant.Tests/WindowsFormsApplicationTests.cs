using System.IO;
using System.Reflection;
using System.Windows.Forms;
using WindowsFormsApplication1;
using Xunit;

namespace Ant.Tests
{
    public class WindowsFormsApplicationTests
    {
        private static void Handler(fmNastaveni dlg, string name, EventArgs e) =>
            typeof(fmNastaveni).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dlg, new object[] { dlg, e });

        // Mono's WinForms keeps one caret for the whole process and a modal loop disables every open
        // form, so the dialog runs on the process's one UI thread, the host's, not beside it.
        [Fact]
        public void Next_OpensResultsForAppendAndStartList_EmptyPathSwitchesOptionOff() => PluginHost.Instance.Ui(Next);

        private static void Next()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wf_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string results = Path.Combine(dir, "Results1.txt"), start = Path.Combine(dir, "Startlist.txt");
            File.WriteAllText(results, "earlier line" + Environment.NewLine);
            File.WriteAllText(start, "1;Novak" + Environment.NewLine);

            using (var dlg = new fmNastaveni())
            {
                dlg.JsouVysledky = true; dlg.Vysledky = results;
                dlg.JeStartovka = true; dlg.Startovka = start;
                dlg.Shown += (s, e) => ((Button)dlg.AcceptButton).PerformClick();
                Assert.Equal(DialogResult.OK, dlg.ShowDialog());
                Assert.Equal("1;Novak", dlg.FStart.ReadLine());
                dlg.FVystup.WriteLine("new line");
                dlg.FVystup.Dispose(); dlg.FVystup = null;
                Assert.Equal(new[] { "earlier line", "new line" }, File.ReadAllLines(results));

                // Browse with an empty path: the file dialog is cancelled as soon as it runs, so the
                // handler sees the empty text box.
                dlg.Vysledky = "";
                var cancel = new System.Windows.Forms.Timer { Interval = 200 };
                cancel.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != dlg).ToList()) f.DialogResult = DialogResult.Cancel; };
                cancel.Start();
                Handler(dlg, "cbVysledky_Click", EventArgs.Empty);
                cancel.Dispose();
                Assert.False(dlg.JsouVysledky);
            }
            Directory.Delete(dir, true);
        }
    }
}
