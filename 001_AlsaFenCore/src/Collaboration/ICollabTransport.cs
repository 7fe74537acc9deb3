namespace AlsaFen.Core.Collaboration;

/// <summary>
/// Carries collaboration frames between the local participant and its peers
/// (<see cref="P2p.P2pCollabTransport"/> over the network, <see cref="InMemoryCollabNetwork"/> in tests).
/// Events may be raised on any thread.
/// </summary>
public interface ICollabTransport : IDisposable
{
    /// <summary>The local account user id.</summary>
    string LocalUserId { get; }

    /// <summary>Peers whose link is up.</summary>
    IReadOnlyList<string> ConnectedPeers { get; }

    /// <summary>A peer's link changed state.</summary>
    event Action<string, CollabLinkState>? LinkChanged;

    /// <summary>A frame arrived from a peer.</summary>
    event Action<string, byte[]>? Received;

    /// <summary>A participant's wire role name ("owner", "editor", "viewer"), or null when unknown.</summary>
    string? RoleOf(string userId);

    /// <summary>The short out-of-band verification code of the link to a peer, or null.</summary>
    string? VerificationCode(string userId);

    /// <summary>Queues a frame to a peer; false when there is no link to it.</summary>
    bool Send(string userId, byte[] frame);

    /// <summary>Bytes queued to a peer and not yet delivered.</summary>
    long QueuedBytes(string userId);

    /// <summary>Drops the link to a peer.</summary>
    void Disconnect(string userId);
}
