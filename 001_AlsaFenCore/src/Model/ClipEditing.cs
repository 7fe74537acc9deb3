using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>
/// Clip placement: what "putting a clip here" means beyond listing it. A clip may not
/// overlap another on the same track, and moving one where another sits must make room
/// the way a daw does: whatever was there is cut where it's hit, or swallowed whole if
/// the clip covers it.
/// </summary>
public static class ClipEditing
{
    /// <summary>The track's clips with <paramref name="clip"/> placed on it, resolving any clip it lands on.</summary>
    public static ImmutableList<ClipModel> Place(
        ImmutableList<ClipModel> clips, ClipModel clip, Func<ulong> nextClipId, double tempo, TempoMapModel? map = null,
        bool preserveCrossfades = true)
    {
        // The builder collects the surviving clips in input order; sorting happens once at the
        // end.
        var kept = ImmutableList.CreateBuilder<ClipModel>();
        foreach (var other in clips)
        {
            // The incoming clip may already be on the track when it is being moved, so its old
            // copy is dropped rather than cut against itself.
            if (other.Id == clip.Id) continue;
            // An audio clip that crossfades with the incoming one stays whole, as long as no other clip
            // sits inside the fade.
            if (preserveCrossfades
                && other is AudioClipModel otherAudio
                && clip is AudioClipModel incomingAudio
                && (AudioCrossfade.Between(otherAudio, incomingAudio) ?? AudioCrossfade.Between(incomingAudio, otherAudio)) is { } fade
                && clips.Where(c => c.Id != other.Id && c.Id != clip.Id)
                    .All(c => c.End <= fade.Start + 1e-8 || c.Start >= fade.End - 1e-8))
            {
                // A crossfade partner is kept unchanged even though it overlaps, which is what
                // lets the fade exist at all.
                kept.Add(other);
                continue;
            }
            // Clips that only touch at an edge count as not overlapping and are kept whole.
            if (other.End <= clip.Start || other.Start >= clip.End) { kept.Add(other); continue; }

            // The part of this clip before the incoming one keeps its time; the part after keeps theirs too,
            // so the sound doesn't jump just because it had to move out of the way.
            if (other.Start < clip.Start && clip.Start - other.Start >= 0.0625)
                kept.Add(other.Split(clip.Start, other.Id, tempo, map)?.Item1 ?? other.Slice(other.Start, clip.Start, tempo, map)!);
            // A remainder shorter than 0.0625 seconds is dropped instead of kept, so a clip barely
            // covered on one side is swallowed on that side.
            if (other.End > clip.End && other.End - clip.End >= 0.0625)
            {
                // The tail keeps the original clip's id unless the head was also kept, so the id
                // is never used twice.
                var tail = other.TrimStart(clip.End, tempo, map);
                // What was first stays first: the tail only gets a new identity when the clip also reached
                // in front of the incoming one.
                if (other.Start < clip.Start) tail = tail with { Id = nextClipId() };
                kept.Add(tail);
            }
        }
        // The incoming clip goes in last and is never cut; every other clip yields to it.
        kept.Add(clip);
        // The result is ordered by start time; clips with equal starts keep their relative order
        // because OrderBy is stable.
        return kept.ToImmutable().OrderBy(c => c.Start).ToImmutableList();
    }

    /// <summary>Shorten a clip to <paramref name="newLength"/> seconds without changing its start time.</summary>
    public static ClipModel TrimEnd(ClipModel clip, double newLength)
    {
        // Lengths below 0.0625 seconds are raised to it, so a zero or negative request still
        // leaves a clip 0.0625 seconds long.
        var trimmed = Math.Max(0.0625, newLength);
        // Only an audio clip carries a source pitch window to adjust; any other clip just takes
        // the new length.
        if (clip is not AudioClipModel audio) return clip with { Length = trimmed };
        // The pitch window is reset to span the whole trimmed length, from 0 to the new end.
        return (audio with { Length = trimmed }).WithSourcePitchWindow(0, trimmed);
    }
}
