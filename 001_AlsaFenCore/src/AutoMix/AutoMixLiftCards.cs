using System.Globalization;
using System.Text.RegularExpressions;
using static System.FormattableString;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// A chorus or a drop that does not pay off.
///
/// Tension and release is the first thing a listener times, and when
/// the named big part arrives close to what it was already doing there
/// is no payoff. The fix is two small moves made together - a few dB
/// up and a little more width, over that section only - as an
/// automation envelope with ramps.
///
/// What is not fixed here, on purpose: a part nobody called Chorus or
/// Drop, a lift that is already there, and a track that is already at
/// full width - there is nothing to add.
/// </summary>
public static partial class AutoMixLiftCards
{
    /// <summary>More of the part than this, and the offer stops being worth opening.</summary>
    public const double MinLiftDb = 1.0d;

    /// <summary>And it must be wider by at least this much, or there is nothing to do.</summary>
    public const double MinWider = 0.05d;

    /// <summary>What gets added to the tracks that are raised.</summary>
    public const double LiftDb = 1.5d;

    /// <summary>The width the section asks of the tracks that are opened up.</summary>
    public const double PadWidth = 1.6d;

    /// <summary>Long enough for the part comparison to mean something.</summary>
    public const double MinSeconds = 4.0d;

    /// <summary>Invariant digits: this text goes into the plan the agent reads.</summary>
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Where a part is a lift, whatever track it came from: the name
    /// contains one of the words anywhere.
    /// </summary>
    [GeneratedRegex("chorus|drop|hook|refrain|припев|дроп", RegexOptions.IgnoreCase)]
    private static partial Regex Big();

    /// <summary>Whether the name says the part is the payoff.</summary>
    public static bool IsBig(string name) => Big().IsMatch(name);

    /// <summary>
    /// What a part is: how loud, over all of the time it lasts, its
    /// tracks play in it; how wide they play in it, between nothing at
    /// all and everything out to the sides and back; and which tracks
    /// play through a good part of it.
    ///
    /// Time counts, not the frames that happen to hold a stem's data: a
    /// stem that goes to silence is described by fewer frames, so the
    /// power is averaged over the whole section.
    /// </summary>
    public static (double Db, double Wider, List<ulong> Drums) Measure(
        IReadOnlyList<AutoMixStem> stems,
        int from,
        int to
    )
    {
        // Power is summed in linear units across stems and frames; decibels are only taken at the
        // end, because dB values cannot be added.
        double sum = 0, lr = 0;
        var drums = new List<ulong>();
        foreach (var s in stems.Where(s => !s.Features.IsSilent))
        {
            var bands = s.Features.BandFrames;
            // A stem's bands may differ in length, so only frames present in every band are read.
            var end = bands.Length == 0 ? 0 : bands.Min(b => b.Length);
            double power = 0;
            var audible = 0;
            // The range is clamped to the stem's data; frames past its end add nothing, yet still
            // count in the divisor below.
            for (int i = Math.Max(0, from); i < Math.Min(to, end); i++)
            {
                // Each band level in dB becomes linear power: -10 dB gives 0.1, -20 dB gives 0.01.
                var p = bands.Sum(b => Math.Pow(10d, b[i] / 10d));
                power += p;
                if (p > 1e-7d)
                    audible++;
            }
            sum += power;
            // Width is weighted by power: 1 minus correlation runs from 0 for mono to 2 for fully
            // out of phase, so loud stems decide the section's width.
            lr += power * Math.Clamp(1d - s.Audio.Correlation, 0d, 2d);
            // A track counts as playing in the part when it is audible for
            // at least a third of it, not just an odd frame.
            if (to > from && audible >= (to - from) / 3)
                drums.Add(s.TrackId);
        }
        // Dividing by the section length rather than audible frames keeps a stem that drops out
        // from seeming louder; at least 1 avoids dividing by zero on an empty range.
        var frames = Math.Max(1, to - from);
        // With no power at all the loudness is negative infinity, which the caller treats as not
        // measurable.
        return (
            sum > 0d ? 10d * Math.Log10(sum / frames) : double.NegativeInfinity,
            sum > 0d ? lr / sum : 0d,
            drums
        );
    }

    public static IEnumerable<AutoMixFinding> Lift(
        AutoMixListening listening,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        IReadOnlyList<AutoMixSection> sections,
        Func<double, double> secondsAt,
        Func<ulong, double?> widthOf
    )
    {
        // Beats go through seconds to frames by flooring, so a part starting mid-frame begins at
        // the frame containing it.
        int FrameOf(double beat) =>
            (int)Math.Floor(secondsAt(beat) / listening.FrameSeconds);

        // Which tracks are opened up rather than raised, and whether a
        // track still has width to give.
        bool isPad(ulong id)
        {
            var r = roles.GetValueOrDefault(id);
            return r is AutoMixRole.Pad;
        }
        // A track whose width is unknown (null) is not widened.
        bool hasRoomToOpen(ulong id) => widthOf(id) is double w && w < PadWidth;

        // Starting at 1 because each big part is compared with the section right before it; the
        // first section has none.
        for (int i = 1; i < sections.Count; i++)
        {
            var before = sections[i - 1];
            var big = sections[i];
            // Only a big part that follows a non-big part is judged, so a chorus followed by
            // another chorus is not compared with itself; both parts must last at least 4 seconds.
            if (
                !IsBig(big.Name)
                || IsBig(before.Name)
                || secondsAt(big.End) - secondsAt(big.Start) < MinSeconds
                || secondsAt(before.End) - secondsAt(before.Start) < MinSeconds
            )
                continue;

            var (db1, w1, _) = Measure(
                listening.Stems,
                FrameOf(before.Start),
                FrameOf(before.End)
            );
            var (db2, w2, drums) = Measure(
                listening.Stems,
                FrameOf(big.Start),
                FrameOf(big.End)
            );
            // Either part silent, or no track playing through the big part, leaves nothing to
            // compare or act on.
            if (!double.IsFinite(db1) || !double.IsFinite(db2) || drums.Count == 0)
                continue;
            var dDb = db2 - db1;
            // Either enough extra loudness or enough extra width counts as a lift already; only a
            // part that falls short on both is flagged.
            if (dDb >= MinLiftDb || (w2 - w1) >= MinWider)
                continue;

            // Pads are widened when they have room rather than raised; the rest are raised.
            var pads = drums.Where(isPad).ToList();
            var rest = drums.Except(pads).ToList();
            // If every playing track is a pad, no volume lift is offered and the section is
            // skipped.
            if (rest.Count == 0)
                continue;
            var open = pads.Where(hasRoomToOpen).ToList();

            string nameOf(ulong id) =>
                listening.Stems.First(s => s.TrackId == id).Name;
            // Only four names are listed; with 7 raised tracks the text ends "and 3 more".
            var names = string.Join(
                ", ",
                rest.Take(4).Select(nameOf)
            ) + (rest.Count > 4 ? T($" and {rest.Count - 4} more") : "");

            // The id is keyed on the big part's start beat, so each section gives at most one lift
            // finding.
            yield return new AutoMixFinding(
                T($"lift:{big.Start:0.###}"),
                AutoMixFindingKind.FailedClimax,
                0.3d,
                T(
                    $"{big.Name} does not lift: {dDb:+0.0;−0.0;0.0} dB against {before.Name}, no wider"
                ),
                "A chorus or a drop is heard as the payoff when it comes in bigger than the part before it: a little louder, a little wider. Here it arrives at the same size.",
                [.. drums],
                [
                    new AutoMixFix(
                        "lift",
                        T($"{names} {LiftDb:0.0} dB up in {big.Name}") + (open.Count > 0
                            ? T($", {open.Count} pad{(open.Count == 1 ? "" : "s")} wider there")
                            : ""),
                        "A volume envelope over that part only, with short ramps; pads keep their level and open up instead. The rest of the song stays as it is. Checked on a new render.",
                        [
                            .. rest.Select(id =>
                                (AutoMixAction)new AutoMixSectionVolume(
                                    id,
                                    big.Start,
                                    big.End,
                                    LiftDb
                                )
                            ),
                            .. open.Select(id =>
                                (AutoMixAction)new AutoMixSectionWidth(
                                    id,
                                    big.Start,
                                    big.End,
                                    PadWidth
                                )
                            ),
                        ]
                    ),
                ]
            );
        }
    }
}
