using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The pitch shifter on the frequency axis: the harmonics of a 220 Hz tone as played, and where
/// the shift moves them (pitch plus fine); with Keep the formant stays put, otherwise it moves by
/// the formant amount, drawn as the spectral envelope the shifted harmonics sit under.
/// </summary>
public sealed class PitchShifterDisplay : LiveDisplay
{
    public PitchShifterDisplay(DeviceBoxViewModel box) : base(box, "pitch", "fine", "formant", "preserve", "mix") { }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        FrequencyGrid(ctx, s, 0, -1, 1);
        double semis = V("pitch", 0) + V("fine", 0) / 100;
        double ratio = Math.Pow(2, semis / 12);
        bool keep = V("preserve", 0) >= .5;
        // The envelope peak (formant) stays at 800 Hz with Keep; otherwise it follows the shift
        // plus the formant control (in semitones).
        double formant = 800 * (keep ? 1 : ratio) * Math.Pow(2, V("formant", 0) / 12);
        double Envelope(double hz) => Math.Exp(-Math.Pow(Math.Log(hz / formant) / 1.2, 2));
        var envelope = new List<Point>();
        for (double x = 0; x <= s.Width; x += 2) envelope.Add(new(x, s.Height - 4 - (s.Height - 18) * Envelope(HzOf(x, s.Width))));
        ctx.DrawGeometry(Alpha("Nd.Brush.Range", .08), new Pen(Alpha("Nd.Brush.Range", .35)), Polyline(envelope, true, s.Height));
        double mix = Math.Clamp(V("mix", 1), 0, 1);
        for (int h = 1; h <= 12; h++)
        {
            double dryHz = 220 * h, wetHz = dryHz * ratio;
            double dx = Math.Round(XOf(dryHz, s.Width)) + .5;
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .3 + .4 * (1 - mix))), new(dx, s.Height), new(dx, s.Height - (s.Height - 18) * Envelope(dryHz / ratio * (keep ? ratio : 1)) * .8));
            if (wetHz < 20 || wetHz > MaxHz) continue;
            double wx = Math.Round(XOf(wetHz, s.Width)) + .5;
            ctx.DrawLine(new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 2), new(wx, s.Height), new(wx, s.Height - 4 - (s.Height - 18) * Envelope(wetHz) * Math.Max(.15, mix)));
        }
        Text(ctx, $"{Fmt.Signed(semis, "0.00")} st{(keep ? "  Keep Formants" : "")}", new(3, 2), "Nd.Brush.DisplayTitle", 9);
    }
}
