/*
 * Keeps named sections of plugin state as JSON tokens in one encrypted file in the plugin data
 * directory. The file is loaded lazily on first access, and the whole file is rewritten after each
 * change. GetSection, SetSection and RemoveSection take a shared lock, call EnsureLoaded, then
 * read or change the in-memory sections object; EnsureLoaded and Save use that object without
 * locking and rely on those callers holding the lock. When no state file exists, the first load
 * imports the mapped legacy plaintext JSON files, saves, and then deletes both the mapped and the
 * orphaned legacy files. Load and save failures are logged, not thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using GH_Plugin.InlineChat.Utils;
using InlineChat.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GH_Plugin.InlineChat.Configuration
{
    /// <summary>
    /// Consolidated, encrypted backend state store. All long-lived plugin state
    /// (assembly version cache, theme, widget position, environment) lives in a
    /// single encrypted blob named <code>ant_state.dat</code> in the plugin data directory,
    /// keyed by section. This replaces several standalone plaintext JSON caches.
    ///
    /// For backward compatibility, when no state file exists yet, the first read
    /// imports any legacy plaintext files it finds and deletes them afterward.
    /// </summary>
    public static class AntStateStore
    {
        /// <summary>
        /// Joined to the plugin data directory by GetStateFilePath; Save also writes a sibling file
        /// with a .tmp suffix next to it.
        /// </summary>
        private const string StateFileName = "ant_state.dat";
        /// <summary>
        /// Passed to EncryptionHelper.GenerateEncryptionKey on both load and save, so both sides
        /// must use the same value or existing files can no longer be decrypted.
        /// </summary>
        private const string StateSalt = "_State_Salt";
        /// <summary>
        /// Written into the saved root as schemaVersion; loading reads only the sections property
        /// and never checks this number.
        /// </summary>
        private const int CurrentSchemaVersion = 1;
        private const string SectionsProperty = "sections";

        /// <summary>
        /// Public section keys that callers pass to GetSection, SetSection and RemoveSection; three
        /// of them are also targets of the legacy file import.
        /// </summary>
        public const string SectionAssemblyVersions = "assemblyVersions";
        public const string SectionTheme = "theme";
        public const string SectionWidgetPosition = "widgetPosition";
        public const string SectionEnvironment = "environment";

        /// <summary>
        /// Guards _sections and _loaded; every public entry point takes it before calling
        /// EnsureLoaded.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Maps section key to JSON token; null until the first EnsureLoaded, after which it is
        /// always a JObject, even when loading failed.
        /// </summary>
        private static JObject _sections;
        /// <summary>
        /// Set once loading finishes or fails and never reset, so the state file is read at most
        /// once per process.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Maps legacy standalone JSON file names to their corresponding new section keys.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyFileToSection = new Dictionary<string, string>
        {
            { "assembly_versions.json", SectionAssemblyVersions },
            { "theme-preference.json", SectionTheme },
            { "widget-position.json", SectionWidgetPosition }
        };

        /// <summary>
        /// Legacy plaintext JSON files that have no corresponding encrypted-store
        /// section. These are deleted outright on first load, taking no data forward.
        /// </summary>
        private static readonly string[] OrphanedLegacyFiles = new[]
        {
            "info-cards-cache.json"
        };

        /// <summary>
        /// Returns a deserialized copy of a section, or null when the key is absent, holds JSON
        /// null, or cannot be converted to T (the conversion error is logged). Because ToObject
        /// builds a new object, changes to the result reach the file only through SetSection.
        /// </summary>
        public static T GetSection<T>(string key) where T : class
        {
            lock (_lock)
            {
                EnsureLoaded();

                JToken token;
                if (_sections.TryGetValue(key, out token) && token != null && token.Type != JTokenType.Null)
                {
                    try
                    {
                        return token.ToObject<T>();
                    }
                    catch (Exception ex)
                    {
                        DevelopmentLogger.LogWarning(
                            "AntStateStore",
                            "GetSection",
                            $"Failed to deserialize section '{key}': {ex.Message}");
                    }
                }
                return null;
            }
        }

        public static void SetSection<T>(string key, T value)
        {
            lock (_lock)
            {
                EnsureLoaded();

                // A null value deletes the section instead of storing JSON null, and the file is
                // still rewritten.
                if (value == null)
                {
                    _sections.Remove(key);
                }
                else
                {
                    try
                    {
                        // FromObject builds a new token, so later changes to value are not
                        // reflected in the store. If serialization throws, the return below skips
                        // Save and the earlier value for the key stays.
                        _sections[key] = JToken.FromObject(value);
                    }
                    catch (Exception ex)
                    {
                        DevelopmentLogger.LogError("AntStateStore", ex, $"Failed to serialize section '{key}'");
                        return;
                    }
                }
                Save();
            }
        }

        public static void RemoveSection(string key)
        {
            lock (_lock)
            {
                EnsureLoaded();
                // Remove returns false for an unknown key, and in that case the file is left
                // untouched.
                if (_sections.Remove(key))
                {
                    Save();
                }
            }
        }

        private static string GetStateFilePath()
        {
            var dataDir = PlatformHelper.GetPluginDataDirectory();
            return Path.Combine(dataDir, StateFileName);
        }

        private static void EnsureLoaded()
        {
            // No lock is taken here because every caller already holds _lock.
            if (_loaded)
                return;

            try
            {
                var filePath = GetStateFilePath();
                if (File.Exists(filePath))
                {
                    var encryptedData = File.ReadAllBytes(filePath);
                    var key = EncryptionHelper.GenerateEncryptionKey(StateSalt);
                    var json = EncryptionHelper.DecryptString(encryptedData, key);

                    var root = JObject.Parse(json);
                    // A root without a sections object, for example one missing the property,
                    // gives an empty store rather than an error.
                    var sections = root[SectionsProperty] as JObject;
                    _sections = sections ?? new JObject();
                    _loaded = true;
                }
                else
                {
                    // No state file exists yet, so the store starts empty and is filled from any
                    // legacy files.
                    _sections = new JObject();
                    MigrateLegacyFiles();
                    _loaded = true;
                    // Save writes the imported sections before DeleteLegacyFiles removes the
                    // plaintext copies. With no legacy files present, this creates a file holding
                    // only an empty sections object.
                    Save();
                    DeleteLegacyFiles();
                }
            }
            catch (Exception ex)
            {
                // Any read, decrypt or parse failure lands here. The store becomes empty and is
                // marked loaded, so loading is not retried, and the next SetSection writes this
                // empty state over the file.
                DevelopmentLogger.LogWarning(
                    "AntStateStore",
                    "EnsureLoaded",
                    $"Could not load state file, starting fresh: {ex.Message}");
                _sections = new JObject();
                _loaded = true;
            }
        }

        /// <summary>
        /// Each legacy file is parsed as any JSON token and stored unchanged under its mapped
        /// section. A missing, blank or unparsable file is skipped, the last with a warning,
        /// without stopping the others.
        /// </summary>
        private static void MigrateLegacyFiles()
        {
            var dataDir = PlatformHelper.GetPluginDataDirectory();

            foreach (var mapping in LegacyFileToSection)
            {
                try
                {
                    var legacyPath = Path.Combine(dataDir, mapping.Key);
                    if (!File.Exists(legacyPath))
                        continue;

                    var json = File.ReadAllText(legacyPath);
                    if (string.IsNullOrWhiteSpace(json))
                        continue;

                    var token = JToken.Parse(json);
                    _sections[mapping.Value] = token;

                    DevelopmentLogger.LogInfo(
                        "AntStateStore",
                        "MigrateLegacyFiles",
                        $"Imported legacy '{mapping.Key}' into section '{mapping.Value}'.");
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogWarning(
                        "AntStateStore",
                        "MigrateLegacyFiles",
                        $"Failed to import legacy '{mapping.Key}': {ex.Message}");
                }
            }
        }

        private static void DeleteLegacyFiles()
        {
            var dataDir = PlatformHelper.GetPluginDataDirectory();

            // Local helper, so one failed delete is logged and the loops go on to the next file.
            void TryDelete(string fileName)
            {
                try
                {
                    var legacyPath = Path.Combine(dataDir, fileName);
                    if (File.Exists(legacyPath))
                    {
                        File.Delete(legacyPath);
                    }
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogWarning(
                        "AntStateStore",
                        "DeleteLegacyFiles",
                        $"Failed to delete legacy '{fileName}': {ex.Message}");
                }
            }

            foreach (var mapping in LegacyFileToSection)
            {
                TryDelete(mapping.Key);
            }
            // Orphaned files are removed without importing anything from them.
            foreach (var orphan in OrphanedLegacyFiles)
            {
                TryDelete(orphan);
            }
        }

        private static void Save()
        {
            try
            {
                // The whole store is written on every save; the root holds the schema version and
                // the live sections object.
                var root = new JObject
                {
                    ["schemaVersion"] = CurrentSchemaVersion,
                    [SectionsProperty] = _sections
                };
                var json = root.ToString(Formatting.None);
                var key = EncryptionHelper.GenerateEncryptionKey(StateSalt);
                var encryptedData = EncryptionHelper.EncryptString(json, key);

                var filePath = GetStateFilePath();
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Write via temp file then swap it into place so a
                // crash mid-write cannot corrupt the store.
                var tempPath = filePath + ".tmp";
                File.WriteAllBytes(tempPath, encryptedData);
                try
                {
                    if (File.Exists(filePath))
                    {
                        // Replace swaps the temp file over the existing one with no backup file
                        // and ignores metadata merge errors. Move is used when the target does not
                        // exist yet, because Replace needs an existing destination.
                        File.Replace(tempPath, filePath, null, true);
                    }
                    else
                    {
                        File.Move(tempPath, filePath);
                    }
                }
                catch
                {
                    // Fall back to copy + delete if the swap fails.
                    File.Copy(tempPath, filePath, true);
                    try { File.Delete(tempPath); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged: callers of Save get no signal, and the in-memory
                // sections keep the change.
                DevelopmentLogger.LogError("AntStateStore", ex, "Failed to save state file");
            }
        }
    }
}
