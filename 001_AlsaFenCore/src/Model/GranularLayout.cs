/*
 * Indexes the granular display's output slots: waveform bins 0–127, single readouts 128–133, then
 * grain data.
 */
namespace AlsaFen.Core.Model;

/// <summary>Output slots of the granular device's display.</summary>
public static class GranularLayout
{
    public const int WaveBins = 128;
    public const int ShownGrains = 32;
    public const int GrainCount = 128;
    public const int Playhead = 129;
    public const int Frozen = 130;
    public const int Mod1 = 131;
    public const int Mod2 = 132;
    public const int Fill = 133;
    /// <summary>
    /// The 96 slots from here to OutputCount equal three per ShownGrains entry.
    /// </summary>
    public const int Grains = 134;
    public const int OutputCount = 230;
}
