/*
 * Draws a doubler's voices as dots placed by stereo pan across the width and by delay down the
 * height, with one draggable handle that edits the width and delay parameters. Parameter values
 * are read through V and written through P from the base class. Measured per-voice delay and
 * detune come from the box's live outputs, and the computed values are used whenever an output is
 * missing. Render draws its ring at the point Handles returns, so the drawn handle and the dragged
 * handle share one position formula.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

public sealed class DoublerDisplay : LiveDisplay
{
    /// <summary>
    /// The vertical axis spans 0 to 110 ms below a 12 px header; Y clamps delays outside that span
    /// to the top or bottom edge.
    /// </summary>
    private const double Header = 12, TopMs = 0, BottomMs = 110;

    public DoublerDisplay(DeviceBoxViewModel box) : base(box, "voices", "delay", "detune", "width", "humanize") => FollowsFrames = true;
    protected override string GestureLabel => "Set Doubler Width and Delay";
    /// <summary>
    /// The stored parameter is offset by one: 0 gives one voice and 3 gives four, and any other
    /// value is clamped into 1..4.
    /// </summary>
    private int Voices => Math.Clamp((int)Math.Round(V("voices", 1)) + 1, 1, 4);
    /// <summary>
    /// NaN stands for an output not reported yet, so callers test IsFinite before using it.
    /// </summary>
    private double Live(int output) => output < Box.LiveOutputs.Count ? Box.LiveOutputs[output] : double.NaN;
    /// <summary>
    /// Maps pan -1..1 to pixels with a 14 px side margin, e.g. width 200 and pan 1 gives 100 + 86 =
    /// 186.
    /// </summary>
    private static double X(double pan, double width) => width / 2 + pan * (width / 2 - 14);
    private double Y(double ms, double height) => Header + (height - Header - 8) * Math.Clamp((ms - TopMs) / BottomMs, 0, 1);

    protected override IReadOnlyList<Point> Handles(Size size)
    {
        var voices = Voices;
        // The single handle follows the last voice.
        var last = DoublerLayout.Shape(voices - 1, voices);
        return [new Point(X(last.Pan * V("width", .8), size.Width), Y(DoublerLayout.VoiceDelayMs(V("delay", 18), voices - 1, voices), size.Height))];
    }

    protected override void Drag(int handle, Point position, Size size)
    {
        var voices = Voices;
        var last = DoublerLayout.Shape(voices - 1, voices);
        // Width changes only when the last voice is off-centre, because the formula divides by its
        // pan.
        if (Math.Abs(last.Pan) > .01) P("width")?.SetValue(Math.Clamp((position.X - size.Width / 2) / (size.Width / 2 - 14) / last.Pan, 0, 1));
        // Inverts Y without clamping, so a drag past the edges can still reach the delay limits.
        var ms = TopMs + (position.Y - Header) / (size.Height - Header - 8) * BottomMs;
        // Takes 22.5 ms off and divides by the last voice's delay factor, then rounds and clamps
        // the result to 5..60.
        P("delay")?.SetValue(Math.Clamp(Math.Round((ms - 22.5) / last.DelayFactor), 5, 60));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        if (size.Width < 20 || size.Height < 30) return;
        var accent = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
        var live = Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale";
        var grid = new Pen(Alpha("Nd.Brush.DisplayScale", .25));
        foreach (var t in new[] { 25, 50, 75, 100 })
        {
            var y = Math.Round(Y(t, size.Height)) + .5;
            ctx.DrawLine(grid, new(0, y), new(size.Width, y));
            Text(ctx, $"{t:0} ms", new(3, y - Header), "Nd.Brush.DisplayScale", 9);
        }
        var center = Math.Round(size.Width / 2) + .5;
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .5), 1, new DashStyle([2, 3], 0)), new(center, Header), new(center, size.Height));
        Text(ctx, "L", new(4, 0), "Nd.Brush.DisplayScale", 9);
        Text(ctx, "Dry", new(size.Width / 2, 0), "Nd.Brush.DisplayScale", 9, center: true);
        Text(ctx, "R", new(size.Width - 4, 0), "Nd.Brush.DisplayScale", 9, right: true);
        var width = V("width", .8);
        var delay = V("delay", 18);
        var detune = V("detune", 9);
        var humanize = V("humanize", .4);
        var voices = Voices;
        for (var voice = 0; voice < voices; voice++)
        {
            var shape = DoublerLayout.Shape(voice, voices);
            var x = X(shape.Pan * width, size.Width);
            var ms = DoublerLayout.VoiceDelayMs(delay, voice, voices);
            // Humanize spreads each dot by ±humanize × 5 ms, e.g. 0.4 gives ±2 ms, and bands of
            // 0.1 ms or less are not drawn.
            var band = humanize * 5;
            if (band > .1) ctx.DrawLine(new Pen(Alpha(accent, .35), 5, lineCap: PenLineCap.Round), new(x, Y(ms - band, size.Height)), new(x, Y(ms + band, size.Height)));
            var actualMs = Live(DoublerLayout.DelayOutput(voice));
            var actualCt = Live(DoublerLayout.DetuneOutput(voice));
            var y = Y(double.IsFinite(actualMs) ? actualMs : ms, size.Height);
            ctx.DrawLine(new Pen(Alpha(live, .5), 1), new(center, 14), new(x, y));
            ctx.DrawEllipse(Brush(accent), null, new(x, y), 5, 5);
            // Without a live reading, the set detune takes the voice's sign.
            var cents = double.IsFinite(actualCt) ? actualCt : detune * shape.DetuneSign;
            Text(ctx, (cents >= 0 ? "+" : "−") + Math.Abs(cents).ToString("0.0", CultureInfo.InvariantCulture) + " ct", new(x, y + 7), "Nd.Brush.DisplayTitle", 9, center: true);
        }
        foreach (var point in Handles(size)) Ring(ctx, point, accent, 7);
        // A doubles_only value below 0.5 shows the mix as a percentage, e.g. 0.5 shows "Dry/Wet 50
        // %".
        var mix = V("doubles_only") < .5 ? "Dry/Wet " + Math.Round(V("mix", .5) * 100).ToString(CultureInfo.InvariantCulture) + " %" : "Doubles only";
        Text(ctx, $"{voices} voice{(voices == 1 ? "" : "s")} · {mix}", new(size.Width - 4, size.Height - 13), "Nd.Brush.DisplayScale", 9, right: true);
    }
}
