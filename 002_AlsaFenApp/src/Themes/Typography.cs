using Avalonia.Media;

namespace AlsaFen.App.Themes;

/// <summary>
/// One type scale: font sizes by role, the regular and semibold typefaces, and the
/// monospace family.
/// </summary>
public static class Typography
{
    /// <summary>
    /// Sizes are device-independent pixels, ordered from smallest role to largest.
    /// </summary>
    public const double Caption = 9, Small = 10, Body = 11, Title = 12, Header = 14,
                        Display = 17, Hero = 20, Readout = 26, Brand = 34;

    public static readonly Typeface Regular = new(FontFamily.Default, weight: FontWeight.Normal);
    public static readonly Typeface SemiBold = new(FontFamily.Default, weight: FontWeight.SemiBold);
    /// <summary>
    /// A comma list lets the platform pick the first installed face, ending with the generic
    /// monospace.
    /// </summary>
    public static readonly FontFamily Mono = new("Menlo, Consolas, monospace");
}
