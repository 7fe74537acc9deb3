/*
 * A two-axis pad that holds X and Y in the 0..1 range, drawn with Simple/Complex labels across and
 * Soft/Loud labels up, where the top edge is Y = 1. Pressing and dragging moves the point and
 * raises Changed on every move, and releasing raises Committed. A type gesture opens numeric entry
 * with two percent fields instead of dragging. Applying typed text raises both events at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Themes;
using System;
using System.Globalization;

namespace AlsaFen.App.Views;

public sealed class DrummerPad : Control, INumericEntryTarget
{
    public event EventHandler? Changed;
    public event EventHandler? Committed;
    public double X { get; private set; } = 0.45;
    public double Y { get; private set; } = 0.6;
    bool _dragging;
    (double X, double Y)? _beforeClick;

    public DrummerPad()
    {
        Width = 236; Height = 124; Cursor = new Cursor(StandardCursorType.Cross); Focusable = true;
    }

    public bool BeginNumericEntry(string? typed = null) => NumericEntry.Open(this, [
        new NumericField(Format(X), Parse, value => ApplyText(value, Y), "Complexity"),
        new NumericField(Format(Y), Parse, value => ApplyText(X, value), "Loudness")
    ], typed);

    public void Set(double x, double y)
    { X = Math.Clamp(x, 0, 1); Y = Math.Clamp(y, 0, 1); InvalidateVisual(); }
    IBrush Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out object? value) && value is IBrush brush ? brush : Brushes.Gray;
    /// <summary>
    /// Maps a local point to 0..1 with Y inverted; Math.Max(1, …) avoids dividing by zero before
    /// layout. On a 236×124 pad, (118, 31) gives X 0.5 and Y 0.75. Set clamps points beyond the
    /// edges while the pointer is captured.
    /// </summary>
    void Move(Point p)
    { Set(p.X / Math.Max(1, Bounds.Width), 1 - p.Y / Math.Max(1, Bounds.Height)); Changed?.Invoke(this, EventArgs.Empty); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Handled = true; Focus();
        if (NumericEntry.IsTypeGesture(e))
        {
            if (e.ClickCount == 2 && _beforeClick is { } before) { Set(before.X, before.Y); Changed?.Invoke(this, EventArgs.Empty); }
            BeginNumericEntry();
            return;
        }
        // Capture keeps move and release events coming to this control after the pointer leaves
        // it.
        _beforeClick = (X, Y); _dragging = true; e.Pointer.Capture(this);
        Move(e.GetPosition(this));
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    { base.OnPointerMoved(e); if (!_dragging) return; _beforeClick = null; Move(e.GetPosition(this)); }
    /// <summary>
    /// Committed fires only for a drag that began here.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    { base.OnPointerReleased(e); if (!_dragging) return; _dragging = false; e.Pointer.Capture(null); Committed?.Invoke(this, EventArgs.Empty); }

    public override void Render(DrawingContext ctx)
    {
        Size size = Bounds.Size;
        ctx.DrawRectangle(Brush("Nd.Brush.Display"), null, new Rect(size), 3, 3);
        Pen grid = new(Brush("Nd.Brush.DisplayLine"), 1);
        for (int g = 1; g < 4; g++)
        {
            // The +.5 centres the 1-pixel lines on pixels. Three lines per axis sit at the
            // quarters, for example x = 59.5, 118.5 and 177.5 at width 236.
            double x = Math.Round(size.Width * g / 4) + .5, y = Math.Round(size.Height * g / 4) + .5;
            ctx.DrawLine(grid, new Point(x, 0), new Point(x, size.Height)); ctx.DrawLine(grid, new Point(0, y), new Point(size.Width, y));
        }
        DrawText("Loud", 4, 3, false);
        DrawText("Soft", 4, size.Height - 14, false);
        DrawText("Simple", 4, size.Height / 2 - 6, false);
        DrawText("Complex", size.Width - 4, size.Height / 2 - 6, true);
        Point p = new(X * size.Width, (1 - Y) * size.Height);
        ctx.DrawEllipse(null, new Pen(Brush("Nd.Brush.Range"), 1), p, 16, 16);
        ctx.DrawEllipse(Brush("Nd.Brush.DisplayAccent"), new Pen(Brush("Nd.Brush.Display"), 2), p, 7, 7);

        void DrawText(string text, double x, double y, bool right = false)
        {
            FormattedText formatted = new(Localization.T(text), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Typography.Regular, 9, Brush("Nd.Brush.DisplayScale"));
            ctx.DrawText(formatted, new Point(right ? x - formatted.Width : x, y));
        }
    }

    /// <summary>
    /// Converts a fraction to a percent with at most one decimal, for example 0.456 becomes
    /// "45.6%".
    /// </summary>
    internal static string Format(double value) => (value * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Treats the parsed number as a percent, so 45 becomes 0.45. A failed parse stays null.
    /// </summary>
    internal static double? Parse(string text)
        => AlsaFen.Core.Model.NumericInput.Parse(text, "%") is { } value ? value / 100 : null;
    void ApplyText(double x, double y)
    { Set(x, y); Changed?.Invoke(this, EventArgs.Empty); Committed?.Invoke(this, EventArgs.Empty); }
}
