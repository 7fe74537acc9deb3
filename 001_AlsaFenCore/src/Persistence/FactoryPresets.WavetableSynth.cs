/*
 * Builds the factory preset menu: the wavetable synth's presets, plus helpers that turn compact
 * arguments into the named key/value lists other devices' presets are made of. Each preset is a
 * category, a name and a list of string/double pairs. Helpers that take a ref Scope add one preset
 * to that device scope. Helpers that return an array hand back pairs for a caller to splice into a
 * larger list. Most helpers generate numbered keys from array positions, such as "s3_note" or
 * "p2_y", counting from 1 while the arrays count from 0.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// The wavetable synth's factory menu: pads, leads, basses, plucks, keys
    /// and effects.
    /// </summary>
    private static void WavetableLibrary(Builder b)
    {
        // Every preset below goes through this one scope for the "wavetable" device. Each preset
        // lists only the keys it sets, so presets differ in which parameters they name at all.
        Scope used = b.Device("wavetable");

        // Pads are where the wavetable's vertical axis earns its keep: a
        // position modulated by the shared LFO drifts between formants, which
        // is half the identity of "warm pad" presets.
        used.Add("Pads", "Evolving Pad",
            new("osc1_table", 2), new("osc1_pos", 0.2),
            new("osc2_table", 3), new("osc2_pos", 0.5), new("osc2_level", 0.45), new("osc2_detune", 7),
            new("unison", 4), new("unison_detune", 0.25), new("unison_width", 0.9),
            new("lfo_rate", 0.15), new("lfo_pos", 0.45),
            new("filter_type", 1), new("cutoff", 3000),
            new("amp_attack", 1.6), new("amp_sustain", 0.9), new("amp_release", 3), new("volume", 0.45));
        // Unlike the other pads, this one sets osc2_semi instead of osc2_detune, with both
        // oscillators on table 3 at different positions (0.3 and 0.7).
        used.Add("Pads", "Glass Choir",
            new("osc1_table", 3), new("osc1_pos", 0.3),
            new("osc2_table", 3), new("osc2_pos", 0.7), new("osc2_level", 0.5), new("osc2_semi", 7),
            new("unison", 3), new("unison_detune", 0.15),
            new("filter_type", 0), new("cutoff", 4500),
            new("lfo_rate", 0.4), new("lfo_pos", 0.2),
            new("amp_attack", 0.9), new("amp_sustain", 0.85), new("amp_release", 2.5));
        // The only pad here that sets filter_env, together with the env2 attack, decay and sustain
        // times it works with.
        used.Add("Pads", "Warm Analog Pad",
            new("osc1_table", 0), new("osc1_pos", 0.66),
            new("osc2_table", 1), new("osc2_pos", 0.4), new("osc2_level", 0.5), new("osc2_detune", -9),
            new("unison", 5), new("unison_detune", 0.3),
            new("filter_type", 1), new("cutoff", 1400), new("resonance", 0.15),
            new("filter_env", 12), new("env2_attack", 1.5), new("env2_decay", 2), new("env2_sustain", 0.4),
            new("amp_attack", 1), new("amp_sustain", 0.9), new("amp_release", 2.5));
        // Uses filter_type 2 with a cutoff of 300, where the other pads use types 0 or 1 with
        // cutoffs of 1400 and above. It sets unison to 6 and amp_sustain to 1.
        used.Add("Pads", "Shimmer Pad",
            new("osc1_table", 6), new("osc1_pos", 0.4),
            new("osc2_table", 2), new("osc2_pos", 0.8), new("osc2_oct", 1), new("osc2_level", 0.35),
            new("unison", 6), new("unison_detune", 0.2), new("unison_width", 1),
            new("filter_type", 2), new("cutoff", 300),
            new("lfo_rate", 0.25), new("lfo_pos", 0.3),
            new("amp_attack", 2), new("amp_sustain", 1), new("amp_release", 4), new("volume", 0.4));

        // Leads run one voice with glide: an arpeggio dragging its feet is what
        // a synthesizer's legato does and a row of polyphonic stabs is not.
        used.Add("Leads", "Fold Lead",
            new("osc1_table", 5), new("osc1_pos", 0.35),
            new("env2_pos", 0.4), new("env2_attack", 0.01), new("env2_decay", 0.5), new("env2_sustain", 0.3),
            new("filter_type", 0), new("cutoff", 7000),
            new("amp_sustain", 0.9), new("amp_release", 0.2),
            new("voices", 1), new("glide", 0.05));
        // Sets a resonance of 0.3 and a drive of 6 on filter_type 1, with an LFO on position and
        // two unison voices.
        used.Add("Leads", "Screaming Sync",
            new("osc1_table", 4), new("osc1_pos", 0.2),
            new("lfo_rate", 0.7), new("lfo_pos", 0.5),
            new("unison", 2), new("unison_detune", 0.15),
            new("filter_type", 1), new("cutoff", 6000), new("resonance", 0.3), new("drive", 6),
            new("amp_sustain", 0.9), new("voices", 1), new("glide", 0.06));
        // Modulates pitch through lfo_pitch at an LFO rate of 5.5, and sets key_track to 1 on
        // filter_type 3.
        used.Add("Leads", "Digital Whistle",
            new("osc1_table", 6), new("osc1_pos", 0.85),
            new("filter_type", 3), new("cutoff", 2500), new("resonance", 0.5), new("key_track", 1),
            new("lfo_rate", 5.5), new("lfo_pitch", 12),
            new("amp_attack", 0.04), new("amp_sustain", 1), new("amp_release", 0.3),
            new("voices", 1), new("glide", 0.08));
        // Sets no voices or glide keys. Its width comes from seven unison voices and a second
        // oscillator on the same table and position with osc2_detune 12.
        used.Add("Leads", "Wide Saw Lead",
            new("osc1_table", 0), new("osc1_pos", 0.66), new("osc2_table", 0), new("osc2_pos", 0.66),
            new("osc2_level", 0.6), new("osc2_detune", 12),
            new("unison", 7), new("unison_detune", 0.3), new("unison_width", 1),
            new("filter_type", 0), new("cutoff", 8000),
            new("amp_sustain", 0.9), new("amp_release", 0.3));

        // Basses sit an octave down, under a low cutoff.
        used.Add("Bass", "Wobble Bass",
            new("osc1_table", 2), new("osc1_pos", 0.6), new("osc1_oct", -1),
            new("sub_level", 0.5),
            new("filter_type", 1), new("cutoff", 600), new("resonance", 0.4), new("drive", 8),
            new("lfo_rate", 3), new("lfo_filter", 30), new("lfo_pos", 0.3),
            new("amp_sustain", 1), new("amp_release", 0.1), new("voices", 1));
        // Uses env2_pos with a sustain of 0, so the position movement comes from the envelope's
        // decay of 0.25.
        used.Add("Bass", "Digital Bass",
            new("osc1_table", 6), new("osc1_pos", 0.3), new("osc1_oct", -1),
            new("sub_level", 0.6),
            new("env2_pos", 0.5), new("env2_decay", 0.25), new("env2_sustain", 0),
            new("filter_type", 1), new("cutoff", 2000),
            new("amp_decay", 0.4), new("amp_sustain", 0.7), new("amp_release", 0.08), new("voices", 1));
        // Gets its movement from three unison voices at a detune of 0.35 plus a slow LFO on
        // position, with drive 10. Unlike the other basses, it sets no sub_level.
        used.Add("Bass", "Fold Reese",
            new("osc1_table", 5), new("osc1_pos", 0.5), new("osc1_oct", -1),
            new("unison", 3), new("unison_detune", 0.35), new("unison_width", 0.3),
            new("lfo_rate", 0.2), new("lfo_pos", 0.3),
            new("filter_type", 1), new("cutoff", 900), new("drive", 10),
            new("amp_sustain", 1), new("amp_release", 0.15), new("voices", 1));

        // Same body, snappier filter envelope and shorter decay, for when the
        // hand wants a pluck rather than a held note.
        used.Add("Bass", "Pluck Sub",
            new("osc1_table", 0), new("osc1_pos", 0.4), new("osc1_oct", -1),
            new("sub_level", 0.8),
            new("filter_type", 1), new("cutoff", 400),
            new("filter_env", 36), new("env2_decay", 0.15), new("env2_sustain", 0),
            new("amp_decay", 0.35), new("amp_sustain", 0.2), new("amp_release", 0.1), new("voices", 1));

        // A negative env2_pos of -0.6, where the other presets here use positive values.
        used.Add("Plucks", "Harmonic Pluck",
            new("osc1_table", 2), new("osc1_pos", 0.7),
            new("env2_pos", -0.6), new("env2_decay", 0.3), new("env2_sustain", 0),
            new("filter_type", 0), new("cutoff", 5000),
            new("amp_decay", 0.5), new("amp_sustain", 0), new("amp_release", 0.3));
        // Sets no filter keys at all, leaving env2_pos 0.7 and two unison voices to shape the
        // pluck.
        used.Add("Plucks", "Formant Pluck",
            new("osc1_table", 3), new("osc1_pos", 0.1),
            new("env2_pos", 0.7), new("env2_decay", 0.2), new("env2_sustain", 0),
            new("unison", 2), new("unison_detune", 0.1),
            new("amp_decay", 0.4), new("amp_sustain", 0), new("amp_release", 0.25));

        // Keys: the organ leaves vel_sens at 0 so every hit comes out level.
        used.Add("Keys", "Jazz Organ",
            new("osc1_table", 7), new("osc1_pos", 0.45),
            new("lfo_rate", 6.5), new("lfo_pitch", 6),
            new("filter_type", 0), new("cutoff", 9000),
            new("amp_attack", 0.003), new("amp_sustain", 1), new("amp_release", 0.06), new("vel_sens", 0));
        // vel_sens 0.7 here, compared with the organ's 0. The second oscillator sits an octave up
        // at level 0.3.
        used.Add("Keys", "Bell Keys",
            new("osc1_table", 6), new("osc1_pos", 0.6),
            new("osc2_table", 2), new("osc2_pos", 0.9), new("osc2_oct", 1), new("osc2_level", 0.3),
            new("amp_decay", 1.8), new("amp_sustain", 0.1), new("amp_release", 1),
            new("vel_sens", 0.7));

        // FX: a noise-heavy scan and a slowly opening rise.
        used.Add("FX", "Scanning Noise",
            new("osc1_table", 6), new("osc1_pos", 0),
            new("noise_level", 0.4),
            new("lfo_rate", 0.1), new("lfo_pos", 1),
            new("filter_type", 3), new("cutoff", 1500), new("resonance", 0.6),
            new("lfo_filter", 24),
            new("amp_attack", 1), new("amp_sustain", 1), new("amp_release", 3));
        // The rise comes from a six-second env2 attack on position and a filter_env of 36 over a
        // 200 cutoff, under a three-second amp attack.
        used.Add("FX", "Rising Sweep",
            new("osc1_table", 4), new("osc1_pos", 0),
            new("env2_pos", 1), new("env2_attack", 6), new("env2_sustain", 1),
            new("noise_level", 0.2),
            new("filter_type", 2), new("cutoff", 200), new("filter_env", 36),
            new("amp_attack", 3), new("amp_sustain", 1), new("amp_release", 0.5));
        // Sets lfo_pos to 0.45 at a rate of 0.08, with osc1 an octave down and four unison voices.
        used.Add("FX", "PWM Drone",
            new("osc1_table", 1), new("osc1_pos", 0.5), new("osc1_oct", -1),
            new("lfo_rate", 0.08), new("lfo_pos", 0.45),
            new("unison", 4), new("unison_detune", 0.2),
            new("filter_type", 1), new("cutoff", 1200),
            new("amp_attack", 2), new("amp_sustain", 1), new("amp_release", 4), new("volume", 0.45));
    }

    /// <summary>
    /// A chord preset: six shifts, the missing ones at zero.
    /// </summary>
    private static void AddChord(string category, string name, int[] shifts, ref Scope chord) => chord.Add(category, name, [.. Enumerable.Range(0, 6).Select(n => new ValueTuple<string, double>($"shift{n + 1}", n < shifts.Length ? shifts[n] : 0))]);

    /// <summary>
    /// One euclidean lane: its steps, pulses, rotation, note, velocity and chance.
    /// </summary>
    internal static ValueTuple<string, double>[] EuclidLane(int n, int steps, int pulses, int rotate, int note, int velocity, double chance = 1D, bool on = true) =>
    [
        new($"l{n}_on", on ? 1 : 0),
        new($"l{n}_steps", steps),
        new($"l{n}_pulses", pulses),
        new($"l{n}_rotate", rotate),
        new($"l{n}_note", note),
        new($"l{n}_velocity", velocity),
        new($"l{n}_chance", chance)
    ];

    /// <summary>
    /// Lists the global pairs first, then every lane's pairs in lane order. For example, two lanes
    /// from EuclidLane give 14 lane pairs after the globals.
    /// </summary>
    private static void AddEuclid(string category, string name, ValueTuple<string, double>[] global, ValueTuple<string, double>[][] lanes, ref Scope euclid) => euclid.Add(category, name, [.. global, .. lanes.SelectMany(static lane => lane)]);

    /// <summary>
    /// Writes each array's count as a length key, then one key per entry. For example, rhythm [1,
    /// 0, 1] gives r_length 3, r1 1, r2 0 and r3 1. No length is capped here.
    /// </summary>
    internal static ValueTuple<string, double>[] ArpLanes(int[] rhythm, int[] octaves, int[] velocities) =>
    [
        new("r_length", rhythm.Length),
        new("o_length", octaves.Length),
        new("v_length", velocities.Length),
        .. rhythm.Select((v, i) => new ValueTuple<string, double>($"r{i + 1}", v)),
        .. octaves.Select((v, i) => new ValueTuple<string, double>($"o{i + 1}", v)),
        .. velocities.Select((v, i) => new ValueTuple<string, double>($"v{i + 1}", v))
    ];

    /// <summary>
    /// Builds a dictionary rather than a pair list, so a later write to a key replaces the earlier
    /// one.
    /// </summary>
    private static void AddSequence(string category, string name, int steps, int rate, int[] notes, ValueTuple<string, double>[] extra, ref Scope sequencer, int[]? velocities = null, double[]? lengths = null, bool[]? on = null)
    {
        Dictionary<string, double> values = new()
        {
            ["steps"] = steps,
            ["rate"] = rate
        };

        // At most 32 steps are written. Notes past the 32nd are dropped, and the steps value is
        // stored as given, whatever the number of notes.
        for (int n = 0; n < Math.Min(32, notes.Length); n++)
        {
            values[$"s{n + 1}_note"] = notes[n];
            // A null on leaves every step at 1. Otherwise the pattern repeats by modulo: on [true,
            // false] over four notes gives 1, 0, 1, 0. An empty array here makes the modulo throw
            // DivideByZeroException.
            values[$"s{n + 1}_on"] = on is not null && !on[n % on.Length] ? 0 : 1;
            if (velocities is not null)
            {
                // Velocities repeat the same way: with [100, 80] and three notes, steps 1 to 3 get
                // 100, 80, 100.
                values[$"s{n + 1}_velocity"] = velocities[n % velocities.Length];
            }

            if (lengths is not null)
            {
                // Lengths cycle like velocities. When lengths is null, no length key is written
                // for any step.
                values[$"s{n + 1}_length"] = lengths[n % lengths.Length];
            }
        }

        foreach (ValueTuple<string, double> pair in extra)
        {
            // The extra pairs are written last, so an extra key such as "rate" overrides the value
            // set above.
            values[pair.Item1] = pair.Item2;
        }

        sequencer.Add(category, name, values);
    }

    /// <summary>
    /// The ys array must hold at least eight values, or the indexing below throws. Entries past the
    /// eighth are ignored.
    /// </summary>
    private static void AddShape(string category, string name, double[] ys, int curve, int division, ValueTuple<string, double>[] extra, ref Scope shaper)
    {
        // Sync is always written as 1, whatever the caller passes in extra, unless extra sets
        // "sync" itself.
        Dictionary<string, double> values = new()
        {
            ["curve"] = curve,
            ["sync"] = 1,
            ["division"] = division
        };

        for (int n = 0; n < 8; n++)
        {
            // The eight points are spaced evenly from 0: p1_x is 0, p2_x is 0.125, up to p8_x at
            // 0.875. The x value 1 is never reached.
            values[$"p{n + 1}_x"] = n / 8D;
            values[$"p{n + 1}_y"] = ys[n];
        }

        foreach (ValueTuple<string, double> pair in extra)
        {
            // As in AddSequence, extra pairs are applied last and win over curve, sync, division
            // or any point.
            values[pair.Item1] = pair.Item2;
        }

        shaper.Add(category, name, values);
    }

    /// <summary>
    /// A drum rack kit: each pad's model, tone and mix, the same velocity
    /// response on every pad, and chokes on pads 6, 8 and 10.
    /// </summary>
    private static void AddKit(string category, string name, double velVolume, double velTimbre, KitPad[] pads, ref Scope rack)
    {
        // The kit's overall volume starts at -4. The ordinal comparer makes key matching
        // case-sensitive.
        Dictionary<string, double> values = new(StringComparer.Ordinal) { ["volume"] = -4 };
        // Pads are written in array order. Two entries with the same pad number leave the later
        // one's values in place.
        foreach (KitPad pad in pads)
        {
            // An unknown model name stops the whole kit with an exception that names both the kit
            // and the model.
            DrumSynthModel model = DrumSynthLayout.Find(pad.Model) ??
                throw new InvalidOperationException($"Kit {name}: no drum model {pad.Model}.");

            string prefix = DrumSynthLayout.PadPrefix(pad.Pad);
            // Mixer keys count pads from 1, so pad 0 writes "p1_vol" and "p1_pan".
            string panel = $"p{pad.Pad + 1}_";

            // The model is stored as its index plus one: the model at index 0 is written as 1.
            values[prefix + "model"] = model.Index + 1;
            values[prefix + "decay"] = pad.Decay;
            values[prefix + "color"] = pad.Color;
            values[prefix + "amount"] = pad.Amount;
            values[prefix + "transpose"] = pad.Tune;

            // The same performance in every kit - a hard hit is the same hit
            // whatever instrument it lands on.
            values[prefix + "velvol"] = velVolume;
            values[prefix + "veltim"] = velTimbre;

            // Level and pan use the "pN_" mixer prefix, while the sound keys above use
            // DrumSynthLayout's own prefix for the pad.
            values[panel + "vol"] = pad.Level;
            values[panel + "pan"] = pad.Pan;
            if (pad.Pad is 6 or 8 or 10)
            {
                // Pad numbers 6, 8 and 10 correspond to the mixer keys p7_choke, p9_choke and
                // p11_choke. Other pads get no choke key at all.
                values[panel + "choke"] = 1;
            }
        }

        rack.Add(category, name, values);
    }

    /// <summary>
    /// Unlike AddKit, this stores the model's Index unchanged, with no plus one and no check for an
    /// unknown name. Transpose defaults to 0.
    /// </summary>
    private static void AddKick(string category, string name, string model, double decay, double color, double amount, ref Scope kicks, double transpose = 0) => kicks.Add(category, name, new ValueTuple<string, double>("model", DrumSynthLayout.Find(model).Index), new ValueTuple<string, double>("decay", decay), new ValueTuple<string, double>("color", color), new ValueTuple<string, double>("amount", amount), new ValueTuple<string, double>("transpose", transpose));

    /// <summary>
    /// One exciter band's mode, drive and blend, switched on and not soloed.
    /// </summary>
    internal static ValueTuple<string, double>[] ExciterBand(int band, int mode, double drive, double blend) =>
    [
        new($"band{band}_mode", mode),
        new($"band{band}_drive", drive),
        new($"band{band}_blend", blend),
        new($"band{band}_on", 1),
        new($"band{band}_solo", 0)
    ];

    private static void AddExciter(string category, string name, ValueTuple<string, double>[] global, ValueTuple<string, double>[][] bands, ref Scope exciter)
    {
        // Lists the global pairs first, then each band's five pairs in the order the bands are
        // given.
        exciter.Add(category, name,
            [.. global,
             .. bands.SelectMany(x => x)]);
    }

    /// <summary>
    /// Switches the given operators off.
    /// </summary>
    internal static ValueTuple<string, double>[] OperatorsOff(params char[] ops) => [.. ops.Select(o => new ValueTuple<string, double>($"{o}_on", 0))];

    /// <summary>
    /// A placement preset: centred, near and full width with air, room and
    /// reflections on, then the given values on top.
    /// </summary>
    private static void AddSpatial(string category, string name, ValueTuple<string, double>[] values, ref Scope spatial)
    {
        // The defaults come first and the caller's values follow, so a key such as "distance"
        // passed in values appears twice in the list, with the caller's entry last.
        spatial.Add(category, name, [
            new("azimuth", 0),
            new("distance", 1.5),
            new("height", 0),
            new("width", 1),
            new("crossover", 160),
            new("air", 1),
            new("room", 1),
            new("reflections", 1),
            new("arrival", 0),
            .. values
        ]);
    }

    /// <summary>The same thresholds, ratios and times above and below, on the
    /// low, mid and high bands.</summary>
    internal static ValueTuple<string, double>[] BandDynamics(double aboveThreshold, double aboveRatio, double belowThreshold, double belowRatio, double attack, double release) => [
        .. new[] { "low", "mid", "high" }.SelectMany(band => new ValueTuple<string, double>[]
        {
            new($"{band}_above_thr", aboveThreshold),
            new($"{band}_above_ratio", aboveRatio),
            new($"{band}_below_thr", belowThreshold),
            new($"{band}_below_ratio", belowRatio),
            new($"{band}_attack", attack),
            new($"{band}_release", release)
        })
    ];

    /// <summary>The pitches of the second to fifth rows.</summary>
    internal static ValueTuple<string, double>[] Pitches(int ii, int iii, int iv, int v) => [
        new("r2_pitch", ii),
        new("r3_pitch", iii),
        new("r4_pitch", iv),
        new("r5_pitch", v)
    ];
}
