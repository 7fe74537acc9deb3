using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The Harmonizer's four voices on one plane: across is each voice's pan, up and down its
/// interval in semitones (the dry voice sits on the centre line), the dot's size its level. Off
/// voices are drawn hollow. Dragging a voice sets its pan and interval (whole semitones) and
/// shows its page; the voice whose page is shown is highlighted.
/// </summary>
public sealed class HarmonizerDisplay : LiveDisplay
{
    const int Voices = 4;
    readonly Func<int> _shown;
    readonly Action<int> _select;

    public HarmonizerDisplay(DeviceBoxViewModel box, Func<int> shown, Action<int> select)
        : base(box, [.. Enumerable.Range(1, Voices).SelectMany(n => new[] { $"v{n}_on", $"v{n}_interval", $"v{n}_pan", $"v{n}_level" })])
    {
        _shown = shown;
        _select = select;
    }

    protected override string GestureLabel => "Edit Harmony Voice";

    (double Low, double High) Range(string id, double low, double high) =>
        P(id)?.Info is { } info ? (info.Min, info.Max) : (low, high);

    Point At(int voice, Size size)
    {
        int n = voice + 1;
        var (panLow, panHigh) = Range($"v{n}_pan", -1, 1);
        var (low, high) = Range($"v{n}_interval", -24, 24);
        var span = Math.Max(Math.Abs(low), Math.Abs(high));
        var pan = (V($"v{n}_pan") - panLow) / Math.Max(1e-9, panHigh - panLow);
        var interval = V($"v{n}_interval") / Math.Max(1e-9, span);
        return new Point(8 + pan * (size.Width - 16), size.Height / 2 - interval * (size.Height / 2 - 8));
    }

    protected override IReadOnlyList<Point> Handles(Size size) =>
        Enumerable.Range(0, Voices).Select(v => At(v, size)).ToList();

    protected override void Drag(int handle, Point position, Size size)
    {
        int n = handle + 1;
        if (_shown() != handle) _select(handle);
        var (panLow, panHigh) = Range($"v{n}_pan", -1, 1);
        var (low, high) = Range($"v{n}_interval", -24, 24);
        var span = Math.Max(Math.Abs(low), Math.Abs(high));
        var pan = panLow + Math.Clamp((position.X - 8) / Math.Max(1, size.Width - 16), 0, 1) * (panHigh - panLow);
        var interval = Math.Round((size.Height / 2 - position.Y) / Math.Max(1, size.Height / 2 - 8) * span);
        P($"v{n}_pan")?.SetValue(pan);
        P($"v{n}_interval")?.SetValue(Math.Clamp(interval, low, high));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var line = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        ctx.DrawLine(line, new Point(0, Math.Round(size.Height / 2) + .5), new Point(size.Width, Math.Round(size.Height / 2) + .5));
        ctx.DrawLine(line, new Point(Math.Round(size.Width / 2) + .5, 0), new Point(Math.Round(size.Width / 2) + .5, size.Height));
        Text(ctx, "L", new Point(3, 2), "Nd.Brush.DisplayScale");
        Text(ctx, "R", new Point(size.Width - 3, 2), "Nd.Brush.DisplayScale", right: true);
        // The dry voice: the centre, at unison.
        Square(ctx, new Point(size.Width / 2, size.Height / 2), "Nd.Brush.DisplayScale", 3);
        var shown = _shown();
        for (int voice = 0; voice < Voices; voice++)
        {
            int n = voice + 1;
            var at = At(voice, size);
            var on = V($"v{n}_on") >= .5 && Enabled;
            var radius = 3 + 5 * Math.Clamp(V($"v{n}_level", .5), 0, 1);
            var key = voice == shown ? "Nd.Brush.Range" : "Nd.Brush.DisplayTitle";
            if (on) ctx.DrawEllipse(Brush(key), null, at, radius, radius);
            else ctx.DrawEllipse(null, new Pen(Brush(key), 1.2), at, radius, radius);
            var semis = (int)Math.Round(V($"v{n}_interval"));
            Text(ctx, $"{n}: {(semis > 0 ? "+" : "")}{semis}", new Point(at.X, at.Y + radius + 1), "Nd.Brush.DisplayScale", 8, center: true);
        }
    }
}
