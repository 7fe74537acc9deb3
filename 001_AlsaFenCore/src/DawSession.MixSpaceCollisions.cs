using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>Where this device and another mask each other as they move: walked every half
    /// beat, a band counts where the placements overlap and the heard masking fires there too.
    /// Cached per (project, track, heard); empty when the ear hasn't heard the current project
    /// or the track is missing or a return.</summary>
    public IReadOnlyList<MixSpaceCollision> MixSpaceMotionCollisions(ulong trackId)
    {
        // Nothing is found until the ear has heard something, and findings from an older project
        // generation are never used.
        if (_autoMixListenings.Count == 0 || _autoMixGeneration != ProjectGeneration)
            return [];
        var track = Project.FindTrack(trackId);
        if (track is null || track.IsReturn) return [];
        // The cache is keyed on the project instance, the track and the heard state, so any change
        // to one of them recomputes.
        if (_collisions is { } cached && ReferenceEquals(cached.Project, Project)
            && cached.TrackId == trackId && cached.Heard == _autoMixHeard)
            return cached.Found;

        var analysis = AutoMix;
        // When the current analysis is missing or stale, the most recent listening is used
        // instead.
        var listening = analysis is null || analysis.Stale
            ? _autoMixListenings[^1]
            : analysis.Listening;

        var found = new List<MixSpaceCollision>();
        var mine = listening.Stems.FirstOrDefault(s => s.TrackId == trackId);
        if (mine is not null)
        {
            // Two still devices cannot pass each other; only pairs where one moves are walked.
            bool mineMoves = MixSpaceKeyframesOf(trackId).Count > 0;
            // The walk always covers at least beats 0 and 0.5, even when the mastering end is
            // earlier or zero.
            double end = Math.Max(MasteringEnd, 0.5);
            const double step = 0.5; // beats
            foreach (var other in MixSpaceTracks)
            {
                if (other.Id == trackId) continue;
                var theirs = listening.Stems.FirstOrDefault(s => s.TrackId == other.Id);
                if (theirs is null) continue;
                if (!mineMoves && MixSpaceKeyframesOf(other.Id).Count == 0)
                    continue;

                // These are fetched per pair, inside the loop, alongside the partner's bands.
                var bands = MixSpaceBandsHeard(trackId);
                double[] masked = MixSpaceBandsHeard(other.Id);
                const double frame = 0.046440;
                const double window = 46440.0 / 44100.0;
                const double minPair = 0.012;
                // One masking row per band (0 to 2), indexed by listening frame, so each half beat
                // only needs a lookup.
                var masks = Enumerable.Range(0, 3)
                    .Select(band => MixSpaceMasking.MaskingMatrix(mine.Features, theirs.Features, bands[band], masked[band], frame, window, minPair))
                    .ToArray();
                // Holds the beat where each band's current stretch began, or null when no stretch
                // is running.
                var open = new double?[3];
                // Ends a band's running stretch at a beat; a stretch of a beat or more is a collision.
                void Close(int band, double at)
                {
                    if (open[band] is { } opened && at - opened >= 1)
                        found.Add(new MixSpaceCollision(other.Id, other.Name, band, opened, at));
                    open[band] = null;
                }

                for (double b = 0; b <= end; b += step)
                {
                    var aPlace = MixSpacePlacementAt(trackId, b);
                    var bPlace = MixSpacePlacementAt(other.Id, b);
                    var overlaps = MixSpaceMasking.Find(
                    [
                        new MixSpaceObject(trackId, track.Name, aPlace.Azimuth, aPlace.Distance, aPlace.Height, aPlace.Width, bands),
                        new MixSpaceObject(other.Id, other.Name, bPlace.Azimuth, bPlace.Distance, bPlace.Height, bPlace.Width, masked),
                    ], null);

                    double? heard = AutoMixHeardSeconds(
                        listening, Project.TempoMap.SecondsAt(b, Project.Tempo));
                    // A beat that maps to no heard time gets index -1, so no band counts as masked
                    // there.
                    int frameIdx = heard is null ? -1 : (int)(heard.Value / listening.FrameSeconds);

                    for (int b_ = 0; b_ < 3; b_++)
                    {
                        bool inMask = overlaps.Any(o => o.Band == b_);
                        // Frames past the end of a masking row count as unmasked.
                        bool def = frameIdx >= 0 && frameIdx < masks[b_].Length && masks[b_][frameIdx];
                        if (inMask && def)
                            open[b_] ??= b;
                        else
                            Close(b_, b);
                    }
                }
                // Stretches still running when the walk ends are closed at the end beat.
                for (int b_ = 0; b_ < 3; b_++)
                    Close(b_, end);
            }
        }
        // Stretches from every other track are put in one list, ordered by start.
        found.Sort((x, y) => x.Start.CompareTo(y.Start));
        // The unsorted intermediate is never cached; only the sorted result is stored.
        _collisions = (Project, trackId, _autoMixHeard, found);
        return found;
    }

    /// <summary>Automate where this device goes over a stretch so it stops covering the other:
    /// keyframes at the stretch's ends, every two beats between and at its own keyframes there,
    /// plus an outer skirt a beat out each end, all on this device's side of the other.
    /// One undo step; returns what was written.</summary>
    public IReadOnlyList<MixSpaceKeyframe> SeparateMixSpaceMotion(ulong trackId, ulong other, double start, double end)
    {
        RequireMixSpaceTrack(trackId);
        var otherTrack = Project.FindTrack(other);
        if (otherTrack is null || otherTrack.IsReturn || other == trackId)
            throw new ArgumentException("Another track of the scene.");
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end <= start)
            throw new ArgumentException("A stretch runs from a beat ≥ 0 to a later one.");

        // The side is judged once, at the stretch's centre. Equal azimuths count as this device's
        // side (+1).
        double centre = (start + end) / 2;
        int side = MixSpacePlacementAt(trackId, centre).Azimuth
            >= MixSpacePlacementAt(other, centre).Azimuth ? 1 : -1;
        // Ends and outer skirts sit a beat out, on this device's own side.
        var anchors = new SortedSet<double>(MixSpaceKeyframesOf(trackId).Select(k => k.Beat)
                .Where(b => b > start + 1e-6 && b < end - 1e-6))
            { start, end };
        // For example, start 3 and end 10 give anchors 3, 5, 7, 9 and 10, plus this device's own
        // keyframes strictly between 3 and 10.
        for (double b = start + 2; b < end; b += 2) anchors.Add(b);
        // This device's place at a beat, pushed to its own side of the other by at least the gap
        // both widths need; a push past the edge flips it to the other's far side instead.
        MixSpaceKeyframe Az(double beat, bool hold)
        {
            var own = MixSpacePlacementAt(trackId, beat);
            var rival = MixSpacePlacementAt(other, beat);
            double spread = 20d + SingingBelowPeakDb * (Math.Clamp(own.Width, 0d, 2d) + Math.Clamp(rival.Width, 0d, 2d)) / 2d;
            double azimuth = side * (own.Azimuth - rival.Azimuth) >= spread ? own.Azimuth : rival.Azimuth + side * spread;
            if (Math.Abs(azimuth) > JumpDegrees) azimuth = rival.Azimuth - side * spread;
            return new MixSpaceKeyframe(beat, Math.Clamp(azimuth, -90d, JumpDegrees), own.Distance, own.Height, own.Width,
                hold ? "hold" : null);
        }
        var keyframes = new List<MixSpaceKeyframe>();
        // The leading skirt is skipped when it would fall before beat 0. The trailing skirt is
        // always added.
        if (start - 1 >= 0) keyframes.Add(Az(start - 1, hold: false));
        keyframes.AddRange(anchors.Select(b => Az(b, hold: b == start || b == end)));
        keyframes.Add(Az(end + 1, hold: false));

        using (BeginUndoGroup(SeparateMotionLabel))
            return AutomateMixSpacePlace(trackId, keyframes, replace: false, clearFrom: Math.Max(0, keyframes[0].Beat - TransitionBeatTolerance));
    }

    /// <summary>Which tracks are soloed in the mix space, or null when none are (or the solo
    /// was set on another project generation). Flipping it changes no project, only the
    /// engine view.</summary>
    public IReadOnlyCollection<ulong>? MixSpaceSoloArea
    {
        get
        {
            var solo = _mixSpaceSolo;
            return solo is { } s && s.Generation == ProjectGeneration ? s.Ids : null;
        }
    }

    public void SoloMixSpaceArea(IReadOnlyCollection<ulong>? trackIds)
    {
        var wanted = trackIds?.Where(id => Project.FindTrack(id) is { IsReturn: false }).ToImmutableHashSet();
        // The same set of ids in any order counts as no change, so nothing is raised.
        if (wanted is not null && MixSpaceSoloArea is { } current && current.Count == wanted.Count
            && current.All(wanted.Contains))
            return;
        // Clearing a solo when none is active is a no-op.
        if (wanted is null && MixSpaceSoloArea is null) return;
        _mixSpaceSolo = wanted is null
            ? null : (wanted, ProjectGeneration);
        // The cached muted view belongs to the old solo and must be rebuilt.
        _mixSpaceSoloView = null;
        _sync.Apply(Project, false);
        RaiseChanged();
    }

    /// <summary>The project as the engine gets it, with every playback view applied.</summary>
    internal Project EngineViewForTests() =>
        LiveTransitionView(MonoCheckPlaybackView(SpeakerPlaybackView(StreamingPlaybackView(
            SpotlightPlaybackView(AutoMixDevicesOffView(MixSpaceSoloPlaybackView(PreviewMatchPlaybackView(
                PlanPlaybackView(BypassPlaybackView(PreviousPlacePlaybackView(LogPlaybackView(
                    VersionPlaybackView(SnapshotPlaybackView(TakePlaybackView(PadAuditionView(
                        ExplainListenView(TransitionAuditionView(Project))))))))))))))))));

    /// <summary>The project with only the soloed tracks sounding, cached per project.</summary>
    private Project MixSpaceSoloPlaybackView(Project project)
    {
        if (_mixSpaceSolo is not { } solo || solo.Generation != ProjectGeneration)
            return project;
        // Reused only for the very same project instance, so any edit rebuilds it.
        if (_mixSpaceSoloView is { } cached && ReferenceEquals(cached.Item1, project))
            return cached.Item2;
        var soloed = project with
        {
            Tracks = MapTracks(project.Tracks,
                t => t.IsReturn || solo.Ids.Contains(t.Id) ? t : t with { Mute = true })
        };
        _mixSpaceSoloView = (project, soloed);
        return soloed;
    }

    /// <summary>The given tracks, or every track with a mix space device, narrowed to the
    /// ones that can be moved.</summary>
    private List<ulong> PlacedOrGiven(IReadOnlyCollection<ulong>? trackIds)
    {
        IReadOnlyCollection<ulong>? given = trackIds;
        // With no ids given, every track carrying a mix space device is a candidate.
        if (given is null)
            given = [.. MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null).Select(t => t.Id)];
        return MovableMixSpace(given);
    }

    /// <summary>Set each device's width from how stereo its sound was heard: the further the
    /// channels are from mono, the wider. One undo step; returns how many changed.</summary>
    public int MixSpaceWidthBySound(IReadOnlyCollection<ulong>? trackIds = null)
    {
        if (AutoMix is null)
            throw new InvalidOperationException("Analyze first: how stereo each sound is comes from the analysis.");
        var widths = new List<(ulong Id, double Width)>();
        foreach (var id in PlacedOrGiven(trackIds))
        {
            // Tracks with no heard correlation, or with a negative one, keep their width.
            if (MixSpaceCorrelationHeard(id) is not { } correlation || correlation < 0)
                continue;
            // Width runs from 0.3 at spread 0 to 1.6 at spread 1. Spread reaches 1 once the
            // correlation sits 0.75 or more below MonoCorrelation. For example, a spread of 0.5
            // gives width 0.95.
            double spread = Math.Clamp((MonoCorrelation - correlation) / 0.75, 0, 1);
            widths.Add((id, Math.Round(0.3 + spread * 1.3, 2)));
        }
        var changes = widths
            .Where(w => Math.Abs(MixSpacePlacementOf(w.Id).Width - w.Width) > HoldGap)
            .ToList();
        if (changes.Count == 0) return 0;
        using (BeginUndoGroup(WidthBySoundLabel))
        {
            foreach (var (id, width) in changes)
                SetMixSpacePosition(id, null, null, null, width);
        }
        return changes.Count;
    }

    /// <summary>Set each device's height by its tone: darker sounds low, brighter ones high,
    /// bass and the default role kept at the bottom. One undo step; returns how many changed.</summary>
    public int MixSpaceHeightByTone(IReadOnlyCollection<ulong>? trackIds = null)
    {
        var analysis = AutoMix
            ?? throw new InvalidOperationException("Analyze first: the tone comes from the analysis.");
        var ids = PlacedOrGiven(trackIds).ToHashSet();
        var stems = analysis.Listening.Stems
            .Where(s => !s.Features.IsSilent && ids.Contains(s.TrackId))
            .ToList();
        // Bands 4 and 5 count in full and band 3 counts half toward brightness.
        static double Brightness(AutoMixStem s) =>
            s.Features.BandShares[4] + s.Features.BandShares[5] + 0.5 * s.Features.BandShares[3];
        // Silent or unplaced stems are dropped first, so an empty set writes nothing.
        if (stems.Count == 0) return 0;
        var ordered = stems.OrderBy(Brightness).ToList();
        var heights = new List<(ulong Id, double Height)>();
        for (int i = 0; i < ordered.Count; i++)
        {
            var role = analysis.Roles.GetValueOrDefault(ordered[i].TrackId);
            // A stem with no role falls back to the default role and so sits at the bottom, like
            // bass.
            bool low = role == default(AutoMixRole) || role == AutoMixRole.Bass;
            // For example, with five stems, index 2 gets position 0.5 and height 1. Heights range
            // from -1 (darkest) to 3 (brightest). A lone stem gets 1.
            double position = ordered.Count == 1 ? 0.5 : (double)i / (ordered.Count - 1);
            heights.Add((ordered[i].TrackId, low ? -1 : Math.Round(-1 + position * 4, 2)));
        }
        var changes = heights
            .Where(h => Math.Abs(MixSpacePlacementOf(h.Id).Height - h.Height) > HoldGap)
            .ToList();
        if (changes.Count == 0) return 0;
        using (BeginUndoGroup(HeightByToneLabel))
        {
            foreach (var (id, height) in changes)
                SetMixSpacePosition(id, null, null, height, null);
        }
        return changes.Count;
    }

    /// <summary>Where a device's azimuth jumps more than <see cref="JumpDegrees"/> between
    /// keyframes less than a beat apart, in list order. A jump away from a held keyframe does
    /// not count. The list is what "Smooth the Jumps" reshapes.</summary>
    public IReadOnlyList<MixSpaceJump> MixSpaceJumps(IReadOnlyCollection<ulong>? trackIds = null)
    {
        var result = new List<MixSpaceJump>();
        foreach (var track in MixSpaceTracks.Where(t =>
                     MixSpaceDevice(t.Id) is not null && (trackIds is null || trackIds.Contains(t.Id))))
        {
            var keys = MixSpaceKeyframesOf(track.Id);
            double? previous = null;
            for (int i = 0; i < keys.Count; i++)
            {
                double? fromAz = previous;
                // Keyframes without an azimuth are bridged: the jump is measured from the last
                // azimuth seen.
                if (keys[i].Azimuth is { } az) previous = az;
                // A held anchor says "the same place again" — not a move.
                if (i == 0 || fromAz is not { } a || keys[i].Azimuth is not { } b
                    || keys[i - 1].Ease == "hold")
                    continue;
                double deg = Math.Abs(b - a);
                double span = keys[i].Beat - keys[i - 1].Beat;
                // Only gaps strictly under one beat count, measured between adjacent keyframes
                // even across an azimuth-less one.
                if (deg > DawSession.JumpDegrees && span < 1)
                    result.Add(new DawSession.MixSpaceJump(track.Id, track.Name,
                        keys[i - 1].Beat, keys[i].Beat, Math.Round(deg, 1)));
            }
        }
        return result;
    }

    /// <summary>Turn every jump into a sweep: the earlier keyframe moves back to a beat before
    /// the later one, or else the later one moves a beat past the earlier, as far as the
    /// neighbouring keyframes allow; where neither fits, the earlier keyframe eases smoothly.
    /// One undo step; returns how many jumps there were.</summary>
    public int SmoothMixSpaceJumps(IReadOnlyCollection<ulong>? trackIds = null)
    {
        var jumps = MixSpaceJumps(trackIds);
        if (jumps.Count == 0) return 0;
        using (BeginUndoGroup(SmoothJumpsLabel))
        {
            foreach (var group in jumps.GroupBy(j => j.TrackId))
            {
                // Edits apply to this working copy, which is written back whole per track.
                var keys = MixSpaceKeyframesOf(group.Key).ToList();
                // Later jumps first: moving the earlier anchor sets the later one's slope.
                foreach (var jump in group.OrderByDescending(j => j.From))
                {
                    // Matched by beat within tolerance rather than by index.
                    int i = keys.FindIndex(k => Math.Abs(k.Beat - jump.From) < DawSession.TransitionBeatTolerance);
                    if (i < 0 || i + 1 >= keys.Count) continue;
                    // For example, keyframes at 4 and 4.5 give before = 3.5 and after = 5.
                    double before = keys[i + 1].Beat - 1, after = keys[i].Beat + 1;
                    // First: pull the earlier anchor back — but never closer than a beat to
                    // the one before it.
                    if (before >= 0 && (i == 0 || before >= keys[i - 1].Beat + 1 - 1e-9))
                        keys[i] = keys[i] with { Beat = before };
                    // Or push the later one out.
                    else if (i + 2 >= keys.Count || after <= keys[i + 2].Beat - 1 + 1e-9)
                        keys[i + 1] = keys[i + 1] with { Beat = after };
                    // Otherwise ease the earlier one smoothly into the jump.
                    else
                        keys[i] = keys[i] with { Ease = "smooth" };
                }
                var planned = new List<MixSpaceKeyframe>();
                // Reordered by beat, because moved keyframes may no longer be in list order.
                planned.AddRange(keys.OrderBy(k => k.Beat));
                AutomateMixSpacePlace(group.Key, planned, replace: true);
            }
        }
        return jumps.Count;
    }

    /// <summary>The part of the arrangement a beat is in, for the "This part" scope — or a
    /// plain frame of eight beats either side of it when no part of the arrangement holds it.</summary>
    public (string Name, double Start, double End) AutoMixPartAt(double beat)
    {
        var section = AutoMixSectionsOf(Project)
            .FirstOrDefault(s => beat >= s.Start && beat < s.End);
        return section is null
            ? ("Here", Math.Max(0, beat - 8), beat + 8)
            : (section.Name, section.Start, section.End);
    }

    /// <summary>The heard findings that land in the part around a beat (see
    /// <see cref="AutoMixPartAt"/>) — what the cards there argue from.</summary>
    public IReadOnlyList<AutoMixFinding> AutoMixCardsHere(double beat)
    {
        var analysis = AutoMix;
        if (analysis is null) return [];
        var (_, start, end) = AutoMixPartAt(beat);
        var result = new List<AutoMixFinding>();
        result.AddRange(analysis.Findings.Where(
            f => AutoMixFindingStretches(f) is { Count: > 0 } at && at[0].Start >= start - 1e-9 && at[0].Start <= end + 1e-9));
        return result;
    }

    // --- Back to a log step ---------------------------------------------------

    /// <summary>Whether the Auto Mix Log line really has a spot in the Undo stack.</summary>
    public bool CanGoBackToAutoMixLog(int index) =>
        index >= 0 && index < AutoMixLog.Count
        && _logStates.TryGetValue(AutoMixLog[index], out var state)
        && _history.PastStates.Any(p => ReferenceEquals(p, state));

    /// <summary>Move the project back to the state before a log line's step, as one undoable
    /// step; the log stays as it reads. Entries restored from a saved log's text have no
    /// states and cannot be jumped to — they stay a record.</summary>
    public void GoBackToAutoMixLog(int index)
    {
        if (index < 0 || index >= AutoMixLog.Count)
            throw new ArgumentException($"No log line {index}.");
        if (!CanGoBackToAutoMixLog(index))
            throw new InvalidOperationException("That step is no longer in the Undo history.");
        string line = AutoMixLog[index];
        // Safe to index directly, because CanGoBackToAutoMixLog has just found this line's state.
        var state = _logStates[line];
        // Preview and compare end before the state is replaced, so neither is left running over
        // the restored project.
        EndAutoMixPreview();
        EndAutoMixCompare();
        Update(_ => state, BackToLogLabel);
        // The cached analysis is dropped because the project it described is gone.
        _autoMixCache = null;
        // The action is the second " · " field of the line, or the whole line when it has none.
        string action = line.Split(" · ") is { Length: >= 2 } parts ? parts[1] : line;
        LogAutoMix("Went back to before: " + action, null, null);
        RaiseChanged();
    }

    /// <summary>Swap two devices' places outright — their still positions and their keyframe
    /// paths. One undo step.</summary>
    public void SwapMixSpacePlaces(ulong a, ulong b)
    {
        RequireMixSpaceTrack(a);
        RequireMixSpaceTrack(b);
        if (a == b) throw new ArgumentException("Swap two different tracks.");

        // Both places and both paths are read before any write, since the writes below change
        // them.
        var placeA = MixSpacePlacementOf(a);
        var placeB = MixSpacePlacementOf(b);
        var keysA = MixSpaceKeyframesOf(a);
        var keysB = MixSpaceKeyframesOf(b);
        using (BeginUndoGroup(SwapPlacesLabel))
        {
            SetMixSpacePosition(a, placeB.Azimuth, placeB.Distance, placeB.Height, placeB.Width);
            SetMixSpacePosition(b, placeA.Azimuth, placeA.Distance, placeA.Height, placeA.Width);
            // Paths cross over. A track whose partner had no path loses its own, so neither keeps
            // stale motion.
            if (keysB.Count > 0) AutomateMixSpacePlace(a, keysB, replace: true);
            else if (keysA.Count > 0) ClearMixSpaceMotion(a);
            if (keysA.Count > 0) AutomateMixSpacePlace(b, keysA, replace: true);
            else if (keysB.Count > 0) ClearMixSpaceMotion(b);
        }
    }
}
