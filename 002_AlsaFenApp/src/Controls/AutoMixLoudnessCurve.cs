/*
 * Draws a momentary-loudness track as a line plot over a time span, with short tick marks at the
 * section times along the bottom edge. Time maps linearly across the width inside a 4-pixel
 * margin. Loudness is scaled between the lowest and highest observed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AlsaFen.App.Controls;

/// <summary>
/// The momentary-loudness (LUFS) curve over the duration, with the section
/// boundaries marked.
/// </summary>
public sealed class AutoMixLoudnessCurve : Control
{
    public AutoMixLoudnessCurve(IReadOnlyList<(double Sec, double Lufs)> points,
        IReadOnlyList<double> sections, double end)
    {
        Points = points;
        Sections = sections;
        // End reaches at least one second past the last point, so that point never sits on the
        // right edge. With no points End is at least 1, which keeps the divisions by End from
        // being by zero when end is 0.
        End = Math.Max(end, points.Count > 0 ? points[^1].Sec + 1 : 1);
        Width = 300;
        Height = 64;
    }

    internal IReadOnlyList<(double Sec, double Lufs)> Points { get; }
    private IReadOnlyList<double> Sections { get; }
    private double End { get; }

    public override void Render(DrawingContext ctx)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        ctx.FillRectangle(Brush("Nd.Brush.PanelRaised"), new Rect(0, 0, w, h), 3);

        var dim = Brush("Nd.Brush.TextDim");
        // Section ticks are drawn before the empty check, so the boundaries still show when there
        // is no loudness data.
        foreach (var s in Sections)
            ctx.DrawLine(new Pen(dim, 1), new Point(4 + ((w - 8) * s / End), h - 6), new Point(4 + ((w - 8) * s / End), h));
        if (Points.Count == 0)
            return;

        // 1 LU headroom either side of the observed range keeps a flat track mid-plot.
        var lo = Points.Min(p => p.Lufs) - 1;
        // hi - lo is always at least 2, so the vertical scale never divides by zero, even when
        // every point has the same loudness.
        var hi = Points.Max(p => p.Lufs) + 1;

        Point At((double Sec, double Lufs) p) => new(
            4 + ((w - 8) * p.Sec / End),
            4 + ((h - 14) * (1 - ((p.Lufs - lo) / (hi - lo)))));

        var pen = new Pen(Brush("Nd.Brush.Accent"), 1.5);
        for (var i = 1; i < Points.Count; i++)
            if (Points[i].Sec - Points[i - 1].Sec <= 1.01) // across the silent gap, no line
                ctx.DrawLine(pen, At(Points[i - 1]), At(Points[i]));
    }

    private IBrush Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var o) && o is IBrush b ? b : Brushes.Gray;
}
