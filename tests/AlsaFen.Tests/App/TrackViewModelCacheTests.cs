using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using AlsaFen.Tests.Core;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class TrackViewModelCacheTests
{
    /// <summary>A project loaded over another whose track ids it reuses for tracks of another type
    /// (as an import does) shows each track with a view model of its own type.</summary>
    [AvaloniaFact]
    public void ALoadedTrackWithAReusedIdGetsAViewModelOfItsOwnType()
    {
        using var studio = new Studio();
        var audio = studio.NewTrack("audio");
        var saved = Path.Combine(studio.Dir, "Audio.ndproj");
        studio.Run("project.save", new() { ["path"] = saved });

        var session = new DawSession(new AudioEngine(), ownsEngine: true);
        using var vm = new MainViewModel(session, new AppSettings(), new SettingsStore(Path.Combine(studio.Dir, "settings.json")));
        vm.Execute("track.create", new() { ["type"] = "midi" });
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(TrackType.Midi, vm.Tracks.Single(t => t.Id == audio).Type);

        vm.Execute("project.open", new() { ["path"] = saved });
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(TrackType.Audio, vm.Tracks.Single(t => t.Id == audio).Type);
    }
}
