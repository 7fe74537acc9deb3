/*
 * Drag payload naming clips by track and clip id within a source session. It records the project
 * generation when created. IsValid holds only while that generation is unchanged, the list is
 * non-empty, and each clip still exists on its track or among its session clips.
 */
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Infrastructure;

public sealed record ProjectClipDrag(DawSession Source, IReadOnlyList<(ulong Track, ulong Clip)> Clips)
{
    public long Generation { get; } = Source.ProjectGeneration;

    public bool IsValid
        => Generation == Source.ProjectGeneration
        && Clips.Count > 0
        && Clips.All(c =>
            Source.Project.FindTrack(c.Track) is { } t
            && (t.FindClip(c.Clip) is not null
                || t.SessionClips.Values.Any(s => s.Clip.Id == c.Clip)));
}
