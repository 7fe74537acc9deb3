/*
 * Turns a chord into MIDI note numbers. Its distinct pitch classes go to Close, which picks the
 * inversion and octave nearest the previous chord. The style then adds a bass at 36 plus its pitch
 * class for Open and Bass, or, for other styles, just below the voicing for a slash chord.
 */
namespace AlsaFen.Core.Model;

public static class ChordVoicing
{
    const int Center = 64;

    public static IReadOnlyList<int> Voice(ChordModel chord, ChordVoicingStyle style,
        IReadOnlyList<int>? previous = null)
    {
        var pcs = ChordSymbol.Intervals(chord.Quality).Select(i => (chord.Root + i) % 12).Distinct().ToList();
        var bass = chord.Bass >= 0 ? chord.Bass : chord.Root;
        // Notes under 48, such as a bass added by an earlier call, are left out of the distance.
        var voiced = Close(pcs, previous?.Where(p => p >= 48).ToList());
        switch (style)
        {
            case ChordVoicingStyle.Open:
            {
                var open = new List<int> { 36 + bass };
                var ascending = voiced.OrderBy(p => p).ToList();
                for (int i = 0; i < ascending.Count; i++)
                    open.Add(ascending[i] + (i % 2 == 1 ? 12 : 0));
                return open.Distinct().OrderBy(p => p).ToList();
            }
            case ChordVoicingStyle.Bass:
                return [36 + bass, .. voiced];
        }
        // A slash chord's bass note goes just below the voicing.
        if (chord.Bass >= 0 && chord.Bass != chord.Root)
        {
            int lowest = voiced.Min();
            // Steps down from the lowest note to the bass pitch class: lowest 60 with bass E (4)
            // gives 52, and a zero distance takes a full octave instead.
            int wrapped = lowest - ((lowest - chord.Bass) % 12 + 12) % 12;
            if (wrapped == lowest) wrapped -= 12;
            return [wrapped, .. voiced];
        }
        return voiced;
    }

    /// <summary>The close voicing, over every inversion and octave that stays within
    /// MIDI 48–84, nearest to the previous chord (or to the center when there is none).</summary>
    static List<int> Close(List<int> tones, List<int>? previous)
    {
        List<int>? best = null;
        double bestCost = double.MaxValue;
        for (int root = 0; root < tones.Count; root++)
        foreach (int octave in (int[])[3, 4, 5])
        {
            var voiced = new List<int>();
            int prev = -1;
            foreach (int pc in Enumerable.Range(0, tones.Count).Select(i => tones[(root + i) % tones.Count]))
            {
                // Octaves 3, 4 and 5 start at 48, 60 and 72; each later tone rises by octaves
                // until it is above the one before.
                int midi = 12 * (octave + 1) + pc;
                while (midi <= prev) midi += 12;
                voiced.Add(midi);
                prev = midi;
            }
            if (voiced[0] < 48 || voiced[^1] > 84) continue;
            // With no previous chord, C major scores 0.33 for [60, 64, 67] against about 3.68 for
            // [64, 67, 72], so root position at 60 wins; the strict < keeps the first of equal
            // costs.
            double cost = previous is { Count: > 0 }
                ? voiced.Sum(p => previous.Min(q => Math.Abs(p - q))) + 0.1 * Math.Abs(voiced.Average() - Center)
                : Math.Abs(voiced.Average() - Center) + 0.01 * root;   // tie-break: root position
            if (cost < bestCost)
            {
                bestCost = cost;
                best = voiced;
            }
        }
        return best ?? tones.Select(pc => 60 + pc).ToList();
    }
}
