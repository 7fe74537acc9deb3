using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Tracks and bindings ──────────────

    /// <summary>The track with that id; an unknown id is an argument error.</summary>
    private TrackModel RequireTrack(ulong trackId) =>
        Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");

    /// <summary>A copy of the track that plays muted.</summary>
    private static TrackModel Muted(TrackModel track) => track with { Mute = true };

    /// <summary>
    /// Whether an automation target a binding holds still exists: its track (0: the master), and
    /// for a send its return, for a device parameter its device (0: the instrument; the pre and
    /// strip forms are the channel's own).
    /// </summary>
    private bool IsBindable((ulong Track, AutomationTarget Target) key)
    {
        var (trackId, target) = key;
        bool channel = target.Id >= ulong.MaxValue - 2;
        if (trackId == 0)
            return target.Kind switch
            {
                AutomationKind.Send => false,
                AutomationKind.DeviceParam => channel || Project.Master.FindDevice(target.Id) is not null,
                _ => true,
            };
        if (Project.FindTrack(trackId) is not { } track) return false;
        return target.Kind switch
        {
            AutomationKind.Send => Project.FindTrack(target.Id) is { IsReturn: true },
            AutomationKind.DeviceParam => channel || (target.Id == 0 ? track.Instrument is not null : track.FindDevice(target.Id) is not null),
            _ => true,
        };
    }

    /// <summary>
    /// The id a captured note gets in its new clip: its place in the clip's note list, counted
    /// from 1, so the ids run up to the clip's next note id.
    /// </summary>
    private static int StableNoteId(ulong trackId, ulong? sceneId, int note, int channel, int index) => index + 1;
}
