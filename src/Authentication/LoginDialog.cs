/*
 * Runs a borderless, modeless Eto form that signs a user in by email. The user enters an email,
 * the server account check either leads to a profile step or straight to a one-time code, and a
 * verified code ends on a success screen that passes an API key to the caller. Each step is a
 * value of _currentState; handlers change that value and call BuildStateUI, which clears the
 * content, rebuilds it and resizes the form, while values typed in earlier steps stay in fields
 * until the final setup request. The _callbackInvoked flag, read and set under _callbackLock, lets
 * only the first of the success, cancel, close or external-close paths run a caller callback.
 * Grasshopper document, canvas and host-window events are watched so the dialog closes with the
 * canvas and gives up topmost when the host window loses focus.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Utils;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Authentication
{
    /// <summary>
    /// Multi-step login/signup dialog for Ant authentication.
    /// </summary>
    public class LoginDialog : Form
    {
        /// <summary>
        /// Used for positioning, for its Disposed event, and to reach the host WinForms window
        /// whose focus drives the Topmost toggling.
        /// </summary>
        private readonly GH_Canvas _canvas;
        /// <summary>
        /// Receives the API key; it is invoked only from CompleteSetup, and only if no other
        /// callback path has set _callbackInvoked first.
        /// </summary>
        private readonly Action<string> _onSuccess;
        /// <summary>
        /// Runs on Cancel, Escape, or a window close that no other path claimed first; an external
        /// close through CloseWithoutCallback never runs it.
        /// </summary>
        private readonly Action _onCancel;

        // State
        private LoginDialogState _currentState;
        /// <summary>
        /// Trimmed, validated address from the email step; it is reused for the code request, the
        /// setup request and the labels of the later steps.
        /// </summary>
        private string _email;
        /// <summary>
        /// Validity of the last code in seconds, taken from the RequestOtpAsync response and copied
        /// into _secondsRemaining each time a code is sent.
        /// </summary>
        private int _otpExpiresInSeconds;
        /// <summary>
        /// Shown on the code screen; overwritten by a failed verify only when that response carries
        /// a count.
        /// </summary>
        private int _remainingAttempts;
        /// <summary>
        /// True when the account check found no account, or when a setup response reports a new
        /// user; it selects the profile title and the success text.
        /// </summary>
        private bool _isNewUser;
        /// <summary>
        /// Set from the setup response; the success screen greets by its FirstName only when it is
        /// not null.
        /// </summary>
        private GrasshopperUserInfo _userInfo;
        /// <summary>
        /// Both names stay null until the profile step validates, so a user who skips that step
        /// sends null names with the verify request.
        /// </summary>
        private string _firstName;
        private string _lastName;
        /// <summary>
        /// When true, the profile step adds country, account type, VAT ID and terms, the verify
        /// request carries them, and the profile form grows from 380 to 540 pixels tall.
        /// </summary>
        private bool _requiresFullProfile;
        /// <summary>
        /// These four values are filled only on the full-profile path and are sent only while
        /// _requiresFullProfile is true.
        /// </summary>
        private string _country;
        private AccountTypeKind _accountType;
        private string _vatId;
        private bool _acceptTerms;
        /// <summary>
        /// The links open these addresses only when they are non-empty; otherwise clicking the link
        /// does nothing.
        /// </summary>
        private string _termsUrl;
        private string _privacyUrl;

        // UI Components
        private DynamicLayout _contentLayout;
        /// <summary>
        /// Each control field is reassigned whenever a state that builds it is rebuilt. A field
        /// that the current state does not rebuild still points at a control from an earlier state.
        /// </summary>
        private Label _titleLabel;
        private Label _messageLabel;
        private TextBox _emailTextBox;
        private TextBox _otpTextBox;
        private TextBox _firstNameTextBox;
        private TextBox _lastNameTextBox;
        private DropDown _countryDropDown;
        private DropDown _accountTypeDropDown;
        private TextBox _vatIdTextBox;
        private CheckBox _acceptTermsCheckBox;
        private Button _primaryButton;
        private Button _secondaryButton;
        /// <summary>
        /// Every state except AlreadyConfigured and Success builds a fresh, empty error label, so a
        /// message shown before a rebuild is lost.
        /// </summary>
        private Label _errorLabel;
        private Label _countdownLabel;
        /// <summary>
        /// Null means no countdown is running; StartCountdownTimer creates it and
        /// StopCountdownTimer stops, disposes and clears it.
        /// </summary>
        private UITimer _countdownTimer;
        /// <summary>
        /// Seconds left on the current code; it is reset only when a code is sent, so rebuilding
        /// the code screen continues from the current value.
        /// </summary>
        private int _secondsRemaining;

        // API Client
        private AuthenticationApiClient _apiClient;

        // Grasshopper parent form for focus management
        private System.Windows.Forms.Form _grasshopperForm;

        // Drag functionality
        private Drawable _dragHandle;
        /// <summary>
        /// Drag state shared by the handle's mouse handlers; the start point is in the handle's own
        /// coordinates.
        /// </summary>
        private bool _isDragging;
        private PointF _dragStartPoint;

        // Form dimensions
        private const int FORM_WIDTH = 400;
        /// <summary>
        /// The min height is used for the AlreadyConfigured and Success states, and every computed
        /// height is capped at the max.
        /// </summary>
        private const int FORM_MIN_HEIGHT = 250;
        private const int FORM_MAX_HEIGHT = 560;
        /// <summary>
        /// The three grip dots are drawn at y 6 with size 4, inside this 16-pixel strip.
        /// </summary>
        private const int DRAG_HANDLE_HEIGHT = 16;

        // Callback protection - ensure callback only called once
        private bool _callbackInvoked = false;
        /// <summary>
        /// The check and the set happen inside one lock, so two paths racing to finish cannot both
        /// pass; whichever sets the flag first decides which callback, if any, runs.
        /// </summary>
        private readonly object _callbackLock = new object();

        // Disposal protection
        private bool _isDisposed = false;

        /// <summary>
        /// Creates a new login dialog.
        /// </summary>
        /// <param name="canvas">The Grasshopper canvas to parent the form to.</param>
        /// <param name="onSuccess">Callback when login is successful, with API key.</param>
        /// <param name="onCancel">Callback when login is cancelled.</param>
        /// <param name="showAlreadyConfigured">Whether to show already configured state first.</param>
        public LoginDialog(GH_Canvas canvas, Action<string> onSuccess, Action onCancel, bool showAlreadyConfigured = false)
        {
            _canvas = canvas;
            _onSuccess = onSuccess;
            _onCancel = onCancel;
            // The AlreadyConfigured screen offers Re-authenticate, which moves to the email step
            // without running any callback.
            _currentState = showAlreadyConfigured ? LoginDialogState.AlreadyConfigured : LoginDialogState.Email;
            // Disposed in UnsubscribeFromEvents, so no request can be made after the dialog has
            // begun to close.
            _apiClient = new AuthenticationApiClient();

            // Builds the first state's screen and wires the Closing and Escape handlers before any
            // external events can call in.
            InitializeUI();

            // Subscribe to Grasshopper events
            Instances.DocumentServer.DocumentRemoved += OnDocumentRemoved;
            // Both subscriptions are removed in UnsubscribeFromEvents, which runs from the Closing
            // handler and from CloseWithoutCallback.
            _canvas.Disposed += OnCanvasDisposed;

            // Subscribe to form activation for always-on-top behavior
            _grasshopperForm = _canvas.FindForm();
            // FindForm gives null when the canvas is not inside a WinForms form; topmost toggling
            // is then skipped and the window stays topmost.
            if (_grasshopperForm != null)
            {
                _grasshopperForm.Activated += OnGrasshopperFormActivated;
                _grasshopperForm.Deactivate += OnGrasshopperFormDeactivated;
            }
        }

        /// <summary>
        /// Builds the window chrome and the fixed layout: a drag strip on top and a padded panel
        /// whose DynamicLayout each state refills.
        /// </summary>
        private void InitializeUI()
        {
            // Form properties
            Title = "Ant - Login / Signup";
            Minimizable = false;
            Maximizable = false;
            Resizable = false;
            ShowInTaskbar = false;
            // There is no system title bar, so the drag handle added below is the only way to move
            // the window.
            WindowStyle = WindowStyle.None;
            Topmost = true;

            // Set initial size
            Size = new Size(FORM_WIDTH, FORM_MIN_HEIGHT);

            // Windows-only: white background for the borderless window
            if (PlatformHelper.IsWindows)
            {
                BackgroundColor = Colors.White;
            }

            // Create main layout
            var mainLayout = new DynamicLayout();
            mainLayout.Padding = new Padding(0);
            mainLayout.Spacing = new Size(0, 0);

            // Add drag handle at the top
            _dragHandle = CreateDragHandle();
            // Added first, so it always sits above the state content.
            mainLayout.Add(_dragHandle);

            // Add content panel
            var contentPanel = new Panel
            {
                Padding = new Padding(20, 12, 20, 20)
            };

            _contentLayout = new DynamicLayout();
            _contentLayout.Spacing = new Size(0, 12);
            contentPanel.Content = _contentLayout;

            // The third argument makes the content panel take the remaining vertical space below
            // the handle.
            mainLayout.Add(contentPanel, null, true);

            // Content must be set before BuildStateUI, because that method detaches and reattaches
            // Content and would otherwise reattach null.
            Content = mainLayout;

            // Initialize the current state
            BuildStateUI();

            // Handle form closing
            Closing += (s, e) =>
            {
                // Unsubscribe from events to prevent memory leaks
                UnsubscribeFromEvents();

                // Closing fires for every close, including the Close calls made after a callback
                // already ran. The flag limits this to closes that no other path claimed, such as
                // a close from the system. UnsubscribeFromEvents above still runs on every close.
                lock (_callbackLock)
                {
                    if (_callbackInvoked) return;
                    _callbackInvoked = true;
                }
                _onCancel?.Invoke();
            };

            // Handle escape key to close
            KeyDown += (s, e) =>
            {
                // Escape claims the flag and runs cancel before Close, so the Closing handler that
                // follows finds the flag set and does not run cancel again.
                if (e.Key == Keys.Escape)
                {
                    lock (_callbackLock)
                    {
                        if (_callbackInvoked) return;
                        _callbackInvoked = true;
                    }
                    _onCancel?.Invoke();
                    Close();
                }
            };
        }

        /// <summary>
        /// Rebuilds the whole screen for _currentState. Any handler that changes the state must
        /// call this to show the new screen, and a rebuild also resets the error label and restarts
        /// the timer on the code screen.
        /// </summary>
        private void BuildStateUI()
        {
            // Clearing drops the previous state's controls; the Build methods create new ones and
            // reassign the control fields.
            _contentLayout.Clear();

            // The switch has no default, so an unlisted state leaves the content empty.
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

            // Update form size based on content
            UpdateFormSize();

            // Force UI refresh - some platforms can be slow to re-layout
            var mainContent = Content;
            // AsyncInvoke queues the reattach, so the form has no content until the UI loop runs
            // the queued call; code that reads Content in that gap gets null.
            Content = null;
            Application.Instance.AsyncInvoke(() =>
            {
                Content = mainContent;
            });
        }

        /// <summary>
        /// The email step: a text box whose Enter key and Send Code button both call
        /// OnSendOtpClick, plus Cancel.
        /// </summary>
        private void BuildEmailUI()
        {
            // Title
            _titleLabel = new Label
            {
                Text = "Login / Signup",
                Font = new Font(SystemFont.Bold, 14)
            };
            if (PlatformHelper.IsWindows) _titleLabel.TextColor = Colors.Black; // Windows only
            _contentLayout.Add(_titleLabel);

            // Message
            _messageLabel = new Label
            {
                Text = "Enter your email address to receive a verification code.",
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 10)
            };
            if (PlatformHelper.IsWindows) _messageLabel.TextColor = Color.FromArgb(80, 80, 80); // Windows only
            _contentLayout.Add(_messageLabel);

            // Email input
            var emailLayout = new DynamicLayout();
            emailLayout.Spacing = new Size(0, 4);
            var emailLabel = new Label { Text = "Email Address" };
            if (PlatformHelper.IsWindows) emailLabel.TextColor = Colors.Black; // Windows only
            emailLayout.Add(emailLabel);
            _emailTextBox = new TextBox
            {
                PlaceholderText = "you@example.com",
                Width = 350
            };
            // Enter calls the same handler as the button; that handler ignores its sender and
            // arguments, so nulls are passed.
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
                TextColor = Colors.Red,
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 9)
            };
            _contentLayout.Add(_errorLabel);

            // Spacer
            _contentLayout.Add(null, null, true);

            // Buttons
            var buttonLayout = CreateButtonLayout();

            // Cancel sits in the secondary slot, so SetLoading disables it during the account
            // check as well.
            _secondaryButton = new Button { Text = "Cancel", Width = 70, Height = 28 };
            _secondaryButton.Click += OnCancelClick;

            _primaryButton = new Button { Text = "Send Code", Width = 90, Height = 28 };
            _primaryButton.Click += OnSendOtpClick;

            // The spacer stretches horizontally and pushes the two buttons to the right edge.
            buttonLayout.Add(null, true);  // Right-align buttons
            buttonLayout.Add(_secondaryButton);
            buttonLayout.Add(_primaryButton);

            // Closes the row that CreateButtonLayout opened; the layout is added to the content
            // only after that.
            buttonLayout.EndHorizontal();
            _contentLayout.Add(buttonLayout);
        }

        /// <summary>
        /// The code step. It reads _email, _secondsRemaining and _remainingAttempts as set by
        /// SendOtpAndProceed or by a failed verify, and it starts the countdown as its last step.
        /// </summary>
        private void BuildOtpUI()
        {
            // Title
            _titleLabel = new Label
            {
                Text = "Enter Verification Code",
                Font = new Font(SystemFont.Bold, 14)
            };
            if (PlatformHelper.IsWindows) _titleLabel.TextColor = Colors.Black; // Windows only
            _contentLayout.Add(_titleLabel);

            // Email display
            var emailDisplayLabel = new Label
            {
                Text = $"Code sent to: {_email}",
                Font = new Font(SystemFont.Default, 10)
            };
            if (PlatformHelper.IsWindows) emailDisplayLabel.TextColor = Color.FromArgb(80, 80, 80); // Windows only
            _contentLayout.Add(emailDisplayLabel);

            // OTP input
            var otpLayout = new DynamicLayout();
            otpLayout.Spacing = new Size(0, 4);
            var otpLabel = new Label { Text = "6-digit Code" };
            if (PlatformHelper.IsWindows) otpLabel.TextColor = Colors.Black; // Windows only
            otpLayout.Add(otpLabel);
            // MaxLength only limits typing; OnVerifyOtpClick still requires exactly six characters
            // after trimming.
            _otpTextBox = new TextBox
            {
                PlaceholderText = "123456",
                Width = 150,
                MaxLength = 6
            };
            // Enter in the code box verifies, just like the Verify button.
            _otpTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter)
                    OnVerifyOtpClick(null, null);
            };
            otpLayout.Add(_otpTextBox);
            _contentLayout.Add(otpLayout);

            // Countdown and attempts
            var infoLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 20
            };

            // The starting text comes from _secondsRemaining; for example, 300 shows "Code expires
            // in 5:00". The timer started at the end of this method then counts down from that
            // value.
            _countdownLabel = new Label
            {
                Text = FormatCountdown(_secondsRemaining),
                Font = new Font(SystemFont.Default, 9)
            };
            if (PlatformHelper.IsWindows) _countdownLabel.TextColor = Color.FromArgb(100, 100, 100); // Windows only
            infoLayout.Items.Add(_countdownLabel);

            // This label is not kept in a field, so it changes only when the code screen is
            // rebuilt, as OnVerifyOtpClick does after a failed attempt.
            var attemptsLabel = new Label
            {
                Text = $"Attempts remaining: {_remainingAttempts}",
                Font = new Font(SystemFont.Default, 9)
            };
            if (PlatformHelper.IsWindows) attemptsLabel.TextColor = Color.FromArgb(100, 100, 100); // Windows only
            infoLayout.Items.Add(attemptsLabel);

            _contentLayout.Add(infoLayout);

            // Error label
            _errorLabel = new Label
            {
                Text = "",
                TextColor = Colors.Red,
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 9)
            };
            _contentLayout.Add(_errorLabel);

            // Spacer
            _contentLayout.Add(null, null, true);

            // Buttons
            var buttonLayout = CreateButtonLayout();

            // Returns to the email step, clearing the names and flags, as described on
            // OnBackToEmailClick.
            var backButton = new LinkButton { Text = "Change email" };
            backButton.Click += OnBackToEmailClick;
            buttonLayout.Add(backButton);

            buttonLayout.Add(null, true);

            // Resend sits in the secondary slot, so SetLoading also disables it while a request is
            // in progress.
            _secondaryButton = new Button { Text = "Resend", Width = 70, Height = 28 };
            _secondaryButton.Click += OnResendOtpClick;

            _primaryButton = new Button { Text = "Verify", Width = 70, Height = 28 };
            _primaryButton.Click += OnVerifyOtpClick;

            buttonLayout.Add(_secondaryButton);
            buttonLayout.Add(_primaryButton);

            buttonLayout.EndHorizontal();
            _contentLayout.Add(buttonLayout);

            // Start countdown timer
            StartCountdownTimer();
        }

        /// <summary>
        /// Reached before any code is sent, for both new accounts and existing accounts with an
        /// incomplete profile. The names collected here, and the full profile when the server asks
        /// for it, travel later with the verify request.
        /// </summary>
        private void BuildProfileUI()
        {
            // Title
            _titleLabel = new Label
            {
                Text = _isNewUser ? "Create Your Account" : "Complete Your Profile",
                Font = new Font(SystemFont.Bold, 14)
            };
            // The title and message depend on flags set by the account check or a setup response,
            // so those flags must be set before this state is built.
            if (PlatformHelper.IsWindows) _titleLabel.TextColor = Colors.Black; // Windows only
            _contentLayout.Add(_titleLabel);

            // Email display
            var emailDisplayLabel = new Label
            {
                Text = $"Email: {_email}",
                Font = new Font(SystemFont.Default, 10)
            };
            if (PlatformHelper.IsWindows) emailDisplayLabel.TextColor = Color.FromArgb(80, 80, 80); // Windows only
            _contentLayout.Add(emailDisplayLabel);

            // Message
            _messageLabel = new Label
            {
                Text = _requiresFullProfile
                    ? "Please complete your account details to continue using Ant."
                    : _isNewUser
                    ? "Please enter your name to create your account. We'll then send a verification code to your email."
                    : "Please enter your name to complete your profile.",
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 10)
            };
            if (PlatformHelper.IsWindows) _messageLabel.TextColor = Color.FromArgb(80, 80, 80); // Windows only
            _contentLayout.Add(_messageLabel);

            // First name
            var firstNameLayout = new DynamicLayout();
            firstNameLayout.Spacing = new Size(0, 4);
            var firstNameLabel = new Label { Text = "First Name" };
            if (PlatformHelper.IsWindows) firstNameLabel.TextColor = Colors.Black; // Windows only
            firstNameLayout.Add(firstNameLabel);
            // The first-name box has no Enter handler; only Enter in the last-name box submits the
            // form.
            _firstNameTextBox = new TextBox
            {
                PlaceholderText = "John",
                Width = 350
            };
            firstNameLayout.Add(_firstNameTextBox);
            _contentLayout.Add(firstNameLayout);

            // Last name
            var lastNameLayout = new DynamicLayout();
            lastNameLayout.Spacing = new Size(0, 4);
            var lastNameLabel = new Label { Text = "Last Name" };
            if (PlatformHelper.IsWindows) lastNameLabel.TextColor = Colors.Black; // Windows only
            lastNameLayout.Add(lastNameLabel);
            _lastNameTextBox = new TextBox
            {
                PlaceholderText = "Doe",
                Width = 350
            };
            // Enter submits the profile through the same handler as Continue, which runs every
            // validation.
            _lastNameTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter)
                    OnCompleteProfileClick(null, null);
            };
            lastNameLayout.Add(_lastNameTextBox);
            _contentLayout.Add(lastNameLayout);

            // The full profile (RequiresFullProfile): country, account type with a VAT ID for a
            // business, and the terms.
            if (_requiresFullProfile)
            {
                var countryLayout = new DynamicLayout();
                countryLayout.Spacing = new Size(0, 4);
                var countryLabel = new Label { Text = "Country" };
                if (PlatformHelper.IsWindows) countryLabel.TextColor = Colors.Black; // Windows only
                countryLayout.Add(countryLabel);
                _countryDropDown = new DropDown { Width = 350 };
                // Each entry shows its Name and uses its Code as the key, so SelectedKey later
                // gives the code that is stored in _country.
                foreach (var country in CountryList.All)
                    _countryDropDown.Items.Add(country.Name, country.Code);
                countryLayout.Add(_countryDropDown);
                _contentLayout.Add(countryLayout);

                var accountLayout = new DynamicLayout();
                accountLayout.Spacing = new Size(10, 4);
                var accountTypeLabel = new Label { Text = "Account Type" };
                var vatIdLabel = new Label { Text = "VAT ID" };
                if (PlatformHelper.IsWindows) accountTypeLabel.TextColor = vatIdLabel.TextColor = Colors.Black; // Windows only
                // The drop-down starts on the "personal" key, so account type always has a value,
                // while country has no default selection.
                _accountTypeDropDown = new DropDown { Width = 150 };
                _accountTypeDropDown.Items.Add("Personal", "personal");
                _accountTypeDropDown.Items.Add("Business", "business");
                _accountTypeDropDown.SelectedKey = "personal";
                _vatIdTextBox = new TextBox { PlaceholderText = "e.g. DE123456789", Width = 190 };
                // The VAT ID is shown for a business only.
                vatIdLabel.Visible = _vatIdTextBox.Visible = false;
                // The handler shows both VAT controls only for the "business" key. Since the
                // default is personal, they stay hidden until Business is picked.
                _accountTypeDropDown.SelectedIndexChanged += (s, e) =>
                    vatIdLabel.Visible = _vatIdTextBox.Visible = _accountTypeDropDown.SelectedKey == "business";
                accountLayout.AddRow(accountTypeLabel, vatIdLabel);
                accountLayout.AddRow(_accountTypeDropDown, _vatIdTextBox);
                _contentLayout.Add(accountLayout);

                // The check box text and the links are separate controls, so clicking a link opens
                // the page without ticking the box.
                _acceptTermsCheckBox = new CheckBox { Text = "I agree to the" };
                var termsLink = new LinkButton { Text = "Terms & Conditions" };
                // Opens the stored address with the platform default handler; an empty or null
                // address leaves the click without effect.
                termsLink.Click += (s, e) => { if (!string.IsNullOrEmpty(_termsUrl)) Application.Instance.Open(_termsUrl); };
                var privacyLink = new LinkButton { Text = "Privacy Policy" };
                privacyLink.Click += (s, e) => { if (!string.IsNullOrEmpty(_privacyUrl)) Application.Instance.Open(_privacyUrl); };
                _contentLayout.Add(new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Items = { _acceptTermsCheckBox, termsLink, new Label { Text = "and" }, privacyLink }
                });
            }

            // Error label
            _errorLabel = new Label
            {
                Text = "",
                TextColor = Colors.Red,
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 9)
            };
            _contentLayout.Add(_errorLabel);

            // Spacer
            _contentLayout.Add(null, null, true);

            // Buttons
            var buttonLayout = CreateButtonLayout();

            var backButton = new LinkButton { Text = "Change email" };
            backButton.Click += OnBackToEmailClick;
            buttonLayout.Add(backButton);

            buttonLayout.Add(null, true);

            // Continue validates the fields and only then asks the server to send a code, so the
            // profile is gathered before verification.
            _primaryButton = new Button { Text = "Continue", Width = 90, Height = 28 };
            _primaryButton.Click += OnCompleteProfileClick;

            buttonLayout.Add(_primaryButton);

            buttonLayout.EndHorizontal();
            _contentLayout.Add(buttonLayout);
        }

        /// <summary>
        /// Shown only when the constructor asked for it; it has no error label, and its Close
        /// button ends the dialog without running either callback.
        /// </summary>
        private void BuildAlreadyConfiguredUI()
        {
            // Title
            _titleLabel = new Label
            {
                Text = "Already Configured",
                Font = new Font(SystemFont.Bold, 14)
            };
            if (PlatformHelper.IsWindows) _titleLabel.TextColor = Colors.Black; // Windows only
            _contentLayout.Add(_titleLabel);

            // Message
            var messageStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            var statusLabel = new Label
            {
                Text = "API Key Found",
                Font = new Font(SystemFont.Default, 11)
            };
            if (PlatformHelper.IsWindows) statusLabel.TextColor = Color.FromArgb(34, 139, 34); // Windows only
            messageStack.Items.Add(statusLabel);

            var descLabel = new Label
            {
                Text = "An API key is configured on this machine.\nIf it is not working, please re-authenticate.",
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                Font = new Font(SystemFont.Default, 10)
            };
            if (PlatformHelper.IsWindows) descLabel.TextColor = Color.FromArgb(80, 80, 80); // Windows only
            messageStack.Items.Add(descLabel);

            _contentLayout.Add(messageStack);

            // Spacer
            _contentLayout.Add(null, null, true);

            // Buttons
            var buttonLayout = CreateButtonLayout();
            buttonLayout.Add(null, true);  // Right-align buttons

            // Wider on macOS so the longer caption fits the native button.
            _secondaryButton = new Button { Text = "Re-authenticate", Width = PlatformHelper.IsMacOS ? 130 : 100, Height = 28 };
            _secondaryButton.Click += OnReauthenticateClick;

            _primaryButton = new Button { Text = "Close", Width = 70, Height = 28 };
            _primaryButton.Click += OnCloseClick;

            buttonLayout.Add(_secondaryButton);
            buttonLayout.Add(_primaryButton);

            buttonLayout.EndHorizontal();
            _contentLayout.Add(buttonLayout);
        }

        /// <summary>
        /// The final screen, built by CompleteSetup before the success callback runs; the status
        /// text depends on _isNewUser from the setup response.
        /// </summary>
        private void BuildSuccessUI()
        {
            // Title
            _titleLabel = new Label
            {
                Text = "Setup Complete!",
                Font = new Font(SystemFont.Bold, 14)
            };
            if (PlatformHelper.IsWindows) _titleLabel.TextColor = Colors.Black; // Windows only
            _contentLayout.Add(_titleLabel);

            // Message
            var messageStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            var statusLabel = new Label
            {
                Text = _isNewUser ? "Account created successfully!" : "API key configured successfully!",
                Font = new Font(SystemFont.Default, 11)
            };
            if (PlatformHelper.IsWindows) statusLabel.TextColor = Color.FromArgb(34, 139, 34); // Windows only
            messageStack.Items.Add(statusLabel);

            // The greeting is left out when the setup response carried no user.
            if (_userInfo != null)
            {
                var greetingLabel = new Label
                {
                    Text = $"Welcome, {_userInfo.FirstName}!",
                    Font = new Font(SystemFont.Default, 10)
                };
                if (PlatformHelper.IsWindows) greetingLabel.TextColor = Color.FromArgb(80, 80, 80); // Windows only
                messageStack.Items.Add(greetingLabel);
            }

            var descLabel = new Label
            {
                Text = "You can now use Ant commands.",
                Font = new Font(SystemFont.Default, 10)
            };
            if (PlatformHelper.IsWindows) descLabel.TextColor = Color.FromArgb(80, 80, 80); // Windows only
            messageStack.Items.Add(descLabel);

            _contentLayout.Add(messageStack);

            // Spacer
            _contentLayout.Add(null, null, true);

            // Buttons
            var buttonLayout = CreateButtonLayout();
            buttonLayout.Add(null, true);

            // Done only closes, because CompleteSetup has already set the flag and run the success
            // callback.
            _primaryButton = new Button { Text = "Done", Width = 90, Height = 28 };
            _primaryButton.Click += OnSuccessCloseClick;

            buttonLayout.Add(_primaryButton);

            buttonLayout.EndHorizontal();
            _contentLayout.Add(buttonLayout);
        }

        /// <summary>
        /// Returns a layout with an open horizontal row; callers add their controls and must call
        /// EndHorizontal before adding the layout to the content.
        /// </summary>
        private DynamicLayout CreateButtonLayout()
        {
            var layout = new DynamicLayout();
            layout.Spacing = new Size(10, 0);
            layout.BeginHorizontal();
            return layout;
        }

        /// <summary>
        /// Heights are fixed per state rather than measured from content. For example, a full
        /// profile gives 540, a plain profile 380, and the code screen 320, all at a fixed width of
        /// 400.
        /// </summary>
        private void UpdateFormSize()
        {
            int height = _currentState switch
            {
                LoginDialogState.Email => 280,
                LoginDialogState.Otp => 320,
                LoginDialogState.ProfileCompletion => _requiresFullProfile ? 540 : 380,
                LoginDialogState.AlreadyConfigured => FORM_MIN_HEIGHT,
                LoginDialogState.Success => FORM_MIN_HEIGHT,
                _ => FORM_MIN_HEIGHT
            };

            // Heights are capped at FORM_MAX_HEIGHT. For example, a state set to 600 would get a
            // 560-pixel-tall form.
            Size = new Size(FORM_WIDTH, Math.Min(height, FORM_MAX_HEIGHT));
        }

        #region Event Handlers

        /// <summary>
        /// The email step handler. It validates the address, asks the server whether the account
        /// exists, then either switches to the profile step or sends a code straight away. As an
        /// async void event handler, an exception thrown by the API client is not caught here.
        /// </summary>
        private async void OnSendOtpClick(object sender, EventArgs e)
        {
            // The null-conditional reads give null when the box was never built, and the next
            // check reports that as empty input.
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

            // Stored before the server call, so a retry or a later step uses this address even if
            // the check fails.
            _email = email;
            SetLoading(true, "Checking...");

            // First, check if email exists
            var checkResponse = await _apiClient.CheckEmailAsync(email);

            // A failed check re-enables the buttons and shows the server message; the state stays
            // on email.
            if (!checkResponse.Success)
            {
                SetLoading(false);
                ShowError(checkResponse.Message);
                return;
            }

            // A missing account and an incomplete profile both go to the profile step first. The
            // code is only sent after the profile is given, so the setup request can carry it.
            if (!checkResponse.AccountExists || checkResponse.RequiresProfileCompletion)
            {
                // New user or incomplete profile - go to profile completion first
                _isNewUser = !checkResponse.AccountExists;
                // The full-profile flag and the link addresses are stored before the rebuild,
                // because BuildProfileUI reads them.
                _requiresFullProfile = checkResponse.RequiresFullProfile;
                _termsUrl = checkResponse.TermsUrl;
                _privacyUrl = checkResponse.PrivacyUrl;
                SetLoading(false);
                _currentState = LoginDialogState.ProfileCompletion;
                BuildStateUI();
                return;
            }

            // Existing user with complete profile - send OTP directly
            _isNewUser = false;
            // Only an existing account with a complete profile reaches this point, so the names
            // stay null and no profile fields are sent with verify.
            await SendOtpAndProceed();
        }

        /// <summary>
        /// Shared by the email, profile and resend paths. On success it stores the code validity
        /// and attempt count and rebuilds the code screen, which restarts the countdown at full
        /// validity. On failure it stays on the current screen and shows the server message.
        /// </summary>
        private async System.Threading.Tasks.Task SendOtpAndProceed()
        {
            SetLoading(true, "Sending code...");

            var response = await _apiClient.RequestOtpAsync(_email);

            // Buttons are re-enabled before branching, so they are usable after either outcome.
            SetLoading(false);

            if (response.Success)
            {
                _otpExpiresInSeconds = response.ExpiresInSeconds;
                _remainingAttempts = response.RemainingAttempts;
                // Each send resets the countdown to the full validity; a resend of a 300-second
                // code shows 5:00 again.
                _secondsRemaining = _otpExpiresInSeconds;
                _currentState = LoginDialogState.Otp;
                BuildStateUI();
            }
            else
            {
                ShowError(response.Message);
            }
        }

        /// <summary>
        /// Verifies the code together with any profile data. A success can end setup with an API
        /// key, send the user back to the profile step, or report an unexpected reply. A failure
        /// updates the attempt count when the server gives one.
        /// </summary>
        private async void OnVerifyOtpClick(object sender, EventArgs e)
        {
            var otp = _otpTextBox?.Text?.Trim();

            // Only length is checked, so six non-digit characters still go to the server.
            if (string.IsNullOrWhiteSpace(otp) || otp.Length != 6)
            {
                ShowError("Please enter the 6-digit code.");
                return;
            }

            SetLoading(true, "Verifying...");

            // The email and names come from earlier steps held in fields, not from controls on the
            // current screen.
            var request = new GrasshopperSetupRequest
            {
                Email = _email,
                Otp = otp,
                FirstName = _firstName,
                LastName = _lastName
            };

            // Country, account type, VAT ID and terms are sent only when the server asked for the
            // full profile.
            if (_requiresFullProfile)
            {
                request.CountryCode = _country;
                request.AccountType = _accountType;
                request.VatId = _vatId;
                request.AcceptTerms = _acceptTerms;
            }

            // Buttons stay disabled until the response arrives, which blocks a second verify while
            // one is in progress.
            var response = await _apiClient.SetupAsync(request);

            SetLoading(false);

            if (response.Success)
            {
                // A successful verify can still send the user back to the profile step, with the
                // full profile forced on. The Otp state is then left without calling CompleteSetup.
                // Terms and privacy links are replaced only by non-empty ones.
                if (response.RequiresProfileCompletion)
                {
                    _isNewUser = response.IsNewUser;
                    _userInfo = response.User;
                    _requiresFullProfile = true;
                    if (!string.IsNullOrEmpty(response.ProfileStatus?.TermsUrl)) _termsUrl = response.ProfileStatus.TermsUrl;
                    if (!string.IsNullOrEmpty(response.ProfileStatus?.PrivacyUrl)) _privacyUrl = response.ProfileStatus.PrivacyUrl;
                    _currentState = LoginDialogState.ProfileCompletion;
                    BuildStateUI();
                }
                else if (!string.IsNullOrEmpty(response.ApiKey))
                {
                    // Success with API key
                    _isNewUser = response.IsNewUser;
                    // The user info is stored before CompleteSetup, because the success screen
                    // built there reads it for the greeting and the status text.
                    _userInfo = response.User;
                    CompleteSetup(response.ApiKey);
                }
                else
                {
                    // A successful reply that neither asks for the profile nor carries a key
                    // leaves the user on the code screen with this message.
                    ShowError("Unexpected response from server.");
                }
            }
            else
            {
                // Handle OTP errors
                if (response.RemainingAttempts.HasValue)
                {
                    // Rebuilding recreates the error label empty and restarts the timer from the
                    // current _secondsRemaining, so the error has to be written after the rebuild.
                    _remainingAttempts = response.RemainingAttempts.Value;
                    BuildStateUI(); // Refresh to update attempts display
                    // For example, a reply with 0 attempts shows the request-a-new-code message
                    // instead of the server's own text.
                    if (_remainingAttempts <= 0)
                    {
                        ShowError("Too many failed attempts. Please request a new code.");
                        // This is the Resend button created by the rebuild just above.
                        _secondaryButton.Enabled = true; // Enable resend
                    }
                    else
                    {
                        ShowError($"{response.Message} ({_remainingAttempts} attempts remaining)");
                    }
                }
                else
                {
                    // Without an attempt count the screen is not rebuilt, so the countdown keeps
                    // running and the attempts label keeps its old value.
                    ShowError(response.Message);
                }
            }
        }

        /// <summary>
        /// Checks first name, last name, then, on the full profile, country and terms; the first
        /// failing check shows its message and stops. Values are stored only after every check
        /// passes, and then a code is requested.
        /// </summary>
        private async void OnCompleteProfileClick(object sender, EventArgs e)
        {
            var firstName = _firstNameTextBox?.Text?.Trim();
            var lastName = _lastNameTextBox?.Text?.Trim();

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

            if (_requiresFullProfile)
            {
                // SelectedKey is empty until a country is picked, because the drop-down gets no
                // default selection.
                if (string.IsNullOrWhiteSpace(_countryDropDown?.SelectedKey))
                {
                    ShowError("Please select your country.");
                    return;
                }

                if (_acceptTermsCheckBox?.Checked != true)
                {
                    ShowError("Please accept the Terms & Conditions and Privacy Policy.");
                    return;
                }

                _country = _countryDropDown.SelectedKey;
                // Any key other than "business" maps to Personal.
                _accountType = _accountTypeDropDown.SelectedKey == "business" ? AccountTypeKind.Business : AccountTypeKind.Personal;
                // The box is read even for Personal, so text typed before switching back from
                // Business is still stored and sent.
                _vatId = _vatIdTextBox.Text?.Trim();
                _acceptTerms = true;
            }

            // Stored only after every field passes validation, so a half-filled form never reaches
            // the setup request.
            _firstName = firstName;
            _lastName = lastName;

            // Now send OTP
            await SendOtpAndProceed();
        }

        /// <summary>
        /// The old countdown stops before the request. SendOtpAndProceed starts a new one only on
        /// success, so after a failed resend no countdown runs.
        /// </summary>
        private async void OnResendOtpClick(object sender, EventArgs e)
        {
            StopCountdownTimer();
            await SendOtpAndProceed();
        }

        /// <summary>
        /// Going back discards the names and the new-user and full-profile flags. A different email
        /// gets its own account check, with no names carried over from the previous address.
        /// </summary>
        private void OnBackToEmailClick(object sender, EventArgs e)
        {
            // The countdown must stop because the code screen is being left and its timer would
            // otherwise keep writing to its labels.
            StopCountdownTimer();
            _firstName = null;
            _lastName = null;
            _isNewUser = false;
            // Country, type, VAT ID and terms keep their old values, but with this flag false they
            // are not sent.
            _requiresFullProfile = false;
            _currentState = LoginDialogState.Email;
            BuildStateUI();
        }

        /// <summary>
        /// Moves to the email step without touching the callback flag, so a later success or cancel
        /// can still run its callback.
        /// </summary>
        private void OnReauthenticateClick(object sender, EventArgs e)
        {
            _currentState = LoginDialogState.Email;
            BuildStateUI();
        }

        /// <summary>
        /// Claims the flag before running cancel, so the Closing handler triggered by Close does
        /// not run cancel a second time.
        /// </summary>
        private void OnCancelClick(object sender, EventArgs e)
        {
            lock (_callbackLock)
            {
                if (_callbackInvoked) return;
                _callbackInvoked = true;
            }
            _onCancel?.Invoke();
            Close();
        }

        /// <summary>
        /// Claims the flag without running any callback, so the Closing handler that follows also
        /// skips cancel.
        /// </summary>
        private void OnCloseClick(object sender, EventArgs e)
        {
            lock (_callbackLock)
            {
                if (_callbackInvoked) return;
                _callbackInvoked = true;
            }
            // Close without calling _onSuccess - we didn't perform authentication
            Close();
        }

        /// <summary>
        /// The flag is already set, so the Closing handler this triggers runs no callback.
        /// </summary>
        private void OnSuccessCloseClick(object sender, EventArgs e)
        {
            // The callback was already invoked in CompleteSetup()
            // Just close the form - no additional callback needed
            Close();
        }

        /// <summary>
        /// Shows the success screen before running the callback. If another path has already
        /// claimed the flag, the screen is still shown but the key is not passed on.
        /// </summary>
        private void CompleteSetup(string apiKey)
        {
            StopCountdownTimer();
            _currentState = LoginDialogState.Success;
            BuildStateUI();

            // Call success callback (protected by _callbackLock)
            lock (_callbackLock)
            {
                if (_callbackInvoked) return;
                _callbackInvoked = true;
            }
            // The callback runs after the lock is released, so it does not run while _callbackLock
            // is held.
            _onSuccess?.Invoke(apiKey);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Writes to whichever error label was built last; when none has been built yet the message
        /// is dropped.
        /// </summary>
        private void ShowError(string message)
        {
            if (_errorLabel != null)
            {
                _errorLabel.Text = message;
            }
        }

        /// <summary>
        /// Disables or enables both action buttons. A loading message replaces the primary caption,
        /// and SetLoading(false) does not restore it; the caption changes back only when the screen
        /// is rebuilt.
        /// </summary>
        private void SetLoading(bool isLoading, string message = null)
        {
            if (_primaryButton != null)
            {
                _primaryButton.Enabled = !isLoading;
                if (message != null && isLoading)
                {
                    _primaryButton.Text = message;
                }
            }
            if (_secondaryButton != null)
            {
                _secondaryButton.Enabled = !isLoading;
            }
        }

        /// <summary>
        /// MailAddress throws on text it cannot parse, which gives false here. Text that parses but
        /// has extra parts, such as a display name, gives a different Address and also fails.
        /// </summary>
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
        /// Splits seconds into whole minutes and a two-digit remainder; for example, 125 gives
        /// "Code expires in 2:05".
        /// </summary>
        private string FormatCountdown(int seconds)
        {
            int mins = seconds / 60;
            int secs = seconds % 60;
            return $"Code expires in {mins}:{secs:D2}";
        }

        /// <summary>
        /// Stops any earlier timer first, so rebuilding the code screen never leaves two timers
        /// ticking.
        /// </summary>
        private void StartCountdownTimer()
        {
            StopCountdownTimer();

            _countdownTimer = new UITimer { Interval = 1.0 };
            _countdownTimer.Elapsed += (s, e) =>
            {
                // The decrement comes before the check, so a 300-second code shows 4:59 after the
                // first tick. A stored value of 0 or less expires on the first tick.
                _secondsRemaining--;
                if (_secondsRemaining <= 0)
                {
                    StopCountdownTimer();
                    if (_countdownLabel != null)
                    {
                        _countdownLabel.Text = "Code expired";
                        _countdownLabel.TextColor = Colors.Red;
                    }
                    // Written to the current error label, which on the code screen is the one
                    // built with it.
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

        /// <summary>
        /// Safe to call repeatedly; once the field is null, later calls do nothing.
        /// </summary>
        private void StopCountdownTimer()
        {
            if (_countdownTimer != null)
            {
                _countdownTimer.Stop();
                _countdownTimer.Dispose();
                _countdownTimer = null;
            }
        }

        /// <summary>
        /// Builds the grey strip that stands in for a title bar: it paints three centred dots and
        /// moves the window while the primary button is held.
        /// </summary>
        private Drawable CreateDragHandle()
        {
            var handle = new Drawable
            {
                Height = DRAG_HANDLE_HEIGHT,
                BackgroundColor = Color.FromArgb(245, 245, 245)
            };

            handle.Paint += (s, e) =>
            {
                var g = e.Graphics;
                var dotColor = Color.FromArgb(180, 180, 180);
                // The centre is recomputed on every paint, so the dots follow the handle's current
                // width.
                float centerX = handle.Width / 2f;
                int dotSize = 4;
                int spacing = 10;

                // Draw three dots in the center
                for (int i = -1; i <= 1; i++)
                {
                    // With a 400-pixel handle the centre is 200, and the dots start at x 188, 198
                    // and 208, each 4 pixels wide and centred on its offset.
                    float x = centerX + (i * spacing) - (dotSize / 2f);
                    float y = 6;
                    g.FillEllipse(dotColor, x, y, dotSize, dotSize);
                }
            };

            handle.MouseDown += (s, e) =>
            {
                if (e.Buttons == MouseButtons.Primary)
                {
                    _isDragging = true;
                    // The grab point is in handle coordinates. As the window follows the mouse,
                    // the pointer stays near that point, so each move applies only the new offset.
                    _dragStartPoint = new PointF(e.Location.X, e.Location.Y);
                    handle.Cursor = Cursors.Move;
                }
            };

            handle.MouseMove += (s, e) =>
            {
                if (_isDragging)
                {
                    var delta = new PointF(
                        e.Location.X - _dragStartPoint.X,
                        e.Location.Y - _dragStartPoint.Y
                    );

                    // Fractional offsets are truncated to whole pixels on each move.
                    Location = new Point(
                        Location.X + (int)delta.X,
                        Location.Y + (int)delta.Y
                    );
                }
            };

            handle.MouseUp += (s, e) =>
            {
                _isDragging = false;
                handle.Cursor = Cursors.Default;
            };

            // Leaving the handle during a drag keeps the move cursor; MouseUp resets it.
            handle.MouseEnter += (s, e) => handle.Cursor = Cursors.Move;
            handle.MouseLeave += (s, e) =>
            {
                if (!_isDragging)
                    handle.Cursor = Cursors.Default;
            };

            return handle;
        }

        /// <summary>
        /// The change is queued on the UI loop and any exception is ignored, which covers a form
        /// that is already closing. The _isDisposed check stops this after CloseWithoutCallback has
        /// run.
        /// </summary>
        private void OnGrasshopperFormActivated(object sender, EventArgs e)
        {
            if (_isDisposed) return;
            // When Grasshopper gets focus, make our form appear on top
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    Topmost = true;
                }
                catch { }
            });
        }

        /// <summary>
        /// Dropping topmost while the host window is inactive lets other application windows cover
        /// the dialog.
        /// </summary>
        private void OnGrasshopperFormDeactivated(object sender, EventArgs e)
        {
            if (_isDisposed) return;
            // When Grasshopper loses focus, remove topmost so user can work with Rhino
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    Topmost = false;
                }
                catch { }
            });
        }

        /// <summary>
        /// Only the removal of the last open document closes the dialog; removing one of several
        /// does nothing.
        /// </summary>
        private void OnDocumentRemoved(GH_DocumentServer sender, GH_Document doc)
        {
            // Check if all documents are closed - if so, close the login dialog
            if (sender.DocumentCount == 0)
            {
                CloseWithoutCallback();
            }
        }

        /// <summary>
        /// The canvas is the dialog's anchor, so its disposal ends the dialog without a callback.
        /// </summary>
        private void OnCanvasDisposed(object sender, EventArgs e)
        {
            // Canvas is being disposed, close the login dialog
            CloseWithoutCallback();
        }

        /// <summary>
        /// Closes the dialog because of an outside event, not a user choice. Setting _isDisposed
        /// makes repeat calls return at once and also stops the topmost handlers. Claiming the flag
        /// makes the Closing handler skip cancel. Invoke runs the close on the UI thread and waits
        /// for it to finish.
        /// </summary>
        private void CloseWithoutCallback()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            try
            {
                // Mark callback as invoked to prevent the "login cancelled" callback
                lock (_callbackLock)
                {
                    _callbackInvoked = true;
                }

                // Unsubscribe from events before closing
                UnsubscribeFromEvents();
                StopCountdownTimer();

                // Schedule the close on the UI thread to avoid issues
                Application.Instance?.Invoke(() =>
                {
                    try
                    {
                        Close();
                    }
                    catch { }
                });
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("LoginDialog", $"Error closing: {ex.Message}");
            }
        }

        /// <summary>
        /// Can run twice, from CloseWithoutCallback and then from Closing; removing a handler that
        /// is no longer attached has no effect, and any exception here is ignored.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            try
            {
                Instances.DocumentServer.DocumentRemoved -= OnDocumentRemoved;
                _canvas.Disposed -= OnCanvasDisposed;
                if (_grasshopperForm != null)
                {
                    _grasshopperForm.Activated -= OnGrasshopperFormActivated;
                    _grasshopperForm.Deactivate -= OnGrasshopperFormDeactivated;
                }
                // After this, _apiClient is disposed, so the dialog cannot make any further
                // requests.
                _apiClient?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Shows the dialog as a modeless dialog centered on the canvas.
        /// Dialog stays visible until user explicitly closes it.
        /// </summary>
        public void ShowAtCenter()
        {
            // Position at canvas center
            PositionAtCenter();
            // Centring can place a large form partly off the screen, so the position is then
            // clamped to the working area.
            EnsureOnScreen();

            // Show as modeless - user can interact with Rhino/GH while this is open
            Show();
        }

        /// <summary>
        /// Positions the dialog at the center of the canvas.
        /// </summary>
        private void PositionAtCenter()
        {
            // Chooses a positioning path by platform; any failure is logged and the form keeps its
            // current location.
            try
            {
                if (PlatformHelper.IsWindows)
                {
                    PositionAtCenterWindows();
                }
                else
                {
                    // macOS: Canvas methods return logical coordinates, no DPI scaling needed
                    var canvasScreen = _canvas.PointToScreen(System.Drawing.Point.Empty);
                    var canvasClientSize = _canvas.ClientSize;
                    // For example, a canvas at screen point (100, 50) with a 1000 by 800 client
                    // area and a 400 by 280 form gives x 400 and y 310.
                    int x = canvasScreen.X + (canvasClientSize.Width - Size.Width) / 2;
                    int y = canvasScreen.Y + (canvasClientSize.Height - Size.Height) / 2;
                    Location = new Point(x, y);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("LoginDialog", $"Could not center form: {ex.Message}");
            }
        }

        /// <summary>
        /// Windows-specific positioning with proper DPI handling.
        /// </summary>
        private void PositionAtCenterWindows()
        {
            // The canvas sizes are in device pixels, while the Eto form size and location are in
            // logical units, so the form size is scaled up, centred, and the result is scaled back
            // down.
            var clientRect = _canvas.ClientRectangle;
            var screenPoint = _canvas.PointToScreen(System.Drawing.Point.Empty);

            // Apply the canvas DPI scaling
            float dpiScale = 1.0f;
            try
            {
                // DeviceDpi is read by reflection; when it is missing or reading it fails, the
                // scale stays 1.
                var dpiProperty = _canvas.GetType()
                    .GetProperty("DeviceDpi");
                if (dpiProperty != null)
                {
                    int deviceDpi = (int)dpiProperty.GetValue(_canvas);
                    // For example, 144 DPI gives a scale of 1.5, so a 400 by 280 form counts as
                    // 600 by 420 pixels.
                    dpiScale = deviceDpi / 96f;
                }
            }
            catch { /* Use default scale */ }

            // Calculate form center position in pixels
            int formWidthPixels = (int)(Size.Width * dpiScale);
            int formHeightPixels = (int)(Size.Height * dpiScale);

            // With a 1200 by 900 client area and the 600 by 420 form, the offsets are 300 and 240.
            int centerX = (clientRect.Width - formWidthPixels) / 2;
            int centerY = (clientRect.Height - formHeightPixels) / 2;

            int finalX = screenPoint.X + centerX;
            int finalY = screenPoint.Y + centerY;

            // Convert back to Eto points (divide by dpiScale)
            int etoX = (int)(finalX / dpiScale);
            // With the canvas at the screen origin, 300 and 240 divided by 1.5 give the Eto
            // location 200, 160.
            int etoY = (int)(finalY / dpiScale);

            Location = new Point(etoX, etoY);
        }

        /// <summary>
        /// Shows the dialog as a modeless dialog near the specified canvas point.
        /// Dialog stays visible until user explicitly closes it.
        /// </summary>
        public void ShowNearLocation(System.Drawing.PointF location)
        {
            // Position near the location
            var screenPoint = _canvas.PointToScreen(new System.Drawing.Point((int)location.X, (int)location.Y));
            // The window's top-left corner goes at the given canvas point, converted to screen
            // coordinates; the dialog is not centred on that point.
            Location = new Point(screenPoint.X, screenPoint.Y);
            EnsureOnScreen();

            // Show as modeless - user can interact with Rhino/GH while this is open
            // Topmost property keeps it visible
            Show();
        }

        /// <summary>
        /// Ensures the dialog is within the visible screen bounds.
        /// </summary>
        private void EnsureOnScreen()
        {
            // Uses the screen that contains the window's top-left corner; when none is found, the
            // position is left unchanged.
            var screen = Screen.FromPoint(Location);
            if (screen == null) return;

            var bounds = screen.WorkingArea;
            int x = Location.X;
            int y = Location.Y;

            // Adjust if off right edge
            if (x + Size.Width > bounds.Right)
                x = (int)bounds.Right - Size.Width;

            // Adjust if off bottom edge
            if (y + Size.Height > bounds.Bottom)
                y = (int)bounds.Bottom - Size.Height;

            // Adjust if off left edge
            if (x < bounds.Left)
                x = (int)bounds.Left;

            // Adjust if off top edge
            if (y < bounds.Top)
                y = (int)bounds.Top;

            Location = new Point(x, y);
        }

        #endregion
    }
}
