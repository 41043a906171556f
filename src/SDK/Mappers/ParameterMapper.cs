using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GH_Plugin.InlineChat.SDK.Core;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Maps IGH_Param properties for AI interpretation.
    /// </summary>
    public class ParameterMapper
    {
        private const string MAPPER_NAME = "ParameterMapper";
        private static readonly Type[] VALID_TYPES = new Type[] { typeof(IGH_Param) };
        
        /// <summary>
        /// Gets the parameter name (never null).
        /// </summary>
        /// <param name="param">The parameter to get the name from</param>
        /// <returns>The parameter name, or "N/A" if input is invalid</returns>
        public static string GetName(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetName", VALID_TYPES))
                return "N/A";
            
            // The null-conditional keeps the result non-null even if validation lets a null
            // parameter through; an unset name becomes an empty string, distinct from "N/A" for
            // rejected input.
            return param?.Name ?? string.Empty;
        }
        
        /// <summary>
        /// Gets the parameter nickname (never null).
        /// </summary>
        /// <param name="param">The parameter to get the nickname from</param>
        /// <returns>The parameter nickname, or "N/A" if input is invalid</returns>
        public static string GetNickName(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetNickName", VALID_TYPES))
                return "N/A";
            
            return param?.NickName ?? string.Empty;
        }
        
        /// <summary>
        /// Gets the parameter description (never null).
        /// </summary>
        /// <param name="param">The parameter to get the description from</param>
        /// <returns>The parameter description, or "N/A" if input is invalid</returns>
        public static string GetDescription(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetDescription", VALID_TYPES))
                return "N/A";
            
            return param?.Description ?? string.Empty;
        }
        
        /// <summary>
        /// Gets the parameter access level.
        /// </summary>
        /// <param name="param">The parameter to get the access level from</param>
        /// <returns>Access level as string: "item", "list", "tree", or "unknown"</returns>
        public static string GetAccess(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetAccess", VALID_TYPES))
                return "unknown";
            
            var access = param?.Access;
            // Access is nullable only because of the null-conditional; any enum value outside the
            // three handled cases falls through to "unknown".
            if (access.HasValue)
            {
                switch (access.Value)
                {
                    case GH_ParamAccess.item:
                        return "item";
                    case GH_ParamAccess.list:
                        return "list";
                    case GH_ParamAccess.tree:
                        return "tree";
                }
            }
            
            return "unknown";
        }
        
        /// <summary>
        /// Gets comprehensive type information combining access, properties, and Rhino data type.
        /// </summary>
        /// <param name="param">The parameter to get the type information from</param>
        /// <returns>Comprehensive type information string</returns>
        public static string GetComprehensiveTypeInfo(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetComprehensiveTypeInfo", VALID_TYPES))
                return "N/A";
            
            // Reached only if validation accepts null; "Unknown" then differs from the "N/A"
            // returned for rejected input.
            if (param == null)
                return "Unknown";
                
            // Get the Rhino data type
            string rhinoType = GetRhinoDataType(param);
            string access = GetAccess(param);
            
            // If we couldn't determine the type, return N/A
            if (rhinoType == "N/A" || access == "N/A")
            {
                return "N/A";
            }
            
            // Get the runtime type if available
            Type type = param.Type;
            // The geometry suffix depends on the declared runtime type only, not on the stored
            // data, so a generic parameter holding curves gets no " (Geometry)".
            bool isGeometry = type != null && typeof(Rhino.Geometry.GeometryBase).IsAssignableFrom(type);
            
            // Build the comprehensive type information
            string typeInfo = rhinoType ?? "";
            
            // Add access indication
            if (access != "item")
            {
                typeInfo = $"{access}<{rhinoType}>";
            }
            
            // If the type is geometry, indicate it
            if (isGeometry)
            {
                typeInfo += " (Geometry)";
            }

            return typeInfo;
        }
        
        /// <summary>
        /// Gets whether the parameter is optional.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>True if optional, false otherwise</returns>
        public static bool IsOptional(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "IsOptional", VALID_TYPES))
                return false;

            if (param == null)
                return false;
                
            return param.Optional;
        }
        
        /// <summary>
        /// Sets whether the parameter is optional (real setter).
        /// </summary>
        /// <param name="param">The parameter to set</param>
        /// <param name="optional">True to make optional, false to make required</param>
        public static void SetOptional(IGH_Param param, bool optional)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "SetOptional", VALID_TYPES))
                return;

            if (param != null)
                param.Optional = optional;
        }
        
        /// <summary>
        /// Gets the parameter's type information.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>The parameter's type, or null if not available</returns>
        public static Type? GetType(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetType", VALID_TYPES))
                return null;

            if (param == null)
                return null;
                
            return param.Type;
        }
        
        /// <summary>
        /// Gets the parameter's Rhino.Geometry type if it's a geometry parameter.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>The Rhino.Geometry type name, or appropriate type name if not geometry</returns>
        public static string GetRhinoDataType(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetRhinoDataType", VALID_TYPES))
                return "N/A";
            
            if (param == null)
                return "Unknown";

            // Resolution order is fixed: a Rhino.Geometry runtime type first, then the first
            // non-null item of volatile data, then of persistent data, then the declared TypeName,
            // then the class name. Reordering changes which name callers see for the same
            // parameter. Any exception yields "Unknown" rather than propagating.
            try
            {
                // First try the direct Type property
                Type? type = param.Type;
                if (type != null)
                {
                    // Check if it's a Rhino.Geometry type
                    if (type.Namespace?.StartsWith("Rhino.Geometry") == true)
                    {
                        return type.Name;
                    }
                }
                
                // Try to get type from VolatileData
                var volatileData = param.VolatileData;
                if (volatileData != null && volatileData.PathCount > 0)
                {
                    // Only branch 0 is inspected, and within it only the first non-null item, so a
                    // tree whose first branch is empty or all null falls through to persistent
                    // data even when later branches hold values.
                    var branch = volatileData.get_Branch(0);
                    if (branch != null)
                    {
                        var items = branch.Cast<object>();
                        var firstItem = items.FirstOrDefault(d => d != null);
                        if (firstItem != null)
                        {
                            if (firstItem is IGH_Goo goo)
                            {
                                // First try to get the script variable type
                                var variable = goo.ScriptVariable();
                                if (variable != null)
                                {
                                    return variable.GetType().Name;
                                }
                                
                                // If no script variable, try to get the type name from the goo itself
                                if (!string.IsNullOrEmpty(goo.TypeName))
                                {
                                    return goo.TypeName;
                                }
                                
                                return goo.GetType().Name;
                            }
                            
                            return firstItem.GetType().Name;
                        }
                    }
                }
                
                // Next try to get type from PersistentData
                var persistentData = GetPersistentData(param);
                if (persistentData != null && persistentData.PathCount > 0)
                {
                    var branch = persistentData.get_Branch(0);
                    if (branch != null)
                    {
                        var items = branch.Cast<object>();
                        var firstItem = items.FirstOrDefault(d => d != null);
                        if (firstItem != null)
                        {
                            if (firstItem is IGH_Goo goo)
                            {
                                // First try to get the script variable type
                                var variable = goo.ScriptVariable();
                                if (variable != null)
                                {
                                    return variable.GetType().Name;
                                }
                                
                                // If no script variable, try to get the type name from the goo itself
                                if (!string.IsNullOrEmpty(goo.TypeName))
                                {
                                    return goo.TypeName;
                                }
                                
                                return goo.GetType().Name;
                            }
                            
                            return firstItem.GetType().Name;
                        }
                    }
                }
                
                // Fallback to TypeName property
                string? typeName = param.TypeName;
                if (!string.IsNullOrEmpty(typeName))
                {
                    return typeName;
                }
                
                // Last resort - use the current type name
                string currentTypeName = param.GetType().Name;
                // Last-resort name trimming: a class named Param_Curve gives "Curve" (Substring(6)
                // drops the six characters of "Param_"), and a class name containing "Parameter"
                // has every occurrence removed, so GenericParameter gives "Generic".
                if (currentTypeName.StartsWith("Param_"))
                {
                    // Same trimming as GetRhinoDataType; keep the two in step so declared and
                    // resolved names match.
                    return currentTypeName.Substring(6);
                }
                if (currentTypeName.Contains("Parameter"))
                {
                    return currentTypeName.Replace("Parameter", "");
                }
                
                return currentTypeName;
            }
            catch (System.Exception)
            {
                return "Unknown";
            }
        }
        
        /// <summary>
        /// Gets the script component conversion type hint if available.
        /// This is specifically for script components where the converter knows
        /// the expected type beyond what's declared.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>The converter type name, or null if not available</returns>
        public static string? GetTypeHint(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetTypeHint", VALID_TYPES))
                return null;

            if (param == null)
                return null;

            try
            {
                // Check if this parameter is part of a script component
                var docObject = param.Attributes?.GetTopLevel?.DocObject as IGH_Component;
                if (docObject == null)
                    return null;

                // Use the shared script component validation
                if (!ScriptMapper.IsScriptComponent(docObject))
                    return null;
                
                // Access the converter directly for script components
                var converterField = param.GetType().GetField("_converter", 
                    System.Reflection.BindingFlags.NonPublic | 
                    System.Reflection.BindingFlags.Instance);
                
                if (converterField != null)
                {
                    var converter = converterField.GetValue(param);
                    if (converter != null)
                    {
                        // Access the TypeName property dynamically
                        dynamic dynamicConverter = converter;
                        string? converterType = dynamicConverter.TypeName;
                        if (!string.IsNullOrEmpty(converterType))
                        {
                            return converterType;
                        }
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        
        /// <summary>
        /// Gets the declared type name from the parameter's declaration.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>The declared type name, or null if not available</returns>
        public static string? GetDeclaredTypeName(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetDeclaredTypeName", VALID_TYPES))
                return null;
            
            if (param == null)
                return null;
                
            try
            {
                // Try to get the type from the Type property first
                Type? type = param.Type;
                // Mirrors GetRhinoDataType but skips stored data, so it reports what the parameter
                // declares rather than what it currently holds.
                if (type != null)
                {
                    // Check if it's a Rhino.Geometry type
                    if (type.Namespace?.StartsWith("Rhino.Geometry") == true)
                    {
                        return type.Name;
                    }
                }
                
                // Fallback to TypeName property
                string? typeName = param.TypeName;
                if (!string.IsNullOrEmpty(typeName))
                {
                    return typeName;
                }
                
                // Last resort - use the current type name
                string currentTypeName = param.GetType().Name;
                if (currentTypeName.StartsWith("Param_"))
                {
                    return currentTypeName.Substring(6);
                }
                if (currentTypeName.Contains("Parameter"))
                {
                    return currentTypeName.Replace("Parameter", "");
                }
                
                return currentTypeName;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Gets just the volatile data type name from the parameter.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>The volatile data type name, or null if not available</returns>
        public static string? GetVolatileDataTypeName(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetVolatileDataTypeName", VALID_TYPES))
                return null;

            if (param == null)
                return null;
                
            try 
            {
                // Try to get the type from the actual volatile data
                var volatileData = param.VolatileData;
                if (volatileData == null || volatileData.PathCount == 0)
                    return null;
                        
                var branch = volatileData.get_Branch(0);
                if (branch == null)
                    return null;

                var items = branch.Cast<object>();
                var firstItem = items.FirstOrDefault(d => d != null);
                if (firstItem == null)
                    return null;
                
                // If it's a Goo type, get the script variable type
                if (firstItem is IGH_Goo goo)
                {
                    var variable = goo.ScriptVariable();
                    // Unlike GetRhinoDataType, an empty but non-null goo.TypeName is returned as
                    // is, because ?? only falls through on null.
                    return variable?.GetType().Name ?? goo.TypeName ?? goo.GetType().Name;
                }
                
                return firstItem.GetType().Name;
            } 
            catch 
            {
                return null;
            }
        }
        
        /// <summary>
        /// Gets the sources for this parameter.
        /// </summary>
        /// <param name="param">The parameter to get sources from</param>
        /// <returns>List of source parameters</returns>
        public static List<IGH_Param> GetSources(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetSources", VALID_TYPES))
                return new List<IGH_Param>();

            if (param?.Sources == null)
                return new List<IGH_Param>();
                
            return param.Sources.ToList();
        }
        
        /// <summary>
        /// Gets the recipients for this parameter.
        /// </summary>
        /// <param name="param">The parameter to get recipients from</param>
        /// <returns>List of recipient parameters</returns>
        public static List<IGH_Param> GetRecipients(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetRecipients", VALID_TYPES))
                return new List<IGH_Param>();

            if (param?.Recipients == null)
                return new List<IGH_Param>();
                
            return param.Recipients.ToList();
        }
        
        /// <summary>
        /// Checks if the parameter has any connections.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>True if connected, false otherwise</returns>
        public static bool IsConnected(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "IsConnected", VALID_TYPES))
                return false;

            if (param == null)
                return false;
                
            // A null Sources or Recipients list makes its comparison false rather than throwing,
            // so it counts as not connected on that side.
            return (param.Sources?.Count > 0) || (param.Recipients?.Count > 0);
        }
        
        /// <summary>
        /// Gets the volatile data structure from this parameter.
        /// </summary>
        /// <param name="param">The parameter to get data from</param>
        /// <returns>The volatile data structure, or null if not available</returns>
        public static IGH_Structure? GetVolatileData(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetVolatileData", VALID_TYPES))
                return null;

            // The value is resolved by property path name, so renaming the target property would
            // silently yield null instead of a compile error.
            return PropertyPathResolver.GetNestedValue<Grasshopper.Kernel.Data.IGH_Structure>(param, "VolatileData");
        }
        
        /// <summary>
        /// Gets the persistent data structure from this parameter.
        /// </summary>
        /// <param name="param">The parameter to get data from</param>
        /// <returns>The persistent data structure, or null if not available</returns>
        public static IGH_Structure? GetPersistentData(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetPersistentData", VALID_TYPES))
                return null;

            return PropertyPathResolver.GetNestedValue<Grasshopper.Kernel.Data.IGH_Structure>(param, "PersistentData");
        }
        
        /// <summary>
        /// Checks if the parameter has any data.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>True if has data, false otherwise</returns>
        public static bool HasData(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "HasData", VALID_TYPES))
                return false;

            if (param == null)
                return false;
                
            var volatileData = GetVolatileData(param);
            var persistentData = GetPersistentData(param);
            
            // True when either store has items; volatile data is the solved output and persistent
            // data is what is stored on the parameter itself.
            return (volatileData?.DataCount > 0) || (persistentData?.DataCount > 0);
        }
        
        /// <summary>
        /// Checks if the parameter has volatile data.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>True if has volatile data, false otherwise</returns>
        public static bool HasVolatileData(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "HasVolatileData", VALID_TYPES))
                return false;

            if (param == null)
                return false;
                
            var volatileData = GetVolatileData(param);
            return (volatileData?.DataCount ?? 0) > 0;
        }
        
        /// <summary>
        /// Checks if the parameter has persistent data.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>True if has persistent data, false otherwise</returns>
        public static bool HasPersistentData(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "HasPersistentData", VALID_TYPES))
                return false;

            if (param == null)
                return false;
                
            var persistentData = GetPersistentData(param);
            return (persistentData?.DataCount ?? 0) > 0;
        }
        
        /// <summary>
        /// Gets the total number of data items.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>Total data count, or -1 if not available</returns>
        public static int GetDataCount(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetDataCount", VALID_TYPES))
                return -1;

            // Null that passes validation gives 0, while rejected input gives -1, so callers can
            // tell the two apart.
            if (param == null)
                return 0;
                
            var volatileData = GetVolatileData(param);
            var persistentData = GetPersistentData(param);
            
            int volatileCount = volatileData?.DataCount ?? 0;
            int persistentCount = persistentData?.DataCount ?? 0;
            
            // The larger of the two counts is returned, not their sum, so a parameter whose
            // persistent data also flows into volatile data is not counted twice. Example: 3
            // persistent and 3 volatile items gives 3.
            return Math.Max(volatileCount, persistentCount);
        }
        
        /// <summary>
        /// Gets the number of branches in the parameter's data structure.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>Number of branches, or -1 if not available</returns>
        public static int GetBranchCount(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetBranchCount", VALID_TYPES))
                return -1;

            // Branch count comes from volatile data only; persistent-only branches are not
            // counted, and unavailable data gives 0 rather than -1.
            var volatileData = GetVolatileData(param);
            return volatileData?.PathCount ?? 0;
        }
        
        /// <summary>
        /// Gets the actual color from color parameter's volatile data.
        /// </summary>
        /// <param name="param">The color parameter</param>
        /// <returns>The color from volatile data, or empty color if not available</returns>
        public static System.Drawing.Color GetColourFromVolatileData(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetColourFromVolatileData", VALID_TYPES))
                return System.Drawing.Color.Empty;

            try
            {
                // The property is read directly here, so if validation were to let null through,
                // the resulting exception is caught and Color.Empty returned.
                var volatileData = param.VolatileData;
                if (volatileData != null && volatileData.PathCount > 0)
                {
                    var branch = volatileData.get_Branch(0);
                    if (branch != null)
                    {
                        var items = branch.Cast<object>();
                        var firstItem = items.FirstOrDefault(d => d != null);
                        if (firstItem is IGH_Goo goo)
                        {
                            // Get the script variable which should be the actual color
                            var variable = goo.ScriptVariable();
                            // Only a script variable that is a System.Drawing.Color is returned;
                            // any other item type, and an empty first branch, give Color.Empty,
                            // which callers should treat as "no colour" rather than a real value.
                            if (variable is System.Drawing.Color color)
                            {
                                return color;
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Ignore exceptions and return empty color
            }

            return System.Drawing.Color.Empty;
        }
        
        /// <summary>
        /// Gets the data mapping mode as a string.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>Data mapping mode: "none", "flatten", or "graft"</returns>
        public static string GetDataMapping(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetDataMapping", VALID_TYPES))
                return "none";

            // Any mapping other than Flatten or Graft, including the default None, is reported as
            // "none".
            switch (param.DataMapping)
            {
                case GH_DataMapping.Flatten:
                    return "flatten";
                case GH_DataMapping.Graft:
                    return "graft";
                default:
                    return "none";
            }
        }
        
        /// <summary>
        /// Gets whether the parameter has simplify enabled (matches GH editor naming).
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>True if simplify is enabled, false otherwise</returns>
        public static bool GetSimplify(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetSimplify", VALID_TYPES))
                return false;

            return param.Simplify;
        }
        
        /// <summary>
        /// Gets whether the parameter has reverse enabled (matches GH editor naming).
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>True if reverse is enabled, false otherwise</returns>
        public static bool GetReverse(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetReverse", VALID_TYPES))
                return false;

            return param.Reverse;
        }

        /// <summary>
        /// Gets the parameter's instance GUID.
        /// </summary>
        /// <param name="param">The parameter to get the GUID from.</param>
        /// <returns>Instance GUID or Guid.Empty if not available.</returns>
        public static Guid GetInstanceGuid(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetInstanceGuid", VALID_TYPES))
                return Guid.Empty;

            if (param == null)
                return Guid.Empty;

            return param.InstanceGuid;
        }

        /// <summary>
        /// Gets the parameter type's component GUID (e.g. Number Slider, Panel).
        /// </summary>
        /// <param name="param">The parameter to get the component GUID from.</param>
        /// <returns>Component GUID or Guid.Empty if not available.</returns>
        public static Guid GetComponentGuid(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "GetComponentGuid", VALID_TYPES))
                return Guid.Empty;

            if (param == null)
                return Guid.Empty;

            // ComponentGuid identifies the parameter's kind, shared by every instance of it, while
            // InstanceGuid above is unique to this object on the canvas.
            return param.ComponentGuid;
        }
    }
} 
