using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Audio;
using AlsaFen.Core.Conversions;
using AlsaFen.Core.Mapping;
using AlsaFen.Core.Model;
using AlsaFen.Core.Presentation.ViewEditors;
using AlsaFen.Core.Sequencing;
using AlsaFen.Engine.Audio;

namespace AlsaFen.Core;

public sealed record ClipboardAutomation(
    int TrackOffset,
    AutomationTarget Target,
    ImmutableList<AutomationPoint> Points,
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
