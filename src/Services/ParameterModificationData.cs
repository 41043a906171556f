using System;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>
    /// Data structure for a single parameter modification action sent to the backend.
    /// </summary>
    public class ParameterModificationData
    {
        /// <summary>
        /// Action to perform on the parameter.
        /// </summary>
        /// <value>String representing the action.</value>
        public string Action { get; set; }

        /// <summary>
        /// Name of parameter to modify.
        /// </summary>
        /// <value>String representing name of parameter.</value>
        public string Name { get; set; }

        /// <summary>
        /// Kind of parameter to modify ("input" or "output").
        /// </summary>
        /// <value>String representing kind of parameter.</value>
        public string ParameterKind { get; set; }

        /// <summary>
        /// Type of parameter to modify.
        /// </summary>
        /// <value>String representing type of parameter.</value>
        public string TypeHint { get; set; }

        /// <summary>
        /// Access of parameter to modify.
        /// </summary>
        /// <value>String representing access of parameter.</value>
        public string Access { get; set; }

        /// <summary>
        /// Index of parameter to modify.
        /// </summary>
        /// <value>Integer representing index of parameter.</value>
        public int? Index { get; set; }
    }
}
