/*
 * Renders a small top-down scene with the listener at bottom centre, a dashed half-circle for each
 * layout plane, and one coloured dot per track. Dots are placed by their X and Y scaled by a
 * radius taken from the control size. Setting Dots or Highlight redraws the control. When any
 * track is highlighted, the other dots fade to 35 % opacity, and highlighted ones grow and get a
 * name label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AlsaFen.Core.Model;
using static AlsaFen.Core.DawSession;

namespace AlsaFen.App.Controls;

/// <summary>
/// A print-sized Mix Scene: the part planes as arcs around the listener, one dot per
/// track at its position; <see cref="Highlight"/> singles out the tracks a selected
/// setting speaks for.
/// </summary>
public sealed class AutoMixMiniScene : Avalonia.Controls.Control
{
    private IReadOnlyList<MixSpaceDot> _dots = Array.Empty<MixSpaceDot>();
    private IReadOnlySet<ulong> _highlight = new HashSet<ulong>();

    public AutoMixMiniScene() { Width = 200; Height = 112; }

    public IReadOnlyList<MixSpaceDot> Dots
    {
        get => _dots;
        set { _dots = value; InvalidateVisual(); }
    }

    public IReadOnlySet<ulong> Highlight
    {
        get => _highlight;
        set { _highlight = value; InvalidateVisual(); }
    }

    public override void Render(DrawingContext ctx)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        ctx.FillRectangle(Brush("Nd.Brush.PanelRaised"), new Rect(0, 0, w, h), 4);

        // Listener at bottom-centre, front facing the top.
        var cx = w / 2;
        var cy = h - 8;
        const double depthNear = 12;
        // This is the largest half-circle that fits the width and the height, less a 12-pixel
        // margin. For example, 200×112 gives min(100, 112) - 12 = 88.
        var radius = Math.Min(w / 2, h) - depthNear;

        // Pt turns scene coordinates into screen points: x runs right of centre and y runs up from
        // the listener, so positive Y is toward the top.
        Point Pt(double x, double y) => new(cx + x, cy - y);
        var guide = new Pen(Brush("Nd.Brush.TextDim"), 0.6, new DashStyle(new double[] { 2, 3 }, 0));

        // part planes
        foreach (var plane in MixSpaceLayout.Planes)
        {
            // Each plane's arc is its TopShare fraction of the full radius.
            var r = radius * MixSpaceView.TopShare(plane);
            var arc = new StreamGeometry();
            using (var c = arc.Open())
            {
                // The clockwise sweep from the left point to the right point passes above the
                // listener, which draws the front half-circle.
                c.BeginFigure(Pt(-r, 0), false);
                c.ArcTo(Pt(r, 0), new Size(r, r), 0, false, SweepDirection.Clockwise);
                c.EndFigure(false);
            }

            ctx.DrawGeometry(null, guide, arc);
        }

        // listener head
        ctx.DrawEllipse(Brush("Nd.Brush.TextDim"), null, Pt(0, 0), 2.5, 2.5);
        var any = _highlight.Count > 0;
        var tags = Brush("Nd.Brush.Text");
        // OrderBy is stable, so each group keeps its original order.
        foreach (var dot in _dots.OrderBy(d => _highlight.Contains(d.TrackId) ? 1 : 0)) // speaking dots on top
        {
            var hit = _highlight.Contains(dot.TrackId);
            // A colour string that fails to parse falls back to slate grey.
            var col = Color.TryParse(dot.Color, out var c) ? c : Colors.SlateGray;
            var p = Pt(dot.X * radius, dot.Y * radius);
            ctx.DrawEllipse(
                new SolidColorBrush(col, (any && !hit) ? 0.35 : 1),
                null,
                p,
                hit ? 5 : 3.5,
                hit ? 5 : 3.5);
            if (hit)
            {
                // The dot's name, beside the dot.
                var text = new FormattedText(dot.Name, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, Typeface.Default, 10, tags);
                // The label sits 7 px right of and 14 px above the dot. It is pulled left to stay
                // 2 px inside the right edge and kept at least 1 px below the top.
                ctx.DrawText(text, new Point(Math.Min(p.X + 7, w - text.Width - 2), Math.Max(p.Y - 14, 1)));
            }
        }
    }

    private IBrush Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var o) && o is IBrush b ? b : Brushes.Gray;
}
