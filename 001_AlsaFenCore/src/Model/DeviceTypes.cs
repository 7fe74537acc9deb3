/*
 * Answers questions about a device from its type string alone, by exact, case-sensitive string
 * matches with no shared state apart from the fixed BuiltIn catalogue. The sidechain, MIDI-mode,
 * modulator and modulator-or-CV checks are each a separate fixed list, and a type can sit in
 * several of them, so each list must be edited on its own when a device is added. AcceptsMidiFrom
 * is worked out from MidiModeOf, so giving a type a MIDI-mode entry also makes it take MIDI from
 * another track. A plug-in type needs one of the three format prefixes and at least one '|';
 * "clap:x" with no bar is not a plug-in, so PluginFormat gives null and DefaultName returns
 * "clap:x" unchanged. DefaultName tries the catalogue first, then the plug-in's text after the
 * last '|', then the raw string.
 */
namespace AlsaFen.Core.Model;

/// <summary>
/// The device types the program knows by their type string: which take a sidechain,
/// which play from MIDI, which modulate or carry CV, and the built-in catalogue.
/// Plug-ins are named "format:...|name".
/// </summary>
public static class DeviceTypes
{
    /// <summary>Devices that accept a sidechain input.</summary>
    public static bool AcceptsSidechain(string type) => type is
        "compressor" or "autofilter" or "phasealign" or "gate" or "glue" or "multiband"
        or "envfollow" or "dynamiceq" or "envfilter" or "vocoder" or "kbcheck" or "matcheq"
        or "psybass" or "spacer" or "volumeshaper" or "masteringeq" or "vintagecomp";

    /// <summary>The parameter, and its value, that switches an audio device to being played from MIDI.</summary>
    public static (string Param, double Value)? MidiModeOf(string type) => type switch
    {
        "harmonizer" => ("harmony", 2d),
        "physres" => ("tune", 1d),
        "spectralres" => ("mode", 1d),
        "spectraltime" => ("freeze_mode", 3d),
        "volumeshaper" => ("trigger", 1d),
        "pitchshifter" => ("pitch_mode", 1d),
        _ => null,
    };

    /// <summary>Audio devices that can play notes, and so take MIDI from another track: those with a
    /// MIDI mode (<see cref="MidiModeOf"/>).</summary>
    public static bool AcceptsMidiFrom(string type) => MidiModeOf(type) is not null;

    /// <summary>Devices whose output modulates other devices' parameters.</summary>
    public static bool IsModulator(string type) => type is
        "lfo" or "envfollow" or "arpstep" or "stepseq" or "cvin" or "macros"
        or "shaper" or "envelope" or "randomsh" or "expression";

    /// <summary>Modulators and the devices that send or receive CV.</summary>
    public static bool IsModulatorOrCv(string type) => type is
        "lfo" or "envfollow" or "cvclockin" or "shaper" or "macros" or "cvnote"
        or "cvpoly" or "randomsh" or "cvtomidi" or "envelope" or "cvin" or "cvout"
        or "cvseq" or "cvclock" or "stepseq" or "cvtriggers" or "expression"
        or "cvcalibrator" or "cvquantizer" or "cv_instrument";

    /// <summary>
    /// Scans BuiltIn from the start and compares Type with ordinary string equality, so "Reverb"
    /// will not find "reverb". It returns the first entry that matches, or the default when none
    /// does; a later entry with the same Type would never be found. No catalogue entry contains
    /// ':', so a plug-in type string falls through here, and DefaultName then takes the plug-in's
    /// name instead. Each call is a linear scan over the whole catalogue.
    /// </summary>
    public static BuiltInDevice? FindBuiltIn(string type) => BuiltIn.FirstOrDefault(d => d.Type == type);

    /// <summary>A plug-in's type: its format, a colon, and a name after the last '|'.</summary>
    public static bool IsPlugin(string type) =>
        (type.StartsWith("clap:", StringComparison.Ordinal)
         || type.StartsWith("vst3:", StringComparison.Ordinal)
         || type.StartsWith("au:", StringComparison.Ordinal))
        && type.Contains('|');

    /// <summary>"clap", "vst3" or "au" — null for anything that isn't a plug-in.</summary>
    public static string? PluginFormat(string type) =>
        IsPlugin(type) ? type[..type.IndexOf(':')] : null;

    /// <summary>The built-in's name, a plug-in's name, or else the type itself.</summary>
    public static string DefaultName(string type) =>
        FindBuiltIn(type)?.Name
        ?? (IsPlugin(type) ? type[(type.LastIndexOf('|') + 1)..] : type);

    /// <summary>
    /// The built-in catalogue, built once by the getter-only initializer, in the order written
    /// here; FindBuiltIn searches it in that order. Each entry holds a type string, the name
    /// DefaultName shows, and a category. For example, DefaultName("reverb") gives "Reverb", while
    /// "vst3:a/b|Foo" is not listed and so gives "Foo". The category does not follow the predicates
    /// above: "lfo" and "macros" count as modulators but are listed as AudioEffect, and "cvtomidi"
    /// is a MidiEffect. A new device type belongs here and, where it applies, in the matching
    /// predicate lists as well.
    /// </summary>
    public static IReadOnlyList<BuiltInDevice> BuiltIn { get; } =
    [
        new("synth", "Synth", DeviceCategory.Instrument),
        new("sampler", "Sampler", DeviceCategory.Instrument),
        new("drumrack", "Drum Rack", DeviceCategory.Instrument),
        new("fmsynth", "FM Synth", DeviceCategory.Instrument),
        new("kick", "Kick Designer", DeviceCategory.Instrument),
        new("drumsynth", "Drum Synth", DeviceCategory.Instrument),
        new("psybass", "Psy Bass", DeviceCategory.Instrument),
        new("acidline", "Acid Line", DeviceCategory.Instrument),
        new("wavetable", "Wavetable", DeviceCategory.Instrument),
        new("strata", "Strata", DeviceCategory.Instrument),
        new("riser", "Riser", DeviceCategory.Instrument),
        new("cvnote", "CV Note", DeviceCategory.Instrument),
        new("cv_instrument", "CV Instrument", DeviceCategory.Instrument),
        new("cvpoly", "CV Poly", DeviceCategory.Instrument),
        new("modular", "Modular", DeviceCategory.Instrument),
        new("arpstep", "Arp / Step", DeviceCategory.MidiEffect),
        new("chord", "Chord", DeviceCategory.MidiEffect),
        new("scale", "Scale", DeviceCategory.MidiEffect),
        new("notelength", "Length", DeviceCategory.MidiEffect),
        new("velocity", "Velocity", DeviceCategory.MidiEffect),
        new("random", "Random", DeviceCategory.MidiEffect),
        new("stepseq", "Step Sequencer", DeviceCategory.MidiEffect),
        new("envelope", "Envelope", DeviceCategory.MidiEffect),
        new("expression", "Expression", DeviceCategory.MidiEffect),
        new("euclid", "Euclid", DeviceCategory.MidiEffect),
        new("noteecho", "Note Echo", DeviceCategory.MidiEffect),
        new("turing", "Turing Machine", DeviceCategory.MidiEffect),
        new("polyarp", "Poly Arp", DeviceCategory.MidiEffect),
        new("utility", "Utility", DeviceCategory.AudioEffect),
        new("delay", "Delay", DeviceCategory.AudioEffect),
        new("reverb", "Reverb", DeviceCategory.AudioEffect),
        new("chorus", "Chorus", DeviceCategory.AudioEffect),
        new("flanger", "Flanger", DeviceCategory.AudioEffect),
        new("filter", "Filter", DeviceCategory.AudioEffect),
        new("saturation", "Saturation", DeviceCategory.AudioEffect),
        new("bionicfilter", "Bionic Filter", DeviceCategory.AudioEffect),
        new("multifuzz", "Multifuzz", DeviceCategory.AudioEffect),
        new("furnace", "Furnace", DeviceCategory.AudioEffect),
        new("compressor", "Compressor", DeviceCategory.AudioEffect),
        new("gate", "Gate", DeviceCategory.AudioEffect),
        new("limiter", "Limiter", DeviceCategory.AudioEffect),
        new("eq8", "Parametric EQ", DeviceCategory.AudioEffect),
        new("dynamiceq", "Dynamic EQ", DeviceCategory.AudioEffect),
        new("spacer", "Spacer", DeviceCategory.AudioEffect),
        new("kbcheck", "Kick & Bass Check", DeviceCategory.AudioEffect),
        new("doubler", "Doubler", DeviceCategory.AudioEffect),
        new("multitap", "Multi Tap", DeviceCategory.AudioEffect),
        new("loudnessmeter", "Loudness Meter", DeviceCategory.AudioEffect),
        new("ott", "OTT", DeviceCategory.AudioEffect),
        new("masteringeq", "Mastering EQ", DeviceCategory.AudioEffect),
        new("matcheq", "Match EQ", DeviceCategory.AudioEffect),
        new("autofilter", "Auto Filter", DeviceCategory.AudioEffect),
        new("phaser", "Phaser", DeviceCategory.AudioEffect),
        new("autopan", "Auto Pan", DeviceCategory.AudioEffect),
        new("bitcrusher", "Bitcrusher", DeviceCategory.AudioEffect),
        new("echo", "Echo", DeviceCategory.AudioEffect),
        new("bufferstutter", "Buffer Stutter", DeviceCategory.AudioEffect),
        new("looper", "Looper", DeviceCategory.AudioEffect),
        new("glue", "Glue Compressor", DeviceCategory.AudioEffect),
        new("multiband", "Multiband Dynamics", DeviceCategory.AudioEffect),
        new("transient", "Transient Shaper", DeviceCategory.AudioEffect),
        new("stereoimager", "Stereo Imager", DeviceCategory.AudioEffect),
        new("clipper", "Clipper", DeviceCategory.AudioEffect),
        new("maximizer", "Maximizer", DeviceCategory.AudioEffect),
        new("linmultiband", "Linear-Phase Multiband", DeviceCategory.AudioEffect),
        new("volumeshaper", "Volume Shaper", DeviceCategory.AudioEffect),
        new("envfilter", "Envelope Filter", DeviceCategory.AudioEffect),
        new("drumbuss", "Drum Buss", DeviceCategory.AudioEffect),
        new("amp", "Amp", DeviceCategory.AudioEffect),
        new("graindelay", "Grain Delay", DeviceCategory.AudioEffect),
        new("beatrepeat", "Beat Repeat", DeviceCategory.AudioEffect),
        new("freqshift", "Frequency Shifter", DeviceCategory.AudioEffect),
        new("resonators", "Resonators", DeviceCategory.AudioEffect),
        new("vocoder", "Vocoder", DeviceCategory.AudioEffect),
        new("spectrum", "Spectrum", DeviceCategory.AudioEffect),
        new("tuner", "Tuner", DeviceCategory.AudioEffect),
        new("shaper", "Shaper", DeviceCategory.AudioEffect),
        new("randomsh", "Random Mod", DeviceCategory.AudioEffect),
        new("cvout", "CV Out", DeviceCategory.AudioEffect),
        new("cvclock", "CV Clock", DeviceCategory.AudioEffect),
        new("cvseq", "CV Sequencer", DeviceCategory.AudioEffect),
        new("cvin", "CV In", DeviceCategory.AudioEffect),
        new("cvclockin", "CV Clock In", DeviceCategory.AudioEffect),
        new("cvtriggers", "CV Triggers", DeviceCategory.AudioEffect),
        new("cvcalibrator", "CV Calibrator", DeviceCategory.AudioEffect),
        new("cvquantizer", "CV Quantizer", DeviceCategory.AudioEffect),
        new("cvtomidi", "CV to MIDI", DeviceCategory.MidiEffect),
        new("macros", "Macro Rack", DeviceCategory.AudioEffect),
        new("lfo", "LFO", DeviceCategory.AudioEffect),
        new("envfollow", "Envelope Follower", DeviceCategory.AudioEffect),
        new("blackhole", "Blackhole", DeviceCategory.AudioEffect),
        new("inflator", "Harmonic Maximizer", DeviceCategory.AudioEffect),
        new("micropitch", "MicroPitch", DeviceCategory.AudioEffect),
        new("shimmer", "Shimmer", DeviceCategory.AudioEffect),
        new("pitchshifter", "Pitch Shifter", DeviceCategory.AudioEffect),
        new("harmonizer", "Harmonizer", DeviceCategory.AudioEffect),
        new("granular", "Granular", DeviceCategory.AudioEffect),
        new("transposestretch", "Transpose Stretch", DeviceCategory.AudioEffect),
        new("convolution", "Convolution Reverb", DeviceCategory.AudioEffect),
        new("hybridreverb", "Hybrid Reverb", DeviceCategory.AudioEffect),
        new("spectraltime", "Spectral Time", DeviceCategory.AudioEffect),
        new("spectralres", "Spectral Resonator", DeviceCategory.AudioEffect),
        new("tape", "Tape", DeviceCategory.AudioEffect),
        new("bassharmonics", "Bass Harmonics", DeviceCategory.AudioEffect),
        new("exciter", "Exciter", DeviceCategory.AudioEffect),
        new("vintagecomp", "Vintage Compressor", DeviceCategory.AudioEffect),
        new("tubeeq", "Tube EQ", DeviceCategory.AudioEffect),
        new("aireq", "Air EQ", DeviceCategory.AudioEffect),
        new("pitchcorrect", "Pitch Correction", DeviceCategory.AudioEffect),
        new("phasealign", "Phase Align", DeviceCategory.AudioEffect),
        new("mixspace", "Mix Space", DeviceCategory.AudioEffect),
        new("spaceroom", "Mix Space Room", DeviceCategory.AudioEffect),
        new("physres", "Physical Resonator", DeviceCategory.AudioEffect),
        new("external_instrument", "External Instrument", DeviceCategory.Instrument),
        new("external_fx", "External Audio Effect", DeviceCategory.AudioEffect),
        new("roomcorrection", "Room Correction", DeviceCategory.AudioEffect),
        new("modularfx", "Modular FX", DeviceCategory.AudioEffect),
    ];
}
