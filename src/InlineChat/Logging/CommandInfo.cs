using Newtonsoft.Json;

namespace InlineChat.Logging
{
    /// <summary>
    /// Information about the executed command
    /// </summary>
    public class CommandInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("raw_input")]
        public string RawInput { get; set; } // Raw input as typed by user

        /// <summary>
        /// Arguments are stored as one string, not a structured object, so consumers must parse
        /// them themselves.
        /// </summary>
        [JsonProperty("parsed_arguments")]
        public string ParsedArguments { get; set; } // Parsed command arguments

        [JsonProperty("user_prompt")]
        public string UserPrompt { get; set; } // User's actual prompt (for AI commands)

        /// <summary>
        /// StartTime is always set, while EndTime stays null until the command finishes, which
        /// marks a command still running or cut short.
        /// </summary>
        [JsonProperty("start_time")]
        public System.DateTime StartTime { get; set; }

        [JsonProperty("end_time")]
        public System.DateTime? EndTime { get; set; }
    }
}
