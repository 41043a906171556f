using System;
using System.Collections.Generic;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Plugin info shown in the plugin picker.
    /// </summary>
    public class PluginInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Eto.Drawing.Color DotColor { get; set; } // row accent dot

        /// <summary>
        /// True when the plugin has deep support.
        /// </summary>
        public bool DeepSupport { get; set; }

        /// <summary>
        /// Optional note describing the plugin's support level.
        /// </summary>
        public string SupportNote { get; set; }
        /// <summary>
        /// Initialised to an empty list so readers can enumerate it without a null check.
        /// </summary>
        public List<string> SubPlugins { get; set; } = new List<string>();
    }

    /// <summary>
    /// Represents an uploaded file attached to the session.
    /// </summary>
    public class AttachedFileInfo
    {
        public string FileId { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public long SizeBytes { get; set; }
        public string ThumbnailDataUrl { get; set; }
        public bool IsUploaded { get; set; }
        public bool IsUploading { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// An empty string counts as no error, the same as null.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        public bool IsExpired { get; set; }
        /// <summary>
        /// Tracks whether this file is part of the current context.
        /// </summary>
        public bool IsInContext { get; set; }
    }

    /// <summary>
    /// Represents what the user submitted — a mode and text.
    /// </summary>
    public class CommandSubmission
    {
        public ChatMode Mode { get; }
        public string Text { get; }

        public CommandSubmission(ChatMode mode, string text)
        {
            Mode = mode;
            Text = text;
        }
    }

    /// <summary>
    /// Represents a single message in the chat conversation.
    /// </summary>
    public class ChatMessage
    {
        /// <summary>
        /// Each message gets its own id at construction; a deserialiser or caller may overwrite it
        /// through the setter.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public MessageRole Role { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Local time, not UTC.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public ChatMode? Mode { get; set; }
        public bool IsLoading { get; set; }
        public bool HasDefinitionChanges { get; set; }
        public string SnapshotKey { get; set; }
        /// <summary>
        /// Left null unless set; readers must handle null as well as an empty list.
        /// </summary>
        public List<AttachedFileInfo> Attachments { get; set; }
        public List<PluginInfo> SelectedPlugins { get; set; }
        /// <summary>
        /// Null means no count was recorded, which differs from zero.
        /// </summary>
        public int? SelectedComponentCount { get; set; }

        public ChatMessage() { }

        public ChatMessage(MessageRole role, string content, ChatMode? mode = null)
        {
            Role = role;
            Content = content;
            Mode = mode;
        }
    }

    /// <summary>
    /// Represents a chat session with message history.
    /// </summary>
    public class ChatSession
    {
        /// <summary>
        /// Fixed for the life of the object; Clear does not change it, so the snapshot store keeps
        /// the same id.
        /// </summary>
        public string SessionId { get; } = Guid.NewGuid().ToString();
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
        public ChatMode CurrentMode { get; set; }
        public bool IsProcessing { get; set; }
        public List<AttachedFileInfo> SessionFiles { get; set; } = new List<AttachedFileInfo>();
        /// <summary>
        /// Plugin id lookups ignore case, so "Abc" and "abc" count as one selection.
        /// </summary>
        public HashSet<string> SelectedPluginIds { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The server-side conversation id of this session.
        /// </summary>
        public string ConversationId { get; set; }
        public string CurrentRunId { get; set; }
        // Snapshots of the definition state, keyed by snapshot key.
        public DefinitionSnapshotStore SnapshotStore { get; }

        // Per-run user-message anchors, keyed by run id.
        public Dictionary<string, BuildRunAnchor> BuildRunAnchors { get; } = new Dictionary<string, BuildRunAnchor>();

        public ChatSession()
        {
            // Set here rather than in an initialiser because it needs SessionId.
            SnapshotStore = new DefinitionSnapshotStore(SessionId);
        }

        /// <summary>Records a run anchor on first sight of a run id. No-op if the
        /// run is already anchored or if either input is empty.</summary>
        public void RegisterBuildRunAnchor(string runId, string userMessageId, string conversationId)
        {
            if (string.IsNullOrEmpty(runId) || string.IsNullOrEmpty(userMessageId)) return;
            if (BuildRunAnchors.ContainsKey(runId)) return;
            BuildRunAnchors[runId] = new BuildRunAnchor
            {
                RunId = runId,
                UserMessageId = userMessageId,
                ConversationId = conversationId
            };
        }

        public void AddMessage(ChatMessage message)
        {
            Messages.Add(message);
        }

        /// <summary>
        /// Removes the message at messageIndex and all after it; an index out of range leaves the
        /// list untouched rather than throwing.
        /// </summary>
        public void TruncateAfter(int messageIndex)
        {
            if (messageIndex >= 0 && messageIndex < Messages.Count)
            {
                Messages.RemoveRange(messageIndex, Messages.Count - messageIndex);
            }
        }

        /// <summary>
        /// Resets everything that belongs to one conversation; SessionId, CurrentMode and the
        /// snapshot store instance are kept.
        /// </summary>
        public void Clear()
        {
            Messages.Clear();
            SnapshotStore.Clear();
            SessionFiles.Clear();
            SelectedPluginIds.Clear();
            BuildRunAnchors.Clear();
            ConversationId = null;
            CurrentRunId = null;
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Captures the user-message anchor for a single run.
    /// </summary>
    public class BuildRunAnchor
    {
        public string RunId { get; set; }
        public string UserMessageId { get; set; }
        public string ConversationId { get; set; }
    }

    /// <summary>
    /// Event payload for per-step revert clicks.
    /// </summary>
    public class StepRevertEventArgs : EventArgs
    {
        public string RunId { get; }
        public int Index { get; }
        public StepRevertEventArgs(string runId, int index) { RunId = runId; Index = index; }
    }
}
