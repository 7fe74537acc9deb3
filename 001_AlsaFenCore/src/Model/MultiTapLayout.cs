namespace AlsaFen.Core.Model;

// Tap timing, level and pan for the multitap delay.
public static class MultiTapLayout
{
    public const string Type = "multitap";
    public const int MaxTaps = 64;

    // Control output indices.
    public const int OutputCount = 3;
    public const int OutputGate = 0, OutputLevel = 1, OutputLengthMs = 2;
    public const double MaxLengthMs = 4000;

    public static readonly string[] NoteLabels =
        ["1/16", "1/8 T", "1/8", "1/8 D", "1/4 T", "1/4", "1/4 D", "1/2", "1/2 D", "1 Bar", "2 Bars"];
    /// <summary>
    /// Beats per entry, in the same order as NoteLabels; both arrays must stay the same length.
    /// </summary>
    private static readonly double[] NoteBeats = [0.25, 1.0/3, 0.5, 0.75, 2.0/3, 1, 1.5, 2, 3, 4, 8];

    // A note length in ms at the given tempo, capped at MaxLengthMs.
    public static double NoteMs(int index, double tempo) =>
        Math.Min(NoteBeats[Math.Clamp(index, 0, NoteBeats.Length - 1)] * 60_000 / Math.Clamp(tempo, 20, 999), MaxLengthMs);

    // Tap position as a fraction of the pattern length, the last tap at 1; zero spread spaces
    // the taps evenly. Positive spread bows the repeats late, negative bows them early.
    public static double Position(int i, int taps, double spread)
    {
        taps = Math.Clamp(taps, 1, MaxTaps);
        // u runs from 1/taps to 1, so the first tap never lands at zero delay.
        var u = (Math.Clamp(i, 0, taps - 1) + 1.0) / taps;
        var p = 1 + 3 * Math.Abs(Math.Clamp(spread, -1, 1));
        // Exponent p runs 1 to 4; spread 1 with 4 taps puts the first tap at 1 - 0.75⁴ ≈ 0.68.
        return spread < 0 ? Math.Pow(u, p) : 1 - Math.Pow(1 - u, p);
    }

    // Per-repeat level: negative pulls the repeats down towards the end, positive lifts them,
    // zero keeps every tap at the full level (manual levels aside).
    public static double Gain(int i, int taps, double taper)
    {
        taps = Math.Clamp(taps, 1, MaxTaps);
        if (taps == 1) return 1;
        var rank = (double)Math.Clamp(i, 0, taps - 1) / (taps - 1);
        var t = Math.Clamp(taper, -1, 1);
        // At full taper the far end reaches 0.05 (-26 dB): negative fades the last tap, positive
        // the first.
        return Math.Exp(Math.Log(0.05) * Math.Abs(t) * (t < 0 ? rank : 1 - rank));
    }

    // Taps alternate left and right, spreading wider toward the last.
    public static double Pan(int i, int taps, double width) =>
        taps <= 1 ? 0 : width * (i % 2 == 0 ? -1 : 1) * (0.5 + 0.5 * (i + 1) / taps);
}
