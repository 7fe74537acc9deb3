/*
 * Registers the factory presets for a set of MIDI effect devices on one shared builder, one device
 * at a time. For each device it takes a scope from b.Device and files named presets under
 * categories as lists of parameter name and numeric value pairs. Chord, Euclid and step-sequence
 * presets go through local shorthands that capture their scope variable and pass it by ref to
 * shared Add helpers, so a helper can update the scope that later calls see. The arpstep presets
 * are copied from StepPresets rather than written out here.
 */
using System;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// Shipped device presets.
/// </summary>
public static partial class FactoryPresets
{
    /// <summary>
    /// Fills every MIDI effect device from one builder. Each b.Device call returns the scope that
    /// the following Add calls on that variable write into.
    /// </summary>
    private static void MidiEffects(Builder b)
    {
        // Must stay above the first Chord call. The local Chord function captures this variable,
        // and C# rejects a call to it before the variable is definitely assigned. The same holds
        // for eu and seq.
        var chord = b.Device("chord");
        // Each trailing number becomes one entry of the shifts array passed to AddChord. Major
        // passes {4, 7}, the major third and perfect fifth counted in semitones.
        Chord("Triads", "Major", 4, 7);
        Chord("Triads", "Minor", 3, 7);
        Chord("Triads", "Sus 4", 5, 7);
        Chord("Triads", "Diminished", 3, 6);
        Chord("Sevenths", "Major 7", 4, 7, 11);
        // OpenHat and PercC serve here as interval shifts. The Euclid lanes below use the same
        // shared constants as rotation or step counts, so changing one changes both uses.
        Chord("Sevenths", "Minor 7", 3, 7, OpenHat);
        Chord("Sevenths", "Dominant 7", 4, 7, OpenHat);
        Chord("Extended", "Add 9", 4, 7, PercC);
        Chord("Extended", "Minor 9", 3, 7, OpenHat, PercC);
        // The third shift, 7 + PercC, stacks the second shift on top of the fifth.
        Chord("Extended", "Stacked Fifths", 7, PercC, 7 + PercC);
        Chord("Intervals", "Power", 7, PercB);
        // Passes the same constant with both signs, giving one shift above the played note and one
        // below it.
        Chord("Intervals", "Octaves", PercB, -PercB);

        var scale = b.Device("scale");
        // The int values widen to double in the parameter pairs. Root matches the key names in
        // semitones above C: G Major uses 7 and A Minor uses 9. The Major presets use scale 1 and
        // the Minor presets use scale 2.
        scale.Add("Major", "C Major",   ("root", 0), ("scale", 1));
        scale.Add("Major", "G Major",   ("root", 7), ("scale", 1));
        scale.Add("Minor", "A Minor",   ("root", 9), ("scale", 2));
        scale.Add("Minor", "E Minor",   ("root", 4), ("scale", 2));
        scale.Add("Modes", "D Dorian",  ("root", 2), ("scale", 3));
        scale.Add("Pentatonic", "C Major Pentatonic",  ("root", 0), ("scale", 4));
        scale.Add("Pentatonic", "A Minor Pentatonic",  ("root", 9), ("scale", 5));
        // Uses the same root and scale as C Major and adds mode 3. Its category marks it as a
        // filter variant rather than a new key.
        scale.Add("Filter", "Only C Major Notes", ("root", 0), ("scale", 1), ("mode", 3));

        var len = b.Device("notelength");
        // Presets set length in one of two ways: a plain length value, or sync 1 with a division
        // index. Sixteenths uses division 0 and Eighths uses division 2.
        len.Add("Fixed", "Staccato",  ("mode", 0), ("length", 70));
        len.Add("Fixed", "Sixteenths", ("mode", 0), ("sync", 1), ("division", 0));
        len.Add("Fixed", "Eighths",    ("mode", 0), ("sync", 1), ("division", 2));
        len.Add("Fixed", "Long Notes", ("mode", 0), ("length", 2000));
        // Mode 1 also appears in Half Gate, which pairs it with a length of 10000 and a gate
        // fraction of 0.5.
        len.Add("Limit", "No Longer Than 1/4", ("mode", 1), ("sync", 1), ("division", 5));
        len.Add("Limit", "At Least 1/8",       ("mode", 2), ("sync", 1), ("division", 2));
        len.Add("Gate", "Half Gate",            ("mode", 1), ("length", 10000), ("gate", 0.5));

        var vel = b.Device("velocity");
        // Each preset lists only the parameters it sets. The Fixed presets set mode 2 with high,
        // while the Curves presets set only curve.
        vel.Add("Fixed", "Fixed 100",  ("mode", 2), ("high", 100));
        vel.Add("Fixed", "Fixed 127",  ("mode", 2), ("high", 127));
        vel.Add("Curves", "Soft Touch",  ("curve", 0.6));
        vel.Add("Curves", "Hard Touch", ("curve", 1.8));
        vel.Add("Range", "Compress 60–110", ("mode", 1), ("low", 60), ("high", 110));
        vel.Add("Range", "Limit 100",       ("mode", 0), ("high", 100));
        vel.Add("Humanize", "Humanize", ("random", 10));
        vel.Add("Humanize", "Loose", ("random", 24), ("curve", 0.9));

        var rnd = b.Device("random");
        // Chance is a fraction, from 0.2 up to 0.8 here. Range grows from 2 to 24, and Up Only
        // adds sign 1.
        rnd.Add("Pitch", "Subtle",        ("chance", 0.2), ("range", 2));
        rnd.Add("Pitch", "Octave Jumps", ("chance", 0.3), ("range", 12));
        rnd.Add("Pitch", "Up Only",       ("chance", 0.4), ("range", 7), ("sign", 1));
        rnd.Add("Pitch", "Wild",          ("chance", 0.8), ("range", 24));

        var arp = b.Device("arpstep");
        // Picks a category from each name. Names starting with "Mod" go to Modulation; the check
        // is ordinal, so it is case-sensitive and "mod x" would land in Arpeggios. The exact name
        // "Bass Sequence" goes to Sequences, and all other names go to Arpeggios. The parameters
        // come from StepPresets.Parameters for the same name.
        foreach (var name in StepPresets.Names)
            arp.Add(name.StartsWith("Mod", StringComparison.Ordinal) ? "Modulation"
                  : name == "Bass Sequence" ? "Sequences" : "Arpeggios", name, StepPresets.Parameters(name));

        var eu = b.Device("euclid");
        // Global values are written as doubles such as 2.0 so that new[] infers (string,
        // double)[]. Writing 2 would infer (string, int)[], which does not match Euclid's
        // parameter. Each Trk gives, in order, the lane number, steps, pulses, rotation, note,
        // velocity, chance and on flag. The first lane here is 16 steps with 4 pulses on note 36
        // at velocity 120.
        Euclid("Drums", "Four on the Floor", new[] { ("rate", 2.0) },
            Trk(1, 16, 4, 0, 36, 120, 1.0, true), Trk(2, 16, 2, 4, 38, 105, 1.0, true),
            Trk(3, 8, 4, 1, 42, 85, 1.0, true), Trk(4, 16, 1, PercC, 46, 90, 0.6, true));
        // Lane 1 spreads 3 pulses over 8 steps. Lane 4 takes its step count from PercB.
        Euclid("Drums", "Tresillo", new[] { ("rate", 2.0), ("accent", 15.0) },
            Trk(1, 8, 3, 0, 36, 110, 1.0, true), Trk(2, 16, 2, 4, 39, 100, 1.0, true),
            Trk(3, 16, 9, 0, 42, 80, 0.85, true), Trk(4, PercB, 5, 0, 37, 70, 1.0, true));
        Euclid("Drums", "Afro Bell", new[] { ("rate", 2.0), ("swing", 0.15) },
            Trk(1, 16, 5, 0, 36, 115, 1.0, true), Trk(2, PercB, 7, 0, 56, 90, 1.0, true),
            Trk(3, 16, 4, 2, 38, 100, 1.0, true), Trk(4, 9, 4, 0, 42, 75, 1.0, true));
        Euclid("Drums", "Broken Beat", new[] { ("rate", 2.0), ("swing", 0.3), ("accent", 20.0) },
            Trk(1, 16, 5, 0, 36, 115, 1.0, true), Trk(2, 16, 3, 4, 38, 105, 1.0, true),
            Trk(3, 16, 11, 0, 42, 75, 0.8, true), Trk(4, 7, 2, 0, 51, 70, 1.0, true));
        Euclid("Polymeter", "5 against 4", new[] { ("rate", 2.0) },
            Trk(1, 4, 1, 0, 36, 115, 1.0, true), Trk(2, 5, 2, 0, 38, 95, 1.0, true),
            Trk(3, 7, 3, 0, 42, 80, 1.0, true), Trk(4, 3, 1, 0, 46, 80, 0.7, true));
        Euclid("Polymeter", "Psy Rolling", new[] { ("rate", 2.0), ("gate", 0.4) },
            Trk(1, 4, 1, 0, 36, 125, 1.0, true), Trk(2, 4, 3, 1, 33, 110, 1.0, true),
            Trk(3, 8, 2, 2, 42, 80, 1.0, true), Trk(4, 16, 1, PercB, 39, 100, 1.0, true));
        Euclid("Melodic", "Pentatonic Pings", new[] { ("rate", 3.0), ("gate", 0.3) },
            Trk(1, 13, 5, 0, 72, 90, 1.0, true), Trk(2, 11, 4, 3, 75, 85, 1.0, true),
            Trk(3, 9, 3, 1, 79, 80, 1.0, true), Trk(4, 7, 2, 0, 84, 75, 0.7, true));
        // Lane 4 passes false as its on flag, the only lane in these presets that does.
        Euclid("Melodic", "Bass Pulse", new[] { ("rate", 2.0), ("gate", 0.6), ("accent", 25.0) },
            Trk(1, 16, 7, 0, 36, 100, 1.0, true), Trk(2, 16, 3, 2, 43, 90, 1.0, true),
            Trk(3, 16, 2, OpenHat, 48, 90, 1.0, true), Trk(4, 8, 1, 0, 31, 100, 1.0, false));

        var en = b.Device("noteecho");
        // The time values are small integers (1, 2, 5, 8), and decay is a fraction. The Pitched
        // presets add a pitch offset, which is negative in Falling Fifths, and Ghost Echo sets dry
        // to 0.
        en.Add("Rhythmic", "Dotted Eighth", ("time", 8), ("repeats", 4), ("decay", 0.3));
        en.Add("Rhythmic", "Sixteenth Ripple", ("time", 2), ("repeats", 6), ("decay", 0.2), ("length", 0.4));
        en.Add("Rhythmic", "Triplet Bounce", ("time", 5), ("repeats", 5), ("decay", 0.25));
        en.Add("Pitched", "Octave Climb", ("time", 1), ("repeats", 3), ("decay", 0.2), ("pitch", 12));
        en.Add("Pitched", "Scale Run Up", ("time", 2), ("repeats", 7), ("decay", 0.1), ("pitch", 2), ("scale", 1));
        en.Add("Pitched", "Falling Fifths", ("time", 8), ("repeats", 4), ("decay", 0.25), ("pitch", -7), ("scale", 1));
        en.Add("Wet Only", "Ghost Echo", ("time", 1), ("repeats", 3), ("decay", 0.4), ("dry", 0));

        var tur = b.Device("turing");
        // Every Locked Loops preset sets change 0 and a fixed seed. The Evolving presets use
        // change from 0.05 to 0.2, and Chaos uses 0.5 with no seed.
        tur.Add("Locked Loops", "Locked 8", ("length", 8), ("change", 0), ("seed", 1));
        tur.Add("Locked Loops", "Locked 5 Bass", ("length", 5), ("change", 0), ("seed", 42),
            ("base", 36), ("range", 12), ("gate", 0.7), ("accent", 20));
        tur.Add("Locked Loops", "Locked 16 Lead", ("length", 16), ("change", 0), ("seed", 7),
            ("base", 60), ("range", 24), ("rate", 2));
        tur.Add("Evolving", "Slow Drift", ("length", 8), ("change", 0.05), ("seed", 3), ("density", 0.85));
        tur.Add("Evolving", "Restless", ("length", 12), ("change", 0.2), ("seed", 11), ("range", 19), ("density", 0.75));
        tur.Add("Evolving", "Sparse Pings", ("rate", 3), ("length", 16), ("change", 0.1),
            ("base", 72), ("range", 24), ("density", 0.35), ("gate", 0.25));
        tur.Add("Random", "Chaos", ("length", 16), ("change", 0.5), ("range", 36), ("density", 0.9));

        var pa = b.Device("polyarp");
        // Each polyarp preset lists its own settings first, then spreads the output of ArpSteps
        // into the same collection expression. ArpSteps takes three arrays: rhythm, octave offsets
        // and velocities.
        pa.Add("Classic", "Straight Up", [("order", 0),
            .. ArpSteps(new[] { 1 }, new[] { 0 }, new[] { 100 })]);
        pa.Add("Classic", "Up Down Two Octaves", [("order", 2), ("octaves", 2),
            .. ArpSteps(new[] { 1 }, new[] { 0 }, new[] { 110, 85, 95, 85 })]);
        pa.Add("Classic", "Pinky Pulse", [("order", 6),
            .. ArpSteps(new[] { 1, 1, 1, 0 }, new[] { 0 }, new[] { 120, 80, 100, 80 })]);

        // The three arrays have lengths 16, 7 and 5, as the preset name says. Converge 5 against 3
        // below uses lengths 5 and 3 in the same way.
        pa.Add("Polymetric", "Drifting 16/7/5", [("order", 0),
            .. ArpSteps(new[] { 1, 1, 2, 1, 1, 0, 1, 1, 1, 1, 2, 0, 1, 1, 1, 0 },
                new[] { 0, 0, 1, 0, 0, -1, 0 }, new[] { 120, 80, 100, 80, 110 })]);
        pa.Add("Polymetric", "Converge 5 against 3", [("order", 4), ("octaves", 2),
            .. ArpSteps(new[] { 1, 1, 0, 1, 2 }, new[] { 0, 1, 0 }, new[] { 115, 70, 90 })]);
        pa.Add("Polymetric", "Thumb Groove", [("order", 7), ("swing", 0.25),
            .. ArpSteps(new[] { 1, 0, 1, 1, 0, 1, 2, 1 }, new[] { 0, 0, -1 }, new[] { 110, 75, 95, 75, 100 })]);

        pa.Add("Trance", "Gated Trance", [("order", 0), ("octaves", 2), ("gate", 0.35),
            .. ArpSteps(new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 },
                new[] { 0, 0, 1, 0 }, new[] { 127, 70, 90, 70, 110, 70, 90, 70 })]);
        pa.Add("Trance", "Psy Rolling Arp", [("order", 2), ("rate", 2), ("gate", 0.5),
            .. ArpSteps(new[] { 0, 1, 1, 1 }, new[] { 0, 0, 0, 1, 0, 0, -1 }, new[] { 90, 110, 100 })]);
        pa.Add("Ambient", "Random Sparkles", [("order", 9), ("octaves", 3), ("rate", 1), ("gate", 0.9),
            .. ArpSteps(new[] { 1, 2, 0, 1, 0, 0, 1, 2 }, new[] { 0, 1, 0 }, new[] { 70, 95, 60, 85, 75 })]);

        var seq = b.Device("stepseq");
        // The arguments are category, name, step count, rate, one note per step, velocities,
        // lengths, an optional on array (null here), and then extra parameter pairs. Acid Line's
        // 16 notes match its 16 steps.
        Pattern("Bass", "Acid Line", 16, 3,
            new[] { 36,36,48,36,39,36,43,46, 36,48,36,39,41,43,46,48 },
            new[] { 120, 80, 110, 80, 100, 80, 115, 90 }, new[] { 0.3, 0.6, 0.3, 0.9 },
            null, ("root", 0), ("scale", 2));
        Pattern("Bass", "Octave Pulse", 16, 3,
            new[] { 36,48,36,48,36,48,36,48, 34,46,34,46,31,43,31,43 }, new[] { 115, 90 }, new[] { 0.4 }, null);
        // This is the only pattern that passes an on array; it holds four flags against 16 steps.
        Pattern("Bass", "Techno Offbeat", 16, 3,
            new[] { 36,36,36,36,36,36,36,36, 36,36,36,36,36,36,36,36 }, new[] { 110 }, new[] { 0.35 },
            new[] { false, false, true, false });
        Pattern("Melodic", "Minor Arp", 16, 3,
            new[] { 57, 60, 64, 69, 64, 60, 57, 60, 55, 59, 62, 67, 62, 59, 55, 59 },
            new[] { 110, 85, 95, 85 }, new[] { 0.6 }, null, ("root", 9), ("scale", 2));
        // Has 32 steps and 32 notes, and uses rate 4 where the other patterns use 3.
        Pattern("Melodic", "Pentatonic Run", 32, 4,
            new[] { 60,62,64,67,69,72,74,76,79,76,74,72,69,67,64,62,
                    60,62,64,67,69,67,64,62,60,57,55,57,60,64,67,72 },
            new[] { 100, 80 }, new[] { 0.5 }, null, ("scale", 4));
        Pattern("Melodic", "Random Walk", 16, 3,
            new[] { 60, 62, 63, 65, 67, 68, 70, 72, 60, 63, 67, 70, 72, 75, 79, 84 },
            new[] { 100, 90, 110 }, new[] { 0.5 }, null, ("direction", 3), ("scale", 2));
        Pattern("Drums", "Four on the Floor", 16, 3,
            new[] { 36,42,38,42, 36,42,38,42, 36,42,38,42, 36,42,38,46 },
            new[] { 120, 70, 110, 70 }, new[] { 0.2 }, null, ("thru", 1));
        Pattern("Drums", "Half-Time Groove", 16, 3,
            new[] { 36,42,42,42, 42,42,36,42, 38,42,42,36, 42,42,42,42 },
            new[] { 120, 60, 75, 60 }, new[] { 0.2 }, null, ("swing", 0.25));

        // The shorthands above, filing into the device scopes of this method.
        void Chord(string category, string name, params int[] shifts) => AddChord(category, name, shifts, ref chord);
        // Passes eu by ref, the same way Chord passes chord.
        void Euclid(string category, string name, (string, double)[] global, params (string, double)[][] lanes)
            => AddEuclid(category, name, global, lanes, ref eu);
        // Trk and ArpSteps are static local functions that capture nothing. They only forward to
        // EuclidLane and ArpLanes.
        static (string, double)[] Trk(int n, int steps, int pulses, int rotate, int note, int velocity, double chance, bool on)
            => EuclidLane(n, steps, pulses, rotate, note, velocity, chance, on);
        static (string, double)[] ArpSteps(int[] rhythm, int[] octaves, int[] velocities) => ArpLanes(rhythm, octaves, velocities);
        // Reorders the arguments for AddSequence, which takes extra and the seq scope before
        // velocities, lengths and on. Keep this mapping in step if either signature changes.
        void Pattern(string category, string name, int steps, int rate, int[] notes, int[] velocities, double[] lengths,
            bool[]? on, params (string, double)[] extra) => AddSequence(category, name, steps, rate, notes, extra, ref seq, velocities, lengths, on);
    }
}
