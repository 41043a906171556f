using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Tools.Organizer.Layout;
using Grasshopper.Kernel;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Tools.Organizer
{
    /// <summary>
    /// 依 GH 原生 data flow (input→output) 拓撲層次排版，每層間距 = 該層最寬 W + 60px。
    /// Layer X 由關係主導；同 Layer 垂直位置由 barycenter 演算法決定（sink 保持原 Y，
    /// 其餘節點以 children 端口 Y 平均反推 — Sugiyama 標準做法）。
    /// 端口偏移補正: 讓連線盡量水平。
    /// 重疊檢查: 同 column 由中間向兩側推擠 + 全域 Y ≥ Padding 正規化。
    /// 回傳 OrganizeResult，實際套用由 caller 處理。
    /// </summary>
    public sealed class LayeredBarycentricOrganizer : IComponentOrganizer
    {
        /// <summary>
        /// Tag passed to DevelopmentLogger so warnings and errors from this organizer can be told
        /// apart.
        /// </summary>
        private const string CLASS_NAME = "LayeredBarycentricOrganizer";

        // Layout 常數
        private const float Padding          = 30f;  // 上方預留
        /// <summary>
        /// Added on top of the two half-heights when spacing neighbours in a column: two nodes of
        /// height 40 need 40/2 + 40/2 + 30 = 70 between centers.
        /// </summary>
        private const float MinVerticalGap   = 30f;  // 同層節點 y 軸最小間距（避免重疊）
        /// <summary>
        /// Each column advances the cursor by its widest node plus this gap; widths 100 then 80
        /// from startX 0 give centers 50 and 210.
        /// </summary>
        private const float MinHorizontalGap = 60f;  // Layer 之間的視覺間距（W + 60px）

        public OrganizeResult Organize(IReadOnlyList<Guid> createdGuids, GH_Document document, string groupName)
        {
            // The three-argument interface entry always runs every phase with no pivot overrides.
            return Organize(createdGuids, document, groupName, OrganizePhase.GlobalNormalize);
        }

        /// <summary>
        /// stopAfter 控制跑到第幾 phase 才 return:
        ///   - GlobalNormalize  (預設)  → 跑完整流程
        ///   - OverlapResolution        → 跑到 overlap 解完後 return, 不做 GlobalNormalize
        ///   - BarycenterY              → 跑到 barycenter Y 計算
        ///   - XAssignment              → 只跑到 layering + X 分配
        /// </summary>
        public OrganizeResult Organize(
            IReadOnlyList<Guid> createdGuids,
            GH_Document document,
            string groupName,
            OrganizePhase stopAfter)
        {
            // No overrides means every node is anchored at its current document position.
            return Organize(createdGuids, document, groupName, stopAfter, pivotOverrides: null);
        }

        /// <summary>
        /// 額外支援 per-instance pivot 預設位置 override。
        /// - 若 <paramref name="pivotOverrides"/> 含 instanceGuid 對應的 PointF，
        ///   BuildNodeInfos 會用該值當 OriginalPivot（取代原本 doc 中的位置）。
        /// - bounds.Center 會從 pivot 反推 (bounds.Center = pivot - pivotOffset)。
        /// - 不含的 instanceGuid 走原本路徑。
        /// </summary>
        public OrganizeResult Organize(
            IReadOnlyList<Guid> createdGuids,
            GH_Document document,
            string groupName,
            OrganizePhase stopAfter,
            IReadOnlyDictionary<Guid, PointF>? pivotOverrides)
        {
            // Both guard paths return the shared Empty result instead of throwing, so callers can
            // always read Positions.
            if (document == null)
            {
                DevelopmentLogger.LogWarning(CLASS_NAME, "document is null; returning empty layout");
                return OrganizeResult.Empty;
            }
            if (createdGuids == null || createdGuids.Count == 0)
            {
                return OrganizeResult.Empty;
            }

            // Any exception in the phases is logged and turned into an empty layout, so a failed
            // organize moves nothing.
            try
            {
                // ---- Phase 1: 解 guid → GH 物件, 取 bounds ----
                var nodes = BuildNodeInfos(createdGuids, document, pivotOverrides);
                // Every guid may be skipped, because it is missing or has empty bounds, leaving
                // nothing to lay out.
                if (nodes.Count == 0)
                {
                    DevelopmentLogger.LogWarning(CLASS_NAME, "no nodes resolved from createdGuids; returning empty layout");
                    return OrganizeResult.Empty;
                }

                // ---- Phase 1.5: intra-group edges ----
                BuildIntraGroupEdges(nodes);
                // Sinks must be marked after edges exist and before Barycenter.Place, which locks
                // their Y.
                MarkSinks(nodes);

                // ---- Phase 2: Layering (longest path algorithm) ----
                Layering.AssignLayers(nodes);
                // Columns hold the same NodeInfo instances. Later Y edits through a column are
                // therefore also seen through nodes.
                var columns = Layering.BuildColumns(nodes);

                // ---- Phase 3: X 座標分配 ----
                // startX = min(原本 pivot X)，layer 間距 = 該層最寬 W + MinHorizontalGap。
                float layoutStartX = nodes.Min(n => n.OriginalPivot.X);
                Layering.AssignX(nodes, columns, MinHorizontalGap, layoutStartX);

                // Early returns still go through BuildResult, so partial phases produce valid
                // pivot positions.
                if (stopAfter == OrganizePhase.XAssignment)
                {
                    return BuildResult(nodes);
                }

                // ---- Phase 4: Barycenter Y 中心 ----
                Barycenter.Place(nodes);
                if (stopAfter == OrganizePhase.BarycenterY)
                {
                    return BuildResult(nodes);
                }

                // ---- Phase 5: 重疊檢查（只調整 Y）----
                OverlapResolver.ResolveColumns(columns, MinVerticalGap, Padding);
                if (stopAfter == OrganizePhase.OverlapResolution)
                {
                    return BuildResult(nodes);
                }

                // ---- Phase 6: 全域 Min Y 正規化 ----
                OverlapResolver.NormalizeGlobalMinY(nodes, Padding);

                return BuildResult(nodes);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(CLASS_NAME, ex, "Organize");
                return OrganizeResult.Empty;
            }
        }

        /// <summary>
        /// 只跑 BuildNodeInfos + BuildIntraGroupEdges + Layering，回傳每個 NodeInfo 的
        /// (InstanceGuid, NickName, LayerIndex)。
        /// 不跑會改 target center 的階段。
        ///
        /// document null / createdGuids 為空 / 無可解節點時回空 list。
        /// </summary>
        public IReadOnlyList<TopologicalLayerEntry> ComputeTopologicalLayers(
            IReadOnlyList<Guid> createdGuids, GH_Document document)
        {
            // Unlike Organize, a null document here logs nothing and simply returns an empty list.
            if (document == null || createdGuids == null || createdGuids.Count == 0)
            {
                return new List<TopologicalLayerEntry>();
            }

            // Overrides are not needed, because layering depends only on the edges, not on
            // positions.
            var nodes = BuildNodeInfos(createdGuids, document, pivotOverrides: null);
            if (nodes.Count == 0)
            {
                return new List<TopologicalLayerEntry>();
            }

            // Only edges and layers are computed. MarkSinks and the placement phases are skipped,
            // so no target position is used.
            BuildIntraGroupEdges(nodes);
            Layering.AssignLayers(nodes);

            var result = new List<TopologicalLayerEntry>(nodes.Count);
            foreach (var n in nodes)
            {
                // One entry per resolved node; unresolved guids do not appear in the result.
                result.Add(new TopologicalLayerEntry
                {
                    InstanceGuid = n.InstanceGuid,
                    NickName     = n.NickName,
                    LayerIndex   = n.LayerIndex,
                });
            }
            return result;
        }

        /// <summary>
        /// 從 createdGuids 解出 GH 物件實例，建立 NodeInfo。
        /// 本模組統一使用可視中心（bounds center）作為 layout 錨點，pivot 偏移一併保留。
        /// 若 pivotOverrides 含此 instance 的 guid, 改用 override 值當 OriginalPivot,
        /// 並從 pivot 反推 bounds.Center。
        /// </summary>
        private static List<NodeInfo> BuildNodeInfos(
            IReadOnlyList<Guid> createdGuids, GH_Document document,
            IReadOnlyDictionary<Guid, PointF>? pivotOverrides)
        {
            // Capacity assumes every guid resolves; skipped guids simply leave the list shorter.
            var nodes = new List<NodeInfo>(createdGuids.Count);
            foreach (var guid in createdGuids)
            {
                // A recursive search lets guids of nested objects resolve as well.
                var obj = document.FindObject(guid, searchRecursive: true);
                if (obj is null)
                {
                    DevelopmentLogger.LogWarning(CLASS_NAME, $"FindObject returned null for guid={guid}; skipping");
                    continue;
                }
                var bounds = GeometryMapper.GetBounds(obj);
                var pivot  = GeometryMapper.GetPivot(obj);
                // Nodes with empty bounds are dropped, because width, height and center would all
                // be meaningless.
                if (bounds.IsEmpty)
                {
                    DevelopmentLogger.LogWarning(CLASS_NAME, $"empty bounds for {obj.NickName}/{guid}; skipping");
                    continue;
                }
                // Port offsets are measured from the real bounds center, before any override, so
                // they stay relative to the object's own geometry.
                var center = new PointF(bounds.X + bounds.Width / 2f, bounds.Y + bounds.Height / 2f);

                // output/input port 相對 bounds 中心的 Y 偏移
                float outputOffsetY = ComputePortOffsetY(obj, isOutput: true, centerY: center.Y);
                float inputOffsetY  = ComputePortOffsetY(obj, isOutput: false, centerY: center.Y);

                // 若 caller 提供 pivot override, 用它取代實際 pivot, 並從 pivot 反推 bounds.Center
                PointF effectivePivot = pivot;
                PointF effectiveCenter = center;
                if (pivotOverrides != null && pivotOverrides.TryGetValue(guid, out var overridePivot))
                {
                    // The pivot-to-center offset is kept from the real object, so an override
                    // moves the node rigidly. Pivot (10,5), center (0,0), override (100,100) give
                    // center (90,95).
                    float offX = pivot.X - center.X;
                    float offY = pivot.Y - center.Y;
                    effectivePivot = overridePivot;
                    effectiveCenter = new PointF(overridePivot.X - offX, overridePivot.Y - offY);
                }

                nodes.Add(new NodeInfo(
                    obj          : obj,
                    w            : bounds.Width,
                    h            : bounds.Height,
                    pivot        : effectivePivot,
                    boundsCenter : effectiveCenter,
                    outputPortOffsetY : outputOffsetY,
                    inputPortOffsetY  : inputOffsetY));
            }
            return nodes;
        }

        /// <summary>
        /// 回傳「該 obj 的 input 或 output ports 之 Y 偏移，平均值」。
        /// 以 GetInputPortPosition / GetOutputPortPosition 的位置計算
        /// portOffsetY = (portPos.Y - centerY)，空位置略過。
        /// 對於 IGH_Param（無 Params 集合）視為單一 port。
        /// </summary>
        private static float ComputePortOffsetY(IGH_DocumentObject obj, bool isOutput, float centerY)
        {
            var ports = GetPorts(obj, isOutput);
            // A node with no ports of that side gets offset 0, which aligns by its center.
            if (ports.Count == 0) return 0f;

            float sum = 0f;
            int count = 0;
            foreach (var param in ports)
            {
                PointF pos = isOutput
                    ? GeometryMapper.GetOutputPortPosition(param)
                    : GeometryMapper.GetInputPortPosition(param);
                // Empty positions are left out of the average rather than counted as zero.
                if (pos.IsEmpty) continue;
                sum += (pos.Y - centerY);
                count++;
            }
            // If every port position is empty, the offset falls back to 0, as with no ports.
            return count > 0 ? sum / count : 0f;
        }

        private static List<IGH_Param> GetPorts(IGH_DocumentObject obj, bool isOutput)
        {
            var result = new List<IGH_Param>();
            // Components contribute all parameters on the requested side; a standalone parameter
            // is both its own input and output port.
            if (obj is IGH_Component comp)
            {
                var list = isOutput ? comp.Params.Output : comp.Params.Input;
                // Component parameter lists are checked for null before use.
                if (list != null) result.AddRange(list);
            }
            else if (obj is IGH_Param param)
            {
                result.Add(param);
            }
            return result;
        }

        /// <summary>
        /// 沿每個節點 output ports 的 recipients 正向遍歷，找出同 group 內 parent-child 關係。
        /// 以 GetTopLevelObject 把 param 上溯到 component，再對照節點映射。
        /// </summary>
        private static void BuildIntraGroupEdges(List<NodeInfo> nodes)
        {
            var byGuid = new Dictionary<Guid, NodeInfo>(nodes.Count);
            // Duplicate guids in the input collapse to the last NodeInfo in this map, while both
            // entries remain in nodes.
            foreach (var n in nodes) byGuid[n.InstanceGuid] = n;

            // 正向查 recipient（IGH_DocumentObject）→ NodeInfo
            foreach (var n in nodes)
            {
                foreach (var param in GetPorts(n.Object, isOutput: true))
                {
                    // Recipients are the parameters reading from this output, which means they are
                    // downstream.
                    var recipients = param?.Recipients;
                    if (recipients == null) continue;
                    foreach (var src in recipients)
                    {
                        // Recipient parameters are mapped to their owning top-level object, so
                        // edges join whole nodes rather than individual parameters.
                        var owner = GeometryMapper.GetTopLevelObject(src);
                        if (owner is null) continue;
                        // Connections to objects outside the created set are ignored, so layering
                        // only sees edges within the group.
                        if (!byGuid.TryGetValue(owner.InstanceGuid, out var sourceNode)) continue;
                        // A component feeding itself would make a self-loop, so that edge is
                        // skipped.
                        if (ReferenceEquals(sourceNode, n)) continue;

                        // 邊：n 的 output 連到 sourceNode 的 input，
                        // 故 sourceNode 是 n 的 Successor（downstream），n 是 sourceNode 的 Predecessor。
                        if (!n.Successors.Contains(sourceNode)) n.Successors.Add(sourceNode);
                        if (!sourceNode.Predecessors.Contains(n)) sourceNode.Predecessors.Add(n);
                    }
                }
            }
        }

        private static void MarkSinks(IReadOnlyList<NodeInfo> nodes)
        {
            foreach (var n in nodes)
            {
                // Isolated nodes, with no edges at all, are deliberately not sinks. Barycenter
                // keeps them at their original Y by a separate branch.
                n.IsSink = (n.Successors.Count == 0) && (n.Predecessors.Count > 0);
            }
        }

        /// <summary>
        /// 從 NodeInfo 集合產生「pivot 應該落到的新位置」字典。
        /// organizer 算出的 TargetCenter 是「視覺 bounds 中心」，
        /// 需把 pivot 偏移 (pivot - bounds center) 加回去才得到應套用的 pivot。
        /// </summary>
        private static OrganizeResult BuildResult(IReadOnlyList<NodeInfo> nodes)
        {
            // One position per distinct guid; a later duplicate overwrites an earlier one.
            var positions = new Dictionary<Guid, PointF>(nodes.Count);
            foreach (var n in nodes)
            {
                var targetPivot = n.GetTargetPivot();
                positions[n.InstanceGuid] = targetPivot;
            }
            return new OrganizeResult(positions);
        }
    }
}
