using AlsaFen.Core.Plugins;
using Xunit;

namespace AlsaFen.Tests.Workers;

public sealed class FxWorkerTests
{
    [Fact]
    public async Task IsolatedPlugInOpensRendersKeepsStateAndCloses()
    {
        var temp = Directory.CreateTempSubdirectory("alsafen-fx-").FullName;
        try
        {
            var host = new IsolatedFxHost(WorkerProcess.Start,
                new FxWorkerLimits(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30)), temp);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

            // The engine stand-in takes any plug-in id as an effect with no parameters.
            var fx = await host.OpenAsync("vst3:stand-in|Gain", 48000, 256, timeout.Token);
            Assert.False(fx.IsInstrument);
            Assert.Equal(0, fx.Latency);
            var block = Enumerable.Range(0, 512).Select(i => MathF.Sin(i * 0.05f) * 0.5f).ToArray();
            var output = await fx.RenderAsync(block, timeout.Token);
            Assert.Equal(512, output.Length);
            Assert.All(output, v => Assert.True(float.IsFinite(v)));
            // State goes out and back through files in the session's work folder.
            await fx.LoadStateAsync(new byte[] { 1, 2, 3, 4, 5 }, timeout.Token);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, await fx.SaveStateAsync(timeout.Token));
            // Close waits for the worker's acknowledgement and its exit with code 0.
            await fx.CloseAsync(timeout.Token);
            Assert.Null(fx.Failure);

            // The worker refuses live linking off its 512-frame block: its error frame fails the
            // call with the worker's own message, and the session is torn down, not left hanging.
            await using var other = await host.OpenAsync("clap:stand-in|Delay", 44100, 256, timeout.Token);
            var error = await Assert.ThrowsAsync<FxWorkerException>(() => other.StartLiveAsync(timeout.Token));
            Assert.Contains("Invalid live FX request", error.Message);
            Assert.Same(error, other.Failure);
            await Assert.ThrowsAsync<FxWorkerException>(() => other.RenderAsync(block, timeout.Token));
        }
        finally { Directory.Delete(temp, true); }
    }
}
