using System.Globalization;
using System.Text.RegularExpressions;

namespace AlsaFen.Core.Editing;

/// <summary>Reads an explicitly-labelled tempo from a source filename. Conservative on purpose: only a `NNN bpm` token counts.</summary>
public static partial class SourceTempo
{
    /// <summary>
    /// The lookbehind stops a match inside a longer number like 1120; the lookahead rejects words
    /// beginning with bpm.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9.])([0-9]{2,3}(?:[.,][0-9]+)?)\s*-?\s*bpm(?![a-z])", RegexOptions.IgnoreCase)]
    private static partial Regex Pattern();

    /// <summary>Returns the labelled tempo in BPM, or null when the filename carries none.</summary>
    public static double? FromName(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var match = Pattern().Match(name);
        if (!match.Success) return null;
        // A comma decimal is normalised so "92,5 bpm" parses as 92.5 under any culture.
        var raw = double.Parse(match.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        // Labels outside 40..300 BPM are treated as absent.
        return raw is >= 40 and <= 300 ? raw : null;
    }
}
