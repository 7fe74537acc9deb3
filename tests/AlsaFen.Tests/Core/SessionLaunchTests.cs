/*
 * Imports a WAV into the first scene's slot of an audio track, launches it and renders one block.
 * The test checks the output and the track meter, then stops the track and checks that the meter
 * falls to zero. A second test renames a clip in a session slot with the same clip.rename command
 * used for arrangement clips.
 */
using Xunit;

namespace AlsaFen.Tests.Core;

/// <summary>Session clips launched over the engine stand-in play like arrangement clips.</summary>
public sealed class SessionLaunchTests
{
    [Fact]
    public void ALaunchedAudioClipIsHeardAndMeteredUntilItsTrackStops()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("audio");
        var scene = studio.Session.Project.Scenes[0].Id;
        studio.Run("session.importAudio", new() { ["trackId"] = track, ["sceneId"] = scene, ["path"] = studio.Wav("loop.wav") });
        // The block holds 4800 stereo frames, interleaved as two floats per frame.
        var block = new float[4800 * 2];

        studio.Run("session.launchClip", new() { ["trackId"] = track, ["sceneId"] = scene });
        studio.Session.Engine.Render(block);

        // The launch takes effect within the first rendered block, so both the meter peak and a
        // sample in the block go above 0.4.
        Assert.True(studio.Session.Engine.ReadMeter(track).PeakLeft > 0.4f);
        Assert.Contains(block, v => v > 0.4f);
        studio.Run("session.stopTrack", new() { ["trackId"] = track });
        studio.Session.Engine.Render(block);
        // After stopTrack, one more rendered block brings the meter peak to exactly zero.
        Assert.Equal(0f, studio.Session.Engine.ReadMeter(track).PeakLeft);
    }

    [Fact]
    public void AClipInASessionSlotIsRenamedThere()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("audio");
        var scene = studio.Session.Project.Scenes[0].Id;
        studio.Run("session.importAudio", new() { ["trackId"] = track, ["sceneId"] = scene, ["path"] = studio.Wav("loop.wav") });
        // Session clips are held per slot, and the id of the single entry's clip is what
        // clip.rename takes.
        var clip = Assert.Single(studio.Session.Project.FindTrack(track)!.SessionClips.Values).Clip.Id;
        studio.Run("clip.rename", new() { ["trackId"] = track, ["clipId"] = clip, ["name"] = "Verse" });
        Assert.Equal("Verse", Assert.Single(studio.Session.Project.FindTrack(track)!.SessionClips.Values).Clip.Name);
    }
}
