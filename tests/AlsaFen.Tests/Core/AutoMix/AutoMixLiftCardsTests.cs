/*
 * Tests that AutoMixLiftCards.Lift flags a chorus that is no louder or wider than its verse. Two
 * identical stems make a verse and a chorus that match in level and width. The single fix combines
 * a volume action on the drums with a width action on the pad, and its label reads as one
 * sentence.
 */
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using Xunit;

namespace AlsaFen.Tests.Core.AutoMix;

public sealed class AutoMixLiftCardsTests
{
    /// <summary>A mono stem that sounds at -20 dB in the low-mid band (2) for 200 frames.</summary>
    private static AutoMixStem Stem(ulong id, string name)
    {
        // Six bands of 200 signed-byte frame levels: band 2 sits at -20, and every other band at
        // -100.
        var frames = Enumerable.Range(0, 6).Select(b => Enumerable.Repeat((sbyte)(b == 2 ? -20 : -100), 200).ToArray()).ToArray();
        var features = new StemFeatures(-20, -20, -10, 10, 1, 2, 0.8,
            [0, 0, 1, 0, 0, 0], [-100, -100, -20, -100, -100, -100], frames);
        return new AutoMixStem(id, name, new MixAnalysis(-20, -10, 3, 16, [], [], 1, 1), features, 0, 0, false, false);
    }

    [Fact]
    public void AChorusThatDoesNotLiftRaisesTheDrumsAndOpensUpThePad()
    {
        var listening = new AutoMixListening([], new AutoMixMixStats(-20, -10, 3), [Stem(1, "Drums"), Stem(2, "Pad")],
            [], new Dictionary<ulong, AutoMixRoleGuess>());
        var roles = new Dictionary<ulong, AutoMixRole> { [1] = AutoMixRole.Drums, [2] = AutoMixRole.Pad };

        // A verse and a chorus of 8 seconds each at the same level and width.
        var finding = Assert.Single(AutoMixLiftCards.Lift(listening, roles,
            [new AutoMixSection("Verse", 0, 16), new AutoMixSection("Chorus", 16, 32)], beat => beat / 2, _ => 0));

        var fix = Assert.Single(finding.Fixes);
        // The volume action targets only the drums (id 1), and the width action only the pad (id
        // 2).
        Assert.Equal(1ul, Assert.Single(fix.Actions.OfType<AutoMixSectionVolume>()).TrackId);
        Assert.Equal(2ul, Assert.Single(fix.Actions.OfType<AutoMixSectionWidth>()).TrackId);
        Assert.Equal("Drums 1.5 dB up in Chorus, 1 pad wider there", fix.Label);
    }
}
