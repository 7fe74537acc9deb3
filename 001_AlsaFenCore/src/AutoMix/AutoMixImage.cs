using System.Globalization;
using AlsaFen.Engine;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The findings and fixes for the mix's image and density against the reference. Width is
/// fixed by a width processor on the Master, or by spreading tracks when the mix is all but
/// mono. Loudness range is fixed by glue on the Master or on one group. The processors are
/// found by name, as the rest of the auto mix does, and are placed after the tone and before
/// any mastering.
/// </summary>
public static class AutoMixImage
{
    /// <summary>The name the Master's stereo imager is found by, and given.</summary>
    public const string DeviceName = "Auto Mix Width";
    /// <summary>The name the glue compressor is found by, and given.</summary>
    public const string GlueName = "Auto Mix Glue";
    /// <summary>How far the mix's width may be from the reference's before it is a finding.</summary>
    public const double WidthThreshold = 0.15;
    /// <summary>The most the imager's sides are raised or lowered, in dB.</summary>
    public const double MaxSideDb = 6.0;
    /// <summary>How far the mix's loudness range can be from the reference's, in LU, before it is a finding: the mix's own span measured against the reference recordings' own span.</summary>
    public const double DensityThresholdLu = 3.0;
    /// <summary>The lowest threshold the glue is set to, in dB.</summary>
    public const double MinGlueThreshold = -40.0;
    /// <summary>The most the threshold is moved at one go; the fit checks its own work afterwards, this keeps a bad prediction from being the whole answer.</summary>
    public const double MaxGlueStepDb = 8.0;
    /// <summary>The overshoot in LU tolerated, both ways, on a Fit.</summary>
    public const double GlueToleranceLu = 1.0;
    /// <summary>How far the mix's true peak can be from its integrated loudness, in dB, before a glue finding: a mix held up near its peak.</summary>
    public const double PeakOverLoudness = 8.0;
    /// <summary>The makeup gain's overshoot tolerated, in LU, on a Fit.</summary>
    public const double MakeupToleranceLu = 0.5;
    /// <summary>The most the makeup is raised, in dB: without a cap, glue that cannot get there by threshold alone would chase the reference's loudness by turning up what it passes.</summary>
    public const double MaxMakeupDb = 20.0;
    /// <summary>How many renders the Fit may spend: one to see, one or two to follow.</summary>
    public const int GlueFits = 3;
    /// <summary>The mix's correlation from which it is taken as all but mono: there is no side to raise, so tracks are spread instead.</summary>
    public const double NearlyMono = 0.95;
    /// <summary>How much of the mix's stem span must be one group's before glue on that group is offered in place of one on the Master.</summary>
    public const double GroupShare = 0.6;

    static readonly double[] Spread = [25.0, 40.0, 55.0, 70.0];
    static readonly string[] BandWords = ["lows", "mids", "highs"];

    /// <summary>A group the glue may go on: its tracks' loudness range, the range of the mix without them, and its loudness.</summary>
    public sealed record GlueGroup(ulong Id, string Name, double Range, double Without, double Lufs);

    /// <summary>The glue already in place: its threshold, ratio index, the track it sits on (0 for the Master) and its makeup.</summary>
    public sealed record AutoMixGlueNow(double ThresholdDb, int Ratio, ulong TrackId = 0, double MakeupDb = 0.0, string On = "the Master");

    /// <summary>
    /// The loudness range of the stems summed, in LU, from their per-band frame levels.
    /// NaN when there is nothing to measure.
    /// </summary>
    public static double RangeOf(IReadOnlyList<StemFeatures> features, double frameSeconds)
    {
        // Any stem without band frames makes the whole range NaN, since the frames are summed
        // across every stem.
        if (features.Count == 0 || features.Any(f => f.BandFrames.Length == 0)) return double.NaN;
        // The shared span, in 3 s windows a second apart as R128's loudness range takes
        // them; none under three seconds.
        int frames = features.Min(f => f.BandFrames.Min(b => b.Length));
        // Window and hop are rounded to whole frames and kept at least one; with 0.1 s frames the
        // window is 30 frames and the hop 10.
        int window = Math.Max(1, (int)Math.Round(3.0 / frameSeconds));
        int hop = Math.Max(1, (int)Math.Round(1.0 / frameSeconds));
        // A span shorter than one window gives no block at all, so the range is left undefined.
        if (frames < window) return double.NaN;
        // Per frame the power summed over every track and band, as prefix sums for the
        // sliding windows.
        var level = new double[frames + 1];
        for (var i = 0; i < frames; i++)
        {
            var power = 0.0;
            foreach (var f in features)
                foreach (var band in f.BandFrames)
                    power += Math.Pow(10.0, band[i] / 10.0);
            level[i + 1] = level[i] + power;
        }
        var blocks = new List<double>();
        for (var s = 0; s + window <= frames; s += hop) blocks.Add((level[s + window] - level[s]) / window);
        // The absolute gate: blocks at or under 1e-7 in power, that is -70 dB, are dropped.
        var back = blocks.Where(p => p > 1e-7).ToList();
        // All blocks silent gives NaN rather than a range of zero.
        if (back.Count == 0) return double.NaN;
        // As in R128: an absolute gate, then a relative one 20 LU under the mean; the range
        // is the 10th to the 95th percentile of what passes.
        var relative = back.Average() / 100.0;
        var gated = back.Where(p => p > relative).Select(p => 10.0 * Math.Log10(p)).OrderBy(v => v).ToList();
        // The index is rounded, so with few blocks both percentiles can land on the same block and
        // the range is 0.
        double Percentile(double q) => gated[(int)Math.Round(q * (gated.Count - 1))];
        // NearlyMono is 0.95 and serves as the upper percentile here, so changing that constant
        // also moves this measure.
        return Percentile(NearlyMono) - Percentile(0.10);
    }

    public static IEnumerable<AutoMixFinding> Find(double mixCorrelation, double mixLra, AutoMixReference reference, double? existingSideDb, IReadOnlyList<AutoMixStem>? stems = null, IReadOnlyDictionary<ulong, AutoMixRole>? roles = null, Func<ulong, AutoMixPlace>? place = null, double mixLufs = double.NaN, AutoMixGlueNow? glue = null, IReadOnlyList<GlueGroup>? groups = null, double stemsRange = double.NaN, double[]? mixBands = null, double[]? widthBandsNow = null)
    {
        var width = Width(mixCorrelation, reference, existingSideDb, stems, roles, place);
        // The three-band imager in place of the flat one, unless the flat one spreads tracks
        // (they look at the same thing, one yielded).
        if (width is not { Fixes.Count: 1, Fixes: [{ Id: "spread" }] } && mixBands is { Length: 3 } mix && reference.BandCorrelations is { Length: 3 })
            if (WidthBands(mix, reference, widthBandsNow) is { } banded) width = banded;
        if (width is not null) yield return width;
        // A missing group list is treated as empty, so the Master glue is offered alone.
        if (Density(mixLra, mixLufs, reference, glue, groups ?? [], stemsRange) is { } density) yield return density;
    }

    /// <summary>The glue's ratio for its index: 2:1, 4:1, else 10:1.</summary>
    public static double RatioOf(int index) => index switch
    {
        0 => 2,
        1 => 4,
        _ => 10,
    };

    /// <summary>How far the threshold moves to close a loudness range gap at the given ratio.</summary>
    public static double ThresholdStep(double lraGap, int ratio) =>
        Math.Clamp(-lraGap / (1.0 - 1.0 / RatioOf(ratio)), -MaxGlueStepDb, MaxGlueStepDb);

    /// <summary>The threshold a new glue starts from, predicted from the mix's loudness and range.</summary>
    public static double FirstThreshold(double mixLufs, double mixLra, double targetLra, int ratio)
    {
        var r = RatioOf(ratio);
        // For -14 LUFS, a range of 10, a target of 6 and index 1 (4:1): -14 - 7 + 8 + (6 - 2.5) /
        // 0.75 = -8.3 dB. The result is kept within -40 to 0 dB.
        return Math.Round(Math.Clamp(mixLufs - 0.7 * mixLra + 8.0 + (targetLra - mixLra / r) / (1.0 - 1.0 / r), MinGlueThreshold, 0.0), 1);
    }

    static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The change in side-to-mid power needed to move the correlation from one value to another.
    /// From 0.8 to 0.5 the ratio goes from 0.111 to 0.333, about +4.8 dB.
    /// </summary>
    public static double SideDb(double from, double to) =>
        10.0 * Math.Log10(Ratio(to) / Ratio(from));

    static double Ratio(double c)
    {
        // Clamping away from ±1 keeps the ratio finite; the floor of 1e-4 keeps the logarithm
        // finite.
        var clamped = Math.Clamp(c, -0.99, 0.99);
        return Math.Max(1e-4, (1.0 - clamped) / (1.0 + clamped));
    }

    static AutoMixFinding? Density(double mixLra, double mixLufs, AutoMixReference reference, AutoMixGlueNow? glue, IReadOnlyList<GlueGroup> groups, double stemsRange)
    {
        // A finding needs both ranges finite and a gap of at least 3 LU plus the reference's
        // spread.
        if (!double.IsFinite(mixLra) || !double.IsFinite(reference.Lra) || Math.Abs(mixLra - reference.Lra) < DensityThresholdLu + reference.LraSpread) return null;
        var moves = mixLra > reference.Lra;
        // The text shows the reference's own range, before the target is moved to the edge of its
        // spread.
        var said = T($"Against {reference.Name}: the mix {(moves ? "moves more" : "moves less")} (loudness range {mixLra:0.0} against {reference.Lra:0.0}{(reference.Count > 1 ? T($" ± {reference.LraSpread:0.0}") : "")} LU)");
        // The target is the near edge of the reference's spread.
        reference = reference with { Lra = reference.Lra + (moves ? 1 : -1) * reference.LraSpread };
        if (glue is not null)
        {
            // Glue that is already in place is only moved, and at most by MaxGlueStepDb in one
            // step.
            var threshold = Math.Round(Math.Clamp(glue.ThresholdDb + ThresholdStep(mixLra - reference.Lra, glue.Ratio), MinGlueThreshold, 0.0), 1);
            // A move that rounds to under 0.1 dB is no fix; the code then falls through to the
            // advice below.
            if (Math.Abs(threshold - glue.ThresholdDb) >= 0.1)
                return new AutoMixFinding("density", AutoMixFindingKind.Image, 0.25, said,
                    moves
                        ? "The glue on " + glue.On + " leaves the quiet and loud parts further apart than the reference's."
                        : "The glue on " + glue.On + " holds the level more evenly than the reference: it squeezes too much.",
                    [], [GlueFix(glue.TrackId, glue.On, threshold, glue.Ratio, reference.Lra, "Move", "glue")], -1);
        }
        // A mix that moves less, or one with no loudness, gets advice only: glue is never added to
        // widen the range.
        if (!moves || !double.IsFinite(mixLufs))
            return new AutoMixFinding("density", AutoMixFindingKind.Image, 0.25, said,
                moves
                    ? "Its quiet and loud parts lie further apart than the reference's: compression on the tracks that jump out, or gentle glue on a bus, brings them closer; the parts' own balance is in the section cards."
                    : "It holds its level more evenly than the reference: less compression on the bus, or more movement in the arrangement, gives back contrast.",
                [], [], -1);
        // When the range is more than 1.8 times the target (with the target taken as at least 1
        // LU), 4:1 is used; otherwise 2:1.
        var ratio = mixLra / Math.Max(reference.Lra, 1.0) > 1.8 ? 1 : 0;
        var master = GlueFix(0, "the Master", FirstThreshold(mixLufs, mixLra, reference.Lra, ratio), ratio, reference.Lra, "Add", "glue-master");
        var excess = stemsRange - reference.Lra;
        // The excess is the range of the summed stems above the target; a NaN stem range skips the
        // group search.
        if (double.IsFinite(excess) && excess > 0.0)
        {
            // A group that holds most of the movement gets its own glue offered first.
            var group = groups
                .Where(g => double.IsFinite(g.Range) && double.IsFinite(g.Without) && double.IsFinite(g.Lufs)
                            && g.Range >= stemsRange - 1.0 && stemsRange - g.Without >= GroupShare * excess)
                .OrderBy(g => g.Without)
                .FirstOrDefault();
            if (group is not null)
            {
                // The group's own target is its range minus the mix's gap, but never under 1 LU.
                var target = Math.Max(1.0, group.Range - (mixLra - reference.Lra));
                var groupRatio = group.Range / target > 1.8 ? 1 : 0;
                return new AutoMixFinding("density", AutoMixFindingKind.Image, 0.25, said,
                    T($"Most of the movement is {group.Name}: its tracks span {group.Range:0.0} LU, the rest of the mix {group.Without:0.0}. Glue on that group brings its loud parts closer and leaves the rest as it is; glue on the Master is the other choice."),
                    [group.Id],
                    [GlueFix(group.Id, group.Name, FirstThreshold(group.Lufs, group.Range, target, groupRatio), groupRatio, reference.Lra, "Add", "glue"), master],
                    -1);
            }
        }
        return new AutoMixFinding("density", AutoMixFindingKind.Image, 0.25, said,
            "Its quiet and loud parts lie further apart than the reference's. Gentle glue on the Master brings the loud ones closer; if one track jumps out, its own compression is the better place, and the parts' balance is in the section cards.",
            [], [master with { Id = "glue" }], -1);
    }

    /// <summary>
    /// A track id of 0 means the Master; that choice decides the placement text.
    /// </summary>
    static AutoMixFix GlueFix(ulong trackId, string on, double threshold, int ratio, double targetLra, string verb, string id = "glue") =>
        new(id,
            T($"{verb} {GlueName} on {on}: {RatioOf(ratio):0}:1 from {threshold:0.0} dB, fitted to {targetLra:0.0} LU"),
            (trackId == 0 ? "A glue compressor after the tone and the width, before any mastering" : "A glue compressor at the end of the group's chain")
                + T($": 30 ms attack, automatic release. On Accept its threshold and makeup are fitted on up to {GlueFits} more renders, until the range is near the reference's and the mix as loud as before."),
            [new AutoMixGlue(trackId, threshold, ratio, targetLra, null)]);

    static AutoMixFinding? WidthBands(double[] mix, AutoMixReference reference, double[]? now)
    {
        var target = reference.BandCorrelations!;
        var widths = new double[3];
        var said = new List<string>();
        for (var band = 0; band < 3; band++)
        {
            // A band with no finding keeps its current width, or 1.0 when no banded imager is in
            // place yet.
            widths[band] = now is { Length: 3 } ? now[band] : 1.0;
            if (!double.IsFinite(mix[band]) || !double.IsFinite(target[band])) continue;
            var gap = mix[band] - target[band];
            if (Math.Abs(gap) < WidthThreshold + reference.CorrelationSpread) continue;
            // Lows narrower than the reference's are not widened.
            if (band == 0 && gap > 0.0) continue;
            var edge = target[band] + Math.Sign(gap) * reference.CorrelationSpread;
            // The width is scaled by the amplitude form of the side change and held within 0 to 2
            // times.
            widths[band] = Math.Round(Math.Clamp(widths[band] * Math.Pow(10.0, SideDb(mix[band], edge) / 20.0), 0.0, 2.0), 2);
            said.Add(T($"{(gap > 0.0 ? "narrower" : "wider")} in the {BandWords[band]} ({mix[band]:0.00} against {target[band]:0.00})"));
        }
        // No band over its threshold means no banded finding, and the flat one stands.
        if (said.Count == 0) return null;
        return new AutoMixFinding("width", AutoMixFindingKind.Image, 0.35,
            T($"Against {reference.Name}: the mix is {string.Join(", ", said)}"),
            "Its width differs from the reference's band by band (the correlation of left and right below 150 Hz, up to 4 kHz and above): one width for all would make one band right and another wrong.",
            [],
            [new AutoMixFix("width-bands",
                T($"{(now is null ? "Set" : "Move")} {DeviceName} on the Master in three bands: lows {widths[0]:0.00}×, mids {widths[1]:0.00}×, highs {widths[2]:0.00}×"),
                "One Stereo Imager after the tone and before any mastering, split at 150 Hz and 4 kHz, each band its own width; the lows stay mono while theirs is not widened.",
                [new AutoMixMasterWidthBands(widths)])],
            -1);
    }

    static AutoMixFinding? Width(double mixCorrelation, AutoMixReference reference, double? existingSideDb, IReadOnlyList<AutoMixStem>? stems, IReadOnlyDictionary<ulong, AutoMixRole>? roles, Func<ulong, AutoMixPlace>? place)
    {
        // The same gate as for density: a correlation gap of at least 0.15 plus the reference's
        // spread.
        if (!double.IsFinite(mixCorrelation) || !double.IsFinite(reference.Correlation) || Math.Abs(mixCorrelation - reference.Correlation) < WidthThreshold + reference.CorrelationSpread) return null;
        var narrower = mixCorrelation > reference.Correlation;
        // The target is the edge of the reference's spread nearest the mix.
        var target = reference.Correlation + (narrower ? 1 : -1) * reference.CorrelationSpread;
        // A mix all but mono has no side to raise: its free tracks are spread instead.
        if (narrower && mixCorrelation >= NearlyMono && stems is not null && roles is not null && place is not null)
        {
            var free = stems
                .Where(s => roles.TryGetValue(s.TrackId, out var role) && !AutoMixPlanner.Anchored(role))
                .OrderByDescending(s => s.LevelLufs)
                .ToList();
            if (free.Count > 0)
            {
                var actions = free.Select((s, i) => (AutoMixAction)new AutoMixSetPlace(
                    s.TrackId,
                    (i % 2 == 0 ? -1 : 1) * Spread[Math.Min(i / 2, Spread.Length - 1)],
                    null,
                    null,
                    Math.Clamp(Math.Max(place(s.TrackId).Width, 1.0) * 1.3, 0.0, 2.0),
                    null)).ToList();
                return new AutoMixFinding("width", AutoMixFindingKind.Image, 0.35,
                    T($"Against {reference.Name}: the mix is all but mono (correlation {mixCorrelation:0.00} against {reference.Correlation:0.00})"),
                    "Its sound sits in the middle: there is no side for an imager to raise. Tracks on different sides of the stage make left and right differ.",
                    [.. free.Select(s => s.TrackId)],
                    [new AutoMixFix("spread",
                        T($"Spread {string.Join(", ", free.Take(4).Select(s => s.Name))}{(free.Count > 4 ? " and others" : "")} across the stage"),
                        "In Mix Space, alternately left and right, the loudest nearest the middle, a little wider; kick, bass, snare and vocal stay in the middle and the faders stay.",
                        actions)],
                    -1);
            }
        }
        // An imager already in place has its offset added before the clamp to ±6 dB; with none,
        // the offset counts as 0.
        var sideDb = Math.Round(Math.Clamp(existingSideDb.GetValueOrDefault() + SideDb(mixCorrelation, target), -MaxSideDb, MaxSideDb), 1);
        return new AutoMixFinding("width", AutoMixFindingKind.Image, 0.35,
            T($"Against {reference.Name}: the mix is {(narrower ? "narrower" : "wider")} (correlation {mixCorrelation:0.00} against {reference.Correlation:0.00})"),
            narrower
                ? "More of the mix sits in the middle than in the reference: it sounds smaller next to it."
                : "More of the mix is in the sides than in the reference: it loses weight in mono and on small speakers.",
            [],
            [new AutoMixFix("width",
                T($"{(existingSideDb is null ? "Add" : "Move")} {DeviceName} on the Master: sides {sideDb:+0.0;−0.0} dB"),
                "One Stereo Imager after the tone and before any mastering; the lows below 120 Hz stay mono.",
                [new AutoMixMasterWidth(sideDb)])],
            -1);
    }
}
