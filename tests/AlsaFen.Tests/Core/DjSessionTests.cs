/*
 * Tests the DJ commands: enabling DJ mode, importing a WAV onto a deck, setting a cue point, the
 * deck volume and the crossfader, then reading all of it back through dj.state. The second test
 * builds a fresh CommandRegistry, registers only the DJ commands by calling DawCommands'
 * non-public static RegisterDjCommands through reflection, and runs DjImportTrack by that name.
 */
using AlsaFen.Core.Commands;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class DjSessionTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    [Fact]
    public void AnImportedDeckKeepsItsCuesAndMixerInTheStateRemoteControlReads()
    {
        _s.Run("dj.setEnabled", new() { ["enabled"] = true });
        _s.Run("dj.importAudio", new() { ["deck"] = 0, ["path"] = _s.Wav("tune.wav") });
        _s.Run("dj.setCue", new() { ["deck"] = 0, ["point"] = 1, ["beat"] = 0.5 });
        _s.Run("dj.setMixer", new() { ["deck"] = 0, ["volume"] = 0.5 });
        _s.Run("dj.setCrossfader", new() { ["value"] = -1 });

        var state = _s.Run("dj.state")!;
        var deck = state["decks"]![0]!;
        Assert.True((bool)state["enabled"]!);
        Assert.Equal(-1, (double)state["crossfader"]!);
        Assert.Equal((0.5, 0.5), ((double)deck["points"]![1]!, (double)deck["volume"]!));
        // Each deck is backed by a project track, whose id dj.state reports.
        Assert.Contains(_s.Session.Project.Tracks, t => t.Id == (ulong)deck["trackId"]!);

        // A cue past the clip's end, or past the eighth point, is refused.
        Assert.Throws<CommandException>(() => _s.Run("dj.setCue", new() { ["deck"] = 0, ["point"] = 2, ["beat"] = 99 }));
        // Cue points are numbered from 0 to 7, so point 8 would be the ninth and is refused.
        Assert.Throws<CommandException>(() => _s.Run("dj.setCue", new() { ["deck"] = 0, ["point"] = 8, ["beat"] = 0 }));
    }

    [Fact]
    public void DjImportTrackAnswersWithTheImportedTrackAndFile()
    {
        var commands = new CommandRegistry(_s.Session);
        // Only the DJ commands are registered on this registry, under names such as DjImportTrack.
        typeof(DawCommands).GetMethod("RegisterDjCommands", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, [commands, _s.Session]);
        var path = _s.Wav("tune.wav");

        var result = commands.Execute("DjImportTrack", new() { ["deck"] = 0, ["path"] = path })!;

        var track = _s.Session.Project.FindTrack((ulong)result["trackId"]!);
        Assert.Equal(track.Name, (string)result["trackName"]!);
        // The answer gives the asset path in full, even though the import was given the path the
        // studio returned.
        Assert.Equal(Path.GetFullPath(path), (string)result["assetPath"]!);
    }
}
