namespace AlsaFen.Core;

/// <summary>
/// Two tracks that share a place in the Mix Space and sound in the same band, so one masks the
/// other. <see cref="Band"/> indexes the Mix Space bands.
/// </summary>
public sealed record MixSpaceOverlap(ulong A, ulong B, string NameA, string NameB, int Band)
{
    /// <summary>The measure between the two tracks clicked last ("35° · 2.4 m"), drawn by the views; null when none.</summary>
    public static string? Measure { get; set; }
}
