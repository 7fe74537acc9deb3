using System;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

// GAS Strata Partials display. The device publishes 64 partial ratios starting at output 8 and
// their gains starting at output 72; sparse slots are skipped. Each partial is drawn as a bar at
// its log-ratio along the X axis, with its gain in decibels as the bar height.
public sealed class StrataPartialsDisplay : LiveDisplay
{
    private const double MaxRatio = 128.0;

    public StrataPartialsDisplay(DeviceBoxViewModel box) : base(box, "partial_count")
    {
        FollowsFrames = true;
    }

    private double Output(int index) =>
        index < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[index])
            ? Box.LiveOutputs[index]
            : double.NaN;

    public override void Render(DrawingContext ctx)
    {
        Size size = Bounds.Size;
        // Ratios below 1 are pinned to the left edge; ratio MaxRatio lands at the right edge, with
        // a 3 px margin each side.
        double X(double ratio) => 3 + Math.Log(Math.Max(1.0, ratio)) / Math.Log(MaxRatio) * (size.Width - 6);
        ctx.DrawRectangle(Brush("Nd.Brush.Display"), null, new Rect(size));
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        double Bottom = size.Height - 2;
        foreach (double ratio in new[] { 2.0, 4.0, 8.0, 16.0, 32.0, 64.0 })
        {
            double x = Math.Round(X(ratio)) + 0.5;
            ctx.DrawLine(grid, new Point(x, 10), new Point(x, Bottom));
        }

        var bar = new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.5);
        double active = Output(2);
        for (int k = 0; k < 64; k++)
        {
            double ratio = Output(8 + k), gain = Output(72 + k);
            // Gains at or below 0.001 (-60 dB) and ratios past MaxRatio are not drawn.
            if (!double.IsFinite(ratio) || !double.IsFinite(gain) || gain <= 0.001 || ratio > MaxRatio)
            {
                continue;
            }

            // Maps -48 dB to an empty bar and 0 dB to full height. Example: gain 0.5 is about -6
            // dB, giving 87.5% height.
            double height = Math.Clamp(1 + 20 * Math.Log10(gain) / 48.0, 0, 1) * (Bottom - 12);
            double x = Math.Round(X(ratio)) + 0.5;
            ctx.DrawLine(bar, new Point(x, Bottom), new Point(x, Bottom - height));
        }

        int count = (int)Math.Round(V("partial_count", 32.0));
        Text(ctx, $"{count} partials", new Point(3, -1), "Nd.Brush.DisplayTitle", 9, false, false);
        // The negated comparison also treats a NaN active output as no voice.
        if (!(active > 0))
        {
            Text(ctx, "No voice", new Point(size.Width - 3, -1), "Nd.Brush.DisplayScale", 9, true, false);
        }
    }
}
