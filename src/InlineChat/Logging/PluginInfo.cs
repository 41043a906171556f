using Newtonsoft.Json;

namespace InlineChat.Logging
{
    /// <summary>
    /// Plugin version and build information
    /// </summary>
    public class PluginInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("assembly_version")]
        public string AssemblyVersion { get; set; }

        /// <summary>
        /// Free text, expected to hold Debug or Release.
        /// </summary>
        [JsonProperty("build_configuration")]
        public string BuildConfiguration { get; set; } // Debug or Release
    }
}
