/*
 * Registers the factory presets for the "ott" device with the shared builder, grouped under
 * Classic, Sound Design, Drums, Vocals and Mixing. Each Add call passes a category, a display name
 * and name/value parameter pairs.
 */
namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    private static void Ott(Builder b)
    {
        // Every Add below goes through this one scope, so each preset is filed under the "ott"
        // device.
        Scope ott = b.Device("ott");

        // --- Classic ---

        ott.Add("Classic", "Over the Top",
            ("depth", 1), ("upward", 1), ("downward", 1),
            ("out_gain", -3));

        // Depth is halved from 1 to 0.5 here, and out_gain goes from -3 to -1.
        ott.Add("Classic", "Half Depth",
            ("depth", 0.5), ("upward", 1), ("downward", 1),
            ("out_gain", -1));

        // Unlike the two presets above, this one sets time (1.5) and no out_gain.
        ott.Add("Classic", "Subtle Glue",
            ("depth", 0.25), ("upward", 0.6), ("downward", 0.8),
            ("time", 1.5));

        // --- Sound Design ---

        ott.Add("Sound Design", "Supersaw Wall",
            ("depth", 0.8), ("upward", 1), ("downward", 1),
            ("time", 0.6), ("high_gain", 2), ("out_gain", -4));

        // With low_gain 2 and high_gain 3, this preset has the lowest out_gain in the set, -5.
        ott.Add("Sound Design", "Bass Growl",
            ("depth", 1), ("upward", 1), ("downward", 0.9),
            ("time", 0.4), ("low_gain", 2), ("high_gain", 3), ("out_gain", -5));

        ott.Add("Sound Design", "Pad Breath",
            ("depth", 0.7), ("upward", 1), ("downward", 0.3),
            ("time", 3), ("out_gain", -2));

        // --- Drums ---

        ott.Add("Drums", "Drum Smash",
            ("depth", 0.6), ("upward", 0.7), ("downward", 1),
            ("time", 0.5), ("mid_gain", 1), ("out_gain", -3));

        // Upward stays at 1 while downward drops to 0.2.
        ott.Add("Drums", "Room Lift",
            ("depth", 0.5), ("upward", 1), ("downward", 0.2),
            ("time", 2), ("out_gain", -2));

        // --- Vocals ---

        ott.Add("Vocals", "Vocal Presence",
            ("depth", 0.35), ("upward", 0.8), ("downward", 0.6),
            ("low_gain", -2), ("high_gain", 2));

        // --- Mixing ---

        ott.Add("Mixing", "Upward Only",
            ("depth", 0.6), ("upward", 1), ("downward", 0));
    }
}
