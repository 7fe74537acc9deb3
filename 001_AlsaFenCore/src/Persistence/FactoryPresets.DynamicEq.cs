/*
 * Registers the factory presets for the device keyed "dynamiceq" on the Builder passed in. Each
 * Add call gives a category, a display name and then parameter key and value pairs.
 */
namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    private static void DynamicEqPresets(Builder b)
    {
        var de = b.Device("dynamiceq");
        // The four De-Esser presets that set mode to 1 use only ds_ keys, and in each ds_low stays
        // below ds_high, as with 4000 and 10000 here.
        de.Add("De-Esser", "De-Esser", ("mode", 1), ("ds_low", 4000), ("ds_high", 10000), ("ds_thresh", -28), ("ds_range", 8));
        de.Add("De-Esser", "Gentle De-Ess", ("mode", 1), ("ds_low", 5000), ("ds_high", 9000), ("ds_thresh", -22), ("ds_range", 4), ("ds_release", 120));
        de.Add("De-Esser", "Bright Vocal De-Ess", ("mode", 1), ("ds_low", 6000), ("ds_high", 11000), ("ds_thresh", -26), ("ds_range", 9));
        de.Add("De-Esser", "Wide De-Ess", ("mode", 1), ("ds_low", 4500), ("ds_high", 9500), ("ds_thresh", -30), ("ds_range", 6), ("ds_wide", 1));
        // Every later key carries a band prefix from b1 to b7. A band's thresh, ratio and range
        // keys appear only where its dyn key is set to 1.
        de.Add("De-Esser", "Sibilance Band", ("b6_type", 2), ("b6_freq", 6500), ("b6_q", 2), ("b6_dyn", 1), ("b6_thresh", -30), ("b6_ratio", 4), ("b6_range", -9), ("b6_attack", 1), ("b6_release", 60));
        // Some values are fractional, such as 1.2 and 2.5, so the pair value type must accept
        // fractional numbers as well as whole ones.
        de.Add("Vocals", "Vocal Smoother", ("b1_on", 1), ("b1_type", 0), ("b1_freq", 90), ("b3_freq", 300), ("b3_q", 1.2), ("b3_dyn", 1), ("b3_thresh", -26), ("b3_ratio", 2.5), ("b3_range", -5), ("b6_freq", 3200), ("b6_q", 1.8), ("b6_dyn", 1), ("b6_thresh", -30), ("b6_ratio", 3), ("b6_range", -6), ("b6_attack", 3), ("b6_release", 80), ("b7_freq", 10000), ("b7_gain", 2));
        de.Add("Vocals", "Proximity Tamer", ("b2_type", 1), ("b2_freq", 200), ("b2_dyn", 1), ("b2_thresh", -24), ("b2_ratio", 3), ("b2_range", -8), ("b2_attack", 15), ("b2_release", 200));
        de.Add("Mix", "Low End Control", ("b2_type", 1), ("b2_freq", 120), ("b2_dyn", 1), ("b2_thresh", -20), ("b2_ratio", 3), ("b2_range", -6), ("b2_attack", 20), ("b2_release", 250));
        de.Add("Mix", "Resonance Tamer", ("b4_freq", 800), ("b4_q", 4), ("b4_dyn", 1), ("b4_thresh", -32), ("b4_ratio", 4), ("b4_range", -8), ("b5_freq", 2500), ("b5_q", 4), ("b5_dyn", 1), ("b5_thresh", -34), ("b5_ratio", 4), ("b5_range", -8));
        // Only this band sets a mode key, and only its range is positive, 4, where the other
        // dynamic bands use negative ranges such as -8.
        de.Add("Mix", "Upward Air", ("b7_type", 3), ("b7_freq", 9000), ("b7_dyn", 1), ("b7_mode", 1), ("b7_thresh", -36), ("b7_ratio", 2), ("b7_range", 4), ("b7_release", 300));
        de.Add("Mid/Side", "Mono Low End", ("b1_on", 1), ("b1_type", 0), ("b1_freq", 140), ("b1_channels", 4));
        de.Add("Mid/Side", "Wide Air", ("b7_type", 3), ("b7_freq", 7000), ("b7_gain", 3), ("b7_channels", 4), ("b3_freq", 250), ("b3_gain", -2), ("b3_channels", 4));
        de.Add("Mid/Side", "Centre Focus", ("b5_freq", 2000), ("b5_q", 0.8), ("b5_gain", 2), ("b5_channels", 3));
        // Both Sidechain presets set the band's sc key to 1 alongside its dyn key.
        de.Add("Sidechain", "Kick Duck Bass", ("b2_type", 2), ("b2_freq", 70), ("b2_q", 1.2), ("b2_dyn", 1), ("b2_sc", 1), ("b2_thresh", -30), ("b2_ratio", 6), ("b2_range", -8), ("b2_attack", 2), ("b2_release", 120));
        de.Add("Sidechain", "Vocal Pocket", ("b5_freq", 2500), ("b5_q", 1), ("b5_dyn", 1), ("b5_sc", 1), ("b5_thresh", -34), ("b5_ratio", 3), ("b5_range", -4), ("b5_attack", 5), ("b5_release", 150));
    }
}
