/*
 * Registers factory presets for five devices. Each private method takes the shared Builder and
 * calls Device once with a string key to get a handle. It then adds presets in the order written.
 * Each preset has a category string, a display name and name/value tuples, and names only some of
 * the keys. The hybrid reverb presets use AddWithPatch, which takes an extra "factory:" string
 * before the tuples. Keys and categories are plain strings, so the compiler cannot catch a
 * misspelled one.
 */
namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// Builds the "granular" device: sixteen presets in six categories. Clouds, Shimmer, Stutter
    /// and Pitch Cascades have three each, and Reverse and Freeze have two each. Presets in a
    /// category are added one after another, so each category's name is repeated as a literal on
    /// consecutive calls.
    /// </summary>
    private static void GranularDevice(Builder b)
    {
        // This one handle takes every Add in the method, so all sixteen presets go through the
        // same "granular" device.
        var d = b.Device("granular");
        // Keys prefixed mod1_ or mod2_ form groups. In this method each group sets a shape, then
        // either a rate or a sync plus division pair, then one target key: position, size or
        // pitch. Here the group uses shape 6, rate 0.2 and targets position with 0.15. Keep a
        // group's keys together when editing so the prefix stays consistent.
        d.Add("Clouds", "Soft Cloud",
              ("position", 0.15), ("spray", 0.35), ("size", 220), ("size_spread", 0.3),
              ("density", 28), ("jitter", 0.8), ("pan_spread", 0.8),
              ("window", 2), ("shape", 0.3),
              ("mix", 0.5),
              ("mod1_shape", 6), ("mod1_rate", 0.2), ("mod1_position", 0.15));
        d.Add("Clouds", "Wide Pad",
              ("buffer", 6), ("position", 0.3), ("spray", 0.5), ("size", 600), ("density", 18),
              ("jitter", 1.0), ("pitch_spread", 0.15), ("pan_spread", 1.0),
              ("filter", 1), ("cutoff", 6000), ("feedback", 0.3),
              ("mix", 0.6),
              ("mod1_shape", 6), ("mod1_rate", 0.07), ("mod1_position", 0.2),
              ("mod2_shape", 0), ("mod2_rate", 0.13), ("mod2_size", 0.2));
        d.Add("Clouds", "Dust Cloud",
              ("size", 25), ("density", 120), ("spray", 0.6), ("jitter", 1.0),
              ("pan_spread", 1.0), ("window", 4), ("shape", 0.6),
              ("filter", 3), ("cutoff", 1200), ("cutoff_spread", 1.5),
              ("mix", 0.4));
        d.Add("Shimmer", "Octave Shimmer",
              ("pitch", 12), ("size", 350), ("density", 22),
              ("spray", 0.3), ("jitter", 0.7), ("pan_spread", 0.9),
              ("feedback", 0.55), ("fb_low_cut", 300), ("fb_high_cut", 9000),
              ("mix", 0.4));
        d.Add("Shimmer", "Fifths Shimmer",
              ("pitch_spread", 12), ("scale", 5), ("size", 400), ("density", 30),
              ("jitter", 0.8), ("pan_spread", 1.0), ("feedback", 0.6), ("fb_low_cut", 250),
              ("mix", 0.45));
        d.Add("Shimmer", "Reverse Shimmer",
              ("pitch", 12), ("reverse", 0.6), ("size", 500), ("density", 16),
              ("spray", 0.4), ("jitter", 0.8), ("pan_spread", 1.0),
              ("shape", 0.8), ("feedback", 0.45), ("fb_low_cut", 400),
              ("mix", 0.4));
        // All three Stutter presets set sync 1 with a division, jitter 0 and a buffer of 2 or 4,
        // unlike the free-running Clouds presets above them. This one uses division 4 and spray 0.
        d.Add("Stutter", "Sixteenth Stutter",
              ("buffer", 2), ("sync", 1), ("division", 4),
              ("size", 110), ("position", 0.02), ("spray", 0), ("jitter", 0),
              ("window", 1), ("shape", 0.8), ("pan_spread", 0.2),
              ("mix", 0.7));
        d.Add("Stutter", "Triplet Glitch",
              ("buffer", 2), ("sync", 1), ("division", 10), ("size", 70),
              ("spray", 0.15), ("jitter", 0), ("reverse", 0.3), ("pitch_spread", 12), ("scale", 6),
              ("window", 3), ("shape", 0.7), ("pan_spread", 0.6),
              ("mix", 0.6));
        // Here the mod2 group is also synced: mod2_sync 1 with mod2_division 5, instead of the
        // mod2_rate other groups use.
        d.Add("Stutter", "Eighth Chops",
              ("buffer", 4), ("sync", 1), ("division", 3),
              ("size", 180), ("position", 0.1), ("spray", 0.4), ("jitter", 0),
              ("window", 4), ("shape", 0.3), ("pan_spread", 0.5),
              ("mix", 0.65),
              ("mod2_shape", 5), ("mod2_sync", 1), ("mod2_division", 5), ("mod2_size", 0.3));
        d.Add("Reverse", "Reverse Texture",
              ("reverse", 1), ("size", 450), ("density", 16),
              ("position", 0.25), ("spray", 0.4), ("jitter", 0.6),
              ("pan_spread", 0.7), ("shape", 0.85), ("feedback", 0.25),
              ("mix", 0.5));
        d.Add("Reverse", "Backwards Swells",
              ("buffer", 8), ("reverse", 0.8), ("size", 1200), ("density", 6),
              ("spray", 0.3), ("shape", 0.9),
              ("pan_spread", 0.5),
              ("mix", 0.5));
        d.Add("Pitch Cascades", "Major Cascade",
              ("pitch_spread", 12), ("scale", 2), ("size", 180), ("density", 24),
              ("jitter", 0.5), ("spray", 0.25),
              ("pan_spread", 1.0), ("window", 1), ("feedback", 0.35),
              ("mix", 0.5),
              ("mod2_shape", 5), ("mod2_rate", 3), ("mod2_pitch", 0.25));
        d.Add("Pitch Cascades", "Pentatonic Rain",
              ("pitch", 12), ("pitch_spread", 12),
              ("scale", 4), ("size", 90), ("density", 40),
              ("window", 4), ("jitter", 1.0), ("pan_spread", 1.0),
              ("filter", 1), ("cutoff", 7000),
              ("mix", 0.45));
        d.Add("Pitch Cascades", "Falling Steps",
              ("scale", 1), ("size", 160), ("density", 20), ("spray", 0.2),
              ("pan_spread", 0.7), ("feedback", 0.3),
              ("mix", 0.5),
              ("mod1_shape", 3), ("mod1_sync", 1), ("mod1_division", 3), ("mod1_pitch", 0.5));
        // Both Freeze presets set buffer 3 and mix 1.0. No other preset in this method goes above
        // mix 0.7. This one also uses both modulation groups, with rates 0.05 and 0.11.
        d.Add("Freeze", "Freeze Drone",
              ("buffer", 3), ("position", 0.5), ("spray", 0.5), ("size", 900),
              ("size_spread", 0.4), ("density", 24), ("jitter", 1.0),
              ("pitch_spread", 0.1), ("pan_spread", 1.0),
              ("window", 2), ("shape", 0.2),
              ("filter", 1), ("cutoff", 4000), ("resonance", 0.1),
              ("mix", 1.0),
              ("mod1_shape", 6), ("mod1_rate", 0.05), ("mod1_position", 0.3),
              ("mod2_shape", 6), ("mod2_rate", 0.11), ("mod2_size", 0.25));
        d.Add("Freeze", "Frozen Choir",
              ("buffer", 3), ("pitch_spread", 12), ("scale", 6), ("size", 1500),
              ("density", 14), ("spray", 0.6), ("position", 0.4),
              ("pan_spread", 1.0), ("jitter", 1.0),
              ("mix", 1.0));
    }

    /// <summary>
    /// Builds the "hybridreverb" device: eight presets, all added through AddWithPatch. Presets
    /// with routing 0 or 1 also set algorithm 0, 1 or 2 plus blend and decay. The single routing 2
    /// preset sets only mix and bass_mono.
    /// </summary>
    private static void HybridReverb(Builder b)
    {
        // The handle is shared by every AddWithPatch below. The plain comments between calls only
        // group them visually; the category string passed in each call is what carries the
        // grouping.
        var d = b.Device("hybridreverb");
        // Natural
        d.AddWithPatch("Hybrid", "Room into Hall", "factory:medium-room",
              ("routing", 0), ("algorithm", 0),
              ("blend", 0.55), ("decay", 0.55), ("size", 0.7),
              ("mix", 0.3), ("pre_delay", 12));
        d.AddWithPatch("Hybrid", "Plate and Hall", "factory:bright-plate",
              ("routing", 1), ("algorithm", 0),
              ("blend", 0.4), ("decay", 0.5),
              ("mix", 0.28), ("low_cut", 180));
        d.AddWithPatch("Hybrid", "Vocal Space", "factory:chamber",
              ("routing", 1), ("algorithm", 0),
              ("blend", 0.35), ("decay", 0.4), ("pre_delay", 35),
              ("low_cut", 200), ("high_cut", 11000),
              ("mix", 0.25));
        // Shimmer
        d.AddWithPatch("Shimmer", "Heaven Hall", "factory:large-hall",
              ("routing", 0), ("algorithm", 1),
              ("blend", 0.6), ("decay", 0.75), ("shimmer", 0.6),
              ("pitch", 12), ("mix", 0.4), ("bass_mono", 1));
        // Uses the same "factory:cathedral" string as "Black Cathedral" below, so two presets name
        // one patch. Pitch here is 7, against 12 in "Heaven Hall".
        d.AddWithPatch("Shimmer", "Fifth Cloud", "factory:cathedral",
              ("routing", 1), ("algorithm", 1),
              ("blend", 0.7), ("decay", 0.8), ("shimmer", 0.5),
              ("pitch", 7), ("mix", 0.45));
        // Dark
        d.AddWithPatch("Dark", "Black Cathedral", "factory:cathedral",
              ("routing", 0), ("algorithm", 2),
              ("blend", 0.65), ("decay", 0.85),
              ("gravity", 0.4), ("damping", 4000),
              ("mix", 0.45));
        // Gravity -0.3 is the only negative value in this method, and width 1.4 is the only width
        // key here.
        d.AddWithPatch("Dark", "Spring Abyss", "factory:twin-spring",
              ("routing", 0), ("algorithm", 2),
              ("blend", 0.5), ("decay", 0.7),
              ("gravity", -0.3),
              ("mix", 0.4), ("width", 1.4));
        // Convo
        d.AddWithPatch("Convolution", "Real Room Only", "factory:small-room",
              ("routing", 2),
              ("mix", 0.2), ("bass_mono", 1));
    }

    /// <summary>
    /// Builds the "kick" device: nine presets. Eight set a tune value. Those with a note letter in
    /// the name pair it with that value: (E) 4, (F#) 6, (D) 2, (G) 7. The "808 Boom" preset sets
    /// follow 1 and no tune, so renaming or retuning the lettered presets means updating both name
    /// and value.
    /// </summary>
    private static void KickDesigner(Builder b)
    {
        var d = b.Device("kick");
        // Psytrance
        d.Add("Psytrance", "Full-On Kick (E)",
              ("tune", 4), ("pitch", 38), ("pitch_decay", 40), ("pitch_curve", 0.6),
              ("hold", 20), ("decay", 190), ("decay_curve", 0.4),
              ("click", 0.45), ("click_tone", 4000), ("click_decay", 5),
              ("drive", 0.35));
        d.Add("Psytrance", "Progressive Kick (F#)",
              ("tune", 6), ("pitch", 34), ("pitch_decay", 55), ("pitch_curve", 0.5),
              ("hold", 35), ("decay", 260),
              ("click", 0.3), ("click_tone", 3000),
              ("drive", 0.25));
        d.Add("Psytrance", "Dark Forest Kick (D)",
              ("tune", 2), ("pitch", 42), ("pitch_decay", 32), ("pitch_curve", 0.7),
              ("hold", 15), ("decay", 160),
              ("click", 0.55), ("click_type", 1), ("click_tone", 5500),
              ("drive", 0.5), ("shape", 0.2));
        d.Add("Psytrance", "Tight Rolling Kick (G)",
              ("tune", 7), ("pitch", 36), ("pitch_decay", 30),
              ("hold", 10), ("decay", 140), ("decay_curve", 0.55),
              ("click", 0.4), ("click_tone", 4500),
              ("drive", 0.3));
        // Techno
        d.Add("Techno", "Techno Thump",
              ("tune", 9), ("pitch", 30), ("pitch_decay", 60),
              ("hold", 40), ("decay", 420), ("decay_curve", 0.2),
              ("click", 0.25), ("click_tone", 2500),
              ("drive", 0.45), ("shape", 0.15));
        // Has the largest hold in this method at 120. Its decay of 900 is second only to the 808
        // preset's 1400.
        d.Add("Techno", "Rumble Source (long)",
              ("tune", 4), ("pitch", 28), ("pitch_decay", 70),
              ("hold", 120), ("decay", 900),
              ("click", 0.2),
              ("drive", 0.6));
        // House
        d.Add("House", "Deep House Kick",
              ("tune", 12), ("pitch", 26), ("pitch_decay", 75),
              ("hold", 30), ("decay", 330),
              ("click", 0.2), ("click_type", 2), ("click_tone", 1800),
              ("drive", 0.15));
        // Hard
        d.Add("Hard", "Distorted Hard Kick",
              ("tune", 5), ("pitch", 48), ("pitch_decay", 28), ("pitch_curve", 0.8),
              ("hold", 60), ("decay", 300),
              ("click", 0.6), ("click_type", 1), ("click_tone", 6000),
              ("drive", 0.9), ("shape", 0.4));
        // Hip-Hop
        d.Add("Hip-Hop", "808 Boom (follow note)",
              ("follow", 1), ("pitch", 14), ("pitch_decay", 50),
              ("hold", 80), ("decay", 1400), ("decay_curve", 0.15),
              ("click", 0.15),
              ("drive", 0.2));
    }

    /// <summary>
    /// Builds the "psybass" device: eight presets. Seven set the same ten keys: pattern, gate,
    /// accent, wave, sub, cutoff, resonance, env_amount, decay and drive. Pattern values 0 through
    /// 6 all appear, and pattern 1 is shared by "Rolling Full-On" and "Dark Fold Roll".
    /// </summary>
    private static void PsyBass(Builder b)
    {
        var d = b.Device("psybass");
        // Full-On
        d.Add("Full-On", "Rolling Full-On",
              ("pattern", 1), ("gate", 0.55), ("accent", 0.35),
              ("wave", 0), ("sub", 0.25),
              ("cutoff", 650), ("resonance", 0.3), ("env_amount", 0.55), ("decay", 95),
              ("drive", 0.35));
        d.Add("Full-On", "Gallop Punch",
              ("pattern", 2), ("gate", 0.6), ("accent", 0.4),
              ("wave", 2), ("sub", 0.2),
              ("cutoff", 750), ("resonance", 0.25), ("env_amount", 0.6), ("decay", 85),
              ("drive", 0.4));
        // Progressive
        d.Add("Progressive", "Offbeat Progressive",
              ("pattern", 3), ("gate", 0.7), ("accent", 0.2),
              ("wave", 0), ("sub", 0.4),
              ("cutoff", 500), ("resonance", 0.2), ("env_amount", 0.45), ("decay", 140),
              ("drive", 0.25));
        d.Add("Progressive", "Triplet Groove",
              ("pattern", 4), ("gate", 0.6), ("accent", 0.3),
              ("wave", 1), ("sub", 0.3),
              ("cutoff", 600), ("resonance", 0.3), ("env_amount", 0.5), ("decay", 120),
              ("drive", 0.3));
        // Dark
        d.Add("Dark", "Dark Fold Roll",
              ("pattern", 1), ("gate", 0.5), ("accent", 0.45),
              ("wave", 3), ("sub", 0.2),
              ("cutoff", 900), ("resonance", 0.45), ("env_amount", 0.7), ("decay", 70),
              ("drive", 0.6));
        d.Add("Dark", "Forest Gallop 2",
              ("pattern", 6), ("gate", 0.45), ("accent", 0.5),
              ("wave", 2), ("sub", 0.15),
              ("cutoff", 1100), ("resonance", 0.4), ("env_amount", 0.65), ("decay", 60),
              ("drive", 0.55));
        // Classic
        d.Add("Classic", "Goa Full 16ths",
              ("pattern", 5), ("gate", 0.5), ("accent", 0.3),
              ("wave", 0), ("sub", 0.2),
              ("cutoff", 800), ("resonance", 0.35), ("env_amount", 0.6), ("decay", 90),
              ("drive", 0.3));
        // Differs from the other seven presets here. It uses pattern 0 and gate 1.0, omits accent,
        // and adds glide 30, the only glide key in this method.
        d.Add("Classic", "Plain Mono Bass (notes)",
              ("pattern", 0), ("gate", 1.0),
              ("wave", 0), ("sub", 0.35),
              ("cutoff", 900), ("resonance", 0.2), ("env_amount", 0.4), ("decay", 220),
              ("drive", 0.2), ("glide", 30));
    }

    /// <summary>
    /// Builds the "kbcheck" device: six presets, each setting split and duck. The two Analyse
    /// presets set duck 0 and leave out release and range. The four ducking presets add both keys,
    /// and range is 1 only in the Techno preset.
    /// </summary>
    private static void KickBassCheck(Builder b)
    {
        var d = b.Device("kbcheck");
        // Split values across these presets run from 90 to 150. This one uses 140, the same as
        // "Whole Bass Pump".
        d.Add("Analyse", "Analyse Only", ("split", 140), ("duck", 0));
        d.Add("Analyse", "Sub Focus (90 Hz)", ("split", 90), ("duck", 0));
        // Duck 0.8 with release 60 and range 0. "Tight Full-On Duck" below goes to duck 0.95 with
        // a shorter release of 40.
        d.Add("Psytrance", "Rolling Bass Duck", ("split", 120), ("duck", 0.8), ("release", 60), ("range", 0));
        d.Add("Psytrance", "Tight Full-On Duck", ("split", 100), ("duck", 0.95), ("release", 40), ("range", 0));
        d.Add("Progressive", "Gentle Duck", ("split", 150), ("duck", 0.45), ("release", 140), ("range", 0));
        // The only preset here with range 1. Its release of 180 is also the longest in this
        // method.
        d.Add("Techno", "Whole Bass Pump", ("split", 140), ("duck", 0.6), ("release", 180), ("range", 1));
    }
}
