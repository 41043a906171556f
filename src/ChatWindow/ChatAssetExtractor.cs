using System;
using System.IO;
using System.Reflection;
using GH_Plugin.InlineChat.Utils;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Extracts the chat window's image assets (PNG, SVG, JPG, WebP) from the assembly's
    /// embedded resources to a known on-disk cache directory, so the page can load them
    /// with ordinary file:// loads.
    ///
    /// Idempotent: already-present files are left untouched.
    /// </summary>
    public static class ChatAssetExtractor
    {
        /// <summary>
        /// Written only under Gate. The first check outside the lock just skips taking the lock
        /// once extraction has finished.
        /// </summary>
        private static bool _extracted;
        private static readonly object Gate = new object();

        /// <summary>
        /// Absolute path to the assets directory, or null when extraction failed.
        /// </summary>
        public static string AssetsDirectory { get; private set; }

        /// <summary>
        /// Extracts the embedded image resources into the cache directory once per process.
        /// Safe to call multiple times; subsequent calls are no-ops. Leaves
        /// <see cref="AssetsDirectory"/> null on failure so callers can degrade gracefully.
        /// </summary>
        public static void EnsureExtracted()
        {
            if (_extracted) return;

            lock (Gate)
            {
                // Checked again inside the lock, so two threads that both passed the first check
                // do not both extract.
                if (_extracted) return;

                try
                {
                    var assembly = typeof(ChatAssetExtractor).Assembly;

                    // Version-stamp the cache dir so a plugin update gets fresh files.
                    var version = assembly.GetName().Version?.ToString() ?? "0";
                    var dir = Path.Combine(PlatformHelper.GetPluginDataDirectory(), "ChatCache", "assets", version);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                    var names = assembly.GetManifestResourceNames();
                    var written = 0;
                    var matched = 0;
                    foreach (var resourceName in names)
                    {
                        if (!IsExtractableImage(resourceName)) continue;
                        matched++;

                        // Take everything after the trailing "Resources." of the resource name.
                        var fileName = ResourceFileName(resourceName);
                        var target = Path.Combine(dir, fileName);

                        // An existing file is never overwritten, and the folder is keyed by
                        // assembly version, so assets only change when the version changes.
                        if (File.Exists(target)) continue;

                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        {
                            // A resource that has no stream is skipped without counting as
                            // written.
                            if (stream == null) continue;
                            // If the copy fails, a partial file can stay behind. It would be
                            // skipped on later runs because the file exists.
                            using (var fs = File.Create(target))
                                stream.CopyTo(fs);
                        }
                        written++;
                    }

                    AssetsDirectory = dir;
                    // This is set only on success. After an exception, the next call tries the
                    // extraction again.
                    _extracted = true;
                    DevelopmentLogger.LogInfo(nameof(ChatAssetExtractor),
                        $"Assets ready at {dir} (image resources matched={matched}, newly written={written}).");
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogWarning(nameof(ChatAssetExtractor), "Asset extraction failed: " + ex.Message);
                    // Leave AssetsDirectory null so callers can fall back gracefully.
                }
            }
        }

        /// <summary>
        /// Returns the on-disk path to the named asset within the extracted directory, or
        /// null when extraction hasn't run / failed / the file is missing.
        /// Pass just the file name (e.g. "ant.guide.default.png").
        /// </summary>
        public static string GetAssetPath(string fileName)
        {
            // Gives null both before extraction and after a failure, since AssetsDirectory is only
            // set when extraction succeeds.
            if (string.IsNullOrEmpty(AssetsDirectory) || string.IsNullOrEmpty(fileName)) return null;
            var path = Path.Combine(AssetsDirectory, fileName);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// True for resource names that are served as on-disk image assets:
        /// PNG, SVG, JPG and WebP files. Everything else is left as embedded.
        /// </summary>
        private static bool IsExtractableImage(string resourceName)
        {
            if (string.IsNullOrEmpty(resourceName)) return false;
            return resourceName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                || resourceName.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                || resourceName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                || resourceName.EndsWith(".webp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips everything up to and including the last "Resources." from a fully qualified
        /// resource name. Returns the name unchanged if the marker can't be located.
        /// </summary>
        private static string ResourceFileName(string resourceName)
        {
            // Uses the last match, so "X.Resources.icons.Resources.a.png" becomes "a.png". Any
            // folder parts left after the marker stay in the file name, joined by dots.
            var marker = "Resources.";
            var idx = resourceName.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return resourceName;
            return resourceName.Substring(idx + marker.Length);
        }
    }
}
