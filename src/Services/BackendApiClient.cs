/*
 * Typed HTTP client for the plugin's backend: it turns chat, script, Build, conversation, file,
 * profile and telemetry calls into JSON requests under /api/commands and related paths, and maps
 * each wire reply into the plugin's response objects. The base URL, timeout and API key are read
 * once in the constructor, so a key set after construction is only picked up by a new instance.
 * Most public methods report failures (no key, HTTP error, timeout, cancellation, network error)
 * as a result object instead of throwing. When a reply is paused on a lone parameter_data_sample
 * pause, the client samples the live Grasshopper document itself and posts the results to the
 * matching resume endpoint. On the Build paths this repeats for at most three hops. Multi-pause
 * batches are sampled up front while the pause is converted, so a later clarification resume can
 * post every resolution together.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using GH_Plugin.InlineChat.Configuration;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Authentication;
using Grasshopper;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Tools.ParameterDataSampler;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// HTTP client for communicating with the Ant Backend API.
    /// </summary>
    public class BackendApiClient : IDisposable
    {
        /// <summary>
        /// One shared HTTP handler for every client instance. Clients are created over it without
        /// owning it, so disposing a client does not close the pooled connections.
        /// </summary>
        private static readonly HttpClientHandler _sharedHandler = CreateSharedHandler();

        /// <summary>
        /// Runs once, from the static field initializer, so every client created in this process
        /// shares these TLS and revocation settings.
        /// </summary>
        private static HttpClientHandler CreateSharedHandler()
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                // Pin the modern TLS floor explicitly.
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            };

            // .NET on macOS occasionally stalls on X509 revocation callbacks — the symptom is a
            // request that hangs for the full timeout instead of failing fast. Disable the revocation
            // check only on macOS, do NOT touch the cert chain validation.
            if (Utils.PlatformHelper.IsMacOS)
            {
                // Only the revocation lookup is switched off; the rest of certificate validation
                // is still done by the handler's default logic.
                handler.CheckCertificateRevocationList = false;
            }

            return handler;
        }

        /// <summary>
        /// One HttpClient per instance, layered over the shared handler. Its default headers hold
        /// Accept and, when configured, the API key, so later changes to those defaults would reach
        /// every request this instance sends.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// The resolved base URL, kept for log lines, error messages and the methods that build
        /// absolute URLs from it.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Captured once at construction. Nearly every endpoint method checks it first and returns
        /// a local "no API key" failure without making a network call.
        /// </summary>
        private readonly bool _hasApiKey;
        /// <summary>
        /// Non-secret fingerprint of the key from KeyFingerprint. It only appears in diagnostic log
        /// lines for Build posts and rejected event polls.
        /// </summary>
        private readonly string _keyFingerprint;
        /// <summary>
        /// Upper bound on automatic sample-and-resume round trips per planner call. With 3, the
        /// fourth consecutive lone sample pause is handed to the caller as an ordinary paused
        /// response.
        /// </summary>
        private const int MaxPlannerSampleResumeHops = 3;
        /// <summary>
        /// The same bound for the iterate leaves, which resume through their own leaf-specific
        /// resume endpoints.
        /// </summary>
        private const int MaxLeafSampleResumeHops = 3;

        public BackendApiClient(string? baseUrl = null)
        {
            // Settings are read only here. Changing the timeout or the backend URL later has no
            // effect on an existing client.
            DevelopmentSettings settings = DevelopmentSettings.Instance;
            // An explicit baseUrl argument takes priority over the configured one, so a caller can
            // point one client at a different backend.
            _baseUrl = baseUrl ?? settings.GetEffectiveBackendUrl();
            if (string.IsNullOrWhiteSpace(_baseUrl))
                throw new InvalidOperationException("Backend URL is not configured in dev-settings.json");

            // The second argument (false) keeps the shared handler alive when this client is
            // disposed. Request paths that begin with "/" resolve from the host root of
            // BaseAddress, so any path segment in the base URL is not part of those requests. When
            // Timeout elapses, HttpClient throws TaskCanceledException, which several catch blocks
            // below report as a timeout.
            _httpClient = new HttpClient(_sharedHandler, false)
            {
                BaseAddress = new Uri(_baseUrl),
                Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds)
            };
            // Set as a default header so every request from this instance asks for JSON without
            // each method adding it.
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            // An empty or whitespace key counts as "no key". In that case the header is not added
            // and _hasApiKey stays false.
            string apiKey = ApiKeyManager.GetEffectiveApiKey();
            _hasApiKey = !string.IsNullOrWhiteSpace(apiKey);
            if (_hasApiKey)
                _httpClient.DefaultRequestHeaders.Add("X-API-KEY", apiKey);

            _keyFingerprint = KeyFingerprint(apiKey);
        }

        /// <summary>One-line, non-secret description of the API key being sent: its length plus a
        /// truncated prefix/ends/hash. Used only to diagnose 401s; never logs the key itself.</summary>
        private static string KeyFingerprint(string key)
        {
            // Null or empty keys never reach the hashing code below.
            if (string.IsNullOrEmpty(key)) return "<none>";
            // Keys of 6 characters or fewer are shown as "***" so the ends would not reveal most
            // of the key. For a 10-character key "abcdefghij" the ends become "abc…hij".
            string ends = key.Length <= 6 ? "***" : key.Substring(0, 3) + "…" + key.Substring(key.Length - 3);
            string hash;
            // Only the first 4 bytes of the SHA-256 digest are kept and rendered as 8 lowercase
            // hex characters. This is enough to tell two keys apart in logs without exposing the
            // value.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), 0, 4)
                    .Replace("-", "").ToLowerInvariant();
            // For that 10-character key the result has the form "len10:abc…hij:" followed by the 8
            // hex characters.
            return $"len{key.Length}:{ends}:{hash}";
        }

        /// <summary>
        /// Used for diagnostic log text only. Null and empty strings are returned unchanged, so a
        /// null body is safe to pass.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Appends an ellipsis only when something was cut. Truncate("hello world", 5) gives
            // "hello…", while a string of length 5 or less comes back as is.
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        /// <summary>
        /// Produces the plugin-name list for request bodies. The result is never null, so the wire
        /// field is an empty array rather than null when the caller passes nothing.
        /// </summary>
        private static List<string> NormalizePluginNames(IEnumerable<string> selectedPluginNames)
        {
            List<string> normalized = new List<string>();
            if (selectedPluginNames == null)
                return normalized;

            // Duplicates are detected case-insensitively and after trimming, and the first
            // spelling seen is the one kept. For [" Foo", "foo", "", "Bar "] the result is ["Foo",
            // "Bar"].
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in selectedPluginNames)
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                string trimmedName = name.Trim();
                if (seen.Add(trimmedName))
                    normalized.Add(trimmedName);
            }

            return normalized;
        }

        /// <summary>
        /// Ask command: null strings become empty strings, both plugin-name lists are normalized,
        /// and attachedFileIds stays null when not given. Pauses and errors are handled by
        /// SendCommandAsync, which resumes lone sample pauses through "ask/resume".
        /// </summary>
        public async Task<BackendResponse> SendAskCommandAsync(string schemaInformation, string userPrompt, string systemInformation, bool skipGuardian = false, string? conversationId = null, IEnumerable<string>? selectedPluginNames = null, string? userMessageId = null, IEnumerable<string>? attachedFileIds = null, bool databaseInitRequired = false, string? componentsDatabase = null, string? runId = null, IEnumerable<string>? selectedSubPluginNames = null, CancellationToken cancellationToken = default)
        {
            const string endpoint = "ask";

            CommandRequest request = new CommandRequest
            {
                Command = "ask",
                SchemaInformation = schemaInformation ?? string.Empty,
                UserPrompt = userPrompt ?? string.Empty,
                SystemInformation = systemInformation ?? string.Empty,
                ConversationId = conversationId,
                SelectedPluginNames = NormalizePluginNames(selectedPluginNames),
                SelectedSubPluginNames = NormalizePluginNames(selectedSubPluginNames),
                UserMessageId = userMessageId,
                AttachedFileIds = attachedFileIds?.ToList(),
                RunId = runId,
                DatabaseInitRequired = databaseInitRequired,
                ComponentsDatabase = componentsDatabase ?? string.Empty
            };

            return await SendCommandAsync(endpoint, request, skipGuardian, cancellationToken);
        }

        /// <summary>
        /// Maps the user's clarification answers to the resume wire shape. A null answers map
        /// becomes an empty dictionary, so skipped or answerless resumes still send an object.
        /// </summary>
        private static Dictionary<string, ResumeEditAnswer> MapResumeAnswers(Dictionary<string, UI.ClarificationAnswer>? answers)
        {
            // Keys of the answer map are kept as they are. Only the four answer fields are copied
            // into the wire type, and a null map becomes an empty dictionary.
            return answers?.ToDictionary(
                kvp => kvp.Key,
                kvp => new ResumeEditAnswer
                {
                    QuestionId = kvp.Value.QuestionId,
                    TextValue = kvp.Value.TextValue,
                    SelectedOption = kvp.Value.SelectedOption,
                    SelectedComponentsSchema = kvp.Value.SelectedComponentsSchema
                }) ?? new Dictionary<string, ResumeEditAnswer>();
        }

        /// <summary>
        /// Builds the clarification-resume payload. Clarification entries carry Answers,
        /// parameter_data_sample entries carry SampleResults. The backend matches each entry against
        /// its own stored record by (PendingToolCallId, PauseType).
        /// </summary>
        private static List<PendingPauseResolutionRequest> BuildResolutionList(
            UI.EditPausedState pausedState,
            Dictionary<string, ResumeEditAnswer>? answers,
            bool skipped,
            string? additionalSchemaInformation)
        {
            // With a null state the list is empty, so a resume request still carries an empty
            // resolution array instead of null.
            var list = new List<PendingPauseResolutionRequest>();
            if (pausedState == null) return list;

            // The clarification entry is added only when a clarification tool call id was recorded
            // during conversion. A state created from a lone sample pause has no such id, so it
            // yields no clarification entry.
            if (!string.IsNullOrEmpty(pausedState.ClarificationPendingToolCallId))
            {
                list.Add(new PendingPauseResolutionRequest
                {
                    PendingToolCallId = pausedState.ClarificationPendingToolCallId,
                    PauseType = "clarification",
                    Answers = answers,
                    Skipped = skipped,
                    AdditionalSchemaInformation = additionalSchemaInformation
                });
            }

            // Sample results computed while the multi-pause batch was converted follow the
            // clarification entry. For a batch [clarification c1, sample s1] the list is c1
            // (answers) then s1 (sample results).
            if (pausedState.PreResolvedResolutions != null)
            {
                foreach (var pre in pausedState.PreResolvedResolutions)
                {
                    list.Add(new PendingPauseResolutionRequest
                    {
                        PendingToolCallId = pre.PendingToolCallId,
                        PauseType = pre.PauseType,
                        SampleResults = pre.SampleResults
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Automatic-resume leg: when a response comes back paused on a bare single
        /// "parameter_data_sample" pause (nothing for the user to answer), the plugin runs
        /// ParameterDataSampler against the live Grasshopper document and posts the results to the
        /// resume endpoint itself. Returns null whenever the pause is anything else (clarification,
        /// multi-pause batches), letting the caller fall through to its normal paused handling.
        /// </summary>
        private async Task<BackendResponse?> TryAutoResolveSamplePauseAsync(
            EditPausedStateResponse pausedState,
            string resumeEndpoint,
            string? conversationId,
            CancellationToken cancellationToken = default)
        {
            // The checks below accept only a batch of exactly one sample pause, or a legacy reply
            // with no pending list whose top-level PauseType is parameter_data_sample.
            if (pausedState == null) return null;
            // Any batch with two or more pauses needs the user, or the pre-resolution path in
            // ConvertEditPausedState, so it is left to the caller.
            if (pausedState.PendingPauses != null && pausedState.PendingPauses.Count > 1) return null;

            // A single-entry list is judged by its one entry. A null or empty list falls back to
            // the top-level PauseType, so older single-pause replies can still be sampled
            // automatically.
            bool planLevelSingleSample = pausedState.PendingPauses != null && pausedState.PendingPauses.Count == 1
                ? string.Equals(pausedState.PendingPauses[0].PauseType, "parameter_data_sample", StringComparison.OrdinalIgnoreCase)
                : string.Equals(pausedState.PauseType, "parameter_data_sample", StringComparison.OrdinalIgnoreCase);
            // Returning null tells SendCommandAsync or PostResumeAsync to build its normal paused
            // response instead.
            if (!planLevelSingleSample) return null;

            // Null when the reply has no pending list, in which case the queries come from the top
            // level and the tool call id sent back is null.
            PendingPauseResponse? pause = pausedState.PendingPauses?
                .FirstOrDefault(p => string.Equals(p.PauseType, "parameter_data_sample", StringComparison.OrdinalIgnoreCase));
            object? sampleQueriesBlob = pause?.SampleQueries ?? pausedState.SampleQueries;
            string? pendingToolCallId = pause?.PendingToolCallId;

            // Sampling runs against the live document now, before the resume post. A sampler crash
            // becomes an all-failed result in RunSampler rather than an exception here.
            ParameterDataSampleResponse sampleResults = RunSampler(BuildSampleRequestFromPause(sampleQueriesBlob));

            // The RunId comes only from the paused state. There is no fallback to a top-level run
            // id on this path.
            var resume = new ResumeEditRequest
            {
                RunId = pausedState.RunId,
                PendingPauseResolutions = new List<PendingPauseResolutionRequest>
                {
                    new PendingPauseResolutionRequest
                    {
                        PendingToolCallId = pendingToolCallId,
                        PauseType = "parameter_data_sample",
                        SampleResults = sampleResults
                    }
                }
            };

            // Sent through PostResumeAsync, which can call back into this method when the next
            // reply is again a lone sample pause. Sampling rounds therefore chain for as long as
            // the backend keeps returning such a pause.
            string json = JsonConvert.SerializeObject(resume);
            BackendResponse response = await PostResumeAsync(resumeEndpoint, json, cancellationToken);

            // Keep the conversation id so follow-on auto-resume hops and any follow-up
            // /resume call target the same server-side state slot.
            if (!string.IsNullOrEmpty(conversationId) && response != null && string.IsNullOrEmpty(response.ConversationId))
                response.ConversationId = conversationId;

            // A chained or final resume reply, already mapped, including failures such as a 410
            // session-expired result.
            return response;
        }

        /// <summary>
        /// Posts one Build planner/resume request. Returns a terminal <see cref="BackendResponse"/>
        /// for an expired session, an authentication failure or an unparsable body; otherwise the
        /// parsed wire response together with the HTTP status code.
        /// </summary>
        private async Task<(BackendResponse? Terminal, BuildPlannerWireResponse Response, int StatusCode)> PostBuildPlannerAsync(
            string endpoint,
            string json,
            CancellationToken cancellationToken = default)
        {
            // DateTime.Now is sampled around the post only to compute the duration passed to the
            // API log.
            DateTime apiStartTime = DateTime.Now;
            string correlationId = DevelopmentLogger.LogApiCall(_baseUrl, "POST", "/api/commands/" + endpoint);

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Exceptions from the post or the body read (network failure, timeout, cancellation)
            // are not caught here; the calling method's catch blocks handle them.
            HttpResponseMessage response = await _httpClient.PostAsync("/api/commands/" + endpoint, content, cancellationToken);
            string responseContent = await response.Content.ReadAsStringAsync();
            long apiDurationMs = (long)(DateTime.Now - apiStartTime).TotalMilliseconds;
            // Logged for every status, including 401, which the auth branch below returns without
            // a completion log entry. The key fingerprint lets a 401 be matched to the key that
            // was sent.
            DevelopmentLogger.LogInfo("BackendApiClient", $"DIAG build POST {endpoint}: status={(int)response.StatusCode} keyFp={_keyFingerprint}");

            // A 410 means the server-side Build run is gone. The server's own error text is used
            // when the body parses and carries one.
            if (response.StatusCode == HttpStatusCode.Gone)
            {
                string sessionExpiredError;
                try
                {
                    // A 410 body may be empty or non-JSON. Either case ends in the default
                    // message, because a null parse result or a thrown parse error both lead
                    // there.
                    BuildPlannerWireResponse? expired = JsonConvert.DeserializeObject<BuildPlannerWireResponse>(responseContent);
                    sessionExpiredError = expired?.ErrorMessage ?? "Your Build session expired before the next step could run. Please re-send your prompt.";
                }
                catch
                {
                    sessionExpiredError = "Your Build session expired before the next step could run. Please re-send your prompt.";
                }

                DevelopmentLogger.CompleteApiCall(
                    correlationId, false, 410, apiDurationMs,
                    sessionExpiredError,
                    json.Length, responseContent.Length);

                // Terminal results use null! for the wire slot. Callers must check Terminal first
                // and never read Response when it is set.
                return (new BackendResponse
                {
                    Success = false,
                    IsSessionExpired = true,
                    Status = "session_expired",
                    ErrorMessage = sessionExpiredError
                }, null!, (int)response.StatusCode);
            }

            // 401 and 403 are treated alike, so the UI can send the user to log in instead of
            // showing a raw error.
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                return (new BackendResponse
                {
                    Success = false,
                    IsAuthenticationError = true,
                    ErrorMessage = "Authentication failed"
                }, null!, (int)response.StatusCode);
            }

            // Reached for every other status, including 4xx and 5xx. A JSON error body parses into
            // the wire shape and is mapped as an unsuccessful reply with its status code. Invalid
            // JSON throws out to the caller's catch.
            var parsedResponse = JsonConvert.DeserializeObject<BuildPlannerWireResponse>(responseContent);
            DevelopmentLogger.CompleteApiCall(
                correlationId,
                response.IsSuccessStatusCode,
                (int)response.StatusCode,
                apiDurationMs,
                response.IsSuccessStatusCode ? null : parsedResponse?.ErrorMessage ?? responseContent,
                json.Length,
                responseContent.Length);

            // DeserializeObject returns null for an empty or "null" body, which is reported as a
            // parse failure instead of handing a null wire object onward.
            if (parsedResponse == null)
            {
                return (new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "Failed to parse Build response"
                }, null!, (int)response.StatusCode);
            }

            // Success and non-success statuses alike come back here. SendBuildPlannerInternalAsync
            // uses the status code only to flag 429 as rate limited.
            return (null, parsedResponse, (int)response.StatusCode);
        }

        /// <summary>
        /// Leg A auto-pump: posts to a Build endpoint (planner/resume), parses into
        /// <see cref="BuildPlannerWireResponse"/>, and maps to <see cref="BackendResponse"/>.
        /// </summary>
        private async Task<BackendResponse> SendBuildPlannerInternalAsync(string endpoint, object request, CancellationToken cancellationToken = default)
        {
            try
            {
                // Build endpoints require an API key, so fail fast here instead of making a
                // doomed round-trip — and so a logged-out user sees a prompt to log in.
                if (!_hasApiKey)
                {
                    return new BackendResponse
                    {
                        Success = false,
                        ErrorMessage = "No API key configured. Please set your API key using Ant's Login / Signup component."
                    };
                }

                // Serialized once here; each resume hop in the loop below builds and serializes
                // its own body.
                string json = JsonConvert.SerializeObject(request);

                (BackendResponse? terminal, BuildPlannerWireResponse wire, int statusCode) = await PostBuildPlannerAsync(endpoint, json, cancellationToken);
                // A terminal result on the first post skips the resume loop and the mapping
                // entirely.
                if (terminal != null)
                    return terminal;

                // Bounded automatic-resume loop: each hop that returns a single sample-only pause
                // triggers a fresh local sampling round and resumes via /build/resume with
                // ResumeKind="clarification".
                int hops = 0;
                // The loop only runs while the current reply is exactly one parameter_data_sample
                // pause. For example, three replies in a row with a lone sample pause cause three
                // resumes. If the third resume is still paused, hops is 3, the loop exits, and
                // that pause is mapped as a normal paused response.
                while (hops < MaxPlannerSampleResumeHops
                    && IsSingleSamplePause(wire.PausedState))
                {
                    hops++;
                    // Safe to index because IsSingleSamplePause has confirmed a list of exactly
                    // one entry.
                    PendingPauseResponse sampledPause = wire.PausedState.PendingPauses[0];
                    ParameterDataSampleResponse sampleResults = RunSampler(
                        BuildSampleRequestFromPause(sampledPause.SampleQueries ?? wire.PausedState.SampleQueries));

                    // Sample resumes use ResumeKind "clarification" on /build/resume, the same
                    // kind as a user's clarification answer, and differ only by the resolution
                    // they carry.
                    string resumeJson = JsonConvert.SerializeObject(new BuildResumeWireRequest
                    {
                        RunId = wire.PausedState.RunId ?? wire.RunId,
                        ResumeKind = "clarification",
                        PendingPauseResolutions = new List<PendingPauseResolutionRequest>
                        {
                            new PendingPauseResolutionRequest
                            {
                                PendingToolCallId = sampledPause.PendingToolCallId,
                                PauseType = "parameter_data_sample",
                                SampleResults = sampleResults
                            }
                        }
                    });

                    (terminal, wire, statusCode) = await PostBuildPlannerAsync("build/resume", resumeJson, cancellationToken);
                    // Each hop can end the whole call, for example when the run expires between
                    // hops. Its terminal result is returned as is and discards the earlier hops.
                    if (terminal != null)
                        return terminal;
                }

                // Maps whatever reply came last: the first one when no hop ran, otherwise the
                // final resume reply. statusCode also belongs to that last post.
                var mapped = new BackendResponse
                {
                    Success = wire.Success,
                    ErrorMessage = wire.ErrorMessage,
                    ConversationId = wire.ConversationId,
                    RunId = wire.RunId,
                    AskForRating = wire.AskForRating,
                    Status = wire.Status,
                    // Leg A payload carries no plan.
                    Plan = null,
                    // The wire `Response` field feeds both Content and Response.
                    Content = wire.Response,
                    Response = wire.Response,
                    FinalSummary = wire.FinalSummary,
                    FinalAssistantText = wire.FinalAssistantText,
                    TokensUsed = GetTokensUsedFromAdditionalData(wire.AdditionalData),
                    Cost = GetCostFromAdditionalData(wire.AdditionalData),
                    AdditionalData = wire.AdditionalData,
                    IsRateLimited = statusCode == 429,
                    ContextInfo = wire.ContextInfo
                };

                // The next sub-task is copied field by field, so callers never hold the wire type.
                if (wire.NextSubTask != null)
                {
                    mapped.NextSubTask = new BuildSubTaskInfo
                    {
                        Kind = wire.NextSubTask.Kind,
                        Instruction = wire.NextSubTask.Instruction,
                        Hints = wire.NextSubTask.Hints,
                        SubTaskIndex = wire.NextSubTask.SubTaskIndex,
                        ContextSeedGuids = wire.NextSubTask.ContextSeedGuids
                    };
                }

                // Any pause that remains, such as a clarification, a multi-pause batch or a sample
                // pause left after the hop limit, is converted for the UI. Converting a
                // multi-pause batch runs the sampler for its sample entries.
                if (wire.PausedState != null)
                {
                    mapped.IsPaused = true;
                    mapped.PausedState = ConvertBuildPausedState(wire.PausedState);
                }

                return mapped;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new BackendResponse { Success = false, Status = "cancelled", ErrorMessage = "Request cancelled." };
            }
            catch (TaskCanceledException)
            {
                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "Build request timed out"
                };
            }
            catch (Exception ex)
            {
                // Catches network failures, invalid JSON from a wire parse and anything else, and
                // turns each into a failed response with the exception text.
                DevelopmentLogger.LogError("BackendApiClient", ex, "Build planner call to " + endpoint + " failed");
                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "Build request failed: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Leg B post: same shape as Leg A but for /build/edit, /build/csharp, /build/python and
        /// the iterate leaves. On the iterate leaves only, a single bare parameter_data_sample
        /// pause auto-resumes via that leaf's /resume endpoint.
        /// </summary>
        private async Task<(BackendResponse? Terminal, BuildStepWireResponse Response, int StatusCode)> PostBuildLeafAsync(
            string endpoint,
            string json,
            CancellationToken cancellationToken = default)
        {
            // Same post-and-classify steps as PostBuildPlannerAsync, but parsed into the leaf step
            // wire shape and without the DIAG fingerprint line.
            DateTime apiStartTime = DateTime.Now;
            string correlationId = DevelopmentLogger.LogApiCall(_baseUrl, "POST", "/api/commands/" + endpoint);

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await _httpClient.PostAsync("/api/commands/" + endpoint, content, cancellationToken);
            string responseContent = await response.Content.ReadAsStringAsync();
            long apiDurationMs = (long)(DateTime.Now - apiStartTime).TotalMilliseconds;

            // Unlike the planner post, a 410 here never reads the body; the message shown to the
            // user is fixed.
            if (response.StatusCode == HttpStatusCode.Gone)
            {
                DevelopmentLogger.CompleteApiCall(
                    correlationId, false, 410, apiDurationMs,
                    "session_expired",
                    json.Length, responseContent.Length);
                return (new BackendResponse
                {
                    Success = false,
                    IsSessionExpired = true,
                    Status = "session_expired",
                    ErrorMessage = "The Build run for this step has expired. Please re-send your prompt."
                }, null!, (int)response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                return (new BackendResponse
                {
                    Success = false,
                    IsAuthenticationError = true,
                    ErrorMessage = "Authentication failed"
                }, null!, (int)response.StatusCode);
            }

            // Non-success statuses other than 401, 403 and 410 are parsed and returned, so the
            // caller maps the server's Success=false and ErrorMessage itself. Invalid JSON throws
            // to the caller's catch.
            var parsedResponse = JsonConvert.DeserializeObject<BuildStepWireResponse>(responseContent);
            DevelopmentLogger.CompleteApiCall(
                correlationId,
                response.IsSuccessStatusCode,
                (int)response.StatusCode,
                apiDurationMs,
                response.IsSuccessStatusCode ? null : parsedResponse?.ErrorMessage ?? responseContent,
                json.Length,
                responseContent.Length);

            // An empty or "null" body is the only case turned into a parse-failure terminal here.
            if (parsedResponse == null)
            {
                return (new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "Failed to parse Build leaf step response"
                }, null!, (int)response.StatusCode);
            }

            return (null, parsedResponse, (int)response.StatusCode);
        }

        /// <summary>
        /// Shared by all leaf steps. A non-null resumeEndpoint enables automatic sample resumes and
        /// is passed only by the iterate-edit and iterate-script methods. Edit, C# and Python steps
        /// pass null, so their pauses always reach the caller.
        /// </summary>
        private async Task<BackendResponse> SendBuildLeafStepInternalAsync(string endpoint, object request, string? resumeEndpoint = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // Checked before serializing, so no request is built or logged when there is no
                // key.
                if (!_hasApiKey)
                {
                    return new BackendResponse
                    {
                        Success = false,
                        ErrorMessage = "No API key configured. Please set your API key using Ant's Login / Signup component."
                    };
                }

                string json = JsonConvert.SerializeObject(request);

                (BackendResponse? terminal, BuildStepWireResponse wire, int statusCode) = await PostBuildLeafAsync(endpoint, json, cancellationToken);
                if (terminal != null)
                    return terminal;

                // Bounded automatic-resume loop (same mechanism as the planner pump, per-hop
                // /resume call on the method-specific endpoint). Only runs when a resume
                // endpoint is supplied — the iterate-edit and iterate-script leaves.
                int hops = 0;
                // The resumeEndpoint null check comes first, so steps without a resume endpoint
                // never enter the loop even when the reply is a lone sample pause.
                while (resumeEndpoint != null && hops < MaxLeafSampleResumeHops && IsSingleSamplePause(wire.PausedState))
                {
                    hops++;
                    // Index 0 is safe because IsSingleSamplePause has confirmed a one-entry list.
                    PendingPauseResponse pending = wire.PausedState.PendingPauses[0];
                    ParameterDataSampleResponse sampleResults = RunSampler(
                        BuildSampleRequestFromPause(pending.SampleQueries ?? wire.PausedState.SampleQueries));

                    // The iterate resume body carries the SubTaskIndex echoed by the last reply,
                    // so the backend can find the paused leaf run within the Build run.
                    string resumeJson = JsonConvert.SerializeObject(new BuildIterateResumeWireRequest
                    {
                        RunId = wire.PausedState.RunId ?? wire.RunId,
                        SubTaskIndex = wire.SubTaskIndex,
                        PendingPauseResolutions = new List<PendingPauseResolutionRequest>
                        {
                            new PendingPauseResolutionRequest
                            {
                                PendingToolCallId = pending.PendingToolCallId,
                                PauseType = "parameter_data_sample",
                                SampleResults = sampleResults
                            }
                        }
                    });

                    (terminal, wire, statusCode) = await PostBuildLeafAsync(resumeEndpoint, resumeJson, cancellationToken);
                    if (terminal != null)
                        return terminal;
                }

                // Maps the last reply received. statusCode is from that post, which is why
                // IsRateLimited reflects the final hop.
                var mapped = new BackendResponse
                {
                    Success = wire.Success,
                    ErrorMessage = wire.ErrorMessage,
                    ConversationId = wire.ConversationId,
                    RunId = wire.RunId,
                    Status = wire.Status,
                    // Reuse Content for the editor operations text and Code for C#/Python code text.
                    // Callers already distinguish by step kind + leaf method.
                    Content = wire.Operations ?? wire.Code,
                    Response = wire.Operations ?? wire.Code,
                    Code = wire.Code,
                    Message = wire.OutputMessage ?? wire.Message,
                    StepKind = wire.StepKind,
                    SubTaskIndex = wire.SubTaskIndex,
                    TokensUsed = GetTokensUsedFromAdditionalData(wire.AdditionalData),
                    Cost = GetCostFromAdditionalData(wire.AdditionalData),
                    AdditionalData = wire.AdditionalData,
                    IsRateLimited = statusCode == 429
                };

                // A pause still here after the loop is logged with the hop count. That tells apart
                // "never auto-resumed" (hops=0) from "stopped at the limit" (hops=3).
                if (wire.PausedState != null)
                {
                    DevelopmentLogger.LogWarning(
                        "BackendApiClient",
                        $"Build leaf step '{endpoint}' returned an unresolved pause (type={wire.PausedState.PauseType}, hops={hops})");
                    mapped.IsPaused = true;
                    mapped.PausedState = ConvertBuildPausedState(wire.PausedState);
                }

                return mapped;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new BackendResponse { Success = false, Status = "cancelled", ErrorMessage = "Request cancelled." };
            }
            catch (TaskCanceledException)
            {
                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "Build leaf step request timed out"
                };
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", ex, "Build leaf step call to " + endpoint + " failed");
                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "Build leaf step failed: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Converts an ask/edit/script pause into the UI state. The UI shows the questions, and
        /// BuildResolutionList later turns the state back into resume entries.
        /// </summary>
        private GH_Plugin.InlineChat.UI.EditPausedState ConvertEditPausedState(EditPausedStateResponse pausedState)
        {
            // When backend emits multiple pendingPauses in the same batch (e.g. clarification +
            // parameter_data_sample, or two parallel sample queries), surface every
            // non-clarification pause as a pre-resolved entry so ContinueAfterClarification
            // can POST all of them back in one /resume call. A single pause stays on the
            // one-shot path because there is nothing to batch.
            List<UI.PendingPauseResolutionPayload>? preResolvedResolutions = null;
            // Only batches of two or more pauses are sampled here, and the sampling runs right
            // away against the active document. A single pause is either auto-resolved earlier or
            // shown to the user.
            if (pausedState.PendingPauses != null && pausedState.PendingPauses.Count > 1)
            {
                preResolvedResolutions = BuildPreResolvedSampleResolutions(pausedState.PendingPauses);
            }

            // The first clarification entry supplies the context, questions and tool call id.
            // Without one, the legacy top-level Context and Questions are used, and the tool call
            // id stays null.
            var clarificationPause = pausedState.PendingPauses?
                .FirstOrDefault(p => string.Equals(p.PauseType, "clarification", StringComparison.OrdinalIgnoreCase));

            string? resolvedContext = clarificationPause?.Context ?? pausedState.Context;
            List<ClarificationQuestionResponse>? resolvedQuestions = clarificationPause?.Questions ?? pausedState.Questions;
            string? pendingToolCallId = clarificationPause?.PendingToolCallId;

            // PauseType is the top-level value even for a batch, and defaults to "clarification"
            // when empty. Questions are never null, though each question's Options list can be.
            return new UI.EditPausedState
            {
                IsPaused = pausedState.IsPaused,
                PauseType = string.IsNullOrEmpty(pausedState.PauseType) ? "clarification" : pausedState.PauseType,
                Context = resolvedContext,
                Questions = resolvedQuestions?.Select(q => new UI.ClarificationQuestion
                {
                    Id = q.Id,
                    Text = q.Text,
                    Type = q.Type,
                    Options = q.Options?.Select(o => new UI.ClarificationOption
                    {
                        Value = o.Value,
                        Label = o.Label,
                        Description = o.Description
                    }).ToList(),
                    DefaultValue = q.DefaultValue,
                    Required = q.Required,
                    ComponentSelectionHint = q.ComponentSelectionHint
                }).ToList() ?? new List<UI.ClarificationQuestion>(),
                SampleQueries = pausedState.SampleQueries,
                Plan = pausedState.Plan,
                ClarificationPendingToolCallId = pendingToolCallId,
                PreResolvedResolutions = preResolvedResolutions,
                RunId = pausedState.RunId,
                RequestedComponentGuids = pausedState.RequestedComponentGuids,
                RoundtripCount = pausedState.RoundtripCount
            };
        }

        /// <summary>
        /// Reads tokensUsed by formatting the stored value as text and parsing it as an int. "1500"
        /// gives 1500, while a fractional value such as 12.5 or a missing key gives 0.
        /// </summary>
        private int GetTokensUsedFromEdit(EditCommandResponse response)
        {
            if (response?.AdditionalData != null && response.AdditionalData.ContainsKey("tokensUsed"))
            {
                if (int.TryParse(response.AdditionalData["tokensUsed"].ToString(), out int tokens))
                    return tokens;
            }
            return 0;
        }

        /// <summary>
        /// Same text round trip for cost. Both formatting and decimal.TryParse without a culture
        /// argument use the current culture.
        /// </summary>
        private decimal GetCostFromEdit(EditCommandResponse response)
        {
            if (response?.AdditionalData != null && response.AdditionalData.ContainsKey("cost"))
            {
                if (decimal.TryParse(response.AdditionalData["cost"].ToString(), out decimal cost))
                    return cost;
            }
            return 0m;
        }

        /// <summary>
        /// Same lookup as GetTokensUsedFromEdit, taking the dictionary directly so it serves the
        /// Build wire shapes.
        /// </summary>
        private int GetTokensUsedFromAdditionalData(Dictionary<string, object>? additionalData)
        {
            if (additionalData != null && additionalData.ContainsKey("tokensUsed"))
            {
                if (int.TryParse(additionalData["tokensUsed"].ToString(), out int tokens))
                    return tokens;
            }
            return 0;
        }

        /// <summary>
        /// Cost counterpart taking the dictionary directly; a missing key or an unparsable value
        /// gives 0m.
        /// </summary>
        private decimal GetCostFromAdditionalData(Dictionary<string, object>? additionalData)
        {
            if (additionalData != null && additionalData.ContainsKey("cost"))
            {
                if (decimal.TryParse(additionalData["cost"].ToString(), out decimal cost))
                    return cost;
            }
            return 0m;
        }

        /// <summary>
        /// The text is sent in two properties, UserPrompt and FeedbackText. The "feedback" endpoint
        /// name makes SendGenericCommandAsync try the feedback reply shape first.
        /// </summary>
        public async Task<BackendResponse> SendFeedbackAsync(string feedbackText, CancellationToken cancellationToken = default)
        {
            var request = new
            {
                UserPrompt = feedbackText ?? string.Empty,
                FeedbackText = feedbackText ?? string.Empty
            };
            return await SendGenericCommandAsync("feedback", request, cancellationToken);
        }

        /// <summary>
        /// Builds a minimal CommandRequest with only the command, schema and prompt. A paused reply
        /// is auto-resumed through "edit/resume", because SendCommandAsync sends every endpoint
        /// other than "ask" there.
        /// </summary>
        public async Task<BackendResponse> SendExplainCommandAsync(string schemaInformation, string userPrompt, bool skipGuardian = false, CancellationToken cancellationToken = default)
        {
            CommandRequest request = new CommandRequest
            {
                Command = "explain",
                SchemaInformation = schemaInformation ?? string.Empty,
                UserPrompt = userPrompt ?? string.Empty
            };

            return await SendCommandAsync("explain", request, skipGuardian, cancellationToken);
        }

        /// <summary>
        /// Script request with the language normalized, for example "C#" or " cs " to "csharp". It
        /// posts to "script" through SendCommandAsync, so a lone sample pause is resumed through
        /// "edit/resume".
        /// </summary>
        public async Task<BackendResponse> SendScriptCommandAsync(string userPrompt, string language, string schemaInformation, int iterationCount, int maxIterations, string? previousCode, string? previousError, bool skipGuardian = false, bool? useAgenticMode = null, string? conversationId = null, string? scriptPlan = null, string? clarificationContext = null, CancellationToken cancellationToken = default)
        {
            ScriptCommandRequest request = new ScriptCommandRequest
            {
                Command = "script",
                Language = NormalizeBuildScriptLanguage(language),
                UserPrompt = userPrompt ?? string.Empty,
                SchemaInformation = schemaInformation ?? string.Empty,
                IterationCount = iterationCount,
                MaxIterations = maxIterations,
                PreviousCode = previousCode,
                PreviousError = previousError,
                UseAgenticMode = useAgenticMode,
                ConversationId = conversationId,
                ScriptPlan = scriptPlan,
                ClarificationContext = clarificationContext
            };

            return await SendCommandAsync("script", request, skipGuardian, cancellationToken);
        }

        /// <summary>
        /// Posts to script/orchestrate through the generic sender with ReadScriptOrchestrateReply
        /// as the reader. No automatic sample resume happens on this path; pauses reach the caller
        /// converted.
        /// </summary>
        public async Task<BackendResponse> SendScriptOrchestrateAsync(string userPrompt, string schemaInformation, bool databaseInitRequired, string? componentsDatabase, string? conversationId = null, CancellationToken cancellationToken = default)
        {
            CommandRequest request = new CommandRequest
            {
                Command = "script",
                UserPrompt = userPrompt ?? string.Empty,
                SchemaInformation = schemaInformation ?? string.Empty,
                DatabaseInitRequired = databaseInitRequired,
                ComponentsDatabase = componentsDatabase ?? string.Empty,
                ConversationId = conversationId
            };

            return await SendGenericCommandAsync("script/orchestrate", request, cancellationToken, ReadScriptOrchestrateReply);
        }

        public async Task<BackendResponse> ResumeScriptOrchestrateAsync(UI.EditPausedState pausedState, Dictionary<string, UI.ClarificationAnswer> answers, bool skipped, string? additionalSchemaInformation = null, CancellationToken cancellationToken = default)
        {
            // Answers are mapped before the request is built. A null answers map becomes an empty
            // dictionary.
            Dictionary<string, ResumeEditAnswer> mappedAnswers = MapResumeAnswers(answers);

            var request = new ResumeEditRequest
            {
                RunId = pausedState?.RunId,
                PendingPauseResolutions = BuildResolutionList(pausedState!, mappedAnswers, skipped, additionalSchemaInformation)
            };

            return await SendGenericCommandAsync("script/orchestrate/resume", request, cancellationToken, ReadScriptOrchestrateReply);
        }

        /// <summary>
        /// Answers an extract_right_click_schemas pause: the schemas (null where extraction
        /// failed), keyed by the requested guid or name, go back as one JSON object.
        /// </summary>
        public async Task<BackendResponse> ResumeScriptOrchestrateWithPropertiesAsync(UI.EditPausedState pausedState, Dictionary<string, string> rightClickSchemas, CancellationToken cancellationToken = default)
        {
            // Reuses the clarification tool call id recorded on the pause as the id of this
            // right-click-schema resolution.
            var request = new ResumeEditRequest
            {
                RunId = pausedState?.RunId,
                PendingPauseResolutions = new List<PendingPauseResolutionRequest>
                {
                    new PendingPauseResolutionRequest
                    {
                        PendingToolCallId = pausedState?.ClarificationPendingToolCallId,
                        PauseType = "extract_right_click_schemas",
                        AdditionalSchemaInformation = JsonConvert.SerializeObject(rightClickSchemas ?? new Dictionary<string, string>())
                    }
                }
            };

            return await SendGenericCommandAsync("script/orchestrate/resume", request, cancellationToken, ReadScriptOrchestrateReply);
        }

        /// <summary>
        /// Reads a script-orchestrate reply (request or resume). The reply has the edit shape: the
        /// plan, the definition operations in Response, and the intent fields in AdditionalData.
        /// </summary>
        private BackendResponse ReadScriptOrchestrateReply(string responseContent)
        {
            // The ! only silences the nullable warning. An empty or "null" body makes the next
            // line throw, and invalid JSON throws here. Both end in SendGenericCommandAsync's
            // general catch as a communication error.
            EditCommandResponse editResponse = JsonConvert.DeserializeObject<EditCommandResponse>(responseContent)!;
            if (editResponse.PausedState != null)
            {
                // A paused reply is reported as Success=true so callers follow the pause path. The
                // run id falls back to the one stored on the pause.
                return new BackendResponse
                {
                    Success = true,
                    IsPaused = true,
                    PausedState = ConvertEditPausedState(editResponse.PausedState),
                    ConversationId = editResponse.ConversationId,
                    RunId = editResponse.RunId ?? editResponse.PausedState.RunId,
                    Status = editResponse.Status
                };
            }

            // Finished reply: Response fills both Content and Response, and the plan and intent
            // data pass through with token and cost figures read from AdditionalData.
            return new BackendResponse
            {
                Success = editResponse.Success,
                Content = editResponse.Response,
                Response = editResponse.Response,
                ErrorMessage = editResponse.ErrorMessage,
                Plan = editResponse.Plan,
                AdditionalData = editResponse.AdditionalData,
                TokensUsed = GetTokensUsedFromEdit(editResponse),
                Cost = GetCostFromEdit(editResponse),
                ConversationId = editResponse.ConversationId,
                RunId = editResponse.RunId,
                Status = editResponse.Status
            };
        }

        public async Task<GeneralCommandBackendResponse> SendGeneralCommandAsync(string userPrompt, CancellationToken cancellationToken = default)
        {
            // The reply has a shape of its own, kept as the skeleton reads it; a failure from the
            // skeleton (error status, no API key, no connection) is copied into that shape.
            GeneralCommandBackendResponse? reply = null;
            // The reader callback is used only to capture the typed reply on a success status; the
            // BackendResponse it returns is a placeholder. If the post fails before the reader
            // runs, reply stays null.
            BackendResponse posted = await SendGenericCommandAsync("general", new { UserPrompt = userPrompt ?? string.Empty }, cancellationToken,
                responseContent => { reply = JsonConvert.DeserializeObject<GeneralCommandBackendResponse>(responseContent)!; return new BackendResponse(); });
            // With no captured reply, the failure text and auth/rate-limit flags from the generic
            // result are copied into the general-command shape. Success is false in that case.
            return reply ?? new GeneralCommandBackendResponse
            {
                Success = false,
                ErrorMessage = posted.ErrorMessage,
                IsAuthenticationError = posted.IsAuthenticationError,
                IsRateLimited = posted.IsRateLimited
            };
        }

        /// <summary>
        /// Takes no cancellation token, so the call is bounded only by the client Timeout.
        /// </summary>
        public async Task<bool> IsBackendAvailableAsync()
        {
            try
            {
                DateTime healthCheckStart = DateTime.Now;
                // /livez only answers whether the service is up. Any 2xx counts as available, and
                // a failure to connect is caught below and reported as false.
                HttpResponseMessage response = await _httpClient.GetAsync("/livez");
                bool isAvailable = response.IsSuccessStatusCode;
                DevelopmentLogger.LogInfo("BackendApiClient", $"health check {_baseUrl}/livez -> {(int)response.StatusCode} in {(long)(DateTime.Now - healthCheckStart).TotalMilliseconds}ms");
                return isAvailable;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", ex, "Backend health check failed for " + _baseUrl);
                return false;
            }
        }

        /// <summary>
        /// The full health endpoint returns a detailed body. Failures are reported through
        /// BackendHealthResponse.Down with a short reason text instead of an exception.
        /// </summary>
        public async Task<BackendHealthResponse> GetHealthAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The using block disposes the response once the body has been read.
                using (HttpResponseMessage response = await _httpClient.GetAsync("/healthz/full", cancellationToken))
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        return BackendHealthResponse.Down("HTTP " + ((int)response.StatusCode).ToString());

                    BackendHealthResponse? health = JsonConvert.DeserializeObject<BackendHealthResponse>(responseContent);
                    if (health == null)
                        return BackendHealthResponse.Down("empty body");

                    // Success is set locally, so the wire body does not need to carry it.
                    health.Success = true;
                    return health;
                }
            }
            catch (OperationCanceledException)
            {
                return BackendHealthResponse.Down("cancelled");
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", ex, "GetHealthAsync failed");
                return BackendHealthResponse.Down(ex.Message);
            }
        }

        /// <summary>
        /// No API key check: the request goes out with whatever default headers this client has.
        /// Any failure returns null, so callers cannot tell an error from an empty answer by the
        /// result alone.
        /// </summary>
        public async Task<List<WelcomeCardData>?> GetWelcomeCardsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                using (HttpResponseMessage response = await _httpClient.GetAsync("/api/welcome-cards", cancellationToken))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        DevelopmentLogger.LogWarning("BackendApiClient", "GetWelcomeCardsAsync non-success: HTTP " + ((int)response.StatusCode).ToString());
                        return null;
                    }

                    // A body of "null" also gives null here. A JSON array gives the list of cards.
                    return JsonConvert.DeserializeObject<List<WelcomeCardData>>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", ex, "GetWelcomeCardsAsync failed");
                return null;
            }
        }

        /// <summary>
        /// Usage needs a key, so a missing one is reported before any request is made.
        /// </summary>
        public async Task<UserAccountUsageResponse> GetAccountUsageAsync(CancellationToken cancellationToken = default)
        {
            if (!_hasApiKey)
                return new UserAccountUsageResponse { Success = false, ErrorMessage = "No API key configured" };

            try
            {
                using (HttpResponseMessage response = await _httpClient.GetAsync("/api/commands/account/usage", cancellationToken))
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        return new UserAccountUsageResponse { Success = false, ErrorMessage = "HTTP " + ((int)response.StatusCode).ToString() };

                    UserAccountUsageResponse? usage = JsonConvert.DeserializeObject<UserAccountUsageResponse>(responseContent);
                    if (usage == null)
                        return new UserAccountUsageResponse { Success = false, ErrorMessage = "empty body" };

                    // As with health, Success is set locally after a successful parse.
                    usage.Success = true;
                    return usage;
                }
            }
            catch (OperationCanceledException)
            {
                return new UserAccountUsageResponse { Success = false, ErrorMessage = "cancelled" };
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", ex, "GetAccountUsageAsync failed");
                return new UserAccountUsageResponse { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Core sender for ask/explain/script. It posts the request, optionally asks the backend to
        /// skip its guardian check, auto-resolves lone sample pauses, and maps success, paused and
        /// error replies into BackendResponse.
        /// </summary>
        private async Task<BackendResponse> SendCommandAsync(string endpoint, CommandRequest request, bool skipGuardian = false, CancellationToken cancellationToken = default)
        {
            // Declared outside the try so the catch blocks can close the log entry opened below.
            string? correlationId = null;
            try
            {
                if (!_hasApiKey)
                {
                    return new BackendResponse
                    {
                        Success = false,
                        ErrorMessage = "❌ No API key configured\n\nPlease set your API key using Ant's Login / Signup component\n"
                    };
                }

                DateTime apiStartTime = DateTime.Now;
                string json = JsonConvert.SerializeObject(request);
                correlationId = DevelopmentLogger.LogApiCall(_baseUrl, "POST", "/api/commands/" + endpoint);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                // The skip header is set on this request only. Adding it to DefaultRequestHeaders
                // would send it on every later call from this client.
                if (skipGuardian)
                {
                    var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/commands/" + endpoint) { Content = content };
                    httpRequest.Headers.Add("X-Skip-Guardian", "true");
                    response = await _httpClient.SendAsync(httpRequest, cancellationToken);
                }
                else
                {
                    response = await _httpClient.PostAsync("/api/commands/" + endpoint, content, cancellationToken);
                }

                string responseContent = await response.Content.ReadAsStringAsync();
                long apiDurationMs = (long)(DateTime.Now - apiStartTime).TotalMilliseconds;

                // Any 2xx is treated as a command reply and parsed. Other statuses go to the error
                // branch below.
                if (response.IsSuccessStatusCode)
                {
                    CommandResponse commandResponse = JsonConvert.DeserializeObject<CommandResponse>(responseContent)!;
                    DevelopmentLogger.CompleteApiCall(correlationId, true, (int)response.StatusCode, apiDurationMs, null, json.Length, responseContent.Length);

                    // The ?. guards an empty or "null" body; such a body then reaches the ! below
                    // and throws into the general catch.
                    if (commandResponse?.PausedState != null)
                    {
                        // The resume endpoint is chosen by the original endpoint: "ask" resumes
                        // through "ask/resume", and every other endpoint, such as explain and
                        // script, through "edit/resume".
                        BackendResponse? autoResolved = await TryAutoResolveSamplePauseAsync(
                            commandResponse.PausedState,
                            endpoint == "ask" ? "ask/resume" : "edit/resume",
                            commandResponse.ConversationId,
                            cancellationToken);
                        if (autoResolved != null)
                            return autoResolved;

                        // Success is true for a paused reply because the call itself succeeded.
                        // Multi-pause batches are sampled inside ConvertEditPausedState.
                        return new BackendResponse
                        {
                            Success = true,
                            IsPaused = true,
                            PausedState = ConvertEditPausedState(commandResponse.PausedState),
                            ConversationId = commandResponse.ConversationId,
                            RunId = commandResponse.RunId ?? commandResponse.PausedState.RunId,
                            Status = commandResponse.Status,
                            ContextInfo = commandResponse.ContextInfo
                        };
                    }

                    // Finished command reply. RequiresRetry, Code and ParameterModifications pass
                    // through for the script and edit callers.
                    return new BackendResponse
                    {
                        Success = commandResponse!.Success,
                        Content = commandResponse.Response,
                        ErrorMessage = commandResponse.ErrorMessage,
                        TokensUsed = GetTokensUsed(commandResponse),
                        Cost = GetCost(commandResponse),
                        Code = commandResponse.Code,
                        Message = commandResponse.Message,
                        RequiresRetry = commandResponse.RequiresRetry,
                        ConversationId = commandResponse.ConversationId,
                        RunId = commandResponse.RunId,
                        AskForRating = commandResponse.AskForRating,
                        Status = commandResponse.Status,
                        AdditionalData = commandResponse.AdditionalData,
                        ContextInfo = commandResponse.ContextInfo,
                        ParameterModifications = commandResponse.ParameterModifications
                    };
                }

                string errorMessage;
                string? errorStatus = null;
                try
                {
                    // The error body is parsed for the server's ErrorMessage and Status. Without
                    // an ErrorMessage, the text falls back to the status name, for example
                    // "Backend API error: BadRequest".
                    CommandResponse? errorResponse = JsonConvert.DeserializeObject<CommandResponse>(responseContent);
                    errorMessage = errorResponse?.ErrorMessage ?? $"Backend API error: {response.StatusCode}";
                    errorStatus = errorResponse?.Status;
                }
                catch
                {
                    // A non-JSON body such as an HTML error page makes deserialization throw. The
                    // raw body is then appended, giving "Backend API error: InternalServerError -
                    // <body text>".
                    errorMessage = $"Backend API error: {response.StatusCode} - {responseContent}";
                }

                DevelopmentLogger.CompleteApiCall(correlationId, false, (int)response.StatusCode, apiDurationMs, errorMessage, json.Length, responseContent.Length);

                // 401 and 403 set IsAuthenticationError, and 429 sets IsRateLimited, so callers
                // can react without parsing the message.
                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = errorMessage,
                    Status = errorStatus,
                    IsAuthenticationError = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden,
                    IsRateLimited = response.StatusCode == (HttpStatusCode)429
                };
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                DevelopmentLogger.CompleteApiCall(correlationId, false, null, null, "cancelled by user", null, null);
                return new BackendResponse { Success = false, Status = "cancelled", ErrorMessage = "Request cancelled." };
            }
            catch (HttpRequestException ex)
            {
                DevelopmentLogger.CompleteApiCall(correlationId, false, null, null, "Connection failed: " + ex.Message, null, null);
                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "❌ Cannot connect to backend at " + _baseUrl + "\n\nPlease check:\n• Backend service is running\n• URL in dev-settings.json is correct\n• No firewall blocking the connection\n\nError details: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                DevelopmentLogger.CompleteApiCall(correlationId, false, null, null, ex.Message, null, null);
                DevelopmentLogger.LogError("BackendApiClient", ex, "Error calling backend API");
                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "Error communicating with backend: " + ex.Message
                };
            }
        }

        /// <param name="readReply">Reads a success body of a shape of its own; without it the feedback
        /// and generic command shapes are read.</param>
        private async Task<BackendResponse> SendGenericCommandAsync(string endpoint, object request, CancellationToken cancellationToken = default, Func<string, BackendResponse>? readReply = null)
        {
            string? correlationId = null;
            try
            {
                if (!_hasApiKey)
                {
                    return new BackendResponse
                    {
                        Success = false,
                        ErrorMessage = "❌ No API key configured\n\nPlease set your API key using Ant's Login / Signup component\n"
                    };
                }

                DateTime apiStartTime = DateTime.Now;
                string json = JsonConvert.SerializeObject(request);
                correlationId = DevelopmentLogger.LogApiCall(_baseUrl, "POST", "/api/commands/" + endpoint);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _httpClient.PostAsync("/api/commands/" + endpoint, content, cancellationToken);
                string responseContent = await response.Content.ReadAsStringAsync();
                long apiDurationMs = (long)(DateTime.Now - apiStartTime).TotalMilliseconds;

                if (response.IsSuccessStatusCode)
                {
                    // A custom reader fully replaces the built-in shapes. If it throws, the
                    // exception skips the success log and lands in this method's general catch.
                    if (readReply != null)
                    {
                        BackendResponse reply = readReply(responseContent);
                        DevelopmentLogger.CompleteApiCall(correlationId, true, (int)response.StatusCode, apiDurationMs, null, json.Length, responseContent.Length);
                        return reply;
                    }

                    // Only the "feedback" endpoint tries the feedback shape. Output is preferred
                    // over Response for the text.
                    if (endpoint == "feedback")
                    {
                        try
                        {
                            FeedbackCommandResponse feedbackResponse = JsonConvert.DeserializeObject<FeedbackCommandResponse>(responseContent)!;
                            DevelopmentLogger.CompleteApiCall(correlationId, true, (int)response.StatusCode, apiDurationMs, null, json.Length, responseContent.Length);
                            return new BackendResponse
                            {
                                Success = feedbackResponse.Success,
                                Content = feedbackResponse.Output ?? feedbackResponse.Response,
                                Response = feedbackResponse.Output ?? feedbackResponse.Response,
                                ErrorMessage = feedbackResponse.ErrorMessage
                            };
                        }
                        catch
                        {
                            // Not a feedback-shaped body; fall back to the generic command response.
                        }
                    }

                    // Generic shape for every other endpoint, and for a feedback body that failed
                    // the feedback parse. Content and Response both get the reply text.
                    CommandResponse commandResponse = JsonConvert.DeserializeObject<CommandResponse>(responseContent)!;
                    DevelopmentLogger.CompleteApiCall(correlationId, true, (int)response.StatusCode, apiDurationMs, null, json.Length, responseContent.Length);
                    return new BackendResponse
                    {
                        Success = commandResponse.Success,
                        Content = commandResponse.Response,
                        ErrorMessage = commandResponse.ErrorMessage,
                        Response = commandResponse.Response
                    };
                }

                string errorMessage;
                try
                {
                    // Same error-text rules as SendCommandAsync: the server's ErrorMessage first,
                    // then the status name, and the raw body when the body is not JSON. Unlike
                    // that method, the Status field is not kept.
                    errorMessage = JsonConvert.DeserializeObject<CommandResponse>(responseContent)?.ErrorMessage ?? $"Backend API error: {response.StatusCode}";
                }
                catch
                {
                    errorMessage = $"Backend API error: {response.StatusCode} - {responseContent}";
                }

                DevelopmentLogger.CompleteApiCall(correlationId, false, (int)response.StatusCode, apiDurationMs, errorMessage, json.Length, responseContent.Length);

                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = errorMessage,
                    IsAuthenticationError = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden,
                    IsRateLimited = response.StatusCode == (HttpStatusCode)429
                };
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                DevelopmentLogger.CompleteApiCall(correlationId, false, null, null, "cancelled by user", null, null);
                return new BackendResponse { Success = false, Status = "cancelled", ErrorMessage = "Request cancelled." };
            }
            catch (HttpRequestException ex)
            {
                DevelopmentLogger.CompleteApiCall(correlationId, false, null, null, "Connection failed: " + ex.Message, null, null);
                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "❌ Cannot connect to backend at " + _baseUrl + "\n\nPlease check:\n• Backend service is running\n• URL in dev-settings.json is correct\n• No firewall blocking the connection\n\nError details: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                DevelopmentLogger.CompleteApiCall(correlationId, false, null, null, "Unexpected error: " + ex.Message, null, null);
                DevelopmentLogger.LogError("BackendApiClient", ex, "Error calling backend API");
                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "Error communicating with backend: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Token count for command replies. It reads AdditionalData["tokensUsed"] as text and
        /// returns 0 when the key is missing or the value does not parse as an int.
        /// </summary>
        private int GetTokensUsed(CommandResponse response)
        {
            if (response?.AdditionalData != null && response.AdditionalData.ContainsKey("tokensUsed"))
            {
                if (int.TryParse(response.AdditionalData["tokensUsed"].ToString(), out int tokens))
                    return tokens;
            }
            return 0;
        }

        /// <summary>
        /// Cost for command replies, parsed from AdditionalData["cost"] with the current culture. A
        /// missing key or unparsable value gives 0m.
        /// </summary>
        private decimal GetCost(CommandResponse response)
        {
            if (response?.AdditionalData != null && response.AdditionalData.ContainsKey("cost"))
            {
                if (decimal.TryParse(response.AdditionalData["cost"].ToString(), out decimal cost))
                    return cost;
            }
            return 0m;
        }

        /// <summary>
        /// Telemetry post with no API key check. Every exception, including cancellation, becomes
        /// false, and the reply body is never read.
        /// </summary>
        public async Task<bool> SendClientEventsAsync(object payload, CancellationToken cancellationToken = default)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                return (await _httpClient.PostAsync("/api/telemetry/client-events", content, cancellationToken)).IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same send-and-report-success pattern as the telemetry call, aimed at the environment
        /// endpoint.
        /// </summary>
        public async Task<bool> SendEnvironmentInfoAsync(object payload, CancellationToken cancellationToken = default)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                return (await _httpClient.PostAsync("/api/commands/environment", content, cancellationToken)).IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Disposes only this instance's HttpClient. The static handler stays open for other
        /// clients because it was passed with disposeHandler set to false.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }

        /// <summary>
        /// Starts a Build run. The request goes through the planner pump, which auto-resumes up to
        /// MaxPlannerSampleResumeHops lone sample pauses before returning the next sub-task, a
        /// pause or a final answer. Context and AdditionalData on the request are left null.
        /// </summary>
        public async Task<BackendResponse> SendBuildPlannerAsync(string userPrompt, string schemaInformation, bool databaseInitRequired, string componentsDatabase, int maxToolIterations = 12, string? conversationId = null, IEnumerable<string>? selectedPluginNames = null, string? userMessageId = null, IEnumerable<string>? attachedFileIds = null, IEnumerable<string>? initialSchemaSeedGuids = null, IEnumerable<string>? selectedSubPluginNames = null, CancellationToken cancellationToken = default)
        {
            var request = new BuildPlannerWireRequest
            {
                UserPrompt = userPrompt ?? string.Empty,
                SchemaInformation = schemaInformation ?? string.Empty,
                DatabaseInitRequired = databaseInitRequired,
                ComponentsDatabase = componentsDatabase ?? string.Empty,
                MaxToolIterations = maxToolIterations,
                ConversationId = conversationId,
                SelectedPluginNames = NormalizePluginNames(selectedPluginNames),
                SelectedSubPluginNames = NormalizePluginNames(selectedSubPluginNames),
                UserMessageId = userMessageId,
                AttachedFileIds = attachedFileIds?.ToList(),
                InitialSchemaSeedGuids = initialSchemaSeedGuids?.ToList()
            };

            return await SendBuildPlannerInternalAsync("build/planner", request, cancellationToken);
        }

        /// <summary>
        /// Editor leaf step for one sub-task. No resume endpoint is passed, so any pause, even a
        /// lone sample pause, is returned to the caller.
        /// </summary>
        public async Task<BackendResponse> SendBuildEditStepAsync(string runId, string subTaskInstruction, Dictionary<string, object> hints, string schemaInformation, int subTaskIndex, IEnumerable<string>? selectedPluginNames = null, string? conversationId = null, string? userMessageId = null, CancellationToken cancellationToken = default)
        {
            var request = new BuildEditStepWireRequest
            {
                RunId = runId,
                SubTaskInstruction = subTaskInstruction ?? string.Empty,
                Hints = hints,
                SchemaInformation = schemaInformation ?? string.Empty,
                SubTaskIndex = subTaskIndex,
                SelectedPluginNames = NormalizePluginNames(selectedPluginNames),
                ConversationId = conversationId,
                UserMessageId = userMessageId
            };

            return await SendBuildLeafStepInternalAsync("build/edit", request, null, cancellationToken);
        }

        /// <summary>
        /// C# and Python steps share one body with no language field; the endpoint path alone
        /// selects the language.
        /// </summary>
        public async Task<BackendResponse> SendBuildCSharpStepAsync(string runId, string subTaskInstruction, Dictionary<string, object> hints, string schemaInformation, int subTaskIndex, IEnumerable<string>? selectedPluginNames = null, string? conversationId = null, string? userMessageId = null, CancellationToken cancellationToken = default)
        {
            return await SendBuildScriptStepInternalAsync("build/csharp", runId, subTaskInstruction, hints, schemaInformation, subTaskIndex, selectedPluginNames, conversationId, userMessageId, cancellationToken);
        }

        /// <summary>
        /// Python counterpart of the C# step, differing only in the endpoint path.
        /// </summary>
        public async Task<BackendResponse> SendBuildPythonStepAsync(string runId, string subTaskInstruction, Dictionary<string, object> hints, string schemaInformation, int subTaskIndex, IEnumerable<string>? selectedPluginNames = null, string? conversationId = null, string? userMessageId = null, CancellationToken cancellationToken = default)
        {
            return await SendBuildScriptStepInternalAsync("build/python", runId, subTaskInstruction, hints, schemaInformation, subTaskIndex, selectedPluginNames, conversationId, userMessageId, cancellationToken);
        }

        /// <summary>
        /// Builds the shared script-step body and sends it with no resume endpoint, so pauses are
        /// not auto-resolved here.
        /// </summary>
        private async Task<BackendResponse> SendBuildScriptStepInternalAsync(string endpoint, string runId, string subTaskInstruction, Dictionary<string, object> hints, string schemaInformation, int subTaskIndex, IEnumerable<string>? selectedPluginNames, string? conversationId, string? userMessageId, CancellationToken cancellationToken = default)
        {
            var request = new BuildScriptStepWireRequest
            {
                RunId = runId,
                SubTaskInstruction = subTaskInstruction ?? string.Empty,
                Hints = hints,
                SchemaInformation = schemaInformation ?? string.Empty,
                SubTaskIndex = subTaskIndex,
                SelectedPluginNames = NormalizePluginNames(selectedPluginNames),
                ConversationId = conversationId,
                UserMessageId = userMessageId
            };

            return await SendBuildLeafStepInternalAsync(endpoint, request, null, cancellationToken);
        }

        /// <summary>
        /// Repair loop for an editor sub-task. It passes its leaf resume endpoint, so lone sample
        /// pauses during the fix are resumed automatically, up to MaxLeafSampleResumeHops times.
        /// </summary>
        public async Task<BackendResponse> SendBuildIterateEditAsync(string runId, string schemaInformation, string errorsAndWarnings, int iterationNumber, int subTaskIndex, string? originalPlan = null, string? editorOutputMessage = null, string? previousOperations = null, int maxToolIterations = 5, IEnumerable<string>? selectedPluginNames = null, string? conversationId = null, IReadOnlyList<IterationHistoryEntry>? iterationHistory = null, CancellationToken cancellationToken = default)
        {
            var request = new BuildIterateEditWireRequest
            {
                RunId = runId,
                SchemaInformation = schemaInformation ?? string.Empty,
                ErrorsAndWarnings = errorsAndWarnings ?? string.Empty,
                OriginalPlan = originalPlan,
                EditorOutputMessage = editorOutputMessage,
                PreviousOperations = previousOperations,
                IterationNumber = iterationNumber,
                MaxToolIterations = maxToolIterations,
                SelectedPluginNames = NormalizePluginNames(selectedPluginNames),
                SubTaskIndex = subTaskIndex,
                ConversationId = conversationId,
                IterationHistory = MapIterationHistory(iterationHistory)
            };

            return await SendBuildLeafStepInternalAsync("build/iterate-edit", request, "build/iterate-edit/resume", cancellationToken);
        }

        /// <summary>
        /// Repair loop for a script sub-task. The language is normalized, and null texts become
        /// empty strings except ScriptPlan and PluginNotes, which stay null.
        /// </summary>
        public async Task<BackendResponse> SendBuildIterateScriptAsync(string runId, string language, string previousCode, string errorMessage, string originalUserPrompt, string schemaInformation, int iterationNumber, int subTaskIndex, string? scriptPlan = null, string? pluginNotes = null, int? maxIterations = null, string? conversationId = null, IEnumerable<string>? selectedPluginNames = null, string? userMessageId = null, IReadOnlyList<IterationHistoryEntry>? iterationHistory = null, CancellationToken cancellationToken = default)
        {
            var request = new BuildIterateScriptWireRequest
            {
                RunId = runId,
                Language = NormalizeBuildScriptLanguage(language),
                PreviousCode = previousCode ?? string.Empty,
                ErrorMessage = errorMessage ?? string.Empty,
                OriginalUserPrompt = originalUserPrompt ?? string.Empty,
                SchemaInformation = schemaInformation ?? string.Empty,
                ScriptPlan = scriptPlan,
                PluginNotes = pluginNotes,
                IterationNumber = iterationNumber,
                MaxIterations = maxIterations,
                SubTaskIndex = subTaskIndex,
                ConversationId = conversationId,
                UserMessageId = userMessageId,
                SelectedPluginNames = NormalizePluginNames(selectedPluginNames),
                IterationHistory = MapIterationHistory(iterationHistory)
            };

            return await SendBuildLeafStepInternalAsync("build/iterate-script", request, "build/iterate-script/resume", cancellationToken);
        }

        public async Task<BackendResponse> ResumeBuildWithSubTaskResultAsync(string runId, BuildSubTaskResultPayload result, CancellationToken cancellationToken = default)
        {
            // Thrown before the try in the planner pump, so unlike most failures here it reaches
            // the caller as an exception.
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            // Reports a finished sub-task to the planner. Null Kind and Summary are sent as empty
            // strings, while the schema, seed guids and failed operations pass through unchanged.
            var request = new BuildResumeWireRequest
            {
                RunId = runId,
                ResumeKind = "subtask_result",
                CompletedSubTaskResult = new BuildSubTaskResultWire
                {
                    Kind = result.Kind ?? string.Empty,
                    Success = result.Success,
                    Summary = result.Summary ?? string.Empty,
                    ErrorMessage = result.ErrorMessage,
                    SubTaskIndex = result.SubTaskIndex,
                    PostSubTaskSchema = result.PostSubTaskSchema,
                    SeedGuids = result.SeedGuids,
                    FailedOperations = result.FailedOperations
                }
            };

            // Goes through the planner pump, so the reply can itself be a lone sample pause that
            // is then auto-resumed.
            return await SendBuildPlannerInternalAsync("build/resume", request, cancellationToken);
        }

        public async Task<BackendResponse> ResumeBuildAfterClarificationAsync(UI.EditPausedState pausedState, Dictionary<string, UI.ClarificationAnswer> answers, bool skipped, string? additionalSchemaInformation = null, CancellationToken cancellationToken = default)
        {
            Dictionary<string, ResumeEditAnswer> mappedAnswers = MapResumeAnswers(answers);

            // Clarification answers first, then any sample results computed while the pause was
            // converted, all in one /build/resume call.
            List<PendingPauseResolutionRequest> resolutions = BuildResolutionList(pausedState, mappedAnswers, skipped, additionalSchemaInformation);
            var request = new BuildResumeWireRequest
            {
                RunId = pausedState?.RunId,
                ResumeKind = "clarification",
                PendingPauseResolutions = resolutions
            };

            return await SendBuildPlannerInternalAsync("build/resume", request, cancellationToken);
        }

        /// <summary>
        /// Ask-side clarification resume. It goes through PostResumeAsync, which auto-resumes a
        /// following lone sample pause through "ask/resume" again.
        /// </summary>
        public async Task<BackendResponse> ResumeAskAfterClarificationAsync(UI.EditPausedState pausedState, Dictionary<string, UI.ClarificationAnswer> answers, bool skipped, string? additionalSchemaInformation = null, CancellationToken cancellationToken = default)
        {
            Dictionary<string, ResumeEditAnswer> mappedAnswers = MapResumeAnswers(answers);

            var request = new ResumeEditRequest
            {
                RunId = pausedState?.RunId,
                PendingPauseResolutions = BuildResolutionList(pausedState!, mappedAnswers, skipped, additionalSchemaInformation)
            };

            return await PostResumeAsync("ask/resume", JsonConvert.SerializeObject(request), cancellationToken);
        }

        public async Task<bool> CancelBuildRunAsync(string runId, CancellationToken cancellationToken = default)
        {
            // Returns false before any request when there is no key or no run id.
            if (!_hasApiKey || string.IsNullOrEmpty(runId))
                return false;

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(new { RunId = runId }), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _httpClient.PostAsync("/api/commands/build/cancel", content, cancellationToken);
                // A 404 counts as success: the run is already gone, which is the state a cancel
                // asks for.
                return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rating needs both a key and a run id. Any HTTP or network failure is reported as false.
        /// </summary>
        public async Task<bool> RateResponseAsync(string runId, bool isPositive, CancellationToken cancellationToken = default)
        {
            if (!_hasApiKey || string.IsNullOrEmpty(runId))
                return false;

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(new { RunId = runId, IsPositive = isPositive }), Encoding.UTF8, "application/json");
                return (await _httpClient.PostAsync("/api/commands/response-rating", content, cancellationToken)).IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the server's result fields with Success taken from the HTTP status, so a
        /// rejected submission can still carry its body fields back.
        /// </summary>
        public async Task<ProfileWriteResult> SubmitProfileAsync(ProfileSubmitRequest request, CancellationToken cancellationToken = default)
        {
            if (!_hasApiKey)
                return new ProfileWriteResult { Success = false };

            try
            {
                var payload = new
                {
                    request.FirstName,
                    request.LastName,
                    request.CountryCode,
                    AccountType = request.AccountType.HasValue ? (int)request.AccountType.Value : (int?)null,
                    request.VatId,
                    request.AcceptTerms
                };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _httpClient.PostAsync("/api/commands/profile", content, cancellationToken);
                // An empty or "null" body gives a fresh result object. A non-JSON body throws and
                // is reported by the catch as Success=false.
                ProfileWriteResult result = JsonConvert.DeserializeObject<ProfileWriteResult>(await response.Content.ReadAsStringAsync()) ?? new ProfileWriteResult();
                result.Success = response.IsSuccessStatusCode;
                return result;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", "SubmitProfileAsync failed: " + ex.Message, null);
                return new ProfileWriteResult { Success = false };
            }
        }

        /// <summary>
        /// Returns null for no key, any non-success status or any exception, so callers cannot tell
        /// these cases apart from the result.
        /// </summary>
        public async Task<PluginProfileStatus?> GetProfileStatusAsync(CancellationToken cancellationToken = default)
        {
            if (!_hasApiKey)
                return null;

            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync("/api/commands/profile-status", cancellationToken);
                if (!response.IsSuccessStatusCode)
                    return null;

                return JsonConvert.DeserializeObject<PluginProfileStatus>(await response.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", "GetProfileStatusAsync failed: " + ex.Message, null);
                return null;
            }
        }

        /// <summary>
        /// Same null-for-every-failure convention as the profile status read.
        /// </summary>
        public async Task<CustomInstructionsDto?> GetCustomInstructionsAsync(CancellationToken cancellationToken = default)
        {
            if (!_hasApiKey)
                return null;

            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync("/api/commands/custom-instructions", cancellationToken);
                if (!response.IsSuccessStatusCode)
                    return null;

                return JsonConvert.DeserializeObject<CustomInstructionsDto>(await response.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", "GetCustomInstructionsAsync failed: " + ex.Message, null);
                return null;
            }
        }

        /// <summary>
        /// PUT replaces the stored instructions. Success reflects only the HTTP status, and the
        /// parsed body carries any other fields.
        /// </summary>
        public async Task<CustomInstructionsWriteResult> SaveCustomInstructionsAsync(string instructions, CancellationToken cancellationToken = default)
        {
            if (!_hasApiKey)
                return new CustomInstructionsWriteResult { Success = false };

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(new { Instructions = instructions }), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _httpClient.PutAsync("/api/commands/custom-instructions", content, cancellationToken);
                CustomInstructionsWriteResult result = JsonConvert.DeserializeObject<CustomInstructionsWriteResult>(await response.Content.ReadAsStringAsync()) ?? new CustomInstructionsWriteResult();
                result.Success = response.IsSuccessStatusCode;
                return result;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", "SaveCustomInstructionsAsync failed: " + ex.Message, null);
                return new CustomInstructionsWriteResult { Success = false };
            }
        }

        /// <summary>
        /// Build counterpart of ConvertEditPausedState with the same batch, clarification and
        /// fallback rules. The Build wire has no plan, requested guids or roundtrip count, so Plan
        /// is null and the other two keep their defaults.
        /// </summary>
        private GH_Plugin.InlineChat.UI.EditPausedState ConvertBuildPausedState(BuildPausedWire pausedState)
        {
            List<UI.PendingPauseResolutionPayload>? preResolvedResolutions = null;
            // As on the edit side, multi-pause batches are sampled here, during conversion.
            if (pausedState.PendingPauses != null && pausedState.PendingPauses.Count > 1)
            {
                preResolvedResolutions = BuildPreResolvedSampleResolutions(pausedState.PendingPauses);
            }

            var clarificationPause = pausedState.PendingPauses?
                .FirstOrDefault(p => string.Equals(p.PauseType, "clarification", StringComparison.OrdinalIgnoreCase));

            string? resolvedContext = clarificationPause?.Context ?? pausedState.Context;
            List<ClarificationQuestionResponse>? resolvedQuestions = clarificationPause?.Questions ?? pausedState.Questions;
            string? pendingToolCallId = clarificationPause?.PendingToolCallId;

            return new UI.EditPausedState
            {
                IsPaused = pausedState.IsPaused,
                PauseType = string.IsNullOrEmpty(pausedState.PauseType) ? "clarification" : pausedState.PauseType,
                Context = resolvedContext,
                Questions = resolvedQuestions?.Select(q => new UI.ClarificationQuestion
                {
                    Id = q.Id,
                    Text = q.Text,
                    Type = q.Type,
                    Options = q.Options?.Select(o => new UI.ClarificationOption
                    {
                        Value = o.Value,
                        Label = o.Label,
                        Description = o.Description
                    }).ToList(),
                    DefaultValue = q.DefaultValue,
                    Required = q.Required,
                    ComponentSelectionHint = q.ComponentSelectionHint
                }).ToList() ?? new List<UI.ClarificationQuestion>(),
                SampleQueries = pausedState.SampleQueries,
                Plan = null,
                ClarificationPendingToolCallId = pendingToolCallId,
                PreResolvedResolutions = preResolvedResolutions,
                RunId = pausedState.RunId
            };
        }

        /// <summary>
        /// Maps aliases to the two values sent on the wire. Null or blank gives "csharp", " PY "
        /// gives "python", and any other value is trimmed, lowercased and passed on, for example
        /// "Ruby" becomes "ruby".
        /// </summary>
        private static string NormalizeBuildScriptLanguage(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "csharp";

            string normalized = raw.Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "csharp":
                case "cs":
                case "c#":
                    return "csharp";
                case "python":
                case "py":
                    return "python";
                default:
                    return normalized;
            }
        }

        /// <summary>
        /// Copies the caller's history into fresh wire entries so no caller object is serialized as
        /// is.
        /// </summary>
        private static List<IterationHistoryEntry>? MapIterationHistory(IReadOnlyList<IterationHistoryEntry>? history)
        {
            // Null or empty history becomes null on the wire, matching "no prior iteration".
            if (history == null || history.Count == 0)
                return null;

            var mapped = new List<IterationHistoryEntry>(history.Count);
            foreach (IterationHistoryEntry entry in history)
            {
                // Null entries are dropped. A list made only of nulls therefore gives an empty
                // list, not null.
                if (entry == null)
                    continue;

                // Null strings become empty strings and a null error list becomes an empty list.
                // For example, {Iter=1, Status=null} becomes {Iter=1, Status="", Summary="",
                // OutputMessage="", ErrorsRemaining=[]}.
                mapped.Add(new IterationHistoryEntry
                {
                    Iter = entry.Iter,
                    Status = entry.Status ?? string.Empty,
                    Summary = entry.Summary ?? string.Empty,
                    OutputMessage = entry.OutputMessage ?? string.Empty,
                    ErrorsRemaining = entry.ErrorsRemaining ?? new List<string>()
                });
            }

            return mapped;
        }

        /// <summary>
        /// Uploads one file as multipart form data, optionally tied to a conversation. This method
        /// does not write API log entries, and every exception, including a missing file or
        /// cancellation, becomes a failed result.
        /// </summary>
        public async Task<FileUploadBackendResponse> UploadFileAsync(string filePath, string? conversationId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!_hasApiKey)
                {
                    return new FileUploadBackendResponse
                    {
                        Success = false,
                        ErrorMessage = "No API key configured",
                        IsAuthenticationError = true
                    };
                }

                // The three using blocks dispose the form, the file stream and the stream content
                // once the reply has been read.
                using (var content = new MultipartFormDataContent())
                using (FileStream fileStream = File.OpenRead(filePath))
                using (var streamContent = new StreamContent(fileStream))
                {
                    string fileName = Path.GetFileName(filePath);
                    // Every file is sent as application/octet-stream, whatever its extension,
                    // under the form field "file".
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    content.Add(streamContent, "file", fileName);

                    if (!string.IsNullOrEmpty(conversationId))
                        content.Add(new StringContent(conversationId), "conversationId");

                    HttpResponseMessage response = await _httpClient.PostAsync("/api/commands/files/upload", content, cancellationToken);
                    string responseContent = await response.Content.ReadAsStringAsync();

                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        return new FileUploadBackendResponse
                        {
                            Success = false,
                            ErrorMessage = "Authentication failed",
                            IsAuthenticationError = true
                        };
                    }

                    // 422 is the safety-check rejection. The server's "reason" text is shown when
                    // present, and IsGuardianRejection lets the UI show it separately.
                    if (response.StatusCode == (HttpStatusCode)422)
                    {
                        // Read through dynamic. A non-JSON body throws here and becomes the
                        // generic "File upload error" result in the catch.
                        dynamic? rejection = JsonConvert.DeserializeObject<dynamic>(responseContent);
                        return new FileUploadBackendResponse
                        {
                            Success = false,
                            ErrorMessage = (string?)rejection?.reason ?? "File rejected by safety check",
                            IsGuardianRejection = true
                        };
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        // Other failures use the body's "error" field when present, otherwise the
                        // status name.
                        dynamic? failure = JsonConvert.DeserializeObject<dynamic>(responseContent);
                        return new FileUploadBackendResponse
                        {
                            Success = false,
                            ErrorMessage = (string?)failure?.error ?? $"Upload failed: {response.StatusCode}"
                        };
                    }

                    FileUploadBackendResponse uploadResponse = JsonConvert.DeserializeObject<FileUploadBackendResponse>(responseContent)!;
                    // Success is set locally after parsing the upload reply.
                    uploadResponse.Success = true;
                    return uploadResponse;
                }
            }
            catch (Exception ex)
            {
                return new FileUploadBackendResponse
                {
                    Success = false,
                    ErrorMessage = "File upload error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Files is never null on any return path, so callers can iterate without a null check.
        /// </summary>
        public async Task<ConversationFilesListBackendResponse> GetConversationFilesAsync(string conversationId)
        {
            if (!_hasApiKey || string.IsNullOrEmpty(conversationId))
            {
                return new ConversationFilesListBackendResponse
                {
                    Success = false,
                    ErrorMessage = "No API key configured or missing conversation ID",
                    IsAuthenticationError = !_hasApiKey,
                    Files = new List<ConversationFileResponse>()
                };
            }

            try
            {
                // Uses an absolute URL built from _baseUrl instead of a relative path, and passes
                // no cancellation token, so only the client Timeout bounds the call.
                HttpResponseMessage response = await _httpClient.GetAsync(_baseUrl + "/api/commands/files/" + conversationId);

                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    return new ConversationFilesListBackendResponse
                    {
                        Success = false,
                        IsAuthenticationError = true,
                        ErrorMessage = "Authentication failed",
                        Files = new List<ConversationFileResponse>()
                    };
                }

                string responseContent = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    // An empty or "null" success body gives an empty file list.
                    List<ConversationFileResponse> files = JsonConvert.DeserializeObject<List<ConversationFileResponse>>(responseContent) ?? new List<ConversationFileResponse>();
                    return new ConversationFilesListBackendResponse { Success = true, Files = files };
                }

                return new ConversationFilesListBackendResponse
                {
                    Success = false,
                    ErrorMessage = $"Failed to fetch files: {response.StatusCode}",
                    Files = new List<ConversationFileResponse>()
                };
            }
            catch (Exception ex)
            {
                return new ConversationFilesListBackendResponse
                {
                    Success = false,
                    ErrorMessage = "Network error: " + ex.Message,
                    Files = new List<ConversationFileResponse>()
                };
            }
        }

        /// <summary>
        /// Like the cancel call, a 404 counts as success because the file is already gone. The key
        /// and id checks sit inside the try, and both return false.
        /// </summary>
        public async Task<bool> DeleteFileAsync(string fileId)
        {
            try
            {
                if (!_hasApiKey || string.IsNullOrEmpty(fileId))
                    return false;

                HttpResponseMessage response = await _httpClient.DeleteAsync("/api/commands/files/" + fileId);
                return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Paged list; page and pageSize go into the query string as given, with defaults 1 and 50.
        /// </summary>
        public async Task<ConversationListBackendResponse> GetConversationsAsync(int page = 1, int pageSize = 50)
        {
            if (!_hasApiKey)
            {
                return new ConversationListBackendResponse
                {
                    Success = false,
                    ErrorMessage = "No API key configured",
                    IsAuthenticationError = true
                };
            }

            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync($"{_baseUrl}/api/conversations?page={page}&pageSize={pageSize}");

                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    return new ConversationListBackendResponse
                    {
                        Success = false,
                        IsAuthenticationError = true,
                        ErrorMessage = "Authentication failed"
                    };
                }

                string responseContent = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    // A 2xx with an empty or "null" body falls through to the failure result
                    // below, for example "Failed to fetch conversations: OK".
                    ConversationListBackendResponse? conversations = JsonConvert.DeserializeObject<ConversationListBackendResponse>(responseContent);
                    if (conversations != null)
                    {
                        conversations.Success = true;
                        return conversations;
                    }
                }

                return new ConversationListBackendResponse
                {
                    Success = false,
                    ErrorMessage = $"Failed to fetch conversations: {response.StatusCode}"
                };
            }
            catch (Exception ex)
            {
                return new ConversationListBackendResponse
                {
                    Success = false,
                    ErrorMessage = "Network error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Detail read with its own 404 message; the other statuses follow the same pattern as the
        /// list call.
        /// </summary>
        public async Task<ConversationDetailBackendResponse> GetConversationDetailAsync(string conversationId)
        {
            if (!_hasApiKey || string.IsNullOrEmpty(conversationId))
            {
                return new ConversationDetailBackendResponse
                {
                    Success = false,
                    ErrorMessage = "No API key configured or missing conversation ID",
                    IsAuthenticationError = !_hasApiKey
                };
            }

            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync(_baseUrl + "/api/conversations/" + conversationId);

                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    return new ConversationDetailBackendResponse
                    {
                        Success = false,
                        IsAuthenticationError = true,
                        ErrorMessage = "Authentication failed"
                    };
                }

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return new ConversationDetailBackendResponse
                    {
                        Success = false,
                        ErrorMessage = "Conversation not found"
                    };
                }

                string responseContent = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    ConversationDetailBackendResponse? detail = JsonConvert.DeserializeObject<ConversationDetailBackendResponse>(responseContent);
                    if (detail != null)
                    {
                        detail.Success = true;
                        return detail;
                    }
                }

                return new ConversationDetailBackendResponse
                {
                    Success = false,
                    ErrorMessage = $"Failed to fetch conversation: {response.StatusCode}"
                };
            }
            catch (Exception ex)
            {
                return new ConversationDetailBackendResponse
                {
                    Success = false,
                    ErrorMessage = "Network error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Delete reports true for 2xx and for 404, meaning the conversation no longer exists
        /// either way.
        /// </summary>
        public async Task<bool> DeleteConversationAsync(string conversationId)
        {
            if (!_hasApiKey || string.IsNullOrEmpty(conversationId))
                return false;

            try
            {
                HttpResponseMessage response = await _httpClient.DeleteAsync(_baseUrl + "/api/conversations/" + conversationId);
                return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cuts a conversation back at a user message, keeping keepStepCount steps as the body
        /// states. 404 also counts as success here.
        /// </summary>
        public async Task<bool> TruncateConversationAsync(string conversationId, string userMessageId, int keepStepCount, CancellationToken cancellationToken = default)
        {
            if (!_hasApiKey || string.IsNullOrEmpty(conversationId) || string.IsNullOrEmpty(userMessageId))
                return false;

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(new { UserMessageId = userMessageId, KeepStepCount = keepStepCount }), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _httpClient.PostAsync(_baseUrl + "/api/conversations/" + conversationId + "/truncate", content, cancellationToken);
                return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Development search call. The raw JSON reply is returned without parsing.
        /// </summary>
        public async Task<RagSearchBackendResponse> DevSearchComponentsAsync(DevSearchComponentsRequest request)
        {
            return await SendDevRagRequestAsync("/api/dev/search-components", request);
        }

        /// <summary>
        /// Development plugin-knowledge search, sharing the same raw-JSON sender.
        /// </summary>
        public async Task<RagSearchBackendResponse> DevSearchPluginKnowledgeAsync(DevSearchPluginKnowledgeRequest request)
        {
            return await SendDevRagRequestAsync("/api/dev/search-plugin-knowledge", request);
        }

        /// <summary>
        /// Sender for the development search endpoints. It takes no cancellation token and leaves
        /// the body unparsed in RawJson on both success and failure.
        /// </summary>
        private async Task<RagSearchBackendResponse> SendDevRagRequestAsync(string path, object body)
        {
            if (!_hasApiKey)
            {
                return new RagSearchBackendResponse
                {
                    Success = false,
                    ErrorMessage = "No API key configured. Log in via the chat login panel before using /run rag-*.",
                    IsAuthenticationError = true
                };
            }

            string requestJson = JsonConvert.SerializeObject(body);
            DateTime started = DateTime.Now;
            // The log entry is opened before the try, so a failure to serialize the body happens
            // before any log entry exists.
            string correlationId = DevelopmentLogger.LogApiCall(_baseUrl, "POST", path);

            try
            {
                var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _httpClient.PostAsync(path, content);
                string responseContent = await response.Content.ReadAsStringAsync();
                long durationMs = (long)(DateTime.Now - started).TotalMilliseconds;

                DevelopmentLogger.CompleteApiCall(
                    correlationId,
                    response.IsSuccessStatusCode,
                    (int)response.StatusCode,
                    durationMs,
                    response.IsSuccessStatusCode ? null : responseContent,
                    requestJson.Length,
                    responseContent?.Length ?? 0);

                if (response.IsSuccessStatusCode)
                {
                    return new RagSearchBackendResponse
                    {
                        Success = true,
                        RawJson = responseContent,
                        StatusCode = (int)response.StatusCode
                    };
                }

                string errorMessage;
                // A 404 from these paths means the development endpoints are switched off on the
                // server, so the message says how to enable them instead of showing a bare status.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    errorMessage = "Backend responded 404. The /api/dev/* endpoints are disabled in production; set DEV_DEBUG_ENABLED=true on the backend to enable them.";
                }
                else
                {
                    // For example a 500 with body text gives "Backend API error: 500
                    // InternalServerError" followed by the body on its own line.
                    errorMessage = $"Backend API error: {(int)response.StatusCode} {response.StatusCode}"
                        + (string.IsNullOrWhiteSpace(responseContent) ? "" : "\n" + responseContent);
                }

                return new RagSearchBackendResponse
                {
                    Success = false,
                    StatusCode = (int)response.StatusCode,
                    RawJson = responseContent,
                    ErrorMessage = errorMessage,
                    IsAuthenticationError = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden,
                    IsRateLimited = response.StatusCode == (HttpStatusCode)429
                };
            }
            catch (TaskCanceledException)
            {
                return new RagSearchBackendResponse
                {
                    Success = false,
                    ErrorMessage = "Request to " + path + " timed out."
                };
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", ex, "Dev RAG call to " + path + " failed");
                return new RagSearchBackendResponse
                {
                    Success = false,
                    ErrorMessage = "Network error calling " + path + ": " + ex.Message
                };
            }
        }

        /// <summary>
        /// Polls the events of a run, starting after sequence number sinceSeq. Events is never null
        /// on any return path, so a poll loop can always append.
        /// </summary>
        public async Task<CommandRunEventsBackendResponse> GetCommandEventsAsync(string runId, int sinceSeq = 0, CancellationToken cancellationToken = default)
        {
            // The error text tells a missing key apart from a missing run id, and only the former
            // sets IsAuthenticationError.
            if (!_hasApiKey || string.IsNullOrEmpty(runId))
            {
                return new CommandRunEventsBackendResponse
                {
                    Success = false,
                    IsAuthenticationError = !_hasApiKey,
                    ErrorMessage = !_hasApiKey ? "No API key configured" : "Missing runId",
                    Events = new List<CommandRunEvent>()
                };
            }

            try
            {
                // runId is placed in the path as given. With sinceSeq 42 the request is
                // "/api/commands/runs/<runId>/events?since=42".
                string url = $"/api/commands/runs/{runId}/events?since={sinceSeq}";
                using (HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        string? authBody = null;
                        try
                        {
                            // The body is read only to add it to the warning below, and a failed
                            // read is ignored.
                            authBody = await response.Content.ReadAsStringAsync();
                        }
                        catch
                        {
                            // The body is only used for diagnostics.
                        }

                        // Logs the key fingerprint and up to 200 characters of the body, so a
                        // rejected poll can be matched to the key that was sent.
                        DevelopmentLogger.LogWarning("BackendApiClient", $"DIAG events poll rejected: status={(int)response.StatusCode} keyFp={_keyFingerprint} body={Truncate(authBody!, 200)}");
                        return new CommandRunEventsBackendResponse
                        {
                            Success = false,
                            IsAuthenticationError = true,
                            ErrorMessage = "Authentication failed",
                            Events = new List<CommandRunEvent>()
                        };
                    }

                    // 404 means the run no longer exists. IsSessionEnded tells a poller to stop,
                    // which is different from a transient error.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return new CommandRunEventsBackendResponse
                        {
                            Success = false,
                            IsSessionEnded = true,
                            ErrorMessage = "Command run not found",
                            Events = new List<CommandRunEvent>()
                        };
                    }

                    string responseContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        return new CommandRunEventsBackendResponse
                        {
                            Success = false,
                            ErrorMessage = $"HTTP {(int)response.StatusCode}: {responseContent}",
                            Events = new List<CommandRunEvent>()
                        };
                    }

                    // An empty or "null" success body still gives a successful, empty result.
                    CommandRunEventsBackendResponse result = JsonConvert.DeserializeObject<CommandRunEventsBackendResponse>(responseContent) ?? new CommandRunEventsBackendResponse();
                    result.Success = true;
                    if (result.Events == null)
                        result.Events = new List<CommandRunEvent>();
                    return result;
                }
            }
            catch (TaskCanceledException)
            {
                return new CommandRunEventsBackendResponse
                {
                    Success = false,
                    ErrorMessage = "Polling request was cancelled",
                    Events = new List<CommandRunEvent>()
                };
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", ex, "GetCommandEventsAsync failed");
                return new CommandRunEventsBackendResponse
                {
                    Success = false,
                    ErrorMessage = "Network error: " + ex.Message,
                    Events = new List<CommandRunEvent>()
                };
            }
        }

        #region Request/Response Models

        /// <summary>
        /// Shared body for the ask, explain, script and script-orchestrate commands; each caller
        /// fills only the fields it needs. Newtonsoft serializes these PascalCase names as written
        /// and includes null properties under its default settings.
        /// </summary>
        private class CommandRequest
        {
            public string? Command { get; set; }
            public string? UserPrompt { get; set; }
            public string? SchemaInformation { get; set; }
            public string? SystemInformation { get; set; }
            public int? IterationCount { get; set; }
            public int? MaxIterations { get; set; }
            public string? PreviousCode { get; set; }
            public string? PreviousError { get; set; }
            public bool? DatabaseInitRequired { get; set; }
            public string? ComponentsDatabase { get; set; }
            public bool? UseAgenticMode { get; set; }
            public int? MaxToolIterations { get; set; }
            public string? ConversationId { get; set; }
            public string? UserMessageId { get; set; }
            public List<string>? AttachedFileIds { get; set; }
            public string? ScriptPlan { get; set; }
            public string? PluginNotes { get; set; }
            public string? ClarificationContext { get; set; }
            public List<string>? SelectedPluginNames { get; set; }
            public List<string>? SelectedSubPluginNames { get; set; }
            public string? RunId { get; set; }
        }

        /// <summary>The script command's body: the ask body plus the script language.</summary>
        private class ScriptCommandRequest : CommandRequest
        {
            public string? Language { get; set; }
        }

        /// <summary>
        /// Reply to ask/explain/script. When reading, Newtonsoft matches JSON names to these
        /// properties without regard to case, so camelCase replies fill them.
        /// </summary>
        private class CommandResponse
        {
            public bool Success { get; set; }
            public string? Response { get; set; }
            public string? ErrorMessage { get; set; }
            /// <summary>
            /// Loose extras such as tokensUsed and cost, read by GetTokensUsed and GetCost through
            /// their text form.
            /// </summary>
            public Dictionary<string, object>? AdditionalData { get; set; }
            public string? Code { get; set; }
            public string? Message { get; set; }
            public bool RequiresRetry { get; set; }
            public string? ConversationId { get; set; }
            /// <summary>Backend-assigned run id.</summary>
            public string? RunId { get; set; }
            public bool AskForRating { get; set; }
            public string? Status { get; set; }
            /// <summary>
            /// Non-null means the run stopped for the plugin or the user; SendCommandAsync checks
            /// it before reading the finished fields.
            /// </summary>
            public EditPausedStateResponse? PausedState { get; set; }
            public ContextInfoResponse? ContextInfo { get; set; }
            public List<ParameterModificationData>? ParameterModifications { get; set; }
        }

        /// <summary>
        /// Feedback reply shape, tried only for the "feedback" endpoint. Only Success, Output,
        /// Response and ErrorMessage are mapped onward.
        /// </summary>
        private class FeedbackCommandResponse
        {
            public Guid Id { get; set; }
            public string? CommandType { get; set; }
            public string? Output { get; set; }
            public int InputTokens { get; set; }
            public int OutputTokens { get; set; }
            public int TotalTokens { get; set; }
            public bool Success { get; set; }
            public string? ErrorMessage { get; set; }
            public DateTime CreatedAt { get; set; }
            public string? Response { get; set; }
        }

        /// <summary>
        /// Reply shape for the resume endpoints and script orchestrate: finished fields plus an
        /// optional paused state.
        /// </summary>
        private class EditCommandResponse
        {
            public bool Success { get; set; }
            public string? Response { get; set; }
            public string? ErrorMessage { get; set; }
            public Dictionary<string, object>? AdditionalData { get; set; }
            public EditPausedStateResponse? PausedState { get; set; }
            public string? Plan { get; set; }
            public string? ConversationId { get; set; }
            public string? RunId { get; set; }
            /// <summary>Session status served on the resume endpoints.</summary>
            public string? Status { get; set; }
        }

        /// <summary>
        /// Pause description for the ask/edit family. The top-level Context, Questions and
        /// SampleQueries describe a single pause, and PendingPauses lists each pause of a batch.
        /// </summary>
        private class EditPausedStateResponse
        {
            public bool IsPaused { get; set; }
            public string? PauseType { get; set; }
            public string? Context { get; set; }
            public List<ClarificationQuestionResponse>? Questions { get; set; }
            /// <summary>
            /// Typed as object, so Newtonsoft leaves the JSON as a token tree.
            /// BuildSampleRequestFromPause reads it as an array of query objects.
            /// </summary>
            public object? SampleQueries { get; set; }
            public string? Plan { get; set; }
            public string? RunId { get; set; }
            /// <summary>
            /// With two or more entries, ConvertEditPausedState pre-samples the sample entries and
            /// TryAutoResolveSamplePauseAsync leaves the pause to the caller.
            /// </summary>
            public List<PendingPauseResponse>? PendingPauses { get; set; }
            public List<string>? RequestedComponentGuids { get; set; }
            /// <summary>
            /// Carried through to the UI state unchanged.
            /// </summary>
            public int RoundtripCount { get; set; }
        }

        /// <summary>
        /// One entry of a pause batch. The tool call id is what the matching resolution must echo
        /// back.
        /// </summary>
        private class PendingPauseResponse
        {
            public string? PauseType { get; set; }
            public string? PendingToolCallId { get; set; }
            public string? Context { get; set; }
            public List<ClarificationQuestionResponse>? Questions { get; set; }
            public object? SampleQueries { get; set; }
        }

        /// <summary>
        /// Request body for /commands/ask/resume and /commands/edit/resume. Each entry carries
        /// PendingToolCallId + PauseType so the backend can match against its own stored pauses,
        /// and either Answers (clarification) or SampleResults (parameter_data_sample).
        /// </summary>
        private class ResumeEditRequest
        {
            public string? RunId { get; set; }
            public List<PendingPauseResolutionRequest>? PendingPauseResolutions { get; set; }
        }

        /// <summary>
        /// Single-pause resolution wire entry. Clarification pauses fill Answers or Skipped,
        /// optionally with AdditionalSchemaInformation. Parameter-data-sample pauses fill
        /// SampleResults (the ParameterDataSampleResponse payload the plugin produced).
        /// </summary>
        private class PendingPauseResolutionRequest
        {
            /// <summary>
            /// Matched by the backend together with PauseType. It can be null when the pause came
            /// only through the top-level fields.
            /// </summary>
            public string? PendingToolCallId { get; set; }
            public string? PauseType { get; set; }
            public Dictionary<string, ResumeEditAnswer>? Answers { get; set; }
            /// <summary>
            /// Typed as object so the sampler's result object is serialized as is.
            /// </summary>
            public object? SampleResults { get; set; }
            /// <summary>
            /// A plain bool, so sample entries always send false.
            /// </summary>
            public bool Skipped { get; set; }
            /// <summary>
            /// On extract_right_click_schemas resolutions this holds the schema map as a JSON
            /// string.
            /// </summary>
            public string? AdditionalSchemaInformation { get; set; }
        }

        /// <summary>
        /// Wire form of one clarification question, copied field by field into the UI question type
        /// by both pause converters.
        /// </summary>
        private class ClarificationQuestionResponse
        {
            public string? Id { get; set; }
            public string? Text { get; set; }
            public string? Type { get; set; }
            public List<ClarificationOptionResponse>? Options { get; set; }
            public string? DefaultValue { get; set; }
            public bool Required { get; set; }
            public string? ComponentSelectionHint { get; set; }
        }

        /// <summary>
        /// One selectable option of a question; ConvertEditPausedState and ConvertBuildPausedState
        /// copy it into the UI option.
        /// </summary>
        private class ClarificationOptionResponse
        {
            public string? Value { get; set; }
            public string? Label { get; set; }
            public string? Description { get; set; }
        }

        /// <summary>
        /// Wire form of one answer, keyed in Answers by the same key as the UI answer map.
        /// </summary>
        private class ResumeEditAnswer
        {
            public string? QuestionId { get; set; }
            public string? TextValue { get; set; }
            public string? SelectedOption { get; set; }
            public string? SelectedComponentsSchema { get; set; }
        }

        // ==================== BUILD ====================

        /// <summary>
        /// Leg A request body.
        /// </summary>
        private class BuildPlannerWireRequest
        {
            /// <summary>
            /// Prompt, schema and component database text for the first planner turn, with the
            /// plugin lists already normalized.
            /// </summary>
            public string? UserPrompt { get; set; }
            /// <summary>
            /// Not set by SendBuildPlannerAsync, so it is sent as null.
            /// </summary>
            public string? Context { get; set; }
            public bool DatabaseInitRequired { get; set; }
            public string? ComponentsDatabase { get; set; }
            public string? SchemaInformation { get; set; }
            public Dictionary<string, object>? AdditionalData { get; set; }
            /// <summary>
            /// Tool-call budget for the planner, 12 by default from SendBuildPlannerAsync.
            /// </summary>
            public int MaxToolIterations { get; set; }
            public string? ConversationId { get; set; }
            public string? UserMessageId { get; set; }
            public List<string>? AttachedFileIds { get; set; }
            public List<string>? SelectedPluginNames { get; set; }
            public List<string>? SelectedSubPluginNames { get; set; }
            /// <summary>
            /// Component GUIDs used to seed the schema for the first planner turn.
            /// </summary>
            public List<string>? InitialSchemaSeedGuids { get; set; }
        }

        /// <summary>
        /// Leaf step request body. Backend builds the leaf conversation; runId is the handle.
        /// </summary>
        private class BuildEditStepWireRequest
        {
            /// <summary>
            /// The run id returned by the planner, tying this leaf step to its Build run.
            /// </summary>
            public string? RunId { get; set; }
            public string? SubTaskInstruction { get; set; }
            /// <summary>
            /// Hints are passed through exactly as the planner's sub-task supplied them.
            /// </summary>
            public Dictionary<string, object>? Hints { get; set; }
            public string? SchemaInformation { get; set; }
            /// <summary>
            /// Index of the sub-task this step carries out.
            /// </summary>
            public int SubTaskIndex { get; set; }
            public List<string>? SelectedPluginNames { get; set; }
            public string? ConversationId { get; set; }
            public string? UserMessageId { get; set; }
        }

        /// <summary>
        /// Same fields as the edit step body. The C# and Python endpoints both take this shape.
        /// </summary>
        private class BuildScriptStepWireRequest
        {
            public string? RunId { get; set; }
            public string? SubTaskInstruction { get; set; }
            public Dictionary<string, object>? Hints { get; set; }
            public string? SchemaInformation { get; set; }
            public int SubTaskIndex { get; set; }
            public List<string>? SelectedPluginNames { get; set; }
            public string? ConversationId { get; set; }
            public string? UserMessageId { get; set; }
        }

        /// <summary>
        /// Body for /build/iterate-edit: the current schema, the errors to fix, and what the
        /// previous attempt sent and reported.
        /// </summary>
        private class BuildIterateEditWireRequest
        {
            public string? RunId { get; set; }
            public string? SchemaInformation { get; set; }
            public string? ErrorsAndWarnings { get; set; }
            public string? OriginalPlan { get; set; }
            public string? EditorOutputMessage { get; set; }
            public string? PreviousOperations { get; set; }
            /// <summary>
            /// Which repair attempt this is, as numbered by the caller.
            /// </summary>
            public int IterationNumber { get; set; }
            /// <summary>
            /// Tool-call budget for one repair attempt, 5 by default from
            /// SendBuildIterateEditAsync.
            /// </summary>
            public int MaxToolIterations { get; set; }
            public List<string>? SelectedPluginNames { get; set; }
            public int SubTaskIndex { get; set; }
            public string? ConversationId { get; set; }
            /// <summary>
            /// Prior iterations' status + summary + errors. Null when there is no prior iteration.
            /// </summary>
            public List<IterationHistoryEntry>? IterationHistory { get; set; }
        }

        /// <summary>
        /// Body for /build/iterate-script: the failing code and its error, plus the original prompt
        /// and plan so the fix stays on task.
        /// </summary>
        private class BuildIterateScriptWireRequest
        {
            public string? RunId { get; set; }
            /// <summary>
            /// Always one of the normalized spellings from NormalizeBuildScriptLanguage, or the
            /// lowercased input for any other language.
            /// </summary>
            public string? Language { get; set; }
            public string? PreviousCode { get; set; }
            public string? ErrorMessage { get; set; }
            public string? OriginalUserPrompt { get; set; }
            public string? SchemaInformation { get; set; }
            public string? ScriptPlan { get; set; }
            public string? PluginNotes { get; set; }
            public int IterationNumber { get; set; }
            /// <summary>
            /// Nullable, so it is sent as null when the caller gives no limit.
            /// </summary>
            public int? MaxIterations { get; set; }
            public int SubTaskIndex { get; set; }
            public string? ConversationId { get; set; }
            public string? UserMessageId { get; set; }
            public List<string>? SelectedPluginNames { get; set; }
            public List<IterationHistoryEntry>? IterationHistory { get; set; }
        }

        /// <summary>
        /// Body for <c>/build/resume</c>: either the plugin's report of a completed sub-task or
        /// pending-pause resolutions, scoped by the runId.
        /// </summary>
        private class BuildResumeWireRequest
        {
            /// <summary>
            /// Identifies the Build run being resumed.
            /// </summary>
            public string? RunId { get; set; }
            /// <summary>
            /// "subtask_result" when CompletedSubTaskResult is set, "clarification" when
            /// PendingPauseResolutions is set; both are used in this client.
            /// </summary>
            public string? ResumeKind { get; set; }
            public BuildSubTaskResultWire? CompletedSubTaskResult { get; set; }
            public List<PendingPauseResolutionRequest>? PendingPauseResolutions { get; set; }
        }

        /// <summary>
        /// The plugin's report of one finished sub-task, including the schema after it ran and any
        /// operations the editor rejected.
        /// </summary>
        private class BuildSubTaskResultWire
        {
            public string? Kind { get; set; }
            public bool Success { get; set; }
            public string? Summary { get; set; }
            public string? ErrorMessage { get; set; }
            public int SubTaskIndex { get; set; }
            /// <summary>
            /// Schema text captured after the sub-task ran, passed as given by the caller.
            /// </summary>
            public string? PostSubTaskSchema { get; set; }
            /// <summary>
            /// Seed guids passed through from the caller's result.
            /// </summary>
            public List<string>? SeedGuids { get; set; }
            /// <summary>
            /// Operations the editor rejected, carried as a distinct channel from
            /// <see cref="ErrorMessage"/>.
            /// </summary>
            public List<FailedOperationGroup>? FailedOperations { get; set; }
        }

        /// <summary>
        /// Leg A response wire shape.
        /// </summary>
        private class BuildPlannerWireResponse
        {
            /// <summary>
            /// Planner reply: the next sub-task, a pause, or a final answer with its summary.
            /// </summary>
            public bool Success { get; set; }
            public string? Response { get; set; }
            public string? ErrorMessage { get; set; }
            public Dictionary<string, object>? AdditionalData { get; set; }
            public string? ConversationId { get; set; }
            public string? RunId { get; set; }
            public bool AskForRating { get; set; }
            public string? Status { get; set; }
            /// <summary>
            /// Non-null when the planner wants the plugin to run another sub-task. It is copied
            /// into BuildSubTaskInfo.
            /// </summary>
            public BuildSubTaskWire? NextSubTask { get; set; }
            /// <summary>
            /// IsSingleSamplePause reads this to drive the automatic resume loop.
            /// </summary>
            public BuildPausedWire? PausedState { get; set; }
            /// <summary>
            /// Final summary text, passed through unchanged to the mapped response.
            /// </summary>
            public string? FinalSummary { get; set; }
            public string? FinalAssistantText { get; set; }
            public ContextInfoResponse? ContextInfo { get; set; }
        }

        /// <summary>
        /// One sub-task the plugin should run: its kind, instruction, hints, index and seed guids.
        /// </summary>
        private class BuildSubTaskWire
        {
            public string? Kind { get; set; }
            public string? Instruction { get; set; }
            public Dictionary<string, object>? Hints { get; set; }
            public int SubTaskIndex { get; set; }
            public List<string>? ContextSeedGuids { get; set; }
        }

        /// <summary>
        /// Build-side pause shape. Unlike the edit shape it has no plan, requested guids or
        /// roundtrip count.
        /// </summary>
        private class BuildPausedWire
        {
            public bool IsPaused { get; set; }
            public string? PauseType { get; set; }
            /// <summary>
            /// The automatic loops resume only when this holds exactly one parameter_data_sample
            /// entry. The top-level PauseType is not checked on the Build paths.
            /// </summary>
            public List<PendingPauseResponse>? PendingPauses { get; set; }
            public string? Context { get; set; }
            public List<ClarificationQuestionResponse>? Questions { get; set; }
            public object? SampleQueries { get; set; }
            public string? RunId { get; set; }
        }

        /// <summary>Leaf step response — used by /build/edit, /build/csharp, /build/python and the iterate leaves.</summary>
        private class BuildStepWireResponse
        {
            /// <summary>
            /// Leaf reply: operations for editor steps or code for script steps, plus the step kind
            /// and sub-task index used by the iterate resume body.
            /// </summary>
            public bool Success { get; set; }
            public string? ErrorMessage { get; set; }
            public Dictionary<string, object>? AdditionalData { get; set; }
            public string? ConversationId { get; set; }
            public string? RunId { get; set; }
            public string? Status { get; set; }
            /// <summary>
            /// Echoed into BuildIterateResumeWireRequest so an automatic resume targets the same
            /// sub-task.
            /// </summary>
            public int SubTaskIndex { get; set; }
            public string? StepKind { get; set; }
            /// <summary>
            /// Editor operations text; preferred over Code for Content and Response.
            /// </summary>
            public string? Operations { get; set; }
            public string? Code { get; set; }
            public string? Message { get; set; }
            public string? OutputMessage { get; set; }
            /// <summary>
            /// Checked against the hop limit in SendBuildLeafStepInternalAsync.
            /// </summary>
            public BuildPausedWire? PausedState { get; set; }
        }

        /// <summary>
        /// Automatic-resume payload for the iterate leaf resume endpoints. Unlike
        /// <see cref="BuildResumeWireRequest"/> it carries SubTaskIndex to locate the paused leaf
        /// run and has no ResumeKind/CompletedSubTaskResult.
        /// </summary>
        private class BuildIterateResumeWireRequest
        {
            /// <summary>
            /// The run id taken from the pause, or the reply's own run id when the pause has none.
            /// </summary>
            public string? RunId { get; set; }
            /// <summary>
            /// The sub-task index echoed from the paused leaf reply.
            /// </summary>
            public int SubTaskIndex { get; set; }
            /// <summary>
            /// Always a single parameter_data_sample entry when sent by the leaf loop.
            /// </summary>
            public List<PendingPauseResolutionRequest>? PendingPauseResolutions { get; set; }
        }

        #endregion

        #region Automatic parameter-data-sample resume (planner keep-going contract)

        /// <summary>
        /// True when the pause is a single "parameter_data_sample" pause as the sole list entry —
        /// nothing for the user to answer, so the plugin can sample and resume on its own.
        /// </summary>
        private static bool IsSingleSamplePause(BuildPausedWire? pausedState)
        {
            // Requires the list form with exactly one entry. A pause given only through top-level
            // fields, or a batch of two or more, returns false.
            return pausedState != null
                && pausedState.PendingPauses != null
                && pausedState.PendingPauses.Count == 1
                && string.Equals(pausedState.PendingPauses[0].PauseType, "parameter_data_sample", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the sampler against the document on the active canvas. When no canvas is open,
        /// activeDoc is null and is passed through as is.
        /// </summary>
        private static ParameterDataSampleResponse RunSampler(ParameterDataSampleRequest request)
        {
            // Read at the moment of sampling, so results reflect the document as it is when the
            // pause arrives.
            GH_Document? activeDoc = Instances.ActiveCanvas?.Document;
            try
            {
                return ParameterDataSampler.Sample(activeDoc, request);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("BackendApiClient", ex, "Unexpected error running ParameterDataSampler against active document");
                // A sampler crash becomes a result where every query is counted as failed. For
                // example, 3 queries give TotalRequests 3 and FailedRequests 3, so the backend
                // still gets a reply to resume with.
                return new ParameterDataSampleResponse
                {
                    TotalRequests = request.Requests.Count,
                    FailedRequests = request.Requests.Count
                };
            }
        }

        /// <summary>POSTs the resume envelope and maps the reply into our BackendResponse shape.</summary>
        private async Task<BackendResponse> PostResumeAsync(string endpoint, string json, CancellationToken cancellationToken = default)
        {
            // Posts a resume body and maps the reply. Unlike the command senders, it writes no API
            // log entries and does not check for an API key.
            try
            {
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _httpClient.PostAsync("/api/commands/" + endpoint, content, cancellationToken);
                string responseContent = await response.Content.ReadAsStringAsync();

                // Non-success replies are not parsed. The status alone sets the auth, rate-limit
                // and session-expired flags, and the message shows the numeric and named status.
                if (!response.IsSuccessStatusCode)
                {
                    // 410: the stored record for this run was gone/stale. Surface it as a typed
                    // session-expired failure so the plugin asks the user to restart.
                    return new BackendResponse
                    {
                        Success = false,
                        ErrorMessage = $"Resume after sample failed: {(int)response.StatusCode} {response.StatusCode}",
                        IsAuthenticationError = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden,
                        IsRateLimited = response.StatusCode == (HttpStatusCode)429,
                        IsSessionExpired = response.StatusCode == HttpStatusCode.Gone,
                        Status = response.StatusCode == HttpStatusCode.Gone ? "session_expired" : null
                    };
                }

                // An empty or "null" body gives null and falls through to the final mapping as a
                // failed, empty response. Invalid JSON throws into the general catch.
                EditCommandResponse? editResponse = JsonConvert.DeserializeObject<EditCommandResponse>(responseContent);
                if (editResponse?.PausedState != null)
                {
                    // Another sampling round on the same contract (keep-going).
                    BackendResponse? chained = await TryAutoResolveSamplePauseAsync(
                        editResponse.PausedState,
                        endpoint,
                        editResponse.ConversationId,
                        cancellationToken);
                    if (chained != null)
                        return chained;

                    // Any other pause is handed to the caller. Multi-pause batches are pre-sampled
                    // during conversion so the next resume can send every resolution.
                    return new BackendResponse
                    {
                        Success = true,
                        IsPaused = true,
                        PausedState = ConvertEditPausedState(editResponse.PausedState),
                        ConversationId = editResponse.ConversationId,
                        RunId = editResponse.RunId ?? editResponse.PausedState.RunId,
                        Status = editResponse.Status
                    };
                }
                // Finished reply; each field is guarded because editResponse may be null here.
                return new BackendResponse
                {
                    Success = editResponse?.Success ?? false,
                    Content = editResponse?.Response,
                    ErrorMessage = editResponse?.ErrorMessage,
                    Plan = editResponse?.Plan,
                    TokensUsed = editResponse != null ? GetTokensUsedFromEdit(editResponse) : 0,
                    Cost = editResponse != null ? GetCostFromEdit(editResponse) : 0m,
                    ConversationId = editResponse?.ConversationId,
                    RunId = editResponse?.RunId,
                    Status = editResponse?.Status
                };
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Stop button mid-resume: surface as Status="cancelled" so callers take their
                // cancel path instead of treating the throw as a genuine resume failure.
                return new BackendResponse { Success = false, Status = "cancelled", ErrorMessage = "Request cancelled." };
            }
            catch (Exception ex)
            {
                // Covers network failures, timeouts (TaskCanceledException without the caller's
                // token) and invalid JSON, all reported with the same prefix.
                DevelopmentLogger.LogError("BackendApiClient", ex, "Resume call to " + endpoint + " failed");
                return new BackendResponse
                {
                    Success = false,
                    ErrorMessage = "Resume after sample failed: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Convert multi-pause batch entries into pre-resolution payloads. Each parameter_data_sample
        /// entry is resolved by running ParameterDataSampler, producing structured results the next
        /// ContinueAfterClarification call can echo back via the pendingPauseResolutions wire shape.
        /// </summary>
        private static List<UI.PendingPauseResolutionPayload> BuildPreResolvedSampleResolutions(List<PendingPauseResponse> pendingPauses)
        {
            // One payload per parameter_data_sample entry, in batch order. Clarification and other
            // entries are skipped because the user answers them.
            var result = new List<UI.PendingPauseResolutionPayload>();
            foreach (var pause in pendingPauses)
            {
                if (!string.Equals(pause.PauseType, "parameter_data_sample", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Each sample pause uses only its own queries; there is no top-level fallback on
                // this path.
                var sampleRequest = BuildSampleRequestFromPause(pause.SampleQueries);
                // The sampler runs once per sample entry, synchronously, during conversion of the
                // paused state.
                var sampleResults = RunSampler(sampleRequest);

                result.Add(new UI.PendingPauseResolutionPayload
                {
                    PendingToolCallId = pause.PendingToolCallId,
                    PauseType = "parameter_data_sample",
                    SampleResults = sampleResults
                });
            }
            return result;
        }

        /// <summary>
        /// Turns the loosely typed sampleQueries JSON into a sampler request. A missing or
        /// unreadable blob gives a request with no queries rather than an error.
        /// </summary>
        private static ParameterDataSampleRequest BuildSampleRequestFromPause(object? sampleQueriesBlob)
        {
            var request = new ParameterDataSampleRequest();
            if (sampleQueriesBlob == null) return request;

            JArray queriesArray;
            try
            {
                // A blob already parsed as a JSON array is used directly. Anything else goes
                // through JArray.FromObject, which throws for a single object or a string, and
                // that case returns the empty request.
                queriesArray = sampleQueriesBlob as JArray ?? JArray.FromObject(sampleQueriesBlob);
            }
            catch
            {
                return request;
            }

            foreach (var token in queriesArray)
            {
                // Array elements that are not objects, such as numbers or strings, are skipped.
                if (token is not JObject obj) continue;

                // Fields are read by their camelCase JSON names. A missing string field becomes
                // null.
                request.Requests.Add(new ParameterSampleQuery
                {
                    RequestId = obj.Value<string>("requestId"),
                    ComponentInstanceGuid = obj.Value<string>("componentInstanceGuid"),
                    ParameterName = obj.Value<string>("parameterName"),
                    ParameterIndex = obj["parameterIndex"]?.Type == JTokenType.Integer
                        ? obj.Value<int>("parameterIndex")
                        : null,
                    IsOutput = obj.Value<bool?>("isOutput") ?? false
                });
            }

            return request;
        }

        #endregion
    }

    /// <summary>Per-iteration status + summary entry on the iterate-* wire.</summary>
    public class IterationHistoryEntry
    {
        /// <summary>
        /// Iteration number as reported by the caller.
        /// </summary>
        public int Iter { get; set; }
        /// <summary>
        /// Null here is sent as an empty string after MapIterationHistory.
        /// </summary>
        public string? Status { get; set; }
        public string? Summary { get; set; }
        public string? OutputMessage { get; set; }
        /// <summary>
        /// Errors still open after this iteration. Null becomes an empty list on the wire.
        /// </summary>
        public List<string>? ErrorsRemaining { get; set; }
    }
}
