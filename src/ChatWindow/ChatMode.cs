namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Chat mode selector: Ask, Build, Dev, Edit or Script.
    /// </summary>
    public enum ChatMode
    {
        Ask,
        Build,
        Dev,
        Edit,
        Script
    }
}
