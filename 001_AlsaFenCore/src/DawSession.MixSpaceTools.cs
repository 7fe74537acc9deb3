using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>Mix Space tools the Mix Space commands call: pinning, copying, presets, mirror,
/// keyframes to markers, hearing a scene, the masking analysis and the tools built on it
/// (stages, Place All with the magnet, untangle, doubled pairs).</summary>
public sealed partial class DawSession
{
    /// <summary>Roles held to the middle: untangle and pairs leave them where they are.</summary>
    private static readonly AutoMixRole[] MixSpaceCentreRoles = [AutoMixRole.Kick, AutoMixRole.Bass, AutoMixRole.Snare, AutoMixRole.Vocal];

    /// <summary>The tracks with a Mix Space device, in project order.</summary>
    private List<TrackModel> PlacedMixSpaceTracks() => [.. MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null)];

    /// <summary>Pins a track where it stands (the tools that move many tracks leave it), or unpins it; one Undo step.</summary>
    public void SetMixSpacePinned(ulong trackId, bool pinned)
    {
        RequireMixSpaceTrack(trackId);
        if (IsSpacePinned(trackId) == pinned) return;
        UpdateTrack(trackId, t => t with { SpacePinned = pinned }, pinned ? "Pin in Mix Space" : "Unpin in Mix Space");
    }

    /// <summary>Puts one track's place on other tracks; returns how many took it. One Undo step.</summary>
    public int CopyMixSpacePlace(ulong from, IReadOnlyList<ulong> to)
    {
        RequireMixSpaceTrack(from);
        var p = MixSpacePlacementOf(from);
        int copied = 0;
        using (BeginUndoGroup("Copy Mix Space Place"))
            foreach (var id in to.Distinct())
            {
                if (id == from) continue;
                SetMixSpacePosition(id, p.Azimuth, p.Distance, p.Height, p.Width);
                copied++;
            }
        return copied;
    }

    /// <summary>Puts a track at one of the <see cref="PlacePresets"/>; one Undo step.</summary>
    public MixSpacePlacement PlaceMixSpacePreset(ulong trackId, string preset)
    {
        if (!PlacePresets.TryGetValue(preset ?? "", out var p))
            throw new ArgumentException($"Unknown preset '{preset}': {string.Join(", ", PlacePresets.Keys)}.");
        return SetMixSpacePosition(trackId, p.Azimuth, p.Distance, p.Height, p.Width);
    }

    /// <summary>Left for right: the given placed tracks (default every one) go to the mirrored
    /// azimuth, and a moving one has its keyframes mirrored; pinned tracks stay. One Undo step.</summary>
    public int MirrorMixSpace(IReadOnlyCollection<ulong>? trackIds = null)
    {
        var tracks = PlacedMixSpaceTracks().Where(t => !t.SpacePinned && (trackIds is null || trackIds.Contains(t.Id))).ToList();
        int mirrored = 0;
        using (BeginUndoGroup("Mirror Mix Space"))
            foreach (var track in tracks)
            {
                var keys = MixSpaceKeyframesOf(track.Id);
                if (keys.Count > 0)
                    AutomateMixSpacePlace(track.Id, [.. keys.Select(k => k with { Azimuth = k.Azimuth is { } az ? -az : null })]);
                else
                {
                    var (azimuth, distance, height, width) = MirroredPlace(MixSpacePlacementOf(track.Id));
                    SetMixSpacePosition(track.Id, azimuth, distance, height, width);
                }
                mirrored++;
            }
        return mirrored;
    }

    /// <summary>Moves a track's keyframes that lie within <paramref name="within"/> beats of a
    /// marker onto it (two on one marker: the later stays); returns how many moved. One Undo step.</summary>
    public int SnapMixSpaceKeysToMarkers(ulong trackId, double within = 2)
    {
        RequireMixSpaceTrack(trackId);
        if (!double.IsFinite(within) || within < 0) throw new ArgumentException("within must be a number of beats ≥ 0.");
        var keys = MixSpaceKeyframesOf(trackId);
        var markers = Project.Markers.Select(m => m.Start).ToList();
        if (keys.Count == 0 || markers.Count == 0) return 0;
        int moved = 0;
        var snapped = new List<MixSpaceKeyframe>();
        foreach (var key in keys.OrderBy(k => k.Beat))
        {
            var nearest = markers.OrderBy(m => Math.Abs(m - key.Beat)).First();
            if (Math.Abs(nearest - key.Beat) <= within && nearest != key.Beat)
            {
                snapped.Add(key with { Beat = nearest });
                moved++;
            }
            else snapped.Add(key);
        }
        if (moved == 0) return 0;
        // Two keyframes on one marker: the later one (in the old order) stays.
        var kept = snapped.GroupBy(k => k.Beat).Select(g => g.Last()).OrderBy(k => k.Beat).ToList();
        AutomateMixSpacePlace(trackId, kept);
        return moved;
    }

    /// <summary>The scene being heard against the mix, or null.</summary>
    public string? HearingMixSpaceScene => _hearingScene?.Item1;

    /// <summary>Hears a saved scene against the mix: its tracks go where it put them as one step
    /// that is taken back when the same name, another one or none comes next.</summary>
    public void HearMixSpaceScene(string? name, IReadOnlyCollection<ulong>? trackIds = null)
    {
        if (_hearingScene is var (heard, after))
        {
            _hearingScene = null;
            // The hearing step is taken back only while nothing was changed after it.
            if (after is not null && ReferenceEquals(Project, after)) Undo();
            if (name is null || name == heard)
            {
                RaiseChanged();
                return;
            }
        }
        if (name is null) return;
        var before = Project;
        RecallMixSpaceScene(name, trackIds);
        _hearingScene = (name, ReferenceEquals(Project, before) ? null! : Project);
        RaiseChanged();
    }

    /// <summary>Every placed track as a Mix Space object with its band levels (low, mid, high;
    /// default: as the last listening heard them), and the pairs that mask each other.</summary>
    public (IReadOnlyList<MixSpaceObject> Objects, IReadOnlyList<MixSpaceOverlap> Overlaps) MixSpaceAnalysis(
        Func<ulong, double[]>? bandsOf = null, Func<ulong, ulong, int, double>? together = null)
    {
        bandsOf ??= MixSpaceBandsHeard;
        List<MixSpaceObject> objects = [.. PlacedMixSpaceTracks().Select(t =>
        {
            var p = MixSpacePlacementOf(t.Id);
            return new MixSpaceObject(t.Id, t.Name, p.Azimuth, p.Distance, p.Height, p.Width, bandsOf(t.Id));
        })];
        return (objects, [.. MixSpaceMasking.Find(objects, together)]);
    }

    /// <summary>Moves each of <paramref name="candidates"/> that masks another placed track to the
    /// nearest free spot (the magnet); returns the moves.</summary>
    private List<MixSpaceMoved> MixSpaceMagnet(IReadOnlyCollection<ulong> candidates)
    {
        var moved = new List<MixSpaceMoved>();
        foreach (var id in candidates)
        {
            if (IsSpacePinned(id)) continue;
            var (objects, overlaps) = MixSpaceAnalysis();
            if (!overlaps.Any(o => o.A == id || o.B == id)) continue;
            var mine = objects.FirstOrDefault(o => o.TrackId == id);
            if (mine is null || MixSpaceMasking.FreeSpot(mine, objects, 40, null) is not { } spot) continue;
            SetMixSpacePosition(id, spot.Azimuth, spot.Distance);
            moved.Add(new MixSpaceMoved(id, mine.Name, spot.Azimuth, spot.Distance));
        }
        return moved;
    }

    /// <summary>Places every track whose role is known where a stage puts that role, then (with
    /// the magnet) moves one that masks another to a free spot; pinned tracks stay. One Undo step.</summary>
    public (int Placed, IReadOnlyList<MixSpaceMoved> Moved) ApplyMixSpaceStage(string stage, bool magnet = true)
    {
        if (!MixSpaceStages.TryGetValue(stage ?? "", out var places))
            throw new ArgumentException($"Unknown stage '{stage}': {string.Join(", ", MixSpaceStages.Keys)}.");
        var placed = new List<ulong>();
        using (BeginUndoGroup("Apply Mix Space Stage"))
        {
            foreach (var track in MixSpaceTracks.Where(t => !t.SpacePinned).ToList())
            {
                if (MixSpaceRoleOf(track.Id) is not { } role || !places.TryGetValue(role, out var p)) continue;
                SetMixSpacePosition(track.Id, p.Azimuth, p.Distance, p.Height, p.Width);
                placed.Add(track.Id);
            }
            var moved = magnet ? MixSpaceMagnet(placed) : [];
            return (placed.Count, moved);
        }
    }

    /// <summary>Adds Mix Space to every audio, MIDI and group track without it (each starts where
    /// its pan points, raised by its brightness with <paramref name="heights"/>); then, with the
    /// magnet, a newly placed track that masks another goes to the nearest free spot. One Undo step.</summary>
    public (int Placed, IReadOnlyList<MixSpaceMoved> Moved) PlaceAllInMixSpace(bool magnet = true, bool heights = true)
    {
        var fresh = MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is null && !t.SpacePinned).Select(t => t.Id).ToList();
        using (BeginUndoGroup("Place All in Mix Space"))
        {
            foreach (var id in fresh)
            {
                var start = MixSpacePlacementOf(id);
                double? height = null;
                if (heights)
                {
                    // Brighter tracks stand higher: the high band against the low one, −1…3 m.
                    var bands = MixSpaceBandsHeard(id);
                    if (bands[0] > StemFeatures.SilentLufs || bands[2] > StemFeatures.SilentLufs)
                        height = Math.Clamp((bands[2] - bands[0]) / 10, -1, 3);
                }
                SetMixSpacePosition(id, start.Azimuth, start.Distance, height);
            }
            var moved = magnet ? MixSpaceMagnet(fresh) : [];
            return (fresh.Count, moved);
        }
    }

    /// <summary>Spreads doubled parts (two placed tracks of one role, not held to the middle, whose
    /// bands the last listening heard within 3 dB of each other) to both sides at the same distance
    /// and height. One Undo step.</summary>
    public IReadOnlyList<(ulong Left, ulong Right, double Azimuth)> SpreadMixSpacePairs()
    {
        var candidates = PlacedMixSpaceTracks()
            .Where(t => !t.SpacePinned && MixSpaceRoleOf(t.Id) is { } role && !MixSpaceCentreRoles.Contains(role))
            .Select(t => (Track: t, Role: MixSpaceRoleOf(t.Id)!.Value, Bands: MixSpaceBandsHeard(t.Id)))
            .Where(c => c.Bands.Any(b => b > StemFeatures.SilentLufs))
            .ToList();
        var pairs = new List<(ulong Left, ulong Right, double Azimuth)>();
        var used = new HashSet<ulong>();
        using (BeginUndoGroup("Spread Mix Space Pairs"))
            for (int i = 0; i < candidates.Count; i++)
            {
                var a = candidates[i];
                if (used.Contains(a.Track.Id)) continue;
                var b = candidates.Skip(i + 1).FirstOrDefault(c => !used.Contains(c.Track.Id) && c.Role == a.Role
                    && c.Bands.Zip(a.Bands).All(x => Math.Abs(x.First - x.Second) <= 3));
                if (b.Track is null) continue;
                used.Add(a.Track.Id);
                used.Add(b.Track.Id);
                var pa = MixSpacePlacementOf(a.Track.Id);
                var pb = MixSpacePlacementOf(b.Track.Id);
                double azimuth = Math.Clamp(Math.Max(30, Math.Max(Math.Abs(pa.Azimuth), Math.Abs(pb.Azimuth))), 0, JumpDegrees);
                double distance = (pa.Distance + pb.Distance) / 2, height = (pa.Height + pb.Height) / 2;
                // The one already further left stays on the left.
                var (left, right) = pa.Azimuth <= pb.Azimuth ? (a.Track.Id, b.Track.Id) : (b.Track.Id, a.Track.Id);
                SetMixSpacePosition(left, -azimuth, distance, height);
                SetMixSpacePosition(right, azimuth, distance, height);
                pairs.Add((left, right, azimuth));
            }
        return pairs;
    }
}
