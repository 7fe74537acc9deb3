namespace AlsaFen.Core.Model;

/// The Linear Multiband contract (ls 1230).
/// Per-band parameters: b{N}_threshold/_ratio/_range/_attack/_release/
/// _gain/_solo/_mute/_bypass; splits: split1…split4 in Hz.
public static class LinearMultibandLayout
{
    public const string Type = "linmultiband";
    /// <summary>
    /// Reductions take outputs 0..4 and levels take 5..9; the last output, index 10, is the one
    /// beyond BandCount.
    /// </summary>
    public const int Bands = 5, Splits = 4, FirstReduction = 0, FirstLevel = Bands;
    public const int BandCount = 2 * Bands, OutputCount = 2 * Bands + 1;
    public static readonly IReadOnlyList<string> BandFields =
        ["threshold", "ratio", "range", "attack", "release", "gain", "solo", "mute", "bypass"];

    public const double ThresholdMin = -60, ThresholdMax = 0;

    /// Band N's (1-based) reduction output index.
    public static int ReductionOutput(int band) => FirstReduction + band - 1;

    public static int LevelOutput(int band) => FirstLevel + band - 1;

    public static string Param(int band, string field) => $"b{band}_{field}";

    public static string Split(int split) => $"split{split}";

    /// Band count from the Bands index parameter (ls 1275 R5): N = round(v) + 2, kept within 2..Bands.
    public static int BandCountOf(double bandsParam) => Math.Clamp((int)Math.Round(bandsParam), 0, Bands - 2) + 2;

    /// The static gain-reduction curve (ls 1275 R3): above threshold the overshoot is reduced by
    /// 1−1/ratio, with a quadratic soft knee, capped at the range.
    public static double ReductionDb(double levelDb, double thresholdDb, double ratio, double kneeDb, double rangeDb)
    {
        // A ratio below 1 counts as 1, meaning no reduction.
        double slope = 1 - 1 / Math.Max(ratio, 1);
        double over = levelDb - thresholdDb;
        // Inside the knee the curve is quadratic and meets slope·over at its edges; the result is
        // never negative and never above the range.
        return Math.Clamp(kneeDb > 0 && Math.Abs(over) < kneeDb / 2 ? slope * (over + kneeDb / 2) * (over + kneeDb / 2) / (2 * kneeDb)
            : over > 0 ? slope * over : 0, 0, Math.Max(rangeDb, 0));
    }

    /// The learned threshold (ls 1274): the measured level minus a headroom, rounded to 0.1 dB.
    /// Ignores an empty meter, so a stopped transport learns nothing.
    public static double LearnedThreshold(double current, double levelDb, double headroomDb)
        => !double.IsFinite(levelDb) || levelDb <= -80 ? current : Math.Round(Math.Clamp(levelDb - headroomDb, ThresholdMin, 0), 1);
}
