using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.GraphNetwork.Schema
{
    // Orchestrated script schema for combined definition representation and script components
    public class ScriptOrchestrateSchema
    {
        /// <summary>
        /// The JSON names "definition" and "scriptComponents" are the wire contract with the AI, so
        /// renaming the properties is fine but changing these strings is not.
        /// </summary>
        [JsonProperty("definition")]
        public CompressedEditSchema Definition { get; set; }

        [JsonProperty("scriptComponents")]
        public ScriptSchema ScriptComponents { get; set; }
    }
}
