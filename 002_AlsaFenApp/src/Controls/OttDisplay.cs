/*
 * Draws a three-row level strip for a three-band compressor device. Each Tick reads the box's live
 * outputs through OttLayout indices. It keeps each band's input and output level in dB, which
 * jumps up at once but falls by at most 1.5 dB per tick, plus the current gain change. Render maps
 * those arrays onto bars across a -60 to 0 dB scale, shading the upward and downward regions only
 * when depth and the matching amount are above zero.
 */
using Avalonia;
using Avalonia.Media;
using AlsaFen.Core.Model;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// OTT's three-band strip: input and processed level bars over the upward/downward threshold
/// regions, with each band's live gain change.
/// </summary>
public sealed class OttDisplay : LiveDisplay
{
    /// <summary>
    /// Label and Value are the pixel widths kept free for band names on the left and the gain
    /// readout on the right; Floor is the bottom of the dB scale and the resting level of the bars.
    /// </summary>
    private const double Label = 30, Value = 40, Floor = -60;
    private readonly double[] _in = [Floor, Floor, Floor];
    private readonly double[] _out = [Floor, Floor, Floor];
    private readonly double[] _change = new double[3];

    public OttDisplay(DeviceBoxViewModel box) : base(box, "depth", "upward", "downward")
    {
        FollowsFrames = true;
    }

    /// <summary>
    /// Out-of-range indices and non-finite readings return the fallback, so a short or unfilled
    /// output list draws resting bars instead of throwing.
    /// </summary>
    private double Live(int output, double fallback) =>
        output < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[output])
            ? Box.LiveOutputs[output] : fallback;

    public double Change(int band) => _change[band];

    protected override void Tick()
    {
        // Rising values show at once and falling ones drop 1.5 dB per tick, e.g. shown -10 and now
        // -30 gives -11.5.
        static double Fall(double shown, double now) => now >= shown ? now : Math.Max(now, shown - 1.5);
        for (var band = 0; band < 3; band++)
        {
            _in[band] = Fall(_in[band], Math.Max(Floor, Live(OttLayout.Level(band), Floor)));
            _out[band] = Fall(_out[band], Math.Max(Floor, Live(OttLayout.Output(band), Floor)));
            _change[band] = Live(OttLayout.Change(band), 0);
        }
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // Maps -60..0 dB linearly across the bar area, clamped at both ends; with width 370 the
        // span is 300 px, so -30 dB lands at x 180.
        double X(double db) => Label + (size.Width - Label - Value) * Math.Clamp((db - Floor) / 60, 0, 1);
        var band = size.Height / 3;
        var up = V("upward") > 0.001 && V("depth") > 0.001;
        var down = V("downward") > 0.001 && V("depth") > 0.001;
        var grid = new Pen(Brush("Nd.Brush.DisplayLine"));
        for (var db = -48; db < 0; db += 12) { var gx = Math.Round(X(db)) + .5; ctx.DrawLine(grid, new Point(gx, 0), new Point(gx, size.Height)); }

        for (var row = 0; row < 3; row++)
        {
            // Row 0 goes in the bottom third and row 2 at the top.
            var top = band * (2 - row);
            var r = new Rect(Label, top + band * .22, size.Width - Label - Value, band * .56);
            Text(ctx, OttLayout.BandNames[row], new Point(2, top + band / 2 - 6), "Nd.Brush.DisplayScale", 9, false);
            ctx.DrawRectangle(Brush("Nd.Brush.DisplayFill"), null, r);
            // Left of the lower threshold: upward region. Right of the band's upper threshold: downward region.
            var a = X(-38);
            var b = X(OttLayout.AboveThresholdOf(row));
            if (up) ctx.DrawRectangle(Alpha("Nd.Brush.DisplayAccent2", .16), null, new Rect(r.X, r.Y, a - r.X, r.Height));
            if (down) ctx.DrawRectangle(Alpha("Nd.Brush.DisplayAccent", .16), null, new Rect(b, r.Y, r.Right - b, r.Height));
            var marker = new Pen(Brush("Nd.Brush.DisplayScale"), 1, new DashStyle(new double[] { 2, 2 }, 0));
            var xa = Math.Round(a) + .5; ctx.DrawLine(marker, new Point(xa, r.Y - 2), new Point(xa, r.Bottom + 2));
            var xb = Math.Round(b) + .5; ctx.DrawLine(marker, new Point(xb, r.Y - 2), new Point(xb, r.Bottom + 2));
            // Translucent full-height bar: input level. Thin solid bar: processed output.
            var wet = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
            // Deflating by 30% top and bottom leaves the output bar the middle 40% of the row.
            var thin = r.Deflate(new Thickness(0, r.Height * .30));
            ctx.DrawRectangle(Alpha(wet, .30), null, new Rect(r.X, r.Y, Math.Max(0, X(_in[row]) - r.X), r.Height));
            ctx.DrawRectangle(Brush(wet), null, new Rect(r.X, thin.Y, Math.Max(0, X(_out[row]) - r.X), thin.Height));
            var diff = _change[row];
            // Changes under 0.05 dB read as 0.0; only gains above that get the second accent
            // colour.
            Text(ctx, Math.Abs(diff) < .05 ? "0.0" : Fmt.Signed(diff, "0.0"),
                new Point(size.Width - 2, top + band / 2 - 6),
                diff > .05 ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayTitle",
                9, true);
        }
    }
}
