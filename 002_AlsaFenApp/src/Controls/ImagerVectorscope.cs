/*
 * Draws a vectorscope with persistence and two meter rows beneath it. Tick runs first: it advances
 * to the oldest of three sample buffers, overwrites it with the current ring of sample pairs and
 * that ring's head, and updates a decaying peak. Render then scales by that peak and draws the
 * three buffers as polylines, oldest and faintest first, clipped to the square scope area. Below
 * the scope it draws a correlation bar and a balance marker, each read from its own live output.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

// GAS Imager vectorscope. Each tick copies the device's retained ring of live sample pairs into
// one of three generations; the generations composite oldest first as fading trail passes
// (persistence). The Correlation and Balance outputs drive the two meter rows below the scope.
public sealed class ImagerVectorscope : LiveDisplay
{
    private const int Frames = 3; // generational composite trail
    private const int MeterRow = 13;

    private readonly int _scope;
    private readonly int _scopePoints;
    private readonly int _scopeHead;
    private readonly int _correlation;
    private readonly int _balance;
    /// <summary>
    /// Each of the three buffers holds scopePoints interleaved pairs. Element 2j is plotted
    /// vertically and 2j + 1 horizontally. The _heads slot with the same index keeps the ring head
    /// that was read with that buffer.
    /// </summary>
    private readonly float[][] _points;
    private readonly int[] _heads = new int[Frames];
    private int _newest;
    /// <summary>
    /// Tick always leaves this value above zero. It starts at 0.05, and while decaying it never
    /// falls below 0.03, so the division in Render is always defined.
    /// </summary>
    private double _peak = 0.05;

    public ImagerVectorscope(DeviceBoxViewModel box) : this(box, 152, 512, 4, 0, 2)
    {
    }

    public ImagerVectorscope(DeviceBoxViewModel box, int scope, int scopePoints, int scopeHead, int correlation, int balance) : base(box)
    {
        FollowsFrames = true;
        _scope = scope;
        _scopePoints = scopePoints;
        _scopeHead = scopeHead;
        _correlation = correlation;
        _balance = balance;
        _points = Enumerable.Range(0, Frames).Select(_ => new float[2 * scopePoints]).ToArray();
    }

    /// <summary>
    /// Uses the fallback when the index is past the published outputs or the value is NaN or
    /// infinite, so a short or partly filled output list never throws.
    /// </summary>
    private double Live(int output, double fallback) =>
        output < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[output]) ? Box.LiveOutputs[output] : fallback;

    public double Correlation => Live(_correlation, 0.0);

    public double Balance => Live(_balance, 0.0);

    protected override void Tick()
    {
        // Moving the index before writing overwrites the oldest buffer: _newest cycles 0, 1, 2, 0.
        _newest = (_newest + 1) % Frames;
        var target = _points[_newest];
        double peak = 0;
        for (int i = 0; i < target.Length; i++)
        {
            var raw = (float)Live(_scope + i, 0.0);
            target[i] = raw;
            peak = Math.Max(peak, Math.Abs(raw));
        }

        _heads[_newest] = (int)Live(_scopeHead, 0.0);
        // The peak rises at once to a louder frame but falls slowly. For example, with _peak 0.5
        // and a frame peak of 0.2, the result is 0.485 + 0.006 = 0.491.
        _peak = peak > _peak ? peak : Math.Max(0.03, _peak * 0.97 + peak * 0.03);
    }

    public override void Render(DrawingContext ctx)
    {
        Size size = Bounds.Size;
        // Keeps the scope square while reserving 30 pixels for the meter rows. On a 200 by 200
        // control, scopeHeight is min(200, 170) = 170, the centre is (100.5, 85.5) and the radius
        // is 82.5; the half-pixel offsets keep 1-pixel axes crisp.
        double scopeHeight = Math.Max(10.0, Math.Min(size.Width, size.Height - 26 - 4));
        double cx = Math.Round(size.Width / 2) + 0.5, cy = Math.Round(scopeHeight / 2) + 0.5;
        double radius = scopeHeight / 2 - 3;
        var axis = new Pen(Alpha("Nd.Brush.DisplayLine", 0.9));
        var grid = new Pen(Alpha("Nd.Brush.DisplayScale", 0.35), dashStyle: new DashStyle([2, 3], 0));
        ctx.DrawLine(axis, new Point(cx, cy - radius), new Point(cx, cy + radius));
        ctx.DrawLine(axis, new Point(cx - radius, cy), new Point(cx + radius, cy));
        // Scaling by the square root of one half puts the diagonal ends on the circle of the axis
        // radius.
        double corner = radius * Math.Sqrt(0.5);
        ctx.DrawLine(grid, new Point(cx - corner, cy - corner), new Point(cx + corner, cy + corner));
        ctx.DrawLine(grid, new Point(cx + corner, cy - corner), new Point(cx - corner, cy + corner));
        Text(ctx, "L", new Point(cx - corner - 2, cy - corner - 12), "Nd.Brush.DisplayScale", 9, true, false);
        Text(ctx, "R", new Point(cx + corner + 2, cy - corner - 12), "Nd.Brush.DisplayScale", 9, false, false);
        Text(ctx, "M", new Point(cx + 3, 0), "Nd.Brush.DisplayScale", 9, false, false);

        // Places the current peak at 90% of the radius.
        double scale = radius / _peak * 0.9;
        string stroke = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
        using (ctx.PushClip(new Rect(0, 0, size.Width, scopeHeight)))
        {
            // Drawing from age 2 down to 0 puts the newest, most opaque trace on top. With _newest
            // 0, the ages map to buffers 1, 2 and 0.
            for (int age = Frames - 1; age >= 0; age--)
            {
                int index = (_newest - age + Frames) % Frames;
                var points = _points[index];
                int head = _heads[index];
                var geometry = new StreamGeometry();
                using (var geo = geometry.Open())
                {
                    for (int i = 0; i < _scopePoints; i++)
                    {
                        // Starting at the stored head walks the ring in its own order and wraps at
                        // scopePoints. Each pair is negated, so positive values move up and left.
                        int j = (head + i) % _scopePoints;
                        var p = new Point(cx - points[2 * j + 1] * scale, cy - points[2 * j] * scale);
                        if (i == 0)
                        {
                            geo.BeginFigure(p, false);
                        }
                        else
                        {
                            geo.LineTo(p);
                        }
                    }

                    geo.EndFigure(false);
                }

                ctx.DrawGeometry(null, new Pen(Alpha(stroke, age switch { 0 => 0.85, 1 => 0.4, _ => 0.18 })), geometry);
            }
        }

        // The correlation row starts 4 pixels below the scope and the balance row sits MeterRow
        // pixels lower.
        double meterY = scopeHeight + 4;
        Meter(ctx, new Rect(0, meterY, size.Width, 10), Correlation, "Corr", Fmt.Signed(Correlation, "0.00"), true);
        double balance = Balance;
        // Values within 0.005 of zero read as centred. Otherwise the magnitude is shown as a
        // percentage with its side, so -0.27 reads as "27 L".
        string balanceReading = Math.Abs(balance) < 0.005 ? "C" : Math.Round(Math.Abs(balance) * 100).ToString(CultureInfo.InvariantCulture) + " " + (balance < 0 ? "L" : "R");
        Meter(ctx, new Rect(0, meterY + MeterRow, size.Width, 10), balance, "Bal", balanceReading, false);
    }

    private void Meter(DrawingContext ctx, Rect row, double value, string label, string reading, bool correlation)
    {
        // Leaves 24 pixels on the left for the label and 30 on the right for the reading, with a
        // minimum track width of 4.
        var track = new Rect(row.X + 24, row.Y + 2, Math.Max(4, row.Width - 24 - 30), Math.Max(3, row.Height - 3));
        Text(ctx, label, new Point(row.X + 1, row.Y - 2), "Nd.Brush.DisplayScale", 9, false, false);
        Text(ctx, reading, new Point(row.Right - 1, row.Y - 2), "Nd.Brush.DisplayTitle", 9, true, false);
        ctx.DrawRectangle(Brush("Nd.Brush.DisplayFill"), null, track);
        double center = track.X + track.Width / 2;
        // The value is clamped to -1 to 1 and measured from the track centre, so 0.5 on a
        // 100-pixel track lands 25 pixels right of centre.
        double head = center + Math.Clamp(value, -1, 1) * (track.Width / 2);
        string fill = !Enabled ? "Nd.Brush.DisplayScale" : correlation && value < 0 ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayAccent";
        if (correlation)
        {
            // Correlation fills from the centre to the value and stays at least 1 pixel wide. A
            // negative value switches to the second accent colour.
            ctx.DrawRectangle(Brush(fill), null, new Rect(Math.Min(center, head), track.Y, Math.Max(1, Math.Abs(head - center)), track.Height));
        }
        else
        {
            // Balance draws a 3-pixel marker, clamped so it stays inside the track at either
            // extreme.
            ctx.DrawRectangle(Brush(fill), null, new Rect(Math.Clamp(head - 1.5, track.X, track.Right - 3), track.Y - 1, 3, track.Height + 2));
        }

        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayScale")), new Point(Math.Round(center) + 0.5, track.Y - 1), new Point(Math.Round(center) + 0.5, track.Bottom + 1));
    }
}
