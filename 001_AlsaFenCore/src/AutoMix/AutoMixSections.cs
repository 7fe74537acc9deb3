
namespace AlsaFen.Core.AutoMix;

/// <summary>
/// A role that sits markedly lower (or higher) in a part of the song than over the whole of
/// it, measured against the roles that play with it there. This is a balance problem of the
/// part, and the per-track comparison over the song misses it exactly because it is per part.
///
/// The level inside a part is taken over the instants where the track plays, not over its
/// quiet pauses, so a part with phrase pauses reads as it sounds.
///
/// The fix is a volume envelope over that part and that role's tracks, on the same footing as
/// the rides, so a ride there keeps its shape above it. Parts with fewer than three roles
/// playing are not judged.
/// </summary>
public static class AutoMixSections
{
    /// <summary>Difference from the balance between the roles over the song, in dB, that makes
    /// it a reading rather than the way the part goes.</summary>
    public const double ThresholdDb = 4;

    /// <summary>Shortest part that is judged: a pause, not an arrangement.</summary>
    public const double MinSeconds = 8;

    /// <summary>At least this share of the frames in the part is there to be compared; where it
    /// is not, the difference between the parts comes from where the track comes in and out of
    /// the song, which is the part layer's business, not this one.</summary>
    public const double MinActiveShare = 0.3;

    /// <summary>Largest fix in dB; what the faders cannot reach is taken from the other roles
    /// playing in that part.</summary>
    public const double MaxFixDb = 24;

    /// <summary>
    /// The invariant culture keeps the decimal point the same in every locale, for both the
    /// messages and the ids.
    /// </summary>
    private static string T(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <param name="leaveOut">Roles that receive no fix here: the balance over the song already
    /// lowered or raised them in this part, and the two fixes would answer each other.</param>
    public static IEnumerable<AutoMixFinding> Find(
        AutoMixListening listening,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        IReadOnlyList<AutoMixSection> sections,
        Func<double, double> secondsAt,
        Func<ulong, bool>? leaveOut = null)
    {
        // With a single part there is nothing to compare it against.
        if (sections.Count < 2 || listening.Stems.Count < 2)
        {
            yield break;
        }

        var stems = listening.Stems.Where(s => roles.ContainsKey(s.TrackId) && leaveOut?.Invoke(s.TrackId) != true).ToList();
        var frames = stems.ToDictionary(s => s.TrackId, s => new Frames(s.Features));
        // int.MaxValue is clamped inside Over to the track length, so this is the level over the
        // whole song.
        var whole = stems.ToDictionary(s => s.TrackId, s => frames[s.TrackId].Over(0, int.MaxValue).Item1);

        foreach (var section in sections)
        {
            var start = secondsAt(section.Start);
            var end = secondsAt(section.End);
            if (end - start < MinSeconds)
            {
                continue;
            }

            // Floor at the start and ceiling at the end widen the range, so the part's edge frames
            // are included.
            var first = (int)Math.Floor(start / listening.FrameSeconds);
            var last = (int)Math.Ceiling(end / listening.FrameSeconds);

            // Over the part: how loud each stem plays there, once per stem, and by role the
            // combined difference from the same stems over the song and the combined level,
            // over what plays there and over nothing else.
            var here = new Dictionary<AutoMixRole, (double Difference, double Level, List<AutoMixStem> Stems)>();
            foreach (var stem in stems)
            {
                var (level, activeShare) = frames[stem.TrackId].Over(first, last);
                // Tracks that are mostly absent here are skipped, and so are tracks with no
                // measurable level here or over the song. The subtraction below needs both levels
                // to be finite.
                if (activeShare < MinActiveShare || !double.IsFinite(level) || !double.IsFinite(whole[stem.TrackId]))
                {
                    continue;
                }

                var role = roles[stem.TrackId];
                var now = here.TryGetValue(role, out var acc) ? acc : (Difference: double.NegativeInfinity, Level: double.NegativeInfinity, Stems: new List<AutoMixStem>());
                now.Stems.Add(stem);
                // Difference sums each stem's loudness over the song, shifted by how much louder
                // it plays here than over the song. Level sums the same loudness without the
                // shift. Difference minus Level is the role's change for this part: two equal
                // stems that are both 3 dB up here give 3.
                here[role] = (
                    AutoMixPlanner.PowerSum([now.Difference, stem.LevelLufs + level - whole[stem.TrackId]]),
                    AutoMixPlanner.PowerSum([now.Level, stem.LevelLufs]),
                    now.Stems);
            }

            // At least three roles: with two, the comparison is each against the other, and
            // one of the two is chosen by a tie.
            if (here.Count < 3)
            {
                continue;
            }

            // The median over the roles that play there is the common measure: what the
            // whole part does together is not a balance problem of any one role.
            var common = Median(here.Values.Select(v => v.Difference - v.Level).ToList());

            foreach (var (role, (difference, level, tracks)) in here)
            {
                // This is measured against the median change of the roles here. If the part is 5
                // dB up and every role with it, each delta is 0 and nothing is reported.
                var deltaDb = difference - level - common;
                if (Math.Abs(deltaDb) < ThresholdDb)
                {
                    continue;
                }

                // The fix is full where the part asks for it, limited to where the tracks
                // can be lifted: a stem already near its fader's edge is not lifted further.
                // What is left over is taken from the other roles playing in that part.
                var lift = tracks.Min(t => 6 - t.FaderDb);
                // A cut can reach the full -24 dB. A lift is capped by the headroom, and never
                // below 0. For example, deltaDb -10 with 4 dB of lift gives a fix of +4.
                var fix = Math.Clamp(-deltaDb, -MaxFixDb, Math.Min(MaxFixDb, Math.Max(0, lift)));
                // Rest is what the lift could not reach: 10 - 4 = 6 dB taken from the others. When
                // lowering it is 0, or negative past the 24 dB cap, and the 0.1 test then leaves
                // the others untouched.
                var rest = Math.Round(Math.Min(MaxFixDb, -deltaDb - fix), 1);
                var down = rest >= 0.1
                    ? here.Where(kv => kv.Key != role).SelectMany(kv => kv.Value.Stems).ToList()
                    : new List<AutoMixStem>();

                var roleName = AutoMixRoles.Name(role);
                var shared = deltaDb < 0 ? "quieter" : "louder";
                var why = T($"{(fix > 0 ? "Raise" : "Lower")} {string.Join(", ", tracks.Select(t => t.Name))} by {Math.Abs(fix):0.0} dB in {section.Name}")
                          + (down.Count > 0 ? T($", the rest there down by {rest:0.0} dB") : "");
                var how = "A volume envelope over that part only, with short ramps; the rest of the song stays as it is, and a ride there keeps its shape."
                          + (down.Count > 0
                              ? T($" The faders reach only {fix:+0.0} dB, so the others playing there go down by {rest:0.0} dB in that part.")
                              : "");

                // The id is the role plus the part's start, so each role in each part gets one
                // stable finding.
                var label =
                    $"section:{AutoMixRoles.Id(role)}:{section.Start.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}";
                // The score starts at 0.3 at the threshold and grows by 0.05 per extra dB, capped
                // at 0.6. A delta of 8 dB gives 0.5.
                var prize = Math.Min(0.6, MinActiveShare + (Math.Abs(deltaDb) - ThresholdDb) / 20);
                // What is measured: how much louder or quieter a role is through this part than
                // over the song, against the roles that play here.
                var problem = T($"In {section.Name} the {roleName} is {Math.Abs(deltaDb):0.0} dB {shared} against the rest than over the song");
                var because = T($"Against the roles that play with it in {section.Name}, the {roleName} sits {Math.Abs(deltaDb):0.0} dB off where it sits in the rest of the song: the part changes the balance, not only the arrangement.");

                // Track actions below 0.05 dB are dropped because they would round to 0.0. The
                // others still go down by the rest.
                yield return new AutoMixFinding(
                    Id: label,
                    Kind: AutoMixFindingKind.SectionBalance,
                    Severity: prize,
                    Title: problem,
                    Why: because,
                    Tracks: [.. tracks.Select(t => t.TrackId)],
                    Fixes:
                    [
                        new AutoMixFix(
                            Id: "even",
                            Label: why,
                            Why: how,
                            Actions: [.. tracks.Where(_ => Math.Abs(fix) >= 0.05).Select(t => new AutoMixSectionVolume(t.TrackId, section.Start, section.End, Math.Round(fix, 1)) as AutoMixAction),
                                .. down.Select(t => new AutoMixSectionVolume(t.TrackId, section.Start, section.End, -rest) as AutoMixAction)])
                    ],
                    Band: -1);
            }
        }
    }

    private static double Median(List<double> v)
    {
        v.Sort();
        // An even count averages the two middle values. The list is sorted in place, and the
        // caller builds a new one for each part.
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }

    /// <summary>Per-frame power of the stem, summed from the bands.</summary>
    private sealed class Frames
    {
        public readonly double[] Power;

        public Frames(StemFeatures features)
        {
            Power = Of(features);
        }

        private static double[] Of(StemFeatures features)
        {
            // The shortest band sets the frame count, so every index is valid in all bands.
            var frames = features.BandFrames.Length == 0 ? 0 : features.BandFrames.Min(b => b.Length);
            var power = new double[frames];
            for (var f = 0; f < frames; f++)
            {
                foreach (var band in features.BandFrames)
                {
                    // Band values are in dB. They are added as power, not as dB.
                    power[f] += Math.Pow(10, band[f] / 10.0);
                }
            }

            return power;
        }

        /// <summary>What a part stands at. <b>Not</b> its mean: a track's frames over a section
        /// include the ones between its phrases, and a part with pauses would read several
        /// decibels lower by no change of its level but of its shape. Its level is measured
        /// over the instants where it plays, above a floor a tenth of its mean power.</summary>
        public (double Level, double ActiveShare) Over(int from, int to)
        {
            from = Math.Clamp(from, 0, Power.Length);
            to = Math.Clamp(to, from, Power.Length);
            var sum = 0.0;
            var active = 0;
            for (var f = from; f < to; f++)
            {
                if (Power[f] > 1e-7)
                {
                    sum += Power[f];
                    active++;
                }
            }

            if (active == 0)
            {
                return (double.NegativeInfinity, 0);
            }

            // The floor is a tenth of the mean power of the non-silent frames, which is 10 dB
            // below it. A mean of 0.5 gives a floor of 0.05, so phrase tails and pauses drop out
            // before the level is taken.
            var floor = Math.Max(1e-7, sum / active / 10);
            var level = 0.0;
            var steady = 0;
            for (var f = from; f < to; f++)
            {
                if (Power[f] > floor)
                {
                    level += Power[f];
                    steady++;
                }
            }

            // The share counts only the frames above the floor, out of every frame in the range.
            // For example, 10 frames with 4 above the floor give a share of 0.4. The level is the
            // mean power of those 4 frames, in dB.
            return steady == 0 ? (double.NegativeInfinity, 0) : (10 * Math.Log10(level / steady), (double)steady / (to - from));
        }
    }
}
