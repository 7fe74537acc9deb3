/*
 * Computes sample values for eight single-cycle waveforms, each reshaped by a morph position, with
 * p as the phase inside the cycle. Value is the public entry point: it clamps the position and
 * switches on the shape index, and any index other than 1 to 7 falls through to the basic sine,
 * triangle, saw and square blend. Names lists the shapes in index order, and CycleSamples sets how
 * many steps per cycle the display samples. Amplitudes are not brought to a common scale; the
 * harmonic series, for instance, peaks above 1 once two or more partials are summed.
 */
namespace AlsaFen.App.Controls;

/// <summary>Analytic wavetable shapes: each table is a single cycle that morphs
/// with a position from 0 to 1.</summary>
public static class WavetableShapes
{
    public static readonly string[] Names = ["Basic", "PWM", "Harmonic", "Formant", "Sync", "Fold", "Digital", "Organ"];

    private static readonly double[,] Vowels =
    {
        { 730, 1090, 2440 }, { 530, 1840, 2480 }, { 270, 2290, 3010 }, { 570, 840, 2410 }, { 300, 870, 2240 },
    };
    private static readonly double[,] Drawbars =
    {
        { 1, 0, 0, 0, 0, 0 }, { 1, 1, .5, 0, 0, 0 }, { 1, .8, .8, .6, .4, .2 }, { 1, 1, 1, 1, 1, 1 },
    };
    private static readonly double[] Footages = [1, 2, 3, 4, 6, 8];

    private static double Frac(double x) => x - Math.Floor(x);
    private static double Sine(double p) => Math.Sin(2 * Math.PI * p);
    private static double Triangle(double p)
    {
        p = Frac(p);
        // Starts at 0, rises to 1 at a quarter cycle, falls to -1 at three quarters and returns to
        // 0, in phase with Sine.
        return p < 0.25 ? 4 * p : p < 0.75 ? 2 - 4 * p : 4 * p - 4;
    }
    /// <summary>
    /// Shifted by half a cycle so the ramp crosses 0 at p = 0 and jumps from 1 to -1 at p = 0.5.
    /// </summary>
    private static double Saw(double p) => 2 * Frac(p + 0.5) - 1;
    private static double Square(double p) => Frac(p) < 0.5 ? 1 : -1;
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>One point of one cycle: shape index 0..7 morph position 0..1 p 0..1.</summary>
    public static double Value(int shape, double pos, double p)
    {
        pos = Math.Clamp(pos, 0, 1);
        switch (shape)
        {
            case 1:
                // The duty cycle shrinks from 0.5 at position 0 to 0.03 at position 1.
                return Frac(p) < 0.5 - 0.47 * pos ? 1 : -1;
            case 2:
            {
                // Adds partials of a 1/k series as position rises, fading in the last one by the
                // fractional part of count. Position 0.5 gives count 24.5, so harmonics 1 to 24
                // get full weight and harmonic 25 gets half.
                var count = 1 + pos * 47;
                var sum = 0.0;
                for (var k = 1; k <= (int)Math.Ceiling(count); k++)
                    sum += Math.Clamp(count - k + 1, 0, 1) * Math.Sin(2 * Math.PI * k * p) / k;
                return sum;
            }
            case 3:
            {
                // Interpolates between adjacent Vowels rows. Capping voice at 3 keeps voice + 1
                // within the five rows; at position 1, select - voice = 1 lands exactly on the
                // last row.
                var select = pos * 4;
                var voice = Math.Min((int)select, 3);
                var sum = 0.0;
                for (var n = 1; n <= 40; n++)
                {
                    var gain = 0.0;
                    var partial = 110.0 * n;
                    for (var f = 0; f < 3; f++)
                    {
                        var center = Lerp(Vowels[voice, f], Vowels[voice + 1, f], select - voice);
                        var bandwidth = 80 + 0.08 * center;
                        // Each of the 40 partials at 110 * n is weighted by Gaussian bumps around
                        // the three interpolated centers, with the later centers at 1/2 and 1/3
                        // strength. The 0.02 floor keeps every partial present, and 1/sqrt(n)
                        // tilts the spectrum down.
                        gain += Math.Exp(-Math.Pow((partial - center) / bandwidth, 2)) / (1 + f);
                    }
                    sum += (gain + 0.02) * Math.Sin(2 * Math.PI * n * p) / Math.Sqrt(n);
                }
                return sum;
            }
            case 4:
                // Repeats the ramp 1 + 7 * position times per cycle, always restarting at p = 0:
                // one ramp at position 0, eight at position 1.
                return 2 * Frac(Frac(p) * (1 + pos * 7)) - 1;
            case 5:
                // Shapes a sine with a sine. At position 0 the gain is π/2, giving a rounded sine
                // that peaks at ±1; at position 1 the argument swings through ±4π, folding each
                // half-cycle several times.
                return Math.Sin((1 + pos * 7) * Math.PI / 2 * Math.Sin(2 * Math.PI * p));
            case 6:
            {
                // The number of steps runs 32, 16, 8, 4, 2 as round(position * 4) goes from 0 to
                // 4; at position 1 the sine snaps to multiples of 0.5.
                var step = Math.Pow(2, 5 - Math.Round(pos * 4));
                return Math.Round(Math.Sin(2 * Math.PI * p) * step) / step;
            }
            case 7:
            {
                var select = pos * 3;
                var setting = Math.Min((int)select, 2);
                var sum = 0.0;
                var total = 0.0;
                for (var d = 0; d < 6; d++)
                {
                    // Blends between adjacent Drawbars rows (four rows, setting capped at 2) and
                    // uses each of the six values as the level of a sine at the matching Footages
                    // multiple.
                    var amount = Lerp(Drawbars[setting, d], Drawbars[setting + 1, d], select - setting);
                    sum += amount * Math.Sin(2 * Math.PI * Footages[d] * p);
                    total += amount;
                }
                // Divides by the total level, but by no less than 1, so the all-ones row at
                // position 1 gives each of the six partials a weight of 1/6, while a single
                // drawbar at position 0 stays at full scale.
                return sum / Math.Max(total, 1);
            }
            default:
            {
                var select = pos * 3;
                return select < 1 ? Lerp(Sine(p), Triangle(p), select)
                    : select < 2 ? Lerp(Triangle(p), Saw(p), select - 1)
                    : Lerp(Saw(p), Square(p), select - 2);
            }
        }
    }

    /// <summary>
    /// Sets the number of phase steps per cycle; WavetableDisplay samples one extra point to
    /// include p = 1.
    /// </summary>
    public const int CycleSamples = 96;
}
