using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;
using AlsaFen.Core.Scripting;

namespace AlsaFen.Core;

/// <summary>
/// The DAW as one object: the undoable project, the live audio engine, the transport and the
/// undo/redo history. Everything a user (or the MCP server) can do happens here.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    public async Task<(IReadOnlyList<AutoMixAccepted> Accepted, int ScoreBefore, int ScoreAfter)> ApplyAutoMixCleanCardsAsync(
        IProgress<double>? progress, CancellationToken cancel)
    {
        var analysis = AutoMix;
        // A missing or stale analysis is redone first, so the findings below always match the
        // current project.
        if (analysis is null || analysis.Stale)
            await AnalyzeAutoMixAsync(null, progress, cancel);
        analysis = AutoMix;
        var safe = analysis!.Findings.Where(AutoMixCleanCards.IsSafe)
            .Select(f => (f.Id, ValueText: (string?)null)).ToList();
        // With nothing safe to accept, the before and after scores are the same current score.
        if (safe.Count == 0) return (Array.Empty<AutoMixAccepted>(), analysis.Score, analysis.Score);
        var accepted = await AcceptAutoMixFindingsAsync(safe, progress, cancel);
        // The after score is read from the analysis as it stands once the findings are accepted.
        return (accepted, analysis.Score, AutoMix!.Score);
    }

    public async Task<ClipLevelReport> LevelClipsAsync(
        IEnumerable<(ulong Clip, ulong Take)> clips, ClipLevelOptions options)
    {
        var targets = clips.ToArray();
        // The readings go through the sum: exactly what plays in context, with every
        // overlapping clip already at its new level.
        ClipLevelMeasurement[] before;
        // No targets means nothing to measure, and no render session is opened.
        if (targets.Length == 0) before = [];
        else
        {
            using var handle = BlockRendering();
            using var session = CreateRenderSession(Project);
            before = ClipLevels.Measure(session, Project, targets, options.Scope, options.Range);
        }
        var entries = ClipLevels.Plan(Project, before, options);
        if (options.DryRun) return new ClipLevelReport(entries, true);
        var edit = ClipLevels.Edit(Project, entries);
        // An edit that returns the same project means nothing changed, so no measuring pass runs.
        if (edit == Project) return new ClipLevelReport(entries, false);
        await MeasureAndLevelAsync(edit, entries);
        return new ClipLevelReport(entries, false);
    }
}
