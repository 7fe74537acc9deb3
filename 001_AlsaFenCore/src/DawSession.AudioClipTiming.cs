using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Audio clips ──────────────

    /// <summary>
    /// The timeline beat at which a clip plays a second of its source: the inverse of
    /// <see cref="AudioClipModel.SourceSeconds"/>, found by bisection over the clip (that map runs
    /// one way, forwards or, reversed, backwards), so warp, repitch and reverse all count.
    /// </summary>
    private static double TimeAtSource(AudioClipModel clip, double seconds, double tempo)
    {
        double lo = 0, hi = clip.Length;
        bool rising = clip.SourceSeconds(hi, tempo) >= clip.SourceSeconds(lo, tempo);
        for (int i = 0; i < 60 && hi - lo > 1e-9; i++)
        {
            double mid = (lo + hi) / 2;
            if (clip.SourceSeconds(mid, tempo) < seconds == rising) lo = mid; else hi = mid;
        }
        return clip.Start + (lo + hi) / 2;
    }
}
