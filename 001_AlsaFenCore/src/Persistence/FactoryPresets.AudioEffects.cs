/*
 * Fills the built-in preset library with presets for the audio-effect devices. The work is one
 * flat sequence of blocks. Each block calls Device on the Builder argument with a device id
 * string. It then records presets on the returned object, each as a category, a display name and a
 * list of (parameter key, value) tuples. Convolution presets also pass a patch reference string
 * through AddWithPatch. Parameter keys and the scale of their values are chosen per device, so the
 * same key can carry very different numbers in different blocks.
 */
namespace AlsaFen.Core.Persistence;

/// <summary>
/// The built-in device preset library.
/// </summary>
public static partial class FactoryPresets
{
    /// <summary>
    /// Runs top to bottom with no branching or return value. The result of each Device call is used
    /// only by the Add or AddWithPatch calls directly below it, up to the next Device call. Within
    /// every block in this method, the presets of one category sit in one contiguous run. Each
    /// preset lists only the keys it sets, so presets of the same device often name different
    /// subsets of keys.
    /// </summary>
    private static void AudioEffects(Builder b)
    {
        // The utility presets pass decimal values such as 1.0 and -1.0. Some preset names state
        // the value they carry, so the name and the tuple have to be edited together.
        var util = b.Device("utility");
        util.Add("Stereo", "Mono", ("mono", 1.0));
        util.Add("Stereo", "Wide", ("width", 1.5));
        util.Add("Stereo", "Narrow", ("width", 0.5));
        util.Add("Stereo", "Left Only", ("pan", -1.0));
        // "Cut 6 dB" and "Boost 6 dB" differ only in the sign of gain, -6.0 against 6.0.
        util.Add("Gain", "Cut 6 dB", ("gain", -6.0));
        util.Add("Gain", "Boost 6 dB", ("gain", 6.0));
        // Phase Flip is the only utility preset with two tuples, setting phase_left and
        // phase_right both to 1.0.
        util.Add("Gain", "Phase Flip", ("phase_left", 1.0), ("phase_right", 1.0));

        // Delay presets use one of two timing styles. Rhythmic ones and Dub Delay set sync 1.0
        // together with a division index. Slapback, Wide Doubler and Long Ambient give a time
        // value instead and set no sync key.
        var delay = b.Device("delay");
        delay.Add("Rhythmic", "Quarter Note",
            ("sync", 1.0), ("division", 5), ("feedback", 0.35), ("mix", 0.25));
        delay.Add("Rhythmic", "Dotted Eighth",
            ("sync", 1.0), ("division", 3), ("feedback", 0.40), ("mix", 0.25), ("high_cut", 6000));
        delay.Add("Rhythmic", "Ping Pong Eighths",
            ("sync", 1.0), ("division", 2), ("feedback", 0.45), ("ping_pong", 1.0), ("mix", 0.30));
        delay.Add("Rhythmic", "Triplet Bounce",
            ("sync", 1.0), ("division", 1), ("feedback", 0.30), ("ping_pong", 1.0), ("mix", 0.25));
        delay.Add("Short", "Slapback",
            ("time", 110), ("feedback", 0.10), ("mix", 0.25), ("high_cut", 5000));
        // Feedback is written out as 0.0 rather than left out. The name "Wide Doubler" is used
        // again under the chorus device, so preset names repeat across device ids and are unique
        // only within a block.
        delay.Add("Short", "Wide Doubler",
            ("time", 18), ("feedback", 0.0), ("ping_pong", 1.0), ("mix", 0.40), ("low_cut", 150));
        // Dub Delay bounds its repeats on both sides with low_cut 200 and high_cut 2500. It also
        // has the highest delay feedback here, 0.70, shared with Long Ambient.
        delay.Add("Ambient", "Dub Delay",
            ("sync", 1.0), ("division", 6), ("feedback", 0.70), ("low_cut", 200),
            ("high_cut", 2500), ("mix", 0.35));
        delay.Add("Ambient", "Long Ambient",
            ("time", 900), ("feedback", 0.70), ("high_cut", 3500), ("mix", 0.30),
            ("ping_pong", 1.0));

        // Reverb decay runs from 0.6 in Small Room to 20 in Infinite, and size runs from 0.25 to
        // 1.0. These are different scales from the blackhole and shimmer blocks further down,
        // which use sizes up to 100.
        var reverb = b.Device("reverb");
        reverb.Add("Rooms", "Small Room",
            ("decay", 0.6), ("size", 0.25), ("pre_delay", 5), ("damping", 7000), ("mix", 0.20));
        reverb.Add("Rooms", "Medium Room",
            ("decay", 1.1), ("size", 0.45), ("pre_delay", 10), ("damping", 6000), ("mix", 0.22));
        reverb.Add("Rooms", "Drum Room",
            ("decay", 0.8), ("size", 0.35), ("pre_delay", 2), ("damping", 9000), ("low_cut", 200), ("mix", 0.18));
        reverb.Add("Halls", "Large Hall",
            ("decay", 3.8), ("size", 0.85), ("pre_delay", 30), ("damping", 5000), ("mix", 0.30));
        reverb.Add("Halls", "Concert Hall",
            ("decay", 2.6), ("size", 0.75), ("pre_delay", 22), ("damping", 6500), ("mix", 0.25));
        reverb.Add("Halls", "Cathedral",
            ("decay", 9.0), ("size", 1.0), ("pre_delay", 60), ("damping", 4000), ("mix", 0.35));
        reverb.Add("Plates", "Bright Plate",
            ("decay", 1.8), ("size", 0.40), ("pre_delay", 0), ("damping", 12000), ("low_cut", 150), ("mix", 0.25));
        reverb.Add("Plates", "Vocal Plate",
            ("decay", 2.2), ("size", 0.50), ("pre_delay", 40), ("damping", 9000), ("low_cut", 250), ("mix", 0.20));
        // Every Rooms, Halls and Plates preset sets pre_delay, while none of the three Special
        // presets do. Ambient Wash and Narrow Space add a width key, at 1.5 and 0.3.
        reverb.Add("Special", "Ambient Wash",
            ("decay", 14), ("size", 1.0), ("damping", 3000), ("width", 1.5), ("mix", 0.50));
        reverb.Add("Special", "Infinite",
            ("decay", 20), ("size", 1.0), ("damping", 5000), ("mix", 0.45));
        reverb.Add("Special", "Narrow Space",
            ("decay", 1.2), ("size", 0.3), ("width", 0.3), ("mix", 0.30));

        // Chorus presets all set rate, depth, delay and mix. Voices, feedback and stereo_phase
        // appear only on some of them.
        var chorus = b.Device("chorus");
        chorus.Add("Chorus", "Classic Chorus",
            ("rate", 0.8), ("depth", 4), ("delay", 12), ("mix", 0.50));
        chorus.Add("Chorus", "Slow Ensemble",
            ("rate", 0.25), ("depth", 6), ("delay", 15), ("voices", 2), ("mix", 0.55));
        chorus.Add("Chorus", "Wide Doubler",
            ("rate", 0.10), ("depth", 1), ("delay", 20), ("stereo_phase", 180), ("mix", 0.50));
        chorus.Add("Chorus", "Thick",
            ("rate", 0.6), ("depth", 7), ("delay", 18), ("feedback", 0.3), ("voices", 2), ("mix", 0.6));
        // Both Vibrato presets set voices 0 and mix 1.0, where the Chorus presets use voices 2 or
        // leave it out and keep mix between 0.50 and 0.6.
        chorus.Add("Vibrato", "Vibrato",
            ("rate", 5), ("depth", 1.5), ("delay", 3), ("mix", 1.0), ("voices", 0));
        chorus.Add("Vibrato", "Tape Wobble",
            ("rate", 0.6), ("depth", 2.5), ("delay", 6), ("mix", 1.0), ("voices", 0),
            ("stereo_phase", 0));

        // Flanger feedback ranges from -0.6 to 0.9 in this block. Bar Sweep is the only flanger
        // preset using sync with a division rather than a rate.
        var flanger = b.Device("flanger");
        flanger.Add("Classic", "Jet",
            ("rate", 0.15), ("depth", 3), ("delay", 1), ("feedback", 0.75), ("mix", 0.5));
        flanger.Add("Classic", "Slow Sweep",
            ("rate", 0.08), ("depth", 4), ("delay", 2), ("feedback", 0.50), ("mix", 0.5));
        // Negative Flange pairs the negative feedback, -0.6, with invert 1.0. Like Bar Sweep, it
        // has no delay key.
        flanger.Add("Classic", "Negative Flange",
            ("rate", 0.30), ("depth", 2), ("feedback", -0.6), ("invert", 1.0), ("mix", 0.5));
        flanger.Add("Metallic", "Metallic",
            ("rate", 0.5), ("depth", 0.5), ("delay", 0.5), ("feedback", 0.9), ("mix", 0.5));
        flanger.Add("Synced", "Bar Sweep",
            ("sync", 1.0), ("division", 9), ("depth", 3), ("feedback", 0.6), ("mix", 0.5));

        // The filter mode value follows the category here. Low Pass presets use 0 and High Pass
        // presets use 1, while the Band category uses 2 for Telephone and 3 for Notch.
        var filter = b.Device("filter");
        filter.Add("Low Pass", "Low Pass 24",
            ("mode", 0), ("slope", 1), ("cutoff", 1200));
        filter.Add("Low Pass", "Resonant Low Pass",
            ("mode", 0), ("slope", 0), ("cutoff", 800), ("resonance", 6));
        filter.Add("Low Pass", "Dark",
            ("mode", 0), ("slope", 0), ("cutoff", 2000));
        filter.Add("High Pass", "High Pass 24",
            ("mode", 1), ("slope", 1), ("cutoff", 300));
        filter.Add("High Pass", "Thin Out",
            ("mode", 1), ("slope", 0), ("cutoff", 900), ("resonance", 1.5));
        filter.Add("Band", "Telephone",
            ("mode", 2), ("slope", 1), ("cutoff", 1500), ("resonance", 1.8), ("gain", 6));
        // Notch is the only filter preset without a slope key. Filter resonance values here (1.5
        // to 6) sit on a larger scale than the 0.3 to 0.8 used by bionicfilter and autofilter.
        filter.Add("Band", "Notch",
            ("mode", 3), ("cutoff", 1000), ("resonance", 3));

        // Saturation curve takes the values 0, 1 and 2. Drive ranges from 3 in Gentle Warmth to 30
        // in Fuzz, and only Parallel Crunch sets mix, at 0.35.
        var sat = b.Device("saturation");
        sat.Add("Warm", "Gentle Warmth", ("drive", 3), ("curve", 0));
        sat.Add("Warm", "Warm Tape", ("drive", 6), ("curve", 0), ("bias", 0.05));
        sat.Add("Warm", "Tube Push", ("drive", 10), ("curve", 1), ("bias", 0.15));
        sat.Add("Hard", "Hard Clip", ("drive", 12), ("curve", 2));
        sat.Add("Hard", "Fuzz", ("drive", 30), ("curve", 2), ("bias", 0.3));
        sat.Add("Parallel", "Parallel Crunch",
            ("drive", 18), ("curve", 1), ("mix", 0.35));

        // Every Lester preset sets model 0 and every Nord preset sets model 1. The keys nord_type
        // and nord_dist appear only alongside model 1.
        var bionic = b.Device("bionicfilter");

        bionic.Add("Lester", "Lester Classic", ("model", 0), ("character", 1), ("cutoff", 1000), ("resonance", 0.3));
        bionic.Add("Lester", "Wide Spread", ("model", 0), ("cutoff", 900), ("spread", 12), ("resonance", 0.45));
        bionic.Add("Lester", "Dirty Resonance", ("model", 0), ("character", 2), ("cutoff", 600), ("resonance", 0.8), ("drive", 4));
        bionic.Add("Lester", "Extreme Clock", ("model", 0), ("character", 3), ("cutoff", 400), ("resonance", 0.6), ("ratio", 1));
        // Spread is signed: Wide Spread uses 12 and Band Pass Duo uses -7.
        bionic.Add("Lester", "Band Pass Duo", ("model", 0), ("output", 1), ("cutoff", 1200), ("spread", -7), ("resonance", 0.55));
        bionic.Add("Lester", "Mono Notch", ("model", 0), ("output", 2), ("variable", 1), ("routing", 1), ("cutoff", 1500), ("resonance", 0.4));

        // The Nord presets differ mainly in nord_type: 1 for LP24, 2 for HP24, and 0 for the
        // distortion preset. The distortion preset also sets nord_dist 1 and drive 6.
        bionic.Add("Nord", "Nord LP24", ("model", 1), ("nord_type", 1), ("cutoff", 1500), ("resonance", 0.4));
        bionic.Add("Nord", "Nord HP24", ("model", 1), ("nord_type", 2), ("cutoff", 500), ("resonance", 0.3));
        bionic.Add("Nord", "Nord Distortion", ("model", 1), ("nord_type", 0), ("nord_dist", 1), ("cutoff", 2000), ("resonance", 0.5), ("drive", 6));

        // Multifuzz keys carry a band number from 1 to 4, as in drive1 to drive4, level1 to
        // level4, mute4 and split1. Shape takes values from 0 to 4, and the two Extreme presets
        // offset their heavier drive with negative output.
        var multifuzz = b.Device("multifuzz");

        // "Gentle Warmth" repeats a saturation preset name; it is separate because it is added
        // under the multifuzz device.
        multifuzz.Add("Subtle", "Gentle Warmth", ("shape", 1), ("drive1", 2), ("drive2", 4), ("drive3", 3), ("drive4", 1), ("mix", 0.6));
        multifuzz.Add("Subtle", "Mid Bite", ("shape", 2), ("drive2", 10), ("drive3", 12), ("level2", -3), ("level3", -3));
        multifuzz.Add("Bass", "Bass Fuzz", ("shape", 2), ("drive1", 12), ("drive2", 6), ("level1", -2), ("mute4", 1));
        multifuzz.Add("Bass", "Low Grit", ("shape", 0), ("drive1", 8), ("split1", 150), ("mix", 0.7));
        multifuzz.Add("Top", "Top Crunch", ("shape", 2), ("drive3", 8), ("drive4", 14), ("level4", -4));
        multifuzz.Add("Extreme", "Full Destruction", ("shape", 4), ("drive1", 15), ("drive2", 15), ("drive3", 15), ("drive4", 15), ("output", -10));
        multifuzz.Add("Extreme", "Stepped Bits", ("shape", 3), ("drive1", 6), ("drive2", 8), ("drive3", 10), ("drive4", 10), ("output", -6));
        // Each compressor preset sets either auto_makeup 1 or a numeric makeup, and none sets
        // both. Peak Catcher sets neither.
        var comp = b.Device("compressor");
        comp.Add("Bus", "Gentle Bus",
            ("threshold", -20), ("ratio", 2), ("attack", 30), ("release", 200),
            ("auto_release", 1), ("knee", 10), ("auto_makeup", 1));
        comp.Add("Bus", "Kick-Friendly Bus",
            ("threshold", -18), ("ratio", 3), ("attack", 20), ("release", 150),
            ("knee", 8), ("sc_hpf", 150), ("auto_makeup", 1));
        comp.Add("Vocals", "Vocal Leveler",
            ("threshold", -24), ("ratio", 3.5), ("attack", 5), ("release", 100),
            ("knee", 6), ("detector", 1), ("makeup", 6));
        // Peak Catcher combines the highest threshold (-6) and ratio (12) in this block with knee
        // 0 and a 0.1 attack.
        comp.Add("Vocals", "Peak Catcher",
            ("threshold", -6), ("ratio", 12), ("attack", 0.1), ("release", 50), ("knee", 0));
        comp.Add("Drums", "Drum Smash",
            ("threshold", -30), ("ratio", 10), ("attack", 1), ("release", 60),
            ("knee", 2), ("makeup", 12));
        // Parallel Drums is the only compressor preset with a mix key (0.4). Its makeup of 10 is
        // set alongside it.
        comp.Add("Drums", "Parallel Drums",
            ("threshold", -30), ("ratio", 8), ("attack", 3), ("release", 80),
            ("makeup", 10), ("mix", 0.4));
        comp.Add("Bass", "Bass Control",
            ("threshold", -20), ("ratio", 4), ("attack", 15), ("release", 120),
            ("knee", 6), ("detector", 1), ("auto_makeup", 1));

        // Gate thresholds run from -24 to -55. Attack is set only in the two Drums presets, at
        // 0.05 and 0.02.
        var gate = b.Device("gate");
        gate.Add("Drums", "Drum Gate",
            ("threshold", -30), ("attack", 0.05), ("hold", 30), ("release", 80));
        gate.Add("Drums", "Tight Snare",
            ("threshold", -24), ("attack", 0.02), ("hold", 10), ("release", 40),
            ("sc_hpf", 200));
        // The floor key appears only in the Cleanup presets, at -30 and -18, and flip only in
        // Flipped Ducker.
        gate.Add("Cleanup", "Noise Cleanup",
            ("threshold", -55), ("floor", -30), ("hold", 50), ("release", 300));
        gate.Add("Cleanup", "Soft Gate",
            ("threshold", -45), ("floor", -18), ("release", 500));
        gate.Add("Creative", "Flipped Ducker",
            ("threshold", -30), ("flip", 1), ("release", 120));

        // Limiter presets mostly pair gain with ceiling. The Master presets use ceilings of -0.3
        // or -1.0, and Stem Limit uses -3.
        var limiter = b.Device("limiter");
        limiter.Add("Master", "Master Safety", ("gain", 0), ("ceiling", -0.3));
        limiter.Add("Master", "Loud Master", ("gain", 6), ("ceiling", -0.3));
        limiter.Add("Master", "True Headroom",
            ("gain", 0), ("ceiling", -1.0), ("true_peak", 1));
        // The preset name contains a Unicode minus sign (U+2212) rather than an ASCII hyphen, so
        // anything matching presets by name must use that exact character. This is the only
        // limiter preset setting oversampling.
        limiter.Add("Master", "Mastering −1 dBTP",
            ("gain", 3), ("ceiling", -1.0), ("release", 80),
            ("auto_release", 1), ("true_peak", 1), ("oversampling", 2));
        limiter.Add("Stems", "Stem Limit", ("gain", 2), ("ceiling", -3));
        // Fast Release has no ceiling key and writes auto_release 0 explicitly next to release 10.
        limiter.Add("Stems", "Fast Release",
            ("gain", 3), ("release", 10), ("auto_release", 0));

        // The eq8 keys are built as a band prefix b1 to b8 plus a suffix: _on, _type, _freq, _gain
        // or _q. A preset touches only the bands it names.
        var eq = b.Device("eq8");
        eq.Add("Cleanup", "Low Cut 80",
            ("b1_on", 1), ("b1_type", 0), ("b1_freq", 80));
        // Mud Cut uses b1_type 1 at 40, where the other presets that enable band 1 use b1_type 0.
        eq.Add("Cleanup", "Mud Cut",
            ("b1_on", 1), ("b1_type", 1), ("b1_freq", 40),
            ("b3_freq", 300), ("b3_gain", -4), ("b3_q", 1.2));
        eq.Add("Cleanup", "De-Harsh",
            ("b6_freq", 3500), ("b6_gain", -3), ("b6_q", 2.0));
        eq.Add("Vocals", "Vocal Presence",
            ("b1_on", 1), ("b1_type", 0), ("b1_freq", 100),
            ("b5_freq", 3000), ("b5_gain", 3), ("b5_q", 1.0),
            ("b7_type", 5), ("b7_freq", 10000), ("b7_gain", 2));
        eq.Add("Vocals", "Air",
            ("b7_type", 5), ("b7_freq", 12000), ("b7_gain", 4));
        eq.Add("Drums", "Kick Punch",
            ("b2_type", 3), ("b2_freq", 60), ("b2_gain", 3), ("b2_q", 1.0),
            ("b3_freq", 300), ("b3_gain", -4), ("b3_q", 1.5),
            ("b6_freq", 4000), ("b6_gain", 3), ("b6_q", 1.0));
        eq.Add("Bass", "Bass Tight",
            ("b1_on", 1), ("b1_type", 0), ("b1_freq", 35),
            ("b2_type", 3), ("b2_freq", 120), ("b2_gain", 2),
            ("b4_freq", 400), ("b4_gain", -3));
        eq.Add("Creative", "Smile",
            ("b2_type", 2), ("b2_freq", 100), ("b2_gain", 4),
            ("b7_type", 5), ("b7_freq", 8000), ("b7_gain", 4));
        // Telephone is the only eq8 preset that enables both band 1 and band 8, at 400 and 3000,
        // with a boost on band 5 between them. The same name is also used by a filter preset.
        eq.Add("Creative", "Telephone",
            ("b1_on", 1), ("b1_type", 0), ("b1_freq", 400),
            ("b8_on", 1), ("b8_type", 7), ("b8_freq", 3000),
            ("b5_freq", 1500), ("b5_gain", 6), ("b5_q", 0.8));

        // Autofilter presets set either lfo_rate or lfo_sync 1 with an lfo_division, and Classic
        // Sweep is the one using lfo_rate. The Envelope presets use mode 2 with env_amount,
        // env_attack and env_release in place of LFO keys.
        var auto = b.Device("autofilter");
        auto.Add("LFO", "Classic Sweep",
            ("mode", 0), ("cutoff", 900), ("resonance", 0.5), ("lfo_amount", 0.5), ("lfo_rate", 0.5));
        auto.Add("LFO", "Synced Wobble",
            ("mode", 0), ("slope", 1), ("cutoff", 500), ("resonance", 0.6),
            ("lfo_amount", 0.6), ("lfo_sync", 1), ("lfo_division", 6));
        auto.Add("LFO", "S&H Filter",
            ("mode", 0), ("cutoff", 1200), ("resonance", 0.55), ("lfo_amount", 0.5),
            ("lfo_shape", 5), ("lfo_sync", 1), ("lfo_division", 7));
        auto.Add("LFO", "Slow High-Pass",
            ("mode", 1), ("cutoff", 400), ("resonance", 0.3), ("lfo_amount", 0.4),
            ("lfo_sync", 1), ("lfo_division", 2), ("lfo_shape", 1));
        auto.Add("Envelope", "Envelope Wah",
            ("mode", 2), ("cutoff", 400), ("resonance", 0.7), ("env_amount", 0.8),
            ("env_attack", 3), ("env_release", 150));
        auto.Add("Envelope", "Funk Auto-Wah",
            ("mode", 2), ("cutoff", 600), ("resonance", 0.65), ("env_amount", 0.6),
            ("env_attack", 2), ("env_release", 120), ("slope", 1));
        // Warm Low Pass is the only autofilter preset with the circuit and drive keys.
        auto.Add("Drive", "Warm Low Pass",
            ("mode", 0), ("circuit", 1), ("drive", 9), ("cutoff", 1800), ("resonance", 0.35));

        // Phaser presets vary in which keys they set. Stages takes the values 1, 2, 3 and 5, and
        // only Subtle Width sets the stereo and spread keys.
        var ph = b.Device("phaser");
        ph.Add("Classic", "Classic Phase",
            ("stages", 1), ("frequency", 700), ("amount", 0.6), ("rate", 0.4), ("feedback", 0.5));
        ph.Add("Classic", "Slow Jet",
            ("stages", 3), ("frequency", 500), ("amount", 0.8), ("rate", 0.10), ("feedback", 0.8));
        ph.Add("Classic", "Deep Twelve",
            ("stages", 5), ("amount", 0.8), ("rate", 0.2), ("feedback", 0.7));
        // Quarter Phase sets sync 1 with division 5 and gives no rate, unlike the other phaser
        // presets.
        ph.Add("Synced", "Quarter Phase",
            ("sync", 1), ("division", 5), ("stages", 2), ("feedback", 0.6));
        ph.Add("Subtle", "Subtle Width",
            ("mix", 0.3), ("stereo", 180), ("rate", 0.15), ("spread", 0.5));
        ph.Add("Subtle", "Fast Vibe",
            ("rate", 4), ("amount", 0.4), ("feedback", 0.2), ("mix", 0.5));
        // Autopan mode follows the category, 0 for Pan and 1 for Tremolo. Every preset sets sync
        // explicitly.
        var autopan = b.Device("autopan");
        autopan.Add("Pan", "Gentle Pan",
            ("mode", 0), ("amount", 0.4), ("sync", 1), ("division", 4));
        autopan.Add("Pan", "Ping Pong Pan",
            ("mode", 0), ("amount", 1.0), ("sync", 1), ("division", 5), ("shape", 4));
        // Slow Drift is the only autopan preset with sync 0, and the only one giving a rate (0.10)
        // instead of a division.
        autopan.Add("Pan", "Slow Drift",
            ("mode", 0), ("amount", 0.6), ("sync", 0), ("rate", 0.10));
        autopan.Add("Tremolo", "Tremolo 1/8",
            ("mode", 1), ("amount", 0.8), ("sync", 1), ("division", 6));
        autopan.Add("Tremolo", "Hard Chop 1/16",
            ("mode", 1), ("amount", 1.0), ("sync", 1), ("division", 7), ("shape", 4));
        autopan.Add("Tremolo", "Saw Duck",
            ("mode", 1), ("amount", 0.9), ("sync", 1), ("division", 5), ("shape", 3));
        // Triplet Gate uses division 11, the largest division value in the whole method.
        autopan.Add("Tremolo", "Triplet Gate",
            ("mode", 1), ("amount", 1.0), ("sync", 1), ("division", 11), ("shape", 4));

        // Bitcrusher presets all set bits (3 to 12) and rate (2000 to 26040). Pre_filter,
        // post_filter, jitter and output are set only where a preset lists them.
        var bc = b.Device("bitcrusher");
        bc.Add("Lo-Fi", "Lo-Fi 12 Bit", ("bits", 12), ("rate", 24000));
        bc.Add("Lo-Fi", "Vintage Sampler",
            ("bits", 12), ("rate", 26040), ("jitter", 0.05), ("post_filter", 1));
        bc.Add("Lo-Fi", "Jittery Sampler",
            ("bits", 10), ("rate", 6000), ("jitter", 0.4));
        // pre_filter 0 is written explicitly here and in Extreme Crush, while Vintage Sampler and
        // Telephone Crunch set post_filter 1.
        bc.Add("Digital", "8-Bit Console",
            ("bits", 8), ("rate", 11025), ("pre_filter", 0));
        bc.Add("Digital", "Telephone Crunch",
            ("bits", 6), ("rate", 4000), ("post_filter", 1), ("output", 3));
        bc.Add("Digital", "Extreme Crush",
            ("bits", 3), ("rate", 2000), ("pre_filter", 0), ("output", -6));
        // Warm Crush is the only bitcrusher preset setting shape (0.5) and mix (0.45).
        bc.Add("Parallel", "Warm Crush",
            ("bits", 6), ("shape", 0.5), ("rate", 9000), ("mix", 0.45));

        // Echo presets follow the delay block's timing pattern. Slap Tape sets sync 0 with time
        // 120, and every other echo preset sets sync 1 with a division.
        var echo = b.Device("echo");
        echo.Add("Tape", "Tape Echo",
            ("sync", 1), ("division", 5), ("feedback", 0.45), ("wow", 0.3), ("noise", 0.05));
        echo.Add("Tape", "Slap Tape",
            ("sync", 0), ("time", 120), ("feedback", 0.1), ("wow", 0.1), ("mix", 0.3));
        echo.Add("Tape", "Degraded",
            ("sync", 1), ("division", 3), ("feedback", 0.55), ("noise", 0.3),
            ("wow", 0.7), ("high_cut", 2000));
        echo.Add("Dub", "Dub Space",
            ("sync", 1), ("division", 6), ("feedback", 0.75), ("low_cut", 150),
            ("high_cut", 3000), ("wow", 0.2), ("mix", 0.4));
        // Runaway pairs feedback 0.95, the highest in the echo block, with input 6, and limits it
        // with high_cut 2500.
        echo.Add("Dub", "Runaway",
            ("sync", 1), ("division", 5), ("feedback", 0.95), ("input", 6),
            ("high_cut", 2500));
        echo.Add("Stereo", "Ping Pong Eighths",
            ("sync", 1), ("division", 2), ("feedback", 0.4), ("ping_pong", 1));
        // Ducked Vocal Echo is the only echo preset with a ducking key.
        echo.Add("Vocals", "Ducked Vocal Echo",
            ("sync", 1), ("division", 5), ("feedback", 0.35), ("ducking", 0.7),
            ("low_cut", 250));

        // Bufferstutter presets combine a division with a divisor, which ranges from 1 in Freeze
        // Bar to 16 in Machine Gun.
        var bs = b.Device("bufferstutter");
        bs.Add("Repeats", "Quarter Repeat",
            ("sync", 1), ("division", 7), ("divisor", 2));
        bs.Add("Repeats", "Eighth Stutter",
            ("sync", 1), ("division", 5), ("divisor", 4));
        bs.Add("Glitch", "Glitch 1/16 ÷ 8",
            ("sync", 1), ("division", 3), ("divisor", 8), ("smooth", 0.02));
        bs.Add("Glitch", "Machine Gun",
            ("sync", 1), ("division", 5), ("divisor", 16), ("smooth", 0.01));
        // Wobbly is the only preset adding the divisor_lfo, divisor_rate and buffer_lfo keys.
        bs.Add("Glitch", "Wobbly",
            ("sync", 1), ("division", 7), ("divisor", 6),
            ("divisor_lfo", 0.5), ("divisor_rate", 0.5), ("buffer_lfo", 0.3));
        bs.Add("Freeze", "Freeze Bar",
            ("sync", 1), ("division", 9), ("divisor", 1), ("freeze", 1));
        // Free 80 ms sets sync 0 and buffer_ms 80, matching the number in its name, plus interrupt
        // 1.
        bs.Add("Free", "Free 80 ms",
            ("sync", 0), ("buffer_ms", 80), ("divisor", 3), ("interrupt", 1));

        // Blackhole presets write gravity, size, feedback and mod_depth as whole numbers up to
        // 100. Only gravity is signed, running from -95 to 65.
        var bh = b.Device("blackhole");
        bh.Add("Space", "Event Horizon",
            ("gravity", 65), ("size", 90), ("feedback", 82), ("pre_delay", 35),
            ("low_cut", 110), ("high_cut", 5500), ("mod_depth", 45), ("mod_rate", 0.35), ("mix", 0.5));
        bh.Add("Space", "Deep Space",
            ("gravity", 35), ("size", 80), ("feedback", 75), ("pre_delay", 25),
            ("low_cut", 120), ("high_cut", 6000), ("mod_depth", 40), ("mod_rate", 0.5), ("mix", 0.45));
        bh.Add("Space", "Dark Nebula",
            ("gravity", 55), ("size", 95), ("feedback", 85), ("pre_delay", 50),
            ("low_cut", 180), ("high_cut", 3200), ("mod_depth", 60), ("mod_rate", 0.25), ("mix", 0.5));
        // Both Special presets with negative gravity, Reverse Swell at -75 and Inverse Gravity at
        // -95, sit in this category. The name "Reverse Swell" also appears under convolution.
        bh.Add("Special", "Reverse Swell",
            ("gravity", -75), ("size", 75), ("feedback", 65), ("pre_delay", 0),
            ("low_cut", 100), ("high_cut", 8500), ("mod_depth", 35), ("mod_rate", 0.7), ("mix", 0.5));
        bh.Add("Special", "Inverse Gravity",
            ("gravity", -95), ("size", 85), ("feedback", 78), ("pre_delay", 15),
            ("low_cut", 140), ("high_cut", 7000), ("mod_depth", 50), ("mod_rate", 0.45), ("mix", 0.55));
        // Frozen Void is the only blackhole preset with freeze 1, and it sets no pre_delay.
        bh.Add("Special", "Frozen Void",
            ("gravity", 40), ("size", 100), ("feedback", 90), ("freeze", 1),
            ("low_cut", 80), ("high_cut", 7000), ("mod_depth", 25), ("mod_rate", 0.15), ("mix", 0.6));

        // Each inflator preset sets the same five keys and always has clip_0db 1. Curve is signed:
        // -10 in Subtle Presence and up to 40 in Tube Drive.
        var inf = b.Device("inflator");
        inf.Add("Mastering", "Master Glue",
            ("input", 0), ("effect", 70), ("curve", 15), ("clip_0db", 1), ("output", -0.5));
        inf.Add("Warmth", "Vocal Warmth",
            ("input", 2), ("effect", 85), ("curve", 25), ("clip_0db", 1), ("output", -1));
        inf.Add("Warmth", "Tube Drive",
            ("input", 5), ("effect", 100), ("curve", 40), ("clip_0db", 1), ("output", -2));
        inf.Add("Subtle", "Subtle Presence",
            ("input", -1), ("effect", 50), ("curve", -10), ("clip_0db", 1), ("output", 0));

        // Every micropitch preset mirrors pitch_left and pitch_right around zero, for example -9
        // and 9. Each also sets delay_left below delay_right.
        var mp = b.Device("micropitch");
        mp.Add("Detune", "Classic Detune",
            ("pitch_left", -9), ("pitch_right", 9), ("delay_left", 12),
            ("delay_right", 24), ("feedback", 15), ("tone", 9000), ("width", 100), ("mix", 0.4));
        mp.Add("Detune", "Thick Stereo",
            ("pitch_left", -15), ("pitch_right", 15), ("delay_left", 20),
            ("delay_right", 35), ("feedback", 25), ("tone", 7500), ("width", 150), ("mix", 0.5));
        mp.Add("Slap", "Slap Detune",
            ("pitch_left", -6), ("pitch_right", 6), ("delay_left", 50),
            ("delay_right", 75), ("feedback", 10), ("tone", 8000), ("width", 120), ("mix", 0.35));
        mp.Add("Subtle", "Micro Spread",
            ("pitch_left", -4), ("pitch_right", 4), ("delay_left", 5),
            ("delay_right", 8), ("feedback", 0), ("tone", 12000), ("width", 100), ("mix", 0.3));

        // Three shimmer names embed their pitch value, such as "(+24st)" with pitch 24, so the
        // text and the pitch tuple must change together. Tone is signed, from -25 to 20.
        var sh = b.Device("shimmer");
        sh.Add("Ethereal", "Crystal Cloud",
            ("shimmer", 65), ("decay", 75), ("pitch", 12), ("size", 80), ("damping", 8000),
            ("low_cut", 150), ("mod_depth", 40), ("mod_rate", 0.4), ("tone", 20), ("mix", 0.45));
        sh.Add("Ethereal", "Angels Choir",
            ("shimmer", 80), ("decay", 85), ("pitch", 12), ("size", 90), ("damping", 5500),
            ("low_cut", 180), ("mod_depth", 50), ("mod_rate", 0.6), ("tone", -10), ("mix", 0.5));
        sh.Add("Ambient", "Starlight (+24st)",
            ("shimmer", 60), ("decay", 70), ("pitch", 24), ("size", 70), ("damping", 9000),
            ("low_cut", 200), ("mod_depth", 35), ("mod_rate", 0.5), ("tone", 15), ("mix", 0.4));
        sh.Add("Ambient", "Majestic Fifths (+7st)",
            ("shimmer", 55), ("decay", 75), ("pitch", 7), ("size", 85), ("damping", 6000),
            ("low_cut", 120), ("mod_depth", 30), ("mod_rate", 0.3), ("tone", 0), ("mix", 0.4));
        sh.Add("SubOctave", "Dark Abyss (-12st)",
            ("shimmer", 50), ("decay", 80), ("pitch", -12), ("size", 90), ("damping", 4000),
            ("low_cut", 60), ("mod_depth", 45), ("mod_rate", 0.2), ("tone", -25), ("mix", 0.4));

        // Convolution presets go through AddWithPatch, whose third argument is a "factory:" patch
        // reference string placed before the parameter tuples.
        var conv = b.Device("convolution");
        conv.AddWithPatch("Rooms", "Vocal Booth", "factory:small-room",
            ("mix", 0.18), ("pre_delay", 0),  ("decay", 0.8), ("low_cut", 150), ("high_cut", 12000));
        conv.AddWithPatch("Rooms", "Drum Room", "factory:medium-room",
            ("mix", 0.25), ("size", 0.85), ("low_cut", 80),  ("width", 1.3));
        conv.AddWithPatch("Rooms", "Stone Chamber", "factory:chamber",
            ("mix", 0.30), ("pre_delay", 12), ("high_cut", 9000));
        conv.AddWithPatch("Halls", "Big Hall", "factory:large-hall",
            ("mix", 0.30), ("pre_delay", 25), ("low_cut", 120));
        conv.AddWithPatch("Halls", "Orchestra Stage", "factory:concert-hall",
            ("mix", 0.35), ("pre_delay", 18), ("width", 1.2));
        conv.AddWithPatch("Halls", "Cathedral Wash", "factory:cathedral",
            ("mix", 0.40), ("pre_delay", 40), ("low_cut", 180),  ("high_cut", 8000));
        conv.AddWithPatch("Plates", "Vocal Plate", "factory:bright-plate",
            ("mix", 0.25), ("pre_delay", 30), ("low_cut", 200),   ("decay", 0.7));
        conv.AddWithPatch("Plates", "Dark Plate", "factory:dark-plate",
            ("mix", 0.30), ("pre_delay", 10));
        conv.AddWithPatch("Springs", "Surf Spring", "factory:spring",
            ("mix", 0.35), ("low_cut", 250),  ("high_cut", 6000));
        conv.AddWithPatch("Springs", "Twin Tank", "factory:twin-spring",
            ("mix", 0.30), ("width", 1.5));
        // Reverse Swell reuses the factory:cathedral patch already used by Cathedral Wash, and
        // Giant Space reuses factory:large-hall. One patch string can therefore back several
        // presets with different parameters.
        conv.AddWithPatch("Creative", "Reverse Swell", "factory:cathedral",
            ("mix", 0.45), ("reverse", 1), ("decay", 0.35), ("low_cut", 150));
        conv.AddWithPatch("Creative", "Giant Space", "factory:large-hall",
            ("mix", 0.40), ("size", 2.0), ("pre_delay", 60));

        // Every external_instrument preset sets the same five keys, with midi_output 0 and
        // audio_from 0. They differ in midi_channel, gain and latency.
        var ext = b.Device("external_instrument");
        ext.Add("Synths", "Hardware Synth",
            ("midi_output", 0), ("midi_channel", 1), ("audio_from", 0), ("gain", 0), ("latency", 0));
        ext.Add("Synths", "Bass Module",
            ("midi_output", 0), ("midi_channel", 2), ("audio_from", 0), ("gain", 2), ("latency", 5));
        ext.Add("Synths", "Poly Expander",
            ("midi_output", 0), ("midi_channel", 1), ("audio_from", 0), ("gain", -1), ("latency", 10));
        // Analog Drum uses midi_channel 10, while the Synths presets use 1 or 2.
        ext.Add("Drums", "Analog Drum",
            ("midi_output", 0), ("midi_channel", 10), ("audio_from", 0), ("gain", 3), ("latency", 0));

        // Every external_fx preset lists the same seven keys, including the zero values.
        var fx = b.Device("external_fx");
        fx.Add("Outboard", "Hardware Reverb",
            ("audio_to", 0), ("audio_from", 0), ("send_gain", 0), ("return_gain", 0),
            ("mix", 1), ("latency", 0), ("invert_phase", 0));
        fx.Add("Outboard", "Analog Compressor",
            ("audio_to", 0), ("audio_from", 0), ("send_gain", -2), ("return_gain", 2),
            ("mix", 1), ("latency", 4), ("invert_phase", 0));
        fx.Add("Outboard", "Tape Delay Send",
            ("audio_to", 0), ("audio_from", 0), ("send_gain", 2), ("return_gain", -1),
            ("mix", 0.5), ("latency", 15), ("invert_phase", 0));
        // Stereo Saturation is the only external_fx preset with invert_phase 1. Its send_gain of 4
        // is matched by a return_gain of -4.
        fx.Add("Outboard", "Stereo Saturation",
            ("audio_to", 0), ("audio_from", 0), ("send_gain", 4), ("return_gain", -4),
            ("mix", 0.7), ("latency", 0), ("invert_phase", 1));
    }
}
