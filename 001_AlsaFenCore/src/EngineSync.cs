/*
 * Mirrors a project onto the native audio engine by diffing it against what was last pushed. Apply
 * first runs PlaybackOverride, then pushes timing, loop, punch and the track list, then each
 * track's sends, inputs, instrument, device chain, clips, automation and launcher slots, and
 * finally the master chain. Each stage compares the new values, usually by reference, with a copy
 * kept in a field or in the track's TrackState, and skips the engine call when nothing changed.
 * Clearing one of those copies to null forces that part to be pushed again, which is how
 * RefreshDevices, ForgetFailedTypes and PollSampleLoads trigger reloads. Most engine calls go
 * through Try or Load, which turn an EngineException into a Warning event. Plug-ins can be queued
 * while DeferPluginLoading is set and loaded later by PollPendingPlugins.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using EngineTarget = AlsaFen.Engine.AutomationTarget;
using EnginePoint = AlsaFen.Engine.AutomationPoint;

namespace AlsaFen.Core;

/// <summary>
/// Mirrors a <see cref="Project"/> onto the native <see cref="AudioEngine"/>: transport, tracks
/// and mixer, instruments and device chains with their parameters, arranged notes and audio
/// clips, automation and the session launcher. <see cref="Apply"/> is called after every change
/// and only pushes what differs from what it pushed before, so small edits stay cheap. It keeps
/// which engine slot each device landed in, which devices could not load, and which slots hold
/// an isolation placeholder instead of their plug-in.
/// </summary>
public sealed class EngineSync
{
    /// <summary>
    /// This cache is static, so every instance shares it, keyed by built-in device type. A type
    /// whose lookup threw is cached as an empty list and stays empty for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<DeviceParamInfo>> BuiltInParameters = new(StringComparer.Ordinal);

    private readonly AudioEngine _engine;
    private readonly SampleLibrary _samples;
    /// <summary>
    /// The key is the track id, and there is also an entry for AudioEngine.MasterTrackId.
    /// ApplyTracks drops the entries of tracks that left the project but keeps the master's.
    /// </summary>
    private readonly Dictionary<ulong, TrackState> _tracks = [];
    /// <summary>
    /// This cache is keyed by plug-in type rather than by device, so every device of one type
    /// reuses the list first read from the engine.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<DeviceParamInfo>> _pluginParameters = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds plug-in types that threw while loading or were singled out when a chain refused to
    /// load. Load and ApplyChain skip these types until ForgetFailedTypes clears the set.
    /// </summary>
    private readonly HashSet<string> _failedTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds values the user is writing live. While a key is present, PushParameters leaves that
    /// parameter alone. A key is removed only when its lane is enabled again.
    /// </summary>
    private readonly Dictionary<(ulong Track, AutomationTarget Target), double> _baseValues = [];
    private readonly Dictionary<ulong, string> _samplerFiles = [];
    /// <summary>
    /// Holds tracks whose plug-ins were skipped because loading was deferred. PollPendingPlugins
    /// drains it, and ApplyTracks removes tracks that no longer exist.
    /// </summary>
    private readonly HashSet<ulong> _pendingTracks = [];
    private HashSet<ulong> _liveInput = [];
    /// <summary>
    /// _applied keeps the project exactly as passed in, so a re-apply runs PlaybackOverride again.
    /// _appliedView is the overridden result that RefreshDevices reuses.
    /// </summary>
    private Project? _applied;
    private Project? _appliedView;
    private TrackDescriptor[] _trackDescriptors = [];
    /// <summary>
    /// These three stay null until the first push, so the first Apply sends timing, loop and punch
    /// unconditionally.
    /// </summary>
    private (double Tempo, TimeSignature Signature, TempoMapModel Map)? _timing;
    private LoopRegion? _loop;
    private (bool In, bool Out, double Start, double End)? _punch;

    /// <summary>
    /// Nothing reaches the engine until the first Apply.
    /// </summary>
    public EngineSync(AudioEngine engine, SampleLibrary samples)
    {
        _engine = engine;
        _samples = samples;
    }

    /// <summary>Turns the project into what is to be heard (auditions, previews, bypasses) just before it is pushed.</summary>
    public Func<Project, Project>? PlaybackOverride { get; init; }

    /// <summary>Whether the user holds a lane's target (touch/latch), so its automation is off while held.</summary>
    public Func<ulong, AutomationTarget, bool>? IsOverridden { get; init; }

    /// <summary>The engine type of an isolated device: its proxy, or "" while its worker is not up.</summary>
    public Func<ulong, DeviceModel, string>? IsolatedEngineType { get; init; }

    /// <summary>The engine type of an isolated track instrument, as <see cref="IsolatedEngineType"/>.</summary>
    public Func<ulong, InstrumentModel, string>? IsolatedInstrumentType { get; init; }

    /// <summary>When set, a plug-in type it refuses is not loaded and its device counts as missing.</summary>
    public Func<string, bool>? PluginAllowed { get; set; }

    /// <summary>While true, plug-ins are not loaded during <see cref="Apply"/> but queued for <see cref="PollPendingPlugins"/>.</summary>
    public bool DeferPluginLoading { get; set; }

    /// <summary>How many tracks wait for their plug-ins.</summary>
    public int PendingPluginCount => _pendingTracks.Count;

    /// <summary>The last device load error, for messages.</summary>
    public string? LastDeviceError { get; private set; }

    /// <summary>A punch-in point that takes the place of the loop's while set (pre-roll).</summary>
    public double? PunchInOverride { get; set; }

    /// <summary>Raised with a readable message when something could not be pushed to the engine.</summary>
    public event Action<string>? Warning;

    /// <summary>The parameters of a built-in device type, in engine order; empty for an unknown type.</summary>
    public static IReadOnlyList<DeviceParamInfo> Parameters(string type)
    {
        // A null or empty type returns an empty list without touching the cache.
        if (string.IsNullOrEmpty(type)) return [];
        // GetOrAdd may run the factory more than once when calls race, but only one result is
        // kept.
        return BuiltInParameters.GetOrAdd(type, t =>
        {
            try { return AudioEngine.DeviceParameters(t); }
            catch (EngineException) { return []; }
        });
    }

    /// <summary>Whether a track sends its sound anywhere (an enabled track with an output).</summary>
    public static bool Routes(TrackModel track) => !track.Disabled && track.Output != TrackModel.NoOutput;

    /// <summary>
    /// Pushes the project to the engine. <paramref name="includeMixer"/> false leaves the tracks'
    /// faders, pans, mutes and solos as last pushed (they may be moving live);
    /// <paramref name="hostState"/> reloads every plug-in's saved state even where the device
    /// itself did not change.
    /// </summary>
    public void Apply(Project project, bool includeMixer = true, bool hostState = false)
    {
        // Only the view is pushed. The unmodified project is kept so PollSampleLoads can re-apply
        // it through the override.
        var view = PlaybackOverride?.Invoke(project) ?? project;
        _applied = project;
        _appliedView = view;
        // Project-wide settings are pushed before the track list. Per-track state is pushed after
        // ApplyTracks has dropped the cached state of removed tracks.
        ApplyTiming(view);
        ApplyLoop(view);
        ApplyPunch(view);
        ApplyTracks(view, includeMixer);
        // Tracks are pushed in project order and the master comes last.
        foreach (var track in view.Tracks)
            ApplyTrack(view, track, hostState);
        ApplyMaster(view, hostState);
    }

    /// <summary>Pushes the punch range: the loop's, or from <see cref="PunchInOverride"/> while it is set.</summary>
    public void ApplyPunch(Project project)
    {
        var loop = project.Loop;
        // Worked example: with PunchInOverride at 12 and PunchOut off, punch-in is on, start is 12
        // and end is double.MaxValue, so recording runs open-ended. With PunchOut on, end is the
        // loop end. Without an override the loop's own flags and range are used. The punch-out
        // flag always comes from the loop.
        bool punchIn = PunchInOverride is not null || loop.PunchIn;
        double start = PunchInOverride ?? loop.Start;
        double end = PunchInOverride is not null && !loop.PunchOut ? double.MaxValue : loop.End;
        var punch = (punchIn, loop.PunchOut, start, end);
        // _punch is recorded after the attempt whether or not the engine accepted it, so an
        // identical punch is not sent again.
        if (_punch == punch) return;
        Try(() => _engine.SetPunch(punchIn, loop.PunchOut, start, end));
        _punch = punch;
    }

    /// <summary>Reloads one track's devices (e.g. an isolated plug-in's worker came up or went down).</summary>
    public void RefreshDevices(ulong trackId)
    {
        // This does nothing before the first Apply.
        if (_appliedView is not { } view) return;
        // A null Chain makes ApplyChain take its structural path and reload every device of the
        // track.
        if (_tracks.TryGetValue(trackId, out var state)) state.Chain = null;
        // The master has no instrument or TrackModel, so only its chain is rebuilt.
        if (trackId == AudioEngine.MasterTrackId) { ApplyMaster(view, false); return; }
        if (view.FindTrack(trackId) is { } track)
        {
            // A null Instrument makes ApplyInstrument reload the instrument. The rest of
            // ApplyTrack is skipped wherever its cached references still match.
            if (_tracks.TryGetValue(trackId, out var s)) s.Instrument = null;
            ApplyTrack(view, track, false);
        }
    }

    /// <summary>
    /// Returns the engine slot of a chain device, or null when the device got no slot: it is
    /// missing, a placeholder, deferred or unknown. Chain slots start at 1; slot 0 is used for the
    /// track instrument.
    /// </summary>
    public int? DeviceSlot(ulong trackId, ulong deviceId) =>
        _tracks.TryGetValue(trackId, out var state) && state.Slots.TryGetValue(deviceId, out int slot) ? slot : null;

    /// <summary>
    /// A device counts as missing when its type was refused by PluginAllowed, was in _failedTypes,
    /// or was singled out when its chain failed to load.
    /// </summary>
    public bool IsDeviceMissing(ulong trackId, ulong deviceId) =>
        _tracks.TryGetValue(trackId, out var state) && state.Missing.Contains(deviceId);

    public bool IsInstrumentMissing(ulong trackId) =>
        _tracks.TryGetValue(trackId, out var state) && state.InstrumentMissing;

    /// <summary>A rack is missing when one of its devices could not load.</summary>
    public bool IsRackMissing(ulong trackId, ulong rackId) =>
        _tracks.TryGetValue(trackId, out var state) && state.Chain is { } chain
        && chain.Any(d => d.EngineRackId == rackId && state.Missing.Contains(d.Id));

    /// <summary>Whether a device's slot holds nothing but the stand-in for an isolated plug-in whose worker is not up (device 0: the instrument).</summary>
    public bool IsPlaceholder(ulong trackId, ulong deviceId) =>
        _tracks.TryGetValue(trackId, out var state) && state.Placeholders.Contains(deviceId);

    /// <summary>Lets types that failed to load be tried again on the next push.</summary>
    public void ForgetFailedTypes()
    {
        // Nulling each Chain and Instrument is needed because Apply skips chains and instruments
        // that are unchanged by reference. Without it, the failed types would not be tried again.
        _failedTypes.Clear();
        foreach (var state in _tracks.Values) { state.Chain = null; state.Instrument = null; }
    }

    /// <summary>A loaded plug-in's parameters as the engine reports them.</summary>
    public IReadOnlyList<DeviceParamInfo> PluginParameters(ulong trackId, ulong deviceId, int slot)
    {
        // TypeOf returns null when the track or device is unknown. Such a list is fetched from the
        // engine on every call and never cached.
        string? type = TypeOf(trackId, deviceId);
        // The cache is keyed by type, so a second device of the same plug-in type does not query
        // the engine.
        if (type is not null && _pluginParameters.TryGetValue(type, out var known)) return known;
        try
        {
            var parameters = _engine.DeviceParameters(trackId, slot);
            if (type is not null) _pluginParameters[type] = parameters;
            return parameters;
        }
        catch (Exception e) when (e is EngineException or InvalidOperationException) { return []; }
    }

    /// <summary>The values written live to a device's automated parameters, by parameter id.</summary>
    public IEnumerable<(string Path, double Value)> AutomationBaseValues(ulong trackId, ulong deviceId) =>
        _baseValues.Where(kv => kv.Key.Track == trackId && kv.Key.Target.Kind == AutomationKind.DeviceParam
                                && kv.Key.Target.Id == deviceId)
            .Select(kv => (kv.Key.Target.Param, kv.Value)).ToList();

    /// <summary>Holds an automated target at a value (while the user writes it) and pushes it.</summary>
    public void SetAutomationBaseValue(ulong trackId, AutomationTarget target, double value)
    {
        // The value is stored even when no slot or index is found, so later parameter pushes still
        // leave this target alone.
        _baseValues[(trackId, target)] = value;
        if (target.Kind == AutomationKind.DeviceParam && DeviceSlot(trackId, target.Id) is { } slot
            && ParameterIndex(trackId, target.Id, slot, target.Param) is { } index)
            Try(() => _engine.SetDeviceParam(trackId, slot, index, (float)value));
    }

    /// <summary>Turns one automation lane on or off in the engine without pushing the project again.</summary>
    public void SetAutomationEnabled(ulong trackId, AutomationTarget target, bool enabled)
    {
        // Giving a lane back to its automation ends the value held while the user wrote it.
        if (enabled) _baseValues.Remove((trackId, target));
        // Volume, pan and send lanes always have an address. A device lane has one only while its
        // device holds a slot and the parameter id is known.
        if (LaneAddress(trackId, target) is not { } address) return;
        Try(() => _engine.SetAutomationEnabled(trackId, address.Target, address.Id, address.Param, enabled));
    }

    /// <summary>Which tracks take the live MIDI input (played through their instruments).</summary>
    public void SetLiveInputTracks(IReadOnlyCollection<ulong> tracks)
    {
        // Only tracks whose membership changed are sent. Example: old {1, 2} and new {2, 3} turns
        // 1 off and 3 on and leaves 2 untouched.
        var next = tracks.ToHashSet();
        foreach (var id in _liveInput.Union(next).ToList())
            if (_liveInput.Contains(id) != next.Contains(id))
                Try(() => _engine.SetTrackLiveInput(id, next.Contains(id)));
        _liveInput = next;
    }

    /// <summary>
    /// Puts a session clip in a launcher slot without it being in the project (a fill), or with
    /// <paramref name="clip"/> null puts back what the project holds there.
    /// </summary>
    public void SetTransientLauncherClip(Project project, ulong trackId, int slot, SessionClipModel? clip)
    {
        // A negative slot is ignored.
        if (slot < 0) return;
        if (clip is null)
        {
            // Launcher slots map to scenes by position. A slot past the last scene, or a scene
            // where the track has no clip, leaves clip null, which empties the slot.
            var sceneId = slot < project.Scenes.Count ? project.Scenes[slot].Id : (ulong?)null;
            var track = project.FindTrack(trackId);
            clip = sceneId is { } id && track is not null && track.SessionClips.TryGetValue(id, out var own) ? own : null;
        }
        SetLauncherSlot(project, trackId, slot, clip, null);
        // A null SessionClips makes the next Apply rewrite every launcher slot of this track from
        // the project, which replaces a fill that is still in place.
        if (_tracks.TryGetValue(trackId, out var state)) state.SessionClips = null;
    }

    /// <summary>
    /// While a repeat is held, the scene's clip on the track plays its first <paramref name="interval"/>
    /// beats over and over; null ends the repeat and the clip plays as written.
    /// </summary>
    public void SetSessionRepeat(Project project, ulong trackId, ulong sceneId, double? interval)
    {
        // Nothing happens when the scene is not found or the track has no clip in it. SessionClips
        // is not cleared here, so the repeat lasts until it is ended or the track's session clips
        // change.
        int slot = project.IndexOfScene(sceneId);
        if (slot < 0 || project.FindTrack(trackId) is not { } track
            || !track.SessionClips.TryGetValue(sceneId, out var clip)) return;
        SetLauncherSlot(project, trackId, slot, clip, interval);
    }

    /// <summary>Takes in audio files that finished loading and pushes the clips waiting for them; true when any did.</summary>
    public bool PollSampleLoads()
    {
        var finished = _samples.TakeFinished();
        if (finished.Count == 0) return false;
        // One warning is raised for each file that failed to open.
        foreach (var (path, error) in finished)
            if (error is not null) Warning?.Invoke($"Audio file could not be opened: {Path.GetFileName(path)} ({error})");
        // Arranged and session clip caches are cleared on every track, so clips left out while
        // their files were loading are rebuilt.
        foreach (var state in _tracks.Values) state.Clips = null;
        foreach (var state in _tracks.Values) state.SessionClips = null;
        // The re-apply passes includeMixer false, so faders, pans, mutes and solos moved live are
        // not overwritten.
        if (_applied is { } project) Apply(project, includeMixer: false);
        return true;
    }

    /// <summary>Loads the plug-ins of waiting tracks for at most <paramref name="budget"/>; true when any loaded.</summary>
    public bool PollPendingPlugins(TimeSpan budget)
    {
        // This does nothing before the first Apply.
        if (_pendingTracks.Count == 0 || _appliedView is not { } view) return false;
        var clock = Stopwatch.StartNew();
        bool any = false;
        // Deferral is switched off so RefreshDevices actually loads the plug-ins instead of
        // queueing them again. The finally block restores the caller's setting even if a load
        // throws.
        bool deferred = DeferPluginLoading;
        DeferPluginLoading = false;
        try
        {
            // A snapshot is needed because the set is modified inside the loop.
            foreach (ulong trackId in _pendingTracks.ToList())
            {
                // The budget is checked only after at least one track has loaded, so each call
                // makes progress. Example: with a 10 ms budget and a first track taking 40 ms,
                // that track loads and the loop stops before the second.
                if (clock.Elapsed > budget && any) break;
                _pendingTracks.Remove(trackId);
                RefreshDevices(trackId);
                any = true;
            }
        }
        finally { DeferPluginLoading = deferred; }
        return any;
    }

    /// <summary>The parameter edits made in plug-ins' own windows since the last read: (track, device, parameter id, value).</summary>
    public IReadOnlyList<(ulong PluginId, ulong Param, string Name, double Value)> ReadPluginEditorChanges()
    {
        var changes = new List<(ulong, ulong, string, double)>();
        foreach (var (trackId, state) in _tracks)
        {
            if (state.Chain is not { } chain) continue;
            foreach (var device in chain)
            {
                // Only real, slotted plug-ins are read. Built-ins and placeholders have no editor
                // of their own here.
                if (!device.IsPlugin || !state.Slots.TryGetValue(device.Id, out int slot) || state.Placeholders.Contains(device.Id)) continue;
                IReadOnlyList<EditorParamChange> edits;
                try { edits = _engine.ReadEditorParamChanges(trackId, slot); }
                catch (EngineException) { continue; }
                if (edits.Count == 0) continue;
                var parameters = PluginParameters(trackId, device.Id, slot);
                foreach (var edit in edits)
                    if (edit.Index >= 0 && edit.Index < parameters.Count)
                        changes.Add((trackId, device.Id, parameters[edit.Index].Id, edit.Value));
            }
        }
        return changes;
    }

    /// <summary>The file a track's sampler plays now; null when none was loaded through this sync.</summary>
    public string? SamplerPlaying(ulong trackId) => _samplerFiles.TryGetValue(trackId, out var path) ? path : null;

    /// <summary>Loads a file into a track's sampler (a tempo-stretched copy, or the original).</summary>
    public void PlaySamplerFile(ulong trackId, string path, double bpm)
    {
        // The engine is called directly rather than through Try, so an EngineException reaches the
        // caller, and the path is recorded only after a successful load.
        _engine.LoadSample(trackId, path);
        _samplerFiles[trackId] = path;
    }

    // ---------------------------------------------------------------- transport

    private void ApplyTiming(Project project)
    {
        var timing = (project.Tempo, project.TimeSignature, project.TempoMap);
        // Each of the three parts is sent only when it differs. The tempo map is resent whenever
        // it is a different object.
        if (_timing == timing) return;
        if (_timing is not { } old || old.Tempo != project.Tempo) Try(() => _engine.SetTempo(project.Tempo));
        if (_timing is not { } was || was.Signature != project.TimeSignature)
            Try(() => _engine.SetTimeSignature(project.TimeSignature.Numerator, project.TimeSignature.Denominator));
        if (_timing is not { } before || !ReferenceEquals(before.Map, project.TempoMap))
            Try(() => _engine.SetTempoMap(project.TempoMap.Points.Select(p => new TempoPoint(p.Beat, p.Bpm, (uint)p.Shape,
                p.Control1X, p.Control1Bpm ?? double.NaN, p.Control2X, p.Control2Bpm ?? double.NaN)).ToList(), project.TempoMap.Enabled));
        _timing = timing;
    }

    private void ApplyLoop(Project project)
    {
        var loop = project.Loop;
        // The skip setting is sent on the first push and whenever it changes.
        if (_loop == loop) return;
        Try(() => _engine.SetLoop(loop.Enabled, loop.Start, loop.End));
        if (_loop is null || _loop.Skip != loop.Skip) Try(() => _engine.SetLoopSkip(loop.Skip));
        _loop = loop;
    }

    // ---------------------------------------------------------------- tracks and mixer

    private void ApplyTracks(Project project, bool includeMixer)
    {
        // The previous descriptors are indexed by id, so mixer values can be carried over per
        // track.
        var previous = _trackDescriptors.ToDictionary(d => d.Id);
        var descriptors = project.Tracks.Select(t =>
        {
            // A disabled track is sent muted. Volume is converted from dB to linear gain.
            var own = new TrackDescriptor(t.Id, KindOf(t.Type), Decibels.ToGain(t.VolumeDb), (float)t.Pan,
                t.Mute || t.Disabled, t.Solo, t.Arm, t.Output);
            // With includeMixer false, a track that was already pushed keeps its last volume, pan,
            // mute and solo. A new track sends its own values.
            return !includeMixer && previous.TryGetValue(t.Id, out var was)
                ? own with { Volume = was.Volume, Pan = was.Pan, Mute = was.Mute, Solo = was.Solo }
                : own;
        }).ToArray();
        // The whole track list goes out in one call when any descriptor differs element by
        // element.
        if (!descriptors.SequenceEqual(_trackDescriptors))
        {
            Try(() => _engine.SetTracks(descriptors));
            _trackDescriptors = descriptors;
        }
        var ids = project.Tracks.Select(t => t.Id).ToHashSet();
        // Cached state of removed tracks is dropped. The master is excluded because it is never in
        // project.Tracks.
        foreach (ulong gone in _tracks.Keys.Where(id => id != AudioEngine.MasterTrackId && !ids.Contains(id)).ToList())
        {
            _tracks.Remove(gone);
            _samplerFiles.Remove(gone);
            _pendingTracks.Remove(gone);
        }
        _liveInput.IntersectWith(ids);
    }

    private void ApplyTrack(Project project, TrackModel track, bool hostState)
    {
        if (!_tracks.TryGetValue(track.Id, out var state)) _tracks[track.Id] = state = new TrackState();
        // Sends are compared by reference and the pre-fader flag by value.
        if (!ReferenceEquals(state.Sends, track.Sends) || state.PreFader != track.PreFader)
        {
            // Returns no longer sent to are set to gain 0. Example: last {5: -6 dB, 7: 0 dB} and
            // now {7: -3 dB} sends 0 to return 5 and the gain of -3 dB to return 7.
            foreach (var returnId in state.Sends?.Keys.Except(track.Sends.Keys) ?? [])
                Try(() => _engine.SetTrackSend(track.Id, returnId, 0f, track.PreFader));
            // Every current send is resent, not only the changed ones.
            foreach (var (returnId, db) in track.Sends)
                Try(() => _engine.SetTrackSend(track.Id, returnId, Decibels.ToGain(db), track.PreFader));
            state.Sends = track.Sends;
            state.PreFader = track.PreFader;
        }
        ApplyInputs(track, state);
        if (track.Type == TrackType.Midi) ApplyInstrument(track, state, hostState);
        // Chain slots start at 1, after the instrument's slot 0.
        ApplyChain(track.Id, track.EngineChain, state, hostState, 1);
        ApplyClips(project, track, state);
        // This must run after ApplyChain. Device lanes resolve through the slots ApplyChain
        // records, and automation is repushed when the chain object changes.
        ApplyAutomation(track.Id, track.Automation, track.Clips, state);
        ApplySessionClips(project, track, state);
    }

    private void ApplyInputs(TrackModel track, TrackState state)
    {
        // The tuple is boxed into Inputs, and Equals compares it element by element. A change to
        // any one setting resends all of them.
        var inputs = (track.MidiInputChannel, track.MidiInputPortId, track.InputChannel, track.InputChannels,
            track.Monitor, track.TuningRetune, track.TuningBendRange);
        if (Equals(state.Inputs, inputs)) return;
        Try(() => _engine.SetTrackMidiInputChannel(track.Id, track.MidiInputChannel));
        Try(() => _engine.SetTrackMidiInputPort(track.Id, track.MidiInputPortId));
        if (track.Type == TrackType.Audio)
            Try(() => _engine.SetTrackAudioInput(track.Id, track.InputChannel, track.InputChannels));
        Try(() => _engine.SetTrackMonitor(track.Id, track.Monitor));
        Try(() => _engine.SetTrackTuningRetune(track.Id, (int)track.TuningRetune, track.TuningBendRange));
        state.Inputs = inputs;
    }

    private void ApplyMaster(Project project, bool hostState)
    {
        ulong id = AudioEngine.MasterTrackId;
        if (!_tracks.TryGetValue(id, out var state)) _tracks[id] = state = new TrackState();
        ApplyChain(id, project.Master.EngineChain, state, hostState, 1);
    }

    private void ApplyInstrument(TrackModel track, TrackState state, bool hostState)
    {
        // A track without an instrument only has its cached instrument state cleared; the engine
        // is not called.
        var instrument = track.Instrument;
        if (instrument is null)
        {
            state.Instrument = null;
            state.InstrumentMissing = false;
            state.Placeholders.Remove(0);
            return;
        }
        // Only a change of type or isolation, or a cleared cache, reloads the instrument.
        // Parameter and sample changes are pushed into the instrument already loaded.
        bool reload = state.Instrument is null || state.Instrument.Type != instrument.Type
                      || state.Instrument.Isolated != instrument.Isolated;
        if (reload)
        {
            string type = instrument.RunsIsolated && IsolatedInstrumentType is { } isolated
                ? isolated(track.Id, instrument) : instrument.Type;
            state.Placeholders.Remove(0);
            state.InstrumentMissing = false;
            // An empty type means the isolated worker is not up. Slot 0 is then marked as a
            // placeholder and nothing is loaded.
            if (type.Length == 0)
            {
                state.Placeholders.Add(0);
            }
            else if (instrument.IsPlugin && !instrument.RunsIsolated && DeferPluginLoading)
            {
                // The instrument stays null so the next pass reloads it. Returning here skips only
                // the instrument; ApplyTrack goes on with the chain and clips.
                _pendingTracks.Add(track.Id);
                state.Instrument = null;
                return;
            }
            else if (!Load(type, () => _engine.SetInstrument(track.Id, type)))
            {
                state.InstrumentMissing = true;
            }
            // After a reload the sampler record, parameters and samples are reset so they are
            // pushed into the new instrument.
            _samplerFiles.Remove(track.Id);
            state.InstrumentParams = null;
            state.InstrumentSamples = null;
        }
        // Only a loaded instrument receives state, parameters or samples.
        if (!state.InstrumentMissing && !state.Placeholders.Contains(0))
        {
            // Saved plug-in state is loaded for a freshly loaded, non-isolated plug-in or on
            // request. It is loaded before the parameter push, which after a reload sends every
            // stored value.
            if ((reload || hostState) && instrument.IsPlugin && !instrument.RunsIsolated && instrument.State is { Length: > 0 } blob)
                Try(() => _engine.LoadDeviceState(track.Id, 0, blob));
            if (!ReferenceEquals(state.InstrumentParams, instrument.Params))
            {
                // The device id defaults to 0, so values held for the instrument's automation are
                // skipped.
                PushParameters(track.Id, 0, instrument.Type, instrument.Params, state.InstrumentParams);
                state.InstrumentParams = instrument.Params;
            }
            if (!ReferenceEquals(state.InstrumentSamples, instrument.PadSamples) || reload
                || state.Instrument?.SamplePath != instrument.SamplePath)
            {
                // Sample files that are missing on disk are skipped without a warning.
                if (instrument.SamplePath is { Length: > 0 } sample && File.Exists(sample))
                {
                    Try(() => _engine.LoadSample(track.Id, sample));
                    _samplerFiles[track.Id] = sample;
                }
                foreach (var (pad, path) in instrument.PadSamples)
                    if (File.Exists(path)) Try(() => _engine.LoadPadSample(track.Id, pad, path));
                state.InstrumentSamples = instrument.PadSamples;
            }
        }
        // The instrument is recorded even when it failed to load. A failed type is therefore not
        // retried on each Apply until its type or isolation changes or the cache is cleared.
        state.Instrument = instrument;
    }

    private void ApplyChain(ulong trackId, ImmutableList<DeviceModel> chain, TrackState state, bool hostState, int firstSlot)
    {
        // An unchanged chain object is skipped unless saved plug-in states must be reloaded.
        if (ReferenceEquals(state.Chain, chain) && !hostState) return;
        var old = state.Chain;
        // A chain is structural when it was never pushed, its length changed, or any device's id,
        // type, isolation, rack, chain or MIDI zone changed. Bypass and parameter edits alone are
        // not structural.
        bool structural = old is null || old.Count != chain.Count
            || !old.Zip(chain).All(p => p.First.Id == p.Second.Id && p.First.Type == p.Second.Type
                                        && p.First.Isolated == p.Second.Isolated
                                        && p.First.EngineRackId == p.Second.EngineRackId
                                        && p.First.EngineChainId == p.Second.EngineChainId
                                        && Equals(p.First.EngineMidiZone, p.Second.EngineMidiZone));
        if (structural)
        {
            var effects = new List<EffectDescriptor>();
            var slots = new Dictionary<ulong, int>();
            state.Missing.Clear();
            // Chain placeholders are rebuilt, but id 0 belongs to the instrument and is kept.
            foreach (ulong id in state.Placeholders.Where(id => id != 0).ToList()) state.Placeholders.Remove(id);
            bool deferred = false;
            foreach (var device in chain)
            {
                string type = device.RunsIsolated && IsolatedEngineType is { } isolated ? isolated(trackId, device) : device.Type;
                // A placeholder gets no slot and is left out of the engine chain.
                if (type.Length == 0) { state.Placeholders.Add(device.Id); continue; }
                if (device.IsPlugin && !device.RunsIsolated)
                {
                    // A deferred plug-in gets no slot and is not marked missing. The loop goes on
                    // so the other devices still load, and the track is queued after the loop.
                    if (DeferPluginLoading) { deferred = true; continue; }
                    // A known failed or disallowed plug-in is marked missing without asking the
                    // engine.
                    if (_failedTypes.Contains(type) || PluginAllowed is { } allowed && !allowed(type))
                    {
                        state.Missing.Add(device.Id);
                        continue;
                    }
                }
                effects.Add(new EffectDescriptor(device.Id, type, device.Bypass, device.EngineRackId, device.EngineChainId,
                    Zone: device.EngineMidiZone is { } z
                        ? new MidiZone(z.KeyLow, z.KeyHigh, z.VelocityLow, z.VelocityHigh, z.KeyFadeLow, z.KeyFadeHigh,
                            z.VelocityFadeLow, z.VelocityFadeHigh)
                        : null));
                // Slots are numbered consecutively in load order. Example: with firstSlot 1 and a
                // chain [A, placeholder B, C], A gets 1 and C gets 2.
                slots[device.Id] = firstSlot + effects.Count - 1;
            }
            // The whole chain is sent in one call, so one bad device fails all of it.
            if (!LoadChain(trackId, effects, state))
            {
                // One device refused to load: find it by loading the chain without each plug-in in turn.
                foreach (var effect in effects.Where(e => PluginPreflight.IsPlugin(e.TypeId)).ToList())
                {
                    // Each failed attempt raises its own Warning. The first plug-in whose removal
                    // lets the chain load is blamed. If no single removal helps, nothing is marked
                    // missing and the effects stay as built.
                    var without = effects.Where(e => e.Id != effect.Id).ToList();
                    if (!LoadChain(trackId, without, state)) continue;
                    _failedTypes.Add(effect.TypeId);
                    state.Missing.Add(effect.Id);
                    effects = without;
                    break;
                }
                // Slots are recounted because removing a device shifts later ones down. Example:
                // removing the device in slot 2 of [1, 2, 3] moves the third device to slot 2.
                slots = effects.Select((e, i) => (e.Id, Slot: firstSlot + i)).ToDictionary(x => x.Id, x => x.Slot);
            }
            if (deferred) _pendingTracks.Add(trackId);
            state.Slots = slots;
            // Clearing the pushed parameters makes the loop below send every parameter to the
            // reloaded devices.
            state.Params.Clear();
        }
        else
        {
            // Here the chain matches device for device, so only bypass flags are sent, each by its
            // slot.
            foreach (var (was, now) in old!.Zip(chain))
                if (was.Bypass != now.Bypass && state.Slots.TryGetValue(now.Id, out int slot))
                    Try(() => _engine.SetDeviceBypass(trackId, slot, now.Bypass));
        }
        foreach (var device in chain)
        {
            // Devices without a slot or standing as placeholders get neither state nor parameters.
            if (!state.Slots.TryGetValue(device.Id, out int slot) || state.Placeholders.Contains(device.Id)) continue;
            if ((structural || hostState) && device.IsPlugin && !device.RunsIsolated && device.State is { Length: > 0 } blob)
                Try(() => _engine.LoadDeviceState(trackId, slot, blob));
            // A device not pushed before yields null, so all its values are sent.
            state.Params.TryGetValue(device.Id, out var pushed);
            if (!ReferenceEquals(pushed, device.Params))
            {
                PushParameters(trackId, slot, device.Type, device.Params, pushed, device.Id);
                state.Params[device.Id] = device.Params;
            }
        }
        state.Chain = chain;
    }

    private bool LoadChain(ulong trackId, List<EffectDescriptor> effects, TrackState state)
    {
        try
        {
            // The list is copied to an array for the engine call.
            _engine.SetTrackEffects(trackId, effects.ToArray());
            return true;
        }
        catch (EngineException e)
        {
            // The error is kept for messages, and false lets ApplyChain start looking for the
            // device that failed.
            LastDeviceError = e.Message;
            Warning?.Invoke("A device could not be loaded: " + e.Message);
            return false;
        }
    }

    private void PushParameters(ulong trackId, int slot, string type, ImmutableDictionary<string, double> values,
        ImmutableDictionary<string, double>? pushed, ulong deviceId = 0)
    {
        // Only changed values are sent. Example: last pushed {gain: 0.5} and now {gain: 0.5, mix:
        // 0.3} sends only mix. A parameter held in _baseValues, or with no known index, is
        // skipped.
        foreach (var (id, value) in values)
        {
            if (pushed is not null && pushed.TryGetValue(id, out double was) && was == value) continue;
            if (_baseValues.ContainsKey((trackId, AutomationTarget.Device(deviceId, id)))) continue;
            if (ParameterIndex(trackId, deviceId, slot, id, type) is { } index)
                Try(() => _engine.SetDeviceParam(trackId, slot, index, (float)value));
        }
    }

    private int? ParameterIndex(ulong trackId, ulong deviceId, int slot, string paramId, string? type = null)
    {
        // When no type is given, it is taken from the cached instrument or chain.
        type ??= TypeOf(trackId, deviceId);
        if (type is null) return null;
        // Plug-in parameters come from the engine, cached per type. Built-in ones come from the
        // static table.
        var parameters = DeviceTypes.IsPlugin(type) ? PluginParameters(trackId, deviceId, slot) : Parameters(type);
        // The search matches the parameter id and returns the engine's index, or null if the id is
        // not found.
        foreach (var p in parameters)
            if (p.Id == paramId) return p.Index;
        return null;
    }

    private string? TypeOf(ulong trackId, ulong deviceId)
    {
        if (!_tracks.TryGetValue(trackId, out var state)) return null;
        // On a normal track device id 0 means the instrument. The master has no instrument, so 0
        // is looked up in its chain.
        if (deviceId == 0 && trackId != AudioEngine.MasterTrackId) return state.Instrument?.Type;
        return state.Chain?.Find(d => d.Id == deviceId)?.Type;
    }

    // ---------------------------------------------------------------- clips

    private void ApplyClips(Project project, TrackModel track, TrackState state)
    {
        // A new tempo or tempo map also rebuilds the clips, since audio clip spans and note timing
        // are derived from them.
        if (ReferenceEquals(state.Clips, track.Clips) && ReferenceEquals(state.ClipTiming, project.TempoMap)
            && state.ClipTempo == project.Tempo && ReferenceEquals(state.Grooves, project.Grooves)) return;
        if (track.Type == TrackType.Midi)
        {
            var notes = new List<NoteEvent>();
            var messages = new List<TimedMidiMessage>();
            foreach (var clip in track.Clips.OfType<MidiClipModel>())
            {
                var groove = project.FindGroove(clip.GrooveId);
                // Notes are taken from every MIDI clip through AudibleNoteModels, with the clip's
                // groove applied.
                notes.AddRange(clip.AudibleNoteModels(groove, project.GrooveAmount).Select(n => Note(n.StartBeats, n.Duration, n.Note)));
                if (clip.Enabled)
                    messages.AddRange(clip.Messages.Where(m => m.Beat >= 0 && m.Beat < clip.Length)
                        .Select(m => Message(clip.Start + m.Beat, m)));
            }
            // Notes and messages are sorted by start beat before being sent.
            notes.Sort((a, b) => a.Start.CompareTo(b.Start));
            messages.Sort((a, b) => a.Beat.CompareTo(b.Beat));
            Try(() => _engine.SetTrackMidi(track.Id, notes.ToArray(), messages.ToArray()));
        }
        else if (track.Type == TrackType.Audio)
        {
            var clips = new List<AudioClipDescriptor>();
            bool waiting = false;
            // Disabled audio clips are left out. A clip whose file is not loaded is skipped, and
            // waiting is set only while the library still has loads pending.
            foreach (var clip in track.Clips.OfType<AudioClipModel>().Where(c => c.Enabled))
            {
                if (Audio(project, clip, clip.Start) is { } descriptor) clips.Add(descriptor);
                else waiting |= _samples.HasPendingLoads;
            }
            Try(() => _engine.SetTrackAudioClips(track.Id, clips.ToArray()));
            // The clips that are ready are pushed now. Clips stays null so the next Apply tries
            // the rest again.
            if (waiting) { state.Clips = null; return; }
        }
        state.Clips = track.Clips;
        state.ClipTiming = project.TempoMap;
        state.ClipTempo = project.Tempo;
        state.Grooves = project.Grooves;
    }

    /// <summary>
    /// Values are clamped to MIDI ranges: pitch 0 to 127, velocity 1 to 127 (so 0 becomes 1),
    /// channel 0 to 15, and velocity range 0 to 127. A null Velocity16 is sent as 0. Example: pitch
    /// 130 is sent as 127.
    /// </summary>
    private static NoteEvent Note(double start, double duration, NoteModel note) =>
        new(start, duration, (byte)Math.Clamp(note.Pitch, 0, 127), (byte)Math.Clamp(note.Velocity, 1, 127),
            note.Chance, (byte)Math.Clamp(note.VelocityRange, 0, 127), (byte)Math.Clamp(note.Channel, 0, 15),
            (ushort)Math.Clamp(note.Velocity16 ?? 0, 0, ushort.MaxValue));

    private static TimedMidiMessage Message(double beat, MidiClipMessage m) =>
        new(beat, (byte)m.Status, (byte)m.Data1, (byte)m.Data2) { Value = m.Value };

    /// <summary>An audio clip as the engine plays it at <paramref name="start"/>; null while its file is not loaded.</summary>
    private AudioClipDescriptor? Audio(Project project, AudioClipModel clip, double start)
    {
        var load = _samples.TryLoad(clip, out var entry, out string? error);
        // Any state other than Loaded returns null, which callers treat as waiting.
        if (load != SampleLibrary.LoadState.Loaded) return null;
        // Clip and envelope gains are converted from dB to linear. Warp markers are sent only for
        // warped clips and pitch points only when the clip has pitch automation. The source span
        // in seconds is computed from the tempo map.
        return new AudioClipDescriptor(
            entry.Id, start, clip.Length, clip.SourceStart, clip.FadeIn, clip.FadeOut,
            Decibels.ToGain(clip.GainDb), clip.Reverse, clip.IsWarped,
            clip.IsWarped ? clip.WarpMarkers.Select(m => (m.Beat, m.Seconds)).ToArray() : null,
            clip.GainEnvelope.Select(g => (g.Beat, Decibels.ToGain(g.Db))).ToArray(),
            clip.PitchSemitones, clip.Repitch,
            clip.HasPitchAutomation ? clip.PitchEnvelope.Select(p => (p.Beat, p.Semitones, p.Hold)).ToArray() : null,
            project.TempoMap.SourceSpanSeconds(clip, project.Tempo),
            clip.FadeInShape, clip.FadeOutShape, clip.FadeInCurve, clip.FadeOutCurve,
            clip.FormantPreserved, clip.FormantBaseHz);
    }

    // ---------------------------------------------------------------- automation

    private void ApplyAutomation(ulong trackId, ImmutableList<AutomationLane> lanes, ImmutableList<ClipModel> clips, TrackState state)
    {
        // This is skipped when the lanes, the clip list and the chain it was resolved against are
        // all unchanged by reference.
        if (ReferenceEquals(state.Automation, lanes) && ReferenceEquals(state.EnvelopeClips, clips)
            && ReferenceEquals(state.AutomationChain, state.Chain)) return;
        Try(() => _engine.SetTrackAutomation(trackId, Lanes(trackId, lanes)));
        // Only enabled clips with envelopes count, and their points are moved to absolute beats.
        // Example: a clip starting at beat 16 with a point at 2 puts that point at 18. The range
        // runs from the clip start to start plus length.
        var envelopes = clips.Where(c => c.Enabled && c.Envelopes.Count > 0)
            .Select(c => new ClipEnvelopeDescriptor(c.Start, c.Start + c.Length,
                Lanes(trackId, c.Envelopes.Select(l => l with { Points = l.Points.Select(p => p with { Beat = c.Start + p.Beat }).ToImmutableList() }))))
            .ToList();
        Try(() => _engine.SetTrackClipEnvelopes(trackId, envelopes));
        state.Automation = lanes;
        state.EnvelopeClips = clips;
        state.AutomationChain = state.Chain;
    }

    private List<AutomationLaneDescriptor> Lanes(ulong trackId, IEnumerable<AutomationLane> lanes)
    {
        var result = new List<AutomationLaneDescriptor>();
        foreach (var lane in lanes)
        {
            // Lanes whose target cannot be resolved to an engine address are dropped.
            if (LaneAddress(trackId, lane.Target) is not { } address) continue;
            // A lane is sent disabled while the user holds its target.
            bool enabled = lane.Enabled && !(IsOverridden?.Invoke(trackId, lane.Target) ?? false);
            result.Add(new AutomationLaneDescriptor(address.Target,
                lane.Points.Select(p => new EnginePoint(p.Beat, (float)p.Value, (float)p.Curve)).ToList(),
                address.Id, address.Param, enabled));
        }
        return result;
    }

    /// <summary>Where the engine finds a lane's target: kind, id (return or device) and parameter index.</summary>
    private (EngineTarget Target, ulong Id, int Param)? LaneAddress(ulong trackId, AutomationTarget target) => target.Kind switch
    {
        AutomationKind.Volume => (EngineTarget.Volume, 0, 0),
        AutomationKind.Pan => (EngineTarget.Pan, 0, 0),
        AutomationKind.Send => (EngineTarget.Send, target.Id, 0),
        _ => DeviceSlot(trackId, target.Id) is { } slot
             && ParameterIndex(trackId, target.Id, slot, target.Param) is { } index
            ? (EngineTarget.DeviceParam, target.Id, index)
            : null,
    };

    // ---------------------------------------------------------------- session launcher

    private void ApplySessionClips(Project project, TrackModel track, TrackState state)
    {
        // This is skipped when the track's session clips and the scene list are the same objects
        // as last time.
        if (ReferenceEquals(state.SessionClips, track.SessionClips) && ReferenceEquals(state.Scenes, project.Scenes)) return;
        // Old slots are covered too, so slots left over after scenes were removed are emptied.
        // Example: going from 8 scenes to 6 clears slots 6 and 7.
        int slots = Math.Max(project.Scenes.Count, state.LauncherSlots);
        for (int slot = 0; slot < slots; slot++)
        {
            SessionClipModel? clip = slot < project.Scenes.Count
                && track.SessionClips.TryGetValue(project.Scenes[slot].Id, out var c) ? c : null;
            SetLauncherSlot(project, track.Id, slot, clip, null);
        }
        state.LauncherSlots = project.Scenes.Count;
        state.SessionClips = track.SessionClips;
        state.Scenes = project.Scenes;
    }

    private void SetLauncherSlot(Project project, ulong trackId, int slot, SessionClipModel? session, double? repeat)
    {
        LauncherClipDescriptor? descriptor = null;
        // A missing or disabled clip leaves the descriptor null, which empties the slot.
        if (session is { Clip: var clip } && clip.Enabled)
        {
            // A positive repeat shortens the clip. Example: a repeat of 1 on a 4-beat clip plays
            // its first beat.
            double length = repeat is > 0 ? Math.Min(repeat.Value, clip.Length) : clip.Length;
            IReadOnlyList<NoteEvent>? notes = null;
            AudioClipDescriptor? audio = null;
            IReadOnlyList<TimedMidiMessage>? messages = null;
            if (clip is MidiClipModel midi)
            {
                // The clip is moved to beat 0 so notes are clip-relative. Notes at or past the
                // length are dropped, and durations are cut to end at the length. Example: with a
                // length of 1, a note at 0.5 lasting 2 becomes 0.5 long.
                var local = midi with { Start = 0 };
                notes = local.AudibleNoteModels(project.FindGroove(midi.GrooveId), project.GrooveAmount)
                    .Where(n => n.StartBeats < length)
                    .Select(n => Note(n.StartBeats, Math.Min(n.Duration, length - n.StartBeats), n.Note)).ToList();
                messages = midi.Messages.Where(m => m.Beat >= 0 && m.Beat < length).Select(m => Message(m.Beat, m)).ToList();
            }
            else if (clip is AudioClipModel sample)
            {
                audio = Audio(project, sample with { Length = length }, 0);
                // While the file is not loaded, the engine slot is left as it was. PollSampleLoads
                // clears the session cache later so the slot is written again.
                if (audio is null) return;
            }
            // Scene ids for jumps become scene indices, and a jump that is not set becomes 0.
            var follow = session.Follow is { } f
                ? new FollowActionDescriptor(f.Time, f.A, f.B, f.ChanceA,
                    f.JumpA is { } a ? project.IndexOfScene(a) : 0, f.JumpB is { } b ? project.IndexOfScene(b) : 0)
                : null;
            // A repeat always loops and drops the follow action. Send levels are converted to
            // gains, and the clip's lanes are resolved against this track.
            descriptor = new LauncherClipDescriptor(length, repeat is > 0 || session.Loop, notes, audio,
                repeat is > 0 ? null : follow,
                session.SendsDb.ToDictionary(s => s.Key, s => Decibels.ToGain(s.Value)),
                Lanes(trackId, session.Automation), messages);
        }
        Try(() => _engine.SetLauncherClip(trackId, slot, descriptor));
    }

    // ---------------------------------------------------------------- helpers

    private static TrackKind KindOf(TrackType type) => type switch
    {
        TrackType.Audio => TrackKind.Audio,
        TrackType.Midi => TrackKind.Midi,
        TrackType.Return => TrackKind.Return,
        _ => TrackKind.Group,
    };

    private bool Load(string type, Action load)
    {
        // A plug-in type that already failed or is disallowed is refused without a warning or an
        // engine call.
        if (PluginPreflight.IsPlugin(type) && (_failedTypes.Contains(type) || PluginAllowed is { } allowed && !allowed(type)))
            return false;
        try
        {
            load();
            return true;
        }
        catch (EngineException e)
        {
            // Only plug-in types are remembered as failed, so a built-in is tried again on its
            // next reload.
            if (PluginPreflight.IsPlugin(type)) _failedTypes.Add(type);
            LastDeviceError = e.Message;
            Warning?.Invoke($"{DeviceTypes.DefaultName(type)} could not be loaded: {e.Message}");
            return false;
        }
    }

    private void Try(Action push)
    {
        // Only EngineException is turned into a Warning. Any other exception propagates to the
        // caller.
        try { push(); }
        catch (EngineException e) { Warning?.Invoke(e.Message); }
    }

    /// <summary>What was last pushed for one track, compared by reference to skip unchanged parts.</summary>
    private sealed class TrackState
    {
        public ImmutableDictionary<ulong, double>? Sends;
        public bool PreFader;
        /// <summary>
        /// This holds the boxed input tuple from ApplyInputs, compared with Equals.
        /// </summary>
        public object? Inputs;
        public InstrumentModel? Instrument;
        public bool InstrumentMissing;
        public ImmutableDictionary<string, double>? InstrumentParams;
        public ImmutableDictionary<int, string>? InstrumentSamples;
        public ImmutableList<DeviceModel>? Chain;
        /// <summary>
        /// A structural chain push replaces this map rather than changing it in place.
        /// </summary>
        public Dictionary<ulong, int> Slots = [];
        /// <summary>
        /// Holds the parameter dictionary last pushed for each chain device, compared by reference.
        /// </summary>
        public readonly Dictionary<ulong, ImmutableDictionary<string, double>> Params = [];
        public readonly HashSet<ulong> Missing = [];
        public readonly HashSet<ulong> Placeholders = [];
        /// <summary>
        /// Stays null while audio clips are waiting for their files.
        /// </summary>
        public ImmutableList<ClipModel>? Clips;
        public TempoMapModel? ClipTiming;
        public double ClipTempo;
        public ImmutableList<GrooveModel>? Grooves;
        public ImmutableList<AutomationLane>? Automation;
        public ImmutableList<ClipModel>? EnvelopeClips;
        public ImmutableList<DeviceModel>? AutomationChain;
        public ImmutableDictionary<ulong, SessionClipModel>? SessionClips;
        public ImmutableList<SceneModel>? Scenes;
        /// <summary>
        /// Holds the scene count when the slots were last written, so slots beyond a smaller new
        /// count can be emptied.
        /// </summary>
        public int LauncherSlots;
    }
}
