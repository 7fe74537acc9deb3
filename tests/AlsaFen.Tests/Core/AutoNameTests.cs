/*
 * Imports three WAV files onto new tracks, renames one by hand, then runs project.autoNameTracks
 * over all three with onlyUnnamed set. The two tracks from kick files become "Kick" and "Kick 2",
 * the hand-named track keeps "My Snare", the returned array lists only the two renamed tracks, and
 * one undo reverts the naming.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class AutoNameTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    [Fact]
    public void TracksAreNamedByWhatTheyHoldWithRepeatsNumberedAndOwnNamesKept()
    {
        var a = _s.Import(_s.Wav("Kick 01.wav"));
        var b = _s.Import(_s.Wav("kick_hard.wav"));
        var own = _s.Import(_s.Wav("snare.wav"));
        _s.Run("track.rename", new() { ["trackId"] = own, ["name"] = "My Snare" });

        // As the Auto-Name window sends it, every track ticked.
        var renamed = _s.Run("project.autoNameTracks", new() { ["trackIds"] = new JsonArray(a, b, own), ["onlyUnnamed"] = true })!.AsArray();

        string Name(ulong id) => _s.Session.Project.FindTrack(id)!.Name;
        Assert.Equal(("Kick", "Kick 2", "My Snare"), (Name(a), Name(b), Name(own)));
        Assert.Equal(2, renamed.Count);
        _s.Run("edit.undo");
        Assert.NotEqual("Kick", Name(a));
    }
}
