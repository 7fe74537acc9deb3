using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlsaFen.Core.AutoMix;

/// <summary>Three polish cards. A voice sitting alone and mono in the middle of a wide mix is a thin
/// line, and the fix is a little doubling under it. A part left muted or a solo left on is named, with
/// the fix that turns it back. And a fader ride with sudden jumps between its own points is heard as
/// clicks, so those points are turned into short ramps.</summary>
public static class AutoMixPolishCards
{
    /// <summary>The name of the doubler device the thin-vocal fix adds.</summary>
    public const string DoublerName = "Auto Mix Doubler";

    /// <summary>A vocal at or above this correlation is taken for a mono line.</summary>
    public const double MonoVoice = 0.97;
    /// <summary>A mix at or below this correlation is taken for a wide one.</summary>
    public const double WideMix = 0.8;

    /// <summary>A step between two automation points of at least this size, closer together than
    /// this many beats, is a click.</summary>
    public const double JumpDb = 6, JumpBeats = 0.125;

    /// <summary>
    /// Formats with the invariant culture so decimals in the card text always use a point, whatever
    /// the user's locale.
    /// </summary>
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>The thin-vocal card: the loudest non-silent vocal of a wide mix that is mono and has not
    /// already been widened gets a light doubler under it, so it has two sides and keeps its middle.</summary>
    public static AutoMixFinding? ThinVocal(
        IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        double mixCorrelation,
        Func<ulong, bool> widened)
    {
        // A NaN correlation fails every comparison, so it is turned away explicitly; above WideMix
        // the mix is too narrow for a mono voice to stand out.
        if (!double.IsFinite(mixCorrelation) || mixCorrelation > WideMix) return null;
        // Only the loudest non-silent vocal is judged; a track with no role entry gets the enum's
        // default, which is taken as not a vocal.
        AutoMixStem? vocal = stems.Where(s => roles.GetValueOrDefault(s.TrackId) == AutoMixRole.Vocal
            && !s.Features.IsSilent).MaxBy(s => s.LevelLufs);
        // A vocal already widened is skipped so the doubler is never stacked on a second pass.
        if (vocal is null || widened(vocal.TrackId) || vocal.Audio.Correlation < MonoVoice) return null;
        return new AutoMixFinding(
            $"thinvocal:{vocal.TrackId}", AutoMixFindingKind.Image, 0.2,
            T($"{vocal.Name} is a thin line in a wide mix (its correlation {vocal.Audio.Correlation:0.00}, the mix's {mixCorrelation:0.00})"),
            "A voice exactly in the middle and exactly mono, among parts that spread wide, sounds small and "
            + "pasted on; a little doubling gives it body while it stays in front.",
            [vocal.TrackId],
            [new AutoMixFix(
                "double",
                T($"A light doubler on {vocal.Name} (two voices, 25 % mixed in, low end left alone)"),
                "Two slightly delayed, slightly detuned copies spread a little to the sides under the voice; "
                + "its centre and its words stay. Checked on a new render.",
                [new AutoMixAddDevice(
                    vocal.TrackId, "doubler", DoublerName,
                    new Dictionary<string, double>
                    {
                        ["voices"] = 1, ["delay"] = 18, ["detune"] = 8, ["width"] = 0.6,
                        ["low_cut"] = 200, ["mix"] = 0.25,
                    })])]);
    }

    /// <summary>The mute/solo card: every muted track holding clips is listed (an empty muted track is
    /// nothing to say) and every solo is named.</summary>
    public static AutoMixFinding? MuteSolo(AlsaFen.Core.Model.Project project)
    {
        // Return and group tracks hold no clips of their own, so a mute on them is not reported,
        // and an empty muted track changes nothing heard.
        var muted = project.Tracks.Where(t => t.Mute && !t.IsReturn && !t.IsGroup && t.Clips.Count > 0).ToList();
        var soloed = project.Tracks.Where(t => t.Solo).ToList();
        if (muted.Count == 0 && soloed.Count == 0) return null;

        // The text names at most four tracks of each list; the fix still covers all of them.
        var parts = new List<string>();
        if (muted.Count > 0)
            parts.Add(T($"{muted.Count} track{(muted.Count == 1 ? "" : "s")} with clips muted ")
                + T($"({string.Join(", ", muted.Take(4).Select(t => t.Name))})"));
        if (soloed.Count > 0)
            parts.Add(T($"solo on {string.Join(", ", soloed.Take(4).Select(t => t.Name))}"));
        // A track both muted and soloed appears once among the affected ids, through Distinct.
        return new AutoMixFinding(
            "mutesolo", AutoMixFindingKind.Safety, 0.3,
            T($"Left that way? {string.Join("; ", parts)}"),
            "A part muted or a solo left on is left out of the analysis and of the bounce without a word; "
            + "if it was only for listening, turn it back.",
            muted.Concat(soloed).Select(t => t.Id).Distinct().ToArray(),
            [new AutoMixFix(
                "restore",
                T($"{(muted.Count > 0 ? "Unmute them" : "")}{(muted.Count > 0 && soloed.Count > 0 ? " and " : "")}")
                    + T($"{(soloed.Count > 0 ? "turn the solos off" : "")}"),
                "Only mute and solo change; then a new render hears every part.",
                muted.Select(t => (AutoMixAction)new AutoMixSetMuteSolo(t.Id, Mute: false, null))
                    .Concat(soloed.Select(t => (AutoMixAction)new AutoMixSetMuteSolo(
                        t.Id, null, Solo: false))).ToArray())]);
    }

    /// <summary>Every point that jumps <c>JumpDb</c> or more from the one before it, with under
    /// <c>JumpBeats</c> between them, is pulled to <c>JumpBeats</c> after the previous point — or to the
    /// middle between its neighbours when the next point is close — so the level still arrives at its
    /// target, now as a ramp. Null when nothing moved.</summary>
    public static IReadOnlyList<AlsaFen.Core.Model.AutomationPoint>? Smoothed(
        IReadOnlyList<AlsaFen.Core.Model.AutomationPoint> points, out int jumps)
    {
        // Works on a copy, so the caller's points stay as they were when nothing or something
        // moves.
        var pts = points.ToList();
        jumps = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            var prev = pts[i - 1];
            var cur = pts[i];
            // Only points closer than JumpBeats to the one before and at least JumpDb away from it
            // count; values are taken as dB.
            if (cur.Beat - prev.Beat >= JumpBeats || Math.Abs(cur.Value - prev.Value) < JumpDb) continue;
            // The midpoint of prev and next keeps the moved point before its successor, so beats
            // stay in order; the last point has no successor and is unbounded.
            double room = i + 1 < pts.Count ? (prev.Beat + pts[i + 1].Beat) / 2 : double.PositiveInfinity;
            // E.g. prev at beat 4.0, cur at 4.05, next at 4.1: JumpBeats gives 4.125 but the
            // midpoint 4.05 wins, which is not later than cur, so it is left.
            double at = Math.Min(prev.Beat + JumpBeats, room);
            // A point is only ever moved later; the tolerance keeps rounding noise from counting
            // as a move.
            if (at <= cur.Beat + 1e-9) continue;
            // The comparison on the next pass uses this moved point as its prev, so a chain of
            // jumps is spread out in turn.
            pts[i] = cur with { Beat = Math.Round(at, 6) };
            jumps++;
        }
        // Null rather than an unchanged list lets the caller skip tracks with nothing to smooth.
        return jumps > 0 ? pts : null;
    }

    /// <summary>A card for every heard track whose enabled
    /// <see cref="AlsaFen.Core.Model.AutomationTarget.Volume"/> lane has jumps to smooth.</summary>
    public static IEnumerable<AutoMixFinding> RideJumps(
        AlsaFen.Core.Model.Project project, IReadOnlyCollection<ulong> heard)
    {
        foreach (var track in project.Tracks.Where(t => heard.Contains(t.Id)))
        {
            var lane = track.FindLane(AlsaFen.Core.Model.AutomationTarget.Volume);
            // A missing or disabled lane is skipped; a disabled one shapes nothing heard.
            if (lane is not { Enabled: true }) continue;
            var pts = Smoothed(lane.Points, out int jumps);
            if (pts is null) continue;
            // Severity grows by 0.02 per jump from 0.2, capped at 0.4 from ten jumps on.
            yield return new AutoMixFinding(
                $"ridejumps:{track.Id}", AutoMixFindingKind.Edit, Math.Min(0.4, 0.2 + jumps / 50.0),
                T($"{track.Name}'s volume ride jumps {jumps} time{(jumps == 1 ? "" : "s")} ")
                    + "(6 dB or more within a 32nd note)",
                "A fader step that sudden is heard as a click or a cut, not as a ride.",
                [track.Id],
                [new AutoMixFix(
                    "smooth",
                    T($"Turn the {jumps} jump{(jumps == 1 ? "" : "s")} into 32nd-note ramps"),
                    "Only those points move a little later; every level of the ride stays.",
                    [new AutoMixSetAutomation(track.Id, AlsaFen.Core.Model.AutomationTarget.Volume, pts)])]);
        }
    }
}
