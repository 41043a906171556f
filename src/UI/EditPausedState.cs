using System.Collections.Generic;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.UI
{
    /// <summary>
    /// Represents a single clarification question.
    /// </summary>
    public class ClarificationQuestion
    {
        /// <summary>
        /// Question ID.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Question text.
        /// </summary>
        public string Text { get; set; } = string.Empty;
        
        /// <summary>
        /// Question type: "choice" or "text".
        /// </summary>
        public string Type { get; set; } = "choice"; // "choice" or "text"

        /// <summary>
        /// Available options for choice-type questions.
        /// </summary>
        public List<ClarificationOption> Options { get; set; }

        /// <summary>
        /// Whether an answer is required.
        /// </summary>
        public bool Required { get; set; } = true;

        /// <summary>
        /// Default value.
        /// </summary>
        public string DefaultValue { get; set; } // Default value

        /// <summary>
        /// Hint for component selection.
        /// </summary>
        public string ComponentSelectionHint { get; set; } // Hint for component selection
    }
    
    /// <summary>
    /// Represents an option for a clarification question.
    /// </summary>
    public class ClarificationOption
    {
        /// <summary>
        /// Option value.
        /// </summary>
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Option label displayed to the user.
        /// </summary>
        public string Label { get; set; } = string.Empty;
        
        /// <summary>
        /// Optional description for the option.
        /// </summary>
        public string Description { get; set; }
    }
    
    /// <summary>
    /// Represents a user's answer to a clarification question.
    /// </summary>
    public class ClarificationAnswer
    {
        /// <summary>
        /// ID of the answered question.
        /// </summary>
        public string QuestionId { get; set; } = string.Empty;

        /// <summary>
        /// Text answer (for text-type questions).
        /// </summary>
        public string TextValue { get; set; }

        /// <summary>
        /// Selected option value (for choice-type questions).
        /// </summary>
        public string SelectedOption { get; set; } // Selected option value

        /// <summary>
        /// Pre-aligned selected components schema (JSON string).
        /// Populated by the frontend when the clarification answer resolves
        /// an add_generic_component choice. Carries the full schema from the
        /// clarification options so the backend can preserve it on resume.
        /// </summary>
        public string SelectedComponentsSchema { get; set; }
    }
    
    /// <summary>
    /// Represents the paused state of an edit request awaiting clarification.
    /// Stores the original prompt so the agent can resume after receiving answers.
    /// </summary>
    public class EditPausedState
    {
        /// <summary>
        /// Whether the request is currently paused.
        /// </summary>
        public bool IsPaused { get; set; } = true;

        /// <summary>
        /// Type of pause: "clarification", "sampling_request", etc.
        /// </summary>
        public string PauseType { get; set; } = "clarification";

        /// <summary>
        /// List of clarification questions awaiting answers.
        /// </summary>
        public List<ClarificationQuestion> Questions { get; set; } = new List<ClarificationQuestion>();

        /// <summary>
        /// Context information from the clarify tool call.
        /// </summary>
        public string Context { get; set; }

        /// <summary>
        /// Sample queries for parameter sampling requests (when PauseType == "sampling_request").
        /// </summary>
        public object SampleQueries { get; set; }

        /// <summary>
        /// Plan from the Planner phase (if any).
        /// </summary>
        public string Plan { get; set; }

        /// <summary>
        /// ID of the clarification tool call that needs this answer.
        /// Used to filter answers when multiple pause roots coexist.
        /// </summary>
        public string ClarificationPendingToolCallId { get; set; }
        
        /// <summary>
        /// Original user prompt that triggered the pause.
        /// Used to resume the agent with full context.
        /// </summary>
        public string OriginalUserPrompt { get; set; }
        
        /// <summary>
        /// Original request data for resuming.
        /// </summary>
        public EditOriginalRequest OriginalRequest { get; set; }
        
        /// <summary>
        /// Pre-resolved sampling or clarification results from prior pause resolutions.
        /// When the original clarification is itself the result of resolving another pause
        /// (e.g. a sampling request resolved into a clarification, or any future
        /// nested roots), those results travel here so the next EnhancedEditCore
        /// call surfaces them to the agent via the main payload — otherwise the
        /// eventual clarification's resume would only see its own answers and
        /// lose context from prior pause resolutions.
        /// </summary>
        public List<PendingPauseResolutionPayload> PreResolvedResolutions { get; set; }
        
        /// <summary>
        /// Run ID for this operation (cloud run_id).
        /// </summary>
        public string RunId { get; set; }

        /// <summary>
        /// Component guids (or names) whose right-click schemas the backend asked for
        /// (when PauseType == "extract_right_click_schemas").
        /// </summary>
        public List<string> RequestedComponentGuids { get; set; }

        /// <summary>
        /// Number of right-click extraction roundtrips already made for this run.
        /// </summary>
        public int RoundtripCount { get; set; }
    }

    /// <summary>
    /// Single pause resolution carried forward across pause boundaries.
    /// Mirrors the shape of PendingPauseResolutionEntry on the frontend
    /// (pendingToolCallId / pauseType / sampleResults) so the wire format
    /// stays self-describing in both directions.
    /// </summary>
    public class PendingPauseResolutionPayload
    {
        /// <summary>
        /// ID of the tool call (e.g. "sample_params_1") that issued this pause.
        /// </summary>
        public string PendingToolCallId { get; set; }

        /// <summary>
        /// Pause type ("sampling_request" / "clarification").
        /// </summary>
        public string PauseType { get; set; }

        /// <summary>
        /// Sample results attached to a sampling_request resolution.
        /// </summary>
        public object SampleResults { get; set; }
    }
    
    /// <summary>
    /// Original request structure for resuming edit operations.
    /// </summary>
    public class EditOriginalRequest
    {
        /// <summary>
        /// The user's original prompt/instruction.
        /// </summary>
        public string UserPrompt { get; set; } = string.Empty;
        
        /// <summary>
        /// Schema information for the request.
        /// </summary>
        public string SchemaInformation { get; set; } = string.Empty;
        
        /// <summary>
        /// Maximum number of tool iterations allowed.
        /// </summary>
        public int MaxToolIterations { get; set; } = 10;
        
        /// <summary>
        /// Additional context data.
        /// </summary>
        public string Context { get; set; }
        
        /// <summary>
        /// Whether database initialization is required.
        /// </summary>
        public bool DatabaseInitRequired { get; set; }
        
        /// <summary>
        /// Components database content.
        /// </summary>
        public string ComponentsDatabase { get; set; }
        
        /// <summary>
        /// Additional data for the request.
        /// </summary>
        public Dictionary<string, object> AdditionalData { get; set; }
    }
}
