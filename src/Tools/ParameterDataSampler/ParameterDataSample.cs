using System.Collections.Generic;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Tools.ParameterDataSampler
{
    /// <summary>
    /// Wire format of a parameter data sampling request.
    /// </summary>
    public class ParameterDataSampleRequest
    {
        [JsonProperty("requests")]
        public List<ParameterSampleQuery> Requests { get; set; } = new List<ParameterSampleQuery>();
    }

    /// <summary>One query = one parameter to sample. The requestId lets the response be
    /// matched back.</summary>
    public class ParameterSampleQuery
    {
        [JsonProperty("requestId")]
        public string RequestId { get; set; }

        [JsonProperty("componentInstanceGuid")]
        public string ComponentInstanceGuid { get; set; }

        [JsonProperty("parameterName")]
        public string ParameterName { get; set; }

        /// <summary>
        /// When this is set, it takes precedence over parameterName. It is zero-based within the
        /// chosen input or output list.
        /// </summary>
        [JsonProperty("parameterIndex")]
        public int? ParameterIndex { get; set; }

        /// <summary>True = walk OutputParams; false = walk InputParams.</summary>
        [JsonProperty("isOutput")]
        public bool IsOutput { get; set; }
    }

    public class ParameterDataSampleResponse
    {
        [JsonProperty("totalRequests")]
        public int TotalRequests { get; set; }

        [JsonProperty("successfulRequests")]
        public int SuccessfulRequests { get; set; }

        [JsonProperty("failedRequests")]
        public int FailedRequests { get; set; }

        [JsonProperty("decimalPlaces")]
        public int DecimalPlaces { get; set; }

        [JsonProperty("results")]
        public List<ParameterSampleResult> Results { get; set; } = new List<ParameterSampleResult>();
    }

    public class ParameterSampleResult
    {
        // Echoes the caller's requestId.
        [JsonProperty("requestId")]
        public string RequestId { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }

        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        [JsonProperty("componentInstanceGuid")]
        public string ComponentInstanceGuid { get; set; }

        [JsonProperty("parameterName")]
        public string ParameterName { get; set; }

        [JsonProperty("parameterNickname")]
        public string ParameterNickname { get; set; }

        /// <summary>
        /// This is -1 only on failures that happen before a parameter is resolved. A param node
        /// reports 0.
        /// </summary>
        [JsonProperty("parameterIndex")]
        public int ParameterIndex { get; set; }

        [JsonProperty("isOutput")]
        public bool IsOutput { get; set; }

        /// <summary>"volatile" (live solution data) or "persistent" (user-set value).
        /// "none" means neither had paths — NoPaths is true.</summary>
        [JsonProperty("dataSource")]
        public string DataSource { get; set; }

        /// <summary>
        /// This counts all paths in the tree, while sampledPaths holds at most three of them.
        /// </summary>
        [JsonProperty("totalPaths")]
        public int TotalPaths { get; set; }

        [JsonProperty("noPaths")]
        public bool NoPaths { get; set; }

        [JsonProperty("sampledPaths")]
        public List<SampledPath> SampledPaths { get; set; } = new List<SampledPath>();
    }

    public class SampledPath
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// This is the path's position in the full path list, so gaps show which paths were
        /// skipped.
        /// </summary>
        [JsonProperty("pathIndex")]
        public int PathIndex { get; set; }

        /// <summary>
        /// This is the branch's full item count before sampling.
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("sampledItems")]
        public List<SampledItem> SampledItems { get; set; } = new List<SampledItem>();
    }

    public class SampledItem
    {
        /// <summary>
        /// This is the item's index within its branch before sampling.
        /// </summary>
        [JsonProperty("index")]
        public int Index { get; set; }

        /// <summary>Grasshopper kind name — "Number",
        /// "Boolean", "Point", "Vector", "Colour", "Line", "Arc", "Circle",
        /// "Polyline", "Curve", "Surface", "Brep", "Mesh", "Domain", "Plane",
        /// "Box", "String", "Integer", or the item's own type name.</summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>Flat JSON for scalars, points, vectors and colours; the display
        /// text for other types.</summary>
        [JsonProperty("value")]
        public object Value { get; set; }

        /// <summary>Additional geometry details for supported geometry types;
        /// omitted when null.</summary>
        [JsonProperty("info", NullValueHandling = NullValueHandling.Ignore)]
        public IDictionary<string, object> Info { get; set; }
    }
}
