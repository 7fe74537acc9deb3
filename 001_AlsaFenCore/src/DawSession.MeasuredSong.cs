namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── The measured song ──────────────

    private (long Generation, OfflineAnalysis Analysis)? _measuredSong;

    /// <summary>
    /// The last offline analysis of the whole song (from its start to the mastering end), which
    /// the section energy and the Finish Line read as the song measured; null until one finishes
    /// in this project.
    /// </summary>
    public OfflineAnalysis? MeasuredSong =>
        _measuredSong is { } kept && kept.Generation == ProjectGeneration ? kept.Analysis : null;

    /// <summary>Keeps an offline analysis as the measured song when it covers the whole song.</summary>
    internal void KeepMeasuredSong(OfflineAnalysis analysis)
    {
        if (analysis.From <= 1e-9 && analysis.To >= MasteringEnd - 1e-9)
            _measuredSong = (ProjectGeneration, analysis);
    }
}
