namespace AlsaFen.Core.AutoMix;

using System.Globalization;

using AlsaFen.Core.Model;

/// <summary>
/// Findings about the routing of the mix rather than its levels: a return that is fed but
/// never heard, the master's fader moved after its own limiter, and a return turned up to
/// make up for sends turned down. Each comes with a fix.
/// </summary>
public static class AutoMixRoutingCards
{
    /// <summary>
    /// Fader moves smaller than this, in dB, count as 0 dB and are not reported.
    /// </summary>
    public const double MasterFaderTolerance = 0.1;

    /// <summary>A return fader at or above this is turned up far.</summary>
    public const double HighReturnDb = 6;

    /// <summary>Sends at or below this are turned down far.</summary>
    public const double LowSendDb = -20;

    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>The tracks sending to a return, with the level of each send (already in dB).</summary>
    private static List<(TrackModel Track, double Db)> Senders(Project project, ulong ret) =>
        project.Tracks.Where(t => !t.Mute && !t.IsReturn && t.Sends.TryGetValue(ret, out var db) && db > -70)
            .Select(t => (t, t.Sends[ret])).ToList();

    /// <summary>Muted, or going nowhere, and somebody is sending into it.</summary>
    public static IEnumerable<AutoMixFinding> UnheardReturns(Project project)
    {
        // ulong.MaxValue as Output stands for a track routed nowhere.
        foreach (var ret in project.Tracks.Where(t => t.IsReturn && (t.Mute || t.Output == ulong.MaxValue)))
        {
            var senders = Senders(project, ret.Id);
            if (senders.Count == 0)
                continue;
            // Both reasons can hold at once, and then both get an action below.
            var why = ret.Mute && ret.Output == ulong.MaxValue ? "muted and goes nowhere" : ret.Mute ? "muted" : "goes nowhere";
            var actions = new List<AutoMixAction>();
            if (ret.Mute)
                actions.Add(new AutoMixSetMuteSolo(ret.Id, false, null));
            // Output 0 is the Master, matching the fix text "sent to the Master".
            if (ret.Output == ulong.MaxValue)
                actions.Add(new AutoMixSetOutput(ret.Id, 0));
            var names = string.Join(", ", senders.Take(3).Select(s => s.Track.Name))
                        + (senders.Count > 3 ? T($" and {senders.Count - 3} more") : "");
            yield return new AutoMixFinding(
                $"unheard:{ret.Id}",
                AutoMixFindingKind.Taste, 0.3,
                T($"{names} send{(senders.Count == 1 ? "s" : "")} into {ret.Name}, which is {why}"),
                "The sends feed an effect that never reaches the mix: you hear the tracks dry while the project looks " +
                "as if they had their space, and the return still costs processing.",
                new[] { ret.Id }.Concat(senders.Select(s => s.Track.Id)).ToList(),
                new[]
                {
                    new AutoMixFix("hear", T($"Hear {ret.Name}"),
                        ret.Output == ulong.MaxValue ? "Unmuted where needed and sent to the Master." : "Unmuted; its sends and effect stay as they are.", actions),
                    new AutoMixFix("remove", T($"Take the sends away"),
                        "The return stays as it is; nothing sends to it any more.", senders.Select(s => (AutoMixAction)new AutoMixRemoveSend(s.Track.Id, ret.Id)).ToList()),
                });
        }
    }

    /// <summary>The master's fader moved away from 0 dB after a limiter or maximizer on the master.</summary>
    public static AutoMixFinding? MasterFader(MasterModel master)
    {
        var db = master.VolumeDb;
        // At -70 dB or below the fader is treated as off, and moving the limiter would make no
        // sense.
        if (Math.Abs(db) < MasterFaderTolerance || db <= -70)
            return null;
        // The last active limiter or maximizer is taken, since it is the one that sets the final
        // peaks.
        var limiter = master.Devices.LastOrDefault(d => !d.Bypass && d.Type is "limiter" or "maximizer");
        if (limiter is null)
            return null;
        // Turned down by 3 dB, a -0.3 ceiling becomes -3.3, clamped to -24 for a limiter or -12
        // for a maximizer. When the parameter is unset the default is -0.3 or -1.
        var moved = db < 0
            // turned down: the fader goes up to 0 dB and the ceiling comes down by as much
            ? new AutoMixSetDeviceParam(0, limiter.Id, "ceiling",
                Math.Round(Math.Clamp((limiter.Param("ceiling") ?? (limiter.Type == "limiter" ? -0.3 : -1)) + db, limiter.Type == "limiter" ? -24 : -12, 0), 1))
            // turned up: the loudness goes into the limiter's gain, or the maximizer's threshold comes down
            : limiter.Type == "limiter"
                ? new AutoMixSetDeviceParam(0, limiter.Id, "gain", Math.Round(Math.Clamp((limiter.Param("gain") ?? 0) + db, 0, 24), 1))
                : new AutoMixSetDeviceParam(0, limiter.Id, "threshold",
                    Math.Round(Math.Clamp((limiter.Param("threshold") ?? -6) - db, -40, 0), 1));
        // A raised fader pushes peaks past the ceiling, so it weighs more than a lowered one,
        // which only gives loudness away.
        return new AutoMixFinding("masterfader", AutoMixFindingKind.Headroom, db > 0 ? 0.4 : 0.2,
            T($"The Master's fader is at {db:+0.0;−0.0} dB after {limiter.Name ?? "the limiter"}: {(db > 0 ? "the ceiling is raised, peaks go over it" : "the ceiling is lowered, loudness is given away")}"),
            "The fader comes after the Master's effects: the limiter holds the peaks to its ceiling, then the fader moves them again. " +
            "Loudness belongs in the limiter's input, the fader at 0 dB.",
            Array.Empty<ulong>(),
            new[]
            {
                new AutoMixFix("zero", db > 0 ? T($"Fader to 0 dB, {db:0.0} dB more into {limiter.Name ?? "the limiter"}") : T($"Fader to 0 dB, {limiter.Name ?? "the limiter"}'s ceiling {-db:0.0} dB lower"),
                    "The mix stays about as loud; the ceiling is the limiter's again.",
                    new AutoMixAction[] { new AutoMixSetFader(0, 0), moved }),
            });
    }

    /// <summary>A return turned up while every send into it is turned down.</summary>
    public static IEnumerable<AutoMixFinding> ReturnStaging(Project project)
    {
        foreach (var ret in project.Tracks.Where(t => t.IsReturn && !t.Mute && t.VolumeDb >= HighReturnDb))
        {
            var senders = Senders(project, ret.Id);
            // The finding only holds when every send is at or below LowSendDb; a single louder
            // send skips the return.
            if (senders.Count == 0 || senders.Any(s => s.Db > LowSendDb))
                continue;
            // The lift is no more than the fader's own level and no more than the loudest send's
            // distance from 0 dB. For example, with the fader at +8 and sends at -22 and -25, the
            // lift is 8: the sends rise to -14 and -17 and the fader drops to 0.
            var lift = Math.Min(ret.VolumeDb, -senders.Max(s => s.Db));
            // A lift under 1 dB would be a change too small to offer.
            if (lift < 1)
                continue;
            yield return new AutoMixFinding(
                $"returnstage:{ret.Id}",
                AutoMixFindingKind.Taste, 0.15,
                T($"{ret.Name}'s fader is up {ret.VolumeDb:0} dB while every send into it is {LowSendDb:0} dB or lower"),
                "The sends are turned down and the return turned up to make up for it: the effect works on a weak signal, " +
                "and the fader has little room left.",
                new[] { ret.Id }.Concat(senders.Select(s => s.Track.Id)).ToList(),
                new[]
                {
                    new AutoMixFix("stage", T($"Sends {lift:0} dB up, {ret.Name}'s fader {lift:0} dB down"),
                        "The same amount of effect in the mix, with the fader near 0 dB.",
                        senders.Select(s => (AutoMixAction)new AutoMixSetSend(s.Track.Id, ret.Id, Math.Round(s.Db + lift, 1)))
                            .Append(new AutoMixSetFader(ret.Id, Math.Round(ret.VolumeDb - lift, 1))).ToList()),
                });
        }
    }
}
