namespace AlsaFen.Core.Collaboration;

/// <summary>What a participant may do in a shared session.</summary>
public enum CollabRole
{
    /// <summary>Hosts the session and holds the canonical document.</summary>
    Owner,
    /// <summary>Edits the shared project.</summary>
    Editor,
    /// <summary>Follows the shared project; local edits are reverted.</summary>
    Viewer,
}
