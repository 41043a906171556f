using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.GUI.Gradient;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Graphs;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Layer 3: Canvas Editor - Canvas editing (add/remove components, set values).
    /// Located at: SDK/Mappers/EditorMapper.cs
    /// </summary>
    public class EditorMapper
    {
        #region Constants

        private const string MAPPER_NAME = "EditorMapper";
        private static readonly Type[] DOC_TYPES = { typeof(GH_Document) };
        private static readonly Type[] DOC_OBJECT_TYPES = { typeof(IGH_DocumentObject) };
        private static readonly Type[] COMPONENT_TYPES = { typeof(IGH_Component) };
        private static readonly Type[] PARAM_TYPES = { typeof(IGH_Param) };
        private static readonly Type[] GROUP_TYPES = { typeof(GH_Group) };

        // MD Slider GUID
        private static readonly Guid MD_SLIDER_COMPONENT_GUID = new Guid("318dacd7-9073-4ede-b043-a0c132eb77e0");
        
        // Random color generation for groups
        private static readonly Color[] _groupColourPalette = new Color[]
        {
            Color.FromArgb(150, 170, 170, 170), // Light grey
            Color.FromArgb(150, 170, 200, 180), // Light green-grey
            Color.FromArgb(150, 180, 200, 220), // Light blue-grey
            Color.FromArgb(150, 200, 180, 200), // Light purple-grey
            Color.FromArgb(150, 220, 195, 170), // Light orange-grey
            Color.FromArgb(150, 180, 210, 200), // Light teal-grey
            Color.FromArgb(150, 215, 205, 165), // Light yellow-grey
            Color.FromArgb(150, 215, 180, 195), // Light pink-grey
            Color.FromArgb(150, 225, 215, 170), // Light cream-grey
            Color.FromArgb(150, 225, 185, 175), // Light salmon-grey
            Color.FromArgb(150, 185, 190, 220), // Light periwinkle-grey
            Color.FromArgb(150, 175, 210, 195), // Light mint-grey
            Color.FromArgb(150, 205, 190, 215), // Light lavender-grey
            Color.FromArgb(150, 225, 195, 200), // Light rose-grey
            Color.FromArgb(150, 225, 200, 175), // Light apricot-grey
            Color.FromArgb(150, 170, 205, 205), // Light cyan-grey
            Color.FromArgb(150, 185, 195, 205), // Light sky-grey
            Color.FromArgb(150, 195, 205, 170), // Light sage-grey
            Color.FromArgb(150, 210, 175, 180), // Light blush-grey
            Color.FromArgb(150, 180, 215, 215), // Light aqua-grey
            Color.FromArgb(150, 175, 195, 215), // Light cornflower-grey
            Color.FromArgb(150, 205, 190, 180), // Light tan-grey
            Color.FromArgb(150, 190, 215, 180), // Light olive-grey
            Color.FromArgb(150, 200, 180, 190)  // Light mauve-grey
        };
        
        private static readonly Random _groupColourRandom = new Random();
        private static readonly object _groupColourLock = new object();
        
        /// <summary>
        /// Picks a random color from the predefined color palette.
        /// Thread-safe implementation.
        /// </summary>
        private static Color PickRandomGroupColour()
        {
            // System.Random is not thread-safe, so every draw from the shared instance is
            // serialised through this lock.
            lock (_groupColourLock)
            {
                // Next(n) returns a value from 0 to n-1, so the index always lies within the
                // 24-entry palette.
                return _groupColourPalette[_groupColourRandom.Next(_groupColourPalette.Length)];
            }
        }

        #endregion

        #region Component Creation

        /// <summary>
        /// Adds a component to the document by GUID.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="componentGuid">Component GUID</param>
        /// <param name="position">Canvas position</param>
        /// <returns>Created component, or null on failure</returns>
        public static IGH_DocumentObject AddComponentByGuid(GH_Document document, Guid componentGuid, PointF position)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "AddComponentByGuid", DOC_TYPES))
                return null;

            if (componentGuid == Guid.Empty)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "AddComponentByGuid", "Component GUID is empty");
                return null;
            }

            try
            {
                // The proxy comes from the component server's catalogue. An unknown GUID returns
                // null and no object is created.
                var proxy = CanvasMapper.FindProxyByGuid(componentGuid);
                if (proxy == null)
                {
                    DevelopmentLogger.LogWarning(MAPPER_NAME, "AddComponentByGuid", $"Component not found for GUID: {componentGuid}");
                    return null;
                }

                var component = proxy.CreateInstance();
                if (component == null)
                {
                    DevelopmentLogger.LogWarning(MAPPER_NAME, "AddComponentByGuid", $"Failed to create instance for GUID: {componentGuid}");
                    return null;
                }

                // Initialize attributes (required for some components)
                component.CreateAttributes();

                // Set position with null check
                if (component.Attributes != null)
                {
                    component.Attributes.Pivot = position;
                }

                // AddObject with false performs no undo recording here, so the addition cannot be
                // undone from the canvas history.
                document.AddObject(component, false);

                return component;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "AddComponentByGuid", "Failed to add component: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Adds a component to the document by GUID (overload).
        /// </summary>
        public static IGH_DocumentObject AddComponentByGuid(GH_Document document, Guid componentGuid)
        {
            // This overload places the component at canvas point (50, 50).
            return AddComponentByGuid(document, componentGuid, new PointF(50f, 50f));
        }

        /// <summary>
        /// Adds a component to the document by name.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="componentName">Component name</param>
        /// <param name="position">Canvas position</param>
        /// <returns>Created component, or null on failure</returns>
        public static IGH_DocumentObject AddComponentByName(GH_Document document, string componentName, PointF position)
        {
            // The name lookup returns Guid.Empty on no match, and the call then returns null
            // without logging here.
            var guid = CanvasMapper.FindComponentGuidByName(componentName);
            if (guid == Guid.Empty)
                return null;

            return AddComponentByGuid(document, guid, position);
        }

        /// <summary>
        /// Adds a component to the document by name (overload).
        /// </summary>
        public static IGH_DocumentObject AddComponentByName(GH_Document document, string componentName)
        {
            return AddComponentByName(document, componentName, new PointF(50f, 50f));
        }

        /// <summary>
        /// Creates a number slider on the canvas with optional value range.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="position">Canvas position</param>
        /// <param name="minimum">Minimum value</param>
        /// <param name="maximum">Maximum value</param>
        /// <param name="value">Current value</param>
        /// <param name="decimalPlaces">Decimal precision</param>
        /// <returns>Created slider, or null on failure</returns>
        public static GH_NumberSlider CreateNumberSlider(
            GH_Document document,
            PointF position,
            decimal minimum = 0,
            decimal maximum = 100,
            decimal value = 50,
            int decimalPlaces = 2)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "CreateNumberSlider", DOC_TYPES))
                return null;

            try
            {
                var slider = new GH_NumberSlider();
                slider.CreateAttributes();
                slider.Attributes.Pivot = position;

                // The minimum and maximum are set before the value, so SetSliderValue works
                // against the requested range rather than the default one.
                slider.Slider.Minimum = minimum;
                slider.Slider.Maximum = maximum;
                slider.Slider.DecimalPlaces = decimalPlaces;
                // SetSliderValue applies the slider's own rules to a value outside the range or
                // with extra decimals.
                slider.SetSliderValue(value);

                document.AddObject(slider, false);

                return slider;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreateNumberSlider", "Failed to create slider: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates a boolean toggle on the canvas.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="position">Canvas position</param>
        /// <param name="value">Initial value (true/false)</param>
        /// <returns>Created toggle, or null on failure</returns>
        public static GH_BooleanToggle CreateBooleanToggle(
            GH_Document document,
            PointF position,
            bool value = false)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "CreateBooleanToggle", DOC_TYPES))
                return null;

            try
            {
                var toggle = new GH_BooleanToggle();
                toggle.CreateAttributes();
                toggle.Attributes.Pivot = position;
                toggle.Value = value;

                document.AddObject(toggle, false);

                return toggle;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreateBooleanToggle", "Failed to create toggle: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates a panel on the canvas.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="position">Canvas position</param>
        /// <param name="content">Panel text content</param>
        /// <returns>Created panel, or null on failure</returns>
        public static GH_Panel CreatePanel(
            GH_Document document,
            PointF position,
            string content = "")
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "CreatePanel", DOC_TYPES))
                return null;

            try
            {
                var panel = new GH_Panel();
                panel.CreateAttributes();
                panel.Attributes.Pivot = position;

                // Null or empty content keeps the panel's default text.
                if (!string.IsNullOrEmpty(content))
                {
                    panel.SetUserText(content);
                }

                document.AddObject(panel, false);

                return panel;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreatePanel", "Failed to create panel: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates a value list on the canvas.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="position">Canvas position</param>
        /// <param name="items">List of name-expression pairs</param>
        /// <returns>Created value list, or null on failure</returns>
        public static GH_ValueList CreateValueList(
            GH_Document document,
            PointF position,
            Dictionary<string, string> items = null)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "CreateValueList", DOC_TYPES))
                return null;

            try
            {
                var list = new GH_ValueList();
                list.CreateAttributes();
                list.Attributes.Pivot = position;

                // Without items, the list keeps its built-in default entries. With items, those
                // defaults are cleared first.
                if (items != null && items.Count > 0)
                {
                    list.ListItems.Clear();
                    foreach (var kvp in items)
                    {
                        // Dictionary keys make the names unique. The order follows the
                        // dictionary's enumeration order.
                        var item = new GH_ValueListItem(kvp.Key, kvp.Value);
                        list.ListItems.Add(item);
                    }

                    // Select first item if available
                    if (list.ListItems.Count > 0)
                    {
                        // A selection is made so the new list outputs a value straight away.
                        list.SelectItem(0);
                    }
                }

                document.AddObject(list, false);

                return list;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreateValueList", "Failed to create value list: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates an MD Slider (Multi-Dimensional Slider) on the canvas.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="position">Canvas position</param>
        /// <param name="use3D">Whether to enable 3D mode (X, Y, Z)</param>
        /// <param name="xMin">X-axis minimum</param>
        /// <param name="xMax">X-axis maximum</param>
        /// <param name="xValue">X-axis current value</param>
        /// <param name="yMin">Y-axis minimum</param>
        /// <param name="yMax">Y-axis maximum</param>
        /// <param name="yValue">Y-axis current value</param>
        /// <param name="zMin">Z-axis minimum</param>
        /// <param name="zMax">Z-axis maximum</param>
        /// <param name="zValue">Z-axis current value</param>
        /// <returns>Created MD Slider, or null on failure</returns>
        public static IGH_DocumentObject CreateMDSlider(
            GH_Document document,
            PointF position,
            bool use3D = false,
            double xMin = -1.0,
            double xMax = 1.0,
            double xValue = 0.0,
            double yMin = -1.0,
            double yMax = 1.0,
            double yValue = 0.0,
            double zMin = -1.0,
            double zMax = 1.0,
            double zValue = 0.0)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "CreateMDSlider", DOC_TYPES))
                return null;

            try
            {
                // Create MD Slider using proper Grasshopper API
                var mdSlider = AddComponentByGuid(document, MD_SLIDER_COMPONENT_GUID, position);
                if (mdSlider == null)
                {
                    DevelopmentLogger.LogError(MAPPER_NAME, "CreateMDSlider", "Failed to create MD Slider - component not found in ComponentServer");
                    return null;
                }

                var sliderType = mdSlider.GetType();

                // Verify this is actually an MD Slider
                if (sliderType.FullName != "Grasshopper.Kernel.Special.GH_MultiDimensionalSlider")
                {
                    DevelopmentLogger.LogWarning(MAPPER_NAME, "CreateMDSlider", $"Unexpected type created: {sliderType.FullName}");
                }

                // The interval is set before the value for each axis, because the value is
                // normalised against the interval current at that moment.
                SetMDSliderDimensionInterval(mdSlider, sliderType, "X", xMin, xMax);
                SetMDSliderDimensionValue(mdSlider, sliderType, "X", xValue);

                SetMDSliderDimensionInterval(mdSlider, sliderType, "Y", yMin, yMax);
                SetMDSliderDimensionValue(mdSlider, sliderType, "Y", yValue);

                if (use3D)
                {
                    SetMDSliderDimensionInterval(mdSlider, sliderType, "Z", zMin, zMax);
                    SetMDSliderDimensionValue(mdSlider, sliderType, "Z", zValue);
                }

                // The mode is set after the intervals and values. In 2D mode the Z interval and
                // value are left at whatever the new component holds.
                SetMDSlider3DMode(mdSlider, sliderType, use3D);

                return mdSlider;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreateMDSlider", "Failed to create MD Slider: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets a dimension value on an MD Slider via reflection.
        /// </summary>
        private static bool SetMDSliderDimensionValue(object mdSlider, Type type, string dimension, double value)
        {
            if (mdSlider == null || type == null || string.IsNullOrEmpty(dimension))
                return false;

            try
            {
                // Get the Value property (which holds the X, Y, Z components)
                var valueProperty = type.GetProperty("Value");
                if (valueProperty == null)
                    return false;

                // The dimension is written on the object returned by this getter. If Value is a
                // struct, that object is a boxed copy, and the change only reaches the slider
                // through the write-back below.
                var valueObj = valueProperty.GetValue(mdSlider);
                if (valueObj == null)
                    return false;

                // Get the specific dimension property (X, Y, Z)
                var dimensionProperty = valueObj.GetType().GetProperty(dimension);
                if (dimensionProperty == null || !dimensionProperty.CanWrite)
                    return false;

                // The incoming value is in real space; convert it to a normalised t in [0, 1]
                // against the current interval. Without a usable (non-zero-width) interval
                // the raw value is written.
                double normalised = value;
                // Normalisation example: an interval of [-1, 1] and a value of 0.5 give t = (0.5 -
                // -1) / (1 - -1) = 0.75; a value of 3 gives t = 2, which is clamped to 1. A width
                // of 1e-12 or less would divide by almost zero, so such an interval keeps the raw
                // value.
                if (TryGetMDSliderInterval(mdSlider, type, dimension, out double intervalMin, out double intervalMax)
                    && Math.Abs(intervalMax - intervalMin) > 1e-12)
                {
                    double t = (value - intervalMin) / (intervalMax - intervalMin);
                    if (t < 0.0 || t > 1.0)
                    {
                        // Out-of-range inputs are clamped to the interval boundary.
                        t = Math.Max(0.0, Math.Min(1.0, t));
                    }
                    normalised = t;
                }

                // Set the value with proper type conversion
                dimensionProperty.SetValue(valueObj, Convert.ChangeType(normalised, dimensionProperty.PropertyType));

                // If the Value property is readable and writable, write it back
                if (valueProperty.CanWrite)
                {
                    // Write-back that commits the changed copy. Without it, a struct-typed Value
                    // would keep its old X/Y/Z and the call would still report success.
                    valueProperty.SetValue(mdSlider, valueObj);
                }

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Reads the current interval (min/max) for a given dimension on an MD Slider
        /// from its {Dim}Interval property, accepting either T0/T1 or Min/Max bounds.
        /// </summary>
        /// <param name="mdSlider">The MD Slider instance.</param>
        /// <param name="type">Slider runtime type (already resolved by caller).</param>
        /// <param name="dimension">X, Y, or Z.</param>
        /// <param name="min">Output: interval lower bound (only set on success).</param>
        /// <param name="max">Output: interval upper bound (only set on success).</param>
        /// <returns>True if an interval was located and both bounds read successfully.</returns>
        private static bool TryGetMDSliderInterval(object mdSlider, Type type, string dimension, out double min, out double max)
        {
            // The out values must be assigned on every path. Callers only read them after a true
            // return.
            min = 0.0;
            max = 0.0;
            try
            {
                object intervalObj = type.GetProperty(dimension + "Interval")?.GetValue(mdSlider);
                if (intervalObj == null)
                    return false;

                var intervalType = intervalObj.GetType();
                // Interval types name their bounds either T0/T1 or Min/Max. T0/T1 is tried first,
                // and a type that has neither pair is reported as no interval.
                var lowerBoundProperty = intervalType.GetProperty("T0") ?? intervalType.GetProperty("Min");
                var upperBoundProperty = intervalType.GetProperty("T1") ?? intervalType.GetProperty("Max");
                if (lowerBoundProperty == null || upperBoundProperty == null)
                    return false;

                min = Convert.ToDouble(lowerBoundProperty.GetValue(intervalObj));
                max = Convert.ToDouble(upperBoundProperty.GetValue(intervalObj));
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Sets the range (min/max) on an MD Slider dimension via reflection.
        /// </summary>
        private static bool SetMDSliderDimensionInterval(object mdSlider, Type type, string dimension, double min, double max)
        {
            try
            {
                // Try an interval-typed property first: {Dim}Interval, {Dim}Domain or {Dim}Range
                string[] intervalPropertyCandidates = new[] { dimension + "Interval", dimension + "Domain", dimension + "Range" };

                foreach (string propertyName in intervalPropertyCandidates)
                {
                    var prop = type.GetProperty(propertyName);
                    if (prop != null && prop.CanWrite)
                    {
                        Type intervalType = prop.PropertyType;

                        // Tier 1: Constructor with (double, double)
                        var intervalCtor = intervalType.GetConstructor(new[] { typeof(double), typeof(double) });
                        if (intervalCtor != null)
                        {
                            var intervalObj = intervalCtor.Invoke(new object[] { min, max });
                            prop.SetValue(mdSlider, intervalObj);
                            return true;
                        }

                        // Tier 2: Existing instance — try setting T0/T1 or Min/Max properties
                        var existingInterval = prop.GetValue(mdSlider);
                        if (existingInterval != null)
                        {
                            var innerT0 = intervalType.GetProperty("T0") ?? intervalType.GetProperty("Min");
                            var innerT1 = intervalType.GetProperty("T1") ?? intervalType.GetProperty("Max");

                            if (innerT0 != null && innerT0.CanWrite) innerT0.SetValue(existingInterval, min);
                            if (innerT1 != null && innerT1.CanWrite) innerT1.SetValue(existingInterval, max);

                            // Assigning back is what makes Tier 2 take effect when GetValue
                            // returned a boxed copy.
                            prop.SetValue(mdSlider, existingInterval);
                            return true;
                        }
                    }
                }

                // Tier 3: Separate Min/Max properties as a final fallback.
                var legacyMin = type.GetProperty(dimension + "Min") ?? type.GetProperty("Min" + dimension);
                var legacyMax = type.GetProperty(dimension + "Max") ?? type.GetProperty("Max" + dimension);
                if (legacyMin != null && legacyMin.CanWrite) legacyMin.SetValue(mdSlider, min);
                if (legacyMax != null && legacyMax.CanWrite) legacyMax.SetValue(mdSlider, max);

                // True means a legacy property was found, not that a value was written. A
                // read-only pair still returns true.
                if (legacyMin != null || legacyMax != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Sets the 3D mode on an MD Slider via reflection.
        /// </summary>
        private static bool SetMDSlider3DMode(object mdSlider, Type type, bool enable3D)
        {
            try
            {
                // Set the first writable boolean property found among several candidate names.
                string[] modeProps = new[] { "UseZ", "Is3D", "ZEnabled", "Use3DMode", "ThreeDimensional" };
                foreach (string propName in modeProps)
                {
                    var prop = type.GetProperty(propName);
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(bool))
                    {
                        prop.SetValue(mdSlider, enable3D);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Creates a colour swatch on the canvas.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="position">Canvas position</param>
        /// <param name="color">Initial colour</param>
        /// <returns>Created colour swatch, or null on failure</returns>
        public static GH_ColourSwatch CreateColourSwatch(
            GH_Document document,
            PointF position,
            Color color)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "CreateColourSwatch", DOC_TYPES))
                return null;

            try
            {
                var swatch = new GH_ColourSwatch();
                swatch.CreateAttributes();
                swatch.Attributes.Pivot = position;
                swatch.SwatchColour = color;

                document.AddObject(swatch, false);

                return swatch;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreateColourSwatch", "Failed to create colour swatch: " + ex.Message);
                return null;
            }
        }

        #endregion

        #region Component Manipulation

        /// <summary>
        /// Removes a component from the document.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="obj">Object to remove</param>
        /// <returns>True if successful</returns>
        public static bool RemoveComponent(GH_Document document, IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "RemoveComponent", DOC_TYPES))
                return false;

            if (obj == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "RemoveComponent", "Object is null");
                return false;
            }

            try
            {
                // The object is removed without undo recording. Wires to it are handled by the
                // document.
                document.RemoveObject(obj, false);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "RemoveComponent", "Failed to remove component: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes a component from the document by instance GUID.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="instanceGuid">Instance GUID</param>
        /// <returns>True if successful</returns>
        public static bool RemoveComponentByGuid(GH_Document document, Guid instanceGuid)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "RemoveComponentByGuid", DOC_TYPES))
                return false;

            if (instanceGuid == Guid.Empty)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "RemoveComponentByGuid", "Instance GUID is empty");
                return false;
            }

            try
            {
                // The false argument limits the search to top-level document objects.
                var obj = document.FindObject(instanceGuid, false);
                if (obj == null)
                {
                    DevelopmentLogger.LogWarning(MAPPER_NAME, "RemoveComponentByGuid", $"Object not found for GUID: {instanceGuid}");
                    return false;
                }

                return RemoveComponent(document, obj);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "RemoveComponentByGuid", "Failed to remove component: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the position of an object on the canvas.
        /// </summary>
        /// <param name="obj">Object to modify</param>
        /// <param name="position">New position</param>
        /// <returns>True if successful</returns>
        public static bool SetComponentPosition(IGH_DocumentObject obj, PointF position)
        {
            if (obj == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetComponentPosition", "Object is null");
                return false;
            }

            try
            {
                // Null check for Attributes
                if (obj.Attributes != null)
                {
                    obj.Attributes.Pivot = position;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "SetComponentPosition", "Failed to set position: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the enabled/locked state of a component.
        /// </summary>
        /// <param name="obj">Object to modify</param>
        /// <param name="locked">Locked state</param>
        /// <returns>True if successful</returns>
        public static bool SetLocked(IGH_DocumentObject obj, bool locked)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetLocked", DOC_OBJECT_TYPES))
                return false;

            // Only active objects can be locked. Other document objects return false without any
            // change.
            if (obj is IGH_ActiveObject activeObj)
            {
                activeObj.Locked = locked;
                // The solution is expired so that locking or unlocking takes effect in the
                // computed results.
                obj.ExpireSolution(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the enabled state of a component (opposite of Locked).
        /// </summary>
        /// <param name="obj">Object to modify</param>
        /// <param name="enabled">Enabled state</param>
        /// <returns>True if successful</returns>
        public static bool SetEnabled(IGH_DocumentObject obj, bool enabled)
        {
            // Enabled is the inverse of Locked, so enabling means unlocking.
            return SetLocked(obj, !enabled);
        }

        /// <summary>
        /// Sets the preview enabled state of a component.
        /// </summary>
        /// <param name="obj">Object to modify</param>
        /// <param name="enabled">Preview enabled state</param>
        /// <returns>True if successful</returns>
        public static bool SetPreviewEnabled(IGH_DocumentObject obj, bool enabled)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetPreviewEnabled", DOC_OBJECT_TYPES))
                return false;

            if (obj is IGH_PreviewObject previewObj)
            {
                // Preview enabled is stored inversely as Hidden.
                previewObj.Hidden = !enabled;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the hidden state of a component's preview.
        /// </summary>
        /// <param name="obj">Object to modify</param>
        /// <param name="hidden">Hidden state</param>
        /// <returns>True if successful</returns>
        public static bool SetHidden(IGH_DocumentObject obj, bool hidden)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetHidden", DOC_OBJECT_TYPES))
                return false;

            if (obj is IGH_PreviewObject previewObj)
            {
                previewObj.Hidden = hidden;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the nickname (custom name) of a component.
        /// </summary>
        /// <param name="obj">Object to modify</param>
        /// <param name="nickName">New nickname</param>
        /// <returns>True if successful</returns>
        public static bool SetNickName(IGH_DocumentObject obj, string nickName)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetNickName", DOC_OBJECT_TYPES))
                return false;

            if (obj != null)
            {
                // A null nickname is stored as an empty string.
                obj.NickName = nickName ?? string.Empty;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the selected state of a component.
        /// </summary>
        /// <param name="obj">Object to modify</param>
        /// <param name="selected">Selected state</param>
        /// <returns>True if successful</returns>
        public static bool SetSelected(IGH_DocumentObject obj, bool selected)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetSelected", DOC_OBJECT_TYPES))
                return false;

            try
            {
                // Null check for Attributes
                if (obj?.Attributes != null)
                {
                    obj.Attributes.Selected = selected;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "SetSelected", "Error setting selected state: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the data mapping mode for a parameter.
        /// </summary>
        /// <param name="param">Parameter to modify</param>
        /// <param name="mapping">Data mapping mode</param>
        /// <returns>True if successful</returns>
        public static bool SetDataMapping(IGH_Param param, GH_DataMapping mapping)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "SetDataMapping", PARAM_TYPES))
                return false;

            try
            {
                param.DataMapping = mapping;
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetDataMapping", "Failed to set data mapping: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the simplify option for a parameter.
        /// </summary>
        /// <param name="param">Parameter to modify</param>
        /// <param name="simplify">Simplify option</param>
        /// <returns>True if successful</returns>
        public static bool SetSimplify(IGH_Param param, bool simplify)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "SetSimplify", PARAM_TYPES))
                return false;

            try
            {
                param.Simplify = simplify;
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetSimplify", "Failed to set simplify: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the reverse option for a parameter.
        /// </summary>
        /// <param name="param">Parameter to modify</param>
        /// <param name="reverse">Reverse option</param>
        /// <returns>True if successful</returns>
        public static bool SetReverse(IGH_Param param, bool reverse)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "SetReverse", PARAM_TYPES))
                return false;

            try
            {
                param.Reverse = reverse;
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetReverse", "Failed to set reverse: " + ex.Message);
                return false;
            }
        }

        #endregion

        #region Value Manipulation

        /// <summary>
        /// Sets the value of a number slider.
        /// </summary>
        /// <param name="obj">Slider object</param>
        /// <param name="value">New value</param>
        /// <param name="minimum">Optional minimum</param>
        /// <param name="maximum">Optional maximum</param>
        /// <param name="decimalPlaces">Optional decimal precision</param>
        /// <returns>True if successful</returns>
        public static bool SetSliderValue(
            IGH_DocumentObject obj,
            decimal value,
            decimal? minimum = null,
            decimal? maximum = null,
            int? decimalPlaces = null)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetSliderValue", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_NumberSlider slider)
            {
                try
                {
                    // Range and precision are applied before the value, so the new value is fitted
                    // to the new bounds. Each bound is independent and optional.
                    if (minimum.HasValue)
                        slider.Slider.Minimum = minimum.Value;
                    if (maximum.HasValue)
                        slider.Slider.Maximum = maximum.Value;
                    if (decimalPlaces.HasValue)
                        slider.Slider.DecimalPlaces = decimalPlaces.Value;

                    slider.SetSliderValue(value);
                    // The expiry with recompute makes downstream components use the new value.
                    obj.ExpireSolution(true);
                    return true;
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogError(MAPPER_NAME, "SetSliderValue", "Failed to set slider value: " + ex.Message);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the value of a boolean toggle.
        /// </summary>
        /// <param name="obj">Toggle object</param>
        /// <param name="value">New boolean value</param>
        /// <returns>True if successful</returns>
        public static bool SetToggleValue(IGH_DocumentObject obj, bool value)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetToggleValue", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_BooleanToggle toggle)
            {
                toggle.Value = value;
                obj.ExpireSolution(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the text content of a panel.
        /// </summary>
        /// <param name="obj">Panel object</param>
        /// <param name="content">New text content</param>
        /// <returns>True if successful</returns>
        public static bool SetPanelContent(IGH_DocumentObject obj, string content)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetPanelContent", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_Panel panel)
            {
                panel.SetUserText(content ?? string.Empty);
                obj.ExpireSolution(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the selected item of a value list.
        /// </summary>
        /// <param name="obj">Value list object</param>
        /// <param name="index">Index of item to select</param>
        /// <returns>True if successful</returns>
        public static bool SetValueListSelection(IGH_DocumentObject obj, int index)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetValueListSelection", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_ValueList list)
            {
                // The index is checked first, so a bad index logs the valid range instead of
                // throwing. For an empty list the logged range reads 0 to -1.
                if (index >= 0 && index < list.ListItems.Count)
                {
                    list.SelectItem(index);
                    obj.ExpireSolution(true);
                    return true;
                }
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetValueListSelection", $"Index {index} out of range (0-{list.ListItems.Count - 1})");
            }

            return false;
        }

        /// <summary>
        /// Sets the selected item of a value list by name.
        /// </summary>
        /// <param name="obj">Value list object</param>
        /// <param name="name">Name of item to select</param>
        /// <returns>True if successful</returns>
        public static bool SetValueListSelectionByName(IGH_DocumentObject obj, string name)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetValueListSelectionByName", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_ValueList list)
            {
                for (int i = 0; i < list.ListItems.Count; i++)
                {
                    // The name match is exact and case-sensitive, and the first item with that
                    // name is selected.
                    if (list.ListItems[i].Name == name)
                    {
                        list.SelectItem(i);
                        obj.ExpireSolution(true);
                        return true;
                    }
                }
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetValueListSelectionByName", $"Item '{name}' not found in value list");
            }

            return false;
        }

        /// <summary>
        /// Sets the items of a value list.
        /// </summary>
        /// <param name="obj">Value list object</param>
        /// <param name="items">Dictionary of name-expression pairs</param>
        /// <returns>True if successful</returns>
        public static bool SetValueListItems(IGH_DocumentObject obj, Dictionary<string, string> items)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetValueListItems", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_ValueList list)
            {
                try
                {
                    // The list is cleared even when items is null, so a null argument empties it.
                    list.ListItems.Clear();
                    if (items != null)
                    {
                        foreach (var kvp in items)
                        {
                            var item = new GH_ValueListItem(kvp.Key, kvp.Value);
                            list.ListItems.Add(item);
                        }
                    }

                    // Select first item if available
                    if (list.ListItems.Count > 0)
                    {
                        list.SelectItem(0);
                    }

                    obj.ExpireSolution(true);
                    return true;
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogError(MAPPER_NAME, "SetValueListItems", "Failed to set value list items: " + ex.Message);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds an item to a value list.
        /// </summary>
        /// <param name="obj">Value list object</param>
        /// <param name="name">Display name</param>
        /// <param name="expression">Expression value</param>
        /// <returns>True if successful</returns>
        public static bool AddValueListItem(IGH_DocumentObject obj, string name, string expression)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "AddValueListItem", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_ValueList list)
            {
                var item = new GH_ValueListItem(name, expression);
                list.ListItems.Add(item);
                obj.ExpireSolution(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes an item from a value list by index.
        /// </summary>
        /// <param name="obj">Value list object</param>
        /// <param name="index">Index to remove</param>
        /// <returns>True if successful</returns>
        public static bool RemoveValueListItem(IGH_DocumentObject obj, int index)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "RemoveValueListItem", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_ValueList list)
            {
                if (index >= 0 && index < list.ListItems.Count)
                {
                    // No new selection is made after the removal. The list's own logic decides
                    // what stays selected.
                    list.ListItems.RemoveAt(index);
                    obj.ExpireSolution(true);
                    return true;
                }
                DevelopmentLogger.LogWarning(MAPPER_NAME, "RemoveValueListItem", $"Index {index} out of range");
            }

            return false;
        }

        /// <summary>
        /// Clears all items from a value list.
        /// </summary>
        /// <param name="obj">Value list object</param>
        /// <returns>True if successful</returns>
        public static bool ClearValueListItems(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "ClearValueListItems", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_ValueList list)
            {
                list.ListItems.Clear();
                obj.ExpireSolution(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the values of an MD Slider.
        /// </summary>
        /// <param name="obj">MD Slider object</param>
        /// <param name="x">X value</param>
        /// <param name="y">Y value</param>
        /// <param name="z">Z value (optional)</param>
        /// <returns>True if successful</returns>
        public static bool SetMDSliderValues(
            IGH_DocumentObject obj,
            double? x = null,
            double? y = null,
            double? z = null)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetMDSliderValues", DOC_OBJECT_TYPES))
                return false;

            var type = obj?.GetType();
            // Only the exact Grasshopper MD slider type is accepted, so subclasses and lookalike
            // types return false here.
            if (type == null || type.FullName != "Grasshopper.Kernel.Special.GH_MultiDimensionalSlider")
                return false;

            // Each axis is independent: one axis can fail while another succeeds, and the method
            // returns true if any axis changed.
            bool anyMutated = false;

            if (x.HasValue && SetMDSliderDimensionValue(obj, type, "X", x.Value))
                anyMutated = true;

            if (y.HasValue && SetMDSliderDimensionValue(obj, type, "Y", y.Value))
                anyMutated = true;

            if (z.HasValue && SetMDSliderDimensionValue(obj, type, "Z", z.Value))
                anyMutated = true;

            // Expiring only on change avoids a recompute when every axis was skipped or failed.
            if (anyMutated)
            {
                obj.ExpireSolution(true);
            }

            return anyMutated;
        }

        /// <summary>
        /// Sets the colour of a colour swatch.
        /// </summary>
        /// <param name="obj">Colour swatch object</param>
        /// <param name="color">New colour</param>
        /// <returns>True if successful</returns>
        public static bool SetColourSwatchValue(IGH_DocumentObject obj, Color color)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetColourSwatchValue", DOC_OBJECT_TYPES))
                return false;

            if (obj is GH_ColourSwatch swatch)
            {
                swatch.SwatchColour = color;
                obj.ExpireSolution(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the colour of a colour swatch (simplified version).
        /// </summary>
        public static bool SetColourValue(IGH_DocumentObject obj, Color color)
        {
            return SetColourValue(obj, color, out _);
        }

        /// <summary>
        /// Sets the colour of a colour swatch, reporting how it went.
        /// </summary>
        /// <param name="obj">Object to set the colour on</param>
        /// <param name="color">New colour</param>
        /// <param name="diagnostic">Out: a short description of the outcome, including the
        /// read-back value on success.</param>
        public static bool SetColourValue(IGH_DocumentObject obj, Color color, out string diagnostic)
        {
            diagnostic = "";
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetColourValue", DOC_OBJECT_TYPES))
            {
                diagnostic = "validation failed (null or unexpected object type)";
                return false;
            }

            if (obj is GH_ColourSwatch swatch)
            {
                swatch.SwatchColour = color;
                obj.ExpireSolution(true);
                // The display is expired as well, so the swatch redraws with the new colour
                // straight away.
                obj.OnDisplayExpired(true);
                // The colour is read back after the write, so the diagnostic shows what the swatch
                // actually holds.
                diagnostic = $"GH_ColourSwatch.SwatchColour set directly; read-back={swatch.SwatchColour}";
                return true;
            }

            diagnostic = "'" + obj.GetType().Name + "' is not a settable colour component — only the Colour Swatch is supported";
            return false;
        }

        /// <summary>
        /// Sets the graph type of a graph mapper.
        /// </summary>
        public static bool SetGraphMapperType(IGH_DocumentObject obj, string graphType)
        {
            return SetGraphMapperType(obj, graphType, out _);
        }

        /// <summary>
        /// Sets the graph type of a graph mapper, reporting which path was taken.
        /// </summary>
        public static bool SetGraphMapperType(IGH_DocumentObject obj, string graphType, out string strategyTag)
        {
            strategyTag = null;

            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetGraphMapperType", DOC_OBJECT_TYPES))
                return false;

            if (string.IsNullOrEmpty(graphType))
            {
                strategyTag = "EMPTY_GRAPH_TYPE";
                return false;
            }

            var mapper = obj as GH_GraphMapper;
            if (mapper == null)
            {
                strategyTag = "NOT_GRAPH_MAPPER";
                return false;
            }

            // Resolve the graph class by name from the Grasshopper assembly (GH_{graphType}Graph).
            var graphContainerType = typeof(IGH_Graph).Assembly.GetType("Grasshopper.Kernel.Graphs.GH_" + graphType.Trim() + "Graph", throwOnError: false, ignoreCase: false);
            // IsAssignableFrom rejects a same-named type that is not a graph before it is
            // instantiated.
            if (graphContainerType == null || !typeof(IGH_Graph).IsAssignableFrom(graphContainerType))
            {
                strategyTag = "RGC_UNRESOLVED";
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetGraphMapperType", $"Unknown graph type '{graphType}'");
                return false;
            }

            // Instantiate and prepare the graph before handing it to the mapper.
            IGH_Graph graphInstance;
            try
            {
                graphInstance = Activator.CreateInstance(graphContainerType) as IGH_Graph;
                if (graphInstance == null)
                {
                    strategyTag = "INSTANTIATE_NULL";
                    return false;
                }
                // The graph is prepared before it is handed to the container, so it is ready on
                // first evaluation.
                graphInstance.PrepareForUse();
            }
            catch (Exception ex)
            {
                strategyTag = "INSTANTIATE_THREW:" + ex.GetType().Name;
                DevelopmentLogger.LogError(MAPPER_NAME, "SetGraphMapperType",
                    $"Failed to construct {graphContainerType.FullName}: {ex.Message}");
                return false;
            }

            string initTag;
            // A container is only created when the mapper has none. An existing container keeps
            // its instance and just receives the new graph below.
            if (mapper.Container == null)
            {
                EnsureGraphContainer(mapper, graphInstance, out initTag);
            }
            else
            {
                initTag = "ALREADY_INIT";
            }

            // This is checked again because EnsureGraphContainer reports failure only through its
            // tag and can return with Container still null.
            if (mapper.Container == null)
            {
                strategyTag = "INIT=" + initTag + " | CONTAINER_NULL";
                DevelopmentLogger.LogError(MAPPER_NAME, "SetGraphMapperType",
                    "Could not initialize GH_GraphContainer — tag: " + strategyTag);
                return false;
            }

            // The Graph setter is reached through reflection. If it is missing or read-only, the
            // method fails with a tag instead of a compile-time dependency.
            PropertyInfo containerGraphProperty = mapper.Container.GetType().GetProperty("Graph");
            if (containerGraphProperty == null || !containerGraphProperty.CanWrite)
            {
                strategyTag = "INIT=" + initTag + " | NO_WRITABLE_GRAPH_PROP";
                DevelopmentLogger.LogError(MAPPER_NAME, "SetGraphMapperType",
                    "GH_GraphContainer.Graph is not a writable property in this SDK build");
                return false;
            }

            try
            {
                containerGraphProperty.SetValue(mapper.Container, graphInstance);
            }
            catch (Exception ex)
            {
                strategyTag = "INIT=" + initTag + " | GRAPH_SETTER_THREW:" + ex.GetType().Name;
                DevelopmentLogger.LogError(MAPPER_NAME, "SetGraphMapperType",
                    "Container.Graph setter threw: " + ex.Message);
                return false;
            }

            obj.ExpireSolution(true);
            obj.OnDisplayExpired(true);
            // The tag records the container path taken and the write used, for the caller's
            // diagnostics.
            strategyTag = "INIT=" + initTag + " | AGC_PROP_WRITE:Graph";
            return true;
        }

        /// <summary>
        /// Creates a graph container around the given graph and assigns it to the mapper's
        /// Container property via reflection, when the mapper has none yet.
        /// </summary>
        private static void EnsureGraphContainer(GH_GraphMapper mapper, IGH_Graph graphInstance, out string strategyTag)
        {
            strategyTag = null;
            // This guard makes the method a no-op when a container already exists, leaving the tag
            // null.
            if (mapper == null || mapper.Container != null) return;

            Type graphContainerType = FindGraphContainerType();
            if (graphContainerType == null)
            {
                strategyTag = "NO_CONTAINER_TYPE";
                return;
            }

            // Look for a single-argument constructor that accepts the graph instance.
            // strategyTag records which step succeeded or failed.
            const BindingFlags invokeFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            ConstructorInfo targetCtor = null;
            foreach (ConstructorInfo candidate in graphContainerType.GetConstructors(invokeFlags))
            {
                ParameterInfo[] candidateParams = candidate.GetParameters();
                // The first constructor whose single parameter type accepts this graph instance is
                // chosen. Non-public constructors are included via invokeFlags.
                if (candidateParams.Length == 1 && candidateParams[0].ParameterType.IsInstanceOfType(graphInstance))
                {
                    targetCtor = candidate;
                    break;
                }
            }
            if (targetCtor == null)
            {
                strategyTag = "NO_CTOR(IGH_Graph)";
                return;
            }

            object newContainer;
            try
            {
                newContainer = targetCtor.Invoke(new object[] { graphInstance });
            }
            catch (Exception invokeEx)
            {
                strategyTag = "CTOR(IGH_Graph)_THREW:" + invokeEx.GetType().Name;
                DevelopmentLogger.LogError(MAPPER_NAME, "EnsureGraphContainer",
                    $"GH_GraphContainer(IGH_Graph) ctor threw: {invokeEx.Message}");
                return;
            }
            if (newContainer == null)
            {
                strategyTag = "CTOR(IGH_Graph)_NULL";
                return;
            }

            PropertyInfo containerProperty = typeof(GH_GraphMapper).GetProperty("Container");
            if (containerProperty == null || !containerProperty.CanWrite)
            {
                strategyTag = "NO_WRITABLE_CONTAINER_PROP";
                return;
            }
            try
            {
                containerProperty.SetValue(mapper, newContainer);
            }
            catch (Exception setEx)
            {
                strategyTag = "CONTAINER_PROP_WRITE_THREW:" + setEx.GetType().Name;
                DevelopmentLogger.LogError(MAPPER_NAME, "EnsureGraphContainer",
                    $"Container property write threw: {setEx.Message}");
                return;
            }
            // The value is read back after the write. PROP_WRITE_NOOP marks a setter that ran but
            // left Container null.
            strategyTag = mapper.Container != null ? "NEW_CONTAINER:CTOR(IGH_Graph):PROP_WRITE" : "NEW_CONTAINER:CTOR(IGH_Graph):PROP_WRITE_NOOP";
        }

        /// <summary>
        /// Resolves the GH_GraphContainer type, first from the Grasshopper assembly and
        /// otherwise by scanning the loaded assemblies for a concrete type of that name.
        /// </summary>
        /// <returns>The resolved container type, or null if none is found.</returns>
        private static Type FindGraphContainerType()
        {
            // The Grasshopper assembly is looked up directly first. The assembly-wide scan below
            // only runs if this fails.
            Type realContainer = typeof(IGH_Graph).Assembly.GetType("Grasshopper.Kernel.Graphs.GH_GraphContainer", throwOnError: false);
            if (realContainer != null) return realContainer;

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // Assemblies whose types cannot be loaded are skipped, so one broken plugin does
                // not stop the scan.
                try { types = asm.GetTypes(); }
                catch { continue; }
                foreach (Type t in types)
                {
                    // The match is by simple name only, and the first concrete match across loaded
                    // assemblies is returned.
                    if (!t.IsAbstract && !t.IsInterface && t.Name == "GH_GraphContainer") return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the active gradient control's preset by name. The preset is looked up
        /// among the available gradient presets and its grips are copied onto the
        /// active gradient.
        /// </summary>
        public static bool SetGradientPreset(IGH_DocumentObject obj, string presetName)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetGradientPreset", DOC_OBJECT_TYPES))
                return false;

            if (string.IsNullOrEmpty(presetName)) return false;

            var gradientControl = obj as GH_GradientControl;
            if (gradientControl == null) return false;

            GH_Gradient preset = null;
            foreach (var t in SourceMapper.EnumerateGradientPresets())
            {
                // Preset names match case-insensitively, and the first match in enumeration order
                // wins.
                if (string.Equals(t.Item1, presetName, StringComparison.OrdinalIgnoreCase))
                {
                    preset = t.Item2;
                    break;
                }
            }

            if (preset == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetGradientPreset",
                    $"Preset '{presetName}' not found among GH_Gradient static factories");
                return false;
            }

            GH_Gradient activeGradient = SourceMapper.GetActiveGradient(gradientControl);
            if (activeGradient == null)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "SetGradientPreset",
                    "GH_GradientControl has no active gradient property");
                return false;
            }

            // The grips are copied rather than the preset object being assigned, so the control
            // keeps its own gradient instance.
            CopyGradientGrips(preset, activeGradient);

            obj.ExpireSolution(true);
            obj.OnDisplayExpired(true);
            return true;
        }

        /// <summary>
        /// Copies grip data from one GH_Gradient to another.
        /// </summary>
        private static void CopyGradientGrips(GH_Gradient src, GH_Gradient dst)
        {
            // Clear existing grips
            while (dst.GripCount > 0)
            {
                dst.RemoveGrip(0);
            }

            for (int i = 0; i < src.GripCount; i++)
            {
                var sg = SourceMapper.GetGrip(src, i);
                if (sg != null)
                {
                    // Each grip keeps both side colours, so hard colour steps in the preset
                    // survive.
                    dst.AddGrip(sg.Parameter, sg.ColourLeft, sg.ColourRight);
                }
            }

            // Re-normalize grip spacing
            try { dst.NormalizeGrips(); } catch { /* If NormalizeGrips throws it's non-fatal */ }
        }

        /// <summary>
        /// Sets the ImageFilePath of a Grasshopper image sampler component.
        /// A single leading + matching trailing quote (" or ') is stripped; only the
        /// outer wrapping is removed.
        /// </summary>
        public static bool SetImageSamplerPath(IGH_DocumentObject obj, string path)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetImageSamplerPath", DOC_OBJECT_TYPES))
                return false;

            var sampler = obj as GH_ImageSampler;
            if (sampler == null)
                return false;

            try
            {
                // A null path becomes an empty string, which clears the image path rather than
                // skipping the write.
                var normalised = StripSurroundingQuotes(path) ?? string.Empty;
                sampler.ImageFilePath = normalised;
                obj.ExpireSolution(true);
                obj.OnDisplayExpired(true);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "SetImageSamplerPath",
                    "Failed to set image path: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the source domain (SamplerDomain) of a Grasshopper image sampler. Any null argument
        /// keeps the existing value, so X-only or Y-only updates are possible.
        /// </summary>
        public static bool SetImageSamplerInterval(IGH_DocumentObject obj, double? xMin, double? xMax, double? yMin, double? yMax)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetImageSamplerInterval", DOC_OBJECT_TYPES))
                return false;

            var sampler = obj as GH_ImageSampler;
            if (sampler == null)
                return false;

            // A call with every bound null returns false without touching the domain.
            if (!xMin.HasValue && !xMax.HasValue && !yMin.HasValue && !yMax.HasValue)
                return false;

            try
            {
                // The domain is read, edited and assigned back, so axes left null keep their
                // current bounds. The assignment is what commits the edit if the property returns
                // a copy.
                var domain = sampler.SamplerDomain;              // read-modify-write: untouched axes survive
                if (xMin.HasValue) domain.U0 = xMin.Value;
                if (xMax.HasValue) domain.U1 = xMax.Value;
                if (yMin.HasValue) domain.V0 = yMin.Value;
                if (yMax.HasValue) domain.V1 = yMax.Value;
                sampler.SamplerDomain = domain;
                obj.ExpireSolution(true);
                obj.OnDisplayExpired(true);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetImageSamplerInterval",
                    "Failed to set image sampler domain: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the texture sampling filter (Grasshopper.Kernel.Special.GH_SamplingFilter) by name.
        /// </summary>
        public static bool SetImageSamplerFilter(IGH_DocumentObject obj, string filter)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetImageSamplerFilter", DOC_OBJECT_TYPES))
                return false;

            var sampler = obj as GH_ImageSampler;
            if (sampler == null || string.IsNullOrEmpty(filter))
                return false;
            try
            {
                // Case-insensitive parse: an unknown name throws and lands in the warn branch
                // below with the full alternatives list.
                var parsed = (GH_SamplingFilter)Enum.Parse(typeof(GH_SamplingFilter), filter.Trim(), true);
                sampler.SamplerFilter = parsed;
                obj.ExpireSolution(true);
                obj.OnDisplayExpired(true);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetImageSamplerFilter",
                    $"Failed to set image sampler filter '{filter}': {ex.Message}. " +
                    $"Valid values: {string.Join(", ", Enum.GetNames(typeof(GH_SamplingFilter)))}");
                return false;
            }
        }

        /// <summary>
        /// Sets the texture interpolation flag of an image sampler.
        /// </summary>
        public static bool SetImageSamplerInterpolate(IGH_DocumentObject obj, bool interpolate)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetImageSamplerInterpolate", DOC_OBJECT_TYPES))
                return false;

            var sampler = obj as GH_ImageSampler;
            if (sampler == null)
                return false;
            try
            {
                sampler.SamplerInterpolate = interpolate;
                obj.ExpireSolution(true);
                obj.OnDisplayExpired(true);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetImageSamplerInterpolate",
                    $"Failed to set image sampler interpolate: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sets the texture wrap mode (System.Drawing.Drawing2D.WrapMode) — how sampling
        /// behaves when a coordinate lies outside [0,1]. Valid names: Tile, TileFlipX,
        /// TileFlipY, TileFlipXY, Clamp. An unknown name is logged as a warning.
        /// </summary>
        public static bool SetImageSamplerWrapMode(IGH_DocumentObject obj, string wrapMode)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetImageSamplerWrapMode", DOC_OBJECT_TYPES))
                return false;

            var sampler = obj as GH_ImageSampler;
            if (sampler == null || string.IsNullOrEmpty(wrapMode))
                return false;
            try
            {
                // Unknown names throw and land in the log branch below with the full alternatives.
                var parsed = (System.Drawing.Drawing2D.WrapMode)Enum.Parse(typeof(System.Drawing.Drawing2D.WrapMode), wrapMode.Trim(), true);
                sampler.SamplerWrapMode = parsed;
                obj.ExpireSolution(true);
                obj.OnDisplayExpired(true);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetImageSamplerWrapMode",
                    $"Failed to set image sampler wrap mode '{wrapMode}': {ex.Message}. " +
                    $"Valid values: {string.Join(", ", Enum.GetNames(typeof(System.Drawing.Drawing2D.WrapMode)))}");
                return false;
            }
        }

        /// <summary>
        /// Writes the Expression property on an expression-bearing component.
        /// Reflection is used because the expression-bearing types don't share an
        /// interface that carries Expression.
        /// </summary>
        /// <param name="obj">Expression-bearing component.</param>
        /// <param name="expression">Raw expression string, written verbatim (not validated).</param>
        /// <returns>True if a writable string Expression property exists and was written cleanly.</returns>
        public static bool SetExpression(IGH_DocumentObject obj, string expression)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "SetExpression", DOC_OBJECT_TYPES))
                return false;

            // A null expression is rejected, but an empty string is written as given.
            if (expression == null) return false;

            // The type check runs before reflection, so only recognised expression components are
            // touched.
            if (!ComponentMapper.IsExpression(obj)) return false;

            const BindingFlags flags =
                BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance;

            // Non-public properties are included. The property must be a writable string,
            // otherwise the write is refused with a warning.
            var prop = obj.GetType().GetProperty("Expression", flags);
            if (prop == null || !prop.CanWrite || prop.PropertyType != typeof(string))
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "SetExpression",
                    "Expression property not writable on this component type");
                return false;
            }

            try
            {
                prop.SetValue(obj, expression);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "SetExpression",
                    $"Failed to write Expression property: {ex.Message}");
                return false;
            }

            obj.ExpireSolution(true);
            obj.OnDisplayExpired(true);
            return true;
        }

        /// <summary>
        /// Removes a single pair of surrounding quotes (" or ') from a path string.
        /// Returns the input unchanged if nothing wrapped it. A half-wrapped path
        /// (leading quote only, or trailing only) is also left unchanged.
        /// </summary>
        private static string StripSurroundingQuotes(string value)
        {
            // Strings shorter than two characters cannot carry a matching pair and are returned as
            // they are, null included.
            if (string.IsNullOrEmpty(value) || value.Length < 2) return value;
            char first = value[0];
            char last = value[value.Length - 1];
            // The quotes must match: a value starting with " and ending with ' is left unchanged.
            // Only one layer is removed, so ""a"" becomes "a".
            if ((first == '"' && last == '"') || (first == '\'' && last == '\''))
            {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }

        #endregion

        #region Batch Operations (with state)

        /// <summary>
        /// Adds a graph mapper component with optional graph type configuration.
        /// </summary>
        public static GH_GraphMapper AddGraphMapperWithState(
            GH_Document document,
            PointF position,
            string graphType)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "AddGraphMapperWithState", DOC_TYPES))
                return null;

            try
            {
                var mapper = new GH_GraphMapper();
                mapper.CreateAttributes();
                mapper.Attributes.Pivot = position;

                document.AddObject(mapper, false);

                if (!string.IsNullOrEmpty(graphType))
                {
                    // The graph type is applied after AddObject. A failure here is not reported,
                    // and the mapper stays on the canvas with its default graph.
                    SetGraphMapperType(mapper, graphType);
                }

                return mapper;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "AddGraphMapperWithState", "Failed to create graph mapper: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Adds a gradient control with an optional preset.
        /// </summary>
        public static GH_GradientControl AddGradientControlWithState(
            GH_Document document,
            PointF position,
            string presetName)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "AddGradientControlWithState", DOC_TYPES))
                return null;

            try
            {
                var gradient = new GH_GradientControl();
                gradient.CreateAttributes();
                gradient.Attributes.Pivot = position;

                document.AddObject(gradient, false);

                if (!string.IsNullOrEmpty(presetName))
                {
                    // A missing preset leaves the control on the canvas with its default gradient.
                    // The result of SetGradientPreset is ignored.
                    SetGradientPreset(gradient, presetName);
                }

                return gradient;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "AddGradientControlWithState", "Failed to create gradient: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Adds an image sampler on the canvas, optionally priming it with an image path,
        /// an initial source domain and a sampling filter. Each optional argument that is
        /// provided is applied through the matching SetImageSampler* method; arguments left
        /// at their null/empty default leave the fresh component untouched.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="position">Canvas pivot</param>
        /// <param name="imagePath">Optional path; surrounding quotes are stripped.</param>
        /// <param name="xMin">Optional source-domain minimum X.</param>
        /// <param name="xMax">Optional source-domain maximum X.</param>
        /// <param name="yMin">Optional source-domain minimum Y.</param>
        /// <param name="yMax">Optional source-domain maximum Y.</param>
        /// <param name="channel">Optional value applied as the sampling filter name.</param>
        /// <returns>The created image sampler, or null on failure.</returns>
        public static GH_ImageSampler AddImageSamplerWithState(
            GH_Document document,
            PointF position,
            string imagePath = null,
            double? xMin = null,
            double? xMax = null,
            double? yMin = null,
            double? yMax = null,
            string channel = null)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "AddImageSamplerWithState", DOC_TYPES))
                return null;

            try
            {
                var sampler = new GH_ImageSampler();
                sampler.CreateAttributes();
                sampler.Attributes.Pivot = position;

                document.AddObject(sampler, false);

                // Apply the path first so the later writers operate on an already-set image.
                if (!string.IsNullOrEmpty(imagePath))
                {
                    SetImageSamplerPath(sampler, imagePath);
                }
                if (xMin.HasValue || xMax.HasValue || yMin.HasValue || yMax.HasValue)
                {
                    SetImageSamplerInterval(sampler, xMin, xMax, yMin, yMax);
                }
                // The channel argument is applied as a sampling filter name. An invalid name only
                // logs a warning, and the sampler is still returned.
                if (!string.IsNullOrEmpty(channel))
                {
                    SetImageSamplerFilter(sampler, channel);
                }

                return sampler;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "AddImageSamplerWithState", "Failed to create image sampler: " + ex.Message);
                return null;
            }
        }

        #endregion

        #region Connection Operations

        /// <summary>
        /// Creates a connection between two parameters.
        /// </summary>
        /// <param name="source">Source parameter</param>
        /// <param name="target">Target parameter</param>
        /// <returns>True if successful</returns>
        public static bool CreateConnection(IGH_Param source, IGH_Param target)
        {
            if (!MapperValidation.Validate(source, MAPPER_NAME, "CreateConnection", PARAM_TYPES))
                return false;

            if (!MapperValidation.Validate(target, MAPPER_NAME, "CreateConnection", PARAM_TYPES))
                return false;

            try
            {
                // Check if connection already exists to prevent double connection
                if (target.Sources.Contains(source))
                {
                    return true; // Already connected, return success
                }
                
                // Add connection without destructive clearing
                target.AddSource(source);
                // The source is expired without a recompute and the target with one, so only one
                // solution pass is scheduled for the new wire.
                source.ExpireSolution(false);
                target.ExpireSolution(true);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreateConnection", "Failed to create connection: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates a connection between two component outputs/inputs by index.
        /// </summary>
        /// <param name="sourceComponent">Source component</param>
        /// <param name="outputIndex">Output parameter index</param>
        /// <param name="targetComponent">Target component</param>
        /// <param name="inputIndex">Input parameter index</param>
        /// <returns>True if successful</returns>
        public static bool CreateConnection(
            IGH_Component sourceComponent, int outputIndex,
            IGH_Component targetComponent, int inputIndex)
        {
            if (!MapperValidation.Validate(sourceComponent, MAPPER_NAME, "CreateConnection", COMPONENT_TYPES))
                return false;

            if (!MapperValidation.Validate(targetComponent, MAPPER_NAME, "CreateConnection", COMPONENT_TYPES))
                return false;

            try
            {
                var sourceParams = sourceComponent.Params.Output;
                var targetParams = targetComponent.Params.Input;

                // The index check runs before any indexing, so a bad index is logged with the
                // valid range instead of throwing.
                if (outputIndex < 0 || outputIndex >= sourceParams.Count)
                {
                    DevelopmentLogger.LogWarning(MAPPER_NAME, "CreateConnection", $"Output index {outputIndex} out of range (0-{sourceParams.Count - 1})");
                    return false;
                }

                if (inputIndex < 0 || inputIndex >= targetParams.Count)
                {
                    DevelopmentLogger.LogWarning(MAPPER_NAME, "CreateConnection", $"Input index {inputIndex} out of range (0-{targetParams.Count - 1})");
                    return false;
                }

                return CreateConnection(sourceParams[outputIndex], targetParams[inputIndex]);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreateConnection", "Failed to create connection by index: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates a connection between two component outputs/inputs by name.
        /// </summary>
        /// <param name="sourceComponent">Source component</param>
        /// <param name="outputName">Output parameter name</param>
        /// <param name="targetComponent">Target component</param>
        /// <param name="inputName">Input parameter name</param>
        /// <returns>True if successful</returns>
        public static bool CreateConnectionByName(
            IGH_Component sourceComponent, string outputName,
            IGH_Component targetComponent, string inputName)
        {
            if (!MapperValidation.Validate(sourceComponent, MAPPER_NAME, "CreateConnectionByName", COMPONENT_TYPES))
                return false;

            if (!MapperValidation.Validate(targetComponent, MAPPER_NAME, "CreateConnectionByName", COMPONENT_TYPES))
                return false;

            try
            {
                // Find output parameter by name
                IGH_Param outputParam = null;
                foreach (var param in sourceComponent.Params.Output)
                {
                    // The match is case-insensitive against either the full name or the nickname,
                    // and the first parameter that matches wins. Duplicate names therefore resolve
                    // to the lowest index.
                    if (param.Name.Equals(outputName, StringComparison.OrdinalIgnoreCase) ||
                        param.NickName.Equals(outputName, StringComparison.OrdinalIgnoreCase))
                    {
                        outputParam = param;
                        break;
                    }
                }

                if (outputParam == null)
                {
                    DevelopmentLogger.LogWarning(MAPPER_NAME, "CreateConnectionByName", "Output parameter not found: " + outputName);
                    return false;
                }

                // Find input parameter by name
                IGH_Param inputParam = null;
                foreach (var param in targetComponent.Params.Input)
                {
                    if (param.Name.Equals(inputName, StringComparison.OrdinalIgnoreCase) ||
                        param.NickName.Equals(inputName, StringComparison.OrdinalIgnoreCase))
                    {
                        inputParam = param;
                        break;
                    }
                }

                if (inputParam == null)
                {
                    DevelopmentLogger.LogWarning(MAPPER_NAME, "CreateConnectionByName", "Input parameter not found: " + inputName);
                    return false;
                }

                return CreateConnection(outputParam, inputParam);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreateConnectionByName", "Failed to create connection by name: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes a connection between two parameters.
        /// </summary>
        /// <param name="source">Source parameter</param>
        /// <param name="target">Target parameter</param>
        /// <returns>True if successful</returns>
        public static bool RemoveConnection(IGH_Param source, IGH_Param target)
        {
            if (!MapperValidation.Validate(source, MAPPER_NAME, "RemoveConnection", PARAM_TYPES))
                return false;

            if (!MapperValidation.Validate(target, MAPPER_NAME, "RemoveConnection", PARAM_TYPES))
                return false;

            try
            {
                if (!target.Sources.Contains(source))
                {
                    // Removing a wire that does not exist counts as success, which makes repeated
                    // unwire requests harmless.
                    return true; // Not connected, consider success
                }

                target.RemoveSource(source);
                // Same ordering as CreateConnection: a single recompute is triggered, from the
                // target.
                source.ExpireSolution(false);
                target.ExpireSolution(true);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "RemoveConnection", "Failed to remove connection: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes all connections on a parameter (both sources and recipients).
        /// </summary>
        /// <param name="param">Parameter to remove all connections from</param>
        /// <returns>True if successful</returns>
        public static bool RemoveAllConnections(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "RemoveAllConnections", PARAM_TYPES))
                return false;

            try
            {
                // The single & makes both removals run even when the first returns false. With &&
                // a failed source removal would leave the recipients attached.
                return
                    RemoveAllSources(param) &
                    RemoveAllRecipients(param);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "RemoveAllConnections", "Failed to remove all connections: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes only source connections from a parameter (does not touch recipients).
        /// </summary>
        /// <param name="param">Parameter to remove source connections from</param>
        /// <returns>True if successful</returns>
        public static bool RemoveAllSources(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "RemoveAllSources", PARAM_TYPES))
                return false;

            try
            {
                // The sources are copied into a list first, because RemoveSource changes
                // param.Sources during the loop.
                var sources = param.Sources.ToList();
                foreach (var source in sources)
                {
                    param.RemoveSource(source);
                }
                param.ExpireSolution(true);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "RemoveAllSources", "Failed to remove sources: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes only recipient connections targeting a parameter (does not touch sources).
        /// </summary>
        /// <param name="param">Parameter to detach recipients from</param>
        /// <returns>True if successful</returns>
        public static bool RemoveAllRecipients(IGH_Param param)
        {
            if (!MapperValidation.Validate(param, MAPPER_NAME, "RemoveAllRecipients", PARAM_TYPES))
                return false;

            try
            {
                // The recipients are snapshotted for the same reason: each RemoveSource call
                // changes param.Recipients.
                foreach (IGH_Param recipient in param.Recipients.ToList())
                {
                    recipient.RemoveSource(param);
                }
                param.ExpireSolution(true);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "RemoveAllRecipients", "Failed to remove recipients: " + ex.Message);
                return false;
            }
        }

        #endregion

        #region Group Operations

        /// <summary>
        /// Creates a group containing the specified objects.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="members">Objects to include</param>
        /// <param name="name">Optional group name</param>
        /// <returns>Created group, or null on failure</returns>
        public static GH_Group CreateGroup(
            GH_Document document,
            IEnumerable<IGH_DocumentObject> members,
            string name = null)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "CreateGroup", DOC_TYPES))
                return null;

            if (members == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "CreateGroup", "Members collection is null");
                return null;
            }

            try
            {
                var group = new GH_Group();
                group.CreateAttributes();
                
                // Set random color for visual distinction
                group.Colour = PickRandomGroupColour();

                if (!string.IsNullOrEmpty(name))
                {
                    group.NickName = name;
                }

                // Add objects to group
                foreach (var obj in members.ToList())
                {
                    if (obj != null)
                    {
                        // Groups hold members by InstanceGuid, so membership follows the object
                        // rather than this reference.
                        group.AddObject(obj.InstanceGuid);
                    }
                }

                // The group is added to the document after its members are set, so it appears
                // already populated.
                document.AddObject(group, false);
                return group;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreateGroup", "Failed to create group: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates an empty group at a specific position.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="position">Canvas position</param>
        /// <param name="size">Group bounding box size</param>
        /// <param name="name">Optional group name</param>
        /// <returns>Created group, or null on failure</returns>
        public static GH_Group CreateEmptyGroup(
            GH_Document document,
            PointF position,
            SizeF size,
            string name = null)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "CreateEmptyGroup", DOC_TYPES))
                return null;

            try
            {
                var group = new GH_Group();
                group.CreateAttributes();
                
                // Set random color for visual distinction
                group.Colour = PickRandomGroupColour();

                if (!string.IsNullOrEmpty(name))
                {
                    group.NickName = name;
                }

                // No size is applied here. The group only receives a position.
                group.Attributes.Pivot = position;

                document.AddObject(group, false);
                return group;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "CreateEmptyGroup", "Failed to create empty group: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets the name of a group.
        /// </summary>
        /// <param name="group">Target group</param>
        /// <param name="name">New name</param>
        /// <returns>True if successful</returns>
        public static bool SetGroupName(GH_Group group, string name)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, "SetGroupName", GROUP_TYPES))
                return false;

            try
            {
                // A null name clears the group name rather than being rejected.
                group.NickName = name ?? string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "SetGroupName", "Failed to set group name: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the description of a group.
        /// </summary>
        /// <param name="group">Target group</param>
        /// <param name="description">New description</param>
        /// <returns>True if successful</returns>
        public static bool SetGroupDescription(GH_Group group, string description)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, "SetGroupDescription", GROUP_TYPES))
                return false;

            try
            {
                // A null description is stored as an empty string.
                group.Description = description ?? string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "SetGroupDescription", "Failed to set group description: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the colour of a group.
        /// </summary>
        /// <param name="group">Target group</param>
        /// <param name="color">New colour</param>
        /// <returns>True if successful</returns>
        public static bool SetGroupColor(GH_Group group, Color color)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, "SetGroupColor", GROUP_TYPES))
                return false;

            try
            {
                group.Colour = color;
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "SetGroupColor", "Failed to set group color: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds objects to an existing group.
        /// </summary>
        /// <param name="group">Target group</param>
        /// <param name="objects">Objects to add</param>
        /// <returns>True if successful</returns>
        public static bool AddToGroup(GH_Group group, IEnumerable<IGH_DocumentObject> objects)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, "AddToGroup", GROUP_TYPES))
                return false;

            if (objects == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "AddToGroup", "Objects collection is null");
                return false;
            }

            try
            {
                // Unlike CreateGroup, the sequence is enumerated directly, so a lazy sequence that
                // changes the group would change it mid-loop.
                foreach (var obj in objects)
                {
                    if (obj != null)
                    {
                        group.AddObject(obj.InstanceGuid);
                    }
                }

                // The group is expired without a recompute; membership changes need a redraw
                // rather than a new solution.
                group.ExpireSolution(false);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "AddToGroup", "Failed to add objects to group: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds a single object to a group.
        /// </summary>
        /// <param name="group">Target group</param>
        /// <param name="obj">Object to add</param>
        /// <returns>True if successful</returns>
        public static bool AddToGroup(GH_Group group, IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, "AddToGroup", GROUP_TYPES))
                return false;

            if (obj == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "AddToGroup", "Object is null");
                return false;
            }

            try
            {
                group.AddObject(obj.InstanceGuid);
                group.ExpireSolution(false);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "AddToGroup", "Failed to add object to group: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes objects from a group.
        /// </summary>
        /// <param name="group">Target group</param>
        /// <param name="objects">Objects to remove</param>
        /// <returns>True if successful</returns>
        public static bool RemoveFromGroup(GH_Group group, IEnumerable<IGH_DocumentObject> objects)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, "RemoveFromGroup", GROUP_TYPES))
                return false;

            if (objects == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "RemoveFromGroup", "Objects collection is null");
                return false;
            }

            try
            {
                foreach (var obj in objects)
                {
                    if (obj != null)
                    {
                        group.RemoveObject(obj.InstanceGuid);
                    }
                }

                group.ExpireSolution(false);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "RemoveFromGroup", "Failed to remove objects from group: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes a single object from a group.
        /// </summary>
        /// <param name="group">Target group</param>
        /// <param name="obj">Object to remove</param>
        /// <returns>True if successful</returns>
        public static bool RemoveFromGroup(GH_Group group, IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, "RemoveFromGroup", GROUP_TYPES))
                return false;

            if (obj == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "RemoveFromGroup", "Object is null");
                return false;
            }

            try
            {
                group.RemoveObject(obj.InstanceGuid);
                group.ExpireSolution(false);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "RemoveFromGroup", "Failed to remove object from group: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes a group from the document.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="group">Group to delete</param>
        /// <returns>True if successful</returns>
        public static bool DeleteGroup(GH_Document document, GH_Group group)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "DeleteGroup", DOC_TYPES))
                return false;

            if (!MapperValidation.Validate(group, MAPPER_NAME, "DeleteGroup", GROUP_TYPES))
                return false;

            try
            {
                document.RemoveObject(group, false);
                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "DeleteGroup", "Failed to delete group: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes a group and optionally its member objects.
        /// </summary>
        /// <param name="document">Target document</param>
        /// <param name="group">Group to delete</param>
        /// <param name="deleteMembers">Whether to also delete member objects</param>
        /// <returns>True if successful</returns>
        public static bool DeleteGroupWithMembers(
            GH_Document document,
            GH_Group group,
            bool deleteMembers = false)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, "DeleteGroupWithMembers", DOC_TYPES))
                return false;

            if (!MapperValidation.Validate(group, MAPPER_NAME, "DeleteGroupWithMembers", GROUP_TYPES))
                return false;

            try
            {
                if (deleteMembers)
                {
                    // Members must be captured before the group is removed, since afterwards the
                    // group may no longer resolve its objects. A null result is treated as no
                    // members.
                    var members = group.Objects()?.ToList() ?? new List<IGH_DocumentObject>();

                    // Delete the group itself first
                    document.RemoveObject(group, false);

                    // Then delete each member
                    foreach (var obj in members)
                    {
                        if (obj != null)
                        {
                            document.RemoveObject(obj, false);
                        }
                    }
                }
                else
                {
                    document.RemoveObject(group, false);
                }

                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "DeleteGroupWithMembers", "Failed to delete group: " + ex.Message);
                return false;
            }
        }

        #endregion
    }
}
