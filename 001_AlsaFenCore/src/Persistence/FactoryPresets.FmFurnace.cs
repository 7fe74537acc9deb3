/*
 * Registers factory presets for two devices, "fmsynth" and "furnace", by calling Add on a handle
 * returned from Builder.Device. FmLibrary gives each preset a bracketed collection that mixes
 * plain key/value tuples with the spread output of the Operator and OperatorsOff helpers. Furnace
 * passes its key/value tuples straight as separate arguments. Both methods work only through the
 * Builder they are handed and keep no state of their own; in each, the Device call comes before
 * any Add.
 */
namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// Each preset pairs a category and a name with a list of key/value settings. The Operator and OperatorsOff
    /// helpers expand into per-letter entries that are spliced into the list alongside plain tuples
    /// such as "algorithm".
    /// </summary>
    private static void FmLibrary(Builder b)
    {
        // Every preset below goes through this one handle, so all of them are registered under
        // "fmsynth". Integer and fractional literals sit side by side in the tuples, so the value
        // slot must accept both. The "algorithm" values used in this method run from 0 to 10.
        var fm = b.Device("fmsynth");

        // Operator takes a letter followed by eight numbers. Apart from the letters, these presets
        // differ only in those numbers and in the extra plain tuples listed after the operators.
        fm.Add("Keys", "Tine Piano",
        [
            ("algorithm", 5),
            .. Operator('a', 1, 0.95, 3, 0.15, 0.7, 0, 0.002, 0.8),
            .. Operator('b', 1, 0.3, 0.8, 0.1, 0.4, 0, 0.002, 0.9),
            .. Operator('c', 1, 0.5, 2, 0.2, 0.6, 3, 0.002, 0.7),
            .. Operator('d', 7, 0.18, 0.25, 0, 0.2, 0, 0.002, 1),
        ]);

        fm.Add("Keys", "Digital Piano",
        [
            ("algorithm", 9),
            .. Operator('a', 1, 0.9, 2.2, 0.1, 0.5, 0, 0.002, 0.7),
            .. Operator('b', 2, 0.35, 1.5, 0.05, 0.4, 0, 0.002, 0.4),
            .. Operator('c', 1, 0.3, 0.6, 0, 0.3, 0, 0.002, 0.8),
            .. Operator('d', 3, 0.15, 0.3, 0, 0.2, 0, 0.002, 0.9),
            ("tone", 0.6),
        ]);

        // OperatorsOff covers c and d in one call, so this preset spells out settings only for
        // operators a and b. Its filter is set with plain tuples: "filter_on", "filter_type" and
        // "cutoff".
        fm.Add("Keys", "Clavinet FM",
        [
            ("algorithm", 0),
            .. Operator('a', 1, 0.9, 0.6, 0.1, 0.1, 0, 0.002, 0.8),
            .. Operator('b', 3, 0.45, 0.25, 0.1, 0.1, 0, 0.002, 0.8),
            .. OperatorsOff(['c', 'd']),
            ("filter_on", 1),
            ("filter_type", 1),
            ("cutoff", 250),
        ]);

        fm.Add("Keys", "Vibraphone",
        [
            ("algorithm", 4),
            .. Operator('a', 1, 0.7, 3.5, 0, 2.5, 0, 0.002, 0.4),
            .. Operator('b', 4, 0.25, 1, 0, 1, 0, 0.002, 0.7),
            .. Operator('c', 1, 0.45, 3, 0, 2.5, 0, 0.002, 0.4),
            .. Operator('d', 10, 0.12, 0.4, 0, 0.4, 0, 0.002, 0.4),
            ("lfo_amp", 0.25),
            ("lfo_rate", 5.5),
        ]);

        fm.Add("Bells", "Music Box",
        [
            ("algorithm", 0),
            .. Operator('a', 2, 0.8, 1.8, 0, 1.5, 0, 0.002, 0.4),
            .. Operator('b', 7, 0.25, 0.6, 0, 0.6, 0, 0.002, 0.4),
            .. OperatorsOff(['c', 'd']),
            ("transpose", 12),
        ]);

        // Here the sixth number of Operator is nonzero for b, c and d (410, 870 and 130). In most
        // other presets that number is 0.
        fm.Add("Bells", "Gamelan",
        [
            ("algorithm", 2),
            .. Operator('a', 1, 0.85, 4, 0, 3.5, 0, 0.002, 0.4),
            .. Operator('b', 2, 0.3, 2, 0, 2, 410, 0.002, 0.4),
            .. Operator('c', 3, 0.35, 2.5, 0, 2.5, 870, 0.002, 0.4),
            .. Operator('d', 5, 0.2, 1.5, 0, 1.5, 130, 0.002, 0.4),
        ]);

        fm.Add("Bells", "Marimba",
        [
            ("algorithm", 0),
            .. Operator('a', 1, 0.95, 0.5, 0, 0.3, 0, 0.002, 0.7),
            .. Operator('b', 4, 0.3, 0.08, 0, 0.08, 0, 0.002, 0.8),
            .. OperatorsOff(['c', 'd']),
        ]);

        // The second argument of Operator is 0 for operator b here. Most operators in this method
        // use a whole number of 1 or more in that position.
        fm.Add("Bass", "Solid Bass",
        [
            ("algorithm", 2),
            .. Operator('a', 1, 1, 0.9, 0.7, 0.1, 0, 0.002, 0.4),
            .. Operator('b', 0, 0.35, 0.3, 0.3, 0.1, 0, 0.002, 0.4),
            .. Operator('c', 1, 0.3, 0.2, 0.1, 0.1, 0, 0.002, 0.7),
            .. Operator('d', 1, 0.2, 0.2, 0.1, 0.1, 0, 0.002, 0.4),
            ("voices", 1),
            ("glide", 0.03),
        ]);

        // Operator d is given no Operator call and no OperatorsOff entry. Instead, only a plain
        // "d_on" tuple is set for it. If the settings for d are changed later, they have to be
        // added by hand.
        fm.Add("Bass", "Slap Bass",
        [
            ("algorithm", 0),
            .. Operator('a', 1, 1, 0.5, 0.35, 0.08, 0, 0.002, 0.7),
            .. Operator('b', 1, 0.6, 0.12, 0.05, 0.08, 0, 0.002, 0.9),
            .. Operator('c', 3, 0.2, 0.05, 0, 0.05, 0, 0.002, 1),
            ("d_on", 0),
            ("voices", 1),
        ]);

        // All four operators share the fourth and fifth numbers (0.9 or 0.8, then 0.1) and the
        // last number, 0.4. That keeps their shapes matched while the filter, "lfo_filter" and
        // "feedback" tuples vary the tone.
        fm.Add("Bass", "Growl Bass",
        [
            ("algorithm", 0),
            .. Operator('a', 1, 1, 1, 0.9, 0.1, 0, 0.002, 0.4),
            .. Operator('b', 1, 0.5, 1, 0.8, 0.1, 0, 0.002, 0.4),
            .. Operator('c', 2, 0.3, 1, 0.8, 0.1, 0, 0.002, 0.4),
            .. Operator('d', 1, 0.4, 1, 0.8, 0.1, 0, 0.002, 0.4),
            ("feedback", 0.5),
            ("lfo_rate", 3),
            ("lfo_filter", 18),
            ("filter_on", 1),
            ("cutoff", 1200),
            ("resonance", 0.35),
            ("voices", 1),
        ]);

        fm.Add("Lead", "Hollow FM Lead",
        [
            ("algorithm", 0),
            .. Operator('a', 1, 1, 0.6, 0.85, 0.2, 0, 0.002, 0.4),
            .. Operator('b', 2, 0.4, 0.6, 0.6, 0.2, 0, 0.002, 0.4),
            .. OperatorsOff(['c', 'd']),
            ("voices", 1),
            ("glide", 0.06),
            ("lfo_pitch", 10),
            ("lfo_rate", 5.2),
        ]);

        fm.Add("Lead", "Saw-Like Lead",
        [
            ("algorithm", 0),
            .. Operator('a', 1, 1, 0.5, 0.9, 0.2, 0, 0.002, 0.4),
            .. Operator('b', 1, 0.55, 0.5, 0.8, 0.2, 0, 0.002, 0.4),
            .. OperatorsOff(['c', 'd']),
            ("feedback", 0),
            ("tone", 0.85),
            ("voices", 1),
            ("glide", 0.04),
        ]);

        fm.Add("Brass", "Soft Horns",
        [
            ("algorithm", 1),
            .. Operator('a', 1, 0.85, 0.6, 0.8, 0.3, 0, 0.08, 0.4),
            .. Operator('b', 1, 0.35, 0.5, 0.5, 0.3, 0, 0.12, 0.4),
            .. Operator('c', 1, 0.15, 0.6, 0.4, 0.3, 0, 0.15, 0.4),
            .. Operator('d', 2, 0.1, 0.6, 0.3, 0.3, 0, 0.2, 0.4),
            ("spread", 0.3),
            ("lfo_pitch", 6),
            ("lfo_rate", 5),
        ]);

        // The seventh Operator number here runs from 1.8 to 3. Most presets in this method use
        // 0.002 in that position.
        fm.Add("Pads", "Breathing Pad",
        [
            ("algorithm", 9),
            .. Operator('a', 1, 0.8, 3, 0.85, 3, 0, 1.8, 0.4),
            .. Operator('b', 1, 0.6, 3, 0.85, 3, 6, 2.2, 0.4),
            .. Operator('c', 2, 0.25, 4, 0.5, 3, 0, 2, 0.4),
            .. Operator('d', 3, 0.1, 4, 0.5, 3, 0, 3, 0.4),
            ("spread", 0.8),
            ("lfo_amp", 0.15),
            ("lfo_rate", 0.3),
        ]);

        fm.Add("Pads", "Crystal Pad",
        [
            ("algorithm", 10),
            .. Operator('a', 1, 0.6, 3, 0.8, 3, 0, 1, 0.4),
            .. Operator('b', 2, 0.35, 3, 0.7, 3, 4, 1.3, 0.4),
            .. Operator('c', 4, 0.2, 3, 0.6, 3, 8, 1.6, 0.4),
            .. Operator('d', 8, 0.12, 3, 0.5, 3, 0, 2, 0.4),
            ("spread", 1),
        ]);

        // Every operator here ends with 0 as its last number, and operator a also has 0 as its
        // second argument. The preset adds only a filter and "spread" on top.
        fm.Add("Pads", "Dark Organ Pad",
        [
            ("algorithm", 10),
            .. Operator('a', 0, 0.5, 1, 1, 1.5, 0, 0.6, 0),
            .. Operator('b', 1, 0.6, 1, 1, 1.5, 0, 0.6, 0),
            .. Operator('c', 2, 0.25, 1, 1, 1.5, 0, 0.8, 0),
            .. Operator('d', 4, 0.1, 1, 1, 1.5, 0, 1, 0),
            ("filter_on", 1),
            ("cutoff", 1800),
            ("spread", 0.5),
        ]);

        // "voices" is set to 4 in this preset. The other presets in this method that set it use 1.
        fm.Add("Percussion", "FM Tom",
        [
            ("algorithm", 0),
            .. Operator('a', 1, 1, 0.4, 0, 0.3, 0, 0.002, 0.4),
            .. Operator('b', 1, 0.4, 0.05, 0, 0.05, 0, 0.002, 0.4),
            .. OperatorsOff(['c', 'd']),
            ("pitch_env", 18),
            ("pitch_decay", 0.12),
            ("voices", 4),
        ]);

        // This preset uses "algorithm" 10 with only a and b active. "filter_type" is 2 here, while
        // the other presets in this method that set it use 1.
        fm.Add("Percussion", "FM Cowbell",
        [
            ("algorithm", 10),
            .. Operator('a', 3, 0.7, 0.3, 0, 0.2, 0, 0.002, 0.4),
            .. Operator('b', 5, 0.6, 0.3, 0, 0.2, 200, 0.002, 0.4),
            .. OperatorsOff(['c', 'd']),
            ("filter_on", 1),
            ("filter_type", 2),
            ("cutoff", 900),
            ("resonance", 0.3),
        ]);

        fm.Add("FX", "Laser Zap",
        [
            ("algorithm", 0),
            .. Operator('a', 1, 1, 0.4, 0, 0.2, 0, 0.002, 0.4),
            .. Operator('b', 3, 0.7, 0.3, 0, 0.2, 0, 0.002, 0.4),
            .. OperatorsOff(['c', 'd']),
            ("pitch_env", 48),
            ("pitch_decay", 0.25),
            ("feedback", 0.3),
        ]);

        // All four operators are given identical arguments. The preset is set apart only by
        // "feedback" at 1 and its filter tuples.
        fm.Add("FX", "Noise Burst",
        [
            ("algorithm", 0),
            .. Operator('a', 1, 0.9, 0.6, 0, 0.4, 0, 0.002, 0.4),
            .. Operator('b', 1, 0.9, 0.6, 0, 0.4, 0, 0.002, 0.4),
            .. Operator('c', 1, 0.9, 0.6, 0, 0.4, 0, 0.002, 0.4),
            .. Operator('d', 1, 0.9, 0.6, 0, 0.4, 0, 0.002, 0.4),
            ("feedback", 1),
            ("filter_on", 1),
            ("filter_type", 1),
            ("cutoff", 2000),
        ]);
    }

    /// <summary>
    /// Furnace presets carry no helper output that needs spreading, so each setting is passed as a
    /// separate tuple argument rather than a bracketed list.
    /// </summary>
    private static void Furnace(Builder b)
    {
        // Keys prefixed s1_, s2_ and s3_ configure one numbered slot each, and fb_ keys configure
        // the feedback settings. Every preset here sets "routing", with values from 0 to 4.
        var f = b.Device("furnace");

        // This is the only preset in this method that sets "compress". It uses a single active
        // slot with "routing" 0, which is also how most of the presets here start.
        f.Add("Saturation", "Warm Glue",
            ("routing", 0), ("s1_on", 1), ("s1_type", 0), ("s1_amount", 0.25),
            ("compress", 0.3), ("mix", 1.0));

        f.Add("Saturation", "Tube Push",
            ("routing", 0), ("s1_on", 1), ("s1_type", 4), ("s1_amount", 0.45),
            ("s1_filter", 1), ("s1_freq", 9000), ("s1_post", 1), ("mix", 1.0));

        f.Add("Distortion", "Diode Grit",
            ("routing", 0), ("s1_on", 1), ("s1_type", 3), ("s1_amount", 0.6),
            ("s1_bias", 0.2), ("output", -3));

        // This is the only preset with "routing" 1. Slot 2 gets its own filter, frequency and post
        // flag, while slot 1 is left with only its type and amount.
        f.Add("Bass", "Folded Bass",
            ("routing", 1), ("s1_on", 1), ("s1_type", 0), ("s1_amount", 0.30),
            ("s2_on", 1), ("s2_type", 5), ("s2_amount", 0.50), ("s2_filter", 1), ("s2_freq", 2000), ("s2_post", 1), ("output", -2));

        // Three slots with the band split points set.
        f.Add("Multiband", "Multiband Crunch",
            ("routing", 3), ("s1_on", 1), ("s1_type", 0), ("s1_amount", 0.25),
            ("s2_on", 1), ("s2_type", 4), ("s2_amount", 0.50),
            ("s3_on", 1), ("s3_type", 2), ("s3_amount", 0.30), ("s3_level", -3),
            ("low_split", 200), ("high_split", 3000));

        // "routing" 4 appears only here, and this is the only preset that sets an "s2_level"
        // value.
        f.Add("Stereo", "Wide Side Drive",
            ("routing", 4), ("s1_on", 1), ("s1_type", 0), ("s1_amount", 0.20),
            ("s2_on", 1), ("s2_type", 4), ("s2_amount", 0.60), ("s2_level", 3));

        f.Add("Lo-Fi", "Crushed",
            ("routing", 0), ("s1_on", 1), ("s1_type", 7), ("s1_amount", 0.75),
            ("s1_filter", 1), ("s1_freq", 6000), ("s1_post", 1), ("mix", 0.6));

        // The fb_ keys appear only in this preset. Here "fb_sync" is 1 alongside "fb_division" and
        // "fb_freq".
        f.Add("Feedback", "Screaming Echo",
            ("routing", 0), ("s1_on", 1), ("s1_type", 0), ("s1_amount", 0.55),
            ("fb_amount", 0.6), ("fb_sync", 1), ("fb_division", 6), ("fb_freq", 1800), ("mix", 0.7));

        // "routing" 2 appears only here. Slot 2 sets "s2_filter" to 2, where the other filtered
        // slots in this method use 1.
        f.Add("Distortion", "Rectified Octave",
            ("routing", 2), ("s1_on", 1), ("s1_type", 0), ("s1_amount", 0.30),
            ("s2_on", 1), ("s2_type", 6), ("s2_amount", 0.40), ("s2_filter", 2), ("s2_freq", 300));
    }
}
