using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using System.Collections.Immutable;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    public async Task<IReadOnlyList<AutoMixAccepted>> WithdrawAutoMixAcceptedAsync(
        int index,
        IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        // Preview and compare are ended first so their temporary state is not captured as the
        // project to restore against.
        EndAutoMixPreview();
        EndAutoMixCompare();

        var accepted = AutoMixAcceptedNow;
        if (index < 0 || index >= accepted.Count)
            throw new ArgumentException($"No accepted suggestion {index}.");

        // An entry without its own undo state can only be reverted through the general Undo stack.
        var state = accepted[index].UndoState
            ?? throw new InvalidOperationException(
                "This suggestion can only be taken back by Undo.");
        // Every track the suggestion touched must still hold the exact state it left, or restoring
        // the before-state would overwrite a later change.
        foreach (var (id, current) in state.After)
        {
            var now = id == 0 ? (object)Project.Master : Project.FindTrack(id);
            // The comparison is by reference: any edit to the track or Master since the accept,
            // even one undone back to equal values, leaves a different instance and blocks the
            // withdrawal.
            if (now != current)
                throw new InvalidOperationException(
                    (id == 0 ? "The Master" : Project.FindTrack(id)?.Name ?? "A track") +
                    " has changed since: take the later change back first.");
        }

        // The run takes the machine and reports to both bars; withdrawing is listening.
        using var _ = BeginAutoMixRun(progress, cancel, out var report, out var cancelToken);

        var scoreBefore = AutoMix?.Score;
        var stateBefore = Project;
        // Only ids in the before-state are replaced; tracks the suggestion did not touch keep
        // their current models.
        Update(p => p with
        {
            Master = state.Before.TryGetValue(0, out var master) ? (MasterModel)master : p.Master,
            Tracks = p.Tracks.Select(t => state.Before.TryGetValue(t.Id, out var track) ? (TrackModel)track : t).ToImmutableList(),
        }, WithdrawLabel);

        // The withdrawn mix is listened to afresh so the score and fingerprint below describe it.
        await ListenAutoMixAsync(report, 0, 1, cancelToken);

        // A render of the pre-withdrawal mix must not outlive the withdrawal.
        _autoMixCache = null;
        // Entries past the count read at the start belong to a later run and are dropped; the
        // withdrawal only judges what the user saw.
        _autoMixAccepted.RemoveRange(accepted.Count, _autoMixAccepted.Count - accepted.Count);
        // Every accepted entry sharing this undo state goes together, since they were applied as
        // one change.
        var withdrawn = _autoMixAccepted.Where(a => a.UndoState == state).ToList();
        _autoMixAccepted.RemoveAll(a => a.UndoState == state);

        // The survivor of an accept/undo pair takes the post-withdrawal mix's own stamp.
        if (_autoMixAccepted.Count > 0)
            _autoMixAccepted[^1] = _autoMixAccepted[^1] with { Fingerprint = AutoMix!.Listening.Fingerprint };
        LogAutoMix($"Took back {string.Join("; ", withdrawn.Select(a => a.Title))}", scoreBefore, AutoMix?.Score, stateBefore);
        report.Report(1);
        RaiseChanged();

        return withdrawn;
    }

    public void FixMixSpaceMasking(string kind, ulong target, ulong key, int band, double start, double end)
    {
        // The target must be an ordinary track, since a return track cannot take the fix; the key
        // may be any track, including a return.
        if (Project.FindTrack(target) is not { IsReturn: false } || Project.FindTrack(key) is null)
            throw new ArgumentException("Two tracks of the project.");
        // The band indexes MaskingBandHz for the dip's centre frequency.
        if (band is < 0 or > 2)
            throw new ArgumentException("The band is 0 (low), 1 (mid) or 2 (high).");

        // Either fix lands as one undo step.
        using var _ = BeginUndoGroup(FixMaskingLabel);
        switch (kind)
        {
            case "lower":
                // The section from start to end is turned down by 3 dB.
                SetSectionVolume(target, start, end, -3);
                break;
            case "dip":
                // Auto Mix's own dip: trough on the side's voice, a dynamic dip only while the key sings.
                AddAutoMixDevice(new AutoMixAddDevice(target, "dynamiceq", "Auto Mix Dip",
                    new Dictionary<string, double>
                    {
                        [DynamicEqLayout.Param(1, "on")] = 1,
                        [DynamicEqLayout.Param(1, "type")] = 2,  // bell
                        [DynamicEqLayout.Param(1, "freq")] = MaskingBandHz[band],
                        [DynamicEqLayout.Param(1, "q")] = 1,
                        [DynamicEqLayout.Param(1, "dyn")] = 1,
                        [DynamicEqLayout.Param(1, "thresh")] = -40,
                        [DynamicEqLayout.Param(1, "ratio")] = 4,
                        [DynamicEqLayout.Param(1, "attack")] = 5,
                        [DynamicEqLayout.Param(1, "release")] = 120,
                        [DynamicEqLayout.Param(1, "range")] = -4,
                        [DynamicEqLayout.Param(1, "sc")] = 1,  // sidechain from the key track
                    }, key, 0));
                break;
            default:
                throw new ArgumentException("A fix is lower or dip.");
        }
    }

    // The song-time stretches where a masking overlap with `trackId` was heard under the backing; the
    // ruler lists them. Cached per render, by the identity of the named overlaps.
    public IReadOnlyList<MixSpaceMaskingStretch> MixSpaceMaskingTimeline(
        ulong trackId, IReadOnlyList<MixSpaceOverlap> overlaps)
    {
        // Without a listening of the current project the stretches would point at an older mix, so
        // none are shown.
        if (_autoMixListenings.Count == 0 || _autoMixGeneration != ProjectGeneration)
            return Array.Empty<MixSpaceMaskingStretch>();
        var named = overlaps.Where(o => o.A == trackId || o.B == trackId).ToList();

        // Keyed by ids, not names: two tracks may share a name.
        var key = string.Join(";", named.Select(o => $"{o.A}-{o.B}-{o.Band}"));
        // A cached list is reused only while the track, project generation, heard render and
        // overlap set all match; any change recomputes.
        if (_maskingTimeline is { } cached && cached.Track == trackId && cached.Generation == ProjectGeneration
            && cached.Heard == _autoMixHeard && cached.Overlaps == key)
            return cached.Stretches;

        // The ruler reads the render that was heard.
        var listening = AutoMix is { Stale: false } analysis ? analysis.Listening : _autoMixListenings[^1];

        var stretches = new List<MixSpaceMaskingStretch>();
        if (listening.Stems.FirstOrDefault(s => s.TrackId == trackId) is { } stem)
            foreach (var o in named)
            {
                var otherId = o.A == trackId ? o.B : o.A;
                if (listening.Stems.FirstOrDefault(s => s.TrackId == otherId) is not { } other)
                    continue;
                var (masking, _, _) = StemFeatures.Frames(stem.Features, other.Features, MixSpaceBandGroups[o.Band]);
                var nameOfOther = o.A == trackId ? o.NameB : o.NameA;
                for (var f = 0; f < masking.Length; f++)
                {
                    if (!masking[f]) continue;
                    var end = f;
                    // A frame joins the stretch if it masks or the one after it does, so a gap of
                    // one frame is bridged but a gap of two ends the stretch.
                    while (end + 1 < masking.Length && (masking[end + 1] || end + 2 < masking.Length && masking[end + 2]))
                        end++;  // bridge single-frame gaps
                    // Frame time is mapped to song seconds before beats, because the rendered
                    // listening need not start at song zero.
                    var startSong = AutoMixSongSeconds(listening, f * listening.FrameSeconds);
                    var endSong = AutoMixSongSeconds(listening, (end + 1) * listening.FrameSeconds);
                    // Stretches shorter than 0.3 seconds of song time are dropped; at 0.1 s frames
                    // a lone masking frame never qualifies.
                    if (endSong - startSong >= 0.3)
                        stretches.Add(new MixSpaceMaskingStretch(
                            otherId, nameOfOther, o.Band,
                            Project.TempoMap.BeatAtSeconds(startSong, Project.Tempo),
                            Project.TempoMap.BeatAtSeconds(endSong, Project.Tempo)));
                    // The loop's own increment then steps to the first frame after the stretch, so
                    // no frame starts two stretches.
                    f = end;
                }
            }

        _maskingTimeline = (trackId, ProjectGeneration, _autoMixHeard, key, stretches);
        return stretches;
    }

    private IDisposable BeginAutoMixRun(IProgress<double>? progress, CancellationToken cancel,
        out IProgress<double> report, out CancellationToken token)
    {
        if (IsAutoMixRunning)
            throw new InvalidOperationException("Auto Mix is already working.");

        // Starting a run cancels a pending estimate so the two never share the machine.
        _autoMixEstimate?.Cancel();  // the estimate yields the machine
        IsAutoMixRunning = true;
        AutoMixProgress = 0;
        // The linked source lets the run be stopped on its own as well as through the caller's
        // token.
        var run = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        _autoMixCancel = run;
        report = new Progress<double>(v =>
        {
            if (IsAutoMixRunning)  // a straggling report of a stopped run must not repaint a bar
                AutoMixProgress = v;
            progress?.Report(v);
        });
        token = run.Token;
        return new AutoMixRun(this, run);
    }

    // The tracks Auto Mix judges. A group, a muted or disabled track, one routed to no output or one under a
    // muted or disabled group is left out and named; a track without clips is passed over silently.
    internal static (List<TrackModel> Tracks, List<AutoMixSkipped> Skipped) AutoMixTracks(Project project)
    {
        var tracks = new List<TrackModel>();
        var skipped = new List<AutoMixSkipped>();
        foreach (var track in project.Tracks.Where(t => !t.IsReturn))
        {
            string? why = null;
            // Groups are named as skipped before the clip check, so an empty group is still
            // listed.
            if (track.IsGroup) why = "a group: its tracks are mixed one by one";
            else if (track.Clips.Count == 0) why = null;
            else if (track.Mute) why = "muted";
            else if (track.Disabled) why = "disabled";
            else if (track.Output == ulong.MaxValue) why = "goes to no output";
            else if (AutoMixParents(project, track).Any(p => p.Mute || p.Disabled)) why = "its group is muted";

            if (why is not null)
                skipped.Add(new AutoMixSkipped(track.Id, track.Name, why));
            else if (track.HasClips && track.Clips.Count > 0)
                tracks.Add(track);
        }
        return (tracks, skipped);
    }

    private static IEnumerable<TrackModel> AutoMixParents(Project project, TrackModel track)
    {
        // The starting track is seeded as seen so a routing loop back to it, or any cycle, ends
        // the walk.
        var seen = new HashSet<ulong> { track.Id };
        var parent = project.FindTrack(track.Output);
        while (parent is not null && seen.Add(parent.Id))
        {
            yield return parent;
            parent = project.FindTrack(parent.Output);
        }
    }

    // The project as Auto Mix renders it: without the mastering rack and with no track soloed.
    internal static Project ForAutoMixRender(Project project)
    {
        // Solo is cleared so every judged track sounds in the render whatever the user has soloed.
        var project2 = WithoutMasteringRack(project);
        return project2 with
        {
            Tracks = project2.Tracks.Select(t => t.Solo ? t with { Solo = false } : t).ToImmutableList(),
        };
    }
}
