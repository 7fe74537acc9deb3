/*
 * Registers the Auto-Arrange commands with the command registry and binds them to the session.
 * Most of the commands read their arguments through AutoArrangeOptionsOf and one shared parameter
 * list. The preview and the full arrange both call into DawSession and serialize the result with
 * PlanJson, so they return the same shape. The preset commands wrap the session's preset store,
 * and the energy command maps section energies straight to JSON.
 */
namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Each handler closes over the session, so every command acts on that one DawSession instance
    /// for as long as the registry holds it.
    /// </summary>
    private static void RegisterAutoArrange(CommandRegistry r, DawSession s)
    {
        // None of these parameters is required. The list is reused whole by the plan, arrange and
        // save-preset commands, so a preview, the applied arrangement and a saved preset are all
        // built from the same options for the same arguments.
        var spec = new[]
        {
            Param("structureId", CommandParamType.String, "Song structure id (structure.list); default factory:psytrance.", false),
            Param("targetBars", CommandParamType.Number, "Target length in bars (drops keep the source length).", false),
            Param("targetMinutes", CommandParamType.Number, "Target length in minutes at the project tempo (instead of targetBars).", false),
            Param("from", CommandParamType.Number, "Source range start, beats (with to); default: time selection, loop or all clips.", false),
            Param("to", CommandParamType.Number, "Source range end, beats.", false),
            Param("sceneId", CommandParamType.Integer, "Take the peak section from this Session scene instead: its clips laid out from bar 1 to the longest one, shorter ones looping.", false),
            Param("progressive", CommandParamType.Boolean, "Layers enter one by one in the intro and leave in the outro (default true).", false),
            Param("genre", CommandParamType.String, "Layer matrix preset: auto (the structure's genre), psytrance, techno, house, trance, bass (DnB, Dubstep), song (Pop, Hip-Hop) or ambient.", false),
            Param("matrix", CommandParamType.Json, "Own layer matrix: { trackId: [plays per section] }.", false),
            Param("buildUps", CommandParamType.Boolean, "Filter build-ups into every drop: low cut rising on rhythmic layers, high cut opening on melodic ones, up to 16 bars (default true).", false),
            Param("variation", CommandParamType.Number, "Magic Wand strength 0..1 for the second half of MIDI clips in the drops after the first (default 0.4; 0 — none).", false),
            Param("sends", CommandParamType.Boolean, "With buildUps: the reverb send of the melodic layers swells to −8 dB into every drop (first return with a reverb; default true).", false),
            Param("fills", CommandParamType.Boolean, "Drum fills in the last bar before every section change: MIDI by the Magic Wand at strength 0.8, audio by a stuttered eighth-note roll (default true).", false),
        };

        // Only builds the plan and serializes it. Unlike arrangement.autoArrange it is not marked
        // Undoable.
        r.Register(new CommandInfo(
            "arrangement.autoArrangePlan", "Auto-Arrange Plan",
            "Preview Auto-Arrange: sections scaled to the target length and the layer matrix by track roles; nothing changes.",
            spec,
            "{ structureId, structureName, genre, sourceFrom, sourceTo, totalBeats, beatsPerBar, " +
            "dropped: [{ trackId, trackName, clips }], warnings, " +
            "sections: [{ name, kind, start, length, energy }], " +
            "layers: [{ trackId, trackName, role, source, plays, enter, exit }] }"),
            a => PlanJson(s.AutoArrangePlan(AutoArrangeOptionsOf(a))));

        // The spread copies the shared list and appends "transitions". The with expression copies
        // the parsed options and sets Transitions, which is false when the argument is absent. The
        // command is Undoable and returns the same JSON shape as the plan preview.
        r.Register(new CommandInfo(
            "arrangement.autoArrange", "Auto-Arrange",
            "Build the whole track from the peak section: section markers, copies of the source clips and automation where each role plays (drops as is), loop on the result; one Undo.",
            [.. spec, Param("transitions", CommandParamType.Boolean, "Add a riser and an impact to every drop (default false).", false)],
            "{ structureId, structureName, genre, sourceFrom, sourceTo, totalBeats, beatsPerBar, " +
            "dropped: [{ trackId, trackName, clips }], warnings, " +
            "sections: [{ name, kind, start, length, energy }], " +
            "layers: [{ trackId, trackName, role, source, plays, enter, exit }] }", Undoable: true),
            a => PlanJson(s.AutoArrange(AutoArrangeOptionsOf(a) with { Transitions = a.Boolean("transitions", false) })));

        // Each preset is cast to JsonNode so that the JsonArray constructor receives a JsonNode
        // array. The command takes no parameters.
        r.Register(new CommandInfo(
            "arrangement.presets", "List Matrix Presets",
            "Your saved Auto-Arrange layer matrices (user:<name>) with their base genre and the roles per section kind.",
            [],
            "[{ id, name, base, plays: { kind: [roles] } }]"),
            _ => new System.Text.Json.Nodes.JsonArray(s.ArrangePresetStore.All().Select(p => (System.Text.Json.Nodes.JsonNode)PresetJson(p)).ToArray()));

        // "name" is placed before the shared parameters and is the only required one. The preset
        // is saved from the same options a plan would use. AllowInScripts is false, and the
        // command is not Undoable.
        r.Register(new CommandInfo(
            "arrangement.savePreset", "Save Matrix Preset",
            "Save the layer matrix of the plan (with the given rows) as your own preset; the same name replaces it.",
            [Param("name", CommandParamType.String, "Preset name.", required: true), .. spec],
            "{ id, name, base, plays }", Undoable: false) { AllowInScripts = false },
            a => PresetJson(s.SaveArrangePreset(a.String("name"), AutoArrangeOptionsOf(a))));

        // The handler returns null, which matches the declared "null" result. Like saving, it is
        // kept out of scripts and is not Undoable.
        r.Register(new CommandInfo(
            "arrangement.deletePreset", "Delete Matrix Preset",
            "Delete one of your own matrix presets.",
            [Param("id", CommandParamType.String, "Preset id (user:<name>).", required: true)],
            "null", Undoable: false) { AllowInScripts = false },
            a => { s.ArrangePresetStore.Delete(a.String("id")); return null; });

        // Loudness defaults to false, so the samples are read only when the caller asks for them.
        r.Register(new CommandInfo(
            "arrangement.energy", "Section Energy",
            "Energy of each arrangement section, 0..1 relative to the densest one: role weights of the playing tracks by coverage and note density; with loudness also the loudness estimate (sample RMS, clip and track gain, MIDI velocity) relative to the loudest section.",
            [Param("loudness", CommandParamType.Boolean, "Also estimate the loudness (reads the samples once; default false).", false)],
            "[{ markerId, name, kind, start, length, energy, loudness, layers, target, targetSource }]"),
            a => new System.Text.Json.Nodes.JsonArray(s.SectionEnergy(a.Boolean("loudness", false))
                .Select(e => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
                {
                    // The kind enum is lowercased, and energy is rounded to three places, so
                    // 0.45678 becomes 0.457. A negative Loudness is written as JSON null rather
                    // than as a number. The target is null whenever HasTarget is false, and the
                    // target source enum is lowercased as well.
                    ["markerId"] = e.MarkerId, ["name"] = e.Name, ["kind"] = e.Kind.ToString().ToLowerInvariant(),
                    ["start"] = e.Start, ["length"] = e.Length, ["energy"] = System.Math.Round(e.Energy, 3),
                    ["loudness"] = e.Loudness < 0 ? null : System.Math.Round(e.Loudness, 3),
                    ["layers"] = e.Layers,
                    ["target"] = e.HasTarget ? System.Math.Round(e.Target, 3) : null,
                    ["targetSource"] = e.TargetSource.ToString().ToLowerInvariant()
                }).ToArray()));
    }
}
