/*
 * Draws the small graphs for the device panels. Glyph strokes one period of a shape function. Each
 * LiveDisplay subclass builds its curve from the current parameter values, sampling one point per
 * pixel or every few pixels, and draws it with the base class's brush and polyline helpers. The
 * meter readings on the box move the live parts: the dynamics meter dot and readout, and the
 * phaser's swept centre. The dynamics and EQ displays also expose handles, and their Drag reverses
 * the drawing's coordinate mapping to turn a pointer position back into parameter values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace AlsaFen.App.Controls;

/// <summary>A small static diagram for the LFO shape picker. It never participates in hit testing.</summary>
public sealed class Glyph : Control
{
    /// <summary>
    /// Maps t in [0,1] to a value in about [-1,1]. Positive values are drawn upward.
    /// </summary>
    private readonly Func<double, double> _shape;
    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<Glyph, IBrush?>(nameof(Stroke));
    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    /// <summary>
    /// Changing Stroke only schedules a redraw when it is registered here; otherwise the old colour
    /// stays until something else invalidates the control.
    /// </summary>
    static Glyph() => AffectsRender<Glyph>(StrokeProperty);

    public Glyph(Func<double, double> shape, double width = 18, double height = 10)
    {
        _shape = shape;
        Width = width;
        Height = height;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var geometry = new StreamGeometry();
        using (var c = geometry.Open())
        {
            // 48 segments give 49 points, so t covers the closed range 0..1 and the last point
            // lands on the right edge.
            const int n = 48;
            for (int i = 0; i <= n; i++)
            {
                double t = i / (double)n;
                // Centres the curve and keeps a one-pixel margin: at height 10, value 1 maps to
                // y=1 and value -1 maps to y=9.
                var p = new Point(t * size.Width, size.Height / 2 - _shape(t) * (size.Height / 2 - 1));
                if (i == 0) c.BeginFigure(p, false);
                else c.LineTo(p);
            }
            // The figure is left open because only the stroke is drawn; closing it would add a
            // line from the end back to the start.
            c.EndFigure(false);
        }
        ctx.DrawGeometry(null, new Pen(Stroke ?? Brushes.Gray, 1.3), geometry);
    }

    /// <summary>
    /// Starts at 0, rises to nearly 1 just before t=0.5, jumps to -1 there, then climbs back to 0
    /// at t=1.
    /// </summary>
    public static double Saw(double t) => 2 * ((t + 0.5) % 1) - 1;
    public static double Square(double t) => t < 0.5 ? 0.85 : -0.85;
    /// <summary>
    /// Runs -1 at t=0, 1 at t=0.5 and -1 at t=1.
    /// </summary>
    public static double Triangle(double t) => 1 - 4 * Math.Abs(t - 0.5);
    public static double Sine(double t) => Math.Sin(2 * Math.PI * t);
}

/// <summary>
/// Plots a static input-to-output curve in dB for either a gate or a compressor, chosen once by the
/// constructor flag. It adds a level meter strip on the right.
/// </summary>
public sealed class DynamicsDisplay : LiveDisplay
{
    private readonly bool _gate;
    public DynamicsDisplay(DeviceBoxViewModel box, bool gate)
        : base(box, gate ? ["threshold", "return", "floor", "flip"] : ["threshold", "ratio", "knee", "makeup", "auto_makeup"])
    { _gate = gate; FollowsFrames = true; }
    protected override string GestureLabel => "Set Threshold";
    private static string Reduction(double db) => GainReductionText.Format(db);
    /// <summary>
    /// The x axis spans -60..0 dB. Meter is the pixel width kept free for the level bar, plus a 2
    /// px gap.
    /// </summary>
    private const double Low = -60, High = 0, Meter = 8;
    /// <summary>
    /// For example, width 210 leaves 200 px, so -30 dB maps to x=100.
    /// </summary>
    private double X(double db, Size s) => (s.Width - Meter - 2) * (db - Low) / 60;
    /// <summary>
    /// The y axis spans +6 dB at the top to -60 dB at the bottom, 66 dB in all. At height 132, -18
    /// dB lands at y=48.
    /// </summary>
    private double Y(double db, Size s) => s.Height * (6 - Math.Clamp(db, -66, 6)) / 66;
    private double Output(double input)
    {
        // Gate: flip swaps which side of the threshold is closed. A floor at or below -79.9 counts
        // as full mute and is drawn at -72, which the Y clamp pins to the bottom edge.
        if (_gate)
        {
            bool flip = V("flip") >= .5;
            bool closed = flip ? input >= V("threshold") : input < V("threshold");
            double floor = V("floor", -80);
            return closed ? floor <= -79.9 ? -72 : input + floor : input;
        }
        double t = V("threshold", -18), r = Math.Max(1, V("ratio", 4)), knee = V("knee");
        // slope is the gain change per dB above threshold. With ratio 4 it is -0.75, so input -6
        // dB against threshold -18 gives 12 dB over, g=-9 and output -15.
        double over = input - t, slope = 1 / r - 1;
        // Inside the knee (|over| ≤ knee/2) a quadratic joins the flat and sloped parts. It is 0
        // at over=-knee/2 and slope·knee/2 at over=+knee/2, matching the straight line there.
        double g = knee > 0 && 2 * Math.Abs(over) <= knee ? slope * Math.Pow(over + knee / 2, 2) / (2 * knee)
            : over > 0 ? slope * over : 0;
        // Auto makeup restores half the reduction at 0 dB input. With threshold -18 and ratio 4
        // that is -0.5·(-0.75·18) = 6.75 dB.
        double makeup = V("auto_makeup") >= .5 ? -.5 * (t < 0 ? slope * Math.Max(0, -t) : 0) : V("makeup");
        return input + g + makeup;
    }
    protected override IReadOnlyList<Point> Handles(Size size) =>
        [new(X(V("threshold"), size), Y(V("threshold"), size))];
    protected override void Drag(int handle, Point position, Size size) =>
        P("threshold")?.SetValue(Math.Round((Low + position.X / Math.Max(1, size.Width - Meter - 2) * 60) * 10) / 10);
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (double db = -48; db < 0; db += 12)
        {
            // Grid lines at -48, -36, -24 and -12 dB. The +.5 after rounding centres a 1 px pen on
            // a pixel so the lines stay crisp.
            ctx.DrawLine(grid, new(Math.Round(X(db, size)) + .5, 0), new(Math.Round(X(db, size)) + .5, size.Height));
            ctx.DrawLine(grid, new(0, Math.Round(Y(db, size)) + .5), new(size.Width - Meter - 2, Math.Round(Y(db, size)) + .5));
        }
        // Unity-gain reference diagonal from -60 dB to 0 dB.
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .35)), new(X(Low, size), Y(Low, size)), new(X(0, size), Y(0, size)));
        var transfer = new List<Point>();
        // One transfer sample per pixel column of the plotting area, with the meter strip
        // excluded.
        for (double x = 0; x <= size.Width - Meter - 2; x++)
        {
            double db = Low + x / (size.Width - Meter - 2) * 60;
            transfer.Add(new(x, Y(Output(db), size)));
        }
        double threshold = V("threshold");
        // MeterInput is read as a fraction of the 60 dB span above Low.
        double meter = Low + Box.MeterInput * 60;
        ctx.DrawGeometry(Alpha("Nd.Brush.Range", .12), null, LiveDisplay.Polyline(transfer, true, size.Height));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.6), LiveDisplay.Polyline(transfer, false));
        var dash = new Pen(Alpha("Nd.Brush.DisplayAccent", .6), 1, new DashStyle([3, 3], 0));
        double line = Math.Round(X(threshold, size)) + .5;
        ctx.DrawLine(dash, new(line, 0), new(line, size.Height));
        // The live dot sits on the transfer curve and only appears once the input is more than 0.5
        // dB above the bottom of the scale.
        if (meter > Low + 0.5) ctx.DrawEllipse(Brush("Nd.Brush.DisplayTitle"), null,
            new(X(meter, size), Y(Output(meter), size)), 3, 3);
        var bar = new Rect(size.Width - Meter, 0, Meter, size.Height);
        ctx.DrawRectangle(Brush("Nd.Brush.ControlBg"), null, bar);
        ctx.DrawRectangle(Brush("Nd.Brush.DisplayAccent"), null,
            new Rect(bar.X, 0, Meter, size.Height * Math.Clamp(Box.MeterValue, 0, 1)));
        Ring(ctx, Handles(size)[0], "Nd.Brush.DisplayAccent", 4.5);
        // For a gate, MeterValue above .5 reads as closed. For a compressor it is scaled by 36 to
        // dB of reduction, so 0.25 shows "GR −9.0 dB".
        Text(ctx, _gate ? Box.MeterValue > .5 ? "Closed" : "Open" : Reduction(Box.MeterValue * 36), new(3, 2), "Nd.Brush.DisplayScale", 9);
    }
}

/// <summary>Pure text formatting of gain reduction for the Dynamics panel.</summary>
public static class GainReductionText
{
    public static string Format(double db) =>
        db < .05 ? "GR 0.0 dB" : "GR −" + db.ToString("0.0", CultureInfo.InvariantCulture) + " dB";
}

public sealed class EqDisplay : LiveDisplay
{
    /// <summary>
    /// Band selection is held outside this control and only reached through these two callbacks.
    /// </summary>
    public EqDisplay(DeviceBoxViewModel box, Func<int> selected, Action<int> select) : base(box)
    {
        _selected = selected;
        _select = select;
    }
    private readonly Func<int> _selected;
    private readonly Action<int> _select;
    protected override string GestureLabel => "Edit EQ Band";
    private const double Top = 18, Bottom = -18;
    /// <summary>
    /// These types keep their handle on the 0 dB line, and a vertical drag changes their Q instead
    /// of a gain.
    /// </summary>
    private static bool Cut(int type) => type is 0 or 1 or 4 or 6 or 7;
    /// <summary>
    /// Returns the complex analog response of one band at hz. The magnitude comes later through Db.
    /// </summary>
    private Complex Band(int b, double hz)
    {
        int type = (int)Math.Round(V($"b{b}_type"));
        double freq = V($"b{b}_freq", 1000), q = Math.Max(.05, V($"b{b}_q", .71));
        // a is the square root of the linear gain, as the shelf and peak forms below need it. The
        // band gain is multiplied by the global scale first.
        double db = V($"b{b}_gain") * V("scale", 1), a = Math.Pow(10, db / 40);
        // Normalised frequency with tangent pre-warping at a 48 kHz rate, so the curve follows a
        // bilinear-transformed filter. The caps keep both tangents below the Nyquist pole.
        double w = Math.Tan(Math.PI * Math.Min(hz, 23900) / 48000)
            / Math.Tan(Math.PI * Math.Min(freq, 23500) / 48000);
        var s = new Complex(0, w);
        // Second-order section: num over s²+ks+1, where k is the damping term.
        Complex Two(Complex num, double k) => num / (s * s + k * s + 1);
        double[] shape = [.50979558, .60134489, .89997622, 2.5629154];
        switch (type)
        {
            case 0 or 7:
            {
                var cascade = Complex.One;
                for (int n = 0; n < 4; n++)
                {
                    // Each cascade section uses a fixed damping factor. Only the fourth section
                    // takes the band Q, relative to 0.70710678, so Q 0.71 leaves it nearly
                    // unchanged.
                    double k = 1 / (shape[n] * (n == 3 ? q / .70710678 : 1));
                    // Type 0 cascades four high-pass sections and type 7 four low-pass sections,
                    // giving the steepest slopes.
                    cascade *= type == 0 ? Two(s * s, k) : Two(1, k);
                }
                return cascade;
            }
            // Types 1 and 6 are single second-order high-pass and low-pass sections. Type 4 has
            // s²+1 on top, which gives zero response at the band frequency.
            case 1: return Two(s * s, 1 / q);
            case 6: return Two(1, 1 / q);
            case 4: return Two(s * s + 1, 1 / q);
            // Types 2 and 5 are low and high shelves. The gain moves one side of the band
            // frequency while the other side stays at unity.
            case 2: { double r = Math.Sqrt(a) / q; return a * (s * s + r * s + a) / (a * s * s + r * s + 1); }
            case 5: { double r = Math.Sqrt(a) / q; return a * (a * s * s + r * s + 1) / (s * s + r * s + a); }
            // Peaking band: at w=1 the response is a², so a +6 dB gain gives a≈1.413 and a²≈2.0.
            default: return (s * s + s * (a / q) + 1) / (s * s + s / (a * q) + 1);
        }
    }
    private double Total(double hz)
    {
        double total = V("output");
        // Enabled bands combine by adding their dB, which multiplies their magnitudes. The output
        // gain offsets the whole curve.
        for (int b = 1; b <= 8; b++) if (V($"b{b}_on") >= .5) total += Db(Band(b, hz));
        return total;
    }
    /// <summary>
    /// Handle index 0 belongs to band 1. Its x position is the band frequency and its y position is
    /// the scaled gain, or 0 dB for cut types.
    /// </summary>
    protected override IReadOnlyList<Point> Handles(Size size) => Enumerable.Range(1, 8).Select(b =>
    { double db = Cut((int)Math.Round(V($"b{b}_type"))) ? 0 : V($"b{b}_gain") * V("scale", 1);
      return new Point(XOf(V($"b{b}_freq", 1000), size.Width), YOfDb(db, size.Height, Top, Bottom)); }).ToList();
    protected override void Drag(int handle, Point position, Size size)
    {
        int b = handle + 1;
        // Dragging a band that is not selected selects it first, so the highlighted curve follows
        // the drag.
        if (_selected() != handle) _select(handle);
        P($"b{b}_freq")?.SetValue(HzOf(position.X, size.Width));
        // Pointer y is converted to dB over the +18..-18 range: the top edge gives 18 and the
        // middle gives 0.
        double db = Top - position.Y / Math.Max(1, size.Height) * (Top - Bottom);
        // For cut types, 6 dB of vertical travel doubles or halves the Q: +6 dB gives 1.42 and -6
        // dB gives 0.355.
        if (Cut((int)Math.Round(V($"b{b}_type")))) P($"b{b}_q")?.SetValue(.71 * Math.Pow(2, db / 6));
        else P($"b{b}_gain")?.SetValue(Math.Round(Math.Clamp(db / Math.Max(.01, V("scale", 1)), -15, 15) * 10) / 10);
        // Dragging a bypassed band switches it on.
        if (V($"b{b}_on") < .5) P($"b{b}_on")?.SetValue(1);
    }
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        FrequencyGrid(ctx, size, Top, Bottom, 6);
        int selected = _selected();
        // The selected band's own curve is shaded against the 0 dB line, but only while that band
        // is enabled.
        if (V($"b{selected + 1}_on") >= .5)
        {
            var dimmed = new List<Point>();
            for (double x = 0; x <= size.Width; x += 2) dimmed.Add(new(x,
                YOfDb(Db(Band(selected + 1, HzOf(x, size.Width))), size.Height, Top, Bottom)));
            ctx.DrawGeometry(Alpha("Nd.Brush.DisplayAccent", .12), null, LiveDisplay.Polyline(dimmed, true, YOfDb(0, size.Height, Top, Bottom)));
        }
        var total = new List<Point>();
        for (double x = 0; x <= size.Width; x += 1.5) total.Add(new(x, YOfDb(Total(HzOf(x, size.Width)), size.Height, Top, Bottom)));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.7), LiveDisplay.Polyline(total));
        var handles = Handles(size);
        for (int i = 0; i < handles.Count; i++)
        {
            bool on = V($"b{i + 1}_on") >= .5;
            string brush = i == selected ? "Nd.Brush.DisplayAccent" : on ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale";
            // The selected handle is filled with the accent colour and its number is drawn in the
            // display colour for contrast. The other handles are hollow.
            ctx.DrawEllipse(i == selected ? Brush(brush) : Brush("Nd.Brush.Display"), new Pen(Brush(brush), 1.4), handles[i], 6, 6);
            Text(ctx, (i + 1).ToString(CultureInfo.InvariantCulture), new(handles[i].X, handles[i].Y - 5.5), i == selected ? "Nd.Brush.Display" : brush, 9, centered: true);
        }
    }
}

public sealed class PhaserDisplay : LiveDisplay
{
    public PhaserDisplay(DeviceBoxViewModel box)
        : base(box, ["mix", "stages", "frequency", "amount", "feedback", "spread"])
    { FollowsFrames = true; }
    private double Curve(double hz, double centre)
    {
        // stages picks the number of allpass pairs, so stages 1 gives 2 pairs and 4 first-order
        // sections.
        int pairs = (int)Math.Round(V("stages", 1)) + 1;
        double spread = 1.5 * V("spread"), mix = V("mix", .5), feedback = V("feedback");
        var allpass = Complex.One;
        for (int index = 0; index < 2 * pairs; index++)
        {
            // Section corners are spaced evenly from -1 to 1 and scaled by spread into octaves
            // around centre. With 4 sections the positions are -1, -1/3, 1/3 and 1.
            double position = 2 * pairs > 1 ? 2.0 * index / (2 * pairs - 1) - 1 : 0;
            double corner = centre * Math.Pow(2, spread * position);
            var s = new Complex(0, hz / corner);
            // Each first-order allpass has unit magnitude and only shifts phase. Notches appear
            // only after the feedback and the dry blend below.
            allpass *= (1 - s) / (1 + s);
        }
        var response = allpass / (1 - feedback * allpass);
        // The dry signal and the wet response are blended. The dips are frequencies where the wet
        // phase cancels the dry.
        return Db(1 - mix + mix * response);
    }
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        FrequencyGrid(ctx, size, 12, -36, 12);
        double centre = V("frequency", 700), extent = 3 * V("amount");
        // The shaded band marks the sweep range, centre·2^±extent, where amount 1 gives ±3
        // octaves.
        double low = XOf(centre * Math.Pow(2, -extent), size.Width), high = XOf(centre * Math.Pow(2, extent), size.Width);
        ctx.DrawRectangle(Alpha("Nd.Brush.DisplayAccent", .1), null, new Rect(low, 0, Math.Max(1, high - low), size.Height));
        // MeterValue from 0 to 1 moves the curve centre across that range, and 0.5 keeps it at the
        // centre.
        double live = centre * Math.Pow(2, extent * (2 * Box.MeterValue - 1));
        var points = new List<Point>();
        for (double x = 0; x <= size.Width; x += 1.5) points.Add(new(x, YOfDb(Curve(HzOf(x, size.Width), live), size.Height, 12, -36)));
        ctx.DrawGeometry(Alpha("Nd.Brush.Range", .14), null, LiveDisplay.Polyline(points, true, size.Height));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.6), LiveDisplay.Polyline(points));
    }
}

public sealed class PanDisplay : LiveDisplay
{
    public PanDisplay(DeviceBoxViewModel box) : base(box, ["mode", "amount", "shape", "phase", "invert"]) { }
    /// <summary>
    /// 1 is a triangle starting at -1, 2 and 3 are rising and falling ramps, and 4 is a
    /// tanh-saturated sine scaled back to a peak of ±1. Any other value gives a plain sine.
    /// </summary>
    private static double Wave(int shape, double t) => shape switch
    {
        1 => t < .5 ? 4 * t - 1 : 3 - 4 * t,
        2 => 2 * t - 1,
        3 => 1 - 2 * t,
        4 => Math.Tanh(8 * Math.Sin(2 * Math.PI * t)) / Math.Tanh(8),
        _ => Math.Sin(2 * Math.PI * t)
    };
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var line = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (int i = 1; i < 4; i++) ctx.DrawLine(line, new(0, Math.Round(size.Height * i / 4) + .5),
            new(size.Width, Math.Round(size.Height * i / 4) + .5));
        int shape = (int)Math.Round(V("shape")), sign = V("invert") >= .5 ? -1 : 1;
        bool tremolo = V("mode") >= .5;
        double amount = V("amount", .5), offset = V("phase", 180) / 360;
        List<Point> Curve(bool right)
        {
            var points = new List<Point>();
            for (double x = 0; x <= size.Width; x++)
            {
                // t runs 0..2, so two cycles are drawn across the width.
                double t = x / size.Width * 2;
                double value;
                // Tremolo gain runs from 1-amount to 1. The right channel is delayed by phase/360
                // of a cycle, so 180 puts it half a cycle behind.
                if (tremolo) value = 1 - amount * .5 * (1 + sign * Wave(shape, (t + (right ? offset : 0)) % 1));
                else
                {
                    double pan = amount * sign * Wave(shape, t % 1);
                    // Pan mode only attenuates the side opposite the pan direction. For example,
                    // pan -1 gives the right channel cos(π/2)=0 and leaves the left at 1.
                    value = right ? pan < 0 ? Math.Cos(-pan * Math.PI / 2) : 1
                        : pan > 0 ? Math.Cos(pan * Math.PI / 2) : 1;
                }
                // Value 1 is drawn 16 px from the top and value 0 is drawn 6 px from the bottom.
                points.Add(new(x, size.Height - 6 - (size.Height - 22) * value));
            }
            return points;
        }
        // The right curve is drawn first so the left curve stays on top where they overlap.
        ctx.DrawGeometry(null, new Pen(Brush("Nd.Brush.DisplayAccent"), 1.5), LiveDisplay.Polyline(Curve(true)));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.6), LiveDisplay.Polyline(Curve(false)));
        Text(ctx, "L", new(3, size.Height - 13), "Nd.Brush.Range", 9);
        Text(ctx, "R", new(13, size.Height - 13), "Nd.Brush.DisplayAccent", 9);
    }
}

public sealed class CrushDisplay : LiveDisplay
{
    public CrushDisplay(DeviceBoxViewModel box) : base(box, ["rate", "bits", "shape", "dc_shift", "mix"]) { }
    private double Quantize(double x)
    {
        // Levels per polarity: 8 bits give 128 steps on each side of zero.
        double levels = Math.Pow(2, Math.Clamp(V("bits", 8), 1, 16) - 1);
        double shape = V("shape");
        double expansion = 1 + 255 * shape * shape;
        double amplitude = Math.Min(Math.Abs(x), 1);
        // A positive shape compresses the amplitude logarithmically before quantising, so quiet
        // values get finer steps. The exponent at the end undoes it.
        double warped = shape > 0 ? Math.Log(1 + expansion * amplitude) / Math.Log(1 + expansion) : amplitude;
        // With dc_shift, the value rounds to step midpoints, so zero moves half a step instead of
        // staying at zero.
        double quantized = Math.Min(1, V("dc_shift") >= .5 ? (Math.Floor(warped * levels) + .5) / levels
            : Math.Round(warped * levels) / levels);
        // The magnitude is quantised, and CopySign restores the polarity afterwards.
        return Math.CopySign(shape > 0 ? (Math.Exp(quantized * Math.Log(1 + expansion)) - 1) / expansion : quantized, x);
    }
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        double centre = size.Height / 2, span = size.Height / 2 - 4;
        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayLine")), new(0, Math.Round(centre) + .5), new(size.Width, Math.Round(centre) + .5));
        var wave = new List<Point>();
        for (double x = 0; x <= size.Width; x++) wave.Add(new(x, centre - span * Math.Sin(2 * Math.PI * x / size.Width * 2)));
        ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayScale", .6), 1, new DashStyle([2, 2], 0)), LiveDisplay.Polyline(wave));
        // Rate is taken in kHz and clamped to 3..48. Each displayed cycle is W/2 wide, so it holds
        // that many steps: rate 8000 and width 400 give 25 px steps.
        double sampleRate = Math.Clamp(V("rate", 8000) / 1000, 3, 48);
        double width = size.Width / 2 / sampleRate;
        var steps = new List<Point>();
        for (double x = 0; x < size.Width; x += width)
        {
            double y = centre - span * Quantize(Math.Sin(2 * Math.PI * x / size.Width * 2));
            // Two points per sample make a sample-and-hold staircase. The last step is cut off at
            // the right edge.
            steps.Add(new(x, y)); steps.Add(new(Math.Min(size.Width, x + width), y));
        }
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.6), LiveDisplay.Polyline(steps));
    }
}

public sealed class EchoDisplay : LiveDisplay
{
    public EchoDisplay(DeviceBoxViewModel box)
        : base(box, ["sync", "division", "time", "offset", "feedback", "ping_pong", "input"]) { }
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (int i = 1; i < 8; i++) ctx.DrawLine(grid, new(Math.Round(size.Width * i / 8) + .5, 0), new(Math.Round(size.Width * i / 8) + .5, size.Height));
        // max leaves room for eight taps, stretched by the right-channel offset.
        double feedback = V("feedback", .45), offset = V("offset"), max = 8 * (1 + Math.Max(0, offset));
        bool pingPong = V("ping_pong") >= .5;
        // Input gain is soft-saturated: 0 dB gives tanh(0.7)/0.7 ≈ 0.86 of full height.
        double input = Math.Tanh(Math.Pow(10, V("input") / 20) * .7) / .7;
        for (int tap = 1; tap <= 8; tap++)
        {
            // Each later tap is scaled by feedback once more. The heights are capped at 1.2 and
            // normalised so that value fills the height.
            double h = (size.Height - 6) * Math.Clamp(input * Math.Pow(feedback, tap - 1), 0, 1.2) / 1.2;
            foreach (bool right in new[] { false, true })
            {
                // In ping-pong mode odd taps are drawn only on the left and even taps only on the
                // right.
                if (pingPong && tap % 2 == 0 != right) continue;
                double beats = tap * (right && !pingPong ? 1 + offset : 1);
                // Without ping-pong, right taps land later by the offset factor. Left and right
                // bars are shifted 2 px apart so coincident taps both stay visible.
                double x = size.Width * beats / max + (right ? 2 : -2);
                ctx.DrawLine(new Pen(Brush(right ? "Nd.Brush.DisplayAccent" : "Nd.Brush.Range"), 3), new(x, size.Height - 2), new(x, size.Height - 2 - h));
            }
        }
        // In sync mode the label shows the division text, falling back to empty. Otherwise it
        // shows the time in whole milliseconds.
        string label = V("sync") >= .5 ? P("division")?.Format(V("division")) ?? "" : $"{V("time", 375):0} ms";
        Text(ctx, label, new(3, 2), "Nd.Brush.DisplayTitle", 9);
    }
}
