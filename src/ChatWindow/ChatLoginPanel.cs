/*
 * Hosts an email and one-time-code login flow inside the chat window as a panel whose content is
 * chosen by a state value. Each step sets _currentState and calls BuildStateUI, which throws away
 * the whole layout and builds a new one. That rebuild reassigns the label, text box and button
 * fields that later handlers, SetLoading and the theme handler act on. Async handlers call
 * AuthenticationApiClient in a fixed order: check the email, collect a name when the server asks
 * for it, request a code, then verify it with SetupAsync. A returned API key is passed out through
 * LoginSuccess. Construction sets a global login-active flag and subscribes to theme changes, and
 * DisposeResources must be called to undo both, stop the countdown and dispose the client.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.Utils;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Panel-based login/setup component that stays within the main chat window.
    /// </summary>
    public class ChatLoginPanel : Panel
    {
        /// <summary>
        /// Selects which Build*UI method BuildStateUI runs. Every transition writes this field
        /// first and then rebuilds.
        /// </summary>
        private LoginDialogState _currentState;
        /// <summary>
        /// Set only after the address passes validation in OnSendOtpClick. Later states reuse it
        /// for display and for the code and setup requests, because their rebuilt views no longer
        /// contain the email box.
        /// </summary>
        private string _email;
        /// <summary>
        /// Full lifetime of the current code in seconds, as reported by RequestOtpAsync. It seeds
        /// _secondsRemaining whenever a code is sent.
        /// </summary>
        private int _otpExpiresInSeconds;
        /// <summary>
        /// Seeded by a successful code request and overwritten by the server's count after a failed
        /// verification. It is only displayed and compared with zero here, never decremented
        /// locally.
        /// </summary>
        private int _remainingAttempts;
        /// <summary>
        /// Chooses between the "create" and "complete" wording in the profile and success views.
        /// </summary>
        private bool _isNewUser;
        /// <summary>
        /// Filled from the setup response. The success view greets the user only when it is
        /// non-null.
        /// </summary>
        private GrasshopperUserInfo _userInfo;
        /// <summary>
        /// The name fields stay null until the profile step stores them, and Change email clears
        /// them again. They are sent unchanged with the setup request, so an existing complete
        /// account sends nulls.
        /// </summary>
        private string _firstName;
        private string _lastName;

        /// <summary>
        /// Recreated on every BuildStateUI call. The Build*UI methods add to it, so they may only
        /// run after it has been replaced.
        /// </summary>
        private DynamicLayout _contentLayout;
        private Label _titleLabel;
        private Label _messageLabel;
        private TextBox _emailTextBox;
        private TextBox _otpTextBox;
        private TextBox _firstNameTextBox;
        private TextBox _lastNameTextBox;
        /// <summary>
        /// Both fields are custom-drawn Drawables rather than Buttons. They point at whatever the
        /// latest build created. States without a secondary button leave _secondaryButton
        /// untouched.
        /// </summary>
        private Drawable _primaryButton;
        private Drawable _secondaryButton;
        private Label _errorLabel;
        private Label _countdownLabel;
        /// <summary>
        /// Runs only while the code view is shown. StartCountdownTimer and StopCountdownTimer are
        /// the only places that create or release it.
        /// </summary>
        private UITimer _countdownTimer;
        /// <summary>
        /// Counts down once per timer tick. A rebuild of the code view continues from this value,
        /// and only a newly sent code resets it to the full expiry.
        /// </summary>
        private int _secondsRemaining;
        /// <summary>
        /// Created in the constructor. DisposeResources disposes it and sets it to null.
        /// </summary>
        private AuthenticationApiClient _apiClient;
        /// <summary>
        /// Checked right after each await. A response that arrives after DisposeResources then
        /// returns early instead of rebuilding a detached panel.
        /// </summary>
        private bool _isDisposed;

        // Theme colors from centralized ChatTheme
        private static ChatThemeColors Theme => ChatThemeManager.Instance.Colors;

        // Layout constants
        private const int CONTENT_PADDING = 20;
        /// <summary>
        /// Shared by the drawable size and the paint code, so the rounded rectangle and the
        /// vertical text centering always match the control height.
        /// </summary>
        private const int STYLED_BUTTON_HEIGHT = 28;

        /// <summary>
        /// Tag object for styled buttons to track state (hover, enabled).
        /// </summary>
        private class StyledButtonState
        {
            /// <summary>
            /// Toggled by the MouseEnter and MouseLeave handlers. It selects the hover color in
            /// Paint.
            /// </summary>
            public bool IsHovered { get; set; }
            /// <summary>
            /// Defaults to true, so a new button can be clicked until SetLoading disables it.
            /// </summary>
            public bool IsEnabled { get; set; } = true;
            /// <summary>
            /// Starts as the caption passed to CreateStyledButton. SetStyledButtonText replaces it,
            /// for example with "Checking..." while a request runs.
            /// </summary>
            public string Text { get; set; }
        }

        // Platform font used by all styled buttons — checked once at class init.
        private static readonly bool IsWindows = PlatformHelper.IsWindows;
        /// <summary>
        /// One font is used for both measuring and drawing, so the centering math matches the
        /// rendered text.
        /// </summary>
        private static readonly Font StyledButtonFont = new Font(SystemFont.Default, 9);

        /// <summary>
        /// Event raised when login succeeds and API key is saved.
        /// </summary>
        public event EventHandler<string> LoginSuccess;

        /// <summary>
        /// Event raised when the panel is closed without login (e.g., "Back to Chat" clicked).
        /// </summary>
        public event EventHandler BackToChat;

        /// <summary>
        /// Event raised when the user clicks "Send Feedback" to submit a bug report.
        /// </summary>
        public event EventHandler FeedbackRequested;

        /// <summary>
        /// When showAlreadyConfigured is true, the panel opens on the "API Key Found" view instead
        /// of the email form.
        /// </summary>
        public ChatLoginPanel(bool showAlreadyConfigured = false)
        {
            BackgroundColor = Theme.PanelBackground;
            _currentState = showAlreadyConfigured ? LoginDialogState.AlreadyConfigured : LoginDialogState.Email;
            // The client lives as long as the panel and is shared by every request in the flow.
            _apiClient = new AuthenticationApiClient();

            // Block user message sending while login flow is active
            AuthenticationManager.Instance.IsLoginFlowActive = true;

            // The singleton's event keeps a reference to this panel until DisposeResources removes
            // the handler.
            ChatThemeManager.Instance.ThemeChanged += OnThemeChanged;

            BuildUI();
        }

        /// <summary>
        /// When Application.Instance is null, the null-conditional call skips the refresh entirely.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Must invoke on UI thread — theme changes can fire from any thread
            Application.Instance?.AsyncInvoke(() => ApplyThemeColors());
        }

        /// <summary>
        /// The null checks cover text boxes and labels whose state has never been built. Labels not
        /// held in fields, such as the attempts and email lines, keep their colors until the next
        /// rebuild.
        /// </summary>
        private void ApplyThemeColors()
        {
            var theme = Theme;

            // Update panel background
            BackgroundColor = theme.PanelBackground;

            // Update text boxes
            if (_emailTextBox != null)
            {
                _emailTextBox.TextColor = theme.InputText;
                _emailTextBox.BackgroundColor = theme.InputBackground;
            }
            if (_otpTextBox != null)
            {
                _otpTextBox.TextColor = theme.InputText;
                _otpTextBox.BackgroundColor = theme.InputBackground;
            }
            if (_firstNameTextBox != null)
            {
                _firstNameTextBox.TextColor = theme.InputText;
                _firstNameTextBox.BackgroundColor = theme.InputBackground;
            }
            if (_lastNameTextBox != null)
            {
                _lastNameTextBox.TextColor = theme.InputText;
                _lastNameTextBox.BackgroundColor = theme.InputBackground;
            }

            // Update labels
            if (_titleLabel != null)
                _titleLabel.TextColor = theme.PrimaryText;
            if (_messageLabel != null)
                _messageLabel.TextColor = theme.SecondaryText;
            if (_errorLabel != null)
                _errorLabel.TextColor = theme.ErrorText;
            if (_countdownLabel != null)
                _countdownLabel.TextColor = theme.ModeIndicatorText;

            // Invalidate styled buttons to redraw with new theme colors
            _primaryButton?.Invalidate();
            // The button Paint handler reads Theme on every paint, so invalidating is enough to
            // recolor them.
            _secondaryButton?.Invalidate();
        }

        /// <summary>
        /// Builds the initial UI for the current state.
        /// </summary>
        private void BuildUI()
        {
            // The first build is the same as any later state change.
            BuildStateUI();
        }

        /// <summary>
        /// Builds the UI for the current state.
        /// </summary>
        private void BuildStateUI()
        {
            // Replacing Content discards every control of the previous state. Any text typed into
            // old boxes is lost, which is why handlers copy values into fields such as _email
            // before they change state.
            var theme = Theme;

            // Create content layout with padding
            var mainLayout = new DynamicLayout
            {
                Padding = new Padding(CONTENT_PADDING, 12, CONTENT_PADDING, CONTENT_PADDING),
                Spacing = new Size(0, 0)
            };

            // Top bar with "Back to Chat" link (always shown) - button on left
            var backToChatLink = new LinkButton { Text = "← Back to Chat" };
            // The panel only raises the event here. It does not stop the timer or call
            // DisposeResources on this click.
            backToChatLink.Click += (s, e) => BackToChat?.Invoke(this, EventArgs.Empty);
            mainLayout.Add(backToChatLink);

            // Add some spacing after the link
            mainLayout.Add(new Panel { Height = 12 });

            // Content area
            _contentLayout = new DynamicLayout();
            _contentLayout.Spacing = new Size(0, 12);

            // A state with no case below leaves the content area empty, with only the back link
            // showing.
            switch (_currentState)
            {
                case LoginDialogState.Email:
                    BuildEmailUI();
                    break;
                case LoginDialogState.Otp:
                    BuildOtpUI();
                    break;
                case LoginDialogState.ProfileCompletion:
                    BuildProfileUI();
                    break;
                case LoginDialogState.AlreadyConfigured:
                    BuildAlreadyConfiguredUI();
                    break;
                case LoginDialogState.Success:
                    BuildSuccessUI();
                    break;
            }

            // Giving the content the remaining height lets each state's expanding spacer push its
            // button row to the bottom.
            mainLayout.Add(_contentLayout, yscale: true);
            Content = mainLayout;
        }

        /// <summary>
        /// Email input state UI.
        /// </summary>
        private void BuildEmailUI()
        {
            var theme = Theme;

            _titleLabel = new Label
            {
                Text = "Login / Signup",
                Font = new Font(SystemFont.Bold, 14),
                TextColor = theme.PrimaryText
            };
            _contentLayout.Add(_titleLabel);

            _messageLabel = new Label
            {
                Text = "Enter your email address to receive a verification code.",
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 10),
                TextColor = theme.SecondaryText
            };
            _contentLayout.Add(_messageLabel);

            // Email input
            var emailLayout = new DynamicLayout();
            emailLayout.Spacing = new Size(0, 4);

            var emailLabel = new Label { Text = "Email Address", TextColor = theme.PrimaryText };
            emailLayout.Add(emailLabel);

            _emailTextBox = new TextBox
            {
                PlaceholderText = "you@example.com",
                TextColor = theme.InputText,
                BackgroundColor = theme.InputBackground
            };
            // The handlers ignore their sender and args, so Enter can call them with nulls. This
            // gives the same path as clicking Send Code.
            _emailTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter)
                    OnSendOtpClick(null, null);
            };
            emailLayout.Add(_emailTextBox);

            _contentLayout.Add(emailLayout);

            // Error label
            _errorLabel = new Label
            {
                Text = "",
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 9),
                TextColor = theme.ErrorText
            };
            // Each state builds its own error label. ShowError writes only to the label of the
            // view currently shown.
            _contentLayout.Add(_errorLabel);

            // Spacer
            _contentLayout.Add(null, yscale: true);

            // Buttons - wrap in a group to ensure they stay together
            var buttonGroup = CreateButtonLayout();
            _primaryButton = CreateStyledButton("Send Code", isPrimary: true, width: 90, onClick: () => OnSendOtpClick(null, null));
            // A null control with scaling set becomes an expanding spacer that pushes the button
            // to the right edge.
            buttonGroup.Add(null, true);
            buttonGroup.Add(_primaryButton);
            // Closes the horizontal row that CreateButtonLayout opened. Without it the row would
            // stay open.
            buttonGroup.EndHorizontal();
            _contentLayout.Add(buttonGroup);
        }

        /// <summary>
        /// OTP input state UI.
        /// </summary>
        private void BuildOtpUI()
        {
            var theme = Theme;

            _titleLabel = new Label
            {
                Text = "Enter Verification Code",
                Font = new Font(SystemFont.Bold, 14),
                TextColor = theme.PrimaryText
            };
            _contentLayout.Add(_titleLabel);

            var emailLabel = new Label
            {
                Text = "Code sent to: " + _email,
                Font = new Font(SystemFont.Default, 10),
                TextColor = theme.SecondaryText
            };
            _contentLayout.Add(emailLabel);

            // OTP input
            var otpLayout = new DynamicLayout();
            otpLayout.Spacing = new Size(0, 4);

            var otpLabel = new Label { Text = "6-digit Code", TextColor = theme.PrimaryText };
            otpLayout.Add(otpLabel);

            // MaxLength matches the six-character check in OnVerifyOtpClick. The placeholder only
            // shows the expected format.
            _otpTextBox = new TextBox
            {
                PlaceholderText = "123456",
                Width = 150,
                MaxLength = 6,
                TextColor = theme.InputText,
                BackgroundColor = theme.InputBackground
            };
            _otpTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter)
                    OnVerifyOtpClick(null, null);
            };
            otpLayout.Add(_otpTextBox);

            _contentLayout.Add(otpLayout);

            // Timer and attempts info
            var infoLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = CONTENT_PADDING
            };

            // Shows the value at build time. After a failed verification with 200 seconds left,
            // the rebuilt label reads "Code expires in 3:20" and counting carries on from there.
            _countdownLabel = new Label
            {
                Text = FormatCountdown(_secondsRemaining),
                Font = new Font(SystemFont.Default, 9),
                TextColor = theme.ModeIndicatorText
            };
            infoLayout.Items.Add(_countdownLabel);

            var attemptsLabel = new Label
            {
                Text = $"Attempts remaining: {_remainingAttempts}",
                Font = new Font(SystemFont.Default, 9),
                TextColor = theme.ModeIndicatorText
            };
            infoLayout.Items.Add(attemptsLabel);

            _contentLayout.Add(infoLayout);

            // Error label
            _errorLabel = new Label
            {
                Text = "",
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 9),
                TextColor = theme.ErrorText
            };
            _contentLayout.Add(_errorLabel);

            // Spacer
            _contentLayout.Add(null, yscale: true);

            // Buttons - "Change email" on left, "Resend" + "Verify" on right
            var buttonGroup = CreateButtonLayout();

            // Link button on left
            var changeEmailButton = new LinkButton { Text = "Change email" };
            // Goes back to the email form and clears the stored names. The code already sent is
            // simply abandoned.
            changeEmailButton.Click += OnBackToEmailClick;
            buttonGroup.Add(changeEmailButton);

            // Spacer to push right buttons to the right
            buttonGroup.Add(null, true);

            // Resend + Verify buttons together on right
            _secondaryButton = CreateStyledButton("Resend", isPrimary: false, width: 75, onClick: () => OnResendOtpClick(null, null));
            buttonGroup.Add(_secondaryButton);

            _primaryButton = CreateStyledButton("Verify", isPrimary: true, width: 75, onClick: () => OnVerifyOtpClick(null, null));
            buttonGroup.Add(_primaryButton);

            buttonGroup.EndHorizontal();
            // After this row is added, the build starts the countdown. Every rebuild of this view
            // therefore restarts the timer from _secondsRemaining.
            _contentLayout.Add(buttonGroup);

            // Start countdown timer
            StartCountdownTimer();
        }

        /// <summary>
        /// Profile completion state UI.
        /// </summary>
        private void BuildProfileUI()
        {
            var theme = Theme;

            // _isNewUser is true only when the email check found no account. An existing account
            // that needs profile data gets the "complete" wording.
            string title = _isNewUser ? "Create Your Account" : "Complete Your Profile";
            string message = _isNewUser
                ? "Please enter your name to create your account. We'll then send a verification code to your email."
                : "Please enter your name to complete your profile.";

            _titleLabel = new Label
            {
                Text = title,
                Font = new Font(SystemFont.Bold, 14),
                TextColor = theme.PrimaryText
            };
            _contentLayout.Add(_titleLabel);

            var emailLabel = new Label
            {
                Text = $"Email: {_email}",
                Font = new Font(SystemFont.Default, 10),
                TextColor = theme.SecondaryText
            };
            _contentLayout.Add(emailLabel);

            _messageLabel = new Label
            {
                Text = message,
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 10),
                TextColor = theme.SecondaryText
            };
            _contentLayout.Add(_messageLabel);

            // First name input
            var firstNameLayout = new DynamicLayout();
            firstNameLayout.Spacing = new Size(0, 4);

            var firstNameLabel = new Label { Text = "First Name", TextColor = theme.PrimaryText };
            firstNameLayout.Add(firstNameLabel);

            // Only the last-name box submits on Enter. Enter in the first-name box does nothing.
            _firstNameTextBox = new TextBox
            {
                PlaceholderText = "John",
                TextColor = theme.InputText,
                BackgroundColor = theme.InputBackground
            };
            firstNameLayout.Add(_firstNameTextBox);

            _contentLayout.Add(firstNameLayout);

            // Last name input
            var lastNameLayout = new DynamicLayout();
            lastNameLayout.Spacing = new Size(0, 4);

            var lastNameLabel = new Label { Text = "Last Name", TextColor = theme.PrimaryText };
            lastNameLayout.Add(lastNameLabel);

            _lastNameTextBox = new TextBox
            {
                PlaceholderText = "Doe",
                TextColor = theme.InputText,
                BackgroundColor = theme.InputBackground
            };
            _lastNameTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter)
                    OnCompleteProfileClick(null, null);
            };
            lastNameLayout.Add(_lastNameTextBox);

            _contentLayout.Add(lastNameLayout);

            // Error label
            _errorLabel = new Label
            {
                Text = "",
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 9),
                TextColor = theme.ErrorText
            };
            _contentLayout.Add(_errorLabel);

            // Spacer
            _contentLayout.Add(null, yscale: true);

            // Buttons - wrap in a group to ensure they stay together
            var buttonGroup = CreateButtonLayout();

            var changeEmailButton = new LinkButton { Text = "Change email" };
            changeEmailButton.Click += OnBackToEmailClick;
            buttonGroup.Add(changeEmailButton);

            buttonGroup.Add(null, true);

            // Continue stores the names and sends the code. The names reach the server only later,
            // together with the code in the setup request.
            _primaryButton = CreateStyledButton("Continue", isPrimary: true, width: 90, onClick: () => OnCompleteProfileClick(null, null));
            buttonGroup.Add(_primaryButton);

            buttonGroup.EndHorizontal();
            _contentLayout.Add(buttonGroup);
        }

        /// <summary>
        /// Already configured state UI.
        /// </summary>
        private void BuildAlreadyConfiguredUI()
        {
            var theme = Theme;

            _titleLabel = new Label
            {
                Text = "Already Configured",
                Font = new Font(SystemFont.Bold, 14),
                TextColor = theme.PrimaryText
            };
            _contentLayout.Add(_titleLabel);

            // Center the content
            var centerLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            var configuredLabel = new Label
            {
                Text = "API Key Found",
                Font = new Font(SystemFont.Default, 11),
                TextColor = theme.SuccessText
            };
            centerLayout.Items.Add(configuredLabel);

            var messageLabel = new Label
            {
                Text = "An API key is configured on this machine.\nIf it is not working, please re-authenticate.",
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 10),
                TextColor = theme.SecondaryText
            };
            centerLayout.Items.Add(messageLabel);

            _contentLayout.Add(centerLayout);

            // Spacer
            _contentLayout.Add(null, yscale: true);

            // Buttons - wrap in a group to ensure they stay together
            var buttonGroup = CreateButtonLayout();

            // Feedback button is secondary — wider on macOS.
            _secondaryButton = CreateStyledButton(
                "Send Feedback", isPrimary: false,
                width: PlatformHelper.IsMacOS ? 130 : 110,
                onClick: () => FeedbackRequested?.Invoke(this, EventArgs.Empty));
            // The panel only raises FeedbackRequested. It stays on this view and does nothing else
            // with the click.
            buttonGroup.Add(_secondaryButton);

            buttonGroup.Add(null, true);

            // Re-authenticating just switches to the email form. This class neither reads nor
            // removes the existing key.
            _primaryButton = CreateStyledButton(
                "Re-authenticate", isPrimary: true,
                width: PlatformHelper.IsMacOS ? 130 : 110,
                onClick: () => OnReauthenticateClick(null, null));
            buttonGroup.Add(_primaryButton);

            buttonGroup.EndHorizontal();
            _contentLayout.Add(buttonGroup);
        }

        /// <summary>
        /// Success state UI.
        /// </summary>
        private void BuildSuccessUI()
        {
            var theme = Theme;

            _titleLabel = new Label
            {
                Text = "Setup Complete!",
                Font = new Font(SystemFont.Bold, 14),
                TextColor = theme.PrimaryText
            };
            _contentLayout.Add(_titleLabel);

            var centerLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            var messageLabel = new Label
            {
                Text = _isNewUser
                    ? "Account created successfully!"
                    : "API key configured successfully!",
                Font = new Font(SystemFont.Default, 11),
                TextColor = theme.SuccessText
            };
            centerLayout.Items.Add(messageLabel);

            // _userInfo comes from the setup response and may be null, in which case the welcome
            // line is left out.
            if (_userInfo != null)
            {
                var welcomeLabel = new Label
                {
                    Text = $"Welcome, {_userInfo.FirstName}!",
                    Font = new Font(SystemFont.Default, 10),
                    TextColor = theme.SecondaryText
                };
                centerLayout.Items.Add(welcomeLabel);
            }

            var instructionLabel = new Label
            {
                Text = "You can now use Ant commands.",
                Font = new Font(SystemFont.Default, 10),
                TextColor = theme.SecondaryText
            };
            centerLayout.Items.Add(instructionLabel);

            _contentLayout.Add(centerLayout);

            // Spacer
            _contentLayout.Add(null, yscale: true);

            // Button - wrap in group with spacer to right-align
            var buttonGroup = CreateButtonLayout();
            buttonGroup.Add(null, true); // spacer to push button right
            // Done raises the same event as the back link.
            _primaryButton = CreateStyledButton("Done", isPrimary: true, width: 90, onClick: () => BackToChat?.Invoke(this, EventArgs.Empty));
            buttonGroup.Add(_primaryButton);
            buttonGroup.EndHorizontal();
            _contentLayout.Add(buttonGroup);
        }

        #region Event Handlers

        private async void OnSendOtpClick(object sender, EventArgs e)
        {
            // _emailTextBox is null until the email view has been built, so the null-conditional
            // reads give null instead of throwing.
            var email = _emailTextBox?.Text?.Trim();

            if (string.IsNullOrWhiteSpace(email))
            {
                ShowError("Please enter your email address.");
                return;
            }

            if (!IsValidEmail(email))
            {
                ShowError("Please enter a valid email address.");
                return;
            }

            // Stored before the account check so that the profile and code views can show it and
            // later requests can send it.
            _email = email;

            // Check if user exists
            SetLoading(true, "Checking...");

            var checkResponse = await _apiClient.CheckEmailAsync(email);

            // Guard against disposal during async operation
            if (_isDisposed) return;

            // On failure the email form stays up. The server's message is shown under the input.
            if (!checkResponse.Success)
            {
                SetLoading(false);
                ShowError(checkResponse.Message);
                return;
            }

            // A missing account or an incomplete profile goes to the name form first, without
            // sending a code yet. The code is sent only when Continue is clicked there.
            if (!checkResponse.AccountExists || checkResponse.RequiresProfileCompletion)
            {
                // Need profile completion
                _isNewUser = !checkResponse.AccountExists;
                SetLoading(false);
                _currentState = LoginDialogState.ProfileCompletion;
                BuildStateUI();
                return;
            }

            // An existing, complete account skips the name form and gets a code straight away.
            _isNewUser = false;

            // Send OTP
            await SendOtpAndProceed();
        }

        /// <summary>
        /// Shared by three paths: an existing account on the email form, Continue on the profile
        /// form, and Resend. On success it resets the countdown to the full expiry and rebuilds the
        /// code view. For example, ExpiresInSeconds of 600 shows "Code expires in 10:00". On
        /// failure the current view stays and shows the server's message.
        /// </summary>
        private async Task SendOtpAndProceed()
        {
            SetLoading(true, "Sending code...");

            var response = await _apiClient.RequestOtpAsync(_email);

            // Guard against disposal during async operation
            if (_isDisposed) return;

            SetLoading(false);

            if (response.Success)
            {
                _otpExpiresInSeconds = response.ExpiresInSeconds;
                _remainingAttempts = response.RemainingAttempts;
                // A fresh code always restarts the countdown from its full lifetime, even when
                // this is a resend from the code view.
                _secondsRemaining = _otpExpiresInSeconds;
                _currentState = LoginDialogState.Otp;
                BuildStateUI();
            }
            else
            {
                ShowError(response.Message);
            }
        }

        private async void OnVerifyOtpClick(object sender, EventArgs e)
        {
            var otp = _otpTextBox?.Text?.Trim();

            // Only the length is checked, so any six characters are sent to the server.
            if (string.IsNullOrWhiteSpace(otp) || otp.Length != 6)
            {
                ShowError("Please enter the 6-digit code.");
                return;
            }

            SetLoading(true, "Verifying...");

            // The names are whatever the profile step stored, or null when that step was skipped.
            var request = new GrasshopperSetupRequest
            {
                Email = _email,
                Otp = otp,
                FirstName = _firstName,
                LastName = _lastName
            };

            var response = await _apiClient.SetupAsync(request);

            // Guard against disposal during async operation
            if (_isDisposed) return;

            SetLoading(false);

            if (response.Success)
            {
                // A successful setup can still ask for a profile. The panel then returns to the
                // name form, and Continue sends a new code.
                if (response.RequiresProfileCompletion)
                {
                    // Shouldn't happen at this stage, but handle it
                    _isNewUser = response.IsNewUser;
                    _userInfo = response.User;
                    _currentState = LoginDialogState.ProfileCompletion;
                    BuildStateUI();
                }
                else if (!string.IsNullOrEmpty(response.ApiKey))
                {
                    _isNewUser = response.IsNewUser;
                    _userInfo = response.User;

                    // Complete setup
                    CompleteSetup(response.ApiKey);
                }
                else
                {
                    ShowError("Unexpected response from server.");
                }
            }
            else
            {
                // Failed verification
                if (response.RemainingAttempts.HasValue)
                {
                    _remainingAttempts = response.RemainingAttempts.Value;
                    BuildStateUI(); // Rebuild to update attempts

                    // At zero attempts the message points the user to Resend and keeps that button
                    // enabled. With 2 attempts left and the message "Invalid code", the else
                    // branch shows "Invalid code (2 attempts remaining)".
                    if (_remainingAttempts <= 0)
                    {
                        ShowError("Too many failed attempts. Please request a new code.");
                        SetStyledButtonEnabled(_secondaryButton, true);
                    }
                    else
                    {
                        ShowError($"{response.Message} ({_remainingAttempts} attempts remaining)");
                    }
                }
                else
                {
                    // Without an attempts count the view is not rebuilt. The typed code and the
                    // running countdown stay as they are.
                    ShowError(response.Message);
                }
            }
        }

        private async void OnCompleteProfileClick(object sender, EventArgs e)
        {
            var firstName = _firstNameTextBox?.Text?.Trim();
            var lastName = _lastNameTextBox?.Text?.Trim();

            // Both names are trimmed and required, and each missing one gets its own message. The
            // first name is checked first.
            if (string.IsNullOrWhiteSpace(firstName))
            {
                ShowError("Please enter your first name.");
                return;
            }

            if (string.IsNullOrWhiteSpace(lastName))
            {
                ShowError("Please enter your last name.");
                return;
            }

            _firstName = firstName;
            _lastName = lastName;

            // The profile step always ends by requesting a code. Successful verification of that
            // code is what creates or completes the account.
            await SendOtpAndProceed();
        }

        private async void OnResendOtpClick(object sender, EventArgs e)
        {
            // The old countdown stops before the request. On success the rebuilt code view starts
            // a fresh one; on failure the countdown stays stopped.
            StopCountdownTimer();
            await SendOtpAndProceed();
        }

        private void OnBackToEmailClick(object sender, EventArgs e)
        {
            StopCountdownTimer();
            // Clears everything tied to the previous address. _email itself is overwritten on the
            // next send, and the new email box starts empty.
            _firstName = null;
            _lastName = null;
            _isNewUser = false;
            _currentState = LoginDialogState.Email;
            BuildStateUI();
        }

        private void OnReauthenticateClick(object sender, EventArgs e)
        {
            // Keeps the stored names and flags and only shows the email form.
            _currentState = LoginDialogState.Email;
            BuildStateUI();
        }

        private void CompleteSetup(string apiKey)
        {
            // Stops the countdown before leaving the code view, so no tick can write "Code
            // expired" into a detached label.
            StopCountdownTimer();
            _currentState = LoginDialogState.Success;
            BuildStateUI();

            // Raised after the success view is built. The panel passes the key on and keeps no
            // copy of it.
            LoginSuccess?.Invoke(this, apiKey);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The message stays until it is replaced or the view is rebuilt. Nothing here clears it on
        /// success.
        /// </summary>
        private void ShowError(string message)
        {
            if (_errorLabel != null)
            {
                _errorLabel.Text = message;
            }
        }

        /// <summary>
        /// Both buttons are disabled while a request runs, so a double click or Enter cannot start
        /// a second call. The primary caption is replaced only when loading with a message, and
        /// re-enabling leaves the caption as it is.
        /// </summary>
        private void SetLoading(bool isLoading, string message = null)
        {
            SetStyledButtonEnabled(_primaryButton, !isLoading);
            if (message != null && isLoading)
            {
                SetStyledButtonText(_primaryButton, message);
            }
            SetStyledButtonEnabled(_secondaryButton, !isLoading);
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Splits seconds into minutes and two-digit seconds. For example, 125 becomes "Code
        /// expires in 2:05" and 60 becomes "Code expires in 1:00".
        /// </summary>
        private string FormatCountdown(int seconds)
        {
            int minutes = seconds / 60;
            int secs = seconds % 60;
            return $"Code expires in {minutes}:{secs:D2}";
        }

        private void StartCountdownTimer()
        {
            // Stopping any existing timer first means a rebuilt code view never has two timers
            // decrementing the same counter.
            StopCountdownTimer();

            // Interval is in seconds, so the counter drops by one each second. Eto's UITimer
            // raises Elapsed on the UI thread, so the handler can update labels directly.
            _countdownTimer = new UITimer { Interval = 1.0 };
            _countdownTimer.Elapsed += (s, e) =>
            {
                _secondsRemaining--;

                // Starting from 3, the first two ticks show "0:02" and "0:01". The third tick
                // reaches 0, stops the timer, marks the label expired and shows the error. The
                // Verify button itself stays enabled.
                if (_secondsRemaining <= 0)
                {
                    StopCountdownTimer();
                    if (_countdownLabel != null)
                    {
                        _countdownLabel.Text = "Code expired";
                        _countdownLabel.TextColor = Theme.ErrorText;
                    }
                    ShowError("Code has expired. Please request a new one.");
                }
                else
                {
                    if (_countdownLabel != null)
                    {
                        _countdownLabel.Text = FormatCountdown(_secondsRemaining);
                    }
                }
            };

            _countdownTimer.Start();
        }

        private void StopCountdownTimer()
        {
            // When no timer exists this does nothing, so repeated calls from several paths are
            // harmless.
            if (_countdownTimer != null)
            {
                _countdownTimer.Stop();
                _countdownTimer.Dispose();
                _countdownTimer = null;
            }
        }

        /// <summary>
        /// Creates a DynamicLayout for horizontal button groups.
        /// </summary>
        private DynamicLayout CreateButtonLayout()
        {
            // The row is left open for the caller to fill, and the caller must finish it with
            // EndHorizontal.
            var layout = new DynamicLayout { Spacing = new Size(10, 0) };
            layout.BeginHorizontal();
            return layout;
        }

        /// <summary>
        /// Creates a styled button with proper rendering for both Windows and macOS.
        /// </summary>
        private Drawable CreateStyledButton(string text, bool isPrimary, int width, Action onClick)
        {
            // The button's look and behavior live entirely in these handlers. Its mutable state
            // sits in Tag, so the static setters can change it without the closure.
            var drawable = new Drawable
            {
                Size = new Size(width, STYLED_BUTTON_HEIGHT),
                Cursor = Cursors.Pointer,
                Tag = new StyledButtonState { IsEnabled = true, Text = text }
            };

            drawable.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.AntiAlias = true;

                var theme = Theme;
                // State is read at paint time rather than captured, so SetStyledButtonEnabled and
                // SetStyledButtonText take effect on the next repaint.
                var state = drawable.Tag as StyledButtonState;
                bool enabled = state?.IsEnabled ?? true;
                bool isHovered = state?.IsHovered ?? false;
                var btnText = state?.Text ?? text;

                // Background
                Color bgColor;
                Color textColor;

                // The disabled style takes priority over hover. A disabled button under the
                // pointer still paints as disabled.
                if (!enabled)
                {
                    bgColor = theme.DisabledBackground;
                    textColor = theme.DisabledText;
                }
                else if (isPrimary)
                {
                    bgColor = isHovered ? theme.AccentPrimaryHover : theme.AccentPrimary;
                    textColor = theme.AccentText;
                }
                else
                {
                    bgColor = isHovered ? theme.SecondaryButtonHoverBackground : theme.SecondaryButtonBackground;
                    textColor = theme.SecondaryButtonText;
                }

                // Draw rounded rectangle
                var rect = new RectangleF(0, 0, width, STYLED_BUTTON_HEIGHT);
                using (var path = GraphicsPath.GetRoundRect(rect, 10))
                {
                    g.FillPath(bgColor, path);
                }

                // Draw text centered
                var textSize = g.MeasureString(StyledButtonFont, btnText);
                // Centering is rounded to whole pixels. With width 90 and text 40 wide, textX =
                // round(25) = 25. With text 14 high, textY = round(7) = 7, and Windows then moves
                // it up to 6.
                float textX = (float)Math.Round((width - textSize.Width) / 2);
                var textY = (float)Math.Round((STYLED_BUTTON_HEIGHT - textSize.Height) / 2);

                // Windows text rendering needs slight vertical adjustment
                if (IsWindows)
                    textY -= 1;

                g.DrawText(StyledButtonFont, textColor, textX, textY, btnText);
            };

            drawable.MouseDown += (s, e) =>
            {
                var state = drawable.Tag as StyledButtonState;
                // The action fires on press of the primary mouse button and only while enabled.
                // There is no keyboard handler, so these buttons cannot be activated from the
                // keyboard.
                if (e.Buttons == MouseButtons.Primary && (state?.IsEnabled ?? true))
                {
                    onClick?.Invoke();
                }
            };
            // Hover only changes the tag and forces a repaint. The color choice happens in Paint.
            drawable.MouseEnter += (s, e) => {
                var state = drawable.Tag as StyledButtonState;
                if (state != null) state.IsHovered = true;
                drawable.Invalidate();
            };
            drawable.MouseLeave += (s, e) => {
                var state = drawable.Tag as StyledButtonState;
                if (state != null) state.IsHovered = false;
                drawable.Invalidate();
            };

            return drawable;
        }

        /// <summary>
        /// Enables or disables a styled button.
        /// The Tag stores state so OnPaint can choose the correct style.
        /// </summary>
        private static void SetStyledButtonEnabled(Drawable drawable, bool enabled)
        {
            // Drawables without a StyledButtonState tag are ignored.
            if (drawable == null) return;
            if (drawable.Tag is StyledButtonState state)
            {
                state.IsEnabled = enabled;
                drawable.Invalidate();
            }
        }

        /// <summary>
        /// Updates the visible text on a styled button.
        /// </summary>
        private static void SetStyledButtonText(Drawable drawable, string text)
        {
            // The new text is drawn on the next paint, centered again by the Paint handler's
            // measurement.
            if (drawable == null) return;
            if (drawable.Tag is StyledButtonState state)
            {
                state.Text = text;
                drawable.Invalidate();
            }
        }

        #endregion

        #region Resource Management

        /// <summary>
        /// Releases managed resources. Call when the panel is removed from the window.
        /// </summary>
        public void DisposeResources()
        {
            // Set first so that any request still awaiting returns early once it completes.
            _isDisposed = true;
            // Nothing in this class calls this method. Until it runs, the theme singleton keeps
            // the panel referenced and the login-active flag stays set.
            ChatThemeManager.Instance.ThemeChanged -= OnThemeChanged;
            StopCountdownTimer();
            _apiClient?.Dispose();
            // After this, a handler that starts a new request would find no client, so the panel
            // should not be used again.
            _apiClient = null;

            // Unblock user message sending
            AuthenticationManager.Instance.IsLoginFlowActive = false;
        }

        #endregion
    }
}
