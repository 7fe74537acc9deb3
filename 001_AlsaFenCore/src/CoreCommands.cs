using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed record ClipboardAutomation(
    int TrackIndex,
    AutomationTarget Target,
    ImmutableList<AutomationPoint> Points,
    TrackModel? Source = null);

/// <summary>One copied clip: its track's position relative to the copied block's top track, that
/// track's type (paste falls back to the first track of the same type) and the clip rebased to the
/// copy start.</summary>
public sealed record ClipboardItem(
    int TrackIndex,
    TrackType Type,
    ClipModel Clip,
    TrackModel? Source = null);

public sealed record ArrangementClipboard(
    ImmutableList<ClipboardItem> Items,
    double Length,
    bool IsRange,
    ImmutableList<ClipboardAutomation>? Automation = null) {
    /// <summary>
    /// Null passed to the constructor is replaced with an empty list, so readers never need a null
    /// check; an explicit with-expression can still assign null.
    /// </summary>
    public ImmutableList<ClipboardAutomation> Automation { get; init; } = Automation ?? ImmutableList<ClipboardAutomation>.Empty;

    /// <summary>
    /// Not set by the constructor; it stays null unless given through an initializer or
    /// with-expression.
    /// </summary>
    public ImmutableHashSet<ulong> Tracks { get; init; }
}

public sealed record ClipTransferItem(
    int TrackOffset,
    int SceneOffset,
    TrackModel SourceTrack,
    SessionClipModel Content);

public sealed record ClipTransfer(
    ImmutableList<ClipTransferItem> Items,
    double SourceTempo,
    string Owner,
    long Generation);

/// <summary>
/// SceneId is null when the clip was not placed in a scene.
/// </summary>
public readonly record struct TransferredClip(ulong TrackId, ulong ClipId, ulong? SceneId);

/// <summary>
/// After holds the project state produced by running the command.
/// </summary>
public sealed record ExecutedCommand(string Id, JsonObject Args, Project After);
