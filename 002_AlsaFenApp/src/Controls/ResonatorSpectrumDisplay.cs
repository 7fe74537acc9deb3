using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The Resonator: the overtone comb it rings out — the fundamental and its harmonics —
/// over the 128-band spectrum of its input, which is what the comb is stretched against.
/// </summary>
/// <remarks>
/// The drawing frame reads the spectrum every frame; the comb follows the controls and the
/// fundamentals the machine reports.
/// </remarks>
public sealed class ResonatorSpectrumDisplay : LiveDisplay
{
    private const double Top = 0;
    private const double Bottom = -96;

    private static readonly string[] Notes =
        ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    public ResonatorSpectrumDisplay(DeviceBoxViewModel box)
        : base(box, "mode", "freq", "harmonics", "stretch", "shift", "decay", "damping") =>
        FollowsFrames = true;

    private double Output(int index) =>
        index < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[index])
            ? Box.LiveOutputs[index]
            : double.NaN;

    public static string NoteName(double hz)
    {
        // MIDI note 69 is A at 440 Hz; the double modulo keeps the pitch class non-negative for
        // notes below 0.
        int midi = (int)Math.Round(69 + 12 * Math.Log2(hz / 440));
        // midi / 12 truncates toward zero, so the octave for negative note numbers is rounded up,
        // not down.
        return $"{Notes[((midi % 12) + 12) % 12]}{midi / 12 - 1}";
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        FrequencyGrid(ctx, size, Top, Bottom, 24);

        // The spectrum underneath — what the tuning is stretched *against*.
        var spectrum = new List<Point>(128);
        for (int b = 0; b < 128; b++)
        {
            double v = Output(b);
            spectrum.Add(new Point(XOf(SpectralBands.Centre(b), size.Width),
                YOfDb(double.IsFinite(v) ? v : -200, size.Height, Top, Bottom)));
        }
        ctx.DrawGeometry(Alpha("Nd.Brush.Range", 0.18), null, Polyline(spectrum, true, size.Height));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.3), Polyline(spectrum, false, 0));

        // The comb: one tick per partial, taller at the fundamental.
        int harmonics = (int)Math.Clamp(Math.Round(V("harmonics", 16)), 1, 64);
        double stretch = V("stretch", 0);
        bool midi = V("mode", 0) >= 0.5;

        var fundamentals = new List<double>();
        for (int p = 0; p < 8; p++)
        {
            // Outputs 128–135 carry up to eight reported fundamentals; zero or missing ones are
            // skipped.
            double v = Output(128 + p);
            if (v > 0)
                fundamentals.Add(v);
        }
        // In MIDI mode with no notes there is no fallback, so the list stays empty and the readout
        // relies on the midi branch.
        if (fundamentals.Count == 0 && !midi)
            fundamentals.Add(V("freq", 220) * Math.Pow(2, V("shift", 0) / 12));

        var comb = new Pen(Alpha(Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale", 0.85));
        foreach (double base0 in fundamentals)
        {
            for (int p = 1; p <= harmonics; p++)
            {
                // A stretch of 1 raises partial p to p^1.4, so the second partial sits about 2.64
                // times the fundamental instead of 2.
                double f = base0 * Math.Pow(p, 1 + 0.4 * stretch);
                // Partials only rise with p, so the first one past MaxHz ends that fundamental's
                // comb.
                if (f > MaxHz)
                    break;
                double x = Math.Round(XOf(f, size.Width)) + 0.5;
                ctx.DrawLine(comb, new Point(x, 0), new Point(x, p == 1 ? 12 : 6));
            }
        }

        // Readouts: what's ringing, top left; the partial count and stretch, top right.
        string fundamental = midi
            ? (fundamentals.Count == 0 ? "MIDI · no notes" : "MIDI · " + string.Join(" ", fundamentals.Select(NoteName).Take(4)) + (fundamentals.Count > 4 ? " …" : ""))
            : Fmt.Num(fundamentals[0], "0.0") + " Hz · " + NoteName(fundamentals[0]);
        Text(ctx, fundamental, new Point(3, 13), "Nd.Brush.DisplayTitle");
        Text(ctx, $"Harm {harmonics} · Stretch {Fmt.Signed(stretch * 100, "0")}%", new Point(size.Width - 3, 13), "Nd.Brush.DisplayScale", alignRight: true);
    }
}
