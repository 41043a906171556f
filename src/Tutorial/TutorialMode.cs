namespace GH_Plugin.InlineChat.Tutorial
{
    /// <summary>
    /// Defines the available tutorial modes.
    /// </summary>
    public enum TutorialMode
    {
        /// <summary>
        /// No tutorial active.
        /// </summary>
        None,

        /// <summary>
        /// Hexagon creation tutorial - shows /edit command usage.
        /// </summary>
        Hexagon,

        /// <summary>
        /// Script generation tutorial - shows /script command usage.
        /// </summary>
        Script,

        /// <summary>
        /// Explanation tutorial - shows /explain command usage.
        /// </summary>
        Explain,

        /// <summary>
        /// Ask tutorial - shows /ask command usage.
        /// </summary>
        Ask
    }
}
