using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// The Envelope Filter: the two sweep edges are dashes; the trace is the filter following
/// the envelope between them; the fill is the envelope. The louder the input, the more of
/// the sweep you hear.
/// </summary>
public sealed class EnvelopeFilterDisplay : LiveDisplay
{
    /// <summary>
    /// One column per frame, so the trace spans the last 150 frames; Render spreads them over the
    /// width with 149 gaps.
    /// </summary>
    private const int Length = 150;

    // Ring buffers, one entry per frame: the envelope level (0–1, the fill), the total
    // level, and the filter's cutoff (the trace, left out where it is not positive).
    private readonly double[] _envelope = new double[Length];
    private readonly double[] _total = new double[Length];
    private readonly double[] _cutoff = new double[Length];
    private int _head;

    private const double LowHz = 20;
    private const double HighHz = 20_000;

    public EnvelopeFilterDisplay(DeviceBoxViewModel box)
        : base(box, "type", "from", "to", "direction", "vowel_start", "vowel_end", "lfo_amount")
    {
        FollowsFrames = true;
        // NaN fails the "> 0" test in Render, so frames not yet recorded leave a gap in the trace
        // instead of dropping to the axis floor.
        Array.Fill(_cutoff, double.NaN);
    }

    /// <summary>
    /// Reads a live output, falling back when the box has not reported that many outputs yet or the
    /// value is NaN or infinite.
    /// </summary>
    private double Out(int i, double fallback) =>
        i < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[i]) ? Box.LiveOutputs[i] : fallback;

    /// <summary>
    /// Type 3 is the vowel setting; "type" is rounded so a value near 3 still counts.
    /// </summary>
    public bool Vowel => (int)Math.Round(V("type", 1)) == 3;

    public double Cutoff => Out(2, double.NaN);

    protected override void Tick()
    {
        _envelope[_head] = Out(0, 0);
        _total[_head] = Out(1, 0);
        _cutoff[_head] = Cutoff;
        // The head always points at the oldest entry, which Render reads first.
        _head = (_head + 1) % Length;
    }

    // The frequency axis — 20 Hz to 20 kHz, logarithmic.
    private static double Y(double hz, double height) =>
        height - 2 - (height - 4) * Math.Log(Math.Clamp(hz, LowHz, HighHz) / LowHz) / Math.Log(HighHz / LowHz);

    /// <summary>
    /// Y maps 20 Hz to two pixels above the bottom and 20 kHz to two below the top, e.g. 632 Hz
    /// lands halfway on a 104-pixel height.
    /// </summary>
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var guide = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        foreach (double hz in new double[] { 100, 1_000, 10_000 })
        {
            // Rounding then adding half a pixel puts a one-pixel line on a pixel centre so it
            // stays sharp.
            double y = Math.Round(Y(hz, size.Height)) + 0.5;
            ctx.DrawLine(guide, new Point(0, y), new Point(size.Width, y));
            Text(ctx, hz >= 1_000 ? $"{hz / 1_000:0}k" : $"{hz:0}", new Point(size.Width - 2, y - 11),
                "Nd.Brush.DisplayScale", 9, alignRight: true);
        }

        double barWidth = size.Width / (Length - 1);
        var bars = new List<Point>(Length);
        var totals = new List<Point>(Length);
        var trace = new List<Point>(Length);
        for (int i = 0; i < Length; i++)
        {
            int idx = (_head + i) % Length;
            bars.Add(new Point(i * barWidth, size.Height - _envelope[idx] * (size.Height - 2)));
            totals.Add(new Point(i * barWidth, size.Height - _total[idx] * (size.Height - 2)));
            if (_cutoff[idx] > 0)
                trace.Add(new Point(i * barWidth, Y(_cutoff[idx], size.Height)));
        }

        ctx.DrawGeometry(Alpha("Nd.Brush.DisplayScale", 0.3), null, Polyline(bars, true, size.Height));

        // Total level — the orange line the LFO moves, drawn only while there is an LFO.
        if (V("lfo_amount", 0) > 0)
            ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayAccent2", 0.8)), Polyline(totals, false, 0));

        if (!Vowel)
        {
            // The sweep's edges. In a vowel setting these two are meaningless, so they are
            // not drawn at all.
            var edges = new Pen(Alpha("Nd.Brush.DisplayTitle", 0.6), 1, new DashStyle([3, 3], 0));
            foreach (string edge in new[] { "from", "to" })
            {
                double y = Math.Round(Y(V(edge, 1_000), size.Height)) + 0.5;
                ctx.DrawLine(edges, new Point(0, y), new Point(size.Width, y));
            }
        }

        // The filter — the one line the eye follows. Accent-coloured when enabled.
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), 1.5),
            Polyline(trace, false, 0));

        // Output 4 is the vowel position, clamped to 0–4 so it indexes the five vowels; without it
        // the "vowel_start" setting stands in.
        double position = Vowel
            ? Math.Clamp(Out(4, V("vowel_start", 0)), 0, 4)
            : 0;
        string label;
        if (Vowel)
        {
            // Near a whole position the label shows that vowel; between two, both of them.
            int whole = (int)Math.Floor(position);
            double fraction = position - whole;
            // The "whole >= 4" test catches position 4 exactly, where whole + 1 would run past the
            // last vowel.
            label = fraction < 0.15 || whole >= 4
                ? EnvelopeFilterLayout.Vowels[Math.Min(whole, 4)]
                : fraction > 0.85
                    ? EnvelopeFilterLayout.Vowels[whole + 1]
                    : EnvelopeFilterLayout.Vowels[whole] + "→" + EnvelopeFilterLayout.Vowels[whole + 1];
        }
        else
        {
            double hz = Cutoff;
            label = hz > 0 ? (hz >= 1_000 ? Fmt.Num(hz / 1_000, "0.00") + " kHz" : Fmt.Num(hz, "0") + " Hz") : "";
        }

        Text(ctx, label, new Point(3, 2), "Nd.Brush.DisplayTitle");

        // Output 4 is the vowel position, clamped to 0–4 so it indexes the five vowels; without it
        // the "vowel_start" setting stands in.
        double gain = Out(3, -120);
        Text(ctx, gain > -100 ? Fmt.Num(gain, "0") + " dB" : "", new Point(3, size.Height - 13), "Nd.Brush.DisplayScale");
        // The direction is rounded, so only values near 1 read as "Down"; anything else reads as
        // "Up".
        Text(ctx, Math.Round(V("direction", 0)) == 1 ? "Down" : "Up",
            new Point(size.Width / 2, 2), "Nd.Brush.DisplayScale", horizontalCenter: true);
    }
}
