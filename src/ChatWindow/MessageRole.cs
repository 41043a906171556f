namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Message role in conversation
    /// </summary>
    public enum MessageRole
    {
        User,
        Assistant,
        System,
        Error,
        Warning
    }
}
