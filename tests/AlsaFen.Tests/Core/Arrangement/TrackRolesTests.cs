using AlsaFen.Core;
using Xunit;

namespace AlsaFen.Tests.Core.Arrangement;

public sealed class TrackRolesTests
{
    [Fact]
    public void NamesReadByWholeWordsInPriorityOrder()
    {
        // A file name: only the file part counts, "Bass Drum" is a kick, not a bass.
        var kick = TrackRoles.FromName("/samples/Bass/Bass Drum 01.wav");
        Assert.Equal((TrackRole.Kick, TrackRoleSource.FileName), (kick.Role, kick.Source));
        // A loop of drums is a Loop; a glued "HiHat" is hats; "Keyboard" holds no whole keyword.
        Assert.Equal(TrackRole.Loop, TrackRoles.FromName("Drum Loop").Role);
        Assert.Equal(TrackRoleSource.Keyword, TrackRoles.FromName("HiHat").Source);
        Assert.False(TrackRoles.FromName("Keyboard").Known);
        // Kit pieces that disagree read as Drums; a split without a majority reads as nothing.
        Assert.Equal(TrackRole.Drums, TrackRoles.Combine([kick, TrackRoles.FromName("snare.wav")]).Role);
        Assert.False(TrackRoles.Combine([TrackRoles.FromName("pad"), TrackRoles.FromName("lead")]).Known);
        // The auto-named "Hats 2" still states its role.
        Assert.Equal(TrackRole.Hats, TrackRoles.FromRoleName("Hats 2"));
    }

    [Fact]
    public void AShortLowToneSoundsLikeAKick()
    {
        // Half a second of a 200 Hz tone: its energy sits in the band below 300 Hz.
        var tone = Enumerable.Range(0, 24000).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 200 * i / 48000.0))).ToArray();
        var embedding = AlsaFen.Core.Editing.SampleSimilarity.ExtractEmbedding(tone, 48000);
        Assert.Equal(TrackRole.Kick, TrackRoles.FromSound(embedding, 0.5).Role);
    }
}
