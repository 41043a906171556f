using System;
using System.Collections.Generic;
using System.Linq;
using GH_Plugin.InlineChat.GraphNetwork.Utils;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Tools.Organizer.Layout
{
    /// <summary>
    ///   - Layering : 純拓撲長路徑演算法。每節點 layer = max(predecessor layer)+1。
    ///     Layer 0 = 沒有任何同 group 前驅的起點。
    ///     同 column 內依 Predecessors.Count 升冪排序。
    ///   - AssignX : 為每個 column 由左到右分配中心 X。
    ///     column 寬度取該層最寬元素 W，column 之間加 minHorizontalGap。
    /// </summary>
    internal static class Layering
    {
        private const string CLASS_NAME = "Layering";

        /// <summary>
        /// 以 longest-path 演算法算每節點的 LayerIndex。
        /// 同 group 內 nodes 之間以 Predecessors 構成的 DAG 為基礎。
        /// </summary>
        public static void AssignLayers(IReadOnlyList<NodeInfo> nodes)
        {
            if (nodes == null || nodes.Count == 0) return;

            var byGuid = new Dictionary<Guid, NodeInfo>(nodes.Count);
            foreach (var n in nodes) byGuid[n.InstanceGuid] = n;

            // Layer = 1 + max predecessor layer, so a node always sits right of all its inputs.
            // Roots are layer 0.
            var layerByGuid = TopologicalOrderUtil.ComputeLongestPathLayers(
                byGuid.Keys,
                id => byGuid[id].Predecessors.Select(p => p.InstanceGuid));

            foreach (var n in nodes)
            {
                // The indexer assumes the utility returns a layer for every key it was given.
                n.LayerIndex = layerByGuid[n.InstanceGuid];
            }
        }

        /// <summary>
        /// 依 LayerIndex 將 nodes 分組為 columns[layer] = list[NodeInfo]，
        /// 同時依 Predecessors.Count 升冪排序。
        /// </summary>
        public static List<List<NodeInfo>> BuildColumns(IReadOnlyList<NodeInfo> nodes)
        {
            int maxLayer = 0;
            foreach (var n in nodes) if (n.LayerIndex > maxLayer) maxLayer = n.LayerIndex;

            // Layer indices run from 0 to maxLayer, so each node's index fits this list. Layers
            // with no node stay as empty columns.
            var cols = new List<List<NodeInfo>>(maxLayer + 1);
            for (int i = 0; i <= maxLayer; i++) cols.Add(new List<NodeInfo>());
            foreach (var n in nodes) cols[n.LayerIndex].Add(n);

            // 排序：Predecessors.Count 升冪；同數量則依「原始 Y 升冪」與「InstanceGuid 字典序」維持穩定。
            foreach (var col in cols)
            {
                col.Sort((a, b) =>
                {
                    int byPred = a.Predecessors.Count.CompareTo(b.Predecessors.Count);
                    if (byPred != 0) return byPred;
                    int byY = a.OriginalCenterY.CompareTo(b.OriginalCenterY);
                    if (byY != 0) return byY;
                    // The ordinal guid string is the final tie-breaker, so the order is
                    // deterministic whatever the input order.
                    return string.CompareOrdinal(a.InstanceGuid.ToString(), b.InstanceGuid.ToString());
                });
            }
            return cols;
        }

        /// <summary>
        /// 由左至右為每個 column 分配 center X。
        /// column i 的 center X =
        ///   startX + sum_{k<i} (W_k + MinHorizontalGap) + W_i / 2
        /// 空 column 只佔 MinHorizontalGap。
        /// </summary>
        public static void AssignX(
            IReadOnlyList<NodeInfo> nodes,
            List<List<NodeInfo>> columns,
            float minHorizontalGap,
            float startX)
        {
            if (columns.Count == 0) return;

            float cursorX = startX;
            for (int li = 0; li < columns.Count; li++)
            {
                var col = columns[li];
                if (col.Count == 0)
                {
                    // An empty column adds only the gap, so an index gap still shows as horizontal
                    // spacing.
                    cursorX += minHorizontalGap;
                    continue;
                }
                float maxW = 0f;
                foreach (var n in col) if (n.W > maxW) maxW = n.W;

                // Nodes in a column share one center X, so narrower nodes are centered under the
                // widest.
                float colCenterX = cursorX + maxW / 2f;
                foreach (var n in col)
                {
                    n.SetTargetCenterX(colCenterX);
                }
                cursorX += maxW + minHorizontalGap;
            }
        }
    }
}
