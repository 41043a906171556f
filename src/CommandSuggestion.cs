/*
 * Holds a command string and its description as a settable pair, and formats them as one display
 * line.
 */
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GH_Plugin.InlineChat
{
    /// <summary>
    /// Represents a command suggestion with its description
    /// </summary>
    public class CommandSuggestion
    {
        public string Command { get; set; }
        public string Description { get; set; }

        public CommandSuggestion(string command, string description)
        {
            Command = command;
            Description = description;
        }

        public override string ToString()
        {
            // Joins the parts with " - ", so "/ask" and "General chat" give "/ask - General chat";
            // a null part becomes empty text.
            return $"{Command} - {Description}";
        }
    }
}
