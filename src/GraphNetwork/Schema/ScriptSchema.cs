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

    /// <summary>
    /// One script component as it stands on the canvas: its code, its parameters, its wires
    /// and its runtime messages.
    /// </summary>
    public class ScriptComponent
    {
        public string InstanceGuid { get; set; }
        public string SimpleId { get; set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Language { get; set; }
        public string ScriptCode { get; set; }
        public List<ScriptParameterInfo> Inputs { get; set; } = new List<ScriptParameterInfo>();
        public List<ScriptParameterInfo> Outputs { get; set; } = new List<ScriptParameterInfo>();
        /// <summary>Wire strings as on the graph node; references outside the schema end in " [neighbour]".</summary>
        public List<string> IncomingEdges { get; set; } = new List<string>();
        public List<string> OutgoingEdges { get; set; } = new List<string>();
        public bool HasErrors { get; set; }
        public List<string> ErrorMessages { get; set; } = new List<string>();
        public bool HasWarnings { get; set; }
        public List<string> WarningMessages { get; set; } = new List<string>();
    }
}
