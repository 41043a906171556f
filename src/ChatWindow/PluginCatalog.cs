/*
 * Builds the list of third-party plugins shown as chips by reading the category of every component
 * proxy on the Grasshopper component server. Native categories and the plugin's own are skipped,
 * Kangaroo variants collapse into one name, and Ladybug Tools categories are folded into a single
 * grouped entry that lists its members as SubPlugins. Each remaining name gets an id from
 * ToStableId, plus a description, dot colour and deep-support flag from case-insensitive substring
 * lookups. The result is sorted by display name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Eto.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.ChatWindow
{
    public static class PluginCatalog
    {
        /// <summary>
        /// Categories of the built-in components, matched case-insensitively against the trimmed
        /// category.
        /// </summary>
        private static readonly HashSet<string> NativeCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Curve", "Surface", "Mesh", "Vector", "Maths", "Params", "Sets", "Transform",
            "Display", "Intersect", "Rhino", "Scalar", "Complex", "X",
        };

        // The plugin's own categories are not third-party plugins. Exclude them so
        // they can't slip into the plugin chip list.
        private static readonly HashSet<string> SelfCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Ant", "rhino-ant",
        };

        private static readonly HashSet<string> LadybugToolsCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Ladybug", "Honeybee", "Dragonfly", "HB-Energy", "HB-Radiance", "Fairyfly", "Ironbug", "Butterfly",
        };

        private const string LadybugSupportNote =
            "Deep knowledge: Ladybug, Honeybee, HB-Radiance, HB-Energy, Dragonfly, Fairyfly\n" +
            "AI general knowledge: Ironbug, Butterfly";

        private static readonly HashSet<string> KangarooCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Kangaroo", "Kangaroo2",
        };

        /// <summary>
        /// Substrings that set DeepSupport; for example, "Karamba3D" matches "karamba".
        /// </summary>
        private static readonly string[] DeepSupportTokens = new[] { "ladybug", "kangaroo", "karamba" };

        /// <summary>
        /// Checked in array order, and the first substring found wins, so a name containing both
        /// "ladybug" and "honeybee" takes the ladybug entry.
        /// </summary>
        private static readonly (string Token, Color Color)[] KnownColorTokens = new[]
        {
            ("ladybug", Color.FromArgb(255, 152, 0, 255)), ("honeybee", Color.FromArgb(255, 152, 0, 255)), ("dragonfly", Color.FromArgb(255, 152, 0, 255)),
            ("karamba", Color.FromArgb(244, 67, 54, 255)), ("kangaroo", Color.FromArgb(33, 150, 243, 255)), ("wombat", Color.FromArgb(121, 85, 72, 255)),
            ("grasshopper", Color.FromArgb(76, 175, 80, 255)),
        };

        private static readonly Color[] FallbackPalette = new[]
        {
            Color.FromArgb(156, 39, 176, 255), Color.FromArgb(0, 150, 136, 255), Color.FromArgb(255, 193, 7, 255), Color.FromArgb(96, 125, 139, 255),
            Color.FromArgb(63, 81, 181, 255), Color.FromArgb(233, 30, 99, 255), Color.FromArgb(139, 195, 74, 255), Color.FromArgb(255, 87, 34, 255),
        };

        private static readonly Dictionary<string, string> KnownDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ladybug", "Environmental analysis" }, { "honeybee", "Energy & daylight" }, { "dragonfly", "Climate & urban modeling" },
            { "karamba", "Structural analysis" }, { "kangaroo", "Physics & form-finding" }, { "wombat", "Utility tools" },
            { "grasshopper", "Native components" },
        };

        public static List<PluginInfo> GetLoadedPlugins()
        {
            var list = new List<PluginInfo>();
            try
            {
                var server = Instances.ComponentServer;
                if (server == null)
                {
                    DevelopmentLogger.LogWarning("PluginCatalog", "ComponentServer unavailable; returning empty plugin list.", null);
                    return list;
                }

                var proxies = server.ObjectProxies;
                if (proxies == null) return list;

                // Case-insensitive, so "Karamba" and "KARAMBA" count once, and the first spelling
                // seen becomes the display name.
                var firstSeen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var proxy in proxies)
                {
                    if (proxy == null) continue;
                    string category;
                    // A proxy whose descriptor throws is skipped rather than aborting the whole
                    // scan.
                    try { category = proxy.Desc?.Category; }
                    catch { continue; }
                    if (string.IsNullOrWhiteSpace(category)) continue;
                    var trimmed = category.Trim();
                    if (NativeCategories.Contains(trimmed)) continue;
                    if (SelfCategories.Contains(trimmed)) continue;
                    // Both Kangaroo categories map to the single name "Kangaroo2" before
                    // deduplication.
                    if (KangarooCategories.Contains(trimmed)) trimmed = "Kangaroo2";
                    if (firstSeen.ContainsKey(trimmed)) continue;
                    firstSeen[trimmed] = trimmed;
                }

                var ladybugDisplays = new List<string>();
                // The keys are copied with ToList so that entries can be removed while looping.
                foreach (var key in firstSeen.Keys.ToList())
                {
                    if (LadybugToolsCategories.Contains(key))
                    {
                        ladybugDisplays.Add(firstSeen[key]);
                        firstSeen.Remove(key);
                    }
                }

                // A name whose id comes out empty, such as one made only of punctuation, is
                // dropped.
                foreach (var name in firstSeen.Values.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    var id = ToStableId(name);
                    if (string.IsNullOrEmpty(id)) continue;
                    list.Add(new PluginInfo
                    {
                        Id = id,
                        DisplayName = name,
                        Description = ResolveDescription(name),
                        DotColor = ResolveDotColor(name),
                        DeepSupport = IsDeepSupport(name),
                    });
                }

                // Added only when at least one Ladybug Tools category is loaded; its colour comes
                // from the "ladybug" token.
                if (ladybugDisplays.Count > 0)
                {
                    list.Add(new PluginInfo
                    {
                        Id = "ladybug-tools",
                        DisplayName = "Ladybug Tools",
                        Description = "Environmental analysis suite",
                        DotColor = ResolveDotColor("Ladybug"),
                        DeepSupport = true,
                        SupportNote = LadybugSupportNote,
                        SubPlugins = ladybugDisplays.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                    });
                }

                // Sorted again because the grouped entry was appended after the alphabetical pass.
                list = list.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                // On failure, the list built so far is returned, which may be partial and
                // unsorted.
                DevelopmentLogger.LogWarning("PluginCatalog", "Failed to enumerate plugins: " + ex.GetType().Name + ": " + ex.Message, null);
            }
            return list;
        }

        /// <summary>
        /// Lowercases the name, keeps ASCII letters and digits, and turns each run of other
        /// characters into a single dash, skipping leading ones and trimming a trailing one. For
        /// example, "Karamba3D  v2!" becomes "karamba3d-v2" and "HB-Energy" becomes "hb-energy".
        /// </summary>
        private static string ToStableId(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var sb = new StringBuilder(name.Length);
            var lastWasDash = false;
            foreach (var ch in name.Trim().ToLowerInvariant())
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    sb.Append(ch);
                    lastWasDash = false;
                }
                else if (!lastWasDash && sb.Length > 0)
                {
                    sb.Append('-');
                    lastWasDash = true;
                }
            }
            if (lastWasDash) sb.Length--;
            return sb.Length == 0 ? null : sb.ToString();
        }

        private static Color ResolveDotColor(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return FallbackPalette[0];
            var lower = displayName.ToLower(CultureInfo.InvariantCulture);
            foreach (var pair in KnownColorTokens)
                if (lower.Contains(pair.Token)) return pair.Color;
            // When no token matches, a hash of the lowercased name picks a palette slot, so the
            // same name gets the same colour on every run.
            var hash = StableHash(lower);
            return FallbackPalette[hash % FallbackPalette.Length];
        }

        private static bool IsDeepSupport(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return false;
            var lower = displayName.ToLower(CultureInfo.InvariantCulture);
            foreach (var token in DeepSupportTokens)
                if (lower.Contains(token)) return true;
            return false;
        }

        /// <summary>
        /// Falls back to "Third-party plugin" when no known key is a substring of the name.
        /// </summary>
        private static string ResolveDescription(string displayName)
        {
            var lower = displayName.ToLower(CultureInfo.InvariantCulture);
            foreach (var pair in KnownDescriptions)
                if (lower.Contains(pair.Key)) return pair.Value;
            return "Third-party plugin";
        }

        /// <summary>
        /// XORs each UTF-8 byte into the hash and multiplies by the prime with wrap-around. It then
        /// clears the sign bit, so the modulo in ResolveDotColor is never negative.
        /// </summary>
        private static int StableHash(string value)
        {
            const int basis = unchecked((int)2166136261);
            const int prime = 16777619;
            var hash = basis;
            foreach (var b in Encoding.UTF8.GetBytes(value))
            {
                unchecked { hash ^= b; hash *= prime; }
            }
            return hash & int.MaxValue;
        }
    }
}
