/*
 * Manages project notes by building a changed Project with record `with` expressions and
 * immutable-list operations, then handing each change to Update together with a label that names
 * it. The edit, status and remove paths call FindAnnotation first, so an unknown id throws
 * ArgumentException before any change is built. New ids come from the project's NextAnnotationId
 * counter, which the add path advances in the same Update that inserts the note. The class also
 * declares the session's label strings, numeric limits and per-feature state fields, among them
 * the engine, sync and undo-history objects, which are readonly and so can be assigned only in a
 * constructor or initializer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Controllers;
using AlsaFen.Core.Editing;
using AlsaFen.Core.KeyStep;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Default labels passed to Update by the note methods. AddAnnotation and EditAnnotation take
    /// theirs as optional arguments, so a caller may substitute its own, while SetAnnotationStatus
    /// and RemoveAnnotation always pass the constant.
    /// </summary>
    public const string AddAnnotationLabel = "Add Project Note";
    public const string EditAnnotationLabel = "Edit Project Note";
    public const string RemoveAnnotationLabel = "Remove Project Note";
    public const string AnnotationStatusLabel = "Set Project Note Status";
    /// <summary>The note or none by id.</summary>
    public Annotation? FindAnnotation(ulong id) => Project.Annotations.Find(a => a.Id == id);

    /// <summary>Open notes labelled as blockers.</summary>
    public int OpenBlockerCount => Project.Annotations.Count(a => a.IsOpen && a.Label == AnnotationLabel.Blocker);

    /// <summary>Adds the note with a fresh id; the caller's id is ignored.</summary>
    public ulong AddAnnotation(Annotation note, string label = AddAnnotationLabel)
    {
        // The limit is checked before an id is taken, so a project already holding 1000 notes
        // throws with NextAnnotationId untouched. With 999 notes the add still succeeds, which
        // brings the count to exactly 1000.
        if (Project.Annotations.Count >= 1000) throw new ArgumentException($"A project keeps at most {1000} notes.");
        // The id is read from the current project and captured for the lambda below, which stores
        // id + 1. For example, a counter of 7 gives this note id 7 and leaves 8. Removing a note
        // does not lower the counter, so this method does not hand out a removed note's id again.
        var id = Project.NextAnnotationId;
        // The caller's Id is overwritten. A default Created (the zero DateTimeOffset) is replaced
        // by the current UTC time, while any other Created is kept. Validated sees the note with
        // its final id and time, and its result is what gets stored.
        var added = Validated(note with { Id = id, Created = note.Created == default ? DateTimeOffset.UtcNow : note.Created });
        // The insert and the counter bump share one Update and one label, so the stored project
        // never holds the new note without the advanced counter.
        Update(p => p with { Annotations = p.Annotations.Add(added), NextAnnotationId = id + 1 }, label);
        // The assigned id is returned because the Id on the note passed in is ignored, and a
        // caller needs this value to find, edit or remove the note later.
        return id;
    }

    /// <summary>Edits text, label, status, time and links. Null keeps a field.</summary>
    public void EditAnnotation(ulong id, AnnotationEdit edit, string label = EditAnnotationLabel)
    {
        // An unknown id throws here, before any field is merged.
        var note = FindAnnotation(id) ?? throw new ArgumentException("Unknown note.");
        // A null edit field keeps the note's value, and the clear flags override any value given.
        // ClearTime sets Start to null and Length to 0. An edit that gives Start to an untimed
        // note without a Length gets Length 0, so Start 8.0 alone yields Start 8.0 and Length 0.
        // ClearTrack drops both TrackId and DeviceId, and ClearDevice drops only DeviceId. Without
        // a new DeviceId, the device link survives only when the edit gives no TrackId or the same
        // one, so moving a note from track 3 to track 5 clears its DeviceId.
        var changed = note with { Text = edit.Text ?? note.Text, Label = edit.Label ?? note.Label, Status = edit.Status ?? note.Status,
            Start = edit.ClearTime ? null : edit.Start ?? note.Start,
            Length = edit.ClearTime ? 0d : edit.Length ?? (edit.Start is not null && note.Start is null ? 0d : note.Length),
            TrackId = edit.ClearTrack ? null : edit.TrackId ?? note.TrackId,
            DeviceId = edit.ClearTrack || edit.ClearDevice ? null : edit.DeviceId ?? (edit.TrackId is null || edit.TrackId == note.TrackId ? note.DeviceId : null) };
        // Validation runs before the comparison, so the equality check and the stored note both
        // use Validated's result rather than the raw merge.
        var next = Validated(changed);
        // Record equality compares field by field. An edit that leaves the validated note
        // unchanged returns here, and no labelled change reaches Update.
        if (next == note) return;
        // ImmutableList.Replace locates the old note by equality and puts the new one at the same
        // index, so the order of notes is kept.
        Update(p => p with { Annotations = p.Annotations.Replace(note, next) }, label);
    }

    /// <summary>
    /// Changes only the status of a note. Unlike the edit path, it does not call Validated, and it
    /// always passes AnnotationStatusLabel.
    /// </summary>
    public void SetAnnotationStatus(ulong id, AnnotationStatus status)
    {
        // An unknown id throws before the status value is examined.
        var note = FindAnnotation(id) ?? throw new ArgumentException("Unknown note.");
        // The generic Enum.IsDefined rejects any number cast to AnnotationStatus that is not a
        // declared member, such as (AnnotationStatus)99.
        if (!Enum.IsDefined(status)) throw new ArgumentException("Status is open or done.");
        // Setting the status a note already has returns without calling Update.
        if (note.Status == status) return;
        // Replace matches the note fetched above by equality and keeps its index in the list.
        Update(p => p with { Annotations = p.Annotations.Replace(note, note with { Status = status }) }, AnnotationStatusLabel);
    }

    /// <summary>Removes the note.</summary>
    public void RemoveAnnotation(ulong id)
    {
        // The existence check makes an unknown id throw, instead of running an Update whose
        // removal would match nothing.
        if (FindAnnotation(id) is null) throw new ArgumentException("Unknown note.");
        // Removal matches on id rather than on the record, so every note carrying this id is
        // dropped from the project handed to the lambda.
        Update(p => p with { Annotations = p.Annotations.RemoveAll(a => a.Id == id) }, RemoveAnnotationLabel);
    }

    /// <summary>
    /// 0.0005 seconds is half a millisecond.
    /// </summary>
    private const double HitpointMatchSeconds = 0.0005;

    public const string AutoMixLabel = "Apply Auto Mix";

    public const string AutoMixAcceptLabel = "Accept Auto Mix Suggestion";

    public const string AutoMixAllLabel = "Apply All Auto Mix";

    private AutoMixAnalysis? _autoMixCache;
    /// <summary>
    /// Nullable tuple of a path string, a Project, a seed and a refine count; it stays null until
    /// assigned.
    /// </summary>
    private (string Path, Project Project, int Seed, int Refine)? _autoMixCacheKey;
    private int _autoMixHeard;
    /// <summary>
    /// Fixed private counts: 3 refine passes and 16 listenings kept.
    /// </summary>
    private const int AutoMixRefinePasses = 3;
    private const int AutoMixListeningsKept = 16;

    private CancellationTokenSource? _autoMixCancel;
    private long _autoMixGeneration;
    private AutoMixResult? _autoMixResult;
    private object[]? _autoMixResultFingerprint;
    /// <summary>
    /// Nullable tuple of a listening, a long mark and a dictionary from string keys to (Severity,
    /// Title) pairs. The field on the next line holds the same dictionary shape on its own.
    /// </summary>
    private (AutoMixListening Listening, long Mark, Dictionary<string, (double Severity, string Title)> Row)? _autoMixShown;
    private Dictionary<string, (double Severity, string Title)>? _autoMixShownBefore;

    /// <summary>
    /// A step of 0.05 takes 20 steps to cover a span of 1.0.
    /// </summary>
    public const double AutoMixChangeStep = 0.05;

    private CancellationTokenSource? _autoMixEstimate;
    private object[]? _autoMixEstimateFor;
    private (double Start, double End)? _autoMixRange;

    public const string AutoMixPreviewLabel = "Preview Auto Mix Suggestion";
    /// <summary>
    /// Nullable tuple of a path, a state string and an analysis; null until assigned.
    /// </summary>
    private (string Path, string State, AutoMixAnalysis Analysis)? _autoMixPreview;

    public const string CompareBeforeLabel = "Compare Before Auto Mix";
    private (Project Project, double Start, long Mark)? _autoMixBefore;
    private AutoMixAnalysis? _autoMixCompare;

    /// <summary>
    /// Nullable tuple keyed by a track id, a generation, a heard count and an overlaps string,
    /// carrying a list of masking stretches.
    /// </summary>
    private (ulong Track, long Generation, int Heard, string Overlaps, List<MixSpaceMaskingStretch> Stretches)? _maskingTimeline;

    public const string WithdrawLabel = "Undo Auto Mix Suggestion";

    public const string FixMaskingLabel = "Fix Masking Here";

    public const string CopyPlaceLabel = "Copy Mix Space Place";

    public const string KeysToMarkersLabel = "Mix Space Keyframes to Markers";

    public const string CompareStemsLabel = "Compare Stems with the Reference";
    private AutoMixStemComparison? _autoMixStemComparison;

    public const string SectionVolumeLabel = "Set Section Volume";

    public const string SectionToneLabel = "Set Section Tone";

    public const string AutoMixSaveTemplateLabel = "Save Mix Template";

    private (string Signature, DateTime Written, AutoMixReference Reference)? _autoMixReference;

    public const string HearReferenceLabel = "Hear the Reference";
    private CancellationTokenSource? _autoSample;
    public const string BassToMidiLabel = "Bass to MIDI";
    /// <summary>
    /// Bounce tail length of one second.
    /// </summary>
    public const double BounceTailSeconds = 1.0;
    private CancellationTokenSource? _trackRenderCancellation;
    public const int MaxChords = 4096;
    public const string ChordsToMidiLabel = "Chords to MIDI";
    public const string MatchClipLevelsLabel = "Match Clip Levels";
    /// <summary>
    /// The extension includes its leading dot, the same form that Path.GetExtension returns.
    /// </summary>
    public const string ClipPackageExtension = ".ndclip";
    private bool _collaborating;
    public const double NudgeAmount = 0.02;
    private ControllerHub? _controllers;
    private int _tapBurst;
    private long _lastControllerTempo;
    private int _controllerTempoBurst;
    /// <summary>
    /// _engine, _sync and _history are readonly, so only a constructor or initializer can assign
    /// them.
    /// </summary>
    private readonly AudioEngine _engine;
    private readonly EngineSync _sync;
    private readonly UndoHistory<Project> _history;
    private Project _savedState;
    private readonly bool _ownsEngine;
    private IDisposable? _recordGroup;
    private bool _recordingActive;
    private double _recordStart;
    private double? _pendingRecordStart;
    private bool _midiClosed;
    private bool _quietSync;
    /// <summary>
    /// Both ids are the public const 0. The C# compiler copies const values into the assemblies
    /// that reference them, so changing either one requires those assemblies to be rebuilt.
    /// </summary>
    public const ulong MasterTrackId = 0;
    public const ulong InstrumentDeviceId = 0;
    private int _autosaveGeneration;
    private Project _lastAutosave;
    private TransportSettings _lastAutosaveTransport;
    public const string DeconstructTrackLabel = "Deconstruct Track";
    private bool _djNeedsSave;
    /// <summary>
    /// Target of -12 dB. Loop lengths run from 0.125 beat (an eighth of a beat) to 32 beats, a
    /// factor of 256, or eight doublings.
    /// </summary>
    public const double DjAutoGainTargetDb = -12.0;
    public const double DjMinLoopBeats = 0.125;
    public const double DjMaxLoopBeats = 32.0;
    public const string DrumsToRackLabel = "Drums to Drum Rack";
    /// <summary>
    /// Each default lies within its maximum: 4 of 16 bars and 8 of 32 tracks. Devices are capped at
    /// 24, and matching at 12 dB.
    /// </summary>
    public const int ExplainDefaultBars = 4;
    public const int ExplainMaxBars = 16;
    public const int ExplainMaxDevices = 24;
    public const int ExplainDefaultTracks = 8;
    public const int ExplainMaxTracks = 32;
    public const double ExplainMaxMatchDb = 12.0;
    private const string MacroRackType = "macros";
    private CancellationTokenSource? _explainCancel;
    private ExplainListenStatus? _explainListen;
    private (Project Base, Project Explained)? _explainListenView;
    private bool _explainListenPlayed;
    public const string SnoozeFinishLabel = "Snooze Finish Item";
    public const string NotApplicableFinishLabel = "Mark Finish Item Not Applicable";
    public const string ClearFinishLabel = "Clear Finish Item";
    public const string FinishDeadlineLabel = "Set Finish Deadline";
    /// <summary>
    /// The search returns 50 results by default and at most 500, drawn from at most 5,000
    /// candidates. Context defaults to 8 bars with a cap of 32.
    /// </summary>
    public const int FitSearchDefaultLimit = 50;
    public const int FitSearchMaxLimit = 500;
    public const int FitSearchMaxCandidates = 5_000;
    public const int FitContextBars = 8;
    public const int FitContextMaxBars = 32;
    public const string KeepPadSampleLabel = "Replace Pad Sample";
    private PadAuditionRun? _padAudition;
    private Project? _padAuditionBase;
    private Project? _padAuditionView;
    /// <summary>
    /// Starts at -1 rather than 0, so its initial value is not a valid list index.
    /// </summary>
    private int _padAuditionViewIndex = -1;
    private (Project Project, ulong? TargetTrackId, double From, double To, FitMixContext Context)? _fitContext;
    private CancellationTokenSource? _fxRuntimeStop;
    public const int MaxGrooves = 64;
    private AlsaFen.Core.Plugins.IsolatedDevices? _isolationHost;
    private Project? _isolationProject;
    private bool _isolationSafeLatency;

    /// <summary>
    /// A static field, so all DawSession instances share it. Being a WeakReference, it does not
    /// keep the referenced session from being collected.
    /// </summary>
    private static WeakReference<DawSession>? _keyStepOwner;
    private KeyStepService? _keyStep;
    private bool _keyStepPortsSet;
    private long _keyStepNextScan;
    private KeyStepSyncMode _keyStepSync;
    private long _keyStepTempoAt;
    private int _keyStepTempoBurst;
    /// <summary>
    /// Unnamed pair of ulong values, with a generation counter alongside it on the next line.
    /// </summary>
    private (ulong, ulong)? _keyStepKnobOverride;
    private long _keyStepKnobOverrideGeneration;
    public const string DeconstructKickLabel = "Deconstruct Kick";
    public const string TuneKickLabel = "Tune Kick to Key";
    public const string ClearKickReferenceLabel = "Remove Kick Reference";
    public const double KickMaxFileSeconds = 12.0;
    public const string SetSceneTransitionLabel = "Set Scene Transition";
    public const string SetDefaultTransitionLabel = "Set Default Transition";
    private const double TransitionStartMargin = 0.125;
    private TransitionRun? _transition;
    private (ulong, int, double)? _plainSceneLaunch;
    private Project? _liveViewBase;
    private Project? _liveView;
    private int _fillSeed;
    public const string MagicWandLabel = "Magic Wand";
    private MasterRecorder? _masterRecorder;
    private int _captureProjectGeneration;
    public const string MasteringRackName = "Mastering Assistant";
    public const double MasteringLoudnessTolerance = 0.5;
    public const string SetLayerLabel = "Set Layer";
    public const string SetLayersLabel = "Set Layers";
    private ulong _midiCaptureGeneration;
    private double _midiCaptureClock;
    private double _midiCaptureSeconds;
    public const int MidiCaptureBars = 32;
    private Action<MidiExtendedMessage>? _scriptMidiExtendedListener;
    private long _midiExtendedRevision;
    private IReadOnlyList<MidiRouteDesc>? _syncedMidiRoutes;
    private ImmutableList<MidiMapping>? _syncedMappings;
    private (MidiMapping Mapping, long Tick, int Burst)? _lastMidiControl;
    private int _midiBurst;
    private Func<MidiMessage, bool>? _scriptMidiInterceptor;
    private Action<MidiSystemMessage>? _scriptMidiSystemListener;
    private long _midiSystemRevision;
    private Thread? _systemPump;
    /// <summary>
    /// Volatile, so each read on one thread sees the latest write from another thread rather than a
    /// cached value.
    /// </summary>
    private volatile bool _systemPumpRun;
    private int _scriptSystemBacklogCount;
    /// <summary>
    /// Volatile counter, read across threads in the same way as the flag above.
    /// </summary>
    private volatile int _systemPumpDropped;
    private bool _deviceSystemInput;
    public const int MaxAutoFixSteps = 12;
    public const string AutoMixManualUrl = "https://manual.example/wiki/mixer-auto-mix.html";
    public const string MixSpaceManualUrl = "https://manual.example/wiki/mixer-mix-space.html";
    public const string SpreadLabel = "Spread Mix Space";
    public const string ApplyLayoutLabel = "Apply Mix Space Layout";
    /// <summary>
    /// Caps on log changes (300), note length in the log (200) and log entries (200) appear below
    /// as separate constants.
    /// </summary>
    public const int MaxLogChanges = 300;
    public const string AlignLabel = "Align Mix Space";
    public const string SameHeightLabel = "Same Mix Space Height";
    public const string SameWidthLabel = "Same Mix Space Width";
    public const double QuickBeats = 32.0;
    public const string RoleNamesLabel = "Name Tracks by Role";
    public const string GoalLabel = "Auto Mix Score Goal";
    public const string PanFromNotesLabel = "Mix Space Pan from Notes";
    public const string PairMotionLabel = "Mirror Pair Movement";
    private bool _mirroringPair;
    public const string DeliverablesLabel = "Add Auto Mix Deliverables";
    public const double VocalStepDb = 1.0;
    public const string RevertAutoMixLabel = "Revert to Before Auto Mix";
    private (Project Exact, Project Shown)? _previewView;
    public const string TransformMotionLabel = "Transform Mix Space Motion";
    public const string RoomPresetLabel = "Mix Space Room Preset";
    public const double PreflightPeakDb = -1.0;
    public const double SeriousSeverity = 0.7;
    /// <summary>
    /// The strength range is 0.5 to 1.5, an equal 0.5 on either side of 1.0.
    /// </summary>
    public const double MinStrength = 0.5;
    public const double MaxStrength = 1.5;
    private long _fixStrengthGeneration;
    public const int MaxReferences = 12;
    public const string UseReferenceLabel = "Use Auto Mix Reference";
    public const string ColorByRoleLabel = "Colour Tracks by Role";
    public const string LinkPairLabel = "Link Mix Space Pair";
    public const string ShiftKeysLabel = "Nudge Mix Space Keyframes";
    public const string PasteKeysLabel = "Paste Mix Space Keyframes";
    public const double ProblemBars = 4.0;
    private (string CardId, LoopRegion Loop)? _hearingProblem;
    public const int MaxLogNote = 200;
    public const string DistributeLabel = "Distribute Mix Space";
    public const string SameDistanceLabel = "Same Mix Space Distance";
    public const string SaveSelectionLabel = "Save Mix Space Selection";
    public const string DeleteSelectionLabel = "Delete Mix Space Selection";
    public const int MaxSelections = 64;
    public const string MoveByLabel = "Move Mix Space Tracks";
    public const int MaxLogEntries = 200;
    public const string FollowLabel = "Mix Space Follow";
    /// <summary>
    /// The ratio limits 0.25 and 4.0 are reciprocals, so the range stretches equally far below and
    /// above 1. Lag is capped at 8.0.
    /// </summary>
    public const double MinFollowRatio = 0.25;
    public const double MaxFollowRatio = 4.0;
    public const double MaxFollowLag = 8.0;
    public const string ImportPlacesLabel = "Import Mix Space Places";
    public const string TiltLabel = "Auto Mix Balance";
    /// <summary>
    /// Upper bound of 3 dB.
    /// </summary>
    public const double MaxTiltDb = 3.0;
    /// <summary>
    /// Learning constants: a count of 3, a share of 0.8, a weight of 0.5 and a snooze threshold of
    /// 0.1.
    /// </summary>
    public const int LearnAfter = 3;
    public const double LearnShare = 0.8;
    public const double LearnedWeight = 0.5;
    public const double SnoozeWorse = 0.1;
    private long _snoozedGeneration;
    public const string BakeLabel = "Bake Mix Space";
    public const double BakeStep = 0.5;
    private (string, long)? _hearVersion;
    private (Project Exact, Project Shown)? _versionView;
    public const string ShowFromLabel = "Auto Mix Card Threshold";
    private bool _ownTourSeen;
    public const string AlternativesLabel = "Mix Space Alternatives";
    private (ulong, Project, long)? _previousPlace;
    private (Project Exact, Project Shown)? _previousView;
    private (Project, long, int)? _hearLog;
    private (Project Exact, Project Shown)? _hearLogView;
    /// <summary>
    /// The prefix ends in a space, so text appended directly reads as "Auto Mix: " followed by that
    /// text.
    /// </summary>
    public const string ProblemMarkerPrefix = "Auto Mix: ";
    public const string ProblemMarkersLabel = "Auto Mix Problem Markers";
    /// <summary>
    /// At most 32 problem markers.
    /// </summary>
    public const int MaxProblemMarkers = 32;
    public const string CentreGroupLabel = "Centre Mix Space Group";
    public const string GroupKeyframeLabel = "Mix Space Group Keyframe";
    public const string AutoMixDevicePrefix = "Auto Mix";
    private bool _autoMixDevicesOff;
    private long _autoMixDevicesOffGeneration;
    private (Project Exact, Project Shown)? _autoMixOffView;
    public const string QuantizeMotionLabel = "Quantize Mix Space Motion";
    public const string CopyMotionLabel = "Copy Mix Space Motion";
    public const string RotateLabel = "Rotate Mix Space";
    public const double SpotlightDb = -10.0;
    private (ulong, long)? _spotlight;
    private (Project Exact, Project Shown)? _spotlightView;
    /// <summary>
    /// Scene files use this extension and format string at version 1, are capped at 256 * 1024 =
    /// 262,144 bytes and hold at most 64 scenes.
    /// </summary>
    public const string ScenesExtension = ".gasscene";
    public const string ScenesFormat = "gas-mixspace-scenes";
    public const string ImportScenesLabel = "Import Mix Space Scenes";
    public const int ScenesVersion = 1;
    public const int MaxScenesBytes = 256 * 1024;
    public const int MaxScenes = 64;
    private (string, long)? _streaming;
    private (Project, double, Project)? _streamingView;
    public const string ResetAllLabel = "Reset All Mix Space";
    public const int MaxAutoMixParts = 8;
    public const double PartBars = 8.0;
    private IReadOnlyList<(double, double)>? _autoMixParts;
    private IReadOnlyList<string>? _dismissedOpened;
    /// <summary>
    /// MonoCheckDeviceId, TranslationEqDeviceId and TranslationMonoDeviceId are ulong.MaxValue
    /// minus 10, 11 and 12, three distinct values at the top of the ulong range.
    /// </summary>
    public const ulong MonoCheckDeviceId = ulong.MaxValue - 10;
    private long? _monoCheck;
    private (Project Exact, Project Shown)? _monoView;
    public const double OutOfPhase = 0.0;
    public const string PitchHeightLabel = "Mix Space Height from Notes";
    public const string LoudnessMotionLabel = "Mix Space Nearer When Louder";
    public const int MaxGeneratedKeys = 512;
    private (ulong, long)? _bypassedTrack;
    private (Project Exact, Project Shown)? _bypassView;
    private (AutoMixAnalysis Analysis, long Generation)? _planPreview;
    private (Project Exact, Project Shown)? _planView;
    public const string LockPartsLabel = "Lock Parts for Auto Mix";
    public const string MakeWayLabel = "Make Way for the Vocal";
    /// <summary>
    /// 15 dB and 0.3, kept as public constants.
    /// </summary>
    public const double SingingBelowPeakDb = 15.0;
    public const double SharedMids = 0.3;
    public const string DepthByToneLabel = "Mix Space Depth by Tone";
    public const string SaveSnapshotLabel = "Save Mix Snapshot";
    public const string RecallSnapshotLabel = "Recall Mix Snapshot";
    /// <summary>
    /// At most 8 snapshots.
    /// </summary>
    public const int MaxSnapshots = 8;
    public const string LockTrackLabel = "Lock Track for Auto Mix";
    public const string PinTrackLabel = "Pin Track in Mix Space";
    public const string PlacePresetLabel = "Mix Space Place Preset";
    private (string, long)? _hearSnapshot;
    private (Project Exact, Project Shown)? _snapshotView;
    public const string SnapshotsToSectionsLabel = "Mix Snapshots to Sections";
    public const double DefaultSnapshotFade = 0.25;
    public const ulong TranslationEqDeviceId = ulong.MaxValue - 11;
    public const ulong TranslationMonoDeviceId = ulong.MaxValue - 12;
    private (string, long)? _speaker;
    private (Project Exact, Project Shown)? _speakerView;
    public const string ExportTailLabel = "Set Export Tail";
    public const string MixSpacePositionLabel = "Set Mix Space Position";
    public const string SpreadPairsLabel = "Spread Pairs in Mix Space";
    public const string MirrorLabel = "Mirror Mix Space";
    public const string StageLabel = "Apply Mix Space Stage";
    public const string UntangleLabel = "Untangle Mix Space";
    public const string HearSceneLabel = "Hear Mix Space Scene";
    private (string, Project)? _hearingScene;
    public const string MixSpaceAutomateLabel = "Automate Mix Space Place";
    /// <summary>
    /// HoldGap (0.001) is ten times InnerMark (0.0001), and SmoothSteps fixes 8 steps.
    /// </summary>
    private const double InnerMark = 0.0001;
    private const int SmoothSteps = 8;
    private const double HoldGap = 0.001;
    public const string MixSpaceClearMotionLabel = "Clear Mix Space Motion";
    public const string MixSpaceEaseLabel = "Set Mix Space Ease";
    public const string MixSpacePatternLabel = "Write Mix Space Pattern";
    public const string SaveSceneLabel = "Save Mix Space Scene";
    public const string RecallSceneLabel = "Recall Mix Space Scene";
    public const string DeleteSceneLabel = "Delete Mix Space Scene";
    public const string MorphSceneLabel = "Morph Mix Space Scene";
    /// <summary>
    /// At most 32 scenes. The glide defaults to 4.0, with a collision step of 0.5 and a minimum of
    /// 1.0 beat.
    /// </summary>
    public const int MaxMixSpaceScenes = 32;
    public const string SceneToSectionsLabel = "Mix Space Scenes to Sections";
    public const string SeparateMotionLabel = "Separate Mix Space Motion";
    public const double DefaultSceneGlide = 4.0;
    public const double CollisionStep = 0.5;
    public const double MinCollisionBeats = 1.0;
    /// <summary>
    /// Nullable tuple of a project, a track id, a heard count and the collisions found; null until
    /// assigned.
    /// </summary>
    private (Project Project, ulong TrackId, int Heard, List<MixSpaceCollision> Found)? _collisions;
    private (ImmutableHashSet<ulong> Ids, long Generation)? _mixSpaceSolo;
    private (Project Exact, Project Shown)? _mixSpaceSoloView;
    public const string WidthBySoundLabel = "Mix Space Width by Sound";
    public const string HeightByToneLabel = "Mix Space Height by Tone";
    public const string SmoothJumpsLabel = "Smooth Mix Space Jumps";
    /// <summary>
    /// Correlation thresholds 0.95 and 0.2 sit beside widths 0.3 and 1.6. Heights range from -1.0
    /// to 3.0, a span of 4.0.
    /// </summary>
    public const double MonoCorrelation = 0.95;
    public const double WideCorrelation = 0.2;
    public const double NarrowWidth = 0.3;
    public const double WideWidth = 1.6;
    public const double ToneFloorHeight = -1.0;
    public const double ToneTopHeight = 3.0;
    /// <summary>
    /// Thresholds of 90 degrees and 1 beat, with an 8-beat window.
    /// </summary>
    public const double JumpDegrees = 90.0;
    public const double JumpBeats = 1.0;
    public const double HereWindowBeats = 8.0;
    public const string BackToLogLabel = "Back to Before Auto Mix Step";
    public const string SwapPlacesLabel = "Swap Mix Space Places";
    public const string HumanizeLabel = "Humanize Mix Space";
    /// <summary>
    /// Humanize amounts: 3.0 for azimuth, 0.1 for distance and 0.2 for height.
    /// </summary>
    public const double HumanizeAzimuth = 3.0;
    public const double HumanizeDistance = 0.1;
    public const double HumanizeHeight = 0.2;
    public const string SnapshotGlideLabel = "Glide Between Mix Snapshots";
    public const int GlideSteps = 8;
    public const string NoteLabel = "Note on Auto Mix Suggestion";
    /// <summary>
    /// Text longer than 500 characters exceeds MaxNoteLength.
    /// </summary>
    public const int MaxNoteLength = 500;
    public const string EditKeyframeLabel = "Edit Mix Space Keyframe";
    public const string DeleteKeyframeLabel = "Delete Mix Space Keyframe";
    private IReadOnlyList<ModulationDesc>? _syncedModulations;
    /// <summary>
    /// Analysis spans at most 512 bars. The reference tolerance is 3.0 LU.
    /// </summary>
    public const int AnalysisMaxBars = 512;
    private CancellationTokenSource? _analysisCancel;
    private (Project, OfflineAnalysis)? _songAnalysis;
    public const double ReferenceToleranceLu = 3.0;
    private int _userTouchDepth;
    public const int PluginEditorTouchLimit = 2;
    /// <summary>
    /// At most 32 sampler slices and 120 seconds of warp.
    /// </summary>
    public const int MaxSamplerSlices = 32;
    public const double MaxWarpSeconds = 120.0;
    private SlotRecording? _slotRecording;
    private IReadOnlyList<SidechainDesc>? _syncedSidechains;
    /// <summary>
    /// SliceFadeSeconds is 3 milliseconds.
    /// </summary>
    private const double SliceFadeSeconds = 0.003;
    public const int SmartMacroCount = 8;
    /// <summary>
    /// Private smart-macro tuning: a stepped limit of 2, a range margin of 0.1, a minimum span of
    /// 0.05, a minimum spread of 0.1 and a MIDI bonus of 0.5.
    /// </summary>
    private const int SmartMacroSteppedLimit = 2;
    private const double SmartMacroRangeMargin = 0.1;
    private const double SmartMacroMinSpan = 0.05;
    private const double SmartMacroMinSpread = 0.1;
    private const double SmartMacroMidiBonus = 0.5;
    /// <summary>
    /// A confidence of 0.35 is the smallest accepted.
    /// </summary>
    public const double SmartTempoMinConfidence = 0.35;
    public const string SeparateStemsLabel = "Separate Stems";
    /// <summary>
    /// Name of the environment variable read for the stem model.
    /// </summary>
    public const string StemModelVariable = "ALSAFEN_STEM_MODEL";
    private CancellationTokenSource? _stemRun;
    /// <summary>
    /// Nullable five-part tuple of a clip, a double, a tempo map, a float array and a double; null
    /// until assigned.
    /// </summary>
    private (AudioClipModel, double, TempoMapModel, float[], double)? _silenceEnvelope;
    private TakeAuditionPlayback? _takeAudition;
    private Project? _auditionBase;
    private Project? _auditionView;

    /// <summary>
    /// At most 256 take lanes.
    /// </summary>
    public const int MaxTakeLanes = 256;

    private bool _loopTakeRecording;

    private double? _tempoWriteBeat;

    public const int MaxAlternatives = 64;

    /// <summary>
    /// The settle limit is a count of 90. The beat tolerance, 0.000001, lets beats that differ by
    /// less than that count as equal.
    /// </summary>
    private const int TransitionSettleLimit = 90;

    private const double TransitionBeatTolerance = 0.000001;

    private TransitionAuditionRun? _transitionAudition;
    private Project? _transitionViewBase;
    private Project? _transitionView;

    public const string MarkTransitionWeakLabel = "Mark Transition Weak";
    public const string MarkTransitionOkLabel = "Mark Transition OK";
    public const string ClearTransitionMarkLabel = "Clear Transition Mark";

    public const string TransitionsTrackName = "Transitions";

    public const string StandardTuningId = "standard";
    /// <summary>
    /// 1,048,576 bytes is 1024 * 1024, exactly one mebibyte.
    /// </summary>
    private const long MaxScalaFileBytes = 1_048_576; // bound the read

    /// <summary>
    /// Nullable tuple of a tuning, a count, a key array and a mode; null until assigned.
    /// </summary>
    private (TuningModel Tuning, int Count, TunedKey[] Keys, int Mode)? _tunedKeys;
}
