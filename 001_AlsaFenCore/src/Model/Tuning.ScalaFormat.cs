using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace AlsaFen.Core.Model;

/*
 * THE SCALA TUNING FORMAT
 *
 * A musical scale is stored on disk in the Scala format: an ASCII file whose
 * lines beginning with "!" are comments, the first other line is the scale's
 * one-line description, the next is the number of notes, and then one line
 * per note with its pitch above the root — either a ratio (3/2, 2/1, 9/5, …)
 * or a value in cents (700.0, 1200.0, …). The LAST note defines the scale
 * period (the octave, or whatever "repeat" the tuning has); the root, 1/1,
 * is implicit.
 *
 * A .kbm KEYBOARD MAPPING then decides which keys sound, which degree each
 * key plays, which key is the reference, the reference frequency in Hz, and
 * which scale degree the formal octave is built from.
 *
 * `Tuning` below turns a `ScalaScale` plus an optional `ScalaKeyboard` into
 * the 128 pitches of the keyboard.
 */

/// <summary>
/// A musical scale in the Scala tuning format: a name and the pitch of each of
/// its degrees measured, in cents, ABOVE its own 1/1 (which is not stored).
/// The last degree's pitch is the period — what it means for a scale to repeat.
/// </summary>
/// <remarks>
/// <see cref="Cents"/> may hold more than Scala's canonical 1–127 notes: up to
/// 1024 notes are accepted.
/// </remarks>
public sealed record ScalaScale(string Description, ImmutableArray<double> Cents)
{
    /// <summary>The number of notes the scale listed.</summary>
    public int Count => Cents.Length;

    /// <summary>How far above the 1/1 the scale is when it repeats — 1200 for an ordinary octave scale.</summary>
    public double Period => Cents[^1];

    /// <summary>The pitch, in cents above 1/1, of a degree of the scale (degree <see cref="Count"/> = the period).</summary>
    public double DegreeCents(int degree)
    {
        // Floor, not truncation, so negative degrees land in the octave below: with 12 notes,
        // degree −1 gives octave −1 and step 11, i.e. Cents[10] − Period.
        int octave = (int)Math.Floor((double)degree / Count);
        int step = degree - octave * Count;
        // Step 0 is the implicit 1/1 of that octave, so Cents[step − 1] is never read with step 0.
        return octave * Period + (step == 0 ? 0 : Cents[step - 1]);
    }

    /// <summary>Parses a Scala .scl file. Ratios and cents, and the "!"-comments, are accepted.</summary>
    public static ScalaScale Parse(string text)
    {
        List<string> lines = Lines(text).ToList();
        if (lines.Count < 2)
            throw new ScalaFormatException("A Scala scale needs a description line and a note count.");

        string description = lines[0].Trim();
        if (!int.TryParse(FirstToken(lines[1]), NumberStyles.Integer, CultureInfo.InvariantCulture, out int noteCount) ||
            noteCount < 1 || noteCount > 1024)
            throw new ScalaFormatException("The note count of a Scala scale must be 1…1024.");
        // Blank lines count as notes here because only "!" lines are removed; a blank note line
        // then fails in ParsePitch.
        if (lines.Count < 2 + noteCount)
            throw new ScalaFormatException($"The scale lists {lines.Count - 2} of its {noteCount} notes.");

        ImmutableArray<double>.Builder cents = ImmutableArray.CreateBuilder<double>(noteCount);
        for (int i = 0; i < noteCount; i++)
            cents.Add(ParsePitch(FirstToken(lines[2 + i]), i + 1));
        // The period divides every key's position and scales each turn, so a zero or negative
        // period would fold the keyboard back on itself.
        if (cents[^1] <= 0)
            throw new ScalaFormatException("The last note of a scale (its period) must be above 1/1.");
        return new ScalaScale(description, cents.MoveToImmutable());
    }

    static double ParsePitch(string token, int line)
    {
        // A dot marks cents, so "2." is 1200 cents only if written as a cents value; a bare "2" is
        // the ratio 2/1, also 1200 cents.
        if (token.Contains('.'))
        {
            // a cents value
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value) &&
                Math.Abs(value) < 1_000_000)
                return value;
        }
        else
        {
            // a ratio, optionally with the denominator omitted ("3" means 3/1)
            string[] parts = token.Split('/');
            // NumberStyles.None allows only digits, so signs, spaces and exponents are refused,
            // and a third "/" part fails the length test.
            if (parts.Length is 1 or 2 && decimal.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out decimal n))
            {
                // A present but unparsable denominator becomes 0 and is rejected by the check
                // below, like a zero denominator.
                decimal d = parts.Length == 1 ? 1 : decimal.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out decimal dd) ? dd : 0;
                if (n > 0 && d > 0)
                    return 1200 * Math.Log2((double)n / (double)d);
            }
        }
        throw new ScalaFormatException($"Note {line} of the scale is not a ratio or a cents value: “{token}”.");
    }

    // The pieces of a Scala file, for `ScalaKeyboard` to share: comments removed,
    // line endings normalized (.scl files are ASCII with CRLF line endings, or not).
    internal static IEnumerable<string> Lines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Where(l => !l.StartsWith('!'));

    // The first whitespace-separated token of a line (a Scala line may follow its
    // value with a comment of its own).
    internal static string FirstToken(string line) =>
        line.Trim().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    /// <summary>Writes a scale as a Scala .scl. The description must be a single line.</summary>
    public static string Write(string description, IEnumerable<double> cents)
    {
        List<double> pitches = cents.ToList();
        StringBuilder builder = new();
        // The description is written twice: once as a "!" comment, then as the description line a
        // reader takes as the first non-comment line.
        builder.Append("! ").Append(description).Append('\n')
            .Append(description).Append('\n')
            .Append(pitches.Count.ToString(CultureInfo.InvariantCulture)).Append("\n!\n");
        foreach (double cent in pitches)
            builder.Append(cent.ToString("0.0#########", CultureInfo.InvariantCulture)).Append('\n');
        return builder.ToString();
    }
}

/// <summary>
/// A Scala keyboard mapping (.kbm): which MIDI keys sound, which key is the 1/1,
/// at what frequency, and which scale degree the formal octave is built from.
/// </summary>
/// <param name="Map">The scale degree of each key of the mapping, counted from <see cref="Middle"/>; <c>null</c> = unmapped ("x").</param>
public sealed record ScalaKeyboard(
    int MapSize, int First, int Last, int Middle, int Reference, double Frequency, int FormalOctave,
    ImmutableArray<int?> Map)
{
    /// <summary>Parses a Scala .kbm file.</summary>
    public static ScalaKeyboard Parse(string text)
    {
        // Blank lines are dropped and each line is cut to its first token, so a trailing comment
        // on a header value is ignored.
        List<string> lines = ScalaScale.Lines(text).Where(l => l.Trim().Length > 0).Select(ScalaScale.FirstToken).ToList();
        if (lines.Count < 7)
            throw new ScalaFormatException("A Scala keyboard mapping needs seven header lines.");

        int field(int i, int min, int max, string what)
        {
            if (!int.TryParse(lines[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) || v < min || v > max)
                throw new ScalaFormatException($"The {what} of the keyboard mapping must be {min}…{max}.");
            return v;
        }

        int size = field(0, 0, 128, "map size");
        int first = field(1, 0, 127, "first key");
        // The last key may not precede the first key.
        int last = field(2, first, 127, "last key");
        int middle = field(3, 0, 127, "middle key");
        int reference = field(4, 0, 127, "reference key");
        if (!double.TryParse(lines[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double frequency) ||
            !double.IsFinite(frequency) || frequency is < 1 or > 20_000)
            throw new ScalaFormatException("The reference frequency of the keyboard mapping must be 1…20000 Hz.");
        // Degree 0 means the scale's own period.
        int octave = field(6, 0, 1024, "formal octave degree");

        ImmutableArray<int?>.Builder map = ImmutableArray.CreateBuilder<int?>(size);
        for (int i = 0; i < size; i++)
        {
            // Map entries missing from the end of the file are treated as unmapped rather than an
            // error.
            string entry = 7 + i < lines.Count ? lines[7 + i] : "x";
            map.Add(entry is "x" or "X" ? null
                : int.TryParse(entry, NumberStyles.Integer, CultureInfo.InvariantCulture, out int d) && d >= 0 ? d
                : throw new ScalaFormatException($"Entry {i + 1} of the keyboard mapping is not a degree or x: “{entry}”."));
        }
        return new ScalaKeyboard(size, first, last, middle, reference, frequency, octave, map.MoveToImmutable());
    }
}

/// <summary>The pitch of one key of a tuning, together with the scale degree it comes from.</summary>
public readonly record struct TunedKey(int Key, double Pitch, int Degree, bool Mapped)
{
    /// <summary>How far the pitch is from the nearest 12-edo semitone, in cents.</summary>
    public double Cents => (Pitch - Math.Round(Pitch)) * 100;

    /// <summary>How far the key is from its own 12-edo semitone, as a signed number of cents.</summary>
    public double CentsFromKey => (Pitch - Key) * 100;
}

/// <summary>
/// The 128 pitches a tuning assigns to the keyboard's keys.
/// Pitches are in semitones on the keyboard's own scale: key 60 is middle C in
/// 12-edo.
/// </summary>
public static class Tuning
{
    /// <summary>The 128 pitches of a tuning in semitones (for rendering and MPE bends); <c>null</c> when no tuning is given.</summary>
    public static double[]? Pitches(TuningModel? tuning, int root) =>
        tuning is null ? null : Keys(tuning, root).Select(k => k.Pitch).ToArray();

    /// <summary>The 128 keys of a tuning.</summary>
    public static TunedKey[] Keys(TuningModel? tuning, int root)
    {
        if (tuning is null)
            return Enumerable.Range(0, 128).Select(k => new TunedKey(k, k, ((k % 12) + 12) % 12, true)).ToArray();

        ScalaScale scale = ScalaScale.Parse(tuning.Scale);
        ScalaKeyboard? keyboard = tuning.Keyboard is { } text ? ScalaKeyboard.Parse(text) : null;
        // Concert pitch as a semitone offset from 440 Hz, clamped to the range Validate accepts;
        // e.g. 432 Hz gives about −0.32.
        double concert = 12 * Math.Log2(Math.Clamp(tuning.ConcertA, 380, 500) / 440);
        // The root is clamped to 0…11, so without a mapping the 1/1 sits on a key from 60 to 71.
        int middle = keyboard?.Middle ?? 60 + Math.Clamp(root, 0, 11);
        // The formal octave may be any degree of the scale; without a mapping
        // (or with degree 0) it is the scale's own period.
        double octaveCents = keyboard is null
            ? scale.Period
            : scale.DegreeCents(keyboard.FormalOctave == 0 ? scale.Count : keyboard.FormalOctave);

        double anchor, keyPitch;
        if (keyboard is null)
        {
            // With no mapping every key sounds the next degree of the scale
            // (wrapping at the period), and the middle key sounds the 1/1.
            anchor = middle + concert;
            keyPitch = 0;
        }
        else
        {
            // The mapping's reference frequency replaces ConcertA entirely; e.g. 261.63 Hz gives
            // 69 + 12·log2(261.63/440) ≈ 60.0.
            anchor = 69 + 12 * Math.Log2(keyboard.Frequency / 440);
            (double cents, _, bool mapped) = Position(keyboard.Reference);
            // If the reference key is unmapped or outside First…Last, its offset is taken as 0, so
            // the 1/1 of the middle key sits at the reference frequency instead.
            keyPitch = double.IsNaN(cents) ? 0 : cents;
        }

        TunedKey[] keys = new TunedKey[128];
        for (int key = 0; key < 128; key++)
        {
            (double cents, int degree, bool mapped) = Position(key);
            // An unmapped key (NaN) sounds its plain 12-edo pitch shifted only by concert pitch; a
            // mapped key is placed relative to the reference key, so the reference key itself
            // lands exactly on the anchor frequency.
            double pitch = double.IsNaN(cents) ? key + concert : anchor + (cents - keyPitch) / 100;
            // Clamping keeps extreme scales or frequencies from producing unbounded pitches.
            keys[key] = new TunedKey(key, Math.Clamp(pitch, -128, 256), degree, mapped);
        }
        return keys;

        // The pitch, in cents above the 1/1, of a key counted from the middle key:
        // the slot is the key's position MODULO the map, and every whole turn of
        // the map adds one formal octave.
        (double Cents, int Degree, bool Mapped) Position(int key)
        {
            int roll = key - middle;
            if (keyboard is null || keyboard.MapSize == 0)
            {
                // Without a map, key offsets wrap every Count keys and each wrap adds octaveCents,
                // which for no keyboard is the period.
                int degree = ((roll % scale.Count) + scale.Count) % scale.Count;
                return (Math.Floor((double)roll / scale.Count) * octaveCents + scale.DegreeCents(degree), degree, true);
            }
            // Double modulo keeps the slot in 0…MapSize−1 for keys below the middle key; e.g. roll
            // −1 with MapSize 12 gives slot 11 and turn −1.
            int slot = ((roll % keyboard.MapSize) + keyboard.MapSize) % keyboard.MapSize;
            int turn = (int)Math.Floor((double)roll / keyboard.MapSize);
            int? mapped = keyboard.Map[slot];
            // an unmapped key (or one outside the keyboard mapping's range) falls
            // back to plain equal temperament; a LARGE mapped degree is honoured
            return mapped is int d && key >= keyboard.First && key <= keyboard.Last
                ? (turn * octaveCents + scale.DegreeCents(d), ((d % scale.Count) + scale.Count) % scale.Count, true)
                : (double.NaN, -1, false);
        }
    }

    /// <summary>The number of degrees in a tuning's scale — 12 when there is no tuning. Snapping moves by these steps.</summary>
    public static int DegreeCount(TuningModel? tuning)
    {
        if (tuning is null) return 12;
        // A scale that cannot be parsed counts as 12 degrees, so snapping still works on a bad
        // tuning.
        try { return ScalaScale.Parse(tuning.Scale).Count; }
        catch (ScalaFormatException) { return 12; }
    }


    static string Invariant(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Validates a tuning — the scale and keyboard mapping must parse, the mapping must map
    /// at least one key, there must be a concert pitch and a name — so that a bad edit is rejected.
    /// </summary>
    public static TuningModel Validate(TuningModel tuning)
    {
        ScalaScale.Parse(tuning.Scale);
        if (tuning.Keyboard is { } map)
        {
            ScalaKeyboard mapping = ScalaKeyboard.Parse(map);
            // An empty map (size 0) is allowed, since Keys then maps every key straight through
            // the scale.
            if (mapping.MapSize > 0 && mapping.Map.All(d => d is null))
                throw new ScalaFormatException("The keyboard mapping leaves every key unmapped.");
        }
        if (!double.IsFinite(tuning.ConcertA) || tuning.ConcertA is < 380 or > 500)
            throw new ArgumentException($"Concert pitch must be {380.0}…{500.0} Hz.");
        if (string.IsNullOrWhiteSpace(tuning.Name))
            throw new ArgumentException("A tuning needs a name.");
        return tuning;
    }

    /// <summary>
    /// Builds the tuning of N equal divisions of an interval — 13-TET, 17-TET,
    /// 22-TET and so on. `period` is in cents (1200 for an ordinary octave) and
    /// the notes are the <c>i</c>-th equal divisions of it for i = 1…N; the 1/1
    /// is implicit.
    /// </summary>
    public static TuningModel EqualTemperament(int steps, double period = 1200) =>
        (steps is >= 1 and <= 1024)
            ? new(period == 1200 ? $"{steps}-TET" : $"{steps}-ED {Invariant(period)}¢",
                ScalaScale.Write(
                    $"{steps} equal divisions of {(period == 1200 ? "the octave" : Invariant(period) + " cents")}",
                    Enumerable.Range(1, steps).Select(i => period * i / steps)),
                null, 440)
            : throw new ArgumentOutOfRangeException(nameof(steps));
}
