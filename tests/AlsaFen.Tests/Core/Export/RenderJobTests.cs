using System.Collections.Immutable;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core.Export;

public sealed class RenderJobTests
{
    [Fact]
    public void ValidatedRefusesWhatCannotRender()
    {
        var job = new RenderJob("Mix");
        Assert.Same(job, job.Validated());
        // An inverted custom range, a level past ±24 dB and an unknown format are refused.
        Assert.Throws<ArgumentException>(() => (job with { Range = RenderRangeKind.Custom, Start = 8, End = 4 }).Validated());
        Assert.Throws<ArgumentException>(() => (job with { Gains = ImmutableDictionary<ulong, double>.Empty.Add(1, 30) }).Validated());
        Assert.Throws<ArgumentException>(() => (job with { Format = (AudioExportFormat)7 }).Validated());
        // The range only matters when it is the custom one.
        var whole = job with { Start = 8, End = 4 };
        Assert.Same(whole, whole.Validated());
    }
}
