/*
 * Registers clip-library, audio-editing, transport and song commands on a CommandRegistry. Each
 * registration pairs a descriptor (id, display name, description, parameter list, result shape and
 * a trailing flag) with a handler. The handler reads typed arguments from `a` and forwards them to
 * the shared DawSession `s`, which every handler captures. Handlers with a "null" result shape
 * return null. The others build a JsonObject whose keys match the declared shape, or delegate to
 * TransportJson or SongJson.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Expression-bodied, so each access calls Param again and yields a fresh required "trackId"
    /// descriptor rather than one shared instance.
    /// </summary>
    static CommandParameter TrackIdParam =>
        Param("trackId", CommandParamType.Integer, "Track id.", true);

    /// <summary>
    /// Registers two commands. Export is asynchronous and returns the saved path; import is
    /// synchronous and returns the ids of the track and clip it created.
    /// </summary>
    static void RegisterClipLibrary(CommandRegistry r, DawSession s)
    {
        // RegisterAsync takes an awaiting handler, and the object initializer sets
        // AllowAsyncInActionMacros on the descriptor. When "withChannel" is omitted it defaults to
        // false, so a plain call exports without the channel.
        r.RegisterAsync(new("clip.export", "Save Clip to Browser",
            "MIDI notes/channel expression without project metadata, or Ctrl channel package; audio dry or Ctrl FX render.",
            [TrackIdParam, Param("clipId", CommandParamType.Integer, "Clip id.", true),
             Param("folder", CommandParamType.String, "Destination folder.", true),
             Param("withChannel", CommandParamType.Boolean, "Include current channel.", false)],
            "{ path }", false) { AllowAsyncInActionMacros = true },
            async a => new JsonObject { ["path"] = await s.ExportClipAsync(a.Id("trackId"), a.Id("clipId"), a.String("folder"), a.Boolean("withChannel", false)) });
        r.Register(new("clip.importMidi", "Import MIDI Clip",
            "Import a MIDI file or a clip with its saved instrument and effects.",
            [Param("path", CommandParamType.String, "MIDI or ndclip file.", true),
             Param("start", CommandParamType.Number, "Position.", false),
             Param("trackId", CommandParamType.Integer, "Target track.", false),
             Param("sceneId", CommandParamType.Integer, "Session scene.", false)],
            "{ trackId, clipId }", true), a =>
        {
            // "trackId" and "sceneId" are read only when Has reports them, so an omitted one
            // reaches ImportLibraryClip as null instead of failing in Id. An omitted "start"
            // becomes 0.
            var imported = s.ImportLibraryClip(a.String("path"), a.Number("start", 0), a.Has("trackId") ? a.Id("trackId") : null, a.Has("sceneId") ? a.Id("sceneId") : null);
            // The result matches the "{ trackId, clipId }" shape.
            return new JsonObject { ["trackId"]=imported.TrackId, ["clipId"]=imported.ClipId };
        });
    }

    static void RegisterAudioEditing(CommandRegistry r, DawSession s)
    {
        r.Register(new("clip.setPitchEnvelope", "Edit Repitch Envelope",
            "Clip-relative semitone points; enable Repitch first. The source region and timeline boundaries are retained.",
            [TrackIdParam, ClipIdParam,
             Param("points", CommandParamType.Json, "[{beat,semitones}]", true)], "null", true), a =>
        {
            // `as JsonArray` yields null for an object or a scalar, so any non-array input fails
            // here with a clear ArgumentException instead of later during mapping.
            var points = a.Json("points") as JsonArray ?? throw new ArgumentException("points must be an array.");
            // Select is lazy, so points are converted while SetClipPitchEnvelope enumerates them,
            // and a bad point throws from inside that call. NumberOf gets a label for its error
            // text. A missing or null "hold" gives false through the `== true` comparison on
            // bool?, while a non-boolean "hold" throws from GetValue.
            s.SetClipPitchEnvelope(a.Id("trackId"), a.Id("clipId"), points.Select(p =>
                new ClipPitchPoint(a.NumberOf(p?["beat"], "Point beat"), a.NumberOf(p?["semitones"], "Point semitones"), p?["hold"]?.GetValue<bool>() == true)));
            return null;
        });
        r.Register(new("clip.enablePitchEnvelope", "Enable Repitch Envelope",
            "Enable or bypass the clip pitch envelope.",
            [TrackIdParam, ClipIdParam, Param("enabled", CommandParamType.Boolean, "Envelope enabled.", true)], "null", true), a =>
        {
            s.SetClipPitchEnvelopeEnabled(a.Id("trackId"), a.Id("clipId"), a.Boolean("enabled"));
            return null;
        });
        r.Register(new("clip.clearPitchEnvelope", "Clear Repitch Envelope",
            "Return to static Repitch while retaining the source region.",
            [TrackIdParam, ClipIdParam], "null", true), a =>
        {
            s.ClearClipPitchEnvelope(a.Id("trackId"), a.Id("clipId"));
            return null;
        });

        // One parameter array serves both trim and slice, so both take clip-relative "from" and
        // "to" beats. For example, from 2 and to 6 select beats 2 to 6 counted from the clip
        // start, not from the song start.
        CommandParameter[] range = [TrackIdParam, ClipIdParam,
            Param("from", CommandParamType.Number, "First beat relative to the clip.", true),
            Param("to", CommandParamType.Number, "Last beat relative to the clip.", true)];
        r.Register(new("clip.trimAudioRange", "Trim Audio Selection",
            "Keep only the selected audio region in Arrangement or Session.",
            range, "null", true), a =>
        {
            s.TrimAudioRange(a.Id("trackId"), a.Id("clipId"), a.Number("from"), a.Number("to"));
            return null;
        });
        r.Register(new("clip.sliceAudioRange", "Slice Audio Selection",
            "Split an Arrangement audio clip at both selection edges, retaining the outside pieces.",
            range, "{ clipId }", true), a =>
        {
            // The returned clipId is whatever SliceAudioRange reports. The other pieces are not
            // returned to the caller.
            var clip = s.SliceAudioRange(a.Id("trackId"), a.Id("clipId"), a.Number("from"), a.Number("to"));
            return new JsonObject { ["clipId"] = clip };
        });
        r.Register(new("clip.setStretch", "Set Audio Stretch",
            "Stretch the audio when resizing its end, retaining pitch.",
            [TrackIdParam, Param("clipId", CommandParamType.Integer, "Audio clip.", true),
             Param("enabled", CommandParamType.Boolean, "Stretch mode.", true)], "null", true), a =>
        {
            s.SetClipStretch(a.Id("trackId"), a.Id("clipId"), a.Boolean("enabled"));
            return null;
        });
        r.Register(new("clip.setFormant", "Set Formant Preservation",
            "Keep the timbre (spectral envelope) in place while the clip is transposed; VariAudio clips always preserve formants.",
            [TrackIdParam, Param("clipId", CommandParamType.Integer, "Audio clip.", true),
             Param("enabled", CommandParamType.Boolean, "Formant preservation.", true)], "null", true), a =>
        {
            s.SetClipFormant(a.Id("trackId"), a.Id("clipId"), a.Boolean("enabled"));
            return null;
        });
        r.Register(new("clip.setPitch", "Set Audio Pitch",
            "Transpose audio. With Automation Arm and Arrangement Record, Repitch movements write clip-local points; manual movement bypasses an existing envelope until Re-enable.",
            [TrackIdParam, Param("clipId", CommandParamType.Integer, "Audio clip.", true),
             Param("pitch", CommandParamType.Number, "Semitones -24..24.", true),
             Param("repitch", CommandParamType.Boolean, "Varispeed mode.", false)], "null", true), a =>
        {
            // Reuses the batch SetAudioClipValues with a one-element list. Pitch sits in the
            // pitchSemitones slot and null in the gain slot, so the gain value is passed as
            // absent. An omitted "repitch" is passed as null through OptionalBoolean. The label
            // string matches the command's display name.
            s.SetAudioClipValues([new(a.Id("trackId"), a.Id("clipId"), a.Number("pitch"), null, a.OptionalBoolean("repitch"))], "Set Audio Pitch");
            return null;
        });
        // The root integer is passed to SetRootNote without a range check here.
        r.Register(new("song.setRootNote", "Set Root Note",
            "Project root pitch class, 0=C..11=B.",
            [Param("root", CommandParamType.Integer, "Root 0..11.", true)], "null", true), a =>
        { s.SetRootNote(a.Integer("root")); return null; });
        // Returns a count or list named "changed" exactly as TuneAudioToRoot reports it.
        r.Register(new("clips.tuneRoot", "Tune Audio to Root",
            "Tune analyzed audio clips to the nearest project root without changing duration.",
            [Param("clips", CommandParamType.Json, "[{trackId,clipId}]", true)], "{ changed }", true), a =>
        {
            // The pairs use null-forgiving access. A null entry or a missing "trackId" or "clipId"
            // ends in a NullReferenceException, and a non-integer id throws from GetValue<ulong>.
            var clips = a.Json("clips") as JsonArray ?? throw new ArgumentException("clips must be an array.");
            return new JsonObject { ["changed"] = s.TuneAudioToRoot(clips.Select(n =>
                (n!["trackId"]!.GetValue<ulong>(), n["clipId"]!.GetValue<ulong>()))) };
        });
        r.Register(new("clips.setAudioValues", "Edit Audio Clips",
            "Atomically apply prepared pitch and RMS gain adjustments.",
            [Param("edits", CommandParamType.Json, "[{trackId,clipId,pitchSemitones?,gainDb?}]", true)], "null", true), a =>
        {
            var edits = a.Json("edits") as JsonArray ?? throw new ArgumentException("edits must be an array.");
            // "pitchSemitones" and "gainDb" are optional through `?.`, so an entry may carry only
            // one of them. The repitch slot is always null for this command, unlike clip.setPitch.
            s.SetAudioClipValues(edits.Select(n => new AudioClipEdit(n!["trackId"]!.GetValue<ulong>(), n["clipId"]!.GetValue<ulong>(), n["pitchSemitones"]?.GetValue<double>(), n["gainDb"]?.GetValue<double>(), null)), "Edit Audio Clips");
            return null;
        });
    }

    static void RegisterTransport(CommandRegistry r, DawSession s)
    {
        // Transport commands take no arguments except Locate, metronome and the bar settings.
        // Every one in this group passes false as the trailing descriptor flag, unlike the editing
        // and song commands.
        r.Register(new("transport.play", "Play", "Start playback from the insert marker.", [], "null", false),
            _ => { s.Play(); return null; });
        r.Register(new("transport.continue", "Continue", "Continue playback from the current position.", [], "null", false),
            _ => { s.Continue(); return null; });
        r.Register(new("transport.stop", "Stop", "Stop playback; when already stopped, return to the song start.", [], "null", false),
            _ => { s.Stop(); return null; });
        r.Register(new("transport.togglePlay", "Play/Stop", "Toggle playback (space bar).", [], "null", false),
            _ => { s.TogglePlay(); return null; });
        r.Register(new("transport.toggleRecord", "Record", "Toggle recording; starts playback after the count-in when stopped.", [], "null", false),
            _ => { s.ToggleRecord(); return null; });
        r.Register(new("transport.locate", "Locate", "Move the play position (in beats from the song start).",
            [Param("beat", CommandParamType.Number, "Position in beats (quarter notes), >= 0.", true)], "null", false),
            a => { s.Locate(a.Number("beat")); return null; });
        // The handler result comes from TransportJson applied to a state snapshot read at call
        // time.
        r.Register(new("transport.state", "Transport State", "Current transport state.", [],
            "{ playing, recording, countingIn, beat, bar, beatInBar, seconds, tempo, numerator, denominator, loop }", false),
            _ => TransportJson(s.GetTransportState()));
        r.Register(new("metronome.set", "Set Metronome", "Turn the metronome on or off.",
            [Param("enabled", CommandParamType.Boolean, "Metronome on.", true),
             Param("volume", CommandParamType.Number, "Click volume 0..1.", false)], "null", false),
            a => { s.SetMetronome(a.Boolean("enabled"), a.OptionalNumber("volume")); return null; });
        // The toggle reads the current TransportSettings.Metronome and writes its negation. Volume
        // is passed as null, the same value metronome.set passes when "volume" is omitted.
        r.Register(new("metronome.toggle", "Toggle Metronome", "Toggle the metronome.", [], "null", false),
            _ => { s.SetMetronome(!s.TransportSettings.Metronome, null); return null; });
        r.Register(new("transport.setPreRoll", "Set Pre-Roll",
            "Bars played before the record position when recording starts from a stop (0, 1, 2 or 4); only the part from the record position is recorded.",
            [Param("bars", CommandParamType.Integer, "0, 1, 2 or 4 bars.", true)], "null", false),
            a =>
            {
                // The value is checked against PreRollChoices before the session is touched. For
                // example, bars = 3 throws ArgumentException and SetPreRoll is never called.
                int bars = a.Integer("bars");
                if (!TransportSettings.PreRollChoices.Contains(bars)) throw new ArgumentException("Pre-roll must be 0, 1, 2 or 4 bars.");
                s.SetPreRoll(bars);
                return null;
            });
        // Unlike pre-roll, the bar count goes to SetCountIn without a check in this handler.
        r.Register(new("metronome.setCountIn", "Set Count-In",
            "Bars of count-in before recording (0, 1, 2 or 4).",
            [Param("bars", CommandParamType.Integer, "Bars of count-in, 0..8.", true)], "null", false),
            a => { s.SetCountIn(a.Integer("bars")); return null; });
    }

    static void RegisterSong(CommandRegistry r, DawSession s)
    {
        r.Register(new("song.setTempo", "Set Tempo", "Set the song tempo.",
            [Param("bpm", CommandParamType.Number, "Tempo in BPM, 20..999.", true)], "null", true),
            a => { s.SetTempo(a.Number("bpm"), true); return null; });
        r.Register(new("song.setTimeSignature", "Set Time Signature", "Set the song time signature.",
            [Param("numerator", CommandParamType.Integer, "Beats per bar, 1..99.", true),
             Param("denominator", CommandParamType.Integer, "Note value: 1, 2, 4, 8, 16 or 32.", true)], "null", true),
            a => { s.SetTimeSignature(a.Integer("numerator"), a.Integer("denominator")); return null; });
        // OptionalBoolean and OptionalNumber pass null for omitted values. For example, sending
        // only "end" forwards (null, null, end) to SetLoop.
        r.Register(new("song.setLoop", "Set Loop", "Change the loop region; omitted values stay unchanged.",
            [Param("enabled", CommandParamType.Boolean, "Loop on.", false),
             Param("start", CommandParamType.Number, "Loop start in beats.", false),
             Param("end", CommandParamType.Number, "Loop end in beats.", false)], "null", true),
            a => { s.SetLoop(a.OptionalBoolean("enabled"), a.OptionalNumber("start"), a.OptionalNumber("end")); return null; });
        // Reads Project.Loop.Enabled and passes its negation, with null start and end so the
        // region is left as SetLoop treats omitted values.
        r.Register(new("song.toggleLoop", "Toggle Loop", "Toggle the loop.", [], "null", true),
            _ => { s.SetLoop(!s.Project.Loop.Enabled, null, null); return null; });
        r.Register(new("song.setPunch", "Set Punch In/Out",
            "Punch In: armed tracks start recording at the loop start. Punch Out: they stop at the loop end. The loop region is the punch region, also with the loop off; audio is cut to the sample.",
            [Param("punchIn", CommandParamType.Boolean, "Punch In on.", false),
             Param("punchOut", CommandParamType.Boolean, "Punch Out on.", false)], "null", true),
            a => { s.SetPunch(a.OptionalBoolean("punchIn"), a.OptionalBoolean("punchOut")); return null; });
        // Each punch toggle flips one flag from Project.Loop and passes null for the other, so the
        // other flag is sent as omitted.
        r.Register(new("song.togglePunchIn", "Toggle Punch In", "Toggle Punch In (record from the loop start).", [], "null", true),
            _ => { s.SetPunch(!s.Project.Loop.PunchIn, null); return null; });
        r.Register(new("song.togglePunchOut", "Toggle Punch Out", "Toggle Punch Out (stop recording at the loop end).", [], "null", true),
            _ => { s.SetPunch(null, !s.Project.Loop.PunchOut); return null; });
        // The flag is forwarded to SetLoopSkip unchanged.
        r.Register(new("song.setLoopSkip", "Skip Loop",
            "Inverse loop (as in Cubase): playback jumps over the loop region. Turning it on also turns the loop on.",
            [Param("skip", CommandParamType.Boolean, "Skip the loop region.", true)], "null", true),
            a => { s.SetLoopSkip(a.Boolean("skip")); return null; });
        // The whole result is built by SongJson from the session.
        r.Register(new("song.info", "Song Info", "Tempo, time signature, loop and tracks of the song.", [],
            "{ tempo, numerator, denominator, loop, tracks: [...] }", false), _ => SongJson(s));
    }
}
