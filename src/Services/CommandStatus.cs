using System;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// String constants for the command status stage field.
    /// </summary>
    public static class CommandStatus
    {
        /// <summary>
        /// Stage values are compared as exact strings, so changing one breaks matching against
        /// server messages.
        /// </summary>
        public const string Planning = "planning";
        public const string Executing = "executing";

        /// <summary>
        /// The run is editing the definition.
        /// </summary>
        public const string DefinitionEditing = "definition_editing";

        public const string Coding = "coding";

        /// <summary>
        /// The run is iterating. Not terminal.
        /// </summary>
        public const string Iterating = "iterating";

        public const string Validating = "validating";
        /// <summary>
        /// Complete, Failed, Cancelled and the blocked, limit and session statuses end a run.
        /// Awaiting statuses pause it until the plugin resumes it.
        /// </summary>
        public const string Complete = "complete";
        public const string Failed = "failed";

        /// <summary>
        /// The command was blocked by the guardian.
        /// </summary>
        public const string BlockedByGuardian = "blocked_by_guardian";

        public const string UsageLimitExceeded = "usage_limit_exceeded";
        public const string ProfileIncomplete = "profile_incomplete";
        public const string SessionExpired = "session_expired";
        public const string Cancelled = "cancelled";

        /// <summary>
        /// The run is waiting for the user's answers to clarification questions.
        /// </summary>
        public const string AwaitingClarification = "awaiting_clarification";

        /// <summary>
        /// The run is waiting for a parameter sample result.
        /// </summary>
        public const string AwaitingParameterSample = "awaiting_parameter_sample";

        /// <summary>
        /// A Build sub-task was handed to the plugin for execution.
        /// </summary>
        public const string SubTaskDispatched = "subtask_dispatched";
    }

    /// <summary>
    /// Status values reported by the iterator.
    /// </summary>
    public static class IteratorStatuses
    {
        public const string Retry = "retry";
        public const string Fixed = "fixed";
        /// <summary>
        /// The iterator can stop and hand control back to the user, as well as retry or fix.
        /// </summary>
        public const string NeedsUserAction = "needs_user_action";
    }
}
