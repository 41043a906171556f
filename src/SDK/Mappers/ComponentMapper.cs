using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.SDK.Core;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Mapper for Grasshopper component types and metadata.
    /// Provides reliable access to component information and state.
    /// </summary>
    public class ComponentMapper
    {
        /// <summary>
        /// Passed to MapperValidation and the logger so failures name this mapper.
        /// </summary>
        private const string MAPPER_NAME = "ComponentMapper";
        
        // Expression component GUID (from MathComponents plugin)
        private static readonly Guid ExpressionComponentGuid = new Guid("9df5e896-552d-4c8c-b9ca-4fc147ffa022");
        
        /// <summary>
        /// Accepted types for validation of document-object arguments.
        /// </summary>
        private static readonly Type[] DOC_OBJECT_TYPES = {typeof(IGH_DocumentObject)};
        private static readonly Type[] COMPONENT_TYPES = {typeof(IGH_Component)};

        #region Component Identity

        /// <summary>
        /// Checks if the object is a Grasshopper component.
        /// </summary>
        public static bool IsComponent(object obj)
        {
            return obj is IGH_Component;
        }

        /// <summary>
        /// Checks if the object is a Grasshopper parameter.
        /// </summary>
        public static bool IsParameter(object obj)
        {
            // A component also implements IGH_Param in some hierarchies, so components are
            // excluded here to keep the parameter and component checks from both matching one
            // object.
            return obj is IGH_Param && !(obj is IGH_Component);
        }

        /// <summary>
        /// Checks if the component is a number slider.
        /// </summary>
        public static bool IsNumberSlider(object obj)
        {
            return obj is GH_NumberSlider;
        }

        /// <summary>
        /// Checks if the component is a panel.
        /// </summary>
        public static bool IsPanel(object obj)
        {
            return obj is GH_Panel;
        }

        /// <summary>
        /// Checks if the component is a group.
        /// </summary>
        public static bool IsGroup(object obj)
        {
            return obj is GH_Group;
        }

        /// <summary>
        /// Checks if the component is a boolean toggle.
        /// </summary>
        public static bool IsBooleanToggle(object obj)
        {
            return obj is GH_BooleanToggle;
        }

        /// <summary>
        /// Checks if the component is a value list.
        /// </summary>
        public static bool IsValueList(object obj)
        {
            return obj is GH_ValueList;
        }

        /// <summary>
        /// Checks if the component is a multi-dimensional slider.
        /// </summary>
        public static bool IsMDSlider(object obj)
        {
            // Matched by full type name rather than by type, so this check does not bind to that
            // class at compile time; a renamed or moved type makes it return false.
            return obj?.GetType()?.FullName == "Grasshopper.Kernel.Special.GH_MultiDimensionalSlider";
        }

        /// <summary>
        /// Checks if the component is a colour swatch.
        /// </summary>
        public static bool IsColourSwatch(object obj)
        {
            return obj is GH_ColourSwatch;
        }

        /// <summary>
        /// Checks if the component is a colour picker.
        /// </summary>
        public static bool IsColourPicker(object obj)
        {
            // Compared by full type name, so a subclass or a type in another namespace never
            // matches.
            return obj?.GetType()?.FullName == "Grasshopper.Kernel.Special.GH_ColourPickerObject";
        }

        /// <summary>
        /// Checks if the component is a colour wheel.
        /// </summary>
        public static bool IsColourWheel(object obj)
        {
            // Compared by full type name, so a subclass or a type in another namespace never
            // matches.
            return obj?.GetType()?.FullName == "Grasshopper.Kernel.Special.GH_ColourWheel";
        }

        /// <summary>
        /// Checks if the component is any type of colour control.
        /// </summary>
        public static bool IsColourComponent(object obj)
        {
            return IsColourSwatch(obj) || IsColourPicker(obj) || IsColourWheel(obj);
        }

        /// <summary>
        /// Checks if the component is a graph mapper.
        /// </summary>
        public static bool IsGraphMapper(object obj)
        {
            return obj is GH_GraphMapper;
        }

        /// <summary>
        /// Checks if the component is a gradient control.
        /// </summary>
        public static bool IsGradientControl(object obj)
        {
            return obj is GH_GradientControl;
        }

        /// <summary>
        /// Checks if the component is an image sampler.
        /// </summary>
        public static bool IsImageSampler(object obj)
        {
            return obj is GH_ImageSampler;
        }

        /// <summary>
        /// Checks if the component is an Expression component (from MathComponents plugin).
        /// </summary>
        public static bool IsExpression(object obj)
        {
            // The GUID check catches the component however it is implemented; the namespace prefix
            // below catches related types whose GUID differs.
            if (obj is IGH_Component comp && comp.ComponentGuid == ExpressionComponentGuid)
                return true;
            
            var typeName = obj?.GetType()?.FullName;
            // Ordinal comparison keeps the prefix match culture-independent; a null object gives a
            // null type name and returns false.
            return typeName != null && typeName.StartsWith("MathComponents.ExpressionComponents.", StringComparison.Ordinal);
        }

        #endregion

        #region Component Properties

        /// <summary>
        /// Gets the component's unique GUID.
        /// </summary>
        public static Guid GetComponentGuid(IGH_DocumentObject obj)
        {
            // When validation fails the result is Guid.Empty, the same value a caller sees for a
            // missing GUID, so the two cases cannot be told apart.
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetComponentGuid), DOC_OBJECT_TYPES))
                return Guid.Empty;
                
            return obj?.ComponentGuid ?? Guid.Empty;
        }

        /// <summary>
        /// Gets the component's instance GUID.
        /// </summary>
        public static Guid GetInstanceGuid(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetInstanceGuid), DOC_OBJECT_TYPES))
                return Guid.Empty;
                
            return obj?.InstanceGuid ?? Guid.Empty;
        }

        /// <summary>
        /// Gets the component's name.
        /// </summary>
        public static string GetName(IGH_DocumentObject obj)
        {
            // Failed validation yields "N/A", while a valid object with no name yields an empty
            // string; callers can use this to tell the two apart.
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetName), DOC_OBJECT_TYPES))
                return "N/A";
                
            return obj?.Name ?? string.Empty;
        }

        /// <summary>
        /// Gets the component's nickname.
        /// </summary>
        public static string GetNickName(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetNickName), DOC_OBJECT_TYPES))
                return "N/A";
                
            return obj?.NickName ?? string.Empty;
        }

        /// <summary>
        /// Gets the component's description.
        /// </summary>
        public static string GetDescription(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetDescription), DOC_OBJECT_TYPES))
                return "N/A";
                
            return obj?.Description ?? string.Empty;
        }

        /// <summary>
        /// Gets the component's category.
        /// </summary>
        public static string GetCategory(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetCategory), DOC_OBJECT_TYPES))
                return "N/A";
                
            return obj?.Category ?? string.Empty;
        }

        /// <summary>
        /// Gets the component's subcategory.
        /// </summary>
        public static string GetSubCategory(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetSubCategory), DOC_OBJECT_TYPES))
                return "N/A";
                
            return obj?.SubCategory ?? string.Empty;
        }

        /// <summary>
        /// Checks if the component is obsolete.
        /// </summary>
        public static bool IsObsolete(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(IsObsolete), DOC_OBJECT_TYPES))
                return false;
                
            return obj?.Obsolete ?? false;
        }

        /// <summary>
        /// Checks if the component is selected in the canvas.
        /// </summary>
        public static bool IsSelected(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(IsSelected), DOC_OBJECT_TYPES))
                return false;
                
            // Read through a property path rather than directly, so an object without attributes
            // resolves to whatever default the resolver gives.
            return PropertyPathResolver.GetNestedValue<bool>(obj, "Attributes.Selected");
        }

        #endregion

        #region Component Parameters

        /// <summary>
        /// Gets all input parameters of a component.
        /// </summary>
        public static List<IGH_Param> GetInputParameters(IGH_Component component)
        {
            // An empty list is returned on failure, so callers can iterate without a null check.
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(GetInputParameters), COMPONENT_TYPES))
                return new List<IGH_Param>();
                
            // ToList copies the current inputs, so later changes to the component's parameters do
            // not alter the returned list.
            return component?.Params?.Input?.ToList() ?? new List<IGH_Param>();
        }

        /// <summary>
        /// Gets all output parameters of a component.
        /// </summary>
        public static List<IGH_Param> GetOutputParameters(IGH_Component component)
        {
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(GetOutputParameters), COMPONENT_TYPES))
                return new List<IGH_Param>();
                
            return component?.Params?.Output?.ToList() ?? new List<IGH_Param>();
        }

        #endregion

        #region Runtime Messages

        /// <summary>
        /// Checks if a component has errors.
        /// </summary>
        public static bool HasErrors(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(HasErrors), DOC_OBJECT_TYPES))
                return false;
                
            // Only active objects carry runtime messages; other document objects report no errors.
            if (!(obj is IGH_ActiveObject activeObj))
                return false;

            // A null message list compares as not greater than zero, so it counts as no errors.
            return activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Error)?.Count > 0;
        }

        /// <summary>
        /// Checks if a component has warnings.
        /// </summary>
        public static bool HasWarnings(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(HasWarnings), DOC_OBJECT_TYPES))
                return false;
                
            if (!(obj is IGH_ActiveObject activeObj))
                return false;

            return activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Warning)?.Count > 0;
        }

        /// <summary>
        /// Gets error messages from a component.
        /// </summary>
        public static List<string> GetErrorMessages(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetErrorMessages), DOC_OBJECT_TYPES))
                return new List<string>();
                
            // Returns early on null in case validation lets it through, because RuntimeMessages
            // below is called on the object.
            if (obj == null)
                return new List<string>();
                
            if (obj is IGH_ActiveObject activeObj)
            {
                // Each message is turned into text with ToString; a null message list gives an
                // empty result.
                return activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Error)
                    ?.Select(m => m.ToString())
                    .ToList() ?? new List<string>();
            }
            return new List<string>();
        }

        /// <summary>
        /// Gets warning messages from a component.
        /// </summary>
        public static List<string> GetWarningMessages(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(GetWarningMessages), DOC_OBJECT_TYPES))
                return new List<string>();
                
            if (obj == null)
                return new List<string>();
                
            if (obj is IGH_ActiveObject activeObj)
            {
                return activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Warning)
                    ?.Select(m => m.ToString())
                    .ToList() ?? new List<string>();
            }
            return new List<string>();
        }

        #endregion

        #region Component State

        /// <summary>
        /// Triggers recomputation of the component.
        /// </summary>
        public static void ExpireSolution(IGH_DocumentObject obj, bool recompute = false)
        {
            // Unlike the other members this one changes state: it marks the object expired, and
            // with recompute true it also asks for a new solution.
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(ExpireSolution), DOC_OBJECT_TYPES))
                return;
                
            obj?.ExpireSolution(recompute);
        }

        /// <summary>
        /// Checks if a parameter is locked.
        /// </summary>
        public static bool IsLocked(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(IsLocked), DOC_OBJECT_TYPES))
                return false;
                
            // Objects that cannot be locked count as unlocked, so IsEnabled reports them as
            // enabled.
            if (!(obj is IGH_ActiveObject activeObj))
                return false;

            return activeObj.Locked;
        }

        /// <summary>
        /// Checks if a component is enabled (not locked).
        /// </summary>
        public static bool IsEnabled(IGH_DocumentObject obj)
        {
            // This also returns true when validation fails, because IsLocked then returns false.
            return !IsLocked(obj);
        }

        /// <summary>
        /// Checks if a component's preview is enabled.
        /// </summary>
        public static bool IsPreviewEnabled(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(IsPreviewEnabled), DOC_OBJECT_TYPES))
                return false;
                
            // Objects without preview support report preview off, and IsHidden below reports them
            // as not hidden, so the two results are not always opposites.
            if (!(obj is IGH_PreviewObject previewObj))
                return false;

            return !previewObj.Hidden;
        }

        /// <summary>
        /// Checks if a component is hidden.
        /// </summary>
        public static bool IsHidden(IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, nameof(IsHidden), DOC_OBJECT_TYPES))
                return false;
                
            if (!(obj is IGH_PreviewObject previewObj))
                return false;

            return previewObj.Hidden;
        }

        #endregion
    }
}
