using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Edit passes ──────────────

    /// <summary>
    /// Drops the clip effects of session clips that are gone: an effect rendering a scene's clip
    /// stays only while its track still has a clip in that scene. Same instance when nothing goes.
    /// </summary>
    private static Project PruneClipEffects(Project project)
    {
        var tracks = MapTracks(project.Tracks, t =>
        {
            if (t.ClipEffects.Count == 0) return t;
            var kept = t.ClipEffects.RemoveAll(d => d.ClipScene != 0 && !t.SessionClips.ContainsKey(d.ClipScene));
            return kept.Count == t.ClipEffects.Count ? t : t with { ClipEffects = kept };
        });
        return ReferenceEquals(tracks, project.Tracks) ? project : project with { Tracks = tracks };
    }

    /// <summary>The track without the audio clips (arranged or in session slots) that play one of the listed files.</summary>
    private static TrackModel ForgetRecording(TrackModel track, IReadOnlySet<string> paths)
    {
        bool Plays(ClipModel clip) => clip is AudioClipModel { FilePath: { Length: > 0 } file } && paths.Contains(Path.GetFullPath(file));
        var clips = track.Clips.RemoveAll(Plays);
        var slots = track.SessionClips.Where(kv => !Plays(kv.Value.Clip)).ToImmutableDictionary();
        return clips.Count == track.Clips.Count && slots.Count == track.SessionClips.Count
            ? track
            : track with { Clips = clips, SessionClips = slots };
    }
}
