using System.Globalization;
using static System.FormattableString;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Which stems reach their effects the wrong way round.
///
/// A stem that peaks above ‑1 dBFS reaches its compressor already over
/// its own ceiling: it squashes and distorts before it has done the
/// work it was set up for, and what comes out sounds worse than what
/// went in. One that never rises above ‑30 peaks is the other way: its
/// gate, its expander and every threshold in its chain wait for
/// sources that hardly happen. Either way the fix sits at the start of
/// the chain - a Utility.
///
/// An input trim is a fader and a utility moving together: what the
/// utility adds, the fader takes back, so the mix does not sound
/// different for it - only each stem's own inputs do, which is
/// exactly what its chain was set up against.
/// </summary>
public static class AutoMixInputs
{
    /// <summary>
    /// Each utility says what it is carrying, so another pass - and the
    /// player - can tell its correction from anything else that sat on
    /// the chain.
    /// </summary>
    public const string DeviceName = "Auto Mix Input Trim";

    /// <summary>Above this peak the effects are squashing.</summary>
    public const double HotDb = -1d;

    /// <summary>
    /// Below this peak they are waiting: a gate or an expander whose
    /// threshold this stem hardly ever crosses does almost nothing.
    /// </summary>
    public const double QuietDb = -30d;

    /// <summary>Where a hot stem's peaks are brought.</summary>
    public const double HotAimDb = -6d;

    /// <summary>Where a quiet stem's peaks are brought.</summary>
    public const double QuietAimDb = -12d;

    /// <summary>Invariant digits: this text goes into the plan the agent reads.</summary>
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <param name="peaks">
    /// Each stem's own highest point, in dBFS, by track.
    /// </param>
    /// <param name="trimmed">Stems that already carry a trim.</param>
    public static IEnumerable<AutoMixFinding> Find(
        IReadOnlyDictionary<ulong, double>? peaks,
        IReadOnlyList<AutoMixStem> stems,
        Func<ulong, bool> trimmed
    )
    {
        // No peaks means nothing was measured, so the sequence is empty rather than failing.
        if (peaks == null)
            yield break;
        foreach (var (id, peak) in peaks)
        {
            // A peak of negative infinity (a silent stem) or NaN gives no trim, and a stem already
            // trimmed is left alone so a second pass does not stack another Utility on the first.
            if (!double.IsFinite(peak) || trimmed(id))
                continue;
            // Peaks can name tracks with no stem in the list; those are skipped, and only the
            // first stem with a matching id is used.
            var stem = stems.FirstOrDefault(s => s.TrackId == id);
            if (stem == null)
                continue;

            // Exactly -1 dBFS counts as hot, while exactly -30 still counts as quiet: the hot test
            // is inclusive and the quiet band ends at -30 inclusive.
            var hot = peak >= HotDb;
            if (!hot && peak > QuietDb)
                continue;
            var aim = hot ? HotAimDb : QuietAimDb;
            // The trim is the distance to the aim, rounded to a tenth: a peak of -0.4 gives -6 -
            // (-0.4) = -5.6 dB, a peak of -34.2 gives +22.2 dB.
            var trim = Math.Round(aim - peak, 1);

            // The id carries the track, so each stem yields at most one input finding.
            yield return new AutoMixFinding(
                $"input:{id}",
                AutoMixFindingKind.Headroom,
                hot ? 0.4 : 0.3,
                T($"{stem.Name} goes into its effects {(hot ? "too hot" : "too quiet")} (peaks {peak:0.0} dBFS)"),
                hot
                    ? "Its compressors and saturation get a much louder signal than they were set for: they squash and distort more than meant."
                    : "Its compressors' and gates' thresholds are hardly reached: they do little of what they were set to do.",
                [id],
                [
                    new AutoMixFix(
                        "trim",
                        T($"Trim {stem.Name}'s input {trim:+0.0;−0.0} dB, the fader {-trim:+0.0;−0.0} dB"),
                        T($"A Utility at the start of its chain brings its peaks to {(hot ? -6d : QuietAimDb):0} dBFS; the fader moves the other way, so the track keeps its level."),
                        [new AutoMixInputTrim(id, trim)]
                    ),
                ]
            );
        }
    }
}
