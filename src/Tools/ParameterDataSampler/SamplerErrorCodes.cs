/*
 * Holds the fixed code strings that a sampler failure can report. Each value is exactly its
 * constant's name, so comparing against the constant or its literal text gives the same result.
 */
namespace GH_Plugin.InlineChat.Tools.ParameterDataSampler
{
    /// <summary>
    /// Error codes returned in failure responses.
    /// </summary>
    public static class SamplerErrorCodes
    {
        public const string INVALID_GUID = "INVALID_GUID";
        public const string INSTANCE_NOT_FOUND = "INSTANCE_NOT_FOUND";
        public const string NOT_A_COMPONENT = "NOT_A_COMPONENT";
        public const string PARAMETER_NOT_FOUND = "PARAMETER_NOT_FOUND";
        public const string MISSING_REQUIRED_FIELD = "MISSING_REQUIRED_FIELD";
        public const string EXECUTION_ERROR = "EXECUTION_ERROR";
    }
}
