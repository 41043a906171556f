/*
 * Exposes the backend URL, HTTPS flag and timeout as a singleton whose properties read and write
 * the shared DevelopmentSettings instance, holding no values of its own. Each setter, and
 * UpdateBackendUrl, changes the shared settings and immediately calls
 * DevelopmentSettings.SaveConfiguration, so changing three values writes the settings file three
 * times.
 */
using System.IO;
using GH_Plugin.InlineChat.Utils;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Configuration
{
    public class BackendConfiguration
    {
        private static readonly object _lock = new object();
        private static BackendConfiguration _instance;

        public string BackendUrl
        {
            get { return DevelopmentSettings.Instance.BackendUrl; }
            set
            {
                DevelopmentSettings.Instance.BackendUrl = value;
                DevelopmentSettings.SaveConfiguration(DevelopmentSettings.Instance);
            }
        }

        public bool UseHttps
        {
            get { return DevelopmentSettings.Instance.UseHttps; }
            set
            {
                DevelopmentSettings.Instance.UseHttps = value;
                DevelopmentSettings.SaveConfiguration(DevelopmentSettings.Instance);
            }
        }

        public int TimeoutSeconds
        {
            get { return DevelopmentSettings.Instance.TimeoutSeconds; }
            set
            {
                DevelopmentSettings.Instance.TimeoutSeconds = value;
                DevelopmentSettings.SaveConfiguration(DevelopmentSettings.Instance);
            }
        }

        /// <summary>
        /// Created once under double-checked locking; because the values live in
        /// DevelopmentSettings, the instance is only a view over them.
        /// </summary>
        public static BackendConfiguration Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = LoadConfiguration();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Reading DevelopmentSettings.Instance forces the settings file to load before the first
        /// BackendConfiguration is handed out.
        /// </summary>
        private static BackendConfiguration LoadConfiguration()
        {
            // Always use development configuration
            var _ = DevelopmentSettings.Instance;
            return new BackendConfiguration();
        }

        /// <summary>
        /// The config argument is not read; whatever is in the shared DevelopmentSettings instance
        /// is what gets written.
        /// </summary>
        public static void SaveConfiguration(BackendConfiguration config)
        {
            DevelopmentSettings.SaveConfiguration(DevelopmentSettings.Instance);
        }

        private static string GetConfigurationPath()
        {
            return Path.Combine(PlatformHelper.GetPluginDataDirectory(), "backend_config.json");
        }

        public void UpdateBackendUrl(string newUrl)
        {
            DevelopmentSettings.Instance.BackendUrl = newUrl;
            DevelopmentSettings.SaveConfiguration(DevelopmentSettings.Instance);
        }
    }
}
