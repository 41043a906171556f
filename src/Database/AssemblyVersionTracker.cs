using GH_Plugin.InlineChat.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using global::InlineChat.Logging;
using Grasshopper.Kernel;
using Grasshopper;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Database
{
    /// <summary>
    /// Tracks assembly versions and user objects to determine if database update is needed.
    /// Checks for changes in Grasshopper assemblies and user objects.
    /// </summary>
    public static class AssemblyVersionTracker
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Stored data with a different schema number always counts as changed, so raising this
        /// forces one rebuild for every user.
        /// </summary>
        private const int CURRENT_SCHEMA_VERSION = 6;

        /// <summary>
        /// Indicates whether database initialization is currently required.
        /// Set to true when first run detected or changes found.
        /// </summary>
        public static bool DatabaseInitRequired { get; private set; } = false;

        /// <summary>
        /// Pending versions to save after successful backend database update.
        /// Null if no pending save.
        /// </summary>
        private static AssemblyVersionData _pendingVersions = null;

        /// <summary>
        /// Checks if current assemblies differ from stored versions.
        /// Only updates DatabaseInitRequired flag, does NOT save to file.
        /// Call ConfirmDatabaseSent() after backend confirms receipt.
        /// Also checks for user object changes.
        /// </summary>
        public static bool CheckAndUpdate()
        {
            // Check, confirm and invalidate share this lock, so a confirm cannot save a snapshot
            // while another check is replacing it.
            lock (_lock)
            {
                try
                {
                    // Get current Grasshopper assemblies and user objects
                    AssemblyVersionData current = ExtractCurrentAssemblies();
                    
                    // Load stored versions
                    AssemblyVersionData stored = LoadStoredVersions();
                    
                    // A missing or unreadable stored section is treated the same as a first run.
                    if (stored == null)
                    {
                        // First run - database init needed
                        DatabaseInitRequired = true;
                        _pendingVersions = current;
                        DevelopmentLogger.LogInfo("AssemblyVersionTracker", "CheckAndUpdate", 
                            $"First run detected. Pending save of {current.Assemblies.Count} assemblies and {current.UserObjects?.Count ?? 0} user objects (awaiting backend confirmation).");
                        return true;
                    }

                    // Compare versions
                    bool isChanged = CompareAssemblies(current, stored);
                    
                    // CompareAssemblies returns true when everything matches, so this branch is
                    // the no-rebuild case.
                    if (isChanged)
                    {
                        // No changes - no init needed
                        DatabaseInitRequired = false;
                    }
                    else
                    {
                        // Changes detected - database init needed
                        DatabaseInitRequired = true;
                        _pendingVersions = current;
                        DevelopmentLogger.LogInfo("AssemblyVersionTracker", "CheckAndUpdate",
                            $"Changes detected. Database init required. Pending save " +
                            $"(Assemblies: {current.Assemblies.Count}, " +
                            $"User Objects: {current.UserObjects?.Count ?? 0}).");
                    }

                    // True means the check ran, not that a rebuild is needed; callers must read
                    // DatabaseInitRequired for that.
                    return true;
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogError("AssemblyVersionTracker", ex,
                        "Failed to check assembly versions");
                    // On error, assume database init is needed (safe default)
                    DatabaseInitRequired = true;
                    // A failed check requests a rebuild but leaves no snapshot pending, so a later
                    // confirm saves nothing.
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Called after successful backend database update to save pending versions.
        /// </summary>
        public static void ConfirmDatabaseSent()
        {
            lock (_lock)
            {
                // Repeated confirms are harmless because the snapshot is cleared after the first
                // save.
                if (_pendingVersions != null)
                {
                    SaveVersions(_pendingVersions);
                    _pendingVersions = null;
                }
            }
        }
        
        /// <summary>
        /// Invalidates stored assembly versions, forcing database re-initialization
        /// on the next assembly version check. Removes the stored versions section
        /// and drops any pending versions.
        /// </summary>
        public static void InvalidateVersions()
        {
            lock (_lock)
            {
                try
                {
                    // Clearing the pending snapshot stops an in-flight confirm from writing back
                    // the versions just removed.
                    _pendingVersions = null;
                    AntStateStore.RemoveSection("assemblyVersions");
                    
                    DevelopmentLogger.LogInfo("AssemblyVersionTracker", "InvalidateVersions",
                        "Stored versions cleared — database will be re-initialized on next attempt.");
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogError("AssemblyVersionTracker", ex,
                        "Failed to clear stored versions");
                }
            }
        }

        /// <summary>
        /// Async version of CheckAndUpdate.
        /// </summary>
        public static Task<bool> CheckAndUpdateAsync()
        {
            // Wrap sync operation in Task
            return Task.FromResult(CheckAndUpdate());
        }

        /// <summary>
        /// Extracts current Grasshopper component assemblies and user objects using the component server API.
        /// </summary>
        private static AssemblyVersionData ExtractCurrentAssemblies()
        {
            AssemblyVersionData data = new AssemblyVersionData
            {
                LastUpdated = DateTime.UtcNow,
                GrasshopperVersion = Grasshopper.Versioning.Version.ToString(),
                SchemaVersion = CURRENT_SCHEMA_VERSION,
                Assemblies = new List<AssemblyInfo>(),
                UserObjects = new UserObjectData { UserObjects = new List<UserObjectInfo>() }
            };

            // Get the Grasshopper component server
            var componentServer = Instances.ComponentServer;
            // Throwing here lets CheckAndUpdate fall back to requesting a rebuild.
            if (componentServer == null)
            {
                throw new InvalidOperationException("ComponentServer not available");
            }

            // Track unique builtin assemblies we've seen (by name + version)
            HashSet<string> seenAssemblies = new HashSet<string>();
            // User objects are deduplicated by proxy Guid alone; the name is not part of the key.
            HashSet<string> seenUserObjects = new HashSet<string>();

            // Iterate through all object proxies to extract assemblies and user objects
            foreach (var proxy in componentServer.ObjectProxies)
            {
                // One failing proxy is skipped so it cannot abort the whole scan. A skipped
                // assembly then simply does not appear in the snapshot.
                try
                {
                    // Check if this is a user object proxy (GH_UserObjectProxy)
                    if (proxy.GetType().Name == "GH_UserObjectProxy")
                    {
                        // Extract User Object GUID and Name from proxy metadata
                        string userObjectGuid = proxy.Guid.ToString();
                        
                        // Only add unique user objects
                        if (!seenUserObjects.Contains(userObjectGuid))
                        {
                            seenUserObjects.Add(userObjectGuid);
                            data.UserObjects.UserObjects.Add(new UserObjectInfo
                            {
                                Guid = userObjectGuid,
                                Name = proxy.Desc?.Name ?? "Unknown"
                            });
                        }
                    }
                    else
                    {
                        // Create an instance to get the assembly info (for builtin components)
                        var instance = proxy.CreateInstance();
                        // Each non-user-object proxy is instantiated only to discover which
                        // assembly defines it.
                        if (instance == null) continue;

                        // Get the assembly this component comes from
                        var assembly = instance.GetType().Assembly;
                        string assemblyName = assembly.GetName().Name;
                        string version = assembly.GetName().Version?.ToString() ?? "0.0.0.0";

                        // Create unique key for assembly
                        string uniqueKey = $"{assemblyName}|{version}";

                        // Only add unique assemblies
                        if (!seenAssemblies.Contains(uniqueKey))
                        {
                            seenAssemblies.Add(uniqueKey);
                            data.Assemblies.Add(new AssemblyInfo
                            {
                                Name = assemblyName,
                                Version = version
                            });
                        }
                    }
                }
                catch
                {
                    // Skip assemblies that can't be extracted
                }
            }

            // Sort assemblies by name
            data.Assemblies = data.Assemblies.OrderBy(a => a.Name).ThenBy(a => a.Version).ToList();
            
            // Sort user objects by GUID
            data.UserObjects.UserObjects = data.UserObjects.UserObjects.OrderBy(u => u.Guid).ToList();

            // Calculate counts and checksums
            data.AssemblyCount = data.Assemblies.Count;
            // Both lists are sorted first because proxy enumeration order is not relied on. The
            // checksum and the index-by-index comparison would otherwise differ for the same set.
            data.Checksum = ComputeChecksum(data.Assemblies);
            
            data.UserObjects.Count = data.UserObjects.UserObjects.Count;
            // No user objects gives an empty checksum, matching the default used when stored data
            // lacks the section.
            data.UserObjects.Checksum = ComputeUserObjectChecksum(data.UserObjects.UserObjects);

            // Record which API key these assemblies were captured under so a key
            // rotation triggers a rebuild.
            data.UserIdentityHash = ComputeUserIdentityHash(ApiKeyManager.GetApiKey());

            // The snapshot also carries the API-key hash, so changing the key alone counts as a
            // change.
            return data;
        }

        /// <summary>
        /// Compares current assemblies with stored versions.
        /// Returns true when they match.
        /// </summary>
        private static bool CompareAssemblies(AssemblyVersionData current, AssemblyVersionData stored)
        {
            // A schema change forces a rebuild.
            if (current.SchemaVersion != stored.SchemaVersion)
            {
                DevelopmentLogger.LogInfo("AssemblyVersionTracker", "CompareAssemblies",
                    $"Schema version changed: {stored.SchemaVersion} -> {current.SchemaVersion}. " +
                    "Forcing database rebuild.");
                // Checks run cheapest-first, and any mismatch returns false immediately.
                return false;
            }

            // An API key change forces a rebuild, even with the same assembly set.
            if (!string.Equals(current.UserIdentityHash ?? string.Empty,
                               stored.UserIdentityHash ?? string.Empty,
                               StringComparison.Ordinal))
            {
                // Null hashes are treated as empty, so older stored data without this field
                // matches an empty key.
                return false;
            }

            // Compare counts
            if (current.AssemblyCount != stored.AssemblyCount)
            {
                return false;
            }

            // Compare checksums
            if (current.Checksum != stored.Checksum)
            {
                return false;
            }

            // Compare user object data
            UserObjectData curUser = current.UserObjects ?? new UserObjectData { Count = 0, Checksum = string.Empty };
            // Stored data without a user-object section compares as zero objects with an empty
            // checksum.
            UserObjectData storedUser = stored.UserObjects ?? new UserObjectData { Count = 0, Checksum = string.Empty };
            
            if (curUser.Count != storedUser.Count)
            {
                return false;
            }

            if (curUser.Checksum != storedUser.Checksum)
            {
                return false;
            }

            // Compare each assembly (for more detailed comparison)
            if (current.Assemblies.Count != stored.Assemblies.Count)
            {
                return false;
            }

            // Relies on both lists being sorted by name then version; stored data saved in another
            // order would always mismatch.
            for (int i = 0; i < current.Assemblies.Count; i++)
            {
                if (current.Assemblies[i].Name != stored.Assemblies[i].Name ||
                    current.Assemblies[i].Version != stored.Assemblies[i].Version)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Computes SHA256 checksum of assembly list.
        /// </summary>
        private static string ComputeChecksum(List<AssemblyInfo> assemblies)
        {
            string combined = string.Join("|", assemblies.Select(a => $"{a.Name}:{a.Version}"));
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(combined);
                byte[] hash = sha256.ComputeHash(bytes);
                // 16 Base64 characters keep 96 of the 256 hash bits, which is enough for change
                // detection.
                return Convert.ToBase64String(hash).Substring(0, 16); // Use first 16 chars
            }
        }

        /// <summary>
        /// Hashes the active API key into a short identity token stamped into
        /// AssemblyVersionData.UserIdentityHash. Empty key -> empty hash.
        /// </summary>
        private static string ComputeUserIdentityHash(string apiKey)
        {
            // No key maps to an empty string rather than a hash of empty input.
            if (string.IsNullOrEmpty(apiKey))
            {
                return string.Empty;
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(apiKey);
                byte[] hash = sha256.ComputeHash(bytes);
                // Only this truncated hash is stored, never the key itself.
                return Convert.ToBase64String(hash).Substring(0, 16);
            }
        }

        /// <summary>
        /// Computes SHA256 checksum of user object GUID list.
        /// </summary>
        private static string ComputeUserObjectChecksum(List<UserObjectInfo> userObjects)
        {
            // Null and empty lists both give an empty string instead of a hash.
            if (userObjects == null || userObjects.Count == 0)
            {
                return string.Empty;
            }
            
            // Only Guids are hashed, so renaming a user object does not count as a change.
            string combined = string.Join("|", userObjects.Select(u => u.Guid));
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(combined);
                byte[] hash = sha256.ComputeHash(bytes);
                return Convert.ToBase64String(hash).Substring(0, 16); // Use first 16 chars
            }
        }

        /// <summary>
        /// Loads stored assembly versions from the assemblyVersions state section.
        /// </summary>
        private static AssemblyVersionData LoadStoredVersions()
        {
            try
            {
                // A read failure is logged and treated like a first run, which triggers a rebuild.
                return AntStateStore.GetSection<AssemblyVersionData>("assemblyVersions");
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("AssemblyVersionTracker", "LoadStoredVersions",
                    $"Failed to load stored versions: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Saves assembly versions to the assemblyVersions state section.
        /// </summary>
        private static void SaveVersions(AssemblyVersionData data)
        {
            try
            {
                // A failed save leaves stored data stale, so the next check requests another
                // rebuild.
                AntStateStore.SetSection("assemblyVersions", data);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("AssemblyVersionTracker", ex,
                    "Failed to save assembly versions");
            }
        }
    }

    /// <summary>
    /// Data structure for storing assembly version information.
    /// </summary>
    internal class AssemblyVersionData
    {
        [JsonProperty("lastUpdated")]
        public DateTime LastUpdated { get; set; }

        [JsonProperty("grasshopperVersion")]
        public string GrasshopperVersion { get; set; }

        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonProperty("assemblies")]
        public List<AssemblyInfo> Assemblies { get; set; }

        [JsonProperty("assemblyCount")]
        public int AssemblyCount { get; set; }

        [JsonProperty("checksum")]
        public string Checksum { get; set; }

        [JsonProperty("userObjects")]
        public UserObjectData UserObjects { get; set; }

        /// <summary>
        /// Truncated API-key hash; empty when no key was set at capture time.
        /// </summary>
        [JsonProperty("userIdentityHash")]
        public string UserIdentityHash { get; set; }
    }

    /// <summary>
    /// Data structure for storing one assembly's name and version.
    /// </summary>
    internal class AssemblyInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }

    /// <summary>
    /// Data structure for storing user object information.
    /// </summary>
    internal class UserObjectInfo
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Data structure for storing user object GUID list.
    /// </summary>
    internal class UserObjectData
    {
        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("checksum")]
        public string Checksum { get; set; }

        /// <summary>
        /// The JSON name is "guids" although each entry also holds a name.
        /// </summary>
        [JsonProperty("guids")]
        public List<UserObjectInfo> UserObjects { get; set; }
    }
}
