using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Centralized applier for right-click-menu toggles on Grasshopper objects.
    /// Builds live ContextMenuStrips and drives them through the resolved path.
    /// After a successful click the owning object's solution is expired and the
    /// canvas is redrawn.
    /// </summary>
    public static class RightClickMenuApplier
    {
        // Tag every log entry with a constant category so dev‑mode filtering is stable
        // across the dozens of code paths inside this class.
        private const string MAPPER_NAME = "RightClickMenuApplier";

        // Counters of failures by category, populated by RecordFailure. Reset
        // via GetAndResetFailureSummary at end-of-iteration so the broken-field
        // summary aggregates only that iteration's outcomes.
        private static readonly object _counterLock = new object();
        /// <summary>
        /// The keys are the category tokens before the first colon in a reason. Matching ignores
        /// case, so "path_not_found" and "PATH_NOT_FOUND" count as one bucket.
        /// </summary>
        private static readonly Dictionary<string, int> _failureCounts =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Apply a schema-described right-click-menu toggle to a target object.
        /// Builds the live menu via <see cref="RightClickSchemaExtractor"/>,
        /// resolves the property path via name match (with positional fallback),
        /// dispatches via PerformClick and refreshes the solution on success.
        /// </summary>
        /// <param name="target">The Grasshopper object the toggle applies to.</param>
        /// <param name="path">Ordered display-text segments from top-level to leaf.</param>
        /// <param name="kind">"toggle" | "radio" | "text".</param>
        /// <param name="value">Desired value (coerced per kind for logging).</param>
        /// <param name="reason">
        /// On failure, a token starting with one of: INVALID_INPUT | PATH_NOT_FOUND |
        /// DIALOG_ITEM_NOT_SUPPORTED | PROPERTY_VALUE_INVALID | PROPERTY_APPLY_FAILED |
        /// UNHANDLED. On success, null or a short note such as "noop".
        /// </param>
        public static bool Apply(
            IGH_DocumentObject target,
            IReadOnlyList<string> path,
            string kind,
            object value,
            out string reason)
        {
            // Set first, so every return path leaves reason assigned; this is also the success
            // value when dispatch gives no note.
            reason = null;

            // Entry marker with full args so a missing log line can mean
            // "we never got here" only if the marker itself is missing.
            DevelopmentLogger.LogImmediateInfo(
                MAPPER_NAME, "Apply",
                $"ENTER target={target?.GetType().Name ?? "<null>"} path={Join(path)} kind={kind ?? "<null>"} desired={Repr(value)}");

            try
            {
                // Validate inputs.
                if (target == null)
                {
                    reason = "INVALID_INPUT: target is null";
                    RecordFailure(reason);
                    DevelopmentLogger.LogImmediateWarning(
                        MAPPER_NAME, "Apply", $"FAIL ({reason})");
                    return false;
                }
                if (path == null || path.Count == 0)
                {
                    reason = "INVALID_INPUT: path is empty";
                    RecordFailure(reason);
                    DevelopmentLogger.LogImmediateWarning(
                        MAPPER_NAME, "Apply", $"FAIL target={target.GetType().Name} ({reason})");
                    return false;
                }
                if (!IsKnownKind(kind))
                {
                    reason = $"INVALID_INPUT: unknown kind '{kind}'";
                    RecordFailure(reason);
                    DevelopmentLogger.LogImmediateWarning(
                        MAPPER_NAME, "Apply",
                        $"FAIL target={target.GetType().Name} path={Join(path)} ({reason})");
                    return false;
                }

                // Build live strips.
                List<ContextMenuStrip> strips = RightClickSchemaExtractor.BuildLiveMenuStrips(
                    target, out List<string> hookErrors);

                // Stage marker with strip count + any hook errors.
                DevelopmentLogger.LogImmediateInfo(
                    MAPPER_NAME, "Apply",
                    $"BuildLiveMenuStrips target={target.GetType().Name} stripCount={strips.Count} hookErrors={hookErrors?.Count ?? 0}");

                if (hookErrors != null && hookErrors.Count > 0)
                {
                    DevelopmentLogger.LogImmediateWarning(
                        MAPPER_NAME, "Apply",
                        $"Hook errors building menu for {target.GetType().Name}: {string.Join(" | ", hookErrors)}");
                    DevelopmentLogger.LogDebug(MAPPER_NAME, "Apply",
                        $"Hook errors building menu for {target.GetType().Name}: {string.Join(" | ", hookErrors)}");
                }

                // No strips means there is nothing to walk, so this is recorded as a missing path
                // rather than as bad input.
                if (strips.Count == 0)
                {
                    reason = "PATH_NOT_FOUND: no menu strips resolved";
                    RecordFailure(reason);
                    // WARN (not DEBUG) for terminal per-iteration failures so they
                    // survive production-level log filtering and are visible in
                    // the log without enabling dev debug mode.
                    DevelopmentLogger.LogImmediateWarning(
                        MAPPER_NAME, "Apply",
                        $"FAIL target={target.GetType().Name} path={Join(path)} kind={kind} desired={Repr(value)} ({reason})");
                    // Keep DEBUG variant for verbose dev-mode logs.
                    DevelopmentLogger.LogDebug(MAPPER_NAME, "Apply",
                        $"target={target.GetType().Name} path={Join(path)} kind={kind} desired={Repr(value)} → fail ({reason})");
                    return false;
                }

                // Holds the first segment until some strip matches a prefix; after that it holds
                // the segment that failed, so PATH_NOT_FOUND names the point where the walk
                // stopped.
                string leafSegment = path[0];

                // Iterate over every resolved strip: the target may expose more
                // than one disjoint option surface (e.g. Slider, Panel), so a
                // toggle can live in any of them.
                int stripIndex = 0;
                foreach (ContextMenuStrip stripCandidate in strips)
                {
                    // Captured before the walk because stripIndex has already moved on when the
                    // log lines below use it.
                    int thisStripIndex = stripIndex++;
                    try
                    {
                        DevelopmentLogger.LogImmediateInfo(
                            MAPPER_NAME, "Apply",
                            $"WalkPath strip[{thisStripIndex}] topLevelItems=[{DescribeItems(stripCandidate.Items)}]");

                        ToolStripMenuItem resolved = WalkPath(
                            stripCandidate.Items, path, out string unresolvedAt, out bool stripStarted, stripIndex: thisStripIndex);

                        if (resolved == null)
                        {
                            DevelopmentLogger.LogImmediateInfo(
                                MAPPER_NAME, "Apply",
                                $"WalkPath strip[{thisStripIndex}] miss: stripStarted={stripStarted} unresolvedAt='{unresolvedAt}'");
                            // Only refine the leaf-segment for diagnostic purposes
                            // when at least one strip actually contained a
                            // matching prefix — otherwise keep the first segment
                            // for the PATH_NOT_FOUND diagnostics.
                            if (stripStarted && !string.IsNullOrEmpty(unresolvedAt))
                                leafSegment = unresolvedAt;
                            continue;   // try next strip
                        }

                        DevelopmentLogger.LogImmediateInfo(
                            MAPPER_NAME, "Apply",
                            $"WalkPath strip[{thisStripIndex}] hit: leaf.Text='{resolved.Text}' leaf.Checked={resolved.Checked} HasDropDownItems={resolved.HasDropDownItems} dropDownCount={resolved.DropDownItems?.Count ?? 0}");

                        // Found the leaf in this strip — dispatch by kind.
                        bool ok = DispatchByKind(resolved, kind, value, out string dispatchReason);

                        if (ok)
                        {
                            reason = dispatchReason;
                            DevelopmentLogger.LogImmediateInfo(
                                MAPPER_NAME, "Apply",
                                $"OK target={target.GetType().Name} path={Join(path)} kind={kind} desired={Repr(value)} ({reason ?? "click"})");
                            DevelopmentLogger.LogDebug(MAPPER_NAME, "Apply",
                                $"target={target.GetType().Name} path={Join(path)} kind={kind} desired={Repr(value)} → ok ({reason ?? "click"})");

                            // Refresh the solution so the canvas re-evaluates and
                            // the user sees the change.
                            RefreshSolution(target);

                            return true;
                        }

                        // Dispatch failed in a matching strip — surface that
                        // reason, don't keep searching other strips.
                        reason = dispatchReason;
                        RecordFailure(reason);
                        DevelopmentLogger.LogImmediateWarning(
                            MAPPER_NAME, "Apply",
                            $"FAIL target={target.GetType().Name} path={Join(path)} kind={kind} desired={Repr(value)} ({reason})");
                        DevelopmentLogger.LogDebug(MAPPER_NAME, "Apply",
                            $"target={target.GetType().Name} path={Join(path)} kind={kind} desired={Repr(value)} → fail ({reason})");
                        return false;
                    }
                    finally
                    {
                        // Free unmanaged GDI/USER objects for each strip we
                        // walked so long sessions don't exhaust the handle pool.
                        try { stripCandidate?.Dispose(); } catch { /* best effort */ }
                    }
                }

                // Every strip was tried; nothing matched the leaf segment.
                reason = $"PATH_NOT_FOUND: {leafSegment}";
                RecordFailure(reason);
                DevelopmentLogger.LogImmediateWarning(
                    MAPPER_NAME, "Apply",
                    $"FAIL target={target.GetType().Name} path={Join(path)} kind={kind} desired={Repr(value)} ({reason})");
                DevelopmentLogger.LogDebug(MAPPER_NAME, "Apply",
                    $"target={target.GetType().Name} path={Join(path)} kind={kind} desired={Repr(value)} → fail ({reason})");
                return false;
            }
            catch (Exception ex)
            {
                // Never silent: record and log the failure.
                reason = $"UNHANDLED: {ex.GetType().Name}: {ex.Message}";
                RecordFailure(reason);
                DevelopmentLogger.LogImmediateWarning(
                    MAPPER_NAME, "Apply",
                    $"UNHANDLED target={target?.GetType().Name ?? "<null>"} path={Join(path)} kind={kind}: {ex}");
                DevelopmentLogger.LogWarning(MAPPER_NAME, "Apply",
                    $"Unhandled exception applying path={Join(path)} kind={kind}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Diagnostic helper: describes up to 25 items of a strip so a
        /// PATH_NOT_FOUND log spells out what the strip actually contains
        /// (or doesn't). Avoids dumping unbounded logs.
        /// </summary>
        private static string DescribeItems(ToolStripItemCollection items)
        {
            if (items == null) return "<null>";
            var parts = new List<string>();
            foreach (ToolStripItem it in items)
            {
                if (it is ToolStripSeparator) { parts.Add("---"); continue; }
                string t = (it.Text ?? "").Trim();
                string n = (it.Name ?? "").Trim();
                string kind = it.GetType().Name;
                bool isMenuItem = it is ToolStripMenuItem;
                bool isTextBox = it is ToolStripTextBox;
                var mi = it as ToolStripMenuItem;
                bool hasDd = mi != null && mi.HasDropDownItems;
                bool isChecked = mi != null && mi.Checked;
                if (string.IsNullOrEmpty(t))
                {
                    parts.Add($"<{kind} name='{n}' textbox={isTextBox}>");
                }
                else
                {
                    parts.Add($"'{t}'{(hasDd ? "[+]" : "")}{(isChecked ? "[✓]" : "")}{(isMenuItem ? "" : $"({kind})")}");
                }
                // Stops after 25 entries. The "more" count is the collection size minus 25, and
                // that size includes separators and items already listed.
                if (parts.Count >= 25)
                {
                    parts.Add($"…+{items.Count - 25} more");
                    break;
                }
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Returns the per-category failure counts recorded so far, then resets
        /// the counters so the next summary aggregates only new outcomes.
        /// Thread-safe.
        /// </summary>
        public static Dictionary<string, int> GetAndResetFailureSummary()
        {
            lock (_counterLock)
            {
                // Copied inside the lock so callers get a dictionary that later RecordFailure
                // calls cannot change.
                var snapshot = new Dictionary<string, int>(_failureCounts, StringComparer.OrdinalIgnoreCase);
                _failureCounts.Clear();
                return snapshot;
            }
        }

        // ---------------------------------------------------------------
        // Path resolution
        // ---------------------------------------------------------------

        /// <summary>
        /// Walk the menu tree from <paramref name="items"/> following the schema
        /// path. Each segment is resolved via <see cref="FindChildByText"/>.
        /// Recurses through ToolStripItems with .DropDownItems; lazy-sourced
        /// dropdowns are materialized via ShowDropDown() then HideDropDown().
        /// </summary>
        private static ToolStripMenuItem WalkPath(
            ToolStripItemCollection items,
            IReadOnlyList<string> path,
            out string unresolvedAt,
            out bool stripStarted,
            int stripIndex = -1)
        {
            unresolvedAt = null;
            stripStarted = false;
            if (items == null || path == null || path.Count == 0)
                return null;

            ToolStripItemCollection current = items;
            ToolStripMenuItem last = null;

            for (int i = 0; i < path.Count; i++)
            {
                // A null segment becomes empty, and FindChildByText never matches an empty
                // segment, so the walk misses at this index.
                string segment = path[i] ?? string.Empty;
                ToolStripMenuItem match = FindChildByText(current, segment);
                if (match == null)
                {
                    DevelopmentLogger.LogImmediateInfo(
                        MAPPER_NAME, "WalkPath",
                        $"strip[{stripIndex}] segment[{i}]='{segment}' MISS in [{DescribeItems(current)}]");
                    unresolvedAt = segment;
                    return null;
                }

                DevelopmentLogger.LogImmediateInfo(
                    MAPPER_NAME, "WalkPath",
                    $"strip[{stripIndex}] segment[{i}]='{segment}' HIT (matched .Text='{match.Text}', .Name='{match.Name}', HasDropDownItems={match.HasDropDownItems})");

                // The segment matched. When more segments follow, the item must
                // have a dropdown to descend into; otherwise the next segment is
                // unresolved.
                stripStarted = true;
                last = match;

                // Only non-final segments need a dropdown; the leaf is returned even when it has
                // subitems.
                if (i < path.Count - 1)
                {
                    // Must run before reading HasDropDownItems or DropDownItems, because lazy
                    // dropdowns are empty until they have been shown once.
                    MaterializeDropDown(last);
                    if (!last.HasDropDownItems)
                    {
                        DevelopmentLogger.LogImmediateInfo(
                            MAPPER_NAME, "WalkPath",
                            $"strip[{stripIndex}] segment[{i}]='{segment}' has no dropdown — cannot descend to next segment '{path[i + 1]}'");
                        unresolvedAt = path[i + 1];
                        return null;
                    }
                    current = last.DropDownItems;
                    DevelopmentLogger.LogImmediateInfo(
                        MAPPER_NAME, "WalkPath",
                        $"strip[{stripIndex}] descended into '{segment}' dropdown, items=[{DescribeItems(current)}]");
                }
            }

            return last;
        }

        /// <summary>
        /// Resolve a display-text segment to a child item using, in order:
        /// exact Text match, Name match, recovered-name match and a positional
        /// "#N" fallback. Returns null if none match.
        /// </summary>
        private static ToolStripMenuItem FindChildByText(ToolStripItemCollection items, string segment)
        {
            if (items == null || string.IsNullOrEmpty(segment))
                return null;

            // Only the needle is trimmed here; each strategy trims the item side itself, except
            // the Name match.
            string needle = segment.Trim();

            // Strategy 1: exact display-text match (case-insensitive, trimmed).
            foreach (ToolStripItem item in items)
            {
                if (item is ToolStripMenuItem mi && !string.IsNullOrEmpty(mi.Text))
                {
                    if (string.Equals(mi.Text.Trim(), needle, StringComparison.OrdinalIgnoreCase))
                        return mi;
                }
            }

            // Strategy 1b: retry with InvariantCulture-ignore-case, which folds
            // case differently from Ordinal for some non-ASCII glyphs.
            foreach (ToolStripItem item in items)
            {
                if (item is ToolStripMenuItem mi && !string.IsNullOrEmpty(mi.Text))
                {
                    if (string.Equals(mi.Text.Trim(), needle, StringComparison.InvariantCultureIgnoreCase))
                        return mi;
                }
            }

            // Strategy 2: explicit Name match (when a baked item happens to
            // carry a Name equal to the segment).
            foreach (ToolStripItem item in items)
            {
                if (item is ToolStripMenuItem mi && !string.IsNullOrEmpty(mi.Name)
                    && string.Equals(mi.Name, needle, StringComparison.OrdinalIgnoreCase))
                    return mi;
            }

            // Strategy 3: recovered item name match via
            // RightClickSchemaExtractor.RecoverItemName.
            foreach (ToolStripItem item in items)
            {
                if (item is ToolStripMenuItem mi)
                {
                    string recovered = RightClickSchemaExtractor.RecoverItemName(mi);
                    if (string.IsNullOrEmpty(recovered)) continue;
                    if (string.Equals(recovered.Trim(), needle, StringComparison.OrdinalIgnoreCase))
                        return mi;
                }
            }

            // Strategy 4: positional #N fallback. When the schema's path contains
            // the disambiguated form (e.g. "<lazy>#1"), peel off the suffix and
            // pick the Nth item — optionally constrained to those whose
            // recovered Name matches the prefix — and return it.
            int hashIdx = needle.LastIndexOf('#');
            // A text like "C#" or "Item #x" fails TryParse here, so it never triggers positional
            // matching.
            if (hashIdx >= 0 && int.TryParse(needle.Substring(hashIdx + 1), out int wantOrdinal)
                && wantOrdinal >= 0)
            {
                string wantPrefix = hashIdx == 0 ? null : needle.Substring(0, hashIdx).Trim();
                int seen = 0;
                foreach (ToolStripItem item in items)
                {
                    if (!(item is ToolStripMenuItem mi)) continue;
                    if (wantPrefix != null)
                    {
                        string recovered = RightClickSchemaExtractor.RecoverItemName(mi);
                        if (string.IsNullOrEmpty(recovered) ||
                            !string.Equals(recovered.Trim(), wantPrefix, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    if (seen == wantOrdinal) return mi;
                    seen++;
                }
            }

            return null;
        }

        /// <summary>
        /// Materialize a lazy drop-down on a menu item by toggling it
        /// open/closed. HideDropDown() restores visibility.
        /// </summary>
        private static void MaterializeDropDown(ToolStripMenuItem item)
        {
            if (item == null) return;
            // Skipped when items are already present, so an open or populated menu is never
            // flickered.
            if (item.DropDownItems.Count > 0) return;

            try { item.ShowDropDown(); } catch { /* never let UI side-effects throw */ }
            try { item.HideDropDown(); } catch { /* best effort */ }
        }

        // ---------------------------------------------------------------
        // Dispatch
        // ---------------------------------------------------------------

        /// <summary>
        /// Dispatch a click based on schema kind. Returns true on click, false with
        /// reason token in <paramref name="reason"/> on failure.
        /// </summary>
        private static bool DispatchByKind(
            ToolStripMenuItem resolved,
            string kind,
            object value,
            out string reason)
        {
            reason = null;

            // Defense-in-depth: the dispatcher is the last gate before PerformClick.
            if (RightClickSchemaExtractor.IsDialogItem(resolved.Text))
            {
                reason = $"DIALOG_ITEM_NOT_SUPPORTED: {resolved.Text}";
                return false;
            }

            switch (kind)
            {
                case "toggle":
                    return DispatchToggle(resolved, value, out reason);
                case "radio":
                    return DispatchRadio(resolved, value, out reason);
                case "text":
                    return DispatchText(resolved, value, out reason);
                default:
                    reason = $"INVALID_INPUT: unknown kind '{kind}'";
                    return false;
            }
        }

        private static bool DispatchToggle(
            ToolStripMenuItem leaf,
            object value,
            out string reason)
        {
            reason = null;
            if (!TryCoerceBool(value, out bool desired))
            {
                reason = $"PROPERTY_VALUE_INVALID: expected bool, got {value?.GetType().Name ?? "null"}";
                return false;
            }

            // A matching state returns success with "noop" and no click, because a click would
            // flip the item away from the desired value.
            if (leaf.Checked == desired)
            {
                reason = "noop";
                return true;
            }

            try
            {
                leaf.PerformClick();
            }
            catch (Exception ex)
            {
                reason = $"PROPERTY_APPLY_FAILED: PerformClick threw {ex.GetType().Name}";
                return false;
            }

            return true;
        }

        private static bool DispatchRadio(
            ToolStripMenuItem groupParent,
            object value,
            out string reason)
        {
            reason = null;
            string want = value?.ToString();
            // Null and empty values are rejected; whitespace-only passes this check, becomes empty
            // after Trim, and then finds no match.
            if (string.IsNullOrEmpty(want))
            {
                reason = "PROPERTY_VALUE_INVALID: expected string";
                return false;
            }
            want = want.Trim();

            // Defensively unfold the lazy submenu before In-Group lookup.
            MaterializeDropDown(groupParent);
            if (!groupParent.HasDropDownItems || groupParent.DropDownItems.Count == 0)
            {
                reason = $"PROPERTY_APPLY_FAILED: '{groupParent.Text}' has no options";
                return false;
            }

            // Uses the same matching chain as the path walk, so a radio value can name an option
            // by text, name, recovered name or "#N".
            ToolStripMenuItem choice = FindChildByText(groupParent.DropDownItems, want);
            if (choice == null)
            {
                // Build a deduped, display-friendly list of options. Recover each
                // item's identity via the same RecoverItemName() the path walker
                // uses, and skip empty and duplicate entries so the diagnostic
                // line stays compact.
                var options = new List<string>();
                var seen    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ToolStripItem it in groupParent.DropDownItems)
                {
                    if (!(it is ToolStripMenuItem mi)) continue;
                    string trimmedText = (mi.Text ?? string.Empty).Trim();
                    string recoveredName = RightClickSchemaExtractor.RecoverItemName(mi);
                    string display;
                    if (!string.IsNullOrEmpty(recoveredName) &&
                        !string.Equals(recoveredName, trimmedText, StringComparison.Ordinal))
                        display = $"{recoveredName} (text='{trimmedText}')";
                    else
                        display = trimmedText;
                    if (string.IsNullOrEmpty(display)) continue;
                    if (seen.Add(display)) options.Add(display);
                }
                reason = $"PROPERTY_VALUE_INVALID: '{want}' not in group options [{string.Join(", ", options)}]";
                return false;
            }
            if (RightClickSchemaExtractor.IsDialogItem(choice.Text))
            {
                reason = $"DIALOG_ITEM_NOT_SUPPORTED: {choice.Text}";
                return false;
            }

            try
            {
                choice.PerformClick();
            }
            catch (Exception ex)
            {
                reason = $"PROPERTY_APPLY_FAILED: PerformClick threw {ex.GetType().Name}";
                return false;
            }
            return true;
        }

        private static bool DispatchText(
            ToolStripMenuItem parentMenu,
            object value,
            out string reason)
        {
            reason = null;
            // A null value clears the textbox rather than failing.
            string want = value?.ToString() ?? string.Empty;

            ToolStripTextBox tb = RightClickSchemaExtractor.FindTextBoxDescendant(parentMenu);
            if (tb == null)
            {
                reason = $"PROPERTY_APPLY_FAILED: no ToolStripTextBox under '{parentMenu.Text}'";
                return false;
            }

            try
            {
                tb.Text = want;
            }
            catch (Exception ex)
            {
                reason = $"PROPERTY_APPLY_FAILED: setting text threw {ex.GetType().Name}";
                return false;
            }

            // Fire KeyDown(Return) so the textbox's listener commits the value.
            // OnKeyDown is protected in WinForms — surface it via reflection.
            try
            {
                MethodInfo onKeyDown = typeof(ToolStripTextBox).GetMethod(
                    "OnKeyDown",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(KeyEventArgs) },
                    null);
                // If the method cannot be found, the call still returns true with only the text
                // set.
                if (onKeyDown != null)
                {
                    onKeyDown.Invoke(tb, new object[] { new KeyEventArgs(Keys.Return) });
                }
            }
            catch (Exception ex)
            {
                // Best-effort. Text was still set; log at debug.
                DevelopmentLogger.LogDebug(MAPPER_NAME, "DispatchText",
                    $"Return-key reflection fallback failed (text was still set): {ex.Message}");
            }
            return true;
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        private static bool IsKnownKind(string kind)
        {
            return kind == "toggle" || kind == "radio" || kind == "text";
        }

        private static bool TryCoerceBool(object value, out bool result)
        {
            result = false;
            if (value == null) return false;
            switch (value)
            {
                case bool b: result = b; return true;
                case string s:
                    if (bool.TryParse(s, out bool pb)) { result = pb; return true; }
                    // Only the exact strings "1" and "0" are accepted besides true and false;
                    // other numeric strings are rejected.
                    if (s == "1") { result = true; return true; }
                    if (s == "0") { result = false; return true; }
                    return false;
                // Any nonzero int or long means true. Other numeric types such as double fall to
                // default and are rejected.
                case int i: result = i != 0; return true;
                case long l: result = l != 0; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Expire the solution of the owning <see cref="IGH_ActiveObject"/> after a
        /// successful click and redraw the active canvas, so the user sees the
        /// context-menu change take effect.
        /// </summary>
        /// <param name="target">
        /// The Grasshopper object the schema element was applied to. The owning
        /// active object is resolved via <see cref="ResolveOwningActiveObject"/>.
        /// </param>
        private static void RefreshSolution(IGH_DocumentObject target)
        {
            try
            {
                IGH_ActiveObject activeObject = ResolveOwningActiveObject(target);
                if (activeObject == null) return;
                // Passing true asks Grasshopper to recompute the solution immediately rather than
                // only marking the object expired.
                activeObject.ExpireSolution(true);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogDebug(MAPPER_NAME, "RefreshSolution",
                    $"ExpireSolution failed: {ex.Message}");
            }

            try
            {
                // No-arg overload of Invalidate() inherited from
                // System.Windows.Forms.Control.
                Instances.ActiveCanvas?.Invalidate();
            }
            catch
            {
                // Best-effort; canvas redraw is a UX nicety, not correctness.
            }
        }

        /// <summary>
        /// Resolve the owning top-level <see cref="IGH_ActiveObject"/> for a
        /// Grasshopper doc-object target. Components are returned as-is; other
        /// targets are resolved via <c>.Attributes.GetTopLevel.DocObject</c>, falling
        /// back to the target itself.
        /// </summary>
        private static IGH_ActiveObject ResolveOwningActiveObject(IGH_DocumentObject target)
        {
            // A component counts as its own top level, so its attributes are not consulted.
            if (target is IGH_Component c) return c;
            try
            {
                IGH_DocumentObject docObj = target.Attributes?.GetTopLevel?.DocObject;
                if (docObj is IGH_ActiveObject ao) return ao;
            }
            catch
            {
                // Fall through to the target itself.
            }
            return target as IGH_ActiveObject;
        }

        /// <summary>
        /// Bucket an apply-failure reason into its category token (the text
        /// before the first colon) and count it in the failure summary.
        /// </summary>
        private static void RecordFailure(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return;

            string category = reason;
            int colonIdx = reason.IndexOf(':');
            // A colon at index 0 or no colon leaves the whole reason as its category. Example:
            // "PATH_NOT_FOUND: Foo" is counted under "PATH_NOT_FOUND".
            if (colonIdx > 0) category = reason.Substring(0, colonIdx);

            lock (_counterLock)
            {
                _failureCounts.TryGetValue(category, out int current);
                _failureCounts[category] = current + 1;
            }
        }

        private static string Join(IReadOnlyList<string> path)
        {
            if (path == null) return "<null>";
            return "[" + string.Join("/", path) + "]";
        }

        private static string Repr(object value)
        {
            if (value == null) return "null";
            if (value is string s) return $"\"{s}\"";
            return value.ToString();
        }
    }
}
