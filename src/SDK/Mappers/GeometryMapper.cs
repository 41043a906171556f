using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Mapper for component geometry information including pivot, bounds, and port positions.
    /// All methods validate input types and return empty values for invalid inputs.
    /// </summary>
    public class GeometryMapper
    {
        // Cached type arrays for validation (performance optimization)
        private static readonly Type[] DOC_OBJECT_TYPES = new[] { typeof(IGH_DocumentObject) };
        /// <summary>
        /// Each array holds exactly one type, so Validate reports a mismatch by that single type's
        /// name rather than an "or" list.
        /// </summary>
        private static readonly Type[] PARAM_TYPES = new[] { typeof(IGH_Param) };
        
        private const string MAPPER_NAME = "GeometryMapper";

        /// <summary>
        /// Gets the pivot point of a component with type validation.
        /// </summary>
        public static PointF GetPivot(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetPivot), DOC_OBJECT_TYPES))
                return PointF.Empty;

            // Validation only proves obj is non-null; Attributes can still be null, so a missing
            // attribute set also yields PointF.Empty, the same value as a failed check.
            return obj.Attributes?.Pivot ?? PointF.Empty;
        }

        /// <summary>
        /// Gets the bounding rectangle of a component with type validation.
        /// </summary>
        public static RectangleF GetBounds(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetBounds), DOC_OBJECT_TYPES))
                return RectangleF.Empty;

            // RectangleF.Empty is returned both for a failed check and for missing attributes, so
            // callers cannot tell the two apart from the result.
            return obj.Attributes?.Bounds ?? RectangleF.Empty;
        }

        /// <summary>
        /// Gets the input port position of a parameter with type validation.
        /// </summary>
        public static PointF GetInputPortPosition(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, nameof(GetInputPortPosition), PARAM_TYPES))
                return PointF.Empty;

            // A null Attributes gives PointF.Empty, which is also a valid grip position at the
            // origin.
            return param.Attributes?.InputGrip ?? PointF.Empty;
        }

        /// <summary>
        /// Gets the output port position of a parameter with type validation.
        /// </summary>
        public static PointF GetOutputPortPosition(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, nameof(GetOutputPortPosition), PARAM_TYPES))
                return PointF.Empty;

            return param.Attributes?.OutputGrip ?? PointF.Empty;
        }

        /// <summary>
        /// Checks if a component is currently selected with type validation.
        /// </summary>
        public static bool IsSelected(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(IsSelected), DOC_OBJECT_TYPES))
                return false;

            // A failed check and missing attributes both read as not selected.
            return obj.Attributes?.Selected ?? false;
        }

        /// <summary>
        /// Gets the top-level object for a parameter (useful for parameters with owners) with type validation.
        /// </summary>
        public static IGH_DocumentObject GetTopLevelObject(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, nameof(GetTopLevelObject), PARAM_TYPES))
                return null;

            // The null-conditional on param is redundant after validation but harmless; a null
            // top-level or DocObject falls through to the next line.
            var topLevel = param?.Attributes?.GetTopLevel?.DocObject;
            // A parameter with no owning top-level object is treated as its own top-level object,
            // so the result is never null once validation passes.
            return topLevel ?? param;
        }
    }
}
