using Avalonia.Controls;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
    /// <summary>One row of eight per-pad controls for the setting picked by <c>field</c>.</summary>
    private sealed partial class FieldRow
    {
        internal void Rebuild()
        {
            Control[] cells = Enumerable.Range(1, 8).Select(n =>
            {
                // The cell id pairs the pad number with the setting's id, so each field gets its
                // own set of eight ids.
                string id = $"s{n}_{ids[field]}";
                string label = n.ToString(CultureInfo.InvariantCulture);
                Control cell = field switch
                {
                    2 => b.Choose(id, label, 36),
                    4 => b.Toggle(id, label, 36),
                    5 or 6 => b.Small(id, label, 36),
                    _ => b.Box(id, label, 36),
                };
                return cell;
            }).ToArray();
            row.Content = PanelBuilder.H(1, cells);
        }

        internal int GetField() => field;

        /// <summary>
        /// Changing the field always rebuilds the row, even if the value is unchanged.
        /// </summary>
        internal void SetField(int i)
        {
            field = i;
            Rebuild();
        }
    }
}

public static class LiveResponse
{
    /// <summary>
    /// Magnitude is floored at 1e-9, so a notch's exact zero reads -180 dB instead of negative
    /// infinity.
    /// </summary>
    public static double Db(Complex h) => 20 * Math.Log10(Math.Max(1e-9, h.Magnitude));
    public static Complex Two(LiveDisplay.Response kind, double hz, double cutoff, double q)
    {
        // Frequency is normalised to the cutoff, so s = j at the cutoff; the cutoff is floored at
        // 1 so a zero or negative value cannot divide by zero.
        var s = new Complex(0, hz / Math.Max(1, cutoff));
        // Shared second-order denominator s² + s/q + 1; q must be nonzero or s/q is infinite.
        Complex den = s * s + s / q + 1;
        return kind switch
        {
            LiveDisplay.Response.LowPass => 1 / den,
            LiveDisplay.Response.HighPass => s * s / den,
            LiveDisplay.Response.BandPass => s / q / den,
            LiveDisplay.Response.Notch => (s * s + 1) / den,
            LiveDisplay.Response.AllPass => (s * s - s / q + 1) / den,
            _ => 1,
        };
    }
    /// <summary>
    /// First-order magnitude in dB: at hz = cutoff this gives -10·log10(2), about -3 dB.
    /// </summary>
    public static double OnePole(double hz, double cutoff)
        => -10 * Math.Log10(1 + hz * hz / cutoff / cutoff);
    private static double V(DeviceBoxViewModel box, string id, double fallback = 0)
        => box.Param(id)?.Value ?? fallback;
    private static readonly LiveDisplay.Response[] FourModes =
        [LiveDisplay.Response.LowPass, LiveDisplay.Response.HighPass,
         LiveDisplay.Response.BandPass, LiveDisplay.Response.Notch];

    /// Pro-Q-style filter readout: the response at the filter's LIVE values.
    /// The steeper slope cascades two sections at the fourth-order Butterworth Qs.
    public static double Filter(DeviceBoxViewModel box, double hz)
    {
        // Mode is rounded and clamped to 0..3, so out-of-range values pick LowPass or Notch rather
        // than throwing.
        var kind = FourModes[Math.Clamp((int)Math.Round(V(box, "mode")), 0, 3)];
        double cutoff = V(box, "cutoff", 1000);
        double q = V(box, "resonance", 0.7071);
        // With a slope of 0.5 or more, two sections are cascaded; the live resonance scales only
        // the second section's Q.
        var h = V(box, "slope") >= 0.5
            ? Two(kind, hz, cutoff, 0.54119610) * Two(kind, hz, cutoff, q * 1.8477591)
            : Two(kind, hz, cutoff, q);
        return Db(h) + V(box, "gain") + V(box, "output");
    }

    /// The auto filter's response, whose resonance is a 0-1 amount mapped to
    /// the effect's Q range [0.5, 20].
    public static double AutoFilter(DeviceBoxViewModel box, double hz)
    {
        var kind = FourModes[Math.Clamp((int)Math.Round(V(box, "mode")), 0, 3)];
        double cutoff = V(box, "cutoff", 1000);
        // Resonance t maps to Q = 0.5·40^t: t = 0 gives 0.5 and t = 1 gives 20.
        double q = 0.5 * Math.Pow(40, V(box, "resonance", 0.3));
        var h = V(box, "slope") >= 0.5
            ? Two(kind, hz, cutoff, 0.54119610) * Two(kind, hz, cutoff, q * 1.8477591)
            : Two(kind, hz, cutoff, q);
        return Db(h) + V(box, "output");
    }

    /// The synth's filter section: low, high or band pass, resonance 0-1
    /// mapped to Q 0.5..25.
    public static double Synth(DeviceBoxViewModel box, double hz)
    {
        // Clamped to 0..2, so Notch is never reached here.
        var kind = FourModes[Math.Clamp((int)Math.Round(V(box, "filter_type")), 0, 2)];
        double cutoff = V(box, "cutoff", 2400);
        // Q = 1 / (2 - 1.96t): t = 0 gives 0.5 and t = 1 gives 25; the 0.04 floor caps Q at 25 if
        // t goes above 1.
        double q = 1.0 / Math.Max(0.04, 2 - 1.96 * V(box, "resonance", 0.2));
        return Db(Two(kind, hz, cutoff, q));
    }

    /// Cutoff for one section: the two sections sit half the spread above and
    /// below the cutoff, section A above.
    public static double SectionCutoff(DeviceBoxViewModel box, bool poleA)
    {
        // Spread is in semitones split between the sections: a spread of 24 puts A one octave
        // above the cutoff and B one octave below, since 2^(24/24) = 2.
        double basis = Math.Pow(2, V(box, "spread") / 24.0);
        return V(box, "cutoff", 1000) * (poleA ? basis : 1 / basis);
    }

    /// One section's response. The second model picks one of five filter types
    /// with resonance mapped to Q 0.41·100^t; the first picks by its output and
    /// variable settings with Q 0.5·100^t and adds its drive.
    public static double Bionic(DeviceBoxViewModel box, double hz, bool poleA)
    {
        double cutoff = SectionCutoff(box, poleA);
        if (V(box, "model") >= 0.5)
        {
            // Q = 0.41·100^t, from 0.41 at t = 0 to 41 at t = 1.
            double q2 = 0.41 * Math.Pow(100, V(box, "resonance", 0.3));
            // Kinds 0 and 3 use one section; 1 and 2 add a Q 0.5 section for a steeper slope;
            // anything else uses a notch, its Q floored at 0.5, cascaded with a low pass at 1.25
            // times the cutoff.
            var kind = (int)Math.Round(V(box, "nord_type", 1.0));
            Complex h = kind switch
            {
                0 => Two(LiveDisplay.Response.LowPass, hz, cutoff, q2),
                1 => Two(LiveDisplay.Response.LowPass, hz, cutoff, 0.5) * Two(LiveDisplay.Response.LowPass, hz, cutoff, q2),
                2 => Two(LiveDisplay.Response.HighPass, hz, cutoff, 0.5) * Two(LiveDisplay.Response.HighPass, hz, cutoff, q2),
                3 => Two(LiveDisplay.Response.BandPass, hz, cutoff, q2),
                _ => Two(LiveDisplay.Response.Notch, hz, cutoff, Math.Max(0.5, q2))
                     * Two(LiveDisplay.Response.LowPass, hz, cutoff * 1.25, 0.7071),
            };
            return Db(h);
        }
        double q = 0.5 * Math.Pow(100, V(box, "resonance", 0.3));
        var mode = (int)Math.Round(V(box, "output"));
        // Only when output rounds to 2 or more does the variable setting choose HighPass, Notch or
        // AllPass.
        var each = mode switch
        {
            0 => LiveDisplay.Response.LowPass,
            1 => LiveDisplay.Response.BandPass,
            _ => ((int)Math.Round(V(box, "variable"))) switch
            { 0 => LiveDisplay.Response.HighPass, 1 => LiveDisplay.Response.Notch, _ => LiveDisplay.Response.AllPass },
        };
        return Db(Two(each, hz, cutoff, q)) + V(box, "drive");
    }

    /// Both sections of the dual filter in series, the drive counted once.
    public static double Ladder(DeviceBoxViewModel box, double hz)
        => Bionic(box, hz, true) + Bionic(box, hz, false) - (V(box, "model") >= 0.5 ? 0 : V(box, "drive"));

    /// The saturation curve at the live parameters: drive, bias, curve and mix.
    public static double Saturate(DeviceBoxViewModel box, double x)
    {
        int curve = (int)Math.Round(V(box, "curve"));
        double Shape(double v) => curve switch
        {
            0 => Math.Tanh(v),
            1 => Math.Atan(v) / (Math.PI / 2),
            _ => Math.Clamp(v, -1.0, 1.0),
        };
        double g = Math.Pow(10, V(box, "drive", 6) / 20.0), bias = V(box, "bias");
        // Subtracting Shape(bias) keeps zero input at zero output, so the bias changes the curve's
        // shape without adding a DC offset.
        double wet = Shape(g * x + bias) - Shape(bias);
        // This is a linear crossfade: mix = 0 returns the dry input, and mix = 1 returns only the
        // shaped signal.
        return x + V(box, "mix", 1) * (wet - x);
    }

    /// Fuzz transfer shapes on |x| limited to 1, keeping the sign: sine,
    /// fourth- and sixth-power knees, a blended exponential, and a 33rd-power knee.
    public static double FuzzCurve(int shape, double x)
    {
        // The shape is computed on |x| clamped to 1, so input beyond ±1 gives the same output as
        // ±1.
        double a = Math.Min(Math.Abs(x), 1), o = 1 - a, c = shape switch
        {
            0 => Math.Sin(Math.PI / 2 * a),
            1 => 1 - Math.Pow(o, 4),
            2 => 1 - Math.Pow(o, 6),
            3 => 0.654 * (1 - Math.Exp(-a * 16.4 / 0.654)) + 0.175 * a + 0.171
                 * Smooth((a - 0.5) / 0.4),
            _ => 1 - Math.Pow(o, 33),
        };
        // Shape 3 can exceed 1 near a = 1, so its result is capped at 1 before the input's sign is
        // restored.
        return Math.CopySign(Math.Min(c, 1), x);
    }

    static double Smooth(double t)
    {
        t = Math.Clamp(t, 0, 1);
        // Smoothstep: it eases from 0 at t ≤ 0 to 1 at t ≥ 1.
        return t * t * (3 - 2 * t);
    }
}
