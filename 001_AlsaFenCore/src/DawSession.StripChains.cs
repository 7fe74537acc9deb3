using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Chains on tracks and the master ──────────────

    /// <summary>
    /// The project with one chain changed: a track's (devices, racks, automation, device counter),
    /// or with id 0 the master's, handed to <paramref name="change"/> as a track.
    /// </summary>
    private static Project WithStrip(Project project, ulong trackId, Func<TrackModel, TrackModel> change)
    {
        if (trackId != 0)
            return project with { Tracks = project.Tracks.Select(t => t.Id == trackId ? change(t) : t).ToImmutableList() };
        var master = project.Master;
        var strip = change(new TrackModel(0, TrackType.Group, "Master", "")
        {
            Devices = master.Devices, Racks = master.Racks, Automation = master.Automation, NextDeviceId = master.NextDeviceId,
        });
        return project with
        {
            Master = master with
            {
                Devices = strip.Devices, Racks = strip.Racks, Automation = strip.Automation, NextDeviceId = strip.NextDeviceId,
            },
        };
    }
}
