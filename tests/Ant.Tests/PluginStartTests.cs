/*
 * Checks, through the single shared PluginHost, that loading the plug-in lists its toolbar entries
 * with distinct GUIDs, that placing either chat component opens its screen and then removes the
 * component from the document, and that the double-Shift and Shift+/ key presses open the chat
 * window and the inline panel. Screen and key actions go onto the host UI thread through P.Ui.
 * WaitFor polls from the test thread, because screens open and components disappear after the call
 * has returned.
 */
using System.Windows.Forms;
using GH_Plugin.InlineChat;
using Xunit;

namespace Ant.Tests
{
    /// <summary>The host program loads Ant.dll; its toolbar components and canvas shortcuts open the plug-in's screens.</summary>
    public class PluginStartTests
    {
        /// <summary>
        /// The first use in a run starts the host UI thread and loads the plug-in; every test class
        /// shares this instance.
        /// </summary>
        private static readonly PluginHost P = PluginHost.Instance;

        [Fact]
        public void Load_ListsComponentsWithDistinctGuids()
        {
            var names = P.Host.Toolbar.Select(t => t.Desc.Name).ToList();
            Assert.Contains("Ant Chat (Double Shift)", names);
            Assert.Contains("InLineCommand (Shift+/)", names);
            Assert.Contains("Login / Signup", names);
            // A shared GUID makes the distinct count smaller, e.g. 3 entries with only 2 distinct
            // GUIDs fails.
            Assert.Equal(P.Host.Toolbar.Count, P.Host.Toolbar.Select(t => t.Guid).Distinct().Count());
        }

        [Fact]
        public void ChatComponents_OpenTheChatWindowOrInlinePanel_AndRemoveThemselves()
        {
            foreach (var name in new[] { "Ant Chat (Double Shift)", "InLineCommand (Shift+/)" })
            {
                // Clearing the document and hiding the chat first means ObjectCount reaching 0 and
                // IsActive turning true can only come from this placement.
                P.ClearDocument();
                P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
                P.Ui(() => P.Host.PlaceComponent(name));
                // Names starting with "In" are checked against the inline panel, the other name
                // against the chat window.
                PluginHost.WaitFor(() => P.Ui(() => name.StartsWith("In") ? InlineChatPlugin.InlinePanel.IsActive : InlineChatPlugin.ChatManager.IsActive), name + " opening its screen");
                PluginHost.WaitFor(() => P.Ui(() => P.Document.ObjectCount == 0), name + " removing itself");
            }
            P.Ui(() => InlineChatPlugin.InlinePanel.HideChat());
        }

        [Fact]
        public void Shortcuts_DoubleShiftOpensChat_ShiftSlashOpensInlinePanel()
        {
            P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
            // The key code plus the Shift modifier stands for one Shift press.
            P.Ui(() => P.Host.PressKey(Keys.ShiftKey | Keys.Shift));
            // One Shift press alone must not open the chat.
            Assert.False(P.Ui(() => InlineChatPlugin.ChatManager.IsActive));
            // Only the second press completes the double-Shift gesture.
            P.Ui(() => P.Host.PressKey(Keys.ShiftKey | Keys.Shift));
            PluginHost.WaitFor(() => P.Ui(() => InlineChatPlugin.ChatManager.IsActive), "double Shift");
            P.Ui(() => InlineChatPlugin.ChatManager.HideChat());

            P.Ui(() => P.Host.PressKey(Keys.OemQuestion | Keys.Shift));
            PluginHost.WaitFor(() => P.Ui(() => InlineChatPlugin.InlinePanel.IsActive), "Shift+/");

            // Once the last document has closed, the panel's close box still only hides it.
            var server = Grasshopper.Instances.DocumentServer;
            // Removing and re-adding the document takes the server through having no document
            // before the panel is shown again.
            P.Ui(() => { server.RemoveDocument(P.Document); server.AddDocument(P.Document); InlineChatPlugin.InlinePanel.ShowChat(); });
            // The panel is looked up among the live Eto windows by its title, so its own Close can
            // be called as the close box would.
            var panel = P.Ui(() => Eto.Forms.Application.Instance.Windows.OfType<Eto.Forms.Form>().Single(f => !f.IsDisposed && f.Title == "Inline Chat"));
            P.Ui(() => panel.Close());
            P.Ui(() => P.Host.PressKey(Keys.OemQuestion | Keys.Shift));
            // The same form instance becoming visible again shows that Close only hid it and did
            // not dispose it.
            PluginHost.WaitFor(() => P.Ui(() => panel.Visible), "Shift+/ after the last document closed");
            P.Ui(() => InlineChatPlugin.InlinePanel.HideChat());
        }
    }
}
