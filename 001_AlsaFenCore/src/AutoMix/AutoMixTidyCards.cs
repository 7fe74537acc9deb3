namespace AlsaFen.Core.AutoMix;

using System.Globalization;
using AlsaFen.Core.Model;

/// <summary>
/// The whole-project tidy: a return nothing sends to, a send at -inf, and Auto Mix devices
/// the user has already switched off, all of which make the mixer and project look less
/// considered while sounding like nothing. One finding carrying all of it, behind a
/// confirmation with the list spelled out; one fix, one undo step.
/// </summary>
public static class AutoMixTidyCards
{
    static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    public static AutoMixFinding Tidy(Project project)
    {
        // A return counts as used when any track sends to it, holds clips, or routes its output
        // into it; all three must be absent before it is offered for removal.
        var sendsTo = project.Tracks.SelectMany(t => t.Sends.Keys).ToHashSet();
        var emptyReturns = project.Tracks.Where(t => t.IsReturn && t.Clips.Count == 0
            && !sendsTo.Contains(t.Id) && !project.Tracks.Any(o => o.Output == t.Id)).ToList();
        // A send at or below -69.99 counts as silent, but only when no automation lane drives it,
        // since automation could bring it back up.
        var silent = project.Tracks.SelectMany(t => t.Sends
            .Where(kv => kv.Value <= -69.99 && t.FindLane(AutomationTarget.Send(kv.Key)) is null)
            .Select(kv => (t, dest: kv.Key))).ToList();
        // Bypassed devices on the Master are tagged with track id 0 so the removal action can tell
        // them from devices on ordinary tracks.
        var bypassed = project.Tracks.SelectMany(t => t.Devices.Where(d => d.Bypass && (d.Name ?? "").StartsWith(
            "Auto Mix", StringComparison.Ordinal)).Select(d => (t: t.Id, d)))
            .Concat(project.Master.Devices.Where(d => d.Bypass && (d.Name ?? "").StartsWith(
                "Auto Mix", StringComparison.Ordinal)).Select(d => (t: 0UL, d))).ToList();
        // Returns null, not an empty finding, when there is nothing to tidy.
        if (emptyReturns.Count == 0 && silent.Count == 0 && bypassed.Count == 0) return null;
        var parts = new List<string>();
        // The message names at most three returns; the count still covers all of them.
        if (emptyReturns.Count > 0) parts.Add(T($"{emptyReturns.Count} unused return{(emptyReturns.Count == 1 ? "" : "s")} ({string.Join(", ", emptyReturns.Take(3).Select(t => t.Name))})"));
        if (silent.Count > 0) parts.Add(T($"{silent.Count} send{(silent.Count == 1 ? "" : "s")} at −inf"));
        if (bypassed.Count > 0) parts.Add(T($"{bypassed.Count} Auto Mix device{(bypassed.Count == 1 ? "" : "s")} left bypassed"));
        // Sends and devices are removed before their tracks, so no removal points at a track that
        // is already gone; all of it sits in one fix, which gives one Undo step.
        return new AutoMixFinding("tidy", AutoMixFindingKind.Tidy, 0.1,
            T($"Leftovers: {string.Join("; ", parts)}"),
            "Nothing you hear comes from them, but they clutter the mixer and cost processing; a tidy project is easier to come back to.",
            emptyReturns.Select(t => t.Id).ToList(),
            [new AutoMixFix("tidy", "Remove them",
                "Only what plays no part goes: returns with nothing in them, silent sends, switched-off Auto Mix devices. One Undo step.",
                [.. silent.Select(x => (AutoMixAction)new AutoMixRemoveSend(x.t.Id, x.dest)),
                 .. bypassed.Select(x => (AutoMixAction)new AutoMixRemoveDevice(x.t, x.d.Id)),
                 .. emptyReturns.Select(t => (AutoMixAction)new AutoMixRemoveTrack(t.Id))])]);
    }
}
