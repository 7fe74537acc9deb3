using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The vintage compressor's VU-style needle: gain reduction swinging left from 0 dB over a
/// 0..20 dB arc, under the model's name and its threshold and ratio.
/// </summary>
public sealed class VintageCompressorDisplay : LiveDisplay
{
    private static readonly string[] Models = ["VCA", "FET", "Opto", "Mu", "Tube"];
    private double _needle;

    public VintageCompressorDisplay(DeviceBoxViewModel box) : base(box, "model", "threshold", "ratio", "makeup")
    { FollowsFrames = true; }

    // The meter reads 0..1 over 0..36 dB of reduction, as the other compressors scale it; the
    // needle eases toward it so it swings rather than jumps.
    protected override void Tick()
    {
        double reduction = Math.Clamp(Box.MeterValue, 0, 1) * 36;
        _needle += (reduction - _needle) * .35;
    }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        var pivot = new Point(s.Width / 2, s.Height - 6);
        double radius = Math.Min(s.Width / 2 - 8, s.Height - 20);
        // -45° (20 dB) to +45° (0 dB) from vertical.
        Point At(double db, double r)
        {
            double angle = (45 - 90 * Math.Clamp(db, 0, 20) / 20) * Math.PI / 180;
            return new(pivot.X + r * Math.Sin(angle), pivot.Y - r * Math.Cos(angle));
        }
        var scale = new Pen(Alpha("Nd.Brush.DisplayScale", .8));
        foreach (double db in new double[] { 0, 1, 2, 3, 5, 7, 10, 15, 20 })
        {
            ctx.DrawLine(scale, At(db, radius - 6), At(db, radius));
            if (db is 0 or 5 or 10 or 20) Text(ctx, $"{db:0}", At(db, radius + 2) - new Point(0, 10), "Nd.Brush.DisplayScale", 8, center: true);
        }
        ctx.DrawLine(new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), 1.6), pivot, At(_needle, radius - 2));
        ctx.DrawEllipse(Brush("Nd.Brush.DisplayTitle"), null, pivot, 3, 3);
        int model = Math.Clamp((int)Math.Round(V("model", 0)), 0, Models.Length - 1);
        Text(ctx, Models[model], new(3, 2), "Nd.Brush.DisplayTitle", 9);
        Text(ctx, $"{Fmt.Num(V("threshold", -18))} dB  {Fmt.Num(V("ratio", 4))}:1", new(s.Width - 3, 2), "Nd.Brush.DisplayScale", 9, right: true);
    }
}
