namespace AlsaFen.Core.Model;

// The Maximizer effect's output contract: the indices of its outputs in the
// order it writes them.
public static class MaximizerLayout
{
    public const string Type = "maximizer";

    public const int Reduction = 0;
    public const int Leveler = 1;
    public const int Clip = 2;
    public const int Limiter = 3;
    public const int TruePeak = 4;
    public const int ShortTerm = 5;
    public const int Loudness = 6;
    public const int InputPeak = 7;
    public const int OutputCount = 8;

    public const double MinThreshold = -30;
    public const double MaxThreshold = 0;

    // The Threshold shifted by the gap between the target and the measured
    // loudness, clamped to the range the parameter holds.
    public static double MatchedThreshold(double threshold, double measuredLufs, double targetLufs) =>
        Math.Clamp(threshold - (targetLufs - measuredLufs), MinThreshold, MaxThreshold);
}
