using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The riser's energy over its length: a rise, a fall, a rise-and-fall or a hit, bent by the
/// curve and scaled by the energy, with the fade-in and the release tail after it.
/// </summary>
public sealed class RiserDisplay : LiveDisplay
{
    private static readonly string[] Types = ["Rise", "Fall", "Rise-Fall", "Hit"];

    public RiserDisplay(DeviceBoxViewModel box) : base(box, "type", "energy", "curve", "fade", "release", "bars", "seconds", "sync") { }

    // The shape at t (0..1 of the length): the curve bends it from linear toward exponential.
    private double Shape(int type, double t)
    {
        double bend = 1 + 3 * Math.Clamp(V("curve", .5), 0, 1);
        double rise = Math.Pow(t, bend), fall = Math.Pow(1 - t, bend);
        return type switch
        {
            1 => fall,
            2 => t < .5 ? Math.Pow(2 * t, bend) : Math.Pow(2 * (1 - t), bend),
            3 => Math.Exp(-6 * t),
            _ => rise,
        };
    }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        int type = Math.Clamp((int)Math.Round(V("type", 0)), 0, 3);
        double energy = Math.Clamp(V("energy", .8), 0, 1);
        double fade = Math.Clamp(V("fade", 0), 0, 1), release = Math.Clamp(V("release", .2), 0, 1);
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (int i = 1; i < 4; i++) { double x = Math.Round(s.Width * .8 * i / 4) + .5; ctx.DrawLine(grid, new(x, 0), new(x, s.Height)); }
        // The body takes 80% of the width, the release tail the rest.
        double body = s.Width * .8, top = 14, height = s.Height - top - 4;
        var points = new List<Point>();
        for (double x = 0; x <= body; x++)
        {
            double t = x / body;
            double level = Shape(type, t) * energy * (fade > 0 ? Math.Min(1, t / fade) : 1);
            points.Add(new(x, s.Height - 4 - height * level));
        }
        double end = Shape(type, 1) * energy;
        for (double x = body; x <= s.Width; x++)
        {
            double t = (x - body) / Math.Max(1, s.Width - body);
            points.Add(new(x, s.Height - 4 - height * end * (release > 0 ? Math.Exp(-t * 4 / release) : 0)));
        }
        ctx.DrawGeometry(Alpha("Nd.Brush.Range", .14), null, Polyline(points, true, s.Height));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.6), Polyline(points));
        string length = V("sync", 1) >= .5 ? $"{Fmt.Num(V("bars", 4), "0")} bars" : $"{Fmt.Num(V("seconds", 4))} s";
        Text(ctx, $"{Types[type]}  {length}", new(3, 2), "Nd.Brush.DisplayTitle", 9);
    }
}
