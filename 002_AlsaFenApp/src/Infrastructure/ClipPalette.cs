/*
 * Builds a cached set of colors, brushes and a border pen for drawing a clip from one user-chosen
 * color. The constructor fits the body first and derives every other role from it, checking each
 * against the relative-luminance contrast ratio. For keeps one palette per color and empties the
 * whole cache once it reaches the limit.
 */
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace AlsaFen.App.Infrastructure;

/// <summary>
/// Clip colors are user data, not theme hues. This fits every clip role into
/// the generated body so saturated/light colors, waveform and track
/// headers stay readable from pure blue-black through white.
/// </summary>
public sealed class ClipPalette
{
    /// <summary>
    /// With white text, a 2.8 ratio caps body luminance at 1.05 / 2.8 - 0.05 = 0.325; the 4.5
    /// header ratio caps it at about 0.183.
    /// </summary>
    public const double MinWhiteOnBody = 2.8;
    public const double MinWaveOnBody = 2.7;
    public const double MinTitleOnHeader = 4.5;

    private const double MinBodyLuminance = 0.025;
    private const double LightestBaseWave = 0.66;
    private const double HeaderShade = 0.92;
    private const double BorderShade = 0.62;
    private const double CenterLineOpacity = 0.62;
    private const int Limit = 512;

    /// <summary>
    /// Header, peak, center line and border all derive from the fitted BodyColor, and core and
    /// center line also need PeakColor, so this order must hold.
    /// </summary>
    private ClipPalette(Color source)
    {
        BodyColor = FitBody(source);
        HeaderColor = FitHeader(BodyColor);
        PeakColor = FitWave(BodyColor);
        CoreColor = Mix(PeakColor, Colors.White, 0.12);
        CenterLineColor = Mix(BodyColor, PeakColor,
            CenterLineOpacity);
        BorderColor = Scale(BodyColor, BorderShade);
        Body = new ImmutableSolidColorBrush(BodyColor);
        Header = new ImmutableSolidColorBrush(HeaderColor);
        Peak = new ImmutableSolidColorBrush(PeakColor);
        Core = new ImmutableSolidColorBrush(CoreColor);
        CenterLine = new ImmutableSolidColorBrush(CenterLineColor);
        Border = new ImmutablePen(new ImmutableSolidColorBrush(BorderColor));
    }

    /// <summary>
    /// Keyed by the full Color including alpha, while the palette ignores alpha, so colors
    /// differing only in alpha get separate but identical entries.
    /// </summary>
    private static readonly Dictionary<Color, ClipPalette> Palettes = new();

    public Color BodyColor { get; }
    public Color HeaderColor { get; }
    public Color PeakColor { get; }
    public Color CoreColor { get; }
    public Color CenterLineColor { get; }
    public Color BorderColor { get; }
    public IBrush Body { get; }
    public IBrush Header { get; }
    public IBrush Peak { get; }
    public IBrush Core { get; }
    public IBrush CenterLine { get; }
    public IPen Border { get; }

    public static ClipPalette For(Color color)
    {
        if (Palettes.TryGetValue(color, out var cached))
        {
            return cached;
        }
        if (Palettes.Count >= Limit)
        {
            Palettes.Clear();
        }
        return Palettes[color] = new ClipPalette(color);
    }

    public static double Luminance(Color color)
    {
        static double Linear(byte channel)
        {
            var value = channel / 255.0;
            return value <= 0.03928 ? value / 12.92
                : System.Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G)
            + 0.0722 * Linear(color.B);
    }

    public static double Contrast(Color a, Color b)
    {
        var first = Luminance(a);
        var second = Luminance(b);
        // Ranges from 1 for equal luminance to 21 for black against white, whatever the argument
        // order.
        return (System.Math.Max(first, second) + 0.05)
            / (System.Math.Min(first, second) + 0.05);
    }

    private static Color FitBody(Color source)
    {
        // FromRgb makes the body opaque whatever alpha the source had.
        var body = Color.FromRgb(source.R, source.G, source.B);
        // Dark colors are lifted by mixing the original source toward white in 3% steps, not
        // compounding, until luminance reaches MinBodyLuminance.
        for (var amount = 0.03; Luminance(body) < MinBodyLuminance
            && amount <= 1; amount += 0.03)
        {
            body = Mix(source, Colors.White, amount);
        }
        // Darkens 2% per step and stops after 64 steps even if the ratio is still short.
        for (var i = 0; Contrast(Colors.White, body) < MinWhiteOnBody
            && i < 64; i++)
        {
            body = Scale(body, 0.98);
        }
        return body;
    }

    private static Color FitHeader(Color body)
    {
        var header = Scale(body, HeaderShade);
        for (var i = 0; Contrast(Colors.White, header) < MinTitleOnHeader
            && i < 64; i++)
        {
            header = Scale(header, 0.98);
        }
        return header;
    }

    private static Color FitWave(Color body)
    {
        // Returns the first mix, from 66% white upward in 2% steps, that stands 2.7:1 from the
        // body; pure white is the fallback.
        for (var amount = LightestBaseWave; amount < 1; amount += 0.02)
        {
            var candidate = Mix(body, Colors.White, amount);
            if (Contrast(candidate, body) >= MinWaveOnBody)
            {
                return candidate;
            }
        }
        return Colors.White;
    }

    /// <summary>
    /// A channel of 100 mixed 0.12 toward white gives 100 + 155 × 0.12 = 118.6, rounded to 119.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)System.Math.Round(a.R + (b.R - a.R) * t),
        (byte)System.Math.Round(a.G + (b.G - a.G) * t),
        (byte)System.Math.Round(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Because results are rounded, channels of 24 or below stay unchanged at factor 0.98; for
    /// example, 24 × 0.98 = 23.52 rounds back to 24.
    /// </summary>
    private static Color Scale(Color color, double factor) => Color.FromRgb(
        (byte)System.Math.Round(color.R * factor),
        (byte)System.Math.Round(color.G * factor),
        (byte)System.Math.Round(color.B * factor));
}
