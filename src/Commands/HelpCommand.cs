/*
 * Displays a fixed help text in a canvas panel at the chat location without contacting the
 * backend. The current selection is stored before the panel is built. The finally block restores
 * that selection and logs the end as "completed", even if panel creation throws.
 */
using System;
using System.Threading.Tasks;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Commands.Utilities;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Handles the help command
    /// </summary>
    public class HelpCommand : CommandBase
    {
        public HelpCommand(CommandContext context) : base(context) { }

        public override string CommandName => "help";
        public override bool RequiresBackend => false; // Help works offline

        public override async Task ExecuteAsync(GH_Canvas canvas, string arguments, PointF? chatLocation)
        {
            GH_Document document = canvas.Document;
            Context.Document = document;
            StoreCurrentSelection(document);
            LogCommandStart(arguments);

            try
            {
                // The text is a constant built with \r\n line breaks, so the help output never
                // depends on the arguments, the selection or the document.
                string message = "Welcome to Ant\r\n\r\n" +
                    "Ant brings AI power to Grasshopper in your workflow.\r\n" +
                    "For detailed guides, tutorials, and examples visit: https://docs.example/\r\n\r\n" +
                    "GETTING STARTED\r\n\r\n" +
                    "1. In the Ant tab on the Grasshopper ribbon, find the 'Login / Signup' component\r\n" +
                    "2. Drag it onto the canvas to open the login dialog\r\n" +
                    "3. Enter your email and verify with the OTP sent to you\r\n\r\n" +
                    "You're now ready to use Ant!\r\n\r\n" +
                    "HOW TO USE\r\n\r\n" +
                    "1. Select components on the canvas\r\n" +
                    "   (This is optional. Selection provides context for AI)\r\n" +
                    "2. Open command panel: Double Shift or the Ant widget\r\n" +
                    "3. Type a prompt e.g. \"Create a grid\", \"Explain this part\" etc.\r\n\r\n" +
                    "SLASH COMMANDS\r\n\r\n" +
                    "In addition to general prompting, you can also use a slash command to perform a specific action:\r\n\r\n" +
                    "/edit <prompt>\r\n" +
                    "  Use AI to create and edit Grasshopper definitions\r\n" +
                    "  E.g. \"/edit Create a definition that generates a 10x10 grid of points\"\r\n\r\n" +
                    "/ask <prompt>\r\n" +
                    "  Ask AI questions with context from selected components\r\n" +
                    "  E.g. \"/ask Why are my points clustered in this area?\"\r\n\r\n" +
                    "/explain <prompt>\r\n" +
                    "  Get AI explanation of selected components\r\n" +
                    "  E.g. \"/explain Explain this part of my definition\"\r\n\r\n" +
                    "/script <prompt>\r\n" +
                    "  Generate code for a selected script component\r\n" +
                    "  E.g. \"/script Create a C# script that generates a 10x10 grid of points\"\r\n\r\n" +
                    "/feedback <message>\r\n" +
                    "  Send feedback about the plugin\r\n" +
                    "  E.g. \"/feedback I love this plugin!\"\r\n\r\n" +
                    "/help\r\n" +
                    "  Show this help menu\r\n" +
                    "  \r\n" +
                    "COMMAND PANEL\r\n\r\n" +
                    "Double Shift    Open panel\r\n" +
                    "Arrow Keys      Navigate suggestions\r\n" +
                    "Tab             Select suggestion\r\n" +
                    "Enter           Execute command\r\n" +
                    "Esc             Close panel";

                // Context.CurrentCommand is passed through as it is, so the panel is tagged with
                // whatever command name the context currently holds.
                CommandUtilities.CreatePanelWithMessage(canvas, message, "Ant Help", chatLocation, Context.CurrentCommand);
                // This await keeps the method asynchronous to match the base signature, but it
                // completes at once, so the whole command runs synchronously.
                await Task.CompletedTask;
            }
            finally
            {
                // This runs whether or not the panel was created; any exception still propagates
                // after the selection is restored and the end is logged.
                RestoreSelection(document);
                LogCommandEnd("completed");
            }
        }
    }
}
