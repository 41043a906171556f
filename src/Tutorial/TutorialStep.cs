namespace GH_Plugin.InlineChat.Tutorial
{
    /// <summary>
    /// Defines the steps in the tutorial flow.
    /// </summary>
    public enum TutorialStep
    {
        /// <summary>
        /// Tutorial has not started yet.
        /// </summary>
        NotStarted,

        /// <summary>
        /// Waiting for user to press Shift+/ to open command panel.
        /// </summary>
        WaitingForShiftSlash,

        /// <summary>
        /// Waiting for user to type the hexagon creation command.
        /// </summary>
        WaitingForHexagonCommand,

        /// <summary>
        /// Waiting for user to type the move command.
        /// </summary>
        WaitingForMoveCommand,

        /// <summary>
        /// Waiting for user to type the script command for /script tutorial.
        /// </summary>
        WaitingForScriptCommand,

        /// <summary>
        /// Waiting for user to enter the /explain command.
        /// </summary>
        WaitingForExplainCommand,

        /// <summary>
        /// Waiting for user to enter the /ask command.
        /// </summary>
        WaitingForAskCommand,

        /// <summary>
        /// Tutorial is complete - /script or /edit command received.
        /// </summary>
        Complete
    }
}
