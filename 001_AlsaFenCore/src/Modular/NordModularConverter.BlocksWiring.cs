using System.Numerics;

namespace AlsaFen.Core.Modular;

/// <summary>
/// Converts a Nord Modular (G1) patch into the engine's modular document.
/// </summary>
internal sealed partial class NordModularConverter
{
    // -- the section's own connections and clocks ------------------------------

    /// <summary>The sync and transport outputs, from the clock module; emitted only when a cable uses them.</summary>
    private void MidiGlobal()
    {
        if (_usedOutputs.Any(o => o.Area == _current!.Area && o.Module == _current.Index && o.Connector == 0)
            && !_sourceOf.Where(s => s.Value == Here(0)).All(s => Module(s.Key.Area, s.Key.Module)?.Type is 69 or 77))
        {
            var rate = Add("clock", ("rate", 48), ("width", 0.5));
            Out(0, rate, 0, 1, Domain.Norm);
            Approx("the 24-per-beat clock runs at 120 BPM unless divided");
        }
        if (OutputUsed(1))
        {
            var pulse = Add("clock", ("sync", 1), ("division", 0), ("width", 0.05));
            Out(1, pulse, 1, 1, Domain.Norm);
        }
        if (OutputUsed(2))
        {
            var transport = Add("transport");
            Out(2, transport, 2, 1, Domain.Norm);
        }
    }

    /// <summary>
    /// A clock synced to the engine's division matching the Nord's divide; none when the divide has no match.
    /// </summary>
    private int? SyncedClock(int divide)
    {
        // The position of the divide in this table becomes the engine's division index. For
        // example, 24 gives index 2, and a divide not in the table gives null.
        var division = Array.IndexOf(new[] { 96, 48, 24, 12, 6, 3, 16, 8, 4 }, divide);

        return division < 0 ? null : Add("clock", ("sync", 1), ("division", division), ("width", 0.5));
    }

    /// <summary>
    /// The step sequencer: 1-16 steps, each clamped to ±24.
    /// </summary>
    private int Sequencer(double[] steps, int length)
    {
        var pars = new List<(string, double)> { ("length", Math.Clamp(length, 1, 16)) };

        // All 16 steps are always written. The steps array must hold at least 16 entries, even
        // when the length is shorter.
        for (var i = 0; i < 16; i++) pars.Add(($"step{i + 1}", Math.Clamp(steps[i], -24, 24)));

        var seq = Add("seq", pars.ToArray());
        In(0, seq, 0, 1, Domain.Norm);
        In(1, seq, 1, 1, Domain.Norm);

        return seq;
    }

    /// <summary>
    /// A module's pitch input: a fixed offset goes onto the tune parameter where it can; otherwise the note, a constant offset and
    /// the connected modulators are cabled into the port.
    /// </summary>
    private void PitchInto(int module, int port, int coarse, double kbt, (int From, int Port)[] mods, string? tuneParam)
    {
        var live = mods.Where(x => Connected(x.From)).ToArray();
        // The offset is in semitones. For example, coarse 64 with full key tracking (kbt 1) gives
        // 0, and coarse 76 gives +12.
        var offset = coarse - 64.0 * kbt;

        // The offset can go onto the tune parameter only when nothing moves the pitch, the
        // tracking is exactly 1 and the offset fits in ±48. Otherwise it is cabled from the
        // constant source as a signal.
        if (live.Length == 0 && kbt == 1 && tuneParam != null && Math.Abs(offset) <= 48)
        {
            Set(module, tuneParam, offset);

            return;
        }

        if (kbt != 0)
        {
            Cable(NoteIn(), 0, module, port, kbt);
        }

        Cable(One(), 0, module, port, offset);

        foreach (var (from, port2) in live)
        {
            // A modulator's amount from TypeII is scaled by 64 into the semitone units of the
            // pitch port.
            In(from, module, port, 64.0 * TypeII(P(port2)), Domain.Norm);
        }
    }

    /// <summary>
    /// A transpose node carrying the tone, so that other modules can read it as a pitch output.
    /// </summary>
    private int PitchNode(int coarse, double kbt, (int From, int Port)[] mods, int fine)
    {
        var node = Add("transpose", ("fine", Cents(fine)));
        var moving = mods.Any(x => Connected(x.From));
        var offset = coarse - 64.0 * kbt;

        // This limit is ±72, wider than the ±48 for tune, because octave ±4 plus semitones covers
        // more range.
        if (!moving && kbt == 1 && Math.Abs(offset) <= 72)
        {
            // The offset is split into whole octaves, truncated toward zero and kept within ±4,
            // with the remainder going to semitones. For example, +30 becomes octave 2 and semi 6,
            // and -30 becomes octave -2 and semi -6.
            var octaves = Math.Clamp((int)Math.Truncate(offset / 12), -4, 4);
            Set(node, "octave", octaves);
            Set(node, "semi", offset - octaves * 12);
        }
        else
        {
            PitchInto(node, 0, coarse, kbt, mods, null);
        }

        return node;
    }

    private void Oscillator(int wave, int coarse, int fine, double kbt, int pw, (int From, int Port)[] pitchMods, (int From, int Port)? fma, (int From, int Port)? pwm, int? sync, int? am, int mute)
    {
        // The pulse width from 0 to 127 is first mapped to 0.01 to 0.99, then kept within 0.05 to
        // 0.95. For example, pw 0 gives 0.05 and pw 127 gives 0.95.
        var osc = Add("osc", ("wave", Math.Clamp(wave, 0, 3)), ("fine", Cents(fine)), ("pw", Math.Clamp(0.01 + 0.98 * pw / 127.0, 0.05, 0.95)),
            ("level", mute == 1 ? 0 : 1));

        // When the pitch output is cabled, a transpose node carries the tone so other modules can
        // read it. Fine 64 is passed in here, while the oscillator's own fine setting still holds
        // the detune.
        if (OutputUsed(1))
        {
            var node = PitchNode(coarse, kbt, pitchMods, 64);
            Cable(node, 0, osc, 0, 1);
            Out(1, node, 0, 1, Domain.Pitch);
        }
        else
        {
            PitchInto(osc, 0, coarse, kbt, pitchMods, "tune");
        }

        if (fma.HasValue)
        {
            var (from, port) = fma.Value;
            In(from, osc, 1, TypeII(P(port)), Domain.Norm);
        }

        if (pwm.HasValue)
        {
            var (from, port) = pwm.Value;
            In(from, osc, 2, 1.96 * TypeI(P(port)), Domain.Norm);
        }

        if (sync.HasValue)
        {
            In(sync.Value, osc, 4, 1, Domain.Norm);
        }

        if (am.HasValue)
        {
            In(am.Value, osc, 3, 1, Domain.Norm);
        }

        Out(0, osc, 0, 1, Domain.Norm);
        LinkParam(1, osc, "fine", Cents);
    }

    private void SlaveOsc(int wave, int detune, int fine, (int From, int Port)? fma, int? am, int? sync, (int From, int Port)? pwm, int pw, int mute)
    {
        var osc = Add("osc", ("wave", Math.Clamp(wave, 0, 3)), ("fine", Cents(fine)), ("pw", Math.Clamp(0.01 + 0.98 * pw / 127.0, 0.05, 0.95)),
            ("level", mute == 1 ? 0 : 1));
        // The detune is centred at 64. Up to ±48 goes onto tune, and anything beyond that is added
        // as a constant cable. For example, detune 120 gives offset 56, so tune is 48 and the
        // cable adds 8.
        var offset = detune - 64;
        var tune = Math.Clamp(offset, -48, 48);
        Set(osc, "tune", tune);
        if (MasterPitch(0))
        {
            In(0, osc, 0, 1, Domain.Pitch);
        }
        else
        {
            // When there is no master pitch, a constant 64 stands in on the pitch input.
            Cable(One(), 0, osc, 0, 64);
        }

        if (offset != tune)
        {
            Cable(One(), 0, osc, 0, offset - tune);
        }

        if (fma.HasValue)
        {
            var (from, port) = fma.Value;
            In(from, osc, 1, TypeII(P(port)), Domain.Norm);
        }

        if (pwm.HasValue)
        {
            var (from, port) = pwm.Value;
            In(from, osc, 2, 1.96 * TypeI(P(port)), Domain.Norm);
        }

        if (am.HasValue)
        {
            In(am.Value, osc, 3, 1, Domain.Norm);
        }

        if (sync.HasValue)
        {
            In(sync.Value, osc, 4, 1, Domain.Norm);
        }

        Out(0, osc, 0, 1, Domain.Norm);
        LinkParam(0, osc, "tune", Semitones);
        LinkParam(1, osc, "fine", Cents);
    }

    /// <summary>
    /// The Nord LFO with its rate modulation; rates above 40 Hz are noted as limited.
    /// </summary>
    private void Lfo(int wave, double hz, (int From, int Port) rateMod, int? reset, int output, int mute, int rateParam, int range)
    {
        // A muted LFO adds no module, so any cables from its output find no source.
        if (mute == 1)
        {
            return;
        }

        var (shape, extra) = LfoWave(wave);
        var lfo = Add("lfo", ("rate", hz), ("wave", shape), ("retrig", reset is { } r && Connected(r) ? 1 : 0), ("unipolar", 0));
        // The rate modulation amount is divided by 12, so one octave of pitch-style modulation
        // becomes one unit on the rate input.
        In(rateMod.From, lfo, 0, 64.0 * TypeII(P(rateMod.Port)) / 12, Domain.Norm);
        Out(output, lfo, 0, extra, Domain.Norm);
        LinkParam(rateParam, lfo, "rate", v => LfoHz(v, range));

        if (hz > 40)
        {
            Approx("rates above 40 Hz are limited");
        }
    }

    /// <summary>
    /// The Nord LFO's waves as the engine's wave and the factor on its output.
    /// </summary>
    private static (int Wave, double Extra) LfoWave(int wave) => wave switch
    {
        1 => (1, 1),
        2 => (2, 1),
        3 => (2, -1),
        4 or 5 => (3, 1),
        _ => (0, 1)
    };

    /// <summary>
    /// A slave LFO, running at the rate it follows from its master.
    /// </summary>
    private void SlaveLfo(int wave, int? reset, int mute)
    {
        if (mute == 1)
        {
            return;
        }

        var (shape, extra) = LfoWave(wave);

        var lfo = Add("lfo", ("rate", SlaveRate(P(0, 64))), ("wave", shape), ("retrig", reset is { } r && Connected(r) ? 1 : 0), ("unipolar", 0));
        Out(0, lfo, 0, extra, Domain.Norm);

        if (SlaveRate(P(0, 64)) > 40)
        {
            Approx("rates above 40 Hz are limited");
        }
    }

    /// <summary>
    /// The rate a slave follows: its master's rate scaled by the slave's own setting where the master's type is known, otherwise
    /// the slave's own setting alone.
    /// </summary>
    private double SlaveRate(int rate)
    {
        var master = SourceModule(0);
        double? from = master?.Type switch
        {
            24 or 25 or 26 => LfoHz(master.Params.ElementAtOrDefault(0), master.Params.ElementAtOrDefault(1)),
            68 => (24 + master.Params.ElementAtOrDefault(0) * 190.0 / 127) / 60,
            7 or 8 or 9 or 97 => NoteHz(master.Params.ElementAtOrDefault(0)) / 32,
            _ => null
        };

        if (master is not null && from is null)
        {
            Approx("the master's rate is not followed");
        }

        // Rate modulation counts only when the master is an LFO type whose fourth parameter is
        // above 0.
        if (master?.Type is 24 or 25 or 26 && master.Params.Count > 3 && master.Params[3] > 0)
        {
            Approx("the master's rate modulation is not followed");
        }

        // With a known master, the slave's own setting multiplies the master's rate. Without one,
        // the slave's setting alone gives the rate in Hz.
        return from is { } hz ? hz * Exp(rate, 0.025, 38.05) : Exp(rate, 0.01589825119236884, 24.4);
    }

    /// <summary>
    /// A multi-stage envelope, built as the engine's menv.
    /// </summary>
    private int Envelope(int attack, int decay, double sustain, int release, int shape)
        => Add("menv", ("l1", 1), ("l2", sustain), ("l3", 0), ("l4", 0), ("t1", Time(attack)), ("t2", Time(decay)), ("t3", Time(release)), ("t4", 0.0005), ("t5", 0.0005),
            ("sustain", 2), ("shape", shape));

    private void EnvelopeOutputs(int env, bool inverted)
    {
        if (inverted)
        {
            // The scale of -1 with offset 1 turns a 0 to 1 envelope into 1 to 0, giving the
            // inverted output.
            var invert = Add("scale", ("scale", -1), ("offset", 1));
            Cable(env, 0, invert, 0, 1);
            Out(0, invert, 0, 1, Domain.Norm);
        }
        else
        {
            Out(0, env, 0, 1, Domain.Norm);
        }

        Out(1, env, 1, 1, Domain.Norm);
    }

    /// <summary>
    /// A filter with several outputs splits into one engine filter per output used.
    /// </summary>
    private void MultiOutputFilter(int freq, double kbt, int res, (int From, int Amount)? mod, int audio)
    {
        // Output slots 0, 1 and 2 map to engine filter types 1, 2 and 0. Only the outputs in use
        // get their own filter, and each one repeats the same cutoff, key tracking and audio
        // input.
        var order = new[] { 1, 2, 0 };

        for (var o = 0; o < 3; o++)
        {
            if (!OutputUsed(o))
            {
                continue;
            }

            var filter = Add("filter", ("type", order[o]), ("cutoff", FilterHz(freq)), ("res", res / 127.0));
            FilterInputs(filter, kbt, mod is { } m ? new[] { m } : Array.Empty<(int, int)>());
            In(audio, filter, 0, 1, Domain.Norm);
            Out(o, filter, 0, 1, Domain.Norm);
            LinkParam(0, filter, "cutoff", FilterHz);
        }
    }

    /// <summary>
    /// A filter's cutoff inputs: the key tracking and the connected modulators.
    /// </summary>
    private void FilterInputs(int filter, double kbt, (int From, int Amount)[] mods)
    {
        if (kbt != 0)
        {
            Cable(NoteNorm(), 0, filter, 1, 64 * kbt);
        }

        foreach (var (from, amount) in mods)
        {
            In(from, filter, 1, 64 * TypeIII(amount), Domain.Norm);
        }
    }

    /// <summary>
    /// The note signal rescaled into the normalised range.
    /// </summary>
    private int NoteNorm() => PitchToNorm(NoteIn(), 0, _current!.Area);

    /// <summary>
    /// A pitch output rescaled into the normalised range; one scaler per output, shared by all its targets.
    /// </summary>
    private int PitchToNorm(int module, int port, int area)
    {
        // One scaler is kept per (module, port). Later targets reuse it, so no duplicate scaler
        // modules are made.
        if (_pitchToNorm.TryGetValue((module, port), out var norm))
        {
            return norm;
        }

        // _current is cleared while the scaler is added, so AddIn places it by the area passed in
        // and not by the module being converted. _current is then restored before cabling.
        var current = _current;
        _current = null;
        norm = AddIn(null, area, "scale", ("scale", 1.0 / 64), ("offset", -1));
        _current = current;
        Cable(module, port, norm, 0, 1);

        return _pitchToNorm[(module, port)] = norm;
    }

    /// <summary>
    /// A mixer, built from four-input engine mixers that all feed the module's output.
    /// </summary>
    private void Mixer(int inputs, Func<int, double> level, double gain)
    {
        for (var first = 0; first < inputs; first += 4)
        {
            var pars = new List<(string, double)>();

            for (var i = 0; i < 4; i++) pars.Add(($"level{i + 1}", first + i < inputs ? level(first + i) * gain : 0));

            var mixer = Add("mixer", pars.ToArray());

            for (var i = 0; i < 4 && first + i < inputs; i++)
            {
                In(first + i, mixer, i, 1, Domain.Norm);
                LinkParam(first + i, mixer, $"level{i + 1}", v => TypeI(v) * gain);
            }

            Out(0, mixer, 0, 1, Domain.Norm);
        }
    }

    /// <summary>
    /// Draws the cables: each input's targets get a cable from every output that feeds it.
    /// </summary>
    private void Wire()
    {
        foreach (var (source, output) in _sourceOf)
        {
            if (!_inputs.TryGetValue(source, out var targets))
            {
                continue;
            }

            foreach (var (origin, factor) in Sources(output, 0))
            {
                foreach (var target in targets)
                {
                    Connect(origin, factor, target, source.Area);
                }
            }
        }
    }

    /// <summary>
    /// The sources an output stands for, traced back through any output-to-input hops, with the factor each hop applies.
    /// </summary>
    private IEnumerable<(Source Source, double Factor)> Sources(Key output, int depth)
    {
        if (_outputs.TryGetValue(output, out var sources))
        {
            foreach (var source in sources)
            {
                yield return (source, 1);
            }
        }

        // Hops are followed through _aliases at most 16 deep, so a chain of aliases that loops
        // back on itself ends instead of recursing forever. Each hop's factor multiplies into the
        // factor that is yielded.
        if (depth < 16 && _aliases.TryGetValue(output, out var alias) && _sourceOf.TryGetValue(alias.Source, out var upstream))
        {
            foreach (var (origin, f) in Sources(upstream, depth + 1))
            {
                yield return (origin, f * alias.Factor);
            }
        }
    }

    /// <summary>
    /// Gain is the source's own factor times the hop factor times the target's gain. A pitch source
    /// feeding a normalised input goes through the shared pitch-to-norm scaler, so the source's own
    /// factor is left out. A normalised source feeding a pitch input is scaled by 64, and a
    /// constant 64 is added to that input only once.
    /// </summary>
    private void Connect(Source source, double factor, Target target, int area)
    {
        var gain = source.Factor * factor * target.Gain;

        if (source.Domain == target.Domain)
        {
            Cable(source.Module, source.Port, target.Module, target.Port, gain);
        }
        else if (source.Domain == Domain.Pitch)
        {
            var norm = PitchToNorm(source.Module, source.Port, area);
            Cable(norm, 0, target.Module, target.Port, target.Gain * factor);
        }
        else
        {
            Cable(source.Module, source.Port, target.Module, target.Port, 64 * gain);

            // _pitchBias holds each target port after its first constant 64 cable. This stops a
            // second source into the same port from adding the bias twice.
            if (_pitchBias.Add((target.Module, target.Port)))
            {
                Cable(One(area), 0, target.Module, target.Port, 64);
            }
        }
    }

    /// <summary>
    /// The file's morph and knob assignments, mapped onto at most eight Macros: morph groups first, then panel knobs. Returns the
    /// assignments and each Macro's initial value.
    /// </summary>
    private (List<ModularAssign> Assigns, double?[] MacroValues) Macros()
    {
        var assigns = new List<ModularAssign>();
        var values = new double?[8];
        var missed = 0;
        var assigned = new HashSet<(int Group, string Name)>();

        // Only morph groups 0 to 3 are taken. Morph groups get macro numbers before panel knobs
        // do, and numbering stops after macro 8.
        var groups = _file.Morphs.Select(m => m.Group).Where(g => g is >= 0 and < 4).Distinct().Order().ToList();
        var knobs = _file.Knobs.Select(k => k.Knob).Distinct().Order().ToList();

        var macroOf = new Dictionary<int, int>();
        var groupOf = new Dictionary<int, int>();

        var next = 1;

        foreach (var group in groups)
        {
            if (next > 8)
            {
                break;
            }

            macroOf[group] = next++;
        }

        foreach (var knob in knobs)
        {
            if (next > 8)
            {
                break;
            }

            groupOf[knob] = next++;
        }

        foreach (var morph in _file.Morphs)
        {
            // A morph whose group got no macro, or whose parameter has no link, is counted as
            // missed and left out.
            if (!macroOf.TryGetValue(morph.Group, out var macro))
            {
                missed++;
                continue;       // more morph sets than macros
            }

            if (!_links.TryGetValue(new Key(morph.Area, morph.Module, morph.Param), out var link))
            {
                missed++;
                continue;
            }

            var start = MetaToRead(morph.Area, morph.Module, morph.Param);
            // The morph range is added to the starting value and kept within 0 to 127.
            EmitAssign(macro, link, start, Math.Clamp(start + morph.Range, 0, 127));
            values[macro - 1] = Math.Clamp(_file.MorphValues.ElementAtOrDefault(morph.Group) / 127.0, 0, 1);
        }

        foreach (var knob in _file.Knobs)
        {
            if (!groupOf.TryGetValue(knob.Knob, out var macro))
            {
                missed++;
                continue;       // more knob assignments than macros
            }

            if (!_links.TryGetValue(new Key(knob.Area, knob.Module, knob.Param), out var link))
            {
                missed++;
                continue;
            }

            var assign = EmitAssign(macro, link, 0, 127);

            if (assign is not null)
            {
                var value = link.Convert(MetaToRead(knob.Area, knob.Module, knob.Param));
                // The knob's current value is placed within the macro's assigned span. For
                // example, a value of 30 in a span from 20 to 70 gives 0.2. When the span is
                // empty, the value is 0.
                values[macro - 1] = assign.Max == assign.Min ? 0 : Math.Clamp((value - assign.Min) / (assign.Max - assign.Min), 0, 1);
            }
        }

        if (macroOf.Count > 0)
        {
            _notes.Add("Morph groups → Macro " + string.Join(", ", macroOf.Values) + ".");
        }

        if (groupOf.Count > 0)
        {
            _notes.Add("Panel knobs → Macro " + string.Join(", ", groupOf.Values) + ".");
        }

        if (missed > 0)
        {
            _notes.Add($"{missed} knob or morph assignment{(missed == 1 ? "" : "s")} not converted (more than eight controls, or a modulation amount).");
        }

        return (assigns, values);

        // Binds a macro to a linked parameter over the span the raw values from..to convert to, within the
        // parameter's range; a parameter already on that macro is not bound twice.
        ModularAssign? EmitAssign(int macro, Link link, int from, int to)
        {
            if (!assigned.Add((macro, $"{link.Module}.{link.Param}")))
            {
                missed++;
                return null;
            }

            var spec = _modules[link.Module - 1].Spec.Params.First(p => p.Id == link.Param);
            var assign = new ModularAssign(macro, link.Module, link.Param,
                Math.Clamp(link.Convert(from), spec.Min, spec.Max), Math.Clamp(link.Convert(to), spec.Min, spec.Max));
            assigns.Add(assign);
            return assign;
        }
    }

    /// <summary>The raw value (0..127) a module parameter of the file holds; 0 when the module or parameter is absent.</summary>
    private int MetaToRead(int area, int module, int param) =>
        Module(area, module) is { } m && param >= 0 && param < m.Params.Count ? m.Params[param] : 0;
}
