using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>
/// Continues an automation curve into a selected beat range. The wand reads
/// the material immediately before it, recognises flat runs, straight lines
/// and repeating figures in it, and writes automation through the range.
///
/// The source points are never changed; <see cref="Merge"/> puts the
/// generated points in place of whatever lay inside the range.
/// </summary>
public static class AutomationWand
{
    const double Step = 1d / 16;
    const double Eps = 1e-6;

    /// <summary>Fill a beat range from an editable automation curve.</summary>
    public static AutomationWandResult? Continue(
        IReadOnlyList<AutomationPoint> points, double from, double to,
        double beatsPerBar, double min, double max, bool stepped,
        int seed = 1, double strength = 0.5,
        IReadOnlyList<double>? markers = null)
    {
        var bar = Math.Max(1, beatsPerBar);
        // The curve is read over at most 32 bars before the range, and only from points strictly
        // before it.
        var context = points
            .Where(p => p.Beat < from - Eps && p.Beat >= from - 32 * bar).ToList();
        // Either no material or an empty range gives nothing to generate.
        if (context.Count == 0 || to - from < Eps) return null;
        strength = Math.Clamp(strength, 0, 1);

        // The lane is used only to interpolate values, so its target makes no difference here.
        var docked = new AutomationLane(AutomationTarget.Volume,
            AutomationLane.Sort(points));
        // Where the lane has no value, the last context point stands in.
        double LaneAt(double beat) => docked.ValueAt(beat, stepped) is { } v ? v
            : context[^1].Value;
        double Value(double v) => Math.Clamp(stepped ? Math.Round(v) : v, min, max);

        /// The curve already present at or after the right edge; the generated
        /// material must meet it without jumping.
        var rightValue = points.Where(p => p.Beat >= to - Eps).OrderBy(p => p.Beat)
            .FirstOrDefault() is { } r
            ? Math.Abs(r.Beat - to) < Eps ? r.Value : LaneAt(to)
            : (double?)null;
        /// Whether a point already sits on the right edge; then no closing
        /// point is written there.
        var atTo = points.Any(p => Math.Abs(p.Beat - to) < Eps);
        // Sampling starts on the bar line at or before the first context point.
        var origin = Math.Floor(context[0].Beat / bar + Eps) * bar;
        // The sampled span stops at the last point at or before `from`, and covers at least one
        // sixteenth.
        var span = Math.Max(Step,
            Math.Min(from, points.Where(p => p.Beat <= from + Eps).Max(p => p.Beat)) - origin);
        var n = Math.Max(1, (int)Math.Floor(span / Step + Eps));
        var samples = Enumerable.Range(0, n).Select(i => LaneAt(origin + i * Step))
            .ToArray();
        var all = samples.Min();
        var peak = samples.Max();
        var range = peak - all;

        // The flat test is relative to the level, so large values are not mistaken for movement by
        // rounding.
        if (range < 1e-9 * Math.Max(1, Math.Abs(peak)))
        {
            /// A flat run continued flat, unless the curve at the right edge
            /// sits elsewhere and has to be bridged to.
            if (rightValue is { } target && Math.Abs(target - LaneAt(from - Eps)) > 1e-9)
                return new AutomationWandResult(0, 1, true,
                    Bridge(from, to, LaneAt(from - Eps), target, stepped, min, max, atTo),
                    AutomationWandKind.Bridge, 0, false);
            return new AutomationWandResult(0, 1, true, new[]
            {
                new AutomationPoint(from, Value(LaneAt(from - Eps)))
            }, AutomationWandKind.Hold, 0, false);
        }
        /// Where the last movement of the material begins, so the run is
        /// measured rather than assumed.
        var runStart = RunStartIndex(samples);
        // Run length in beats; for example, 24 samples from the run start give 1.5 beats.
        var stableBeats = (n - runStart) * Step;
        var signRun = Math.Sign(samples[^1] - samples[runStart]);
        /// Two windows, because there are two different things to ask. A
        /// long movement can change shape as it goes, so the whole run can be
        /// nowhere near straight while its last bars plainly are. Either
        /// window straight and well clear of the noise is a straight line,
        /// provided the last bars head the same way as the run.
        var finalBars = Math.Clamp(Math.Max(
            (int)Math.Round(2 * bar / Step), n / 4), Math.Min(4, n), n);
        var (tailSlope, _, tailR2) = Fit(samples, n - finalBars, n);
        var (runSlope, _, runR2) = Fit(samples, runStart, n);
        var slopePerBeat = runSlope;
        var straightR2 = runR2;
        // A line counts only if the run spans at least a bar, the fit explains at least 60% of the
        // variance, and the change over the run is at least a tenth of the whole range.
        var straight = stableBeats >= bar - Eps && straightR2 >= .6 &&
            Math.Abs(runSlope) * stableBeats >= .1 * range;
        // The tail is used only when the whole run fails the test and the tail heads the same way
        // as the run.
        if (!straight && tailR2 >= .6 &&
            Math.Abs(tailSlope) * finalBars * Step >= .1 * range &&
            Math.Sign(tailSlope) == signRun)
        {
            straight = true;
            slopePerBeat = tailSlope;
            // The tail then becomes the run, which later sets where curvature is measured.
            runStart = n - finalBars;
        }
        /// The material with its overall line taken out, so a repeat is
        /// judged on its shape rather than on its drift.
        var (allSlope, allIntercept, _) = Fit(samples, 0, n);

        var residual = samples.Select((v, i) => v - (allIntercept + allSlope * i * Step))
            .ToArray();
        var residualRange = residual.Max() - residual.Min();
        var (period, periodScore) = Period(residual, bar);
        // A repeat is verified only when it scores at least 0.9 and its shape, with drift removed,
        // spans at least a tenth of the range.
        var periodVerified = period > 0 && periodScore >= .9 && residualRange >= .1 * range;
        var periodBeats = period * Step;
        // The trend is converted from per period to per bar. For example, +0.1 per 2-beat period
        // in 4/4 is +0.2 per bar.
        var trendOverRun = period > 0 ? PeriodTrend(samples, period, range) / periodBeats * bar : 0;
        /// A likely but unverified repeat is still used where the material is
        /// not a straight line; it carries no trend.
        if (!periodVerified && !straight && period > 0 && periodScore >= .8 &&
            residualRange >= .1 * range)
        {
            return Repeat(points, context, from, to, bar, min, max, stepped, seed,
                strength, markers, periodBeats, periodScore, false, 0, rightValue, atTo, LaneAt);
        }
        if (periodVerified)
        {
            return Repeat(points, context, from, to, bar, min, max, stepped, seed,
                strength, markers, periodBeats, periodScore, true, trendOverRun, rightValue, atTo, LaneAt);
        }
        // The last bar is one bar of samples, or all of them when there are fewer.
        var lastBar = samples.Skip(Math.Max(0, n - (int)Math.Round(bar / Step))).ToArray();
        // An existing curve after the range takes priority, so a straight line or gesture is used
        // only when nothing lies to the right.
        return rightValue is { } bridgeTo
            ? new AutomationWandResult(0, periodScore, false,
                Bridge(from, to, LaneAt(from - Eps), bridgeTo, stepped, min, max, atTo), AutomationWandKind.Bridge, 0, false)
            : straight
            ? Trend(from, to, bar, min, max, stepped, LaneAt(from - Eps),
                slopePerBeat, samples, runStart, markers, atTo)
            : lastBar.Max() - lastBar.Min() < .05 * range
                ? /// Material that has not moved over its last bar is at rest;
                    /// it is held rather than given a made-up movement.
                    new AutomationWandResult(0, periodScore, false,
                        new[] { new AutomationPoint(from, Value(LaneAt(from - Eps))) },
                        AutomationWandKind.Hold, 0, false)
            : Gesture(from, to, min, max, stepped, LaneAt(from - Eps),
                runSlope, stableBeats, atTo);
    }

    /// Least-squares line over a span of samples, with the proportion of the
    /// variance it explains.
    static (double Slope, double Intercept, double R2) Fit(double[] samples, int from, int to)
    {
        var count = to - from;
        // With fewer than two samples there is no slope and no R2.
        if (count < 2) return (0, count == 1 ? samples[from] : 0, 0);
        double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
        for (var i = 0; i < count; i++)
        {
            // x is counted in beats from the start of the span, so the slope is per beat.
            var x = i * Step;
            sumX += x;
            sumY += samples[from + i];
            sumXX += x * x;
            sumXY += x * samples[from + i];
        }
        var denominator = count * sumXX - sumX * sumX;
        // A denominator near zero is treated as no slope.
        var slope = denominator > 1e-18 ? (count * sumXY - sumX * sumY) / denominator : 0;
        var intercept = (sumY - slope * sumX) / count;
        double total = 0, residual = 0;
        var mean = sumY / count;
        for (var i = 0; i < count; i++)
        {
            var y = samples[from + i];
            var fit = intercept + slope * i * Step;
            total += (y - mean) * (y - mean);
            residual += (y - fit) * (y - fit);
        }
        // A span with no variance has an R2 of 0.
        return (slope, intercept, total > 1e-18 ? 1 - residual / total : 0);
    }

    /// The average change from one period's mean level to the next, or zero
    /// where that change is small or the periods disagree about its direction.
    static double PeriodTrend(double[] samples, int lag, double range)
    {
        var periods = samples.Length / lag;
        if (periods < 2) return 0;
        var means = new double[periods];
        for (var p = 0; p < periods; p++)
        {
            // Whole periods are counted back from the end, so any leftover samples at the start
            // are ignored.
            var start = samples.Length - (periods - p) * lag;
            var sum = 0d;
            for (var i = 0; i < lag; i++) sum += samples[start + i];
            means[p] = sum / lag;
        }
        var steps = Enumerable.Range(1, periods - 1).Select(k => means[k] - means[k - 1]).ToList();
        var mean = steps.Average();
        // A drift below 2% of the range counts as none.
        if (Math.Abs(mean) < .02 * range) return 0;
        /// All but one step must share the direction of the average.
        if (steps.Count >= 2 && steps.Count(d => Math.Sign(d) == Math.Sign(mean)) < steps.Count - 1)
            return 0;
        return mean;
    }

    static (int Period, double Score) Period(double[] samples, double bar)
    {
        var n = samples.Length;
        var range = samples.Max() - samples.Min();
        // A constant signal scores 1 but has no period.
        if (range < 1e-12) return (0, 1);

        /// Similarity of the material with itself shifted by every lag up to
        /// half its length, as one minus the mean difference over the range.
        var similarity = new double[n / 2 + 1];
        for (var lag = 1; lag * 2 <= n; lag++)
        {
            var error = 0d;
            for (var i = 0; i + lag < n; i++) error += Math.Abs(samples[i] - samples[i + lag]);
            // For example, a mean difference of a tenth of the range gives 0.9.
            similarity[lag] = 1 - error / (n - lag) / range;
        }
        var candidates = new List<(int Period, double Score)>();
        // Periods shorter than four samples (a quarter beat) are never considered.
        for (var p = 4; p * 2 <= n; p++)
        {
            var lo = double.MaxValue;
            var hi = double.MinValue;
            for (var i = n - p; i < n; i++)
            {
                lo = Math.Min(lo, samples[i]);
                hi = Math.Max(hi, samples[i]);
            }
            // The last period must cover at least half the range, so a figure that has faded out
            // is not taken for a repeat.
            if (hi - lo < .5 * range) continue;
            /// A period counts only when it repeats clearly better than half
            /// of it does.
            if (similarity[p] < similarity[p / 2] + .1) continue;
            candidates.Add((p, similarity[p]));
        }
        if (candidates.Count == 0) return (0, 0);
        /// Of the candidates within a hair of the best score, the shortest
        /// musical length wins, otherwise the shortest.
        var best = candidates.Max(s => s.Score);
        var musical = new HashSet<int>(new[] { 0.25, .5, 1, 2, bar, 2 * bar, 4 * bar }
            .Select(l => (int)Math.Round(l / Step)));
        var viable = candidates.Where(s => s.Score >= best - .02).ToList();
        var picked = viable.Where(s => musical.Contains(s.Period))
            .OrderBy(s => s.Period).Cast<(int Period, double Score)?>().FirstOrDefault()
            ?? viable.OrderBy(s => s.Period).First();
        // The best score is reported even when a shorter candidate is picked.
        return (picked.Period, best);
    }

    static AutomationWandResult Repeat(
        IReadOnlyList<AutomationPoint> points, List<AutomationPoint> context,
        double from, double to, double bar, double min, double max, bool stepped,
        int seed, double strength, IReadOnlyList<double>? markers,
        double period, double score, bool verified, double slopePerBar,
        double? rightValue, bool atTo, Func<double, double> value)
    {
        var slope = slopePerBar / bar;
        /// Anchor the source at a point on the material's own movement rather than at
        /// its start. On a sweep only that matches the level the continuation
        /// starts from; on a repeating figure every period has exactly this
        /// curvature, so nothing changes.
        var source = from - period;
        // The slope is taken back out of every copied value so that each repeat can add it again
        // from its own position; the first point takes its curve from the context point in force
        // at the source.
        var displayed = new List<AutomationPoint> { new(0, value(source) - slope * (source - from),
            CurveAt(context, source)) };
        displayed.AddRange(context.Where(p => p.Beat > source + Eps)
            .Select(p => p with
            {
                Beat = p.Beat - source,
                Value = p.Value - slope * (p.Beat - from)
            }));
        var center = displayed.Average(p => p.Value);
        var dice = new Dice(seed * 4801 + 3);
        /// A period shorter than a bar is grouped into whole-bar phases.
        var phaseLength = period >= bar ? period
            : period * Math.Max(1, Math.Round(bar / period));
        /// Phases count from the last marker at or before the range; without
        /// one, from the bar the context starts in.
        var origin = markers?.Where(m => m <= from + Eps).DefaultIfEmpty(double.NaN)
            .Max() is double at && !double.IsNaN(at)
            ? at
            : Math.Floor(context[0].Beat / bar + Eps) * bar;
        // The lane is closed with a copy of the first point one period on, so the value just
        // before the end of a period wraps round to the start.
        var seedLane = new AutomationLane(AutomationTarget.Volume,
            displayed.Concat(new[] { displayed[0] with { Beat = period } }).ToImmutableList());
        // The value the figure would have at the right edge. When the range is a whole number of
        // periods the phase is taken as zero; for example, a range of 8 beats with a period of 2
        // reads at 0, not at a remainder a hair below 2.
        var expected = seedLane.ValueAt((to - from) % period < Eps ? 0 : (to - from) % period,
            stepped) ?? displayed[0].Value;
        // The gap between that expected ending and the curve already past the range. It is blended
        // in gradually so the generated curve meets that curve without a jump.
        var correction = rightValue is { } held
            ? held - (expected + slope * (to - from)) : 0;
        /// Over the last two periods, so the whole overlap hasn't been absorbed
        /// into a vector that spans the phrase.
        var blendFrom = Math.Max(from, to - Math.Max(period, Math.Min(2 * period, to - from)));
        var generated = new List<AutomationPoint>();
        // The 65536 cap bounds the loop when the period is tiny against the range.
        for (var repeat = 0; from + repeat * period < to - Eps && repeat < 65536; repeat++)
        {
            var t = from + repeat * period;
            /// Variation is rare in the first and third phase of four, likelier
            /// in the second and certain in the last.
            var slot = ((int)Math.Floor((t - origin) / phaseLength + Eps) % 4 + 4) % 4;
            var vary = !stepped
                && dice.Chance((slot is 1 ? .6 : slot is 3 ? 1 : .12) * strength);
            // With strength 0.5 the scale lies between 0.85 and 1.15, and it is applied around the
            // figure's mean.
            var scale = vary ? 1 + (dice.Next() * 2 - 1) * .3 * strength : 1;

            foreach (var p in displayed)
            {
                var beat = t + p.Beat;
                if (beat >= to - Eps) break;
                var level = Math.Clamp(
                    center + (p.Value - center) * scale + slope * (beat - from) +
                        correction * Weight(beat),
                    min, max);
                generated.Add(p with { Beat = beat, Value = stepped ? Math.Round(level) : level });
            }
        }
        if (!atTo)
        {
            // The closing point lands on the existing curve when there is one, otherwise on where
            // the figure and its trend would be at the right edge.
            var ending = Math.Clamp(rightValue ?? expected + slope * (to - from), min, max);
            generated.Add(new AutomationPoint(to, stepped ? Math.Round(ending) : ending));
        }
        return new AutomationWandResult(period, Math.Round(score, 3), verified,
            generated, AutomationWandKind.Repeat, slopePerBar, false);

        // The weight rises linearly from 0 at `blendFrom` to 1 at `to`.
        double Weight(double beat) =>
            beat <= blendFrom ? 0 : (beat - blendFrom) / (to - blendFrom);
    }

    static AutomationWandResult Trend(
        double from, double to, double bar, double min, double max,
        bool stepped, double last, double slope, double[] samples,
        int tailStart, IReadOnlyList<double>? markers, bool atTo)
    {
        // The line heads for `max` when rising and `min` when falling.
        var limit = slope >= 0 ? max : min;
        /// After a marker the line starts again from the level its last run
        /// began at.
        var kept = samples[RunStartIndex(samples)];
        var result = new List<AutomationPoint>();
        var at = from;
        var level = last;
        var applied = false;
        var cuts = (markers ?? Array.Empty<double>())
            .Where(m => m > from + Eps && m < to - Eps).OrderBy(m => m).ToList();
        /// The bend of the tail decides the curve of each segment.
        var curvature = Curvature(samples, tailStart);
        // The 1024 cap bounds the loop on the number of segments.
        for (var i = 0; at < to - Eps && i < 1024; i++)
        {
            var cut = cuts.FirstOrDefault(m => m > at + Eps, double.NaN);
            var end = double.IsNaN(cut) ? to : cut;
            var rate = slope;
            // This is the beat at which the line reaches the limit, or infinity when it is flat.
            var wall = Math.Abs(rate) > 1e-12 ? at + (limit - level) / rate
                : double.PositiveInfinity;
            // This applies only when the limit would be reached past the marker but no more than
            // twice the marker's distance away.
            if (!double.IsNaN(cut) && wall > cut && wall - at <= 2 * (cut - at) + Eps)
            {
                /// Where the limit would be reached shortly after a marker, the
                /// line is steepened to reach it at the marker.
                rate = (limit - level) / (cut - at);
                wall = cut;
                applied = true;
            }
            Add(result, at, level, stepped, min, max, curvature);
            if (wall <= end + Eps)
            {
                // Once the limit is reached the line stays there until the end of the segment.
                Add(result, Math.Min(wall, to), limit, stepped, min, max);
                if (end < to - Eps && wall < end - Eps)
                {
                    Add(result, end, limit, stepped, min, max);
                }
                level = limit;
            }
            else
            {
                level += rate * (end - at);
            }
            at = end;
            if (!double.IsNaN(cut) && at < to - Eps)
            {
                /// A new section starts again from the level the run began at.
                level = kept;
            }
        }
        if (!atTo)
        {
            Add(result, to, level, stepped, min, max);
        }
        return new AutomationWandResult(0, 0, false, Dedup(result, stepped),
            AutomationWandKind.Trend, slope * bar, applied);
    }

    static AutomationWandResult Gesture(
        double from, double to, double min, double max, bool stepped,
        double last, double slope, double runBeats, bool atTo)
    {
        // The gesture lasts as long as the run did, but at least a sixteenth and never past the
        // range.
        var runEnd = Math.Min(to - from, Math.Max(1 / 16d, runBeats));
        /// The run carries on for as long as it lasted, at half its rate.
        var central = Math.Clamp(last + slope * runEnd / 2, min, max);
        var result = new List<AutomationPoint>();
        /// The first segment is drawn curved rather than straight.
        Add(result, from, last, stepped, min, max, -.6);
        // A hold point is written only when the gesture ends before the range does.
        if (runEnd < to - from - Eps) Add(result, from + runEnd, central, stepped, min, max);
        if (!atTo) Add(result, to, central, stepped, min, max);
        return new AutomationWandResult(0, 0, false, Dedup(result, stepped),
            AutomationWandKind.Gesture, slope * 4, false);
    }

    static List<AutomationPoint> Bridge(double from, double to, double last,
        double target, bool stepped, double min, double max, bool atTo)
    {
        var points = new List<AutomationPoint>();
        Add(points, from, last, stepped, min, max);
        if (!atTo) Add(points, to, target, stepped, min, max);
        // The non-stepped points built above are replaced in this case.
        if (stepped)
        {
            /// Stepped values do not interpolate, so the move is written as a
            /// quarter-beat staircase.
            points.Clear();
            for (var beat = from; beat < to - Eps; beat += .25)
                Add(points, beat, last + (target - last) * (beat - from) / (to - from), true, min, max);
            if (!atTo) Add(points, to, target, true, min, max);
            return Dedup(points, true);
        }
        return points;
    }

    /// Where the last movement of the material begins. The direction is taken
    /// from the step just before the flat run that ends the material; from
    /// the end, the walk goes back while each step keeps that direction
    /// within a hundredth of the range.
    static int RunStartIndex(double[] samples)
    {
        var atEnd = .01 * (samples.Max() - samples.Min());
        var runStart = samples.Length - 1;
        // Flat steps at the very end are skipped to find the last real step, which sets the
        // direction.
        while (runStart > 0 && Math.Abs(samples[runStart] - samples[runStart - 1]) <= atEnd)
            runStart--;
        var climbing = runStart > 0 ? samples[runStart] >= samples[runStart - 1] : true;
        // The walk starts again from the end, so a flat tail counts as part of the run.
        runStart = samples.Length - 1;
        while (runStart > 0 && (climbing
            ? samples[runStart - 1] <= samples[runStart] + atEnd
            : samples[runStart - 1] >= samples[runStart] - atEnd))
            runStart--;
        return runStart;
    }

    /// Which way the tail's second half bends from its first. Zero where the
    /// halves disagree in direction or hardly differ in slope.
    static double Curvature(double[] samples, int tailStart)
    {
        var count = samples.Length;
        var half = (count - tailStart) / 2;
        if (half < 2) return 0;
        var first = Fit(samples, tailStart, tailStart + half).Item1;
        var second = Fit(samples, tailStart + half, count).Item1;
        if (Math.Abs(first) < 1e-12 || Math.Sign(first) != Math.Sign(second)) return 0;
        var ratio = second / first;
        // The tail bends upward when its second half is more than 1.3 times as steep as the first,
        // and downward below 0.77.
        return ratio > 1.3 ? .5 : ratio < .77 ? -.5 : 0;
    }

    static void Add(List<AutomationPoint> result, double beat, double value,
        bool stepped, double min, double max, double curve = 0) =>
        result.Add(new AutomationPoint(beat,
            Math.Clamp(stepped ? Math.Round(value) : value, min, max),
            stepped ? 0 : curve));

    static List<AutomationPoint> Dedup(List<AutomationPoint> points, bool stepped)
    {
        var result = new List<AutomationPoint>();
        foreach (var p in points.OrderBy(p => p.Beat))
        {
            // Duplicate beats with the same value are dropped. Points on the same beat with
            // different values are both kept.
            if (result.Count > 0 && Math.Abs(result[^1].Beat - p.Beat) < Eps &&
                Math.Abs(result[^1].Value - p.Value) < 1e-12) continue;
            // For stepped lanes, a point that does not change the value adds nothing, so it is
            // dropped.
            if (stepped && result.Count > 0 && Math.Abs(result[^1].Value - p.Value) < 1e-12) continue;
            result.Add(p);
        }
        return result;
    }

    /// Curve tension of the segment about to start at `beat`.
    static double CurveAt(List<AutomationPoint> context, double beat) =>
        context.LastOrDefault(p => p.Beat <= beat + Eps)?.Curve ?? 0;

    /// A lane with the wand's points in: everything before `from` and at or after
    /// `to` is left alone, and inside the range the generated points replace what
    /// was there.
    public static ImmutableList<AutomationPoint> Merge(
        IReadOnlyList<AutomationPoint> points, double from, double to,
        IReadOnlyList<AutomationPoint> generated) =>
        AutomationLane.Sort(points.Where(p =>
                p.Beat < from - Eps || p.Beat >= to - Eps).Concat(generated));
}
