using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Untangle ──────────────

    /// <summary>
    /// How much the placed sounds mask each other: every overlap
    /// (<see cref="MixSpaceMasking.Find"/>) weighed by how far the two levels meet in its band.
    /// </summary>
    private static double MaskingScore(IReadOnlyList<MixSpaceObject> objects)
    {
        var byId = objects.ToDictionary(o => o.TrackId);
        return Math.Round(MixSpaceMasking.Find(objects, null)
            .Sum(o => MixSpaceMasking.BandConflict(byId[o.A].Bands[o.Band], byId[o.B].Bands[o.Band])), 3);
    }

    /// <summary>
    /// Finds places for all placed tracks at once where they mask each other least, moving them
    /// as little as that allows. Tracks held to the middle (kick, bass, snare, vocal), pinned
    /// tracks and tracks with motion stay. Each free track in turn, worst first, tries turns of
    /// 10° steps up to 60° either way and 25 % nearer or further, and takes the place that lowers
    /// the masking most (the smallest move among equals); three passes at most. With
    /// <paramref name="apply"/> the moves are made as one undo step. Returns the masking score
    /// before and after and the tracks moved.
    /// </summary>
    public (double Before, double After, IReadOnlyList<MixSpaceUntangled> Moved) UntangleMixSpace(bool apply = true)
    {
        var tracks = MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null).ToList();
        var objects = tracks.Select(t =>
        {
            var place = MixSpacePlacementOf(t.Id);
            return new MixSpaceObject(t.Id, t.Name, place.Azimuth, place.Distance, place.Height, place.Width,
                MixSpaceBandsHeard(t.Id));
        }).ToList();
        var start = objects.ToDictionary(o => o.TrackId);
        double before = MaskingScore(objects);
        var free = tracks.Where(t => !IsSpacePinned(t.Id) && MixSpaceKeyframesOf(t.Id).Count == 0
                                     && MixSpaceRoleOf(t.Id) is not (AutoMixRole.Kick or AutoMixRole.Bass
                                         or AutoMixRole.Snare or AutoMixRole.Vocal))
            .Select(t => t.Id).ToHashSet();
        double score = before;
        for (int pass = 0; pass < 3 && score > 0; pass++)
        {
            bool improved = false;
            // The tracks in most overlaps go first.
            var overlaps = MixSpaceMasking.Find(objects, null);
            foreach (ulong id in free.OrderByDescending(id => overlaps.Count(o => o.A == id || o.B == id)).ThenBy(id => id))
            {
                int index = objects.FindIndex(o => o.TrackId == id);
                var origin = start[id];
                MixSpaceObject best = objects[index];
                double bestScore = score, bestMove = double.MaxValue;
                foreach (int turn in Enumerable.Range(-6, 13))
                    foreach (double factor in new[] { 1.0, 0.8, 1.25 })
                    {
                        if (turn == 0 && factor == 1.0) continue;
                        var candidate = objects[index] with
                        {
                            Azimuth = Math.Clamp(objects[index].Azimuth + turn * 10, -90, JumpDegrees),
                            Distance = Math.Clamp(Math.Round(objects[index].Distance * factor, 3), 0.5, 40),
                        };
                        var trial = objects.ToList();
                        trial[index] = candidate;
                        double trialScore = MaskingScore(trial);
                        double move = Math.Abs(candidate.Azimuth - origin.Azimuth) / 10
                                      + Math.Abs(Math.Log(candidate.Distance / Math.Max(origin.Distance, 0.5)));
                        if (trialScore < bestScore - 1e-9 || Math.Abs(trialScore - bestScore) < 1e-9 && trialScore < score && move < bestMove)
                            (best, bestScore, bestMove) = (candidate, trialScore, move);
                    }
                if (bestScore < score - 1e-9)
                {
                    objects[index] = best;
                    score = bestScore;
                    improved = true;
                }
            }
            if (!improved) break;
        }
        var moved = objects.Where(o => start[o.TrackId] is var from
                                       && (Math.Abs(from.Azimuth - o.Azimuth) > 1e-9 || Math.Abs(from.Distance - o.Distance) > 1e-9))
            .Select(o => new MixSpaceUntangled(o.TrackId, o.Name, start[o.TrackId].Azimuth, o.Azimuth,
                start[o.TrackId].Distance, o.Distance))
            .ToList();
        if (apply && moved.Count > 0)
            using (BeginUndoGroup(UntangleLabel))
                foreach (var m in moved)
                    SetMixSpacePosition(m.TrackId, m.ToAzimuth, m.ToDistance);
        return (before, score, moved);
    }
}
