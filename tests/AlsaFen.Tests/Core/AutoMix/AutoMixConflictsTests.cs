using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using Xunit;

namespace AlsaFen.Tests.Core.AutoMix;

public sealed class AutoMixConflictsTests
{
    /// <summary>A stem that sounds at -20 dB in the low-mid band (2) for 100 frames and nowhere else.</summary>
    private static AutoMixStem Stem(ulong id)
    {
        var frames = Enumerable.Range(0, 6).Select(b => Enumerable.Repeat((sbyte)(b == 2 ? -20 : -100), 100).ToArray()).ToArray();
        var features = new StemFeatures(-20, -20, -10, 10, 1, 2, 0.8,
            [0, 0, 1, 0, 0, 0], [-100, -100, -20, -100, -100, -100], frames);
        var audio = new MixAnalysis(-20, -10, 3, 10, [], [], 1, 1);
        return new AutoMixStem(id, "t" + id, audio, features, 0, 0, false, false);
    }

    [Fact]
    public void TwoStemsInOneBandFightOnlyWhileTheyShareAPlace()
    {
        var stems = new[] { Stem(1), Stem(2) };
        var together = AutoMixConflicts.Find(stems, _ => new AutoMixPlace(0, 4, 0, 1), id => -20);
        var conflict = Assert.Single(together);
        Assert.Equal(2, conflict.Band);
        Assert.Equal(1, conflict.Score, 3);

        // Far apart in azimuth, or a level 12 dB apart, no longer fights.
        Assert.Empty(AutoMixConflicts.Find(stems, id => new AutoMixPlace(id == 1 ? -60 : 60, 4, 0, 1), id => -20));
        Assert.Empty(AutoMixConflicts.Find(stems, _ => new AutoMixPlace(0, 4, 0, 1), id => id == 1 ? -20 : -32));
    }

    [Fact]
    public void OnlyFixesThatStayOnTheirOwnTracksAreSafe()
    {
        AutoMixFinding Finding(AutoMixAction action) => new("f", AutoMixFindingKind.Space, 0.3, "t", "w", [5],
            [new AutoMixFix("fix", "l", "w", [action])]);
        Assert.True(AutoMixCleanCards.IsSafe(Finding(new AutoMixSetFader(5, -3))));
        // A new return, or a track the finding does not name, is not safe.
        Assert.False(AutoMixCleanCards.IsSafe(Finding(new AutoMixDelaySend(5, -20))));
        Assert.False(AutoMixCleanCards.IsSafe(Finding(new AutoMixSetFader(6, -3))));
    }
}
