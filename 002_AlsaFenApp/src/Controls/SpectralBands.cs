namespace AlsaFen.App.Controls;

/// <summary>
/// What the band meters speak of: 128 bands, spaced logarithmically from twenty hertz to
/// twenty kilohertz, so each is the same pixels wide on a logarithmic frequency axis.
/// </summary>
internal static class SpectralBands
{
    public const int Count = 128;

    /// <summary>
    /// Centre of band b is the geometric middle of its slice: band 0 is about 20.5 Hz, band 127
    /// about 19.5 kHz.
    /// </summary>
    public static double Centre(int b) => 20 * Math.Pow(1000, (b + 0.5) / Count);

    /// <summary>The pixel's position up an axis from twenty hertz to twenty kilohertz.</summary>
    public static double YOf(double hz, double height) =>
        height * (1 - Math.Log(Math.Clamp(hz, 20, 20_000) / 20) / Math.Log(1000));
}
