using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Mapper for Grasshopper group information and membership.
    /// All methods validate input types and return empty/null for invalid inputs.
    /// </summary>
    public class GroupMapper
    {
        // Cached type arrays for validation (performance optimization)
        private static readonly Type[] VALID_TYPES = new[] { typeof(GH_Group) };
        /// <summary>
        /// Used by every method taking a GH_Document, so all of them return their empty value when
        /// the document is null.
        /// </summary>
        private static readonly Type[] DOC_TYPES = new[] { typeof(GH_Document) };
        
        private const string MAPPER_NAME = "GroupMapper";

        /// <summary>
        /// Gets the name (NickName) of a group with type validation.
        /// </summary>
        public static string GetGroupName(GH_Group group)
        {
            // A failed check returns "N/A", while a valid group with a null NickName returns an
            // empty string, so callers can tell the two cases apart.
            if (!MapperValidation.Validate(group, MAPPER_NAME, nameof(GetGroupName), VALID_TYPES))
                return MapperValidation.NA_VALUE;

            return group?.NickName ?? string.Empty;
        }

        /// <summary>
        /// Gets the description of a group with type validation.
        /// </summary>
        public static string GetGroupDescription(GH_Group group)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, nameof(GetGroupDescription), VALID_TYPES))
                return MapperValidation.NA_VALUE;

            // Same split as GetGroupName: "N/A" for a failed check, empty string for a null
            // description.
            return group?.Description ?? string.Empty;
        }

        /// <summary>
        /// Gets the color of a group with type validation.
        /// </summary>
        public static Color GetGroupColor(GH_Group group)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, nameof(GetGroupColor), VALID_TYPES))
                return Color.Empty;

            return group?.Colour ?? Color.Empty;
        }

        /// <summary>
        /// Gets the list of objects contained in a group with type validation.
        /// </summary>
        public static List<IGH_DocumentObject> GetGroupMembers(GH_Group group)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, nameof(GetGroupMembers), VALID_TYPES))
                return new List<IGH_DocumentObject>();

            // ToList gives the caller its own list, so adding to or removing from it never changes
            // the group's membership.
            return group?.Objects()?.ToList() ?? new List<IGH_DocumentObject>();
        }

        /// <summary>
        /// Gets the count of objects contained in a group with type validation.
        /// </summary>
        public static int GetMemberCount(GH_Group group)
        {
            // -1 is reserved for a failed check; a valid group with no members or a null member
            // list reports 0.
            if (!MapperValidation.Validate(group, MAPPER_NAME, nameof(GetMemberCount), VALID_TYPES))
                return -1; // Distinguish from empty group (0)

            return group?.Objects()?.Count ?? 0;
        }

        /// <summary>
        /// Checks if a specific object is contained in a group with type validation and error handling.
        /// </summary>
        public static bool IsInGroup(GH_Group group, IGH_DocumentObject obj)
        {
            if (!MapperValidation.Validate(group, MAPPER_NAME, nameof(IsInGroup), VALID_TYPES))
                return false;

            // Checked before touching obj.InstanceGuid inside the lambda, where a null obj would
            // throw.
            if (obj == null)
                return false;

            try
            {
                var members = group.Objects();
                if (members == null)
                    return false;

                // Membership is matched by InstanceGuid, not by reference, so any object instance
                // carrying the same GUID counts as a member.
                return members.Any(m => m.InstanceGuid == obj.InstanceGuid);
            }
            catch (Exception ex)
            {
                // Any exception from reading the members is logged and reported as not a member
                // rather than propagated.
                DevelopmentLogger.LogError(MAPPER_NAME, nameof(IsInGroup), 
                    $"Error checking group membership: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Finds all groups containing a specific object with type validation and error handling.
        /// </summary>
        public static List<GH_Group> FindGroupsContaining(GH_Document document, IGH_DocumentObject obj)
        {
            var result = new List<GH_Group>();
            // result is created before the check so every exit, including failure, returns a
            // non-null list.
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(FindGroupsContaining), DOC_TYPES))
                return result;

            if (obj == null)
                return result;

            try
            {
                foreach (var docObj in document.Objects)
                {
                    // The object's type is tested before IsInGroup is called, so IsInGroup's own
                    // validation always passes here; a null obj is filtered out above.
                    if (docObj is GH_Group group && IsInGroup(group, obj))
                    {
                        result.Add(group);
                    }
                }
            }
            catch (Exception ex)
            {
                // Groups found before the exception stay in result, so a failure can return a
                // partial list rather than an empty one.
                DevelopmentLogger.LogError(MAPPER_NAME, nameof(FindGroupsContaining), 
                    $"Error finding groups: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Gets all groups in the document with type validation and error handling.
        /// </summary>
        public static List<GH_Group> GetAllGroups(GH_Document document)
        {
            var result = new List<GH_Group>();
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(GetAllGroups), DOC_TYPES))
                return result;

            try
            {
                foreach (var obj in document.Objects)
                {
                    if (obj is GH_Group group)
                    {
                        result.Add(group);
                    }
                }
            }
            catch (Exception ex)
            {
                // As in FindGroupsContaining, an exception leaves already-collected groups in the
                // returned list.
                DevelopmentLogger.LogError(MAPPER_NAME, nameof(GetAllGroups), 
                    $"Error getting groups: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Finds a group by its name (case-insensitive) with type validation and error handling.
        /// </summary>
        public static GH_Group FindGroupByName(GH_Document document, string name)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(FindGroupByName), DOC_TYPES))
                return null;

            // An empty or null name matches nothing, so the document is never scanned for it.
            if (string.IsNullOrEmpty(name))
                return null;

            try
            {
                foreach (var obj in document.Objects)
                {
                    // Only the first match in document order is returned when several groups share
                    // a name. A group with a null NickName throws here and ends the search through
                    // the catch below.
                    if (obj is GH_Group group && group.NickName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return group;
                    }
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, nameof(FindGroupByName), 
                    $"Error finding group: {ex.Message}");
            }

            return null;
        }
    }
}
