using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering;
using AlsaFen.App.Themes;
using AlsaFen.App.ViewModels;
using System.Globalization;

namespace AlsaFen.App.Controls;

/// <summary>Shared drawing helpers for the keyboard and step sequencer displays.</summary>
public abstract class KeyStepControl : Control, ICustomHitTest
{
    /// <summary>
    /// The whole local rectangle is hit-testable, including spots where nothing is drawn.
    /// </summary>
    public bool HitTest(Point point) { var r = Bounds; r = new Rect(r.Size); return r.Contains(point); }

    /// <summary>
    /// Drawing helpers may paint past the edges, so output is clipped to the bounds.
    /// </summary>
    protected KeyStepControl() => ClipToBounds = true;

    /// <summary>Theme brush lookup with a fallback, gray when neither is found.</summary>
    protected IBrush Brush(string key, IBrush? fallback = null)
        => this.TryFindResource(key, ActualThemeVariant, out var obj) && obj is IBrush brush ? brush : fallback ?? Brushes.Gray;

    /// <summary>The color of a solid theme brush, gray otherwise.</summary>
    protected Color ColorOf(string key) => Brush(key) is ISolidColorBrush s ? s.Color : Colors.Gray;

    /// <summary>A theme color at the given opacity.</summary>
    protected IBrush Alpha(string key, double opacity)
    {
        var c = ColorOf(key);
        // Opacity is clamped to 0..1 before scaling to a byte. The key's own alpha is dropped and
        // replaced by this one.
        return new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(opacity * 255, 0, 255), c.R, c.G, c.B));
    }

    protected Pen PenOf(string key, double thickness = 1) => new(Brush(key), thickness);

    /// <summary>
    /// Invariant culture keeps the text shaping the same in every locale.
    /// </summary>
    protected FormattedText Text(string text, double size, IBrush brush, bool semiBold = false)
        => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            semiBold ? Typography.SemiBold : Typography.Regular, size, brush);

    protected void DrawText(DrawingContext context, string text, Point at, double size, IBrush brush,
        TextAlignment align = TextAlignment.Left, bool semiBold = false)
    {
        var ft = Text(text, size, brush, semiBold);
        var x = align switch { TextAlignment.Center => at.X - ft.Width / 2, TextAlignment.Right => at.X - ft.Width, _ => at.X };
        context.DrawText(ft, new Point(x, at.Y));
    }

    protected void CenterText(DrawingContext context, string text, Rect rect, double size, IBrush brush, bool semiBold = false)
    {
        var ft = Text(text, size, brush, semiBold);
        // The clip stops long labels spilling out of their cell while the text stays centered.
        using var _ = context.PushClip(rect);
        context.DrawText(ft, new Point(rect.X + (rect.Width - ft.Width) / 2, rect.Y + (rect.Height - ft.Height) / 2));
    }

    /// <summary>'C3'-style naming, C3 at 60; sharps only.</summary>
    public static string NoteName(int pitch)
        => ((string[])["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"])[((pitch % 12) + 12) % 12]
           + (pitch / 12 - 2).ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether the pitch is a black key on a piano.</summary>
    protected static bool IsBlack(int pitch) => ((pitch % 12) + 12) % 12 is 1 or 3 or 6 or 8 or 10;
}
