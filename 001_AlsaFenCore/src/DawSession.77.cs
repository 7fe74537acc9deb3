using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Bounce;
using AlsaFen.Core.Devices;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Faust;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Measuring;
using AlsaFen.Core.Model;
using AlsaFen.Core.Scripting;

namespace AlsaFen.Core;

/// <summary>
/// The DAW as one object: the undoable project, the live audio engine, the transport and the
/// undo/redo history. Everything a user (or the MCP server) can do happens here.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    public async Task<AutoMixResult> ApplyAutoMixAsync(AutoMixApplyOptions? options, IProgress<double>? progress, CancellationToken cancel)
    {
        options ??= new AutoMixApplyOptions();
        EndAutoMixPreview();
        EndAutoMixCompare();
        var analysis = AutoMix ?? throw new InvalidOperationException("Analyze the arrangement first.");
        if (analysis.Stale) throw new InvalidOperationException("The project has changed since the analysis: analyze again.");
        if (!options.Levels && !options.Space) throw new ArgumentException("Choose levels, space or both.");
        // With no explicit track list, every track in the plan is chosen; an explicit list is
        // validated against the plan just below.
        var chosen = options.TrackIds?.ToHashSet()
            ?? analysis.Plan.Moves.Select(m => m.TrackId).ToHashSet();
        foreach (var id in chosen)
            _ = analysis.Plan.Move(id) ?? throw new ArgumentException($"Track {id} is not in the plan.");
        // A track marked missing is kept only when levels are applied, so a space-only run never
        // touches it.
        chosen.RemoveWhere(id => (analysis.Plan.Move(id)?.Missing ?? false) && !options.Levels);
        using (BeginAutoMixRun(progress, cancel, out var render, out var ct))
        {
            // Remember the project as the user knows it.
            RememberBeforeAutoMix();
            CapturePluginStates();
            var trackIds = analysis.Listening.Stems.Select(s => s.TrackId).ToList();
            // Only level moves are refined by rendering, so a space-only run skips the render loop
            // entirely.
            var undoable = options.Levels ? chosen : new HashSet<ulong>();
            // Up to three rounds of render, measure and refine.
            var plan = analysis.Plan;
            var rounds = 0;
            (Project Render, List<AutoMixStem> Stems)? previous = null;
            Project? renderProject = null;
            // The loop stops after three rounds, when the planner reports the plan settled, or at
            // once when nothing is undoable.
            for (var pass = 0; pass < 3 && undoable.Count > 0; pass++)
            {
                renderProject = WithAutoMixPlan(ForAutoMixRender(Project), plan, options, chosen);
                // From the second round on, the gain step decides which stems can be reused
                // and which tracks must be rendered again.
                List<AutoMixStem> reused;
                List<ulong> toRender;
                if (previous is { } last)
                {
                    (reused, toRender) = AutoMixGainStep(last.Render, renderProject, last.Stems, trackIds);
                }
                else
                {
                    reused = [];
                    toRender = trackIds.ToList();
                }
                // Each round fills its own slice of the progress bar: round 0 covers 0 to 0.267,
                // round 2 covers 0.533 to 0.8, leaving the rest for the listen afterwards.
                var (mix, stems) = await RenderAutoMixAsync(renderProject, toRender, render,
                    pass * 0.26666666666666666, (pass + 1) * 0.26666666666666666, ct,
                    AutoMixRangeStart, AutoMixRangeEnd, 1, null, reused);
                previous = (renderProject, stems);
                rounds++;
                // Silent stems are left out so they give the planner no level to refine towards.
                var levels = stems.Where(s => !s.Features.IsSilent)
                    .ToDictionary(s => s.TrackId, s => s.LevelLufs);
                var (next, settled) = AutoMixPlanner.Refine(plan, AutoMixMixStats.Of(mix), levels, undoable);
                if (settled) break;
                plan = next;
                renderProject = null;
            }
            ct.ThrowIfCancellationRequested();
            // The rounds can take a while; if the project changed meanwhile, nothing is written
            // rather than applying a plan built on stale material.
            if (!AutoMixFingerprintEquals(analysis.Listening.Fingerprint, AutoMixFingerprint(Project, includeSelection: true)))
                throw new InvalidOperationException("The project has changed since the analysis: analyze again.");
            // All fader, automation and placement edits sit in one undo group, so a single undo
            // reverts the whole auto mix.
            using (BeginUndoGroup(AutoMixLabel))
            {
                foreach (var move in plan.Moves.Where(m => chosen.Contains(m.TrackId)))
                {
                    // The lane's points are read before this move edits anything, so the offset
                    // applies to the points as they were.
                    var volumePoints = Project.FindTrack(move.TrackId).FindLane(AutomationTarget.Volume)?.Points;
                    if (options.Space && move.Place is { } place)
                    {
                        SetDeviceParam(move.TrackId, EnsureMixSpace(move.TrackId), "room", move.Room);
                        SetMixSpacePosition(move.TrackId, place.Azimuth, place.Distance,
                            place.Height, place.Width);
                    }
                    // Levels: the fader first, then the offset of an existing volume lane.
                    if (options.Levels && move.Fader is { } fader)
                        SetTrackVolume(move.TrackId, fader);
                    // An offset is applied only to an existing volume lane; a track without one
                    // gets the fader change alone.
                    if (options.Levels && move.VolumeLaneOffset is { } offset
                        && volumePoints is not null)
                        SetAutomationPoints(move.TrackId, AutomationTarget.Volume,
                            OffsetVolumePoints(volumePoints, offset),
                            "Offset Volume Automation");
                }
                if (options.Space)
                    ApplyAutoMixRoomStyle(CurrentAutoMixTemplate.Style);
            }
            // Listen to the result as it sounds now.
            var after = await ListenAutoMixAsync(render, LearnShare, 1.0, ct);
            // The listen after applying counts as a round too, so the reported count includes it.
            rounds++;
            var levelsAfter = after.Stems.ToDictionary(s => s.TrackId, s => s.LevelLufs);
            var result = new AutoMixResult(plan, analysis.Listening.Mix, _autoMixListenings[^1].Mix,
                AutoMixPlanner.RoleLevels(plan.Moves, m => m.LevelNow, m => m.LevelTarget),
                AutoMixPlanner.RoleLevels(plan.Moves.Where(m => chosen.Contains(m.TrackId)).ToList(),
                    m => levelsAfter.GetValueOrDefault(m.TrackId, m.LevelNow), m => m.LevelTarget),
                analysis.Conflicts, AutoMixConflicts.Find(after.Stems, AutoMixPlaceOf,
                    t => levelsAfter.GetValueOrDefault(t)), rounds);
            _autoMixCache = null;
            _autoMixResult = result;
            // The fingerprint is taken after the edits, so the result stays tied to the project as
            // it now is.
            _autoMixResultFingerprint = AutoMixFingerprint(Project);
            render.Report(1);
            RaiseChanged();
            return result;
        }
    }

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
