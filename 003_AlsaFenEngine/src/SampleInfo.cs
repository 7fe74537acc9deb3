namespace AlsaFen.Engine;

/// <summary>
/// Metadata about a loaded or generated audio sample: its length in frames
/// and seconds, channel count, sample rate and peak levels.
/// </summary>
public readonly record struct SampleInfo(
    ulong Frames,
    double Duration,
    int Channels,
    int SampleRate,
    int PeakLevels);

/// <summary>One edit batch on sample data: the channel, the starting
/// frame and the values written from there.</summary>
public sealed record SampleEditData(int Channel, long Frame, float[] Values);
