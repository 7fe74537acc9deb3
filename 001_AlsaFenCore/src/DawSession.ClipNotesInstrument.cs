using System.Collections.Immutable;
using AlsaFen.Core.Modular;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Core.Music;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// The front door. Every client — desktop UI, CLI, automation — drives the DAW through this.
/// It owns the project state, applies edits to both the project and the engine, and tracks
/// dirtiness.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    public void RenameClip(ulong trackId, ulong clipId, string name)
    {
        name = name.Trim();
        if (name.Length == 0)
            throw new ArgumentException("Clip name must not be empty.");
        UpdateClip(trackId, clipId, c => c with { Name = name }, "Rename Clip");
    }

    public void SetClipColor(ulong trackId, ulong clipId, string? color)
    {
        if (color is not null && !IsHexColor(color))
            throw new ArgumentException("Color must be #RRGGBB.");
        UpdateClip(trackId, clipId, c => c with { Color = color }, "Set Clip Color");
    }

    /// <summary>Mutes a clip without deleting it.</summary>
    public void SetClipEnabled(ulong trackId, ulong clipId, bool enabled)
    {
        UpdateClip(trackId, clipId, c => c with { Enabled = enabled }, "Activate/Deactivate Clip");
    }

    /// <summary>Clears the clip selection when both ids are null; otherwise picks one clip (refreshing a MIDI track's live input when the track changes).</summary>
    public void SelectClip(ulong? trackId, ulong? clipId)
    {
        (ulong, ulong)? clip = null;
        if (trackId is { } t && clipId is { } c)
        {
            RequireClip(t, c);
            clip = (t, c);
        }
        var clips = clip is { } picked ? ImmutableList.Create(picked)
                                       : ImmutableList<(ulong trackId, ulong clipId)>.Empty;
        // Read before the reset below, because the early return has to know whether this call
        // cleared a time selection.
        var cleared = TimeSelection is not null;
        TimeSelection = null;
        // Leaving the time selection counts as a change even when the clip selection is already
        // equal, so clearing it alone still raises Changed; only a fully identical call returns
        // quietly.
        if (SelectedClip == clip && SelectedClips.SequenceEqual(clips) && !cleared) return;
        SelectedClip = clip;
        SelectedClips = clips;
        if (trackId is { } track && SelectedTrackId != track) { SelectedTrackId = track; UpdateLiveInput(); }
        RaiseChanged();
    }

    /// <summary>Adds or removes one clip from the selection, for shift-clicking several at once.</summary>
    public void ToggleClipSelection(ulong trackId, ulong clipId)
    {
        RequireClip(trackId, clipId);
        TimeSelection = null;
        var clip = (trackId, clipId);
        if (SelectedClips.Contains(clip))
        {
            SelectedClips = SelectedClips.Remove(clip);
            // Removing the focused clip moves focus to the most recently added clip still
            // selected, or to null when none remain.
            SelectedClip = SelectedClips.Count > 0 ? SelectedClips[^1] : null;
        }
        else
        {
            SelectedClips = SelectedClips.Add(clip);
            SelectedClip = clip;
            if (SelectedTrackId != trackId) { SelectedTrackId = trackId; UpdateLiveInput(); }
        }
        RaiseChanged();
    }

    /// <summary>Replaces the selection wholesale — a rubber-band sweep over everything it covered at once. An empty list clears it; a non-empty one also picks the last clip in it, refreshing a MIDI track's live input.</summary>
    public void SelectClips(IEnumerable<(ulong trackId, ulong clipId)> clips)
    {
        // Duplicates are dropped first so the last entry, which becomes the focused clip, is well
        // defined; every id is checked before anything changes, so an unknown clip leaves the
        // selection as it was.
        var list = clips.Distinct().ToImmutableList();
        foreach (var (track, clip) in list) RequireClip(track, clip);
        // An empty sweep falls back to SelectClip's clear path, which also handles the unchanged
        // case without raising Changed.
        if (list.Count == 0) { SelectClip(null, null); return; }
        TimeSelection = null;
        SelectedClips = list;
        SelectedClip = list[^1];
        if (SelectedTrackId != list[^1].trackId) { SelectedTrackId = list[^1].trackId; UpdateLiveInput(); }
        RaiseChanged();
    }

    /// <summary>Sets both fades on many audio clips at once. Every clip is checked before anything changes; one undo step covers them all.</summary>
    public void SetClipsFades(IEnumerable<(ulong trackId, ulong clipId)> clips,
        double? fadeIn, double? fadeOut)
    {
        // Null means no fade and is stored as 0 below; only non-null values must be finite.
        if (fadeIn is { } i && !double.IsFinite(i) || fadeOut is { } o && !double.IsFinite(o))
            throw new ArgumentException("Fade lengths must be numbers.");
        var picked = clips.Distinct().ToList();
        foreach (var (track, clip) in picked) RequireClip(track, clip);
        // Non-audio clips in the selection are skipped quietly; the call fails only when none of
        // them is audio.
        var audio = picked.Where(q => Project.FindTrack(q.trackId)?.FindClip(q.clipId) is AudioClipModel)
            .ToHashSet();
        if (audio.Count == 0) throw new ArgumentException("Fades need at least one audio clip.");
        // A crossfade follows from the overlap and the fades of its two clips, so the new fades
        // reshape it within the same undo step.
        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks, t => t with
            {
                Clips = MapList(t.Clips, c => audio.Contains((t.Id, c.Id)) && c is AudioClipModel a
                    ? a with { FadeIn = fadeIn ?? 0, FadeOut = fadeOut ?? 0 }
                    : c),
            }),
        }, audio.Count == 1 ? "Set Fades" : $"Set Fades ({audio.Count} Clips)");
    }

    /// <summary>Appends a note to a MIDI clip and returns its id.</summary>
    public int AddNote(ulong trackId, ulong clipId, int pitch, double start, double duration,
                       int velocity = 100, double chance = 1.0, int velocityRange = 0,
                       int channel = 0)
    {
        if (channel is < 0 or > 15) throw new ArgumentException("MIDI channel must be0..15.");
        ValidateNote(pitch, start, duration, velocity, chance, velocityRange);
        // The id is read before the update and NextNoteId moves past it; AddNotes uses the same
        // pattern, starting at NextNoteId and counting up from it.
        var id = RequireMidiClip(trackId, clipId).NextNoteId;
        UpdateMidiClip(trackId, clipId, c => c with { Notes = c.Notes.Add(new NoteModel(id, pitch, start, duration, velocity) { Channel = channel, Chance = chance, VelocityRange = velocityRange }), NextNoteId = id + 1 }, "Add Note");
        return id;
    }

    /// <summary>Adds several notes to a MIDI clip as one undo step, optionally replacing its whole content, and returns the new ids.</summary>
    public IReadOnlyList<int> AddNotes(ulong trackId, ulong clipId, IReadOnlyList<TextNote> notes,
                                        bool replace = false)
    {
        foreach (var n in notes)
            ValidateNote(n.Pitch, n.Start, n.Duration, n.Velocity, n.Chance, 0);
        // Ids are NextNoteId, NextNoteId+1, and so on in input order; with NextNoteId 12 and three
        // notes the returned ids are 12, 13, 14. Every note is validated first, so one bad note
        // adds none of them.
        var first = RequireMidiClip(trackId, clipId).NextNoteId;
        UpdateMidiClip(trackId, clipId, c => c with
        {
            Notes = (replace ? c.Notes.Clear() : c.Notes).AddRange(
                notes.Select((n, i) => new NoteModel(first + i, n.Pitch, n.Start, n.Duration,
                    n.Velocity) { Chance = n.Chance })),
            NextNoteId = first + notes.Count,
        }, "Add Notes");
        return Enumerable.Range(first, notes.Count).ToArray();
    }

    public void RemoveNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds)
    {
        // Ids that aren't in the clip are ignored; an empty set still goes through UpdateMidiClip.
        var ids = noteIds.ToHashSet();
        UpdateMidiClip(trackId, clipId,
            c => c with { Notes = c.Notes.RemoveAll(n => ids.Contains(n.Id)) }, "Delete Notes");
    }

    /// <summary>Replaces the notes with matching ids.</summary>
    public void UpdateNotes(ulong trackId, ulong clipId, IEnumerable<NoteModel> changed, string label = "Edit Notes")
    {
        // ToDictionary throws on a duplicate id, so two edits of one note are refused before
        // anything is validated or applied.
        var byId = changed.ToDictionary(n => n.Id);
        foreach (var n in byId.Values)
        {
            if (n.Channel is < 0 or > 15) throw new ArgumentException("MIDI channel must be0..15.");
            ValidateNote(n.Pitch, n.Start, n.Duration, n.Velocity, n.Chance, n.VelocityRange);
        }
        // Notes keep their position in the list; ids that aren't in the clip change nothing.
        UpdateMidiClip(trackId, clipId,
            c => c with { Notes = c.Notes.Select(n => byId.GetValueOrDefault(n.Id, n)).ToImmutableList() }, label);
    }

    public void MoveNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, double deltaBeats, int deltaPitch)
    {
        var notes = SelectNotes(trackId, clipId, noteIds);
        // Only pitch range and a negative start are checked, so any note that would leave them
        // stops the whole move.
        if (notes.Any(n => !NoteModel.IsValidPitch(n.Pitch + deltaPitch) || n.Start + deltaBeats < 0))
            throw new ArgumentException("Notes would move outside the clip or the MIDI pitch range.");
        UpdateNotes(trackId, clipId, notes.Select(n => n with
        {
            Start = n.Start + deltaBeats, Pitch = n.Pitch + deltaPitch,
        }), "Move Notes");
    }

    /// <summary>Changes note length without allowing a zero-length note.</summary>
    public void ResizeNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, double deltaDuration)
    {
        UpdateNotes(trackId, clipId, SelectNotes(trackId, clipId, noteIds)
            .Select(n => n with { Duration = Math.Max(0.0078125, n.Duration + deltaDuration) }), "Resize Notes");
    }

    public void SetNoteVelocity(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, int velocity)
    {
        UpdateNotes(trackId, clipId, SelectNotes(trackId, clipId, noteIds)
            .Select(n => n with { Velocity = Math.Clamp(velocity, 1, 127) }), "Set Velocity");
    }

    /// <summary>Sets the note's native MIDI 2.0 velocity (0..65535), deriving the 7-bit value
    /// from it.</summary>
    public void SetNoteVelocity16(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, int velocity16)
    {
        if (velocity16 is < 0 or > 65535) throw new ArgumentException("MIDI2 velocity must be 0..65535.");
        UpdateNotes(trackId, clipId, SelectNotes(trackId, clipId, noteIds).Select(n => n with
        {
            Velocity = Midi2.Velocity7(velocity16),
            Velocity16 = velocity16,
        }), "Set Velocity");
    }

    /// <summary>One expression dimension's breakpoints on a note, time measured from its own start;
    /// empty clears the dimension.</summary>
    public void SetNoteExpression(ulong trackId, ulong clipId, int noteId, NoteExpressionKind kind,
        IEnumerable<ExpressionPoint> points, string label = "Edit Note Expression")
    {
        // A single id returns at most one note, so an unknown id gives null and throws here.
        var note = SelectNotes(trackId, clipId, [noteId]).SingleOrDefault()
            ?? throw new ArgumentException("Unknown note.");
        // A null points argument acts like an empty list and clears the dimension.
        var list = (points ?? []).ToList();
        if (list.Any(p => !double.IsFinite(p.Time) || p.Time < 0 || !double.IsFinite(p.Value)
            || p.Value < NoteExpression.Min(kind) || p.Value > NoteExpression.Max(kind)))
            throw new ArgumentException(kind == NoteExpressionKind.Pitch
                ? "Pitch expression points need time >= 0 and -48..48 semitones."
                : "Expression points need time >= 0 and values 0..1.");
        var expression = (note.Expression ?? NoteExpression.Empty).With(kind, list);
        // When clearing the last dimension leaves nothing, Expression is stored as null rather
        // than as an empty object.
        UpdateNotes(trackId, clipId, [note with { Expression = expression.IsEmpty ? null : expression }], label);
    }

    /// <summary>Sets the scheduling chance of notes.</summary>
    public void SetNoteChance(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, double chance)
    {
        // The other arguments are fixed values that pass, so that only chance is checked;
        // SetNoteVelocityRange below uses the same call for range.
        ValidateNote(60, 0, 1, 100, chance, 0);
        UpdateNotes(trackId, clipId, SelectNotes(trackId, clipId, noteIds)
            .Select(n => n with { Chance = chance }), "Set Note Chance");
    }

    /// <summary>Sets the notes' own random velocity spread.</summary>
    public void SetNoteVelocityRange(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, int range)
    {
        ValidateNote(60, 0, 1, 100, 1, range);
        UpdateNotes(trackId, clipId, SelectNotes(trackId, clipId, noteIds)
            .Select(n => n with { VelocityRange = range }), "Set Note Velocity Range");
    }

    /// <summary>Shifts notes by a number of semitones without moving them in time.</summary>
    public void TransposeNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, int semitones)
        => MoveNotes(trackId, clipId, noteIds, 0, semitones);

    /// <summary>Steps every selected note <paramref name="steps"/> steps along the key's pitch classes
    /// (see <see cref="MusicalScale.Step"/>). Nothing moves unless every note stays in range.</summary>
    public void TransposeNotesInScale(ulong trackId, ulong clipId,
        IReadOnlyCollection<int> noteIds, int steps)
    {
        // Every step is worked out before any note changes, so a null pitch from Step stops the
        // whole batch.
        var moves = SelectNotes(trackId, clipId, noteIds).ToList()
            .Select(n => (note: n, pitch: MusicalScale.Step(n.Pitch, steps, Project.RootNote, Project.Scale))).ToList();
        if (moves.Any(m => m.pitch is null))
            throw new ArgumentException("The notes would move outside the MIDI note range.");
        UpdateNotes(trackId, clipId,
            moves.Select(m => m.note with { Pitch = m.pitch!.Value }), "Transpose in Scale");
    }

    /// <summary>Moves note starts toward the nearest <paramref name="grid"/>-beat multiple by
    /// <paramref name="strength"/> (0..1), never before the clip start.</summary>
    public void QuantizeNotes(
        ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, double grid, double strength = 1.0)
    {
        if (!double.IsFinite(grid) || grid <= 0)
            throw new ArgumentException("Quantize grid must be > 0.");
        strength = Math.Clamp(strength, 0, 1);
        UpdateNotes(trackId, clipId, SelectNotes(trackId, clipId, noteIds).Select(n =>
        {
            // Example: start 1.3, grid 0.5 and strength 0.5 round to 1.5 and move halfway, to 1.4.
            var start = Math.Round(n.Start / grid) * grid;
            // A note that rounds to a negative grid point stops at 0 and doesn't go before the
            // clip start.
            return n with { Start = Math.Max(0, n.Start + (start - n.Start) * strength) };
        }), "Quantize");
    }

    /// <summary>Scales the selected notes' timing around their earliest start — the stretch (above 1)
    /// and compression (below 1) tools. Only starts and durations scale: every note keeps its pitch,
    /// velocity and chance, so this is pure rhythm.</summary>
    public void ScaleNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, double factor)
    {
        if (!double.IsFinite(factor) || factor <= 0)
            throw new ArgumentException("Scale factor must be > 0.");
        var notes = SelectNotes(trackId, clipId, noteIds);
        if (notes.Count == 0) return;
        // The earliest note stays in place. Example: starts 2 and 3 with factor 2 become 2 and 4.
        var origin = notes.Min(n => n.Start);
        UpdateNotes(trackId, clipId, notes.Select(n => n with
        {
            Start = origin + (n.Start - origin) * factor,
            Duration = Math.Max(0.0078125, n.Duration * factor),
        }), factor > 1 ? "Stretch Notes" : "Compress Notes");
    }

    /// <summary>Replaces a MIDI track's instrument; a null type clears it.</summary>
    public void SetInstrument(ulong trackId, string? type, string? name = null, bool isolated = false)
    {
        if (isolated && (type is null || !DeviceTypes.IsPlugin(type)))
            throw new ArgumentException("Only external instruments can run in a separate process.");
        var track = RequireMidiTrack(trackId);
        // With a parallel instrument rack there is no single instrument to replace, so only
        // clearing it is allowed here.
        if (type is not null && track.Racks.Any(r => r.IsParallel && r.IsInstrument))
            throw new ArgumentException(
                "Choose an instrument rack branch to replace its instrument.");
        // Validate a built-in against the catalog; plugins are checked when they load.
        if (type is not null)
        {
            var builtIn = DeviceTypes.FindBuiltIn(type);
            if (builtIn is not { Category: DeviceCategory.Instrument } && !DeviceTypes.IsPlugin(type))
                throw new ArgumentException($"Unknown instrument type '{type}'.");
        }
        // This comes after validation, so an unknown type still throws even when it matches the
        // current one.
        if (track.Instrument?.Type == type) return; // no-op: skip the history entry and engine churn
        // Capture the track's plugin states before its instrument changes.
        CapturePluginStates(t => t.Id == trackId, false, false);
        var instrument = type is null ? null : AlsaFen.Core.Model.StrataKey.Follow(new InstrumentModel(type, ImmutableDictionary<string, double>.Empty, null) {
            Name = DeviceTypes.IsPlugin(type) ? name : null,
            Isolated = isolated,
            // A fresh modular rack starts from its blueprint, the same path a loaded one takes —
            // otherwise declared parameters exist on the patch but not on the model.
            State = ModularCatalog.IsModular(type) ? ModularCatalog.DefaultPatch(type).ToState() : null,
        }, Project);
        // The project from before the swap goes to ChangeDevices together with the
        // missing-instrument check.
        var priorProject = Project;
        ChangeDevices(
            () => UpdateTrack(trackId, t => (t with
            {
                Instrument = instrument,
                // An automation lane targeting an instrument param can't survive a swap — the
                // new instrument may not even have that param.
                Automation = t.Automation.RemoveAll(l =>
                    l.Target.Kind == AutomationKind.DeviceParam && l.Target.Id == 0ul),
            }), "Set Instrument"),
            () => _sync.IsInstrumentMissing(trackId),
            priorProject);
        // Runs after ChangeDevices so that the isolated instrument already exists when it is
        // polled.
        if (isolated) PollIsolatedDevices();
    }

    /// <summary>
    /// Sets a named parameter on the instrument using the device editor id —
    /// see <see cref="EngineSync.Parameters"/> for the per-type vocabulary.
    /// Values are clamped to the declared range; for non-continuous params they're rounded.
    /// </summary>
    public void SetInstrumentParam(ulong trackId, string paramId, double value)
    {
        var instrument = RequireInstrument(trackId);
        if (DeviceTypes.IsPlugin(instrument.Type))
        {
            // Plugins skip the built-in parameter table, so they get no clamping or rounding here.
            SetDeviceParam(trackId, 0ul, paramId, value);
            return;
        }
        var info = EngineSync.Parameters(instrument.Type).FirstOrDefault(p => p.Id == paramId)
            ?? throw new ArgumentException($"Instrument '{instrument.Type}' has no parameter '{paramId}'.");
        // This runs after the lookup, so an unknown id is reported ahead of a bad value.
        if (!double.IsFinite(value)) throw new ArgumentException("Parameter value must be a number.");
        value = Math.Clamp(value, info.Min, info.Max);
        if (info.Kind != DeviceParamKind.Float)
            value = Math.Round(value);
        // Both calls get the final clamped and rounded value, not the value passed in.
        NoteParameterUse(trackId, 0ul, instrument.Type, info, value);
        TouchAutomated(trackId, AutomationTarget.Device(0ul, paramId), value);
        UpdateTrack(trackId, t => t with
        {
            Instrument = t.Instrument with { Params = t.Instrument.Params.SetItem(paramId, value) },
        }, $"Set {info.Name}");
    }

    /// <summary>Current value of a named instrument parameter —
    /// the stored one, otherwise the default.</summary>
    public double GetInstrumentParam(ulong trackId, string paramId)
    {
        var instrument = RequireInstrument(trackId);
        if (DeviceTypes.IsPlugin(instrument.Type))
            return GetDeviceParam(trackId, 0ul, paramId);
        var info = EngineSync.Parameters(instrument.Type).FirstOrDefault(p => p.Id == paramId)
            ?? throw new ArgumentException($"Instrument '{instrument.Type}' has no parameter '{paramId}'.");
        return instrument.Param(paramId) ?? info.DefaultValue;
    }
}
