/*
 * Binds the track, master and meter commands to one session. Each Register call pairs a
 * CommandInfo, which holds the id, title, help text, parameters and result shape, with a lambda.
 * The lambda reads typed arguments, turns string choices and 1-based channel numbers into the
 * session's values, and makes a single call on the captured session `s`. Commands that create or
 * replace a track return its id in a JsonObject, and most setters return null. The three render
 * variants go through RegisterAsync and await the session. They and the cancel command are flagged
 * not undoable and not allowed in scripts.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

/// <summary>The DAW's command set, built on <see cref="DawSession"/>.</summary>
public static partial class DawCommands
{
    #region Registration

    /// <summary>Registers the track, master and meter commands for <paramref name="s"/>.</summary>
    static void RegisterTracks(CommandRegistry r, DawSession s)
    {
        // The id returned by DuplicateTrack, which is the new track's id, goes back under
        // "trackId" so the caller can address the copy right away.
        r.Register(new CommandInfo("track.duplicate", "Duplicate Track", "Duplicate a channel or group, its clips, instruments, effects and modulation.",
            [TrackIdParam], "{ trackId }"),
            a => new JsonObject { ["trackId"] = s.DuplicateTrack(a.Id("trackId")) });
        // The "type" string is matched exactly and is case-sensitive. Any other value, such as
        // "Audio", is rejected before the session is touched.
        r.Register(new CommandInfo("track.create", "Create Track", "Create an audio, MIDI or group track after the selected one, or a return track at the end.",
            [Param("type", CommandParamType.String, "'audio', 'midi', 'group' or 'return'.", required: true),
             Param("index", CommandParamType.Integer, "Insert position (0-based).", required: false)], "{ trackId }"),
            a =>
            {
                // The discard arm captures the unmatched string so that the exception message
                // names it.
                var type = a.String("type") switch
                {
                    "audio" => TrackType.Audio,
                    "midi" => TrackType.Midi,
                    "group" => TrackType.Group,
                    "return" => TrackType.Return,
                    var other => throw new ArgumentException($"Unknown track type '{other}'.")
                };
                // The Has check means a missing "index" reaches CreateTrack as null rather than
                // being read as an integer. The session then picks the default spot, which the
                // help text gives as after the selected track, or at the end for a return.
                return new JsonObject { ["trackId"] = s.CreateTrack(type, a.Has("index") ? a.Integer("index") : null) };
            });
        // Deletion returns no payload, so the result shape is "null".
        r.Register(new CommandInfo("track.delete", "Delete Track", "Delete a track.", [TrackIdParam], "null"),
            a => { s.DeleteTrack(a.Id("trackId")); return null; });
        // The integer list is converted element by element to ulong ids and handed over as one
        // list. The session returns how many tracks it removed, and that number can differ from
        // the ids given because a group takes its children with it.
        r.Register(new CommandInfo("track.deleteTracks", "Delete Tracks", "Delete several tracks in one Undo step (the selected tracks). A group takes its tracks with it.",
            [Param("trackIds", CommandParamType.IntegerList, "Tracks to delete.")], "{ count }"),
            a => new JsonObject { ["count"] = s.DeleteTracks(a.IntegerList("trackIds").Select(i => (ulong)i).ToList()) });
        // This command takes no arguments and deletes whatever the session judges unused.
        r.Register(new CommandInfo("track.deleteUnused", "Delete Unused Tracks", "Delete all empty and unused Audio and MIDI tracks without clips or automation.", [], "null"),
            _ =>
            {
                // The count is the session's own tally of the tracks it removed.
                int count = s.DeleteUnusedTracks();
                return new JsonObject { ["count"] = count };
            });
        // start and end stay nullable, so when they are omitted the session chooses the range
        // itself. tail falls back to 1.0 seconds through the null-coalescing operator. For
        // example, { trackId: 5, end: 16 } calls BounceToNewTrack(5, null, 16, 1.0).
        r.Register(new CommandInfo("track.bounceToNewTrack", "Bounce to New Track", "Render a track (after its inserts and channel strip, before the fader) to a new audio track below it.",
            [TrackIdParam,
             Param("start", CommandParamType.Number, "Range start in beats (default: selected clips of the track, or all of them).", required: false),
             Param("end", CommandParamType.Number, "Range end in beats.", required: false),
             Param("tail", CommandParamType.Number, "Tail in seconds (default 1).", required: false)], "{ trackId }"),
            a => new JsonObject { ["trackId"] = s.BounceToNewTrack(
                a.Id("trackId"), a.OptionalNumber("start"), a.OptionalNumber("end"),
                a.OptionalNumber("tail") ?? 1.0) });
        // Only the track id and tail are passed on, with tail defaulting to 1.0. The returned id
        // is the replacement audio track's id, which lets the caller follow the track after the
        // swap.
        r.Register(new CommandInfo("track.bounceInPlace", "Bounce in Place", "Replace a track with an audio track of its rendered sound (volume, pan, output and sends are kept).",
            [TrackIdParam, Param("tail", CommandParamType.Number, "Tail in seconds (default 1).", required: false)],
            "{ trackId }"),
            a => new JsonObject { ["trackId"] = s.BounceInPlace(a.Id("trackId"), a.OptionalNumber("tail") ?? 1.0) });
        // Freeze uses the same tail default as the bounce commands. The returned id is the id of
        // the frozen track that Unfreeze and Flatten later take.
        r.Register(new CommandInfo("track.freeze", "Freeze Track", "Freeze a track (as in Studio One): it becomes audio you can move and cut; Unfreeze brings the original track back.",
            [TrackIdParam, Param("tail", CommandParamType.Number, "Tail in seconds (default 1).", required: false)],
            "{ trackId }"),
            a => new JsonObject { ["trackId"] = s.FreezeTrack(a.Id("trackId"), a.OptionalNumber("tail") ?? 1.0) });
        // This is the awaitable counterpart of track.bounceToNewTrack with the same parameters and
        // defaults. The entry is built with Undoable false and AllowInScripts false, so the
        // registry treats it differently from the synchronous form. Its description places the
        // single Undo step after a successful render.
        r.RegisterAsync(new CommandInfo("track.bounceToNewTrackAsync", "Bounce to New Track (Async)",
            "Render an immutable track snapshot in an isolated child; commit one Undo after success.",
            [TrackIdParam, Param("start", CommandParamType.Number, "Range start in beats.", required: false),
             Param("end", CommandParamType.Number, "Range end in beats.", required: false),
             Param("tail", CommandParamType.Number, "Tail in seconds (default 1).", required: false)], "{ trackId }",
            Undoable: false) { AllowInScripts = false }, async a =>
        {
            // The await returns the new track id only once BounceToNewTrackAsync completes. An
            // exception from the render propagates out of the handler.
            return new JsonObject { ["trackId"] = await s.BounceToNewTrackAsync(a.Id("trackId"),
                a.OptionalNumber("start"), a.OptionalNumber("end"), a.OptionalNumber("tail") ?? 1.0) };
        });
        // This is the async form of Bounce in Place. Per its description, the original track is
        // replaced only after the isolated render succeeds.
        r.RegisterAsync(new CommandInfo("track.bounceInPlaceAsync", "Bounce in Place (Async)",
            "Replace a track only after its isolated render succeeds; preserve its fader, pan, routes and sends.",
            [TrackIdParam, Param("tail", CommandParamType.Number, "Tail in seconds (default 1).", required: false)],
            "{ trackId }", Undoable: false) { AllowInScripts = false }, async a =>
        {
            // The tail default matches the synchronous command. The result waits for the session's
            // task to finish.
            return new JsonObject { ["trackId"] = await s.BounceInPlaceAsync(a.Id("trackId"), a.OptionalNumber("tail") ?? 1.0) };
        });
        // This is the async form of Freeze. Its description says a result is dropped when the
        // project changed while it was rendering.
        r.RegisterAsync(new CommandInfo("track.freezeAsync", "Freeze Track (Async)",
            "Freeze after successful isolated rendering; discard a result if the originating project changed.",
            [TrackIdParam, Param("tail", CommandParamType.Number, "Tail in seconds (default 1).", required: false)],
            "{ trackId }", Undoable: false) { AllowInScripts = false }, async a =>
        {
            // The awaited value is the frozen track's id, returned in the same shape as
            // track.freeze.
            return new JsonObject { ["trackId"] = await s.FreezeTrackAsync(a.Id("trackId"), a.OptionalNumber("tail") ?? 1.0) };
        });
        // This command is synchronous and takes no arguments. It acts on whatever isolated render
        // the session has pending for this project.
        r.Register(new CommandInfo("track.cancelRender", "Cancel Track Render", "Cancel this project's pending isolated Bounce/Freeze; keep its original tracks and history.",
            [], "null", Undoable: false) { AllowInScripts = false }, _ =>
        {
            // The cancel request goes straight to the session, and the handler reports nothing
            // back.
            s.CancelTrackRender();
            return null;
        });
        // The result is the id of the track that Unfreeze brings back, which may differ from the
        // frozen track's id.
        r.Register(new CommandInfo("track.unfreeze", "Unfreeze Track", "Bring back the original track of a frozen track.",
            [TrackIdParam], "{ trackId }"),
            a => new JsonObject { ["trackId"] = s.UnfreezeTrack(a.Id("trackId")) });
        // Flatten returns the id of the track that keeps the frozen audio.
        r.Register(new CommandInfo("track.flatten", "Flatten Track", "Keep the frozen audio and its edits, discarding the archived instrument and effects. Undo restores the archive.",
            [TrackIdParam], "{ trackId }"),
            a => new JsonObject { ["trackId"] = s.FlattenTrack(a.Id("trackId")) });
        // The ids arrive as raw JSON rather than as an IntegerList, so the handler checks and
        // converts them itself. "index" is a boundary in the list as it was before the move, not a
        // position after it.
        r.Register(new CommandInfo("track.reorder", "Reorder Tracks", "Move selected tracks and group children together; keep returns at the end.",
            [Param("trackIds", CommandParamType.Json, "Track ids."), Param("index", CommandParamType.Integer, "Insertion boundary in the original track list.")], "{ moved }"),
            a =>
            {
                // A payload whose "trackIds" is not a JSON array fails here with a clear message
                // rather than an invalid cast.
                var ids = a.Json("trackIds") as JsonArray ?? throw new ArgumentException("trackIds must be an array.");
                // Each element is read as a ulong. An element that cannot convert makes GetValue
                // throw, so ReorderTracks is never called with a partial list. On success, the
                // handler returns { moved: true }.
                s.ReorderTracks(ids.Select(n => n!.GetValue<ulong>()).ToArray(), a.Integer("index")); return new JsonObject { ["moved"] = true };
            });
        // Moves a single track. Unlike track.reorder, the index here is the new 0-based position.
        r.Register(new CommandInfo("track.move", "Move Track", "Move a track to a new position.",
            [TrackIdParam, Param("index", CommandParamType.Integer, "New position (0-based).", required: true)], "null"),
            a => { s.MoveTrack(a.Id("trackId"), a.Integer("index")); return null; });
        // The name is passed to the session exactly as given.
        r.Register(new CommandInfo("track.rename", "Rename Track", "Rename a track.",
            [TrackIdParam, Param("name", CommandParamType.String, "New name.", required: true)],
            "null"),
            a => { s.RenameTrack(a.Id("trackId"), a.String("name")); return null; });
        // The color string is passed as is, and the help text expects it in #RRGGBB form.
        r.Register(new CommandInfo("track.setColor", "Set Track Color", "Set a track color.",
            [TrackIdParam, Param("color", CommandParamType.String, "Color as #RRGGBB.", required: true)],
            "null"),
            a => { s.SetTrackColor(a.Id("trackId"), a.String("color")); return null; });
        // The decibel value is passed without a range check here. The help text gives -70 as -inf
        // and +6 as the top.
        r.Register(new CommandInfo("track.setVolume", "Set Volume", "Set a track volume.",
            [TrackIdParam, Param("db", CommandParamType.Number, "Volume in dB, -70 (-inf) .. +6.", required: true)], "null"),
            a => { s.SetTrackVolume(a.Id("trackId"), a.Number("db")); return null; });
        // Pan runs from -1 for full left to 1 for full right, and the handler forwards the number
        // unchanged.
        r.Register(new CommandInfo("track.setPan", "Set Pan", "Set a track pan.",
            [TrackIdParam, Param("pan", CommandParamType.Number, "Pan -1 (left) .. 1 (right).", required: true)], "null"),
            a => { s.SetTrackPan(a.Id("trackId"), a.Number("pan")); return null; });
        // Mute takes a plain Boolean, and true mutes the track.
        r.Register(new CommandInfo("track.setMute", "Mute Track", "Mute or unmute a track (track activator).",
            [TrackIdParam, Param("mute", CommandParamType.Boolean, "Muted.", required: true)], "null"),
            a => { s.SetTrackMute(a.Id("trackId"), a.Boolean("mute")); return null; });
        // When "exclusive" is omitted, the session's ExclusiveSolo setting supplies the value.
        // Solo {id, true} therefore unsolos other tracks only if that setting is on.
        r.Register(new CommandInfo("track.setSolo", "Solo Track", "Solo or unsolo a track.",
            [TrackIdParam, Param("solo", CommandParamType.Boolean, "Soloed.", required: true), Param("exclusive", CommandParamType.Boolean, "Unsolo other tracks (default: Preferences → Exclusive Solo, on).", required: false)], "null"),
            a => { s.SetTrackSolo(a.Id("trackId"), a.Boolean("solo"), a.Boolean("exclusive", s.ExclusiveSolo)); return null; });
        // The arm command follows the same pattern, taking its default from the session's
        // ExclusiveArm setting.
        r.Register(new CommandInfo("track.setArm", "Arm Track", "Arm or disarm a track for recording.",
            [TrackIdParam, Param("arm", CommandParamType.Boolean, "Armed.", required: true), Param("exclusive", CommandParamType.Boolean, "Disarm other tracks (default: Preferences → Exclusive Arm, on).", required: false)],
            "null"),
            a => { s.SetTrackArm(a.Id("trackId"), a.Boolean("arm"), a.Boolean("exclusive", s.ExclusiveArm)); return null; });
        // Selection is marked not undoable, so it stays out of the Undo history.
        r.Register(new CommandInfo("track.select", "Select Track", "Select a track.", [TrackIdParam], "null", Undoable: false),
            a => { s.SelectTrack(a.Id("trackId")); return null; });
        // The 1-based channel becomes a 0-based index, and stereo becomes a channel count of 2 or
        // 1. Channel 3 in stereo calls SetTrackInput(id, 2, 2). Channel 0 gives index -1, the "no
        // input" case.
        r.Register(new CommandInfo("track.setInput", "Set Track Input", "Audio input of an audio track.",
            [TrackIdParam, Param("channel", CommandParamType.Integer, "First input channel (1-based); 0 for no input.", required: true), Param("stereo", CommandParamType.Boolean, "Stereo pair starting at the channel (default true).", required: false)], "null"),
            a => { s.SetTrackInput(a.Id("trackId"), a.Integer("channel") - 1, a.Boolean("stereo", true) ? 2 : 1); return null; });
        // The bare `true` is the positional required flag. Unlike most commands here, this entry
        // explicitly sets AllowInScripts to true.
        r.Register(new CommandInfo("track.setMidiInputChannel", "Set MIDI Input Channel",
            "Hardware input channel of a MIDI track; app keyboard and clips remain independent.",
            [TrackIdParam, Param("channel", CommandParamType.Integer, "MIDI channel 1..16; 0 for all channels.", true)], "null")
        { AllowInScripts = true }, a =>
        {
            // The channel is read once so that it can be checked before it is converted.
            int channel = a.Integer("channel");
            // The handler accepts only the values 0 to 16 and rejects everything else before the
            // session is called.
            if (channel < 0 || channel > 16) throw new ArgumentException("MIDI channel must be 0..16.");
            // The value shifts to 0-based, so channel 1 becomes 0 and 16 becomes 15. The value 0,
            // meaning all channels, becomes -1.
            s.SetTrackMidiInputChannel(a.Id("trackId"), channel - 1); return null;
        });
        r.Register(new CommandInfo("track.setMidiInputPort", "Set MIDI Input Port",
            "Hardware input port of a MIDI track; missing ports remain selected.",
            [TrackIdParam, Param("portId", CommandParamType.String, "ID from midi.listInputs; empty string for all enabled ports.", true),
             Param("name", CommandParamType.String, "Optional display name, retained when the port is unavailable.", false)], "null")
        { AllowInScripts = true }, a =>
        {
            // A missing "name" becomes an empty string. The port id goes through unchanged,
            // including the empty string that stands for all enabled ports.
            s.SetTrackMidiInputPort(a.Id("trackId"), a.String("portId"), a.String("name", ""));
            return null;
        });
        // Maps three fixed strings onto MonitorMode.
        r.Register(new CommandInfo("track.setMonitor", "Set Monitor", "Input monitoring of an audio track: 'in', 'auto' or 'off'.",
            [TrackIdParam, Param("mode", CommandParamType.String, "'in', 'auto' or 'off'.", required: true)], "null"),
            a =>
            {
                // Matching is exact. An unknown mode throws with its own text, so the session is
                // never reached.
                var mode = a.String("mode") switch
                {
                    "in" => MonitorMode.In,
                    "auto" => MonitorMode.Auto,
                    "off" => MonitorMode.Off,
                    var other => throw new ArgumentException($"Unknown monitor mode '{other}'.")
                };
                // The session is called only after the mode has parsed.
                s.SetTrackMonitor(a.Id("trackId"), mode);
                return null;
            });
        // The master volume uses the same dB scale as the track volume, but it takes no track id.
        r.Register(new CommandInfo("master.setVolume", "Set Master Volume", "Set the master volume.",
            [Param("db", CommandParamType.Number, "Volume in dB, -70 (-inf) .. +6.", required: true)], "null"),
            a => { s.SetMasterVolume(a.Number("db")); return null; });
        // The master pan uses the same -1..1 scale as the track pan.
        r.Register(new CommandInfo("master.setPan", "Set Master Pan", "Set the master pan.",
            [Param("pan", CommandParamType.Number, "Pan -1 .. 1.", required: true)], "null"),
            a => { s.SetMasterPan(a.Number("pan")); return null; });
        // The ids are converted to ulong and grouped as one list. The session returns the id of
        // the new group track.
        r.Register(new CommandInfo("track.group", "Group Tracks", "Put tracks into a new group track (Cmd+G).",
            [Param("trackIds", CommandParamType.IntegerList, "Tracks to group.", required: true)], "{ groupId }"),
            a => new JsonObject { ["groupId"] = s.GroupTracks(a.IntegerList("trackIds").Select(i => (ulong)i).ToList()) });
        // Ungroup takes the group's own id, not one of its children.
        r.Register(new CommandInfo("track.ungroup", "Ungroup Tracks", "Dissolve a group track; its tracks keep playing.",
            [TrackIdParam], "null"),
            a => { s.UngroupTrack(a.Id("trackId")); return null; });
        // The output is a string so that one field can carry either a keyword or a numeric group
        // id.
        r.Register(new CommandInfo("track.setOutput", "Set Track Output", "Where the track goes: 'master', 'none' (sends only) or a group track id.",
            [TrackIdParam, Param("output", CommandParamType.String, "'master', 'none' or a group track id.", required: true)], "null"),
            a =>
            {
                // "master" maps to 0 and "none" to ulong.MaxValue, and any other text must parse
                // as a ulong. For example, "12" gives 12, while "bus" throws ArgumentException.
                ulong value = a.String("output") switch
                {
                    "master" => 0,
                    "none" => ulong.MaxValue,
                    var other => ulong.TryParse(other, out var id) ? id : throw new ArgumentException($"Invalid output '{other}'.")
                };
                // The parsed value goes to the session as the routing target.
                s.SetTrackOutput(a.Id("trackId"), value);
                return null;
            });
        // Both ids are read with Id, and the dB value is forwarded. The help text gives -70 as
        // -inf and 0 as the top.
        r.Register(new CommandInfo("track.setSend", "Set Send", "Send level from a track to a return track.",
            [TrackIdParam, Param("returnId", CommandParamType.Integer, "Return track id.", required: true),
             Param("db", CommandParamType.Number, "Level in dB (-70 = -inf … 0).", required: true)], "null"),
            a => { s.SetSend(a.Id("trackId"), a.Id("returnId"), a.Number("db")); return null; });
        // This flag belongs to the return track named by trackId and applies to every send into
        // it.
        r.Register(new CommandInfo("track.setPreFader", "Sends Pre/Post", "Sends to this return track are taken before (pre) or after (post) the fader.",
            [TrackIdParam, Param("preFader", CommandParamType.Boolean, "True — pre-fader.", required: true)], "null"),
            a => { s.SetReturnPreFader(a.Id("trackId"), a.Boolean("preFader")); return null; });
        // Reading the meter is not undoable. The help text says the values cover the span since
        // the last read, and track id 0 asks for the master.
        r.Register(new CommandInfo("meter.read", "Read Meter", "Levels of a track (0 — the master) since the last read, in dB.",
            [TrackIdParam], "{ peak: [l, r], rms: [l, r], truePeak: [l, r] }", Undoable: false),
            a =>
            {
                // The handler makes one ReadMeter call and takes all six values from that single
                // reading.
                var reading = s.ReadMeter(a.Id("trackId"));
                // Each pair lists the left channel first and then the right, for peak, RMS and
                // true peak.
                return new JsonObject
                {
                    ["peak"] = MeterPair(reading.PeakLeft, reading.PeakRight),
                    ["rms"] = MeterPair(reading.RmsLeft, reading.RmsRight),
                    ["truePeak"] = MeterPair(reading.TruePeakLeft, reading.TruePeakRight),
                };
            });
    }

    #endregion
}
