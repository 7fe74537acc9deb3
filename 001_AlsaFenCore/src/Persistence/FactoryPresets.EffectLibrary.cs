/*
 * Registers the factory effect presets. For each effect device it asks the builder for a Scope by
 * a device id string, then adds named presets to that scope. Each preset has a category string, a
 * display name and a list of (key, value) pairs with double values. All output goes through the
 * Builder argument; the method keeps no state of its own and returns nothing. Presets are added
 * device by device in source order, and each Scope local is used only for the device it was
 * obtained from. Device ids, categories and parameter keys are plain strings, so the compiler does
 * not catch a typo in any of them.
 */
namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// Writes only into the Builder its caller passes in. It is private to the partial
    /// FactoryPresets class and void, so it is called only for its side effects on b.
    /// </summary>
    private static void EffectLibrary(Builder b)
    {
        // Each b.Device call yields the Scope that the following Add calls write to. The chorus
        // presets differ in which keys they list: the first three set rate and stereo_phase, and
        // the synced one sets sync and division instead.
        Scope chorus = b.Device("chorus");
        chorus.Add("Modulation", "Psy Lead Chorus",
            ("mix", 0.35), ("rate", 0.6), ("depth", 3.0), ("delay", 10.0), ("feedback", 0.15), ("stereo_phase", 120.0), ("voices", 1.0));
        chorus.Add("Modulation", "Pad Shimmer Chorus",
            ("mix", 0.5), ("rate", 0.25), ("depth", 6.0), ("delay", 18.0), ("feedback", 0.2), ("stereo_phase", 180.0), ("voices", 2.0));
        // feedback 0.0 and voices 0.0 are written out rather than left out, so this preset records
        // zero for those keys itself.
        chorus.Add("Modulation", "Bass-Safe Width",
            ("mix", 0.25), ("rate", 0.4), ("depth", 2.0), ("delay", 14.0), ("feedback", 0.0), ("stereo_phase", 90.0), ("voices", 0.0));
        // Lists sync 1.0 and division 5.0 with no rate, feedback or stereo_phase key. Which keys
        // are present is chosen per preset, not per device, so adding a key to one preset does not
        // change the others.
        chorus.Add("Synced", "Synced Quarter Chorus",
            ("mix", 0.4), ("sync", 1.0), ("division", 5.0), ("depth", 4.0), ("delay", 12.0), ("voices", 2.0));

        // The two Synced flanger presets set sync and division and no rate; the three Character
        // presets set rate and no sync.
        Scope flanger = b.Device("flanger");
        flanger.Add("Synced", "2-Bar Hat Sweep",
            ("mix", 0.6), ("sync", 1.0), ("division", 10.0), ("depth", 2.5), ("delay", 1.5), ("feedback", 0.7), ("stereo_phase", 90.0));
        flanger.Add("Synced", "Bar Jet Psy",
            ("mix", 0.5), ("sync", 1.0), ("division", 9.0), ("depth", 3.0), ("delay", 1.0), ("feedback", 0.85), ("stereo_phase", 180.0));
        // The only flanger preset with a negative feedback (-0.6) and with the invert key. It also
        // omits stereo_phase, which the other four flanger presets set.
        flanger.Add("Character", "Through-Zero Feel",
            ("mix", 0.5), ("rate", 0.15), ("depth", 2.0), ("delay", 0.3), ("feedback", -0.6), ("invert", 1.0));
        flanger.Add("Character", "Resonant Comb",
            ("mix", 0.7), ("rate", 0.05), ("depth", 0.5), ("delay", 4.0), ("feedback", 0.9), ("stereo_phase", 60.0));
        flanger.Add("Character", "Subtle Air",
            ("mix", 0.25), ("rate", 0.2), ("depth", 1.0), ("delay", 3.0), ("feedback", 0.2), ("stereo_phase", 180.0));

        // stages, frequency, amount and feedback appear in all four phaser presets; the modulation
        // keys vary between sync/division and rate.
        Scope phaser = b.Device("phaser");
        phaser.Add("Synced", "Psy Phaser 4 Bars",
            ("mix", 0.6), ("stages", 3.0), ("frequency", 900.0), ("amount", 0.8), ("sync", 1.0), ("division", 1.0), ("feedback", 0.7), ("stereo", 120.0));
        phaser.Add("Synced", "Sixteenth Phase",
            ("mix", 0.5), ("stages", 1.0), ("frequency", 1200.0), ("amount", 0.6), ("sync", 1.0), ("division", 7.0), ("feedback", 0.4));
        // Uses the key spread where Psy Phaser 4 Bars and Underwater use stereo; Sixteenth Phase
        // sets neither.
        phaser.Add("Character", "Liquid Lead",
            ("mix", 0.45), ("stages", 2.0), ("frequency", 1500.0), ("amount", 0.5), ("rate", 0.4), ("feedback", 0.6), ("spread", 0.4));
        phaser.Add("Character", "Underwater",
            ("mix", 0.7), ("stages", 5.0), ("frequency", 300.0), ("amount", 0.7), ("rate", 0.08), ("feedback", -0.7), ("stereo", 180.0));

        Scope saturation = b.Device("saturation");
        saturation.Add("Bass", "Psy Bass Grit",
            ("drive", 14.0), ("curve", 1.0), ("bias", 0.05), ("auto_gain", 1.0), ("mix", 0.6));
        saturation.Add("Drums", "Kick Thump",
            ("drive", 9.0), ("curve", 0.0), ("bias", 0.1), ("auto_gain", 1.0), ("mix", 1.0));
        // Hat Sizzle and Bus Color leave out bias, while the other three saturation presets give
        // it values from 0.05 to 0.35.
        saturation.Add("Drums", "Hat Sizzle",
            ("drive", 18.0), ("curve", 2.0), ("auto_gain", 1.0), ("mix", 0.35));
        saturation.Add("Mix", "Bus Color",
            ("drive", 4.0), ("curve", 0.0), ("auto_gain", 1.0), ("mix", 1.0));
        saturation.Add("Creative", "Asymmetric Fuzz",
            ("drive", 28.0), ("curve", 1.0), ("bias", 0.35), ("auto_gain", 1.0), ("mix", 1.0));

        // threshold, return, attack, hold and release are set by every gate preset; floor and
        // sc_hpf are the keys that vary.
        Scope gate = b.Device("gate");
        gate.Add("Drums", "Kick Tail Trim",
            ("threshold", -30.0), ("return", 4.0), ("attack", 0.05), ("hold", 60.0), ("release", 80.0), ("floor", -80.0));
        // Of the five gate presets, only this one sets sc_hpf and only this one lacks floor.
        gate.Add("Drums", "Hat Bleed Gate",
            ("threshold", -28.0), ("return", 3.0), ("attack", 0.02), ("hold", 5.0), ("release", 40.0), ("sc_hpf", 300.0));
        gate.Add("Creative", "Reverb Gate",
            ("threshold", -36.0), ("return", 6.0), ("attack", 0.1), ("hold", 120.0), ("release", 25.0), ("floor", -80.0));
        gate.Add("Creative", "Gentle Expander",
            ("threshold", -45.0), ("return", 6.0), ("attack", 1.0), ("hold", 30.0), ("release", 300.0), ("floor", -18.0));
        gate.Add("Vocals", "Vocal Breath Gate",
            ("threshold", -42.0), ("return", 5.0), ("attack", 2.0), ("hold", 40.0), ("release", 200.0), ("floor", -24.0));

        Scope glue = b.Device("glue");
        // soft_clip appears only in Psy Drum Bus. Synth Bus is the only glue preset without
        // sc_hpf.
        glue.Add("Drums", "Psy Drum Bus",
            ("threshold", -16.0), ("ratio", 1.0), ("attack", 5.0), ("release", 1.0), ("makeup", 4.0), ("soft_clip", 1.0), ("sc_hpf", 60.0));
        // Across the glue presets ratio takes only 0.0 or 1.0 and release ranges from 0.0 to 6.0;
        // here both are stored as doubles like every other value.
        glue.Add("Bass", "Kick and Bass Lock",
            ("threshold", -14.0), ("ratio", 1.0), ("attack", 4.0), ("release", 0.0), ("makeup", 3.0), ("sc_hpf", 20.0));
        glue.Add("Mix", "Synth Bus",
            ("threshold", -12.0), ("ratio", 0.0), ("attack", 5.0), ("release", 6.0), ("makeup", 2.0));
        glue.Add("Master", "Gentle Master Bus",
            ("threshold", -6.0), ("ratio", 0.0), ("attack", 6.0), ("release", 6.0), ("makeup", 1.0), ("sc_hpf", 120.0));

        Scope limiter = b.Device("limiter");
        // The two Master limiter presets set true_peak and oversampling, which the Drums and Bus
        // presets below leave out.
        limiter.Add("Master", "Psytrance Master",
            ("gain", 8.0), ("ceiling", -0.3), ("release", 30.0), ("auto_release", 1.0), ("true_peak", 1.0), ("oversampling", 2.0));
        // The name contains the Unicode minus sign (U+2212) rather than an ASCII hyphen, so any
        // code that looks this preset up by exact name must use the same character.
        limiter.Add("Master", "Streaming −14 Safe",
            ("gain", 2.0), ("ceiling", -1.0), ("release", 80.0), ("auto_release", 1.0), ("true_peak", 1.0), ("oversampling", 2.0));
        limiter.Add("Drums", "Kick Peak Catch",
            ("gain", 3.0), ("ceiling", -1.0), ("release", 10.0), ("auto_release", 0.0));
        // gain 0.0 is stated explicitly rather than omitted.
        limiter.Add("Bus", "Bus Brickwall",
            ("gain", 0.0), ("ceiling", -0.5), ("release", 60.0), ("auto_release", 1.0));

        Scope graindelay = b.Device("graindelay");
        // Both synced grain delay presets use division 3.0 and differ in spray, frequency, pitch
        // and feedback.
        graindelay.Add("Synced", "Psy Octave Throw",
            ("sync", 1.0), ("division", 3.0), ("spray", 10.0), ("frequency", 40.0),
            ("pitch", 12.0), ("feedback", 0.45), ("mix", 0.35));
        graindelay.Add("Synced", "Dotted Grain Echo",
            ("sync", 1.0), ("division", 3.0), ("spray", 30.0), ("frequency", 25.0),
            ("pitch", 0.0), ("feedback", 0.55), ("mix", 0.3));
        // The Creative presets give time directly and no sync or division, whereas the two Synced
        // presets above give sync and division and no time. Alien Chatter is the only one with
        // random_pitch.
        graindelay.Add("Creative", "Alien Chatter",
            ("time", 80.0), ("spray", 200.0), ("frequency", 90.0), ("pitch", 7.0),
            ("random_pitch", 0.6), ("feedback", 0.4), ("mix", 0.5));
        graindelay.Add("Creative", "Down Spiral",
            ("time", 250.0), ("spray", 40.0), ("frequency", 30.0), ("pitch", -5.0), ("feedback", 0.7), ("mix", 0.45));

        Scope beatrepeat = b.Device("beatrepeat");
        // interval, offset, grid, gate and chance are common to the beat repeat presets; volume
        // and decay appear only in this one.
        beatrepeat.Add("Fills", "Phrase-End Roll",
            ("interval", 6.0), ("offset", 12.0), ("grid", 2.0), ("gate", 4.0), ("chance", 1.0),
            ("volume", 0.0), ("decay", 0.2), ("mix_mode", 1.0));
        // Sets pitch_decay but not volume or decay. Random 1/16 Glitch below is the only preset
        // with variation and variation_type.
        beatrepeat.Add("Fills", "Snare Build 1/32",
            ("interval", 5.0), ("offset", 8.0), ("grid", 0.0), ("gate", 8.0), ("chance", 1.0),
            ("pitch_decay", 0.3), ("mix_mode", 1.0));
        beatrepeat.Add("Fills", "Triplet Stutter",
            ("interval", 5.0), ("offset", 12.0), ("grid", 3.0), ("gate", 4.0), ("chance", 0.6), ("mix_mode", 0.0));
        beatrepeat.Add("Glitch", "Random 1/16 Glitch",
            ("interval", 3.0), ("offset", 0.0), ("grid", 2.0), ("variation", 4.0), ("variation_type", 4.0),
            ("chance", 0.3), ("gate", 2.0), ("mix_mode", 1.0));

        Scope freqshift = b.Device("freqshift");
        // The two Synced frequency shifter presets carry the lfo_ keys. This one pairs freq 0.0
        // with lfo_amount 400.0, while S&H Shifter sets both, 200.0 and 600.0.
        freqshift.Add("Synced", "Psy Barber Sweep",
            ("mode", 0.0), ("freq", 0.0), ("lfo_amount", 400.0), ("lfo_sync", 1.0), ("lfo_division", 1.0),
            ("lfo_shape", 2.0), ("feedback", 0.6), ("mix", 0.5));
        // Lists only mode, freq and mix, the fewest keys of any preset in this method, and no LFO
        // keys at all.
        freqshift.Add("Creative", "Ring Mod Bells",
            ("mode", 1.0), ("freq", 440.0), ("mix", 0.6));
        freqshift.Add("Creative", "Dissonant Wide",
            ("mode", 0.0), ("freq", 7.0), ("wide", 1.0), ("mix", 0.5));
        freqshift.Add("Creative", "S&H Shifter",
            ("mode", 0.0), ("freq", 200.0), ("lfo_amount", 600.0), ("lfo_sync", 1.0), ("lfo_division", 7.0),
            ("lfo_shape", 5.0), ("mix", 0.6));

        Scope shimmer = b.Device("shimmer");
        // The shimmer presets all set mix, shimmer, decay, pitch and size; damping, low_cut and
        // the mod_ keys vary.
        shimmer.Add("Ambient", "Break Wash",
            ("mix", 0.5), ("shimmer", 70.0), ("decay", 85.0), ("pitch", 12.0),
            ("size", 90.0), ("damping", 7000.0), ("low_cut", 300.0));
        shimmer.Add("Ambient", "Subtle Sparkle",
            ("mix", 0.25), ("shimmer", 35.0), ("decay", 55.0), ("pitch", 12.0),
            ("size", 60.0), ("low_cut", 400.0));
        // Uses a negative pitch of -12.0, where the two presets above use 12.0.
        shimmer.Add("Ambient", "Octave Down Cave",
            ("mix", 0.4), ("shimmer", 50.0), ("decay", 75.0), ("pitch", -12.0),
            ("size", 85.0), ("damping", 3000.0), ("low_cut", 120.0));
        // Omits damping and low_cut and is the only shimmer preset with mod_depth and mod_rate.
        shimmer.Add("Ambient", "Psychedelic Fourths",
            ("mix", 0.45), ("shimmer", 60.0), ("decay", 80.0), ("pitch", 5.0),
            ("size", 80.0), ("mod_depth", 60.0), ("mod_rate", 0.8));

        Scope blackhole = b.Device("blackhole");
        blackhole.Add("Space", "Psy Breakdown Space",
            ("mix", 0.5), ("gravity", 50.0), ("size", 90.0), ("feedback", 75.0),
            ("pre_delay", 40.0), ("low_cut", 200.0), ("high_cut", 7000.0));
        blackhole.Add("Space", "Short Dark Room",
            ("mix", 0.3), ("gravity", 10.0), ("size", 30.0), ("feedback", 40.0),
            ("low_cut", 150.0), ("high_cut", 5000.0));
        // The only blackhole preset with mod_depth. shimmer also uses a mod_depth key, but each
        // preset is added through its own device's scope.
        blackhole.Add("Space", "Wide Lead Halo",
            ("mix", 0.35), ("gravity", 30.0), ("size", 70.0), ("feedback", 60.0),
            ("pre_delay", 60.0), ("low_cut", 400.0), ("mod_depth", 60.0));
        // The only blackhole preset with a negative gravity (-60.0), and with five keys the
        // shortest of the four.
        blackhole.Add("Space", "Shrinking Tail",
            ("mix", 0.45), ("gravity", -60.0), ("size", 60.0), ("feedback", 70.0), ("low_cut", 250.0));

        Scope inflator = b.Device("inflator");
        inflator.Add("Master", "Loud Master Inflate",
            ("input", 2.0), ("effect", 80.0), ("curve", 10.0), ("clip_0db", 1.0), ("output", -1.0));
        // curve -20.0 is the only negative curve among the inflator presets; the others use 10.0,
        // 25.0 and 0.0.
        inflator.Add("Drums", "Drum Fatten",
            ("input", 3.0), ("effect", 100.0), ("curve", -20.0), ("clip_0db", 1.0), ("output", -2.0));
        inflator.Add("Bass", "Bass Density",
            ("input", 1.0), ("effect", 70.0), ("curve", 25.0), ("clip_0db", 0.0), ("output", -1.0));
        inflator.Add("Master", "Gentle Lift",
            ("input", 0.0), ("effect", 40.0), ("curve", 0.0), ("clip_0db", 1.0), ("output", 0.0));

        Scope clipper = b.Device("clipper");
        clipper.Add("Drums", "Kick Clip",
            ("input", 4.0), ("ceiling", -1.0), ("shape", 1.0), ("knee", 2.0), ("oversampling", 2.0), ("true_peak", 0.0));
        clipper.Add("Master", "Psy Master Clip",
            ("input", 3.0), ("ceiling", -0.3), ("shape", 1.0), ("knee", 1.5), ("oversampling", 3.0), ("true_peak", 1.0));
        // The two Bus clipper presets omit true_peak, which both presets above set (0.0 and 1.0).
        clipper.Add("Bus", "Bass Bus Clip",
            ("input", 2.0), ("ceiling", -2.0), ("shape", 2.0), ("knee", 4.0), ("oversampling", 2.0));
        clipper.Add("Bus", "Drum Bus Clip",
            ("input", 3.0), ("ceiling", -1.5), ("shape", 1.0), ("knee", 3.0), ("oversampling", 2.0));

        Scope bassharmonics = b.Device("bassharmonics");
        // Only this bassharmonics preset sets mix. The three below leave it out, and two of them
        // add a key of their own: evenodd or original.
        bassharmonics.Add("Bass", "Psy Bass Presence",
            ("frequency", 120.0), ("intensity", 0.6), ("mode", 0.0),
            ("second", 0.8), ("third", 0.7), ("upper", 0.4), ("mix", 1.0));
        bassharmonics.Add("Kick", "Kick Tail Audible",
            ("frequency", 70.0), ("intensity", 0.5), ("mode", 1.0),
            ("second", 1.0), ("third", 0.4), ("upper", 0.2));
        bassharmonics.Add("Bass", "Rolling Bass Clean",
            ("frequency", 100.0), ("intensity", 0.4), ("mode", 1.0),
            ("second", 0.9), ("third", 0.5), ("upper", 0.2), ("evenodd", 0.3));
        bassharmonics.Add("Mix", "Laptop Check",
            ("frequency", 150.0), ("intensity", 0.8), ("mode", 0.0),
            ("second", 1.0), ("third", 0.8), ("upper", 0.5), ("original", -6.0));

        Scope delay = b.Device("delay");
        // Vocal Throw 1/4 omits ping_pong, which the other two delay presets set to 1.0.
        delay.Add("Throws", "Psy Lead Throw 3/16",
            ("mix", 0.3), ("sync", 1.0), ("division", 3.0), ("feedback", 0.45),
            ("ping_pong", 1.0), ("low_cut", 300.0), ("high_cut", 6000.0));
        delay.Add("Throws", "Vocal Throw 1/4",
            ("mix", 0.35), ("sync", 1.0), ("division", 5.0), ("feedback", 0.4),
            ("low_cut", 400.0), ("high_cut", 5000.0));
        delay.Add("Rhythmic", "Sixteenth Ping Pong",
            ("mix", 0.2), ("sync", 1.0), ("division", 0.0), ("feedback", 0.3), ("ping_pong", 1.0), ("low_cut", 500.0));
        // echo is registered under a different device id from delay above, even though both use
        // the Throws and Rhythmic categories and the sync, division and feedback keys.
        Scope echo = b.Device("echo");
        echo.Add("Throws", "Psy Dub Throw",
            ("sync", 1.0), ("division", 3.0), ("feedback", 0.6), ("low_cut", 300.0), ("high_cut", 4500.0),
            ("wow", 0.3), ("ping_pong", 1.0), ("mix", 0.35));
        // Sets ducking and no wow; Psy Dub Throw above does the reverse.
        echo.Add("Throws", "Breakdown Echo",
            ("sync", 1.0), ("division", 6.0), ("feedback", 0.7), ("low_cut", 200.0), ("high_cut", 5000.0),
            ("ducking", 0.4), ("mix", 0.4));
        echo.Add("Rhythmic", "Gallop Echo 1/8 T",
            ("sync", 1.0), ("division", 1.0), ("feedback", 0.35), ("low_cut", 250.0), ("high_cut", 8000.0), ("mix", 0.25));

        Scope reverb = b.Device("reverb");
        // The reverb size values here run from 0.3 to 1.0, while shimmer and blackhole use size
        // values up to 90.0, so each device's scale is separate.
        reverb.Add("Electronic", "Psy Lead Space",
            ("mix", 0.25), ("pre_delay", 40.0), ("size", 0.6), ("decay", 2.5),
            ("damping", 6000.0), ("low_cut", 400.0), ("width", 1.3));
        // Kick-Safe Room is the only reverb preset without width.
        reverb.Add("Electronic", "Kick-Safe Room",
            ("mix", 0.15), ("pre_delay", 10.0), ("size", 0.3), ("decay", 0.7), ("damping", 8000.0), ("low_cut", 600.0));
        reverb.Add("Electronic", "Huge Breakdown",
            ("mix", 0.4), ("pre_delay", 60.0), ("size", 1.0), ("decay", 9.0),
            ("damping", 5000.0), ("low_cut", 300.0), ("width", 1.6));

        Scope autofilter = b.Device("autofilter");
        autofilter.Add("Synced", "8-Bar Psy Sweep",
            ("mode", 0.0), ("slope", 1.0), ("cutoff", 400.0), ("resonance", 0.5), ("lfo_amount", 0.8),
            ("lfo_sync", 1.0), ("lfo_division", 0.0), ("lfo_shape", 2.0));
        // Adds circuit and drive and leaves out lfo_shape, which the other two autofilter presets
        // set to 2.0.
        autofilter.Add("Synced", "Resonant Acid Wobble",
            ("mode", 0.0), ("slope", 1.0), ("circuit", 1.0), ("cutoff", 600.0), ("resonance", 0.75),
            ("drive", 6.0), ("lfo_amount", 0.5), ("lfo_sync", 1.0), ("lfo_division", 6.0));
        autofilter.Add("Synced", "High-Pass Build 4 Bars",
            ("mode", 1.0), ("slope", 1.0), ("cutoff", 60.0), ("resonance", 0.3), ("lfo_amount", 0.9),
            ("lfo_sync", 1.0), ("lfo_division", 1.0), ("lfo_shape", 2.0));

        Scope envfilter = b.Device("envfilter");
        envfilter.Add("Psy", "Psy Bass Squelch",
            ("type", 0.0), ("slope", 1.0), ("model", 1.0), ("drive", 6.0), ("resonance", 0.7),
            ("from", 200.0), ("to", 2500.0), ("sensitivity", 10.0), ("attack", 1.0), ("release", 90.0));
        // type 3.0 is paired with vowel_start and vowel_end and has no from, to, slope, model or
        // drive keys, unlike Psy Bass Squelch with type 0.0.
        envfilter.Add("Psy", "Lead Talk",
            ("type", 3.0), ("resonance", 0.6), ("sensitivity", 8.0), ("attack", 5.0), ("release", 180.0),
            ("vowel_start", 3.0), ("vowel_end", 1.0));

        Scope bitcrusher = b.Device("bitcrusher");
        bitcrusher.Add("Electronic", "Gritty Hats",
            ("rate", 18000.0), ("bits", 10.0), ("jitter", 0.1), ("mix", 0.5));
        // Adds shape on top of the four keys that Gritty Hats sets.
        bitcrusher.Add("Electronic", "Psy FX Crush",
            ("rate", 4000.0), ("bits", 6.0), ("jitter", 0.3), ("shape", 0.4), ("mix", 0.6));

        Scope autopan = b.Device("autopan");
        // Both autopan presets are synced and differ in amount, division and shape. The second
        // writes division and shape as explicit 0.0 values.
        autopan.Add("Psy", "Sixteenth Pan Bounce",
            ("mode", 0.0), ("amount", 0.6), ("sync", 1.0), ("division", 7.0), ("shape", 1.0));
        autopan.Add("Psy", "Slow 8-Bar Drift",
            ("mode", 0.0), ("amount", 0.8), ("sync", 1.0), ("division", 0.0), ("shape", 0.0));

        Scope tape = b.Device("tape");
        // The parameter key tape has the same text as the device id tape, but one is a key within
        // the preset and the other names the device scope.
        tape.Add("Electronic", "Psy Bass Tape",
            ("input", 3.0), ("saturation", 6.0), ("speed", 2.0), ("tape", 1.0), ("bump", 0.6), ("autogain", 1.0));
        tape.Add("Electronic", "Master Glue 30 ips",
            ("input", 1.0), ("saturation", 2.0), ("speed", 3.0), ("tape", 0.0), ("bump", 0.3), ("autogain", 1.0));
        Scope drumbuss = b.Device("drumbuss");
        // The two drumbuss presets share comp, drive, type and transients. boom, freq and decay
        // appear only in this one; crunch and damp appear only in the next.
        drumbuss.Add("Electronic", "Psy Kick Punch",
            ("comp", 1.0), ("drive", 0.3), ("type", 1.0), ("transients", 0.3)
            , ("boom", 0.3), ("freq", 48.0), ("decay", 0.4));
        drumbuss.Add("Electronic", "Top Loop Crunch",
            ("comp", 1.0), ("drive", 0.4), ("type", 2.0), ("crunch", 0.3), ("damp", 12000.0), ("transients", 0.2));
    }
}
