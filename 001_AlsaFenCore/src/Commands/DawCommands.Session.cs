/*
 * Registers the Session-view commands: each registration pairs a CommandInfo (id, title, help
 * text, parameters and result shape) with a handler that reads its arguments and forwards them to
 * the captured DawSession. Commands that edit the project are flagged Undoable, while launching,
 * releasing, recording, stopping and returning to the arrangement are not. Handlers that create
 * something wrap the new id in a one-field JsonObject, and most others return null. session.info
 * is the one read-only snapshot: it builds scenes, transitions, clip slots, override and recording
 * state from the session and its project at the moment it is called.
 */
namespace AlsaFen.Core.Commands;

using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

public static partial class DawCommands
{
    /// <summary>
    /// Every handler closes over the same session, so it acts on that session's state when the
    /// command runs, not on the state at registration.
    /// </summary>
    private static void RegisterSession(CommandRegistry r, DawSession s)
    {
        // The recording field is null unless RecordingSlot deconstructs into a track and scene
        // pair, and the cast to JsonNode? gives both branches of the conditional one type. Clips
        // are flattened across all tracks, one SessionClipJson entry for each key and value in
        // every track's SessionClips.
        r.Register(
            new CommandInfo("session.info", "Session Info",
                "Scenes, launch quantization and clip slots of all tracks.",
                [],
                "{ quantization, scenes: [{ id, name, tempo, transition: { style, bars } | null, effectiveTransition }], defaultTransition, transitionHold, pendingTransition, clips: [...], overriding, recording }"),
            _ => new JsonObject
            {
                ["quantization"] = s.Project.LaunchQuantization,
                ["recording"] = s.RecordingSlot is var (t, sc)
                    ? new JsonObject { ["trackId"] = t, ["sceneId"] = sc }
                    : (JsonNode?)null,
                ["scenes"] = new JsonArray(s.Scenes.Select(sc => (JsonNode)new JsonObject
                {
                    // transition reports only the scene's own setting, while effectiveTransition
                    // falls back through ?? to the project's SceneTransition. A scene with no
                    // transition of its own therefore shows null in one field and the project
                    // default in the other. Both use the project's beats per bar.
                    ["id"] = sc.Id, ["name"] = sc.Name, ["tempo"] = sc.Tempo,
                    ["transition"] = TransitionJson(sc.Transition, s.Project.TimeSignature.BeatsPerBar),
                    ["effectiveTransition"] = TransitionJson(sc.Transition ?? s.Project.SceneTransition,
                        s.Project.TimeSignature.BeatsPerBar)
                }).ToArray()),
                ["defaultTransition"] = TransitionJson(s.Project.SceneTransition,
                    s.Project.TimeSignature.BeatsPerBar),
                ["transitionHold"] = s.TransitionHold,
                ["pendingTransition"] = LiveTransitionJson(s),
                ["clips"] = new JsonArray(
                    s.Project.Tracks.SelectMany(t => t.SessionClips.Select(kv =>
                        SessionClipJson(s, t.Id, kv.Key, kv.Value))).ToArray()),
                ["overriding"] = s.IsArrangementOverridden
            });

        // The Has check turns an absent index into null rather than reading it, and the session
        // places the new scene last in that case.
        r.Register(
            new CommandInfo("session.addScene", "Insert Scene", "Insert an empty scene.",
                [Param("index", CommandParamType.Integer, "Position (default: last).", false)],
                "{ sceneId }", Undoable: true),
            a => new JsonObject { ["sceneId"] = s.AddScene(a.Has("index") ? a.Integer("index") : null) });

        // Returns the id of the copy so the caller can address the new scene without searching for
        // it.
        r.Register(
            new CommandInfo("session.duplicateScene", "Duplicate Scene", "Copy a scene with its clips below it.",
                [SceneIdParam], "{ sceneId }", Undoable: true),
            a => new JsonObject { ["sceneId"] = s.DuplicateScene(a.Id("sceneId")) });

        // The scene's clips go with it, and the flag lets undo restore both.
        r.Register(
            new CommandInfo("session.deleteScene", "Delete Scene", "Delete a scene and its clips.",
                [SceneIdParam], "null", Undoable: true),
            a => { s.DeleteScene(a.Id("sceneId")); return null; });

        r.Register(
            new CommandInfo("session.renameScene", "Rename Scene", "Rename a scene.",
                [SceneIdParam, Param("name", CommandParamType.String, "New name.", true)],
                "null", Undoable: true),
            a => { s.RenameScene(a.Id("sceneId"), a.String("name")); return null; });

        // index is required here, unlike session.addScene, because a move needs a target.
        r.Register(
            new CommandInfo("session.moveScene", "Move Scene", "Move a scene to a new position.",
                [SceneIdParam, Param("index", CommandParamType.Integer, "New position.", true)],
                "null", Undoable: true),
            a => { s.MoveScene(a.Id("sceneId"), a.Integer("index")); return null; });

        // OptionalNumber yields null when tempo is omitted, and that null is what clears the scene
        // tempo.
        r.Register(
            new CommandInfo("session.setSceneTempo", "Set Scene Tempo",
                "Tempo the song switches to when the scene is launched.",
                [SceneIdParam, Param("tempo", CommandParamType.Number, "BPM (omit to clear).", false)],
                "null", Undoable: true),
            a => { s.SetSceneTempo(a.Id("sceneId"), a.OptionalNumber("tempo")); return null; });

        // Beats are absolute, so one bar depends on the meter. For example, 4 is one bar in 4/4
        // and 3 is one bar in 3/4, while 0 turns quantization off.
        r.Register(
            new CommandInfo("session.setQuantization", "Set Launch Quantization",
                "Global launch quantization in beats (0 — none, 4 — one bar in 4/4).",
                [Param("beats", CommandParamType.Number, "Beats.", true)],
                "null", Undoable: true),
            a => { s.SetLaunchQuantization(a.Number("beats")); return null; });

        // When length is omitted, ?? supplies 4 beats.
        r.Register(
            new CommandInfo("session.createClip", "Insert Clip",
                "Create an empty MIDI or silent audio clip in a slot. Empty audio is limited to five minutes.",
                [TrackIdParam, SceneIdParam,
                 Param("length", CommandParamType.Number, "Length in beats (default 4).", false)],
                "{ clipId }", Undoable: true),
            a => new JsonObject { ["clipId"] = s.CreateSessionClip(a.Id("trackId"), a.Id("sceneId"),
                a.OptionalNumber("length") ?? 4) });

        // A missing index becomes null, which adds the effect at the end of its kind's chain. The
        // result is the new device id, used by the move and remove commands.
        r.Register(
            new CommandInfo("session.addClipEffect", "Add Clip Effect",
                "Add an audio effect to a Session clip (it runs after the clip's sound, " +
                "before the track's effects) or, on a MIDI track, a MIDI effect (it runs before " +
                "the track's MIDI effects and instrument) — only while that clip plays.",
                [TrackIdParam, SceneIdParam,
                 Param("type", CommandParamType.String, "Effect type (device.types) or plugin id.", true),
                 Param("index", CommandParamType.Integer,
                    "Position among the clip's effects of that kind, MIDI or audio (default: the end).",
                    false)],
                "{ deviceId }", Undoable: true),
            a => new JsonObject
            {
                ["deviceId"] = s.AddSessionClipEffect(a.Id("trackId"), a.Id("sceneId"),
                    a.String("type"), a.Has("index") ? a.Integer("index") : null)
            });

        // Read-only and not undoable. The array keeps the order returned by SessionClipEffects,
        // which is the processing order of the chain.
        r.Register(
            new CommandInfo("session.clipEffects", "Clip Effects",
                "The effects of a Session clip in order (device ids address them like any device).",
                [TrackIdParam, SceneIdParam],
                "{ effects: [{ deviceId, type, name, bypass }] }"),
            a => new JsonObject
            {
                ["effects"] = new JsonArray(s.SessionClipEffects(a.Id("trackId"), a.Id("sceneId"))
                    .Select(d => (JsonNode)new JsonObject
                    {
                        ["deviceId"] = d.Id, ["type"] = d.Type, ["name"] = d.Name, ["bypass"] = d.Bypass
                    }).ToArray())
            });

        // Only a track and a device id address the effect here. The device id alone identifies the
        // clip, so no scene parameter is needed.
        r.Register(
            new CommandInfo("session.moveClipEffect", "Move Clip Effect", "Move an effect within its clip's chain.",
                [TrackIdParam, Param("deviceId", CommandParamType.Integer, "Clip effect id.", true),
                 Param("index", CommandParamType.Integer, "New position in the clip's chain.", true)],
                "null", Undoable: true),
            a => { s.MoveSessionClipEffect(a.Id("trackId"), a.Id("deviceId"), a.Integer("index")); return null; });

        r.Register(
            new CommandInfo("session.removeClipEffect", "Delete Clip Effect",
                "Delete an effect of a Session clip.",
                [TrackIdParam, Param("deviceId", CommandParamType.Integer, "Clip effect id.", true)],
                "null", Undoable: true),
            a => { s.RemoveSessionClipEffect(a.Id("trackId"), a.Id("deviceId")); return null; });

        // The file path comes first in the session call, ahead of track and scene, unlike the
        // order of the command's parameters.
        r.Register(
            new CommandInfo("session.importAudio", "Import Audio", "Put an audio file into a slot of an audio track.",
                [TrackIdParam, SceneIdParam, Param("path", CommandParamType.String, "Audio file.", true)],
                "{ clipId }", Undoable: true),
            a => new JsonObject { ["clipId"] =
                s.ImportAudioToSession(a.String("path"), a.Id("trackId"), a.Id("sceneId")) });

        r.Register(
            new CommandInfo("session.deleteClip", "Delete Clip", "Delete the clip of a slot.",
                [TrackIdParam, SceneIdParam], "null", Undoable: true),
            a => { s.DeleteSessionClip(a.Id("trackId"), a.Id("sceneId")); return null; });

        // An omitted copy flag falls back to false, so the clip is moved.
        r.Register(
            new CommandInfo("session.moveClip", "Move Clip", "Move (or copy) a slot clip to another slot.",
                [TrackIdParam, SceneIdParam,
                 Param("toTrackId", CommandParamType.Integer, "Target track.", true),
                 Param("toSceneId", CommandParamType.Integer, "Target scene.", true),
                 Param("copy", CommandParamType.Boolean, "Copy instead of moving.", false)],
                "null", Undoable: true),
            a => { s.MoveSessionClip(a.Id("trackId"), a.Id("sceneId"), a.Id("toTrackId"), a.Id("toSceneId"),
                a.OptionalBoolean("copy") ?? false); return null; });

        r.Register(
            new CommandInfo("session.setClipLaunch", "Set Clip Launch",
                "Launch mode (trigger, gate, toggle, repeat), quantization and loop of a slot clip.",
                [TrackIdParam, SceneIdParam,
                 Param("mode", CommandParamType.String, "trigger, gate, toggle or repeat.", false),
                 Param("quantization", CommandParamType.Number, "Beats (negative — use the global quantization).", false),
                 Param("loop", CommandParamType.Boolean, "Loop the clip.", false)],
                "null", Undoable: true),
            a =>
            {
                // One quantization number encodes three cases. For example, omitted gives (null,
                // false), 2 gives (2, false), and -1 gives (null, true), the flag that switches
                // the clip to the global quantization. The pattern q is < 0 is false for null, so
                // an omitted value never sets the flag.
                var q = a.OptionalNumber("quantization");
                // mode, quantization and loop are each passed as null when omitted. A given mode
                // string is converted by LaunchModeOf.
                s.SetSessionClipLaunch(a.Id("trackId"), a.Id("sceneId"),
                    a.Has("mode") ? LaunchModeOf(a.String("mode")) : null,
                    q is >= 0 ? q : null, q is < 0, a.OptionalBoolean("loop"));
                return null;
            });

        r.Register(
            new CommandInfo("session.setFollowAction", "Set Follow Action",
                "Follow Action of a slot clip: after time beats, action a with probability chanceA, otherwise b " +
                "(none, stop, again, previous, next, first, last, any, other, jump). Omit time to turn it off.",
                [TrackIdParam, SceneIdParam,
                 Param("time", CommandParamType.Number, "Beats after launch.", false),
                 Param("a", CommandParamType.String, "Action A (default next).", false),
                 Param("b", CommandParamType.String, "Action B (default none).", false),
                 Param("chanceA", CommandParamType.Number, "Probability of A, 0..1 (default 1).", false),
                 Param("jumpA", CommandParamType.Integer, "Scene for jump (A).", false),
                 Param("jumpB", CommandParamType.Integer, "Scene for jump (B).", false)],
                "null", Undoable: true),
            a =>
            {
                // time decides everything: without it follow is null and the other parameters are
                // ignored. With only time = 8, the action is Next after 8 beats with chance 1 and
                // B = None. Jump scenes stay null unless given.
                var follow = a.OptionalNumber("time") is { } time
                    ? new FollowActionModel(time,
                        a.Has("a") ? FollowKindOf(a.String("a")) : FollowKind.Next,
                        a.Has("b") ? FollowKindOf(a.String("b")) : FollowKind.None,
                        a.OptionalNumber("chanceA") ?? 1,
                        a.Has("jumpA") ? a.Id("jumpA") : null,
                        a.Has("jumpB") ? a.Id("jumpB") : null)
                    : null;
                // Passing null here turns the Follow Action off.
                s.SetSessionClipFollow(a.Id("trackId"), a.Id("sceneId"), follow);
                return null;
            });

        // A null db means the clip no longer overrides the send, and the channel's own send
        // applies again.
        r.Register(
            new CommandInfo("session.setClipSend", "Set Clip Send",
                "Send level of a slot clip to a return track; while the clip plays it replaces the channel's " +
                "send. Omit db to use the channel's send.",
                [TrackIdParam, SceneIdParam, Param("returnId", CommandParamType.Integer, "Return track id.", true),
                 Param("db", CommandParamType.Number, "Level in dB.", false)],
                "null", Undoable: true),
            a => { s.SetSessionClipSend(a.Id("trackId"), a.Id("sceneId"), a.Id("returnId"),
                a.OptionalNumber("db")); return null; });

        // Not undoable, because launching changes playback rather than the project. The launch
        // waits for the launch grid.
        r.Register(
            new CommandInfo("session.launchClip", "Launch Clip",
                "Launch a slot clip (on the launch grid; starts playback).",
                [TrackIdParam, SceneIdParam], "null"),
            a => { s.LaunchClip(a.Id("trackId"), a.Id("sceneId")); return null; });

        // Pairs with session.launchClip for Gate mode. A release only has an effect there, where
        // it stops the clip.
        r.Register(
            new CommandInfo("session.releaseClip", "Release Clip",
                "Release a slot clip button (Gate mode stops the clip).",
                [TrackIdParam, SceneIdParam], "null"),
            a => { s.ReleaseClip(a.Id("trackId"), a.Id("sceneId")); return null; });

        // Boolean("overwrite", false) defaults to refusing an existing audio clip. Without length,
        // the recording runs until the slot is launched again or session.finishRecording is sent.
        r.Register(
            new CommandInfo("session.recordClip", "Record Into Slot",
                "Record into an empty slot from the next launch-grid beat (arms the track). With length the " +
                "recording ends by itself; otherwise launching the slot again ends it. The clip then loops " +
                "seamlessly. Overwrite explicitly replaces an existing audio slot with an undoable new take.",
                [TrackIdParam, SceneIdParam,
                 Param("length", CommandParamType.Number, "Fixed length in beats (optional).", false),
                 Param("overwrite", CommandParamType.Boolean,
                    "Allow recording over an existing audio clip (default false).", false)],
                "null"),
            a => { s.RecordSessionClip(a.Id("trackId"), a.Id("sceneId"),
                a.OptionalNumber("length"), a.Boolean("overwrite", false)); return null; });

        // Takes no slot because it acts on whichever recording is running. RecordingSlot, reported
        // by session.info, shows which slot that is.
        r.Register(
            new CommandInfo("session.finishRecording", "Finish Slot Recording",
                "End the running slot recording on the next launch-grid beat; the clip then plays.",
                [], "null"),
            _ => { s.FinishSessionRecording(); return null; });

        // Empty slots in the scene stop their tracks rather than leaving the current clips
        // playing.
        r.Register(
            new CommandInfo("session.launchScene", "Launch Scene",
                "Launch all clips of a scene (empty slots stop their tracks).", [SceneIdParam], "null"),
            a => { s.LaunchScene(a.Id("sceneId")); return null; });

        // Stops only the given track's Session clip, and it waits for the launch grid like a
        // launch does.
        r.Register(
            new CommandInfo("session.stopTrack", "Stop Track Clips",
                "Stop the Session clip of a track (on the launch grid).", [TrackIdParam], "null"),
            a => { s.StopTrack(a.Id("trackId")); return null; });

        // Stops every track at the next launch-grid point. It does not by itself return the tracks
        // to the arrangement.
        r.Register(
            new CommandInfo("session.stopAll", "Stop All Clips",
                "Stop all Session clips (on the launch grid).", [], "null"),
            _ => { s.StopAllClips(); return null; });

        // Ends the arrangement override that session.info reports as overriding.
        r.Register(
            new CommandInfo("session.backToArrangement", "Back to Arrangement",
                "All tracks play the arrangement again.", [], "null"),
            _ => { s.BackToArrangement(); return null; });

        // An omitted beat is replaced by s.StartMarker, read when the command runs. An omitted
        // toTrackId becomes null, which copies onto the source track.
        r.Register(
            new CommandInfo("session.toArrangement", "Copy to Arrangement",
                "Copy a slot clip into the arrangement of a compatible track.",
                [TrackIdParam, SceneIdParam,
                 Param("beat", CommandParamType.Number, "Position in beats (default: insert marker).", false),
                 Param("toTrackId", CommandParamType.Integer, "Destination track (default: source track).", false)],
                "{ clipId }", Undoable: true),
            a => new JsonObject
            {
                ["clipId"] = s.CopySessionClipToArrangement(a.Id("trackId"), a.Id("sceneId"),
                    a.OptionalNumber("beat") ?? s.StartMarker,
                    a.Has("toTrackId") ? a.Id("toTrackId") : null)
            });

        // Returns null, unlike session.toArrangement, so the caller finds the new slot clip by its
        // destination scene and track.
        r.Register(
            new CommandInfo("session.fromArrangement", "Copy to Session",
                "Copy an arrangement clip into a slot of a compatible track.",
                [TrackIdParam, ClipIdParam, SceneIdParam,
                 Param("toTrackId", CommandParamType.Integer, "Destination track (default: source track).", false)],
                "null", Undoable: true),
            a => { s.CopyArrangementClipToSession(a.Id("trackId"), a.Id("clipId"), a.Id("sceneId"),
                a.Has("toTrackId") ? a.Id("toTrackId") : null); return null; });

        // sourceTrackId names the track holding the Drum Rack, while trackId and sceneId name the
        // destination slot. pad is read as a plain integer, not as an id.
        r.Register(
            new CommandInfo("session.fromDrumPad", "Copy Drum Pad to Session",
                "Put a Drum Rack pad's sample or MIDI note into a slot.",
                [Param("sourceTrackId", CommandParamType.Integer, "Track containing the Drum Rack.", true),
                 PadParam, TrackIdParam, SceneIdParam],
                "{ clipId }", Undoable: true),
            a => new JsonObject { ["clipId"] = s.CopyDrumPadToSession(a.Id("sourceTrackId"), a.Integer("pad"),
                a.Id("trackId"), a.Id("sceneId")) });
    }
}
