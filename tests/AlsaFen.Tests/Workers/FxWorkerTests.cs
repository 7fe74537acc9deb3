using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.Workers;

public sealed class FxWorkerTests
{
    [Fact]
    public async Task IsolatedPlugInCheckAndSessionRunInTheWorker()
    {
        var temp = Directory.CreateTempSubdirectory("alsafen-fx-").FullName;
        try
        {
            var host = new IsolatedFxHost(WorkerProcess.Start,
                new FxWorkerLimits(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30)), temp);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));

            // The session's runtime check: open in the worker, render 0.1 s, save state, close.
            // The engine stand-in takes any plug-in id as an effect with no parameters.
            using (var session = new DawSession(new AudioEngine(), ownsEngine: true) { FxWorkerHost = host })
            {
                var check = await session.CheckFxRuntimeAsync("vst3:stand-in|Gain", 0.1, timeout.Token);
                Assert.True(check.Ok, check.Error);
                Assert.Equal("complete", check.Stage);
                Assert.True(check.Blocks > 0);

                // Live hosting of an isolated effect: the worker runs, the engine's FX proxy sends
                // the track's tone through the link and plays what the worker returns.
                var track = session.CreateTrack(TrackType.Audio);
                var device = session.AddDevice(track, "vst3:stand-in|Gain", isolated: true);
                IsolationStatus? status = null;
                for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline && status?.State is null or IsolationState.Starting; Thread.Sleep(20))
                {
                    session.PollIsolatedDevices();
                    status = session.DeviceIsolation(track, device);
                }
                Assert.Equal(IsolationState.Running, status!.State);
                session.Engine.SetTrackTestTone(track, true);
                var master = new float[1024];
                var heard = 0f;
                for (var deadline = DateTime.UtcNow.AddSeconds(10); heard == 0 && DateTime.UtcNow < deadline; Thread.Sleep(5))
                {
                    session.Engine.Render(master);
                    heard = master.Max(MathF.Abs);
                }
                Assert.True(heard > 0.1f);
                status = session.DeviceIsolation(track, device);
                Assert.True(status!.Delivered > 0);
                Assert.NotNull(status.ProcessId);
            }

            var fx = await host.OpenAsync("clap:stand-in|Delay", 44100, 256, timeout.Token);
            Assert.False(fx.IsInstrument);
            var block = Enumerable.Range(0, 512).Select(i => MathF.Sin(i * 0.05f) * 0.5f).ToArray();
            Assert.Equal(512, (await fx.RenderAsync(block, timeout.Token)).Length);
            // State goes out and back through files in the session's work folder.
            await fx.LoadStateAsync(new byte[] { 1, 2, 3, 4, 5 }, timeout.Token);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, await fx.SaveStateAsync(timeout.Token));

            // The worker refuses live linking off its 512-frame block: its error frame fails the
            // call with the worker's own message and tears the session down, no hang.
            var error = await Assert.ThrowsAsync<FxWorkerException>(() => fx.StartLiveAsync(timeout.Token));
            Assert.Contains("Invalid live FX request", error.Message);
            Assert.Same(error, fx.Failure);
            await Assert.ThrowsAsync<FxWorkerException>(() => fx.RenderAsync(block, timeout.Token));
            await fx.DisposeAsync();
            Assert.Empty(Directory.GetDirectories(temp));
        }
        finally { Directory.Delete(temp, true); }
    }
}
