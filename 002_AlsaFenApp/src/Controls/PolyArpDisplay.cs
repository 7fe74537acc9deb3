using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The poly arp's three lanes over one step grid: the rhythm (the hits its fill spreads over
/// its length), the octave lane climbing from its low to its high octave, and the velocity lane
/// from its low to its high velocity. Each lane repeats at its own length.
/// </summary>
public sealed class PolyArpDisplay : LiveDisplay
{
    private const int Steps = 16;

    public PolyArpDisplay(DeviceBoxViewModel box) : base(box,
        "r_kind", "r_length", "r_hits", "r_wshift", "o_length", "o_low", "o_high", "v_length", "v_low", "v_high", "gate") { }

    // A lane's value at a step, stepping linearly from low to high over the lane's length.
    private double Ramp(string lane, int step, double low, double high)
    {
        int length = Math.Clamp((int)Math.Round(V(lane + "_length", 4)), 1, 64);
        int at = step % length;
        return length == 1 ? low : low + (high - low) * at / (length - 1);
    }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        double cell = s.Width / Steps, third = s.Height / 3;
        var line = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (int i = 1; i < 3; i++) ctx.DrawLine(line, new(0, Math.Round(third * i) + .5), new(s.Width, Math.Round(third * i) + .5));
        int rLength = Math.Clamp((int)Math.Round(V("r_length", 8)), 1, 64);
        int hits = Math.Clamp((int)Math.Round(V("r_hits", 4)), 0, rLength);
        int shift = (int)Math.Round(V("r_wshift", 0));
        double gate = Math.Clamp(V("gate", .5), .05, 1);
        var on = Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale");
        var off = Alpha("Nd.Brush.DisplayScale", .25);
        for (int step = 0; step < Steps; step++)
        {
            double x = step * cell;
            bool hit = EuclidDisplay.Hit(step % rLength, rLength, hits, shift);
            ctx.DrawRectangle(hit ? on : off, null, new Rect(x + 1, 3, Math.Max(1, cell * (hit ? gate : 1) - 2), third - 6), 1, 1);
            double octave = Ramp("o", step, V("o_low", 0), V("o_high", 1));
            double range = Math.Max(1, Math.Abs(V("o_high", 1) - V("o_low", 0)));
            double oy = third * 2 - 3 - (octave - Math.Min(V("o_low", 0), V("o_high", 1))) / range * (third - 8);
            ctx.DrawRectangle(Brush("Nd.Brush.DisplayAccent"), null, new Rect(x + 2, oy - 2, Math.Max(1, cell - 4), 3));
            double velocity = Math.Clamp(Ramp("v", step, V("v_low", 64), V("v_high", 127)) / 127, 0, 1);
            double h = (third - 6) * velocity;
            ctx.DrawRectangle(Alpha("Nd.Brush.DisplayTitle", .7), null, new Rect(x + 2, s.Height - 3 - h, Math.Max(1, cell - 4), h));
        }
        Text(ctx, "Rhythm", new(3, 2), "Nd.Brush.DisplayScale", 8);
        Text(ctx, "Octave", new(3, third + 2), "Nd.Brush.DisplayScale", 8);
        Text(ctx, "Velocity", new(3, third * 2 + 2), "Nd.Brush.DisplayScale", 8);
    }
}
