using System.Globalization;

namespace AlsaFen.Core.Model;

/// <summary>
/// Reads edited values back from the form they are shown in: numbers with a unit suffix,
/// decibels, pan positions, note names and clock times.
/// </summary>
public static class NumericInput
{
    /// <summary>
    /// Every unit an edit may carry, mapped to its dimension and its size in that
    /// dimension's base unit (Hz, s, dB, cents).
    /// </summary>
    private static readonly Dictionary<string, (string Dimension, double Factor)> Units =
        new Dictionary<string, (string, double)>(StringComparer.Ordinal)
        {
            ["hz"] = ("freq", 1), ["гц"] = ("freq", 1),
            ["k"] = ("freq", 1000), ["khz"] = ("freq", 1000), ["к"] = ("freq", 1000), ["кгц"] = ("freq", 1000),
            ["s"] = ("time", 1), ["sec"] = ("time", 1), ["с"] = ("time", 1), ["сек"] = ("time", 1),
            ["ms"] = ("time", 0.001), ["мс"] = ("time", 0.001),
            ["db"] = ("level", 1), ["дб"] = ("level", 1),
            ["%"] = ("percent", 1),
            ["st"] = ("pitch", 100), ["semi"] = ("pitch", 100), ["пт"] = ("pitch", 100),
            ["ct"] = ("pitch", 1), ["cent"] = ("pitch", 1), ["cents"] = ("pitch", 1), ["ц"] = ("pitch", 1),
            ["x"] = ("ratio", 1), ["×"] = ("ratio", 1), [":1"] = ("ratio", 1),
            ["deg"] = ("angle", 1), ["°"] = ("angle", 1),
            ["v"] = ("volt", 1), ["в"] = ("volt", 1),
            ["bpm"] = ("tempo", 1)
        };

    /// <summary>Splits a leading number from the unit text after it, lowercased.</summary>
    private static Parts? Split(string text)
    {
        // The Unicode minus is folded to ASCII so typed or pasted minus signs parse the same way.
        var t = text.Trim().Replace('−', '-');
        var i = 0;
        if (i < t.Length && (t[i] == '-' || t[i] == '+'))
            i += 1;
        var digits = 0;
        var decimals = 0;
        for (; i < t.Length; i++)
        {
            // Only one decimal mark is taken, point or comma; a second one ends the number and
            // starts the unit, so "1.2.3" reads as 1.2 with unit ".3".
            if (char.IsAsciiDigit(t[i]))
                digits++;
            else if ((t[i] == '.' || t[i] == ',') && decimals == 0)
                decimals++;
            else
                break;
        }
        if (digits == 0)
            return null;
        // The comma is swapped for a point and the invariant culture is used, so "1,5" and "1.5"
        // both give 1.5 whatever the machine's culture.
        if (!double.TryParse(t[..i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value))
            return null;
        // The unit is lowercased here, so every key in the unit table has to be lowercase to
        // match.
        var unit = t[i..].Trim().ToLowerInvariant();
        return new Parts(value, unit);
    }

    /// <summary>
    /// The number of a bare edit, or null when there is none or it carries a unit.
    /// </summary>
    public static double? Number(string text) => Split(text) is { Unit.Length: 0 } parts ? parts.Value : null;

    /// <summary>
    /// The number of a possibly suffixed edit in <paramref name="unit"/>: a typed unit of the
    /// same dimension is converted, a bare number is taken as <paramref name="bareUnit"/>
    /// (or <paramref name="unit"/> when none is given), and an unknown unit or one of another
    /// dimension gives null.
    /// </summary>
    public static double? Parse(string text, string unit, string? bareUnit = null)
    {
        if (Split(text) is not (var value, var shown))
            return null;
        var want = unit.Trim().ToLowerInvariant();
        // A bare number takes the bare unit, so Parse("500", "s", "ms") gives 0.5.
        var have = shown.Length == 0 ? (bareUnit ?? unit).Trim().ToLowerInvariant() : shown;
        // An empty unit on both sides, or the same unit text, returns the number unconverted, even
        // when that unit is not in the table.
        if (have.Length == 0 || have == want)
            return value;
        // Conversion goes through the base unit: "2k" wanted in "hz" gives 2 * 1000 / 1 = 2000,
        // and "250ms" wanted in "s" gives 0.25.
        return Units.TryGetValue(have, out var a) && Units.TryGetValue(want, out var b) && a.Dimension == b.Dimension
            ? value * a.Factor / b.Factor
            : null;
    }

    /// <summary>A level in dB; "-inf" and "-∞" read as -70.</summary>
    public static double? Decibels(string text)
    {
        var t = text.Trim().Replace('−', '-');
        // Only the start of the text is checked, so "-infinity" and "-∞ dB" also read as -70.
        return t.StartsWith("-inf", StringComparison.OrdinalIgnoreCase) || t.StartsWith("-∞", StringComparison.Ordinal)
            ? -70
            : Parse(text, "dB");
    }

    /// <summary>
    /// A pan written "L25", "25R" or "C" (Latin or Cyrillic letters) back in as a value in
    /// [-1, 1]; 50 is all the way to one side.
    /// </summary>
    public static double? Pan(string text)
    {
        var t = text.Trim().ToUpperInvariant();
        if (t is "C" or "С" or "Ц" or "CENTER")
            return 0;
        var sign = 0.0;
        // The side letter may come first or last; a lone "L" or "R" has nothing left to parse and
        // gives null.
        if (t.Length > 1 && (t[^1] == 'L' || t[^1] == 'Л' || t[0] == 'L' || t[0] == 'Л'))
            sign = -1;
        else if (t.Length > 1 && (t[^1] == 'R' || t[^1] == 'П' || t[0] == 'R' || t[0] == 'П'))
            sign = 1;
        if (sign != 0)
            t = (t[^1] is 'L' or 'R' or 'Л' or 'П' ? t[..^1] : t[1..]).Trim();
        var percent = Number(t);
        // A side letter sets the sign whatever sign the number has, so "L-25" and "L25" both give
        // -0.5; a bare number keeps its own sign. Values past 50 clamp to ±1.
        return percent is { } p ? Math.Clamp((sign == 0 ? p : sign * Math.Abs(p)) / 50, -1, 1) : null;
    }

    /// <summary>
    /// A note written "C#1" (sharps and flats as ASCII or ♯/♭, octaves counted from -2 so
    /// "C-2" is 0), or a bare number rounded to a whole note.
    /// </summary>
    public static double? Note(string text)
    {
        var t = text.Trim();
        // A bare number is tried first, so "60" is note 60 and never a name.
        if (Number(t) is { } number)
            return Math.Round(number);
        if (t.Length < 2)
            return null;
        var letter = "CDEFGAB".IndexOf(char.ToUpperInvariant(t[0]));
        if (letter < 0)
            return null;
        var semitone = new[] { 0, 2, 4, 5, 7, 9, 11 }[letter];
        var i = 1;
        // A lowercase 'b' right after the letter is a flat, so "Bb1" is B flat in octave 1.
        if (t[i] is '#' or '♯')
        {
            semitone += 1;
            i += 1;
        }
        else if (t[i] is 'b' or '♭')
        {
            semitone -= 1;
            i += 1;
        }
        // Octave 4 gives (4 + 2) * 12 = 72 above the letter, so "C4" is 72 and "A4" is 81. "Cb-2"
        // gives -1, which nothing clamps.
        return int.TryParse(t[i..].Replace('−', '-'), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var scientific)
            ? semitone + (scientific + 2) * 12
            : null;
    }

    /// <summary>
    /// The value in [<paramref name="low"/>, <paramref name="high"/>] whose
    /// <paramref name="display"/> reads back as <paramref name="text"/>, in the display's own
    /// unit. A display that is linear is inverted directly; any other is bisected from both
    /// edges of the matching range.
    /// </summary>
    public static double? Invert(Func<double, string> display, string text, double low, double high)
    {
        // The unit is taken from the midpoint display and used for every reading, so a display
        // that changes unit across the range reads as -∞ where the unit differs.
        var unit = UnitOf(display((low + high) / 2));
        double At(double x)
        {
            var s = display(x);
            return (unit == "db" ? Decibels(s) : Parse(s, unit))
                ?? double.NegativeInfinity;
        }
        var target = unit == "db" ? Decibels(text) : Parse(text, unit);
        if (target is not { } want)
            return null;
        var (a, b, zero) = (At(low), At(high), At((low + high) / 2));
        // When no point of the range reads back as a number, the typed value is returned as it
        // stands.
        if (!double.IsFinite(a) && !double.IsFinite(b) && !double.IsFinite(zero))
            return want;
        // A display that reads the same at both ends is taken as constant, and the low end is
        // returned.
        if (a == b)
            return low;
        // Linear at the midpoint: invert directly.
        if (double.IsFinite(a) && double.IsFinite(b) && Math.Abs(zero - (a + b) / 2) <= 0.01 * Math.Abs(b - a))
            return low + (want - a) / (b - a) * (high - low);
        var rising = b >= a;
        double Edge(bool upper)
        {
            var lo = low;
            var hi = high;
            // 48 halvings narrow the range to 2^-48 of its width, well past what a display shows.
            for (var k = 0; k < 48; k++)
            {
                var mid = (lo + hi) / 2;
                var m = At(mid);
                // The two edges differ only in whether an equal reading counts as below, so they
                // find the first and last inputs that show the typed value; their mean is the
                // centre of that run.
                bool below = rising ? upper ? m <= want : m < want : upper ? m >= want : m > want;
                if (below)
                    lo = mid;
                else
                    hi = mid;
            }
            return (lo + hi) / 2;
        }
        return (Edge(false) + Edge(true)) / 2;
    }

    /// <summary>
    /// The lowercased unit of a shown value — "65%" gives "%", "30dB" and "-inf" give "db" —
    /// and "" for a bare number or no number at all.
    /// </summary>
    public static string UnitOf(string shown)
    {
        var t = shown.Trim();
        if (t.StartsWith("-inf", StringComparison.OrdinalIgnoreCase) || t.StartsWith("-∞", StringComparison.Ordinal) ||
            t.StartsWith("−∞", StringComparison.Ordinal))
            return "db";
        return Split(t) is { Unit: var unit } ? unit : "";
    }

    /// <summary>
    /// A time written "95", "1:23.45" or "1:23:45" (minutes, seconds, hundredths) back in as seconds.
    /// </summary>
    public static double? Clock(string text)
    {
        var parts = text.Trim().Split(':');
        if (parts.Length == 1)
            return Number(parts[0]) is { } flat && flat >= 0 ? flat : null;
        // Empty fields such as "1::2" or ":30" are rejected.
        if (parts.Length > 3 || parts.Any(p => p.Length == 0))
            return null;
        if (parts.Length == 3)
        {
            if (!int.TryParse(parts[0], out var minutes) || !int.TryParse(parts[1], out var seconds) ||
                !int.TryParse(parts[2], out var fraction) || minutes < 0 || seconds < 0 || fraction < 0)
                return null;
            // The fraction is scaled by its own digit count: "1:23:5" gives 83.5 and "1:23:45"
            // gives 83.45.
            return minutes * 60 + seconds + fraction / Math.Pow(10, parts[2].Length);
        }
        // With two fields the seconds may carry a decimal: "1:23.45" gives 83.45.
        return int.TryParse(parts[0], out var m) && m >= 0 && Number(parts[1]) is { } s && s >= 0 ? m * 60 + s : null;
    }

    private readonly record struct Parts(double Value, string Unit);
}
