using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core.Editing;

public sealed class ClipProcessingTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>A mono 48 kHz WAV of square-wave parts, each (seconds, level); level 0 is silence.</summary>
    private string Wav(string name, params (double Seconds, short Level)[] parts) =>
        Studio.WriteWav(Path.Combine(_s.Dir, name), parts.SelectMany(p =>
            Enumerable.Range(0, (int)(p.Seconds * 48000)).Select(i => (short)(i / 54 % 2 == 0 ? p.Level : -p.Level))).ToArray());

    [Fact]
    public void StripSilenceKeepsTheSoundingPartsWithTheirRolls()
    {
        var track = _s.Import(Wav("gap.wav", (1, 16384), (1, 0), (1, 16384)));
        var clip = _s.AudioClips(track)[0].Id;
        // The arguments StripSilenceWindow sends with its default options.
        _s.Run("clip.stripSilence", new()
        {
            ["clips"] = new JsonArray(new JsonArray(track, clip)), ["threshold"] = -45, ["minSilence"] = 250, ["minSound"] = 40,
            ["preRoll"] = 10, ["postRoll"] = 80, ["fade"] = 5, ["closeGaps"] = false,
        });
        var kept = _s.AudioClips(track);
        Assert.Equal(2, kept.Length);
        // 120 BPM: the sound ends at beat 2 (+80 ms = 0.16 beats) and starts again at 4 (−10 ms = 0.02 beats).
        Assert.Equal(0, kept[0].Start, 3);
        Assert.Equal(2.16, kept[0].End, 2);
        Assert.Equal(3.98, kept[1].Start, 2);
        Assert.Equal(6, kept[1].End, 2);
    }

    [Fact]
    public void SliceAndShuffleReversesEqualSlicesWithinTheClip()
    {
        var track = _s.Import(Wav("four.wav", (2, 16384)));
        var clip = _s.AudioClips(track)[0].Id;
        // The arguments SliceShuffleWindow sends, with a seed.
        var ids = _s.Run("clip.sliceShuffle", new()
        {
            ["trackId"] = track, ["clipId"] = clip, ["mode"] = "equal", ["grid"] = 0.25, ["sensitivity"] = 0.5, ["bars"] = 1, ["count"] = 4,
            ["order"] = "reverse", ["amount"] = 1, ["anchorEvery"] = 0, ["reverseChance"] = 0, ["repeatChance"] = 0, ["dropChance"] = 0,
            ["pitchChance"] = 0, ["pitchRange"] = 12, ["gainChance"] = 0, ["gainRange"] = 6, ["seed"] = 1,
        })!["clipIds"]!.AsArray();
        var slices = _s.AudioClips(track);
        Assert.Equal(4, ids.Count);
        Assert.Equal([0.0, 1.0, 2.0, 3.0], slices.Select(c => c.Start));
        // Two seconds in four slices: the last half second plays first.
        Assert.Equal([1.5, 1.0, 0.5, 0.0], slices.Select(c => Math.Round(c.SourceStart, 3)));
    }

    [Fact]
    public async Task MatchClipLevelsBringsLoudAndQuietClipsToOneLevel()
    {
        var track = _s.Import(Wav("loud.wav", (1, 16384)));
        _s.Run("audio.import", new() { ["path"] = Wav("quiet.wav", (1, 4096)), ["start"] = 4, ["trackId"] = track });
        var result = await _s.Commands.ExecuteAsync("clips.matchLevels", new JsonObject { ["trackId"] = track });
        Assert.Equal(2, (int)result!["changed"]!);
        var clips = _s.AudioClips(track);
        // A quarter of the amplitude is 12 dB quieter; they meet in between.
        Assert.Equal(12.04, clips[1].GainDb - clips[0].GainDb, 1);
        _s.Run("edit.undo");
        Assert.All(_s.AudioClips(track), c => Assert.Equal(0, c.GainDb));
    }

    [Fact]
    public async Task SetLevelsWithApplyFalseOnlyPreviewsTheGains()
    {
        var track = _s.Import(Wav("loud.wav", (1, 16384)));
        _s.Run("audio.import", new() { ["path"] = Wav("quiet.wav", (1, 4096)), ["start"] = 4, ["trackId"] = track });
        var commands = new AlsaFen.Core.Commands.CommandRegistry(_s.Session);
        AlsaFen.Core.Commands.DawCommands.RegisterClips(commands, new("null"), _s.Session);
        var result = await commands.ExecuteAsync("clips.setLevels", new JsonObject { ["scope"] = "track", ["trackId"] = track, ["apply"] = false });
        Assert.Equal(2, (int)result!["changed"]!);
        Assert.All(_s.AudioClips(track), c => Assert.Equal(0, c.GainDb));
    }

    [Fact]
    public void WithCloseGapsTheSoundingPiecesMoveTogether()
    {
        var track = _s.Import(Wav("gap.wav", (1, 16384), (1, 0), (1, 16384)));
        _s.Run("clip.stripSilence", new() { ["clips"] = new JsonArray(new JsonArray(track, _s.AudioClips(track)[0].Id)), ["closeGaps"] = true });
        var kept = _s.AudioClips(track);
        // The second piece (from 1.99 s in the file) starts where the first ends.
        Assert.Equal(kept[0].End, kept[1].Start, 6);
        Assert.Equal(1.99, kept[1].SourceStart, 2);
    }

    [Fact]
    public async Task AClipThatWouldPassTheGainLimitIsHeldBackAndReported()
    {
        var track = _s.Import(Wav("hot.wav", (1, 32000)));
        _s.Run("audio.import", new() { ["path"] = Wav("soft.wav", (1, 1000)), ["start"] = 4, ["trackId"] = track });
        var result = await _s.Commands.ExecuteAsync("clips.matchLevels", new JsonObject { ["trackId"] = track, ["target"] = -3 });
        var statuses = result!["clips"]!.AsArray().Select(c => (string)c!["status"]!).ToArray();
        Assert.Equal(["matched", "heldbygainlimit"], statuses);
        // −30 dBFS would need +27 dB; the default limit is +12.
        Assert.Equal((-2.8, 12.0), (Math.Round(_s.AudioClips(track)[0].GainDb, 1), _s.AudioClips(track)[1].GainDb));
        Assert.Contains("1 clip held back by the gain limit", (string)result["summary"]!);
    }
}
