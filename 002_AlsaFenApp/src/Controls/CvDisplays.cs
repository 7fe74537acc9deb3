/*
 * Four live readouts for CV devices. Each draws one device's state onto a DrawingContext from two
 * sources: numeric outputs read by index from Box.LiveOutputs, and named values read through the
 * base class. Every constructor sets FollowsFrames. Render only reads state. The one piece of
 * carried state is the calibrator's smoothed cents, which Tick updates between renders and Render
 * then reads.
 */
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>Eight pads lighting on the 8 × 0.5 V gates of cv.lanes.</summary>
public sealed class CvLanesDisplay : LiveDisplay
{
    public const int Lanes = 8;
    private readonly double _lane;
    private readonly string _output;

    public CvLanesDisplay(DeviceBoxViewModel box, double laneWidth, string output) : base(box)
    {
        FollowsFrames = true;
        _lane = laneWidth;
        _output = output;
    }

    /// <summary>
    /// A lane with no output yet counts as unlit. The bounds check keeps a short or empty
    /// LiveOutputs from throwing.
    /// </summary>
    public bool Lit(int lane) =>
        Box.LiveOutputs.Count > lane && Box.LiveOutputs[lane] >= 0.5;

    public override void Render(DrawingContext ctx)
    {
        for (var index = 0; index < Lanes; index++)
        {
            // Each pad is its lane slot inset by 2 px on every side. For example, with a laneWidth
            // of 20, lane 3 spans x 62 to 78.
            var pad = new Rect(index * _lane + 2, 2, _lane - 4, Bounds.Height - 4);
            // The output name is a composite format string whose {0} takes the 1-based lane
            // number. Its value at 0.5 or more only brightens the idle pad, from alpha 0.12 to
            // 0.3; a lit pad ignores it.
            var patched = V(string.Format(CultureInfo.InvariantCulture, _output, index + 1)) >= 0.5;
            ctx.DrawRectangle(Lit(index) ? Brush("Nd.Brush.Range") : Alpha("Nd.Brush.DisplayScale", patched ? 0.3 : 0.12), null, pad, 2, 2);
            Text(ctx, (index + 1).ToString(CultureInfo.InvariantCulture), new Point(pad.Center.X, pad.Y + 2), Lit(index) ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale", 9, centre: true);
        }
    }
}

/// <summary>The calibrator's state, its pitch and the per-note errors it
/// corrected.</summary>
public sealed class CvCalibratorDisplay : LiveDisplay
{
    public System.Collections.Generic.IReadOnlyList<double> Errors { get; set; } = [];
    private double _cents;

    public CvCalibratorDisplay(DeviceBoxViewModel box) : base(box, "reference")
    {
        FollowsFrames = true;
    }

    /// <summary>
    /// Missing or non-finite outputs read as 0, so Hz ≤ 0 doubles as "no pitch" and the state, step
    /// and step-count properties fall back to 0.
    /// </summary>
    private double Output(int index) =>
        Box.LiveOutputs.Count > index && double.IsFinite(Box.LiveOutputs[index]) ? Box.LiveOutputs[index] : 0;

    public double Hz => Output(0);
    public int State => (int)System.Math.Round(Output(2));
    public int Step => (int)System.Math.Round(Output(3));
    public int Steps => (int)System.Math.Round(Output(4));

    /// <summary>The equal-temperament note of a frequency and the cents it
    /// sits off-centre.</summary>
    public static (string Note, double Cents) Analyse(double hz, double reference)
    {
        // Standard MIDI mapping with A4 = 69 at the reference. For example, 261.63 Hz against 440
        // gives log2 ≈ -0.75, so midi ≈ 60.0, note 60, name "C" + (60/12 − 2) = "C3", and cents
        // (midi − note) × 100 ≈ 0.
        var midi = 69 + 12.0 * System.Math.Log2(hz / reference);
        var note = (int)System.Math.Round(midi);
        // The double modulo keeps the name index within 0..11 even when the rounded note is
        // negative.
        return (Notes[((note % 12) + 12) % 12] + (note / 12 - 2), (midi - note) * 100);
    }

    protected override void Tick()
    {
        // With no pitch the smoothed value is left as it was rather than fed the log of a
        // non-positive ratio.
        if (Hz <= 0) return;
        var (_, cents) = Analyse(Hz, V("reference", 440));
        // Exponential smoothing moves 35% of the gap each tick. From 0 toward a steady 10 ct it
        // reads 3.5, then 5.775, and so on.
        _cents += (cents - _cents) * 0.35;
    }

    private static readonly string[] Notes =
        ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var hz = Hz;
        var heard = hz > 0;
        // "Steady" means within ±3 ct after smoothing. That picks the Range brush; an off-centre
        // pitch uses DisplayAccent.
        var steady = heard && System.Math.Abs(_cents) < 3;
        var tone = !heard ? "Nd.Brush.DisplayScale" : steady ? "Nd.Brush.Range" : "Nd.Brush.DisplayAccent";

        Text(ctx, heard ? Analyse(hz, V("reference", 440)).Item1 : "—",
            new Point(size.Width / 2, 4), tone, 26, centre: true);
        Text(ctx, heard ? Fmt.Signed(_cents, "0") + " ct · " + Fmt.Num(hz, "0.00") + " Hz" : "No pitch on Audio In",
            new Point(size.Width / 2, 32), tone, 9, centre: true);

        var y = size.Height * 0.48;
        var area = new Rect(6, y, size.Width - 12, size.Height * 0.52 - 16);
        // State 1 with a positive step count draws progress. Segments before Step are solid and
        // the current one is half alpha. The label is capped by Min so a finished run reads "n of
        // n" rather than n+1.
        if (State == 1 && Steps > 0)
        {
            var segment = area.Width / Steps;
            for (var i = 0; i < Steps; i++)
                ctx.DrawRectangle(
                    i < Step ? Brush("Nd.Brush.Range") : i == Step ? Alpha("Nd.Brush.Range", 0.5) : Alpha("Nd.Brush.DisplayScale", 0.2),
                    null,
                    new Rect(area.X + i * segment + 1, area.Bottom - 10, segment - 2, 8), 1, 1);
            Text(ctx, $"Measuring step {System.Math.Min(Step + 1, Steps)} of {Steps}",
                new Point(area.X, area.Y), "Nd.Brush.DisplayScale", 9);
        }
        else if (Errors.Count > 0)
        {
            // The chart's full scale is the largest absolute error but never under 10 ct, so small
            // errors stay small. For example, a maximum of 4 ct gives a scale of 10; with an area
            // 40 high, a 4 ct error is 4/10 × 19 = 7.6 px.
            var scale = System.Math.Max(10, Errors.Max(System.Math.Abs));
            var centre = area.Y + area.Height / 2;
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", 0.4), 1), new Point(area.X, centre), new Point(area.Right, centre));
            var bar = area.Width / Errors.Count;
            for (var i = 0; i < Errors.Count; i++)
            {
                var height = Errors[i] / scale * (area.Height / 2 - 1);
                ctx.DrawRectangle(Brush("Nd.Brush.DisplayAccent2"), null, new Rect(
                    area.X + i * bar + bar * 0.25, System.Math.Min(centre, centre - height), bar * 0.5, System.Math.Max(1, System.Math.Abs(height))));
            }
            Text(ctx, "Before: ±" + Fmt.Num(scale, "0") + " ct", new Point(area.X, area.Y - 2), "Nd.Brush.DisplayScale", 9);
            Text(ctx, "Saved", new Point(area.Right, area.Y - 2), "Nd.Brush.Range", 9, right: true);
        }
        else if (State == 3)
            Text(ctx, "Failed — see the hint", new Point(area.X, area.Y), "Nd.Brush.DisplayAccent2", 9);

        Text(ctx, "A = " + Fmt.Num(V("reference", 440), "0") + " Hz", new Point(size.Width - 4, size.Height - 13), "Nd.Brush.DisplayScale", 9, right: true);
    }
}

/// <summary>cv.note: the note it is decoding, large, with its gate or its
/// input voltage below.</summary>
public sealed class CvNoteDisplay : LiveDisplay
{
    private readonly bool _gate;

    public CvNoteDisplay(DeviceBoxViewModel box, bool gate) : base(box)
    {
        FollowsFrames = true;
        _gate = gate;
    }

    /// <summary>
    /// Unlike the calibrator, missing or non-finite outputs read as NaN. That lets Render tell "No
    /// input" from a real 0 V.
    /// </summary>
    private double Output(int index) =>
        Box.LiveOutputs.Count > index && double.IsFinite(Box.LiveOutputs[index]) ? Box.LiveOutputs[index] : double.NaN;

    public int Note
    {
        get
        {
            var note = Output(0);
            // Non-finite or negative note values become -1, which NoteName shows as a dash.
            return double.IsFinite(note) && note >= 0 ? (int)System.Math.Round(note) : -1;
        }
    }

    public static string NoteName(int note) =>
        note < 0
            ? "—"
            : Notes[note % 12] + (note / 12 - 2);

    private static readonly string[] Notes =
        ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var note = Note;
        Text(ctx, NoteName(note), new Point(size.Width / 2, 6), note >= 0 ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale", 26, centre: true);
        // Output 1 is shown either as a gate dot, lit at 0.5 or more, or as a voltage readout,
        // depending on the constructor's flag.
        var gate = Output(1);
        if (_gate)
        {
            var high = gate >= 0.5;
            ctx.DrawEllipse(high ? Brush("Nd.Brush.Range") : Alpha("Nd.Brush.DisplayScale", 0.35), null, new Point(size.Width / 2 - 14, size.Height - 10), 3, 3);
            Text(ctx, "GATE", new Point(size.Width / 2 - 8, size.Height - 16), high ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale", 9);
        }
        else
            Text(ctx, double.IsFinite(gate) ? Fmt.Num(gate, "0.000") + " V in" : "No input", new Point(size.Width / 2, size.Height - 16), "Nd.Brush.DisplayScale", 9, centre: true);
    }
}

/// <summary>cv.sequencer: eight stages across — a bar for each one's pitch,
/// faded by its probability, pulse dots and gate marks below — with the
/// stage playing lit.</summary>
public sealed class CvSequencerDisplay : LiveDisplay
{
    private const int Stages = 8;

    /// <summary>
    /// Passes the named values the display reads: "steps" and then six per stage for stages 1 to 8,
    /// 49 names in all, in the same s{n}_ form that Render uses.
    /// </summary>
    public CvSequencerDisplay(DeviceBoxViewModel box) :
        base(box, new[] { "steps" }
            .Concat(System.Linq.Enumerable.Range(1, 8).SelectMany(n => new[]
            {
                $"s{n}_pitch", $"s{n}_pulses", $"s{n}_gate",
                $"s{n}_ratchet", $"s{n}_slide", $"s{n}_prob",
            }))
            .ToArray())
    {
        FollowsFrames = true;
    }

    private double Out(int index) =>
        Box.LiveOutputs.Count > index && double.IsFinite(Box.LiveOutputs[index]) ? Box.LiveOutputs[index] : 0;

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // Too small to lay out eight cells with a footer, so nothing is drawn.
        if (size.Width < 80 || size.Height < 30) return;
        var steps = (int)System.Math.Round(V("steps", Stages));
        // Output 0 is the playing stage index and output 2 marks the sequencer as running.
        var playing = (int)System.Math.Round(Out(0));
        var running = Out(2) > 0.5;
        var cell = size.Width / Stages;
        var area = size.Height - 20;
        const double footer = 12;

        for (var index = 0; index < Stages; index++)
        {
            var n = index + 1;
            var x = index * cell;
            var used = index < steps;
            var gate = (int)System.Math.Round(V($"s{n}_gate", 1));
            // Disabled controls and stages beyond the step count use the dim scale brush. The
            // playing stage is highlighted only while it is within the step count.
            var tone = !Enabled || !used
                ? "Nd.Brush.DisplayScale"
                : index == playing
                    ? "Nd.Brush.DisplayAccent2"
                    : "Nd.Brush.DisplayAccent";

            if (index == playing && used)
                ctx.FillRectangle(Alpha("Nd.Brush.DisplayTitle", running ? 0.16 : 0.08), new Rect(x + 1, 0, cell - 2, size.Height));

            // Pitch 0..24 maps to a bar of 12%..100% of the area. For example, pitch 12 gives 0.56
            // × area.
            var pitch = System.Math.Clamp(V($"s{n}_pitch", 0), 0, 24) / 24;
            var probability = System.Math.Clamp(V($"s{n}_prob", 1), 0, 1);
            var barHeight = System.Math.Max(2, area * (0.12 + 0.88 * pitch));
            // Probability fades used stages from 0.35 to 0.95 alpha. Gate value 3, shown as "–",
            // multiplies that by 0.35: probability 0.5 gives 0.65, and with gate 3 it gives
            // 0.2275.
            var opacity = (used ? 0.35 + 0.6 * probability : 0.2) * (gate == 3 ? 0.35 : 1);
            ctx.FillRectangle(Alpha(tone, opacity), new Rect(x + 3, 4 + area - barHeight, cell - 6, barHeight));
            // Slide is drawn as a short rising stroke from the bar's top left corner.
            if (V($"s{n}_slide") >= 0.5)
                ctx.DrawLine(new Pen(Brush(tone), 1.5), new Point(x + 3, 4 + area - barHeight), new Point(x + cell / 2, 4 + area - barHeight - 3));

            var pulses = (int)System.Math.Round(V($"s{n}_pulses", 1));
            for (var p = 0; p < pulses; p++)
                ctx.FillRectangle(Brush(tone), new Rect(x + 4 + p * 4, size.Height - footer - 3, 2, 2));
            var ratchet = (int)System.Math.Round(V($"s{n}_ratchet", 1));
            // The gate mark is H, M or S for 0, 1 or 2, else a dash. A ratchet above 1 is
            // appended, so gate 1 with ratchet 3 reads "M×3".
            var marks = $"{gate switch { 0 => "H", 1 => "M", 2 => "S", _ => "–" }}{(ratchet > 1 ? $"×{ratchet}" : "")}";
            Text(ctx, marks, new Point(x + cell / 2, size.Height - footer + 1), used ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale", 9, centre: true);
        }
    }
}
