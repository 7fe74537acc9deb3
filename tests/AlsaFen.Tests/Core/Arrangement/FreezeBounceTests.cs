/*
 * Tests the freeze, unfreeze, flatten and bounce commands on a Studio harness. Freezing renders a
 * track to a new audio file and sets its MIDI mappings aside. Unfreezing restores the imported
 * clip and the mappings. Bouncing inserts a track named after the source directly below it. The
 * commands refuse tracks in the wrong frozen state.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core.Arrangement;

public sealed class FreezeBounceTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Runs an async render command on a track and returns the trackId from its result; the tests
    /// go on with that returned id rather than the one passed in.
    /// </summary>
    private async Task<ulong> Render(string name, ulong track) =>
        (ulong)(await _s.Commands.ExecuteAsync(name, new JsonObject { ["trackId"] = track }))!["trackId"]!;

    [Fact]
    public async Task FreezeRendersTheTrackToAudioUnfreezeBringsItBackAndBounceAddsATrackBelow()
    {
        var wav = _s.Wav("one.wav");
        var track = _s.Import(wav);
        _s.Run("track.rename", new() { ["trackId"] = track, ["name"] = "Keys" });

        var id = await Render("track.freezeAsync", track);
        var frozen = _s.Session.Project.FindTrack(id)!;
        var rendered = Assert.IsType<AudioClipModel>(Assert.Single(frozen.Clips));
        Assert.True(frozen.IsFrozen);
        // One second of clip (two beats at 120 BPM) plus the default one-second tail.
        Assert.Equal((0.0, 4.0), (rendered.Start, rendered.Length));
        // The render is written to a new file on disk, separate from the imported wav.
        Assert.NotEqual(wav, rendered.FilePath);
        Assert.True(File.Exists(rendered.FilePath));

        id = (ulong)_s.Run("track.unfreeze", new() { ["trackId"] = frozen.Id })!["trackId"]!;
        var back = _s.Session.Project.FindTrack(id)!;
        // Unfreezing brings back the single clip that points at the original imported file.
        Assert.Equal(wav, Assert.IsType<AudioClipModel>(Assert.Single(back.Clips)).FilePath);

        var bounce = await Render("track.bounceToNewTrackAsync", back.Id);
        var tracks = _s.Session.Project.Tracks;
        // The bounced track sits at the index right after the source track.
        Assert.Equal(bounce, tracks[tracks.FindIndex(t => t.Id == back.Id) + 1].Id);
        Assert.Equal("Keys Bounce", tracks.Single(t => t.Id == bounce).Name);
    }

    [Fact]
    public void FreezeSetsTheTrackMidiMappingsAsideAndUnfreezeBringsThemBack()
    {
        var track = _s.Import(_s.Wav("one.wav"));
        _s.Run("midi.map", new() { ["source"] = "cc:1:7", ["trackId"] = track, ["target"] = "volume" });
        var frozen = (ulong)_s.Run("track.freeze", new() { ["trackId"] = track })!["trackId"]!;
        // While the track is frozen the project holds no MIDI mapping at all.
        Assert.Empty(_s.Session.Project.MidiMappings);
        var back = (ulong)_s.Run("track.unfreeze", new() { ["trackId"] = frozen })!["trackId"]!;
        // The single restored mapping points at the id that unfreeze returned.
        Assert.Equal(back, Assert.Single(_s.Session.Project.MidiMappings).TrackId);
    }

    [Fact]
    public void AFrozenTrackIsNotFrozenAgainAndOnlyAFrozenOneFlattens()
    {
        var track = _s.Import(_s.Wav("one.wav"));
        // A track that was never frozen can be neither flattened nor unfrozen.
        Assert.Throws<CommandException>(() => _s.Run("track.flatten", new() { ["trackId"] = track }));
        Assert.Throws<CommandException>(() => _s.Run("track.unfreeze", new() { ["trackId"] = track }));
        var frozen = (ulong)_s.Run("track.freeze", new() { ["trackId"] = track })!["trackId"]!;
        Assert.Throws<CommandException>(() => _s.Run("track.freeze", new() { ["trackId"] = frozen }));

        _s.Run("track.flatten", new() { ["trackId"] = frozen });
        Assert.False(_s.Session.Project.FindTrack(frozen)!.IsFrozen);
        // Flattening clears the frozen flag and leaves one clip, after which unfreeze refuses the
        // track.
        Assert.Single(_s.Session.Project.FindTrack(frozen)!.Clips);
        Assert.Throws<CommandException>(() => _s.Run("track.unfreeze", new() { ["trackId"] = frozen }));
    }
}
