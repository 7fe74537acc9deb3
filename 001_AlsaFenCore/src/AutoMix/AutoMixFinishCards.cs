using System.Globalization;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Cards for what the loudness analysis is blind to: rumble and hum under
/// the music, and what only fails inside the exported file and nowhere on
/// the screen: silence before the song starts, and a tail the export
/// window cuts off.
/// </summary>
public static class AutoMixFinishCards
{
    /// <summary>
    /// Formats with the invariant culture, so a decimal comma never shows up in card text and 0.5
    /// always reads "0.5".
    /// </summary>
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>The export tail of a project that has no setting of its own.</summary>
    public const double DefaultExportTail = 1.0;
    /// <summary>The export tail must beat the longest tail by this much.</summary>
    public const double TailMargin = 0.5;
    /// <summary>Where a tail stops mattering: reverb longer than this is the same sound.</summary>
    public const double MaxTail = 20.0;
    /// <summary>Silence in front of the first clip this long is a card.</summary>
    public const double SilentStartBars = 2.0;

    public const string RumbleCutName = "Auto Mix Rumble Cut";
    /// <summary>From this share of a stem's energy under 25 Hz on, the rumble is a card.</summary>
    public const double RumbleShare = 0.03;
    /// <summary>A bass line lives below 100 Hz by design, so the share is judged against a higher bar.</summary>
    public const double LowRoleRumbleShare = 0.08;
    /// <summary>A DC offset this large is its own card even without audible rumble.</summary>
    public const double DcLimit = 0.01;
    /// <summary>The HPF cutoff: low enough to touch nothing a listener hears.</summary>
    public const double RumbleCutHz = 28.0;

    public const string HumNotchName = "Auto Mix Hum Notch";
    /// <summary>How many decibels the tone must stand above the stem's own neighbours.</summary>
    public const double HumOverDb = 10.0;

    /// <summary>The delay's note values in beats, in the order of its division parameter.</summary>
    private static readonly double[] DivisionBeats =
        [ 0.25, 1.0/3, 0.5, 0.75, 2.0/3, 1, 1.5, 2, 3, 4, 8 ];

    /// <summary>
    /// How long after its own input a device keeps ringing. Reverb until
    /// its decay is silent; a feedback delay until -60 dB of the last
    /// repeat; anything else stops with its input. Bypassed devices pass
    /// through, and a delay synced to the tempo is measured in beats.
    /// </summary>
    public static double TailOf(DeviceModel device, double tempo)
    {
        if (device.Bypass) return 0;
        switch (device.Type)
        {
            case "reverb":
                // With no decay set, the reverb counts as 2 s. Any value is held to 0.1..20 s, so
                // an extreme setting cannot push the ending card past MaxTail.
                return Math.Clamp(device.Param("decay") ?? 2.0, 0.1, MaxTail);
            case "delay":
            {
                // In sync mode the echo is the note value times seconds per beat. At 120 BPM the
                // default division 5 gives one beat, 1 × 60 / 120 = 0.5 s. Out-of-range divisions
                // and tempos are clamped, so a bad value never indexes past the table or divides
                // by zero.
                double echo = device.Param("sync") >= 0.5
                    ? DivisionBeats[Math.Clamp(
                          (int)Math.Round(device.Param("division") ?? 5.0), 0, DivisionBeats.Length - 1)]
                      * 60.0 / Math.Clamp(tempo, 20, 999)
                    : (device.Param("time") ?? 250.0) / 1000.0;
                // Feedback is capped at 0.95 because the repeat count below grows without bound as
                // feedback nears 1.
                double feedback = Math.Clamp(device.Param("feedback") ?? 0.35, 0, 0.95);
                // The number of repeats to reach -60 dB is ln(0.001) / ln(feedback). At 0.35
                // feedback that is about 6.6 repeats, so a 0.5 s echo rings about 3.3 s. Feedback
                // at or below 0.01 would make the log ratio tiny or undefined, so that case counts
                // a single echo.
                return Math.Min(MaxTail,
                    feedback <= DcLimit ? echo : echo * Math.Log(0.001) / Math.Log(feedback));
            }
            default:
                return 0;
        }
    }

    /// <summary>The longest tail anywhere in the project and where it lives, for the card's wording.</summary>
    public static (double Seconds, string Track, string Device) LongestTail(Project project)
    {
        // Starts at zero, so a project where nothing rings returns (0, "", ""). The strict > keeps
        // the first device found when two tails tie.
        var best = (Seconds: 0.0, Track: "", Device: "");
        // Muted tracks are skipped because their tails never reach the export. Master devices are
        // always counted.
        foreach (var t in project.Tracks.Where(t => !t.Mute))
            foreach (var d in t.Devices)
            {
                var tail = TailOf(d, project.Tempo);
                if (tail > best.Seconds) best = (tail, t.Name, d.Name ?? d.Type);
            }
        foreach (var d in project.Master.Devices)
        {
            var tail = TailOf(d, project.Tempo);
            if (tail > best.Seconds) best = (tail, "Master", d.Name ?? d.Type);
        }
        return best;
    }

    /// <summary>
    /// The export window cuts off what rings. The fix moves the window
    /// out: the mix is not touched, and an export made now ends after
    /// the tail.
    /// </summary>
    public static AutoMixFinding? Ending(Project project)
    {
        // A project with no clips has no last clip to measure the export window from, so it gets
        // no card.
        if (!project.Tracks.Any(t => t.Clips.Count > 0)) return null;
        var (longest, track, device) = LongestTail(project);
        var now = project.ExportTail ?? DefaultExportTail;
        // The half-second margin means a tail only a little longer than the current window does
        // not raise a card.
        if (longest <= now + TailMargin) return null;
        // Rounds up to the next half second and caps the result at 60 s. A 3.3 s tail becomes 3.5
        // s.
        var want = Math.Min(60.0, Math.Ceiling(longest * 2) / 2);

        return new AutoMixFinding(
            "ending",
            AutoMixFindingKind.Edit,
            Severity: 0.25,
            Title: T($"The end cuts the tails: {device} on {track} rings {longest:0.0} s, ") +
                      T($"an export adds {now:0.#} s after the last clip"),
            Why: "When the last sound stops, its reverb and echoes keep going; " +
                      "an export that stops sooner ends on a cut instead of a decay.",
            Tracks: [],
            Fixes:
            [
                new(Id: "tail",
                    Label: T($"Export {want:0.#} s past the last clip"),
                    Why: "The project keeps the tail, and the export window starts with it; " +
                            "the song itself does not change.",
                    Actions: [ new AutoMixSetExportTail(want) ])
            ],
            Band: -1);
    }

    /// <summary>
    /// Two bars of nothing in front of the first sound. Inside the
    /// program that is a pause nobody hears; in the exported file it is
    /// where the listener decides whether to stay.
    /// </summary>
    public static AutoMixFinding? SilentStart(Project project)
    {
        // With no enabled clip on an unmuted track, the result is -1, which falls below the
        // threshold, so no card is made.
        var firstAudible = project.Tracks
            .Where(t => !t.Mute)
            .SelectMany(t => t.Clips)
            .Where(c => c.Enabled)
            .Select(c => c.Start)
            .DefaultIfEmpty(-1)
            .Min();
        // A bar is measured in beats, as clip starts are. It is never less than 1 beat, so a zero
        // time signature still gives a positive bar. In 4/4 the card starts at 8 beats.
        double bar = Math.Max(1, project.TimeSignature.BeatsPerBar);
        if (firstAudible < bar * SilentStartBars) return null;

        return new AutoMixFinding(
            "silentstart",
            AutoMixFindingKind.Edit,
            Severity: 0.15,
            Title: T($"{firstAudible / bar:0.#} bars of silence before the first sound"),
            Why: "An export starts at the song's start: a listener waits through the " +
                      "silence. Move the song to the start, or export from the first bar " +
                      "that plays.",
            Tracks: [],
            Fixes: [],
            Band: -1);
    }

    /// <summary>
    /// Energy under 25 Hz, or a DC offset. The listener hears it only as
    /// level: it uses headroom, and it makes a compressor or the limiter
    /// react to a signal nobody listens to. The cut is a high-pass at the
    /// front of the stem's chain, which leaves every frequency a listener
    /// can hear untouched.
    /// </summary>
    public static IEnumerable<AutoMixFinding> Rumble(
        IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Func<ulong, bool> cut)
    {
        // The cut callback skips stems that already carry the fix, so the same card is not raised
        // twice.
        foreach (var s in stems.Where(s => !s.Features.IsSilent && !cut(s.TrackId)))
        {
            // A track with no role, or with the Bass role, is judged against the higher 8 % bar,
            // since it may carry real lows.
            var sub = roles.GetValueOrDefault(s.TrackId) is 0 or AutoMixRole.Bass;
            double share = s.Audio.SubShare;
            double dc = Math.Abs(s.Audio.DcOffset);
            var why = share >= (sub ? LowRoleRumbleShare : RumbleShare);
            // A stem gets a card for either rumble or DC offset alone. It needs neither to be
            // skipped.
            if (!why && dc < DcLimit) continue;

            // The dB figure is taken only when dc ≥ DcLimit, so Log10 never sees zero. For
            // example, 0.01 gives -40 dBFS.
            var reason = why && dc >= DcLimit
                ? T($"{share * 100:0} % of its power under 25 Hz and a DC offset ({20 * Math.Log10(dc):0} dBFS)")
                : why
                    ? T($"{share * 100:0} % of its power under 25 Hz")
                    : T($"a DC offset ({20 * Math.Log10(dc):0} dBFS)");
            var band = new Dictionary<string, double>();
            // All eight bands are written as off first, so the added EQ runs only the one band set
            // below.
            for (int b = 1; b <= 8; b++) band[$"b{b}_on"] = 0;
            band["b1_on"] = 1;
            band["b1_type"] = 1;              // high-pass
            band["b1_freq"] = RumbleCutHz;
            band["b1_q"] = 0.71;              // 12 dB/oct
            yield return new AutoMixFinding(
                $"rumble:{s.TrackId}",
                AutoMixFindingKind.Tone,
                Severity: Math.Min(0.45, 0.2 + share * 3 + dc * HumOverDb),
                Title: T($"{s.Name} rumbles: {reason}"),
                Why: "Below 25 Hz nothing is heard, but it is still level: it takes headroom " +
                          "from the mix and makes compressors and the limiter work on nothing.",
                Tracks: [s.TrackId],
                Fixes:
                [
                    new(Id: "cut",
                        Label: T($"A 12 dB high-pass at {RumbleCutHz:0} Hz at the start of {s.Name}"),
                        Why: "Everything a listener hears stays; the rumble and the offset go " +
                                "before any effect reacts to them. Checked on a new render.",
                        Actions: [
                            new AutoMixAddDevice(s.TrackId, "eq8", RumbleCutName, band) { AtStart = true }
                        ])
                ],
                Band: -1);
        }
    }

    /// <summary>
    /// A steady tone at the mains frequency and its harmonics. Music
    /// has no energy sitting on 100/150/200 Hz across a whole stem; a
    /// ground loop, a cable or a pickup does, and under the lows of the
    /// track it is mud that no EQ of the instrument would be asked for.
    /// </summary>
    public static IEnumerable<AutoMixFinding> Hum(
        IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Func<ulong, bool> notched)
    {
        // Kick, Bass and unassigned tracks are left out because their own lows could read as hum.
        // Notched stems are also skipped.
        foreach (var s in stems.Where(s => s is
            { Features.IsSilent: false } && !notched(s.TrackId) && s.Audio.HumDb >= HumOverDb &&
            s.Audio.HumHz > 0 &&
            roles.GetValueOrDefault(s.TrackId) is not (0 or AutoMixRole.Kick or AutoMixRole.Bass)))
        {
            double f0 = s.Audio.HumHz;
            var band = new Dictionary<string, double>();
            for (int b = 1; b <= 8; b++) band[$"b{b}_on"] = 0;
            // Fundamental and two harmonics, each a narrow notch: a ground
            // loop is a nearly steady tone, so the notch is narrow enough
            // that the song's own lows stay put.
            for (int b = 1; b <= 3; b++)
            {
                band[$"b{b}_on"] = 1;
                band[$"b{b}_type"] = 4;                 // notch
                // With a 50 Hz hum the three notches sit at 50, 100 and 150 Hz.
                band[$"b{b}_freq"] = f0 * b;
                band[$"b{b}_q"] = 8.0;
            }
            yield return new AutoMixFinding(
                $"hum:{s.TrackId}",
                AutoMixFindingKind.Tone,
                Severity: Math.Min(0.5, 0.25 + (s.Audio.HumDb - HumOverDb) / 40),
                Title: T($"{s.Name} hums at {f0:0} Hz ({s.Audio.HumDb:0} dB over the sound beside it)"),
                Why: "A steady tone at the mains frequency and its harmonics — a ground loop, " +
                          "a cable, a pickup: under the music it muddies the lows, in the quiet " +
                          "parts it is heard.",
                Tracks: [s.TrackId],
                Fixes:
                [
                    new(Id: "notch",
                        Label: T($"Narrow notches at {f0:0}, {f0 * 2:0} and {f0 * 3:0} Hz at the start of {s.Name}"),
                        Why: "Only those three thin slices go; the instrument's own lows stay. " +
                                "Checked on a new render.",
                        Actions: [
                            new AutoMixAddDevice(s.TrackId, "eq8", HumNotchName, band) { AtStart = true }
                        ])
                ],
                Band: -1);
        }
    }
}
