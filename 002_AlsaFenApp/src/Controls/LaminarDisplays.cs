/*
 * Draws two device panels from live parameter values: a transfer-curve plot for a harmonic
 * maximizer and two pitch-offset bars for a micro-pitch effect. Each class passes its parameter
 * keys to the LiveDisplay base and reads them back through V inside Render, painting the
 * background first and then the scale, data and labels.
 */
namespace AlsaFen.App.Controls;

using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using System;
using System.Collections.Generic;

public sealed class InflatorDisplay(DeviceBoxViewModel box) : LiveDisplay(box, "input", "effect", "curve", "clip_0db", "output")
{
    /// <summary>
    /// Maps u in 0..1 so that 0 stays 0 and 1 stays 1. The 2u − u² part is a soft knee, and the
    /// curveNorm·u(1−u)² term lifts or lowers the low-mid region. At u = 0.5 this gives 0.75 for
    /// curveNorm 0 and 0.875 for curveNorm 1.
    /// </summary>
    private static double Transfer(double u, double curveNorm)
        => Math.Clamp(2 * u - u * u + curveNorm * u * (1 - u) * (1 - u), 0.0, 1.0);

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        const double m = 10;
        double w = size.Width - m * 2, h = size.Height - m * 2;
        ctx.DrawRectangle(Brush("Nd.Brush.Display"), null, new Rect(0, 0, size.Width, size.Height));
        // 45° scale markers and full-scale range.
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayLine", 0.6)), new Point(m, size.Height - m), new Point(size.Width - m, m));
        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayLine")),
            new Point(m, size.Height - m), new Point(size.Width - m, size.Height - m));
        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayLine")),
            new Point(m, size.Height - m), new Point(m, m));
        double curve = V("curve");
        // A curve of ±50 or more saturates at ±1, so 25 gives 0.5. Effect is read as a percentage:
        // 100 draws the fully shaped curve and 0 draws the plain diagonal.
        double curveNorm = Math.Clamp(curve / 50.0, -1.0, 1.0);
        double bend = Math.Clamp(V("effect", 100) / 100.0, 0.0, 1.0);
        var points = new List<Point>();
        const int steps = 60;
        for (int i = 0; i <= steps; i++)
        {
            // There are 61 samples from u = 0 to 1. Y is flipped because screen y grows downward,
            // so y01 = 1 lands on the top margin.
            double u = i / (double)steps;
            double shaped = Transfer(u, curveNorm);
            // The device interpolates between input and bent response.
            double y01 = (1.0 - bend) * u + bend * shaped;
            points.Add(new Point(m + u * w, size.Height - m - y01 * h));
        }
        ctx.DrawGeometry(Alpha("Nd.Brush.DisplayAccent", 0.12), null, Polyline(points, true, size.Height - m));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), 2),
            Polyline(points));
        Text(ctx, "HARMONIC MAXIMIZER", new Point(m + 2, m + 2), "Nd.Brush.DisplayScale");
        // Non-negative values get an explicit plus sign, and "0.#" keeps at most one decimal, so
        // 12.34 shows +12.3.
        string curveText = curve >= 0 ? $"+{curve:0.#}" : $"{curve:0.#}";
        Text(ctx, $"Curve: {curveText}", new Point(size.Width - m - 2, size.Height - m - 12), "Nd.Brush.TextDim", size: 9);
    }
}

public sealed class MicroPitchDisplay(DeviceBoxViewModel box) : LiveDisplay(box, "pitch_left", "pitch_right", "delay_left", "delay_right", "width", "mix")
{
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        ctx.DrawRectangle(Brush("Nd.Brush.Display"), null, new Rect(0, 0, size.Width, size.Height));
        double center = size.Width / 2;
        double left = V("pitch_left", -9), right = V("pitch_right", 9);
        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayLine")),
            new Point(center, 6), new Point(center, size.Height - 6));
        // Two vertical-position bars growing from the center line: left
        // channel in the upper half, right in the lower half, ±50 cents.
        const double halfRange = 50.0;
        double yL = size.Height * 0.35, yR = size.Height * 0.65;
        // Cents are scaled so that ±50 ends 12 pixels short of the edge. With width 200 the center
        // is 100, so −9 cents gives −9/50·88 ≈ −15.8. The rectangle then starts left of the center
        // and keeps a positive width of 15.8.
        double lenL = left / halfRange * (center - 12);
        var barL = lenL >= 0 ? new Rect(center, yL - 6, lenL, 12) : new Rect(center + lenL, yL - 6, -lenL, 12);
        ctx.DrawRectangle(Brush("Nd.Brush.Range"), null, barL);
        // The three-section format prints a sign for nonzero values and a bare 0 for exactly zero.
        Text(ctx, $"L: {left:+0.0;-0.0;0}c", new Point(12, yL - 14), "Nd.Brush.Range");
        double lenR = right / halfRange * (center - 12);
        var barR = lenR >= 0 ? new Rect(center, yR - 6, lenR, 12) : new Rect(center + lenR, yR - 6, -lenR, 12);
        ctx.DrawRectangle(Brush("Nd.Brush.DisplayAccent"), null, barR);
        Text(ctx, $"R: {right:+0.0;-0.0;0}c", new Point(12, yR - 14), "Nd.Brush.DisplayAccent");
        Text(ctx, "MICROPITCH", new Point(center, size.Height - 13), "Nd.Brush.DisplayScale", centerText: true);
    }
}
