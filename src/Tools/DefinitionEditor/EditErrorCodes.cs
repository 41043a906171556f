/*
 * Error codes for definition editor operations, sorted by comment headings into operation kinds.
 * Each is a public const whose value matches its own name, so a code received as text can be
 * compared with these names directly. Since they are const, the strings are copied into callers
 * when those are compiled, and renaming a value affects them only once they are rebuilt.
 */
using System;

namespace GH_Plugin.InlineChat.Tools.DefinitionEditor
{
    /// <summary>
    /// Centralized error codes for definition editor operations.
    /// </summary>
    public static class EditErrorCodes
    {
        // Component operations
        public const string COMPONENT_NOT_FOUND = "COMPONENT_NOT_FOUND";

        // Instance operations (connection, parameter, metadata)
        public const string INSTANCE_NOT_FOUND = "INSTANCE_NOT_FOUND";
        public const string OPERATION_REF_NOT_FOUND = "OPERATION_REF_NOT_FOUND";
        public const string PARAMETER_NOT_FOUND = "PARAMETER_NOT_FOUND";

        // Connection operations
        public const string CONNECTION_EXISTS = "CONNECTION_EXISTS";
        public const string CONNECTION_INVALID = "CONNECTION_INVALID";

        // Action validation
        public const string INVALID_OPERATION = "INVALID_OPERATION";
        public const string INVALID_GUID = "INVALID_GUID";
        /// <summary>
        /// Listed with the action validation codes rather than in a group of its own.
        /// </summary>
        public const string EXECUTION_ERROR = "EXECUTION_ERROR";
        public const string MISSING_REQUIRED_FIELD = "MISSING_REQUIRED_FIELD";

        // Parameter operations
        public const string NOT_VARIABLE_PARAMETER = "NOT_VARIABLE_PARAMETER";
        public const string CANNOT_ADD_PARAMETER = "CANNOT_ADD_PARAMETER";
        public const string CANNOT_REMOVE_PARAMETER = "CANNOT_REMOVE_PARAMETER";

        // Metadata / property operations
        public const string PROPERTY_APPLY_FAILED = "PROPERTY_APPLY_FAILED";
        /// <summary>
        /// Sits beside PROPERTY_APPLY_FAILED as a separate code, so callers can distinguish the two
        /// outcomes.
        /// </summary>
        public const string PROPERTY_VALUE_INVALID = "PROPERTY_VALUE_INVALID";
    }
}
