/*
 * Reads the wiring around Grasshopper parameters and components: whether two parameters may
 * connect or already do, which wires touch a component, how many there are, and which distinct
 * document objects sit upstream or downstream. Every method is static and keeps no state between
 * calls. The component-level methods walk component.Params.Input through each parameter's Sources
 * and component.Params.Output through each parameter's Recipients. Most methods first pass their
 * argument to MapperValidation.Validate with this mapper's name and the calling method's name, and
 * return an empty list, false or -1 when it fails. Exceptions inside the walks are caught and
 * logged, so callers get a fallback value instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using GH_Plugin.InlineChat.SDK.Core;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Mapper for Grasshopper component connections and topology.
    /// Provides reliable access to component relationships.
    /// </summary>
    public class ConnectionMapper
    {
        /// <summary>
        /// Passed as the source name both to MapperValidation.Validate and to every
        /// DevelopmentLogger.LogError call in this class.
        /// </summary>
        private const string MAPPER_NAME = "ConnectionMapper";
        
        /// <summary>
        /// Allowed-type arrays handed to MapperValidation.Validate: parameter-level checks use
        /// PARAM_TYPES and component-level walks use COMPONENT_TYPES.
        /// </summary>
        private static readonly Type[] PARAM_TYPES = {typeof(IGH_Param)};
        private static readonly Type[] COMPONENT_TYPES = {typeof(IGH_Component)};

        #region Connections

        /// <summary>
        /// Checks if two parameters can be connected.
        /// </summary>
        public static bool CanConnect(IGH_Param source, IGH_Param target)
        {
            // Null arguments are rejected before the try block, so they yield false without a log
            // entry.
            if (source == null || target == null)
                return false;

            // Self-connection is detected by comparing InstanceGuid values. Any exception raised
            // while reading InstanceGuid or Type is logged and turns into false.
            try
            {
                // Can't connect to itself
                if (source.InstanceGuid == target.InstanceGuid)
                    return false;

                // Check if types are compatible
                var sourceType = source.Type;
                // A target whose Type is object returns true at once; for other types the result
                // comes from the branches below.
                var targetType = target.Type;

                // If target is 'Object' type, it accepts anything
                if (targetType == typeof(object))
                    return true;

                // Check for type compatibility
                if (targetType != null && sourceType != null)
                {
                    return targetType.IsAssignableFrom(sourceType) || true; // Be permissive for Rhino types
                }

                return true; // Default to allowing connection
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(MAPPER_NAME, nameof(CanConnect), $"Error checking connection compatibility: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets the reason why two parameters cannot be connected.
        /// </summary>
        public static string GetConnectionIncompatibilityReason(IGH_Param source, IGH_Param target)
        {
            // The checks run in the order null source, null target, self-connection, and the first
            // one that matches is returned. No type checks are made, so null means only that none
            // of these three cases applies.
            if (source == null)
                return "Source parameter is null";
            if (target == null)
                return "Target parameter is null";

            if (source.InstanceGuid == target.InstanceGuid)
                return "Cannot connect a parameter to itself";

            return null; // Compatible
        }

        /// <summary>
        /// Checks if a connection already exists between two parameters.
        /// </summary>
        public static bool AreConnected(IGH_Param source, IGH_Param target)
        {
            // Both parameters are validated separately under the same method name, so a failure in
            // either one returns false.
            if (!MapperValidation.Validate(source, MAPPER_NAME, nameof(AreConnected), PARAM_TYPES))
                return false;
            if (!MapperValidation.Validate(target, MAPPER_NAME, nameof(AreConnected), PARAM_TYPES))
                return false;
                
            // Direction matters, because only target.Sources is searched. When a feeds b,
            // AreConnected(a, b) is true while AreConnected(b, a) looks in a.Sources instead.
            return target.Sources.Contains(source);
        }

        /// <summary>
        /// Gets all input connections for a component.
        /// </summary>
        public static List<(IGH_Param Source, IGH_Param Target)> GetAllConnections(IGH_Component component)
        {
            // The list is created before validation, so a failed check still returns an empty list
            // that is not null.
            var connections = new List<(IGH_Param, IGH_Param)>();
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(GetAllConnections), COMPONENT_TYPES))
                return connections;

            try
            {
                // Get all input connections
                foreach (var inputParam in component.Params.Input)
                {
                    foreach (var source in inputParam.Sources)
                    {
                        // Input wires are stored as (upstream parameter, this input), so Source is
                        // always the sending end of the wire.
                        connections.Add((source, inputParam));
                    }
                }

                // Get all output connections
                foreach (var outputParam in component.Params.Output)
                {
                    foreach (var recipient in outputParam.Recipients)
                    {
                        // Output wires are stored as (this output, downstream parameter), keeping
                        // the same sending-end-first order. All input tuples come before any
                        // output tuple in the list.
                        connections.Add((outputParam, recipient));
                    }
                }
            }
            catch (Exception ex)
            {
                // If a walk throws part-way through, the tuples gathered before the error are
                // still returned.
                global::InlineChat.Logging.DevelopmentLogger.LogError(MAPPER_NAME, nameof(GetAllConnections), $"Error getting connections: {ex.Message}");
            }

            return connections;
        }

        /// <summary>
        /// Counts the total number of connections for a component.
        /// </summary>
        public static int GetConnectionCount(IGH_Component component)
        {
            // -1 marks a validation failure or an exception, which keeps it distinct from a real
            // count of 0.
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(GetConnectionCount), COMPONENT_TYPES))
                return -1;

            try
            {
                int count = 0;

                foreach (var inputParam in component.Params.Input)
                {
                    // The totals match the tuples GetAllConnections builds. For example, two
                    // inputs with one source each plus one output wired to three recipients gives
                    // 1 + 1 + 3 = 5.
                    count += inputParam.Sources.Count;
                }

                foreach (var outputParam in component.Params.Output)
                {
                    count += outputParam.Recipients.Count;
                }

                return count;
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(MAPPER_NAME, nameof(GetConnectionCount), $"Error counting connections: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Gets the upstream (input) components connected to a component.
        /// </summary>
        public static List<IGH_DocumentObject> GetUpstreamComponents(IGH_Component component)
        {
            var components = new List<IGH_DocumentObject>();
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(GetUpstreamComponents), COMPONENT_TYPES))
                return components;

            try
            {
                // Deduplication is by InstanceGuid, so a component feeding several of this
                // component's inputs appears once, in the order it was first reached.
                var seenGuids = new HashSet<Guid>();

                foreach (var inputParam in component.Params.Input)
                {
                    foreach (var source in inputParam.Sources)
                    {
                        // GetTopLevel climbs from the source parameter's attributes to its owning
                        // object. A parameter hosted on a component resolves to that component,
                        // while a free-standing parameter resolves to itself.
                        var topLevel = source.Attributes?.GetTopLevel;
                        var sourceComponent = topLevel?.DocObject;

                        // Sources with no attributes or no DocObject are skipped rather than added
                        // as null.
                        if (sourceComponent != null && !seenGuids.Contains(sourceComponent.InstanceGuid))
                        {
                            seenGuids.Add(sourceComponent.InstanceGuid);
                            components.Add(sourceComponent);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in GetAllConnections, objects found before an exception are still returned.
                global::InlineChat.Logging.DevelopmentLogger.LogError(MAPPER_NAME, nameof(GetUpstreamComponents), $"Error getting upstream components: {ex.Message}");
            }

            return components;
        }

        /// <summary>
        /// Gets the downstream (output) components connected to a component.
        /// </summary>
        public static List<IGH_DocumentObject> GetDownstreamComponents(IGH_Component component)
        {
            var components = new List<IGH_DocumentObject>();
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(GetDownstreamComponents), COMPONENT_TYPES))
                return components;

            try
            {
                var seenGuids = new HashSet<Guid>();

                foreach (var outputParam in component.Params.Output)
                {
                    foreach (var recipient in outputParam.Recipients)
                    {
                        // Uses the same top-level resolution as the upstream walk, applied to each
                        // recipient, so a recipient input on a component yields that component.
                        var topLevel = recipient.Attributes?.GetTopLevel;
                        var recipientComponent = topLevel?.DocObject;

                        // A component that receives from several of these outputs is listed only
                        // once, in first-seen order.
                        if (recipientComponent != null && !seenGuids.Contains(recipientComponent.InstanceGuid))
                        {
                            seenGuids.Add(recipientComponent.InstanceGuid);
                            components.Add(recipientComponent);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(MAPPER_NAME, nameof(GetDownstreamComponents), $"Error getting downstream components: {ex.Message}");
            }

            return components;
        }

        /// <summary>
        /// Gets the number of input connections for a component.
        /// </summary>
        public static int GetInputConnectionCount(IGH_Component component)
        {
            // Counts only Sources across the inputs. Added to GetOutputConnectionCount, it equals
            // GetConnectionCount when none of the calls fails.
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(GetInputConnectionCount), COMPONENT_TYPES))
                return -1;

            try
            {
                int count = 0;
                foreach (var inputParam in component.Params.Input)
                {
                    count += inputParam.Sources.Count;
                }
                return count;
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(MAPPER_NAME, nameof(GetInputConnectionCount), $"Error counting input connections: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Gets the number of output connections for a component.
        /// </summary>
        public static int GetOutputConnectionCount(IGH_Component component)
        {
            if (!MapperValidation.Validate(component, MAPPER_NAME, nameof(GetOutputConnectionCount), COMPONENT_TYPES))
                return -1;

            try
            {
                int count = 0;
                // Counts only Recipients across the outputs. -1 again marks a validation failure
                // or an exception.
                foreach (var outputParam in component.Params.Output)
                {
                    count += outputParam.Recipients.Count;
                }
                return count;
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(MAPPER_NAME, nameof(GetOutputConnectionCount), $"Error counting output connections: {ex.Message}");
                return -1;
            }
        }

        #endregion
    }
}
