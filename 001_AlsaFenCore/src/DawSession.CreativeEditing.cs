using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>
    /// One clip per audio hitpoint: split at every transient strictly
    /// inside the clip. The first piece keeps the id, so selection and
    /// later references stay valid.
    /// </summary>
    public IReadOnlyList<UInt64> SliceAtHitpoints(UInt64 trackId, UInt64 clipId)
    {
        var clip = RequireClip(trackId, clipId) as AudioClipModel
            ?? throw new ArgumentException(
                "Slice at hitpoints needs an Arrangement audio clip.");
        var cuts = HitpointCuts(trackId, clip);
        if (cuts.Count == 0)
            throw new ArgumentException("No hitpoints inside the clip.");

        // New pieces take ids from the project counter; the first piece comes from the original
        // clip.
        var nextId = Project.NextClipId;
        var pieces = new List<ClipModel>();
        // Each Split cuts the remaining right-hand piece, so cuts are expected in ascending order;
        // a cut that Split declines is skipped and does not consume an id.
        ClipModel rest = clip;
        foreach (var cut in cuts)
            if (rest.Split(cut, nextId, Project.Tempo, Project.TempoMap)
                is var (left, right))
            {
                pieces.Add(left);
                rest = right;
                nextId++;
            }
        // The last right-hand piece runs to the original clip end; with no successful split it is
        // the clip itself, unchanged.
        pieces.Add(rest);

        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks, t => t.Id != trackId ? t
                : t with
                {
                    Clips = [..t.Clips.RemoveAll(c => c.Id == clipId)
                        .AddRange(pieces).OrderBy(c => c.Start)],
                }),
            NextClipId = nextId,
        }, "Slice at Hitpoints");
        SelectClips(pieces.Select(c => (trackId, c.Id)));
        return [.. pieces.Select(c => c.Id)];
    }

    /// <summary>
    /// Warp markers from audio transients: each hitpoint becomes a marker at
    /// its detected second, turning a static take into a time-warpable one.
    /// Markers already present (the clip ends, prior warp points) are kept,
    /// except where a hitpoint replaces one. Optionally quantizes the new
    /// markers to a beat grid. Returns the number of markers added.
    /// </summary>
    public int HitpointsToWarpMarkers(UInt64 trackId, UInt64 clipId,
        double quantize = 0, double strength = 1)
    {
        var original = RequireAudioClip(trackId, clipId);
        if (original.Reverse)
            throw new ArgumentException("Turn Reverse off to create warp markers.");
        if (!double.IsFinite(quantize) || quantize < 0 || quantize > 4 ||
            (quantize > 0 && quantize < 1.0 / 64.0))
            throw new ArgumentException("Quantize grid must be 0 (off) or 1/64..4 beats.");
        if (!double.IsFinite(strength) || strength < 0 || strength > 1)
            throw new ArgumentException("Quantize strength must be 0..1.");

        var tempo = Project.Tempo;
        var hits = Hitpoints(trackId, clipId);
        if (hits.Count == 0)
            throw new ArgumentException("No hitpoints inside the clip.");

        // A static clip gets its implicit markers materialized first, so
        // adding warp points never silently discards the clip's own timing.
        var warped = original.IsWarped
            ? original
            : original.WithPitch(original.PitchSemitones, repitch: false, tempo) with
            { Stretch = false };
        // Reached only for a clip that is still unwarped after the conversion above: two markers
        // span the clip, mapping beat 0 to SourceStart and beat Length to the source second its
        // current tempo reaches.
        var markers = warped.IsWarped
            ? warped.WarpMarkers
            : [new WarpMarker(0, warped.SourceStart),
                new WarpMarker(warped.Length,
                    warped.SourceStart + warped.Length *
                        warped.SecondsPerBeat(tempo))];
        // Old markers within HoldGap seconds of any hitpoint are dropped, so each hitpoint
        // replaces rather than duplicates a nearby existing marker.
        var list = markers.Where(m => !hits.Any(
            h => Math.Abs(h.Seconds - m.Seconds) < HoldGap)).ToList();

        var added = 0;
        foreach (var hit in hits)
        {
            // The beat is read from the original marker set, not from list, so hits added earlier
            // in this loop never bend the mapping for later hits.
            var beat = WarpMath.Beat(markers, hit.Seconds);
            if (quantize > 0)
            {
                // Pull by strength only — strength < 1 keeps the feel.
                var target = Math.Round(
                    (original.Start + beat) / quantize) * quantize -
                    original.Start;
                // Example: beat 1.1 on a 0.25 grid with the clip at 0 targets 1.0; strength 0.5
                // gives 1.05, strength 0 leaves 1.1.
                beat += (target - beat) * strength;
            }
            // A snapped marker must keep source order, or WarpMath sees a
            // backwards segment; hits that collapse onto a neighboring
            // marker are already effectively there.
            var below = list.Where(m => m.Seconds < hit.Seconds)
                .Select(m => m.Beat).DefaultIfEmpty(double.NegativeInfinity)
                .Max();
            var above = list.Where(m => m.Seconds > hit.Seconds)
                .Select(m => m.Beat).DefaultIfEmpty(double.PositiveInfinity)
                .Min();
            // The 1/64-beat margin on both sides keeps each segment strictly forward in beats; a
            // hit that would land within it of a neighbor is skipped and not counted in added.
            if (beat <= below + 1.0 / 64 || beat >= above - 1.0 / 64) continue;
            list.Add(new WarpMarker(beat, hit.Seconds));
            added++;
        }
        // Markers are stored in source-second order, which is the order the below and above checks
        // assume.
        var sorted = ImmutableList.ToImmutableList(list.OrderBy(m => m.Seconds));
        UpdateAudioClip(trackId, clipId, _ => warped with
        {
            Warp = true, Reverse = false, WarpMarkers = sorted,
        }, quantize > 0 ? "Quantize Audio" : "Create Warp Markers");
        return added;
    }

    /// <summary>
    /// Transients become MIDI notes: a new MIDI track (below the clip's
    /// group, left of the returns) gets one note per hitpoint at
    /// <paramref name="pitch"/>. Velocity is the transient's strength when
    /// <paramref name="dynamicVelocity"/> is on (loud hits play loud), else a
    /// fixed 100. Returns the track and its new MIDI clip.
    /// </summary>
    public (UInt64 Track, UInt64 Clip) HitpointsToMidi(UInt64 trackId,
        UInt64 clipId, Int32 pitch = 36, Boolean dynamicVelocity = true,
        Double noteLength = 0.25)
    {
        var clip = RequireClip(trackId, clipId) as AudioClipModel
            ?? throw new ArgumentException(
                "Create MIDI notes needs an Arrangement audio clip.");
        if (pitch < 0 || pitch > 127)
            throw new ArgumentException("Pitch must be 0..127.");
        if (!double.IsFinite(noteLength) || noteLength < 1.0 / 64.0 || noteLength > 16)
            throw new ArgumentException("Note length must be 1/64..16 beats.");
        var hits = Hitpoints(trackId, clipId);
        if (hits.Count == 0)
            throw new ArgumentException("No hitpoints inside the clip.");
        // The undo group makes track creation, rename, clip creation and note fill a single undo
        // step.
        using var undo = BeginUndoGroup("Create MIDI Notes from Hitpoints");
        var tracks = Project.Tracks;
        var subtree = Project.Subtree(trackId);
        // The new track goes right after the last track of the clip's subtree, so a clip inside a
        // group does not get a track inserted into that group.
        var index = tracks.IndexOf(subtree[^1]) + 1;
        var midiId = CreateTrack(TrackType.Midi,
            Math.Min(index, Project.ReturnsStart));
        RenameTrack(midiId, clip.Name + " Hits");
        var clipIdNew = CreateMidiClip(midiId, clip.Start, clip.Length,
            clip.Name + " Hits");
        // Note ids start at 1 and follow hitpoint order.
        var notes = ImmutableList.ToImmutableList(hits.Select((h, i) =>
            new NoteModel(i + 1, pitch, h.Beat, noteLength,
                (int)Math.Round(127 * (dynamicVelocity ? Math.Clamp(Decibels.ToGain(h.LevelDb), 0.1, 1) : 100.0 / 127)))));
        UpdateMidiClip(midiId, clipIdNew, c => c with { Notes = notes, NextNoteId = notes.Count + 1 },
            "Create MIDI Notes from Hitpoints");
        return (midiId, clipIdNew);
    }

    /// <summary>
    /// Transients become arranger locators — one "Name N" marker per
    /// hitpoint, to navigate or cut by. Returns how many were added.
    /// </summary>
    public Int32 HitpointsToMarkers(UInt64 trackId, UInt64 clipId)
    {
        var clip = RequireClip(trackId, clipId) as AudioClipModel
            ?? throw new ArgumentException(
                "Create markers needs an Arrangement audio clip.");
        var hits = Hitpoints(trackId, clipId);
        if (hits.Count == 0)
            throw new ArgumentException("No hitpoints inside the clip.");
        using var undo = BeginUndoGroup("Create Markers from Hitpoints");
        for (var i = 0; i < hits.Count; i++)
            AddMarker($"{clip.Name} {i + 1}", clip.Start + hits[i].Beat, 0);
        return hits.Count;
    }

    /// <summary>
    /// Pencil edit: stores one sample edit overriding a source channel from a
    /// frame onward — a click removal, a repaired defect. The stroke is cut
    /// at the end of the file and shown on the waveform.
    /// </summary>
    public void DrawWaveform(UInt64 trackId, UInt64 clipId, Int32 channel,
        Int64 frame, IReadOnlyList<Single> values)
    {
        var clip = RequireAudioClip(trackId, clipId);
        // Channel and frame are checked against the file on disk, not the clip's trimmed range.
        var info = Samples.Load(clip.FilePath).Item2;
        if (channel < 0 || channel >= info.Channels)
            throw new ArgumentException($"Channel must be 0..{info.Channels - 1}.");
        if (frame < 0 || frame >= (long)info.Frames || values.Count == 0)
            throw new ArgumentException("The stroke must start inside the audio file.");
        // Values past the end of the file are dropped; for example 500 values at frame 9,800 of a
        // 10,000-frame file keep 200.
        var count = (int)Math.Min(values.Count, (long)info.Frames - frame);
        var stroke = new SampleEdit(channel, frame,
            ImmutableCollectionsMarshal.AsImmutableArray(values.Take(count).ToArray()));
        // Strokes are appended, so a later stroke over the same frames is stored after earlier
        // ones.
        UpdateAudioClip(trackId, clipId,
            c => c with { SampleEdits = c.SampleEdits.Add(stroke) },
            "Draw Waveform");
    }

    /// <summary>
    /// Clears every pencil edit on a clip —
    /// the waveform shows the source again.
    /// </summary>
    public void ClearWaveformEdits(UInt64 trackId, UInt64 clipId)
    {
        // Returning early when there is nothing to clear avoids an empty undo step.
        if (RequireAudioClip(trackId, clipId).SampleEdits.Count == 0) return;
        UpdateAudioClip(trackId, clipId, c => c with { SampleEdits = [] },
            "Restore Original Audio");
    }

    /// <summary>Turns VariAudio on or off for a clip — on, a clip without
    /// segments is analyzed first; segments carry detected notes, pitch offsets
    /// and per-note formant shifts. Off, the clip plays unprocessed again.
    /// Undoable.</summary>
    public void SetVariAudioEnabled(UInt64 trackId, UInt64 clipId, Boolean enabled)
    {
        var clip = RequireAudioClip(trackId, clipId);
        // Skips only when there is nothing to do: already off, or already on with segments
        // present. Enabling a clip that is on but has no segments still runs the analysis.
        if (clip.VariAudio == enabled && (clip.VariAudioSegments.Count > 0 || !enabled))
            return;
        var segments = clip.VariAudioSegments;
        if (enabled && segments.Count == 0)
        {
            // Analysis runs only when the clip has no segments, so existing edits survive toggling
            // off and on again.
            var analyzed = Samples.VariAudioSegments(clip, Project.Tempo);
            segments = [..analyzed];
        }
        UpdateAudioClip(trackId, clipId,
            c => c with { VariAudio = enabled, VariAudioSegments = segments },
            enabled ? "Enable VariAudio" : "Disable VariAudio");
    }

    /// <summary>Replaces the whole VariAudio segment set of a clip — used to apply
    /// a drag (pitch, formant, split, merge) as one editable edit and undo
    /// step.</summary>
    public void SetVariAudioSegments(UInt64 trackId, UInt64 clipId,
        IEnumerable<VariAudioSegment> segments)
    {
        // Segments are stored sorted by start beat whatever order the caller supplies.
        var sorted = ImmutableList.ToImmutableList(
            segments.OrderBy(s => s.StartBeat));
        UpdateAudioClip(trackId, clipId,
            c => c.WithVariAudioSegments(sorted, Project.Tempo),
            "Edit VariAudio");
    }

    /// <summary>Snaps the chosen VariAudio notes (one, a few, or all, by id) to the
    /// project scale, or to the nearest semitone when no scale is set.</summary>
    public void QuantizeVariAudioPitch(UInt64 trackId, UInt64 clipId,
        Int32? segmentId = null, IReadOnlyCollection<Int32>? segmentIds = null)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var picked = Picked(segmentId, segmentIds);
        // With scale mode off both root and scale are null, which QuantizeTarget receives as no
        // scale.
        Int32? root = Project.ScaleMode ? Project.RootNote : null;
        MusicalScaleKind? scale = Project.ScaleMode ? Project.Scale : null;
        var updated = ImmutableList.ToImmutableList(clip.VariAudioSegments.Select(s =>
        {
            if (!picked(s.Id)) return s;
            // Quantizing works from the currently heard pitch, then stores the result as an offset
            // from the detected pitch, clamped per segment.
            var effective = s.DetectedPitch + s.PitchOffset;
            var wanted = VariAudioEditing.QuantizeTarget(effective, root, scale);
            return s with { PitchOffset = VariAudioEditing.ClampOffset(s, wanted - s.DetectedPitch) };
        }));
        UpdateAudioClip(trackId, clipId,
            c => c.WithVariAudioSegments(updated, Project.Tempo),
            "Quantize VariAudio Pitch");
    }

    /// <summary>Straightens the chosen VariAudio notes (one, a few, or all).
    /// <paramref name="amount"/> (0..1) scales how far; it is stored, so lowering
    /// it later loosens the same note rather than undoing it outright.</summary>
    public void StraightenVariAudioPitch(UInt64 trackId, UInt64 clipId,
        Double amount = 1.0, Int32? segmentId = null,
        IReadOnlyCollection<Int32>? segmentIds = null)
    {
        var clip = RequireAudioClip(trackId, clipId);
        // Out-of-range amounts are clamped rather than rejected.
        var clamped = Math.Clamp(amount, 0, 1);
        var picked = Picked(segmentId, segmentIds);
        var updated = ImmutableList.ToImmutableList(clip.VariAudioSegments
            .Select(s => picked(s.Id) ? s with { Straighten = clamped } : s));
        UpdateAudioClip(trackId, clipId,
            c => c.WithVariAudioSegments(updated, Project.Tempo),
            "Straighten VariAudio Pitch");
    }

    /// <summary>Resets the chosen VariAudio notes (one, a few, or all by id) to
    /// their detected pitch — offset and straighten back to neutral.</summary>
    public void ResetVariAudio(UInt64 trackId, UInt64 clipId,
        Int32? segmentId = null, IReadOnlyCollection<Int32>? segmentIds = null)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var picked = Picked(segmentId, segmentIds);
        var updated = ImmutableList.ToImmutableList(clip.VariAudioSegments
            .Select(s => picked(s.Id) ? s with { PitchOffset = 0, Straighten = 0 } : s));
        UpdateAudioClip(trackId, clipId,
            c => c.WithVariAudioSegments(updated, Project.Tempo),
            "Reset VariAudio");
    }

    /// <summary>
    /// Moves the chosen VariAudio notes (the given ids, or all) by
    /// <paramref name="semitones"/>, as one undoable edit. With snap the
    /// resulting pitches land on the semitone grid.
    /// </summary>
    public void TransposeVariAudioNotes(UInt64 trackId, UInt64 clipId,
        Double semitones, IReadOnlyCollection<Int32>? segmentIds = null,
        Boolean snap = true)
    {
        if (!double.IsFinite(semitones))
            throw new ArgumentException("semitones must be a number.");
        var clip = RequireAudioClip(trackId, clipId);
        // Transpose takes no single id; a null or empty list moves every note.
        var picked = Picked(null, segmentIds);
        var updated = ImmutableList.ToImmutableList(clip.VariAudioSegments
            .Select(s => picked(s.Id)
                ? VariAudioEditing.Transpose(s, semitones, snap) : s));
        UpdateAudioClip(trackId, clipId,
            c => c.WithVariAudioSegments(updated, Project.Tempo),
            "Transpose VariAudio Notes");
    }

    static Func<Int32, Boolean> Picked(Int32? segmentId,
        IReadOnlyCollection<Int32>? segmentIds)
    {
        // A non-empty list wins, and a single id passed alongside it is added to the set. An empty
        // list counts as no list.
        if (segmentIds is { Count: > 0 })
        {
            var ids = segmentIds.ToHashSet();
            if (segmentId is { } extra) ids.Add(extra);
            return ids.Contains;
        }
        return segmentId is { } id
            ? (Func<Int32, Boolean>)(s => s == id)
            : _ => true;
    }

    /// <summary>Extracts a clip's VariAudio notes as a MIDI clip on a new MIDI
    /// track — below the clip's group, left of the returns.</summary>
    public (UInt64 Track, UInt64 Clip) VariAudioToMidi(UInt64 trackId, UInt64 clipId)
    {
        var clip = RequireClip(trackId, clipId) as AudioClipModel
            ?? throw new ArgumentException(
                "VariAudio needs an Arrangement audio clip.");
        var segments = clip.VariAudioSegments;
        if (segments.Count == 0)
            throw new ArgumentException("No VariAudio notes inside the clip.");
        using var undo = BeginUndoGroup("Extract MIDI from VariAudio");
        var tracks = Project.Tracks;
        var subtree = Project.Subtree(trackId);
        var index = tracks.IndexOf(subtree[^1]) + 1;
        var midiId = CreateTrack(TrackType.Midi,
            Math.Min(index, Project.ReturnsStart));
        RenameTrack(midiId, clip.Name + " Melody");
        var clipIdNew = CreateMidiClip(midiId, clip.Start, clip.Length,
            clip.Name + " Melody");
        // Note conversion follows the stored segment order, which SetVariAudioSegments keeps
        // sorted by start.
        // Each note sounds its segment's target pitch, rounded to the nearest semitone.
        var notes = ImmutableList.ToImmutableList(segments.Select((s, i) => new NoteModel(i + 1,
            (int)Math.Clamp(Math.Round(s.TargetPitch), 0, 127), s.StartBeat, s.LengthBeats, 100)));
        UpdateMidiClip(midiId, clipIdNew, c => c with { Notes = notes, NextNoteId = notes.Count + 1 },
            "Extract MIDI from VariAudio");
        return (midiId, clipIdNew);
    }

    /// <summary>
    /// Runs the automatic arrange over the source clips in an Arranger range of
    /// the current project; returns the analyzed and intro seconds.
    /// </summary>
    public (Double AnalyzedEnd, Double IntroEnd) AutoArrangeSource(
        Double? from = null, Double? to = null) =>
        AutoArrangeSource(Project, from, to);
}
