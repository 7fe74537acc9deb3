/*
 * Renders an XY pad with a selectable scene chip at each corner, and edits the pad's set point.
 * Tick appends each finite live position from outputs 0 and 1 to a bounded trail. Render draws the
 * grid, the corner chips shaded by StrataLayout.Weights of the live position, and the orbit path
 * or a dashed depth ring. It then draws the fading trail, the live dot and the set-point handle. A
 * left press on a corner chip hands the scene to the owner's callback. Any other press goes to the
 * base class, whose drags arrive in Drag as XyMove calls with normalised coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

// GAS Strata north surface. A four-scene fold pad: clicking a corner chip selects that scene,
// dragging moves the XY position, while the live position traces its recent trail and a selected
// orbit's path (or the depth ring for a wandering orbit) is drawn around the set point.
public sealed class StrataPadDisplay : LiveDisplay
{
    private const double Inset = 9;
    private const double Corner = 12;
    private const int TrailLength = 48;

    /// <summary>
    /// Which scene is selected is kept by the owner: this control only reads it through _selected
    /// and reports clicks through _select.
    /// </summary>
    private readonly Func<int> _selected;
    private readonly Action<int> _select;
    private readonly Queue<Point> _trail = new();

    public StrataPadDisplay(
        DeviceBoxViewModel box,
        Func<int> selected,
        Action<int> select)
        : base(box, "x", "y", "orbit", "orbit_depth", "orbit_time", "orbit_sync", "orbit_division", "evolve")
    {
        _selected = selected;
        _select = select;
        FollowsFrames = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    protected override string GestureLabel => "Move XY Pad";

    protected override bool GrabNearestOnClick => true;

    private double Output(int index) =>
        index < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[index])
            ? Box.LiveOutputs[index]
            : double.NaN;

    /// <summary>
    /// The pad area is inset 9 pixels on each side and never narrower than 1. This keeps the
    /// divisions in Drag finite on a collapsed control.
    /// </summary>
    private static Rect Area(Size size) => new(
        Inset,
        Inset,
        Math.Max(1, size.Width - Inset * 2),
        Math.Max(1, size.Height - Inset * 2));

    /// <summary>
    /// Maps unit coordinates into the area with y pointing up. For an area at (9, 9) of size 100,
    /// the point (0.25, 0.25) maps to (34, 84).
    /// </summary>
    private static Point At(double x, double y, Rect area) => new(
        area.X + Math.Clamp(x, 0, 1) * area.Width,
        area.Bottom - Math.Clamp(y, 0, 1) * area.Height);

    /// <summary>
    /// Corner order matches the weights tuple: 0 is top-left, 1 top-right, 2 bottom-left and any
    /// other value bottom-right.
    /// </summary>
    private static Point CornerPoint(int scene, Rect area) => scene switch
    {
        0 => new Point(area.X, area.Y),
        1 => new Point(area.Right, area.Y),
        2 => new Point(area.X, area.Bottom),
        _ => new Point(area.Right, area.Bottom),
    };

    protected override IReadOnlyList<Point> Handles(Size size) =>
        [At(V("x", 0.5), V("y", 0.5), Area(size))];

    /// <summary>
    /// Inverts At without its clamp, so a drag past the area edge passes values below 0 or above 1
    /// to XyMove.
    /// </summary>
    protected override void Drag(int handle, Point position, Size size)
    {
        Rect area = Area(size);
        XyMove((position.X - area.X) / area.Width, (area.Bottom - position.Y) / area.Height);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && Enabled)
        {
            var point = e.GetPosition(this);
            Rect area = Area(Bounds.Size);
            // The hit box reaches 12 pixels from each corner, wider than the 14-pixel chip. The
            // first match wins, so on a tiny pad with overlapping boxes the lower scene number is
            // chosen. A hit marks the event handled and returns before the base handler can start
            // a drag.
            for (int scene = 0; scene < 4; scene++)
            {
                var corner = CornerPoint(scene, area);
                if (Math.Abs(point.X - corner.X) <= Corner && Math.Abs(point.Y - corner.Y) <= Corner)
                {
                    _select(scene);
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
            }
        }

        base.OnPointerPressed(e);
    }

    protected override void Tick()
    {
        double x = Output(0), y = Output(1);
        // Positions that are missing or not finite are skipped, so the trail holds only real
        // samples. Once it has more than 48 entries, the oldest are dropped.
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            return;
        }

        _trail.Enqueue(new Point(x, y));
        while (_trail.Count > TrailLength)
        {
            _trail.Dequeue();
        }
    }

    private List<Point> OrbitPath(Rect area)
    {
        int type = (int)Math.Round(V("orbit", 0.0));
        double amount = 0.5 * V("orbit_depth", 0.35);
        var path = new List<Point>(129);
        // Only orbit types 1 to 3 with a positive depth produce a path. The empty list tells
        // Render to try the depth ring instead.
        if (type is < 1 or > 3 || amount <= 0)
        {
            return path;
        }

        // 129 samples from phase 0 to 1 inclusive, spread around the set point by half the depth.
        for (int i = 0; i <= 128; i++)
        {
            (double dx, double dy) = StrataLayout.OrbitPoint(type, i / 128.0);
            path.Add(At(
                StrataLayout.Fold(V("x", 0.5) + amount * dx),
                StrataLayout.Fold(V("y", 0.5) + amount * dy),
                area));
        }

        return path;
    }

    public override void Render(DrawingContext ctx)
    {
        Size size = Bounds.Size;
        Rect area = Area(size);
        ctx.DrawRectangle(Brush("Nd.Brush.Display"), null, new Rect(size));
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        for (int i = 1; i < 4; i++)
        {
            double x = Math.Round(area.X + area.Width * i / 4) + 0.5;
            double y = Math.Round(area.Y + area.Height * i / 4) + 0.5;
            ctx.DrawLine(grid, new Point(x, area.Y), new Point(x, area.Bottom));
            ctx.DrawLine(grid, new Point(area.X, y), new Point(area.Right, y));
        }

        ctx.DrawRectangle(null, new Pen(Brush("Nd.Brush.DisplayLine")), area);

        // When the device publishes no usable position, the set point is drawn as the live
        // position.
        double liveX = Output(0), liveY = Output(1);
        if (!double.IsFinite(liveX) || !double.IsFinite(liveY))
        {
            liveX = V("x", 0.5);
            liveY = V("y", 0.5);
        }

        (double nw, double ne, double sw, double se) = StrataLayout.Weights(liveX, liveY);
        double[] weights = [nw, ne, sw, se];
        for (int scene = 0; scene < 4; scene++)
        {
            var center = CornerPoint(scene, area);
            bool selected = scene == _selected();
            var chip = new Rect(center.X - 7, center.Y - 7, 14, 14);
            ctx.DrawRectangle(Brush("Nd.Brush.Display"), null, chip, 2, 2);
            // The fill grows with the scene's weight: a weight of 0.5 gives an alpha of 0.15 +
            // 0.375 = 0.525.
            ctx.DrawRectangle(
                Alpha("Nd.Brush.Range", 0.15 + 0.75 * weights[scene]),
                new Pen(Brush(selected && Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale"), selected ? 1.6 : 1),
                chip,
                2,
                2);
            Text(
                ctx,
                StrataLayout.Scenes[scene].ToUpperInvariant(),
                new Point(center.X, center.Y - 7),
                selected ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale",
                9,
                false,
                true);
        }

        var cycle = OrbitPath(area);
        int orbitType = (int)Math.Round(V("orbit", 0.0));
        if (cycle.Count > 1)
        {
            ctx.DrawGeometry(
                null,
                new Pen(Alpha("Nd.Brush.Range", Enabled ? 0.55 : 0.25), 1.2),
                Polyline(cycle, false));
        }
        else if (orbitType == 4 && V("orbit_depth", 0.0) > 0)
        {
            Point center = At(V("x", 0.5), V("y", 0.5), area);
            double rx = 0.5 * V("orbit_depth", 0.0) * area.Width;
            double ry = 0.5 * V("orbit_depth", 0.0) * area.Height;
            ctx.DrawEllipse(
                null,
                new Pen(Alpha("Nd.Brush.Range", 0.45), 1, dashStyle: new DashStyle([2, 3], 0)),
                center,
                rx,
                ry);
        }

        // The queue is traversed oldest first, so alpha rises with age: the first segment is about
        // 0.09 and the newest about 0.57.
        int age = 0;
        Point? previous = null;
        foreach (Point sample in _trail)
        {
            Point point = At(sample.X, sample.Y, area);
            if (previous is { } before)
            {
                ctx.DrawLine(
                    new Pen(Alpha("Nd.Brush.DisplayAccent", 0.08 + 0.5 * age / (double)TrailLength), 1.5),
                    before,
                    point);
            }

            previous = point;
            age++;
        }

        // The filled dot shows the live position, while the ring shows the draggable set point.
        // They separate whenever an orbit moves the live position.
        Point position = At(liveX, liveY, area);
        ctx.DrawEllipse(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), null, position, 3, 3);
        Point handle = Handles(size)[0];
        ctx.DrawEllipse(
            Alpha("Nd.Brush.DisplayAccent2", 0.18),
            new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale"), 1.6),
            handle,
            6,
            6);
    }
}
