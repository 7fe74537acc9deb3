using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>Per-section ON/OFF: two sections can only sound differently when a track's clips are turned off in one of them.</summary>
public static class ArrangementLayers
{
    /// <summary>Tolerance for comparing beat positions: a clip that already starts at a marker edge must not grow an empty
    /// sliver on the other side.</summary>
    const double Eps = 1e-9;

    /// <summary>Turn one track's clips on or off over beats [from, to): clips that STRADDLE an edge put their outside part
    /// back, each piece keeping its own switch — splitting is lossless, so switching a section off and on again remembers
    /// exactly what it was.</summary>
    public static Project SetEnabled(Project p, ulong trackId, double from, double to, bool enabled)
    {
        var index = p.IndexOfTrack(trackId);
        if (index < 0)
        {
            throw new ArgumentException("Unknown track.");
        }
        var track = p.Tracks[index];
        // Only a clip whose switch must CHANGE inside the range can be reshaped, so a project with nothing to switch stays the
        // same value.
        if (!track.Clips.Any(c => c.Enabled != enabled && c.Start < to - Eps && c.End > from + Eps))
        {
            return p;
        }
        var ids = p.NextClipId;
        var rebuilt = ImmutableList.CreateBuilder<ClipModel>();
        foreach (var clip in track.Clips)
        {
            // Already in the wanted state, or entirely outside the range: untouched.
            if (clip.Enabled == enabled || clip.Start >= to - Eps || clip.End <= from + Eps)
            {
                rebuilt.Add(clip);
                continue;
            }
            var middle = clip;
            // The head outside the range keeps its old switch; if Split yields nothing the whole
            // clip is switched.
            if (middle.Start < from - Eps && middle.Split(from, ids, p.Tempo, p.TempoMap) is var (head, rest))
            {
                rebuilt.Add(head);
                middle = rest;
                ids++;
            }
            // Split at `to` only after the head is gone, so the middle piece is exactly the part
            // inside the range.
            if (middle.End > to + Eps && middle.Split(to, ids, p.Tempo, p.TempoMap) is var (inside, tail))
            {
                rebuilt.Add(tail);
                middle = inside;
                ids++;
            }
            rebuilt.Add(middle with { Enabled = enabled });
        }
        // Splits append pieces out of order, so the list is re-sorted by start.
        return p with { Tracks = p.Tracks.SetItem(index, track with { Clips = rebuilt.ToImmutableList().OrderBy(c => c.Start).ToImmutableList() }),
                        NextClipId = ids };
    }

    /// <summary>Put a section's material into another one: the donor's enabled clips inside IT, tiled from the start of the
    /// target — a section is treated as a loop of its own length. New clips get fresh ids.</summary>
    public static Project Repeat(Project p, ulong trackId, ArrangementMarker donor, double from, double to)
    {
        var index = p.IndexOfTrack(trackId);
        if (index < 0)
        {
            throw new ArgumentException("Unknown track.");
        }
        var track = p.Tracks[index];
        // Unlike the checks elsewhere, no Eps here: a clip touching the donor edge by a hair is
        // still a source.
        var source = track.Clips.Where(c => c.Enabled && c.Start < donor.End && c.End > donor.Start).ToList();
        if (source.Count == 0)
        {
            return p;
        }
        var ids = p.NextClipId;
        var built = track.Clips.ToBuilder();
        // Tiles of the donor length; e.g. an 8-beat donor into a 20-beat range gives copies of 8,
        // 8 and 4 beats.
        for (var start = from; start < to - Eps; start += donor.Length)
        {
            // The last tile is cut short, so only the donor's first `length` beats are sliced into
            // it.
            var length = Math.Min(donor.Length, to - start);
            foreach (var clip in source)
            {
                // Slice clips OUT of the donor, restart at the repeat's own clock, and keep only what falls inside this copy.
                if (clip.Slice(donor.Start, donor.Start + length, p.Tempo, p.TempoMap) is { } piece)
                {
                    // Shift from the donor clock to this tile's start; each piece takes the next
                    // fresh id, and NextClipId is advanced past them.
                    built.Add(piece with { Id = ids++, Start = start + piece.Start - donor.Start });
                }
            }
        }
        return p with { Tracks = p.Tracks.SetItem(index, track with { Clips = built.ToImmutableList().OrderBy(c => c.Start).ToImmutableList() }),
                        NextClipId = ids };
    }

    /// <summary>The section a layer's material comes from: the one, other than <paramref name="except"/>, where this track
    /// has the highest layer energy. Null when no other section carries the track.</summary>
    public static ArrangementMarker? Donor(Project p, TrackModel track, TrackRole role, ulong except)
    {
        ArrangementMarker? donor = null;
        // A strict comparison, so ties go to the first section.
        var best = Eps;
        foreach (var section in EnergyTargets.Sections(p))
        {
            if (section.Id == except)
            {
                continue;
            }
            var energy = ArrangementEnergy.LayerEnergy(track, role, section);
            if (energy > best + Eps)
            {
                best = energy;
                donor = section;
            }
        }
        return donor;
    }

    /// <summary>One cell of the arrangement matrix, as an event: track × section × on/off. Switching OFF disables the track's
    /// clips over the section. Switching ON re-enables disabled clips there, and where the track has no clips in the section
    /// it repeats the material of its <see cref="Donor"/> section into it.</summary>
    public static Project SetLayer(Project p, ulong trackId, ulong markerId, bool on, Func<TrackModel, TrackRole> roleOf)
    {
        var track = p.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (!track.HasClips)
        {
            // Any track without clips is named a group or a return, taking IsGroup as the only
            // other case.
            throw new ArgumentException(track.Name + " is a " + (track.IsGroup ? "group" : "return") + ": it has no clips to turn on or off.");
        }
        // A frozen track's clips are no longer the sound, so they are not reshaped.
        if (track.IsFrozen)
        {
            throw new ArgumentException(track.Name + " is frozen: unfreeze it to change its clips.");
        }
        var section = p.Markers.FirstOrDefault(m => m.Id == markerId) ?? throw new ArgumentException($"Unknown section id {markerId}.");
        if (!section.IsSection)
        {
            throw new ArgumentException(section.Name + " is a point marker, not a section: give it a length.");
        }
        if (!on)
        {
            return SetEnabled(p, trackId, section.Start, section.End, false);
        }
        // Uses Eps like SetEnabled, so a clip merely touching the section edge counts as outside.
        var clips = track.Clips.Where(c => c.Start < section.End - Eps && c.End > section.Start + Eps).ToList();
        if (clips.Any(c => !c.Enabled))
        {
            // Any disabled clip means turning on just re-enables; no material is copied in even if
            // parts of the section are empty.
            return SetEnabled(p, trackId, section.Start, section.End, true);
        }
        if (clips.Count > 0)
        {
            return p; // already on where it has clips: nothing to turn on, and not an error.
        }
        // No pattern of its own here, but another section's: the fit PLACES it there. Without one there is nothing to be on.
        var donor = Donor(p, track, roleOf(track), section.Id) ?? throw new ArgumentException(
            track.Name + " plays in no other section: there is nothing to bring into " + section.Name + ".");
        // Repeat copies into the whole section, tiling the donor over its length.
        return Repeat(p, trackId, donor, section.Start, section.End);
    }
}
