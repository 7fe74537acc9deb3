/*
 * Immutable action with a fixed track id of 0, holding one side level.
 */
namespace AlsaFen.Core.AutoMix;

public sealed record AutoMixMasterWidth(double SideDb) : AutoMixAction(0);
