using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Backend;
using GH_Plugin.InlineChat.Configuration;
using Grasshopper.Kernel;
using GrasshopperHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ant.Tests
{
    /// <summary>
    /// The plug-in as the program starts it: the backend stand-in on a free loopback port, a
    /// private HOME whose dev-settings.json points the plug-in at it, and the host program (its
    /// editor window on its own WinForms UI thread) that loads Ant.dll. One per test run, since
    /// the plug-in keeps its start in statics.
    /// </summary>
    public sealed class PluginHost
    {
        private static readonly Lazy<PluginHost> _instance = new Lazy<PluginHost>(() => new PluginHost());
        public static PluginHost Instance => _instance.Value;

        public BackendServer Backend { get; }
        public HostProgram Host { get; private set; }
        public string Home { get; }
        public GH_Document Document => Host.Canvas.Document;

        private static string s_home;
        private static BackendServer s_backend;

        /// <summary>
        /// The plug-in reads HOME and dev-settings.json once per process, also from tests that run its
        /// code without the host; so the private HOME and the backend are set up as the test assembly
        /// loads, before any test runs.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void PrepareEnvironment()
        {
            s_home = Path.Combine(Path.GetTempPath(), "ant-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(s_home, ".config", "Ant"));
            Environment.SetEnvironmentVariable("HOME", s_home);

            s_backend = new BackendServer(BackendServer.FindFreePort(), new[] { "admin@example.com" });
            s_backend.Start();
            File.WriteAllText(Path.Combine(s_home, ".config", "Ant", "dev-settings.json"),
                new JObject { ["UseLocalBackend"] = true, ["BackendUrlLocal"] = s_backend.BaseUrl, ["BackendUrl"] = s_backend.BaseUrl }.ToString());
        }

        private PluginHost()
        {
            Home = s_home;
            Backend = s_backend;

            var ready = new ManualResetEventSlim();
            Exception failure = null;
            var ui = new Thread(() =>
            {
                try
                {
                    Host = new HostProgram();
                    Host.Load(typeof(GH_Plugin.InlineChat.InlineChatPlugin).Assembly.Location);
                    Host.Editor.Show();
                }
                catch (Exception e) { failure = e; }
                ready.Set();
                if (failure == null) Application.Run(Host.Editor);
            }) { IsBackground = true, Name = "Host UI" };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
            if (failure != null) throw failure;
        }

        /// <summary>Runs an action on the host's UI thread and returns its result.</summary>
        public T Ui<T>(Func<T> f) => (T)Host.Editor.Invoke(f);

        public void Ui(Action a) => Host.Editor.Invoke(a);

        /// <summary>Waits (off the UI thread) until the condition holds, or fails after the timeout.</summary>
        public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > until) Assert.Fail("Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>Removes every object from the host's document (each test starts from an empty canvas).</summary>
        public void ClearDocument() => Ui(() =>
        {
            foreach (var obj in Document.Objects.ToList()) Document.RemoveObject(obj, false);
        });

        /// <summary>
        /// Signs an account in at the backend stand-in over its sign-in endpoints and stores the key
        /// as the plug-in's login does; the login jobs' own tests go through the plug-in's screens.
        /// </summary>
        public string SignIn(string email = "user@example.com")
        {
            using (var http = new HttpClient())
            {
                JObject Post(string path, JObject body) =>
                    JObject.Parse(http.PostAsync(Backend.BaseUrl + path, new StringContent(body.ToString(), Encoding.UTF8, "application/json"))
                        .Result.Content.ReadAsStringAsync().Result);
                Post("/api/auth/check-email", new JObject { ["Email"] = email });
                Post("/api/auth/request-otp", new JObject { ["Email"] = email });
                var setup = Post("/api/auth/grasshopper-setup", new JObject
                {
                    ["Email"] = email, ["Otp"] = Backend.OtpFor(email), ["FirstName"] = "Test", ["LastName"] = "User",
                    ["CountryCode"] = "CZ", ["AccountType"] = "Personal", ["AcceptTerms"] = true,
                });
                var key = (string)setup["apiKey"];
                Assert.True(ApiKeyManager.StoreApiKey(key));
                return key;
            }
        }

        public void SignOut() => ApiKeyManager.RemoveApiKey();
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks the module initializer (the attribute is not in .NET Framework 4.8).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
