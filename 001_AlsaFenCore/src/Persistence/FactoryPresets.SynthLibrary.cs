/*
 * Registers the factory presets for the device named "synth" on the builder it is given. It does
 * this in one private method of the partial FactoryPresets class. Each Add call passes a category
 * string, a display name and a list of parameter name and value pairs. The pairs reuse one shared
 * set of keys, such as osc1_wave, cutoff and the amp_ and filter_ envelope keys. Presets appear
 * grouped by category under banner comments, thirty in all.
 */
namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// Takes the shared builder and works only through the handle returned by Device. Nothing is
    /// returned, so the method's whole effect is whatever the Add calls below record.
    /// </summary>
    private static void SynthLibrary(Builder b)
    {
        // ===== Synth / Bass ==================================================
        var B = b.Device("synth");
        // Integer and fractional literals sit side by side in the pairs, so the value slot must
        // accept both. This is one of seven presets that set volume, here 0.65.
        B.Add("Bass", "Deep Sine Sub", ("osc1_wave",3),("osc1_level",1),("osc2_level",0),("cutoff",600),("resonance",0),("filter_env",0),("key_track",0),("amp_attack",0.004),("amp_decay",0.5),("amp_sustain",1),("amp_release",0.12),("voices",1),("glide",0.02),("volume",0.65));
        // Each preset names only the keys it sets, and the sets differ. This one gives pulse_width
        // and an osc2_semi of -12, while Deep Sine Sub above gives neither.
        B.Add("Bass", "Rubber Bass", ("osc1_wave",1),("pulse_width",0.25),("osc2_wave",3),("osc2_level",0.5),("osc2_semi",-12),("osc2_detune",0),("cutoff",420),("resonance",0.45),("filter_env",36),("filter_decay",0.18),("filter_sustain",0.1),("key_track",0.4),("amp_attack",0.001),("amp_decay",0.35),("amp_sustain",0.6),("amp_release",0.08),("voices",1),("glide",0.04));
        B.Add("Bass", "Moog-Style Bass", ("osc1_wave",0),("osc2_wave",0),("osc2_level",0.75),("osc2_semi",-12),("osc2_detune",4),("cutoff",380),("resonance",0.35),("filter_env",30),("filter_decay",0.28),("filter_sustain",0.25),("vel_filter",14),("key_track",0.5),("amp_attack",0.002),("amp_decay",0.4),("amp_sustain",0.85),("amp_release",0.1),("voices",1),("glide",0.03));
        B.Add("Bass", "Pluck Bass", ("osc1_wave",0),("osc2_wave",1),("osc2_level",0.4),("osc2_detune",6),("cutoff",260),("resonance",0.3),("filter_env",54),("filter_decay",0.12),("filter_sustain",0),("vel_filter",20),("amp_attack",0.001),("amp_decay",0.45),("amp_sustain",0),("amp_release",0.12),("voices",4));
        // An osc2_detune of 32 is the largest among the Bass presets, which otherwise use 0, 4 or
        // 6 or leave it out.
        B.Add("Bass", "Wobble Reese", ("osc1_wave",0),("osc1_level",0.75),("osc2_wave",0),("osc2_level",0.75),("osc2_detune",32),("osc2_semi",-12),("cutoff",700),("resonance",0.5),("filter_env",0),("key_track",0.3),("amp_sustain",1),("amp_release",0.15),("voices",1),("glide",0.05));
        // A filter_type of 2 is also used by Whistle Lead and Choir Pad. Its osc2_semi is +12, the
        // opposite sign to the -12 used by the other bass presets that set it.
        B.Add("Bass", "Hollow Bass", ("osc1_wave",2),("osc2_wave",1),("pulse_width",0.15),("osc2_level",0.35),("osc2_semi",12),("osc2_detune",0),("filter_type",2),("cutoff",900),("resonance",0.4),("filter_env",18),("filter_decay",0.3),("filter_sustain",0.3),("amp_decay",0.4),("amp_sustain",0.8),("amp_release",0.1),("voices",1));

        // ===== Synth / Lead =================================================
        B.Add("Lead", "Sync-Style Scream", ("osc1_wave",0),("osc2_wave",0),("osc2_level",0.8),("osc2_semi",19),("osc2_detune",0),("cutoff",3200),("resonance",0.55),("filter_env",30),("filter_attack",0.05),("filter_decay",0.6),("filter_sustain",0.4),("amp_attack",0.003),("amp_sustain",0.9),("amp_release",0.2),("voices",1),("glide",0.08));
        B.Add("Lead", "Soft Sine Lead", ("osc1_wave",3),("osc2_wave",2),("osc2_level",0.3),("osc2_semi",12),("osc2_detune",3),("cutoff",5000),("resonance",0),("filter_env",0),("amp_attack",0.04),("amp_decay",0.3),("amp_sustain",0.9),("amp_release",0.35),("voices",1),("glide",0.12),("vel_sens",0.4));
        B.Add("Lead", "Chip Lead", ("osc1_wave",1),("pulse_width",0.125),("osc2_level",0),("cutoff",12000),("resonance",0),("filter_env",0),("amp_attack",0.001),("amp_decay",0.2),("amp_sustain",0.8),("amp_release",0.05),("voices",1),("glide",0.02),("vel_sens",0.2));
        // This is the only Lead preset with voices above 1, at 8; the other four leads set voices
        // to 1.
        B.Add("Lead", "Detuned Supersaw Lead", ("osc1_wave",0),("osc2_wave",0),("osc2_level",0.85),("osc2_detune",22),("cutoff",6000),("resonance",0.15),("filter_env",12),("filter_decay",0.4),("filter_sustain",0.6),("amp_attack",0.005),("amp_sustain",0.9),("amp_release",0.3),("voices",8));
        // A key_track of 1 is the highest in the method, where other presets use 0.8 or less. The
        // small noise_level of 0.06 is added to a single oscillator because osc2_level is 0.
        B.Add("Lead", "Whistle Lead", ("osc1_wave",3),("osc2_level",0),("noise_level",0.06),("filter_type",2),("cutoff",2400),("resonance",0.6),("filter_env",0),("key_track",1),("amp_attack",0.06),("amp_sustain",1),("amp_release",0.25),("voices",1),("glide",0.1));

        // ===== Synth / Pad ==================================================
        B.Add("Pad", "Slow Sweep Pad", ("osc1_wave",0),("osc2_wave",0),("osc2_level",0.7),("osc2_detune",14),("cutoff",500),("resonance",0.35),("filter_env",36),("filter_attack",3),("filter_decay",4),("filter_sustain",0.5),("filter_release",3),("amp_attack",1.5),("amp_decay",1),("amp_sustain",0.9),("amp_release",3),("volume",0.45));
        // None of the four Pad presets sets voices, and each sets volume between 0.4 and 0.5. They
        // also set amp_attack values from 0.9 to 2.5, far above the 0.001 to 0.06 used by the
        // bass, lead and pluck presets.
        B.Add("Pad", "Choir Pad", ("osc1_wave",2),("osc2_wave",0),("osc2_level",0.35),("osc2_detune",9),("noise_level",0.03),("filter_type",2),("cutoff",1200),("resonance",0.3),("filter_env",6),("filter_attack",0.8),("amp_attack",0.9),("amp_sustain",0.85),("amp_release",2.2),("volume",0.5));
        B.Add("Pad", "Airy Pad", ("osc1_wave",1),("pulse_width",0.3),("osc2_wave",0),("osc2_level",0.5),("osc2_semi",12),("osc2_detune",11),("noise_level",0.05),("filter_type",1),("cutoff",400),("resonance",0.1),("filter_env",0),("amp_attack",1.2),("amp_sustain",0.9),("amp_release",3.5),("volume",0.4));
        // Dark Drone has the largest amp_release in the method at 5, ahead of Airy Pad at 3.5. It
        // pairs this with a filter_attack of 6.
        B.Add("Pad", "Dark Drone", ("osc1_wave",0),("osc2_wave",1),("osc2_level",0.6),("osc2_semi",-12),("osc2_detune",5),("cutoff",280),("resonance",0.45),("filter_env",8),("filter_attack",6),("key_track",0.2),("amp_attack",2.5),("amp_sustain",1),("amp_release",5),("volume",0.5));

        // ===== Synth / Pluck ================================================
        B.Add("Pluck", "House Pluck", ("osc1_wave",0),("osc2_wave",0),("osc2_level",0.6),("osc2_detune",12),("cutoff",700),("resonance",0.25),("filter_env",44),("filter_decay",0.16),("filter_sustain",0),("vel_filter",16),("amp_attack",0.001),("amp_decay",0.35),("amp_sustain",0),("amp_release",0.25),("voices",8));
        // An osc2_semi of 24 is the highest in the method, above Sync-Style Scream's 19 and the
        // several presets at 12.
        B.Add("Pluck", "Kalimba", ("osc1_wave",3),("osc2_wave",3),("osc2_level",0.25),("osc2_semi",24),("osc2_detune",0),("cutoff",6000),("resonance",0),("filter_env",0),("amp_attack",0.001),("amp_decay",0.6),("amp_sustain",0),("amp_release",0.4),("voices",8));
        // A voices value of 12 ties with Electric Piano as the most any preset sets. An
        // amp_sustain of 0 with an amp_decay of 1.2 means the level is shaped by decay alone.
        B.Add("Pluck", "Harp Pluck", ("osc1_wave",2),("osc2_wave",0),("osc2_level",0.2),("osc2_detune",4),("cutoff",2000),("resonance",0.1),("filter_env",24),("filter_decay",0.5),("filter_sustain",0.1),("key_track",0.8),("amp_attack",0.002),("amp_decay",1.2),("amp_sustain",0),("amp_release",0.8),("voices",12));

        // ===== Synth / Keys =================================================
        B.Add("Keys", "Electric Piano", ("osc1_wave",3),("osc2_wave",2),("osc2_level",0.35),("osc2_semi",12),("osc2_detune",2),("cutoff",3500),("resonance",0),("filter_env",10),("filter_decay",0.6),("vel_filter",18),("amp_attack",0.002),("amp_decay",1.6),("amp_sustain",0.25),("amp_release",0.4),("voices",12),("vel_sens",0.8));
        // A filter_type of 1 is shared with Airy Pad, Noise Snare and Closed Hat. Setting
        // osc2_level to 0 leaves osc1 as the only oscillator contributing.
        B.Add("Keys", "Clav", ("osc1_wave",1),("pulse_width",0.2),("osc2_level",0),("filter_type",1),("cutoff",300),("resonance",0.2),("filter_env",0),("amp_attack",0.001),("amp_decay",0.4),("amp_sustain",0.15),("amp_release",0.06),("voices",8),("vel_sens",0.8));

        // ===== Synth / Brass & Strings ======================================
        B.Add("Brass", "Synth Brass", ("osc1_wave",0),("osc2_wave",0),("osc2_level",0.7),("osc2_detune",8),("cutoff",800),("resonance",0.15),("filter_env",30),("filter_attack",0.08),("filter_decay",0.5),("filter_sustain",0.5),("amp_attack",0.04),("amp_sustain",0.9),("amp_release",0.3),("voices",8));
        B.Add("Brass", "Brass Stab", ("osc1_wave",0),("osc2_wave",1),("osc2_level",0.5),("osc2_detune",10),("cutoff",1200),("resonance",0.2),("filter_env",36),("filter_attack",0.01),("filter_decay",0.25),("filter_sustain",0.2),("amp_attack",0.005),("amp_decay",0.35),("amp_sustain",0.3),("amp_release",0.15),("voices",8));
        // The category argument is "Strings" here, even though the banner groups it with Brass.
        // The first argument to Add decides the category, not the banner text.
        B.Add("Strings", "String Machine", ("osc1_wave",0),("osc2_wave",0),("osc2_level",0.8),("osc2_detune",16),("osc2_semi",12),("cutoff",2600),("resonance",0.05),("filter_env",0),("amp_attack",0.35),("amp_sustain",0.95),("amp_release",1.2),("volume",0.45));

        // ===== Synth / Arp ==================================================
        B.Add("Arp", "Arp Blip", ("osc1_wave",1),("pulse_width",0.4),("osc2_wave",0),("osc2_level",0.3),("osc2_semi",12),("cutoff",1800),("resonance",0.4),("filter_env",30),("filter_decay",0.09),("filter_sustain",0),("amp_attack",0.001),("amp_decay",0.18),("amp_sustain",0),("amp_release",0.1),("voices",4));
        // Like the Pluck and Arp presets around it, this one sets amp_attack to 0.001 and a short
        // amp_decay. Unlike Arp Blip, it keeps amp_sustain at 0.4 rather than 0.
        B.Add("Arp", "Trance Gate Saw", ("osc1_wave",0),("osc2_wave",0),("osc2_level",0.8),("osc2_detune",15),("cutoff",2200),("resonance",0.3),("filter_env",18),("filter_decay",0.12),("filter_sustain",0.3),("amp_attack",0.001),("amp_decay",0.12),("amp_sustain",0.4),("amp_release",0.05),("voices",8));

        // ===== Synth / Drums ================================================
        B.Add("Drums", "Synth Kick", ("osc1_wave",3),("osc2_level",0),("cutoff",900),("resonance",0),("filter_env",0),("key_track",0),("amp_attack",0.001),("amp_decay",0.35),("amp_sustain",0),("amp_release",0.1),("voices",1),("glide",0.06),("vel_sens",0.5));
        // An osc1_level of 0.5 with a noise_level of 0.9 mixes an oscillator under the noise.
        // Closed Hat below drops the oscillator entirely.
        B.Add("Drums", "Noise Snare", ("osc1_wave",2),("osc1_level",0.5),("osc2_level",0),("noise_level",0.9),("filter_type",1),("cutoff",900),("resonance",0.1),("filter_env",0),("amp_attack",0.001),("amp_decay",0.18),("amp_sustain",0),("amp_release",0.12),("voices",4));
        // Sets both oscillator levels to 0 and noise_level to 1, so noise is the only level above
        // zero among the keys it sets. It has no osc1_wave, since the level is already 0.
        B.Add("Drums", "Closed Hat", ("osc1_level",0),("osc2_level",0),("noise_level",1),("filter_type",1),("cutoff",7500),("resonance",0.2),("filter_env",0),("amp_attack",0.001),("amp_decay",0.05),("amp_sustain",0),("amp_release",0.03),("voices",4));

        // ===== Synth / FX ===================================================
        B.Add("FX", "Riser", ("osc1_wave",0),("osc2_wave",0),("osc2_level",0.6),("osc2_detune",25),("noise_level",0.4),("cutoff",200),("resonance",0.5),("filter_env",72),("filter_attack",6),("filter_sustain",1),("amp_attack",4),("amp_sustain",1),("amp_release",0.5),("volume",0.45));
        // Zap Drop is the only preset with a negative filter_env, at -60. Every other filter_env
        // value runs from 0 up to Riser's 72, so the values used here span -60 to 72.
        B.Add("FX", "Zap Drop", ("osc1_wave",1),("osc2_level",0),("cutoff",8000),("resonance",0.6),("filter_env",-60),("filter_decay",0.25),("filter_sustain",0),("amp_attack",0.001),("amp_decay",0.3),("amp_sustain",0),("amp_release",0.1),("voices",1));
    }
}
