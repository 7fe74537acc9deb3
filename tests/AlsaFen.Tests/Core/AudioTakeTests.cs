/*
 * Records two armed audio tracks at once from the engine's input by rendering blocks and polling
 * after each. It then saves and reopens the project. Each track must hold exactly one take of the
 * recorded length, and the take's file must exist on disk.
 */
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core;

/// <summary>Recording armed audio tracks from the engine stand-in's stereo input.</summary>
public sealed class AudioTakeTests
{
    [Fact]
    public void TwoBarsRecordedOnTwoArmedAudioTracksLeaveATwoBarTakeOnEach()
    {
        using var studio = new Studio();
        var path = Path.Combine(studio.Dir, "takes.ndproj");
        studio.Run("project.save", new() { ["path"] = path });
        ulong[] tracks = [studio.NewTrack("audio"), studio.NewTrack("audio")];
        // Passing exclusive as false keeps the second arm from disarming the first track.
        foreach (var t in tracks) studio.Run("track.setArm", new() { ["trackId"] = t, ["arm"] = true, ["exclusive"] = false });
        // Each block is 4800 stereo frames; the 40 blocks below make 192000 frames, which must
        // come out as the 8.0-beat take of two bars.
        var block = new float[4800 * 2];

        studio.Run("transport.toggleRecord");
        for (int i = 0; i < 40; i++) { studio.Session.Engine.Render(block); studio.Session.PollRecording(); }
        studio.Run("transport.stop");
        // One more poll after stop collects whatever the recording still holds before the project
        // is saved.
        studio.Session.PollRecording();
        studio.Run("project.save");
        studio.Run("project.open", new() { ["path"] = path });

        foreach (var t in tracks)
        {
            var take = Assert.IsType<AudioClipModel>(Assert.Single(studio.Session.Project.FindTrack(t)!.Clips));
            Assert.Equal(8.0, take.Length, 3);
            Assert.True(File.Exists(take.FilePath));
        }
    }
}
