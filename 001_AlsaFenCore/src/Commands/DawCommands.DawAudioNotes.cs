/*
 * Registers the audio-clip, clip-selection, matrix-listing and MIDI-note commands on a command
 * registry. Each command is a lambda that reads its arguments, forwards them to a DawSession
 * method and returns either null or a small JSON result. Audio and Notes must each be called with
 * the registry and session before their commands exist; the lambdas capture the session and run
 * later, when a command is dispatched. Validation failures written here are thrown as
 * ArgumentException. Several commands fall back on the session's selection state when ids are
 * omitted, and several clip lookups search a track's arranged clips first and then its
 * session-clip slots.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    // ---- Audio -------------------------------------------------------

    static void Audio(DawCommandRegistry r, DawSession s)
    {
        r.Register("daw.audio.import", "Import an audio file as a clip. trackId optional (new track); start seconds optional", a =>
        {
            string path = a.String("path");
            // start defaults to 0 when absent. An absent trackId is passed as null, so ImportAudio
            // chooses the track, and the track and clip ids it returns are echoed back.
            double start = a.Number("start", 0);
            (ulong trackId, ulong clipId) = s.ImportAudio(path, start, a.Has("trackId") ? a.Id("trackId") : null);
            return new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId };
        });

        r.Register("daw.clip.setGain", "Set an audio clip's gain in dB", a =>
        { s.SetClipGain(a.Id("trackId"), a.Id("clipId"), a.Number("db")); return null; });
        r.Register("daw.clip.setRangeGain", "Add a dB offset to the clip's fade envelope between two seconds positions", a =>
        { s.SetClipRangeGain(a.Id("trackId"), a.Id("clipId"), a.Number("from"), a.Number("to"), a.Number("db")); return null; });
        r.Register("daw.clip.resetEnvelope", "Clear the clip's gain offsets", a =>
        { s.ResetClipEnvelope(a.Id("trackId"), a.Id("clipId")); return null; });
        // Either fade may be omitted; OptionalNumber then hands null for that side to
        // SetClipFades.
        r.Register("daw.clip.setFade", "Set a clip's fade-in / fade-out lengths in beats (0 = none)", a =>
        { s.SetClipFades(a.Id("trackId"), a.Id("clipId"), a.OptionalNumber("fadeIn"), a.OptionalNumber("fadeOut")); return null; });
        r.Register("daw.clip.setReverse", "Play an audio clip backwards", a =>
        { s.SetClipReverse(a.Id("trackId"), a.Id("clipId"), a.Boolean("reverse")); return null; });
        r.Register("daw.clip.setWarp", "Time-stretch an audio clip to the project tempo (works when its original BPM matches its length in beats)", a =>
        { s.SetClipWarp(a.Id("trackId"), a.Id("clipId"), a.Boolean("warp")); return null; });
        r.Register("daw.clip.setWarpMode", "Set an audio clip's warp mode: complex (polyphonic/monophonic) or beats (drums/percussion)", a =>
        {
            // The mode is trimmed and lowercased before matching, so " Beats " is accepted; any
            // other value throws before the session is touched.
            string mode = a.String("mode").Trim().ToLowerInvariant();
            var m = mode switch
            {
                "complex" => WarpMode.Complex,
                "beats" => WarpMode.Beats,
                _ => throw new ArgumentException("mode must be complex or beats.")
            };
            s.SetClipWarpMode(a.Id("trackId"), a.Id("clipId"), m);
            return null;
        });
        r.Register("daw.clip.setBeatsOptions", "Set a beats-warped clip's preserve/loop/envelope options (preserve: 0 downbeats .. 1 transients, -1 off; envelope 0..1, -1 off)", a =>
        {
            // loop stays null when the argument is absent, so SetClipBeatsOptions receives null
            // for it, just as it does for an omitted preserve or envelope.
            BeatsLoop? loop = null;
            if (a.Has("loop"))
            {
                // Matching happens after lowercasing, so "backForth" becomes "backforth" and hits
                // the third arm, as do the two other spellings.
                loop = a.String("loop").Trim().ToLowerInvariant() switch
                {
                    "off" => BeatsLoop.Off,
                    "forward" => BeatsLoop.Forward,
                    "backforth" or "back-and-forth" or "backandforth" => BeatsLoop.BackForth,
                    _ => throw new ArgumentException("loop must be off, forward or backForth.")
                };
            }
            s.SetClipBeatsOptions(a.Id("trackId"), a.Id("clipId"),
                a.OptionalNumber("preserve"), loop, a.OptionalNumber("envelope"));
            return null;
        });
        r.Register("daw.clip.convertToSampler", "Explode a disk-backed audio clip into a new sampler track (fine chromatic pitches + autotune preserved; stretch/fades/gain baked)", a =>
        {
            // The track is resolved in order: explicit trackId, the selected track, the track of
            // the first selected clip, then the project's first track. The throw is reached only
            // when none of these yields an id.
            ulong trackId = a.Has("trackId")
                ? a.Id("trackId")
                : (s.SelectedTrackId
                    ?? (s.SelectedClips.Count > 0
                        ? s.SelectedClips[0].Track
                        : (s.Project.Tracks.FirstOrDefault()?.Id
                            ?? throw new ArgumentException("No track selected."))));
            ulong clipId = a.Has("clipId")
                ? a.Id("clipId")
                : s.SelectedClips.FirstOrDefault(c => c.Track == trackId).Clip;
            // When the requested track has no selected clip, FirstOrDefault yields a default tuple
            // whose clipId is 0; unless trackId was given, the first selected clip then overrides
            // the chosen track as well as the clip.
            if (clipId == 0 && !a.Has("trackId") && s.SelectedClips.Count > 0)
                (trackId, clipId) = s.SelectedClips[0];
            // A clipId of 0 means no clip was found yet, either from the arguments or from the
            // selection.
            if (clipId == 0)
            {
                // If FindTrack returns null, both lookups yield null and the chain ends in the
                // exception. For example, a track whose arranged clips are all MIDI but which has
                // an audio clip in a session slot resolves to that slot's clip.
                TrackModel track = s.Project.FindTrack(trackId);
                // fall back to any audio clip on the track
                clipId = track?.Clips.OfType<AudioClipModel>().FirstOrDefault()?.Id
                    ?? track?.SessionClips.Values
                            .FirstOrDefault(c => c.Clip is AudioClipModel)?.Clip.Id
                    ?? throw new ArgumentException("No audio clip selected.");
            }
            (ulong t, ulong c) = s.ConvertAudioClipToSampler(trackId, clipId);
            // Returns the ids produced by the conversion, not the source clip's ids.
            return new JsonObject { ["trackId"] = t, ["clipId"] = c };
        });
        r.Register("daw.clip.addWarpMarker", "Add a warp marker (piecewise time-stretch anchor: a source beat pinned to a timeline beat). Returns the index", a =>
        {
            // The index AddWarpMarker returns is what moveWarpMarker and removeWarpMarker take
            // later.
            return new JsonObject { ["index"] = s.AddWarpMarker(a.Id("trackId"), a.Id("clipId"), a.Number("beat")) };
        });
        r.Register("daw.clip.moveWarpMarker", "Move an existing warp marker's target beat (earlier markers = local slow-down)", a =>
        { s.MoveWarpMarker(a.Id("trackId"), a.Id("clipId"), a.Integer("index"), a.Number("beat")); return null; });
        r.Register("daw.clip.removeWarpMarker", "Remove a warp marker by its index", a =>
        { s.RemoveWarpMarker(a.Id("trackId"), a.Id("clipId"), a.Integer("index")); return null; });
        r.Register("daw.clip.setOriginalTempo", "Tell the warp engine an audio clip's original tempo (the ruler-guide bpm). 0/omitted = original project tempo", a =>
        { s.SetClipOriginalTempo(a.Id("trackId"), a.Id("clipId"), a.Number("bpm")); return null; });
        r.Register("daw.clip.select", "Select a clip (and make its track current). add=true extends the multi-selection", a =>
        {
            // add takes effect only when present and true; then the call goes to
            // ToggleClipSelection instead of SelectClip.
            if (a.Has("add") && a.Boolean("add")) s.ToggleClipSelection(a.Id("trackId"), a.Id("clipId"));
            else s.SelectClip(a.Id("trackId"), a.Id("clipId"));
            return null;
        });
        r.Register("daw.clip.selection", "List the selected (trackId, clipId) pairs — every clip on/overlapping the loop range, plus clicks", _ =>
        {
            // The cast to JsonNode makes the projected sequence an array of JsonNode, which the
            // JsonArray constructor takes.
            return new JsonArray(s.SelectedClips.Select(k => (JsonNode)new JsonObject
            {
                ["trackId"] = k.Track,
                ["clipId"] = k.Clip
            }).ToArray());
        });
        // The target clips come from ClipList, the same helper deleteMany uses.
        r.Register("daw.clip.setFadesMany", "Set fade-in/fade-out (beats, 0 = none) on the selected clips (or trackId+clipId of one)", a =>
        { s.SetClipsFades(ClipList(a, s), a.OptionalNumber("fadeIn"), a.OptionalNumber("fadeOut")); return null; });
        r.Register("daw.clip.deleteMany", "Delete the selected clips (or trackId+clipId of one)", a =>
        {
            // Each clip is deleted by its own DeleteClip call, in the order ClipList yields them.
            foreach ((ulong trackId, ulong clipId) in ClipList(a, s)) s.DeleteClip(trackId, clipId);
            return null;
        });

        // ---- Matrix clip launcher ----
        r.Register("daw.matrix.clips", "A track's matrix clips: [{clipId,kind,name,start,length,notes,file}]", a =>
        {
            // Unlike most lookups here, an unknown track is rejected at once rather than passed on
            // as null.
            TrackModel t = s.Project.FindTrack(a.Id("trackId")) ?? throw new ArgumentException("Unknown track id.");
            // Only the track's arranged clips are listed, not its session slots. kind is "audio"
            // for audio clips, "pattern" for MIDI clips with a Pattern, and "midi" otherwise.
            // notes is null for non-MIDI clips and file is null for non-audio clips.
            return new JsonArray(t.Clips.Select(c =>
            {
                JsonObject o = new() { ["clipId"] = c.Id,
                    ["kind"] = c switch {
                        AudioClipModel => "audio",
                        MidiClipModel m when m.Pattern != null => "pattern",
                        _ => "midi" },
                    ["name"] = c.Name, ["start"] = c.Start, ["length"] = c.Length,
                    ["notes"] = (c as MidiClipModel)?.Notes.Count ?? (int?)null,
                    ["file"] = (c as AudioClipModel)?.FilePath };
                return o;
            }).ToArray());
        });
    }

    // ---- midi notes ----------------------------------------------------

    static void Notes(DawCommandRegistry r, DawSession s)
    {
        r.Register("daw.noteEdits.apply", "Undoably edit notes in matrix clips. edits is [{trackId,clipId,noteId,pitch,start,duration,velocity}]", a =>
        {
            // edits must be a JSON array; any other value, or an absent one, throws before any
            // note is looked up.
            MidiNoteEdit[] edits = (a.Json("edits") as JsonArray ?? throw new ArgumentException("edits must be an array.")).Select(n =>
            {
                JsonObject o = n?.AsObject() ?? throw new ArgumentException("Invalid note edit.");
                // Every required field is checked for presence before any is read, so the error
                // names the first missing field.
                foreach (string field in new[] {"trackId","clipId","noteId","pitch","start","duration","velocity"})
                    if (o[field] == null) throw new ArgumentException($"Missing note edit field '{field}'.");
                ulong trackId = o["trackId"].GetValue<ulong>(), clipId = o["clipId"].GetValue<ulong>();
                int noteId = o["noteId"].GetValue<int>();
                AlsaFen.Core.Model.TrackModel t = s.Project.FindTrack(trackId);
                // The clip is searched for in the arranged clips, then in the session slots; a
                // missing track leaves c null.
                var c = t?.FindClip(clipId) ?? t?.SessionClips.Values.FirstOrDefault(c => c.Clip.Id == clipId)?.Clip;
                // A clip that is not MIDI, or a noteId it lacks, both end in the same exception.
                AlsaFen.Core.Model.NoteModel old = (c as AlsaFen.Core.Model.MidiClipModel)?.FindNote(noteId)
                    ?? throw new ArgumentException("Unknown MIDI note.");
                // The with-expression copies the existing note and replaces the four required
                // values. Chance, VelocityRange and Channel keep their old values when their
                // fields are absent, and every other property is carried over unchanged.
                return new MidiNoteEdit(trackId, clipId, old with
                {
                    Pitch = o["pitch"].GetValue<int>(),
                    Start = o["start"].GetValue<double>(),
                    Duration = o["duration"].GetValue<double>(),
                    Velocity = o["velocity"].GetValue<int>(),
                    Chance = o["chance"]?.GetValue<double>() ?? old.Chance,
                    VelocityRange = o["velocityRange"]?.GetValue<int>() ?? old.VelocityRange,
                    Channel = o["channel"]?.GetValue<int>() ?? old.Channel
                });
            }).ToArray();
            // ToArray above has already parsed and validated every element, so one bad edit throws
            // before UpdateNotesMany runs and no edit in the batch is applied.
            s.UpdateNotesMany(edits, "Edit Notes in Clips");
            return null;
        });
        r.Register("daw.midiNote.add", "Add a note to a MIDI clip (buffered until committed). velocity default 100, chance 1, velocityRange 0, channel 0", a =>
        {
            return new JsonObject
            {
                ["noteId"] = s.AddNote(a.Id("trackId"), a.Id("clipId"), a.Integer("pitch"), a.Number("start"), a.Number("duration"),
                    a.Integer("velocity", 100), a.Number("chance", 1.0), a.Integer("velocityRange", 0), a.Integer("channel", 0))
            };
        });
        r.Register("daw.midiNotes.add", "Add up to 20,000 notes from [pitch,start,duration,velocity?,chance?] in one undo step", a =>
        {
            // The 20,000 cap is checked on the raw array before any note is parsed.
            if (a.Json("notes") is not JsonArray arr || arr.Count > 20000) throw new ArgumentException($"notes must be an array of at most {20000} notes.");
            var notes = arr.Select(n =>
            {
                // Each note is an array of three to five elements; a fourth is velocity and a
                // fifth is chance.
                if (n is not JsonArray e || e.Count is < 3 or > 5) throw new ArgumentException("A note is [pitch, start, duration, velocity?, chance?].");
                // Velocity defaults to 100 when only three elements are given.
                double p = a.NumberOf(e[0], "pitch"), v = e.Count > 3 ? a.NumberOf(e[3], "velocity") : 100;
                // Values are read as doubles, so 60.5 as a pitch or 99.9 as a velocity is rejected
                // here.
                if (p != Math.Floor(p) || v != Math.Floor(v)) throw new ArgumentException("A note's pitch and velocity are integers.");
                // Out-of-range integers are clamped rather than rejected: pitch 200 becomes 128
                // and velocity -5 becomes 0. Chance defaults to 1.0.
                return new AlsaFen.Core.Music.TextNote((int)Math.Clamp(p, -1, 128), a.NumberOf(e[1], "start"), a.NumberOf(e[2], "duration"),
                    (int)Math.Clamp(v, 0, 128), e.Count > 4 ? a.NumberOf(e[4], "chance") : 1.0);
            }).ToArray();
            // replace is false unless it is present and true.
            IReadOnlyList<int> ids = s.AddNotes(a.Id("trackId"), a.Id("clipId"), notes, a.Has("replace") && a.Boolean("replace"));
            // firstNoteId is null when no ids come back; for example, an empty notes array gives
            // added 0 and a null firstNoteId.
            return new JsonObject { ["added"] = ids.Count, ["firstNoteId"] = ids.Count > 0 ? ids[0] : null };
        });
        // An absent noteIds list becomes an empty array here, whereas the other note commands pass
        // IntegerList's result through as it is.
        r.Register("daw.midiNote.remove", "Remove notes from a MIDI clip (buffered until committed)", a =>
        { s.RemoveNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds") ?? Array.Empty<int>()); return null; });
        r.Register("daw.midiNotes.move", "Move notes by a relative time (beats) and pitch (semitones)", a =>
        { s.MoveNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Number("deltaBeats", 0), a.Integer("deltaPitch", 0)); return null; });
        r.Register("daw.midiNotes.resize", "Change notes' duration by a relative amount (beats)", a =>
        { s.ResizeNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Number("deltaDuration")); return null; });
        r.Register("daw.midiNotes.setVelocity", "Set notes' velocity (1..127)", a =>
        { s.SetNoteVelocity(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Integer("velocity")); return null; });
        r.Register("daw.midiNotes.setVelocity16", "Set notes' 14-bit (MPE-style) velocity 0..16383 (midpoint = excluded)", a =>
        { s.SetNoteVelocity16(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Integer("velocity16")); return null; });
        r.Register("daw.midiNotes.setExpression", "Set a note expression lane (pitch/slide/pressure) of one note from [time,value] points", a =>
        {
            // The lane name is matched exactly, with no trimming or lowercasing, so "Pitch" is
            // rejected.
            var kind = a.String("lane") switch { "pitch" => AlsaFen.Engine.NoteExpressionKind.Pitch, "slide" => AlsaFen.Engine.NoteExpressionKind.Slide,
                "pressure" => AlsaFen.Engine.NoteExpressionKind.Pressure, _ => throw new ArgumentException("Expression lane must be pitch, slide or pressure.") };
            // The number of points is capped by MaxMatrixCells, and the cap is checked before any
            // point is parsed.
            if (a.Json("points") is not JsonArray arr || arr.Count > MaxMatrixCells) throw new ArgumentException($"Expression points must be an array of at most {MaxMatrixCells} [time, value] pairs.");
            var points = arr.Select(p => {
                // Each point must be a two-element array; a single bad point aborts the whole
                // command before the session is called.
                if (p is not JsonArray e || e.Count != 2) throw new ArgumentException("Each expression point is [time, value].");
                return new ExpressionPoint(a.NumberOf(e[0], "expression time"), a.NumberOf(e[1], "expression value"));
            }).ToList();
            // All points for the lane go to the session in one call, under the label "Edit Note
            // Expression".
            s.SetNoteExpression(a.Id("trackId"), a.Id("clipId"), a.Integer("noteId"), kind, points, "Edit Note Expression");
            return null;
        });
        r.Register("daw.midiNotes.setChance", "Set notes' probability (0..1)", a =>
        { s.SetNoteChance(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Number("chance")); return null; });
        r.Register("daw.midiNotes.setVelocityRange", "Set notes' velocity-randomisation range 0..127", a =>
        { s.SetNoteVelocityRange(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Integer("range")); return null; });
        r.Register("daw.midiNotes.quantize", "Snap notes to a grid (beats); strength 0..1", a =>
        { s.QuantizeNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Number("grid"), a.Number("strength", 1.0)); return null; });
        r.Register("daw.midiNotes.transpose", "Transpose notes chromatically by a number of semitones", a =>
        { s.TransposeNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Integer("semitones")); return null; });
        r.Register("daw.midiNotes.transposeInScale", "Transpose notes by a number of scale steps (drag up = up a scale degree)", a =>
        { s.TransposeNotesInScale(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Integer("steps")); return null; });
        r.Register("daw.midiNotes.scale", "Scale notes' velocity by a factor", a =>
        { s.ScaleNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Number("factor")); return null; });
        r.Register("daw.midiNotes.list", "List a MIDI clip's notes with their ids", a =>
        {
            AlsaFen.Core.Model.TrackModel t = s.Project.FindTrack(a.Id("trackId"));
            ulong clipId = a.Id("clipId");
            // This uses the same lookup as noteEdits.apply: arranged clips first, then session
            // slots. An unknown track falls through to the exception below.
            var c = t?.FindClip(clipId) ?? t?.SessionClips.Values.FirstOrDefault(c => c.Clip.Id == clipId)?.Clip;
            if (c is not AlsaFen.Core.Model.MidiClipModel m) throw new ArgumentException("Unknown MIDI clip.");
            // velocity16 is emitted only when the note has a high-resolution velocity, and
            // expression only when it is present and non-empty; otherwise both are null.
            JsonNode note(AlsaFen.Core.Model.NoteModel n) => new JsonObject
            {
                ["noteId"] = n.Id,
                ["channel"] = n.Channel,
                ["pitch"] = n.Pitch,
                ["start"] = n.Start,
                ["duration"] = n.Duration,
                ["velocity"] = n.Velocity,
                ["chance"] = n.Chance,
                ["velocityRange"] = n.VelocityRange,
                ["velocity16"] = n.HasHiResVelocity ? n.Velocity16 : null,
                ["expression"] = n.Expression is { IsEmpty: false } ex ? ExpressionJson(ex) : null,
            };
            // Notes are sorted by start, then by pitch, so the output order does not depend on the
            // order in which the clip stores them.
            return new JsonArray(m.Notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch).Select(note).ToArray());
        });
    }
}
