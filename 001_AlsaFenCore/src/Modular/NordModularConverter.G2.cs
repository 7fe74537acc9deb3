/*
 * Translates one module of the G2 family into nodes and cables of the target graph, choosing the
 * translation by the module's numeric type. Each case adds nodes with Add, wires the module's
 * connectors to them with In and Out or joins nodes directly with Cable, and links knobs to node
 * parameters with LinkParam or LinkTime. Features that cannot be carried over are recorded through
 * Approx or _notes instead of stopping the conversion. State shared across modules is read here as
 * well: _sourceOf lets the clock and divider cases inspect each other's wiring, and Shared keys
 * the audio-in node by area.
 */
using System;
using System.Linq;

namespace AlsaFen.Core.Modular;

internal sealed partial class NordModularConverter
{
    // ------------------------------------------------------------------------
    // G2 modules
    // ------------------------------------------------------------------------

    private void MapG2(NordModularModule m)
    {
        // A module rejected by G2Supported goes to Skip and gets no nodes, so every case below
        // works only on accepted modules.
        if (!G2Supported(m)) { Skip(); return; }

        // There is no default case: an accepted type not listed here produces no nodes, wiring or
        // note.
        switch (m.Type)
        {
            // --- Keyboard and note input ---------------------------------------

            case 1:
            case 199:
            {
                int keyb = NoteIn();
                // Module outputs 0 to 3 take node outputs 0, 1, 2 and 2 again, so outputs 2 and 3
                // carry the same signal, and only output 0 is marked as pitch.
                Out(0, keyb, 0, 1, Domain.Pitch);
                Out(1, keyb, 1, 1, Domain.Norm);
                Out(2, keyb, 2, 1, Domain.Norm);
                Out(3, keyb, 2, 1, Domain.Norm);
                // A nonzero OctaveShift in the file is only noted; the pitch output is not offset.
                if (_file.OctaveShift != 0) Approx("octave shift of the patch is not applied");
                // The note is added only when output 3 is in use, because only then does its
                // copying of output 2 matter.
                if (OutputUsed(3))
                    Approx("release velocity follows the note-on velocity");
                break;
            }
            case 148:
            {
                // Type 148 takes output 1 of the same NoteIn node, with no filtering by note or
                // channel.
                Out(0, NoteIn(), 1, 1, Domain.Norm);
                Approx("reacts to any note, not only the chosen note and channel");
                break;
            }

            // --- FX buses and audio in -----------------------------------------

            case 4:
            {
                // When P(1, 1) is 0 the case ends with no node or wiring at all.
                if (P(1, 1) == 0) break;
                // own is 0.5 raised to P(2, 0): 0 gives 1, 1 gives 0.5, 2 gives 0.25, so each step
                // halves the level. The same form appears in cases 127, 170 and several mixers.
                double own = System.Math.Pow(0.5, P(2, 0));
                int e = P(0, 0);
                // Values 2 and 3 route to FxBus(0) or FxBus(1) only when m.Fx is false; on a
                // module with Fx set they fall through to Output().
                if (e is 2 or 3 && !m.Fx) { In(0, Bus(FxBus(e - 2), false), 0, own); In(1, Bus(FxBus(e - 2), true), 0, own); break; }
                // Values 4 and 5 select "bus0" and "bus1"; the first input goes to Bus with false
                // and the second with true.
                if (e is 4 or 5) { In(0, Bus($"bus{e - 4}", false), 0, own); In(1, Bus($"bus{e - 4}", true), 0, own); break; }
                // Every other destination value, including 2 or 3 on an Fx module, lands on
                // Output() channels 0 and 1.
                In(0, Output(), 0, own);
                In(1, Output(), 1, own);
                break;
            }
            case 127:
            {
                if (P(1, 1) == 0) break;
                double own = System.Math.Pow(0.5, P(2, 0));
                // Values of 2 and above name "bus" plus the value minus 2 (3 gives "bus1"); 0 and
                // 1 go through FxBus.
                string bus = P(0, 0) >= 2 ? $"bus{P(0, 0) - 2}" : FxBus(P(0, 0));
                Out(0, Bus(bus, false), 0, own);
                Out(1, Bus(bus, true), 0, own);
                break;
            }
            case 170:
            {
                if (P(1, 1) == 0) break;
                double own = System.Math.Pow(0.5, P(2, 0));
                // The bus branch matches case 127; only values below 2 read the audio input.
                if (P(0, 0) >= 2)
                {
                    Out(0, Bus($"bus{P(0, 0) - 2}", false), 0, own);
                    Out(1, Bus($"bus{P(0, 0) - 2}", true), 0, own);
                    break;
                }
                // The area is copied before the lambda so the factory and the Shared key use the
                // same value.
                int area = _current.Area;
                int audio = Shared(area, "audioin", () =>
                {
                    // The node's channel is 0 for area 1 and 1 for any other area.
                    int n = Add(ListeningLabel("audio in", area),
                        ("channel", area == 1 ? 0 : 1));
                    return n;
                });
                Out(0, audio, 0, own);
                Out(1, audio, 1, own);
                break;
            }

            // --- Oscillators ----------------------------------------------------

            case 7:
            case 163:
            {
                bool shaped = m.Type == 163;
                // Pick swaps parameter indices between the two types: type 163 reads the wave from
                // 8, the width from 6 and the tune value from 10, while type 7 reads 10, 7 and 6.
                int Pick(int whenShaped, int otherwise) => shaped ? whenShaped : otherwise;
                // The width knob is divided by 127, so the fallback 64 gives about 0.504.
                int osc = G2Osc(P(Pick(8, 10), 0), P(Pick(6, 7), 64) / 127d, P(9, 1) == 0, P(1, 64));
                G2Pitch(osc, 0, P(0, 64), P(2, 0) == 1, P(Pick(10, 6), 0), new[] { 0 }, new[] { (1, 3) }, "tune");
                In(2, osc, 4, 1);
                In(3, osc, 1, TypeII(P(5, 0)));
                // Input 4 is scaled by 0.98 times TypeI of its amount knob.
                In(4, osc, 2, .98 * TypeI(P(Pick(7, 8), 0)));
                Out(0, osc, 0, 1);
                if (shaped) Approx("wave shaping as pulse width");
                break;
            }
            case 9:
            {
                // Type 9 reads its wave through Mode and passes a fixed width of 0.5.
                int osc = G2Osc(Mode(0, 0), .5, P(5, 1) == 0, P(1, 64));
                G2Pitch(osc, 0, P(0, 64), P(2, 0) == 1, P(3, 0), new[] { 3 }, new[] { (2, 4) }, "tune");
                In(0, osc, 1, TypeII(P(7, 0)));
                In(1, osc, 4, 1);
                Out(0, osc, 0, 1);
                break;
            }
            case 96:
            case 97:
            {
                // Type 96 takes the wave from Mode(0, 0) and type 97 from P(4, 0); the flag for
                // the third G2Osc argument comes from index 4 or 5 respectively.
                int mode = m.Type == 96 ? Mode(0, 0) : P(4, 0);
                int osc = G2Osc(mode, .5, P(m.Type == 96 ? 4 : 5, 1) == 0, P(1, 64));
                G2Pitch(osc, 0, P(0, 64), P(2, 0) == 1, P(3, 0), new[] { 0 }, Array.Empty<(int, int)>(), "tune");
                Out(0, osc, 0, 1);
                break;
            }
            case 183:
            {
                // Mode 0 builds a dedicated fmop node; every other mode falls through to a plain
                // G2Osc and notes that phase modulation becomes frequency modulation.
                if (Mode(0, 0) == 0)
                {
                    // The operator level is 1 whenever P(5, 1) is nonzero and 0 otherwise.
                    int op = Add("fmop", ("ratio", 1), ("fine", Cents(P(1, 64))), ("level", P(5, 1) != 0 ? 1 : 0));
                    G2Pitch(op, 0, P(0, 64), P(2, 0) == 1, P(3, 0), new[] { 0 }, Array.Empty<(int, int)>(), null);
                    // The modulation depth is twice the TypeII amount used for the same input in
                    // the G2Osc branch.
                    In(2, op, 1, 2 * TypeII(P(6, 0)));
                    Out(0, op, 0, 1);
                    // Sync is only noted, and only when connector 1 is actually wired.
                    if (Connected(1)) Approx("sync ignored");
                    break;
                }
                int osc = G2Osc(Mode(0, 0), .5, P(5, 1) == 0, P(1, 64));
                G2Pitch(osc, 0, P(0, 64), P(2, 0) == 1, P(3, 0), new[] { 0 }, Array.Empty<(int, int)>(), "tune");
                In(1, osc, 4, 1);
                In(2, osc, 1, TypeII(P(6, 0)));
                Out(0, osc, 0, 1);
                Approx("phase modulation as frequency modulation");
                break;
            }

            // --- Voice economy nodes --------------------------------------------

            case 164:
            {
                // One pitch node drives the square, saw and sub oscillators through their input 0,
                // so all three share tuning.
                int pitch = G2PitchNode(P(0, 64), P(1, 64), P(2, 0) == 1, P(3, 0), new[] { 0 }, Array.Empty<(int, int)>());
                // The mixer levels are P(7..9) divided by 127, and the fourth slot is fixed at 0.
                int mix = Add("mixer", ("level1", P(7, 0) / 127d), ("level2", P(8, 0) / 127d), ("level3", P(9, 0) / 127d), ("level4", 0));
                int sq = Add("osc", ("wave", 3), ("pw", .5), ("level", 1));
                int sw = Add("osc", ("wave", 2), ("level", 1));
                int sub = Add("subosc", ("octave", 1), ("wave", 0), ("level", 1));
                foreach (int node in new[] { sq, sw, sub })
                    Cable(pitch, 0, node, 0);
                // Module input 2 reaches node input 4 of the square and the saw only, not the sub
                // oscillator.
                In(2, sq, 4, 1);
                In(2, sw, 4, 1);
                Cable(sq, 0, mix, 0);
                Cable(sw, 0, mix, 1);
                Cable(sub, 0, mix, 2);
                // The mix reaches output 0 only when P(10, 1) is 1; otherwise the nodes are built
                // but left unconnected to the output.
                if (P(10, 1) == 1) Out(0, mix, 0, 1);
                Approx("square, saw and sub levels; pulse width fixed at 50 %");
                break;
            }
            case 27:
            {
                int pitch = G2PitchNode(P(0, 64), P(1, 64), P(2, 0) == 1, P(4, 0), new[] { 0 }, new[] { (1, 3) });
                // Type 27 exposes only the pitch node, marked as pitch.
                Out(0, pitch, 0, 1, Domain.Pitch);
                break;
            }
            case 29:
            {
                int noise = Add("metalnoise", ("freq", NoteHz(P(0, 64))), ("detune", P(1, 0) / 127d), ("level", 1));
                // Input 0 is scaled by 64; input 1 is scaled by P(4, 0)/127.
                In(0, noise, 0, 64);
                In(1, noise, 1, P(4, 0) / 127d);
                Out(0, noise, 0, 1);
                // The linked laws repeat the ones used for the initial freq and detune, so the two
                // must be changed together; the same holds for every LinkParam below.
                LinkParam(0, noise, "freq", v => NoteHz(v));
                LinkParam(1, noise, "detune", v => v / 127d);
                break;
            }
            case 31:
            {
                int noise = Add("noise", ("color", 0), ("level", 1));
                // At P(0, 0) = 0 the raw noise goes straight out and no filter is added.
                if (P(0, 0) == 0) { Out(0, noise, 0, 1); break; }
                // The value is flipped with 127 minus it before Exp, so a larger knob value gives
                // Exp a smaller argument.
                int lp = Add("onepole", ("cutoff", Exp(127 - P(0, 0), 200, 20000)));
                Cable(noise, 0, lp, 0);
                Out(0, lp, 0, 1);
                LinkParam(0, lp, "cutoff", v => Exp(127 - v, 200, 20000));
                break;
            }
            case 58:
            {
                // Decay times are clamped to 5 ms to 5 s, the bend decay to 2 ms to 1 s, the noise
                // mode to 0..2, and the sweep and bend amounts scale 0..127 onto 0..60.
                int d = Add("drumsynth",
                    ("tune", Exp(P(0, 64), 20, 784)),
                    ("ratio", Exp(P(1, 0), 1, 6.26)),
                    ("decay1", Math.Clamp(G2Time(P(2, 0)), .005, 5)),
                    ("decay2", Math.Clamp(G2Time(P(3, 0)), .005, 5)),
                    ("level1", P(4, 0) / 127d),
                    ("level2", P(5, 0) / 127d),
                    ("noisefreq", G2FilterHz(P(6, 90))),
                    ("noiseres", P(7, 0) / 127d),
                    ("noisesweep", P(8, 0) / 127d * 60),
                    ("noisedecay", Math.Clamp(G2Time(P(9, 0)), .005, 5)),
                    ("noisemode", Math.Clamp(P(10, 0), 0, 2)),
                    ("bend", P(11, 0) / 127d * 60),
                    ("benddecay", Math.Clamp(G2Time(P(12, 0)), .002, 1)),
                    ("click", P(13, 0) / 127d),
                    ("noise", P(14, 0) / 127d),
                    ("level", 1));
                // Input 2 is scaled by 64, while inputs 0 and 1 pass at 1.
                In(0, d, 0, 1); In(1, d, 1, 1); In(2, d, 2, 64);
                Out(0, d, 0, 1);
                // Only knobs 0 and 2 are linked; the other drum parameters keep their initial
                // values.
                LinkParam(0, d, "tune", v => Exp(v, 20, 784));
                LinkParam(2, d, "decay1", v => Math.Clamp(G2Time(v), .005, 5));
                break;
            }

            // --- Envelopes ------------------------------------------------------

            case 20:
            {
                // Each pair is a target level and a time value matching the l and t links below:
                // level 1 after P(1), level P(3, 127)/127 after P(2), then 0 after P(4).
                int env = G2Env(P(0, 0), 2, new[] { (1d, P(1, 0)), (P(3, 127) / 127d, P(2, 0)), (0d, P(4, 0)) });
                EnvPorts(env, 1, 0, 2, 0, 1, P(6, 0));
                LinkTime(1, env, "t1");
                LinkTime(2, env, "t2");
                LinkParam(3, env, "l2", v => v / 127d);
                LinkTime(4, env, "t3");
                break;
            }
            case 119:
            {
                // Four segments: level 1, then levels from P(4) and P(6), then 0, with times from
                // P(2), P(3), P(5) and P(7).
                int env = G2Env(P(0, 0), 3, new[] { (1d, P(2, 0)), (P(4, 0) / 127d, P(3, 0)), (P(6, 0) / 127d, P(5, 0)), (0d, P(7, 0)) });
                EnvPorts(env, 0, 2, 1, 0, 1, P(10, 0));
                LinkTime(2, env, "t1");
                LinkTime(3, env, "t2");
                LinkTime(5, env, "t3");
                LinkTime(7, env, "t4");
                break;
            }
            case 46:
            {
                // The first two segments both hold level 1, so there is no separate sustain level
                // to link.
                int env = G2Env(P(0, 0), 0, new[] { (1d, P(1, 0)), (1d, P(2, 0)), (0d, P(4, 0)) });
                EnvPorts(env, 0, 2, 1, 0, 1, P(6, 0));
                LinkTime(1, env, "t1");
                LinkTime(2, env, "t2");
                LinkTime(4, env, "t3");
                break;
            }
            case 169:
            {
                // The first G2Env argument is fixed at 0 rather than read from a knob.
                int env = G2Env(0, 0, new[] { (1d, P(0, 0)), (1d, P(1, 0)), (0d, P(2, 0)) });
                EnvPorts(env, 0, 4, 5, 0, 1, P(7, 0));
                LinkTime(0, env, "t1");
                LinkTime(2, env, "t3");
                // Time modulation is noted only when one of connectors 1 to 3 is wired.
                if (Connected(1) || Connected(2) || Connected(3))
                    Approx("time modulation ignored");
                break;
            }
            case 84:
            {
                bool accelOn = P(4, 0) == 1;
                // The second G2Env argument is 1 when P(4, 0) is 1 and 0 otherwise.
                int env = G2Env(P(0, 0), accelOn ? 1 : 0, new[] { (1d, P(1, 0)), (0d, P(3, 0)) });
                EnvPorts(env, 0, 1, 2, 0, 1, P(6, 0));
                LinkTime(1, env, "t1");
                LinkTime(3, env, "t2");
                // P(2, 0) has no mapping, so any value above 0 is noted.
                if (P(2, 0) > 0) Approx("the middle time knob is ignored");
                break;
            }
            case 55:
            {
                int env = G2Env(0, 0, new[] { (1d, -1), (0d, P(0, 0)) });
                EnvPorts(env, 0, 2, 1, 0, 1, P(1, 0));
                LinkTime(0, env, "t2");
                break;
            }
            case 52:
            {
                // The second argument is P(8, 0) clamped to 0..3; levels come from P(0..3)/127 and
                // times from P(4..7).
                int env = G2Env(P(9, 0), Math.Clamp(P(8, 0), 0, 3),
                    new[] { (P(0, 0) / 127d, P(4, 0)), (P(1, 0) / 127d, P(5, 0)), (P(2, 0) / 127d, P(6, 0)), (P(3, 0) / 127d, P(7, 0)) });
                EnvPorts(env, 0, 1, 2, 0, 1, P(12, 0));
                for (int i = 0; i < 4; i++)
                {
                    // The interpolated names are built at each pass, so knob i links to l(i+1) and
                    // knob 4+i to t(i+1).
                    LinkParam(i, env, $"l{i + 1}", v => v / 127d);
                    LinkTime(4 + i, env, $"t{i + 1}");
                }
                break;
            }

            // --- Audio dynamics -------------------------------------------------

            case 71:
            {
                // Attack and release come from Exp over the knob with their own ranges; gain is
                // fixed at 1.
                int env = Add("envfollow",
                    ("attack", Exp(P(0, 0), .0005, .767)),
                    ("release", Exp(P(1, 0), .04, 3.26)),
                    ("gain", 1));
                In(0, env, 0, 1);
                Out(0, env, 0, 1);
                break;
            }

            // --- Filters --------------------------------------------------------

            case 51:
            {
                // When P(6, 1) is 0, Alias(0, 0, 1) stands in for the filter and no node is made.
                if (P(6, 1) == 0) { Alias(0, 0, 1); break; }
                int hold = P(8, 0);
                bool track = P(5, 0) == 1;
                // kbt is a quarter of the knob: 4 gives 1.0 and 2 gives 0.5.
                double kbt = P(2, 0) / 4d;
                double res = P(4, 0) / 127d;
                // hold is remapped 1 to 2, 2 to 1, 3 to 3, anything else to 0; case 54 uses the
                // same table.
                int childMode = hold switch { 1 => 2, 2 => 1, 3 => 3, _ => 0 };
                // Only tracking with hold 0 gives a ladder; tracking with another hold gives two
                // resonators in series; no tracking gives one resonator.
                if (track && hold == 0)
                {
                    int f = Add("ladder",
                        ("cutoff", G2FilterHz(P(0, 64))),
                        ("res", res),
                        ("drive", 0));
                    G2FilterInputs(f, kbt, (1, 1), (3, 7));
                    In(4, f, 2, P(9, 0) / 127d);
                    In(0, f, 0, 1);
                    Out(0, f, 0, 1);
                    LinkParam(0, f, "cutoff", G2FilterHz);
                    LinkParam(4, f, "res", v => v / 127d);
                    break;
                }
                if (track)
                {
                    // The first resonator in the chain uses a fixed resonance of 0.3; only the
                    // second takes the knob value.
                    int first = G2HoldResonator(childMode, kbt, .3);
                    int second = G2HoldResonator(childMode, kbt, res);
                    In(0, first, 0, 1);
                    Cable(first, 0, second, 0);
                    Out(0, second, 0, 1);
                    break;
                }
                int single = G2HoldResonator(childMode, kbt, res);
                In(0, single, 0, 1);
                Out(0, single, 0, 1);
                break;
            }
            case 92:
            {
                if (P(5, 1) == 0) { Alias(0, 0, 1); break; }
                double hz = G2FilterHz(P(0, 64));
                // P(4, 0) = 2 selects a ladder; any other value uses the generic filter of type 0.
                int f = P(4, 0) == 2
                    ? Add("ladder", ("cutoff", hz), ("res", P(3, 0) / 127d), ("drive", 0))
                    : Add("filter", ("type", 0), ("cutoff", hz), ("res", P(3, 0) / 127d));
                G2FilterInputs(f, P(2, 0) / 4d, (1, 1));
                In(0, f, 0, 1);
                // For P(4, 0) = 1 a onepole at the same cutoff follows the filter and gets the
                // same G2FilterInputs wiring.
                if (P(4, 0) == 1)
                {
                    int lp = Add("onepole", ("cutoff", hz));
                    Cable(f, 0, lp, 0);
                    G2FilterInputs(lp, P(2, 0) / 4d, (1, 1));
                    Out(0, lp, 0, 1);
                }
                else
                    Out(0, f, 0, 1);
                LinkParam(0, f, "cutoff", G2FilterHz);
                break;
            }
            case 87:
            case 134:
            {
                if (P(3, 1) == 0) { Alias(0, 0, 1); break; }
                // Mode is clamped to 0..5 and the slope is 6 × (mode + 1): 6, 12, up to 36. Type
                // 134 passes true as the first SlopeFilter argument.
                int mode = System.Math.Clamp(Mode(0, 1), 0, 5);
                SlopeFilter(m.Type == 134, 6 * (mode + 1), P(0, 64), P(2, 0) / 4d, (1, 1), 0, 0);
                break;
            }
            case 49:
            {
                // When off, all three outputs alias input 0.
                if (P(6, 1) == 0) { Alias(0, 0, 1); Alias(1, 0, 1); Alias(2, 0, 1); break; }
                // Output 0 uses filter type 0, output 1 type 2, output 2 type 1.
                int[] types = { 0, 2, 1 };
                for (int i = 0; i < 3; i++)
                {
                    // A filter node is added only for outputs in use, so an unused output costs
                    // nothing.
                    if (!OutputUsed(i)) continue;
                    int f = Add("filter",
                        ("type", types[i]),
                        ("cutoff", G2FilterHz(P(0, 64))),
                        ("res", P(3, 0) / 127d));
                    G2FilterInputs(f, P(2, 0) / 4d, (1, 1));
                    In(0, f, 0, 1);
                    Out(i, f, 0, 1);
                    LinkParam(0, f, "cutoff", G2FilterHz);
                }
                break;
            }
            case 54:
            {
                int mode = P(2, 0);
                // Same remap as the hold table in case 51: mode 1 gives type 2 and mode 2 gives
                // type 1.
                int t = mode switch { 1 => 2, 2 => 1, 3 => 3, _ => 0 };
                int f = Add("filter",
                    ("type", t),
                    ("cutoff", G2FilterHz(P(0, 64))),
                    ("res", P(1, 0) / 127d));
                In(0, f, 0, 1);
                Out(0, f, 0, 1);
                LinkParam(0, f, "cutoff", G2FilterHz);
                break;
            }
            case 162:
            {
                // The frequency is clamped to 20..5000 Hz, and feedback is Bipolar of the knob
                // scaled by 0.98.
                int comb = Add("comb",
                    ("freq", Math.Clamp(NoteHz(P(0, 64)), 20, 5000)),
                    ("feedback", Bipolar(P(3, 64)) * .98),
                    ("damping", .1),
                    ("track", 0));
                In(0, comb, 0, 1);
                // Input 1 is scaled by 64 times TypeII of P(1, 0).
                In(1, comb, 1, 64d * TypeII(P(1, 0)));
                Out(0, comb, 0, 1);
                Approx("feedback filter and key tracking approximated");
                break;
            }
            case 103:
            {
                // When off, Alias keeps the same input gain that the active path applies at input
                // 0.
                if (P(3, 1) == 0) { Alias(0, 0, TypeI(P(4, 127))); break; }
                double hz = Exp(P(2, 64), 2, .02);
                // Converts the bandwidth hz, in octaves, to Q: 1 octave gives about 1.414 and 2
                // octaves about 0.667.
                double q = 1 / (2 * Math.Sinh(Math.Log(2) / 2 * hz));
                int b = Add("bell",
                    ("freq", Exp(P(0, 60), 20, 16000)),
                    ("gain", GainDb(P(1, 64))),
                    ("q", q));
                In(0, b, 0, TypeI(P(4, 127)));
                Out(0, b, 0, 1);
                // The linked frequency law casts the value to int and rounds the Exp result.
                LinkParam(0, b, "freq", v => Math.Round(Exp((int)v, 20, 16000)));
                LinkParam(1, b, "gain", GainDb);
                break;
            }
            case 33:
            {
                if (P(5, 1) == 0) { Alias(0, 0, 1); break; }
                // The eq3 node carries only low and high, its mid gain fixed at 0; the mid band is
                // a separate bell cabled after it.
                int eq = Add("eq3", ("low", GainDb(P(0, 64))), ("mid", 0), ("high", GainDb(P(2, 64))),
                    ("lowfreq", 120), ("highfreq", 8000));
                int mid = Add("bell", ("freq", Exp(P(3, 64), 20, 16000)),
                    ("gain", GainDb(P(1, 64))), ("q", .7));
                In(0, eq, 0, TypeI(P(4, 127)));
                Cable(eq, 0, mid, 0);
                Out(0, mid, 0, 1);
                LinkParam(0, eq, "low", GainDb);
                LinkParam(2, eq, "high", GainDb);
                // Knob 1 controls the bell's gain, not the eq3 mid.
                LinkParam(1, mid, "gain", GainDb);
                Approx("shelf frequencies fixed at 120 Hz and 8 kHz");
                break;
            }

            // --- LFO, clocks and sequencers -------------------------------------

            case 26:
            case 190:
            {
                // Type 190 shifts every parameter index up by two and adds a rate input.
                bool rate = m.Type == 190;
                // When the active flag is 0 the LFO maps to nothing.
                if (P(rate ? 7 : 5, 1) == 0) break;
                int range = P(rate ? 2 : 1, 1);
                int knobV = P(0, 64);
                // Range 3 and above derive the rate from the patch tempo: at 120 BPM a knob of 64
                // gives 2 Hz and 76 gives 4 Hz.
                double hz = range >= 3
                    ? Tempo / 60d * Math.Pow(2, (knobV - 64) / 12d)
                    : LfoHz(knobV, range);
                if (range >= 3) Approx("tempo-synced rate is a free LFO at the patch tempo");
                var (wave, size) = LfoWave(P(rate ? 9 : 7, 0));
                int lfo = Add("lfo", ("rate", hz), ("wave", wave), ("retrig", 0), ("unipolar", 0));
                // Rate input 1 is scaled by 64 × TypeII / 12.
                if (rate) In(1, lfo, 0, 64d * TypeII(P(1, 0)) / 12);
                OutLevel(0, lfo, 0, 0, P(rate ? 8 : 6, 4), size);
                // The knob is linked only for free ranges; the tempo-based rate has no LfoHz law
                // to follow.
                if (range < 3) LinkParam(0, lfo, "rate", v => LfoHz(v, range));
                if (hz > 40) Approx("rates above 40 Hz are limited");
                if (rate && Connected(2)) Approx("reset and clock input ignored");
                break;
            }
            case 68:
            {
                if (P(1, 1) == 0) break;
                bool sync = P(2, 0) == 1;
                double bpm = G2Bpm(P(0, 64));
                // The division is picked from the table by P(3, 2) clamped to 0..5; the fallback 2
                // gives 4.
                int div = new[] { 1, 2, 4, 8, 16, 32 }[System.Math.Clamp(P(3, 2), 0, 5)];
                if (OutputUsed(1))
                {
                    // Free running, output 1 ticks at four per beat: 120 BPM gives 8 Hz.
                    int clk = sync
                        ? Add("clock", ("sync", 1), ("division", 4), ("width", .5))
                        : Add("clock", ("rate", bpm / 60 * 4), ("width", .5));
                    Out(1, clk, 0, 1);
                }
                if (OutputUsed(2))
                {
                    // Synced, the division code is 2 for div 1, 1 for div 2 and 0 for anything
                    // larger; free running, the rate is bpm/60/div with a floor of 0.1 Hz, so 120
                    // BPM at div 4 gives 0.5 Hz.
                    int clk2 = sync
                        ? Add("clock", ("sync", 1), ("division", div == 1 ? 2 : div == 2 ? 1 : 0), ("width", .05))
                        : Add("clock", ("rate", Math.Max(.1, bpm / 60 / div)), ("width", .05));
                    // For div 8, 16 or 32 a divider by div/4, namely 2, 4 or 8, follows the synced
                    // clock.
                    if (sync && div > 4)
                    {
                        int div2 = Add("divider", ("divide", div / 4));
                        Cable(clk2, 0, div2, 0);
                        Out(2, div2, 0, 1);
                    }
                    else
                        Out(2, clk2, 0, 1);
                }
                // The fast clock is built only when output 0 is used and some consumer of
                // connector 0 is not a type 69 module; when all consumers are type 69, All returns
                // true and no node is made.
                if (OutputUsed(0) && !_sourceOf
                        .Where(p => p.Value.Area == _current.Area && p.Value.Module == _current.Index && p.Value.Connector == 0)
                        .All(p => Module(p.Key.Area, p.Key.Module) is { Type: 69 }))
                {
                    // The rate is 24 ticks per beat capped at 50 Hz: 120 BPM gives 48 Hz, while
                    // 130 BPM would give 52 and is held at 50.
                    int fast = Add("clock", ("rate", Math.Min(50, bpm / 60 * 24)), ("width", .5));
                    Out(0, fast, 0, 1);
                    Approx("the 1/96 clock runs at most 50 Hz unless divided");
                }
                if (sync)
                    _notes.Add($"Clocks follow the song tempo (the patch was set to {(_file.Tempo > 0 ? _file.Tempo : bpm):0} BPM).");
                if (P(4, 0) > 0) Approx("swing ignored");
                break;
            }
            case 69:
            {
                // The knob counts from 0, so a value of 3 divides by 4.
                int divide = P(0, 0) + 1;
                // The fast path applies only when input 0's source is a type 68 module whose third
                // stored parameter is 1, the same value that case reads as its sync flag.
                if (_sourceOf.TryGetValue(Here(0), out var src)
                    && Module(src.Area, src.Module) is { Type: 68 } clock && clock.Params.Count > 2 && clock.Params[2] == 1)
                {
                    // Connector 0 of the clock divides by the count itself, connector 1 by six
                    // times it, and any other connector gives -1, which skips the fast path.
                    int clockDiv = src.Connector == 0 ? divide : src.Connector == 1 ? divide * 6 : -1;
                    // If SyncedClock returns no int, the ordinary divider below is built.
                    if (clockDiv > 0 && SyncedClock(clockDiv) is int synced)
                    {
                        Out(0, synced, 0, 1);
                        break;
                    }
                }
                // The division is clamped to 1..32, and anything larger is noted.
                int divider = Add("divider", ("divide", (double)System.Math.Clamp(divide, 1, 32)));
                In(0, divider, 0, 1);
                In(1, divider, 1, 1);
                Out(0, divider, 0, 1);
                if (divide > 32) Approx("division above 32");
                break;
            }
            case 144:
            {
                for (int o = 0; o < 2; o++)
                    if (OutputUsed(o + 1))
                        Out(o + 1, StepGates(o * 16, P(34 + o, 0) == 1), 0, 1);
                break;
            }
            case 121:
            {
                if (OutputUsed(1))
                {
                    // Each step is an offset from 64: 64 gives 0 and 76 gives +12.
                    double[] notes = Enumerable.Range(0, 16).Select(i => P(i, 64) - 64d).ToArray();
                    if (notes.Any(v => v is < -24 or > 24))
                        Approx("notes beyond ±24 semitones are limited");
                    // The length is P(33, 15) + 1, so the fallback gives 16 steps; the output is
                    // scaled by 1/64.
                    Out(1, Sequencer(notes, P(33, 15) + 1), 0, 1d / 64);
                }
                if (OutputUsed(2)) Out(2, StepGates(16, false), 0, 1);
                break;
            }
            case 146:
            {
                if (OutputUsed(1))
                    Out(1, Sequencer(Enumerable.Range(0, 16).Select(i => (double)P(i, 0)).ToArray(), P(33, 15) + 1), 0, 1d / 24);
                if (OutputUsed(2)) Out(2, StepGates(16, false), 0, 1);
                break;
            }
            case 204:
            {
                int noise = Add("noise", ("level", 1));
                // Noise feeds the sample-and-hold input 0 while the module's input 0 drives its
                // input 1.
                int sh = Add("sh");
                Cable(noise, 0, sh, 0);
                In(0, sh, 1, 1);
                OutLevel(0, sh, 0, 0, P(4, 4), P(0, 127) / 127d);
                break;
            }
            case 208:
            {
                // The seed combines two knobs as first × 128 + second, so equal knob settings
                // reproduce the same steps on the same runtime.
                var random = new Random(P(0, 64) * 128 + P(1, 64));
                // Next(25) gives steps from 0 to 24 inclusive.
                double[] steps = Enumerable.Range(0, 16).Select(_ => (double)random.Next(25)).ToArray();
                int seq = Sequencer(steps, 16);
                OutLevel(0, seq, 0, 0, P(6, 4), 1d / 24);
                Approx("own random patterns, not the G2 ones");
                break;
            }

            // --- Mixing ---------------------------------------------------------

            case 19:
            {
                // Four inputs with TypeI levels from P(0..3) and a fixed final gain of 1.
                G2Mixer(new[] { 0, 1, 2, 3 }, Enumerable.Range(0, 4).Select(i => TypeI(P(i, 100))).ToArray(), 4, 1);
                break;
            }
            case 123:
            {
                G2Mixer(new[] { 0, 1, 2, 3 }, Enumerable.Range(0, 4).Select(i => TypeI(P(i, 100))).ToArray(), 4, System.Math.Pow(0.5, P(9, 0)));
                break;
            }
            case 116:
            {
                // Eight inputs at unity level, with the final gain halved for each step of P(0,
                // 0).
                G2Mixer(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, Enumerable.Repeat(1d, 8).ToArray(), 8, System.Math.Pow(0.5, P(0, 0)));
                break;
            }
            case 194:
            {
                // Each channel's level drops to 0 unless its on-flag, P(1) or P(3), is 1.
                G2Mixer(new[] { 0, 1 }, new[] { P(1, 1) == 1 ? TypeI(P(0, 100)) : 0d, P(3, 1) == 1 ? TypeI(P(2, 100)) : 0d }, 2, System.Math.Pow(0.5, P(4, 0)));
                break;
            }
            case 66:
            {
                G2Mixer(new[] { 0, 1 }, new[]
                {
                    (P(0, 0) == 1 ? -1 : 1) * MixLevel(P(1, 100), P(4, 0)),
                    (P(2, 0) == 1 ? -1 : 1) * MixLevel(P(3, 100), P(4, 0))
                }, 2, 1);
                break;
            }
            case 185:
            {
                // Both channels get the same level, which is 0 unless P(1, 1) is 1.
                double level = P(1, 1) == 1 ? TypeI(P(0, 100)) : 0;
                Alias(0, 0, level);
                Alias(1, 1, level);
                break;
            }
            case 48:
            {
                // The send level multiplies into every channel's input gain.
                double send = TypeI(P(12, 127));
                // A pan node is added only for connected channels, and every one of them feeds
                // outputs 0 and 1.
                for (int ch = 0; ch < 6; ch++)
                    if (Connected(ch))
                    {
                        int pan = Add("pan", ("pan", Bipolar(P(6 + ch, 64))));
                        In(ch, pan, 0, TypeI(P(ch, 100)) * send);
                        Out(0, pan, 0, 1);
                        Out(1, pan, 1, 1);
                        LinkParam(6 + ch, pan, "pan", Bipolar);
                    }
                break;
            }
            case 47:
            {
                int pan = Add("pan", ("pan", Bipolar(P(1, 64))));
                In(0, pan, 0, 1);
                // Only input 1 is scaled, by TypeI of P(0, 127).
                In(1, pan, 1, TypeI(P(0, 127)));
                Out(0, pan, 0, 1);
                Out(1, pan, 1, 1);
                LinkParam(1, pan, "pan", Bipolar);
                break;
            }
            case 18:
            {
                // The mix is the knob over 127, so the fallback 64 gives about 0.504.
                int env = Add("crossfade", ("mix", P(1, 64) / 127d));
                In(0, env, 0, 1);
                In(1, env, 1, 1);
                // The control input is scaled by half of TypeI of P(0, 127).
                In(2, env, 2, .5d * TypeI(P(0, 127)));
                Out(0, env, 0, 1);
                LinkParam(1, env, "mix", v => v / 127d);
                break;
            }

            // --- CV control -----------------------------------------------------

            case 43:
            {
                // The knob reads unipolar, 0..1, when P(1, 1) is 1 and bipolar otherwise; the same
                // law sets the start value and the link.
                Func<int, double> law = P(1, 1) == 1 ? v => v / 127d : v => Bipolar(v);
                int k = Add("knob", ("value", law(P(0, 0))));
                Out(0, k, 0, 1);
                LinkParam(0, k, "value", law);
                break;
            }
            case 81:
            {
                // The law maps 0..127 onto -1..1, or -2..2 when P(1, 0) is 1; 127 gives 1 or 2.
                Func<int, double> law = P(1, 0) != 1
                    ? (Func<int, double>)(v => v / 127d * 2 - 1)
                    : (v => v / 127d * 4 - 2);
                int s = Add("scale", ("scale", law(P(0, 64))), ("offset", 0));
                In(0, s, 0, 1);
                Out(0, s, 0, 1);
                LinkParam(0, s, "scale", law);
                break;
            }
            case 157:
            {
                // LevelMap returns a scale and offset pair that the node uses as is.
                var map = LevelMap(P(1, 0), P(0, 4));
                int s = Add("scale", ("scale", map.Item1), ("offset", map.Item2));
                In(0, s, 0, 1);
                Out(0, s, 0, 1);
                break;
            }
            case 117:
            {
                // s is P(1, 0)/64 clamped to 0..1, so any value from 64 upward gives 1.
                double s = System.Math.Clamp(P(1, 0) / 64d, 0, 1);
                int v = Add("vca", ("gain", 1));
                In(0, v, 0, 1);
                // scaleV and offsetV shift the control range: s = 0 gives 1 and 0, s = 1 gives 0.5
                // and 0.5.
                double scaleV = 1 - s / 2, offsetV = s / 2;
                if (Connected(2))
                {
                    // With input 2 wired, the gain is built as a chain: trim computes 1 − offsetV
                    // − scaleV × input 1, the math node combines it with input 2 scaled by
                    // P(0)/127, and a final scale of −1 with offset 1 inverts the result.
                    int trim = Add("scale", ("scale", -scaleV), ("offset", 1 - offsetV));
                    In(1, trim, 0, 1);
                    int rect = Add("math", ("op", 1));
                    In(2, rect, 0, P(0, 0) / 127d);
                    Cable(trim, 0, rect, 1);
                    int gain = Add("scale", ("scale", -1), ("offset", 1));
                    Cable(rect, 0, gain, 0);
                    Cable(gain, 0, v, 1);
                }
                else
                {
                    // Without input 2, the gain is a fixed line: q = 1 and s = 0 give scale 1 and
                    // offset 0, passing input 1 straight through, while q = 0 gives a constant 1.
                    double q = P(0, 0) / 127d;
                    int gain = Add("scale", ("scale", q * scaleV), ("offset", 1 - q + q * offsetV));
                    In(1, gain, 0, 1);
                    Cable(gain, 0, v, 1);
                }
                Out(0, v, 0, 1);
                break;
            }

            // --- Audio effects --------------------------------------------------

            case 38:
            {
                // The length is capped at 5, and the module's output comes from node output 1.
                int p = Add("pulse", ("length", System.Math.Min(5, Exp(P(0, 0), .001, 18))));
                In(0, p, 0, 1);
                Out(0, p, 1, 1);
                break;
            }
            case 42:
            case 172:
            {
                double[] ranges = { 5, 25, 100, 500, 1000, 2000, 2700 };
                // The range is picked by Mode clamped to 0..6: index 2 with the knob at 127 gives
                // 100 ms.
                double ms = P(0, 0) / 127d * ranges[System.Math.Clamp(Mode(0, 2), 0, 6)];
                // Below 0.1 ms the delay is replaced by Alias; above 1000 ms it is clamped and
                // noted.
                if (ms < .1) { Alias(0, 0, 1); break; }
                int d = Add("delay", ("time", System.Math.Clamp(ms, .1, 1000)), ("feedback", 0), ("mix", 1));
                In(0, d, 0, 1);
                Out(0, d, 0, 1);
                if (ms > 1000) Approx("delays above 1 s are limited");
                break;
            }
            case 28:
            {
                if (P(2, 1) == 0) { Alias(0, 0, 1); break; }
                // The drive knob maps 0..127 onto 0..30; case 62 uses 0..36.
                int sat = Add("drive", ("drive", P(0, 0) / 127d * 30), ("mix", 1));
                In(0, sat, 0, 1);
                Out(0, sat, 0, 1);
                LinkParam(0, sat, "drive", v => v / 127d * 30);
                if (P(3, 0) > 0) Approx("one saturation curve");
                break;
            }
            case 62:
            {
                if (P(2, 1) == 0) { Alias(0, 0, 1); break; }
                int dist = Add("drive", ("drive", P(1, 0) / 127d * 36), ("mix", 1));
                In(0, dist, 0, 1);
                Out(0, dist, 0, 1);
                LinkParam(1, dist, "drive", v => v / 127d * 36);
                if (Connected(1) || P(3, 0) > 0)
                    Approx("one drive curve; modulation ignored");
                break;
            }
            case 61:
            {
                if (P(3, 1) == 0) { Alias(0, 0, 1); break; }
                // The ceiling is 1 − knob/127 with a floor of 0.01, so 127 gives 0.01.
                int limit = Add("clip", ("ceiling", System.Math.Max(.01, 1 - P(1, 0) / 127d)), ("mode", 0));
                In(0, limit, 0, 1);
                Out(0, limit, 0, 1);
                if (P(2, 1) == 0 || Connected(1))
                    Approx("always symmetric; modulation ignored");
                break;
            }
            case 118:
            {
                if (P(3, 1) == 0) { Alias(0, 0, 1); break; }
                // The downsample factor is 48000 over the Exp rate, rounded and clamped to 1..64.
                double rate = System.Math.Clamp(System.Math.Round(48000 / Exp(P(1, 127), 32.7, 50180)), 1, 64);
                // Bits are P(0, 11) + 1 clamped to 1..16, so the fallback gives 12.
                int c = Add("bitcrush", ("bits", System.Math.Clamp(P(0, 11) + 1, 1, 16)),
                    ("downsample", rate), ("mix", 1));
                In(0, c, 0, 1);
                Out(0, c, 0, 1);
                if (Connected(1))
                    Approx("rate modulation ignored");
                break;
            }
            case 98:
            {
                // The maximum shift is 2, 100 or 5000, picked by P(2, 2) clamped to 0..2.
                double max = new[] { 2d, 100, 5000 }[System.Math.Clamp(P(2, 2), 0, 2)];
                // The law is a signed square root around 64: with max 100, 80 gives 0.5 × 64 × 100
                // = 3200, 64 gives 0, and 0 gives −6400.
                Func<int, double> hz = v => Math.Round(Math.Sign(v - 64) * Math.Sqrt(System.Math.Abs(v - 64d) / 64) * 64 * max);
                int s = Add("freqshift", ("shift", hz(P(0, 64))), ("mix", 1));
                In(0, s, 0, 1);
                In(1, s, 1, max * TypeI(P(1, 0)));
                Out(0, s, 0, 1);
                Out(1, s, 1, 1);
                LinkParam(0, s, "shift", hz);
                break;
            }
            case 12:
            {
                if (P(3, 1) == 0) { Alias(0, 0, 1); Alias(1, 1, 1); break; }
                // The room mode is clamped to 0..3 and scaled to 0..1.
                double room = System.Math.Clamp(Mode(0, 0), 0, 3) / 3d;
                for (int ch = 0; ch < 2; ch++)
                {
                    int rev = Add("reverb",
                        ("size", Math.Clamp(.4 * room + .6 * P(0, 64) / 127d + ch * .03, 0, 1)),
                        ("damping", 1 - P(1, 64) / 127d),
                        ("mix", P(2, 64) / 127d));
                    In(ch, rev, 0, 1);
                    Out(ch, rev, 0, 1);
                    // The mix knob is linked inside the loop, so it drives both reverb nodes.
                    LinkParam(2, rev, "mix", v => v / 127d);
                }
                Approx("a reverb per channel");
                break;
            }
            case 182:
            {
                if (P(9, 1) == 0) { Alias(0, 0, 1); Alias(1, 0, 1); break; }
                double range = new double[] { 5, 25, 100, 500, 1000, 2000, 2700 }[System.Math.Clamp(Mode(0, 3), 0, 6)];
                for (int i = 0; i < 2; i++)
                {
                    // Both delays take module input 0; their times come from P(0) and P(1), and
                    // feedback from P(3) and P(4) capped at 0.95.
                    int d = Add("delay", ("time", System.Math.Clamp(P(i, 0) / 127d * range, .1, 1000)),
                        ("feedback", System.Math.Min(.95, P(3 + i, 0) / 127d)),
                        ("mix", P(8, 127) / 127d));
                    In(0, d, 0, 1);
                    Out(i, d, 0, 1);
                }
                Approx("time range, clock sync and cross feedback assumed");
                break;
            }
            case 150:
            {
                if (P(6, 1) == 0) { Alias(0, 0, 1); Alias(1, 0, 1); break; }
                // The threshold is the knob minus 30, never above 0: 20 gives −10.
                double thr = System.Math.Min(0, P(0, 0) - 30d);
                double ratio = Exp(P(1, 0), 1, 80);
                int c = Add("compressor",
                    ("threshold", thr),
                    ("ratio", ratio),
                    ("attack", Exp(P(2, 0), .0005, .5)),
                    ("release", Exp(P(3, 0), .125, 2)),
                    ("makeup", System.Math.Clamp(P(4, 0) - 30 - thr * (1 - 1 / ratio), 0, 24)),
                    ("knee", 3));
                In(0, c, 0, 1);
                // Both inputs sum into node input 0, and input 2 reaches the side input only when
                // P(5, 0) is 1.
                In(1, c, 0, 1);
                if (P(5, 0) == 1) In(2, c, 1, 1);
                Out(0, c, 0, 1);
                // Both outputs take the same node output 0.
                Out(1, c, 0, 1);
                Approx("mono compressor; reference level approximated");
                break;
            }
        }
    }
}
