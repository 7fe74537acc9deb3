using System.Text.RegularExpressions;

namespace AlsaFen.Core.Plugins;

/// <summary>
/// The plug-in browser's groups, in the <b>order</b> they appear. Every
/// plug-in lands in exactly one: instruments in one of the first five
/// groups, effects in one of the rest, and <b>Other</b> catches whatever
/// is left.
/// </summary>
public static class PluginCategories
{
    /// <summary>Every group, in display order — <see cref="Rank"/> reads it too.</summary>
    public static readonly IReadOnlyList<string> Order =
    [
        "Synth", "Sampler", "Drums", "Piano", "Instrument",
        "Reverb", "Delay", "Distortion", "Dynamics", "EQ", "Filter", "Modulation", "Pitch Shift", "Spatial",
        "Analyzer", "Restoration", "Mastering", "Tools",
        "Other",
    ];

    /// <summary>A group's place in <see cref="Order"/>: unknown names sort
    /// after every known group.</summary>
    public static int Rank(string category)
    {
        // Order is a plain list, so this calls the private IndexOf helper below; the comparison is
        // exact and case-sensitive, so "reverb" ranks as unknown.
        var index = Order.IndexOf(category);

        // An unknown group gets Order.Count (19), one past "Other" at 18, so it sorts after every
        // known group.
        return index >= 0 ? index : Order.Count;
    }

    /// <summary>
    /// A linear scan with ordinal equality; with nineteen entries no lookup table is needed, and -1
    /// means absent.
    /// </summary>
    private static int IndexOf(this IReadOnlyList<string> list, string value)
    {
        for (var index = 0; index < list.Count; index++)
        {
            if (list[index] == value) return index;
        }

        return -1;
    }

    /// <summary>Words of a plug-in's <i>own</i> name and the group each one
    /// points to: a word of two letters or fewer must match a whole word of
    /// the name, a longer one the start or the end of a word.</summary>
    private static readonly (string Word, string Category)[] NameWords =
    [
        ("reverb", "Reverb"), ("verb", "Reverb"), ("room", "Reverb"), ("hall", "Reverb"), ("plate", "Reverb"), ("valhalla", "Reverb"),
        ("delay", "Delay"), ("echo", "Delay"),
        ("distort", "Distortion"), ("satur", "Distortion"), ("drive", "Distortion"), ("fuzz", "Distortion"), ("crush", "Distortion"), ("tape", "Distortion"), ("amp", "Distortion"),
        ("comp", "Dynamics"), ("limit", "Dynamics"), ("gate", "Dynamics"), ("expand", "Dynamics"), ("transient", "Dynamics"), ("clip", "Dynamics"), ("ess", "Dynamics"),
        ("eq", "EQ"), ("q", "EQ"), ("pro-q", "EQ"),
        ("filter", "Filter"),
        ("chorus", "Modulation"), ("flang", "Modulation"), ("phase", "Modulation"), ("trem", "Modulation"), ("vibrato", "Modulation"), ("rotary", "Modulation"),
        ("pitch", "Pitch Shift"), ("tune", "Pitch Shift"), ("harmon", "Pitch Shift"),
        ("stereo", "Spatial"), ("width", "Spatial"), ("imager", "Spatial"), ("pan", "Spatial"),
        ("analy", "Analyzer"), ("meter", "Analyzer"), ("scope", "Analyzer"), ("spectrum", "Analyzer"), ("loud", "Analyzer"),
        ("denois", "Restoration"), ("declick", "Restoration"), ("repair", "Restoration"),
        ("master", "Mastering"), ("maxim", "Mastering"),
        ("sampler", "Sampler"), ("kontakt", "Sampler"),
        ("drum", "Drums"), ("kit", "Drums"),
        ("piano", "Piano"), ("keys", "Piano"),
    ];

    /// <summary>The plug-in's family, a group of <see cref="Order"/>:
    /// the developer's feature tags win, and the plug-in's <b>own</b> name
    /// settles the rest. Without either sign it is an <b>Instrument</b> when
    /// the host says so, and <b>Other</b> when not. A group only counts when
    /// it fits: instrument groups for instruments, effect groups for
    /// effects.</summary>
    public static string Of(PluginInfo plugin)
    {
        // The feature tags, split on '|', trimmed and lower-cased.
        var features = (plugin.Features ?? [])
            .SelectMany(f => f.Split('|'))
            .Select(f => f.Trim().ToLowerInvariant())
            .Where(f => f.Length > 0)
            .ToList();

        // Tags are tried in FeatureWords order, not tag order: a plug-in tagged both "delay" and
        // "reverb" files under Reverb because that pair comes first.
        foreach (var (feature, category) in FeatureWords)
        {
            // A tag whose group does not fit is skipped rather than ending the search, so an
            // instrument tagged "reverb" can still reach "synth" further down.
            if (features.Contains(feature) && Fits(category, plugin.Instrument)) return category;
        }

        // Next the words of the plug-in's name.
        var words = Regex.Split(plugin.Name.ToLowerInvariant(), "[^a-z0-9-]+").Where(w => w.Length > 0).ToList();
        // NameWords order decides ties too: "Room Delay" matches "room" before "delay" and lands
        // in Reverb.
        foreach (var (word, category) in NameWords)
        {
            // Short words need an exact match so "q" or "eq" do not fire inside longer words;
            // longer ones match a prefix or suffix, so "compressor" hits "comp" and "reverbs" hits
            // "reverb". The split keeps hyphens, so "pro-q" survives as one word.
            if (Fits(category, plugin.Instrument)
                && words.Any(w => word.Length <= 2 ? w == word : w.StartsWith(word, StringComparison.Ordinal) || w.EndsWith(word, StringComparison.Ordinal)))
            {
                return category;
            }
        }

        // Still nothing after the name: the host's instrument flag decides.
        if (plugin.Instrument) return "Instrument";

        // An effect with no fitting tag or name word; Other has rank 18, so it fits effects only.
        return "Other";
    }

    /// <summary>Instrument groups are the first five of <see cref="Order"/>
    /// and fit only instruments; the rest fit only effects.</summary>
    private static bool Fits(string category, bool instrument) => instrument == Rank(category) < 5;

    /// <summary>Feature tags, from the VST3 SubCategories vocabulary, and the
    /// group each one files a plug-in under. The first fitting tag in this
    /// order wins.</summary>
    private static readonly (string Feature, string Category)[] FeatureWords =
    [
        ("reverb", "Reverb"),
        ("delay", "Delay"),
        ("echo", "Delay"),

        ("distortion", "Distortion"),
        ("saturation", "Distortion"),
        ("overdrive", "Distortion"),
        ("amp simulator", "Distortion"),
        ("bitcrusher", "Distortion"),

        ("dynamics", "Dynamics"),
        ("compressor", "Dynamics"),
        ("limiter", "Dynamics"),
        ("expander", "Dynamics"),
        ("gate", "Dynamics"),
        ("transient-shaper", "Dynamics"),
        ("de-esser", "Dynamics"),

        ("eq", "EQ"),
        ("equalizer", "EQ"),
        ("filter", "Filter"),

        ("modulation", "Modulation"),
        ("chorus", "Modulation"), ("flanger", "Modulation"), ("phaser", "Modulation"),
        ("tremolo", "Modulation"), ("ring-modulator", "Modulation"), ("rotary speaker", "Modulation"),

        ("pitch shift", "Pitch Shift"),
        ("pitch-shifter", "Pitch Shift"),
        ("pitch correction", "Pitch Shift"),
        ("frequency-shifter", "Pitch Shift"),

        ("spatial", "Spatial"),
        ("surround", "Spatial"),
        ("up-downmix", "Spatial"),
        ("ambisonic", "Spatial"),

        ("analyzer", "Analyzer"),
        ("restoration", "Restoration"),
        ("mastering", "Mastering"),

        ("tools", "Tools"), ("utility", "Tools"), ("mixing", "Tools"), ("network", "Tools"), ("generator", "Tools"),

        ("sampler", "Sampler"),
        ("drum", "Drums"), ("drum-machine", "Drums"),
        ("piano", "Piano"),
        ("synth", "Synth"),
        ("synthesizer", "Synth"),
    ];
}
