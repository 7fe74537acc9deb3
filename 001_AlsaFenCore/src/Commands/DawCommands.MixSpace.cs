/*
 * Registers the Mix Space command set on a CommandRegistry. Each call pairs a CommandInfo (id,
 * title, help text, parameters, result shape and an optional Undoable flag) with a handler lambda.
 * The handler reads its arguments from `a`, calls DawSession methods on the captured session `s`,
 * and returns the result as a JsonObject or as null. The session is the only state the handlers
 * share, so each call reads the playhead, tracks, scenes and selections as they stand when it
 * runs. An omitted optional argument either gets a default in the handler or reaches the session
 * as null. The commands that take a file path, save or delete a layout are kept out of scripts.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Core.Scripting;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>Mix Space commands: where a track stands, how it moves and how its movement is eased, scenes (kept, recalled, morphed, rotated and hung on each part of the song), groups, layouts, history and other tools.</summary>
    private static void RegisterMixSpace(CommandRegistry r, DawSession s)
    {
        // Each coordinate is read with OptionalNumber, so an omitted one reaches
        // SetMixSpacePosition as null rather than as a number. For { trackId: 3, azimuth: -30 },
        // only the azimuth argument carries a value and the other three are null. This handler
        // checks no range itself. The placement the session returns goes through SpaceOut together
        // with the session to build the result object.
        r.Register(new CommandInfo(
            "mixspace.setPosition", "Set Mix Space Position",
            "Place a track in Mix Space: azimuth −90…90° (left…right), distance 0.5…40 m from the listener, height −2…4 m above the ear, width 0…2 (100 % = 1). The first time it adds the Mix Space device at the end of the track's chain and the return \"Mix Space Room\"; the level, air absorption, frequency-dependent panning, reflections and room send then follow the position.",
            new[]
            {
                TrackIdParam,
                Param("azimuth", CommandParamType.Number, "Degrees, −90 (left) … 90 (right); default — unchanged.", false),
                Param("distance", CommandParamType.Number, "Metres, 0.5…40; default — unchanged.", false),
                Param("height", CommandParamType.Number, "Metres above the ear, −2…4; default — unchanged.", false),
                Param("width", CommandParamType.Number, "Stereo width 0…2; default — unchanged.", false),
            },
            "{ trackId, deviceId, azimuth, distance, height, width, plane }", Undoable: true),
            a => SpaceOut(s, s.SetMixSpacePosition(a.Id("trackId"), a.OptionalNumber("azimuth"),
                a.OptionalNumber("distance"), a.OptionalNumber("height"), a.OptionalNumber("width"))));

        // The handler turns the JSON keyframe array into MixSpaceKeyframe records and validates
        // all of them before it calls the session. A malformed element therefore throws before
        // AutomateMixSpacePlace runs, and the track's movement is left as it was.
        r.Register(new CommandInfo(
            "mixspace.automatePlace", "Automate Mix Space Place",
            "Move a track through Mix Space over time: keyframes of its place (beat, and any of azimuth, distance, height, width — a missing one as the keyframe before) written as the lanes that make it: the device's place, and On Channel the volume (distance gain), the pan and the send into the room. A ride of the fader or the pan keeps its shape; writing again replaces the movement (or, with merge, joins it). One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("keyframes", CommandParamType.Json,
                    "[{ beat, azimuth?, distance?, height?, width?, ease? }], at least one; ease (0.7.34) — linear, smooth or hold, on to the next."),
                Param("merge", CommandParamType.Boolean, "Join the keyframes there are (one at the same beat is replaced); default false.", false),
                Param("clearFrom", CommandParamType.Number, "With merge: take away the keyframes after this beat up to the last new one (a recording over them).", false),
            },
            "{ keyframes: [{ beat, azimuth, distance, height, width }] }", Undoable: true),
            a =>
            {
                // The type pattern rejects anything that is not a JsonArray, including an absent
                // or JSON-null `keyframes`. In that case it throws ArgumentException with the
                // expected shape in its message.
                if (a.Json("keyframes") is not JsonArray arr)
                    throw new ArgumentException("keyframes must be an array of { beat, azimuth?, distance?, height?, width? }.");

                // Every element must be a JsonObject carrying a beat, or the conditional throws.
                // Azimuth, distance, height and width go into the record as whatever Number
                // yields, so an omitted coordinate stays empty for the session to fill. `ease` is
                // read with GetValue<string>, which throws InvalidOperationException if it is a
                // number, bool or object rather than a string. The trailing ToList forces the lazy
                // Select to run over the whole array here, so every element is checked before the
                // session call.
                var frames = arr.Select(node => node is JsonObject o
                    ? new MixSpaceKeyframe(
                        Number(o["beat"]) ?? throw new ArgumentException("Each keyframe has a beat."),
                        Number(o["azimuth"]), Number(o["distance"]), Number(o["height"]), Number(o["width"]),
                        o["ease"]?.GetValue<string>())
                    : throw new ArgumentException("Each keyframe is an object.")).ToList();

                // `replace` is the negation of `merge`, with merge taken as false when omitted. No
                // merge gives replace: true, and merge: true gives replace: false. `clearFrom` is
                // passed on as null when absent, so it has no effect unless the caller sends a
                // beat.
                var keyframes = s.AutomateMixSpacePlace(a.Id("trackId"), frames,
                    replace: !(a.OptionalBoolean("merge") ?? false), clearFrom: a.OptionalNumber("clearFrom"));
                // The keyframes returned by the session are shaped by SpaceKeysOut, the same
                // shaping used by the other commands that echo a full keyframe list.
                return new JsonObject { ["keyframes"] = SpaceKeysOut(keyframes) };
            });

        // The beat defaults to the transport's beat, read when the command runs. A script that
        // moves the playhead between calls therefore keyframes at each new position.
        r.Register(new CommandInfo(
            "mixspace.keyframe", "Keyframe Mix Space Place",
            "Add the track's place as it stands as a keyframe of its movement at a beat (default: the playhead); keyframes there are stay.",
            new[]
            {
                TrackIdParam,
                Param("beat", CommandParamType.Number, "Beat; default — the playhead.", false),
            },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = SpaceKeysOut(s.KeyframeMixSpacePlace(a.Id("trackId"),
                    a.OptionalNumber("beat") ?? s.GetTransportState().Beat)),
            });

        // The bounds are worked out before the session is called. An explicit from/to pair, the
        // playhead plus sixteen beats, or a whole marker section all end up as two numbers handed
        // to WriteMixSpacePattern.
        r.Register(new CommandInfo(
            "mixspace.pattern", "Write Mix Space Pattern",
            "Write a movement by pattern over a stretch of beats, around the track's place at its start: orbit (an ellipse of azimuth and distance), pendulum (the azimuth swings) or approach (it comes nearer and goes back), one cycle per period. What was there goes; the movement around it stays. One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("shape", CommandParamType.String, "orbit, pendulum, approach or drift (0.7.36, a slow random wander)."),
                Param("from", CommandParamType.Number, "First beat; default the playhead.", false),
                Param("to", CommandParamType.Number, "Last beat; default 16 beats after from.", false),
                Param("period", CommandParamType.Number, "Beats per cycle, 0.25…256; default 4.", false),
                Param("swing", CommandParamType.Number, "Degrees of azimuth either way; default 30 (approach 0).", false),
                Param("depth", CommandParamType.Number, "Octaves of distance; default 0.5 for orbit, 1 for approach, 0 for pendulum.", false),
                Param("section", CommandParamType.Boolean, "Over the whole section (marker part) that `from` is in, instead of from/to (0.7.32).", false),
            },
            "{ keyframes }", Undoable: true),
            a =>
            {
                // With no `from`, the pattern starts at the playhead's current beat.
                var from = a.OptionalNumber("from") ?? s.GetTransportState().Beat;
                // The default end is sixteen beats after the start that was just settled, whether
                // given or defaulted. With the playhead at 32 and neither bound sent, the pattern
                // runs from 32 to 48.
                var to = a.OptionalNumber("to") ?? from + 16;
                // The comparison with true treats an omitted `section` (null) and false the same
                // way, and both keep the from/to just computed.
                if (a.OptionalBoolean("section") == true)
                {
                    // SectionAt is asked about the start beat only. When it finds nothing the
                    // command throws instead of falling back to from/to. When it finds a section,
                    // its two bounds replace both values, so an explicit `to` is ignored. If beat
                    // 40 lies in a section from 32 to 64, the pattern covers 32…64.
                    var section = s.SectionAt(from) ?? throw new ArgumentException(
                        "No section there: add section markers to the arrangement.");
                    (from, to) = section;
                }
                // `period` defaults to 4 here. `swing` and `depth` are forwarded as null when
                // omitted, so any shape-dependent default comes from WriteMixSpacePattern and not
                // from this handler. `shape` is passed as a raw string.
                return new JsonObject
                {
                    ["keyframes"] = SpaceKeysOut(s.WriteMixSpacePattern(a.Id("trackId"),
                        a.String("shape"), from, to, a.OptionalNumber("period") ?? 4,
                        a.OptionalNumber("swing"), a.OptionalNumber("depth"))),
                };
            });

        // The name is passed to SaveMixSpaceScene as sent, but the `name` in the result is the
        // trimmed string. A call with "  Verse " returns "Verse" in the result while the session
        // receives the padded text.
        r.Register(new CommandInfo(
            "mixspace.saveScene", "Save Mix Space Scene",
            "Keep where every placed track stands now (a moving one where it is at the playhead) as a named scene of the project; a scene of the same name is replaced.",
            new[] { Param("name", CommandParamType.String, "1…64 characters.") },
            "{ name, tracks }", Undoable: true),
            a => new JsonObject
            {
                ["name"] = a.String("name").Trim(),
                ["tracks"] = s.SaveMixSpaceScene(a.String("name")),
            });

        // `trackIds` is turned into a list of ulong only when the argument is present. Otherwise
        // null is passed, and the session takes null as the whole scene. The `?.` also turns a
        // present-but-null list into null.
        r.Register(new CommandInfo(
            "mixspace.recallScene", "Recall Mix Space Scene",
            "Put every track of a scene back where it stood (one Undo step); a track whose place moves gets a keyframe at the playhead.",
            new[]
            {
                Param("name", CommandParamType.String, "The scene."),
                Param("trackIds", CommandParamType.IntegerList, "Only these tracks (0.7.52); the room then stays. Default — the whole scene.", false),
            },
            "{ tracks }", Undoable: true),
            a => new JsonObject { ["tracks"] = s.RecallMixSpaceScene(a.String("name"),
                a.Has("trackIds") ? a.IntegerList("trackIds")?.Select(i => (ulong)i).ToList() : null) });

        // The handler returns null, which the registry reports as the declared "null" result.
        r.Register(new CommandInfo(
            "mixspace.deleteScene", "Delete Mix Space Scene",
            "Take a scene out of the project.",
            new[] { Param("name", CommandParamType.String, "The scene.") },
            "null", Undoable: true),
            a => { s.DeleteMixSpaceScene(a.String("name")); return null; });

        // Start, end and source scene are settled here before MorphMixSpaceScene is called. The
        // session gets a concrete beat range and either a scene name or null.
        r.Register(new CommandInfo(
            "mixspace.morphScene", "Morph Mix Space Scene",
            "Move the tracks of a scene into it over time: from another scene (or where they stand at start) at start to the scene at end, as keyframes of their movement; what was between goes, the movement around stays. One Undo step.",
            new[]
            {
                Param("to", CommandParamType.String, "The scene to arrive at."),
                Param("from", CommandParamType.String, "The scene to start from; default — where they stand at start.", false),
                Param("start", CommandParamType.Number, "First beat; default the playhead.", false),
                Param("end", CommandParamType.Number, "Last beat; default 16 beats after start.", false),
            },
            "{ tracks }", Undoable: true),
            a =>
            {
                // The start defaults to the playhead, read once, and the default end is built from
                // this same value.
                var start = a.OptionalNumber("start") ?? s.GetTransportState().Beat;
                // The end defaults to start + 16. A missing `from` is passed as null, which tells
                // the session to begin from the tracks' places at the start beat. Has is checked
                // first, so String("from") is only read when the argument exists.
                return new JsonObject
                {
                    ["tracks"] = s.MorphMixSpaceScene(a.String("to"), start, a.OptionalNumber("end") ?? start + 16,
                        a.Has("from") ? a.String("from") : null),
                };
            });

        // A read-only listing: no Undoable flag, and nothing but MixSpaceScenes is read. Scenes
        // and their places come out in the session's enumeration order.
        r.Register(new CommandInfo(
            "mixspace.scenes", "Mix Space Scenes",
            "The project's Mix Space scenes: names and each track's place.",
            Array.Empty<CommandParameter>(),
            "{ scenes: [{ name, places: [{ trackId, azimuth, distance, height, width }] }] }"),
            _ => new JsonObject
            {
                ["scenes"] = new JsonArray(s.MixSpaceScenes.Select(x => (JsonNode)new JsonObject
                {
                    // Each place is keyed by track id. The values are rounded with Math.Round's
                    // default to-even rule: azimuth to two places, the other three to three. An
                    // azimuth of 12.3456 becomes 12.35 and a distance of 3.14159 becomes 3.142,
                    // while 10.125 becomes 10.12 because the midpoint goes to the even digit.
                    ["name"] = x.Name,
                    ["places"] = new JsonArray(x.Places.Select(p => (JsonNode)new JsonObject
                    {
                        ["trackId"] = p.Key, ["azimuth"] = Math.Round(p.Value.Azimuth, 2),
                        ["distance"] = Math.Round(p.Value.Distance, 3), ["height"] = Math.Round(p.Value.Height, 3),
                        ["width"] = Math.Round(p.Value.Width, 3),
                    }).ToArray()),
                }).ToArray()),
            });

        // Every parameter is required, and start and end are read with Number even when kind is
        // dip. A dip call must still send a beat range.
        r.Register(new CommandInfo(
            "mixspace.fixMasking", "Fix Masking Here",
            "Fix one stretch where two tracks mask each other: lower — the target 3 dB down over that stretch only; dip — a Dynamic EQ bell in the shared band on the target that gives way while the key sounds. One Undo step.",
            new[]
            {
                Param("kind", CommandParamType.String, "lower or dip."),
                Param("target", CommandParamType.Integer, "The track that gives way."),
                Param("key", CommandParamType.Integer, "The other track."),
                Param("band", CommandParamType.Integer, "0 low, 1 mid, 2 high."),
                Param("start", CommandParamType.Number, "First beat (lower)."),
                Param("end", CommandParamType.Number, "Last beat (lower)."),
            },
            "null", Undoable: true),
            a =>
            {
                // `band` arrives as a number and is cast to int, which truncates toward zero: 1.9
                // selects band 1. `kind` is forwarded as a raw string for the session to
                // interpret.
                s.FixMixSpaceMasking(a.String("kind"), a.Id("target"), a.Id("key"), (int)a.Number("band"),
                    a.Number("start"), a.Number("end"));
                return null;
            });

        // Parses the parts list into (beat, scene name) pairs, hands them and the glide to
        // ApplyMixSpaceScenesToSections, and reports each section the session filled.
        r.Register(new CommandInfo(
            "mixspace.scenesToSections", "Mix Space Scenes to Sections",
            "A scene for each part of the song: each item names a beat inside a section (a section marker, else from one marker to the next) and a saved scene; the scene's tracks stand there for the whole section, gliding in over `glide` beats before it starts and back out over those before it ends. One Undo step.",
            new[]
            {
                Param("parts", CommandParamType.Json, "[{ at, scene }]: a beat in the section and the scene's name."),
                Param("glide", CommandParamType.Number, "Beats of the glide in and out (default 4).", false),
            },
            "{ sections: [{ start, end, scene }] }", Undoable: true),
            a =>
            {
                // An absent, non-array or empty `parts` throws before any part is read, so an
                // empty request never reaches the session.
                if (a.Json("parts") is not JsonArray parts || parts.Count == 0)
                    throw new ArgumentException("'parts' is a list of { at, scene }.");
                var list = parts.Select(n =>
                {
                    // A part is accepted only if `scene` is a JSON string and `at` is a JSON value
                    // whose text parses as a double with invariant culture and NumberStyles.Float.
                    // The raw JSON text is what gets parsed, so 12.5 and 1e2 (giving 100) are
                    // accepted. A quoted "12.5" keeps its quote marks in ToJsonString and fails. A
                    // non-string scene makes GetValue<string> throw InvalidOperationException
                    // rather than the ArgumentException below.
                    if (n is JsonObject o && o["scene"]?.GetValue<string>() is { } name &&
                        o["at"] is JsonValue v && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var at))
                        return (at, name);
                    // Any part that failed the checks above ends the whole command with this
                    // exception. Because ToList materialises the list first, no section is
                    // changed.
                    throw new ArgumentException("Each part is { at, scene }.");
                }).ToList();
                // Glide defaults to 4 beats. Each returned item's Begin and End become `start` and
                // `end`, so the result uses the same names as the request.
                return new JsonObject
                {
                    ["sections"] = new JsonArray(s.ApplyMixSpaceScenesToSections(list, a.OptionalNumber("glide") ?? 4)
                        .Select(x => (JsonNode)new JsonObject { ["start"] = x.Begin, ["end"] = x.End, ["scene"] = x.Scene }).ToArray()),
                };
            });

        // A read-only query with no Undoable flag. Each collision's OtherName is reported as
        // `name`, next to the other track's id, the band index and the beat range.
        r.Register(new CommandInfo(
            "mixspace.collisions", "Mix Space Collisions",
            "Where a moving track (or one moving near it) comes to stand on a track it masks: the stretches, in beats, by the places at each moment and the bands of the last Auto Mix analysis.",
            new[] { TrackIdParam },
            "{ collisions: [{ other, name, band, start, end }] }"),
            a => new JsonObject
            {
                ["collisions"] = new JsonArray(s.MixSpaceMotionCollisions(a.Id("trackId")).Select(c => (JsonNode)new JsonObject
                {
                    ["other"] = c.Other, ["name"] = c.OtherName, ["band"] = c.Band,
                    ["start"] = c.Start, ["end"] = c.End,
                }).ToArray()),
            });

        // Unlike most keyframe commands here, this one reports only how many keyframes the session
        // returned, as a number under `keyframes`, not the keyframe list.
        r.Register(new CommandInfo(
            "mixspace.separateMotion", "Separate Mix Space Motion",
            "Move the track's movement away from another track over a stretch: there it keeps 20° and their widths apart, on the side it is on; a beat before and after it is where it was. One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("other", CommandParamType.Integer, "The track it collides with."),
                Param("start", CommandParamType.Number, "First beat."),
                Param("end", CommandParamType.Number, "Last beat."),
            },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = s.SeparateMixSpaceMotion(a.Id("trackId"), a.Id("other"),
                    a.Number("start"), a.Number("end")).Count,
            });

        // Declared without Undoable, so soloing is not recorded as an undo step.
        r.Register(new CommandInfo(
            "mixspace.soloArea", "Solo Mix Space Area",
            "Hear only these tracks (an area of the scene): the others are muted for playback only — no Undo step, nothing saved. An empty list ends it.",
            new[] { Param("trackIds", CommandParamType.IntegerList, "The tracks heard; empty — all again.", false) },
            "{ soloed }"),
            a =>
            {
                // A missing or null list becomes an empty list. Each integer id is cast to the
                // ulong track id type.
                var ids = a.IntegerList("trackIds")?.Select(i => (ulong)i).ToList() ?? [];
                // An empty list is passed as null, which is how a solo is ended. Sending [] and
                // sending nothing both end it.
                s.SoloMixSpaceArea(ids.Count == 0 ? null : ids);
                // The result reads the session's area back instead of echoing the request. It
                // reports 0 whenever MixSpaceSoloArea is null.
                return new JsonObject { ["soloed"] = s.MixSpaceSoloArea?.Count ?? 0 };
            });

        // The same handler serves both the answer-only and the applying form. Only the `apply`
        // flag differs, and the result shape is the same either way.
        r.Register(new CommandInfo(
            "mixspace.untangle", "Untangle Mix Space",
            "Find places for all placed tracks at once where they mask each other least, moving them as little as that allows (tracks held to the middle — kick, bass, snare, vocal — stay). One Undo step; apply false only answers.",
            new[] { Param("apply", CommandParamType.Boolean, "Move them (default true) or only say where.", false) },
            "{ before, after, moved: [{ trackId, name, fromAzimuth, toAzimuth, fromDistance, toDistance }] }", Undoable: true),
            a =>
            {
                // An absent `apply` counts as true, so a bare call moves tracks. Boolean is read
                // only when the argument exists. The session returns a tuple of two scores and the
                // moves, which are copied field by field below.
                var (before, after, moved) = s.UntangleMixSpace(a.Has("apply") ? a.Boolean("apply") : true);
                return new JsonObject
                {
                    ["before"] = before, ["after"] = after,
                    ["moved"] = new JsonArray(moved.Select(m => (JsonNode)new JsonObject
                    {
                        ["trackId"] = m.TrackId, ["name"] = m.Name,
                        ["fromAzimuth"] = m.FromAzimuth, ["toAzimuth"] = m.ToAzimuth,
                        ["fromDistance"] = m.FromDistance, ["toDistance"] = m.ToDistance,
                    }).ToArray()),
                };
            });

        // Toggles a playback comparison. No Undoable flag is set, and the handler reports the
        // scene the session says is being heard.
        r.Register(new CommandInfo(
            "mixspace.hearScene", "Hear Mix Space Scene",
            "Hear a saved scene against the mix as it is: its tracks go where it put them as a step the comparison takes back; the same name again, or none, goes back.",
            new[]
            {
                Param("name", CommandParamType.String, "The scene; empty — back to the mix.", false),
                Param("trackIds", CommandParamType.IntegerList, "Only these tracks (0.7.52).", false),
            },
            "{ hearing }"),
            a =>
            {
                // An absent name becomes null here, and the next line also maps an empty string to
                // null. Both forms therefore ask HearMixSpaceScene to go back to the mix.
                var name = a.Has("name") ? a.String("name") : null;
                s.HearMixSpaceScene(string.IsNullOrEmpty(name) ? null : name,
                    a.Has("trackIds") ? a.IntegerList("trackIds")?.Select(i => (ulong)i).ToList() : null);
                // HearingMixSpaceScene is read after the call, so the result shows the session's
                // state rather than the name that was sent.
                return new JsonObject { ["hearing"] = s.HearingMixSpaceScene };
            });

        // Returns the count of the list SetMixSpaceKeyframeEase gives back, not the keyframes
        // themselves. The beat and the ease name go through unchanged.
        r.Register(new CommandInfo(
            "mixspace.keyframeEase", "Set Mix Space Ease",
            "How a track's movement goes on from one keyframe to the next: linear, smooth (eased in and out) or hold (it stays, then jumps). One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("beat", CommandParamType.Number, "The keyframe's beat."),
                Param("ease", CommandParamType.String, "linear, smooth or hold."),
            },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = s.SetMixSpaceKeyframeEase(a.Id("trackId"), a.Number("beat"), a.String("ease")).Count,
            });

        // The grid is passed as sent. The session's return value is put under `keyframes` as it
        // is, without SpaceKeysOut.
        r.Register(new CommandInfo(
            "mixspace.quantizeMotion", "Quantize Mix Space Motion",
            "Move a track's keyframes to the nearest multiple of a grid (beats: 1 — the beat, 4 — a bar in 4/4); two on one beat — the later stays. One Undo step.",
            new[]
            {
                TrackIdParam, Param("grid", CommandParamType.Number, "Beats."),
            },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = s.QuantizeMixSpaceMotion(a.Id("trackId"), a.Number("grid")),
            });

        // `mirror` counts only when it is exactly true, so null and false both copy unmirrored.
        // `offset` defaults to 0, which lines the copy up with the source's beats.
        r.Register(new CommandInfo(
            "mixspace.copyMotion", "Copy Mix Space Motion",
            "Put one track's movement on another: as it is, mirrored left for right, and/or some beats later. What the other moved like goes. One Undo step.",
            new[]
            {
                Param("from", CommandParamType.Integer, "The track whose movement."),
                Param("to", CommandParamType.Integer, "The track it goes on."),
                Param("mirror", CommandParamType.Boolean, "Left for right (default false).", false),
                Param("offset", CommandParamType.Number, "Beats later (default 0; negative — earlier).", false),
            },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = s.CopyMixSpaceMotion(a.Id("from"), a.Id("to"),
                    a.OptionalBoolean("mirror") == true, a.OptionalNumber("offset") ?? 0),
            });

        // `trackIds` is read without a Has check. When IntegerList yields null, RotateMixSpace
        // gets null, which selects the default set of tracks.
        r.Register(new CommandInfo(
            "mixspace.rotate", "Rotate Mix Space",
            "Turn the scene around the listener: the tracks given (default every placed one), a moving one with all its keyframes; each azimuth stays within ±90°. One Undo step.",
            new[]
            {
                Param("degrees", CommandParamType.Number, "Degrees, positive — to the right."),
                Param("trackIds", CommandParamType.IntegerList, "The tracks; default — every placed track.", false),
            },
            "{ rotated }", Undoable: true),
            a => new JsonObject
            {
                ["rotated"] = s.RotateMixSpace(a.Number("degrees"),
                    a.IntegerList("trackIds")?.Select(i => (ulong)i).ToList()),
            });

        // Playback-only: the handler is registered without Undoable.
        r.Register(new CommandInfo(
            "mixspace.spotlight", "Mix Space Spotlight",
            "Hear one track in the mix with every other track 10 dB down, for playback only (no Undo step, nothing saved); no track — all as they are.",
            new[] { Param("trackId", CommandParamType.Integer, "The track; none — end it.", false) },
            "{ spotlight }"),
            a =>
            {
                // A missing trackId becomes null, and null ends the spotlight.
                s.SpotlightMixSpace(a.Has("trackId") ? a.Id("trackId") : null);
                // The cast to JsonNode? lets a null spotlight come out as JSON null instead of
                // failing the object initializer's typing.
                return new JsonObject { ["spotlight"] = (JsonNode?)s.MixSpaceSpotlight };
            });

        // Kept out of scripts (AllowInScripts = false), since it writes to a caller-given path.
        r.Register(new CommandInfo(
            "mixspace.exportScenes", "Export Mix Space Scenes",
            "Write the project's scenes (or the ones named) to a .gasscene file: each place under its track's name and role, for another project.",
            new[]
            {
                Param("path", CommandParamType.String, "The file."),
                Param("names", CommandParamType.Json, "[names] of the scenes; default — all.", false),
            },
            "{ path }")
        { AllowInScripts = false },
            a => {
                // `names` is used only when present and a JsonArray. Any other shape gives null,
                // which exports every scene. A JSON null element becomes an empty name. A number
                // element makes GetValue<string> throw InvalidOperationException.
                var names = a.Has("names") ? (a.Json("names") as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").ToList() : null;
                // The path is echoed back after the export call returns. If ExportMixSpaceScenes
                // throws, no result is built.
                s.ExportMixSpaceScenes(a.String("path"), names);
                return new JsonObject { ["path"] = a.String("path") };
            });

        // Reads a caller-given file, so it is kept out of scripts like the export. Each imported
        // item's Scene and Tracks are reported as `name` and `placed`.
        r.Register(new CommandInfo(
            "mixspace.importScenes", "Import Mix Space Scenes",
            "Read scenes from a .gasscene file: each place finds a track by name, else by role; a scene of the same name is replaced. One Undo step.",
            new[] { Param("path", CommandParamType.String, "The file.") },
            "{ scenes: [{ name, placed }] }", Undoable: true)
        { AllowInScripts = false },
            a => new JsonObject
            {
                ["scenes"] = new JsonArray(s.ImportMixSpaceScenes(a.String("path"))
                    .Select(x => (JsonNode)new JsonObject { ["name"] = x.Scene, ["placed"] = x.Tracks }).ToArray()),
            });

        // Takes no parameters and returns whatever ResetAllMixSpace reports under `reset`.
        r.Register(new CommandInfo(
            "mixspace.resetAll", "Reset All Mix Space",
            "Every placed track back to the front and centre at the reference distance, its movement taken away. One Undo step.",
            Array.Empty<CommandParameter>(),
            "{ reset }", Undoable: true),
            _ => new JsonObject { ["reset"] = s.ResetAllMixSpace() });

        // The azimuth range defaults to −45…45 here. The beat range is forwarded as null when
        // omitted, so its defaults belong to WriteMixSpacePanFromNotes.
        r.Register(new CommandInfo(
            "mixspace.panFromNotes", "Mix Space Pan from Notes",
            "The azimuth follows a MIDI part's notes: the lowest at `left`, the highest at `right` (default −45°…45°), gliding between. One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("left", CommandParamType.Number, "Degrees of the lowest note; default −45.", false),
                Param("right", CommandParamType.Number, "Degrees of the highest; default 45.", false),
                Param("from", CommandParamType.Number, "First beat; default the song's start.", false),
                Param("to", CommandParamType.Number, "Last beat; default its end.", false),
            },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = SpaceKeysOut(s.WriteMixSpacePanFromNotes(a.Id("trackId"),
                    a.OptionalNumber("left") ?? -45, a.OptionalNumber("right") ?? 45, a.OptionalNumber("from"), a.OptionalNumber("to"))),
            });

        // A read-only query. Each history entry's Steps, place values and width are copied across
        // without rounding.
        r.Register(new CommandInfo(
            "mixspace.placeHistory", "Mix Space Place History",
            "A track's places before now, from the Undo history, the latest first (12 at most).",
            new[] { TrackIdParam },
            "{ places: [{ steps, azimuth, distance, height, width }] }"),
            a => new JsonObject
            {
                ["places"] = new JsonArray(s.MixSpacePlaceHistory(a.Id("trackId")).Select(p => (JsonNode)new JsonObject
                {
                    ["steps"] = p.Steps, ["azimuth"] = p.Azimuth, ["distance"] = p.Distance,
                    ["height"] = p.Height, ["width"] = p.Width,
                }).ToArray()),
            });

        // Playback-only, without an Undoable flag. Omitting `steps` asks to hear the track as it
        // is now.
        r.Register(new CommandInfo(
            "mixspace.hearPast", "Hear Past Mix Space Place",
            "Hear a track at a place of its history (steps back), or as it is (omit steps); no Undo step.",
            new[]
            {
                TrackIdParam,
                Param("steps", CommandParamType.Integer, "Undo steps back; omit for now.", false),
            },
            "{ hearing }"),
            a =>
            {
                // A given `steps` is truncated to int, so 2.7 means 2. An absent one stays null.
                int? steps = a.OptionalNumber("steps") is { } v ? (int)v : null;
                // HearPastPlace runs first, and `&&` only looks at `steps != null` after it. The
                // call therefore happens even when steps is null, which is the request to return
                // to now. Reversing the operands would skip that call when steps is omitted. The
                // result is true only when the session accepted a past step.
                return new JsonObject { ["hearing"] = s.HearPastPlace(a.Id("trackId"), steps) && steps != null };
            });

        // The flag is stored on the track through SetMixSpacePairMotion, and the result is read
        // from the track afterwards.
        r.Register(new CommandInfo(
            "mixspace.pairMotion", "Mirror Pair Movement",
            "Whether a linked pair's written movement is mirrored onto this track (default on). One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("mirrored", CommandParamType.Boolean, "Mirrored (true) or not."),
            },
            "{ mirrored }", Undoable: true),
            a =>
            {
                // The session stores the flag. The next line reports it by reading the track back.
                s.SetMixSpacePairMotion(a.Id("trackId"), a.Boolean("mirrored"));
                // The track keeps the opposite sense, SpaceLinkMotionOff, so it is negated to
                // report `mirrored`. FindTrack's result is used without a null check.
                return new JsonObject { ["mirrored"] = !s.Project.FindTrack(a.Id("trackId")).SpaceLinkMotionOff };
            });

        // Setting and stopping a follow share one handler. The result always reports the four
        // follow fields stored on the track afterwards.
        r.Register(new CommandInfo(
            "mixspace.follow", "Mix Space Follow",
            "Make a track follow another at a fixed offset: its azimuth is the leader's plus azimuthOffset, its distance the leader's times distanceRatio (default the offset it stands at now); a drag or the written movement of the leader moves it. Omit leader to stop. Kept with the project; one Undo step.",
            new[]
            {
                TrackIdParam,
                Param("leader", CommandParamType.Integer, "The track it follows; omit to stop following.", false),
                Param("azimuthOffset", CommandParamType.Number, "Degrees added to the leader's azimuth (−180…180).", false),
                Param("distanceRatio", CommandParamType.Number, "The leader's distance times this (0.25…4).", false),
                Param("lag", CommandParamType.Number, "Beats its written movement comes after the leader's (0…8; 0.7.52).", false),
            },
            "{ leader, azimuthOffset, distanceRatio, lag }", Undoable: true),
            a =>
            {
                // The id is read once and used for both the setter and the read-back below.
                var id = a.Id("trackId");
                // An omitted leader becomes null, which stops following. Offset, ratio and lag go
                // through as null when omitted, so the session decides what to keep or derive for
                // them.
                s.SetMixSpaceFollow(id, a.Has("leader") ? a.Id("leader") : null,
                    a.OptionalNumber("azimuthOffset"), a.OptionalNumber("distanceRatio"), a.OptionalNumber("lag"));
                // The result comes from the track after the call, so it shows the values the
                // session settled on (for example a derived offset), not the arguments sent.
                var track = s.Project.FindTrack(id);
                return new JsonObject
                {
                    ["leader"] = track.SpaceFollow,
                    ["azimuthOffset"] = track.SpaceFollowAzimuth,
                    ["distanceRatio"] = track.SpaceFollowDistance,
                    ["lag"] = track.SpaceFollowLag,
                };
            });

        // A read-only lookup that answers one of four questions, chosen by the first argument
        // present.
        r.Register(new CommandInfo(
            "mixspace.tracksOf", "Mix Space Tracks Of",
            "The placed tracks of a role (its id, e.g. vocal), of a plane (0 — near, 1 — middle, 2 — far), of a colour (as the track's colour is written) or inside a group (0.7.56).",
            new[]
            {
                Param("role", CommandParamType.String, "A role id.", false),
                Param("plane", CommandParamType.Integer, "0…2.", false),
                Param("color", CommandParamType.String, "A track colour, e.g. #E5534B.", false),
                Param("groupId", CommandParamType.Integer, "A group track.", false),
            },
            "{ trackIds }"),
            a =>
            {
                // The chain checks role, then plane, then colour, then group, and uses only the
                // first one present. { plane: 1, color: "#E5534B" } answers by plane alone.
                // `plane` is truncated to int. With none of the four, the command throws.
                var ids = a.Has("role") ? s.MixSpaceTracksOfRole(a.String("role"))
                    : a.Has("plane") ? s.MixSpaceTracksOfPlane((int)a.Number("plane"))
                    : a.Has("color") ? s.MixSpaceTracksOfColor(a.String("color"))
                    : a.Has("groupId") ? s.MixSpaceTracksInGroup(a.Id("groupId"))
                    : throw new ArgumentException("Give a role, a plane, a colour or a group.");
                // Each id is converted to a JsonNode individually so the array can be built from
                // the enumerable.
                return new JsonObject { ["trackIds"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()) };
            });

        // Lines the given tracks up with one reference track on a single axis named by string.
        r.Register(new CommandInfo(
            "mixspace.align", "Align Mix Space",
            "The tracks (pinned stay) take the reference track's azimuth, distance, height or width — that one only. One Undo step.",
            new[]
            {
                Param("trackIds", CommandParamType.IntegerList, "The tracks."),
                Param("referenceId", CommandParamType.Integer, "The track to line up with."),
                Param("axis", CommandParamType.String, "azimuth, distance, height or width."),
            },
            "{ tracks }", Undoable: true),
            a => new JsonObject
            {
                ["tracks"] = s.AlignMixSpace([.. a.IntegerList("trackIds")!.Select(i => (ulong)i)],
                    a.Id("referenceId"), a.String("axis")),
            });

        // Reports the height SameMixSpaceHeight returns, the same pattern as sameWidth and
        // sameDistance below.
        r.Register(new CommandInfo(
            "mixspace.sameHeight", "Same Mix Space Height",
            "Put the tracks at their average height (2 or more; pinned stay). One Undo step.",
            new[] { Param("trackIds", CommandParamType.IntegerList, "The tracks.") },
            "{ height }", Undoable: true),
            a => new JsonObject
            {
                ["height"] = s.SameMixSpaceHeight([.. a.IntegerList("trackIds")!.Select(i => (ulong)i)]),
            });

        // Same handler pattern as sameHeight, with the value returned under `width`.
        r.Register(new CommandInfo(
            "mixspace.sameWidth", "Same Mix Space Width",
            "Give the tracks their average width (2 or more; pinned stay). One Undo step.",
            new[] { Param("trackIds", CommandParamType.IntegerList, "The tracks.") },
            "{ width }", Undoable: true),
            a => new JsonObject
            {
                ["width"] = s.SameMixSpaceWidth([.. a.IntegerList("trackIds")!.Select(i => (ulong)i)]),
            });

        // The optional track filter is read through the shared TrackIds helper. The number the
        // session reports is returned as `changed`.
        r.Register(new CommandInfo(
            "mixspace.widthBySound", "Mix Space Width by Sound",
            "Set each track's width from how stereo it sounded in the last analysis: mono (correlation 0.95+) 30 %, wide (0.2 or less) 160 %, between in a line; out of phase or not heard stays. One Undo step.",
            new[] { Param("trackIds", CommandParamType.IntegerList, "Only these tracks; default — every placed one (pinned stay).", false) },
            "{ changed }", Undoable: true),
            a => new JsonObject
            {
                ["changed"] = s.MixSpaceWidthBySound(TrackIds(a)),
            });

        // Uses TrackIds(a) for the optional filter, the same as widthBySound.
        r.Register(new CommandInfo(
            "mixspace.heightByTone", "Mix Space Height by Tone",
            "Set the heights from the tone in the last analysis: the brightest highest (3 m), the dullest lowest (−1 m); a kick or bass on the floor. One Undo step.",
            new[] { Param("trackIds", CommandParamType.IntegerList, "Only these tracks; default — every placed one (pinned stay).", false) },
            "{ changed }", Undoable: true),
            a => new JsonObject
            {
                ["changed"] = s.MixSpaceHeightByTone(TrackIds(a)),
            });

        // A read-only query. Each jump's fields are copied one to one, with the track name under
        // `track`.
        r.Register(new CommandInfo(
            "mixspace.jumps", "Mix Space Jumps",
            "Keyframes in a row that turn a track more than 90° in less than a beat (a hold before them left out).",
            new[] { Param("trackIds", CommandParamType.IntegerList, "Only these tracks; default — all.", false) },
            "{ jumps: [{ trackId, track, from, to, degrees }] }"),
            a => new JsonObject
            {
                ["jumps"] = new JsonArray(s.MixSpaceJumps(TrackIds(a)).Select(j => (JsonNode)new JsonObject
                    { ["trackId"] = j.TrackId, ["track"] = j.Track, ["from"] = j.From, ["to"] = j.To, ["degrees"] = j.Degrees }).ToArray()),
            });

        // Takes the same optional filter as mixspace.jumps, so both can be run over the same
        // tracks.
        r.Register(new CommandInfo(
            "mixspace.smoothJumps", "Smooth Mix Space Jumps",
            "Smooth every jump: the turn stretched to a beat where the keyframes around leave room, else eased in and out. One Undo step.",
            new[] { Param("trackIds", CommandParamType.IntegerList, "Only these tracks; default — all.", false) },
            "{ smoothed }", Undoable: true),
            a => new JsonObject
            {
                ["smoothed"] = s.SmoothMixSpaceJumps(TrackIds(a)),
            });

        // The shift the session applied is reported under `shift`.
        r.Register(new CommandInfo(
            "mixspace.centreGroup", "Centre Mix Space Group",
            "Move the tracks together so their average azimuth is 0° (pinned stay). One Undo step.",
            new[] { Param("trackIds", CommandParamType.IntegerList, "The tracks.") },
            "{ shift }", Undoable: true),
            a => new JsonObject
            {
                ["shift"] = s.CentreMixSpace([.. a.IntegerList("trackIds")!.Select(i => (ulong)i)]),
            });

        // The beat defaults to the playhead, read once for all the listed tracks, so every
        // keyframe lands on the same beat.
        r.Register(new CommandInfo(
            "mixspace.keyframeGroup", "Mix Space Group Keyframe",
            "A keyframe of each track's place at a beat (default the playhead), where it stands then. One Undo step.",
            new[]
            {
                Param("trackIds", CommandParamType.IntegerList, "The tracks."),
                Param("beat", CommandParamType.Number, "Beat; default the playhead.", false),
            },
            "{ tracks }", Undoable: true),
            a => new JsonObject
            {
                ["tracks"] = s.KeyframeMixSpaceGroup([.. a.IntegerList("trackIds")!.Select(i => (ulong)i)],
                    a.OptionalNumber("beat") ?? s.GetTransportState().Beat),
            });

        // Same list-reading pattern as the other group commands. The session's result is returned
        // as `tracks`.
        r.Register(new CommandInfo(
            "mixspace.distribute", "Distribute Mix Space",
            "Space the tracks' azimuths evenly between the leftmost and the rightmost (3 or more; pinned stay). One Undo step.",
            new[] { Param("trackIds", CommandParamType.IntegerList, "The tracks.") },
            "{ tracks }", Undoable: true),
            a => new JsonObject
            {
                ["tracks"] = s.DistributeMixSpace([.. a.IntegerList("trackIds")!.Select(i => (ulong)i)]),
            });

        // Reports the shared distance SameMixSpaceDistance returns.
        r.Register(new CommandInfo(
            "mixspace.sameDistance", "Same Mix Space Distance",
            "Put the tracks at their average distance (2 or more; pinned stay). One Undo step.",
            new[] { Param("trackIds", CommandParamType.IntegerList, "The tracks.") },
            "{ distance }", Undoable: true),
            a => new JsonObject
            {
                ["distance"] = s.SameMixSpaceDistance([.. a.IntegerList("trackIds")!.Select(i => (ulong)i)]),
            });

        // After saving, it reports every selection name the session holds, not only the one just
        // written.
        r.Register(new CommandInfo(
            "mixspace.saveSelection", "Save Mix Space Selection",
            "Keep tracks under a name, to choose them together again; kept with the project. One Undo step.",
            new[]
            {
                Param("name", CommandParamType.String, "1–40 characters; the same name replaces it."),
                Param("trackIds", CommandParamType.IntegerList, "The tracks."),
            },
            "{ selections }", Undoable: true),
            a =>
            {
                // The name is passed as sent. The id list is required and converted to ulong.
                s.SaveMixSpaceSelection(a.String("name"), a.IntegerList("trackIds")!.Select(i => (ulong)i).ToList());
                // The reply lists the keys of MixSpaceSelections in the dictionary's enumeration
                // order after the save.
                return new JsonObject { ["selections"] = new JsonArray(s.MixSpaceSelections.Keys.Select(k => (JsonNode)k).ToArray()) };
            });

        // Mirrors saveSelection: the reply is the remaining names after the delete.
        r.Register(new CommandInfo(
            "mixspace.deleteSelection", "Delete Mix Space Selection",
            "Forget a saved selection. One Undo step.",
            new[] { Param("name", CommandParamType.String, "The selection.") },
            "{ selections }", Undoable: true),
            a =>
            {
                // The name is forwarded as sent. The listing that follows is read afresh from the
                // session.
                s.DeleteMixSpaceSelection(a.String("name"));
                return new JsonObject { ["selections"] = new JsonArray(s.MixSpaceSelections.Keys.Select(k => (JsonNode)k).ToArray()) };
            });

        // Builds one JSON object with a property per selection name. JsonObject's constructor
        // takes the key/value pairs, and each track list becomes a JsonArray of ids.
        r.Register(new CommandInfo(
            "mixspace.selections", "Mix Space Selections",
            "The saved selections and their tracks.",
            Array.Empty<CommandParameter>(),
            "{ selections: { name: [trackId] } }"),
            _ => new JsonObject
            {
                ["selections"] = new JsonObject(s.MixSpaceSelections.Select(kv =>
                    KeyValuePair.Create(kv.Key, (JsonNode)new JsonArray(kv.Value.Select(id => (JsonNode)id).ToArray())))),
            });

        // The defaults leave a place unchanged: +0°, ×1 distance, +0 m height. A call with only
        // trackIds moves nothing numerically, and { azimuth: 10, distance: 2 } adds ten degrees
        // and doubles each distance.
        r.Register(new CommandInfo(
            "mixspace.moveBy", "Move Mix Space Tracks",
            "Move tracks together: azimuth + degrees, distance × factor, height + metres (pinned stay). One Undo step.",
            new[]
            {
                Param("trackIds", CommandParamType.IntegerList, "The tracks."),
                Param("azimuth", CommandParamType.Number, "Degrees to add (±180).", false),
                Param("distance", CommandParamType.Number, "Times (0.1…10).", false),
                Param("height", CommandParamType.Number, "Metres to add (±6).", false),
            },
            "{ moved }", Undoable: true),
            a => new JsonObject
            {
                ["moved"] = s.MoveMixSpaceBy([.. a.IntegerList("trackIds")!.Select(i => (ulong)i)],
                    a.OptionalNumber("azimuth") ?? 0, a.OptionalNumber("distance") ?? 1, a.OptionalNumber("height") ?? 0),
            });

        // After the swap, both tracks' placements are read from the session and reported as `a`
        // and `b`.
        r.Register(new CommandInfo(
            "mixspace.swap", "Swap Mix Space Places",
            "Two tracks trade places, written movement included. One Undo step.",
            new[] { TrackIdParam, Param("other", CommandParamType.Integer, "The track to swap with.") },
            "{ a, b }", Undoable: true),
            a => { s.SwapMixSpacePlaces(a.Id("trackId"), a.Id("other"));
                // The placements are fetched after SwapMixSpacePlaces returns, so `a` already
                // shows where the first track now stands.
                return new JsonObject { ["a"] = SpaceOut(s, s.MixSpacePlacementOf(a.Id("trackId"))),
                                        ["b"] = SpaceOut(s, s.MixSpacePlacementOf(a.Id("other"))) }; });

        // Humanize takes an optional track list, an amount and a seed.
        r.Register(new CommandInfo(
            "mixspace.humanize", "Humanize Mix Space",
            "Move placed tracks a little at random — azimuth ±3°, distance ±10 %, height ±0.2 m, times amount — so the scene is not too even; pinned tracks stay. The same seed moves them the same way. One Undo step.",
            new[]
            {
                Param("trackIds", CommandParamType.IntegerList, "The tracks; default — all placed.", false),
                Param("amount", CommandParamType.Number, "0…3, default 1.", false),
                Param("seed", CommandParamType.Integer, "Repeatable randomness.", false),
            },
            "{ moved }", Undoable: true),
            a => new JsonObject
            {
                ["moved"] = s.HumanizeMixSpace(a.Has("trackIds") ? a.IntegerList("trackIds")?.Select(i => (ulong)i).ToList() : null,
                    a.OptionalNumber("amount") ?? 1, (int?)a.OptionalNumber("seed")),
            });

        // A read-only export. The CSV text goes back in the result instead of being written to a
        // file.
        r.Register(new CommandInfo(
            "mixspace.exportCsv", "Export Mix Space Places as CSV",
            "Every placed track's place as a CSV table: Track, Azimuth, Distance, Height, Width (%).",
            Array.Empty<CommandParameter>(), "{ csv }"),
            _ => new JsonObject { ["csv"] = s.ExportMixSpaceCsv() });

        // Places tracks from CSV text carried in the request, so no file is involved.
        r.Register(new CommandInfo(
            "mixspace.importCsv", "Import Mix Space Places",
            "Place tracks from a CSV table (a header row names Track, Azimuth, Distance, Height, Width; tracks found by name, an empty cell keeps that value). One Undo step.",
            new[] { Param("csv", CommandParamType.String, "The table's text.") },
            "{ placed, unknown }", Undoable: true),
            a => { var (placed, unknown) = s.ImportMixSpaceCsv(a.String("csv"));
                // `placed` is the count the session reports, and `unknown` lists the names it
                // could not match, each as a JSON string.
                return new JsonObject { ["placed"] = placed,
                                        ["unknown"] = new JsonArray(unknown.Select(n => (JsonNode)n).ToArray()) }; });

        // No parameters. The names of the scenes MakeMixSpaceAlternatives returns are listed under
        // `scenes`.
        r.Register(new CommandInfo(
            "mixspace.alternatives", "Mix Space Alternatives",
            "Make three scenes from the scene as it stands — more air, tighter, untangled and mirrored — to hear with A/B and keep the best; the scene itself does not change. One Undo step.",
            Array.Empty<CommandParameter>(),
            "{ scenes }", Undoable: true),
            _ => new JsonObject { ["scenes"] =
                new JsonArray(s.MakeMixSpaceAlternatives().Select(n => (JsonNode)n).ToArray()) });

        // Playback-only, without an Undoable flag.
        r.Register(new CommandInfo(
            "mixspace.hearPrevious", "Hear Previous Mix Space Place",
            "Hear a track where it stood before its last move (on), or as it is (off); no Undo step.",
            new[] { TrackIdParam, Param("on", CommandParamType.Boolean, "The place before (true) or now (false).") },
            "{ hearing }"),
            a => new JsonObject { ["hearing"] =
                s.HearPreviousPlace(a.Id("trackId"), a.Boolean("on")) && a.Boolean("on") });

        // `depth` defaults to 1.3. The ids MakeWayForVocal returns are listed under `moved`.
        r.Register(new CommandInfo(
            "mixspace.makeWay", "Make Way for the Vocal",
            "While the vocal sings, the placed tracks that share its mids stand further back (depth times), gliding back in the gaps. One Undo step.",
            new[] { Param("depth", CommandParamType.Number, "1.05…2 times as far; default 1.3.", false) },
            "{ moved }", Undoable: true),
            a => new JsonObject { ["moved"] =
                new JsonArray(s.MakeWayForVocal(a.OptionalNumber("depth") ?? 1.3).Select(id => (JsonNode)id).ToArray()) });

        // No parameters. The session's result is returned as `moved`.
        r.Register(new CommandInfo(
            "mixspace.depthByTone", "Mix Space Depth by Tone",
            "Place the tracks in depth by how bright they are: the brightest near, the dullest far (a vocal, kick or bass near); the azimuth stays. One Undo step.",
            Array.Empty<CommandParameter>(),
            "{ moved }", Undoable: true),
            _ => new JsonObject { ["moved"] = s.MixSpaceDepthByTone() });

        // A read-only comparison. An absent `b` is passed as null, which compares scene `a`
        // against the current places.
        r.Register(new CommandInfo(
            "mixspace.compareScenes", "Compare Mix Space Scenes",
            "What moves between two scenes (b — default the scene now): degrees, times as far, metres up, width.",
            new[]
            {
                Param("a", CommandParamType.String, "A scene."),
                Param("b", CommandParamType.String, "Another; default — now.", false),
            },
            "{ moves: [{ trackId, track, azimuth, distance, height, width, missing }] }"),
            a => new JsonObject { ["moves"] = new JsonArray(s.CompareMixSpaceScenes(a.String("a"),
                a.Has("b") ? a.String("b") : null).Select(m => (JsonNode)new JsonObject
                {
                    // Each move's fields, including the `missing` flag, are copied across
                    // unchanged.
                    ["trackId"] = m.TrackId, ["track"] = m.Track, ["azimuth"] = m.Azimuth,
                    ["distance"] = m.Distance, ["height"] = m.Height, ["width"] = m.Width, ["missing"] = m.Missing,
                }).ToArray()) });

        // After BakeMixSpace returns, the handler echoes the track id as `baked`. If the bake
        // throws, no result is built.
        r.Register(new CommandInfo(
            "mixspace.bake", "Bake Mix Space",
            "Write a track's place and movement as its fader, pan and room send (values, or automation every half beat over its movement) and take its Mix Space off. One Undo step.",
            new[] { TrackIdParam },
            "{ baked }", Undoable: true),
            a => { s.BakeMixSpace(a.Id("trackId")); return new JsonObject { ["baked"] = a.Id("trackId") }; });

        // `factor` is required. The track list is null when absent, which selects every placed
        // track.
        r.Register(new CommandInfo(
            "mixspace.spread", "Spread Mix Space",
            "Widen or narrow the scene: every placed track's azimuth (or those given) times a factor around the centre, a moving one with all its keyframes; pinned tracks stay. One Undo step.",
            new[]
            {
                Param("factor", CommandParamType.Number, "0.25…2; over 1 wider."),
                Param("trackIds", CommandParamType.IntegerList, "The tracks; default — every placed one.", false),
            },
            "{ moved }", Undoable: true),
            a => new JsonObject
            {
                ["moved"] = s.SpreadMixSpace(a.Number("factor"),
                    a.Has("trackIds") ? a.IntegerList("trackIds")?.Select(i => (ulong)i).ToList() : null),
            });

        // A read-only summary, one entry per plane the session reports.
        r.Register(new CommandInfo(
            "mixspace.planeBalance", "Mix Space Plane Balance",
            "How many placed tracks stand on each plane and their share of the heard power.",
            Array.Empty<CommandParameter>(),
            "{ planes: [{ plane, name, tracks, share }] }"),
            _ => new JsonObject
            {
                ["planes"] = new JsonArray(s.MixSpacePlaneBalance().Select(p => (JsonNode)new JsonObject
                {
                    // The session's plane index is shifted by one, so plane 0 is reported as 1.
                    // mixspace.tracksOf takes planes as 0…2, so a caller moving between the two
                    // commands must subtract one.
                    ["plane"] = p.Plane + 1, ["name"] = p.Name, ["tracks"] = p.Tracks, ["share"] = p.PowerShare,
                }).ToArray()),
            });

        // Not undoable and kept out of scripts. The handler only forwards the name and returns the
        // session's role summary.
        r.Register(new CommandInfo(
            "mixspace.saveLayout", "Save Mix Space Layout",
            "Keep the scene as a layout of your own by role (kept in the settings, for every project): each role's places, left to right.",
            new[] { Param("name", CommandParamType.String, "1–40 characters; the same name replaces it.") },
            "{ roles }")
        { AllowInScripts = false },
            a => new JsonObject { ["roles"] = s.SaveMixSpaceLayout(a.String("name")) });

        // Unlike saveLayout, applying a layout is undoable and allowed in scripts, because it
        // changes the project's tracks.
        r.Register(new CommandInfo(
            "mixspace.applyLayout", "Apply Mix Space Layout",
            "Put a layout of your own on this project: each track with a role takes its role's places, left to right as the tracks stand now; pinned tracks stay. One Undo step.",
            new[] { Param("name", CommandParamType.String, "The layout.") },
            "{ moved }", Undoable: true),
            a => new JsonObject { ["moved"] = s.ApplyMixSpaceLayout(a.String("name")) });

        // Kept out of scripts like saveLayout, and declared without Undoable.
        r.Register(new CommandInfo(
            "mixspace.deleteLayout", "Delete Mix Space Layout",
            "Forget a layout of your own.",
            new[] { Param("name", CommandParamType.String, "The layout.") },
            "{ layouts }")
        { AllowInScripts = false },
            a =>
            {
                // The reply is the list of layout names left after the delete, read from
                // MixSpaceLayoutNames.
                s.DeleteMixSpaceLayout(a.String("name"));
                return new JsonObject { ["layouts"] = new JsonArray(s.MixSpaceLayoutNames.Select(n => (JsonNode)n).ToArray()) };
            });

        // Read-only. It returns the same name list the delete command replies with.
        r.Register(new CommandInfo(
            "mixspace.layouts", "Mix Space Layouts",
            "The layouts of your own.",
            Array.Empty<CommandParameter>(),
            "{ layouts }"),
            _ => new JsonObject { ["layouts"] = new JsonArray(s.MixSpaceLayoutNames.Select(n => (JsonNode)n).ToArray()) });

        // Linking and unlinking share one handler, and the result is read back from the session.
        r.Register(new CommandInfo(
            "mixspace.link", "Link Mix Space Pair",
            "Link two tracks as a mirrored pair (a drag of one moves the other to the mirrored place), or unlink a track (omit other). Kept with the project; one Undo step.",
            new[]
            {
                TrackIdParam,
                Param("other", CommandParamType.Integer, "The track to pair it with; omit to unlink.", false),
            },
            "{ linked }", Undoable: true),
            a =>
            {
                // An omitted `other` becomes null, which unlinks.
                s.SetMixSpaceLink(a.Id("trackId"), a.Has("other") ? a.Id("other") : null);
                // The result is read from MixSpaceLinkOf after the call, and the cast to JsonNode?
                // lets no link come out as JSON null.
                return new JsonObject { ["linked"] = (JsonNode?)s.MixSpaceLinkOf(a.Id("trackId")) };
            });

        // Nudges a chosen set of keyframes, each named by its beat, by the same number of beats.
        r.Register(new CommandInfo(
            "mixspace.shiftKeyframes", "Nudge Mix Space Keyframes",
            "Nudge keyframes of a track's movement by a number of beats (negative — earlier); one that would land before 0 or on another stays. One Undo step.",
            new[]
            {
                TrackIdParam, Param("beats", CommandParamType.Json, "[beat, …]: the keyframes."),
                Param("by", CommandParamType.Number, "Beats to move them."),
            },
            "{ keyframes }", Undoable: true),
            a =>
            {
                // A non-array `beats` gives null and throws the ArgumentException. Each element's
                // raw JSON text is parsed with invariant culture, so 4.5 works but a quoted "4.5"
                // keeps its quotes and throws FormatException. A JSON null element makes
                // `n!.ToJsonString()` throw NullReferenceException.
                var beats = (a.Json("beats") as JsonArray)?.Select(n => double.Parse(n!.ToJsonString(),
                    System.Globalization.CultureInfo.InvariantCulture)).ToList()
                    ?? throw new ArgumentException("'beats' is a list of beats.");
                // The list the session returns after the nudge is shaped by SpaceKeysOut.
                return new JsonObject
                {
                    ["keyframes"] = SpaceKeysOut(s.ShiftMixSpaceKeyframes(a.Id("trackId"), beats, a.Number("by"))),
                };
            });

        // Pastes keyframes whose beats are taken relative to the first, at a target beat.
        r.Register(new CommandInfo(
            "mixspace.pasteKeyframes", "Paste Mix Space Keyframes",
            "Write copied keyframes into a track's movement so the first lands at a beat (default the playhead), the rest after it as they were. One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("keyframes", CommandParamType.Json, "[{ beat, azimuth?, distance?, height?, width? }]."),
                Param("at", CommandParamType.Number, "Beat; default the playhead.", false),
            },
            "{ keyframes }", Undoable: true),
            a =>
            {
                // An absent, non-array or empty list throws before anything is pasted.
                if (a.Json("keyframes") is not JsonArray arr || arr.Count == 0)
                    throw new ArgumentException("'keyframes' is a list.");
                // OfType keeps only JSON objects, so stray non-object elements are skipped here
                // instead of failing as in automatePlace. A kept object without a beat still
                // throws. The ease is always null, so pasted frames carry no ease from the
                // request.
                var frames = arr.OfType<JsonObject>().Select(o =>
                    new MixSpaceKeyframe(Number(o["beat"]) ?? throw new ArgumentException("Each keyframe has a beat."),
                        Number(o["azimuth"]), Number(o["distance"]), Number(o["height"]), Number(o["width"]), null)).ToList();
                // The target beat defaults to the playhead, and the result is the session's list
                // through SpaceKeysOut.
                return new JsonObject
                {
                    ["keyframes"] = SpaceKeysOut(s.PasteMixSpaceKeyframes(a.Id("trackId"), frames,
                        a.OptionalNumber("at") ?? s.GetTransportState().Beat)),
                };
            });

        // Reverse, stretch and repeat go through one handler. `op` is a raw string, and both
        // numeric arguments always get a value.
        r.Register(new CommandInfo(
            "mixspace.transformMotion", "Transform Mix Space Motion",
            "Transform a track's movement between two beats (default all of it): reverse plays it backwards, stretch makes it factor times as long (0.25…4), repeat plays it times more right after itself; what comes after moves with it. One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("op", CommandParamType.String, "reverse, stretch or repeat."),
                Param("from", CommandParamType.Number, "First beat; default the first keyframe.", false),
                Param("to", CommandParamType.Number, "Last beat; default the last keyframe.", false),
                Param("factor", CommandParamType.Number, "For stretch: 0.25…4, default 2.", false),
                Param("times", CommandParamType.Integer, "For repeat: 1…16, default 1.", false),
            },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = SpaceKeysOut(s.TransformMixSpaceMotion(a.Id("trackId"), a.String("op"),
                    a.OptionalNumber("from"), a.OptionalNumber("to"),
                    a.OptionalNumber("factor") ?? 2, (int?)a.OptionalNumber("times") ?? 1)),
            });

        // The preset name is passed as sent and echoed back once ApplyMixSpaceRoomPreset returns
        // without throwing.
        r.Register(new CommandInfo(
            "mixspace.roomPreset", "Mix Space Room Preset",
            "Set the Mix Space Room to a preset: dry (a dry studio), club (a small club), hall, cathedral or plate — size, decay, damping, low cut, width and level. One Undo step.",
            new[] { Param("preset", CommandParamType.String, "dry, club, hall, cathedral or plate.") },
            "{ preset }", Undoable: true),
            a =>
            {
                s.ApplyMixSpaceRoomPreset(a.String("preset"));
                return new JsonObject { ["preset"] = a.String("preset") };
            });

        // Only the original beat is required. Every other field is forwarded as null when omitted,
        // so values that are not sent reach the session as null.
        r.Register(new CommandInfo(
            "mixspace.editKeyframe", "Edit Mix Space Keyframe",
            "Change one keyframe of a track's movement: move it to another beat and/or give it new values (omitted — as they are). One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("beat", CommandParamType.Number, "The keyframe's beat."),
                Param("newBeat", CommandParamType.Number, "Its new beat.", false),
                Param("azimuth", CommandParamType.Number, "Degrees.", false),
                Param("distance", CommandParamType.Number, "Metres.", false),
                Param("height", CommandParamType.Number, "Metres.", false),
                Param("width", CommandParamType.Number, "0…2.", false),
            },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = SpaceKeysOut(s.EditMixSpaceKeyframe(a.Id("trackId"), a.Number("beat"), a.OptionalNumber("newBeat"),
                    a.OptionalNumber("azimuth"), a.OptionalNumber("distance"), a.OptionalNumber("height"), a.OptionalNumber("width"))),
            });

        // Deletes the keyframe at the given beat and returns the session's remaining list through
        // SpaceKeysOut.
        r.Register(new CommandInfo(
            "mixspace.deleteKeyframe", "Delete Mix Space Keyframe",
            "Take one keyframe out of a track's movement; the last one — the movement goes and the place stays. One Undo step.",
            new[] { TrackIdParam, Param("beat", CommandParamType.Number, "The keyframe's beat.") },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = SpaceKeysOut(s.DeleteMixSpaceKeyframe(a.Id("trackId"), a.Number("beat"))),
            });

        // Kept out of scripts, since it writes an SVG file to a caller-given path.
        r.Register(new CommandInfo(
            "mixspace.exportImage", "Export Mix Space Image",
            "Write Mix Space from above as an SVG file (the HTML report's picture): the listener, the planes, each placed track by its azimuth and distance, masking pairs joined.",
            new[]
            {
                Param("path", CommandParamType.String, "The .svg file."),
                Param("width", CommandParamType.Integer, "Pixels (default 840).", false),
                Param("height", CommandParamType.Integer, "Pixels (default 480).", false),
            },
            "{ path }")
        { AllowInScripts = false },
            a =>
            {
                // Width and height default to 840 and 480 pixels and are truncated to int, so
                // 800.9 becomes 800.
                s.ExportMixSpaceSvg(a.String("path"),
                    (int)(a.OptionalNumber("width") ?? 840), (int)(a.OptionalNumber("height") ?? 480));
                return new JsonObject { ["path"] = a.String("path") };
            });

        // A playback-only switch without an Undoable flag.
        r.Register(new CommandInfo(
            "mixspace.monoCheck", "Mix Space Mono Check",
            "Hear the whole mix summed to mono (on) or as it is (off), for playback only: no Undo step, nothing saved.",
            new[] { Param("on", CommandParamType.Boolean, "Mono (true) or as it is (false).") },
            "{ mono }"),
            a =>
            {
                // The flag is set through the session, and the next line reports MixSpaceMonoCheck
                // as read back, not the argument.
                s.SetMixSpaceMonoCheck(a.Boolean("on"));
                return new JsonObject { ["mono"] = s.MixSpaceMonoCheck };
            });

        // Low and high default to −0.5 and 1.5 metres. The range goes through as null when
        // omitted, and the result is the count of keyframes written.
        r.Register(new CommandInfo(
            "mixspace.heightFromNotes", "Mix Space Height from Notes",
            "A MIDI track's height follows its notes: at each note's start it rises with the pitch (lowest note at `low`, highest at `high` metres), gliding smoothly. One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("from", CommandParamType.Number, "First beat (default 0).", false),
                Param("to", CommandParamType.Number, "Last beat (default the song's end).", false),
                Param("low", CommandParamType.Number, "Height of the lowest note, metres (default −0.5).", false),
                Param("high", CommandParamType.Number, "Height of the highest, metres (default 1.5).", false),
            },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = s.WriteMixSpaceHeightFromNotes(a.Id("trackId"),
                    a.OptionalNumber("from"), a.OptionalNumber("to"), a.OptionalNumber("low") ?? -0.5, a.OptionalNumber("high") ?? 1.5).Count,
            });

        // `depth` defaults to 0.5. Only the count of the returned keyframes is reported.
        r.Register(new CommandInfo(
            "mixspace.loudnessMotion", "Mix Space Nearer When Louder",
            "The track comes nearer on its loud passages and goes further on its quiet ones, by its level each beat as the last Auto Mix analysis heard it, up to `depth` octaves either way. One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("depth", CommandParamType.Number, "Octaves of distance either way (default 0.5).", false),
            },
            "{ keyframes }", Undoable: true),
            a => new JsonObject
            {
                ["keyframes"] = s.WriteMixSpaceLoudnessMotion(a.Id("trackId"), a.OptionalNumber("depth") ?? 0.5).Count,
            });

        // A missing `to` list becomes an empty list instead of null, so CopyMixSpacePlace always
        // receives a list.
        r.Register(new CommandInfo(
            "mixspace.copyPlace", "Copy Mix Space Place",
            "Put one track's place — azimuth, distance, height, width — on other tracks. One Undo step.",
            new[]
            {
                Param("from", CommandParamType.Integer, "The track whose place."),
                Param("to", CommandParamType.IntegerList, "The tracks that take it."),
            },
            "{ copied }", Undoable: true),
            a => new JsonObject
            {
                ["copied"] = s.CopyMixSpacePlace(a.Id("from"), a.IntegerList("to")?.Select(i => (ulong)i).ToList() ?? []),
            });

        // `within` defaults to 2 beats. The session's result is returned as `moved`.
        r.Register(new CommandInfo(
            "mixspace.keysToMarkers", "Mix Space Keyframes to Markers",
            "Move a track's keyframes that lie within some beats of a marker onto it (two on one marker — the later stays). One Undo step.",
            new[]
            {
                TrackIdParam,
                Param("within", CommandParamType.Number, "Beats (default 2).", false),
            },
            "{ moved }", Undoable: true),
            a => new JsonObject
            {
                ["moved"] = s.SnapMixSpaceKeysToMarkers(a.Id("trackId"), a.OptionalNumber("within") ?? 2),
            });

        // The pinned flag is stored through the session and reported by reading the track back.
        r.Register(new CommandInfo(
            "mixspace.pin", "Pin Track in Mix Space",
            "Pin a track where it stands (Untangle, stages, the magnet, Place All, pairs, mirror and rotate leave it; a drag still moves it), or unpin it. Kept with the project; one Undo step.",
            new[]
            {
                TrackIdParam,
                Param("pinned", CommandParamType.Boolean, "Pinned (true) or not."),
            },
            "{ pinned }", Undoable: true),
            a =>
            {
                // The flag is set through the session, and the result is read from the track right
                // after.
                s.SetMixSpacePinned(a.Id("trackId"), a.Boolean("pinned"));
                // SpacePinned is read from the track after the call, so the reply shows the stored
                // state. FindTrack's result is used without a null check.
                return new JsonObject { ["pinned"] = s.Project.FindTrack(a.Id("trackId")).SpacePinned };
            });

        // Places one track at a named preset place and reports the resulting coordinates.
        r.Register(new CommandInfo(
            "mixspace.placePreset", "Mix Space Place Preset",
            "Put a track at a preset place: lead (close, centre), backing (to the side, middle), bass, drums, pad (far and wide) or fx (far, to the side); one Undo step.",
            new[]
            {
                TrackIdParam,
                Param("preset", CommandParamType.String, "lead, backing, bass, drums, pad or fx."),
            },
            "{ placement }", Undoable: true),
            a =>
            {
                // The preset name is a raw string, and the session returns the placement it
                // applied.
                var p = s.PlaceMixSpacePreset(a.Id("trackId"), a.String("preset"));
                // Only the four coordinates are reported, built directly here instead of through
                // SpaceOut.
                return new JsonObject
                {
                    ["placement"] = new JsonObject
                    {
                        ["azimuth"] = p.Azimuth,
                        ["distance"] = p.Distance,
                        ["height"] = p.Height,
                        ["width"] = p.Width,
                    },
                };
            });

        // No parameters. Each pair's Left, Right and Azimuth are copied into the result.
        r.Register(new CommandInfo(
            "mixspace.spreadPairs", "Spread Pairs in Mix Space",
            "Spread doubled parts — two tracks of one role (not kick, bass, snare or vocal) that sound nearly alike, from the last Auto Mix analysis — to both sides at the same distance and height. One Undo step.",
            Array.Empty<CommandParameter>(),
            "{ pairs: [{ left, right, azimuth }] }", Undoable: true),
            _ => new JsonObject
            {
                ["pairs"] = new JsonArray(s.SpreadMixSpacePairs().Select(p => (JsonNode)new JsonObject
                    { ["left"] = p.Left, ["right"] = p.Right, ["azimuth"] = p.Azimuth }).ToArray()),
            });

        // `trackIds` is read without a Has check, and a null list selects every placed track.
        r.Register(new CommandInfo(
            "mixspace.mirror", "Mirror Mix Space",
            "Left for right: the tracks given (default every placed track) to the mirrored azimuth; a moving place gets its keyframes mirrored. One Undo step.",
            new[] { Param("trackIds", CommandParamType.IntegerList, "The tracks; default — every placed track.", false) },
            "{ mirrored }", Undoable: true),
            a => new JsonObject
            {
                ["mirrored"] = s.MirrorMixSpace(a.IntegerList("trackIds")?.Select(i => (ulong)i).ToList()),
            });

        // Returns the count placed and the moves made, copied field by field.
        r.Register(new CommandInfo(
            "mixspace.applyStage", "Apply Mix Space Stage",
            "Place every track whose role is known (chosen, or heard by Auto Mix) where a stage puts that role — club, band, orchestra or podcast — then the magnet over them. One Undo step.",
            new[]
            {
                Param("stage", CommandParamType.String, "club, band, orchestra or podcast."),
                Param("magnet", CommandParamType.Boolean, "Move a track off one it masks afterwards (default true).", false),
            },
            "{ placed, moved: [{ trackId, name, azimuth, distance }] }", Undoable: true),
            a =>
            {
                // An absent `magnet` counts as true, so the follow-up pass runs unless the caller
                // sends false.
                var (placed, moved) = s.ApplyMixSpaceStage(a.String("stage"),
                    a.Has("magnet") ? a.Boolean("magnet") : true);
                return new JsonObject
                {
                    ["placed"] = placed,
                    ["moved"] = new JsonArray(moved.Select(m => (JsonNode)new JsonObject
                    {
                        ["trackId"] = m.TrackId, ["name"] = m.Name, ["azimuth"] = m.Azimuth, ["distance"] = m.Distance,
                    }).ToArray()),
                };
            });

        // Both ends of the beat range always reach the session with a value.
        r.Register(new CommandInfo(
            "mixspace.thinMotion", "Thin Mix Space Motion",
            "Take away the keyframes of a track's movement the path does without, between two beats (a recorded take): it stays within 1.5° of azimuth, 3 % of distance, 5 cm of height and 3 % of width.",
            new[]
            {
                TrackIdParam,
                Param("from", CommandParamType.Number, "First beat; default 0.", false),
                Param("to", CommandParamType.Number, "Last beat; default the end.", false),
            },
            "{ removed }", Undoable: true),
            a => new JsonObject
            {
                ["removed"] = s.ThinMixSpaceMotion(a.Id("trackId"), a.OptionalNumber("from") ?? 0,
                    a.OptionalNumber("to") ?? double.MaxValue),
            });

        // Returns null, matching the declared "null" result.
        r.Register(new CommandInfo(
            "mixspace.clearMotion", "Clear Mix Space Motion",
            "Take away a track's movement through Mix Space: the place stands where it stands, the volume, pan and room send go back with it (one Undo step).",
            new[] { TrackIdParam }, "null", Undoable: true),
            a => { s.ClearMixSpaceMotion(a.Id("trackId")); return null; });

        // After the reset, the handler reads the placement back and returns it through SpaceOut.
        r.Register(new CommandInfo(
            "mixspace.reset", "Reset Mix Space Position",
            "Put a placed track back at the front and centre (reference distance 1.5 m, height 0, full width).",
            new[] { TrackIdParam }, "null", Undoable: true),
            a => { s.ResetMixSpacePosition(a.Id("trackId")); return SpaceOut(s, s.MixSpacePlacementOf(a.Id("trackId"))); });

        // Returns the count placed and the magnet's moves.
        r.Register(new CommandInfo(
            "mixspace.placeAll", "Place All Tracks in Mix Space",
            "Add Mix Space to every audio, MIDI and group track that has none (they start where their pan points); then, unless magnet is false, a newly placed track that masks another goes to the nearest free spot. One Undo step.",
            new[] { Param("magnet", CommandParamType.Boolean, "Move newly placed tracks off the ones they mask (default true).", false),
                    Param("heights", CommandParamType.Boolean, "Raise each new track by its brightness (default true).", false) },
            "{ placed, moved: [{ trackId, name, azimuth, distance }] }", Undoable: true),
            a =>
            {
                // Both flags count as true when omitted, and each is read only if present.
                // `heights` is passed by name.
                var (placed, moved) = s.PlaceAllInMixSpace(a.Has("magnet") ? a.Boolean("magnet") : true,
                    heights: a.Has("heights") ? a.Boolean("heights") : true);
                return new JsonObject
                {
                    ["placed"] = placed,
                    ["moved"] = new JsonArray(moved.Select(m => (JsonNode)new JsonObject
                    {
                        ["trackId"] = m.TrackId, ["name"] = m.Name, ["azimuth"] = m.Azimuth, ["distance"] = m.Distance,
                    }).ToArray()),
                };
            });

        // Builds a snapshot of every analysed track and its overlaps from one MixSpaceAnalysis
        // call. No Undoable flag is set.
        r.Register(new CommandInfo(
            "mixspace.state", "Mix Space State",
            "Every track's place in Mix Space, its live band levels (dBFS: low < 250 Hz, mid, high > 4 kHz) and the overlaps: pairs of tracks in nearly the same place that are loud in the same band (masking).",
            Array.Empty<CommandParameter>(),
            "{ roomTrackId, tracks: [{ trackId, name, deviceId, azimuth, distance, height, width, plane, bands }], overlaps: [{ a, b, band, score }] }"),
            _ =>
            {
                // A single analysis result feeds both the track list and the overlap scores, so
                // the two parts of the reply match.
                var (objects, overlaps) = s.MixSpaceAnalysis();
                var tracks = new JsonArray();
                // Each analysed object becomes one entry: its placement through SpaceOut, plus its
                // band levels.
                foreach (var o in objects)
                {
                    // The `!` assumes every analysed track has a placement. A null would reach
                    // SpaceOut unchecked.
                    var placement = s.MixSpacePlacementOf(o.TrackId)!;
                    var json = SpaceOut(s, placement);
                    // Finite levels are rounded to one decimal (−18.26 becomes −18.3). A
                    // non-finite value becomes JSON null, because System.Text.Json by default
                    // refuses to write NaN or infinity.
                    json["bands"] = new JsonArray(o.Bands.Select(
                        v => double.IsFinite(v) ? (JsonNode?)JsonValue.Create(Math.Round(v, 1)) : null).ToArray());
                    tracks.Add(json);
                }
                return new JsonObject
                {
                    ["roomTrackId"] = s.MixSpaceRoomTrack?.Id,
                    ["tracks"] = tracks,
                    ["overlaps"] = new JsonArray(overlaps.Select(o => (JsonNode)new JsonObject
                    {
                        // The band index picks its name from MixSpaceLayout.BandNames. The score
                        // is recomputed by BandConflict from both tracks' levels in that band and
                        // rounded to three places. First throws InvalidOperationException if an
                        // overlap names a track missing from `objects`, and it searches the list
                        // for every overlap.
                        ["a"] = o.A, ["b"] = o.B, ["band"] = MixSpaceLayout.BandNames[o.Band],
                        ["score"] = Math.Round(MixSpaceMasking.BandConflict(
                            objects.First(x => x.TrackId == o.A).Bands[o.Band], objects.First(x => x.TrackId == o.B).Bands[o.Band]), 3),
                    }).ToArray()),
                };
            });
    }
}
