using System.Collections.Generic;
using Grasshopper.Kernel;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Maps a selection ref into a specific IGH_DocumentObject.
    ///
    /// FORMAT:
    ///   * Refs are 1-based: `s1`, `s2`, `s3`, ….
    ///   * A missing / empty ref means "use the current selection", which must
    ///     be exactly one component; otherwise we surface an error rather than
    ///     guess.
    ///   * Any ref outside 1..Selected.Count is rejected.
    /// </summary>
    internal static class SelectionResolver
    {
        public static bool TryResolve(string token, IList<IGH_DocumentObject> selected, out IGH_DocumentObject obj, out string err)
        {
            obj = null; err = null;
            // An empty token only resolves when exactly one component is selected. Zero, several,
            // or a null list all fail with the count shown.
            if (string.IsNullOrEmpty(token))
            {
                if (selected != null && selected.Count == 1)
                {
                    obj = selected[0];
                    return true;
                }
                err = "no selection ref given and " + (selected?.Count ?? 0)
                    + " components selected (need exactly 1)";
                return false;
            }
            // The prefix check is case-insensitive (`S2` works), and the length check rejects a
            // bare `s`.
            if (token.Length < 2 || (token[0] != 's' && token[0] != 'S'))
            {
                err = "'" + token + "' is not a valid selection ref (expected s1, s2, …)";
                return false;
            }
            if (!int.TryParse(token.Substring(1), out int n))
            {
                err = "'" + token + "' is not a valid selection ref (expected s<number>)";
                return false;
            }
            // `s0` and negative numbers fail here, as well as numbers above the count. For
            // example, with 3 selected, `s4` reports "s4 is out of range — 3 component(s)
            // selected".
            if (selected == null || n < 1 || n > selected.Count)
            {
                err = $"s{n} is out of range — {selected?.Count ?? 0} component(s) selected";
                return false;
            }
            // Converts from the 1-based ref to a 0-based index, so `s1` maps to selected[0].
            obj = selected[n - 1];
            return true;
        }
    }
}
