using System;
using System.Threading.Tasks;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Database;
using GH_Plugin.InlineChat.Services;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Commands.Utilities
{
    /// <summary>
    /// Local component-database preparation shared by the chat commands. Before a
    /// command is sent to the backend we check whether the available-component
    /// library changed and, if so, rebuild the local search database and hand it
    /// over for upload.
    /// </summary>
    internal static class ComponentDatabaseUpload
    {
        /// <summary>
        /// Metadata key the backend uses to report a failed component-database store.
        /// </summary>
        public const string DbErrorKey = "componentDatabaseError";

        /// <summary>
        /// Shown once when a build actually runs. A no-op build (database already
        /// current) shows nothing at all.
        /// </summary>
        public const string SetupNotice =
            "Setting up your component library and search index so I can find the right Grasshopper components. " +
            "This runs whenever your available components change, and may take up to a minute.";

        /// <summary>
        /// Rebuilds the loaded-components database and serializes it for the backend.
        /// Returns (uploaded, payloadJson): when uploaded is true the caller should
        /// send payloadJson along with the command; when false it
        /// proceeds without an update (a failed rebuild is non-fatal). A no-op
        /// build (database already current) uploads nothing.
        /// </summary>
        public static async Task<(bool uploaded, string payloadJson)> PrepareAsync(IChatOutput chatOutput)
        {
            try
            {
                await AssemblyVersionTracker.CheckAndUpdateAsync();
                // Returns before any notice, so an up-to-date database shows nothing to the user.
                if (!AssemblyVersionTracker.DatabaseInitRequired)
                    return (false, string.Empty);

                // The notice is posted before the build starts so the wait of up to a minute is
                // explained.
                chatOutput?.AddStatusMessage(
                    new ChatMessage(MessageRole.System, SetupNotice));

                await ComponentDatabaseBuilder.BuildDatabaseAsync(global::InlineChat.Logging.DevelopmentLogger.IsDevelopmentLoggingEnabled);
                // A build that leaves no database is treated like no change: nothing is uploaded.
                if (ComponentDatabaseBuilder.Database == null)
                    return (false, string.Empty);

                // Reference loops are ignored and nulls dropped so the database graph serializes
                // without throwing and stays small.
                var payload = JsonConvert.SerializeObject(ComponentDatabaseBuilder.Database,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    });
                return (true, payload ?? string.Empty);
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogWarning(
                    nameof(ComponentDatabaseUpload), nameof(PrepareAsync),
                    $"Component database prep failed: {ex.Message}");
                // Any failure, including in the version check, is logged and the command goes on
                // without an upload.
                return (false, string.Empty);
            }
        }

        /// <summary>
        /// Returns the backend's component-database store error from response
        /// metadata (null when the store succeeded or nothing was uploaded).
        /// </summary>
        public static string ReadDbError(BackendResponse response)
        {
            if (response?.AdditionalData == null) return null;
            if (!response.AdditionalData.TryGetValue(DbErrorKey, out var raw)) return null;
            var msg = raw?.ToString();
            // A blank error value counts as success.
            return string.IsNullOrWhiteSpace(msg) ? null : msg;
        }
    }
}
