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
        // Each clip is found on the track that holds it, on the arrangement (take 0) or in the
        // take lane of that id; the levels are then matched like any clip selection.
        var targets = clips.Select(c => (TrackId: Project.Tracks.FirstOrDefault(t => c.Take == 0
                    ? t.FindClip(c.Clip) is not null
                    : t.TakeLanes.Any(l => l.Id == c.Take && l.Clips.Any(x => x.Id == c.Clip)))?.Id
                ?? throw new ArgumentException($"No clip {c.Clip}."), ClipId: c.Clip))
            .ToList();
        return await MatchClipLevelsAsync(options, targets);
    }
}
