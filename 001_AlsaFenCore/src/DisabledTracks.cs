namespace AlsaFen.Core;

using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

/// <summary>
/// Resolution of <see cref="TrackModel.Disabled"/>. Each track keeps its own flag, but a track
/// nested (at any depth) inside a disabled group counts as disabled. Nothing is written to the
/// model; <see cref="EngineView"/> serves the engine a copy with off tracks stubbed out and
/// modulations from or to an off track removed.
/// </summary>
public static class DisabledTracks
{
    /// <summary>Whether the track is off — its own flag, or an enclosing group's.</summary>
    public static bool IsOff(Project project, TrackModel track)
    {
        // The depth counter caps the walk at one step per track plus one, so a cycle in the parent
        // chain ends the loop instead of hanging; a walk cut off that way reports the track as on.
        var depth = 0;
        for (var t = track; t != null && depth <= project.Tracks.Count; t = project.ParentGroup(t), depth++)
        {
            if (t.Disabled)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a track is off by id; false for an unknown id.</summary>
    public static bool IsOff(Project project, ulong trackId)
    {
        var track = project.FindTrack(trackId);
        return track != null && IsOff(project, track);
    }

    /// <summary>
    /// The project as the engine sees it: off tracks stubbed out in place, modulations from or to an
    /// off track removed. The input itself when no track is disabled.
    /// </summary>
    public static Project EngineView(Project project)
    {
        // Off tracks only exist when some track carries its own flag, so this check lets the
        // common case hand back the same instance without copying.
        if (!project.Tracks.Any(t => t.Disabled))
        {
            return project;
        }

        // The off set is built before any stubbing so that group membership is read from the
        // unmodified tracks.
        var off = project.Tracks.Where(t => IsOff(project, t)).Select(t => t.Id).ToHashSet();
        return project with
        {
            Tracks = project.Tracks.Select(t => off.Contains(t.Id) ? Stub(t) : t).ToImmutableList(),
            Modulations = project.Modulations.RemoveAll(
                m => off.Contains(m.SourceTrackId) || off.Contains(m.TargetTrackId)),
        };
    }

    // One stub per track instance, reused as long as the track is alive.
    private static readonly ConditionalWeakTable<TrackModel, TrackModel> Stubs = new();

    /// <summary>
    /// The weak table keys on the track instance, so repeated views of an unchanged project yield
    /// the same stub objects, and a stub is released once its track is collected.
    /// </summary>
    private static TrackModel Stub(TrackModel track) => Stubs.GetValue(
        track,
        t => new TrackModel(t.Id, t.Type, t.Name, t.Color, t.VolumeDb, t.Pan, true, false, false)
        {
            Disabled = true,
            Output = ulong.MaxValue,
            Monitor = MonitorMode.Off,
            InputChannel = -1,
            PreFader = t.PreFader,
        });
}
