using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The incoming clock: a scrolling trace of the clock input's level against the trigger
/// threshold, each crossing drawn as a tick, and the run and reset gates beside it (read from
/// the device's live outputs: clock, run, reset).
/// </summary>
public sealed class CvClockInDisplay : LiveDisplay
{
    private const int History = 120;
    private readonly Queue<double> _clock = new();
    private double _run, _reset;

    public CvClockInDisplay(DeviceBoxViewModel box) : base(box, "threshold", "rate", "transport", "lock")
    { FollowsFrames = true; }

    private double Live(int index) =>
        Box.LiveOutputs.Count > index && double.IsFinite(Box.LiveOutputs[index]) ? Box.LiveOutputs[index] : 0;

    protected override void Tick()
    {
        _clock.Enqueue(Math.Clamp(Live(0), 0, 1));
        while (_clock.Count > History) _clock.Dequeue();
        _run = Live(1);
        _reset = Live(2);
    }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        double lamps = 26, width = s.Width - lamps - 4, top = 14, height = s.Height - top - 4;
        double threshold = Math.Clamp(V("threshold", .5), 0, 1);
        double ty = Math.Round(top + height * (1 - threshold)) + .5;
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayAccent", .6), 1, new DashStyle([3, 3], 0)), new(0, ty), new(width, ty));
        var values = _clock.ToArray();
        var points = new List<Point>(values.Length);
        double step = width / (History - 1);
        for (int i = 0; i < values.Length; i++)
        {
            double x = (History - values.Length + i) * step;
            points.Add(new(x, top + height * (1 - values[i])));
            // A rising crossing of the threshold is one clock pulse.
            if (i > 0 && values[i - 1] < threshold && values[i] >= threshold)
                ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayTitle"), 1.5), new(x, top), new(x, top + 5));
        }
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.4), Polyline(points));
        void Lamp(double y, bool on, string label)
        {
            ctx.DrawEllipse(on ? Brush("Nd.Brush.DisplayAccent") : Alpha("Nd.Brush.DisplayScale", .3), null, new(s.Width - lamps / 2, y), 4, 4);
            Text(ctx, label, new(s.Width - lamps / 2, y + 6), "Nd.Brush.DisplayScale", 7, center: true);
        }
        Lamp(top + 8, _run >= .5, "Run");
        Lamp(top + height / 2 + 8, _reset >= .5, "Reset");
        Text(ctx, "Clock", new(3, 1), "Nd.Brush.DisplayTitle", 9);
    }
}
