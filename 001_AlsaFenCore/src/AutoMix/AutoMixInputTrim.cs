/*
 * Immutable action that gives one track a single gain value.
 */
namespace AlsaFen.Core.AutoMix;

public sealed record AutoMixInputTrim(ulong TrackId, double GainDb) : AutoMixAction(TrackId);
