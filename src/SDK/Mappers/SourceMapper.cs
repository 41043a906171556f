using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.GUI.Gradient;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Graphs;
using Grasshopper.Kernel.Special;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Mapper for Grasshopper source parameters (Number Sliders, Panels, Value Lists, etc.).
    /// Handles extraction and manipulation of data sources in the Grasshopper canvas.
    /// </summary>
    public class SourceMapper
    {
        /// <summary>
        /// Name passed to MapperValidation and the logger so failures can be traced back to this
        /// mapper.
        /// </summary>
        private const string MAPPER_NAME = "SourceMapper";
        /// <summary>
        /// Every public reader validates against the base document-object type only; the concrete
        /// widget type is checked afterwards with a cast or type-name test.
        /// </summary>
        private static readonly Type[] DOC_OBJECT_TYPES = { typeof(IGH_DocumentObject) };

        /// <summary>All documented upstream graph preset names that this mapper can recognise by default.</summary>
        internal static readonly string[] KnownGraphMapperTypes =
        {
            "Bezier",
            "Conic",
            "Gaussian",
            "Linear",
            "Parabola",
            "Perlin",
            "Power",
            "Sine",
            "SineSummation",
            "SquareRoot"
        };

        /// <summary>All documented upstream gradient preset names that this mapper can recognise by default.</summary>
        internal static readonly string[] KnownGradientPresets =
        {
            "Spectrum",
            "Earth",
            "Heat",
            "Forest",
            "Grayscale",
            "Traffic Light"
        };

        #region Number Slider Methods

        /// <summary>Gets the current value of a Number Slider component.</summary>
        public static decimal GetSliderValue(IGH_DocumentObject obj)
        {
            // On a failed validation each getter returns a neutral value (0, false, empty, "N/A"
            // or null) instead of throwing, so callers never need a try block.
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetSliderValue", DOC_OBJECT_TYPES))
                return 0.0m;

            // A non-slider object or a slider without a Slider also yields 0, so a real zero value
            // and a wrong object look the same to the caller.
            return (obj as GH_NumberSlider)?.Slider?.Value ?? 0.0m;
        }

        /// <summary>Gets the minimum value of a Number Slider component.</summary>
        public static decimal GetSliderMinimum(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetSliderMinimum", DOC_OBJECT_TYPES))
                return 0.0m;

            return (obj as GH_NumberSlider)?.Slider?.Minimum ?? 0.0m;
        }

        /// <summary>Gets the maximum value of a Number Slider component.</summary>
        public static decimal GetSliderMaximum(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetSliderMaximum", DOC_OBJECT_TYPES))
                return 0.0m;

            return (obj as GH_NumberSlider)?.Slider?.Maximum ?? 0.0m;
        }

        #endregion

        #region Toggle Methods

        /// <summary>Gets the current boolean value of a Boolean Toggle component.</summary>
        public static bool GetToggleValue(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetToggleValue", DOC_OBJECT_TYPES))
                return false;

            // A non-toggle object reads as false, the same as a toggle that is off.
            return (obj as GH_BooleanToggle)?.Value ?? false;
        }

        #endregion

        #region Value List Methods

        /// <summary>Gets all items from a Value List component.</summary>
        public static string GetValueListAllItems(IGH_DocumentObject obj)
        {
            // "N/A" marks a failed validation; an empty string means either a non-list object or a
            // list with no items.
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetValueListAllItems", DOC_OBJECT_TYPES))
                return "N/A";

            if (obj is GH_ValueList valueList)
            {
                if (valueList.ListItems == null || valueList.ListItems.Count == 0)
                    return string.Empty;

                // Null item names become empty entries, so "a, , b" keeps positions aligned with
                // ListItems.
                var result = string.Join(", ", valueList.ListItems.Select(item => item.Name ?? string.Empty));
                // Truncate to max 1000 characters
                if (result.Length > 1000)
                    result = result.Substring(0, 1000) + "...";
                // Past 1000 characters the text is cut and "..." is appended, so the result can be
                // up to 1003 characters long.
                return result;
            }
            return string.Empty;
        }

        /// <summary>Gets the name of the currently selected item in a Value List component.</summary>
        public static string GetValueListSelectedItem(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetValueListSelectedItem", DOC_OBJECT_TYPES))
                return "N/A";

            if (obj is GH_ValueList valueList)
            {
                // Only the first selected item is reported, even when the list allows several
                // selections.
                var selectedItem = valueList.FirstSelectedItem;
                if (selectedItem != null)
                    return selectedItem.Name ?? string.Empty;
                return string.Empty;
            }
            return string.Empty;
        }

        #endregion

        #region Panel Methods

        /// <summary>Gets the text content of a GH_Panel component.</summary>
        public static string GetPanelContent(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetPanelContent", DOC_OBJECT_TYPES))
                return "N/A";

            if (obj is GH_Panel panel)
            {
                // Cut to 1000 characters plus "..." like the list text; use GetPanelUserText where
                // the exact text must survive a round trip.
                var result = panel.UserText ?? string.Empty;
                // Truncate to max 1000 characters
                if (result.Length > 1000)
                    result = result.Substring(0, 1000) + "...";
                return result;
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the raw UserText from a GH_Panel component without any length-truncation or
        /// "N/A" fallback applied. Returns <c>null</c> when the object is not a GH_Panel.
        /// Intended for snapshot/restore use-cases where the exact original text is required.
        /// </summary>
        public static string? GetPanelUserText(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetPanelUserText", DOC_OBJECT_TYPES))
                return null;

            // Null means "not a panel", while a panel with no text gives an empty string, so a
            // restore can tell the two apart.
            if (obj is GH_Panel panel)
                return panel.UserText ?? string.Empty;

            return null;
        }

        /// <summary>
        /// Writes <paramref name="text"/> into the UserText of a GH_Panel component.
        /// Returns <c>true</c> when the value was applied successfully.
        /// </summary>
        public static bool SetPanelUserText(IGH_DocumentObject obj, string text)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetPanelUserText", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_Panel panel)
            {
                // The text is stored without a length limit and without expiring the solution; the
                // caller decides when to recompute.
                panel.UserText = text;
                return true;
            }

            return false;
        }

        #endregion

        #region Multidimensional Slider Methods

        /// <summary>Gets X, Y, Z values from a Multidimensional Slider component.</summary>
        public static List<decimal> GetMDSliderValues(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetMDSliderValues", DOC_OBJECT_TYPES))
                return new List<decimal>();

            var type = obj?.GetType();
            // The slider is matched by full type name and read by reflection, so a renamed type or
            // a missing X/Y/Z property quietly gives fewer values.
            if (type != null && type.FullName == "Grasshopper.Kernel.Special.GH_MultiDimensionalSlider")
            {
                try
                {
                    // The list holds only the axes that could be read, so its length may be 0 to
                    // 3, and a missing X shifts Y into slot 0.
                    var values = new List<decimal>();
                    var xProp = type.GetProperty("X");
                    var yProp = type.GetProperty("Y");
                    var zProp = type.GetProperty("Z");

                    if (xProp != null)
                    {
                        var xVal = xProp.GetValue(obj);
                        if (xVal != null)
                            values.Add(Convert.ToDecimal(xVal));
                    }
                    if (yProp != null)
                    {
                        var yVal = yProp.GetValue(obj);
                        if (yVal != null)
                            values.Add(Convert.ToDecimal(yVal));
                    }
                    if (zProp != null)
                    {
                        var zVal = zProp.GetValue(obj);
                        if (zVal != null)
                            values.Add(Convert.ToDecimal(zVal));
                    }

                    return values;
                }
                catch
                {
                    // A value that Convert.ToDecimal cannot handle discards every axis read so
                    // far, not only the failing one.
                    return new List<decimal>();
                }
            }
            return new List<decimal>();
        }

        #endregion

        #region Colour Methods

        /// <summary>Gets the colour from a Colour Swatch component.</summary>
        public static Color GetColourSwatchValue(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetColourSwatchValue", DOC_OBJECT_TYPES))
                return Color.Empty;

            if (obj is GH_ColourSwatch swatch)
            {
                return swatch.SwatchColour;
            }
            return Color.Empty;
        }

        /// <summary>Gets the colour from a Colour Picker component.</summary>
        public static Color GetColourPickerValue(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetColourPickerValue", DOC_OBJECT_TYPES))
                return Color.Empty;

            var type = obj?.GetType();
            // Matched by full type name, so a subclass of the picker is not recognised.
            if (type != null && type.FullName == "Grasshopper.Kernel.Special.GH_ColourPickerObject")
            {
                try
                {
                    // The ColourPicker component has a Colour property
                    var colorProp = type.GetProperty("Colour");
                    if (colorProp != null)
                    {
                        var value = colorProp.GetValue(obj);
                        if (value is Color color)
                            return color;
                    }
                }
                catch
                {
                    return Color.Empty;
                }
            }
            return Color.Empty;
        }

        /// <summary>Gets the colour from a Colour Wheel component.</summary>
        public static Color GetColourWheelValue(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetColourWheelValue", DOC_OBJECT_TYPES))
                return Color.Empty;

            var type = obj?.GetType();
            if (type != null && type.FullName == "Grasshopper.Kernel.Special.GH_ColourWheel")
            {
                try
                {
                    // Probe a list of likely public Color property names
                    foreach (var propertyName in new[] { "Colour", "Color", "SwatchColour", "SelectedColour", "WheelColour", "Value" })
                    {
                        var colorProp = type.GetProperty(propertyName);
                        if (colorProp != null && colorProp.PropertyType == typeof(Color))
                        {
                            var value = colorProp.GetValue(obj);
                            if (value is Color color)
                                return color;
                        }
                    }
                }
                catch
                {
                    // Any throwing getter ends the probe at once; later names are not tried.
                    return Color.Empty;
                }
            }
            return Color.Empty;
        }

        /// <summary>Gets the colour from a colour component (ColourSwatch, ColourPicker, ColourWheel).</summary>
        public static Color GetColourValue(IGH_DocumentObject obj)
        {
            // Order matters only if an object passes more than one check; the swatch check runs
            // first.
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetColourValue", DOC_OBJECT_TYPES))
                return Color.Empty;

            // Check all three colour types
            if (ComponentMapper.IsColourSwatch(obj))
                return GetColourSwatchValue(obj);

            if (ComponentMapper.IsColourPicker(obj))
                return GetColourPickerValue(obj);

            if (ComponentMapper.IsColourWheel(obj))
                return GetColourWheelValue(obj);

            return Color.Empty;
        }

        #endregion

        #region Graph Mapper Methods

        /// <summary>
        /// Gets the preset type name of the current GraphMapper curve.
        /// The preset name is the display name of the currently-selected graph in the container's graph library.
        /// Supports all documented upstream GraphMapper presets: Bezier, Conic, Gaussian, Linear,
        /// Parabola, Perlin, Power, Sine, SineSummation, SquareRoot.
        /// </summary>
        public static string GetGraphMapperType(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetGraphMapperType", DOC_OBJECT_TYPES))
                return string.Empty;

            // A mapper without a container yields an empty string, the same as a failed
            // validation.
            if (obj is not GH_GraphMapper graphMapper || graphMapper.Container == null)
                return string.Empty;

            var activeGraph = GetActiveGraphFromContainer(graphMapper.Container);
            if (activeGraph == null)
                return string.Empty;

            // Return the graph's display name — this is the preset identifier the user selects
            var presetName = activeGraph.Name;
            // The type name is used only when the graph has no usable display name.
            if (string.IsNullOrWhiteSpace(presetName))
            {
                // Fallback: derive a human-readable label from the type name
                presetName = activeGraph.GetType().Name;
                // Example: a graph type named "GH_SineGraph" becomes "Sine"; a name that lacks the
                // prefix or suffix keeps that part.
                if (presetName.StartsWith("GH_", StringComparison.Ordinal))
                    presetName = presetName.Substring(3);
                if (presetName.EndsWith("Graph", StringComparison.Ordinal))
                    presetName = presetName.Substring(0, presetName.Length - 5);
            }

            return presetName;
        }

        internal static IGH_Graph? GetActiveGraphFromContainer(object? container)
        {
            if (container == null)
                return null;

            var type = container.GetType();
            // The first listed property that returns an IGH_Graph wins; a getter that throws is
            // skipped and the next name is tried.
            foreach (var propertyName in new[] { "Graph", "ActiveGraph", "CurrentGraph", "SelectedGraph" })
            {
                var property = type.GetProperty(propertyName);
                if (property == null)
                    continue;

                try
                {
                    if (property.GetValue(container) is IGH_Graph graph)
                        return graph;
                }
                catch
                {
                }
            }

            return null;
        }

        #endregion

        #region Gradient Methods

        /// <summary>
        /// Gets the preset name of the current GradientControl gradient.
        /// Compares the live gradient against all documented upstream presets via grip-state equality.
        /// Returns "Custom" if the gradient does not match any known preset.
        /// </summary>
        public static string GetGradientPreset(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetGradientPreset", DOC_OBJECT_TYPES))
                return string.Empty;

            if (obj is not GH_GradientControl gradientControl)
                return string.Empty;

            // Grasshopper's GH_Gradient has no public preset-name property.
            // Detect the preset by comparing grip positions and colours against each known preset.
            var gradient = GetActiveGradient(gradientControl);
            if (gradient == null)
                return string.Empty;

            // Presets come by reflection from GH_Gradient's static factories, so the names
            // returned are factory method names, not the KnownGradientPresets strings.
            foreach (var preset in EnumerateGradientPresets())
            {
                if (GradientsMatch(gradient, preset.Item2))
                    return preset.Item1;
            }

            // Also returned when the gradient has no grips that match any preset, or when no
            // preset could be built.
            return "Custom";
        }

        internal static GH_Gradient? GetActiveGradient(GH_GradientControl gradient)
        {
            var type = typeof(GH_GradientControl);
            foreach (var propertyName in new[] { "Gradient", "ActiveGradient", "CurrentGradient" })
            {
                var property = type.GetProperty(propertyName);
                if (property == null)
                    continue;

                try
                {
                    if (property.GetValue(gradient) is GH_Gradient activeGradient)
                        return activeGradient;
                }
                catch
                {
                }
            }

            return null;
        }

        internal static IEnumerable<Tuple<string, GH_Gradient>> EnumerateGradientPresets()
        {
            // Every public static parameterless method returning a GH_Gradient counts as a preset,
            // and each one builds a fresh instance on every enumeration.
            var methods = typeof(GH_Gradient).GetMethods(BindingFlags.Public | BindingFlags.Static);
            foreach (var method in methods)
            {
                if (method.GetParameters().Length != 0)
                    continue;

                if (!typeof(GH_Gradient).IsAssignableFrom(method.ReturnType))
                    continue;

                GH_Gradient? preset = null;
                try
                {
                    preset = method.Invoke(null, null) as GH_Gradient;
                }
                catch
                {
                }

                if (preset != null)
                    yield return Tuple.Create(method.Name, preset);
            }
        }

        /// <summary>
        /// Gradients match only when grip count, order, position and both side colours agree;
        /// position allows a 1e-6 tolerance, colour none.
        /// </summary>
        private static bool GradientsMatch(GH_Gradient a, GH_Gradient b)
        {
            if (a == null || b == null)
                return false;

            if (a.GripCount != b.GripCount)
                return false;

            for (var i = 0; i < a.GripCount; i++)
            {
                var gripA = GetGrip(a, i);
                var gripB = GetGrip(b, i);
                if (gripA == null || gripB == null)
                    return false;

                // The tolerance absorbs float noise in stored grip parameters, so values such as
                // 0.5 and 0.5000000001 still match.
                if (Math.Abs(gripA.Parameter - gripB.Parameter) > 1e-6)
                    return false;

                // ToArgb compares only the colour value, so a named colour and the same ARGB built
                // from numbers compare equal.
                if (gripA.ColourLeft.ToArgb() != gripB.ColourLeft.ToArgb())
                    return false;

                if (gripA.ColourRight.ToArgb() != gripB.ColourRight.ToArgb())
                    return false;
            }

            return true;
        }

        internal static GH_Grip? GetGrip(GH_Gradient gradient, int index)
        {
            if (gradient == null)
                return null;

            // The indexer is looked up on each call; a missing indexer or an index out of range
            // gives null, which makes GradientsMatch fail.
            var gripProperty = typeof(GH_Gradient).GetProperty("Grip", new[] { typeof(int) });
            if (gripProperty == null)
                return null;

            try
            {
                return gripProperty.GetValue(gradient, new object[] { index }) as GH_Grip;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Image Sampler Methods

        /// <summary>Gets the file path from an Image Sampler component.</summary>
        public static string GetImageSamplerPath(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetImageSamplerPath", DOC_OBJECT_TYPES))
                return string.Empty;

            if (obj is GH_ImageSampler imageSampler)
            {
                return imageSampler.ImageFilePath ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the sampler interval (U0, U1, V0, V1) of an Image Sampler component.
        /// Returns null when the component is not a GH_ImageSampler or SamplerDomain is unavailable.
        /// </summary>
        public static Tuple<double, double, double, double>? GetImageSamplerInterval(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetImageSamplerInterval", DOC_OBJECT_TYPES))
                return null;

            if (obj is not GH_ImageSampler imageSampler)
                return null;

            return TryGetImageSamplerInterval(imageSampler);
        }

        /// <summary>
        /// Gets the sampling filter of an Image Sampler component as a string.
        /// Returns an empty string when the filter cannot be read.
        /// </summary>
        public static string GetImageSamplerChannel(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetImageSamplerChannel", DOC_OBJECT_TYPES))
                return string.Empty;

            if (obj is not GH_ImageSampler imageSampler)
                return string.Empty;

            try
            {
                var filter = imageSampler.SamplerFilter;
                // The enum value comes back as its name; an empty string means the read failed,
                // not an empty filter.
                return filter.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the interpolate flag of an Image Sampler component.
        /// Returns false when the flag cannot be read.
        /// </summary>
        public static bool GetImageSamplerInterpolate(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetImageSamplerInterpolate", DOC_OBJECT_TYPES))
                return false;

            if (obj is not GH_ImageSampler imageSampler)
                return false;

            try
            {
                return imageSampler.SamplerInterpolate;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the wrap mode of an Image Sampler component as a string.
        /// </summary>
        public static string GetImageSamplerWrapMode(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetImageSamplerWrapMode", DOC_OBJECT_TYPES))
                return string.Empty;

            if (obj is not GH_ImageSampler imageSampler)
                return string.Empty;

            try
            {
                var wrapMode = imageSampler.SamplerWrapMode;
                return wrapMode.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        internal static Tuple<double, double, double, double>? TryGetImageSamplerInterval(GH_ImageSampler sampler)
        {
            try
            {
                var domain = sampler.SamplerDomain;
                // The tuple order is U0, U1, V0, V1, and any failure to read the domain gives null
                // instead of a partial value.
                return Tuple.Create(domain.U0, domain.U1, domain.V0, domain.V1);
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Expression Methods

        /// <summary>
        /// Reads the current Grasshopper expression string from an Expression component (param or VB.NET).
        /// Returns empty string when the component type is not recognised as an expression component.
        /// </summary>
        public static string GetExpression(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "GetExpression", DOC_OBJECT_TYPES))
                return string.Empty;

            // The object must pass the expression check first, and the property must be a readable
            // string, or an empty string is returned.
            if (!ComponentMapper.IsExpression(obj))
                return string.Empty;

            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // NonPublic is included so that an Expression property that is not public is still
            // found.
            var property = obj!.GetType().GetProperty("Expression", flags);
            if (property == null || !property.CanRead || property.PropertyType != typeof(string))
                return string.Empty;

            try
            {
                return property.GetValue(obj) as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        #endregion
    }
}
