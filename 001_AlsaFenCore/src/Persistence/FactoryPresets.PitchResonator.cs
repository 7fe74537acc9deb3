/*
 * Fills a Builder with factory presets for the devices with the ids "physres", "pitchshifter",
 * "harmonizer" and "pitchcorrect". Each helper asks the builder for a device handle with b.Device.
 * Most presets are then added to that handle as a category, a display name and a list of
 * parameter-name and value pairs. The "pitchcorrect" presets go through AddCorrection instead,
 * with a fixed list of positional values. The helpers share no state except the Builder passed in.
 */
namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// Adds the "physres" presets. The presets that set "tune" to 1 (MIDI Strings and Marimba) give
    /// no "freq" and add a "release", while every other preset here fixes a "freq".
    /// </summary>
    private static void PhysicalResonatorPresets(Builder b)
    {
        // The one handle r receives every preset of this device.
        var r = b.Device("physres");
        // Presets that turn on "res2" (this one, Bell Plate, Metal Sheet and Tom Membrane) also
        // give a "ratio" and a "coupling", and the rest leave all three out.
        r.Add("Bodies", "Guitar Body",
            ("model", 3), ("freq", 98), ("decay", 0.35), ("material", 0.55), ("bright", 0.4),
            ("hit", 0.3), ("listen", 0.62), ("res2", 1), ("ratio", 2.05), ("coupling", 0.45),
            ("filter", 1), ("filter_freq", 900), ("filter_width", 5), ("spread", 0.7), ("mix", 0.35));
        // Wherever "filter" is 1, "filter_freq" and "filter_width" come with it; Glass Beam, Open
        // Tube, Stopped Pipe and MIDI Strings set none of the three.
        r.Add("Strings", "Steel String",
            ("model", 0), ("freq", 110), ("decay", 4.5), ("material", -0.45), ("bright", 0.65),
            ("inharm", 0.22), ("hit", 0.12), ("listen", 0.2), ("spread", 0.5),
            ("filter", 1), ("filter_freq", 2500), ("filter_width", 6), ("mix", 0.5));
        r.Add("Strings", "MIDI Strings",
            ("model", 0), ("tune", 1), ("decay", 3), ("release", 0.6), ("material", -0.2), ("bright", 0.55),
            ("inharm", 0.08), ("hit", 0.15), ("listen", 0.27), ("spread", 0.8), ("mix", 0.55));
        r.Add("Metal", "Bell Plate",
            ("model", 3), ("freq", 392), ("decay", 6), ("material", -0.85), ("bright", 0.6),
            ("inharm", 0.35), ("hit", 0.22), ("listen", 0.7), ("res2", 1), ("ratio", 2.76), ("coupling", 0.25),
            ("filter", 1), ("filter_freq", 3000), ("filter_width", 5), ("spread", 0.8), ("mix", 0.45));
        // Metal Sheet is the only preset of this device that sets "gain", here to -2.
        r.Add("Metal", "Metal Sheet",
            ("model", 3), ("freq", 62), ("decay", 3.5), ("material", -0.7), ("bright", 0.75),
            ("inharm", 0.55), ("hit", 0.41), ("listen", 0.83), ("res2", 1), ("ratio", 1.37), ("coupling", 0.6),
            ("spread", 1), ("filter", 1), ("filter_freq", 1800), ("filter_width", 7), ("gain", -2), ("mix", 0.5));
        r.Add("Mallets", "Marimba",
            ("model", 2), ("tune", 1), ("decay", 1.6), ("release", 1.2), ("material", 0.35), ("bright", 0.45),
            ("hit", 0.5), ("listen", 0.12), ("spread", 0.6),
            ("filter", 1), ("filter_freq", 1500), ("filter_width", 6), ("mix", 0.6));
        r.Add("Mallets", "Glass Beam",
            ("model", 1), ("freq", 523.25), ("decay", 2.5), ("material", -0.9), ("bright", 0.7),
            ("hit", 0.08), ("listen", 0.5), ("spread", 0.5), ("mix", 0.45));
        r.Add("Drums", "Tom Membrane",
            ("model", 4), ("freq", 82), ("decay", 0.7), ("material", 0.2), ("bright", 0.5),
            ("hit", 0.35), ("listen", 0.55), ("res2", 1), ("ratio", 1.5), ("coupling", 0.2),
            ("spread", 0.5), ("filter", 1), ("filter_freq", 600), ("filter_width", 6), ("mix", 0.5));
        // Across this device the "model" values run from 0 to 7, and only the Air presets use 5, 6
        // and 7.
        r.Add("Air", "Pipe",
            ("model", 7), ("freq", 196), ("decay", 2.2), ("material", -0.1), ("bright", 0.4), ("hit", 0.05),
            ("listen", 0.4), ("spread", 0.4), ("filter", 1), ("filter_freq", 1200), ("filter_width", 6), ("mix", 0.5));
        r.Add("Air", "Open Tube",
            ("model", 5), ("freq", 147), ("decay", 1.8), ("material", 0), ("bright", 0.45), ("hit", 0.1),
            ("listen", 0.3), ("spread", 0.6), ("mix", 0.5));
        r.Add("Air", "Stopped Pipe",
            ("model", 6), ("freq", 110), ("decay", 2.5), ("material", -0.2), ("bright", 0.4), ("hit", 0.06),
            ("listen", 0.35), ("spread", 0.5), ("mix", 0.5));
    }

    /// <summary>
    /// Adds presets for two devices, "pitchshifter" and "harmonizer", each through its own handle
    /// from b.Device.
    /// </summary>
    private static void PitchDevices(Builder b)
    {
        var ps = b.Device("pitchshifter");
        // Values of 12 and -12 for "pitch" go with the octave-named presets, and 7 with the fifth
        // and chipmunk ones; Chipmunk differs from Fifth Up only in setting "preserve" to 0.
        ps.Add("Vocal", "Fifth Up", ("pitch", 7), ("preserve", 1), ("mix", 1));
        ps.Add("Vocal", "Deep Voice", ("pitch", -5), ("formant", -3), ("preserve", 1), ("mix", 1));
        ps.Add("Vocal", "Chipmunk", ("pitch", 7), ("preserve", 0), ("mix", 1));
        ps.Add("Vocal", "Formant Up", ("formant", 4), ("preserve", 1), ("mix", 1));
        ps.Add("Vocal", "Formant Down", ("formant", -4), ("preserve", 1), ("mix", 1));
        ps.Add("Octave", "Octave Up", ("pitch", 12), ("preserve", 1), ("mix", 1));
        ps.Add("Octave", "Octave Down", ("pitch", -12), ("preserve", 1), ("mix", 1));
        // The three HQ presets are the only ones that set "mode" to 1, and all three pair it with
        // "preserve" 0; the two layered ones also lower "mix" and raise "width".
        ps.Add("Polyphonic", "Octave Down (HQ)", ("mode", 1), ("pitch", -12), ("preserve", 0), ("mix", 1));
        ps.Add("Polyphonic", "Octave Layer (HQ)", ("mode", 1), ("pitch", 12), ("preserve", 0), ("mix", 0.35), ("width", 1.5));
        ps.Add("Polyphonic", "Fifth Below Pad (HQ)", ("mode", 1), ("pitch", -7), ("preserve", 0), ("mix", 0.4), ("width", 1.6));
        // Subtle Thicken sets only "fine", "mix" and "width", with no "pitch" or "preserve".
        ps.Add("Detune", "Subtle Thicken", ("fine", 12), ("mix", 0.35), ("width", 1.6));
        // A "pitch_mode" of 1 appears only in the two Keys presets.
        ps.Add("Keys", "Played by Keys", ("pitch_mode", 1), ("preserve", 1), ("mix", 1));
        ps.Add("Keys", "Keyed Layer", ("pitch_mode", 1), ("pitch", 12), ("preserve", 1), ("mix", 0.4), ("width", 1.4));
        var hm = b.Device("harmonizer");
        // Harmonizer voice settings use the prefixes v1 to v4. "harmony" is 0 for the Doubler and
        // Fixed presets, 2 for the MIDI preset, and 1 for the Scale presets, which are the only
        // ones to add "root" and "scale".
        hm.Add("Doubler", "Doubler",
            ("harmony", 0), ("mix", 0.5), ("width", 1.3),
            ("v1_on", 1), ("v1_interval", 0), ("v1_detune", -9), ("v1_delay", 18), ("v1_pan", -0.8),
            ("v1_level", -2), ("v1_formant", -0.3),
            ("v2_on", 1), ("v2_interval", 0), ("v2_detune", 9), ("v2_delay", 27), ("v2_pan", 0.8),
            ("v2_level", -2), ("v2_formant", 0.3));
        // Tight Double names "v2_on" with 0 explicitly, leaving only the first voice on.
        hm.Add("Doubler", "Tight Double",
            ("harmony", 0), ("mix", 0.4),
            ("v1_on", 1), ("v1_interval", 0), ("v1_detune", 6), ("v1_delay", 9), ("v1_pan", 0), ("v1_level", -3),
            ("v2_on", 0));
        hm.Add("Doubler", "Quad Stack",
            ("harmony", 0), ("mix", 0.5), ("width", 1.5),
            ("v1_on", 1), ("v1_interval", 0), ("v1_detune", -11), ("v1_delay", 15), ("v1_pan", -0.9), ("v1_level", -4),
            ("v2_on", 1), ("v2_interval", 0), ("v2_detune", 11), ("v2_delay", 23), ("v2_pan", 0.9), ("v2_level", -4),
            ("v3_on", 1), ("v3_interval", 0), ("v3_detune", -5), ("v3_delay", 31), ("v3_pan", -0.45), ("v3_level", -6),
            ("v4_on", 1), ("v4_interval", 0), ("v4_detune", 5), ("v4_delay", 38), ("v4_pan", 0.45), ("v4_level", -6));
        hm.Add("Scale", "Third Above",
            ("harmony", 1), ("root", 0), ("scale", 1), ("mix", 0.45),
            ("v1_on", 1), ("v1_interval", 2), ("v1_pan", 0), ("v2_on", 0));
        hm.Add("Scale", "Thirds and Fifths",
            ("harmony", 1), ("root", 0), ("scale", 1), ("mix", 0.5),
            ("v1_on", 1), ("v1_interval", 2), ("v1_pan", -0.35),
            ("v2_on", 1), ("v2_interval", 4), ("v2_pan", 0.35), ("v2_level", -2));
        // Choir is the only harmonizer preset that sets "mode", and the only one that sets
        // "v3_formant" and "v4_formant".
        hm.Add("Scale", "Choir",
            ("harmony", 1), ("root", 0), ("scale", 1), ("mix", 0.55), ("width", 1.5), ("mode", 1),
            ("v1_on", 1), ("v1_interval", 2), ("v1_pan", -0.4), ("v1_delay", 12), ("v1_detune", -4),
            ("v2_on", 1), ("v2_interval", 4), ("v2_pan", 0.4), ("v2_delay", 20), ("v2_detune", 4), ("v2_level", -2),
            ("v3_on", 1), ("v3_interval", 7), ("v3_pan", -0.75), ("v3_delay", 28), ("v3_level", -6),
            ("v3_formant", -1),
            ("v4_on", 1), ("v4_interval", -7), ("v4_pan", 0.75), ("v4_delay", 8), ("v4_level", -6),
            ("v4_formant", 1));
        // Unlike the other Scale presets, this one uses "root" 9, "scale" 2 and a negative
        // "v1_interval".
        hm.Add("Scale", "Minor Third Below",
            ("harmony", 1), ("root", 9), ("scale", 2), ("mix", 0.45),
            ("v1_on", 1), ("v1_interval", -2), ("v1_pan", 0.2), ("v2_on", 0));
        hm.Add("Fixed", "Power Fifths",
            ("harmony", 0), ("mix", 0.5),
            ("v1_on", 1), ("v1_interval", 7), ("v1_pan", -0.3),
            ("v2_on", 1), ("v2_interval", -12), ("v2_pan", 0.3), ("v2_level", -3));
        hm.Add("Fixed", "Octaves",
            ("harmony", 0), ("mix", 0.5),
            ("v1_on", 1), ("v1_interval", 12), ("v1_pan", -0.25), ("v1_level", -4),
            ("v2_on", 1), ("v2_interval", -12), ("v2_pan", 0.25), ("v2_level", -3));
        // All four voices are enabled with only pans given, so this preset sets no interval.
        hm.Add("MIDI", "MIDI Chord Voices",
            ("harmony", 2), ("mix", 0.55), ("width", 1.4),
            ("v1_on", 1), ("v1_pan", -0.5), ("v2_on", 1), ("v2_pan", 0.5),
            ("v3_on", 1), ("v3_pan", -0.2), ("v4_on", 1), ("v4_pan", 0.2));
    }

    /// <summary>
    /// Adds the "pitchcorrect" presets through AddCorrection. Each call takes a category, a name,
    /// eight positional values and the scope by reference.
    /// </summary>
    private static void PitchCorrectionDevices(Builder b)
    {
        // CorrectionScope must be a struct, because a field of a class-typed local could not be
        // assigned before the local itself is. Passing it by ref lets every AddCorrection call
        // work on this one local holding the device handle, rather than on a copy.
        CorrectionScope s;
        s.Device = b.Device("pitchcorrect");
        AddCorrection("Natural", "Natural Vocal", 40, 0.5, 0.9, 20, 0, 0, true, 1, ref s);
        AddCorrection("Natural", "Gentle Tuning", 120, 0.4, 0.6, 30, 0, 0, true, 1, ref s);
        AddCorrection("Natural", "Tight Pop", 10, 0.2, 1.0, 5, 0, 0, true, 1, ref s);
        AddCorrection("Effect", "Robot Hard Tune", 0, 0, 1.0, 0, 0, 0, true, 1, ref s);
        AddCorrection("Effect", "Rap Ad-Libs", 5, 0, 1.0, 0, 0, 0, true, 1, ref s);
        // The fifth value is 12 here, -12 in Octave Down Monster, 7 in Chipmunk and 0 elsewhere.
        // Octave Down Monster is the only call with a nonzero sixth value, -4.
        AddCorrection("Effect", "Octave Up Robot", 0, 0, 1.0, 0, 12, 0, true, 1, ref s);
        AddCorrection("Effect", "Octave Down Monster", 20, 0, 1.0, 0, -12, -4, true, 1, ref s);
        // Chipmunk is the only call that passes false in the seventh slot.
        AddCorrection("Effect", "Chipmunk", 30, 0.2, 1.0, 0, 7, 0, false, 1, ref s);
    }
}
