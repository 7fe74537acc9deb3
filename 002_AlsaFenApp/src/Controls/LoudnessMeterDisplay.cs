/*
 * Draws a loudness meter from the box's live outputs: a large short-term figure, a column of
 * further figures and a scrolling graph against the target's band. Tick runs once per frame and
 * pushes a timestamped sample of readings 1 and 0 into a fixed ring buffer. Render reads that
 * buffer from oldest to newest, drops samples older than the window, and maps values to pixels
 * with the local gy function, which pins them to the Top and Bottom range. Both stored readings
 * come from whichever output block is active, input or reference.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;


/// <summary>
/// Loudness levels for one device: the short-term reading large, the
/// momentary, integrated, range, true peak and PLR figures beside it, and
/// the last thirty seconds as a graph against the target's band.
/// </summary>
public sealed class LoudnessMeterDisplay : LiveDisplay
{
    /// <summary>
    /// Samples older than this are skipped in Render but stay in the ring buffer until they are
    /// overwritten.
    /// </summary>
    public const double HistorySeconds = 30;
    /// <summary>
    /// Top and Bottom bound the graph's LUFS scale: 0 maps to the graph's top edge and -42 to its
    /// bottom.
    /// </summary>
    public const double Top = 0;
    public const double Bottom = -42;
    /// <summary>
    /// 4096 slots cover 30 seconds at up to about 136 ticks per second; at a faster tick rate the
    /// oldest kept sample is younger than the window and the graph's left side stays empty.
    /// </summary>
    private const int Capacity = 4096;

    /// <summary>
    /// _head is the slot the next Tick writes; _count is how many slots hold samples, capped at
    /// Capacity.
    /// </summary>
    private int _head;
    private int _count;
    /// <summary>
    /// Each entry holds seconds since construction, Reading(1) and Reading(0), stored as float.
    /// </summary>
    private readonly (double Time, float Live, float Reference)[] _history =
        new (double, float, float)[Capacity];
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public LoudnessMeterDisplay(DeviceBoxViewModel box) : base(box, "target")
    {
        FollowsFrames = true;
    }

    /// <summary>
    /// Missing outputs read as NaN rather than zero, so the IsFinite checks below treat them as
    /// absent.
    /// </summary>
    private double Live(int output) =>
        output < Box.LiveOutputs.Count ? Box.LiveOutputs[output] : double.NaN;

    /// <summary>
    /// Whether the meter is listening to the reference track rather than
    /// the input.
    /// </summary>
    public bool ListeningToReference => Live(31) >= 0.5;

    /// <summary>
    /// The input's readings start at output 0 and the reference track's at output 12, so Reading(n)
    /// returns the same figure from whichever block is active.
    /// </summary>
    private int Source =>
        ListeningToReference
            ? 12
            : 0;

    /// <summary>
    /// Indices as used here: 0 is shown as momentary, 1 short-term, 2 integrated, 3 range and 4
    /// true peak.
    /// </summary>
    public double Reading(int reading) => Live(Source + reading);

    public LoudnessMeterLayout.Target Target =>
        LoudnessMeterLayout.TargetAt(V("target"));

    protected override void Tick()
    {
        // The time is stored with the values so that Render places points by age rather than by
        // slot, which keeps the time scale right when frames arrive unevenly.
        _history[_head] = (_clock.Elapsed.TotalSeconds, (float)Reading(1), (float)Reading(0));
        // The head wraps, so once the buffer is full each new sample overwrites the oldest one.
        _head = (_head + 1) % Capacity;
        _count = Math.Min(_count + 1, Capacity);
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var target = Target;
        Text(
            ctx,
            ListeningToReference ? "REFERENCE" : "INPUT",
            new Point(2, 0),
            ListeningToReference ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale"
        );
        var shortTerm = Reading(1);
        Text(ctx, LoudnessMeterLayout.Format(shortTerm), new Point(2, 10), "Nd.Brush.DisplayTitle", 26);
        Text(ctx, "LUFS short-term", new Point(3, 41), "Nd.Brush.DisplayScale");

        double y = 54;
        // Writes the label at the left and the value right-aligned to x = 104, then moves down 10
        // px for the next row; a warning colours the value only while Enabled.
        void metric(string label, string value, bool warn = false)
        {
            Text(ctx, label, new Point(3, y), "Nd.Brush.DisplayScale");
            Text(ctx, value, new Point(104, y), warn && Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayTitle", right: true);
            y += 10;
        }

        var integrated = Reading(2);
        var truePeak = Reading(4);
        // For example, a -1 dB true peak over -14 LUFS integrated gives 13 LU; PLR stays NaN while
        // integrated is -70 or lower.
        var plr = double.IsFinite(truePeak) && double.IsFinite(integrated) && integrated > -70
            ? truePeak - integrated : double.NaN;
        metric("Momentary", LoudnessMeterLayout.Format(Reading(0)));
        // Warns once integrated is more than 1 LU above the target, for example above -13 for a
        // -14 target.
        metric("Integrated", LoudnessMeterLayout.Format(integrated), double.IsFinite(integrated) && integrated > target.Lufs + 1);
        metric("Range", double.IsFinite(Reading(3)) ? Fmt.Num(Reading(3), "0.0") + " LU" : "—");
        metric("True Peak", double.IsFinite(truePeak) && truePeak > -100 ? LoudnessMeterLayout.Format(truePeak) + " dB" : "—", warn: truePeak > target.TruePeak);
        metric("PLR", double.IsFinite(plr) ? Fmt.Num(plr, "0.0") + " LU" : "—");

        // The graph starts at x = 112, to the right of the figures, and leaves 22 px on the right
        // for scale labels; each side is at least 10 px.
        var graph = new Rect(112, 2, Math.Max(10, size.Width - 112 - 22), Math.Max(10, size.Height - 4));
        ctx.DrawRectangle(Brush("Nd.Brush.DisplayFill"), null, graph);

        var grid = new Pen(Brush("Nd.Brush.DisplayLine"));
        // Draws lines at -6, -12 … -36; 0 and -42 are the graph's edges. Adding 0.5 after rounding
        // centres a one-pixel line on a pixel.
        for (var level = -6.0; level > Bottom; level -= 6)
        {
            var line = Math.Round(gy(level)) + 0.5;
            ctx.DrawLine(grid, new Point(graph.X, line), new Point(graph.Right, line));
            Text(ctx, level.ToString(CultureInfo.InvariantCulture).Replace('-', '−'), new Point(graph.Right + 20, line - 6), "Nd.Brush.DisplayScale", right: true);
        }

        // The band covers the target ±1 LU; because y grows downward, the +1 edge is the top.
        var bandTop = gy(target.Lufs + 1);
        var band = new Rect(graph.X, bandTop, graph.Width, Math.Max(1, gy(target.Lufs - 1) - bandTop));
        ctx.DrawRectangle(Alpha("Nd.Brush.DisplayAccent", 0.12), null, band);
        var targetLine = Math.Round(gy(target.Lufs)) + 0.5;
        ctx.DrawLine(
            new Pen(Alpha("Nd.Brush.DisplayAccent", 0.8), dashStyle: new DashStyle(new double[] { 3, 3 }, 0)),
            new Point(graph.X, targetLine), new Point(graph.Right, targetLine)
        );
        Text(ctx, target.Name + " " + LoudnessMeterLayout.Format(target.Lufs, "0"), new Point(graph.X + 3, targetLine - 11), "Nd.Brush.DisplayAccent");

        // A line needs at least two samples.
        if (_count < 2)
        {
            return;
        }
        var now = _clock.Elapsed.TotalSeconds;
        var live = new List<Point>();
        var reference = new List<Point>();
        // i = _count - 1 reaches the oldest slot and i = 0 the newest, so the points run left to
        // right; adding Capacity keeps the index from going negative before the modulo.
        for (var i = _count - 1; i >= 0; i--)
        {
            var (t, l, r) = _history[((_head - 1 - i) + Capacity) % Capacity];
            var age = now - t;
            if (age > HistorySeconds)
            {
                continue;
            }
            // Age 0 lands on the right edge and 30 s on the left, so a sample 15 s old sits in the
            // middle.
            var x = graph.Right - age / HistorySeconds * graph.Width;
            // Skip values the graph cannot place.
            if (float.IsFinite(r) && r > Bottom)
            {
                reference.Add(new Point(x, gy(r)));
            }
            if (float.IsFinite(l) && l > Bottom)
            {
                live.Add(new Point(x, gy(l)));
            }
        }
        var listening = Enabled
            ? ListeningToReference ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayAccent"
            : "Nd.Brush.DisplayScale";
        using (ctx.PushClip(graph))
        {
            if (reference.Count > 1)
            {
                ctx.DrawGeometry(null, new Pen(Alpha(listening, 0.35)), Polyline(reference));
            }
            if (live.Count > 1)
            {
                ctx.DrawGeometry(null, new Pen(Brush(listening), 1.5), Polyline(live));
            }
        }

        // The mapping is linear: on a 100 px graph at Y = 2, -21 LUFS gives 2 + 21 / 42 × 100 =
        // 52; values outside the range sit on the edges.
        double gy(double lufs) => graph.Y + (Top - Math.Clamp(lufs, Bottom, Top)) / (Top - Bottom) * graph.Height;
    }
}
