/*
 * Reports which OS the process runs on and builds OS-specific locations: the Rhino executable, the
 * per-user plugin data folder, the Grasshopper libraries folder and the home directory. The OS
 * properties are re-evaluated on every access. Branches test Windows first, then macOS, and
 * several methods treat every remaining OS as Linux. Outside Windows, the data and library folders
 * both build on GetHomeDirectory, so its exception surfaces through them. Only
 * GetPluginDataDirectory creates the folder it returns.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GH_Plugin.InlineChat.Utils
{
    /// <summary>
    /// Centralized platform detection and path helpers for the Ant plugin.
    /// Provides consistent platform-specific path resolution across the codebase.
    /// </summary>
    public static class PlatformHelper
    {
        // ===== Platform Detection =====
        
        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        
        // ===== Rhino Paths =====
        
        /// <summary>
        /// Gets the path to the Rhinoceros executable for the current platform.
        /// </summary>
        public static string GetRhinoExecutablePath()
        {
            // Candidates are tried in order, newer major version first and Program Files before
            // Program Files (x86). The first existing file wins, and if none exists the first
            // candidate is returned anyway, so the result may not be on disk.
            if (IsWindows)
            {
                // Check common installation paths
                string[] windowsPaths = new[]
                {
                    @"C:\Program Files\Rhino 8\System\Rhino.exe",
                    @"C:\Program Files\Rhino 7\System\Rhino.exe",
                    @"C:\Program Files (x86)\Rhino 8\System\Rhino.exe",
                    @"C:\Program Files (x86)\Rhino 7\System\Rhino.exe"
                };

                foreach (var path in windowsPaths)
                {
                    if (File.Exists(path))
                        return path;
                }

                return @"C:\Program Files\Rhino 8\System\Rhino.exe";
            }
            else if (IsMacOS)
            {
                // Check common installation paths
                string[] macPaths = new[]
                {
                    "/Applications/Rhino 8.app/Contents/MacOS/Rhinoceros",
                    "/Applications/Rhinoceros.app/Contents/MacOS/Rhinoceros",
                    "/Applications/Rhino 7.app/Contents/MacOS/Rhinoceros"
                };
                
                // The same first-match rule applies here; with no match the Rhino 8 bundle path is
                // returned unchecked.
                foreach (var path in macPaths)
                {
                    if (File.Exists(path))
                        return path;
                }
                
                return "/Applications/Rhino 8.app/Contents/MacOS/Rhinoceros";
            }
            
            // Linux and any other OS end here, so callers outside Windows and macOS receive
            // PlatformNotSupportedException.
            throw new PlatformNotSupportedException("Rhino is not supported on this platform");
        }
        
        // ===== Plugin Data Paths =====
        
        /// <summary>
        /// Gets the plugin's data directory.
        /// </summary>
        public static string GetPluginDataDirectory()
        {
            // Only a null PluginName falls back to "Ant"; an empty name stays empty, and
            // Path.Combine then returns the base folder itself.
            var pluginName = GH_Plugin.InlineChat.Configuration.DevelopmentSettings.Instance.PluginName ?? "Ant";
            string baseDir;
            
            if (IsWindows)
            {
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            else if (IsMacOS)
            {
                // Example: with home /Users/u and plugin name Ant, the result is
                // /Users/u/Library/Application Support/Ant.
                baseDir = Path.Combine(GetHomeDirectory(), "Library", "Application Support");
            }
            else // Linux
            {
                baseDir = Path.Combine(GetHomeDirectory(), ".config");
            }
            
            var pluginDir = Path.Combine(baseDir, pluginName);
            
            // Ensure it exists
            if (!Directory.Exists(pluginDir))
            {
                // Missing parent folders are created too; an I/O or permission error propagates to
                // the caller.
                Directory.CreateDirectory(pluginDir);
            }
            
            return pluginDir;
        }
        
        /// <summary>
        /// Gets the user's home directory.
        /// </summary>
        public static string GetHomeDirectory()
        {
            // HOME is preferred, then the OS user profile, and each is accepted only if the folder
            // exists. The macOS and Linux username fallbacks are returned without checking that
            // the folder exists. On Windows, or when no username is available, the method throws.
            var home = Environment.GetEnvironmentVariable("HOME");
            if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                return home;
            
            home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                return home;
            
            // Mac fallback: derive from username (works even in restricted environments)
            if (IsMacOS)
            {
                var username = Environment.UserName;
                if (!string.IsNullOrEmpty(username))
                    return "/Users/" + username;
            }
            
            // Linux fallback
            if (IsLinux)
            {
                var username = Environment.UserName;
                if (!string.IsNullOrEmpty(username))
                    return "/home/" + username;
            }
            
            throw new InvalidOperationException("Unable to determine user home directory");
        }
        
        /// <summary>
        /// Gets the Grasshopper plugin folder.
        /// </summary>
        public static string GetGrasshopperPluginFolder()
        {
            if (IsWindows)
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper", "Libraries"
                );
            }
            else if (IsMacOS)
            {
                var home = GetHomeDirectory();
                // The macOS path is fixed to the 8.0 folder, so it does not follow the Rhino
                // version found by GetRhinoExecutablePath.
                return Path.Combine(home, "Library", "Application Support", "McNeel", "Rhinoceros", "8.0", "Plug-ins", "Grasshopper", "Libraries");
            }
            else // Linux
            {
                // Linux uses a lowercase hidden folder under home; nothing here checks that it
                // exists.
                return Path.Combine(
                    GetHomeDirectory(),
                    ".grasshopper", "libraries"
                );
            }
        }
        
        /// <summary>
        /// Normalizes a path for the current platform.
        /// </summary>
        public static string NormalizePath(string path)
        {
            // Null and empty input are returned as they are, so Path.GetFullPath never receives
            // them.
            if (string.IsNullOrEmpty(path))
                return path;
            
            // Convert to platform-specific separators
            if (!IsWindows)
            {
                // Separators are converted before GetFullPath resolves relative paths against the
                // current working directory; for example, on macOS "a\b" becomes "a/b" and then
                // the cwd followed by /a/b.
                path = path.Replace('\\', '/');
            }
            else
            {
                path = path.Replace('/', '\\');
            }
            
            // Resolve relative paths
            return Path.GetFullPath(path);
        }
        
        /// <summary>
        /// Gets the platform-specific name string.
        /// </summary>
        public static string GetPlatformName()
        {
            // Checked in the same order as the other branches; any other OS reports "Unknown"
            // rather than throwing.
            if (IsWindows) return "Windows";
            if (IsMacOS) return "macOS";
            if (IsLinux) return "Linux";
            return "Unknown";
        }
        
        /// <summary>
        /// Gets the platform-specific plugin file extension.
        /// </summary>
        public static string GetPluginExtension()
        {
            // The same extension is returned on every OS.
            return ".gha";
        }
    }
}
