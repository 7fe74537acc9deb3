using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The bass harmonics on the frequency axis: the bass band below the frequency at the original
/// level, and the harmonics it generates at 2×, 3× and above, each at its own level scaled by the
/// intensity; the odd/even balance tilts the upper harmonics.
/// </summary>
public sealed class BassHarmonicsDisplay : LiveDisplay
{
    public BassHarmonicsDisplay(DeviceBoxViewModel box)
        : base(box, "intensity", "frequency", "second", "third", "upper", "evenodd", "original", "listen", "mode") { }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        FrequencyGrid(ctx, s, 0, -1, 1);
        double f = Math.Clamp(V("frequency", 80), 20, 500);
        double intensity = Math.Clamp(V("intensity", .5), 0, 1);
        bool listen = V("listen", 0) >= .5;
        double top = 14, height = s.Height - top - 4;
        // The bass band: everything up to the frequency, at the original level (hidden while only
        // the harmonics are heard).
        double original = listen ? 0 : Math.Clamp(V("original", 1), 0, 1);
        double bx = XOf(f, s.Width);
        ctx.DrawRectangle(Alpha("Nd.Brush.DisplayScale", .25 + .35 * original), null,
            new Rect(0, s.Height - 4 - height * original, bx, height * original));
        double tilt = Math.Clamp(V("evenodd", .5), 0, 1);   // 0 odd only, 1 even only
        for (int h = 2; h <= 8; h++)
        {
            double level = h switch
            {
                2 => V("second", .5),
                3 => V("third", .5),
                _ => V("upper", .3) / (h - 2),
            };
            if (h > 3) level *= h % 2 == 0 ? tilt * 2 : (1 - tilt) * 2;
            level = Math.Clamp(level * intensity, 0, 1);
            double x = Math.Round(XOf(f * h, s.Width)) + .5;
            ctx.DrawLine(new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 3), new(x, s.Height - 4), new(x, s.Height - 4 - height * level));
        }
        Text(ctx, $"{Fmt.Num(f, "0")} Hz  {Fmt.Num(intensity * 100, "0")}%", new(3, 2), "Nd.Brush.DisplayTitle", 9);
    }
}
