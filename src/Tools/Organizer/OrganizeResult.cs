using System;
using System.Collections.Generic;
using System.Drawing;

namespace GH_Plugin.InlineChat.Tools.Organizer
{
    /// <summary>
    /// 排版計算結果：InstanceGuid → 新 pivot 坐標(document 座標, GH_Canvas 座標系)。
    /// 不含任何 UI 副作用；實際 SetPivot 由 caller 執行。
    /// </summary>
    public sealed class OrganizeResult
    {
        /// <summary>
        /// A single shared empty instance, safe to share because Positions is exposed read-only.
        /// </summary>
        public static OrganizeResult Empty { get; } = new OrganizeResult(new Dictionary<Guid, PointF>(0));

        public OrganizeResult(IReadOnlyDictionary<Guid, PointF> positions)
        {
            // Null is rejected, so Positions is never null for any result.
            Positions = positions ?? throw new ArgumentNullException(nameof(positions));
        }

        public IReadOnlyDictionary<Guid, PointF> Positions { get; }
    }
}
