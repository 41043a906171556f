using System;
using System.Collections.Generic;
using GH_Plugin.InlineChat.UI;
using GH_Plugin.InlineChat.Authentication;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Interface for chat message output - allows ChatPresenter to communicate
    /// with UI without direct dependency on ChatWindow
    /// </summary>
    public interface IChatOutput
    {
        /// <summary>
        /// Add a message to the chat history
        /// </summary>
        void AddMessage(ChatMessage message);

        /// <summary>
        /// Add a status message.
        /// </summary>
        void AddStatusMessage(ChatMessage message);

        /// <summary>
        /// Update the last assistant message content (for streaming)
        /// </summary>
        /// <param name="content">New content</param>
        /// <param name="title">Optional title to display above the content</param>
        void UpdateLastAssistantMessage(string content, string title = null);

        /// <summary>
        /// Update a specific message by ID
        /// </summary>
        void UpdateMessage(string messageId, string content);

        /// <summary>
        /// Show loading indicator
        /// </summary>
        void ShowLoading(string description = null);

        /// <summary>
        /// Hide loading indicator
        /// </summary>
        void HideLoading();

        /// <summary>
        /// Get the conversation ID (for caching and persistence)
        /// </summary>
        string ConversationId { get; set; }

        /// <summary>
        /// Called when a command completes, reports success/failure summary to the user.
        /// </summary>
        void OnCommandComplete(bool success, string summary = null);

        /// <summary>
        /// Append the thumbs-up/down feedback prompt to the chat history for a
        /// completed run.
        /// </summary>
        void AddResponseFeedbackPrompt(string runId);

        /// <summary>
        /// Signal to the UI layer that the conversation is getting long.
        /// </summary>
        void NotifyConversationGettingLong();

        /// <summary>
        /// Show the login view when user needs to authenticate
        /// </summary>
        void ShowLoginView();

        /// <summary>
        /// Show profile completion when user authenticated but hasn't finished their profile
        /// </summary>
        /// <param name="status">Profile status with missing fields</param>
        void ShowProfileCompletionView(PluginProfileStatus status);

        /// <summary>
        /// Show clarification questions when AI needs more information before generating code
        /// </summary>
        /// <param name="questions">List of clarifying questions</param>
        /// <param name="context">Original user request</param>
        /// <param name="onSubmit">Callback when user submits answers</param>
        /// <param name="onSkip">Callback when user skips</param>
        void ShowClarificationQuestions(
            List<ClarificationQuestion> questions,
            string context,
            Action<Dictionary<string, ClarificationAnswer>> onSubmit,
            Action onSkip,
            Grasshopper.Kernel.GH_Document document = null);


        /// <summary>
        /// Dismiss an active clarification panel and record its answers in chat history.
        /// </summary>
        void DismissClarification(string summary);

        /// <summary>
        /// User-selected plugins as display names.
        /// </summary>
        IReadOnlyList<string> GetSelectedPluginDisplayNames();

        /// <summary>
        /// User-selected sub-plugins as display names.
        /// </summary>
        IReadOnlyList<string> GetSelectedSubPluginDisplayNames();
    }
}
