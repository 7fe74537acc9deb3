/*
 * Converts between chord chart text and chord data. TryParse reads a root note name, a quality
 * suffix matched against Spellings, and an optional slash bass. Format writes the text back out
 * through NoteName and Suffix. QualityOf searches the Intervals lists to name a set of offsets.
 * Pitch classes are 0–11 with C as 0, and a bass of -1 means none.
 */
namespace AlsaFen.Core.Model;

/// <summary>Chord chart symbols: parsing, formatting, and the note sets they spell.</summary>
public static class ChordSymbol
{
    /// <summary>
    /// Semitone offsets above the root, lowest first; ninths are written as 14, and Major or any
    /// unlisted quality falls to [0, 4, 7].
    /// </summary>
    public static int[] Intervals(ChordQuality quality) => quality switch
    {
        ChordQuality.Minor => [0, 3, 7],
        ChordQuality.Diminished => [0, 3, 6],
        ChordQuality.Augmented => [0, 4, 8],
        ChordQuality.Sus2 => [0, 2, 7],
        ChordQuality.Sus4 => [0, 5, 7],
        ChordQuality.Major7 => [0, 4, 7, 11],
        ChordQuality.Minor7 => [0, 3, 7, 10],
        ChordQuality.Dominant7 => [0, 4, 7, 10],
        ChordQuality.HalfDiminished7 => [0, 3, 6, 10],
        ChordQuality.Diminished7 => [0, 3, 6, 9],
        ChordQuality.Major6 => [0, 4, 7, 9],
        ChordQuality.Minor6 => [0, 3, 7, 9],
        ChordQuality.Add9 => [0, 4, 7, 14],
        ChordQuality.Dominant9 => [0, 4, 7, 10, 14],
        ChordQuality.Major9 => [0, 4, 7, 11, 14],
        ChordQuality.Minor9 => [0, 3, 7, 10, 14],
        _ => [0, 4, 7],
    };

    /// <summary>The chart suffix written after the root for a quality.</summary>
    public static string Suffix(ChordQuality quality) => quality switch
    {
        ChordQuality.Minor => "m",
        ChordQuality.Diminished => "dim",
        ChordQuality.Augmented => "aug",
        ChordQuality.Sus2 => "sus2",
        ChordQuality.Sus4 => "sus4",
        ChordQuality.Major7 => "maj7",
        ChordQuality.Minor7 => "m7",
        ChordQuality.Dominant7 => "7",
        ChordQuality.HalfDiminished7 => "m7b5",
        ChordQuality.Diminished7 => "dim7",
        ChordQuality.Major6 => "6",
        ChordQuality.Minor6 => "m6",
        ChordQuality.Add9 => "add9",
        ChordQuality.Dominant9 => "9",
        ChordQuality.Major9 => "maj9",
        ChordQuality.Minor9 => "m9",
        _ => "",
    };

    static readonly string[] Sharps = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
    static readonly string[] Flats = ["C", "Db", "D", "Eb", "E", "F", "Gb", "G", "Ab", "A", "Bb", "B"];

    /// <summary>
    /// Any integer is folded into 0–11 first, so -1 names B and 13 names C# (or Db with flats).
    /// </summary>
    public static string NoteName(int pitchClass, bool flats = false) =>
        (flats ? Flats : Sharps)[((pitchClass % 12) + 12) % 12];

    /// <summary>
    /// The slash part appears only for a bass that differs from the root: Format(0, Minor7, 4)
    /// gives "Cm7/E", while a bass of -1 or 0 gives just "Cm7".
    /// </summary>
    public static string Format(int root, ChordQuality quality, int bass = -1, bool flats = false) =>
        NoteName(root, flats) + Suffix(quality) + (bass >= 0 && bass != root ? $"/{NoteName(bass, flats)}" : "");

    /// <summary>A note name (C, Db, F#…) at index, advanced past it.</summary>
    static bool TryNote(string text, ref int index, out int pitchClass)
    {
        pitchClass = 0;
        if (index >= text.Length) return false;
        char c = char.ToUpperInvariant(text[index]);
        int at = "C D EF G A B".IndexOf(c);   // a letter's position here is its pitch class
        // The string's gaps are spaces, so a space in the text would otherwise match position 1;
        // any other letter is not found.
        if (c == ' ' || at < 0) return false;
        index++;
        pitchClass = at;
        // Sharps raise and flats lower by a semitone; several may follow.
        while (index < text.Length && text[index] is '#' or 'b' or '♭' or '♯')
        {
            pitchClass += text[index] is '#' or '♯' ? 1 : -1;
            index++;
        }
        // Accidentals can step past the octave, as Cb (-1) or B# (12); folding wraps these to 11
        // and 0.
        pitchClass = ((pitchClass % 12) + 12) % 12;
        return true;
    }

    /// <summary>
    /// TryParse takes the first entry equal to the whole suffix; the empty spelling makes a bare
    /// root a major chord.
    /// </summary>
    static readonly (string Text, ChordQuality Quality)[] Spellings =
    [
        ("maj9", ChordQuality.Major9), ("M9", ChordQuality.Major9),
        ("m9", ChordQuality.Minor9), ("min9", ChordQuality.Minor9), ("-9", ChordQuality.Minor9),
        ("9", ChordQuality.Dominant9),
        ("add9", ChordQuality.Add9), ("add2", ChordQuality.Add9),
        ("m7b5", ChordQuality.HalfDiminished7), ("min7b5", ChordQuality.HalfDiminished7), ("ø7", ChordQuality.HalfDiminished7), ("ø", ChordQuality.HalfDiminished7),
        ("dim7", ChordQuality.Diminished7), ("°7", ChordQuality.Diminished7), ("o7", ChordQuality.Diminished7),
        ("maj7", ChordQuality.Major7), ("M7", ChordQuality.Major7), ("Δ7", ChordQuality.Major7), ("Δ", ChordQuality.Major7),
        ("min7", ChordQuality.Minor7), ("m7", ChordQuality.Minor7), ("-7", ChordQuality.Minor7),
        ("7", ChordQuality.Dominant7), ("dom7", ChordQuality.Dominant7),
        ("m6", ChordQuality.Minor6), ("min6", ChordQuality.Minor6),
        ("6", ChordQuality.Major6),
        ("sus2", ChordQuality.Sus2), ("sus4", ChordQuality.Sus4), ("sus", ChordQuality.Sus4),
        ("dim", ChordQuality.Diminished), ("°", ChordQuality.Diminished), ("o", ChordQuality.Diminished),
        ("aug", ChordQuality.Augmented), ("+", ChordQuality.Augmented),
        ("min", ChordQuality.Minor), ("m", ChordQuality.Minor), ("-", ChordQuality.Minor),
        ("maj", ChordQuality.Major), ("M", ChordQuality.Major), ("", ChordQuality.Major),
    ];

    /// <summary>Parses C, Am7, F#dim, Bbmaj7/D… Case-insensitive names, flat-capable;
    /// suffixes match case-insensitively except the forms where "m"/"M" casing matters
    /// (m, M, m7, M7, m9, M9, m6, m7b5). Returns false when the string is no symbol.</summary>
    public static bool TryParse(string symbol, out int root, out ChordQuality quality, out int bass)
    {
        // Tracing "Bbmaj7/D": the root reads B (11) then b (10) with i at 2, the slash is at 6,
        // "maj7" gives Major7 and the bass D gives 2.
        root = 0;
        quality = ChordQuality.Major;
        bass = -1;
        // A null symbol reads as empty and fails, and text over 24 characters is rejected before
        // parsing.
        string s = (symbol ?? "").Trim();
        int i = 0;
        if (s.Length == 0 || s.Length > 24 || !TryNote(s, ref i, out root)) return false;
        int slash = s.IndexOf('/', i);
        string quals = (slash < 0 ? s[i..] : s[i..slash]).Trim();
        if (slash >= 0)
        {
            string b = s[(slash + 1)..].Trim();
            int j = 0;
            // The bass must be a note name with accidentals and nothing after it, so "C/E7" and
            // "C/" fail.
            if (!TryNote(b, ref j, out bass) || j != b.Length) return false;
        }
        foreach (var (spelling, q) in Spellings)
        {
            // These forms compare case-sensitively so "m7" stays minor and "M7" major; all other
            // spellings ignore case, so "MAJ7" or "Dim" also match.
            bool exact = spelling is "M7" or "m7" or "M9" or "m9" or "m6" or "m7b5" or "M" or "m";
            if (exact ? quals == spelling : string.Equals(quals, spelling, StringComparison.OrdinalIgnoreCase))
            {
                quality = q;
                // A bass equal to the root is dropped, so "C/C" parses like "C".
                if (bass == root) bass = -1;
                return true;
            }
        }
        return false;
    }

    /// <summary>Parses or throws — for code that needs the chord, not user input.</summary>
    public static (int root, ChordQuality quality, int bass) Parse(string symbol) =>
        TryParse(symbol, out int root, out var quality, out int bass)
            ? (root, quality, bass)
            : throw new ArgumentException(
                $"Unknown chord symbol “{symbol}”. Use names like C, Am7, F#dim, Bbmaj7 or C/E.");

    /// <summary>The first quality whose intervals match, octaves folded; null when none does.</summary>
    public static ChordQuality? QualityOf(IReadOnlyList<int> intervals)
    {
        // The comparison runs in the enum's value order and the first match wins. Each offset is
        // folded with % 12 and compared element by element in order. So [0, 4, 7, 10] gives
        // Dominant7, while a reordered [0, 7, 4] matches nothing.
        foreach (var quality in Enum.GetValues<ChordQuality>())
            if (Intervals(quality).Select(i => i % 12).SequenceEqual(intervals.Select(i => i % 12)))
                return quality;
        return null;
    }
}
