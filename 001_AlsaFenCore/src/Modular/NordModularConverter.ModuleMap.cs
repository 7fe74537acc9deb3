/*
 * Converts one module of an imported patch into nodes and connections of the target graph. A type
 * that Supported rejects goes to Skip and nothing else happens. Otherwise a switch on the numeric
 * module type creates nodes with Add, gives them initial settings derived from P values, and joins
 * them with In, Out, Cable and Alias. LinkParam ties a module parameter index to a node parameter,
 * passing the same conversion that produced the initial value, so the two stay on one curve.
 * Approx records where the result departs from the source module, and several cases build nodes
 * only for outputs that OutputUsed reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlsaFen.Core.Modular;

internal sealed partial class NordModularConverter
{
    /// <summary>Instantiates one module of the patch and maps its connections.</summary>
    void Map(NordModularModule m)
    {
        // Unsupported types leave here after Skip, so none of the cases below runs for them. A
        // supported type with no case of its own falls through to the default branch and adds
        // nothing.
        if (!Supported(m.Type))
        {
            Skip();
            return;
        }

        // The cases are keyed on the numeric module type. A type with a when-guarded case must
        // keep that case above its unguarded one, because C# reports a case that follows an
        // identical unguarded case as subsumed and will not compile it.
        switch (m.Type)
        {
            // Voice input modules.
            case 1:
            case 63:
            {
                // One NoteIn node feeds all four outputs. Outputs 2 and 3 both read its port 2, so
                // they carry the same signal. Output 0 is tagged as Pitch and the others as Norm.
                int note = NoteIn();
                Out(0, note, 0, 1, Domain.Pitch);
                Out(1, note, 1, 1, Domain.Norm);
                Out(2, note, 2, 1, Domain.Norm);
                Out(3, note, 2, 1, Domain.Norm);
                // The first note is added only for type 63 when Common is false. The second is
                // added for either type, but only when OutputUsed reports output 3.
                if (m.Type == 63 && !Common) Approx("the latest note of all voices is played per voice");
                if (OutputUsed(3)) Approx("release velocity follows the note-on velocity");
                break;
            }
            case 65:
                // Type 65 is handled entirely by MidiGlobal and adds nothing else here.
                MidiGlobal();
                break;

            // Live input: two channels.
            case 2:
            {
                // Add returns an integer handle, and the later calls use it to address the node.
                // Both outputs come from the same audioin node, on ports 0 and 1.
                int audioIn = Add("audioin");
                Out(0, audioIn, 0, 1, Domain.Norm);
                Out(1, audioIn, 1, 1, Domain.Norm);
                break;
            }

            // MIDI controllers.
            case 3:
                // The loop runs four times with port i % 2, which gives 0, 1, 0, 1. Module inputs
                // 0 and 2 therefore share port 0 of Output(), and inputs 1 and 3 share port 1. All
                // four use the same gain, TypeI(P(0, 127)).
                for (int i = 0; i < 4; i++)
                {
                    int rel = i;
                    In(rel, Output(), i % 2, TypeI(P(0, 127)), Domain.Norm);
                }

                break;

            // Clock outputs.
            case 4 when P(2, 0) == 1:
                break;
            // This case is reached only when P(2, 0) is not 1, because the guarded case above
            // takes that value and adds nothing.
            case 4:
            {
                double scale = TypeI(P(0, 127));
                // When P(1, 0) is 2 and Common is false, module inputs 0 and 1 go to port 0 of two
                // separate VoiceMix nodes, built with false and then true. Every other setting
                // sends them to ports 0 and 1 of Output(). Both paths use the same scale.
                if (P(1, 0) == 2 && !Common)
                {
                    In(0, VoiceMix(false), 0, scale, Domain.Norm);
                    In(1, VoiceMix(true), 0, scale, Domain.Norm);
                }
                else
                {
                    In(0, Output(), 0, scale, Domain.Norm);
                    In(1, Output(), 1, scale, Domain.Norm);
                }

                break;
            }
            case 5 when P(2, 0) == 1:
                break;
            // This case is reached when P(2, 0) is not 1. Beat values of 4 and up, outside Common,
            // go to VoiceMix, which receives true only for 5. Every other beat uses port beat % 2
            // of Output(). For example, beat 3 uses port 1, and beat 4 in Common mode uses port 0.
            case 5:
            {
                double level = TypeI(P(0, 127));
                int beat = P(1, 0);
                if (beat >= 4 && !Common)
                    In(0, VoiceMix(beat == 5), 0, level, Domain.Norm);
                else
                    In(0, Output(), beat % 2, level, Domain.Norm);
                break;
            }
            case 127:
            {
                // The gain is 2 when P(0, 0) is 1 and 1 otherwise. It is applied to both VoiceMix
                // outputs.
                double knob = P(0, 0) == 1 ? 2 : 1;
                Out(0, VoiceMix(false), 0, knob, Domain.Norm);
                Out(1, VoiceMix(true), 0, knob, Domain.Norm);
                break;
            }

            // Key outputs.
            case 100:
                Alias(0, 0); // key pitch
                Alias(1, 1); // key velocity
                Alias(2, 2); // key trigger
                Approx("passes every key (no key range)");
                break;

            // Oscillators.
            case 7:
                // The oscillator cases use 64 as the default for most P values. For example, P(2,
                // 64) / 64.0 gives 1.0 at the default and about 1.98 at 127. The arguments are
                // positional to Oscillator, so moving an index changes which source parameter
                // drives which setting.
                Oscillator(P(4, 0), P(0, 64), P(1, 64), P(2, 64) / 64.0, P(3, 64), [(2, 5), (3, 6)], (1, 7), (4, 8), 0, null, P(9, 0));
                break;
            case 8:
                Oscillator(P(3, 0), P(0, 64), P(1, 64), P(2, 64) / 64.0, 64, [(1, 4), (2, 5)], (0, 6), (3, 7), null, null, P(8, 0));
                break;
            case 9:
                // Here the fourth argument is reduced to 1 or 0 from P(2, 1) > 0, so its default
                // is 1. The tenth argument is the literal 2 rather than null.
                Oscillator(0, P(0, 64), P(1, 64), P(2, 1) > 0 ? 1 : 0, 64, [(1, 3)], (0, 4), null, null, 2, P(5, 0));
                break;
            case 107: // saw/square
                // The first argument is 3 when P(3, 0) is 1 and 2 otherwise. No parameter pairs or
                // optional inputs are passed, so only the P values given here reach the node.
                Oscillator(P(3, 0) == 1 ? 3 : 2, P(0, 64), P(1, 64), P(2, 64) / 64.0, 64, [], null, null, null, null, P(9, 0));
                Approx("a saw (all partials) or square (odd partials) without the spectral shape");
                break;
            case 96:
                // Apart from P(0, 64) and P(1, 64), every argument is a fixed literal. That
                // includes the 20 where the other cases pass 64.
                Oscillator(3, P(0, 64), P(1, 64), 1, 20, [], null, null, null, null, 0);
                Approx("a narrow pulse instead of the formant spectrum");
                break;
            case 97:
            {
                (int, int)[] pulsePar = [(0, 3), (1, 4)];
                // Only output 0 is produced. It comes straight from the node returned by
                // PitchNode, in the Pitch domain, and no further node is added. The pair list maps
                // source indices 0 and 1 to 3 and 4.
                Out(0, PitchNode(P(0, 64), P(2, 1) > 0 ? 1 : 0, pulsePar, P(1, 64)), 0, 1, Domain.Pitch);
                break;
            }

            // Slave oscillators.
            case 14:
                // For types 10 to 13 the first SlaveOsc argument is a literal, 3, 2, 1 or 0. Type
                // 14 reads it from P(2, 0). Type 10 alone passes P(2, 64) where the others pass
                // 64, and it takes the (1, 3) pair in a later position.
                SlaveOsc(P(2, 0), P(0, 64), P(1, 64), (1, 3), 2, 3, null, 64, P(4, 0));
                break;
            case 10:
                SlaveOsc(3, P(0, 64), P(1, 64), null, null, null, (1, 3), P(2, 64), P(4, 0));
                break;
            case 11:
                SlaveOsc(2, P(0, 64), P(1, 64), (1, 2), null, null, null, 64, P(3, 0));
                break;
            case 12:
                SlaveOsc(1, P(0, 64), P(1, 64), (1, 2), null, null, null, 64, P(3, 0));
                break;
            case 13:
                SlaveOsc(0, P(0, 64), P(1, 64), (1, 2), 2, null, null, 64, P(3, 0));
                break;

            // FM oscillator.
            case 85:
            {
                // The ratio is 2^((P(0, 64) − 64) / 12). For example, P 76 gives 2^(12/12) = 2,
                // and it drops to 0.25 when P(2, 0) is 1 because of the division by 8. The default
                // 64 gives a ratio of 1. The level is 0 when P(4, 0) is 1 and 1 otherwise.
                int fm = Add("fmop",
                    ("ratio", Math.Pow(2, (P(0, 64) - 64) / 12.0) / (P(2, 0) == 1 ? 8 : 1)),
                    ("fine", Cents(P(1, 64))),
                    ("level", P(4, 0) == 1 ? 0 : 1));
                // If MasterPitch(0) is false, port 0 of One() is cabled into the frequency port
                // with gain 64. The frequency port is therefore fed on both branches.
                if (MasterPitch(0)) In(0, fm, 0, 1, Domain.Pitch);                         // frequency
                else Cable(One(), 0, fm, 0, 64);
                // Input 1 reaches fm port 1 with a gain of twice TypeII(P(3, 0)).
                In(1, fm, 1, 2 * TypeII(P(3, 0)), Domain.Norm);                            // FM amount
                Out(0, fm, 0, 1, Domain.Norm);
                LinkParam(1, fm, "fine", Cents);
                // SourceModule(2)?.Type is null when there is no source module, and null differs
                // from 76. A connected input 2 without a known source therefore also adds the
                // note.
                if (Connected(2) && SourceModule(2)?.Type != 76)
                    Approx("Sync is ignored");
                break;
            }

            // Noise: the color knob sets a one-pole low-pass from 200 Hz to 20 kHz.
            case 31:
            {
                int noise = Add("noise",
                    ("color", 0),
                    ("level", 1));
                // A color value of 0 sends the raw noise to the output and adds no filter node.
                if (P(0, 0) == 0)
                {
                    Out(0, noise, 0, 1, Domain.Norm);
                }
                else
                {
                    // Exp receives 127 − P(0, 0), so P 1 passes 126 and P 127 passes 0. The
                    // LinkParam lambda repeats the same inversion, so later changes follow the
                    // curve used for the initial cutoff.
                    int lp = Add("onepole", ("cutoff", Exp(127 - P(0, 0), 200, 20000)));
                    Cable(noise, 0, lp, 0, 1);
                    Out(0, lp, 0, 1, Domain.Norm);
                    LinkParam(0, lp, "cutoff", v => Exp(127 - v, 200, 20000));
                }

                break;
            }

            // Percussion oscillator: a sine through a decaying envelope.
            case 95:
            {
                int osc = Add("osc",
                    ("wave", 0),
                    ("fine", Cents(P(5, 64))),
                    ("level", P(6, 0) == 1 ? 0 : 1));
                // The oscillator frequency port is fed from One() with gain P(0, 64). Module input
                // 2 reaches that port with gain 64 × TypeII(P(4, 0)), and module input 1 goes to
                // osc port 3.
                Cable(One(), 0, osc, 0, P(0, 64));
                In(2, osc, 0, 64 * TypeII(P(4, 0)), Domain.Norm);
                In(1, osc, 3, 1, Domain.Norm);
                // Only t2 comes from the module, as Time(P(2, 64)), and LinkParam updates it
                // later. Every other time is fixed at 0.0005, with l1 1, l2 0, sustain 0 and shape
                // 1.
                int env = Add("menv",
                    ("l1", 1), ("l2", 0),
                    ("t1", 0.0005), ("t2", Time(P(2, 64))), ("t3", 0.0005),
                    ("t4", 0.0005), ("t5", 0.0005), ("sustain", 0), ("shape", 1));
                // Module input 0 goes to envelope port 0, and the oscillator enters envelope port
                // 1. The module output is taken from envelope port 1, so the sine reaches it only
                // through the envelope.
                In(0, env, 0, 1, Domain.Norm);
                Cable(osc, 0, env, 1, 1);
                Out(0, env, 1, 1, Domain.Norm);
                LinkParam(2, env, "t2", Time);
                Approx("no click or punch");
                break;
            }

            // LFO
            case 24: // sine
                // P(1, 1) is passed twice, once to LfoHz together with P(0, 64) and once as the
                // last Lfo argument. The sine case also reads P(2, 0) and P(7, 0).
                Lfo(P(2, 0), LfoHz(P(0, 64), P(1, 1)), (0, 3), 1, 1, P(7, 0), 0, P(1, 1));
                break;
            case 25: // triangle
                // The triangle passes a literal 4 where the sine and square pass P(2, 0). If input
                // 2 is connected, it only records a note.
                Lfo(4, LfoHz(P(0, 64), P(1, 1)), (0, 3), 1, 0, 0, 0, P(1, 1));
                if (Connected(2)) Approx("no pulse width");
                break;
            case 26: // square
                // The square passes null where the others pass 1, and it takes P(5, 0) in place of
                // the sine's P(7, 0).
                Lfo(P(2, 0), LfoHz(P(0, 64), P(1, 1)), (0, 3), null, 0, P(5, 0), 0, P(1, 1));
                break;
            case 80:
                // Type 80 is the only slave LFO that takes values from P, namely P(2, 0) and P(4,
                // 0). Types 27 to 30 pass a fixed literal with null and 0.
                SlaveLfo(P(2, 0), 1, P(4, 0));
                break;
            case 27:
                SlaveLfo(2, null, 0);
                break;
            case 28:
                SlaveLfo(0, null, 0);
                break;
            case 29:
                SlaveLfo(5, null, 0);
                break;
            case 30:
                SlaveLfo(1, null, 0);
                break;

            // Random sources
            case 34:
            case 110:
            {
                // Both types share the rate conversion SlaveRate(P(0, 64)). Only type 110 sets
                // smooth to 1.
                int random = Add("random",
                    ("rate", SlaveRate(P(0, 64))),
                    ("smooth", m.Type == 110 ? 1 : 0));
                Out(0, random, 0, 1, Domain.Norm);
                break;
            }
            case 33:
            {
                // Noise enters port 0 of the sample-and-hold node and module input 0 enters port
                // 1. The held value is the module output.
                int noise = Add("noise",
                    ("level", 1));
                int sh = Add("sh");
                Cable(noise, 0, sh, 0, 1);
                In(0, sh, 1, 1, Domain.Norm);
                Out(0, sh, 0, 1, Domain.Norm);
                break;
            }

            // Clock generator.
            case 68 when P(1, 1) == 0: // muted: the clock is off
                break;
            case 68:
            {
                // The tempo runs linearly from 24 BPM at P 0 to 214 BPM at P 127. The default 64
                // gives 24 + 64 × 190 / 127 ≈ 119.7 BPM, and the clamp keeps out-of-range values
                // on that span.
                double bpm = 24 + Math.Clamp(P(0, 64), 0, 127) * 190 / 127.0;
                // Each clock node is created only when its output is used, so an unused output
                // adds no node.
                if (OutputUsed(1))
                {
                    // The rate is bpm / 60 × 4 pulses per second. At 119.7 BPM this gives about
                    // 7.98 Hz.
                    int beatClock = Add("clock",
                        ("rate", bpm / 60 * 4),
                        ("width", 0.5));
                    Out(1, beatClock, 0, 1, Domain.Norm);
                }

                if (OutputUsed(0))
                {
                    // The rate is bpm / 60 × 24. At 119.7 BPM this gives about 47.9 Hz.
                    int pulses = Add("clock",
                        ("rate", bpm / 60 * 24),
                        ("width", 0.5));
                    Out(0, pulses, 0, 1, Domain.Norm);
                    Approx("24 pulses per beat are at most 50 Hz");
                }

                if (OutputUsed(3)) Approx("no sync output");
                break;
            }
            case 69: // clock divider
            {
                // The division is P(0, 1) + 1, so the default divides by 2.
                int division = P(0, 1) + 1;
                // If input 0 comes from a type 65 module and SyncedClock returns a value for this
                // division, that existing node drives the output. The break inside the if leaves
                // the whole switch, so no divider is added.
                if (SourceModule(0)?.Type == 65 && SyncedClock(division) is int synced)
                {
                    Out(0, synced, 0, 1, Domain.Norm);
                    break;
                }

                int divide = Add("divider",
                    ("divide", division));
                In(0, divide, 0, 1, Domain.Norm);
                In(1, divide, 1, 1, Domain.Norm); // reset
                Out(0, divide, 0, 1, Domain.Norm);
                if (division > 32) Approx("division above 32");
                break;
            }
            case 77: // fixed dividers
            {
                // Outputs 0, 1 and 2 divide by 12, 8 and 6 respectively. Unused outputs are
                // skipped.
                int[] copies = [12, 8, 6];
                for (int o = 0; o < 3; o++)
                {
                    if (!OutputUsed(o)) continue;
                    // This is the same reuse as in type 69, but applied per output. Continue moves
                    // on to the next output instead of leaving the switch.
                    if (SourceModule(0)?.Type == 65 && SyncedClock(copies[o]) is int synced)
                    {
                        Out(o, synced, 0, 1, Domain.Norm);
                        continue;
                    }

                    int divide = Add("divider", ("divide", copies[o]));
                    In(0, divide, 0, 1, Domain.Norm);
                    In(1, divide, 1, 1, Domain.Norm);
                    Out(o, divide, 0, 1, Domain.Norm);
                }
                break;
            }

            // Envelope generators
            case 20: // ADSR
            {
                // The three times come from P(1, 0), P(2, 0) and P(4, 0), and the level from P(3,
                // 127) / 127. That level is 1.0 at its default. The last argument is 2 when P(0,
                // 0) is 1 and 1 otherwise.
                int env = Envelope(P(1, 0), P(2, 0), P(3, 127) / 127.0, P(4, 0), P(0, 0) == 1 ? 2 : 1);
                // Each LinkParam conversion repeats the one used in the Envelope call above, so a
                // changed value stays consistent with the initial one.
                LinkParam(1, env, "t1", Time);
                LinkParam(2, env, "t2", Time);
                LinkParam(3, env, "l2", v => v / 127.0);
                LinkParam(4, env, "t3", Time);
                // The ports cross over: module input 0 feeds envelope port 1, and module input 1
                // feeds port 0.
                In(0, env, 1, 1, Domain.Norm);
                In(1, env, 0, 1, Domain.Norm);
                In(3, env, 2, 1, Domain.Norm); // Level modulation
                // Whether the inverted output is wired depends on P(5, 0) being 1.
                EnvelopeOutputs(env, P(5, 0) == 1);
                if (Connected(2)) Approx("Retrig input is ignored");
                break;
            }
            case 23:
            {
                // Compared with type 20, the time and level indices are shifted down by one, and
                // the last argument is fixed at 1. The gate is module input 0, while inputs 6 and
                // 7 feed ports 1 and 2.
                int env1 = Envelope(P(0, 0), P(1, 0), P(2, 127) / 127.0, P(3, 0), 1);
                LinkParam(0, env1, "t1", Time);
                LinkParam(1, env1, "t2", Time);
                LinkParam(2, env1, "l2", v => v / 127.0);
                LinkParam(3, env1, "t3", Time);
                In(0, env1, 0, 1, Domain.Norm); // gate
                In(6, env1, 1, 1, Domain.Norm);
                In(7, env1, 2, 1, Domain.Norm);
                EnvelopeOutputs(env1, P(8, 0) == 1);
                // Enumerable.Range(1, 5) checks inputs 1 to 5. Connected is passed as a method
                // group to Any.
                if (Enumerable.Range(1, 5).Any(Connected))
                    Approx("time and level modulation inputs are ignored");
                break;
            }
            case 84:
            {
                // Only t1 and t2 come from the module. t2 defaults to P index 1 with default 77,
                // and shape is 2.
                int env = Add("menv",
                    ("l1", 1), ("l2", 0),
                    ("t1", Time(P(0, 0))), ("t2", Time(P(1, 77))), ("t3", 0.0005),
                    ("t4", 0.0005), ("t5", 0.0005), ("sustain", 0), ("shape", 2));
                LinkParam(0, env, "t1", Time);
                LinkParam(1, env, "t2", Time);
                In(0, env, 0, 1, Domain.Norm);
                In(1, env, 1, 1, Domain.Norm);
                In(2, env, 2, 1, Domain.Norm);
                EnvelopeOutputs(env, false);   // no invert output
                break;
            }
            case 46:
            {
                // There are three timed stages. l1 and l2 are held at 1 before l3 drops to 0, and
                // t1 to t3 come from P(0) to P(2).
                int env = Add("menv",
                    ("l1", 1), ("l2", 1), ("l3", 0),
                    ("t1", Time(P(0, 0))), ("t2", Time(P(1, 0))), ("t3", Time(P(2, 0))),
                    ("t4", 0.0005), ("t5", 0.0005), ("sustain", 0), ("shape", 2));
                LinkParam(0, env, "t1", Time);
                LinkParam(1, env, "t2", Time);
                LinkParam(2, env, "t3", Time);
                In(0, env, 0, 1, Domain.Norm);
                In(4, env, 1, 1, Domain.Norm);
                In(5, env, 2, 1, Domain.Norm);
                EnvelopeOutputs(env, false);
                // Inputs 1 to 3 are checked for connections. Module inputs 4 and 5 are wired to
                // envelope ports 1 and 2.
                if (Enumerable.Range(1, 3).Any(Connected))
                    Approx("time modulation inputs are ignored");
                break;
            }
            case 52: // multi-stage EG
            {
                // The mode defaults to 1. It selects both the level mapping and the shape.
                int mode = P(10, 1);
                // Level is a local function that captures mode. It uses Bipolar when mode is 2 and
                // v / 127 otherwise, so levels span 0 to 1 by default. The same function is handed
                // to LinkParam.
                double Level(int v) => mode == 2 ? Bipolar(v) : v / 127.0;
                // Sustain is clamped to 0–4 and shape to 0–2, so mode values above 2 produce shape
                // 2.
                int env = Add("menv",
                    ("l1", Level(P(0, 0))), ("l2", Level(P(1, 0))), ("l3", Level(P(2, 0))), ("l4", Level(P(3, 0))),
                    ("t1", Time(P(4, 0))), ("t2", Time(P(5, 0))), ("t3", Time(P(6, 0))), ("t4", Time(P(7, 0))), ("t5", Time(P(8, 0))),
                    ("sustain", Math.Clamp(P(9, 0), 0, 4)), ("shape", Math.Clamp(mode, 0, 2)));
                // Source indices 0–3 map to l1–l4 and indices 4–8 map to t1–t5. The node names are
                // numbered from 1, which is why the code adds one to the index.
                for (int level = 0; level < 4; level++) LinkParam(level, env, $"l{level + 1}", Level);
                for (int time = 0; time < 5; time++) LinkParam(4 + time, env, $"t{time + 1}", Time);
                In(0, env, 0, 1, Domain.Norm);
                In(1, env, 1, 1, Domain.Norm);
                In(2, env, 2, 1, Domain.Norm);
                EnvelopeOutputs(env, false);
                break;
            }

            // Envelope follower
            case 71:
            {
                // Attack maps P(0, 0) through Exp onto 0.0005–0.767, and release maps P(1, 0) onto
                // 0.04–3.26. Gain is fixed at 1.
                int follow = Add("envfollow",
                    ("attack", Exp(P(0, 0), 0.0005, 0.767)),
                    ("release", Exp(P(1, 0), 0.04, 3.26)),
                    ("gain", 1));
                In(0, follow, 0, 1, Domain.Norm);
                Out(0, follow, 0, 1, Domain.Norm);
                break;
            }

            // One-pole low-pass / high-pass
            case 86:
            case 87:
            {
                // Type 86 defaults P(0) to 127 and reads port 0 of the onepole node. Type 87
                // defaults it to 0 and reads port 1. The LinkParam curve is the same for both.
                int pole = Add("onepole",
                    ("cutoff", Exp(P(0, m.Type == 86 ? 127 : 0), 12, 20000)));
                In(0, pole, 0, 1, Domain.Norm);
                Out(0, pole, m.Type == 86 ? 0 : 1, 1, Domain.Norm);
                LinkParam(0, pole, "cutoff", v => Exp(v, 12, 20000));
                break;
            }

            // Multi-output filters
            case 50:
                // Type 50 passes 0, null and 0 where type 49 passes P(1, 64) / 64.0, the pair (0,
                // P(3, 0)) and 1. Both use P(0, 60) as the first argument.
                MultiOutputFilter(P(0, 60), 0, P(1, 0), null, 0);
                break;
            case 49:
                MultiOutputFilter(P(0, 60), P(1, 64) / 64.0, P(2, 0), (0, P(3, 0)), 1);
                break;

            // Multi-mode filter: 24 dB low-pass is a ladder
            case 51:
            {
                // When P(9, 0) is 1, module input 2 is aliased to output 0 and no filter node is
                // created.
                if (P(9, 0) == 1) { Alias(0, 2); break; }
                int type = P(0, 0);
                // The ladder is used only for source type 0 with P(7, 1) equal to 1. Because P(7)
                // defaults to 1, type 0 gives a ladder by default.
                bool ladder = type == 0 && P(7, 1) == 1;
                // Source types 1 and 2 swap to node types 2 and 1, type 3 stays 3, and any other
                // value becomes 0. Both node kinds share the FilterHz cutoff and the res value of
                // P(6, 0) / 127.
                int filter = ladder
                    ? Add("ladder",
                        ("cutoff", FilterHz(P(3, 60))), ("res", P(6, 0) / 127.0), ("drive", 0))
                    : Add("filter",
                        ("type", type switch { 1 => 2, 2 => 1, 3 => 3, _ => 0 }),
                        ("cutoff", FilterHz(P(3, 60))), ("res", P(6, 0) / 127.0));
                FilterInputs(filter, P(4, 64) / 64.0, [(0, P(2, 0)), (1, P(5, 0))]);
                In(2, filter, 0, 1, Domain.Norm);
                // Module input 3 reaches filter port 2 with gain TypeI(P(8, 0)). Module input 2 is
                // the audio input on port 0.
                In(3, filter, 2, TypeI(P(8, 0)), Domain.Norm);
                Out(0, filter, 0, 1, Domain.Norm);
                LinkParam(3, filter, "cutoff", FilterHz);
                LinkParam(6, filter, "res", v => v / 127.0);
                // The note applies only to non-ladder filters while P(7, 1) is 1, which means any
                // type other than 0.
                if (!ladder && P(7, 1) == 1) Approx("24 dB band-pass, high-pass and notch are 12 dB");
                break;
            }

            // Low-pass filter with selectable slope
            case 92:
            {
                if (P(6, 0) == 1) { Alias(0, 2); break; }
                // Any P(5, 2) of 1 or more selects the ladder, and the default 2 does too. Only 0
                // builds a plain filter of type 0.
                int filter = P(5, 2) >= 1
                    ? Add("ladder",
                        ("cutoff", FilterHz(P(0, 60))), ("res", P(2, 0) / 127.0), ("drive", 0))
                    : Add("filter",
                        ("type", 0), ("cutoff", FilterHz(P(0, 60))), ("res", P(2, 0) / 127.0));
                FilterInputs(filter, P(1, 64) / 64.0, [(0, P(3, 0)), (1, P(4, 0))]);
                In(2, filter, 0, 1, Domain.Norm);
                Out(0, filter, 0, 1, Domain.Norm);
                LinkParam(0, filter, "cutoff", FilterHz);
                LinkParam(2, filter, "res", v => v / 127.0);
                // Only a slope setting of exactly 1 records the approximation. Values of 2 and
                // above use the ladder without a note.
                if (P(5, 2) == 1) Approx("18 dB slope is 24 dB");
                break;
            }

            // Vowel filter
            case 45:
            {
                // The nine entries are indexed by P(slot) clamped to 0–8, so out-of-range values
                // take the first or last entry.
                int[] vowels = [0, 1, 2, 3, 4, 2, 0, 1, 3];
                // For example, the default P(4) of 64 gives round(64 / 127 × 2) = round(1.008) =
                // 1, so P(1, 0) picks the vowel. A P(4) of 0 picks P(0), and 127 picks P(2).
                int slot = Math.Clamp((int)Math.Round(P(4, 64) / 127.0 * 2), 0, 2);
                // Shift spans about ±12. P(6) of 0 gives −12, 64 gives 0, and 127 gives 11.81.
                int formant = Add("formant",
                    ("vowel", vowels[Math.Clamp(P(slot, 0), 0, 8)]),
                    ("shift", (P(6, 64) - 64) / 64.0 * 12),
                    ("res", P(8, 64) / 127.0));
                In(0, formant, 0, TypeI(P(3, 100)), Domain.Norm);
                In(1, formant, 1, 2 * TypeI(P(5, 0)), Domain.Norm);
                Out(0, formant, 0, 1, Domain.Norm);
                Approx("five vowels (A E I O U); frequency modulation is ignored");
                break;
            }

            // Peaking EQ: bandwidth in octaves converted to Q
            case 103:
            {
                // When P(3, 0) is 1, the signal passes straight through, but the input level
                // TypeI(P(4, 127)) still applies.
                if (P(3, 0) == 1) { Alias(0, 0, TypeI(P(4, 127))); break; }
                double octaves = Exp(P(2, 64), 2, 0.02);
                // Q is 1 / (2 sinh(ln 2 / 2 × N)) for a bandwidth of N octaves. For example, N = 1
                // gives sinh(0.3466) ≈ 0.3536 and so Q ≈ 1.414, while N = 2 gives Q ≈ 0.667.
                double q = 1 / (2 * Math.Sinh(Math.Log(2) / 2 * octaves));
                // Gain is (P − 64) / 64 × 18 dB. P 0 gives −18, 64 gives 0, and 127 gives about
                // 17.7. The same expression is linked for later changes.
                int bell = Add("bell",
                    ("freq", Exp(P(0, 60), 20, 16000)),
                    ("gain", (P(1, 64) - 64) / 64.0 * 18),
                    ("q", q));
                In(0, bell, 0, TypeI(P(4, 127)), Domain.Norm);
                Out(0, bell, 0, 1, Domain.Norm);
                LinkParam(0, bell, "freq", v => Exp(v, 20, 16000));
                LinkParam(1, bell, "gain", v => (v - 64) / 64.0 * 18);
                break;
            }

            // Shelving EQ
            case 104:
            {
                if (P(3, 0) == 1) { Alias(0, 0, TypeI(P(4, 127))); break; }
                // This uses the same gain formula as the peaking EQ. When P(2, 0) is 1 the gain
                // goes to the high side, otherwise to the low side, and the other side stays at 0.
                double gain = (P(1, 64) - 64) / 64.0 * 18;
                int shelf = Add("tilt",
                    ("freq", Exp(P(0, 60), 20, 16000)),
                    ("low", P(2, 0) == 1 ? 0 : gain),
                    ("high", P(2, 0) == 1 ? gain : 0));
                In(0, shelf, 0, TypeI(P(4, 127)), Domain.Norm);
                Out(0, shelf, 0, 1, Domain.Norm);
                break;
            }

            // Filter bank: 14 bands
            case 32:
            {
                // P(14, 0) equal to 1 passes the signal unchanged. Otherwise bands 1 to 14 take
                // P(0) to P(13) through BandDb, each with default 64.
                if (P(14, 0) == 1) { Alias(0, 0); break; }
                int bank = Add("filterbank",
                    Enumerable.Range(0, 14).Select(band => ($"band{band + 1}", BandDb(P(band, 64)))).ToArray());
                In(0, bank, 0, 1, Domain.Norm);
                Out(0, bank, 0, 1, Domain.Norm);
                for (int band = 0; band < 14; band++)
                    LinkParam(band, bank, $"band{band + 1}", BandDb);
                break;
            }

            // Vocoder: 16 bands
            case 108:
            {
                var parameters = new List<(string, double)>();
                // The default for each route is its own band index, P(band, band). Each value is
                // cast to double so it fits the parameter tuple list.
                parameters.AddRange(Enumerable.Range(0, 16).Select(band => ($"route{band + 1}", (double)P(band, band))));
                parameters.Add(("gain", LevelDb(P(16, 64))));
                parameters.Add(("emphasis", P(17, 0) == 1 ? 1 : 0));
                parameters.Add(("monitor", P(18, 0) == 1 ? 1 : 0));
                int vocoder = Add("vocoder", parameters.ToArray());
                // The inputs are crossed: module input 0 feeds vocoder port 1 and module input 1
                // feeds port 0.
                In(0, vocoder, 1, 1, Domain.Norm);
                In(1, vocoder, 0, 1, Domain.Norm);
                Out(0, vocoder, 0, 1, Domain.Norm);
                // Routes are linked with an identity conversion, so raw values pass through
                // unchanged. Gain reuses LevelDb.
                for (int band = 0; band < 16; band++)
                    LinkParam(band, vocoder, $"route{band + 1}", v => v);
                LinkParam(16, vocoder, "gain", LevelDb);
                break;
            }

            // Mixers
            case 19:
                // Type 19 has three channels and type 40 has eight. Both take channel i's level
                // from TypeI(P(i, 100)), and type 40's last argument becomes 0.5 when P(8, 0) is
                // 1.
                Mixer(3, i => TypeI(P(i, 100)), 1);
                break;
            case 40:
                Mixer(8, i => TypeI(P(i, 100)), P(8, 0) == 1 ? 0.5 : 1);
                break;
            case 66:
            {
                // P(4, 1) defaults to 1, so levels use TypeI unless it is changed. The linked
                // lambdas capture the same flag.
                bool linear = P(4, 1) == 1;
                int mix = Add("mixer",
                    ("level1", linear ? TypeI(P(1, 0)) : TypeII(P(1, 0))),
                    ("level2", linear ? TypeI(P(3, 0)) : TypeII(P(3, 0))));
                // Each input is inverted by a gain of −1 when its P flag, index 0 or 2, is 1.
                In(0, mix, 0, P(0, 0) == 1 ? -1 : 1, Domain.Norm);
                In(1, mix, 1, P(2, 0) == 1 ? -1 : 1, Domain.Norm);
                Out(0, mix, 0, 1, Domain.Norm);
                LinkParam(1, mix, "level1", v => linear ? TypeI(v) : TypeII(v));
                LinkParam(3, mix, "level2", v => linear ? TypeI(v) : TypeII(v));
                break;
            }

            // Crossfader
            case 18:
            {
                // Mix is P(1, 64) / 127, about 0.504 at the default. Module input 2 reaches port 2
                // at half of TypeI(P(0, 127)).
                int fade = Add("crossfade",
                    ("mix", P(1, 64) / 127.0));
                In(0, fade, 0, 1, Domain.Norm);
                In(1, fade, 1, 1, Domain.Norm);
                In(2, fade, 2, 0.5 * TypeI(P(0, 127)), Domain.Norm);
                Out(0, fade, 0, 1, Domain.Norm);
                LinkParam(1, fade, "mix", v => v / 127.0);
                break;
            }

            // Gain control
            case 44:
            {
                int amp = Add("vca",
                    ("gain", 1));
                In(1, amp, 0, 1, Domain.Norm);
                // When P(0, 0) is 1, module input 0 passes through a scale node with scale 0.5 and
                // offset 0.5 before reaching vca port 1. Otherwise it reaches port 1 directly.
                if (P(0, 0) == 1)
                {
                    int scale = Add("scale",
                        ("scale", 0.5), ("offset", 0.5));
                    In(0, scale, 0, 1, Domain.Norm);
                    Cable(scale, 0, amp, 1, 1);
                }
                else In(0, amp, 1, 1, Domain.Norm);

                Out(0, amp, 0, 1, Domain.Norm);
                break;
            }
            case 81:
            {
                // Scale maps P(0, 64) through Exp onto 0.25–4. Offset is fixed at 0.
                int scale = Add("scale",
                    ("scale", Exp(P(0, 64), 0.25, 4)), ("offset", 0));
                In(0, scale, 0, 1, Domain.Norm);
                Out(0, scale, 0, 1, Domain.Norm);
                LinkParam(0, scale, "scale", v => Exp(v, 0.25, 4));
                break;
            }

            // Unipolar/Bipolar selects the range.
            case 111:
            {
                // The conversion is chosen once and shared by the initial value and LinkParam, so
                // both use the same range. P(1, 0) of 1 gives v / 127, and the default 0 gives
                // Bipolar.
                Func<int, double> to = P(1, 0) == 1 ? v => v / 127.0 : Bipolar;
                int scale = Add("scale",
                    ("scale", to(P(0, 0))), ("offset", 0));
                In(0, scale, 0, 1, Domain.Norm);
                Out(0, scale, 0, 1, Domain.Norm);
                LinkParam(0, scale, "scale", to);
                break;
            }
            case 112:
            {
                Func<int, double> to = P(1, 0) == 1 ? v => v / 127.0 : Bipolar;
                // This works like type 111, but the chosen conversion sets the offset, with the
                // scale fixed at 1, and defaults P(0) to 64.
                int scale = Add("scale",
                    ("scale", 1), ("offset", to(P(0, 64))));
                In(0, scale, 0, 1, Domain.Norm);
                Out(0, scale, 0, 1, Domain.Norm);
                LinkParam(0, scale, "offset", to);
                break;
            }

            // Level shift: the mode sets the offset; an inverted output scales by −1
            case 57:
            {
                double polarity = P(1, 0) == 1 ? -1 : 1;
                // Polarity multiplies only the scale and never the offset. For example, mode 2
                // with an inverted output gives scale −0.5 and offset 0.5.
                var (scale, offset) = P(0, 0) switch
                {
                    1 => (0.5 * polarity, -0.5),
                    2 => (0.5 * polarity, 0.5),
                    _ => (1.0 * polarity, 0.0),
                };
                int node = Add("scale",
                    ("scale", scale), ("offset", offset));
                In(0, node, 0, 1, Domain.Norm);
                Out(0, node, 0, 1, Domain.Norm);
                break;
            }

            // Constant
            case 43:
            {
                // Unlike types 111 and 112, P(1) defaults to 1 here, so the constant is unipolar
                // (v / 127) unless that flag is cleared.
                Func<int, double> to = P(1, 1) == 1 ? v => v / 127.0 : Bipolar;
                int knob = Add("knob",
                    ("value", to(P(0, 0))));
                Out(0, knob, 0, 1, Domain.Norm);
                LinkParam(0, knob, "value", to);
                break;
            }

            // Key scaling
            case 115:
            {
                // The low and high values are P − 24, both 0 at the default 24. Break is a raw
                // P(2, 60), and velsens is P(0, 0) / 127.
                int scale = Add("keyscale",
                    ("velsens", P(0, 0) / 127.0),
                    ("low", P(1, 24) - 24),
                    ("break", P(2, 60)),
                    ("high", P(3, 24) - 24));
                // An input is wired only when its source is not type 1. A missing source gives a
                // null ?.Type, which is not 1, so that input is still wired.
                if (SourceModule(0)?.Type != 1) In(0, scale, 0, 1, Domain.Norm);
                if (SourceModule(1)?.Type != 1)
                    In(1, scale, 1, 1, Domain.Pitch);
                Out(0, scale, 0, 1, Domain.Norm);
                LinkParam(0, scale, "velsens", v => v / 127.0);
                LinkParam(2, scale, "break", v => v);
                break;
            }

            // Six-oscillator bank summed into two mixers
            case 106:
            {
                int[] sums =
                [
                    Add("mixer",
                        ("level1", 1), ("level2", 1), ("level3", 1), ("level4", 1)),
                    Add("mixer",
                        ("level1", 1), ("level2", 1), ("level3", 1), ("level4", 1)),
                ];
                for (int line = 0; line < 6; line++)
                {
                    // A line is skipped when its P(18 + line) flag is 1 or its fader P(3·line + 2,
                    // 100) is 0, so a silent line adds no oscillator node.
                    if (P(18 + line, 0) == 1 || P(3 * line + 2, 100) == 0) continue; // channel off / fader closed
                    int tune = P(3 * line, 64) - 64;
                    int osc = Add("osc",
                        ("wave", 0), ("tune", Math.Clamp(tune, -48, 48)),
                        ("fine", Cents(P(3 * line + 1, 64))), ("level", 1));
                    if (MasterPitch(0)) In(0, osc, 0, 1, Domain.Pitch);
                    else Cable(One(), 0, osc, 0, 64);
                    // The node receives tune clamped to ±48, and a second cable from One() adds
                    // the remainder. For example, tune 60 sets 48 and cables 12, and tune −55 sets
                    // −48 and cables −7.
                    if (tune != Math.Clamp(tune, -48, 48))
                        Cable(One(), 0, osc, 0, tune - Math.Clamp(tune, -48, 48));
                    In(2, osc, 4, 1, Domain.Norm);
                    In(3 + line, osc, 3, 1, Domain.Norm);
                    // Each oscillator reaches its mixer at half of TypeI applied to its fader
                    // value.
                    Cable(osc, 0, sums[line / 4], line % 4, 0.5 * TypeI(P(3 * line + 2, 100)));
                }
                // Module input 1 enters mixer 1 at input 2, which no oscillator line uses.
                In(1, sums[1], 2, 1, Domain.Norm);
                Out(0, sums[0], 0, 1, Domain.Norm);
                Out(0, sums[1], 0, 1, Domain.Norm);
                break;
            }

            // Drum: two kick voices and filtered noise
            case 58:
            {
                // One Exp-derived pitch feeds both kick nodes. The second kick multiplies it by
                // Exp(P(1, 0), 1, 6.26) and has its click set to 0.
                double pitch = Exp(P(0, 64), 20, 784);
                int mix = Add("mixer",
                    ("level1", P(4, 127) / 127.0), ("level2", P(5, 127) / 127.0), ("level3", P(14, 0) / 127.0));
                int body = Add("kick",
                    ("pitch", pitch),
                    ("sweep", P(11, 0) / 127.0 * 60),
                    ("sweeptime", Math.Clamp(Time(P(12, 0)), 0.002, 0.5)),
                    ("decay", Math.Clamp(Time(P(2, 0)), 0.02, 3)),
                    ("click", P(13, 0) / 127.0),
                    ("level", 1));
                int sub = Add("kick",
                    ("pitch", pitch * Exp(P(1, 0), 1, 6.26)),
                    ("sweep", P(11, 0) / 127.0 * 60),
                    ("sweeptime", Math.Clamp(Time(P(12, 0)), 0.002, 0.5)),
                    ("decay", Math.Clamp(Time(P(3, 0)), 0.02, 3)),
                    ("click", 0),
                    ("level", 1));
                int noise = Add("noise",
                    ("level", 1));
                // P(10) of 0 gives filter type 1, 1 gives type 2, and any other value gives type
                // 0.
                int filter = Add("filter",
                    ("type", P(10, 0) == 0 ? 1 : P(10, 0) == 1 ? 2 : 0),
                    ("cutoff", Exp(P(6, 90), 10, 15800)),
                    ("res", P(7, 0) / 127.0));
                int envelope = Add("menv",
                    ("l1", 1), ("l2", 0), ("t1", 0.0005), ("t2", Time(P(9, 41))),
                    ("t3", 0.0005), ("t4", 0.0005), ("t5", 0.0005), ("sustain", 0), ("shape", 1));
                // The noise path is noise → filter → envelope port 1, then envelope port 1 → mixer
                // input 2. The two kicks occupy mixer inputs 0 and 1.
                Cable(noise, 0, filter, 0, 1);
                Cable(filter, 0, envelope, 1, 1);
                Cable(body, 0, mix, 0, 1);
                Cable(sub, 0, mix, 1, 1);
                Cable(envelope, 1, mix, 2, 1);   // noise on channel 3
                // Module input 0 goes to port 0 of the body, the sub and the noise envelope, so
                // one input reaches all three voices.
                In(0, body, 0, 1, Domain.Norm);
                In(0, sub, 0, 1, Domain.Norm);
                In(0, envelope, 0, 1, Domain.Norm);
                Out(0, mix, 0, 1, Domain.Norm);
                Approx("kick-style drum: pitch up to 200 Hz, no noise sweep or velocity");
                break;
            }

            // Random gates
            case 35:
            {
                // Unipolar random steps at Exp(P(0, 0), 0.5, 40) feed a compare node with
                // threshold 0.5. The compare output is the module output.
                int dice = Add("random",
                    ("rate", Exp(P(0, 0), 0.5, 40)), ("smooth", 0), ("unipolar", 1));
                int comparator = Add("compare",
                    ("threshold", 0.5), ("hysteresis", 0));
                Cable(dice, 0, comparator, 0, 1);
                Out(0, comparator, 0, 1, Domain.Norm);
                Approx("random gates from stepped random values");
                break;
            }

            // Note detector
            case 67:
            {
                int bpmIn = NoteIn();
                int scaleBps = Add("math",
                    ("op", 2), ("b", P(0, 60)));
                int toBus = Add("math",
                    ("op", 5));
                int compare = Add("compare",
                    ("threshold", 0.5), ("hysteresis", 0));
                int latch = Add("logic",
                    ("op", 0));
                // The chain runs NoteIn port 0 → math (op 2, b = P(0, 60)) → math (op 5) →
                // compare. Compare port 1 then joins NoteIn port 1 at the logic node's two inputs.
                Cable(bpmIn, 0, scaleBps, 0, 1);
                Cable(scaleBps, 0, toBus, 0, 1);
                Cable(toBus, 0, compare, 0, 1);
                Cable(compare, 1, latch, 0, 1);
                Cable(bpmIn, 1, latch, 1, 1);
                Out(0, latch, 0, 1, Domain.Norm);
                // Outputs 1 and 2 both carry NoteIn port 2.
                Out(1, bpmIn, 2, 1, Domain.Norm);
                Out(2, bpmIn, 2, 1, Domain.Norm);
                Approx("detected per voice");
                break;
            }

            // Switches and panners
            case 88:
                // When P(2, 0) is 1 nothing is wired. Otherwise the input chosen by P(0, 0),
                // clamped to 0–3, is aliased to output 0 with gain TypeI(P(1, 127)).
                if (P(2, 0) == 1) break;
                Alias(Math.Clamp(P(0, 0), 0, 3), 0, TypeI(P(1, 127)));
                break;
            case 113:
                // Math.Max keeps both gains non-negative. P 0 gives 1 and 0, P 32 gives 0.5 and 0,
                // P 96 gives 0 and about 0.508, and P 127 gives 0 and 1.
                Alias(0, 0, Math.Max(0, (64 - P(0, 64)) / 64.0));
                Alias(1, 0, Math.Max(0, (P(0, 64) - 64) / 63.0));
                break;
            case 114:
            {
                // The mixer levels use the same two formulas as type 113, applied to inputs 0 and
                // 1 instead of outputs.
                int matrix = Add("mixer",
                    ("level1", Math.Max(0, (64 - P(0, 64)) / 64.0)), ("level2", Math.Max(0, (P(0, 64) - 64) / 63.0)));
                In(0, matrix, 0, 1, Domain.Norm);
                In(1, matrix, 1, 1, Domain.Norm);
                Out(0, matrix, 0, 1, Domain.Norm);
                break;
            }

            // Partials: range scaled linearly
            case 22:
            {
                // Range is P / 127 × 64, which is 64 at the default 127. The output is scaled by 1
                // / 64.
                double range = P(0, 127) / 127.0 * 64;
                int adj = Add("partials",
                    ("range", range));
                In(0, adj, 0, 1, Domain.Norm);
                Out(0, adj, 0, 1 / 64.0, Domain.Norm);
                LinkParam(0, adj, "range", v => v / 127.0 * 64);
                break;
            }

            // Random pattern: a seeded pattern of 16 values, either independent or a bounded walk
            case 99:
            {
                // The step count is P(3, 15) + 1 clamped to 1–128, so the default gives 16.
                // Sequencer receives this count alongside the 16-value pattern.
                int steps = Math.Clamp(P(3, 15) + 1, 1, 128);
                // The seed combines two parameters, for example P(1) 2 and P(0) 5 give 2 × 128 + 5
                // = 261. Equal parameters give the same seed, so converting again on the same
                // runtime yields the same pattern.
                var random = new Random(P(1, 0) * 128 + P(0, 0));
                double[] pattern = new double[16];
                // The first draw sets the starting point of the walk. In independent mode, step 0
                // overwrites it with a fresh draw.
                double value = random.NextDouble();
                for (int step = 0; step < 16; step++)
                {
                    // In walk mode (P(4, 0) is 1), each step moves by up to ±0.125 and is clamped
                    // to 0–1. Otherwise every step is an independent draw in 0–1.
                    value = P(4, 0) == 1 ? Math.Clamp(value + (random.NextDouble() - 0.5) * 0.25, 0, 1) : random.NextDouble();
                    // Stored values run from 0 to 24, and the 1 / 24 output scale brings them back
                    // to 0–1.
                    pattern[step] = 24 * value;
                }

                int seq = Sequencer(pattern, steps);
                Out(0, seq, 0, 1 / 24.0, Domain.Norm);
                Approx(steps > 16 || Connected(2)
                    ? "own patterns of up to 16 steps; pattern modulation ignored"
                    : "own patterns, not the Nord Modular ones");
                break;
            }

            case 105: // Noise gate: one gate per channel
            {
                if (P(6, 0) == 1) { Alias(0, 0); Alias(1, 1); break; }
                bool gateHold = P(4, 0) > 0;
                // With P(4) above 0, the threshold is P(4) − 84. Otherwise P(2) of 0 gives −80 and
                // any other P(2) gives P(2) − 84, so for example 44 gives −40.
                double threshold = gateHold ? P(4, 0) - 84
                    : P(2, 0) == 0 ? -80 : P(2, 0) - 84;
                // The floor is −80 when P(4) is set. Otherwise it is −3 × (Exp(P(3, 0), 1, 80) −
                // 1), limited to no lower than −80.
                double floor = gateHold ? -80
                    : Math.Max(-80, -3 * (Exp(P(3, 0), 1, 80) - 1));
                for (int channel = 0; channel < 2; channel++)
                {
                    // Both channels get identical settings. Attack is clamped to 0.0001–0.1,
                    // release to 0.005–2, and hold is 0 whenever P(5, 0) is 0.
                    int gate = Add("gate",
                        ("threshold", threshold), ("attack", Math.Clamp(Exp(P(0, 0), 0.0005, 0.767), 0.0001, 0.1)),
                        ("hold", P(5, 0) == 0 ? 0 : Exp(P(5, 0), 0.004, 0.508)), ("release", Math.Clamp(Exp(P(1, 0), 0.125, 10.2), 0.005, 2)),
                        ("floor", floor));
                    In(channel, gate, 0, 1, Domain.Norm);
                    // When P(7, 0) is 1, module input 2 is wired to port 1 of both gates.
                    if (P(7, 0) == 1) In(2, gate, 1, 1, Domain.Norm);
                    Out(channel, gate, 0, 1, Domain.Norm);
                }

                Approx("a gate per channel; the expansion ratio sets how far it closes");
                break;
            }

            // On/off: passes the input, or a constant when nothing is connected
            case 76:
                // The default P(0, 1) is 1. Setting it to 0 leaves the module with no connections
                // at all.
                if (P(0, 1) == 0) break;
                if (Connected(0))
                {
                    Alias(0, 0);
                    break;
                }

                // With nothing on input 0, the output is port 0 of One().
                Out(0, One(), 0, 1, Domain.Norm);
                break;

            // Four-input selector
            case 79:
            {
                // When P(5, 0) is 1 the selector adds nothing.
                if (P(5, 0) == 1) break;
                // The zero-based P(0) is stored plus one, and the linked lambda adds one as well.
                // Each of the four inputs gets its own gain, TypeI(P(input + 1, 127)).
                int select = Add("switch",
                    ("select", P(0, 0) + 1));
                for (int input = 0; input < 4; input++)
                    In(input, select, input, TypeI(P(input + 1, 127)), Domain.Norm);
                Out(0, select, 0, 1, Domain.Norm);
                LinkParam(0, select, "select", v => v + 1);
                break;
            }

            // Panner
            case 47:
            {
                // Pan is Bipolar(P(1, 64)). Module input 1 is scaled by TypeI(P(0, 127)), while
                // input 0 passes at unity.
                int pan = Add("pan",
                    ("pan", Bipolar(P(1, 64))));
                In(0, pan, 0, 1, Domain.Norm);
                In(1, pan, 1, TypeI(P(0, 127)), Domain.Norm);
                Out(0, pan, 0, 1, Domain.Norm);
                Out(1, pan, 1, 1, Domain.Norm);
                LinkParam(1, pan, "pan", Bipolar);
                break;
            }

            // Sample and hold
            case 53:
            {
                int sh = Add("sh");
                // Module input 0 feeds sample-and-hold port 1 and input 1 feeds port 0, the same
                // ports type 33 uses for its control and its noise.
                In(0, sh, 1, 1, Domain.Norm);
                In(1, sh, 0, 1, Domain.Norm);
                Out(0, sh, 0, 1, Domain.Norm);
                break;
            }

            // Slew/portamento
            case 16 or 39 or 48:
            {
                // Type 39 maps P(0, 64) onto 0.00032–0.318. Types 16 and 48 map P(0, 0) onto
                // 0.0053–1.355. Rise and fall share the one value.
                double seconds = m.Type == 39 ? Exp(P(0, 64), 0.00032, 0.318) : Exp(P(0, 0), 0.0053, 1.355);
                int slew = Add("slew",
                    ("rise", seconds), ("fall", seconds));
                In(0, slew, 0, 1, Domain.Norm);
                Out(0, slew, 0, 1, Domain.Norm);
                // The note is added only for types 16 and 48, and only when input 1 is connected.
                if (m.Type != 39 && Connected(1)) Approx("glides always (On/Jmp input ignored)");
                break;
            }

            // Quantizer — pitch to semitones
            case 75:
            {
                int quantize = Add("quantize",
                    ("scale", 0)); // semitone grid
                // The input is multiplied by 64 × TypeI(P(0, 127)) and the output divided by 64.
                // This scales the signal into the quantize node's units and back.
                In(0, quantize, 0, 64 * TypeI(P(0, 127)), Domain.Norm);
                Out(0, quantize, 0, 1 / 64.0, Domain.Norm);
                if (P(1, 1) > 1) Approx("quantizes to semitones");
                break;
            }

            // Note quantizer and scaler
            case 72:
            case 98:
            {
                // Type 98 builds a semitone quantize node like type 75. Type 72 becomes a plain
                // scale by TypeI(P(0, 127)) with zero offset.
                if (m.Type == 98)
                {
                    int q = Add("quantize", ("scale", 0));
                    In(0, q, 0, 64 * TypeI(P(0, 127)), Domain.Norm);
                    Out(0, q, 0, 1 / 64.0, Domain.Norm);
                    Approx("quantizes to semitones, not the chosen key");
                    break;
                }

                int scale = Add("scale",
                    ("scale", TypeI(P(0, 127))), ("offset", 0));
                In(0, scale, 0, 1, Domain.Norm);
                Out(0, scale, 0, 1, Domain.Norm);
                break;
            }

            // Comparison against 0
            case 82:
                // P(0) of 0 passes the signal unchanged. A value of 1 uses math op 4, and any
                // other value uses op 5, both with b 0.
                if (P(0, 0) == 0) Alias(0, 0);
                else
                {
                    int sd = Add("math",
                        ("op", P(0, 0) == 1 ? 4 : 5), ("b", 0));
                    In(0, sd, 0, 1, Domain.Norm);
                    Out(0, sd, 0, 1, Domain.Norm);
                }

                break;

            // Curve shaper: approximated by saturation or x·|x|
            case 83:
                // P(0, 2) defaults to 2, which passes the signal unchanged. A value of 0 drives at
                // 12 and 1 drives at 6, while values above 2 build the x·|x| chain.
                if (P(0, 2) == 2) Alias(0, 0);
                else
                {
                    if (P(0, 2) < 2)
                    {
                        int oneSided = Add("drive",
                            ("drive", P(0, 0) == 0 ? 12 : 6), ("mix", 1));
                        In(0, oneSided, 0, 1, Domain.Norm);
                        Out(0, oneSided, 0, 1, Domain.Norm);
                    }
                    else
                    {
                        int sq = Add("math",
                            ("op", 5));
                        int times = Add("math",
                            ("op", 1));
                        In(0, sq, 0, 1, Domain.Norm);
                        In(0, times, 0, 1, Domain.Norm);
                        Cable(sq, 0, times, 1, 1); // x·|x|
                        Out(0, times, 0, 1, Domain.Norm);
                    }

                    Approx("curves approximated (saturation or x·|x|)");
                }

                break;

            // Clip — fixed symmetric limiter
            case 61:
            {
                // The ceiling is 1 − P(1, 0) / 127, kept at least 0.01. For example, P 0 gives 1,
                // 64 gives about 0.496, and 127 gives 0.01.
                int clip = Add("clip",
                    ("ceiling", Math.Max(0.01, 1 - P(1, 0) / 127.0)), ("mode", 0));
                In(0, clip, 0, 1, Domain.Norm);
                Out(0, clip, 0, 1, Domain.Norm);
                // The note is added when P(2, 1) is 0 or input 1 is connected.
                if (P(2, 1) == 0 || Connected(1)) Approx("always symmetric; modulation ignored");
                break;
            }

            // Overdrive
            case 62:
            {
                // Drive is P(1, 0) / 127 × 36, so 0 at P 0 and 36 at P 127. LinkParam uses the
                // same formula.
                int drive = Add("drive",
                    ("drive", P(1, 0) / 127.0 * 36), ("mix", 1));
                In(0, drive, 0, 1, Domain.Norm);
                Out(0, drive, 0, 1, Domain.Norm);
                LinkParam(1, drive, "drive", v => v / 127.0 * 36);
                if (Connected(1)) Approx("drive modulation ignored");
                break;
            }

            // Wave wrap — a fold instead of the wrap
            case 74:
            {
                // Fold runs from 1 at P 0 to 10 at P 127. Modulation on input 1 is scaled by 9 ×
                // TypeI(P(0, 0)) to cover that same span.
                int fold = Add("wavefold",
                    ("fold", 1 + P(1, 0) / 127.0 * 9), ("mix", 1));
                In(0, fold, 0, 1, Domain.Norm);
                In(1, fold, 1, 9 * TypeI(P(0, 0)), Domain.Norm); // Depth modulation
                Out(0, fold, 0, 1, Domain.Norm);
                LinkParam(1, fold, "fold", v => 1 + v / 127.0 * 9);
                Approx("wave folding instead of wrapping");
                break;
            }

            // Bit reducer
            case 54:
            {
                if (P(0, 0) == 0) Alias(0, 0);
                else
                {
                    // A P of 0 passes the signal unchanged. Otherwise bits are 13 − P, clamped to
                    // 1–12, so P 1 gives 12 bits and P 12 or more gives 1 bit.
                    int crush = Add("bitcrush",
                        ("bits", Math.Clamp(13 - P(0, 0), 1, 12)), ("mix", 1));
                    In(0, crush, 0, 1, Domain.Norm);
                    Out(0, crush, 0, 1, Domain.Norm);
                }

                break;
            }

            // Bit and rate reducer
            case 118:
            {
                // With P(3, 0) at 1 the bit count is 16. Otherwise it is P(0, 11) + 1 clamped to
                // 1–12, which is 12 at the default.
                int steps = P(3, 0) == 1 ? 16 : Math.Clamp(P(0, 11) + 1, 1, 12);
                // P(4, 0) of 1 disables downsampling with a factor of 1. Otherwise the factor is
                // 48000 divided by the Exp result, rounded and kept within 1–64.
                double rate = P(4, 0) == 1 ? 1
                    : Math.Clamp(Math.Round(48000 / Exp(P(1, 127), 32.7, 50180)), 1, 64);
                int crush = Add("bitcrush",
                    ("bits", steps), ("downsample", rate), ("mix", 1));
                In(0, crush, 0, 1, Domain.Norm);
                Out(0, crush, 0, 1, Domain.Norm);
                if (Connected(1)) Approx("rate modulation ignored");
                break;
            }

            // Delay: each output only when used
            case 78:
            {
                if (OutputUsed(0))
                {
                    // Output 0 gets a delay fixed at 2.65 that no parameter changes.
                    int echo = Add("delay",
                        ("time", 2.65), ("feedback", 0), ("mix", 1));
                    In(0, echo, 0, 1, Domain.Norm);
                    Out(0, echo, 0, 1, Domain.Norm);
                }

                if (OutputUsed(1))
                {
                    // The time is P(0, 127) / 127 × 2.65. For example, P 3 gives about 0.063,
                    // which is below 0.1, so without modulation the output aliases input 0, while
                    // P 127 gives 2.65.
                    double time = P(0, 127) / 127.0 * 2.65;
                    if (time < 0.1 && !Connected(1))
                        // 0 time without modulation is a copy: no delay unit
                        Alias(1, 0);
                    else
                    {
                        // Math.Max keeps the time at 0.1 or more when modulation forces a short
                        // setting into this branch.
                        int dry = Add("delay",
                            ("time", Math.Max(0.1, time)), ("feedback", 0), ("mix", 1));
                        In(0, dry, 0, 1, Domain.Norm);
                        // Time modulation is scaled by 2.65 × TypeI(P(1, 0)), which matches the
                        // full time span.
                        In(1, dry, 1, 2.65 * TypeI(P(1, 0)), Domain.Norm); // time modulation
                        Out(1, dry, 0, 1, Domain.Norm);
                        LinkParam(0, dry, "time", v => v / 127.0 * 2.65);
                    }
                }

                break;
            }

            // Stereo chorus
            case 94:
            {
                // Bypass sends input 0 to both outputs.
                if (P(2, 0) == 1) { Alias(0, 0); Alias(1, 0); break; }
                // Depth is P(0, 64) / 127 × 6, about 3.02 at the default, and mix is P(1, 64) /
                // 127. The two units differ only in rate and delay, and each feeds one output.
                // LinkParam updates the mix of the first unit only.
                int first = Add("chorus",
                    ("rate", 0.6), ("depth", P(0, 64) / 127.0 * 6), ("delay", 12), ("mix", P(1, 64) / 127.0));
                int second = Add("chorus",
                    ("rate", 0.73), ("depth", P(0, 64) / 127.0 * 6), ("delay", 15), ("mix", P(1, 64) / 127.0));
                In(0, first, 0, 1, Domain.Norm);
                In(0, second, 0, 1, Domain.Norm);
                Out(0, first, 0, 1, Domain.Norm);
                Out(1, second, 0, 1, Domain.Norm);
                LinkParam(1, first, "mix", v => v / 127.0);
                break;
            }

            // Phaser
            case 102:
            {
                // The bypass still applies the level TypeI(P(10, 127)).
                if (P(8, 0) == 1) { Alias(0, 0, TypeI(P(10, 127))); break; }
                // Depth is 0 unless P(1, 1) is 1. Feedback is Bipolar × 0.95. Stages are 2 × (P(6)
                // + 1) clamped to 2–8, so P 0 gives 2, P 1 gives 4, and P 3 or more gives 8.
                int filter = Add("phaser",
                    ("rate", Exp(P(0, 60), 0.01589825119236884, 24.4)),
                    ("depth", P(1, 1) == 1 ? P(2, 0) / 127.0 : 0),
                    ("center", Exp(P(3, 64), 100, 16000)),
                    ("feedback", Bipolar(P(5, 64)) * 0.95),
                    ("stages", Math.Clamp(2 * (P(6, 0) + 1), 2, 8)),
                    ("mix", 0.5));
                In(0, filter, 0, TypeI(P(10, 127)), Domain.Norm); // level
                Out(0, filter, 0, 1, Domain.Norm);
                if (Connected(1) || Connected(2)) Approx("center and spread modulation ignored");
                break;
            }

            // Stereo compressor
            case 21:
            {
                // A P(2) of 42 or more gives a threshold of 0. Below that it is P − 30, so P 0
                // gives −30 and P 41 gives 11.
                double threshold = P(2, 0) >= 42 ? 0 : P(2, 0) - 30;
                double ratio = Exp(P(3, 0), 1, 80);
                double attack = Exp(P(0, 0), 0.0005, 0.5);
                double release = Exp(P(1, 0), 0.125, 2.0);
                // Makeup subtracts the gain the threshold and ratio already remove, then clamps to
                // 0–24. For example, threshold −20, ratio 4 and P(4) 30 give 0 + 20 × 0.75 = 15.
                double makeup = Math.Clamp(P(4, 0) - 30 - threshold * (1 - 1 / ratio), 0, 24);
                for (int channel = 0; channel < 2; channel++)
                {
                    // Both channels get identical settings, and input 2 feeds the sidechain port
                    // of each.
                    int comp = Add("compressor",
                        ("threshold", threshold), ("ratio", ratio), ("attack", attack),
                        ("release", release), ("makeup", makeup), ("knee", 3));
                    In(channel, comp, 0, 1, Domain.Norm);
                    In(2, comp, 1, 1, Domain.Norm); // sidechain input
                    Out(channel, comp, 0, 1, Domain.Norm);
                }

                Approx("left and right compressed separately; limiter and reference level approximated");
                break;
            }

            // Ring/amp modulator
            case 117:
            {
                // The mix is P(1, 0) / 127. The note is added only for values strictly between 0
                // and 127, where the two signals blend.
                int ring = Add("ringmod",
                    ("mix", P(1, 0) / 127.0), ("track", 0));
                In(0, ring, 0, 1, Domain.Norm);
                In(1, ring, 1, 1, Domain.Norm);
                Out(0, ring, 0, 1, Domain.Norm);
                LinkParam(1, ring, "mix", v => v / 127.0);
                if (P(1, 0) is > 0 and < 127) Approx("amplitude modulation is a dry/ring mix");
                break;
            }

            // Logic
            case 73:
            {
                // The operation comes from P(0, 0) clamped to 0–2. Type 70 uses op 3 with a single
                // input.
                int logic = Add("logic",
                    ("op", Math.Clamp(P(0, 0), 0, 2)));
                In(0, logic, 0, 1, Domain.Norm);
                In(1, logic, 1, 1, Domain.Norm);
                Out(0, logic, 0, 1, Domain.Norm);
                break;
            }

            // Invert
            case 70:
            {
                int invert = Add("logic",
                    ("op", 3));
                In(0, invert, 0, 1, Domain.Norm);
                Out(0, invert, 0, 1, Domain.Norm);
                break;
            }

            // Comparators
            case 59:
            {
                // The threshold is Bipolar(P(0, 64)). Type 89 instead compares module input 0
                // against input 1, wired to ports 0 and 1.
                int comparator = Add("compare",
                    ("threshold", Bipolar(P(0, 64))), ("hysteresis", 0));
                In(0, comparator, 0, 1, Domain.Norm);
                Out(0, comparator, 0, 1, Domain.Norm);
                break;
            }
            case 89:
            {
                int above = Add("compare",
                    ("hysteresis", 0));
                In(0, above, 0, 1, Domain.Norm);
                In(1, above, 1, 1, Domain.Norm);
                Out(0, above, 0, 1, Domain.Norm);
                break;
            }

            // Pulse generator
            case 38:
            {
                // The length is Exp(P(0, 0), 0.001, 18). The output comes from port 1 of the pulse
                // node, and P values above 117 add a note.
                int pulse = Add("pulse",
                    ("length", Exp(P(0, 0), 0.001, 18)));
                In(0, pulse, 0, 1, Domain.Norm);
                Out(0, pulse, 1, 1, Domain.Norm);
                if (P(0, 0) > 117) Approx("pulses up to 5 s");
                break;
            }

            // Delays without an equivalent: the signal passes unchanged.
            case 36:
            case 37:
            case 64:
                // Types 36, 37 and 64 each alias input 0 to output 0 and add no node.
                Alias(0, 0);
                Approx("passes the signal without the delay");
                break;

            // Two-row step sequencer
            case 17:
            {
                // Each row is built only if its output is used, and both rows share the length
                // P(0, 15) + 1.
                for (int row = 0; row < 2; row++)
                {
                    if (!OutputUsed(row)) continue;
                    // Row 0 reads P(1) to P(16) and row 1 reads P(17) to P(32). Each value is
                    // divided by 127 into 0–1, and the default 64 gives about 0.504.
                    double[] pattern = Enumerable.Range(0, 16)
                        .Select(step => P(1 + 16 * row + step, 64) / 127.0).ToArray();
                    int seq = Sequencer(pattern, P(0, 15) + 1);
                    // Sequencer ports 0 and 1 meet at a logic node with op 0, and its output is
                    // the row output.
                    int pair = Add("logic",
                        ("op", 0));
                    Cable(seq, 0, pair, 0, 1);
                    Cable(seq, 1, pair, 1, 1);
                    Out(row, pair, 0, 1, Domain.Norm);
                }

                break;
            }

            // Note sequencers: semitone steps
            case 15:
            case 90:
            {
                // Steps are semitone offsets P − 64. For example, 64 gives 0 and 88 gives +24, and
                // any step beyond ±24 adds a note.
                double[] pattern = Enumerable.Range(0, 16)
                    .Select(step => P(step, 64) - 64.0).ToArray();
                if (pattern.Any(v => Math.Abs(v) > 24))
                    Approx("steps beyond ±24 semitones are limited");
                int seq = Sequencer(pattern, P(16, 15) + 1);
                // Output 0 is the step value divided by 64. Output 1 passes sequencer port 1
                // unscaled.
                Out(0, seq, 0, 1 / 64.0, Domain.Norm);
                Out(1, seq, 1, 1, Domain.Norm);
                break;
            }

            // Control sequencer: unipolar or bipolar steps
            case 91:
            {
                bool unipolar = P(17, 0) == 1;
                double[] pattern = Enumerable.Range(0, 16)
                    .Select(step => unipolar ? P(step, 0) / 127.0 * 24 : 12 + (P(step, 64) - 64) / 64.0 * 12).ToArray();
                int seq = Sequencer(pattern, P(16, 15) + 1);
                Out(0, seq, 0, 1 / 24.0, Domain.Norm);
                break;
            }

            // Supported types without a case of their own end up here and add nothing.
            default:
                break;
        }
    }
}
