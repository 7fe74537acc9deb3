/*
 * Turns a range of (start, pitch, velocity) notes into a StyleProfile of histograms and scalar
 * statistics, and rates a generated candidate against a source section. Callers profile both the
 * source and the candidate with Profile, then pass both profiles to Score. Score adds the
 * HarmonyPenalty and Novelty results, which are computed from the candidate's GeneratedNote list.
 * Similarity blends seven component similarities, each between 0 and 1, with weights summing to 1.
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>Numeric profile of a selected section or a candidate: equal‑weight rhythm/pitch/interval histograms plus scalar stats.</summary>
public sealed record StyleProfile(double[] Rhythm, double[] Pitches, double[] Intervals, double Density, double Register, double Velocity, double VelocitySpread, double Polyphony, int Notes);

/// <summary>Profile comparison and candidate ranking (spec §5).</summary>
public static class WandRanking
{
    private const int StepsPerBar = 16;

    public static StyleProfile Profile(IEnumerable<(double, int, int)> notes, double from, double to, double beatsPerBar, bool drums)
    {
        // Keeps starts in the half-open range [from, to), with a small tolerance. Sorting by start
        // makes notes of one chord adjacent, so the grouping below only checks the last chord.
        var list = notes.Where(n => n.Item1 >= from - 1e-6 && n.Item1 < to - 1e-6).OrderBy(n => n.Item1).ThenBy(n => n.Item2).ToList();
        var rhythm = new double[StepsPerBar];
        var pitches = new double[drums ? 128 : 12];
        var interval = new double[13];
        var bar = Math.Max(1, beatsPerBar);
        var chords = new List<List<(double Start, int Pitch, int Velocity)>>();
        foreach (var n in list)
        {
            // A note joins the current chord when it starts within 1/64 beat of that chord's first
            // note.
            if (chords.Count > 0 && Math.Abs(chords[^1][0].Start - n.Item1) <= 1.0 / 64)
                chords[^1].Add(n);
            else chords.Add([n]);
            // Maps the position within the bar to a sixteenth step. With a 4-beat bar, a note 1
            // beat after `from` gives 1/4*16 = step 4. A note just before the barline rounds to 16
            // and wraps to 0.
            var step = (int)Math.Round(((n.Item1 - from) % bar) / bar * StepsPerBar) % StepsPerBar;
            // Adding StepsPerBar keeps the index non-negative when the tiny tolerance allows a
            // slightly negative offset.
            rhythm[(step + StepsPerBar) % StepsPerBar]++;
            // Drums keep one bin per clamped MIDI note, while pitched parts fold to pitch class.
            pitches[drums ? Math.Clamp(n.Item2, 0, 127) : MagicWand.Mod12(n.Item2)]++;
        }

        // The interval bin is the distance between the highest pitches of consecutive chords.
        // Leaps larger than an octave share bin 12.
        for (var i = 1; i < chords.Count; i++)
            interval[Math.Min(12, Math.Abs(chords[i].Max(x => x.Pitch) - chords[i - 1].Max(x => x.Pitch)))]++;
        Normalize(rhythm); Normalize(pitches); Normalize(interval);
        // Density is chords per beat. The floor avoids dividing by zero for an empty range.
        var length = Math.Max(1e-9, to - from);
        var velocity = list.Count == 0 ? 0 : list.Average(n => n.Item3);
        var spread = list.Count == 0 ? 0 : Math.Sqrt(list.Average(n => (n.Item3 - velocity) * (n.Item3 - velocity)));
        // An empty range gets a neutral register of 60 and a polyphony of 1.
        return new StyleProfile(rhythm, pitches, interval, chords.Count / length, list.Count == 0 ? 60 : list.Average(n => n.Item2), velocity, spread,
            chords.Count == 0 ? 1 : (double)list.Count / chords.Count, list.Count);
    }

    /// <summary>Weighted distance of §5.1.</summary>
    public static double Similarity(StyleProfile source, StyleProfile candidate)
    {
        // A profile with no notes scores zero, however similar its other fields are.
        if (candidate.Notes == 0 || source.Notes == 0) return 0;
        // The L1 distance between two normalized histograms is between 0 and 2, so halving it
        // gives a similarity between 0 and 1.
        var r = 1 - L1(source.Rhythm, candidate.Rhythm) / 2;
        var p = 1 - L1(source.Pitches, candidate.Pitches) / 2;
        var i = 1 - L1(source.Intervals, candidate.Intervals) / 2;
        // Density error is relative to the source, with a floor of .25 so sparse sources are not
        // over-penalized.
        var density = 1 - Math.Min(1, Math.Abs(source.Density - candidate.Density) / Math.Max(.25, source.Density));
        var register = 1 - Math.Min(1, Math.Abs(source.Register - candidate.Register) / 12);
        var velocity = 1 - Math.Min(1, (Math.Abs(source.Velocity - candidate.Velocity) + Math.Abs(source.VelocitySpread - candidate.VelocitySpread)) / 40);
        var texture = 1 - Math.Min(1, Math.Abs(source.Polyphony - candidate.Polyphony) / 2);
        return .30 * r + .20 * p + .15 * i + .10 * density + .10 * register + .10 * velocity + .05 * texture;
    }

    /// <summary>Fraction of coincident downbeat notes outside the active chord's scale neighbourhood (§5.1, harmony penalty).</summary>
    public static double HarmonyPenalty(IReadOnlyList<GeneratedNote> notes, WandRequest r, MotifAnalysis a)
    {
        if (a.Kind == MotifKind.Drums || notes.Count == 0) return 0;
        var scale = new ScaleKey(a.Root, a.Scale);
        int coincident = 0, conflicts = 0;
        foreach (var n in notes)
        {
            // Only notes that fall on a whole beat from the analysis origin are checked.
            if (Math.Abs((n.Start - a.Origin) - Math.Round(n.Start - a.Origin)) > 1e-6) continue;
            coincident++;
            var chord = r.Chords.FirstOrDefault(c => c.Start <= n.Start + 1e-6 && n.Start < c.End - 1e-6).Chord;
            // When no chord covers the note, it is checked against the key's scale. A chromatic
            // scale accepts every pitch.
            var ok = chord is not null ? RuleContinuation.Tones(chord).Contains(MagicWand.Mod12(n.Pitch)) : a.Scale == MusicalScaleKind.Chromatic || scale.Contains(n.Pitch);
            if (!ok) conflicts++;
        }

        return coincident == 0 ? 0 : (double)conflicts / coincident;
    }

    /// <summary>Novelty = fraction of bars in the range whose note pattern does not occur in any context bar before the range (spec §5.1).</summary>
    public static double Novelty(IReadOnlyList<GeneratedNote> notes, IReadOnlyList<NoteModel> context, double from, double to, double beatsPerBar)
    {
        var bar = Math.Max(1, beatsPerBar);
        var seen = new HashSet<string>();
        if (context.Count == 0) return 1;
        // Context bars start at the bar grid line at or below the earliest context note and stop
        // before `from`.
        for (var b0 = Math.Floor(context.Min(n => n.Start) / bar) * bar; b0 < from - 1e-6; b0 += bar)
            seen.Add(Signature(context.Where(n => n.Start >= b0 - 1e-6 && n.Start < b0 + bar - 1e-6).Select(n => (n.Start - b0, n.Pitch))));
        int cells = 0, novel = 0;
        for (var b = from; b < to - 1e-6; b += bar)
        {
            // A bar with no notes has an empty signature, which matches any empty context bar.
            var sig = Signature(notes.Where(n => n.Start >= b - 1e-6 && n.Start < b + bar - 1e-6).Select(n => (n.Start - b, n.Pitch)));
            cells++;
            if (!seen.Contains(sig)) novel++;
        }

        return cells == 0 ? 0 : (double)novel / cells;
    }

    /// <summary>Final score of §5.1: weighted distance − harmony penalty + strength‑scaled novelty.</summary>
    public static double Score(StyleProfile source, StyleProfile candidate, double harmonyPenalty, double novelty, double strength)
        => Similarity(source, candidate) - .5 * harmonyPenalty + .2 * Math.Clamp(strength, 0, 1) * novelty;

    /// <summary>
    /// Offsets are rounded to sixteenths of a beat and sorted ordinally, so the order of the notes
    /// does not change the signature.
    /// </summary>
    private static string Signature(IEnumerable<(double atBar, int pitch)> cells) =>
        string.Join(";", cells.Select(c => $"{Math.Round(c.atBar * 16)}:{c.pitch}").OrderBy(s => s, StringComparer.Ordinal));

    private static void Normalize(double[] histogram)
    {
        var sum = histogram.Sum();
        // A histogram with no counts is left as all zeros.
        if (sum <= 0) return;
        for (var i = 0; i < histogram.Length; i++) histogram[i] /= sum;
    }

    private static double L1(double[] a, double[] b)
    {
        // Only the shared length is compared, so histograms of different sizes do not throw.
        var n = Math.Min(a.Length, b.Length);
        double d = 0;
        for (var i = 0; i < n; i++) d += Math.Abs(a[i] - b[i]);
        return d;
    }
}
