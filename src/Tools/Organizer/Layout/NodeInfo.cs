using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Tools.Organizer.Layout
{
    /// <summary>
    /// 節點 layout 中間態（不污染 GH 物件）。
    /// 由 LayeredBarycentricOrganizer 建立，placement 結束後轉換為 OrganizeResult。
    /// </summary>
    public sealed class NodeInfo
    {
        /// <summary>排版目標的視覺 bounds 中心。</summary>
        public PointF TargetCenter;

        public Guid InstanceGuid { get; }
        public IGH_DocumentObject Object { get; }
        public string NickName { get; }

        public float W { get; }
        public float H { get; }
        /// <summary>
        /// The Y of the bounds center, or the center derived from an override; sinks and isolated
        /// nodes return to it.
        /// </summary>
        public float OriginalCenterY { get; }

        /// <summary>
        /// 排版前的 pivot 位置（或 caller 指定的 override）。
        /// </summary>
        public PointF OriginalPivot { get; }

        /// <summary>
        /// pivot 相對 bounds 中心的偏移 (pivot - boundsCenter)。
        /// 加回 TargetCenter 即得最終要寫回的 pivot。
        /// </summary>
        public PointF PivotOffset { get; }

        /// <summary>output ports 相對中心的 Y 偏移（平均所有 output ports）。</summary>
        public float OutputPortOffsetY { get; }

        /// <summary>input ports 相對中心的 Y 偏移（平均所有 input ports）。</summary>
        public float InputPortOffsetY { get; }

        /// <summary>
        /// 拓撲層次索引（越大越右側）。
        /// Layer 0 = 沒有任何同 group 前驅的起點。
        /// </summary>
        public int LayerIndex { get; set; }

        /// <summary>同 group 內是否為終端節點（有前驅、但 output 沒連到任何同 group 節點）。Barycenter 的起點。</summary>
        public bool IsSink { get; set; }

        /// <summary>Sink 節點固定不動，在 Barycenter Phase 設為 true。</summary>
        public bool LockY { get; set; }

        // Predecessors = upstream 節點（它的 output 連到本節點 input）
        public List<NodeInfo> Predecessors { get; } = new List<NodeInfo>();

        // Successors = downstream 節點（本節點 output 連到它的 input）
        public List<NodeInfo> Successors { get; } = new List<NodeInfo>();

        public NodeInfo(
            IGH_DocumentObject obj,
            float w,
            float h,
            PointF pivot,
            PointF boundsCenter,
            float outputPortOffsetY,
            float inputPortOffsetY)
        {
            Object = obj ?? throw new ArgumentNullException(nameof(obj));
            InstanceGuid = obj.InstanceGuid;
            // The fallback label is used only for logging and the layer report.
            NickName = obj.NickName ?? obj.Name ?? "<no name>";
            W = w;
            H = h;
            OriginalCenterY = boundsCenter.Y;
            OriginalPivot = pivot;
            // Stored once here. GetTargetPivot adds it back, so the result is a pivot even though
            // layout works in centers.
            PivotOffset = new PointF(pivot.X - boundsCenter.X, pivot.Y - boundsCenter.Y);
            OutputPortOffsetY = outputPortOffsetY;
            InputPortOffsetY = inputPortOffsetY;
            // Starts at the original center, so phases that are skipped leave that axis where the
            // node was.
            TargetCenter = boundsCenter;
        }

        public void SetTargetCenter(float x, float y)
        {
            // 當 Sink lock 啟動時，Y 軸鎖定不讓 barycenter 移動；X 軸可放行（column 排序需要）。
            TargetCenter.X = x;
            // When locked, X still moves but Y is ignored.
            if (!LockY) TargetCenter.Y = y;
        }

        // SetTargetCenterX 永遠放行 (Layering 階段不受 LockY 影響)。
        // SetTargetCenterY 受 LockY 控制 (Barycenter 階段保護 sink 不被推離原 Y)。
        public void SetTargetCenterX(float x)
        {
            TargetCenter.X = x;
        }

        public void SetTargetCenterY(float y)
        {
            if (!LockY) TargetCenter.Y = y;
        }

        /// <summary>
        /// Overlap Resolver 專用：不檢查 LockY。
        /// </summary>
        public void ForceSetTargetCenterY(float y)
        {
            // Ignores LockY, so overlap resolution and normalization can move sinks too.
            TargetCenter.Y = y;
        }

        /// <summary>
        /// 把 pivot offset 加回到 TargetCenter，得到「套用後 pivot 應該落到的位置」。
        /// </summary>
        public PointF GetTargetPivot()
        {
            return new PointF(TargetCenter.X + PivotOffset.X, TargetCenter.Y + PivotOffset.Y);
        }
    }
}
