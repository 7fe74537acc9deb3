namespace AlsaFen.Core.Collaboration;

/// <summary>The state of a shared session as seen from one participant.</summary>
public enum CollabStatus
{
    /// <summary>A guest waits for the link to the host.</summary>
    Connecting,
    /// <summary>A guest is linked to the host and waits for the first snapshot.</summary>
    Syncing,
    /// <summary>The session is up: the host, or a guest that is linked and synced.</summary>
    Live,
    /// <summary>A synced guest lost the host; its pending edits wait for the link.</summary>
    Offline,
    /// <summary>The session was left or closed.</summary>
    Ended,
}
