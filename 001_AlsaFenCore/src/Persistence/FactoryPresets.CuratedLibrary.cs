/*
 * Registers a second batch of curated factory presets, one device at a time, through the Builder
 * passed in. For each device, Library2 asks the builder for a handle by a string key and then
 * calls Add on that handle once per preset, giving a category, a display name and a list of
 * parameter key/value pairs. Each preset sets only some of its device's keys. The method reads no
 * state and returns nothing, so its whole effect is the sequence of Add calls made on b.
 */
namespace AlsaFen.Core.Persistence;

/// <summary>
/// Curated factory presets per device. Param values are the raw machine values (same
/// indices the device uses for state <c>paramN</c>), so applying one is just writing
/// the <c>params</c> values — maximum reuse, zero engine change.
/// </summary>
public static partial class FactoryPresets
{
    /// <summary>
    /// Device keys and parameter names are plain strings, so the compiler does not catch a
    /// misspelled key. Any check on them happens only inside Builder.
    /// </summary>
    private static void Library2(Builder b)
    {
        var sm = b.Device("sampler");
        // Index: 0 Mode, 1 Transpose, 2 Fine, 3 Reverse, 4 LoopOn, 5 LoopMode,
        // 6 LoopStart, 7 LoopEnd, 8 LoopXfade, 9 Attack, 10 Decay, 11 Sustain,
        // 12 Release, 13 FilterOn, 14 Cutoff, 15 FilterVel, 16 VelSens, 17 Voices,
        // 18 FilterType, 19 Resonance, 20 FilterSlope, 21 FilterEnv, 22 FAttack,
        // 23 FDecay, 24 FSustain, 25 FRelease, 26 AmpLfo, 27 AmpLfoRateHz,
        // 28 AmpLfoDepth, 29 PitchLfo, 30 PitchLfoRateHz, 31 PitchLfoDepth,
        // 32 Detune, 33 PreDelay, 34 SliceCount, 35 SlicePlay.
        sm.Add("Drums", "Tight Drum Hit", ("mode", 1), ("attack", 0.001), ("decay", 0.4), ("sustain", 0.0), ("release", 0.05), ("vel_sens", 0.8), ("voices", 8));
        // Both Drums presets pair mode 1 with sustain 0. The FX presets below also use mode 1,
        // while Keys, Pads and Bass use mode 0 and Slices use mode 2.
        sm.Add("Drums", "Kick Pitch Drop", ("mode", 1), ("pitch_env", 24), ("p_attack", 0.0), ("p_decay", 0.06), ("p_sustain", 0.0), ("attack", 0.001), ("decay", 0.5), ("sustain", 0.0), ("vel_sens", 0.6), ("voices", 1));
        sm.Add("Keys", "Velocity Keys", ("mode", 0), ("attack", 0.003), ("decay", 1.5), ("sustain", 0.6), ("release", 0.4), ("filter_on", 1), ("cutoff", 6000), ("filter_vel", 24), ("vel_sens", 0.8));
        // Loop presets keep loop_start below loop_end as fractions between 0 and 1: 0.30 to 0.80
        // here and 0.2 to 0.6 in Ping-Pong Loop, which is the only one that sets loop_mode to 1.
        sm.Add("Pads", "Looped Pad", ("mode", 0), ("loop_on", 1), ("loop_start", 0.30), ("loop_end", 0.80), ("loop_crossfade", 0.25), ("attack", 1.2), ("sustain", 1.0), ("release", 2.5), ("filter_on", 1), ("cutoff", 4000));
        sm.Add("Pads", "Ping-Pong Loop", ("mode", 0), ("loop_on", 1), ("loop_mode", 1), ("loop_start", 0.2), ("loop_end", 0.6), ("loop_crossfade", 0.1), ("attack", 0.5), ("sustain", 1.0), ("release", 1.5));
        // Slice presets pair mode 2 with slice_count (32 here, 16 in the next preset) and differ
        // in slice_play, 0 versus 2.
        sm.Add("Slices", "Slice 32 Gate", ("mode", 2), ("slice_count", 32), ("slice_play", 0), ("attack", 0.001), ("release", 0.02));
        sm.Add("Slices", "Slice Mono Chops", ("mode", 2), ("slice_count", 16), ("slice_play", 2), ("attack", 0.001), ("release", 0.03));
        // Negative values such as transpose -12 are written as signed literals next to fractional
        // ones, so the values Add accepts must carry both sign and fraction.
        sm.Add("Bass", "Sub Sample Bass", ("mode", 0), ("transpose", -12), ("filter_on", 1), ("cutoff", 400), ("resonance", 1.2), ("filter_env", 18), ("f_decay", 0.2), ("voices", 1), ("attack", 0.002), ("sustain", 1), ("release", 0.08));
        // Both FX presets set filter_type 1 with a low cutoff, 250 here and 200 in Reverse Riser.
        // Reverse Riser is the only sampler preset that sets reverse, f_attack and f_sustain.
        sm.Add("FX", "Vocal Chop Gate", ("mode", 1), ("attack", 0.002), ("decay", 0.25), ("sustain", 0), ("release", 0.05), ("filter_on", 1), ("filter_type", 1), ("cutoff", 250));
        sm.Add("FX", "Reverse Riser", ("mode", 1), ("reverse", 1), ("attack", 0.5), ("sustain", 1), ("release", 0.2), ("filter_on", 1), ("filter_type", 1), ("cutoff", 200), ("filter_env", 36), ("f_attack", 2.0), ("f_sustain", 1));

        var ws = b.Device("shaper");
        // Every shaper preset gives exactly eight points, p1 to p8. Their x values rise from 0 to
        // 1, for example 0, 0.3, 0.6, 0.8, 0.9, 0.95, 0.98, 1 here, and their y values stay within
        // -1 to 1. A new point should be placed to keep that ordering.
        ws.Add("Synced", "8-Bar Rise", ("sync", 1), ("division", 0), ("curve", 1), ("bipolar", 0),
            ("p1_x", 0), ("p1_y", -1), ("p2_x", 0.3), ("p2_y", -0.7), ("p3_x", 0.6), ("p3_y", -0.2),
            ("p4_x", 0.8), ("p4_y", 0.4), ("p5_x", 0.9), ("p5_y", 0.8), ("p6_x", 0.95), ("p6_y", 1), ("p7_x", 0.98), ("p7_y", 1), ("p8_x", 1), ("p8_y", 1));
        // The gate shape holds y at 1 up to x 0.4, drops to -1 by x 0.45, stays there through x
        // 0.96 and returns to 1 at x 1.
        ws.Add("Synced", "Psy Gate 1/16", ("sync", 1), ("division", 7), ("curve", 2), ("bipolar", 0),
            ("p1_x", 0), ("p1_y", 1), ("p2_x", 0.4), ("p2_y", 1), ("p3_x", 0.45), ("p3_y", -1), ("p4_x", 0.9), ("p4_y", -1),
            ("p5_x", 0.92), ("p5_y", -1), ("p6_x", 0.94), ("p6_y", -1), ("p7_x", 0.96), ("p7_y", -1), ("p8_x", 1), ("p8_y", 1));
        ws.Add("Synced", "Kick Duck 1/4", ("sync", 1), ("division", 5), ("curve", 1), ("bipolar", 0),
            ("p1_x", 0), ("p1_y", -1), ("p2_x", 0.1), ("p2_y", -0.6), ("p3_x", 0.25), ("p3_y", 0.4), ("p4_x", 0.4), ("p4_y", 0.9),
            ("p5_x", 0.6), ("p5_y", 1), ("p6_x", 0.75), ("p6_y", 1), ("p7_x", 0.9), ("p7_y", 1), ("p8_x", 1), ("p8_y", 1));
        // This is the only shaper preset with bipolar 1, and its y values alternate in sign from
        // point to point.
        ws.Add("Synced", "Galloping 1/8 T", ("sync", 1), ("division", 11), ("curve", 1), ("bipolar", 1),
            ("p1_x", 0), ("p1_y", 1), ("p2_x", 0.2), ("p2_y", 0.3), ("p3_x", 0.33), ("p3_y", -0.6), ("p4_x", 0.5), ("p4_y", 0.8),
            ("p5_x", 0.66), ("p5_y", -0.4), ("p6_x", 0.8), ("p6_y", 0.6), ("p7_x", 0.9), ("p7_y", -0.8), ("p8_x", 1), ("p8_y", 1));

        var sh = b.Device("randomsh");
        // The three synced presets set sync 1 with a division index. Only this one and Triplet
        // Glitch set chance, and only Bar Wander sets slew.
        sh.Add("Synced", "Psy S&H 1/16", ("sync", 1), ("division", 7), ("mode", 0), ("chance", 1), ("amount", 0.8), ("bipolar", 1));
        sh.Add("Synced", "Bar Wander", ("sync", 1), ("division", 3), ("mode", 1), ("slew", 400), ("amount", 0.6), ("bipolar", 1));
        sh.Add("Glitch", "Triplet Glitch", ("sync", 1), ("division", 11), ("mode", 0), ("chance", 0.4), ("amount", 1), ("bipolar", 0));
        // Analog Drift is the only preset here without sync; it gives a free rate of 0.3 instead
        // of a division.
        sh.Add("Drift", "Analog Drift", ("rate", 0.3), ("mode", 2), ("amount", 0.15), ("bipolar", 1));

        var ef = b.Device("envfollow");
        // In every follower preset, attack is smaller than release: 1/120, 5/60, 20/400 and
        // 0.5/30.
        ef.Add("Dynamics", "Kick Follower", ("gain", 6), ("attack", 1), ("release", 120), ("amount", 1));
        ef.Add("Dynamics", "Groove Tracker", ("gain", 3), ("attack", 5), ("release", 60), ("amount", 0.8));
        ef.Add("Dynamics", "Vocal Rider", ("gain", 0), ("attack", 20), ("release", 400), ("amount", 0.7));
        ef.Add("Dynamics", "Hat Sparkle", ("gain", 12), ("attack", 0.5), ("release", 30), ("amount", 1));

        var ch = b.Device("chord");
        // Presets set three or four shift keys. Minor 7 Stab writes shift4 as 0 and Phrygian
        // Cluster writes shift3 as 0. Octave Fifth Stack is the only one with a negative shift,
        // -12.
        ch.Add("Electronic", "Minor 7 Stab", ("shift1", 3), ("shift2", 7), ("shift3", 10), ("shift4", 0));
        ch.Add("Electronic", "Phrygian Cluster", ("shift1", 1), ("shift2", 7), ("shift3", 0));
        ch.Add("Electronic", "Sus2 Fifths", ("shift1", 2), ("shift2", 7), ("shift3", 14));
        ch.Add("Electronic", "Octave Fifth Stack", ("shift1", -12), ("shift2", 7), ("shift3", 12), ("shift4", 19));

        var nl = b.Device("notelength");
        // Modes 0 and 2 are paired with sync, division and gate, while mode 1 in Short Plucks is
        // paired with a length of 90 instead.
        nl.Add("Psy", "Psy Bass 1/16", ("mode", 0), ("sync", 1), ("division", 0), ("gate", 0.7));
        nl.Add("Psy", "Short Plucks", ("mode", 1), ("length", 90));
        nl.Add("Psy", "Legato Lead", ("mode", 2), ("sync", 1), ("division", 2), ("gate", 1.2));

        var vp = b.Device("velocity");
        // Mode 1 uses drive with a low/high pair (80 below 120). Mode 2 in Machine Tight uses a
        // single offset of 110. Both add a small random value.
        vp.Add("Psy", "Rolling Bass Accent", ("mode", 1), ("drive", 1.2), ("low", 80), ("high", 120), ("random", 6));
        vp.Add("Psy", "Machine Tight", ("mode", 2), ("offset", 110), ("random", 2));

        var rd = b.Device("random");
        // Chance values are fractions below 1 (0.3, 0.25, 0.1), and range grows from 7 to 12 to 24
        // across the three presets.
        rd.Add("Psy", "Fifth Jumps", ("chance", 0.3), ("range", 7), ("sign", 0));
        rd.Add("Psy", "Octave Down Sometimes", ("chance", 0.25), ("range", 12), ("sign", 2));
        rd.Add("Psy", "Rare Glitch", ("chance", 0.1), ("range", 24), ("sign", 0));

        var ap = b.Device("arpstep");
        // All arp presets use mode 0 and vary rate, direction, octaves and gate. Only Ratchet Up
        // adds a ratchet key.
        ap.Add("Psy", "Psy Arp 1/16", ("mode", 0), ("rate", 3), ("direction", 0), ("octaves", 2), ("gate", 0.5));
        ap.Add("Psy", "Triplet Arp", ("mode", 0), ("rate", 6), ("direction", 2), ("octaves", 1), ("gate", 0.6));
        ap.Add("Psy", "Ratchet Up", ("mode", 0), ("rate", 2), ("direction", 0), ("octaves", 2), ("ratchet", 2), ("gate", 0.4));
        ap.Add("Psy", "Random Sparkle", ("mode", 0), ("rate", 4), ("direction", 4), ("octaves", 3), ("gate", 0.3));

        var ut = b.Device("utility");
        // Each utility preset sets just one or two keys, so a preset here changes only width, gain
        // or pan.
        ut.Add("Mixing", "Bass Mono", ("mono", 1), ("width", 0));
        ut.Add("Mixing", "Extra Wide", ("width", 1.6));
        ut.Add("Mixing", "Gain Staging −12", ("gain", -12));
        ut.Add("Mixing", "Right Only", ("pan", 1));

        var fl = b.Device("filter");
        // The three filter presets with mode 0 or 1 use slope 1, and the mode 2 band pass uses
        // slope 0. Resonance ranges from 0.7 up to 8.0 in Acid Peak.
        fl.Add("Electronic", "Kick Rumble Cut", ("mode", 1), ("cutoff", 35), ("slope", 1), ("resonance", 0.7));
        fl.Add("Electronic", "Bass Low Pass 200", ("mode", 0), ("cutoff", 200), ("slope", 1), ("resonance", 0.9));
        fl.Add("Electronic", "Acid Peak", ("mode", 0), ("cutoff", 900), ("slope", 1), ("resonance", 8.0));
        fl.Add("Electronic", "Band Pass Radio", ("mode", 2), ("cutoff", 1500), ("resonance", 2.0), ("slope", 0));

        var cp = b.Device("compressor");
        // Two compressor presets rely on auto_makeup 1 and two set a fixed makeup (2 and 10). Only
        // FX Squash Parallel sets mix, at 0.35.
        cp.Add("Psy", "Psy Bass Glue", ("threshold", -20), ("ratio", 4), ("attack", 3), ("release", 60), ("knee", 4), ("auto_makeup", 1));
        cp.Add("Psy", "Lead Leveler", ("threshold", -18), ("ratio", 3), ("attack", 10), ("release", 150), ("detector", 1), ("auto_makeup", 1));
        cp.Add("Psy", "Kick Snap", ("threshold", -12), ("ratio", 6), ("attack", 25), ("release", 80), ("knee", 2), ("makeup", 2));
        cp.Add("Psy", "FX Squash Parallel", ("threshold", -35), ("ratio", 10), ("attack", 1), ("release", 100), ("makeup", 10), ("mix", 0.35));

        var bs = b.Device("bufferstutter");
        // Every stutter preset sets sync 1. Wobbling Divisor is the only one that sets divisor_lfo
        // and divisor_rate, and Half-Bar Freeze is the only one that sets freeze.
        bs.Add("Psy", "Psy Roll 1/32", ("sync", 1), ("division", 1), ("divisor", 2), ("smooth", 0.03));
        bs.Add("Psy", "Half-Bar Freeze", ("sync", 1), ("division", 8), ("divisor", 1), ("freeze", 1));
        bs.Add("Psy", "Wobbling Divisor", ("sync", 1), ("division", 5), ("divisor", 6), ("divisor_lfo", 0.6), ("divisor_rate", 0.5));
        bs.Add("Psy", "Triplet Chop", ("sync", 1), ("division", 4), ("divisor", 3), ("smooth", 0.05));

        var rs = b.Device("resonators");
        // Each preset gives base_note plus four pitches, r2 to r5. They ascend here and in
        // Metallic Psy Ring, but Long Drone Body lists them as 12, 7, 19, 24.
        rs.Add("Psy", "Phrygian Resonance", ("base_note", 52), ("r2_pitch", 1), ("r3_pitch", 7), ("r4_pitch", 12), ("r5_pitch", 13), ("decay", 0.7), ("mix", 0.4));
        rs.Add("Psy", "Metallic Psy Ring", ("base_note", 64), ("r2_pitch", 6), ("r3_pitch", 11), ("r4_pitch", 17), ("r5_pitch", 23), ("decay", 0.3), ("color", 0.8), ("mix", 0.35));
        rs.Add("Psy", "Long Drone Body", ("base_note", 40), ("r2_pitch", 12), ("r3_pitch", 7), ("r4_pitch", 19), ("r5_pitch", 24), ("decay", 0.95), ("const", 1), ("mix", 0.5));

        var vc = b.Device("vocoder");
        // Only Alien Voice sets carrier_note, paired with carrier 1. The other presets use carrier
        // 3 and carrier 0 without it.
        vc.Add("Psy", "Alien Voice", ("carrier", 1), ("carrier_note", 36), ("bands", 24), ("formant", -5), ("release", 40), ("mix", 1.0));
        vc.Add("Psy", "Pitch Track Robot", ("carrier", 3), ("bands", 32), ("formant", 0), ("enhance", 1), ("mix", 1.0));
        vc.Add("Psy", "Noise Breath", ("carrier", 0), ("bands", 16), ("unvoiced", 0.6), ("release", 120), ("mix", 0.7));

        var mp = b.Device("micropitch");
        // Every micropitch preset mirrors pitch_left and pitch_right (-6/6, -11/11, -15/15, -4/4)
        // and keeps delay_right above delay_left.
        mp.Add("Psy", "Lead Widener", ("mix", 0.35), ("pitch_left", -6), ("pitch_right", 6), ("delay_left", 8), ("delay_right", 14), ("feedback", 5), ("width", 150));
        mp.Add("Psy", "Vocal Thickener", ("mix", 0.30), ("pitch_left", -11), ("pitch_right", 11), ("delay_left", 18), ("delay_right", 27), ("feedback", 10), ("tone", 7000));
        mp.Add("Psy", "Wide Pad Chorus", ("mix", 0.50), ("pitch_left", -15), ("pitch_right", 15), ("delay_left", 25), ("delay_right", 40), ("feedback", 25), ("width", 200));
        mp.Add("Psy", "Subtle Air", ("mix", 0.20), ("pitch_left", -4), ("pitch_right", 4), ("delay_left", 5), ("delay_right", 9), ("feedback", 0), ("tone", 12000));

        var mb = b.Device("multiband");
        // Keys are prefixed by band (low_, mid_, high_), and each preset sets threshold and ratio
        // for only one band. The crossover pairs keep low_freq below high_freq, at 110/3000 and
        // 250/4000.
        mb.Add("Psy", "Psy Bass Control", ("low_above_thr", -18), ("low_above_ratio", 4), ("low_attack", 5), ("low_release", 60), ("low_freq", 110), ("high_freq", 3000));
        mb.Add("Psy", "Lead Air Lift", ("high_below_thr", -40), ("high_below_ratio", 0.5), ("high_gain", 2.0), ("high_freq", 4000), ("amount", 0.7));
        mb.Add("Psy", "Mid Tamer", ("mid_above_thr", -20), ("mid_above_ratio", 3), ("mid_attack", 10), ("mid_release", 120), ("low_freq", 250), ("high_freq", 4000));

        var mx = b.Device("maximizer");
        // Both maximizer presets keep ceiling just under 0 (-0.3 and -0.5) and use oversampling 2.
        // Their target, -7 here and -9 below, is the number in each preset's name.
        mx.Add("Psy", "Psytrance Master −7", ("threshold", -8), ("ceiling", -0.3), ("mode", 3), ("character", 0.6), ("transients", 0.5), ("oversampling", 2), ("target", -7));
        mx.Add("Psy", "Progressive Master −9", ("threshold", -6), ("ceiling", -0.5), ("mode", 1), ("character", 0.5), ("transients", 0.4), ("oversampling", 2), ("target", -9));
    }
}
