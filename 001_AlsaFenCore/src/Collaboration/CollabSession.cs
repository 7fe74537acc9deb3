using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration;

/// <summary>Connection state of a host↔peer link.</summary>
public enum CollabLinkState
{
    /// <summary>The link is being set up.</summary>
    Connecting,
    /// <summary>The link is up and authenticated over a direct peer-to-peer path.</summary>
    DirectP2p,
    /// <summary>The link is up and authenticated through a TURN relay.</summary>
    TurnRelay,
    /// <summary>The link dropped; the host waits for a resume.</summary>
    Disconnected,
    /// <summary>The link could not be set up.</summary>
    Failed,
}

/// <summary>One participant: the local session itself, a connected peer, or a known member.</summary>
public sealed class CollabParticipant
{
    /// <summary>Account user id.</summary>
    public required string UserId { get; init; }

    /// <summary>Display name (empty = unknown).</summary>
    public string DisplayName { get; internal set; } = "";

    /// <summary>Role.</summary>
    public CollabRole Role { get; internal set; } = CollabRole.Editor;

    /// <summary>True for the local session.</summary>
    public bool IsLocal { get; init; }

    /// <summary>Session-local slot number, or -1.</summary>
    public int Slot { get; internal set; } = -1;

    /// <summary>Link state.</summary>
    public CollabLinkState Link { get; internal set; }

    /// <summary>Short code for out-of-band verification of the link, or null.</summary>
    public string? VerificationCode { get; internal set; }

    /// <summary>What they work in (track id), or null.</summary>
    public ulong? SelectedTrackId { get; internal set; }

    /// <summary>Clip they moved most recently (track id, clip id), or null.</summary>
    public (ulong Track, ulong Clip)? EditingClip { get; internal set; }

    /// <summary>When the presence was last updated.</summary>
    public DateTime PresenceAt { get; internal set; }

    /// <summary>Best display name for lists and cursors.</summary>
    public string Name => DisplayName.Length > 0 ? DisplayName : UserId.Length > 8 ? UserId[..8] : UserId;

    /// <summary>Wire name of a role.</summary>
    public static string RoleName(CollabRole role) => role switch
    {
        CollabRole.Owner => "owner",
        CollabRole.Viewer => "viewer",
        _ => "editor",
    };

    /// <summary>Parses a wire role name.</summary>
    public static CollabRole? ParseRole(string? role) => role switch
    {
        "owner" => CollabRole.Owner,
        "editor" => CollabRole.Editor,
        "viewer" => CollabRole.Viewer,
        _ => null,
    };
}
