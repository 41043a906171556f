using System;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Shared validation utility for mapper classes to ensure type safety and consistent error handling.
    /// </summary>
    public static class MapperValidation
    {
        public const string NA_VALUE = "N/A";

        /// <summary>
        /// Validates an object against expected types for a mapper method.
        /// </summary>
        /// <param name="obj">The object to validate</param>
        /// <param name="mapperName">Name of the mapper class (e.g., "ComponentMapper")</param>
        /// <param name="methodName">Name of the method being validated</param>
        /// <param name="allowedTypes">List of types the object should be assignable from</param>
        /// <returns>True if validation passes, false otherwise</returns>
        public static bool Validate(object obj, string mapperName, string methodName, params Type[] allowedTypes)
        {
            // Null is rejected first so the later GetType call cannot throw.
            if (obj == null)
            {
                DevelopmentLogger.LogWarning(mapperName, methodName, 
                    "Null object passed to mapper method");
                return false;
            }

            // An empty type list fails validation rather than accepting any object.
            if (allowedTypes == null || allowedTypes.Length == 0)
            {
                DevelopmentLogger.LogWarning(mapperName, methodName, 
                    "No allowed types specified for validation");
                return false;
            }

            var objType = obj.GetType();
            
            foreach (var allowedType in allowedTypes)
            {
                // Checks assignability of the runtime type, so derived types and implementers of
                // an allowed interface pass.
                if (allowedType.IsAssignableFrom(objType))
                {
                    return true;
                }
            }

            // Example: with GH_Group and GH_Document allowed, the warning reads "Expected GH_Group
            // or GH_Document".
            var expectedTypes = allowedTypes.Length == 1 
                ? allowedTypes[0].Name 
                : string.Join(" or ", Array.ConvertAll(allowedTypes, t => t.Name));

            DevelopmentLogger.LogWarning(mapperName, methodName, 
                $"Type mismatch: Expected {expectedTypes}, got {objType.Name}");
            return false;
        }

        /// <summary>
        /// Validates an object against a single expected type.
        /// </summary>
        public static bool Validate(object obj, string mapperName, string methodName, Type allowedType)
        {
            // Wraps the single type in an array, so a null allowedType gives a one-element array
            // holding null, not a null array.
            return Validate(obj, mapperName, methodName, new[] { allowedType });
        }
    }
}
