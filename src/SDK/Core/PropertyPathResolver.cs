/*
 * Resolves dot-separated paths against live objects by reflection. GetNestedValue walks the
 * segments left to right, sending each one to GetIndexedValue, InvokeMethod or GetPropertyValue by
 * its shape, and each result becomes the object for the next segment. SetNestedValue reuses
 * GetNestedValue to reach the parent of the last segment, then writes that segment through
 * SetPropertyValue. HasPath walks the same path syntax over declared types only, reading no
 * values. The public methods return default or false for a null source, an empty path or a thrown
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GH_Plugin.InlineChat.SDK.Core
{
    /// <summary>
    /// A lightweight parser for dot-notation property paths (e.g. "Slider.Value", "Attributes.Pivot").
    /// Supports nested property access, method calls (methodName()), indexing ([index]), and 
    /// mixed paths using reflection exactly as specified in the path notation.
    /// </summary>
    public static class PropertyPathResolver
    {
        /// <summary>
        /// Gets a nested property value from a source object using dot-notation.
        /// Example: GetNestedValue(slider, "Value") or GetNestedValue(component, "Attributes.Pivot")
        /// </summary>
        public static T? GetNestedValue<T>(object source, string path)
        {
            if (source == null || string.IsNullOrEmpty(path))
                return default;

            try
            {
                // Splitting on '.' turns "Attributes.Pivot" into ["Attributes", "Pivot"]; a dot
                // inside brackets would split too, so method arguments cannot be expressed.
                var parts = path.Split('.');
                var currentObj = source;

                foreach (var part in parts)
                {
                    if (currentObj == null)
                        return default;

                    // Handle indexing (e.g., "Points[0]")
                    if (part.Contains("[") && part.Contains("]"))
                    {
                        // The bracket test runs before the "()" test, so a segment containing both
                        // is handled as indexing.
                        currentObj = GetIndexedValue(currentObj, part);
                    }
                    // Handle method invocation (e.g., "GetValue()")
                    else if (part.EndsWith("()"))
                    {
                        // "GetValue()" becomes "GetValue"; only parameterless methods can be
                        // called.
                        var methodName = part.Substring(0, part.Length - 2);
                        currentObj = InvokeMethod(currentObj, methodName);
                    }
                    // Handle regular property
                    else
                    {
                        currentObj = GetPropertyValue(currentObj, part);
                    }
                }

                // A value already of type T is returned as is; there is no numeric conversion, so
                // a boxed int requested as double yields default.
                if (currentObj is T typedResult)
                    return typedResult;

                // For string, any non-null result is rendered with ToString instead of failing the
                // type test.
                if (typeof(T) == typeof(string) && currentObj != null)
                    return (T)(object)currentObj.ToString()!;

                return default;
            }
            catch (Exception)
            {
                // Exceptions from invoked getters or methods surface here through reflection and
                // are reduced to default.
                return default;
            }
        }

        /// <summary>
        /// Sets a nested property value on a source object using dot-notation.
        /// Example: SetNestedValue(slider, "Value", 10.0) 
        /// </summary>
        public static bool SetNestedValue<T>(object source, string path, T value)
        {
            if (source == null || string.IsNullOrEmpty(path))
                return false;

            try
            {
                var parts = path.Split('.');
                
                // Only supporting setting on the last property part
                if (parts.Length == 1)
                {
                    // A single segment is written directly as a property, so "Points[0]" or
                    // "Get()" is looked up as a literal property name and yields false.
                    return SetPropertyValue(source, parts[0], value);
                }

                // For a nested path, get the parent object first
                var parentPath = string.Join(".", parts.Take(parts.Length - 1));
                // The parent is read with the full path syntax, so "Attributes.Pivot" reads
                // Attributes and then sets Pivot on it.
                var parent = GetNestedValue<object>(source, parentPath);

                if (parent == null)
                    return false;

                // The last segment is always treated as a plain property.
                return SetPropertyValue(parent, parts[parts.Length - 1], value);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if a given path possibly exists on the source object without invoking any custom getters.
        /// </summary>
        public static bool HasPath(object source, string path)
        {
            if (source == null || string.IsNullOrEmpty(path))
                return false;

            try
            {
                var parts = path.Split('.');
                // Only declared types are walked, so properties that exist only on a runtime
                // subtype are not found.
                var currentType = source.GetType();

                foreach (var part in parts)
                {
                    if (part.Contains("[") && part.Contains("]"))
                    {
                        // Indexing check
                        var indexStart = part.IndexOf('[');
                        var propName = part.Substring(0, indexStart);
                        // This lookup uses default binding flags, so unlike the plain property
                        // branch it matches only public properties.
                        var propInfo = currentType.GetProperty(propName);
                        if (propInfo == null) return false;
                        // Arrays advance to their element type; a List<T> has no element type
                        // here, so the collection type itself is kept.
                        currentType = propInfo.PropertyType.GetElementType() ?? propInfo.PropertyType;
                    }
                    else if (part.EndsWith("()"))
                    {
                        // Method check
                        var methodName = part.Substring(0, part.Length - 2);
                        var methodInfo = currentType.GetMethod(methodName, Type.EmptyTypes);
                        if (methodInfo == null) return false;
                        currentType = methodInfo.ReturnType;
                    }
                    else
                    {
                        // Property check
                        var propInfo = currentType.GetProperty(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        if (propInfo == null) return false;
                        currentType = propInfo.PropertyType;
                    }
                }

                // True only means every segment matched by declared type; a value along the path
                // may still be null at runtime.
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static object? GetPropertyValue(object source, string propertyName)
        {
            var propFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var propInfo = source.GetType().GetProperty(propertyName, propFlags);
            return propInfo?.GetValue(source);
        }

        private static bool SetPropertyValue<T>(object source, string propertyName, T value)
        {
            var propFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var propInfo = source.GetType().GetProperty(propertyName, propFlags);
            
            // Read-only properties give false; a value of the wrong type makes SetValue throw,
            // which the caller catches.
            if (propInfo != null && propInfo.CanWrite)
            {
                propInfo.SetValue(source, value);
                return true;
            }

            return false;
        }

        private static object? GetIndexedValue(object source, string segment)
        {
            var indexStart = segment.IndexOf('[');
            var indexEnd = segment.IndexOf(']');
            var propName = segment.Substring(0, indexStart);
            // For "Points[2]" this yields propName "Points" and indexStr "2".
            var indexStr = segment.Substring(indexStart + 1, indexEnd - indexStart - 1);

            var propObj = GetPropertyValue(source, propName);
            if (propObj == null) return null;

            // Non-integer keys such as "[abc]" give null, so dictionary-style keys are not
            // supported.
            if (int.TryParse(indexStr, out int idx))
            {
                if (propObj is Array arr && idx < arr.Length)
                    return arr.GetValue(idx);

                // Fallback for IList or other structures
                var getMethod = propObj.GetType().GetProperty("Item");
                if (getMethod != null)
                {
                    return getMethod.GetValue(propObj, new object[] { idx });
                }
            }

            return null;
        }

        private static object? InvokeMethod(object source, string methodName)
        {
            var methodFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var methodInfo = source.GetType().GetMethod(methodName, methodFlags, null, Type.EmptyTypes, null);
            // Gives null when no parameterless overload exists or the method returns void, which
            // ends the walk with default.
            return methodInfo?.Invoke(source, null);
        }
    }
}
