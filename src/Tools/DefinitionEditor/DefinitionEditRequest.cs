using System;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Tools.DefinitionEditor
{
    /// <summary>
    /// Request model for batch definition editing operations.
    /// </summary>
    public class DefinitionEditRequest
    {
        /// <summary>
        /// When the "options" key is absent this stays null; OperationContext then falls back to a
        /// fresh EditOptions with its defaults.
        /// </summary>
        [JsonProperty("options")]
        public EditOptions Options { get; set; }
        
        /// <summary>
        /// Starts as an empty list, so a request without an "operations" key is an empty batch
        /// rather than a null list.
        /// </summary>
        [JsonProperty("operations")]
        public List<EditOperation> Operations { get; set; } = new List<EditOperation>();

        [JsonProperty("outputMessage")]
        public string OutputMessage { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }
    }
    
    /// <summary>
    /// Options controlling how the batch is executed.
    /// </summary>
    public class EditOptions
    {
        /// <summary>
        /// Defaults apply only when the key is absent from the JSON; an explicit false or 0
        /// replaces them.
        /// </summary>
        [JsonProperty("autoLayout")]
        public bool AutoLayout { get; set; } = true;
        
        /// <summary>
        /// Canvas spacing in the same float units as PositionInfo X and Y.
        /// </summary>
        [JsonProperty("horizontalSpacing")]
        public float HorizontalSpacing { get; set; } = 200f;
        
        [JsonProperty("verticalSpacing")]
        public float VerticalSpacing { get; set; } = 100f;
        
        [JsonProperty("scheduleSolutionAfter")]
        public bool ScheduleSolutionAfter { get; set; } = true;
    }

    /// <summary>
    /// Represents a single edit operation within a batch.
    /// </summary>
    public class EditOperation
    {
        // Required for all operations
        [JsonProperty("type")]
        public string Type { get; set; }

        // Optional identifier for this operation's target (component, parameter, value list, etc.).
        // Can be used by later operations in the same batch as a substitute for InstanceGuid.
        // Format: any unique string identifier (e.g., "Addition", "Gene1", "VL31").
        [JsonProperty("operationId")]
        public string OperationId { get; set; }

        /// <summary>
        /// Kept as a string, not a Guid, so a malformed value still deserializes and can be
        /// reported per operation.
        /// </summary>
        [JsonProperty("componentGuid")]
        public string ComponentGuid { get; set; }

        [JsonProperty("componentName")]
        public string ComponentName { get; set; }
        
        /// <summary>
        /// Parsed later with Guid.TryParse; when set it takes priority over OperationId in
        /// ResolveComponentReference.
        /// </summary>
        [JsonProperty("instanceGuid")]
        public string InstanceGuid { get; set; }
        
        [JsonProperty("position")]
        public PositionInfo Position { get; set; }
        
        [JsonProperty("properties")]
        public ComponentProperties Properties { get; set; }
        
        /// <summary>
        /// Nullable so that "not supplied" is distinct from an explicit zero.
        /// </summary>
        [JsonProperty("minimum")]
        public decimal? Minimum { get; set; }
        
        [JsonProperty("maximum")]
        public decimal? Maximum { get; set; }
        
        [JsonProperty("value")]
        public decimal? Value { get; set; }

        [JsonProperty("decimalPlaces")]
        public int? DecimalPlaces { get; set; }
        
        [JsonProperty("boolValue")]
        public bool? BoolValue { get; set; }
        
        [JsonProperty("content")]
        public string Content { get; set; }
        
        /// <summary>
        /// Separate from ValueListItems below; both bind to the same entry type under different
        /// JSON keys.
        /// </summary>
        [JsonProperty("items")]
        public List<ValueListEntry> Items { get; set; }
        
        /// <summary>
        /// Resolved through OperationContext.ResolveConnectionEndpoint with isSource true, so a
        /// parameter index or name refers to an output.
        /// </summary>
        [JsonProperty("source")]
        public ConnectionEndpoint Source { get; set; }
        
        /// <summary>
        /// Resolved with isSource false, so a parameter index or name refers to an input.
        /// </summary>
        [JsonProperty("target")]
        public ConnectionEndpoint Target { get; set; }
        
        // Number Slider specific properties (for CreateNumberSlider)
        [JsonProperty("sliderValue")]
        public decimal? SliderValue { get; set; } // Current slider value
        
        [JsonProperty("sliderMinimum")]
        public decimal? SliderMinimum { get; set; } // Slider range minimum
        
        [JsonProperty("sliderMaximum")]
        public decimal? SliderMaximum { get; set; } // Slider range maximum
        
        [JsonProperty("sliderDecimalPlaces")]
        public int? SliderDecimalPlaces { get; set; } // Number of decimal places (0-15)

        // Boolean Toggle specific properties (for CreateBooleanToggle)
        [JsonProperty("toggleValue")]
        public bool? ToggleValue { get; set; } // Current toggle value (true/false)

        // Panel specific properties (for CreatePanel)
        [JsonProperty("panelContent")]
        public string PanelContent { get; set; } // Text content of the Panel

        // Value List specific properties (for CreateValueList)

        [JsonProperty("valueListSelectionIndex")]
        public int? ValueListSelectionIndex { get; set; } // Selected item index (default: 0)

        /// <summary>
        /// Carried alongside ValueListSelectionIndex; both can be supplied in the same request.
        /// </summary>
        [JsonProperty("valueListSelectionName")]
        public string ValueListSelectionName { get; set; } // Name of selected item

        // Note: Boolean value uses "boolValue" field as above (op.BoolValue)

        [JsonProperty("valueListItems")]
        public List<ValueListEntry> ValueListItems { get; set; } // List of items (reuses ValueListEntry type)

        // MD Slider (Multi-Dimensional Slider) specific properties (for SetParameterValue on MD Slider parameters)
        [JsonProperty("mdSliderX")]
        public double? MDSliderX { get; set; }

        /// <summary>
        /// MD slider coordinates are double, unlike the decimal values used for the number slider
        /// fields.
        /// </summary>
        [JsonProperty("mdSliderY")]
        public double? MDSliderY { get; set; }

        [JsonProperty("mdSliderZ")]
        public double? MDSliderZ { get; set; }

        // Data Mapping specific properties (for CreateDataMapping)
        [JsonProperty("dataMapping")]
        public string DataMapping { get; set; } // "OneToMany", "LongestList", or "ShortestList"

        /// <summary>
        /// The JSON key is "simplify" while the property is DataSimplify; renaming either breaks
        /// the other side.
        /// </summary>
        [JsonProperty("simplify")]
        public bool? DataSimplify { get; set; } // Simplify/flatten trees

        /// <summary>
        /// The JSON key is "reverse" while the property is DataReverse.
        /// </summary>
        [JsonProperty("reverse")]
        public bool? DataReverse { get; set; } // Reverse individual lists

        // Data Destructure specific properties (for CreateDataDestructure)
        [JsonProperty("targetParameterName")]
        public string TargetParameterName { get; set; } // The input parameter to wire (e.g., "Data", "Item")

        /// <summary>
        /// Zero-based, matching the indexing used for ConnectionEndpoint.ParameterIndex.
        /// </summary>
        [JsonProperty("targetParameterIndex")]
        public int? TargetParameterIndex { get; set; } // Alternative: index of input parameter by position (0-based)

        // Native GH Param specific properties
        [JsonProperty("colourValue")]
        public ColorInfo ColourValue { get; set; } // For CreateColourSwatch (default: red)
        
        /// <summary>
        /// Plain string, so an unrecognised graph type is accepted at deserialization time.
        /// </summary>
        [JsonProperty("graphType")]
        public string GraphType { get; set; } // For CreateGraphMapper (Linear, Cubic, Exponential, Logarithmic, etc.)
        
        [JsonProperty("gradientPreset")]
        public string GradientPreset { get; set; } // For CreateGradient ("Grayscale", "Rainbow", or custom)
        
        [JsonProperty("imagePath")]
        public string ImagePath { get; set; } // For CreateImageSampler (absolute file path to image)
        
        [JsonProperty("imageSamplerXMin")]
        public double? ImageSamplerXMin { get; set; } // UV bounds X minimum
        
        [JsonProperty("imageSamplerXMax")]
        public double? ImageSamplerXMax { get; set; } // UV bounds X maximum
        
        [JsonProperty("imageSamplerYMin")]
        public double? ImageSamplerYMin { get; set; } // UV bounds Y minimum  
        
        [JsonProperty("imageSamplerYMax")]
        public double? ImageSamplerYMax { get; set; } // UV bounds Y maximum
        
        [JsonProperty("imageSamplerChannel")]
        public string ImageSamplerChannel { get; set; } // "RGBA", "RGB", "R", "G", "B", or "A"
        
        [JsonProperty("imageSamplerInterpolate")]
        public bool? ImageSamplerInterpolate { get; set; } // Bilinear interpolation
        
        [JsonProperty("imageSamplerWrapMode")]
        public string ImageSamplerWrapMode { get; set; } // "Clamp" or "Tile"
        
        [JsonProperty("expressionValue")]
        public string ExpressionValue { get; set; } // For CreateExpression (using $parameter syntax)

        // Script Variable specific properties (for CreateScriptVariable)
        [JsonProperty("parameterSide")]
        public string ParameterSide { get; set; } // "input" (default) or "output"
        
        /// <summary>
        /// Shares the name of ConnectionEndpoint.ParameterName, but this one lives on the
        /// operation, not on an endpoint.
        /// </summary>
        [JsonProperty("parameterName")]
        public string ParameterName { get; set; } // Name/NickName of the script variable
        
        [JsonProperty("parameterTypeHint")]
        public string ParameterTypeHint { get; set; } // For output: "Int", "Dbl", "Str", "Bool", "Point", "Colo", "Line", "Rect", "Circle", "Arc", "Plane", "Vector", "Mesh", "Brep", "Surface", "Curve"
        
        [JsonProperty("parameterAccess")]
        public string ParameterAccess { get; set; } // For inputs: "Item", "List", "Tree" (default: "List")
        
        /// <summary>
        /// Index of the script parameter to delete.
        /// </summary>
        [JsonProperty("scriptParameterIndex")]
        public int? ScriptParameterIndex { get; set; } // For DeleteScriptVariable: index of parameter to delete
        
        [JsonProperty("parameterNewName")]
        public string ParameterNewName { get; set; } // For InitCodeParameter (inputs: UPDATE - rename)

        [JsonProperty("scriptCode")]
        public string ScriptCode { get; set; } // For InitCodeParameter: new code content

        // Group specific properties (for CreateGroup)
        [JsonProperty("name")]
        public string Name { get; set; } // Group name

        [JsonProperty("description")]
        public string Description { get; set; } // Optional group description

        /// <summary>
        /// Each member is resolved either by instanceGuid or by the operationId of an earlier
        /// operation in the batch.
        /// </summary>
        [JsonProperty("members")]
        public List<MemberReference> Members { get; set; } // References to components to add

        /// <summary>
        /// Same ColorInfo type as ColourValue, so alpha defaults to 255 when omitted.
        /// </summary>
        [JsonProperty("color")]
        public ColorInfo Color { get; set; } // Group background color (reuses Colour Swatch pattern)

        // Right-click menu property (for setRightClickProperty)
        [JsonProperty("propertyPath")]
        public List<string> PropertyPath { get; set; } // Menu item path, e.g. ["Wire Display", "Faint"]

        [JsonProperty("propertyKind")]
        public string PropertyKind { get; set; } // "toggle" or "radio"

        [JsonProperty("propertyValue")]
        public object PropertyValue { get; set; } // bool for toggle, string for radio
    }
    
    /// <summary>
    /// One value list item: the name shown to the user and the expression it yields.
    /// </summary>
    public class ValueListEntry
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("expression")]
        public string Expression { get; set; }
    }

    /// <summary>
    /// Canvas coordinates, float to match System.Drawing.PointF.
    /// </summary>
    public class PositionInfo
    {
        [JsonProperty("x")]
        public float X { get; set; }
        
        [JsonProperty("y")]
        public float Y { get; set; }
        
        public PointF ToPointF() => new PointF(X, Y);
    }

    /// <summary>
    /// Every flag is nullable so that null means leave as is, rather than forcing false.
    /// </summary>
    public class ComponentProperties
    {
        [JsonProperty("nickname")]
        public string Nickname { get; set; }
        
        [JsonProperty("locked")]
        public bool? Locked { get; set; }
        
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }
        
        [JsonProperty("previewEnabled")]
        public bool? PreviewEnabled { get; set; }
        
        [JsonProperty("hidden")]
        public bool? Hidden { get; set; }
        
        [JsonProperty("selected")]
        public bool? Selected { get; set; }
        
        // Optional: set/update canvas position for this component.
        // Useful for arranging structured output trees at specific locations.
        [JsonProperty("position")]
        public PositionInfo Position { get; set; }
    }
    
    /// <summary>
    /// Identifies one side of a wire. InstanceGuid wins over OperationId; with neither index nor
    /// name the first port on that side is used.
    /// </summary>
    public class ConnectionEndpoint
    {
        [JsonProperty("instanceGuid")]
        public string InstanceGuid { get; set; }
        
        // Reference to earlier operation within the same batch that created the target component.
        // Use instead of hardcoding instanceGuid when the component was created earlier in this batch.
        [JsonProperty("operationId")]
        public string OperationId { get; set; }

        /// <summary>
        /// When both are given, the index is checked first and the name is ignored.
        /// </summary>
        [JsonProperty("parameterIndex")]
        public int? ParameterIndex { get; set; }
        
        [JsonProperty("parameterName")]
        public string ParameterName { get; set; }
    }

    public class MemberReference
    {
        [JsonProperty("instanceGuid")]
        public string InstanceGuid { get; set; }
        
        // Reference to earlier operation within the same batch that created the component.
        // Use instead of instanceGuid when the component was created earlier in this batch.
        [JsonProperty("operationId")]
        public string OperationId { get; set; }
    }

    /// <summary>
    /// Channels are int and not clamped here; Color.FromArgb throws ArgumentException for values
    /// outside 0-255.
    /// </summary>
    public class ColorInfo
    {
        [JsonProperty("r")]
        public int R { get; set; }
        
        [JsonProperty("g")]
        public int G { get; set; }
        
        [JsonProperty("b")]
        public int B { get; set; }
        
        /// <summary>
        /// Defaults to opaque, so {r,g,b} alone gives a solid colour; an explicit 0 makes it fully
        /// transparent.
        /// </summary>
        [JsonProperty("a")]
        public int A { get; set; } = 255;
        
        public Color ToColor() => Color.FromArgb(A, R, G, B);
    }
}
