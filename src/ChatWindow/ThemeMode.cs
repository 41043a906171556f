namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Colour theme of the chat window
    /// </summary>
    public enum ThemeMode
    {
        Light,
        Dark,
        System
    }
}
