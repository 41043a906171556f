using Grasshopper.GUI.Canvas;
using System.Drawing;
using System.Threading.Tasks;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Interface for commands that can be executed from the chat window.
    /// All commands must implement this interface.
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Executes the command with the provided canvas context and optional arguments.
        /// </summary>
        /// <param name="canvas">The Grasshopper canvas where the command will execute</param>
        /// <param name="arguments">Optional arguments/query for the command</param>
        /// <param name="chatLocation">Optional location of where command was triggered in chat window</param>
        /// <returns>A task representing the asynchronous operation</returns>
        Task ExecuteAsync(GH_Canvas canvas, string arguments, PointF? chatLocation);

        /// <summary>
        /// Gets the command name
        /// </summary>
        string CommandName { get; }

        /// <summary>
        /// Indicates whether this command requires backend API access
        /// </summary>
        bool RequiresBackend { get; }

        /// <summary>
        /// Indicates whether this command is currently enabled/available
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Command modifies the definition
        /// </summary>
        bool ModifiesDefinition { get; }
    }
}
