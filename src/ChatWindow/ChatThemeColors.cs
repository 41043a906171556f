/*
 * Holds one complete colour palette for the chat window, grouped by the part of the UI it paints.
 * ChatThemeManager fills it with one of two fixed sets, light or dark, and hands it out through
 * its Colors property. The HTML builder turns each colour into "#RRGGBB" text with ColorToHex,
 * which keeps only the red, green and blue bytes, so any alpha channel is dropped. Every setter is
 * public, so code holding the shared instance can change colours that later readers will see.
 */
namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// All theme color properties. Properties organized by UI section for clarity.
    /// </summary>
    public class ChatThemeColors
    {
        // -- Window chrome & panels --
        public Eto.Drawing.Color FormBackground { get; set; }
        /// <summary>
        /// Set to the same value as FormBackground in both palettes: white in light, (30,30,30) in
        /// dark.
        /// </summary>
        public Eto.Drawing.Color PanelBackground { get; set; }
        public Eto.Drawing.Color HeaderBackground { get; set; }
        public Eto.Drawing.Color InputBackground { get; set; }
        public Eto.Drawing.Color BorderColor { get; set; }
        public Eto.Drawing.Color SeparatorColor { get; set; }

        // -- Text --
        public Eto.Drawing.Color PrimaryText { get; set; }
        public Eto.Drawing.Color SecondaryText { get; set; }
        public Eto.Drawing.Color PlaceholderText { get; set; }
        public Eto.Drawing.Color InputText { get; set; }
        public Eto.Drawing.Color ContextBannerText { get; set; }

        // -- Icon buttons --
        public Eto.Drawing.Color IconIdle { get; set; }
        public Eto.Drawing.Color IconHover { get; set; }
        /// <summary>
        /// In the light palette this matches SeparatorColor (230); in the dark palette it matches
        /// BorderColor (55).
        /// </summary>
        public Eto.Drawing.Color IconHoverBackground { get; set; }

        // -- Accent / primary button --
        public Eto.Drawing.Color AccentPrimary { get; set; }
        public Eto.Drawing.Color AccentPrimaryHover { get; set; }
        public Eto.Drawing.Color AccentText { get; set; }
        /// <summary>
        /// Both palettes use the same teal here as AccentPrimary, (4,152,118).
        /// </summary>
        public Eto.Drawing.Color BorderFocused { get; set; }

        // -- Mode pill --
        public Eto.Drawing.Color ModeInactiveBackground { get; set; }
        public Eto.Drawing.Color ModeInactiveText { get; set; }

        // -- Message bubbles --
        public Eto.Drawing.Color UserBubble { get; set; }
        /// <summary>
        /// Also the base of the inline-code background: ComputeInlineCodeBg moves each channel 12%
        /// toward InlineCodeForeground and truncates, so in the light palette 245 + (4 − 245) ×
        /// 0.12 = 216.08 gives 216, and the full result is #D8E9E5.
        /// </summary>
        public Eto.Drawing.Color AssistantBubble { get; set; }
        public Eto.Drawing.Color SystemBubble { get; set; }
        public Eto.Drawing.Color ErrorBubble { get; set; }
        public Eto.Drawing.Color ErrorText { get; set; }
        public Eto.Drawing.Color WarningBubble { get; set; }
        public Eto.Drawing.Color WarningText { get; set; }
        public Eto.Drawing.Color ModeIndicatorText { get; set; }

        // -- Code block --
        public Eto.Drawing.Color CodeBlockBackground { get; set; }
        /// <summary>
        /// The same (212,212,212) grey in both palettes, because code blocks keep a dark background
        /// even in the light theme.
        /// </summary>
        public Eto.Drawing.Color CodeBlockForeground { get; set; }
        public Eto.Drawing.Color CodeLanguageBackground { get; set; }
        public Eto.Drawing.Color CodeLanguageText { get; set; }

        // -- Inline code (single backticks) --
        public Eto.Drawing.Color InlineCodeForeground { get; set; }

        // -- Build status --
        public Eto.Drawing.Color SuccessText { get; set; }
        public Eto.Drawing.Color LoadingDotColor { get; set; }

        // -- Density / status badges --
        public Eto.Drawing.Color BadgeGreen { get; set; }
        public Eto.Drawing.Color BadgeOrange { get; set; }
        public Eto.Drawing.Color BadgeRed { get; set; }
        /// <summary>
        /// The badge colours are the same in both palettes; only the backgrounds around them
        /// change.
        /// </summary>
        public Eto.Drawing.Color BadgeText { get; set; }

        // -- Disabled controls --
        public Eto.Drawing.Color DisabledBackground { get; set; }
        public Eto.Drawing.Color DisabledText { get; set; }

        // -- Secondary/neutral buttons --
        public Eto.Drawing.Color SecondaryButtonBackground { get; set; }
        public Eto.Drawing.Color SecondaryButtonHoverBackground { get; set; }
        public Eto.Drawing.Color SecondaryButtonText { get; set; }

        // -- Send button (disabled) --
        public Eto.Drawing.Color SendDisabledBackground { get; set; }

        // -- Inline revert affordance --
        public Eto.Drawing.Color RevertLabelColor { get; set; }
        public Eto.Drawing.Color RevertLabelHoverColor { get; set; }
        /// <summary>
        /// A fraction rather than a colour, so ColorToHex does not apply to it; it is 0.9 in the
        /// light palette and 0.85 in the dark one.
        /// </summary>
        public double RevertSeparatorOpacity { get; set; }
    }
}
