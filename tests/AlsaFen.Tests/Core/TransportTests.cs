/*
 * Sets the loop, locates the playhead, plays, and sets the count-in, all through commands. It then
 * reads the transport state back and checks the limits that setLoop and setCountIn enforce.
 */
using AlsaFen.Core.Commands;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class TransportTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    [Fact]
    public void PlaybackWrapsAtTheLoopEndAndTheCountInReachesTheEngine()
    {
        _s.Run("song.setLoop", new() { ["enabled"] = true, ["start"] = 4, ["end"] = 8 });
        _s.Run("transport.locate", new() { ["beat"] = 7 });
        _s.Run("transport.continue");
        // One second at 120 BPM is two beats: from 7, past the loop end at 8, on to 5.
        var block = new float[480 * 2];
        for (int i = 0; i < 100; i++) _s.Session.Engine.Render(block);
        var state = _s.Run("transport.state")!;
        Assert.True((bool)state["playing"]!);
        // Beat 7 plus 2 is 9, which wraps past the end at 8 to 4 + (9 − 8) = 5. The check is to
        // two decimal places.
        Assert.Equal(5, (double)state["beat"]!, 2);

        _s.Run("metronome.setCountIn", new() { ["bars"] = 2 });
        Assert.Equal(2, _s.Session.GetTransportState().CountInBars);
        // Nine bars is out of range, so the count-in stays at two bars.
        Assert.Throws<CommandException>(() => _s.Run("metronome.setCountIn", new() { ["bars"] = 9 }));
        Assert.Equal(2, _s.Session.TransportSettings.CountInBars);
    }

    [Fact]
    public void ALoopShorterThanASixteenthOrBeforeZeroIsRefused()
    {
        _s.Run("song.setLoop", new() { ["enabled"] = true, ["start"] = 4, ["end"] = 8 });
        // A loop only 0.05 beats long is refused, while 0.0625 beats is accepted further down.
        Assert.Throws<CommandException>(() => _s.Run("song.setLoop", new() { ["start"] = 4, ["end"] = 4.05 }));
        // Each call passes only a start or only an end, and the other keeps its value. A start of
        // −1 is refused, and an end of 2 would fall before the start at 4.
        Assert.Throws<CommandException>(() => _s.Run("song.setLoop", new() { ["start"] = -1 }));
        Assert.Throws<CommandException>(() => _s.Run("song.setLoop", new() { ["end"] = 2 }));
        _s.Run("song.setLoop", new() { ["end"] = 4.0625 });
        Assert.Equal((4, 4.0625), (_s.Session.Project.Loop.Start, _s.Session.Project.Loop.End));
    }
}
