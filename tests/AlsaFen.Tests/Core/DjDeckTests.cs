/*
 * Loads two Session audio clips into DJ decks 0 and 1, plays both, and renders one block with the
 * crossfader at each end.
 */
using Xunit;

namespace AlsaFen.Tests.Core;

/// <summary>DJ decks over the engine stand-in play their Session clips, mixed by the crossfader.</summary>
public sealed class DjDeckTests
{
    [Fact]
    public void PlayingDecksMoveAndTheCrossfaderMovesTheLevelFromOneToTheOther()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("audio");
        var scenes = studio.Session.Project.Scenes;
        studio.Run("session.importAudio", new() { ["trackId"] = track, ["sceneId"] = scenes[0].Id, ["path"] = studio.Wav("a.wav", 48000 * 8) });
        studio.Run("session.importAudio", new() { ["trackId"] = track, ["sceneId"] = scenes[1].Id, ["path"] = studio.Wav("b.wav", 48000 * 8) });
        var s = studio.Session;
        s.EnableDj(true);
        s.LoadDj(0, track, scenes[0].Id);
        s.LoadDj(1, track, scenes[1].Id);
        // Each render covers 4800 interleaved stereo frames.
        var block = new float[4800 * 2];

        s.PlayDj(0, true);
        s.PlayDj(1, true);
        // At −1 only deck 0 is heard: its peak is above 0.1 while deck 1's is exactly 0, although
        // both playheads advance.
        s.CrossfadeDj(-1);
        s.Engine.Render(block);
        var (a, b) = (s.GetDjState(0), s.GetDjState(1));
        Assert.True(a.Beat > 0 && b.Beat > 0);
        Assert.True(a.Peak > 0.1f);
        Assert.Equal(0f, b.Peak);

        // At +1 the levels swap, and deck 0 keeps moving while silent.
        s.CrossfadeDj(1);
        s.Engine.Render(block);
        Assert.Equal(0f, s.GetDjState(0).Peak);
        Assert.True(s.GetDjState(1).Peak > 0.1f);
        Assert.True(s.GetDjState(0).Beat > a.Beat);
    }
}
