/*
 * Defines the fixed operation-name strings for definition edits as public constants, grouped by
 * kind: creating components and value controls, editing, wiring, deleting, grouping, setting
 * values, and adding or changing script and component parameters. Each value is its constant's
 * name with only the first letter lowercased, and a new entry should follow the same pattern.
 */
namespace GH_Plugin.InlineChat.Tools.DefinitionEditor
{
    /// <summary>
    /// Constants for supported operation types
    /// </summary>
    public static class EditOperationType
    {
        // Component Creation
        public const string AddComponent = "addComponent";
        /// <summary>
        /// Because these are const fields, their values are compiled into every assembly that
        /// references them, so changing a string means rebuilding those callers as well.
        /// </summary>
        public const string AddNumberSlider = "addNumberSlider";
        public const string AddBooleanToggle = "addBooleanToggle";
        public const string AddPanel = "addPanel";
        public const string AddValueList = "addValueList";

        // Component Editing
        public const string EditComponent = "editComponent";

        // Connection Management
        public const string AddConnection = "addConnection";
        public const string RemoveConnection = "removeConnection";

        // Deletion
        public const string RemoveComponent = "removeComponent";

        // Group Management
        public const string CreateGroup = "createGroup";
        public const string AddToGroup = "addToGroup";
        public const string RemoveFromGroup = "removeFromGroup";

        // Value Setting Operations
        public const string SetSliderValue = "setSliderValue";
        public const string SetToggleValue = "setToggleValue";
        public const string SetPanelContent = "setPanelContent";
        public const string SetValueListSelection = "setValueListSelection";
        public const string SetValueListItems = "setValueListItems";
        /// <summary>
        /// The letters MD stay uppercase inside the value, so the match is case-sensitive on that
        /// part as well.
        /// </summary>
        public const string SetMDSliderValues = "setMDSliderValues";

        // Value Control Creation
        public const string AddColourSwatch = "addColourSwatch";
        /// <summary>
        /// The British spelling Colour is part of both values here, so text spelled Color will not
        /// equal either constant.
        /// </summary>
        public const string SetColourValue = "setColourValue";

        public const string SetDataMapping = "setDataMapping";
        public const string SetGraphMapper = "setGraphMapper";
        public const string SetGradientControl = "setGradientControl";
        public const string SetImageSampler = "setImageSampler";

        public const string SetExpression = "setExpression";

        // Script Parameter Operations
        public const string AddScriptParameter = "addScriptParameter";
        public const string RemoveScriptParameter = "removeScriptParameter";
        public const string SetScriptParameter = "setScriptParameter";  // Edit existing parameter
        public const string SetScriptCode = "setScriptCode";

        // Component Parameter Operations
        public const string AddComponentParameter = "addComponentParameter";
        public const string RemoveComponentParameter = "removeComponentParameter";

        // Scripting
        public const string AddCSharpScript = "addCSharpScript";
        /// <summary>
        /// The digit 3 is part of the value, so the text addPythonScript does not equal this
        /// constant.
        /// </summary>
        public const string AddPython3Script = "addPython3Script";
    }
}
