namespace AlsaFen.Core.Model;

/// Psybass sequencing contract (ls 1227). Outputs: current step, amplitude,
/// filter cutoff, gap, tail pitch in Hz, phase.
public static class PsyBassLayout
{
    public const string Type = "psybass";
    public const int OutputCount = 6;
    /// <summary>
    /// Output indices must stay in step with OutputCount.
    /// </summary>
    public const int OutputStep = 0, OutputAmp = 1, OutputCutoff = 2, OutputGap = 3, OutputTailHz = 4, OutputPhase = 5;

    /// The pattern menu (ls 1227): labels and their gate strings ('x' plays, '-' rests).
    public static readonly string[] PatternLabels =
        ["Off", "Rolling -xxx", "Gallop -xx-", "Offbeat --x-", "Triplet -xx", "Full xxxx", "Gallop 2 -x-x"];
    /// <summary>
    /// Entries line up index for index with PatternLabels; "Off" has an empty gate string.
    /// </summary>
    public static readonly string[] PatternSteps = ["", "-xxx", "-xx-", "--x-", "-xx", "xxxx", "-x-x"];
}
