using AlsaFen.Core.Mastering;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// One leaf stem. <paramref name="Audio"/> is its analysis, and
/// <paramref name="ParentGainDb"/> folds in the fader of every enclosing folder.
/// </summary>
public sealed record AutoMixStem(
    UInt64 TrackId,
    string? Name,
    MixAnalysis Audio,
    StemFeatures Features,
    double FaderDb,
    double ParentGainDb,
    bool FaderAutomated,
    bool PanAutomated)
{
    public double ReturnsDb { get; init; }

    /// <summary>The stem's low-band waveform, when measured.</summary>
    public float[]? LowWave { get; init; }

    public double LevelLufs
        => Features.LevelLufs + ParentGainDb + ReturnsDb; // the stem as the mix hears it
}

/// <summary>The most likely role of a stem, with its confidence and the reasons for it.</summary>
public sealed record AutoMixRoleGuess(AutoMixRole Role, double Confidence, IReadOnlyList<String> Reasons);

/// <summary>A bay that failed to measure, reported rather than run a silent zero.</summary>
public sealed record AutoMixSkipped(UInt64 TrackId, string? Name, string Reason);

/// <summary>
/// The whole mix's loudness, true peak and loudness range.
/// <paramref name="TruePeakDb"/> is dBTP, above zero the master clips.
/// </summary>
public sealed record AutoMixMixStats(double Lufs, double TruePeakDb, double LoudnessRange)
{
    public double HeadroomDb => -TruePeakDb;

    public static AutoMixMixStats Of(MixAnalysis mix)
        => new(mix.IntegratedLufs, mix.TruePeakDb, mix.LoudnessRange);
}
