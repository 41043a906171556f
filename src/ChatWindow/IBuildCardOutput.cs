using System.Collections.Generic;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.UI;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Build-mode card output, kept separate from IChatOutput.
    /// </summary>
    public interface IBuildCardOutput
    {
        /// <summary>
        /// Render a fresh Build run card.
        /// </summary>
        void RenderBuildCard(string runId);

        /// <summary>
        /// Render the plan steps with an optional note.
        /// </summary>
        void RenderBuildPlan(string runId, IReadOnlyList<BuildCardPlanStep> steps, string note);

        /// <summary>
        /// Mark the rendered plan as updated.
        /// </summary>
        void MarkPlanUpdated(string runId, string note);

        /// <summary>
        /// Apply a revised step list to the rendered plan.
        /// </summary>
        void RevisePlan(string runId, IReadOnlyList<BuildCardPlanStep> steps);

        /// <summary>
        /// Set the agent kind that executes the given step.
        /// </summary>
        void SetBuildStepAgent(string runId, int index, string kind);

        /// <summary>
        /// Update a step row's state; sub is an optional inline status string.
        /// </summary>
        void UpdateBuildStepState(string runId, int index, string state, string sub = null);

        /// <summary>Start a new titled pass row under the given step.</summary>
        void AddPass(string runId, int index, int attempt, string label = null);

        /// <summary>Append a tool chip under the step's pass row.</summary>
        void AddPassChip(string runId, int index, int attempt, string toolName);

        /// <summary>Append a tool chip under the plan row for index.</summary>
        void AddPlanChip(string runId, int index, string toolName);

        /// <summary>
        /// Set a status note under the plan row for index.
        /// </summary>
        void SetPlanMessage(string runId, int index, string message);

        /// <summary>
        /// Mark that this step is being re-run as a fix.
        /// </summary>
        void MarkStepFix(string runId, int index);

        /// <summary>Set the result line under a pass row.</summary>
        void SetPassResult(string runId, int index, int attempt, string text);

        /// <summary>
        /// Set a status line under the given pass row.
        /// </summary>
        void SetPassMessage(string runId, int index, int attempt, string message);

        /// <summary>
        /// Finish the Build card once the run is done.
        /// </summary>
        void FinishBuildCard(string runId, bool success, string summary = null);

        /// <summary>
        /// Remove step rows from the given index onward.
        /// </summary>
        void RemoveBuildStepsFrom(string runId, int fromIndex);
    }
}
