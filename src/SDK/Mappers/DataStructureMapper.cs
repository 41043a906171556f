using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using GH_Plugin.InlineChat.SDK.Core;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Mapper for Grasshopper data structures (paths and branches).
    /// Provides reliable access to data topology information.
    /// </summary>
    public class DataStructureMapper
    {
        private const string MAPPER_NAME = "DataStructureMapper";
        
        private static readonly Type[] VALID_TYPES = {typeof(IGH_Structure)};

        #region Path and Branch Information

        /// <summary>
        /// Gets the number of paths in the structure.
        /// </summary>
        public static int GetPathCount(object structure)
        {
            // -1 means validation failed; 0 means a null structure that got past validation.
            if (!MapperValidation.Validate(structure, MAPPER_NAME, nameof(GetPathCount), VALID_TYPES))
                return -1;

            if (structure == null)
                return 0;

            // Read by property name through reflection, so a missing property yields the
            // resolver's default rather than a compile error.
            return PropertyPathResolver.GetNestedValue<int>(structure, "PathCount");
        }

        /// <summary>
        /// Gets the number of items across all paths and branches.
        /// </summary>
        public static int GetDataCount(object structure)
        {
            if (!MapperValidation.Validate(structure, MAPPER_NAME, nameof(GetDataCount), VALID_TYPES))
                return -1;

            if (structure == null)
                return 0;

            return PropertyPathResolver.GetNestedValue<int>(structure, "DataCount");
        }

        /// <summary>
        /// Gets the structure topology description.
        /// </summary>
        public static string GetTopologyDescription(object structure)
        {
            if (!MapperValidation.Validate(structure, MAPPER_NAME, nameof(GetTopologyDescription), VALID_TYPES))
                return "N/A";

            if (structure == null)
                return "";

            // A null description becomes an empty string, so only failed validation gives "N/A".
            return PropertyPathResolver.GetNestedValue<string>(structure, "TopologyDescription") ?? "";
        }

        /// <summary>
        /// Gets all paths as a list.
        /// </summary>
        public static List<GH_Path> GetAllPaths(IGH_Structure structure)
        {
            if (!MapperValidation.Validate(structure, MAPPER_NAME, nameof(GetAllPaths), VALID_TYPES))
                return new List<GH_Path>();

            if (structure?.Paths == null)
                return new List<GH_Path>();
                
            // A copy of the paths, so changes to the structure afterwards do not change the list.
            return structure.Paths.ToList();
        }

        /// <summary>
        /// Gets a specific branch by path.
        /// </summary>
        public static IList GetBranchItems(IGH_Structure structure, GH_Path path)
        {
            if (!MapperValidation.Validate(structure, MAPPER_NAME, nameof(GetBranchItems), VALID_TYPES))
                return new List<object>();

            if (structure == null || path == null)
                return new List<object>();

            try
            {
                // The branch is returned as is, not copied, so changes made through the returned
                // list may reach the structure; a missing path gives an empty list.
                return structure.get_Branch(path) ?? new List<object>();
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(MAPPER_NAME, ex, $"GetBranchItems failed for path '{path}'");
                // Exceptions from the branch lookup are logged with the path and turned into an
                // empty list.
                return new List<object>();
            }
        }

        #endregion
    }
}
