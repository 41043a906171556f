using System;
using System.Collections.Generic;
using System.Linq;
using GH_Plugin.InlineChat.SDK.Mappers;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Tools.Organizer.Layout
{
    /// <summary>
    /// Barycenter Y 配置：
    ///   Sink (無 successors): LockY=true, TargetCenter.Y = 原始中心 Y
    ///   非 Sink: 依反向拓撲序，用 successors 的 input 端口位置反推自己的 Y
    ///            (我的 Y + outputOffsetY == 子 Y + 子 inputOffsetY)，
    ///            有 n 個 successor 取平均。
    ///
    /// 端口偏移補正:
    ///   公式：y_source + src_offsetY = y_destination + dest_offsetY
    ///   ⇒ y_source = y_destination + dest_offsetY - src_offsetY
    ///   結論：兩側偏移相同時 y_source == y_destination (垂直對齊)。
    /// </summary>
    internal static class Barycenter
    {
        private const string CLASS_NAME = "Barycenter";

        /// <summary>
        /// 從 sink 沿「前驅方向」倒推 Y，使每個節點的 output 端口對齊其 children input 端口位置的平均。
        /// </summary>
        public static void Place(IReadOnlyList<NodeInfo> nodes)
        {
            // Null or empty input is a no-op.
            if (nodes == null || nodes.Count == 0) return;

            // Sink 固定在原位 (LockY=true)
            foreach (var n in nodes)
            {
                if (!n.IsSink) continue;
                // LockY is set before any SetTargetCenterY call, so later barycenter writes cannot
                // move sinks.
                n.LockY = true;
                n.TargetCenter.Y = n.OriginalCenterY;
            }

            // 反向拓撲（以 Successors 圖做 DFS，Successor 先輸出）
            var order = ReverseTopologicalOrder(nodes);
            var calculatedY = new Dictionary<Guid, float>(nodes.Count);

            // 將所有 sink 已鎖定的 Y 收進 calculatedY（讓 sink 的 predecessors 能讀到對的數值）
            foreach (var n in nodes.Where(n => n.IsSink))
            {
                // Sinks are seeded with their original Y, which their predecessors read first.
                calculatedY[n.InstanceGuid] = n.OriginalCenterY;
            }

            foreach (var node in order)
            {
                // Sinks already hold their Y and are not recalculated.
                if (node.IsSink) continue;

                // Only isolated nodes reach this branch, since non-sinks with no successors must
                // also have no predecessors.
                if (node.Successors.Count == 0)
                {
                    // 孤立節點（無 predecessors 也無 successors）：維持原位
                    node.TargetCenter.Y = node.OriginalCenterY;
                    calculatedY[node.InstanceGuid] = node.OriginalCenterY;
                    continue;
                }

                // 對所有 children 計算「他們端口的期望 Y」
                var targetRefs = new List<float>(node.Successors.Count);
                foreach (var child in node.Successors)
                {
                    // In an acyclic graph every child is already placed, because the order lists
                    // successors before their predecessors.
                    if (calculatedY.TryGetValue(child.InstanceGuid, out var childY))
                    {
                        targetRefs.Add(childY + child.InputPortOffsetY);
                    }
                    else
                    {
                        // 走到這表示拓撲序被環打斷；Fallback 用 child 的目前 Y + child 的 input offset
                        targetRefs.Add(child.TargetCenter.Y + child.InputPortOffsetY);
                        DevelopmentLogger.LogWarning(CLASS_NAME,
                            $"child {child.NickName} not in calculatedY when placing {node.NickName}; using TargetCenter fallback");
                    }
                }

                // targetRefs holds one entry per successor and is never empty here, so Average
                // cannot throw.
                float avgPortY = targetRefs.Average();
                // 反推自己的 Y：selfY + outputOffset == avgPortY ⇒ selfY = avgPortY - outputOffset
                float yNeeded = avgPortY - node.OutputPortOffsetY;

                node.SetTargetCenterY(yNeeded);
                // The value read back goes through LockY, so sinks keep their locked Y.
                calculatedY[node.InstanceGuid] = node.TargetCenter.Y;
            }
        }

        /// <summary>
        /// 反拓撲序：sink 先輸出，最後才輸出 root。確保 successors 已先計算。
        /// 採遞迴 post-order DFS，遇到環時記錄警告並略過。
        /// </summary>
        private static List<NodeInfo> ReverseTopologicalOrder(IReadOnlyList<NodeInfo> nodes)
        {
            var visited = new HashSet<Guid>();
            var visiting = new HashSet<Guid>();
            var output = new List<NodeInfo>(nodes.Count);

            void Visit(NodeInfo n)
            {
                if (visited.Contains(n.InstanceGuid)) return;
                // A node revisited while still on the stack closes a cycle. Returning here drops
                // that back edge, so some child may be missing from calculatedY.
                if (visiting.Contains(n.InstanceGuid))
                {
                    DevelopmentLogger.LogWarning(CLASS_NAME,
                        $"Cycle detected at {n.NickName}/{n.InstanceGuid} during reverse-topo; breaking");
                    return;
                }
                visiting.Add(n.InstanceGuid);
                // The recursion depth grows with the longest successor chain.
                foreach (var s in n.Successors) Visit(s);
                visiting.Remove(n.InstanceGuid);
                visited.Add(n.InstanceGuid);
                // Post-order: a node is added only after all its successors, which gives sinks
                // first and roots last.
                output.Add(n);
            }

            // Visiting from every node makes sure disconnected parts of the graph are also
            // ordered.
            foreach (var n in nodes) Visit(n);
            return output;
        }
    }
}
