using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>The shared analysis stage. Every strategy reads the plan it returns.</summary>
internal static class MotifAnalyzer
{
    // Divisions tried for the onset grid, coarsest first.
    private static readonly double[] Grids = [1, 0.5, 1.0 / 3, 0.25, 1.0 / 6, 0.125, 1.0 / 12, 0.0625];

    public static MotifAnalysis? Analyze(WandRequest r)
    {
        var context = MagicWand.Context(r);
        if (context.Count == 0) return null;

        var bar = Math.Max(1, r.BeatsPerBar);
        var (grid, swing, timingSpread) = DetectGrid([.. context.Select(n => n.Start).Distinct()]);
        // Snaps the origin down to the bar that holds the first note; the 1e-6 keeps a note
        // sitting exactly on a bar line from falling into the bar before it through rounding.
        var origin = Math.Floor(context[0].Start / bar + 1e-6) * bar;
        var groups = Groups(context);
        var allPitches = context.Select(n => n.Pitch).ToList();
        var distinctPitches = allPitches.Distinct().Count();
        var span = Math.Max(1, (int)Math.Floor((r.From - origin) / grid + 1e-6));
        var events = Events(context, origin, grid, swing, span);
        // The lag search is capped at four bars, counted in grid steps: with 4 beats per bar on a
        // sixteenth grid, that is 4*4/0.25 = 64 steps.
        var (cycle, cycleScore) = BestLag(events, span, (int)Math.Round(4 * bar / grid), pitchAware: true);
        var verified = cycle > 0 && cycleScore >= .7;

        // A cycle shorter than a bar that does not also hold up at the bar lag is not trusted:
        // the period falls back to the whole-bar candidates and keeps the cycle's score.
        var barLag = (int)Math.Round(bar / grid);
        // Needs two bars of context at least, so that the bar lag has a full bar of pairs to
        // score.
        var barFigure = verified && cycle < barLag && span >= 2 * barLag && LagScore(events, span, barLag, true) < .9;
        if (barFigure) verified = false;

        // Otherwise the period is the shortest candidate that covers the context (at most eight bars), snapped to the grid.
        var (period, score) = verified
            ? (cycle * grid, cycleScore)
            : (new[] { .25, .5, 1, 2, bar, 2 * bar, 4 * bar, 8 * bar }.Where(l => l >= Math.Min(r.From - origin, 8 * bar) - grid * .5).DefaultIfEmpty(8 * bar).Min() is var p0
                ? Math.Max(grid, Math.Round(p0 / grid) * grid)
                : 0,
                barFigure ? cycleScore : .5);
        // Each step is one grid division, so a period of 2 beats on a 0.25 grid gives 8 steps.
        var periodSteps = Math.Max(1, (int)Math.Round(period / grid));
        // Medoid counts repetitions back from the end, so index 0 is the last period and the
        // source begins one whole period further back per index.
        var sourceStart = r.From - ((Medoid(events, span, periodSteps) + 1) * period);
        // Groups is never empty here, because the context holds at least one note.
        var chordDensity = (double)groups.Count(g => g.Select(n => n.Pitch).Distinct().Count() >= 2) / groups.Count;

        var velocityList = context.Select(n => (double)n.Velocity).ToList();
        var mean = velocityList.Average();
        var tops = groups.Select(g => g.Max(n => n.Pitch)).ToArray();
        var (cyc, cycConf) = Cycle(tops);
        // An arpeggio moves in an even pulse: most gaps between onsets are the same, at most an eighth.
        var gaps = groups.Zip(groups.Skip(1), (a, b) => Math.Round((b[0].Start - a[0].Start) / grid)).ToList();
        // When several gaps tie for the most frequent, the first group in onset order wins, since
        // GroupBy keeps that order and OrderByDescending is stable.
        var modal = gaps.Count == 0 ? 0 : gaps
            .GroupBy(x => x)
            .OrderByDescending(g => g.Count()).First().Key;
        // The tiny excess over .5 lets an eighth-note gap, which is built from a grid multiple,
        // pass despite floating-point error.
        var strictPeriod = gaps.Count >= 2 && gaps.Count(x => x == modal) >= .75 * gaps.Count
                           && (modal * grid <= .500000001);
        // The median pitch places the part in a register.
        var registration = allPitches.OrderBy(p => p).ElementAt(allPitches.Count / 2);
        var pitchClasses = allPitches.Select(MagicWand.Mod12).ToHashSet();
        var (root, scale, keyFromProject) = Key(r, context, pitchClasses.Count);

        // A drum part is flagged by the request or recognised by its kit: kick, snare and hat
        // pitches all present and nothing outside the drum range.
        var drums = r.Drums || (allPitches.All(p => p is >= 35 and <= 59)
            && allPitches.Any(Kicks.Contains) && allPitches.Any(Snares.Contains) && allPitches.Any(Hats.Contains));
        // The order matters: drums and single-note parts are decided before chords, and a low
        // register is taken as bass before any arpeggio test.
        var kind = drums ? MotifKind.Drums                                                  // a drum kit
            : distinctPitches == 1 ? MotifKind.Gate                                         // one note
            : chordDensity >= .5 ? MotifKind.Chords                                         // block chords: a pad
            : registration < 50 ? MotifKind.Bass
            : strictPeriod && distinctPitches <= 12 && (cycConf >= .85 || (tops.Length <= 8 && distinctPitches >= 3)) ? MotifKind.Arpeggio
            : registration < 53 ? MotifKind.Bass : MotifKind.Melody;

        // An arpeggio whose top notes run in a clear cycle is replayed by that cycle.
        var arpCycle = kind == MotifKind.Arpeggio && cycConf >= .85 && tops.Length >= cyc + 2 ? cyc : 0;
        // The "and" binds tighter than the "or" pattern, so this reads (Chords or Eighths) and a
        // weak score and at least four groups.
        var strategy = kind is MotifKind.Chords or MotifKind.Gate && score < .75 && groups.Count >= 4
            ? WandStrategy.Chain
            : arpCycle > 0 ? WandStrategy.ArpCycle : WandStrategy.Repeat;

        var unit = bar;
        var (templates, sources, fillTemplate) = Structure(context, origin, unit, grid, swing, r.From);
        // Units that recur are chained template by template.
        if (strategy != WandStrategy.ArpCycle && kind != MotifKind.Melody && sources.Count >= 2
            && templates.GroupBy(t => t).Any(g => g.Count() >= 2))
            strategy = WandStrategy.Chain;

        return new()
        {
            Kind = kind,
            Strategy = strategy,
            Grid = grid,
            Swing = swing,
            TimingSpread = timingSpread,
            Origin = origin,
            Period = period,
            PeriodScore = Math.Round(score, 3),
            PeriodVerified = verified,
            SourceStart = sourceStart,
            ArpCycle = arpCycle,
            Root = root,
            Scale = scale,
            KeyFromProject = keyFromProject,
            LowPitch = allPitches.Min(),
            HighPitch = allPitches.Max(),
            MeanVelocity = mean,
            VelocitySpread = Math.Sqrt(velocityList.Average(v => (v - mean) * (v - mean))),
            Density = groups.Count / Math.Max(grid, r.From - origin),
            NoteCount = context.Count,
            Unit = unit,
            UnitTemplates = templates,
            TemplateSources = sources,
            FillTemplate = fillTemplate,
        };
    }

    /// <summary>
    /// The units the context is made of, grouped by likeness: the member each unit belongs to,
    /// the start of each member's most typical unit, and a fill member that only ever appears on
    /// every fourth unit (or -1).
    /// </summary>
    internal static (IReadOnlyList<int> Templates, IReadOnlyList<double> Sources, int FillTemplate) Structure(
        List<NoteModel> notes, double origin, double unit, double grid, double swing, double from)
    {
        var none = (Array.Empty<int>(), Array.Empty<double>(), -1);
        // Counts only whole units that finish before the start point; a part-filled unit is left
        // out.
        var span = (int)Math.Floor((from - origin) / unit + 1e-6);
        // Units are compared on a grid no coarser than a sixteenth; a coarser grid could not
        // tell their pitch patterns apart.
        if (grid > .25 + 1e-6) { grid = .25; swing = 0; }
        var unitSteps = Math.Max(1, (int)Math.Round(unit / grid));
        // One unit gives nothing to compare, and more than 256 units is refused because grouping
        // compares each unit with every earlier member.
        if (span is < 2 or > 256) return none;

        // Each unit is measured from its own start, so step indices line up from one unit to the
        // next.
        var events = Enumerable.Range(0, span)
            .Select(k => Events(notes.Where(n => n.Start >= origin + k * unit - 1e-6
                && n.Start < origin + (k + 1) * unit - 1e-6).ToList(), origin + k * unit, grid, swing, unitSteps))
            .ToList();
        // When every unit is empty after snapping, there is nothing to group.
        if (events.All(e => e.All(x => x is null))) return none;
        double Sim(int a, int b)
        {
            var sum = 0.0; var n = 0;
            for (var i = 0; i < unitSteps; i++)
            {
                // Steps that are empty in both units are skipped. Steps empty in only one unit
                // count as zero, because Match returns 0 for a missing side.
                var pair = events[a][i] ?? events[b][i];
                if (pair is null) continue;
                sum += Match(events[a][i]!, events[b][i]!, true);
                n++;
            }
            // Two units with no events at all count as identical.
            return n == 0 ? 1 : (double)sum / n;
        }

        var assign = new int[span];
        var members = new List<List<int>>();
        for (var k = 0; k < span; k++)
        {
            var best = -1;
            // A unit joins an existing member only if its average likeness to every unit in that
            // member is above .8; otherwise it starts a new member. Ties go to the earlier member.
            var score = .8 - 1e-6; // a unit must clear the threshold to share an idea
            for (var m = 0; m < members.Count; m++)
            {
                var s = members[m].Average(j => Sim(k, j));
                if (s > score) { best = m; score = s; }
            }
            if (best < 0) { best = members.Count; members.Add([]); }
            members[best].Add(k);
            assign[k] = best;
        }

        // Each member is sourced from its most typical unit, the later one on a tie.
        var sources = members.Select(m =>
            origin + m.OrderByDescending(t => m.Where(b => b != t).Sum(b => Sim(t, b)) + t * 1e-6).First() * unit).ToList();
        var dominant = members.Select((m, t) => (Count: m.Count, Index: t)).OrderByDescending(x => x.Count).ThenBy(x => x.Index).First().Index;
        // k % 4 == 3 selects the fourth, eighth and later units counted from the origin; the
        // dominant member is never treated as the fill.
        var fill = Enumerable.Range(0, members.Count)
            .FirstOrDefault(t => t != dominant && members[t].All(k => k % 4 == 3), -1);
        return (assign, sources, fill);
    }

    /// <summary>Notes grouped by onset within a sixty-fourth of a bar, lowest pitch first.</summary>
    internal static List<List<NoteModel>> Groups(IEnumerable<NoteModel> notes)
    {
        var groups = new List<List<NoteModel>>();
        foreach (var n in notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch))
        {
            // Notes are compared with the first note of the group, not the last, so a slow spread
            // of onsets cannot chain into one group. The tolerance .015625 beats is 1/64.
            if (groups.Count > 0 && Math.Abs(groups[^1][0].Start - n.Start) <= .015625) groups[^1].Add(n);
            else groups.Add([n]);
        }
        return groups;
    }

    /// <summary>
    /// The grid that explains the onsets best and the swing amount if the divisions sit around it.
    /// A candidate that leaves a large error is rejected; when none fits, a sixteenth grid is used.
    /// </summary>
    internal static (double Grid, double Swing, double Spread) DetectGrid(IReadOnlyList<double> onsets)
    {
        foreach (var g in Grids)
        {
            var (s, error) = Fit(onsets, g);
            // The error is measured in grid divisions; multiplying by g turns the spread into
            // beats.
            if (error <= .1) return (g, s, error * g);
        }
        var (sw, err) = Fit(onsets, .25);
        return (.25, sw, err * .25);
    }

    private static (double Swing, double Error) Fit(IReadOnlyList<double> onsets, double g)
    {
        var offsets = new List<double>();
        foreach (var o in onsets)
        {
            // Odd grid positions are the off-beat divisions, and their offsets are where swing
            // shows up.
            var beats = o / g;
            var n = Math.Round(beats, MidpointRounding.AwayFromZero);
            if (n % 2 != 0) offsets.Add(beats - n);
        }
        var swing = 0.0;
        // Swing is only measured on eighth and sixteenth grids, and needs at least two off-beat
        // onsets.
        if (offsets.Count >= 2 && (Math.Abs(g - .5) < 1e-9 || Math.Abs(g - .25) < 1e-9))
        {
            var median = offsets.OrderBy(x => x).ElementAt(offsets.Count / 2);
            // A median offset under .04 of a division is treated as straight timing; swing is
            // capped at .45 of a division.
            if (median >= .04) swing = Math.Min(.45, median);
        }
        return (swing, onsets.Average(o =>
        {
            var beats = o / g;
            // Shifting by half the swing before rounding means a swung off-beat snaps to its own
            // odd slot and not to the next even one.
            var n = Math.Round(beats - swing * .5, MidpointRounding.AwayFromZero);
            return n % 2 != 0 ? Math.Abs(beats - n - swing) : Math.Abs(beats - n);
        }));
    }

    internal static int StepOf(double t, double origin, double grid, double swing)
        => (int)Math.Round((t - origin) / grid - swing * .5, MidpointRounding.AwayFromZero);

    internal readonly record struct StepEvent(int[] Pitches, int Velocity, double Duration);

    private static StepEvent?[] Events(List<NoteModel> notes, double origin, double grid, double swing, int steps)
    {
        var events = new StepEvent?[steps];
        foreach (var g in Groups(notes))
        {
            var k = StepOf(g[0].Start, origin, grid, swing);
            if (k < 0 || k >= steps) continue;
            // The first group that lands on a step wins; a later group snapping to the same step
            // is dropped.
            events[k] ??= new([.. g.Select(n => n.Pitch).Distinct().OrderBy(p => p)],
                (int)g.Average(n => (double)n.Velocity), g.Max(n => n.Duration));
        }
        return events;
    }

    /// <summary>
    /// 1.0 for events that are the same thing; 0 when either step is empty. Differing pitches,
    /// velocities and lengths each lower the score.
    /// </summary>
    private static double Match(StepEvent? a, StepEvent? b, bool pitchAware)
    {
        if (a is not { } x || b is not { } y) return 0;
        var score = 1.0;
        // Transposed means the same chord size with one constant interval between paired pitches,
        // for example [60,64] against [62,66]; that scores .5, and anything else scores .25.
        if (pitchAware && !x.Pitches.SequenceEqual(y.Pitches)) score = x.Pitches.Length != y.Pitches.Length || y.Pitches.Zip(x.Pitches, (p, q) => q - p).Distinct().Count() != 1
                ? .25 : .5; // the same shape transposed still half matches
        if (Math.Abs(x.Velocity - y.Velocity) > 10) score *= .75;
        // Lengths count as different when they differ by more than 30% of the longer one.
        if (Math.Abs(x.Duration - y.Duration) > Math.Max(x.Duration, y.Duration) * .3) score *= .85;
        return score;
    }

    private static double LagScore(StepEvent?[] events, int steps, int lag, bool pitchAware)
    {
        var sum = 0.0; var n = 0;
        for (var k = 0; k + lag < steps; k++)
        {
            // Pairs of empty steps are left out so that silence does not inflate the score; -1
            // marks a lag with no usable pairs, and BestLag discards it.
            if (events[k] is null && events[k + lag] is null) continue;
            sum += Match(events[k], events[k + lag], pitchAware);
            n++;
        }
        return n == 0 ? -1 : sum / n;
    }

    /// <summary>
    /// The shortest lag, up to half the steps and <paramref name="maxLag"/>, whose score is within
    /// .03 of the best one.
    /// </summary>
    internal static (int Lag, double Score) BestLag(StepEvent?[] events, int steps, int maxLag, bool pitchAware)
    {
        var scores = new List<(int, double)>();
        // The lag can be at most half the steps, so each lag is compared over at least as many
        // steps as it spans.
        for (var lag = 1; lag <= Math.Min(steps / 2, maxLag); lag++)
        {
            var s = LagScore(events, steps, lag, pitchAware);
            if (s >= 0) scores.Add((lag, s));
        }
        if (scores.Count == 0) return (0, 0);
        var best = scores.Max(s => s.Item2);
        // Favours the shortest lag within .03 of the best, so that a multiple of the true period
        // cannot win by a small margin.
        return scores.First(s => s.Item2 >= best - .03);
    }

    /// <summary>The repetition, counted back from the end, that matches the others best.</summary>
    private static int Medoid(StepEvent?[] events, int steps, int period)
    {
        // Needs at least three repetitions to choose a typical one; at most the last 16 are
        // weighed.
        var reps = Math.Min(steps / period, 16);
        if (reps < 3) return 0;
        var best = 0;
        var bestScore = double.MinValue;
        for (var a = 0; a < reps; a++)
        {
            var s = Enumerable.Range(0, reps).Where(b => b != a).Sum(b =>
            {
                // Repetitions are counted back from the end of the context.
                var pa = steps - (a + 1) * period;
                var pb = steps - (b + 1) * period;
                var sum = 0.0; var n = 0;
                for (var k = 0; k < period; k++)
                {
                    if (events[pa + k] is null && events[pb + k] is null) continue;
                    sum += Match(events[pa + k], events[pb + k], true);
                    n++;
                }
                return n == 0 ? 1.0 : (double)sum / n;
            });
            // The 1e-9 margin keeps the earliest index, meaning the latest repetition, when scores
            // tie.
            if (s > bestScore + 1e-9) { bestScore = s; best = a; }
        }
        return best;
    }

    /// <summary>
    /// The template whose source unit matches the given notes best, or -1 when none scores
    /// above .6. Units are compared on a grid no coarser than a sixteenth.
    /// </summary>
    internal static int ClosestTemplate(
        List<NoteModel> context, List<NoteModel> notes, MotifAnalysis a, double unitStart)
    {
        var grid = Math.Min(a.Grid, .25);
        var swing = grid < a.Grid ? 0 : a.Swing;
        var steps = Math.Max(1, (int)Math.Round(a.Unit / grid));
        var build = Events(notes, unitStart, grid, swing, steps);
        var best = -1;
        // The threshold sits just below .6, so a score of exactly .6 is accepted.
        var bestScore = .6 - 1e-6;
        for (var t = 0; t < a.TemplateSources.Count; t++)
        {
            var src = a.TemplateSources[t];
            var tmpl = Events(context.Where(n => n.Start >= src - 1e-6 && n.Start < src + a.Unit - 1e-6).ToList(),
                src, grid, swing, steps);
            var sum = 0.0; var n = 0;
            for (var k = 0; k < steps; k++)
            {
                if (build[k] is null && tmpl[k] is null) continue;
                sum += Match(build[k], tmpl[k], true);
                n++;
            }
            var s = n == 0 ? 0.0 : sum / n;
            if (s > bestScore) { best = t; bestScore = s; }
        }
        return best;
    }

    /// <summary>
    /// The shortest lag from 2 to 16 at which at least 85% of the sequence repeats itself.
    /// Otherwise the whole length when every value differs, else 0, with a score of 0.
    /// </summary>
    internal static (int Lag, double Score) Cycle(int[] seq)
    {
        // The upper bound leaves at least two comparisons for every lag. For sequences shorter
        // than four the loop does not run.
        for (var lag = 2; lag <= Math.Min(16, seq.Length - 2); lag++)
        {
            var same = 0;
            for (var k = lag; k < seq.Length; k++) if (seq[k] == seq[k - lag]) same++;
            var score = (double)same / (seq.Length - lag);
            if (score >= .85) return (lag, score);
        }
        return (seq.Distinct().Count() == seq.Length ? seq.Length : 0, 0);
    }

    /// <summary>
    /// The tonal centre and scale the given notes imply. Explicit settings are preserved, but an
    /// absent key no longer means "C major": the note pitch classes are correlated with all twelve
    /// major and minor profiles, weighted by duration, and the modal scale with the best fit wins.
    /// Degenerate material (one or two pitch classes) uses its own class rather than a global key.
    /// </summary>
    internal static (int Root, MusicalScaleKind Scale, bool FromProject) Key(WandRequest r, List<NoteModel> notes, int distinctPcs)
    {
        // A default major scale with fewer than three pitch classes is too little evidence to
        // override, so the project key stands.
        if (r.KeyIsSet || (r.Scale == MusicalScaleKind.Major && distinctPcs < 3)) return (r.Root, r.Scale, true);

        var histogram = new double[12];
        // Long notes weigh more, but only up to 2 beats; the .25 base gives very short notes some
        // weight too.
        foreach (var n in notes) histogram[MagicWand.Mod12(n.Pitch)] += Math.Min(2, n.Duration) + .25;
        var fits = notes.All(n => MusicalScale.Contains(
            n.Pitch, r.Root, r.Scale));

        if (distinctPcs < 3)
            return fits ? (r.Root, r.Scale, true) : (MagicWand.Mod12(notes[0].Pitch), MusicalScaleKind.Major, false);

        var best = (Root: 0, Scale: MusicalScaleKind.Major, Score: double.MinValue);
        for (var root = 0; root < 12; root++)
            foreach (var (profile, scale) in (ReadOnlySpan<(double[], MusicalScaleKind)>)
                     [(MajorProfile, MusicalScaleKind.Major), (MinorProfile, MusicalScaleKind.Minor)])
            {
                var score = Correlation(histogram, profile, root);
                // The 1e-9 margin keeps the first candidate on a tie: lower roots win, and major
                // wins over minor at the same root.
                if (score > best.Score + 1e-9) best = (root, scale, score);
            }

        if (fits && r.Scale != MusicalScaleKind.Major)
        {
            // When the requested scale already contains every note, keep it unless the detected
            // key has exactly the same pitch classes.
            var heard = Enumerable.Range(0, 12).Where(pc => MusicalScale.Contains(pc, r.Root, r.Scale)).ToHashSet();
            var actual = Enumerable.Range(0, 12).Where(pc => MusicalScale.Contains(pc, best.Root, best.Scale)).ToHashSet();
            if (!heard.SetEquals(actual)) return (r.Root, r.Scale, true);
            return (best.Root, best.Scale, false);
        }

        return (best.Root, best.Scale, false);
    }

    // Krumhansl–Kessler key profiles. Only the relative fit matters, so their scale is irrelevant.
    private static readonly double[] MajorProfile = [6.35, 2.23, 3.48, 2.33, 4.38, 4.09, 2.52, 5.19, 2.39, 3.66, 2.29, 2.88];
    private static readonly double[] MinorProfile = [6.33, 2.68, 3.52, 5.38, 2.6, 3.53, 2.54, 4.75, 3.98, 2.69, 3.34, 3.17];

    private static double Correlation(double[] histogram, double[] profile, int root)
    {
        var hMean = histogram.Average();
        var pMean = profile.Average();
        var cov = 0.0; var h2 = 0.0; var p2 = 0.0;
        for (var i = 0; i < 12; i++)
        {
            var h = histogram[(i + root) % 12] - hMean;
            var p = profile[i] - pMean;
            cov += h * p; h2 += h * h; p2 += p * p;
        }
        // A flat histogram (all classes weighted equally) has no variance and scores 0 for every
        // key.
        return h2 <= 0 ? 0 : cov / Math.Sqrt(h2 * p2);
    }

    /// <summary>GM percussion that means the same thing on every channel.</summary>
    private static readonly HashSet<int> Kicks = [35, 36], Snares = [37, 38, 39, 40], Hats = [42, 44, 46];
}
