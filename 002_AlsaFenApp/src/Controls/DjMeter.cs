/*
 * Turns pushed linear peaks into a decaying dBFS level plus a peak-hold value, and paints them as
 * a green, yellow and red bar with a hold line. Each Push updates both values and requests a
 * redraw, so decay and hold times are counted in pushes, not in time.
 */
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Controls;

/// Vertical peak meter with ballistic decay and a hold line.
public sealed class DjMeter : Avalonia.Controls.Control
{
    /// <summary>
    /// -120 dB represents silence; both values start there.
    /// </summary>
    private double _level = -120, _hold = -120;
    private int _holdTicks;

    /// Feed a channel peak (linear 0..1); converted to dBFS and decayed for display.
    public void Push(float peak)
    {
        var db = peak > 0 ? 20 * Math.Log10(peak) : -120;
        // A louder peak jumps straight up; otherwise the level falls 1.5 dB per push, e.g. from
        // -10 to -11.5.
        _level = Math.Max(db, _level - 1.5);                       // fast attack, ballistic decay
        // A peak at or above the hold resets a 40-push wait; once it runs out, the hold drops 1 dB
        // per push, never below -120.
        if (db >= _hold) { _hold = db; _holdTicks = 40; }
        else if (--_holdTicks < 0) _hold = Math.Max(_hold - 1, -120);
        InvalidateVisual();
    }

    /// Meter scale: -60 dB (bottom) .. +6 dB (top).
    private double YOf(double db, double height) =>
        height * (1 - Math.Clamp((db + 60) / 66, 0, 1));

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds.Size;
        ctx.FillRectangle(DjTheme.Brush(this, "Nd.Brush.ControlBg", Brushes.Black), new Rect(b));
        var top = YOf(_level, b.Height);
        var hot = YOf(-6, b.Height);
        var clip = YOf(0, b.Height);
        var meter = DjTheme.Brush(this, "Nd.Brush.Meter", Brushes.Green);
        // Green fills up to the level but stops at the -6 dB mark; the yellow and red parts above
        // it are added only when the level exceeds -6 and 0 dB.
        ctx.FillRectangle(meter, new Rect(0, Math.Max(top, hot), b.Width, Math.Max(0, b.Height - Math.Max(top, hot))));
        if (top < hot) ctx.FillRectangle(DjTheme.Brush(this, "Nd.Brush.MeterHot", Brushes.Yellow), new Rect(0, Math.Max(top, clip), b.Width, hot - Math.Max(top, clip)));
        if (top < clip) ctx.FillRectangle(DjTheme.Brush(this, "Nd.Brush.MeterClip", Brushes.Red), new Rect(0, top, b.Width, clip - top));
        // A hold at or below -60 would sit on the bottom edge, so it is not drawn.
        if (_hold > -60)
        {
            var y = Math.Round(YOf(_hold, b.Height)) + 0.5;
            ctx.DrawLine(new Pen(DjTheme.Brush(this, "Nd.Brush.DeviceText", Brushes.White)), new Point(0, y), new Point(b.Width, y));
        }
    }
}
