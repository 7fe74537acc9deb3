/*
 * Registers the Magic Wand commands, which continue MIDI clips or automation envelopes over a
 * range, and shapes their results as JSON. Single-clip and group requests both go through
 * DawSession.MagicWandGroup. The single form wraps its one clip in a one-element list and reads
 * back the first result. The optional mode string is parsed by WandAiModels.ParseMode, and an
 * absent mode reaches the session as null. Model status and motif analysis are read-only commands
 * that reuse the same JSON helpers.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Generators.WandAi;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Kind and strategy are lowercased enum names, while scale keeps its ToString casing. Summary
    /// carries the text from Describe.
    /// </summary>
    private static JsonObject MotifJson(MotifAnalysis a) => new()
    {
        ["kind"] = a.Kind.ToString().ToLowerInvariant(), ["strategy"] = a.Strategy.ToString().ToLowerInvariant(),
        ["grid"] = a.Grid, ["swing"] = a.Swing, ["period"] = a.Period, ["periodScore"] = a.PeriodScore,
        ["periodVerified"] = a.PeriodVerified, ["arpCycle"] = a.ArpCycle,
        ["root"] = a.Root, ["scale"] = a.Scale.ToString(), ["keyFromProject"] = a.KeyFromProject,
        ["lowPitch"] = a.LowPitch, ["highPitch"] = a.HighPitch, ["density"] = a.Density,
        ["summary"] = a.Describe()
    };

    /// <summary>
    /// A property expression, so each access builds a fresh list. clip.magicWand spreads it and
    /// appends its automation parameter.
    /// </summary>
    private static IReadOnlyList<CommandParameter> WandParams => [TrackIdParam, ClipIdParam,
        Param("start", CommandParamType.Number, "Range start in clip beats; notes before it are the material to continue.", true),
        Param("end", CommandParamType.Number, "Range end in clip beats; past the clip end the clip is lengthened.", true),
        Param("seed", CommandParamType.Integer, "Seed; the same seed gives the same result. Default 1.", false),
        Param("strength", CommandParamType.Number, "Close (0) .. Bold (1): variation of the algorithm and temperature of the AI models; default 0.5.", false),
        ModeParam];

    /// <summary>The optional mode parameter of the Magic Wand commands: "algorithm", "ai" or "auto",
    /// read by WandAiModels.ParseMode; absent means the Preferences setting.</summary>
    private static CommandParameter ModeParam => Param("mode", CommandParamType.String,
        "algorithm, ai (personal AI models for drums, bass and lead lines) or auto (AI for psy drums, "
        + "bass and lead, otherwise the algorithm); default: the Preferences setting.", false);

    /// <summary>
    /// Returns null rather than a parsed value when the argument is absent, and that null is passed
    /// through to MagicWandGroup as the mode.
    /// </summary>
    private static WandAiMode? WandMode(CommandArgs a) => a.Has("mode") ? WandAiModels.ParseMode(a.String("mode")) : null;

    /// <summary>What the personal AI side sees: the models folder, the mode and each model's file,
    /// version, training date, parameters and load error.</summary>
    public static JsonObject ModelStatusJson() => new()
    {
        ["folder"] = WandAiModels.Folder, ["mode"] = WandAiModels.ModeName(WandAiModels.Mode),
        ["quantizeToKey"] = WandAiModels.QuantizeToKey, ["loaded"] = WandAiModels.AnyLoaded,
        ["models"] = new JsonArray(WandAiModels.Status.Select(m => (JsonNode)new JsonObject
        {
            // Each status entry becomes one object, with the model's Params exposed under the key
            // "parameters".
            ["kind"] = m.Kind, ["file"] = m.File, ["loaded"] = m.Loaded,
            ["version"] = m.Version, ["trainedAt"] = m.TrainedAt, ["parameters"] = m.Params, ["error"] = m.Error
        }).ToArray())
    };

    private static void RegisterMagicWand(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("clip.magicWand", "Magic Wand",
            "Continue the clip's MIDI material over a range, from the notes before it: repeats the pattern with "
            + "variations (arpeggio cycle, gate pitch, chord track and key respected) or continues a melody or "
            + "bass line. Notes starting in the range are replaced.",
            [.. WandParams, Param("automation", CommandParamType.Boolean, "Also continue the track's automation "
                + "envelopes over the same span (Arrangement clips); default false.", false)],
            "{ noteIds, seed, analysis, engine, aiNote }", true), a =>
        {
            // The single clip goes in as a one-element list, so index 0 of g.Clips is its result.
            // Defaults are seed 1, strength 0.5 and no automation.
            MagicWandGroupResult g = s.MagicWandGroup([(a.Id("trackId"), a.Id("clipId"), a.Number("start"), a.Number("end"))],
                a.Integer("seed", 1), a.Number("strength", 0.5), a.Boolean("automation", false), mode: WandMode(a));
            MagicWandResult w = g.Clips[0];
            // The response starts from NoteIdsJson's object and adds keys to it. Note that aiNote
            // comes from the group result, not from the clip.
            var o = NoteIdsJson(w.NoteIds);
            o["seed"] = w.Seed; o["analysis"] = MotifJson(w.Analysis); o["engine"] = w.Engine; o["aiNote"] = g.AiNote;
            return o;
        });

        r.Register(new CommandInfo("clip.magicWandGroup", "Magic Wand",
            "Continue several MIDI clips at once (one per track, e.g. kick and bass): a shared key and harmony "
            + "(the chord or arpeggio part leads, other tracks' notes are heard too) and a bass that does not "
            + "land on or ring through kick hits unless the material layers them.", [
                Param("clips", CommandParamType.Json, "Array of { trackId, clipId, start, end } in clip beats.", true),
                Param("seed", CommandParamType.Integer, "Seed; default 1.", false),
                Param("strength", CommandParamType.Number, "Variation 0..1; default 0.5.", false),
                Param("automation", CommandParamType.Boolean, "Also continue the tracks' envelopes; default false.", false),
                ModeParam],
            "{ clips: [{ trackId, clipId, noteIds, analysis, engine }], harmonyFrom, kicksAvoided, aiNote }", true), a =>
        {
            var items = new List<(ulong trackId, ulong clipId, double start, double end)>();
            // A non-array clips value or a non-object element throws ArgumentException inside this
            // loop, before MagicWandGroup is called, so a bad entry anywhere stops the whole
            // request.
            foreach (var node in a.Json("clips") as JsonArray ?? throw new ArgumentException("clips must be an array."))
            {
                if (node is not JsonObject o) throw new ArgumentException("Each clip is { trackId, clipId, start, end }.");
                // Ids go through ReadId. Start and end go through a.NumberOf with their field
                // names.
                items.Add((ReadId(o["trackId"]), ReadId(o["clipId"]),
                    a.NumberOf(o["start"], "start"), a.NumberOf(o["end"], "end")));
            }
            MagicWandGroupResult g = s.MagicWandGroup(items, a.Integer("seed", 1), a.Number("strength", 0.5), a.Boolean("automation", false), mode: WandMode(a));
            return new JsonObject
            {
                ["clips"] = new JsonArray(g.Clips.Select((w, i) => (JsonNode)new JsonObject
                {
                    // Results are paired with requests by position: the i-th result takes its
                    // trackId and clipId from items[i].
                    ["trackId"] = items[i].trackId, ["clipId"] = items[i].clipId,
                    ["noteIds"] = new JsonArray(w.NoteIds.Select(id => (JsonNode)id).ToArray()),
                    ["analysis"] = MotifJson(w.Analysis), ["engine"] = w.Engine
                }).ToArray()),
                ["harmonyFrom"] = g.HarmonyFrom, ["kicksAvoided"] = g.KicksAvoided, ["aiNote"] = g.AiNote
            };
        });

        r.Register(new CommandInfo("automation.magicWand", "Magic Wand",
            "Continue an automation envelope over a range of song beats from its points before the range: a "
            + "repeating shape is copied with slight depth variations over its trend, a rise or fall keeps its "
            + "rate (to the bound, or exactly to a marker in the range), a single gesture is finished and held, "
            + "a constant holds; a point right after the range is joined. Points in the range are replaced.", [
                TrackIdParam, TargetParam,
                Param("start", CommandParamType.Number, "Range start in song beats.", true),
                Param("end", CommandParamType.Number, "Range end in song beats.", true),
                Param("seed", CommandParamType.Integer, "Seed; default 1.", false),
                Param("strength", CommandParamType.Number, "Variation 0..1; default 0.5.", false)],
            "{ kind, period, periodVerified, slopePerBar, points }", true), a =>
        {
            // Start and end here are song beats, not clip beats. There is no mode parameter, and
            // seed and strength default as in the clip commands.
            var w = s.AutomationMagicWand(a.Id("trackId"), Target(a), a.Number("start"), a.Number("end"),
                a.Integer("seed", 1), a.Number("strength", 0.5));
            // Points reports only how many points were written, not the points themselves.
            return new JsonObject
            {
                ["kind"] = w.Kind.ToString().ToLowerInvariant(), ["period"] = w.Period,
                ["periodVerified"] = w.PeriodVerified, ["slopePerBar"] = w.SlopePerBar, ["points"] = w.Points.Count
            };
        });

        r.Register(new CommandInfo("wand.modelStatus",
            "Magic Wand AI Models",
            "The folder of personal AI models for Magic Wand, the mode and each model found there: kind (groove or lead), version, "
            + "training date, parameters or the load error.",
            [], "{ folder, mode, quantizeToKey, loaded, models: [{ kind, file, loaded, version, trainedAt, parameters, error }] }", false),
            _ => ModelStatusJson());

        r.Register(new CommandInfo("clip.analyzeMotif", "Analyze Clip Motif",
            "What Magic Wand hears before a range: motif kind, grid, swing, period, key and register.",
            [TrackIdParam, ClipIdParam,
             Param("start", CommandParamType.Number, "Range start in clip beats; notes before it are analyzed.", true),
             Param("end", CommandParamType.Number, "Range end; default start + 4.", false)],
            "{ kind, strategy, grid, period, … }", false), a =>
        {
            // End defaults to four beats after start, so start 8 gives end 12.
            double start = a.Number("start"), end = a.Number("end", start + 4);
            // The preview always uses seed 1, strength 0.5 and algorithm mode, and only Item1 of
            // its tuple is kept. The analysis therefore never depends on a seed or mode, which
            // this command does not accept.
            MotifAnalysis analysis = s.PreviewMagicWand(a.Id("trackId"), a.Id("clipId"), start, end, 1, 0.5, WandAiMode.Algorithm).Item1;
            return MotifJson(analysis);
        });
    }
}
