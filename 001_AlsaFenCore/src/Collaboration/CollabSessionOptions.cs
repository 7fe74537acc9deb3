namespace AlsaFen.Core.Collaboration;

/// <summary>Tuning of a <see cref="CollabSession"/>.</summary>
public sealed record CollabSessionOptions
{
    /// <summary>How this participant shows up to the others (empty = unknown).</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>The time source for batching, rate limits, presence and locks (UTC).</summary>
    public Func<DateTime> Clock { get; init; } = () => DateTime.UtcNow;

    /// <summary>Local commits are shipped at most once per this interval unless an undo group ended.</summary>
    public TimeSpan FlushInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>Unconfirmed local operations a guest keeps before it reverts new edits.</summary>
    public int MaxPending { get; init; } = 1000;

    /// <summary>Operations per second the host accepts from one guest.</summary>
    public int MaxOperationsPerSecond { get; init; } = 50;

    /// <summary>Operation bytes per second the host accepts from one guest.</summary>
    public long MaxOperationBytesPerSecond { get; init; } = 16L * 1024 * 1024;

    /// <summary>Sequenced operations the host keeps for guests that catch up after a reconnect.</summary>
    public int LogCapacity { get; init; } = 1000;

    /// <summary>Whether the host rejects edits to a clip another participant is editing.</summary>
    public bool EnforceLocks { get; init; } = true;

    /// <summary>A remote clip lock lapses when its holder reported no presence for this long.</summary>
    public TimeSpan LockTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Bytes queued to one peer above which no further media chunks are queued in a tick.</summary>
    public long MediaQueueBytes { get; init; } = 1024 * 1024;

    /// <summary>Shortest interval between presence updates when the selection changed.</summary>
    public TimeSpan PresenceInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>Interval of presence updates while nothing changed, which keeps locks alive.</summary>
    public TimeSpan PresenceHeartbeat { get; init; } = TimeSpan.FromSeconds(5);
}
