/*
 * Holds five named colour palettes and writes the chosen one, in light or dark form, into the WPF
 * application's resource dictionary. ApplyTheme sets the primary and background colours from the
 * palette, then a fixed set of neutral surface, text, border and card-tint colours that depend
 * only on dark mode. It then creates a new SolidColorBrush for every colour key, so brush
 * resources follow the new colours. Only after all resources are written does it record
 * CurrentTheme and DarkMode and raise ThemeChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace MelreRix.Services
{
    public static class ThemeManager
    {
        /// <summary>
        /// Raised only after a successful apply, once the resources and the CurrentTheme and
        /// DarkMode properties already hold the new values; an unknown key raises nothing.
        /// </summary>
        public static event Action ThemeChanged;

        /// <summary>
        /// The keys are the strings ApplyTheme accepts. The dictionary is created without a
        /// comparer, so lookup is case-sensitive and "Blue" matches nothing.
        /// </summary>
        public static readonly Dictionary<string, ThemeColors> Themes = new()
        {
            ["pink"] = new ThemeColors("#E0447C", "#EC6C9B", "#C23867", "#FBF8F4", "#FF6B9D", "#FF8FB1", "#E55A88", "樱花粉"),
            ["blue"] = new ThemeColors("#4E7FB0", "#739FCA", "#3F6B96", "#F6F5F1", "#6FA8DC", "#8FBDE6", "#5C97CC", "天空蓝"),
            ["green"] = new ThemeColors("#3E9E5F", "#6BBB87", "#338550", "#F7F6F0", "#4ADE80", "#70E899", "#3BC96D", "薄荷绿"),
            ["purple"] = new ThemeColors("#8D74D9", "#AB97E6", "#7560C4", "#F8F6F3", "#A78BFA", "#BFA8FF", "#9478E8", "梦幻紫"),
            ["orange"] = new ThemeColors("#D9663F", "#E68B6B", "#BD5533", "#FAF6F1", "#FF8570", "#FF9C8A", "#EE6E58", "活力橙"),
        };

        /// <summary>
        /// Reports "pink" from startup even though no resources are written until ApplyTheme runs.
        /// </summary>
        public static string CurrentTheme { get; private set; } = "pink";
        public static bool DarkMode { get; private set; }

        public static void ApplyTheme(string themeKey)
        {
            // Changes the palette while keeping the current light or dark setting.
            ApplyTheme(themeKey, DarkMode);
        }

        public static void ApplyTheme(string themeKey, bool darkMode)
        {
            // An unknown key returns silently, leaving resources, properties and the event
            // untouched; a null key makes TryGetValue throw ArgumentNullException.
            if (!Themes.TryGetValue(themeKey, out var theme)) return;

            var resources = Application.Current.Resources;
            resources["PrimaryColor"] = ParseHex(darkMode ? theme.DarkPrimary : theme.Primary);
            resources["PrimaryLightColor"] = ParseHex(darkMode ? theme.DarkPrimaryLight : theme.PrimaryLight);
            resources["PrimaryDarkColor"] = ParseHex(darkMode ? theme.DarkPrimaryDark : theme.PrimaryDark);
            // In dark mode every palette shares the same background; light mode uses the palette's
            // own background.
            resources["BackgroundColor"] = ParseHex(darkMode ? "#17130F" : theme.Background);

            // These neutral colours are identical for all five palettes and depend only on dark
            // mode.
            if (darkMode)
            {
                SetColor(resources, "SurfaceColor", "#211C17");
                SetColor(resources, "SurfaceSecondaryColor", "#1F1A15");
                SetColor(resources, "TextPrimaryColor", "#F2ECE3");
                SetColor(resources, "TextSecondaryColor", "#C9BEB0");
                SetColor(resources, "TextMutedColor", "#A89B8C");
                SetColor(resources, "BorderColor", "#322B23");
                SetColor(resources, "BorderColorLight", "#2A241D");
                SetColor(resources, "LogEntryBgColor", "#262019");
                SetColor(resources, "CardTintPinkColor", "#2E2123");
                SetColor(resources, "CardTintBlueColor", "#21242A");
                SetColor(resources, "CardTintColor", "#292420");
                SetColor(resources, "CardTintGreenColor", "#212A22");
                SetColor(resources, "CardTintPurpleColor", "#272231");
                SetColor(resources, "CardTintLavenderColor", "#2A2331");
                SetColor(resources, "CardTintOrangeColor", "#2C231D");
                SetColor(resources, "CardTintMintColor", "#212A26");
                SetColor(resources, "TextChromeColor", "#9C8F81");
                SetColor(resources, "TextChromeMutedColor", "#6E6357");
                SetColor(resources, "TextCloseColor", "#8A7E71");
            }
            else
            {
                SetColor(resources, "SurfaceColor", "#FFFFFF");
                SetColor(resources, "SurfaceSecondaryColor", "#FAF7F2");
                SetColor(resources, "TextPrimaryColor", "#1C1712");
                SetColor(resources, "TextSecondaryColor", "#6E6357");
                SetColor(resources, "TextMutedColor", "#9A8D80");
                SetColor(resources, "BorderColor", "#E9E1D7");
                SetColor(resources, "BorderColorLight", "#F0EAE1");
                SetColor(resources, "LogEntryBgColor", "#F4EFE8");
                SetColor(resources, "CardTintPinkColor", "#FBF3F1");
                SetColor(resources, "CardTintBlueColor", "#F0F2F4");
                SetColor(resources, "CardTintColor", "#F6F1E9");
                SetColor(resources, "CardTintGreenColor", "#EFF3EC");
                SetColor(resources, "CardTintPurpleColor", "#F3F0F8");
                SetColor(resources, "CardTintLavenderColor", "#F5F0F8");
                SetColor(resources, "CardTintOrangeColor", "#F8F1E9");
                SetColor(resources, "CardTintMintColor", "#EDF3EF");
                SetColor(resources, "TextChromeColor", "#8A7E71");
                SetColor(resources, "TextChromeMutedColor", "#A89B8C");
                SetColor(resources, "TextCloseColor", "#9A8D80");
            }

            // Pairs each colour key with its brush key; a colour key set above but missing here
            // gets no brush.
            var colorBrushMap = new[]
            {
                ("PrimaryColor", "PrimaryBrush"), ("PrimaryLightColor", "PrimaryLightBrush"),
                ("PrimaryDarkColor", "PrimaryDarkBrush"), ("BackgroundColor", "BackgroundBrush"),
                ("SurfaceColor", "SurfaceBrush"), ("SurfaceSecondaryColor", "SurfaceSecondaryBrush"),
                ("TextPrimaryColor", "TextPrimaryBrush"), ("TextSecondaryColor", "TextSecondaryBrush"),
                ("TextMutedColor", "TextMutedBrush"), ("BorderColor", "BorderBrush"),
                ("BorderColorLight", "BorderLightBrush"), ("LogEntryBgColor", "LogEntryBgBrush"),
                ("CardTintPinkColor", "CardTintPinkBrush"), ("CardTintBlueColor", "CardTintBlueBrush"),
                ("CardTintColor", "CardTintBrush"), ("CardTintGreenColor", "CardTintGreenBrush"),
                ("CardTintPurpleColor", "CardTintPurpleBrush"), ("CardTintLavenderColor", "CardTintLavenderBrush"),
                ("CardTintOrangeColor", "CardTintOrangeBrush"), ("CardTintMintColor", "CardTintMintBrush"),
                ("TextChromeColor", "TextChromeBrush"), ("TextChromeMutedColor", "TextChromeMutedBrush"),
                ("TextCloseColor", "TextCloseBrush")
            };
            foreach (var (colorKey, brushKey) in colorBrushMap)
            {
                // The type check skips any key that is missing or does not hold a Color. Each pass
                // stores a new brush instance, so DynamicResource references pick up the change.
                if (resources[colorKey] is Color c)
                    resources[brushKey] = new SolidColorBrush(c);
            }

            // State is updated after the resources so ThemeChanged handlers read values that match
            // what is displayed.
            DarkMode = darkMode;
            CurrentTheme = themeKey;
            ThemeChanged?.Invoke();
        }

        private static void SetColor(ResourceDictionary resources, string key, string hex)
        {
            resources[key] = ParseHex(hex);
        }

        /// <summary>
        /// Uses the first six hex digits after any leading '#' and always returns an opaque colour.
        /// "#E0447C" gives red 224, green 68, blue 124. A string with fewer than six digits throws.
        /// </summary>
        private static Color ParseHex(string hex)
        {
            hex = hex.TrimStart('#');
            byte r = Convert.ToByte(hex[..2], 16);
            byte g = Convert.ToByte(hex[2..4], 16);
            byte b = Convert.ToByte(hex[4..6], 16);
            return Color.FromRgb(r, g, b);
        }
    }
}
