/*
 * Renders the dynamics, drum-bus and amp device panels and provides invariant-culture number
 * formatting for their labels. Each display passes its parameter keys to the LiveDisplay base,
 * sets FollowsFrames, and draws in Render from V values and the box's live meter data.
 * NeedleDisplay keeps a smoothed needle position that Tick updates and Render reads.
 * BandDynamicsDisplay also exposes draggable threshold handles, and Handles and Drag must agree on
 * their index order. Missing or non-finite live outputs fall back to fixed values instead of being
 * drawn as read.
 */
namespace AlsaFen.App.Controls;

using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>Numeric formatting used by device displays: invariant culture.</summary>
internal static class Fmt
{
    public static string Num(double v, string format = "0.0")
        => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the Unicode minus sign rather than a hyphen. Negative zero compares as ≥ 0 and prints
    /// "+0.0", while −0.04 prints "−0.0".
    /// </summary>
    public static string Signed(double v, string format = "0.0")
        => (v >= 0 ? "+" : "−") + Math.Abs(v).ToString(format, CultureInfo.InvariantCulture);
}

/// <summary>
/// Outer Limit / Peel Back output-level needle display. The meter maps the
/// needle through the square-root law
/// <c>deg = 45 − 90·sqrt(gr/20)</c>.
/// </summary>
public sealed class NeedleDisplay : LiveDisplay
{
    public NeedleDisplay(DeviceBoxViewModel box) : base(box, "threshold", "makeup", "range")
    {
        FollowsFrames = true;
    }

    /// <summary>
    /// Smoothed gain reduction in dB, in the range 0..20. It is carried between Tick calls and
    /// drawn by Render.
    /// </summary>
    private double _needle;

    // Asymmetric ballistics: fast rise, slower fall, applied per update.
    protected override void Tick()
    {
        // The clamped meter value maps to 0..20 dB. A rising needle covers 55% of the gap per tick
        // and a falling one 16%: from 0 toward 10 it reaches 5.5, while from 10 toward 0 it only
        // drops to 8.4.
        double target = Math.Clamp(Box.MeterValue, 0.0, 1.0) * 20.0;
        _needle += (target - _needle) * (target > _needle ? 0.55 : 0.16);
    }

    /// <summary>
    /// Returns radians from straight up, positive to the right. 0 dB sits at +45°, 5 dB at 0°
    /// because √0.25 = 0.5, and 20 dB at −45°; values outside 0..20 pin to the ends.
    /// </summary>
    private static double Angle(double gr)
        => (45.0 - 90.0 * Math.Sqrt(Math.Clamp(gr, 0.0, 20.0) / 20.0)) * Math.PI / 180.0;

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var centre = new Point(size.Width / 2, size.Height * 0.98);
        double r = Math.Min(size.Width * 0.47, size.Height * 0.86);
        // Cosine is subtracted because screen y grows downward, so angle 0 points straight up from
        // the pivot.
        Point At(double angle, double radius) => new(centre.X + Math.Sin(angle) * radius, centre.Y - Math.Cos(angle) * radius);
        var arc = new StreamGeometry();
        using (var context = arc.Open())
        {
            for (int i = 0; i <= 40; i++)
            {
                // Feeding 20·(i/40)² cancels the square root in Angle, so the 41 points are evenly
                // spaced in angle across the 90° arc.
                double angle = Angle(20.0 * i / 40 * i / 40);
                var point = At(angle, r);
                if (i == 0)
                    context.BeginFigure(point, false);
                else
                    context.LineTo(point);
            }
            context.EndFigure(false);
        }
        ctx.DrawGeometry(null, new Pen(Brush("Nd.Brush.DisplayScale"), 1.2), arc);
        foreach (double db in new[] { 0.0, 1.0, 2.0, 4.0, 6.0, 10.0, 15.0, 20.0 })
        {
            double a = Angle(db);
            ctx.DrawLine(new Pen(Brush(db == 0 ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale")), At(a, r), At(a, r - 6));
            var label = At(a, r - 15);
            // Labels sit 15 pixels inside the arc and are raised by 6 so the text roughly centres
            // on that point.
            Text(ctx, Fmt.Num(db, "0"), new Point(label.X, label.Y - 6), "Nd.Brush.DisplayScale", centerText: true);
        }
        double needleAngle = Angle(_needle);
        ctx.DrawLine(new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), 2), centre, At(needleAngle, r - 2));
        ctx.DrawEllipse(Brush("Nd.Brush.DisplayTitle"), null, centre, 4, 4);
        Text(ctx, "GR dB", new Point(4, 3), "Nd.Brush.DisplayTitle", size: 9);
        Text(ctx, "Thresh " + Fmt.Num(V("threshold", -10), "0.0") + " dB",
            new Point(size.Width - 4, 3), "Nd.Brush.DisplayScale", rightAlign: true);
    }
}

/// <summary>
/// MBC 3-band dynamics display: per-band rows with below/above threshold
/// editing, input/output meter pair and the gain-reduction readback.
/// </summary>
public sealed class BandDynamicsDisplay : LiveDisplay
{
    /// <summary>
    /// Band 0 is the bottom row and band 2 the top, as placed by Row.
    /// </summary>
    private static readonly string[] Bands = ["low", "mid", "high"];
    private static readonly string[] BandNames = ["Low", "Mid", "High"];

    /// <summary>
    /// Registers six keys per band, eighteen in all.
    /// </summary>
    public BandDynamicsDisplay(DeviceBoxViewModel box)
        : base(box, Bands.SelectMany(b => new[] { $"{b}_above_thr", $"{b}_above_ratio", $"{b}_below_thr", $"{b}_below_ratio", $"{b}_on", $"{b}_solo" }).ToArray())
    {
        FollowsFrames = true;
    }

    protected override string GestureLabel => "Set Threshold";

    private const double Label = 30, Value = 40;

    /// <summary>
    /// Maps −60..0 dB onto the strip between the label and value columns, clamping values outside
    /// that range. With width 250 the strip is 180 wide, so −30 dB lands at 30 + 90 = 120.
    /// </summary>
    private static double X(double db, Size s)
        => Label + (s.Width - Label - Value) * Math.Clamp((db + 60) / 60, 0.0, 1.0);

    /// <summary>
    /// Top edge of a band row: low (0) starts at two thirds of the height and high (2) at 0.
    /// </summary>
    private static double Row(int band, Size s)
        => s.Height / 3 * (2 - band);

    /// <summary>
    /// Live outputs are read three per band: 3b is the input level, 3b+1 the gain reduction and
    /// 3b+2 the output level. Missing or non-finite entries become −120, which X clamps to the left
    /// edge.
    /// </summary>
    private double Out(int i)
        => i < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[i]) ? Box.LiveOutputs[i] : -120;

    // Six handles, two per band: {below, above}.
    protected override IReadOnlyList<Point> Handles(Size size)
    {
        var points = new List<Point>();
        for (int band = 0; band < 3; band++)
        {
            // The handle sits at the row middle, the same spot where Render draws the square and
            // ring markers.
            double y = Row(band, size) + size.Height / 6;
            points.Add(new Point(X(V(Bands[band] + "_below_thr", -60), size), y));
            points.Add(new Point(X(V(Bands[band] + "_above_thr", -12), size), y));
        }
        return points;
    }

    protected override void Drag(int handle, Point position, Size size)
    {
        // Inverts X and rounds to whole dB: at width 250, x = 120 gives 90/180·60 − 60 = −30.
        // Unlike X this does not clamp, and Math.Max keeps the divisor at least 1 on very narrow
        // widths.
        double db = Math.Round((position.X - Label) / Math.Max(1, size.Width - Label - Value) * 60 - 60);
        // Decodes the order built by Handles: even handles are below thresholds, odd handles are
        // above thresholds, and handle/2 picks the band. The null-conditional skips the write when
        // P returns null.
        P(Bands[handle / 2] + "_" + (handle % 2 == 0 ? "below" : "above") + "_thr")?.SetValue(db);
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        double rowHeight = size.Height / 3;
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.7));
        // Vertical grid lines sit at −48, −36, −24 and −12 dB. Rounding plus 0.5 puts each 1-pixel
        // line on a pixel centre.
        for (int db = -48; db < 0; db += 12)
        {
            double x = Math.Round(X(db, size)) + 0.5;
            ctx.DrawLine(grid, new Point(x, 0), new Point(x, size.Height));
        }
        for (int band = 0; band < 3; band++)
        {
            double top = Row(band, size);
            // The high row's top edge is y = 0, so only the two lower rows get a separator.
            if (band < 2)
                ctx.DrawLine(grid, new Point(0, Math.Round(top) + 0.5), new Point(size.Width, Math.Round(top) + 0.5));
            bool on = V(Bands[band] + "_on", 1) >= 0.5;
            Text(ctx, BandNames[band], new Point(3, top + rowHeight / 2 - 6),
                on ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale");
            // Threshold markers.
            double below = X(V(Bands[band] + "_below_thr", -60), size);
            double above = X(V(Bands[band] + "_above_thr", -12), size);
            // Below-threshold gain ramp fill, above-threshold gain ramp fill.
            if (Math.Abs(V(Bands[band] + "_below_ratio", 1) - 1) > 0.01)
                ctx.DrawRectangle(Alpha("Nd.Brush.Range", 0.12), null,
                    new Rect(Label, top + 2, Math.Max(0, below - Label), rowHeight - 4));
            // Each ramp is filled only when its ratio differs from 1 by more than 0.01. The below
            // fill spans from the label column to the below marker, and the above fill from the
            // above marker to 0 dB.
            if (Math.Abs(V(Bands[band] + "_above_ratio", 1) - 1) > 0.01)
                ctx.DrawRectangle(Alpha("Nd.Brush.DisplayAccent", 0.14), null,
                    new Rect(above, top + 2, Math.Max(0, X(0, size) - above), rowHeight - 4));
            // Input/output meter pair around the middle of the row.
            double barHeight = Math.Max(3, rowHeight * 0.18);
            // The input bar sits just above the row middle and the output bar just below it, each
            // at least 3 pixels tall.
            double inX = X(Out(3 * band), size), outX = X(Out(3 * band + 2), size);
            ctx.DrawRectangle(Alpha("Nd.Brush.DisplayScale", 0.5), null,
                new Rect(Label, top + rowHeight / 2 - barHeight - 1, Math.Max(0, inX - Label), barHeight));
            ctx.DrawRectangle(Brush(Enabled && on ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), null,
                new Rect(Label, top + rowHeight / 2 + 1, Math.Max(0, outX - Label), barHeight));
            Square(ctx, new Point(below, top + rowHeight / 2), "Nd.Brush.Range", 5);
            Ring(ctx, new Point(above, top + rowHeight / 2), "Nd.Brush.DisplayAccent", 4.5);
            // Gain reduction readback.
            double gr = Out(3 * band + 1) <= -119 ? 0 : Out(3 * band + 1);
            // A reading at or below −119 is the −120 fallback from Out, so it is shown as +0.0.
            Text(ctx, Fmt.Signed(gr), new Point(size.Width - 3, top + rowHeight / 2 - 6),
                "Nd.Brush.DisplayTitle", rightAlign: true);
        }
    }
}

/// <summary>
/// Drum bus display: the drive-dependent waveshaper transfer curve for the
/// current type, boom and comp meters, and the freq readback.
/// </summary>
public sealed class DrumBussDisplay : LiveDisplay
{
    /// <summary>
    /// These are the labels for Shape's branches. Medium shifts tanh by 0.3, subtracts tanh(0.3) so
    /// that 0 maps to 0, and divides by tanh's slope at 0.3 so the slope through 0 is 1. Hard is
    /// x/(1+x⁸)^(1/8): close to x near 0 and near ±1 for large |x|. Any type other than 0 or 1
    /// takes the hard branch, while the label clamps the index to 0..2.
    /// </summary>
    private static readonly string[] TypeNames = ["Soft", "Medium", "Hard"];

    // Waveshaper curve per type.
    public static double Shape(int type, double x) => type switch
    {
        0 => Math.Tanh(x),                                                                  // soft_clip
        1 => (Math.Tanh(x + 0.3) - Math.Tanh(0.3))
             / (1.0 - Math.Tanh(0.3) * Math.Tanh(0.3)),                                     // medium_clip
        _ => x / Math.Pow(1.0 + Math.Pow(x * x, 4), 0.125),                                 // hard_clip
    };

    public DrumBussDisplay(DeviceBoxViewModel box)
        : base(box, "drive", "type", "freq", "boom", "comp", "decay")
    {
        FollowsFrames = true;
    }

    /// <summary>
    /// Live outputs 0 and 1 feed the Boom and Comp meters; missing or non-finite entries read 0,
    /// which leaves the meter empty.
    /// </summary>
    private double Out(int i) => i < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[i]) ? Box.LiveOutputs[i] : 0;

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // Transfer plot over the left area.
        var plot = new Rect(2, 2, size.Width * 0.62 - 4, size.Height - 4);
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.7));
        ctx.DrawLine(grid, new Point(plot.Center.X, plot.Top), new Point(plot.Center.X, plot.Bottom));
        ctx.DrawLine(grid, new Point(plot.Left, plot.Center.Y), new Point(plot.Right, plot.Center.Y));
        // Unity diagonal.
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", 0.35)),
            new Point(plot.Left, plot.Bottom), new Point(plot.Right, plot.Top));
        // Drive scales the pre-gain up to 24 dB: drive 0.5 gives 12 dB, about 3.98×, and comp =
        // 1/√3.98 ≈ 0.50 partly offsets the louder result.
        double preGain = Math.Pow(10, (V("drive", 0.2) * 24) / 20.0);
        double comp = 1.0 / Math.Sqrt(preGain);
        int type = (int)Math.Round(V("type", 1));
        var points = new List<Point>();
        const int steps = 80;
        for (int i = 0; i <= steps; i++)
        {
            // X sweeps −1.5..1.5 and y is divided by 1.5, so an unshaped response would lie on the
            // corner-to-corner diagonal. The clamp keeps clipped points inside the plot.
            double x = -1.5 + 3.0 * i / steps;
            double y = Math.Clamp(Shape(type, preGain * x) * comp / 1.5, -1.0, 1.0);
            points.Add(new Point(plot.Left + plot.Width * i / steps, plot.Center.Y - y * plot.Height / 2));
        }
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.6),
            Polyline(points));
        Text(ctx, TypeNames[Math.Clamp(type, 0, 2)], new Point(plot.Left + 2, plot.Top), "Nd.Brush.DisplayTitle", size: 9);
        // Boom and comp meters on the right.
        double meterTop = 14, meterHeight = size.Height - meterTop - 14;
        // Fills the 10-pixel track upward from its bottom in proportion to a value clamped to
        // 0..1, with the label centred above the track.
        void Meter(double x, double value, string label, string key)
        {
            var track = new Rect(x, meterTop, 10, meterHeight);
            ctx.DrawRectangle(Brush("Nd.Brush.ControlBg"), null, track);
            double fill = meterHeight * Math.Clamp(value, 0.0, 1.0);
            ctx.DrawRectangle(Brush(key), null, new Rect(track.X, track.Bottom - fill, track.Width, fill));
            Text(ctx, label, new Point(x + 5, 1), "Nd.Brush.DisplayScale", centerText: true);
        }
        double mx = size.Width * 0.62 + 8;
        Meter(mx, Out(0), "Boom", "Nd.Brush.Range");
        Meter(mx + 26, Out(1), "Comp", "Nd.Brush.DisplayAccent");
        Text(ctx, Fmt.Num(V("freq", 55), "0") + " Hz", new Point(size.Width - 2, size.Height - 12),
            "Nd.Brush.DisplayScale", rightAlign: true);
    }
}

/// <summary>
/// Amp display: the selected model's name, a cabinet outline whose speaker
/// layout matches the cab choice, a mic marker placed by the mic choice, and
/// two level meters.
/// </summary>
public sealed class AmpDisplay : LiveDisplay
{
    private static readonly string[] Models = ["Clean", "Boost", "Blues", "Rock", "Lead", "Heavy", "Bass"];

    public AmpDisplay(DeviceBoxViewModel box) : base(box, "model", "cabinet", "mic", "gain", "volume")
    {
        FollowsFrames = true;
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        void Meter(double x, double value, string label)
        {
            var track = new Rect(x, 20, 8, size.Height - 34);
            ctx.DrawRectangle(Brush("Nd.Brush.ControlBg"), null, track);
            double fill = track.Height * Math.Clamp(value, 0.0, 1.0);
            ctx.DrawRectangle(Brush("Nd.Brush.Range"), null, new Rect(track.X, track.Bottom - fill, track.Width, fill));
            Text(ctx, label, new Point(x + 4, size.Height - 12), "Nd.Brush.DisplayScale", centerText: true);
        }

        // A model index outside 0..6 shows the nearest end name.
        Text(ctx, Models[Math.Clamp((int)Math.Round(V("model", 2)), 0, 6)],
            new Point(4, 3), "Nd.Brush.DisplayTitle", size: 12);
        int cabinet = (int)Math.Round(V("cabinet", 2));
        int mic = (int)Math.Round(V("mic"));
        // Cabinet outline: 0 none (DI), otherwise the speaker layout of the cab.
        var box = new Rect(12, 22, size.Width * 0.62, size.Height - 30);
        // Cabinet 0 draws a dashed empty outline and skips the speakers and the mic marker.
        if (cabinet == 0)
        {
            // DI: no cabinet/speakers at all, mic line dormant.
            ctx.DrawRectangle(null, new Pen(Alpha("Nd.Brush.DisplayScale", 0.6), 1,
                new DashStyle([3, 3], 0)), box);
            Text(ctx, "No cabinet (DI)", new Point(box.Center.X, box.Center.Y - 6),
                "Nd.Brush.DisplayScale", centerText: true);
        }
        else
        {
        ctx.DrawRectangle(Alpha("Nd.Brush.DisplayLine", 0.5), new Pen(Brush("Nd.Brush.DisplayScale"), 1.2), box, 4, 4);
        // Speaker spots are given as fractions of the box (x, y, radius). Any cabinet value other
        // than 1 to 4, including negatives, falls back to one large speaker.
        var spots = cabinet switch
        {
            1 => new[] { (0.5, 0.5, 0.36) },
            2 => new[] { (0.27, 0.5, 0.22), (0.73, 0.5, 0.22) },
            3 => new[] { (0.28, 0.28, 0.20), (0.72, 0.28, 0.20), (0.28, 0.72, 0.20), (0.72, 0.72, 0.20) },
            4 => new[] { (0.30, 0.28, 0.16), (0.70, 0.28, 0.16), (0.30, 0.72, 0.16), (0.70, 0.72, 0.16) },
            _ => new[] { (0.5, 0.5, 0.42) },
        };
        // Radii scale by the shorter box side so the circles stay round in any panel shape.
        double unit = Math.Min(box.Width, box.Height);
        foreach (var (sx, sy, sr) in spots)
        {
            var c = new Point(box.X + sx * box.Width, box.Y + sy * box.Height);
            ctx.DrawEllipse(Brush("Nd.Brush.ControlBg"), new Pen(Brush("Nd.Brush.DisplayScale")), c, sr * unit, sr * unit);
            ctx.DrawEllipse(Alpha("Nd.Brush.DisplayScale", 0.4), null, c, sr * unit * 0.3, sr * unit * 0.3);
        }
        // Mic: 0 center, 1 offset toward the speaker edge, otherwise outside the cabinet.
        var micCenter = new Point(box.X + spots[0].Item1 * box.Width, box.Y + spots[0].Item2 * box.Height);
        // The mic is placed relative to the first spot. Mic 0 sits at its centre, mic 1 is shifted
        // 0.8 radius right and 0.5 radius up, and any other value places it 18 pixels outside the
        // box's right edge.
        var micPosition = mic switch
        {
            0 => micCenter,
            1 => new Point(micCenter.X + spots[0].Item3 * unit * 0.8, micCenter.Y - spots[0].Item3 * unit * 0.5),
            _ => new Point(box.Right + 18, box.Y + 10),
        };
        var marker = micPosition;
        ctx.DrawEllipse(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), null, marker, 4, 4);
        // The stem runs 14 pixels down from the marker but stops 2 pixels above the panel bottom.
        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayAccent"), 1.5), marker, new Point(marker.X, Math.Min(size.Height - 2, marker.Y + 14)));
        }
        // Both meters sit at fixed offsets from the right edge, 20 pixels apart, over 8-pixel
        // tracks.
        Meter(size.Width - 34, Box.MeterValue, "In");
        Meter(size.Width - 14, Box.MeterInput, "Out");
    }
}
