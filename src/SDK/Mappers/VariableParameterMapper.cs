using System;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Mapper for components that expose IGH_VariableParameterComponent runtime
    /// surface (Series / Range / RepeatData / Split Path / JSON Create / Format
    /// DateTime, plus any future non-literal naked variable component).
    /// </summary>
    public class VariableParameterMapper
    {
        private const string MAPPER_NAME = "VariableParameterMapper";
        private static readonly Type[] DOC_OBJECT_TYPES = { typeof(IGH_DocumentObject) };
        private static readonly Type[] COMPONENT_TYPES = { typeof(IGH_Component) };

        /// <summary>True for any component derived from IGH_VariableParameterComponent.</summary>
        public static bool IsVariableParameterComponent(IGH_DocumentObject? obj)
        {
            if (!MapperValidation.Validate(obj, MAPPER_NAME, "IsVariableParameterComponent", DOC_OBJECT_TYPES))
                return false;

            // Both checks are needed: the variable-parameter interface alone, on a non-component,
            // does not qualify.
            return obj is IGH_Component && obj is IGH_VariableParameterComponent;
        }

        /// <summary>
        /// Runs the component's own VariableParameterMaintenance() hook without
        /// surfacing exceptions to the caller.
        /// </summary>
        public static void RunMaintenance(IGH_VariableParameterComponent? variableComp)
        {
            // Exceptions from the hook are logged and swallowed, so a failing maintenance never
            // undoes an add or remove already done.
            if (variableComp == null)
                return;

            try
            {
                variableComp.VariableParameterMaintenance();
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "RunMaintenance",
                    $"VariableParameterMaintenance threw: {ex.Message}");
            }
        }

        /// <summary>
        /// Appends a new parameter at the tail of the requested side.
        /// Returns the freshly created IGH_Param on success; null on any failure.
        /// Expires the component's solution after registration.
        /// </summary>
        public static IGH_Param? AddParameter(IGH_Component? component, GH_ParameterSide side)
        {
            if (!MapperValidation.Validate(component, MAPPER_NAME, "AddParameter", COMPONENT_TYPES))
                return null;

            var variableComp = component as IGH_VariableParameterComponent;
            if (variableComp == null)
                return null;

            try
            {
                // The new parameter always goes at the tail, so the index asked for is the current
                // count; with 3 inputs it becomes index 3.
                var currentCount = side == GH_ParameterSide.Input
                    ? component!.Params.Input.Count
                    : component!.Params.Output.Count;

                // The component itself decides whether a slot can be added, so types that fix
                // their parameter count return null here.
                if (!variableComp.CanInsertParameter(side, currentCount))
                    return null;

                var newParam = variableComp.CreateParameter(side, currentCount);
                if (newParam == null)
                    return null;

                // The same index given to CreateParameter is used for registration, keeping the
                // component's own bookkeeping aligned.
                if (side == GH_ParameterSide.Input)
                    component.Params.RegisterInputParam(newParam, currentCount);
                else
                    component.Params.RegisterOutputParam(newParam, currentCount);

                // Steps run in order: announce the change, let the component rename or retype its
                // parameters, then expire and recompute.
                component.Params.OnParametersChanged();
                RunMaintenance(variableComp);
                component.ExpireSolution(true);

                return newParam;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "AddParameter",
                    $"Failed to append {side} parameter: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Removes the parameter at (side, index) after disconnecting its wires.
        /// Returns false when the index is out of range or the component
        /// refuses the removal (CanRemoveParameter returns false).
        /// </summary>
        public static bool RemoveParameter(IGH_Component? component, GH_ParameterSide side, int index)
        {
            if (!MapperValidation.Validate(component, MAPPER_NAME, "RemoveParameter", COMPONENT_TYPES))
                return false;

            var variableComp = component as IGH_VariableParameterComponent;
            if (variableComp == null)
                return false;

            try
            {
                var sectionParams = side == GH_ParameterSide.Input ? component!.Params.Input : component!.Params.Output;
                // An out-of-range index returns false before the component is asked, so
                // CanRemoveParameter never sees a bad index.
                if (index < 0 || index >= sectionParams.Count)
                    return false;

                if (!variableComp.CanRemoveParameter(side, index))
                    return false;

                // The parameter is captured before DestroyParameter, because unregistering needs
                // the same instance after the component has been told.
                var existingParam = sectionParams[index];
                // Wires are cut first so no source or recipient keeps a link to a parameter that
                // is about to leave the component.
                EditorMapper.RemoveAllConnections(existingParam);
                variableComp.DestroyParameter(side, index);

                if (side == GH_ParameterSide.Input)
                    component.Params.UnregisterInputParameter(existingParam);
                else
                    component.Params.UnregisterOutputParameter(existingParam);

                component.Params.OnParametersChanged();
                RunMaintenance(variableComp);
                component.ExpireSolution(true);

                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "RemoveParameter",
                    $"Failed to remove {side} parameter at index {index}: {ex.Message}");
                return false;
            }
        }
    }
}
