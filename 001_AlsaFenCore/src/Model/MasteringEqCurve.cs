using System.Numerics;

namespace AlsaFen.Core.Model;

// The EQ's transfer function, H(jw) = Y(s)/X(s), evaluated from the band
// settings alone; the curve display and the level estimate both use it.
public static class MasteringEqCurve
{
    // --- ¶ The transfer function ------------------------------ ƒ ---------------
    // H(s) for one band on the analog prototype. s is the normalised frequency
    // w/w0, so the value is independent of the corner and the rate.

    // A cut of order n chains second-order Butterworth sections plus one real
    // first-order factor when n is odd. Unknown types pass the signal unchanged.
    public static Complex Response(Band band, double hz)
    {
        // Biquad in s: (b2 s² + b1 s + b0) / (a2 s² + a1 s + a0); the argument order is numerator
        // high to low, then denominator high to low.
        Complex Two(Complex s, double b2, double b1, double b0, double a2, double a1, double a0) =>
            (b2 * s * s + b1 * s + b0) / (a2 * s * s + a1 * s + a0);

        // Q is kept in 0.025..40 so 1/q and 1/(gain*q) stay finite.
        var q = Math.Clamp(band.Q, 0.025, 40);
        // Dividing by 40 rather than 20 gives the square root of the linear gain, so a +12 dB bell
        // has gain ≈ 1.995 and its peak |H| is gain², about 3.98 (+12 dB).
        var gain = Math.Pow(10, Math.Clamp(band.GainDb, -30, 30) / 40);
        var root = Math.Sqrt(gain);
        // The corner floor of 0.001 Hz keeps a zero or negative Hz from dividing by zero.
        var s = new Complex(0, hz / Math.Max(band.Hz, 0.001));

        switch (band.Type)
        {
            case MasteringEqLayout.Bell:
                // At s = j the real parts cancel and |H| = (gain/q)/(1/(gain*q)) = gain², the full
                // boost; at DC and far above, |H| = 1.
                return Two(s, 1, gain / q, 1, 1, 1 / (gain * q), 1);

            case MasteringEqLayout.LowShelf:
                // At DC this gives gain²/1 and far above it gives gain/gain = 1, so the shelf
                // applies gain² below the corner.
                return Two(s, gain, gain * root / q, gain * gain, gain, root / q, 1);

            case MasteringEqLayout.HighShelf:
                // Mirror of the low shelf: |H| = 1 at DC and gain² far above.
                return Two(s, gain * gain, gain * root / q, gain, 1, root / q, gain);

            case MasteringEqLayout.Notch:
                return Two(s, 1, 0, 1, 1, 1 / q, 1);

            case MasteringEqLayout.BandPass:
                return Two(s, 0, 1 / q, 0, 1, 1 / q, 1);

            case MasteringEqLayout.Tilt:
            {
                // H(s) = (G*s + 1)/(s + G): pivots at Hz, where |H| = 1.
                var tg = Math.Pow(10, Math.Clamp(band.GainDb, -30, 30) / 40);
                // tg is the same square-root gain as above, so the two extremes sit at ±GainDb/2:
                // 1/tg at DC and tg at high frequency.
                return (tg * s + 1) / (s + tg);
            }

            case MasteringEqLayout.LowCut:
            case MasteringEqLayout.HighCut:
            {
                // An out-of-range slope index is clamped to the first or last order rather than
                // failing.
                var order = MasteringEqLayout.SlopeOrders[Math.Clamp(band.Slope, 0, MasteringEqLayout.SlopeOrders.Length - 1)];
                var highPass = band.Type == MasteringEqLayout.LowCut;
                var result = Complex.One;
                var pairs = order / 2;
                for (var k = 1; k <= pairs; k++)
                {
                    // Q_k = 1 / (2 cos(pi (2k-1) / (2n))), or pi 2k / (2n) when n is odd; the last second-order pair
                    // is scaled by the user's Q relative to Butterworth. An odd order
                    // also chains its real first-order section, which has no scale.
                    var q2 = 1 / (2 * Math.Cos((order % 2 == 0 ? 2 * k - 1 : 2 * k) * Math.PI / (2 * order)));
                    // 0.7071… is the Butterworth Q of a second-order section, so with Q = 0.7071
                    // the scale is 1 and the shape stays Butterworth. Only the section with the
                    // highest Q_k is scaled.
                    if (k == pairs)
                        q2 *= q / 0.7071067811865476;

                    var numerator = highPass ? s * s : Complex.One;
                    result *= numerator / (s * s + s / q2 + 1);
                }

                // With order 1 the loop does not run and only this first-order factor remains.
                if (order % 2 == 1)
                {
                    var numerator = highPass ? s : Complex.One;
                    result *= numerator / (s + 1);
                }

                return result;
            }

            // Unknown types also ignore gain, Q and slope.
            default:
                return Complex.One;
        }
    }

    // --- ¶ Composition -------------------------------------------- ƒ --------------

    // The four channel-routed products. Identity is 1, and a channel no band
    // touches stays exactly 1. Disabled bands are skipped.
    public static (Complex Left, Complex Right, Complex Mid, Complex Side) Paths(
        IEnumerable<Band> bands, double hz)
    {
        var left = Complex.One;
        var right = Complex.One;
        var mid = Complex.One;
        var side = Complex.One;
        foreach (var band in bands)
        {
            // A disabled band leaves every product unchanged, even where Response would not be 1.
            if (!band.On)
                continue;
            var h = Response(band, hz);
            switch (band.Channel)
            {
                case MasteringEqLayout.Stereo:
                    left *= h; right *= h;
                    break;
                case MasteringEqLayout.Left:
                    left *= h;
                    break;
                case MasteringEqLayout.Right:
                    right *= h;
                    break;
                case MasteringEqLayout.Mid:
                    mid *= h;
                    break;
                // Side, and any unknown channel value, fall through to the side path.
                default:
                    side *= h;
                    break;
            }
        }

        return (left, right, mid, side);
    }

    // The mean power the curve claims over 240 log-spaced bins from 20 Hz to
    // 20 kHz, in dB. With no enabled band the result is 0.
    public static double PowerDb(IReadOnlyList<Band> bands)
    {
        if (!bands.Any(b => b.On))
            return 0;

        const int Bins = 240;
        var sum = 0.0;
        for (var i = 0; i < Bins; i++)
        {
            // Bin centres from 20·1000^(0.5/240) ≈ 20.3 Hz up to just under 20 kHz, evenly spaced
            // in log frequency.
            var hz = 20 * Math.Pow(1000, (i + 0.5) / Bins);
            var (left, right, mid, side) = Paths(bands, hz);
            // The mid and side products are mapped back to left/right weights: with no mid or side
            // band, m = 1 and s = 0, so only the left and right terms count.
            var m = 0.5 * (mid + side);
            var s = 0.5 * (mid - side);
            // The average of both outputs' squared magnitudes; an all-unity curve sums to 1 per
            // bin and gives 0 dB.
            sum += 0.5 * ((m * left).Magnitude * (m * left).Magnitude +
                          (s * right).Magnitude * (s * right).Magnitude +
                          (s * left).Magnitude * (s * left).Magnitude +
                          (m * right).Magnitude * (m * right).Magnitude);
        }

        // The floor of 1e-12 bounds the result at -120 dB when the curve is near silent.
        return 10 * Math.Log10(Math.Max(sum / Bins, 1e-12));
    }

    public readonly record struct Band(
        bool On, int Type, double Hz, double GainDb,
        double Q, int Slope, int Channel);
}
