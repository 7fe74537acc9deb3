using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlsaFen.Core.AutoMix;

/// <summary>Gain pumping: the level swinging up and down around its own average rather than holding a
/// place. The swing of Auto Mix's own render is compared with the reference's; a clearly larger one
/// means the compression on the mix is too much for this material.</summary>
public static class AutoMixPumping
{
    /// <summary>
    /// How much the mix's swing must exceed the reference's, in dB, before it is called pumping.
    /// </summary>
    public const double OverReferenceDb = 1.5;
    /// <summary>A swing under this is not taken for pumping, whatever the reference does.</summary>
    public const double MinDb = 3;
    /// <summary>
    /// The dB a glue or compressor duck's threshold is raised by in the fix.
    /// </summary>
    public const double EaseDb = 4;
    /// <summary>The length of the neighbourhood each frame's level is compared against.</summary>
    public const double WindowSeconds = 2;

    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>The RMS, in dB, of each frame's summed band level minus the mean of its
    /// <c>WindowSeconds</c> neighbourhood (self included), over the frames within 30 dB of the loudest.
    /// NaN when fewer than ten frames are left.</summary>
    public static double Swing(StemFeatures f, double frameSeconds)
    {
        if (f.BandFrames.Length == 0) return double.NaN;
        // Bands may differ in frame count; only frames every band has are used.
        int n = f.BandFrames.Min(b => b.Length);
        var lin10 = Enumerable.Range(0, n).Select(i =>
            10 * Math.Log10(Math.Max(f.BandFrames.Sum(b => Math.Pow(10, b[i] / 10.0)), 1e-12))).ToArray();
        // Checked after the projection because Max on an empty array would throw.
        if (n == 0) return double.NaN;
        double lufsLin = lin10.Max();
        // Half the window on each side, at least one frame; e.g. 2 s at 0.05 s per frame gives
        // radius 20, a 41-frame neighbourhood.
        int radius = Math.Max(1, (int)Math.Round(WindowSeconds / frameSeconds / 2));
        var prefix = new double[n + 1];
        // Prefix sums make each neighbourhood mean a single subtraction instead of a loop.
        for (int i = 0; i < n; i++) prefix[i + 1] = prefix[i] + lin10[i];
        var keep = new List<double>();
        for (int i = 0; i < n; i++)
        {
            if (lin10[i] < lufsLin - 30) continue; // the stream's own quiet passages: nothing to ride
            // Near the ends the window is cut short and the mean uses only the frames that exist.
            int lo = Math.Max(0, i - radius), hi = Math.Min(n, i + radius + 1);
            double mean = (prefix[hi] - prefix[lo]) / (hi - lo);
            keep.Add(lin10[i] - mean);
        }
        return keep.Count >= 10 ? Math.Sqrt(keep.Average(d => d * d)) : double.NaN;
    }

    /// <summary>The card. Needs Auto Mix's render and the reference's features. With working
    /// compression of Auto Mix's own, the fix raises each glue and compressor duck's threshold by
    /// <c>EaseDb</c> (capped at 0) and halves each Dynamic EQ duck's depth.</summary>
    public static AutoMixFinding? Find(StemFeatures? mix, double mixFrameSeconds,
        AutoMixReference? reference, IReadOnlyList<(ulong Track, ulong Device, string Kind, string Param, double Value)> working)
    {
        if (mix is null || reference?.Features is not { } rf) return null;
        double swing = Swing(mix, mixFrameSeconds), refSwing = Swing(rf, reference.FrameSeconds);
        // Both swings must be real numbers, the mix's at least MinDb, and at least OverReferenceDb
        // over the reference's.
        if (!double.IsFinite(swing) || !double.IsFinite(refSwing) || swing < MinDb
            || swing - refSwing < OverReferenceDb) return null;
        string head = T($"Against {reference.Name}: the mix pumps (its level swings {swing:0.0} dB around itself, {refSwing:0.0} in the reference)");
        string detail = "Its level rises and falls in quick waves around its own average more than the reference's: "
            + "compression working hard on the bus or ducking too deep breathes audibly.";
        // Without devices of Auto Mix's own to adjust, the card only advises and carries no fix.
        if (working.Count == 0)
            return new AutoMixFinding("pumping", AutoMixFindingKind.Image, 0.3, head,
                detail + " Ease the bus compression or the limiter, or the sidechain ducking.",
                [], []);
        // duck-eq values are depths and are halved; every other kind is a threshold raised by
        // EaseDb and held at or below 0 dB, e.g. -2 becomes 0.
        var acts = working.Select(w => (AutoMixAction)new AutoMixSetDeviceParam(
            w.Track, w.Device, w.Param, w.Kind == "duck-eq"
                ? Math.Round(w.Value / 2, 1) : Math.Round(Math.Min(0, w.Value + EaseDb), 1))).ToList();
        // Anything not "glue" is counted as a duck, Dynamic EQ ones included.
        int glues = working.Count(w => w.Kind == "glue"), ducks = working.Count(w => w.Kind != "glue");
        return new AutoMixFinding(
            "pumping", AutoMixFindingKind.Image, Math.Min(0.5, 0.3 + (swing - refSwing - OverReferenceDb) / 10),
            head, detail,
            [], [new AutoMixFix("ease", T($"Ease Auto Mix's compression: {glues} glue, {ducks} ducks"),
                "The glue's threshold and each compressor duck's 4 dB higher, each Dynamic EQ duck half as "
                + "deep: they work less, so the level breathes less.", acts)]);
    }
}
