using System.Collections.Generic;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>
/// What the last scene/MIDI capture produced: the captured clips, the span
/// they cover, and the tempo detected from them (if any).
/// </summary>
public sealed record MidiCaptureResult(
    IReadOnlyList<(ulong TrackId, ulong ClipId)> Clips,
    ulong? SceneId,
    double Start,
    double Length,
    double? DetectedTempo = null,
    double TempoConfidence = 0,
    bool TempoApplied = false);

/// <summary>
/// A note edit, kept reversible: the note of a clip on a track, kept here so
/// undo/redo can swap it back and forth.
/// </summary>
public sealed record MidiNoteEdit(ulong TrackId, ulong ClipId, NoteModel Note);
