namespace AlsaFen.Core;

/// <summary>The magnet of the Mix Space: the nearest place where a sound masks no other.</summary>
public static partial class MixSpaceMasking
{
    /// <summary>
    /// The nearest place around <paramref name="mine"/> where it overlaps no other object (see
    /// <see cref="Find"/>): turns of 5° steps up to <paramref name="maxDegrees"/> either way, or a
    /// quarter, a half or twice nearer or further, the smallest move first (10° weighs as much as a
    /// quarter nearer or further). Null when it masks nothing where it is, or no such place is found.
    /// </summary>
    public static MixSpaceFreeSpot? FreeSpot(MixSpaceObject mine, IReadOnlyList<MixSpaceObject> objects,
        double maxDegrees, Func<ulong, ulong, int, double>? together)
    {
        var others = objects.Where(o => o.TrackId != mine.TrackId).ToList();
        bool Free(MixSpaceObject at) => !Find([at, .. others], together).Any(o => o.A == mine.TrackId || o.B == mine.TrackId);
        if (Free(mine)) return null;
        var candidates = new List<(double Azimuth, double Distance, double Cost)>();
        for (double turn = 5; turn <= maxDegrees; turn += 5)
            foreach (var sign in new[] { -1, 1 })
            {
                double azimuth = Math.Clamp(mine.Azimuth + sign * turn, -90, 90);
                if (azimuth != mine.Azimuth) candidates.Add((azimuth, mine.Distance, turn / 10));
            }
        foreach (var factor in new[] { 0.8, 1.25, 0.5, 2.0 })
        {
            double distance = Math.Clamp(mine.Distance * factor, 0.5, 40);
            if (distance != mine.Distance)
                candidates.Add((mine.Azimuth, distance, Math.Abs(Math.Log(distance / Math.Max(mine.Distance, 0.5))) / Math.Log(1.25)));
        }
        foreach (var (azimuth, distance, _) in candidates.OrderBy(c => c.Cost))
            if (Free(mine with { Azimuth = azimuth, Distance = distance }))
                return new MixSpaceFreeSpot(azimuth, distance);
        return null;
    }
}
