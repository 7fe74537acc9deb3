/*
 * Registers factory presets for the devices keyed "riser", "spacer", "spectraltime" and
 * "spectralres". Each method takes the shared Builder, fetches a device handle by key and adds
 * named presets filed under a category string. The riser presets all go through AddOnDefaults,
 * which is given one shared table holding every parameter's base value plus the few pairs that
 * preset changes. The other devices' presets go through Add and list only their own pairs.
 */
namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    // ----------------------------------------------------------- Transition
    private static void RiserDevices(Builder b)
    {
        // The handle d receives every riser preset below, so all of them are filed on this one
        // device key.
        var d = b.Device("riser");
        // Base value for each of the 50 riser parameters, passed unchanged into every
        // AddOnDefaults call so a preset only has to list what differs. The noise, tone, roll and
        // impact levels all start at -60, and gate_amount, spin and the echo, space and drive
        // amounts start at 0. A preset therefore brings in a layer by raising its level. Editing
        // an entry here shifts every preset that does not override that name.
        var defs = new[]{
            ("type",0.0),("sync",1.0),("bars",8.0),("curve",0.3),("energy",1.0),
            ("fade",0.7),("oneshot",1.0),("release",0.5),
            ("noise_level",-60.0),("noise_color",0.3),("noise_filter",0.0),
            ("noise_from",300.0),("noise_to",12000.0),("noise_reso",0.35),
            ("tone_level",-60.0),("tone_wave",3.0),("tone_from",-12.0),
            ("tone_to",12.0),("tone_voices",7.0),("tone_detune",10.0),
            ("tone_detune_end",40.0),("tone_cutoff",600.0),("tone_open",0.8),
            ("roll_level",-60.0),("roll_from",1.0),("roll_to",6.0),
            ("roll_tone",220.0),("roll_pitch",12.0),("roll_snap",0.6),
            ("roll_decay",90.0),
            ("impact_level",-60.0),("impact_pos",0.0),("impact_pitch",45.0),
            ("impact_drop",24.0),("impact_decay",1.5),("impact_noise",0.4),
            ("gate_amount",0.0),("gate_from",2.0),("gate_to",7.0),
            ("spin",0.0),("width_from",1.0),("width_to",1.0),
            ("echo_mix",0.0),("echo_div",3.0),("echo_fb",0.45),
            ("space_mix",0.0),("space_size",0.7),("space_grow",1.0),
            ("drive",0.0),("output",-3.0)};
        // Example: this preset raises noise_level from -60 to 0 and leaves tone_level, roll_level
        // and impact_level at the table's -60. Its width goes from 0.3 to 1.6, where the table has
        // 1.0 for both.
        d.AddOnDefaults("Risers", "Noise Riser", defs, ("bars",8),("curve",0.4),("fade",0.8),
            ("noise_level",0),("noise_color",0.2),("noise_from",300),("noise_to",14000),
            ("noise_reso",0.4),("spin",0.3),("width_from",0.3),("width_to",1.6),
            ("echo_mix",0.1),("space_mix",0.25),("drive",0.1));
        d.AddOnDefaults("Risers", "Synth Riser", defs, ("bars",8),("curve",0.5),("fade",0.8),
            ("noise_level",-14),("noise_from",2000),("noise_to",16000),
            ("tone_level",0),("tone_from",-12),("tone_to",12),("tone_voices",7),
            ("tone_detune",8),("tone_detune_end",45),("tone_cutoff",500),("tone_open",0.9),
            ("spin",0.2),("width_from",0.4),("width_to",1.5),("echo_mix",0.12),("space_mix",0.3));
        d.AddOnDefaults("Risers", "Shepard Riser", defs, ("bars",8),("curve",0.0),("fade",0.6),
            ("noise_level",-20),("noise_from",1000),("noise_to",12000),
            ("tone_level",0),("tone_wave",4),("tone_from",0),("tone_to",36),
            ("tone_cutoff",20000),("width_from",0.8),("width_to",1.4),
            ("echo_mix",0.15),("space_mix",0.35));
        // Presets that want a type other than the table's 0 set it explicitly to 1, 2 or 3. Those
        // that leave it out, such as Reverse Swell, are passed the table's 0.
        d.AddOnDefaults("Downlifters", "Downlifter", defs, ("type",1),("bars",4),("curve",0.3),("fade",0.9),
            ("noise_level",0),("noise_from",400),("noise_to",12000),
            ("tone_level",-16),("tone_from",-24),("tone_to",0),
            ("spin",0.2),("width_from",0.5),("width_to",1.5),("space_mix",0.3));
        d.AddOnDefaults("Sweeps", "Whoosh", defs, ("type",2),("bars",2),("curve",0.0),("fade",0.9),
            ("noise_level",0),("noise_filter",1),("noise_from",300),("noise_to",8000),
            ("noise_reso",0.5),("spin",0.8),("width_from",0.5),("width_to",1.8),("space_mix",0.3));
        // Among the four layer levels, impact presets raise only impact_level. space_grow is set
        // to 0 here against the table's 1.0.
        d.AddOnDefaults("Impacts", "Impact", defs, ("type",3),("bars",2),
            ("impact_level",0),("impact_pitch",42),("impact_drop",24),("impact_decay",1.6),
            ("impact_noise",0.45),("space_mix",0.35),("space_size",0.8),("space_grow",0));
        d.AddOnDefaults("Sweeps", "Reverse Swell", defs, ("bars",4),("curve",0.9),("fade",1.0),
            ("noise_level",0),("noise_color",0),("noise_filter",2),("noise_from",1500),
            ("noise_to",9000),("width_from",0.6),("width_to",1.6),
            ("space_mix",0.6),("space_size",0.9));
        // Combines three layers: noise at -10, tone at 0 and impact at -4, plus gate_amount 0.4
        // over the table's 0.
        d.AddOnDefaults("Risers", "Supersaw Lift 16", defs, ("bars",16),("curve",0.6),("fade",0.8),
            ("noise_level",-10),("noise_from",200),("noise_to",16000),
            ("tone_level",0),("tone_from",-24),("tone_to",12),("tone_voices",9),
            ("tone_detune",5),("tone_detune_end",60),("tone_cutoff",400),
            ("gate_amount",0.4),("gate_from",2),("gate_to",7),
            ("impact_level",-4),("spin",0.4),("width_from",0.3),("width_to",1.8),
            ("echo_mix",0.1),("space_mix",0.3));
        d.AddOnDefaults("Risers", "Tension 32", defs, ("bars",32),("curve",0.7),("fade",0.9),
            ("noise_level",-4),("noise_color",0.6),("noise_from",150),("noise_to",10000),
            ("tone_level",-6),("tone_wave",4),("tone_from",0),("tone_to",24),
            ("tone_cutoff",20000),("gate_amount",0.3),("gate_from",0),("gate_to",4),
            ("space_mix",0.4),("space_size",0.9));
        // Shortest preset in this method at bars 0.5, and the only one with a negative curve
        // (-0.5). It sets type 1 like the Downlifters entries.
        d.AddOnDefaults("Risers", "Laser Zap", defs, ("type",1),("bars",0.5),("curve",-0.5),("fade",0.3),
            ("tone_level",0),("tone_wave",2),("tone_voices",1),("tone_from",-24),("tone_to",36),
            ("tone_cutoff",20000),("echo_mix",0.35),("echo_div",3),("echo_fb",0.5),
            ("space_mix",0.2));
        d.AddOnDefaults("Rolls", "Psy Snare Roll", defs, ("bars",8),("curve",0.5),("fade",0.6),
            ("noise_level",-14),("noise_from",500),("noise_to",12000),
            ("roll_level",0),("roll_from",1),("roll_to",6),("roll_tone",240),
            ("roll_pitch",12),("roll_snap",0.7),("roll_decay",80),
            ("impact_level",-4),("echo_mix",0.1),("space_mix",0.2));
        d.AddOnDefaults("Rolls", "Techno Build", defs, ("bars",16),("curve",0.4),("fade",0.7),
            ("noise_level",-8),("noise_filter",2),("noise_from",200),("noise_to",8000),
            ("roll_level",-3),("roll_from",1),("roll_to",4),("roll_tone",200),
            ("roll_snap",0.8),("roll_decay",60),
            ("gate_amount",0.5),("gate_from",1),("gate_to",6),("space_mix",0.25));
        d.AddOnDefaults("Downlifters", "Sub Drop", defs, ("type",1),("bars",2),("curve",0.2),("fade",0.7),
            ("tone_level",0),("tone_wave",2),("tone_voices",1),("tone_from",-36),("tone_to",0),
            ("tone_cutoff",20000),("drive",0.3));
        d.AddOnDefaults("Sweeps", "Filter Sweep Up 4", defs, ("bars",4),("curve",0.2),("fade",0.3),
            ("noise_level",0),("noise_filter",1),("noise_from",200),("noise_to",12000),
            ("noise_reso",0.8),("spin",0.2),("space_mix",0.2));
        // Neither this preset nor Short Thud sets bars, so the table's 8.0 is the only bars value
        // passed for them.
        d.AddOnDefaults("Impacts", "Cinematic Boom", defs, ("type",3),
            ("impact_level",0),("impact_pitch",32),("impact_drop",36),("impact_decay",4),
            ("impact_noise",0.6),("drive",0.4),("space_mix",0.6),("space_size",1),("space_grow",0));
        d.AddOnDefaults("Impacts", "Short Thud", defs, ("type",3),
            ("impact_level",0),("impact_pitch",55),("impact_drop",12),("impact_decay",0.4),
            ("impact_noise",0.2),("space_mix",0.1),("space_grow",0));
    }

    // ------------------------------------------------------------ Spacer
    private static void Spacer(Builder b)
    {
        // Spacer presets use Add with only their own pairs and no shared table, so the value of
        // any parameter a preset omits depends on how Add handles it.
        var d = b.Device("spacer");
        // Every spacer preset keeps low below high, for example 150 to 12000 here. Attack and
        // release vary by category, from 0.5 and 80 for drums up to 10 and 300 for post.
        d.Add("Mixing", "Vocal over Music", ("amount",0.6),("low",150),("high",12000),("attack",5),("release",150));
        // stereo appears only here (1) and in Voice-Over Sides (2).
        d.Add("Mixing", "Vocal in the Middle", ("amount",0.7),("low",150),("high",12000),("stereo",1),
            ("attack",5),("release",150));
        d.Add("Mixing", "Gentle Room for Lead", ("amount",0.35),("low",200),("high",10000),("attack",10),
            ("release",250));
        d.Add("Drums", "Kick over Bass", ("amount",0.8),("low",30),("high",400),("attack",1),("release",80));
        d.Add("Drums", "Snare Through Guitars", ("amount",0.6),("low",150),("high",6000),("attack",1),
            ("release",90));
        // The only spacer preset spanning the full 20 to 20000 band and the only one that sets
        // sc_gain.
        d.Add("Drums", "Kick Pump", ("amount",1.0),("low",20),("high",20000),("attack",0.5),("release",200),
            ("sc_gain",6));
        d.Add("Post", "Dialogue over Score", ("amount",0.7),("low",120),("high",8000),("attack",10),
            ("release",300));
        d.Add("Post", "Voice-Over Sides", ("amount",0.8),("low",120),("high",8000),("stereo",2),
            ("attack",10),("release",250));
    }

    // ------------------------------------------------------ SpectralTime/Res
    private static void SpectralDevices(Builder b)
    {
        // The freeze presets pick freeze_mode 0 to 3. Every one of them except Frozen Echoes sets
        // delay_on to 0.
        var t = b.Device("spectraltime");
        t.Add("Freeze", "Manual Freeze Pad", ("freeze",0),("freeze_mode",0),("fade",400),
            ("delay_on",0),("blur",0.15),("resolution",2),("mix",1));
        t.Add("Freeze", "Onset Freeze", ("freeze",1),("freeze_mode",1),("sensitivity",0.6),
            ("fade",30),("delay_on",0),("mix",1));
        t.Add("Freeze", "Beat Freeze 1/8", ("freeze",1),("freeze_mode",2),("freeze_division",6),
            ("fade",15),("delay_on",0),("resolution",0),("mix",0.85));
        // Unlike the other freeze presets, Key Freeze sets no freeze value.
        t.Add("Freeze", "Key Freeze", ("freeze_mode",3),("fade",40),("delay_on",0),
            ("resolution",2),("mix",1));
        // Combines a beat freeze with a synced delay (time_sync 1, division 6) instead of setting
        // delay_on to 0.
        t.Add("Freeze", "Frozen Echoes", ("freeze",1),("freeze_mode",2),("freeze_division",4),
            ("fade",120),("time_sync",1),("division",6),("feedback",0.6),("tilt",0.4),("mix",0.6));
        // The delay and texture presets give either a time value or time_sync with division, never
        // both. Smear Wash gives neither and sets delay_on to 0 instead.
        t.Add("Delay", "Spectral Echo", ("time",320),("feedback",0.45),("mix",0.35));
        t.Add("Delay", "Tilted Bounce", ("time_sync",1),("division",6),("feedback",0.55),("tilt",0.8),
            ("stereo",0.4),("mix",0.4));
        t.Add("Delay", "Rising Echoes", ("time",260),("feedback",0.75),("shift",90),("tilt",0.25),
            ("mix",0.4));
        // Mirror of Rising Echoes: same time and feedback, with shift and tilt turned negative.
        t.Add("Delay", "Falling Echoes", ("time",260),("feedback",0.75),("shift",-120),("tilt",-0.25),
            ("mix",0.4));
        t.Add("Textures", "Spray Cloud", ("time",180),("feedback",0.65),("spray",380),("blur",0.3),
            ("tilt",-0.3),("mix",0.5));
        t.Add("Textures", "Smear Wash", ("delay_on",0),("blur",0.65),("smear",0.5),("resolution",2),
            ("mix",0.8));
        t.Add("Textures", "Granular Stutter", ("time",60),("feedback",0.8),("spray",120),
            ("resolution",0),("stereo",0.6),("mix",0.45));

        // The Tuned and Inharmonic presets give a fixed freq, while the MIDI presets set mode 1
        // and give no freq.
        var r = b.Device("spectralres");
        r.Add("Tuned", "Harmonic Ring A3", ("freq",220),("harmonics",16),("decay",1500),("damping",0.4), ("mix",0.5));
        r.Add("Tuned", "Sub Drone A1", ("freq",55),("harmonics",40),("decay",6000),("damping",0.75),("resolution",2),("mix",0.6));
        r.Add("Tuned", "Short Comb Pluck", ("freq",330),("harmonics",32),("decay",140),
            ("damping",0.2),("mix",0.45));
        r.Add("MIDI", "MIDI Strings", ("mode",1),("harmonics",24),("decay",2500),("damping",0.5),("unison",3),
            ("detune",10),("chorus",0.4),("mix",0.6));
        r.Add("MIDI", "MIDI Choir Unison", ("mode",1),("harmonics",20),("decay",1800),("damping",0.65),("unison",4),
            ("detune",22),("chorus",0.7),("mix",0.7));
        // stretch is positive here and in Metallic Bells and Gong Wash, and negative (-0.5) only
        // in Compressed Tines.
        r.Add("MIDI", "MIDI Glass Keys", ("mode",1),("harmonics",12),("stretch",0.18),("decay",3500),
            ("damping",0.15),("mix",0.55));
        r.Add("Inharmonic", "Metallic Bells", ("freq",440),("harmonics",12),("stretch",0.6),
            ("decay",4000),("damping",0.2),("mix",0.5));
        r.Add("Inharmonic", "Gong Wash", ("freq",98),("harmonics",48),("stretch",0.9),("decay",8000),
            ("damping",0.35),("resolution",2),("mix",0.55));
        r.Add("Inharmonic", "Compressed Tines", ("freq",262),("harmonics",24),("stretch",-0.5),
            ("decay",900),("damping",0.3),("mix",0.5));
    }
}
