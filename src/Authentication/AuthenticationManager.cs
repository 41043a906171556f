/*
 * Keeps process-wide login state: a lazily created singleton that allows one login dialog at a
 * time and stores the API key the dialog returns, plus static admin flags that other code sets.
 * StartLoginFlow creates the dialog, and the dialog's Closed handler clears both the dialog
 * reference and IsLoginFlowActive, so the next call opens a new one; OnLoginSuccess reports the
 * environment only after the key is stored. The rest of the file defines the JSON shapes used by
 * the auth client and the profile and custom-instruction calls, the enums they and the dialog use,
 * and a fixed list of country codes and names.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Services;
using Grasshopper.GUI.Canvas;
using InlineChat.Logging;


namespace GH_Plugin.InlineChat.Authentication
{
    /// <summary>
    /// Manages authentication state for the plugin
    /// </summary>
    public class AuthenticationManager
    {
        /// <summary>
        /// Created on first read of Instance and never replaced afterwards.
        /// </summary>
        private static AuthenticationManager _instance;
        /// <summary>
        /// Guards only the creation of _instance.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Whether the current user has the global admin flag.
        /// </summary>
        public static bool CurrentUserIsAdmin { get; private set; } = false;
        /// <summary>
        /// Stays false until SetAdminStatus is first called, so callers can tell "not an admin"
        /// from "not known yet". Both flags are static, independent of the singleton, and nothing
        /// in this class sets them back to false.
        /// </summary>
        public static bool AdminStatusResolved { get; private set; } = false;
        /// <summary>
        /// The only way to change either flag from outside, since both setters are private; it
        /// always marks the status as resolved, whatever value is passed.
        /// </summary>
        public static void SetAdminStatus(bool isAdmin)
        {
            CurrentUserIsAdmin = isAdmin;
            AdminStatusResolved = true;
        }

        public static AuthenticationManager Instance
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each creating one.
                if (_instance == null)
                {

                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new AuthenticationManager();
                        }
                    }
                }
                return _instance;
            }
        }
        /// <summary>
        /// Private, so Instance is the only way to obtain an AuthenticationManager.
        /// </summary>
        private AuthenticationManager() { }


        /// <summary>
        /// Whether an API key exists in the local key store.
        /// </summary>
        public bool IsConfigured => ApiKeyManager.HasStoredApiKey();

        /// <summary>
        /// True while the login dialog flow is active.
        /// </summary>
        public bool IsLoginFlowActive { get; set; } = false;

        /// <summary>
        /// The open login dialog, or null when none is open.
        /// </summary>
        private LoginDialog _loginDialog;

        /// <summary>
        /// Opens the login dialog centred on the canvas, or brings the open one forward. On
        /// success the API key is stored as the chat window's login stores it.
        /// </summary>
        public void StartLoginFlow(GH_Canvas canvas)
        {
            // When a dialog is already open the call only raises it, and the canvas argument is
            // ignored.
            if (_loginDialog != null)
            {
                _loginDialog.BringToFront();
                return;
            }

            // Cleared only by the Closed handler below, so the flag stays true for as long as the
            // dialog exists.
            IsLoginFlowActive = true;
            // With a key already stored the dialog opens on the "already configured" screen.
            _loginDialog = new LoginDialog(canvas, OnLoginSuccess, null, IsConfigured);
            // Every way out (success, cancel, close, host shutdown) ends in Closed.
            _loginDialog.Closed += (s, e) =>
            {
                // Dropping the reference is what lets the next StartLoginFlow build a new dialog;
                // if it stayed set, later calls would only bring a closed dialog to the front.
                _loginDialog = null;
                IsLoginFlowActive = false;
            };
            // The Closed handler is attached before the dialog is shown, so every close is
            // observed.
            _loginDialog.ShowAtCenter();
        }

        /// <summary>
        /// Passed to LoginDialog as its success callback. If storing succeeds, it logs and reports
        /// the environment. If storing fails, it only logs a warning; the dialog flow's state is
        /// not changed here.
        /// </summary>
        private void OnLoginSuccess(string apiKey)
        {
            if (ApiKeyManager.StoreApiKey(apiKey))
            {
                // The log line omits the key.
                DevelopmentLogger.LogInfo("AuthenticationManager", "Login succeeded; API key stored");
                // Report OS / Rhino / GH to the backend now that auth is live.
                EnvironmentReporter.ReportIfChanged();
            }
            else
            {
                DevelopmentLogger.LogWarning("AuthenticationManager", "Failed to store API key locally");
            }
        }
    }

    /// <summary>
    /// Request to check email status
    /// </summary>
    public class CheckEmailRequest
    {
        /// <summary>
        /// Starts empty rather than null when the caller never sets it.
        /// </summary>
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// Response from check-email endpoint
    /// </summary>
    public class CheckEmailResponse
    {
        /// <summary>
        /// On a 2xx reply this comes from the server body; on every failure path the client sets it
        /// to false and writes Message itself.
        /// </summary>
        public bool Success { get; set; }
        public bool AccountExists { get; set; }
        public bool RequiresProfileCompletion { get; set; }
        public bool RequiresFullProfile { get; set; }
        /// <summary>
        /// Holds either the server's text or one of the client's own failure messages.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        // Terms and privacy links
        public string TermsUrl { get; set; } = string.Empty;
        public string PrivacyUrl { get; set; } = string.Empty;
        /// <summary>
        /// Empty, not null, when absent from the JSON.
        /// </summary>
        public string CurrentTermsVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// Request to send OTP code
    /// </summary>
    public class RequestOtpRequest
    {
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// Response from request-otp endpoint
    /// </summary>
    public class RequestOtpResponse
    {
        /// <summary>
        /// Read from the body on both 2xx and parsed error replies; false when the field is
        /// missing.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Logged by RequestOtpAsync after a successful request; 0 when absent.
        /// </summary>
        public int ExpiresInSeconds { get; set; }
        /// <summary>
        /// A plain int, so an absent field reads as 0 and looks the same as "no attempts left";
        /// GrasshopperSetupResponse uses int? for the same value.
        /// </summary>
        public int RemainingAttempts { get; set; }
    }

    /// <summary>
    /// Profile status returned by the backend.
    /// </summary>
    public class PluginProfileStatus
    {
        /// <summary>
        /// Read from the backend as-is; nothing in this file works out completeness from the other
        /// fields.
        /// </summary>
        public bool IsComplete { get; set; }
        public string CountryCode { get; set; }
        /// <summary>
        /// Nullable, so an unset account type stays distinct from Personal, which is the enum's
        /// zero value.
        /// </summary>
        public AccountTypeKind? AccountType { get; set; }
        public string VatId { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is not null when the JSON omits it.
        /// </summary>
        public List<string> MissingFields { get; set; } = new List<string>();
        public string CurrentTermsVersion { get; set; } = string.Empty;
        public string TermsUrl { get; set; } = string.Empty;
        public string PrivacyUrl { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, unlike the non-null defaults on GrasshopperUserInfo.
        /// </summary>
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        /// <summary>
        /// Whether the account has the global admin flag.
        /// </summary>
        public bool IsAdmin { get; set; } = false;
    }

    /// <summary>
    /// Setup request (verify OTP)
    /// </summary>
    public class GrasshopperSetupRequest
    {
        /// <summary>
        /// Serialized whole by SetupAsync as the grasshopper-setup request body.
        /// </summary>
        public string Email { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty, so a request built without an OTP still serializes a string value.
        /// </summary>
        public string Otp { get; set; } = string.Empty;
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        // Profile fields
        public string? CountryCode { get; set; }
        public AccountTypeKind? AccountType { get; set; }
        public string? VatId { get; set; }
        /// <summary>
        /// Defaults to false, so terms are only accepted when the caller sets this explicitly.
        /// </summary>
        public bool AcceptTerms { get; set; }
    }

    /// <summary>
    /// Setup response (OTP verification result)
    /// </summary>
    public class GrasshopperSetupResponse
    {
        /// <summary>
        /// True only when the server says so; every failure built by the client sets it to false.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public bool IsNewUser { get; set; }
        public bool RequiresProfileCompletion { get; set; }
        /// <summary>
        /// Only its presence is logged by SetupAsync.
        /// </summary>
        public string? ApiKey { get; set; }
        /// <summary>
        /// Null when the server omits it, unlike the int in RequestOtpResponse.
        /// </summary>
        public int? RemainingAttempts { get; set; }
        /// <summary>
        /// Each key maps to an array of messages; null when the response has none.
        /// </summary>
        public Dictionary<string, string[]>? Errors { get; set; }
        public GrasshopperUserInfo? User { get; set; }
        /// <summary>
        /// No initializer, so this is null whenever the response omits it.
        /// </summary>
        public PluginProfileStatus ProfileStatus { get; set; }
    }

    /// <summary>
    /// Profile submit request
    /// </summary>
    public class ProfileSubmitRequest
    {
        /// <summary>
        /// Carries the same name and profile fields as GrasshopperSetupRequest, without Email and
        /// Otp.
        /// </summary>
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? CountryCode { get; set; }
        public AccountTypeKind? AccountType { get; set; }
        public string? VatId { get; set; }
        public bool AcceptTerms { get; set; }
    }

    /// <summary>
    /// Profile submit result: success or per-field validation errors.
    /// </summary>
    public class ProfileWriteResult
    {
        /// <summary>
        /// Errors is expected only when this is false, as the type's summary states.
        /// </summary>
        public bool Success { get; set; }
        public Dictionary<string, string[]>? Errors { get; set; }
        /// <summary>
        /// No initializer, so null when the reply leaves it out.
        /// </summary>
        public PluginProfileStatus Status { get; set; }
    }

    /// <summary>
    /// Stored custom instructions.
    /// </summary>
    public class CustomInstructionsDto
    {
        /// <summary>
        /// Nullable, so "no instructions stored" can be told apart from an empty string.
        /// </summary>
        public string? Instructions { get; set; }
        /// <summary>
        /// Maximum allowed length.
        /// </summary>
        public int MaxLength { get; set; }
    }

    /// <summary>
    /// Save result for custom instructions.
    /// </summary>
    public class CustomInstructionsWriteResult
    {
        /// <summary>
        /// Current holds the stored state returned with the result and may be null.
        /// </summary>
        public bool Success { get; set; }
        public Dictionary<string, string[]>? Errors { get; set; }
        public CustomInstructionsDto? Current { get; set; }
    }

    /// <summary>
    /// User information
    /// </summary>
    public class GrasshopperUserInfo
    {
        /// <summary>
        /// Guid.Empty when the JSON has no id.
        /// </summary>
        public Guid Id { get; set; }
        public string Email { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Free" when the JSON leaves the tier out.
        /// </summary>
        public string SubscriptionTier { get; set; } = "Free";
        /// <summary>
        /// Whether this account has the global admin flag.
        /// </summary>
        public bool IsAdmin { get; set; } = false;
    }

    /// <summary>
    /// Profile account types.
    /// </summary>
    public enum AccountTypeKind
    {
        /// <summary>
        /// Declaration order gives Personal 0 and Business 1; new members should be added at the
        /// end to keep those numbers.
        /// </summary>
        Personal,
        Business,
    }

    /// <summary>
    /// States of the login dialog.
    /// </summary>
    public enum LoginDialogState
    {
        /// <summary>
        /// States are numbered by declaration order from Email = 0 to Success = 6, so reordering
        /// changes those numbers.
        /// </summary>
        Email,
        Otp,
        ProfileCompletion,
        /// <summary>
        /// StartLoginFlow passes IsConfigured to the dialog, which selects this state when a key is
        /// already stored.
        /// </summary>
        AlreadyConfigured,
        EditProfile,
        CustomInstructions,
        Success,
    }

    /// <summary>
    /// Compile-time country list (ISO 3166-1 alpha-2 codes).
    /// </summary>
    public static class CountryList
    {
        /// <summary>
        /// Plain holder of one entry's code and display name.
        /// </summary>
        public sealed class Country
        {
            /// <summary>
            /// A two-letter code.
            /// </summary>
            public string Code { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// Keeps each list entry to a single short call.
        /// </summary>
        private static Country C(string code, string name) => new Country { Code = code, Name = name };

        /// <summary>
        /// Built once when the class is first used and exposed as IReadOnlyList. Entries are
        /// ordered by English display name, not by code (Åland Islands follows Afghanistan), so
        /// finding an entry by code requires a search.
        /// </summary>
        public static readonly IReadOnlyList<Country> All = new List<Country>
        {
            C("AF", "Afghanistan"), C("AX", "Åland Islands"), C("AL", "Albania"), C("DZ", "Algeria"),
            C("AS", "American Samoa"), C("AD", "Andorra"), C("AO", "Angola"), C("AI", "Anguilla"),
            C("AG", "Antigua and Barbuda"), C("AR", "Argentina"), C("AM", "Armenia"), C("AW", "Aruba"),
            C("AU", "Australia"), C("AT", "Austria"), C("AZ", "Azerbaijan"), C("BS", "Bahamas"),
            C("BH", "Bahrain"), C("BD", "Bangladesh"), C("BB", "Barbados"), C("BY", "Belarus"),
            C("BE", "Belgium"), C("BZ", "Belize"), C("BJ", "Benin"), C("BM", "Bermuda"),
            C("BT", "Bhutan"), C("BO", "Bolivia"), C("BQ", "Bonaire, Sint Eustatius and Saba"), C("BA", "Bosnia and Herzegovina"),
            C("BW", "Botswana"), C("BR", "Brazil"), C("IO", "British Indian Ocean Territory"), C("BN", "Brunei Darussalam"),
            C("BG", "Bulgaria"), C("BF", "Burkina Faso"), C("BI", "Burundi"), C("CV", "Cabo Verde"),
            C("KH", "Cambodia"), C("CM", "Cameroon"), C("CA", "Canada"), C("KY", "Cayman Islands"),
            C("CF", "Central African Republic"), C("TD", "Chad"), C("CL", "Chile"), C("CN", "China"),
            C("CO", "Colombia"), C("KM", "Comoros"), C("CG", "Congo"), C("CD", "Congo (Democratic Republic)"),
            C("CK", "Cook Islands"), C("CR", "Costa Rica"), C("CI", "Côte d'Ivoire"), C("HR", "Croatia"),
            C("CU", "Cuba"), C("CW", "Curaçao"), C("CY", "Cyprus"), C("CZ", "Czechia"),
            C("DK", "Denmark"), C("DJ", "Djibouti"), C("DM", "Dominica"), C("DO", "Dominican Republic"),
            C("EC", "Ecuador"), C("EG", "Egypt"), C("SV", "El Salvador"), C("GQ", "Equatorial Guinea"),
            C("ER", "Eritrea"), C("EE", "Estonia"), C("SZ", "Eswatini"), C("ET", "Ethiopia"),
            C("FK", "Falkland Islands"), C("FO", "Faroe Islands"), C("FJ", "Fiji"), C("FI", "Finland"),
            C("FR", "France"), C("GF", "French Guiana"), C("PF", "French Polynesia"), C("GA", "Gabon"),
            C("GM", "Gambia"), C("GE", "Georgia"), C("DE", "Germany"), C("GH", "Ghana"),
            C("GI", "Gibraltar"), C("GR", "Greece"), C("GL", "Greenland"), C("GD", "Grenada"),
            C("GP", "Guadeloupe"), C("GU", "Guam"), C("GT", "Guatemala"), C("GG", "Guernsey"),
            C("GN", "Guinea"), C("GW", "Guinea-Bissau"), C("GY", "Guyana"), C("HT", "Haiti"),
            C("HN", "Honduras"), C("HK", "Hong Kong"), C("HU", "Hungary"), C("IS", "Iceland"),
            C("IN", "India"), C("ID", "Indonesia"), C("IR", "Iran"), C("IQ", "Iraq"),
            C("IE", "Ireland"), C("IM", "Isle of Man"), C("IL", "Israel"), C("IT", "Italy"),
            C("JM", "Jamaica"), C("JP", "Japan"), C("JE", "Jersey"), C("JO", "Jordan"),
            C("KZ", "Kazakhstan"), C("KE", "Kenya"), C("KI", "Kiribati"), C("KP", "Korea (North)"),
            C("KR", "Korea (South)"), C("KW", "Kuwait"), C("KG", "Kyrgyzstan"), C("LA", "Laos"),
            C("LV", "Latvia"), C("LB", "Lebanon"), C("LS", "Lesotho"), C("LR", "Liberia"),
            C("LY", "Libya"), C("LI", "Liechtenstein"), C("LT", "Lithuania"), C("LU", "Luxembourg"),
            C("MO", "Macao"), C("MG", "Madagascar"), C("MW", "Malawi"), C("MY", "Malaysia"),
            C("MV", "Maldives"), C("ML", "Mali"), C("MT", "Malta"), C("MH", "Marshall Islands"),
            C("MQ", "Martinique"), C("MR", "Mauritania"), C("MU", "Mauritius"), C("YT", "Mayotte"),
            C("MX", "Mexico"), C("FM", "Micronesia"), C("MD", "Moldova"), C("MC", "Monaco"),
            C("MN", "Mongolia"), C("ME", "Montenegro"), C("MS", "Montserrat"), C("MA", "Morocco"),
            C("MZ", "Mozambique"), C("MM", "Myanmar"), C("NA", "Namibia"), C("NR", "Nauru"),
            C("NP", "Nepal"), C("NL", "Netherlands"), C("NC", "New Caledonia"), C("NZ", "New Zealand"),
            C("NI", "Nicaragua"), C("NE", "Niger"), C("NG", "Nigeria"), C("NU", "Niue"),
            C("NF", "Norfolk Island"), C("MK", "North Macedonia"), C("MP", "Northern Mariana Islands"), C("NO", "Norway"),
            C("OM", "Oman"), C("PK", "Pakistan"), C("PW", "Palau"), C("PS", "Palestine"),
            C("PA", "Panama"), C("PG", "Papua New Guinea"), C("PY", "Paraguay"), C("PE", "Peru"),
            C("PH", "Philippines"), C("PL", "Poland"), C("PT", "Portugal"), C("PR", "Puerto Rico"),
            C("QA", "Qatar"), C("RE", "Réunion"), C("RO", "Romania"), C("RU", "Russian Federation"),
            C("RW", "Rwanda"), C("BL", "Saint Barthélemy"), C("SH", "Saint Helena"), C("KN", "Saint Kitts and Nevis"),
            C("LC", "Saint Lucia"), C("MF", "Saint Martin (French part)"), C("PM", "Saint Pierre and Miquelon"), C("VC", "Saint Vincent and the Grenadines"),
            C("WS", "Samoa"), C("SM", "San Marino"), C("ST", "Sao Tome and Principe"), C("SA", "Saudi Arabia"),
            C("SN", "Senegal"), C("RS", "Serbia"), C("SC", "Seychelles"), C("SL", "Sierra Leone"),
            C("SG", "Singapore"), C("SX", "Sint Maarten (Dutch part)"), C("SK", "Slovakia"), C("SI", "Slovenia"),
            C("SB", "Solomon Islands"), C("SO", "Somalia"), C("ZA", "South Africa"), C("SS", "South Sudan"),
            C("ES", "Spain"), C("LK", "Sri Lanka"), C("SD", "Sudan"), C("SR", "Suriname"),
            C("SE", "Sweden"), C("CH", "Switzerland"), C("SY", "Syria"), C("TW", "Taiwan"),
            C("TJ", "Tajikistan"), C("TZ", "Tanzania"), C("TH", "Thailand"), C("TL", "Timor-Leste"),
            C("TG", "Togo"), C("TK", "Tokelau"), C("TO", "Tonga"), C("TT", "Trinidad and Tobago"),
            C("TN", "Tunisia"), C("TR", "Türkiye"), C("TM", "Turkmenistan"), C("TC", "Turks and Caicos Islands"),
            C("TV", "Tuvalu"), C("UG", "Uganda"), C("UA", "Ukraine"), C("AE", "United Arab Emirates"),
            C("GB", "United Kingdom"), C("US", "United States"), C("UY", "Uruguay"), C("UZ", "Uzbekistan"),
            C("VU", "Vanuatu"), C("VA", "Vatican City"), C("VE", "Venezuela"), C("VN", "Viet Nam"),
            C("VG", "Virgin Islands (British)"), C("VI", "Virgin Islands (U.S.)"), C("WF", "Wallis and Futuna"),
            C("EH", "Western Sahara"), C("YE", "Yemen"), C("ZM", "Zambia"), C("ZW", "Zimbabwe"),
        };
    }
}
