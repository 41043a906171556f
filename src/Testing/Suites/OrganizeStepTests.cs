/*
 * Spawns a five-component demo cluster at a given canvas point and wires three of its components
 * into a chain through an Addition component. It then runs LayeredBarycentricOrganizer over all
 * five and reports how each pivot would move. Pivots are snapshotted before the organizer runs and
 * compared with the positions it returns. Those positions are then written back to the attributes,
 * and the cluster is grouped. Every step appends to a StringBuilder trace, which is returned after
 * an early creation failure or a caught exception as well as on success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Tools.Organizer;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Visual demo for <see cref="LayeredBarycentricOrganizer"/>.
    ///
    /// Builds a small connected graph, runs the real organizer against it, and reports
    /// pivot deltas before/after. There is no automated assertion suite here — the
    /// algorithm is best eyeballed.
    ///
    /// Each run drops another 5-component cluster on the canvas
    /// at the supplied <paramref name="startPosition"/>.
    /// </summary>
    public static class OrganizeStepTests
    {
        /// <summary>
        /// Source name passed to DevelopmentLogger when the demo throws.
        /// </summary>
        private const string CLASS_NAME = "OrganizeStepTests";

        /// <summary>
        /// Spawns the canonical 5-component demo and runs <see cref="LayeredBarycentricOrganizer"/>
        /// on it, then groups the resulting cluster.
        /// </summary>
        /// <param name="document">Target document.</param>
        /// <param name="startPosition">Anchor for the demo's leftmost node.</param>
        /// <returns>Human-readable trace of the demo and organizer result.</returns>
        public static string RunVisualDemo(GH_Document document, PointF startPosition)
        {
            // Checked before any output or component creation, so a null document throws to the
            // caller instead of showing up as a caught demo failure.
            if (document == null) throw new ArgumentNullException(nameof(document));

            // The same name is handed to the organizer and to the group created at the end.
            const string DefaultGroupName = "Organize Demo";

            var sb = new StringBuilder();
            sb.AppendLine("Organize Step Visual Demo (LayeredBarycentricOrganizer)");
            sb.AppendLine("═══════════════════════════════════════════════════════");
            sb.AppendLine();
            sb.AppendLine("Builds a small connected graph and runs the real organizer.");
            sb.AppendLine("Expect components arranged in left-to-right columns by");
            sb.AppendLine("topological depth, with sinks anchored and upstream nodes");
            sb.AppendLine("placed at the average of their children's input port Y.");
            sb.AppendLine();

            try
            {
                // All five pivots are offsets from startPosition; for a start of (1000, 500),
                // slider2 lands at (1030, 700) and the panel at (1200, 580).
                float baseX = startPosition.X;
                float baseY = startPosition.Y;

                var slider1 = EditorMapper.CreateNumberSlider(
                    document, new PointF(baseX + 0, baseY + 0),
                    minimum: 0m, maximum: 100m, value: 25m, decimalPlaces: 2);
                var slider2 = EditorMapper.CreateNumberSlider(
                    document, new PointF(baseX + 30, baseY + 200),
                    minimum: 0m, maximum: 100m, value: 75m, decimalPlaces: 2);
                var addition = EditorMapper.AddComponentByName(document, "Addition",
                    new PointF(baseX + 80, baseY + 50)) as IGH_Component;
                var panel = EditorMapper.CreatePanel(document,
                    new PointF(baseX + 200, baseY + 80), "");
                // This slider is never wired, so the organizer receives one node with no
                // connections alongside the four connected ones.
                var disconnectedSlider = EditorMapper.CreateNumberSlider(
                    document, new PointF(baseX + 50, baseY + 350),
                    minimum: 0m, maximum: 1m, value: 0.5m, decimalPlaces: 2);

                // If any creation returned null, the demo stops before wiring; components that
                // were created are not removed by this method.
                if (slider1 == null || slider2 == null || addition == null || panel == null || disconnectedSlider == null)
                {
                    sb.AppendLine("✗ Failed to create one or more demo components");
                    sb.AppendLine($"   slider1={slider1 != null} slider2={slider2 != null} " +
                                  $"addition={addition != null} panel={panel != null} " +
                                  $"disconnectedSlider={disconnectedSlider != null}");
                    return sb.ToString();
                }

                // Input indexes 0 and 1 and output index 0 assume the Addition component has at
                // least two inputs and one output, and an out-of-range index throws into the catch
                // below. The returned flags are only reported, so the demo carries on with any
                // missing wire.
                bool wire1 = EditorMapper.CreateConnection(slider1, addition.Params.Input[0]);
                bool wire2 = EditorMapper.CreateConnection(slider2, addition.Params.Input[1]);
                bool wire3 = EditorMapper.CreateConnection(addition.Params.Output[0], panel);

                sb.AppendLine("Created components:");
                sb.AppendLine($"  slider1            → {slider1.InstanceGuid} pivot=({slider1.Attributes.Pivot.X:F0},{slider1.Attributes.Pivot.Y:F0})");
                sb.AppendLine($"  slider2            → {slider2.InstanceGuid} pivot=({slider2.Attributes.Pivot.X:F0},{slider2.Attributes.Pivot.Y:F0})");
                sb.AppendLine($"  addition           → {addition.InstanceGuid} pivot=({addition.Attributes.Pivot.X:F0},{addition.Attributes.Pivot.Y:F0})");
                sb.AppendLine($"  panel              → {panel.InstanceGuid} pivot=({panel.Attributes.Pivot.X:F0},{panel.Attributes.Pivot.Y:F0})");
                sb.AppendLine($"  disconnectedSlider → {disconnectedSlider.InstanceGuid} pivot=({disconnectedSlider.Attributes.Pivot.X:F0},{disconnectedSlider.Attributes.Pivot.Y:F0})");
                sb.AppendLine();
                sb.AppendLine($"Wires created: slider1→addition.A={wire1}  slider2→addition.B={wire2}  addition→panel={wire3}");
                sb.AppendLine();

                // ── Run the organizer on the demo components ──
                var demoIds = new List<Guid>
                {
                    slider1.InstanceGuid,
                    slider2.InstanceGuid,
                    addition.InstanceGuid,
                    panel.InstanceGuid,
                    disconnectedSlider.InstanceGuid
                };

                // Snapshot pre-organizer pivots BEFORE the organizer mutates anything.
                var before = new Dictionary<Guid, PointF>(demoIds.Count);
                // Objects that cannot be found or have no attributes get no snapshot entry, and
                // the report later shows PointF.Empty as their before pivot.
                foreach (var id in demoIds)
                {
                    var obj = document.FindObject(id, true);
                    if (obj?.Attributes != null) before[id] = obj.Attributes.Pivot;
                }

                IComponentOrganizer organizer = new LayeredBarycentricOrganizer();
                // The report below reads result.Positions rather than the live attributes, and the
                // pivots are written to the attributes only after the report.
                var result = organizer.Organize(demoIds, document, DefaultGroupName);

                sb.AppendLine($"Organizer returned {result.Positions.Count} position change(s)");
                sb.AppendLine();
                sb.AppendLine("Pivot deltas (before → after):");
                sb.AppendLine("  guid                                   nick     before              after               Δ");
                foreach (var id in demoIds)
                {
                    var obj = document.FindObject(id, true);
                    if (obj == null) continue;
                    // An id missing from result.Positions falls back to its before pivot and shows
                    // a zero delta. For example, before (1030, 700) and after (1100, 650) print a
                    // delta of (70, -50).
                    PointF p = before.TryGetValue(id, out var bp) ? bp : PointF.Empty;
                    PointF q = result.Positions.TryGetValue(id, out var ap) ? ap : p;
                    var dpt = new PointF(q.X - p.X, q.Y - p.Y);
                    // Fixed widths keep the columns aligned: the nickname is padded to eight
                    // characters, coordinates to six and deltas to seven, each with one decimal.
                    sb.AppendLine(string.Format("  {0}  {1,-8} ({2,6:F1},{3,6:F1})  ({4,6:F1},{5,6:F1})  ({6,7:F1},{7,7:F1})",
                        id, obj.NickName, p.X, p.Y, q.X, q.Y, dpt.X, dpt.Y));
                }

                sb.AppendLine();
                // Apply the organizer's positions.
                foreach (var kvp in result.Positions)
                {
                    // Only ids the organizer returned are moved; ids that no longer resolve, or
                    // objects without attributes, are skipped.
                    var obj = document.FindObject(kvp.Key, true);
                    if (obj?.Attributes != null)
                    {
                        obj.Attributes.Pivot = kvp.Value;
                        // ExpireLayout marks the attribute layout as stale so its bounds are
                        // recomputed from the new pivot.
                        obj.Attributes.ExpireLayout();
                    }
                }

                // ── Group the new cluster ─────────────────────────────────────
                var demoCluster = new List<IGH_DocumentObject>(demoIds.Count);
                // The cluster is looked up again by id, so any object no longer in the document is
                // left out of the group.
                foreach (var id in demoIds)
                {
                    var obj = document.FindObject(id, true);
                    if (obj != null) demoCluster.Add(obj);
                }
                // Grouping happens after the pivots are written, and a null return is reported as
                // a failure line without throwing.
                var group = EditorMapper.CreateGroup(document, demoCluster, DefaultGroupName);
                sb.AppendLine(group != null
                    ? $"✓ Group '{DefaultGroupName}' created → {group.InstanceGuid}"
                    : "✗ Group creation failed");

                sb.AppendLine();
                sb.AppendLine("═══════════════════════════════════════════════════════");
                sb.AppendLine("Demo complete. See DevelopmentLogger output for");
                sb.AppendLine("per-phase diagnostics (NodeInfo cache, layer histogram,");
                sb.AppendLine("barycenter computations, overlap-resolution movements).");
            }
            catch (Exception ex)
            {
                // The trace built so far is kept, and the message and stack trace are appended to
                // it, so partial progress stays visible.
                sb.AppendLine();
                sb.AppendLine($"✗ Demo failed: {ex.Message}");
                sb.AppendLine(ex.StackTrace);
                // The global qualifier is needed because, inside
                // GH_Plugin.InlineChat.Testing.Suites, the name InlineChat binds to
                // GH_Plugin.InlineChat first, and this file has no using directive for the logging
                // namespace.
                global::InlineChat.Logging.DevelopmentLogger.LogError(CLASS_NAME, ex, "RunVisualDemo");
            }

            return sb.ToString();
        }
    }
}
