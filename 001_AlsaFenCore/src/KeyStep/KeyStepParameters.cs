namespace AlsaFen.Core.KeyStep;

/// <summary>
/// The catalogue of KeyStep parameters: the device's global settings (read and written one by one, and kept in
/// the settings file in <see cref="SettingsFileOrder"/>) and each pattern's settings (the ones in the pattern
/// header, the pattern scale and its user degrees, the pattern chord).
/// </summary>
/// <remarks>
/// The pattern header ids (0x6000…0x600C, 0x4000/0x4001) and their ranges follow the header fields and the Init
/// pattern's stored defaults; the CC bank ids (0x6008…0x6017) and the global scale (0x0A000) are the ones the
/// rest of the code names. The remaining global ids are this catalogue's own numbering.
/// </remarks>
public static class KeyStepParameters
{
    private static readonly string[] Notes = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    private static readonly string[] Channels = [.. Enumerable.Range(1, 16).Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture))];

    /// <summary>The sequencer's step lengths, longest first; the Init pattern uses 1/16 (index 10).</summary>
    public static readonly string[] TimeDivisions =
        ["1/2D", "1/2", "1/4D", "1/2T", "1/4", "1/8D", "1/4T", "1/8", "1/16D", "1/8T", "1/16", "1/16T", "1/32", "1/32T", "1/64"];

    /// <summary>Quarter notes per step of each <see cref="TimeDivisions"/> entry.</summary>
    public static readonly double[] TimeDivisionBeats =
        [3, 2, 1.5, 4.0 / 3, 1, 0.75, 2.0 / 3, 0.5, 0.375, 1.0 / 3, 0.25, 1.0 / 6, 0.125, 1.0 / 12, 0.0625];

    /// <summary>The scale names, in the order of <see cref="ScaleSteps"/>.</summary>
    public static readonly string[] ScaleNames =
    [
        "Chromatic", "Major", "Minor", "Dorian", "Phrygian", "Lydian", "Mixolydian", "Locrian",
        "Harmonic Minor", "Melodic Minor", "Major Pentatonic", "Minor Pentatonic", "Blues", "Whole Tone",
        "Diminished", "Phrygian Dominant",
    ];

    /// <summary>The semitones above the root each scale holds; index 0 is chromatic.</summary>
    public static readonly int[][] ScaleSteps =
    [
        [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11],
        [0, 2, 4, 5, 7, 9, 11],
        [0, 2, 3, 5, 7, 8, 10],
        [0, 2, 3, 5, 7, 9, 10],
        [0, 1, 3, 5, 7, 8, 10],
        [0, 2, 4, 6, 7, 9, 11],
        [0, 2, 4, 5, 7, 9, 10],
        [0, 1, 3, 5, 6, 8, 10],
        [0, 2, 3, 5, 7, 8, 11],
        [0, 2, 3, 5, 7, 9, 11],
        [0, 2, 4, 7, 9],
        [0, 3, 5, 7, 10],
        [0, 3, 5, 6, 7, 10],
        [0, 2, 4, 6, 8, 10],
        [0, 2, 3, 5, 6, 8, 9, 11],
        [0, 1, 4, 5, 7, 8, 10],
    ];

    /// <summary>The device settings, by section.</summary>
    public static IReadOnlyList<KeyStepParam> Global { get; } = BuildGlobal();

    /// <summary>The section headings of <see cref="Global"/>, in display order.</summary>
    public static IReadOnlyList<string> GlobalSections { get; } = [.. Global.Select(p => p.Section).Distinct()];

    /// <summary>The settings of one pattern.</summary>
    public static IReadOnlyList<KeyStepParam> Pattern { get; } = BuildPattern();

    /// <summary>The ids of the settings file, in the order they are written.</summary>
    public static IReadOnlyList<int> SettingsFileOrder { get; } = [.. Global.Select(p => p.Id)];

    /// <summary>A device setting by key, or null.</summary>
    public static KeyStepParam? FindGlobal(string key) => Find(Global, key);

    /// <summary>A pattern setting by key (or by its id in decimal), or null.</summary>
    public static KeyStepParam? FindPattern(string key) => Find(Pattern, key);

    private static KeyStepParam? Find(IReadOnlyList<KeyStepParam> table, string key) =>
        table.FirstOrDefault(p => p.Key == key)
        ?? (int.TryParse(key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id)
            ? table.FirstOrDefault(p => p.Id == id) : null);

    private static KeyStepParam Choice(int id, string key, string name, string section, params string[] options) =>
        new(id, key, name, section) { Options = options };

    private static KeyStepParam Range(int id, string key, string name, string section, double min, double max, string unit = "", string? zero = null) =>
        new(id, key, name, section) { Min = min, Max = max, Unit = unit, ZeroLabel = zero };

    private static List<KeyStepParam> BuildGlobal()
    {
        var list = new List<KeyStepParam>
        {
            Choice(0x6000, "midi.outputChannel", "Output Channel", "MIDI", Channels),
            Choice(0x6001, "midi.inputChannel", "Input Channel", "MIDI", ["All", .. Channels]),
            Choice(0x6003, "midi.keyboardChannel", "Keyboard Channel", "MIDI", ["Seq", .. Channels]),
            Choice(0x6007, "sync.clockReceive", "Clock Receive", "Sync", "Internal", "Auto", "USB", "MIDI", "Clock In"),
            Choice(0x7000, "sync.clockSend", "Clock Send", "Sync", "Off", "On"),
            Choice(0x7001, "sync.transportSend", "Transport Send", "Sync", "Off", "On"),
            Choice(0x7002, "sync.transportReceive", "Transport Receive", "Sync", "Off", "On"),
            Choice(0x7003, "sync.inType", "Clock In Type", "Sync", "1 PPS", "2 PPQ", "24 PPQ", "48 PPQ"),
            Choice(0x7004, "sync.outType", "Clock Out Type", "Sync", "1 PPS", "2 PPQ", "24 PPQ", "48 PPQ"),
            Choice(0x8000, "cv.pitchReference", "Pitch Reference", "CV", [.. Notes.Select(n => n + "0")]),
            Choice(0x8001, "cv.gateFormat", "Gate Format", "CV", "V-Trig", "S-Trig"),
            Choice(0x8002, "cv.mod1Source", "Mod 1 Source", "CV", "Velocity", "Aftertouch", "Mod Wheel", "Pitch Bend"),
            Choice(0x8003, "cv.mod2Source", "Mod 2 Source", "CV", "Velocity", "Aftertouch", "Mod Wheel", "Pitch Bend"),
            Choice(0x8004, "cv.mod1MaxVolt", "Mod 1 Max", "CV", "5 V", "8 V", "10 V"),
            Choice(0x8005, "cv.mod2MaxVolt", "Mod 2 Max", "CV", "5 V", "8 V", "10 V"),
            Choice(0x6004, "controls.velocityCurve", "Velocity Curve", "Controls", "Linear", "Logarithmic", "Exponential", "Full"),
            Choice(0x6005, "controls.aftertouchCurve", "Aftertouch Curve", "Controls", "Linear", "Logarithmic", "Exponential"),
            Choice(0x6002, "controls.aftertouchSensitivity", "Aftertouch Sensitivity", "Controls", "Low", "Medium", "High"),
            Choice(0x6006, "misc.ledIntensity", "LED Intensity", "Misc", "Low", "Medium", "High"),
            Choice(0x0A000, "scale.globalScale", "Global Scale", "Scale", ScaleNames),
            Choice(0x0A001, "scale.globalRoot", "Global Root", "Scale", Notes),
        };

        // Sixteen knobs in four banks, each knob's controller number.
        for (var knob = 0; knob < 16; knob++)
        {
            var bank = (char)('A' + knob / 4);
            list.Add(Range(0x6008 + knob, $"ccBank.{char.ToLowerInvariant(bank)}{knob % 4 + 1}",
                $"Knob {knob % 4 + 1} CC", $"CC Bank {bank}", 0, 127));
        }

        return list;
    }

    private static List<KeyStepParam> BuildPattern()
    {
        var list = new List<KeyStepParam>
        {
            Choice(0x6000, "timeDivision", "Time Division", "Timing", TimeDivisions),
            Range(0x6001, "length", "Length", "Seq Settings", 1, 64),
            Range(0x6002, "gate", "Gate", "Seq Settings", 10, 90, "%"),
            Range(0x6003, "swing", "Swing", "Timing", 50, 75, "%"),
            Range(0x6004, "tempo", "Tempo", "Timing", 30, 240, "BPM"),
            Range(0x6005, "spice", "Spice", "Seq Settings", 0, 100, "%"),
            Range(0x600A, "bankMsb", "Bank MSB", "Program Change", 0, 127),
            Range(0x600B, "bankLsb", "Bank LSB", "Program Change", 0, 127),
            Range(0x600C, "program", "Program", "Program Change", 0, 127),
            // 0 is chromatic, 1 follows the global scale, 2..16 are the other scales, 17 is the user scale.
            Choice(0x4000, "scale", "Scale", "Pattern Scale", ["Chromatic", "Global", .. ScaleNames.Skip(1), "User"]),
            Choice(0x4001, "root", "Root", "Pattern Scale", Notes),
        };

        for (var degree = 0; degree < 12; degree++)
            list.Add(Choice(0x4002 + degree, $"userScale.{degree}", $"User Scale {Notes[degree]}", "Pattern Scale", "Off", "On"));

        list.AddRange(
        [
            Choice(0x4010, "chord.preset", "Chord", "Pattern Chord",
                "Off", "Major", "Minor", "Sus2", "Sus4", "Maj7", "Min7", "Dom7", "Dim", "Aug", "Maj9", "Min9", "Add9", "Power"),
            Range(0x4011, "chord.spread", "Spread", "Pattern Chord", -3, 3, "oct"),
            Range(0x4012, "chord.strumMs", "Strum Time", "Pattern Chord", 0, 100, "ms"),
            Choice(0x4013, "chord.strumSync", "Strum Sync", "Pattern Chord", "Off", "1/64", "1/32", "1/16"),
            Choice(0x4014, "chord.strumType", "Strum", "Pattern Chord", "Up", "Down", "Up/Down", "Random"),
            Choice(0x4015, "chord.voicing", "Voicing", "Pattern Chord", "Close", "Open", "Drop 2"),
        ]);
        return list;
    }
}
