/*
 * Holds the welcome panel card's title, body text and a labelled link, read from camelCase JSON
 * keys through the JsonProperty attributes.
 */
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Copy for the welcome panel card.
    /// </summary>
    public class WelcomeCardData
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("linkLabel")]
        public string LinkLabel { get; set; }

        [JsonProperty("linkUrl")]
        public string LinkUrl { get; set; }
    }
}
