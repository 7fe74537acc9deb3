using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Fit mix context ──────────────

    /// <summary>
    /// A Fit context scored on a heard mix: the mix bands summed from every sounding stem but the
    /// target track's, the bass bands from the bass tracks' stems, and how many other parts play.
    /// <paramref name="source"/> names where the stems came from, <paramref name="seconds"/> what
    /// hearing them cost; with nothing sounding the bands stay empty ("none").
    /// </summary>
    private static FitMixContext ScoredOn(FitMixContext song, IReadOnlyList<(ulong TrackId, StemFeatures Features)> stems,
        string source, double seconds, ulong? targetTrackId, IReadOnlySet<ulong> bassTracks)
    {
        var others = stems.Where(s => s.TrackId != targetTrackId && !s.Features.IsSilent).ToList();
        var bass = others.Where(s => bassTracks.Contains(s.TrackId)).ToList();
        return song with
        {
            MixBandDb = others.Count > 0 ? SumBands(others.Select(s => s.Features)) : null,
            BassBandDb = bass.Count > 0 ? SumBands(bass.Select(s => s.Features)) : null,
            Source = others.Count > 0 ? source : "none",
            Tracks = others.Count,
            RenderSeconds = seconds,
        };
    }
}
