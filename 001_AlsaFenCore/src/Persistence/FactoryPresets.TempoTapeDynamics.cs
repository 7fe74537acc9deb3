/*
 * Registers built-in presets for the tape, delay, echo, compressor, reverb, transient, clipper,
 * transposestretch and vintagecomp devices into a Builder supplied by the caller. Each method asks
 * the builder for a per-device Scope by id string, then adds entries as a category, a display name
 * and parameter key/value pairs. Values that depend on tempo go through AddTempo, which takes them
 * in a list of their own ahead of the fixed parameters. Vintage compressor rows go instead through
 * AddVintageRow, with positional numbers and a VintageRows value passed by reference.
 */
namespace AlsaFen.Core.Persistence;

// Curated factory presets for the sound-character devices: tape emulation, tempo-locked
// delay / echo / compressor / reverb, the transient shaper (per-instrument and
// multiband variants), the clipper, transposestretch and the vintage compressor.
// Each block registers its entries through the builder's per-device scope.
public static partial class FactoryPresets
{
    /// <summary>
    /// Adds seven tape presets in two categories, Machines and Lo-Fi. Every entry spells out the
    /// same sixteen keys in the same order, so any two entries can be compared key by key; a new
    /// entry should keep that full set.
    /// </summary>
    private static void TapeDevices(Builder b)
    {
        // Every Add call below registers under the scope returned for this id string.
        Scope tape = b.Device("tape");
        tape.Add("Machines", "Mastering 30 ips", new (string, double)[]{
            ("speed", 3), ("tape", 1), ("eq", 0),                    // clean 30ips master copy
            ("saturation", -3), ("bias", 0.5), ("bump", 0.7),        // smooth, noise stays low
            ("age", 0), ("wow", 0.0002), ("wow_rate", 0.6),          // barely perceptible
            ("flutter", 0.0002), ("flutter_rate", 16), ("dropouts", 0),
            ("hiss", -84),                                            // premium print
            ("autogain", 1), ("output", 0), ("mix", 1)});
        tape.Add("Machines", "Warm 15 ips", new (string, double)[]{
            ("speed", 2), ("tape", 0), ("eq", 0),                     // machine at home level
            ("saturation", 4), ("bias", 0.45), ("bump", 1),
            ("age", 0.1), ("wow", 0.0006), ("wow_rate", 0.8),
            ("flutter", 0.0004), ("flutter_rate", 12), ("dropouts", 0),
            ("hiss", -72),                                            // gentle, softly rolled
            ("autogain", 1), ("output", 0), ("mix", 1)});
        tape.Add("Machines", "Hot Drums 15 ips", new (string, double)[]{
            ("speed", 2), ("tape", 1), ("eq", 1),                     // hot, adds some hiss - gate it
            ("saturation", 10), ("bias", 0.5), ("bump", 1),
            ("age", 0), ("wow", 0.0004), ("wow_rate", 0.8),
            ("flutter", 0.0003), ("flutter_rate", 12), ("dropouts", 0),
            ("hiss", -78),
            ("autogain", 1), ("output", 0), ("mix", 1)});
        // Clean Print is the only tape entry with wow and flutter both at 0, and it has the lowest
        // hiss of the set at -96.
        tape.Add("Machines", "Clean Print 30 ips", new (string, double)[]{
            ("speed", 3), ("tape", 1), ("eq", 0),                    // pristine transparent copy
            ("saturation", -8), ("bias", 0.55), ("bump", 0.5),
            ("age", 0), ("wow", 0), ("wow_rate", 0.6),
            ("flutter", 0), ("flutter_rate", 16), ("dropouts", 0),
            ("hiss", -96),
            ("autogain", 1), ("output", 0), ("mix", 1)});

        // Lo-Fi entries push age, wow, flutter and dropouts well past the Machines rows. For
        // example, dropouts runs from 0.15 to 0.45 here, while all four Machines presets leave it
        // at 0.
        tape.Add("Lo-Fi", "Lo-Fi Cassette", new (string, double)[]{
            ("speed", 0), ("tape", 2), ("eq", 0),                    // cassette
            ("saturation", 6), ("bias", 0.4), ("bump", 1),
            ("age", 0.4), ("wow", 0.004), ("wow_rate", 1.1),
            ("flutter", 0.0018), ("flutter_rate", 18), ("dropouts", 0.15),
            ("hiss", -54),
            ("autogain", 1), ("output", 0), ("mix", 1)});
        tape.Add("Lo-Fi", "Worn", new (string, double)[]{
            ("speed", 1), ("tape", 0), ("eq", 0),                    // slow worn reel 9.5 ips
            ("saturation", 6), ("bias", 0.35), ("bump", 1),
            ("age", 0.85), ("wow", 0.006), ("wow_rate", 0.6),        // slow heavy lazy sway
            ("flutter", 0.0025), ("flutter_rate", 9), ("dropouts", 0.45),
            ("hiss", -56),
            ("autogain", 1), ("output", 0), ("mix", 1)});
        tape.Add("Lo-Fi", "Warped Memory", new (string, double)[]{
            ("speed", 1), ("tape", 2), ("eq", 0),                    // 9.5-ips cassette
            ("saturation", 3), ("bias", 0.3), ("bump", 1),
            ("age", 0.7), ("wow", 0.012), ("wow_rate", 0.45),        // very slow, deeper sway than "Worn"
            ("flutter", 0.0015), ("flutter_rate", 7), ("dropouts", 0.3),
            ("hiss", -60),
            ("autogain", 1), ("output", 0), ("mix", 1)});
    }

    /// <summary>
    /// Mixes plain Add entries, whose timing is given as sync 1 plus a division index, with
    /// AddTempo entries. Those put tempo-relative values in the first list and fixed parameters in
    /// the second.
    /// </summary>
    private static void TempoPresets(Builder b)
    {
        // ── delay tempo presets ───────────────────────────────────────────────
        Scope delay = b.Device("delay");
        // division is an index, not a note length: Sync 1/8 uses 2, Sync Dotted 1/8 uses 3 and
        // Sync 1/4 uses 5. The label and the value have to be kept in step by hand.
        delay.Add("Tempo", "Sync 1/8", new (string, double)[]{
            ("sync", 1), ("division", 2), ("feedback", 0.35), ("mix", 0.25)});
        delay.Add("Tempo", "Sync Dotted 1/8", new (string, double)[]{
            ("sync", 1), ("division", 3), ("feedback", 0.40), ("mix", 0.25)});
        delay.Add("Tempo", "Sync 1/4", new (string, double)[]{
            ("sync", 1), ("division", 5), ("feedback", 0.30), ("mix", 0.22)});
        delay.Add("Tempo", "Sync Triplet 1/8 Ping-Pong", new (string, double)[]{
            ("sync", 1), ("division", 1), ("feedback", 0.35), ("ping_pong", 1), ("mix", 0.25)});
        // This delay entry sets sync to 0 and gives its timing as time 0.375 in the tempo list
        // instead of a division index. high_cut goes in the fixed list.
        delay.AddTempo("Tempo", "Dotted 1/16 Slap", [("time", 0.375)], [
            ("sync", 0), ("feedback", 0.15), ("mix", 0.2), ("high_cut", 6000)]);
        // Echo reuses the delay's division indices 3 and 5. Index 3 is named 3/16 here and dotted
        // 1/8 on the delay, which is the same length.
        Scope echo = b.Device("echo");
        echo.Add("Tempo", "Sync Dub 3/16", new (string, double)[]{
            ("sync", 1), ("division", 3), ("feedback", 0.55), ("wow", 0.3),
            ("high_cut", 4500), ("mix", 0.3)});
        echo.Add("Tempo", "Sync Tape 1/4", new (string, double)[]{
            ("sync", 1), ("division", 5), ("feedback", 0.4), ("noise", 0.1), ("mix", 0.3)});

        // ── compressor tempo presets ──────────────────────────────────────────
        Scope comp = b.Device("compressor");
        // Each compressor tempo row puts only release in the tempo list and sets auto_release to 0
        // among its fixed values. The release values halve from 2 (Bus Glue 1/2) through 1 and 0.5
        // to 0.25 (Snap 1/16), following the halving note lengths in the names.
        comp.AddTempo("Tempo", "Kick Pump 1/4", [("release", 1)], [
            ("threshold", -20), ("ratio", 4), ("attack", 5), ("auto_release", 0)]);
        comp.AddTempo("Tempo", "Groove 1/8", [("release", 0.5)], [
            ("threshold", -18), ("ratio", 3), ("attack", 10), ("auto_release", 0)]);
        comp.AddTempo("Tempo", "Snap 1/16", [("release", 0.25)], [
            ("threshold", -16), ("ratio", 4), ("attack", 2), ("auto_release", 0)]);
        // Bus Glue is the only compressor tempo row that also sets knee.
        comp.AddTempo("Tempo", "Bus Glue 1/2", [("release", 2)], [
            ("threshold", -12), ("ratio", 2), ("attack", 30), ("auto_release", 0),
            ("knee", 10)]);

        // ── reverb tempo presets ──────────────────────────────────────────────
        Scope rev = b.Device("reverb");
        // Reverb rows carry two tempo-relative values, pre_delay and decay. decay doubles across
        // the four rows (1, 2, 4, 8) as the names go from 1/4 to 2 bars. pre_delay only steps from
        // 0.0625 to 0.125 for the two longest rows.
        rev.AddTempo("Tempo", "Room 1/4", [
            ("pre_delay", 0.0625), ("decay", 1)], [
            ("size", 0.35), ("mix", 0.2)]);
        rev.AddTempo("Tempo", "Plate 1/2 Bar", [
            ("pre_delay", 0.0625), ("decay", 2)], [
            ("size", 0.55), ("damping", 8000), ("mix", 0.2)]);
        rev.AddTempo("Tempo", "Hall 1 Bar", [
            ("pre_delay", 0.125), ("decay", 4)], [
            ("size", 0.75), ("mix", 0.22)]);
        rev.AddTempo("Tempo", "Wash 2 Bars", [
            ("pre_delay", 0.125), ("decay", 8)], [
            ("size", 0.95), ("damping", 5000), ("low_cut", 250), ("mix", 0.3)]);
    }

    /// <summary>
    /// Transient and clipper entries set only the keys that matter for each sound, unlike the full
    /// tape rows. The transient attack and sustain amounts are signed: Soften Hits uses -0.5 on
    /// attack and Tight Room -0.6 on sustain.
    /// </summary>
    private static void TransientAndClipper(Builder b)
    {
        Scope ts = b.Device("transient");
        ts.Add("Drums", "Punchy Drums", new (string, double)[]{
            ("attack", 0.45), ("sustain", -0.1)});
        ts.Add("Drums", "Snappy Snare", new (string, double)[]{
            ("attack", 0.6), ("sustain", 0.15), ("attack_time", 6)});
        ts.Add("Drums", "Tight Room", new (string, double)[]{
            ("attack", 0.1), ("sustain", -0.6), ("release_time", 350)});
        ts.Add("Drums", "Soften Hits", new (string, double)[]{
            ("attack", -0.5), ("attack_time", 15)});
        ts.Add("Instruments", "Pluck Definition", new (string, double)[]{
            ("attack", 0.35), ("sensitivity", 0.65), ("attack_time", 8)});
        ts.Add("Instruments", "Sustain Bloom", new (string, double)[]{
            ("sustain", 0.5), ("release_time", 600), ("mix", 0.8)});
        // In these multiband rows, each step of bands adds one crossover and one more addressable
        // band. bands 0 sets xover1 and reaches band2, bands 1 adds xover2 and band3, and bands 2
        // adds xover3 and band4.
        ts.Add("Multiband", "Kick Click, Tight Low", new (string, double)[]{
            ("multiband", 1), ("bands", 0), ("xover1", 180),
            ("band1_attack", 0.2), ("band1_sustain", -0.4),
            ("band2_attack", 0.6)});
        ts.Add("Multiband", "Drum Bus Shape", new (string, double)[]{
            ("multiband", 1), ("bands", 1), ("xover1", 120), ("xover2", 2500),
            ("band1_attack", 0.3), ("band1_sustain", -0.2),
            ("band2_attack", 0.2),
            ("band3_attack", 0.45), ("band3_sustain", -0.3)});
        // The three crossovers rise in order (150, 1500, 6000). Only the two upper bands get
        // attack cuts, and bands 1 and 2 are left without band keys.
        ts.Add("Multiband", "De-Click Highs", new (string, double)[]{
            ("multiband", 1), ("bands", 2), ("xover1", 150), ("xover2", 1500), ("xover3", 6000),
            ("band3_attack", -0.3), ("band4_attack", -0.6)});

        // ── clipper presets ────────────────────────────────────────────────────
        Scope cl = b.Device("clipper");
        // Both Mastering rows use oversampling 3, and Drum Peak Shaver uses 2. Gritty 1x sets
        // oversampling and true_peak to 0 explicitly.
        cl.Add("Mastering", "Transparent Ceiling", new (string, double)[]{
            ("ceiling", -0.3), ("shape", 1), ("knee", 2), ("oversampling", 3)});
        // Loud Master is the only clipper row that sets link.
        cl.Add("Mastering", "Loud Master", new (string, double)[]{
            ("input", 3), ("ceiling", -0.5), ("shape", 1), ("knee", 4),
            ("oversampling", 3), ("link", 1)});
        cl.Add("Drums", "Drum Peak Shaver", new (string, double)[]{
            ("input", 4), ("ceiling", -1), ("shape", 0), ("oversampling", 2)});
        // Snare Crack sets no oversampling key, unlike Drum Peak Shaver in the same category.
        cl.Add("Drums", "Snare Crack", new (string, double)[]{
            ("input", 6), ("ceiling", -3), ("shape", 0), ("output", 2)});
        cl.Add("Color", "Warm Soft Clip", new (string, double)[]{
            ("input", 6), ("ceiling", -1), ("shape", 2), ("output", -2)});
        cl.Add("Color", "Gritty 1x", new (string, double)[]{
            ("input", 10), ("ceiling", -6), ("shape", 0), ("oversampling", 0),
            ("true_peak", 0), ("output", 3)});
    }

    // transposestretch's own factory presets, covering time, pitch, freeze,
    // rhythm and dry/wet use.
    private static void TransposeStretchDevice(Builder b)
    {
        // Each transposestretch entry sets size and adds only the keys its effect needs. stretch
        // ranges from 1.5 to 12 and transpose from -19 to 12.
        Scope s = b.Device("transposestretch");
        s.Add("Slow Motion", "Slow Motion", new (string, double)[]{
            ("size", 4), ("stretch", 4), ("smooth", 1), ("texture", 0.1),
            ("transients", 0.6), ("quantize", 3)});
        // Super Slow has the largest size and stretch of the set, 5 and 12.
        s.Add("Slow Motion", "Super Slow", new (string, double)[]{
            ("size", 5), ("stretch", 12), ("smooth", 1), ("texture", 0.25),
            ("transients", 0.8), ("high_cut", 12000)});
        s.Add("Pitch", "Deep Drop", new (string, double)[]{
            ("size", 4), ("stretch", 2), ("transpose", -12), ("smooth", 1),
            ("texture", 0.1), ("transients", 0.5), ("low_cut", 30)});
        s.Add("Pitch", "Tape Stop-ish", new (string, double)[]{
            ("size", 3), ("stretch", 6), ("transpose", -19), ("smooth", 0.75),
            ("texture", 0.2), ("grain", 60), ("transients", 0.3), ("high_cut", 6500)});
        // mix_mode 1 appears only together with a partial mix: 0.6 here and 0.5 in Frozen Shimmer.
        // Granular Smear lowers mix to 0.8 without setting mix_mode.
        s.Add("Pitch", "Octave Lift", new (string, double)[]{
            ("size", 3), ("stretch", 3), ("transpose", 12), ("smooth", 1),
            ("texture", 0.3), ("low_cut", 180), ("mix", 0.6), ("mix_mode", 1)});
        // Both Freeze rows set freeze 1 and transients 0 and leave out stretch.
        s.Add("Freeze", "Freeze Pad", new (string, double)[]{
            ("size", 2), ("freeze", 1), ("smooth", 1), ("texture", 0.4),
            ("transients", 0), ("feedback", 0.15), ("low_cut", 60),
            ("high_cut", 9000), ("quantize", 3)});
        s.Add("Freeze", "Frozen Shimmer", new (string, double)[]{
            ("size", 2), ("freeze", 1), ("transpose", 12), ("smooth", 0.8),
            ("texture", 0.5), ("grain", 150), ("transients", 0), ("feedback", 0.35),
            ("low_cut", 250), ("mix", 0.5), ("mix_mode", 1)});
        // mode 1 is set only in Half-time Smear and Quarter Drag. Granular Smear, though filed
        // under Rhythm, leaves mode unset.
        s.Add("Rhythm", "Half-time Smear", new (string, double)[]{
            ("mode", 1), ("size", 3), ("stretch", 2), ("smooth", 0.6),
            ("texture", 0.3), ("grain", 90), ("transients", 0.7)});
        s.Add("Rhythm", "Quarter Drag", new (string, double)[]{
            ("mode", 1), ("size", 2), ("stretch", 1.5), ("smooth", 0.8),
            ("texture", 0.15), ("transients", 0.8)});
        s.Add("Rhythm", "Granular Smear", new (string, double)[]{
            ("size", 4), ("stretch", 8), ("smooth", 0), ("texture", 0.7),
            ("grain", 140), ("feedback", 0.25), ("mix", 0.8)});
    }

    /// <summary>
    /// VintageRows is a value type that carries the vintagecomp scope in its d field. It is passed
    /// by ref, so every AddVintageRow call works on this one local variable.
    /// </summary>
    private static void VintageCompressorDevices(Builder b)
    {
        VintageRows h;
        // Passing h by ref requires it to be definitely assigned, so assigning d here is what lets
        // the calls below compile.
        h.d = b.Device("vintagecomp");
        // ── Bus glue ─────────────────────────────────────────────────────────
        AddVintageRow("Bus", "VCA Bus Glue", 0, -14, 2, 10, 300, true, 0.15, 2, 1, false, 90, ref h);
        // Across these rows, the first number after the name tracks the name prefix: 0 for VCA, 1
        // for FET, 2 for Opto, 3 for Vari-Mu and 4 for Tube Opto.
        AddVintageRow("Bus", "VCA Mix Punch", 0, -16, 4, 30, 100, false, 0.2, 3, 1, false, 60, ref h);
        // The eighth argument is true in only three rows: VCA Bus Glue, Vari-Mu Warm Bus and Tube
        // Opto Vocal.
        AddVintageRow("Bus", "Vari-Mu Master Glue", 3, -10, 2, 20, 800, false, 0.2, 1.5, 1, false, 20, ref h);
        AddVintageRow("Bus", "Vari-Mu Warm Bus", 3, -14, 4, 15, 600, true, 0.4, 3, 1, false, 20, ref h);
        // ── Drums ────────────────────────────────────────────────────────────
        AddVintageRow("Drums", "FET Drum Smash", 1, -24, 20, 0.02, 50, false, 0.6, 6, 0.45, true, 20, ref h);
        // FET Drum Smash is the only row passing 0.45 and true as its eleventh and twelfth
        // arguments. Every other row passes 1 and false there.
        AddVintageRow("Drums", "FET Snare Crack", 1, -18, 4, 0.8, 120, false, 0.3, 3, 1, false, 20, ref h);
        AddVintageRow("Drums", "VCA Kick Punch", 0, -12, 4, 30, 60, false, 0.1, 2, 1, false, 20, ref h);
        // ── Vocals ───────────────────────────────────────────────────────────
        AddVintageRow("Vocals", "FET Vocal", 1, -20, 4, 0.8, 150, false, 0.35, 4, 1, false, 20, ref h);
        // Opto Vocal Leveler and Opto Bass share the same type number, 2, and differ only in
        // threshold-position, ratio-position and later values.
        AddVintageRow("Vocals", "Opto Vocal Leveler", 2, -22, 3, 10, 300, false, 0.3, 4, 1, false, 20, ref h);
        AddVintageRow("Vocals", "Tube Opto Vocal", 4, -18, 4, 10, 500, true, 0.35, 4, 1, false, 20, ref h);
        // ── Bass ─────────────────────────────────────────────────────────────
        AddVintageRow("Bass", "Opto Bass", 2, -20, 4, 10, 400, false, 0.4, 4, 1, false, 20, ref h);
        AddVintageRow("Bass", "FET Bass Grip", 1, -20, 8, 0.4, 100, false, 0.45, 5, 1, false, 20, ref h);
        // The last argument is 20 in most rows. Only VCA Bus Glue (90), VCA Mix Punch (60) and
        // this row (40) differ.
        AddVintageRow("Bass", "Tube Opto Bass", 4, -18, 6, 5, 300, false, 0.4, 4, 1, false, 40, ref h);
        // ── Mastering ────────────────────────────────────────────────────────
        AddVintageRow("Mastering", "Tube Opto Master", 4, -12, 2, 30, 1000, false, 0.2, 1.5, 1, false, 20, ref h);
    }
}
