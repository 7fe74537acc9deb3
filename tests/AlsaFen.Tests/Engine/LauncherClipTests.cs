/*
 * Builds a launcher clip with notes, a warped audio part, a follow action, a float map keyed by
 * id, one automation lane and one MIDI message. It sets the clip into slot 0 of a MIDI track and
 * clears it again, then checks that a negative index throws OverflowException.
 */
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.Engine;

public sealed class LauncherClipTests
{
    [Fact]
    public void SetsAndClearsASlotAndRejectsOutOfRangeIndices()
    {
        using var engine = new AudioEngine();
        engine.SetTracks([new TrackDescriptor(1, TrackKind.Midi)]);
        var lane = new AutomationLaneDescriptor(default, [new AutomationPoint(0, 0.5f), new AutomationPoint(4, 1f)]);
        var clip = new LauncherClipDescriptor(4, true, [new NoteEvent(0, 1, 60, 100)],
            new AudioClipDescriptor(0, 0, 4, Warp: true, WarpMarkers: [(0, 0), (4, 2)], Hitpoints: [0.5]),
            new FollowActionDescriptor(4, FollowKind.Next), new Dictionary<ulong, float> { [2] = 0.5f },
            [lane], [new TimedMidiMessage(1, 0xB0, 7, 64)]);
        engine.SetLauncherClip(1, 0, clip);
        // Passing null clears the slot.
        engine.SetLauncherClip(1, 0, null);
        // A negative slot index throws OverflowException, as a checked conversion to an unsigned
        // type does.
        Assert.Throws<OverflowException>(() => engine.SetLauncherClip(1, -1, clip));
        // A negative parameter index is refused before anything reaches the engine.
        Assert.Throws<OverflowException>(() => engine.SetLauncherClip(1, 0, clip with { Automation = [lane with { Param = -1 }] }));
    }
}
