using System;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Lightweight conversation list item for display in the history panel.
    /// Contains essential conversation metadata without full message content.
    /// </summary>
    public class ConversationListItem
    {
        /// <summary>
        /// Unique conversation identifier.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Display title for the conversation.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Timestamp of the last message in this conversation.
        /// </summary>
        public DateTime LastMessageAt { get; set; }

        /// <summary>
        /// Timestamp when the conversation was created.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Number of messages in the conversation.
        /// Used for display purposes (e.g., "5 messages").
        /// </summary>
        public int MessageCount { get; set; }
    }
}
