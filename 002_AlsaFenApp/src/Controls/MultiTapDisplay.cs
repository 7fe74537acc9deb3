/*
 * Draws Multi Tap's delay heads as bars on a time axis and lets one dragged handle set spread and
 * taper. The axis runs from zero to predelay plus length, where length comes from a note value at
 * the project tempo when sync is on, or from milliseconds otherwise. Each bar's place follows
 * spread, its height its taper gain against the loudest head, its colour its pan side, and its
 * opacity the first live output. Handles maps spread to x and taper to y, and Drag inverts that
 * mapping to write both back.
 */
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// Multi Tap's control path: the window it speaks in — one end at the first head, one at the last — and the layout within it.
public sealed class MultiTapDisplay : LiveDisplay
{
    public MultiTapDisplay(DeviceBoxViewModel box) : base(box, new[] { "sync", "length_note", "length_ms", "predelay", "taps", "spread", "taper", "width", "chop" })
    { FollowsFrames = true; }

    protected override string GestureLabel => "Set Multi Tap Spread and Taper";
    /// <summary>
    /// Rounded and clamped to 1..64, so a stored 8.4 draws 8 bars.
    /// </summary>
    private int Taps => Math.Clamp((int)Math.Round(V("taps", 8)), 1, 64);
    /// <summary>
    /// A sync value of 0.5 or more counts as on.
    /// </summary>
    private double LengthMs => V("sync", 1) >= 0.5 ? MultiTapLayout.NoteMs((int)Math.Round(V("length_note", 7)), Box.Owner.Session.Project.Tempo) : V("length_ms", 600);

    /// <summary>
    /// Spread −1..1 maps across the inner width, so spread 0 on a 112 px control gives x = 6 + 0.5
    /// × 100 = 56. Taper is inverted so that +1 sits at the top.
    /// </summary>
    protected override System.Collections.Generic.IReadOnlyList<Point> Handles(Size size) => new[] { new Point(Side + (V("spread", 0) + 1) / 2 * (size.Width - 12), Header + (1 - (V("taper", -0.3) + 1) / 2) * (size.Height - Header - Footer)) };
    protected override void Drag(int handle, Point position, Size size)
    {
        // Clamping pins the value at ±1 when the pointer leaves the plot.
        P("spread")?.SetValue(Math.Clamp((position.X - Side) / (size.Width - 2 * Side) * 2 - 1, -1, 1));
        P("taper")?.SetValue(Math.Clamp(1 - (position.Y - Header) / (size.Height - Header - Footer) * 2, -1, 1));
    }

    // -- layout
    private const double Header = 13, Footer = 12, Side = 6;

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // Below 40 px there is no room for the labels and bars.
        if (size.Width < 40 || size.Height < 40) return;
        var line = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
        var accent = Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale";
        // -- the scale
        var taps = Taps;
        var length = LengthMs;
        var first = V("predelay", 0);
        // The floor of 1 ms keeps the x division finite when predelay and length are both zero.
        var span = Math.Max(1, first + length);
        // For example, 1500 gives "1.50 s" and 600 gives "600 ms".
        string Ms(double value) => value >= 1000 ? (value / 1000).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s" : value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms";
        // The half-pixel offset lands the quarter gridlines on whole pixels.
        for (var i = 1; i < 4; i++) { var x = Math.Round(Side + i / 4.0 * (size.Width - 12)) + 0.5; ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .25)), new Point(x, Header), new Point(x, size.Height - Footer)); }
        var axis = size.Height - Footer;
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .5)), new Point(Side, axis + .5), new Point(size.Width - Side, axis + .5));
        // -- the heads and their taper
        var gains = Enumerable.Range(0, taps).Select(i => MultiTapLayout.Gain(i, taps, V("taper", -0.3))).ToArray();
        var peak = gains.Max();
        // -- what the host reports for the first output shades the heads; full strength until it reports
        var ring = Box.LiveOutputs.Count > 0 ? Box.LiveOutputs[0] : 1;
        // A non-finite report draws at full strength; otherwise 0..1 maps to 0.35..1, so silence
        // still shows the bars faintly.
        var ringing = double.IsFinite(ring) ? 0.35 + 0.65 * Math.Clamp(ring, 0, 1) : 1;
        // Each bar takes 45% of its slot, kept between 1.5 and 6 px.
        var width = Math.Clamp((size.Width - 12) / taps * 0.45, 1.5, 6);
        for (var i = 0; i < taps; i++)
        {
            var when = first + length * MultiTapLayout.Position(i, taps, V("spread", 0));
            var x = Side + when / span * (size.Width - 12);
            var height = (axis - Header) * gains[i] / peak;
            var pan = MultiTapLayout.Pan(i, taps, V("width", 0.6));
            // Heads panned right take the second accent; heads panned left or near the centre take
            // the line colour.
            var brush = pan < -0.05 ? line : pan > 0.05 ? accent : line;
            ctx.FillRectangle(Alpha(brush, ringing), new Rect(x - width / 2, axis - height, width, height), 1);
        }
        // -- the spread handle
        foreach (var handle in Handles(size)) Ring(ctx, handle, line, Side);
        // -- the labels
        Text(ctx, taps + " tap" + (taps == 1 ? "" : "s") + " · " + Ms(length) + (first > 0.5 ? " + " + Ms(first) : ""), new Point(3, 0), "Nd.Brush.DisplayTitle", 9, false, false);
        Text(ctx, "drag: Spread · Taper", new Point(size.Width - 3, 0), "Nd.Brush.DisplayScale", 9, true, false);
        Text(ctx, "0", new Point(Side, axis), "Nd.Brush.DisplayScale", 9, false, false);
        Text(ctx, Ms(span), new Point(size.Width - Side, axis), "Nd.Brush.DisplayScale", 9, true, false);
    }
}
