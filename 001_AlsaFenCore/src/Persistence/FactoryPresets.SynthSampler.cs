/*
 * Registers factory presets for two devices, a synth and a sampler, through a Builder. It asks the
 * builder for one handle per device key. On each handle it adds named presets under category
 * strings. Each preset is a list of parameter-name and value pairs. Each call lists only the keys
 * it names. The two devices spell their keys differently: the synth writes amp_attack and
 * filter_decay, while the sampler writes attack and f_decay. Device has to be called before any
 * Add on the handle it returns.
 */
namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// All the presets below go through the two handles this method gets from b; the method returns
    /// nothing and keeps no state of its own.
    /// </summary>
    private static void Instruments(Builder b)
    {
        // ---- Synth ----
        var s = b.Device("synth");
        // Every Bass preset sets voices to 1, and all but Square Bass pair that with a glide time,
        // here 0.03.
        s.Add("Bass", "Sub Bass",
            ("osc1_wave", 3), ("osc1_level", 0.9),
            ("osc2_wave", 2), ("osc2_level", 0.22), ("osc2_semi", 12), ("osc2_detune", 0),
            ("cutoff", 900), ("resonance", 0), ("filter_env", 0),
            ("amp_attack", 0.002), ("amp_decay", 0.3), ("amp_sustain", 1.0), ("amp_release", 0.08),
            ("voices", 1), ("glide", 0.03), ("volume", 0.6));
        // Acid Bass silences the second oscillator with osc2_level 0 instead of choosing a wave
        // for it. It pairs a low cutoff of 320 with filter_env 48 and short filter envelope times.
        s.Add("Bass", "Acid Bass",
            ("osc1_wave", 0), ("osc1_level", 0.85), ("osc2_level", 0),
            ("cutoff", 320), ("resonance", 0.78), ("filter_env", 48),
            ("vel_filter", 18), ("key_track", 0.6),
            ("filter_attack", 0.001), ("filter_decay", 0.22), ("filter_sustain", 0.05), ("filter_release", 0.1),
            ("amp_attack", 0.001), ("amp_decay", 0.3), ("amp_sustain", 0.8), ("amp_release", 0.06),
            ("voices", 1), ("glide", 0.06));
        s.Add("Bass", "Square Bass",
            ("osc1_wave", 1), ("pulse_width", 0.35),
            ("osc2_wave", 0), ("osc2_level", 0.4), ("osc2_semi", -12), ("osc2_detune", 0),
            ("cutoff", 900), ("resonance", 0.25), ("filter_env", 30),
            ("filter_decay", 0.35), ("filter_sustain", 0.2),
            ("amp_sustain", 0.9), ("amp_release", 0.1), ("voices", 1));
        // Reese gives both oscillators wave index 0 at an equal level of 0.7 and separates them
        // only by osc2_detune 18, the largest detune among the Bass presets.
        s.Add("Bass", "Reese",
            ("osc1_wave", 0), ("osc1_level", 0.7),
            ("osc2_wave", 0), ("osc2_level", 0.7), ("osc2_detune", 18),
            ("cutoff", 1400), ("resonance", 0.15), ("filter_env", 0),
            ("amp_sustain", 1.0), ("amp_release", 0.2), ("voices", 1), ("glide", 0.04));
        s.Add("Lead", "Saw Lead",
            ("osc1_wave", 0), ("osc1_level", 0.8),
            ("osc2_wave", 0), ("osc2_level", 0.6), ("osc2_detune", 9),
            ("cutoff", 4200), ("resonance", 0.3), ("filter_env", 18),
            ("filter_decay", 0.5), ("filter_sustain", 0.5),
            ("amp_attack", 0.005), ("amp_decay", 0.3), ("amp_sustain", 0.85), ("amp_release", 0.25),
            ("voices", 1), ("glide", 0.05));
        s.Add("Lead", "Square Lead",
            ("osc1_wave", 1),
            ("osc2_wave", 1), ("osc2_level", 0.3), ("osc2_semi", 12), ("osc2_detune", 4),
            ("cutoff", 3000), ("resonance", 0.2), ("filter_env", 12),
            ("amp_sustain", 0.9), ("voices", 1), ("glide", 0.03));
        // Fifth Lead sets osc2_semi to 7; the other presets that set this key use 12, -12 or 19.
        s.Add("Lead", "Fifth Lead",
            ("osc1_wave", 0), ("osc2_wave", 0), ("osc2_level", 0.55),
            ("osc2_semi", 7), ("osc2_detune", 3),
            ("cutoff", 2600), ("resonance", 0.35), ("filter_env", 24),
            ("filter_decay", 0.4), ("filter_sustain", 0.4), ("amp_sustain", 0.85), ("voices", 1));
        s.Add("Pad", "Warm Pad",
            ("osc1_wave", 0), ("osc1_level", 0.6),
            ("osc2_wave", 0), ("osc2_level", 0.6), ("osc2_detune", 12),
            ("cutoff", 1500), ("resonance", 0.15), ("filter_env", 12),
            ("filter_attack", 1.2), ("filter_decay", 2), ("filter_sustain", 0.6), ("filter_release", 2),
            ("amp_attack", 0.9), ("amp_decay", 1.5), ("amp_sustain", 0.85), ("amp_release", 2.5),
            ("vel_sens", 0.3));
        // Glass Pad adds noise_level 0.03 and sets filter_env to 0, so its 5000 cutoff gets no
        // envelope amount.
        s.Add("Pad", "Glass Pad",
            ("osc1_wave", 2), ("osc1_level", 0.7),
            ("osc2_wave", 3), ("osc2_level", 0.5), ("osc2_semi", 12), ("osc2_detune", 5),
            ("noise_level", 0.03),
            ("cutoff", 5000), ("resonance", 0.1), ("filter_env", 0),
            ("amp_attack", 1.4), ("amp_decay", 2), ("amp_sustain", 0.8), ("amp_release", 3));
        s.Add("Pad", "Dark Strings",
            ("osc1_wave", 0), ("osc1_level", 0.7),
            ("osc2_wave", 0), ("osc2_level", 0.6), ("osc2_semi", -12), ("osc2_detune", 14),
            ("cutoff", 900), ("resonance", 0.1), ("filter_env", 18),
            ("filter_attack", 0.8), ("filter_decay", 1.5), ("filter_sustain", 0.5),
            ("amp_attack", 0.6), ("amp_sustain", 0.9), ("amp_release", 1.8));
        // Pluck is both the category and the preset name here, and the sampler section reuses the
        // same name under a different category. This preset sets amp_sustain and filter_sustain to
        // 0 and uses the largest vel_filter value, 24.
        s.Add("Pluck", "Pluck",
            ("osc1_wave", 0), ("osc2_wave", 1), ("osc2_level", 0.4), ("osc2_semi", 12),
            ("osc2_detune", 3),
            ("cutoff", 700), ("resonance", 0.35), ("filter_env", 48), ("vel_filter", 24),
            ("filter_attack", 0.001), ("filter_decay", 0.18), ("filter_sustain", 0), ("filter_release", 0.15),
            ("amp_attack", 0.001), ("amp_decay", 0.5), ("amp_sustain", 0), ("amp_release", 0.3));
        s.Add("Pluck", "Mallet",
            ("osc1_wave", 3), ("osc2_wave", 2), ("osc2_level", 0.3), ("osc2_semi", 19), ("osc2_detune", 0),
            ("cutoff", 2500), ("filter_env", 24), ("filter_decay", 0.2), ("filter_sustain", 0),
            ("amp_attack", 0.001), ("amp_decay", 0.7), ("amp_sustain", 0), ("amp_release", 0.5));
        s.Add("Keys", "Soft Keys",
            ("osc1_wave", 3), ("osc1_level", 0.8),
            ("osc2_wave", 2), ("osc2_level", 0.25), ("osc2_semi", 12), ("osc2_detune", 2),
            ("cutoff", 3500), ("resonance", 0), ("filter_env", 6),
            ("amp_attack", 0.002), ("amp_decay", 1.6), ("amp_sustain", 0.2), ("amp_release", 0.5),
            ("vel_sens", 0.8));
        s.Add("Keys", "Organ",
            ("osc1_wave", 3), ("osc1_level", 0.7),
            ("osc2_wave", 3), ("osc2_level", 0.5), ("osc2_semi", 12), ("osc2_detune", 0),
            ("cutoff", 8000), ("filter_env", 0),
            ("amp_attack", 0.005), ("amp_decay", 0.1), ("amp_sustain", 1.0), ("amp_release", 0.05),
            ("vel_sens", 0));
        // Noise Sweep sets osc1_level to 0 and relies on noise_level 0.8 instead. It is the only
        // synth preset that sets filter_type, here to 2.
        s.Add("FX", "Noise Sweep",
            ("osc1_level", 0), ("noise_level", 0.8),
            ("filter_type", 2), ("cutoff", 400), ("resonance", 0.6), ("filter_env", 60),
            ("filter_attack", 2), ("filter_decay", 3), ("filter_sustain", 0.2),
            ("amp_attack", 1), ("amp_sustain", 1), ("amp_release", 2));
        // Laser is the only preset with a negative filter_env, -60, and it starts from a cutoff of
        // 8000. It pairs these with filter_decay 0.25 and filter_sustain 0.
        s.Add("FX", "Laser",
            ("osc1_wave", 0), ("osc2_level", 0),
            ("cutoff", 8000), ("resonance", 0.85), ("filter_env", -60),
            ("filter_decay", 0.25), ("filter_sustain", 0),
            ("amp_attack", 0.001), ("amp_decay", 0.4), ("amp_sustain", 0), ("amp_release", 0.2));

        // ---- Sampler ----
        var sa = b.Device("sampler");
        // sa is the second handle, for the key "sampler", and Add on it takes the same category,
        // name and pairs arguments. The Playback group varies mode: 0 here and in Reverse Swell, 1
        // for One-Shot, and 2 for both slice presets.
        sa.Add("Playback", "Classic Sustain",
            ("mode", 0), ("attack", 0.002), ("decay", 1), ("sustain", 1), ("release", 0.15));
        sa.Add("Playback", "One-Shot",
            ("mode", 1), ("attack", 0), ("release", 0.05), ("vel_sens", 0.7));
        // slice_count appears only on the two mode 2 presets, 16 here and 8 below. slice_play is 1
        // here and 0 in Slice 8 Gate.
        sa.Add("Playback", "Slice 16 Trigger",
            ("mode", 2), ("slice_count", 16), ("slice_play", 1), ("release", 0.02));
        sa.Add("Playback", "Slice 8 Gate",
            ("mode", 2), ("slice_count", 8), ("slice_play", 0), ("release", 0.03));
        sa.Add("Playback", "Reverse Swell",
            ("mode", 0), ("reverse", 1), ("attack", 0.4), ("release", 0.6));
        // Like Lo-Fi Filter and Thin High-Pass, this preset sets filter_on to 1 in the same call
        // as its cutoff and resonance. Its filter envelope uses the sampler's f_ prefix.
        sa.Add("Envelopes", "Pluck",
            ("attack", 0.001), ("decay", 0.35), ("sustain", 0), ("release", 0.2),
            ("filter_on", 1), ("cutoff", 1200), ("resonance", 1.2),
            ("filter_env", 30), ("f_attack", 0.001), ("f_decay", 0.25), ("f_sustain", 0));
        // Pad Swell turns loop_on to 1 and gives loop_start 0.3 below loop_end 0.8, with
        // loop_crossfade 0.25 and loop_mode 1.
        sa.Add("Envelopes", "Pad Swell",
            ("attack", 1.2), ("decay", 1), ("sustain", 1), ("release", 2.5),
            ("loop_on", 1), ("loop_start", 0.3), ("loop_end", 0.8),
            ("loop_crossfade", 0.25), ("loop_mode", 1));
        // Pitch Drop sets pitch_env to -12 with p_decay 0.25 and p_sustain 0, and sets no filter
        // keys.
        sa.Add("Envelopes", "Pitch Drop",
            ("pitch_env", -12), ("p_attack", 0), ("p_decay", 0.25), ("p_sustain", 0),
            ("attack", 0.001), ("release", 0.2));
        sa.Add("Color", "Lo-Fi Filter",
            ("filter_on", 1), ("filter_type", 0), ("cutoff", 2500), ("resonance", 1.4),
            ("filter_vel", 12));
        sa.Add("Color", "Thin High-Pass",
            ("filter_on", 1), ("filter_type", 1), ("cutoff", 600), ("resonance", 0.9));
        // Octave Down sets a single key, transpose, to -12.
        sa.Add("Color", "Octave Down", ("transpose", -12));
    }
}
