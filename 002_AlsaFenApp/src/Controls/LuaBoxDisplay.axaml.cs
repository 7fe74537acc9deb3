using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>Dynamic EQ's stage display: eight band dots over the summed response, the live dynamic curve and the
/// input spectrum. In de-esser mode it shows the band, its ducking response and a level meter instead.</summary>
public sealed class DynamicEqDisplay : LiveDisplay
{
    public DynamicEqDisplay(DeviceBoxViewModel box, Func<int> selected, Action<int> select) : base(box)
    {
        _selected = selected;
        _select = select;
        FollowsFrames = true;
    }
    /// <summary>
    /// Field names looked up per band through DynamicEqLayout.Param; the order here is not read by
    /// this file.
    /// </summary>
    private static readonly string[] BandFields = ["on", "type", "freq", "gain", "q", "dyn", "range", "channels", "listen"];
    /// <summary>
    /// Indexed by the rounded "channels" value; 0 and out-of-range values draw no mark under the
    /// dot.
    /// </summary>
    private static readonly string[] RoutingMarks = ["", "L", "R", "M", "S"];

    private readonly Func<int> _selected;
    private readonly Action<int> _select;
    /// <summary>
    /// The plot's dB scale runs from +24 at the top to -24 at the bottom; the spectrum maps 0 dB to
    /// the top and -90 dB to the bottom.
    /// </summary>
    private const double Top = 24, Bottom = -24, SpectrumFloor = -90;
    private const double Meter = 8;
    protected override string GestureLabel => DeEsser ? "Set De-Esser Band" : "Edit EQ Band";
    private bool DeEsser => V("mode") >= 0.5;

    private int Type(int b) => (int)Math.Round(V(DynamicEqLayout.Param(b, "type"), 2));
    private bool On(int b) => V(DynamicEqLayout.Param(b, "on")) >= 0.5;
    private bool Dynamic(int b) => On(b) && DynamicEqLayout.IsDynamicShape(Type(b)) && V(DynamicEqLayout.Param(b, "dyn")) >= 0.5;
    private double StaticGain(int b) => DynamicEqLayout.IsDynamicShape(Type(b)) ? V(DynamicEqLayout.Param(b, "gain")) : 0;
    /// <summary>
    /// A missing or non-finite live output falls back, so a short or stale LiveOutputs list still
    /// draws a curve.
    /// </summary>
    private double Live(int output, double fallback) => output < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[output])
        ? Box.LiveOutputs[output]
        : fallback;
    /// <summary>
    /// Live outputs 0..7 carry bands 1..8's current dynamic gain; a band that is not dynamic adds
    /// nothing.
    /// </summary>
    private double LiveGain(int b) => Dynamic(b) ? Live(b - 1, 0) : 0;
    public static Complex BandResponse(int type, double fc, double gainDb, double q, double hz)
    {
        q = Math.Max(0.05, q);
        // Bilinear prewarp at 48 kHz: s is the ratio of tan(pi f/48000) terms, so s = j at hz ==
        // fc. Clamping keeps the tangent below its pole at 24 kHz.
        var s = new Complex(0, Math.Tan(Math.PI * Math.Min(hz, 23900) / 48000) / Math.Tan(Math.PI * Math.Clamp(fc, 10, 23500) / 48000));
        Complex Two(Complex num, double k) => num / (s * s + k * s + 1);
        // gainDb/40 gives the square root of the linear amplitude, which the shelf formulas below
        // expect; 12 dB gives g ≈ 1.995.
        double g = Math.Pow(10, gainDb / 40);
        switch (type)
        {
            case 0 or 4:
                // Two second-order sections give a fourth-order response; only the last section's
                // Q is scaled by the band's q relative to 0.7071.
                double[] qs = [0.54119610, 1.30656296];
                var hp = Complex.One;
                for (int i = 0; i < qs.Length; i++)
                {
                    double k = 1 / (i == qs.Length - 1 ? qs[i] * q / 0.70710678 : qs[i]);
                    hp *= type == 0 ? Two(s * s, k) : Two(1, k);
                }
                return hp;
            // Low shelf: unity gain at high s, g² (the full gain) as s approaches 0.
            case 1: return g * (s * s + Math.Sqrt(g) / q * s + g) / (g * s * s + Math.Sqrt(g) / q * s + 1);
            // High shelf, the mirror of the low shelf: full gain as s grows.
            case 3: return g * (g * s * s + Math.Sqrt(g) / q * s + 1) / (s * s + Math.Sqrt(g) / q * s + g);
            // Peaking bell: the numerator and denominator damping differ by g², so at s = j the
            // magnitude is g², the full gain.
            default: return (s * s + s * (g / q) + 1) / (s * s + s / (g * q) + 1);
        }
    }
    private double BandDb(int b, double hz, bool live) => Db(BandResponse(
        Type(b), V(DynamicEqLayout.Param(b, "freq"), 1000), StaticGain(b) + (live ? LiveGain(b) : 0),
        V(DynamicEqLayout.Param(b, "q"), 0.71), hz));

    /// <summary>
    /// Summed dB of every enabled band plus the output trim; adding dB multiplies the band
    /// magnitudes.
    /// </summary>
    private double Total(double hz, bool live)
    {
        double s = V("output");
        for (int b = 1; b <= 8; b++)
        {
            if (On(b)) s += BandDb(b, hz, live);
        }
        return s;
    }

    /// <summary>The de-esser's de-essing response at one frequency: a bell at the band's
    /// geometric centre, scaled by the (≤0) live reduction, plus the output trim. Wide ducks the whole spectrum.</summary>
    private double DeEssDb(double hz)
    {
        // Live output 16 holds the gain reduction; positive values are clipped to 0 so the curve
        // only ducks.
        double gr = Math.Min(0, Live(16, 0));
        if (V("ds_wide") >= 0.5) return gr + V("output");
        double lo = Math.Min(V("ds_low", 4000), V("ds_high", 10000)), hi = Math.Max(V("ds_low", 4000), V("ds_high", 10000));
        // Centre is the geometric mean and Q the relative bandwidth: 4000 and 10000 Hz give fc ≈
        // 6325 Hz and q ≈ 0.95.
        double fc = Math.Sqrt(lo * hi), q = Math.Clamp((hi - lo) / fc, 0.2, 4);
        var s = new Complex(0, Math.Tan(Math.PI * Math.Min(hz, 23900) / 48000) / Math.Tan(Math.PI * Math.Min(fc, 21000) / 48000));
        double g = Math.Pow(10, gr / 20);
        // Bandpass-blended bell: 1 away from fc and g at fc, so the dip depth equals the live
        // reduction.
        return Db(1 + (g - 1) * q * s / (s * s + q * s + 1)) + V("output");
    }

    protected override IReadOnlyList<Point> Handles(Size size)
    {
        if (DeEsser)
        {
            double y = YOfDb(0, size.Height, Top, Bottom);
            // Both crossover dots sit on the 0 dB line; only their x moves.
            return [new Point(XOf(V("ds_low", 4000), PlotWidth(size)), y), new Point(XOf(V("ds_high", 10000), PlotWidth(size)), y)];
        }
        return Enumerable.Range(1, 8).Select(b => new Point(XOf(V(DynamicEqLayout.Param(b, "freq"), 1000), size.Width),
            YOfDb(StaticGain(b), size.Height, Top, Bottom))).ToList();
    }

    /// <summary>
    /// In de-esser mode the plot leaves room for the meter plus a 2 px gap.
    /// </summary>
    private double PlotWidth(Size size) => DeEsser ? size.Width - Meter - 2 : size.Width;

    protected override void Drag(int handle, Point position, Size size)
    {
        if (DeEsser)
        {
            // The strip's de-esser shows two frequency-only crossover dots.
            P(handle == 0 ? "ds_low" : "ds_high")?.SetValue(HzOf(position.X, PlotWidth(size)));
            return;
        }
        int b = handle + 1;
        if (_selected() != handle) _select(handle); // dragging a dot selects its band
        P(DynamicEqLayout.Param(b, "freq"))?.SetValue(HzOf(position.X, size.Width));
        // Maps the pointer y back to dB on the +24..-24 scale; Max(1, ...) avoids dividing by zero
        // on a collapsed control.
        double db = Top - position.Y / Math.Max(1, size.Height) * (Top - Bottom);
        // Shapes without gain take vertical drags as Q: each 6 dB up doubles it from 0.71.
        if (!DynamicEqLayout.IsDynamicShape(Type(b))) P(DynamicEqLayout.Param(b, "q"))?.SetValue(0.71 * Math.Pow(2, db / 6));
        else P(DynamicEqLayout.Param(b, "gain"))?.SetValue(Math.Round(Math.Clamp(db, -18, 18) * 10) / 10);
        // Dragging a disabled band turns it on so the edit is audible.
        if (!On(b)) P(DynamicEqLayout.Param(b, "on"))?.SetValue(1);
    }

    private void Spectrum(DrawingContext ctx, Size size, double width)
    {
        if (V("analyzer", 1) < 0.5) return;
        var points = new List<Point>();
        for (int i = 0; i < 128; i++)
        {
            // 128 log-spaced bins from 20 Hz to 20 kHz, each at its bin centre.
            double hz = 20 * Math.Pow(1000, (i + .5) / 128);
            // Adds 3 dB per octave above 1 kHz (and subtracts below) to tilt the spectrum; a
            // missing bin falls to -200 and clamps to the floor.
            double db = Live(18 + i, -200) + 3 * Math.Log2(hz / 1000);
            points.Add(new Point(XOf(hz, width), size.Height * Math.Clamp(db / SpectrumFloor, 0, 1)));
        }
        ctx.DrawGeometry(Alpha("Nd.Brush.DisplayScale", 0.16), null, Polyline(points, true, size.Height));
        ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayScale", 0.4)), Polyline(points, false, 0));
    }

    private List<Point> Curve(Size size, double width, Func<double, double> db)
    {
        var points = new List<Point>();
        for (double x = 0; x <= width; x += 1.5)
            points.Add(new Point(x, YOfDb(db(HzOf(x, width)), size.Height, Top, Bottom)));
        return points;
    }

    /// <summary>Tint the region between two curves, the first drawn forward and the second back.</summary>
    private void Between(DrawingContext ctx, IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        var fill = new StreamGeometry();
        using (var g = fill.Open())
        {
            // Assumes a non-empty first curve; Curve always yields at least the point at x = 0.
            g.BeginFigure(a[0], true);
            foreach (var p in a.Skip(1)) g.LineTo(p, true);
            for (int i = b.Count - 1; i >= 0; i--) g.LineTo(b[i], true);
            g.EndFigure(true);
        }
        ctx.DrawGeometry(Alpha("Nd.Brush.DisplayAccent2", 0.20), null, fill);
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        if (DeEsser) { RenderDeEsser(ctx, size); return; }
        RenderEq(ctx, size);
    }

    private void RenderEq(DrawingContext ctx, Size size)
    {
        FrequencyGrid(ctx, size, Top, Bottom, 6);
        Spectrum(ctx, size, size.Width);
        // _selected is zero-based while bands are numbered 1..8.
        int selected = _selected() + 1;
        double zero = YOfDb(0, size.Height, Top, Bottom);
        // Selected band's own response under the total curve.
        if (On(selected)) ctx.DrawGeometry(Alpha("Nd.Brush.DisplayAccent", 0.12), null,
            Polyline(Curve(size, size.Width, hz => BandDb(selected, hz, false)), true, zero));
        var baseline = Curve(size, size.Width, hz => Total(hz, false));
        // The dynamic curve with the bands' live gains, drawn only when some band is dynamic.
        var bands = Enumerable.Range(1, 8).ToList();
        if (bands.Any(Dynamic))
        {
            var modulated = Curve(size, size.Width, hz => Total(hz, true));
            // Fill the gap between the static and modulated curves first, so the curves read over it.
            Between(ctx, baseline, modulated);
            ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale"), 1.3), Polyline(modulated));
        }
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.7), Polyline(baseline));
        var handles = Handles(size);
        for (int i = 0; i < handles.Count; i++)
        {
            int b = i + 1;
            var p = handles[i];
            if (Dynamic(b))
            {
                // A tinted range between the static gain and the dynamic target, with a dot at the live gain.
                double staticGain = StaticGain(b), targetY = YOfDb(staticGain + V(DynamicEqLayout.Param(b, "range")), size.Height, Top, Bottom);
                // Minimum keeps the rectangle's height positive whether range is positive or
                // negative.
                ctx.DrawRectangle(Alpha("Nd.Brush.DisplayAccent2", 0.3), null, new Rect(p.X - 1.5, Math.Min(p.Y, targetY), 3, Math.Abs(targetY - p.Y)));
                ctx.DrawEllipse(Brush("Nd.Brush.DisplayAccent2"), null, new Point(p.X, YOfDb(staticGain + LiveGain(b), size.Height, Top, Bottom)), 2.5, 2.5);
            }
            bool enabled = On(b);
            string color = i + 1 == selected ? "Nd.Brush.DisplayAccent" : enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale";
            bool listening = enabled && V(DynamicEqLayout.Param(b, "listen")) >= 0.5;
            ctx.DrawEllipse(i + 1 == selected ? Brush(color) : Brush("Nd.Brush.Display"),
                new Pen(Brush(listening ? "Nd.Brush.DisplayAccent2" : color), listening ? 2 : 1.4), p, 6, 6);
            Text(ctx, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), new Point(p.X, p.Y - 5.5), i + 1 == selected ? "Nd.Brush.Display" : color, 9, false, true);
            int channels = (int)Math.Round(V(DynamicEqLayout.Param(b, "channels")));
            if (channels > 0 && channels < RoutingMarks.Length) Text(ctx, RoutingMarks[channels], new Point(p.X, p.Y + 6), color, 9, false, true);
        }
        double selectedRange = LiveGain(selected); // the selected band's dynamic shift, the same value its dot is drawn at
        Text(ctx, $"{selected}  {Fmt.Signed(StaticGain(selected), "0.0")} dB" + (Dynamic(selected) ? $"   dyn {Fmt.Signed(selectedRange, "0.0")} dB" : ""), new Point(3, 2), "Nd.Brush.DisplayScale", 9, false, false);
    }

    private void RenderDeEsser(DrawingContext ctx, Size size)
    {
        // Meter scale runs from 0 dB at the top to -60 dB at the bottom; louder levels fill
        // higher.
        double GainMeterTopY(double db) => size.Height * Math.Clamp(-db / 60, 0, 1);
        // The de-esser reuses this geometry (one uniform stage display) to show its *effect* rather than EQ bands:
        // the shaping response, the live level, and the two crossover dots.
        double plotWidth = Math.Max(1, PlotWidth(size));
        var plotSize = new Size(plotWidth, size.Height);
        FrequencyGrid(ctx, plotSize, Top, Bottom, 6);
        Spectrum(ctx, size, plotWidth); // the incoming sibilance the duck is reacting to
        double bandL = XOf(Math.Min(V("ds_low", 4000), V("ds_high", 10000)), plotWidth), bandR = XOf(Math.Max(V("ds_low", 4000), V("ds_high", 10000)), plotWidth);
        ctx.DrawRectangle(Alpha("Nd.Brush.DisplayAccent", 0.10), null, new Rect(bandL, 0, Math.Max(1, bandR - bandL), size.Height));
        // The ducking band's own shaping, tinted between the flat output line and the ducked curve.
        var zero = Curve(plotSize, plotWidth, _ => V("output"));
        var shaped = Curve(plotSize, plotWidth, DeEssDb);
        Between(ctx, zero, shaped);
        // The flat output curve first, then the ducked curve over it.
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.4), Polyline(zero));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale"), 1.6), Polyline(shaped));
        foreach (var p in Handles(size)) Square(ctx, p, V("ds_listen") >= 0.5 ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayAccent", 7);
        // The live level meter beside the plot, filling from the bottom (0..-60 dB, loud at top).
        var meter = new Rect(size.Width - Meter, 0, Meter, size.Height);
        ctx.DrawRectangle(Brush("Nd.Brush.ControlBg"), null, meter);
        // Live output 17 is the detector level; -150 when absent pins the meter empty.
        double y = GainMeterTopY(Live(17, -150));
        ctx.DrawRectangle(Brush("Nd.Brush.Range"), null, new Rect(meter.X, y, Meter, size.Height - y));
        // The threshold line at the detector's threshold on the meter's scale.
        double thresholdY = Math.Round(GainMeterTopY(V("ds_thresh", Bottom))) + .5;
        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayAccent2"), 1.5), new Point(meter.X - 2, thresholdY), new Point(size.Width, thresholdY));
        Text(ctx, GainReductionText.Format(-Math.Min(0, Live(16, 0))), new Point(3, 2), "Nd.Brush.DisplayScale", 9, false, false);
    }
}
