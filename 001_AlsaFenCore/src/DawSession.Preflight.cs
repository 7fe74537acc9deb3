using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Preflight ──────────────

    /// <summary>
    /// The card a preflight check's Fix opens: the analysis finding whose id starts with the
    /// card's kind and offers fixes, else the card kind itself.
    /// </summary>
    private static string FixFor(string card, ref AutoMixAnalysis? analysis) =>
        analysis?.Findings.FirstOrDefault(f => f.Id.StartsWith(card, StringComparison.Ordinal) && f.Fixes.Count > 0)?.Id ?? card;

    /// <summary>The least distance, in beats, between two warp markers of a clip.</summary>
    private const double WarpMarkerMinBeatGap = 1.0 / 64;

    /// <summary>The grid step, in beats (a 1/64 note), each clip keeps outside a crossfade.</summary>
    private const double CrossfadeGridStep = 0.0625;

    /// <summary>
    /// How full a stretch of the song (in seconds) is: how many enabled, unmuted tracks have a
    /// clip sounding in it — the Quick Check plays the fullest section.
    /// </summary>
    private int QuickRangeScore(double startSeconds, double endSeconds)
    {
        var project = Project;
        double from = project.TempoMap.BeatAtSeconds(startSeconds, project.Tempo);
        double to = project.TempoMap.BeatAtSeconds(endSeconds, project.Tempo);
        return project.Tracks.Count(t => !t.Mute && !t.Disabled
            && t.Clips.Any(c => c.Enabled && c.Start < to && c.End > from));
    }
}
