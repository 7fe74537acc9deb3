/*
 * Registers the MIDI output commands and the note editing and generation commands with a
 * CommandRegistry, each bound to one DawSession. Each handler reads named arguments from
 * CommandArgs and fills in literal defaults for omitted ones. String choices are turned into
 * generator enums through ToolEnum. The handler then makes one call on the session or its Engine.
 * Edits that only change existing notes return JSON null. Tools that create notes return their new
 * ids through NoteIdsJson. The three Register methods only add entries, and the handlers run later
 * whenever the registry dispatches a command.
 */
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands
{
    public static partial class DawCommands
    {
        /// <summary>Hardware MIDI output destinations and completely explicit SysEx sends.</summary>
        private static void RegisterMidiOutput(CommandRegistry r, DawSession s)
        {
            // Extended MIDI registration is chained in here, so anyone who calls
            // RegisterMidiOutput also gets those commands, registered ahead of the three below.
            RegisterMidiExtended(r, s);

            // Takes no parameters and ignores the handler argument. It releases handles held by
            // the engine and then answers with JSON null.
            r.Register(new CommandInfo("midi.closeOutputs", "Close MIDI Outputs",
                "Release opened output handles without sending MIDI or changing inputs. Later sends reopen lazily.",
                Array.Empty<CommandParameter>(), "null")
            { AllowInScripts = true, AllowSyncInActionMacros = true },
                _ =>
                {
                    // Delegates entirely to the engine; no session or clip state is touched here.
                    s.Engine.CloseMidiOutputs();
                    return null;
                });

            // Projects each output the engine reports into an { id, name, midi2 } object. When
            // there are no outputs the result is an empty JSON array. The id returned here is the
            // value that midi.sendSysEx expects as outputId.
            r.Register(new CommandInfo("midi.listOutputs", "List MIDI Outputs",
                "Currently available hardware destinations for local SysEx7 output.",
                Array.Empty<CommandParameter>(), "[{ id, name, midi2 }]")
            { AllowInScripts = true, AllowSyncInActionMacros = true },
                _ => new JsonArray(
                    s.Engine.ListMidiOutputs().Select(output => (JsonNode)new JsonObject
                    {
                        // The cast to JsonNode in the Select above makes the projection a JsonNode
                        // sequence, so ToArray yields the array type that the JsonArray
                        // constructor takes.
                        ["id"] = output.Id,
                        ["name"] = output.Name,
                        ["midi2"] = output.Midi2,
                    }).ToArray()));

            // Validation runs in a fixed order: the shape and length of the raw JSON array, then
            // the integer range of each value, then the send. A message is only handed to the
            // engine after both checks pass.
            r.Register(new CommandInfo("midi.sendSysEx", "Send Hardware SysEx",
                "Immediately send one complete SysEx7 message to an explicit output. No Undo; OS acceptance is not a device acknowledgement.",
                new[]
                {
                    Param("outputId", CommandParamType.String, "Exact destination ID from midi.listOutputs.", true),
                    Param("bytes", CommandParamType.Json,
                        "Integer byte array F0 ... F7, 3..4096 bytes, 7-bit payload.", true),
                },
                "{ sentBytes }")
            { AllowInScripts = true, AllowSyncInActionMacros = true },
                a =>
                {
                    // The length check runs on the raw JSON array before any conversion. The upper
                    // bound is the shared MaxMatrixCells constant. A missing or non-array "bytes"
                    // value fails the type pattern and throws the same error. For example, [240,
                    // 247] has 2 elements and is rejected as too short.
                    if (a.Json("bytes") is not JsonArray array || array.Count is < 3 or > MaxMatrixCells)
                        throw new ArgumentException("Complete SysEx7 requires 3..4096 bytes.");
                    // The same argument is read a second time, this time as integers. The length
                    // check above has already bounded how many values this can yield.
                    var values = a.IntegerList("bytes");
                    // This range test is the only per-value check in this handler. A value such as
                    // 256 or -1 throws here, before anything is converted or sent.
                    if (values.Any(value => value is < 0 or > 255))
                        throw new ArgumentException("SysEx bytes must be integers 0..255.");
                    // After the range check the narrowing cast cannot wrap. For example, 240
                    // becomes 0xF0 and 247 becomes 0xF7.
                    var bytes = values.Select(value => (byte)value).ToArray();
                    // outputId is declared required, and the null-forgiving operator only silences
                    // the nullable warning. The reply reports the length of the array that was
                    // handed to the engine.
                    s.Engine.SendMidiSysEx(a.String("outputId")!, bytes);
                    return new JsonObject { ["sentBytes"] = bytes.Length };
                });
        }

        /// <summary>
        /// Resolves an optional string argument to an enum value. An absent argument returns the
        /// fallback unchanged. A present one is parsed case-insensitively, so "UP" resolves to
        /// ArpStyle.Up. The IsDefined check also rejects numeric text such as "99", which TryParse
        /// would accept as an undefined value. Any rejected value throws, and the message lists
        /// every member name of the enum.
        /// </summary>
        private static TEnum ToolEnum<TEnum>(CommandArgs a, string name, TEnum fallback) where TEnum : struct, Enum
        {
            if (!a.Has(name)) return fallback;
            if (!Enum.TryParse<TEnum>(a.String(name), ignoreCase: true, out var value) || !Enum.IsDefined(value))
                throw new ArgumentException($"{name} must be one of: {string.Join(", ", Enum.GetNames<TEnum>())}.");
            return value;
        }

        /// <summary>
        /// Wraps ids as { noteIds: [...] } and keeps their order. An empty list gives an empty
        /// array rather than null.
        /// </summary>
        private static JsonObject NoteIdsJson(IReadOnlyList<int> ids) => new()
        { ["noteIds"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()) };

        /// <summary>
        /// Registers the note editing and generation tools. None of these handlers validates ranges
        /// itself, apart from the clamping in note.generateMelody, so the limits quoted in the
        /// parameter texts rest with the DawSession methods.
        /// </summary>
        private static void RegisterMidiTools(CommandRegistry r, DawSession s)
        {
            // Strums by shifting note starts. The handler returns nothing because notes are
            // changed in place and no ids are created.
            r.Register(new CommandInfo("note.strum", "Strum", "Strum chords: their notes start one after another (up, down or alternating).",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("step", CommandParamType.Number, "Delay between notes in beats (0..4); default 1/32.", false),
                    Param("direction", CommandParamType.String, "up, down or alternate; default up.", false),
                    Param("curve", CommandParamType.Number, "-1 faster .. 1 slower; default 0.", false),
                    Param("keepEnds", CommandParamType.Boolean, "Keep note ends in place; default true.", false),
                }, "null", true),
                a =>
                {
                    // The noteIds list goes through exactly as CommandArgs produces it. Treating
                    // an omitted list as the whole clip is up to StrumNotes. direction falls back
                    // to StrumDirection.Up when it is absent.
                    s.StrumNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"),
                        a.Number("step", 0.125), ToolEnum(a, "direction", AlsaFen.Core.Generators.StrumDirection.Up),
                        a.Number("curve", 0), a.Boolean("keepEnds", true));
                    return null;
                });

            // Same seed, same output. The seed defaults to 1, so two calls with no seed argument
            // produce identical variations on identical notes.
            r.Register(new CommandInfo("note.humanize", "Humanize", "Vary note timing, velocity and length within limits; the same seed gives the same result.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("timing", CommandParamType.Number, "Maximum +/- beats (0..1); default 0.02.", false),
                    Param("velocity", CommandParamType.Integer, "Maximum +/- velocity (0..127); default 8.", false),
                    Param("length", CommandParamType.Number, "Maximum +/- share of length (0..1); default 0.1.", false),
                    Param("seed", CommandParamType.Integer, "Seed; default 1.", false),
                }, "null", true),
                a =>
                {
                    // timing, velocity and length are passed through unclamped. The three maxima
                    // and the seed reach HumanizeNotes in this order.
                    s.HumanizeNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"),
                        a.Number("timing", 0.02), a.Integer("velocity", 8), a.Number("length", 0.1),
                        a.Integer("seed", 1));
                    return null;
                });

            // This tool returns { noteIds } because ArpeggiateNotes creates new notes in place of
            // the chords, and the caller needs their ids.
            r.Register(new CommandInfo("note.arpeggiate", "Arpeggiate", "Replace chords with arpeggios over their length.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("style", CommandParamType.String, "up, down, upDown, downUp, converge, diverge, played or random; default up.", false),
                    Param("rate", CommandParamType.Number, "Step in beats (1/64..16); default 0.25.", false),
                    Param("gate", CommandParamType.Number, "Note length share of the step (0.05..1); default 0.8.", false),
                    Param("octaves", CommandParamType.Integer, "Octaves 1..4; default 1.", false),
                    Param("seed", CommandParamType.Integer, "Seed for random; default 1.", false),
                }, "{ noteIds }", true),
                a => NoteIdsJson(s.ArpeggiateNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"),
                    ToolEnum(a, "style", AlsaFen.Core.Generators.ArpStyle.Up), a.Number("rate", 0.25), a.Number("gate", 0.8),
                    a.Integer("octaves", 1), a.Integer("seed", 1))));

            // The kind argument selects the intervals, with StackKind.Triad when it is omitted.
            // The ids of the added notes come back as { noteIds }.
            r.Register(new CommandInfo("note.stack", "Stack Chords", "Add notes above each note: a fifth, an octave, or a triad, seventh or ninth chord of the project scale.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("kind", CommandParamType.String, "fifth, octave, triad, seventh or ninth; default triad.", false),
                }, "{ noteIds }", true),
                a => NoteIdsJson(s.StackNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"),
                    ToolEnum(a, "kind", AlsaFen.Core.Generators.StackKind.Triad))));

            // start and end are read with OptionalNumber, so an absent bound reaches
            // GenerateRhythm as no value rather than as 0. That lets the session use the clip
            // start and clip length as the defaults.
            r.Register(new CommandInfo("note.generateRhythm", "Generate Rhythm",
                "Write a Euclidean rhythm on one pitch over a range of the clip (notes of that pitch there are replaced).",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    Param("pitch", CommandParamType.Integer, "MIDI pitch; default 36.", false),
                    Param("steps", CommandParamType.Integer, "Steps per cycle 1..64; default 16.", false),
                    Param("pulses", CommandParamType.Integer, "Hits per cycle; default 5.", false),
                    Param("rotation", CommandParamType.Integer, "Rotation in steps; default 0.", false),
                    Param("stepBeats", CommandParamType.Number, "Step length in beats; default 0.25.", false),
                    Param("gate", CommandParamType.Number, "Note length share of the step; default 0.5.", false),
                    Param("velocity", CommandParamType.Integer, "Velocity; default 100.", false),
                    Param("accent", CommandParamType.Integer, "Velocity of the first hit of each cycle; default 120.", false),
                    Param("start", CommandParamType.Number, "Range start (beats in the clip); default 0.", false),
                    Param("end", CommandParamType.Number, "Range end; default the clip length.", false),
                }, "{ noteIds }", true),
                a => NoteIdsJson(s.GenerateRhythm(a.Id("trackId"), a.Id("clipId"), a.OptionalNumber("start"), a.OptionalNumber("end"),
                    a.Integer("pitch", 36), a.Integer("steps", 16), a.Integer("pulses", 5), a.Integer("rotation", 0),
                    a.Number("stepBeats", 0.25), a.Number("gate", 0.5), a.Integer("velocity", 100), a.Integer("accent", 120))));

            // This is the only tool here that clamps its inputs before calling the session. It
            // also bundles them into a MelodyOptions record instead of passing them one by one.
            r.Register(new CommandInfo("note.generateMelody", "Generate Melody in Range",
                "Write a melody in the project scale over a range of the clip (notes starting there are replaced).",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    Param("style", CommandParamType.String, "Pop, Synth, House, Trap, Ambient, Bass, RnB or Classical.", false),
                    Param("complexity", CommandParamType.Number, "0 simple .. 1 complex.", false),
                    Param("density", CommandParamType.Number, "0..1 share of occupied steps.", false),
                    Param("lowPitch", CommandParamType.Integer, "Lowest MIDI note; default 60.", false),
                    Param("range", CommandParamType.Integer, "Range in semitones; default 14.", false),
                    Param("stepBeats", CommandParamType.Number, "Rhythm grid in beats; default 0.25.", false),
                    Param("seed", CommandParamType.Integer, "Seed; default 1.", false),
                    Param("start", CommandParamType.Number, "Range start; default 0.", false),
                    Param("end", CommandParamType.Number, "Range end; default the clip length.", false),
                }, "{ noteIds }", true),
                a =>
                {
                    // A fresh MelodyOptions supplies the default for every omitted argument, so
                    // the defaults live with the generator and not in this handler.
                    var defaults = new AlsaFen.Core.Generators.MelodyOptions();
                    // The with expression copies the defaults and overrides each field. Every
                    // value is clamped, including the defaults. For example, density 0 becomes
                    // 0.05, stepBeats 0.01 becomes 1/12 (about 0.083), range 100 becomes 48,
                    // lowPitch 127 becomes 120, and seed 0 becomes 1. Style alone is not clamped;
                    // ToolEnum throws on an unknown name instead.
                    var options = defaults with
                    {
                        Style = ToolEnum(a, "style", defaults.Style),
                        Complexity = Math.Clamp(a.Number("complexity", defaults.Complexity), 0, 1),
                        Density = Math.Clamp(a.Number("density", defaults.Density), 0.05, 1),
                        LowPitch = Math.Clamp(a.Integer("lowPitch", defaults.LowPitch), 0, 120),
                        Range = Math.Clamp(a.Integer("range", defaults.Range), 1, 48),
                        StepBeats = Math.Clamp(a.Number("stepBeats", defaults.StepBeats), 1d / 12, 1),
                        Seed = Math.Clamp(a.Integer("seed", defaults.Seed), 1, 999999),
                    };
                    // The range bounds stay optional, as in note.generateRhythm, and the ids of
                    // the written notes are returned.
                    return NoteIdsJson(s.GenerateMelodyRange(a.Id("trackId"), a.Id("clipId"), a.OptionalNumber("start"), a.OptionalNumber("end"), options));
                });
        }

        /// <summary>
        /// Registers the second group of note tools. They use the same pattern: read arguments with
        /// defaults, make one session call, and return null or { noteIds }.
        /// </summary>
        private static void RegisterMidiToolsMore(CommandRegistry r, DawSession s)
        {
            // A local helper for the optional numeric start and end parameters shared by the three
            // range-based generators below.
            CommandParameter Range(string name, string what) => Param(name, CommandParamType.Number, what, false);

            // Creates passing notes between the chosen ones, so it returns their ids. density and
            // seed together decide which passing notes are kept, repeatably.
            r.Register(new CommandInfo("note.connect", "Connect Notes",
                "Fill the gaps of the melody with passing notes that walk by scale steps toward the next note.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("rate", CommandParamType.Number, "Step in beats (1/64..4); default 0.25.", false),
                    Param("gate", CommandParamType.Number, "Note length share of the step; default 0.8.", false),
                    Param("density", CommandParamType.Number, "Chance of each passing note 0..1; default 1.", false),
                    Param("seed", CommandParamType.Integer, "Seed; default 1.", false),
                }, "{ noteIds }", true),
                a => NoteIdsJson(s.ConnectNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"),
                    a.Number("rate", 0.25), a.Number("gate", 0.8), a.Number("density", 1), a.Integer("seed", 1))));

            // kind defaults to OrnamentKind.Flam. count and above are passed on whatever the kind,
            // and OrnamentNotes decides how to use them.
            r.Register(new CommandInfo("note.ornament", "Ornament Notes",
                "Add a flam (a softer note just before) or grace notes that run into each note by scale steps.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("kind", CommandParamType.String, "flam or grace; default flam.", false),
                    Param("time", CommandParamType.Number, "Beats before the note (1/128..1); default 1/32.", false),
                    Param("velocity", CommandParamType.Number, "Share of the note's velocity; default 0.6.", false),
                    Param("count", CommandParamType.Integer, "Grace notes 1..4; default 2.", false),
                    Param("above", CommandParamType.Boolean, "Grace notes from above; default true.", false),
                }, "{ noteIds }", true),
                a => NoteIdsJson(s.OrnamentNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"),
                    ToolEnum(a, "kind", AlsaFen.Core.Generators.OrnamentKind.Flam), a.Number("time", 0.125), a.Number("velocity", 0.6),
                    a.Integer("count", 2), a.Boolean("above", true))));

            // One value argument serves two modes: a length in beats when the mode is fixed, and a
            // factor when it is scale. gap is passed in every mode.
            r.Register(new CommandInfo("note.span", "Span Notes",
                "Set note lengths: legato to the next note (less a gap), a fixed length, or scaled.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("mode", CommandParamType.String, "legato, fixed or scale; default legato.", false),
                    Param("value", CommandParamType.Number, "Beats (fixed) or factor (scale); default 1.", false),
                    Param("gap", CommandParamType.Number, "Legato gap in beats; default 0.", false),
                }, "null", true),
                a =>
                {
                    s.SpanNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"),
                        ToolEnum(a, "mode", AlsaFen.Core.Generators.SpanMode.Legato), a.Number("value", 1), a.Number("gap", 0));
                    return null;
                });

            // A single amount argument, defaulting to 0.5, goes unclamped to TimeWarpNotes. The
            // notes are changed in place, so the reply is null.
            r.Register(new CommandInfo("note.timeWarp", "Time Warp",
                "Move note starts and ends along a curve over their span: > 0 slows down, < 0 speeds up.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("amount", CommandParamType.Number, "-1..1; default 0.5.", false),
                }, "null", true),
                a => { s.TimeWarpNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"), a.Number("amount", 0.5)); return null; });

            // low and high are passed in that order without being swapped or clamped. amount sets
            // how much of the shaped velocity replaces the original. seed only matters for the
            // random shape, but it is always passed.
            r.Register(new CommandInfo("note.shapeVelocity", "Shape Velocity",
                "Velocities follow a shape over the notes' time span between low and high.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("shape", CommandParamType.String, "rampUp, rampDown, triangle, valley, sine or random; default rampUp.", false),
                    Param("low", CommandParamType.Integer, "Velocity at the shape's bottom; default 40.", false),
                    Param("high", CommandParamType.Integer, "At its top; default 120.", false),
                    Param("amount", CommandParamType.Number, "Mix with the notes' velocities 0..1; default 1.", false),
                    Param("seed", CommandParamType.Integer, "Seed for random; default 1.", false),
                }, "null", true),
                a =>
                {
                    s.ShapeVelocities(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"),
                        ToolEnum(a, "shape", AlsaFen.Core.Generators.VelocityShape.RampUp), a.Integer("low", 40), a.Integer("high", 120),
                        a.Number("amount", 1), a.Integer("seed", 1));
                    return null;
                });

            // parts and grid are both always passed. The parameter text states that grid 0 means
            // "use parts", so with the defaults (parts 4, grid 0) each note is split into four
            // parts. The ids of the parts are returned.
            r.Register(new CommandInfo("note.chop", "Chop Notes",
                "Split each note into equal parts (or grid steps), keeping all, odd, even or random parts.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("parts", CommandParamType.Integer, "Parts 1..64; default 4.", false),
                    Param("grid", CommandParamType.Number, "Part length in beats instead (0 — use parts).", false),
                    Param("pattern", CommandParamType.String, "all, odd, even or random; default all.", false),
                    Param("gate", CommandParamType.Number, "Part length share; default 0.9.", false),
                    Param("decay", CommandParamType.Number, "Velocity drop per part 0..1; default 0.", false),
                    Param("seed", CommandParamType.Integer, "Seed; default 1.", false),
                }, "{ noteIds }", true),
                a => NoteIdsJson(s.ChopNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"),
                    a.Integer("parts", 4), a.Number("grid", 0), ToolEnum(a, "pattern", AlsaFen.Core.Generators.ChopPattern.All),
                    a.Number("gate", 0.9), a.Number("decay", 0), a.Integer("seed", 1))));

            // The two ToolEnum calls are evaluated left to right, so an invalid target throws
            // before mode is even read. Times stay fixed and only the chosen attribute moves
            // between the notes.
            r.Register(new CommandInfo("note.recombine", "Recombine Notes",
                "The notes keep their times but trade pitch, velocity or length: rotated, reversed or shuffled.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    NoteIdsParam("Notes to change; omit for all notes of the clip."),
                    Param("target", CommandParamType.String, "pitch, velocity or length; default pitch.", false),
                    Param("mode", CommandParamType.String, "rotate, reverse or shuffle; default rotate.", false),
                    Param("seed", CommandParamType.Integer, "Seed; default 1.", false),
                }, "null", true),
                a =>
                {
                    // seed is always passed, although only the shuffle mode depends on it by its
                    // description.
                    s.RecombineNotes(a.Id("trackId"), a.Id("clipId"), a.IntegerList("noteIds"),
                        ToolEnum(a, "target", AlsaFen.Core.Generators.RecombineTarget.Pitch), ToolEnum(a, "mode", AlsaFen.Core.Generators.RecombineMode.Rotate), a.Integer("seed", 1));
                    return null;
                });

            // The low/high and minimum/maximum pairs are passed through without checking that the
            // low value is the smaller one. The start and end bounds use the local Range helper.
            r.Register(new CommandInfo("note.generateSeed", "Generate Seed",
                "Random notes of the project scale on a grid over a range of the clip (notes starting there are replaced).",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    Param("low", CommandParamType.Integer, "Lowest pitch; default 60.", false),
                    Param("high", CommandParamType.Integer, "Highest pitch; default 72.", false),
                    Param("grid", CommandParamType.Number, "Grid in beats; default 0.25.", false),
                    Param("density", CommandParamType.Number, "Chance of a note per step 0..1; default 0.5.", false),
                    Param("voices", CommandParamType.Integer, "Notes at once 1..4; default 1.", false),
                    Param("minLength", CommandParamType.Number, "Shortest note, beats; default 0.25.", false),
                    Param("maxLength", CommandParamType.Number, "Longest note, beats; default 0.5.", false),
                    Param("minVelocity", CommandParamType.Integer, "Default 70.", false),
                    Param("maxVelocity", CommandParamType.Integer, "Default 110.", false),
                    Param("seed", CommandParamType.Integer, "Seed; default 1.", false),
                    Range("start", "Range start; default 0."), Range("end", "Range end; default the clip length."),
                }, "{ noteIds }", true),
                a => NoteIdsJson(s.GenerateSeed(a.Id("trackId"), a.Id("clipId"), a.OptionalNumber("start"), a.OptionalNumber("end"),
                    a.Integer("low", 60), a.Integer("high", 72), a.Number("grid", 0.25), a.Number("density", 0.5),
                    a.Integer("voices", 1), a.Number("minLength", 0.25), a.Number("maxLength", 0.5),
                    a.Integer("minVelocity", 70), a.Integer("maxVelocity", 110), a.Integer("seed", 1))));

            // shape defaults to ContourShape.Arch. The remaining values are passed straight to
            // GenerateShape, and the ids of the written notes are returned.
            r.Register(new CommandInfo("note.generateShape", "Generate Shape",
                "A line following a contour (rise, fall, arch, valley, wave, zigzag) in the project scale over a range of the clip.",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    Param("shape", CommandParamType.String, "rise, fall, arch, valley, wave or zigzag; default arch.", false),
                    Param("low", CommandParamType.Integer, "Lowest pitch; default 60.", false),
                    Param("range", CommandParamType.Integer, "Range in semitones 0..48; default 12.", false),
                    Param("grid", CommandParamType.Number, "Grid in beats; default 0.25.", false),
                    Param("density", CommandParamType.Number, "Chance of a note per step; default 1.", false),
                    Param("gate", CommandParamType.Number, "Note length share of the step; default 0.8.", false),
                    Param("seed", CommandParamType.Integer, "Seed; default 1.", false),
                    Range("start", "Range start; default 0."), Range("end", "Range end; default the clip length."),
                }, "{ noteIds }", true),
                a => NoteIdsJson(s.GenerateShape(a.Id("trackId"), a.Id("clipId"), a.OptionalNumber("start"), a.OptionalNumber("end"),
                    ToolEnum(a, "shape", AlsaFen.Core.Generators.ContourShape.Arch), a.Integer("low", 60), a.Integer("range", 12), a.Number("grid", 0.25),
                    a.Number("density", 1), a.Number("gate", 0.8), a.Integer("seed", 1))));

            // The description is built once, at registration, from MidiToolsMore.Progressions,
            // listing each entry as "index name". The order of that list therefore defines which
            // progression index selects. The handler calls GenerateStacks, with voicing and rhythm
            // resolved through ToolEnum.
            r.Register(new CommandInfo("note.generateChords", "Generate Chords",
                "A chord progression of the project scale over a range of the clip: " +
                string.Join(", ", AlsaFen.Core.Generators.MidiToolsMore.Progressions.Select((p, i) => $"{i} {p.Name}")) + ".",
                new[]
                {
                    TrackIdParam, ClipIdParam,
                    Param("progression", CommandParamType.Integer, "Progression index; default 0.", false),
                    Param("chordBeats", CommandParamType.Number, "Beats per chord; default 4.", false),
                    Param("voicing", CommandParamType.String, "close, open or wide; default close.", false),
                    Param("rhythm", CommandParamType.String, "sustain, pulse or offbeat; default sustain.", false),
                    Param("seventh", CommandParamType.Boolean, "Add the seventh; default false.", false),
                    Param("octave", CommandParamType.Integer, "Octave of the tonic 0..6 (3 — C3); default 3.", false),
                    Range("start", "Range start; default 0."), Range("end", "Range end; default the clip length."),
                }, "{ noteIds }", true),
                a => NoteIdsJson(s.GenerateStacks(a.Id("trackId"), a.Id("clipId"), a.OptionalNumber("start"), a.OptionalNumber("end"),
                    a.Integer("progression", 0), a.Number("chordBeats", 4), ToolEnum(a, "voicing", AlsaFen.Core.Generators.StackVoicing.Close),
                    ToolEnum(a, "rhythm", AlsaFen.Core.Generators.StackRhythm.Sustain), a.Boolean("seventh", false), a.Integer("octave", 3))));
        }
    }
}
