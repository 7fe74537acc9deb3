/*
 * Indexes the transpose/stretch display's outputs: waveform bins 0–127, then seven single readouts
 * at 128–134.
 */
namespace AlsaFen.Core.Model;

/// <summary>Output slots of the transpose/stretch device's display.</summary>
public static class TransposeStretchLayout
{
    public const int WaveBins = 128;
    public const int Playhead = 128;
    public const int Fill = 129;
    public const int Engaged = 130;
    public const int SliceMs = 131;
    public const int Speed = 132;
    public const int Pending = 133;
    public const int Transpose = 134;
    /// <summary>
    /// One past Transpose (134), so adding a slot means raising this.
    /// </summary>
    public const int OutputCount = 135;
}
