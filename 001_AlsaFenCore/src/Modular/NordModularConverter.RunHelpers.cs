/*
 * Converts a parsed Nord Modular or G2 file into a ModularPatch. Run files each source module by
 * area, joins the rack cables into chains, then maps every module, counting it as exact,
 * approximate or skipped, before the cable, macro and layout passes. Most helpers read the shared
 * _current field: Here, P, Add, In, Out, Alias and LinkParam all describe the module being mapped.
 * Modules are numbered from 1 in the order they are added, and Set and Cable address them by that
 * number.
 */
using System.Collections.Immutable;

namespace AlsaFen.Core.Modular;

internal sealed partial class NordModularConverter
{
    /// <summary>
    /// Builds a 16-step sequencer from the current module's parameters first through first+15 and
    /// combines its output 0 with output 1 (gate) or 2 in a logic module, whose number is returned.
    /// </summary>
    private int StepGates(int first, bool gate)
    {
        var steps = Enumerable.Range(0, 16)
            .Select(i => (double)P(first + i)).ToArray();
        // The length is parameter 33 plus one, so a parameter list shorter than 34 entries gives
        // 16 steps.
        int seq = Sequencer(steps, P(33, 15) + 1),
            select = Add("logic", ("op", 0));
        Cable(seq, 0, select, 0, 1);
        Cable(seq, gate ? 1 : 2, select, 1, 1);
        return select;
    }

    public NordModularConverter(NordModularFile file) => _file = file;

    /// <summary>Runs the mapping: module declarations, cable resolution, per-module voicing,
    /// cable pass, macro bindings, then the layout pass.</summary>
    public NordModularImport Run()
    {
        // This lookup must be filled before ResolveCables, which drops chains whose output module
        // is not found here. Area 0 goes to the common table and any other area to the poly table;
        // a repeated index keeps the later module.
        foreach (var module in _file.Modules)
            (module.Area == 0 ? _common : _poly)[module.Index] = module;
        ResolveCables();

        foreach (var module in _file.Modules)
        {
            // Reset the per-module flags so a reason or a skip from the previous module does not
            // carry over.
            _current = module;
            _approxWhy = null;
            _skip = false;
            if (G2) MapG2(module); else Map(module);
            string name = G2 ? G2TypeName(module) : TypeName(module.Type);
            // A skip outranks an approximation. For approximate types, one reason is kept per type
            // name, and a later module of that type overwrites it.
            if (_skip) _skipped[name] = _skipped.GetValueOrDefault(name) + 1;
            else if (_approxWhy is not null) _approx[name] = _approxWhy;
            else _exact[name] = _exact.GetValueOrDefault(name) + 1;
        }

        // From here on, Add places modules in area 1 and gives them no source group, and Here
        // would fail.
        _current = null;
        Wire();
        var (assigns, defaults) = Macros();
        Layout();

        // The module count is checked only after Wire, Macros and Layout, so helpers added by
        // those passes count toward the 256 limit.
        if (_modules.Count > 256)
            throw new FormatException(
                $"The converted patch needs {_modules.Count} modules; Modular holds at most {256}.");

        // A broken port or mod depth here is a converter defect, so the round trip fails loudly
        // rather than opening a damaged file.
        var patch = new ModularPatch([.. _modules], [.. _cables])
        {
            Assigns = [.. assigns]
        }.Validated();

        // The file's own warnings follow the notes gathered during conversion.
        _notes.AddRange(_file.Warnings);
        var report = new NordModularReport(_file.Name, _file.Modules.Count, _modules.Count,
            _exact, _approx, _skipped, _notes)
        {
            Source = G2 ? "Nord Modular G2" : "Nord Modular"
        };
        // The voice count is held to 1..16 and the bend range to 0..96.
        return new NordModularImport(patch, Math.Clamp(_file.Voices, 1, 16),
            Math.Clamp(_file.BendRange, 0, 96), defaults, report);
    }

    // ---- Cables ---------------------------------------------------------------------------

    private void ResolveCables()
    {
        // Rack connections are undirected groups of connector ends; union the touching ends
        // into chains.
        var parent = new Dictionary<(int Area, int Module, int Connector, bool Output), (int Area, int Module, int Connector, bool Output)>();

        (int Area, int Module, int Connector, bool Output) Find((int Area, int Module, int Connector, bool Output) end)
        {
            while (!parent[end].Equals(end)) end = parent[end];
            return end;
        }

        // This is a union-find: each cable links the roots of its two ends. Find walks parent
        // links with no compression.
        foreach (var cable in _file.Cables)
        {
            // Both ends take the cable's area, so a chain never spans two areas.
            var a = (Area: cable.Area, Module: cable.A.Module, Connector: cable.A.Connector, Output: cable.A.Output);
            var b = (Area: cable.Area, Module: cable.B.Module, Connector: cable.B.Connector, Output: cable.B.Output);
            parent.TryAdd(a, a);
            parent.TryAdd(b, b);
            var ra = Find(a);
            var rb = Find(b);
            // Roots are joined only when they differ, so no parent loop can form.
            if (!ra.Equals(rb)) parent[ra] = rb;
        }
        // Group every end by its root, giving one chain per connected set.
        foreach (var chain in parent.Keys.GroupBy(Find))
        {
            var output = chain.Where(e => e.Output)
                .Select(e => new Key(e.Area, e.Module, e.Connector)).FirstOrDefault();
            // A chain made only of inputs has no source and is left unresolved.
            if (output == default && !chain.Any(e => e.Output)) continue;
            if (Module(output.Area, output.Module) is null) continue;
            foreach (var end in chain.Where(e => !e.Output))
            {
                // Every input in the chain is fed by the first output found. Any further outputs
                // in the same chain are not recorded as sources.
                _sourceOf[new Key(end.Area, end.Module, end.Connector)] = output;
                _usedOutputs.Add(output);
            }
        }
    }

    /// <summary>
    /// Returns null when the area's table has no module at that index.
    /// </summary>
    private NordModularModule? Module(int area, int index) =>
        (area == 0 ? _common : _poly).GetValueOrDefault(index);

    /// <summary>The key of a connector on the module being converted.</summary>
    private Key Here(int connector) => new(_current!.Area, _current.Index, connector);
    /// <summary>
    /// True only when the input resolved to a source module that exists and is supported in the
    /// current format.
    /// </summary>
    private bool Connected(int input) =>
        _sourceOf.TryGetValue(Here(input), out var key) && Module(key.Area, key.Module) is { } m
        && (G2 ? G2Supported(m) : Supported(m.Type));
    private NordModularModule? SourceModule(int input) =>
        _sourceOf.TryGetValue(Here(input), out var key) ? Module(key.Area, key.Module) : null;
    private bool OutputUsed(int output) => _usedOutputs.Contains(Here(output));

    /// <summary>Whether the input is fed by one of the master control module types.</summary>
    private bool MasterPitch(int input) =>
        Connected(input) && SourceModule(input)?.Type is 7 or 8 or 9 or 96 or 97 or 107;

    private bool Common => _current?.Area == 0;
    /// <summary>
    /// An index past the parameter list yields the fallback, for example P(33, 15) on a 20-value
    /// list returns 15.
    /// </summary>
    private int P(int index, int fallback = 0) =>
        index < _current!.Params.Count ? _current.Params[index] : fallback;

    private int Add(string type, params (string Id, double Value)[] values) =>
        AddIn(_current, _current?.Area ?? 1, type, values);

    private int AddIn(NordModularModule? group, int area, string type, params (string Id, double Value)[] values)
    {
        var spec = ModularCatalog.Find(type);
        // Instance numbers are one more than the count, so the first module is 1. Set therefore
        // indexes with module - 1.
        int instance = _modules.Count + 1;
        var parameters = ImmutableDictionary.CreateBuilder<string, double>();
        foreach (var (key, value) in values)
        {
            // First throws if the spec has no parameter with this id.
            var param = spec.Params.First(x => x.Id == key);
            // A non-finite value such as NaN is replaced by the parameter's default, then clamped
            // to the parameter's range.
            parameters[key] = Math.Clamp(double.IsFinite(value) ? value : param.Default, param.Min, param.Max);
        }
        // Common-area modules run after the voices are summed; the voice mixers themselves
        // still run per voice.
        _modules.Add(new ModularModule(instance, type, 0, 0) { Params = parameters.ToImmutable(), Post = area == 0 && type != "voicemix" });
        // Modules are grouped by area and source module. Shared helpers pass a null group.
        var owner = (area, group);
        if (!_groups.TryGetValue(owner, out var list)) _groups[owner] = list = [];
        list.Add(instance);
        return instance;
    }

    private void Set(int module, string param, double value)
    {
        var prior = _modules[module - 1];
        var spec = prior.Spec.Params.First(x => x.Id == param);
        // The record is replaced, and the new value is clamped to the spec's range like AddIn
        // does.
        _modules[module - 1] = prior with { Params = prior.Params.SetItem(param, Math.Clamp(value, spec.Min, spec.Max)) };
    }

    // ---- Bookkeeping for the cable pass ---------------------------------------------------

    private enum Domain { Norm, Hz, Bipolar, Pitch }

    private void In(int connector, int module, int port, double gain = 1, Domain domain = Domain.Norm)
    {
        var key = Here(connector);
        // A connector may drive several targets, and each keeps its own gain and domain for the
        // cable pass.
        if (!_inputs.TryGetValue(key, out var list)) _inputs[key] = list = [];
        list.Add(new Target(module, port, gain, domain));
    }

    private void Out(int connector, int module, int port, double factor = 1, Domain domain = Domain.Norm)
    {
        var key = Here(connector);
        if (!_outputs.TryGetValue(key, out var list)) _outputs[key] = list = [];
        list.Add(new Source(module, port, factor, domain));
    }

    /// <summary>A feed-through: driving the output is the same as driving the input.</summary>
    private void Alias(int output, int input, double factor = 1) => _aliases[Here(output)] = (Here(input), factor);

    private void Cable(int from, int output, int to, int input, double amount = 1)
    {
        int existing = _cables.FindIndex(c => c.From == from && c.Output == output && c.To == to && c.Input == input);
        if (existing >= 0)
        {
            // A repeated cable between the same ports adds its amount to the existing one, so 1 +
            // 1 gives one cable of 2, held to ±1000.
            _cables[existing] = _cables[existing] with { Amount = Math.Clamp(_cables[existing].Amount + amount, -1000, 1000) };
            return;
        }
        _cables.Add(new ModularCable(from, output, to, input, Math.Clamp(amount, -1000, 1000)));
    }

    /// <summary>Maps a parameter of the current module onto a parameter of a converted module.</summary>
    private void LinkParam(int param, int module, string id, Func<int, double> convert) =>
        _links[Here(param)] = new Link(module, id, convert);

    /// <summary>Marks the current module as approximate, keeping the first reason given.</summary>
    private void Approx(string why)
    {
        _approxWhy ??= why;
    }

    private void Skip() => _skip = true;

    // ---- Shared helper modules, one set per area ------------------------------------------

    private int Shared(int area, string role, Func<int> create)
    {
        // There is one helper per area and role. create runs with _current cleared and restored
        // afterward, and its result is cached for later calls.
        if (_shared.TryGetValue((area, role), out int existing)) return existing;
        var saved = _current;
        _current = null;
        int made = create();
        _current = saved;
        return _shared[(area, role)] = made;
    }

    private int NoteIn(int? area = null)
    {
        int target = area ?? _current!.Area;
        return Shared(target, "note", () => AddIn(null, target, "note", []));
    }

    private int One(int? area = null)
    {
        int target = area ?? _current!.Area;
        return Shared(target, "one", () => AddIn(null, target, "knob", [("value", 1)]));
    }

    private int Output(int? area = null)
    {
        int target = area ?? _current!.Area;
        return Shared(target, "out", () => AddIn(null, target, "out", []));
    }

    /// <summary>
    /// Voice mixers always sit in area 0, with separate left and right instances.
    /// </summary>
    private int VoiceMix(bool right) => Shared(0, right ? "mixR" : "mixL", () => AddIn(null, 0, "voicemix", []));

    // ---- Value conversions ----------------------------------------------------------------

    private static double TypeI(int v) => Math.Clamp(v, 0, 127) / 127.0;
    /// <summary>
    /// Squares the 0..1 value, so 64 gives about 0.254.
    /// </summary>
    private static double TypeII(int v) => TypeI(v) * TypeI(v);
    /// <summary>
    /// 64 maps to 1 and 127 to about 1.98.
    /// </summary>
    private static double TypeIII(int v) => Math.Clamp(v, 0, 127) / 64.0;
    /// <summary>
    /// Exponential sweep from lo at 0 to hi at 127, so Time runs from 0.0005 to 45.
    /// </summary>
    private static double Exp(int v, double lo, double hi) =>
        lo * Math.Pow(hi / lo, Math.Clamp(v, 0, 127) / 127.0);
    private static double Time(int v) => Exp(v, 0.0005, 45);
    /// <summary>
    /// The value plus 4 is used as a MIDI note, so 65 gives 440 Hz.
    /// </summary>
    private static double FilterHz(int v) => 440 * Math.Pow(2, (Math.Clamp(v, 0, 127) + 4 - 69) / 12.0);
    private static double NoteHz(double note) => 440 * Math.Pow(2, (note - 69) / 12.0);
    /// <summary>
    /// 64 is 0 cents, 0 is -50 and 127 is about +49.2.
    /// </summary>
    private static double Cents(int fine) => (fine - 64) / 64.0 * 50;
    /// <summary>
    /// Coarse pitch 64 is 0 semitones; the offset is held to ±48, the oscillator's tune range.
    /// </summary>
    private static double Semitones(int v) => Math.Clamp(v - 64, -48, 48);
    /// <summary>
    /// 64 maps to 0, 0 to -1 and 127 to about 0.984.
    /// </summary>
    private static double Bipolar(int v) => (Math.Clamp(v, 0, 127) - 64) / 64.0;
    /// <summary>
    /// Spans ±20·log10(4), about ±12.04 dB, with 64 at 0 dB.
    /// </summary>
    private static double LevelDb(int v) => 20 * Math.Log10(4) * (Math.Clamp(v, 0, 127) - 64) / 64.0;
    /// <summary>
    /// Zero or below gives -60; otherwise the result is 20·log10(v/127), so 127 is 0 dB and 64
    /// about -5.95 dB.
    /// </summary>
    private static double BandDb(int v) => v <= 0 ? -60 : Math.Max(-59.9, 20 * Math.Log10(Math.Min(v, 127) / 127.0));

    /// <summary>
    /// Range 0 takes the reciprocal of a period running from 699 down to 5.46. Range 2 spans 0.26
    /// to 392 Hz, and any other range spans 0.02 to 24.4 Hz.
    /// </summary>
    private static double LfoHz(int rate, int range) => range switch
    {
        0 => 1 / Exp(rate, 699, 5.46),
        2 => Exp(rate, 0.26, 392),
        _ => Exp(rate, 0.02, 24.4)
    };

    /// <summary>
    /// Unknown types are reported as "Type N".
    /// </summary>
    public static string TypeName(int type) =>
        Names.TryGetValue(type, out var name) ? name : $"Type {type}";

    /// <summary>
    /// A type counts as supported only if it has a name and is not listed in Unsupported.
    /// </summary>
    private static bool Supported(int type) => Names.ContainsKey(type) && !Unsupported.Contains(type);
}
