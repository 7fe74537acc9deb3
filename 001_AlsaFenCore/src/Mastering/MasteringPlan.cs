/*
 * Turns an analysis of a rendered mix and a named character into a five-device mastering recipe,
 * as pure arithmetic with no side effects. From looks up the character's preset values, fits a
 * tilted target curve to the mix spectrum and sets four EQ moves against it. It then sets
 * multiband thresholds from per-band peaks, imager width from stereo correlation, and maximizer
 * threshold from the loudness gap to the destination. The static Characters and Regions tables are
 * read only, and Regions must stay in step with each Sculpt array.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Mastering;

// Pure mastering arithmetic: the analysis of a rendered mix and the named
// character -> the device recipe.

public sealed record MasteringPlan(
    IReadOnlyList<MasteringPlan.Device> Devices,
    MasteringCharacter Character,
    LoudnessMeterLayout.Target Target,
    double EqAmount,
    IReadOnlyList<(string Region, double DeltaDb)> EqMoves)
{
    /// <summary>
    /// One device in the chain, named by a type key and a display name, with its parameter values
    /// keyed by parameter name.
    /// </summary>
    public sealed record Device(string Type, string Name, IReadOnlyDictionary<string, double> Params);

    // Cap per EQ move, in dB.
    public const double MaxEqMoveDb = 4;

    public static readonly int[] TargetChoices = { 0, 1, 3, 4 };

    /// <summary>
    /// Per character: Slope is the target tilt in dB per octave, Sculpt adds fixed dB to each EQ
    /// region in Regions order, Flavor is the maximizer mode, Glue is how far below each band peak
    /// the multiband threshold sits, Drive is the ratio, and Attack is the base attack.
    /// </summary>
    static readonly Dictionary<MasteringCharacter, (double Slope, double[] Sculpt, int Flavor, double Glue, double Drive, double Attack)>
        Characters = new()
        {
            [MasteringCharacter.Clean] = (-3, new double[4], 0, 4, 1.5, 20),
            [MasteringCharacter.Warm]  = (-3.6, new[] { 0.7, 0.3, -0.5, -0.7 }, 1, 3, 2, 15),
            [MasteringCharacter.Punch] = (-3, new[] { 1.0, -0.5, 0.5, 0 }, 3, 5, 1.8, 35),
            [MasteringCharacter.Open]  = (-2.6, new[] { 0, -0.3, 0.4, 1.0 }, 0, 4, 1.5, 20),
        };

    public static MasteringPlan From(MixAnalysis mix, MasteringCharacter character,
                                     int target, double eqAmount,
                                     LoudnessMeterLayout.Target? custom = null)
    {
        if (mix.IsSilent) throw new InvalidOperationException("The mix is silent: there is nothing to master.");
        // A custom target overrides the target index.
        var t = custom ?? LoudnessMeterLayout.TargetAt(target);
        eqAmount = Math.Clamp(eqAmount, 0, 1);

        var (slope, sculpt, flavor, glue, drive, attack) = Characters[character];
        double[] centers = ThirdOctaveAnalyzer.Centers;

        // Assistant EQ: an octave tilt about 1 kHz plus the sculpt moves.
        var anchorBands = Enumerable.Range(0, centers.Length).Where(i => centers[i] is >= 100 and <= 10000).ToList();
        // Averages each band's level after removing the tilt, which gives the intercept at 1 kHz
        // of a line with the character's fixed slope; Fit then reads that line at any frequency.
        double anchor = anchorBands.Average(i => mix.SpectrumDb[i] - slope * Math.Log2(centers[i] / 1000));
        double Fit(double hz) => anchor + slope * Math.Log2(hz / 1000);

        // Band 1 is fixed, so the four regions fill bands 2 to 5 (n = k + 2).
        var p = new Dictionary<string, double>
        {
            ["b1_on"] = 1, ["b1_type"] = 3, ["b1_freq"] = 25, ["b1_slope"] = 1,
        };
        var eqMoves = new List<(string, double)>();
        for (int k = 0; k < Regions.Length; k++)
        {
            var (name, kind, cutoff, q, lo, hi) = Regions[k];
            var bands = Enumerable.Range(0, centers.Length)
                .Where(i => centers[i] >= lo && centers[i] <= hi && mix.SpectrumDb[i] > -85).ToList();
            // Bands quieter than -85 dB are skipped, and a region with no bands leaves only its
            // sculpt value.
            double avgError = bands.Count == 0 ? 0 : bands.Average(i => Fit(centers[i]) - mix.SpectrumDb[i]);
            // Only 60% of the error is corrected, scaled by eqAmount. For example, a 3 dB
            // shortfall at full amount plus Warm's 0.7 low sculpt gives 1.8 + 0.7 = 2.5 dB, then
            // clamps to ±4 and rounds to 0.1 dB.
            double gain = Math.Round(Math.Clamp(avgError * 0.6 * eqAmount + sculpt[k], -MaxEqMoveDb, MaxEqMoveDb), 1);
            int n = k + 2;
            p[$"b{n}_on"] = 1;
            p[$"b{n}_type"] = kind;
            p[$"b{n}_freq"] = cutoff;
            p[$"b{n}_gain"] = gain;
            p[$"b{n}_q"] = q;
            eqMoves.Add((name, gain));
        }

        // Multiband: each band's threshold sits a few dB under its own peak.
        var mb = new Dictionary<string, double> { ["bands"] = 3 };
        for (int i = 0; i < MixAnalysis.Splits.Length; i++) mb[$"split{i + 1}"] = MixAnalysis.Splits[i];
        for (int n = 1; n <= MixAnalysis.Splits.Length + 1; n++)
        {
            // For example, a band peak of -8 dB with Glue 4 gives a threshold of -12 dB.
            mb[LinearMultibandLayout.Param(n, "threshold")] = Math.Round(Math.Clamp(mix.BandPeakDb[n - 1] - glue, -60, 0), 1);
            mb[LinearMultibandLayout.Param(n, "ratio")] = drive;
            mb[LinearMultibandLayout.Param(n, "range")] = 6;
            // The lowest band gets 1.5 times the attack, so Punch's 35 becomes 52.5.
            mb[LinearMultibandLayout.Param(n, "attack")] = n == 1 ? attack * 1.5 : attack;
        }

        // Stereo Imager: mono the bass, gentle top widening, and a narrower
        // top on a poorly correlated mix.
        var si = new Dictionary<string, double>
        {
            ["bands"] = 3,
            ["mono_bass"] = 1,
            ["mono_freq"] = mix.LowCorrelation < 0.7 ? 150 : 110,
        };
        double width = character == MasteringCharacter.Open ? 1.12 : 1;
        // A mix with correlation below 0.2 is narrowed to 0.9, which also overrides Open's
        // widening.
        if (mix.Correlation < 0.2) width = Math.Min(width, 0.9);
        si[StereoImagerLayout.Param(3, "width")] = width;
        si[StereoImagerLayout.Param(4, "width")] = width;

        // Maximizer: the true-peak ceiling and loudness target come from the
        // destination; the threshold from the gap between the mix and it.
        var mx = new Dictionary<string, double>
        {
            ["mode"] = flavor,
            ["ceiling"] = Math.Round(t.TruePeak, 1),
            ["target"] = Math.Clamp(t.Lufs, -24, -6),
            ["threshold"] = Math.Round(Math.Clamp(-(t.Lufs - mix.IntegratedLufs), -30, 0), 1),
        };

        // The meter carries the index of the chosen target.
        var lm = new Dictionary<string, double>
        {
            ["target"] = Math.Max(0, LoudnessMeterLayout.Targets.ToList().IndexOf(t)),
        };

        // The recorded EqAmount is the clamped value.
        return new MasteringPlan(
        [
            new Device("masteringeq", "Assistant EQ", p),
            new Device("linmultiband", "Assistant Multiband", mb),
            new Device("stereoimager", "Assistant Imager", si),
            new Device("maximizer", "Assistant Maximizer", mx),
            new Device("loudnessmeter", "Assistant Meter", lm),
        ], character, t, eqAmount, eqMoves);
    }

    /// <summary>
    /// Lo and Hi bound the analyzed bands, while Cutoff and Q set the EQ band. The row order fixes
    /// both the band number and the Sculpt index.
    /// </summary>
    static readonly (string Name, int Kind, double Cutoff, double Q, double Lo, double Hi)[] Regions =
    {
        ("Low", 1 /* low shelf */, 90, 0.7, 31.5, 100),
        ("Low-mid", 0, 280, 0.8, 160, 400),
        ("Presence", 0, 2800, 0.9, 1600, 4000),
        ("Air", 2 /* high shelf */, 10000, 0.7, 8000, 16000),
    };
}
