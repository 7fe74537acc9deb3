namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Maps listening planes to and from their lower-case enum-name ids.
/// </summary>
public static class AutoMixPlanes
{
    public static string Id(AutoMixPlane plane) => plane.ToString().ToLowerInvariant();
    /// <summary>
    /// Enum declaration order, since these come from Enum.GetValues.
    /// </summary>
    public static readonly IReadOnlyList<AutoMixPlane> All = Enum.GetValues<AutoMixPlane>();
    public static bool TryParse(string id, out AutoMixPlane plane)
    {
        foreach (var candidate in All)
            if (Id(candidate) == id) { plane = candidate; return true; }
        // An unknown id gives Middle along with false, so a caller that ignores the result still
        // gets a neutral plane.
        plane = AutoMixPlane.Middle; return false;
    }
}

/// <summary>The six bands a stem's spectrum is measured in: their names, their ranges and the edges between them.</summary>
public static class AutoMixBands
{
    /// <summary>How many bands there are.</summary>
    public const int Count = 6;
    /// <summary>
    /// These names and the ranges are indexed by band and must stay in step with Edges and with
    /// Count.
    /// </summary>
    public static readonly string[] Names = ["Sub", "Bass", "Low mid", "Mid", "Presence", "Air"];
    public static readonly string[] Ranges = ["below 60 Hz", "60–250 Hz", "250–800 Hz", "800 Hz – 2.5 kHz", "2.5–6 kHz", "above 6 kHz"];
    /// <summary>The frequency where one band ends and the next begins; the sixth has no end.</summary>
    public static readonly double[] Edges = [60, 250, 800, 2500, 6000];
    /// <summary>How far each band is spread in azimuth, as a share: the two lowest bands half as far.</summary>
    public static readonly double[] AzimuthScales = [0.5, 0.5, 1, 1, 1, 1];

    /// <summary>The band a frequency falls in; anything at or above the last edge is in the sixth.</summary>
    public static int Of(double hz)
    {
        // Each edge is the lower bound of the next band, so a frequency exactly on an edge goes to
        // the band above: 60 Hz is Bass and 2500 Hz is Mid. A NaN stays in band 0.
        var band = 0;
        while (band < Edges.Length && hz >= Edges[band]) band++;
        return band;
    }
}

/// <summary>Where a voice's sound sits: its azimuth, distance, height and width.</summary>
public sealed record AutoMixPlace(double Azimuth, double Distance, double Height, double Width);
