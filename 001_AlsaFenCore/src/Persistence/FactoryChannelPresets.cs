/*
 * Builds a fixed catalogue of channel-strip presets once, when the type is initialised. Build
 * walks Roles: Hi-Hat and FX get one preset each with key -1, and every other role gets twelve,
 * one per key index, so 5 × 12 + 2 = 62 presets in all. For each preset, Values supplies the
 * parameter map, scaled by the key's fundamental where the role uses it, and Beats supplies
 * release times in beats; Make turns these into an id and a display name. Each Preset splits its
 * Params into a pre-fader override map (Pre) and a post-fader map that StripAt resolves at a given
 * tempo.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using AlsaFen.Core.Music;

namespace AlsaFen.Core.Persistence;

/// <summary>The "Channel Strip" factory presets: one per role, with a fundamental-keyed set across the
/// twelve pitch classes for the keyed roles. Only the values listed here are stored; everything else
/// falls back to the module descriptor defaults.</summary>
public static class FactoryChannelPresets
{
    /// <summary>
    /// Params holds both pre- and post-fader ids, and Pre is computed from it once, at
    /// construction. Because that computation reads the static PreIds set, PreIds must be declared
    /// above All, which builds every preset; otherwise PreIds would still be null when the first
    /// preset is created.
    /// </summary>
    public sealed record Preset(string Id, string Role, int Key, string Name,
        ImmutableDictionary<string, double> Params, ImmutableDictionary<string, double> Beats)
    {
        /// <summary>This preset's pre-fader half as an override dictionary: its <see cref="PreIds"/> entries,
        /// on top of whatever the descriptor defaults are. Post-fader keys are left out.</summary>
        public ImmutableDictionary<string, double> Pre { get; } = Params.Where(p => PreIds.Contains(p.Key)).ToImmutableDictionary();

        /// <summary>The post-fader half at a tempo: <see cref="Beats"/> resolved to ms (clamped)
        /// merged over this preset's strip values.</summary>
        public ImmutableDictionary<string, double> StripAt(double bpm)
        {
            // This keeps only the ids outside PreIds; it is the complement of Pre.
            var b = Params.Where(p => !PreIds.Contains(p.Key)).ToImmutableDictionary().ToBuilder();
            // A Beats entry overwrites any Params entry with the same id, so the tempo-derived
            // value wins.
            foreach (var (id, beat) in Beats)
            {
                var ms = TempoKeyTables.FromBeats(beat, bpm, "ms");
                // The value is clamped to 10–1000 ms for lim_release and 10–2000 ms for every
                // other id, then rounded to whole milliseconds: a computed 2500 for comp_release
                // becomes 2000, and 5 becomes 10.
                b[id] = Math.Round(Math.Clamp(ms, 10, id == "lim_release" ? 1000 : 2000));
            }
            return b.ToImmutable();
        }
    }

    /// <summary>Hi-Hat and FX do not vary by key — one base preset each, not twelve.</summary>
    public static readonly string[] Roles = ["Kick", "Bass", "Snare/Clap", "Hi-Hat", "Lead", "Pad", "FX"];

    /// <summary>The parameter ids of the pre-fader modules (<c>Section="pre"</c>) on
    /// <see cref="ChannelStripLayout"/>.</summary>
    private static readonly HashSet<string> PreIds = ChannelStripLayout.Modules
        .Where(m => m.Section == "pre").SelectMany(m => m.Params).ToHashSet();

    /// <summary>
    /// This is built once, in the order of Roles and then key 0–11.
    /// </summary>
    public static IReadOnlyList<Preset> All { get; } = Build();

    /// <summary>
    /// This is a linear scan that returns null when no preset has the given id.
    /// </summary>
    public static Preset? Find(string id) => All.FirstOrDefault(p => p.Id == id);

    private static List<Preset> Build()
    {
        var presets = new List<Preset>();
        foreach (var role in Roles)
        {
            // These roles are passed a fundamental of 0, which is harmless because their Values
            // branches use no f0 term.
            if (role == "Hi-Hat" || role == "FX")
            {
                presets.Add(Make(role, -1, Values(role, 0)));
                continue;
            }
            // The key index 0–11 picks the fundamental here and, in Make, the key name from
            // TempoKeyTables.Keys.
            for (var key = 0; key < 12; key++)
                presets.Add(Make(role, key, Values(role, TempoKeyTables.Fundamental(key))));
        }
        return presets;
    }

    /// <summary>Per-role timings in beats of the project tempo; the ms value is resolved at the moment
    /// the preset is applied, so the same file follows the song's tempo.</summary>
    private static Dictionary<string, double> Beats(string role) => role switch
    {
        "Kick" or "Lead" => new() { ["comp_release"] = 0.5 },
        "Bass" or "Snare/Clap" => new() { ["comp_release"] = 0.25 },
        "Hi-Hat" => new() { ["comp_release"] = 0.125 },
        "Pad" => new() { ["comp_release"] = 2 },
        _ => new() { ["comp_release"] = 1, ["lim_release"] = 0.25 },
    };

    /// Values are in dB, Hz, ms or a plain unitless number.
    private static Dictionary<string, double> Values(string role, double f0)
    {
        // This rounds a frequency derived from the fundamental to two decimals.
        double E(double hz) => Math.Round(hz, 2);
        // The default arm serves FX and any role not listed. Kick and Bass floor their high-pass
        // at 20 Hz, so with f0 = 30 the Kick value would be round(18) = 18, raised to 20. For
        // Lead, the high-pass is round(f0 × 3.2) and eq2 sits at f0 × 16.
        return role switch
        {
            "Kick" => new()
            {
                ["hpf_on"] = 1, ["hpf_freq"] = Math.Max(20, Math.Round(f0 * 0.6)), ["hpf_slope"] = 1,
                ["eq_on"] = 1, ["eq1_on"] = 0, ["eq2_on"] = 1, ["eq2_freq"] = E(f0), ["eq2_gain"] = 2, ["eq2_q"] = 1.8,
                ["eq3_on"] = 1, ["eq3_freq"] = 220, ["eq3_gain"] = -3, ["eq3_q"] = 1.2,
                ["eq4_on"] = 1, ["eq4_freq"] = 3500, ["eq4_gain"] = 1.5, ["eq4_q"] = .71,
                ["comp_on"] = 1, ["comp_threshold"] = -10, ["comp_ratio"] = 4, ["comp_attack"] = 8,
            },
            "Bass" => new()
            {
                ["hpf_on"] = 1, ["hpf_freq"] = Math.Max(20, Math.Round(f0 * .7)), ["hpf_slope"] = 1,
                ["lpf_on"] = 1, ["lpf_freq"] = 9000,
                ["eq_on"] = 1, ["eq1_on"] = 0, ["eq2_on"] = 1, ["eq2_freq"] = E(f0 * 2), ["eq2_gain"] = 1.5, ["eq2_q"] = 1.4,
                ["eq3_on"] = 1, ["eq3_freq"] = 300, ["eq3_gain"] = -2, ["eq3_q"] = 1,
                ["eq4_on"] = 1, ["eq4_freq"] = 6000, ["eq4_gain"] = -1.5, ["eq4_q"] = .71,
                ["comp_on"] = 1, ["comp_threshold"] = -16, ["comp_ratio"] = 3, ["comp_attack"] = 2,
                ["sat_on"] = 1, ["sat_drive"] = 4,
            },
            "Snare/Clap" => new()
            {
                ["hpf_on"] = 1, ["hpf_freq"] = 120, ["hpf_slope"] = 1,
                ["eq_on"] = 1, ["eq1_on"] = 0, ["eq2_on"] = 1, ["eq2_freq"] = E(f0 * 4), ["eq2_gain"] = 2, ["eq2_q"] = 2,
                ["eq3_on"] = 1, ["eq3_freq"] = 450, ["eq3_gain"] = -2.5, ["eq3_q"] = 1.2,
                ["eq4_on"] = 1, ["eq4_freq"] = 5000, ["eq4_gain"] = 2, ["eq4_q"] = .71,
                ["comp_on"] = 1, ["comp_threshold"] = -12, ["comp_ratio"] = 4, ["comp_attack"] = 5,
                ["sat_on"] = 1, ["sat_drive"] = 3,
            },
            "Hi-Hat" => new()
            {
                ["hpf_on"] = 1, ["hpf_freq"] = 400, ["hpf_slope"] = 1,
                ["eq_on"] = 1, ["eq1_on"] = 0, ["eq2_on"] = 1, ["eq2_freq"] = 800, ["eq2_gain"] = -2, ["eq2_q"] = 1,
                ["eq3_on"] = 1, ["eq3_freq"] = 7000, ["eq3_gain"] = 1.5, ["eq3_q"] = 1.2,
                ["eq4_on"] = 1, ["eq4_freq"] = 12000, ["eq4_gain"] = 1.5, ["eq4_q"] = .71,
                ["comp_on"] = 1, ["comp_threshold"] = -14, ["comp_ratio"] = 3, ["comp_attack"] = 3,
            },
            "Lead" => new()
            {
                ["hpf_on"] = 1, ["hpf_freq"] = Math.Round(f0 * 4 * 0.8), ["hpf_slope"] = 1,
                ["eq_on"] = 1, ["eq1_on"] = 1, ["eq1_freq"] = 250, ["eq1_gain"] = -1.5, ["eq1_q"] = .71,
                ["eq2_on"] = 1, ["eq2_freq"] = E(f0 * 16), ["eq2_gain"] = 1.5, ["eq2_q"] = 1.5,
                ["eq3_on"] = 1, ["eq3_freq"] = 3000, ["eq3_gain"] = 1.5, ["eq3_q"] = .8,
                ["eq4_on"] = 1, ["eq4_freq"] = 10000, ["eq4_gain"] = 1, ["eq4_q"] = .71,
                ["comp_on"] = 1, ["comp_threshold"] = -14, ["comp_ratio"] = 3, ["comp_attack"] = 10,
                ["sat_on"] = 1, ["sat_drive"] = 3,
            },
            "Pad" => new()
            {
                ["hpf_on"] = 1, ["hpf_freq"] = Math.Round(f0 * 4 * 0.7), ["hpf_slope"] = 0,
                ["lpf_on"] = 1, ["lpf_freq"] = 12000,
                ["eq_on"] = 1, ["eq1_on"] = 1, ["eq1_freq"] = 250, ["eq1_gain"] = -2.5, ["eq1_q"] = .71,
                ["eq2_on"] = 1, ["eq2_freq"] = E(f0 * 8), ["eq2_gain"] = 1, ["eq2_q"] = 1,
                ["eq3_on"] = 1, ["eq3_freq"] = 2500, ["eq3_gain"] = -1.5, ["eq3_q"] = 1,
                ["eq4_on"] = 1, ["eq4_freq"] = 8000, ["eq4_gain"] = 1.5, ["eq4_q"] = .71,
                ["comp_on"] = 1, ["comp_threshold"] = -20, ["comp_ratio"] = 2, ["comp_attack"] = 30,
            },
            _ => new()
            {
                ["hpf_on"] = 1, ["hpf_freq"] = 150, ["hpf_slope"] = 1,
                ["eq_on"] = 1, ["eq1_on"] = 0, ["eq3_on"] = 0, ["eq2_on"] = 1, ["eq2_freq"] = 400, ["eq2_gain"] = -2, ["eq2_q"] = 1,
                ["eq4_on"] = 1, ["eq4_freq"] = 12000, ["eq4_gain"] = 2, ["eq4_q"] = .71,
                ["comp_on"] = 1, ["comp_threshold"] = -18, ["comp_ratio"] = 2, ["comp_attack"] = 20,
                ["lim_on"] = 1, ["lim_ceiling"] = -1,
            },
        };
    }

    /// <summary>
    /// For key &lt; 0 the id is just the slug and the name is the role. Otherwise a '#' in the key
    /// name is replaced with 's' and the result lowercased for the id, so a name written C# would
    /// give "-cs", while the display name keeps the key name unchanged.
    /// </summary>
    private static Preset Make(string role, int key, Dictionary<string, double> values)
    {
        // This gives "snare" for Snare/Clap, which keeps the slash out of the id, and "hihat" for
        // Hi-Hat; the other roles are simply lowercased, so Kick becomes "kick".
        var slug = role == "Snare/Clap" ? "snare" : role == "Hi-Hat" ? "hihat" : role.ToLowerInvariant();
        // The beat timings depend only on the role, so all twelve keyed presets of a role share
        // the same map.
        var beats = Beats(role).ToImmutableDictionary();
        return key < 0
            ? new Preset($"factory:channel/{slug}", role, key, role, values.ToImmutableDictionary(), beats)
            : new Preset($"factory:channel/{slug}-{TempoKeyTables.Keys[key].Replace("#", "s", StringComparison.Ordinal).ToLowerInvariant()}",
                role, key, $"{role} {TempoKeyTables.Keys[key]}", values.ToImmutableDictionary(), beats);
    }
}
