using System.Globalization;

namespace AlsaFen.Core.Editing;

/// <summary>The loudness of one clip, as seen by <see cref="ClipLevels.Plan"/>.</summary>
public readonly record struct ClipLevelInput(double GainDb, double RmsDb, double PeakDb, double Seconds);

/// <summary>A clip's new gain, and why that gain is what it is.</summary>
public readonly record struct ClipLevelPlan(double GainDb, ClipLevelStatus Status);

/// <summary>
/// The maths of "set these clips to the same RMS", separated out so it can be tested without an engine, a file
/// or a track in sight. Everything works in decibels throughout, so these are all decibels.
/// </summary>
public static class ClipLevels
{
    /// <summary>The RMS window. 100 ms is slow enough to ride over transients and fast enough that a clip's edges belong to it.</summary>
    public const double BlockSeconds = 0.1;

    /// <summary>Windows quieter than this don't count at all: fade silences would otherwise drag a clip's loudness down.</summary>
    public const double SilenceDb = -60;

    /// <summary>Windows more than this far below a clip's average are ignored (EBU R128's relative gate).</summary>
    public const double RelativeGateDb = -20;

    /// <summary>Never boost a clip by more than this. Beyond here it's no longer level-matching, it's noise-making.</summary>
    public const double DefaultMaxGainDb = 12;

    /// <summary>Leave this much headroom under digital full scale: room for the engine's own limiter and for codecs.</summary>
    public const double PeakCeilingDb = -0.3;

    /// <summary>Gains this close are left alone, so re-running the match doesn't nudge everything by 0.01 dB.</summary>
    public const double ToleranceDb = 0.05;

    /// <summary>The report reads like a level meter: "-13.5", "-0.1", "0.0" — no sign on a zero.</summary>
    public static string Format(double db) => db.ToString("0.0", CultureInfo.InvariantCulture).Replace('-', '−');
    /// <summary>
    /// The third format section catches zero, so no signed zero is printed; rounding happens first,
    /// so -0.04 also prints "0.0".
    /// </summary>
    public static string FormatChange(double db) => db.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture).Replace('-', '−');

    /// <summary>
    /// The RMS (dBFS) of a set of window powers, gated the way EBU R128 is gated: windows too quiet to be program
    /// (below <see cref="SilenceDb"/>, and below <see cref="RelativeGateDb"/> under the program's own average) are
    /// left out. Ungated, a vocal's natural pauses and its fade-in and fade-out all pull its "loudness" down, and
    /// two clips that sound identical would be measured a dB apart.
    /// </summary>
    public static (double DbRms, double Seconds) GatedRms(ReadOnlySpan<double> power, ReadOnlySpan<double> seconds)
    {
        double sumPower = 0, sumSeconds = 0;
        // The silence threshold is a power ratio, so dB divides by 10: -60 dB gives 1e-6.
        double silence = Math.Pow(10, SilenceDb / 10);
        for (int i = 0; i < power.Length; i++)
            if (power[i] >= silence) { sumPower += power[i] * seconds[i]; sumSeconds += seconds[i]; }
        // With no window above silence the clip is reported as minus infinity dB over zero
        // seconds, which callers can treat as silent.
        if (sumSeconds <= 0) return (double.NegativeInfinity, 0);

        // Gate 2, relative to what's left over: the average power of the windows that passed, minus 20 dB.
        double relativeThreshold = sumPower / sumSeconds * Math.Pow(10, RelativeGateDb / 10);
        // The second pass starts over from the raw windows, so the relative gate is applied once,
        // not iterated.
        sumPower = 0; sumSeconds = 0;
        for (int i = 0; i < power.Length; i++)
            if (power[i] >= silence && power[i] >= relativeThreshold) { sumPower += power[i] * seconds[i]; sumSeconds += seconds[i]; }

        // sumSeconds is positive here because the relative threshold never exceeds the mean of the
        // windows that passed the first gate, so at least one window passes again.
        return (10 * Math.Log10(sumPower / sumSeconds), sumSeconds);
    }

    /// <summary>
    /// What each clip gets. <paramref name="options"/>' target is where they all try to meet; without one it's the
    /// level the clips can meet, given what each one's headroom allows.
    ///
    /// Every clip is limited to a gain of <c>options.MaxGainDb</c> and to a gain that keeps its peak under
    /// <see cref="PeakCeilingDb"/>, but is never set below its own gain. The clip's <em>set</em> gain is the whole
    /// thing — a fade and the clip's own gain envelope scale around it — so a held-back clip is held back for good,
    /// and the report says so.
    /// </summary>
    public static (double TargetDb, ClipLevelPlan[] Gains) Plan(IReadOnlyList<ClipLevelInput> clips, ClipLevelOptions options)
    {
        // The gain each clip can actually be set to: its own, raised towards the request until a headroom limit bites.
        double[] caps = clips.Select(c => Math.Max(c.GainDb, Math.Min(options.MaxGainDb, PeakCeilingDb - c.PeakDb))).ToArray();

        // An explicit target is used as given; MeetingLevel runs only when options.TargetDb is
        // null.
        double target = options.TargetDb ?? MeetingLevel(clips, caps);
        var gains = new ClipLevelPlan[clips.Count];
        for (int i = 0; i < clips.Count; i++)
        {
            ClipLevelInput c = clips[i];
            double want = target - c.RmsDb;
            // Turning down is capped at 70 dB, so a clip with RMS 10 dB and target -80 dB gets -70
            // dB rather than -90 dB.
            double limit = Math.Max(want, -70); // never turned down by more than this
            double gain = Math.Round(Math.Min(limit, caps[i]), 2);
            // A clip counts as matched if its cap falls short by no more than the tolerance.
            // Otherwise the peak check decides the reason: if the peak would allow more than
            // MaxGainDb, the gain limit held it.
            ClipLevelStatus status = limit <= caps[i] + ToleranceDb ? ClipLevelStatus.Matched
                                   : PeakCeilingDb - c.PeakDb > options.MaxGainDb ? ClipLevelStatus.HeldByGainLimit : ClipLevelStatus.HeldByPeak;

            // Near-equal gains keep the exact old value, so repeated runs leave the clip
            // untouched; a matched clip left this way is reported as already level.
            if (Math.Abs(gain - c.GainDb) < ToleranceDb) { gain = c.GainDb; if (status == ClipLevelStatus.Matched) status = ClipLevelStatus.AlreadyLevel; }
            gains[i] = new ClipLevelPlan(gain, status);
        }
        return (target, gains);
    }

    private static double MeetingLevel(IReadOnlyList<ClipLevelInput> clips, double[] caps)
    {
        // Start from the clips' combined power at their current gains.
        double power = clips.Sum(c => c.Seconds * Dec(c.RmsDb + c.GainDb));
        bool[] held = new bool[clips.Count];

        // Now find where they'd actually land. Each clip has a ceiling (what its peak allows it); the clips that can't
        // reach the level are taken *out* of the average at their ceiling. A held clip is never released.
        double level;
        // Set whenever this pass holds a new clip, which forces the level to be recomputed without
        // it.
        bool held2;
        do
        {
            double p = power;
            double seconds = 0;
            for (int i = 0; i < clips.Count; i++)
                if (held[i]) p -= clips[i].Seconds * Dec(clips[i].RmsDb + caps[i]);
                else seconds += clips[i].Seconds;

            // When every clip is held, or the remaining power is used up, the loudest level any
            // clip can reach is returned instead.
            if (seconds <= 0 || p <= 0) return clips.Select((c, i) => c.RmsDb + caps[i]).Max();
            level = 10 * Math.Log10(p / seconds);

            held2 = false;
            for (int i = 0; i < clips.Count; i++)
                if (!held[i] && clips[i].RmsDb + caps[i] < level) { held[i] = true; held2 = true; }
        }
        while (held2);

        return level;
    }

    internal static double Dec(double db) => Math.Pow(10, db / 10);
}
