/*
 * Registers the stem-separation and audio-analysis commands, the Stereo Imager commands and the
 * song-structure commands on a CommandRegistry. Every handler closes over the one DawSession
 * passed in and forwards to it. Async handlers read their arguments, await a session method that
 * does the work, and copy the returned result record into a JsonObject whose keys follow the
 * result shape declared in each CommandInfo. Synchronous handlers either read session state
 * directly or forward a single call. A change to a session result record therefore needs matching
 * edits in both the mapping lambda and the declared shape string.
 */
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Registers seven audio commands. The five long-running ones use RegisterAsync and await the
    /// session. The cancel and status commands are plain synchronous handlers that only signal or
    /// read the session.
    /// </summary>
    private static void RegisterStems(CommandRegistry r, DawSession s)
    {
        // The result-shape string here lists exactly the keys built in the handler below. Adding
        // or renaming a key in one place without the other leaves callers with a wrong
        // description.
        r.RegisterAsync(new CommandInfo("audio.separateStems", "Separate Stems",
                "Split an audio clip into stems — Drums, Bass, Other, Vocals — with a neural model " +
                "(htdemucs) in its own process. The stems go to new audio tracks in a group after the " +
                "clip's track, each with a copy of the clip (same place, warp, gain and fades), and " +
                "the original clip is switched off: one Undo step. Stems of a file are cached and " +
                "reused. About a quarter of the audio's length on a modern CPU.",
                [TrackIdParam, ClipIdParam,
                    Param("stems", CommandParamType.Json, "Stems to make: an array of Drums, Bass, Other, Vocals (default all four).",
                        false)],
                "{ groupId, stems: [{ stem, trackId, clipId, path }], cached, seconds }", Undoable: false)
            {
                AllowInScripts = false,
                Category = "Audio",
            },
            async a =>
            {
                // Stays null when the argument is absent, so the session receives null rather than
                // an empty collection and applies its own choice of stems.
                IReadOnlyCollection<string>? stems = null;
                if (a.Has("stems"))
                {
                    // Any JSON that is not an array, such as a single string "Drums" or an object,
                    // is rejected here before any work starts.
                    if (a.Json("stems") is not JsonArray array)
                        throw new ArgumentException("stems must be an array of stem names.");
                    // Null elements become "" instead of being dropped, so ["Drums", null] passes
                    // on as ["Drums", ""] and the names are checked by the session. A numeric
                    // element such as [1] makes GetValue<string> throw InvalidOperationException.
                    stems = [.. array.Select(n => n?.GetValue<string>() ?? "")];
                }

                // The awaited call performs the separation and the track changes. Everything after
                // it only converts the result record, field for field, into JSON.
                DawSession.StemSeparationResult r = await s.SeparateStemsAsync(a.Id("trackId"), a.Id("clipId"), stems);
                // Seconds is rounded to one decimal with Math.Round's default to-even midpoint
                // rule: 12.34 gives 12.3, and 12.25 gives 12.2, not 12.3.
                return new JsonObject
                {
                    ["groupId"] = r.GroupId,
                    ["stems"] = new JsonArray([.. r.Stems.Select(t => (JsonNode?)new JsonObject
                    {
                        // One object per created stem, pairing the stem name with the new track,
                        // the clip on it and the audio file path.
                        ["stem"] = t.Stem, ["trackId"] = t.TrackId, ["clipId"] = t.ClipId, ["path"] = t.Path,
                    })]),
                    ["cached"] = r.Cached,
                    ["seconds"] = Math.Round(r.Seconds, 1),
                };
            });

        r.RegisterAsync(new CommandInfo("audio.drumsToDrumRack", "Drums to Drum Rack",
                "Make a kit and a pattern from the drums of an audio clip: the drum stem (separated " +
                "by the model, cached) — or, with fromStem false, the clip itself when it is drums " +
                "already — is searched for hits (kick, snare, clap, closed and open hat); the " +
                "cleanest hit of each piece goes on a pad of a new Drum Rack track (Kick 36, Snare " +
                "38, Clap 39, Closed Hat 42, Open Hat 46; the hats choke each other) and a MIDI " +
                "clip in the clip's place plays every hit with its strength as velocity. " +
                "kickDesigner puts the kick on its own track with a Kick Designer fitted to it. " +
                "One Undo step; the original clip stays.",
                [TrackIdParam, ClipIdParam,
                    Param("fromStem", CommandParamType.Boolean, "Separate the drums first (default true); false when the clip is drums already.", false),
                    Param("kickDesigner", CommandParamType.Boolean, "The kick on its own track with Kick Designer (default false).", false)],
                "{ trackId, clipId, kickTrackId, kickClipId, pads: [{ name, pitch, hits, path }], notes, fromStem, cached, seconds, kick }", Undoable: false)
            {
                AllowInScripts = false,
                Category = "Audio",
            },
            async a =>
            {
                // The defaults live in these literals: fromStem true and kickDesigner false. The
                // parameter descriptions above repeat them, so a change must be made in both
                // places.
                DawSession.DrumRackResult r = await s.DrumsToDrumRackAsync(a.Id("trackId"), a.Id("clipId"),
                    a.Boolean("fromStem", true), a.Boolean("kickDesigner", false));
                // Each pad record becomes an object with name, pitch, hit count and path. notes,
                // fromStem, cached and kick are copied unchanged from the result.
                return new JsonObject
                {
                    ["trackId"] = r.TrackId,
                    ["clipId"] = r.ClipId,
                    ["kickTrackId"] = r.KickTrackId,
                    ["kickClipId"] = r.KickClipId,
                    ["pads"] = new JsonArray([.. r.Pads.Select(p => (JsonNode?)new JsonObject
                    {
                        ["name"] = p.Name, ["pitch"] = p.Pitch, ["hits"] = p.Hits, ["path"] = p.Path,
                    })]),
                    ["notes"] = r.Notes,
                    ["fromStem"] = r.FromStem,
                    ["cached"] = r.Cached,
                    ["seconds"] = Math.Round(r.Seconds, 1),
                    ["kick"] = r.KickNote,
                };
            });

        r.RegisterAsync(new CommandInfo("audio.bassToMidi", "Bass to MIDI",
                "Turn the bass of an audio clip into a Psy Bass part: the bass stem (separated by the " +
                "model, cached) — or, with fromStem false, the clip itself when it is a bass line " +
                "already — is transcribed (pitch 30…400 Hz, attacks, levels). When most beats follow " +
                "a Psy Bass pattern (Rolling, Gallop, Offbeat, Triplet, Full, Gallop 2) the device " +
                "plays that pattern from one note per beat; otherwise Pattern Off and the notes as " +
                "found. kickLock (default true) lets the bass listen to the project's kick (Kick " +
                "Designer or a Drum Rack with a kick pad): Audio From and Kick-Lock on. A new MIDI " +
                "track after the clip's track; one Undo step; the original clip stays.",
                [TrackIdParam, ClipIdParam,
                    Param("fromStem", CommandParamType.Boolean, "Separate the bass first (default true); false when the clip is bass already.", false),
                    Param("kickLock", CommandParamType.Boolean, "Kick-Lock to the project's kick when there is one (default true).", false)],
                "{ trackId, clipId, notes, found, pattern, patternShare, kickTrackId, fromStem, cached, seconds, range }", Undoable: false)
            {
                AllowInScripts = false,
                Category = "Audio",
            },
            async a =>
            {
                // kickLock defaults to true here, unlike kickDesigner in the drum command, which
                // defaults to false.
                DawSession.BassMidiResult r = await s.BassToMidiAsync(a.Id("trackId"), a.Id("clipId"),
                    a.Boolean("fromStem", true), a.Boolean("kickLock", true));
                // patternShare is rounded to two decimals, so 0.8765 is reported as 0.88. seconds
                // keeps the one-decimal rounding used by the other audio commands.
                return new JsonObject
                {
                    ["trackId"] = r.TrackId,
                    ["clipId"] = r.ClipId,
                    ["notes"] = r.Notes,
                    ["found"] = r.Found,
                    ["pattern"] = r.Pattern,
                    ["patternShare"] = Math.Round(r.PatternShare, 2),
                    ["kickTrackId"] = r.KickTrackId,
                    ["fromStem"] = r.FromStem,
                    ["cached"] = r.Cached,
                    ["seconds"] = Math.Round(r.Seconds, 1),
                    ["range"] = r.Range,
                };
            });

        r.RegisterAsync(new CommandInfo("audio.deconstructTrack", "Deconstruct Track",
                "Turn a reference into a project in one go: stems, then the drums on a Drum Rack " +
                "(the kick on a fitted Kick Designer), the bass on Psy Bass locked to it, the lead " +
                "line and the chords on Synths (muted; the chords also on the chord track), the Other " +
                "stem and the Vocals (when there are some) as audio — in a group after the clip's " +
                "track, the original clip off. The project takes the clip's tempo when it is steady " +
                "(the clip moves so its first beat is on a bar line) and the key of the bass and " +
                "lead; sections (Intro, Main, Break, Drop, Outro) are marked from where the kick " +
                "plays. One Undo step.",
                [TrackIdParam, ClipIdParam],
                "{ groupId, bpm, key, drumsTrackId, kickTrackId, bassTrackId, pattern, leadTrackId, leadNotes, chordsTrackId, progression, audio: [{ stem, trackId }], sections, cached, seconds, notes }", Undoable: false)
            {
                AllowInScripts = false,
                Category = "Audio",
            },
            async a =>
            {
                // Takes only the track and clip ids. Every choice about tempo, key, parts and
                // sections is made by the session.
                DawSession.DeconstructResult r = await s.DeconstructTrackAsync(a.Id("trackId"), a.Id("clipId"));
                // Drums and Bass are read with ?. so that, when the session produced no drum or
                // bass part, their ids and pattern come out as JSON null instead of throwing.
                // Sections and Notes are arrays of plain values, each converted implicitly to a
                // JsonNode.
                return new JsonObject
                {
                    ["groupId"] = r.GroupId,
                    ["bpm"] = r.Bpm,
                    ["key"] = r.Key,
                    ["drumsTrackId"] = r.Drums?.TrackId,
                    ["kickTrackId"] = r.Drums?.KickTrackId,
                    ["bassTrackId"] = r.Bass?.TrackId,
                    ["pattern"] = r.Bass?.Pattern,
                    ["leadTrackId"] = r.LeadTrackId,
                    ["leadNotes"] = r.LeadNotes,
                    ["audio"] = new JsonArray([.. r.AudioTracks.Select(x => (JsonNode?)new JsonObject
                    {
                        // The audio-track record calls its label Role, but it is emitted under the
                        // key "stem" to match the declared result shape.
                        ["stem"] = x.Role, ["trackId"] = x.TrackId,
                    })]),
                    ["sections"] = new JsonArray([.. r.Sections.Select(x => (JsonNode?)x)]),
                    ["cached"] = r.Cached,
                    ["seconds"] = Math.Round(r.Seconds, 1),
                    ["notes"] = new JsonArray([.. r.Notes.Select(x => (JsonNode?)x)]),
                    ["chordsTrackId"] = r.ChordsTrackId,
                    ["progression"] = r.Progression,
                };
            });

        r.RegisterAsync(new CommandInfo("audio.chordsToMidi", "Chords to MIDI",
                "Put the harmony of an audio clip on the chord track and a Synth: the Other stem " +
                "(separated by the model, cached) — or, with fromStem false, the clip itself — gives " +
                "the chords (major, minor, 7, m7, maj7, sus4, sus2, dim; inversions from the Bass " +
                "stem), a chord per stretch of beats. The chord track over the clip's place is " +
                "replaced; a new MIDI track with a Synth plays them with smooth voice leading. One " +
                "Undo step; the original clip stays.",
                [TrackIdParam, ClipIdParam,
                    Param("fromStem", CommandParamType.Boolean, "Separate the harmony first (default true); false when the clip is the harmony already.", false)],
                "{ trackId, clipId, chords, progression, fromStem, cached, seconds }", Undoable: false)
            {
                AllowInScripts = false,
                Category = "Audio",
            },
            async a =>
            {
                // Only fromStem can be set, and it defaults to true, so by default the harmony is
                // taken from the separated stem.
                DawSession.ChordsResult r = await s.ChordsToMidiAsync(a.Id("trackId"), a.Id("clipId"),
                    a.Boolean("fromStem", true));
                // The chords and progression values go out exactly as the session returns them.
                // Only seconds is rounded, to one decimal.
                return new JsonObject
                {
                    ["trackId"] = r.TrackId,
                    ["clipId"] = r.ClipId,
                    ["chords"] = r.Chords,
                    ["progression"] = r.Progression,
                    ["fromStem"] = r.FromStem,
                    ["cached"] = r.Cached,
                    ["seconds"] = Math.Round(r.Seconds, 1),
                };
            });

        // Takes no parameters and reports whatever boolean CancelStemSeparation returns under the
        // key cancelled.
        r.Register(new CommandInfo("audio.cancelStemSeparation", "Cancel Stem Separation",
                "Stop the stem separation that is running; nothing changes in the project.",
                [],
                "{ cancelled }")
            {
                AllowInScripts = false,
                Category = "Audio",
            },
            _ => new JsonObject { ["cancelled"] = s.CancelStemSeparation() });

        // This is the only command in this group with AllowInScripts set to true. It only reads
        // session state.
        r.Register(new CommandInfo("audio.stemSeparationStatus", "Stem Separation Status",
                "Whether stem separation is available here (the model is installed) and whether one is running.",
                [],
                "{ available, running, reason, stems }")
            {
                AllowInScripts = true,
                Category = "Audio",
            },
            _ => new JsonObject
            {
                ["available"] = s.CanSeparateStems,
                ["running"] = s.IsSeparatingStems,
                ["reason"] = s.CanSeparateStems ? "" : s.StemsUnavailableReason,
                ["stems"] = new JsonArray([.. Stems.StemSplitter.Names.Select(n => (JsonNode?)n)]),
            });
    }

    private static void RegisterStereoImager(CommandRegistry r, DawSession s)
    {
        // A single parameter object is shared by both imager commands, so a change to its
        // description or required flag affects both.
        CommandParameter ide = Param("deviceId", CommandParamType.Integer, "Stereo Imager device id.", true);
        // Meter values are produced by ImagerMetersJson from the track and device ids. This
        // registration only binds the arguments.
        r.Register(new CommandInfo("imager.meters", "Stereo Imager Meters",
                "Live output meters: correlation (−1…+1), width (0 mono, 1 uncorrelated, 2 pure Side), " +
                "balance (−1 left…+1 right) and RMS level (dB), overall and per band.",
                [TrackIdParam, ide],
                "{ correlation, width, balance, levelDb, bands: [ { band, correlation, width, balance, levelDb } ] }"),
            a => ImagerMetersJson(s, a.Id("trackId"), a.Id("deviceId")));

        // The 1…4 band range is stated only in the parameter text and is not checked here. The
        // value goes unchanged to ResetImagerBand, and RunNull makes the handler yield the
        // declared null result.
        r.Register(new CommandInfo("imager.resetBand", "Reset Stereo Imager Band",
                "Set every control of one band (width, Mono Safe, Mid/Side gain, rotation, balance, " +
                "Stereoize, Solo, Mute) back to its default.",
                [TrackIdParam, ide, Param("band", CommandParamType.Integer, "Band 1…4.", true)],
                "null", true),
            a => RunNull(() => s.ResetImagerBand(a.Id("trackId"), a.Id("deviceId"), a.Integer("band"))));
    }

    /// <summary>
    /// The check is an exact comparison with "stereoimager". Any other type string throws
    /// ArgumentException naming the device id, and so would a null if DeviceTypeOf returned one.
    /// </summary>
    private static void RequireImager(DawSession s, ulong track, ulong id)
    {
        if (s.DeviceTypeOf(track, id) != "stereoimager")
            throw new ArgumentException($"Device {id} is not a Stereo Imager.");
    }

    private static void RegisterStructures(CommandRegistry r, DawSession s)
    {
        // Each template is converted by JsonOf in the order that Structures.All() yields them.
        r.Register(new CommandInfo("structure.list", "List Song Structures",
                "Factory and your own song structure templates.",
                [],
                "[{ id, name, genre, tempo, bars, parts }]"),
            _ => new JsonArray([.. s.Structures.All().Select(t => (JsonNode?)JsonOf(t))]));

        // Optional arguments fall back to start 0, replace true and setTempo false through the ??
        // defaults in the handler.
        r.Register(new CommandInfo("structure.apply", "Insert Song Structure",
                "Lay a structure out as arrangement sections (one Undo).",
                [
                    Param("id", CommandParamType.String, "Structure id from structure.list.", true),
                    Param("start", CommandParamType.Number, "Start beat (default 0).", false),
                    Param("replace", CommandParamType.Boolean, "Remove the existing sections first (default true).", false),
                    Param("setTempo", CommandParamType.Boolean, "Also set the project tempo to the structure's (default false).", false),
                ],
                "{ sectionIds }", true),
            a =>
            {
                // An unknown id throws before ApplyStructure is called, so a failed lookup leaves
                // the arrangement untouched. The message repeats the id that was given.
                SongStructure t = s.Structures.Find(a.String("id")) ?? throw new ArgumentException("Unknown structure: " + a.String("id"));
                // The section ids returned by ApplyStructure are passed straight into the JSON
                // array, in the order the session returns them.
                IReadOnlyList<ulong> ids = s.ApplyStructure(t, a.OptionalNumber("start") ?? 0, a.OptionalBoolean("replace") ?? true,
                    a.OptionalBoolean("setTempo") ?? false);
                return new JsonObject { ["sectionIds"] = new JsonArray([.. ids.Select(id => (JsonNode?)id)]) };
            });

        // The structure is built from the project's current sections by StructureFromSections, and
        // Save returns the stored structure, whose Id is reported.
        r.Register(new CommandInfo("structure.save", "Save Song Structure",
                "Save the project's sections as your own structure (same name replaces it).",
                [
                    Param("name", CommandParamType.String, "Name.", true),
                    Param("genre", CommandParamType.String, "Genre or note.", false),
                ],
                "{ id }")
            {
                AllowInScripts = false,
            },
            a => new JsonObject
            {
                ["id"] = s.Structures.Save(s.StructureFromSections(a.String("name"), a.Has("genre") ? a.String("genre") : "")).Id,
            });

        // Not available to scripts. Whatever Structures.Delete does with an id it does not know is
        // left to it; the handler adds no check of its own.
        r.Register(new CommandInfo("structure.delete", "Delete Song Structure",
                "Delete one of your own structures.",
                [Param("id", CommandParamType.String, "Structure id.", true)],
                "null", false)
            {
                AllowInScripts = false,
            },
            a =>
            {
                s.Structures.Delete(a.String("id"));
                // Returns null to match the declared "null" result shape.
                return null;
            });
    }
}
