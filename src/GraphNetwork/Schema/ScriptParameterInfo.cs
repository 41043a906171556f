/*
 * Plain data holder for one script parameter's names, type, error and warning state, data
 * structure and access type. It does no serializing or checking of its own. The message lists
 * start empty rather than null.
 */
using System.Collections.Generic;
using GH_Plugin.InlineChat.GraphNetwork.Core;

namespace GH_Plugin.InlineChat.GraphNetwork.Schema
{
    /// <summary>
    /// Information about a script component parameter (input or output)
    /// </summary>
    public class ScriptParameterInfo
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string DataType { get; set; }
        /// <summary>
        /// HasErrors is set separately from ErrorMessages, and HasWarnings separately from
        /// WarningMessages. Whoever fills this object must keep each pair consistent.
        /// </summary>
        public bool HasErrors { get; set; }
        public List<string> ErrorMessages { get; set; } = new List<string>();
        public bool HasWarnings { get; set; }
        public List<string> WarningMessages { get; set; } = new List<string>();
        public string DataArchitecture { get; set; }
        public TreeStructureInfo TreeStructure { get; set; }
        public string AccessType { get; set; }
    }
}
