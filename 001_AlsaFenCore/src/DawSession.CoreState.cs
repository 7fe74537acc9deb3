using Jint;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Editing;
using AlsaFen.Core.KeyStep;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;
using AlsaFen.Core.Modular;

namespace AlsaFen.Core;

/// <summary>
/// The heart of the application: a current <see cref="Project"/>, an audio engine synced
/// to it, a library of loaded samples, an undo/redo history, and file I/O. UI widgets bind
/// to this rather than to the engine directly.
/// </summary>
/// <remarks>Not thread-safe: call everything on the UI thread.</remarks>
public sealed partial class DawSession : IDisposable
{
    private readonly List<AutoMixListening> _autoMixListenings = [];
    private readonly HashSet<string> _autoMixDismissed = [];
    private readonly List<AutoMixAccepted> _autoMixAccepted = [];
    private readonly List<long> _taps = [];
    internal int AutoMixStemLimit { get; set; } = 512;
    private TransportSettings _transportSettings = new(false, 0.5, 0);
    private readonly Dictionary<(string Path, long Sample), bool> _clickSamples = [];
    private readonly AlsaFen.Core.Persistence.TempRecordings _temp = new(null);
    internal TimeSpan AutoMixEstimateDelay { get; set; } = TimeSpan.FromSeconds(1);
    private readonly MidiRecorder _recorder = new();
    private readonly Dictionary<ulong, ulong> _takeClips = [];
    /// <summary>
    /// Keys compare with SameStems rather than default equality.
    /// </summary>
    private readonly Dictionary<(StemFeatures, StemFeatures, int), double> _autoMixTogether = new(new SameStems());

    // Weak: the recalls hold strong references to the current mix, so the table cleans itself
    // up instead of a snapshot pinning every mix.
    private readonly ConditionalWeakTable<AutoMixListening, Tuple<int, int>> _autoMixScores = [];
    public ProjectWorkTime WorkTime { get; } = new();
    public ImmutableList<(ulong Track, ulong Clip)> SelectedClips { get; private set; } =
        ImmutableList<(ulong, ulong)>.Empty;
    private readonly Dictionary<ulong, MeterReading> _meterTaps = [];
    private readonly HashSet<(ulong Track, AutomationTarget Target)> _overridden = [];
    private readonly Dictionary<(ulong Track, AutomationTarget Target), double> _automationWrite = [];
    private readonly object _autosaveLock = new();
    private readonly Dictionary<int, CvCalibrationProfile> _cvCalibrations = [];
    private long _autoMixStemGeneration = -1;
    private readonly Dictionary<string, (IReadOnlyList<AutoMixStemMeasure> Measures, double Loudness)> _referenceStemMeasures = [];
    private readonly List<AutoMixUserTemplate> _autoMixOwnTemplates = [];
    private readonly Dictionary<string, (DateTime Written, AutoMixReference Reference)> _autoMixReferenceFiles = [];
    private readonly List<(ulong Track, int Slot)> _fillSlots = [];
    private int _liveViewVersion = -1;
    private Dictionary<(ulong Track, ulong Clip), (double Bpm, double Energy, double Flux)> _looperRequests = [];
    private readonly Dictionary<(ulong Track, ulong Clip), (double Bpm, string File)> _looperFiles = [];
    private readonly MidiCaptureBuffer _midiCapture = new();
    private readonly HashSet<(string Src, ulong Gen, int Ch, byte Note)> _scriptForwardedNotes = [];
    private readonly ConcurrentQueue<MidiSystemMessage> _scriptSystemBacklog = [];
    private readonly Lock _systemPumpLock = new();
    private readonly HashSet<(string Src, ulong Gen, int Ch)> _scriptSustain = [];
    private readonly Dictionary<string, Dictionary<string, List<MixSpaceScenePlace>>> _ownLayouts = [];
    private readonly Dictionary<string, double> _fixStrength = [];
    private readonly List<string> _ownReferences = [];
    public double AutoMixPartBars { get; private set; } = 8;

    // Weak, so a retired model can still be collected while remembered here.
    private readonly ConditionalWeakTable<AutoMixListening,
        Dictionary<string, double>> _autoMixSeverities = [];
    private readonly Dictionary<string, Project> _logStates = [];
    private readonly HashSet<ulong> _following = [];
    private readonly Dictionary<string, int[]> _ownChoices = [];
    private readonly Dictionary<string, double> _snoozed = [];
    private readonly Dictionary<ulong, double> _midiRecordedAt = [];
    private readonly List<MixSnapshot> _snapshots = [];
    private readonly Dictionary<string, List<AutoMixSavedDevice>> _ownRoleChains = [];
    /// <summary>
    /// The DJ view always starts with two decks at 120 BPM.
    /// </summary>
    private DjDeckModel[] _djDecks = [new DjDeckModel(0, 0, null, 120, 1, 0, 0, 0, 0, false), new DjDeckModel(0, 0, null, 120, 1, 0, 0, 0, 0, false)];
    public double DjPhonesGain { get; private set; } = 0.7;
    private DevicePresetStore _devicePresets = DevicePresetStore.Default;
    public AlsaFen.Core.Modular.ModularLibrary ModularLibrary { get; set; } = AlsaFen.Core.Modular.ModularLibrary.Default;
    private ParameterUsageStore _parameterUsage = ParameterUsageStore.Default;
    private readonly Dictionary<string, HashSet<string>> _presetNames = new(StringComparer.Ordinal);
    private readonly Dictionary<(ulong Track, ulong Clip), PitchWritePosition> _pitchAutomationWrite = [];
    private int _presetNamesVersion = -1;
    public bool SamplerZeroSnap { get; set; } = true;
    private double _explainProgress = -1;
    private readonly Dictionary<ulong, (ImmutableList<DeviceModel> Chain, IReadOnlyDictionary<ulong, double> Trims)> _explainMatch = [];
    /// <summary>
    /// A replaceable clock, so the current date can be fixed.
    /// </summary>
    internal Func<DateOnly> FinishToday { get; set; } = () => DateOnly.FromDateTime(DateTime.Now);
    private readonly Dictionary<string, Task<string>> _warpJobs = new(StringComparer.Ordinal);
    private readonly Dictionary<ulong, ulong> _repeatHolds = [];
    private readonly Dictionary<(ulong Track, ulong Clip,
        AutomationTarget Target), double> _sessionAutomationWrite = [];
    private readonly Dictionary<ulong, (ImmutableList<ClipModel> Clips, double Tempo, TempoMapModel TempoMap)>
        _takeBeforeRecord = [];
    private readonly List<FxRuntimeCheckResult> _fxRuntimeResults = [];
    private readonly HashSet<ulong> _preservedTakeTracks = [];
    public AlsaFen.Core.Persistence.TemplateLibrary Templates { get; set; } =
        AlsaFen.Core.Persistence.TemplateLibrary.Default;
    private readonly ConcurrentQueue<(byte Status, double Arrived, double Now)> _keyStepRealTime = [];

    private bool _keyStepKnobs = true;
    private IReadOnlyList<MidiSource> _syncedKeyStepKnobs = [];

    /// <summary>Per CC: the control, the track, whether the value is caught up, and the last
    /// motorized value written — what the layout is showing, not always the live value.</summary>
    private readonly Dictionary<int, (MidiMapTarget Target, ulong Track, bool Taken, double? Last)> _keyStepPickups = [];
    public bool KeyStepFollowTransport { get; set; } = true;
    public KeyStepLive KeyStepLive { get; } = new();

    /// <summary>Creates a session around <paramref name="project"/> (or a fresh default one).</summary>
    /// <param name="ownsEngine">
    /// <see langword="true"/> when the session created the engine and owns its lifetime. When
    /// <see langword="false"/>, <see cref="Dispose"/> leaves the <see cref="AudioEngine"/>
    /// untouched — for preview sessions sharing an engine with their editing parent.
    /// </param>
    public DawSession(AudioEngine engine, Project? project = null, bool ownsEngine = false,
        AutosaveStore? autosave = null, ChannelPresetStore? channelPresets = null)
    {
        _engine = engine;
        _ownsEngine = ownsEngine;
        Autosave = autosave ?? new AutosaveStore(AutosaveStore.Default.RecoveryRoot);
        ChannelPresets = channelPresets ?? ChannelPresetStore.Default;
        Samples = new SampleLibrary(engine);
        // The playback views nest. TransitionAuditionView is applied to the clip first and
        // LiveTransitionView last, so reordering the chain changes which view wins.
        _sync = new EngineSync(engine, Samples)
        {
            PlaybackOverride = c => LiveTransitionView(MonoCheckPlaybackView(SpeakerPlaybackView(StreamingPlaybackView(SpotlightPlaybackView(
                AutoMixDevicesOffView(MixSpaceSoloPlaybackView(PreviewMatchPlaybackView(PlanPlaybackView(BypassPlaybackView(PreviousPlacePlaybackView(LogPlaybackView(
                VersionPlaybackView(SnapshotPlaybackView(TakePlaybackView(PadAuditionView(ExplainListenView(TransitionAuditionView(c)))))))))))))))))),
            IsOverridden = (track, target) => _overridden.Contains((track, target)),
            IsolatedEngineType = IsolatedEngineType,
            IsolatedInstrumentType = IsolatedInstrumentType,
        };
        _sync.Warning += message =>
        {
            // Sync warnings are dropped while _quietSync is set, and forwarded with this session
            // as sender otherwise.
            if (!_quietSync) Warning?.Invoke(this, message);
        };
        var loaded = project ?? Project.CreateDefault();
        _history = new UndoHistory<Project>(loaded)
        {
            MaxStepsSource = () => Preferences?.UndoSteps ?? 200,
        };
        // The saved state is the very instance the history starts from, so a freshly opened
        // session reports not dirty.
        _savedState = loaded;
        // An empty project starts with no selected track.
        SelectedTrackId = loaded.Tracks.Count > 0 ? loaded.Tracks[0].Id : null;
        // The engine gets the model before the mappings, modulations, sidechains and routes are
        // synced onto it.
        _sync.Apply(loaded);
        ApplyTransportSettings();
        UpdateLiveInput();
        SyncMidiMappings();
        SyncModulations();
        SyncSidechains();
        SyncMidiRoutes();
        // The record folder is set after ProjectPath is known. For an untitled project that is the
        // temp folder.
        UpdateRecordFolder();
        ClearCapturedMidi();
    }

    /// <summary>
    /// The folder new recordings land in: the project's own sample folder when saved,
    /// a temp folder while still untitled.
    /// </summary>
    public string RecordFolder => ProjectPath != null
        ? Path.Combine(ProjectPath, "Samples", "Recorded")
        : _tempRecordings;

    /// <summary>Points the engine's record folder at the current project before a take arms.</summary>
    private void UpdateRecordFolder() => _engine.SetRecordFolder(RecordFolder);

    /// <summary>Fired after every state change (edit, undo/redo, reload).</summary>
    public event EventHandler? Changed;

    /// <summary>Audio I/O or engine status problems worth surfacing to the user.</summary>
    public event EventHandler<string>? Warning;

    public AudioEngine Engine => _engine;
    public SampleLibrary Samples { get; }
    public Project Project => _history.Current;

    /// <summary>The current transport settings of this project.</summary>
    public TransportSettings TransportSettings => _transportSettings;

    /// <summary>What to put into a save of this project: the current transport settings with this
    /// project's own work clock folded in, and the dismissed AutoMix changes added.</summary>
    private TransportSettings TransportForSave() =>
        _transportSettings with
        {
            WorkTime = WorkTime.Snapshot(),
            AutoMixDismissed = DismissedForSave,
        };

    /// <summary>The file the project was loaded from / last saved to, or null if untitled.</summary>
    public string? ProjectPath { get; private set; }

    /// <summary>The display name of the saved project, or the imported name / "Untitled" when unsaved.</summary>
    public string ProjectName => ProjectPath is not null
        ? ProjectFile.DisplayName(ProjectPath)
        : ImportedName ?? "Untitled";

    /// <summary>A live snapshot of the installed plugins, for the device browser and validation.</summary>
    public Func<IReadOnlyList<PluginInfo>>? InstalledPlugins { get; set; }

    /// <summary>When the current project was imported rather than loaded: the detected
    /// project's name, shown instead of "Untitled" until the user saves it somewhere.</summary>
    public string? ImportedName { get; private set; }

    /// <summary>True when the project has unsaved changes.</summary>
    public bool IsDirty => _djNeedsSave || !ReferenceEquals(Project, _savedState);

    /// <summary>The track selected in the editor, or null.</summary>
    public ulong? SelectedTrackId { get; private set; }

    /// <summary>The selected clip (track id, clip id), or null.</summary>
    public (ulong Track, ulong Clip)? SelectedClip { get; private set; }

    /// <summary>
    /// Whether <paramref name="trackId"/>/<paramref name="clipId"/> is in the current
    /// selection. The editor marks these clips so a copy, group or delete is visible on the
    /// surface itself rather than only in whichever track or inspector is in front.
    /// </summary>
    public bool IsClipSelected(ulong trackId, ulong clipId) =>
        SelectedClips.Contains((trackId, clipId));

    /// <summary>The selected clip, or null if the selection no longer exists.</summary>
    public ClipModel? SelectedClipModel
    {
        get
        {
            // Null or a non-matching selection yields null. A selection whose track or clip was
            // deleted also yields null, through FindTrack and FindClip.
            if (SelectedClip is not var (trackId, clipId)) return null;
            return Project.FindTrack(trackId)?.FindClip(clipId);
        }
    }
    /// <summary>True while a take is capturing armed MIDI input.</summary>
    public bool IsRecordingMidi => _recordingActive;

    /// <summary>Where playback (and recording) starts from, in beats.</summary>
    public double StartMarker { get; private set; }

    /// <summary>Snap sample positions to zero crossings when writing selection edits.</summary>
    public bool SnapToZeroCrossing { get; set; }

    /// <summary>
    /// Undo/redo state. A live MIDI take, and an editor's own history while that editor is open,
    /// take precedence so Edit → Undo always describes the same action as Ctrl+Z.
    /// </summary>
    public bool CanUndo => UndoOverride?.CanUndo ?? _history.CanUndo;

    /// <inheritdoc cref="CanUndo"/>
    public bool CanRedo => UndoOverride?.CanRedo ?? _history.CanRedo;

    public string? UndoLabel => UndoOverride?.UndoLabel ?? _history.UndoLabel;
    public string? RedoLabel => UndoOverride?.RedoLabel ?? _history.RedoLabel;

    /// <summary>
    /// Batches everything modified until the returned scope is disposed into a single undo
    /// step labelled <paramref name="label"/>.
    /// </summary>
    public IDisposable BeginUndoGroup(string label)
    {
        BeginPendingRecording();
        // ProjectGeneration is captured at the start, so the scope can tell whether the project
        // was replaced while the group was open.
        return new UndoGroupScope(this, _history.BeginGroup(label), ProjectGeneration);
    }

    /// <summary>
    /// Runs <paramref name="work"/> as one undo step and restores the existing model if it
    /// changes and then throws. Callers must build a fresh project instead of mutating the
    /// current one in place.
    /// </summary>
    public T Atomically<T>(string label, Func<T> work)
    {
        Project before = Project;
        using var step = BeginUndoGroup(label);
        // The using scope closes the undo group after the catch block runs, so the restored state
        // is what the group ends on.
        try { return work(); }
        catch
        {
            // Restore only if work changed the model. If it threw before any edit, the history is
            // left alone. Commit pushes the restored model out before the exception propagates.
            if (!ReferenceEquals(before, Project))
            {
                _history.ReplaceCurrent(before);
                Commit();
            }
            // Rethrow keeps the original stack. The group is still disposed on the way out.
            throw;
        }
    }

    private IDisposable BeginUndoGroup(string label, object mergeKey)
    {
        BeginPendingRecording();
        return new UndoGroupScope(this, _history.BeginGroup(label, mergeKey), ProjectGeneration);
    }

    /// <summary>
    /// Skipped while a MIDI take is active, because that path captures its own state.
    /// </summary>
    private void BeginPendingRecording()
    {
        // A take that is recording while the transport plays gets polled before the edit
        // is grouped, so the captured state is current.
        if (!_recordingActive && _engine.GetTransportState() is { Recording: true, Playing: true })
            PollRecording();
    }

    /// <summary>
    /// Reverses the most recent undoable action, ending any in-progress undo group first
    /// (the way Ctrl+Z works in most DAWs). Returns false when there is nothing to undo.
    /// </summary>
    public bool Undo()
    {
        // An active override handles undo entirely, and the session history is not touched.
        if (UndoOverride is { } other) return other.Undo();
        // Commit runs only when a step was actually undone, so an empty history fires no Changed.
        if (!_history.Undo()) return false;
        Commit();
        return true;
    }

    /// <summary>Re-applies the most recently undone action, if any.</summary>
    public bool Redo()
    {
        // Same precedence as Undo: the override's redo stack is used instead of the session's.
        if (UndoOverride is { } other) return other.Redo();
        if (!_history.Redo()) return false;
        Commit();
        return true;
    }

    /// <summary>
    /// Changes the project tempo, which rescales the seconds extent of every
    /// audio clip (their beat extent is unchanged) so the project still plays
    /// back at the same place on screen. A no-op for the same tempo.
    /// </summary>
    /// <param name="recordAutomation">
    /// When playback and recording are both running, write the tempo as a curve — unless
    /// automation recording is off.
    /// </param>
    public void SetTempo(double bpm, bool recordAutomation = true)
    {
        // Infinite or NaN tempos are rejected instead of clamped.
        if (!double.IsFinite(bpm)) throw new ArgumentOutOfRangeException(nameof(bpm));
        // Check finiteness before clamping, because Math.Clamp passes NaN through. Values are
        // clamped to 20–999 and then rounded to two decimals, so 1500 becomes 999 and 120.456
        // becomes 120.46.
        bpm = Math.Round(Math.Clamp(bpm, 20, 999), 2);
        var transport = _engine.GetTransportState();
        // A take recording while the transport plays is polled before the tempo changes, so audio
        // captured so far is measured against the old tempo.
        if (transport.Recording && transport.Playing && !_recordingActive) PollRecording();

        // While recording, turning the knob is an edit to what is being recorded: the take
        // gets a ramp from the last position to here rather than a stepped jump.
        if (recordAutomation && AutomationArm && transport is { Recording: true, Playing: true })
        {
            // The recorded ramp replaces the plain update: no Update step is made on this path.
            RecordTempo(bpm, transport.Beat);
            return;
        }

        // Clear the pending tempo-write position when a plain set happens, so a later recorded
        // ramp does not start from a stale beat.
        _tempoWriteBeat = null;
        Update(p =>
        {
            // Returning p itself keeps the same instance when nothing changes. Because IsDirty
            // compares Project to the saved state by reference, re-entering the current tempo does
            // not by itself mark the project dirty.
            if (p.Tempo == bpm && !p.TempoMap.Enabled) return p;
            // oldTempo is read from p before the with-expression replaces it, so audio clips are
            // rescaled from the tempo they were laid out at. Setting a fixed tempo also turns the
            // tempo map off.
            return RescaleAudioClips(p with
            {
                Tempo = bpm,
                TempoMap = p.TempoMap with { Enabled = false },
            }, oldTempo: p.Tempo);
        }, "Set Tempo");
    }

    /// <summary>
    /// Changes the project time signature — the metronome's accent grouping and the display
    /// of musical (beat) time. Neither moves audio, so clips and automation stay put.
    /// </summary>
    public void SetTimeSignature(int numerator, int denominator)
    {
        if (!TimeSignature.IsValid(numerator, denominator))
            throw new ArgumentException($"Invalid time signature {numerator}/{denominator}.");
        Update(p => p with { TimeSignature = new TimeSignature(numerator, denominator) }, "Set Time Signature");
    }

    /// <summary>
    /// Updates the transport loop region: any combination of the enabled flag and the
    /// start/end beat positions (arguments left null keep their current value, so
    /// <c>SetLoop(start: 4, end: 8)</c> just moves the region). The change is undoable.
    /// </summary>
    public void SetLoop(bool? enabled = null, double? start = null, double? end = null)
    {
        var old = Project.Loop;
        double newStart = start ?? old.Start;
        double newEnd = end ?? old.End;
        // NaN fails every comparison, so it is rejected explicitly by IsFinite rather than
        // slipping past the range checks. The minimum length is 1/16 beat (0.0625): start 4 with
        // end 4.05 throws, and end 4.0625 is accepted.
        if (!double.IsFinite(newStart) || !double.IsFinite(newEnd) || newStart < 0 || newEnd - newStart < 0.0625)
            throw new ArgumentException("Loop must satisfy 0 <= start and end - start >= 1/16 beat.");
        LoopRegion updated = old with { Enabled = enabled ?? old.Enabled, Start = newStart, End = newEnd };
        // LoopRegion is compared by value, so a call that changes nothing adds no undo step.
        if (updated == old) return;
        // The label is "Toggle Loop" only when the enabled flag is the sole argument. Any position
        // change, even alongside the flag, is labelled "Set Loop".
        Update(p => p with { Loop = updated },
            enabled.HasValue && start is null && end is null ? "Toggle Loop" : "Set Loop");
    }

    /// <summary>
    /// Sets the loop's punch-in and/or punch-out flags (null leaves one as it is). Undoable.
    /// </summary>
    public void SetPunch(bool? punchIn = null, bool? punchOut = null)
    {
        var old = Project.Loop;
        LoopRegion updated = old with
        {
            PunchIn = punchIn ?? old.PunchIn,
            PunchOut = punchOut ?? old.PunchOut,
        };
        // An unchanged punch state returns without creating an undo step.
        if (updated == old) return;
        // The label names the single flag passed. When both flags or neither are passed, it falls
        // back to "Set Punch".
        Update(p => p with { Loop = updated }, punchIn.HasValue && punchOut is null
            ? (updated.PunchIn ? "Punch In On" : "Punch In Off")
            : punchOut.HasValue && punchIn is null
                ? (updated.PunchOut ? "Punch Out On" : "Punch Out Off")
                : "Set Punch");
    }

    /// <summary>
    /// Turns the loop skip flag on or off. Skipping a loop turns the loop itself on too,
    /// and un-skipping leaves the loop enabled as it was.
    /// </summary>
    public void SetLoopSkip(bool skip)
    {
        var old = Project.Loop;
        // Skip no-ops only when the flag already matches and, for skip = true, the loop is already
        // enabled. Skipping while the loop is off still goes through, so that it turns the loop
        // on.
        if (old.Skip == skip && (!skip || old.Enabled)) return;
        Update(p => p with
        {
            Loop = old with { Skip = skip, Enabled = old.Enabled || skip },
        }, skip ? "Skip Loop" : "Play Loop");
    }
}
