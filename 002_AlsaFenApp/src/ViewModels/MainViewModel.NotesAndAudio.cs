using System.IO;
using System.Text.Json.Nodes;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.ViewModels;
/// <summary>View-model for the main window. It keeps presentation state here and forwards project
/// edits through the project API, so the UI does not depend on concrete engine objects.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    void RegisterAnnotationOperations()
    {
        // Registration runs once; a second call finds the existing command and returns, so it
        // never registers twice.
        if (Commands.Find("notes.runFix") is not null) return;
        Commands.Register(new CommandInfo("notes.runFix", "Run Note Fix",
                "Run the Fix of a note — its stored operation with its stored arguments, "
                    + "checked against the remote policy now — and mark the note done, as one Undo step. "
                    + "The local user's Fix button only: not for scripts, action macros or remote control.",
                new[] { new CommandParameter("id", CommandParamType.Integer, "Note id.", true) }, "result of the "
                    + "operation", false) { Category = "Notes", AllowInScripts = false },
            a => AnnotationFixPolicy.Run(Commands, a.Id("id")));
    }

    // ----- notes (annotations): command-backed so they land in the transaction log and
    // travel to remote clients as state pushes; the view-model is the single path for them.

    /// <summary>Adds a note; location and track are optional (session-level, unplaced notes
    /// are kept). Returns the new note's uid, or null if the command was rejected.</summary>
    public ulong? AddNote(string text, AnnotationLabel label = AnnotationLabel.Idea,
        double? start = null, double length = 0, ulong? trackId = null, ulong? deviceId = null)
    {
        var args = new JsonObject { ["text"] = text, ["label"] = label.ToString().ToLowerInvariant() };
        // The length is only sent with a start and only when positive; an unplaced note never
        // carries a length.
        if (start is { } at) { args["start"] = at; if (length > 0) args["length"] = length; }
        if (trackId is { } tr) args["trackId"] = tr;
        if (deviceId is { } dv) args["deviceId"] = dv;
        var result = Execute("notes.add", args);
        if (result is null) return null;
        var id = result["id"]!.GetValue<ulong>();
        InfoText = "Note added"
                   + (start is { } noted ? " at bar " + MusicalPosition.FromBeats(
                          noted, Session.Project.TimeSignature).Bar : "")
                   + ".";
        return id;
    }

    public void SetNoteDone(ulong id, bool done)
        => Execute("notes.setStatus", new JsonObject { ["id"] = id, ["status"] = done ? "done" : "open" });

    public void SetNoteLabel(ulong id, AnnotationLabel label)
        => Execute("notes.update", new JsonObject { ["id"] = id, ["label"] = label.ToString().ToLowerInvariant() });

    public void SetNoteText(ulong id, string text)
        => Execute("notes.update", new JsonObject { ["id"] = id, ["text"] = text });

    public void RemoveNote(ulong id) => Execute("notes.remove", new JsonObject { ["id"] = id });

    /// <summary>Runs a note's Fix through notes.runFix (persistent, one undo step, marks the
    /// note done). Policy-checked like remote commands. Returns whether it ran.</summary>
    public bool RunNoteFix(ulong id)
    {
        // Read before running: a note without a Fix returns false without touching the command,
        // and the title is taken before the command marks the note done.
        var fix = Session.FindAnnotation(id)?.Fix;
        if (fix is null) return false;
        // Only CommandException is caught here, shown as the reason; other exceptions propagate to
        // the caller.
        try { Commands.Execute("notes.runFix", new JsonObject { ["id"] = id }); }
        catch (CommandException e) { InfoText = "Fix not run: " + e.Message; return false; }
        InfoText = "Fix: " + fix.Title + " — the note is done. Undo takes both back.";
        return true;
    }

    /// <summary>Navigate: move the transport to the note's location and select the track it
    /// is attached to.</summary>
    public void LocateNote(Annotation note)
    {
        if (note.Start is { } at)
            Execute("transport.locate", new JsonObject { ["beat"] = at });
        // Track id 0 stands for Master (see NotePlace), so it is never sent to track.select; a
        // track that no longer exists is skipped too.
        if (note.TrackId is { } tid && tid != 0 && Session.Project.FindTrack(tid) is not null)
            Execute("track.select", new JsonObject { ["trackId"] = tid });
    }

    /// <summary>Where a note is attached: "bar 12 · Bass". Unplaced notes say so.</summary>
    public string NotePlace(Annotation note)
    {
        var parts = new List<string>();
        if (note.Start is { } at)
        {
            var sig = Session.Project.TimeSignature;
            var from = MusicalPosition.FromBeats(at, sig).Bar;
            // The end is pulled back a hair so a range ending exactly on a bar line counts in the
            // bar before it, not the next one. Math.Max keeps the end at or after the start for
            // lengths smaller than that hair.
            var to = note.IsRange ? MusicalPosition.FromBeats(Math.Max(at, at + note.Length - 0.000001),
                sig).Bar : from;
            // A range inside one bar reads as a single bar.
            parts.Add(to > from ? $"bars {from}–{to}" : $"bar {from}");
        }
        if (note.TrackId is { } tid)
        {
            // A track that cannot be found shows "?" rather than dropping the part.
            parts.Add(tid == 0 ? "Master" : (Session.Project.FindTrack(tid)?.Name ?? "?"));
            if (note.DeviceId is { } did) parts.Add(DeviceName(tid, did));
        }
        return string.Join(" · ", parts);
    }

    string DeviceName(ulong track, ulong device)
    {
        if (track == 0) return Session.Project.Master.FindDevice(device)?.Name ?? "?";
        var owner = Session.Project.FindTrack(track);
        // Device id 0 on a track means its instrument, named by Name, then Type, then a fixed
        // fallback.
        return device != 0
            ? owner?.FindDevice(device)?.Name ?? "?"
            : owner?.Instrument?.Name ?? owner?.Instrument?.Type ?? "Instrument";
    }

    public static string NoteAuthor(Annotation note) => note.Origin switch
    {
        AnnotationOrigin.Script => note.Author + " (script)",
        AnnotationOrigin.Remote => note.Author + " (remote)",
        _ => note.Author,
    };

    public string NoteHint(Annotation note)
    {
        var where = NotePlace(note) is { Length: > 0 } p ? " · " + p : "";
        var fix = note.Fix is { } f ? $"\nFix: {f.Title} ({f.Operation})" : "";
        return $"{note.Label}{(note.IsOpen ? "" : " (done)")}: {note.Text}\n— {NoteAuthor(note)}{where}{fix}";
    }

    // ----- whole-clip audio edits: gain / reverse / root tuning -----

    public bool CanEditAudio => !_audioEditing;

    /// <summary>
    /// Values outside −40…−3 dB are clamped rather than rejected.
    /// </summary>
    public double RmsTargetDb { get => _rmsTargetDb; set => Set(ref _rmsTargetDb, Math.Clamp(value, -40, -3)); }

    /// <summary>The project's root note (0 = C…11 = B), set through the song.setRootNote
    /// command; values outside 0–11 are ignored.</summary>
    public int RootNote
    {
        get => Session.Project.RootNote;
        // Setting the current value sends no command, so no empty undo step is recorded.
        set { if (value != RootNote && value is >= 0 and <= 11) Execute("song.setRootNote", new JsonObject { ["root"] = value });
        }
    }

    /// <summary>True when an audio clip's detected root class is off the project root — detection
    /// says the clip is in the wrong key for the song.</summary>
    public bool AudioRootMismatch(ClipModel clip)
    {
        if (clip is not AudioClipModel ac) return false;
        var detected = Session.Samples.Analysis(ac.FilePath)?.MidiNote;
        if (detected is not { } note) return false;   // no reliable pitch (rhythmic/percussive)
        // Distance of the detected pitch class from the root, wrapped both ways round the octave.
        // Example: note 59.8, no pitch shift, root 0 gives 11.8, and min(11.8, 0.2) = 0.2, which
        // is within 0.35, so it is not a mismatch. Note 61.3 gives 1.3, which is a mismatch.
        var rel = ((note + ac.PitchSemitones) % 12 + 12) % 12 - RootNote;
        return Math.Min(Math.Abs(rel), 12 - Math.Abs(rel)) > 0.35;
    }

    /// <summary>The audio targets of the current selection: every selected audio clip in the
    /// Session View when it has a selection, otherwise those selected in the Timeline.</summary>
    List<(ulong TrackId, AudioClipModel Clip)> AudioTargets()
    {
        // The Session View selection wins even when the Timeline also has one; non-audio clips and
        // empty slots are dropped.
        if (SelectedSessionSlots.Count > 0)
            return SelectedSessionSlots
                .Select(s => (s.Track,
                    Clip: Session.SessionClip(s.Track, s.Scene)?.Clip))
                .Where(s => s.Clip is AudioClipModel).Select(s => (s.Track, (AudioClipModel)s.Clip!)).ToList();
        return Session.SelectedClips
            .Select(s => (s.Track, Clip: Session.Project.FindTrack(s.Track)?.FindClip(s.Clip)))
            .Where(s => s.Clip is AudioClipModel).Select(s => (s.Track, (AudioClipModel)s.Clip!)).ToList();
    }

    /// <summary>Reverses the selected audio clips as one undoable gesture: all on when any is
    /// not yet reversed, otherwise all off. With no clip selection this falls back to the single
    /// open-editor clip.</summary>
    public void ToggleAudioReverse()
    {
        var targets = AudioTargets();
        // With nothing selected, the open editor clip is toggled through its own path instead of
        // the command batch.
        if (targets.Count == 0 && AudioEditor.Clip is not null) { AudioEditor.ToggleReverse(); return; }   // single edit clip (quiet on non-audio)
        if (targets.Count == 0) return;
        // Example: two clips, one reversed and one not, both end reversed; a second toggle clears
        // both.
        var on = targets.Any(x => !x.Clip.Reverse);   // any not-yet-reverse → all on; else all off
        // Disposing the gesture at the end of the method closes all clip.setReverse commands into
        // one undo step.
        using var gesture = BeginGesture("Reverse Clip");
        foreach (var (track, clip) in targets)
            Execute("clip.setReverse", new JsonObject { ["trackId"] = track, ["clipId"] = clip.Id,
                ["reverse"] = on });
    }

    /// <summary>Whether the clip is still the one stored under its id on the track, in the
    /// arrangement or in a session slot.</summary>
    bool AudioStillCurrent(ulong trackId, AudioClipModel clip)
    {
        if (Session.Project.FindTrack(trackId) is not { } track) return false;
        var current = track.FindClip(clip.Id)
                      ?? track.SessionClips.Values.FirstOrDefault(s => s.Clip.Id == clip.Id)?.Clip;
        // Reference equality, not id: a clip replaced by a new object under the same id counts as
        // not current.
        return ReferenceEquals(current, clip);
    }

    public async Task TuneAudioSelectionAsync()
    {
        // _audioEditing blocks overlapping tune or normalize runs while analysis is awaited;
        // finally always clears it and refreshes the editor.
        if (_audioEditing) return;
        var targets = AudioTargets();
        if (targets.Count == 0) return;
        _audioEditing = true;
        Raise(nameof(CanEditAudio));
        InfoText = "Analyzing audio pitch…";
        try
        {
            // Warm the analysis cache (pitch-corrected) so the server's own detection agrees.
            await Task.WhenAll(targets.Select(t => Session.Samples.AnalyzeAsync(t.Clip.FilePath)));
            // Only clips with a usable tuning are sent to clips.tuneRoot.
            var tunable = targets.Where(t => Session.Samples.Analysis(t.Clip.FilePath)?.MidiNote is not null).ToArray();
            var skipped = tunable.Count(t => Session.Samples.Analysis(t.Clip.FilePath)?.MidiNote is null);
            var result = Execute("clips.tuneRoot",
                new JsonObject { ["clips"] = new JsonArray(tunable
                    .Select(t => (JsonNode)new JsonObject { ["trackId"] = t.TrackId, ["clipId"] = t.Clip.Id })
                    .ToArray()) });
            InfoText = $"Tuned {result?["changed"] ?? 0} clips to root; {tunable.Length - skipped} clips have no reliable pitch.";
        }
        catch (Exception exception) when (exception is EngineException or IOException or ArgumentException) { InfoText = exception.Message; }
        finally { _audioEditing = false; Raise(nameof(CanEditAudio)); AudioEditor.RefreshAnalysis(); }
    }

    /// <summary>Sets an audio clip's gain from the Arrangement View. When the clip is part of a
    /// multi-clip selection, every selected clip moves by the same delta (each clamped to
    /// −70…+24 dB) as one undoable change; reset=true sets them all to unity. Values in dB.</summary>
    public void SetArrangementClipGain(ulong trackId, ulong clipId, double db, bool reset = false)
    {
        if (Session.Project.FindTrack(trackId)?.FindClip(clipId) is not AudioClipModel clip) return;
        var selected = Session.IsClipSelected(trackId, clipId)
            ? Session.SelectedClips.Select(k => (k.Track, Clip: Session.Project.FindTrack(k.Track)?.FindClip(k.Clip) as AudioClipModel))
                .Where(k => k.Clip is not null).Select(k => (TrackId: k.Track, Clip: k.Clip!)).ToList()
            : [];
        // With zero or one selected clip, or when the grabbed clip is not selected, only that clip
        // is set absolutely.
        if (selected.Count <= 1)   // the clip under the gesture only
        {
            var newDb = reset ? 0.0 : Math.Clamp(db, -70, 24);
            if (newDb != clip.GainDb)
                Execute("clip.setGain", new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId, ["db"] = newDb });
            return;
        }
        // Relative: shift by the dragged change for every selected clip, clamping each at its
        // own ends — nothing is flattened except by the reset gesture.
        var change = db - clip.GainDb;
        var edits = selected.Select(k => (k.TrackId, k.Clip,
            Value: reset ? 0.0 : Math.Round(Math.Clamp(k.Clip.GainDb + change, -70, 24), 2)))
            .Where(k => k.Value != k.Clip.GainDb).ToList();
        // No gesture is opened when nothing changes, so no empty undo step appears.
        if (edits.Count == 0) return;
        using var gesture = BeginGesture("Set Clip Gain");
        Execute("clips.setAudioValues", new JsonObject { ["edits"] = new JsonArray(edits.Select(k =>
            (JsonNode)new JsonObject { ["trackId"] = k.TrackId, ["clipId"] = k.Clip.Id, ["gainDb"] = k.Value }).ToArray()) });
    }

    /// <summary>Matches the RMS of every selected audio clip to <see cref="RmsTargetDb"/> by
    /// setting its clip gain, as one undoable change. Clips that measure silent, or that were
    /// replaced or removed (or the tempo changed) while measuring, are skipped. Gain is clamped
    /// at −70…+24 dB, so outliers land on that limit.</summary>
    public async Task NormalizeAudioSelectionAsync()
    {
        if (_audioEditing) return;
        var targets = AudioTargets();
        if (targets.Count == 0) return;
        // Tempo and target are taken before awaiting, so a tempo change or slider move during
        // measuring does not mix two settings into one batch.
        var tempo = Session.Project.Tempo;
        var target = RmsTargetDb;
        _audioEditing = true;
        Raise(nameof(CanEditAudio));
        InfoText = "Measuring clip RMS…";
        try
        {
            // Clips are measured in parallel; non-finite RMS (silence) and clips that changed, or
            // a changed tempo, are dropped afterwards.
            var measured = (await Task.WhenAll(targets.Select(async t =>
                (t.TrackId, t.Clip, Rms: await Session.Samples.ClipRmsAsync(t.Clip, tempo)))))
                .Where(s => double.IsFinite(s.Rms) && AudioStillCurrent(s.Item1, s.Item2)
                            && Session.Project.Tempo == tempo).ToArray();   // a gesture can land while probing
            using (BeginGesture("Match Audio RMS"))
            {
                Execute("clips.setAudioValues", new JsonObject { ["edits"] = new JsonArray(measured.Select(s =>
                    (JsonNode)new JsonObject { ["trackId"] = s.TrackId, ["clipId"] = s.Clip.Id,
                        ["gainDb"] = Math.Clamp(s.Clip.GainDb + target - s.Rms, -70, 24) }).ToArray()) });
            }
            var clipped = measured.Count(s => { var gain = s.Clip.GainDb + target - s.Rms; return gain < -70 || gain > 24; });
            InfoText = $"Matched {measured.Length} clips to {target:0.#} dBFS RMS; {targets.Count - measured.Length} silent/changed clips skipped"
                       + (clipped > 0 ? $"; {clipped} reached the clip gain limit." : ".");
        }
        catch (Exception exception) when (exception is EngineException or IOException or ArgumentException) { InfoText = exception.Message; }
        finally { _audioEditing = false; Raise(nameof(CanEditAudio)); AudioEditor.RefreshAnalysis(); }
    }

    /// <summary>Per-section energy of the song for the arrangement header, or null when there
    /// is none.</summary>
    public IReadOnlyList<SectionEnergy>? SectionEnergy
    {
        get => _sectionEnergy;
        // HasSectionEnergy is raised only when the value actually changed.
        private set { if (Set(ref _sectionEnergy, value)) Raise(nameof(HasSectionEnergy)); }
    }
}
