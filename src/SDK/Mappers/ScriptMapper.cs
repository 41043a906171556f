using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.SDK.Constants;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Specialized mapper for Grasshopper script components (Python, C#, VB.NET).
    /// Handles language detection, script content extraction, and parameter management.
    /// </summary>
    public class ScriptMapper
    {
        /// <summary>
        /// Source name passed to MapperValidation and DevelopmentLogger for every call in this
        /// class.
        /// </summary>
        private const string MAPPER_NAME = "ScriptMapper";

        #region Type Arrays for Validation

        /// <summary>
        /// Expected-type arrays handed to MapperValidation.Validate, one per kind of argument a
        /// public method accepts.
        /// </summary>
        private static readonly Type[] DOC_OBJECT_TYPES = new[] { typeof(IGH_DocumentObject) };
        private static readonly Type[] COMPONENT_TYPES = new[] { typeof(IGH_Component) };
        private static readonly Type[] PARAM_TYPES = new[] { typeof(IGH_Param) };

        #endregion

        #region Script Detection

        /// <summary>
        /// Detects if a GH object is a script component (Python, C#, VB.NET, JavaScript).
        /// </summary>
        /// <param name="obj">GH document object to check.</param>
        /// <returns>True if this is a script component.</returns>
        public static bool IsScriptComponent(IGH_DocumentObject obj)
        {
            // Validation comes first, and its failure returns false, the same value as a
            // non-script component.
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(IsScriptComponent), DOC_OBJECT_TYPES))
                return false;

            if (obj == null)
                return false;

            // The GUID is lowercased because the ScriptConstants GUID sets are compared as
            // lowercase strings.
            string guid = ComponentMapper.GetComponentGuid(obj).ToString().ToLower();

            // A GUID match is conclusive. The keyword checks below only run for components whose
            // GUID is not in the known set.
            if (ScriptConstants.AllScriptGuids.Contains(guid))
                return true;

            // Fallback: check component name for script-related keywords
            string name = ComponentMapper.GetName(obj)?.ToLower() ?? "";
            string typeName = obj.GetType().FullName?.ToLower() ?? "";

            // The keyword match is broad. "vb" or "script" anywhere in the display name counts, so
            // unrelated components with such names are also treated as scripts.
            return name.Contains("script") ||
                   name.Contains("python") ||
                   name.Contains("c#") ||
                   name.Contains("csharp") ||
                   name.Contains("vb") ||
                   name.Contains("javascript") ||
                   typeName.Contains("script") ||
                   typeName.Contains("python") ||
                   typeName.Contains("csharp") ||
                   typeName.Contains("rhinocode");
        }

        /// <summary>
        /// Gets the script language from a component.
        /// </summary>
        /// <param name="obj">GH document object to check.</param>
        /// <returns>"Python", "C#", "VB.NET", "JavaScript", "Script", "Unknown", or "N/A" on failed validation.</returns>
        public static string GetScriptLanguage(IGH_DocumentObject obj)
        {
            // "N/A" marks failed validation, which lets callers tell it apart from "Unknown",
            // meaning the object validated but matched no language.
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetScriptLanguage), DOC_OBJECT_TYPES))
                return "N/A";

            if (obj == null)
                return "Unknown";

            string guid = ComponentMapper.GetComponentGuid(obj).ToString().ToLower();

            // The GUID sets are checked in this order, and the first match wins.
            if (ScriptConstants.PythonGuids.Contains(guid)) return "Python";
            if (ScriptConstants.CSharpGuids.Contains(guid)) return "C#";
            if (ScriptConstants.VBGuids.Contains(guid)) return "VB.NET";
            if (ScriptConstants.JavaScriptGuids.Contains(guid)) return "JavaScript";

            // Fallback: name/type keyword detection
            string name = ComponentMapper.GetName(obj)?.ToLower() ?? "";
            string typeName = obj.GetType().FullName?.ToLower() ?? "";

            // Order matters in the fallback. Python and C# are tested before the loose "vb" and
            // "js" substrings, and "Script" is the generic catch-all before "Unknown".
            if (name.Contains("python") || typeName.Contains("python")) return "Python";
            if (name.Contains("c#") || name.Contains("csharp") || typeName.Contains("csharp")) return "C#";
            if (name.Contains("vb") || typeName.Contains("vb")) return "VB.NET";
            // Only the display name is tested for JavaScript. The type name is not checked for it.
            if (name.Contains("js") || name.Contains("javascript")) return "JavaScript";
            if (name.Contains("script")) return "Script";

            return "Unknown";
        }

        /// <summary>
        /// Attempts to extract script content from a script component.
        /// Uses reflection to access internal script storage.
        /// </summary>
        /// <param name="obj">Script component object.</param>
        /// <returns>Tuple of (scriptContent, language).</returns>
        public static (string Content, string Language) ExtractScriptContent(IGH_DocumentObject obj)
        {
            // Return shapes: ("", "N/A") for failed validation, ("", "") for a non-script object,
            // and ("", language) when the language is known but no code could be read.
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(ExtractScriptContent), DOC_OBJECT_TYPES))
                return ("", "N/A");

            if (!IsScriptComponent(obj))
                return ("", "");

            string language = GetScriptLanguage(obj);

            // Script storage is only looked up on components. Other document objects report the
            // language with no content.
            if (obj is not IGH_Component component)
                return ("", language);

            // Try known property paths on the component
            foreach (string propertyPath in ScriptConstants.ScriptPropertyPaths)
            {
                // Property paths are tried in ScriptConstants order. The first non-empty result
                // wins, so put the most specific path first.
                string? content = ExtractFromProperty(component, propertyPath);
                if (!string.IsNullOrEmpty(content))
                    return (content, language);
            }

            // Fallback: search all fields/properties for script-like content
            string? fallbackContent = ExtractFromFields(component);
            if (!string.IsNullOrEmpty(fallbackContent))
                return (fallbackContent, language);

            return ("", language);
        }

        /// <summary>
        /// Reads script text through one reflected member path. It returns null on any miss or
        /// exception so the caller can move on to the next path.
        /// </summary>
        private static string? ExtractFromProperty(object obj, string propertyName)
        {
            try
            {
                // Handle special methods like TryGetSource(out string)
                if (propertyName == "TryGetSource")
                {
                    // "TryGetSource" is treated as a method with one out string parameter, not a
                    // property. Reflection writes the out value back into the parameters array.
                    var method = obj.GetType().GetMethod("TryGetSource", BindingFlags.Public | BindingFlags.Instance);
                    if (method != null)
                    {
                        object?[] parameters = new object?[] { null };
                        // The out value is only read when the method returned true.
                        if (method.Invoke(obj, parameters) is bool success && success)
                        {
                            return parameters[0] as string;
                        }
                    }
                    return null;
                }

                // Non-public members are included because the script storage can be internal.
                var prop = obj.GetType().GetProperty(propertyName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (prop == null || !prop.CanRead)
                    return null;

                object? value = prop.GetValue(obj);
                if (value == null)
                    return null;

                // If direct string, return it
                if (value is string directString && !string.IsNullOrEmpty(directString) && directString.Length > 10)
                    return directString;

                // If object, try to extract from nested structure
                return ExtractFromNestedObject(value);
            }
            catch (Exception)
            {
                // Property access failed, try next path
            }
            return null;
        }

        /// <summary>
        /// Looks one level into a holder object for script text. It first tries named string
        /// properties, then the object's own ToString.
        /// </summary>
        private static string? ExtractFromNestedObject(object? obj)
        {
            if (obj == null)
                return null;

            var type = obj.GetType();

            // Check common text properties
            foreach (string propName in ScriptConstants.TextPropertyNames)
            {
                // Each property gets its own try, so one throwing getter does not stop the search.
                try
                {
                    var prop = type.GetProperty(propName,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                    if (prop != null && prop.CanRead && prop.PropertyType == typeof(string))
                    {
                        string? value = prop.GetValue(obj) as string;
                        if (!string.IsNullOrEmpty(value) && value.Length > 10)
                            return value;
                    }
                }
                catch { /* continue to next property */ }
            }

            // Try ToString (only if meaningful)
            try
            {
                // ToString is only used when it is longer than 20 characters and contains neither
                // the type name nor any dot. This filters out the default "Namespace.Type" output,
                // but it also rejects any code that contains a dot.
                string? strVal = obj.ToString();
                if (!string.IsNullOrEmpty(strVal) && strVal.Length > 20 &&
                    !strVal.Contains(type.Name) && !strVal.Contains("."))
                {
                    if (!strVal.StartsWith(type.Namespace ?? ""))
                        return strVal;
                }
            }
            catch { /* ignore ToString failures */ }

            return null;
        }

        /// <summary>
        /// Returns the first field whose name suggests code and whose value, or nested holder,
        /// yields text. Field order follows reflection, which is not guaranteed to be stable.
        /// </summary>
        private static string? ExtractFromFields(object obj)
        {
            try
            {
                foreach (var field in obj.GetType().GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    string fieldName = field.Name.ToLower();
                    // This keyword list is wider than the one in TrySetFieldValue. "body" and
                    // "content" are only used for reading.
                    if (fieldName.Contains("script") || fieldName.Contains("code") ||
                        fieldName.Contains("source") || fieldName.Contains("text") ||
                        fieldName.Contains("body") || fieldName.Contains("content"))
                    {
                        object? value = field.GetValue(obj);
                        if (value != null)
                        {
                            if (value is string strVal && !string.IsNullOrEmpty(strVal) && strVal.Length > 10)
                                return strVal;

                            // Try nested object
                            string? nested = ExtractFromNestedObject(value);
                            if (!string.IsNullOrEmpty(nested))
                                return nested;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Field access failed, extraction returns null
            }
            return null;
        }

        #endregion

        #region Script Content Injection

        /// <summary>
        /// Sets the script content on a script component.
        /// </summary>
        /// <param name="component">Script component to modify.</param>
        /// <param name="code">Script code to inject.</param>
        /// <returns>True if injection succeeded.</returns>
        public static bool InjectScriptContent(IGH_Component? component, string code)
        {
            // Empty code is refused, so this method never clears a script.
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(InjectScriptContent), COMPONENT_TYPES))
                return false;

            if (component == null || string.IsNullOrEmpty(code))
                return false;

            // Injection paths are tried in ScriptConstants order, and the first path that sets a
            // value ends the search.
            foreach (string injectionPath in ScriptConstants.ScriptInjectionPaths)
            {
                if (TrySetNestedValue(component, injectionPath, code))
                    return true;
            }
            // Falls back to writing the first string field whose name suggests code.
            return TrySetFieldValue(component, code);
        }

        /// <summary>
        /// The path is dot-separated. Every segment before the last must be a readable, non-null
        /// property, and the last must be writable. "SetSource" is handled as a method call
        /// instead.
        /// </summary>
        private static bool TrySetNestedValue(object obj, string path, string value)
        {
            try
            {
                // Handle special method cases
                if (path == "SetSource")
                {
                    var method = obj.GetType().GetMethod("SetSource",
                        BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                    if (method != null)
                    {
                        // Success is reported as soon as Invoke returns. Whatever SetSource itself
                        // returns is ignored.
                        method.Invoke(obj, new object[] { value });
                        return true;
                    }
                    return false;
                }

                string[] parts = path.Split('.');
                object? current = obj;

                for (int i = 0; i < parts.Length - 1; i++)
                {
                    // The loop walks from the root through each intermediate property. It stops as
                    // soon as a segment is missing or evaluates to null.
                    var prop = current.GetType().GetProperty(parts[i],
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (prop == null || !prop.CanRead)
                        return false;
                    current = prop.GetValue(current);
                    if (current == null)
                        return false;
                }

                var finalProp = current.GetType().GetProperty(parts[parts.Length - 1],
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // A property that exists but is read-only gives false, not an exception.
                if (finalProp != null && finalProp.CanWrite)
                {
                    finalProp.SetValue(current, value);
                    return true;
                }
            }
            catch (Exception)
            {
                // Setting property failed, injection path exhausted
            }
            return false;
        }

        /// <summary>
        /// Overwrites the first string field whose name contains script, code, source or text. The
        /// field order comes from reflection.
        /// </summary>
        private static bool TrySetFieldValue(object obj, string value)
        {
            try
            {
                foreach (var field in obj.GetType().GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    string fieldName = field.Name.ToLower();
                    if (fieldName.Contains("script") || fieldName.Contains("code") ||
                        fieldName.Contains("source") || fieldName.Contains("text"))
                    {
                        if (field.FieldType == typeof(string))
                        {
                            field.SetValue(obj, value);
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Field injection failed, script has no injectable field
            }
            return false;
        }

        #endregion

        #region Parameter Management

        /// <summary>
        /// Sets the access mode for a parameter.
        /// </summary>
        /// <param name="param">Parameter to modify.</param>
        /// <param name="access">New access mode.</param>
        /// <returns>True if successful.</returns>
        public static bool SetParameterAccess(IGH_Param param, GH_ParamAccess access)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, nameof(SetParameterAccess), PARAM_TYPES))
                return false;

            try
            {
                // Access is set before the tree flag, so a throw here leaves the parameter
                // unchanged.
                param.Access = access;

                if (access == GH_ParamAccess.tree)
                {
                    // AllowTreeAccess is optional. Parameters without a writable property still
                    // count as successfully set to tree access.
                    var prop = param.GetType().GetProperty("AllowTreeAccess",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (prop != null && prop.CanWrite)
                        prop.SetValue(param, true);
                }
                return true;
            }
            catch (Exception)
            {
                // Setting access mode failed, caller receives false
            }
            return false;
        }

        /// <summary>
        /// Sets the name (nickname) of a parameter. Use when renaming a
        /// script's parameter exposed on a component.
        /// </summary>
        /// <param name="param">Parameter to modify.</param>
        /// <param name="name">New name/nickname for the parameter.</param>
        /// <returns>True if successful; false if param is null or the name
        /// is empty/whitespace.</returns>
        public static bool SetParameterName(IGH_Param param, string name)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, nameof(SetParameterName), PARAM_TYPES))
                return false;

            if (string.IsNullOrWhiteSpace(name))
                return false;

            try
            {
                // NickName and Name are both set, so the parameter can be found later by either
                // one through FindScriptParameter.
                param.NickName = name;
                param.Name = name;
                return true;
            }
            catch (Exception)
            {
                // Setting name failed, caller receives false
                return false;
            }
        }

        /// <summary>
        /// Sets the type hint on a parameter by hint name. Uses the
        /// parameter's TypeHints collection, discovered via reflection.
        ///
        /// Different Grasshopper versions expose TypeHints with different
        /// shapes; this implementation tries the most common paths via
        /// reflection so it stays compatible across versions. On failure
        /// it logs a warning and returns false rather than throwing.
        /// </summary>
        /// <param name="param">Parameter to modify.</param>
        /// <param name="typeHintName">Name of the type hint to apply (e.g. "Number", "Text", "Curve", "Mesh").</param>
        /// <returns>True if the hint was applied; false if the parameter has no TypeHints collection, the named hint was not found, or reflection failed.</returns>
        public static bool SetParameterTypeHint(IGH_Param param, string typeHintName)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, nameof(SetParameterTypeHint), PARAM_TYPES))
                return false;

            // A null or empty hint name is rejected before any reflection runs.
            if (string.IsNullOrEmpty(typeHintName))
                return false;

            return InvokeTypeHintSelect(param, typeHintName, nameof(SetParameterTypeHint));
        }

        /// <summary>
        /// Sets the type hint on a parameter by Type.
        ///
        /// Same reflection-defensive shape as the name overload; on failure
        /// it logs a warning and returns false.
        /// </summary>
        /// <param name="param">Parameter to modify.</param>
        /// <param name="type">System.Type to hint the parameter as.</param>
        /// <returns>True if the hint was applied; false if the parameter has no TypeHints collection, no matching Select overload was found, or reflection failed.</returns>
        public static bool SetParameterTypeHint(IGH_Param param, Type type)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, nameof(SetParameterTypeHint), PARAM_TYPES))
                return false;

            if (type == null)
                return false;

            return InvokeTypeHintSelect(param, type, nameof(SetParameterTypeHint));
        }

        /// <summary>
        /// Common reflection path for both SetParameterTypeHint overloads.
        /// Resolves the TypeHints.Select overload matching the
        /// runtime argument type and invokes it. Logs a warning on failure.
        /// </summary>
        private static bool InvokeTypeHintSelect(IGH_Param param, object argument, string callerName)
        {
            // Resolved outside the inner try so the catch blocks can include
            // "available names" in the warning message even when a TypeHint
            // lookup or invocation failed.
            object? typeHints = null;

            try
            {
                // The TypeHints property may not exist on a parameter or may
                // have varied shapes across GH versions, so be defensive and
                // discover at runtime.
                var typeHintsProp = param.GetType().GetProperty("TypeHints");
                if (typeHintsProp == null)
                    return false;

                typeHints = typeHintsProp.GetValue(param);
                if (typeHints == null)
                    return false;

                var thType = typeHints.GetType();
                // The overload is chosen from the argument's runtime type. A string picks
                // Select(string), and a Type object picks an overload that accepts its runtime
                // type.
                var argType = argument.GetType();

                // Exact-signature match first.
                var selectMethod = thType.GetMethod("Select",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { argType },
                    null);

                // Fallback: any "Select" overload whose single parameter
                // type is assignable from the argument's runtime type.
                if (selectMethod == null)
                {
                    selectMethod = thType
                        .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m =>
                            m.Name == "Select" &&
                            m.GetParameters().Length == 1 &&
                            m.GetParameters()[0].ParameterType.IsAssignableFrom(argType));
                }

                if (selectMethod == null)
                {
                    // Log with the available type hint names so the miss is debuggable.
                    DevelopmentLogger.LogWarning(MAPPER_NAME, callerName,
                        $"Select({argType.Name}) not found on {thType.Name}. " +
                        $"Available type hints: [{DescribeAvailableTypeHints(typeHints)}]");
                    return false;
                }

                // Any value Select returns is ignored. Success only means the call did not throw.
                selectMethod.Invoke(typeHints, new[] { argument });
                return true;
            }
            catch (TargetInvocationException targetEx)
            {
                // Reflection wraps the inner exception in TargetInvocationException;
                // unwrap so the warning shows the real cause.
                var inner = targetEx.InnerException;
                DevelopmentLogger.LogWarning(MAPPER_NAME, callerName,
                    $"TypeHints.Select invocation failed. Inner: {inner?.GetType().Name}: {inner?.Message}. " +
                    $"Available type hints: [{DescribeAvailableTypeHints(typeHints)}]");
                return false;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, callerName, "Failed to set type hint: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Best-effort listing of type hint names exposed by a TypeHints
        /// collection. Logged alongside the Select-lookup failure so the
        /// miss is debuggable without a reflection probing step.
        /// </summary>
        private static string DescribeAvailableTypeHints(object? typeHints)
        {
            // This method never throws. Every failure becomes a descriptive string placed inside
            // the warning text.
            try
            {
                if (typeHints is not System.Collections.IEnumerable enumerable)
                    return "not enumerable";

                var names = new List<string>();
                foreach (var item in enumerable)
                {
                    if (item == null)
                        continue;

                    var itemType = item.GetType();
                    // Each item is labelled by Name, then TypeName, then its ToString.
                    var nameProp = itemType.GetProperty("Name") ?? itemType.GetProperty("TypeName");
                    string? name = nameProp?.GetValue(item)?.ToString() ?? item.ToString();
                    if (!string.IsNullOrEmpty(name))
                        names.Add(name);
                }

                return names.Count > 0 ? string.Join(", ", names) : "none enumerated";
            }
            catch (Exception ex)
            {
                return "could not enumerate: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Checks if a component is a variable parameter component.
        /// </summary>
        /// <param name="component">Component to check.</param>
        /// <returns>True if implements IGH_VariableParameterComponent.</returns>
        public static bool IsVariableParameterComponent(IGH_Component component)
        {
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(IsVariableParameterComponent), COMPONENT_TYPES))
                return false;
            return component is IGH_VariableParameterComponent;
        }

        /// <summary>
        /// Finds a parameter in a script component by side and name. Name
        /// matching is case-insensitive and checks both nickname and full
        /// name.
        /// </summary>
        /// <param name="component">Component to search.</param>
        /// <param name="side">Which side to search (input or output).</param>
        /// <param name="parameterName">Name of the parameter (nickname or full name).</param>
        /// <returns>The parameter if found, null if not found or on invalid input.</returns>
        public static IGH_Param? FindScriptParameter(
            IGH_Component component,
            GH_ParameterSide side,
            string parameterName)
        {
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(FindScriptParameter), COMPONENT_TYPES))
                return null;

            if (string.IsNullOrWhiteSpace(parameterName))
                return null;

            // A single side is searched. The first parameter matching on either nickname or full
            // name wins, so duplicate names resolve to the lower index.
            var parameters = side == GH_ParameterSide.Input ? component.Params.Input : component.Params.Output;
            foreach (var param in parameters)
            {
                if (string.Equals(param.NickName, parameterName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(param.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                    return param;
            }

            return null;
        }

        /// <summary>
        /// Converts a parameter index (from UI/LLM) to a parameter object in
        /// the current context. Returns null if index is out of bounds.
        /// </summary>
        public static IGH_Param? FindScriptParameter(
            IGH_Component component,
            GH_ParameterSide side,
            int index)
        {
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(FindScriptParameter), COMPONENT_TYPES))
                return null;

            var parameters = side == GH_ParameterSide.Input ? component.Params.Input : component.Params.Output;
            // Bounds are checked so that out-of-range indexes from the assistant return null
            // instead of throwing.
            if (index < 0 || index >= parameters.Count)
                return null;

            return parameters[index];
        }

        /// <summary>
        /// Adds a parameter to a script component. On IGH_VariableParameterComponent
        /// components, creates a parameter via the variable-parameter API then
        /// configures name, type hint, and access. On non-variable components,
        /// returns null since runtime parameter addition requires the variable API.
        /// </summary>
        /// <param name="component">Component to modify.</param>
        /// <param name="side">Input or output side.</param>
        /// <param name="name">Name for the new parameter (and nickname).</param>
        /// <param name="typeHint">Optional type hint (e.g. "Number", "Curve").</param>
        /// <param name="access">Optional access mode (item, list, tree). If null, uses default.</param>
        /// <param name="index">Optional insertion index. If null, appends at end.</param>
        /// <returns>The created parameter, or null if not a variable-parameter component or if invalid input.</returns>
        public static IGH_Param? AddScriptParameter(
            IGH_Component component,
            GH_ParameterSide side,
            string name,
            string? typeHint = null,
            GH_ParamAccess? access = null,
            int? index = null)
        {
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(AddScriptParameter), COMPONENT_TYPES))
                return null;

            if (string.IsNullOrWhiteSpace(name))
                return null;

            if (component is not IGH_VariableParameterComponent variableComp)
                return null;

            try
            {
                var parameters = side == GH_ParameterSide.Input ? component.Params.Input : component.Params.Output;
                // With no index given, the parameter is appended. An explicit index must still
                // pass CanInsertParameter.
                int insertIndex = index ?? parameters.Count;

                if (!variableComp.CanInsertParameter(side, insertIndex))
                    return null;

                // The sequence is create, register at the same index, signal the change, then run
                // maintenance. Skipping registration leaves the parameter out of Params even
                // though it was created.
                IGH_Param? newParam = variableComp.CreateParameter(side, insertIndex);
                if (newParam == null)
                    return null;

                // Register the param with the component's params collection
                if (side == GH_ParameterSide.Input)
                    component.Params.RegisterInputParam(newParam, insertIndex);
                else
                    component.Params.RegisterOutputParam(newParam, insertIndex);

                // OnParametersChanged and maintenance run before renaming. This lets maintenance
                // apply its defaults first, which the name below then overrides.
                component.Params.OnParametersChanged();
                VariableParameterMapper.RunMaintenance(variableComp);

                // Configure the newly added parameter
                newParam.NickName = name;
                newParam.Name = name;

                // Type hint and access failures are ignored. The parameter stays added with
                // default settings, and it is still returned.
                if (!string.IsNullOrWhiteSpace(typeHint))
                    SetParameterTypeHint(newParam, typeHint);

                if (access.HasValue)
                    SetParameterAccess(newParam, access.Value);

                // Refresh component display and scene
                component.ExpireSolution(true);
                return newParam;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, nameof(AddScriptParameter),
                    $"Failed to add {side} parameter '{name}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Removes a parameter from a script component by index. On
        /// IGH_VariableParameterComponent components, uses the variable-parameter
        /// API to safely remove the parameter and return false if removal is blocked.
        /// On non-variable components, returns false since runtime parameter removal
        /// requires the variable API.
        /// </summary>
        /// <returns>True if removal succeeded, false if blocked or unsupported.</returns>
        public static bool RemoveScriptParameter(
            IGH_Component component,
            GH_ParameterSide side,
            int index)
        {
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(RemoveScriptParameter), COMPONENT_TYPES))
                return false;

            if (component is not IGH_VariableParameterComponent variableComp)
                return false;

            try
            {
                var parameters = side == GH_ParameterSide.Input ? component.Params.Input : component.Params.Output;
                // The index is checked before CanRemoveParameter so the component is never asked
                // about an out-of-range slot.
                if (index < 0 || index >= parameters.Count)
                    return false;

                if (!variableComp.CanRemoveParameter(side, index))
                    return false;

                // The parameter is read before DestroyParameter, since the list changes once it is
                // removed and unregistered.
                var targetParam = parameters[index];
                // Wires are removed first so no other object keeps a source or recipient link to
                // the removed parameter.
                EditorMapper.RemoveAllConnections(targetParam);
                variableComp.DestroyParameter(side, index);

                // It is unregistered by reference, not by index, so the right parameter goes even
                // if DestroyParameter changed the list.
                if (side == GH_ParameterSide.Input)
                    component.Params.UnregisterInputParameter(targetParam);
                else
                    component.Params.UnregisterOutputParameter(targetParam);

                component.Params.OnParametersChanged();
                VariableParameterMapper.RunMaintenance(variableComp);
                component.ExpireSolution(true);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, nameof(RemoveScriptParameter),
                    $"Failed to remove {side} parameter at index {index}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Removes a parameter from a script component by name. Finds the parameter
        /// using FindScriptParameter, gets its index, and delegates to RemoveScriptParameter.
        /// </summary>
        /// <returns>True if removal succeeded, false if parameter not found or unsupported or if removal is blocked.</returns>
        public static bool RemoveScriptParameter(
            IGH_Component component,
            GH_ParameterSide side,
            string parameterName)
        {
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(RemoveScriptParameter), COMPONENT_TYPES))
                return false;

            if (string.IsNullOrWhiteSpace(parameterName))
                return false;

            // The name is resolved to an index, then the index overload performs the checks and
            // the removal.
            var targetParam = FindScriptParameter(component, side, parameterName);
            if (targetParam is null)
                return false;

            var parameters = side == GH_ParameterSide.Input ? component.Params.Input : component.Params.Output;
            int index = parameters.IndexOf(targetParam);
            return RemoveScriptParameter(component, side, index);
        }

        #endregion
    }
}
