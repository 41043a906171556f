/*
 * Holds backend, logging and project-path settings as one lazily loaded singleton, serialized to
 * and from a dev-settings.json file with Newtonsoft.Json. The file location is resolved on each
 * load or save: next to the project file found by FindProjectRoot, else in a per-user plugin data
 * folder if a file already exists there, else in the current working directory. Loading falls back
 * to the property defaults on any failure. Saving is skipped when there is no project root and no
 * file at the resolved path, so without a project root only an existing settings file is ever
 * written.
 */
using System;
using System.IO;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Configuration
{
    public class DevelopmentSettings
    {
        private static readonly object _lock = new object();
        private static DevelopmentSettings _instance;

        // Development specific settings
        public string BackendUrl { get; set; } = "https://backend.example";
        /// <summary>
        /// Used instead of BackendUrl only when UseLocalBackend is true; see
        /// GetEffectiveBackendUrl.
        /// </summary>
        public string BackendUrlLocal { get; set; } = "http://localhost:8451";
        public bool UseHttps { get; set; } = true;
        public int TimeoutSeconds { get; set; } = 660;
        public int BackendPortOverride { get; set; } = 8451;
        public bool UseLocalBackend { get; set; }

        // Logging configuration
        public string LogDirectory { get; set; } = string.Empty;
        public bool IsDevelopmentLoggingEnabled { get; set; }
        public int LogRetentionDays { get; set; } = 7;

        // Project paths for development
        public string GraphNetworkDirectory { get; set; } = string.Empty;
        public string[] KnownProjectPaths { get; set; } = new string[0];

        // Development specific
        public string PluginName { get; set; } = "Ant";

        /// <summary>
        /// Loaded once on first access under double-checked locking; later edits to the file are
        /// not picked up, and SaveConfiguration writes this instance without replacing it.
        /// </summary>
        public static DevelopmentSettings Instance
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

        private static DevelopmentSettings LoadConfiguration()
        {
            try
            {
                var configPath = GetConfigurationPath();
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    // Newtonsoft creates the object through its constructor before applying the
                    // JSON, so properties missing from the file keep the defaults above. A file
                    // containing only null gives null here and falls through to defaults.
                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<DevelopmentSettings>(json);
                    if (settings != null)
                    {
                        return settings;
                    }
                }
            }
            catch
            {
                // If loading fails, create default settings
            }

            return new DevelopmentSettings();
        }

        public static void SaveConfiguration(DevelopmentSettings config)
        {
            try
            {
                var configPath = GetConfigurationPath();

                // In production (no project root found and no existing config), do not
                // write to the current working directory — that would be a broken app-bundle
                // path. The defaults are sufficient when no config file exists.
                var projectRoot = FindProjectRoot();
                // Worked case: with no project root and no settings file in the plugin data
                // folder, the path resolves to the working directory; if no file exists there
                // either, nothing is written. If either file exists, it is overwritten with the
                // full serialized settings.
                if (string.IsNullOrEmpty(projectRoot) && !File.Exists(configPath))
                {
                    return; // Nothing personal to save; defaults are fine
                }

                var dir = Path.GetDirectoryName(configPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Every public property is written, so the values present at save time, defaults
                // included, are stored in the file and override the property initializers on the
                // next load.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(configPath, json);
            }
            catch
            {
                // Ignore save errors
            }
        }

        private static string GetConfigurationPath()
        {
            // Dev mode: look for dev-settings.json in the project source root
            var projectRoot = FindProjectRoot();
            // The project root wins even when no dev-settings.json exists there yet;
            // SaveConfiguration then creates it.
            if (!string.IsNullOrEmpty(projectRoot))
            {
                return Path.Combine(projectRoot, "dev-settings.json");
            }

            // Production mode: use the platform-appropriate plugin data directory
            var pluginConfigPath = GetPluginDataConfigPath();
            // The plugin data path is used only when the file already exists there; otherwise the
            // working-directory path below is used, for reads and writes alike.
            if (!string.IsNullOrEmpty(pluginConfigPath) && File.Exists(pluginConfigPath))
            {
                return pluginConfigPath;
            }

            // Last resort fallback: current working directory
            return Path.Combine(Directory.GetCurrentDirectory(), "dev-settings.json");
        }

        /// <summary>
        /// Builds the per-user candidate path without checking that the file exists. On Windows it
        /// uses the roaming application data folder; elsewhere it uses Library/Application Support
        /// under the home directory when that folder exists, else .config. Returns null if building
        /// the path throws.
        /// </summary>
        private static string? GetPluginDataConfigPath()
        {
            try
            {
                string appDataDir;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ant");
                }
                else
                {
                    // HOME is preferred; the user profile folder covers an unset HOME.
                    var home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    var macAppSupport = Path.Combine(home, "Library", "Application Support");
                    if (Directory.Exists(macAppSupport))
                    {
                        appDataDir = Path.Combine(macAppSupport, "Ant");
                    }
                    else
                    {
                        appDataDir = Path.Combine(home, ".config", "Ant");
                    }
                }
                return Path.Combine(appDataDir, "dev-settings.json");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the project root directory if it can be found, or null for production deployments.
        /// </summary>
        public static string? GetProjectRoot()
        {
            return FindProjectRoot();
        }

        private static string? FindProjectRoot()
        {
            // 1. Walk up from the current working directory looking for the .csproj
            var currentDir = new DirectoryInfo(Directory.GetCurrentDirectory());
            // Checks the working directory and each parent up to the filesystem root; the first
            // directory containing the project file wins.
            while (currentDir != null)
            {
                if (File.Exists(Path.Combine(currentDir.FullName, "Ant.csproj")))
                {
                    return currentDir.FullName;
                }
                currentDir = currentDir.Parent;
            }

            // 2. Check well-known paths (Windows and common developer locations)
            var knownPaths = new System.Collections.Generic.List<string>();

            var home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home))
                home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // Fixed developer locations are tried only after the upward walk finds nothing. They
            // are checked in the order added, and the first one holding the project file is
            // returned.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                knownPaths.Add(@"D:\Confluence\dev\rhino-ant-client-fe\VallarexLabsFrontend");
                knownPaths.Add(@"D:\Grasshopper Plugin\vallarex-labs-frontend\VallarexLabsFrontend");
            }

            // Both lowercase and capitalized folder names are listed so the lookup also matches on
            // case-sensitive file systems.
            if (!string.IsNullOrEmpty(home))
            {
                // macOS / Linux developer project paths
                knownPaths.Add("/Users/devuser/Work/git/rhino-ant-client-fe/VallarexLabsFrontend");

                // Generic developer conventions under the home directory
                knownPaths.Add(Path.Combine(home, "Documents", "ant"));
                knownPaths.Add(Path.Combine(home, "Documents", "Ant"));
                knownPaths.Add(Path.Combine(home, "Projects", "ant"));
                knownPaths.Add(Path.Combine(home, "Projects", "Ant"));
                knownPaths.Add(Path.Combine(home, "Developer", "ant"));
                knownPaths.Add(Path.Combine(home, "Developer", "Ant"));
                knownPaths.Add(Path.Combine(home, "ant"));
                knownPaths.Add(Path.Combine(home, "Ant"));
            }

            // On many systems this is the same folder as home, so these entries may repeat earlier
            // ones; a repeat only costs one more existence check.
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(userProfile))
            {
                knownPaths.Add(Path.Combine(userProfile, "ant"));
                knownPaths.Add(Path.Combine(userProfile, "Projects", "Ant"));
            }

            foreach (var knownPath in knownPaths)
            {
                if (!string.IsNullOrEmpty(knownPath)
                    && Directory.Exists(knownPath)
                    && File.Exists(Path.Combine(knownPath, "Ant.csproj")))
                {
                    return knownPath;
                }
            }

            // 3. Not found — we are in production
            return null;
        }

        public string GetEffectiveBackendUrl()
        {
            // UseHttps is not consulted here; the chosen URL is returned as stored, scheme
            // included.
            if (UseLocalBackend)
            {
                return BackendUrlLocal;
            }
            return BackendUrl;
        }
    }
}
