/*
 * Runs the feedback form in the shared web view panel. Start subscribes to feedback actions and
 * shows the form; Dispose unsubscribes and stops any pending timer. A submission is trimmed,
 * rejected if empty, then sent to the backend while _submitting blocks repeat submits. Depending
 * on the response, the controller shows an error, raises AuthenticationRequired, or shows a
 * thank-you message and raises BackToChat two seconds later. Cancel raises BackToChat at once.
 */
using System;
using System.Threading.Tasks;
using Eto.Forms;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Services;

namespace GH_Plugin.InlineChat.ChatWindow
{
    public class WebFeedbackController
    {
        private readonly ChatWebViewPanel _panel;
        /// <summary>
        /// This is set only after a successful submit, and it is cleared when it fires or on
        /// Dispose.
        /// </summary>
        private UITimer _autoReturnTimer;
        /// <summary>
        /// Reset on every completed outcome, so the user can submit again after an error.
        /// </summary>
        private bool _submitting;
        private bool _disposed;

        public event EventHandler BackToChat;
        public event EventHandler AuthenticationRequired;

        public WebFeedbackController(ChatWebViewPanel panel)
        {
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        }

        public void Start()
        {
            _panel.FeedbackActionReceived += OnFeedbackAction;
            _panel.ShowFeedback();
        }

        public void Dispose()
        {
            _disposed = true;
            _panel.FeedbackActionReceived -= OnFeedbackAction;
            if (_autoReturnTimer != null)
            {
                _autoReturnTimer.Stop();
                _autoReturnTimer.Dispose();
                _autoReturnTimer = null;
            }
        }

        private void OnFeedbackAction(string type, string payloadJson)
        {
            switch (type)
            {
                case "feedbackSubmit":
                    // SubmitAsync is not awaited; its own try/catch handles failures of the
                    // request.
                    SubmitAsync(Deserialize<TextDto>(payloadJson)?.text);
                    break;
                case "feedbackCancel":
                    BackToChat?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        private async Task SubmitAsync(string textRaw)
        {
            if (_submitting) return;
            // Null text from a missing or malformed payload becomes empty here and is rejected
            // below.
            string trimmed = (textRaw ?? "").Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                _panel.SetFeedbackStatus("Please enter your feedback before submitting.", false, null);
                return;
            }

            _submitting = true;
            // Clears any message and shows the loading state.
            _panel.SetFeedbackStatus(null, true, null);

            try
            {
                using (var backendClient = new BackendApiClient())
                {
                    var response = await backendClient.SendFeedbackAsync(trimmed);
                    // If the controller was disposed while waiting, nothing is shown and
                    // _submitting stays set.
                    if (_disposed) return;
                    if (response == null)
                    {
                        _submitting = false;
                        _panel.SetFeedbackStatus("No response from backend. Please try again.", false, null);
                        return;
                    }
                    if (response.IsAuthenticationError)
                    {
                        _submitting = false;
                        AuthenticationRequired?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    if (response.Success)
                    {
                        _submitting = false;
                        _panel.SetFeedbackStatus(null, false, "Thank you! Your feedback has been submitted successfully.");
                        // UITimer's Interval is in seconds.
                        _autoReturnTimer = new UITimer { Interval = 2.0 };
                        _autoReturnTimer.Elapsed += (sender, _) =>
                        {
                            // The handler uses the sender rather than the field, so it stops
                            // exactly the timer that fired. The field is cleared only if it still
                            // points to that timer.
                            var firedTimer = (UITimer)sender;
                            firedTimer.Stop();
                            firedTimer.Dispose();
                            if (ReferenceEquals(_autoReturnTimer, firedTimer)) _autoReturnTimer = null;
                            if (!_disposed) BackToChat?.Invoke(this, EventArgs.Empty);
                        };
                        _autoReturnTimer.Start();
                        return;
                    }

                    _submitting = false;
                    // The backend's own error message is shown when present.
                    _panel.SetFeedbackStatus(response.ErrorMessage ?? "Failed to submit feedback. Please try again.", false, null);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("WebFeedbackController", "Feedback submission failed: " + ex.Message);
                if (!_disposed)
                {
                    _submitting = false;
                    // The exception's message is shown to the user as is.
                    _panel.SetFeedbackStatus("Error: " + ex.Message, false, null);
                }
            }
        }

        /// <summary>
        /// Empty input returns null without logging, and parse failures are logged and return null,
        /// which the caller turns into empty text.
        /// </summary>
        private static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json); }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("WebFeedbackController", "Failed to parse feedback payload: " + ex.Message);
                return null;
            }
        }

        private sealed class TextDto { public string text { get; set; } }
    }
}
