/*
 * Records one error as strings under snake_case keys: its type, message, stack trace, source and
 * context.
 */
using Newtonsoft.Json;

namespace InlineChat.Logging
{
    /// <summary>
    /// Error information captured during execution
    /// </summary>
    public class ErrorLog
    {
        [JsonProperty("timestamp")]
        public System.DateTime Timestamp { get; set; }

        [JsonProperty("error_type")]
        public string ErrorType { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("stack_trace")]
        public string StackTrace { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("operation_context")]
        public string OperationContext { get; set; }

        /// <summary>
        /// Has the same type as its parent, so inner errors nest to any depth, and a null value
        /// ends the chain.
        /// </summary>
        [JsonProperty("inner_exception")]
        public ErrorLog InnerException { get; set; }
    }
}
