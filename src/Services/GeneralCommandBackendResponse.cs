using System;
using System.Net.Http;
using System.Net.Http.Headers;
using GH_Plugin.InlineChat.Commands;
using GH_Plugin.InlineChat.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Backend response for general command.
    /// </summary>
    public class GeneralCommandBackendResponse
    {
        /// <summary>
        /// Whether the backend operation was successful.
        /// </summary>
        /// <value>Boolean representing success status.</value>
        public bool Success { get; set; }

        /// <summary>
        /// Whether the request was safe to execute.
        /// </summary>
        /// <value>Boolean representing safety status.</value>
        public bool IsSafe { get; set; }

        /// <summary>
        /// Whether the request was classified.
        /// </summary>
        /// <value>Boolean representing classification status.</value>
        public bool IsClassified { get; set; }

        /// <summary>
        /// Name of command that request was classified as.
        /// </summary>
        /// <value>String representing classified command.</value>
        public string ClassifiedCommand { get; set; }
        
        /// <summary>
        /// Error message if operation failed.
        /// </summary>
        /// <value>String representing error message.</value>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// User-friendly message to display.
        /// </summary>
        /// <value>String representing user message.</value>
        public string UserMessage { get; set; }

        /// <summary>
        /// Whether error is authentication error.
        /// </summary>
        /// <value>Boolean representing authentication error status.</value>
        public bool IsAuthenticationError { get; set; }

        /// <summary>
        /// Whether error is rate limit error.
        /// </summary>
        /// <value>Boolean representing rate limit error status.</value>
        public bool IsRateLimited { get; set; }
    }
}
