namespace AlsaFen.Core.AutoMix;

using System.Globalization;
using AlsaFen.Core.External;

/// <summary>
/// Matching a mix's tone to a reference: the mix is measured and the references averaged,
/// then a four-band parametric EQ at the very front of the Master signal moves the mix
/// towards them. 2 dB is the threshold, moving seventy per cent of the way there per run,
/// at most 4 dB up or down; only "too X near the point the balance feels off" is proposed,
/// never a set of numbers chosen from nothing.
/// </summary>
public static class AutoMixTone
{
    static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
    public const string DeviceName = "Auto Mix Tone";
    public const double ThresholdDb = 2;
    /// <summary>The share of the offset moved in one run.</summary>
    public const double Share = 0.7;
    public const double MaxMoveDb = 4;
    public const double MaxGainDb = 8;
    public const double MasterGapLu = 3;
    public const int MaxReferences = 3;

    /// <summary>Each region: its name, the EQ band it drives, that band's type, frequency and Q,
    /// the range it is measured over, and the words for too much and too little of it.</summary>
    public static readonly (string Name, int On, int Type, double Freq, double Q, double Lo, double Hi, (string Up, string Down) Words)[] Regions =
    [
        ("Low", 2, 2, 90, 0.7, 31.5, 100, ("heavier", "lighter")),
        ("Low-mid", 3, 3, 280, 0.8, 160, 400, ("thicker", "thinner")),
        ("Presence", 4, 3, 2800, 0.9, 1600, 4000, ("more forward", "less forward")),
        ("Air", 7, 5, 10000, 0.7, 8000, 16000, ("brighter", "darker")),
    ];

    /// <summary>
    /// Indices into the readings, grouped into the four entries of Regions in the same order, so
    /// the two arrays must stay aligned.
    /// </summary>
    public static readonly (int[] Readings, int Group)[] BandRegions =
    [
        ([0, 1], 0),
        ([2], 1),
        ([3, 4], 2),
        ([5], 3),
    ];

    /// <summary>A tone finding against the reference, with the EQ settings that move the mix towards it.</summary>
    /// <param name="mix">The mix's spectrum.</param>
    /// <param name="reference">The reference's spectrum over the same bands.</param>
    /// <param name="existing">What the Master's Auto Mix Tone, if any, says now: add to it, or move it.</param>
    /// <returns>Null when the tone is already where the references put it.</returns>
    public static AutoMixFinding Find(IReadOnlyList<double> mix, IReadOnlyList<double> reference,
        string referenceName,
        IReadOnlyDictionary<string, double> existing,
        bool mastered = false,
        IReadOnlyList<double>? spread = null)
    {
        // How far the references differ among themselves is taken off each offset.
        var offsets = Offsets(mix, reference).Select((o, r) => spread is not null && r < spread.Count
            && double.IsFinite(o) ? Math.Sign(o) * Math.Max(0, Math.Abs(o) - spread[r]) : o).ToArray();
        // NaN offsets (too little measured) never trigger a move; the threshold applies after the
        // references' spread has been taken off.
        var hit = Enumerable.Range(0, Regions.Length).Where(r => double.IsFinite(offsets[r]) && Math.Abs(offsets[r]) >= ThresholdDb).ToList();
        // Returns null when no region crosses the threshold, despite the non-nullable return type.
        if (hit.Count == 0) return null!;
        // The move is added to what an existing device already has.
        var set = new Dictionary<string, double>();
        var moves = new List<string>();
        for (var r = 0; r < Regions.Length; r++)
        {
            var (name, on, type, f, q, _, _, _) = Regions[r];
            // With no existing device, each band starts from 0 dB gain.
            var have = existing?.GetValueOrDefault($"b{on}_gain") ?? 0;
            // Example: an offset of +5 dB gives -3.5 dB; an offset of +7 dB gives -4.9, clamped to
            // -4. Regions below the threshold keep their current gain.
            var move = hit.Contains(r)
                ? Math.Round(Math.Clamp(-offsets[r] * AutoMixTone.Share, -MaxMoveDb, MaxMoveDb), 1)
                : 0;
            // The running total is capped at ±8 dB, so repeated runs cannot push a band further
            // than that.
            var next = Math.Clamp(have + move, -MaxGainDb, MaxGainDb);
            set[$"b{on}_on"] = 1;
            set[$"b{on}_type"] = type;
            set[$"b{on}_freq"] = f;
            set[$"b{on}_q"] = q;
            set[$"b{on}_gain"] = next;
            // Only bands that actually move appear in the fix's title, though every region band is
            // written out in full.
            if (move != 0) moves.Add(T($"{name} {move:+0.0;−0.0} dB"));
        }
        // The EQ's other bands stay off.
        foreach (var off in new[] { 1, 5, 6, 8 }) set[$"b{off}_on"] = 0;
        // A positive offset means the mix has more of that region than the reference, so the "Up"
        // word is used.
        var what = string.Join(", ", hit.Select(r => T($"{Regions[r].Name} {Math.Abs(offsets[r]):0.0} dB {(offsets[r] > 0 ? Regions[r].Words.Up : Regions[r].Words.Down)}")));
        return new AutoMixFinding("tone", AutoMixFindingKind.Tone,
            Math.Min(0.5, 0.25 + hit.Max(r => Math.Abs(offsets[r])) / 20),
            T($"Against {referenceName}: {what}"),
            "The mix's spectrum against the reference's, both levelled over 100 Hz…6.3 kHz: "
              + "a balance of lows, mids and top, not loudness. "
              + (spread is not null ? "Against the references' average, beyond how far they differ from each other. " : "")
              + (mastered ? "The mix was heard through a limiter to the reference's loudness, so the limiter's colour is on both sides." : "The reference is about as loud as the mix, so it is compared as it is."),
            [],
            [new AutoMixFix("tone", existing is null ? T($"Add {DeviceName} to the Master: {string.Join(", ", moves)}") : T($"Move {DeviceName} on the Master: {string.Join(", ", moves)}"),
                T($"A Parametric EQ at the start of the Master, before any mastering: shelves and bells move each region {Share * 100:0} % of the way, at most {MaxMoveDb:0} dB at a time."),
                [new AutoMixMasterTone(set)])]);
    }

    /// <summary>The spectrum of several references averaged: the level of each (its mean over
    /// 100 Hz…6.3 kHz) is taken away before the average, so tonal balance is what gets averaged
    /// and loudness is not. The other readings are the references' own averages, and the
    /// spreads record how far the references differ.</summary>
    public static AutoMixReference Average(IReadOnlyList<AutoMixReference> references)
    {
        // A single reference comes back as it is, with no spreads filled in.
        if (references.Count == 1) return references[0];
        var centers = ThirdOctaveAnalyzer.Centers;
        // Only bands that every reference and the analyser have in common are used.
        var n = Math.Min(centers.Length,
            references.Min(r => r.SpectrumDb.Length));
        double level(double[] s)
        {
            // Bins at or below -85 dB are left out of the level, so near-silent bands do not drag
            // it down.
            var cut = Enumerable.Range(0, n).Where(i => centers[i] >= 100 && centers[i] <= 6300 && s[i] > -85).ToList();
            return cut.Count == 0 ? 0 : cut.Average(i => s[i]);
        }
        var levels = references.Select(r => level(r.SpectrumDb)).ToList();
        var spectrum = Enumerable.Range(0, n).Select(i =>
            references.Select((r, k) => r.SpectrumDb[i] - levels[k]).Average() + levels.Average()).ToArray();
        // Each reference is compared with the average, and the spread of those offsets per region
        // becomes the allowance taken off in Find.
        var offsets = references.Select(r => Offsets(r.SpectrumDb, spectrum)).ToList();
        return new AutoMixReference(T($"{references.Count} references"), spectrum)
        {
            Lufs = FinOrNa(references.Select(r => r.Lufs)),
            TruePeakDb = FinOrNa(references.Select(r => r.TruePeakDb)),
            Correlation = FinOrNa(references.Select(r => r.Correlation)),
            Lra = FinOrNa(references.Select(r => r.Lra)),
            BandCorrelations = references.All(r => r.BandCorrelations is { Length: 3 })
                ? Enumerable.Range(0, 3).Select(b => FinOrNa(references.Select(r => r.BandCorrelations![b]))).ToArray()
                : null,
            // The first reference's features and parts are carried over.
            Features = references[0].Features,
            FrameSeconds = references[0].FrameSeconds,
            PartsName = references[0].PartsName ?? references[0].Name,
            Count = references.Count,
            ToneSpread = Enumerable.Range(0, Regions.Length).Select(g => Spread(offsets.Select(o => o[g]))).ToArray(),
            LraSpread = Spread(references.Select(r => r.Lra)),
            CorrelationSpread = Spread(references.Select(r => r.Correlation)),
        };
    }

    /// <summary>EQ settings with every region's band on at zero gain and the other bands off.</summary>
    public static Dictionary<string, double> Flat()
    {
        var flat = new Dictionary<string, double>();
        foreach (var (_, on, type, f, q, _, _, _) in Regions)
        {
            flat[$"b{on}_on"] = 1;
            flat[$"b{on}_type"] = type;
            flat[$"b{on}_freq"] = f;
            flat[$"b{on}_q"] = q;
            flat[$"b{on}_gain"] = 0;
        }
        // Bands 1, 5, 6 and 8 are not driven by any region and are kept off, the same as in Find.
        foreach (var off in new[] { 1, 5, 6, 8 }) flat[$"b{off}_on"] = 0;
        return flat;
    }

    /// <summary>
    /// Non-finite values are ignored; when none is left the result is NaN, not 0.
    /// </summary>
    internal static double FinOrNa(IEnumerable<double> values)
    {
        var finite = values.Where(double.IsFinite).ToList();
        return finite.Count == 0 ? double.NaN : finite.Average();
    }

    /// <summary>How far the references differ among themselves: the standard deviation of
    /// their finite figures, zero with fewer than two.</summary>
    internal static double Spread(IEnumerable<double> values)
    {
        var v = values.Where(double.IsFinite).ToList();
        if (v.Count < 2) return 0;
        var mean = v.Average();
        // This is the population standard deviation, dividing by the count rather than by the
        // count minus one.
        return Math.Sqrt(v.Average(x => (x - mean) * (x - mean)));
    }

    /// <summary>The mix at the same overall level as the reference, on the bands both of them
    /// have measured: the level is the mean difference between 100 Hz and 6.3 kHz.</summary>
    public static (double[] Mix, double[] Reference) Levelled(IReadOnlyList<double> mix, IReadOnlyList<double> reference)
    {
        var centers = ThirdOctaveAnalyzer.Centers;
        var n = Math.Min(centers.Length, Math.Min(mix.Count, reference.Count));
        var cut = Enumerable.Range(0, n).Where(i => centers[i] >= 100 && centers[i] <= 6300 && mix[i] > -85 && reference[i] > -85).ToList();
        // With no usable bins between 100 Hz and 6.3 kHz, the mix is left unshifted.
        var gap = cut.Count == 0 ? 0 : cut.Average(i => mix[i] - reference[i]);
        return (Enumerable.Range(0, n).Select(i => mix[i] - gap).ToArray(),
            Enumerable.Range(0, n).Select(i => reference[i]).ToArray());
    }

    /// <summary>The difference, in decibels, between the mix and the reference per region,
    /// levelled. NaN where there is not enough to measure.</summary>
    /// <param name="mix">The mix's spectrum.</param>
    /// <param name="reference">The reference's spectrum over the same bands.</param>
    public static double[] Offsets(IReadOnlyList<double> mix, IReadOnlyList<double> reference)
    {
        var centers = ThirdOctaveAnalyzer.Centers;
        var n = Math.Min(centers.Length, Math.Min(mix.Count, reference.Count));
        var levelled = Enumerable.Range(0, n).Where(i => centers[i] >= 100 && centers[i] <= 6300 && mix[i] > -85 && reference[i] > -85).ToList();
        // Fewer than four usable bins give too little to level on, so every region comes back NaN.
        if (levelled.Count < 4) return Regions.Select(_ => double.NaN).ToArray();
        var level = levelled.Average(i => mix[i] - reference[i]);
        return Regions.Select(r =>
        {
            var cut = Enumerable.Range(0, n).Where(i => centers[i] >= r.Lo && centers[i] <= r.Hi && mix[i] > -85 && reference[i] > -85).ToList();
            // The offset is measured relative to the overall level, so a mix that is simply louder
            // shows no tonal offset.
            return cut.Count == 0 ? double.NaN : cut.Average(i => mix[i] - reference[i]) - level;
        }).ToArray();
    }
}
