namespace AlsaFen.Core;

/// <summary>
/// Two tracks that share a place in the Mix Space and sound in the same band, so one masks the
/// other. <see cref="Band"/> indexes the Mix Space bands; <see cref="Score"/> is how far their
/// levels meet there (0 to 1) and <see cref="TimeShare"/> how much of the time they sound together.
/// </summary>
public sealed record MixSpaceOverlap(ulong A, ulong B, string NameA, string NameB, int Band,
    double Score = 1, double TimeShare = 1)
{
    /// <summary>The measure between the two tracks clicked last ("35° · 2.4 m"), drawn by the views; null when none.</summary>
    public static string? Measure { get; set; }
}
