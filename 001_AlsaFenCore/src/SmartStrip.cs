using AlsaFen.Core.Editing;

namespace AlsaFen.Core;

/// <summary>
/// Strip Silence: the audition/shape parameters.
/// Every value is checked against its documented range here, so the UI,
/// replays and scripts all behave identically.
/// </summary>
public sealed record StripSilenceOptions
{
    /// <summary>(-96–0 dB) Level threshold between silence and sound.</summary>
    public double ThresholdDb { get; init; } = -45.0;

    /// <summary>(10–10000 ms) Minimum length of a silence.</summary>
    public double MinSilenceMs { get; init; } = 250.0;

    /// <summary>(0–5000 ms) Minimum length of a sound.</summary>
    public double MinSoundMs { get; init; } = 40.0;

    /// <summary>(0–1000 ms) Extension at each kept-region start.</summary>
    public double PreRollMs { get; init; } = 10.0;

    /// <summary>(0–2000 ms) Extension at each kept-region end.</summary>
    public double PostRollMs { get; init; } = 80.0;

    /// <summary>(0–500 ms) Edge fade length.</summary>
    public double FadeMs { get; init; } = 5.0;

    /// <summary>Close the gaps left by removed silence.</summary>
    public bool CloseGaps { get; init; } = false;

    /// <summary>Throws on non-finite values and on values outside their
    /// documented ranges; otherwise returns this instance.</summary>
    public StripSilenceOptions Validated()
    {
        // Bounds are inclusive, so -96 dB and 0 dB are both accepted as thresholds.
        double Check(double v, double min, double max, string name)
        {
            // The negated IsFinite test is needed because NaN compares false against both bounds
            // and would otherwise slip through; infinities are rejected here too.
            if (!double.IsFinite(v) || v < min || v > max)
                throw new ArgumentException(
                    $"{name} must be {min:0.###}…{max:0.###}.");
            // The returned value is discarded by every caller below; only the throw matters.
            return v;
        }
        // Checks run in this order and stop at the first failure, so only the earliest bad field
        // is reported.
        Check(ThresholdDb, -96.0, 0.0, "Threshold (dB)");
        Check(MinSilenceMs, 10.0, 10000.0, "Minimum silence (ms)");
        Check(MinSoundMs, 0.0, 5000.0, "Minimum sound (ms)");
        Check(PreRollMs, 0.0, 1000.0, "Pre-roll (ms)");
        Check(PostRollMs, 0.0, 2000.0, "Post-roll (ms)");
        Check(FadeMs, 0.0, 500.0, "Fade (ms)");
        // Returning the same instance lets callers chain validation onto a with-expression, while
        // CloseGaps needs no range check.
        return this;
    }
}

/// <summary>
/// The pure silence-analysis result: a dB envelope per analysis
/// step plus the KEPT regions (start, end) in beats, and the clip's
/// start and length.
/// </summary>
public sealed record SilenceAnalysis(
    float[] EnvelopeDb,
    double StepBeats,
    IReadOnlyList<(double Start, double End)> Regions,
    double ClipStart,
    double ClipLength)
{
    /// <summary>Beats kept across all regions.</summary>
    public double KeptBeats => Regions.Sum(r => r.End - r.Start);
}
