using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core.Notes;

public sealed class RuleContinuationTests
{
    [Fact]
    public void AChordlessFifthTakesTheThirdTheKeyHolds()
    {
        // C and G in A minor: the key holds E, so the implied chord is C major.
        Assert.Equal([0, 4, 7], RuleContinuation.Implied([48, 55], new ScaleKey(9, MusicalScaleKind.Minor)));
        // D and A in A minor: the key holds F, not F#, so the implied chord is D minor.
        Assert.Equal([2, 5, 9], RuleContinuation.Implied([50, 57], new ScaleKey(9, MusicalScaleKind.Minor)));
    }
}
