using System.Globalization;



namespace AlsaFen.Core.AutoMix;



/// <summary>The mono check: what a mix loses when it is played as one channel — a phone, a club's mono PA, a speaker in the kitchen. It reads the mix's per-band correlations. Where a band loses more than LossDb, and clearly more than the reference, the widest stem of the ones sounding in that band is named. Where that stem sits in the Mix Space, it is narrowed there.</summary>
public static class AutoMixMono
{
    /// <summary>How much a band may lose in mono before it counts.</summary>
    public const double LossDb = 3;

    /// <summary>How much more a band may lose in mono than in the reference and still not be a problem — widths differ between songs.</summary>
    public const double OverReferenceDb = 2;

    /// <summary>How far a stem is narrowed at once.</summary>
    public const double Narrow = 0.6;

    private static readonly string[] Bands = ["lows", "mids", "highs"];

    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>How much is lost playing the two sides as one, from their correlation: 0 = 3 dB, 1 = 0 dB, -1 (L = -R) = 30 dB, the floor.</summary>
    public static double Loss(double correlation) =>
        double.IsFinite(correlation) ? -10 * Math.Log10(Math.Max((1 + Math.Clamp(correlation, -1, 1)) / 2, 1e-3)) : double.NaN;

    /// <summary>The worst mono band of the mix, past LossDb and past the reference by OverReferenceDb. Of the stems that sound there, within 20 dB of the loudest, the one least correlated in that band is named. It is narrowed in the Mix Space where placed gives its width; otherwise the finding carries no fix. null where no band loses enough.</summary>
    public static AutoMixFinding? Find(double[] mixBands, AutoMixReference? reference, IReadOnlyList<AutoMixStem> stems, Func<ulong, double?> placed)
    {
        if (mixBands is not { Length: 3 }) return null;
        int worst = -1; double loudest = 0;
        // Only the mids and highs are checked, because k starts at 1. The lows are never named,
        // even when they lose the most.
        for (int k = 1; k < 3; k++)
        {
            double loss = Loss(mixBands[k]);
            if (!double.IsFinite(loss) || loss < LossDb) continue;
            double[]? r = reference?.BandCorrelations;
            // A band is skipped when the reference loses almost as much there. For example, with a
            // reference at 2.0 dB, a mix loss under 4.0 dB passes silently.
            if (r is { Length: 3 } && double.IsFinite(r[k]) && loss < Loss(r[k]) + OverReferenceDb) continue;
            if (loss > loudest) { worst = k; loudest = loss; }
        }
        if (worst < 0) return null;
        var c = stems.Where(s => !s.Features.IsSilent && s.Audio.BandCorrelations is { Length: 3 } cb && double.IsFinite(cb[worst])).ToList();
        if (c.Count == 0) return null;
        // The mids are summed in power from bands 2 to 4 of BandLevelDb, and the highs use band 5
        // alone. Both indexes are assumed to exist.
        double Level(AutoMixStem s) => worst == 1 ? 10 * Math.Log10(Enumerable.Range(2, 3).Sum(k => Math.Pow(10, s.Features.BandLevelDb[k] / 10))) : s.Features.BandLevelDb[5];
        double max = c.Max(Level);
        // Stems more than 20 dB under the loudest in the band are left out. Of the rest, the
        // lowest correlation counts as the widest.
        var stem = c.Where(s => Level(s) >= max - 20)
                  .MinBy(s => s.Audio.BandCorrelations![worst]);
        if (stem is null) return null;
        double corr = stem.Audio.BandCorrelations![worst];
        string message = T($"In mono the {Bands[worst]} lose {loudest:0.0} dB{(reference != null ? T($" ({Loss(reference.BandCorrelations?[worst] ?? double.NaN):0.0} in {reference.Name})") : "")}: {stem.Name} is the widest there");
        string detail = T($"Summed to mono — a phone, a club's mono feed, a speaker in the kitchen — left and right of the {Bands[worst]} cancel each other. {stem.Name} is the most different between its sides there (correlation {corr:0.00}){(corr < 0 ? ": partly out of phase" : "")}.");
        if (placed(stem.TrackId) is not { } width)
            return new($"monomix:{stem.TrackId}", AutoMixFindingKind.WideLows,
                Severity: 0.3, message, detail + " Narrow its stereo (or put it in Mix Space and narrow it there).", [stem.TrackId], [], -1);
        // The width is cut to 60% and rounded to two places. For example, 0.85 becomes 0.51.
        double held = Math.Round(width * Narrow, 2);
        // Severity rises 0.1 per dB past LossDb, from 0.25, and caps at 0.5. For example, a 5 dB
        // loss gives 0.45.
        return new($"monomix:{stem.TrackId}", AutoMixFindingKind.WideLows, Math.Min(0.5, 0.25 + (loudest - LossDb) / 10), message, detail, [stem.TrackId],
            [new("narrow", T($"Narrow {stem.Name} in Mix Space: width {width:0.00} → {held:0.00}"),
                "Its width in Mix Space comes down, so less of it cancels in mono; its place and level stay.",
                [new AutoMixSetPlace(stem.TrackId, null, null, null, held, null)])], -1);
    }
}
