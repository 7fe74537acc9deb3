using System.Globalization;
using System.Text;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Music;

/// <summary>One note of text, in the project's own terms: where the bar and beat put it.</summary>
public readonly record struct TextNote(int Pitch, double Start, double Duration,
    int Velocity = 100, double Chance = 1);

/// <summary>
/// The item a note of text could not be read from. A call can carry many items,
/// and only the one that is wrong is named, with its line and column.
/// </summary>
public sealed class NoteTextException(int item, int line, int column, string token, string problem)
    : FormatException($"note {item} (line {line}, column {column}, {token}): {problem}")
{
    /// <summary>The item's place in the call; the first item is 1 (lines that hold no item are not counted).</summary>
    public int Item { get; } = item;

    /// <summary>The line of the whole text (returns included), 1 for the first one.</summary>
    public int Line { get; } = line;

    /// <summary>The column of this token's first character on that line, 1 for the first one.</summary>
    public int Column { get; } = column;

    /// <summary>The offending token exactly as written.</summary>
    public string Token { get; } = token;

    /// <summary>What is wrong with it, in words.</summary>
    public string Problem { get; } = problem;
}

/// <summary>
/// Notes written as lines of text, the way a person or a model writes them, in the
/// grid the project is in: <c>&lt;bar&gt;|&lt;beat&gt; &lt;notes&gt; [&lt;length&gt;] [v&lt;velocity&gt;] [p&lt;chance&gt;]</c>,
/// e.g. <c>1|1 C3 1</c>, <c>2|1 C3 .5</c>, <c>3-6|1,3 C3,Eb3,G3 2</c> or <c>5|2.5 F3 1/3 v90</c>.
/// Items are separated by lines or <c>;</c>, and <c>//</c> starts a comment.
/// Bars and beats count from 1. A range (<c>3-6</c>) is every bar from the first
/// to the last; a list of beats (<c>1,3</c>) is several beats in those bars.
/// Notes are joined with commas and give a chord. The length is in quarter notes.
/// </summary>
public static class NoteText
{
    public const int MaxNotes = 20000;
    private const int MaxBar = 100_000;
    private const double MaxLength = 100_000;

    /// <summary>Parses several items into notes, in the signature's own grid.</summary>
    public static IReadOnlyList<TextNote> Parse(string text, TimeSignature signature)
    {
        // Every item appends to this one list, so MaxNotes counts across the whole call.
        var notes = new List<TextNote>();
        // The length, the velocity and the chance carry from one item to the next,
        // so they need to be written only when they change.
        double length = 1;
        // These defaults, 1 quarter, velocity 100 and chance 1, must match the ones Format starts
        // from. Otherwise text written by Format would read back with other values.
        double chance = 1;
        var velocity = 100;
        var line = 1;
        var lineStart = 0;
        var item = 0;
        // Using <= lets the last segment be read even when the text has no trailing separator. An
        // empty text gives an empty list.
        for (var start = 0; start <= text.Length;)
        {
            var end = start;
            while (end < text.Length && text[end] != '\n' && text[end] != ';') end++;
            var body = text[start..end];
            var comment = body.IndexOf("//", StringComparison.Ordinal);
            // A comment runs to the end of its line. So end is pushed past any ';' inside it, and
            // that ';' does not start a new item.
            if (comment >= 0)
            {
                while (end < text.Length && text[end] != '\n') end++;
                body = body[..comment];
            }
            // Blank and comment-only segments are skipped and do not advance the item count.
            if (!string.IsNullOrWhiteSpace(body))
            {
                item++;
                ParseItem(body, item, line, start - lineStart + 1, signature, notes, ref length, ref velocity, ref chance);
            }
            // Only a newline advances the line. Items split by ';' share a line, and their column
            // comes from lineStart.
            if (end < text.Length && text[end] == '\n')
            {
                line++;
                lineStart = end + 1;
            }
            // This skips the separator. At the end of the text, start becomes text.Length + 1 and
            // the loop stops.
            start = end + 1;
        }
        return notes;
    }

    private static void ParseItem(string body, int item, int line, int column,
        TimeSignature signature, List<TextNote> notes,
        ref double length, ref int velocity, ref double chance)
    {
        Exception Bad((string Text, int Column) at, string problem) =>
            new NoteTextException(item, line, at.Column, at.Text, problem);

        var tokens = Tokens(body, column);
        var position = tokens[0];
        // A lone token reports its own position. A body that is not blank always has at least one
        // token.
        if (tokens.Count < 2) throw Bad(position, "expected 'bar|beat pitch', such as 1|1 C3.");
        var (bars, beats) = ParsePositions(position.Text, signature, problem => Bad(position, problem));

        // Pitches are split before they are parsed, because commas make a chord and do not start a number.
        var pitch = tokens[1];
        var pitches = new List<int>();
        foreach (var part in pitch.Text.Split(','))
        {
            if (!TryParsePitch(part, out var note))
                throw Bad(pitch, $"unknown pitch '{part}': use a name such as C3, F#2 or Bb1, or a MIDI number 0-127; join the notes of a chord with commas.");
            pitches.Add(note);
        }

        // A token given twice in one item is refused. Without this, a second length would
        // overwrite the first without notice.
        var lengthGiven = false;
        var velocityGiven = false;
        var chanceGiven = false;
        foreach (var extra in tokens.Skip(2))
            if (extra.Text is [var kind, ..] && (kind == 'V' || kind == 'v'))
            {
                if (velocityGiven) throw Bad(extra, "the velocity is given twice.");
                if (!int.TryParse(extra.Text.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var given) || given is < 1 or > 127)
                    throw Bad(extra, "velocity is v1 to v127.");
                velocity = given;
                velocityGiven = true;
            }
            else if (extra.Text is [var kind2, ..] && (kind2 == 'P' || kind2 == 'p'))
            {
                if (chanceGiven) throw Bad(extra, "the chance is given twice.");
                if (!TryNumber(extra.Text[1..], out var given) || given is < 0 or > 1)
                    throw Bad(extra, "chance is p0 to p1.");
                chance = given;
                chanceGiven = true;
            }
            else
            {
                if (lengthGiven) throw Bad(extra, "the length is given twice; an item has one position, pitches and one length.");
                if (!TryFraction(extra.Text, out var given))
                    throw Bad(extra, "expected a length in quarter notes (0.25, 1/3), vVelocity or pChance; the notes of a chord are joined with commas.");
                // The lower limit is a 1/128 quarter note. Zero and negative lengths cannot pass.
                if (given is < 1.0 / 128 or > MaxLength)
                    throw Bad(extra, $"a length is {1.0 / 128} to {MaxLength} quarter notes.");
                length = given;
                lengthGiven = true;
            }

        // This is multiplied in long, because a bar range times beats times pitches can overflow
        // int before the limit check.
        var count = (long)bars.Count * beats.Count * pitches.Count;
        // The check runs before any note is added, so a call that is too large adds none of this
        // item's notes.
        if (notes.Count + count > MaxNotes)
            throw Bad(position, $"more than {MaxNotes} notes in one call; send the rest in another.");
        foreach (var bar in bars)
            foreach (var beat in beats)
                foreach (var note in pitches)
                    notes.Add(new(note, ToBeats(bar, beat, signature), length, velocity, chance));
    }

    // Tokens split on whitespace, carrying their column from the start of the line, so a
    // whole call can be rejected by naming the one place where the text went wrong.
    private static List<(string Text, int Column)> Tokens(string body, int column)
    {
        var tokens = new List<(string, int)>();
        for (var i = 0; i < body.Length;)
        {
            if (char.IsWhiteSpace(body[i])) { i++; continue; }
            var start = i;
            while (i < body.Length && !char.IsWhiteSpace(body[i])) i++;
            // The column is 1-based on the whole line, so a token after a ';' still points at its
            // place in the line.
            tokens.Add((body[start..i], column + start));
        }
        return tokens;
    }

    private static (List<int> Bars, List<double> Beats) ParsePositions(string text,
        TimeSignature signature, Func<string, Exception> mistake)
    {
        var slash = text.IndexOf('|');
        // The bar and the beat must both be non-empty around the '|'.
        if (slash <= 0 || slash == text.Length - 1)
            throw mistake("expected a position 'bar|beat', such as 1|1 or 3-6|1,3.");
        var barText = text[..slash];
        var beatText = text[(slash + 1)..];

        var first = barText;
        var last = barText;
        var dash = barText.IndexOf('-');
        if (dash >= 0)
        {
            last = barText[(dash + 1)..];
            first = barText[..dash];
        }
        // NumberStyles.None refuses signs, spaces and decimals. A bar is therefore a plain
        // positive whole number.
        if (!int.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out var begin)
            || !int.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out var end)
            || begin < 1 || end < begin || end > MaxBar)
            throw mistake($"a bar is a number from 1 to {MaxBar}, or a range such as 3-6.");
        var bars = new List<int>();
        // The range size is checked before the list is built, so a range like 1-100000 never
        // allocates that many entries.
        if (end - begin + 1 > MaxNotes)
            // A range longer than a call may hold is refused before it is spelled out.
            throw mistake($"more than {MaxNotes} notes in one call; send the rest in another.");
        for (var bar = begin; bar <= end; bar++) bars.Add(bar);

        var beats = new List<double>();
        foreach (var part in beatText.Split(','))
        {
            if (!TryBeat(part, out var beat))
                throw mistake($"unknown beat '{part}': use 1, 2.5 or 2+1/3.");
            // Beats are counted in the signature's own unit. A beat from 1 up to just below
            // Numerator + 1 is allowed, so 4.75 fits in 4/4 but 5 does not.
            if (beat < 1 || beat >= signature.Numerator + 1)
                throw mistake(
                    $"beat {part} does not fit a bar of {signature}: it counts from 1 to below {signature.Numerator + 1}.");
            beats.Add(beat);
        }
        return (bars, beats);
    }

    private static double ToBeats(int bar, double beat, TimeSignature signature) =>
        (bar - 1) * signature.BeatsPerBar + (beat - 1) * 4.0 / signature.Denominator;

    /// <summary>A single position, such as <c>5|1.5</c>, as a count of quarter notes.</summary>
    public static double ParsePosition(string text, TimeSignature signature)
    {
        var (bars, beats) = ParsePositions(text, signature, problem => new FormatException(problem));
        // A range or a list of beats is refused here, because only one position can be returned.
        if (bars.Count != 1 || beats.Count != 1)
            throw new FormatException("expected one position 'bar|beat', such as 5|1.");
        return ToBeats(bars[0], beats[0], signature);
    }

    /// <summary>A position written as bar and beat: <c>5|1</c>, <c>6|3.5</c>.</summary>
    public static string FormatPosition(double quarters, TimeSignature signature)
    {
        // Despite its name, this counts beats of the signature's unit. In 4/4, 6 quarters give 6.
        var sixteenths = quarters * signature.Denominator / 4;
        // The epsilon keeps a value like 3.9999999 from dropping a bar. For example, 6 units in
        // 4/4 gives bar index 1 and beat 3, written as "2|3".
        var bar = (long)Math.Floor(sixteenths / signature.Numerator + 1e-9);
        var beat = Math.Round(sixteenths - bar * signature.Numerator + 1, 6);
        // A beat that rounding pushed just below 1 is shown as 1.
        return $"{bar + 1}|{Number(Math.Max(1, beat))}";
    }

    /// <summary>The same notes as text, one line per position and length, notes joined with commas.</summary>
    public static string Format(IEnumerable<TextNote> notes, TimeSignature signature)
    {
        var text = new StringBuilder();
        double length = 1;
        double chance = 1;
        var velocity = 100;
        // Notes that match in start, length, velocity and chance become one chord line. The
        // pitches are listed low to high.
        var groups = notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch)
            .GroupBy(n => (n.Start, n.Duration, n.Velocity, n.Chance));
        foreach (var group in groups)
        {
            if (text.Length > 0) text.Append('\n');
            text.Append(FormatPosition(group.Key.Start, signature)).Append(' ')
                .AppendJoin(',', group.Select(n => NoteModel.Name(n.Pitch)));
            // The length, the velocity and the chance carry, the way they do when they are typed,
            // so a score that is all a quarter note at one velocity says it once.
            if (group.Key.Duration != length) text.Append(' ').Append(Number(length = group.Key.Duration));
            if (group.Key.Velocity != velocity) text.Append(" v").Append((velocity = group.Key.Velocity).ToString(CultureInfo.InvariantCulture));
            if (group.Key.Chance != chance) text.Append(" p").Append(Number(chance = group.Key.Chance));
        }
        return text.ToString();
    }

    /// <summary>
    /// Up to six decimals are written, with trailing zeros dropped. So 0.5 prints as "0.5" and 1
    /// prints as "1".
    /// </summary>
    private static string Number(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>A MIDI number (<c>60</c>) or a note name, with middle C as C3 (<c>C3</c>).</summary>
    public static bool TryParsePitch(string text, out int pitch)
    {
        pitch = 0;
        if (text.Length == 0) return false;
        // A leading digit means a MIDI number. Names are never read as numbers.
        if (char.IsDigit(text[0]))
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out pitch)
                && NoteModel.IsValidPitch(pitch);
        if (!TryPitchClass(text, out var step, out var used)
            || !int.TryParse(text.AsSpan(used), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var octave)
            || octave is < -2 or > 8)
            return false;
        // Middle C is C3, so (3 + 2) × 12 + 0 gives 60. Octave -2 is the lowest, down to MIDI 0.
        pitch = (octave + 2) * 12 + step;
        return NoteModel.IsValidPitch(pitch);
    }

    /// <summary>A key name such as <c>Bb</c> or <c>F#</c>, the letter in either case.</summary>
    public static bool TryParseKey(string text, out int pitchClass)
    {
        var read = TryPitchClass(text, out pitchClass, out var used) && used == text.Length;
        // A flat on C gives -1. This wraps it to 11, so Cb is read as B.
        pitchClass = (pitchClass + 12) % 12;
        return read;
    }

    /// <summary>Letter, then <c>#</c> or <c>b</c>, returning the pitch class and how much of the text was the name.</summary>
    private static bool TryPitchClass(string text, out int pitchClass, out int used)
    {
        pitchClass = 0;
        used = 0;
        if (text.Length == 0) return false;
        // The spaces hold the places of sharps, so the index of a letter is its semitone.
        const string names = "C D EF G A B";
        var step = names.IndexOf(char.ToUpperInvariant(text[0]));
        // A miss, or a hit on one of the space positions, is not a letter name.
        if (step is < 0 or 1 or 3 or 6 or 8 or 10) return false;
        used = 1;
        // Only a lowercase 'b' is a flat. An uppercase B after the letter is not read as a flat.
        if (text.Length > 1 && text[1] is '#' or 'b')
        {
            step += text[1] == '#' ? 1 : -1;
            used = 2;
        }
        pitchClass = step;
        return true;
    }

    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value);

    // 1/3 is a third of a quarter note; a bare number is quarters.
    private static bool TryFraction(string text, out double value)
    {
        var slash = text.IndexOf('/');
        if (slash < 0) return TryNumber(text, out value);
        value = 0;
        // A zero divisor is refused, so a length is never infinite.
        return TryNumber(text[..slash], out var top) && TryNumber(text[(slash + 1)..], out var bottom)
            && bottom != 0 && (value = top / bottom) >= 0;
    }

    // A beat is 2 or 2.5, or a whole number with a fraction of one: 2+1/3.
    private static bool TryBeat(string text, out double value)
    {
        var plus = text.IndexOf('+');
        if (plus < 0) return TryNumber(text, out value);
        value = 0;
        // 2+1/3 becomes 2.333…, a third of the way from beat 2 to beat 3.
        return TryNumber(text[..plus], out var whole) && TryFraction(text[(plus + 1)..], out var part)
            && (value = whole + part) >= 0;
    }
}
