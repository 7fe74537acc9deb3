/*
 * Memoises immutable brushes, pens and single-line trimmed text layouts by their inputs, so
 * repeated draws reuse one instance. Each dictionary is capped at Limit entries: a miss on a full
 * dictionary clears it before the new entry is added. Pens get their brush through Brush, so they
 * share the brush cache.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace AlsaFen.App.Infrastructure;

/// <summary>
/// Centralised immutable render resources. Avalonia keeps visual primitives alive
/// while it records and uploads them, so mutable or UI-thread-only resources must
/// never cross that boundary. These dictionaries are owned exclusively by the UI.
/// </summary>
public static class DrawingCache
{
    private const int Limit = 2048;
    private static readonly Dictionary<(Color Color, double Opacity), ImmutableSolidColorBrush> Brushes = new();
    private static readonly Dictionary<(Color Color, double Thickness), ImmutablePen> Pens = new();
    private static readonly Dictionary<(string Text, double Width, bool Light), FormattedText> Titles = new();
    private static readonly ImmutableSolidColorBrush LightTitle = new(Colors.White, 0.95);

    public static ImmutableSolidColorBrush Brush(Color color, double opacity = 1)
    {
        if (Brushes.TryGetValue((color, opacity), out var brush)) return brush;
        // Eviction drops every entry rather than the oldest: the 2049th distinct key empties the
        // dictionary and leaves only itself.
        if (Brushes.Count >= Limit) Brushes.Clear();
        return Brushes[(color, opacity)] = new ImmutableSolidColorBrush(color, opacity);
    }

    public static IPen Pen(Color color, double thickness)
    {
        if (Pens.TryGetValue((color, thickness), out var pen)) return pen;
        if (Pens.Count >= Limit) Pens.Clear();
        return Pens[(color, thickness)] = new ImmutablePen(Brush(color), thickness);
    }

    public static FormattedText ClipTitle(string text, double maxWidth, bool light = false)
    {
        // Widths of zero or below become 1. The clamped value is also the cache key, so all such
        // calls share one entry.
        maxWidth = Math.Max(1, maxWidth);
        // Keys compare exact doubles, so widths differing only by a fraction each build their own
        // layout.
        if (Titles.TryGetValue((text, maxWidth, light), out var cached)) return cached;
        if (Titles.Count >= Limit) Titles.Clear();
        return Titles[(text, maxWidth, light)] = new FormattedText(
            text, System.Globalization.CultureInfo.CurrentCulture, Avalonia.Media.FlowDirection.LeftToRight,
            AlsaFen.App.Themes.Typography.Regular, 9,
            light ? LightTitle : Avalonia.Media.Brushes.Black)
        {
            MaxTextWidth = maxWidth,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
    }
}
