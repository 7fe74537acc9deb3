using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Generators.WandAi;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>The next boundary at or after now, on the transport clock.</summary>
    static double Boundary(TransportState state, double grid)
    {
        double position = state.ClockBeat;
        // Rounds up to the next multiple of the grid on the clock beat; the 1e-9 keeps a position
        // already on a boundary from skipping a whole step. With a grid of 4 and a clock beat of
        // 9, the wait is 3; at exactly 8 it is 0.
        double wait = Math.Ceiling(position / grid - 1e-9) * grid - position;
        // The wait is added to the transport beat, not the clock beat, so the result is on the
        // timeline launches use while the grid is counted on the clock.
        return state.Beat + Math.Max(0.0, wait);
    }

    /// <summary>Whether the loop still leaves enough to turn into.</summary>
    bool LoopKeeps(double now, double boundary) =>
        (!Project.Loop.Enabled && !Project.Loop.Skip) ||
        (now >= Project.Loop.Start && boundary < Project.Loop.End - 1e-9);

    bool Schedule(SceneModel scene, int index, SceneTransition transition,
        TransportState state, double boundary, bool force)
    {
        double beats = Project.TimeSignature.BeatsPerBar;
        double wanted = transition.Style == SceneTransitionStyle.Off
            ? 0 : LiveTransitions.Beats(transition, beats);
        // The transition never starts sooner than an eighth of a beat from now, so a long style
        // queued late is shortened rather than placed in the past.
        double start = Math.Max(boundary - wanted, state.Beat + 0.125);
        // Under an eighth of a beat left is refused unless forced; a forced run keeps its
        // shortened or zero length.
        if (boundary - start < 0.125 && !force)
        {
            LiveTransitionNote = "No " + LiveTransitions.Title(transition.Style) +
                ": the launch is too close.";
            return false;
        }

        var run = new TransitionRun
        {
            SceneId = scene.Id, SceneIndex = index, SceneCount = Project.Scenes.Count,
            Style = transition.Style, Beats = wanted,
            Grid = Project.LaunchQuantization,
            Start = Math.Min(start, boundary), Peak = boundary, End = boundary,
            Queued = state.Beat,
        };
        var notes = new List<string>();
        var tracks = Project.Tracks.Where(t => t.HasClips).ToList();
        switch (transition.Style)
        {
            case SceneTransitionStyle.Fill:
                // A playing audio drum track is gated; a MIDI one gets a fill generated
                // from the clip it plays.
                foreach (var track in tracks.Where(t => TransitionPart(t) == LiveTransitions.Part.Drums))
                {
                    int playing = _engine.GetLauncherState(track.Id).Playing;
                    // A negative playing index means nothing plays, and one past the scene list
                    // cannot be mapped to a scene.
                    if (playing < 0 || playing >= Project.Scenes.Count) continue;
                    SessionClipModel? outgoing = track.SessionClips.GetValueOrDefault(Project.Scenes[playing].Id);
                    if (outgoing == null) continue;
                    if (track.Type == TrackType.Audio) { run.Gates.Add(track.Id); continue; }
                    if (FillClip(track, outgoing, wanted) is { } fill)
                        run.Fills.Add((track.Id, fill,
                            track.SessionClips.ContainsKey(scene.Id) ? index : -1));
                }
                if (run.Fills.Count == 0 && run.Gates.Count == 0)
                    notes.Add("no drum track plays a clip to fill");
                break;
            case SceneTransitionStyle.Riser:
                run.Riser = true;
                // The riser pitch sits in the octave from 48 to 59; the double modulo keeps a
                // negative root note in range, so -1 gives 59.
                run.RiserPitch = 48 + ((Project.RootNote % 12) + 12) % 12;
                break;
            case SceneTransitionStyle.Cut:
                run.Cuts.AddRange(tracks
                    .Where(t => TransitionPart(t) is LiveTransitions.Part.Melodic or LiveTransitions.Part.Drums)
                    .Select(t => t.Id));
                if (run.Cuts.Count == 0) notes.Add("no track to cut");
                break;
            case SceneTransitionStyle.Swell:
                // Every melodic track swells into every return with a reverb or delay.
                var space = Project.Tracks.Where(LiveTransitions.IsSpaceReturn).ToList();
                if (space.Count == 0)
                    notes.Add("no return with a reverb or delay to swell into");
                foreach (var track in tracks.Where(t => TransitionPart(t) == LiveTransitions.Part.Melodic))
                    foreach (var send in space)
                        run.Swells.Add((track.Id, send.Id));
                // The missing-return note already covers an empty list, so this note only adds
                // when returns exist but no melodic track does.
                if (space.Count > 0 && run.Swells.Count == 0)
                    notes.Add("no melodic track to swell");
                break;
        }
        run.Note = notes.Count == 0 ? null
            : LiveTransitions.Title(transition.Style) + ": " + string.Join("; ", notes) + ".";
        LiveTransitionNote = run.Note;
        _transition = run;
        // The launches are anchored before the view cache is cleared and the project synced, so
        // the engine holds the new launch times when the transition's shape is applied.
        AnchorLaunches(run, state.Beat);
        _liveViewBase = _liveView = null;
        _sync.Apply(Project, false);
        return true;
    }

    /// <summary>
    /// Sets every launch the transition holds on its timeline: the other tracks switch at its
    /// end, and the fills start their length ahead of it.
    /// </summary>
    void AnchorLaunches(TransitionRun run, double now)
    {
        // Fill tracks are left out here because they switch to the fill slot first and follow on
        // from there.
        var fills = run.Fills.Select(f => f.Track).ToHashSet();
        foreach (var track in Project.Tracks.Where(t => t.HasClips && !fills.Contains(t.Id)))
            _engine.LaunchClipAt(track.Id, track.SessionClips.ContainsKey(run.SceneId)
                ? run.SceneIndex : -1, run.End);
        if (run.Fills.Count == 0) return;
        // Fills go in the slot one past the last scene, so they never overwrite a scene's clip.
        int target = run.SceneCount;
        // The fill is placed fresh on the first layout or while its start is still ahead; once it
        // has begun it only has its follow length recomputed.
        if (run.Version == 0 || now < run.FillAnchor - 1e-9)
        {
            run.FillAnchor = Math.Max(run.End - run.Beats, run.Start);
            // The tuple names swap on the way in: the fill's scene slot is passed as the follow
            // target and the spare slot as the slot.
            foreach (var (track, clip, slot) in run.Fills)
            {
                LoadFill(track, target, clip, slot, run);
                _engine.LaunchClipAt(track, target, run.FillAnchor);
            }
        }
        else
            // A fill already under way keeps its start and only follows the new end.
            foreach (var (track, clip, slot) in run.Fills)
                LoadFill(track, target, clip, slot, run);
    }

    /// <summary>
    /// Puts a track's fill clip in the given launcher slot, following on to the target scene
    /// when it has a clip there and stopping otherwise.
    /// </summary>
    void LoadFill(ulong trackId, int slot, SessionClipModel clip, int target, TransitionRun run)
    {
        // The follow action fires after the time from the fill's start to the current end, never
        // under a sixteenth of a beat, so a held run lengthens the fill.
        var follow = new FollowActionModel(Math.Max(0.0625, run.End - run.FillAnchor),
            target >= 0 ? FollowKind.Play : FollowKind.Stop, FollowKind.None, 1.0, target < 0 ? null : run.SceneId);
        _sync.SetTransientLauncherClip(Project, trackId, slot, clip with { Follow = follow });
        // The slot is remembered so the transient clip can be removed once the launcher has left
        // it.
        if (!_fillSlots.Contains((trackId, slot))) _fillSlots.Add((trackId, slot));
    }

    /// <summary>
    /// The clip a track switches to for a fill, or none when it played nothing to fill, is not
    /// MIDI or the part is too short to split.
    /// </summary>
    SessionClipModel? FillClip(TrackModel track, SessionClipModel playing, double beats)
    {
        // Audio clips and parts shorter than a sixteenth of a beat get no fill.
        if (playing.Clip is not MidiClipModel source || beats < 0.0625) return null;
        try
        {
            var generated = PreviewMagicWand(track.Id, source.Id, source.Length,
                source.Length + beats, 1 + _fillSeed++ % 4, LearnShare,
                WandAiMode.Algorithm).Item2;
            // The material is generated as if it continued the clip, so only the notes from
            // the clip's end to the new bar count as the fill.
            var notes = generated
                .Where(n => n.Start >= source.Length - 1e-9 &&
                    n.Start < source.Length + beats - 1e-9)
                .Select((n, i) => new NoteModel(i + 1, Math.Clamp(n.Pitch, 0, 127),
                    n.Start - source.Length,
                    Math.Max(1.0 / 128, Math.Min(n.Duration, source.Length + beats - n.Start)),
                    Math.Clamp(n.Velocity, 1, 127)))
                .ToImmutableList();
            if (notes.IsEmpty) return null;
            return new SessionClipModel(new MidiClipModel(source.Id, "Fill", 0, beats, notes,
                notes.Count + 1)) { Loop = true };
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>The part a track plays, from its mix role or else its arrange role.</summary>
    private LiveTransitions.Part TransitionPart(TrackModel track)
    {
        return track.MixRole is { } lane && AutoMixRoles.TryParse(lane, out var role)
            ? LiveTransitions.PartOf(role)
            : LiveTransitions.PartOf(ArrangeRole(track).Role);
    }

    /// <summary>
    /// Follows an open transition as playback runs: ends it, cancels it or holds it on. A plain
    /// scene launch is forgotten once playback reaches its bar or stops.
    /// </summary>
    void PollLiveTransition()
    {
        ClearFinishedFills();
        var state = _engine.GetTransportState();
        // Item3 is the beat the plain launch lands on.
        if (_plainSceneLaunch is { } launch && (!state.Playing || state.Beat >= launch.Item3))
            _plainSceneLaunch = null;
        // The finished fills were cleared first, so spent fill slots are released even when no
        // transition is open.
        if (_transition is not { } run) return;
        if (!state.Playing)
        {
            EndLiveTransition();
            return;
        }
        // A scene edit or a jump back before the launch invalidates the bars this one
        // was laid out on, so it is cancelled.
        if (Project.Scenes.Count != run.SceneCount ||
            Project.IndexOfScene(run.SceneId) != run.SceneIndex ||
            state.Beat < run.Queued - TransitionBeatTolerance)
        {
            CancelLiveTransition(relaunch: true);
            return;
        }
        // Reaching the end hands over to the launches already placed in the engine.
        if (state.Beat >= run.End - 1e-9)
        {
            EndLiveTransition();
            return;
        }
        // Holding pushes the ending out by one grid step.
        if (TransitionHold && state.Beat >= run.End - PostponeLead(run))
        {
            run.End += run.Grid;
            run.Version++;
            AnchorLaunches(run, state.Beat);
            _sync.Apply(Project, false);
            RaiseChanged();
        }
    }

    /// <summary>How far ahead of its boundary a transition holds on.</summary>
    static double PostponeLead(TransitionRun run) =>
        Math.Min(run.Grid * 0.75, Math.Max(0.5,
            (run.Style == SceneTransitionStyle.Cut ? run.Beats : 0) + 0.25));

    /// <summary>Lets go of an open transition, leaving the scene launch already under way.</summary>
    void EndLiveTransition()
    {
        if (_transition == null) return;
        _transition = null;
        _liveViewBase = _liveView = null;
        _sync.Apply(Project, false);
        // Finished fills are cleared after the transition is dropped, since its own fills are kept
        // while it is open.
        ClearFinishedFills();
        RaiseChanged();
    }

    /// <summary>Abandons an open transition, launching its scene plainly instead while playing.</summary>
    void CancelLiveTransition(bool relaunch)
    {
        var run = _transition;
        if (run == null) return;
        if (relaunch && _engine.GetTransportState().Playing &&
            Project.IndexOfScene(run.SceneId) is { } index and >= 0)
            _engine.LaunchScene(index, Project.LaunchQuantization);
        EndLiveTransition();
    }

    void ClearFinishedFills()
    {
        // Walks backwards so removing an entry does not shift ones not yet visited.
        for (int i = _fillSlots.Count - 1; i >= 0; i--)
        {
            var (track, slot) = _fillSlots[i];
            // The open transition's own fills stay while it runs.
            if (_transition is { } run && run.Fills.Any(f => f.Track == track) && slot == run.SceneCount)
                continue;
            // A slot inside the scene range now holds a real scene's clip after an edit, so only
            // the record is dropped and the clip is left.
            if (Project.FindTrack(track) is not { HasClips: true } || slot < Project.Scenes.Count)
                { _fillSlots.RemoveAt(i); continue; }
            var state = _engine.GetLauncherState(track);
            // A fill still playing or queued stays until the launcher has moved on.
            if (state.Playing == slot || state.Queued == slot) continue;
            _sync.SetTransientLauncherClip(Project, track, slot, null);
            _fillSlots.RemoveAt(i);
        }
    }

    /// <summary>Drops an open transition without stopping the engine's launches.</summary>
    void ResetLiveTransition()
    {
        _transition = null;
        _plainSceneLaunch = null;
        _liveViewBase = _liveView = null;
        _fillSlots.Clear();
        LiveTransitionNote = null;
    }

    /// <summary>Fill notes rendered for the open transition, over every fill track.</summary>
    internal int TransitionFillNotes => _transition is not { } run ? 0 :
        run.Fills.Sum(f => ((MidiClipModel)f.Clip.Clip).Notes.Count);

    /// <summary>
    /// The project with the open transition's shape applied, cached until the project or the
    /// transition's version changes.
    /// </summary>
    private Project LiveTransitionView(Project project)
    {
        if (_transition is not { } run || run.Style == SceneTransitionStyle.Off) return project;
        // The cache is keyed on the project instance and the run's version, which a hold raises.
        if (ReferenceEquals(project, _liveViewBase) && _liveViewVersion == run.Version)
            return _liveView;
        _liveViewBase = project;
        _liveViewVersion = run.Version;
        return _liveView = LiveTransitions.Apply(project, run.Shape());
    }

    /// <summary>Whether a device type is the Looper.</summary>
    public static bool IsLooper(string type) => type == "looper";

    /// <summary>Sends an action to a Looper on its track.</summary>
    public void LooperAction(ulong trackId, ulong deviceId, LooperAction action)
    {
        LooperDevice(trackId, deviceId);
        if (DeviceSlot(trackId, deviceId) is not { } slot)
            throw new InvalidOperationException("The Looper is not loaded.");
        try { _engine.SendLooperAction(trackId, slot, action); }
        catch (EngineException ex) { throw new InvalidOperationException(ex.Detail, ex); }
    }

    /// <summary>What a Looper is doing, read from its modulation outputs; null when it is not
    /// loaded.</summary>
    public (LooperState State, LooperState? Pending, double Beats, double Progress, double Beat,
        int Layers, double NextLayerBeat)? LooperStatus(ulong trackId, ulong deviceId)
    {
        LooperDevice(trackId, deviceId);
        if (DeviceSlot(trackId, deviceId) is not { } slot) return null;
        // A missing or non-finite output reads as 0.
        double Out(int index) => _engine.GetModulationOutput(trackId, slot, index) is { } v &&
            double.IsFinite(v) ? v : 0;
        int pending = (int)Math.Round(Out(1)), state = (int)Math.Round(Out(0));
        // A negative pending value means no change is pending.
        return ((LooperState)state, pending < 0 ? null : (LooperState?)pending,
            Out(3), Out(4), Out(2), (int)Math.Round(Out(5)), Out(6));
    }

    /// <summary>Acts on the requests each Looper raises: a new tempo, and playing or stopping the
    /// transport as its song control allows. Each fires once, when the Looper's counter for it
    /// has moved on since the last poll.</summary>
    public void PollLoopers()
    {
        // Loopers drive no transport or tempo while the DJ mode is on, and the counters are not
        // updated then.
        if (DjEnabled) return;
        Dictionary<(ulong Track, ulong Id), (double Play, double Stop, double Tempo)>? beats = null;
        foreach (var (trackId, device) in Project.Tracks.SelectMany(t => t.Devices.Select(d => (t.Id, d)))
            .Concat(Project.Master.Devices.Select(d => (0UL, d))))
        {
            if (!IsLooper(device.Type)) continue;
            if (DeviceSlot(trackId, device.Id) is not { } slot) continue;
            double Out(int index) => _engine.GetModulationOutput(trackId, slot, index) is { } v &&
                double.IsFinite(v) ? v : 0;
            var now = (Out(7), Out(8), Out(9));
            (beats ??= [])[(trackId, device.Id)] = now;

            // A looper seen for the first time only records its counters, so a counter value
            // already present is never acted on.
            if (!_looperRequests.TryGetValue((trackId, device.Id), out var were)) continue;
            int control = (int)Math.Round(device.Param("song_control") ?? 0);
            bool playing = _engine.GetTransportState().Playing;
            // Tempo first, so a free loop that starts the transport does so at its own
            // speed rather than wherever the project happened to be.
            if (now.Item3 > were.Item3 && Out(10) is var requested && requested > 0)
                SetTempo(requested, recordAutomation: false);
            // Song control 1 lets the looper start the transport and 2 also lets it stop; play
            // wins when both counters moved.
            if (now.Item1 > were.Item1 && control >= 1 && !playing) Play();
            else if (now.Item2 > were.Item2 && control == 2 && playing) Stop();
        }
        // The map is rebuilt each poll, so a looper that is removed or unloaded loses its
        // counters.
        _looperRequests = beats ?? [];
    }

    /// <summary>Writes a Looper's recording to the record folder and lays it on a new track at
    /// the current bar, warped to the tempo it was played at when that is known.</summary>
    public async Task<(ulong Track, ulong Clip)> LooperToClipAsync(ulong trackId, ulong deviceId)
    {
        LooperDevice(trackId, deviceId);
        if (DeviceSlot(trackId, deviceId) is not { } slot)
            throw new InvalidOperationException("The Looper is not loaded.");
        var loop = _engine.ReadLooper(trackId, slot);
        if (loop.Frames <= 0)
            throw new InvalidOperationException("The Looper has no loop yet (record one first).");
        string folder = RecordFolder;
        // The generation is read before the write so a project swapped during the await can be
        // detected.
        int generation = _captureProjectGeneration;
        string path = await Task.Run(() =>
        {
            Directory.CreateDirectory(folder);
            // The left and right channels are interleaved into one buffer, two samples per frame.
            var frames = new float[loop.Frames * 2];
            for (int i = 0; i < loop.Frames; i++)
            { frames[2 * i] = loop.Left[i]; frames[2 * i + 1] = loop.Right[i]; }
            string renders = folder;
            string target = Path.Combine(renders, $"Looper {DateTime.Now:yyyy-MM-dd HH-mm-ss}-" +
                $"{Guid.NewGuid():N}".Substring(0, 6) + ".wav");
            TransitionFx.WriteWav(target, frames, (int)Math.Round(loop.SampleRate));
            return target;
        });
        // A project replaced while the file was written does not get the loop.
        if (generation != _captureProjectGeneration)
            throw new InvalidOperationException("The project changed while the loop was saved.");
        // On the transport clock at its bar, so the track joins the others in step.
        var now = _engine.GetTransportState();
        // The bar length in quarter-note beats: 7/8 gives 3.5, and it is never below 1.
        double bars = Math.Max(1, now.Numerator * 4.0 / Math.Max(1, now.Denominator));
        // The clip goes on the start of the current bar; the 1e-9 keeps a beat just under a bar
        // line from falling back a bar.
        double at = Math.Max(0, Math.Floor(now.Beat / bars + 1e-9) * bars);
        // The import, warp and rename undo as one step.
        using var _ = BeginUndoGroup("Looper to Clip");
        var (track, clip) = ImportAudio(path, at);
        // Warped at the tempo the loop was played at.
        if (loop.Tempo > 0 && loop.Beats > 0)
        {
            SetClipWarp(track, clip, true, false);
            // The original tempo is clamped to the 5 to 999 range.
            SetClipOriginalTempo(track, clip, Math.Clamp(loop.Tempo, 5, 999));
        }
        RenameTrack(track, "Looper");
        return (track, clip);
    }

    /// <summary>
    /// Captures every device's state into the project as it is saved, replacing the current
    /// history entry rather than adding an undo step.
    /// </summary>
    void CaptureLoopers(string target)
    {
        var tracks = ImmutableList.ToImmutableList(
            Project.Tracks.Select(t => t with { Devices = CaptureDevices(t.Id, t.Devices) }));
        var master = CaptureDevices(0, Project.Master.Devices);
        // When nothing changed, the history and saved marker are left alone.
        if (tracks.SequenceEqual(Project.Tracks) && master == Project.Master.Devices) return;
        // A project that was saved stays marked as saved.
        bool wasSaved = ReferenceEquals(_savedState, Project);
        var saved = Project with { Tracks = tracks, Master = Project.Master with { Devices = master } };
        _history.ReplaceCurrent(saved);
        if (wasSaved) _savedState = saved;
        _sync.Apply(saved, false);
    }

    /// <summary>The device, which must be a Looper.</summary>
    DeviceModel LooperDevice(ulong trackId, ulong deviceId)
    {
        var device = RequireDevice(trackId, deviceId);
        if (!IsLooper(device.Type))
            throw new ArgumentException("“" + device.Name + "” is not a Looper.");
        return device;
    }

    /// <summary>Where a Loudness device loads its reference from.</summary>
    public string LoudnessReference(ulong trackId, ulong deviceId) =>
        LoudnessMeterLayout.ReferencePath(LoudnessDevice(trackId, deviceId).State);

    /// <summary>Sets a WAV, AIFF, FLAC, MP3 or OGG file as a Loudness device's reference; null
    /// removes it.</summary>
    public void SetLoudnessReference(ulong trackId, ulong deviceId, string? path)
    {
        var device = LoudnessDevice(trackId, deviceId);
        if (path is not null)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) throw new FileNotFoundException("Reference file not found: " + path, path);
            if (!LoudnessMeterLayout.IsSupportedFile(path))
                throw new ArgumentException("References load from WAV, AIFF, FLAC, MP3 or OGG files.");
        }
        // Setting the same path again is skipped, unless the device has no state yet.
        if (LoudnessMeterLayout.ReferencePath(device.State) == path && device.State is not null) return;
        var state = LoudnessMeterLayout.ToState(path);
        UpdateDevices(trackId,
            d => MapList(d, x => x.Id != deviceId ? x : x with { State = state }),
            path is null ? "Remove Reference" : "Load Reference " + Path.GetFileNameWithoutExtension(path));
        // Only loaded references are remembered; removing one is not.
        if (path is not null) RememberReference(path);
    }
}
