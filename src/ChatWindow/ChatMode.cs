namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Chat mode selector: Ask, Build or Dev.
    /// </summary>
    public enum ChatMode
    {
        Ask,
        Build,
        Dev
    }
}
