using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Tools.DefinitionEditor
{
    /// <summary>
    /// Tracks state during batch operation execution, including:
    /// - Components created in the current batch (by operationId)
    /// - Parameters created in the current batch (by operationId)
    /// - Undo context for atomic batch undo
    /// </summary>
    public class OperationContext
    {
        private readonly GH_Document _document;
        private readonly Dictionary<string, Guid> _createdComponents;
        private readonly Dictionary<string, IGH_Param> _createdParameters;
        private readonly EditOptions _options;
        private UndoContext _undoContext;

        public OperationContext(GH_Document document, EditOptions options = null)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            // Keys are case-insensitive, so "Gene1" and "gene1" refer to the same entry.
            _createdComponents = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            // Kept apart from _createdComponents; the same operationId may appear in both maps.
            _createdParameters = new Dictionary<string, IGH_Param>(StringComparer.OrdinalIgnoreCase);
            // A null options argument becomes the defaults, so Options is never null.
            _options = options ?? new EditOptions();
        }

        /// <summary>
        /// The document being edited.
        /// </summary>
        public GH_Document Document => _document;

        /// <summary>
        /// Execution options.
        /// </summary>
        public EditOptions Options => _options;

        /// <summary>
        /// The undo context for this batch operation.
        /// </summary>
        public UndoContext UndoContext => _undoContext;

        /// <summary>
        /// Sets the undo context (called by the batch handler).
        /// </summary>
        public void SetUndoContext(UndoContext undoContext)
        {
            _undoContext = undoContext;
        }

        /// <summary>
        /// Registers a component created in this batch with its operationId.
        /// </summary>
        public void RegisterCreatedComponent(string operationId, Guid instanceGuid)
        {
            // Operations without an id are silently not tracked and cannot be referenced later.
            if (string.IsNullOrEmpty(operationId))
                return;
            // The indexer overwrites, so a repeated operationId points at the latest created
            // component.
            _createdComponents[operationId] = instanceGuid;
        }

        /// <summary>
        /// Checks if a component was created in this batch with the given operationId.
        /// </summary>
        public bool HasCreatedComponent(string operationId)
        {
            return !string.IsNullOrEmpty(operationId) && _createdComponents.ContainsKey(operationId);
        }

        /// <summary>
        /// Gets the GUID of a component created in this batch.
        /// </summary>
        public Guid GetCreatedComponentGuid(string operationId)
        {
            if (string.IsNullOrEmpty(operationId))
                return Guid.Empty;
            // Guid.Empty signals not found; ResolveComponentReference depends on that sentinel.
            return _createdComponents.TryGetValue(operationId, out var guid) ? guid : Guid.Empty;
        }

        /// <summary>
        /// Resolves a component reference from either instanceGuid or operationId.
        /// The resolved GUID is looked up in the document.
        /// </summary>
        /// <param name="instanceGuid">Explicit instance GUID string (or null)</param>
        /// <param name="operationId">Operation ID for same-batch reference (or null)</param>
        /// <param name="errorCode">Error code if resolution fails</param>
        /// <param name="errorMessage">Error message if resolution fails</param>
        /// <returns>The resolved document object, or null if not found</returns>
        public IGH_DocumentObject ResolveComponentReference(string instanceGuid, string operationId, 
            out string errorCode, out string errorMessage)
        {
            errorCode = null;
            errorMessage = null;

            Guid targetGuid;

            // Priority 1: Use explicit instanceGuid if provided
            if (!string.IsNullOrEmpty(instanceGuid))
            {
                // An explicit but malformed instanceGuid fails outright instead of falling back to
                // operationId.
                if (!Guid.TryParse(instanceGuid, out targetGuid))
                {
                    errorCode = "INVALID_GUID";
                    errorMessage = $"Invalid GUID format: {instanceGuid}";
                    return null;
                }
            }
            // Priority 2: Look up by operationId from components created in this batch
            else if (!string.IsNullOrEmpty(operationId))
            {
                // Only entries that were registered count, which happens only for successful
                // creations with an id.
                targetGuid = GetCreatedComponentGuid(operationId);
                if (targetGuid == Guid.Empty)
                {
                    errorCode = "OPERATION_REF_NOT_FOUND";
                    errorMessage = $"No component found for operationId '{operationId}'. " +
                        "Either the operation hasn't run yet or it failed.";
                    return null;
                }
            }
            else
            {
                errorCode = "MISSING_REQUIRED_FIELD";
                errorMessage = "Either instanceGuid or operationId must be provided.";
                return null;
            }

            // Look up the component in the document
            var component = DocumentMapper.FindObject(_document, targetGuid);
            // A registered GUID can still miss here if the object was removed from the document
            // later in the batch.
            if (component == null)
            {
                errorCode = "INSTANCE_NOT_FOUND";
                errorMessage = $"Component with InstanceGuid '{targetGuid}' not found in document.";
                return null;
            }

            return component;
        }

        /// <summary>
        /// Registers a parameter created in this batch with its operationId.
        /// </summary>
        public void RegisterCreatedParameter(string operationId, IGH_Param param)
        {
            if (string.IsNullOrEmpty(operationId) || param == null)
                return;
            _createdParameters[operationId] = param;
        }

        /// <summary>
        /// Gets a parameter created in this batch by its operationId.
        /// </summary>
        public IGH_Param GetCreatedParameter(string operationId)
        {
            if (string.IsNullOrEmpty(operationId))
                return null;
            return _createdParameters.TryGetValue(operationId, out var param) ? param : null;
        }

        /// <summary>
        /// Resolves a connection endpoint (source or target) from a ConnectionEndpoint object.
        /// Supports three modes:
        /// 1. operationId - parameter created earlier in this batch (returns the parameter itself)
        /// 2. instanceGuid or operationId - lookup of a component or parameter in the document
        /// 3. On a component - uses parameterIndex, parameterName or the first parameter
        /// </summary>
        public bool ResolveConnectionEndpoint(ConnectionEndpoint endpoint, bool isSource,
            out IGH_DocumentObject component, out IGH_Param param, out string errorCode, out string errorMessage)
        {
            component = null;
            param = null;
            errorCode = null;
            errorMessage = null;

            if (endpoint == null)
            {
                errorCode = "MISSING_REQUIRED_FIELD";
                errorMessage = isSource ? "Source endpoint is required." : "Target endpoint is required.";
                return false;
            }

            // Mode 1: Check if this is a parameter created by operationId
            if (!string.IsNullOrEmpty(endpoint.OperationId))
            {
                // Parameters are checked before components, so an id present in both maps resolves
                // to the parameter.
                var createdParam = GetCreatedParameter(endpoint.OperationId);
                if (createdParam != null)
                {
                    param = createdParam;
                    // For a parameter hosted on a component, the host is reported as the
                    // component; a free-floating parameter reports itself.
                    var topLevel = createdParam.Attributes?.GetTopLevel?.DocObject;
                    component = topLevel ?? createdParam;
                    return true;
                }
                // Fall through to component resolution if not a parameter
            }

            // Mode 2: Resolve component by instanceGuid or operationId (of a component)
            component = ResolveComponentReference(endpoint.InstanceGuid, endpoint.OperationId, 
                out errorCode, out errorMessage);
            
            // errorCode and errorMessage were already filled by ResolveComponentReference.
            if (component == null)
                return false;

            // Check if the resolved component is a parameter (for endpoints without operationId but with instanceGuid)
            if (component is IGH_Param resolvedParam)
            {
                // A standalone parameter is itself the port, so the index and name fields are
                // ignored.
                param = resolvedParam;
                return true;
            }

            // Now resolve the parameter on the component
            if (component is IGH_Component ghComponent)
            {
                // Sources connect from outputs and targets connect into inputs.
                var paramList = isSource ? ghComponent.Params.Output : ghComponent.Params.Input;
                
                // By index
                if (endpoint.ParameterIndex.HasValue)
                {
                    int idx = endpoint.ParameterIndex.Value;
                    // Example: with 3 outputs, idx 3 fails and the text reads "(0-2)"; with no
                    // ports it reads "(0--1)".
                    if (idx < 0 || idx >= paramList.Count)
                    {
                        errorCode = "PARAMETER_NOT_FOUND";
                        errorMessage = $"{OperationErrorText.Side(isSource)} parameter index {idx} is out of range " +
                            $"(0-{paramList.Count - 1}) on {OperationErrorText.Describe(ghComponent)}. " +
                            $"Available {OperationErrorText.Side(isSource)}s: {OperationErrorText.DescribePorts(paramList)}.";
                        return false;
                    }
                    param = paramList[idx];
                    return true;
                }

                // By name
                if (!string.IsNullOrEmpty(endpoint.ParameterName))
                {
                    foreach (var p in paramList)
                    {
                        // Matches either Name or NickName without regard to case; the first match
                        // in port order wins.
                        if (p.Name.Equals(endpoint.ParameterName, StringComparison.OrdinalIgnoreCase) ||
                            p.NickName.Equals(endpoint.ParameterName, StringComparison.OrdinalIgnoreCase))
                        {
                            param = p;
                            return true;
                        }
                    }
                    errorCode = "PARAMETER_NOT_FOUND";
                    errorMessage = $"{OperationErrorText.Side(isSource)} parameter '{endpoint.ParameterName}' not " +
                        $"found on {OperationErrorText.Describe(ghComponent)}. " +
                        $"Available {OperationErrorText.Side(isSource)}s: {OperationErrorText.DescribePorts(paramList)}.";
                    return false;
                }

                // Use the first parameter if neither index nor name specified
                if (paramList.Count > 0)
                {
                    // With no index and no name given, defaults to port 0.
                    param = paramList[0];
                    return true;
                }

                errorCode = "PARAMETER_NOT_FOUND";
                errorMessage = $"Component {OperationErrorText.Describe(ghComponent)} has no {OperationErrorText.Side(isSource)}s.";
                return false;
            }

            // Reached for document objects that are neither a parameter nor a component, such as
            // groups or scribbles.
            errorCode = "INVALID_OPERATION";
            errorMessage = $"Object {OperationErrorText.Describe(component)} is not a component or parameter.";
            return false;
        }

        /// <summary>
        /// Gets all components created in this batch.
        /// </summary>
        public IReadOnlyDictionary<string, Guid> CreatedComponents => _createdComponents;

        /// <summary>
        /// Gets all parameters created in this batch.
        /// </summary>
        public IReadOnlyDictionary<string, IGH_Param> CreatedParameters => _createdParameters;
    }

    /// <summary>
    /// Formats component and port descriptions for error text, so edit failures
    /// and connection errors say WHICH thing failed rather than a bare parameter name.
    /// </summary>
    internal static class OperationErrorText
    {
        private const int MaxListedPorts = 12;
        private const int GuidPrefixLength = 8;

        /// <summary>
        /// Describes a component or parameter by name and shortened instance GUID, adding its
        /// nickname when it is set and differs from the name.
        /// </summary>
        public static string Describe(IGH_DocumentObject obj)
        {
            if (obj == null)
                return "an unresolved object";

            string name = string.IsNullOrEmpty(obj.Name) ? "unnamed" : obj.Name;
            // The "N" format gives 32 hex digits with no dashes; only the first 8 are kept.
            string guid = obj.InstanceGuid.ToString("N");
            if (guid.Length > GuidPrefixLength)
                guid = guid.Substring(0, GuidPrefixLength);

            // The nickname is added only when it differs from the name, so the text stays short
            // for default names.
            if (string.IsNullOrEmpty(obj.NickName) || obj.NickName == obj.Name)
                return $"'{name}' ({guid})";
            return $"'{name}' (nickname '{obj.NickName}', {guid})";
        }

        /// <summary>
        /// Lists port names as a comma-separated string, showing nicknames where they differ
        /// from the base name. Every port is listed up to a cap; the remainder is summarised as
        /// a count.
        /// </summary>
        public static string DescribePorts(IEnumerable<IGH_Param> ports)
        {
            if (ports == null)
                return "none";

            // Null entries are dropped before counting, so the "+N more" figure covers only real
            // ports.
            var materialized = ports.Where(p => p != null).ToList();
            if (materialized.Count == 0)
                return "none";

            var labels = materialized.Take(MaxListedPorts).Select(p =>
                string.IsNullOrEmpty(p.NickName) || p.NickName == p.Name
                    ? p.Name
                    : $"{p.Name} ({p.NickName})");
            string joined = string.Join(", ", labels);

            // Example: 15 ports gives 12 labels then ", +3 more"; at 12 or fewer no suffix is
            // added.
            int remainder = materialized.Count - MaxListedPorts;
            return remainder > 0 ? $"{joined}, +{remainder} more" : joined;
        }

        public static string Side(bool isSource) => isSource ? "output" : "input";
    }
}
