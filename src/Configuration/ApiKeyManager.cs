using System;
using System.IO;
using GH_Plugin.InlineChat.Utils;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Configuration
{
    /// <summary>
    /// Holds a single API key in api_key.dat in the plugin data directory. It is encrypted with a
    /// key derived from its own salt, separate from the state store's.
    /// </summary>
    public class ApiKeyManager
    {
        private static readonly object _initLock = new object();
        private static bool _initialized = false;

        /// <summary>
        /// Double-checked initialization. _initialized is set only after the path and key fields
        /// are assigned.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
                return;

            lock (_initLock)
            {
                if (_initialized)
                    return;

                _configDirectory = GetConfigDirectory();
                _apiKeyFilePath = Path.Combine(_configDirectory, "api_key.dat");
                _encryptionKey = GenerateEncryptionKey();
                _initialized = true;
            }
        }

        private static string _configDirectory;
        private static string _apiKeyFilePath;
        private static byte[] _encryptionKey;

        private static string ConfigDirectory
        {
            get { EnsureInitialized(); return _configDirectory; }
        }

        private static string ApiKeyFilePath
        {
            get { EnsureInitialized(); return _apiKeyFilePath; }
        }

        private static byte[] EncryptionKey
        {
            get { EnsureInitialized(); return _encryptionKey; }
        }

        /// <summary>
        /// Stores the API key in an encrypted configuration file
        /// </summary>
        /// <param name="apiKey">The API key to store</param>
        /// <returns>True if the API key was stored successfully, false otherwise</returns>
        public static bool StoreApiKey(string apiKey)
        {
            try
            {
                // A null, empty or whitespace key is rejected before anything is written, so any
                // previously stored key is kept.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    DevelopmentLogger.LogError("ApiKeyManager", new ArgumentException("API key cannot be null or empty"), "Invalid API key provided");
                    return false;
                }

                // Ensure configuration directory exists
                if (!Directory.Exists(ConfigDirectory))
                {
                    Directory.CreateDirectory(ConfigDirectory);
                }

                // Encrypt and store the API key
                var encryptedData = EncryptString(apiKey);
                // Overwrites any previously stored key.
                File.WriteAllBytes(ApiKeyFilePath, encryptedData);

                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ApiKeyManager", ex, "Failed to store API key");
                return false;
            }
        }

        /// <summary>
        /// Retrieves the stored API key from the encrypted configuration file
        /// </summary>
        /// <returns>The decrypted API key, or null if not found or error</returns>
        public static string GetApiKey()
        {
            try
            {
                // Returns null both when no key is stored and when reading or decryption fails.
                if (!File.Exists(ApiKeyFilePath))
                {
                    return null;
                }

                var encryptedData = File.ReadAllBytes(ApiKeyFilePath);
                return DecryptString(encryptedData);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ApiKeyManager", ex, "Failed to retrieve API key");
                return null;
            }
        }

        /// <summary>
        /// Checks if an API key is stored
        /// </summary>
        /// <returns>True if an API key is stored, false otherwise</returns>
        public static bool HasStoredApiKey()
        {
            // Checks only that the file exists. A file that fails to decrypt still counts, while
            // GetApiKey would return null for it.
            return File.Exists(ApiKeyFilePath);
        }

        /// <summary>
        /// Removes the stored API key
        /// </summary>
        /// <returns>True if the API key was removed successfully, false otherwise</returns>
        public static bool RemoveApiKey()
        {
            try
            {
                if (File.Exists(ApiKeyFilePath))
                {
                    File.Delete(ApiKeyFilePath);
                }
                // Also returns true when there was nothing to remove.
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ApiKeyManager", ex, "Failed to remove API key");
                return false;
            }
        }

        private static string GetConfigDirectory()
        {
            return PlatformHelper.GetPluginDataDirectory();
        }

        /// <summary>
        /// Gets the effective API key from stored encrypted configuration
        /// </summary>
        /// <returns>The API key, or null if not available</returns>
        public static string GetEffectiveApiKey()
        {
            // Get from encrypted storage
            var storedKey = GetApiKey();
            // A stored value that decrypts to whitespace is treated the same as no key.
            if (!string.IsNullOrWhiteSpace(storedKey))
            {
                return storedKey;
            }

            // Log for debugging
            DevelopmentLogger.LogWarning("ApiKeyManager", "No API key found in storage", null);

            return null;
        }

        private static byte[] GenerateEncryptionKey()
        {
            // Changing this salt makes any existing api_key.dat unreadable, and GetApiKey then
            // returns null.
            return EncryptionHelper.GenerateEncryptionKey("_ApiKey_Salt");
        }

        private static byte[] EncryptString(string plainText)
        {
            return EncryptionHelper.EncryptString(plainText, EncryptionKey);
        }

        private static string DecryptString(byte[] cipherData)
        {
            return EncryptionHelper.DecryptString(cipherData, EncryptionKey);
        }
    }
}
