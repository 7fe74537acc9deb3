/*
 * Plots scored points evenly across the width. Every finite score is drawn as a small dim dot,
 * scaled between the lowest and highest score. Points that also carry a value are drawn as larger
 * accented dots joined in order, placed by that value on a 0–100 scale. A press picks the point
 * whose column is horizontally nearest and raises Picked with its index. Assigning Points redraws
 * the chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace AlsaFen.App.Controls;

/// <summary>
/// Scores as dots, applicable values as an accented line; Picked fires with the
/// index of the point nearest a click.
/// </summary>
public sealed class AutoMixScoreChart : Avalonia.Controls.Control
{
    private IReadOnlyList<(int? Value, double Score)> _points = Array.Empty<(int? Value, double Score)>();

    public AutoMixScoreChart()
    {
        Height = 56;
        MinWidth = 160;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public IReadOnlyList<(int? Value, double Score)> Points
    {
        get => _points;
        set { _points = value; InvalidateVisual(); }
    }

    public event Action<int>? Picked;

    /// <summary>
    /// Indices spread evenly inside an 8-px side margin, and a single point sits in the middle.
    /// value01 of 0 is the bottom and 1 the top, inside a 6-px margin. For example, with 5 points
    /// on a 216-wide control, index 2 gives x = 8 + 200 × 0.5 = 108.
    /// </summary>
    internal Point At(int index, double value01) => new(
        8 + ((Bounds.Width - 16) * (_points.Count < 2 ? .5 : index / (double)(_points.Count - 1))),
        6 + ((Bounds.Height - 12) * (1 - value01)));

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(Brush("Nd.Brush.PanelRaised"), new Rect(Bounds.Size), 3);
        if (_points.Count == 0)
            return;

        var scores = _points.Select(p => p.Score).Where(double.IsFinite).ToList();
        // Non-finite scores are left out of the range. The ±1 padding keeps hi - lo at least 2
        // when all scores are equal.
        var lo = scores.Count > 0 ? scores.Min() - 1 : 0;
        var hi = scores.Count > 0 ? scores.Max() + 1 : 1;
        var dim = Brush("Nd.Brush.TextDim");

        for (var i = 0; i < _points.Count; i++)
            if (double.IsFinite(_points[i].Score))
                ctx.DrawEllipse(dim, null, At(i, (_points[i].Score - lo) / (hi - lo)), 2, 2);

        // The applicable values, accented and joined by a line.
        var best = Brush("Nd.Brush.Accent");
        var applicable = Enumerable.Range(0, _points.Count)
            .Where(i => _points[i].Value is int && double.IsFinite(_points[i].Score)).ToList();
        for (var j = 1; j < applicable.Count; j++)
            ctx.DrawLine(new Pen(best, 1.5),
                At(applicable[j - 1], _points[applicable[j - 1]].Value!.Value / 100.0),
                At(applicable[j], _points[applicable[j]].Value!.Value / 100.0));
        foreach (var i in applicable)
            ctx.DrawEllipse(best, null, At(i, _points[i].Value!.Value / 100.0), 3.5, 3.5);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_points.Count == 0)
            return;

        var x = e.GetPosition(this).X;
        // Only horizontal distance counts, and At(i, 0) is used just for its x. On a tie, MinBy
        // keeps the first index.
        var nearest = Enumerable.Range(0, _points.Count)
            .MinBy(i => Math.Abs(At(i, 0).X - x));
        Picked?.Invoke(nearest);
        e.Handled = true;
    }

    private IBrush Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var o) && o is IBrush b ? b : Brushes.Gray;
}
