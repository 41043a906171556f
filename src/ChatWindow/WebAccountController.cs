/*
 * Drives the profile completion form shown in a shared web view panel. Start sets the login flow
 * flag, subscribes to the panel's auth actions and pushes the form state; when no status was
 * supplied, it first fetches one in the background. Submissions from the web view are validated
 * locally and sent to the backend, which then either raises ProfileCompleted or pushes an error
 * status back to the form. Dispose unsubscribes and clears the login-flow flag. A _disposed check
 * after each await stops a finished controller from touching the panel.
 */
using System;
using System.Linq;
using Eto.Forms;
using InlineChat.Logging;
using Newtonsoft.Json;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.Services;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Controller for the in-plugin "complete profile" view. Mirrors
    /// <see cref="WebFeedbackController"/>'s shape: subscribes to a shared
    /// <see cref="ChatWebViewPanel"/>'s auth action events while active,
    /// drives the form's validation + status feedback, calls
    /// <see cref="BackendApiClient.SubmitProfileAsync"/> on submit, and
    /// fires <see cref="ProfileCompleted"/> on success.
    /// </summary>
    public class WebAccountController
    {
        private readonly ChatWebViewPanel _panel;
        /// <summary>
        /// Holds the status used to pre-fill the form. It stays null until FetchStatusAndPush
        /// completes, or for good if that fetch fails, and PushState then sends empty fields.
        /// </summary>
        private PluginProfileStatus _status;
        /// <summary>
        /// Dispose sets this, and the code checks it after awaits because async continuations can
        /// resume after the view has been torn down.
        /// </summary>
        private bool _disposed;

        public event EventHandler ProfileCompleted;

        /// <summary>
        /// Fires when the user clicks the optional back link in the
        /// Profile view's corner header.
        /// </summary>
        public event EventHandler BackToChat;

        /// <summary>
        /// initialStatus may be null, in which case Start fetches it.
        /// </summary>
        public WebAccountController(ChatWebViewPanel panel, PluginProfileStatus initialStatus)
        {
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));
            _status = initialStatus;
        }

        public void Start()
        {
            // Set synchronously before any ProfileCompleted could fire.
            AuthenticationManager.Instance.IsLoginFlowActive = true;

            // Each call to Start adds another handler, so Start should run once per controller,
            // paired with Dispose.
            _panel.AuthActionReceived += OnAuthAction;

            if (_status != null)
            {
                // Status already known: just push state.
                PushState();
            }
            else
            {
                // Fetch in background and push once it lands.
                FetchStatusAndPush();
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _panel.AuthActionReceived -= OnAuthAction;
            // Clear the login-flow gate.
            AuthenticationManager.Instance.IsLoginFlowActive = false;
        }

        /// <summary>
        /// Start fires this without awaiting it. If the request throws, _status keeps its previous
        /// value and the form is still pushed, so a failed fetch shows an empty form rather than
        /// none.
        /// </summary>
        private async void FetchStatusAndPush()
        {
            try
            {
                using (var client = new BackendApiClient())
                {
                    _status = await client.GetProfileStatusAsync();
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("WebAccountController", "Failed to fetch profile status: " + ex.Message);
            }
            if (_disposed) return;
            PushState();
        }

        /// <summary>
        /// Action types other than these two are ignored.
        /// </summary>
        private void OnAuthAction(string type, string payloadJson)
        {
            switch (type)
            {
                case "authCompleteProfile":
                    // A missing or malformed payload deserializes to null, which OnSubmit reports
                    // as incomplete fields.
                    OnSubmit(Deserialize<ProfileFormDto>(payloadJson));
                    break;
                case "authBack":
                    // Optional back link in the corner header.
                    BackToChat?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        private async void OnSubmit(ProfileFormDto dto)
        {
            // Checks run in a fixed order, and only the first failing one is reported.
            if (dto == null)
            {
                PushStatus("Please complete all required fields.");
                return;
            }
            if (string.IsNullOrWhiteSpace(dto.firstName) || string.IsNullOrWhiteSpace(dto.lastName))
            {
                PushStatus("Please enter your first and last name.");
                return;
            }
            if (string.IsNullOrWhiteSpace(dto.country))
            {
                PushStatus("Please select your country.");
                return;
            }
            if (!dto.acceptTerms)
            {
                PushStatus("Please accept the Terms & Conditions and Privacy Policy.");
                return;
            }

            // Any accountType other than "business" (case-insensitive), including null, is sent as
            // personal. VatId is passed through without checks.
            var req = new ProfileSubmitRequest
            {
                FirstName = dto.firstName,
                LastName = dto.lastName,
                CountryCode = dto.country,
                AccountType = string.Equals(dto.accountType, "business", StringComparison.OrdinalIgnoreCase)
                    ? AccountTypeKind.Business
                    : AccountTypeKind.Personal,
                VatId = dto.vatId,
                AcceptTerms = dto.acceptTerms
            };

            // Shows the loading state with an empty error until the request returns.
            PushStatus(loading: true);

            ProfileWriteResult result;
            try
            {
                using (var client = new BackendApiClient())
                {
                    result = await client.SubmitProfileAsync(req);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("WebAccountController", "SubmitProfile failed: " + ex.Message);
                if (!_disposed)
                {
                    PushStatus("Something went wrong saving your profile. Please try again.");
                }
                return;
            }

            // If the controller was disposed while the request was in flight, the result is
            // dropped.
            if (_disposed) return;

            if (result != null && result.Success)
            {
                ProfileCompleted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // A null result, or a failure with no usable error message, falls back to the
                // generic text.
                PushStatus(FirstError(result) ?? "Please correct the highlighted fields.");
            }
        }

        /// <summary>
        /// Returns the first message of the first entry in Errors.Values. It returns null when
        /// there are no errors or that entry is empty.
        /// </summary>
        private static string FirstError(ProfileWriteResult result)
        {
            if (result?.Errors == null || result.Errors.Count == 0) return null;
            var firstEntry = result.Errors.Values.FirstOrDefault();
            if (firstEntry == null || firstEntry.Length == 0) return null;
            return firstEntry[0];
        }

        /// <summary>
        /// Sends the full form state. Fields are pre-filled from _status or left as empty strings,
        /// accountType is mapped back to "business" or "personal", and the country list is
        /// projected to code/name pairs. The boolean flags are constants for this view.
        /// </summary>
        private void PushState()
        {
            var dto = new
            {
                state = "ProfileCompletion",
                ready = true,
                accountMode = true,
                error = "",
                firstName = _status?.FirstName ?? "",
                lastName = _status?.LastName ?? "",
                country = _status?.CountryCode ?? "",
                accountType = (_status?.AccountType == AccountTypeKind.Business) ? "business" : "personal",
                vatId = _status?.VatId ?? "",
                termsUrl = _status?.TermsUrl ?? "",
                privacyUrl = _status?.PrivacyUrl ?? "",
                requiresFullProfile = true,
                countries = CountryList.All.Select(c => new { code = c.Code, name = c.Name })
            };
            _panel.SetAuthState(JsonConvert.SerializeObject(dto));
        }

        /// <summary>
        /// Every call resets both error and loading, so pushing an error also clears the loading
        /// indicator, and success is always serialized as null.
        /// </summary>
        private void PushStatus(string error = null, bool loading = false)
        {
            var payload = new { error = error ?? "", loading, success = (string)null, responding = false };
            _panel.SetAuthStatus(JsonConvert.SerializeObject(payload));
        }

        /// <summary>
        /// Empty input returns null without logging, and parse failures are logged and also return
        /// null, so callers treat both the same way.
        /// </summary>
        private static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonConvert.DeserializeObject<T>(json); }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("WebAccountController", "Failed to parse profile payload: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Property names match the keys in the web view's submit payload.
        /// </summary>
        private sealed class ProfileFormDto
        {
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string country { get; set; }
            public string accountType { get; set; }
            public string vatId { get; set; }
            public bool acceptTerms { get; set; }
        }
    }
}
