using System.Reflection;
using System.Text.RegularExpressions;
using Eto.Forms;
using EtoHeadless;
using GH_Plugin.InlineChat;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ant.Tests
{
    /// <summary>Login, sign-up and the account: the toolbar's login dialog and the chat window's account view against the sign-in stand-in.</summary>
    public class LoginTests
    {
        private static readonly PluginHost P = PluginHost.Instance;

        [Fact]
        public void ToolbarDialog_SignsUp_AndTheNextAskSendsTheKey()
        {
            const string email = "new-in-dialog@example.com";
            // Removes any key another test stored, so HasStoredApiKey later reflects only this
            // test's sign-up.
            P.SignOut();

            var dialog = OpenDialog();
            // The second pass goes back to the e-mail step and submits the same address again; it
            // must reach the profile step again.
            for (int i = 0; i < 2; i++)   // the second time after "Change email"
            {
                // OnBackToEmailClick is private; Handler invokes it with a null sender.
                if (i == 1) Handler(dialog, "OnBackToEmailClick");
                Set(dialog, "_emailTextBox", email);
                Click(dialog, "_primaryButton");
                PluginHost.WaitFor(() => State(dialog) == LoginDialogState.ProfileCompletion, "the new account's profile step");
            }
            // The dialog still treats the address as a new account after going back and
            // re-entering it.
            Assert.True(P.Ui(() => Field<bool>(dialog, "_isNewUser")));
            Set(dialog, "_firstNameTextBox", "Ada");
            Set(dialog, "_lastNameTextBox", "Lovelace");
            Set(dialog, "_vatIdTextBox", "CZ12345678");
            // The drop-downs and the check box are set in one UI-thread call; SelectedKey picks
            // the entries keyed "CZ" and "business".
            P.Ui(() =>
            {
                Field<DropDown>(dialog, "_countryDropDown").SelectedKey = "CZ";
                Field<DropDown>(dialog, "_accountTypeDropDown").SelectedKey = "business";
                Field<CheckBox>(dialog, "_acceptTermsCheckBox").Checked = true;
            });
            Click(dialog, "_primaryButton");
            PluginHost.WaitFor(() => State(dialog) == LoginDialogState.Otp, "the code step");
            // The countdown starts from the code's lifetime and counts down.
            PluginHost.WaitFor(() => P.Ui(() => Field<Label>(dialog, "_countdownLabel").Text) == "Code expires in 9:59", "the countdown");

            Click(dialog, "_secondaryButton");   // Resend: only the new code counts
            // Counts only request-otp calls whose body names this address, so requests from other
            // tests don't count; the wait ends at two.
            PluginHost.WaitFor(() => P.Backend.Requests.Count(r => r.Path == "/api/auth/request-otp" && r.Body.Contains(email)) == 2, "the resent code");
            // Waits for the primary button to be enabled again before the code is typed and
            // submitted.
            PluginHost.WaitFor(() => State(dialog) == LoginDialogState.Otp && P.Ui(() => Field<Button>(dialog, "_primaryButton").Enabled), "the code step again");
            Set(dialog, "_otpTextBox", P.Backend.OtpFor(email));
            Click(dialog, "_primaryButton");
            PluginHost.WaitFor(() => State(dialog) == LoginDialogState.Success, "the success step");
            // The key is already stored on the success step, before Done is clicked.
            Assert.True(ApiKeyManager.HasStoredApiKey());
            Click(dialog, "_primaryButton");   // Done
            // Done ends the login flow; OpenChat below expects no dialog holding it.
            PluginHost.WaitFor(() => !AuthenticationManager.Instance.IsLoginFlowActive, "the dialog closing");

            // The ask from the chat window must carry the key this sign-up stored.
            AssertNextAskSendsStoredKey(OpenChat());
            P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
            P.SignOut();
        }

        [Fact]
        public void AccountView_SignsUp_Asks_EditsAccount_AndSignsOut()
        {
            const string email = "page@example.com";
            P.SignOut();
            var wv = OpenChat();
            // Messages already pushed to this window are skipped by the waits below, so states
            // from earlier tests in the same window can't satisfy them.
            int n = Dispatched(wv).Count;
            Post(wv, "openUser");
            // With no key stored, the account view opens on the e-mail step.
            WaitDispatch(wv, n, "setAuthState", s => (string)s["state"] == "Email", "the e-mail step");

            Post(wv, "authSubmitEmail", new { email });
            var profile = WaitDispatch(wv, n, "setAuthState", s => (string)s["state"] == "ProfileCompletion", "the new account's profile step");
            Assert.True((bool)profile["isNewUser"] && (bool)profile["requiresFullProfile"]);
            // Checks that chat.js reads each of these fields, so the names pushed here are the
            // ones the page uses.
            AssertPageReads(wv, "state", "requiresFullProfile", "countries", "otpExpiresInSeconds");
            Post(wv, "authCompleteProfile", new { firstName = "Ada", lastName = "Lovelace", country = "CZ", accountType = "personal", vatId = "", acceptTerms = true });
            var otp = WaitDispatch(wv, n, "setAuthState", s => (string)s["state"] == "Otp", "the code step");
            // The code step reports a 600-second lifetime and 5 attempts.
            Assert.Equal(600, (int)otp["otpExpiresInSeconds"]);
            Assert.Equal(5, (int)otp["remainingAttempts"]);

            // A new mark, so the Otp state pushed before the resend can't satisfy the next wait.
            n = Dispatched(wv).Count;
            Post(wv, "authResendOtp");
            WaitDispatch(wv, n, "setAuthState", s => (string)s["state"] == "Otp", "the resent code");
            Post(wv, "authSubmitOtp", new { otp = P.Backend.OtpFor(email) });
            WaitDispatch(wv, n, "setAuthState", s => (string)s["state"] == "Success", "the success step");
            Assert.True(ApiKeyManager.HasStoredApiKey());

            // Leaves the success view for the chat, where the ask is sent.
            Post(wv, "authBack");
            AssertNextAskSendsStoredKey(wv);

            // The account view: the usage card shows the plan the backend answers.
            n = Dispatched(wv).Count;
            Post(wv, "openUser");
            // With a key stored, openUser now shows the account view instead of the e-mail step.
            WaitDispatch(wv, n, "setAuthState", s => (string)s["state"] == "AlreadyConfigured", "the account view");
            // The condition accepts any usageUpdated message; LastOrDefault returns the latest one
            // after the mark.
            var usage = WaitDispatch(wv, n, "usageUpdated", s => true, "the usage card");
            Assert.Equal("Free", (string)usage["planName"]);
            Assert.Equal(email, (string)usage["email"]);

            // Custom instructions: read (empty, so the editor opens), saved, echoed back.
            Post(wv, "authCustomInstructions");
            // ciEditing true means the editor opened because no instructions were stored yet.
            WaitDispatch(wv, n, "setAuthState", s => (string)s["state"] == "CustomInstructions" && (bool)s["ciEditing"], "the custom instructions editor");
            Post(wv, "authSaveCustomInstructions", new { instructions = "  Answer in millimetres.  " });
            // The padded text is echoed back trimmed, and the editor has closed.
            WaitDispatch(wv, n, "setAuthState", s => (string)s["customInstructions"] == "Answer in millimetres." && !(bool)s["ciEditing"], "the saved instructions");

            // Edit profile: loaded from the backend, saved, and the account card follows.
            Post(wv, "authEditProfile");
            var edit = WaitDispatch(wv, n, "setAuthState", s => (string)s["state"] == "EditProfile", "the profile editor");
            // The profile loaded from the backend has the country chosen at sign-up.
            Assert.Equal("CZ", (string)edit["country"]);
            // The AlreadyConfigured state from the first openUser is before this mark, so only the
            // state after the save can match.
            int m = Dispatched(wv).Count;
            Post(wv, "authSaveProfile", new { firstName = "Ada", lastName = "King", country = "GB", accountType = "personal", vatId = "" });
            WaitDispatch(wv, m, "setAuthState", s => (string)s["state"] == "AlreadyConfigured", "the saved profile");
            // The account card is pushed again with the new last name.
            WaitDispatch(wv, m, "usageUpdated", s => (string)s["lastName"] == "King", "the account card after the edit");

            Post(wv, "authSignOut");
            WaitDispatch(wv, m, "setAuthState", s => (string)s["state"] == "Email", "the signed-out view");
            // Signing out removes the stored key and returns the view to the e-mail step.
            Assert.False(ApiKeyManager.HasStoredApiKey());
            BackToChat(wv);
        }

        [Fact]
        public void ProfileIncompleteAnswer_OpensProfileCompletion()
        {
            P.SignIn("terms@example.com");
            var wv = OpenChat();
            try
            {
                P.Backend.CurrentTermsVersion = "2";   // the accepted terms are now out of date
                int n = Dispatched(wv).Count;
                // The ask is answered with the profile-incomplete case because the terms version
                // moved on.
                Post(wv, "submitPrompt", new { text = "/ask what is on the canvas?", mode = "ask" });
                var form = WaitDispatch(wv, n, "setAuthState", s => (string)s["state"] == "ProfileCompletion", "the profile completion view");
                // The form is pre-filled from the account, whose country SignIn set to CZ.
                Assert.Equal("CZ", (string)form["country"]);
                // accountMode and the named countries show the full account form opened rather
                // than a bare prompt.
                Assert.True((bool)form["requiresFullProfile"] && (bool)form["accountMode"] && form["countries"][0]["name"] != null);

                Post(wv, "authCompleteProfile", new { firstName = "Test", lastName = "User", country = "CZ", accountType = "personal", vatId = "", acceptTerms = true });
                PluginHost.WaitFor(() => P.Ui(() => HeadlessPlatform.ScriptsOf(wv).Any(x => x.Contains("your profile is complete"))), "the profile completed message");
                // The profile request carries the acceptance in PascalCase JSON.
                Assert.Contains(P.Backend.Requests, r => r.Path == "/api/commands/profile" && r.Body.Contains("\"AcceptTerms\":true"));
            }
            finally
            {
                // Restored in finally so later tests' accounts are not asked to accept new terms,
                // even if an assert above fails.
                P.Backend.CurrentTermsVersion = "1";
                P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
                P.SignOut();
            }
        }

        [Fact]
        public void EmptyEmailAndWrongCode_AnswerAsTheCodeSays()
        {
            const string email = "wrong@example.com";
            P.SignIn(email);
            P.SignOut();

            // The toolbar dialog.
            var dialog = OpenDialog();
            // Clicked with the e-mail box still empty.
            Click(dialog, "_primaryButton");
            Assert.Equal("Please enter your email address.", P.Ui(() => Field<Label>(dialog, "_errorLabel").Text));
            Set(dialog, "_emailTextBox", email);
            Click(dialog, "_primaryButton");
            PluginHost.WaitFor(() => State(dialog) == LoginDialogState.Otp, "the code step");
            Set(dialog, "_otpTextBox", WrongCode(email));
            Click(dialog, "_primaryButton");
            // One wrong code out of five attempts leaves four.
            PluginHost.WaitFor(() => P.Ui(() => Field<Label>(dialog, "_errorLabel").Text) == "That code is not correct. (4 attempts remaining)", "the wrong-code answer");
            // Closing the dialog ends its login flow without storing a key.
            P.Ui(() => dialog.Close());
            PluginHost.WaitFor(() => !AuthenticationManager.Instance.IsLoginFlowActive, "the dialog closing");
            Assert.False(ApiKeyManager.HasStoredApiKey());

            // The chat window's login panel.
            var panel = P.Ui(() => new ChatLoginPanel());
            try
            {
                // The panel is a standalone ChatLoginPanel made on the UI thread; Click takes a
                // LoginDialog, so its private handlers are called through Handler.
                Set(panel, "_emailTextBox", email);
                Handler(panel, "OnSendOtpClick");
                // State reads _currentState by reflection, so it works on the panel too; the panel
                // uses the same LoginDialogState values.
                PluginHost.WaitFor(() => State(panel) == LoginDialogState.Otp, "the panel's code step");
                Set(panel, "_otpTextBox", WrongCode(email));
                Handler(panel, "OnVerifyOtpClick");
                PluginHost.WaitFor(() => P.Ui(() => Field<Label>(panel, "_errorLabel").Text) == "That code is not correct. (4 attempts remaining)", "the panel's wrong-code answer");
            }
            finally { P.Ui(() => panel.DisposeResources()); }

            // The chat window's account view.
            var wv = OpenChat();
            int n = Dispatched(wv).Count;
            Post(wv, "openUser");
            // A whitespace-only address is answered like an empty one, through setAuthStatus
            // rather than setAuthState.
            Post(wv, "authSubmitEmail", new { email = "  " });
            WaitDispatch(wv, n, "setAuthStatus", s => (string)s["error"] == "Please enter your email address.", "the empty e-mail answer");
            Post(wv, "authSubmitEmail", new { email });
            WaitDispatch(wv, n, "setAuthState", s => (string)s["state"] == "Otp", "the code step");
            Post(wv, "authSubmitOtp", new { otp = WrongCode(email) });
            // n is still the mark from before openUser; requiring attemptsText and taking the
            // latest match picks the wrong-code answer.
            var status = WaitDispatch(wv, n, "setAuthStatus", s => (string)s["attemptsText"] != null, "the wrong-code answer");
            Assert.Equal("That code is not correct. (4 attempts remaining)", (string)status["error"]);
            // clearOtp asks the page to empty its code box after the wrong code.
            Assert.True((bool)status["clearOtp"]);
            Assert.False(ApiKeyManager.HasStoredApiKey());
            BackToChat(wv);
        }

        // ---------------------------------------------------------------- helpers

        private static LoginDialog CurrentDialog()
            => P.Ui(() => (LoginDialog)typeof(AuthenticationManager).GetField("_loginDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AuthenticationManager.Instance));

        /// <summary>Closes a login dialog another test left open (it would hold the login flow).</summary>
        private static void CloseLeftoverDialog()
        {
            // Reads AuthenticationManager's private _loginDialog on the UI thread; null means no
            // dialog is open.
            var left = CurrentDialog();
            if (left == null) return;
            P.Ui(() => left.Close());
            // Waits until the manager has cleared its reference, which is what OpenDialog's own
            // wait checks.
            PluginHost.WaitFor(() => CurrentDialog() == null, "the leftover login dialog closing");
        }

        /// <summary>
        /// Places the Login / Signup component on an emptied canvas and returns the dialog the
        /// manager then holds.
        /// </summary>
        private static LoginDialog OpenDialog()
        {
            CloseLeftoverDialog();
            P.ClearDocument();
            P.Ui(() => P.Host.PlaceComponent("Login / Signup"));
            PluginHost.WaitFor(() => CurrentDialog() != null, "the login dialog");
            return CurrentDialog();
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// call throw, and a wrong T fails the cast.
        /// </summary>
        private static T Field<T>(object d, string name)
            => (T)d.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d);

        /// <summary>
        /// Reads the step on the UI thread; works for any object with a _currentState field.
        /// </summary>
        private static LoginDialogState State(object d) => P.Ui(() => Field<LoginDialogState>(d, "_currentState"));

        private static void Set(object d, string box, string text) => P.Ui(() => Field<TextBox>(d, box).Text = text);

        /// <summary>
        /// Raises the button's OnClick through the headless platform, which runs the dialog's click
        /// handler.
        /// </summary>
        private static void Click(LoginDialog d, string button)
            => P.Ui(() => HeadlessPlatform.RaiseEvent(Field<Button>(d, button), "OnClick", EventArgs.Empty));

        /// <summary>
        /// For private handlers taking (object, EventArgs); the sender is passed as null.
        /// </summary>
        private static void Handler(object d, string name)
            => P.Ui(() => d.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, new object[] { null, EventArgs.Empty }));

        /// <summary>
        /// Adds one to the real code and wraps at a million, keeping six digits: "999999" gives
        /// "000000", and "012345" gives "012346". The result always differs from the real code;
        /// int.Parse throws if the code is not numeric.
        /// </summary>
        private static string WrongCode(string email)
            => ((int.Parse(P.Backend.OtpFor(email)) + 1) % 1000000).ToString("D6");

        /// <summary>Back from the account view to the chat (ends the view's login flow), then closes the window.</summary>
        private static void BackToChat(WebView wv)
        {
            // Ends the account view's login flow, then waits for the manager to report it inactive
            // before hiding the window.
            Post(wv, "authBack");
            PluginHost.WaitFor(() => !AuthenticationManager.Instance.IsLoginFlowActive, "the chat view");
            P.Ui(() => InlineChatPlugin.ChatManager.HideChat());
        }

        /// <summary>The page's own script (chat.js, next to the page) reads each name off the pushed state.</summary>
        private static void AssertPageReads(WebView wv, params string[] names)
        {
            // chat.js is read from the folder of the page's local file URL.
            var js = File.ReadAllText(Path.Combine(Path.GetDirectoryName(P.Ui(() => wv.Url.LocalPath)), "chat.js"));
            // Each name must appear as the literal guard "(p && p.name)", for example "(p &&
            // p.countries)".
            Assert.All(names, name => Assert.Contains("(p && p." + name + ")", js));
        }

        private static WebView OpenChat()
        {
            // An open login dialog would hold the login flow, so it is closed first.
            CloseLeftoverDialog();
            P.Ui(() => InlineChatPlugin.ChatManager.ShowChat());
            PluginHost.WaitFor(() => P.Ui(() => InlineChatPlugin.ChatManager.IsActive), "the chat window");
            // The chat form is ChatWindowManager's private _chatForm; Single throws unless it
            // holds exactly one WebView.
            var form = P.Ui(() => (ChatWindowForm)typeof(ChatWindowManager).GetField("_chatForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(InlineChatPlugin.ChatManager));
            var wv = P.Ui(() => form.Children.OfType<WebView>().Single());
            HeadlessPlatform.Navigate(wv, "antbridge://ready/");
            return wv;
        }

        /// <summary>
        /// Wraps the message as the page's JSON envelope, {type, id: null, payload}; payload is
        /// null when omitted.
        /// </summary>
        private static void Post(WebView wv, string type, object payload = null)
            => HeadlessPlatform.PostFromPage(wv, JsonConvert.SerializeObject(new { type, id = (string)null, payload }));

        /// <summary>
        /// Matches scripts of the form
        /// window.ant&amp;&amp;window.ant.dispatch("setAuthState","{\"state\":\"Otp\"}"); where
        /// each argument is a JSON string literal that may contain escapes. Dispatched decodes the
        /// two groups into the type and the payload's JSON text.
        /// </summary>
        private static readonly Regex DispatchRx = new Regex(@"window\.ant&&window\.ant\.dispatch\((""(?:[^""\\]|\\.)*""),(""(?:[^""\\]|\\.)*"")\);");

        /// <summary>The (type, payload) messages pushed to the page so far.</summary>
        private static List<(string Type, string Payload)> Dispatched(WebView wv)
            => P.Ui(() => HeadlessPlatform.ScriptsOf(wv).ToList())
                .SelectMany(s => DispatchRx.Matches(s).Cast<Match>())
                .Select(m => (JsonConvert.DeserializeObject<string>(m.Groups[1].Value), JsonConvert.DeserializeObject<string>(m.Groups[2].Value)))
                .ToList();

        /// <summary>Waits for a message of the type pushed after the first <paramref name="after"/> ones, matching the condition.</summary>
        private static JObject WaitDispatch(WebView wv, int after, string type, Func<JObject, bool> match, string what)
        {
            JObject found = null;
            PluginHost.WaitFor(() =>
            {
                // Only messages past the mark and of the given type are kept. Payloads that are
                // not JSON objects are dropped before parsing. Of the matches, LastOrDefault
                // returns the latest.
                found = Dispatched(wv).Skip(after).Where(d => d.Type == type && d.Payload.StartsWith("{"))
                    .Select(d => JObject.Parse(d.Payload)).LastOrDefault(match);
                return found != null;
            }, what);
            return found;
        }

        /// <summary>Sends /ask from the chat window's composer; the backend sees the stored key on it.</summary>
        private static void AssertNextAskSendsStoredKey(WebView wv)
        {
            // Both marks are taken before the post so only this ask's request and messages are
            // examined.
            int before = P.Backend.Requests.Count, n = Dispatched(wv).Count;
            Post(wv, "submitPrompt", new { text = "/ask what is on the canvas?", mode = "ask" });
            PluginHost.WaitFor(() => P.Backend.Requests.Skip(before).Any(r => r.Path == "/api/commands/ask"), "the ask request");
            var ask = P.Backend.Requests.Skip(before).First(r => r.Path == "/api/commands/ask");
            Assert.Equal(ApiKeyManager.GetApiKey(), ask.ApiKey);
            Assert.StartsWith("sk_", ask.ApiKey);
            // Waits for the composer to leave its processing state, so the ask has finished before
            // the caller continues.
            PluginHost.WaitFor(() => Dispatched(wv).Skip(n).Any(d => d.Type == "setComposerProcessing" && d.Payload.Contains("false")), "the ask answer");
        }
    }
}
