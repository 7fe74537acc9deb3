using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// An EQ's summed curve over 20 Hz–20 kHz, ±<c>range</c> dB, drawn from <c>response</c>
/// (which reads the device's parameters by id). Each <see cref="GainHandle"/> sits at its band's
/// frequency and gain; dragging it up or down sets that gain within its limits.
/// </summary>
public sealed class EqCurveDisplay : LiveDisplay
{
    /// <summary>A band gain the curve lets the user drag: where it sits and what it writes.</summary>
    public sealed record GainHandle(Func<double> Hz, string Id, double Min, double Max);

    private readonly Func<Func<string, double>, double, double> _response;
    private readonly IReadOnlyList<GainHandle> _handles;
    private readonly double _range;

    public EqCurveDisplay(DeviceBoxViewModel box, Func<Func<string, double>, double, double> response,
        string[] watch, IReadOnlyList<GainHandle>? handles, double range)
        : base(box, [.. watch, .. (handles ?? []).Select(h => h.Id)])
    {
        _response = response;
        _handles = handles ?? [];
        _range = range;
    }

    private double Read(string id) => V(id);

    protected override IReadOnlyList<Point> Handles(Size size) =>
        _handles.Select(h => new Point(XOf(h.Hz(), size.Width), YOfDb(V(h.Id), size.Height, _range, -_range))).ToList();

    protected override void Drag(int handle, Point position, Size size)
    {
        var h = _handles[handle];
        var db = _range - 2 * _range * Math.Clamp(position.Y / Math.Max(1, size.Height), 0, 1);
        P(h.Id)?.SetValue(Math.Clamp(db, h.Min, h.Max));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        FrequencyGrid(ctx, size, _range, -_range, _range >= 18 ? 6 : 4);
        var points = new List<Point>();
        for (double x = 0; x <= size.Width; x += 1.5)
            points.Add(new(x, Math.Clamp(YOfDb(_response(Read, HzOf(x, size.Width)), size.Height, _range, -_range), -2, size.Height + 2)));
        var key = Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale";
        ctx.DrawGeometry(Alpha(key, .14), null, Polyline(points, true, YOfDb(0, size.Height, _range, -_range)));
        ctx.DrawGeometry(null, new Pen(Brush(key), 1.6), Polyline(points));
        foreach (var handle in Handles(size))
            Ring(ctx, handle, Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale");
    }
}
