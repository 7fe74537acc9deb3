/*
 * Holds the parameter constants, selector frequency grids and analog-prototype filter responses
 * for two equalizers, and computes each one's magnitude response in dB at a given frequency.
 * TubeResponse and AirResponse read settings through a name-to-value callback and turn selector
 * values into frequencies with Pick. They multiply the complex responses of bell, shelf and
 * first-order shelf sections, then convert the product to dB. Since multiplying responses adds
 * their dB gains, sections stack independently.
 */
using System.Numerics;

namespace AlsaFen.Core.Model;

/// <summary>
/// Shared layout and analog-prototype frequency responses for the tube and
/// air equalizers.
/// </summary>
public static class VintageEqLayout
{
    public const string TubeType = "tubeeq";
    public const string AirType = "aireq";

    // Parameters
    public static double HighQ(double bandwidth) => 3.0 * Math.Pow(1.0 / 6.0, Math.Clamp(bandwidth, 0, 10) / 10);
    /// <summary>
    /// Gains are dB per knob unit, multiplied by a knob clamped to 0..10, so full low boost is 14
    /// dB and full high attenuation −16 dB. HighQ above maps bandwidth 0 → Q 3, 5 → about 1.22, 10
    /// → 0.5.
    /// </summary>
    public const double LowBoostDb = 1.4, LowAttenDb = 1.2, HighBoostDb = 1.6, HighAttenDb = 1.6, MidDb = 1.0;
    /// <summary>
    /// LowAttenRatio puts the low cut's corner 1.6 times above the selected low frequency, e.g. 60
    /// Hz → 96 Hz.
    /// </summary>
    public const double LowAttenRatio = 1.6, LowBoostQ = 0.95, MidQ = 1.0, DipQ = 1.2, BellQ = 0.6, SubQ = 0.5, AirQ = 0.5;

    // Selector frequency grids.
    public static readonly double[] LowHz = [20, 30, 60, 100];
    public static readonly double[] HighHz = [3000, 4000, 5000, 8000, 10000, 12000, 16000];
    public static readonly double[] AttenHz = [5000, 10000, 20000];
    public static readonly double[] MidLowHz = [200, 300, 500, 700, 1000];
    public static readonly double[] DipHz = [200, 300, 500, 700, 1000, 1500, 2000, 3000, 4000, 5000, 7000];
    public static readonly double[] MidHighHz = [1500, 2000, 3000, 4000, 5000];
    public static readonly double[] AirBellHz = [10, 40, 160, 650, 2500];
    /// <summary>
    /// Index 0 holds 0 Hz, which AirResponse treats as the air shelf switched off.
    /// </summary>
    public static readonly double[] AirHz = [0, 2500, 3500, 5000, 7000, 10000, 15000, 20000, 25000, 30000, 40000];
    public static readonly string[] AirBellIds = ["sub", "low", "low_mid", "mid", "high"];

    /// <summary>
    /// Rounds the selector to an index and clamps it into the array, so −1 gives the first entry
    /// and 99 the last. Math.Round rounds halves to even, so 2.5 picks index 2.
    /// </summary>
    private static double Pick(double[] values, double choice)
        => values[Math.Clamp((int)Math.Round(choice), 0, values.Length - 1)];

    // S = j(f/f0); the analog prototypes below are in S.
    private static Complex S(double hz, double f0) => new(0, hz / f0);

    /// <summary>
    /// At hz = f0, s = j and the ratio reduces to a² = 10^(db/20), the full db gain. Far below or
    /// above f0 it tends to 1, i.e. 0 dB.
    /// </summary>
    public static Complex Peak(double hz, double f0, double q, double db)
    {
        double a = Math.Pow(10, db / 40);
        Complex s = S(hz, f0);
        return (s * s + s * (a / q) + 1) / (s * s + s / (a * q) + 1);
    }

    /// <summary>
    /// As s → 0 this tends to a·a/1 = a², giving db of gain at DC, and as s grows it tends to 1;
    /// HighShelf below is the mirror image.
    /// </summary>
    public static Complex LowShelf(double hz, double f0, double q, double db)
    {
        double a = Math.Pow(10, db / 40);
        Complex s = S(hz, f0);
        double sq = Math.Sqrt(a) / q;
        return a * (s * s + sq * s + a) / (a * s * s + sq * s + 1);
    }

    public static Complex HighShelf(double hz, double f0, double q, double db)
    {
        double a = Math.Pow(10, db / 40);
        Complex s = S(hz, f0);
        double sq = Math.Sqrt(a) / q;
        return a * (a * s * s + sq * s + 1) / (s * s + sq * s + a);
    }

    /// <summary>
    /// Here a is again 10^(db/40). The high form rises from 1 at DC to a² at high frequencies, and
    /// the low form does the reverse, with no Q.
    /// </summary>
    public static Complex FirstOrderShelf(bool high, double hz, double f0, double db)
    {
        double a = Math.Sqrt(Math.Pow(10, db / 20));
        Complex s = S(hz, f0);
        return high ? (a * s + 1) / (s / a + 1) : (s + a) / (s + 1 / a);
    }

    /// <summary>
    /// The 1e-9 floor caps the result at −180 dB so a zero magnitude never reaches Log10.
    /// </summary>
    private static double Db(Complex h) => 20 * Math.Log10(Math.Max(1e-9, h.Magnitude));
    public static double TubeResponse(Func<string, double> p, double hz)
    {
        double lowHz = Pick(LowHz, p("low_freq"));
        var h = LowShelf(hz, lowHz, LowBoostQ, LowBoostDb * Math.Clamp(p("low_boost"), 0, 10))
              * FirstOrderShelf(false, hz, lowHz * LowAttenRatio, -LowAttenDb * Math.Clamp(p("low_atten"), 0, 10))
              * Peak(hz, Pick(HighHz, p("high_freq")), HighQ(p("high_bw")), HighBoostDb * Math.Clamp(p("high_boost"), 0, 10))
              * FirstOrderShelf(true, hz, Pick(AttenHz, p("atten_freq")), -HighAttenDb * Math.Clamp(p("high_atten"), 0, 10));
        // Mid bands apply only when mid_on is at least 0.5; the dip band uses negative gain to
        // cut.
        if (p("mid_on") >= 0.5)
            h *= Peak(hz, Pick(MidLowHz, p("mid_low_freq")), MidQ, MidDb * Math.Clamp(p("mid_low"), 0, 10))
               * Peak(hz, Pick(DipHz, p("mid_dip_freq")), DipQ, -MidDb * Math.Clamp(p("mid_dip"), 0, 10))
               * Peak(hz, Pick(MidHighHz, p("mid_high_freq")), MidQ, MidDb * Math.Clamp(p("mid_high"), 0, 10));
        // Output gain is added in dB without any clamp.
        return Db(h) + p("output");
    }

    public static double AirResponse(Func<string, double> p, double hz)
    {
        var sum = Complex.One;
        for (int i = 0; i < AirBellHz.Length; i++)
            sum *= Peak(hz, AirBellHz[i], i == 0 ? SubQ : BellQ, Math.Clamp(p(AirBellIds[i]), -10, 10));
        double air = Pick(AirHz, p("air_freq"));
        // The shelf gain is the air knob in dB, clamped to 0..15.
        if (air > 0) sum *= HighShelf(hz, air, AirQ, Math.Clamp(p("air"), 0, 15));
        return Db(sum) + p("output");
    }
}
