using System.Collections.Generic;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Commands.Run
{
    /// <summary>
    /// Top-level JSON shape for `/run clarify`.
    /// A minimal example:
    ///
    /// {
    ///   "context": "Optional preamble shown above the form.",
    ///   "questions": [
    ///     { "id": "q1", "text": "?", "type": "choice",
    ///       "options": [ { "value": "a", "label": "A" }, { "value": "b", "label": "B" } ] },
    ///     { "id": "q2", "text": "?", "type": "text" }
    ///   ]
    /// }
    /// </summary>
    internal sealed class ClarifyInputModel
    {
        [JsonProperty("context")]
        public string Context { get; set; }

        /// <summary>
        /// Null or empty questions are rejected by the handler, not by deserialization.
        /// </summary>
        [JsonProperty("questions")]
        public List<ClarifyQuestionModel> Questions { get; set; }
    }

    internal sealed class ClarifyQuestionModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("options")]
        public List<ClarifyOptionModel> Options { get; set; }

        [JsonProperty("defaultValue")]
        public string DefaultValue { get; set; }

        /// <summary>
        /// Nullable so that an omitted "required" can be told apart from false; the handler treats
        /// missing as true.
        /// </summary>
        [JsonProperty("required")]
        public bool? Required { get; set; }

        [JsonProperty("componentSelectionHint")]
        public string ComponentSelectionHint { get; set; }
    }

    internal sealed class ClarifyOptionModel
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
