namespace AlsaFen.Core.Model;

/// <summary>
///     One point tying a moment in the clip's source to a moment on the clock.
///     <para />
///     Linear between them.
/// </summary>
public readonly record struct WarpMarker(double Beat, double Seconds);

/// <summary>
///     The two directions of a field's warp map, centralised so arranging, rendering the arrangement and recording
///     onto a stretched clip cannot disagree about any moment.
/// </summary>
public static class WarpMath
{
    public static double Seconds(IReadOnlyList<WarpMarker> m, double beat)
    {
        // With fewer than two markers there is no slope: none maps to 0, one pins every beat to
        // its own seconds.
        if (m.Count < 2) return m.Count == 0 ? 0 : m[0].Seconds;

        var i = 1;
        while (i + 1 < m.Count && beat > m[i].Beat) i++;

        var (b, s) = m[i - 1];
        var (b2, s2) = m[i];
        // Equal or reversed beats would divide by zero or negative, so the segment's start time is
        // used.
        return b2 <= b ? s : s + (beat - b) * (s2 - s) / (b2 - b);
    }

    public static double Beat(IReadOnlyList<WarpMarker> m, double seconds)
    {
        // Unlike Seconds, a single marker gives 0 here, not its beat.
        if (m.Count < 2) return 0;

        var i = 1;
        while (i + 1 < m.Count && seconds > m[i].Seconds) i++;

        var (b, s) = m[i - 1];
        var (b2, s2) = m[i];
        return s2 <= s ? b : b + (seconds - s) * (b2 - b) / (s2 - s);
    }
}
