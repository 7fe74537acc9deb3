using System.Linq;

namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// Registers the FM synth presets on the given scope. Each preset starts with ("algorithm", n)
    /// and then appends per-operator blocks from Fcw, so the algorithm entry always comes first.
    /// Operators not listed keep whatever value the device gives them unless a preset switches them
    /// off with c_on or d_on set to 0.
    /// </summary>
    private static void FmPresets(Scope fm)
    {
        // Electric Piano — alg 5; modulator b ratio 14 + decay envelope
        fm.Add("Keys", "Electric Piano",
            new[] { ("algorithm", 5.0) }
            .Concat(Operator('a', 1.0, 0.90, 2.50, 0.20, 0.6, 0.00, 0.002, 0.7))
            .Concat(Operator('b', 14.0, 0.22, 0.40, 0.00, 0.30, 0.00, 0.002, 0.8))
            .Concat(Operator('c', 1.0, 0.60, 3.00, 0.30, 0.6, 0.00))
            .Concat(Operator('d', 1.0, 0.35, 1.50, 0.10, 0.5, 0.00, 0.002, 0.7))
            .ToArray());

        // FM Organ — alg 10; four drawbar-style ratios + lfo_pitch vibrato
        fm.Add("Keys", "FM Organ",
            new[] { ("algorithm", 10.0) }
            .Concat(Operator('a', 0.0, 0.6, 0.10, 1.00, 0.10, 0.00, 0.002, 0.00))
            .Concat(Operator('b', 1.0, 0.8, 0.10, 1.00, 0.10, 0.00, 0.002, 0.00))
            .Concat(Operator('c', 2.0, 0.5, 0.10, 1.00, 0.10, 0.00, 0.002, 0.00))
            .Concat(Operator('d', 3.0, 0.4, 0.10, 1.00, 0.10, 0.00, 0.002, 0.00))
            .Concat(new[] { ("lfo_pitch", 8.0), ("lfo_rate", 6.0) })
            .ToArray());

        // Tubular Bell — alg 5; inharmonic ratios 3 and 5 with long decays
        fm.Add("Bells", "Tubular Bell",
            new[] { ("algorithm", 5.0) }
            .Concat(Operator('a', 1.0, 0.8, 4.00, 0.00, 4.00, 0.00))
            .Concat(Operator('b', 3.0, 0.45, 3.00, 0.00, 3.00, 500.0))
            .Concat(Operator('c', 2.0, 0.5, 3.00, 0.00, 3.00, 0.00))
            .Concat(Operator('d', 5.0, 0.3, 2.00, 0.00, 2.00, 410.0))
            .ToArray());

        // Glass Bell — alg 0; two operators, c and d off.
        fm.Add("Bells", "Glass Bell",
            new[] { ("algorithm", 0.0) }
            .Concat(Operator('a', 1.0, 0.90, 3.0, 0.00, 3.0, 0.00)) // fundamental carrier
            .Concat(Operator('b', 7.0, 0.30, 1.2, 0.00, 1.2, 70.0)) // sparkle at ratio 7
            .Concat(new[] { ("c_on", 0.0), ("d_on", 0.0) })
            .ToArray());

        // FM Bass — alg 0 with two operators + glide.
        // voices=1 avoids unison dilution of FM modulation index.
        fm.Add("Bass", "FM Bass",
            new[] { ("algorithm", 0.0), }
            .Concat(Operator('a', 1.0, 1.00, 0.60, 0.60, 0.10, 0.00))
            .Concat(Operator('b', 1.0, 0.45, 0.25, 0.15, 0.10, 0.00, 0.002, 0.6))
            .Concat(new[] { ("c_on", 0.0), ("d_on", 0.0), ("voices", 1.0), ("glide", 0.04) })
            .ToArray());

        // Feedback Bass — alg 0 with self-feedback; filter on with an 1800Hz cutoff.
        fm.Add("Bass", "Feedback Bass",
            new[] { ("algorithm", 0.0) }
            .Concat(Operator('a', 1.0, 1.00, 0.80, 0.70, 0.10, 0.00, 0.002, 0.40))
            .Concat(Operator('b', 0.0, 0.30, 0.30, 0.20, 0.10, 0.00, 0.002, 0.40))
            .Concat(Operator('c', 1.0, 0.20, 0.30, 0.20, 0.10, 0.00, 0.002, 0.40))
            .Concat(Operator('d', 1.0, 0.30, 0.30, 0.30, 0.10, 0.00, 0.002, 0.40))
            .Concat(new[] { ("feedback", 0.6), ("voices", 1.0), ("filter_on", 1.0), ("cutoff", 1800.0) })
            .ToArray());

        // FM Brass — alg 1 with d off; slower attacks + LFO vibrato.
        fm.Add("Brass", "FM Brass",
            new[] { ("algorithm", 1.0) }
            .Concat(Operator('a', 1.0, 0.90, 0.50, 0.80, 0.20, 0.00, 0.05))
            .Concat(Operator('b', 1.0, 0.50, 0.40, 0.40, 0.20, 0.00, 0.08))
            .Concat(Operator('c', 1.0, 0.20, 0.60, 0.50, 0.20, 0.00, 0.10))
            .Concat(new[] { ("d_on", 0.0), ("lfo_pitch", 10.0), ("lfo_rate", 5.5) })
            .ToArray());

        // Feedback Lead — alg 0 with self-feedback + LFO vibrato. voices=1 for mono lead.
        fm.Add("Lead", "Feedback Lead",
            new[] { ("algorithm", 0.0) }
            .Concat(Operator('a', 1.0, 1.00, 0.50, 0.90, 0.20, 0.00))
            .Concat(Operator('b', 1.0, 0.35, 0.50, 0.60, 0.20, 0.00))
            .Concat(Operator('c', 1.0, 0.25, 0.50, 0.60, 0.20, 0.00))
            .Concat(Operator('d', 1.0, 0.40, 0.50, 0.70, 0.20, 0.00))
            .Concat(new[] { ("feedback", 0.75), ("voices", 1.0), ("glide", 0.05), ("lfo_pitch", 12.0), ("lfo_rate", 5.0) })
            .ToArray());

        // Glass Pad — alg 9 with slow envelopes; spread=0.6 widens the stereo image.
        fm.Add("Pads", "Glass Pad",
            new[] { ("algorithm", 9.0) }
            .Concat(Operator('a', 1.0, 0.80, 2.00, 0.80, 2.50, 0.00, 1.00))
            .Concat(Operator('b', 2.0, 0.50, 2.00, 0.80, 2.50, 7.00, 1.40))
            .Concat(Operator('c', 4.0, 0.20, 3.00, 0.40, 2.00, 0.00, 0.002))
            .Concat(Operator('d', 1.0, 0.25, 3.00, 0.50, 2.00, 0.00, 1.50))
            .Concat(new[] { ("spread", 0.6) })
            .ToArray());

        // Wood Block — alg 0; inharmonic ratio 3 + very fast decay on modulator.
        fm.Add("Percussion", "Wood Block",
            new[] { ("algorithm", 0.0) }
            .Concat(Operator('a', 1.0, 1.00, 0.15, 0.00, 0.10, 0.00))
            .Concat(Operator('b', 3.0, 0.50, 0.05, 0.00, 0.05, 0.00))
            .Concat(new[] { ("c_on", 0.0), ("d_on", 0.0) })
            .ToArray());

        // Metallic Hit — alg 3; inharmonic ratios 3, 7 and 11.
        // Deep pitch_env + fast pitch_decay gives a metallic transient.
        fm.Add("Percussion", "Metallic Hit",
            new[] { ("algorithm", 3.0) }
            .Concat(Operator('a', 1.0, 0.90, 1.20, 0.00, 1.00, 0.00))
            .Concat(Operator('b', 3.0, 0.40, 0.60, 0.00, 0.60, 500.0))
            .Concat(Operator('c', 7.0, 0.30, 0.40, 0.00, 0.40, 100.0))
            .Concat(Operator('d', 11.0, 0.25, 0.30, 0.00, 0.30, 0.00))
            .Concat(new[] { ("pitch_env", 12.0), ("pitch_decay", 0.05) })
            .ToArray());
    }
}
