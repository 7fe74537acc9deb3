using System.Collections.Immutable;
using System.Text.Json.Nodes;
using AlsaFen;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.ViewModels;

/// <summary>Editor-only MIDI state for the selected or opened clip.</summary>
public sealed class ClipEditorViewModel : ObservableObject
{
    private readonly MainViewModel _owner;
    private MidiClipModel? _clip;
    private ulong _trackId;
    private readonly HashSet<int> _selection = [];
    private string _color = "#8C8C8C";
    private object? _harmony;
    private bool _inSession;
    private ulong? _sceneId;
    private object? _ghostTracks;
    private IReadOnlyList<GhostNote>? _ghosts;
    private ulong? _ghostTrackId;
    private string? _ghostSelection;
    private double _playhead = -1;

    /// <summary>Piano-roll / drum-grid view state of the editor; a newly opened clip is shown
    /// through it so its axes fit that clip.</summary>
    public AlsaFen.App.Controls.PianoRollState View { get; } = new();

    /// <summary>Fires when the clip or selection changes; the editor redraws and its inspector refreshes.</summary>
    public event EventHandler? Changed;

    public ClipEditorViewModel(MainViewModel owner) => _owner = owner;

    /// <summary>The shown clip — a real one, or a composite when more than one clip is being
    /// edited together.</summary>
    public MidiClipModel? Clip
    {
        get => _clip;
        private set
        {
            // Dependent properties and dial values are raised only when the clip reference
            // actually changes.
            if (!Set(ref _clip, value)) return;
            Raise(nameof(HasClip));
            Raise(nameof(IsPattern));
            RaiseNoteSelection();
        }
    }

    public bool HasClip => Clip is not null;

    /// <summary>True when the shown clip is a drum pattern, edited as a grid of instrument rows
    /// (Bitwig's pattern editor) rather than a piano roll. Only ever a real, non-group clip.</summary>
    public bool IsPattern => !IsGroup && Clip?.Pattern is not null;

    /// <summary>The session's structural generation — pattern row and cell commands carry it as
    /// undo context so an undo rolled back by history can't then be applied blind.</summary>
    public long ProjectGeneration => _owner.Session.ProjectGeneration;

    /// <summary>Run a pattern command addressed to the shown clip on its track.</summary>
    public void PatternCommand(string command, JsonObject? args = null)
    {
        if (!IsPattern || Clip is not { } clip) return;
        (args ??= new())["trackId"] = TrackId;
        args["clipId"] = clip.Id;
        _owner.Execute(command, args);
    }

    /// <summary>The track's instrument itself, for its real drum pad names.</summary>
    public InstrumentModel? PatternInstrument => _owner.Session.Project.FindTrack(_trackId)?.Instrument;

    /// <summary>A row's label as the grid shows it — the instrument's pad name unless the player
    /// already named the row themselves.</summary>
    public string PatternRowLabel(PatternRow row) =>
        (!row.CustomName ? PatternInstrument?.PadSoundName(row.Pitch) : null) ?? row.Name;

    /// <summary>Average attack velocity of the selected notes (or all notes when nothing is selected).</summary>
    public double SelectionVelocity => (Clip is not { } clip ? 100 :
        clip.Notes.Where(n => Selection.Count == 0 || Selection.Contains(n.Id))
            .Select(n => n.PreciseVelocity).DefaultIfEmpty(100).Average());

    /// <summary>Set every selected note's attack velocity (the whole clip when nothing is selected),
    /// undoable as one edit.</summary>
    public void SetSelectionVelocity(double velocity)
    {
        if (Clip is not { } clip) return;
        // Velocity is kept between 1 and just under 128, so the fractional precise value never
        // rounds up to 128.
        UpdateNotes(clip.Notes.Where(n => Selection.Count == 0 || Selection.Contains(n.Id))
            .Select(n => n.WithPreciseVelocity(Math.Clamp(velocity, 1, 127.998))),
            "Set Note Velocity");
    }

    /// <summary>The single selected note, for the inspector's per-note MIDI expressions.</summary>
    public NoteModel? ExpressionNote => IsGroup || Clip is not { } clip || Selection.Count != 1 ? null
        : clip.FindNote(Selection.First());

    public void SetNoteExpression(
        int noteId,
        NoteExpressionKind kind,
        IEnumerable<AlsaFen.Core.ExpressionPoint> points)
    {
        if (IsGroup || Clip is not { } clip) return;
        try
        {
            _owner.Session.SetNoteExpression(_trackId, clip.Id, noteId, kind, points, "Edit Note Expression");
        }
        catch (ArgumentException ex)
        {
            _owner.InfoText = ex.Message;
        }
    }

    /// <summary>Average play chance (0–100 %) of the selected notes (the whole clip when nothing is
    /// selected).</summary>
    public double SelectionChance => TargetNotes().Select(n => n.Chance * 100).DefaultIfEmpty(100).Average();

    /// <summary>
    /// Average random velocity range of the target notes, 0 when there are none.
    /// </summary>
    public double SelectionVelocityRange => TargetNotes().Select(n => n.VelocityRange).DefaultIfEmpty(0).Average();

    /// <summary>Set every selected note's play chance, as a percentage.</summary>
    public void SetSelectionChance(double percent) =>
        UpdateNotes(TargetNotes().Select(n => n with { Chance = Math.Clamp(percent / 100, 0, 1) }),
            "Set Note Chance");

    /// <summary>Set every selected note's random velocity range, in steps (0–126).</summary>
    public void SetSelectionVelocityRange(double range) =>
        UpdateNotes(TargetNotes().Select(n => n with { VelocityRange = (int)Math.Clamp(Math.Round(range), 0, 126) }),
            "Set Note Velocity Range");

    /// <summary>Notify the dials so they re-read after an external edit (undo/redo, a click).</summary>
    private void RaiseNoteSelection()
    {
        Raise(nameof(SelectionVelocity));
        Raise(nameof(SelectionChance));
        Raise(nameof(SelectionVelocityRange));
    }

    /// <summary>Track of the shown clip. Several clips can be shown at once.</summary>
    public ulong TrackId => _trackId;

    /// <summary>Clip colour shown in the editor header.</summary>
    public string Color => _color;

    /// <summary>Every selected note's id across the shown clips — unique because group notes get
    /// their own view ids.</summary>
    public IReadOnlySet<int> Selection => _selection;

    /// <summary>Where the playing transport sits in the shown clip — -1 when idle.</summary>
    public double Playhead
    {
        get => _playhead;
        set { if (Set(ref _playhead, value)) Changed?.Invoke(this, EventArgs.Empty); }
    }

    internal void Sync(Project project, (ulong TrackId, ulong ClipId)? selected, ulong? sceneId = null)
    {
        // Group editing takes priority: when SyncMany has already built or kept a composite, the
        // single-clip path below must not overwrite it.
        if (SyncMany(project, selected, sceneId)) return;
        var track = selected is { } value ? project.FindTrack(value.TrackId) : null;
        var session = sceneId is { } scene
            ? track?.SessionClips.GetValueOrDefault(scene)?.Clip
            : selected is { } c
                ? track?.FindClip(c.ClipId)
                : null;
        var clip = session as MidiClipModel;
        // The track is compared as well as the clip id, because the same clip id on another track
        // is a different clip; selected is non-null whenever clip is.
        var differentClip = clip?.Id != Clip?.Id || (clip is not null && selected!.Value.TrackId != _trackId);
        var harmony = (project.ScaleMode, project.RootNote, project.Scale, project.Chords, sceneId);
        // The tuple holds scale, root, chords and scene, so any change in them is caught by one
        // value comparison; it is stored boxed in _harmony.
        var harmonyChanged = !harmony.Equals(_harmony);
        _harmony = harmony;
        _inSession = sceneId is not null;
        _sceneId = sceneId;
        // Project.Tracks is compared by reference: a new list means some track changed, so ghost
        // notes drawn from other clips may be stale.
        var ghostSource = ShowGhosts && !ReferenceEquals(project.Tracks, _ghostTracks);
        _ghostTracks = project.Tracks;
        // The same clip instance needs no reset; only cached ghosts are dropped when the harmony
        // or the source tracks changed.
        if (ReferenceEquals(clip, Clip) && !differentClip)
        {
            if ((harmonyChanged || ghostSource) && _ghosts is not null)
            {
                _ghosts = null;
                Changed?.Invoke(this, EventArgs.Empty);
            }
            return;
        }
        _ghosts = null;
        _trackId = selected?.TrackId ?? 0;
        // The colour falls back from the clip to its track, then to the default grey.
        _color = clip?.Color ?? track?.Color ?? "#8C8C8C";
        Clip = clip;
        // Opening a different clip clears the selection and refits the view. A new instance of the
        // same clip keeps the selection, minus any ids whose notes are gone.
        if (differentClip)
        {
            _selection.Clear();
            if (clip is not null) View.ShowClip(clip);
        }
        else if (clip is not null)
        {
            _selection.RemoveWhere(id => clip.FindNote(id) is null);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Select(IEnumerable<int> ids, bool add = false)
    {
        if (!add) _selection.Clear();
        foreach (var id in ids) _selection.Add(id);
        RaiseNoteSelection();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleSelection(int id)
    {
        var remove = _selection.Contains(id);
        foreach (var related in RelatedNoteIds(id))
            if (remove) _selection.Remove(related);
            else _selection.Add(related);
        RaiseNoteSelection();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ClearSelection()
    {
        if (_selection.Count == 0) return;
        _selection.Clear();
        RaiseNoteSelection();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Select every note in the clip.</summary>
    public void SelectAll()
    {
        if (Clip is { } clip) Select(clip.Notes.Select(n => n.Id));
    }

    /// <summary>The note ids the backend should edit/remove, or <c>null</c> = every note.</summary>
    private JsonArray? TargetIds() =>
        _selection.Count == 0 ? null : new JsonArray(_selection.Select(i => (JsonNode)i).ToArray());

    public IDisposable BeginGesture(string label) => _owner.BeginGesture(label);

    public int? AddNote(int pitch, double start, double duration, int velocity = 100)
    {
        if (IsGroup) return AddNoteMany(pitch, start, duration, velocity);
        if (Clip is not { } clip) return null;
        var noteId = _owner.Execute("note.add", new JsonObject
        {
            ["trackId"] = _trackId,
            ["clipId"] = clip.Id,
            ["pitch"] = pitch,
            ["start"] = start,
            ["duration"] = duration,
            ["velocity"] = velocity,
        })?["noteId"]?.GetValue<int>();
        // A newly added note replaces the selection, so a follow-up drag or nudge acts on it.
        if (noteId is { } id) Select([id]);
        return noteId;
    }

    public void UpdateNotes(IEnumerable<NoteModel> notes, string label)
    {
        if (IsGroup)
        {
            UpdateMany(notes, label);
            return;
        }
        if (Clip is not { } clip) return;
        try { _owner.Session.UpdateNotes(_trackId, clip.Id, notes, label); }
        catch (ArgumentException ex) { _owner.InfoText = ex.Message; }
    }

    public void DeleteSelected()
    {
        if (IsGroup)
        {
            DeleteMany();
            return;
        }
        // With nothing selected, delete does nothing, unlike the other edits, which treat an empty
        // selection as the whole clip.
        if (Clip is not { } clip || _selection.Count == 0) return;
        _owner.Execute("note.remove", new JsonObject
        {
            ["trackId"] = _trackId,
            ["clipId"] = clip.Id,
            ["noteIds"] = TargetIds(),
        });
    }

    /// <summary>Shift the selection (or the whole clip) by a number of semitones.</summary>
    public void Transpose(int semitones) => Run("note.transpose", "semitones", semitones, requireSelection: true);

    /// <summary>One step of the transpose buttons: a semitone, the scale degree under
    /// project-scale snapping, or an octave. Scale-degree steps apply to a single clip only.</summary>
    public void TransposeStep(int direction, bool octave)
    {
        // Stepping by scale degree needs a single clip and a 12-degree project scale; in every
        // other case the step falls back to a plain semitone or an octave.
        if (!octave && !IsGroup && ProjectScale is { })
            Run("note.transposeInScale", "steps", direction, requireSelection: true);
        else Transpose(octave ? 12 * direction : direction);
    }

    /// <summary>The project scale to step along: set only when the project snaps to its scale and
    /// the tuning has 12 degrees.</summary>
    public (int Root, MusicalScaleKind Scale)? ProjectScale =>
        _owner.Session.Project is { ScaleMode: true } project && _owner.Session.TuningDegrees == 12
            ? (project.RootNote, project.Scale)
            : null;

    /// <summary>Tuned key components for project-scale rows, or null where every row is a semitone.</summary>
    public IReadOnlyList<TunedKey>? TunedKeys =>
        _owner.Session.ProjectTuning is not null ? _owner.Session.TunedKeys : null;

    public int TuningDegrees => _owner.Session.TuningDegrees;

    public bool PrefersFlats => KeyPrefersFlats(_owner.Session.Project.RootNote, _owner.Session.Project.Scale);

    /// <summary>
    /// Whether a key is written with flats: its relative major (the root moved by the mode's
    /// offset) is F, Bb, Eb, Ab, Db or Gb.
    /// </summary>
    static bool KeyPrefersFlats(int root, MusicalScaleKind scale)
    {
        int offset = scale switch
        {
            MusicalScaleKind.Minor or MusicalScaleKind.MinorPentatonic or MusicalScaleKind.Blues
                or MusicalScaleKind.HarmonicMinor or MusicalScaleKind.MelodicMinor => 3,
            MusicalScaleKind.Dorian => -2,
            MusicalScaleKind.Phrygian => -4,
            MusicalScaleKind.Lydian => -5,
            MusicalScaleKind.Mixolydian => -7,
            MusicalScaleKind.Locrian => 1,
            _ => 0,
        };
        int major = (((root + offset) % 12) + 12) % 12;
        return major is 5 or 10 or 3 or 8 or 1 or 6;
    }

    /// <summary>A pitch snapped into the project scale; unchanged when no project scale applies.</summary>
    public int SnapPitch(int pitch) =>
        ProjectScale is var (root, scale) ? MusicalScale.Snap(pitch, root, scale) : pitch;

    /// <summary>The project's chord track laid out over the clip — one (start, end, chord) per
    /// chord the clip overlaps, offset to the clip's own beat zero. A piano-roll clip only: in a
    /// session-view clip editor, or a multi-clip group, this is empty and the ribbon is simply
    /// never drawn.</summary>
    public IReadOnlyList<(double Start, double End, ChordModel Chord)> ChordsInClip()
    {
        if (_inSession || IsGroup || Clip is not { } clip || _owner.Session.Project.Chords.Count == 0)
            return [];
        // A chord is kept when it overlaps the clip's beat range, and its times are moved into
        // clip-local beats; for example, a chord at 6–10 over a clip starting at 4 becomes 2–6.
        return [.. _owner.Session.Project.Chords
            .Where(c => c.End > clip.Start && c.Start < clip.Start + clip.Length)
            .Select(c => (Start: c.Start - clip.Start, End: c.End - clip.Start, Chord: c))];
    }

    public void MoveSelected(double deltaBeats) => Run("note.move", "deltaBeats", deltaBeats, requireSelection: true);

    public void Quantize() => Run("note.quantize", "grid", View.EffectiveGrid);

    public void Scale(double factor) => Run("note.scale", "factor", factor);

    public void DuplicateSelected()
    {
        if (IsGroup)
        {
            DuplicateMany();
            return;
        }
        if (Clip is not { } clip || _selection.Count == 0) return;
        // Only selected notes are copied, and the early return guarantees at least one, so Max and
        // Min below never run on an empty list.
        var originals = clip.Notes.Where(n => _selection.Contains(n.Id)).ToList();
        var span = originals.Max(n => n.End) - originals.Min(n => n.Start);
        var ids = new List<int>();
        // All copies form one undo step. Each copy is shifted by the span of the selection, so the
        // duplicate starts where the selection ends; for example, notes from beat 2 to beat 5 are
        // copied to start at beat 5.
        using (BeginGesture("Duplicate Notes"))
            foreach (var note in originals)
            {
                var created = _owner.Execute("note.add", new JsonObject
                {
                    ["trackId"] = _trackId,
                    ["clipId"] = clip.Id,
                    ["pitch"] = note.Pitch,
                    ["start"] = note.Start + span,
                    ["duration"] = note.Duration,
                    ["velocity"] = note.Velocity,
                    ["chance"] = note.Chance,
                    ["velocityRange"] = note.VelocityRange,
                })?["noteId"]?.GetValue<int>();
                if (created is { } id) ids.Add(id);
            }
        Select(ids);
    }

    /// <summary>Preview a pitch through the instrument without recording.</summary>
    public void Audition(int pitch, bool on)
    {
        if (NoteModel.IsValidPitch(pitch))
            _owner.Execute(on ? "midi.noteOn" : "midi.noteOff",
                on ? new JsonObject { ["pitch"] = pitch, ["velocity"] = 100 } : new JsonObject { ["pitch"] = pitch });
    }

    private void Run(string command, string name, double value, bool requireSelection = false)
    {
        if (IsGroup)
        {
            RunMany(command, value, requireSelection);
            return;
        }
        // When a selection is required and none exists, nothing runs; otherwise an empty selection
        // sends no noteIds, meaning every note.
        if (Clip is not { } clip || requireSelection && _selection.Count == 0) return;
        var args = new JsonObject { ["trackId"] = _trackId, ["clipId"] = clip.Id, [name] = value };
        if (TargetIds() is { } ids) args["noteIds"] = ids;
        _owner.Execute(command, args);
    }

    public bool ShowGhosts => _owner.Settings.GhostNotes;

    public GhostSource GhostSource => _owner.Settings.GhostNotesSource switch
    {
        "selected" => GhostSource.Selected,
        "track" => GhostSource.Track,
        _ => GhostSource.AllMidi,
    };

    public ulong? GhostTrackId => _ghostTrackId;

    public void SetGhosts(bool? enabled = null, GhostSource? source = null, ulong? trackId = null)
    {
        if (enabled is { } enabled_) _owner.Settings.GhostNotes = enabled_;
        if (source is { } source_) _owner.Settings.GhostNotesSource = source_ switch
        {
            GhostSource.Selected => "selected",
            GhostSource.Track => "track",
            _ => "all",
        };
        if (trackId is { } trackId_) _ghostTrackId = trackId_;
        _owner.SaveSettings();
        _ghosts = null;
        Raise(nameof(ShowGhosts));
        Raise(nameof(GhostSource));
        Raise(nameof(GhostTrackId));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void InvalidateGhosts()
    {
        // Only the "selected tracks" source depends on the track selection. The joined id string
        // acts as a cheap key, so a repeated notification with the same selection does not
        // rebuild.
        if (!ShowGhosts || GhostSource != GhostSource.Selected) return;
        var now = string.Join(',', _owner.SelectedTrackIds);
        if (now == _ghostSelection) return;
        _ghostSelection = now;
        _ghosts = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<GhostNote> Ghosts => _ghosts ??= BuildGhosts();

    private IReadOnlyList<GhostNote> BuildGhosts()
    {
        // Ghost notes are never built for a group, because its composite already holds every
        // edited clip.
        if (!ShowGhosts || IsGroup || Clip is not { } clip) return [];
        var project = _owner.Session.Project;
        var selected = GhostSource == GhostSource.Selected ? _owner.SelectedTrackIds.ToHashSet() : null;
        var result = new List<GhostNote>();
        foreach (var track in project.Tracks.Where(t => t.Type == TrackType.Midi
            && (GhostSource switch
            {
                GhostSource.Selected => selected!.Contains(t.Id) || t.Id == _trackId,
                GhostSource.Track => t.Id == _ghostTrackId,
                _ => true,
            })))
        {
            if (_sceneId is { } sceneId)
            {
                // The edited track's own scene slot is the shown clip itself, so it is left out.
                if (track.Id == _trackId) continue;
                // Sources of zero length are skipped, since tiling with a zero step would never
                // finish.
                if (track.SessionClips.GetValueOrDefault(sceneId)?.Clip is not MidiClipModel source || source.Length <= 0)
                    continue;
                var color = source.Color ?? track.Color;
                // In a session scene a shorter source clip is tiled across the edited clip's
                // length; for example, a 1-beat source under a 4-beat clip repeats at offsets 0,
                // 1, 2 and 3, and each ghost is cut at the clip end.
                for (var offset = 0d; offset < clip.Length; offset += source.Length)
                    foreach (var (noteStart, noteLength, note) in source.AudibleNoteModels())
                    {
                        var start = noteStart - source.Start + offset;
                        if (start >= clip.Length) continue;
                        result.Add(new GhostNote(track.Id, source.Id, sceneId, start,
                            Math.Min(noteLength, clip.Length - start), note.Pitch, color));
                    }
                continue;
            }
            // In arrangement mode every other MIDI clip on the chosen tracks is used; the only
            // clip excluded is the shown one, matched on both clip id and track.
            foreach (var source in track.Clips.OfType<MidiClipModel>().Where(c => c.Id != clip.Id || track.Id != _trackId))
            {
                if (source.End <= clip.Start || source.Start >= clip.End) continue;
                var color = source.Color ?? track.Color;
                foreach (var (start, length, note) in source.AudibleNoteModels())
                {
                    // Ghost starts are relative to the shown clip's start; notes that end at or
                    // before 0 or begin after the clip length lie outside it and are skipped.
                    var localStart = start - clip.Start;
                    if (localStart + length <= 0 || localStart >= clip.Length) continue;
                    result.Add(new GhostNote(track.Id, source.Id, null, localStart, length, note.Pitch, color));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// LastOrDefault picks the ghost added last where ghosts overlap at the same beat and pitch.
    /// </summary>
    public GhostNote? GhostAt(double beat, int pitch) =>
        Ghosts.LastOrDefault(g => g.Pitch == pitch && beat >= g.Start && beat < g.Start + g.Duration);

    /// <summary>Open/select the actual ghost clip in the editor and track list.</summary>
    public void JumpToGhost(GhostNote ghost)
    {
        if (ghost.SceneId is { } scene) _owner.SelectSessionSlot(ghost.TrackId, scene);
        else _owner.Session.SelectClip(ghost.TrackId, ghost.ClipId);
    }

    /// <summary>The mapped time range Magic Wand is previewing, in clip beats. Non-null while a
    /// drag is in flight; <see cref="WandPreview"/> holds the notes that would be written, and
    /// <see cref="CommitWand"/>/<see cref="CancelWand"/> resolve it.</summary>
    public (double Start, double End)? WandSpan { get; private set; }
    public string? WandSummary { get; private set; }

    public void PreviewWand(double start, double end, bool regenerate)
    {
        if (Clip is not { } clip || IsGroup) return;
        (start, end) = (Math.Max(0, Math.Min(start, end)), Math.Max(start, end));
        WandSpan = (start, end);
        // A span under a 64th of a beat is treated as a click: the preview is emptied and nothing
        // is generated, while WandSpan stays set.
        if (end - start < 1.0 / 64)
        {
            WandPreview = [];
            WandSummary = null;
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }
        try
        {
            // Regenerating asks for the next variation's seed; otherwise the first one is shown.
            _wandPreviewSeed = regenerate
                ? MagicWandSeeds.Next(_owner.Session, _trackId, clip.Id, start, end, _wandSeed + 1,
                    _owner.WandBoldness)
                : 1;
            ShowWandPreview(clip.Id, start, end);
        }
        catch (ArgumentException ex)
        {
            WandPreview = [];
            WandSummary = null;
            _wandPending = null;
            _owner.InfoText = ex.Message;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Generate and show one area's ideas in one backend call, reusing one preview seed
    /// between calls so its regeneration never shuffles the area, and noting when the result is
    /// provisional while an AI idea is being written.</summary>
    private void ShowWandPreview(ulong clipId, double start, double end)
    {
        var group = _owner.Session.PreviewMagicWandGroup([(_trackId, clipId, start, end)],
            _wandPreviewSeed, _owner.WandBoldness);
        WandPreview = group.Notes[0];
        WandSummary = group.Analyses[0].Describe();
        // The engine name is shown only when it is something other than the rule engine.
        var engine = group.Engines.Count > 0 && group.Engines[0] != "Rules" ? $" — {group.Engines[0]}" : "";
        _wandPending = group.AiPending;
        _owner.InfoText = $"Magic Wand: {WandSummary}{engine}. "
            + (group.AiPending is null
                ? (group.AiNote is { } note ? note + " " : "") + "Release to write; Shift-drag again for another variation."
                : "AI is writing…");
        if (group.AiPending is { } ai)
        {
            var seed = _wandPreviewSeed;
            // The result arrives while the drag may still be in flight — show it only if the
            // span, seed and clip are still the ones this preview was made for.
            _owner.WhenWandReady(ai, () =>
            {
                var span = WandSpan;
                // The AI result is applied only if the span, seed and clip are still the ones this
                // callback captured; a newer drag or a regenerated preview makes it a no-op.
                if (span is not { } s || s != (start, end) || _wandPreviewSeed != seed || Clip?.Id != clipId) return;
                try { ShowWandPreview(clipId, start, end); }
                catch (ArgumentException) { return; }
                Changed?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    public void CommitWand()
    {
        var span = WandSpan;
        // Span, seed and pending task are captured before CancelWand clears them, because the
        // write uses these values afterwards.
        var seed = _wandPreviewSeed;
        var pending = _wandPending;
        // CancelWand always runs first, so the preview is gone even when nothing ends up written.
        CancelWand(); // clears the preview either way; the history records the notes themselves
        if (IsGroup) { _owner.InfoText = "Magic Wand works on one clip at a time."; return; }
        if (span is not { } s || Clip is not { } clip || s.End - s.Start < 1.0 / 64) return;
        // The analysing call may still be running; wait for it instead of blocking the UI
        // thread — once completed, the write goes through inline.
        if (pending is { IsCompleted: false })
        {
            _owner.WhenWandReady(pending, () =>
            {
                // Only still-wanted work gets written.
                if (Clip?.Id == clip.Id) WriteWand(clip.Id, s, seed);
            });
            return;
        }
        WriteWand(clip.Id, s, seed);
    }

    private void WriteWand(ulong clipId, (double Start, double End) span, int seed)
    {
        if (_owner.Execute("clip.magicWand", new JsonObject
        {
            ["trackId"] = _trackId,
            ["clipId"] = clipId,
            ["start"] = span.Start,
            ["end"] = span.End,
            ["seed"] = seed,
            ["strength"] = _owner.WandBoldness,
        }) is { } result && result["noteIds"] is JsonArray ids)
        {
            // Only a regenerated seed, above 1, becomes the base for the next variation; a plain
            // first preview leaves the sequence where it was.
            if (seed > 1) _wandSeed = seed;
            // The written notes become the selection; the ids are taken as non-null ints from the
            // backend reply.
            Select(ids.Select(i => i!.GetValue<int>()));
        }
    }

    /// <summary>Drop the live preview without writing anything — Escape, or starting again.</summary>
    public void CancelWand()
    {
        if (WandSpan is null && WandPreview.Count == 0) return;
        WandSpan = null;
        WandPreview = [];
        WandSummary = null;
        _wandPending = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<GeneratedNote> WandPreview { get; private set; } = [];

    /// <summary>The analysing AI call a still-settling preview is waiting on, or null once nothing
    /// is pending (or the preview has been dropped) — the commit waits it out rather than writing
    /// a regenerated-mid-preview idea.</summary>
    private Task? _wandPending;

    /// <summary>
    /// _wandSeed is the last committed variation; regenerating asks for seeds after it.
    /// _wandPreviewSeed is the seed currently shown.
    /// </summary>
    private int _wandSeed = 1;
    private int _wandPreviewSeed = 1;

    // --- Group editing --------------------------------------------------------------------------

    MidiEditScope _scope = MidiEditScope.SelectedClips;
    List<Source> _sources = [];
    readonly Dictionary<NoteKey, int> _viewIds = new();
    readonly Dictionary<int, NoteKey> _noteKeys = new();
    int _nextViewId = 1;
    bool _composite;

    public MidiEditScope Scope
    {
        get => _scope;
        set
        {
            if (!Set(ref _scope, value)) return;
            _owner.RefreshTrackList();
        }
    }

    MusicalScaleKind _scale;
    int _scaleRoot;

    public MusicalScaleKind ScaleKind { get => _scale; set { if (Set(ref _scale, value)) Changed?.Invoke(this, EventArgs.Empty); } }
    public int ScaleRoot { get => _scaleRoot; private set => Set(ref _scaleRoot, value); }
    public bool IsGroup => _composite;
    public int TargetCount => _sources.Count;
    public string ScopeSummary => TargetCount == 1 ? "1 clip" : $"{TargetCount} clips";
    public string ScaleSummary => $"{NoteModel.Name(ScaleRoot + 60).TrimEnd('3')} {ScaleKind}";

    public string NoteColor(int viewId) => _composite && _noteKeys.TryGetValue(viewId, out var key)
        ? _sources.FirstOrDefault(s => s.TrackId == key.TrackId && s.Clip.Id == key.ClipId)?.Clip.Color
          ?? _owner.Session.Project.FindTrack(key.TrackId)?.Color ?? Color
        : Color;

    public IEnumerable<int> RelatedNoteIds(int id)
    {
        // In a group, notes with the same pitch and start, within 1e-9 of a beat, from different
        // clips count as one, so toggling one toggles them all together.
        if (!IsGroup || Clip?.FindNote(id) is not { } note) return [id];
        return Clip.Notes.Where(n => n.Pitch == note.Pitch && Math.Abs(n.Start - note.Start) < 1e-9)
            .Select(n => n.Id);
    }

    private bool SyncMany(Project project, (ulong TrackId, ulong ClipId)? selected, ulong? sceneId)
    {
        var previous = _sources;
        List<Source> next = [];
        if (selected is { } value && project.FindTrack(value.TrackId) is { } selectedTrack)
        {
            var selectedClip = sceneId is { } selectedScene
                ? selectedTrack.SessionClips.GetValueOrDefault(selectedScene)?.Clip
                : selectedTrack.FindClip(value.ClipId);
            if (selectedClip is MidiClipModel { Pattern: not null } sceneClip)
            {
                // A pattern is its own editing world (a drum lane); the sibling piano clips don't
                // belong in its edit set.
                next.Add(new Source(selectedTrack.Id, sceneClip));
            }
            else if (Scope is MidiEditScope.TrackClips)
            {
                IEnumerable<ClipModel> trackClips = sceneId is null ? selectedTrack.Clips
                    : selectedTrack.SessionClips.Values.Select(s => s.Clip);
                next.AddRange(trackClips.OfType<MidiClipModel>().Select(c => new Source(selectedTrack.Id, c)));
            }
            else if (Scope is MidiEditScope.SelectedClips && sceneId is null)
            {
                next.AddRange(_owner.Session.SelectedClips
                    .Select(k => project.FindTrack(k.Track)?.FindClip(k.Clip) is MidiClipModel c
                        ? new Source(k.Track, c)
                        : null)
                    .OfType<Source>());
            }
            else if (Scope is MidiEditScope.SelectedClips)
            {
                next.AddRange(_owner.SelectedSessionSlots
                    .Select(k => _owner.Session.SessionClip(k.Track, k.Scene)?.Clip is MidiClipModel c
                        ? new Source(k.Track, c)
                        : null)
                    .OfType<Source>());
            }
            else if (sceneId is { } scene)
            {
                if (selectedTrack.SessionClips.GetValueOrDefault(scene)?.Clip is MidiClipModel c)
                    next.Add(new Source(selectedTrack.Id, c));
            }
            else if (selectedTrack.FindClip(value.ClipId) is MidiClipModel clip)
            {
                next.Add(new Source(selectedTrack.Id, clip));
            }
        }

        // The source set is compared by (track, clip) id in order; any change in membership or
        // order counts as a new set and later forces the view ids to be rebuilt.
        var changedSources = !previous.Select(s => (s.TrackId, s.Clip.Id)).SequenceEqual(next.Select(s => (s.TrackId, s.Clip.Id)));
        // Ordinary editing constantly creates new immutable clip objects while the source set
        // stays the same; only a changed set rebuilds the view ids and resets the axes.
        var sourcesChanged = changedSources
            || !previous.Zip(next).All(pair => ReferenceEquals(pair.First.Clip, pair.Second.Clip));
        // An unchanged group returns true so Sync leaves the composite alone; a single-clip set
        // falls through and is synced like a plain clip.
        if (!sourcesChanged && IsGroup)
            return true;

        _sources = next;
        // With zero or one source there is no composite: returning false hands the clip back to
        // Sync's single-clip path, and a selection of view ids is dropped since view ids mean
        // nothing there.
        if (next.Count <= 1)
        {
            if (IsGroup) _selection.Clear();
            _composite = false;
            Raise(nameof(IsGroup));
            Raise(nameof(TargetCount));
            Raise(nameof(ScopeSummary));
            return false;
        }

        // The view-id maps are only reset when membership changes or a group is first formed, so
        // selected notes keep their ids across ordinary edits.
        var rebuild = changedSources || !_composite;
        _composite = true;
        if (rebuild)
        {
            _selection.Clear();
            _viewIds.Clear();
            _noteKeys.Clear();
            _nextViewId = 1;
        }
        var notes = ImmutableList.CreateBuilder<NoteModel>();
        foreach (var source in next)
            foreach (var note in source.Clip.Notes)
            {
                var key = new NoteKey(source.TrackId, source.Clip.Id, note.Id);
                // A view id is handed out once per (track, clip, note) and reused afterwards,
                // which keeps group note ids unique across clips whose own note ids collide, such
                // as note 1 in two clips.
                if (!_viewIds.TryGetValue(key, out var viewId))
                {
                    viewId = _nextViewId++;
                    _viewIds[key] = viewId;
                    _noteKeys[viewId] = key;
                }
                // The composite's notes carry view ids rather than clip ids; EditJson and
                // DeleteMany map them back through _noteKeys before anything reaches the backend.
                notes.Add(note with { Id = viewId });
            }
        // The clip the user selected anchors track, colour and timing of the composite; if it is
        // not among the sources, the first source is used instead.
        var editable = next.FirstOrDefault(s => (s.TrackId, s.Clip.Id) == selected) ?? next[0];
        _trackId = editable.TrackId;
        _color = editable.Clip.Color ?? project.FindTrack(editable.TrackId)!.Color;
        // The composite drops the pattern so IsPattern stays false for a group, and takes the
        // longest source length so every clip's notes fit on the axis; for example, lengths of 4
        // and 8 give 8.
        Clip = editable.Clip with
        {
            Pattern = null,
            Name = $"{next.Count} MIDI clips",
            Length = next.Max(s => s.Clip.Length),
            Notes = notes.ToImmutable(),
        };
        // Notes deleted by the last edit lose their selection, while the surviving view ids stay
        // selected.
        _selection.RemoveWhere(id => Clip.FindNote(id) is null);
        if (rebuild) View.ShowClip(Clip); // a new target set resets the axes
        Raise(nameof(IsGroup));
        Raise(nameof(TargetCount));
        Raise(nameof(ScopeSummary));
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private JsonObject EditJson(NoteModel note)
    {
        var key = _noteKeys[note.Id];
        return new()
        {
            ["trackId"] = key.TrackId,
            ["clipId"] = key.ClipId,
            ["noteId"] = key.NoteId,
            ["pitch"] = note.Pitch,
            ["start"] = note.Start,
            ["duration"] = note.Duration,
            ["velocity"] = note.Velocity,
            ["chance"] = note.Chance,
            ["velocityRange"] = note.VelocityRange,
        };
    }

    private void UpdateMany(IEnumerable<NoteModel> notes, string label)
    {
        // Notes with no view-id mapping are dropped, and the rest are sent in a single
        // note.editMany call inside one gesture so the edit undoes as one step.
        var edits = notes.Where(n => _noteKeys.ContainsKey(n.Id)).Select(n => EditJson(n)).ToArray();
        using var _ = BeginGesture(label);
        _owner.Execute("note.editMany", new JsonObject { ["edits"] = new JsonArray([.. edits]) });
    }

    private NoteModel[] TargetNotes(bool requireSelection = false) =>
        Clip is { } clip && (!requireSelection || _selection.Count > 0)
            ? [.. clip.Notes.Where(n => _selection.Count == 0 || _selection.Contains(n.Id))]
            : [];

    public void RetuneGroup(int pitch)
    {
        if (!IsGroup || !NoteModel.IsValidPitch(pitch)) return;
        var targets = TargetNotes();
        if (targets.Length == 0) return;
        var referenceNote = targets.OrderBy(n => n.Start).ThenBy(n => n.Pitch).First();
        var delta = pitch - referenceNote.Pitch;
        // The whole group is rejected if any note would leave the valid pitch range, so the clips
        // never end up partly retuned.
        if (targets.Any(n => !NoteModel.IsValidPitch(n.Pitch + delta)))
        {
            _owner.InfoText = "The group would move outside the MIDI note range.";
            return;
        }
        // The root is the target pitch's pitch class; for example, 62 gives 2. Shifted notes are
        // then snapped into the group's chosen scale.
        ScaleRoot = pitch % 12;
        Raise(nameof(ScaleSummary));
        UpdateMany(targets.Select(n => n with { Pitch = MusicalScale.Snap(n.Pitch + delta, ScaleRoot, ScaleKind) }),
            "Retune MIDI Clips");
    }

    private void RunMany(string command, double value, bool requireSelection)
    {
        var targets = TargetNotes(requireSelection);
        if (targets.Length == 0) return;
        // Scaling stretches around the earliest target note, so that note stays put. Durations
        // never drop below 1/128 beat and quantized starts never go below 0.
        var origin = targets.Min(n => n.Start);
        UpdateMany(command switch
        {
            "note.transpose" => targets.Select(n => n with { Pitch = n.Pitch + (int)value }),
            "note.move" => targets.Select(n => n with { Start = n.Start + value }),
            "note.quantize" => targets.Select(n => n with { Start = Math.Max(0, Math.Round(n.Start / value) * value) }),
            "note.scale" => targets.Select(n => n with { Start = origin + (n.Start - origin) * value, Duration = Math.Max(1.0 / 128, n.Duration * value) }),
            _ => targets.AsEnumerable(),
        }, _owner.Commands.Find(command)?.Title ?? "Edit Notes");
    }

    private int? AddNoteMany(int pitch, double start, double duration, int velocity)
    {
        List<int> viewIds = [];
        using (BeginGesture("Add Notes in Clips"))
            foreach (var source in _sources.ToArray())
            {
                if (_owner.Execute("note.add", new JsonObject
                {
                    ["trackId"] = source.TrackId,
                    ["clipId"] = source.Clip.Id,
                    ["pitch"] = pitch,
                    ["start"] = start,
                    ["duration"] = duration,
                    ["velocity"] = velocity,
                })?["noteId"]?.GetValue<int>() is { } noteId
                    && _viewIds.TryGetValue(new NoteKey(source.TrackId, source.Clip.Id, noteId), out var viewId))
                    viewIds.Add(viewId);
            }
        Select(viewIds);
        return viewIds.Count > 0 ? viewIds[0] : null;
    }

    private void DeleteMany()
    {
        // Selected view ids are mapped back to clip-local note ids and grouped by clip, so each
        // clip receives a single note.remove call.
        var groups = _selection.Where(_noteKeys.ContainsKey).Select(id => _noteKeys[id])
            .GroupBy(k => (k.TrackId, k.ClipId)).Select(g => (g.Key, g.Select(k => k.NoteId).ToArray())).ToArray();
        using var _ = BeginGesture("Delete Notes in Clips");
        foreach (var group in groups)
            _owner.Execute("note.remove", new JsonObject
            {
                ["trackId"] = group.Key.TrackId,
                ["clipId"] = group.Key.ClipId,
                ["noteIds"] = new JsonArray([.. group.Item2.Select(id => (JsonNode)id)]),
            });
    }

    private void DuplicateMany()
    {
        var originals = TargetNotes(requireSelection: true);
        if (originals.Length == 0) return;
        var span = originals.Max(n => n.End) - originals.Min(n => n.Start);
        // _noteKeys is read before any add, because adding notes can rebuild the maps.
        var selections = originals.Select(n => (Note: n, Key: _noteKeys[n.Id])).ToArray();
        List<int> viewIds = [];
        using (BeginGesture("Duplicate Notes in Clips"))
            foreach (var (note, key) in selections)
                if (_owner.Execute("note.add", new JsonObject
                    {
                        ["trackId"] = key.TrackId, ["clipId"] = key.ClipId,
                        ["pitch"] = note.Pitch, ["start"] = note.Start + span,
                        ["duration"] = note.Duration, ["velocity"] = note.Velocity,
                        ["chance"] = note.Chance, ["velocityRange"] = note.VelocityRange,
                    })?["noteId"]?.GetValue<int>() is { } noteId
                    && _viewIds.TryGetValue(new NoteKey(key.TrackId, key.ClipId, noteId), out var viewId))
                    viewIds.Add(viewId);
        Select(viewIds);
    }

    private readonly record struct NoteKey(ulong TrackId, ulong ClipId, int NoteId);

    private sealed record Source(ulong TrackId, MidiClipModel Clip);
}
