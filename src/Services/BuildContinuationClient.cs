using System.Collections.Concurrent;
using System.Net.Http;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Continuation kinds for resuming a Build run.
    /// </summary>
    public static class BuildResumeKinds
    {
        /// <summary>
        /// Values are sent as lowercase snake_case and must match the backend exactly.
        /// </summary>
        public const string SubTaskResult = "subtask_result";
        public const string Clarification = "clarification";
    }

    /// <summary>
    /// Build sub-task kinds.
    /// </summary>
    public static class BuildSubTaskKinds
    {
        /// <summary>
        /// The kind decides whether a sub-task edits the definition or runs generated code.
        /// </summary>
        public const string Edit = "edit";
        public const string CSharp = "csharp";
        public const string Python = "python";
    }
}
