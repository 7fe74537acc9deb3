using System.Globalization;
using System.Numerics;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Compares each section of the mix with the matching stretch of a reference song. Each part is
/// measured against its own whole song, ours and the reference's, so what is compared is what the part
/// does to its song and not how loud the two songs are. A reference part is found at the same share of
/// the reference's length, snapped to a nearby loudness jump in the reference where there is one.
/// </summary>
public static class AutoMixReferenceParts
{
    /// <summary>A part's loudness against its song must differ from the reference's by at least this much to be reported.</summary>
    public const double LoudnessLu = 3.0;

    /// <summary>A band's share of a part must differ from the reference's by at least this much to be reported.</summary>
    public const double ToneDb = 3.0;

    /// <summary>Sections shorter than this are not compared.</summary>
    public const double MinSeconds = 8.0;

    /// <summary>The largest level change a fix proposes for a part.</summary>
    public const double MaxFixDb = 12.0;

    /// <summary>The length of the windows either side of a frame whose loudness is compared to find a jump.</summary>
    public const double JumpSeconds = 4.0;

    /// <summary>The loudness difference between the two windows that counts as a jump.</summary>
    public const double JumpLu = 3.0;

    /// <summary>
    /// How far, as a share of the reference's length, a part boundary may be moved to snap onto a jump
    /// in the reference.
    /// </summary>
    public const double SnapShare = 0.15;

    /// <summary>The number of frames every band of the stem has.</summary>
    static int FrameCount(StemFeatures f)
    {
        // This is the shortest band, so every index below it is valid in all bands.
        return f.BandFrames.Length == 0 ? 0 : f.BandFrames.Min(b => b.Length);
    }

    /// <summary>
    /// The frames where the loudness of the stem jumps, in frame order: the loudness of the window after a
    /// frame against the window before it, at least <see cref="JumpLu"/> apart, with no two jumps closer
    /// than eight seconds.
    /// </summary>
    public static IReadOnlyList<int> Jumps(StemFeatures f, double frameSeconds)
    {
        var n = FrameCount(f);
        var depth = Math.Max(1, (int)Math.Round(JumpSeconds / frameSeconds));
        // A stem shorter than two windows has no frame with a full window on each side, so it has
        // no jumps.
        if (n < 2 * depth) return [];
        // A prefix sum of power makes each window's mean a constant-time difference. For example,
        // with 0.1 s frames the window depth is 40 frames and the gap is 80.
        var sum = new double[n + 1];
        for (var i = 0; i < n; i++)
        {
            double avg = 0;
            foreach (var b in f.BandFrames) avg += Math.Pow(10, b[i] / 10.0);
            // Flooring each frame at 1e-7 keeps a silent window's mean above zero, so the log
            // stays finite.
            sum[i + 1] = sum[i] + Math.Max(avg, 1e-7);
        }
        double Avg(int from, int to) => 10 * Math.Log10((sum[to] - sum[from]) / (to - from));
        var jump = new double[n];
        for (var i = depth; i <= n - depth; i++)
            jump[Math.Min(i, n - 1)] = Math.Abs(Avg(i, i + depth) - Avg(i - depth, i));
        var gap = Math.Max(1, (int)Math.Round(8.0 / frameSeconds));
        // Strongest first, thinned so no two survivors are closer than a gap.
        var kept = new List<int>();
        // Candidates run from depth to n−depth inclusive, so both windows fit. They are taken
        // strongest first, and ties go to the earlier frame. A weaker jump within the gap of a
        // stronger one is dropped, even if it comes earlier.
        foreach (var i in Enumerable.Range(depth, Math.Max(0, n - 2 * depth + 1))
                     .Where(i => jump[i] >= JumpLu).OrderByDescending(i => jump[i]).ThenBy(i => i))
            if (kept.All(p => Math.Abs(p - i) >= gap)) kept.Add(i);
        kept.Sort();
        return kept;
    }

    /// <summary>
    /// Maps each of our parts, given in mix frames, onto reference frames: every boundary goes to the same
    /// share of the reference's length, or to the nearest jump within <see cref="SnapShare"/> of it that
    /// comes after the previous boundary. The flag says whether either boundary of a part was snapped to a jump.
    /// </summary>
    public static (int phase, int end, bool entered)[] Match(
        IReadOnlyList<(int from, int to)> ours, int n, IReadOnlyList<int> jumps, int refFrames)
    {
        var window = SnapShare * refFrames;
        // Adjacent parts share boundaries, and each boundary is mapped only once. This keeps
        // adjacent reference parts touching, as ours do.
        var through = ours.SelectMany(p => new[] { p.from, p.to }).Distinct().OrderBy(x => x).ToList();
        var mapped = new Dictionary<int, (int frame, bool entered)>();
        var last = -1;
        foreach (var c in through)
        {
            // Boundaries at or beyond either end of the mix are pinned to the ends of the
            // reference and never snapped.
            if (c <= 0 || c >= n) { mapped[c] = (c <= 0 ? 0 : refFrames, false); last = mapped[c].frame; continue; }
            // For example, a boundary at frame 300 of 1200, against a 1000-frame reference, lands
            // at 250. It may snap to a jump up to 150 frames away.
            var share = (int)Math.Round((double)c / n * refFrames);
            int? hit = jumps.Where(j => j > last && Math.Abs(j - share) <= window)
                .OrderBy(j => Math.Abs(j - share)).Cast<int?>().FirstOrDefault();
            // Without a snap, the boundary is still pushed past the previous one, so mapped
            // boundaries strictly increase.
            mapped[c] = hit is { } h ? (h, true) : (Math.Max(share, last + 1), false);
            last = mapped[c].frame;
        }
        // The end is kept at least one frame past the start, so no reference part is empty.
        return ours.Select(p => (mapped[p.from].frame,
            Math.Max(mapped[p.from].frame + 1, mapped[p.to].frame),
            mapped[p.from].entered || mapped[p.to].entered)).ToArray();
    }

    /// <summary>
    /// Invariant culture keeps decimal points as dots, whatever the user's locale.
    /// </summary>
    static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// This formats as minutes and zero-padded seconds, truncated. For example, 125.7 s becomes
    /// 2:05.
    /// </summary>
    static string Time(double seconds) => T($"{(int)(seconds / 60)}:{(int)(seconds % 60):00}");

    /// <summary>
    /// How loud a stretch of the stem is, in total and per band, over the frames whose power is above a
    /// tenth of the stretch's mean power.
    /// </summary>
    static (double song, double[] bands) Over(StemFeatures f, int from, int to)
    {
        var n = f.BandFrames.Length == 0 ? 0 : f.BandFrames.Min(b => b.Length);
        from = Math.Clamp(from, 0, n);
        to = Math.Clamp(to, from, n);
        var power = new double[to - from];
        for (var i = from; i < to; i++) foreach (var b in f.BandFrames) power[i - from] += Math.Pow(10, b[i] / 10.0);
        // The gate is a tenth of the mean non-silent power, which is 10 dB below it. Quiet gaps
        // therefore do not drag a stretch's loudness down. An all-silent stretch gets the 1e-7
        // floor.
        var gate = Math.Max(1e-7, power.Where(p => p > 1e-7).DefaultIfEmpty(0).Average() / 10);
        var on = Enumerable.Range(0, power.Length).Where(i => power[i] > gate).ToList();
        // Nothing above the gate gives negative infinity. Find then skips the part.
        if (on.Count == 0) return (double.NegativeInfinity, [.. f.BandFrames.Select(_ => double.NegativeInfinity)]);
        double Total(sbyte[] band) => Db(on.Average(i => Math.Pow(10, band[i + from] / 10.0)));
        return (Db(on.Average(i => power[i])), [.. f.BandFrames.Select(Total)]);
    }

    internal static double Db(double power) => 10 * Math.Log10(Math.Max(power, 1e-12));

    /// <summary>
    /// Compares every section of the mix long enough to measure with its matching stretch of the
    /// reference, each against its own whole song. Where the part's loudness or a band's share differs
    /// from the reference's by at least <see cref="LoudnessLu"/> or <see cref="ToneDb"/>, a finding is
    /// reported, with a volume fix over the part on every heard track and a tone fix on the Master.
    /// </summary>
    public static IEnumerable<AutoMixFinding> Find(
        StemFeatures mix, double mixFrameSeconds, AutoMixReference reference,
        IReadOnlyList<AutoMixSection> sections, Func<double, double> secondsAt,
        IReadOnlyList<AutoMixStem> heard)
    {
        var theirs = reference.Features;
        // With fewer than two sections, the only part would be the whole song.
        if (theirs is null || sections.Count < 2) yield break; // a part is not comparable to the whole it is part of

        // Each song as a whole, which every part below is measured against.
        var ours = FrameCount(mix);
        var refFrames = FrameCount(theirs);
        if (ours == 0 || refFrames == 0) yield break;
        var songOurs = Over(mix, 0, ours);
        var songTheirs = Over(theirs, 0, refFrames);

        // Parts are measured in mix frames. The start rounds down and the end rounds up, so the
        // whole section is covered. The end is capped at the mix length.
        var parts = sections.Select(section => (section, from: secondsAt(section.Start), to: secondsAt(section.End)))
            .Where(p => p.to - p.from >= MinSeconds)
            .Select(p => (p.section, from: (int)(p.from / mixFrameSeconds),
                to: Math.Min(ours, (int)Math.Ceiling(p.to / mixFrameSeconds))))
            .Where(p => p.from < ours).ToList();
        var matched = Match(parts.Select(p => (p.from, p.to)).ToList(), ours, Jumps(theirs, reference.FrameSeconds), refFrames);

        for (var k = 0; k < parts.Count; k++)
        {
            var (section, from, to) = parts[k];
            var (partFrom, partTo, entered) = matched[k];
            var partOurs = Over(mix, from, to);
            var partTheirs = Over(theirs, partFrom, partTo);
            double divergence;
            double[] tone;
            // A part that was silent on either side has no loudness to compare and yields no
            // finding.
            if (double.IsFinite(partOurs.song) && double.IsFinite(partTheirs.song))
            {
                // The part against its song, ours against the reference's: in total, and per band as
                // that band's share of the part against its share of the song.
                divergence = partOurs.song - songOurs.song - (partTheirs.song - songTheirs.song);
                // Six bands are assumed here. For example, a band 10 dB below our part, in a song
                // where it sits 13 dB below, is +3. If the reference shows 0 for the same band,
                // the tone is 3 and the band is reported.
                tone = [.. Enumerable.Range(0, 6).Select(b =>
                    partOurs.bands[b] - partOurs.song - (songOurs.bands[b] - songOurs.song)
                    - (partTheirs.bands[b] - partTheirs.song - (songTheirs.bands[b] - songTheirs.song)))];
                var bands = Enumerable.Range(0, 6)
                    .Where(b => double.IsFinite(tone[b]) && Math.Abs(tone[b]) >= ToneDb).ToList();
                var moved = Math.Abs(divergence) >= LoudnessLu;
                if (moved || bands.Count != 0)
                {
                    var what = new List<string>();
                    if (moved) what.Add(T($"{Math.Abs(divergence):0.0} LU {(divergence > 0 ? "louder" : "quieter")} against the song"));
                    what.AddRange(bands.Select(b => T($"{AutoMixBands.Names[b]} {Math.Abs(tone[b]):0.0} dB {(tone[b] > 0 ? "more" : "less")}")));
                    var fixes = new List<AutoMixFix>();
                    if (moved && heard.Count > 0)
                    {
                        // The fix moves the opposite way to the divergence, so the part's contrast
                        // with its song matches the reference.
                        var move = -divergence;
                        // A raise is limited by the heard stem with the least room left below +6 dB on
                        // its fader; a stem already at or above that leaves no room at all.
                        var headroom = heard.Min(s => 6 - s.FaderDb);
                        // A lowering may reach the full −12 dB, but a raise is capped by headroom
                        // and never by less than zero. For example, a fader at +2 dB leaves 4 dB.
                        // A part 7 LU quiet then gets +4.0 dB, not +7.
                        move = Math.Round(Math.Clamp(move, -MaxFixDb, Math.Min(MaxFixDb, Math.Max(0, headroom))), 1);
                        // Moves under half a dB after rounding are not proposed.
                        if (Math.Abs(move) >= 0.5) fixes.Add(new AutoMixFix("part", T($"{(move > 0 ? "Raise" : "Lower")} {section.Name} by {Math.Abs(move):0.0} dB on every track"),
                            "Volume envelopes over that part only, the same on every track, so the balance inside it stays and only its contrast with the rest of the song moves.",
                            [.. heard.Select(s => (AutoMixAction)new AutoMixSectionVolume(s.TrackId, section.Start, section.End, move))]));
                    }
                    // Each tone region steered against the mean difference of its reported bands, 70 % of
                    // the way and at most 4 dB either way.
                    var regions = AutoMixTone.BandRegions
                        .Select(g => (region: AutoMixTone.Regions[g.Group], shown: g.Readings.Where(bands.Contains).ToList())).Where(g => g.shown.Count > 0)
                        .ToDictionary(g => g.region.Item2, g => Math.Round(Math.Clamp(
                            -g.shown.Average(b => tone[b]) * 0.7,
                            -4.0, 4.0), 1));
                    // Regions that round to under half a dB are left out of both the text and the
                    // action. The fix is only added when at least one region remains.
                    if (regions.Values.Any(g => Math.Abs(g) >= 0.5))
                        fixes.Add(new AutoMixFix("part-tone", T($"Shape {section.Name}'s tone on the Master: {string.Join(", ", regions.Where(g => Math.Abs(g.Value) >= 0.5)
                            .Select(g => T($"{AutoMixTone.Regions.First(r => r.Item2 == g.Key).Name} {g.Value:+0.0;−0.0} dB")))}"),
                            "Envelopes on the Master's Auto Mix Tone over that part only, each region 70 % of the way: the rest of the song keeps its tone.",
                            [new AutoMixSectionTone(section.Start, section.End, regions.Where(g => Math.Abs(g.Value) >= 0.5).ToDictionary())]));
                    // The finding key comes from the section start, so each part gets its own
                    // finding. Confidence starts at 0.25 and rises by the largest excess over its
                    // threshold divided by 20, capped at 0.5. For example, 5 LU of divergence
                    // exceeds the threshold by 2 and gives 0.35.
                    yield return new($"refpart:{section.Start.ToString("0.###", CultureInfo.InvariantCulture)}", AutoMixFindingKind.Section,
                        Math.Min(0.5, 0.25 + (Math.Max(Math.Abs(divergence) - LoudnessLu, bands.Count == 0 ? 0 : bands.Max(b => Math.Abs(tone[b]) - ToneDb)) / 20)),
                        T($"{section.Name} against {reference.PartsName ?? reference.Name}'s: {string.Join(", ", what)}"),
                        T($"Each part against its own whole song, ours and the reference's ({Time(partFrom * reference.FrameSeconds)}–{Time(partTo * reference.FrameSeconds)}, {(entered ? "where its own loudness jumps" : "at the same share of its length")}): what the part does to the song, not how loud the songs are.")
                            + (bands.Count > 0 ? $" The tone of one part can be shaped on the Master over that part; what plays there, or an EQ on its tracks, is the other place." : ""),
                        [], fixes);
                }
            }
        }
    }
}
