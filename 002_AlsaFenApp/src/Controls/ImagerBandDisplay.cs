using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// The Stereo Imager's bands across 20 Hz–20 kHz: each band between its split points, as tall as
/// its width setting, with the live width the engine measures as a line; the band being edited
/// is highlighted. A click on a band selects it, dragging a split handle moves that split.
/// </summary>
public sealed class ImagerBandDisplay : LiveDisplay
{
    private readonly Func<int> _selected;
    private readonly Action<int> _select;

    public ImagerBandDisplay(DeviceBoxViewModel box, Func<int> selected, Action<int> select)
        : base(box, [.. Enumerable.Range(1, StereoImagerLayout.Splits).Select(StereoImagerLayout.Split), "bands",
                     .. Enumerable.Range(1, StereoImagerLayout.Bands).Select(n => StereoImagerLayout.Param(n, "width"))])
    {
        _selected = selected;
        _select = select;
        FollowsFrames = true;
    }

    /// <summary>The highlighted band, 0-based (-1: none, the Global page).</summary>
    public int Selected { get; set; } = -1;

    private int Count => StereoImagerLayout.BandCountOf(V("bands", 3));

    /// <summary>The split frequencies in use, low to high.</summary>
    private double[] Splits() =>
        [.. Enumerable.Range(1, Count - 1).Select(i => V(StereoImagerLayout.Split(i), 200 * Math.Pow(10, i - 1)))];

    protected override IReadOnlyList<Point> Handles(Size size) =>
        Splits().Select(hz => new Point(XOf(hz, size.Width), 6)).ToList();

    protected override void Drag(int handle, Point position, Size size)
    {
        if (P(StereoImagerLayout.Split(handle + 1)) is { } split)
            split.SetValue(Math.Clamp(HzOf(position.X, size.Width), split.Info.Min, split.Info.Max));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Not on a split handle: the click picks the band under it.
        var x = e.GetPosition(this).X;
        var band = Splits().Count(hz => XOf(hz, Bounds.Width) < x);
        Selected = band;
        _select(band);
        InvalidateVisual();
        e.Handled = true;
    }

    private double Live(int band, int field)
    {
        var i = StereoImagerLayout.BandOutput(band, field);
        return i < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[i]) ? Box.LiveOutputs[i] : double.NaN;
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        FrequencyGrid(ctx, size, 0, -24);
        var edges = new List<double> { 0 };
        edges.AddRange(Splits().Select(hz => XOf(hz, size.Width)));
        edges.Add(size.Width);
        var selected = Selected >= 0 ? Selected : _selected();
        for (var band = 0; band < Count; band++)
        {
            double left = edges[band], right = Math.Max(left + 1, edges[band + 1]);
            var width = P(StereoImagerLayout.Param(band + 1, "width")) is { } p ? p.ToPosition(p.Value) : 0.5;
            var top = size.Height * (1 - Math.Clamp(width, 0, 1));
            var key = band == selected ? "Nd.Brush.DisplayAccent" : "Nd.Brush.Range";
            ctx.FillRectangle(Alpha(key, band == selected ? 0.30 : 0.16), new Rect(left + 1, top, right - left - 2, size.Height - top));
            // The engine's measured width of the band (0 mono … 1 wide and beyond).
            var live = Live(band + 1, StereoImagerLayout.BandWidth);
            if (double.IsFinite(live))
            {
                var y = size.Height * (1 - Math.Clamp(live / 2, 0, 1));
                ctx.DrawLine(new Pen(Brush(Enabled ? key : "Nd.Brush.DisplayScale"), 1.5), new Point(left + 2, y), new Point(right - 2, y));
            }
            Text(ctx, (band + 1).ToString(), new Point(left + 4, 2), band == selected ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale");
        }
        foreach (var handle in Handles(size))
        {
            ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayScale"), 1), new Point(handle.X, 0), new Point(handle.X, size.Height));
            Square(ctx, handle, Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale", 4);
        }
    }
}
