/*
 * Registers the factory presets for the "multitap" device, grouped under Rhythmic, Glitch, Space
 * and Echo categories. Every preset is added through one device handle taken from the builder.
 */
namespace AlsaFen.Core.Persistence;

/// <summary>
/// Built-in effect presets shipped with the app.
/// </summary>
public static partial class FactoryPresets
{
    private static void MultiTap(Builder b)
    {
        // All the Add calls below go to this handle, so they all belong to the "multitap" device.
        var m = b.Device("multitap");

        // Each Add takes a category, a preset name, then name/value pairs. A preset lists only the
        // parameters it sets, and integer and fractional values are mixed within one call.
        m.Add("Rhythmic", "Dotted Psy Rain", ("sync", 1), ("length_note", 8), ("taps", 6), ("spread", 0), ("taper", -0.5), ("width", 0.8), ("tone", -0.2), ("mix", 0.3));
        m.Add("Rhythmic", "Ping Pong 1/8", ("sync", 1), ("length_note", 9), ("taps", 8), ("spread", 0), ("taper", -0.45), ("width", 1.0), ("mix", 0.35));
        m.Add("Rhythmic", "Bouncing Ball", ("sync", 1), ("length_note", 9), ("taps", 16), ("spread", -1), ("taper", -0.8), ("width", 0.4), ("mix", 0.4));
        m.Add("Rhythmic", "Accelerating Roll", ("sync", 1), ("length_note", 7), ("taps", 24), ("spread", 0.8), ("taper", 0.6), ("width", 0.7), ("mix", 0.35));
        m.Add("Rhythmic", "Chopped 1/16", ("sync", 1), ("length_note", 9), ("taps", 16), ("taper", -0.2), ("width", 0.8), ("chop", 1), ("chop_rate", 2), ("chop_shape", 0), ("mix", 0.4));

        m.Add("Glitch", "Random Gate Stutter", ("sync", 1), ("length_note", 7), ("taps", 12), ("spread", 0.4), ("taper", -0.3), ("width", 1), ("chop", 0.9), ("chop_rate", 2), ("chop_shape", 4), ("mix", 0.45));
        m.Add("Glitch", "Saw Chop Rise", ("sync", 1), ("length_note", 9), ("taps", 32), ("spread", 0.3), ("taper", 0.4), ("width", 0.9), ("chop", 0.8), ("chop_rate", 4), ("chop_shape", 2), ("mix", 0.4));

        m.Add("Space", "Slurm Cloud", ("sync", 1), ("length_note", 9), ("taps", 32), ("taper", -0.6), ("width", 1), ("slurm", 1), ("tone", -0.3), ("mix", 0.35));
        m.Add("Space", "Huge Wash (Return)", ("sync", 1), ("length_note", 10), ("taps", 64), ("taper", -0.5), ("width", 1), ("slurm", 0.8), ("feedback", 0.4), ("tone", -0.2), ("mix", 1));

        // This is the one preset here with sync 0, and it gives its length as length_ms (120).
        // Every other preset sets sync 1 and uses length_note instead.
        m.Add("Echo", "Slap Stack", ("sync", 0), ("length_ms", 120), ("taps", 3), ("taper", -0.6), ("width", 1), ("mix", 0.3));
        m.Add("Echo", "Tape Echo Wobble", ("sync", 1), ("length_note", 6), ("taps", 4), ("taper", -0.4), ("width", 0.5), ("feedback", 0.55), ("mod", 0.5), ("mod_rate", 0.7), ("tone", -0.5), ("mix", 0.3));
        m.Add("Echo", "Psy Lead Throw", ("sync", 1), ("length_note", 3), ("taps", 2), ("taper", -0.3), ("width", 1), ("feedback", 0.45), ("tone", 0.2), ("mix", 0.35));
    }
}
