using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.Kernel;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Tools.RightClickSchemaTool;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Builds a <see cref="RightClickSchema"/> by INVOKING each component's actual
    /// menu hooks against a fresh <see cref="ContextMenuStrip"/>, then walking the
    /// populated items.
    ///
    /// Grasshopper's context menus are not built from static data tables — each
    /// component overrides <c>AppendMenuItems</c> / <c>AppendAdditionalMenuItems</c> /
    /// <c>AppendAdditionalComponentMenuItems</c> /
    /// <c>Menu_AppendCustomMenuItems</c> and decides at call time what to render based
    /// on live state. Calling the hooks returns what the menu would render.
    /// Dialog-launching items (ellipsis wording) and denylisted items are skipped.
    ///
    /// Tolerant of components that throw inside their hook: failed extraction
    /// returns empty lists and an error text, not an exception.
    /// </summary>
    public static class RightClickSchemaExtractor
    {
        private const string MAPPER_NAME = "RightClickSchemaExtractor";
        private const string LOG_SOURCE = "RightClickSchema";

        /// <summary>
        /// Exact texts only, compared ignoring case; an item named "Bake Selected" is not caught
        /// here, though a trailing ellipsis still drops it later through IsDialogItem.
        /// </summary>
        private static readonly HashSet<string> Denylist =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Bake",
                "Bake...",
                "Bake…",
                "Disable Solver",
                "Enable Solver",
                "Expire Solution",
                "Preview",
                "Integrate",
                "Help",
                "Help..."
            };

        /// <summary>
        /// Display name → known schema key. Attached as KnownKey to every emitted
        /// entry whose display text matches.
        /// </summary>
        private static readonly Dictionary<string, string> WellKnownByName =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Flatten", "dataMapping.flatten" },
                { "Graft", "dataMapping.graft" },
                { "Simplify", "simplify" },
                { "Reverse", "reverse" },
                { "Optional", "optional" },
                { "Principal", "principal" },
                { "Wire Display", "wireDisplay" },
                { "Access", "access" }
            };

        /// <summary>
        /// Menu hook methods probed by reflection on the live object. Each one that
        /// exists is invoked against its own strip.
        /// </summary>
        private static readonly string[] MenuHookNames = new[]
        {
            "AppendMenuItems",
            "AppendAdditionalMenuItems",
            "AppendAdditionalComponentMenuItems",
            "Menu_AppendCustomMenuItems"
        };

        /// <summary>
        /// Never throws for a component whose hooks fail: the result always comes back, with Error
        /// set when anything went wrong. A null object gives empty lists and "Null object".
        /// </summary>
        public static RightClickSchema Extract(IGH_DocumentObject obj)
        {
            var schema = new RightClickSchema();
            if (obj == null)
            {
                schema.Error = "Null object";
                return schema;
            }

            // Errors from every level are collected, so one failing parameter does not hide the
            // errors of the component or the other parameters.
            var issues = new List<string>();

            try
            {
                // Component-level menu of the object itself.
                schema.ComponentLevel = ExtractMenuItems(obj, out var compLevelError);
                if (!string.IsNullOrEmpty(compLevelError))
                    issues.Add($"ComponentLevel: {compLevelError}");

                // Param-level (IGH_Component only — parameters live on GH_Component.Params).
                if (obj is IGH_Component comp)
                {
                    // Inputs and Outputs are keyed by parameter index, and only parameters that
                    // yielded items get an entry. A component whose input 2 alone has items gives
                    // Inputs with the single key 2, so indices can skip.
                    if (comp.Params?.Input != null)
                    {
                        for (int i = 0; i < comp.Params.Input.Count; i++)
                        {
                            var paramItems = ExtractMenuItems(comp.Params.Input[i], out var paramError);
                            if (!string.IsNullOrEmpty(paramError))
                                issues.Add($"Input[{i}]: {paramError}");
                            if (paramItems != null && paramItems.Count > 0)
                                schema.Inputs[i] = paramItems;
                        }
                    }
                    if (comp.Params?.Output != null)
                    {
                        for (int i = 0; i < comp.Params.Output.Count; i++)
                        {
                            var paramItems = ExtractMenuItems(comp.Params.Output[i], out var paramError);
                            if (!string.IsNullOrEmpty(paramError))
                                issues.Add($"Output[{i}]: {paramError}");
                            if (paramItems != null && paramItems.Count > 0)
                                schema.Outputs[i] = paramItems;
                        }
                    }
                }

                // Surface the collected errors on schema.Error so the caller can
                // distinguish "no items because nothing to extract" from "no items because
                // hooks blew up".
                if (issues.Count > 0)
                    schema.Error = string.Join(" | ", issues);

                DevelopmentLogger.LogImmediateDebug(LOG_SOURCE, "Extract",
                    $"{obj.GetType().Name}: CL={schema.ComponentLevel.Count} " +
                    $"In={schema.Inputs.Count} Out={schema.Outputs.Count} " +
                    $"Err={(schema.Error == null ? "none" : "yes")}");
            }
            catch (Exception ex)
            {
                // Any exception escaping the per-level handling replaces the joined issue text, so
                // earlier issues are lost on this path.
                schema.Error = $"{ex.GetType().Name}: {ex.Message}";
                DevelopmentLogger.LogImmediateWarning(LOG_SOURCE, "Extract",
                    $"Extraction failed for {obj.GetType().Name}: {ex.Message}");
            }

            return schema;
        }

        /// <summary>
        /// Builds fresh ContextMenuStrips, invokes whichever AppendMenuItems-style
        /// hooks the target overrides, then walks the populated items. The first
        /// error (hook exception, walk failure) is surfaced through the out param so the
        /// caller can tell "nothing matched" from "extraction blew up".
        /// </summary>
        private static List<RightClickMenuItem> ExtractMenuItems(
            IGH_DocumentObject target,
            out string error)
        {
            error = null;
            var output = new List<RightClickMenuItem>();
            if (target == null) return output;

            // The strips come back live and populated; each one is disposed in the finally below,
            // as BuildLiveMenuStrips requires of its callers.
            List<ContextMenuStrip> strips = BuildLiveMenuStrips(target, out var hookErrors);

            // Surface hook errors. First one wins on the out param so the caller can
            // see at least something; all errors land in the log.
            string firstHookError = hookErrors.Count > 0 ? hookErrors[0] : null;
            foreach (var msg in hookErrors)
                DevelopmentLogger.LogImmediateWarning(LOG_SOURCE, "ExtractMenuItems",
                    $"{target.GetType().Name}: {msg}");

            // Same item can land in several hooks; dedup by (FullPath × Kind).
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Strips are walked in MenuHookNames order, so when two hooks add the same path and
            // kind, the entry from the earlier hook is the one kept.
            foreach (var strip in strips)
            {
                try
                {
                    try
                    {
                        var hookItems = new List<RightClickMenuItem>();
                        WalkItems(strip.Items, new List<string>(), hookItems);
                        foreach (var item in hookItems)
                        {
                            // Example key: FullPath ["Wire Display","Faint"] with Kind "toggle"
                            // gives "Wire Display/Faint|toggle". Case is ignored, so "Faint" and
                            // "faint" at the same place count as one entry.
                            string key = string.Join("/", item.FullPath ?? new List<string>()) +
                                         "|" + (item.Kind ?? string.Empty);
                            if (seen.Add(key))
                                output.Add(item);
                        }
                    }
                    catch (Exception walkEx)
                    {
                        string walkError = $"WalkItems: {walkEx.GetType().Name}: {walkEx.Message}";
                        // A walk failure is reported only when no hook error came first, so the
                        // out param always holds the earliest failure.
                        if (firstHookError == null) firstHookError = walkError;
                        DevelopmentLogger.LogImmediateWarning(LOG_SOURCE, "ExtractMenuItems",
                            $"{target.GetType().Name}: {walkError}");
                    }
                }
                finally
                {
                    // Dispose runs even when the walk threw, so no strip outlives this call; an
                    // exception from Dispose itself is swallowed.
                    try { strip?.Dispose(); } catch { }
                }
            }

            error = firstHookError;
            return output;
        }

        /// <summary>
        /// Invokes each menu hook the target has against its own fresh strip and
        /// returns the populated strips live, so a caller can walk by FullPath and
        /// <see cref="ToolStripItem.PerformClick"/> the matching leaf.
        ///
        /// Caller MUST dispose each strip when done.
        /// </summary>
        internal static List<ContextMenuStrip> BuildLiveMenuStrips(
            IGH_DocumentObject target,
            out List<string> hookErrors)
        {
            hookErrors = new List<string>();
            var strips = new List<ContextMenuStrip>();
            if (target == null) return strips;

            // Menu builders may touch the attributes, so make sure they exist
            // before opening the menu.
            try
            {
                // This runs before any hook is invoked, so every hook sees the same attribute
                // state.
                if (target.Attributes == null)
                    target.CreateAttributes();
            }
            catch
            {
                // Some objects can't create attributes off-canvas;
                // proceed and let hooks fail individually.
            }

            Type targetType = target.GetType();
            const BindingFlags flags = BindingFlags.Instance
                                     | BindingFlags.Public
                                     | BindingFlags.NonPublic;

            // Each hook gets its own strip so a failure in one hook leaves the
            // items of the others intact.
            foreach (var hookName in MenuHookNames)
            {
                MethodInfo info;
                try
                {
                    // The lookup needs an exact single ToolStripDropDown parameter. Overloads with
                    // another signature are not found, and NonPublic lets protected overrides be
                    // reached.
                    info = targetType.GetMethod(
                        hookName,
                        flags,
                        null,
                        new[] { typeof(ToolStripDropDown) },
                        null);
                }
                catch
                {
                    // An ambiguous or failing lookup is treated like a missing hook and skipped
                    // quietly.
                    info = null;
                }

                if (info == null) continue;

                ContextMenuStrip strip = null;
                bool keepStrip = false;
                try
                {
                    strip = new ContextMenuStrip();
                    // The strip is added to the list only after Invoke returns, so the list holds
                    // only strips whose hook finished without throwing.
                    info.Invoke(target, new object[] { strip });
                    strips.Add(strip);
                    keepStrip = true;
                }
                catch (Exception ex)
                {
                    hookErrors.Add($"{hookName}: {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    // If the hook threw, drop the partially populated strip.
                    if (!keepStrip)
                    {
                        try { strip?.Dispose(); } catch { }
                    }
                }
            }

            return strips;
        }

        /// <summary>
        /// Path-aware recursive walker. Each item's emitted path is
        /// <paramref name="parentPath"/> + cleaned item text.
        ///
        /// <paramref name="skipDuplicateText"/> drops items whose Text appears
        /// more than once in the same parent group. Used when recursing into a
        /// group already emitted as a single Kind="radio" entry by
        /// <see cref="TryEmitDuplicateTextGroup"/>, so its duplicate children are
        /// not emitted again as separate entries.
        /// </summary>
        private static void WalkItems(
            ToolStripItemCollection items,
            List<string> parentPath,
            List<RightClickMenuItem> output,
            bool skipDuplicateText = false)
        {
            if (items == null) return;

            // Reference-equality set of items to skip.
            HashSet<ToolStripItem> skipItems = null;
            // Items are marked by reference, not by text, so only the duplicate children are
            // skipped and same-text items elsewhere in the tree are not affected.
            if (skipDuplicateText)
            {
                skipItems = new HashSet<ToolStripItem>();
                var textCounts = new Dictionary<string, List<ToolStripItem>>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (ToolStripItem probe in items)
                {
                    if (!(probe is ToolStripMenuItem probeMenu)) continue;
                    string probeText = (probeMenu.Text ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(probeText)) continue;
                    if (!textCounts.TryGetValue(probeText, out var bucket))
                        textCounts[probeText] = bucket = new List<ToolStripItem>();
                    bucket.Add(probeMenu);
                }
                foreach (var kv in textCounts)
                {
                    // Texts that appear only once stay in the walk, so unique children of an
                    // owner-drawn group still come out as ordinary entries.
                    if (kv.Value.Count < 2) continue;
                    foreach (var dupe in kv.Value) skipItems.Add(dupe);
                }
            }

            foreach (ToolStripItem item in items)
            {
                // Separators, skipped items, empty texts, denylisted texts and dialog items are
                // all dropped before the ToolStripMenuItem check, so a text box or other non-menu
                // item is dropped too.
                if (item is ToolStripSeparator) continue;
                if (skipItems != null && skipItems.Contains(item))
                    continue;
                string text = (item.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(text)) continue;

                // Case-insensitive denylist.
                if (Denylist.Contains(text))
                {
                    DevelopmentLogger.LogDebug(MAPPER_NAME, "WalkItems",
                        $"DENYLIST_SKIP: {text}");
                    continue;
                }

                // The denylist is checked first, so "Bake..." logs a DENYLIST_SKIP line rather
                // than being dropped silently as a dialog item.
                if (IsDialogItem(text)) continue;

                if (!(item is ToolStripMenuItem menuItem))
                    continue;

                // Decision tree, evaluated in order — the first predicate that
                // fires wins:
                //
                //   1. textbox-tail    — drop-down holds a ToolStripTextBox
                //                        descendant. kind="text".
                //   2. radio           — drop-down of plain leaves with exactly
                //                        one Checked. kind="radio", leaves
                //                        enumerated as GroupOptions.
                //   3. duplicate-Text  — drop-down has 2+ same-Text children
                //                        whose names can be recovered.
                //                        kind="radio" entry for the group;
                //                        WalkItems recurses with
                //                        skipDuplicateText=true.
                //   4. other drop-down — recurse with the text appended.
                //   5. toggle          — leaf item. kind="toggle".

                // 1. textbox-tail.
                if (menuItem.HasDropDownItems && HasTextBoxDescendant(menuItem))
                {
                    // The entry sits at the parent path, and its FullPath ends with the item's own
                    // text, not with the text box.
                    var tbPath = new List<string>(parentPath);
                    output.Add(new RightClickMenuItem
                    {
                        Path = tbPath,
                        DisplayName = text,
                        FullPath = BuildFullPath(tbPath, text),
                        Kind = "text",
                        KnownKey = LookupKnownKey(text)
                    });
                    continue;
                }

                // 2. radio — exactly one checked child among plain leaves.
                if (menuItem.HasDropDownItems && IsRadioDropdown(
                    menuItem, out var children, out var childGroupOptions))
                {
                    // The child leaves are not walked, so options in a radio group never also
                    // appear as separate toggles.
                    var radPath = new List<string>(parentPath);
                    output.Add(new RightClickMenuItem
                    {
                        Path = radPath,
                        DisplayName = text,
                        FullPath = BuildFullPath(radPath, text),
                        Kind = "radio",
                        GroupOptions = new List<string>(childGroupOptions),
                        KnownKey = LookupKnownKey(text)
                    });
                    continue;
                }

                // 3. duplicate-Text group → radio at parent, then recurse
                // skipping the duplicate children.
                if (menuItem.HasDropDownItems && TryEmitDuplicateTextGroup(
                    menuItem, parentPath, text, output))
                {
                    // The group's radio entry has already been added to output, and the recursion
                    // adds only its non-duplicate children under this path.
                    var childPath = new List<string>(parentPath) { text };
                    WalkItems(menuItem.DropDownItems, childPath, output,
                        skipDuplicateText: true);
                    continue;
                }

                // 4. Recurse into other drop-downs.
                if (menuItem.HasDropDownItems)
                {
                    var childPath = new List<string>(parentPath) { text };
                    WalkItems(menuItem.DropDownItems, childPath, output);
                    continue;
                }

                // 5. toggle — leaf with no other signal.
                var leafPath = new List<string>(parentPath);
                // Every remaining leaf counts as a toggle whether or not it is checkable, so plain
                // command items are reported as toggles too.
                output.Add(new RightClickMenuItem
                {
                    Path = leafPath,
                    DisplayName = text,
                    FullPath = BuildFullPath(leafPath, text),
                    Kind = "toggle",
                    KnownKey = LookupKnownKey(text)
                });
            }
        }

        /// <summary>
        /// <c>true</c> when <paramref name="parent"/>'s DropDownItems are all
        /// plain leaves (no separator, no submenu, no empty Text, only menu items),
        /// there are at least two of them, and EXACTLY one is Checked.
        /// </summary>
        private static bool IsRadioDropdown(
            ToolStripMenuItem parent,
            out List<ToolStripMenuItem> children,
            out List<string> groupOptions)
        {
            // Any separator, submenu, non-menu item or empty text makes the whole drop-down fail
            // this test; it is then tried as a duplicate-text group or walked normally.
            children = new List<ToolStripMenuItem>();
            groupOptions = new List<string>();
            foreach (ToolStripItem child in parent.DropDownItems)
            {
                if (child is ToolStripSeparator) return false;
                if (!(child is ToolStripMenuItem cm)) return false;
                if (cm.HasDropDownItems) return false;
                string text = (cm.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(text)) return false;
                children.Add(cm);
                groupOptions.Add(text);
            }
            if (children.Count < 2) return false;
            // Zero or several checked children mean this is not a radio group; with three children
            // and two checked, the result is false.
            int checkedCount = children.Count(c => c.Checked);
            return checkedCount == 1;
        }

        /// <summary>
        /// Recognizes a drop-down whose <paramref name="parent"/> holds 2+ children
        /// that share identical Text (owner-drawn groups with placeholder Text).
        ///
        /// When matched, emits a <see cref="RightClickMenuItem"/> at the parent's
        /// path with Kind="radio" and GroupOptions taken from each duplicate child
        /// via <see cref="RecoverItemName"/>. Returns false without emitting when no
        /// real name could be recovered for any child.
        /// </summary>
        private static bool TryEmitDuplicateTextGroup(
            ToolStripMenuItem parent,
            List<string> parentPath,
            string parentText,
            List<RightClickMenuItem> output)
        {
            if (parent == null || !parent.HasDropDownItems) return false;

            // Non-menu children and empty texts are ignored here, unlike IsRadioDropdown, so
            // separators do not stop a match.
            var byText = new Dictionary<string, List<ToolStripMenuItem>>(
                StringComparer.OrdinalIgnoreCase);
            foreach (ToolStripItem child in parent.DropDownItems)
            {
                if (!(child is ToolStripMenuItem cm)) continue;
                string ct = (cm.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(ct)) continue;
                if (!byText.TryGetValue(ct, out var bucket))
                    byText[ct] = bucket = new List<ToolStripMenuItem>();
                bucket.Add(cm);
            }

            List<ToolStripMenuItem> dupeItems = null;
            string matchedText = null;
            // Only one duplicate group is labelled. With two children named "A" and three named
            // "B", the "B" group wins and the "A" children are still skipped by the later walk.
            foreach (var kv in byText)
            {
                if (kv.Value.Count < 2) continue;
                // Pick the largest dupe group; on ties the first one found stays.
                if (dupeItems == null || kv.Value.Count > dupeItems.Count)
                {
                    dupeItems = kv.Value;
                    matchedText = kv.Key;
                }
            }
            if (dupeItems == null) return false;

            // Literal Text is unreliable here (all children carry the same
            // placeholder), so RecoverItemName digs for the real option label.
            LogDuplicateGroupDiagnostics(parentText, dupeItems.Cast<ToolStripItem>().ToList());

            var groupOptions = new List<string>();
            var seenDisplayNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int idx = 0; idx < dupeItems.Count; idx++)
            {
                // Empty recovered names fall back to the child's index, such as "#1".
                string label = RecoverItemName(dupeItems[idx]);
                if (string.IsNullOrWhiteSpace(label))
                    label = $"#{idx}";
                if (seenDisplayNames.Add(label) == false)
                {
                    // Multiple children recovered to the same label —
                    // append index suffix to keep options unique.
                    string unique = $"{label}#{idx}";
                    // Example: two children that both recover to "Mesh" give options "Mesh" and
                    // "Mesh#1".
                    seenDisplayNames.Add(unique);
                    label = unique;
                }
                groupOptions.Add(label);
            }

            // Bail when EVERY option is a "#..." fallback placeholder: such a radio
            // entry adds no information.
            bool allPlaceholder = groupOptions.All(n => n.StartsWith("#", StringComparison.Ordinal));
            // A mix of real names and "#" placeholders is still emitted; a real recovered name
            // that happens to start with "#" counts as a placeholder.
            if (allPlaceholder)
            {
                DevelopmentLogger.LogImmediateWarning(LOG_SOURCE, "TryEmitDuplicateTextGroup",
                    $"parent='{parentText}' dupeText='{matchedText}' count={dupeItems.Count} — " +
                    "recovery yielded no real names; not emitting radio entry. " +
                    "Inspect LogDuplicateGroupDiagnostics output to widen RecoverItemName strategies.");
                return false;
            }

            var radPath = new List<string>(parentPath);
            output.Add(new RightClickMenuItem
            {
                Path = radPath,
                DisplayName = parentText,
                FullPath = BuildFullPath(radPath, parentText),
                Kind = "radio",
                GroupOptions = groupOptions,
                KnownKey = LookupKnownKey(parentText)
            });

            DevelopmentLogger.LogImmediateInfo(LOG_SOURCE, "TryEmitDuplicateTextGroup",
                $"Emitted owner-drawn radio for '{parentText}' " +
                $"(placeholder='{matchedText}', count={dupeItems.Count}, " +
                $"options=[{string.Join(", ", groupOptions)}])");
            return true;
        }

        /// <summary>
        /// The check sees only text boxes reached through menu items; a text box inside another
        /// kind of drop-down host is not found.
        /// </summary>
        private static bool HasTextBoxDescendant(ToolStripMenuItem parent)
            => FindTextBoxDescendant(parent) != null;

        /// <summary>
        /// Walks <paramref name="parent"/>'s drop-down tree recursively for a
        /// <c>ToolStripTextBox</c> and returns the first one found, or <c>null</c>.
        /// <see cref="HasTextBoxDescendant"/> is the boolean wrapper.
        /// </summary>
        internal static ToolStripTextBox FindTextBoxDescendant(ToolStripMenuItem parent)
        {
            if (parent == null) return null;
            foreach (ToolStripItem child in parent.DropDownItems)
            {
                if (child is ToolStripTextBox tb) return tb;
                if (child is ToolStripMenuItem cm && cm.HasDropDownItems)
                {
                    var found = FindTextBoxDescendant(cm);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Public string properties probed on an item's Tag, in order; the first
        /// one that resolves to a non-whitespace string wins. Closed set — no
        /// wildcard matching.
        /// </summary>
        private static readonly string[] WellKnownNameProps = new[]
        {
            "Name", "DisplayName", "Title", "Label", "PresetName", "Caption"
        };

        /// <summary>
        /// Dig into a ToolStripItem for the human-readable name it represents.
        /// Used by <see cref="TryEmitDuplicateTextGroup"/> to label owner-drawn
        /// radio options whose <c>.Text</c> is a placeholder. Strategy:
        ///  1. Tag as a string.
        ///  2. Tag object → curated reflection (see WellKnownNameProps), then the
        ///     Tag's ToString when it is not just the type's name.
        ///  3. AccessibilityObject.Name, when it differs from Text.
        ///  4. ToolTipText / Name, when they differ from Text.
        /// Returns the first non-whitespace string; else null.
        /// </summary>
        internal static string RecoverItemName(ToolStripItem item)
        {
            // Each step below runs only when the earlier ones gave nothing, and every returned
            // value is trimmed.
            if (item == null) return null;

            string text = (item.Text ?? string.Empty).Trim();

            // Tag: string fast-path, object curated reflection
            if (item.Tag is string ts && !string.IsNullOrWhiteSpace(ts))
                return ts.Trim();
            if (item.Tag != null)
            {
                var type = item.Tag.GetType();
                foreach (var propName in WellKnownNameProps)
                {
                    try
                    {
                        // Only public instance properties typed exactly as string are read, so a
                        // name held in an object-typed property is ignored.
                        var prop = type.GetProperty(propName,
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        if (prop == null || prop.PropertyType != typeof(string)) continue;
                        var value = prop.GetValue(item.Tag) as string;
                        if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                    }
                    catch
                    {
                        // Property getter threw — fall through to next name.
                    }
                }

                // Last-resort ToString on the Tag — only used when it differs from the
                // type's own name.
                try
                {
                    string toStr = item.Tag.ToString();
                    // A default ToString returns the type name, which says nothing about the item,
                    // so it is rejected.
                    if (!string.IsNullOrWhiteSpace(toStr)
                        && !string.Equals(toStr, type.FullName, StringComparison.Ordinal)
                        && !string.Equals(toStr, type.Name, StringComparison.Ordinal))
                    {
                        return toStr.Trim();
                    }
                }
                catch
                {
                    // ToString overrides can throw — ignore.
                }
            }

            // AccessibilityObject.Name — may carry a name even when Text is a placeholder.
            try
            {
                string acc = item.AccessibilityObject?.Name;
                // Names equal to the placeholder Text are rejected here and in the two checks
                // below, because they would only repeat it.
                if (!string.IsNullOrWhiteSpace(acc) && !string.Equals(acc.Trim(), text, StringComparison.Ordinal))
                    return acc.Trim();
            }
            catch
            {
                // AccessibilityObject can throw on partially-disposed items.
            }

            // ToolTipText: only when it differs from Text.
            if (!string.IsNullOrWhiteSpace(item.ToolTipText)
                && !string.Equals(item.ToolTipText.Trim(), text, StringComparison.Ordinal))
            {
                return item.ToolTipText.Trim();
            }

            // Name (control name, often empty in GH menus but worth checking).
            if (!string.IsNullOrWhiteSpace(item.Name)
                && !string.Equals(item.Name.Trim(), text, StringComparison.Ordinal))
            {
                return item.Name.Trim();
            }

            return null;
        }

        /// <summary>
        /// One INFO log line per duplicate-Text child. Captures Text / Name /
        /// ToolTipText / AccessibilityObject.Name / Tag and the recovered label.
        /// </summary>
        private static void LogDuplicateGroupDiagnostics(
            string parentText,
            IList<ToolStripItem> dupeItems)
        {
            foreach (var item in dupeItems)
            {
                string tagInfo = "<null>";
                if (item.Tag != null)
                {
                    try
                    {
                        object tag = item.Tag;
                        string tagType = tag.GetType().FullName;
                        string tagToString;
                        try { tagToString = tag.ToString(); }
                        catch (Exception tsEx) { tagToString = $"<ToString threw {tsEx.GetType().Name}>"; }
                        tagInfo = $"type={tagType} value='{tagToString}'";
                    }
                    catch (Exception tagEx)
                    {
                        tagInfo = $"<inspect threw {tagEx.GetType().Name}>";
                    }
                }

                string accName = null;
                try { accName = item.AccessibilityObject?.Name; }
                catch { /* AccessibilityObject can throw on partially-disposed items */ }

                // This runs recovery a second time per item, so log lines show exactly the label
                // recovery gives.
                string recovered = RecoverItemName(item) ?? "<null>";

                DevelopmentLogger.LogImmediateInfo(LOG_SOURCE, "LogDuplicateGroupDiagnostics",
                    $"parent='{parentText}' item.Text='{item.Text}' .Name='{item.Name}' .ToolTipText='{item.ToolTipText}' .AccessibilityObject.Name='{accName ?? "<null>"}' Tag={tagInfo} recovered='{recovered}'");
            }
        }

        /// <summary>
        /// <c>true</c> for items that would open a dialog, judged by a trailing
        /// ellipsis or dialog wording in the text.
        /// </summary>
        internal static bool IsDialogItem(string text)
        {
            // Empty text is never treated as a dialog item; WalkItems skips it before reaching
            // this.
            if (string.IsNullOrEmpty(text))
                return false;

            // Ellipsis convention covers most GH dialog-launching items
            // (Edit…, Bake…, Manage…, Configure…)
            if (text.EndsWith("…", StringComparison.Ordinal))
                return true;
            // The exact ellipsis check is case-sensitive by nature, but the substring checks below
            // ignore case. A single "…" mid-text does not match unless it follows one of those
            // words.
            if (text.EndsWith("...", StringComparison.Ordinal))
                return true;

            // Catch-all substrings for dialog wording inside the text
            if (text.IndexOf("Edit…", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (text.IndexOf("Manage…", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (text.IndexOf("Configure…", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        /// <summary>
        /// Build a fully-qualified display path from the parent path plus the
        /// leaf text:
        ///   parentPath = ["Preview", "Ports"],  leaf = "Download"
        ///   → FullPath = ["Preview", "Ports", "Download"]
        /// An empty leaf is not appended.
        /// </summary>
        private static List<string> BuildFullPath(List<string> parentPath, string leafText)
        {
            // A null parent path gives a path with only the leaf; copying the list means the Path
            // list and the FullPath list are never the same object.
            var output = parentPath == null
                ? new List<string>()
                : new List<string>(parentPath);
            if (!string.IsNullOrEmpty(leafText)) output.Add(leafText);
            return output;
        }

        /// <summary>
        /// Lookup in WellKnownByName by display name. Returns null when the
        /// name isn't mapped.
        /// </summary>
        private static string LookupKnownKey(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return null;
            // Matching ignores case and must be whole, so "Flatten Tree" gets no key.
            return WellKnownByName.TryGetValue(displayName, out var key)
                ? key : null;
        }
    }
}
