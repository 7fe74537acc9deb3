namespace AlsaFen.Core.Editing;

/// <summary>Detects playable sound regions above an absolute dBFS threshold.</summary>
public static class SilenceDetector
{
    public const double StepSeconds = 0.005;

    /// <summary>Returns sound regions from 5 ms RMS windows, with roll bridging short gaps.</summary>
    public static IReadOnlyList<(double From, double To)> Regions(
        ReadOnlySpan<float> db, double stepSeconds, StripSilenceOptions options)
    {
        double duration = db.Length * stepSeconds;
        // Minimum silence in steps, at least one: 300 ms at 5 ms steps is 60 steps.
        int gapSteps = Math.Max(1, (int)Math.Round(options.MinSilenceMs / 1000.0 / stepSeconds));
        var start = new List<(int From, int To)>();
        int regionStart = 0;
        int i = 0;
        while (i < db.Length)
        {
            if (db[i] >= options.ThresholdDb)
            {
                i++;
                continue;
            }
            // a run below threshold either bridges back to an earlier sound or
            // closes the region at its first long-enough gap
            int gapFrom = i;
            while (i < db.Length && db[i] < options.ThresholdDb) i++;
            // A gap at the very start or end always splits even when short; a short interior gap
            // leaves the region open.
            if (i - gapFrom >= gapSteps || gapFrom <= 0 || i >= db.Length)
            {
                if (gapFrom > regionStart) start.Add((regionStart, gapFrom));
                regionStart = i;
            }
        }
        // Closes a region still open at the end of the data.
        if (regionStart < db.Length) start.Add((regionStart, db.Length));

        double minSoundSeconds = options.MinSoundMs / 1000.0;
        var padded = new List<(double From, double To)>();
        foreach (var (from, to) in start)
        {
            // Regions shorter than MinSoundMs are dropped before padding, so they never merge.
            if ((to - from) * stepSeconds < minSoundSeconds) continue;
            double paddedFrom = Math.Max(0, from * stepSeconds - options.PreRollMs / 1000.0);
            double paddedTo = Math.Min(duration, to * stepSeconds + options.PostRollMs / 1000.0);
            // a roll that overlaps the preceding sound's roll merges into it
            if (padded.Count > 0 && paddedFrom <= padded[^1].To)
                padded[^1] = (padded[^1].From, Math.Max(padded[^1].To, paddedTo));
            else
                padded.Add((paddedFrom, paddedTo));
        }
        return padded;
    }
}
