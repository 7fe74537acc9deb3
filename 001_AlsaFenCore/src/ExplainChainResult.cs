namespace AlsaFen.Core;

/// <summary>One "Explain this mix" render's result: the featured track's before and after
/// measure, the method used, the cards for its chain and the render accounting.</summary>
public sealed record ExplainChainResult(
    ulong TrackId,
    string TrackName,
    double From,
    double To,
    string Method,
    ExplainFeatures Full,
    ExplainThreshold Threshold,
    IReadOnlyList<ExplainCard> Cards,
    int Renders,
    double RenderSeconds,
    // One note per skipped track.
    IReadOnlyList<string> Notes);
