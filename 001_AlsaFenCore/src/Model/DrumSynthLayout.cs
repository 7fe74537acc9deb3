namespace AlsaFen.Core.Model;

/// <summary>
/// The drum synth plugin's synthesis models and their named, ranged controls.
/// Every model offers the same transparent set — tune, decay, colour, amount, volume — plus
/// the velocity stack. A model's controls are dynamic device parameters:
/// <see cref="DeviceParam.DynamicOf(string, double, double, double)"/> carries each one's range,
/// so the engine's shared parameter layer moves them like automation, envelopes and the rest.
/// Which controls are audible per model — the per-model 〈Char〉 panel — is a UI concern layered
/// on this layout. Everything is pure data, independent of the UI.
/// </summary>
public static class DrumSynthLayout
{
    /// <summary>
    /// Device type key the drum synth is known by; renaming it separates stored racks from this
    /// layout.
    /// </summary>
    public const string Type = "drumsynth";

    /// <summary>
    /// Each pad's model selector: first visible parameter, after kit's nine. A separate
    /// parameter per pad — the kit's exclusive-list primitive cannot restart a
    /// recompile per pad, so a selector that recompiles live is its own parameter each.
    /// </summary>
    public const int PadModelOffset = 1;

    /// <summary>
    /// The fresh rack's model per pad: Round Kick, in <see cref="Models"/> order. A UI
    /// concern only (the default patch) — stored racks carrying no model parameters keep
    /// the compiled-in default in the plugin.
    /// </summary>
    public const int DefaultModelOfRack = 0;

    // --- the models ---------------------------------------------------------

    private static List<DrumSynthModel> Build(
        params (DrumKind Kind, (string Name, string Character, double Noise, double Tone)[] Models)[] groups)
    {
        // Each model's id is its position in the flat list, so the selector value indexes Models
        // directly; reordering groups or entries renumbers every stored selector value.
        var result = new List<DrumSynthModel>();
        // Kinds come in the order passed here, not enum order, so Kinds and Models agree only
        // while both list kinds the same way.
        foreach (var (kind, models) in groups)
            foreach (var (name, character, noise, tone) in models)
                result.Add(new DrumSynthModel(result.Count, name, kind, character, noise, tone));
        // Groups are appended in argument order, which keeps each kind's models in one contiguous
        // block.
        return result;
    }

    /// <summary>The models, in the selector's fixed order: one contiguous block per kind.</summary>
    public static IReadOnlyList<DrumSynthModel> Models { get; } = Build(
        (DrumKind.Kick, new (string, string, double, double)[]
        {
            ("Round Kick", "Click", 0.25, 0.3), ("Hard Kick", "Click", 0.35, 0.4),
            ("Long Kick", "Sweep", 0.4, 0.3), ("Dirt Kick", "Drive", 0.35, 0.5),
            ("Tone Kick", "Mod", 0.3, 0.3),
        }),
        (DrumKind.Snare, new (string, string, double, double)[]
        {
            ("Body Snare", "Snap", 0.55, 0.4), ("Bright Snare", "Snap", 0.6, 0.5),
            ("Deep Snare", "Snap", 0.45, 0.35), ("Noise Snare", "Tone", 0.4, 0.5),
        }),
        (DrumKind.Rim, new (string, string, double, double)[]
        {
            ("Rim Shot", "Ring", 0.25, 0.6), ("Side Stick", "Wood", 0.4, 0.5),
            ("Clave", "Hollow", 0.25, 0.3),
        }),
        (DrumKind.Hat, new (string, string, double, double)[]
        {
            ("Metal Closed", "Metal", 0.6, 0.5), ("Metal Open", "Metal", 0.6, 0.5),
            ("Air Closed", "Metal", 0.25, 0.5), ("Air Open", "Metal", 0.25, 0.5),
            ("Tone Hat", "Ratio", 0.4, 0.5),
        }),
        (DrumKind.Clap, new (string, string, double, double)[]
        {
            ("Hand Clap", "Spread", 0.4, 0.4), ("Big Clap", "Room", 0.5, 0.35),
            ("Finger Snap", "Snap", 0.5, 0.5),
        }),
        (DrumKind.Tom, new (string, string, double, double)[]
        {
            ("Low Tom", "Bend", 0.4, 0.3), ("Mid Tom", "Bend", 0.4, 0.3),
            ("High Tom", "Bend", 0.4, 0.3), ("Skin Tom", "Skin", 0.4, 0.4),
        }),
        (DrumKind.Perc, new (string, string, double, double)[]
        {
            ("Conga", "Slap", 0.3, 0.4), ("Bongo", "Slap", 0.3, 0.4),
            ("Wood Block", "Hollow", 0.25, 0.4), ("Shaker", "Rattle", 0.5, 0.5),
        }),
        (DrumKind.Cymbal, new (string, string, double, double)[]
        {
            ("Crash", "Shimmer", 0.5, 0.5), ("Ride", "Bell", 0.5, 0.5),
            ("Trash", "Trash", 0.5, 0.4),
        }),
        (DrumKind.Bell, new (string, string, double, double)[]
        {
            ("Cow Bell", "Detune", 0.45, 0.45), ("Agogo", "Detune", 0.3, 0.4),
            ("Triangle", "Mute", 0.0, 0.5), ("Tine", "Mod", 0.35, 0.4),
        }));

    /// <summary>Every kind, in the fixed kind order — the nav's rows.</summary>
    public static DrumKind[] Kinds { get; } = Enum.GetValues<DrumKind>();

    /// <summary>A kind's display name: the plural for percussion, the word itself otherwise.</summary>
    public static string KindName(DrumKind kind) => kind == DrumKind.Perc ? "Percussion" : kind.ToString();

    /// <summary>One kind's models in fixed order.</summary>
    public static IEnumerable<DrumSynthModel> Of(DrumKind kind) => Models.Where(m => m.Kind == kind);

    /// <summary>A kind's default model — its first.</summary>
    public static DrumSynthModel First(DrumKind kind) => Of(kind).First();

    /// <summary>A selector value's model, clamped into range.</summary>
    public static DrumSynthModel Model(double value) =>
        Models[Math.Clamp((int)Math.Round(value), 0, Models.Count - 1)];

    /// <summary>The model named by its name, ignoring case (adopting presets that name one), or null.</summary>
    public static DrumSynthModel? Find(string name) =>
        Models.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

    // --- the kit integration -------------------------------------------------

    /// <summary>One pad's parameter-name prefix: every pad parameter already
    /// carries the runtime's <c>p{pad+1}_</c> prefix, and the drum synth's
    /// names extend it — <c>p1_sy_model</c>, <c>p1_sy_transpose</c>…</summary>
    public static string PadPrefix(int pad) => $"p{pad + 1}_sy_";

    /// <summary>One pad's model selector's parameter name.</summary>
    public static string PadModelParam(int pad) => PadPrefix(pad) + "model";

    /// <summary>One pad's model read through a value lookup (1-based selector value) — null
    /// while unset, on the empty pad's zero.</summary>
    public static DrumSynthModel? PadModel(Func<string, double?> param, int pad) =>
        param(PadModelParam(pad)) is >= 1 and var v ? Model(v - 1) : null;

    /// <summary>A kind's playhead span in seconds at a given decay: the kind's base
    /// tail, scaled exponentially by the decay control around its 0.3 default.
    /// </summary>
    public static double ViewSeconds(DrumKind kind, double decay) => (kind switch
    {
        DrumKind.Kick => .3, DrumKind.Snare => .3, DrumKind.Rim => .1, DrumKind.Hat => .25,
        DrumKind.Clap => .35, DrumKind.Tom => .45, DrumKind.Perc => .25, DrumKind.Cymbal => 2.0,
        _ => .6,
    }) * Math.Pow(2, 2.4 * (decay - 0.3));

    /// <summary>One model's control ids in display order. <c>drumsynth_layout_test</c> opens
    /// the device and reads every id, and the instrument splits its ids by this exact
    /// list — so a mismatch fails the expansion loudly.</summary>
    public static readonly string[] ParamIds =
        ["model", "transpose", "decay", "color", "amount", "volume",
         "velvol_on", "velvol", "veltim_on", "veltim"];
}
