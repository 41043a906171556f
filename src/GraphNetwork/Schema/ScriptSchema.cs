using System.Collections.Generic;

namespace GH_Plugin.InlineChat.GraphNetwork.Schema
{
    /// <summary>
    /// Schema for the "script" tool.  Lists the script components of the canvas.
    /// </summary>
    public class ScriptSchema
    {
        /// <summary>
        /// Starts empty, never null, so a canvas with no scripts gives an empty list.
        /// </summary>
        public List<ScriptComponent> Components { get; set; } = new List<ScriptComponent>();
    }
}
