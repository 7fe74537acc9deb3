/*
 * Immutable records describing a DJ mixer state: global mix values plus one settings record per
 * entry in Decks.
 */
namespace AlsaFen.Core;

public sealed record DjSettings(
    IReadOnlyList<DjDeckSettings> Decks,
    double Crossfader,
    double PhonesMix,
    double PhonesGain
);

/// <summary>
/// Trailing parameters have defaults so callers may omit them; Points entries may be null, and
/// TempoMarkers defaults to null, not an empty list.
/// </summary>
public sealed record DjDeckSettings(
    ulong TrackId,
    ulong SceneId,
    double SourceTempo,
    double Volume,
    double Trim,
    double Low,
    double Mid,
    double High,
    bool Cue,
    IReadOnlyList<double?> Points,
    bool Loop,
    double LoopStart,
    double LoopLength,
    double GridOffset = 0,
    bool Keylock = false,
    bool Quantize = true,
    double Filter = 0,
    DjFxType Fx = DjFxType.None,
    double FxWet = 0.5,
    double FxAmount = 0.5,
    double LoopSize = 4,
    IReadOnlyList<DjTempoMarker>? TempoMarkers = null
);
