/*
 * Keeps up to 20 recent slash commands and walks through them like a terminal. GetOlder steps back
 * from the newest entry and GetNewer steps forward; stepping past the newest returns the text that
 * was being typed when navigation began. Add and ResetNavigation end any navigation in progress.
 */
using System.Collections.Generic;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Terminal-style Up/Down history for slash commands. One instance lives for the
    /// chat session.
    /// </summary>
    internal sealed class SlashCommandHistory
    {
        const int Capacity = 20;
        readonly List<string> _entries = new List<string>(Capacity);
        /// <summary>
        /// -1 means not navigating; otherwise this is the index of the entry returned last.
        /// </summary>
        int _navIndex = -1;
        string _draft;

        public bool IsNavigating => _navIndex >= 0;

        public void Add(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) { ResetNavigation(); return; }
            // Blank input and an exact repeat of the last entry are not stored; when the list is
            // full, the oldest entry is dropped.
            if (_entries.Count > 0 && _entries[_entries.Count - 1] == command) { ResetNavigation(); return; }
            if (_entries.Count >= Capacity) _entries.RemoveAt(0);
            _entries.Add(command);
            ResetNavigation();
        }

        /// <summary>
        /// Example with entries [/a, /b] and draft "x": GetOlder gives /b, then /a, then /a again
        /// at the oldest; GetNewer then gives /b, then "x", and navigation ends.
        /// </summary>
        public string GetOlder(string currentDraft)
        {
            if (_entries.Count == 0) return null;
            if (!IsNavigating)
            {
                _draft = currentDraft ?? "";
                _navIndex = _entries.Count - 1;
                return _entries[_navIndex];
            }
            if (_navIndex > 0) _navIndex--;
            return _entries[_navIndex];
        }

        public string GetNewer()
        {
            if (!IsNavigating) return null;
            if (_navIndex < _entries.Count - 1)
            {
                _navIndex++;
                return _entries[_navIndex];
            }
            var result = _draft ?? "";
            _draft = null;
            _navIndex = -1;
            return result;
        }

        public void ResetNavigation()
        {
            _navIndex = -1;
            _draft = null;
        }
    }

    /// <summary>
    /// One structured plan row: an icon kind + a human label.
    /// </summary>
    public sealed class BuildCardPlanStep
    {
        /// <summary>Cosmetic icon hint (e.g. "add-component", "connect").</summary>
        public string Kind { get; set; }

        /// <summary>Short human-readable plan line.</summary>
        public string Label { get; set; }
    }
}
