using System.Globalization;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// The Spacer: its sidechain spectrum, with the band it is working in shaded between two
/// draggable lines. The cut it has made curls down from the top edge below the strip.
/// </summary>
/// <remarks>
/// The band is edited here as "low" and "high".
/// </remarks>
public sealed class SpacerDisplay : LiveDisplay
{
    private const double Header = 12;        // the strip for the handles' rings
    private const double LevelFloorDb = -60; // the masker spectrum's own floor
    private const double CutRangeDb = 30;    // the cut gets 30 dB of the display on its own scale
    /// <summary>
    /// With a ratio of 1.25, a low edge at 800 Hz keeps the high edge at 1000 Hz or above.
    /// </summary>
    private const double MinRatio = 1.25;    // the band cannot be dragged shut

    public SpacerDisplay(DeviceBoxViewModel box)
        : base(box, "amount", "low", "high", "mix") =>
        // The spectrum and the cut are the machine's own, so the drawing frame samples them.
        FollowsFrames = true;

    protected override string GestureLabel => "Set Spacer Range";

    // For the sidechain spectrum, which alone can arrive empty (nothing strapped yet).
    private double Live(int output, double fallback) =>
        output < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[output])
            ? Box.LiveOutputs[output]
            : fallback;

    // The band, defaults matching the box's.
    public double Low => V("low", 20);
    public double High => V("high", MaxHz);

    protected override IReadOnlyList<Point> Handles(Size size) =>
    [
        new(XOf(Low, size.Width), Header / 2),
        new(XOf(High, size.Width), Header / 2),
    ];

    /// <summary>
    /// Each edge is clamped against the other's current value divided or multiplied by MinRatio, so
    /// no drag can cross or close the band; values are rounded to whole hertz.
    /// </summary>
    protected override void Drag(int handle, Point position, Size size)
    {
        double hz = HzOf(position.X, size.Width);
        if (handle == 0)
            P("low")?.SetValue(Math.Round(Math.Clamp(hz, 20, High / MinRatio)));
        else
            P("high")?.SetValue(Math.Round(Math.Clamp(hz, Low * MinRatio, MaxHz)));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // Below this size the header strip and labels would not fit, so nothing is drawn.
        if (size.Width < 10 || size.Height < 20)
            return;

        FrequencyGrid(ctx, size, 0, -1, 1000);
        double height = size.Height - Header;

        // The levels are dBFS; the header strip is not — the spectrum runs from
        // LevelFloorDb (the bottom edge) to 0 (the top of the area below the strip).
        double LevelY(double db) => Header + height * (0 - Math.Clamp(db, LevelFloorDb, 0)) / -LevelFloorDb;

        // The masker spectrum — one point per band, at the band's frequency.
        string level = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
        string cut = Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale";

        var points = new List<Point>(32);
        for (int b = 0; b < 32; b++)
            points.Add(new Point(XOf(SpacerLayout.BandFrequency(b), size.Width),
                LevelY(Live(SpacerLayout.LevelOutput(b), -150))));
        ctx.DrawGeometry(Alpha("Nd.Brush.DisplayScale", 0.28), null, Polyline(points, true, size.Height));
        ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayScale", 0.6)), Polyline(points, false, 0));

        // The cut the track has made, per band, on its own 30 dB scale down from the top of
        // the area below the strip. Drawn only while some band is being cut.
        var cuts = new List<Point>(32);
        double gr = 0;
        for (int b = 0; b < 32; b++)
        {
            // Only cuts count: positive reductions are taken as 0, and gr ends up holding the
            // deepest cut across the 32 bands.
            double db = Math.Min(0, Live(SpacerLayout.ReductionOutput(b), 0));
            gr = Math.Min(gr, db);
            cuts.Add(new Point(XOf(SpacerLayout.BandFrequency(b), size.Width),
                Header + height * Math.Clamp(-db, 0, CutRangeDb) / CutRangeDb));
        }
        // The 0.05 dB threshold keeps rounding noise from drawing a cut or showing a nonzero
        // readout.
        if (gr < -0.05)
        {
            ctx.DrawGeometry(Alpha(cut, 0.4), null, Polyline(cuts, true, Header));
            ctx.DrawGeometry(null, new Pen(Brush(cut), 1.4), Polyline(cuts, false, 0));
        }

        // The band — the region the machine works in, shaped as "low" and "high" shape it.
        IBrush outside = Alpha("Nd.Brush.Display", 0.55);
        double lowX = XOf(Low, size.Width), highX = XOf(High, size.Width);
        // The band's outside is dimmed only where it falls within the width; an edge at or beyond
        // the side needs no rectangle.
        if (lowX > 0) ctx.DrawRectangle(outside, null, new Rect(0, Header, lowX, height));
        if (highX < size.Width) ctx.DrawRectangle(outside, null, new Rect(highX, Header, size.Width - highX, height));

        var edge = new Pen(Brush(level));
        foreach (double x in new[] { lowX, highX })
        {
            double line = Math.Round(x) + 0.5;
            ctx.DrawLine(edge, new Point(line, 10), new Point(line, size.Height));
            Ring(ctx, new Point(line, Header / 2), level, 4);
        }

        if (Box.Sidechain is null)
            Text(ctx, "Choose the track to make room for in Sidechain →",
                new Point(size.Width / 2, size.Height / 2 - 6), "Nd.Brush.DisplayTitle",
                alignRight: false, horizontalCenter: true);
        else
            Text(ctx, gr < -0.05 ? "Cut  " + Fmt.Signed(gr, "0.0") + " dB" : "Cut  0.0 dB",
                new Point(lowX + 4, size.Height - 13), "Nd.Brush.DisplayTitle");
        Text(ctx, "Amount " + (Math.Round(V("amount", 0.5) * 100)).ToString(CultureInfo.InvariantCulture) + " %",
            new Point(highX - 4, size.Height - 13), "Nd.Brush.DisplayScale", alignRight: true);
    }
}
