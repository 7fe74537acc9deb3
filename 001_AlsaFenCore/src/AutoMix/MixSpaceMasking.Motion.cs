using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

/// <summary>
/// The masking measures the Mix Space motion walk reads: where two placed sounds share a place
/// and a band, and in which frames two heard stems meet.
/// </summary>
public static partial class MixSpaceMasking
{
    /// <summary>Below this level (dB) a sound is not heard in a band at all.</summary>
    private const double HeardFloorDb = -50;

    /// <summary>
    /// The overlaps among placed sounds: every pair whose places cover each other (directions
    /// closer than their half-spreads together, 10° plus 20° per unit of width each; distances
    /// within a factor of two; heights within 1.5) and that both sound in a band where their
    /// levels meet (<see cref="BandConflict"/> above 0). <paramref name="together"/>, when given,
    /// says for (a, b, band) how often the two sound at once; a pair never together is left out.
    /// </summary>
    public static IReadOnlyList<MixSpaceOverlap> Find(
        IReadOnlyList<MixSpaceObject> objects, Func<ulong, ulong, int, double>? together)
    {
        static double Spread(MixSpaceObject o) => 10 + 20 * Math.Clamp(o.Width, 0, 2);
        var found = new List<MixSpaceOverlap>();
        for (int i = 0; i < objects.Count; i++)
            for (int j = i + 1; j < objects.Count; j++)
            {
                MixSpaceObject a = objects[i], b = objects[j];
                if (Math.Abs(a.Azimuth - b.Azimuth) >= (Spread(a) + Spread(b)) / 2) continue;
                if (Math.Abs(Math.Log(Math.Max(a.Distance, 0.5) / Math.Max(b.Distance, 0.5))) > Math.Log(2)) continue;
                if (Math.Abs(a.Height - b.Height) > 1.5) continue;
                for (int band = 0; band < Math.Min(a.Bands.Length, b.Bands.Length); band++)
                {
                    if (a.Bands[band] <= HeardFloorDb || b.Bands[band] <= HeardFloorDb) continue;
                    var score = BandConflict(a.Bands[band], b.Bands[band]);
                    if (score <= 0) continue;
                    var share = together?.Invoke(a.TrackId, b.TrackId, band) ?? 1;
                    if (together is not null && !(share > 0)) continue;
                    found.Add(new MixSpaceOverlap(a.TrackId, b.TrackId, a.Name, b.Name, band, score, share));
                }
            }
        return found;
    }

    /// <summary>
    /// Per frame of two stems' features, whether they mask each other in a band whose levels are
    /// <paramref name="levelA"/> and <paramref name="levelB"/> dB: the levels must meet there,
    /// and within a window of <paramref name="window"/> seconds around the frame (frames
    /// <paramref name="frame"/> seconds apart) both stems must sound at once in at least
    /// <paramref name="minPair"/> of the frames.
    /// </summary>
    public static bool[] MaskingMatrix(StemFeatures a, StemFeatures b, double levelA, double levelB,
        double frame, double window, double minPair)
    {
        int bands = Math.Min(a.BandFrames.Length, b.BandFrames.Length);
        if (bands == 0 || levelA <= HeardFloorDb || levelB <= HeardFloorDb || BandConflict(levelA, levelB) <= 0)
            return [];
        var (together, _, _) = StemFeatures.Frames(a, b, Enumerable.Range(0, bands).ToList());
        int half = Math.Max(0, (int)Math.Round(window / frame / 2));
        var row = new bool[together.Length];
        // A running count of together-frames over the window [i - half, i + half].
        int count = 0, lo = 0, hi = -1;
        for (int i = 0; i < together.Length; i++)
        {
            while (hi < Math.Min(together.Length - 1, i + half)) if (together[++hi]) count++;
            while (lo < i - half) if (together[lo++]) count--;
            row[i] = together[i] && (double)count / (hi - lo + 1) >= minPair;
        }
        return row;
    }
}
