using System;
using System.Collections.Generic;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Tools.Organizer.Layout
{
    /// <summary>
    /// 重疊檢查 + 全域 Y 軸自動向下推移。只調整 Y，不變更 X。
    ///
    /// ResolveColumns: 同 column 區間碰撞偵測 — 相鄰節點中心 Y 之間距離需 ≥ H/2 + H/2 + MinVerticalGap，
    ///                 不足時推開。
    /// NormalizeGlobalMinY: 全域 min 上緣 >= Padding 正規化，必要時整張圖向下推移。
    /// </summary>
    internal static class OverlapResolver
    {
        private const string CLASS_NAME = "OverlapResolver";
        /// <summary>
        /// Tolerance for the two outward sweeps from the middle, so float noise does not cause
        /// needless writes.
        /// </summary>
        private const float DIRECTIONAL_EPSILON = 0.001f;
        /// <summary>
        /// Looser tolerance for the final top-down check.
        /// </summary>
        private const float SAFETY_EPSILON = 0.01f;

        /// <summary>
        /// 同 column 內依 Y 軸重疊區間偵測與推移。
        ///
        /// 從中間 (middle) 向兩個方向推開，直到最前端與最後端。
        /// 對每一對相鄰節點，計算所需的「垂直分離距離」
        /// = node[i].H/2 + node[i+1].H/2 + minVerticalGap。
        ///
        /// 不使用 IsSink / LockY 檢查。
        /// 最後若最上方元素的上緣小於 0，整個 Column 向下推移。
        /// </summary>
        public static void ResolveColumns(List<List<NodeInfo>> columns, float minVerticalGap, float padding)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                var col = columns[i];
                // One node cannot overlap anything in its own column.
                if (col.Count <= 1) continue;

                ResolveColumn(col, i, minVerticalGap, padding);
            }
        }

        private static void ResolveColumn(List<NodeInfo> col, int colIndex, float minVerticalGap, float padding)
        {
            // 1. 依據 TargetCenter.Y 升冪排序 (由上到下)
            col.Sort((a, b) => a.TargetCenter.Y.CompareTo(b.TargetCenter.Y));

            int n = col.Count;
            // 定義 middle index (對 N 個元素，取 (N-1)/2)
            int middle = (n - 1) / 2;

            // 2. 從 middle 往上方 (索引較小) 推移檢查
            for (int k = middle - 1; k >= 0; k--)
            {
                var p = col[k];
                var f = col[k + 1];
                float combHeight = p.H / 2f + f.H / 2f + minVerticalGap;
                float allowedTargetY = f.TargetCenter.Y - combHeight;

                if (p.TargetCenter.Y > allowedTargetY + DIRECTIONAL_EPSILON)
                {
                    // Nodes are only moved away from the anchor, never pulled closer, so existing
                    // larger gaps stay.
                    p.ForceSetTargetCenterY(allowedTargetY);
                }
            }

            // 3. 從 middle 往下方 (索引較大) 推移檢查
            for (int k = middle + 1; k < n; k++)
            {
                var f = col[k - 1];
                var b = col[k];
                float combHeight = f.H / 2f + b.H / 2f + minVerticalGap;
                float allowedTargetY = f.TargetCenter.Y + combHeight;

                if (b.TargetCenter.Y < allowedTargetY - DIRECTIONAL_EPSILON)
                {
                    b.ForceSetTargetCenterY(allowedTargetY);
                }
            }

            // 再由上往下檢查一次 (確保推移後依然沒有重疊)
            for (int k = 1; k < n; k++)
            {
                var prev = col[k - 1];
                var curr = col[k];
                float combHeight = prev.H / 2f + curr.H / 2f + minVerticalGap;
                float allowedTargetY = prev.TargetCenter.Y + combHeight;

                // Nodes are only pushed down here, which keeps the column's sort order.
                if (curr.TargetCenter.Y < allowedTargetY - SAFETY_EPSILON)
                {
                    curr.ForceSetTargetCenterY(allowedTargetY);
                }
            }

            // 4. top edge 越界時，整個 column 下推至上緣 = Padding
            var first = col[0];
            float topEdge = first.TargetCenter.Y - first.H / 2f;
            // Only a negative top edge triggers this push, and it lands the top edge exactly at
            // padding. A top edge between 0 and padding is left to NormalizeGlobalMinY.
            if (topEdge < 0f)
            {
                float totalPush = (-topEdge) + padding;
                foreach (var node in col)
                {
                    float currentY = node.TargetCenter.Y;
                    node.ForceSetTargetCenterY(currentY + totalPush); // 使用 Force 強行生效，跨越 LockY 限制
                }
            }
        }

        /// <summary>
        /// 全域向下推移。
        /// 計算所有節點上緣的 min(Y) — 若小於 Padding 則整體向下推移。
        /// 本函數會改變所有節點的 Y（包含 Sink）。
        /// </summary>
        public static void NormalizeGlobalMinY(IReadOnlyList<NodeInfo> nodes, float padding)
        {
            if (nodes == null || nodes.Count == 0) return;

            // nodes is non-empty, so minY always becomes a real top edge.
            float minY = float.PositiveInfinity;
            foreach (var n in nodes)
            {
                float topEdge = n.TargetCenter.Y - n.H / 2f;
                if (topEdge < minY) minY = topEdge;
            }

            if (minY < padding)
            {
                // Top edge at -20 with padding 30 gives push 50. Every node moves by that amount,
                // so the gaps from overlap resolution are kept.
                float push = padding - minY;
                foreach (var n in nodes)
                {
                    n.ForceSetTargetCenterY(n.TargetCenter.Y + push);
                }
            }
        }
    }
}
