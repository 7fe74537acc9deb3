/*
 * Holds the phase-align device's type id, its seven output slot indices, and its five channel-mode
 * codes.
 */
namespace AlsaFen.Core.Model;

/// <summary>Output slots and channel modes of the phase-align device.</summary>
public static class PhaseAlignLayout
{
    public const string Type = "phasealign";

    public const int Correlation = 0;
    public const int ReferenceCorrelation = 1;
    public const int AlignProgress = 2;
    public const int BestDelay = 3;
    public const int BestPhase = 4;
    public const int Before = 5;
    public const int After = 6;
    public const int OutputCount = 7;

    /// <summary>
    /// Channel modes are numbered separately from output slots; both start at zero.
    /// </summary>
    public const int Stereo = 0;
    public const int Left = 1;
    public const int Right = 2;
    public const int Mid = 3;
    public const int Side = 4;
}
