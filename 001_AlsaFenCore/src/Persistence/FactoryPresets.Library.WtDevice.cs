namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
        /// <summary>
        /// Registers the wavetable presets. Values are passed as raw (name, value) pairs, so a
        /// misspelt name is not caught here. Parameters a preset leaves out, such as amp_decay in
        /// Supersaw Pad, are not set by that preset. Table indices 0 to 7 are chosen to match each
        /// preset's comment. A table index shared by two presets, such as table 0 in Supersaw Pad
        /// and Sub Bass, gives both the same source table at different positions.
        /// </summary>
        private static void WavetablePresets(Scope wt)
        {
            // Supersaw Pad — 7-voice unison, wide spread; classic supersaw pad
            wt.Add("Pads", "Supersaw Pad",
                ("osc1_table", 0), ("osc1_pos", 0.66),
                ("unison", 7), ("unison_detune", 0.35), ("unison_width", 1.0),
                ("osc2_table", 0), ("osc2_pos", 0.66), ("osc2_oct", -1), ("osc2_level", 0.4),
                ("cutoff", 4000), ("resonance", 0.15),
                ("amp_attack", 0.6), ("amp_sustain", 0.9), ("amp_release", 2.0));

            // Formant Pad — formant wave at position 0.3, slow vowel-shift LFO
            wt.Add("Pads", "Formant Pad",
                ("osc1_table", 3), ("osc1_pos", 0.30),
                ("unison", 4), ("unison_detune", 0.25), ("unison_width", 0.8),
                ("amp_attack", 1.2), ("amp_sustain", 0.9), ("amp_release", 2.5),
                ("lfo_pos", 0.30), ("lfo_rate", 0.15),
                ("cutoff", 3500));

            // Harmonic Sweep Pad — spectrum table, env2 sweeps spectral position 0.1→0.8
            wt.Add("Pads", "Harmonic Sweep",
                ("osc1_table", 2), ("osc1_pos", 0.10),
                ("env2_pos", 0.80), ("env2_attack", 2.0), ("env2_decay", 3.0), ("env2_sustain", 0.4),
                ("amp_attack", 0.8), ("amp_release", 2.0),
                ("unison", 3), ("unison_detune", 0.15));

            // Sync Lead — sync table, env2 sweeps position for sync-sweep character
            wt.Add("Leads", "Sync Lead",
                ("osc1_table", 4), ("osc1_pos", 0.20),
                ("env2_pos", 0.50), ("env2_decay", 0.6), ("env2_sustain", 0.0),
                ("voices", 1), ("glide", 0.05),
                ("cutoff", 8000), ("lfo_pitch", 10), ("lfo_rate", 5));

            // Bit Keys — table 6 at mid position, env2 position sweep for lo-fi bite
            wt.Add("Leads", "Bit Keys",
                ("osc1_table", 6), ("osc1_pos", 0.5),
                ("env2_pos", 0.50), ("env2_decay", 0.5), ("env2_sustain", 0.2),
                ("amp_decay", 0.8), ("amp_sustain", 0.5));

            // Growl Bass — distort table, LFO-synced position, inline drive + low cutoff
            wt.Add("Bass", "Growl Bass",
                ("osc1_table", 5), ("osc1_pos", 0.2),
                ("lfo_pos", 0.60), ("lfo_sync", 1), ("lfo_division", 6),
                ("sub_level", 0.5),
                ("filter_type", 1), ("cutoff", 1200), ("resonance", 0.3),
                ("drive", 6.0),
                ("voices", 1));

            // Sub Bass — sine, octave sub, very low cutoff, mono
            wt.Add("Bass", "Sub Bass",
                ("osc1_table", 0), ("osc1_pos", 0.0),
                ("sub_level", 0.6),
                ("cutoff", 400),
                ("voices", 1), ("amp_release", 0.1));

            // PWM Pluck — vpwm table, env2 sweeps PW for plucky pulse-width movement
            wt.Add("Plucks", "PWM Pluck",
                ("osc1_table", 1), ("osc1_pos", 0.30),
                ("env2_pos", 0.50),
                ("filter_env", 30),
                ("cutoff", 1500), ("resonance", 0.3),
                ("amp_decay", 0.4), ("amp_sustain", 0), ("amp_release", 0.3),
                ("env2_decay", 0.3), ("env2_sustain", 0));

            // Organ Drawbars — drawbars table, LFO vibrato
            wt.Add("Keys", "Organ Drawbars",
                ("osc1_table", 7), ("osc1_pos", 0.6),
                ("amp_attack", 0.005), ("amp_decay", 0.1), ("amp_sustain", 1.0), ("amp_release", 0.1),
                ("lfo_pitch", 6), ("lfo_rate", 6),
                ("cutoff", 12000));
        }
}
