/*
 * Draws a tape-machine display: a transport strip across the top 30% with two reels and speed,
 * tape and equalization labels from the "speed", "tape" and "eq" parameters, and below it one VU
 * meter per channel. Reel rotation, needle levels and the overload lamp all come from
 * Box.LiveOutputs through Out. A left click toggles ShowsPlayback, which switches the meters
 * between two output pairs and forces a redraw.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using System;

namespace AlsaFen.App.Controls;

public sealed class TapeDisplay : LiveDisplay
{
    private static readonly string[] Speeds = ["1⅞ ips", "7½ ips", "15 ips", "30 ips"];
    private static readonly string[] Tapes = ["Classic", "Modern", "Ferric"];
    private const double MinVu = -20;
    private const double MaxVu = 3;
    /// <summary>
    /// Half of the needle sweep in radians; Angle maps the scale onto -Span..+Span.
    /// </summary>
    private const double Span = 0.62;

    public TapeDisplay(DeviceBoxViewModel box)
        : base(box, "speed", "tape", "eq")
        => FollowsFrames = true;

    public bool ShowsPlayback { get; private set; }

    /// <summary>
    /// Falls back when the outputs list is too short or the value is NaN or infinite, so a partial
    /// output list still renders.
    /// </summary>
    private double Out(int i, double fallback) =>
        i < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[i]) ? Box.LiveOutputs[i] : fallback;

    /// <summary>
    /// Playback reads outputs 2 and 3, record reads 0 and 1; the -30 fallback is below MinVu, so
    /// Angle parks the needle at the left stop.
    /// </summary>
    public double Level(int channel) => Out((ShowsPlayback ? 2 : 0) + channel, -30);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only an unhandled left press toggles the view.
        if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        ShowsPlayback = !ShowsPlayback;
        InvalidateVisual();
        e.Handled = true;
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        ctx.DrawRectangle(Brush("Nd.Brush.Display", null), null, new Rect(size));
        double top = Math.Round(size.Height * 0.30);
        RenderTransport(ctx, new Rect(0, 0, size.Width, top));
        // The 9 is three 3-pixel gaps; a 209-pixel width gives two 100-pixel meters at x 3 and
        // 106.
        double width = (size.Width - 9) / 2;
        for (int channel = 0; channel < 2; channel++)
            RenderMeter(ctx, new Rect(3 + channel * (width + 3), top + 2, width, size.Height - top - 5), channel);
    }

    private void RenderTransport(DrawingContext ctx, Rect area)
    {
        var bright = Alpha("Nd.Brush.DisplayLine", 0.95);
        var dark = Brush("Nd.Brush.DisplayScale", null);
        double radius = area.Height / 2 - 3;
        // Output 5 is read as a fraction of a turn, so 0.25 gives π/2.
        double phase = Out(5, 0) * 2 * Math.PI;
        var left = new Point(area.X + radius + 6, area.Center.Y);
        var right = new Point(area.Right - radius - 6, area.Center.Y);
        var heads = new Rect(area.Center.X - 7, area.Bottom - 3, 14, 3);
        var belt = new Pen(Alpha("Nd.Brush.DisplayAccent2", Enabled ? 0.8 : 0.35), 1.4);
        ctx.DrawLine(belt, new Point(left.X, left.Y + radius), new Point(heads.X, heads.Y));
        ctx.DrawLine(belt, new Point(heads.X, heads.Y), new Point(heads.Right, heads.Y));
        ctx.DrawLine(belt, new Point(heads.Right, heads.Y), new Point(right.X, right.Y + radius));
        ctx.DrawRectangle(dark, null, heads, 1, 1);
        // Both reels use scale 1.0, so they turn in step.
        foreach (var (center, scale) in new[] { (left, 1.0), (right, 1.0) })
        {
            ctx.DrawEllipse(null, new Pen(bright, 1.2), center, radius, radius);
            ctx.DrawEllipse(Alpha("Nd.Brush.DisplayAccent2", 0.25), null, center, radius * 0.72, radius * 0.72);
            ctx.DrawEllipse(Brush("Nd.Brush.Display", null), new Pen(dark, 1), center, radius * 0.28, radius * 0.28);
            for (int spoke = 0; spoke < 3; spoke++)
            {
                double angle = scale * phase + spoke * 2 * Math.PI / 3;
                var from = new Point(center.X + Math.Cos(angle) * radius * 0.28, center.Y + Math.Sin(angle) * radius * 0.28);
                var to = new Point(center.X + Math.Cos(angle) * radius * 0.70, center.Y + Math.Sin(angle) * radius * 0.70);
                ctx.DrawLine(new Pen(dark, 1.2), from, to);
            }
        }
        // The default 2 shows "15 ips"; 2.6 rounds to 3, which selects "30 ips" and forces AES
        // below.
        int speedIndex = (int)Math.Clamp(Math.Round(V("speed", 2)), 0, 3);
        int formula = (int)Math.Clamp(Math.Round(V("tape", 0)), 0, 2);
        string equalization = speedIndex == 3 ? "AES" : V("eq", 0) >= 0.5 ? "IEC" : "NAB";
        Text(ctx, Speeds[speedIndex], new Point(area.Center.X, area.Y + 2), "Nd.Brush.DisplayTitle", 10, center: true);
        Text(ctx, Tapes[formula] + " · " + equalization, new Point(area.Center.X, area.Y + 15), "Nd.Brush.DisplayScale", 9, center: true);
    }

    /// <summary>
    /// 23 is MaxVu minus MinVu, so -20 maps to -Span and +3 to +Span; the clamp lets +4 overshoot
    /// slightly. For 0: -0.62 + 1.24·20/23 ≈ 0.458 rad.
    /// </summary>
    private static double Angle(double vu) => -Span + 2 * Span * (Math.Clamp(vu, MinVu, 4) - MinVu) / 23;

    private void RenderMeter(DrawingContext ctx, Rect area, int channel)
    {
        ctx.DrawRectangle(Alpha("Nd.Brush.DisplayLine", 0.25), new Pen(Alpha("Nd.Brush.DisplayLine", 0.8)), area, 3, 3);
        // The second bound keeps the arc's horizontal reach at 0.95 radius within half the width
        // minus 9.
        double radius = Math.Min(area.Height * 1.05, (area.Width / 2 - 9) / (0.95 * Math.Sin(Span)));
        // Placing the pivot 0.95 radius below area.Y + 12 puts the 0 label near the top; the pivot
        // can fall below the area.
        var pivot = new Point(area.Center.X, area.Y + 12 + radius * 0.95);
        Point At(double vu, double height)
        {
            double angle = Angle(vu);
            return new Point(pivot.X + Math.Sin(angle) * height, pivot.Y - Math.Cos(angle) * height);
        }
        var fine = new Pen(Brush("Nd.Brush.DisplayScale", null));
        var hot = new Pen(Brush("Nd.Brush.DisplayAccent2", null), 1.6);
        // The arc is built from 0.5-unit segments, drawn with the hot pen from 0 upward.
        for (double vu = MinVu; vu < MaxVu; vu += 0.5)
            ctx.DrawLine(vu >= 0 ? hot : fine, At(vu, radius * 0.86), At(vu + 0.5, radius * 0.86));
        foreach (double vu in new[] { MinVu, -10.0, -7, -5, -3, -2, -1, 0, 1, 2, 3 })
        {
            // Multiples of 5 and -3 get longer ticks (inner end 0.76 instead of 0.81).
            ctx.DrawLine(vu >= 0 ? hot : fine, At(vu, radius * 0.86), At(vu, radius * (vu % 5 == 0 || vu == -3 ? 0.76 : 0.81)));
            if (vu is -10.0 or -5.0 or 0.0 or 3.0 or MinVu)
            {
                var p = At(vu, radius * 0.95);
                Text(ctx, vu > 0 ? $"+{vu}" : $"{vu}", new Point(p.X, p.Y - 6), vu >= 0 ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale", 9, center: true);
            }
        }
        Text(ctx, (channel == 0 ? "L" : "R") + " · " + (ShowsPlayback ? "PLAY" : "REC"), new Point(area.Right - 13, area.Bottom - 13), "Nd.Brush.DisplayScale", 9, true);
        // One shared output drives the lamp on both meters; it lights only above 0.6 while
        // enabled.
        bool overloaded = Out(4, 0) > 0.6 && Enabled;
        var led = new Point(area.Right - 7, area.Bottom - 7);
        ctx.DrawEllipse(overloaded ? Brush("Nd.Brush.DisplayAccent2", null) : Alpha("Nd.Brush.DisplayLine", 0.9), null, led, 3, 3);
        double level = Level(channel);
        // The clip hides the part of the needle running from a pivot below the area.
        using (ctx.PushClip(area))
            ctx.DrawLine(new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale", null), 1.4), pivot, At(Enabled ? level : -30, radius * 0.9));
    }
}
