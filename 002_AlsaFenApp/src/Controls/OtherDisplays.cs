/*
 * Four live displays draw a device's state from the box's LiveOutputs array and its parameter
 * values, which are read through V and P. The transient and clipper displays keep ring buffers
 * that Tick fills and Render draws from oldest to newest. The transpose/stretch and Turing
 * displays draw only from the current outputs on each render. Every constructor sets
 * FollowsFrames. An output index past the end of LiveOutputs, or a value that is not finite, is
 * replaced by a fallback that each display chooses for itself.
 */
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>Transient shaper display: input and output level history with the
/// attack and sustain settings, or the per-band gain change when multiband.</summary>
public sealed class TransientDisplay : LiveDisplay
{
    public TransientDisplay(DeviceBoxViewModel box) : base(box) => FollowsFrames = true;
    /// <summary>
    /// Bands fixes how many bands the history buffers can hold, whatever BandCount reports.
    /// </summary>
    public const int Bands = 4;
    private const int Length = 160;
    /// <summary>
    /// FloorDb is the bottom of the level plot. RangeDb is the gridline spacing in the envelope
    /// view and the plus or minus limit of each lane in the band view.
    /// </summary>
    private const double FloorDb = -60, RangeDb = 12;

    /// <summary>
    /// These are ring buffers indexed as [band, slot]. _head is the next slot to write, so the slot
    /// at _head always holds the oldest sample.
    /// </summary>
    private readonly double[,] _input = new double[Bands, Length];
    private readonly double[,] _change = new double[Bands, Length];
    private readonly double[,] _output = new double[Bands, Length];
    private int _head;

    /// <summary>
    /// A value of 0.5 or more counts as on, so the parameter acts as a toggle.
    /// </summary>
    public bool Multiband => V("multiband", 0) >= 0.5;
    /// <summary>
    /// In multiband mode the lane count is two plus the rounded "bands" value, so a "bands" value
    /// of 1 gives 3 lanes. A single-band display always has one lane.
    /// </summary>
    public int BandCount => Multiband ? 2 + (int)System.Math.Round(V("bands", 1)) : 1;
    private double Out(int i, double fallback) =>
        i < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[i]) ? Box.LiveOutputs[i] : fallback;

    protected override void Tick()
    {
        for (var band = 0; band < Bands; band++)
        {
            // The outputs come in groups of three per band: input level, gain change, output
            // level. Band 2, for example, reads indices 6, 7 and 8. Levels are floored at -60 dB
            // so silence stays on the plot, and a missing change reads as 0 dB.
            _input[band, _head] = System.Math.Max(FloorDb, Out(band * 3, FloorDb));
            _change[band, _head] = Out(band * 3 + 1, 0);
            _output[band, _head] = System.Math.Max(FloorDb, Out(band * 3 + 2, FloorDb));
        }
        // The head wraps after 160 ticks, so each new sample overwrites the oldest one.
        _head = (_head + 1) % Length;
    }

    /// <summary>
    /// This returns the newest sample, which sits one slot behind the head. Adding Length keeps the
    /// index non-negative: when _head is 0, it reads slot 159.
    /// </summary>
    public double Change(int band) => _change[band, (_head + Length - 1) % Length];

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        if (Multiband) { RenderBands(ctx, s); return; }
        RenderEnvelope(ctx, s);
    }

    private void RenderEnvelope(DrawingContext ctx, Size size)
    {
        // This maps -60..0 dB to the bottom..top of the plot, so -30 dB lands at half the height.
        double Y(double db) => size.Height * (1 - (System.Math.Clamp(db, FloorDb, 0) - FloorDb) / (0 - FloorDb));
        var line = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        // Gridlines are drawn at -12, -24, -36 and -48 dB. The loop stops before the floor.
        for (var db = -RangeDb; db > FloorDb; db -= RangeDb)
        {
            // Rounding and then adding half a pixel puts a 1 px line on a pixel centre, so it
            // stays crisp.
            var y = System.Math.Round(Y(db)) + 0.5;
            ctx.DrawLine(line, new Point(0, y), new Point(size.Width, y));
        }
        var dx = size.Width / (Length - 1);
        var input = new System.Collections.Generic.List<Point>(Length);
        var output = new System.Collections.Generic.List<Point>(Length);
        // Age 0 starts at the head, which is the oldest slot, so the newest sample is drawn at the
        // right edge.
        for (var age = 0; age < Length; age++)
        {
            var i = (_head + age) % Length;
            input.Add(new Point(age * dx, Y(_input[0, i])));
            output.Add(new Point(age * dx, Y(_output[0, i])));
        }
        // The input level is drawn as a translucent filled area, and the output level is stroked
        // over it as a line.
        ctx.DrawGeometry(Alpha("Nd.Brush.DisplayScale", 0.35), null, Polyline(input, true, size.Height));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), 1.4), Polyline(output));
        Text(ctx, $"Attack {Percent(V("attack", 0))}   Sustain {Percent(V("sustain", 0))}",
            new Point(3, 2), "Nd.Brush.DisplayTitle", 9);
        // The readout shows band 0's latest gain change in the bottom corner.
        Text(ctx, $"{Fmt.Signed(Change(0), "0.0")} dB", new Point(size.Width - 3, size.Height - 13),
            "Nd.Brush.DisplayScale", 9, true);
    }

    private void RenderBands(DrawingContext ctx, Size size)
    {
        var count = BandCount;
        var height = size.Height / count;
        var line = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        // Solo parameters are numbered from 1. When any band is soloed, every band that is not
        // soloed is drawn as muted.
        var effectiveSolo = System.Linq.Enumerable.Any(System.Linq.Enumerable.Range(1, count), b => V($"band{b}_solo", 0) >= 0.5);
        // The 22 px left margin is kept free for the lane number.
        var dx = (size.Width - 22) / (Length - 1);
        for (var lane = 0; lane < count; lane++)
        {
            // For example, with 3 lanes lane 0 gets top = 2 × height, which places it at the
            // bottom.
            var top = height * (count - 1 - lane); // Low is first and at the bottom.
            var center = System.Math.Round(top + height / 2) + 0.5;
            // Separators are drawn only between lanes, never above the top lane.
            if (lane < count - 1)
                ctx.DrawLine(line, new Point(0, System.Math.Round(top) + 0.5), new Point(size.Width, System.Math.Round(top) + 0.5));
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayLine", 0.5)), new Point(22, center), new Point(size.Width, center));
            var muted = V($"band{lane + 1}_mute", 0) >= 0.5 || (effectiveSolo && V($"band{lane + 1}_solo", 0) < 0.5);
            var bypassed = V($"band{lane + 1}_bypass", 0) >= 0.5;
            Text(ctx, (lane + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                new Point(4, center - 6), muted ? "Nd.Brush.DisplayScale" : "Nd.Brush.DisplayTitle", 9);
            // A muted or bypassed lane shows only its label and draws no gain bars.
            if (muted || bypassed)
            {
                Text(ctx, muted ? "Mute" : "Bypass", new Point(size.Width - 3, center - 6), "Nd.Brush.DisplayScale", 9, true);
                continue;
            }
            // This scale makes a change of ±12 dB fill half the lane minus 1 px. A 40 px lane, for
            // example, gives 19/12 px per dB.
            var scale = (height / 2 - 1) / RangeDb;
            var up = Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale");
            var down = Brush(Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale");
            for (var age = 0; age < Length; age++)
            {
                // Changes are clamped to the lane range. Anything under 0.05 dB in size is
                // skipped, so near-zero noise draws no bars.
                var db = System.Math.Clamp(_change[lane, (_head + age) % Length], -RangeDb, RangeDb);
                if (System.Math.Abs(db) < 0.05) continue;
                var extent = System.Math.Abs(db) * scale;
                // A boost grows upward from the centre line in the accent colour. A cut grows
                // downward in the second accent colour.
                ctx.DrawRectangle(db > 0 ? up : down, null,
                    new Rect(22 + age * dx, db > 0 ? center - extent : center, System.Math.Max(1, dx), extent));
            }
        }
    }

    /// <summary>
    /// This turns a fraction into a whole percentage, so 0.25 becomes 25 followed by " %".
    /// </summary>
    private static string Percent(double v) => Fmt.Signed(v * 100, "0") + " %";
}

public sealed class ClipperDisplay : LiveDisplay
{
    /// <summary>
    /// The history holds 120 samples, and the meter reaches full scale at 12 dB of clipping.
    /// </summary>
    private const int Length = 120, MaxClipDb = 12;
    private readonly double[] _clip = new double[Length];
    private int _head;

    public ClipperDisplay(DeviceBoxViewModel box)
        : base(box, new[] { "shape", "knee", "ceiling", "input" }) { FollowsFrames = true; }

    /// <summary>
    /// Shape 2 is a plain tanh curve. Shape 1 passes the signal through linearly up to a knee set
    /// kneeDb below 1, then bends tanh-style towards ±1. For example, a knee of 6 dB puts the knee
    /// at about 0.501, and an input of 1 maps to 0.501 + 0.499 × tanh(1) ≈ 0.881. Any other shape
    /// sets the knee at 1, so the range is zero and the curve clips hard at ±1.
    /// </summary>
    public static double Curve(double u, int shape, double kneeDb)
    {
        var absolute = System.Math.Abs(u);
        if (shape == 2) return System.Math.Tanh(u);
        var knee = shape == 1 ? System.Math.Pow(10, -System.Math.Clamp(kneeDb, 0, 24) / 20) : 1;
        if (absolute <= knee) return u;
        var range = 1 - knee;
        // Guards against a near-zero division when the knee reaches the ceiling.
        if (range < 0.0001) return System.Math.Sign(u);
        return System.Math.Sign(u) * (knee + range * System.Math.Tanh((absolute - knee) / range));
    }

    private double Out(int i, double fallback) =>
        i < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[i]) ? Box.LiveOutputs[i] : fallback;
    /// <summary>
    /// Output 0 is the clip amount, clamped to zero or above.
    /// </summary>
    public double ClipDb => System.Math.Max(0, Out(0, 0));

    protected override void Tick()
    {
        // This uses the same ring scheme as the transient history: write at the head, then advance
        // with wrap.
        _clip[_head] = ClipDb;
        _head = (_head + 1) % Length;
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var line = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        var accent = Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale");
        // The transfer plot is a square whose side equals the control's height, drawn at the left.
        var side = size.Height;

        // X maps input 0..2 across the square. Y maps output 0..2 into the band from 95% down to
        // 5% of the height, so unity (1) lands at both mid-width and mid-height.
        double X(double u) => side * u / 2;
        double Y(double v) => side - (side * v / 2) * 0.9 - side * 0.05;

        var shape = (int)System.Math.Round(V("shape", 1)); var knee = V("knee", 3);

        // The vertical line marks an input of 1, and the dashed horizontal line marks an output of
        // 1, the ceiling.
        ctx.DrawLine(line, new Point(System.Math.Round(X(1)) + 0.5, 0), new Point(System.Math.Round(X(1)) + 0.5, side));
        var ceiling = new Pen(Alpha("Nd.Brush.DisplayAccent2", 0.8), 1, new DashStyle(new double[] { 3, 3 }, 0));
        ctx.DrawLine(ceiling, new Point(0, System.Math.Round(Y(1)) + 0.5), new Point(side, System.Math.Round(Y(1)) + 0.5));
        // A faint diagonal from (0, 0) to (2, 2) shows the identity line for comparison.
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", 0.4)), new Point(0, Y(0)), new Point(side, Y(2)));

        var curve = new System.Collections.Generic.List<Point>(65);
        // The curve is sampled at 65 points with u running from 0 to 2 in steps of 1/32.
        for (var i = 0; i <= 64; i++)
        {
            var u = 2.0 * i / 64;
            curve.Add(new Point(X(u), Y(Curve(u, shape, knee))));
        }
        ctx.DrawGeometry(null, new Pen(accent, 1.6), Polyline(curve));

        // Clip amount history as a 0..12 dB meter beside the transfer curve.
        ctx.DrawLine(line, new Point(side + 0.5, 0), new Point(side + 0.5, size.Height));
        // The meter takes whatever width is left to the right of the square, and at least 1 px.
        var left = side + 4; var width = System.Math.Max(1, size.Width - left);
        // Gridlines mark 3, 6 and 9 dB. Bars hang down from the top, scaled by clip/12 and capped
        // at full height, so a 6 dB clip fills half the height.
        for (var db = 3; db < MaxClipDb; db += 3)
        {
            var y = System.Math.Round(size.Height * db / MaxClipDb) + 0.5;
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayLine", 0.5)), new Point(left, y), new Point(size.Width, y));
        }
        // Dividing by Length rather than Length - 1 lets the 120 bars fill the meter width
        // exactly.
        var dx = width / Length;
        for (var age = 0; age < Length; age++)
        {
            var clipDb = _clip[(_head + age) % Length];
            if (clipDb < 0.01) continue;
            ctx.DrawRectangle(accent, null,
                new Rect(left + age * dx, 0, System.Math.Max(1, dx), size.Height * System.Math.Min(1, clipDb / MaxClipDb)));
        }
        Text(ctx, $"Clip {Fmt.Num(ClipDb, "0.0")} dB", new Point(size.Width - 3, size.Height - 26),
            "Nd.Brush.DisplayTitle", 9, true);
        // Input and output levels come from outputs 1 and 2. A missing value falls back to -120
        // and is then shown as -60.
        Text(ctx, $"In {Fmt.Num(System.Math.Max(-60, Out(1, -120)), "0.0")}  Out {Fmt.Num(System.Math.Max(-60, Out(2, -120)), "0.0")}",
            new Point(size.Width - 3, size.Height - 13), "Nd.Brush.DisplayScale", 9, true);
    }
}

/// Transpose/stretch display: a mode chip (Live / On / Frozen), the grain grid
/// the loop follows when synced, the playback-position head and the per-column
/// speed envelope mirrored around its axis. Columns past the work fraction are
/// shaded.
public sealed class TransposeStretchDisplay : LiveDisplay
{
    public TransposeStretchDisplay(DeviceBoxViewModel box)
        : base(box, new[] { "on", "mode", "sync", "size", "size_ms", "stretch", "freeze", "transpose", "fine" })
    { FollowsFrames = true; }

    /// <summary>
    /// NaN is the fallback here, so callers can tell a missing output apart from a real value with
    /// IsFinite.
    /// </summary>
    private double Output(int index) =>
        index < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[index]) ? Box.LiveOutputs[index] : double.NaN;

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var width = size.Width;
        const double strip = 12;                                  // Chip, grid, head.
        // The axis sits at the midpoint of the area below the 12 px top strip.
        var axis = (strip + size.Height) / 2;                     // Speed 1 sits here.
        var amplitude = (size.Height - strip) / 2 - 2;
        // Outputs 0..127 are the speed columns. Index 128 is the playback position, 129 the work
        // fraction, 130 availability and 133 the waiting flag.
        var available = Output(130);
        var available01 = double.IsFinite(available) && available > 0.01;
        var freeze = V("freeze", 0) >= 0.5;
        var accent = !available01
            ? "Nd.Brush.DisplayScale" : freeze ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayAccent";

        // Sync boundaries: the grain grid the loop follows.
        var line = new Pen(Alpha("Nd.Brush.DisplayLine", 0.7));
        var boundaries = 4;
        // Without sync the width is split into 4 sections. With sync the grain size sets the
        // sections: whole counts are used as they are, and fractions are multiplied by 4, so Half
        // gives 2 and Quarter gives 1, which draws no inner lines.
        if (V("sync", 1) >= 0.5)
        {
            // The rounded "size" value is cast to StretchSize, and any value not listed falls to
            // 16.
            var grains = (StretchSize)System.Math.Round(V("size", 4)) switch
            {
                StretchSize.Quarter => 0.25, StretchSize.Half => 0.5, StretchSize.One => 1, StretchSize.Two => 2,
                StretchSize.Four => 4, StretchSize.Eight => 8, _ => 16,
            };
            boundaries = grains >= 1 ? (int)grains : (int)System.Math.Round(grains * 4);
        }
        for (var i = 1; i < boundaries; i++)
        {
            var x = System.Math.Round(width * i / boundaries) + 0.5;
            ctx.DrawLine(line, new Point(x, strip), new Point(x, size.Height));
        }
        ctx.DrawLine(line, new Point(0, System.Math.Round(axis) + 0.5), new Point(width, System.Math.Round(axis) + 0.5));

        // Speed envelope: 128 columns, mirrored around the axis.
        var upper = new System.Collections.Generic.List<Point>(128);
        for (var i = 0; i < 128; i++)
        {
            var speed = Output(i);
            // The square root compresses the speed, so 0.25 reaches half the amplitude. The result
            // is capped at 1, and negative or missing speeds draw at the axis.
            var rate = double.IsFinite(speed) ? System.Math.Min(1, System.Math.Sqrt(System.Math.Max(0, speed))) : 0;
            upper.Add(new Point(width * (i + 0.5) / 128, axis - amplitude * rate));
        }
        // The outline runs along the upper points left to right, then back along their mirror
        // images below the axis, which closes one symmetric shape.
        var outline = new System.Collections.Generic.List<Point>(upper);
        for (var i = upper.Count - 1; i >= 0; i--) outline.Add(new Point(upper[i].X, 2 * axis - upper[i].Y));
        var envelope = new StreamGeometry();
        using (var stream = envelope.Open())
        {
            stream.BeginFigure(outline[0], true);
            for (var i = 1; i < outline.Count; i++) stream.LineTo(outline[i], true);
            stream.EndFigure(true);
        }
        ctx.DrawGeometry(Alpha(accent, Enabled ? 0.30 : 0.14), new Pen(Alpha(accent, Enabled ? 0.85 : 0.40)), envelope);

        // Shade the part past the work fraction.
        var work = Output(129);
        // Shading is drawn only when the device is available and the work fraction is below 1.
        if (available01 && double.IsFinite(work) && work < 1)
        {
            var boundary = width * System.Math.Clamp(work, 0, 1);
            ctx.DrawRectangle(Alpha("Nd.Brush.Display", 0.55), null,
                new Rect(boundary, strip, width - boundary, size.Height - strip));
        }

        // Playback-position head.
        var position = Output(128);
        if (double.IsFinite(position))
        {
            var x = System.Math.Round(width * System.Math.Clamp(position, 0, 1)) + 0.5;
            var flag = Enabled ? (freeze ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayAccent")
                               : "Nd.Brush.DisplayScale";
            // The part to the left of the head, the section already played, is lightly tinted.
            ctx.DrawRectangle(Alpha(flag, 0.12), null, new Rect(0, strip, System.Math.Max(0, x), size.Height - strip));
            ctx.DrawLine(new Pen(Brush(flag), 1.2), new Point(x, strip), new Point(x, size.Height));
            Ring(ctx, new Point(x, strip + 4), flag, 3.5);
        }

        // With sync on, the label shows the grain-size parameter. Otherwise it shows the
        // millisecond size.
        var size_ = V("sync", 1) >= 0.5 ? P("size") : P("size_ms");
        var sizeText = size_ == null ? "" : size_.Format(size_.Value);
        var stretch = P("stretch"); var stretchText = freeze ? "Freeze" : (stretch == null ? "" : stretch.Format(stretch.Value));
        // Fine is in hundredths of a semitone, so transpose 2 with fine 50 gives 2.5 and reads
        // "+2.5 st". Any size under 0.005 reads "0 st".
        var pitch = V("transpose", 0) + V("fine", 0) / 100;
        var pitchText = System.Math.Abs(pitch) < 0.005
            ? "0 st" : (pitch > 0 ? "+" : "") + Fmt.Num(pitch, "0.##") + " st";
        Text(ctx, $"{sizeText} · {stretchText} · {pitchText}", new Point(3, -1), "Nd.Brush.DisplayTitle", 9);
        // Chip: Waiting/Off/Frozen/Live/On.
        var synchronized = V("mode", 0) >= 0.5;
        // The waiting flag takes precedence, then lack of availability, then freeze. After those,
        // mode picks "Live" over "On".
        var chip = Output(133) > 0.5 ? "Waiting"
            : !available01 ? "Off"
            : freeze ? "Frozen" : synchronized ? "Live" : "On";
        Text(ctx, chip, new Point(width - 3, -1),
                available01 ? (freeze ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayAccent") : "Nd.Brush.DisplayScale",
                9, true);
    }
}

public sealed class TuringDisplay : LiveDisplay
{
    public TuringDisplay(DeviceBoxViewModel box) : base(box, new[] { "length", "change", "range" })
    { FollowsFrames = true; }

    private double Out(int index) =>
        index < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[index]) ? Box.LiveOutputs[index] : 0;

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // If the control is smaller than 80 × 40, nothing is drawn.
        if (size.Width < 80 || size.Height < 40) return;
        // The register length is clamped to 2..16 cells.
        var length = System.Math.Clamp((int)System.Math.Round(V("length", 8)), 2, 16);
        // Output 0 is read as an unsigned bit pattern, and negative values count as 0.
        var value = (uint)System.Math.Max(0, Out(0));
        var accent = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
        var dx = (size.Width - 8) / length;
        for (var bit = 0; bit < length; bit++)
        {
            // The most significant bit is on the left. With length 4 and value 5 (0101), for
            // example, the cells read off, on, off, on.
            var on = ((value >> (length - 1 - bit)) & 1) == 1;
            var rect = new Rect(4 + bit * dx + 1, 6, dx - 2, 14);
            if (on) ctx.FillRectangle(Brush(accent), rect);
            else ctx.DrawRectangle(new Pen(Alpha(accent, 0.5)), rect);
        }
        var change = V("change", 0.1);
        // A change probability at or below 0.0005 is shown as "LOCKED" in the second accent
        // colour.
        Text(ctx, change <= 0.0005 ? "LOCKED" : $"CHANGE {change * 100:0}%", new Point(4, 24),
            change <= 0.0005 ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayTitle", 9);

        // A minimum of 1 keeps the division below from going to zero.
        var semitones = System.Math.Max(1, V("range", 12));
        var meterY = size.Height - 8;
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", 0.5)), new Point(4, meterY), new Point(size.Width - 4, meterY));
        // Output 1 divided by the range, clamped to 0..1, places the dot. With a range of 12, a
        // value of 6 sits mid-meter.
        var pitch = 4 + System.Math.Clamp(Out(1) / semitones, 0, 1) * (size.Width - 8);
        // When the gate (output 2) is high, the dot grows from radius 3 to 4 and switches to the
        // title colour.
        var gated = Out(2) > 0.5;
        ctx.DrawEllipse(gated ? Brush("Nd.Brush.DisplayTitle") : Brush(accent), null,
            new Point(pitch, meterY), gated ? 4 : 3, gated ? 4 : 3);
        Text(ctx, $"+{Out(1):0} st", new Point(size.Width - 4, 24), "Nd.Brush.DisplayScale", 9, true);
    }
}
