/*
 * Drives the transport, live automation writes, recording intake and the project file lifecycle
 * for the session. ToggleRecord arms the engine and stores a pending start beat; PollRecording,
 * called repeatedly, opens one "Record" undo group when recording or recorded data first appears,
 * feeds MIDI and audio takes into clips, and finishes once the transport leaves recording and no
 * takes are pending. Automation touches either write points while recording or mark the engine
 * lane overridden in _overridden until a later write restores it. Save, ClearAutosave and Dispose
 * bump counters that asynchronous autosaves and late work check, so their results are dropped once
 * the project has changed hands.
 */
using System.IO;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Throws ArgumentException instead of returning null when the track has no lane for the
    /// target.
    /// </summary>
    private AutomationLane RequireLane(ulong trackId, AutomationTarget target) =>
        FindLane(trackId, target) ?? throw new ArgumentException($"No automation for {target}.");

    /// <summary>
    /// Applies a list transform to one automation list and records it under label; callers describe
    /// the edit, and this method picks where the list lives.
    /// </summary>
    private void UpdateAutomation(ulong trackId,
        Func<System.Collections.Immutable.ImmutableList<AutomationLane>,
            System.Collections.Immutable.ImmutableList<AutomationLane>> change,
        string label)
    {
        // Track id 0 addresses the master bus, whose automation sits on Project.Master rather than
        // in the track list, so it goes through a whole-project Update.
        if (trackId == 0)
        {
            Update(p => p with { Master = p.Master with { Automation = change(p.Master.Automation) } }, label);
            return;
        }
        UpdateTrack(trackId, t => t with { Automation = change(t.Automation) }, label);
    }

    /// <summary>
    /// Called on every manual adjustment of an automatable control. If the
    /// lane is currently driving the control, a control change marks a
    /// supersede: the engine lane goes silent for the rest of the session
    /// only — the project keeps its enabled flag exactly as authored. Write
    /// mode does the opposite while transport runs: it lays the fader move
    /// down as points and the lane drives the ride back.
    /// </summary>
    private void TouchAutomated(ulong trackId, AutomationTarget target, double value)
    {
        // Transport state and the playing session clip are read once up front, so both branches
        // below see the same snapshot.
        var state = Engine.GetTransportState();
        var slot = PlayingSessionClip(trackId);
        // Points are written only when automation is armed and the transport is both recording and
        // playing, and never during slot recording.
        if (AutomationArm && state.Recording && state.Playing
            && _slotRecording is null)
        {
            // Opens the recording first if PollRecording has not yet done so, so the record start
            // and undo group exist before any points are written.
            if (!_recordingActive)
                PollRecording();
            // A playing session clip on the track takes the points in its own automation instead
            // of the arrangement lane.
            if (slot is { } s)
                WriteSessionAutomation(trackId, s, target, value);
            else
                WriteAutomation(trackId, target, value);
        }
        else if (FindLane(trackId, target) is not null
            || (slot is { } r
                && r.Clip.Automation.Any(l => l.Target == target && l.Enabled)))
        {
            // HashSet.Add returns false for a lane already overridden, so the engine call and
            // change event happen once per lane until WriteAutomation removes the entry.
            if (_overridden.Add((trackId, target)))
            {
                // Only the engine side is silenced; the project lane keeps its Enabled flag.
                _sync.SetAutomationEnabled(trackId, target, false);
                RaiseChanged();
            }
        }
    }

    /// <summary>
    /// Adds one point per touch and clears the points swept since the previous touch, using
    /// _automationWrite to remember the last beat written for each track and target.
    /// </summary>
    private void WriteAutomation(ulong trackId, AutomationTarget target, double value)
    {
        double beat = Engine.GetTransportState().Beat;
        var key = (trackId, target);
        var existing = FindLane(trackId, target)?.Points
            ?? System.Collections.Immutable.ImmutableList<AutomationPoint>.Empty;
        // Points from the previous write are coalesced only while the playhead has not moved
        // backwards; after a locate back, from equals beat and only a point exactly at beat is
        // replaced.
        bool coalesce = _automationWrite.TryGetValue(key, out double last)
            && last <= beat;
        double from = coalesce ? last : beat;
        // 0.015625 is 1/64 beat. Example: last 4.0, beat 4.01 gives join, so the point at 4.0 is
        // dropped and replaced by 4.01; with beat 4.5 the point at 4.0 is kept and everything in
        // (4.0, 4.5] is replaced.
        bool join = coalesce && beat - last < 0.015625;
        var ride = existing
            .Where(p => p.Beat < from || p.Beat > beat || (!join && p.Beat == from && from < beat))
            .ToList();
        ride.Add(new AutomationPoint(beat, value, 0d));
        // The beat is stored before the points are set, so the next touch coalesces against this
        // write.
        _automationWrite[key] = beat;
        // The override is lifted only after the new points are in place, so the engine lane
        // resumes with the freshly written ride.
        bool restore = _overridden.Remove(key);
        SetAutomationPoints(trackId, target, ride, "Record Automation");
        if (restore)
            _sync.SetAutomationEnabled(trackId, target, true);
    }

    // Live keyboard play.
    public void SendNote(int pitch, int velocity)
    {
        // Pitch is validated, but velocity is clamped into 0 to 127 instead of rejected.
        if (!NoteModel.IsValidPitch(pitch))
            throw new ArgumentOutOfRangeException(nameof(pitch));
        // A positive velocity sends note-on (0x90), while zero or negative sends note-off (0x80),
        // both on MIDI channel 1; a negative velocity clamps to 0.
        _engine.SendMidi(velocity > 0 ? (byte)0x90 : (byte)0x80,
            (byte)pitch, (byte)Math.Clamp(velocity, 0, 127));
    }

    #region Recording

    /// <summary>
    /// Returns true and raises the change event only when the sync layer reports finished sample
    /// loads.
    /// </summary>
    public bool PollSampleLoads()
    {
        if (!_sync.PollSampleLoads()) return false;
        RaiseChanged();
        return true;
    }

    public bool DeferPluginLoading
    {
        get => _sync.DeferPluginLoading;
        set => _sync.DeferPluginLoading = value;
    }

    public int PendingPluginCount => _sync.PendingPluginCount;

    public bool PollPendingPlugins()
    {
        // Each poll gives pending plugin loads a 20 ms budget, so a UI timer can call it without a
        // long stall.
        if (!_sync.PollPendingPlugins(TimeSpan.FromMilliseconds(20))) return false;
        RaiseChanged();
        return true;
    }

    public void FlushPendingPlugins()
    {
        // A one-day budget makes this wait until the pending loads are done in practice.
        if (_sync.PollPendingPlugins(TimeSpan.FromDays(1)))
            RaiseChanged();
    }

    public void FlushSampleLoads()
    {
        // Blocks until background sample loads end, then polls so listeners see the loaded
        // samples.
        if (Samples.HasPendingLoads)
            Samples.WaitForLoads();
        PollSampleLoads();
    }

    public void PollRecording()
    {
        // Audition and live-transition polls run before the recording work, on every call, whether
        // or not a recording is active.
        PollTakeAudition();
        PollTransitionAudition();
        PollLiveTransition();
        PollExplainListen();
        var state = Engine.GetTransportState();
        var events = Engine.ReadRecordedMidi();
        int pending = Engine.PendingTakes();
        var takes = Engine.ReadRecordedTakes();
        bool recording = state.Recording && state.Playing;
        // Recording opens when the engine is recording and playing, or when ToggleRecord left a
        // pending start and the engine already reports MIDI, takes or pending takes before the
        // state shows recording.
        if (!_recordingActive && (recording
            || (_pendingRecordStart is not null && (events.Count > 0 || takes.Count > 0 || pending > 0))))
        {
            _recordingActive = true;
            _midiClosed = false;
            // The pending start from ToggleRecord (the punch target after pre-roll) wins over the
            // current beat, which during pre-roll lies before the target.
            _recordStart = _pendingRecordStart ?? state.Beat;
            _pendingRecordStart = null;
            // One undo group collects every edit of this recording pass until FinishRecording.
            _recordGroup = _history.BeginGroup("Record");
            BeginTakeRecording();
        }
        foreach (var recordedEvent in events)
            ProcessRecordedMidi(recordedEvent);
        if (_recordingActive)
            PollSlotRecording(state);
        // MIDI take clips are refreshed only while MIDI is still open and there is something new,
        // held notes or loop take recording.
        if (_recordingActive && !_midiClosed
            && (events.Count > 0 || _recorder.HasNotes || _loopTakeRecording))
            UpdateTakeClips(state.Beat);
        // Audio takes are added after MIDI handling; AddAudioTake drops takes that do not belong
        // to an audio track.
        foreach (var take in takes)
            AddAudioTake(take);
        PollPluginEditorChanges();
        // Held notes are closed at the stop beat once, guarded by _midiClosed across polls, while
        // finishing waits for a later poll that reports no pending takes.
        if (!recording && _recordingActive)
        {
            if (!_midiClosed)
            {
                _recorder.CloseAll(state.Beat);
                UpdateTakeClips(state.Beat);
                _midiClosed = true;
            }
            if (pending == 0)
                FinishRecording();
        }
    }

    /// <summary>
    /// Pushes parameter changes made in open plugin editor windows back into the session.
    /// </summary>
    private void PollPluginEditorChanges()
    {
        ApplyPluginEditorChanges(_sync.ReadPluginEditorChanges());
    }

    /// <summary>
    /// Applies each change with SetDeviceParam, wrapping it in a user touch unless the parameter is
    /// ambiguous.
    /// </summary>
    internal void ApplyPluginEditorChanges(
        IReadOnlyList<(ulong PluginId, ulong Param, string Name, double Value)> changes)
    {
        // If a change replaces the project, ProjectGeneration moves and the remaining changes are
        // dropped rather than applied to the new project.
        long generation = ProjectGeneration;
        // A parameter reported under more than two distinct names is ambiguous
        // and is applied without a user touch.
        var ambiguous = changes.GroupBy(c => (c.PluginId, c.Param))
            .Where(g => g.Select(c => c.Name).Distinct(StringComparer.Ordinal).Count() > 2)
            .Select(g => g.Key).ToHashSet();
        foreach (var (plugin, param, name, value) in changes)
        {
            if (generation != ProjectGeneration)
                return;
            // A using on null is allowed in C#, so ambiguous parameters simply skip the UserTouch
            // scope.
            using (ambiguous.Contains((plugin, param)) ? null : UserTouch())
                SetDeviceParam(plugin, param, name, value);
        }
    }

    private void AddAudioTake(RecordedTakeInfo take)
    {
        // Empty takes and takes for missing or non-audio tracks are ignored.
        if (take.Frames == 0 || Project.FindTrack(take.TrackId) is not { Type: TrackType.Audio } track)
            return;
        // While slot recording, only the slot's track takes audio.
        if (_slotRecording is { } slotRecording && slotRecording.TrackId != track.Id)
            return;
        if (take.Overflow)
            Warning?.Invoke(this, "Some recorded audio was lost: the disk could not keep up.");
        // The file must load as a sample before any clip refers to it; a load failure warns and
        // drops the take.
        try { Samples.Load(take.Path); }
        catch (EngineException error)
        {
            Warning?.Invoke(this, "Recorded file could not be opened: " + error.Detail);
            return;
        }
        // A slot take becomes a higher take lane in place, never a new clip.
        if (_slotRecording is { } slot)
        {
            AddSlotAudioTake(slot, take, track.Name);
            return;
        }
        // Source duration in seconds comes from frames over sample rate, while length stays in
        // beats from the engine's start and end beats, floored at zero.
        double sourceSeconds = (double)take.Frames / take.SampleRate;
        double length = Math.Max(0d, take.EndBeat - take.StartBeat);
        var timing = RecordedTiming(take);
        if (take.TimingIncomplete && !take.Overflow)
            Warning?.Invoke(this, "Recorded audio retained without a source tempo map: the clock was discontinuous or exceeded 4096 timing points.");
        // The clip gets a minimum length of 1/16 beat; warp is on only when timing markers were
        // recorded, and the repitch span is then -1, otherwise the source seconds.
        var clip = new AudioClipModel(
            Project.NextClipId, track.Name + " Rec", take.StartBeat, Math.Max(0.0625, length), take.Path)
        {
            Warp = timing.Markers.Count > 0,
            WarpMarkers = timing.Markers,
            RepitchSourceSpanSeconds = timing.Markers.Count > 0 ? -1d : sourceSeconds,
        };
        // Without a tempo map the take's tempo is derived from beats over seconds, for example 8
        // beats over 4 s gives 8 * 60 / 4 = 120 BPM, clamped to 20 to 999.
        double tempo = Project.TempoMap.Enabled
            ? Project.Tempo
            : Math.Clamp(length * 60d / sourceSeconds, 20, 999);
        // Float arithmetic: the equal-tempo record must keep one status tempo so
        // session play stays on the constant-tempo play path.
        if (Math.Abs(tempo - Project.Tempo) < 1e-8 * Project.Tempo) tempo = Project.Tempo;
        // The take is archived with its tempo and timing before the clip is placed.
        ArchiveRecordedTake(track.Id, clip, tempo, timing.TempoMap);
        PlaceClip(track.Id, clip, "Record Audio");
    }

    #endregion

    #region Transport and project lifecycle

    public TransportState GetTransportState() => _engine.GetTransportState();

    // Space: from the start marker, or CUE+audition in DJ mode.
    public void Play()
    {
        // In DJ mode Space cues the selected deck from 0 with audition instead of moving the
        // transport.
        if (DjEnabled) { CueDj(DjSelectedDeck, 0, true); return; }
        StopTakeAudition();
        // Locating before Play makes playback always start from the start marker, not from the
        // current playhead.
        _engine.Locate(StartMarker);
        _engine.Play();
    }

    // P: continue where the playhead stands.
    public void Continue()
    {
        if (DjEnabled) { PlayDj(DjSelectedDeck, true); return; }
        _engine.Play();
    }

    // DJ mode stops every loaded deck. Otherwise a stop while playing halts
    // the transport, and a stop while already stopped returns the start
    // marker and playhead to zero.
    public void Stop()
    {
        if (DjEnabled)
        {
            // Two decks are checked, and only decks with a loaded clip are told to stop.
            for (int d = 0; d < 2; d++)
                if (_djDecks[d].Clip is not null) Engine.SetDjPlaying(d, false);
            if (Engine.GetTransportState().Playing) Engine.Stop();
            RaiseChanged();
            return;
        }
        // Plugin editor changes are pulled in before stopping so edits made during playback are
        // not lost.
        PollPluginEditorChanges();
        // Iterates a copy of the keys, so the loop is not affected if ending a hold changes the
        // dictionary.
        foreach (ulong note in _repeatHolds.Keys.ToArray()) EndRepeatHold(note);
        CancelTransitionAudition();
        EndLiveTransition();
        _plainSceneLaunch = null;
        var state = Engine.GetTransportState();
        if (_takeAudition is not null)
        {
            // After clearing an audition the full project is reapplied to the engine so the
            // auditioned state no longer sounds.
            ClearTakeAudition(false);
            _sync.Apply(Project);
            RaiseChanged();
        }
        // Slot recording and the pre-roll punch override stay in place while a recording is still
        // open, since PollRecording still needs them to finish.
        if (!_recordingActive)
        {
            _slotRecording = null;
            ClearPreRoll();
        }
        // A stop while neither playing nor counting in is the second press: it returns the start
        // marker and playhead to beat 0.
        if (!state.Playing && !state.CountingIn)
        {
            StartMarker = 0d;
            Engine.Locate(0d);
            RaiseChanged();
        }
        else
        {
            Engine.Stop();
            RaiseChanged();
        }
    }

    // Bare Space: stops, or plays from the start marker.
    public void TogglePlay()
    {
        // In DJ mode the selected deck's play state is flipped instead.
        if (DjEnabled) { PlayDj(DjSelectedDeck, !GetDjState(DjSelectedDeck).Playing); return; }
        PollPluginEditorChanges();
        var state = Engine.GetTransportState();
        // Count-in counts as playing, so Space during a count-in stops it.
        if (state.Playing || state.CountingIn)
        {
            CancelTransitionAudition();
            EndLiveTransition();
            _plainSceneLaunch = null;
            if (!_recordingActive)
            {
                _slotRecording = null;
                ClearPreRoll();
            }
            Engine.Stop();
            if (_takeAudition is not null)
            {
                ClearTakeAudition(false);
                _sync.Apply(Project);
                RaiseChanged();
            }
        }
        else Play();
    }

    /// <summary>
    /// Toggles engine recording, first choosing where the pass starts and where to locate for
    /// pre-roll.
    /// </summary>
    public void ToggleRecord()
    {
        if (DjEnabled)
            throw new InvalidOperationException(
                "Leave DJ mode before recording Arrangement/Session; use Master Capture for a DJ mix.");
        PollPluginEditorChanges();
        StopTakeAudition();
        var state = Engine.GetTransportState();
        // The take lane limit is checked only when starting a recording outside slot recording,
        // and only on armed tracks.
        if (!state.Recording && _slotRecording is null
            && Project.Tracks.Any(t => t.Arm
                && (t.TakeLanes.Count > 254 || t.NextTakeId >= ulong.MaxValue - 2)))
            throw new ArgumentException(
                "Remove unused take lanes before recording (256 lane limit).");
        // From a full stop the recording target is the punch-in start if punching, otherwise the
        // start marker.
        if (!state.Recording && !state.Playing && !state.CountingIn)
        {
            double target = Project.Loop.PunchIn ? Project.Loop.Start : StartMarker;
            // Slot recording has no pre-roll.
            double lead = _slotRecording is null
                ? _transportSettings.PreRollBars * Project.TimeSignature.BeatsPerBar : 0;
            // Pre-roll applies only to a target above 0. Example: 2 bars in 4/4 before target 16
            // locates to 8 and, without a real punch-in, sets a punch override at 16.
            if (lead > 0d && target > 0d)
            {
                if (!Project.Loop.PunchIn)
                {
                    _sync.PunchInOverride = target;
                    _sync.ApplyPunch(Project);
                }
                Engine.Locate(Math.Max(0d, target - lead));
            }
            else
                Engine.Locate(StartMarker);
            // The pending start is what PollRecording will use as the record start.
            _pendingRecordStart = lead > 0d && target > 0d ? target : StartMarker;
        }
        else if (!state.Recording)
            _pendingRecordStart = state.Beat;
        // Loop take recording is on except for slot recording, and is only set when turning
        // recording on.
        if (!state.Recording)
            Engine.SetLoopTakeRecording(_slotRecording is null);
        // The record flag is flipped relative to the state read above.
        Engine.SetRecord(!state.Recording);
        RaiseChanged();
    }

    public void Locate(double beat)
    {
        // Rejects NaN, infinities and negative beats.
        if (!Double.IsFinite(beat) || beat < 0d)
            throw new ArgumentOutOfRangeException(nameof(beat));
        _tempoWriteBeat = null;
        // A locate supersedes any transition arc that was waiting to fire.
        CancelTransitionAudition();
        CancelLiveTransition(true);
        _plainSceneLaunch = null;
        Engine.Locate(beat);
        // The start marker follows a locate only while stopped; during playback it keeps its old
        // value.
        if (!Engine.GetTransportState().Playing)
        {
            StartMarker = beat;
            RaiseChanged();
        }
    }

    #endregion

    public void SetMetronome(bool enabled, double? volume = null)
    {
        // A null volume keeps the current level, and any level is clamped to 0 to 1.
        double level = Math.Clamp(volume ?? _transportSettings.MetronomeVolume, 0, 1);
        UpdateTransportSettings(_transportSettings with { Metronome = enabled, MetronomeVolume = level });
    }

    public void SetCountIn(int bars)
    {
        // Count-in accepts 0 to 8 bars, where 0 turns it off.
        if (bars is < 0 or > 8) throw new ArgumentOutOfRangeException(nameof(bars));
        UpdateTransportSettings(_transportSettings with { CountInBars = bars });
    }

    public void SetPreRoll(int bars)
    {
        if (bars is < 0 or > 8) throw new ArgumentOutOfRangeException(nameof(bars));
        UpdateTransportSettings(_transportSettings with { PreRollBars = bars });
    }

    private void ClearPreRoll()
    {
        // Does nothing when no pre-roll override is set.
        if (_sync.PunchInOverride is null) return;
        _sync.PunchInOverride = null;
        _sync.ApplyPunch(Project);
    }

    public void NewProject()
    {
        // A failing default template is reported and falls back to the built-in default project;
        // exception types other than those listed propagate.
        string? template = Templates.DefaultProjectTemplate;
        if (template is not null)
        {
            try { NewProjectFromTemplate(template); return; }
            catch (Exception ex) when (ex is Persistence.ProjectFormatException or IOException
                or ArgumentException or UnauthorizedAccessException)
            {
                Warning?.Invoke(this, "Default template could not be opened: " + ex.Message);
            }
        }
        _engine.Stop();
        LoadState(Project.CreateDefault(), new TransportSettings(), null);
    }

    /// <summary>
    /// Changes with every load and with disposal, so late asynchronous work
    /// can tell that the project it started on has been replaced.
    /// </summary>
    public long ProjectGeneration { get; private set; }

    public void Open(string path)
    {
        // The file is loaded before the engine stops, so a load that throws leaves the current
        // session untouched.
        var loaded = ProjectFile.Load(path);
        _engine.Stop();
        LoadState(loaded.Project, loaded.Transport, ProjectFile.NormalizePath(path));
        RestoreAutoMix(path);
    }

    public Interchange.ImportReport ImportAbleton(string path)
    {
        var result = Interchange.AbletonSetReader.Read(path, InstalledPlugins?.Invoke());
        _engine.Stop();
        LoadState(result.Project, new TransportSettings(), null);
        ImportedName = result.Name;
        // A null saved state makes the imported project count as unsaved, since it has no project
        // file yet.
        _savedState = null;
        RaiseChanged();
        return result.Report;
    }

    public Interchange.ImportReport ImportDawProject(string path)
    {
        var result = Interchange.DawProjectReader.Read(path, InstalledPlugins?.Invoke());
        _engine.Stop();
        LoadState(result.Project, new TransportSettings(), null);
        ImportedName = result.Name;
        _savedState = null;
        RaiseChanged();
        return result.Report;
    }

    public Interchange.ImportReport ImportLogic(string path, string? alternative = null)
    {
        var result = Interchange.LogicProjectReader.Read(path, InstalledPlugins?.Invoke(), alternative);
        _engine.Stop();
        LoadState(result.Project, new TransportSettings(), null);
        ImportedName = result.Name;
        _savedState = null;
        RaiseChanged();
        return result.Report;
    }

    public Interchange.ImportReport ImportBitwig(string path)
    {
        var result = Interchange.BitwigProjectReader.Read(path);
        _engine.Stop();
        LoadState(result.Project, new TransportSettings(), null);
        ImportedName = result.Name;
        _savedState = null;
        RaiseChanged();
        return result.Report;
    }

    public Interchange.ImportReport ImportCubase(string path)
    {
        var result = Interchange.CubaseProjectReader.Read(path, InstalledPlugins?.Invoke());
        _engine.Stop();
        LoadState(result.Project, new TransportSettings(), null);
        ImportedName = result.Name;
        _savedState = null;
        RaiseChanged();
        return result.Report;
    }

    public Interchange.DawProjectWriter.Result ExportDawProject(string path)
    {
        // Plugin states are captured first so the exported project carries current parameters.
        CapturePluginStates(null, false, false);
        string version = typeof(DawSession).Assembly.GetName().Version?.ToString(3) ?? "";
        // The sample info callback returns null for any file that cannot be loaded, rather than
        // failing the export.
        return Interchange.DawProjectWriter.Write(Project, Path.GetFullPath(path), version, file =>
        {
            try { return Samples.Load(file).Info; }
            catch (Exception ex) when (ex is EngineException or IOException or ArgumentException) { return null; }
        });
    }

    public void Recover(string autosavePath, string originalPath)
    {
        var loaded = ProjectFile.LoadManifest(autosavePath, originalPath);
        _engine.Stop();
        LoadState(loaded.Project, loaded.Transport, originalPath);
        // Recovery is always unsaved.
        _savedState = null;
        RaiseChanged();
    }

    /// <summary>
    /// Reopens the project from one of its backups, leaving it unsaved.
    /// </summary>
    /// <remarks>
    /// Newest opening backup when <paramref name="backupPath"/> is null.
    /// </remarks>
    public Persistence.ProjectBackups.Entry OpenBackup(string? bundlePath = null,
        string? backupPath = null)
    {
        // Without a bundle path the current project path is used, which requires a project that
        // has been saved.
        string path = bundlePath is not null
            ? ProjectFile.NormalizePath(bundlePath)
            : ProjectPath ?? throw new InvalidOperationException(
                "The project has not been saved yet.");
        // With no backup path the newest backup that opens is taken; otherwise the backup must
        // match a listed entry by full path, compared ordinally.
        var chosen = backupPath is null
            ? Persistence.ProjectBackups.LatestValid(path)
              ?? throw new InvalidOperationException("“" + ProjectFile.DisplayName(path)
                  + "” has no backup that opens.")
            : Persistence.ProjectBackups.List(path).FirstOrDefault(e =>
                string.Equals(Path.GetFullPath(e.Path), Path.GetFullPath(backupPath),
                    StringComparison.Ordinal))
              ?? throw new ArgumentException("Not a backup of “"
                  + ProjectFile.DisplayName(path) + "”: " + backupPath);
        Recover(chosen.Path, path);
        return chosen;
    }

    public void Save(string? path = null)
    {
        string? target = path is null ? ProjectPath
            : ProjectFile.NormalizePath(path);
        if (target is null)
            throw new InvalidOperationException("Project has no path yet; use Save As.");
        // Recordings and loopers are collected into the target before plugin states are captured
        // and the file is written.
        CollectRecordings(target);
        CaptureLoopers(target);
        CapturePluginStates(null, false, false);
        // ProjectPath and the saved state change only after this write returns, so a failed save
        // leaves both as they were.
        ProjectFile.Save(target, Project, TransportForSave(), backup: true);
        StoreAutoMix(target);
        ProjectPath = target;
        _savedState = Project;
        _djNeedsSave = false;
        // The recording folder is per project; re-point it now the session tracks the file.
        UpdateRecordFolder();
        // Bumping the generation under the lock makes any autosave task already queued skip its
        // write, and the autosave for this path is cleared.
        lock (_autosaveLock)
        {
            _autosaveGeneration++;
            _lastAutosave = null;
            _lastAutosaveTransport = null;
            Autosave.Clear(target);
        }
        RaiseChanged();
    }

    public IReadOnlyList<RecoveryCandidate> RecoveryCandidates() => Autosave.FindOrphans();

    public bool InUndoGroup => _history.InGroup;

    /// <summary>
    /// Clears the per-project autosave recovery point after a successful native handoff.
    /// </summary>
    public void ClearAutosave()
    {
        // Same reset as after a save, but for the current path, which may be null.
        lock (_autosaveLock)
        {
            _autosaveGeneration++;
            _lastAutosave = null;
            _lastAutosaveTransport = null;
            Autosave.Clear(ProjectPath);
        }
    }

    /// <summary>
    /// Brings already-hosted plugin states into the project before a handoff.
    /// </summary>
    public void RefreshPluginStates()
    {
        CapturePluginStates(null, false, true);
    }

    /// <remarks>
    /// Plugin states are captured on the caller's thread (Core contains no
    /// host interop); only the write runs off-thread. The write is skipped
    /// when the same snapshot was already autosaved.
    /// </remarks>
    public Task<string?> AutosaveIfDirtyAsync(bool capturePlugins = true)
    {
        // Skipped inside an open undo group.
        if (_history.InGroup)
            return Task.FromResult<string?>(null);
        // Plugin states are captured before the dirty check, since capturing them can change the
        // project.
        if (capturePlugins)
            CapturePluginStates(null, false, true);
        if (!IsDirty)
            return Task.FromResult<string?>(null);
        // Project, transport, path and generation are snapshotted on the caller's thread so the
        // background write uses a consistent state.
        var project = Project;
        var transport = _transportSettings;
        string? path = ProjectPath;
        int generation = _autosaveGeneration;
        var written = TransportForSave();
        lock (_autosaveLock)
        {
            // The project is compared by reference, so the write is skipped only when this exact
            // project snapshot and transport were already autosaved.
            if (ReferenceEquals(_lastAutosave, project)
                && Equals(_lastAutosaveTransport, transport))
                return Task.FromResult<string?>(null);
        }
        return Task.Run(() =>
        {
            lock (_autosaveLock)
            {
                // A save or ClearAutosave since the snapshot changed the generation, so the stale
                // write is dropped.
                if (generation != _autosaveGeneration)
                    return null;
                string? saved = Autosave.Write(path, project, written);
                _lastAutosave = project;
                _lastAutosaveTransport = transport;
                return saved;
            }
        });
    }

    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        // A second Dispose call returns at once.
        if (IsDisposed)
            return;
        CancelTrackRender();
        CancelFxRuntimeCheck();
        if (DjEnabled || _djDecks.Any(d => d.Clip is not null))
            ResetDj();
        StopTakeAudition();
        _controllers?.ReleaseAll();
        // A held control must not leave the keyboard muted after close.
        ReleaseKeyStep();
        _parameterUsage.Flush();
        // IsDisposed is set before the isolation host and engine are torn down.
        IsDisposed = true;
        _isolationHost?.Dispose();
        // Both generation counters move so late asynchronous work sees the project as replaced.
        ProjectGeneration++;
        _captureProjectGeneration++;
        _masterRecorder?.Stop();
        // The engine is disposed only when this session owns it.
        if (_ownsEngine)
            _engine.Dispose();
        ReleaseTempRecordings();
    }

    private void ReleaseTempRecordings()
    {
        // Release is passed whether the temp folder is still referenced by the autosave recovery
        // root or the project path.
        _temp.Release(TempRecordings.IsReferenced(_temp.Folder, Autosave.RecoveryRoot,
            ProjectPath));
    }

    public Persistence.AutosaveStore Autosave { get; }

    /// <remarks>Plugin states are captured on the caller's thread (Core has no host interop).</remarks>
    public string? AutosaveIfDirty()
    {
        // Unlike the async variant, this version does not check for an open undo group, does not
        // skip repeated snapshots and ignores the autosave generation.
        CapturePluginStates(null, false, true);
        if (!IsDirty)
            return null;
        lock (_autosaveLock)
            return Autosave.Write(ProjectPath, Project, TransportForSave());
    }
}
