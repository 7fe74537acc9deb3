using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class GroovePoolTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Sixteen notes a quarter beat apart over four beats; odd ones are pushed late by swing, so
    /// with 0.08 note 1 starts at 0.33.
    /// </summary>
    private (ulong Track, ulong Clip) Sixteenths(double swing)
    {
        var track = _s.NewTrack();
        var clip = (ulong)_s.Run("clip.create", new() { ["trackId"] = track, ["start"] = 0, ["length"] = 4, ["name"] = "Hats" })!["clipId"]!;
        for (int i = 0; i < 16; i++)
            _s.Run("note.add", new() { ["trackId"] = track, ["clipId"] = clip, ["pitch"] = 42, ["start"] = i * 0.25 + (i % 2 == 1 ? swing : 0), ["duration"] = 0.1, ["velocity"] = 100 });
        return (track, clip);
    }

    private MidiClipModel Clip((ulong Track, ulong Clip) c) => (MidiClipModel)_s.Session.Project.FindTrack(c.Track)!.FindClip(c.Clip)!;

    [Fact]
    public void AGrooveTakenFromASwungClipSwingsAStraightOneWhenCommitted()
    {
        var swung = Sixteenths(0.08);
        var straight = Sixteenths(0);
        // As GroovePoolWindow sends it: the clip alone.
        var groove = (ulong)_s.Run("groove.extract", new() { ["trackId"] = swung.Track, ["clipId"] = swung.Clip })!["id"]!;
        _s.Run("clip.setGroove", new() { ["trackId"] = straight.Track, ["clipId"] = straight.Clip, ["grooveId"] = groove });
        // Committing writes the groove into the note times and takes it off the clip.
        _s.Run("clip.commitGroove", new() { ["trackId"] = straight.Track, ["clipId"] = straight.Clip });

        var notes = Clip(straight).Notes.OrderBy(n => n.Start).ToList();
        Assert.Null(Clip(straight).GrooveId);
        // Even notes stay on the half-beat grid, to 3 decimals.
        Assert.All(notes.Where((_, i) => i % 2 == 0), n => Assert.Equal(0, n.Start % 0.5, 3));
        // Odd notes land 0.08 late: 0.33 % 0.5 - 0.25 = 0.08.
        Assert.All(notes.Where((_, i) => i % 2 == 1), n => Assert.Equal(0.08, n.Start % 0.5 - 0.25, 2));
    }

    [Fact]
    public void RemovingAGrooveTakesItOffTheClipsThatPlayIt()
    {
        var clip = Sixteenths(0);
        // The first factory groove is added to the project's pool by name.
        var groove = (ulong)_s.Run("groove.add", new() { ["name"] = (string)_s.Run("groove.list")!["factory"]![0]! })!["id"]!;
        _s.Run("clip.setGroove", new() { ["trackId"] = clip.Track, ["clipId"] = clip.Clip, ["grooveId"] = groove });
        Assert.Equal(groove, Clip(clip).GrooveId);
        _s.Run("groove.remove", new() { ["id"] = groove });
        // Removing the groove clears GrooveId on every clip that used it.
        Assert.Null(Clip(clip).GrooveId);
        Assert.Empty(_s.Session.Project.Grooves);
    }
}
