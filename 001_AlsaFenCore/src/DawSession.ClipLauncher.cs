/*
 * Manages the session clip grid: slot launch settings, launching and stopping clips and scenes
 * through the engine, recording into a slot, and copying clips between Session and Arrangement.
 * Edits replace the immutable project through Update or UpdateTrack with an undo label. Launch
 * paths first stop take audition and end repeat holds kept in _repeatHolds and mirrored to _sync,
 * then call the engine and StartForLaunch. A slot recording lives in _slotRecording:
 * RecordSessionClip creates it, PollSlotRecording previews MIDI takes and ends recording once the
 * length is reached, and FinishSlotRecording clears it and launches the finished take.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    // =====================================================================
    // Clip launch grid + DJ slot recording
    // =====================================================================

    // Session clips

    public void SetSessionClipLaunch(
        ulong trackId, ulong sceneId, LaunchMode? mode = null, double? quantization = null,
        bool useGlobalQuantization = false, bool? loop = null)
    {
        // Fails first if the track has no clip slots or the slot is empty. Quantization must be
        // finite and within 0..128 beats.
        var clip = RequireSessionClip(trackId, sceneId);
        if (quantization is { } q && (!double.IsFinite(q) || q < 0 || q > 128))
            throw new ArgumentException("Launch quantization must be 0..128 beats.");
        // The conditional binds looser than ??, so useGlobalQuantization wins over any given
        // quantization. A null Quantization later resolves to Project.LaunchQuantization at
        // launch.
        var updated = clip with
        {
            Mode = mode ?? clip.Mode,
            Quantization = useGlobalQuantization ? null : quantization ?? clip.Quantization,
            Loop = loop ?? clip.Loop,
        };
        // Replaces the slot as is, without refitting automation or advancing NextClipId as
        // SetSessionClip does.
        UpdateSessionClip(trackId, sceneId, updated, "Set Clip Launch");
    }

    public void SetSessionClipFollow(ulong trackId, ulong sceneId, FollowActionModel? follow)
    {
        var clip = RequireSessionClip(trackId, sceneId);
        if (follow is not null)
        {
            // Enum.IsDefined rejects integers cast to either action type that name no member.
            if (!Enum.IsDefined(follow.A) || !Enum.IsDefined(follow.B))
                throw new ArgumentException("Unknown follow action.");
            // The minimum time is 0.0625 beats.
            if (!double.IsFinite(follow.Time) || follow.Time < 1.0 / 16.0)
                throw new ArgumentException("Follow action time must be at least 1/16 beat.");
            if (!double.IsFinite(follow.ChanceA))
                throw new ArgumentException("Chance must be a number.");
            // Only ChanceA is checked and clamped; 1.5 becomes 1 and -0.2 becomes 0.
            follow = follow with { ChanceA = Math.Clamp(follow.ChanceA, 0, 1) };
            // A jump target must name an existing scene, otherwise RequireScene throws.
            foreach (var jump in new[] { follow.JumpA, follow.JumpB })
                if (jump is { } id) RequireScene(id);
        }
        UpdateSessionClip(trackId, sceneId, clip with { Follow = follow }, "Set Follow Action");
    }

    public void SetSessionClipSend(ulong trackId, ulong sceneId, ulong returnId, double? db)
    {
        var clip = RequireSessionClip(trackId, sceneId);
        // The send must point at a track flagged IsReturn.
        if (Project.FindTrack(returnId) is not { IsReturn: true })
            throw new ArgumentException($"Unknown return track id {returnId}.");
        // Only NaN is rejected; an infinite level is clamped, so +∞ becomes 0 dB and -∞ becomes
        // -70 dB.
        if (db is { } value && double.IsNaN(value))
            throw new ArgumentException("Send level must be a number.");
        // A null level removes the slot's own send level instead of storing one.
        var sends = db is { } level
            ? clip.SendsDb.SetItem(returnId, Math.Clamp(level, -70.0, 0.0))
            : clip.SendsDb.Remove(returnId);
        UpdateSessionClip(trackId, sceneId, clip with { SendsDb = sends }, "Set Clip Send");
    }

    // Launching

    private void EndRepeatHold(ulong trackId)
    {
        // Clears the repeat in _sync only when this track actually held one.
        if (_repeatHolds.Remove(trackId, out var sceneId))
            _sync.SetSessionRepeat(Project, trackId, sceneId, null);
    }

    public void LaunchClip(ulong trackId, ulong sceneId)
    {
        StopTakeAudition();
        // Launching the slot that is being recorded ends an open-ended recording instead of
        // launching.
        if (_slotRecording is { TrackId: var tr, SceneId: var sr } && tr == trackId && sr == sceneId)
        {
            FinishSessionRecording();
            return;
        }
        var clip = RequireSessionClip(trackId, sceneId);
        int index = Project.IndexOfScene(sceneId);
        // Any earlier hold on the track ends first, so relaunching a Repeat clip restarts it with
        // the current interval.
        EndRepeatHold(trackId);
        if (clip.Mode == LaunchMode.Repeat)
        {
            double interval = clip.Quantization ?? Project.LaunchQuantization;
            // With zero quantization the clip repeats every clip length; a 4-beat clip with
            // quantization 0 repeats every 4 beats.
            _sync.SetSessionRepeat(Project, trackId, sceneId, interval > 0 ? interval : clip.Clip.Length);
            _repeatHolds[trackId] = sceneId;
        }
        // A Toggle clip that the engine already plays at this scene index is stopped instead of
        // relaunched.
        if (clip.Mode == LaunchMode.Toggle && _engine.GetLauncherState(trackId).Playing == index)
        {
            StopTrack(trackId);
            return;
        }
        _engine.LaunchClip(trackId, index, clip.Quantization ?? Project.LaunchQuantization);
        StartForLaunch();
    }

    public void ReleaseClip(ulong trackId, ulong sceneId)
    {
        var clip = RequireSessionClip(trackId, sceneId);
        // Only Gate and Repeat clips respond to release; index -1 stops the track at the clip's
        // quantization.
        if (clip.Mode is LaunchMode.Gate or LaunchMode.Repeat)
        {
            EndRepeatHold(trackId);
            _engine.LaunchClip(trackId, -1, clip.Quantization ?? Project.LaunchQuantization);
        }
    }

    public void LaunchScene(ulong sceneId)
    {
        StopTakeAudition();
        var scene = RequireScene(sceneId);
        int index = Project.IndexOfScene(sceneId);
        // A scene tempo is applied when it differs from the project tempo, and also when the tempo
        // map is enabled, even if equal.
        if (scene.Tempo is { } tempo && (tempo != Project.Tempo || Project.TempoMap.Enabled))
            SetTempo(tempo);
        foreach (var t in Project.Tracks.Where(t => t.HasClips)) EndRepeatHold(t.Id);
        EndLiveTransition();
        // A scheduled transition takes over: only Changed is raised, with no engine launch and no
        // transport start.
        if (TryScheduleTransition(scene, index)) { RaiseChanged(); return; }
        _engine.LaunchScene(index, Project.LaunchQuantization);
        var state = _engine.GetTransportState();
        // A plain launch is remembered only while playing without count-in, with quantization
        // above zero, outside DJ mode, and when LoopKeeps accepts the current beat and boundary.
        if (state.Playing && !state.CountingIn && Project.LaunchQuantization > 0 && !DjEnabled)
        {
            double boundary = Boundary(state, Project.LaunchQuantization);
            if (LoopKeeps(state.Beat, boundary))
                _plainSceneLaunch = (sceneId, index, boundary);
        }
        StartForLaunch();
    }

    public void StopTrack(ulong trackId)
    {
        RequireSessionTrack(trackId);
        StopTakeAudition();
        EndRepeatHold(trackId);
        // Index -1 stops the track at the project quantization; the clip's own quantization is not
        // used.
        _engine.LaunchClip(trackId, -1, Project.LaunchQuantization);
    }

    public void StopAllClips()
    {
        StopTakeAudition();
        EndLiveTransition();
        _plainSceneLaunch = null;
        foreach (var t in Project.Tracks.Where(t => t.HasClips)) EndRepeatHold(t.Id);
        // Scene index -1 stops every track at the project quantization.
        _engine.LaunchScene(-1, Project.LaunchQuantization);
    }

    public void BackToArrangement()
    {
        EndLiveTransition();
        _plainSceneLaunch = null;
        // Only tracks with clip slots are returned to the arrangement.
        foreach (var t in Project.Tracks.Where(t => t.HasClips))
        {
            EndRepeatHold(t.Id);
            _engine.BackToArrangement(t.Id);
        }
    }

    public LauncherState LauncherState(ulong trackId) => _engine.GetLauncherState(trackId);
    /// <summary>
    /// True when any clip track's launcher reports that it overrides the arrangement.
    /// </summary>
    public bool IsArrangementOverridden => Project.Tracks.Any(t => t.HasClips && _engine.GetLauncherState(t.Id).Overriding);

    /// <summary>Starts the transport for a launch; in DJ mode it plays from the start marker.</summary>
    private void StartForLaunch()
    {
        // A running transport is left alone, so launches never relocate it.
        if (_engine.GetTransportState().Playing) return;
        if (!DjEnabled) Play();
        else
        {
            StopTakeAudition();
            // DJ mode locates to the start marker and plays the engine directly rather than
            // through Play.
            _engine.Locate(StartMarker);
            _engine.Play();
            RaiseChanged();
        }
    }

    // Capture + DJ slot recording

    /// <summary>Track + scene of an in-progress slot recording, if any.</summary>
    public (ulong TrackId, ulong SceneId)? RecordingSlot =>
        _slotRecording is { } r ? (r.TrackId, r.SceneId) : null;

    /// <summary>
    /// Records into a clip slot starting at a grid line: while playing, at the next grid line; while
    /// stopped, at the grid line of the start marker, where the transport is located.
    /// </summary>
    /// <param name="length">Beats, or null to record until <see cref="FinishSessionRecording"/> is called.</param>
    /// <param name="overwrite">
    /// Let an audio take replace the slot's clip, keeping its name, colour and on/off state; otherwise
    /// the slot must be empty.
    /// </param>
    public void RecordSessionClip(ulong trackId, ulong sceneId, double? length = null, bool overwrite = false)
    {
        StopTakeAudition();
        var track = RequireSessionTrack(trackId);
        RequireScene(sceneId);
        // A filled slot may be recorded over only with overwrite on an audio track; MIDI slots
        // must be empty.
        if (track.SessionClips.ContainsKey(sceneId) && (!overwrite || track.Type != TrackType.Audio))
            throw new ArgumentException("The slot already has a clip.");
        if (length is { } len && (!double.IsFinite(len) || len <= 0 || len > 1024))
            throw new ArgumentException("Record length must be 0..1024 beats.");

        var state = _engine.GetTransportState();
        // Only one recording may run: engine recording, _recordingActive and a slot recording each
        // block a new one.
        if (state.Recording || _recordingActive || _slotRecording is not null)
            throw new InvalidOperationException("Recording is already running.");
        if (!track.Arm) SetTrackArm(trackId, true);

        // Without launch quantization the grid is one beat.
        double grid = Project.LaunchQuantization > 0 ? Project.LaunchQuantization : 1;
        double start;
        if (state.Playing)
        {
            // Rounds up to the next grid line; beat 7.3 with grid 4 gives 8, and the epsilon keeps
            // a beat exactly on 8 at 8 instead of 12.
            start = Math.Ceiling(state.Beat / grid - 1e-9) * grid;
            // Index -1 stops the track's playing clip at the record start.
            _engine.LaunchClipAt(trackId, -1, start);
        }
        else
        {
            // Rounds the start marker down to a grid line; marker 5 with grid 4 gives 4.
            start = Math.Floor(StartMarker / grid + 1e-9) * grid;
            _engine.Locate(start);
            _engine.LaunchClip(trackId, -1, 0);
        }
        // A fixed length is rounded up to whole grid steps, at least one; length 5 with grid 4
        // gives 8, length 1 gives 4.
        _slotRecording = new SlotRecording(trackId, sceneId, start, grid)
        {
            Length = length is { } l ? Math.Max(grid, Math.Ceiling(l / grid - 1e-9) * grid) : null,
            PreviousAudioSlot = overwrite
                ? track.SessionClips.GetValueOrDefault(sceneId) : null,
        };
        _pendingRecordStart = start;
        _engine.SetLoopTakeRecording(false);             // slot takes are the session clips themselves
        _engine.SetRecord(true);
        RaiseChanged();
    }

    /// <summary>Ends an open-ended slot recording at the next grid line.</summary>
    public void FinishSessionRecording()
    {
        // Does nothing without a recording or when its length is already fixed.
        if (_slotRecording is not { } r || r.Length is not null) return;
        double beat = _engine.GetTransportState().Beat;
        // Beat 10.5, start 8, grid 4 gives ceil(0.625) = 1 step, so length 4 and the take ends at
        // beat 12.
        r.Length = Math.Max(r.Grid, Math.Ceiling((beat - r.Start) / r.Grid - 1e-9) * r.Grid);
        RaiseChanged();
    }

    private void PollSlotRecording(TransportState state)
    {
        if (_slotRecording is not { } r) return;
        // Preview applies only to MIDI tracks once recording has reached the slot start.
        if (state.Recording && state.Beat >= r.Start
            && Project.FindTrack(r.TrackId) is { Type: TrackType.Midi } track)
        {
            // Live preview while the MIDI slot is still recording.
            var clip = SessionClip(r.TrackId, r.SceneId);
            // The clip is rebuilt only when it is missing or its grid-rounded length has grown, so
            // the preview refreshes once per grid line.
            if (clip is null || Math.Abs(clip.Clip.Length - SlotLength(r, state.Beat)) > 1e-9)
                UpdateSlotTake(r, _recorder.NotesFor(r.TrackId, state.Beat), state.Beat);
        }
        if (r.Length is not { } length) return;
        // Waits until recording is running and the beat has reached start plus length.
        if (!state.Recording || state.Beat < r.Start + length)
            return;
        // Marks the take for launch and stops recording; FinishSlotRecording acts on the flag.
        r.Launch = true;
        _engine.SetRecord(false);
    }

    private void UpdateSlotTake(
        SlotRecording r, IReadOnlyList<MidiRecorder.RecordedNote> notes, double currentBeat)
    {
        if (Project.FindTrack(r.TrackId) is not { Type: TrackType.Midi } track) return;
        double length = SlotLength(r, currentBeat);
        double end = r.Start + length;
        // Keeps notes starting in [start, end); positions become relative to the slot start,
        // durations are cut at the end with a 1/64-beat minimum, and notes are numbered from 1.
        var clipNotes = notes.Where(n => n.Start >= r.Start - 1e-9 && n.Start < end - 1e-9)
            .Select((n, i) => n.ToModel(i + 1, Math.Max(0, n.Start - r.Start),
                Math.Max(1.0 / 64.0, Math.Min(n.Duration, end - n.Start))))
            .ToImmutableList();
        // The clip id is allocated once and reused, so each preview replaces the same clip.
        ulong id = r.ClipId ??= Project.NextClipId;
        var midi = new MidiClipModel(id,
            $"{track.Name} {Project.IndexOfScene(r.SceneId) + 1}",
            0, length, clipNotes, clipNotes.Count + 1);
        var existing = track.SessionClips.GetValueOrDefault(r.SceneId);
        // An existing slot keeps its settings and gets only the new clip.
        var slot = existing is null ? new SessionClipModel(midi) : existing with { Clip = midi };
        SetSessionClip(r.TrackId, r.SceneId, slot, "Record Clip", id + 1);
    }

    private void AddSlotAudioTake(SlotRecording r, RecordedTakeInfo take, string name)
    {
        // Seconds per beat; at 120 BPM that is 0.5.
        double spt = 60.0 / Project.Tempo;
        // Skips audio recorded before the slot start; a take from beat 6 into a slot starting at 8
        // at 0.5 s per beat gives an offset of 1 s.
        double offset = Math.Max(0, (r.Start - take.StartBeat) * spt);
        double duration = (double)take.Frames / take.SampleRate - offset;
        // Open-ended takes round up to the grid; 3.1 s at 0.5 s per beat is 6.2 beats, which grid
        // 4 makes 8.
        double length = r.Length ?? Math.Max(r.Grid,
            Math.Ceiling(duration / spt / r.Grid - 1e-6) * r.Grid);
        var clip = new AudioClipModel(r.ClipId ??= Project.NextClipId,
            $"{name} {Project.IndexOfScene(r.SceneId) + 1}",
            0, length, take.Path, offset, 0, 0, 0, false);
        // An overwritten slot keeps its settings and its old clip's name, colour and on/off state.
        var sceneClip = r.PreviousAudioSlot is { } previous
            ? previous with { Clip = clip with { Name = previous.Clip.Name, Color = previous.Clip.Color,
                Enabled = previous.Clip.Enabled } }
            : new SessionClipModel(clip);
        SetSessionClip(r.TrackId, r.SceneId, sceneClip, "Record Clip", clip.Id + 1);
    }

    private void FinishSlotRecording()
    {
        if (_slotRecording is not { } r) return;
        // The state is cleared before any launch, so a second call is a no-op.
        _slotRecording = null;
        // A completed take is launched from the end of the recorded length while the transport still plays.
        if (r.Launch && r.Length is { } length && SessionClip(r.TrackId, r.SceneId) is not null
            && _engine.GetTransportState().Playing)
            _engine.LaunchClipAt(r.TrackId, Project.IndexOfScene(r.SceneId), r.Start + length);
    }

    private static double SlotLength(SlotRecording r, double currentBeat) =>
        r.Length ?? Math.Max(r.Grid, Math.Ceiling((currentBeat - r.Start) / r.Grid - 1e-9) * r.Grid);

    // Session ⇄ Arrangement copies

    /// <summary>
    /// Copies a Session clip into the Arrangement at a beat, baking its automation and its send levels
    /// as automation lanes. Returns the new clip id.
    /// </summary>
    public ulong CopySessionClipToArrangement(ulong trackId, ulong sceneId, double at, ulong? toTrackId = null)
    {
        var source = RequireSessionClip(trackId, sceneId);
        if (!double.IsFinite(at) || at < 0) throw new ArgumentException("Position must be >= 0.");
        var track = RequireSessionTrack(toTrackId ?? trackId);
        RequireCompatibleClipTrack(source.Clip, track);
        ulong id = Project.NextClipId;
        // Groups placement and automation baking into one undo step.
        using var group = BeginUndoGroup("Copy to Arrangement");
        PlaceClip(track.Id, source.Clip with { Id = id, Start = at }, "Copy to Arrangement");
        var lanes = source.Automation;
        // Each send without an enabled lane for that send becomes a constant lane with one point
        // at beat 0.
        foreach (var send in source.SendsDb.Where(s => !lanes.Any(l =>
            l.Target == AutomationTarget.Send(s.Key) && l.Enabled)))
            lanes = lanes.Add(new AutomationLane(AutomationTarget.Send(send.Key),
                [new AutomationPoint(0, send.Value)]));
        // Lanes are transferred from the source track to the target track, then baked over the
        // clip's length at the new position.
        BakeSessionAutomation(track.Id, at, source.Clip.Length,
            TransferAutomation(Project.FindTrack(trackId)!, track, lanes, true));
        return id;
    }

    /// <summary>
    /// Copies an Arrangement clip into a Session slot, with the source track's enabled automation sliced
    /// to the clip's span.
    /// </summary>
    public void CopyArrangementClipToSession(ulong trackId, ulong clipId, ulong sceneId, ulong? toTrackId = null)
    {
        var clip = RequireClip(trackId, clipId);
        RequireScene(sceneId);
        var track = RequireSessionTrack(toTrackId ?? trackId);
        RequireCompatibleClipTrack(clip, track);
        ulong id = Project.NextClipId;
        // The copy starts at beat 0 in the slot; lanes without points or not enabled are left out
        // before slicing to the clip span.
        SetSessionClip(track.Id, sceneId, new SessionClipModel(clip with { Id = id, Start = 0 })
        {
            Automation = TransferAutomation(Project.FindTrack(trackId)!, track,
                Project.FindTrack(trackId)!.Automation
                    .Where(l => l.Enabled && l.Points.Count > 0)
                    .Select(l => SliceAutomation(trackId, l, clip.Start, clip.End)), true),
        }, "Copy to Session", id + 1);
    }

    private static void RequireCompatibleClipTrack(ClipModel clip, TrackModel track)
    {
        // MIDI clips need MIDI tracks and all other clips need non-MIDI tracks.
        if ((clip is MidiClipModel) != (track.Type == TrackType.Midi))
            throw new ArgumentException("Audio clips go to audio tracks, MIDI clips to MIDI tracks.");
    }

    /// <summary>
    /// Puts a clip into a slot as one undo step, fitting its automation to the clip and advancing the
    /// next clip id.
    /// </summary>
    private void SetSessionClip(ulong trackId, ulong sceneId, SessionClipModel clip, string label, ulong nextClipId) =>
        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks, t => t.Id != trackId ? t : t with
            {
                SessionClips = t.SessionClips.SetItem(sceneId,
                    clip with { Automation = FitSessionAutomation(trackId, clip, clip.Clip.Length) }),
            }),
            NextClipId = Math.Max(p.NextClipId, nextClipId),
        }, label);

    /// <summary>
    /// The undo label comes from the caller.
    /// </summary>
    private void UpdateSessionClip(ulong trackId, ulong sceneId, SessionClipModel clip, string label) =>
        UpdateTrack(trackId, t => t with { SessionClips = t.SessionClips.SetItem(sceneId, clip) }, label);

    private SceneModel RequireScene(ulong sceneId) =>
        Project.Scenes.Find(s => s.Id == sceneId) ?? throw new ArgumentException($"Unknown scene id {sceneId}.");

    private TrackModel RequireSessionTrack(ulong trackId)
    {
        var track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        // Tracks without clip slots are rejected even when they exist.
        if (!track.HasClips) throw new ArgumentException("Only audio and MIDI tracks have clip slots.");
        return track;
    }

    private SessionClipModel RequireSessionClip(ulong trackId, ulong sceneId) =>
        RequireSessionTrack(trackId).SessionClips.GetValueOrDefault(sceneId)
            ?? throw new ArgumentException("The slot has no clip.");

    /// <summary>
    /// Finds the first unused number from count + 1; scenes named 1 and 3 give 3 taken, then 4.
    /// </summary>
    private string NextSceneName()
    {
        int n = Project.Scenes.Count + 1;
        while (Project.Scenes.Any(s => s.Name == n.ToString(System.Globalization.CultureInfo.InvariantCulture))) n++;
        return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the first lane with that target, or null; an empty slot throws.
    /// </summary>
    public AutomationLane? FindSessionLane(ulong trackId, ulong sceneId, AutomationTarget target) =>
        RequireSessionClip(trackId, sceneId).Automation.Find(l => l.Target == target);
}
