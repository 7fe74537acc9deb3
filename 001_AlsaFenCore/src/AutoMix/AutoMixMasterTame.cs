/*
 * Immutable action with a fixed track id of 0 passed to AutoMixAction, holding a threshold and a
 * range.
 */
namespace AlsaFen.Core.AutoMix;

public sealed record AutoMixMasterTame(double ThresholdDb, double RangeDb) : AutoMixAction(0);
