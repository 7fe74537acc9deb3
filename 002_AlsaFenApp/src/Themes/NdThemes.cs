using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Themes;

/// <summary>
/// Five themes. Dark, Neutral and Light share the user's accent (darkened for Light,
/// slightly lifted for Neutral); the Cubase and Logic styles carry fixed design accents.
/// </summary>
public static class NdThemes
{
    /// <summary>
    /// Custom variants inherit Dark, so resources they lack resolve from the Dark dictionaries.
    /// </summary>
    public static readonly ThemeVariant Neutral = new("Neutral", ThemeVariant.Dark);
    public static readonly ThemeVariant CubaseStyle = new("CubaseStyle", ThemeVariant.Dark);
    public static readonly ThemeVariant LogicStyle = new("LogicStyle", ThemeVariant.Dark);

    /// <summary>Setting ID → variant.</summary>
    public static ThemeVariant FromSetting(string theme) => theme switch
    {
        "light" => ThemeVariant.Light,
        "dark" => ThemeVariant.Dark,
        "cubase" => CubaseStyle,
        "logic" => LogicStyle,
        _ => Neutral,
    };

    /// <summary>Variant → setting ID.</summary>
    public static string IdOf(ThemeVariant theme)
    {
        if (theme == CubaseStyle) return "cubase";
        if (theme == LogicStyle) return "logic";
        if (theme == ThemeVariant.Light) return "light";
        if (theme == Neutral) return "neutral";
        return "dark";
    }

    /// <summary>Fixed design accents of the Cubase and Logic styles.</summary>
    public static string? OwnAccent(string theme) => theme switch
    {
        "cubase" => "#2DB2E8",
        "logic" => "#4A9BFF",
        _ => null,
    };

    /// <summary>The accent that actually paints this theme: a stored per-theme colour,
    /// else the theme's fixed design accent, else the shared default.</summary>
    public static string AccentFor(AppSettings settings, string theme)
    {
        var own = OwnAccent(theme);
        // Shared-accent themes ignore ThemeAccentColors and all use the single AccentColor.
        if (own is null) return NdAccent.Normalize(settings.AccentColor);
        // A stored override that does not parse as "#RRGGBB" is ignored and the design accent is
        // used.
        return settings.ThemeAccentColors.TryGetValue(theme, out var stored)
            && NdAccent.TryParse(stored, out _) ? NdAccent.Normalize(stored) : own;
    }

    /// <summary>Record a change to the CURRENT theme. Fixed-accent themes do not
    /// overwrite their design; reset removes the stored override.</summary>
    public static void SetAccent(AppSettings settings, string? hex)
    {
        if (OwnAccent(settings.Theme) is null)
        {
            // Null resets the shared accent to the default mint rather than clearing it.
            settings.AccentColor = hex ?? NdAccent.Default;
            return;
        }
        // Null removes the override, so AccentFor falls back to the theme's design accent.
        if (hex is null) settings.ThemeAccentColors.Remove(settings.Theme);
        else settings.ThemeAccentColors[settings.Theme] = hex;
    }

    // Registry order keeps settings/menu order stable; the labels (in that order)
    // are shown verbatim.
    public static readonly string[] Names = ["dark", "neutral", "light", "cubase", "logic"];
    public static readonly string[] Labels = ["Dark", "Neutral", "Light", "Cubase Style", "Logic Style"];

    /// <summary>
    /// Redraw a whole window+descendants on a theme switch so every custom-drawn
    /// visual repaints with the new palette.
    /// </summary>
    public static void RedrawWindowsOnChange()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            // Removing before adding keeps one handler per window even if the opened event fires
            // again.
            window.ActualThemeVariantChanged -= Redraw;
            window.ActualThemeVariantChanged += Redraw;
        });
    }

    private static void Redraw(object? sender, System.EventArgs e)
    {
        if (sender is not Visual visual) return;
        visual.InvalidateVisual();
        foreach (var descendant in visual.GetVisualDescendants())
            descendant.InvalidateVisual();
    }
}
