/*
 * Models the JSON reply to a batch of definition edits: batch-level counts and messages plus one
 * OperationResult per operation. Per-operation entries are built through the Succeeded and Failed
 * factories, which fill the success-only or failure-only fields respectively. The batch Success
 * flag is computed rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Tools.DefinitionEditor
{
    /// <summary>
    /// Response model for definition edit operations.
    /// </summary>
    public class DefinitionEditResponse
    {
        /// <summary>True when no operations failed.</summary>
        [JsonProperty("success")]
        public bool Success => FailedOperations == 0;
        
        [JsonProperty("totalOperations")]
        public int TotalOperations { get; set; }
        
        [JsonProperty("successfulOperations")]
        public int SuccessfulOperations { get; set; }
        
        /// <summary>
        /// Only this count feeds the computed Success flag; TotalOperations and
        /// SuccessfulOperations do not affect it.
        /// </summary>
        [JsonProperty("failedOperations")]
        public int FailedOperations { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
        
        [JsonProperty("outputMessage")]
        public string OutputMessage { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }
        
        /// <summary>
        /// Starts as an empty list so callers can add entries without a null check, and it
        /// serializes as an empty array when no operations ran.
        /// </summary>
        [JsonProperty("results")]
        public List<OperationResult> Results { get; set; } = new List<OperationResult>();
    }

    /// <summary>
    /// Result of a single edit operation.
    /// </summary>
    public class OperationResult
    {
        [JsonProperty("operationId")]
        public string OperationId { get; set; }
        
        [JsonProperty("type")]
        public string Type { get; set; }
        
        [JsonProperty("success")]
        public bool Success { get; set; }
        
        [JsonProperty("createdInstanceGuid")]
        public string CreatedInstanceGuid { get; set; }
        
        [JsonProperty("position")]
        public PositionInfo Position { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
        
        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }
        
        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Creates a successful operation result.
        /// </summary>
        public static OperationResult Succeeded(string operationId, string type, string message, 
            Guid? instanceGuid = null, PointF? createdAt = null)
        {
            var result = new OperationResult
            {
                OperationId = operationId,
                Type = type,
                Success = true,
                Message = message
            };
            
            // CreatedInstanceGuid stays null unless a GUID is passed; Guid.ToString() writes the
            // hyphenated form, e.g. 3f2504e0-4f89-11d3-9a0c-0305e82c3301.
            if (instanceGuid.HasValue)
                result.CreatedInstanceGuid = instanceGuid.Value.ToString();
                
            // The PointF is turned into the same PositionInfo model that requests use for
            // positions, so the reported position has the same x/y shape as a request's position.
            if (createdAt.HasValue)
                result.Position = new PositionInfo { X = createdAt.Value.X, Y = createdAt.Value.Y };
                
            return result;
        }

        /// <summary>
        /// Creates a failed operation result.
        /// </summary>
        public static OperationResult Failed(string operationId, string type, string errorCode, string errorMessage)
        {
            // Failure results set ErrorCode and ErrorMessage but leave Message,
            // CreatedInstanceGuid and Position null.
            return new OperationResult
            {
                OperationId = operationId,
                Type = type,
                Success = false,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage
            };
        }
    }
}
