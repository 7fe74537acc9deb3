/*
 * Registers the library's factory presets, grouped by device, as named lists of numeric parameter
 * pairs. Each device method takes the shared Builder, opens a Scope with b.Device and a string
 * device id, and then calls Add with a category, a preset name and (key, value) pairs. Enum
 * members are cast to int or double so that every value fits the numeric slot of a pair. Band and
 * Join serve only the mastering EQ presets. Band expands one numbered band into seven keyed pairs,
 * and Join concatenates several such arrays into the single array that Add receives.
 */
using System.Linq;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

// The pool's factory presets — the saved parameter sets that ship with the library. Parameters a preset leaves out are not touched.

public static partial class FactoryPresets
{
    /// <summary>Linear-phase Multiband Compressor — mastering glue, band repair, parallel crunch.</summary>
    private static void LinearMultiband(Builder b)
    {
        // Every preset in this method goes through d, so all seven land under the "linmultiband"
        // device id.
        Scope d = b.Device("linmultiband");
        // All four range values use Half, a member that this method does not declare; the other
        // presets give range as plain numbers such as 6, 8 or 9.
        d.Add("Mastering", "Gentle Master Glue",
            ("bands", 2), ("split1", 150), ("split2", 1200), ("split3", 6000), ("knee", 10),
            ("b1_threshold", -22), ("b1_ratio", 1.6), ("b2_threshold", -22), ("b2_ratio", 1.5),
            ("b3_threshold", -24), ("b3_ratio", 1.5), ("b4_threshold", -26), ("b4_ratio", 1.6),
            ("b1_range", Half), ("b2_range", Half), ("b3_range", Half), ("b4_range", Half));
        // It is the only preset here that writes b5_ keys, and it sets no split keys, so the
        // crossover values stay whatever was set before this preset.
        d.Add("Mastering", "Five-Band Loud Master",
            ("bands", 3), ("knee", 6), ("lookahead", 5),
            ("b1_threshold", -24), ("b1_ratio", 2.5), ("b1_range", 8), ("b1_gain", 1.5),
            ("b2_threshold", -22), ("b2_ratio", 2.0), ("b2_range", 6), ("b2_gain", 1.0),
            ("b3_threshold", -22), ("b3_ratio", 2.0), ("b3_range", 6), ("b3_gain", 1.0),
            ("b4_threshold", -24), ("b4_ratio", 2.5), ("b4_range", 8), ("b4_gain", 1.5),
            ("b5_threshold", -26), ("b5_ratio", 3.0), ("b5_range", 8), ("b5_gain", 1.0));
        // The upper two bands get only a threshold of 0, while the thresholds elsewhere run from
        // -22 to -40. Only bands 1 and 2 get their own ratio, range, timing or gain here.
        d.Add("Mastering", "Tight Low End",
            ("bands", 1), ("split1", 90), ("split2", 300), ("split3", 4000),
            ("b1_threshold", -26), ("b1_ratio", 4.0), ("b1_range", 10), ("b1_attack", 20), ("b1_release", 160), ("b1_gain", 2.0),
            ("b2_threshold", -24), ("b2_ratio", 2.5), ("b2_range", 6), ("b3_threshold", 0), ("b4_threshold", 0));
        // Three bands get threshold 0 and nothing else. Band 3 alone carries ratio, range, attack
        // and release.
        d.Add("Repair", "De-Harsh Upper Mids",
            ("bands", 2), ("split1", 200), ("split2", 2500), ("split3", 5500),
            ("b1_threshold", 0), ("b2_threshold", 0), ("b4_threshold", 0),
            ("b3_threshold", -30), ("b3_ratio", 4), ("b3_range", 6), ("b3_attack", 2), ("b3_release", 80));
        // Values are doubles, so fractional settings such as the 0.5 attack pass through
        // unchanged.
        d.Add("Repair", "Broadband De-Esser",
            ("bands", 0), ("split1", 6000),
            ("b1_threshold", 0), ("b2_threshold", -32), ("b2_ratio", 6), ("b2_range", 9), ("b2_attack", 0.5), ("b2_release", 60),
            ("lookahead", 2));
        d.Add("Mixing", "Vocal Leveler",
            ("bands", 2), ("split1", 200), ("split2", 2000), ("split3", 7000),
            ("b1_threshold", -30), ("b1_ratio", 2.0), ("b2_threshold", -26), ("b2_ratio", 2.5),
            ("b3_threshold", -28), ("b3_ratio", 2.5), ("b4_threshold", -32), ("b4_ratio", 3.0),
            ("b1_range", 9), ("b2_range", 9), ("b3_range", 9), ("b4_range", 9));
        // All four bands share ratio 6 and range 18, while attack falls band by band from 15 to 3.
        // mix and output are device-wide keys that only this preset sets.
        d.Add("Mixing", "Parallel Multiband Punch",
            ("bands", 2), ("mix", 0.4), ("knee", 3),
            ("b1_threshold", -40), ("b1_ratio", 6), ("b1_range", 18), ("b1_attack", 15),
            ("b2_threshold", -38), ("b2_ratio", 6), ("b2_range", 18), ("b2_attack", 10),
            ("b3_threshold", -38), ("b3_ratio", 6), ("b3_range", 18), ("b3_attack", 5),
            ("b4_threshold", -40), ("b4_ratio", 6), ("b4_range", 18), ("b4_attack", 3),
            ("output", -1));
    }

    /// <summary>The looper, by intent.</summary>
    private static void Looper(Builder b)
    {
        // Every looper preset writes the same eight keys. Loading any one of them therefore
        // replaces all looper values that a previously loaded looper preset set.
        Scope d = b.Device("looper");
        // quantize, rec_length and song_control take enum members cast to int. A plain 0 is used
        // where no member is named.
        d.Add("Performance", "Bar Looper",
            ("monitor", 0), ("quantize", (int)Quantize.Bar), ("rec_length", 0), ("tempo_control", 2),
            ("song_control", 0), ("feedback", 1), ("speed", 0), ("reverse", 0));
        // It differs from Bar Looper only in song_control, which is SongControl.Start instead of
        // 0.
        d.Add("Performance", "Pedal Looper (Starts the Song)",
            ("monitor", 0), ("quantize", (int)Quantize.Bar), ("rec_length", 0), ("tempo_control", 2),
            ("song_control", (int)SongControl.Start), ("feedback", 1), ("speed", 0), ("reverse", 0));
        // It fixes rec_length to RecordTime.Bar4 and pairs it with SongControl.AllowStop.
        d.Add("Performance", "4-Bar Phrase",
            ("monitor", 0), ("quantize", (int)Quantize.Bar), ("rec_length", (int)RecordTime.Bar4), ("tempo_control", 2),
            ("song_control", (int)SongControl.AllowStop), ("feedback", 1), ("speed", 0), ("reverse", 0));
        // It is the only looper preset with Quantize.Off, and it also sets tempo_control to 0.
        d.Add("Performance", "Free Loop (No Grid)",
            ("monitor", 0), ("quantize", (int)Quantize.Off), ("rec_length", 0), ("tempo_control", 0),
            ("song_control", 0), ("feedback", 1), ("speed", 0), ("reverse", 0));
        d.Add("Monitor", "Input Only While Recording",
            ("monitor", 2), ("quantize", (int)Quantize.Bar), ("rec_length", 0), ("tempo_control", 1),
            ("song_control", 0), ("feedback", 1), ("speed", 0), ("reverse", 0));
        // The looper presets that use feedback below 1 are this one (0.7) and Reverse Wash (0.8).
        d.Add("Texture", "Fading Layers",
            ("monitor", 0), ("quantize", (int)Quantize.Bar), ("rec_length", (int)RecordTime.Bar2), ("tempo_control", 1),
            ("song_control", 0), ("feedback", 0.7), ("speed", 0), ("reverse", 0));
        // It is the only looper preset with a nonzero speed (-12).
        d.Add("Texture", "Half-Speed Tape",
            ("monitor", 0), ("quantize", (int)Quantize.Bar), ("rec_length", (int)RecordTime.Beat1), ("tempo_control", 0),
            ("song_control", 0), ("feedback", 1), ("speed", -12), ("reverse", 0));
        d.Add("Texture", "Reverse Wash",
            ("monitor", 0), ("quantize", (int)Quantize.Bar), ("rec_length", (int)RecordTime.Bar2), ("tempo_control", 1),
            ("song_control", 0), ("feedback", 0.8), ("speed", 0), ("reverse", 1));
    }

    /// <summary>The loudness meter used as a tool — the targets are the published rules.</summary>
    private static void LoudnessMeter(Builder b)
    {
        // Targets presets write only target and auto_reset, and Reference presets write only sync,
        // match and trim. Because the key sets do not overlap, loading one kind leaves the other
        // kind's values as they were.
        Scope d = b.Device("loudnessmeter");
        // Each target preset also sets auto_reset to 1, so the presets differ only in the
        // MeterTarget member.
        d.Add("Targets", "Streaming Master",
            ("target", (int)MeterTarget.Streaming), ("auto_reset", 1));
        d.Add("Targets", "Apple Music Master",
            ("target", (int)MeterTarget.AppleMusic), ("auto_reset", 1));
        d.Add("Targets", "Podcast",
            ("target", (int)MeterTarget.Podcast), ("auto_reset", 1));
        d.Add("Targets", "Loud Master",
            ("target", (int)MeterTarget.LoudMaster), ("auto_reset", 1));
        d.Add("Targets", "Club Promo",
            ("target", (int)MeterTarget.ClubPromo), ("auto_reset", 1));
        d.Add("Targets", "Broadcast EBU R128",
            ("target", (int)MeterTarget.BroadcastR128), ("auto_reset", 1));
        d.Add("Targets", "Broadcast ATSC A/85",
            ("target", (int)MeterTarget.BroadcastAtsc), ("auto_reset", 1));
        // The three reference presets differ only in sync and match: (1,1) here, (0,1) for Free
        // Running and (1,0) for Unmatched. trim is 0 in all three.
        d.Add("Reference", "A/B with the Song",
            ("sync", 1), ("match", 1), ("trim", 0));
        d.Add("Reference", "A/B Free Running",
            ("sync", 0), ("match", 1), ("trim", 0));
        d.Add("Reference", "A/B Unmatched (as released)",
            ("sync", 1), ("match", 0), ("trim", 0));
    }

    /// <summary>One band, as its parameter pairs.</summary>
    private static (string, double)[] Band(int n, int type, double hz, double gain = 0, double q = 1.0,
        int slope = 3, int channel = 0) => new (string, double)[]
    {
        (MasteringEqLayout.Param(n, "on"), 1d),
        (MasteringEqLayout.Param(n, "type"), type),
        (MasteringEqLayout.Param(n, "freq"), hz),
        (MasteringEqLayout.Param(n, "gain"), gain),
        (MasteringEqLayout.Param(n, "q"), q),
        (MasteringEqLayout.Param(n, "slope"), slope),
        (MasteringEqLayout.Param(n, "channel"), channel),
    };

    /// <summary>
    /// SelectMany keeps the argument order and keeps duplicates. A leading array of device-wide
    /// pairs such as phase therefore comes before the band pairs, and two parts that carry the same
    /// key both appear in the result.
    /// </summary>
    private static (string, double)[] Join(params (string, double)[][] parts)
        => [.. parts.SelectMany(p => p)];

    /// <summary>Mastering EQ and Match EQ, by intent.</summary>
    private static void MasteringEqPresets(Builder b)
    {
        // Band numbers are passed straight to MasteringEqLayout.Param, which builds each key from
        // the number and a field name. A preset with a single band hands Band's array to Add
        // directly, without Join.
        Scope d = b.Device("masteringeq");
        // Band(1, Highpass, 25) takes the defaults and yields on 1, type, freq 25, gain 0, q 1.0,
        // slope 3 and channel 0. Four bands of seven pairs give this preset 28 pairs.
        d.Add("Mastering", "Gentle Polish",
            Join(Band(1, (int)BandType.Highpass, 25),
                 Band(2, (int)BandType.Lowshelf, 80, 1.0, 0.7071),
                 Band(3, (int)BandType.Bell, 300, -1.0, 0.7),
                 Band(4, (int)BandType.Highshelf, 10000, 1.5, 0.7071)));
        // It writes only bands 1 and 2. Bands 3 and 4 left on by an earlier four-band preset keep
        // their settings.
        d.Add("Mastering", "Air Lift", Join(Band(1, (int)BandType.Highshelf, 12000, 3.0, 0.6), Band(2, (int)BandType.Bell, 3500, -0.8, 1.2)));
        // slope: 6 is a named argument, so gain and q keep their defaults of 0 and 1.0.
        d.Add("Mastering", "Low End Focus", Join(Band(1, (int)BandType.Highpass, 30, slope: 6),
            Band(2, (int)BandType.Bell, 60, 1.5), Band(3, (int)BandType.Bell, 220, -2.0, 1.2)));
        d.Add("Mastering", "De-Harsh", Join(Band(1, (int)BandType.Bell, 3200, -2.5, 2.0), Band(2, (int)BandType.Bell, 6500, -1.5, 3.0)));
        d.Add("Mastering", "Tilt Brighter", Band(1, (int)BandType.Tilt, 1000, 3.0));
        d.Add("Mastering", "Tilt Warmer", Band(1, (int)BandType.Tilt, 1000, -3.0));
        // The enum members are cast to double because the leading collection expression must be a
        // (string, double)[] to match Join's params element type.
        d.Add("Mastering", "Linear Phase Master",
            Join([("phase", (double)EqPhasePolicy.LinearMax), ("resolution", (double)FilterResolution.Hi96)],
                 Band(1, (int)BandType.Highpass, 22, slope: 6),
                 Band(2, (int)BandType.Bell, 110, 1.0, 0.9),
                 Band(3, (int)BandType.Bell, 450, -1.2),
                 Band(4, (int)BandType.Highshelf, 9000, 2.0, 0.7071)));
        d.Add("Mastering", "Natural Phase Top",
            Join([("phase", (double)EqPhasePolicy.Natural)],
                 Band(1, (int)BandType.Highshelf, 15000, 2.5, 0.7071),
                 Band(2, (int)BandType.Bell, 18500, 1.5, 1.5)));
        // auto_gain is a device-wide pair set to 1d, placed ahead of the three band arrays.
        d.Add("Mastering", "Loudness Balance",
            Join([("auto_gain", 1d)],
                 Band(1, (int)BandType.Lowshelf, 120, 2.0, 0.7071),
                 Band(2, (int)BandType.Bell, 2500, -1.5, 0.8),
                 Band(3, (int)BandType.Highshelf, 8000, 2.0, 0.7071)));
        // Naming channel skips q, so band 2 keeps the default q of 1.0 and is assigned to the Mid
        // channel.
        d.Add("Mid/Side", "Wider Top",
            Join(Band(1, (int)BandType.Highshelf, 6000, 2.5, 0.7071, channel: (int)BandChannel.Side),
                 Band(2, (int)BandType.Bell, 3000, -1.0, channel: (int)BandChannel.Mid)));
        // Only channel is named, so this side-only highpass at 150 uses gain 0, q 1.0 and slope 3.
        d.Add("Mid/Side", "Mono Bass", Band(1, (int)BandType.Highpass, 150, channel: (int)BandChannel.Side));
        // Slopes run 6, 3 (default) and 1 across the three filter bands. The two Side bands use
        // channel while the others stay at 0.
        d.Add("Mid/Side", "Vinyl Prep",
            Join(Band(1, (int)BandType.Highpass, 20, slope: 6),
                 Band(2, (int)BandType.Highpass, 150, channel: (int)BandChannel.Side),
                 Band(3, (int)BandType.Lowpass, 18000, slope: 1),
                 Band(4, (int)BandType.Bell, 7000, -1.5, 2.0, channel: (int)BandChannel.Side)));
        d.Add("Mid/Side", "Centre Vocal Lift",
            Join(Band(1, (int)BandType.Bell, 2500, 1.5, 0.9, channel: (int)BandChannel.Mid),
                 Band(2, (int)BandType.Bell, 250, -1.0, 1.2, channel: (int)BandChannel.Mid)));
        // side is a device-wide key set to 1, separate from the per-band channel values.
        d.Add("Mid/Side", "Narrow Lows Wide Highs",
            Join([("side", 1d)],
                 Band(1, (int)BandType.Lowshelf, 200, -4.0, 0.7071, channel: (int)BandChannel.Side),
                 Band(2, (int)BandType.Highshelf, 5000, 2.0, 0.7071, channel: (int)BandChannel.Side)));
        // The four notches sit at 1, 2, 3 and 4 times 50 Hz, each with q 10 and default gain and
        // slope. Hum 60 Hz repeats this pattern from 60 Hz.
        d.Add("Repair", "Hum 50 Hz",
            Join(Band(1, (int)BandType.HumNotch, 50, q: 10), Band(2, (int)BandType.HumNotch, 100, q: 10),
                 Band(3, (int)BandType.HumNotch, 150, q: 10), Band(4, (int)BandType.HumNotch, 200, q: 10)));
        d.Add("Repair", "Hum 60 Hz",
            Join(Band(1, (int)BandType.HumNotch, 60, q: 10), Band(2, (int)BandType.HumNotch, 120, q: 10),
                 Band(3, (int)BandType.HumNotch, 180, q: 10), Band(4, (int)BandType.HumNotch, 240, q: 10)));
        d.Add("Repair", "Rumble Filter", Band(1, (int)BandType.Highpass, 35, slope: 6));
        // A bandpass at 1500 Hz is followed by a highpass at 300 and a lowpass at 3400.
        d.Add("Repair", "Telephone",
            Join(Band(1, (int)BandType.Bandpass, 1500, q: 0.8), Band(2, (int)BandType.Highpass, 300), Band(3, (int)BandType.Lowpass, 3400)));
        // It uses LinearMax like Linear Phase Master, but with FilterResolution.Hi48 instead of
        // Hi96, and a slope of 9.
        d.Add("Repair", "Brickwall 20 kHz",
            Join([("phase", (double)EqPhasePolicy.LinearMax), ("resolution", (double)FilterResolution.Hi48)],
                 Band(1, (int)BandType.Lowpass, 20000, slope: 9)));
        // A second scope in the same method. Match EQ presets are flat pairs and do not use Band.
        Scope m = b.Device("matcheq");
        // Only some Match presets set channels, low, high or resolution. Top End Only loaded after
        // Mid/Side Match therefore keeps MatchChannelMode.MidSide.
        m.Add("Match", "Full Match", ("amount", 1), ("smoothing", (int)SmoothingAmount.Amount3));
        m.Add("Match", "Gentle Match", ("amount", 0.5), ("smoothing", (int)SmoothingAmount.Amount2), ("max_boost", 6), ("max_cut", 6));
        // smoothing uses SmoothingAmount.Off, and the range is limited to 40 to 16000.
        m.Add("Match", "Tonal Balance", ("amount", 0.7), ("smoothing", (int)SmoothingAmount.Off), ("low", 40), ("high", 16000));
        m.Add("Match", "Detailed Match", ("amount", 1), ("smoothing", (int)SmoothingAmount.Amount4), ("resolution", (int)FilterResolution.Hi96));
        m.Add("Match", "Mid/Side Match", ("channels", (int)MatchChannelMode.MidSide), ("amount", 0.8), ("smoothing", (int)SmoothingAmount.Amount3));
        m.Add("Match", "Left/Right Match", ("channels", (int)MatchChannelMode.LeftRight), ("amount", 0.8), ("smoothing", (int)SmoothingAmount.Amount3));
        // It is the only Match preset that sets phase, here to EqPhasePolicy.ZeroLatency.
        m.Add("Match", "Zero Latency Match", ("phase", (int)EqPhasePolicy.ZeroLatency), ("amount", 0.8), ("smoothing", (int)SmoothingAmount.Amount2));
        m.Add("Match", "Top End Only", ("low", 2000), ("high", 20000), ("smoothing", (int)SmoothingAmount.Amount2), ("amount", 0.8));
    }

    /// <summary>The maximizer by intent.</summary>
    private static void Maximizer(Builder b)
    {
        // Every maximizer preset sets mode, threshold, ceiling and character. Bus Glue and Drum
        // Bus Smash omit oversampling and target, so those keep earlier values.
        Scope d = b.Device("maximizer");
        // The target of -14.0 matches the -14 in the preset name.
        d.Add("Mastering", "Streaming −14 LUFS", ("mode", (int)MaximizerMode.Streaming),
            ("threshold", -6.0), ("ceiling", -1.0), ("character", 0.55), ("target", -14.0), ("oversampling", (int)TruePeakOversampling.X4));
        d.Add("Mastering", "Transparent Master", ("mode", (int)MaximizerMode.Transparent),
            ("threshold", -4.0), ("ceiling", -1.0), ("character", 0.7), ("oversampling", (int)TruePeakOversampling.X8));
        d.Add("Mastering", "Loud Club Master", ("mode", (int)MaximizerMode.Loudest),
            ("threshold", -10.0), ("ceiling", -0.5), ("character", 0.35), ("transients", 0.6), ("target", -8.0),
            ("oversampling", (int)TruePeakOversampling.X8));
        d.Add("Mastering", "Punchy Electronic", ("mode", (int)MaximizerMode.Punchy),
            ("threshold", -8.0), ("ceiling", -1.0), ("character", 0.4), ("transients", 0.5), ("target", -9.0),
            ("oversampling", (int)TruePeakOversampling.X8));
        // It is the only preset that sets dither, and its ceiling of -0.3 is the highest here.
        d.Add("Mastering", "CD 16-bit Final", ("mode", (int)MaximizerMode.Streaming), ("threshold", -6.0), ("ceiling", -0.3),
            ("character", 0.5), ("dither", (int)DitherAmount.Bit16Shaped), ("oversampling", (int)TruePeakOversampling.X8));
        // It is the only preset that sets link (0.6), with the lowest ceiling (-2.0).
        d.Add("Mixing", "Bus Glue and Level", ("mode", (int)MaximizerMode.Streaming),
            ("threshold", -3.0), ("ceiling", -2.0), ("character", 0.8), ("link", 0.6));
        d.Add("Mixing", "Drum Bus Smash", ("mode", (int)MaximizerMode.Loudest),
            ("threshold", -12.0), ("ceiling", -1.0), ("character", 0.15), ("transients", 0.8));
    }

    /// <summary>MixSpace placements and SpaceRoom rooms.</summary>
    private static void MixSpaceDevices(Builder b)
    {
        // Place captures s and forwards its arguments to s.Add. This lets each placement pass its
        // pairs as a collection expression, including the empty one.
        Scope s = b.Device("mixspace");
        void Place(string cat, string name, (string, double)[] extra) => s.Add(cat, name, extra);
        // An empty pair list, so this preset writes no parameters.
        Place("Front", "Front and Centre", []);
        Place("Front", "Lead Vocal", [("distance", 1.2), ("width", 0.6)]);
        Place("Front", "Close and Dry", [("distance", 0.75), ("room", 0.5), ("reflections", 0.5)]);
        // Guitar Left and Guitar Right mirror each other with azimuth -45 and 45 at the same
        // distance of 2.5.
        Place("Sides", "Guitar Left", [("azimuth", -45), ("distance", 2.5)]);
        Place("Sides", "Guitar Right", [("azimuth", 45), ("distance", 2.5)]);
        Place("Back", "Drums Behind", [("distance", 4.0), ("width", 1.4)]);
        Place("Back", "Far Away Pad", [("distance", 10.0), ("width", 2.0)]);
        Place("Back", "Distant with Arrival", [("distance", 15.0), ("arrival", 1.0)]);
        Place("Height", "Overhead", [("distance", 2.0), ("height", 2.0)]);
        // Every room preset writes the same six keys, with size, decay and width rising from
        // Studio Room to Concert Hall.
        Scope r = b.Device("spaceroom");
        r.Add("Room", "Studio Room", ("size", 0.4), ("decay", 0.9), ("damping", 6000), ("low_cut", 150), ("width", 1.0), ("level", 0));
        r.Add("Room", "Live Room", ("size", 0.55), ("decay", 1.4), ("damping", 5500), ("low_cut", 120), ("width", 1.0), ("level", 0));
        r.Add("Room", "Concert Hall", ("size", 0.85), ("decay", 2.6), ("damping", 4500), ("low_cut", 90), ("width", 1.2), ("level", 0));
        // Club is the only room with a nonzero level (-2) and the narrowest width (0.8).
        r.Add("Room", "Club", ("size", 0.5), ("decay", 1.1), ("damping", 3500), ("low_cut", 200), ("width", 0.8), ("level", -2));
    }
}
