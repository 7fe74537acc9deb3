using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
namespace AlsaFen.Core;

/// <summary>
/// The glue between the document model and the realtime engine.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Clears every piece of per-project transient state before the new project is installed, so no
    /// audition, recording, capture or binding from the previous project can act on the new one.
    /// </summary>
    void LoadState(Project project, TransportSettings transport, string path)
	{
		CancelTrackRender();
		CancelFxRuntimeCheck();
		ResetDj();
		ClearTakeAudition(false);
		_transitionAudition = null;
		_transitionView = null;
		_transitionViewBase = null;
		ResetLiveTransition();
		_padAudition = null;
		_padAuditionView = null;
		_padAuditionBase = null;
		_fitContext = null;
		// Aborting before the history reset drops pending take clips and their stashes rather than
		// committing them into the incoming project.
		AbortRecording();
        _isolationHost?.Clear();
        _isolationProject = null;
        // Bumping the generation lets work that captured the old value tell that the project has
        // since been replaced.
        ProjectGeneration++;
        lock (_autosaveLock)
        {
            // The autosave generation and the last autosave snapshot change together under the
            // lock, so an autosave racing this load cannot pair an old snapshot with the new
            // generation.
            _autosaveGeneration++;
            _lastAutosave = null;
            _lastAutosaveTransport = null;
        }
        _repeatHolds.Clear();
        ResetMasterCapture();
        ClearCapturedMidi();
        ClearMidiSystemInput();
        ClearMidiExtendedInput();
        _overridden.Clear();
        _automationWrite.Clear();
        _sessionAutomationWrite.Clear();
        _pitchAutomationWrite.Clear();
        _tempoWriteBeat = null;
        // The loaded project becomes the only history entry, so undo cannot step back into the
        // previous project.
        _history.Reset(project);
        _takeBeforeRecord.Clear();
        _preservedTakeTracks.Clear();
        // This is the same instance that the history now holds, so the reference checks against
        // _savedState report the fresh load as unchanged.
        _savedState = project;
        ProjectPath = path;
        ImportedName = null;
        SelectedTrackId = project.Tracks.Count > 0 ? project.Tracks[0].Id : null;
        SelectedClip = null;
        SelectedClips = ImmutableList<(ulong, ulong)>.Empty;
        TimeSelection = null;
        StartMarker = 0;
        _engine.Locate(0);
        _sync.Apply(project, includeMixer: true);
        // WorkTime and AutoMixDismissed are held in their own state, so they are stripped from the
        // stored settings to avoid keeping a second copy.
        _transportSettings = transport with { WorkTime = null, AutoMixDismissed = null };
        // A missing or empty dismissed list both become null, so later code only has to test for
        // null.
        _dismissedOpened = transport.AutoMixDismissed is { Count: > 0 } dismissed
            ? [.. dismissed]
            : null;
        WorkTime.Load(transport.WorkTime);
        ApplyTransportSettings();
        RestoreDj(transport.Dj);
        UpdateLiveInput();
        MidiLearnTarget = null;
        ResetKeyStepKnobOverride();
        SyncMidiMappings();
        SyncModulations();
        SyncSidechains();
        SyncMidiRoutes();
        UpdateRecordFolder();
        RaiseChanged();
    }
    /// <summary>Copies this session's recordings into the bundle and remaps the audio
    /// clips onto the bundled copies.</summary>
    void CollectRecordings(string bundle)
    {
        string folder = Path.Combine(bundle, "Samples", "Recorded");
        Dictionary<string, string> remap = new(StringComparer.Ordinal);
        foreach (string source in ProjectMedia.Paths(Project))
        {
            // Only files from this session's temporary set are copied, each source only once, and
            // only if it is still on disk.
            if (!_temp.Contains(source) || remap.ContainsKey(source) || !File.Exists(source))
                continue;
            Directory.CreateDirectory(folder);
            string copy = Path.Combine(folder, Path.GetFileName(source));
            File.Copy(source, copy, overwrite: true);
            remap[source] = copy;
        }
        // With nothing copied the project stays as it is and no history entry is touched.
        if (remap.Count == 0) return;
        Project moved = ProjectMedia.Remap(Project, remap);
        // The copies are loaded before the engine switches to the remapped paths, so the clip
        // buffers can find them.
        foreach (string copy in remap.Values) Samples.Load(copy);
        // The saved document points at bundled paths; the live project and the clip
        // buffers are remapped too, and the remap is not an edit to undo.
        _history.ReplaceCurrent(moved);
        _sync.Apply(moved, includeMixer: false);
    }
    /// <summary>Applies an edit to the project, normalizes the result, records it under
    /// <paramref name="label"/> and commits it.</summary>
    void Update(Func<Project, Project> change, string label)
    {
        Project updated = change(Project);
        // An edit that returns the same project adds no undo step and pushes nothing to the
        // engine.
        if (updated == Project) return;
        updated = NormalizeInsertSlots(updated);
        updated = NormalizeRacks(updated);
        updated = PruneClipEffects(updated);
        // These passes also take the project as it was before the edit, so they can tell what this
        // edit removed or added.
        updated = NormalizeModularSlots(Project, updated);
        updated = PruneMidiMappings(Project, updated);
        updated = PruneSessionAutomation(PruneModulations(Project, updated));
        updated = PruneAnnotations(Project, updated);
        // Validation throws before the history is touched, so a rejected edit leaves both the undo
        // stack and the engine unchanged.
        MacroDependencies.Validate(updated);
        _history.Apply(updated, label);
        Commit();
    }
    void UpdateTrack(ulong id, Func<TrackModel, TrackModel> change, string label)
    {
        RequireTrackIndex(id);
        Update(p => p with { Tracks = MapTracks(p.Tracks, t => t.Id == id ? change(t) : t) }, label);
    }
    /// <summary>
    /// After an edit: pushes the project to the engine and drops selections and bindings
    /// whose targets are gone.
    /// </summary>
    void Commit()
    {
        // A target dropped from the project must not let a later edit of the same target
        // skip its push.
        _overridden.RemoveWhere(key => !IsBindable(key));
        // The keys are copied into a list first, because removing entries from a dictionary while
        // enumerating its keys throws.
        foreach ((ulong, AutomationTarget) key in _automationWrite.Keys.Where(key => !IsBindable(key)).ToList())
            _automationWrite.Remove(key);
        _sync.Apply(Project, false);
        // A selected id of 0 is never cleared here, because it is not looked up among the tracks.
        if (SelectedTrackId is { } selected && selected != 0 && Project.FindTrack(selected) is null)
            SelectedTrackId = null;
        if (SelectedClips.Any(k => Project.FindTrack(k.Track)?.FindClip(k.Clip) is null))
            SelectedClips = SelectedClips.RemoveAll(
                k => Project.FindTrack(k.Track)?.FindClip(k.Clip) is null);
        if (SelectedClip is { } clip && Project.FindTrack(clip.Track)?.FindClip(clip.Clip) is null)
            SelectedClip = SelectedClips.Count > 0 ? SelectedClips.Last() : ((ulong, ulong)?)null;
        UpdateLiveInput();
        SyncMidiMappings();
        SyncModulations();
        SyncSidechains();
        SyncMidiRoutes();
        if (MidiLearnTarget is { } learned && learned.TrackId != 0 && Project.FindTrack(learned.TrackId) is null)
            MidiLearnTarget = null;
        RaiseChanged();
    }
    /// <summary>
    /// The MIDI tracks that receive live input are the armed ones, with the selected MIDI track
    /// used as a fallback.
    /// </summary>
    void UpdateLiveInput()
    {
        List<ulong> tracks = Project.Tracks
            .Where(t => t.Type == TrackType.Midi && t.Arm)
            .Select(t => t.Id)
            .ToList();
        // An unarmed selected MIDI track still listens, so the keyboard and controller can play
        // it.
        if (tracks.Count == 0 && SelectedTrackId is { } id && Project.FindTrack(id) is { Type: TrackType.Midi })
            tracks.Add(id);
        _sync.SetLiveInputTracks(tracks);
    }
    void UpdateTransportSettings(TransportSettings settings)
    {
        if (settings == _transportSettings) return;
        _transportSettings = settings;
        ApplyTransportSettings();
        RaiseChanged();
    }
    void ApplyTransportSettings()
    {
        _engine.SetMetronome(_transportSettings.Metronome, (float)_transportSettings.MetronomeVolume);
        _engine.SetCountIn(_transportSettings.CountInBars);
    }
    /// <summary>
    /// Keeps the take clip matching what is held so far, so the lane draws notes while they
    /// sound. Outside loop and punch recording a take snaps outward to whole beats.
    /// </summary>
    void UpdateTakeClips(double currentBeat)
    {
        IReadOnlyCollection<ulong> tracks;
        // Loop take recording also covers every armed MIDI track, even if the recorder has not
        // opened it; Distinct keeps a track that is in both lists from being processed twice.
        if (!_loopTakeRecording)
            tracks = _recorder.Tracks;
        else
            tracks = _recorder.Tracks.Concat(
            Project.Tracks.Where(t =>
                t.Type == TrackType.Midi &&
                t.Arm).Select(t => t.Id)).Distinct().ToArray();
        foreach (ulong track in tracks)
        {
            // Slot recording draws its take into the pending clip's slot, not a
            // fresh arrangement clip.
            if (_slotRecording is { } slot)
            {
                if (track == slot.TrackId)
                    UpdateSlotTake(slot, _recorder.NotesFor(track, currentBeat), currentBeat);
                continue;
            }
            (bool ranged, bool looping, double lo, double hi) punch = Punch;
            // While looping, the preview never passes the loop end, so the take stops growing at
            // hi even as the playhead wraps.
            double preview = punch.looping ? Math.Min(currentBeat, punch.hi) : currentBeat;
            // The 1e-9 tolerance keeps floating-point noise at the range start from counting as a
            // beat inside the range.
            if (punch.ranged && preview <= punch.lo + 1e-9) continue;
            IReadOnlyList<MidiRecorder.RecordedNote> held = _recorder.NotesFor(track, preview);
            if (punch.ranged)
                held = held.Where(n => n.Start >= punch.lo - 1e-9).ToList();
            if (punch.looping)
                held = held
                    .Where(n => n.Start + 1e-9 < punch.hi)
                    .Select(n => new MidiRecorder.RecordedNote(
                        n.Pitch,
                        n.Start,
                        Math.Min(n.Start + n.Duration, punch.hi) - n.Start,
                        n.Velocity))
                    .ToList();
            // A track that has been deleted, or is no longer MIDI, is skipped after its notes have
            // been read.
            if (Project.FindTrack(track) is not { Type: TrackType.Midi }) continue;
            // Loop recording keeps a take that has no notes yet.
            if (!_loopTakeRecording && held.Count == 0) continue;
            double rangeStart = punch.ranged ? Math.Max(_recordStart, punch.lo) : _recordStart;
            if (_loopTakeRecording && preview <= rangeStart + 1e-9) continue;
            // The take covers both the point where recording began and any earlier note, and
            // reaches at least to the playhead.
            double rawStart = Math.Min(rangeStart, held.Count == 0 ? rangeStart : held.Min(n => n.Start));
            double rawEnd = Math.Max(preview, held.Count == 0 ? preview : held.Max(n => n.Start + n.Duration));
            bool continuous = _loopTakeRecording || punch.ranged || punch.looping;
            // Free recording snaps outward to whole beats. For example, notes spanning 3.4 to 5.2
            // give a take from 3 to 6, and the take is never shorter than one beat.
            double start = continuous ? rawStart : Math.Floor(rawStart);
            // A punch range starts the take no earlier than the range.
            if (punch.ranged) start = Math.Max(start, punch.lo);
            // Continuous takes keep their exact bounds but are always at least a sixteenth of a
            // beat (0.0625) long, so the clip never has zero length.
            double end = continuous
                ? Math.Max(start + 0.0625, rawEnd)
                : Math.Max(start + 1, Math.Ceiling(rawEnd));
            if (punch.looping)
                end = Math.Max(start + 0.0625, Math.Min(end, punch.hi));
            if (!_takeClips.TryGetValue(track, out ulong clipId))
                _takeClips[track] = clipId = Project.NextClipId;
            ImmutableList<NoteModel> notes = [.. held
                .Select((n, i) => new NoteModel(i + 1, n.Pitch, n.Start - start, Math.Max(0.0625, n.Duration), n.Velocity))];
            MidiClipModel clip = new(
                clipId,
                Project.FindTrack(track)!.Name,
                start,
                end - start,
                notes,
                notes.Count + 1);
            // The take replaces whatever the track had where it grows; the stash keeps
            // that material, restored the moment the take is cancelled or retried.
            PreserveTakeBefore(track);
            // Each pass is a separate undoable Update labelled "Record MIDI".
            PlaceClip(track, clip, "Record MIDI");
        }
    }
    /// <summary>
    /// Ends a recording and clears its capture state.
    /// </summary>
    void FinishRecording()
    {
        FinishTakeRecording();
        _automationWrite.Clear();
        _sessionAutomationWrite.Clear();
        _pitchAutomationWrite.Clear();
        _tempoWriteBeat = null;
        _recordingActive = false;
        ClearPreRoll();
        _recorder.Clear();
        _takeClips.Clear();
        _recordGroup?.Dispose();
        _recordGroup = null;
        FinishSlotRecording();
        _engine.SetLoopTakeRecording(false);
        Commit();
    }
    /// <summary>Discards a running recording's pending takes and stops it.</summary>
    void AbortRecording()
    {
        // The pending takes and their stashes are dropped before FinishRecording runs, so it has
        // no takes to keep.
        _takeClips.Clear();
        _takeBeforeRecord.Clear();
        _preservedTakeTracks.Clear();
        _slotRecording = null;
        if (_recordingActive) FinishRecording();
        _engine.ReadRecordedMidi();
    }
    /// <summary>
    /// Puts a clip on a track, resolving overlaps with the clips already there. A clip that
    /// plays in one of the track's session slots is replaced in place.
    /// </summary>
    void PlaceClip(ulong trackId, ClipModel clip, string label)
    {
        // A pattern clip is checked against its own notes before anything is placed, so an invalid
        // pattern throws without any edit being made.
        if (clip is MidiClipModel { Pattern: { } pattern } midi) pattern.Validate(midi);
        // A clip that lives in a session slot is edited there rather than placed a second time.
        if (Project.FindTrack(trackId) is { } track
            && track.SessionClips.Values.Any(s => s.Clip.Id == clip.Id))
        {
            UpdateClip(trackId, clip.Id, _ => clip, label);
            return;
        }
        Update(p =>
        {
            // The project's next clip id is raised past the placed clip's id, and any ids that
            // Place hands out for split pieces come after it. Both are then written back as
            // NextClipId.
            ulong next = Math.Max(p.NextClipId, clip.Id + 1);
            ImmutableList<TrackModel> tracks = MapTracks(p.Tracks, t => t.Id != trackId ? t : t with
            {
                Clips = ClipEditing.Place(t.Clips, clip, () =>
                {
                    ulong id = next;
                    next++;
                    return id;
                }, p.Tempo, p.TempoMap, true),
            });
            return p with { Tracks = tracks, NextClipId = next };
        }, label);
    }
    /// <summary>
    /// Rebuilds one clip in place, after checking that the track and the clip exist.
    /// </summary>
    void UpdateClip(ulong trackId, ulong clipId, Func<ClipModel, ClipModel> change, string label)
    {
        RequireEditableClip(trackId, clipId);
        UpdateTrack(trackId, track => track with
        {
            Clips = track.Clips.Select(c => c.Id != clipId ? c : change(c)).ToImmutableList(),
            SessionClips = track.SessionClips.ToImmutableDictionary(
                kv => kv.Key,
                kv => kv.Value.Clip.Id != clipId ? kv.Value : kv.Value with { Clip = change(kv.Value.Clip) }),
        }, label);
    }
    /// <summary>
    /// Finds a clip on the track's arrangement or in one of its session slots; throws if
    /// neither holds it.
    /// </summary>
    ClipModel RequireEditableClip(ulong trackId, ulong clipId)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        return track.FindClip(clipId)
            ?? track.SessionClips.Values.FirstOrDefault(s => s.Clip.Id == clipId)?.Clip
            ?? throw new ArgumentException($"Unknown clip id {clipId}.");
    }
    void UpdateMidiClip(ulong trackId, ulong clipId, Func<MidiClipModel, MidiClipModel> change, string label)
    {
        // A pattern clip's notes come from its steps, so they are not edited here.
        if (RequireMidiClip(trackId, clipId).Pattern is not null)
            throw new ArgumentException("Edit pattern steps in the Pattern editor, or convert the pattern to MIDI first.");
        UpdateClip(trackId, clipId, c => change((MidiClipModel)c), label);
    }
    void UpdateAudioClip(ulong trackId, ulong clipId, Func<AudioClipModel, AudioClipModel> change, string label)
    {
        RequireAudioClip(trackId, clipId);
        UpdateClip(trackId, clipId, c => change((AudioClipModel)c), label);
    }
    /// <summary>
    /// Adapts the clips to a tempo change from <paramref name="oldTempo"/> to the project's tempo.
    /// </summary>
    static Project RescaleAudioClips(Project project, double oldTempo)
    {
        // The ratio is the new tempo over the old one. For example, going from 100 to 120 BPM
        // gives 1.2, and an unwarped clip at 48000 Hz becomes 40000 Hz. oldTempo must not be 0.
        double ratio = project.Tempo / oldTempo;
        // Rescaling creates no new clips, so NextClipId is returned unchanged.
        ulong next = project.NextClipId;
        ImmutableList<TrackModel> tracks = MapTracks(project.Tracks, track =>
        {
            static ClipModel Rescale(ClipModel clip, double ratio) => clip switch
            {
                // An unwarped clip keeps playing its audio in the same seconds, so everything it
                // holds in beats (length, fades, gain envelope) stretches by the tempo ratio.
                AudioClipModel { IsWarped: false } audio => audio with
                {
                    Length = audio.Length * ratio,
                    FadeIn = audio.FadeIn * ratio,
                    FadeOut = audio.FadeOut * ratio,
                    GainEnvelope = audio.GainEnvelope.Select(g => g with { Beat = g.Beat * ratio }).ToImmutableList(),
                },
                _ => clip,
            };
            ImmutableDictionary<ulong, SessionClipModel> scenes = track.SessionClips.ToImmutableDictionary(
                kv => kv.Key,
                kv => kv.Value with { Clip = Rescale(kv.Value.Clip, ratio) });
            if (scenes.Count == 0) return track with { Clips = track.Clips.Select(c => Rescale(c, ratio)).ToImmutableList() };
            return track with
            {
                SessionClips = scenes,
                Clips = track.Clips.Select(c =>
                {
                    ClipModel placed = Rescale(c, ratio);
                    // A clip that Rescale changed is already done. Otherwise, if the clip is
                    // playing from a session slot, it takes that slot's rescaled clip but keeps
                    // its own id and start position.
                    if (!ReferenceEquals(placed, c)) return placed;
                    SessionClipModel? playing = scenes.Values.FirstOrDefault(s => s.Clip.Id == c.Id);
                    return playing is null ? c : playing.Clip with { Id = c.Id, Start = c.Start };
                }).ToImmutableList()
            };
        });
        return project with { Tracks = tracks, NextClipId = next };
    }
    /// <summary>Resolves note ids on a MIDI clip; a null selection takes every note.</summary>
    List<NoteModel> SelectNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int>? noteIds)
    {
        MidiClipModel clip = RequireMidiClip(trackId, clipId);
        // A null selection means every note, while an empty collection selects no notes at all.
        if (noteIds == null) return [.. clip.Notes];
        HashSet<int> ids = noteIds.ToHashSet();
        return clip.Notes.Where(n => ids.Contains(n.Id)).ToList();
    }
    /// <summary>
    /// Applies <paramref name="map"/> to every note of the list.
    /// </summary>
    static ImmutableList<NoteModel> MapNotes(ImmutableList<NoteModel> notes, Func<NoteModel, NoteModel> map)
        => MapList(notes, map);

    TrackModel RequireMidiTrack(ulong id)
    {
        TrackModel track = Project.FindTrack(id) ?? throw new ArgumentException($"Unknown track id {id}.");
        if (track.Type != TrackType.Midi) throw new ArgumentException("This operation needs a MIDI track.");
        return track;
    }

    ClipModel RequireClip(ulong trackId, ulong clipId)
        => (Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.")).FindClip(clipId)
           ?? throw new ArgumentException($"Unknown clip id {clipId}.");

    MidiClipModel RequireMidiClip(ulong trackId, ulong clipId)
        => RequireEditableClip(trackId, clipId) is MidiClipModel midi
            ? midi
            : throw new ArgumentException("This operation needs a MIDI clip.");
    AudioClipModel RequireWarpedClip(ulong trackId, ulong clipId)
    {
        AudioClipModel clip = RequireAudioClip(trackId, clipId);
        if (clip is not { IsWarped: true }) throw new ArgumentException("The clip is not warped.");
        return clip;
    }
    AudioClipModel RequireAudioClip(ulong trackId, ulong clipId)
        => RequireEditableClip(trackId, clipId) is AudioClipModel audio
            ? audio
            : throw new ArgumentException("This operation needs an audio clip.");

    /// <summary>Resolves a device id on the master bus (<paramref name="trackId"/> 0) or a track.</summary>
    DeviceModel RequireDevice(ulong trackId, ulong deviceId)
    {
        DeviceModel? device = trackId != 0
            ? (Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.")).FindDevice(deviceId)
            : Project.Master.FindDevice(deviceId);
        return device ?? throw new ArgumentException($"Unknown device id {deviceId}.");
    }
    /// <summary>The device's type; device id 0 addresses the track's instrument. Throws if it does not exist.</summary>
    internal string DeviceType(ulong trackId, ulong deviceId)
    {
        // Device id 0 means the track's instrument rather than an insert device.
        if (deviceId != 0) return RequireDevice(trackId, deviceId).Type;
        return RequireInstrument(trackId).Type;
    }
    DeviceParamInfo RequireParam(ulong trackId, ulong deviceId, string paramId, out string type)
    {
        type = DeviceType(trackId, deviceId);
        return DeviceParameters(trackId, deviceId).FirstOrDefault(p => p.Id == paramId)
            ?? throw new ArgumentException($"Device has no parameter '{paramId}'.");
    }
    /// <summary>
    /// Runs a device change with the sync kept quiet; if a device failed to load, reverts to
    /// <paramref name="previous"/> and throws with the reason.
    /// </summary>
    void ChangeDevices(Action change, Func<bool> failed, Project previous)
    {
        // The finally block turns sync back on even if the change throws. The failure check only
        // runs after a change that did not throw.
        _quietSync = true;
        try
        {
            change();
        }
        finally
        {
            _quietSync = false;
        }
        if (!failed()) return;
        string reason = _sync.LastDeviceError ?? "unknown error";
        // The project is reverted and then committed, so the engine is pushed back to the previous
        // state before the exception reaches the caller.
        _history.Revert(previous);
        Commit();
        throw new ArgumentException($"The device could not be loaded: {reason}");
    }
    /// <summary>
    /// Writes the live plugin states back into the model, replacing the current undo snapshot
    /// instead of adding an edit.
    /// <para>
    /// <paramref name="filter"/> narrows the collection to the tracks a read actually needs.
    /// <paramref name="master"/> adds the master bus to such a collection.
    /// <paramref name="markDirty"/> lets the capture mark the project as changed.
    /// </para></summary>
    void CapturePluginStates(Func<TrackModel, bool>? filter = null, bool master = false, bool markDirty = false)
    {
        // Isolated plugins run in the plugin host, which caches their state: refresh those
        // first, so the capture below reads the fresh value.
        RefreshIsolatedStates(filter, master);
        ImmutableList<TrackModel> tracks = MapTracks(Project.Tracks,
            t => filter is not null && !filter(t) ? t : CaptureTrack(t));
        ImmutableList<DeviceModel> master_ = filter is null || master
            ? CaptureDevices(0, Project.Master.Devices)
            : Project.Master.Devices;
        // When no track and no master device changed by reference, the history snapshot and the
        // saved state are left untouched.
        if (ReferenceEquals(tracks, Project.Tracks) && ReferenceEquals(master_, Project.Master.Devices))
            return;
        // This must be read before ReplaceCurrent, because the comparison is by reference against
        // the snapshot that is about to be replaced.
        bool wasSaved = ReferenceEquals(_savedState, Project);
        Project captured = Project with { Tracks = tracks, Master = Project.Master with { Devices = master_ } };
        _history.ReplaceCurrent(captured);
        // A silent capture is not an edit: a project that was saved stays saved.
        if (wasSaved && !markDirty) _savedState = captured;
        _sync.Apply(captured, includeMixer: false);
        if (markDirty) RaiseChanged();
    }
    TrackModel CaptureTrack(TrackModel track)
    {
        InstrumentModel? ins = track.Instrument;
        if (ins is not null && ins.RunsIsolated)
        {
            // The plugin lives in the host; take what that process last reported rather
            // than reading a live editor.
            byte[]? fresh = _isolationHost?.CachedState(track.Id, 0);
            // A new record is made only when the bytes differ, so an unchanged instrument keeps
            // its reference and the track can be returned as it was.
            if (fresh is not null && !SameBytes(fresh, ins.State)) ins = ins with { State = fresh };
        }
        else if (ins is not null && ins.IsPlugin
            && DeviceSlot(track.Id, 0) is { } slot
            && !_sync.IsPlaceholder(track.Id, 0)
            && ReadState(track.Id, slot) is { } state
            && !SameBytes(state, ins.State))
            ins = ins with { State = state };
        if (ins is { IsPlugin: true })
        {
            ImmutableDictionary<string, double> automated = WithAutomationBaseValues(track.Id, 0, ins.Params);
            if (!ReferenceEquals(automated, ins.Params)) ins = ins with { Params = automated };
        }
        ImmutableList<DeviceModel> inserts = CaptureDevices(track.Id, track.Devices);
        return ReferenceEquals(ins, track.Instrument) && ReferenceEquals(inserts, track.Devices)
            ? track
            : track with { Instrument = ins, Devices = inserts };
    }
    ImmutableList<DeviceModel> CaptureDevices(ulong trackId, ImmutableList<DeviceModel> devices)
        => MapList(devices, d =>
        {
            if (!d.IsPlugin) return d;
            byte[]? state;
            if (d.RunsIsolated)
                state = _isolationHost?.CachedState(trackId, d.Id);
            else if (_sync.DeviceSlot(trackId, d.Id) is { } slot && !_sync.IsPlaceholder(trackId, d.Id))
                state = ReadState(trackId, slot);
            else state = null;
            ImmutableDictionary<string, double> automatedParams = WithAutomationBaseValues(trackId, d.Id, d.Params);
            // The && binds tighter than ||, so a device is rebuilt when it has new state bytes or
            // when its automation base values changed. If no state was read, the old state is
            // kept.
            return state is not null && !SameBytes(state, d.State) || !ReferenceEquals(automatedParams, d.Params)
                ? d with { State = state ?? d.State, Params = automatedParams }
                : d;
        });
}
