/*
 * Samples the data held by Grasshopper parameters and turns each sampled item into a small
 * type/value/info record. For each query, ParameterDataSampler.Sample calls SampleOne, which
 * resolves a component input, a component output or a standalone parameter node. It then reads the
 * live data, falling back to the stored data for inputs. TreeSampler picks which paths and which
 * items in each path to keep, and DataItemSerializer converts each kept item. Each query produces
 * exactly one result, successful or not, and the response counts successes and failures over all
 * queries.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GH_Plugin.InlineChat.SDK.Mappers;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Tools.ParameterDataSampler
{
    /// <summary>
    /// Maps one data item to a type label, a JSON-friendly value and optional geometry details
    /// built by RhinoGeometryMapper.
    /// </summary>
    public static class DataItemSerializer
    {
        /// <summary>
        /// Sample copies this into the response's DecimalPlaces, so callers know how far numbers
        /// and coordinates were rounded.
        /// </summary>
        public const int DECIMAL_PLACES = 4;
        /// <summary>
        /// Strings longer than this are cut by Truncate.
        /// </summary>
        public const int STRING_MAX_CHARS = 200;

        public struct Serialized
        {
            public string Type;
            public object Value;
            /// <summary>
            /// Stays null unless a geometry case fills it; SampledItem then leaves "info" out of
            /// the JSON.
            /// </summary>
            public IDictionary<string, object> Info;

            public Serialized(string type, object value, IDictionary<string, object> info = null)
            {
                Type = type;
                Value = value;
                Info = info;
            }
        }

        /// <summary>
        /// A null item yields type "null" with no value. A Grasshopper goo wrapper is unwrapped to
        /// its inner value before the type switch in SerializeUnwrapped.
        /// </summary>
        public static Serialized Serialize(object item)
        {
            if (item == null)
                return new Serialized("null", null);

            // Preserve the display form BEFORE unwrapping — IGH_Goo carries things like
            // time-span display that the unwrapped primitive can't reproduce.
            string rawDisplay = null;
            object unwrapped = item;
            // Items that are not goo keep rawDisplay as null, so the geometry cases below build
            // their display text from the unwrapped value itself.
            if (item is IGH_Goo goo)
            {
                // A throwing ScriptVariable is treated the same as a null result, so the item
                // still serializes through the fallback below.
                try { unwrapped = goo.ScriptVariable(); }
                catch { unwrapped = null; }
                rawDisplay = SafeToString(goo);

                // With nothing to unwrap, the goo's TypeName is used as the type (or its CLR class
                // name when TypeName is empty), and its display text is used as the value.
                if (unwrapped == null)
                {
                    return new Serialized(
                        string.IsNullOrEmpty(goo.TypeName) ? goo.GetType().Name : goo.TypeName,
                        rawDisplay);
                }
            }

            // Passes the goo's display text along so geometry values show Grasshopper's own
            // formatting rather than the Rhino struct's ToString.
            return SerializeUnwrapped(unwrapped, rawDisplay);
        }

        /// <summary>
        /// Case order matters. Derived types must come before their bases: PolylineCurve before
        /// Curve, and NurbsSurface before Surface. GeometryBase then catches any remaining
        /// geometry, and the final return covers every other type.
        /// </summary>
        private static Serialized SerializeUnwrapped(object v, string rawDisplay)
        {
            switch (v)
            {
                // Math.Round with its default rounds midpoints to the nearest even digit. For
                // example, 1.23456 becomes 1.2346. Float and decimal values are converted to
                // double first, so all three report as "Number".
                case double d:
                    return new Serialized("Number", Math.Round(d, DECIMAL_PLACES));
                case float f:
                    return new Serialized("Number", Math.Round((double)f, DECIMAL_PLACES));
                case decimal m:
                    return new Serialized("Number", Math.Round((double)m, DECIMAL_PLACES));
                // int is widened to long, so both integer kinds carry the same value type under
                // "Integer".
                case int i:
                    return new Serialized("Integer", (long)i);
                case long l:
                    return new Serialized("Integer", l);
                case bool b:
                    return new Serialized("Boolean", b);
                // A 250-character string comes back as its first 200 characters plus "…".
                case string s:
                    return new Serialized("String", Truncate(s, STRING_MAX_CHARS));

                case Point3d pt:
                    return new Serialized("Point", Xyz(pt));
                case Vector3d vec:
                    return new Serialized("Vector", Xyz(vec));
                // Channels are written in R, G, B, A order as two-digit hex. For example, opaque
                // red gives #FF0000FF.
                case System.Drawing.Color col:
                    return new Serialized("Colour",
                        $"#{col.R:X2}{col.G:X2}{col.B:X2}{col.A:X2}");

                // From here on, Value is display text and Info holds the structured numbers.
                case Line line:
                    return new Serialized("Line", rawDisplay ?? SafeToString(line),
                        RhinoGeometryMapper.GetLineInfo(line));
                case Plane plane:
                    return new Serialized("Plane", rawDisplay ?? SafeToString(plane),
                        RhinoGeometryMapper.GetPlaneInfo(plane));
                case Box box:
                    return new Serialized("Box", rawDisplay ?? SafeToString(box),
                        RhinoGeometryMapper.GetBoxInfo(box));
                case Interval iv:
                    return new Serialized("Domain", rawDisplay ?? SafeToString(iv),
                        RhinoGeometryMapper.GetIntervalInfo(iv));
                case Arc arc:
                    return new Serialized("Arc", rawDisplay ?? SafeToString(arc),
                        RhinoGeometryMapper.GetArcInfo(arc));
                case Circle circle:
                    return new Serialized("Circle", rawDisplay ?? SafeToString(circle),
                        RhinoGeometryMapper.GetCircleInfo(circle));

                case Polyline polyline:
                    return new Serialized("Polyline", rawDisplay ?? SafeToString(polyline),
                        RhinoGeometryMapper.GetPolylineInfo(polyline));
                // A PolylineCurve reports as "Polyline" only when TryGetPolyline succeeds;
                // otherwise it is described as a general curve.
                case PolylineCurve plc:
                    if (plc.TryGetPolyline(out var pl))
                        return new Serialized("Polyline", rawDisplay ?? SafeToString(plc),
                            RhinoGeometryMapper.GetPolylineInfo(pl));
                    return new Serialized("Curve", rawDisplay ?? SafeToString(plc),
                        RhinoGeometryMapper.GetCurveInfo(plc));
                case Curve curve:
                    return new Serialized("Curve", rawDisplay ?? SafeToString(curve),
                        RhinoGeometryMapper.GetCurveInfo(curve));

                case Brep brep:
                    return new Serialized("Brep", rawDisplay ?? SafeToString(brep),
                        RhinoGeometryMapper.GetBrepInfo(brep));
                case Mesh mesh:
                    return new Serialized("Mesh", rawDisplay ?? SafeToString(mesh),
                        RhinoGeometryMapper.GetMeshInfo(mesh));
                case NurbsSurface ns:
                    return new Serialized("Surface", rawDisplay ?? SafeToString(ns),
                        RhinoGeometryMapper.GetNurbsSurfaceInfo(ns));
                // A surface that is not NURBS gets only display text and no Info.
                case Surface surf:
                    return new Serialized("Surface", rawDisplay ?? SafeToString(surf));
                // The type label is the CLR class name of the geometry.
                case GeometryBase gb:
                    return new Serialized(gb.GetType().Name, rawDisplay ?? SafeToString(gb));
            }

            // Any unmatched type falls back to its CLR class name and its text form.
            return new Serialized(v.GetType().Name, rawDisplay ?? SafeToString(v));
        }

        // Coords round to the same decimal places as scalars.
        private static IDictionary<string, object> Xyz(Point3d p) =>
            new Dictionary<string, object>
            {
                ["x"] = Math.Round(p.X, DECIMAL_PLACES),
                ["y"] = Math.Round(p.Y, DECIMAL_PLACES),
                ["z"] = Math.Round(p.Z, DECIMAL_PLACES),
            };

        private static IDictionary<string, object> Xyz(Vector3d v) =>
            new Dictionary<string, object>
            {
                ["x"] = Math.Round(v.X, DECIMAL_PLACES),
                ["y"] = Math.Round(v.Y, DECIMAL_PLACES),
                ["z"] = Math.Round(v.Z, DECIMAL_PLACES),
            };

        /// <summary>
        /// Null and empty strings pass through unchanged.
        /// </summary>
        private static string Truncate(string s, int max) =>
            string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max) + "…";

        /// <summary>
        /// If ToString throws, the type name stands in for the text, so one odd item cannot fail
        /// the whole sample. A null object gives null.
        /// </summary>
        private static string SafeToString(object o)
        {
            try { return o?.ToString(); }
            catch { return o?.GetType().Name; }
        }
    }

    /// <summary>
    /// Handles a batch of queries independently, so one bad query never stops the others.
    /// </summary>
    public static class ParameterDataSampler
    {
        private const string CLASS_NAME = "ParameterDataSampler";

        // A query may name either a container component or a param node
        // (Param_Integer, Param_Number, ...) directly.
        public static ParameterDataSampleResponse Sample(GH_Document document, ParameterDataSampleRequest request)
        {
            // DecimalPlaces is set before the null check, so even an empty response reports the
            // rounding used.
            var response = new ParameterDataSampleResponse
            {
                DecimalPlaces = DataItemSerializer.DECIMAL_PLACES
            };

            // A null request or a null query list returns zero counts and no results.
            if (request?.Requests == null)
                return response;

            // The total includes null entries in the list; SampleOne turns each of them into a
            // failed result.
            response.TotalRequests = request.Requests.Count;
            var startTime = DateTime.Now;

            foreach (var query in request.Requests)
            {
                var result = SampleOne(document, query);
                response.Results.Add(result);
                if (result.Success) response.SuccessfulRequests++;
                else response.FailedRequests++;
            }

            DevelopmentLogger.LogInfo(CLASS_NAME,
                $"sampled {response.TotalRequests} parameter(s): {response.SuccessfulRequests} ok, " +
                $"{response.FailedRequests} failed " +
                $"({(long)(DateTime.Now - startTime).TotalMilliseconds}ms)");

            return response;
        }

        /// <summary>
        /// Checks run in this order: document, query, GUID text, GUID format, object lookup, and
        /// then parameter resolution. The first failing check decides the error code. Once a
        /// parameter is resolved, only an exception thrown while sampling turns the outcome into a
        /// failure.
        /// </summary>
        private static ParameterSampleResult SampleOne(GH_Document document, ParameterSampleQuery query)
        {
            // The caller's identifiers are echoed before any validation, so even failed results
            // can be matched back to their query.
            var result = new ParameterSampleResult
            {
                RequestId = query?.RequestId,
                ComponentInstanceGuid = query?.ComponentInstanceGuid,
                IsOutput = query?.IsOutput ?? false
            };

            if (document == null)
                return Fail(result, "MISSING_REQUIRED_FIELD", "No active Grasshopper document.");
            if (query == null)
                return Fail(result, "MISSING_REQUIRED_FIELD", "Query is null.");
            if (string.IsNullOrEmpty(query.ComponentInstanceGuid))
                return Fail(result, "MISSING_REQUIRED_FIELD", "componentInstanceGuid is required.");

            if (!Guid.TryParse(query.ComponentInstanceGuid, out var guid))
                return Fail(result, "INVALID_GUID",
                    $"Invalid GUID format: {query.ComponentInstanceGuid}");

            // The object is looked up by InstanceGuid in the given document.
            var obj = DocumentMapper.FindObject(document, guid);
            if (obj == null)
                return Fail(result, "INSTANCE_NOT_FOUND",
                    $"Object with InstanceGuid '{guid}' not found in document.");

            // Resolve which IGH_Param to sample. Components are addressed via their input
            // or output list; param nodes are themselves the target — there is nothing to
            // enumerate.
            IGH_Param param = null;
            int paramIndex = -1;

            // When both ParameterIndex and ParameterName are given, the index wins and the name is
            // ignored.
            if (obj is IGH_Component component)
            {
                // IsOutput selects which side of the component is searched.
                var paramList = query.IsOutput
                    ? ComponentMapper.GetOutputParameters(component)
                    : ComponentMapper.GetInputParameters(component);

                if (paramList == null || paramList.Count == 0)
                    return Fail(result, "PARAMETER_NOT_FOUND",
                        $"Component has no {(query.IsOutput ? "outputs." : "inputs.")}");

                // Indices are zero-based. For example, with three inputs, an index of 3 fails with
                // the message "out of range (0-2)".
                if (query.ParameterIndex.HasValue)
                {
                    int idx = query.ParameterIndex.Value;
                    if (idx < 0 || idx >= paramList.Count)
                        return Fail(result, "PARAMETER_NOT_FOUND",
                            $"Parameter index {idx} out of range (0-{paramList.Count - 1}).");
                    param = paramList[idx];
                    paramIndex = idx;
                }
                else if (!string.IsNullOrEmpty(query.ParameterName))
                {
                    // Matching ignores case and accepts either the full name or the nickname. The
                    // first matching parameter in list order wins.
                    for (int i = 0; i < paramList.Count; i++)
                    {
                        var p = paramList[i];
                        if (p.Name.Equals(query.ParameterName, StringComparison.OrdinalIgnoreCase)
                            || p.NickName.Equals(query.ParameterName, StringComparison.OrdinalIgnoreCase))
                        {
                            param = p;
                            paramIndex = i;
                            break;
                        }
                    }
                    if (param == null)
                        return Fail(result, "PARAMETER_NOT_FOUND",
                            $"Parameter '{query.ParameterName}' not found on " +
                            $"{(query.IsOutput ? "outputs" : "inputs")} of component.");
                }
                else
                {
                    return Fail(result, "MISSING_REQUIRED_FIELD",
                        "Either parameterIndex or parameterName must be provided.");
                }
            }
            else if (ComponentMapper.IsParameter(obj))
            {
                // A standalone parameter node is its own target, so its index is reported as 0,
                // and IsOutput does not change which parameter is sampled.
                param = (IGH_Param)obj;
                paramIndex = 0;
            }
            else
            {
                return Fail(result, "NOT_A_COMPONENT",
                    $"Object '{obj.Name}' is neither a component nor a parameter — " +
                    $"only components and parameters carry sampleable data.");
            }

            // These fields are filled only after a parameter resolves, so failed lookups leave
            // them at their defaults.
            result.ParameterName = ParameterMapper.GetName(param);
            result.ParameterNickname = ParameterMapper.GetNickName(param);
            result.ParameterIndex = paramIndex;

            // Live solution wins; for inputs without volatile data, fall back to the
            // parameter's own persistent data — the user's last-set value.
            var data = ParameterMapper.GetVolatileData(param);
            result.DataSource = "volatile";
            // The fallback to stored data happens only for inputs. An output with no live data
            // goes straight to the "none" case below.
            if ((data == null || data.PathCount == 0) && !query.IsOutput)
            {
                data = ParameterMapper.GetPersistentData(param);
                result.DataSource = "persistent";
            }

            // Having no data counts as a successful sample, flagged with NoPaths and no sampled
            // paths.
            if (data == null || data.PathCount == 0)
            {
                result.DataSource = "none";
                result.NoPaths = true;
                result.TotalPaths = 0;
                result.Success = true;
                return result;
            }

            // Any exception from path enumeration or item serialization becomes an EXECUTION_ERROR
            // result instead of escaping to Sample.
            try
            {
                var allPaths = DataStructureMapper.GetAllPaths(data);
                result.TotalPaths = allPaths.Count;

                // With SAMPLE_COUNT 1, up to three paths are taken: the first, the middle and the
                // last. For 10 paths, the middle index is (10-1)/2 = 4, so paths 0, 4 and 9 are
                // sampled; 3 or fewer paths are all kept.
                foreach (int pi in TreeSampler.ComputeSampleIndices(allPaths.Count, TreeSampler.SAMPLE_COUNT))
                {
                    var path = allPaths[pi];
                    var items = DataStructureMapper.GetBranchItems(data, path);
                    // Count reports the full branch size, not the number of items sampled.
                    int count = items?.Count ?? 0;

                    var sampledPath = new SampledPath
                    {
                        Path = path?.ToString(),
                        PathIndex = pi,
                        Count = count
                    };

                    if (count > 0)
                    {
                        // Items in a branch are picked by the same first/middle/last rule. Each
                        // SampledItem's Index is the item's position within its branch.
                        foreach (int ii in TreeSampler.ComputeSampleIndices(count, TreeSampler.SAMPLE_COUNT))
                        {
                            var ser = DataItemSerializer.Serialize(items[ii]);
                            sampledPath.SampledItems.Add(new SampledItem
                            {
                                Index = ii,
                                Type = ser.Type,
                                Value = ser.Value,
                                Info = ser.Info
                            });
                        }
                    }

                    result.SampledPaths.Add(sampledPath);
                }

                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // The log records the request ID, the object GUID and the resolved parameter index
                // to help trace the failing item.
                DevelopmentLogger.LogError(CLASS_NAME, ex,
                    $"Sampling failed for requestId '{query.RequestId}' " +
                    $"(component {guid}, param {paramIndex})");
                return Fail(result, "EXECUTION_ERROR",
                    $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Marks the given result as failed and returns the same object, so callers can write
        /// "return Fail(...)" in one step.
        /// </summary>
        private static ParameterSampleResult Fail(ParameterSampleResult result, string code, string message)
        {
            result.Success = false;
            result.ErrorCode = code;
            result.ErrorMessage = message;
            return result;
        }
    }
}
