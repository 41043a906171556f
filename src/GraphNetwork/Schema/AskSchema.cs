using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.GraphNetwork.Schema
{
    /// <summary>
    /// Schema for the "ask" tool.  An "ask" query is a question against the
    /// Grasshopper graph — does X exist?  Is Y wired to Z?  Which groups contain
    /// scripts?  The schema lists the components and groups needed to answer
    /// such graph-shape questions.
    /// </summary>
    public class AskSchema
    {
        /// <summary>
        /// Both lists start empty, never null, so a question about an empty canvas still finds both
        /// arrays.
        /// </summary>
        public List<AskComponent> Components { get; set; } = new List<AskComponent>();
        public List<AskGroup> Groups { get; set; } = new List<AskGroup>();
    }

    public class AskComponent
    {
        public string Name { get; set; }
        public string SimpleId { get; set; }
        public List<string> IncomingEdges { get; set; } = new List<string>();
    }

    public class AskGroup
    {
        public string Name { get; set; }
        public string SimpleId { get; set; }
        public List<string> ChildNodeIds { get; set; } = new List<string>();
        public List<string> ChildGroupIds { get; set; } = new List<string>();
    }
}
