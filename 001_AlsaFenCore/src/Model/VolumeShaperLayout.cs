/*
 * A five-lane, control-rate shaper, described entirely in data. Each lane's breakpoints are stored
 * under generated ids. Read pulls them through a caller-supplied lookup, and Write emits them back
 * as id/value pairs. Normalize clamps the points and puts them in time order, which Evaluate and
 * Segment rely on when they interpolate around a looping phase. Named preset shapes and step
 * patterns feed the same Write paths.
 */
namespace AlsaFen.Core.Model;

/// <summary>The five-lane control-rate shaper inside a rack chain's route.</summary>
public static class VolumeShaperLayout
{
    public const string Type = "volumeshaper";
    public static readonly string[] LaneIds  = ["vol", "filt", "pan", "width", "time"];
    public static readonly string[] LaneNames = ["Volume", "Filter", "Pan", "Width", "Time"];
    /// <summary>
    /// MaxPoints bounds both Read and Write. MaxSteps is the number of step slots that WriteSteps
    /// writes on every call.
    /// </summary>
    public const int Lanes = 5, MaxPoints = 16, MaxSteps = 32;
    public const int LaneVolume = 0, LaneFilter = 1, LanePan = 2, LaneWidth = 3, LaneTime = 4;
    public const int OutputCount = 10, OutputPhase = 0, OutputGain = 1,
        OutputStep = 5, OutputTriggers = 6, OutputDetector = 7, OutputCutoff = 8, OutputTime = 9;

    public static string PointsId(int lane) => LaneIds[lane] + "_points";
    /// <summary>
    /// Ids are one-based in the string, so XId(1, 0) yields "filt_x1".
    /// </summary>
    public static string XId(int lane, int point) => $"{LaneIds[lane]}_x{point + 1}";
    public static string YId(int lane, int point) => $"{LaneIds[lane]}_y{point + 1}";
    public static string CurveId(int lane, int point) => $"{LaneIds[lane]}_c{point + 1}";
    /// <summary>
    /// For lane 0, both branches produce "vol_on".
    /// </summary>
    public static string OnId(int lane) => lane == LaneVolume ? "vol_on" : LaneIds[lane] + "_on";
    public static string StepLevelId(int step) => $"s{step + 1}_level";
    public static string StepGateId(int step) => $"s{step + 1}_gate";

    /// <summary>
    /// Power tension between two points: t in [0, 1] → [0, 1]; curve 0 straight,
    /// ±1 an exponential throw.
    /// </summary>
    public static double Tension(double t, double curve)
    {
        // The curve is scaled by 7, and the divisor normalises the result so that t=0 gives 0 and
        // t=1 gives 1. For curve 1 and t=.5: (1-e^-3.5)/(1-e^-7) ≈ .97, so positive curves rise
        // early and negative curves rise late. The threshold avoids a near-zero division when the
        // curve is close to 0.
        var a = 7 * curve;
        return Math.Abs(a) < 1e-4 ? t : (1 - Math.Exp(-a * t)) / (1 - Math.Exp(-a));
    }

    /// <summary>Clamps to the supported controls and sorts by time.</summary>
    public static IReadOnlyList<ShaperPoint> Normalize(IEnumerable<ShaperPoint> points) =>
        points.Select(p => new ShaperPoint(Clamp01(p.X), Clamp01(p.Y), Math.Clamp(Finite(p.Curve), -1, 1)))
            .Select((p, i) => (P: p, I: i)).OrderBy(t => t.P.X).ThenBy(t => t.I).Select(t => t.P).ToList();

    /// <summary>
    /// The curve value at an unwrapped phase.
    /// Points are a closed loop: the last point runs on into the first, and
    /// the empty list reads as unity.
    /// </summary>
    public static double Evaluate(IReadOnlyList<ShaperPoint> points, double phase)
    {
        // An empty lane is unity, and a single point is a constant level.
        if (points.Count == 0) return 1;
        if (points.Count == 1) return points[0].Y;
        // The phase is wrapped into [0, 1): 2.3 reads as .3, and -.25 reads as .75.
        var ph = phase - Math.Floor(phase);
        var i = points.Count - 1;
        // A phase before the first point lies on the segment from the last point back to the
        // first, so it is shifted by +1 to match that segment's span. Otherwise the loop stops at
        // the last point whose X ≤ ph. When two points share an X, the later one is chosen, so a
        // vertical jump lands on the new value. The points must already be sorted.
        if (ph < points[0].X) ph += 1;                      // the wrap segment
        else while (i > 0 && points[i].X > ph) i--;
        return Segment(points, i, ph);
    }

    /// <summary>The shape's end-of-bar value — what the next bar begins at.</summary>
    public static double EvaluateEnd(IReadOnlyList<ShaperPoint> points) =>
        points.Count == 0 ? 1 : points.Count == 1 || points[^1].X >= 1 ? points[^1].Y
            : Segment(points, points.Count - 1, 1);

    private static double Segment(IReadOnlyList<ShaperPoint> points, int i, double p)
    {
        var a = points[i];
        // For the wrap segment, the end point is the first point moved one cycle ahead. With the
        // last point at .75 and the first at 0, the span is .25, and phase .9 gives t=.6.
        var wrap = i + 1 == points.Count;
        var b = points[wrap ? 0 : i + 1];
        var span = (wrap ? b.X + 1 : b.X) - a.X;
        // A zero-length span, from two points at the same X, returns a.Y rather than dividing by
        // zero.
        var t = span > 1e-9 ? Math.Clamp((p - a.X) / span, 0, 1) : 0;
        // The tension comes from the segment's starting point.
        return a.Y + (b.Y - a.Y) * Tension(t, a.Curve);
    }

    public static IReadOnlyList<ShaperPoint> Read(Func<string, double> value, int lane)
    {
        // The stored count is rounded and clamped to 1…16, so a stored 0 still reads one point.
        var n = Math.Clamp((int)Math.Round(value(PointsId(lane))), 1, MaxPoints);
        return Normalize(Enumerable.Range(0, n)
            .Select(i => new ShaperPoint(value(XId(lane, i)), value(YId(lane, i)), value(CurveId(lane, i)))));
    }

    public static IEnumerable<(string id, double value)> Write(int lane, IReadOnlyList<ShaperPoint> points)
    {
        // Unlike Read, Write rejects a bad count instead of clamping it. Because this is an
        // iterator, the exception surfaces only when enumeration begins.
        if (points.Count is < 1 or > MaxPoints)
            throw new ArgumentException($"A lane holds 1…{MaxPoints} points.");
        // Indices are written in sorted order, so slot i holds the i-th point in time.
        var sorted = Normalize(points);
        yield return (PointsId(lane), sorted.Count);
        for (var i = 0; i < sorted.Count; i++)
        {
            yield return (XId(lane, i), sorted[i].X);
            yield return (YId(lane, i), sorted[i].Y);
            yield return (CurveId(lane, i), sorted[i].Curve);
        }
    }

    /// <summary>id → index, by name.</summary>
    public static int Lane(string id)
    {
        // The full names "volume" and "filter" are accepted, in any case: "Filter" maps to "filt",
        // which is index 1.
        var i = Array.IndexOf(LaneIds, id.ToLowerInvariant() switch { "volume" => "vol", "filter" => "filt", var v => v });
        return i < 0 ? throw new ArgumentException("lane must be vol, filt, pan, width or time.") : i;
    }

    private static ShaperPoint P(double x, double y, double c = 0) => new(x, y, c);

    public static ShaperShape Shape(string name)
    {
        // Shapes is searched before TimeShapes, and the first case-insensitive name match wins.
        var s = Shapes.Concat(TimeShapes).FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        return s ?? throw new ArgumentException($"Unknown shape '{name}'. Shapes: {string.Join(", ", Shapes.Concat(TimeShapes).Select(s => s.Name))}.");
    }

    /// <summary>
    /// Repeated X values make instant jumps, as at .5 in the gates. Triangle has only two points;
    /// its falling half comes from the wrap segment, running from .5 back to the point at 0. The
    /// trailing numbers line up with RateLabels indices: Gate 1/8 uses 7, "1/8", and Gate 1/8 T
    /// uses 6, "1/8 T".
    /// </summary>
    public static IReadOnlyList<ShaperShape> Shapes { get; } = [
        new("Kick Duck", [P(0, 0, .7), P(.38, 1), P(1, 1)], 10),
        new("Pump", [P(0, 0, .55), P(.55, 1), P(1, 1)], 10),
        new("Soft Pump", [P(0, .4, .45), P(.7, 1), P(1, 1)], 10),
        new("Hard Duck", [P(0, 0), P(.2, 0, .6), P(.45, 1), P(1, 1)], 10),
        new("Half-Time Duck", [P(0, 0, .6), P(.45, 1), P(1, 1)], 13),
        new("Offbeat", [P(0, 0), P(.5, 0), P(.5, 1), P(1, 1)], 10),
        new("Gate 1/4", [P(0, 1), P(.5, 1), P(.5, 0), P(1, 0)], 10),
        new("Gate 1/8", [P(0, 1), P(.5, 1), P(.5, 0), P(1, 0)], 7),
        new("Gate 1/16", [P(0, 1), P(.5, 1), P(.5, 0), P(1, 0)], 4),
        new("Gate 1/8 T", [P(0, 1), P(.5, 1), P(.5, 0), P(1, 0)], 6),
        new("Short Gate 1/8", [P(0, 1), P(.25, 1), P(.25, 0), P(1, 0)], 7),
        new("Stutter", [P(0, 1), P(.125, 1), P(.125, 0), P(.25, 0), P(.25, 1), P(.375, 1), P(.375, 0), P(.5, 0), P(.5, 1), P(1, 1)], 10),
        new("Swell", [P(0, 0, -.6), P(1, 1)], null),
        new("Fade Out", [P(0, 1, .6), P(1, 0)], null),
        new("Saw Up", [P(0, 0), P(1, 1)], null),
        new("Saw Down", [P(0, 1), P(1, 0)], null),
        new("Triangle", [P(0, 0), P(.5, 1)], null),
        new("Sine", [P(0, .5, .6), P(.25, 1, -.6), P(.5, .5, .6), P(.75, 0, -.6)], null),
        new("Square", [P(0, 1), P(.5, 1), P(.5, 0), P(1, 0)], null),
        new("Flat", [P(0, 1, 0)], null),
        new("Centre", [P(0, .5, 0)], null)];

    /// <summary>
    /// Reverse and Reverse 2nd Half share the same points and differ only in their trailing number.
    /// </summary>
    public static IReadOnlyList<ShaperShape> TimeShapes { get; } = [
        new("Normal", [P(0, 0), P(1, 1)], null),
        new("Tape Stop", [P(0, 0), P(.5, .5, .25), P(1, .72)], 15),
        new("Tape Stop 1/2", [P(0, 0, .22), P(1, .5)], 13),
        new("Half Speed", [P(0, 0), P(1, .5)], 13),
        new("Reverse 2nd Half", [P(0, 0), P(.5, .5), P(1, 0)], 13),
        new("Reverse", [P(0, 0), P(.5, .5), P(1, 0)], 15),
        new("Rewind", [P(0, 0), P(.75, .75, -.6), P(1, 0)], 15),
        new("Freeze 2nd Half", [P(0, 0), P(.5, .5), P(1, .5)], 13),
        new("Stutter 1/4", [P(0, 0), P(.25, .25), P(.25, 0), P(.5, .25), P(.5, 0), P(.75, .25), P(.75, 0), P(1, .25)], 15),
        new("Stutter 1/8", [P(0, 0), P(.125, .125), P(.125, 0), P(.25, .125), P(.25, 0), P(.375, .125), P(.375, 0), P(.5, .125)], 13),
        new("Stutter Build", [P(0, 0), P(.5, .5), P(.5, .25), P(.75, .5), P(.75, .375), P(.875, .5), P(.875, .4375), P(1, .5)], 15),
        new("Psy Glitch", [P(0, 0), P(.375, .375), P(.375, .25), P(.5, .375), P(.5, .5), P(.75, .75), P(.75, .625), P(.875, .75), P(1, .5)], 15)];

    /// <summary>
    /// There are eighteen labels, in triplet/straight/dotted triples per division, followed by
    /// whole bars. The constants below index into this list.
    /// </summary>
    public static readonly string[] RateLabels =
        ["1/32 T", "1/32", "1/32 D", "1/16 T", "1/16", "1/16 D",
         "1/8 T", "1/8", "1/8 D", "1/4 T", "1/4", "1/4 D",
         "1/2 T", "1/2", "1/2 D", "1 Bar", "2 Bars", "4 Bars"];

    public const int Rate1_16 = 4, Rate1_8 = 7, Rate1_4 = 10, Rate1_2 = 13, Rate1Bar = 15;

    public static ShaperStepPattern StepPattern(string name)
    {
        var p = StepPatterns.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        return p ?? throw new ArgumentException($"Unknown step pattern '{name}'. Patterns: {string.Join(", ", StepPatterns.Select(s => s.Name))}.");
    }

    private static ShaperStepPattern Pattern(string name, string cells, int rate = Rate1_16)
    {
        // 'X' gives gate 1 and level .9, 'x' gives gate 1 and level .45, and 'o' gives gate .5 and
        // level .6. Any other character, such as '.', gives gate 0 and level .5. The step count is
        // the string length.
        double[] gates = [.. cells.Select(c => c switch { 'X' => 1.0, 'x' => 1.0, 'o' => .5, _ => 0.0 })];
        double[] levels = [.. cells.Select(c => c switch { 'X' => .9, 'x' => .45, 'o' => .6, _ => .5 })];
        return new ShaperStepPattern(name, cells.Length, gates, levels, rate);
    }

    /// <summary>
    /// Every pattern has 16 cells except Build 32, which fills all MaxSteps slots. Triplet Feel
    /// uses rate 3, the "1/16 T" label.
    /// </summary>
    public static IReadOnlyList<ShaperStepPattern> StepPatterns { get; } = [
        Pattern("Straight 16ths", "xxxxxxxxxxxxxxxx"),
        Pattern("Offbeat 8ths", ".x.x.x.x.x.x.x.x"),
        Pattern("Trance 1", "X.xxX.xxX.xxX.Xx"),
        Pattern("Trance 2", "x.xX.xx.xX.x.xXx"),
        Pattern("Trance 3", "XXx.xXx.XXx.xXxo"),
        Pattern("Chopped", "x.x..x.x.xx..x.x"),
        Pattern("Build 32", "x.x.x.x.x.x.x.x.xxxxxxxxxxxxxxxx"),
        Pattern("Long Gate", "X.X.X.X.X.X.X.X."),
        Pattern("Triplet Feel", "x.xx.xx.xx.xx.x.", 3),
        Pattern("Half Level Ghosts", "XoxoXoxoXoxoXoXo")];

    public static IEnumerable<(string id, double value)> WriteSteps(ShaperStepPattern pattern)
    {
        // All 32 slots are written on each call. Slots beyond the pattern get level 1 and gate .5,
        // so no values from a previous, longer pattern are left behind.
        yield return ("steps", pattern.Steps);
        yield return ("step_rate", pattern.Rate);
        for (var s = 0; s < MaxSteps; s++)
        {
            yield return (StepLevelId(s), s < pattern.Steps ? pattern.Levels[s] : 1);
            yield return (StepGateId(s), s < pattern.Steps ? pattern.Gates[s] : .5);
        }
    }

    /// <summary>
    /// NaN and infinities become 0 before clamping, so a NaN X sorts to the start of the bar.
    /// </summary>
    private static double Finite(double v) => double.IsFinite(v) ? v : 0;
    private static double Clamp01(double v) => Math.Clamp(Finite(v), 0, 1);
}
