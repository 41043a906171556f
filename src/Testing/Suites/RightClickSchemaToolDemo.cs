/*
 * Produces a plain-text demo report for the right-click schema lookup. It picks a panel on the
 * document, preferring a selected one, reads the panel's trimmed text as a component name or GUID,
 * and passes it to RightClickSchemaTool.GetSchema. AppendResult then formats the lookup result:
 * resolution details first, then component-level, per-input and per-output menu items grouped by
 * kind. Each early exit still returns the text gathered so far. Exceptions from the lookup or the
 * formatting are written into the report and logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GH_Plugin.InlineChat.Tools.RightClickSchemaTool;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    public static class RightClickSchemaToolDemo
    {
        public static string RunVisualDemo(GH_Document document)
        {
            StringBuilder log = new StringBuilder();
            log.AppendLine("RightClickSchemaTool Visual Demo");
            log.AppendLine("=================================");
            log.AppendLine();

            // A null document returns only the header and one error line.
            if (document == null)
            {
                log.AppendLine("Error: No active document.");
                return log.ToString();
            }

            GH_Panel inputPanel = FindInputPanel(document);
            if (inputPanel == null)
            {
                log.AppendLine("No GH_Panel found on the canvas.");
                log.AppendLine();
                log.AppendLine("Add a Panel component, type the component name (e.g. \"Number Slider\")");
                log.AppendLine("or its GUID into it, then re-run /unittest --demo-rightclick.");
                log.AppendLine("(Selecting the panel first is optional — the demo picks a selected");
                log.AppendLine(" panel before falling back to the first panel on the canvas.)");
                return log.ToString();
            }

            // A null UserText is treated as empty, and the text is trimmed before it is shown and
            // used.
            string input = (inputPanel.UserText ?? string.Empty).Trim();
            log.AppendLine($"Input panel: \"{input}\"");
            log.AppendLine();

            if (string.IsNullOrWhiteSpace(input))
            {
                log.AppendLine("The panel is empty. Type a component name or GUID into it and re-run.");
                return log.ToString();
            }

            // The try covers both the lookup and the formatting, so a failure partway through
            // leaves a partial report followed by the failure line.
            try
            {
                RightClickSchemaTool.LookupResult result = RightClickSchemaTool.GetSchema(input);
                AppendResult(log, result);
                DevelopmentLogger.LogImmediateInfo("RightClickSchemaToolDemo", "RunVisualDemo",
                    $"Demo completed. Input='{input}' Found={result.Found}");
            }
            catch (Exception ex)
            {
                log.AppendLine();
                log.AppendLine("Demo failed: " + ex.GetType().Name + ": " + ex.Message);
                DevelopmentLogger.LogImmediateError("RightClickSchemaToolDemo", "RunVisualDemo",
                    "Demo failed: " + ex.Message + "\n" + ex.StackTrace);
            }

            return log.ToString();
        }

        /// <summary>
        /// Makes two passes over document.Objects. The first returns the first selected panel in
        /// object order, and the second returns the first panel of any selection state. Returns
        /// null when the document has no panel.
        /// </summary>
        private static GH_Panel FindInputPanel(GH_Document document)
        {
            // Prefer a selected panel (the user can click a specific panel and
            // re-run to swap which component drives the demo), then fall back
            // to the first panel found anywhere on the canvas.
            foreach (IGH_DocumentObject obj in document.Objects)
            {
                GH_Panel panel = obj as GH_Panel;
                if (panel == null) continue;
                // A panel with null Attributes counts as not selected.
                if (obj.Attributes != null && obj.Attributes.Selected)
                    return panel;
            }
            foreach (IGH_DocumentObject obj in document.Objects)
            {
                GH_Panel panel = obj as GH_Panel;
                if (panel != null) return panel;
            }
            return null;
        }

        private static void AppendResult(StringBuilder log, RightClickSchemaTool.LookupResult result)
        {
            // For a not-found result, ResolvedGuid is printed only when it is non-empty, but the
            // Error line is always printed, even when it is empty.
            if (!result.Found)
            {
                log.AppendLine($"Found: false");
                if (!string.IsNullOrEmpty(result.ResolvedGuid))
                    log.AppendLine($"ResolvedGuid: {result.ResolvedGuid}");
                log.AppendLine($"Error: {result.Error}");
                return;
            }

            log.AppendLine($"Found: true");
            log.AppendLine($"ResolvedName: {result.ResolvedName}");
            log.AppendLine($"ResolvedGuid: {result.ResolvedGuid}");
            log.AppendLine($"Source: {result.Source}");
            // On a found result, a non-empty Error is shown as a note, not as a failure.
            if (!string.IsNullOrEmpty(result.Error))
                log.AppendLine($"Note: {result.Error}");

            RightClickSchema schema = result.Schema;
            if (schema == null)
            {
                log.AppendLine("Schema: <null>");
                return;
            }

            if (!string.IsNullOrEmpty(schema.Error))
                log.AppendLine($"Schema.Error: {schema.Error}");

            // A null ComponentLevel is reported as 0 items.
            List<RightClickMenuItem> cl = schema.ComponentLevel ?? new List<RightClickMenuItem>();
            log.AppendLine();
            log.AppendLine($"ComponentLevel items: {cl.Count}");
            AppendItemsByKind(log, cl, "  ");

            // These counts are parameter entries that have menu items, not totals of items.
            int inCount = schema.Inputs?.Count ?? 0;
            int outCount = schema.Outputs?.Count ?? 0;

            log.AppendLine();
            log.AppendLine($"Inputs with menu items: {inCount}");
            if (schema.Inputs != null)
            {
                // Sorting by parameter index makes the report order stable, whatever the
                // dictionary order.
                foreach (KeyValuePair<int, List<RightClickMenuItem>> kvp in
                         schema.Inputs.OrderBy(k => k.Key))
                {
                    log.AppendLine($"  Input[{kvp.Key}]: {kvp.Value?.Count ?? 0} item(s)");
                    AppendItemsByKind(log, kvp.Value, "    ");
                }
            }

            log.AppendLine($"Outputs with menu items: {outCount}");
            if (schema.Outputs != null)
            {
                foreach (KeyValuePair<int, List<RightClickMenuItem>> kvp in
                         schema.Outputs.OrderBy(k => k.Key))
                {
                    log.AppendLine($"  Output[{kvp.Key}]: {kvp.Value?.Count ?? 0} item(s)");
                    AppendItemsByKind(log, kvp.Value, "    ");
                }
            }
        }

        private static void AppendItemsByKind(StringBuilder log, List<RightClickMenuItem> items, string indent)
        {
            // A null or empty list prints nothing, not even the kind headings.
            if (items == null || items.Count == 0)
                return;

            // Only the kinds "toggle", "radio" and "text" are listed, compared case-sensitively.
            // Items of any other Kind are included in the counts above but never printed.
            List<RightClickMenuItem> toggles = items.Where(i => i.Kind == "toggle").ToList();
            List<RightClickMenuItem> radios = items.Where(i => i.Kind == "radio").ToList();
            List<RightClickMenuItem> texts = items.Where(i => i.Kind == "text").ToList();

            if (toggles.Count > 0)
            {
                log.AppendLine($"{indent}Toggles ({toggles.Count}):");
                foreach (RightClickMenuItem t in toggles)
                    log.AppendLine($"{indent}  - {FormatPath(t.FullPath)}");
            }

            if (radios.Count > 0)
            {
                log.AppendLine($"{indent}Radio groups ({radios.Count}):");
                foreach (RightClickMenuItem r in radios)
                {
                    string opts = r.GroupOptions != null ? string.Join(" | ", r.GroupOptions) : "<none>";
                    log.AppendLine($"{indent}  - {FormatPath(r.FullPath)}  options=[{opts}]");
                }
            }

            if (texts.Count > 0)
            {
                log.AppendLine($"{indent}Text fields ({texts.Count}):");
                foreach (RightClickMenuItem t in texts)
                    log.AppendLine($"{indent}  - {FormatPath(t.FullPath)}");
            }
        }

        private static string FormatPath(List<string> path)
        {
            // Joins menu levels with " > ", so ["Graph types","Sine"] becomes "Graph types >
            // Sine"; a null or empty path becomes "<empty>".
            if (path == null || path.Count == 0) return "<empty>";
            return string.Join(" > ", path);
        }
    }
}
