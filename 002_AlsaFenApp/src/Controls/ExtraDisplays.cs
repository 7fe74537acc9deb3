/*
 * Five Avalonia displays built on LiveDisplay draw a device box's parameters and live modulator
 * state. They read values and resources through the base helpers V, P, Brush, Alpha and Text.
 * XyPad and ShaperDisplay expose draggable points by overriding Handles and Drag, which convert
 * between parameter values and pixels. StepGrid handles pointer input itself and keeps one
 * Box.BeginGesture open from press to release, capture loss or detach. ExpressionDisplay and
 * BlackholeDisplay override only Render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

public sealed class XyPad : LiveDisplay
{
    /// <summary>
    /// Height in pixels of the division strip at the bottom; the pad area above it is Height minus
    /// Strip minus a 2 px gap.
    /// </summary>
    private const double Strip = 12;

    public XyPad(DeviceBoxViewModel box) : base(box, new[] { "sync", "division", "buffer_ms", "divisor" })
    {
        FollowsFrames = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    protected override string GestureLabel => "Move XY Pad";
    protected override bool GrabNearestOnClick => true;

    /// <summary>
    /// Each accessor calls XyRead separately and takes one element of the returned pair.
    /// </summary>
    private double XFraction() => XyRead().Item1;
    private double YFraction() => XyRead().Item2;

    /// <summary>
    /// Y is inverted so a fraction of 0 sits at the bottom of the pad area; with Height 112 the
    /// area is 98, and Y 0.25 lands at 98 - 24.5 = 73.5.
    /// </summary>
    protected override IReadOnlyList<Point> Handles(Size size)
    {
        var area = size.Height - Strip - 2;
        return new[] { new Point(XFraction() * size.Width, area - YFraction() * area) };
    }

    /// <summary>
    /// This is the inverse of Handles, and Math.Max(1, ...) avoids dividing by zero on a collapsed
    /// control. Nothing is clamped here, so a pointer outside the pad passes fractions below 0 or
    /// above 1 to XyMove.
    /// </summary>
    protected override void Drag(int handle, Point position, Size size)
    {
        var area = size.Height - Strip - 2;
        XyMove(position.X / Math.Max(1, size.Width), 1 - position.Y / Math.Max(1, area));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var area = size.Height - Strip - 2;
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        // Five interior lines at sixths; rounding then adding 0.5 centres each 1 px line on a
        // pixel.
        for (var i = 1; i < 6; i++)
        {
            var x = Math.Round(size.Width * i / 6) + 0.5;
            var y = Math.Round(area * i / 6) + 0.5;
            ctx.DrawLine(grid, new Point(x, 0), new Point(x, area));
            ctx.DrawLine(grid, new Point(0, y), new Point(size.Width, y));
        }
        var handle = Handles(size)[0];
        var crosshair = new Pen(Alpha("Nd.Brush.Range", 0.55));
        ctx.DrawLine(crosshair, new Point(handle.X, 0), new Point(handle.X, area));
        ctx.DrawLine(crosshair, new Point(0, handle.Y), new Point(size.Width, handle.Y));
        ctx.DrawEllipse(Alpha("Nd.Brush.DisplayAccent", 0.25), new Pen(Brush("Nd.Brush.DisplayAccent"), 2), handle, 7, 7);
        // When sync is on, the label is the division parameter's own formatting (empty if it is
        // absent); otherwise it is buffer_ms as whole milliseconds.
        var time = V("sync", 0) >= 0.5 ? P("division")?.Format(V("division")) ?? "" : $"{V("buffer_ms", 125):0} ms";
        Text(ctx, $"{time}  ÷ {V("divisor", 4).ToString("0.0", CultureInfo.InvariantCulture)}", new Point(3, 2), "Nd.Brush.DisplayTitle");

        var strip = new Rect(0, size.Height - Strip, size.Width, Strip);
        ctx.DrawRectangle(Brush("Nd.Brush.ControlBg"), null, strip);
        // The strip is cut into slots of width 1/divisor, with the divisor floored at 1. Only the
        // first slot is fully opaque. Min(slot, 1 - phase) trims a fractional last slot: divisor
        // 2.5 gives 0.4, 0.4 and 0.2. The 0.999999999 bound keeps accumulated rounding, as with
        // thirds, from adding a sliver slot.
        var slot = 1 / Math.Max(1d, V("divisor", 4));
        var phase = 0d;
        while (phase < 0.999999999)
        {
            ctx.DrawRectangle(phase == 0 ? Brush("Nd.Brush.Range") : Alpha("Nd.Brush.Range", 0.45), null,
                new Rect(strip.X + phase * strip.Width + .5, strip.Y + 1, Math.Max(1, Math.Min(slot, 1 - phase) * strip.Width - 1), 10));
            phase += slot;
        }
        // MeterValue is clamped to 0..1 before it is scaled to the strip width.
        var progress = Math.Clamp(Box.MeterValue, 0, 1) * strip.Width;
        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayTitle"), 1.5), new Point(progress, strip.Y), new Point(progress, strip.Bottom));
    }
}

public sealed class ShaperDisplay : LiveDisplay
{
    public ShaperDisplay(DeviceBoxViewModel box) : base(box) { }
    protected override string GestureLabel => "Edit Shape";

    /// <summary>
    /// Points are returned unsorted, so index i always pairs with parameters p{i+1}_x and p{i+1}_y,
    /// as Drag relies on.
    /// </summary>
    private (double, double)[] Points() =>
        Enumerable.Range(1, 8).Select(i => (V($"p{i}_x"), V($"p{i}_y"))).ToArray();

    /// <summary>
    /// The points are sorted by x and treated as a loop. Left starts as the last point shifted by
    /// -1, so a phase before the first point interpolates across the 0/1 seam. Example: first point
    /// (0.1, 0.5), last point (0.9, -0.5), phase 0.05 gives left (-0.1, -0.5), right (0.1, 0.5), t
    /// = 0.75, result 0.25.
    /// </summary>
    private double Evaluate(double phase)
    {
        var points = Points().OrderBy(p => p.Item1).ToArray();
        var curve = (int)Math.Round(V("curve"));
        var left = (points[^1].Item1 - 1, points[^1].Item2);
        var right = points[0];
        for (var i = 0; i < points.Length; i++)
        {
            if (phase < points[i].Item1) { right = points[i]; break; }
            left = points[i];
            // Past the last point, the right neighbour is the first point shifted by +1, which
            // closes the loop.
            right = i + 1 < points.Length ? points[i + 1] : (points[0].Item1 + 1, points[0].Item2);
        }
        var span = right.Item1 - left.Item1;
        // Coincident x values give a zero span, and t = 1 then takes the right value. Curve 2
        // holds the left value as a step, curve 1 eases with a cosine, and any other value is
        // linear.
        var t = span > 1e-9 ? Math.Clamp((phase - left.Item1) / span, 0, 1) : 1;
        if (curve == 2) t = 0;
        else if (curve == 1) t = .5 - .5 * Math.Cos(Math.PI * t);
        return left.Item2 + (right.Item2 - left.Item2) * t;
    }

    /// <summary>
    /// X 0..1 maps across the width with 4 px margins, and y -1..1 maps around the vertical centre
    /// with a 5 px margin, positive upward.
    /// </summary>
    private Point At(double x, double y, Size size) =>
        new(4 + x * (size.Width - 8), size.Height / 2 - y * (size.Height / 2 - 5));

    protected override IReadOnlyList<Point> Handles(Size size) =>
        Points().Select(p => At(p.Item1, p.Item2, size)).ToList();

    /// <summary>
    /// This inverts At with x clamped to 0..1 and y to -1..1. Because Points is unsorted, a handle
    /// can be dragged past its neighbours without changing which parameter it edits.
    /// </summary>
    protected override void Drag(int handle, Point position, Size size)
    {
        P($"p{handle + 1}_x")?.SetValue(Math.Clamp((position.X - 4) / Math.Max(1, size.Width - 8), 0, 1));
        P($"p{handle + 1}_y")?.SetValue(Math.Clamp((size.Height / 2 - position.Y) / Math.Max(1, size.Height / 2 - 5), -1, 1));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        for (var i = 1; i < 8; i++)
        {
            var x = Math.Round(4 + (size.Width - 8) * i / 8) + 0.5;
            ctx.DrawLine(grid, new Point(x, 0), new Point(x, size.Height));
        }
        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayLine")), new Point(0, Math.Round(size.Height / 2) + .5),
            new Point(size.Width, Math.Round(size.Height / 2) + .5));
        var points = new List<Point>();
        // Roughly one sample per pixel, and at least 16 samples; the 1.0001 bound still includes x
        // = 1 despite floating-point drift.
        for (var x = 0.0; x <= 1.0001; x += 1 / Math.Max(16, size.Width))
            points.Add(At(x, Evaluate(x), size));
        ctx.DrawGeometry(Alpha("Nd.Brush.Range", 0.13), null, Polyline(points, true, size.Height / 2));
        ctx.DrawGeometry(null,
            new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.7), Polyline(points));
        // The playhead is drawn only when the box reports a finite modulator phase.
        if (double.IsFinite(Box.ModulatorPhase))
        {
            var x = At(Box.ModulatorPhase, 0, size).X;
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayTitle", 0.7)), new Point(x, 0), new Point(x, size.Height));
        }
        foreach (var p in Handles(size)) Square(ctx, p, "Nd.Brush.DisplayAccent", 5);
    }
}

public sealed class ExpressionDisplay : LiveDisplay
{
    public ExpressionDisplay(DeviceBoxViewModel box) : base(box, new[] { "curve", "min", "max" })
    {
        FollowsFrames = true;
    }

    /// <summary>
    /// The sign of curve picks the bend and its magnitude sets the exponent, from 1 to 4 for
    /// |curve| up to 1. With curve 0.5 the exponent is 2.5 and input 0.5 gives 0.177; with curve
    /// -0.5 it gives 0.823. The result is then scaled into min..max, where max defaults to 1.
    /// </summary>
    private double Map(double v)
    {
        var curve = V("curve");
        var exponent = 1 + 3 * Math.Abs(curve);
        var shaped = curve >= 0 ? Math.Pow(v, exponent) : 1 - Math.Pow(1 - v, exponent);
        return V("min") + (V("max", 1) - V("min")) * shaped;
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        for (var i = 1; i < 4; i++)
        {
            var x = Math.Round(size.Width * i / 4) + .5;
            var y = Math.Round(size.Height * i / 4) + .5;
            ctx.DrawLine(grid, new Point(x, 0), new Point(x, size.Height));
            ctx.DrawLine(grid, new Point(0, y), new Point(size.Width, y));
        }
        // Input runs left to right and output bottom to top, each inside a 4 px margin.
        Point At(double input, double output) => new(4 + (size.Width - 8) * input, size.Height - 4 - (size.Height - 8) * output);
        var points = Enumerable.Range(0, 101).Select(i => At(i / 100.0, Map(i / 100.0))).ToList();
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.7),
            Polyline(points));
        // The live output is clamped to 0..1 and drawn on the curve's vertical scale without
        // passing through Map.
        var value = size.Height - 4 - (size.Height - 8) * Math.Clamp(Box.ModulatorOutput, 0, 1);
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayAccent", 0.7)), new Point(0, value), new Point(size.Width, value));
        Text(ctx, "In", new Point(size.Width - 4, size.Height - 13), "Nd.Brush.DisplayScale", right: true);
        Text(ctx, "Out", new Point(4, 2), "Nd.Brush.DisplayScale");
    }
}

public sealed class StepGrid : LiveDisplay
{
    /// <summary>
    /// Page and lane are functions read on every event and render, so a change by the caller takes
    /// effect at once.
    /// </summary>
    public StepGrid(DeviceBoxViewModel box, Func<int> page, Func<int> lane) : base(box)
    {
        _page = page;
        _lane = lane;
        FollowsFrames = true;
    }
    /// <summary>
    /// Indexed by the lane function to build the step parameter suffix; index 0, note, is dragged
    /// relatively while the other lanes follow the pointer height.
    /// </summary>
    private static readonly string[] Lanes = { "note", "velocity", "length", "chance", "mod" };
    private readonly Func<int> _page;
    private readonly Func<int> _lane;
    private const double Header = 13;
    /// <summary>
    /// -1 means no drag is active, and pointer moves are then ignored.
    /// </summary>
    private int _dragStep = -1;
    private bool _dragToggle;
    private double _dragStartY;
    private double _dragStartValue;
    private IDisposable? _gesture;
    /// <summary>
    /// Keeps the parameter and its value from before the last press. A press on a non-note lane
    /// already jumps the value, so a following double-click can put it back.
    /// </summary>
    private (ParamViewModel Parameter, double StartValue)? _clicked;

    /// <summary>
    /// Sixteen columns per page with the column clamped to 0..15. At width 320, x 45 is column 2,
    /// so on page 1 this is step 18, whose parameters are s19_*.
    /// </summary>
    private int StepAt(double x, Size size) => _page() * 16 + Math.Clamp((int)(x / (size.Width / 16)), 0, 15);

    /// <summary>
    /// An empty or inverted range yields 0 instead of dividing by zero.
    /// </summary>
    private double Fraction(ParamViewModel p) => p.Info.Max > p.Info.Min
        ? (p.Value - p.Info.Min) / (p.Info.Max - p.Info.Min) : 0;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || !Enabled) return;
        var position = e.GetPosition(this);
        _dragStep = StepAt(position.X, Bounds.Size);
        _dragToggle = position.Y < Header;
        // A type gesture below the header opens numeric entry over the step's cell. If it is a
        // double-click on the parameter pressed just before, that press's jump is first undone in
        // its own gesture.
        if (!_dragToggle && NumericEntry.IsTypeGesture(e))
        {
            var parameter = P($"s{_dragStep + 1}_{Lanes[_lane()]}");
            if (parameter is not null)
            {
                if (e.ClickCount == 2 && _clicked is { } pending && ReferenceEquals(pending.Parameter, parameter))
                    using (Box.BeginGesture("Edit Step")) parameter.SetValue(pending.StartValue);
                _clicked = null;
                var cell = (_dragStep - _page() * 16) * Bounds.Width / 16;
                NumericEntry.Open(this, NumericField.For(parameter, parameter.Name), null,
                    new Rect(cell, Header, Bounds.Width / 16, Bounds.Height - Header));
                _dragStep = -1;
                e.Handled = true;
                return;
            }
        }
        // Any gesture left over from an earlier press is closed before a new one starts.
        _gesture?.Dispose();
        _gesture = Box.BeginGesture(_dragToggle ? "Toggle Step" : "Edit Step");
        // A header press toggles the step's on parameter immediately and closes the gesture, so it
        // is a single undoable action with no drag.
        if (_dragToggle)
        {
            P($"s{_dragStep + 1}_on")?.Toggle();
            _gesture.Dispose();
            _gesture = null;
            _dragStep = -1;
            e.Handled = true;
            return;
        }
        var parameterForLane = P($"s{_dragStep + 1}_{Lanes[_lane()]}");
        if (parameterForLane is not null)
        {
            _dragStartY = position.Y;
            _dragStartValue = parameterForLane.Value;
            _clicked = (parameterForLane, parameterForLane.Value);
            // Non-note lanes jump to the pointer height on press; the note lane changes only once
            // the pointer moves.
            if (_lane() != 0)
                parameterForLane.SetValue(parameterForLane.Info.Min +
                    (parameterForLane.Info.Max - parameterForLane.Info.Min) *
                    Math.Clamp(1 - (position.Y - Header) / (Bounds.Height - Header), 0, 1));
        }
        // Capture keeps moves and the release coming to this control when the pointer leaves it.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_dragStep < 0) return;
        // Any movement clears the pending click so a later double-click won't restore an old
        // value.
        _clicked = null;
        var position = e.GetPosition(this);
        // The note lane stays on the pressed step, while other lanes paint across steps as the
        // pointer moves sideways.
        var step = _lane() == 0 ? _dragStep : StepAt(position.X, Bounds.Size);
        var lane = P($"s{step + 1}_{Lanes[_lane()]}");
        if (lane is null) return;
        if (_lane() == 0)
        {
            // Four pixels per unit from the start value. Starting at 60 and moving up 10 px gives
            // 62.5, which Math.Round rounds to even as 62.
            lane.SetValue(Math.Round(_dragStartValue + (_dragStartY - position.Y) / 4));
        }
        else
        {
            // The top of the lane area maps to the parameter maximum and the bottom to its
            // minimum.
            lane.SetValue(lane.Info.Min + (lane.Info.Max - lane.Info.Min) *
                Math.Clamp(1 - (position.Y - Header) / (Bounds.Height - Header), 0, 1));
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // Capture is released only if a drag was active, but EndDrag always runs.
        if (_dragStep >= 0) e.Pointer.Capture(null);
        EndDrag();
    }

    /// <summary>
    /// Losing capture, for example to another control, also closes the open gesture.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        EndDrag();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        EndDrag();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Safe to call repeatedly; it clears the drag and closes any gesture.
    /// </summary>
    private void EndDrag()
    {
        _dragStep = -1;
        _gesture?.Dispose();
        _gesture = null;
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var width = size.Width / 16;
        var page = _page();
        var laneName = Lanes[_lane()];
        // The step count defaults to 16, and the playing step is phase times length: phase 0.5
        // with 16 steps highlights index 8, labelled 9.
        var length = (int)Math.Round(V("steps", 16));
        var current = double.IsFinite(Box.ModulatorPhase)
            ? (int)(Box.ModulatorPhase * length) : -1;
        // The note scale spans the page's lowest and highest notes, widened to at least 48..72 so
        // a narrow spread does not fill the whole height.
        var notes = Enumerable.Range(page * 16 + 1, 16).Select(s => V($"s{s}_note", 60)).ToArray();
        var bottom = Math.Min(notes.Min(), 48);
        var top = Math.Max(notes.Max(), 72);

        for (var i = 0; i < 16; i++)
        {
            var step = page * 16 + i;
            var left = i * width;
            // Steps past the sequence length, and steps that are off, are drawn in the dim scale
            // colour.
            var exists = step < length;
            var on = V($"s{step + 1}_on") >= 0.5;
            var header = new Rect(left + 1, 1, width - 2, Header - 2);
            ctx.DrawRectangle(on && exists ? Brush("Nd.Brush.ControlOn") : Brush("Nd.Brush.ControlBg"),
                step == current ? new Pen(Brush("Nd.Brush.DisplayTitle")) : null, header);
            Text(ctx, (step + 1).ToString(CultureInfo.InvariantCulture),
                new Point(left + width / 2, 1), on && exists ? "Nd.Brush.Display" : "Nd.Brush.DisplayScale", center: true);

            var lane = new Rect(left + 1, Header + 1, width - 2, size.Height - Header - 2);
            // Every fourth column gets a faint background to mark groups of four.
            if (i % 4 == 0) ctx.DrawRectangle(Alpha("Nd.Brush.DisplayLine", 0.35), null, lane);
            var parameter = P($"s{step + 1}_{laneName}");
            if (parameter is null) continue;
            var fill = !exists || !on ? "Nd.Brush.DisplayScale"
                : step == current ? "Nd.Brush.DisplayAccent" : "Nd.Brush.Range";
            if (laneName == "note")
            {
                // With bottom 48 and top 72, note 60 sits halfway up the lane's usable height. The
                // 22 px and 10 px offsets leave room for the 8 px bar and the label above it.
                var y = lane.Bottom - (lane.Height - 22) * (parameter.Value - bottom) / Math.Max(1, top - bottom) - 10;
                ctx.DrawRectangle(Brush(fill), null, new Rect(lane.X + 1, y, lane.Width - 2, 8));
                Text(ctx, parameter.Format(parameter.Value), new Point(lane.X + lane.Width / 2, y - 11),
                    fill, center: true);
            }
            else if (laneName == "mod")
            {
                // Mod is drawn bipolar from the lane centre, with 1 reaching the top and -1 the
                // bottom, and never less than 1 px tall.
                var center = lane.Y + lane.Height / 2;
                var value = center - lane.Height / 2 * parameter.Value;
                ctx.DrawRectangle(Brush(fill), null,
                    new Rect(lane.X + 2, Math.Min(center, value), lane.Width - 4, Math.Max(1, Math.Abs(value - center))));
            }
            else
            {
                // Other lanes fill upward in proportion to the value's position in its range.
                var height = lane.Height * Fraction(parameter);
                ctx.DrawRectangle(Brush(fill), null, new Rect(lane.X + 2, lane.Bottom - height, lane.Width - 4, Math.Max(1, height)));
            }
        }
    }
}

public sealed class BlackholeDisplay : LiveDisplay
{
    public BlackholeDisplay(DeviceBoxViewModel box) : base(box,
        new[] { "gravity", "size", "feedback", "freeze", "mix", "mod_depth", "mod_rate" })
    {
        FollowsFrames = true;
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        ctx.DrawRectangle(Brush("Nd.Brush.Display"), null, new Rect(0, 0, size.Width, size.Height));
        // Drawing is clipped 1 px inside the background until Render returns and the using scope
        // ends.
        using var _ = ctx.PushClip(new Rect(1, 1, Math.Max(1, size.Width - 2), Math.Max(1, size.Height - 2)));
        // Percent parameters become fractions. Gravity keeps its sign in -1..1, and size is
        // floored at 0.10 so the shape never collapses.
        var gravity = Math.Clamp(V("gravity", 35) / 100, -1, 1);
        var intensity = Math.Clamp(V("size", 70) / 100, 0.10, 1.0);
        var feedback = Math.Clamp(V("feedback", 65) / 100, 0, 1);
        var modulation = Math.Clamp(V("mod_depth", 45) / 100, 0, 1);
        var frozen = V("freeze") >= 0.5;
        var cx = size.Width * 0.50;
        var cy = size.Height * 0.48 - gravity * 7;
        var rx = size.Width * 0.44 * (0.48 + 0.52 * intensity);
        var eventR = 4.5 + 4.5 * intensity;
        // The eye shifts down for positive gravity and up for negative, scaled by feedback:
        // gravity 0.35 with feedback 0.65 gives 0.35 × 16 × 0.825 ≈ 4.6 px.
        var throat = gravity * 16 * (0.5 + 0.5 * feedback);
        var accent = frozen ? "Nd.Brush.Range"
            : Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
        var lensing = new Pen(Alpha("Nd.Brush.DisplayLine", 0.55), 0.9);
        var eye = new Point(cx, cy + throat);
        // Eight lines at 45° steps, rotated by up to 0.25 rad by modulation depth, each bent
        // through a control point and meeting at the eye.
        for (var i = 0; i < 8; i++)
        {
            var angle = i * Math.PI / 4 + 0.25 * modulation;
            var outer = new Point(cx + Math.Cos(angle) * rx, cy + Math.Sin(angle) * (rx * .38));
            var curveAmount = 0.45;
            var control = new Point(cx + Math.Cos(angle + gravity * .35) * (rx * curveAmount),
                cy + Math.Sin(angle + gravity * .35) * (rx * .38 * curveAmount) + throat * .65);
            ctx.DrawLine(lensing, outer, control);
            ctx.DrawLine(lensing, control, eye);
        }
        // Rings are drawn from the outermost inward. Gravity sets the exponent: at gravity 1 a
        // ring at 0.6 pulls to about 0.68, and at gravity -1 to about 0.46.
        for (var ring = 5; ring >= 1; ring--)
        {
            var shrink = ring / 5.0;
            var pull = gravity >= 0 ? Math.Pow(shrink, .75 + .45 * (1 - gravity))
                : Math.Pow(shrink, 1.15 - .35 * gravity);
            var radius = eventR + (rx - eventR) * pull;
            var width = radius * (.36 + .08 * modulation);
            var y = cy + throat * (1 - pull);
            // Inner rings are more opaque and feedback strengthens all of them; freeze boosts
            // alpha by 1.35, capped at 0.95.
            var alpha = (.22 + .58 * (1 - shrink)) * (.55 + .45 * feedback);
            if (frozen) alpha = Math.Min(.95, alpha * 1.35);
            var pen = new Pen(Alpha(accent, alpha), ring == 1 ? 1.6 : 1.1);
            ctx.DrawEllipse(null, pen, new Point(cx, y), radius, width);
        }
        ctx.DrawEllipse(Alpha(accent, frozen ? .32 : .18), null, eye, eventR * 1.65, eventR * .95);
        ctx.DrawEllipse(Brush("Nd.Brush.Display"), new Pen(Brush(accent), 1.8), eye, eventR, eventR * .78);
        Text(ctx, "BLACKHOLE", new Point(5, 3), "Nd.Brush.DisplayScale");
        // Freeze takes precedence; otherwise gravity below -0.05 shows REVERSE.
        var label = frozen ? "FREEZE" : gravity < -.05 ? "REVERSE" : "COSMIC";
        Text(ctx, label, new Point(cx, size.Height - 13), frozen ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale", center: true);
    }
}
