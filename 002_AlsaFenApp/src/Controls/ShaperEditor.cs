/*
 * Draws and edits a device's volume shaper, reading breakpoints, step values and live outputs from
 * the device box's parameters and turning pointer gestures into "volumeshaper.*" commands run by
 * the box's owner. Render draws a grid and then either the gate steps or every enabled lane's
 * curve, sampled through VolumeShaperLayout.Evaluate, and adds a playhead from live output 0. A
 * press chooses one action, opens a gesture from Box.BeginGesture in _edit, and stores a _drag
 * closure that pointer moves replay. EndEdit clears both and disposes the gesture, and release,
 * capture loss, detaching and every new press all go through it. Unit phase and level map to a
 * plot rectangle with margins of 15 px at the top and 5 px at the bottom and sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// The volume shaper's drawing surface: one trace per enabled lane over a
/// shared grid, breakpoints drawn as rings, a square handle at each segment
/// midpoint whose drag bends that segment, and the live playhead. Step mode
/// shows the gate steps instead; double-click toggles a step open/closed; a
/// drag sweeps levels across every crossed step.
public sealed class ShaperEditor : LiveDisplay
{
    /// <summary>
    /// Pixel radius for picking a breakpoint ring; curve handles use a square reaching HitRadius -
    /// 2 = 5 px from their centre.
    /// </summary>
    private const double HitRadius = 7.0;
    /// <summary>
    /// Read on every use through Lane, so a change of the selected lane takes effect at the next
    /// render or press.
    /// </summary>
    private readonly Func<int> _lane;
    /// <summary>
    /// Gesture opened by a press and kept until EndEdit disposes it.
    /// </summary>
    private IDisposable? _edit;
    /// <summary>
    /// Per-press closure holding the lane, index and starting values; while it is non-null, moves
    /// run it and a release ends the edit.
    /// </summary>
    private Action<Point, KeyModifiers>? _drag;
    private const double Top = 15;
    private const double Bottom = 5;
    private const double Side = 5;
    /// <summary>
    /// Index of the point created by the previous press, kept so that the second click of the
    /// double-click that created it does not delete it; each curve-mode press clears it.
    /// </summary>
    private int _justAdded = -1;

    public ShaperEditor(DeviceBoxViewModel box, Func<int> lane)
        : base(box, Watched().ToArray())
    {
        _lane = lane;
        FollowsFrames = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    /// <summary>
    /// Every id the drawing depends on: 12 general ids, then for each of 5 lanes a point count and
    /// x/y/curve ids for 16 slots, then level and gate ids for 32 steps, which gives 321 ids in
    /// all.
    /// </summary>
    private static IEnumerable<string> Watched()
    {
        foreach (var id in new[] { "vol_mode", "steps", "rate", "sync", "hz", "phase",
            "vol_on", "filt_on", "pan_on", "width_on", "filt_low", "filt_high" })
            yield return id;
        for (var l = 0; l < 5; l++)
        {
            yield return VolumeShaperLayout.PointsId(l);
            for (var i = 0; i < 16; i++)
            {
                yield return VolumeShaperLayout.XId(l, i);
                yield return VolumeShaperLayout.YId(l, i);
                yield return VolumeShaperLayout.CurveId(l, i);
            }
        }
        for (var i = 0; i < 32; i++)
        {
            yield return VolumeShaperLayout.StepLevelId(i);
            yield return VolumeShaperLayout.StepGateId(i);
        }
    }

    /// <summary>
    /// A callback value of 7 becomes lane 4 and -1 becomes lane 0.
    /// </summary>
    public int Lane => Math.Clamp(_lane(), 0, 4);
    /// <summary>
    /// Only lane 0 can be shown as steps; the other lanes always draw curves, whatever vol_mode
    /// holds.
    /// </summary>
    public bool StepMode => Lane == 0 && V("vol_mode", 0) >= 0.5;
    /// <summary>
    /// Rounds and clamps the stored count, so 40 gives 32 and 0.4 gives 1.
    /// </summary>
    public int Steps => Math.Clamp((int)Math.Round(V("steps", 16)), 1, 32);

    public IReadOnlyList<ShaperPoint> Points(int lane) =>
        VolumeShaperLayout.Read(id => V(id, 0), lane);

    private bool LaneOn(int lane) => V(VolumeShaperLayout.OnId(lane), 0) >= 0.5;

    /// <summary>
    /// NaN when the box reports fewer outputs; callers test for a finite value, so a missing output
    /// hides the playhead or readout.
    /// </summary>
    private double Out(int i) => i < Box.LiveOutputs.Count ? Box.LiveOutputs[i] : double.NaN;

    /// <summary>
    /// Floored at 1 so that FromScreen and the step math never divide by zero when the control is
    /// very small.
    /// </summary>
    private double PlotHeight => Math.Max(1, Bounds.Height - 15 - 5);
    private double PlotWidth => Math.Max(1, Bounds.Width - 10);

    /// Unit position -> screen: x/y in [0,1], y up.
    public Point ToScreen(double x, double y) =>
        new(5 + x * PlotWidth, 15 + (1 - y) * PlotHeight);

    /// <summary>
    /// Inverse of ToScreen, clamped to the unit square, so dragging outside the plot pins x or y to
    /// 0 or 1.
    /// </summary>
    private (double x, double y) FromScreen(Point p) =>
        (Math.Clamp((p.X - 5) / PlotWidth, 0, 1), Math.Clamp(1 - (p.Y - 15) / PlotHeight, 0, 1));

    /// The handle at a segment's phase midpoint.
    public Point CurveHandle(IReadOnlyList<ShaperPoint> points, int i)
    {
        var a = points[i];
        // The last segment wraps to the first point one cycle later, but its end is capped at 1;
        // with points at 0.2 and 0.6 the last handle sits at (0.6 + min(1.2, 1)) / 2 = 0.8.
        var b = i + 1 < points.Count ? points[i + 1].X : points[0].X + 1;
        var mid = (a.X + Math.Min(b, 1)) / 2;
        // The handle's y comes from Evaluate, so it sits on the drawn curve.
        return ToScreen(mid, VolumeShaperLayout.Evaluate(points, mid));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        var faint = new Pen(Alpha("Nd.Brush.DisplayLine", 0.4));
        // There is one column per step in step mode and 16 otherwise; every fourth line uses the
        // stronger pen.
        var steps = StepMode ? Steps : 16;
        for (var i = 0; i <= steps; i++)
        {
            // Rounding and adding 0.5 centres each 1 px line on a pixel row or column.
            var x = Math.Round(ToScreen(i / (double)steps, 0).X) + 0.5;
            ctx.DrawLine(i % 4 == 0 ? grid : faint, new Point(x, 15), new Point(x, size.Height - 5));
        }
        // The 1.0001 bound keeps the top line at level 1 inside the loop; levels 0, 0.5 and 1 use
        // the stronger pen.
        for (double level = 0; level <= 1.0001; level += 0.25)
        {
            var y = Math.Round(ToScreen(0, level).Y) + 0.5;
            ctx.DrawLine(level == 0.5 || level <= 0 || level >= 1 ? grid : faint,
                new Point(5, y), new Point(size.Width - 5, y));
        }
        var accent = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";

        if (StepMode)
            RenderSteps(ctx, size, accent);
        else
        {
            // Other enabled lanes are drawn faintly behind the selected lane, which is drawn last.
            for (var l = 0; l < 5; l++)
            {
                if (l == Lane || !LaneOn(l)) continue;
                ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayScale", 0.55)), Polyline(Trace(Points(l), size), false, 0));
            }
            var current = Points(Lane);
            // Lane 4 also gets a dashed diagonal from (0,0) to (1,1) as a reference line.
            if (Lane == 4)
                ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", 0.8)) { DashStyle = new DashStyle(new[] { 3.0, 3.0 }, 0) },
                    ToScreen(0, 0), ToScreen(1, 1));
            var points = Trace(current, size);
            // The fill closes down to the plot bottom and is lighter when the selected lane is
            // switched off.
            ctx.DrawGeometry(Alpha(accent, LaneOn(Lane) ? 0.18 : 0.08), null, Polyline(points, true, size.Height - 5));
            ctx.DrawGeometry(null, new Pen(Brush(accent), LaneOn(Lane) ? 1.5 : 1), Polyline(points, false, 0));
            // Rings are drawn after the squares, so a breakpoint stays visible where it overlaps a
            // handle.
            for (var i = 0; i < current.Count; i++)
            {
                Square(ctx, CurveHandle(current, i), "Nd.Brush.DisplayScale");
                Ring(ctx, ToScreen(current[i].X, current[i].Y), accent, 3.5);
            }
        }
        // Live output 0 supplies the phase; the playhead and its dot are drawn only while it is
        // finite.
        var phase = Out(0);
        if (double.IsFinite(phase))
        {
            var x = Math.Round(ToScreen(phase, 0).X) + 0.5;
            ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayTitle")), new Point(x, 15), new Point(x, size.Height - 5));
            var level = StepMode ? StepValue(phase) : VolumeShaperLayout.Evaluate(Points(Lane), phase);
            ctx.DrawEllipse(Brush("Nd.Brush.DisplayTitle"), null, ToScreen(phase, level), 2.5, 2.5);
        }
        // When synced, the rounded rate index is clamped into RateLabels; otherwise the free rate
        // is shown in Hz.
        var sync = V("sync", 0) >= 0.5
            ? VolumeShaperLayout.RateLabels[Math.Clamp((int)Math.Round(V("rate", 0)), 0, VolumeShaperLayout.RateLabels.Length - 1)]
            : Fmt.Num(V("hz", 0), "0.00") + " Hz";
        var mode = StepMode
            ? $"Gate · {Steps} × {VolumeShaperLayout.RateLabels[Math.Clamp((int)Math.Round(V("step_rate", 4)), 0, VolumeShaperLayout.RateLabels.Length - 1)]}"
            : VolumeShaperLayout.LaneNames[Lane] + " · " + sync;
        Text(ctx, mode, new Point(3, 0), LaneOn(Lane) ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale");
        Text(ctx, Readout(), new Point(size.Width - 3, 0), "Nd.Brush.DisplayScale", 9, true);
    }

    private List<Point> Trace(IReadOnlyList<ShaperPoint> points, Size size)
    {
        // One sample per plot pixel, at least 2; the phase passed to Evaluate is held just below
        // 1, while the last x still lands on the right edge.
        var n = Math.Max(2, (int)PlotWidth);
        var result = new List<Point>(n + 1);
        for (var i = 0; i <= n; i++)
        {
            var phase = Math.Min(i / (double)n, 0.999999999);
            result.Add(ToScreen(i / (double)n, VolumeShaperLayout.Evaluate(points, phase)));
        }
        return result;
    }

    private double StepValue(double phase)
    {
        // With 16 steps and phase 0.53, 8.48 gives step 8 and a fraction of 0.48 into it; with a
        // gate of 0.5 that returns the step's level, but a fraction of 0.6 would return 0.
        var step = Math.Clamp((int)(phase * Steps), 0, Steps - 1);
        var within = phase * Steps - step;
        return within >= V(VolumeShaperLayout.StepGateId(step), 0.5)
            ? 0 : V(VolumeShaperLayout.StepLevelId(step), 1.0);
    }

    private void RenderSteps(DrawingContext ctx, Size size, string accent)
    {
        var steps = Steps;
        var cell = PlotWidth / steps;
        // Live output 5 is floored to the playing step; when it is NaN, -1 means no step is
        // highlighted.
        var current = double.IsFinite(Out(5)) ? (int)Math.Floor(Out(5)) : -1;
        var bottom = size.Height - 5;
        for (var i = 0; i < steps; i++)
        {
            var level = V(VolumeShaperLayout.StepLevelId(i), 1.0);
            var gate = V(VolumeShaperLayout.StepGateId(i), 0.5);
            var top = ToScreen(0, level).Y;
            var x = 5 + i * cell;
            // Gate length is the body's width.
            var body = new Rect(x + 1, top, Math.Max(1, (cell - 2) * gate), Math.Max(0, bottom - top));
            ctx.DrawRectangle(i == current ? Brush(accent) : Alpha(accent, LaneOn(0) ? 0.55 : 0.3), null, body);
            // The outline always spans the full cell, so a short gate remains readable against it.
            ctx.DrawRectangle(null, new Pen(Alpha("Nd.Brush.DisplayScale", 0.5)),
                new Rect(x + 1, 15, Math.Max(1, cell - 2), PlotHeight));
        }
    }

    private string Readout()
    {
        // Shows a fraction as a whole percent, so 1.5 gives "150 %".
        string Percent(double v) => Fmt.Num(v * 100, "0") + " %";
        switch (Lane)
        {
            case 0:
                var gain = Out(1);
                if (!double.IsFinite(gain)) return "";
                // Output 1 is gain; 0.5 reads as -6.0 dB, and anything at or below 1e-4 shows as
                // minus infinity.
                return gain <= 1e-4 ? "−∞ dB" : Fmt.Signed(20 * Math.Log10(gain), "0.0") + " dB";
            case 1:
                var hz = Out(8);
                if (!double.IsFinite(hz)) return "";
                return hz < 1000 ? Fmt.Num(hz, "0") + " Hz" : Fmt.Num(hz / 1000, "0.0") + " kHz";
            case 2:
                var pan = Out(3);
                if (!double.IsFinite(pan)) return "";
                // Maps the 0..1 output to -1..1 and scales it by depth; 0.75 with depth 1 gives
                // 0.5, shown as "25R".
                var offset = (2 * pan - 1) * V("pan_depth", 1);
                return Math.Abs(offset) < 0.005 ? "C" : Fmt.Num(Math.Abs(offset) * 50, "0") + (offset > 0 ? "R" : "L");
            case 3:
                var width = Out(4);
                if (!double.IsFinite(width)) return "";
                // With width output 1 and depth 1 this gives 1 + 1 = 200 %.
                return Percent(1 + V("width_depth", 1) * (2 * width - 1));
            default:
                var value = Out(9);
                var phase = Out(0);
                if (!double.IsFinite(value) || !double.IsFinite(phase)) return "";
                // A lag below 0.002 of a cycle reads as "Normal"; 0.1 shows as 10 % of cycle.
                var offset2 = (phase - value) * V("time_depth", 1);
                return offset2 < 0.002 ? "Normal" : "−" + Fmt.Num(offset2 * 100, "0") + " % of cycle";
        }
    }

    private JsonObject Args(JsonObject extra)
    {
        // Adds the ids to the caller's object and returns that same object, which is mutated.
        extra["trackId"] = Box.TrackId;
        extra["deviceId"] = Box.DeviceId;
        return extra;
    }

    private void Run(string command, JsonObject args) => Box.Owner.Execute(command, Args(args));

    /// <summary>
    /// Returns the nearest ring within HitRadius, or -1 when none is; since only a strictly greater
    /// distance is skipped, a later point at an equal distance wins.
    /// </summary>
    private int HitPoint(IReadOnlyList<ShaperPoint> points, Point at)
    {
        var best = -1;
        var bestDistance = HitRadius;
        for (var i = 0; i < points.Count; i++)
        {
            var handle = ToScreen(points[i].X, points[i].Y);
            var distance = Math.Sqrt(Math.Pow(handle.X - at.X, 2) + Math.Pow(handle.Y - at.Y, 2));
            if (distance > bestDistance) continue;
            bestDistance = distance;
            best = i;
        }
        return best;
    }

    /// <summary>
    /// Returns the first handle whose square contains the pointer, or -1.
    /// </summary>
    private int HitCurve(IReadOnlyList<ShaperPoint> points, Point at)
    {
        for (var i = 0; i < points.Count; i++)
        {
            var handle = CurveHandle(points, i);
            if (Math.Abs(handle.X - at.X) <= HitRadius - 2 && Math.Abs(handle.Y - at.Y) <= HitRadius - 2) return i;
        }
        return -1;
    }

    private static (double x, double y) Snap((double x, double y) p, KeyModifiers modifiers)
    {
        // Without Shift the position passes through unchanged.
        if (!modifiers.HasFlag(KeyModifiers.Shift)) return p;
        // Steps of 1/16, levels of 1/8.
        return (Math.Round(p.x * 16) / 16, Math.Round(p.y * 8) / 8);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only left presses on an enabled control with a present device start anything.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || !Enabled || Box.IsMissing) return;
        var at = e.GetPosition(this);
        // Closes any gesture left open before a new action starts.
        EndEdit();
        if (StepMode) PressSteps(at, e);
        else PressCurve(at, e);
        // Capture only when a drag was set up, so clicks that open fields, delete or toggle do not
        // hold the pointer.
        if (_drag is not null) e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void OpenPointFields(string lane, int index, IReadOnlyList<ShaperPoint> points, bool curve, Point at)
    {
        var point = points[index];
        // A curve handle edits one value in -1..1 and a ring edits two in 0..1; all are shown and
        // typed as percentages.
        var fields = curve
            ? new[] { Row("Curve", "curve", point.Curve, -1, 1) }
            : new[] { Row("Position", "x", point.X, 0, 1), Row("Level", "y", point.Y, 0, 1) };
        NumericEntry.Open(this, fields, null, new Rect(at - new Point(32, 10), new Size(64, 20)));

        NumericField Row(string name, string key, double now, double low, double high)
        {
            // A value of 0.375 is shown as "37.5%".
            var text = (now * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
            return new NumericField(text, t => AlsaFen.Core.Model.NumericInput.Parse(t, "%") / 100, value =>
            {
                // Each committed value gets a gesture of its own, and it is clamped to the field's
                // range before it is sent.
                using var gesture = Box.BeginGesture(curve ? "Bend Shaper Curve" : "Move Shaper Point");
                Run("volumeshaper.setPoint", new JsonObject { ["lane"] = lane, ["index"] = index, [key] = Math.Clamp(value, low, high) });
            }, name);
        }
    }

    private void PressCurve(Point at, PointerPressedEventArgs e)
    {
        // Checks run in a fixed order: command-click opens fields, double-click removes, then a
        // ring drag, a curve bend and finally adding a point.
        var lane = VolumeShaperLayout.LaneIds[Lane];
        var current = Points(Lane);
        var index = HitPoint(current, at);
        var justAdded = _justAdded;
        _justAdded = -1;
        if (NumericEntry.IsCommandClick(e))
        {
            var i = index >= 0 ? index : HitCurve(current, at);
            // When no ring was hit, the curve handle's index is used and its curve field is
            // opened.
            if (index >= 0 || i >= 0) OpenPointFields(lane, index >= 0 ? index : i, current, index < 0, at);
            return;
        }
        if (index >= 0 && e.ClickCount == 2 && index != justAdded)
        {
            // A lane always keeps at least one point.
            if (current.Count > 1)
                Run("volumeshaper.removePoint", new JsonObject { ["lane"] = lane, ["index"] = index });
            return;
        }
        if (index >= 0)
        {
            _edit = Box.BeginGesture("Move Shaper Point");
            _drag = (p, modifiers) =>
            {
                var (x, y) = Snap(FromScreen(p), modifiers);
                Run("volumeshaper.setPoint", new JsonObject { ["lane"] = lane, ["index"] = index, ["x"] = x, ["y"] = y });
            };
            return;
        }
        var curve = HitCurve(current, at);
        if (curve >= 0)
        {
            _edit = Box.BeginGesture("Bend Shaper Curve");
            var start = at.Y;
            var initial = current[curve].Curve;
            // A rising segment bends with the drag direction and a falling one against it, so the
            // same drag bends both kinds of segment the same way on screen.
            var rising = (curve + 1 < current.Count ? current[curve + 1].Y : current[0].Y) >= current[curve].Y;
            _drag = (p, modifiers) =>
            {
                // Dragging 25 px up on a 100 px plot gives 0.25 * 2 = 0.5, or 0.125 with Shift;
                // the height is floored at 20 px.
                var distance = (start - p.Y) / Math.Max(20, PlotHeight) * (modifiers.HasFlag(KeyModifiers.Shift) ? 0.5 : 2);
                Run("volumeshaper.setPoint", new JsonObject { ["lane"] = lane, ["index"] = curve,
                    ["curve"] = Math.Clamp(initial + (rising ? distance : -distance), -1, 1) });
            };
            return;
        }
        // A lane holds at most 16 points, and the later clicks of a multi-click add nothing.
        if (current.Count >= 16 || e.ClickCount > 1) return;
        _edit = Box.BeginGesture("Add Shaper Point");
        var (px, py) = Snap(FromScreen(at), e.KeyModifiers);
        // The command's result carries the new point's index; with none, the gesture is closed and
        // no drag starts.
        var addedIndex = Box.Owner.Execute("volumeshaper.addPoint", Args(new JsonObject { ["lane"] = lane, ["x"] = px, ["y"] = py }))
            ?["index"]?.GetValue<int>();
        if (addedIndex is null) { EndEdit(); return; }
        _justAdded = addedIndex.Value;
        // The new point follows the pointer at once, within the same gesture.
        _drag = (p, modifiers) =>
        {
            var (x, y) = Snap(FromScreen(p), modifiers);
            Run("volumeshaper.setPoint", new JsonObject { ["lane"] = lane, ["index"] = addedIndex.Value, ["x"] = x, ["y"] = y });
        };
    }

    private void PressSteps(Point at, PointerPressedEventArgs e)
    {
        // Converts x to a 0-based step index, clamped to the valid steps.
        int StepOf(Point p) => Math.Clamp((int)((p.X - 5) / PlotWidth * Steps), 0, Steps - 1);
        var step = StepOf(at);
        if (NumericEntry.IsCommandClick(e))
        {
            var cell = new Rect(5 + step * PlotWidth / Steps, 15, PlotWidth / Steps, PlotHeight);
            // Parameters that P does not find are dropped by OfType; step numbers in commands and
            // ids are 1-based.
            var fields = new[] { P(VolumeShaperLayout.StepLevelId(step)), P($"s{step + 1}_gate") }
                .OfType<ParamViewModel>().Select(p => NumericField.For(p, p.Name)).ToList();
            if (fields.Count > 0) NumericEntry.Open(this, fields, null, cell);
            return;
        }
        // A step with a level above zero is set to 0, and any other step is set to 1.
        if (e.ClickCount == 2)
        {
            // Toggles the step between open and closed.
            Run("volumeshaper.setStep", new JsonObject { ["step"] = step + 1,
                ["level"] = V(VolumeShaperLayout.StepLevelId(step), 1) > 0 ? 0 : 1 });
            return;
        }
        _edit = Box.BeginGesture("Edit Gate Steps");
        // Shift at press time fixes gate mode for the whole drag, and only the pressed step's gate
        // changes.
        var gateMode = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var last = step;
        var lastLevel = FromScreen(at).y;
        _drag = (p, modifiers) =>
        {
            if (gateMode)
            {
                // The pointer's x within the step's cell sets its gate length.
                var cellWidth = PlotWidth / Steps;
                // With 20 px cells, a pointer 15 px into the cell gives a gate of 0.75; the gate
                // is floored at 0.05.
                var gate = Math.Clamp((p.X - 5 - step * cellWidth) / Math.Max(1, cellWidth), 0.05, 1);
                Run("volumeshaper.setStep", new JsonObject { ["step"] = step + 1, ["gate"] = gate });
                return;
            }
            // Sweep-fill: every cell crossed between the last sample and here.
            var target = StepOf(p);
            var level = FromScreen(p).y;
            var span = Math.Abs(target - last);
            for (var i = 0; i <= span; i++)
                Run("volumeshaper.setStep", new JsonObject { ["step"] = last + Math.Sign(target - last) * i + 1,
                    ["level"] = span == 0 ? level : lastLevel + (level - lastLevel) * i / span });
            last = target;
            lastLevel = level;
        };
        // Runs once at the press, so a single click sets the step without any movement.
        _drag(at, e.KeyModifiers);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag is null) return;
        _drag(e.GetPosition(this), e.KeyModifiers);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag is null) return;
        // Releases the capture taken at the press before the edit ends.
        e.Pointer.Capture(null);
        EndEdit();
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        // Losing capture ends the edit, so the gesture cannot stay open.
        EndEdit();
        base.OnPointerCaptureLost(e);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // A control removed in mid-drag still disposes its gesture.
        EndEdit();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Safe to call repeatedly, since a second call finds nothing left to dispose.
    /// </summary>
    private void EndEdit()
    {
        _drag = null;
        _edit?.Dispose();
        _edit = null;
    }
}
