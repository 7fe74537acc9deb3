using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class RenderTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    [Fact]
    public async Task ExportAudioRendersTheProjectToWav()
    {
        _s.Import(_s.Wav("tone.wav"));
        var path = Path.Combine(_s.Dir, "out.wav");

        // 120 BPM: beats 0..2 are one second.
        await _s.Commands.ExecuteAsync("project.exportAudio", new() { ["path"] = path, ["start"] = 0, ["end"] = 2, ["sampleRate"] = 48000 });

        var bytes = File.ReadAllBytes(path);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
        Assert.InRange(bytes.Length, 48000 * 2 * 2, 48000 * 2 * 4 + 4096);
        Assert.Contains(bytes.Skip(44), b => b != 0);

        // A bad option fails before anything is written.
        var other = Path.Combine(_s.Dir, "bad.wav");
        await Assert.ThrowsAsync<CommandException>(() => _s.Commands.ExecuteAsync("project.exportAudio",
            new() { ["path"] = other, ["start"] = 0, ["end"] = 2, ["format"] = "mp9" }));
        Assert.False(File.Exists(other));
    }

    [Fact]
    public async Task AutoMixAnalysesARenderedProject()
    {
        _s.Import(_s.Wav("Kick.wav", 96000));
        _s.Import(_s.Wav("Bass.wav", 96000));

        var analysis = (await _s.Commands.ExecuteAsync("automix.analyze", new() { ["template"] = "techno" }))!;

        Assert.Null(analysis["cancelled"]);
        Assert.Equal("techno", (string)analysis["template"]!);
        Assert.Equal(2, analysis["tracks"]!.AsArray().Count);
        Assert.True(double.IsFinite((double)analysis["mix"]!["lufs"]!));
        Assert.NotNull(_s.Session.AutoMix);
        await Assert.ThrowsAsync<CommandException>(() => _s.Commands.ExecuteAsync("automix.analyze", new() { ["template"] = "polka" }));
    }
}
