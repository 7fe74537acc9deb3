using System.Text.RegularExpressions;

namespace AlsaFen.Core.Modular;

internal sealed partial class NordModularConverter
{
    private NordModularFile _file;
    private readonly List<ModularModule> _modules = [];
    private readonly List<ModularCable> _cables = [];
    private readonly Dictionary<Key, List<Target>> _inputs = new();
    private readonly Dictionary<Key, List<Source>> _outputs = new();
    private readonly Dictionary<Key, (Key Source, double Factor)> _aliases = new();
    private readonly Dictionary<Key, Link> _links = new();
    private readonly Dictionary<Key, Key> _sourceOf = new();
    private readonly HashSet<Key> _usedOutputs = new();
    private readonly Dictionary<(int Area, NordModularModule? Module), List<int>> _groups = new();
    private readonly Dictionary<string, int> _exact = new();
    private readonly Dictionary<string, int> _skipped = new();
    private readonly Dictionary<string, string> _approx = new();
    private readonly List<string> _notes = [];
    private readonly Dictionary<(int, string), int> _shared = new();
    private readonly Dictionary<(int, int), int> _pitchToNorm = new();
    private readonly HashSet<(int, int)> _pitchBias = new();
    private readonly Dictionary<int, NordModularModule> _poly = new();
    private readonly Dictionary<int, NordModularModule> _common = new();
    private NordModularModule _current;
    private string? _approxWhy;
    private bool _skip;
    public static IReadOnlyCollection<int> G2KnownTypes => G2Names.Keys;
    private bool G2 => _file.Generation == 2;
    private static bool G2Supported(NordModularModule m) => G2Names.ContainsKey(m.Type) && !G2Unsupported.Contains(m.Type) && G2ParamCounts[m.Type] == m.Params.Count;
    /// <summary>
    /// The name is looked up first; otherwise the trailing digits are stripped from the module
    /// name, so "Osc2" gives "Osc" and "Mix4-1" gives "Mix4-". A name that doesn't match gives
    /// "Type 7" for type 7.
    /// </summary>
    private static string G2TypeName(NordModularModule m) => G2Names.TryGetValue(m.Type, out string? name) ? name : Regex.Match(m.Name, @"^([A-Za-z][A-Za-z0-9&+\-]*?)\d+$") is { Success: true } match ? match.Groups[1].Value : $"Type {m.Type}";
    /// <summary>
    /// Reads the current module's mode at index, or returns fallback when the modes list is
    /// shorter. _current must be set before this is called.
    /// </summary>
    private int Mode(int index, int fallback = 0) => index < _current.Modes.Count ? _current.Modes[index] : fallback;
    /// <summary>
    /// A fifth-power curve over 0..127: v=0 gives 0.0005, v=64 gives about 1.463, and v=127 gives
    /// 45.0005, which is clamped to 45.
    /// </summary>
    private static double G2Time(int v) => Math.Clamp(0.0005 + 45.0 * Math.Pow(Math.Clamp(v, 0, 127) / 127.0, 5.0), 0.0005, 45.0);
    /// <summary>
    /// Each step of v is one semitone above 13.75, so v=60 gives 440. v=0 gives 13.75, which is
    /// clamped up to 20. v=127 gives about 21,090, which is clamped down to 20000.
    /// </summary>
    private static double G2FilterHz(int v) => Math.Clamp(13.75 * Math.Pow(2, Math.Clamp(v, 0, 127) / 12.0), 20, 20000);
    /// <summary>
    /// Three linear pieces: 0..31 step by 2 from 24 (31 gives 86), 32..96 step by 1 (32 gives 88,
    /// 96 gives 152), and above 96 step by 2 again (127 gives 214).
    /// </summary>
    private static double G2Bpm(int v) => v < 32 ? v * 2.0 + 24.0 : v <= 96 ? v + 56.0 : (v - 96) * 2.0 + 152.0;
    /// <summary>
    /// 64 is 0 dB, 0 is -18 dB and 127 is about +17.7 dB.
    /// </summary>
    private static double GainDb(int v) => ((Math.Clamp(v, 0, 127) - 64) / 64.0) * 18.0;
    /// <summary>
    /// Falls back to 120 when the file's tempo is zero or negative.
    /// </summary>
    private double Tempo => _file.Tempo > 0d ? _file.Tempo : 120d;
    /// <summary>
    /// Combines the input's level and offset with the output's scale and offset: the result is
    /// (scale·level, scale·offset + offsetPort). For example, input 1 with output 1 gives (-1, 1),
    /// an inverted signal. Input 0 with output 0 gives (0.5, 0.5). Output 4 falls into the default
    /// case (2, -1).
    /// </summary>
    private static (double Scale, double Offset) LevelMap(int input, int output) { var (level, offset) = input switch { 1 => (1.0, 0.0), 2 => (1.0, 1.0), _ => (0.5, 0.5) }; var (scale, offsetPort) = output switch { 0 => (1.0, 0.0), 1 => (-1.0, 1.0), 2 => (1.0, -1.0), 3 => (-1.0, 0.0), 5 => (-2.0, 1.0), _ => (2.0, -1.0) }; return (scale * level, scale * offset + offsetPort); }
    private void OutLevel(int connector, int module, int port, int input, int output, double gain = 1.0)
    {
        // Clamping sends outputs below 0 to case 0 and outputs above 5 to case 5.
        var (scale, offset) = LevelMap(input, Math.Clamp(output, 0, 5));
        // With no offset, the gain can ride on the output directly. Otherwise a scale node is
        // inserted between the module and the connector.
        if (Math.Abs(offset) < 1e-9)
        {
            Out(connector, module, port, scale * gain, Domain.Norm);
            return;
        }
        int node = Add("scale", ("scale", scale * gain), ("offset", offset));
        Cable(module, port, node, 0);
        Out(connector, node, 0, 1, Domain.Norm);
    }
    private void G2Pitch(int module, int port, int coarse, bool kbt, int freqMode, int[] direct, (int Module, int P)[] mods, string? tuneParam)
    {
        // In partial mode, coarse is turned into semitones of the partial ratio. Coarse 76 gives
        // p=12, so c = 64 + 12·log2 13 ≈ 108.4. Coarse 63 gives a ratio of 1/2, so c = 52.
        double c = coarse; if (freqMode == 3) { int p = coarse - 64; c = 64 + 12 * Math.Log2(p >= 0 ? p + 1 : 1.0 / (1 - p)); Approx("Partial frequency mode counts partials from E4"); }
        double raw = c - (kbt ? 64 : 0);
        bool modulated = direct.Any(Connected) || mods.Any(x => Connected(x.Module));
        // The tune parameter is set directly only for unmodulated, keyboard-tracked pitch within
        // ±48. Every other case builds cables into the pitch port.
        if (!modulated && kbt && tuneParam != null && Math.Abs(raw) <= 48) Set(module, tuneParam, raw);
        else
        {
            if (kbt) Cable(NoteIn(), 0, module, port);
            Cable(One(), 0, module, port, raw);
            foreach (int s in direct) In(s, module, port, 64, Domain.Norm);
            // Each modulation cable is scaled by 64 times the TypeII value for its paired index.
            foreach ((int m, int p) in mods) In(m, module, port, 64 * TypeII(P(p)), Domain.Norm);
        }
    }
    private int G2PitchNode(int coarse, int fine, bool kbt, int freqMode, int[] direct, (int Module, int P)[] mods)
    {
        int id = Add("transpose", ("fine", Cents(fine)));
        int raw = coarse - (kbt ? 64 : 0);
        // A static octave/semitone transpose is used only outside partial mode, with keyboard
        // tracking, no connected modulation and |raw| ≤ 72.
        if (freqMode != 3 && kbt && !direct.Any(Connected) && !mods.Any(x => Connected(x.Module)) && Math.Abs(raw) <= 72)
        {
            // The octave truncates toward zero, so raw=-17 gives octave -1 and semi -5. Because of
            // the ±4 clamp, raw=72 gives octave 4 and semi 24.
            int oct = Math.Clamp((int)Math.Truncate(raw / 12.0), -4, 4);
            Set(id, "octave", oct); Set(id, "semi", raw - oct * 12);
        }
        else G2Pitch(id, 0, coarse, kbt, freqMode, direct, mods, null);
        return id;
    }
    private int G2Osc(int wave, double pw, bool muted, int fine)
    {
        // Waves 3 and above 5 keep the given pulse width. Waves 4 and 5 are fixed-width pulses.
        var (type, width) = wave switch { 0 => (0, 0.5), 1 => (1, 0.5), 2 => (2, 0.5), 4 => (3, 0.25), 5 => (3, 0.1), _ => (3, pw) };
        if (wave > 5) Approx("waveform approximated");
        // The width is kept within 0.05..0.95, and a muted oscillator gets level 0.
        int id = Add("osc", ("wave", type), ("pw", Math.Clamp(width, .05, .95)), ("fine", Cents(fine)), ("level", muted ? 0 : 1));
        LinkParam(1, id, "fine", Cents);
        return id;
    }
    /// <summary>
    /// One resonant filter of the hold modes: its type follows the remapped hold value, its cutoff the
    /// frequency knob, and its cutoff inputs the keyboard tracking and the two modulation inputs.
    /// </summary>
    private int G2HoldResonator(int mode, double kbt, double res)
    {
        int f = Add("filter", ("type", mode), ("cutoff", G2FilterHz(P(0, 64))), ("res", res));
        G2FilterInputs(f, kbt, (1, 1), (3, 7));
        return f;
    }
    /// <summary>
    /// The module type of a shared input node, named by its label ("audio in" → audioin); notes which
    /// input channel the area listens on.
    /// </summary>
    private string ListeningLabel(string label, int area)
    {
        // Area 1 is reported on input 1; every other area is reported on input 2.
        _notes.Add($"The {(area == 1 ? "voice" : "FX")} area's {label} listens on input {(area == 1 ? 1 : 2)}.");
        return label.Replace(" ", "", StringComparison.Ordinal);
    }
    /// <summary>
    /// G2 shape 2 becomes 1, shape 3 becomes 0, and any other value becomes 2.
    /// </summary>
    private static int EnvShape(int g2) => g2 switch { 2 => 1, 3 => 0, _ => 2 };
    private int G2Env(int shape, int sustain, params (double Level, int Time)[] segments)
    {
        var args = new List<(string, double)> { ("sustain", sustain), ("shape", EnvShape(shape)) };
        // Always emits t1..t5 and l1..l4. Missing segments get level 0 and the minimum time
        // 0.0005.
        for (int i = 0; i < 5; i++)
        {
            var (level, time) = i < segments.Length ? segments[i] : (0.0, -1);
            args.Add(($"t{i + 1}", time < 0 ? .0005 : G2Time(time)));
            if (i < 4) args.Add(($"l{i + 1}", level));
        }
        return Add("menv", args.ToArray());
    }
    private void EnvPorts(int env, int gate, int? audio, int? am, int envOut, int audioOut, int outType)
    {
        In(gate, env, 0, 1, Domain.Norm);
        if (audio is int a) In(a, env, 1, 1, Domain.Norm);
        if (am is int m) In(m, env, 2, 1, Domain.Norm);
        // With input mode 1 the level map is just the output's own scale and offset, so outType
        // alone chooses polarity and range.
        OutLevel(envOut, env, 0, 1, outType);
        Out(audioOut, env, 1, 1, Domain.Norm);
    }
    private void LinkTime(int param, int env, string id) => LinkParam(param, env, id, G2Time);
    private void G2Mixer(int[] inputs, double[] levels, int? chain, double gain = 1)
    {
        // Each row keeps its input's index. The chain row gets index -1 and level 1, unaffected by
        // gain.
        var rows = inputs.Select((input, k) => (Input: input, Level: levels[k] * gain, Param: k)).ToList();
        if (chain is int c) rows.Add((c, 1, -1));
        // Unconnected inputs are dropped, and no mixer is made when none remain.
        rows = rows.Where(x => Connected(x.Input)).ToList(); if (rows.Count == 0) return;
        // Rows fill four-input mixers in order; six rows give two mixers, and the second has
        // levels 3 and 4 at zero. Each mixer is sent to connector 0.
        for (int i = 0; i < rows.Count; i += 4)
        {
            var args = new List<(string, double)>();
            for (int k = 0; k < 4; k++) args.Add(($"level{k + 1}", i + k < rows.Count ? rows[i + k].Level : 0));
            int m = Add("mixer", args.ToArray());
            for (int k = 0; k < 4 && i + k < rows.Count; k++) In(rows[i + k].Input, m, k, 1, Domain.Norm);
            Out(0, m, 0, 1, Domain.Norm);
        }
    }
    private static double MixLevel(int v, int mode) => mode == 0 ? TypeI(v) : TypeII(v);
    /// <summary>
    /// The key is the name plus "L" or "R", shared in area 0, so both channels of a bus stay
    /// separate nodes.
    /// </summary>
    private int Bus(string name, bool right) => Shared(0, name + (right ? "R" : "L"), () => AddIn(null, 0, "voicemix"));
    /// <summary>
    /// For example, slot 2 and bus 1 give "fx2.1".
    /// </summary>
    private string FxBus(int bus) => $"fx{_current.Slot}.{bus}";
    private void G2FilterInputs(int filter, double kbt, params (int Module, int P)[] mods)
    {
        // Keyboard tracking is cabled into port 1 only when kbt is nonzero, scaled by 64·kbt.
        if (kbt != 0) Cable(NoteNorm(), 0, filter, 1, 64 * kbt);
        foreach ((int module, int p) in mods) In(module, filter, 1, 64 * TypeII(P(p)), Domain.Norm);
    }
    private void SlopeFilter(bool high, int slopeDb, int freq, double kbt, (int Module, int P) mod, int audio, int output)
    {
        // Each 12 dB is one resonant stage, and a 6 dB remainder adds a final one-pole. For
        // example, 24 gives two stages, 18 gives one stage plus a one-pole, and 6 gives only a
        // one-pole.
        double cutoff = G2FilterHz(freq); int stages = slopeDb / 12; bool shelf = slopeDb % 12 != 0; int previous = -1;
        for (int s = 0; s < stages + (shelf ? 1 : 0); s++)
        {
            // last can be true only on the extra one-pole stage. Without a shelf, the loop ends at
            // stages-1.
            bool last = s == stages;
            int f = last ? Add("onepole", ("cutoff", cutoff)) : Add("filter", ("type", high ? 1 : 0), ("cutoff", cutoff), ("res", .3));
            G2FilterInputs(f, kbt, mod); LinkParam(0, f, "cutoff", G2FilterHz);
            if (previous < 0) In(audio, f, 0, 1, Domain.Norm); else Cable(previous, 0, f, 0, 1);
            // A high-pass slope ending in a one-pole takes that node's port 1 and returns early.
            previous = f; if (last && high) { Out(output, f, 1, 1, Domain.Norm); return; }
        }
        // All other slopes output port 0 of the final stage.
        Out(output, previous, 0, 1, Domain.Norm);
    }
}
