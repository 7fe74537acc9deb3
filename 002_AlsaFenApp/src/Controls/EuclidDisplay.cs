/*
 * Draws four concentric rings, one per lane, each built from that lane's on, steps, pulses and
 * rotate parameters. Render walks every step of a ring and asks Hit whether the step carries a
 * pulse. A hit is drawn as a filled dot and a rest as an outline. Live outputs 0 to 3 give each
 * lane's playhead step, and outputs 4 to 7 give its firing flag. The playhead dot is enlarged, and
 * it takes the title colour while its lane fires.
 */
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>Four rings, one per lane: each is its pattern around a circle, with the
/// playhead running round it and the lit cells where the lane would fire.</summary>
public sealed class EuclidDisplay : LiveDisplay
{
    private const int Lanes = 4;

    public EuclidDisplay(DeviceBoxViewModel box) : base(box,
        Enumerable.Range(1, Lanes).SelectMany(n => new[]
        { $"l{n}_on", $"l{n}_steps", $"l{n}_pulses", $"l{n}_rotate" }).ToArray())
    {
        FollowsFrames = true;
    }

    /// <summary>The Bjorklund spread, placed at a step: a circular Bresenham, the pulses
    /// at `floor(step·pulses/steps)` rotated. Zero hits is nothing.</summary>
    public static bool Hit(int step, int steps, int pulses, int rotate)
    {
        steps = Math.Clamp(steps, 1, 32);
        pulses = Math.Clamp(pulses, 0, steps);
        if (pulses == 0) return false;
        // Wraps step minus rotate into 0..steps-1 even when the difference is negative: step 0,
        // rotate 3 and steps 8 give ((-3 % 8) + 8) % 8 = 5.
        var position = (((step - rotate) % steps) + steps) % steps;
        // With steps 8 and pulses 3, positions 0, 3 and 6 give 0, 1 and 2, all under 3, so those
        // steps hit and the other five rest.
        return position * pulses % steps < pulses;
    }

    /// <summary>
    /// A missing or non-finite output reads as -1, which matches no step and is never above 0.5, so
    /// neither a playhead nor firing is shown.
    /// </summary>
    private double Out(int index) =>
        index < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[index])
            ? Box.LiveOutputs[index] : -1;

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds.Size;
        if (b.Width < 40 || b.Height < 40) return;
        var center = new Point(b.Width / 2, b.Height / 2);
        var radius = Math.Min(b.Width, b.Height) / 2 - 6;
        for (var lane = 0; lane < Lanes; lane++)
        {
            var n = lane + 1;
            var on = V($"l{n}_on", 1) >= 0.5 && Enabled;
            var steps = Math.Clamp((int)Math.Round(V($"l{n}_steps", 16)), 1, 32);
            var pulses = (int)Math.Round(V($"l{n}_pulses", 4));
            var rotate = (int)Math.Round(V($"l{n}_rotate", 0));
            // Each inner lane shrinks by 22% of the outer radius, so lane 3 sits at 0.34 of it.
            var ringRadius = radius * (1 - lane * 0.22);
            var playhead = (int)Math.Round(Out(lane));
            var firing = Out(Lanes + lane) > 0.5;
            var tone = on ? (lane % 2 == 0 ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayAccent2")
                : "Nd.Brush.DisplayScale";
            ctx.DrawEllipse(null, new Pen(Alpha("Nd.Brush.DisplayScale", 0.35), 1), center,
                ringRadius, ringRadius);
            // The cells are sized to the spacing between steps on the ring.
            var dot = Math.Clamp(ringRadius * Math.PI / steps * 0.32, 1.5, 4.5);
            for (var step = 0; step < steps; step++)
            {
                var angle = -Math.PI / 2 + Math.PI * 2 * step / steps;
                var at = new Point(center.X + ringRadius * Math.Cos(angle),
                    center.Y + ringRadius * Math.Sin(angle));
                var here = on && step == playhead;
                if (Hit(step, steps, pulses, rotate))
                    ctx.DrawEllipse(here && firing ? Brush("Nd.Brush.DisplayTitle", null)
                        : Brush(tone, null), null, at,
                        here ? dot * 1.5 : dot, here ? dot * 1.5 : dot);
                else
                    ctx.DrawEllipse(null, new Pen(here ? Brush("Nd.Brush.DisplayTitle", null)
                        : Alpha(tone, 0.6), 1), at, dot * 0.7, dot * 0.7);
            }
        }
    }
}
