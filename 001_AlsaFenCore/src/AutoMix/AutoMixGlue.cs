/*
 * Immutable action that holds a threshold, an integer ratio and a target LRA, plus an optional
 * makeup level that defaults to null when omitted.
 */
namespace AlsaFen.Core.AutoMix;

public sealed record AutoMixGlue(
    ulong TrackId,
    double ThresholdDb,
    int Ratio,
    double TargetLra,
    double? MakeupDb = null) : AutoMixAction(TrackId);
