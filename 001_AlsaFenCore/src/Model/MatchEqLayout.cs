using System.Globalization;
using System.Text;

namespace AlsaFen.Core.Model;

// The Match EQ's interface: an EQ that learns its curve from a captured
// reference spectrum against a captured input spectrum.
public static class MatchEqLayout
{
    public const string Type = "matcheq";

    public const int CaptureOutput = 0;
    public const int ReferenceSecondsOutput = 1;
    public const int InputSecondsOutput = 2;
    public const int LatencyOutput = 3;
    public const int InputSpectrumOutput = 4;
    public const int OutputSpectrumOutput = InputSpectrumOutput + SpectrumBins;
    public const int SidechainSpectrumOutput = OutputSpectrumOutput + SpectrumBins;
    public const int SpectrumBins = 128;
    /// <summary>
    /// 4 + 3·128 = 388; this is a literal and must follow SpectrumBins by hand.
    /// </summary>
    public const int OutputCount = 388;

    public const int Stereo = 0;
    public const int LeftRight = 1;
    public const int MidSide = 2;

    public const int Minimum = 0;
    public const int Linear = 1;

    /// <summary>
    /// Only the values are shown here; their unit is not.
    /// </summary>
    public static readonly int[] Smoothings = { 1, 2, 3, 6, 12, 24 };
}

// One captured spectrum.
//
// Block is the annotation line followed by four rows in the order L, R, M, S,
// each line ending in '\n'.
public sealed record MatchSpectrum(string Kind, double Seconds, string Label, string Block);

// The saved state: a magic line followed by the reference and input blocks.
public sealed record MatchEqState(MatchSpectrum Reference, MatchSpectrum Input)
{
    public const string Magic = "VDMATCH1";

    /// <summary>
    /// Either capture may be absent, both after Empty and after parsing a text that holds only one
    /// block.
    /// </summary>
    public bool Complete => Reference != null && Input != null;

    /// <summary>
    /// Null or empty bytes yield Empty instead of throwing.
    /// </summary>
    public static MatchEqState FromState(byte[] state) =>
        state is null || state.Length == 0 ? Empty : Parse(Encoding.UTF8.GetString(state));

    // Lines split on '\n' alone, with '\r' removed first: save bytes may have
    // crossed a text field as CRLF.
    public static MatchEqState Parse(string text)
    {
        var lines = text.Replace("\r", "").Split('\n');
        // A text whose first line is not exactly the magic throws a FormatException.
        if (lines.Length == 0 || lines[0] != Magic)
            throw new FormatException("Not a Match EQ state.");

        MatchSpectrum reference = null;
        MatchSpectrum input = null;
        for (var i = 1; i < lines.Length; i++)
        {
            // Blank lines, including the one after the final '\n', are skipped between blocks.
            if (lines[i].Length == 0)
                continue;
            var block = Block(lines, i);
            if (block.Kind == "reference")
                reference = block;
            else
                input = block;
            // This skips the four channel rows; with the loop's own increment the next read starts
            // after the block.
            i += 4;
        }

        return new MatchEqState(reference, input);
    }

    // One annotation line, four capture rows. Kind, then seconds, then an
    // optional label that is the rest of the line; the rows must follow and
    // start L, R, M, S.
    public static MatchSpectrum ParseBlock(string block) =>
        Block(block.Replace("\r", "").Split('\n'), 0);

    private static MatchSpectrum Block(string[] lines, int at)
    {
        var first = lines[at];
        // A limit of 3 keeps spaces inside the label.
        var fields = first.Split(' ', 3);
        if (fields.Length < 2 || fields[0] is not ("reference" or "input") ||
            !double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            throw new FormatException($"Bad Match EQ capture line: {first}");

        // Block keeps the lines verbatim with '\n' endings, so ToText can concatenate blocks
        // unchanged.
        var rows = new StringBuilder(first).Append('\n');
        string[] channels = { "L", "R", "M", "S" };
        for (var i = 0; i < 4; i++)
        {
            // A missing row reads as empty and so fails the prefix check below.
            var row = at + 1 + i < lines.Length ? lines[at + 1 + i] : "";
            if (!row.StartsWith(channels[i] + " ", StringComparison.Ordinal))
                throw new FormatException($"Missing channel {channels[i]} in a Match EQ capture.");
            rows.Append(row).Append('\n');
        }

        return new MatchSpectrum(fields[0], seconds, fields.Length > 2 ? fields[2] : "", rows.ToString());
    }

    // Each capture replaces the one of its own kind.
    public MatchEqState With(MatchSpectrum spectrum) =>
        spectrum.Kind == "reference" ? this with { Reference = spectrum } : this with { Input = spectrum };

    public string ToText()
    {
        var text = new StringBuilder(Magic).Append('\n');
        if (Reference != null)
            text.Append(Reference.Block);
        if (Input != null)
            text.Append(Input.Block);
        return text.ToString();
    }

    public byte[] ToState() => Encoding.UTF8.GetBytes(ToText());

    public static MatchEqState Empty { get; } = new(null, null);
}
