namespace AlsaFen.Core;

/// <summary>
/// Takes over a session's undo and redo while it is set (<see cref="DawSession.UndoOverride"/>),
/// for example a collaboration whose history is the shared one rather than the local session's.
/// </summary>
public interface IUndoOverride
{
    bool CanUndo { get; }
    bool CanRedo { get; }
    string? UndoLabel { get; }
    string? RedoLabel { get; }
    /// <summary>Reverses the most recent step; false when there is nothing to undo.</summary>
    bool Undo();
    /// <summary>Re-applies the most recently undone step; false when there is nothing to redo.</summary>
    bool Redo();
}
