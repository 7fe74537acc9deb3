/*
 * Maps beats to tempo and elapsed seconds through points sorted by beat, each shaping the segment
 * to the next point as a step, a linear ramp, a Bezier curve or, for any other shape, an
 * exponential ramp. Cumulative seconds and Bezier curves are built once per map instance and
 * reused by BpmAt, SecondsAt and BeatAtSeconds, which binary-search for a segment and integrate or
 * invert within it. Unwarped clip source time builds on these, numerically integrating pitch over
 * tempo when a repitched clip has pitch automation.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace AlsaFen.Core.Model;

public sealed record TempoMapModel(bool Enabled, ImmutableList<TempoMapPoint> Points, ulong NextPointId = 1UL)
{
    public const int MaxPoints = 4096;
    public static readonly TempoMapModel Empty = new(false, ImmutableList<TempoMapPoint>.Empty, 1UL);
    /// <summary>
    /// Keyed by reference, so each snapshot, including one made with `with`, gets its own timing,
    /// which is released with the map.
    /// </summary>
    private static readonly ConditionalWeakTable<TempoMapModel, Timing> Cache = new();

    private Timing Clock => Cache.GetValue(this, (m) => new Timing(m));

    /// <summary>
    /// Yields each point's beat, then a Bezier segment's interior node x values scaled into that
    /// segment; these serve as integration breakpoints.
    /// </summary>
    public IEnumerable<double> IntegrationBeats()
    {
        for (int i = 0; i < Points.Count; ++i)
        {
            yield return Points[i].Beat;
            BezierTempoClock curve = Clock.Curves[i];
            if (curve is not null)
            {
                foreach (var node in curve.Nodes.Skip(1).SkipLast(1))
                {
                    yield return Points[i].Beat + (node.X * (Points[i + 1].Beat - Points[i].Beat));
                }
            }
        }
    }

    /// <summary>
    /// De Casteljau split at the parameter u whose x equals t: the left half keeps its start and
    /// takes the first- and second-level interpolants as controls. X values are divided by t
    /// because the shortened segment ends at old x = t; with t = 0.5, an interpolant at old x 0.2
    /// becomes 0.4.
    /// </summary>
    public TempoMapPoint SplitBezierLeft(ulong id, double endBeat)
    {
        int i = Points.FindIndex((p) => p.Id == id);
        double Mix(double a, double b, double t) => a + (b - a) * t;
        TempoMapPoint left = Points[i];
        double width = Points[i + 1].Beat - left.Beat;
        double t = (endBeat - left.Beat) / width;
        double u = Clock.Curves[i].Parameter(t);
        (double c1x, double c1b, double c2x, double c2b) = left.Controls(Points[i + 1].Bpm);
        double x1 = Mix(0, c1x, u), x2 = Mix(c1x, c2x, u), x = Mix(x1, x2, u);
        double bpm1 = Mix(left.Bpm, c1b, u), bpm2 = Mix(c1b, c2b, u), bpm = Mix(bpm1, bpm2, u);
        return left with { Control1X = Math.Clamp(x1 / t, 0, 1), Control2X = Math.Clamp(x / t, 0, 1), Control1Bpm = bpm1, Control2Bpm = bpm };
    }

    /// <summary>
    /// Index of the last point at or before beat, or 0 before every point; with beats 0, 4 and 8,
    /// both beat 4 and beat 5 give 1.
    /// </summary>
    private int AtBeat(double beat)
    {
        int lo = 0, hi = Points.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (Points[mid].Beat <= beat) lo = mid + 1;
            else hi = mid;
        }
        return Math.Max(0, lo - 1);
    }

    /// <summary>
    /// Bpm per beat for Linear and log tempo ratio per beat otherwise; zero for the last point,
    /// Step points and equal tempos, which callers treat as constant tempo.
    /// </summary>
    private double Slope(int i) => i + 1 >= Points.Count || Points[i].Shape == TempoShape.Step || Math.Abs((Points[i + 1].Bpm / Points[i].Bpm) - 1) < 1e-12
        ? 0
        : (Points[i].Shape == TempoShape.Linear ? Points[i + 1].Bpm - Points[i].Bpm : Math.Log(Points[i + 1].Bpm / Points[i].Bpm)) / (Points[i + 1].Beat - Points[i].Beat);

    /// <summary>
    /// Seconds spent over <paramref name="x"/> beats after point <paramref name="i"/>.
    /// </summary>
    private double Integral(int i, double x, BezierTempoClock? curve = null)
    {
        var point = Points[i];
        var slope = Slope(i);
        if (point.Shape == TempoShape.Bezier && i + 1 < Points.Count)
        {
            if (x >= 0)
            {
                double span = Points[i + 1].Beat - point.Beat;
                var bezier = curve ?? Clock.Curves[i];
                return span * bezier.Seconds(x / span);
            }
        }
        // Integrals of 60/tempo: linear tempo b + s·x gives 60·ln(1 + s·x/b)/s, and exponential
        // b·e^(s·x) gives 60·(1 − e^(−s·x))/(b·s); negative x extrapolates at the point's tempo.
        if (slope == 0 || x < 0) return x * 60 / point.Bpm;
        if (point.Shape == TempoShape.Linear) return 60 * double.LogP1(slope * x / point.Bpm) / slope;
        return -60 * double.ExpM1(-slope * x) / (point.Bpm * slope);
    }

    public double BpmAt(double beat, double baseTempo)
    {
        if (!Enabled || Points.Count == 0) return baseTempo;
        var i = AtBeat(beat);
        var left = Points[i];
        var slope = Slope(i);
        var dt = beat - left.Beat;
        if (left.Shape == TempoShape.Bezier && i + 1 < Points.Count && dt >= 0)
        {
            return Clock.Curves[i].Tempo(dt / (Points[i + 1].Beat - left.Beat));
        }
        // For example, 120 bpm Linear at beat 0 to 160 at beat 4 gives slope 10, so 140 bpm at
        // beat 2.
        return slope == 0 || dt < 0 ? left.Bpm : left.Shape == TempoShape.Linear ? left.Bpm + slope * dt : left.Bpm * double.Exp(slope * dt);
    }

    public double SecondsAt(double beat, double baseTempo)
    {
        if (!Enabled || Points.Count == 0) return beat * 60 / baseTempo;
        var i = AtBeat(beat);
        var curve = Clock;
        return curve.Seconds[i] + Integral(i, beat - Points[i].Beat);
    }

    public double BeatAtSeconds(double seconds, double baseTempo)
    {
        if (!Enabled || Points.Count == 0) return seconds * baseTempo / 60;
        double[] times = Clock.Seconds;
        int lo = 0, hi = times.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (times[mid] <= seconds) lo = mid + 1;
            else hi = mid;
        }
        int i = Math.Max(0, lo - 1);
        TempoMapPoint point = Points[i];
        // span is the beat offset if the start tempo held; the closed-form inverses below turn it
        // into the real offset.
        double slope = Slope(i), span = (seconds - times[i]) * point.Bpm / 60;
        BezierTempoClock? curve = Clock.Curves[i];
        if (curve is not null && span >= 0)
        {
            double width = Points[i + 1].Beat - point.Beat;
            return point.Beat + width * curve.Beat((seconds - times[i]) / width);
        }
        // Inverses of Integral: linear gives b·(e^(s·span/b) − 1)/s and exponential gives −ln(1 −
        // s·span)/s.
        return point.Beat + (slope == 0 || span < 0 ? span : point.Shape == TempoShape.Linear ? point.Bpm * double.ExpM1(slope * span / point.Bpm) / slope : -double.LogP1(-slope * span) / slope);
    }

    public double Duration(double start, double end, double baseTempo) => SecondsAt(end, baseTempo) - SecondsAt(start, baseTempo);

    public double SourceElapsedSeconds(AudioClipModel clip, double relativeBeat, double baseTempo)
    {
        if (!Enabled || clip.IsWarped) return clip.SourceElapsedSeconds(relativeBeat, baseTempo);
        // Without repitching or pitch automation, source time is timeline time scaled by the
        // playback rate.
        if (!clip.Repitch || !clip.HasPitchAutomation) return Duration(clip.Start, clip.Start + relativeBeat, baseTempo) * clip.PlaybackRate;
        RepitchMath curve = clip.SourcePitchCurve;
        // Integrated upward from the smaller bound; the sign is restored at the end for negative
        // offsets.
        double fromBeat = Math.Min(0, relativeBeat), toBeat = Math.Max(0, relativeBeat);
        // Clip-relative breakpoints from tempo points, Bezier nodes and pitch points, strictly
        // inside the range, plus its two ends.
        double[] beats = [.. IntegrationBeats()
            .Select((beat) => beat - clip.Start)
            .Concat(clip.SourcePitchPoints.Select((p) => p.Beat))
            .Where((b) => b > fromBeat && b < toBeat)
            .Prepend(fromBeat).Append(toBeat).Distinct().Order()];
        double Integrand(double beat) => Math.Pow(2, curve.Pitch(beat) / 12) * 60 / BpmAt(clip.Start + beat, baseTempo);
        double total = 0;
        for (var k = 1; k < beats.Length; ++k)
        {
            double from = beats[k - 1], to = beats[k];
            // Tempo and pitch points split the range into smooth pieces; each piece whose
            // tempo is not constant is integrated with four-point Gauss-Legendre panels.
            double compensation = double.BitDecrement(to);
            double bpm = BpmAt(clip.Start + from, baseTempo);
            if (Clock.Curves[AtBeat(clip.Start + from)] is null && Slope(AtBeat(clip.Start + from)) == 0)
            {
                total += (curve.Distance(to) - curve.Distance(from)) * 60 / bpm;
            }
            else
            {
                // One panel per 0.05 of log-tempo change plus pitch change in natural-log units,
                // clamped to 1..256; 120 to 160 bpm with flat pitch gives ln(4/3)/0.05 ≈ 5.75, so
                // 6 panels.
                int panels = Math.Clamp((int)Math.Ceiling((
                    Math.Abs(double.Log(BpmAt(clip.Start + compensation, baseTempo) / bpm))
                    + Math.Abs(curve.Pitch(compensation) - curve.Pitch(from)) * double.Log(2) / 12) / 0.05), 1, 256);
                for (int panel = 0; panel < panels; ++panel)
                {
                    double lower = from + (to - from) * panel / panels;
                    double upper = from + (to - from) * (panel + 1) / panels;
                    double mid = (lower + upper) * 0.5, radius = (upper - lower) * 0.5;
                    total += radius * (0.3478548451374538 * (Integrand(mid - radius * 0.8611363115940526) + Integrand(mid + radius * 0.8611363115940526))
                        + 0.6521451548625461 * (Integrand(mid - radius * 0.3399810435848563) + Integrand(mid + radius * 0.3399810435848563)));
                }
            }
        }
        return relativeBeat < 0 ? -total : total;
    }

    public double SourceSpanSeconds(AudioClipModel clip, double baseTempo) => clip.SourceSpanSeconds(baseTempo);

    /// <summary>
    /// Reversed clips read the source backward from the end of the span.
    /// </summary>
    public double PlaybackSourceSeconds(AudioClipModel clip, double beat, double baseTempo) =>
        Enabled && !clip.IsWarped
            ? clip.SourceStart + (clip.Reverse
                ? SourceSpanSeconds(clip, baseTempo) - SourceElapsedSeconds(clip, beat, baseTempo)
                : SourceElapsedSeconds(clip, beat, baseTempo))
            : clip.PlaybackSourceSeconds(beat, baseTempo);

    /// <summary>
    /// Drops points with bad ids, beats outside 0..1e9 or tempos outside 20..999; resets
    /// out-of-range control positions to 1/3 and 2/3 and out-of-range control tempos to null; keeps
    /// the first point per id, then per beat; sorts and caps at MaxPoints. A null map or list gives
    /// Empty, and a map with no points is disabled.
    /// </summary>
    public static TempoMapModel Normalize(TempoMapModel map, double bpm)
    {
        if (map?.Points is not { } source) return Empty;
        var points = ImmutableList.ToImmutableList(source.Where((p) => p is not null && p.Id > 0 && p.Id < ulong.MaxValue && double.IsFinite(p.Beat) && p.Beat >= 0 && p.Beat <= 1_000_000_000
                && double.IsFinite(p.Bpm) && p.Bpm >= 20 && p.Bpm <= 999 && Enum.IsDefined(p.Shape))
            .Select((p) =>
            {
                double? c1 = p.Control1Bpm, c2 = p.Control2Bpm;
                var q = p with
                {
                    Control1X = double.IsFinite(p.Control1X) && p.Control1X is >= 0 and <= 1 ? p.Control1X : 1.0 / 3,
                    Control2X = double.IsFinite(p.Control2X) && p.Control2X is >= 0 and <= 1 ? p.Control2X : 2.0 / 3,
                    Control1Bpm = c1 is { } v1 && double.IsFinite(v1) && v1 is >= 20 and <= 999 ? v1 : null,
                    Control2Bpm = c2 is { } v2 && double.IsFinite(v2) && v2 is >= 20 and <= 999 ? v2 : null,
                };
                return q;
            })
            .DistinctBy((p) => p.Id).DistinctBy((p) => p.Beat).OrderBy((p) => p.Beat).Take(MaxPoints));
        // Past every kept id; kept ids stay below ulong.MaxValue, so the +1 cannot overflow.
        var next = Math.Max(map.NextPointId, points.Count == 0 ? 1UL : points.Max((p) => p.Id) + 1);
        // When the first point is not at beat 0, a step point at the given tempo is put there.
        if (points.Count > 0 && points[0].Beat != 0) points = ImmutableList.ToImmutableList(
            points.Take(MaxPoints - 1).Prepend(new TempoMapPoint(next++, 0, bpm, TempoShape.Step, 1.0 / 3, null, 2.0 / 3, null)));
        return new TempoMapModel(map.Enabled && points.Count > 0, points, next);
    }

    /// <summary>Cumulative seconds at each point and the Bezier curve of each segment,
    /// cached per map snapshot.</summary>
    private sealed class Timing
    {
        public readonly double[] Seconds;
        public readonly BezierTempoClock?[] Curves;

        public Timing(TempoMapModel map)
        {
            Seconds = new double[map.Points.Count];
            Curves = new BezierTempoClock?[map.Points.Count];
            for (int i = 0; i + 1 < Curves.Length; i++) if (map.Points[i].Shape == TempoShape.Bezier)
            {
                var left = map.Points[i];
                var right = map.Points[i + 1];
                (double c1x, double c1b, double c2x, double c2b) = left.Controls(right.Bpm);
                Curves[i] = new BezierTempoClock(left.Bpm, right.Bpm, c1x, c1b, c2x, c2b);
            }
            // Seconds[0] stays 0. The curve is passed in because Integral would otherwise read
            // Clock, whose cache entry this constructor is still building.
            for (var i = 1; i < Seconds.Length; ++i) Seconds[i] = Seconds[i - 1] + map.Integral(i - 1, map.Points[i].Beat - map.Points[i - 1].Beat, Curves[i - 1]);
        }
    }
}
