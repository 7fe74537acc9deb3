namespace AlsaFen.Core.Model;

/// <summary>
/// Layout of the three-band ott effect: its band ids and names, default thresholds, and
/// where each band's values sit.
/// </summary>
public static class OttLayout
{
    public const string Type = "ott";
    public const int Bands = 3;
    /// <summary>
    /// Three indices per band times three bands.
    /// </summary>
    public const int OutputCount = 9;

    /// <summary>Default thresholds in dB; the low band has its own above threshold.</summary>
    public const double AboveThreshold = -30;
    /// <summary>
    /// The low band's above threshold sits 4 dB under the others.
    /// </summary>
    public const double LowAboveThreshold = -34;
    public const double BelowThreshold = -38;

    /// <summary>Index-parallel to the bands.</summary>
    public static readonly string[] BandIds = ["low", "mid", "high"];
    /// <summary>
    /// Names line up with BandIds by index.
    /// </summary>
    public static readonly string[] BandNames = ["Low", "Mid", "High"];

    /// <summary>Each band owns a run of three indices: level, change, output.</summary>
    public static int Level(int band) => 3 * band;

    /// <summary>
    /// For band 1 the indices are 3, 4 and 5; band 2 ends at 8, the last of OutputCount.
    /// </summary>
    public static int Change(int band) => 3 * band + 1;

    public static int Output(int band) => 3 * band + 2;

    /// <summary>The above threshold of a band: the low band uses its own.</summary>
    public static double AboveThresholdOf(int band) => band == 0 ? LowAboveThreshold : AboveThreshold;
}
