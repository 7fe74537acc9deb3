/*
 * Queues render jobs from AutoMix deliverables and runs them with render.run. It then measures
 * each written WAV by walking its RIFF chunks. render.run fails when nothing has been queued.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class RenderQueueTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>Frames in a 24-bit stereo WAV: its data chunk over six bytes a frame.</summary>
    private static long Frames(string wav)
    {
        var bytes = File.ReadAllBytes(wav);
        // Chunks start after the 12-byte RIFF header. Each chunk has a four-byte id, a four-byte
        // size and then its body, so the loop steps forward by 8 plus the size until it finds
        // data. A file with no data chunk returns -1.
        for (int i = 12; i + 8 <= bytes.Length; i += 8 + BitConverter.ToInt32(bytes, i + 4))
            if (System.Text.Encoding.ASCII.GetString(bytes, i, 4) == "data") return BitConverter.ToInt32(bytes, i + 4) / 6;
        return -1;
    }

    [Fact]
    public async Task VersionsQueuedFromAutoMixRenderThroughRenderRun()
    {
        await Assert.ThrowsAsync<CommandException>(() => _s.Commands.ExecuteAsync("render.run", new() { ["folder"] = _s.Dir }));

        _s.Import(_s.Wav("Drums.wav", 96000));
        var vocal = _s.Import(_s.Wav("Vocal.wav", 96000));
        await _s.Commands.ExecuteAsync("automix.analyze", new() { ["template"] = "techno", ["from"] = 0, ["to"] = 8, ["loop"] = false });
        _s.Run("automix.setRole", new() { ["trackId"] = vocal, ["role"] = "vocal" });
        // Asking for the main and instrumental versions queues one job for each.
        var jobs = _s.Run("automix.deliverables", new() { ["versions"] = new JsonArray("main", "instrumental") })!["jobs"]!.AsArray();
        Assert.Equal(2, jobs.Count);

        var folder = Path.Combine(_s.Dir, "out");
        var results = (await _s.Commands.ExecuteAsync("render.run", new() { ["folder"] = folder }))!["results"]!.AsArray();

        // Each result can list several files, but across all results there must be exactly two. At
        // 3 bytes × 2 channels per frame, 144000 frames is 864000 data bytes.
        var files = results.SelectMany(r => r!["files"]!.AsArray()).Select(f => (string)f!).ToList();
        Assert.Equal(2, files.Count);
        // Two seconds of song (4 beats at 120 BPM) and the one-second tail, at 48 kHz.
        Assert.All(files, f => Assert.Equal(3 * 48000, Frames(f)));
    }
}
