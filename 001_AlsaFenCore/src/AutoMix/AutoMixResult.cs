using System.Collections.Generic;

namespace AlsaFen.Core.AutoMix;

/// <summary>A fix the user accepted, with the mix statistics before and after it.</summary>
public sealed record AutoMixAccepted(
    string FindingId,
    string Title,
    string FixLabel,
    string Outcome,
    AutoMixMixStats Before,
    AutoMixMixStats After,
    object[] Fingerprint)
{
    /// <summary>
    /// Null when no per-track state was captured; the accepted fix then carries no data to restore.
    /// </summary>
    public AutoMixUndoState? UndoState { get; init; }
}

/// <summary>Per-track state captured before and after an accepted fix.</summary>
public sealed class AutoMixUndoState
{
    /// <summary>
    /// Both maps are kept as given, not copied, and are keyed by track id; null is not rejected.
    /// </summary>
    public AutoMixUndoState(IReadOnlyDictionary<ulong, object> before, IReadOnlyDictionary<ulong, object> after)
    {
        Before = before;
        After = after;
    }

    /// <summary>
    /// Per-track state taken before the fix, which an undo writes back.
    /// </summary>
    public IReadOnlyDictionary<ulong, object> Before { get; }

    public IReadOnlyDictionary<ulong, object> After { get; }
}

/// <summary>A proposed processing chain for one track.</summary>
public sealed record AutoMixChain(
    ulong TrackId,
    string Name,
    IReadOnlyList<AutoMixAddDevice> Devices,
    double Room,
    double TrimDb,
    IReadOnlyList<string> Why);

/// <summary>Which parts of a plan to apply, and to which tracks.</summary>
public sealed record AutoMixApplyOptions(
    bool Levels = true,
    bool Space = true,
    IReadOnlyCollection<ulong>? TrackIds = null);
