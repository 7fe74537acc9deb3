/*
 * Builds a modular patch as text from a category and a seed, then parses it into a ModularPatch.
 * Generate creates a Builder seeded with the given value and hands it to one recipe per category.
 * Each recipe adds modules at grid columns and rows and cables them from sources through filters
 * and amplifiers. It passes the end of that chain to Effects for optional chorus, delay and
 * reverb, then places the output module and one macro knob and returns a display name. The Builder
 * owns the only Random, so the same seed repeats a patch only while the order and number of draws
 * stay unchanged.
 */
namespace AlsaFen.Core.Modular;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Procedurally designs working modular patches. Modules are laid out left to
/// right through the rack like a signal chain, and every seed is different:
/// octaves, detunes, envelopes and filters are varied within set ranges.
/// </summary>
public static class ModularGenerator
{
    /// <summary>Patch categories that sound like keyboard synths.</summary>
    public static readonly IReadOnlyList<ModularPatchCategory> Subtractive =
        [ModularPatchCategory.Lead, ModularPatchCategory.Bass, ModularPatchCategory.Pad,
            ModularPatchCategory.Pluck, ModularPatchCategory.Keys];

    /// <summary>Patch categories that are deliberately weird — West Coast only.</summary>
    public static readonly IReadOnlyList<ModularPatchCategory> WestCoast =
        [ModularPatchCategory.Bell, ModularPatchCategory.Texture, ModularPatchCategory.Drone,
            ModularPatchCategory.Fx];

    /// <summary>
    /// Only Fx gets a custom title, shown as "FX"; every other category uses its enum name as
    /// written.
    /// </summary>
    public static string Title(ModularPatchCategory category) => category switch
    {
        ModularPatchCategory.Fx => "FX",
        _ => category.ToString(),
    };

    /// <summary>
    /// The seed is stored with the result, so passing the same category and seed back in rebuilds
    /// the same patch.
    /// </summary>
    public static GeneratedModularPatch Generate(ModularPatchCategory category, int seed)
    {
        var b = new Builder(seed);
        // Any category value not listed here, including an out-of-range enum value, falls to the
        // Fx recipe through the discard arm.
        var name = category switch
        {
            ModularPatchCategory.Lead => Lead(b),
            ModularPatchCategory.Bass => Bass(b),
            ModularPatchCategory.Pad => Pad(b),
            ModularPatchCategory.Pluck => Pluck(b),
            ModularPatchCategory.Keys => Keys(b),
            ModularPatchCategory.Bell => Bell(b),
            ModularPatchCategory.Texture => Texture(b),
            ModularPatchCategory.Drone => Drone(b),
            _ => Fx(b),
        };
        // Build runs only after the recipe returns, so the name and the module text come from one
        // sequence of draws.
        return new GeneratedModularPatch(name, category, seed, b.Build());
    }

    static string Lead(Builder b)
    {
        // Either a detuned supersaw, or two oscillators (octave-stacked or
        // detuned) with an LFO vibrato. The filter is a plain filter or a ladder.
        var super = b.Chance(0.30);
        // The && short-circuits, so this second draw happens only when the supersaw was not
        // chosen. The odds work out to 30% supersaw, 0.7 × 0.4 = 28% octave stack, and 42% detuned
        // pair.
        var stacked = !super && b.Chance(0.40);
        int osc;
        if (super)
        {
            osc = b.M("supersaw", 1, 1,
                ("detune", b.R(0.2, 0.45)), ("mix", b.R(0.5, 0.75)), ("level", 0.6));
        }
        else
        {
            var shape = b.Pick(2, 2, 3);                // two-in-three saw, one-in-three square
            var osc1 = b.M("osc", 1, 0, ("wave", shape), ("pw", b.R(0.30, 0.50)), ("level", 0.6));
            // A stacked patch shifts the second oscillator a whole octave up or down with no fine
            // offset. Otherwise it keeps the same pitch and is detuned by 5 to 11 in either
            // direction; for example, R giving 7.5 and Sign giving −1 yields fine = −7.5.
            var osc2 = b.M("osc", 1, 2, ("wave", b.Pick(2, 3)),
                ("tune", stacked ? b.Pick(12, -12) : 0), ("fine", stacked ? 0 : b.R(5, 11) * b.Sign()),
                ("level", 0.45));
            osc = b.M("mixer", 2, 1);
            b.C(osc1, 0, osc, 0); b.C(osc2, 0, osc, 1);
            // One LFO feeds input 1 of both oscillators, each with its own small random amount, so
            // the two vibrato depths usually differ slightly.
            var lfo = b.M("lfo", 0, 3, ("rate", b.R(4.8, 6.2)), ("wave", 0), ("retrig", 0));
            b.C(lfo, 0, osc1, 1, b.R(0.003, 0.006));
            b.C(lfo, 0, osc2, 1, b.R(0.003, 0.006));
        }

        // The ladder and the plain filter are equally likely, and only the ladder gets a drive
        // value.
        var filt = b.Chance(0.5)
            ? b.M("ladder", 3, 1, ("cutoff", b.RLog(1400, 3800)), ("res", b.R(0.2, 0.5)), ("drive", b.R(0.1, 0.4)))
            : b.M("filter", 3, 1, ("cutoff", b.RLog(1500, 4000)), ("res", b.R(0.2, 0.5)));
        var flt = b.M("adsr", 3, 3, ("attack", b.RLog(0.001, 0.010)), ("decay", b.R(0.2, 0.6)),
            ("sustain", b.R(0.3, 0.6)), ("release", b.R(0.2, 0.5)));
        var amp = b.M("adsr", 4, 3, ("attack", b.RLog(0.002, 0.012)), ("decay", 0.3),
            ("sustain", b.R(0.7, 0.95)), ("release", b.R(0.15, 0.4)));
        var vca = b.M("vca", 4, 1, ("gain", 1.4));
        // The filter envelope reaches the filter's input 1 scaled by 12 to 30, while the amp
        // envelope drives the VCA's input 1.
        b.C(osc, 0, filt, 0); b.C(flt, 0, filt, 1, b.R(12, 30));
        b.C(filt, 0, vca, 0); b.C(amp, 0, vca, 1);
        // Named arguments are still evaluated left to right, so these three draws happen before
        // Effects makes its own. The chain ends at column 4, so the effects start at column 5.
        var output = Effects(b, vca, 5, delay: b.Chance(0.6), chorus: b.Chance(0.4), reverb: b.Chance(0.3) ? 0.18 : 0);
        b.Out(output);
        b.Macro(1, filt, 1, 36);
        // The four-name Pick runs only in the plain two-oscillator case, because the conditional
        // operator evaluates just the chosen branch.
        return super ? "Super Lead" : stacked ? "Octave Lead" : b.Pick("Saw Lead", "Classic Lead", "Bright Lead", "Solo Lead");
    }

    static string Bass(Builder b)
    {
        // 40% of seeds get a square main oscillator (wave 3) and the rest a saw (wave 2); the same
        // flag later picks the name list.
        var square = b.Chance(0.40);
        var osc = b.M("osc", 1, 0, ("wave", square ? 3 : 2), ("pw", b.R(0.3, 0.5)), ("level", 0.7));
        var sub = b.M("subosc", 1, 2, ("octave", 1), ("wave", b.Pick(0, 1)), ("level", b.R(0.5, 0.8)));
        var mix = b.M("mixer", 2, 1);
        b.C(osc, 0, mix, 0); b.C(sub, 0, mix, 1);
        // The cutoff is log-uniform, so values from 180 to 360 come up about 58% of the time (ln 2
        // / ln 3.33).
        var filt = b.M("ladder", 3, 1, ("cutoff", b.RLog(180, 600)), ("res", b.R(0.2, 0.6)), ("drive", b.R(0.2, 0.5)));
        var flt = b.M("adsr", 3, 3, ("attack", 0.001), ("decay", b.R(0.12, 0.35)),
            ("sustain", b.R(0.0, 0.3)), ("release", 0.08));
        var amp = b.M("adsr", 4, 3, ("attack", 0.001), ("decay", 0.3),
            ("sustain", b.R(0.75, 0.95)), ("release", b.R(0.05, 0.12)));
        var vca = b.M("vca", 4, 1);
        // The filter envelope depth here is 24 to 40, well above the lead's 12 to 30, on a much
        // lower cutoff.
        b.C(mix, 0, filt, 0); b.C(flt, 0, filt, 1, b.R(24, 40));
        b.C(filt, 0, vca, 0); b.C(amp, 0, vca, 1);
        // Bass skips Effects. The drive at column 5 is the last stage, so Out places the output at
        // column 6 on the drive's row.
        var drive = b.M("drive", 5, 1, ("drive", b.R(4, 10)), ("mix", b.R(0.3, 0.6)));
        b.C(vca, 0, drive, 0);
        b.Out(drive);
        b.Macro(1, filt, 1, 30);
        return square ? b.Pick("Square Bass", "Hollow Bass") : b.Pick("Saw Bass", "Punch Bass", "Moog-ish Bass");
    }

    static string Pad(Builder b)
    {
        var super = b.Chance(0.35);
        int osc;
        if (super)
        {
            osc = b.M("supersaw", 1, 1, ("detune", b.R(0.25, 0.5)), ("mix", b.R(0.6, 0.85)), ("level", 0.5));
        }
        else
        {
            // The two saws get fine offsets of opposite sign, each from its own 6-to-12 draw, so
            // their spread lies between 12 and 24 and is rarely symmetric.
            var saw1 = b.M("osc", 1, 0, ("wave", 2), ("fine", -b.R(6, 12)), ("level", 0.5));
            var saw2 = b.M("osc", 1, 2, ("wave", 2), ("fine", b.R(6, 12)), ("level", 0.5));
            osc = b.M("mixer", 2, 1);
            b.C(saw1, 0, osc, 0); b.C(saw2, 0, osc, 1);
            // Half of the non-supersaw pads add a third oscillator tuned 12 up on mixer input 2,
            // at half the saws' level.
            if (b.Chance(0.5))
            {
                var sub = b.M("osc", 1, 4, ("wave", b.Pick(0, 1)), ("tune", 12), ("level", 0.25));
                b.C(sub, 0, osc, 2);
            }
        }
        var filt = b.M("filter", 3, 1, ("cutoff", b.RLog(500, 1800)), ("res", b.R(0.1, 0.35)));
        var lfo = b.M("lfo", 2, 3, ("rate", b.RLog(0.08, 0.4)), ("wave", b.Pick(0, 1)), ("retrig", 0));
        var flt = b.M("adsr", 4, 3, ("attack", b.RLog(0.4, 2.2)), ("decay", b.R(1, 2)),
            ("sustain", b.R(0.7, 0.9)), ("release", b.R(1.8, 4.5)));
        var vca = b.M("vca", 4, 1);
        // Filter input 1 receives two cables: the slow LFO at 4 to 9 and the envelope at 6 to 14.
        b.C(osc, 0, filt, 0); b.C(lfo, 0, filt, 1, b.R(4, 9));
        b.C(flt, 0, filt, 1, b.R(6, 14));             // ENV adds openness after the breathe
        // The envelope that moves the filter also shapes the VCA, so the filter and the loudness
        // follow one curve.
        b.C(filt, 0, vca, 0); b.C(flt, 0, vca, 1);
        // Pads always take chorus and reverb and never delay. A reverb mix of 0.3 to 0.5 and a
        // size of 0.7 to 0.95 replace the Effects defaults.
        var output = Effects(b, vca, 5, delay: false, chorus: true, reverb: b.R(0.3, 0.5), size: b.R(0.7, 0.95));
        b.Out(output);
        b.Macro(1, filt, 1, 36);
        return super ? "Super Pad" : b.Pick("Warm Pad", "Analog Pad", "Strings Pad", "Soft Pad");
    }

    static string Pluck(Builder b)
    {
        // 35% of seeds take the karplus branch and return early, so none of the draws below happen
        // for those seeds.
        if (b.Chance(0.35))
        {
            var ks = b.M("karplus", 1, 1, ("decay", b.RLog(0.8, 4)), ("damping", b.R(0.2, 0.6)), ("level", 0.8));
            var ksFilt = b.M("filter", 2, 1, ("cutoff", b.RLog(2500, 7000)), ("res", b.R(0.05, 0.2)));
            b.C(ks, 0, ksFilt, 0);
            // The string voice ends at column 2, so its effects begin at column 3.
            var ksOutput = Effects(b, ksFilt, 3, delay: b.Chance(0.5), chorus: false, reverb: b.R(0.15, 0.3));
            b.Out(ksOutput);
            b.Macro(1, ksFilt, 1, 24);
            return "String Pluck";
        }
        // Pick(1, 1, 3) makes a single voice twice as likely as three-voice unison.
        var osc = b.M("osc", 1, 1, ("wave", b.Pick(2, 3)), ("pw", b.R(0.2, 0.5)),
            ("unison", b.Pick(1, 1, 3)), ("spread", b.R(0.05, 0.15)), ("level", 0.7));
        var filt = b.M("filter", 2, 1, ("cutoff", b.RLog(300, 900)), ("res", b.R(0.2, 0.45)));
        var flt = b.M("adsr", 2, 3, ("attack", 0.001), ("decay", b.R(0.12, 0.35)),
            ("sustain", 0.0), ("release", 0.2));
        var amp = b.M("adsr", 3, 3, ("attack", 0.001), ("decay", b.R(0.35, 0.9)),
            ("sustain", 0.0), ("release", 0.3));
        var vca = b.M("vca", 3, 1);
        // Both envelopes have sustain 0, so every note decays to silence even while held. The
        // filter envelope depth is 30 to 48.
        b.C(osc, 0, filt, 0); b.C(flt, 0, filt, 1, b.R(30, 48));
        b.C(filt, 0, vca, 0); b.C(amp, 0, vca, 1);
        var output = Effects(b, vca, 4, delay: true, chorus: false, reverb: b.R(0.12, 0.22));
        b.Out(output);
        b.Macro(1, filt, 1, 36);
        return b.Pick("Synth Pluck", "Bright Pluck", "Short Pluck");
    }

    static string Keys(Builder b)
    {
        // The note module is created before the branch choice, so it gets id 1 in both variants.
        // In the FM branch it feeds input 0 of both operators.
        var note = b.M("note", 0, 1);
        int output;
        if (b.Chance(0.6))
        {
            // Ratio 14 has a one-in-four chance and is the only value that passes the ratio >= 14
            // test below, which gives the E-Piano name.
            var ratio = b.Pick(14, 1, 2, 3);
            var mod = b.M("fmop", 1, 0, ("ratio", ratio), ("level", b.R(0.25, 0.5)));
            var modEnv = b.M("adsr", 1, 2, ("attack", 0.001), ("decay", b.R(0.3, 0.6)),
                ("sustain", 0.0), ("release", 0.3));
            var modVca = b.M("vca", 2, 0);
            var carrier = b.M("fmop", 3, 1, ("ratio", 1), ("feedback", b.R(0.05, 0.2)), ("level", 0.8));
            var ampEnv = b.M("adsr", 3, 3, ("attack", 0.002), ("decay", b.R(1.5, 3)),
                ("sustain", b.R(0.2, 0.4)), ("release", b.R(0.6, 1)));
            var outVca = b.M("vca", 4, 1);
            b.C(note, 0, mod, 0); b.C(note, 0, carrier, 0);
            b.C(mod, 0, modVca, 0); b.C(modEnv, 0, modVca, 1);
            // The modulator reaches the carrier only through modVca, whose gain follows a
            // zero-sustain envelope, so the FM depth decays on each note.
            b.C(modVca, 0, carrier, 1, b.R(0.2, 0.5));
            b.C(carrier, 0, outVca, 0); b.C(ampEnv, 0, outVca, 1);
            var tremolo = b.M("tremolo", 5, 1, ("rate", b.R(3, 5)), ("depth", b.R(0.12, 0.3)));
            b.C(outVca, 0, tremolo, 0);
            b.Out(tremolo);
            // The macro adds to the carrier's input 1, the same input the modulator feeds, at a
            // small amount of 0.5.
            b.Macro(1, carrier, 1, 0.5);
            return ratio >= 14 ? "FM E-Piano" : "FM Keys";
        }
        // Oscillator, mixer and envelope settings are fixed here; per seed, only the cutoff and
        // the values drawn in Effects change.
        var osc1 = b.M("osc", 1, 0, ("wave", 3), ("pw", 0.5), ("level", 0.45));
        var osc2 = b.M("osc", 1, 2, ("wave", 0), ("tune", 12), ("level", 0.35));
        var mix = b.M("mixer", 2, 1);
        var filt = b.M("filter", 3, 1, ("cutoff", b.RLog(2000, 4500)), ("res", 0.1));
        var amp = b.M("adsr", 3, 3, ("attack", 0.005), ("decay", 0.2), ("sustain", 1.0), ("release", 0.12));
        var vca = b.M("vca", 4, 1);
        b.C(osc1, 0, mix, 0); b.C(osc2, 0, mix, 1);
        b.C(mix, 0, filt, 0); b.C(filt, 0, vca, 0); b.C(amp, 0, vca, 1);
        output = Effects(b, vca, 5, delay: false, chorus: true, reverb: 0.15);
        b.Out(output);
        b.Macro(1, filt, 1, 24);
        return "Organ Keys";
    }

    /// <summary>A low-pass gate: one SLOPE stage closes a filter and a VCA together.</summary>
    static int LowPassGate(Builder b, int input, int column, double fall)
    {
        // The stage shares the gate filter's column on row 3, and only the gate VCA moves one
        // column right, so callers start Effects at column + 2.
        var stage = b.M("slope", column, 3, ("rise", b.RLog(0.001, 0.006)),
            ("fall", fall), ("shape", b.R(0.3, 0.7)));
        var gateFilt = b.M("filter", column, 1, ("cutoff", b.RLog(250, 700)), ("res", b.R(0.05, 0.25)));
        var gateVca = b.M("vca", column + 1, 1);
        // One stage output both opens the cutoff by 48 to 60 and sets the VCA gain, so the filter
        // and the VCA follow the same fall time passed in.
        b.C(input, 0, gateFilt, 0); b.C(stage, 0, gateFilt, 1, b.R(48, 60));
        b.C(gateFilt, 0, gateVca, 0); b.C(stage, 0, gateVca, 1);
        // Returns the VCA id so the caller can keep chaining from the gate's output.
        return gateVca;
    }

    static string Bell(Builder b)
    {
        var note = b.M("note", 0, 1);
        // All six ratios are non-integers, so the modulator never sits at a whole-number multiple
        // of the note.
        var ratio = b.Pick(1.41, 2.76, 3.50, 5.19, 7.10, 1.73);
        var mod = b.M("fmop", 1, 0, ("ratio", ratio), ("level", b.R(0.5, 1.0)));
        var modEnv = b.M("slope", 1, 2, ("rise", 0.001), ("fall", b.R(0.8, 2.5)),
            ("shape", b.R(0.3, 0.7)));
        var modVca = b.M("vca", 2, 0);
        var carrier = b.M("fmop", 3, 0, ("ratio", 1), ("level", 0.8));
        b.C(note, 0, mod, 0); b.C(note, 0, carrier, 0);
        b.C(mod, 0, modVca, 0); b.C(modEnv, 0, modVca, 1);
        b.C(modVca, 0, carrier, 1, b.R(0.3, 0.9));
        // The gate fills columns 4 and 5, so Effects starts at column 6.
        var gateVca = LowPassGate(b, carrier, column: 4, fall: b.R(1.5, 4));
        var output = Effects(b, gateVca, 6, delay: b.Chance(0.4), chorus: false,
            reverb: b.R(0.25, 0.4), size: b.R(0.6, 0.9));
        b.Out(output);
        // The macro drives modVca's input 1, so it changes the FM depth rather than a filter
        // cutoff.
        b.Macro(1, modVca, 1, 1);
        return b.Pick("FM Bell", "Metal Bell", "Gong", "Glass Bell");
    }

    static string Texture(Builder b)
    {
        // Pick(0, -12, 12) keeps the source at pitch one time in three and shifts it an octave
        // otherwise.
        var osc = b.M("osc", 1, 0, ("wave", b.Pick(0, 1)), ("tune", b.Pick(0, -12, 12)), ("level", 0.7));
        var noise = b.M("noise", 1, 2, ("color", 1), ("level", b.R(0.05, 0.2)));
        var mix = b.M("mixer", 2, 1);
        b.C(osc, 0, mix, 0); b.C(noise, 0, mix, 1);
        // The free-cycling breathe slope (cycle=1) moves fold input 1 by 2 to 4, and the macro
        // later targets the same input.
        var fold = b.M("wavefold", 3, 1, ("fold", b.R(2, 5)), ("symmetry", b.R(-0.4, 0.4)));
        var breathe = b.M("slope", 3, 3, ("rise", b.R(2, 6)), ("fall", b.R(3, 8)),
            ("shape", b.R(-0.3, 0.3)), ("cycle", 1));
        var drift = b.M("random", 4, 3, ("rate", b.RLog(0.2, 1)), ("smooth", b.R(0.7, 1.0)));
        // Half the seeds run the folded signal through a comb, the rest through
        // a resonant filter that the random source sweeps.
        var gliss = b.Chance(0.5);
        // The comb and the filter share one variable and grid slot (column 4, row 1), so the
        // cables after it work for either. Only the filter gets the drift cable on input 1.
        var fmk = gliss
            ? b.M("comb", 4, 1, ("feedback", b.R(0.4, 0.72)))
            : b.M("filter", 4, 1, ("cutoff", b.RLog(800, 3000)), ("res", b.R(0.3, 0.6)));
        var amp = b.M("adsr", 5, 3, ("attack", b.R(1, 3)), ("decay", 1),
            ("sustain", 0.85), ("release", b.R(3, 6)));
        var vca = b.M("vca", 5, 1, ("gain", 0.3));
        b.C(mix, 0, fold, 0); b.C(breathe, 0, fold, 1, b.R(2, 4));
        b.C(fold, 0, fmk, 0);
        if (!gliss)
        {
            b.C(drift, 0, fmk, 1, b.R(8, 14));            // RANDOM sweeps the filter around
        }
        b.C(fmk, 0, vca, 0); b.C(amp, 0, vca, 1);
        var output = Effects(b, vca, 6, delay: b.Chance(0.5), chorus: true,
            reverb: b.R(0.4, 0.6), size: 0.92);
        b.Out(output);
        b.Macro(1, fold, 1, 4);
        return b.Pick("Folded Texture", "Wandering Texture", "Grain Cloud", "Shimmer Texture");
    }

    static string Drone(Builder b)
    {
        // The mixer takes three sources on inputs 0, 1 and 2: a saw tuned −12, a second oscillator
        // fine-tuned 4 to 9, and a sub oscillator.
        var low = b.M("osc", 1, 0, ("wave", 2), ("tune", -12), ("level", 0.5));
        var detune = b.M("osc", 1, 2, ("wave", b.Pick(2, 3)), ("fine", b.R(4, 9)), ("level", 0.45));
        var sub = b.M("subosc", 1, 4, ("octave", 1), ("wave", 1), ("level", 0.4));
        var mix = b.M("mixer", 2, 1);
        b.C(low, 0, mix, 0); b.C(detune, 0, mix, 1); b.C(sub, 0, mix, 2);
        var fold = b.M("wavefold", 3, 1, ("fold", b.R(1.5, 3)), ("mix", b.R(0.4, 0.8)));
        // Swell and breathe both cycle (cycle=1) with independent rise and fall draws. Swell moves
        // the fold by 1 to 2.5, and breathe moves the cutoff by 12 to 24.
        var swell = b.M("slope", 3, 3, ("rise", b.R(6, 14)), ("fall", b.R(6, 14)), ("cycle", 1));
        var filt = b.M("ladder", 4, 1, ("cutoff", b.RLog(300, 900)), ("res", b.R(0.3, 0.6)));
        var breathe = b.M("slope", 4, 3, ("rise", b.R(4, 10)), ("fall", b.R(4, 10)),
            ("shape", 0.3), ("cycle", 1));
        var amp = b.M("adsr", 5, 3, ("attack", b.R(2, 4)), ("decay", 1),
            ("sustain", 1.0), ("release", b.R(4, 8)));
        var vca = b.M("vca", 5, 1, ("gain", 0.9));
        b.C(mix, 0, fold, 0); b.C(swell, 0, fold, 1, b.R(1, 2.5));
        b.C(fold, 0, filt, 0); b.C(breathe, 0, filt, 1, b.R(12, 24));
        b.C(filt, 0, vca, 0); b.C(amp, 0, vca, 1);
        // The positional true is the delay flag, so drones always get a delay, with feedback 0.5
        // to 0.7 instead of the 0.25 to 0.45 drawn in Effects.
        var output = Effects(b, vca, 6, true, chorus: false, reverb: b.R(0.35, 0.5),
            size: 0.95, feedback: b.R(0.5, 0.7));
        b.Out(output);
        b.Macro(1, filt, 1, 30);
        return b.Pick("Dark Drone", "Deep Drone", "Folded Drone");
    }

    static string Fx(Builder b)
    {
        // Each of the three variants has a one-in-three chance, and the chosen variant fixes both
        // the layout and the name.
        switch (b.Pick(0, 1, 2))
        {
            case 0:
            {
                var noise = b.M("noise", 1, 1, ("color", b.Pick(0, 1)), ("level", 0.7));
                // The filter type is 0 or 2 with equal odds. The riser slope pushes the low
                // 150-to-300 cutoff by 54 to 66.
                var sweep = b.M("filter", 2, 1, ("type", b.Pick(0, 2)), ("cutoff", b.RLog(150, 300)),
                    ("res", b.R(0.5, 0.75)));
                var riser = b.M("slope", 2, 3, ("rise", b.R(3, 8)), ("fall", 0.05),
                    ("shape", b.R(0.3, 0.8)));
                var amp = b.M("adsr", 3, 3, ("attack", b.R(1.5, 4)), ("decay", 1),
                    ("sustain", 1.0), ("release", 1));
                var vca = b.M("vca", 3, 1);
                b.C(noise, 0, sweep, 0); b.C(riser, 0, sweep, 1, b.R(54, 66));
                b.C(sweep, 0, vca, 0); b.C(amp, 0, vca, 1);
                // Passing feedback 0.55 fixes the delay feedback, so Effects makes no draw for it.
                var output = Effects(b, vca, 4, delay: true, chorus: false, reverb: 0.4, size: 0.9,
                    feedback: 0.55);
                b.Out(output);
                b.Macro(1, sweep, 1, 24);
                return "Noise Riser";
            }
            case 1:
            {
                var osc = b.M("osc", 1, 1, ("wave", b.Pick(0, 2)), ("level", 0.8));
                var zap = b.M("slope", 1, 3, ("rise", 0.0005), ("fall", b.R(0.05, 0.25)),
                    ("shape", 0.7));
                // The zap slope has a very short rise and moves the oscillator's input 1 by 2 to 6
                // over a 0.05-to-0.25 fall.
                b.C(zap, 0, osc, 1, b.R(2, 6));
                var gateVca = LowPassGate(b, osc, column: 2, fall: b.R(0.15, 0.5));
                var output = Effects(b, gateVca, 4, delay: true, chorus: false, reverb: 0.2,
                    size: 0.6, feedback: 0.45);
                b.Out(output);
                b.Macro(1, osc, 1, 4);
                return "Laser Zap";
            }
            default:
            {
                // Ring modulation: two oscillators an interval apart multiplied in a VCA.
                var osc1 = b.M("osc", 1, 0, ("wave", 0), ("level", 1.0));
                var osc2 = b.M("osc", 1, 2, ("wave", b.Pick(0, 1)),
                    ("tune", b.Pick(7, 11, 19, -5)), ("fine", b.R(-30, 30)), ("level", 1.0));
                // Here the VCA's input 1, fed by an envelope in the other recipes, takes osc2's
                // output as the second factor.
                var rm = b.M("vca", 2, 1);
                b.C(osc1, 0, rm, 0); b.C(osc2, 0, rm, 1);
                var gateVca = LowPassGate(b, rm, column: 3, fall: b.R(0.6, 2.0));
                var output = Effects(b, gateVca, 5, delay: true, chorus: false, reverb: 0.3,
                    size: 0.6, feedback: b.R(0.5, 0.75));
                b.Out(output);
                // The macro goes to osc2's input 1 at 0.5, so it changes the second factor rather
                // than the gate.
                b.Macro(1, osc2, 1, 0.5);
                return "Ring Metal";
            }
        }
    }

    /// <summary>
    /// Chains the enabled stages in a fixed order, chorus then delay then reverb, and returns the
    /// last module's id. A reverb value of zero or less turns reverb off, and a positive value
    /// becomes its mix.
    /// </summary>
    static int Effects(Builder b, int input, int column, bool delay, bool chorus,
        double reverb, double size = 0.6, double? feedback = null)
    {
        var at = input;
        if (chorus)
        {
            // column++ gives chorus and delay their own columns, while reverb uses the column as
            // it stands. Starting at 5 with all three stages, chorus lands in 5, delay in 6,
            // reverb in 7, and Out then places the output in 8.
            var ch = b.M("chorus", column++, 1, ("rate", b.R(0.3, 0.9)),
                ("depth", b.R(2, 4)), ("mix", b.R(0.3, 0.5)));
            b.C(at, 0, ch, 0);
            at = ch;
        }
        if (delay)
        {
            // When feedback is given, ?? skips the R draw, which removes one draw from the
            // sequence for that seed.
            var d = b.M("delay", column++, 1, ("time", b.Pick(187.5, 250.0, 375.0, 500.0)),
                ("feedback", feedback ?? b.R(0.25, 0.45)), ("mix", b.R(0.15, 0.3)));
            b.C(at, 0, d, 0);
            at = d;
        }
        if (reverb > 0)
        {
            var rv = b.M("reverb", column, 1, ("size", size),
                ("damping", b.R(0.3, 0.6)), ("mix", reverb));
            b.C(at, 0, rv, 0);
            at = rv;
        }
        // If no stage was added, at is still input, and Out cables straight from it.
        return at;
    }

    /// <summary>A tiny scratch rack used while a patch is assembled.</summary>
    sealed class Builder
    {
        /// <summary>
        /// The single source of randomness; every helper below draws from it in call order.
        /// </summary>
        readonly Random _random;
        readonly StringBuilder _modules;
        /// <summary>
        /// Modules and cables have separate buffers, so Build emits every "m" line before any "c"
        /// line whatever order M and C are called in.
        /// </summary>
        readonly StringBuilder _cables;
        /// <summary>
        /// The next module id starts at 1 and rises by one per M call, including the out and macro
        /// modules.
        /// </summary>
        int _next;
        /// <summary>
        /// The rightmost column used so far, starting at 0.
        /// </summary>
        int _maxColumn;
        /// <summary>
        /// The row of the latest module placed in the rightmost column; Out reuses it to line the
        /// output up with the end of the chain.
        /// </summary>
        int _outRow;

        public Builder(int seed)
        {
            _random = new Random(seed);
            _modules = new StringBuilder();
            _cables = new StringBuilder();
            _next = 1;
            _outRow = 1;
        }

        /// <summary>
        /// Uniform in [lo, hi), since NextDouble lies in [0, 1): R(0.2, 0.45) with a draw of 0.5
        /// gives 0.325. RLog below draws the exponent instead, so RLog(1400, 3800) with 0.5 gives
        /// 1400 × √(3800/1400) ≈ 2306.
        /// </summary>
        public double R(double lo, double hi) => lo + _random.NextDouble() * (hi - lo);

        /// <summary>Log-uniform pick between lo and hi.</summary>
        public double RLog(double lo, double hi) => lo * Math.Pow(hi / lo, _random.NextDouble());

        /// <summary>
        /// True with probability p: p ≤ 0 never fires, and p ≥ 1 always does.
        /// </summary>
        public bool Chance(double p) => _random.NextDouble() < p;
        /// <summary>
        /// Next(2) returns 0 or 1, so +1 and −1 are equally likely.
        /// </summary>
        public int Sign() => _random.Next(2) == 0 ? 1 : -1;

        /// <summary>
        /// Each argument is equally likely, so repeating a value weights it: Pick(2, 2, 3) gives 2
        /// two times in three. An empty list throws, since Next(0) returns 0 and index 0 is out of
        /// range.
        /// </summary>
        public T Pick<T>(params T[] options) => options[_random.Next(options.Length)];

        /// <summary>
        /// Adds one module; returns its id. The out module is moved after every
        /// column so the whole patch flows left to right.
        /// </summary>
        public int M(string type, int column, int row,
            params (string Name, double Value)[] values)
        {
            var id = _next++;
            _maxColumn = Math.Max(_maxColumn, column);
            // Ties count too: every module placed at the current rightmost column updates _outRow,
            // so the last one sets the output row.
            if (column == _maxColumn)
            {
                _outRow = row;
            }
            // Each grid step is 200 units across and 120 down from a 40-unit margin before
            // ModularGrid snaps it; column 3, row 1 starts at (640, 160). InvariantCulture keeps
            // the decimal separator a period on any locale.
            _modules.Append(CultureInfo.InvariantCulture,
                $"m {id} {type} {ModularGrid.Snap(40 + column * 200)} {ModularGrid.Snap(40 + row * 120)}");
            foreach (var (name, value) in values)
            {
                // Values are rounded to four decimals, so 0.123456 is written as 0.1235 and parses
                // back as that rounded value.
                _modules.Append(CultureInfo.InvariantCulture, $" {name}={Math.Round(value, 4)}");
            }
            _modules.Append('\n');
            return id;
        }

        public void C(int from, int output, int to, int input, double amount = 1)
        {
            // Each cable runs from an output port of one module to an input port of another. The
            // amount defaults to 1 and is rounded like module values.
            _cables.Append(CultureInfo.InvariantCulture,
                $"c {from} {output} {to} {input} {Math.Round(amount, 4)}\n");
        }

        public void Out(int from)
        {
            // The output goes one column past every module added so far, so Out must follow the
            // whole signal chain. M then makes this column the new maximum.
            var o = M("out", _maxColumn + 1, _outRow, ("level", 0.8));
            C(from, 0, o, 0);
        }

        /// <summary>Wires a macro knob to a module input.</summary>
        public void Macro(int index, int module, int input, double amount)
        {
            // Macros sit at column 0, row 5, below the chain. Every recipe calls Macro after Out,
            // so a macro never moves the output.
            var macro = M("macro", 0, 5, ("index", index));
            C(macro, 0, module, input, amount);
        }

        /// <summary>
        /// The module lines come first and the cable lines after them, each ending in a newline.
        /// The joined text is parsed and the result passed through Validated.
        /// </summary>
        public ModularPatch Build() =>
            ModularPatch.Parse(_modules.ToString() + _cables).Validated();
    }
}
