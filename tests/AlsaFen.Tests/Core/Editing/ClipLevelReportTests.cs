/*
 * Builds a ClipLevelReport at −18 from five clip results, one of each status, and checks its
 * summary text.
 */
using AlsaFen.Core.Editing;
using Xunit;

namespace AlsaFen.Tests.Core.Editing;

public sealed class ClipLevelReportTests
{
    [Fact]
    public void TheSummaryCountsHeldAndSkippedClips()
    {
        var report = new ClipLevelReport(-18, [
            new(1, 1, "a", ClipLevelStatus.Matched, -20, -18, 2, 2),
            new(1, 2, "b", ClipLevelStatus.HeldByPeak, -30, -25, 5, 5),
            new(1, 3, "c", ClipLevelStatus.SkippedNotAudio),
            new(1, 4, "d", ClipLevelStatus.SkippedDisabled),
            new(1, 5, "e", ClipLevelStatus.Stale),
        ]);
        // The two matched clips include the one held by peaks, and the gain range comes from their
        // +2 and +5.
        Assert.Equal("Matched 2 clips to −18.0 dBFS RMS (+2.0…+5.0 dB). 1 clip held back by peaks. "
            + "Skipped: 1 MIDI, 1 muted, 1 changed while measuring.", report.Summary);
    }
}
