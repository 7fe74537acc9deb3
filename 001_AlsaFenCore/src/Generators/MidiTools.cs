using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>
/// Content transforms over NoteModel lists: shape and dress notes that already exist. Each one
/// takes notes and user-chosen parameters and returns new notes. Seeded randomness makes every
/// pass reproducible.
/// </summary>
public static class MidiTools
{
    /// <summary>
    /// Tolerance of a 128th beat: notes closer than this count as struck together, and it is also
    /// the shortest duration any transform produces.
    /// </summary>
    private const double SameStart = 1.0 / 128;

    /// <summary>Groups notes into chords: same start (to within a 128th), ordered low to high.</summary>
    private static List<List<NoteModel>> Chords(IEnumerable<NoteModel> notes)
    {
        var chords = new List<List<NoteModel>>();
        foreach (var note in notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch))
        {
            // Compares with the chord's first note, not its last, so a chain of notes each a
            // little later than the previous cannot drift into one long chord.
            if (chords.Count > 0 && Math.Abs(chords[^1][0].Start - note.Start) <= SameStart)
                chords[^1].Add(note);
            else
                chords.Add([note]);
        }

        return chords;
    }

    /// <summary>
    /// Staggers each chord's notes in time, high to low (Down) or low to high (Up) by <paramref
    /// name="step"/> beats with a <paramref name="curve"/> (−1 ease-in … 1 ease-out, 0 linear).
    /// Alternate switches direction from one chord to the next, starting with Up.
    /// </summary>
    public static IReadOnlyList<NoteModel> Strum(
        IReadOnlyList<NoteModel> notes, double step, StrumDirection direction, double curve = 0, bool keepEnds = true)
    {
        var result = new List<NoteModel>();
        var chords = Chords(notes);
        for (var c = 0; c < chords.Count; c++)
        {
            var chord = chords[c];
            // Alternate sends even-numbered chords up and odd-numbered ones down, so the first
            // chord goes Up.
            var down = direction == StrumDirection.Down || (direction == StrumDirection.Alternate && c % 2 == 1);
            var ordered = down ? chord.OrderByDescending(n => n.Pitch).ToList() : chord.OrderBy(n => n.Pitch).ToList();

            var span = step * (ordered.Count - 1);
            // The curve maps to an exponent of 2^(2·curve): −1 gives 0.25, 0 gives 1, and 1 gives
            // 4.
            var exponent = Math.Pow(2, Math.Clamp(curve, -1, 1) * 2);
            for (var i = 0; i < ordered.Count; i++)
            {
                var note = ordered[i];
                // The first note stays put and the last moves by the full span. For example, three
                // notes with step 0.1 and exponent 4 get offsets 0, 0.0125 and 0.2.
                var offset = ordered.Count == 1 ? 0 : span * Math.Pow((double)i / (ordered.Count - 1), exponent);
                var start = Math.Max(0, note.Start + offset);
                // keepEnds leaves each note's end where it was; otherwise the note keeps its length.
                var duration = keepEnds ? Math.Max(SameStart, note.End - start) : note.Duration;
                result.Add(note with { Start = start, Duration = duration });
            }
        }

        return result;
    }

    /// <summary>
    /// Seeded humanization: ±timing beats onset slop, ±velocity, and ±length relative on the
    /// note's own duration.
    /// </summary>
    public static IReadOnlyList<NoteModel> Humanize(
        IReadOnlyList<NoteModel> notes, double timing, int velocity, double length, int seed)
    {
        var dice = new Dice(seed);
        // Maps a roll onto the symmetric range around zero.
        double Sym() => (dice.Next() * 2) - 1;
        // Each note rolls three times, for timing, velocity and length in that order. Reordering
        // these initializers changes the output for the same seed.
        return notes.Select(n => n with
            {
                Start = Math.Max(0, n.Start + (Sym() * timing)),
                Velocity = Math.Clamp(n.Velocity + (int)Math.Round(Sym() * velocity), 1, 127),
                Duration = Math.Max(SameStart, n.Duration * (1 + (Sym() * length)))
            })
            .ToList();
    }

    /// <summary>Maximal runs of overlapping notes — the blocks an arpeggiator walks through.</summary>
    private static List<List<NoteModel>> Blocks(IEnumerable<NoteModel> notes)
    {
        var blocks = new List<List<NoteModel>>();
        var cover = double.NegativeInfinity;
        foreach (var note in notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch))
        {
            // The small tolerance makes a note that starts exactly where the run ends begin a new
            // block rather than join it.
            if (blocks.Count > 0 && note.Start < cover - 1e-9)
            {
                blocks[^1].Add(note);
                // The run's end only ever grows, so a short note inside a long one cannot cut the
                // block short.
                cover = Math.Max(cover, note.End);
            }
            else
            {
                blocks.Add([note]);
                cover = note.End;
            }
        }

        return blocks;
    }

    /// <summary>
    /// Spells each run of overlapping notes out over <paramref name="octaves"/>, stepping through
    /// it at <paramref name="rate"/> beats. Returns (pitch, start, duration, velocity); callers
    /// decide how they look.
    /// </summary>
    public static IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> Arpeggiate(
        IReadOnlyList<NoteModel> notes, ArpStyle style, double rate, double gate, int octaves, int seed)
    {
        rate = Math.Max(1.0 / 64, rate);
        gate = Math.Clamp(gate, 0.05, 1);
        octaves = Math.Clamp(octaves, 1, 4);
        var dice = new Dice(seed);
        var result = new List<(int, double, double, int)>();

        foreach (var block in Blocks(notes))
        {
            var blockStart = block.Min(n => n.Start);
            var blockEnd = block.Max(n => n.End);
            var played = block.OrderBy(n => n.Start).ThenBy(n => n.Pitch).Select(n => n.Pitch).Distinct().ToList();
            var basePitches = played.OrderBy(p => p).ToList(); // ascending
            // The list is ascending across octaves. For example, {60,64} with two octaves gives
            // 60,64,72,76. Pitches above the valid range are dropped.
            var all = Enumerable.Range(0, octaves).SelectMany(o => basePitches.Select(p => p + (12 * o))).Where(NoteModel.IsValidPitch).ToList();
            // The same octave copies as above, but each octave keeps first-struck order. This is
            // used only by Played.
            var orderedAll = Enumerable.Range(0, octaves).SelectMany(o => played.Select(p => p + (12 * o))).Where(NoteModel.IsValidPitch).ToList();
            if (all.Count == 0) continue;

            // Velocity by pitch class, first struck wins: every C in the run keeps the touch you
            // gave it, and an arpeggio holds its contour instead of flattening it.
            var velocityOf = block.GroupBy(n => n.Pitch % 12).ToDictionary(g => g.Key, g => g.First().Velocity);

            var order = Order(all, orderedAll, style);
            var count = 0;
            while (true)
            {
                var start = blockStart + (count * rate);
                // A block shorter than one step still gets a single note at its start.
                if (start >= blockEnd - 1e-9) break;
                var pitch = style == ArpStyle.Random
                    ? all[(int)(dice.Next() * all.Count) % all.Count]
                    : order[count % order.Count];
                // The last step is cut at the block's end so the arpeggio never sounds past the
                // held notes.
                var duration = Math.Max(SameStart, Math.Min(rate * gate, blockEnd - start));
                result.Add((pitch, start, duration, velocityOf.GetValueOrDefault(pitch % 12, block[0].Velocity)));
                count++;
            }
        }

        return result;
    }

    /// <summary>
    /// UpDown and DownUp drop the turning-point repeats. For example, [60,64,67] gives 60,64,67,64
    /// and 67,64,60,64. With fewer than three pitches there is nothing to drop.
    /// </summary>
    private static List<int> Order(List<int> sorted, List<int> played, ArpStyle style) => style switch
    {
        ArpStyle.Down => sorted.AsEnumerable().Reverse().ToList(),
        ArpStyle.UpDown => sorted.Count < 3
            ? sorted
            : [.. sorted, .. sorted.AsEnumerable().Reverse().Skip(1).Take(sorted.Count - 2)],
        ArpStyle.DownUp when sorted.Count < 3 => sorted.AsEnumerable().Reverse().ToList(),
        ArpStyle.DownUp => sorted.AsEnumerable().Reverse().Concat(sorted.Skip(1).Take(sorted.Count - 2)).ToList(),
        ArpStyle.Converge => Interleave(sorted),
        ArpStyle.Diverge => DivergeOrder(sorted),
        ArpStyle.Played => played,
        _ => sorted,
    };

    /// <summary>
    /// Alternates outside-in. For example, [1,2,3,4,5] gives 1,5,2,4,3.
    /// </summary>
    private static List<int> Interleave(List<int> sorted)
    {
        var result = new List<int>();
        for (int lo = 0, hi = sorted.Count - 1; lo <= hi; lo++, hi--)
        {
            result.Add(sorted[lo]);
            if (hi != lo) result.Add(sorted[hi]);
        }

        return result;
    }

    /// <summary>
    /// Starts at the middle and walks outward, lower side first. For example, [a,b,c,d] gives
    /// b,c,a,d.
    /// </summary>
    private static List<int> DivergeOrder(List<int> sorted)
    {
        var result = new List<int>();
        var down = (sorted.Count - 1) / 2;
        var up = down + 1;
        while (down >= 0 || up < sorted.Count)
        {
            if (down >= 0) { result.Add(sorted[down]); down--; }
            if (up < sorted.Count) { result.Add(sorted[up]); up++; }
        }

        return result;
    }

    /// <summary>
    /// Stacks intervals above each note (an octave, a fifth, a triad, a seventh chord or a ninth
    /// chord), diatonic to the given root and scale, or in fixed semitones when no scale is set.
    /// Pitches already sounding at the same start (at 960 PPQ) are skipped; existing notes never move.
    /// </summary>
    public static IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> Stack(
        IReadOnlyList<NoteModel> notes, StackKind kind, int root, MusicalScaleKind scale)
    {
        // Keys are (pitch, start in 960-per-beat ticks). Generated pitches are added too, so two
        // source notes cannot stack the same pitch at the same start.
        var seen = new HashSet<(int, long)>(notes.Select(n => (n.Pitch, (long)Math.Round(n.Start * 960))));
        // In a scale the source pitch is snapped first and then stepped by degrees. A failed step
        // yields 999, which the validity check then discards.
        int Above(int pitch, int degrees, int semitones) => scale != MusicalScaleKind.Chromatic
            ? MusicalScale.Step(MusicalScale.Snap(pitch, root, scale), degrees, root, scale) ?? 999
            : pitch + semitones;

        var result = new List<(int, double, double, int)>();
        foreach (var note in notes)
        {
            IEnumerable<int> upper = kind switch
            {
                StackKind.Octave => [note.Pitch + 12],
                StackKind.Fifth => [Above(note.Pitch, 4, 7)],
                StackKind.Triad => [Above(note.Pitch, 2, 4), Above(note.Pitch, 4, 7)],
                StackKind.Seventh => [Above(note.Pitch, 2, 4), Above(note.Pitch, 4, 7), Above(note.Pitch, 6, 11)],
                _ => [Above(note.Pitch, 2, 4), Above(note.Pitch, 4, 7), Above(note.Pitch, 6, 11), Above(note.Pitch, 8, 14)],
            };

            foreach (var pitch in upper)
            {
                if (!NoteModel.IsValidPitch(pitch) || !seen.Add((pitch, (long)Math.Round(note.Start * 960)))) continue;
                result.Add((pitch, note.Start, note.Duration, note.Velocity));
            }
        }

        return result;
    }

    /// <summary>
    /// The bjorklund burst: <paramref name="pulses"/> struck steps as even as a grid can settle
    /// them across <paramref name="steps"/> (tresillo is 8/3, cinquillo 8/5, bossa 16/5),
    /// rotated, gated, with the first hit of each cycle played at <paramref name="accent"/>.
    /// </summary>
    public static IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> Rhythm(
        double start, double end, int pitch, int steps, int pulses, int rotation,
        double stepBeats, double gate, int velocity, int accent)
    {
        steps = Math.Clamp(steps, 1, 64);
        pulses = Math.Clamp(pulses, 0, steps);
        stepBeats = Math.Max(1.0 / 64, stepBeats);
        gate = Math.Clamp(gate, 0.05, 1);
        // Normalizes a negative rotation. For example, −1 over 8 steps becomes 7.
        var shift = ((rotation % steps) + steps) % steps;
        var result = new List<(int, double, double, int)>();

        var downbeat = true;
        var step = 0;
        while (true)
        {
            var at = start + (step * stepBeats);
            if (at >= end - 1e-9) break;
            var inRotation = (step % steps) - shift;
            if (inRotation < 0) inRotation += steps;
            // The accent flag re-arms at every cycle, so the accent lands on the first struck step
            // of each cycle even when rotation leaves step 0 silent.
            if (step % steps == 0) downbeat = true;
            // This test spreads the pulses evenly. With 8 steps and 3 pulses, steps 0, 3 and 6
            // strike, which is the tresillo. With 0 pulses nothing strikes.
            if ((inRotation * pulses) % steps < pulses)
            {
                result.Add((pitch, at, Math.Max(SameStart, Math.Min(stepBeats * gate, end - at)),
                    Math.Clamp(downbeat ? accent : velocity, 1, 127)));
                downbeat = false;
            }

            step++;
        }

        return result;
    }
}
