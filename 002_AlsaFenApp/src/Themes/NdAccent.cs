/*
 * Turns accent hex strings into brushes in the application's resources and into the Fluent theme
 * palettes. Apply gets a colour for each theme variant from the supplied callback, falling back to
 * Default on an invalid string, and shades it per variant with ForTheme. It writes that colour
 * under the accent keys and TextOn's contrasting colour under the text keys. Resource dictionaries
 * are walked recursively through their merged dictionaries, and brushes are only replaced, never
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace AlsaFen.App.Themes;

/// <summary>
/// Paints the accent colour into every theme dictionary and the Fluent palettes,
/// shaded per theme, with readable text colours on top of it.
/// </summary>
public static class NdAccent
{
    public const string Default = "#35C2A6";

    public static readonly (string Name, string Hex)[] Presets =
    [
        ("Mint", "#35C2A6"),
        ("Cyan", "#03C3D5"),
        ("Blue", "#4F8FE8"),
        ("Violet", "#9B7BFF"),
        ("Pink", "#E86AB8"),
        ("Red", "#FF5A5A"),
        ("Orange", "#FF9A3C"),
        ("Amber", "#FFB000"),
        ("Lime", "#8BD448"),
    ];

    private static readonly string[] AccentKeys =
        ["Nd.Brush.Accent", "Nd.Brush.ControlOn", "Nd.Brush.Range", "Nd.Brush.PotiNeedle", "Nd.Brush.DisplayAccent"];
    private static readonly string[] TextKeys = ["Nd.Brush.OnAccent", "Nd.Brush.ControlOnText"];

    /// <summary>Accepts only "#RRGGBB".</summary>
    public static bool TryParse(string? hex, out Color color)
    {
        color = default;
        // Length 7 plus the leading # rules out short #RGB, #AARRGGBB and named colours before the
        // library parser runs.
        return hex is { Length: 7 } && hex[0] == '#' && Color.TryParse(hex, out color);
    }

    /// <summary>
    /// Rewrites a valid value in upper-case hex, e.g. #35c2a6 becomes #35C2A6; anything invalid or
    /// null becomes Default.
    /// </summary>
    public static string Normalize(string? hex) =>
        TryParse(hex, out var color) ? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : Default;

    /// <summary>Darkened for Light, slightly lifted for Neutral, unchanged otherwise.</summary>
    public static Color ForTheme(Color color, ThemeVariant theme)
    {
        if (theme == ThemeVariant.Light) return Shade(color, -0.25);
        if (theme == NdThemes.Neutral) return Shade(color, 0.06);
        return color;
    }

    /// <summary>Dark text on bright accents, white text on dark ones.</summary>
    public static Color TextOn(Color color)
    {
        static double Channel(byte value)
        {
            var c = value / 255d;
            // Linearises an sRGB channel before weighting, as in the standard relative-luminance
            // formula.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        var luminance = 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
        // Above 0.3 the accent counts as bright: the default mint works out to about 0.55 and gets
        // the near-black text, while pure blue gives only 0.07 and gets white.
        return luminance > 0.3 ? Color.FromRgb(20, 26, 24) : Colors.White;
    }

    private static Color Shade(Color color, double amount)
    {
        // Positive amounts move each channel toward 255 and negative ones scale it toward 0. For
        // example, 53 at +0.06 becomes 53 + 202 × 0.06 = 65.12, rounded to 65, and 194 at -0.25
        // becomes 145.5, which Math.Round takes to the even 146.
        byte Mix(byte value) => (byte)Math.Clamp(
            Math.Round(amount >= 0 ? value + (255 - value) * amount : value * (1 + amount)), 0, 255);

        return Color.FromRgb(Mix(color.R), Mix(color.G), Mix(color.B));
    }

    public static void Apply(Application app, Func<ThemeVariant, string> accentOf, ThemeVariant active)
    {
        Color ColorOf(ThemeVariant theme)
        {
            if (TryParse(accentOf(theme), out var color)) return color;
            TryParse(Default, out color);
            return color;
        }

        foreach (var dictionary in ThemeDictionaries(app.Resources))
        {
            foreach (var (variant, provider) in dictionary.ThemeDictionaries)
            {
                // Skips an entry with no variant and any provider that is not itself a dictionary.
                if (variant is null || provider is not IResourceDictionary themed) continue;
                var color = ForTheme(ColorOf(variant), variant);
                foreach (var key in AccentKeys)
                    SetBrush(themed, key, color);
                foreach (var key in TextKeys)
                    SetBrush(themed, key, TextOn(color));
            }
        }

        foreach (var fluent in app.Styles.OfType<FluentTheme>())
        {
            foreach (var (variant, palette) in fluent.Palettes)
            {
                // Unless Light is active, every palette other than Light takes the active theme's
                // colour. For example, with Cubase active the Dark palette gets Cubase's accent
                // unshaded, while the Light palette keeps the Light accent darkened by ForTheme.
                var source = variant == ThemeVariant.Light || active == ThemeVariant.Light ? variant : active;
                var color = ForTheme(ColorOf(source), variant);
                // Assigning only on a change leaves a palette that already holds this colour
                // untouched.
                if (palette.Accent != color)
                    palette.Accent = color;
            }
        }
    }

    /// <summary>Replaces an existing brush only when its colour differs.</summary>
    private static void SetBrush(IResourceDictionary dictionary, string name, Color color)
    {
        if (dictionary.TryGetValue(name, out var existing)
            && existing is ISolidColorBrush brush && brush.Color == color)
            return;
        // Keys a dictionary does not already define are left out, so each theme dictionary keeps
        // only the accent entries it declares.
        if (dictionary.ContainsKey(name))
            dictionary[name] = new SolidColorBrush(color);
    }

    private static IEnumerable<IResourceDictionary> ThemeDictionaries(IResourceDictionary root)
    {
        // Root first, then each merged dictionary depth-first, so dictionaries merged inside
        // merged ones are reached too.
        yield return root;
        foreach (var merged in root.MergedDictionaries)
        {
            if (merged is not IResourceDictionary dictionary) continue;
            foreach (var nested in ThemeDictionaries(dictionary))
                yield return nested;
        }
    }
}
