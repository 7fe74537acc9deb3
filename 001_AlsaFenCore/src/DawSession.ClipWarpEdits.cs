/*
 * Track arming, input routing and monitoring, master volume and pan, track selection, and audio
 * and MIDI clip edits: creation, import, gain, warping, warp markers, reverse, length limits,
 * deletion and moves. Each public method first checks its arguments against the current Project
 * and throws ArgumentException on bad input, then commits through Update, UpdateTrack,
 * UpdateAudioClip or PlaceClip with an undo label. Edits that touch several things, such as
 * importing into a new track or moving a clip together with its automation, run inside
 * BeginUndoGroup so they undo as one step. Warped clips keep a beat-to-source-seconds map in
 * WarpMarkers, which WarpMath reads both ways; enabling warp seeds it, a tempo change rescales it,
 * and disabling folds it back into SourceStart and Length.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>A session that serializes model changes and pushes only the audio-engine effects
/// to the live engine.</summary>
public sealed partial class DawSession : IDisposable
{
    public void SetTrackArm(ulong id, bool arm, bool? exclusive = null)
    {
        RequireTrackIndex(id);
        // A null exclusive falls back to the session-wide ExclusiveArm setting.
        var clearOthers = exclusive ?? ExclusiveArm;
        // Arming is refused for tracks without clips and for disabled tracks; disarming skips both
        // checks.
        if (arm && !Project.FindTrack(id).HasClips)
        {
            throw new ArgumentException("Only audio and MIDI tracks can be armed.");
        }

        if (arm && DisabledTracks.IsOff(Project, Project.FindTrack(id)))
        {
            throw new ArgumentException("The track is disabled. Enable it before recording.");
        }
        // In one update the target gets the new arm state, and when arming exclusively every other
        // armed track is disarmed; disarming leaves other tracks alone.
        Update(
            p => p with
            {
                Tracks = MapTracks(p.Tracks, t => t.Id == id ? t with { Arm = arm }
                    : (clearOthers && arm && t.Arm ? t with { Arm = false } : t)),
            },
            arm ? "Arm Track" : "Disarm Track");
    }

    /// <summary>Sets an audio track's input source. Not automatable and muting the input is not
    /// part of monitoring.</summary>
    public void SetTrackInput(ulong id, int firstChannel, int channels)
    {
        var t = Project.FindTrack(id);
        if (t is not { Type: TrackType.Audio })
        {
            throw new ArgumentException("Audio input can only be set on audio tracks.");
        }

        // -1 means no input; there is no upper bound on firstChannel here, only channels is
        // limited to 1 or 2.
        if (firstChannel < -1 || channels is < 1 or > 2)
        {
            throw new ArgumentException("Input must be a channel >= 0 (or -1 for none) with 1 or 2 channels.");
        }

        UpdateTrack(id, t => t with { InputChannel = firstChannel, InputChannels = channels }, "Set Track Input");
    }

    public void SetTrackMidiInputChannel(ulong id, int channel)
    {
        // -1 is accepted alongside the sixteen channels 0..15.
        if (Project.FindTrack(id) is not { Type: TrackType.Midi } || channel is < -1 or > 15)
        {
            throw new ArgumentException("MIDI input requires a MIDI track and channel -1..15.");
        }

        UpdateTrack(id, t => t with { MidiInputChannel = channel }, "Set MIDI Input Channel");
    }

    /// <summary>Stores the stable MIDI input endpoint persistently while applying it as soon as
    /// the low-latency native MIDI adapter is available.</summary>
    public void SetTrackMidiInputPort(ulong id, string? portId, string name = "")
    {
        if (Project.FindTrack(id) is not { Type: TrackType.Midi } || !MidiInputRouting.IsValidPortId(portId))
        {
            throw new ArgumentException("MIDI input requires a MIDI track and a port ID up to255 UTF-8 bytes without NUL.");
        }

        if (name is null || name.Length > MaxTakeLanes || name.Contains('\0'))
        {
            throw new ArgumentException("Invalid MIDI input display name.");
        }

        // The engine is told about the port before the model records it, so the live routing
        // changes at once.
        _engine.SetTrackMidiInputPort(id, portId);
        // An empty port id also clears the stored display name.
        UpdateTrack(id, t => t with { MidiInputPortId = portId, MidiInputPortName = portId.Length == 0 ? "" : name }, "Set MIDI Input Port");
    }

    /// <summary>Sets and persists an audio track's monitor choice.</summary>
    public void SetTrackMonitor(ulong id, MonitorMode mode)
    {
        if (Project.FindTrack(id) is not { Type: TrackType.Audio })
        {
            throw new ArgumentException("Monitoring can only be set on audio tracks.");
        }

        UpdateTrack(id, t => t with { Monitor = mode }, "Set Monitor");
    }

    public void SetMasterVolume(double db)
    {
        // Id 0 is used for the master in automation; the clamped value goes to TouchAutomated
        // before the model update commits it.
        TouchAutomated(0, AutomationTarget.Volume, Decibels.Clamp(db));
        Update(p => p with { Master = p.Master with { VolumeDb = Decibels.Clamp(db) } }, "Set Master Volume");
    }

    public void SetMasterPan(double pan)
    {
        TouchAutomated(0, AutomationTarget.Pan, ClampPan(pan));
        Update(p => p with { Master = p.Master with { Pan = ClampPan(pan) } }, "Set Master Pan");
    }

    public void SelectTrack(ulong? id)
    {
        // Null and 0 are accepted without a track lookup; any other id must exist.
        if (id is { } tid && tid != 0)
        {
            RequireTrackIndex(tid);
        }

        // Any time selection is always cleared; the call returns early only when the id is
        // unchanged and there was no range to clear, otherwise live input is refreshed and
        // listeners are notified.
        var hadRange = TimeSelection is not null;
        TimeSelection = null;
        if (SelectedTrackId == id && !hadRange)
        {
            return;
        }

        SelectedTrackId = id;
        UpdateLiveInput();
        RaiseChanged();
    }

    // ------------------------------------------------------------------ Clips

    public ulong CreateMidiClip(ulong trackId, double start, double length, string? name = null)
    {
        var track = RequireMidiTrack(trackId);
        ValidateClipRange(start, length);
        // The id is read before PlaceClip, which is expected to claim it, and is then used to
        // select the new clip.
        var id = Project.NextClipId;
        // Without a name the clip takes the track's name; it starts with no notes.
        var clip = new MidiClipModel(id, name ?? track.Name, start, length, ImmutableList<NoteModel>.Empty, 1, null);
        PlaceClip(trackId, clip, "Insert MIDI Clip");
        SelectClip(trackId, id);
        return id;
    }

    /// <summary>Copies an audio file into this document's import folder and adds it to a
    /// (resolved-or-new audio) track as an audio clip. With no track given, insert a dedicated
    /// one at the end. One undo step; returns the track the clip is on and the new clip id.</summary>
    public (ulong TrackId, ulong ClipId) ImportAudio(string path, double start, ulong? trackId = null)
    {
        if (!double.IsFinite(start) || start < 0)
        {
            throw new ArgumentException("Start must be >= 0.");
        }

        var full = Path.GetFullPath(path);
        (ulong, SampleInfo info) clip;
        try
        {
            clip = Samples.Load(full);
        }
        catch (EngineException e)
        {
            // Engine load failures are turned into ArgumentException that names only the file, not
            // its full path.
            throw new ArgumentException($"“{Path.GetFileName(path)}” is not a supported audio file: {e.Detail}");
        }

        // Grouping keeps a possible new track and the clip placement in a single undo step.
        using var _ = BeginUndoGroup("Import Audio");
        // A preferred id that is missing or not an audio track does not fail; a new audio track is
        // created instead.
        var track = trackId is { } preferred && Project.FindTrack(preferred) is { Type: TrackType.Audio }
            ? preferred
            : CreateTrack(TrackType.Audio);
        var clipId = Project.NextClipId;
        // Seconds become beats as duration × tempo / 60, for example a 3 s file at 120 BPM gives 6
        // beats; anything shorter than 1/16 beat is raised to 1/16.
        var length = Math.Max(1.0 / 16, clip.info.Duration * Project.Tempo / 60);
        var clipModel = new AudioClipModel(clipId, Path.GetFileNameWithoutExtension(full), start, length, full);
        PlaceClip(track, clipModel, "Import Audio");
        SelectClip(track, clipId);
        return (track, clipId);
    }

    public void SetClipGain(ulong trackId, ulong clipId, double db)
        => UpdateAudioClip(trackId, clipId, c => c with { GainDb = Decibels.Clamp(db) }, "Set Clip Gain");

    /// <summary>Raises/lowers the volume curve over [from, to] (absolute beats) by
    /// <paramref name="deltaDb"/>. One undo step per drag.</summary>
    public void SetClipRangeGain(ulong trackId, ulong clipId, double from, double to, double deltaDb)
    {
        var clip = RequireAudioClip(trackId, clipId);
        if (!double.IsFinite(from) || !double.IsFinite(to) || !double.IsFinite(deltaDb))
        {
            throw new ArgumentException("Range and gain must be numbers.");
        }

        // The overlap of [from, to] with the clip's span must be positive, for example from 10 to
        // 12 on a clip spanning 12..16 overlaps by 0 and is rejected.
        if (Math.Min(to, clip.End) - Math.Max(from, clip.Start) < 1e-9)
        {
            throw new ArgumentException("The range is outside the clip.");
        }

        // The range is handed over relative to the clip start, so absolute beats 13..14 on a clip
        // starting at 12 become 1..2.
        UpdateAudioClip(trackId, clipId, c => c.WithRangeGain(from - c.Start, to - c.Start, deltaDb, Project.Tempo), "Set Range Volume");
    }

    public void ResetClipEnvelope(ulong trackId, ulong clipId)
        => UpdateAudioClip(trackId, clipId, c => c with { GainEnvelope = [] }, "Reset Clip Volume");

    public void SetClipFades(ulong trackId, ulong clipId, double? fadeIn, double? fadeOut)
        => SetClipsFades([(trackId, clipId)], fadeIn, fadeOut);

    /// <summary>Turns time warp on/off for a clip. On enable an editable 2-marker map is
    /// seeded (start sample at beat 0, end sample at the clip's length); the effective
    /// source/window are computed by the engine at play/export time. With
    /// <paramref name="detectTempo"/>, the detected native tempo is seeded too; an explicit
    /// width resize passes false so the seeded map remains.</summary>
    public void SetClipWarp(ulong trackId, ulong clipId, bool warp, bool detectTempo = true)
    {
        var clip = RequireAudioClip(trackId, clipId);
        // The call is a no-op only when the warp state already matches and the clip is neither
        // stretched nor repitched; otherwise it proceeds to clear those modes even if warp does
        // not change.
        if (clip.Warp == warp && !clip.Stretch && !clip.Repitch)
        {
            return;
        }
        // A tempo seed is sought only when warp turns on from off and detection is requested.
        double? seed = warp && detectTempo && !clip.Warp ? SourceBpm(trackId, clip) : null;

        // Pitch is re-applied through WithPitch and Stretch cleared before measuring, so span uses
        // the resulting seconds-per-beat.
        clip = clip.WithPitch(clip.PitchSemitones, false, Project.Tempo) with { Stretch = false };
        var tempo = Project.Tempo;
        var span = clip.Length * clip.SecondsPerBeat(tempo);
        // With a seed the clip is re-timed to the detected tempo, for example 4 s of source at 90
        // BPM becomes 6 beats; without one the length is kept.
        var warpedLength = seed is { } bpm ? Math.Max(1.0 / 16, span * bpm / 60) : clip.Length;
        // The enable branch clears Reverse and maps beat 0 to the current source start and the
        // clip end to start + span, so the same audio stays in the clip.
        var model = warp
            ? clip with
            {
                Warp = true,
                Reverse = false,
                WarpMarkers =
                [
                    new WarpMarker(0, clip.SourceStart),
                    new WarpMarker(warpedLength, clip.SourceStart + span),
                ],
                Length = warpedLength,
            }
            // Off: lock the rendered source span.
            : clip with
            {
                Warp = false,
                SourceStart = Math.Max(0, clip.SourceSeconds(0, tempo)),
                Length = Math.Max(1.0 / 16,
                    (clip.SourceSeconds(clip.Length, tempo) - clip.SourceSeconds(0, tempo))
                    / clip.SecondsPerBeat(tempo)),
                WarpMarkers = [],
            };
        // PlaceClip receives the whole model because Length may have changed as well.
        PlaceClip(trackId, model, warp ? "Warp Clip" : "Unwarp Clip");
    }

    /// <summary>Source tempo of a clip when its filename gives one or the detector has
    /// enough confidence (null otherwise).</summary>
    private double? SourceBpm(ulong trackId, AudioClipModel clip)
    {
        // A tempo read from the file name wins over detection.
        double? fromName = SourceTempo.FromName(clip.FilePath);
        if (fromName is { } bpm)
        {
            return bpm;
        }

        // Reversed clips and clips not placed on the track get no detection.
        if (clip.Reverse || Project.FindTrack(trackId)?.FindClip(clip.Id) is null)
        {
            return null;
        }

        try
        {
            var (from, to) = SourceRange(clip);
            var (id, info) = Samples.Load(clip);
            // A transient count is used as a plausibility check before the tempo detector is
            // trusted.
            var transients = Transients.Detect(Samples.Engine, id, info, from, to).Count;
            // Fewer than 8 transients, or fewer than one per two units of the source range, gives
            // no seed.
            if (transients < 8 || transients < (to - from) / 2)
            {
                return null; // too few or too sparse to trust
            }

            var result = DetectTempo(trackId, clip.Id);
            // Only a confident, steady detection is used, rounded to two decimals; listed failure
            // types yield null, other exceptions propagate.
            return result is not null && result.Confidence >= SmartTempoMinConfidence && !result.Varies
                ? Math.Round(result.Bpm, 2)
                : null;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    public void SetClipWarpMode(ulong trackId, ulong clipId, WarpMode mode)
    {
        var clip = RequireAudioClip(trackId, clipId);
        // Off is allowed on any clip, but other modes need warp already on.
        if (mode != WarpMode.Off && !clip.IsWarped)
        {
            throw new ArgumentException("Enable Warp first.");
        }

        if (clip.WarpMode == mode)
        {
            return;
        }

        // The Warp flag follows the mode, so choosing Off also turns warp off.
        UpdateAudioClip(trackId, clipId, c => c with { Warp = mode != WarpMode.Off, WarpMode = mode }, "Set Warp Mode");
    }

    /// <summary>All Beats-algorithm settings in one undoable edit (null = unchanged).</summary>
    public void SetClipBeatsOptions(ulong trackId, ulong clipId, double? preserve, BeatsLoop? loop, double? envelope)
    {
        var clip = RequireAudioClip(trackId, clipId);
        // 0 is a valid preserve value; otherwise it must lie in 1/32..16, so 0.02 is rejected.
        if (preserve is { } p && (!double.IsFinite(p) || p < 0 || (p > 0 && p is < 1.0 / 32 or > 16)))
        {
            throw new ArgumentException("Preserve must be 0 (transients) or 1/32..16 beats.");
        }

        if (envelope is { } ev && (!double.IsFinite(ev) || ev < 0 || ev > 1))
        {
            throw new ArgumentException("Transient envelope must be 0..1.");
        }

        if (loop is { } l && !Enum.IsDefined(l))
        {
            throw new ArgumentException("Unknown transient loop mode.");
        }

        // Null means unchanged; if every resulting value equals the current one, no undo step is
        // recorded.
        if (
            (preserve ?? clip.BeatsPreserve) == clip.BeatsPreserve
            && (loop ?? clip.BeatsLoop) == clip.BeatsLoop
            && (envelope ?? clip.BeatsEnvelope) == clip.BeatsEnvelope)
        {
            return;
        }

        UpdateAudioClip(
            trackId,
            clipId,
            c => c with
            {
                BeatsPreserve = preserve ?? c.BeatsPreserve,
                BeatsLoop = loop ?? c.BeatsLoop,
                BeatsEnvelope = envelope ?? c.BeatsEnvelope,
            },
            "Set Beats Options");
    }

    /// <summary>Adds an interior warp marker at a timeline beat (its source time comes from
    /// the current mapping, so the rendering doesn't change). Returns the marker index.</summary>
    public int AddWarpMarker(ulong trackId, ulong clipId, double beat)
    {
        var clip = RequireWarpedClip(trackId, clipId);
        // A beat closer than half the minimum marker gap to an existing marker counts as a
        // duplicate.
        if (!double.IsFinite(beat) || clip.WarpMarkers.Any(m => Math.Abs(m.Beat - beat) < WarpMarkerMinBeatGap / 2))
        {
            throw new ArgumentException("Invalid or duplicate warp marker position.");
        }

        // The new marker's source time comes from the current mapping at that beat.
        var marker = new WarpMarker(beat, WarpMath.Seconds(clip.WarpMarkers, beat));
        var markers = clip.WarpMarkers.Add(marker).OrderBy(m => m.Beat).ToImmutableList();
        UpdateAudioClip(trackId, clipId, c => c with { WarpMarkers = markers }, "Add Warp Marker");
        // The index is looked up after sorting, so it reflects the marker's place in beat order.
        return markers.IndexOf(marker);
    }

    /// <summary>Moves a warp marker's timeline position (clamped between its neighbours).</summary>
    public void MoveWarpMarker(ulong trackId, ulong clipId, int index, double newBeat)
    {
        var clip = RequireWarpedClip(trackId, clipId);
        if (index < 0 || index >= clip.WarpMarkers.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // Clamping to 1/64 beat inside each neighbour keeps markers strictly ordered, for example
        // neighbours at 2 and 4 allow 2.015625..3.984375; the first and last markers are unbounded
        // on their outer side.
        var lo = index > 0 ? clip.WarpMarkers[index - 1].Beat + 1.0 / 64 : double.MinValue;
        var hi = index < clip.WarpMarkers.Count - 1 ? clip.WarpMarkers[index + 1].Beat - 1.0 / 64 : double.MaxValue;
        var beat = Math.Clamp(newBeat, lo, hi);
        UpdateAudioClip(trackId, clipId, c => c with { WarpMarkers = c.WarpMarkers.SetItem(index, c.WarpMarkers[index] with { Beat = beat }) }, "Move Warp Marker");
    }

    public void RemoveWarpMarker(ulong trackId, ulong clipId, int index)
    {
        var clip = RequireWarpedClip(trackId, clipId);
        // The count check runs first, so with two markers any index, valid or not, gets
        // ArgumentException.
        if (clip.WarpMarkers.Count <= 2)
        {
            throw new ArgumentException("A warped clip needs at least two warp markers.");
        }

        if (index < 0 || index >= clip.WarpMarkers.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        UpdateAudioClip(trackId, clipId, c => c with { WarpMarkers = c.WarpMarkers.RemoveAt(index) }, "Delete Warp Marker");
    }

    /// <summary>Rescales the start→end warp mapping so the source plays at <paramref name="bpm"/>
    /// while the start sample stays anchored (non-destructive).</summary>
    public void SetClipOriginalTempo(ulong trackId, ulong clipId, double bpm)
    {
        var clip = RequireWarpedClip(trackId, clipId);
        if (!double.IsFinite(bpm) || bpm is < 5 or > 999)
        {
            throw new ArgumentException("Tempo must be 5..999 BPM.");
        }

        // The source time at beat 0 is the anchor that keeps its place.
        var origin = new WarpMarker(0, WarpMath.Seconds(clip.WarpMarkers, 0));
        var endSec = WarpMath.Seconds(clip.WarpMarkers, clip.Length);
        // Each marker's beat is recomputed from its seconds after the anchor at the new tempo, for
        // example 2 s after it at 120 BPM lands on beat 4.
        var markers = clip.WarpMarkers.Select(m => m with
        {
            Beat = origin.Beat + (m.Seconds - origin.Seconds) * bpm / 60,
        }).ToImmutableList();
        // The clip end keeps the same source second, and its beat on the new map becomes the new
        // length.
        var newLength = Math.Max(1.0 / 16, WarpMath.Beat(markers, endSec));
        PlaceClip(trackId, clip with { WarpMarkers = markers, Length = newLength }, "Set Clip Tempo");
    }

    /// <summary>Plays an audio clip backwards (non-destructive, silent on export as well).</summary>
    public void SetClipReverse(ulong trackId, ulong clipId, bool reverse)
        => UpdateAudioClip(trackId, clipId, c => c with { Reverse = reverse }, reverse ? "Reverse Clip" : "Unreverse Clip");

    public double? MaxClipLength(ulong trackId, ulong clipId)
    {
        // Null means no limit can be given: not an audio clip, stretched, or the sample is not
        // loaded.
        if (RequireEditableClip(trackId, clipId) is not AudioClipModel audio || audio.Stretch
            || !Samples.TryGet(audio.FilePath, out var sample))
        {
            return null;
        }

        if (audio.IsWarped)
        {
            // A warped clip can reach at most the beat where the map hits the end of the file.
            return Math.Max(1.0 / 16, WarpMath.Beat(audio.WarpMarkers, sample.Item2.Duration));
        }
        // With pitch automation the supported span follows the automated read rate.
        if (audio.HasPitchAutomation)
        {
            var supportedSpan = audio.SourcePitchCurve.BeatAtDistance(
                audio.SourceSpanSeconds(Project.Tempo) * Project.Tempo / 60);
            return Math.Max(1.0 / 16, supportedSpan);
        }

        if (audio.Repitch && audio.RepitchSourceSpanSeconds >= 0)
        {
            // A repitched clip is limited by its recorded source span when that is set, that is,
            // not negative.
            return Math.Max(1.0 / 16, audio.RepitchSourceSpanSeconds / audio.SecondsPerBeat(Project.Tempo));
        }

        // Otherwise the remaining source after SourceStart is converted to beats, for example a 10
        // s file from 2 s at 0.5 s per beat gives 16 beats.
        return Math.Max(1.0 / 16, (sample.Item2.Duration - audio.SourceStart) / audio.SecondsPerBeat(Project.Tempo));
    }

    public void DeleteClip(ulong trackId, ulong clipId)
    {
        RequireClip(trackId, clipId);
        // Every clip with that id on the track is removed.
        UpdateTrack(trackId, t => t with { Clips = t.Clips.RemoveAll(c => c.Id == clipId) }, "Delete Clip");
    }

    /// <summary>Moves a clip, optionally to another track (same type required), with its automation.</summary>
    public void MoveClip(ulong trackId, ulong clipId, double newStart, ulong? toTrackId = null)
    {
        var clip = RequireClip(trackId, clipId);
        var target = toTrackId ?? trackId;
        var targetTrack = Project.FindTrack(target) ?? throw new ArgumentException($"Unknown track id {target}.");
        // The target track type must match the clip kind: audio clips to audio tracks, any other
        // clip to MIDI tracks.
        if (targetTrack.Type != clip switch { AudioClipModel => TrackType.Audio, _ => TrackType.Midi })
        {
            throw new ArgumentException(
                clip is AudioClipModel ? "Audio clips can only be moved to audio tracks." : "MIDI clips can only be moved to MIDI tracks.");
        }

        ValidateClipRange(newStart, clip.Length);
        // Nothing happens when neither the track nor the start changes.
        if (target == trackId && newStart == clip.Start)
        {
            return;
        }

        var oldStart = clip.Start;
        var oldEnd = clip.End;
        var delta = newStart - oldStart;
        using (BeginUndoGroup("Move Clip"))
        {
            if (target != trackId)
            {
                // Automation within the range must follow the clip — don't leave it behind
                // on the origin track.
                var (newSource, newTarget) = TransferAutomationInRange(
                    Project.FindTrack(trackId)!, targetTrack, oldStart, oldEnd, delta);
                UpdateTrack(trackId, t => t with
                {
                    Clips = t.Clips.RemoveAll(c => c.Id == clipId && Math.Abs(c.Start - oldStart) < 1e-9),
                    Automation = newSource.Automation,
                }, "Move Clip");
                UpdateTrack(target, t => t with { Automation = newTarget.Automation }, "Move Clip");
            }
            else
            {
                // Same track: the clip exits and re-enters its own automation range.
                UpdateTrack(trackId, t => MoveAutomationInRange(t, oldStart, oldEnd, delta), "Move Clip");
            }

            // In both branches the clip is placed last, after its automation has been shifted by
            // the same delta.
            PlaceClip(target, clip with { Start = newStart }, "Move Clip");
        }

        // The selection follows the clip to its new track only if that clip was selected.
        if (SelectedClip?.Clip == clipId)
        {
            SelectClip(target, clipId);
        }
    }
}
