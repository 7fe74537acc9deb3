namespace AlsaFen.Core;

/// <summary>
/// The outcome of normalizing an audio file to a loudness target.
/// </summary>
/// <param name="IntegratedLufs">The file's integrated loudness, in LUFS (−∞ when silent).</param>
/// <param name="LoudnessRange">The loudness range, in LU.</param>
/// <param name="MaxMomentaryLufs">The highest 400 ms momentary loudness, in LUFS.</param>
/// <param name="MaxShortTermLufs">The highest 3 s short-term loudness, in LUFS.</param>
/// <param name="TruePeakDb">The inter-sample true peak, in dB FS (−∞ when silent).</param>
/// <param name="SamplePeakDb">The plain sample peak, in dB FS (−∞ when silent).</param>
/// <param name="GainDb">The gain applied on top of the measured loudness, in dB.</param>
/// <param name="CeilingLimited">Whether the gain was held back to respect the true-peak ceiling.</param>
public sealed record AudioExportReport(
    double IntegratedLufs,
    double LoudnessRange,
    double MaxMomentaryLufs,
    double MaxShortTermLufs,
    double TruePeakDb,
    double SamplePeakDb,
    double GainDb,
    bool CeilingLimited)
{
    /// <summary>A compact line suited to a progress card or CLI output.</summary>
    public string Summary =>
        $"{Format(IntegratedLufs)} LUFS integrated · LRA {Format(LoudnessRange)} LU · {Format(TruePeakDb)} dBTP" +
        (GainDb != 0 ? " · gain " + (GainDb > 0 ? "+" : "") + Format(GainDb) + " dB" : "") +
        (CeilingLimited ? " (held by the true-peak ceiling)" : "");

    /// <summary>
    /// Every non-finite value, including NaN and +∞, prints as "−∞", matching the silent-file
    /// convention. The invariant culture keeps '.' as the decimal mark under any locale, so −14.04
    /// becomes "-14.0". Rounding here happens after Summary's zero-gain test, so a gain of 0.04 dB
    /// still shows as "gain +0.0 dB", and −0.04 dB as "gain -0.0 dB".
    /// </summary>
    private static string Format(double value) =>
        double.IsFinite(value) ? value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "−∞";
}
