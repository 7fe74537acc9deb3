/*
 * Registers the music-theory helper commands and the step-pattern editing commands on a command
 * registry, together with the small parsers they share. The music helpers validate their arguments
 * and return pitches, rhythms or transformed note copies as JSON without touching the project. The
 * pattern commands read their arguments, pass each absent optional one as null, and hand the edit
 * to the session; most of them return an empty object. Port resolves a module port given by index
 * or by name, and PatchJson renders a patch's text, modules and cables as JSON.
 */
using AlsaFen.Core.Model;
using AlsaFen.Core.Modular;
using System.Text.Json.Nodes;
namespace AlsaFen.Core.Commands;
public static partial class DawCommands
{
    /// <summary>A port index, given by position or by name.</summary>
    private static int Port(ModularPatch patch, int moduleId, string port, bool outputs)
    {
        // An unknown module id fails here, before any port lookup.
        var module = patch.Find(moduleId) ?? throw new ArgumentException($"No module {moduleId}.");
        var names = outputs ? module.Spec.Outputs : module.Spec.Inputs;
        // A numeric string counts as an index only when it is in range. Otherwise it falls through
        // to the name match, so with three ports "5" is looked up as a name.
        if (int.TryParse(port, out var index) && index >= 0 && index < names.Count) return index;
        // When nothing matches, FirstOrDefault on a value tuple yields (null, 0). A null name, not
        // the index, therefore marks a miss. Matching ignores case.
        var named = names.Select((n, i) => (n, i)).FirstOrDefault(p => string.Equals(p.n, port, StringComparison.OrdinalIgnoreCase));
        return named.n == null ? throw new ArgumentException($"{module.Spec.Name} has no {(outputs ? "output" : "input")} “{port}”.") : named.i;
    }

    /// <summary>A patch's text, its modules with their parameters, and its cables.</summary>
    private static JsonObject PatchJson(ModularPatch patch) => new JsonObject
    {
        ["text"] = patch.ToText(),
        ["modules"] = new JsonArray(patch.Modules.Select(m => (JsonNode)new JsonObject
        {
            // Each module lists its id, type, position and post flag, then one params entry for
            // each parameter its spec declares.
            ["id"] = m.Id, ["type"] = m.Type, ["x"] = m.X, ["y"] = m.Y, ["post"] = m.Post,
            ["params"] = new JsonObject(m.Spec.Params.Select(p => KeyValuePair.Create(p.Id, (JsonNode)m.Param(p.Id)))),
        }).ToArray()),
        ["cables"] = new JsonArray(patch.Cables.Select(c => (JsonNode)new JsonObject
        {
            ["from"] = c.From, ["output"] = c.Output, ["to"] = c.To, ["input"] = c.Input, ["amount"] = c.Amount,
        }).ToArray()),
    };

    /// <summary>
    /// Case is ignored. Enum.TryParse also accepts numeric strings, so IsDefined is what rejects a
    /// number that has no named member.
    /// </summary>
    private static MusicalScaleKind ScaleKind(string name) =>
        !Enum.TryParse<MusicalScaleKind>(name, true, out var kind) || !Enum.IsDefined(kind) ? throw new ArgumentException("Unknown scale kind.") : kind;

    /// <summary>
    /// Every pitch helper goes through this check, so an out-of-range pitch becomes an
    /// ArgumentException rather than a stored note.
    /// </summary>
    private static int Pitch(int pitch) => NoteModel.IsValidPitch(pitch) ? pitch : throw new ArgumentException("MIDI pitch must be 0..127.");
    /// <summary>
    /// Each root+step is checked on its own. A single note past the range fails the whole result
    /// instead of being dropped.
    /// </summary>
    private static JsonArray Pitches(int root, IEnumerable<int> intervals) => new(intervals.Select(step => (JsonNode)Pitch(root + step)).ToArray());

    private static void RegisterMusic(CommandRegistry r)
    {
        // Names are the enum names with the first letter lowercased. ScaleKind ignores case, so
        // each listed name parses back.
        r.Register(new("music.scales", "Musical Scales", "Names of supported scales.", [], Result: "[string]"), _ => new JsonArray(Enum.GetNames<MusicalScaleKind>().Select(n => (JsonNode)JsonValue.Create(char.ToLowerInvariant(n[0]) + n[1..])!).ToArray()));
        r.Register(new("music.chords", "Chord Types", "Names of supported chord voicings.", [], Result: "[string]"), _ => new JsonArray(Chords.Keys.Select(n => (JsonNode)JsonValue.Create(n)!).ToArray()));
        // Steps 0..11 are tested and 12 is not, which leaves out the repeated octave. A high root
        // throws when an in-scale step passes the pitch range.
        r.Register(new("music.scale", "Scale Notes", "One ascending octave, starting at a MIDI root; no repeated octave note.",
            [Param("root", CommandParamType.Integer, "MIDI root 0..127.", true), Param("kind", CommandParamType.String, "Scale name; default major.", false)], Result: "[pitch]"),
            a => { var root = Pitch(a.Integer("root")); var kind = ScaleKind(a.String("kind", "major")); return Pitches(root, Enumerable.Range(0, 12).Where(step => MusicalScale.Contains(root + step, root, kind))); });
        // The root is validated before the chord lookup, so a bad root is reported even when the
        // kind is also unknown.
        r.Register(new("music.chord", "Chord Notes", "Root-position chord pitches; errors if a note exceeds MIDI range.",
            [Param("root", CommandParamType.Integer, "MIDI root 0..127.", true), Param("kind", CommandParamType.String, "Chord type; default major.", false)], Result: "[pitch]"),
            a => { var root = Pitch(a.Integer("root")); return Chords.TryGetValue(a.String("kind", "major"), out var chord) ? Pitches(root, chord) : throw new ArgumentException("Unknown chord type."); });
        // Pitch and root pass the same check, so a pitch class such as 2 is accepted as a root as
        // well as a full MIDI root.
        r.Register(new("music.snap", "Snap Pitch to Scale", "Nearest in-scale MIDI note; ties choose the lower pitch.",
            [Param("pitch", CommandParamType.Integer, "MIDI pitch.", true), Param("root", CommandParamType.Integer, "Root pitch class or MIDI root.", true), Param("kind", CommandParamType.String, "Scale name; default major.", false)],
            Result: "pitch"), a => JsonValue.Create(MusicalScale.Snap(Pitch(a.Integer("pitch")), Pitch(a.Integer("root")), ScaleKind(a.String("kind", "major")))));
        r.Register(new("music.euclidean", "Euclidean Rhythm", "Evenly distribute pulses over steps, starting with a pulse; rotation shifts right.",
            [Param("steps", CommandParamType.Integer, "Steps 1..1024.", true), Param("pulses", CommandParamType.Integer, "Pulses 0..steps.", true), Param("rotation", CommandParamType.Integer, "Rotation in steps; default 0.", false)],
            Result: "[boolean]"), a =>
            {
                var steps = a.Integer("steps"); var pulses = a.Integer("pulses");
                // Steps are capped at 1024 and pulses at steps, which keeps j * pulses below about
                // a million and inside int range.
                if (steps is < 1 or > 1024 || pulses is < 0 || pulses > steps) throw new ArgumentException("Use steps 1..1024 and pulses 0..steps.");
                // The double modulo maps any rotation, negatives included, into 0..steps-1. For
                // example, rotation -1 with 8 steps becomes 7.
                var rotation = (a.Integer("rotation", 0) % steps + steps) % steps;
                // Step i is a pulse when its unrotated position j gives j * pulses % steps <
                // pulses. For 8 steps and 3 pulses, j = 0, 3 and 6 give 0, 1 and 2, and every
                // other j gives 3 or more, so the pattern is x..x..x. Rotation 1 moves the first
                // pulse to step 1. Zero pulses give all false, and pulses equal to steps give all
                // true.
                return new JsonArray(Enumerable.Range(0, steps).Select(i => (JsonNode)(((i - rotation + steps) % steps) * pulses % steps < pulses)).ToArray());
            });
        r.Register(new("music.quantize", "Quantize Note Data", "Return quantized copies of note data; does not edit the project.",
            [Param("notes", CommandParamType.Json, "Array of MIDI note snapshots (max 1024).", true), Param("grid", CommandParamType.Number, "Grid > 0, in quarter notes.", true), Param("strength", CommandParamType.Number, "Strength 0..1; default 1.", false)],
            Result: "[note]"), a =>
            {
                var grid = a.Number("grid"); var strength = a.Number("strength", 1);
                // Both checks run before any note is read, so a bad grid fails even for an empty
                // array.
                if (grid <= 0 || strength is < 0 or > 1) throw new ArgumentException("Grid must be positive; strength must be 0..1.");
                // Math.Round rounds halves to even, so with grid 0.5, start 0.25 snaps to 0 and
                // 0.75 snaps to 1. Strength moves the note only part of the way: start 0.3 at
                // strength 0.5 ends at 0.4. A tiny grid can push the result to infinity or NaN,
                // which is caught here. Results are floored at 0, and velocity passes through
                // unchanged.
                return TransformNotes(a, (start, velocity) => { var snapped = Math.Round(start / grid) * grid; var moved = start + (snapped - start) * strength; if (!double.IsFinite(moved)) throw new ArgumentException("Quantization exceeds the timing range."); return (Math.Max(0, moved), velocity); });
            });
        r.Register(new("music.humanize", "Humanize Note Data", "Return note copies with bounded seeded timing/velocity variation; does not edit the project.",
            [Param("notes", CommandParamType.Json, "Array of MIDI note snapshots (max 1024).", true), Param("time", CommandParamType.Number, "Maximum +/- quarter notes, 0..16; default .02.", false), Param("velocity", CommandParamType.Integer, "Maximum +/- velocity, 0..127; default 5.", false), Param("seed", CommandParamType.Integer, "Deterministic seed; default 1.", false)],
            Result: "[note]"), a =>
            {
                var time = a.Number("time", .02); var amount = a.Integer("velocity", 5); if (time is < 0 or > 16 || amount is < 0 or > 127) throw new ArgumentException("Humanize time 0..16; velocity 0..127.");
                // The seed is reinterpreted as uint, so negative seeds wrap. Zero is replaced
                // because an xorshift state of zero stays zero forever.
                uint seed = (uint)a.Integer("seed", 1); if (seed == 0) seed = 0x6D2B79F5;
                // The captured seed advances one xorshift32 step per note, in array order, so the
                // same seed and note list always give the same output. The full state, scaled to
                // -1..1, sets the time offset. The value seed >> 7 is at most 33554431, so the
                // velocity offset lies in -amount..amount before rounding and clamping to 1..127.
                // Starts are floored at 0.
                return TransformNotes(a, (start, velocity) => { seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5; return (Math.Max(0, start + (seed / (double)uint.MaxValue * 2 - 1) * time), Math.Clamp(velocity + (int)Math.Round((seed >> 7) / 33554431.0 * 2 * amount - amount), 1, 127)); });
            });
    }

    private static JsonArray TransformNotes(CommandArgs a, Func<double, int, (double start, int velocity)> transform)
    {
        // Only a JSON array is accepted, and the 1024-note cap is enforced before any note is
        // touched.
        if (a.Json("notes") is not JsonArray notes) throw new ArgumentException("Notes must be an array.");
        if (notes.Count > 1024) throw new ArgumentException("At most 1024 notes per helper call.");
        return new JsonArray(notes.Select(n =>
        {
            // A null or non-object element throws and aborts the whole call, with no partial
            // result.
            var note = n as JsonObject ?? throw new ArgumentException("Each note must be an object.");
            var start = a.NumberOf(note["start"], "note start"); var velocity = a.NumberOf(note["velocity"], "note velocity");
            // Start must be non-negative and velocity a whole number from 1 to 127, so a velocity
            // of 100.5 is rejected rather than truncated.
            if (start < 0 || velocity != Math.Floor(velocity) || velocity is < 1 or > 127) throw new ArgumentException("Invalid note start/velocity.");
            var transformed = transform(start, (int)velocity);
            // The deep clone keeps every other field of the note and leaves the caller's array
            // unchanged. Only start and velocity are overwritten.
            var copy = (JsonObject)note.DeepClone(); copy["start"] = transformed.start; copy["velocity"] = transformed.velocity; return (JsonNode)copy;
        }).ToArray());
    }

    /// <summary>
    /// The wire id of a direction is its enum name lowercased.
    /// </summary>
    private static string DirectionId(PatternDirection direction) => direction.ToString().ToLowerInvariant();

    private static PatternDirection ParseDirection(string id)
    {
        // The comparison is exact, so an id written in any other case fails.
        foreach (var candidate in Enum.GetValues<PatternDirection>()) if (DirectionId(candidate) == id) return candidate;
        throw new ArgumentException("Direction must be forward, backward, pingpong or random.");
    }

    private static void RegisterPatterns(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("pattern.create", "Insert Pattern Clip", "Create a repeating step pattern on a MIDI track or in an empty Session slot.",
            [TrackIdParam, Param("start", CommandParamType.Number, "Arrangement start.", false), Param("length", CommandParamType.Number, "Event length; default one cycle.", false), Param("sceneId", CommandParamType.Integer, "Session scene.", false), Param("steps", CommandParamType.Integer, "1..128 steps.", false), Param("stepBeats", CommandParamType.Number, "Step resolution in beats.", false)],
            Result: "{ clipId }", Undoable: true), a =>
        {
            // An absent sceneId becomes null. Steps default to 16, and stepBeats defaults to a
            // quarter of the bar's beat count, so 4 beats per bar gives 1.0 and 3 gives 0.75. The
            // session's return value is sent back as clipId.
            var args = s.CreatePattern(a.Id("trackId"), a.Number("start", 0), a.OptionalNumber("length"), a.Has("sceneId") ? a.Id("sceneId") : null, a.Integer("steps", 16), a.Number("stepBeats", s.Project.TimeSignature.BeatsPerBar / 4.0));
            return new JsonObject { ["clipId"] = args };
        });
        r.Register(new CommandInfo("pattern.convert", "Convert Pattern / MIDI", "Convert to MIDI preserving repetition/swing/phase, or quantize MIDI up to 32 beats into steps.",
            [TrackIdParam, ClipIdParam, Param("pattern", CommandParamType.Boolean, "true: MIDI to pattern; false: pattern to MIDI.", true)], Result: "null", Undoable: true), a =>
        {
            // The pattern flag picks the direction: true converts MIDI to a pattern, and false
            // converts a pattern to MIDI.
            s.ConvertPattern(a.Id("trackId"), a.Id("clipId"), a.Bool("pattern")); return new JsonObject();
        });
        r.Register(new CommandInfo("pattern.configure", "Configure Pattern", "Step count, resolution and swing; resizing a whole single cycle resizes its event too.",
            [TrackIdParam, ClipIdParam, Param("steps", CommandParamType.Integer, "1..128.", false), Param("stepBeats", CommandParamType.Number, "Resolution.", false), Param("swing", CommandParamType.Number, "0..0.5 odd-step delay.", false)], Result: "null", Undoable: true), a =>
        {
            // Settings absent from the arguments are passed as null, so the session receives only
            // the values the caller set.
            s.ConfigurePattern(a.Id("trackId"), a.Id("clipId"), a.HasValue("steps") ? a.Integer("steps") : null, a.HasValue("stepBeats") ? a.Number("stepBeats") : null, a.HasValue("swing") ? a.RequireNumber("swing") : null); return new JsonObject();
        });
        r.Register(new CommandInfo("pattern.setStep", "Edit Pattern Step", "Add/change/remove a cell; all repetitions update together.",
            [TrackIdParam, ClipIdParam, Param("pitch", CommandParamType.Integer, "Row note.", true), Param("step", CommandParamType.Integer, "0-based step.", true), Param("enabled", CommandParamType.Boolean, "Cell active.", true), Param("velocity", CommandParamType.Integer, "1..127.", false), Param("gate", CommandParamType.Number, "0.1..1 of step length.", false), Param("chance", CommandParamType.Number, "0..1 probability.", false)],
            Result: "null", Undoable: true), a =>
        {
            // When omitted, velocity defaults to 100, gate to 0.8 of a step and chance to 1.
            s.SetPatternStep(a.Id("trackId"), a.Id("clipId"), a.Integer("pitch"), a.Integer("step"), a.Bool("enabled"), a.Integer("velocity", 100), a.Number("gate", 0.8), a.Number("chance", 1));
            return new JsonObject();
        });
        // PatternCells builds the full cell list before the session is called, and the whole list
        // goes to the session in one call.
        r.Register(new CommandInfo("pattern.paint", "Paint Pattern Steps", "Atomically paint cells in one Undo step.",
            [TrackIdParam, ClipIdParam, Param("cells", CommandParamType.Json, "[[pitch,step],...], at most 4096.", true), Param("enabled", CommandParamType.Boolean, "Activate cells.", true)], Result: "null", Undoable: true), a => { s.PaintPatternSteps(a.Id("trackId"), a.Id("clipId"), PatternCells(a, "cells"), a.Bool("enabled")); return new JsonObject(); });
        r.Register(new CommandInfo("pattern.setRow", "Edit Pattern Row", "Rename/remap a row and all its steps.",
            [TrackIdParam, ClipIdParam, Param("pitch", CommandParamType.Integer, "Existing row.", true), Param("newPitch", CommandParamType.Integer, "New note0..127.", true), Param("name", CommandParamType.String, "Row label.", true)], Result: "null", Undoable: true), a =>
        {
            s.SetPatternRow(a.Id("trackId"), a.Id("clipId"), a.Integer("pitch"), a.Integer("newPitch"), a.String("name")); return new JsonObject();
        });
        r.Register(new CommandInfo("pattern.setRowOptions", "Edit Pattern Row Options", "A row's own steps, rate, direction and swing, its mute and solo. A value equal to the pattern's makes the row follow the pattern again; a row plays on its own cycle.",
            [TrackIdParam, ClipIdParam, Param("pitch", CommandParamType.Integer, "Row note.", true), Param("steps", CommandParamType.Integer, "1..128 steps.", false), Param("stepBeats", CommandParamType.Number, "Step length in beats, one of the pattern resolutions.", false), Param("direction", CommandParamType.String, "forward, backward, pingpong or random.", false), Param("swing", CommandParamType.Number, "0..0.5 odd-step delay.", false), Param("muted", CommandParamType.Boolean, "Row silent.", false), Param("solo", CommandParamType.Boolean, "Only soloed rows sound.", false)], Result: "null", Undoable: true), a =>
        {
            // Direction text is parsed only when present, and each missing option is passed as
            // null.
            s.SetPatternRowOptions(a.Id("trackId"), a.Id("clipId"), a.Integer("pitch"), a.HasValue("steps") ? a.Integer("steps") : null, a.HasValue("stepBeats") ? a.Number("stepBeats") : null, a.HasValue("direction") ? ParseDirection(a.String("direction")) : null, a.HasValue("swing") ? a.RequireNumber("swing") : null, a.HasValue("muted") ? a.Bool("muted") : null, a.HasValue("solo") ? a.Bool("solo") : null); return new JsonObject();
        });
        // The layer name is resolved through PatternLayerInfo.Find before the session call.
        r.Register(new CommandInfo("pattern.setStepLayer", "Edit Pattern Step Layer", "Atomically set one layer of active steps: velocity 1..127, offset -0.5..0.5 of a step, length 0.1..1 of a step, repeat 1..8 hits, pitch -24..24 semitones, chance 0..1.",
            [TrackIdParam, ClipIdParam, Param("layer", CommandParamType.String, "velocity, offset, length, repeat, pitch or chance.", true), Param("cells", CommandParamType.Json, "[[pitch,step,value],...], at most 4096.", true)], Result: "null", Undoable: true), a => { s.SetPatternStepLayer(a.Id("trackId"), a.Id("clipId"), PatternLayerInfo.Find(a.String("layer")).Layer, PatternLayerCells(a, "cells")); return new JsonObject(); });
        r.Register(new CommandInfo("pattern.rowsFromPads", "Pattern Rows from Pads", "One row per Drum Rack pad with a sound; rows with steps or a custom name stay.", [TrackIdParam, ClipIdParam], Result: "null", Undoable: true),
            a => { s.SetPatternRowsFromPads(a.Id("trackId"), a.Id("clipId")); return new JsonObject(); });
        r.Register(new CommandInfo("pattern.addRow", "Add Pattern Row", "Add an unused MIDI pitch, at most32 rows.", [TrackIdParam, ClipIdParam], Result: "null", Undoable: true), a => { s.AddPatternRow(a.Id("trackId"), a.Id("clipId")); return new JsonObject(); });
        r.Register(new CommandInfo("pattern.removeRow", "Remove Pattern Row", "Remove a row and its steps; retain at least one row.", [TrackIdParam, ClipIdParam, Param("pitch", CommandParamType.Integer, "Row note.", true)], Result: "null", Undoable: true), a => { s.RemovePatternRow(a.Id("trackId"), a.Id("clipId"), a.Integer("pitch")); return new JsonObject(); });
        r.Register(new CommandInfo("pattern.clear", "Clear Pattern", "Remove steps, keeping cycle and rows.", [TrackIdParam, ClipIdParam], Result: "null", Undoable: true), a => { s.ClearPattern(a.Id("trackId"), a.Id("clipId")); return new JsonObject(); });
        // Reuses the pattern.get handler from PatternDescriptors and blocks on its task.
        // GetAwaiter().GetResult() rethrows the original exception rather than an
        // AggregateException. Unlike the edits above, this command is not marked Undoable.
        r.Register(new CommandInfo("pattern.state", "Pattern State", "Read cycle, rows and canonical steps.", [TrackIdParam, ClipIdParam], Result: "{steps,stepBeats,swing,phase,rows,cells}"), a => PatternDescriptors()["pattern.get"](s, a).GetAwaiter().GetResult());
    }
}
