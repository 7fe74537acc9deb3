/*
 * Fills the factory preset library with modulation presets and doubler presets, using a builder
 * that each method receives. Each method asks the builder for a handle by device key, then adds
 * presets to it as a category, a display name and key/value parameter pairs. Modulators covers the
 * lfo, envelope, shaper, randomsh, expression and envfollow devices, and Doubler covers the
 * doubler. Most entries are literal values, but the LFO presets are copied from LfoPresets and the
 * shapes go through AddShape.
 */
namespace AlsaFen.Core.Persistence;

/// <summary>
/// Ships with the app — the library's default contents.
/// </summary>
public static partial class FactoryPresets
{
    // Modulation — shaping a control signal rather than the sound itself.
    private static void Modulators(FactoryPresets.Builder b)
    {
        // The LFO presets are not listed here. Each entry of LfoPresets.FactoryPresets is copied
        // across with its own category, name and parameters, so editing that list changes what
        // this device ships with.
        var lfo = b.Device("lfo");
        foreach (var p in LfoPresets.FactoryPresets)
            lfo.Add(p.Category, p.Name, p.Params);

        // Each envelope preset lists only the keys it sets. Only Gate adds velocity, the two loops
        // add loop set to 1, and Duck adds depth.
        var env = b.Device("envelope");
        env.Add("Shapes", "Pluck",
            ("attack", 0.001), ("decay", 0.2),  ("sustain", 0),   ("release", 0.1));
        env.Add("Shapes", "Swell",
            ("attack", 1.5),   ("decay", 0.5),  ("sustain", 1),   ("release", 1.2));
        // Zero attack and decay with sustain 1 reach full level at once and hold it. The 0.01
        // release keeps the cut-off short once the note ends.
        env.Add("Shapes", "Gate",
            ("attack", 0),     ("decay", 0),    ("sustain", 1),   ("release", 0.01), ("velocity", 0));
        env.Add("Shapes", "Slow Fade",
            ("attack", 0.01),  ("decay", 4),    ("sustain", 0.2), ("release", 2));
        // Looping, for modulation rather than note shapes
        env.Add("Loops", "Loop Pulse",
            ("attack", 0.03),  ("decay", 0.2),  ("sustain", 0),   ("release", 0.05), ("loop", 1));
        env.Add("Loops", "Loop Swell",
            ("attack", 0.8),   ("decay", 0.8),  ("sustain", 0),   ("release", 0.2),  ("loop", 1));
        // Depth below zero flips it: the sound ducks when it fires instead of swelling.
        env.Add("Inverted", "Duck",
            ("attack", 0.001), ("decay", 0.3),  ("sustain", 0),   ("release", 0.1),  ("depth", -1));

        // Every shape passes eight points between -1 and 1, then two integers, an empty array and
        // the shaper handle by ref, all handed to AddShape.
        var shaper = b.Device("shaper");
        // The points step evenly by 2/7 from -1 to 1: -1 + 2/7 ≈ -0.714, then -0.429, and so on up
        // to 1.
        AddShape("Basic", "Ramp Up",       [-1, -0.714, -0.429, -0.143, 0.143, 0.429, 0.714, 1], 0, 3, [], ref shaper);
        AddShape("Basic", "Triangle",      [-1, -0.5, 0, 0.5, 1, 0.5, 0, -0.5], 0, 3, [], ref shaper);
        AddShape("Basic", "Smooth Wave",   [0, 0.707, 1, 0.707, 0, -0.707, -1, -0.707], 1, 3, [], ref shaper);
        AddShape("Steps", "Four Steps",    [-1, -1,   -0.33, -0.33,  0.33, 0.33,  1, 1],  2, 3, [], ref shaper);
        AddShape("Steps", "Melody Steps",  [-0.5, 0.25, -0.25, 0.75, 0,    1,  -1,   0.5],  2, 2, [], ref shaper);
        AddShape("Rhythmic", "Duck",       [-1,  -0.2,  0.4,  0.75, 0.9,  1,   1,    1],    1, 5, [], ref shaper);
        AddShape("Rhythmic", "Gate 1/8",   [1,   1,    -1,   -1,    1,    1,   -1,  -1],     2, 4, [], ref shaper);
        AddShape("Rhythmic", "Bounce",     [1,  -1,     0.5, -1,     0.2, -1,    0,   -1],     1, 3, [], ref shaper);

        // Mode values follow the trailing comments: 0 is S&H, 1 is smooth and 2 is brown. Stepped
        // presets set sync 1 and a division, where 7 gives 1/16 and 6 is used for the 1/8 preset.
        // Smooth presets set a rate instead.
        var sh = b.Device("randomsh");
        sh.Add("Stepped", "S&H 1/16",
            ("mode", 0), ("sync", 1), ("division", 7));                     // mode: S&H; division: 1/16
        sh.Add("Stepped", "S&H 1/8 Unipolar",
            ("mode", 0), ("sync", 1), ("division", 6), ("bipolar", 0));
        sh.Add("Stepped", "Sparse Glitch",
            ("mode", 0), ("sync", 1), ("division", 7), ("chance", 0.3));
        sh.Add("Smooth", "Smooth Wander",
            ("mode", 1), ("rate", 0.5));                                    // mode: smooth
        sh.Add("Smooth", "Slow Drift",
            ("mode", 2), ("rate", 0.1));                                    // mode: brown
        sh.Add("Smooth", "Jittery",
            ("mode", 1), ("rate", 12), ("amount", 0.3));

        var exp = b.Device("expression");
        // Source values follow the trailing comments and preset names: 0 velocity, 1 mod wheel, 2
        // aftertouch, 3 pitch bend, 4 a CC and 5 pitch. Source 4 presets also need a cc number, 74
        // or 2 here.
        exp.Add("Controllers", "Mod Wheel",       ("source", 1));             // mod wheel
        exp.Add("Controllers", "Aftertouch",      ("source", 2), ("smoothing", 30));
        exp.Add("Controllers", "Pitch Bend",      ("source", 3));
        exp.Add("Controllers", "Brightness CC74", ("source", 4), ("cc", 74));
        exp.Add("Controllers", "Breath CC2",      ("source", 4), ("cc", 2), ("smoothing", 20));
        exp.Add("Notes",       "Velocity",            ("source", 0));        // velocity
        exp.Add("Notes",       "Velocity Soft Curve", ("source", 0), ("curve", -0.5));
        exp.Add("Notes",       "Key Tracking",        ("source", 5));        // pitch

        var ef = b.Device("envfollow");
        // Attack and release grow together from Fast to Slow Swell. Ducking Source is the only
        // preset that adds a gain of 6.
        ef.Add("Response", "Fast",       ("attack", 1), ("release", 50));
        ef.Add("Response", "Smooth",     ("attack", 10), ("release", 400));
        ef.Add("Response", "Slow Swell", ("attack", 200), ("release", 1500));
        ef.Add("Ducking",  "Ducking Source", ("gain", 6), ("attack", 2), ("release", 150));
    }

    // Doubling — a double fattens a sound: these are the starting points for each
    // instrument family, so a newcomer is making things sound better in the first minute.
    //
    // Parameter keys are doubling's own: voices (0 Double · 1 Wide Double · 2 Quad Double ·
    // 3 Thick Chorus), delay, detune (in cents), humanize, width, low_cut,
    // high_cut, level, mix, doubles_only.
    private static void Doubler(FactoryPresets.Builder b)
    {
        // Each preset passes only the keys it sets, so entries differ in which of the documented
        // keys they carry.
        var d = b.Device("doubler");

        // Vocals, guitars and synths.
        d.Add("Vocals",  "Natural Double",
            ("voices", 0), ("delay", 16), ("detune", 7), ("humanize", 0.45), ("width", 0.6), ("low_cut", 150), ("high_cut", 12000), ("level", -3));
        d.Add("Vocals",  "Wide Pop Double",
            ("voices", 1), ("delay", 18), ("detune", 9), ("humanize", 0.4), ("width", 0.9), ("low_cut", 150), ("high_cut", 14000), ("level", -2));
        d.Add("Vocals",  "Thick Chorus Vocal",
            ("voices", 3), ("delay", 22), ("detune", 14), ("humanize", 0.6), ("width", 1), ("low_cut", 180), ("high_cut", 11000), ("level", -4));
        d.Add("Vocals",  "Tight Backing",
            ("voices", 1), ("delay", 10), ("detune", 5), ("humanize", 0.25), ("width", 0.75), ("low_cut", 200), ("high_cut", 10000), ("level", -6));
        d.Add("Guitars", "Rhythm Guitar Stack",
            ("voices", 1), ("delay", 24), ("detune", 6), ("humanize", 0.5), ("width", 1), ("low_cut", 90), ("high_cut", 16000), ("level", -1));
        d.Add("Guitars", "Four Guitarists",
            ("voices", 3), ("delay", 28), ("detune", 8), ("humanize", 0.7), ("width", 1), ("low_cut", 90), ("high_cut", 15000), ("level", -3));
        // Analog Spread sets low_cut but no high_cut. Slapback Twin below sets neither.
        d.Add("Synths",  "Analog Spread",
            ("voices", 1), ("delay", 12), ("detune", 18), ("humanize", 0.3), ("width", 1), ("low_cut", 120), ("level", -2));
        d.Add("Synths",  "Ensemble Pad",
            ("voices", 3), ("delay", 30), ("detune", 22), ("humanize", 0.8), ("width", 1), ("low_cut", 200), ("high_cut", 9000), ("level", -4));

        // Creative: a slapback double, and a wet-only haze meant for a return.
        d.Add("Creative", "Slapback Twin",
            ("voices", 0), ("delay", 60), ("detune", 0), ("humanize", 0.15), ("width", 0.4), ("level", -5));
        // This is the only preset that sets doubles_only and mix. It also has the largest detune,
        // 35 cents, and humanize at its top value of 1.
        d.Add("Creative", "Detuned Haze (Return)",
            ("voices", 3), ("delay", 40), ("detune", 35), ("humanize", 1), ("width", 1), ("low_cut", 250), ("high_cut", 7000), ("doubles_only", 1), ("mix", 1));
    }
}
