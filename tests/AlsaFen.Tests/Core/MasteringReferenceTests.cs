using System.Text.Json.Nodes;
using Xunit;

namespace AlsaFen.Tests.Core;

/// <summary>The mastering target taken from the reference loaded in a Loudness Meter.</summary>
public sealed class MasteringReferenceTests
{
    [Fact]
    public void AReferenceThatIsNoAudioGivesNoTarget()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("audio");
        var meter = (ulong)studio.Run("device.add", new() { ["trackId"] = track, ["type"] = "loudnessmeter" })!["deviceId"]!;
        var notAudio = Path.Combine(studio.Dir, "x.wav");
        File.WriteAllText(notAudio, "not a sound file");
        studio.Run("loudness.setReference", new() { ["trackId"] = track, ["deviceId"] = meter, ["path"] = notAudio });

        Assert.Null(studio.Session.MasteringReferenceTarget());
    }
}
