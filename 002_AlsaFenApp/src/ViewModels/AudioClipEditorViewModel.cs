/*
 * Presents the audio clip chosen in the main window to an editor UI and sends every edit to the
 * owner as a named JSON command. Run adds the track and clip ids to each command, and returns null
 * without sending anything when no clip is shown. Sync is the entry point: it resolves the clip
 * for the current selection, caches the track id, colour and tempo, and re-announces all dependent
 * properties. Hitpoints and VariAudio notes come from the session's sample cache. When that cache
 * is not ready, the getters start background loads that post back to the UI thread, raise
 * notifications and fire Changed. The selection and cursor are clip-relative beats clamped to the
 * clip length, and they gate Split, TrimSelection and SetSelectionGain.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.ViewModels;

/// <summary>
/// Minimal audio-clip controls. Edits go through the owner's commands.
/// </summary>
public sealed class AudioClipEditorViewModel(MainViewModel owner) : ObservableObject
{
    /// <summary>
    /// In beats, 0.0625 is a sixteenth of a beat. It is the shortest span that counts as a
    /// selection, and the shortest piece a split may leave on either side of the cut.
    /// </summary>
    private const double MinimumLength = 0.0625;

    /// <summary>
    /// Every command, cache lookup and editor-grid query goes through this owner.
    /// </summary>
    private MainViewModel _owner = owner;
    private AudioClipModel? _clip;
    /// <summary>
    /// Track id from the last Sync, or 0 with no selection. Run adds it to each command.
    /// </summary>
    private ulong _trackId;
    private string _color = "#8C8C8C";
    /// <summary>
    /// Project tempo copied in Sync. It is passed to VariAudio detection and to note split and
    /// glue.
    /// </summary>
    private double _tempo = 120;
    /// <summary>
    /// These three view-mode flags are switched by the Set methods, and turning any one on clears
    /// the other two.
    /// </summary>
    private bool _showHitpoints;
    private bool _pencilMode;
    private bool _showVariAudio;
    /// <summary>
    /// Primary note id. The setter and ToggleVariAudioSelection keep it either null or a member of
    /// _selectedVariAudioSegmentIds.
    /// </summary>
    private int? _selectedVariAudioSegmentId;
    private readonly HashSet<int> _selectedVariAudioSegmentIds = [];
    /// <summary>
    /// Busy flag that lets only one VariAudio detection run at a time, whichever clip started it.
    /// </summary>
    private bool _isVariAudioDetecting;
    /// <summary>
    /// Clip-relative beats, always written through SelectRange, which clamps them to the clip body.
    /// </summary>
    private double _selectionFrom;
    private double _selectionTo;
    private double _cursorBeat;
    /// <summary>
    /// Set by Sync when a scene id was given, meaning the clip sits in a session-view slot.
    /// </summary>
    private bool _sessionClip;

    /// <summary>Main window this editor belongs to.</summary>
    public MainViewModel Owner => _owner;
    /// <summary>
    /// Fired after nearly every state change, in addition to property notifications, including from
    /// the async continuations posted to the UI thread.
    /// </summary>
    public event EventHandler? Changed;

    public AudioClipModel? Clip
    {
        get => _clip;
        private set
        {
            // Every property derived from the clip is re-announced only when Set reports a new
            // value. Sync skips this path entirely when handed the same instance.
            if (Set(ref _clip, value))
            {
                Raise(nameof(HasClip));
                Raise(nameof(GainDb));
                Raise(nameof(Pitch));
                Raise(nameof(Repitch));
                Raise(nameof(Stretch));
                Raise(nameof(WarpMode));
                Raise(nameof(IsBeats));
                Raise(nameof(BeatsSelectable));
                Raise(nameof(WarpModeLabel));
                Raise(nameof(BeatsPreserveLabel));
                Raise(nameof(BeatsLoopLabel));
                Raise(nameof(BeatsEnvelope));
                Raise(nameof(Formant));
                Raise(nameof(FormantSelectable));
                Raise(nameof(ShowPitchEnvelope));
                Raise(nameof(HasPitchEnvelope));
                Raise(nameof(PitchEnvelopeEnabled));
                Raise(nameof(FadeIn));
                Raise(nameof(FadeOut));
                Raise(nameof(Reverse));
                Raise(nameof(FileInfo));
                Raise(nameof(IsWarped));
                Raise(nameof(OriginalTempo));
                Raise(nameof(ShowHitpoints));
                Raise(nameof(PencilMode));
                Raise(nameof(ShowVariAudio));
                Raise(nameof(VariAudioSegments));
                Raise(nameof(HasVariAudioSegments));
                Raise(nameof(HasSampleEdits));
                RaiseHitpoints();
            }
        }
    }

    public bool HasClip => Clip is not null;
    /// <summary>Destructive sample edits are useful, but quite easy to lose track of.</summary>
    public bool HasSampleEdits => Clip?.SampleEdits is { Count: > 0 };
    public bool ShowHitpoints => HasClip && _showHitpoints;
    public bool PencilMode => HasClip && _pencilMode;
    /// <summary>
    /// A clip whose stored VariAudio flag is on keeps the lane visible even after the local flag
    /// was cleared by another mode.
    /// </summary>
    public bool ShowVariAudio => HasClip && (_showVariAudio || (Clip?.VariAudio ?? false));
    public double HitpointSensitivity => Clip?.HitpointSensitivity ?? 0.5;
    public double HitpointGrid => Clip?.HitpointGrid ?? 0;

    /// <summary>
    /// Grid 0 or less reads "All". Otherwise the grid is matched against the choices within 1e-6. A
    /// miss yields the default tuple with a null Label, so the formatted fallback applies: 0.25
    /// gives "1/16", while 0.75 gives "0.75 b".
    /// </summary>
    public string HitpointGridLabel => HitpointGrid <= 0
        ? "All"
        : HitpointGridChoices.FirstOrDefault(g => Math.Abs(g.Beats - HitpointGrid) < 0.000001).Label
            ?? $"{HitpointGrid:0.##} b";

    /// <summary>
    /// Shared detection without ever blocking the UI thread when another consumer still needs it.
    /// </summary>
    public IReadOnlyList<AudioHitpoint> Hitpoints
    {
        get
        {
            // The sources are tried in order: candidates the cache reports ready, then a direct
            // fetch when the sample is already loaded, and otherwise a background load.
            if (Clip is not { } clip)
                return [];
            if (Owner.Session.Samples.HitpointCandidatesIfReady(clip) is { } ready)
                return Owner.Session.VisibleHitpoints(clip, ready);
            if (Owner.Session.Samples.TryGet(clip, out _))
                return Owner.Session.VisibleHitpoints(clip, Owner.Session.Samples.HitpointCandidates(clip));
            // Fire-and-forget. The result becomes visible through RaiseHitpoints once
            // LoadHitpointsAsync completes. Until then, VisibleHitpoints gets an empty candidate
            // list.
            _ = LoadHitpointsAsync(clip);
            return Owner.Session.VisibleHitpoints(clip, []);
        }
    }
    /// <summary>
    /// Reads Hitpoints, so evaluating this can also start the background load.
    /// </summary>
    public bool HasHitpoints => Clip is not null && Hitpoints.Count > 0;
    /// <summary>Slicing is only offered for arrangement clips, never for session-view slots.</summary>
    public bool CanSliceHitpoints => !_sessionClip && HasHitpoints;
    /// <summary>
    /// Converting hitpoints to warp markers is offered only for clips that are not reversed.
    /// </summary>
    public bool CanWarpHitpoints => Clip is { Reverse: false } && HasHitpoints;
    public bool HasHitpointEdits => Clip is { } c && (c.HitpointsAdded.Count > 0 || c.HitpointsRemoved.Count > 0);

    /// <summary>
    /// Re-announces everything derived from hitpoints. It is used on clip change, mode switches,
    /// Sync and load completion.
    /// </summary>
    private void RaiseHitpoints()
    {
        Raise(nameof(HitpointSensitivity));
        Raise(nameof(HitpointGrid));
        Raise(nameof(HitpointGridLabel));
        Raise(nameof(Hitpoints));
        Raise(nameof(HasHitpoints));
        Raise(nameof(CanSliceHitpoints));
        Raise(nameof(CanWarpHitpoints));
        Raise(nameof(HasHitpointEdits));
    }

    /// <summary>
    /// Grid sizes in beats, where 1 beat is labelled "1/4" and 4 beats "1 Bar". Zero means no grid
    /// filtering.
    /// </summary>
    public static IReadOnlyList<(double Beats, string Label)> HitpointGridChoices { get; } =
    [
        (0, "All"), (1/8.0, "1/32"), (1/4.0, "1/16"), (1/2.0, "1/8"), (1, "1/4"), (2, "1/2"), (4, "1 Bar")
    ];

    /// <summary>
    /// The same beat sizes in reverse order, with 0 meaning "Transients". BeatsPreserveLabel looks
    /// labels up here.
    /// </summary>
    public static IReadOnlyList<(double Beats, string Label)> BeatsPreserveChoices { get; } =
    [
        (0, "Transients"), (4, "1 Bar"), (2, "1/2"), (1, "1/4"), (1/2.0, "1/8"), (1/4.0, "1/16"), (1/8.0, "1/32")
    ];

    public static IReadOnlyList<(BeatsLoop Loop, string Label)> BeatsLoopChoices { get; } =
    [
        (BeatsLoop.Off, "Loop Off"), (BeatsLoop.Forward, "Loop Forward"), (BeatsLoop.BackAndForth, "Loop Back-and-Forth")
    ];

    /// <summary>
    /// Awaits detection, then refreshes on the UI thread. Failures are swallowed, so Hitpoints
    /// keeps returning its no-candidate result.
    /// </summary>
    private async Task LoadHitpointsAsync(AudioClipModel clip)
    {
        try
        {
            await Owner.Session.Samples.HitpointCandidatesAsync(clip);
            Dispatcher.UIThread.Post(() =>
            {
                // Skips the refresh if another source is now shown. Clips sharing the same source
                // key count as the same and do refresh.
                if (Clip?.SourceKey != clip.SourceKey) return;
                RaiseHitpoints();
                Changed?.Invoke(this, EventArgs.Empty);
            });
        }
        catch
        {
            // Keep normal behavior when hitpoint analysis fails.
        }
    }

    /// <summary>
    /// The early return avoids redundant notifications. Enabling clears pencil and VariAudio, while
    /// disabling leaves them as they are.
    /// </summary>
    public void SetShowHitpoints(bool enabled)
    {
        if (_showHitpoints == enabled)
            return;
        _showHitpoints = enabled;
        if (enabled)
        {
            _pencilMode = false;
            _showVariAudio = false;
        }
        Raise(nameof(ShowHitpoints));
        Raise(nameof(PencilMode));
        Raise(nameof(ShowVariAudio));
        RaiseHitpoints();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleHitpoints() => SetShowHitpoints(!_showHitpoints);

    /// <summary>
    /// Mirrors SetShowHitpoints: enabling pencil mode clears the hitpoint and local VariAudio
    /// flags.
    /// </summary>
    public void SetPencilMode(bool enabled)
    {
        if (_pencilMode == enabled)
            return;
        _pencilMode = enabled;
        if (enabled)
        {
            _showHitpoints = false;
            _showVariAudio = false;
        }
        Raise(nameof(PencilMode));
        Raise(nameof(ShowHitpoints));
        Raise(nameof(ShowVariAudio));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void TogglePencilMode() => SetPencilMode(!_pencilMode);

    public IReadOnlyList<VariAudioSegment> VariAudioSegments
    {
        // Segments stored on the clip win. Next come detections cached for the current tempo.
        // Detection starts only while the lane is visible, and the getter returns empty meanwhile.
        get
        {
            if (Clip is not { } clip)
                return [];
            if (clip.VariAudioSegments.Count > 0)
                return clip.VariAudioSegments;
            if (Owner.Session.Samples.VariAudioSegmentsIfReady(clip, Tempo) is { } ready)
                return ready;
            if (ShowVariAudio)
                _ = LoadVariAudioAsync(clip);
            return [];
        }
    }

    public bool HasVariAudioSegments => VariAudioSegments.Count > 0;

    /// <summary>Primary (most recently clicked) selection; secondary selections extend this with ctrl/shift-click.</summary>
    public int? SelectedVariAudioSegmentId
    {
        get => _selectedVariAudioSegmentId;
        set
        {
            // The setter counts as unchanged only when the primary matches and the set already
            // holds exactly that id, or is empty for null. Re-setting the primary while other
            // notes are selected therefore collapses the selection to that one note.
            bool same = _selectedVariAudioSegmentId == value &&
                ((value is { } id
                    && _selectedVariAudioSegmentIds.Count == 1
                    && _selectedVariAudioSegmentIds.Contains(id))
                || (value is null && _selectedVariAudioSegmentIds.Count == 0));
            if (same)
                return;
            _selectedVariAudioSegmentId = value;
            _selectedVariAudioSegmentIds.Clear();
            if (value is { } picked)
                _selectedVariAudioSegmentIds.Add(picked);
            Raise(nameof(SelectedVariAudioSegmentId));
            Raise(nameof(SelectedVariAudioSegmentIds));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Every highlighted VariAudio note (drives the multi-note pitch/transpose/delete ops).</summary>
    public IReadOnlyCollection<int> SelectedVariAudioSegmentIds => _selectedVariAudioSegmentIds;

    public bool IsVariAudioSegmentSelected(int id) => _selectedVariAudioSegmentIds.Contains(id);

    public VariAudioSegment? SelectedVariAudioSegment =>
        VariAudioSegments.FirstOrDefault(s => s.Id == _selectedVariAudioSegmentId);

    /// <summary>Additive selection for ctrl/shift-click on the note lane, leaving the rest untouched.</summary>
    public void ToggleVariAudioSelection(int id)
    {
        // A missing id is added and becomes primary. Removing the primary promotes an arbitrary
        // remaining member of the hash set: with {3,5} and primary 5, toggling 5 leaves primary 3.
        // Removing a secondary keeps the primary.
        if (!_selectedVariAudioSegmentIds.Remove(id))
        {
            _selectedVariAudioSegmentIds.Add(id);
            _selectedVariAudioSegmentId = id;
        }
        else if (_selectedVariAudioSegmentId == id)
        {
            _selectedVariAudioSegmentId = _selectedVariAudioSegmentIds.Count > 0
                ? _selectedVariAudioSegmentIds.First()
                : null;
        }
        Raise(nameof(SelectedVariAudioSegmentId));
        Raise(nameof(SelectedVariAudioSegmentIds));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Target for a note command; null targets the highlighted notes, or all notes when none are highlighted.</summary>
    private JsonObject VariAudioTarget(JsonObject args, int? segmentId)
    {
        // An explicit id takes precedence over the highlighted set. With neither, no id key is
        // sent at all. Ids are sorted, so a selection of {7,2} is sent as [2,7].
        if (segmentId is { } id)
            args["segmentId"] = id;
        else if (_selectedVariAudioSegmentIds.Count > 0)
            args["segmentIds"] = new JsonArray(_selectedVariAudioSegmentIds.Order().Select(i => (JsonNode?)i).ToArray());
        return args;
    }

    public void SetShowVariAudio(bool enabled)
    {
        // Returns early only when the local flag and the clip's stored flag both already equal the
        // request. Otherwise the command is still sent so the clip flag follows.
        if (_showVariAudio == enabled && (Clip?.VariAudio ?? false) == enabled)
            return;
        _showVariAudio = enabled;
        if (enabled)
        {
            _showHitpoints = false;
            _pencilMode = false;
            // Detection runs only when the clip has no stored segments, so edited notes are never
            // replaced.
            if (Clip is { } clip && clip.VariAudioSegments.Count == 0)
                _ = LoadVariAudioAsync(clip);
        }
        Run("clip.setVariAudio", new JsonObject { ["enabled"] = enabled });
        Raise(nameof(ShowVariAudio));
        Raise(nameof(ShowHitpoints));
        Raise(nameof(PencilMode));
        Raise(nameof(VariAudioSegments));
        Raise(nameof(HasVariAudioSegments));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleVariAudio() => SetShowVariAudio(!ShowVariAudio);

    /// <summary>
    /// A null segmentId falls through VariAudioTarget to the highlighted notes, or to all notes.
    /// </summary>
    public void QuantizeVariAudioPitch(int? segmentId = null)
    {
        Run("clip.quantizePitch", VariAudioTarget(new JsonObject(), segmentId));
        Raise(nameof(VariAudioSegments));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void StraightenVariAudioPitch(double amount = 1.0, int? segmentId = null)
    {
        Run("clip.straightenPitch", VariAudioTarget(new JsonObject { ["amount"] = amount }, segmentId));
        Raise(nameof(VariAudioSegments));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ResetVariAudio(int? segmentId = null)
    {
        Run("clip.resetVariAudio", VariAudioTarget(new JsonObject(), segmentId));
        Raise(nameof(VariAudioSegments));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Passing null makes VariAudioTarget send the whole highlighted set as segmentIds.
    /// </summary>
    public void TransposeSelectedVariAudio(double semitones, bool snap = true)
    {
        // Acts on every highlighted note, so the whole selection moves together.
        if (_selectedVariAudioSegmentIds.Count == 0)
            return;
        Run("clip.transposeVariAudio",
            VariAudioTarget(new JsonObject { ["semitones"] = semitones, ["snap"] = snap }, null));
        Raise(nameof(VariAudioSegments));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool SplitVariAudioNote(int segmentId, double beat)
    {
        // Looked up in VariAudioSegments, which may be cache-detected notes. Writing them back
        // through SetVariAudioSegments stores them on the clip.
        VariAudioSegment? segment = VariAudioSegments.FirstOrDefault(s => s.Id == segmentId);
        if (segment is null)
            return false;
        // The segment was found, so the list is non-empty and Max is defined. With ids 1, 2 and 4,
        // the right half gets id 5.
        int nextId = VariAudioSegments.Max(s => s.Id) + 1;
        // Split returns null for a beat it cannot split at, and the pattern turns that into false.
        if (VariAudioEditing.Split(segment, beat, nextId, Tempo) is not var (left, right))
            return false;
        // Replaces the note in place by its two halves, keeping list order. The right half becomes
        // the sole selection.
        var updated = VariAudioSegments.SelectMany(s => s.Id == segmentId ? new[] { left, right } : new[] { s }).ToList();
        SetVariAudioSegments(updated);
        SelectedVariAudioSegmentId = right.Id;
        return true;
    }

    public bool GlueVariAudioNote(int segmentId)
    {
        // Glue pairs a note with its next neighbour by start beat, not by id. The last note has no
        // neighbour and returns false.
        List<VariAudioSegment> segments = VariAudioSegments.OrderBy(s => s.StartBeat).ToList();
        int index = segments.FindIndex(s => s.Id == segmentId);
        if (index < 0 || index + 1 >= segments.Count)
            return false;
        var glued = VariAudioEditing.Glue(segments[index], segments[index + 1], Tempo);
        int removed = segments[index + 1].Id;
        // The left note keeps its id and the right neighbour's id disappears, so the selection
        // stays on segmentId.
        var updated = segments.Where(s => s.Id != removed).Select(s => s.Id == segmentId ? glued : s).ToList();
        SetVariAudioSegments(updated);
        SelectedVariAudioSegmentId = segmentId;
        return true;
    }

    /// <summary>Removes every highlighted note (delete key over the lane).</summary>
    public void DeleteSelectedVariAudio()
    {
        if (_selectedVariAudioSegmentIds.Count == 0)
            return;
        // Filters by a copy of the ids. Setting the primary to null afterwards then clears the
        // highlighted set.
        var drop = _selectedVariAudioSegmentIds.ToHashSet();
        SetVariAudioSegments(VariAudioSegments.Where(s => !drop.Contains(s.Id)).ToList());
        SelectedVariAudioSegmentId = null;
    }

    public void VariAudioToMidi() => Run("clip.variAudioToMidi", new JsonObject());

    /// <summary>
    /// Writes through the session directly rather than a named command. Without a clip it does
    /// nothing.
    /// </summary>
    public void SetVariAudioSegments(IEnumerable<VariAudioSegment> segments)
    {
        if (Clip is not { } clip)
            return;
        Owner.Session.SetVariAudioSegments(_trackId, clip.Id, segments);
        Raise(nameof(VariAudioSegments));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool IsVariAudioDetecting => _isVariAudioDetecting;

    private async Task LoadVariAudioAsync(AudioClipModel clip)
    {
        // The flag is tested and set before the first await, so a second call from the UI thread
        // returns immediately.
        if (_isVariAudioDetecting)
            return;
        _isVariAudioDetecting = true;
        Raise(nameof(IsVariAudioDetecting));
        Changed?.Invoke(this, EventArgs.Empty);

        IReadOnlyList<VariAudioSegment> segments;
        try
        {
            segments = await Owner.Session.Samples.VariAudioSegmentsAsync(clip, Tempo);
            Dispatcher.UIThread.Post(() =>
            {
                // Detected segments are stored only if the clip is still shown and still has
                // none, so edits made during detection win. The busy flag is cleared either way,
                // so detection can start for a clip that took over meanwhile.
                if (Clip?.Id == clip.Id && clip.VariAudioSegments.Count == 0 && segments.Count > 0)
                    Owner.Session.SetVariAudioSegments(_trackId, clip.Id, segments);
                _isVariAudioDetecting = false;
                Raise(nameof(IsVariAudioDetecting));
                Raise(nameof(VariAudioSegments));
                Raise(nameof(HasVariAudioSegments));
                Changed?.Invoke(this, EventArgs.Empty);
            });
        }
        catch
        {
            // On failure only the busy flag is cleared, leaving the segments empty.
            Dispatcher.UIThread.Post(() =>
            {
                _isVariAudioDetecting = false;
                Raise(nameof(IsVariAudioDetecting));
                Changed?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    /// <summary>
    /// Sensitivity is clamped to 0..1, so 1.4 is sent as 1.0. The current grid is resent so it is
    /// preserved.
    /// </summary>
    public void SetHitpointSensitivity(double sensitivity) => Run("hitpoints.setDetection", new JsonObject
    {
        ["sensitivity"] = Math.Clamp(sensitivity, 0.0, 1.0),
        ["grid"] = HitpointGrid
    });

    /// <summary>
    /// The current sensitivity is resent. A grid of 0 means the "All" choice.
    /// </summary>
    public void SetHitpointGrid(double grid) => Run("hitpoints.setDetection", new JsonObject
    {
        ["sensitivity"] = HitpointSensitivity,
        ["grid"] = grid
    });

    /// <summary>
    /// Returns the seconds position reported by the command, or null when there is no clip or no
    /// seconds field.
    /// </summary>
    public double? AddHitpoint(double beat) =>
        Run("hitpoints.add", new JsonObject { ["beat"] = beat })?["seconds"]?.GetValue<double>();
    public double? MoveHitpoint(double seconds, double beat) => Run("hitpoints.move",
        new JsonObject { ["seconds"] = seconds, ["beat"] = beat })?["seconds"]?.GetValue<double>();
    public void RemoveHitpoint(double seconds) => Run("hitpoints.remove",
        new JsonObject { ["seconds"] = seconds });
    public void ResetHitpoints() => Run("hitpoints.reset", new JsonObject());
    public void SliceAtHitpoints() => Run("hitpoints.slice", new JsonObject());
    public void CreateWarpMarkers() => Run("hitpoints.toWarpMarkers", new JsonObject());

    /// <summary>
    /// Uses the same command as CreateWarpMarkers, adding quantize settings. A hitpoint grid of 0
    /// falls back to the editor grid: grid 0 with an editor grid of 0.5 quantizes to 0.5.
    /// </summary>
    public void QuantizeAudio(double strength = 1) =>
        Run("hitpoints.toWarpMarkers", new JsonObject
        {
            ["quantize"] = HitpointGrid > 0 ? HitpointGrid : Owner.Editor.View.EffectiveGrid,
            ["strength"] = strength
        });

    /// <summary>
    /// Note length follows the same grid fallback as QuantizeAudio.
    /// </summary>
    public void HitpointsToMidi(int pitch = 36, bool dynamicVelocity = true) => Run("hitpoints.toMidi",
        new JsonObject
        {
            ["pitch"] = pitch,
            ["dynamicVelocity"] = dynamicVelocity,
            ["noteLength"] = HitpointGrid > 0 ? HitpointGrid : Owner.Editor.View.EffectiveGrid
        });

    public void HitpointsToMarkers() => Run("hitpoints.toMarkers", new JsonObject());

    /// <summary>Redraws a contiguous span of the exported waveform LOD for a completed paint gesture.</summary>
    public void DrawWaveform(int channel, long frame, IReadOnlyList<float> values) => Run(
        "clip.drawWaveform",
        new JsonObject { ["channel"] = channel, ["frame"] = frame, ["values"] = new JsonArray(values.Select(v => (JsonNode)v).ToArray()) });

    public void RestoreOriginalAudio() => Run("clip.restoreOriginalAudio", new JsonObject());

    public bool IsSessionClip => _sessionClip;
    public double SelectionFrom => _selectionFrom;
    public double SelectionTo => _selectionTo;
    public double CursorBeat => _cursorBeat;
    /// <summary>
    /// A span of 1.0 to 1.05 beats (0.05 &lt; 0.0625) is treated as a bare cursor, not a selection.
    /// </summary>
    public bool HasSelection => SelectionTo - SelectionFrom >= MinimumLength;

    public bool CanSplit
    {
        get
        {
            // Session-view slots never split.
            if (Clip is not { } clip || _sessionClip) return false;
            // Without a selection, the cursor must leave MinimumLength on both sides. In a 4-beat
            // clip, a cursor at 3.95 leaves 0.05 and fails.
            if (!HasSelection)
                return CursorBeat >= MinimumLength &&
                    clip.Length - CursorBeat >= MinimumLength;
            // Each selection edge must lie exactly on the clip boundary or at least MinimumLength
            // inside it. A selection starting at 0.03 fails.
            bool startsSource = SelectionFrom == 0 || SelectionFrom >= MinimumLength;
            bool endsSource = SelectionTo == clip.Length ||
                clip.Length - SelectionTo >= MinimumLength;
            return startsSource && endsSource;
        }
    }

    public string SelectionInfo => HasSelection
        ? $"Selection {SelectionFrom:0.###}–{SelectionTo:0.###} beats"
        : $"Cursor {CursorBeat:0.###} beats";
    /// <summary>Clamps to the clip body and applies the arrangement grid while it is being dragged.</summary>
    public double SnapBeat(double beat, bool bypass = false) => Math.Clamp(
        bypass ? beat : Owner.Editor.View.SnapBeat(beat, false), 0.0, Clip?.Length ?? 0.0);
    public void LocateTransport(double beat) => Owner.Execute("transport.locate", new JsonObject { ["beat"] = beat });

    /// <summary>
    /// Arguments may come in either order, and the cursor follows the drag end. SelectRange(3,1)
    /// selects 1..3 with the cursor at 1. SelectRange(0,0) clears everything.
    /// </summary>
    public void SelectRange(double from, double to)
    {
        double bodyLength = Clip?.Length ?? 0;
        _selectionFrom = Math.Clamp(Math.Min(from, to), 0.0, bodyLength);
        _selectionTo = Math.Clamp(Math.Max(from, to), 0.0, bodyLength);
        _cursorBeat = Math.Clamp(to, 0.0, bodyLength);
        Raise(nameof(HasSelection)); Raise(nameof(CanSplit)); Raise(nameof(SelectionInfo));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>No selection splits at the cursor. A range nondestructively crops this clip and adds two smaller ones.</summary>
    public void Split()
    {
        if (!CanSplit || Clip is not { } clip)
            return;
        // A range is sent clip-relative. A cut is sent as an absolute beat: with the clip at start
        // 8 and the cursor at 2, the beat is 10.
        var result = HasSelection
            ? Run("clip.sliceAudioRange", new JsonObject { ["from"] = SelectionFrom, ["to"] = SelectionTo })
            : Run("clip.split", new JsonObject { ["beat"] = clip.Start + CursorBeat });
        // Selects the clip the command reports, if any, before clearing the range.
        if (result?["clipId"] is { } id)
            _owner.Session.SelectClip(_trackId, id.GetValue<ulong>());
        SelectRange(0, 0);
    }

    /// <summary>Non-destructively crops the clip to the current selection.</summary>
    public void TrimSelection()
    {
        if (!HasSelection) return;
        // Sends clip-relative beats, then clears the selection.
        Run("clip.trimAudioRange", new JsonObject { ["from"] = SelectionFrom, ["to"] = SelectionTo });
        SelectRange(0, 0);
    }

    public void SetSelectionGain(double deltaDb)
    {
        // Unlike slice and trim, range gain is sent in absolute beats, offset by clip.Start.
        if (HasSelection && Clip is { } clip)
            Run("clip.setRangeGain", new JsonObject
            {
                ["from"] = clip.Start + SelectionFrom,
                ["to"] = clip.Start + SelectionTo,
                ["db"] = deltaDb
            });
    }

    // --- Offline analysis -----------------------------------

    /// <summary>Non-blocking tuner/audio-derived summary of the clip's pitch and level.</summary>
    public string AnalysisInfo
    {
        get
        {
            // The placeholder stays until the cache holds an analysis for the file path.
            if (Clip is not { } clip || Owner.Session.Samples.Analysis(clip.FilePath) is not { } a) return "Analyzing pitch and RMS…";
            // The note is the detected MIDI note plus the clip's pitch shift, rounded: 69.3 + 2
            // gives 71. The confidence is shown as a whole percent.
            string pitch = a.MidiNote is { } note
                ? NoteModel.Name((int)Math.Round(note + clip.PitchSemitones)) + $" ({a.Confidence:P0})"
                : "Pitch unknown";
            // The displayed level is the source RMS plus clip gain.
            return $"{pitch} · {a.RmsDb + clip.GainDb:0.#} dBFS source RMS · shift {clip.PitchSemitones:+0.#;-0.#;0} st";
        }
    }

    /// <summary>
    /// Starting at -1 makes the first poll raise, unless the cache also reports -1.
    /// </summary>
    private int _analysisRevision = -1;
    /// <summary>
    /// The control timer polls this and only notifies when a cache entry has actually been added;
    /// invalidating the one selected clip must not repaint the whole Source page every tick.
    /// </summary>
    public void RefreshAnalysis()
    {
        if (_analysisRevision == Owner.Session.Samples.AnalysisRevision)
            return;
        _analysisRevision = Owner.Session.Samples.AnalysisRevision;
        Raise(nameof(AnalysisInfo));
    }

    public string Color => _color;
    public double Tempo => _tempo;
    /// <summary>Tempo automation is arrangement-timeline data, so session-view slot editing does not use it.</summary>
    public TempoMapModel? ArrangementTempoMap => Owner.SelectedSessionSlot == null
        ? Owner.Session.Project.TempoMap : null;
    public double Pitch => Clip?.PitchSemitones ?? 0;
    public bool Repitch => Clip?.Repitch ?? false;
    public bool Stretch => Clip?.Stretch ?? false;
    public bool Formant => Clip?.FormantPreserved ?? false;
    /// <summary>
    /// False without a clip, and false when VariAudio or repitch is on.
    /// </summary>
    public bool FormantSelectable => Clip is { VariAudio: false, Repitch: false };

    /// <summary>Human shortcut for the formant setting.</summary>
    public void ToggleFormant() => Run("clip.setFormant", new JsonObject { ["enabled"] = !(Clip?.Formant ?? false) });

    public bool ShowPitchEnvelope => _showPitchEnvelope;
    /// <summary>
    /// Null propagation makes the comparison false when there is no clip.
    /// </summary>
    public bool HasPitchEnvelope => Clip?.PitchEnvelope.Count > 0;
    public bool PitchEnvelopeEnabled => HasPitchEnvelope && (Clip?.PitchEnvelopeEnabled ?? false);

    /// <summary>
    /// A view-only flag, not stored on the clip. Sync can switch it on but never off.
    /// </summary>
    private bool _showPitchEnvelope;
    public void TogglePitchEnvelopeView()
    {
        _showPitchEnvelope = !_showPitchEnvelope;
        Raise(nameof(ShowPitchEnvelope));
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// PitchEnvelopeEnabled is false for an empty envelope, so toggling an empty envelope always
    /// sends true.
    /// </summary>
    public void TogglePitchEnvelopeEnabled() => Run("clip.enablePitchEnvelope", new JsonObject { ["enabled"] = !PitchEnvelopeEnabled });
    public void ClearPitchEnvelope() => Run("clip.clearPitchEnvelope", new JsonObject());
    public void SetPitchPoints(IEnumerable<ClipPitchPoint> points) => Run("clip.setPitchEnvelope", new JsonObject
    {
        ["points"] = new JsonArray(points.Select(p => (JsonNode?)new JsonObject { ["beat"] = p.Beat, ["semitones"] = p.Semitones, ["hold"] = p.Hold }).ToArray())
    });
    public void SetPitch(double semitones) => Run("clip.setPitch", new JsonObject { ["pitch"] = semitones });
    /// <summary>
    /// Resends the current pitch with only the repitch flag flipped, so the shift is kept.
    /// </summary>
    public void ToggleRepitch() => Run("clip.setPitch", new JsonObject { ["pitch"] = Pitch, ["repitch"] = !Repitch });
    public void ToggleStretch() => Run("clip.setStretch", new JsonObject { ["enabled"] = !Stretch });

    public double GainDb => Clip?.GainDb ?? 0;
    public double FadeIn => Clip?.FadeIn ?? 0;
    public double FadeOut => Clip?.FadeOut ?? 0;
    public bool Reverse => Clip?.Reverse ?? false;
    /// <summary>
    /// True only for a warped clip without stretch.
    /// </summary>
    public bool WarpMode => IsWarped && !Stretch;
    public bool IsWarped => Clip?.IsWarped ?? false;
    public bool IsBeats => Clip?.IsBeats ?? false;

    /// <summary>Beats mode needs a warped clip without VariAudio or pitch automation.</summary>
    public bool BeatsSelectable => Clip is { VariAudio: false, HasPitchAutomation: false } && IsWarped;

    public string WarpModeLabel => Clip?.WarpMode == AlsaFen.Engine.WarpMode.Beats
        ? "Beats" : "Complex";
    public string BeatsPreserveLabel => BeatsPreserveChoices.FirstOrDefault(c => Math.Abs(c.Beats - (Clip?.BeatsPreserve ?? 0)) < 0.000001).Label
        ?? $"{Clip?.BeatsPreserve:0.##} b";
    public string BeatsLoopLabel => Clip?.BeatsLoop switch
    {
        BeatsLoop.Forward => "Fwd",
        BeatsLoop.BackAndForth => "Back-Forth",
        _ => "Off"
    };
    /// <summary>
    /// Stored as 0..1 and shown as a rounded percent. A missing clip reads 100.
    /// </summary>
    public double BeatsEnvelope => Math.Round((Clip?.BeatsEnvelope ?? 1) * 100.0);
    /// <summary>
    /// Any mode other than Beats switches to "beats". Beats switches to "complex".
    /// </summary>
    public void ToggleWarpMode() => Run("clip.setWarpMode",
        new JsonObject { ["mode"] = Clip?.WarpMode == AlsaFen.Engine.WarpMode.Beats ? "complex" : "beats" });
    public void SetBeatsPreserve(double beats) => Run("clip.setBeatsOptions", new JsonObject { ["preserve"] = beats });
    /// <summary>
    /// Off and any unlisted value both send "off".
    /// </summary>
    public void SetBeatsLoop(BeatsLoop loop) => Run("clip.setBeatsOptions", new JsonObject
    {
        ["loop"] = loop switch
        {
            BeatsLoop.Forward => "forward",
            BeatsLoop.BackAndForth => "backForth",
            _ => "off"
        }
    });
    /// <summary>
    /// The percent is clamped before scaling, so 150 is sent as 1.0.
    /// </summary>
    public void SetBeatsEnvelope(double percent) => Run("clip.setBeatsOptions",
        new JsonObject { ["envelope"] = Math.Clamp(percent, 0.0, 100.0) / 100.0 });
    public void ToggleWarp() => Run("clip.setWarp", new JsonObject { ["warp"] = !(Clip?.Warp ?? false) });
    public void ConvertToSampler()
    {
        Run("clip.convertToSampler", new JsonObject());
        // Opens the device panel after conversion so the new sampler can be seen.
        _owner.ShowDevices = true;
    }
    public void SetOriginalTempo(double bpm) => Run("clip.setOriginalTempo", new JsonObject { ["bpm"] = bpm });
    public void AddWarpMarker(double beat) => Run("warp.addMarker", new JsonObject { ["beat"] = beat });
    public void MoveWarpMarker(int index, double beat) => Run("warp.moveMarker",
        new JsonObject { ["index"] = index, ["beat"] = beat });
    public void RemoveWarpMarker(int index) => Run("warp.removeMarker", new JsonObject { ["index"] = index });
    /// <summary>
    /// Falls back to the project tempo cached by Sync.
    /// </summary>
    public double OriginalTempo => Clip?.OriginalTempo is { } tempo ? tempo : Tempo;

    /// <summary>
    /// Fade limits span the clip length, or 1 with no clip.
    /// </summary>
    public double MaxFade => Clip?.Length ?? 1;

    public string FileInfo
    {
        get
        {
            if (Clip is not { } clip) return "";
            var culture = CultureInfo.InvariantCulture;
            // A sample rate of 44100 shows as "44.1 kHz". One channel is "mono" and any other
            // count is "stereo".
            string fileInfo = Owner.Session.Samples.TryGet(clip, out var info)
                ? $" · {info.Item2.Duration.ToString("0.00", culture)} s · {info.Item2.SampleRate / 1000.0:0.#} kHz · {(info.Item2.Channels == 1 ? "mono" : "stereo")}"
                : " · not loaded";
            return $"{Path.GetFileName(clip.FilePath)}{fileInfo}";
        }
    }

    public Waveform? Waveform => Clip is { } clip ? Owner.Waveforms.Get(clip) : null;

    internal void Sync(
        Project project, (ulong Track, ulong Clip)? selected, ulong? sceneId = null)
    {
        // The track comes from the selection. With a scene id, the clip is that scene's session
        // slot; otherwise it is the track's arrangement clip. Non-audio clips resolve to null.
        var track = selected is var (trackId, _) ? project.FindTrack(trackId) : null;
        var clip = sceneId is { } scene
            ? track?.SessionClips.GetValueOrDefault(scene)?.Clip
            : (selected is var (_, clipId) ? (ClipModel?)track?.FindClip(clipId) : null);
        var audio = clip as AudioClipModel;
        // The track id, session flag, colour and tempo are updated before the identity check, so
        // they refresh even when the same instance comes back.
        _trackId = selected?.Track ?? 0;
        _sessionClip = sceneId is not null;
        _color = audio?.Color ?? track?.Color ?? "#8C8C8C";
        _tempo = project.Tempo;
        // The same instance returns without raising anything.
        if (ReferenceEquals(audio, Clip))
        {
            return;
        }
        // A different instance with the same id counts as the same clip, so the selection is kept
        // and re-clamped rather than reset.
        bool changedClip = audio?.Id != Clip?.Id;
        // The pitch envelope view opens when a newly shown clip without VariAudio has envelope
        // points, or when the same clip just gained its first points.
        if (audio is { VariAudio: false, PitchEnvelope.Count: > 0 } && (changedClip || Clip?.PitchEnvelope.Count == 0))
            _showPitchEnvelope = true;
        Clip = audio;
        if (changedClip)
            SelectRange(0, 0);
        else
            SelectRange(_selectionFrom, _selectionTo);    // clamp to a shortened clip and refresh action state
        Raise(nameof(AnalysisInfo)); Raise(nameof(MaxFade)); Raise(nameof(IsWarped));
        Raise(nameof(OriginalTempo));
        Raise(nameof(HasSampleEdits));
        RaiseHitpoints();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Forwards to the owner. Disposing the returned object ends the gesture.
    /// </summary>
    public IDisposable BeginGesture(string label) => Owner.BeginGesture(label);

    public void SetGain(double db) => Run("clip.setGain", new JsonObject { ["db"] = db });

    public void SetFadeIn(double beats) => SetFades(new JsonObject { ["fadeIn"] = beats });
    public void SetFadeOut(double beats) => SetFades(new JsonObject { ["fadeOut"] = beats });

    /// <summary>Applies a shape to every selected clip when several are selected, otherwise to this one.</summary>
    private void SetFades(JsonObject args)
    {
        // With several clips selected, the owner's command is sent without track or clip ids,
        // because Run is bypassed.
        if (Owner.Session.SelectedClips.Count > 1)
            Owner.Execute("clips.setFades", args);
        else
            Run("clip.setFades", args);
    }

    public void ToggleReverse()
    {
        // With several clips or slots highlighted, reverse applies to all of them instead of this one.
        if (Owner.Session.SelectedClips.Count > 1 || Owner.SelectedSessionSlots.Count > 1)
            Owner.ToggleAudioReverse();
        else
            Run("clip.setReverse", new JsonObject { ["reverse"] = !Reverse });
    }

    /// <summary>
    /// Overwrites any trackId or clipId already in args, and returns the owner's result for callers
    /// that read fields from it.
    /// </summary>
    private JsonNode? Run(string command, JsonObject args)
    {
        if (Clip is not { } clip) return null;
        args["trackId"] = _trackId;
        args["clipId"] = clip.Id;
        return Owner.Execute(command, args);
    }
}
