/*
 * Sends the email check, OTP request and setup/OTP verification calls to the backend's auth
 * endpoints as JSON POSTs, all through one HttpClient whose base address is the development
 * settings' effective backend URL. The constructor builds that client once: TLS 1.2/1.3 only, a
 * 30-second timeout and, on macOS, a certificate callback that retries chain validation without
 * revocation checks. Each request method serializes its request object, posts it and turns
 * success, HTTP error status, connection failure and any other exception into a response object
 * with Success and Message, so callers branch on fields rather than catching. Emails reach the log
 * only through MaskEmail, and the owner must call Dispose to release the HttpClient.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GH_Plugin.InlineChat.Configuration;

namespace GH_Plugin.InlineChat.Authentication
{
    /// <summary>
    /// Client for authentication API endpoints
    /// </summary>
    public class AuthenticationApiClient : IDisposable
    {
        /// <summary>
        /// Shared by all three calls, so relative paths such as "/api/auth/check-email" resolve
        /// against the one BaseAddress set in the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public AuthenticationApiClient()
        {
            var devSettings = DevelopmentSettings.Instance;
            // The URL is read once; later settings changes do not affect an existing instance,
            // because both this field and BaseAddress are fixed here.
            _baseUrl = devSettings.GetEffectiveBackendUrl();

            // Fails at construction, so no client exists without a base address; a non-blank but
            // malformed value instead throws from new Uri below.
            if (string.IsNullOrWhiteSpace(_baseUrl))
            {
                throw new InvalidOperationException("Backend URL is not configured in dev-settings.json");
            }

            // Negotiation is limited to TLS 1.2 and 1.3; a server offering only older protocols
            // fails the handshake, which reaches callers as a request exception.
            var handler = new HttpClientHandler
            {
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            };

            // macOS: skip CRL/OCSP checks, which fail with Security.framework -26276.
            if (Utils.PlatformHelper.IsMacOS)
            {
                handler.CheckCertificateRevocationList = false;
                // Accepts only two cases: no policy errors at all, or chain errors alone that
                // disappear once the chain is rebuilt without revocation checks. Any other flag,
                // for example a name mismatch, or chain errors combined with a name mismatch (not
                // equal to RemoteCertificateChainErrors alone), returns false before rebuilding.
                handler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                {
                    if (sslPolicyErrors == SslPolicyErrors.None) return true;
                    if (sslPolicyErrors != SslPolicyErrors.RemoteCertificateChainErrors || cert == null || chain == null) return false;
                    try
                    {
                        // Only revocation checking is turned off on the chain being evaluated;
                        // other trust problems still make Build return false and reject the
                        // certificate.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        return chain.Build(cert);
                    }
                    catch
                    {
                        // An exception while rebuilding counts as a rejection instead of escaping
                        // into the handshake.
                        return false;
                    }
                };
            }

            // A request exceeding the 30-second Timeout is cancelled; that is not an
            // HttpRequestException, so the request methods report it through their general catch
            // as "Error: ..." text.
            _httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(_baseUrl),
                Timeout = TimeSpan.FromSeconds(30)
            };

            // Sent with every request, since all three endpoints reply with JSON.
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }


        /// <summary>
        /// Check if an email has an account
        /// </summary>
        public async Task<CheckEmailResponse> CheckEmailAsync(string email)
        {
            // Posts { Email } and, on a 2xx status, returns the deserialized body, whose Success
            // comes from the server (false if the field is absent). A non-2xx status yields
            // Success=false with the status name, for example "Request failed: NotFound"; unlike
            // the other two methods, the error body is not parsed here. HttpRequestException is
            // caught ahead of the general handler so connection failures get a fixed,
            // user-readable message.
            try
            {
                var request = new CheckEmailRequest { Email = email };
                var content = new StringContent(
                    JsonConvert.SerializeObject(request),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PostAsync("/api/auth/check-email", content);
                var responseText = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<CheckEmailResponse>(responseText);
                    global::InlineChat.Logging.DevelopmentLogger.LogInfo("AuthApiClient", $"email check for {MaskEmail(email)}: AccountExists={result.AccountExists}, RequiresProfile={result.RequiresProfileCompletion}");
                    return result;
                }

                return new CheckEmailResponse
                {
                    Success = false,
                    Message = $"Request failed: {response.StatusCode}"
                };
            }
            catch (HttpRequestException ex)
            {
                // Covers failures such as an unreachable host; the message shown to the user
                // deliberately omits exception detail.
                global::InlineChat.Logging.DevelopmentLogger.LogError("AuthApiClient", ex, "Failed to connect to backend");
                return new CheckEmailResponse
                {
                    Success = false,
                    Message = "Cannot connect to server. Please check your internet connection."
                };
            }
            catch (Exception ex)
            {
                // Any other exception, deserialization errors included, becomes "Error: " plus its
                // message.
                global::InlineChat.Logging.DevelopmentLogger.LogError("AuthApiClient", ex, "Error checking email");
                return new CheckEmailResponse
                {
                    Success = false,
                    Message = $"Error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Request OTP code
        /// </summary>
        public async Task<RequestOtpResponse> RequestOtpAsync(string email)
        {
            // Same flow as CheckEmailAsync, except that a non-2xx body is parsed as a
            // RequestOtpResponse so the server's Message and RemainingAttempts reach the caller.
            try
            {
                var request = new RequestOtpRequest { Email = email };
                var content = new StringContent(
                    JsonConvert.SerializeObject(request),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PostAsync("/api/auth/request-otp", content);
                var responseText = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<RequestOtpResponse>(responseText);
                    global::InlineChat.Logging.DevelopmentLogger.LogInfo("AuthApiClient", $"OTP requested for {MaskEmail(email)}: Success={result.Success}, ExpiresIn={result.ExpiresInSeconds}s");
                    return result;
                }
                else
                {
                    // Try to parse error response
                    try
                    {
                        // Three outcomes: a JSON body returns the server's fields; a body that
                        // deserializes to null (empty or literal null) falls back to the
                        // status-only message; non-JSON text throws into the catch below, which
                        // appends the raw body.
                        var errorResponse = JsonConvert.DeserializeObject<RequestOtpResponse>(responseText);
                        return errorResponse ?? new RequestOtpResponse
                        {
                            Success = false,
                            Message = $"Request failed: {response.StatusCode}"
                        };
                    }
                    catch
                    {
                        // Example: a 429 with a plain-text body gives "Request failed:
                        // TooManyRequests - " followed by that text.
                        return new RequestOtpResponse
                        {
                            Success = false,
                            Message = $"Request failed: {response.StatusCode} - {responseText}"
                        };
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError("AuthApiClient", ex, "Failed to connect to backend");
                return new RequestOtpResponse
                {
                    Success = false,
                    Message = "Cannot connect to server. Please check your internet connection."
                };
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError("AuthApiClient", ex, "Error requesting OTP");
                return new RequestOtpResponse
                {
                    Success = false,
                    Message = $"Error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Setup Grasshopper (verify OTP and create account if needed)
        /// </summary>
        public async Task<GrasshopperSetupResponse> SetupAsync(GrasshopperSetupRequest request)
        {
            // The caller's request, including Otp, the names, the profile fields and AcceptTerms,
            // is serialized as given, with no checks here. Error handling matches RequestOtpAsync,
            // with a "Setup failed" prefix, so per-field Errors and RemainingAttempts from a
            // rejected setup are passed back.
            try
            {
                var content = new StringContent(
                    JsonConvert.SerializeObject(request),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PostAsync("/api/auth/grasshopper-setup", content);
                var responseText = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<GrasshopperSetupResponse>(responseText);
                    // Only whether an ApiKey came back is logged, never the key itself.
                    global::InlineChat.Logging.DevelopmentLogger.LogInfo("AuthApiClient", $"setup for {MaskEmail(request.Email)}: Success={result.Success}, IsNewUser={result.IsNewUser}, " +
                        $"RequiresProfile={result.RequiresProfileCompletion}, HasApiKey={!string.IsNullOrEmpty(result.ApiKey)}");
                    return result;
                }
                else
                {
                    // Try to parse error response
                    try
                    {
                        // Keeps the server's Errors map and RemainingAttempts when a 4xx body is
                        // valid JSON.
                        var errorResponse = JsonConvert.DeserializeObject<GrasshopperSetupResponse>(responseText);
                        return errorResponse ?? new GrasshopperSetupResponse
                        {
                            Success = false,
                            Message = $"Setup failed: {response.StatusCode}"
                        };
                    }
                    catch
                    {
                        return new GrasshopperSetupResponse
                        {
                            Success = false,
                            Message = $"Setup failed: {response.StatusCode} - {responseText}"
                        };
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError("AuthApiClient", ex, "Failed to connect to backend");
                return new GrasshopperSetupResponse
                {
                    Success = false,
                    Message = "Cannot connect to server. Please check your internet connection."
                };
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError("AuthApiClient", ex, "Error during setup");
                return new GrasshopperSetupResponse
                {
                    Success = false,
                    Message = $"Error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Keeps the first two characters of the local part, adds one star for each further
        /// character up to five, and keeps the domain in full. Example: a 9-character local part
        /// "abcdefghi" becomes "ab" plus min(7, 5) = 5 stars. Local parts of two characters or
        /// fewer are shown unchanged, and any value without exactly one '@' returns "[invalid]".
        /// </summary>
        private string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return "[empty]";
            var parts = email.Split('@');
            if (parts.Length != 2) return "[invalid]";
            var local = parts[0];
            var domain = parts[1];
            var masked = local.Length > 2 ? local.Substring(0, 2) + new string('*', Math.Min(local.Length - 2, 5)) : local;
            return $"{masked}@{domain}";
        }

        /// <summary>
        /// Disposing the HttpClient also disposes the handler passed to its constructor, under
        /// HttpClient's default ownership of that handler.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
