/*
 * Turns Rhino geometry values and objects into nested string-keyed dictionaries of rounded
 * numbers, booleans and counts. Each public method builds one dictionary inside its own try block
 * and reuses the private helpers for points, vectors and intervals, so compound shapes nest: a box
 * holds a plane dictionary plus three interval dictionaries. Struct inputs need no null check,
 * while class-typed inputs are checked for null before the try. No state is kept between calls,
 * since every method is static and each result is a newly allocated dictionary.
 */
using System;
using System.Collections.Generic;
using InlineChat.Logging;
using Rhino.Geometry;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Extracts semantic, numeric properties from common Rhino geometry types
    /// (Line, Curve, Polyline, Brep, Mesh, Arc, Circle, Plane, Box, Interval,
    /// NURBS Surface). Produces plain string-keyed dictionaries so the result
    /// can be serialized straight into conversation or observation context
    /// for an AI agent.
    ///
    /// <para>
    /// All numeric fields are rounded to 4 decimal places.
    /// </para>
    ///
    /// <para>
    /// Methods taking reference types validate their argument for null, and
    /// every method is exception-protected. On null input, methods log a
    /// warning and return an empty dictionary. On exception, methods log an
    /// error and return an empty dictionary.
    /// </para>
    /// </summary>
    public class RhinoGeometryMapper
    {
        /// <summary>
        /// Source tag passed to every DevelopmentLogger call in this class, both for null warnings
        /// and for caught exceptions.
        /// </summary>
        private const string MAPPER_NAME = "RhinoGeometryMapper";
        /// <summary>
        /// Read only by R, so changing it changes the precision of every numeric field that every
        /// method returns.
        /// </summary>
        private const int DECIMALS = 4;

        private static double R(double v)
        {
            // Without a MidpointRounding argument, Math.Round rounds exact halves to the even
            // digit (2.5 to zero places gives 2). NaN and infinities pass through unchanged, so
            // degenerate geometry can still yield non-finite values.
            return Math.Round(v, DECIMALS);
        }

        /// <summary>
        /// Uses the same x/y/z keys as the vector overload below, so consumers read points and
        /// plane axes the same way.
        /// </summary>
        private static IDictionary<string, object> Xyz(Point3d p)
        {
            return new Dictionary<string, object>
            {
                ["x"] = R(p.X),
                ["y"] = R(p.Y),
                ["z"] = R(p.Z)
            };
        }

        private static IDictionary<string, object> Xyz(Vector3d v)
        {
            return new Dictionary<string, object>
            {
                ["x"] = R(v.X),
                ["y"] = R(v.Y),
                ["z"] = R(v.Z)
            };
        }

        /// <summary>
        /// Rhino's Interval.Length is T1 minus T0, so a decreasing interval gives a negative
        /// length: T0 = 5, T1 = 2 yields length -3.
        /// </summary>
        private static IDictionary<string, object> IntervalDict(Interval i)
        {
            return new Dictionary<string, object>
            {
                ["t0"] = R(i.T0),
                ["t1"] = R(i.T1),
                ["length"] = R(i.Length)
            };
        }

        /// <summary>
        /// Returns a new instance on each call, so a caller that mutates one empty result cannot
        /// affect another.
        /// </summary>
        private static IDictionary<string, object> Empty()
        {
            return new Dictionary<string, object>();
        }

        // ---------- Public API ----------

        public static IDictionary<string, object> GetLineInfo(Line line)
        {
            try
            {
                // A zero-length line still maps normally, with equal start and end entries and
                // length 0.
                return new Dictionary<string, object>
                {
                    ["start"] = Xyz(line.From),
                    ["end"] = Xyz(line.To),
                    ["length"] = R(line.Length)
                };
            }
            catch (Exception ex) { return LogAndEmpty("GetLineInfo", ex); }
        }

        public static IDictionary<string, object> GetPlaneInfo(Plane plane)
        {
            try
            {
                return new Dictionary<string, object>
                {
                    ["origin"] = Xyz(plane.Origin),
                    ["xAxis"] = Xyz(plane.XAxis),
                    ["yAxis"] = Xyz(plane.YAxis),
                    ["zAxis"] = Xyz(plane.ZAxis)
                };
            }
            catch (Exception ex) { return LogAndEmpty("GetPlaneInfo", ex); }
        }

        public static IDictionary<string, object> GetBoxInfo(Box box)
        {
            try
            {
                // GetPlaneInfo has its own catch, so a failure inside it leaves an empty "plane"
                // entry rather than emptying the whole box dictionary. The x, y and z intervals
                // are measured in the box's own plane coordinates.
                return new Dictionary<string, object>
                {
                    ["plane"] = GetPlaneInfo(box.Plane),
                    ["x"] = IntervalDict(box.X),
                    ["y"] = IntervalDict(box.Y),
                    ["z"] = IntervalDict(box.Z),
                    ["volume"] = R(box.Volume)
                };
            }
            catch (Exception ex) { return LogAndEmpty("GetBoxInfo", ex); }
        }

        public static IDictionary<string, object> GetIntervalInfo(Interval interval)
        {
            try
            {
                // Adds only the exception guard around IntervalDict, which builds the same shape
                // that box and surface domains use.
                return IntervalDict(interval);
            }
            catch (Exception ex) { return LogAndEmpty("GetIntervalInfo", ex); }
        }

        public static IDictionary<string, object> GetArcInfo(Arc arc)
        {
            try
            {
                // The angle is rounded separately in each unit: a quarter arc gives angleRadians
                // 1.5708 and angleDegrees 90.
                return new Dictionary<string, object>
                {
                    ["plane"] = GetPlaneInfo(arc.Plane),
                    ["radius"] = R(arc.Radius),
                    ["angleRadians"] = R(arc.Angle),
                    ["angleDegrees"] = R(arc.AngleDegrees),
                    ["startPoint"] = Xyz(arc.StartPoint),
                    ["endPoint"] = Xyz(arc.EndPoint),
                    ["length"] = R(arc.Length)
                };
            }
            catch (Exception ex) { return LogAndEmpty("GetArcInfo", ex); }
        }

        public static IDictionary<string, object> GetCircleInfo(Circle circle)
        {
            try
            {
                // The circumference is rounded after Rhino computes it, so radius 1 gives 6.2832.
                return new Dictionary<string, object>
                {
                    ["plane"] = GetPlaneInfo(circle.Plane),
                    ["radius"] = R(circle.Radius),
                    ["circumference"] = R(circle.Circumference)
                };
            }
            catch (Exception ex) { return LogAndEmpty("GetCircleInfo", ex); }
        }

        public static IDictionary<string, object> GetCurveInfo(Curve? curve)
        {
            // The null check sits outside the try, so a null input is logged as a warning and
            // never reaches LogAndEmpty's error log.
            if (curve == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "GetCurveInfo", "Null curve passed to mapper method");
                return Empty();
            }
            try
            {
                // GetLength() with no argument uses Rhino's default accuracy. Degree is an integer
                // and is stored without rounding.
                return new Dictionary<string, object>
                {
                    ["closed"] = curve.IsClosed,
                    ["length"] = R(curve.GetLength()),
                    ["start"] = Xyz(curve.PointAtStart),
                    ["end"] = Xyz(curve.PointAtEnd),
                    ["degree"] = curve.Degree
                };
            }
            catch (Exception ex) { return LogAndEmpty("GetCurveInfo", ex); }
        }

        public static IDictionary<string, object> GetPolylineInfo(Polyline? polyline)
        {
            if (polyline == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "GetPolylineInfo", "Null polyline passed to mapper method");
                return Empty();
            }
            try
            {
                int vertexCount = polyline.Count;
                // Guarded so that an empty polyline reports 0 segments instead of -1. Five
                // vertices give four segments, and a closed square repeats its first point, so it
                // also has five vertices and four segments.
                int segmentCount = vertexCount > 0 ? vertexCount - 1 : 0;
                var dict = new Dictionary<string, object>
                {
                    ["closed"] = polyline.IsClosed,
                    ["vertexCount"] = vertexCount,
                    ["segmentCount"] = segmentCount,
                    ["totalLength"] = R(polyline.Length)
                };
                // Indexing requires at least one vertex, so the dictionary for an empty polyline
                // simply lacks the start and end keys.
                if (vertexCount > 0)
                {
                    dict["start"] = Xyz(polyline[0]);
                    dict["end"] = Xyz(polyline[vertexCount - 1]);
                }
                return dict;
            }
            catch (Exception ex) { return LogAndEmpty("GetPolylineInfo", ex); }
        }

        public static IDictionary<string, object> GetBrepInfo(Brep? brep)
        {
            if (brep == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "GetBrepInfo", "Null brep passed to mapper method");
                return Empty();
            }
            try
            {
                // isPlanar heuristic: surface == true and exactly one surface in the set.
                // IsPlanar without a tolerance uses Rhino's default.
                bool isPlanar = brep.IsSurface && brep.Surfaces.Count == 1 && brep.Surfaces[0].IsPlanar();
                // Because the planar test requires a single-surface brep, a multi-face brep
                // reports false even when all its faces lie in one plane. The three counts are
                // topology counts.
                return new Dictionary<string, object>
                {
                    ["faceCount"] = brep.Faces.Count,
                    ["edgeCount"] = brep.Edges.Count,
                    ["vertexCount"] = brep.Vertices.Count,
                    ["isSolid"] = brep.IsSolid,
                    ["isPlanar"] = isPlanar
                };
            }
            catch (Exception ex) { return LogAndEmpty("GetBrepInfo", ex); }
        }

        public static IDictionary<string, object> GetMeshInfo(Mesh? mesh)
        {
            if (mesh == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "GetMeshInfo", "Null mesh passed to mapper method");
                return Empty();
            }
            try
            {
                // Faces.Count counts each triangle or quad as one face.
                return new Dictionary<string, object>
                {
                    ["vertexCount"] = mesh.Vertices.Count,
                    ["faceCount"] = mesh.Faces.Count,
                    ["isClosed"] = mesh.IsClosed
                };
            }
            catch (Exception ex) { return LogAndEmpty("GetMeshInfo", ex); }
        }

        public static IDictionary<string, object> GetNurbsSurfaceInfo(NurbsSurface? surface)
        {
            if (surface == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "GetNurbsSurfaceInfo", "Null surface passed to mapper method");
                return Empty();
            }
            try
            {
                // Index 0 selects the U direction and index 1 the V direction for both the domain
                // and the degree. Degrees stay integers.
                return new Dictionary<string, object>
                {
                    ["isPlanar"] = surface.IsPlanar(),
                    ["uDomain"] = IntervalDict(surface.Domain(0)),
                    ["vDomain"] = IntervalDict(surface.Domain(1)),
                    ["degreeU"] = surface.Degree(0),
                    ["degreeV"] = surface.Degree(1)
                };
            }
            catch (Exception ex) { return LogAndEmpty("GetNurbsSurfaceInfo", ex); }
        }

        /// <summary>
        /// Appends " failed" to the caller's name, so the log reads, for example, "GetArcInfo
        /// failed". Every public method's catch block delegates here, so each one stays on a single
        /// line.
        /// </summary>
        private static IDictionary<string, object> LogAndEmpty(string method, Exception ex)
        {
            DevelopmentLogger.LogError(MAPPER_NAME, ex, method + " failed");
            return Empty();
        }
    }
}
