namespace GH_Plugin.InlineChat.Tools.DefinitionEditor
{
    /// <summary>
    /// Constants for supported operation types
    /// </summary>
    public static class OperationTypes
    {
        // Component Creation
        public const string ADD_COMPONENT = "addComponent";
        /// <summary>
        /// Slider, toggle, panel and value list have their own creation operations, separate from
        /// the general component add.
        /// </summary>
        public const string ADD_NUMBER_SLIDER = "addNumberSlider";
        public const string ADD_BOOLEAN_TOGGLE = "addBooleanToggle";
        public const string ADD_PANEL = "addPanel";
        public const string ADD_VALUE_LIST = "addValueList";

        // Component Editing
        public const string EDIT_COMPONENT = "editComponent";

        // Connection Management
        public const string ADD_CONNECTION = "addConnection";
        /// <summary>
        /// Connection operations are paired add and remove, so an edit can be undone by issuing the
        /// opposite operation.
        /// </summary>
        public const string REMOVE_CONNECTION = "removeConnection";

        // Deletion
        public const string REMOVE_COMPONENT = "removeComponent";

        // Group Management
        public const string CREATE_GROUP = "createGroup";
        /// <summary>
        /// Grouping is split into creating a group and changing its membership, so existing groups
        /// can be edited without being rebuilt.
        /// </summary>
        public const string ADD_TO_GROUP = "addToGroup";
        public const string REMOVE_FROM_GROUP = "removeFromGroup";

        // Value Setting Operations
        public const string SET_SLIDER_VALUE = "setSliderValue";
        public const string SET_TOGGLE_VALUE = "setToggleValue";
        public const string SET_PANEL_CONTENT = "setPanelContent";
        public const string SET_VALUE_LIST_SELECTION = "setValueListSelection";
        public const string SET_VALUE_LIST_ITEMS = "setValueListItems";
        /// <summary>
        /// The value-setting operations each target one kind of value control, matching the
        /// creation operations above.
        /// </summary>
        public const string SET_MD_SLIDER_VALUES = "setMDSliderValues";

        // Value Control Creation
        public const string ADD_COLOUR_SWATCH = "addColourSwatch";
        /// <summary>
        /// Colour swatches are the only control here with both a creation and a value-setting
        /// operation in one section.
        /// </summary>
        public const string SET_COLOUR_VALUE = "setColourValue";

        public const string SET_DATA_MAPPING = "setDataMapping";
        public const string SET_GRAPH_MAPPER = "setGraphMapper";
        public const string SET_GRADIENT_CONTROL = "setGradientControl";
        public const string SET_IMAGE_SAMPLER = "setImageSampler";

        public const string SET_EXPRESSION = "setExpression";

        // Script Parameter Operations
        public const string ADD_SCRIPT_PARAMETER = "addScriptParameter";
        public const string REMOVE_SCRIPT_PARAMETER = "removeScriptParameter";
        /// <summary>
        /// Edits an existing script parameter; adding and removing one have their own operations.
        /// </summary>
        public const string SET_SCRIPT_PARAMETER = "setScriptParameter";  // Edit existing parameter
        public const string SET_SCRIPT_CODE = "setScriptCode";

        // Component Parameter Operations
        public const string ADD_COMPONENT_PARAMETER = "addComponentParameter";
        public const string REMOVE_COMPONENT_PARAMETER = "removeComponentParameter";

        // Scripting
        public const string ADD_CSHARP_SCRIPT = "addCSharpScript";
        /// <summary>
        /// Script components are added per language, with separate C# and Python 3 operations.
        /// </summary>
        public const string ADD_PYTHON3_SCRIPT = "addPython3Script";
    }
}
