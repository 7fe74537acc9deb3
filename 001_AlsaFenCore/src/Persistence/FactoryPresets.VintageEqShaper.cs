/*
 * Registers stock presets for four devices through a Builder. Tube EQ and air EQ presets are
 * partial overrides merged onto a full default value set. Volume shaper presets are joined from
 * shape, step-pattern, drawn-point and knob fragments. Envelope filter presets are written out as
 * complete key/value lists. Each device handle comes from b.Device and receives presets through
 * Add(category, name, values), and the local helpers capture the handle and default table declared
 * earlier in their method.
 */
using System.Linq;

using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// The stock presets that ship with the product: the vintage EQ taxonomy
/// (grouped Drums / Bass / Vocals / ...), stock Volume Shaper presets and
/// Envelope Filter presets.
/// </summary>
public static partial class FactoryPresets
{
    // ── vintage EQ taxonomy ──────────────────────────────────────────────────

    static void VintageEqDevices(Builder b)
    {
        // Every Tube call below reaches this handle through the Tube local function, which also
        // reads flat. Both variables must therefore be assigned before the first call, and
        // definite assignment enforces that.
        var tube = b.Device("tubeeq");
        // "Flat" = neutral; every tube preset starts from these values.
        var flat = new (string, double)[]
        {
            ("low_freq", 2), ("low_boost", 0), ("low_atten", 0), ("high_freq", 4), ("high_boost", 0), ("high_bw", 5),
            ("atten_freq", 1), ("high_atten", 0), ("mid_on", 0), ("mid_low_freq", 2), ("mid_low", 0), ("mid_dip_freq", 4),
            ("mid_dip", 0), ("mid_high_freq", 2), ("mid_high", 0), ("drive", 0.2), ("output", 0),
        };

        // Worked merge: Kick Thump overrides 7 keys, so the 10 untouched flat entries come first
        // and its 7 values follow. The result is 17 pairs, with low_boost 6 instead of 0 and drive
        // 0.3 instead of 0.2.
        Tube("Drums", "Kick Thump",
            ("low_freq", 2), ("low_boost", 6), ("low_atten", 4), ("high_freq", 2), ("high_boost", 3), ("high_bw", 3), ("drive", 0.3));
        Tube("Drums", "Drum Bus Snap",
            ("low_freq", 2), ("low_boost", 3), ("high_freq", 2), ("high_boost", 4), ("high_bw", 4), ("mid_on", 1), ("mid_dip_freq", 2), ("mid_dip", 3));
        Tube("Bass", "Bass Weight", ("low_freq", 3), ("low_boost", 5), ("low_atten", 3), ("mid_on", 1), ("mid_dip_freq", 1), ("mid_dip", 3));
        Tube("Bass", "Low End Trick 30", ("low_freq", 1), ("low_boost", 8), ("low_atten", 6));
        Tube("Vocals", "Vocal Air",
            ("high_freq", 5), ("high_boost", 4), ("high_bw", 7), ("atten_freq", 2), ("high_atten", 2), ("mid_on", 1), ("mid_high_freq", 2), ("mid_high", 2), ("mid_dip_freq", 1), ("mid_dip", 2));
        Tube("Vocals", "Vocal Body",
            ("mid_on", 1), ("mid_low_freq", 0), ("mid_low", 3), ("mid_dip_freq", 7), ("mid_dip", 1), ("high_freq", 4), ("high_boost", 2), ("high_bw", 6));
        Tube("Instruments", "Guitar Presence",
            ("mid_on", 1), ("mid_high_freq", 2), ("mid_high", 4), ("mid_dip_freq", 1), ("mid_dip", 3), ("high_freq", 3), ("high_boost", 2));
        Tube("Instruments", "Synth Glow", ("high_freq", 4), ("high_boost", 3), ("high_bw", 6), ("drive", 0.4));
        Tube("Mastering", "Master Sheen",
            ("low_freq", 1), ("low_boost", 2), ("low_atten", 1), ("high_freq", 6), ("high_boost", 3), ("high_bw", 8), ("atten_freq", 2), ("high_atten", 1), ("drive", 0.15));
        Tube("Mastering", "Dark Tape Tone", ("low_freq", 3), ("low_boost", 2), ("atten_freq", 0), ("high_atten", 4), ("drive", 0.5));

        var air = b.Device("aireq");
        // The air defaults hold 8 pairs: every gain and output is 0, and air_freq 7 is the only
        // nonzero entry. Air presets merge onto these the same way Tube presets merge onto flat.
        var zero = new (string, double)[] { ("sub", 0d), ("low", 0d), ("low_mid", 0d), ("mid", 0d), ("high", 0d), ("air", 0d), ("air_freq", 7d), ("output", 0d) };

        Air("Mastering", "Master Air 40k", ("air", 4), ("air_freq", 10));
        Air("Mastering", "Open Top 20k", ("air", 6), ("air_freq", 7));
        // Smile sets five keys, so only low_mid, high and output come from the defaults. The list
        // still holds all 8 keys, and fractional gains such as -1.5 pass through unchanged.
        Air("Mastering", "Smile", ("sub", 2), ("low", 1), ("mid", -1.5), ("air", 4), ("air_freq", 7));
        Air("Vocals", "Vocal Air 10k", ("mid", -1), ("high", 1), ("air", 5), ("air_freq", 5));
        Air("Mix", "Presence", ("high", 2.5), ("air", 3), ("air_freq", 7));
        // Mud Clean leaves air at 0 and air_freq at the default 7.
        Air("Mix", "Mud Clean", ("low_mid", -2.5), ("mid", -1));
        Air("Low End", "Sub Lift", ("sub", 4), ("low", 1.5));

        // Keeps each flat entry whose key none of the overrides use, then appends the overrides in
        // call order, so defaults always precede overrides. An override key that flat lacks is
        // added as an extra pair rather than rejected.
        void Tube(string category, string name, params (string Key, double Value)[] values) =>
            tube.Add(category, name, [.. flat.Where(d => !values.Any(v => v.Key == d.Item1)), .. values]);

        // Uses the same merge as Tube, but against the 8 air defaults instead of flat.
        void Air(string category, string name, params (string Key, double Value)[] values) =>
            air.Add(category, name, [.. zero.Where(d => !values.Any(v => v.Key == d.Item1)), .. values]);
    }

    // ── sidechain + auto-filter ──────────────────────────────────────────────

    static void ShaperAndEnvelopeFilter(Builder b)
    {
        // Shaper presets have no default table. Each preset's value list is exactly the fragments
        // passed to Preset, joined in argument order.
        var shaper = b.Device("volumeshaper");

        // ── Sidechain ducking.
        Preset("Sidechain", "Kick Duck 1/4", Shape(0, "Kick Duck"), Knobs([("rate", 10)]));
        Preset("Sidechain", "Pump 1/4", Shape(0, "Pump"), Knobs([("rate", 10)]));
        Preset("Sidechain", "Soft Pump", Shape(0, "Soft Pump"), Knobs([("rate", 10), ("vol_depth", .8)]));
        Preset("Sidechain", "Hard Duck", Shape(0, "Hard Duck"), Knobs([("rate", 10), ("smooth", .8)]));
        Preset("Sidechain", "Half-Time Pump", Shape(0, "Half-Time Duck"), Knobs([("rate", 13)]));
        // These triggered variants reuse the Kick Duck shape but carry trigger, oneshot and timing
        // knobs instead of rate. Which knobs a shaper preset sets is decided entirely by its Knobs
        // list.
        Preset("Sidechain", "Duck on Kick (Sidechain)", Shape(0, "Kick Duck"),
            Knobs([("trigger", 2), ("oneshot", 1), ("threshold", -30), ("holdoff", 120), ("lookahead", 1), ("smooth", 2)]));
        Preset("Sidechain", "Duck on MIDI Note", Shape(0, "Kick Duck"),
            Knobs([("trigger", 1), ("oneshot", 1), ("lookahead", 1)]));

        // ── Trance gates.
        Preset("Trance Gate", "Gate 1/8", Shape(0, "Gate 1/8"), Knobs([("rate", 7), ("smooth", 1)]));
        Preset("Trance Gate", "Gate 1/16", Shape(0, "Gate 1/16"), Knobs([("rate", 4), ("smooth", .8)]));
        Preset("Trance Gate", "Offbeat Gate", Shape(0, "Offbeat"), Knobs([("rate", 10), ("smooth", 1.5)]));
        // Step-pattern presets use Pattern where the others use Shape, and they set step_attack
        // and step_release rather than rate.
        Preset("Trance Gate", "Trance Gate 1", Pattern("Trance 1"), Knobs([("step_attack", 1), ("step_release", 12)]));
        Preset("Trance Gate", "Trance Gate 2", Pattern("Trance 2"), Knobs([("step_attack", 0.5), ("step_release", 6)]));
        Preset("Trance Gate", "Chopped Pad", Pattern("Chopped"), Knobs([("step_attack", 2), ("step_release", 25), ("vol_depth", 0.9)]));
        Preset("Trance Gate", "Ghost Gate", Pattern("Half Level Ghosts"), Knobs([("step_release", 8)]));
        Preset("Trance Gate", "Build-Up 32", Pattern("Build 32"), Knobs([("step_release", 4)]));

        // ── Movement.
        Preset("Movement", "Filter Pump", Shape(0, "Pump"), Draw(1, [new(0, .1, .5), new(.6, 1, 0), new(1, 1, 0)]),
            Knobs([("rate", 10), ("vol_depth", .5), ("filt_on", 1), ("filt_low", 250), ("filt_high", 14000), ("filt_res", .3)]));
        Preset("Movement", "Auto-Pan 1/4", Shape(2, "Sine"),
            Knobs([("vol_on", 0), ("pan_on", 1), ("pan_depth", .8), ("rate", 10)]));
        Preset("Movement", "Ping-Pong 1/8", Shape(2, "Square"),
            Knobs([("vol_on", 0), ("pan_on", 1), ("pan_depth", .7), ("rate", 10), ("smooth", 4)]));
        Preset("Movement", "Width Breathe", Shape(3, "Triangle"),
            Knobs([("vol_on", 0), ("width_on", 1), ("rate", 15)]));
        Preset("Movement", "Wobble 1/8", Draw(1, [new(0, 0, .5), new(.5, 1, .5)]),
            Knobs([("vol_on", 0), ("filt_on", 1), ("filt_low", 120), ("filt_high", 4000), ("filt_res", .55), ("filt_slope", 1), ("rate", 7)]));
        Preset("Movement", "High-Pass Riser", Shape(1, "Saw Up"),
            Knobs([("vol_on", 0), ("filt_on", 1), ("filt_type", 1), ("filt_low", 30), ("filt_high", 3000), ("filt_res", .35), ("rate", 17)]));
        Preset("Movement", "Stutter 1/4", Shape(0, "Stutter"), Knobs([("rate", 10), ("smooth", .5)]));

        // ── Envelope Filter.
        var ef = b.Device("envfilter");
        // Envelope filter presets are literal lists with no merge step. A key left out, such as
        // slope or drive in most Wah presets, is simply absent from what Add receives.
        ef.Add("Wah", "Classic Auto-Wah",
            [("type", 1), ("model", 1), ("resonance", 0.6), ("from", 350), ("to", 2600),
            ("sensitivity", 8), ("attack", 4), ("release", 140)]);
        ef.Add("Wah", "Funk Guitar",
            [("type", 1), ("model", 0), ("resonance", 0.7), ("from", 450), ("to", 3200),
            ("sensitivity", 12), ("attack", 2), ("release", 90)]);
        ef.Add("Wah", "Quack Bass",
            [("type", 0), ("slope", 1), ("model", 1), ("resonance", 0.75), ("from", 180), ("to", 1800),
            ("sensitivity", 10), ("attack", 3), ("release", 120), ("drive", 6)]);
        ef.Add("Wah", "Down Sweep",
            [("type", 0), ("model", 1), ("resonance", 0.55), ("from", 300), ("to", 4000), ("direction", 1),
            ("sensitivity", 6), ("release", 200)]);
        ef.Add("Synth", "Acid Squelch",
            [("type", 0), ("slope", 1), ("model", 1), ("resonance", 0.85), ("from", 150), ("to", 5000),
            ("sensitivity", 4), ("attack", 1), ("release", 180), ("drive", 12)]);
        ef.Add("Synth", "Soft Envelope LP",
            [("type", 0), ("model", 0), ("resonance", 0.25), ("from", 600), ("to", 9000),
            ("sensitivity", 6), ("attack", 15), ("release", 400)]);
        ef.Add("Synth", "Envelope High-Pass",
            [("type", 2), ("model", 0), ("resonance", 0.4), ("from", 900), ("to", 60),
            ("sensitivity", 6), ("release", 250)]);

        // ── Vowel.
        ef.Add("Vowel", "Talking Wah",
            [("type", 3), ("vowel_start", 3), ("vowel_end", 0), ("resonance", 0.55),
            ("sensitivity", 10), ("attack", 5), ("release", 160)]);
        ef.Add("Vowel", "Yeah",
            [("type", 3), ("vowel_start", 2), ("vowel_end", 0), ("resonance", 0.5),
            ("sensitivity", 8), ("attack", 8), ("release", 220)]);
        // Robot Vowels sets sensitivity to 0 and sets lfo_amount and lfo_division. The LFO presets
        // below likewise pair lfo_amount and lfo_division with a sensitivity value, negative in
        // Slow Sweep.
        ef.Add("Vowel", "Robot Vowels",
            [("type", 3), ("vowel_start", 0), ("vowel_end", 4), ("resonance", 0.7),
            ("lfo_amount", 0.6), ("lfo_division", 6), ("sensitivity", 0)]);

        // ── LFO-riding filter.
        ef.Add("LFO", "Envelope + Wobble",
            [("type", 0), ("model", 1), ("resonance", 0.65), ("from", 200), ("to", 3000),
            ("lfo_amount", 0.5), ("lfo_division", 6), ("sensitivity", 6)]);
        ef.Add("LFO", "Slow Sweep",
            [("type", 1), ("model", 0), ("resonance", 0.5), ("from", 300), ("to", 6000),
            ("lfo_amount", 1), ("lfo_division", 3), ("sensitivity", -12)]);

        // ── Sidechain-keyed.
        ef.Add("Sidechain", "Keyed Filter Open",
            [("type", 0), ("model", 1), ("resonance", 0.45), ("from", 200), ("to", 8000),
            ("sensitivity", 6), ("attack", 2), ("release", 180)]);

        // Flattens the fragment arrays with SelectMany, keeping their order and any repeated keys.
        // It then hands the single list to the shaper device under the given category and name.
        void Preset(string category, string name, params (string, double)[][] parts) =>
            shaper.Add(category, name, [.. parts.SelectMany(p => p)]);
        // These helpers are static, so they capture nothing. Shape, Pattern and Draw only forward
        // to the class's ShaperShape, ShaperSteps and ShaperPoints, which return the pair arrays.
        static (string, double)[] Shape(int lane, string shape) => ShaperShape(lane, shape);
        static (string, double)[] Pattern(string steps) => ShaperSteps(steps);
        static (string, double)[] Draw(int lane, ShaperPoint[] points) => ShaperPoints(lane, points);
        // Knobs returns its argument unchanged, so a plain knob list becomes one more fragment for
        // Preset.
        static (string, double)[] Knobs((string, double)[] values) => values;
    }
}
