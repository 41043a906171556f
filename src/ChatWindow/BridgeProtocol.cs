using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Envelope for the upgraded JS↔C# bridge. Wire format (single channel, single JSON string):
    ///   { "type":"&lt;operation&gt;", "id":"&lt;requestId?&gt;", "kind":"notify"|"request", "payload": &lt;any&gt; }
    /// "notify" envelopes are fire-and-forget; "request" envelopes carry an id and the C# side
    /// answers by injecting a matching response (see <see cref="BridgeProtocol.BuildResolve"/>).
    /// </summary>
    public sealed class BridgeEnvelope
    {
        /// <summary>
        /// These names make up the wire format, and the JS side must use exactly the same keys.
        /// </summary>
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("payload")] public JToken Payload { get; set; }

        /// <summary>True when this envelope expects a C#-side response keyed by Id.</summary>
        public bool IsRequest => !string.IsNullOrEmpty(Id) && string.Equals(Kind, "request", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Raw JSON for the payload, ready to hand to a C# handler.
        /// </summary>
        public string PayloadJson => Payload == null || Payload.Type == JTokenType.Null ? null : JsonConvert.SerializeObject(Payload);
    }

    /// <summary>
    /// Helpers for building/parsing the upgraded bridge protocol and for producing the
    /// JavaScript snippets the C# side injects to deliver messages / resolve requests.
    /// </summary>
    public static class BridgeProtocol
    {
        /// <summary>
        /// Decodes a JSON string posted from JS into an envelope, or null when it isn't a
        /// well-formed envelope.
        /// </summary>
        public static BridgeEnvelope TryDecode(string json)
        {
            // Never throws. Malformed JSON, or an envelope with no type, comes back as null, so
            // callers only need one null check.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var env = JsonConvert.DeserializeObject<BridgeEnvelope>(json);
                return env != null && !string.IsNullOrEmpty(env.Type) ? env : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// JS snippet that dispatches a notification envelope into the page's window.ant pump.
        /// </summary>
        public static string BuildDispatch(string type, string payloadJson)
        {
            // Both values are serialised as JSON string literals, which quotes and escapes them
            // before they go into the script. The payload arrives in JS as a string and not as an
            // object.
            var t = JsonConvert.SerializeObject(type ?? "");
            var payload = JsonConvert.SerializeObject(payloadJson ?? "");
            return "window.ant&&window.ant.dispatch(" + t + "," + payload + ");";
        }

        /// <summary>
        /// JS snippet that resolves a pending C# request (keyed by id) with a result JSON string.
        /// </summary>
        public static string BuildResolve(string id, string json)
        {
            // A null id or result is sent as "". The window.ant&& guard turns the call into a
            // no-op if the page has not set up its pump yet.
            var i = JsonConvert.SerializeObject(id ?? "");
            var j = JsonConvert.SerializeObject(json ?? "");
            return "window.ant&&window.ant.resolve(" + i + "," + j + ");";
        }
    }
}
