/*
 * Exports the project to WAV and runs AutoMix analysis on imported audio. It checks what each one
 * produces and that an unknown option or template makes the command fail.
 */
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
        await _s.Commands.ExecuteAsync("project.exportAudio", new() { ["path"] = path, ["start"] = 0, ["end"] = 2, ["sampleRate"] = 48000,
            ["encoding"] = "pcm16", ["tail"] = 0, ["dither"] = false });

        var bytes = File.ReadAllBytes(path);
        // RIFF sits at offset 0 and WAVE at offset 8, with the RIFF size between them.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
        // One second of 16-bit stereo, and the imported tone is in it.
        Assert.InRange(bytes.Length, 192000 + 44, 192000 + 256);
        // The last 192000 bytes are read as samples, which assumes the data chunk ends the file. A
        // peak above 4000 out of 32767 shows that the tone was rendered.
        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(bytes.AsSpan(bytes.Length - 192000)).ToArray();
        Assert.True(samples.Max(x => Math.Abs((int)x)) > 4000);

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

        // Beats 0 to 8 are rendered once without looping. The result reports both imported tracks
        // and a finite mix loudness, and it is kept on the session.
        var analysis = (await _s.Commands.ExecuteAsync("automix.analyze", new() { ["template"] = "techno", ["from"] = 0, ["to"] = 8, ["loop"] = false }))!;

        Assert.Null(analysis["cancelled"]);
        Assert.Equal("techno", (string)analysis["template"]!);
        Assert.Equal(2, analysis["tracks"]!.AsArray().Count);
        Assert.True(double.IsFinite((double)analysis["mix"]!["lufs"]!));
        Assert.NotNull(_s.Session.AutoMix);
        // An unknown template name throws CommandException.
        await Assert.ThrowsAsync<CommandException>(() => _s.Commands.ExecuteAsync("automix.analyze", new() { ["template"] = "polka", ["from"] = 0, ["to"] = 8, ["loop"] = false }));
    }
}
