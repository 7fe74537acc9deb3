using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>The well-known progressions, as scale degrees, and the chord symbols they
/// spell in a key.</summary>
public static class ChordProgressions
{
    /// <summary>
    /// Degrees are 0-based scale steps, so 0 is the tonic and 4 the fifth degree.
    /// </summary>
    public sealed record Preset(string Name, int[] Degrees, bool Sevenths = false);

    public static readonly IReadOnlyList<Preset> Presets = ImmutableArray.Create(
        new Preset("Pop (I–V–vi–IV)", [0, 4, 5, 3]),
        new Preset("Sad Pop (vi–IV–I–V)", [5, 3, 0, 4]),
        new Preset("Fifties (I–vi–IV–V)", [0, 5, 3, 4]),
        new Preset("Jazz (ii–V–I)", [1, 4, 0, 0], Sevenths: true),
        new Preset("Epic (i–VI–III–VII)", [0, 5, 2, 6]),
        new Preset("Minor Loop (i–iv–v–i)", [0, 3, 4, 0]),
        new Preset("Canon (I–V–vi–iii–IV–I–IV–V)", [0, 4, 5, 2, 3, 0, 3, 4]),
        new Preset("Soul (I–iii–IV–iv)", [0, 2, 3, 3]));

    /// <summary>
    /// Matches the full name, the first word ("Pop"), or the name before the parenthesis ("Sad
    /// Pop"), ignoring case; the first preset that matches wins.
    /// </summary>
    public static Preset? Find(string name) => Presets.FirstOrDefault(p =>
        string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(p.Name.Split(' ')[0], name, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(p.Name.Split(" (")[0], name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The scale whose diatonic chords stand in for a scale that has none of its
    /// own: chromatic and major pentatonic harmonize as major, minor pentatonic and
    /// blues as minor.</summary>
    public static MusicalScaleKind HarmonyScale(MusicalScaleKind scale) => scale switch
    {
        MusicalScaleKind.Chromatic or MusicalScaleKind.MajorPentatonic => MusicalScaleKind.Major,
        MusicalScaleKind.MinorPentatonic or MusicalScaleKind.Blues => MusicalScaleKind.Minor,
        _ => scale,
    };

    /// <summary>The diatonic triad or seventh chord on a scale degree: the tones a third
    /// apart in the scale, voiced in root position above the key's root.</summary>
    public static (int root, ChordQuality quality) Diatonic(
        int root, MusicalScaleKind scale, int degree, bool sevenths = false)
    {
        var steps = MusicalScale.Degrees(HarmonyScale(scale));
        int n = steps.Length;
        // Wraps any degree, negatives included, into the scale: −1 in a seven-note scale gives 6.
        degree = ((degree % n) + n) % n;
        // Tones as offsets from the key root, one octave per wrap, stacked in thirds.
        int Tone(int k) => steps[(degree + k) % n] + 12 * ((degree + k) / n);
        int baseTone = Tone(0);
        var intervals = (sevenths ? new[] { 0, 2, 4, 6 } : new[] { 0, 2, 4 }).Select(k => Tone(k) - baseTone).ToArray();
        // When no quality's intervals match, the third decides between minor and major.
        return ((root + baseTone) % 12, ChordSymbol.QualityOf(intervals) ?? (intervals[1] == 3 ? ChordQuality.Minor : ChordQuality.Major));
    }

    static readonly string[] RomanNumerals = ["I", "II", "III", "IV", "V", "VI", "VII"];

    /// <summary>A chord's Roman numeral: lower-case for minor chords, then °, ø7, +.</summary>
    public static string Roman(int degree, ChordQuality quality)
    {
        // Degrees wrap modulo 7, so −1 is VII, even for scales with fewer degrees.
        string numeral = RomanNumerals[((degree % 7) + 7) % 7];
        bool minorish = quality is ChordQuality.Minor or ChordQuality.Minor7 or ChordQuality.Diminished or
            ChordQuality.HalfDiminished7 or ChordQuality.Diminished7 or ChordQuality.Minor6 or ChordQuality.Minor9;
        string roman = minorish ? numeral.ToLowerInvariant() : numeral;
        return roman + quality switch
        {
            ChordQuality.Diminished => "°",
            ChordQuality.HalfDiminished7 => "ø7",
            ChordQuality.Diminished7 => "°7",
            ChordQuality.Augmented => "+",
            ChordQuality.Major7 => "maj7",
            ChordQuality.Minor7 or ChordQuality.Dominant7 => "7",
            _ => "",
        };
    }

    /// <summary>Degrees for a drawn chord-lane row: a preset's degrees cycled to
    /// <paramref name="count"/>, or random ones (tonic-leaning, from per-degree
    /// continuations) without a preset.</summary>
    public static int[] Degrees(Preset? preset, int count, int seed)
    {
        // Keeps the result at 1 to 256 chords, so a count of zero or less still yields one.
        count = Math.Clamp(count, 1, 256);
        if (preset is not null)
            return Enumerable.Range(0, count).Select(i => preset.Degrees[i % preset.Degrees.Length]).ToArray();
        // Any seed of 1 or less starts from the same state; the mixing constants keep nearby seeds
        // from giving nearby sequences.
        uint state = (uint)(Math.Max(1, seed) * unchecked((int)0x9E3779B1) ^ unchecked((int)0x9E3779B9));
        int Next(int max)
        {
            // Xorshift step; it moves a nonzero state only to another nonzero state.
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            return (int)(state % (uint)max);
        }
        // Indexed by the previous degree; every entry stays within 0–6, so a continuation can
        // always be looked up again.
        var continuations = (int[][])[[3, 4, 5, 1, 2], [4, 6, 3], [5, 3, 1], [4, 0, 1, 6], [0, 5, 3], [3, 1, 4, 2], [0, 2, 5]];
        var degrees = new int[count];
        for (int i = 0; i < count; i++)
        {
            // The first chord is always the tonic; later phrase starts are tonic two times in
            // three, otherwise vi.
            if (i % 4 == 0) degrees[i] = i == 0 || Next(3) > 0 ? 0 : 5;   // tonic or vi at phrase starts
            else if (i % 4 == 3) degrees[i] = Next(2) == 0 ? 4 : 3;       // cadence on V or IV
            else { var c = continuations[degrees[i - 1]]; degrees[i] = c[Next(c.Length)]; }
        }
        return degrees;
    }
}
