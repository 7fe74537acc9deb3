/*
 * Draws a schematic of one of eleven four-operator routings, picked by the rounded "algorithm"
 * value, and lets a click choose an operator. Boxes turns the per-algorithm grid layout into box
 * rectangles. Both Render and OnPointerPressed call it, so what is drawn and what is hit-tested
 * always share the same geometry. Render reads modulation and carrier bits from Topologies at the
 * same index and draws links, an output bus under the carriers, an optional feedback loop and the
 * tinted boxes. The selected operator is read from and reported to the caller through the two
 * delegates given at construction.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>Every distinct 4-operator topology as a small schematic. Carrier boxes
/// are tinted; feedback draws a looped line on op D. Clicking a box selects that
/// operator.</summary>
public sealed class FmAlgorithmDisplay : LiveDisplay
{
    /// <summary>Per algorithm: modulator sources (4-bit per op) and carrier bits.</summary>
    public static readonly (int[] Modulators, int Carriers)[] Topologies =
    [
        ([2,4,8,0], 0b0001), ([2,12,0,0], 0b0001), ([6,0,8,0], 0b0001),
        ([14,0,0,0], 0b0001), ([0,4,8,0], 0b0011), ([2,0,8,0], 0b0101),
        ([8,8,8,0], 0b0111), ([0,0,8,0], 0b0111), ([4,4,8,0], 0b0011),
        ([12,0,0,0], 0b0011), ([0,0,0,0], 0b1111),
    ];

    /// <summary>
    /// Gives the grid cell (column, row) of operators A to D for each algorithm, indexed like
    /// Topologies. Row 0 is at the top, so modulators placed above their targets give links that
    /// run downward; for example, algorithm 0 stacks D over C over B over A in one column.
    /// </summary>
    private static readonly (double X, double Y)[][] Layouts =
    [
        [(0,3),(0,2),(0,1),(0,0)], [(0.5,2),(0.5,1),(0,0),(1,0)],
        [(0.5,2),(0,1),(1,1),(1,0)], [(1,1),(0,0),(1,0),(2,0)],
        [(0,2),(1,2),(1,1),(1,0)], [(0,1),(0,0),(1,1),(1,0)],
        [(0,1),(1,1),(2,1),(1,0)], [(0,1),(1,1),(2,1),(2,0)],
        [(0,2),(1,2),(0.5,1),(0.5,0)], [(0.5,1),(2,1),(0,0),(1,0)],
        [(0,0),(1,0),(2,0),(3,0)],
    ];

    /// <summary>
    /// Returns the selected operator index, 0 for A to 3 for D; it is queried for every box on
    /// every Render, so the highlight always reflects its current answer.
    /// </summary>
    private readonly Func<int> _selected;
    /// <summary>
    /// Receives the clicked operator index; the control keeps no selection of its own.
    /// </summary>
    private readonly Action<int> _select;

    public FmAlgorithmDisplay(DeviceBoxViewModel box, Func<int> selected, Action<int> select)
        : base(box, ["algorithm", "feedback", "a_on", "b_on", "c_on", "d_on",
            "a_level", "b_level", "c_level", "d_level"])
    {
        _selected = selected;
        _select = select;
    }

    /// <summary>
    /// Rounds and clamps the algorithm value to 0..10 so it can index both tables, then spaces
    /// cells at most 44 by 30 pixels, centers the columns and makes each box 26 by 18. For a
    /// 200-pixel width and algorithm 10 (four columns), cellX = min(44, 180/4) = 44 and left = (200
    /// - 132 - 26)/2 = 21.
    /// </summary>
    private Rect[] Boxes(Size size, out int algorithm)
    {
        algorithm = Math.Clamp((int)Math.Round(V("algorithm")), 0, 10);
        var layout = Layouts[algorithm];
        var cols = layout.Max(p => p.X) + 1;
        var rows = layout.Max(p => p.Y) + 1;
        var cellX = Math.Min(44, (size.Width - 20) / cols);
        var cellY = Math.Min(30, (size.Height - 24) / rows);
        var left = (size.Width - cellX * (cols - 1) - 26) / 2;
        const double top = 6;
        return layout.Select(p => new Rect(left + p.X * cellX, top + p.Y * cellY, 26, 18)).ToArray();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var point = e.GetPosition(this);
        var boxes = Boxes(Bounds.Size, out _);
        for (var i = 0; i < 4; i++)
        {
            // The hit area is the box grown by 3 pixels on every side; boxes are tested A to D and
            // the first hit wins, so overlapping margins favor the earlier operator.
            if (!boxes[i].Inflate(3).Contains(point)) continue;
            _select(i);
            InvalidateVisual();
            // A click on a box is consumed here, while a click outside every box falls through to
            // the base handler.
            e.Handled = true;
            return;
        }
        base.OnPointerPressed(e);
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var boxes = Boxes(size, out var algorithm);
        var (modulators, carriers) = Topologies[algorithm];
        var scale = Brush("Nd.Brush.DisplayScale");
        var thin = new Pen(scale, 1.3);
        // The output bus sits 8 pixels below the lowest carrier box; every Topologies entry has at
        // least one carrier bit, so Max always has elements.
        var bottom = boxes.Where((_, i) => (carriers >> i & 1) == 1).Max(b => b.Bottom) + 8;

        for (var target = 0; target < 4; target++)
        {
            for (var source = 0; source < 4; source++)
            {
                // A set bit "source" in modulators[target] means that operator feeds the target;
                // for example, the value 12 (bits 2 and 3) draws lines from C and D, each from the
                // source's bottom edge to the target's top edge.
                if ((modulators[target] >> source & 1) != 0)
                    ctx.DrawLine(thin, new Point(boxes[source].Center.X, boxes[source].Bottom),
                        new Point(boxes[target].Center.X, boxes[target].Top));
            }
            // Each carrier gets a vertical drop from its bottom edge down to the shared bus line.
            if ((carriers >> target & 1) == 1)
                ctx.DrawLine(new Pen(Brush("Nd.Brush.Range"), 1.3),
                    new Point(boxes[target].Center.X, boxes[target].Bottom), new Point(boxes[target].Center.X, bottom));
        }
        var carrierBoxes = boxes.Where((_, i) => (carriers >> i & 1) == 1).ToArray();
        // The bus extends 4 pixels past the outermost carrier centers, so a single carrier still
        // gets an 8-pixel stub.
        ctx.DrawLine(new Pen(Brush("Nd.Brush.Range"), 1.3), new Point(carrierBoxes.Min(b => b.Center.X) - 4, bottom),
            new Point(carrierBoxes.Max(b => b.Center.X) + 4, bottom));

        // Any feedback above a tiny threshold shows the loop; its size does not follow the
        // feedback amount.
        if (V("feedback") > 0.001)
        {
            // op D feeding back onto itself, as a small loop
            var d = boxes[3];
            var loop = new StreamGeometry();
            using (var g = loop.Open())
            {
                // The curve leaves D's right edge just below center, bows 12 pixels outward and
                // ends 4 pixels above D's top center, as an open unfilled figure.
                g.BeginFigure(new Point(d.Right, d.Center.Y + 3), false);
                g.CubicBezierTo(new Point(d.Right + 12, d.Center.Y + 3), new Point(d.Right + 12, d.Top - 6),
                    new Point(d.Center.X, d.Top - 4), true);
                g.EndFigure(false);
            }
            ctx.DrawGeometry(null, new Pen(Brush("Nd.Brush.DisplayAccent"), 1.2), loop);
        }

        for (var i = 0; i < 4; i++)
        {
            var letter = "abcd"[i];
            // An operator counts as enabled when its on value is at least 0.5.
            var enabled = V($"{letter}_on", 1) >= 0.5;
            var selected = _selected() == i;
            var carrier = (carriers >> i & 1) == 1;
            // Selection takes priority over carrier tint, and a disabled operator is filled with
            // the Display brush no matter which case applies.
            var fill = selected ? Brush("Nd.Brush.Range")
                : carrier ? Alpha("Nd.Brush.Range", 0.35) : Brush("Nd.Brush.ControlBg");
            ctx.DrawRectangle(enabled ? fill : Brush("Nd.Brush.Display"),
                new Pen(Brush(enabled ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale"), 1), boxes[i], 2, 2);
            Text(ctx, ((char)('A' + i)).ToString(), new Point(boxes[i].Center.X, boxes[i].Y + 3),
                selected ? "Nd.Brush.Display" : enabled ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale", 10, center: true);
        }
        // The algorithm number is shown 1-based, so index 0 reads "Alg 1".
        Text(ctx, $"Alg {algorithm + 1}", new Point(size.Width - 3, size.Height - 12), "Nd.Brush.DisplayScale", 9, true);
    }
}
