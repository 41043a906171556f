/*
 * Keeps one process-wide theme state: a preferred mode of System, Light or Dark, loaded from the
 * "theme" section of AntStateStore, and a palette built from that mode. System mode is resolved by
 * reading the Windows "AppsUseLightTheme" registry value; on other platforms it resolves to Light.
 * Toggle and SetMode change the mode, rebuild the palette, save the preference and then raise
 * ThemeChanged, so handlers already see the new Colors. Errors while reading the registry or the
 * store, or while saving, are logged as warnings and replaced by defaults instead of being thrown.
 * Colors is fixed when it is resolved, while IsDark reads the system setting again on every call.
 */
using System;
using Microsoft.Win32;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Utils;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Singleton theme manager. Detects the OS dark/light mode and provides
    /// resolved color palettes. Persists the user's preference (System/Light/Dark).
    /// </summary>
    public sealed class ChatThemeManager
    {
        /// <summary>
        /// Built once, when the type is initialized, by running the private constructor, so the
        /// preference is loaded at that point.
        /// </summary>
        private static readonly ChatThemeManager _instance = new ChatThemeManager();

        /// <summary>
        /// Persisted shape of the theme section.
        /// </summary>
        private sealed class ThemePreference
        {
            /// <summary>
            /// Stores the enum name, for example "Dark". LoadPreference parses it back
            /// case-sensitively, so "dark" would fall back to System.
            /// </summary>
            public string Mode { get; set; }
        }

        public static ChatThemeManager Instance => _instance;

        /// <summary>
        /// Raised only after _mode, _currentColors and the saved preference have all been updated.
        /// </summary>
        public event EventHandler ThemeChanged;

        /// <summary>
        /// The chosen mode, which may be System; it is not always the mode actually shown.
        /// </summary>
        private ThemeMode _mode;
        /// <summary>
        /// Replaced with a new instance on every change, so a reference taken earlier keeps the old
        /// colours.
        /// </summary>
        private ChatThemeColors _currentColors;

        /// <summary>
        /// The preference has to be loaded before ResolveColors runs, because ResolveColors reads
        /// _mode.
        /// </summary>
        private ChatThemeManager()
        {
            _mode = LoadPreference();
            _currentColors = ResolveColors();
        }

        public ChatThemeColors Colors => _currentColors;
        public ThemeMode Mode => _mode;

        /// <summary>
        /// True when the effective (resolved) mode is Dark.
        /// </summary>
        public bool IsDark => ResolveEffectiveMode() == ThemeMode.Dark;

        /// <summary>
        /// Toggles between Light and Dark, clearing the System override.
        /// </summary>
        public void Toggle()
        {
            // Decides from the effective mode, so System with the OS set to dark becomes Light.
            // The result is always an explicit Light or Dark, and System is left behind.
            _mode = IsDark ? ThemeMode.Light : ThemeMode.Dark;
            _currentColors = ResolveColors();
            // Saving comes before the event, so a handler that reads the stored preference sees
            // the new value.
            SavePreference();
            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the theme mode explicitly (System, Light, or Dark) and persists the choice.
        /// </summary>
        public void SetMode(ThemeMode mode)
        {
            // Returns without saving or raising an event when the mode is unchanged.
            // SetMode(System) while already on System therefore does not re-read the OS setting
            // either.
            if (_mode == mode) return;
            _mode = mode;
            _currentColors = ResolveColors();
            SavePreference();
            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---- Private helpers ----

        private ChatThemeColors ResolveColors()
        {
            var effective = ResolveEffectiveMode();
            // Only Dark picks the dark palette; every other effective mode gets the light one.
            return effective == ThemeMode.Dark ? CreateDarkTheme() : CreateLightTheme();
        }

        private ThemeMode ResolveEffectiveMode()
        {
            // System is the only mode that needs the OS to decide; Light and Dark are returned as
            // they are.
            if (_mode == ThemeMode.System)
            {
                return DetectSystemTheme();
            }
            return _mode;
        }

        /// <summary>
        /// Returns only Light or Dark, never System, so callers can compare the result directly
        /// against ThemeMode.Dark.
        /// </summary>
        private static ThemeMode DetectSystemTheme()
        {
            if (PlatformHelper.IsWindows)
            {
                try
                {
                    // OpenSubKey returns null when the key does not exist, and that case falls
                    // through to the Light default below.
                    using (var key = Registry.CurrentUser.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    {
                        if (key != null)
                        {
                            var val = key.GetValue("AppsUseLightTheme");
                            // The value must come back as an int, as a DWORD does; a missing value
                            // or any other type also falls through to Light.
                            if (val is int intVal)
                            {
                                // 0 means the apps use the dark theme, so it maps to Dark; any
                                // other number, such as 1, maps to Light.
                                return intVal == 0 ? ThemeMode.Dark : ThemeMode.Light;
                            }
                        }
                    }
                }
                catch (Exception ex) { DevelopmentLogger.LogWarning("ChatThemeManager", "Could not read system theme: " + ex.Message); }
                // Reached when the key or value is missing, the value is not an int, or an
                // exception was caught and logged.
                return ThemeMode.Light; // default to light on Windows if registry unavailable
            }

            // On platforms other than Windows, System mode always resolves to Light.
            return ThemeMode.Light;
        }

        private static ThemeMode LoadPreference()
        {
            try
            {
                var section = AntStateStore.GetSection<ThemePreference>("theme");
                // The { } pattern both checks that Mode is not null and binds it; a section that
                // is missing or empty, or a name that does not match exactly, skips the return.
                if (section?.Mode is { } modeStr && Enum.TryParse<ThemeMode>(modeStr, out var mode))
                {
                    return mode;
                }
            }
            catch (Exception ex) { DevelopmentLogger.LogWarning("ChatThemeManager", "Could not load theme preference: " + ex.Message); }
            // Missing, unreadable or unknown preferences all start the window in System mode.
            return ThemeMode.System;
        }

        private void SavePreference()
        {
            try
            {
                // Writes the enum name, such as "Light", in the same shape that LoadPreference
                // reads back.
                AntStateStore.SetSection("theme", new ThemePreference
                {
                    Mode = _mode.ToString()
                });
            }
            catch (Exception ex) { DevelopmentLogger.LogWarning("ChatThemeManager", "Could not save theme preference: " + ex.Message); }
        }

        // ---- Theme definitions ----

        private static ChatThemeColors CreateLightTheme()
        {
            // Returns a new object on every call, so callers never share the palette they receive
            // with an earlier one. The code-block colours stay dark even in this light palette.
            return new ChatThemeColors
            {
                // Window chrome & panels
                FormBackground = Eto.Drawing.Colors.White,
                PanelBackground = Eto.Drawing.Colors.White,
                HeaderBackground = Eto.Drawing.Colors.White,
                InputBackground = Eto.Drawing.Color.FromArgb(245, 245, 245),
                BorderColor = Eto.Drawing.Color.FromArgb(200, 200, 200),
                SeparatorColor = Eto.Drawing.Color.FromArgb(230, 230, 230),

                // Text
                PrimaryText = Eto.Drawing.Colors.Black,
                SecondaryText = Eto.Drawing.Color.FromArgb(80, 80, 80),
                PlaceholderText = Eto.Drawing.Colors.Gray,
                InputText = Eto.Drawing.Colors.Black,
                ContextBannerText = Eto.Drawing.Color.FromArgb(140, 140, 140),

                // Icon buttons
                IconIdle = Eto.Drawing.Color.FromArgb(140, 140, 140),
                IconHover = Eto.Drawing.Color.FromArgb(60, 60, 60),
                IconHoverBackground = Eto.Drawing.Color.FromArgb(230, 230, 230),

                // Accent / primary
                AccentPrimary = Eto.Drawing.Color.FromArgb(4, 152, 118),
                AccentPrimaryHover = Eto.Drawing.Color.FromArgb(3, 130, 101),
                AccentText = Eto.Drawing.Colors.White,
                BorderFocused = Eto.Drawing.Color.FromArgb(4, 152, 118),

                // Mode pill
                ModeInactiveBackground = Eto.Drawing.Color.FromArgb(224, 224, 224),
                ModeInactiveText = Eto.Drawing.Color.FromArgb(80, 80, 80),

                // Bubbles
                UserBubble = Eto.Drawing.Color.FromArgb(224, 245, 239),
                AssistantBubble = Eto.Drawing.Color.FromArgb(245, 245, 245),
                SystemBubble = Eto.Drawing.Color.FromArgb(240, 240, 240),
                ErrorBubble = Eto.Drawing.Color.FromArgb(255, 235, 238),
                ErrorText = Eto.Drawing.Color.FromArgb(180, 30, 30),

                // Warning
                WarningBubble = Eto.Drawing.Color.FromArgb(255, 244, 214),
                WarningText = Eto.Drawing.Color.FromArgb(140, 90, 0),
                ModeIndicatorText = Eto.Drawing.Color.FromArgb(100, 100, 100),

                // Code block
                CodeBlockBackground = Eto.Drawing.Color.FromArgb(30, 30, 30),
                CodeBlockForeground = Eto.Drawing.Color.FromArgb(212, 212, 212),
                CodeLanguageBackground = Eto.Drawing.Color.FromArgb(40, 40, 40),
                CodeLanguageText = Eto.Drawing.Color.FromArgb(150, 150, 150),

                // Inline code
                InlineCodeForeground = Eto.Drawing.Color.FromArgb(4, 152, 118), // strong teal — readable on light bubble

                // Build status
                LoadingDotColor = Eto.Drawing.Color.FromArgb(120, 120, 120),
                SuccessText = Eto.Drawing.Color.FromArgb(34, 139, 34),

                // Status badges
                BadgeGreen = Eto.Drawing.Color.FromArgb(76, 175, 80),
                BadgeOrange = Eto.Drawing.Color.FromArgb(255, 152, 0),
                BadgeRed = Eto.Drawing.Color.FromArgb(244, 67, 54),
                BadgeText = Eto.Drawing.Colors.White,

                // Disabled controls
                DisabledBackground = Eto.Drawing.Color.FromArgb(200, 200, 200),
                DisabledText = Eto.Drawing.Color.FromArgb(150, 150, 150),

                // Secondary/neutral buttons
                SecondaryButtonBackground = Eto.Drawing.Color.FromArgb(224, 224, 224),
                SecondaryButtonHoverBackground = Eto.Drawing.Color.FromArgb(200, 200, 200),
                SecondaryButtonText = Eto.Drawing.Color.FromArgb(80, 80, 80),

                // Send button disabled
                SendDisabledBackground = Eto.Drawing.Color.FromArgb(200, 200, 200),

                // Inline revert affordance
                RevertLabelColor = Eto.Drawing.Color.FromArgb(60, 60, 60),
                RevertLabelHoverColor = Eto.Drawing.Color.FromArgb(0, 0, 0),
                RevertSeparatorOpacity = 0.9,
            };
        }

        private static ChatThemeColors CreateDarkTheme()
        {
            // Keeps the same teal accent as the light palette but uses a brighter hover,
            // (5,175,136), where the light palette darkens it.
            return new ChatThemeColors
            {
                // Window chrome & panels — deep neutral greys
                FormBackground = Eto.Drawing.Color.FromArgb(30, 30, 30),
                PanelBackground = Eto.Drawing.Color.FromArgb(30, 30, 30),
                HeaderBackground = Eto.Drawing.Color.FromArgb(35, 35, 35),
                InputBackground = Eto.Drawing.Color.FromArgb(40, 40, 40),
                BorderColor = Eto.Drawing.Color.FromArgb(55, 55, 55),
                SeparatorColor = Eto.Drawing.Color.FromArgb(50, 50, 50),

                // Text — soft whites, never pure white
                PrimaryText = Eto.Drawing.Color.FromArgb(230, 230, 230),
                SecondaryText = Eto.Drawing.Color.FromArgb(160, 160, 160),
                PlaceholderText = Eto.Drawing.Color.FromArgb(100, 100, 100),
                InputText = Eto.Drawing.Color.FromArgb(220, 220, 220),
                ContextBannerText = Eto.Drawing.Color.FromArgb(120, 120, 120),

                // Icon buttons
                IconIdle = Eto.Drawing.Color.FromArgb(140, 140, 140),
                IconHover = Eto.Drawing.Color.FromArgb(220, 220, 220),
                IconHoverBackground = Eto.Drawing.Color.FromArgb(55, 55, 55),

                // Accent / primary
                AccentPrimary = Eto.Drawing.Color.FromArgb(4, 152, 118),
                AccentPrimaryHover = Eto.Drawing.Color.FromArgb(5, 175, 136),
                AccentText = Eto.Drawing.Colors.White,
                BorderFocused = Eto.Drawing.Color.FromArgb(4, 152, 118),

                // Mode pill
                ModeInactiveBackground = Eto.Drawing.Color.FromArgb(50, 50, 50),
                ModeInactiveText = Eto.Drawing.Color.FromArgb(160, 160, 160),

                // Bubbles
                UserBubble = Eto.Drawing.Color.FromArgb(20, 60, 48),
                AssistantBubble = Eto.Drawing.Color.FromArgb(42, 42, 42),
                SystemBubble = Eto.Drawing.Color.FromArgb(38, 38, 38),
                ErrorBubble = Eto.Drawing.Color.FromArgb(60, 25, 25),
                ErrorText = Eto.Drawing.Color.FromArgb(255, 120, 120),

                // Warning
                WarningBubble = Eto.Drawing.Color.FromArgb(58, 47, 20),
                WarningText = Eto.Drawing.Color.FromArgb(240, 200, 120),
                ModeIndicatorText = Eto.Drawing.Color.FromArgb(140, 140, 140),

                // Code block — greys, not blues
                CodeBlockBackground = Eto.Drawing.Color.FromArgb(22, 22, 22),
                CodeBlockForeground = Eto.Drawing.Color.FromArgb(212, 212, 212),
                CodeLanguageBackground = Eto.Drawing.Color.FromArgb(28, 28, 28),
                CodeLanguageText = Eto.Drawing.Color.FromArgb(130, 130, 130),

                // Inline code
                InlineCodeForeground = Eto.Drawing.Color.FromArgb(86, 182, 194), // muted teal — readable on dark bubble

                // Build status
                LoadingDotColor = Eto.Drawing.Color.FromArgb(140, 140, 140),
                SuccessText = Eto.Drawing.Color.FromArgb(80, 200, 80),

                // Status badges
                BadgeGreen = Eto.Drawing.Color.FromArgb(76, 175, 80),
                BadgeOrange = Eto.Drawing.Color.FromArgb(255, 152, 0),
                BadgeRed = Eto.Drawing.Color.FromArgb(244, 67, 54),
                BadgeText = Eto.Drawing.Colors.White,

                // Disabled controls
                DisabledBackground = Eto.Drawing.Color.FromArgb(50, 50, 50),
                DisabledText = Eto.Drawing.Color.FromArgb(90, 90, 90),

                // Secondary/neutral buttons
                SecondaryButtonBackground = Eto.Drawing.Color.FromArgb(55, 55, 55),
                SecondaryButtonHoverBackground = Eto.Drawing.Color.FromArgb(65, 65, 65),
                SecondaryButtonText = Eto.Drawing.Color.FromArgb(180, 180, 180),

                // Send button disabled
                SendDisabledBackground = Eto.Drawing.Color.FromArgb(50, 50, 50),

                // Inline revert affordance
                RevertLabelColor = Eto.Drawing.Color.FromArgb(200, 200, 200),
                RevertLabelHoverColor = Eto.Drawing.Color.FromArgb(245, 245, 245),
                RevertSeparatorOpacity = 0.85,
            };
        }
    }
}
