/*
 * Registers the note-editing and instrument commands with the registry, each as a CommandInfo
 * whose handler reads typed arguments and passes them to the shared DawSession. Most handlers
 * return null, and only the add, list and info commands build a JSON result. Commands that take
 * note IDs get them from NoteIds(_). Instrument info builds its parameter listing through
 * ParamsPage, which filters the device's parameters by query words and ends each page at a count
 * limit or a size limit.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Every handler closes over the same session s, and its lambda parameter `_` holds the
    /// arguments of that one call.
    /// </summary>
    static void RegisterNotes(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("note.editMany", "Edit Notes in Clips",
            "Atomically edit notes across arrangement or Session MIDI clips.",
            [Param("edits", CommandParamType.Json, "[{ trackId, clipId, noteId, pitch, start, duration, velocity, chance, velocityRange }]")]), _ =>
        {
            var edits = _.Json("edits");
            // A missing or non-array value fails here, before the session is called, so the
            // session always receives a JsonArray with all edits in one call.
            if (edits is null || edits.GetValueKind() != System.Text.Json.JsonValueKind.Array)
            {
                throw new ArgumentException("edits must be an array.");
            }
            s.EditNotes(edits.AsArray());
            return null;
        });
        // velocity and velocityRange use Has checks to fall back to 100 and 0, while chance and
        // channel use defaulted getters, for example no velocity given gives 100. The result
        // carries the ID that AddNote returns.
        r.Register(new CommandInfo("note.add", "Add Note",
            "Add a note to a MIDI clip (positions relative to the clip start).",
            [TrackIdParam, ClipIdParam, Param("pitch", CommandParamType.Integer, "MIDI pitch 0..127."),
             Param("start", CommandParamType.Number, "Start in beats."), Param("duration", CommandParamType.Number, "Duration in beats."),
             Param("velocity", CommandParamType.Integer, "Velocity 1..127 (default 100).", false),
             Param("chance", CommandParamType.Number, "Chance 0..1 (default 1).", false),
             Param("velocityRange", CommandParamType.Integer, "Random +/- velocity 0..126 (default 0).", false),
             Param("channel", CommandParamType.Integer, "MIDI channel0..15, default0.", false)],
            Result: "{ noteId }"), _ =>
            new JsonObject { ["noteId"] = s.AddNote(_.Id("trackId"), _.Id("clipId"), _.Integer("pitch"),
                _.Number("start"), _.Number("duration"), _.Has("velocity") ? _.Integer("velocity") : 100,
                _.Number("chance", 1), _.Has("velocityRange") ? _.Integer("velocityRange") : 0,
                (byte)_.Integer("channel", 0)) });
        r.Register(new CommandInfo("note.addMany", "Add Notes",
            "Add many notes to a MIDI clip as one change (positions relative to the clip start).",
            [TrackIdParam, ClipIdParam, Param("notes", CommandParamType.Json, "[[pitch, start, duration, velocity?, chance?], ...], at most 20000."),
             Param("replace", CommandParamType.Boolean, "Remove the clip's notes first (default false).", false)],
            Result: "{ added, firstNoteId }"), _ =>
        {
            // Each note is an array read by position: [60, 0, 0.5] becomes pitch 60, start 0,
            // duration 0.5, velocity 100 and chance 1.0, and a fourth or fifth element replaces
            // those last two defaults.
            AlsaFen.Core.Music.TextNote[] notes = _.Json("notes") is JsonArray arr
                ? [.. arr.Select(n => new AlsaFen.Core.Music.TextNote(n![0]!.GetValue<int>(), n[1]!.GetValue<double>(), n[2]!.GetValue<double>(),
                    n.AsArray().Count > 3 ? n[3]!.GetValue<int>() : 100,
                    n.AsArray().Count > 4 ? n[4]!.GetValue<double>() : 1.0))]
                : throw new ArgumentException("notes must be an array.");
            // The replace flag goes to AddNotes together with the parsed notes.
            var ids = s.AddNotes(_.Id("trackId"), _.Id("clipId"), notes, Boolean(_, "replace"));
            // When AddNotes returns no IDs, first stays 0, and the next line turns that 0 into a
            // null firstNoteId.
            ulong first = ids.Count > 0 ? (ulong)ids[0] : 0;
            // added is the count of parsed input notes, not the count of IDs returned.
            return new JsonObject { ["added"] = notes.Length, ["firstNoteId"] = first == 0 ? null : (long?)first };
        });
        r.Register(new CommandInfo("note.remove", "Delete Notes", "Delete notes.",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to delete.", true)]), _ =>
        { s.RemoveNotes(_.Id("trackId"), _.Id("clipId"), NoteIds(_)!); return null; });
        r.Register(new CommandInfo("note.move", "Move Notes", "Move notes in time and pitch.",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to change; omit for all notes of the clip."),
             Param("deltaBeats", CommandParamType.Number, "Time offset in beats.", false),
             Param("deltaPitch", CommandParamType.Integer, "Pitch offset in semitones.", false)]), _ =>
        {
            // Both offsets default to 0 when omitted, so moving with only deltaPitch leaves note
            // timing unchanged.
            s.MoveNotes(_.Id("trackId"), _.Id("clipId"), NoteIds(_),
                _.Number("deltaBeats", 0), _.Has("deltaPitch") ? _.Integer("deltaPitch") : 0);
            return null;
        });
        r.Register(new CommandInfo("note.resize", "Resize Notes", "Change note durations.",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to change; omit for all notes of the clip."),
             Param("deltaDuration", CommandParamType.Number, "Duration change in beats.")]), _ =>
        { s.ResizeNotes(_.Id("trackId"), _.Id("clipId"), NoteIds(_), _.Number("deltaDuration")); return null; });
        r.Register(new CommandInfo("note.setVelocity", "Set Velocity", "Set note velocity.",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to change; omit for all notes of the clip."),
             Param("velocity", CommandParamType.Integer, "Velocity 1..127.")]), _ =>
        {
            // The velocity is passed as given; this handler does no range check.
            s.SetNoteVelocity(_.Id("trackId"), _.Id("clipId"), NoteIds(_), _.Integer("velocity"));
            return null;
        });
        r.Register(new CommandInfo("note.setVelocity16", "Set MIDI2 Velocity",
            "Set 16-bit MIDI2 note velocity; the 7-bit velocity becomes its translation.",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to change; omit for all notes of the clip."),
             Param("velocity16", CommandParamType.Integer, "Velocity 0..65535.")]), _ =>
        {
            // Only the 16-bit value is passed, and the 7-bit velocity is left to
            // SetNoteVelocity16.
            s.SetNoteVelocity16(_.Id("trackId"), _.Id("clipId"), NoteIds(_), _.Integer("velocity16"));
            return null;
        });
        r.Register(new CommandInfo("note.setExpression", "Edit Note Expression",
            "Replace one MIDI2 per-note expression lane of a note (empty clears it).",
            [TrackIdParam, ClipIdParam, Param("noteId", CommandParamType.Integer, "Note ID."),
             Param("lane", CommandParamType.String, "pitch (semitones -48..48), slide (0..1, controller 74) or pressure (0..1)."),
             Param("points", CommandParamType.Json, "[[time, value], ...]: beats from the note start; linear between points.")]), _ =>
        {
            // Each point must be a two-element array [time, value]; an empty array is passed on as
            // an empty point list.
            JsonNode? points = _.Json("points");
            if (points is not JsonArray a)
            {
                throw new ArgumentException("points must be an array.");
            }
            // The lane name is mapped to a lane value by ExpressionLane before the call.
            s.SetNoteExpression(_.Id("trackId"), _.Id("clipId"), _.Integer("noteId"), ExpressionLane(_.String("lane")),
                [.. a.Select(p => new ExpressionPoint(p![0]!.GetValue<double>(), p[1]!.GetValue<double>()))]);
            return null;
        });
        r.Register(new CommandInfo("note.setChance", "Set Note Chance", "Chance per note strike, Arrangement or Session.",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to change; omit for all notes of the clip."),
             Param("chance", CommandParamType.Number, "Probability 0..1.")]), _ =>
        {
            // The chance value goes to SetNoteChance without a range check here.
            s.SetNoteChance(_.Id("trackId"), _.Id("clipId"), NoteIds(_), _.Number("chance"));
            return null;
        });
        r.Register(new CommandInfo("note.setVelocityRange", "Set Velocity Range",
            "Random velocity range per strike, clipped to 1..127.",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to change; omit for all notes of the clip."),
             Param("range", CommandParamType.Integer, "Random +/- units 0..126.")]), _ =>
        {
            // The range goes to SetNoteVelocityRange as given.
            s.SetNoteVelocityRange(_.Id("trackId"), _.Id("clipId"), NoteIds(_), _.Integer("range"));
            return null;
        });
        // strength defaults to 1, which the description calls full strength.
        r.Register(new CommandInfo("note.quantize", "Quantize", "Quantize note starts to a grid.",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to change; omit for all notes of the clip."),
             Param("grid", CommandParamType.Number, "Grid in beats (e.g. 0.25 = 1/16)."),
             Param("strength", CommandParamType.Number, "Strength 0..1 (default 1).", false)]), _ =>
        { s.QuantizeNotes(_.Id("trackId"), _.Id("clipId"), NoteIds(_), _.Number("grid"),
            _.Number("strength", 1)); return null; });
        // Negative semitone counts are passed through unchanged to TransposeNotes.
        r.Register(new CommandInfo("note.transpose", "Transpose", "Transpose notes.",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to change; omit for all notes of the clip."),
             Param("semitones", CommandParamType.Integer, "Semitones (negative: down).")]), _ =>
        { s.TransposeNotes(_.Id("trackId"), _.Id("clipId"), NoteIds(_), _.Integer("semitones")); return null; });
        // steps counts degrees of the project scale, not semitones.
        r.Register(new CommandInfo("note.transposeInScale", "Transpose in Scale",
            "Move notes by degrees of the project scale (root note and scale).",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to change; omit for all notes of the clip."),
             Param("steps", CommandParamType.Integer, "Scale degrees (negative: down).")]), _ =>
        { s.TransposeNotesInScale(_.Id("trackId"), _.Id("clipId"), NoteIds(_), _.Integer("steps")); return null; });
        // The factor is passed straight to ScaleNotes.
        r.Register(new CommandInfo("note.scale", "Stretch Notes",
            "Stretch or compress note timing around the first selected note.",
            [TrackIdParam, ClipIdParam, NoteIdsParam("Notes to change; omit for all notes of the clip."),
             Param("factor", CommandParamType.Number, "Factor (2 = twice as long, 0.5 = half).")]), _ =>
        { s.ScaleNotes(_.Id("trackId"), _.Id("clipId"), NoteIds(_), _.Number("factor")); return null; });
        // A null note list yields an empty array. velocity16 is added only when the note has one,
        // and expression only when at least one of its three lanes has points, so plain notes
        // carry just the eight base fields.
        r.Register(new CommandInfo("note.list", "List Notes", "Notes of a MIDI clip.",
            [TrackIdParam, ClipIdParam],
            Result: "[{ noteId, pitch, start, duration, velocity, chance, velocityRange, channel, velocity16?, expression? }]", Undoable: false), _ =>
            new JsonArray([.. (s.NoteList(_.Id("trackId"), _.Id("clipId")) ?? []).Select(n => new JsonObject
            {
                ["noteId"] = (long)n.Id, ["pitch"] = n.Pitch, ["start"] = n.Start, ["duration"] = n.Duration,
                ["velocity"] = n.Velocity, ["chance"] = n.Chance, ["velocityRange"] = n.VelocityRange,
                ["channel"] = n.Channel
            }.WithOptional("velocity16", n.Velocity16.HasValue ? n.Velocity16.Value : null)
             .WithOptional("expression", n.Expression is { } e && (!e.Pitch.IsEmpty || !e.Slide.IsEmpty || !e.Pressure.IsEmpty) ? ExpressionJson(e) : null))]));
    }

    /// <summary>
    /// Writes a key only for a lane that has points, each as an array of [time, value] pairs; a
    /// note with only two pitch points gives {"pitch":[[0,0],[0.5,2]]}.
    /// </summary>
    static JsonObject ExpressionJson(NoteExpression e)
    {
        var o = new JsonObject();
        foreach (var (name, kind) in new[] { ("pitch", NoteExpressionKind.Pitch), ("slide", NoteExpressionKind.Slide), ("pressure", NoteExpressionKind.Pressure) })
        {
            if (!e[kind].IsEmpty)
            {
                o[name] = new JsonArray([.. e[kind].Select(p => (JsonNode)new JsonArray(p.Time, p.Value))]);
            }
        }
        return o;
    }
    // ---------------- Instrument ----------------

    static void RegisterInstrument(CommandRegistry r, DawSession s, PluginCatalog? plugins)
    {
        // An empty type removes the instrument by passing null for both type and name. Otherwise
        // the display name is taken from the plugin catalog when one exists and knows the type,
        // and is null when it does not.
        r.Register(new CommandInfo("instrument.set", "Set Instrument",
            "Set the instrument of a MIDI track: 'synth', 'sampler', a plugin type id (see plugin.list) or empty for none.",
            [TrackIdParam, Param("type", CommandParamType.String, "Instrument type id."), PresetParam,
             Param("isolated", CommandParamType.Boolean, "External instrument only: run it in a separate process from the start.", false)]), _ =>
        {
            var type = _.String("type");
            // isolated is true only when the argument is present and true.
            s.SetInstrument(_.Id("trackId"), type.Length == 0 ? null : type,
                type.Length == 0 ? null : plugins?.Find(type)?.Name, _.Has("isolated") && _.Boolean("isolated"));
            // A preset is applied to device 0, the instrument, only after an instrument has been
            // set.
            if (type.Length > 0)
            {
                ApplyOptionalPreset(_, s, _.Id("trackId"), 0);
            }
            return null;
        });
        r.Register(new CommandInfo("instrument.setParam", "Set Parameter", "Set an instrument parameter (value in its units).",
            [TrackIdParam, Param("param", CommandParamType.String, "Parameter id (see instrument.info)."),
             Param("value", CommandParamType.Number, "New value.")]), _ =>
        { s.SetInstrumentParam(_.Id("trackId"), _.String("param"), _.Number("value")); return null; });
        r.Register(new CommandInfo("instrument.loadSample", "Load Sample", "Load an audio file into the track's sampler.",
            [TrackIdParam, Param("path", CommandParamType.String, "Path to a WAV file.")]), _ =>
        { s.LoadSample(_.Id("trackId"), _.String("path")); return null; });
        r.Register(new CommandInfo("instrument.info", "Instrument Info",
            "Instrument type and parameters with current values, one page at a time: a plug-in can have thousands. Use query to find them, nextOffset for the next page.",
            [TrackIdParam, .. ParamsPageParams],
            Result: "{ type, sample, isolated, total, offset, nextOffset, params: [{ id, name, unit, min, max, default, value, options }] }", Undoable: false), _ =>
        {
            // An unknown track ID throws, while a track without an instrument returns just
            // {"type": null} with no paging fields.
            var track = s.Project.FindTrack(_.Id("trackId")) ?? throw new ArgumentException("Unknown track id.");
            var inst = track.Instrument;
            if (inst is null)
            {
                return new JsonObject { ["type"] = null };
            }
            // The page is built for device 0, and the instrument's type, sample path and isolation
            // flag are then added to the same object.
            var r = ParamsPage(_, s, track.Id, 0);
            r["type"] = inst.Type;
            r["sample"] = inst.SamplePath;
            r["isolated"] = inst.Isolated;
            return r;
        });
    }

    /// <summary>
    /// Device 0 always refers to the track's instrument, and the following devices are the rest of
    /// its chain.
    /// </summary>
    static CommandParameter DeviceIdParam => Param("deviceId", CommandParamType.Integer, "Device id in the track's chain (0 — the instrument).");

    /// <summary>
    /// Shared by every command that lists device parameters, so query, offset and limit behave the
    /// same everywhere.
    /// </summary>
    static CommandParameter[] ParamsPageParams =>
    [
        Param("query", CommandParamType.String, "Only parameters with all these words in the name or id, e.g. 'Ch 1 cutoff'. A number matches a whole word: 1 is not 10.", false),
        Param("offset", CommandParamType.Integer, "Skip this many matching parameters (nextOffset of the previous page).", false),
        Param("limit", CommandParamType.Integer, "Page size, 1-1000 (default 200). A page also ends before 150 KiB.", false)
    ];

    static JsonObject ParamsPage(CommandArgs a, DawSession s, ulong trackId, ulong deviceId)
    {
        // The query is split on spaces with empty entries dropped, and a parameter must match
        // every resulting word; an empty query matches all parameters.
        string[] words = a.String("query", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int offset = a.Has("offset") ? a.Integer("offset") : 0;
        int limit = a.Has("limit") ? a.Integer("limit") : 200;
        // The offset is checked before any parameters are read; an offset past the end gives an
        // empty page with nextOffset null.
        if (offset < 0)
        {
            throw new ArgumentException("offset must not be negative.");
        }
        if (limit is < 1 or > 1000)
        {
            throw new ArgumentException("limit must be 1-1000.");
        }
        // All matches are collected first, so total counts every match, not just the current page.
        var matches = s.DeviceParameters(trackId, deviceId).Where(p => words.All(w => ParamMatches(p.Name, p.Id, w))).ToList();
        var page = new JsonArray();
        int bytes = 0;
        // i is declared outside the loop so that, after the loop, it is the index of the first
        // match not returned.
        int i = offset;
        for (; i < matches.Count && page.Count < limit; i++)
        {
            var p = matches[i];
            var entry = new JsonObject
            {
                ["id"] = p.Id, ["name"] = p.Name, ["unit"] = p.Unit,
                ["min"] = p.Min, ["max"] = p.Max, ["default"] = p.DefaultValue,
                ["value"] = s.GetDeviceParam(trackId, deviceId, p.Id),
                ["options"] = p.EnumLabels.Count > 0 ? new JsonArray([.. p.EnumLabels.Select(l => (JsonNode)l)]) : null
            };
            // bytes sums the serialized length of each entry in characters and is compared with
            // ParamsPageChars.
            bytes += entry.ToJsonString().Length;
            // The size limit can only stop the loop after at least one entry is on the page, so an
            // oversized single entry is still returned and paging always moves forward.
            if (bytes > ParamsPageChars && page.Count > 0)
            {
                break;
            }
            // When the size limit stops the loop, the entry that went over is not added, and its
            // index becomes nextOffset.
            page.Add(entry);
        }
        // With 500 matches, offset 0 and limit 200, the loop stops at i = 200 and nextOffset is
        // 200. When the last match is returned, i equals the count and nextOffset is null.
        return new JsonObject
        {
            ["total"] = matches.Count, ["offset"] = offset, ["nextOffset"] = i < matches.Count ? i : null, ["params"] = page
        };
    }

    /// <summary>
    /// A word made only of digits must equal a whole space-separated word of the name or the whole
    /// ID, so "1" matches "Ch 1 Cutoff" but not "Ch 10 Cutoff". Other words match as
    /// case-insensitive substrings of either the name or the ID.
    /// </summary>
    static bool ParamMatches(string name, string id, string word) =>
        word.All(char.IsAsciiDigit)
            ? name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(word) || id == word
            : name.Contains(word, StringComparison.OrdinalIgnoreCase) || id.Contains(word, StringComparison.OrdinalIgnoreCase);
}
