using System.Text.Json.Serialization;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>One DJ deck: plain data that projects an Audio track onto extraction clip slot zero.
/// It deliberately does NOT derive from <see cref="AudioClipModel"/>: an Audio track IS one clip
/// flattened across all scenes, so an AudioClipModel "Deck" would be a second clip of the same
/// buffer — the duplicate-source defect. Track, source, tempo and transport
/// are canonical fields the project writer must store once and the view must display unchanged.</summary>
public sealed record DjDeckModel(
    ulong TrackId = 0,
    ulong SceneId = 0,
    AudioClipModel? Clip = null,
    double SourceTempo = 120,
    double Volume = 1.0,
    double Trim = 0,
    double Low = 0,
    double Mid = 0,
    double High = 0,
    bool Cue = false)
{
    // -- Canonical references ---------------------------------------------------------------
    public ulong TrackId { get; init; } = TrackId;

    /// <summary>Scene of the project this model is a view over; <see cref="DjDeckModelStore"/> is
    /// keyed per Audio track. Zero = scene unknown (bare model / legacy callers).</summary>
    public ulong SceneId { get; init; } = SceneId;

    /// <summary>must be tempo-adapted extraction output, never raw source.</summary>
    public AudioClipModel? Clip { get; init; } = Clip;

    /// <summary>
    /// Also the tempo of the fallback marker in Markers, so with no markers this one value sets the
    /// whole beat grid.
    /// </summary>
    public double SourceTempo { get; init; } = SourceTempo;

    // -- Playback state (first pass: display + layout only) ---------------------------------
    public double Volume { get; init; } = Volume;

    /// <summary>Per-band trim in dB like TrackEq's three-band stage.</summary>
    public double Trim { get; init; } = Trim;

    /// <summary>
    /// Band gains start at 0, so a default deck applies no EQ change.
    /// </summary>
    public double Low { get; init; } = Low;

    public double Mid { get; init; } = Mid;

    public double High { get; init; } = High;

    /// <summary>
    /// Off by default.
    /// </summary>
    public bool Cue { get; init; } = Cue;

    // -- DJ behaviors: null SamplerSettings = identity; round-trip keeps
    //    null (= default) and non-default values; DjDeckControls are the authority -------------
    /// <summary>Loop player.</summary>
    public bool Loop { get; init; }

    /// <summary>
    /// Only used while TempoMarkers is empty: it becomes the position of the single flat stop in
    /// Markers, so it has no effect once any marker exists.
    /// </summary>
    public double GridOffset { get; init; }

    public bool Keylock { get; init; }

    /// <summary>
    /// Starts at 0 with a LoopLength of 0, so LoopBeats is 0 until a window is set.
    /// </summary>
    public double LoopStart { get; init; }

    /// <summary>
    /// Measured on the same axis as LoopStart; LoopBeats converts both ends through Grid, so a
    /// window crossing a tempo stop gives a beat count unlike the plain length.
    /// </summary>
    public double LoopLength { get; init; }

    /// <summary>Ruler beat labels: 8 labels starting at 1.</summary>
    public IReadOnlyList<double?> Points { get; init; } = Array.AsReadOnly([(double?)null, null, null, null, null, null, null, null]);

    /// <summary>
    /// On by default, so a deck built with no arguments starts quantized.
    /// </summary>
    public bool Quantize { get; init; } = true;

    // -- Effects -----------------------------------------------------------------------------
    /// <summary>Low/high filter position: midpoint off, <c>&lt; 0.5</c> low-pass to the left,
    /// <c>&gt; 0.5</c> high-pass to the right.</summary>
    public double Filter { get; init; }

    /// <summary>
    /// Starts at the enum's zero value when not set.
    /// </summary>
    public DjFxType Fx { get; init; }

    /// <summary>
    /// Starts at the midpoint of its range; a default record therefore has half wet signal, not a
    /// dry one.
    /// </summary>
    public double FxWet { get; init; } = 0.5;

    /// <summary>
    /// Starts at the midpoint, the same as FxWet.
    /// </summary>
    public double FxAmount { get; init; } = 0.5;

    // -- Loop geometry -------------------------------------------------------------------------
    public double LoopSize { get; init; } = 4;

    /// <summary>Frozen audible-loop window start in seconds (the in/out hotcue).</summary>
    public double? LoopIn { get; init; }

    // -- Tempo markers. A nonempty list REPLACES the
    //    flat source_tempo+grid_offset constraint wholesale — these are the markers moved onto
    //    the deck because extraction bakes tempo-adapted output at extract time: a deck that keeps
    //    flat metadata after beats/bands are baked into the clip is a second incompatible source of
    //    truth (the same one-concept-two-fields hazard the marker-primacy lesson exists for).
    //    Empty = a truthful flat grid from source_tempo+grid_offset, written back as an
    //    absent field exactly as before.
    /// <summary>Logical-second positions + tempo stops, ascending by position with the first at
    /// logical second 0.</summary>
    public IReadOnlyList<DjTempoMarker> TempoMarkers { get; init; } = [];

    /// <summary>Analyzer proposal awaiting one explicit confirm: never
    /// used for transport, never bakes anything, written under its own key.</summary>
    public IReadOnlyList<DjTempoMarker> SuggestedMarkers { get; init; } = [];

    // -- Derived transport state (mirrors the production xl.js computed properties) ---------

    /// <summary>The deck's tempo map: the markers, or one flat stop at source_tempo+grid_offset
    /// while no marker exists — so flat and marker-derived decks run the same arithmetic.</summary>
    public IReadOnlyList<DjTempoMarker> Markers =>
        TempoMarkers.Count > 0 ? TempoMarkers : [new DjTempoMarker(GridOffset, SourceTempo)];

    /// <summary>
    /// Grid is computed from SourceTempo and Markers on every read, so it is kept out of JSON;
    /// SourceTempo and TempoMarkers already hold everything needed to rebuild it.
    /// </summary>
    [JsonIgnore]
    public DjBeatGrid Grid => new(SourceTempo, Markers);

    /// <summary>Loop length in MUSIC beats: differs from LoopSize whenever the window crosses a
    /// tempo stop (the hypothesis's point).</summary>
    public double LoopBeats => Grid.Music(LoopStart + LoopLength) - Grid.Music(LoopStart);
}
