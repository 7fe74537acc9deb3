using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Explain Listen ──────────────

    /// <summary>
    /// The project as it sounds while Explain's Listen compares a device: the device bypassed,
    /// and the track (or master) level moved by the remembered Match correction so the compare is
    /// level-matched. Without Listen, or once its device is gone, the project as it is.
    /// </summary>
    private Project ExplainListenView(Project project)
    {
        if (_explainListen is not { } listen || ExplainListenDevice(project, listen) is null) return project;
        if (_explainListenView is var (source, view) && ReferenceEquals(source, project)) return view;
        if (listen.TrackId == 0)
        {
            var master = project.Master;
            view = project with
            {
                Master = master with
                {
                    Devices = master.Devices.Select(d => d.Id == listen.DeviceId ? d with { Bypass = true } : d).ToImmutableList(),
                    VolumeDb = master.VolumeDb + listen.MatchDb,
                },
            };
        }
        else
        {
            view = project with
            {
                Tracks = project.Tracks.Select(t => t.Id != listen.TrackId ? t : t with
                {
                    Devices = t.Devices.Select(d => d.Id == listen.DeviceId ? d with { Bypass = true } : d).ToImmutableList(),
                    VolumeDb = t.VolumeDb + listen.MatchDb,
                }).ToImmutableList(),
            };
        }
        _explainListenView = (project, view);
        return view;
    }
}
