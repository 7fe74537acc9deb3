namespace AlsaFen.Core.AutoMix;

/// <summary>
/// What one stem sounds like as a whole: a loudness, its share of the structural bands, and
/// whether its L and R carry one signal.
/// </summary>
/// <param name="Correlation">Correlation of L and R: 1 one signal, 0 two unrelated ones, −1 anti-phase.</param>
public sealed record AutoMixStemMeasure(
    double Lufs,
    double[] BandShares,
    double Correlation)
{
    /// <summary>A stem whose loudness is not finite or at most −70 — nothing for Auto Mix to say about it.</summary>
    public bool IsSilent => !double.IsFinite(Lufs) || Lufs <= -70;
}
