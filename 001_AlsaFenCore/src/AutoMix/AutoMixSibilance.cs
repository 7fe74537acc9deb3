using System.Globalization;




namespace AlsaFen.Core.AutoMix;

/// <summary>

/// The "s" sounds of a vocal and the harsh top of a stem or of the whole mix: a Dynamic EQ in De-Esser mode that

/// answers them while they sound and nothing the rest of the time.

/// </summary>

public static class AutoMixSibilance

{

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in every message, whatever the machine's
    /// locale.
    /// </summary>
    private static string T(System.FormattableString s) => s.ToString(CultureInfo.InvariantCulture);



    // The band the esses live in, the aim, and how far off a vocal has to be before a de-esser is put on it.

    public const string DeviceName = "Auto Mix De-Ess";

    public const double HarshDb = 0, AimDb = -3, MinRangeDb = 3, MaxRangeDb = 10, LowHz = 5_000, HighHz = 9_000;

    /// <summary>
    /// This is an index into BandFrames, not a frequency.
    /// </summary>
    const int Air = 5; // the analyser band of the esses



    // The tamer of a stem's or the mix's top: how far a stem's peaks go over its usual before one is put on and the

    // level they are brought to, the lead over the reference the mix needs for one, and the band it works on.

    public const string TameName = "Auto Mix Tame";

    public const double SpikeDb = 14, SpikeAimDb = 10, MasterGapDb = 3, TameLowHz = 5_000, TameHighHz = 10_000;



    /// <summary>The esses' level against the body of a vocal, in dB: the 95th percentile of its esses' band against

    /// the median of its body's, over the frames where it is on; and the 75th percentile of the esses' band.</summary>

    public static (double SibilanceDb, double BodyDb)? Measure(StemFeatures f)

    {

        // Bands 0 through Air must all exist.
        if (f.BandFrames.Length < Air + 1) return null;

        // Every band is read only up to the shortest band's length, so one index stays valid
        // across all bands.
        int n = f.BandFrames.Min(b => b.Length);

        // Band frames hold dB, so this turns them back into power so they can be summed; −20 dB
        // gives 0.01.
        double lin(int band, int i) => Math.Pow(10, f.BandFrames[band][i] / 10.0);

        var total = Enumerable.Range(0, n).Select(i => Enumerable.Range(0, Air + 1).Sum(b => lin(b, i))).ToArray();

        // Zero frames would make Max throw on an empty sequence.
        if (total.Length == 0) return null;

        double loudest = total.Max();

        // A frame counts as "on" when its total power is above 1e-7 and within 30 dB of the
        // loudest frame. With the loudest at 1.0, frames under 0.001 are dropped, so silence and
        // tails do not pull the percentiles down.
        var vocal = Enumerable.Range(0, n).Where(i => total[i] > 1e-7 && total[i] >= loudest / 1_000).ToList();

        // Under 20 frames the percentiles would rest on a handful of values, so no measure is
        // given.
        if (vocal.Count < 20) return null;

        // The 1e-12 floor keeps the log finite at −120 dB when a band holds zero power.
        static double hl(double p) => 10 * Math.Log10(Math.Max(p, 1e-12));

        var air = vocal.Select(i => hl(lin(Air, i))).OrderBy(v => v).ToList();

        // The body is the mean of bands 2 and 3, averaged as power before going to dB, so the
        // louder band weighs more.
        var body = vocal.Select(i => hl((lin(2, i) + lin(3, i)) / 2)).OrderBy(v => v).ToList();

        // Nearest-rank percentile on an ascending list: with 21 values, q = 0.95 picks index 19
        // and q = 0.5 picks index 10.
        static double At(List<double> sorted, double q) => sorted[(int)Math.Round(q * (sorted.Count - 1))];

        return (At(air, 0.95) - At(body, 0.5), At(air, 0.75));

    }



    /// <summary>A stem's peaks over its own usual top: the 95th percentile of its esses' band where that is above

    /// −50 dB, over the median of it; and the 75th percentile of it.</summary>

    public static (double SpikeDb, double QuietDb)? Spikes(StemFeatures f)

    {

        if (f.BandFrames.Length < Air + 1) return null;

        int n = f.BandFrames.Min(b => b.Length);

        // Unlike Measure, this stays in dB and reads only the esses' band. Frames at or below −50
        // dB are left out, so the result is the peaks measured against the stem's own usual top,
        // not against its body.
        var air = Enumerable.Range(0, n).Select<int, double>(i => f.BandFrames[Air][i])

            .Where(v => v > -50).OrderBy(v => v).ToList();

        if (air.Count < 20) return null;

        double At(double q) => air[(int)Math.Round(q * (air.Count - 1))];

        return (At(0.95) - At(0.5), At(0.75));

    }



    /// <summary>A mix's top: the 95th percentile, over the frames where it is on, of its esses' band against its body,

    /// in dB; and the 75th percentile of its esses' band alone.</summary>

    public static (double Harsh, double Quiet)? Harshness(StemFeatures f)

    {

        if (f.BandFrames.Length < Air + 1) return null;

        int n = f.BandFrames.Min(b => b.Length);

        double lin(int band, int i) => Math.Pow(10, f.BandFrames[band][i] / 10.0);

        var total = Enumerable.Range(0, n).Select(i => Enumerable.Range(0, Air + 1).Sum(b => lin(b, i))).ToArray();

        if (total.Length == 0) return null;

        double loudest = total.Max();

        var vocal = Enumerable.Range(0, n).Where(i => total[i] > 1e-7 && total[i] >= loudest / 1_000).ToList();

        if (vocal.Count < 20) return null;

        static double hl(double p) => 10 * Math.Log10(Math.Max(p, 1e-12));

        var harsh = vocal.Select(i => hl(lin(Air, i)) - hl((lin(2, i) + lin(3, i)) / 2)).OrderBy(v => v).ToList();

        var air = vocal.Select(i => hl(lin(Air, i))).OrderBy(v => v).ToList();

        return (harsh[(int)Math.Round(0.95 * (harsh.Count - 1))], air[(int)Math.Round(0.75 * (air.Count - 1))]);

    }



    /// <summary>How far a finding's measure stands over its aim: on a stem, its esses for a de-ess and its peaks for a

    /// tame; on the Master, the mix's top over the reference's and one dB more. <c>null</c> where it cannot be measured.</summary>

    public static double? Excess(AutoMixListening listening, ulong trackId, string fixId)

    {

        if (trackId != 0)

        {

            var stem = listening.Stems.FirstOrDefault(s => s.TrackId == trackId);

            if (stem == null) return null;

            if (fixId == "deess")

            {

                if (Measure(stem.Features) is not (double sib, _)) return null;

                // This matches the needed value in Find: the esses' excess over AimDb + HarshDb.
                return sib - (AimDb + HarshDb);

            }

            if (Spikes(stem.Features) is not (double spike, _)) return null;

            return spike - SpikeAimDb;

        }

        // With trackId 0, the mix is read against the reference instead of a stem.
        if (listening?.MixFeatures is not { } mix || listening.Reference?.Features is not { } reference) return null;

        if (Harshness(mix) is not (double mixHarsh, _)) return null;

        if (Harshness(reference) is not (double refHarsh, _)) return null;

        // The aim on the Master is the reference's harshness plus one dB.
        return mixHarsh - (refHarsh + 1);

    }

    /// <summary>The settings of a fresh tamer: De-Esser mode, wide, from 5 kHz up to 16 kHz, with a fast release.</summary>

    static Dictionary<string, double> TameParams(double threshold, double range) => new()

    {

        ["mode"] = 1, ["ds_low"] = LowHz, ["ds_high"] = 16_000, ["ds_thresh"] = threshold,

        ["ds_range"] = range, ["ds_release"] = 40, ["ds_wide"] = 1,

    };



    /// <param name="mix">The mix now, master included</param>

    /// <param name="reference">The same measure on the reference, where there is one</param>

    public static IEnumerable<AutoMixFinding> FindHarsh(IReadOnlyList<AutoMixStem> stems,

        IReadOnlyDictionary<ulong, AutoMixRole> roles,

        Func<ulong, (ulong Device, double Threshold)?> tame, StemFeatures? mix = null, AutoMixReference? reference = null)

    {

        // Only the stems of these roles are read for hits that stick out above their own usual top; where a tamer is

        // already there this retunes it rather than duplicating it.

        foreach (var s in stems)

        {

            if (!roles.TryGetValue(s.TrackId, out var role)

                || role is not AutoMixRole.Vocal

                || Spikes(s.Features) is not (var mx, var quiet)

                || mx < SpikeDb) continue;

            // Over is how far the peaks stand above the aim of 10 dB; peaks of 16 dB give 6.
            double over = mx - SpikeAimDb;

            var existing = tame(s.TrackId);

            AutoMixFix? fix = existing == null

                ? new AutoMixFix("tame",

                    T($"Tame {s.Name}'s hits above {TameLowHz / 1_000.0:0} kHz from {Math.Clamp(quiet - s.FaderDb + 3, -60, 0):0.0} dB"),

                    "A Dynamic EQ in De-Esser mode (wide) in front of its Mix Space, with a fast release: only the "

                    + "hits that stick out come down; fitted on one more render.",

                    new[] { new AutoMixAddDevice(s.TrackId, "dynamiceq", TameName,

                        TameParams(Math.Round(Math.Clamp(quiet - s.FaderDb + 3, -60, 0), 1), Math.Round(Math.Clamp(over, MinRangeDb, MaxRangeDb), 1))) })

                : Math.Abs(over) < 0.5 ? null : new AutoMixFix("tame",

                    T($"Move {TameName} on {s.Name}: threshold {Math.Clamp(existing.Value.Threshold - over / 0.75, -60, 0):0.0} dB"),

                    "The tamer already there takes the peaks further down.",

                    new[] { new AutoMixSetDeviceParam(s.TrackId, existing.Value.Device,

                        "ds_thresh", Math.Round(Math.Clamp(existing.Value.Threshold - over / 0.75, -60, 0), 1)) });

            if (fix != null)

                yield return new AutoMixFinding("harsh:" + s.TrackId, AutoMixFindingKind.Sibilance,

                    Math.Min(0.45, 0.2 + over / 20), T($"{s.Name}: its hits stick out (peaks {mx:0.0} dB over its usual top)"),

                    "Its loudest hits above 5 kHz stand far above the rest of it: they sound harsh and tire the ear "

                    + "before the level does.", new[] { s.TrackId }, Fixes: new[] { fix }, Band: -1);

        }

        // The mix all together against the reference: the distance between their tops, answered on the Master.

        if (mix?.BandFrames.Length > Air && reference?.Features is { BandFrames.Length: > Air } ref2)

        {

            // yield break ends the whole sequence, but the stem findings above have already been
            // yielded by this point.
            if (Harshness(mix) is not (double mixHarsh, double mixQuiet)) yield break;

            if (Harshness(ref2) is not (double refHarsh, _)) yield break;

            double excess = mixHarsh - refHarsh;

            // A fresh Master finding needs the mix at least 3 dB harsher than the reference.
            // Excess, by contrast, counts anything past 1 dB.
            if (excess < MasterGapDb) yield break;

            // Track id 0 stands for the Master, as in Excess.
            ulong target = 0;

            double range = Math.Round(Math.Clamp(excess, MinRangeDb, MaxRangeDb), 1);

            var existing = tame(target);

            var fix = existing == null

                ? new AutoMixFix("tame",

                    T($"Tame the Master's top: {TameLowHz / 1_000.0:0}–{TameHighHz / 1_000.0:0} kHz from {Math.Clamp(mixQuiet, -60, 0):0.0} dB"),

                    "A Dynamic EQ in De-Esser mode on the Master after the tone, the width and the glue, before "

                    + "any mastering: only the moments its top sticks out come down; fitted on one more render.",

                    new[] { new AutoMixMasterTame(Math.Round(Math.Clamp(mixQuiet, -60, 0), 1), range) })

                : new AutoMixFix("tame",

                    T($"Move {TameName} on the Master: threshold {Math.Clamp(existing.Value.Threshold - excess / 0.75, -60, 0):0.0} dB"),

                    "The tamer already there takes the top's peaks further down.",

                    new[] { new AutoMixSetDeviceParam(target, existing.Value.Device, "ds_thresh", Math.Round(Math.Clamp(existing.Value.Threshold - excess / 0.75, -60, 0), 1)) });

            yield return new AutoMixFinding("harsh:master", AutoMixFindingKind.Sibilance,

                Math.Min(0.45, 0.2 + excess / 20), T($"Against {reference!.Name}: the mix's top is harsher (its loudest moments {excess:0.0} dB more top over the mids)"),

                "On its loudest moments the mix has much more above 5 kHz over its mids than the reference: it "

                + "sounds edgy next to it.", Array.Empty<ulong>(), Fixes: new[] { fix }, Band: -1);

        }

    }



    /// <summary>The stems where the "s" sounds of a vocal stand above its body, and the de-esser each one needs.

    /// <paramref name="deEss"/> answers with the device already on the stem, and its threshold rather than a second one.</summary>

    public static IEnumerable<AutoMixFinding> Find(IReadOnlyList<AutoMixStem> stems,

        IReadOnlyDictionary<ulong, AutoMixRole> roles, Func<ulong, (ulong Device, double Threshold)?> deEss)

    {

        // Only the Vocal role is de-essed; VocalAdlib stems reach only FindHarsh.
        foreach (var s in stems) if (roles.TryGetValue(s.TrackId, out var r) && r == AutoMixRole.Vocal)

        {

            if (Measure(s.Features) is not (double sib, double quiet)) continue;

            // HarshDb is 0, so a finding needs the loudest esses to reach the median of the body.
            if (sib < HarshDb) continue;

            // Since AimDb is −3, esses at +2 dB need 5 dB taken off.
            double needed = sib - (AimDb + HarshDb);

            string head = T($"{s.Name}: the \"s\" sounds are harsh (esses {sib:+0.0;−0.0} dB against the vowels)");

            string because = "Its loudest esses, above 6 kHz, reach the level of its vowels' body: they cut through the mix and tire "

                   + "the ear. A de-esser takes them down only while they sound.";

            var existing = deEss(s.TrackId);

            AutoMixFix? fix;

            if (existing != null)

            {

                // Retuned rather than duplicated.

                double thresh = Math.Round(Math.Clamp(existing.Value.Threshold

                    - needed / 0.75,

                    -60, 0), 1);

                // The threshold is compared after rounding, so a change under half a dB adds no
                // finding for this stem.
                if (Math.Abs(thresh - existing.Value.Threshold) < 0.5) continue;

                fix = new AutoMixFix("deess", T($"Move {DeviceName} on {s.Name}: threshold {thresh:0.0} dB"),

                    "The de-esser already there takes the esses further down.",

                    new[] { new AutoMixSetDeviceParam(s.TrackId, existing.Value.Device, "ds_thresh", thresh) });

            }

            else

            {

                // Set at the esses' band's usual level, taken off the fader; the range is how far the esses go over

                // the aim, within its bounds.

                double thresh = Math.Round(Math.Clamp(quiet - s.FaderDb, -60, 0), 1);

                // The range is kept within 3…10 dB: a need of 5 stays 5, and a need of 12 becomes
                // 10.
                double range = Math.Round(Math.Clamp(needed, MinRangeDb, MaxRangeDb), 1);

                fix = new AutoMixFix("deess", T($"De-ess {s.Name}: {LowHz / 1_000.0:0}–{HighHz / 1_000.0:0} kHz from {thresh:0.0} dB, at most {range:0.0} dB"),

                    "A Dynamic EQ in De-Esser mode in front of its Mix Space: only the 5–9 kHz band comes down, only "

                    + "while an \"s\" sounds; on Accept its threshold is fitted on one more render.",

                    new[] { new AutoMixAddDevice(s.TrackId, "dynamiceq", DeviceName, new Dictionary<string, double>

                    {

                        ["mode"] = 1, ["ds_low"] = LowHz, ["ds_high"] = HighHz, ["ds_thresh"] = thresh,

                        ["ds_range"] = range, ["ds_release"] = 80, ["ds_wide"] = 0,

                    }) });

            }

            // Severity is 0.25 plus 0.05 per dB of esses over the body, capped at 0.5; +2 dB gives
            // 0.35.
            yield return new AutoMixFinding("sibilance:" + s.TrackId, AutoMixFindingKind.Sibilance,

                Math.Min(0.5, 0.25 + sib / 20), head, because, new[] { s.TrackId }, Fixes: new[] { fix }, Band: -1);

        }

    }

}
