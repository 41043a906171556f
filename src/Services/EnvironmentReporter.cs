using System;
using GH_Plugin.InlineChat.Configuration;
using InlineChat.Logging;
using System.Threading.Tasks;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Sends a runtime <see cref="EnvironmentSnapshot"/> to the backend, but only when the
    /// cached snapshot has actually changed.
    ///
    /// Users without an API key never hit the endpoint.
    ///
    /// Best-effort and fire-and-forget: failures are logged but never surface to the user
    /// or the UI thread.
    /// </summary>
    public static class EnvironmentReporter
    {
        /// <summary>
        /// Fire-and-forget. Caller does not await. Safe to call from the UI thread —
        /// the network call runs asynchronously.
        /// </summary>
        public static void ReportIfChanged()
        {
            try
            {
                // Skip the network call entirely if we have no API key.
                var apiKey = ApiKeyManager.GetEffectiveApiKey();
                // Without a key nothing is sent or cached, so the check runs again on the next
                // call.
                if (string.IsNullOrWhiteSpace(apiKey)) return;

                var current = EnvironmentInfoProvider.GetSnapshot();
                var cached = AntStateStore.GetSection<EnvironmentSnapshot>("environment");

                // No change → nothing to send.
                if (cached != null && cached.Matches(current)) return;

                // Discarded task: SendAsync catches its own exceptions so none go unobserved.
                _ = SendAsync(current);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(nameof(EnvironmentReporter), "ReportIfChanged",
                    $"Skipped environment report: {ex.Message}");
            }
        }

        private static async Task SendAsync(EnvironmentSnapshot snapshot)
        {
            try
            {
                using var client = new BackendApiClient();
                // ConfigureAwait(false) keeps the continuation off the UI thread.
                var ok = await client.SendEnvironmentInfoAsync(snapshot).ConfigureAwait(false);
                if (ok)
                {
                    // Cached only after the backend accepts it, so a failed send is retried on the
                    // next call.
                    AntStateStore.SetSection("environment", snapshot);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(nameof(EnvironmentReporter), "SendAsync",
                    $"Environment report failed: {ex.Message}");
            }
        }
    }
}
