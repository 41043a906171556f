/*
 * Tracks a chat composer's editable state: the chosen mode, the plugin catalog with a
 * case-insensitive set of selected plugin ids, which attachment files are accepted, and
 * slash-command history for input recall. Setting CurrentMode, SetPluginSelected and
 * RemoveSelectedPlugin raise change events only when something actually changed.
 * SetAvailablePlugins prunes selections and SetSelectedPluginIds replaces them, and neither raises
 * an event. History recall is delegated to one SlashCommandHistory instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Holds mutable composer UI state:
    ///
    /// - Current chat mode.
    /// - Plugin selection list (multi-select).
    /// - Supported attachment file types.
    /// - Slash-command history with up/down navigation for the input.
    /// </summary>
    public class ChatComposerState
    {
        public static readonly string[] SupportedTextExtensions =
        {
            ".txt", ".csv", ".json", ".xml", ".py", ".cs", ".vb", ".md", ".yaml", ".yml"
        };

        public static readonly string[] SupportedImageExtensions =
        {
            ".png", ".jpg", ".jpeg", ".webp"
        };

        /// <summary>
        /// The extension keeps its leading dot and is matched case-insensitively, so "photo.PNG"
        /// yields ".PNG" and counts as supported. A null, blank or extensionless path returns
        /// false.
        /// </summary>
        public static bool IsSupportedFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var ext = System.IO.Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            return SupportedTextExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)
                || SupportedImageExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsImageFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var ext = System.IO.Path.GetExtension(path);
            return !string.IsNullOrEmpty(ext)
                && SupportedImageExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilt on each read. Image types come first, then text types, space-separated, e.g.
        /// ".png .jpg .jpeg .webp .txt .csv ...".
        /// </summary>
        public static string SupportedExtensionsLabel
        {
            get
            {
                var all = SupportedImageExtensions.Concat(SupportedTextExtensions);
                return string.Join(" ", all);
            }
        }

        private readonly SlashCommandHistory _slashHistory = new SlashCommandHistory();

        private ChatMode _currentMode;
        private List<PluginInfo> _availablePlugins = new List<PluginInfo>();
        /// <summary>
        /// The case-insensitive comparer makes "MyPlugin" and "myplugin" one selection, and every
        /// replacement set below keeps this comparer.
        /// </summary>
        private HashSet<string> _selectedPluginIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler<ChatMode> ModeChanged;
        public event EventHandler<HashSet<string>> SelectedPluginsChanged;

        public ChatMode CurrentMode
        {
            get => _currentMode;
            set
            {
                // Assigning the current value returns early, so ModeChanged fires only on a real
                // change.
                if (_currentMode == value) return;
                _currentMode = value;
                ModeChanged?.Invoke(this, _currentMode);
            }
        }

        // ── Plugin selection ─────────────────────────────────────────────────

        /// <summary>
        /// All available plugins, in the order they were supplied.
        /// </summary>
        public IReadOnlyList<PluginInfo> AvailablePlugins => _availablePlugins;

        /// <summary>
        /// Plugin ids that are currently selected for the next send.
        /// </summary>
        public IReadOnlyCollection<string> SelectedPluginIds => _selectedPluginIds;

        public bool HasAvailablePlugins => _availablePlugins.Count > 0;


        /// <summary>
        /// Replaces the available plugin catalog. Selections that no longer
        /// resolve to a known plugin are silently dropped.
        /// </summary>
        public void SetAvailablePlugins(List<PluginInfo> plugins)
        {
            // A null catalog becomes empty, which then drops every selection because no id remains
            // valid.
            _availablePlugins = plugins ?? new List<PluginInfo>();
            var validIds = new HashSet<string>(
                _availablePlugins.Select(p => p.Id),
                StringComparer.OrdinalIgnoreCase);
            _selectedPluginIds.RemoveWhere(id => !validIds.Contains(id));
        }

        public void SetSelectedPluginIds(HashSet<string> ids)
        {
            // Copies into a fresh case-insensitive set, so the caller's set and its comparer are
            // not kept. Null clears the selection.
            _selectedPluginIds = new HashSet<string>(
                ids ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
        }

        public void SetPluginSelected(string id, bool selected)
        {
            if (string.IsNullOrEmpty(id)) return;
            // HashSet Add and Remove return false when nothing changed, e.g. selecting an id
            // already selected, so no event is raised.
            var changed = selected
                ? _selectedPluginIds.Add(id)
                : _selectedPluginIds.Remove(id);
            if (changed) NotifySelectionChanged();
        }

        public void RemoveSelectedPlugin(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (_selectedPluginIds.Remove(id))
                NotifySelectionChanged();
        }

        public List<PluginInfo> GetSelectedPluginInfos()
        {
            // Results follow catalog order, not selection order, and selected ids missing from the
            // catalog are left out.
            return _availablePlugins.Where(p => _selectedPluginIds.Contains(p.Id)).ToList();
        }

        public IReadOnlyList<string> GetSelectedPluginDisplayNames()
        {
            return GetSelectedPluginInfos().Select(p => p.DisplayName).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        }

        public IReadOnlyList<string> GetSelectedSubPluginDisplayNames()
        {
            // Flattens the sub-plugin names of all selected plugins, treating a null list as empty
            // and dropping blanks. Case-insensitive Distinct keeps the first spelling seen.
            return GetSelectedPluginInfos()
                .SelectMany(p => p.SubPlugins ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void NotifySelectionChanged()
        {
            // Handlers receive a copy, so changing it does not alter the internal selection.
            SelectedPluginsChanged?.Invoke(this, new HashSet<string>(_selectedPluginIds, StringComparer.OrdinalIgnoreCase));
        }

        // ── Slash command history ────────────────────────────────────────────

        public void RecordSlashCommand(string text)
        {
            // Only record slash commands while development logging is enabled.
            if (global::InlineChat.Logging.DevelopmentLogger.IsDevelopmentLoggingEnabled && text != null && text.StartsWith("/"))
            {
                // Reached only when development logging is enabled and the text starts with "/".
                _slashHistory.Add(text);
            }
            else
            {
                // Any send that is not recorded still resets history navigation.
                _slashHistory.ResetNavigation();
            }
        }

        public string HistoryRecallOlder(string draft) => _slashHistory.GetOlder(draft);

        public (string text, bool atCurrentDraft) HistoryRecallNewer()
        {
            var text = _slashHistory.GetNewer();
            // The flag is the negation of IsNavigating after the step, so it turns true once the
            // history reports it has stopped navigating.
            return (text, !_slashHistory.IsNavigating);
        }

        public void HistoryReset() => _slashHistory.ResetNavigation();
    }
}
