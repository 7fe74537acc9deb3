using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Engine;

namespace AlsaFen.App.Controls;

/// <summary>
/// The Match EQ's curves on the frequency axis: the smoothed reference and input spectra behind
/// the match curve the filter follows. Each frame it also reports which capture is running
/// (0 none, 1 reference, 2 input, 3 both) to the panel, which shows it as status text.
/// </summary>
public sealed class MatchEqDisplay : LiveDisplay
{
    private const double Range = 18;
    private readonly Action<int> _capture;
    private int _shownCapture = -1;
    private float[]? _hz, _correction, _reference, _input;

    public MatchEqDisplay(DeviceBoxViewModel box, Action<int> capture)
        : base(box, "amount", "smoothing", "low", "high", "max_boost", "max_cut", "output", "channels")
    {
        _capture = capture;
        FollowsFrames = true;
    }

    protected override void Tick()
    {
        MatchCaptureStatus? status;
        try
        {
            status = Box.Owner.Session.MatchCaptureStatusOf(Box.TrackId, Box.DeviceId);
            _hz ??= AudioEngine.MatchEqGrid();
            _correction = Box.Owner.Session.MatchCurve(Box.TrackId, Box.DeviceId, MatchCurve.Correction, 0);
            _reference = Box.Owner.Session.MatchCurve(Box.TrackId, Box.DeviceId, MatchCurve.Reference, 0);
            _input = Box.Owner.Session.MatchCurve(Box.TrackId, Box.DeviceId, MatchCurve.Input, 0);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or EngineException)
        {
            status = null;
        }
        var code = (int)(status?.Running ?? MatchCaptureTarget.None);
        // The panel's text changes only when the running capture does.
        if (code != _shownCapture)
        {
            _shownCapture = code;
            _capture(code);
        }
    }

    private void Curve(DrawingContext ctx, Size size, float[]? values, double centre, IPen pen)
    {
        if (_hz is null || values is null || values.Length == 0) return;
        var count = Math.Min(_hz.Length, values.Length);
        var points = new List<Point>(count);
        for (var i = 0; i < count; i++)
            points.Add(new Point(XOf(_hz[i], size.Width), YOfDb(values[i] - centre, size.Height, Range, -Range)));
        ctx.DrawGeometry(null, pen, Polyline(points));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        FrequencyGrid(ctx, size, Range, -Range, 6);
        var zero = Math.Round(YOfDb(0, size.Height, Range, -Range)) + .5;
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .5)), new Point(0, zero), new Point(size.Width, zero));
        // The spectra sit around their own mean level so their shapes compare on one axis.
        static double Mean(float[]? v) => v is { Length: > 0 } ? v.Average(x => (double)x) : 0;
        Curve(ctx, size, _reference, Mean(_reference), new Pen(Alpha("Nd.Brush.DisplayAccent", .55), 1));
        Curve(ctx, size, _input, Mean(_input), new Pen(Alpha("Nd.Brush.DisplayScale", .7), 1));
        Curve(ctx, size, _correction, 0, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.8));
        Text(ctx, _correction is null ? "Capture a reference and the input" : "Match", new Point(3, 2), "Nd.Brush.DisplayTitle", 9);
    }
}
