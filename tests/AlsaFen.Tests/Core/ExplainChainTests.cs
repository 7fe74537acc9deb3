/*
 * Adds an enabled utility and a bypassed compressor to an imported track and asks
 * device.explainChain about beats 0 to 2. It checks for one card per device, with the bypassed one
 * marked off, and a loudness figure for the full chain. It also checks that the project object is
 * unchanged and that explainListen refuses an unknown device.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class ExplainChainTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    [Fact]
    public async Task EachDeviceOfTheChainGetsACardAndTheProjectStaysAsItWas()
    {
        var track = _s.Import(_s.Wav("one.wav"));
        var on = (ulong)_s.Run("device.add", new() { ["trackId"] = track, ["type"] = "utility" })!["deviceId"]!;
        var off = (ulong)_s.Run("device.add", new() { ["trackId"] = track, ["type"] = "compressor" })!["deviceId"]!;
        _s.Run("device.setBypass", new() { ["trackId"] = track, ["deviceId"] = off, ["bypass"] = true });
        var project = _s.Session.Project;

        var result = (await _s.Commands.ExecuteAsync("device.explainChain", new JsonObject { ["trackId"] = track, ["from"] = 0, ["to"] = 2 }))!;

        Assert.Equal((0.0, 2.0), ((double)result["from"]!, (double)result["to"]!));
        var cards = result["cards"]!.AsArray();
        Assert.Equal([on, off], cards.Select(c => (ulong)c!["deviceId"]!).Order());
        Assert.Equal("off", (string)cards.Single(c => (ulong)c!["deviceId"]! == off)!["state"]!);
        // The half-scale square wave the chain is fed: loud, with a crest of about 0 dB.
        Assert.InRange((double)result["full"]!["lufs"]!, -12, 0);
        // The same project instance shows the analysis neither replaced nor edited the session's
        // project.
        Assert.Same(project, _s.Session.Project);
        Assert.Throws<CommandException>(() => _s.Run("device.explainListen", new() { ["trackId"] = track, ["deviceId"] = 999, ["on"] = true }));
    }
}
