using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using AlsaFen.Core.Model;
using AlsaFen.Engine;


namespace AlsaFen.Core;

/// <summary>
/// High-level facade over the engine + document model.
/// Assumes a single driver thread (CLI, demo, or UI).
/// </summary>
public sealed partial class DawSession : IDisposable
{
    void SetMatchEq(
        ulong trackId,
        ulong deviceId,
        MatchEqState state,
        string label)
    {
        var device = MatchEqDevice(trackId, deviceId);
        var bytes = state.ToState();
        // Identical state bytes skip the update so re-applying a state makes no undo step.
        if (device.State is { } current && current.SequenceEqual(bytes))
            return;
        UpdateDevices(trackId, d => MapList(d, x => x.Id == deviceId
            ? x with { State = bytes }
            : x), label);
    }

    string SidechainLabel(ulong trackId, ulong deviceId)
    {
        var name = MatchEqDevice(trackId, deviceId).Sidechain?.SourceTrackId is { } source
            ? Project.FindTrack(source)?.Name
            : null;
        // A missing, deleted or blank-named source track falls back to the label "Sidechain".
        return string.IsNullOrWhiteSpace(name) ? "Sidechain" : name;
    }

    private DeviceModel MatchEqDevice(ulong trackId, ulong deviceId)
    {
        var device = RequireDevice(trackId, deviceId);
        return IsMatchEq(device.Type)
            ? device
            : throw new ArgumentException(
                $"“{device.Name}” is not a Match EQ.");
    }

    Func<TrackModel, TrackRole> MatrixRoles(Project project)
    {
        var roles = new Dictionary<ulong, TrackRole>();
        // Roles are cached for each track id for the life of the returned delegate. Every matrix
        // edit in one call therefore sees the roles computed at the first lookup.
        return t => roles.TryGetValue(t.Id, out var role) ? role
            : roles[t.Id] = ArrangeRole(project.FindTrack(t.Id) ?? t).Role;
    }

    /// <summary>Stored map plus one pure recomputation: the cards' true upper bound.</summary>
    public ArrangementMatrixData ArrangementMatrix()
    {
        var project = Project;
        return AlsaFen.Core.ArrangementMatrix.Compute(project, MatrixRoles(project), SectionEnergy(false));
    }

    /// <summary>Sets one cell as one undoable edit.</summary>
    public bool SetLayer(ulong trackId, ulong markerId, bool on)
    {
        if (_recordingActive || _slotRecording is not null)
            throw new ArgumentException(
                "Stop recording before changing the arrangement.");
        var project = Project;
        var next = ArrangementLayers.SetLayer(project, trackId, markerId, on,
            MatrixRoles(project));
        // The same instance means the cell already held that value; returning false avoids an
        // empty undo step.
        if (ReferenceEquals(next, project)) return false;
        Update(_ => next, SetLayerLabel);
        return true;
    }

    /// <summary>
    /// Applies a batch of cells — key-hold paint — as ONE undoable edit: one snapshot,
    /// one engine copy, one broadcast (Update's contract), not one per hovered cell.
    /// Each report, paired with the edit that produced it, feeds warnings and a reveal.
    /// </summary>
    public (int Changed, IReadOnlyList<(MatrixEdit Edit, string Report)>) SetLayers(
        IReadOnlyList<MatrixEdit> edits)
    {
        if (_recordingActive || _slotRecording is not null)
            throw new ArgumentException(
                "Stop recording before changing the arrangement.");
        var project = Project;
        var roles = MatrixRoles(project);
        var reports = new List<(MatrixEdit, string)>();
        var changed = 0;
        foreach (var edit in edits)
        {
            // Edits are applied one at a time so an unchanged result, returned as the same
            // reference, is not counted. The reports build up across the whole batch.
            var next = AlsaFen.Core.ArrangementMatrix.Apply(project, [edit], roles, reports);
            if (ReferenceEquals(next, project)) continue;
            changed++;
            project = next;
        }
        // Nothing is committed when no edit changed the project, so an empty or no-op batch leaves
        // no undo step.
        if (changed > 0) Update(_ => project, SetLayersLabel);
        return (changed, reports);
    }

    /// <summary>The per-section energy the matrix would settle to, WITHOUT committing:
    /// the measured before-vector a proposal's warning is compared against (the
    /// same pure engine the recomputation runs, the edits replayed).</summary>
    public IReadOnlyList<SectionEnergy> MatrixPreview(IReadOnlyList<MatrixEdit> edits)
    {
        var project = Project;
        var roles = MatrixRoles(project);
        return ArrangementEnergy.Compute(
            AlsaFen.Core.ArrangementMatrix.Apply(project, edits, roles, null), roles, null);
    }
    /// <summary>
    /// The capture window is 32 bars, measured in beats back from the latest capture clock.
    /// </summary>
    double MidiCaptureCutoff => _midiCaptureClock - 32 * Project.TimeSignature.BeatsPerBar;
    IReadOnlyList<ulong> MidiCaptureTargets(ulong? trackId = null)
    {
        // An explicit track must be a MIDI track. Without one, armed MIDI tracks win, then a
        // selected MIDI track; otherwise the target list is empty.
        if (trackId is { } id) { RequireMidiTrack(id); return [id]; }
        var armed = Project.Tracks.Where(t => t.Type == TrackType.Midi && t.Arm).Select(t => t.Id).ToArray();
        if (armed.Length > 0) return armed;
        return SelectedTrackId is { } selected && Project.FindTrack(selected)?.Type == TrackType.Midi ? [selected] : [];
    }
    public bool HasCapturedMidi => _midiCapture.HasNotes(MidiCaptureTargets().ToArray());
    public int CapturedMidiNoteCount => _midiCapture.Snapshot(MidiCaptureTargets().ToArray(), _midiCaptureClock, MidiCaptureCutoff, _midiCaptureSeconds).Count;
    public int CapturedMidiMessageCount => _midiCapture.Messages(MidiCaptureTargets().ToArray(), MidiCaptureCutoff, _midiCaptureClock).Count;
    /// <summary>Drains the host's capture ring. Poll this before reading counts.</summary>
    public void PollCapturedMidi()
    {
        var read = _engine.ReadCapturedMidi();
        // Max keeps the clocks from ever going backwards if a read reports an older time.
        _midiCaptureClock = Math.Max(_midiCaptureClock, read.Clock);
        _midiCaptureSeconds = Math.Max(_midiCaptureSeconds, read.Seconds);
        // A dropped event leaves gaps in the history, so the whole buffer is discarded rather than
        // capturing partial notes.
        if (read.Dropped > 0)
        {
            _midiCapture.Clear();
            Warning?.Invoke(this, $"Capture MIDI input overflow ({read.Dropped} events); incomplete history discarded.");
            return;
        }
        foreach (var captured in read.Events)
        {
            // Events from before the last ClearCapturedMidi have an older generation and are
            // dropped. This keeps a clear from being undone by events already in the ring.
            if (captured.Generation != _midiCaptureGeneration) continue;
            if (Project.FindTrack(captured.TrackId)?.Type != TrackType.Midi) continue;
            _midiCapture.Feed(captured);
        }
        if (_midiCapture.Overflowed)
        {
            _midiCapture.Clear();
            Warning?.Invoke(this, "Capture MIDI expression history overflow; incomplete history discarded.");
            return;
        }
        // Only the last 32 bars before the capture clock are kept, and only for tracks that are
        // still MIDI tracks.
        _midiCapture.Trim(MidiCaptureCutoff, Project.Tracks.Where(t => t.Type == TrackType.Midi).Select(t => t.Id).ToHashSet());
    }
    /// <summary>Advances the capture epoch before any asynchronous clear receipt.</summary>
    public void ClearCapturedMidi()
    {
        // The new generation is taken from the engine before the local clear. Events still in the
        // ring with the old generation are then ignored on the next poll.
        _midiCaptureGeneration = _engine.ClearCapturedMidi();
        _midiCapture.Clear();
    }
    public (int Notes, double? Tempo, double Confidence, bool CanApply) AnalyzeCapturedMidi(ulong? trackId = null)
    {
        PollCapturedMidi();
        var analysis = MidiCaptureAnalysis.Analyze(_midiCapture.Snapshot(MidiCaptureTargets(trackId).ToArray(), _midiCaptureClock, MidiCaptureCutoff, _midiCaptureSeconds), Project.Tempo, Project.TimeSignature.BeatsPerBar);
        return (analysis.Notes.Count, analysis.Tempo, analysis.Confidence, CanApplyCapturedTempo(analysis.Tempo));
    }
    bool CanApplyCapturedTempo(double? tempo) => tempo is not null
        && !_engine.GetTransportState().Playing
        && !Project.TempoMap.Enabled
        && Project.TempoMap.Points.Count == 0
        && Project.Tracks.All(t => t.Clips.Count == 0
            && t.SessionClips.Count == 0
            && t.TakeLanes.Count == 0
            && t.Automation.Count == 0)
        && Project.Master.Automation.Count == 0
        && !_recordingActive
        && !_engine.GetTransportState().Recording;
    /// <summary>Commits the current global straight-time MIDI capture epoch as one undoable operation.</summary>
    public MidiCaptureResult CaptureMidi(ulong? trackId = null, bool sessionView = false, ulong? sceneId = null, bool lastPhrase = false, bool detectTempo = false)
    {
        // Tempo detection needs phrase analysis, so asking for a tempo also narrows the capture to
        // the last phrase.
        lastPhrase |= detectTempo;
        PollCapturedMidi();
        if (_recordingActive || _engine.GetTransportState().Recording)
            throw new ArgumentException("Stop recording before capturing MIDI.");
        var targets = MidiCaptureTargets(trackId);
        var notes = _midiCapture.Snapshot(targets.ToArray(), _midiCaptureClock, MidiCaptureCutoff, _midiCaptureSeconds);
        if (notes.Count == 0) throw new ArgumentException("No recent played MIDI notes on the selected or armed tracks.");
        MidiCaptureAnalysis.Result? analysis = null;
        if (lastPhrase || detectTempo)
        {
            analysis = MidiCaptureAnalysis.Analyze(notes, Project.Tempo, Project.TimeSignature.BeatsPerBar);
            if (lastPhrase) notes = analysis.Notes;
            if (notes.Count == 0) throw new ArgumentException("No recent MIDI phrase begins within the capture history.");
        }
        var detectedTempo = detectTempo ? analysis?.Tempo : null;
        var canTempo = CanApplyCapturedTempo(detectedTempo);
        // The detected tempo is used only when nothing in the project depends on the current
        // tempo; otherwise the project tempo stays and CanApply reports false.
        var tempo = canTempo ? detectedTempo!.Value : Project.Tempo;
        // Seconds-based placement is used only for a last-phrase capture whose notes have all
        // ended outside transport playback; a note played during playback keeps beat placement.
        var useSeconds = lastPhrase && notes.All(n => !n.Playing);
        var clockNote = notes[0];
        var bar = Project.TimeSignature.BeatsPerBar;
        var intoSession = sessionView || sceneId is not null;
        // The capture clock counts beats at the session's tempo, and a last phrase's seconds turn
        // into those beats at it. A clip at a detected tempo scales the beats by the ratio of the
        // two tempos; otherwise the clip keeps the clock's beats.
        var sessionTempo = Project.TempoMap.BpmAt(_engine.GetTransportState().Beat, Project.Tempo);
        var beatScale = tempo / Project.Tempo;
        // The clip starts on the bar that contains the first note's song beat, clamped at zero.
        // With 4 beats per bar and a song beat of 9.5, floor(9.5 / 4) * 4 = 8.
        var at = Math.Max(0, Math.Floor(
            (clockNote.Playing ? clockNote.SongBeat : _engine.GetTransportState().Beat) / bar) * bar);
        // For a note played during playback, its capture start is moved back by its offset into
        // the bar. This keeps the note at the same place relative to the bar start inside the
        // clip.
        var origin = clockNote.Start - (clockNote.Playing
            ? Math.Max(0, clockNote.SongBeat - at) : 0);
        var secondsOrigin = notes.Min(n => n.StartSeconds);
        var messages = _midiCapture.Messages(targets.ToArray(),
            notes.Min(n => n.Start), _midiCaptureClock);
        // The length, from the clip start on the capture clock (origin) to the last note end, rounds
        // up to whole bars and is never shorter than MinLength. The 1e-9 stops an end that lands
        // exactly on a bar, give or take rounding error, from adding a bar. With origin = 8, last
        // end = 16.0000000001 and 4 beats per bar, the length is 8.
        var length = Math.Max(Math.Ceiling((notes.Max(n => n.End) - origin) * beatScale / bar - 1e-9) * bar, ClipModel.MinLength);
        var populated = targets.Where(id => notes.Any(n => n.TrackId == id)).ToArray();
        var scenes = Project.Scenes; var nextScene = Project.NextSceneId;
        if (intoSession)
        {
            if (sceneId is { } requested)
            {
                RequireScene(requested);
                if (populated.Any(trackId => RequireTrack(trackId).SessionClips.ContainsKey(requested)))
                    throw new ArgumentException("Capture MIDI requires empty Session slots.");
            }
            else
            {
                sceneId = scenes.FirstOrDefault(s => populated.All(trackId => !RequireTrack(trackId).SessionClips.ContainsKey(s.Id)))?.Id;
                if (sceneId is null)
                {
                    // No existing scene has empty slots on every populated track, so a new scene
                    // gets the next scene id. It is added to the project in the same Update as the
                    // clips.
                    sceneId = nextScene++;
                    scenes = scenes.Add(new(sceneId.Value, NextSceneName()));
                }
            }
            // Session clips always start at zero; the arrangement bar position is only meaningful
            // for the timeline.
            at = 0;
        }
        else while (true)
        {
            // The convenience arrangement target is a shared bar range. Never
            // write beginning at the clock bar over a target's existing clip;
            // probe the whole candidate and push to the next bar if needed.
            var occupied = Project.Tracks
                .Where(t => populated.Contains(t.Id))
                .SelectMany(t => t.Clips)
                .Where(c => c.End > at && c.Start < at + length)
                .ToArray();
            if (occupied.Length == 0) break;
            // When a clip is in the way, the start jumps to the bar after the latest overlapping
            // clip end; the length, measured on the capture clock, stays. The loop stops once the
            // bar range is free on every populated track.
            at = Math.Ceiling(occupied.Max(c => c.End) / bar - 1e-9) * bar;
        }
        var nextClip = Project.NextClipId;
        var clips = new Dictionary<ulong, MidiClipModel>();
        foreach (var id in populated)
        {
            var clipNotes = notes.Where(n => n.TrackId == id)
                .Select((n, i) => new NoteModel(
                    StableNoteId(n.TrackId, sceneId, n.Pitch, Math.Max(0, n.Channel), i),
                    n.Pitch, (useSeconds
                        ? (n.StartSeconds - secondsOrigin) * sessionTempo / 60
                        : n.Start - origin) *
                    beatScale, (n.End - n.Start) * beatScale,
                    n.Velocity) { Channel = n.Channel, Velocity16 = n.Velocity16,
                        Expression = CapturedExpression(n, ((n.KeyEnd ?? n.End) - n.Start) * beatScale) })
                .ToImmutableList();
            clips[id] = new MidiClipModel(nextClip++, Project.FindTrack(id)!.Name + " Capture",
                at, length, clipNotes, clipNotes.Count + 1)
                { Messages = MidiClipMessages.Normalize(messages.Where(e => e.TrackId == id)
                    // Messages run on the capture clock like the notes; the stream state from before the
                    // first note sits at the clip start.
                    .Select(e => (Beat: Math.Max(0, (useSeconds ? (e.Seconds - secondsOrigin) * sessionTempo / 60 : e.Clock - origin) * beatScale), Event: e))
                    .Select(m => m.Event.Kind == MidiEventKind.Midi1
                        ? new MidiClipMessage(m.Beat, m.Event.Status, m.Event.Data1, m.Event.Data2)
                        : MidiClipMessage.HiRes(m.Beat, m.Event.Status, m.Event.Data1, m.Event.Value32))) };
        }
        // The applied tempo, scene creation, clip ids and clip placement are committed in a single
        // Update, so undo removes the whole capture at once.
        Update(p => p with { Tempo = tempo, Scenes = scenes, NextSceneId = nextScene, NextClipId = nextClip, Tracks = MapTracks(p.Tracks, track =>
            intoSession ? clips.TryGetValue(track.Id, out var session) ? track with { SessionClips = track.SessionClips.SetItem(sceneId!.Value, new SessionClipModel(session)) } : track
            : clips.TryGetValue(track.Id, out var arranged) ? track with { Clips = track.Clips.Add(arranged) } : track) }, "Capture MIDI");
        var created = clips.Select(kv => (kv.Key, kv.Value.Id)).ToArray();
        // Clips are selected only for an arrangement capture; a session capture always has a scene
        // id.
        if (sceneId is null)
            SelectClips(created);
        return new(created, sceneId, at, length, detectedTempo, detectTempo ? (analysis?.Confidence ?? 0) : 0, canTempo);
    }

    static NoteExpression? CapturedExpression(MidiCaptureBuffer.Note n, double duration)
    {
        if (n.Expression is not { IsEmpty: false } expression) return null;
        var originalDuration = (n.KeyEnd ?? n.End) - n.Start;
        // A near-zero source length leaves the scale at 1, which avoids dividing by zero.
        var scale = originalDuration > 1e-9 ? duration / originalDuration : 1;
        if (Math.Abs(scale - 1) < 1e-9) return expression;
        // The source's sounded body spans [0, originalDuration]; stretching
        // the clip maps that body to [0, duration] — unstretched authored
        // shaping slides parked at the old body end would stretch past it.
        var scaled = NoteExpression.Empty;
        foreach (var kind in NoteExpression.Kinds)
            scaled = scaled.With(kind, expression[kind].Select(p => p with
            {
                Time = p.Time * scale
            }));
        return scaled;
    }

    /// <summary>Applies several note edits as ONE undoable edit: one snapshot,
    /// one engine copy and one broadcast.</summary>
    public void UpdateNotesMany(IEnumerable<MidiNoteEdit> edits, string label = "Edit Notes in Clips")
    {
        var clips = new Dictionary<(ulong TrackId, ulong ClipId), MidiClipModel>();
        foreach (var group in edits.GroupBy(e => (e.TrackId, e.ClipId)))
        {
            var clip = RequireMidiClip(group.Key.TrackId, group.Key.ClipId);
            if (clip.Pattern is not null)
                throw new ArgumentException("Convert pattern clips to MIDI before free note editing.");
            // For duplicate ids within one clip, ToDictionary throws instead of choosing one edit.
            var notes = group.ToDictionary(e => e.Note.Id, e => e.Note);
            foreach (var note in notes.Values)
            {
                if (clip.FindNote(note.Id) is null) throw new ArgumentException($"Unknown note id {note.Id} in clip {clip.Id}.");
                if (note.Channel is < 0 or > 15) throw new ArgumentException("MIDI channel must be 0..15.");
                ValidateNote(note.Pitch, note.Start, note.Duration, note.Velocity, note.Chance, note.VelocityRange);
            }
            // Edits identical to the stored note are removed, so clips that end up unchanged are
            // left out of the update.
            foreach (var id in notes.Keys.Where(id => notes[id] == clip.FindNote(id)).ToArray()) notes.Remove(id);
            if (notes.Count > 0)
                clips[group.Key] = clip with
                {
                    Notes = MapNotes(clip.Notes, n => notes.GetValueOrDefault(n.Id, n))
                };
        }
        if (clips.Count == 0) return;
        Update(p => p with { Tracks = MapTracks(p.Tracks, t =>
            clips.Keys.Any(k => k.TrackId == t.Id) ? t with
            {
                Clips = MapList(t.Clips, c => clips.GetValueOrDefault((t.Id, c.Id)) ?? c),
                SessionClips = t.SessionClips.Any(k => clips.ContainsKey((t.Id, k.Value.Clip.Id)))
                    ? t.SessionClips.ToImmutableDictionary(k => k.Key, k =>
                        clips.TryGetValue((t.Id, k.Value.Clip.Id), out var c) ? k.Value with { Clip = c } : k.Value)
                    : t.SessionClips
            } : t) }, label);
    }
    /// <summary>A MIDI clip, for reading its control/pitch-bend messages.</summary>
    public MidiClipModel MidiClipForMessages(ulong trackId, ulong clipId)
        => RequireMidiClip(trackId, clipId);
    /// <summary>Replaces a MIDI clip's entire control/pitch-bend stream.</summary>
    public void SetClipMidiMessages(ulong trackId, ulong clipId,
        IEnumerable<MidiClipMessage> messages)
    {
        var clip = RequireMidiClip(trackId, clipId);
        // Normalizing first means an input that differs from the stored stream only in form does
        // not create an undo step.
        var next = MidiClipMessages.Normalize(messages);
        if (next.SequenceEqual(clip.Messages)) return;
        UpdateClip(trackId, clipId, c => c is MidiClipModel midi ? midi with { Messages = next } : c,
            "Set MIDI Clip Messages");
    }
}
