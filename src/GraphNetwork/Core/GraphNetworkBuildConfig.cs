/*
 * Holds the switches that decide what a graph network build produces. By default only nodes,
 * comprehensive info and the overview are on. The Minimal preset returns a new instance each time,
 * with every switch on except logging.
 */
namespace GH_Plugin.InlineChat.GraphNetwork.Core
{
    /// <summary>
    /// 图网络构建配置
    /// </summary>
    public class GraphNetworkBuildConfig
    {
        // 构建范围控制
        public bool BuildNodes { get; set; } = true;
        /// <summary>
        /// Edges and super nodes start off, so a default-constructed config builds nodes only.
        /// </summary>
        public bool BuildEdges { get; set; } = false;
        public bool BuildSuperNodes { get; set; } = false;
        
        // 功能增强控制
        public bool IdentifyNodeTypes { get; set; } = false;
        public bool CollectComprehensiveInfo { get; set; } = true;
        public bool GenerateOverview { get; set; } = true;
        
        // 调试和日志
        public bool EnableLogging { get; set; } = false;
        
        // 预设配置
        public static GraphNetworkBuildConfig Minimal => new GraphNetworkBuildConfig
        {
            BuildNodes = true,
            BuildEdges = true,
            BuildSuperNodes = true,
            IdentifyNodeTypes = true,
            CollectComprehensiveInfo = true,
            GenerateOverview = true,
            EnableLogging = false
        };
        
    }
}
