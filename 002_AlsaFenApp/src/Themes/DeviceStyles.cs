/*
 * Switches between the normal and the bold device look from the app settings and pushes the result
 * into application resources. In bold mode every theme gets the fixed white accent instead of its
 * own accent. Apply repaints the accents through NdAccent and stores the bold flag as a resource
 * that controls read back with IsBold(Control). It then invalidates every visual in the open
 * desktop windows so custom-drawn controls repaint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.VisualTree;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Themes;

public static class DeviceStyles
{
    public const string BoldKey = "Nd.Device.Bold";
    public const string BoldFillKey = "Nd.Brush.BoldFill";
    public const string WhiteAccent = "#ECEAE5";

    /// <summary>Physical controls paint in near-black with white accents in bold mode.</summary>
    public static readonly Color Ink = Color.Parse("#151515");
    public static readonly Color Disc = Color.Parse("#F4F2EE");

    public static bool IsBold(AppSettings settings) => settings.DeviceStyle == "bold";

    public static string Accent(AppSettings settings, string theme) =>
        IsBold(settings) ? WhiteAccent : NdThemes.AccentFor(settings, theme);

    public static void Apply(Application app, AppSettings settings)
    {
        NdAccent.Apply(app, theme => Accent(settings, NdThemes.IdOf(theme)),
            NdThemes.FromSetting(settings.Theme));
        var bold = IsBold(settings);
        // The flag is written only when it is missing or differs, so reapplying unchanged settings
        // leaves the resource alone.
        if (!app.Resources.TryGetValue(BoldKey, out var current) || !Equals(current, bold))
            app.Resources[BoldKey] = bold;
        // TryAdd keeps any brush already stored under this key, so only the first Apply puts the
        // grey fill in place.
        app.Resources.TryAdd(BoldFillKey,
            new ImmutableSolidColorBrush(Color.Parse("#8F8C86")));

        if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            foreach (var window in desktop.Windows)
            {
                foreach (var visual in window.GetVisualDescendants())
                    visual.InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// Resolves through the control's resource lookup; true only when the value found is a boolean
    /// true, false when the key is absent.
    /// </summary>
    public static bool IsBold(Control control) =>
        control.TryFindResource(BoldKey, out var value) && value is true;
}
