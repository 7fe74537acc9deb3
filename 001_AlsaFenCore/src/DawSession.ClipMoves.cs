/*
 * Clip edits for the session: moving several clips at once, resizing, trimming the start, slipping
 * audio content, duplicating and splitting. Each public method first reads and checks the current
 * project, then writes through UpdateTrack, PlaceClip, UpdateSessionClip or Update, each call
 * carrying a step label. MoveClips wraps all of its writes in one undo group and uses the private
 * automation helpers so that automation points inside a moved clip's old span travel with it.
 * Those helpers never mutate a track; they return new TrackModel records built with `with`.
 * Resize, trim and split can first snap their beat to a nearby zero crossing of the clip's audio
 * when SnapToZeroCrossing is on.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Moves one or more clips as one undo step. Automation under each moved clip moves with it,
    /// within its track or over to the target track.
    /// </summary>
    public void MoveClips(IReadOnlyList<(ulong TrackId, ulong ClipId, double NewStart, ulong? NewTrackId)> moves)
    {
        // An empty list is a no-op; a single move is handed to MoveClip and takes no part in the
        // batch logic below.
        if (moves.Count == 0) return;
        if (moves.Count == 1)
        {
            var (trackId, clipId, newStart, newTrackId) = moves[0];
            MoveClip(trackId, clipId, newStart, newTrackId);
            return;
        }

        // Every move is checked in this loop before anything is written, so a bad track id, a
        // wrong track type or an invalid range throws while the project is still unchanged.
        var prepared = new List<(ulong SrcId, ClipModel Clip, double NewStart, ulong TgtId, double Delta)>();
        foreach (var (trackId, clipId, newStart, newTrackId) in moves)
        {
            var clip = RequireClip(trackId, clipId);
            var tgtId = newTrackId ?? trackId;
            var tgtTrack = Project.FindTrack(tgtId);
            if (tgtTrack == null)
                throw new ArgumentException($"Unknown track id {tgtId}.");
            var audioClip = clip as AudioClipModel;
            var expectedType = audioClip != null ? TrackType.Audio : TrackType.Midi;
            if (tgtTrack.Type != expectedType)
                throw new ArgumentException(audioClip != null ? "Audio clips can only be moved to audio tracks." : "MIDI clips can only be moved to MIDI tracks.");
            ValidateClipRange(newStart, clip.Length);
            // Delta is taken from the clip's current start, for example start 4 and new start 10
            // gives 6, and it shifts the automation carried with the clip.
            var delta = newStart - clip.Start;
            prepared.Add((trackId, clip, newStart, tgtId, delta));
        }
        // If every delta is below 1e-9 and no clip changes track, nothing changes and no undo group is opened.
        if (prepared.All(p => Math.Abs(p.Delta) < 1e-9 && p.TgtId == p.SrcId)) return;

        using (BeginUndoGroup("Move Clips"))
        {
            // Work is grouped by source track so each track's automation is rewritten once for all
            // of its moved clips.
            foreach (var srcId in prepared.Select(p => p.SrcId).Distinct().ToList())
            {
                var movesForTrack = prepared.Where(p => p.SrcId == srcId).ToList();
                var idsToRemove = movesForTrack.Select(p => p.Clip.Id).ToHashSet();

                // Clips staying on their track with no real shift are left out, so their
                // automation is not touched.
                var sameTrackRanges = movesForTrack
                    .Where(p => p.TgtId == p.SrcId && Math.Abs(p.Delta) >= 1e-9)
                    .Select(p => (p.Clip.Start, p.Clip.End, p.Delta)).ToList();
                if (sameTrackRanges.Count > 0)
                    UpdateTrack(srcId, t => MoveAutomationInRanges(t, sameTrackRanges), "Move Clips");

                // Cross-track moves are grouped by target track, and FindTrack runs after the
                // same-track shift above, so the transfer sees that updated source track.
                foreach (var cross in movesForTrack.Where(p => p.TgtId != p.SrcId).GroupBy(p => p.TgtId))
                {
                    var tgtId = cross.Key;
                    var ranges = cross.Select(p => (p.Clip.Start, p.Clip.End, p.Delta)).ToList();
                    var (newSrc, newTgt) = TransferAutomationInRanges(Project.FindTrack(srcId)!, Project.FindTrack(tgtId)!, ranges);
                    UpdateTrack(srcId, _ => newSrc, "Move Clips");
                    UpdateTrack(tgtId, _ => newTgt, "Move Clips");
                }

                // Moved clips are removed from every source track before any clip is placed, so
                // placement sees tracks without the old copies of any moved clip.
                UpdateTrack(srcId, t => t with { Clips = t.Clips.RemoveAll(c => idsToRemove.Contains(c.Id)) }, "Move Clips");
            }

            foreach (var (_, clip, newStart, tgtId, _) in prepared)
            {
                var moved = clip with { Start = newStart };
                PlaceClip(tgtId, moved, "Move Clips");
            }
        }

        // Selection uses the target track with each clip's unchanged id.
        SelectClips(prepared.Select(p => (p.TgtId, p.Clip.Id)));
    }

    private static TrackModel MoveAutomationInRange(TrackModel track, double oldStart, double oldEnd, double delta)
        => MoveAutomationInRanges(track, new[] { (oldStart, oldEnd, delta) });

    /// <summary>
    /// Shifts automation points lying within each clip's old span by that range's delta, with a
    /// tolerance of 1e-9 beats at each edge.
    /// </summary>
    private static TrackModel MoveAutomationInRanges(TrackModel track, IReadOnlyList<(double OldStart, double OldEnd, double Delta)> ranges)
    {
        if (track.Automation.Count == 0 || ranges.Count == 0) return track;
        const double eps = 1e-9;

        var activeRanges = ranges.Where(r => Math.Abs(r.Delta) >= eps).ToList();
        // Filtering out zero deltas also makes the default-tuple check below mean "no match",
        // because any real match has a non-zero delta.
        if (activeRanges.Count == 0) return track;

        var newLanes = System.Collections.Immutable.ImmutableList.ToImmutableList(
            track.Automation.Select(lane =>
            {
                // Shift points that fall inside each move range. Adjacent clip regions
                // keep a point exactly on the boundary, so first-match avoids double-moving.
                var shifted = new List<AutomationPoint>();
                foreach (var pt in lane.Points)
                {
                    var match = activeRanges.FirstOrDefault(rng =>
                        pt.Beat >= rng.OldStart - eps && pt.Beat <= rng.OldEnd + eps);
                    if (match != default((double, double, double)))
                    {
                        // Shifted points are clamped at beat 0, for example a point at 1 with
                        // delta -3 lands at 0.
                        double nb = Math.Max(0, pt.Beat + match.Delta);
                        shifted.Add(pt with { Beat = nb });
                    }
                }
                // Lanes with nothing in any range are returned unchanged.
                if (shifted.Count == 0) return lane;

                // Points already sitting in a range's destination span are dropped, so the moved
                // points replace them. With range 4..8 and delta 4, a point at 6 moves to 10, a
                // point already at 10 is dropped, and a point at 2 stays.
                var unmoved = lane.Points.Where(p =>
                    !activeRanges.Any(rng => p.Beat >= rng.OldStart - eps && p.Beat <= rng.OldEnd + eps) &&
                    !activeRanges.Any(rng => p.Beat >= rng.OldStart + rng.Delta - eps && p.Beat <= rng.OldEnd + rng.Delta + eps));
                var allPoints = unmoved.Concat(shifted);
                return lane with { Points = AutomationLane.Sort(allPoints) };
            }));
        return track with { Automation = newLanes };
    }

    private static (TrackModel Source, TrackModel Target) TransferAutomationInRange(TrackModel source, TrackModel target, double oldStart, double oldEnd, double delta)
        => TransferAutomationInRanges(source, target, new[] { (oldStart, oldEnd, delta) });

    /// <summary>
    /// Removes points within the ranges from each source lane and adds their shifted copies to the
    /// target lane of the same automation target. Source lanes are kept even when emptied. Target
    /// lanes must have distinct targets, since ToDictionary throws on duplicate keys.
    /// </summary>
    private static (TrackModel Source, TrackModel Target) TransferAutomationInRanges(TrackModel source, TrackModel target, IReadOnlyList<(double OldStart, double OldEnd, double Delta)> ranges)
    {
        if (source.Automation.Count == 0 || ranges.Count == 0) return (source, target);
        const double eps = 1e-9;

        var srcBuilder = System.Collections.Immutable.ImmutableList.CreateBuilder<AutomationLane>();
        var tgtMap = target.Automation.ToDictionary(l => l.Target);

        foreach (var lane in source.Automation)
        {
            var pointsToMove = new List<AutomationPoint>();
            foreach (var pt in lane.Points)
            {
                var match = ranges.FirstOrDefault(rng =>
                    pt.Beat >= rng.OldStart - eps && pt.Beat <= rng.OldEnd + eps);
                if (match != default((double, double, double)))
                {
                    double nb = Math.Max(0, pt.Beat + match.Delta);
                    pointsToMove.Add(pt with { Beat = nb });
                }
            }
            var remaining = System.Collections.Immutable.ImmutableList.ToImmutableList(
                lane.Points.Where(p =>
                    !ranges.Any(rng => p.Beat >= rng.OldStart - eps && p.Beat <= rng.OldEnd + eps)));
            srcBuilder.Add(lane with { Points = remaining });

            if (pointsToMove.Count > 0)
            {
                if (tgtMap.TryGetValue(lane.Target, out var existing))
                {
                    // Existing target points inside a destination span are dropped before the
                    // moved points are merged in and sorted.
                    var tgtBase = existing.Points.Where(p =>
                        !ranges.Any(rng => p.Beat >= rng.OldStart + rng.Delta - eps && p.Beat <= rng.OldEnd + rng.Delta + eps));
                    tgtMap[lane.Target] = existing with { Points = AutomationLane.Sort(tgtBase.Concat(pointsToMove)) };
                }
                else if (lane.Target.Kind == AutomationKind.Volume || lane.Target.Kind == AutomationKind.Pan)
                {
                    tgtMap[lane.Target] = new AutomationLane(lane.Target, AutomationLane.Sort(pointsToMove));
                }
            }
        }

        return (source with { Automation = srcBuilder.ToImmutable() },
                target with { Automation = System.Collections.Immutable.ImmutableList.ToImmutableList(tgtMap.Values) });
    }

    public void ResizeClip(ulong trackId, ulong clipId, double newLength)
    {
        var clip = RequireEditableClip(trackId, clipId);
        // Samples are loaded so the zero-crossing search has data; a load failure is swallowed and
        // the search still runs. The snapped end is kept at least 0.0625 beats after the clip
        // start.
        if (SnapToZeroCrossing && clip is AudioClipModel zc0)
        {
            try { Samples.Load(zc0.FilePath); } catch { }
            double endBeat = clip.Start + newLength;
            double snappedEnd = Editing.ZeroCrossing.FindNearest(Engine, Samples, zc0, endBeat, Project.Tempo, 0.015);
            newLength = Math.Max(0.0625, snappedEnd - clip.Start);
        }
        ValidateClipRange(clip.Start, newLength);
        // A stretched, warped audio clip is rescaled instead of trimmed. Warp markers, fades and
        // gain-envelope points are multiplied by the length ratio: length 4 to 6 gives ratio 1.5,
        // so a marker at beat 2 moves to 3 and a 0.5 fade becomes 0.75.
        if (clip is AudioClipModel { Stretch: true, IsWarped: true } stretchedWarped)
        {
            double ratio = newLength / clip.Length;
            var resized = stretchedWarped with
            {
                Length = newLength,
                WarpMarkers = System.Collections.Immutable.ImmutableList.ToImmutableList(
                    stretchedWarped.WarpMarkers.Select(m => m with { Beat = m.Beat * ratio })),
                FadeIn = stretchedWarped.FadeIn * ratio,
                FadeOut = stretchedWarped.FadeOut * ratio,
                GainEnvelope = System.Collections.Immutable.ImmutableList.ToImmutableList(
                    stretchedWarped.GainEnvelope.Select(p => p with { Beat = p.Beat * ratio })),
            };
            var sourceTrack = Project.FindTrack(trackId)!;
            // When no session slot holds this clip id, the default entry has a null Value and the
            // clip is placed on the arrangement instead.
            var sessionEntry = sourceTrack.SessionClips.FirstOrDefault(kv => kv.Value.Clip.Id == clipId);
            var sessionClip = sessionEntry.Value;
            if (sessionClip != null)
            {
                var sceneId = sessionEntry.Key;
                var adjusted = sessionClip with
                {
                    Clip = resized with { Start = 0 },
                    Automation = System.Collections.Immutable.ImmutableList.ToImmutableList(
                        sessionClip.Automation.Select(l => l with
                        {
                            Points = System.Collections.Immutable.ImmutableList.ToImmutableList(
                                l.Points.Select(p => p with { Beat = p.Beat * ratio })),
                        })),
                };
                UpdateSessionClip(trackId, sceneId, adjusted, "Stretch Audio Clip");
            }
            else
            {
                PlaceClip(trackId, resized, "Stretch Audio Clip");
            }
            return;
        }
        // The MaxClipLength cap applies only to this plain trim path, not to the stretched branch
        // above.
        double? maxLen = MaxClipLength(trackId, clipId);
        if (maxLen != null)
            newLength = Math.Min(newLength, maxLen.Value);
        PlaceClip(trackId, ClipEditing.TrimEnd(clip, newLength), "Resize Clip");
    }

    public void TrimClipStart(ulong trackId, ulong clipId, double newStart)
    {
        var clip = RequireClip(trackId, clipId);
        if (SnapToZeroCrossing && clip is AudioClipModel zc0)
        {
            try { Samples.Load(zc0.FilePath); } catch { }
            newStart = Editing.ZeroCrossing.FindNearest(Engine, Samples, zc0, newStart, Project.Tempo, 0.015);
        }
        // The new start must be finite, non-negative and leave at least 0.0625 beats before the
        // clip end. For example, with end 8 a start of 7.95 leaves 0.05 and throws.
        if (!double.IsFinite(newStart) || newStart < 0 || clip.End - newStart < 0.0625)
            throw new ArgumentException("Clip start must be >= 0 and before the clip end.");
        PlaceClip(trackId, clip.TrimStart(newStart, Project.Tempo, Project.TempoMap), "Resize Clip");
    }

    public void SlipClip(ulong trackId, ulong clipId, double delta)
    {
        var clip = RequireClip(trackId, clipId);
        if (clip is not AudioClipModel audio)
            throw new ArgumentException("Only audio clip content can be slipped.");
        if (!double.IsFinite(delta))
            throw new ArgumentException("Slip amount must be a number.");
        // The audio duration comes from the sample cache only if the file is already there;
        // otherwise Slip receives null.
        double? audioDuration = Samples.TryGet(audio.FilePath, out var info) ? info.Item2.Duration : null;
        var slipped = audio.Slip(delta, Project.Tempo, audioDuration);
        // A slip that leaves the clip equal to the original records no undo step.
        if (slipped == audio) return;
        UpdateTrack(trackId, t => t with { Clips = t.Clips.Replace(audio, slipped) }, "Slip Clip Content");
    }

    /// <summary>Duplicates a clip: a new clip (new id) butted up against the original on the same track.</summary>
    public ulong DuplicateClip(ulong trackId, ulong clipId)
    {
        var clip = RequireClip(trackId, clipId);
        // The copy takes the project's next clip id and starts exactly at the original's end.
        ulong newId = Project.NextClipId;
        PlaceClip(trackId, clip with { Id = newId, Start = clip.End }, "Duplicate Clip");
        SelectClip(trackId, newId);
        return newId;
    }

    /// <summary>Splits a clip at a beat into two clips (one undo step). Returns the new right clip's id.</summary>
    public ulong? SplitClip(ulong trackId, ulong clipId, double beat)
    {
        var clip = RequireClip(trackId, clipId);
        if (SnapToZeroCrossing && clip is AudioClipModel zc1)
        {
            try { Samples.Load(zc1.FilePath); } catch { }
            beat = Editing.ZeroCrossing.FindNearest(Engine, Samples, zc1, beat, Project.Tempo, 0.015);
        }
        // The right part gets the next clip id. Removing the original, adding both parts sorted by
        // start and advancing NextClipId happen in one Update, so they form one undo step. For
        // example, NextClipId 17 gives the right clip id 17 and leaves NextClipId at 18.
        ulong rightId = Project.NextClipId;
        var parts = clip.Split(beat, rightId, Project.Tempo, Project.TempoMap);  // (left, right) or null
        // When Split returns null, nothing is written and the caller gets null.
        if (parts == null) return null;
        var cParts = ((ClipModel Left, ClipModel Right))parts;
        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks, t => t.Id == trackId
                ? t with { Clips = t.Clips.RemoveAll(c => c.Id == clipId).Add(cParts.Left).Add(cParts.Right).OrderBy(c => c.Start).ToImmutableList() }
                : t),
            NextClipId = rightId + 1,
        }, "Split Clip");
        return rightId;
    }
}
