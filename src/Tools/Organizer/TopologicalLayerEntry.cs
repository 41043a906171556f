using System;

namespace GH_Plugin.InlineChat.Tools.Organizer
{
    /// <summary>
    /// One entry in the topological layering result — pairs a component's
    /// InstanceGuid with its assigned layer index.
    /// </summary>
    public sealed class TopologicalLayerEntry
    {
        /// <summary>
        /// This identifies the component on the canvas, and the NickName is given alongside it only
        /// for display.
        /// </summary>
        public Guid InstanceGuid { get; set; }

        /// <summary>Display name of the component.</summary>
        public string NickName { get; set; }

        /// <summary>Layer index assigned to the component.</summary>
        public int LayerIndex { get; set; }
    }
}
