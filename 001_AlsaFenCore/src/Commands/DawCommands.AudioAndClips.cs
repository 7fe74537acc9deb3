/*
 * Registers the DAW's audio-device and clip commands in a CommandRegistry. Each entry pairs a
 * CommandInfo (name, title, description, parameters, result shape) with a handler lambda that
 * captures the DawSession. Each handler reads typed arguments, clamps some of them, calls into the
 * session or engine, and returns a JsonNode or null. The handlers run later, when the registry
 * invokes a command, so they read the session's state at call time rather than at registration
 * time. Commands that change the project are flagged Undoable, while the query commands are not.
 */
using System.Text.Json.Nodes;
using AlsaFen.Engine;
using AlsaFen.Engine.Interop;
using AlsaFen.Core.Model;
namespace AlsaFen.Core.Commands;

/// <summary>Registers all DAW commands.</summary>
public static partial class DawCommands
{
    /// <summary>
    /// Adds three device-level commands. The test tone and status go through the session's engine,
    /// while the device list comes from a static call on AudioEngine.
    /// </summary>
    private static void RegisterAudio(CommandRegistry r, DawSession s)
    {
        // This entry is excluded from scripts by AllowInScripts = false; the lambda below has the
        // same shape as every other handler.
        r.Register(new CommandInfo("audio.setTestTone", "Audio Test Tone", "Enable or disable the 440Hz device test signal.", [Param("enabled", CommandParamType.Boolean, "Test tone enabled.", true)], "null") { AllowInScripts = false }, a =>
        {
            // Only the enabled flag comes from the caller. The frequency 440 and the second fixed
            // value are passed unchanged on every call.
            s.Engine.SetTestTone(a.Boolean("enabled"), 440f, 0.25f);
            return null;
        });
        // No session state is needed here. The device list is enumerated afresh on each call, so
        // devices that appear or vanish show up the next time.
        r.Register(new CommandInfo("audio.listDevices", "List Audio Devices", "Available audio output devices.", [], "[{ id, name, outputChannels, currentSampleRate, isDefault, sampleRates }]"), _ =>
        {
            // With no devices the result is an empty JSON array, not null.
            var devices = new JsonArray();
            // One object per device is built. Each sample rate is cast to JsonNode so the
            // JsonArray constructor accepts the array of them.
            foreach (var d in AudioEngine.ListOutputDevices())
                devices.Add(new JsonObject
                {
                    ["id"] = d.Id,
                    ["name"] = d.Name,
                    ["outputChannels"] = d.OutputChannels,
                    ["currentSampleRate"] = d.CurrentSampleRate,
                    ["isDefault"] = d.IsDefault,
                    ["sampleRates"] = new JsonArray(d.SampleRates.Select(x => (JsonNode)x).ToArray())
                });
            return devices;
        });
        // This is read-only and not undoable; it reports one snapshot of the engine's audio state.
        r.Register(new CommandInfo("audio.status", "Audio Status", "Current audio device state.", [], "{ running, deviceId, deviceName, sampleRate, bufferSize }"), _ =>
        {
            // The status is fetched once, so all five fields come from the same snapshot.
            var status = s.Engine.GetAudioStatus();
            return new JsonObject
            {
                ["running"] = status.Running,
                ["deviceId"] = status.DeviceId,
                ["deviceName"] = status.DeviceName,
                ["sampleRate"] = status.SampleRate,
                ["bufferSize"] = status.BufferSize
            };
        });
    }

    /// <summary>
    /// As an expression-bodied property, this evaluates Param on every read, and it marks clipId as
    /// required.
    /// </summary>
    private static CommandParameter ClipIdParam
        => Param("clipId", CommandParamType.Integer, "Clip id.", true);

    /// <summary>
    /// Callers can replace the default description and make the list required; by default noteIds
    /// is optional.
    /// </summary>
    private static CommandParameter NoteIdsParam(string what = "Notes to change; omit for all notes of the clip.", bool required = false)
        => Param("noteIds", CommandParamType.IntegerList, what, required);

    /// <summary>
    /// Registers the clip commands. Everything that edits clips is flagged Undoable;
    /// clip.silenceRegions, clip.select, clip.selection and clip.list only read or select and are
    /// not. The multi-clip commands share one rule: a missing or empty "clips" array falls back to
    /// the session's current selection.
    /// </summary>
    private static void RegisterClips(CommandRegistry r, DawSession s)
    {
        // The track and clip ids go through unchanged; the session finds the clip and sets the
        // flag.
        r.Register(new CommandInfo("clip.setEnabled", "Activate/Deactivate Clip", "Enable or disable playback of an Arrangement or Session clip.", [TrackIdParam, ClipIdParam, Param("enabled", CommandParamType.Boolean, "Clip active.", true)], "null", Undoable: true), a =>
        {
            s.SetClipEnabled(a.Id("trackId"), a.Id("clipId"), a.Boolean("enabled"));
            return null;
        });
        r.Register(new CommandInfo("clip.create", "Insert MIDI Clip", "Create a MIDI clip; overlapped clips are trimmed.", [TrackIdParam, Param("start", CommandParamType.Number, "Start in beats.", true), Param("length", CommandParamType.Number, "Length in beats.", true), Param("name", CommandParamType.String, "Clip name (default: track name).", false)], "{ clipId }", Undoable: true), a =>
        {
            // A negative start is raised to 0, so the clip never begins before the song start.
            var start = Math.Max(0.0, a.Double("start"));
            // The length has a floor of 1/16 beat (0.0625). For example, a length of 0 or -3
            // becomes 0.0625, while 4 stays 4. When "name" is absent, null is passed instead of a
            // name.
            var length = Math.Max(1.0 / 16.0, a.Double("length"));
            // Overlapping clips on the track are trimmed by the session before the new clip is
            // added, so the new clip is never trimmed itself.
            return new JsonObject { ["clipId"] = s.CreateMidiClip(a.Id("trackId"), start, length, a.Has("name") ? a.String("name") : null) };
        });
        r.Register(new CommandInfo("clip.delete", "Delete Clip", "Delete a clip.", [TrackIdParam, ClipIdParam], "null", Undoable: true), a =>
        {
            s.DeleteClip(a.Id("trackId"), a.Id("clipId"));
            return null;
        });
        // The start is floored at 0. When toTrackId is absent, null is passed in its place.
        r.Register(new CommandInfo("clip.move", "Move Clip", "Move a clip in time and/or to another MIDI track.", [TrackIdParam, ClipIdParam, Param("start", CommandParamType.Number, "New start in beats.", true), Param("toTrackId", CommandParamType.Integer, "Destination track id.", false)], "null", Undoable: true), a =>
        {
            // The track, clip and target types must match; the session throws before anything
            // is changed, and moves the clip's group mates by the same delta.
            s.MoveClip(a.Id("trackId"), a.Id("clipId"), Math.Max(0.0, a.Double("start")),
                a.Has("toTrackId") ? a.Id("toTrackId") : null);
            return null;
        });
        // Unlike clip.move, this command collects every move first and hands them to the session
        // together.
        r.Register(new CommandInfo("clips.move", "Move Clips", "Move multiple clips in time and/or across tracks atomically.", [Param("moves", CommandParamType.Json, "Array of { trackId, clipId, start, toTrackId? } objects.", true)], "null", Undoable: true), a =>
        {
            var arr = a.JsonArray("moves");
            // A missing or empty array returns at once, without calling the session.
            if (arr == null || arr.Count == 0)
                return null;
            var moves = new List<(ulong TrackId, ulong ClipId, double NewStart, ulong? NewTrackId)>();
            foreach (var n in arr)
            {
                // Array elements that are not objects are skipped silently rather than rejected.
                if (n is not JsonObject entry) continue;
                // A missing trackId or clipId throws before MoveClips is reached, so a bad entry
                // anywhere in the array means none of the moves is applied.
                var trackId = entry["trackId"]?.GetValue<ulong>() ?? throw new ArgumentException("Missing trackId.");
                var clipId = entry["clipId"]?.GetValue<ulong>() ?? throw new ArgumentException("Missing clipId.");
                // Duplicates are dropped and the first entry for a track/clip pair wins. For
                // example, two entries for track 3, clip 7 with starts 4 and 8 keep only start 4.
                // The check scans the list gathered so far for each entry.
                if (moves.Any(m => m.TrackId == trackId && m.ClipId == clipId)) continue;
                // A missing start becomes 0 and a negative start is raised to 0. For example, -2
                // becomes 0.
                var start = Math.Max(0.0d, entry["start"]?.GetValue<double>() ?? 0.0d);
                // The value is read as a nullable ulong, so an absent toTrackId stays null in the
                // tuple.
                var toTrackId = entry["toTrackId"]?.GetValue<ulong?>();
                moves.Add((trackId, clipId, start, toTrackId));
            }

            // All moves go to the session in one call: one undo step, atomically.
            s.MoveClips(moves);
            return null;
        });
        r.Register(new CommandInfo("clip.resize", "Resize Clip", "Change the clip length (end edge).", [TrackIdParam, ClipIdParam, Param("length", CommandParamType.Number, "New length in beats.", true)], "null", Undoable: true), a =>
        {
            // Length is clamped to at least 1/16 beat; the session changes group mates by the same
            // delta.
            s.ResizeClip(a.Id("trackId"), a.Id("clipId"), Math.Max(1.0 / 16.0, a.Double("length")));
            return null;
        });
        r.Register(new CommandInfo("clip.trimStart", "Resize Clip", "Move the clip start edge; notes keep their song positions.", [TrackIdParam, ClipIdParam, Param("start", CommandParamType.Number, "New start in beats.", true)], "null", Undoable: true), a =>
        {
            // Moves the start edge: the content stays at the same song position.
            s.TrimClipStart(a.Id("trackId"), a.Id("clipId"), Math.Max(0.0, a.Double("start")));
            return null;
        });
        // These parameters are shared by clip.sliceShuffle and clip.sliceToSampler, and both parse
        // them through SliceOptionsOf. The defaults named in the descriptions are not applied in
        // this file.
        CommandParameter[] sliceParams =
        [
            TrackIdParam, ClipIdParam,
            Param("mode", CommandParamType.String, "Where to cut: \"grid\", \"transients\", \"bars\" or \"equal\".", true),
            Param("grid", CommandParamType.Number, "Grid step in beats (grid mode, default 0.25 = 1/16; 1/6 for 1/16 triplets).", false),
            Param("sensitivity", CommandParamType.Number, "Transient sensitivity 0..1 (default 0.5).", false),
            Param("bars", CommandParamType.Integer, "Bars per slice (bars mode, default 1).", false),
            Param("count", CommandParamType.Integer, "Number of equal slices (equal mode, default 8).", false),
            Param("order", CommandParamType.String, "How slices move: \"random\" (default), \"none\" (slice only), \"reverse\", \"swapPairs\" or \"rotate\".", false),
            Param("amount", CommandParamType.Number, "Share of slices that move 0..1 (default 1).", false),
            Param("anchorEvery", CommandParamType.Integer, "Keep slices 0, N, 2N… in place (0 — none).", false),
            Param("reverseChance", CommandParamType.Number, "Chance 0..1 that a slice plays backwards.", false),
            Param("repeatChance", CommandParamType.Number, "Chance 0..1 that the previous slice repeats (stutter).", false),
            Param("dropChance", CommandParamType.Number, "Chance 0..1 that a slice is left out (a gap).", false),
            Param("pitchChance", CommandParamType.Number, "Chance 0..1 that a slice is pitched.", false),
            Param("pitchRange", CommandParamType.Number, "Largest pitch change in semitones (default 12).", false),
            Param("gainChance", CommandParamType.Number, "Chance 0..1 that a slice is quieter.", false),
            Param("gainRange", CommandParamType.Number, "Largest cut in dB (default 6).", false),
            Param("seed", CommandParamType.Integer, "Random seed for a repeatable result.", false)
        ];
        // The handler is a single expression. Each id returned by SliceAndShuffle is wrapped with
        // JsonValue.Create into the clipIds array, in the order the session returns them.
        r.Register(new CommandInfo("clip.sliceShuffle", "Slice and Shuffle", "Slice an audio clip on the grid, at its transients, by bars or into equal parts, and reorder the slices within the clip (random, reverse, swapped pairs, rotated or not at all) — optionally reversing, repeating, dropping, pitching or turning down slices by chance.", sliceParams, "{ clipIds }", Undoable: true), a => new JsonObject
        {
            ["clipIds"] = new JsonArray(s.SliceAndShuffle(a.Id("trackId"), a.Id("clipId"), SliceOptionsOf(a))
                .Select(id => (JsonNode)JsonValue.Create(id)).ToArray())
        });
        r.Register(new CommandInfo("clip.sliceToSampler", "Slice to Sampler", "Cut an audio clip into slices (at most 32) in a Sampler on a new MIDI track, with a MIDI clip that plays them in the given order where the clip was.", sliceParams, "{ trackId, clipId }", Undoable: true), a =>
        {
            // The session returns a new track id and clip id as a tuple, and both are passed back
            // to the caller.
            var (trackId, clipId) = s.SliceToSampler(a.Id("trackId"), a.Id("clipId"), SliceOptionsOf(a));
            return new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId };
        });
        // These parameters are shared by clip.stripSilence and clip.silenceRegions. Both read them
        // through StripOptions, so the analysis sees the same settings as the edit.
        CommandParameter[] stripParams =
        [
            Param("threshold", CommandParamType.Number, "Silence threshold, dBFS peak (−96…0, default −45).", false),
            Param("minSilence", CommandParamType.Number, "Shortest silence that is removed, ms (default 250).", false),
            Param("minSound", CommandParamType.Number, "Shorter sounds (clicks) are removed too, ms (default 40).", false),
            Param("preRoll", CommandParamType.Number, "Audio kept before each sound, ms (default 10).", false),
            Param("postRoll", CommandParamType.Number, "Audio kept after each sound, ms (default 80).", false),
            Param("fade", CommandParamType.Number, "Fade at the cuts, ms (default 5).", false),
            Param("closeGaps", CommandParamType.Boolean, "Move the pieces together so no gaps are left (default false).", false),
        ];
        // The parameter list is the optional "clips" array followed by the spread of stripParams.
        r.Register(new CommandInfo("clip.stripSilence", "Strip Silence", "Cut the silence out of audio clips: quiet parts are removed, the sounding pieces stay in place (or close up with closeGaps) with short fades.", [Param("clips", CommandParamType.Json, "Array of [trackId, clipId]; default — the selected clips.", false), .. stripParams], "{ clipIds }", Undoable: true), a =>
        {
            // With no clips given, the current selection is used. Each element must be a
            // two-element array of [trackId, clipId].
            var targets = a.JsonArray("clips") is { Count: > 0 } ? ClipList(a, s) : [.. s.SelectedClips];
            // The ids returned by StripSilence are wrapped one by one into the clipIds array.
            return new JsonObject
            {
                ["clipIds"] = new JsonArray(s.StripSilence(targets, StripOptions(a)).Select(id => (JsonNode)JsonValue.Create(id)).ToArray()),
            };
        });
        // This is not undoable; it runs the same analysis as Strip Silence with the same options,
        // without editing the clip.
        r.Register(new CommandInfo("clip.silenceRegions", "Find Silence", "The parts of an audio clip that Strip Silence would keep (song beats), without changing anything.", [TrackIdParam, ClipIdParam, .. stripParams], "{ regions: [[start, end]], keptBeats }"), a =>
        {
            var analysis = s.AnalyzeSilence(a.Id("trackId"), a.Id("clipId"), StripOptions(a));
            // Each kept region becomes a two-element [start, end] array. keptBeats is passed
            // through from the analysis as it is.
            return new JsonObject
            {
                ["regions"] = new JsonArray(analysis.Regions.Select(p =>
                    (JsonNode)new JsonArray(p.Start, p.End)).ToArray()),
                ["keptBeats"] = analysis.KeptBeats,
            };
        });
        r.Register(new CommandInfo("clip.slip", "Slip Clip Content", "Move the audio inside an audio clip (the clip stays in place; the file is not changed).", [TrackIdParam, ClipIdParam, Param("beats", CommandParamType.Number, "Shift in beats (positive — later).", true)], "null", Undoable: true), a =>
        {
            // A positive beats value moves the audio later inside the clip.
            s.SlipClip(a.Id("trackId"), a.Id("clipId"), a.Double("beats"));
            return null;
        });
        // The handler returns the id of the copy the session creates.
        r.Register(new CommandInfo("clip.duplicate", "Duplicate Clip", "Place a copy right after the clip.", [TrackIdParam, ClipIdParam], "{ clipId }", Undoable: true), a => new JsonObject { ["clipId"] = s.DuplicateClip(a.Id("trackId"), a.Id("clipId")) });
        // The split beat reaches the session unclamped, and the handler returns the clip id the
        // session reports.
        r.Register(new CommandInfo("clip.split", "Split Clip", "Split a clip at a song position.", [TrackIdParam, ClipIdParam, Param("beat", CommandParamType.Number, "Split position in beats.", true)], "{ clipId }", Undoable: true), a => new JsonObject { ["clipId"] = s.SplitClip(a.Id("trackId"), a.Id("clipId"), a.Double("beat")) });
        // "from" and "to" are optional and read through OptionalNumber. They reach Consolidate
        // unclamped, together with the track id.
        r.Register(new CommandInfo("clip.consolidate", "Consolidate", "Consolidate selected clips or time selection into a new clip (MIDI on MIDI tracks, Audio on Audio tracks, Cmd/Ctrl+J).", [TrackIdParam, Param("from", CommandParamType.Number, "Start beat.", false), Param("to", CommandParamType.Number, "End beat.", false)], "{ clipId }", Undoable: true), a => new JsonObject
        {
            ["clipId"] = s.Consolidate(a.Id("trackId"), a.OptionalNumber("from"), a.OptionalNumber("to"))
        });
        r.Register(new CommandInfo("clip.rename", "Rename Clip", "Rename a clip.", [TrackIdParam, ClipIdParam, Param("name", CommandParamType.String, "New name.", true)], "null", Undoable: true), a =>
        {
            // The name is passed as given; the handler does not check it for being empty.
            s.RenameClip(a.Id("trackId"), a.Id("clipId"), a.String("name"));
            return null;
        });
        // The color string is not checked against the #RRGGBB form here; it reaches the session as
        // given unless it is empty.
        r.Register(new CommandInfo("clip.setColor", "Set Clip Color", "Set a clip color (empty: track color).", [TrackIdParam, ClipIdParam, Param("color", CommandParamType.String, "Color as #RRGGBB, or empty.", true)], "null", Undoable: true), a =>
        {
            // An empty or missing color stands for the track color.
            s.SetClipColor(a.Id("trackId"), a.Id("clipId"), a.String("color", "") is { Length: > 0 } color ? color : null);
            return null;
        });
        // "start" defaults to 0 when omitted and reaches the session without clamping. "trackId"
        // becomes null when absent.
        r.Register(new CommandInfo("audio.import", "Import Audio", "Import an audio file (WAV, AIFF, FLAC, MP3, OGG Vorbis) as a clip; without an audio track id a new track is created.", [Param("path", CommandParamType.String, "Path to the audio file.", true), Param("start", CommandParamType.Number, "Start in beats (default 0).", false), Param("trackId", CommandParamType.Integer, "Audio track id.", false)], "{ trackId, clipId }", Undoable: true), a =>
        {
            // If no audio track id is given, a new audio track is created and named after the file.
            var (trackId, clipId) = s.ImportAudio(a.String("path"), a.Double("start", 0), a.Has("trackId") ? a.Id("trackId") : null);
            return new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId };
        });
        r.Register(new CommandInfo("clip.setGain", "Set Clip Gain", "Set the gain of an audio clip.", [TrackIdParam, ClipIdParam, Param("db", CommandParamType.Number, "Gain in dB, -70 .. +24.", true)], "null", Undoable: true), a =>
        {
            // dB is clamped to -70…+24 when stored.
            s.SetClipGain(a.Id("trackId"), a.Id("clipId"), a.Double("db"));
            return null;
        });
        // The handler does not check that "from" comes before "to" or limit the dB value; all
        // three numbers reach SetClipRangeGain as given.
        r.Register(new CommandInfo("clip.setRangeGain", "Set Range Volume", "Change the volume of a range inside an audio clip (as in Cubase): adds dB between two song positions, with 10 ms ramps.", [TrackIdParam, ClipIdParam, Param("from", CommandParamType.Number, "Range start in beats (song).", true), Param("to", CommandParamType.Number, "Range end in beats (song).", true), Param("db", CommandParamType.Number, "Change in dB (negative — quieter).", true)], "null", Undoable: true), a =>
        {
            s.SetClipRangeGain(a.Id("trackId"), a.Id("clipId"), a.Double("from"), a.Double("to"), a.Double("db"));
            return null;
        });
        r.Register(new CommandInfo("clip.resetEnvelope", "Reset Clip Volume", "Remove the volume envelope of an audio clip.", [TrackIdParam, ClipIdParam], "null", Undoable: true), a =>
        {
            // The handler only names the clip; the session removes its volume envelope.
            s.ResetClipEnvelope(a.Id("trackId"), a.Id("clipId"));
            return null;
        });
        r.Register(new CommandInfo("clip.setFades", "Set Fades", "Set fade-in/out lengths of an audio clip (beats); omitted values stay.", [TrackIdParam, ClipIdParam, Param("fadeIn", CommandParamType.Number, "Fade-in length in beats.", false), Param("fadeOut", CommandParamType.Number, "Fade-out length in beats.", false)], "null", Undoable: true), a =>
        {
            // An omitted fade keeps its current value.
            var current = s.Project.FindTrack(a.Id("trackId"))?.FindClip(a.Id("clipId")) as AudioClipModel;
            // An explicit value wins, then the clip's current value. For example, fadeIn 0.5 with
            // fadeOut omitted and a current fadeOut of 1.0 sends (0.5, 1.0).
            s.SetClipFades(a.Id("trackId"), a.Id("clipId"), a.OptionalNumber("fadeIn") ?? current?.FadeIn,
                a.OptionalNumber("fadeOut") ?? current?.FadeOut);
            return null;
        });
        r.Register(new CommandInfo("clip.setReverse", "Reverse Clip", "Play an audio clip backwards.", [TrackIdParam, ClipIdParam, Param("reverse", CommandParamType.Boolean, "Reversed.", true)], "null", Undoable: true), a =>
        {
            // The flag goes through unchanged; reversing happens at playback, not here.
            s.SetClipReverse(a.Id("trackId"), a.Id("clipId"), a.Boolean("reverse"));
            return null;
        });
        r.Register(new CommandInfo("clip.setWarp", "Warp Clip", "Turn warping (time-stretch following the tempo) on or off for an audio clip.", [TrackIdParam, ClipIdParam, Param("warp", CommandParamType.Boolean, "Warped.", true)], "null", Undoable: true), a =>
        {
            // The flag is passed as given; the session switches warping on the clip.
            s.SetClipWarp(a.Id("trackId"), a.Id("clipId"), a.Boolean("warp"));
            return null;
        });
        r.Register(new CommandInfo("clip.setWarpMode", "Set Warp Mode", "Warp mode of a warped audio clip: complex (time-stretch, any material) or beats (segments at the clip's hitpoints or at a beat division play at their own speed — drums and loops).", [TrackIdParam, ClipIdParam, Param("mode", CommandParamType.String, "complex | beats.", true)], "null", Undoable: true), a =>
        {
            // Only "offline" or "beats" select WarpMode.Beats. Everything else becomes Complex,
            // including a missing mode, "complex" and different casing. For example, "Beats" maps
            // to Complex because the pattern match is case-sensitive.
            var mode = a.String("mode", "") is "offline" or "beats" ? WarpMode.Beats : WarpMode.Complex;
            s.SetClipWarpMode(a.Id("trackId"), a.Id("clipId"), mode);
            return null;
        });
        // These parameters are used only by clip.setBeatsOptions below.
        CommandParameter[] beatsParams =
        [
            TrackIdParam, ClipIdParam,
            Param("preserve", CommandParamType.Number, "0 (transients) or 1/32..16 beats.", false),
            Param("loop", CommandParamType.String, "off | forward | backForth.", false),
            Param("envelope", CommandParamType.Number, "0..1.", false)
        ];
        r.Register(new CommandInfo("clip.setBeatsOptions", "Set Beats Options", "Beats warp mode: preserve (0 — the clip's hitpoints, else a division in beats, e.g. 0.25 = 1/16), what a segment does once its audio runs out (loop: off | forward | backForth) and the transient envelope (0..1, 1 — no decay). Omitted values stay.", beatsParams, "null", Undoable: true), a =>
        {
            // The match is case-sensitive. A missing or unrecognised loop string gives null, which
            // is the same as leaving loop out.
            BeatsLoop? loop = a.String("loop", "") switch
            {
                "off" => BeatsLoop.Off,
                "forward" => BeatsLoop.Forward,
                "backForth" => BeatsLoop.BackAndForth,
                _ => null
            };
            // "preserve" is floored at 0, so -1 becomes 0, and "envelope" is clamped to 0..1, so
            // 1.4 becomes 1.0. An omitted value passes null instead.
            s.SetClipBeatsOptions(a.Id("trackId"), a.Id("clipId"),
                a.OptionalNumber("preserve") is double p ? Math.Max(0.0, p) : null, loop,
                a.OptionalNumber("envelope") is double d ? Math.Clamp(d, 0.0, 1.0) : null);
            return null;
        });
        r.Register(new CommandInfo("clip.convertToSampler", "Convert to Sampler", "Convert an audio clip into a new MIDI track with Sampler instrument.", [Param("trackId", CommandParamType.Integer, "Audio track id."), Param("clipId", CommandParamType.Integer, "Audio clip id.")], "{ trackId, clipId }", Undoable: true), a =>
        {
            // The session returns the new MIDI track and clip ids, and both are sent back.
            var (trackId, clipId) = s.ConvertAudioClipToSampler(a.Id("trackId"), a.Id("clipId"));
            return new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId };
        });
        // The handler returns the index the session assigns to the new marker.
        r.Register(new CommandInfo("warp.addMarker", "Add Warp Marker", "Add a warp marker at a beat (from the clip start).", [TrackIdParam, ClipIdParam, Param("beat", CommandParamType.Number, "Position in beats from the clip start.", true)], "{ index }", Undoable: true), a => new JsonObject { ["index"] = s.AddWarpMarker(a.Id("trackId"), a.Id("clipId"), a.Double("beat")) });
        r.Register(new CommandInfo("warp.moveMarker", "Move Warp Marker", "Move a warp marker to another beat; its audio position stays.", [TrackIdParam, ClipIdParam, Param("index", CommandParamType.Integer, "Marker index.", true), Param("beat", CommandParamType.Number, "New beat from the clip start.", true)], "null", Undoable: true), a =>
        {
            // The index and beat are passed unchecked; the session works with the marker at that
            // index.
            s.MoveWarpMarker(a.Id("trackId"), a.Id("clipId"), a.Integer("index"), a.Double("beat"));
            return null;
        });
        r.Register(new CommandInfo("warp.removeMarker", "Delete Warp Marker", "Delete a warp marker (at least two remain).", [TrackIdParam, ClipIdParam, Param("index", CommandParamType.Integer, "Marker index.", true)], "null", Undoable: true), a =>
        {
            // The index goes through unchecked; the session decides whether the marker can be
            // removed.
            s.RemoveWarpMarker(a.Id("trackId"), a.Id("clipId"), a.Integer("index"));
            return null;
        });
        r.Register(new CommandInfo("clip.setOriginalTempo", "Set Clip Tempo", "Set the original tempo of a warped clip (Seg. BPM).", [TrackIdParam, ClipIdParam, Param("bpm", CommandParamType.Number, "Original tempo of the audio, BPM.", true)], "null", Undoable: true), a =>
        {
            // The tempo is clamped to 1..999 BPM. For example, 0 becomes 1 and 1200 becomes 999.
            s.SetClipOriginalTempo(a.Id("trackId"), a.Id("clipId"), Math.Clamp(a.Double("bpm"), 1.0, 999.0));
            return null;
        });
        r.Register(new CommandInfo("clip.select", "Select Clip", "Show a clip in the detail view; add: true adds it to (or removes it from) the selection.", [TrackIdParam, ClipIdParam, Param("add", CommandParamType.Boolean, "Toggle the clip in the current selection.", false)], "null"), a =>
        {
            // "add" defaults to false. When true, the clip is toggled in the selection; otherwise
            // SelectClip is called for it alone.
            if (a.Boolean("add", false))
                s.ToggleClipSelection(a.Id("trackId"), a.Id("clipId"));
            else
                s.SelectClip(a.Id("trackId"), a.Id("clipId"));
            return null;
        });
        // The selection is listed in the order of SelectedClips, with one { trackId, clipId }
        // object per entry.
        r.Register(new CommandInfo("clip.selection", "Clip Selection", "Selected clips (the last one is shown in the detail view).", [], "[{ trackId, clipId }]"), a => new JsonArray(s.SelectedClips.Select(c => (JsonNode)new JsonObject { ["trackId"] = c.Track, ["clipId"] = c.Clip }).ToArray()));
        r.Register(new CommandInfo("clips.setFades", "Set Fades", "Set fade-in/out lengths (beats) of several audio clips at once; omitted values stay per clip.", [Param("clips", CommandParamType.Json, "Array of [trackId, clipId]; default — the selected clips.", false), Param("fadeIn", CommandParamType.Number, "Fade-in length in beats.", false), Param("fadeOut", CommandParamType.Number, "Fade-out length in beats.", false)], "null", Undoable: true), a =>
        {
            // Unlike clip.setFades, no current fade values are looked up here. OptionalNumber
            // results, which may be null, are passed as they are for the session to apply per
            // clip.
            var targets = a.JsonArray("clips") is { Count: > 0 } ? ClipList(a, s) : [.. s.SelectedClips];
            // One undo step covers every clip; non-audio clips in the list are skipped.
            s.SetClipsFades(targets, a.OptionalNumber("fadeIn"), a.OptionalNumber("fadeOut"));
            return null;
        });
        r.Register(new CommandInfo("clips.delete", "Delete Clips", "Delete several clips at once.", [Param("clips", CommandParamType.Json, "Array of [trackId, clipId]; default — the selected clips.", false)], "null", Undoable: true), a =>
        {
            // The targets are gathered before the undo group opens. A selection fallback therefore
            // lists every selected clip before any of them is deleted.
            var targets = a.JsonArray("clips") is { Count: > 0 } ? ClipList(a, s) : [.. s.SelectedClips];
            // One undo step covers every deletion.
            using (s.BeginUndoGroup("Delete Clips"))
                foreach (var (trackId, clipId) in targets)
                    s.DeleteClip(trackId, clipId);
            return null;
        });
        r.Register(new CommandInfo("clip.list", "List Clips", "Clips of a track.", [TrackIdParam], "[{ clipId, name, start, length, notes }]"), a =>
        {
            // An unknown track throws an ArgumentException that names the id, instead of returning
            // an empty list.
            var track = s.Project.FindTrack(a.Id("trackId")) ?? throw new ArgumentException($"Unknown track id {a.Id("trackId")}.");
            // Each clip becomes one object, in the order of track.Clips.
            return new JsonArray(track.Clips.Select(c => (JsonNode)new JsonObject
            {
                // "notes" holds the note count for a MidiClipModel and null for any other clip,
                // which serializes as JSON null. For example, an audio clip gives "notes": null.
                ["clipId"] = c.Id,
                ["name"] = c.Name,
                ["start"] = c.Start,
                ["length"] = c.Length,
                ["notes"] = c is MidiClipModel mc ? mc.Notes.Count : (int?)null
            }).ToArray());
        });
    }
}
