/*
 * Copying and pasting clips between projects, tap and nudged tempo, controller bridging,
 * collaborative project replacement, media reload and collect-and-save all run here on the
 * session's immutable Project. Edits either go through Update or SetTempo inside undo groups, or
 * replace the current history state with _history.ReplaceCurrent and push it to the engine with
 * _sync.Apply, which leaves no undo step. Clip copy builds a ClipTransfer whose items store track
 * and scene offsets relative to the earliest copied clip. Paste resolves those offsets against the
 * destination, builds new track and scene lists, and then commits them with their automation in
 * one undo group.
 */
using AlsaFen.Core.Controllers;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.Core.Scripting;
using AlsaFen.Engine;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core;

/// <summary>The open project plus its engine, recording, I/O, and undo/redo.</summary>
public sealed partial class DawSession : IDisposable
{
    public IUndoOverride? UndoOverride { get; set; }
    public string LocalUndoLabel => _history.UndoLabel;
    /// <summary>The most recent logical, non-exempt user or script edit.</summary>
    public ExecutedCommand? LastCommand { get; private set; }

    internal void NoteCommand(string id, JsonObject args)
    {
        // Only edits made outside an undo group are recorded, so the inner steps of a grouped
        // gesture never replace LastCommand; the arguments are deep-cloned so later changes to the
        // caller's JsonObject cannot alter the record.
        if (!_history.InGroup)
            LastCommand = new(id, (JsonObject)args.DeepClone(), Project);
    }

    /// <summary>A collaborative apply runs only between grants and never over live input.</summary>
    public bool CanApplyRemoteChanges => !_history.InGroup && !_recordingActive && !IsDisposed;
    /// <summary>Applies a guest-authorized host project without creating undoable history.</summary>
    public void ApplyCollaborationProject(Project next, bool initial = false)
    {
        // The first collaborative apply installs a plugin filter: a type is allowed only when
        // InstalledPlugins is set and lists a plugin with that TypeId, because a null delegate
        // gives null, which is not true.
        if (!_collaborating)
        {
            _collaborating = true;
            _sync.PluginAllowed = type => InstalledPlugins?.Invoke().Any(p => p.TypeId == type) == true;
        }
        // An initial snapshot stops the engine and loads wholesale, keeping the current transport
        // settings and project path.
        if (initial) { _engine.Stop(); LoadState(next, _transportSettings, ProjectPath); return; }
        // The same instance carries no change, so no commit is made.
        if (ReferenceEquals(next, Project)) return;
        if (_history.InGroup) throw new InvalidOperationException("A gesture is in progress.");
        // The current history state is swapped in place rather than pushed, so the remote change
        // cannot be undone locally.
        _history.ReplaceCurrent(next); Commit();
    }
    public void ResetHistory()
    {
        _collaborating = false; _sync.PluginAllowed = null;
        // The collaboration flag and plugin filter are cleared even mid-gesture; only the history
        // reset is skipped then.
        if (_history.InGroup) return;
        _history.Reset(Project); RaiseChanged();
    }
    /// <summary>Re-reads recording references that already resolve to the listed files.</summary>
    public void ReloadMedia(IReadOnlyCollection<string> paths)
    {
        if (paths.Count == 0 || IsDisposed) return;
        // Paths are made absolute and compared ordinally, so only references that match exactly in
        // case are reloaded.
        var set = paths.Select(Path.GetFullPath).ToHashSet(StringComparer.Ordinal);
        var current = Project;
        var old = current with { Tracks = current.Tracks.Select(t => ForgetRecording(t, set)).ToImmutableList() };
        // The project is applied first with its tracks passed through ForgetRecording for these
        // files and then as it is, so the sync sees those references change and return while
        // Project itself stays untouched.
        _sync.Apply(old, false); _sync.Apply(current, false);
        RaiseChanged();
    }
    public void CollectAllAndSave(string? path = null)
    {
        // An explicit path is normalized; otherwise the current project path is used, and a
        // project without one cannot be collected.
        var target = path is null ? ProjectPath : ProjectFile.NormalizePath(path);
        if (target is null) throw new InvalidOperationException("Project has no path yet; use Save As.");
        // Looper and plugin states are captured before Collect so the saved project carries them.
        CaptureLoopers(target);
        CapturePluginStates();
        var next = ProjectMedia.Collect(Project, target);
        ProjectFile.Save(target, next, TransportForSave());
        // The collected project replaces the current history state without an undo step and
        // becomes the saved baseline.
        _history.ReplaceCurrent(next);
        _sync.Apply(next, false);
        ProjectPath = target;
        _savedState = next;
        _djNeedsSave = false;
        UpdateRecordFolder();
        lock (_autosaveLock)
        {
            // The generation is bumped and the cached autosave cleared under the autosave lock,
            // together with removing this path's autosave.
            _autosaveGeneration++;
            _lastAutosave = null;
            _lastAutosaveTransport = null;
            Autosave.Clear(target);
        }
        RaiseChanged();
    }

    //* ── Controllers ─────────────────────────────────────────────────────────────────────
    public ControllerHub Controllers => _controllers ??= new(this, new EngineControllerPorts(_engine));
    public event EventHandler? ControllersChanged;
    public void UseControllerPorts(IControllerPorts ports) => Controllers.UsePorts(ports);
    internal void ReportControllerWarning(string message) => Warning?.Invoke(this, message);
    internal void ReportControllerChange(string message)
    {
        ControllersChanged?.Invoke(this, EventArgs.Empty);
        RaiseChanged();
    }
    internal void ReportControllerRingMoved() => ControllersChanged?.Invoke(this, EventArgs.Empty);
    internal MidiMapping ControllerMapping(ulong trackId, MidiMapTarget target, MidiMessage? message)
    {
        var range = GetMidiMapRange(trackId, target);
        // The mapping source comes from the incoming message when MidiSource.Of recognizes it,
        // else ControllerRenderSource.
        var source = message is { } m && MidiSource.Of(m) is { } of ? of : ControllerRenderSource;
        return new(source, trackId, target, range.Min, range.Max);
    }
    internal void ControllerApply(MidiMapping mapping, MidiMessage message) => ApplyMidiControl(mapping, message);
    internal double ControllerPosition(MidiMapping mapping)
    {
        // The current value is placed between min and max on Position's scale; e.g. lo 0, hi 10,
        // value 5 gives 0.5. Equal ends return 0 instead of dividing by zero.
        var lo = Position(mapping, mapping.Min); var hi = Position(mapping, mapping.Max);
        var value = Position(mapping, CurrentMidiValue(mapping));
        return hi == lo ? 0 : Math.Clamp((value - lo) / (hi - lo), 0, 1);
    }
    public static double ControllerCcPosition(int value)
    {
        // The mapping is piecewise so CC 64 lands exactly on 0.5: 0–64 divide by 128, and above 64
        // the upper half has 126 steps, so 127 gives .5 + 63/126 = 1. Out-of-range values are
        // clamped.
        if (value > 64) return .5 + (Math.Min(127, value) - 64) / 126.0;
        return Math.Max(0, value) / 128.0;
    }
    public static int ControllerCcValue(double position)
    {
        // Inverse of ControllerCcPosition: 0.25 gives 32, 0.5 gives 64, 1 gives 64 + 63 = 127.
        position = Math.Clamp(position, 0, 1);
        return position <= .5 ? (int)Math.Round(position * 128)
            : Math.Clamp(64 + (int)Math.Round((position - .5) * 126), 64, 127);
    }
    internal void ControllerNudgeTempoValue(object source, double delta)
    {
        var tick = Stopwatch.GetTimestamp();
        // A new burst starts only when the gap since the previous nudge exceeds MidiBurstGap;
        // nudges within one burst share the undo-group key.
        if (tick - _lastControllerTempo > MidiBurstGap) _controllerTempoBurst++;
        _lastControllerTempo = tick;
        using var _ = BeginUndoGroup("Set Tempo", ("controller-tempo", source, _controllerTempoBurst));
        SetTempo(Project.Tempo + delta, true);
    }
    internal List<ulong> ControllerDeviceChain(ulong trackId)
    {
        // Track id 0 stands for the master, whose chain lists only its devices.
        if (trackId == 0) return Project.Master.Devices.Select(d => d.Id).ToList();
        var track = Project.FindTrack(trackId);
        if (track is null) return [];
        var chain = new List<ulong>();
        // A track with an instrument gets id 0 at the head of its chain.
        if (track.Instrument is not null) chain.Add(0);
        chain.AddRange(track.Devices.Select(d => d.Id));
        return chain;
    }
    internal DeviceModel? ControllerDevice(ulong trackId, ulong deviceId)
        => trackId == 0 ? Project.Master.FindDevice(deviceId) : Project.FindTrack(trackId)?.FindDevice(deviceId);

    internal void ControllerSessionRecord(ulong fromSceneId)
    {
        // While a slot is recording, Session Record launches that slot again instead of starting a
        // new recording.
        if (RecordingSlot is { } slot) { LaunchClip(slot.Item1, slot.Item2); return; }
        // The selected track is used when it holds clips and is armed; otherwise the first such
        // track is used.
        var track = SelectedTrackId is { } selected && Project.FindTrack(selected) is { HasClips: true, Arm: true } selectedTrack
            ? selectedTrack : Project.Tracks.FirstOrDefault(t => t is { HasClips: true, Arm: true })
            ?? throw new InvalidOperationException("Arm an audio or MIDI track for Session Record.");
        // A negative scene index is clamped to 0, so the search starts at the top.
        var index = Math.Max(0, Project.IndexOfScene(fromSceneId));
        // Recording goes into the first scene at or after the ring's scene whose slot on this
        // track is empty.
        var scene = Project.Scenes.Skip(index).FirstOrDefault(s => !track.SessionClips.ContainsKey(s.Id))
            ?? throw new InvalidOperationException("No empty slot on the armed track below the session ring.");
        RecordSessionClip(track.Id, scene.Id);
    }
    /// <summary>Derives the project tempo from the interval between Tap Tempo presses,
    /// averaged over the last few taps, as one undoable tempo change.</summary>
    public void TapTempo() => TapTempoAt(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);

    internal void TapTempoAt(double seconds)
    {
        if (!double.IsFinite(seconds)) throw new ArgumentException("Tap time must be a number.");
        // Taps are kept as whole microseconds. A tap more than 2 s after the previous one, or not
        // later than it, starts a new burst and a new undo key.
        if (_taps.Count > 0 && (seconds - _taps[^1] / 1e6 > 2 || seconds <= _taps[^1] / 1e6))
        {
            _taps.Clear();
            _tapBurst++;
        }
        _taps.Add((long)Math.Round(seconds * 1e6));
        // Only the last five taps count, giving at most four intervals to average.
        if (_taps.Count > 5) _taps.RemoveAt(0);
        if (_taps.Count < 2) return;
        // The mean interval is the span over the gaps; taps at 0, 0.5 and 1.0 s give 1.0/2 = 0.5
        // s, so 60/0.5 = 120 BPM.
        var interval = (_taps[^1] - _taps[0]) / 1e6 / (_taps.Count - 1);
        if (interval <= 0) return;
        using var _ = BeginUndoGroup("Tap Tempo", ("tap-tempo", _tapBurst));
        SetTempo(60.0 / interval);
    }

    public int TempoNudge { get; private set; }
    /// <summary>Plays 2% faster (direction +1) or slower (-1) while held, else at rest.
    /// The ratio is transient, so the project file still says the set tempo.</summary>
    public void NudgeTempo(int direction)
    {
        // Only the sign counts, and a repeat of the current direction does nothing.
        direction = Math.Sign(direction);
        if (TempoNudge == direction) return;
        TempoNudge = direction;
        // With the tempo map enabled the nudge is only recorded; the engine tempo is left alone.
        if (Project.TempoMap.Enabled) return;
        // The engine alone gets the scaled tempo, clamped to 20–999; if NudgeAmount is 0.02, 120
        // BPM plays at 122.4.
        _engine.SetTempo(Math.Clamp(Project.Tempo * (1 + NudgeAmount * direction), 20, 999));
    }

    public string ConvolutionReference(ulong trackId, ulong deviceId) =>
        ConvolutionImpulse.Reference(ConvolutionDevice(trackId, deviceId).State) ?? "factory:large-hall";

    public ClipTransfer CaptureClipTransfer(IEnumerable<(ulong track, ulong clip)> clips,
        string? mediaFolder = null)
    {
        // Duplicate pairs are removed; an empty selection is rejected.
        var refs = clips.Distinct().ToArray();
        if (refs.Length == 0) throw new ArgumentException("Select clips to copy.");
        var sources = new ClipTransferScope { session = this };
        var raw = refs.Select(r =>
        {
            // The source track (without its content), the clip as session content (an
            // arrangement clip carries its track's automation sliced to its span) and its places.
            var (track, content, trackIndex, sceneIndex) = sources.ReadSource(r);
            // A clip held in a session slot makes this a scene capture; otherwise it is an
            // arrangement clip.
            bool sceneMode = Project.FindTrack(r.track)!.SessionClips.Values.Any(s => s.Clip.Id == r.clip);
            // Session clips are placed by scene index, arrangement clips by start beat.
            var at = sceneMode ? sceneIndex : content.Clip.Start;
            int? sceneAt = sceneMode ? sceneIndex : null;
            return (track, content, trackIndex, at, sceneAt);
        }).ToArray();
        var firstTrack = raw.Min(r => r.trackIndex);
        var firstScene = raw.Min(r => r.sceneAt ?? -1);
        // Arrangement clips are rebased to the earliest copied start; with none, the base is 0.
        var firstBeat = raw.Where(r => r.sceneAt is null).Select(r => r.at).DefaultIfEmpty(0).Min();
        var arrStarts = raw.Where(r => r.sceneAt is null).Select(r => r.at).Distinct().Order().ToArray();
        // The clips count as one arrangement run only when they all share one track.
        var fromArrangement = refs.All(r => r.track == refs[0].track)
            && raw.All(r => r.trackIndex == firstTrack);
        // An arrangement clip's start is kept relative to the earliest copied one.
        var items = raw.Select(r => new ClipTransferItem(r.trackIndex - firstTrack,
            r.sceneAt is { } sa ? sa - firstScene
                : fromArrangement ? Array.IndexOf(arrStarts, r.at) : 0, r.track,
            r.sceneAt is null ? r.content with { Clip = r.content.Clip with { Start = r.at - firstBeat } } : r.content))
            .ToImmutableList();
        // An external drag carries the referenced audio with the snapshot, so
        // the destination project can take the clip without losing the file.
        if (mediaFolder is not null) items = CollectTransferMedia(items, mediaFolder);
        // The owner folder and project generation let a paste tell whether the transfer came from
        // this same project.
        return new(items, Project.Tempo, _tempRecordings, ProjectGeneration);
    }

    static ImmutableList<ClipTransferItem> CollectTransferMedia(ImmutableList<ClipTransferItem> items, string folder)
    {
        // A throwaway default project with one audio track per item is collected into the folder,
        // and each collected clip is matched back to its item by index i.
        var media = ProjectMedia.Collect(Project.CreateDefault() with
        { Tracks = items.Select((item, i) => new TrackModel((ulong)(i + 1), TrackType.Audio, $"Track {i}",
            TrackColors.ForIndex(i), 0, 0, false, false, false) with { Clips = [item.Content.Clip] }).ToImmutableList() }, folder);
        return items.Select((item, i) => item with
        { Content = item.Content with { Clip = ProjectMedia.WithOwnedMedia(item.Content.Clip, media.Tracks[i].Clips[0]) } })
            .ToImmutableList();
    }

    public IReadOnlyList<TransferredClip> PasteClipTransfer(ClipTransfer transfer, double at,
        ulong? trackId = null, ulong? sceneId = null)
    {
        if (transfer.Items.Count == 0) throw new ArgumentException("The clip clipboard is empty.");
        if (!double.IsFinite(at) || at < 0) throw new ArgumentException("Paste position must be nonnegative.");
        if (sceneId is ulong sid) RequireScene(sid);
        if (trackId is ulong explicitTrack && explicitTrack != 0) RequireTrackIndex(explicitTrack);
        // Media is collected into the project path, or the temporary recordings folder when
        // unsaved.
        var items = CollectTransferMedia(transfer.Items, ProjectPath ?? _tempRecordings);
        // Sends and follow actions survive only when the transfer came from this session and
        // generation.
        bool ownMedia = transfer.Owner == _tempRecordings && transfer.Generation == ProjectGeneration;
        var before = Project;
        var tracks = before.Tracks; var nextTrack = before.NextTrackId; var nextClip = before.NextClipId;
        var selected = trackId ?? SelectedTrackId;
        // The paste anchors at the chosen or selected track when it holds clips; otherwise at
        // ReturnsStart.
        var first = selected is { } selectedId && before.FindTrack(selectedId) is { } st && st.HasClips
            ? before.IndexOfTrack(selectedId) : before.ReturnsStart;
        var offsets = new Dictionary<int, ulong>();
        // Each distinct track offset is resolved once. The track at anchor plus offset is reused
        // if its type matches; otherwise a new track is inserted before the first return track, or
        // at the end if there is none.
        foreach (var item in items.OrderBy(i => i.TrackOffset))
        {
            if (offsets.ContainsKey(item.TrackOffset)) continue;
            int target = first + item.TrackOffset;
            if (target < before.Tracks.Count && before.Tracks[target].Type == item.SourceTrack.Type) offsets[item.TrackOffset] = before.Tracks[target].Id;
            else
            {
                ulong id = nextTrack++;
                var type = item.SourceTrack.Type;
                var track = new TrackModel(id, type, $"{tracks.Count(t => !t.IsReturn) + 1}-{(type == TrackType.Midi ? "MIDI" : "Audio")}", TrackColors.ForIndex((int)id - 1), 0, 0, false, false, false);
                int at2 = tracks.FindIndex(t => t.IsReturn); if (at2 < 0) at2 = tracks.Count;
                tracks = tracks.Insert(at2, track); offsets[item.TrackOffset] = id;
            }
        }
        var scenes = before.Scenes; var nextScene = before.NextSceneId;
        int sceneFirst = sceneId is { } ssid ? before.IndexOfScene(ssid) : 0;
        // For a session paste, scenes are appended until the highest offset fits; with sceneFirst
        // 3 and max offset 2, six scenes are needed.
        if (sceneId is not null) while (scenes.Count <= sceneFirst + items.Max(i => i.SceneOffset))
            scenes = scenes.Add(new(nextScene++, (scenes.Count + 1).ToString(CultureInfo.InvariantCulture)));
        var pastedClips = new List<TransferredClip>();
        var arrangementRollback = new List<(ulong track, double start, double length, ImmutableList<AutomationLane> automation)>();
        foreach (var item in items)
        {
            ulong destination = offsets[item.TrackOffset];
            int index = tracks.FindIndex(t => t.Id == destination);
            var track = tracks[index];
            // The clip is retimed from the source tempo and gets a fresh id; arrangement clips
            // land at the paste position plus their relative start, session clips at 0.
            var content = TransferTempo(item.Content.Clip, transfer.SourceTempo) with
            { Id = nextClip++, Start = sceneId is null ? at + item.Content.Clip.Start : 0 };
            // Unwarped audio passes the tempo ratio into TransferAutomation, e.g. 120 here over a
            // source of 60 gives 2.
            double tempoRatio = item.Content.Clip is AudioClipModel source && !source.IsWarped
                ? before.Tempo / transfer.SourceTempo : 1;
            var automation = TransferAutomation(item.SourceTrack, track, item.Content.Automation, ownMedia, tempoRatio)
                .Where(l => l.Target.Kind != AutomationKind.Send || before.FindTrack(l.Target.Id) is { IsReturn: true })
                .ToImmutableList();
            if (sceneId is not null)
            {
                var scene = scenes[sceneFirst + item.SceneOffset].Id;
                // Two items may not land in the same slot.
                if (pastedClips.Any(p => p.TrackId == destination && p.SceneId == scene))
                    throw new ArgumentException("Several Arrangement clips need separate Session slots. Copy them separately.");
                var content2 = item.Content with { Clip = content, Automation = automation,
                    SendsDb = ownMedia ? item.Content.SendsDb.Where(s => before.FindTrack(s.Key) is { IsReturn: true }).ToImmutableDictionary() : ImmutableDictionary<ulong, double>.Empty,
                    Follow = ownMedia ? RemapFollow(item.Content.Follow,
                        scenes.ToDictionary(s => s.Id, s => s.Id)) : null };
                tracks = tracks.SetItem(index, track with { SessionClips = track.SessionClips.SetItem(scene, content2) });
                pastedClips.Add(new(destination, content.Id, scene));
            }
            else
            {
                // Place receives a callback so it can take more clip ids from the same counter.
                tracks = tracks.SetItem(index, track with { Clips = ClipEditing.Place(track.Clips, content,
                    () => nextClip++, before.Tempo, before.TempoMap, true) });
                // Arrangement automation is baked only after the tracks are committed, inside the
                // same undo group.
                arrangementRollback.Add((destination, content.Start, content.Length, automation));
                pastedClips.Add(new(destination, content.Id, null));
            }
        }
        // The track, scene and automation changes form one undo step.
        using (BeginUndoGroup("Paste Clips"))
        {
            Update(p => p with
            { Tracks = tracks, NextTrackId = nextTrack, NextClipId = nextClip,
              Scenes = scenes, NextSceneId = nextScene }, "Paste Clips");
            foreach (var (track, start, length, automation) in arrangementRollback)
                BakeSessionAutomation(track, start, length, automation);
        }
        // Arrangement pastes select the new clips; session pastes select the first destination
        // track.
        if (sceneId is null) SelectClips(pastedClips.Select(p => (p.TrackId, p.ClipId)));
        else SelectTrack(pastedClips[0].TrackId);
        return pastedClips;
    }
}
