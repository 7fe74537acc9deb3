using System.Collections.Generic;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The reference/comparison loop, and its machine-readable delta.
/// </summary>
public sealed record AutoMixStemPair(
    string Stem,
    string Ours,
    IReadOnlyList<ulong> Tracks,
    AutoMixStemMeasure Mine,
    AutoMixStemMeasure Theirs,
    /// <summary>The level gap for this stem, theirs - mine.</summary>
    double Level,
    /// <summary>The per-band level gap, theirs - mine. Positive is where
    /// they sit HIGHER.</summary>
    double[] Tone,
    /// <summary>Their stereo side-share over ours. Positive means wider,
    /// negative means narrower.</summary>
    double Width
);

/// <summary>
/// Pairs each stem's measurements with the reference's; a stem absent from the comparison has no
/// entry here. The mix-level LUFS gap is TheirMixLufs minus OurMixLufs, e.g. -9 against -14 gives
/// +5.
/// </summary>
public sealed record AutoMixStemComparison(
    string Reference,
    string ReferencePath,
    /// <summary>Our whole mix, and theirs, in LUFS.</summary>
    double OurMixLufs,
    double TheirMixLufs,
    IReadOnlyList<AutoMixStemPair> Stems,
    /// <summary>The reference's fingerprint, null when there is none.</summary>
    object[]? Fingerprint
);
