using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Sample fit ──────────────

    /// <summary>
    /// The bass's note over a beat range: of the notes the bass tracks' MIDI clips play there,
    /// the pitch that sounds longest. Null when the bass plays no note in the range.
    /// </summary>
    private static int? FitBassNote(Project project, IReadOnlySet<ulong> bassTracks, double from, double to)
    {
        var held = new Dictionary<int, double>();
        foreach (var track in project.Tracks.Where(t => bassTracks.Contains(t.Id)))
            foreach (var clip in track.Clips.OfType<MidiClipModel>())
                foreach (var (start, duration, note) in clip.AudibleNoteModels(project.FindGroove(clip.GrooveId), project.GrooveAmount))
                {
                    double overlap = Math.Min(start + duration, to) - Math.Max(start, from);
                    if (overlap > 0) held[note.Pitch] = held.GetValueOrDefault(note.Pitch) + overlap;
                }
        return held.Count == 0 ? null : held.MaxBy(kv => kv.Value).Key;
    }

    /// <summary>A track's place at a beat as a scene place.</summary>
    private MixSpaceScenePlace SnapshotPlace(ulong trackId, double beat)
    {
        var place = MixSpacePlacementAt(trackId, beat);
        return new MixSpaceScenePlace(place.Azimuth, place.Distance, place.Height, place.Width);
    }
}
