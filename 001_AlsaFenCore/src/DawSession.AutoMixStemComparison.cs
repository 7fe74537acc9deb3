using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

/// <summary>What the Auto Mix window reads of the last stem comparison with the reference.</summary>
public sealed partial class DawSession
{
    /// <summary>The last comparison of the mix with the reference stem by stem; null before any.</summary>
    public AutoMixStemComparison? AutoMixStemComparison => _autoMixStemComparison;

    /// <summary>Whether that comparison still describes the project: a comparison needs an analysis
    /// that is not stale, and any change to the project makes the analysis stale.</summary>
    public bool AutoMixStemComparisonCurrent => _autoMixStemComparison is not null && AutoMix is { Stale: false };
}
