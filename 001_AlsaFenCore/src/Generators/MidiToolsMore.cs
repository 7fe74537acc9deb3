using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>
/// <para><b>What it's for.</b> More clip generators and note transforms, plus scale/chord
/// helpers built on <see cref="MusicalScale"/>: connect notes with passing lines, add
/// lead-in ornaments, set note lengths, warp timing, animate velocity with a shaped
/// curve, chop into steady slices, reorder one note attribute, and seed a constrained
/// random melody. <see cref="Contour"/> feeds <see cref="Shape"/>; <see cref="Stacks"/>
/// plays chords from the <see cref="Progressions"/> list.</para>
/// <para><b>How it works.</b> Pure transforms or note-list returns, no timeline mutation.
/// Generators use seeded dice for reproducible fills; note transforms keep every other
/// note field and change rhythm or one attribute at a time:</para>
/// <para><list type="bullet">
/// <item><description><b>Connect:</b> the topmost note of each onset; if the next onset is far
/// enough away, fill slots at a fixed rate by walking scale degrees toward the target,
/// gated by density and velocity-interpolated across the gap.</description></item>
/// <item><description><b>Ornament:</b> a grace note at the note's own pitch, or a few scale
/// steps leading in from above or below.</description></item>
/// <item><description><b>Span:</b> fixed length, scale factor, or legato-to-next starts.</description></item>
/// <item><description><b>TimeWarp:</b> power-law map of the selection's own time span around
/// its start, preserving order.</description></item>
/// <item><description><b>VelocityShaper:</b> ramp, triangle, valley, sine, or seeded random.</description></item>
/// <item><description><b>Chop:</b> divide each duration into equal children spaced one division
/// apart with optional decay.</description></item>
/// <item><description><b>Recombine:</b> rotate, reverse or seeded shuffle one attribute stream,
/// preserving rhythmic positions.</description></item>
/// <item><description><b>Seed:</b> seeded scale-gated pitches with random durations and velocities.</description></item>
/// <item><description><b>Stacks:</b> root+3rd+5th(+7th) per chord cycling a progression.</description></item>
/// </list></para>
/// </summary>
public static class MidiToolsMore
{
    /// <summary>Steps up/down from <paramref name="pitch"/>: in the selected scale, or the major scale when none is selected.</summary>
    private static int Degree(int pitch, int degrees, int root, MusicalScaleKind scale)
    {
        if (scale != MusicalScaleKind.Chromatic)
        {
            // When the scale has no step in that direction, the pitch pins to the MIDI edge in the
            // direction of travel: 127 going up, 0 going down.
            return MusicalScale.Step(pitch, degrees, root, scale) is { } stepped ? stepped : degrees > 0 ? 127 : 0;
        }
        // Double modulo keeps the pitch class in 0..11 for pitches below the root; C# % alone
        // would give a negative remainder.
        bool InMajor(int x) => MajorSteps.Contains(((x - root) % 12 + 12) % 12);
        int p = pitch;
        while (!InMajor(p)) p--;
        for (int n = 0; n < Math.Abs(degrees); n++)
        {
            // Each degree moves at least one semitone and skips non-scale pitches, so from E one
            // step up is F (one semitone) and from F it is G (two).
            do p += Math.Sign(degrees); while (!InMajor(p));
        }
        return p;
    }

    /// <summary>
    /// With no scale selected, the pitch is only clamped into the MIDI range 0..127, not snapped.
    /// </summary>
    private static int SnapTo(int pitch, int root, MusicalScaleKind scale)
        => scale == MusicalScaleKind.Chromatic ? Math.Clamp(pitch, 0, 127) : MusicalScale.Snap(pitch, root, scale);
    private static readonly int[] MajorSteps = [0, 2, 4, 5, 7, 9, 11];

    /// <summary>Classic few-chord progressions as scale-degree roots (offsets from the selected key's tonic).</summary>
    public static IReadOnlyList<(string Name, int[] Degrees)> Progressions { get; } = new (string, int[])[]
    {
        ("I–V–vi–IV", [0, 4, 5, 3]),
        ("vi–IV–I–V", [5, 3, 0, 4]),
        ("I–vi–IV–V", [0, 5, 3, 4]),
        ("ii–V–I–I", [1, 4, 0, 0]),
        ("I–IV–V–IV", [0, 3, 4, 3]),
        ("i–VII–VI–VII", [0, 6, 5, 6]),
        ("i–iv–v–i", [0, 3, 4, 0]),
        ("i–VI–III–VII", [0, 5, 2, 6]),
    };

    /// <summary>Runs between consecutive note onsets, filled with scale passing-tones at a fixed rate. Output tuples: (pitch, start, duration, velocity).</summary>
    public static IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> Connect(
        IReadOnlyList<NoteModel> notes, double rate, double gate, double density, int root, MusicalScaleKind scale, int seed)
    {
        // The rate floor of 1/64 beat keeps the slot count below from dividing by zero or growing
        // without bound.
        rate = Math.Max(1.0 / 64, rate);
        gate = Math.Clamp(gate, 0.05, 1);
        var rnd = new Dice(seed);

        // One note per onset: the topmost (the line leading into the next chord).
        var onsets = notes.GroupBy(n => Math.Round(n.Start * 960))
            .OrderBy(g => g.Key).Select(g => g.OrderByDescending(n => n.Pitch).First()).ToList();

        var result = new List<(int, double, double, int)>();
        for (int i = 0; i + 1 < onsets.Count; i++)
        {
            var here = onsets[i]; var there = onsets[i + 1];
            // The 1e-9 keeps an exact fit from losing a slot to rounding: a gap of 1.0 at rate
            // 0.25 gives 4 slots, not 3.
            int slots = (int)Math.Floor((there.Start - here.End) / rate + 1e-9);
            if (slots <= 0) continue;

            int current = SnapTo(here.Pitch, root, scale);
            int flip = 1;
            for (int k = 0; k < slots; k++)
            {
                // Slots start where the current note ends, one rate apart, and never overlap it.
                double t = here.End + k * rate;
                // The step direction is taken from the previous passing tone, so the run moves one
                // degree at a time toward the next onset's pitch.
                int target = Math.Sign(there.Pitch - current);
                if (target != 0) current = Degree(current, target, root, scale);
                else { current = Degree(there.Pitch, flip, root, scale); flip = -flip; }   // same pitch: go around
                // The dice is rolled on every slot, even one that ends up skipped, so the pitch
                // walk and the random sequence stay the same whatever the density.
                if (!rnd.Chance(Math.Clamp(density, 0, 1)) || !NoteModel.IsValidPitch(current)) continue;

                // Velocity is interpolated strictly inside the gap: with 3 slots u runs 0.25, 0.5,
                // 0.75, never touching either end note.
                double u = (k + 1.0) / (slots + 1);
                // The 0.85 factor keeps passing tones softer than the notes they join, e.g. 100 to
                // 80 at u = 0.5 gives round(90 × 0.85) = 77.
                int velocity = (int)Math.Round((here.Velocity + (there.Velocity - here.Velocity) * u) * 0.85);
                // Duration is cut at the next onset, so a gated passing tone never runs into the
                // target note.
                result.Add((current, t, Math.Max(1.0 / 128, Math.Min(rate * gate, there.Start - t)), Math.Clamp(velocity, 1, 127)));
            }
        }
        return result;
    }

    /// <summary>Lead-in ornament notes: for <c>Trill</c> one grace note at each note's own pitch, <paramref name="time"/> before it;
    /// otherwise <paramref name="count"/> scale steps from above or below leading in. Output tuples: (pitch, start, duration, velocity).</summary>
    public static IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> Ornament(
        IReadOnlyList<NoteModel> notes, OrnamentKind kind, double time, double velocity, int count, bool above, int root, MusicalScaleKind scale)
    {
        time = Math.Clamp(time, 1.0 / 128, 1);
        count = Math.Clamp(count, 1, 4);
        var result = new List<(int, double, double, int)>();
        foreach (var n in notes)
        {
            int v = Math.Clamp((int)Math.Round(n.Velocity * Math.Clamp(velocity, 0.05, 1)), 1, 127);
            if (kind == OrnamentKind.Flam)
            {
                // A grace note that would start before time zero is dropped, not moved.
                if (n.Start - time >= 0) result.Add((n.Pitch, n.Start - time, Math.Max(1.0 / 128, time * 0.9), v));
            }
            else
            {
                for (int k = 0; k < count; k++)
                {
                    // The lead-in notes sit back to back, the farthest first: with count 3 and
                    // time 0.125 they start 0.375, 0.25 and 0.125 before the note.
                    double t = n.Start - time * (count - k);
                    // The step distance shrinks by one each time (3, 2, 1 degrees), so the run
                    // closes in on the main pitch from the chosen side.
                    int pitch = Degree(SnapTo(n.Pitch, root, scale), (above ? 1 : -1) * (count - k), root, scale);
                    if (t >= 0 && NoteModel.IsValidPitch(pitch)) result.Add((pitch, t, Math.Max(1.0 / 128, time * 0.9), v));
                }
            }
        }
        return result;
    }

    /// <summary>Sets each note's length: <see cref="SpanMode.Fixed"/> to a value, <see cref="SpanMode.Scale"/> by a factor, or
    /// <see cref="SpanMode.Legato"/> to the gap before the next distinct onset (less <paramref name="gap"/>). Positions unchanged.</summary>
    public static IReadOnlyList<NoteModel> Span(IReadOnlyList<NoteModel> notes, SpanMode mode, double value, double gap = 0)
    {
        // Legato measures to the next distinct start, so notes of a chord stretch to the same
        // later onset.
        var starts = notes.Select(n => n.Start).Distinct().OrderBy(s => s).ToList();
        return notes.Select(n =>
        {
            double d = mode switch
            {
                SpanMode.Fixed => value,
                SpanMode.Scale => n.Duration * value,
                _ => starts.FirstOrDefault(s => s > n.Start + 1e-9, double.NaN) is var next && double.IsFinite(next)
                     ? next - n.Start - gap
                     : n.Duration,
            };
            // Every mode has a floor of 1/128 beat, so a large gap or a zero or negative value
            // still leaves an audible note.
            return n with { Duration = Math.Max(1.0 / 128, d) };
        }).ToList();
    }

    /// <summary>Remaps each note's start and end inside the selection's span with a power curve:
    /// positive amounts bunch notes toward the start, negative amounts toward the end. Order is preserved.</summary>
    public static IReadOnlyList<NoteModel> TimeWarp(IReadOnlyList<NoteModel> notes, double amount)
    {
        if (notes.Count == 0) return notes;
        double from = notes.Min(n => n.Start), span = notes.Max(n => n.End) - from;
        // A selection whose notes all have zero length has nothing to warp and comes back as it
        // is.
        if (span <= 0) return notes;
        // The amount maps to an exponent from 2^-1.5 ≈ 0.35 to 2^1.5 ≈ 2.83; an amount of 0 gives
        // 1, which leaves timing unchanged.
        double exponent = Math.Pow(2.0, Math.Clamp(amount, -1, 1) * 1.5);
        // The curve is monotonic and keeps both ends fixed, so order and the overall span are
        // preserved.
        double At(double t) => from + span * Math.Pow(Math.Clamp((t - from) / span, 0, 1), exponent);
        return notes.Select(n => { double s = At(n.Start); return n with { Start = s, Duration = Math.Max(1.0 / 128, At(n.End) - s) }; }).ToList();
    }

    /// <summary>A velocity target over time. <see cref="VelocityShape.Random"/> is seed-reproducible.</summary>
    public static IReadOnlyList<NoteModel> VelocityShaper(IReadOnlyList<NoteModel> notes, VelocityShape shape, int low, int high, double amount, int seed)
    {
        if (notes.Count == 0) return notes;
        // The span is measured between the first and last start, not end, so the last onset
        // reaches u = 1.
        double from = notes.Min(n => n.Start), span = Math.Max(1e-9, notes.Max(n => n.Start) - from);
        var rnd = new Dice(seed);
        amount = Math.Clamp(amount, 0, 1);
        // The output comes back sorted by start and then pitch, so the random shape draws in a
        // stable order for a given seed.
        return notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch).Select(n =>
        {
            double u = notes.Count == 1 ? 0 : (n.Start - from) / span;
            double shaped = shape switch
            {
                VelocityShape.RampUp => u, VelocityShape.RampDown => 1 - u,
                VelocityShape.Triangle => 1 - Math.Abs(2 * u - 1), VelocityShape.Valley => Math.Abs(2 * u - 1),
                VelocityShape.Sine => 0.5 - 0.5 * Math.Cos(2 * Math.PI * u * 2), _ => rnd.Next(),
            };
            double target = low + (high - low) * shaped;
            // The amount blends the old velocity with the target: 0 keeps it, 1 sets it to the
            // target.
            int velocity = Math.Clamp((int)Math.Round(n.Velocity + (target - n.Velocity) * amount), 1, 127);
            return n with { Velocity = velocity };
        }).ToList();
    }

    /// <summary>Slices each note into <paramref name="parts"/> equal hits (or round(duration ÷ grid) when <paramref name="grid"/> &gt; 0)
    /// sounding onsets with <see cref="ChopPattern"/>, each gated by <paramref name="gate"/> and thinned by <paramref name="decay"/>
    /// (slice k's velocity is scaled by (1−decay)^k). Output tuples: (pitch, start, duration, velocity).</summary>
    public static IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> Chop(
        IReadOnlyList<NoteModel> notes, int parts, double grid, ChopPattern pattern, double gate, double decay, int seed)
    {
        gate = Math.Clamp(gate, 0.05, 1);
        decay = Math.Clamp(decay, 0, 1);
        var rnd = new Dice(seed);
        var result = new List<(int, double, double, int)>();
        foreach (var n in notes)
        {
            // A grid value replaces the parts count: a 1-beat note on a 0.25 grid gives 4 slices,
            // and even a very short note still gets at least 1.
            int count = grid > 0 ? Math.Max(1, (int)Math.Round(n.Duration / grid)) : Math.Clamp(parts, 1, 64);
            double step = n.Duration / count;
            for (int k = 0; k < count; k++)
            {
                // Odd counts k from 0, so it keeps the first, third and so on. Random always keeps
                // the first slice.
                bool sounds = pattern switch { ChopPattern.Odd => k % 2 == 0, ChopPattern.Even => k % 2 == 1, ChopPattern.Random => k == 0 || rnd.Chance(0.6), _ => true };
                if (!sounds) continue;
                int velocity = Math.Clamp((int)Math.Round(n.Velocity * Math.Pow(1 - decay, k)), 1, 127);
                result.Add((n.Pitch, n.Start + k * step, Math.Max(1.0 / 128, step * gate), velocity));
            }
        }
        return result;
    }

    /// <summary>Rotates, reverses or seeded-shuffles one attribute across the notes in time order (by pitch to break ties);
    /// rhythmic positions stay.</summary>
    public static IReadOnlyList<NoteModel> Recombine(IReadOnlyList<NoteModel> notes, RecombineTarget target, RecombineMode mode, int seed)
    {
        var ordered = notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch).ToList();
        // With fewer than two notes nothing can move; the list still comes back sorted.
        if (ordered.Count < 2) return ordered;
        var values = ordered.Select(n => target switch { RecombineTarget.Pitch => (double)n.Pitch, RecombineTarget.Velocity => n.Velocity, _ => n.Duration }).ToList();
        switch (mode)
        {
            case RecombineMode.Reverse: values.Reverse(); break;
            case RecombineMode.Shuffle:
                var rnd = new Dice(seed);
                for (int i = values.Count - 1; i > 0; i--) // Fisher-Yates, seeded
                {
                    // The modulo guards against Next returning exactly 1, which would index one
                    // past the end.
                    int j = (int)(rnd.Next() * (i + 1)) % (i + 1);
                    (values[i], values[j]) = (values[j], values[i]);
                }
                break;
            // Any other mode rotates left by one: each note takes the next note's value and the
            // last takes the first.
            default: values = [.. values.Skip(1), values[0]]; break;
        }
        return ordered.Select((n, i) => target switch
        {
            RecombineTarget.Pitch => n with { Pitch = (int)values[i] },
            RecombineTarget.Velocity => n with { Velocity = (int)values[i] },
            _ => n with { Duration = values[i] },
        }).ToList();
    }

    /// <summary>A random scale-gated melody over [start,end), one bite every <paramref name="grid"/> quarters while
    /// a seeded dice lands under <paramref name="density"/>. Output tuples: (pitch, start, duration, velocity).</summary>
    public static IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> Seed(
        double start, double end, int low, int high, double grid, double density,
        int voices, double minLength, double maxLength, int minVelocity, int maxVelocity,
        int root, MusicalScaleKind scale, int seed)
    {
        grid = Math.Max(1.0 / 64, grid);
        // Low and high are swapped if given backwards and clamped to 0..127 before the range is
        // built.
        int lowest = Math.Clamp(Math.Min(low, high), 0, 127); high = Math.Clamp(Math.Max(low, high), 0, 127); low = lowest;
        var pitches = Enumerable.Range(low, high - low + 1)
            .Where(p => scale == MusicalScaleKind.Chromatic || MusicalScale.Contains(p, root, scale)).ToList();
        // A range with no pitch in the scale produces no notes at all.
        if (pitches.Count == 0) return [];
        double shortest = Math.Max(1.0 / 128, Math.Min(minLength, maxLength));
        maxLength = Math.Max(1.0 / 128, Math.Max(minLength, maxLength));
        minLength = shortest;
        var rnd = new Dice(seed);
        var result = new List<(int, double, double, int)>();

        for (double t = start; t < end - 1e-9; t += grid)
        {
            if (!rnd.Chance(Math.Clamp(density, 0, 1))) continue;
            var chosen = new HashSet<int>();
            for (int v = 0; v < Math.Clamp(voices, 1, 4); v++)
            {
                int pitch = pitches[(int)(rnd.Next() * pitches.Count) % pitches.Count];
                // A duplicate pitch in the same slot is skipped, so a slot can end up with fewer
                // voices than asked.
                if (!chosen.Add(pitch)) continue;
                // Lengths are quantized to the grid; a value that rounds to zero is lifted back to
                // one grid step further on.
                double duration = Math.Round((minLength + (maxLength - minLength) * rnd.Next()) / grid) * grid;
                int velocity = minVelocity + (int)Math.Round((maxVelocity - minVelocity) * rnd.Next());
                result.Add((pitch, t, Math.Max(1.0 / 128, Math.Min(Math.Max(grid, duration), end - t)), Math.Clamp(velocity, 1, 127)));
            }
        }
        return result;
    }

    /// <summary>The 0..1 value of a drawn contour at fraction <paramref name="u"/> (0 = first point, 1 = last).</summary>
    public static double Contour(ContourShape shape, double u) => shape switch
    {
        ContourShape.Rise => u,
        ContourShape.Fall => 1 - u,
        ContourShape.Arch => Math.Sin(Math.PI * u),
        ContourShape.Valley => 1 - Math.Sin(Math.PI * u),
        // Cosine (not sine) so it starts and ends at the low value
        ContourShape.Wave => 0.5 - 0.5 * Math.Cos(4 * Math.PI * u),
        _ => Zigzag(u),
    };

    // A walk between the ends, four legs per span.
    private static double Zigzag(double u)
    {
        double leg = u * 4.0 % 1;
        return (int)(u * 4.0) % 2 == 0 ? leg : 1 - leg;
    }

    /// <summary>Notes following a drawn contour: the contour runs once over the span and samples are snapped to the scale.
    /// <paramref name="density"/> thins the grid with the seed; the first slot always sounds. On-beat notes speak a little
    /// louder; each note lasts grid × <paramref name="gate"/>.
    /// Output tuples: (pitch, start, duration, velocity).</summary>
    public static IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> Shape(
        double start, double end, ContourShape shape, int low, int range, double grid, double density, double gate,
        int root, MusicalScaleKind scale, int seed)
    {
        grid = Math.Max(1.0 / 64, grid);
        gate = Math.Clamp(gate, 0.05, 1);
        var rnd = new Dice(seed);
        var result = new List<(int, double, double, int)>();
        double span = end - start;
        bool first = true;
        for (double t = start; t < end - 1e-9; t += grid)
        {
            // The first note is never thinned.
            bool sounds = first || rnd.Chance(Math.Clamp(density, 0, 1));
            first = false;
            if (!sounds) continue;
            int pitch = SnapTo((int)Math.Round(low + range * Contour(shape, (t - start) / span)), root, scale);
            // Only a start on a whole beat counts as on-beat and gets velocity 104; every other
            // note gets 88.
            bool onBeat = Math.Abs(t - Math.Round(t)) < 1e-6;
            result.Add((Math.Clamp(pitch, 0, 127), t, Math.Max(1.0 / 128, Math.Min(grid * gate, end - t)), onBeat ? 104 : 88));
        }
        return result;
    }

    /// <summary>Chord accompaniment: one three- or four-note stack (root, 3rd, 5th, optional 7th) per chord of
    /// <paramref name="progression"/> over the span, spelled into the selected key around <paramref name="octave"/> and voiced
    /// by <paramref name="voicing"/> (<see cref="StackVoicing.Open"/> raises the 3rd an octave, <see cref="StackVoicing.Wide"/>
    /// adds the root an octave below); <paramref name="chordBeats"/> is how long each chord holds. <see cref="StackRhythm.Pulse"/>
    /// repeats the chord every eighth, <see cref="StackRhythm.Offbeat"/> plays it on the off-beats, anything else holds it.
    /// Output tuples: (pitch, start, duration, velocity).</summary>
    public static IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> Stacks(
        double start, double end, int progression, double chordBeats, StackVoicing voicing, StackRhythm rhythm,
        bool seventh, int octave, int root, MusicalScaleKind scale)
    {
        chordBeats = Math.Max(0.25, chordBeats);
        var chords = Progressions[Math.Clamp(progression, 0, Progressions.Count - 1)].Degrees;
        // The tonic is placed at 12 × (octave + 2) plus the root's pitch class, so octave 3 with
        // root 0 gives 60. The cap of 115 leaves room for stacked thirds above it.
        int tonicBase = Math.Clamp(12 * (octave + 2) + ((root % 12) + 12) % 12, 0, 115);
        var result = new List<(int, double, double, int)>();
        int chord = 0;
        for (double t = start; t < end - 1e-9; t += chordBeats, chord++)
        {
            int degree = chords[chord % chords.Length];
            int basePitch = Degree(tonicBase, degree, root, scale);
            var stack = new List<int> { basePitch, Degree(basePitch, 2, root, scale), Degree(basePitch, 4, root, scale) };
            if (seventh) stack.Add(Degree(basePitch, 6, root, scale));
            // Open moves the third up an octave.
            if (voicing == StackVoicing.Open) stack[1] += 12;
            // Wide adds the root an octave below the stack.
            if (voicing == StackVoicing.Wide) stack.Insert(0, basePitch - 12);
            double length = Math.Min(chordBeats, end - t);
            var onsets = rhythm switch
            {
                StackRhythm.Pulse => Enumerable.Range(0, (int)Math.Ceiling(length / 0.5 - 1e-9))
                    .Select(i => (t + i * 0.5, 0.45)).ToList(),
                StackRhythm.Offbeat => Enumerable.Range(0, (int)Math.Ceiling(length / 1.0 - 1e-9))
                    .Select(i => (t + i + 0.5, 0.4)).Where(h => h.Item1 < t + length - 1e-9).ToList(),
                _ => new List<(double, double)> { (t, length * 0.98) },
            };
            foreach (var (when, dur) in onsets)
                foreach (int p in stack.Where(NoteModel.IsValidPitch).Distinct())
                    result.Add((p, when, Math.Max(1.0 / 128, Math.Min(dur, end - when)), rhythm == StackRhythm.Pulse ? 92 : 84));
        }
        return result;
    }
}
