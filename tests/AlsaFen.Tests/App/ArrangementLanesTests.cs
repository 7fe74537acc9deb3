/*
 * Renders the arrangement lanes headlessly over a one-track project, zooms the timeline and
 * compares the raw frame pixels before and after, so the test shows that the zoom alone repaints
 * the lanes.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class ArrangementLanesTests
{
    /// <summary>The lanes over a project's tracks and timeline, as the main window binds them,
    /// draw the new scale as soon as the view zooms, without any other repaint.</summary>
    [AvaloniaFact]
    public void TheLanesRepaintAtTheNewScaleWhenTheViewZooms()
    {
        var dir = Directory.CreateTempSubdirectory("alsafen-lanes-").FullName;
        using var vm = new MainViewModel(new DawSession(new AudioEngine(), ownsEngine: true), new AppSettings(),
            new SettingsStore(Path.Combine(dir, "settings.json")));
        vm.Execute("track.create", new() { ["type"] = "midi" });
        // Runs the queued UI work so the new track is already in vm.Tracks when the lanes bind to
        // it.
        Dispatcher.UIThread.RunJobs();
        var lanes = new ArrangementLanes { State = vm.Timeline, Tracks = vm.Tracks, Master = vm.Master };
        var window = new Window { Width = 600, Height = 300, Content = lanes };
        window.Show();

        var before = Pixels(window.CaptureRenderedFrame()!);
        vm.Timeline.ZoomAround(0, 2);
        // No explicit invalidate follows the zoom, so only the lanes' own reaction to it can
        // change the next frame.
        Dispatcher.UIThread.RunJobs();
        var after = Pixels(window.CaptureRenderedFrame()!);

        Assert.NotEqual(before, after);
        window.Close();
        Directory.Delete(dir, true);
    }

    private static byte[] Pixels(WriteableBitmap frame)
    {
        using var buffer = frame.Lock();
        // Copies the whole locked buffer, row padding included, so two frames of the same size
        // compare byte for byte.
        var bytes = new byte[buffer.RowBytes * buffer.Size.Height];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address, bytes, 0, bytes.Length);
        return bytes;
    }
}
