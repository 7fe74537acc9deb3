using AlsaFen.Core.Commands;
using Xunit;

namespace AlsaFen.Tests.Core.Arrangement;

public sealed class MarkersTransitionsTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    private ulong Marker(string name, double start, double length = 0) =>
        (ulong)_s.Run("marker.add", new() { ["name"] = name, ["start"] = start, ["length"] = length })!["id"]!;

    [Fact]
    public void AMarkerLocatesAndTheAuditionPlaysAroundEachSectionBoundaryThenReturns()
    {
        Marker("Verse", 0, 16); Marker("Chorus", 16, 16); Marker("Outro", 32, 8);
        _s.Run("marker.locate", new() { ["id"] = Marker("Hit", 20) });
        Assert.Equal(20, _s.Session.GetTransportState().Beat, 6);
        _s.Run("song.setLoop", new() { ["enabled"] = true, ["start"] = 0, ["end"] = 4 });

        var state = _s.Run("transport.auditionTransitions", new() { ["bars"] = 1 })!;
        Assert.Equal((true, 2, 16.0), ((bool)state["active"]!, (int)state["count"]!, (double)state["joint"]!["beat"]!));
        // One bar of lead-in before the boundary, with the song loop off.
        var t = _s.Session.GetTransportState();
        Assert.Equal((true, 12.0), (t.Playing, t.Beat));
        Assert.False(t.LoopEnabled);
        Assert.Equal(32, (double)_s.Run("transport.auditionNext")!["joint"]!["beat"]!);

        Assert.True((bool)_s.Run("transport.auditionStop")!["stopped"]!);
        t = _s.Session.GetTransportState();
        Assert.Equal((false, 20.0, true), (t.Playing, t.Beat, t.LoopEnabled));
    }
}
