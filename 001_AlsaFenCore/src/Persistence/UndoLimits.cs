namespace AlsaFen.Core.Persistence;

/// <summary>Per-user undo history length. Pure policy: no I/O, no settings key. Max bounds the per-entry
/// memory cost (whole-document snapshots) so a misbehaving editor cannot grow the process without bound.</summary>
public static class UndoLimits
{
    /// <summary>
    /// Default must stay between Min and Max. At 200 entries, up to 200 whole-document snapshots
    /// are kept.
    /// </summary>
    public const int Min = 10;
    public const int Max = 1000;
    public const int Default = 200;
}
