using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Auto Mix listening prints ──────────────

    /// <summary>
    /// A track's fingerprint, kept on a listening so its stem can be reused: the project
    /// fingerprint of the track with only the groups it plays through, so an edit elsewhere in
    /// the project leaves it as it was.
    /// </summary>
    private object[] AutoMixFingerprint(TrackModel track) =>
        AutoMixFingerprint(Project with { Tracks = [track, .. AutoMixParents(Project, track)] });

    // ────────────── Auto Mix listening ──────────────

    /// <summary>
    /// A stem's power in one frame, linear: its band levels (whole dB, -100 the floor) summed as
    /// power; 0 when every band is at the floor.
    /// </summary>
    private static double RmsAt(StemFeatures features, int frame)
    {
        double power = 0;
        foreach (var band in features.BandFrames)
            if (frame < band.Length && band[frame] > -100)
                power += Math.Pow(10, band[frame] / 10.0);
        return power;
    }
}
