using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Build-Planner sub-task dispatcher.
    /// Given a <see cref="BuildSubTaskInfo"/> from a Tier 2 / multi-tier
    /// response, routes the next iteration to the correct tier endpoint.
    ///
    /// <para>Kind routing:</para>
    /// <list type="bullet">
    ///   <item><c>"edit"</c> -> <see cref="BackendApiClient.SendBuildEditStepAsync"/>
    ///     (POST /api/dev/agent-loop/execute with
    ///     <c>agent_name = "rhino_script_optimize"</c>).</item>
    ///   <item><c>"csharp"</c> -> <see cref="BackendApiClient.SendBuildCSharpStepAsync"/>
    ///     (POST /api/dev/agent-loop/execute with
    ///     <c>agent_name = "rhino_script_run_scoped"</c>).</item>
    ///   <item><c>"python"</c> -> <see cref="BackendApiClient.SendBuildPythonStepAsync"/>
    ///     (POST /api/dev/agent-loop/execute with
    ///     <c>agent_name = "rhino_script_python"</c>).</item>
    /// </list>
    ///
    /// <para>Returns the resulting <see cref="BackendResponse"/> verbatim so the
    /// caller can dispatch the same way as a Tier 2 result:
    /// <c>Success==true</c> means the sub-step completed (driver continues),
    /// <c>RequiresRetry==true</c> means retry, <c>Error</c> means user-visible
    /// dead-end. The dispatcher does NOT chase NextSubTask decisions - the
    /// driver owns the strict-2 round loop and consults
    /// NextSubTask between iterations.</para>
    /// </summary>
    public static class BuildSubTaskDispatcher {
        /// <summary>
        /// Routes the next sub-task to its tier endpoint and returns the
        /// backend response. <paramref name="schemaInformation"/> is forwarded
        /// unchanged so per-op schema lookups (locked_objects, matplotlib rules,
        /// cascading-failure warnings) continue to work across iterations.
        /// <paramref name="runId"/> is the server-issued run id from
        /// <see cref="BuildPlanStartResult.RunId"/>; identifies the persistent
        /// chat_sessions row + the chat_messages assistant echo for the whole
        /// multi-tier run.
        /// </summary>
        public static async Task<BackendResponse> DispatchAsync(
            BackendApiClient client,
            BuildSubTaskInfo subTask,
            string runId,
            string schemaInformation,
            IReadOnlyList<string> selectedPluginNames,
            string conversationId,
            string userMessageId,
            CancellationToken cancellationToken = default) {
            // Because the method is async, these argument errors surface through the returned task
            // rather than at the call itself.
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (subTask == null) throw new ArgumentNullException(nameof(subTask));
            // Null or empty runId is rejected before any routing; every branch sends it.
            if (string.IsNullOrEmpty(runId)) throw new ArgumentException("runId is required", nameof(runId));

            // Ordinal, case-sensitive match. A null Kind falls through to the default branch.
            switch (subTask.Kind) {
                case "edit":
                    // All three branches pass the same arguments; only the client method differs.
                    // A new kind needs its own case and a matching client method.
                    return await client.SendBuildEditStepAsync(
                        runId,
                        subTask.Instruction,
                        subTask.Hints,
                        schemaInformation,
                        subTask.SubTaskIndex,
                        selectedPluginNames,
                        conversationId,
                        userMessageId,
                        cancellationToken);
                case "csharp":
                    return await client.SendBuildCSharpStepAsync(
                        runId,
                        subTask.Instruction,
                        subTask.Hints,
                        schemaInformation,
                        subTask.SubTaskIndex,
                        selectedPluginNames,
                        conversationId,
                        userMessageId,
                        cancellationToken);
                case "python":
                    return await client.SendBuildPythonStepAsync(
                        runId,
                        subTask.Instruction,
                        subTask.Hints,
                        schemaInformation,
                        subTask.SubTaskIndex,
                        selectedPluginNames,
                        conversationId,
                        userMessageId,
                        cancellationToken);
                default:
                    // An unknown kind returns a failed response instead of throwing, so the driver
                    // treats it like any backend failure. RequiresRetry stays false, making it a
                    // dead end rather than a retry, and the raw kind is shown in the message (null
                    // shows as '').
                    return new BackendResponse {
                        Success = false,
                        Status = "failed",
                        ErrorMessage = $"Build Planner dispatched an unknown sub-task kind '{subTask.Kind}'.",
                    };
            }
        }
    }
}
