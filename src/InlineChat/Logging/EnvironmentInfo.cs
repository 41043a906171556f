/*
 * Holds host details as plain strings, one per property, serialized under snake_case keys for the
 * environment field of a CommandLogEntry.
 */
using Newtonsoft.Json;

namespace InlineChat.Logging
{
    /// <summary>
    /// Environment information captured at command start
    /// </summary>
    public class EnvironmentInfo
    {
        [JsonProperty("rhino_version")]
        public string RhinoVersion { get; set; }

        [JsonProperty("grasshopper_version")]
        public string GrasshopperVersion { get; set; }

        [JsonProperty("dotnet_runtime")]
        public string DotNetRuntime { get; set; }

        [JsonProperty("os_name")]
        public string OsName { get; set; }

        [JsonProperty("os_version")]
        public string OsVersion { get; set; }

        [JsonProperty("architecture")]
        public string Architecture { get; set; }

        /// <summary>
        /// Every property is a string with no default, so any value that is not filled in remains
        /// null.
        /// </summary>
        [JsonProperty("machine_name")]
        public string MachineName { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }
    }
}
