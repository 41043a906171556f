using System;

namespace InlineChat.Logging
{
    /// <summary>
    /// Helper methods for generating log identifiers
    /// </summary>
    public static class LogIdentifiers
    {
        /// <summary>
        /// Generate a unique correlation ID for backend requests
        /// Format: corr_yyyyMMddHHmmssfff_{guid, 8 chars}
        /// </summary>
        public static string GenerateCorrelationId()
        {
            // Uses local time, so IDs made on machines in different time zones do not sort by true
            // order; the 8 hex chars from the GUID separate calls within the same millisecond.
            return $"corr_{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        }

        /// <summary>
        /// Generate a unique operation ID
        /// Format: op_{guid, 12 chars}
        /// </summary>
        public static string GenerateOperationId()
        {
            // 12 hex chars give 48 random bits, short but unlikely to repeat within one session.
            return $"op_{Guid.NewGuid().ToString("N").Substring(0, 12)}";
        }

        /// <summary>
        /// Generate a session ID for command execution
        /// Format: {command}_{timestamp}
        /// </summary>
        public static string GenerateSessionId(string command)
        {
            // Only the millisecond timestamp separates sessions, so two runs of the same command
            // within one millisecond get the same ID.
            return $"{command}_{DateTime.Now:yyyyMMdd_HHmmss_fff}";
        }
    }
}
