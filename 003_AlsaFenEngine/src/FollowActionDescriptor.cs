/*
 * Immutable follow-action settings: B defaults to None, ChanceA to 1.0, and both jumps to 0.
 */
namespace AlsaFen.Engine;

public sealed record FollowActionDescriptor(
    double Time,
    FollowKind A,
    FollowKind B = FollowKind.None,
    double ChanceA = 1.0,
    int JumpA = 0,
    int JumpB = 0);
