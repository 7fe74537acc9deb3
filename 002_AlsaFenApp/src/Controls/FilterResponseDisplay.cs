using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Views;

namespace AlsaFen.App.Controls;

/// <summary>
/// A filter's magnitude response over 20 Hz–20 kHz, drawn from the <c>response</c> function
/// (dB at a frequency) between <c>top</c> and <c>bottom</c> dB. One handle sits at the
/// frequency parameter and the <c>marker</c> level: dragging it sideways moves the frequency,
/// up and down the optional amount parameter (resonance, Q…).
/// </summary>
public sealed class FilterResponseDisplay : LiveDisplay
{
    private readonly string _frequency;
    private readonly string? _amount;
    private readonly Func<double, double> _response;
    private readonly Func<double> _marker;
    private readonly string? _caption;
    private readonly double _top, _bottom;

    public FilterResponseDisplay(DeviceBoxViewModel box, string frequency, string? amount,
        Func<double, double> response, Func<double> marker, string[] watch, string? caption,
        double top, double bottom)
        : base(box, [frequency, .. amount is null ? Array.Empty<string>() : [amount], .. watch])
    {
        _frequency = frequency;
        _amount = amount;
        _response = response;
        _marker = marker;
        _caption = caption;
        _top = top;
        _bottom = bottom;
    }

    protected override string GestureLabel => "Edit " + (P(_frequency)?.Name ?? "Filter");

    protected override IReadOnlyList<Point> Handles(Size size) =>
        [new Point(XOf(V(_frequency, 1000), size.Width), YOfDb(_marker(), size.Height, _top, _bottom))];

    protected override void Drag(int handle, Point position, Size size)
    {
        if (P(_frequency) is { } frequency)
            frequency.SetValue(Math.Clamp(HzOf(position.X, size.Width), frequency.Info.Min, frequency.Info.Max));
        if (_amount is not null && P(_amount) is { } amount)
            amount.SetPosition(1 - position.Y / Math.Max(1, size.Height));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        FrequencyGrid(ctx, size, _top, _bottom);
        var points = new List<Point>();
        for (double x = 0; x <= size.Width; x += 1.5)
            points.Add(new(x, Math.Clamp(YOfDb(_response(HzOf(x, size.Width)), size.Height, _top, _bottom), -2, size.Height + 2)));
        var key = Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale";
        ctx.DrawGeometry(Alpha(key, .14), null, Polyline(points, true, size.Height));
        ctx.DrawGeometry(null, new Pen(Brush(key), 1.6), Polyline(points));
        foreach (var handle in Handles(size))
            Ring(ctx, handle, Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale");
        if (_caption is not null) Text(ctx, _caption, new Point(4, 2), "Nd.Brush.DisplayScale");
    }
}

/// <summary>
/// The band a low cut and a high cut leave (12 dB/oct each, Butterworth), with a handle on each
/// cut at its −3 dB point; dragging one moves that cut's frequency.
/// </summary>
public sealed class CutBandDisplay : LiveDisplay
{
    private const double Top = 6, Bottom = -36;
    private readonly string _low, _high;

    public CutBandDisplay(DeviceBoxViewModel box, string low, string high, string[] watch)
        : base(box, [low, high, .. watch])
    {
        _low = low;
        _high = high;
    }

    private double Db(double hz) =>
        LiveResponse.Db(LiveResponse.Two(Response.HighPass, hz, V(_low, 20), 0.7071)
                        * LiveResponse.Two(Response.LowPass, hz, V(_high, 20000), 0.7071));

    protected override IReadOnlyList<Point> Handles(Size size) =>
    [
        new Point(XOf(V(_low, 20), size.Width), YOfDb(-3, size.Height, Top, Bottom)),
        new Point(XOf(V(_high, 20000), size.Width), YOfDb(-3, size.Height, Top, Bottom)),
    ];

    protected override void Drag(int handle, Point position, Size size)
    {
        if (P(handle == 0 ? _low : _high) is { } cut)
            cut.SetValue(Math.Clamp(HzOf(position.X, size.Width), cut.Info.Min, cut.Info.Max));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        FrequencyGrid(ctx, size, Top, Bottom);
        var points = new List<Point>();
        for (double x = 0; x <= size.Width; x += 1.5)
            points.Add(new(x, Math.Clamp(YOfDb(Db(HzOf(x, size.Width)), size.Height, Top, Bottom), -2, size.Height + 2)));
        var key = Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale";
        ctx.DrawGeometry(Alpha(key, .14), null, Polyline(points, true, size.Height));
        ctx.DrawGeometry(null, new Pen(Brush(key), 1.6), Polyline(points));
        foreach (var handle in Handles(size))
            Ring(ctx, handle, Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale");
    }
}
