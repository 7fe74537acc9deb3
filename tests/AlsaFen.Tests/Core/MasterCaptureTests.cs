using Xunit;

namespace AlsaFen.Tests.Core;

/// <summary>The master capture (Megasampler) over the engine stand-in.</summary>
public sealed class MasterCaptureTests
{
    [Fact]
    public async Task PlayedAudioIsCapturedAndSavedAsWav()
    {
        using var studio = new Studio();
        studio.Import(studio.Wav("song.wav", 96000));
        studio.Session.MasterRecorder.Start(10);
        studio.Run("transport.play");
        var block = new float[4800 * 2];
        for (int i = 0; i < 10; i++) studio.Session.Engine.Render(block);

        studio.Session.PollMasterCapture();
        Assert.Equal(1.0, studio.Session.MasterRecorder.Duration, 2);
        studio.Session.MasterRecorder.Freeze();
        var path = await studio.Session.SaveMasterCaptureAsync(0.2, 0.7, Path.Combine(studio.Dir, "captures"));

        Assert.True(File.Exists(path));
        Assert.InRange(new FileInfo(path).Length, 24000 * 2 * 2, 24000 * 2 * 8 + 1024);
    }
}
