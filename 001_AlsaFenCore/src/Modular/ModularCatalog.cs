using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Engine;

namespace AlsaFen.Core.Modular;

/// <summary>
/// The module types the Modular devices offer, read once from the engine's native descriptors
/// (<see cref="AudioEngine.ModularCatalog"/>), plus the factory patches and the vocoder band routings.
/// </summary>
/// <remarks>
/// The descriptors are a JSON array (or an object holding it under <c>modules</c>); each entry:
/// <c>{ type, name, category, inputs: [..], outputs: [..], signals?: ["audio"|"control"|"gate", ..],
/// params: [{ id, name, min, max, default, unit?, labels?, log?, minLabel? }], hint? }</c>.
/// </remarks>
public static class ModularCatalog
{
    /// <summary>A ready-made patch for the Modular instrument or, when <see cref="Effect"/>, for Modular FX.</summary>
    public sealed record FactoryPatch(string Name, bool Effect, ModularPatch Patch);

    private sealed record Entry(ModularModuleSpec Spec, IReadOnlyList<ModularSignal> Signals);

    private static readonly Lazy<(IReadOnlyList<ModularModuleSpec> Modules, Dictionary<string, Entry> ByType)> Catalog =
        new(() => Load(AudioEngine.ModularCatalog()));

    private static readonly Lazy<IReadOnlyList<FactoryPatch>> Factory = new(BuildFactory);

    /// <summary>Every module type, in the engine's order.</summary>
    public static IReadOnlyList<ModularModuleSpec> Modules => Catalog.Value.Modules;

    /// <summary>The factory patches: instrument patches first, then effect patches.</summary>
    public static IReadOnlyList<FactoryPatch> Patches => Factory.Value;

    /// <summary>The names of the vocoder band routings <see cref="VocoderRouting"/> knows.</summary>
    public static IReadOnlyList<string> VocoderRoutings { get; } = ["Normal", "Inverted", "Shift Up", "Shift Down", "Random"];

    /// <summary>Whether a device type is one of the Modular devices (instrument or effect).</summary>
    public static bool IsModular(string? type) => type is "modular" or "modularfx";

    /// <summary>The descriptor of a module type, or null when the engine has no such module.</summary>
    public static ModularModuleSpec? Find(string type) =>
        Catalog.Value.ByType.TryGetValue(type, out var entry) ? entry.Spec : null;

    /// <summary>What an output of a module type carries; unknown types and ports count as audio.</summary>
    public static ModularSignal Signal(string type, int output) =>
        Catalog.Value.ByType.TryGetValue(type, out var entry) && output >= 0 && output < entry.Signals.Count
            ? entry.Signals[output] : ModularSignal.Audio;

    /// <summary>The palette heading of a module category.</summary>
    public static string CategoryName(ModularCategory category) => category switch
    {
        ModularCategory.InputOutput => "Input / Output",
        ModularCategory.Source => "Sources",
        ModularCategory.Filter => "Filters",
        ModularCategory.Modulation => "Modulation",
        ModularCategory.Utility => "Utilities",
        _ => "Effects",
    };

    /// <summary>
    /// The patch a new Modular device starts with: a playable voice, or a straight pass-through for the effect;
    /// empty when the engine offers none of the modules it needs.
    /// </summary>
    public static ModularPatch DefaultPatch(string type) => type == "modularfx"
        ? Known("audioin", "out") ? ModularPatch.Parse("m 1 audioin 40 160\nm 2 out 240 160 level=1\nc 1 0 2 0 1\n") : ModularPatch.Empty
        : Known("osc", "adsr", "vca", "out") ? ModularPatch.Parse(
            "m 1 osc 40 160 wave=2 level=0.6\nm 2 adsr 40 280\nm 3 vca 240 160\nm 4 out 440 160 level=0.8\n" +
            "c 1 0 3 0 1\nc 2 0 3 1 1\nc 3 0 4 0 1\n") : ModularPatch.Empty;

    private static bool Known(params string[] types) => types.All(t => Find(t) is not null);

    /// <summary>
    /// The band routing values (one per <c>route</c> parameter of the vocoder) for a named routing: each analysis
    /// band drives the synthesis band it names. <paramref name="seed"/> only matters to "Random".
    /// </summary>
    public static double[] VocoderRouting(string preset, int? seed = null)
    {
        var routes = Find("vocoder")?.Params.Where(p => p.Id.StartsWith("route", StringComparison.Ordinal)).ToList() ?? [];
        var bands = routes.Count > 0 ? routes.Count : 16;
        var first = routes.Count > 0 ? routes[0].Min : 0;
        int[] target = preset switch
        {
            "Normal" => [.. Enumerable.Range(0, bands)],
            "Inverted" => [.. Enumerable.Range(0, bands).Select(i => bands - 1 - i)],
            "Shift Up" => [.. Enumerable.Range(0, bands).Select(i => Math.Min(i + 1, bands - 1))],
            "Shift Down" => [.. Enumerable.Range(0, bands).Select(i => Math.Max(i - 1, 0))],
            "Random" => Shuffled(bands, seed is { } s ? new Random(s) : Random.Shared),
            _ => throw new ArgumentException($"Unknown vocoder routing {preset}."),
        };
        return [.. target.Select(t => first + t)];
    }

    private static int[] Shuffled(int count, Random random)
    {
        var order = Enumerable.Range(0, count).ToArray();
        random.Shuffle(order);
        return order;
    }

    private static (IReadOnlyList<ModularModuleSpec>, Dictionary<string, Entry>) Load(string json)
    {
        var root = JsonNode.Parse(json);
        var array = root as JsonArray ?? root?["modules"] as JsonArray
            ?? throw new FormatException("The engine's modular catalog is not a list of modules.");
        var modules = new List<ModularModuleSpec>();
        var byType = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (var node in array)
        {
            if (node is not JsonObject o || Text(o, "type") is not { Length: > 0 } type) continue;
            var outputs = Strings(o["outputs"]);
            var spec = new ModularModuleSpec(
                type,
                Text(o, "name") ?? type,
                ParseCategory(Text(o, "category")),
                Strings(o["inputs"]),
                outputs,
                (o["params"] as JsonArray ?? []).OfType<JsonObject>().Select(ParseParam).ToList(),
                Text(o, "hint") ?? "");
            var signals = Strings(o["signals"]).Select(ParseSignal).ToList();
            modules.Add(spec);
            byType[type] = new Entry(spec, signals);
        }

        return (modules, byType);
    }

    private static ModularParamSpec ParseParam(JsonObject p)
    {
        var id = Text(p, "id") ?? throw new FormatException("A modular parameter has no id.");
        var min = Number(p, "min") ?? 0;
        var max = Number(p, "max") ?? 1;
        return new ModularParamSpec(id, Text(p, "name") ?? id, min, max, Number(p, "default") ?? min,
            Text(p, "unit") ?? "",
            p["labels"] is JsonArray ? Strings(p["labels"]) : null,
            p["log"] is JsonValue log && log.TryGetValue<bool>(out var isLog) && isLog,
            Text(p, "minLabel"));
    }

    private static ModularCategory ParseCategory(string? text) =>
        Enum.TryParse<ModularCategory>(text?.Replace("_", "").Replace("/", "").Replace(" ", ""), true, out var category)
            ? category : ModularCategory.Utility;

    private static ModularSignal ParseSignal(string text) =>
        Enum.TryParse<ModularSignal>(text, true, out var signal) ? signal : ModularSignal.Audio;

    private static string? Text(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static double? Number(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>() : null;

    private static IReadOnlyList<string> Strings(JsonNode? node) =>
        (node as JsonArray ?? []).Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .OfType<string>().ToList();

    /// <summary>
    /// Instrument patches come from the patch designer, one per category at fixed seeds, so they stay the same
    /// from run to run; effect patches are plain chains from the audio input to the output.
    /// </summary>
    private static IReadOnlyList<FactoryPatch> BuildFactory()
    {
        var patches = new List<FactoryPatch>();
        foreach (var category in Enum.GetValues<ModularPatchCategory>())
        {
            for (var seed = 1; seed <= 3; seed++)
            {
                GeneratedModularPatch generated;
                // A design that needs a module the engine does not offer is left out of the list.
                try { generated = ModularGenerator.Generate(category, seed); }
                catch (Exception ex) when (ex is FormatException or ArgumentException) { continue; }
                if (patches.Any(p => p.Name == generated.Name)) continue;
                patches.Add(new FactoryPatch(generated.Name, false, generated.Patch));
            }
        }

        Effect("Through", "audioin 40 160");
        Effect("Echo", "delay 240 160 time=375 feedback=0.4 mix=0.3");
        Effect("Chorus", "chorus 240 160 rate=0.5 depth=3 mix=0.4");
        Effect("Room", "reverb 240 160 size=0.5 damping=0.5 mix=0.25");
        return patches;

        // An effect patch: audio input → one module → output; left out when the engine lacks a module or port.
        void Effect(string name, string module)
        {
            var text = module.StartsWith("audioin ", StringComparison.Ordinal)
                ? "m 1 audioin 40 160\nm 2 out 240 160 level=1\nc 1 0 2 0 1\n"
                : $"m 1 audioin 40 160\nm 2 {module}\nm 3 out 440 160 level=1\nc 1 0 2 0 1\nc 2 0 3 0 1\n";
            try { patches.Add(new FactoryPatch(name, true, ModularPatch.Parse(text))); }
            catch (Exception ex) when (ex is FormatException or ArgumentException) { }
        }
    }
}
