/*
 * Presets are assembled as ordered (key, value) lists in which defaults or baselines come first
 * and the preset's own values follow. Builder.Add copies each list into a dictionary, so a later
 * pair overwrites an earlier one with the same key. A Scope binds a Builder to one device type and
 * forwards every Add to Builder.Add. Builder.Add derives an id from that type and the slugged
 * name, rejects a repeat within the type, and appends an immutable DevicePreset to Map. The tempo
 * and patch variants also attach a beats table or a patch string.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// Prefixes each of eight keys with the operator character. For example, Operator('a', 1, .8,
    /// .3, .5, .2) yields a_coarse=1, a_fine=0, a_level=.8, a_attack=.002, a_decay=.3,
    /// a_sustain=.5, a_release=.2 and a_vel=.4.
    /// </summary>
    internal static (string, double)[] Operator(char op, double coarse, double level, double decay,
        double sustain, double release, double fine = 0, double attack = .002, double velocity = .4)
        => [($"{op}_coarse", coarse), ($"{op}_fine", fine), ($"{op}_level", level), ($"{op}_attack", attack),
            ($"{op}_decay", decay), ($"{op}_sustain", sustain), ($"{op}_release", release), ($"{op}_vel", velocity)];

    /// <summary>
    /// The ten baseline entries come first, so a value passed in for a shared key, such as
    /// ("width", 0), replaces the baseline width of 1.
    /// </summary>
    private static void AddUtility(Scope scope, string category, string name, (string, double)[] values)
        => scope.Add(category, name, new[] {
            ("phase", 0d), ("delay", 0d), ("channels", 0d), ("invert_l", 0d), ("invert_r", 0d),
            ("width", 1d), ("balance", 0d), ("align", 0d), ("align_band", 250d), ("output", 0d) }
            .Concat(values).ToArray());

    /// <summary>
    /// Mode and key are always 0 and reference is always 440. The preserve flag is stored as 1 or
    /// 0.
    /// </summary>
    private static void AddStretch(Scope scope, string category, string name, double speed, double humanize,
        double amount, double flex, double transpose = 0, double formant = 0, bool preserve = true,
        double mix = 1)
        => scope.Add(category, name,
            ("mode", 0d), ("key", 0d), ("speed", speed), ("humanize", humanize), ("amount", amount),
            ("flex", flex), ("transpose", transpose), ("formant", formant),
            ("preserve", preserve ? 1 : 0d), ("mix", mix), ("reference", 440d));

    /// <summary>
    /// The silent table goes first, so any key that values also sets takes the value from values.
    /// </summary>
    private static void AddRiser(Scope riser, (string, double)[] silent, string category, string name,
        (string, double)[] values)
        => riser.Add(category, name,
            [.. silent, .. values]);

    // Each preset carries a scene per slot A/B/C/D over the shared globals.
    private static void AddStrata(Scope strata, string category, string name, StrataScene a, StrataScene bScene,
        StrataScene c, StrataScene d, (string, double)[] globals)
    {
        // Globals are written first and the scenes for slots a, b, c and d after them, so a scene
        // key equal to a global key overrides it. Among the scenes, a later slot overwrites an
        // earlier one on the same key.
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (k, v) in globals) values[k] = v;
        foreach (var (slot, scene) in new[] { ("a", a), ("b", bScene), ("c", c), ("d", d) })
            foreach (var (k, v) in scene.Values(slot)) values[k] = v;
        strata.Add(category, name, values);
    }

    /// <summary>
    /// Decay is fixed at 3 and sustain at .9, and the extra pairs are appended after them. Once the
    /// list passes through Builder.Add, a "decay" given in more replaces the 3.
    /// </summary>
    internal static (string, double)[] Envelope(double attack, double release,
        params (string, double)[] more)
        => [("attack", attack), ("decay", 3d), ("sustain", .9), ("release", release), .. more];

    /// <summary>
    /// The booleans become 1 or 0, the integer model is widened to double, and output is always 0.
    /// </summary>
    private static void AddCompressor(Scope scope, string category, string name, int model, double threshold,
        double ratio, double attack, double release, bool auto, double drive, double makeup,
        double mix = 1, bool all = false, double hpf = 20)
        => scope.Add(category, name,
            ("model", model), ("threshold", threshold), ("ratio", ratio), ("attack", attack),
            ("release", release), ("auto_release", auto ? 1 : 0d), ("drive", drive),
            ("makeup", makeup), ("mix", mix), ("all_buttons", all ? 1 : 0d),
            ("sc_hpf", hpf), ("output", 0d));

    // Each body's curves extend a neutral baseline: only what names its sound
    // moves off the rail.
    private static void AddTube(Scope tube, (string, double)[] flat, string category, string name,
        (string, double)[] values)
        => tube.Add(category, name, [.. flat, .. values]);

    /// <summary>
    /// The zero table is placed first, so each preset's own values replace its entries on shared
    /// keys.
    /// </summary>
    private static void AddAir(Scope air, (string, double)[] zero, string category, string name,
        (string, double)[] values)
        => air.Add(category, name, [.. zero, .. values]);

    // -- Volume Shaper presets --------------------------------------------

    internal static (string, double)[] ShaperShape(int lane, string shape)
        => VolumeShaperLayout.Write(lane, VolumeShaperLayout.Shape(shape).Points).ToArray();

    /// <summary>
    /// vol_mode=1 is appended after the step values, so it overrides any vol_mode the step writer
    /// emits.
    /// </summary>
    internal static (string, double)[] ShaperSteps(string pattern)
    {
        var values = new List<(string, double)>();
        values.AddRange(VolumeShaperLayout.WriteSteps(VolumeShaperLayout.StepPattern(pattern)));
        values.Add(("vol_mode", 1));
        return values.ToArray();
    }

    internal static (string, double)[] ShaperPoints(int lane, params ShaperPoint[] points)
        => VolumeShaperLayout.Write(lane, points).ToArray();

    /// <summary>
    /// The parts are flattened in the order given, so a later part wins on any key it shares with
    /// an earlier part.
    /// </summary>
    private static void AddShaper(Scope shaper, string category, string name, (string, double)[][] parts)
        => shaper.Add(category, name, parts.SelectMany(p => p).ToArray());

    /// <summary>
    /// Returns its arguments unchanged, which lets a table be written with params syntax.
    /// </summary>
    internal static (string, double)[] Values(params (string, double)[] values) => values;

    // -- Assembly ---------------------------------------------------------

    private sealed class Builder
    {
        /// <summary>
        /// Every preset added through the returned Scope is filed under this type.
        /// </summary>
        public Scope Device(string type) => new(this, type);

        public void Add(string type, string category, string name,
            IEnumerable<KeyValuePair<string, double>> values, string? patch = null,
            IEnumerable<KeyValuePair<string, double>>? beats = null)
        {
            // A type's list is created the first time that type is added.
            if (!Map.TryGetValue(type, out var list)) Map[type] = list = [];
            // The id depends only on the type and the slug. Two names that slug to the same text
            // under one type therefore collide and throw below.
            var id = $"factory:{type}/{DevicePresetRules.Slug(name)}";
            if (list.Any(p => p.Id == id))
                throw new InvalidOperationException($"Duplicate factory preset {id}.");
            // Duplicate keys resolve to the last occurrence, which is what gives appended values
            // priority over defaults.
            var dict = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var (k, v) in values) dict[k] = v;
            // When beats is null, Beats is set to the empty dictionary rather than left null.
            list.Add(new DevicePreset(id, type, name, category, dict.ToImmutableDictionary())
            {
                Patch = patch,
                Beats = beats?.ToImmutableDictionary(StringComparer.Ordinal) ?? ImmutableDictionary<string, double>.Empty
            });
        }

        /// <summary>
        /// Presets are grouped by exact, case-sensitive type string, and each list keeps its
        /// insertion order.
        /// </summary>
        public readonly Dictionary<string, List<DevicePreset>> Map = new(StringComparer.Ordinal);
    }

    private readonly struct Scope(Builder builder, string type)
    {
        /// <summary>
        /// Converts the tuples to key-value pairs with no beats and no patch.
        /// </summary>
        public void Add(string category, string name, params (string, double)[] values)
            => builder.Add(type, category, name, values.Select(v => KeyValuePair.Create(v.Item1, v.Item2)));

        public void Add(string category, string name, IReadOnlyDictionary<string, double> values)
            => builder.Add(type, category, name, values);

        /// <summary>A shared default table, then the preset's own values, which win on a shared key.</summary>
        public void AddOnDefaults(string category, string name, (string, double)[] defaults, params (string, double)[] values)
            => Add(category, name, [.. defaults, .. values]);

        /// <summary>
        /// Beats are stored apart from the preset's values and do not override them.
        /// </summary>
        public void AddTempo(string category, string name,
            (string, double)[] beats, params (string, double)[] values)
            => builder.Add(type, category, name, values.Select(v => KeyValuePair.Create(v.Item1, v.Item2)),
                beats: beats.Select(b => KeyValuePair.Create(b.Item1, b.Item2)));

        /// <summary>
        /// Stores the patch string alongside the values.
        /// </summary>
        public void AddWithPatch(string category, string name, string patch,
            params (string, double)[] values)
            => builder.Add(type, category, name, values.Select(v => KeyValuePair.Create(v.Item1, v.Item2)), patch);
    }

    /// <summary>
    /// Level, Pan and Tune default to 0 when they are omitted.
    /// </summary>
    private readonly record struct KitPad(int Pad, string Model, double Decay, double Color,
        double Amount, double Level = 0, double Pan = 0, int Tune = 0);

    private sealed partial record StrataScene(double Partials = 0.7, double Cloud = 0, double Res = 0,
        double Unison = 0.2, double Bright = 0, double Stretch = 0, double Inharm = 0, double Shape = 0,
        double Motion = 0.3, double Density = 12, double Size = 250, double Scatter = 0, double Ring = 0.5,
        double Detune = 12, double Cutoff = 5000, double Space = 0.4);
}
