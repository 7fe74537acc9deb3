using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The maximizer's transfer: input pushed up by the threshold (the gain it adds) into the
/// ceiling, the knee softened by the character; a gain-reduction meter on the right. The
/// threshold handle drags sideways.
/// </summary>
public sealed class MaximizerDisplay : LiveDisplay
{
    private const double Low = -48, Meter = 8;

    public MaximizerDisplay(DeviceBoxViewModel box) : base(box, "threshold", "ceiling", "character", "mode")
    { FollowsFrames = true; }

    protected override string GestureLabel => "Set Threshold";

    private double Width(Size s) => Math.Max(1, s.Width - Meter - 2);
    private double X(double db, Size s) => Width(s) * (db - Low) / -Low;
    private double Y(double db, Size s) => s.Height * (6 - Math.Clamp(db, Low - 6, 6)) / (6 - Low);

    // The gain the threshold adds drives the input into a soft ceiling; the character widens
    // the knee (0 hard, 1 about 6 dB).
    private double Output(double input)
    {
        double gain = -Math.Min(0, V("threshold", 0)), ceiling = V("ceiling", -0.3);
        double knee = 6 * Math.Clamp(V("character", .5), 0, 1);
        double driven = input + gain, over = driven - ceiling;
        if (knee > 0 && Math.Abs(over) < knee / 2) return driven - Math.Pow(over + knee / 2, 2) / (2 * knee);
        return over > 0 ? ceiling : driven;
    }

    protected override IReadOnlyList<Point> Handles(Size size) => [new(X(V("threshold", 0), size), Y(V("ceiling", -0.3), size))];

    protected override void Drag(int handle, Point position, Size size) =>
        P("threshold")?.SetValue(Math.Round(Math.Min(0, Low + position.X / Width(size) * -Low) * 10) / 10);

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (double db = -36; db < 0; db += 12)
        {
            ctx.DrawLine(grid, new(Math.Round(X(db, s)) + .5, 0), new(Math.Round(X(db, s)) + .5, s.Height));
            ctx.DrawLine(grid, new(0, Math.Round(Y(db, s)) + .5), new(Width(s), Math.Round(Y(db, s)) + .5));
        }
        var points = new List<Point>();
        for (double x = 0; x <= Width(s); x++) points.Add(new(x, Y(Output(Low + x / Width(s) * -Low), s)));
        ctx.DrawGeometry(Alpha("Nd.Brush.Range", .12), null, Polyline(points, true, s.Height));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.6), Polyline(points));
        double ceilingY = Math.Round(Y(V("ceiling", -0.3), s)) + .5;
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayAccent", .6), 1, new DashStyle([3, 3], 0)), new(0, ceilingY), new(Width(s), ceilingY));
        var bar = new Rect(s.Width - Meter, 0, Meter, s.Height);
        ctx.DrawRectangle(Brush("Nd.Brush.ControlBg"), null, bar);
        ctx.DrawRectangle(Brush("Nd.Brush.DisplayAccent"), null, new Rect(bar.X, 0, Meter, s.Height * Math.Clamp(Box.MeterValue, 0, 1)));
        Ring(ctx, Handles(s)[0], "Nd.Brush.DisplayAccent", 4.5);
        Text(ctx, $"+{Fmt.Num(-Math.Min(0, V("threshold", 0)))} dB  → {Fmt.Num(V("ceiling", -0.3))} dB", new(3, 2), "Nd.Brush.DisplayTitle", 9);
    }
}
