namespace AlsaFen.Core.AutoMix;

/// <summary>
/// A pre-computed sonic target: band spectrum, loudness, and the
/// descriptor profile that drives placement. When built from several
/// stems, <see cref="Count"/> and the spread values describe the group.
/// </summary>
public sealed record AutoMixReference(
    string Name,
    double[] SpectrumDb)
{
    /// <summary>
    /// NaN marks a value that was not measured; any comparison with NaN is false, so check
    /// double.IsNaN before using these.
    /// </summary>
    public double Lufs { get; init; } = double.NaN;
    public double TruePeakDb { get; init; } = double.NaN;
    public double Correlation { get; init; } = double.NaN;
    public double Lra { get; init; } = double.NaN;
    public StemFeatures? Features { get; init; }
    public double FrameSeconds { get; init; } = 0.08533333333333333;
    /// <summary>
    /// Defaults to a single stem, whose spread values stay at zero unless set.
    /// </summary>
    public int Count { get; init; } = 1;
    public double[]? ToneSpread { get; init; }
    public double LraSpread { get; init; }
    public double CorrelationSpread { get; init; }
    public string? PartsName { get; init; }
    public double[]? BandCorrelations { get; init; }
}
