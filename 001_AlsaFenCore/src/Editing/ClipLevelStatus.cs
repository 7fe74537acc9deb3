namespace AlsaFen.Core.Editing;

/// <summary>What happened to one clip in a clip level match.</summary>
public enum ClipLevelStatus
{
    /// <summary>Its gain was set to the match.</summary>
    Matched,
    /// <summary>It was already at the match.</summary>
    AlreadyLevel,
    /// <summary>Its gain was held back so its peak stays under the ceiling.</summary>
    HeldByPeak,
    /// <summary>Its gain was held back by the most gain allowed.</summary>
    HeldByGainLimit,
    /// <summary>Not an audio clip.</summary>
    SkippedNotAudio,
    /// <summary>A disabled clip.</summary>
    SkippedDisabled,
    /// <summary>A clip with no meaningful level.</summary>
    SkippedSilent,
    /// <summary>Its audio could not be read.</summary>
    Unavailable,
    /// <summary>The clip or the tempo changed while it was measured.</summary>
    Stale,
}
