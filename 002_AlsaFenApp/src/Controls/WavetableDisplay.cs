/*
 * Renders nine normalized cycles of one wavetable shape, sampled evenly across the 0..1 morph
 * range and drawn back to front with a diagonal offset. The cycle at the current position is then
 * drawn on top in a heavier stroke. The shape comes from the rounded table parameter and the
 * position from the pos parameter. Handles and Drag map that position to and from a horizontal
 * rail along the bottom edge using the same 4-pixel margins. Frame samples WavetableShapes.Value
 * and caches arrays per shape and quantized position, so repeated renders reuse them.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>Wavetable view: the cycle at the current position in color, in front of
/// frames across the whole morph range. The oscillator's POSITION handle is draggable.</summary>
public sealed class WavetableDisplay : LiveDisplay
{
    private readonly string _table;
    private readonly string _position;
    /// <summary>
    /// Keyed by shape and by position quantized to 64 steps, so it holds at most Names.Length * 64
    /// arrays.
    /// </summary>
    private readonly Dictionary<(int Shape, int Frame), double[]> _cache = [];

    public WavetableDisplay(DeviceBoxViewModel box, string oscillator)
        : base(box, [oscillator + "_table", oscillator + "_pos"])
    {
        _table = oscillator + "_table";
        _position = oscillator + "_pos";
        Cursor = new Cursor(StandardCursorType.SizeWestEast);
    }

    protected override string GestureLabel => "Set Position";
    protected override bool GrabNearestOnClick => true;

    /// <summary>
    /// Defines a single handle on a rail inset 4 pixels each side and 6 pixels above the bottom
    /// edge; Render draws its ring from this same point.
    /// </summary>
    protected override IReadOnlyList<Point> Handles(Size size)
        => [new Point(4 + V(_position) * (size.Width - 8), size.Height - 6)];

    /// <summary>
    /// Inverse of Handles: x = 4 maps to 0 and x = width - 4 maps to 1, with values beyond clamped.
    /// Math.Max(1, ...) keeps the divisor positive on very narrow controls, and nothing is set when
    /// P returns null.
    /// </summary>
    protected override void Drag(int handle, Point position, Size size)
        => P(_position)?.SetValue(Math.Clamp((position.X - 4) / Math.Max(1, size.Width - 8), 0, 1));

    /// <summary>One cycle, normalized so the frames are comparable.</summary>
    private double[] Frame(int shape, double pos)
    {
        // The cycle is computed from the quantized step rather than the raw position, so a cached
        // array always matches its key; for example, 0.5 * 63 = 31.5 rounds to even, giving step
        // 32 and position 32/63.
        var key = (shape, (int)Math.Round(pos * 63));
        if (_cache.TryGetValue(key, out var cached)) return cached;
        // Allocates CycleSamples + 1 points so the last one sits at p = 1 and the drawn line spans
        // a full cycle.
        var samples = new double[WavetableShapes.CycleSamples + 1];
        for (var i = 0; i <= WavetableShapes.CycleSamples; i++)
            samples[i] = WavetableShapes.Value(shape, key.Item2 / 63.0, i / (double)WavetableShapes.CycleSamples);
        // Dividing by the largest magnitude scales each frame to a peak of exactly 1; the 1e-9
        // floor avoids dividing by zero for an all-zero cycle.
        var peak = Math.Max(1e-9, samples.Max(Math.Abs));
        for (var i = 0; i <= WavetableShapes.CycleSamples; i++) samples[i] /= peak;
        return _cache[key] = samples;
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var shape = Math.Clamp((int)Math.Round(V(_table)), 0, WavetableShapes.Names.Length - 1);
        var position = V(_position);

        // frames across the morph range, stacked behind the current one
        const int neighbours = 8;
        var depth = size.Width * 0.18;
        var lift = size.Height * 0.32;
        var width = size.Width - depth - 8;
        // Height is the frame's half-height. For a 200 by 100 control, depth = 36, lift = 32,
        // width = 156 and height = 27, so the front frame's zero line sits at y = 61 and its peaks
        // reach 61 ± 24.3.
        var height = (size.Height - lift - 14) / 2;
        // Layers run from t = 1 (furthest right, highest, alpha 0.25) down to t = 0 (front, alpha
        // 0.45), so nearer cycles paint over farther ones.
        for (var layer = neighbours; layer >= 0; layer--)
        {
            var t = layer / (double)neighbours;
            var ox = 4 + depth * t;
            var oy = size.Height - 12 - height - lift * t;
            var frame = Frame(shape, t);
            var points = frame.Select((v, i) => new Point(ox + width * i / WavetableShapes.CycleSamples, oy - v * height * 0.9)).ToList();
            ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayScale", 0.25 + 0.20 * (1 - t)), 1), Polyline(points));
        }

        // the cycle at the current position, in the range color
        {
            // The raw position sets this cycle's offset, while Frame still snaps its shape to the
            // nearest of 64 steps.
            var t = position;
            var ox = 4 + depth * t;
            var oy = size.Height - 12 - height - lift * t;
            var frame = Frame(shape, t);
            var points = frame.Select((v, i) => new Point(ox + width * i / WavetableShapes.CycleSamples, oy - v * height * 0.9)).ToList();
            ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.8), Polyline(points));
        }

        // position rail and grabber
        var rail = new Rect(4, size.Height - 7, size.Width - 8, 2);
        ctx.DrawRectangle(Brush("Nd.Brush.ControlBg"), null, rail);
        Ring(ctx, Handles(size)[0], "Nd.Brush.DisplayAccent", 3.5);

        Text(ctx, WavetableShapes.Names[shape], new Point(3, 2), "Nd.Brush.DisplayTitle", 9);
        // Shows the position as a whole-number percentage in the top-right corner.
        Text(ctx, Fmt.Num(position * 100, "0") + "%", new Point(size.Width - 3, 2), "Nd.Brush.DisplayScale", 9, right: true);
    }
}
