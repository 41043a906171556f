using System;
using System.Collections.Generic;
using System.Linq;

namespace GH_Plugin.InlineChat.GraphNetwork.Core
{
    /// <summary>
    /// Information about a component parameter in the graph network.
    /// </summary>
    public class ParameterInfo
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string TypeName { get; set; }
        public string Description { get; set; }
        public bool IsOptional { get; set; }
        public bool Flatten { get; set; }
        public bool Reverse { get; set; }
        public bool Simplify { get; set; }
        
        // 数据状态信息
        public bool HasData { get; set; }
        public bool HasErrors { get; set; }
        public bool HasWarnings { get; set; }
        public List<string> ErrorMessages { get; set; } = new List<string>();
        public List<string> WarningMessages { get; set; } = new List<string>();
        public bool IsConnected { get; set; }

        // Parameter backend data
        // 参数后端数据（类型、树结构等）
        public string GHDataType { get; set; }           // 参数支持的Grasshopper数据类型
        public string RhinoDataType { get; set; }        // 参数支持的Rhino原生数据类型
        public string TypeHint { get; set; }             // 强制类型转换提示
        public string DataArchitecture { get; set; }     // 参数的树结构数据架构
        public TreeStructureInfo TreeStructure { get; set; }  // 树结构信息
        public bool HasVolatileData { get; set; }        // 是否有易失性数据
        public bool HasPersistentData { get; set; }      // 是否有持久化数据
        
        // Additional parameter filters
        // 额外参数过滤器
        public string AccessType { get; set; }           // Item/List/Tree
        public bool Graft { get; set; }                  // 数据是否移植
        public bool IsPrincipal { get; set; }            // 是否是主要参数
    }
    
    /// <summary>
    /// Information about a parameter's tree data architecture structure.
    /// 关于参数树数据架构结构的信息。
    /// </summary>
    public class TreeStructureInfo
    {
        public int PathCount { get; set; }              // 路径总数
        public int BranchCount { get; set; }            // 分支总数
        public int DataCount { get; set; }              // 数据项总数
        public int TotalDataCount { get; set; }         // 总数据计数
        public List<string> PathRange { get; set; } = new List<string>(); // 路径范围描述
        public string StructureSummary { get; set; }    // 树结构摘要
        public bool IsRegularTree { get; set; }         // 是否为规则树结构
    }
    
    /// <summary>
    /// Information about a specific path in the parameter data structure.
    /// 关于参数数据结构中特定路径的信息。
    /// </summary>
    public class PathInfo
    {
        public string PathString { get; set; }          // 路径字符串，如"{0;0}"
        public int[] Dimensions { get; set; }           // 维度数组
        public int ItemCount { get; set; }              // 此路径下的项目数量
        public int PathIndex { get; set; }              // 路径索引
    }

    /// <summary>
    /// Edge representing a connection between components.
    /// 组件间连接的边。
    /// </summary>
    public class GraphEdge
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string SourceComponentId { get; set; }
        public string TargetComponentId { get; set; }
        public string SourceParamName { get; set; }
        public string TargetParamName { get; set; }
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// Overview information about the graph network.
    /// 关于图网络的概览信息。
    /// </summary>
    public class GraphOverview
    {
        public int TotalComponents { get; set; }
        public int TotalNodes { get; set; }
        public int TotalEdges { get; set; }
        public int TotalGroups { get; set; }
    }

    /// <summary>
    /// Complete definition graph network structure containing all nodes, edges, and metadata.
    /// GraphNode now represents components with ports as input and output.
    /// 包含所有节点、边和元数据的完整定义图网络结构。
    /// GraphNode现在表示具有端口作为输入和输出的组件。
    /// </summary>
    public class DefinitionGraphNetwork
    {
        /// <summary>
        /// Fresh identity and local creation time per instance; nothing in this type reads either
        /// value.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string UserPrompt { get; set; }
        /// <summary>
        /// Keyed by the node's Guid; simple-ID lookups scan these values linearly.
        /// </summary>
        public Dictionary<Guid, GraphNode> Nodes { get; set; } = new Dictionary<Guid, GraphNode>();
        /// <summary>
        /// Edges refer to components by string IDs, not by the Guid keys of Nodes.
        /// </summary>
        public List<GraphEdge> Edges { get; set; } = new List<GraphEdge>();
        public Dictionary<Guid, SuperNode> SuperNodes { get; set; } = new Dictionary<Guid, SuperNode>();
        public GraphOverview Overview { get; set; } = new GraphOverview();

        /// <summary>
        /// Canvas components selected by the user at request time.
        /// Populated when the request originates from the "Selected Nodes" UI mode.
        /// 用户在请求时手动选择的画布组件。
        /// 当请求来自"选定节点"UI模式时填充。
        /// </summary>
        public List<Guid> SelectedComponentIds { get; set; } = new List<Guid>();

        /// <summary>
        /// Gets a node by its simple ID (e.g., "Circle001").
        /// Comparison is case-insensitive for robustness against LLM hallucinations.
        /// 通过简单ID获取节点。
        /// 比较不区分大小写，以确保对LLM幻觉的鲁棒性。
        /// </summary>
        public GraphNode GetNodeBySimpleId(string simpleId) {
            // Null or empty input returns null without scanning the nodes.
            if (string.IsNullOrEmpty(simpleId))
                return null;

            // If any node's SimpleId is null, Equals throws inside the lambda and the whole lookup
            // returns null, even when another node would have matched.
            try {
                // When two nodes' IDs differ only by case, the first one found in dictionary
                // enumeration order wins.
                return Nodes.Values.FirstOrDefault(n =>
                    n.SimpleId.Equals(simpleId, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception) {
                return null;
            }
        }
    }
}
