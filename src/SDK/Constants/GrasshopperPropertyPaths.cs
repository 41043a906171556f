/*
 * Gathers the string keys that name properties of Grasshopper components, parameters, documents
 * and groups, sorted under headings by what they apply to. Dotted values such as
 * "Attributes.Bounds.X" place a name under its parent, first Attributes, then Bounds, then X.
 * Values are not all unique: Description and DocumentDescription are both "Description", so code
 * that receives only the value cannot tell which was meant. All members are const, so their
 * strings are copied into every assembly that compiles against them, and a changed value takes
 * effect only once those assemblies are rebuilt.
 */
namespace GH_Plugin.InlineChat.SDK.Constants
{
    /// <summary>
    /// Property path constants for Grasshopper components.
    /// </summary>
    public static class GrasshopperPropertyPaths
    {
        // ============================================================================
        // COMPONENT PROPERTIES
        // ============================================================================

        public const string ComponentGuid = "ComponentGuid";
        /// <summary>
        /// In Grasshopper, ComponentGuid identifies the component type and InstanceGuid identifies
        /// one object placed in a document.
        /// </summary>
        public const string InstanceGuid = "InstanceGuid";
        public const string Name = "Name";
        public const string NickName = "NickName";
        public const string Description = "Description";
        public const string Category = "Category";
        public const string SubCategory = "SubCategory";
        public const string Obsolete = "Obsolete";
        public const string Message = "Message";
        /// <summary>
        /// The value "Icon_24x24" differs from the constant's name; anything matching on text must
        /// use the value.
        /// </summary>
        public const string Icon = "Icon_24x24";
        public const string Exposure = "Exposure";

        // ============================================================================
        // TOP-LEVEL COLLECTIONS
        // ============================================================================

        public const string Attributes = "Attributes";

        // ============================================================================
        // ATTRIBUTES PROPERTIES (component visual properties)
        // ============================================================================

        public const string Pivot = "Attributes.Pivot";
        /// <summary>
        /// The whole rectangle; the Bounds* keys below name its single members.
        /// </summary>
        public const string Bounds = "Attributes.Bounds";
        public const string Selected = "Attributes.Selected";
        public const string InputGrip = "Attributes.InputGrip";
        public const string OutputGrip = "Attributes.OutputGrip";
        /// <summary>
        /// Distinct from Icon, which is a top-level "Icon_24x24" key with no Attributes prefix.
        /// </summary>
        public const string AttributesIcon = "Attributes.Icon";

        // ============================================================================
        // BOUNDS PROPERTIES (rectangle properties)
        // ============================================================================

        public const string BoundsX = "Attributes.Bounds.X";
        public const string BoundsY = "Attributes.Bounds.Y";
        public const string BoundsWidth = "Attributes.Bounds.Width";
        public const string BoundsHeight = "Attributes.Bounds.Height";
        /// <summary>
        /// Left/Top duplicate X/Y, and Right/Bottom are derived: with X = 10 and Width = 50, Right
        /// is 60.
        /// </summary>
        public const string BoundsLeft = "Attributes.Bounds.Left";
        public const string BoundsRight = "Attributes.Bounds.Right";
        public const string BoundsTop = "Attributes.Bounds.Top";
        public const string BoundsBottom = "Attributes.Bounds.Bottom";

        // ============================================================================
        // PARAMETER PROPERTIES (shared by Input and Output parameters)
        // ============================================================================

        public const string Access = "Access";
        public const string Type = "Type";
        public const string Optional = "Optional";
        public const string Sources = "Sources";
        public const string Recipients = "Recipients";
        /// <summary>
        /// In Grasshopper, volatile data is what the parameter holds after a solution, while
        /// persistent data is the value stored on the parameter itself.
        /// </summary>
        public const string VolatileData = "VolatileData";
        public const string PersistentData = "PersistentData";
        public const string DataMapping = "DataMapping";
        public const string Simplify = "Simplify";
        public const string Reverse = "Reverse";

        // ============================================================================
        // PARAMETER COLLECTIONS
        // ============================================================================

        public const string ParamsInput = "Params.Input";
        /// <summary>
        /// Pairs with ParamsInput; both prefix the parameter collections of a component.
        /// </summary>
        public const string ParamsOutput = "Params.Output";

        // ============================================================================
        // DEFINITION PROPERTIES (document-level properties)
        // ============================================================================

        public const string Objects = "Objects";
        public const string SelectedObjects = "SelectedObjects";
        public const string Enabled = "Enabled";
        public const string Modified = "Modified";
        public const string FilePath = "FilePath";
        public const string DisplayName = "DisplayName";
        public const string Author = "Author";
        /// <summary>
        /// Same value as the component-level Description key.
        /// </summary>
        public const string DocumentDescription = "Description";

        // ============================================================================
        // PARAM PROPERTIES (parameter data properties)
        // ============================================================================

        public const string PathCount = "PathCount";
        public const string DataCount = "DataCount";
        public const string TopologyDescription = "TopologyDescription";
        public const string Paths = "Paths";
        public const string IsEmpty = "IsEmpty";
        public const string AllData = "AllData";

        // ============================================================================
        // GROUP PROPERTIES (Grasshopper group-specific properties)
        // ============================================================================

        public const string Locked = "Locked";
        public const string Hidden = "Hidden";
        /// <summary>
        /// The value uses the British spelling "Colour", and GroupObjectIds below is "ObjectIDs"
        /// with capital D; the text must be matched exactly.
        /// </summary>
        public const string GroupColour = "Colour";
        public const string GroupObjectIds = "ObjectIDs";

        // ============================================================================
        // COUNT PROPERTIES
        // ============================================================================

        public const string SourcesCount = "Sources.Count";

        /// <summary>
        /// Like SourcesCount, this adds ".Count" to the collection key.
        /// </summary>
        public const string RecipientsCount = "Recipients.Count";
    }
}
