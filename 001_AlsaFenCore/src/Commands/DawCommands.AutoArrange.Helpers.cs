using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>The Auto-Arrange options the shared parameter list describes.</summary>
    private static AutoArrangeOptions ArrangeFrom(CommandArgs a)
    {
        IReadOnlyDictionary<ulong, IReadOnlyList<bool>>? matrix = null;
        if (a.Json("matrix") is { } node)
        {
            if (node is not JsonObject rows) throw new ArgumentException("matrix is { trackId: [plays per section] }.");
            var parsed = new Dictionary<ulong, IReadOnlyList<bool>>();
            foreach (var (key, value) in rows)
            {
                if (!ulong.TryParse(key, out var trackId)) throw new ArgumentException($"matrix: '{key}' is not a track id.");
                if (value is not JsonArray plays) throw new ArgumentException($"matrix: track {key} needs an array of true/false.");
                parsed[trackId] = [.. plays.Select(p => p is JsonValue v && v.TryGetValue(out bool on) ? on : throw new ArgumentException($"matrix: track {key} needs true/false per section."))];
            }
            matrix = parsed;
        }
        var options = new AutoArrangeOptions
        {
            StructureId = a.Has("structureId") ? a.String("structureId") : null,
            TargetBars = a.OptionalNumber("targetBars"),
            TargetMinutes = a.OptionalNumber("targetMinutes"),
            From = a.OptionalNumber("from"),
            To = a.OptionalNumber("to"),
            SceneId = a.Has("sceneId") ? a.Id("sceneId") : null,
            Matrix = matrix,
        };
        if (a.Has("progressive")) options = options with { Progressive = a.Boolean("progressive") };
        if (a.Has("genre")) options = options with { Genre = a.String("genre") };
        if (a.Has("buildUps")) options = options with { BuildUps = a.Boolean("buildUps") };
        if (a.Has("variation")) options = options with { Variation = Math.Clamp(a.Number("variation"), 0, 1) };
        if (a.Has("sends")) options = options with { Sends = a.Boolean("sends") };
        if (a.Has("fills")) options = options with { Fills = a.Boolean("fills") };
        return options;
    }

    /// <summary>An Auto-Arrange plan (or the arrangement it built) as the commands answer it.</summary>
    private static JsonObject Plan(AutoArrangePlan plan) => new()
    {
        ["structureId"] = plan.StructureId,
        ["structureName"] = plan.StructureName,
        ["genre"] = AutoArranger.GenreName(plan.Genre),
        ["sourceFrom"] = plan.SourceFrom,
        ["sourceTo"] = plan.SourceTo,
        ["totalBeats"] = plan.TotalBeats,
        ["beatsPerBar"] = plan.BeatsPerBar,
        ["dropped"] = new JsonArray([.. plan.Dropped.Select(d => (JsonNode?)new JsonObject { ["trackId"] = d.TrackId, ["trackName"] = d.TrackName, ["clips"] = d.Clips })]),
        ["warnings"] = new JsonArray([.. plan.Warnings.Select(w => (JsonNode?)w)]),
        ["sections"] = new JsonArray([.. plan.Sections.Select((x, i) => (JsonNode?)new JsonObject
        {
            ["name"] = x.Name,
            ["kind"] = x.Kind.ToString().ToLowerInvariant(),
            ["start"] = x.Start,
            ["length"] = x.Length,
            ["energy"] = i < plan.Energy.Count ? Math.Round(plan.Energy[i], 2) : null,
        })]),
        ["layers"] = new JsonArray([.. plan.Layers.Select(l => (JsonNode?)new JsonObject
        {
            ["trackId"] = l.TrackId,
            ["trackName"] = l.TrackName,
            ["role"] = l.Role.ToString().ToLowerInvariant(),
            ["source"] = l.RoleSource.ToString().ToLowerInvariant(),
            ["plays"] = new JsonArray([.. l.Plays.Select(p => (JsonNode?)p)]),
            ["enter"] = new JsonArray([.. l.Enter.Select(e => (JsonNode?)e)]),
            ["exit"] = new JsonArray([.. l.Exit.Select(e => (JsonNode?)e)]),
        })]),
    };

    /// <summary>A saved layer-matrix preset: its id, name, base genre and the roles per section kind.</summary>
    private static JsonObject ArrangePresetJson(ArrangePreset p) => new()
    {
        ["id"] = p.Id,
        ["name"] = p.Name,
        ["base"] = AutoArranger.GenreName(p.Base),
        ["plays"] = new JsonObject(p.Plays.Select(kv => KeyValuePair.Create(kv.Key.ToString().ToLowerInvariant(),
            (JsonNode?)new JsonArray([.. kv.Value.Select(r => (JsonNode?)r.ToString().ToLowerInvariant())])))),
    };
}
