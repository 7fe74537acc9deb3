/*
 * Applies a stored automix analysis to the chosen tracks. It first checks that the analysis is
 * current, then renders a private copy of the project up to three times, retrimming each chain and
 * refining the plan's levels until both settle. It then checks the project fingerprint again and
 * writes the plan's devices, space positions, fader levels and automation offsets inside one undo
 * group. A last listen measures the applied mix, and the before-and-after result is stored and
 * logged.
 */
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Core.Mastering;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>Logs and runs the one automix pipeline through the listening chain.</summary>
    public async Task<AutoMixResult> ApplyAutoMixAsync(AutoMixApplyOptions? options = null,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        EndAutoMixPreview();
        EndAutoMixCompare();
        options ??= new AutoMixApplyOptions(true, true);
        var analysis = AutoMix ?? throw new InvalidOperationException("Analyze the arrangement first.");
        if (analysis.Stale)
            throw new InvalidOperationException("The project has changed since the analysis: analyze again.");
        // With no TrackIds, every track that has a move in the plan is chosen. Any given id that
        // is not in the plan fails here, before any render starts.
        var chosen = options.TrackIds?.ToHashSet() ?? analysis.Plan.Moves.Select(m => m.TrackId).ToHashSet();
        foreach (var track in chosen)
            _ = analysis.Plan.Move(track) ?? throw new ArgumentException($"Track {track} is not in the plan.");

        // The run scope is disposed when the method ends, including when an exception or a
        // cancellation escapes.
        using var run = BeginAutoMixRun(progress, cancel, out var report, out var token);

        RememberBeforeAutoMix();
        // The project reference taken before any change is passed to LogAutoMix as the undo point.
        var undo = Project;
        CapturePluginStates(null, true);
        var template = CurrentAutoMixTemplate;

        var ids = analysis.Listening.Stems.Select(s => s.TrackId).ToList();
        var passes = 0;
        var listening = WithoutAutoMixDevices(ForAutoMixRender(Project), chosen);
        IReadOnlyList<AutoMixStem> stems = analysis.Listening.Stems;
        var baseline = analysis.Listening.Mix;
        // With no bypass pass, the three refinement passes each take 0.8/3 ≈ 0.267 of progress.
        // With a bypass pass, that pass takes 0 to 0.2 and each refinement pass takes 0.2, so pass
        // 1 spans 0.4 to 0.6.
        double start = 0, step = 0.8 / 3;
        if (chosen.Any(id => HasMixSpace(id)))
        {
            // When any chosen track has a mix space, the stems are rendered again with those
            // spaces bypassed, and silent stems are dropped before planning.
            var (_, heard) = await RenderAutoMixAsync(WithMixSpaceBypassed(listening, chosen), ids,
                report, 0, 0.2, token, AutoMixRangeStart, AutoMixRangeEnd, 1);
            passes++;
            stems = heard.Where(s => !s.Features.IsSilent).ToList();
            start = 0.2;
            step = 0.6 / 3;
        }

        var roles = analysis.Roles;
        var plan = WithLockedParts(AutoMixPlanner.Build(stems, roles, template,
            AutoMixPlaceOf, AutoMixChosenPlanes(stems)));
        var planned = AutoMixConflicts.Find(stems, id => plan.Move(id)?.Place ?? AutoMixPlaceOf(id),
            id => plan.Move(id)?.LevelTarget ?? 0);
        // Conflicts are found twice: once for the planned places and target levels, and once for
        // the current places and LevelNow. The second set is kept for the result.
        var conflictsBefore = AutoMixConflicts.Find(stems, AutoMixPlaceOf, id => plan.Move(id)?.LevelNow ?? 0);
        var chains = AutoMixChains.Build(stems, roles, plan, planned)
            .Where(c => chosen.Contains(c.TrackId))
            .Select(c => c with
            {
                // The high and low passes are the plane's filters, not the chain's.
                Devices = [.. c.Devices.Where(d => d.Type != "filter")],
            })
            .ToList();
        // With Levels off, no track is passed to Refine as levelled.
        IReadOnlySet<ulong> levelled = options.Levels ? chosen : new HashSet<ulong>();

        // A chain's trim keeps it level-neutral: after a pass the track should sound where its
        // dry stem did, moved by the plan's fader change. A miss of half a dB or more moves the
        // trim by the miss (within the trim range); a smaller miss has settled.
        (AutoMixChain Chain, bool Settled) AutoMixRetrim(AutoMixChain chain, Project copy, List<AutoMixStem> heard,
            Dictionary<ulong, double> measured)
        {
            // A track that is not measured, has no dry stem or has no move counts as settled and
            // keeps its trim.
            if (!measured.TryGetValue(chain.TrackId, out var now)
                || stems.FirstOrDefault(s => s.TrackId == chain.TrackId) is not { } dry
                || plan.Move(chain.TrackId) is not { } move)
                return (chain, true);
            // For example, a dry stem at -18 LUFS with a fader move from -6 to -3 wants -15. A
            // measured -16.2 misses by 1.2, so a trim of 0 becomes 1.2, clamped to ±MaxTrimDb and
            // rounded to 0.1.
            var want = dry.LevelLufs + ((move.Fader ?? move.FaderNow) - move.FaderNow);
            var miss = want - now;
            // A NaN or infinite miss counts as settled rather than moving the trim.
            if (!double.IsFinite(miss) || Math.Abs(miss) < 0.5) return (chain, true);
            return (chain with { TrimDb = Math.Round(Math.Clamp(chain.TrimDb + miss, -AutoMixChains.MaxTrimDb, AutoMixChains.MaxTrimDb), 1) }, false);
        }

        (Project Project, List<AutoMixStem> Stems)? last = null;
        for (var pass = 0; pass < 3; pass++)
        {
            var copy = WithAutoMixPlan(listening, plan, options, chosen, chains);
            List<AutoMixStem> listen;
            List<ulong> render;
            // From the second pass on, AutoMixGainStep uses the previous copy and stems to choose
            // which ids to render again and which heard stems to reuse as heardBefore. The first
            // pass renders every id.
            if (last is { } previous)
                (listen, render) = AutoMixGainStep(previous.Project, copy, previous.Stems, ids);
            else
            {
                render = ids.ToList();
                listen = [];
            }

            var (mix, heard) = await RenderAutoMixAsync(copy, render, report,
                start + pass * step, start + (pass + 1) * step, token, AutoMixRangeStart, AutoMixRangeEnd,
                1, heardBefore: listen);
            last = (copy, heard);
            passes++;
            var measured = heard.Where(s => !s.Features.IsSilent).ToDictionary(s => s.TrackId, s => s.LevelLufs);
            var converged = true;
            // ToList runs the Select over every chain, so converged reflects all trims before the
            // plan is refined.
            chains = chains.Select(c =>
            {
                var (chain, settled) = AutoMixRetrim(c, copy, heard, measured);
                converged &= settled;
                return chain;
            }).ToList();
            var (refined, settledLevels) = AutoMixPlanner.Refine(plan, AutoMixMixStats.Of(mix), measured, levelled);
            plan = refined;
            // The loop stops early only when every trim and the plan's levels have settled.
            // Otherwise it ends after three passes with the latest plan and chains.
            if (converged && settledLevels)
                break;
        }

        token.ThrowIfCancellationRequested();
        // The fingerprint is checked again after the awaited renders and before anything is
        // written, so a project changed in the meantime stops the apply.
        if (!AutoMixFingerprintEquals(analysis.Listening.Fingerprint, AutoMixFingerprint(Project, true)))
            throw new InvalidOperationException("The project has changed since the analysis: analyze again.");

        // Now apply, as one undo, and log the result.
        using (BeginUndoGroup(AutoMixAllLabel))
        {
            // Earlier automix devices are removed first, so applying again replaces them rather
            // than stacking new ones.
            foreach (var track in chosen)
                RemoveAutoMixDevices(track);
            var original = SelectedTrackId;
            foreach (var move in plan.Moves.Where(m => chosen.Contains(m.TrackId)))
            {
                var chain = chains.Find(c => c.TrackId == move.TrackId);
                // The volume lane is read before this track is changed; its points are offset only
                // when the lane exists.
                var lane = Project.FindTrack(move.TrackId).FindLane(AutomationTarget.Volume)?.Points;
                if (options.Space && move.Place is { } place)
                {
                    SetDeviceParam(move.TrackId, EnsureMixSpace(move.TrackId), "room", move.Room);
                    SetMixSpacePosition(move.TrackId, place.Azimuth, place.Distance, place.Height, place.Width);
                }
                if (options.Levels && move.Fader is { } fader)
                    SetTrackVolume(move.TrackId, fader);
                var automation = options.Levels ? move.VolumeLaneOffset : null;
                if (automation is { } offset && lane != null)
                    SetAutomationPoints(move.TrackId, AutomationTarget.Volume, OffsetVolumePoints(lane, offset),
                        "Offset Volume Automation");
                if (chain is { Devices.Count: > 0 })
                {
                    var slots = chain.Devices.Select(AddAutoMixDevice).ToList();
                    // The chain's trim is set as the output of its last device, and the devices
                    // are then grouped into a rack under the automix prefix.
                    SetDeviceParam(move.TrackId, slots[^1], "output", chain.TrimDb);
                    CreateRack(move.TrackId, slots, AutoMixDevicePrefix);
                }
            }
            if (options.Space)
                ApplyAutoMixRoomStyle(template.Style);
            // The selection is restored if the device edits moved it.
            if (SelectedTrackId != original)
                SelectTrack(original);
        }

        var listened = await ListenAutoMixAsync(report, LearnShare, 1, token);
        passes++;
        var levelsAfter = listened.Stems.ToDictionary(s => s.TrackId, s => s.LevelLufs);
        // The after levels cover only moves whose track was heard in the final listen.
        var after = new AutoMixResult(plan, baseline, listened.Mix,
            AutoMixPlanner.RoleLevels(plan.Moves, m => m.LevelNow, m => m.LevelTarget),
            AutoMixPlanner.RoleLevels(plan.Moves.Where(m => levelsAfter.ContainsKey(m.TrackId)).ToList(),
                m => levelsAfter[m.TrackId], m => m.LevelTarget),
            conflictsBefore,
            AutoMixConflicts.Find(listened.Stems, AutoMixPlaceOf, id => levelsAfter.GetValueOrDefault(id)),
            passes, chains);
        _autoMixCache = null;
        _autoMixResult = after;
        // The stored fingerprint is taken from the project after the apply, so the result matches
        // the applied state.
        _autoMixResultFingerprint = AutoMixFingerprint(Project);
        LogAutoMix($"Applied the plan to {chosen.Count} track{(chosen.Count == 1 ? "" : "s")}",
            analysis.Score, AutoMix?.Score, undo);
        report.Report(1);
        RaiseChanged();
        return after;
    }
}
