/*
 * Turns definition-editor edit operations into short plain-English sentences for display. Describe
 * matches on the operation's type string and either builds the sentence inline or hands off to a
 * per-type helper. The helpers share Label, Endpoint and MemberLabel to turn GUID strings into
 * names from the supplied document, and Truncate and ShortGuid to keep text short. Every method is
 * static and keeps no state between calls. Errors from document lookups and name reads are caught
 * and replaced with a placeholder, such as "?" or a short GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Human-readable descriptions of definition-editor operations, for the
    /// demo flow where the user sees a plain-English rundown of what the
    /// agent is doing in the canvas rather than raw JSON. Each operation
    /// type has a dedicated handler below; unknown types fall back to a
    /// generic &lt;type&gt; on &lt;target&gt; format.
    ///
    /// Component references are resolved against the supplied document so
    /// the description can mention existing nicknames (e.g. referring to
    /// 'cube' by its nickname rather than its raw GUID).
    /// </summary>
    public static class DemoOperationDescriber
    {
        /// <summary>
        /// The match on op.Type is an exact, case-sensitive string comparison, so a type spelled
        /// differently falls through to the generic default. The doc argument is only used to name
        /// components; if it is null, every component reference is rendered as "?" while the rest
        /// of the sentence still forms.
        /// </summary>
        public static string Describe(EditOperation op, GH_Document doc)
        {
            if (op == null) return "(null operation)";
            switch (op.Type)
            {
                case "addNumberSlider":     return DescribeAddNumberSlider(op);
                case "addBooleanToggle":    return DescribeAddBooleanToggle(op);
                case "addPanel":            return DescribeAddPanel(op);
                case "addValueList":        return DescribeAddValueList(op);
                case "addComponent":        return DescribeAddComponent(op);
                case "addColourSwatch":     return DescribeAddColour(op, "swatch");
                case "addCSharpScript":     return DescribeAddScript(op, "C#");
                case "addPython3Script":    return DescribeAddScript(op, "Python3");
                case "editComponent":       return DescribeEditComponent(op, doc);
                case "removeComponent":     return $"removed {Label(op.InstanceGuid, doc)}";
                // Both wire ends go through Endpoint, so an end can be named from a live
                // component's GUID or from the OperationId of another operation in the same batch,
                // plus an optional parameter suffix.
                case "addConnection":       return $"wired {Endpoint(op.Source, doc)} → {Endpoint(op.Target, doc)}";
                case "removeConnection":    return $"removed wire {Endpoint(op.Source, doc)} → {Endpoint(op.Target, doc)}";
                case "createGroup":         return DescribeCreateGroup(op, doc);
                case "setSliderValue":      return DescribeSetSliderValue(op, doc);
                // ToggleValue is compared with == true, so a missing value is reported as "false"
                // rather than as unset.
                case "setToggleValue":      return $"set toggle {Label(op.InstanceGuid, doc)} to {(op.ToggleValue == true ? "true" : "false")}";
                case "setPanelContent":     return $"set panel {Label(op.InstanceGuid, doc)} content to \"{Truncate(op.PanelContent, 40)}\"";
                case "setValueListSelection": return DescribeSetValueListSelection(op, doc);
                // A null item list counts as zero entries instead of throwing.
                case "setValueListItems":   return $"replaced value list {Label(op.InstanceGuid, doc)} items ({op.ValueListItems?.Count ?? 0} entries)";
                case "setMDSliderValues":   return $"set MD slider {Label(op.InstanceGuid, doc)} to ({op.MDSliderX}, {op.MDSliderY}, {op.MDSliderZ})";
                case "setColourValue":      return DescribeSetColourValue(op, doc);
                case "setDataMapping":      return DescribeSetDataMapping(op, doc);
                case "addScriptParameter":  return DescribeAddScriptParameter(op, doc);
                case "removeScriptParameter": return DescribeRemoveScriptParameter(op, doc);
                case "setScriptParameter":  return DescribeSetScriptParameter(op, doc);
                case "setGraphMapper":      return $"set graph mapper {Label(op.InstanceGuid, doc)} → {op.GraphType ?? "(unspecified)"}";
                case "setGradientControl":  return $"set gradient {Label(op.InstanceGuid, doc)} → preset {op.GradientPreset ?? "(unspecified)"}";
                case "setImageSampler":     return DescribeSetImageSampler(op, doc);
                // Covers both unrecognised type strings and a null type, which prints as
                // "(unknown)".
                default:                    return $"{op.Type ?? "(unknown)"} on {Label(op.InstanceGuid, doc)}";
            }
        }

        private static string DescribeAddNumberSlider(EditOperation op)
        {
            string nick = Nickname(op) ?? "slider";
            // The range appears only when both bounds are present; with just one bound it is left
            // out entirely. For example, nickname "w", Minimum 0, Maximum 10 and Value 5 give
            // "added slider 'w', range [0..10], value 5".
            string range = op.Minimum.HasValue && op.Maximum.HasValue
                ? $", range [{op.Minimum.Value}..{op.Maximum.Value}]"
                : "";
            string value = op.Value.HasValue ? $", value {op.Value.Value}" : "";
            return $"added slider '{nick}'{range}{value}";
        }

        private static string DescribeAddBooleanToggle(EditOperation op)
        {
            string nick = Nickname(op) ?? "toggle";
            // As with the toggle-value case, a null BoolValue is reported as false.
            return $"added boolean toggle '{nick}' = {(op.BoolValue == true ? "true" : "false")}";
        }

        private static string DescribeAddPanel(EditOperation op)
        {
            string nick = Nickname(op) ?? "panel";
            return string.IsNullOrEmpty(op.Content)
                ? $"added panel '{nick}'"
                : $"added panel '{nick}' with content \"{Truncate(op.Content, 40)}\"";
        }

        private static string DescribeAddValueList(EditOperation op)
        {
            string nick = Nickname(op) ?? "value list";
            // A null or empty item list both give n = 0, and the item count is then dropped from
            // the sentence.
            int n = op.Items?.Count ?? 0;
            return n > 0
                ? $"added value list '{nick}' ({n} items)"
                : $"added value list '{nick}'";
        }

        private static string DescribeAddComponent(EditOperation op)
        {
            // A component name is preferred. Otherwise a GUID is shown trimmed to 8 characters,
            // and only when both are empty does "(unknown)" appear.
            string target = !string.IsNullOrEmpty(op.ComponentName)
                ? op.ComponentName!
                : (!string.IsNullOrEmpty(op.ComponentGuid)
                    ? $"GUID {ShortGuid(op.ComponentGuid)}"
                    : "(unknown)");
            return $"added component '{target}'";
        }

        private static string DescribeAddColour(EditOperation op, string kind)
        {
            string nick = Nickname(op) ?? $"colour {kind}";
            return $"added colour {kind} '{nick}'";
        }

        private static string DescribeAddScript(EditOperation op, string lang)
        {
            string nick = Nickname(op) ?? $"{lang} script";
            return $"added {lang} script '{nick}'";
        }

        private static string DescribeEditComponent(EditOperation op, GH_Document doc)
        {
            var label = Label(op.InstanceGuid, doc);
            // Compose a short rundown of which knobs the edit is touching.
            var bits = new List<string>();
            var p = op.Properties;
            if (p != null)
            {
                // Each flag is added only when it is set, so an edit that touches only Locked
                // yields just "locked=True". An empty nickname is treated as not set.
                if (!string.IsNullOrEmpty(p.Nickname)) bits.Add($"nickname='{p.Nickname}'");
                if (p.Locked != null) bits.Add($"locked={p.Locked.Value}");
                if (p.Enabled != null) bits.Add($"enabled={p.Enabled.Value}");
                if (p.PreviewEnabled != null) bits.Add($"previewEnabled={p.PreviewEnabled.Value}");
                if (p.Hidden != null) bits.Add($"hidden={p.Hidden.Value}");
                if (p.Selected != null) bits.Add($"selected={p.Selected.Value}");
                if (p.Position != null) bits.Add($"position=({p.Position.X}, {p.Position.Y})");
            }
            return bits.Count > 0
                ? $"edited {label}: {string.Join(", ", bits)}"
                : $"edited {label} (no property changes)";
        }

        private static string DescribeCreateGroup(EditOperation op, GH_Document doc)
        {
            // A null member list is treated as empty, and null entries show as "?", so one bad
            // entry doesn't break the whole summary.
            var memberLabels = (op.Members ?? new List<MemberReference>())
                .Select(m => m == null ? "?" : MemberLabel(m, doc))
                .ToList();
            // Only the first four labels are listed. With six members the summary reads "a, b, c,
            // d, +2 more".
            string memberSummary = memberLabels.Count == 0
                ? "no members"
                : string.Join(", ", memberLabels.Take(4)) + (memberLabels.Count > 4 ? $", +{memberLabels.Count - 4} more" : "");
            string desc = string.IsNullOrEmpty(op.Description) ? "" : ", with description";
            // Only whether a colour is present is reported; its value is not shown.
            string color = op.Color != null ? ", coloured" : "";
            return $"created group '{op.Name ?? "(unnamed)"}' around {memberSummary}{desc}{color}";
        }

        private static string DescribeSetSliderValue(EditOperation op, GH_Document doc)
        {
            string target = Label(op.InstanceGuid, doc);
            var bits = new List<string>();
            // The parts always appear in the order value, min, max, decimals, and only those that
            // have a value are included.
            if (op.SliderValue.HasValue) bits.Add($"value={op.SliderValue.Value}");
            if (op.SliderMinimum.HasValue) bits.Add($"min={op.SliderMinimum.Value}");
            if (op.SliderMaximum.HasValue) bits.Add($"max={op.SliderMaximum.Value}");
            if (op.SliderDecimalPlaces.HasValue) bits.Add($"decimals={op.SliderDecimalPlaces.Value}");
            return bits.Count > 0
                ? $"set slider {target}: {string.Join(", ", bits)}"
                : $"set slider {target}";
        }

        private static string DescribeSetValueListSelection(EditOperation op, GH_Document doc)
        {
            string target = Label(op.InstanceGuid, doc);
            // When both a name and an index are given, the name wins and the index is ignored.
            if (!string.IsNullOrEmpty(op.ValueListSelectionName))
                return $"selected '{op.ValueListSelectionName}' on value list {target}";
            if (op.ValueListSelectionIndex.HasValue)
                return $"selected item [{op.ValueListSelectionIndex.Value}] on value list {target}";
            return $"set value list {target} selection";
        }

        private static string DescribeSetColourValue(EditOperation op, GH_Document doc)
        {
            var target = Label(op.InstanceGuid, doc);
            var c = op.ColourValue;
            return c != null
                ? $"recoloured {target} to RGBA({c.R}, {c.G}, {c.B}, {c.A})"
                : $"recoloured {target}";
        }

        private static string DescribeSetDataMapping(EditOperation op, GH_Document doc)
        {
            // The target is chosen from InstanceGuid first, then the Source endpoint, then the
            // Target endpoint, and "?" is used if none are set.
            string target = !string.IsNullOrEmpty(op.InstanceGuid)
                ? Label(op.InstanceGuid, doc)
                : (op.Source != null ? Endpoint(op.Source, doc) :
                   op.Target != null ? Endpoint(op.Target, doc) : "?");
            // A parameter name beats an index. Index 2 with no name appends ".[2]"; with neither,
            // nothing is appended.
            string paramBit = !string.IsNullOrEmpty(op.TargetParameterName)
                ? $".{op.TargetParameterName}"
                : (op.TargetParameterIndex.HasValue ? $".[{op.TargetParameterIndex.Value}]" : "");
            // Only describe the properties the agent is actually changing —
            // leaving an unset field out avoids implying a default we never applied.
            var bits = new List<string>();
            if (!string.IsNullOrEmpty(op.DataMapping)) bits.Add($"mapping={op.DataMapping}");
            // Simplify and reverse are listed only when explicitly true, so a request that sets
            // either to false reads the same as one that leaves it unset.
            if (op.DataSimplify == true) bits.Add("simplify");
            if (op.DataReverse == true) bits.Add("reverse");
            string desc = bits.Count > 0 ? string.Join(", ", bits) : "(no change)";
            return $"set data mapping on {target}{paramBit}: {desc}";
        }

        private static string DescribeAddScriptParameter(EditOperation op, GH_Document doc)
        {
            string target = Label(op.InstanceGuid, doc);
            string side = op.ParameterSide ?? "?";
            string typeBit = !string.IsNullOrEmpty(op.ParameterTypeHint) ? $", {op.ParameterTypeHint}" : "";
            string accessBit = !string.IsNullOrEmpty(op.ParameterAccess) ? $", {op.ParameterAccess}-access" : "";
            // The index is shown only when one is given. Without it, the sentence says nothing
            // about where the parameter goes.
            string indexBit = op.ScriptParameterIndex.HasValue ? $" at index {op.ScriptParameterIndex.Value}" : "";
            return $"added {side} parameter '{op.ParameterName ?? "?"}'{typeBit}{accessBit}{indexBit} to {target}";
        }

        private static string DescribeRemoveScriptParameter(EditOperation op, GH_Document doc)
        {
            string target = Label(op.InstanceGuid, doc);
            string side = op.ParameterSide ?? "?";
            // Name first, then index, matching the way DescribeSetScriptParameter picks the
            // parameter.
            string nameBit = !string.IsNullOrEmpty(op.ParameterName)
                ? $"'{op.ParameterName}'"
                : (op.ScriptParameterIndex.HasValue ? $"index [{op.ScriptParameterIndex.Value}]" : "(unspecified)");
            return $"removed {side} parameter {nameBit} from {target}";
        }

        private static string DescribeSetScriptParameter(EditOperation op, GH_Document doc)
        {
            string target = Label(op.InstanceGuid, doc);
            string side = op.ParameterSide ?? "?";
            string nameBit = !string.IsNullOrEmpty(op.ParameterName)
                ? $"'{op.ParameterName}'"
                : (op.ScriptParameterIndex.HasValue ? $"index [{op.ScriptParameterIndex.Value}]" : "(unspecified)");
            var changes = new List<string>();
            // Only the type hint and access mode are reported; any other fields on the operation
            // are not mentioned.
            if (!string.IsNullOrEmpty(op.ParameterTypeHint)) changes.Add($"type hint → {op.ParameterTypeHint}");
            if (!string.IsNullOrEmpty(op.ParameterAccess)) changes.Add($"access → {op.ParameterAccess}");
            string desc = changes.Count > 0 ? string.Join(", ", changes) : "(no change)";
            return $"set {side} parameter {nameBit} on {target}: {desc}";
        }

        private static string DescribeSetImageSampler(EditOperation op, GH_Document doc)
        {
            string target = Label(op.InstanceGuid, doc);
            var bits = new List<string>();
            if (op.ImagePath != null) bits.Add($"path=\"{Truncate(op.ImagePath, 40)}\"");
            // An axis is shown when either of its bounds is set, and a missing bound prints as
            // "_". XMin 0 with no XMax gives "x=[0.._]".
            if (op.ImageSamplerXMin != null || op.ImageSamplerXMax != null)
                bits.Add($"x=[{op.ImageSamplerXMin?.ToString() ?? "_"}..{op.ImageSamplerXMax?.ToString() ?? "_"}]");
            if (op.ImageSamplerYMin != null || op.ImageSamplerYMax != null)
                bits.Add($"y=[{op.ImageSamplerYMin?.ToString() ?? "_"}..{op.ImageSamplerYMax?.ToString() ?? "_"}]");
            if (!string.IsNullOrEmpty(op.ImageSamplerChannel)) bits.Add($"channel={op.ImageSamplerChannel}");
            if (op.ImageSamplerInterpolate != null) bits.Add($"interpolate={op.ImageSamplerInterpolate.Value}");
            if (!string.IsNullOrEmpty(op.ImageSamplerWrapMode)) bits.Add($"wrap={op.ImageSamplerWrapMode}");
            return $"set image sampler {target} ({(bits.Count > 0 ? string.Join(", ", bits) : "no changes")})";
        }

        private static string Endpoint(ConnectionEndpoint? ep, GH_Document doc)
        {
            if (ep == null) return "?";
            // A live GUID takes priority over an OperationId. An OperationId names a component
            // created earlier in the same request, so it is shown in brackets rather than looked
            // up in the document.
            string name = !string.IsNullOrEmpty(ep.InstanceGuid)
                ? Label(ep.InstanceGuid!, doc)
                : (!string.IsNullOrEmpty(ep.OperationId) ? $"[{ep.OperationId}]" : "?");
            string param = !string.IsNullOrEmpty(ep.ParameterName)
                ? $".{ep.ParameterName}"
                : (ep.ParameterIndex.HasValue ? $".[{ep.ParameterIndex.Value}]" : "");
            return name + param;
        }

        private static string MemberLabel(MemberReference m, GH_Document doc)
        {
            // Uses the same GUID-then-OperationId order as Endpoint, so group members and wire
            // ends are labelled the same way.
            if (!string.IsNullOrEmpty(m.InstanceGuid)) return Label(m.InstanceGuid!, doc);
            if (!string.IsNullOrEmpty(m.OperationId)) return $"[{m.OperationId}]";
            return "?";
        }

        /// <summary>
        /// Pretty name for a component on the canvas — its nickname if set,
        /// otherwise the registered name, otherwise a short GUID slice.
        /// </summary>
        private static string Label(string? instanceGuidStr, GH_Document? doc)
        {
            // A missing GUID, a null document or an unparseable string all give "?". A well-formed
            // GUID that matches nothing on the canvas falls back to its first 8 characters
            // instead.
            if (string.IsNullOrEmpty(instanceGuidStr) || doc == null) return "?";
            if (!Guid.TryParse(instanceGuidStr, out var g)) return "?";
            IGH_DocumentObject? obj = null;
            // Any exception from the lookup is swallowed and treated as "not found".
            try { obj = doc.FindObject(g, true); } catch { }
            if (obj == null) return ShortGuid(instanceGuidStr!);
            var nick = SafeGet(() => ComponentMapper.GetNickName(obj));
            // Nicknames are wrapped in single quotes and registered names in angle brackets, so a
            // reader can tell which one was found.
            if (!string.IsNullOrEmpty(nick)) return $"'{nick}'";
            var name = SafeGet(() => ComponentMapper.GetName(obj));
            if (!string.IsNullOrEmpty(name)) return $"<{name}>";
            return ShortGuid(instanceGuidStr!);
        }

        /// <summary>
        /// Reads only Properties.Nickname, so an add operation without a Properties block gets the
        /// kind-specific default name chosen by the caller.
        /// </summary>
        private static string? Nickname(EditOperation op) =>
            op.Properties?.Nickname;

        private static string ShortGuid(string g)
        {
            if (string.IsNullOrEmpty(g)) return "?";
            // Keeps the first 8 characters. For a standard hyphenated GUID string that is the
            // first group of hex digits.
            return g.Length <= 8 ? g : g.Substring(0, 8);
        }

        private static string Truncate(string? s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Newlines become a literal "\n" so the description stays on one line. Longer text is
            // cut to max characters before escaping and gets a trailing ellipsis, so a
            // 50-character string with max 40 becomes its first 40 characters plus "…". Because
            // escaping happens after the cut, the visible length can exceed max.
            return s.Length <= max ? s.Replace("\n", "\\n") : s.Substring(0, max).Replace("\n", "\\n") + "…";
        }

        private static string? SafeGet(Func<string?> fn)
        {
            // Any exception from the name read becomes null, which Label treats the same as an
            // empty name and moves on to the next fallback.
            try { return fn(); } catch { return null; }
        }
    }
}
