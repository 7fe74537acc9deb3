/*
 * Draws bands over a frequency grid and lets the pointer edit them. Band edges come from the xover
 * parameters, with 20 Hz and MaxHz closing the outer bands. Each band's drive fills a rectangle
 * whose top shows that drive as a share of MaxDrive. Handles lists the crossover handles first and
 * then one handle per band, and Drag relies on that order to pick the parameter it sets. Live
 * outputs supply the excess and spectrum curves, each band's live move, and the learned curve with
 * its progress.
 */
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>Bands along the frequency axis: the edges between bands drag sideways, each
/// band's drive is the height of its area, dragged up for more. Behind them the excess
/// curve and the spectrum, and while Learn is on the learned curve and its progress.</summary>
public sealed class ExciterDisplay : LiveDisplay
{
    private const double TopDb = 0;     // where the axis ends: drive's own ceiling
    private const double BottomDb = -96; // the gain floor the bins report at
    private const double MaxDrive = 24;

    public ExciterDisplay(DeviceBoxViewModel box) : base(box,
    [
        "xover1", "xover2", "xover3", "bands", "learn", "delta",
        "band1_drive", "band2_drive", "band3_drive", "band4_drive",
        "band1_on", "band2_on", "band3_on", "band4_on",
        "band1_solo", "band2_solo", "band3_solo", "band4_solo",
        "band1_mode", "band2_mode", "band3_mode", "band4_mode",
    ])
    {
        FollowsFrames = true;
    }

    protected override string GestureLabel => "Edit Exciter";

    /// <summary>
    /// The bands parameter counts bands beyond the first: its default of 3 gives four bands and
    /// three crossover edges.
    /// </summary>
    private int Count => (int)Math.Round(V("bands", 3)) + 1;

    private double Out(int i) => i < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[i])
        ? Box.LiveOutputs[i] : double.NaN;

    /// <summary>The edge between band s and band s+1 in Hz, and band b's two edges.</summary>
    private double Split(int s) => V($"xover{s + 1}", s switch { 0 => 160, 1 => 1500, _ => 6500 });
    /// <summary>
    /// With three bands at the default splits, band 0 spans 20–160 Hz, band 1 spans 160–1500 Hz,
    /// and band 2 runs from 1500 Hz to MaxHz.
    /// </summary>
    private (double Lo, double Hi) Edges(int band) =>
        (band == 0 ? 20 : Split(band - 1), band >= Count - 1 ? MaxHz : Split(band));

    /// <summary>
    /// At a height of 100 and the default drive of 6 dB, the top sits at 100 × (1 − 6/24) = 75;
    /// drives outside 0..24 pin to the bottom or the top.
    /// </summary>
    private double AmountY(int band, double height) => height *
        (1 - Math.Clamp(V(ExciterLayout.Param(band + 1, "drive"), 6) / MaxDrive, 0, 1));

    private double BandX(int band, double width)
    {
        var (lo, hi) = Edges(band);
        return (XOf(lo, width) + XOf(hi, width)) / 2;
    }

    protected override IReadOnlyList<Point> Handles(Size size)
    {
        // The lowest 11 pixels stay free for the mode labels, and band handles are kept at least
        // 12 pixels down, below the crossover handles at 6.
        var viz = size.Height - 11;
        var result = new List<Point>();
        for (var i = 0; i < Count - 1; i++) result.Add(new Point(XOf(Split(i), size.Width), 6));
        for (var band = 0; band < Count; band++)
            result.Add(new Point(BandX(band, size.Width), Math.Max(12, AmountY(band, viz))));
        return result;
    }

    protected override void Drag(int handle, Point position, Size size)
    {
        var splits = Count - 1;
        // Crossover handles come first, matching the order in Handles, and their x position is
        // turned back into Hz.
        if (handle < splits) { P($"xover{handle + 1}")?.SetValue(HzOf(position.X, size.Width)); return; }
        var band = handle - splits;
        var viz = size.Height - 11;
        // Height maps back to drive: at a viz of 100, a y of 25 sets 24 × 0.75 = 18 dB. Math.Max
        // keeps a tiny control from dividing by zero or by a negative.
        P(ExciterLayout.Param(band + 1, "drive"))?.SetValue(
            MaxDrive * Math.Clamp(1 - position.Y / Math.Max(1, viz), 0, 1));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var w = size.Width;
        var h = size.Height - 11;
        var viz = new Size(w, h);
        FrequencyGrid(ctx, viz, TopDb, BottomDb, MaxDrive);

        var enabled = Enabled;
        // While any band is soloed, every band without solo is drawn as off.
        var soloing = Enumerable.Range(1, Count).Any(b => V(ExciterLayout.Param(b, "solo"), 0) >= 0.5);
        for (var band = 0; band < Count; band++)
        {
            var (lo, hi) = Edges(band);
            var x0 = XOf(lo, w);
            var x1 = XOf(hi, w);
            var on = V(ExciterLayout.Param(band + 1, "on"), 1) >= 0.5 && !(soloing && V(ExciterLayout.Param(band + 1, "solo"), 0) < 0.5);
            var y = AmountY(band, h);

            // The drive's reach: a rectangle, quiet while the control is off.
            ctx.DrawRectangle(Alpha("Nd.Brush.DisplayAccent", enabled && on ? 0.16 : 0.05), null,
                new Rect(x0 + 1, y, Math.Max(0, x1 - x0 - 2), h - y));

            // The band's live move, drawn as a cap over its drive when it is large enough.
            var moved = Out(128 + band);
            // Drive 6 with a move of 3 puts the cap at 9 dB, 0.625 of the height down. Moves of
            // 0.2 or less, or the NaN from a missing output, draw no cap.
            if (double.IsFinite(moved) && Math.Abs(moved) > 0.2 && on)
            {
                var cap = Math.Clamp(V(ExciterLayout.Param(band + 1, "drive"), 6) + moved, 0, 24);
                var capY = Math.Round(h * (1 - cap / 24)) + 0.5;
                ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayAccent2", 0.9), 1), new Point(x0 + 4, capY), new Point(x1 - 4, capY));
            }

            var mode = (int)Math.Round(V(ExciterLayout.Param(band + 1, "mode"), 0));
            // The mode indexes ModeNames clamped to 0..5, and the label is skipped on bands 30
            // pixels wide or less.
            var tag = on ? ExciterLayout.ModeNames[Math.Clamp(mode, 0, 5)] : "Off";
            if (x1 - x0 > 30)
                Text(ctx, tag, new Point((x0 + x1) / 2, h), on ? "Nd.Brush.DisplayScale" : "Nd.Brush.DisplayLine", 9, center: true);
        }

        // The output blocks hold 64 bins each: excess from 0, spectrum from 64, and the learned
        // curve from 141. A block counts as present when any bin is above -96 dB; NaN bins compare
        // false and do not count.
        bool Any(int offset) => Enumerable.Range(0, 64).Any(i => Out(offset + i) > TopDb - 96);
        List<Point> Curve(int offset, double shift = 0) =>
            [.. Enumerable.Range(0, 64).Select(i =>
            {
                // Non-finite bins are placed 6 dB under the floor, at -102, below the grid.
                var v = Out(offset + i);
                return new Point(XOf(ExciterLayout.BinHz(i), w),
                    YOfDb(double.IsFinite(v) ? v + shift : BottomDb - 6, h, TopDb, BottomDb));
            })];

        if (Any(0))
        {
            var excess = Curve(0);
            ctx.DrawGeometry(Alpha("Nd.Brush.DisplayScale", enabled ? 0.22 : 0.10), null, Polyline(excess, true, h));
            ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayScale", enabled ? 0.85 : 0.40), 1.1), Polyline(excess, false, 0));
        }
        if (Any(64))
        {
            var spectrum = Curve(64);
            ctx.DrawGeometry(Alpha("Nd.Brush.DisplayAccent", enabled ? 0.20 : 0.08), null, Polyline(spectrum, true, h));
            ctx.DrawGeometry(null, new Pen(Brush(enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale", null), 1.5), Polyline(spectrum, false, 0));
        }

        // The learned curve, dashed, bright while Learn is on.
        var learning = V("learn", 0) >= 0.5;
        // Output 209 must be above zero for the learned curve to draw, and the progress text reads
        // it as seconds. The curve then also needs Learn on or an excess curve, and it is raised
        // by 18 dB.
        if (Out(209) > 0 &&
            (learning || Any(0)))
        {
            var detected = Curve(141, shift: 18);
            ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayAccent2", learning ? 0.9 : 0.45), 1.2,
                new DashStyle([2, 3], 0)), Polyline(detected, false, 0));
        }
        if (learning)
        {
            // The learning progress as a bar along the top, with its state in words.
            var status = Out(140);
            // Output 140 is the progress fraction. NaN reads as 0, which shows the prompt to play
            // the track instead of a time.
            var sureness = Math.Clamp(double.IsFinite(status) ? status : 0, 0, 1);
            ctx.DrawRectangle(Alpha("Nd.Brush.DisplayLine", 0.6), null, new Rect(0, 0, w, 3));
            ctx.DrawRectangle(Brush("Nd.Brush.DisplayAccent2", null), null,
                new Rect(0, 0, w * sureness, 3));
            var verdict = sureness > 0
                ? $"Learning… {Out(209):0.0} s"
                : "Learning — play the track";
            Text(ctx, verdict, new Point(w / 2, 5), "Nd.Brush.DisplayTitle", 10, center: true);
        }
        else if (V("delta", 0) >= 0.5)
            Text(ctx, "Delta · harmonics only", new Point(w - 3, 4), "Nd.Brush.DisplayTitle", 10, right: true);

        // The edges between bands, dashed across the curve area.
        var wallPen = new Pen(Brush(enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale", null),
            1, new DashStyle([3, 3], 0));
        for (var i = 0; i < Count - 1; i++)
        {
            var x = Math.Round(XOf(Split(i), w)) + 0.5;
            ctx.DrawLine(wallPen, new Point(x, 0), new Point(x, h));
        }
        var handles = Handles(size);
        // The first Count − 1 handles are crossovers, drawn as squares; the rest are band drives,
        // drawn as rings.
        for (var i = 0; i < handles.Count; i++)
            if (i < Count - 1) Square(ctx, handles[i], enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale", 5);
            else Ring(ctx, handles[i], enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale", 4);
    }
}
