using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Render versions ──────────────

    /// <summary>
    /// A render job for one delivery version: the tracks muted now stay muted, the listed ones are
    /// muted too, and the given tracks move by the given dB.
    /// </summary>
    private static RenderJob DeliverableJob(string name, IEnumerable<ulong> mutedNow, IEnumerable<ulong>? mute,
        IReadOnlyDictionary<ulong, double>? gains)
    {
        var muted = mutedNow.Concat(mute ?? []).Distinct().ToImmutableList();
        return new RenderJob(name)
        {
            Muted = muted.Count > 0 ? muted : null,
            Gains = gains is { Count: > 0 } ? gains.ToImmutableDictionary() : null,
        };
    }

    /// <summary>The project with these jobs in its render queue, each replacing a queued job of the same name.</summary>
    private static Project WithRenderJobs(Project project, IReadOnlyCollection<RenderJob> jobs)
    {
        var names = jobs.Select(j => j.Name).ToHashSet(StringComparer.Ordinal);
        return project with { RenderQueue = project.RenderQueue.RemoveAll(j => names.Contains(j.Name)).AddRange(jobs) };
    }
}
