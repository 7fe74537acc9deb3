using AlsaFen.Core.AutoMix;
using Xunit;

namespace AlsaFen.Tests.Core.AutoMix;

public sealed class StemFeaturesTests
{
    [Fact]
    public void ABassToneIsHeardInTheBassBandFrameByFrame()
    {
        // Two seconds of a 100 Hz sine at half scale on both sides: mean square 0.125, about −9 dB.
        const uint rate = 48000;
        var stereo = new float[2 * 2 * rate];
        for (int i = 0; i < stereo.Length / 2; i++)
            stereo[2 * i] = stereo[2 * i + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 100 * i / rate);

        var (_, f) = StemFeatures.FromSamples(stereo, rate);

        // One band frame per 4096-sample spectrum frame, in every band.
        Assert.All(f.BandFrames, band => Assert.Equal(2 * (int)rate / 4096, band.Length));
        Assert.True(f.BandShares[1] > 0.95);
        Assert.InRange(f.BandLevelDb[1], -10.5, -7.5);
        Assert.True(f.BandLevelDb[5] < -60);
    }
}
