// Stand-in for the plug-in's backend service and its sign-in service: a small HTTP server on
// 127.0.0.1 speaking the protocol the plug-in's BackendApiClient and AuthenticationApiClient use.
// All state is kept in memory; every answer is computed from the request it answers.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public sealed partial class BackendServer : IDisposable
    {
        private const int OtpLifetimeSeconds = 600;
        private const int OtpAttempts = 5;
        private const int CustomInstructionsMaxLength = 2000;
        private const long MaxUploadBytes = 10L * 1024 * 1024;
        private const int ContextWindowMessages = 20;
        private const int ContextBudgetChars = 60000;
        private const decimal CostPerToken = 0.000002m;
        private static readonly string[] UploadExtensions =
            { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".pdf", ".txt", ".md", ".csv", ".json", ".gh", ".ghx", ".3dm", ".py", ".cs" };

        private readonly object _gate = new object();
        private readonly HashSet<string> _admins;
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> _keys = new Dictionary<string, Account>(StringComparer.Ordinal);
        private readonly Dictionary<string, PendingOtp> _otps = new Dictionary<string, PendingOtp>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Conversation> _conversations = new Dictionary<string, Conversation>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Run> _runs = new Dictionary<string, Run>(StringComparer.OrdinalIgnoreCase);
        private readonly List<JObject> _feedback = new List<JObject>();
        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();
        private HttpListener _listener;

        private string _planName = "Free";
        private decimal? _monthlyCostCap = 1.00m;
        private bool _canUpgrade = true;

        public BackendServer(int port, IEnumerable<string> adminEmails = null)
        {
            Port = port;
            _admins = new HashSet<string>((adminEmails ?? Enumerable.Empty<string>()).Select(e => e.Trim()), StringComparer.OrdinalIgnoreCase);
        }

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);

        /// <summary>Where one-time codes and requests are written (the console for the program; null in-process).</summary>
        public TextWriter Log { get; set; }

        /// <summary>The terms version a profile must have accepted to count as complete.</summary>
        public string CurrentTermsVersion { get; set; } = "1";

        private readonly List<LoggedRequest> _requestLog = new List<LoggedRequest>();

        /// <summary>Every request served so far, in order (read-only copy, for tests to see what a client sent).</summary>
        public IReadOnlyList<LoggedRequest> Requests { get { lock (_requestLog) return _requestLog.ToList(); } }

        /// <summary>How long each Build request (/api/commands/build/*) takes to answer, as a language model would; zero unless a test sets it.</summary>
        public TimeSpan BuildLatency { get; set; }

        public sealed class LoggedRequest
        {
            public string Method { get; internal set; }
            public string Path { get; internal set; }
            public string Body { get; internal set; }
            public string ApiKey { get; internal set; }
        }

        public string OtpFor(string email)
        {
            lock (_gate) return _otps.TryGetValue(email?.Trim() ?? "", out var o) ? o.Code : null;
        }

        /// <summary>Changes the plan every account is on. The stand-in starts on the unpaid plan; only a test's own call changes it.</summary>
        public void SetPlan(string planName, decimal? monthlyCostCap, bool canUpgrade)
        {
            lock (_gate) { _planName = planName; _monthlyCostCap = monthlyCostCap; _canUpgrade = canUpgrade; }
        }

        /// <summary>
        /// What the plug-in has reported about itself for an account (null for an unknown e-mail):
        /// the uploaded library's component names, the telemetry events received, the last
        /// environment report and the system information of the last ask.
        /// </summary>
        public JObject ClientReportsOf(string email)
        {
            lock (_gate)
            {
                if (!_accounts.TryGetValue(email?.Trim() ?? "", out var a)) return null;
                return new JObject
                {
                    ["library"] = new JArray(a.Library.Components.Select(c => c.GetValue("Name", StringComparison.OrdinalIgnoreCase))),
                    ["telemetryEvents"] = a.TelemetryEvents,
                    ["environment"] = a.Environment?.DeepClone(),
                    ["systemInformation"] = a.SystemInformation,
                };
            }
        }

        /// <summary>A free loopback port for a test to start the stand-in on.</summary>
        public static int FindFreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            try { _listener?.Stop(); _listener?.Close(); } catch { }
            _listener = null;
        }

        private async Task AcceptLoopAsync()
        {
            var listener = _listener;
            while (listener != null && listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch { break; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        // ================================================================ state

        private sealed class Account
        {
            public Guid Id = Guid.NewGuid();
            public string Email;
            public string FirstName, LastName, CountryCode, VatId;
            public int? AccountType;
            public string AcceptedTermsVersion;
            public string CustomInstructions = "";
            public ComponentLibrary Library = ComponentLibrary.Empty;
            public readonly List<(DateTime At, decimal Cost)> Ledger = new List<(DateTime, decimal)>();
            public JObject Environment;
            public int TelemetryEvents;
            public string SystemInformation;
        }

        private sealed class PendingOtp
        {
            public string Code;
            public DateTime Expires;
            public int Remaining;
        }

        private sealed class Conversation
        {
            public string Id;
            public Account Owner;
            public string Title = "";
            public DateTime CreatedAt = DateTime.UtcNow, LastMessageAt = DateTime.UtcNow;
            public readonly List<Message> Messages = new List<Message>();
            public readonly List<StoredFile> Files = new List<StoredFile>();
        }

        private sealed class Message
        {
            public string Id, Role, Content, Mode;
            public DateTime CreatedAt = DateTime.UtcNow;
            public List<string> AttachmentFileIds = new List<string>();
        }

        private sealed class StoredFile
        {
            public string Id, FileName;
            public long Size;
            public DateTime UploadedAt = DateTime.UtcNow;
        }

        private sealed class Run
        {
            public string Id, Kind, Status = "running", Phase = "planning";
            public Account Owner;
            public string ConversationId, UserMessageId, Prompt, Schema;
            public List<PlanStep> Plan = new List<PlanStep>();
            public List<string> Summaries = new List<string>();
            public string PendingToolCallId, PendingPauseType;
            public bool? Rating;
            public readonly List<JObject> Events = new List<JObject>();
        }

        private static string NewId() => Guid.NewGuid().ToString();

        private void Say(string line)
        {
            try { Log?.WriteLine("[backend] " + line); Log?.Flush(); } catch { }
        }

        // ================================================================ HTTP plumbing

        private sealed class Request
        {
            public string Method, Path;
            public HttpListenerRequest Raw;
            public byte[] Body;
            public JToken Json;
            public Account Account;
            public string[] Segments;

            public string Str(string name) => Get(Json as JObject, name)?.Type == JTokenType.Null ? null : Get(Json as JObject, name)?.ToString();
            public JToken Tok(string name) => Get(Json as JObject, name);
        }

        private static JToken Get(JObject o, string name)
        {
            var t = o?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return t == null || t.Type == JTokenType.Null ? null : t;
        }

        private static string Str(JObject o, string name) => Get(o, name)?.ToString();

        private sealed class Reply
        {
            public int Status;
            public string ContentType = "application/json; charset=utf-8";
            public string Body;
            public Reply(int status, object body)
            {
                Status = status;
                Body = body is string s ? s : JsonConvert.SerializeObject(body);
            }
        }

        private static Reply Json(object body) => new Reply(200, body);
        private static Reply Fail(int status, string message, string state = null)
            => new Reply(status, new { success = false, errorMessage = message, status = state, error = message, message });

        private void Serve(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                var req = new Request { Raw = ctx.Request, Method = ctx.Request.HttpMethod.ToUpperInvariant(), Path = ctx.Request.Url.AbsolutePath.TrimEnd('/') };
                req.Segments = req.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                using (var ms = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(ms);
                    req.Body = ms.ToArray();
                }
                string contentType = ctx.Request.ContentType ?? "";
                if (req.Body.Length > 0 && contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try { req.Json = JToken.Parse(Encoding.UTF8.GetString(req.Body)); }
                    catch (JsonException ex) { reply = Fail(400, "Body is not JSON: " + ex.Message); goto send; }
                }
                lock (_requestLog) _requestLog.Add(new LoggedRequest { Method = req.Method, Path = req.Path, Body = Encoding.UTF8.GetString(req.Body), ApiKey = ctx.Request.Headers["X-API-KEY"] });
                if (BuildLatency > TimeSpan.Zero && req.Method == "POST" && req.Path.StartsWith("/api/commands/build/", StringComparison.Ordinal))
                    Thread.Sleep(BuildLatency);
                lock (_gate) reply = Route(req);
            }
            catch (Exception ex)
            {
                reply = Fail(500, ex.GetType().Name + ": " + ex.Message);
            }
        send:
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.ContentType;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch { }
        }

        private Reply Route(Request r)
        {
            string p = r.Path;
            string m = r.Method;

            // Open endpoints.
            if (m == "GET" && p == "/livez") return Json(new { status = "ok" });
            if (m == "GET" && p == "/healthz/full") return Health();
            if (m == "GET" && (p == "" || p == "/terms" || p == "/privacy")) return Page(p);
            if (m == "GET" && p == "/api/welcome-cards") { r.Account = KeyOwner(r); return WelcomeCards(r.Account); }
            if (m == "POST" && p == "/api/auth/check-email") return CheckEmail(r);
            if (m == "POST" && p == "/api/auth/request-otp") return RequestOtp(r);
            if (m == "POST" && p == "/api/auth/grasshopper-setup") return Setup(r);

            // Everything else needs a key this stand-in issued.
            if (!IsKnownRoute(m, r.Segments)) return Fail(404, $"No endpoint {m} {p}");
            r.Account = KeyOwner(r);
            if (r.Account == null) return Fail(401, "Missing or unknown X-API-KEY. Sign in again.", "unauthorized");

            var s = r.Segments;
            switch (m + " " + p)
            {
                case "GET /api/commands/account/usage": return Usage(r.Account);
                case "POST /api/commands/ask": return Ask(r);
                case "POST /api/commands/ask/resume":
                case "POST /api/commands/edit/resume": return AskResume(r);
                case "POST /api/commands/feedback": return Feedback(r);
                case "POST /api/commands/explain": return Explain(r);
                case "POST /api/commands/script/orchestrate": return RightClickPause(r) ?? ScriptOrchestrate(r);
                case "POST /api/commands/script/orchestrate/resume": return ScriptOrchestrateResume(r);
                case "POST /api/commands/script": return ScriptCode(r);
                case "POST /api/commands/general": return General(r);
                case "POST /api/telemetry/client-events": return Telemetry(r);
                case "POST /api/commands/environment": r.Account.Environment = r.Json as JObject; return Json(new { success = true });
                case "POST /api/commands/build/planner": return Planner(r);
                case "POST /api/commands/build/resume": return BuildResume(r);
                case "POST /api/commands/build/edit": return BuildLeaf(r, "edit");
                case "POST /api/commands/build/csharp": return BuildLeaf(r, "csharp");
                case "POST /api/commands/build/python": return BuildLeaf(r, "python");
                case "POST /api/commands/build/iterate-edit": return IterateEdit(r);
                case "POST /api/commands/build/iterate-script": return IterateScript(r);
                case "POST /api/commands/build/iterate-edit/resume":
                case "POST /api/commands/build/iterate-script/resume": return IterateResume(r);
                case "POST /api/commands/build/cancel": return Cancel(r);
                case "POST /api/commands/response-rating": return Rating(r);
                case "POST /api/commands/profile": return SubmitProfile(r);
                case "GET /api/commands/profile-status": return Json(ProfileStatus(r.Account));
                case "GET /api/commands/custom-instructions": return Json(new { instructions = r.Account.CustomInstructions, maxLength = CustomInstructionsMaxLength });
                case "PUT /api/commands/custom-instructions": return SaveInstructions(r);
                case "POST /api/commands/files/upload": return Upload(r);
                case "GET /api/conversations": return Conversations(r);
                case "POST /api/dev/search-components":
                case "POST /api/dev/search-plugin-knowledge": return DevSearch(r);
            }
            if (s.Length == 4 && s[2] == "files" && m == "GET") return ConversationFiles(r.Account, s[3]);
            if (s.Length == 4 && s[2] == "files" && m == "DELETE") return DeleteFile(r.Account, s[3]);
            if (s.Length == 3 && s[1] == "conversations" && m == "GET") return ConversationDetail(r.Account, s[2]);
            if (s.Length == 3 && s[1] == "conversations" && m == "DELETE") return DeleteConversation(r.Account, s[2]);
            if (s.Length == 4 && s[1] == "conversations" && s[3] == "truncate" && m == "POST") return Truncate(r, s[2]);
            if (s.Length == 5 && s[2] == "runs" && s[4] == "events" && m == "GET") return Events(r, s[3]);
            return Fail(404, $"No endpoint {m} {p}");
        }

        private static bool IsKnownRoute(string m, string[] s)
        {
            if (s.Length < 2 || s[0] != "api") return false;
            return s[1] == "commands" || s[1] == "conversations" || s[1] == "telemetry" || s[1] == "dev";
        }

        private Account KeyOwner(Request r)
        {
            string key = r.Raw.Headers["X-API-KEY"];
            return key != null && _keys.TryGetValue(key.Trim(), out var a) ? a : null;
        }

        // ================================================================ health, pages, cards

        private Reply Health()
        {
            int live = _runs.Values.Count(x => x.Status == "running");
            return Json(new
            {
                status = "ok",
                ant = new { status = live > 0 ? "ok" : "idle", label = $"Stand-in backend ({_accounts.Count} account(s), {live} run(s) in progress)" },
                llm = new { status = "unknown", label = "No language model", message = "Answers are computed from each request by the stand-in's rules." },
                timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            });
        }

        private Reply Page(string path)
        {
            string title = path == "/terms" ? "Terms (stand-in)" : path == "/privacy" ? "Privacy (stand-in)" : "Backend stand-in";
            string text = path == "/terms"
                ? $"Terms version {WebUtility.HtmlEncode(CurrentTermsVersion)}. This local stand-in keeps accounts in memory only."
                : path == "/privacy"
                    ? "This local stand-in keeps e-mail addresses, conversations and files in memory until it stops. Nothing leaves this machine."
                    : $"{_accounts.Count} account(s), {_conversations.Count} conversation(s), {_runs.Count} run(s) since start.";
            return new Reply(200, $"<!doctype html><title>{title}</title><h1>{title}</h1><p>{text}</p>") { ContentType = "text/html; charset=utf-8" };
        }

        private Reply WelcomeCards(Account a)
        {
            var cards = new JArray();
            if (a != null)
            {
                var conv = _conversations.Values.Where(c => c.Owner == a).OrderByDescending(c => c.LastMessageAt).ToList();
                cards.Add(Card($"Welcome back, {(string.IsNullOrWhiteSpace(a.FirstName) ? a.Email : a.FirstName)}",
                    conv.Count == 0 ? "You have no conversations yet." : $"You have {conv.Count} conversation(s); the latest is “{conv[0].Title}”.",
                    "Account", BaseUrl + "/"));
                decimal used = MonthCost(a);
                cards.Add(Card($"{_planName} plan",
                    _monthlyCostCap > 0 ? $"You have used {Math.Round(used / _monthlyCostCap.Value * 100m)}% of this month's budget." : "Your plan has no monthly limit.",
                    "Terms", BaseUrl + "/terms"));
            }
            else
            {
                cards.Add(Card("Sign in", "Sign in with your e-mail; the one-time code appears on the backend stand-in's console.", "Privacy", BaseUrl + "/privacy"));
            }
            var names = Backend.Planner.Vocabulary.Where(v => v.Kind == "component").Select(v => v.Name).Take(4);
            cards.Add(Card("Build from a sentence", $"Name components such as {string.Join(", ", names)} and Build adds and wires them in that order.", "About", BaseUrl + "/"));
            return Json(cards);
        }

        private static JObject Card(string title, string body, string linkLabel, string linkUrl)
            => new JObject { ["title"] = title, ["body"] = body, ["linkLabel"] = linkLabel, ["linkUrl"] = linkUrl };

        // ================================================================ sign-in

        private static bool ValidEmail(string email) => email != null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        private Reply CheckEmail(Request r)
        {
            string email = r.Str("Email")?.Trim();
            if (!ValidEmail(email)) return Json(new { success = false, message = "Please enter a valid e-mail address." });
            _accounts.TryGetValue(email, out var a);
            var missing = a == null ? null : MissingFields(a);
            return Json(new
            {
                success = true,
                accountExists = a != null,
                requiresProfileCompletion = a == null || missing.Count > 0,
                requiresFullProfile = a == null || missing.Count > 0,
                message = a == null ? "No account yet for this address; complete your profile to create one." : "Account found.",
                termsUrl = BaseUrl + "/terms",
                privacyUrl = BaseUrl + "/privacy",
                currentTermsVersion = CurrentTermsVersion
            });
        }

        private Reply RequestOtp(Request r)
        {
            string email = r.Str("Email")?.Trim();
            if (!ValidEmail(email)) return new Reply(400, new { success = false, message = "Please enter a valid e-mail address.", expiresInSeconds = 0, remainingAttempts = 0 });
            byte[] b = new byte[4];
            _random.GetBytes(b);
            string code = (BitConverter.ToUInt32(b, 0) % 1000000).ToString("D6", CultureInfo.InvariantCulture);
            _otps[email] = new PendingOtp { Code = code, Expires = DateTime.UtcNow.AddSeconds(OtpLifetimeSeconds), Remaining = OtpAttempts };
            Say($"one-time code for {email}: {code} (valid {OtpLifetimeSeconds / 60} minutes)");
            return Json(new { success = true, message = $"A code was sent to {email}.", expiresInSeconds = OtpLifetimeSeconds, remainingAttempts = OtpAttempts });
        }

        private Reply Setup(Request r)
        {
            string email = r.Str("Email")?.Trim();
            string otp = r.Str("Otp")?.Trim();
            if (!ValidEmail(email)) return new Reply(400, new { success = false, message = "Please enter a valid e-mail address." });
            if (!_otps.TryGetValue(email, out var pending) || pending.Expires < DateTime.UtcNow || pending.Remaining <= 0)
            {
                _otps.Remove(email);
                return new Reply(400, new { success = false, message = "No valid code for this address. Please request a new code.", remainingAttempts = 0 });
            }
            if (!string.Equals(pending.Code, otp, StringComparison.Ordinal))
            {
                pending.Remaining--;
                return new Reply(400, new { success = false, message = "That code is not correct.", remainingAttempts = pending.Remaining });
            }
            _otps.Remove(email);

            bool isNew = !_accounts.TryGetValue(email, out var a);
            if (isNew) a = _accounts[email] = new Account { Email = email };
            MergeProfile(a, r);
            var missing = MissingFields(a);
            if (missing.Count > 0)
            {
                Say($"{email} signed in with an incomplete profile (missing {string.Join(", ", missing)})");
                return Json(new { success = true, message = "Please complete your profile.", isNewUser = isNew, requiresProfileCompletion = true, user = UserInfo(a), profileStatus = ProfileStatus(a) });
            }

            byte[] raw = new byte[24];
            _random.GetBytes(raw);
            string key = "sk_" + BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
            _keys[key] = a;
            Say($"{email} signed in; API key issued{(_admins.Contains(email) ? " (admin)" : "")}");
            return Json(new { success = true, message = "Signed in.", isNewUser = isNew, requiresProfileCompletion = false, apiKey = key, user = UserInfo(a), profileStatus = ProfileStatus(a) });
        }

        /// <summary>Copies the profile fields a request carries (blank ones leave the stored value).</summary>
        private void MergeProfile(Account a, Request r)
        {
            string v;
            if (!string.IsNullOrWhiteSpace(v = r.Str("FirstName"))) a.FirstName = v.Trim();
            if (!string.IsNullOrWhiteSpace(v = r.Str("LastName"))) a.LastName = v.Trim();
            if (!string.IsNullOrWhiteSpace(v = r.Str("CountryCode"))) a.CountryCode = v.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(v = r.Str("VatId"))) a.VatId = v.Trim();
            int? type = AccountType(r.Tok("AccountType"));
            if (type.HasValue) a.AccountType = type;
            if (r.Tok("AcceptTerms")?.Type == JTokenType.Boolean && (bool)r.Tok("AcceptTerms")) a.AcceptedTermsVersion = CurrentTermsVersion;
        }

        private static int? AccountType(JToken t)
        {
            if (t == null) return null;
            if (t.Type == JTokenType.Integer) return (int)t == 0 || (int)t == 1 ? (int)t : (int?)null;
            string s = t.ToString();
            return string.Equals(s, "Personal", StringComparison.OrdinalIgnoreCase) ? 0 : string.Equals(s, "Business", StringComparison.OrdinalIgnoreCase) ? 1 : (int?)null;
        }

        private List<string> MissingFields(Account a)
        {
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(a.FirstName)) missing.Add("firstName");
            if (string.IsNullOrWhiteSpace(a.LastName)) missing.Add("lastName");
            if (a.CountryCode == null || !Regex.IsMatch(a.CountryCode, "^[A-Z]{2}$")) missing.Add("countryCode");
            if (a.AccountType == null) missing.Add("accountType");
            if (a.AccountType == 1 && string.IsNullOrWhiteSpace(a.VatId)) missing.Add("vatId");
            if (a.AcceptedTermsVersion != CurrentTermsVersion) missing.Add("acceptTerms");
            return missing;
        }

        private object UserInfo(Account a) => new
        {
            id = a.Id, email = a.Email, firstName = a.FirstName ?? "", lastName = a.LastName ?? "",
            subscriptionTier = _planName, isAdmin = _admins.Contains(a.Email)
        };

        private JObject ProfileStatus(Account a)
        {
            var missing = MissingFields(a);
            return JObject.FromObject(new
            {
                isComplete = missing.Count == 0,
                countryCode = a.CountryCode,
                accountType = a.AccountType,
                vatId = a.VatId,
                missingFields = missing,
                currentTermsVersion = CurrentTermsVersion,
                termsUrl = BaseUrl + "/terms",
                privacyUrl = BaseUrl + "/privacy",
                firstName = a.FirstName,
                lastName = a.LastName,
                isAdmin = _admins.Contains(a.Email)
            });
        }

        private Reply SubmitProfile(Request r)
        {
            var errors = new JObject();
            if (string.IsNullOrWhiteSpace(r.Str("FirstName"))) errors["FirstName"] = new JArray("First name is required.");
            if (string.IsNullOrWhiteSpace(r.Str("LastName"))) errors["LastName"] = new JArray("Last name is required.");
            if (!Regex.IsMatch(r.Str("CountryCode") ?? "", "^[A-Za-z]{2}$")) errors["CountryCode"] = new JArray("Country must be a two-letter code.");
            if (AccountType(r.Tok("AccountType")) == 1 && string.IsNullOrWhiteSpace(r.Str("VatId"))) errors["VatId"] = new JArray("A business account needs a VAT ID.");
            if (!(r.Tok("AcceptTerms")?.Type == JTokenType.Boolean && (bool)r.Tok("AcceptTerms"))) errors["AcceptTerms"] = new JArray("Please accept the terms.");
            if (errors.Count > 0) return new Reply(400, new { errors, status = ProfileStatus(r.Account) });
            MergeProfile(r.Account, r);
            if (r.Account.AccountType == null) r.Account.AccountType = 0;
            return Json(new { status = ProfileStatus(r.Account) });
        }

        private Reply SaveInstructions(Request r)
        {
            string text = r.Str("Instructions") ?? "";
            if (text.Length > CustomInstructionsMaxLength)
                return new Reply(400, new
                {
                    errors = new JObject { ["Instructions"] = new JArray($"Instructions are {text.Length} characters; the limit is {CustomInstructionsMaxLength}.") },
                    current = new { instructions = r.Account.CustomInstructions, maxLength = CustomInstructionsMaxLength }
                });
            r.Account.CustomInstructions = text;
            return Json(new { current = new { instructions = text, maxLength = CustomInstructionsMaxLength } });
        }

        // ================================================================ usage

        private decimal MonthCost(Account a)
        {
            var now = DateTime.UtcNow;
            return a.Ledger.Where(e => e.At.Year == now.Year && e.At.Month == now.Month).Sum(e => e.Cost);
        }

        private static DateTime ResetDate()
        {
            var now = DateTime.UtcNow;
            return new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
        }

        private Reply Usage(Account a) => Json(new
        {
            monthlyCostCap = _monthlyCostCap,
            estimatedCostThisMonth = MonthCost(a),
            firstName = a.FirstName ?? "",
            lastName = a.LastName ?? "",
            email = a.Email,
            planName = _planName,
            resetDate = ResetDate().ToString("o", CultureInfo.InvariantCulture),
            canUpgrade = _canUpgrade
        });

        /// <summary>The refusal when this month's spending has reached the plan's cap, else null.</summary>
        private string LimitReached(Account a)
        {
            if (!(_monthlyCostCap > 0) || MonthCost(a) < _monthlyCostCap.Value) return null;
            return $"Monthly limit of ${_monthlyCostCap.Value.ToString("0.00####", CultureInfo.InvariantCulture)} on the {_planName} plan reached; it resets on {ResetDate():yyyy-MM-dd}.";
        }

        /// <summary>Records the cost of one answer (characters in and out / 4 tokens) and returns the additionalData for it.</summary>
        private JObject Charge(Account a, int inputChars, int outputChars)
        {
            int tokens = (inputChars + outputChars + 3) / 4;
            decimal cost = Math.Round(tokens * CostPerToken, 6);
            a.Ledger.Add((DateTime.UtcNow, cost));
            return new JObject { ["tokensUsed"] = tokens, ["cost"] = cost };
        }

        private Reply ProfileIncomplete(Account a)
        {
            var status = ProfileStatus(a);
            return Json(new
            {
                success = false, status = "profile_incomplete",
                errorMessage = "Please complete your profile (" + string.Join(", ", status["missingFields"].Select(t => t.ToString())) + ") to continue.",
                additionalData = new JObject { ["profileStatus"] = status }
            });
        }

        // ================================================================ conversations

        private Conversation ConversationFor(Account a, string requestedId, string titleSeed)
        {
            if (!string.IsNullOrEmpty(requestedId) && _conversations.TryGetValue(requestedId, out var c) && c.Owner == a) return c;
            string id = Guid.TryParse(requestedId, out var g) && !_conversations.ContainsKey(requestedId) ? g.ToString() : NewId();
            c = new Conversation { Id = id, Owner = a, Title = Backend.Planner.Shorten(titleSeed, 60) };
            _conversations[id] = c;
            return c;
        }

        private static Message AddMessage(Conversation c, string role, string content, string mode, string id = null, IEnumerable<string> files = null)
        {
            var msg = new Message { Id = string.IsNullOrEmpty(id) ? NewId() : id, Role = role, Content = content, Mode = mode };
            if (files != null) msg.AttachmentFileIds.AddRange(files);
            c.Messages.Add(msg);
            c.LastMessageAt = msg.CreatedAt;
            if (string.IsNullOrEmpty(c.Title) && role == "user") c.Title = Backend.Planner.Shorten(content, 60);
            return msg;
        }

        private static object ContextInfo(Conversation c) => new
        {
            totalMessages = c.Messages.Count,
            windowedMessages = Math.Min(c.Messages.Count, ContextWindowMessages),
            hasSummary = c.Messages.Count > ContextWindowMessages,
            budgetUsedChars = Math.Min(ContextBudgetChars, c.Messages.Sum(x => x.Content?.Length ?? 0)),
            budgetTotalChars = ContextBudgetChars
        };

        private Reply Conversations(Request r)
        {
            int page = int.TryParse(r.Raw.QueryString["page"], out int pg) && pg > 0 ? pg : 1;
            int size = int.TryParse(r.Raw.QueryString["pageSize"], out int ps) && ps > 0 ? ps : 50;
            var all = _conversations.Values.Where(c => c.Owner == r.Account).OrderByDescending(c => c.LastMessageAt).ToList();
            return Json(new
            {
                conversations = all.Skip((page - 1) * size).Take(size).Select(c => new
                {
                    id = c.Id, title = c.Title, lastMessageAt = c.LastMessageAt, createdAt = c.CreatedAt, messageCount = c.Messages.Count
                }),
                page, pageSize = size, totalCount = all.Count
            });
        }

        private Conversation Owned(Account a, string id)
            => _conversations.TryGetValue(id ?? "", out var c) && c.Owner == a ? c : null;

        private static object FileInfo(StoredFile f) => new { id = f.Id, fileName = f.FileName, originalSizeBytes = f.Size, uploadedAt = f.UploadedAt, isExpired = false };

        private Reply ConversationDetail(Account a, string id)
        {
            var c = Owned(a, id);
            if (c == null) return Fail(404, "Conversation not found");
            return Json(new
            {
                id = c.Id, title = c.Title, createdAt = c.CreatedAt, lastMessageAt = c.LastMessageAt,
                messages = c.Messages.Select(x => new
                {
                    id = x.Id, role = x.Role, content = x.Content, mode = x.Mode, createdAt = x.CreatedAt,
                    attachmentFileIds = x.AttachmentFileIds, buildTraceJson = (string)null
                }),
                files = c.Files.Select(FileInfo)
            });
        }

        private Reply DeleteConversation(Account a, string id)
        {
            var c = Owned(a, id);
            if (c == null) return Fail(404, "Conversation not found");
            _conversations.Remove(c.Id);
            return Json(new { success = true, deleted = c.Id });
        }

        /// <summary>Drops what follows a user message; with KeepStepCount > 0 the reply keeps that many build steps.</summary>
        private Reply Truncate(Request r, string id)
        {
            var c = Owned(r.Account, id);
            string userMessageId = r.Str("UserMessageId");
            int keep = r.Tok("KeepStepCount")?.Type == JTokenType.Integer ? (int)r.Tok("KeepStepCount") : 0;
            int at = c == null ? -1 : c.Messages.FindIndex(x => x.Id == userMessageId && x.Role == "user");
            if (at < 0) return Fail(404, "Conversation or message not found");
            var dropped = c.Messages.Skip(at + 1).ToList();
            c.Messages.RemoveRange(at + 1, c.Messages.Count - at - 1);
            var run = _runs.Values.FirstOrDefault(x => x.Owner == r.Account && x.UserMessageId == userMessageId && x.Kind == "build");
            if (keep > 0 && run != null)
            {
                var kept = run.Summaries.Take(keep).Select((s, i) => $"- Step {i + 1}: {s}");
                AddMessage(c, "assistant", "Kept " + keep + " build step(s):\n" + string.Join("\n", kept), "build");
            }
            return Json(new { success = true, removedMessages = dropped.Count, keptSteps = keep });
        }

        // ================================================================ files

        private Reply Upload(Request r)
        {
            var parts = Multipart.Parse(r.Body, r.Raw.ContentType);
            var file = parts.FirstOrDefault(x => x.Name == "file" && x.FileName != null);
            if (file == null) return new Reply(400, new { error = "The upload has no 'file' part." });
            string conversationId = parts.FirstOrDefault(x => x.Name == "conversationId")?.Text;
            string name = Path.GetFileName(file.FileName);
            string ext = Path.GetExtension(name).ToLowerInvariant();
            if (file.Data.Length == 0) return new Reply(422, new { reason = $"'{name}' is empty." });
            if (file.Data.Length > MaxUploadBytes)
                return new Reply(422, new { reason = $"'{name}' is {file.Data.Length / 1024} KB; the limit is {MaxUploadBytes / 1024 / 1024} MB." });
            if (!UploadExtensions.Contains(ext))
                return new Reply(422, new { reason = $"Files of type '{(ext.Length == 0 ? "(none)" : ext)}' are not accepted (accepted: {string.Join(" ", UploadExtensions)})." });

            var c = ConversationFor(r.Account, conversationId, name);
            var stored = new StoredFile { Id = NewId(), FileName = name, Size = file.Data.Length };
            c.Files.Add(stored);
            return Json(new { fileId = stored.Id, conversationId = c.Id, fileName = name, sizeBytes = stored.Size });
        }

        private Reply ConversationFiles(Account a, string conversationId)
        {
            var c = Owned(a, conversationId);
            return Json(c == null ? new object[0] : c.Files.Select(FileInfo).ToArray());
        }

        private Reply DeleteFile(Account a, string fileId)
        {
            foreach (var c in _conversations.Values.Where(x => x.Owner == a))
                if (c.Files.RemoveAll(f => f.Id == fileId) > 0) return Json(new { success = true, deleted = fileId });
            return Fail(404, "File not found");
        }

        // ================================================================ runs and events

        private Run NewRun(Account a, string kind, string requestedId)
        {
            string id = !string.IsNullOrEmpty(requestedId) && Guid.TryParse(requestedId, out var g) && !_runs.ContainsKey(requestedId) ? g.ToString() : NewId();
            var run = new Run { Id = id, Kind = kind, Owner = a };
            _runs[id] = run;
            return run;
        }

        private Run OwnedRun(Account a, string runId) => _runs.TryGetValue(runId ?? "", out var run) && run.Owner == a ? run : null;

        private static void Emit(Run run, string type, object payload)
        {
            run.Events.Add(new JObject
            {
                ["sequenceNumber"] = run.Events.Count + 1,
                ["eventType"] = type,
                ["payload"] = JsonConvert.SerializeObject(payload ?? new { }),
                ["createdAt"] = DateTime.UtcNow
            });
        }

        private Reply Events(Request r, string runId)
        {
            var run = OwnedRun(r.Account, runId);
            if (run == null) return Fail(404, "Command run not found");
            int since = int.TryParse(r.Raw.QueryString["since"], out int s) ? s : 0;
            return Json(new
            {
                runId = run.Id, status = run.Status, currentPhase = run.Phase,
                events = run.Events.Where(e => (int)e["sequenceNumber"] > since)
            });
        }

        private Reply Rating(Request r)
        {
            var run = OwnedRun(r.Account, r.Str("RunId"));
            if (run == null) return Fail(404, "Run not found");
            run.Rating = r.Tok("IsPositive")?.Type == JTokenType.Boolean && (bool)r.Tok("IsPositive");
            return Json(new { success = true, runId = run.Id, isPositive = run.Rating });
        }

        // ================================================================ ask

        private string StoreLibrary(Account a, Request r)
        {
            if (!(r.Tok("DatabaseInitRequired")?.Type == JTokenType.Boolean && (bool)r.Tok("DatabaseInitRequired"))) return null;
            string db = r.Str("ComponentsDatabase");
            if (string.IsNullOrWhiteSpace(db)) return "DatabaseInitRequired was set but ComponentsDatabase was empty.";
            try { a.Library = ComponentLibrary.Parse(db); return null; }
            catch (Exception ex) { return "Could not read ComponentsDatabase: " + ex.Message; }
        }

        /// <summary>
        /// Starts a run for the request's prompt: refused (the reply returned) past the plan's limit
        /// or with an incomplete profile; otherwise the user's message is filed in its conversation
        /// and the planning phase is emitted, and null is returned.
        /// </summary>
        private Reply OpenRun(Request r, string mode, string runId, out Run run, out Conversation conv)
        {
            var a = r.Account;
            run = null; conv = null;
            string limit = LimitReached(a);
            if (limit != null) return new Reply(429, new { success = false, status = "usage_limit_exceeded", errorMessage = limit });
            if (MissingFields(a).Count > 0) return ProfileIncomplete(a);

            string prompt = r.Str("UserPrompt") ?? "";
            run = NewRun(a, mode, runId);
            conv = ConversationFor(a, r.Str("ConversationId"), prompt);
            var files = (r.Tok("AttachedFileIds") as JArray)?.Select(t => t.ToString()).ToList();
            var userMsg = AddMessage(conv, "user", prompt, mode, r.Str("UserMessageId"), files);
            run.ConversationId = conv.Id; run.UserMessageId = userMsg.Id; run.Prompt = prompt; run.Schema = r.Str("SchemaInformation") ?? "";
            Emit(run, "phase_started", new { phase = "planning" });
            return null;
        }

        private Reply Ask(Request r)
        {
            var a = r.Account;
            var refused = OpenRun(r, "ask", r.Str("RunId"), out var run, out var conv);
            if (refused != null) return refused;
            string prompt = run.Prompt, schemaJson = run.Schema;

            a.SystemInformation = r.Str("SystemInformation");
            string dbError = StoreLibrary(a, r);
            var schema = SchemaView.Parse(schemaJson);
            if (Answers.WantsValues(prompt, schema))
            {
                run.PendingToolCallId = "ptc-" + run.Id.Substring(0, 8);
                run.PendingPauseType = "parameter_data_sample";
                run.Status = "awaiting_parameter_sample";
                run.Phase = "executing";
                var queries = Answers.SampleQueries(prompt, schema);
                Emit(run, "tool_called", new { toolName = "parameter_data_sample", queries = queries.Count });
                var data = Charge(a, prompt.Length + schemaJson.Length, 0);
                if (dbError != null) data["componentDatabaseError"] = dbError;
                return Json(new
                {
                    success = true, status = "awaiting_parameter_sample", runId = run.Id, conversationId = conv.Id, additionalData = data,
                    pausedState = new
                    {
                        isPaused = true, pauseType = "parameter_data_sample", runId = run.Id,
                        context = "Reading the values on the canvas to answer: " + Backend.Planner.Shorten(prompt, 80),
                        pendingPauses = new[] { new { pauseType = "parameter_data_sample", pendingToolCallId = run.PendingToolCallId, sampleQueries = queries } }
                    },
                    contextInfo = ContextInfo(conv)
                });
            }

            string answer = Answers.Ask(prompt, schema, a.CustomInstructions);
            return CompleteAsk(run, conv, answer, prompt.Length + schemaJson.Length, dbError, forAsk: true);
        }

        private Reply CompleteAsk(Run run, Conversation conv, string answer, int inputChars, string dbError, bool forAsk)
        {
            AddMessage(conv, "assistant", answer, "ask");
            run.Status = "complete";
            run.Phase = "validating";
            run.PendingToolCallId = null;
            Emit(run, "complete", new { chars = answer.Length });
            var data = Charge(run.Owner, inputChars, answer.Length);
            if (dbError != null) data["componentDatabaseError"] = dbError;
            return Json(new
            {
                success = true, status = "complete", response = answer, runId = run.Id, conversationId = conv.Id,
                additionalData = data, askForRating = forAsk, contextInfo = ContextInfo(conv), pausedState = (object)null
            });
        }

        private Reply AskResume(Request r)
        {
            var run = OwnedRun(r.Account, r.Str("RunId"));
            if (run == null || run.Kind != "ask" || run.PendingToolCallId == null)
                return new Reply(410, new { success = false, status = "session_expired", errorMessage = "No paused ask for this run." });
            var conv = Owned(r.Account, run.ConversationId) ?? ConversationFor(r.Account, null, run.Prompt);
            var resolution = (r.Tok("PendingPauseResolutions") as JArray)?.OfType<JObject>()
                .FirstOrDefault(x => Str(x, "PauseType") == "parameter_data_sample");
            var samples = Get(resolution, "SampleResults") ?? new JObject();
            Emit(run, "tool_completed", new { toolName = "parameter_data_sample", results = (samples["results"] as JArray)?.Count ?? 0 });
            string answer = Answers.Ask(run.Prompt, SchemaView.Parse(run.Schema), r.Account.CustomInstructions, samples);
            return CompleteAsk(run, conv, answer, samples.ToString().Length, null, forAsk: false);
        }

        // ================================================================ feedback and telemetry

        private Reply Feedback(Request r)
        {
            string text = r.Str("FeedbackText") ?? r.Str("UserPrompt") ?? "";
            if (string.IsNullOrWhiteSpace(text)) return new Reply(400, new { success = false, errorMessage = "Feedback text is empty." });
            var entry = new JObject { ["id"] = NewId(), ["email"] = r.Account.Email, ["text"] = text, ["createdAt"] = DateTime.UtcNow };
            _feedback.Add(entry);
            Say($"feedback #{_feedback.Count} from {r.Account.Email}: {Backend.Planner.Shorten(text, 80)}");
            string output = $"Feedback #{_feedback.Count} received ({text.Length} characters): “{Backend.Planner.Shorten(text, 60)}”.";
            int tokensIn = (text.Length + 3) / 4, tokensOut = (output.Length + 3) / 4;
            return Json(new
            {
                id = entry["id"], commandType = "feedback", output, response = output, success = true, errorMessage = (string)null,
                inputTokens = tokensIn, outputTokens = tokensOut, totalTokens = tokensIn + tokensOut, createdAt = entry["createdAt"]
            });
        }

        private Reply Telemetry(Request r)
        {
            if (!(r.Json is JArray events)) return new Reply(400, new { success = false, errorMessage = "Expected a JSON array of events." });
            r.Account.TelemetryEvents += events.Count;
            return new Reply(202, new { accepted = events.Count, total = r.Account.TelemetryEvents });
        }

        // ================================================================ build

        private Reply Planner(Request r)
        {
            var a = r.Account;
            var refused = OpenRun(r, "build", null, out var run, out var conv);
            if (refused != null) return refused;
            string prompt = run.Prompt, schemaJson = run.Schema;

            string dbError = StoreLibrary(a, r);
            var data = Charge(a, prompt.Length + schemaJson.Length, 0);
            if (dbError != null) data["componentDatabaseError"] = dbError;
            var seeds = (r.Tok("InitialSchemaSeedGuids") as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>();
            run.Plan = Backend.Planner.Plan(prompt, SchemaView.Parse(schemaJson));
            return run.Plan.Count == 0 ? Clarify(run, conv, data) : Dispatch(run, conv, 0, seeds, data);
        }

        private Reply Dispatch(Run run, Conversation conv, int index, List<string> seeds, JObject data)
        {
            if (index == 0) Emit(run, "plan_outlined", new { steps = run.Plan.Select(s => new { kind = s.Kind, label = s.Label }), note = Backend.Planner.Shorten(run.Prompt, 80) });
            var step = run.Plan[index];
            run.Status = "running";
            run.Phase = "executing";
            Emit(run, "paused", new { pauseType = "subtask_dispatched", subTaskKind = step.Kind, subTaskIndex = index });
            return Json(new
            {
                success = true, status = "subtask_dispatched", runId = run.Id, conversationId = conv.Id, askForRating = false,
                response = $"Step {index + 1} of {run.Plan.Count}: {step.Label}",
                nextSubTask = new { kind = step.Kind, instruction = step.Instruction, hints = step.Hints, subTaskIndex = index, contextSeedGuids = seeds },
                additionalData = data, contextInfo = ContextInfo(conv)
            });
        }

        private Reply Clarify(Run run, Conversation conv, JObject data)
        {
            run.Status = "awaiting_clarification";
            run.PendingToolCallId = "clar-" + run.Id.Substring(0, 8);
            run.PendingPauseType = "clarification";
            string context = $"“{Backend.Planner.Shorten(run.Prompt, 80)}” names no Grasshopper component I can place.";
            var question = new
            {
                id = "components", text = "Which component should the build start with?", type = "choice", required = true,
                options = Backend.Planner.Vocabulary.Take(8).Select(v => new { value = v.Name, label = v.Name, description = v.Kind == "component" ? string.Join(", ", v.Inputs.Select(i => i.Name)) + " → " + string.Join(", ", v.Outputs.Select(o => o.Name)) : v.Kind }),
                defaultValue = (string)null, componentSelectionHint = (string)null
            };
            Emit(run, "tool_called", new { toolName = "request_user_clarification" });
            return Json(new
            {
                success = true, status = "awaiting_clarification", runId = run.Id, conversationId = conv.Id, additionalData = data,
                pausedState = new
                {
                    isPaused = true, pauseType = "clarification", runId = run.Id, context, questions = new[] { question },
                    pendingPauses = new[] { new { pauseType = "clarification", pendingToolCallId = run.PendingToolCallId, context, questions = new[] { question } } }
                },
                contextInfo = ContextInfo(conv)
            });
        }

        private Reply BuildResume(Request r)
        {
            var run = OwnedRun(r.Account, r.Str("RunId"));
            if (run == null || run.Kind != "build")
                return new Reply(410, new { success = false, status = "session_expired", errorMessage = "This Build run is unknown or has expired." });
            var conv = Owned(r.Account, run.ConversationId) ?? ConversationFor(r.Account, null, run.Prompt);
            if (run.Status == "cancelled")
                return Json(new { success = false, status = "cancelled", runId = run.Id, conversationId = conv.Id, errorMessage = "The run was cancelled." });
            string limit = LimitReached(r.Account);
            if (limit != null) return Json(new { success = false, status = "usage_limit_exceeded", runId = run.Id, conversationId = conv.Id, errorMessage = limit });

            string kind = r.Str("ResumeKind");
            if (kind == "clarification")
            {
                if (run.PendingPauseType != "clarification")
                    return new Reply(409, new { success = false, status = "failed", runId = run.Id, errorMessage = "The run is not waiting for an answer." });
                var resolution = (r.Tok("PendingPauseResolutions") as JArray)?.OfType<JObject>().FirstOrDefault(x => Str(x, "PauseType") == "clarification");
                bool skipped = Get(resolution, "Skipped")?.Type == JTokenType.Boolean && (bool)Get(resolution, "Skipped");
                var answers = (Get(resolution, "Answers") as JObject)?.Properties().Select(p => p.Value as JObject)
                    .Select(x => Str(x, "SelectedOption") ?? Str(x, "TextValue")).Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new List<string>();
                run.PendingToolCallId = null; run.PendingPauseType = null;
                if (skipped || answers.Count == 0)
                    return Finish(run, conv, "Nothing was built: the request named no component and the question was skipped.");
                run.Prompt = run.Prompt + " using " + string.Join(" and ", answers);
                run.Plan = Backend.Planner.Plan(run.Prompt, SchemaView.Parse(run.Schema));
                if (run.Plan.Count == 0)
                    return Json(new { success = false, status = "failed", runId = run.Id, conversationId = conv.Id, errorMessage = $"“{string.Join(", ", answers)}” is not a component I can place." });
                return Dispatch(run, conv, 0, new List<string>(), Charge(r.Account, run.Prompt.Length, 0));
            }

            var result = r.Tok("CompletedSubTaskResult") as JObject;
            if (kind != "subtask_result" || result == null)
                return new Reply(400, new { success = false, status = "failed", runId = run.Id, errorMessage = "ResumeKind must be subtask_result with a CompletedSubTaskResult, or clarification." });
            int index = Get(result, "SubTaskIndex")?.Type == JTokenType.Integer ? (int)Get(result, "SubTaskIndex") : run.Summaries.Count;
            bool ok = Get(result, "Success")?.Type == JTokenType.Boolean && (bool)Get(result, "Success");
            string stepKind = Str(result, "Kind") ?? (index < run.Plan.Count ? run.Plan[index].Kind : "edit");
            var post = SchemaView.Parse(Str(result, "PostSubTaskSchema"));
            string summary = Str(result, "Summary") ?? "";
            if (post.Components.Count > 0) summary += $" Now on the canvas: {string.Join(", ", post.Components.Select(c => c.Title))}.";
            if (!ok) summary += " Problem: " + (Str(result, "ErrorMessage") ?? "the step did not succeed") + ".";
            while (run.Summaries.Count <= index) run.Summaries.Add("");
            run.Summaries[index] = summary.Trim();
            Emit(run, ok ? "subtask_completed" : "subtask_failed", new { subTaskIndex = index, stepKind });

            var seeds = (Get(result, "SeedGuids") as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>();
            if (index + 1 < run.Plan.Count) return Dispatch(run, conv, index + 1, seeds, Charge(r.Account, summary.Length, 0));
            return Finish(run, conv, null);
        }

        private Reply Finish(Run run, Conversation conv, string text)
        {
            string summary = string.Join(" ", run.Summaries.Where(s => s.Length > 0));
            string final = text ?? $"Built “{Backend.Planner.Shorten(run.Prompt, 80)}” in {run.Plan.Count} step(s):\n" +
                string.Join("\n", run.Plan.Select((s, i) => $"- {s.Label}: {(i < run.Summaries.Count ? run.Summaries[i] : "not run")}"));
            AddMessage(conv, "assistant", final, "build");
            run.Status = "complete";
            run.Phase = "validating";
            Emit(run, "complete", new { steps = run.Plan.Count });
            return Json(new
            {
                success = true, status = "complete", runId = run.Id, conversationId = conv.Id, askForRating = true,
                response = final, finalSummary = summary.Length > 0 ? summary : final, finalAssistantText = final,
                additionalData = Charge(run.Owner, 0, final.Length), contextInfo = ContextInfo(conv)
            });
        }

        /// <summary>The run a leaf or iterate request belongs to, or the reply refusing it.</summary>
        private Reply LeafRun(Request r, out Run run)
        {
            run = OwnedRun(r.Account, r.Str("RunId"));
            if (run == null || run.Kind != "build")
                return new Reply(410, new { success = false, status = "session_expired", errorMessage = "This Build run is unknown or has expired." });
            if (run.Status == "cancelled")
                return Json(new { success = false, status = "cancelled", runId = run.Id, errorMessage = "The run was cancelled." });
            return null;
        }

        private Reply LeafReply(Run run, int index, string stepKind, JObject operations, string message, int inputChars)
        {
            string ops = operations.ToString(Formatting.None);
            return Json(new
            {
                success = true, status = "complete", runId = run.Id, conversationId = run.ConversationId, subTaskIndex = index, stepKind,
                operations = ops, outputMessage = message, additionalData = Charge(run.Owner, inputChars, ops.Length)
            });
        }

        private Reply BuildLeaf(Request r, string kind)
        {
            var refusal = LeafRun(r, out var run);
            if (refusal != null) return refusal;
            int index = r.Tok("SubTaskIndex")?.Type == JTokenType.Integer ? (int)r.Tok("SubTaskIndex") : 0;
            string instruction = r.Str("SubTaskInstruction") ?? "";
            string schemaJson = r.Str("SchemaInformation") ?? "";
            var schema = SchemaView.Parse(schemaJson);
            run.Phase = kind == "edit" ? "definition_editing" : "coding";
            Emit(run, "phase_started", new { phase = "build_" + kind, subTaskIndex = index });
            var (request, message) = kind == "edit"
                ? Backend.Planner.EditOperations(instruction, schema, r.Account.Library)
                : Answers.ScriptOperations(kind, instruction, r.Tok("Hints") as JObject, schema);
            return LeafReply(run, index, kind, request, message, instruction.Length + schemaJson.Length);
        }

        private Reply IterateEdit(Request r)
        {
            var refusal = LeafRun(r, out var run);
            if (refusal != null) return refusal;
            int index = r.Tok("SubTaskIndex")?.Type == JTokenType.Integer ? (int)r.Tok("SubTaskIndex") : 0;
            int attempt = r.Tok("IterationNumber")?.Type == JTokenType.Integer ? (int)r.Tok("IterationNumber") : 1;
            string errors = r.Str("ErrorsAndWarnings") ?? "";
            run.Phase = "iterating";
            Emit(run, "iteration_attempt", new { subTaskIndex = index, attempt, maxAttempts = 3, stepKind = "edit" });
            var result = Answers.IterateEdit(errors, SchemaView.Parse(r.Str("SchemaInformation")));
            return LeafReply(run, index, "iterate_edit", result, (string)result["outputMessage"], errors.Length);
        }

        private Reply IterateScript(Request r)
        {
            var refusal = LeafRun(r, out var run);
            if (refusal != null) return refusal;
            int index = r.Tok("SubTaskIndex")?.Type == JTokenType.Integer ? (int)r.Tok("SubTaskIndex") : 0;
            int attempt = r.Tok("IterationNumber")?.Type == JTokenType.Integer ? (int)r.Tok("IterationNumber") : 1;
            string language = r.Str("Language") ?? "csharp";
            string errors = r.Str("ErrorMessage") ?? "";
            run.Phase = "iterating";
            Emit(run, "iteration_attempt", new { subTaskIndex = index, attempt, maxAttempts = 3, stepKind = language });
            var result = Answers.IterateScript(language, r.Str("PreviousCode"), errors, SchemaView.Parse(r.Str("SchemaInformation")));
            return LeafReply(run, index, "iterate_script", result, (string)result["outputMessage"], errors.Length);
        }

        private Reply IterateResume(Request r)
        {
            var refusal = LeafRun(r, out var run);
            if (refusal != null) return refusal;
            // The iterate steps never pause, so there is nothing to resume.
            return new Reply(409, new { success = false, status = "failed", runId = run.Id, errorMessage = "No iterate step of this run is waiting for samples." });
        }

        private Reply Cancel(Request r)
        {
            var run = OwnedRun(r.Account, r.Str("RunId"));
            if (run == null) return Fail(404, "Run not found");
            if (run.Status != "complete")
            {
                run.Status = "cancelled";
                Emit(run, "cancelled", new { by = "user" });
            }
            return Json(new { success = true, runId = run.Id, status = run.Status });
        }

        // ================================================================ dev search

        private Reply DevSearch(Request r)
        {
            if (!_admins.Contains(r.Account.Email)) return Fail(403, "The /api/dev endpoints are for admins only.");
            var lib = r.Account.Library;
            var queries = new List<(string Query, string Filter)>();
            foreach (var q in r.Tok("Queries") as JArray ?? new JArray())
            {
                if (q.Type == JTokenType.String) queries.Add((q.ToString(), r.Str("Category")));
                else if (q is JObject o) queries.Add((Str(o, "Query") ?? "", Str(o, "PluginFilter")));
            }
            var results = queries.Select(q =>
            {
                var tokens = Regex.Matches(q.Query.ToLowerInvariant(), @"[a-z0-9]+").Cast<Match>().Select(x => x.Value).ToList();
                var hits = lib.Components.Select(c => new
                {
                    c,
                    text = string.Join(" ", new[] { "Name", "Nickname", "Category", "Subcategory", "Description" }.Select(k => Str(c, k) ?? "")).ToLowerInvariant()
                })
                    .Where(x => string.IsNullOrEmpty(q.Filter) || x.text.Contains(q.Filter.ToLowerInvariant()))
                    .Select(x => new { x.c, score = tokens.Count(t => x.text.Contains(t)) })
                    .Where(x => x.score > 0).OrderByDescending(x => x.score).Take(10)
                    .Select(x => new { guid = Str(x.c, "Guid"), name = Str(x.c, "Name"), nickname = Str(x.c, "Nickname"), category = Str(x.c, "Category"), subcategory = Str(x.c, "Subcategory"), score = x.score });
                return new { query = q.Query, matches = hits.ToList() };
            }).ToList();
            return Json(new { libraryComponents = lib.Count, results });
        }
    }
}
