/*
 * Runs a sign-in, profile-editing and custom-instructions flow whose screens are drawn by the chat
 * panel's web content. Each action string raised by the panel's AuthActionReceived event goes to a
 * handler. The handler checks the input, calls the authentication or backend client, updates the
 * private fields and then sends the panel either a full JSON state snapshot (PushState) or a small
 * error/loading status (PushStatus). Start must run first to subscribe and send the opening
 * screen. Dispose unsubscribes, disposes the API client and clears the manager's login-flow flag.
 * After its backend calls, each async handler checks _disposed and drops late replies.
 */
using System;
using System.Linq;
using System.Net.Mail;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.Services;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// React sign-in/setup flow inside the chat window. Presentation is delegated to the
    /// React bundle hosted by the chat panel; this class drives the state machine and API calls.
    /// </summary>
    public class WebLoginController
    {
        /// <summary>
        /// Receives every state and status push; the constructor rejects null.
        /// </summary>
        private readonly ChatWebViewPanel _panel;
        /// <summary>
        /// Owned by this controller: created in the constructor, then disposed and set to null in
        /// Dispose.
        /// </summary>
        private AuthenticationApiClient _apiClient;
        /// <summary>
        /// Set by Dispose; async handlers read it after awaiting the network and return without
        /// pushing anything once it is true.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Current screen; its enum name is sent to the page as the "state" field.
        /// </summary>
        private LoginDialogState _state;
        /// <summary>
        /// Set only after OnSubmitEmail validates it, and reused by every OTP request and by the
        /// setup call.
        /// </summary>
        private string _email;
        private string _firstName;
        private string _lastName;
        /// <summary>
        /// True when the email check or the setup response reports no existing account.
        /// </summary>
        private bool _isNewUser;
        private GrasshopperUserInfo _userInfo;
        /// <summary>
        /// Taken from the last successful RequestOtpAsync; a failed setup that reports attempts
        /// overwrites the attempt count.
        /// </summary>
        private int _otpExpiresInSeconds;
        private int _remainingAttempts;
        /// <summary>
        /// When true, the profile step also collects country, account type, VAT ID and terms
        /// acceptance, and OnSubmitOtp adds them to the setup request.
        /// </summary>
        private bool _requiresFullProfile;
        private string _country;
        /// <summary>
        /// Kept as the strings "business" or "personal" and mapped to AccountTypeKind only when a
        /// request is built.
        /// </summary>
        private string _accountType;
        private string _vatId;
        private bool _acceptTerms;
        /// <summary>
        /// Replaced only by non-empty URLs from a later setup response.
        /// </summary>
        private string _termsUrl;
        private string _privacyUrl;

        // Custom instructions flow
        private string _customInstructions;
        /// <summary>
        /// Limit reported by the backend; zero or less turns off the length check in
        /// OnSaveCustomInstructions.
        /// </summary>
        private int _ciMaxLength;
        /// <summary>
        /// Chooses the editor over the read-only view; PushState sends it only while the state is
        /// CustomInstructions.
        /// </summary>
        private bool _ciEditing;

        /// <summary>
        /// Carries the API key returned by a successful setup.
        /// </summary>
        public event EventHandler<string> LoginSuccess;
        public event EventHandler BackToChat;
        public event EventHandler FeedbackRequested;
        public event EventHandler SignOutRequested;
        public event EventHandler ProfileUpdated;

        /// <summary>
        /// showAlreadyConfigured picks the opening screen; nothing is sent until Start runs.
        /// </summary>
        public WebLoginController(ChatWebViewPanel panel, bool showAlreadyConfigured)
        {
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));
            _apiClient = new AuthenticationApiClient();
            _state = showAlreadyConfigured ? LoginDialogState.AlreadyConfigured : LoginDialogState.Email;
        }

        /// <summary>Hooks the panel's action channel and pushes the initial state.</summary>
        public void Start()
        {
            // Mark the flow active before the panel raises auth state.
            AuthenticationManager.Instance.IsLoginFlowActive = true;

            _panel.AuthActionReceived += OnAuthAction;
            PushState();
        }

        /// <summary>Unhooks the panel's action channel and releases resources.</summary>
        public void Dispose()
        {
            // Set before unsubscribing so that pending continuations see it as soon as they
            // resume.
            _disposed = true;
            _panel.AuthActionReceived -= OnAuthAction;
            _apiClient?.Dispose();
            _apiClient = null;
            AuthenticationManager.Instance.IsLoginFlowActive = false;
        }

        #region Action routing (from React)

        /// <summary>
        /// Unknown action types are ignored. Malformed or empty payloads reach the handlers as null
        /// DTOs, and the handlers treat a null DTO like missing fields.
        /// </summary>
        private void OnAuthAction(string type, string payloadJson)
        {
            switch (type)
            {
                case "authSubmitEmail":
                    var emailPayload = Deserialize<EmailDto>(payloadJson);
                    OnSubmitEmail(emailPayload?.email);
                    break;
                case "authSubmitOtp":
                    var otpPayload = Deserialize<OtpDto>(payloadJson);
                    OnSubmitOtp(otpPayload?.otp);
                    break;
                case "authCompleteProfile":
                    var profilePayload = Deserialize<ProfileDto>(payloadJson);
                    OnCompleteProfile(profilePayload);
                    break;
                case "authResendOtp":
                    OnResendOtp();
                    break;
                case "authChangeEmail":
                    OnChangeEmail();
                    break;
                case "authSignOut":
                    OnSignOut();
                    break;
                case "authEditProfile":
                    OnEnterEditProfile();
                    break;
                case "authSaveProfile":
                    var editPayload = Deserialize<EditProfileDto>(payloadJson);
                    OnSaveProfile(editPayload);
                    break;
                case "authCancelEdit":
                    // Leaves the edit screen without saving; the fields keep whatever
                    // OnEnterEditProfile loaded.
                    _state = LoginDialogState.AlreadyConfigured;
                    PushState();
                    break;
                case "authCustomInstructions":
                    OnEnterCustomInstructions();
                    break;
                case "authEditCustomInstructions":
                    // Changes only the editor flag, so it has a visible effect only on the
                    // CustomInstructions screen.
                    _ciEditing = true;
                    PushState();
                    break;
                case "authSaveCustomInstructions":
                    var ciPayload = Deserialize<CustomInstructionsFormDto>(payloadJson);
                    OnSaveCustomInstructions(ciPayload);
                    break;
                case "authCancelCustomInstructions":
                    OnCancelCustomInstructions();
                    break;
                case "authBack":
                    // Navigation and feedback are left to the owner; the controller's state is
                    // unchanged.
                    BackToChat?.Invoke(this, EventArgs.Empty);
                    break;
                case "authFeedback":
                    FeedbackRequested?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        #endregion

        #region Step handlers

        /// <summary>
        /// Trims and validates the address, then asks the server about the account. Unknown
        /// accounts, or accounts whose profile is incomplete, go to the profile form before any
        /// code is sent. Complete existing accounts get a code right away.
        /// </summary>
        private async void OnSubmitEmail(string emailRaw)
        {
            var email = emailRaw?.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                PushStatus(error: "Please enter your email address.");
                return;
            }

            if (!IsValidEmail(email))
            {
                PushStatus(error: "Please enter a valid email address.");
                return;
            }

            _email = email;
            // Shows the loading indicator before the network round trip; a later PushState or
            // error PushStatus replaces it.
            PushStatus(loading: true);

            var checkResult = await _apiClient.CheckEmailAsync(email);
            if (_disposed) return;

            if (!checkResult.Success)
            {
                PushStatus(error: checkResult.Message);
                return;
            }

            // Example: AccountExists=false gives _isNewUser=true and the profile form;
            // AccountExists=true with RequiresProfileCompletion=true gives _isNewUser=false and
            // also the profile form.
            if (!checkResult.AccountExists || checkResult.RequiresProfileCompletion)
            {
                _isNewUser = !checkResult.AccountExists;
                _requiresFullProfile = checkResult.RequiresFullProfile;
                _termsUrl = checkResult.TermsUrl;
                _privacyUrl = checkResult.PrivacyUrl;
                _state = LoginDialogState.ProfileCompletion;
                PushState();
                return;
            }

            _isNewUser = false;
            await SendOtpAndProceed();
        }

        /// <summary>
        /// Shared by email submission, profile completion and resend. On success it moves to the
        /// Otp screen with fresh expiry and attempt counts. On failure the current screen stays and
        /// only an error is shown.
        /// </summary>
        private async System.Threading.Tasks.Task SendOtpAndProceed()
        {
            PushStatus(loading: true);

            var otpResult = await _apiClient.RequestOtpAsync(_email);
            if (_disposed) return;

            if (otpResult.Success)
            {
                _otpExpiresInSeconds = otpResult.ExpiresInSeconds;
                _remainingAttempts = otpResult.RemainingAttempts;
                _state = LoginDialogState.Otp;
                PushState();
            }
            else
            {
                PushStatus(error: otpResult.Message);
            }
        }

        /// <summary>
        /// After trimming, only the length is checked, so " 123456 " is accepted as "123456". Names
        /// are null for users who skipped the profile form.
        /// </summary>
        private async void OnSubmitOtp(string otp)
        {
            otp = (otp ?? "").Trim();
            if (string.IsNullOrWhiteSpace(otp) || otp.Length != 6)
            {
                PushStatus(error: "Please enter the 6-digit code.");
                return;
            }

            PushStatus(loading: true);

            var setupRequest = new GrasshopperSetupRequest
            {
                Email = _email,
                Otp = otp,
                FirstName = _firstName,
                LastName = _lastName
            };

            // Full-profile fields are attached only when the profile form asked for them.
            if (_requiresFullProfile)
            {
                setupRequest.CountryCode = _country;
                // Any value other than "business" in any letter case, including null, maps to
                // Personal.
                setupRequest.AccountType = string.Equals(_accountType, "business", StringComparison.OrdinalIgnoreCase)
                    ? AccountTypeKind.Business
                    : AccountTypeKind.Personal;
                setupRequest.VatId = _vatId;
                setupRequest.AcceptTerms = _acceptTerms;
            }

            var setupResult = await _apiClient.SetupAsync(setupRequest);
            if (_disposed) return;

            if (setupResult.Success)
            {
                // The server can still ask for a profile after a valid code. The flow then forces
                // the full form and returns to ProfileCompletion, and submitting that form
                // requests a new code through SendOtpAndProceed.
                if (setupResult.RequiresProfileCompletion)
                {
                    _isNewUser = setupResult.IsNewUser;
                    _userInfo = setupResult.User;
                    _requiresFullProfile = true;

                    // Keeps previously known URLs when the response omits them.
                    if (setupResult.ProfileStatus != null)
                    {
                        if (!string.IsNullOrEmpty(setupResult.ProfileStatus.TermsUrl))
                            _termsUrl = setupResult.ProfileStatus.TermsUrl;
                        if (!string.IsNullOrEmpty(setupResult.ProfileStatus.PrivacyUrl))
                            _privacyUrl = setupResult.ProfileStatus.PrivacyUrl;
                    }

                    _state = LoginDialogState.ProfileCompletion;
                    PushState();
                }
                else if (!string.IsNullOrEmpty(setupResult.ApiKey))
                {
                    _isNewUser = setupResult.IsNewUser;
                    _userInfo = setupResult.User;
                    CompleteSetup(setupResult.ApiKey);
                }
                else
                {
                    // Reached when the response reports success but carries neither a key nor a
                    // profile requirement.
                    PushStatus(error: "Unexpected response from server.");
                }
            }
            else if (setupResult.RemainingAttempts.HasValue)
            {
                _remainingAttempts = setupResult.RemainingAttempts.Value;

                // Zero or negative means no attempts are left, so the user is told to request a
                // new code instead of being shown the server message.
                if (_remainingAttempts <= 0)
                {
                    PushStatus(
                        error: "Too many failed attempts. Please request a new code.",
                        attemptsText: $"Attempts remaining: {_remainingAttempts}",
                        clearOtp: true);
                }
                else
                {
                    PushStatus(
                        error: $"{setupResult.Message} ({_remainingAttempts} attempts remaining)",
                        attemptsText: $"Attempts remaining: {_remainingAttempts}",
                        clearOtp: true);
                }
            }
            else
            {
                PushStatus(error: setupResult.Message);
            }
        }

        /// <summary>
        /// Checks the names, plus country and terms acceptance when the full profile is required.
        /// It then stores the values and requests a code. Nothing is written to the server here;
        /// the values travel later in OnSubmitOtp's setup request.
        /// </summary>
        private async void OnCompleteProfile(ProfileDto dto)
        {
            var firstName = dto?.firstName?.Trim();
            var lastName = dto?.lastName?.Trim();

            if (string.IsNullOrWhiteSpace(firstName))
            {
                PushStatus(error: "Please enter your first name.");
                return;
            }

            if (string.IsNullOrWhiteSpace(lastName))
            {
                PushStatus(error: "Please enter your last name.");
                return;
            }

            if (_requiresFullProfile)
            {
                if (string.IsNullOrWhiteSpace(dto?.country))
                {
                    PushStatus(error: "Please select your country.");
                    return;
                }

                // dto is non-null here because the name checks above already passed.
                if (dto?.acceptTerms != true)
                {
                    PushStatus(error: "Please accept the Terms & Conditions and Privacy Policy.");
                    return;
                }

                _country = dto.country;
                _accountType = dto.accountType;
                _vatId = dto.vatId?.Trim();
                _acceptTerms = dto.acceptTerms;
            }

            _firstName = firstName;
            _lastName = lastName;
            await SendOtpAndProceed();
        }

        /// <summary>
        /// Reuses the stored email and leaves the current screen in place until the new code's
        /// result arrives.
        /// </summary>
        private async void OnResendOtp()
        {
            await SendOtpAndProceed();
        }

        /// <summary>
        /// Clears the profile answers but keeps _email, so the email field is prefilled with the
        /// previous address; _requiresFullProfile and the terms URLs are left untouched.
        /// </summary>
        private void OnChangeEmail()
        {
            _firstName = null;
            _lastName = null;
            _isNewUser = false;
            _country = null;
            _accountType = null;
            _vatId = null;
            _acceptTerms = false;
            _state = LoginDialogState.Email;
            PushState();
        }

        /// <summary>
        /// The event is raised before the local reset, so listeners run while the old field values
        /// are still present.
        /// </summary>
        private void OnSignOut()
        {
            SignOutRequested?.Invoke(this, EventArgs.Empty);

            _firstName = null;
            _lastName = null;
            _isNewUser = false;
            _country = null;
            _accountType = null;
            _vatId = null;
            _acceptTerms = false;

            _state = LoginDialogState.Email;
            PushState();
        }

        // ---- Manage profile (change name / country / account type) -------------------

        private async void OnEnterEditProfile()
        {
            PushStatus(loading: true);

            PluginProfileStatus status = null;
            try
            {
                // A fresh client is created for each call and disposed by the using block.
                using (var client = new BackendApiClient(null))
                    status = await client.GetProfileStatusAsync();
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("WebLoginController", "GetProfileStatus failed: " + ex.Message);
            }

            if (_disposed) return;

            if (status == null)
            {
                PushStatus(error: "Couldn't load your profile. Please try again.");
                return;
            }

            _firstName = status.FirstName ?? "";
            _lastName = status.LastName ?? "";
            _country = status.CountryCode ?? "";
            // Maps the enum back to the lowercase strings the form uses.
            _accountType = status.AccountType == AccountTypeKind.Business ? "business" : "personal";
            _vatId = status.VatId ?? "";

            _state = LoginDialogState.EditProfile;
            PushState();
        }

        /// <summary>
        /// Validates the form and submits it with AcceptTerms always true. On success it copies the
        /// saved values into the fields, raises ProfileUpdated and returns to AlreadyConfigured.
        /// Otherwise it shows the first server-side error or a generic message.
        /// </summary>
        private async void OnSaveProfile(EditProfileDto dto)
        {
            var firstName = dto?.firstName?.Trim();
            var lastName = dto?.lastName?.Trim();
            var country = dto?.country?.Trim();

            if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
            {
                PushStatus(error: "Please enter your first and last name.");
                return;
            }

            if (string.IsNullOrWhiteSpace(country))
            {
                PushStatus(error: "Please select your country.");
                return;
            }

            var isBusiness = string.Equals(dto?.accountType, "business", StringComparison.OrdinalIgnoreCase);
            var request = new ProfileSubmitRequest
            {
                FirstName = firstName,
                LastName = lastName,
                CountryCode = country,
                AccountType = isBusiness ? AccountTypeKind.Business : AccountTypeKind.Personal,
                VatId = dto?.vatId?.Trim(),
                AcceptTerms = true
            };

            PushStatus(loading: true);

            ProfileWriteResult result;
            try
            {
                using (var client = new BackendApiClient(null))
                    result = await client.SubmitProfileAsync(request);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("WebLoginController", "SubmitProfile failed: " + ex.Message);
                // The disposal check also runs in the catch block, because the exception may
                // arrive after Dispose.
                if (_disposed) return;
                PushStatus(error: "Something went wrong saving your changes. Please try again.");
                return;
            }

            if (_disposed) return;

            if (result != null && result.Success)
            {
                _firstName = firstName;
                _lastName = lastName;
                _country = country;
                _accountType = isBusiness ? "business" : "personal";
                // Stores the trimmed VAT ID that was actually sent, or an empty string when none
                // was given.
                _vatId = request.VatId ?? "";

                ProfileUpdated?.Invoke(this, EventArgs.Empty);
                _state = LoginDialogState.AlreadyConfigured;
                PushState();
            }
            else
            {
                PushStatus(error: FirstError(result) ?? "Please check your details and try again.");
            }
        }

        /// <summary>
        /// Returns the first message of the first entry that the Errors collection enumerates, or
        /// null when there is none so callers can fall back. Example: a single entry "country"
        /// holding ["Invalid country"] gives "Invalid country".
        /// </summary>
        private static string FirstError(ProfileWriteResult result)
        {
            if (result?.Errors == null || result.Errors.Count == 0)
                return null;

            var first = result.Errors.Values.FirstOrDefault();
            return first != null && first.Length > 0 ? first[0] : null;
        }

        // ---- Custom instructions -------------------------------------------------------

        private async void OnEnterCustomInstructions()
        {
            PushStatus(loading: true);

            CustomInstructionsDto dto = null;
            try
            {
                using (var client = new BackendApiClient(null))
                    dto = await client.GetCustomInstructionsAsync();
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("WebLoginController", "GetCustomInstructions failed: " + ex.Message);
            }

            if (_disposed) return;

            if (dto == null)
            {
                PushStatus(error: "Couldn't load your custom instructions. Please try again.");
                return;
            }

            _customInstructions = dto.Instructions ?? "";
            _ciMaxLength = dto.MaxLength;
            // An empty override opens straight into the editor — there's nothing to view.
            _ciEditing = string.IsNullOrEmpty(_customInstructions);
            _state = LoginDialogState.CustomInstructions;
            PushState();
        }

        private async void OnSaveCustomInstructions(CustomInstructionsFormDto dto)
        {
            // Trims before the length check, so surrounding whitespace does not count toward the
            // limit.
            var text = (dto?.instructions ?? "").Trim();

            // Client-side length guard using the maximum length reported by the backend.
            if (_ciMaxLength > 0 && text.Length > _ciMaxLength)
            {
                PushStatus(error: $"Please keep your instructions to {_ciMaxLength} characters or fewer.");
                return;
            }

            PushStatus(loading: true);

            CustomInstructionsWriteResult result;
            try
            {
                using (var client = new BackendApiClient(null))
                    result = await client.SaveCustomInstructionsAsync(text);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("WebLoginController", "SaveCustomInstructions failed: " + ex.Message);
                if (_disposed) return;
                PushStatus(error: "Something went wrong saving your instructions. Please try again.");
                return;
            }

            if (_disposed) return;

            if (result != null && result.Success)
            {
                // Uses the server's copy of the saved text. The limit changes only when the server
                // returns a positive value, and saving empty text reopens the editor.
                _customInstructions = result.Current?.Instructions ?? "";
                if (result.Current != null && result.Current.MaxLength > 0)
                    _ciMaxLength = result.Current.MaxLength;

                _ciEditing = string.IsNullOrEmpty(_customInstructions);
                PushState();
            }
            else
            {
                PushStatus(error: FirstError(result) ?? "Please check your instructions and try again.");
            }
        }

        /// <summary>
        /// From the editor with saved text present, returns to the read-only view. From the view,
        /// or from an editor with nothing saved, leaves the section for AlreadyConfigured.
        /// </summary>
        private void OnCancelCustomInstructions()
        {
            if (_ciEditing && !string.IsNullOrEmpty(_customInstructions))
                _ciEditing = false;
            else
                _state = LoginDialogState.AlreadyConfigured;

            PushState();
        }

        private static string FirstError(CustomInstructionsWriteResult result)
        {
            if (result?.Errors == null || result.Errors.Count == 0)
                return null;

            var first = result.Errors.Values.FirstOrDefault();
            return first != null && first.Length > 0 ? first[0] : null;
        }

        /// <summary>
        /// Records admin status and shows the Success screen before raising LoginSuccess, so
        /// listeners act after the page has been updated.
        /// </summary>
        private void CompleteSetup(string apiKey)
        {
            AuthenticationManager.SetAdminStatus(_userInfo?.IsAdmin ?? false);
            _state = LoginDialogState.Success;
            PushState();
            LoginSuccess?.Invoke(this, apiKey);
        }

        #endregion

        #region UI sync (to React)

        /// <summary>Sends the full auth state to React (form fields persist across renders).</summary>
        private void PushState()
        {
            var isProfile = _state == LoginDialogState.ProfileCompletion;
            var isEditProfile = _state == LoginDialogState.EditProfile;
            var isCustomInstructions = _state == LoginDialogState.CustomInstructions;
            // Example: ProfileCompletion with _requiresFullProfile false sends countries as null;
            // EditProfile always sends the list.
            var showCountry = (isProfile && _requiresFullProfile) || isEditProfile;

            var state = new
            {
                state = _state.ToString(),
                email = _email ?? "",
                isNewUser = _isNewUser,
                firstName = _firstName ?? (_userInfo != null ? (_userInfo.FirstName ?? "") : ""),
                lastName = _lastName ?? (_userInfo != null ? (_userInfo.LastName ?? "") : ""),
                otpExpiresInSeconds = _otpExpiresInSeconds,
                remainingAttempts = _remainingAttempts,
                requiresFullProfile = isProfile && _requiresFullProfile,
                requiresTerms = false,
                isEditProfile,
                // EditProfile seeds the form with the user's current country/account type/VAT.
                country = _country ?? "",
                accountType = _accountType ?? "personal",
                vatId = _vatId ?? "",
                termsUrl = _termsUrl ?? "",
                privacyUrl = _privacyUrl ?? "",
                countries = showCountry
                    ? CountryList.All.Select(c => new { code = c.Code, name = c.Name })
                    : null,
                // Custom instructions flow
                customInstructions = isCustomInstructions ? (_customInstructions ?? "") : "",
                ciMaxLength = isCustomInstructions ? _ciMaxLength : 0,
                ciEditing = isCustomInstructions && _ciEditing
            };

            _panel.SetAuthState(JsonConvert.SerializeObject(state));
        }

        /// <summary>Pushes a status update (error/loading) without re-sending field state.</summary>
        private void PushStatus(string error = null, bool loading = false, string attemptsText = null, bool clearOtp = false)
        {
            var status = new
            {
                error = error ?? "",
                loading,
                attemptsText,
                clearOtp
            };

            _panel.SetAuthStatus(JsonConvert.SerializeObject(status));
        }

        #endregion

        private static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Deserializes a React→C# payload, swallowing malformed input.</summary>
        private static T Deserialize<T>(string json) where T : class
        {
            // Null or empty payloads return null without logging; a parse failure is logged and
            // also returns null.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("WebLoginController", "Failed to parse auth payload: " + ex.Message);
                return null;
            }
        }

        #region React → C# payload DTOs

        /// <summary>
        /// Property names match the JSON keys in the page's payloads.
        /// </summary>
        private sealed class EmailDto { public string email { get; set; } }
        private sealed class OtpDto { public string otp { get; set; } }

        private sealed class ProfileDto
        {
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string country { get; set; }
            public string accountType { get; set; }
            public string vatId { get; set; }
            public bool acceptTerms { get; set; }
        }

        private sealed class EditProfileDto
        {
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string country { get; set; }
            public string accountType { get; set; }
            public string vatId { get; set; }
        }

        private sealed class CustomInstructionsFormDto
        {
            public string instructions { get; set; }
        }

        #endregion
    }
}
