using AlsaFen.Engine;

namespace AlsaFen.Core.Model;

/// <summary>
/// Frequency response of a channel's tone shaping — the pre-filters and the
/// parametric EQ. The EQ bands are read off <see cref="EngineSync.Parameters"/>
/// by indexed id (<c>eq1_freq</c>…<c>eq4_q</c>, with band 1 a low shelf, band 4
/// a high shelf and the middle two peaks) and the coefficients below are RBJ
/// cookbook biquads. Dynamics and the level controls sit after the EQ and make
/// no difference to the magnitude curve, so they're left out.
/// </summary>
public static class ChannelResponse
{
    public const double SampleRate = 48_000;
    public const double MinFreq = 20;
    public const double MaxFreq = 20_000;
    public const int Bands = 4;

    private const double Butterworth2 = 0.7071067811865476;

    /// <summary>Value of a parameter, falling back to the device default.</summary>
    public static double Param(DeviceModel device, string id) =>
        device.Param(id) ?? (EngineSync.Parameters(device.Type).FirstOrDefault(p => p.Id == id)?.DefaultValue ?? 0);

    public static bool EqActive(ChannelModel channel) =>
        !channel.Strip.Bypass && Param(channel.Strip, "eq_on") >= 0.5;

    /// <summary>One band's identity and settings, read off the device.</summary>
    public readonly record struct Band(int Index, bool On, double Freq, double Gain, double Q);

    private readonly record struct Coeffs(double B0, double B1, double B2, double A1, double A2);

    public static Band GetBand(ChannelModel channel, int index)
    {
        // Parameter ids count bands from 1 while Band.Index counts from 0, so index 0 reads eq1_*.
        var n = index + 1;
        var device = channel.Strip;
        return new Band(
            index,
            Param(device, $"eq{n}_on") >= 0.5,
            Param(device, $"eq{n}_freq"),
            Param(device, $"eq{n}_gain"),
            Param(device, $"eq{n}_q"));
    }

    /// <summary>Magnitude in dB of the whole chain — pre-filters plus EQ — at <paramref name="freq"/> Hz.</summary>
    public static double MagnitudeDb(ChannelModel channel, double freq)
    {
        double db = 0;

        // A bypassed pre-filter device drops both cuts, whatever their on switches say.
        if (!channel.Pre.Bypass)
        {
            if (Param(channel.Pre, "hpf_on") >= 0.5)
                db += CutDb(highPass: true, cutoff: Param(channel.Pre, "hpf_freq"),
                    Param(channel.Pre, "hpf_slope") >= 0.5, freq);

            if (Param(channel.Pre, "lpf_on") >= 0.5)
                db += CutDb(highPass: false, cutoff: Param(channel.Pre, "lpf_freq"),
                    Param(channel.Pre, "lpf_slope") >= 0.5, freq);
        }

        // The EQ counts only when the strip isn't bypassed and its master switch is on; individual
        // band switches are checked later in BandDb.
        if (EqActive(channel))
            for (int i = 0; i < Bands; i++)
                db += BandDb(GetBand(channel, i), freq);

        return db;
    }

    /// <summary>One EQ band's contribution in dB on its own.</summary>
    public static double BandDb(Band band, double freq)
    {
        // A band at roughly 0 dB gain is flat for every shape, so it's skipped instead of building
        // coefficients.
        if (!band.On || Math.Abs(band.Gain) <= 0.001) return 0;
        // The shape comes from the band's position: index 0 is the low shelf, the last index the
        // high shelf, anything between a peak.
        var c = band.Index == 0 ? LowShelf(band.Freq, band.Q, band.Gain)
              : band.Index == Bands - 1 ? HighShelf(band.Freq, band.Q, band.Gain)
              : Peak(band.Freq, band.Q, band.Gain);
        return MagnitudeDb(c, freq);
    }

    // The 24 dB/oct slope is two cascaded second-order sections with the
    // fourth-order Butterworth Q values; the 12 dB/oct slope is one section.
    private static readonly double[] Butterworth4 = { 0.541196100146197, 1.3065629648763766 };

    private static double CutDb(bool highPass, double cutoff, bool steep, double freq)
    {
        // Keep the cutoff safely below Nyquist.
        cutoff = Math.Min(cutoff, 0.45 * SampleRate);
        if (!steep) return MagnitudeDb(highPass ? HighPass(cutoff, Butterworth2) : LowPass(cutoff, Butterworth2), freq);
        // Summing dB across the two sections multiplies their magnitudes; at the cutoff each
        // Butterworth pair gives about -3 dB in total, the same as the single 12 dB/oct section.
        return Butterworth4.Sum(q => MagnitudeDb(highPass ? HighPass(cutoff, q) : LowPass(cutoff, q), freq));
    }

    private static double MagnitudeDb(Coeffs c, double freq)
    {
        // Frequencies at or above Nyquist are clamped just under it, so the curve stays defined
        // when the display asks for points up to 20 kHz.
        double w = Math.Tau * Math.Min(freq, 0.499 * SampleRate) / SampleRate;
        double cosw = Math.Cos(w), sinw = Math.Sin(w), cos2w = Math.Cos(2 * w), sin2w = Math.Sin(2 * w);
        double nr = c.B0 + c.B1 * cosw + c.B2 * cos2w, nm = -(c.B1 * sinw + c.B2 * sin2w);
        double dr = 1 + c.A1 * cosw + c.A2 * cos2w, dm = -(c.A1 * sinw + c.A2 * sin2w);
        // The floor on the denominator and the one on mag2 keep a zero from turning into infinity
        // or negative infinity; the deepest a single section can report is -300 dB.
        double mag2 = (nr * nr + nm * nm) / Math.Max(1e-300, dr * dr + dm * dm);
        return 10 * Math.Log10(Math.Max(mag2, 1e-30));
    }

    private static (double cosw, double alpha) Omega(double freq, double q)
    {
        double w = Math.Tau * freq / SampleRate;
        // alpha grows as Q falls, widening the band; a Q of zero divides by zero here.
        return (Math.Cos(w), Math.Sin(w) / (2 * q));
    }

    private static Coeffs Normalize(double b0, double b1, double b2, double a0, double a1, double a2) =>
        new(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);

    private static Coeffs HighPass(double freq, double q)
    {
        var (cosw, alpha) = Omega(freq, q);
        return Normalize((1 + cosw) / 2, -(1 + cosw), (1 + cosw) / 2, 1 + alpha, -2 * cosw, 1 - alpha);
    }

    private static Coeffs LowPass(double freq, double q)
    {
        var (cosw, alpha) = Omega(freq, q);
        return Normalize((1 - cosw) / 2, 1 - cosw, (1 - cosw) / 2, 1 + alpha, -2 * cosw, 1 - alpha);
    }

    private static Coeffs Peak(double freq, double q, double gainDb)
    {
        // A is the square root of the linear gain, so +12 dB gives A = 10^(12/40) ≈ 1.995 and a
        // peak of 20·log10(A²) = 12 dB at the centre.
        double A = Math.Pow(10, gainDb / 40);
        var (cosw, alpha) = Omega(freq, q);
        return Normalize(1 + alpha * A, -2 * cosw, 1 - alpha * A, 1 + alpha / A, -2 * cosw, 1 - alpha / A);
    }

    private static Coeffs LowShelf(double freq, double q, double gainDb)
    {
        double A = Math.Pow(10, gainDb / 40);
        var (cosw, alpha) = Omega(freq, q);
        double t = 2 * Math.Sqrt(A) * alpha;
        return Normalize(
            A * (A + 1 - (A - 1) * cosw + t), 2 * A * (A - 1 - (A + 1) * cosw), A * (A + 1 - (A - 1) * cosw - t),
            A + 1 + (A - 1) * cosw + t, -2 * (A - 1 + (A + 1) * cosw), A + 1 + (A - 1) * cosw - t);
    }

    private static Coeffs HighShelf(double freq, double q, double gainDb)
    {
        double A = Math.Pow(10, gainDb / 40);
        var (cosw, alpha) = Omega(freq, q);
        double t = 2 * Math.Sqrt(A) * alpha;
        return Normalize(
            A * (A + 1 + (A - 1) * cosw + t), -2 * A * (A - 1 + (A + 1) * cosw), A * (A + 1 + (A - 1) * cosw - t),
            A + 1 - (A - 1) * cosw + t, 2 * (A - 1 - (A + 1) * cosw), A + 1 - (A - 1) * cosw - t);
    }
}
