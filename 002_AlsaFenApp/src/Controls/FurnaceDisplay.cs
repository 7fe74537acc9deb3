/*
 * Two Avalonia display controls, each painting one device's state from two sources: parameter
 * values read by name through V and P, and the flat Box.LiveOutputs array, whose fixed index
 * ranges each Render method decodes. Both set FollowsFrames and rebuild the whole picture in every
 * Render call, keeping nothing between frames except the selected-stage lambda. Output reads fall
 * back when an index is past the array's end or holds a non-finite value, so a short or stale
 * output array draws as empty rather than throwing. GranularDisplay also maps a horizontal drag
 * onto its "position" parameter through the same age-to-x mapping it draws with.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.Core.Model;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>The Furnace: transfer curve of every active stage (the selected one drawn on top and
/// stronger), routing and selected stage in the header, and three meters read from the live outputs.
/// The "selected stage" comes in as a lambda; switching it is the inspector's job.</summary>
public sealed class FurnaceDisplay : LiveDisplay
{
    private readonly Func<int> _selected;
    private const double Meters = 22;
    private const double Header = 13;

    public FurnaceDisplay(ViewModels.DeviceBoxViewModel box, Func<int> selected)
        : base(box, "routing", "s1_on", "s2_on", "s3_on", "s1_type", "s2_type", "s3_type",
               "s1_amount", "s2_amount", "s3_amount", "s1_bias", "s2_bias", "s3_bias")
    {
        FollowsFrames = true;
        _selected = selected;
    }

    /// <summary>
    /// Returns the fallback both when the outputs array is too short and when the slot holds NaN or
    /// infinity.
    /// </summary>
    private double Out(int index, double fallback = 0) =>
        index < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[index]) ? Box.LiveOutputs[index] : fallback;

    public override void Render(DrawingContext ctx)
    {
        // Linear amplitude to decibels, floored at -96 so that zero or tiny values never reach
        // Log10.
        static double Db(double value) => value > 1e-6 ? 20 * Math.Log10(value) : -96;
        var size = Bounds.Size;
        // Below 80×40 the plot and meter rectangles would have too little or negative size, so
        // nothing is drawn.
        if (size.Width < 80 || size.Height < 40) return;
        var plot = new Rect(3, Header, size.Width - Meters - 8, size.Height - Header - 3);
        var rule = new Pen(Alpha("Nd.Brush.DisplayLine", .8), 1);
        ctx.DrawLine(rule, new(plot.X, plot.Center.Y), new(plot.Right, plot.Center.Y));
        ctx.DrawLine(rule, new(plot.Center.X, plot.Top), new(plot.Center.X, plot.Bottom));
        // The dashed diagonal from bottom-left to top-right marks the identity transfer, where
        // output equals input.
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .35), 1, new DashStyle([3, 3], 0)), plot.BottomLeft, plot.TopRight);

        var routing = (int)Math.Round(V("routing"));
        int used = FurnaceLayout.StagesUsed(routing);
        // The lambda's value is clamped to 0..2, so an out-of-range selection still picks a valid
        // stage and label.
        int selected = Math.Clamp(_selected(), 0, 2);
        var curveBrushes = new[] { "Nd.Brush.DisplayAccent", "Nd.Brush.DisplayAccent2", "Nd.Brush.DisplayTitle" };
        // Ordering by the key 1 for the selected stage moves it to the end, so it is drawn last
        // and lands on top. OrderBy is stable, so the other stages keep their order.
        foreach (var stage in Enumerable.Range(0, used).OrderBy(s => s == selected ? 1 : 0))
        {
            if (V($"s{stage + 1}_on") < .5) continue;
            var points = new List<Point>();
            for (var p = 0; p < 33; p++)
            {
                // Each stage owns 33 consecutive output slots starting at index 3, so stage 1
                // reads slots 36..68. Values are clamped to ±1.2, and ±1.2 spans half the plot
                // height.
                var value = Math.Clamp(Out(3 + stage * 33 + p), -1.2, 1.2);
                // The 33 points divide the width into 32 steps, so point 16 sits on the centre
                // line.
                points.Add(new(plot.X + plot.Width * p / 32, plot.Center.Y - value / 1.2 * plot.Height / 2));
            }
            var brush = Enabled ? curveBrushes[stage] : "Nd.Brush.DisplayScale";
            ctx.DrawGeometry(null, new Pen(stage == selected ? Brush(brush) : Alpha(brush, .4), stage == selected ? 1.8 : 1.2),
                             Polyline(points, false, 0));
        }
        // Routing is clamped to 0..4 only for the name lookup; the stage count above uses the
        // unclamped value.
        Text(ctx, $"{FurnaceLayout.Routings[Math.Clamp(routing, 0, 4)]} · Stage {selected + 1}",
             new(3, 0), "Nd.Brush.DisplayTitle", 9);

        var meter = new Rect(size.Width - Meters - 2, Header, Meters, size.Height - Header - 3);
        // Columns 0 and 1 map -48..0 dB onto an empty-to-full bar, so -12 dB fills 0.75. Column 2
        // fills from the negated output over 24, so -6 fills 0.25.
        foreach (var (column, fill, brush) in new[]
                 { (0, (Db(Out(0)) + 48) / 48, "Nd.Brush.DisplayScale"),
                   (1, (Db(Out(1)) + 48) / 48, "Nd.Brush.DisplayAccent"),
                   (2, -Out(2) / 24, "Nd.Brush.DisplayAccent2") })
        {
            // Three bars with two 2-pixel gaps share the meter, so a 22-wide meter gives bars 6
            // pixels wide.
            var width = (meter.Width - 4) / 3;
            var bar = new Rect(meter.X + column * (width + 2), meter.Y, width, meter.Height);
            ctx.FillRectangle(Alpha("Nd.Brush.DisplayLine", .7), bar);
            var height = bar.Height * Math.Clamp(fill, 0, 1);
            // Column 2 grows down from the top edge; the other two grow up from the bottom.
            ctx.FillRectangle(Brush(Enabled ? brush : "Nd.Brush.DisplayScale"),
                              column == 2 ? new(bar.X, bar.Y, bar.Width, height) : new(bar.X, bar.Bottom - height, bar.Width, height));
        }
    }
}

/// <summary>Grain buffer, seen as a cloud: outline height follows sqrt(amplitude), age runs from
/// right (new) to left (old), grains are dots and the spray window is shaded. The position handle
/// is the knob you grab.</summary>
public sealed class GranularDisplay : LiveDisplay
{
    public GranularDisplay(ViewModels.DeviceBoxViewModel box)
        : base(box, "buffer", "position", "spray", "freeze", "size", "density", "sync", "division")
    {
        FollowsFrames = true;
        Cursor = new Cursor(StandardCursorType.SizeWestEast);
    }

    protected override string GestureLabel => "Move Grain Position";
    protected override bool GrabNearestOnClick => true;

    private double Output(int index) => index < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[index])
        ? Box.LiveOutputs[index]
        : double.NaN;

    /// <summary>
    /// Age 0, the newest, maps to the right edge and age 1 to the left edge; ages outside 0..1 are
    /// clamped.
    /// </summary>
    private static double XOfAge(double age, double width) => width * (1 - Math.Clamp(age, 0, 1));

    protected override IReadOnlyList<Point> Handles(Size size) =>
        [new(XOfAge(V("position", .1), size.Width), size.Height / 2)];

    /// <summary>
    /// The inverse of XOfAge, rounded to three decimals. Math.Max keeps a zero-width control from
    /// dividing by zero.
    /// </summary>
    protected override void Drag(int handle, Point position, Size size) =>
        P("position")?.SetValue(Math.Round(Math.Clamp(1 - position.X / Math.Max(1, size.Width), 0, 1) * 1000) / 1000);

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var width = size.Width;
        var mid = size.Height / 2;
        var amplitude = mid - 12;
        // Output slots: 0..127 cloud columns, 128 grain count, 129 set position, 130 freeze flag,
        // 133 scanner, then grain triples from 134.
        var frozen = Output(130) > .5;
        var accent = frozen ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.Range";
        var buffer = Math.Max(.25, V("buffer", 4));
        // Grid spacing in seconds widens with buffer length. A 4 s buffer gets 0.5 s steps, giving
        // seven lines from 0.5 to 3.5.
        var step = buffer > 10 ? 5 : buffer > 4 ? 1 : buffer > 1.5 ? .5 : .25;

        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", .7));
        for (var age = step; age < buffer; age += step)
        {
            // Rounding and adding .5 centres a 1-pixel line on a pixel, so it is drawn sharp.
            var x = Math.Round(XOfAge(age / buffer, width)) + .5;
            ctx.DrawLine(grid, new(x, 10), new(x, size.Height));
        }
        ctx.DrawLine(grid, new(0, Math.Round(mid) + .5), new(width, Math.Round(mid) + .5));

        // spray window: from the position back by the spray amount
        var position = V("position", .1);
        var spray = V("spray", .1);
        // The window extends from the position toward older ages by the spray amount, capped at
        // the buffer's oldest end. It is kept at least 1 pixel wide.
        var windowLeft = XOfAge(Math.Min(1, position + spray), width);
        var windowRight = XOfAge(position, width);
        ctx.DrawRectangle(Alpha("Nd.Brush.DisplayAccent", .1), null,
            new Rect(windowLeft, 10, Math.Max(1, windowRight - windowLeft), size.Height - 10));

        // cloud: 128 columns, outline height ~ sqrt(amplitude)
        var top = new List<Point>(128 + 2);
        for (var c = 0; c < 128; c++)
        {
            var sample = Output(c);
            // Non-finite or negative samples draw as zero height. The square root lifts quiet
            // columns, so 0.25 draws at half height.
            var amp = double.IsFinite(sample) ? Math.Min(1, Math.Sqrt(Math.Max(0, sample))) : 0;
            top.Add(new(width * (c + .5) / 128, mid - amplitude * amp));
        }
        var points = new List<Point>(top);
        // Walking the top outline backwards and mirroring it about the middle closes a symmetric
        // shape of 256 points.
        for (var c = top.Count - 1; c >= 0; c--)
            points.Add(new(top[c].X, 2 * mid - top[c].Y));
        ctx.DrawGeometry(Alpha(accent, Enabled ? .32 : .15),
            new Pen(Alpha(accent, Enabled ? .85 : .4)), Polygon(points));

        // scanner shade, then the position line
        var scanner = Output(133);
        // The shade covers everything older than the scanner's age. A scanner value of 1 or more,
        // or a missing one, draws no shade.
        if (double.IsFinite(scanner) && scanner < 1)
            ctx.DrawRectangle(Alpha("Nd.Brush.Display", .55), null,
                new Rect(0, 10, XOfAge(scanner, width), size.Height - 10));

        var handle = Handles(size)[0];
        var line = new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), 1.2);
        ctx.DrawLine(line, new(Math.Round(handle.X) + .5, 10), new(Math.Round(handle.X) + .5, size.Height));
        var set = Output(129);
        // The dashed line appears only when the set position differs from the parameter by more
        // than 0.002.
        if (double.IsFinite(set) && Math.Abs(set - position) > .002)
        {
            var setX = Math.Round(XOfAge(set, width)) + .5;
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayTitle", .6), 1, new DashStyle([2, 2], 0)),
                         new(setX, 10), new(setX, size.Height));
        }

        // grain ticks
        var tickBrush = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
        for (var grain = 0; grain < 32; grain++)
        {
            var age = Output(134 + 3 * grain);
            // The first non-finite age ends the list, including when the outputs array runs out
            // before 32 grains.
            if (!double.IsFinite(age)) break;
            var energy = Math.Clamp(Output(134 + 3 * grain + 1), 0, 1);
            var offset = Output(134 + 3 * grain + 2);
            var center = new Point(XOfAge(age, width), mid - (double.IsFinite(offset) ? offset : 0) * (amplitude - 4));
            // Energy 0..1 sets opacity from 0.25 to 0.95 and radius from 1.5 to 4.
            ctx.DrawEllipse(Alpha(tickBrush, .25 + .7 * energy), null, center, 1.5 + 2.5 * energy, 1.5 + 2.5 * energy);
        }
        Ring(ctx, handle, Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale", 4);

        // readout: grain count, rate and size
        var count = Output(128);
        // With sync on, the label is the division parameter's own formatted value, or empty if it
        // is missing. Otherwise it is the density per second.
        var division = V("sync") >= .5 ? P("division")?.Format(P("division")!.Value) ?? "" : Fmt.Num(V("density", 20), "0") + "/s";
        Text(ctx, $"{(double.IsFinite(count) ? (int)count : 0)} grains · {division} · {Fmt.Num(V("size", 120), "0")} ms",
             new(3, -1), "Nd.Brush.DisplayTitle", 9);
        Text(ctx, frozen ? "Frozen" : Fmt.Num(buffer, "0.##") + " s", new(width - 3, -1),
             frozen ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale", 9, true);
    }

    /// <summary>
    /// Expects at least one point and closes the figure back to the first.
    /// </summary>
    private static StreamGeometry Polygon(IReadOnlyList<Point> points)
    {
        var geometry = new StreamGeometry();
        using var figure = geometry.Open();
        figure.BeginFigure(points[0], true);
        for (var i = 1; i < points.Count; i++) figure.LineTo(points[i], true);
        figure.EndFigure(true);
        return geometry;
    }
}
