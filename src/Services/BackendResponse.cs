using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.UI;

namespace GH_Plugin.InlineChat.Services {
    /// <summary>
    /// One result shape shared by chat, build and loop calls. Most fields are set only by some
    /// endpoints, so check Success and the flag properties before reading content fields.
    /// </summary>
    public class BackendResponse {
        public bool Success { get; set; }
        public string Content { get; set; }
        public string Response { get; set; }
        public string ErrorMessage { get; set; }
        public int TokensUsed { get; set; }
        /// <summary>
        /// Decimal keeps summed costs free of binary rounding.
        /// </summary>
        public decimal Cost { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public bool RequiresRetry { get; set; }
        public bool IsPaused { get; set; }
        public EditPausedState PausedState { get; set; }
        public string Plan { get; set; }
        public bool IsAuthenticationError { get; set; }
        public bool IsRateLimited { get; set; }
        public bool IsSessionExpired { get; set; }
        public string ConversationId { get; set; }
        public string RunId { get; set; }
        /// <summary>
        /// Same as the default; set explicitly.
        /// </summary>
        public bool AskForRating { get; set; } = false;
        public string Status { get; set; }

        /// <summary>
        /// True when the backend reported the account as profile-incomplete
        /// (HTTP 409, error="profile_incomplete"). Tells the dock to flip into
        /// Build Mode lock and show the SetupRequiredPanel. The plugin sets
        /// <see cref="Status"/> = "profile_incomplete" in
        /// <c>BackendApiClient.HandleBackendErrorStatusCode</c> when this flag
        /// flips on, so the dock's existing per-response status dispatch picks
        /// it up - but exposing the flag as its own property lets callers write
        /// <c>response.IsProfileIncomplete</c> instead of stringifying.
        /// </summary>
        public bool IsProfileIncomplete => Status == "profile_incomplete";

        /// <summary>
        /// Cache for the lazily decoded ProfileStatus. Filled only by a successful decode.
        /// </summary>
        private PluginProfileStatus _profileStatus;

        /// <summary>
        /// 2026-06-09: structured two-axis profile
        /// snapshot decoded from <see cref="AdditionalData"/>["profileStatus"].
        /// Populated on both the profile-incomplete 409 path and the
        /// welcome_gate_required 409 path. Null when the backend didn't
        /// emit the field, or the
        /// value could not be decoded - the dock's input area binds against
        /// <c>ProfileStatus?.WelcomeGatePending</c> and falls back to
        /// locking the input on a null status (fail-safe, so old servers don't briefly
        /// enable input before the dock's welcome path can fire).
        /// </summary>
        public PluginProfileStatus ProfileStatus {
            get {
                // Once decoded, later reads return the cached value even if AdditionalData is
                // replaced afterwards.
                if (_profileStatus != null) return _profileStatus;
                if (AdditionalData == null) return null;
                // The key must match "profileStatus" exactly under the dictionary's comparer,
                // which is case-sensitive unless the setter supplied another.
                if (!AdditionalData.TryGetValue("profileStatus", out var raw)) {
                    return null;
                }
                // A key present with a null value is treated the same as a missing key.
                if (raw == null) return null;
                // Decode errors are swallowed and leave the cache null, so every later read
                // retries the decode and again yields null.
                try {
                    // A nested object that Newtonsoft already parsed arrives as a JObject and
                    // converts directly. Any other value is round-tripped through ToString, which
                    // works for a raw JSON string; a value whose ToString is not JSON throws and
                    // is swallowed.
                    _profileStatus = raw is JObject nn
                        ? nn.ToObject<PluginProfileStatus>()
                        : JsonConvert.DeserializeObject<PluginProfileStatus>(raw.ToString());
                } catch {
                }
                // Null here means missing or undecodable. Callers lock input on null.
                return _profileStatus;
            }
        }
        /// <summary>
        /// Untyped bag; values may be JObject, strings or primitives depending on how it was
        /// filled, which is why ProfileStatus handles both.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> AdditionalData { get; set; }
        public ContextInfoResponse ContextInfo { get; set; }
        /// <summary>
        /// Script parameter changes the coding agent asks for on the target script component.
        /// </summary>
        public List<ParameterModificationData> ParameterModifications { get; set; }

        // Tier 2 infinite-loop fields. RhinoExecResponseBuilder
        // populates these on success/analyzer-failure paths; absent on legacy
        // responses. PRESERVED UNCHANGED -- the new BuildPlanner
        // tiers (TierOneLoop, etc.) read these instead of the AdditionalData dict
        // for minor-version-drift defense.
        /// <summary>
        /// 1-based counter persisted across re-drafts within a single
        /// command_run_continuations row. Drives the
        /// "minor version drift - retrying automatically (N/5)" toast text.
        /// </summary>
        public int IterationNumber { get; set; }

        /// <summary>
        /// True iff the post-execution analyzer flagged errors that the
        /// indicated re-draft has not yet fixed. The Tier-2 outer loop polls
        /// the rhino_exec endpoint while this is set and per-operation errors
        /// are still populated (the build IS done).
        /// </summary>
        public bool HasRemainingErrors { get; set; }

        /// <summary>
        /// Compact "X errors - Y warnings" string the toast/status bar uses.
        /// Plugin-side only; populated when the backend gets to include it
        /// in a future schema rev. Safe to ignore for now.
        /// </summary>
        public string RemainingErrorsSummary { get; set; }

        /// <summary>
        /// True when the executor returned a Success response but produced
        /// no creations and no per-operation errors -- the canonical
        /// "build isn't done" shape the Tier-2 outer loop expects after a
        /// successful re-draft.
        /// </summary>
        public bool PartialResult { get; set; }

        // Multi-tier wire fields:
        // NextSubTask carries the backend's plan decision for the NEXT iteration;
        // FinalSummary carries the completion sentinel. See migration090_MultiTierPrompt.sql
        // for the §6.2 / §6.3 response shapes.
        /// <summary>
        /// Multi-tier build plan decision: when non-null, the plugin should
        /// continue the loop by dispatching this sub-task to the tier-specific
        /// endpoint (Edit -> rhino_script_optimize; C#/Python ->
        /// rhino_script_run_scoped). Null when <see cref="FinalSummary"/> is set.
        /// </summary>
        public BuildSubTaskInfo NextSubTask { get; set; }

        /// <summary>
        /// Completion sentinel for the multi-tier build planner. Non-null when
        /// the planner has decided the build is done; the plugin should treat
        /// this like Tier 1's existing terminal Success.
        /// </summary>
        public string FinalSummary { get; set; }

        /// <summary>
        /// 2026-05-29 agent-loop rework: assistant text the LLM emitted alongside
        /// finish-tier tool calls. Mirrors the
        /// <c>AgentLoopExecuteResponse.FinalAssistantText</c> backend pin.
        /// Non-null only on the final iteration of a Build Mode loop; the
        /// plugin promotes it into a synthetic chat turn on the terminal
        /// branch in the loop handler.
        /// </summary>
        public string FinalAssistantText { get; set; }

        /// <summary>
        /// 2026-05-30: echoed back from BuildSubTaskResultPayload on each
        /// dispatch-result POST so the backend's per-subtask Capture flow
        /// (plugin_outputs_captured_json keyed by plugin_id then by
        /// operation_index) survives the agent-loop migration. Mirrors the
        /// AgentLoopExecuteRequest.SubTaskIndex pin. Null on the initial
        /// planner turn (no sub-task ran yet) -- the backend's
        /// CaptureOutputsInternalAsync preserves existing captures when
        /// SubTaskIndex is null.
        ///
        /// Previously plumbed through AdditionalData["subTaskIndex"] on the
        /// rhino_script_run_scoped headers - that endpoint is gone in the
        /// 2026-05-30 EXM migration, so the value now has to ride the
        /// first-class field.
        /// </summary>
        public int? SubTaskIndex { get; set; }

        /// <summary>
        /// 2026-05-30: tier discriminator for the sub-task that PRODUCED
        /// this response (the one that just ran on the plugin, not the
        /// next one to dispatch). Lets the plugin's per-step progress
        /// decoder distinguish Edit / CSharp / Python results that all
        /// arrive on the same /execute endpoint. Values mirror
        /// AgentLoopExecuteResponse.StepKind: "edit" / "code" / "finish".
        /// Null on legacy responses and on the initial planner turn.
        /// </summary>
        public string StepKind { get; set; }
    }

    /// <summary>
    /// Shape of the backend's NextSubTask decision. Kind selects which tier-runner
    /// to dispatch to; Instruction is the per-tier prompt body; Hints is the
    /// per-tier context bag (e.g. {'guid': '...'} for edit, {'window_guid': '...'}
    /// for csharp/python drawn-window scope). Plugin treats Hints as opaque and
    /// forwards it to the executor unchanged.
    /// </summary>
    public class BuildSubTaskInfo {
        /// <summary>
        /// The dispatcher matches these exact lowercase strings. Anything else, including null or
        /// "Edit", becomes a failed response.
        /// </summary>
        public string Kind { get; set; }           // "edit" | "csharp" | "python"
        public string Instruction { get; set; }    // backend's per-sub-task instruction
        /// <summary>
        /// Forwarded unchanged to the send methods and may be null.
        /// </summary>
        public Dictionary<string, object> Hints { get; set; }  // tier-specific hints
        /// <summary>
        /// Plain int, so a missing field reads as 0. BackendResponse.SubTaskIndex is int? precisely
        /// so that "absent" differs from index 0.
        /// </summary>
        public int SubTaskIndex { get; set; }      // for logging + UI labels

        /// <summary>
        /// Cross-phase typed-context wire: GUIDs (Rhino
        /// object IDs) the prior sub-task produced and whose property
        /// facts are included in this dispatch's
        /// <c>schemaInformation</c>. Non-empty for sub-tasks 1..N-1;
        /// empty for sub-task 0. Echoed into
        /// <see cref="BuildSubTaskResultPayload.SeedGuids"/> on the next
        /// /subtask-result POST so the backend's per-tier Reprojection
        /// callback (built in <c>AgentLoopResultIngester.CreatePrimingCallback</c>)
        /// merges the seed list with the prior iteration's creation list.
        /// </summary>
        public List<string> ContextSeedGuids { get; set; }
    }

    /// <summary>
    /// Typed-context wire payload. Carried by
    /// <see cref="BackendApiClient.SendBuildSubTaskResultAsync"/> as the
    /// JSON body of <c>POST /api/dev/agent-loop/runs/{runId}/subtask-result</c>.
    /// Echoes the sub-task descriptor back to the backend so the per-tier
    /// Reprojection callback can resolve the just-produced tier's
    /// typed-output reader.
    /// </summary>
    /// <remarks>
    /// JSON shape mirrors the backend's
    /// <c>AgentLoopPoller.SubTaskResultRequest</c> exactly. Any field
    /// rename here requires a sibling backend change.
    /// </remarks>
    public class BuildSubTaskResultPayload {
        /// <summary>
        /// Discriminator the backend uses to pick the per-tier
        /// Reprojection callback. Mirrors <see cref="BuildSubTaskInfo.Kind"/>.
        /// Required.
        /// </summary>
        public string Kind { get; set; }

        /// <summary>
        /// True when the executor reported success for this sub-task.
        /// When false, the backend skips the Reprojection callback (a
        /// failed sub-task has no captured output to project) and
        /// dispatches its analyzer-retry path instead.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Compact human-readable summary of what the sub-task did.
        /// Surfaces in build traces and timeline updates. Mirrors the
        /// existing <c>BuildSubTaskResult.Summary</c> field the executor
        /// populates.
        /// </summary>
        public string Summary { get; set; }

        /// <summary>
        /// Error message when the sub-task failed. Mirrors the existing
        /// <c>BuildSubTaskResult.ErrorMessage</c> field. Null on success.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Zero-based index of the sub-task within
        /// the cross-phase loop (0 = first sub-task). The backend uses
        /// this to discriminate between the persistent context snapshot
        /// (sub-task 0 only) and the per-run-scoped typed-output table
        /// (sub-tasks 1+) in its envelope rebuild path. Echoes
        /// <see cref="BuildSubTaskInfo.SubTaskIndex"/> from the source
        /// dispatch - the plugin populates from its loop counter.
        /// </summary>
        public int SubTaskIndex { get; set; }

        /// <summary>
        /// 2026-07-01: prompt version from the dispatched
        /// <c>consumer_loop_contract.header</c>. The backend's
        /// <c>AgentLoopResultIngester</c> reprojection callback uses this to
        /// look up the matching <c>OutputSchemaRegistry.ResolveTierSchema</c>
        /// (V1 / V2 / V3 / V4) so a chained post-sub-task fact can actually
        /// resolve after minor prompt-version upgrades. Null/empty when the
        /// sub-task result is reported for a pre-2026-07-01 capture path
        /// that did not carry a versioned dispatch - the backend falls
        /// through to its previous schema-agnostic join behaviour in that
        /// case.
        /// </summary>
        public string PostSubTaskSchema { get; set; }

        /// <summary>
        /// Deterministic-contract seed list. GUIDs of
        /// objects the just-completed sub-task produced. The backend
        /// unions this with the
        /// <c>_plugin_last_creations_guids_json</c> field it already
        /// reads from the dispatch result, guaranteeing typed-context
        /// joins for the next sub-task even when the LLM omits the
        /// <c># created-guid:</c> comment in the generated code.
        ///
        /// It is populated from the dispatched
        /// <c>BuildSubTaskInfo.ParentStrategy.ContextSeedGuids</c> (the
        /// parallel-tier case where sub-task N dispatches with the guids
        /// of all prior siblings).
        /// </summary>
        public List<string> SeedGuids { get; set; }

        /// <summary>
        /// Non-empty when the executor
        /// dispatched successfully but at least one operation inside
        /// returned <c>success: false</c> (e.g. ApplyProperties 100%
        /// coverage gate miss). Each entry carries the failing op's
        /// identity (id + type) and structured error envelope.
        ///
        /// Orthogonal to <see cref="Success"/>: a 500 still has
        /// FailedOperations null (the work never happened), and a
        /// whole-batch fail (e.g. plan-name regex reject) has them null
        /// too (the op never executed). Non-null only for partial
        /// failures where some ops succeeded and others soft-failed.
        ///
        /// Drives the backend's convergence-loop routing decision: a
        /// successful edit sub-step that came back with failed ops
        /// triggers a synthetic continuation through this gap.
        /// </summary>
        public List<FailedOperationGroup> FailedOperations { get; set; }
    }

    /// <summary>
    /// Wire shape mirroring the backend's <c>AgentLoopPoller.FailedOperationInfo</c>.
    /// Serialised with explicit camelCase JSON names; a rename here needs
    /// a matching change on the backend.
    /// </summary>
    public class FailedOperationInfo {
        /// <summary>
        /// The attributes pin the wire names regardless of serializer naming settings.
        /// FailedOperationGroup has none, so its names follow whatever settings serialise it.
        /// </summary>
        [JsonProperty("type")]      public string Type { get; set; }
        [JsonProperty("operationId")] public string OperationId { get; set; }
        [JsonProperty("errorCode")] public string ErrorCode { get; set; }
        [JsonProperty("errorMessage")] public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Compact failure shape for the agent-loop result payload.
    /// The orchestrator regularly reports the same
    /// (type, errorCode, errorMessage) tuple for dozens of operations;
    /// grouping keeps the convergence-loop prompt deterministic and small.
    /// </summary>
    public class FailedOperationGroup
    {
        public string Type { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Nothing here keeps Count equal to OperationIds.Count; set both together. For example, 40
        /// failures with the same error give Count 40 and 40 ids.
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// Starts empty so ids can be added without a null check.
        /// </summary>
        public List<string> OperationIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// One row of the conversation history list. Cheap to pull; the detail endpoint returns messages too.
    /// </summary>
    public class ConversationListItemResponse {
        public string Id { get; set; }
        public string Title { get; set; }
        public DateTime LastMessageAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public int MessageCount { get; set; }
    }

    /// <summary>
    /// One page of the conversation history list.
    /// </summary>
    public class ConversationListBackendResponse {
        public bool Success { get; set; }
        public List<ConversationListItemResponse> Conversations { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsAuthenticationError { get; set; }
    }

    /// <summary>
    /// Conversation detail with all messages and attachments.
    /// </summary>
    public class ConversationDetailBackendResponse {
        public bool Success { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime LastMessageAt { get; set; }
        /// <summary>
        /// No default; null when the field is absent or the call failed.
        /// </summary>
        public List<ConversationMessageResponse> Messages { get; set; }
        /// <summary>
        /// Same as Messages: may be null.
        /// </summary>
        public List<ConversationFileResponse> Files { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsAuthenticationError { get; set; }
    }

    public class ConversationMessageResponse {
        public string Id { get; set; }
        public string Role { get; set; }
        public string Content { get; set; }
        public string Mode { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Starts empty, so a message without attachments still yields a non-null list unless the
        /// JSON sends an explicit null.
        /// </summary>
        public List<string> AttachmentFileIds { get; set; } = new List<string>();

        /// <summary>
        /// Raw <c>messages.build_trace_json</c> for an assistant message. Null on
        /// chat_with_plan or user messages — only agent-loop assistant rows carry
        /// one. The dock's <c>RestoreConversationAsync</c> on-select handler reads
        /// this and calls
        /// <c>DataPanel.LoadBuildTraceFromEnvelope</c> so the LLM CONTEXT tab is
        /// populated after restore (the panel is the source of
        /// truth on reload, not the chat-bubble caption).
        ///
        /// Pre-2026-05-14 backends omit the field; the deserialiser leaves it
        /// null and the restore path falls through to the existing empty-panel
        /// behaviour.
        /// </summary>
        public string BuildTraceJson { get; set; }
    }

    /// <summary>
    /// Response shape for the per-conversation file-list endpoint
    /// Lets the plugin replay the dock's file panel after
    /// a backend restart wipes in-memory state.
    /// </summary>
    public class ConversationFilesListBackendResponse {
        public bool Success { get; set; }
        public List<ConversationFileResponse> Files { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsAuthenticationError { get; set; }
    }

    /// <summary>
    /// One file attached to a conversation.
    /// </summary>
    public class ConversationFileResponse {
        public string Id { get; set; }
        public string FileName { get; set; }
        public long OriginalSizeBytes { get; set; }
        public DateTime UploadedAt { get; set; }
        public bool IsExpired { get; set; }
    }

    /// <summary>
    /// Reply to a file upload; the conversation id is the one the backend created when the upload
    /// started a conversation.
    /// </summary>
    public class FileUploadBackendResponse {
        public bool Success { get; set; }
        public string FileId { get; set; }
        public string ConversationId { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsAuthenticationError { get; set; }
        public bool IsGuardianRejection { get; set; }
    }

    /// <summary>
    /// The account's plan and this month's usage. A null or zero cap means no limit.
    /// </summary>
    public class UserAccountUsageResponse {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PlanName { get; set; }
        public decimal EstimatedCostThisMonth { get; set; }
        public decimal? MonthlyCostCap { get; set; }
        public DateTime ResetDate { get; set; }
        public bool CanUpgrade { get; set; }
    }

    /// <summary>
    /// Tier 2 chat-mode context info, returned inside ExecuteResponse
    /// so the plugin can render budget utilization / summary existence
    /// in the CONTEXT tab.
    /// </summary>
    public class ContextInfoResponse {
        public int TotalMessages { get; set; }
        public int WindowedMessages { get; set; }
        public bool HasSummary { get; set; }
        /// <summary>
        /// Read together with BudgetTotalChars as a ratio, for example 12000 of 48000 is 25%. The
        /// total can be 0, so guard the division.
        /// </summary>
        public int BudgetUsedChars { get; set; }
        public int BudgetTotalChars { get; set; }
    }
}
