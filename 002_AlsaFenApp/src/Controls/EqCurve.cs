using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// A channel strip's tone curve (pre-filters plus the four-band EQ, <see cref="ChannelResponse"/>)
/// over a log-frequency grid. While <see cref="Interactive"/>, each band has a handle: dragging
/// moves its frequency and gain (<see cref="BandChanging"/>), the wheel over it changes its Q
/// (<see cref="BandQChanging"/>); a drag is framed by <see cref="DragStarted"/> and
/// <see cref="DragCompleted"/>.
/// </summary>
public sealed class EqCurve : Control
{
    public static readonly StyledProperty<ChannelModel?> ChannelProperty =
        AvaloniaProperty.Register<EqCurve, ChannelModel?>(nameof(Channel));

    private const double HandleRadius = 5;
    private int _dragBand = -1;

    static EqCurve() => AffectsRender<EqCurve>(ChannelProperty);

    public EqCurve() => ClipToBounds = true;

    /// <summary>The channel drawn; when unset, the track's.</summary>
    public ChannelModel? Channel { get => GetValue(ChannelProperty); set => SetValue(ChannelProperty, value); }

    /// <summary>The track the curve belongs to.</summary>
    public TrackViewModel? Track { get; set; }

    /// <summary>Handles can be dragged.</summary>
    public bool Interactive { get; set; }

    /// <summary>The dB shown above and below 0.</summary>
    public double Range { get; set; } = 18;

    public event EventHandler? DragStarted;
    public event EventHandler? DragCompleted;
    /// <summary>A band (0-based) moves to a frequency (Hz) and gain (dB).</summary>
    public event Action<int, double, double>? BandChanging;
    /// <summary>A band (0-based) takes a Q.</summary>
    public event Action<int, double>? BandQChanging;

    private ChannelModel? Shown => Channel ?? Track?.Channel;

    /// <summary>
    /// Maps frequency to x on a log scale. Out-of-range frequencies pin to the edges, and the
    /// geometric mean of MinFreq and MaxFreq lands at half width.
    /// </summary>
    private double X(double hz) => Bounds.Width * Math.Log(Math.Clamp(hz, ChannelResponse.MinFreq, ChannelResponse.MaxFreq) / ChannelResponse.MinFreq)
                                   / Math.Log(ChannelResponse.MaxFreq / ChannelResponse.MinFreq);
    /// <summary>
    /// This is the inverse of X, with x clamped to the control's width.
    /// </summary>
    private double Hz(double x) => ChannelResponse.MinFreq * Math.Pow(ChannelResponse.MaxFreq / ChannelResponse.MinFreq, Math.Clamp(x / Math.Max(1, Bounds.Width), 0, 1));
    /// <summary>
    /// 0 dB sits at mid-height and ±Range sits 4 px inside the edges. At height 100 with Range 18,
    /// +9 dB gives y = 50 - 0.5 × 46 = 27.
    /// </summary>
    private double Y(double db) => Bounds.Height / 2 - db / Range * (Bounds.Height / 2 - 4);
    /// <summary>
    /// This is the inverse of Y. It is not clamped, so callers clamp the result.
    /// </summary>
    private double Db(double y) => (Bounds.Height / 2 - y) / (Bounds.Height / 2 - 4) * Range;

    private IBrush Brush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;

    private IEnumerable<(int Band, Point At)> Handles(ChannelModel channel)
    {
        for (int i = 0; i < ChannelResponse.Bands; i++)
        {
            var band = ChannelResponse.GetBand(channel, i);
            yield return (i, new Point(X(band.Freq), Y(band.Gain)));
        }
    }

    private int HitBand(Point at)
    {
        if (Shown is not { } channel) return -1;
        foreach (var (band, p) in Handles(channel))
            if (Math.Abs(p.X - at.X) <= HandleRadius + 3 && Math.Abs(p.Y - at.Y) <= HandleRadius + 3) return band;
        return -1;
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        context.DrawRectangle(Brush("Nd.Brush.Display", Brushes.Black), null, new Rect(size));
        var grid = new Pen(Brush("Nd.Brush.DisplayLine", Brushes.DimGray), 1);
        foreach (double hz in new double[] { 50, 100, 200, 500, 1000, 2000, 5000, 10000 })
        {
            // The half-pixel offset puts 1 px lines on pixel centres so they draw sharp.
            double x = Math.Round(X(hz)) + .5;
            context.DrawLine(grid, new Point(x, 0), new Point(x, size.Height));
        }
        // Lines are drawn every 6 dB from -Range. With Range 18, that gives seven lines from -18
        // to +18.
        for (double db = -Range; db <= Range; db += 6)
        {
            double y = Math.Round(Y(db)) + .5;
            context.DrawLine(grid, new Point(0, y), new Point(size.Width, y));
        }
        // No curve is drawn below 2 px of width.
        if (Shown is not { } channel || size.Width < 2) return;
        var curve = new StreamGeometry();
        using (var g = curve.Open())
        {
            for (double x = 0; x <= size.Width; x += 1)
            {
                // Samples one point per pixel. Gains off the scale are pinned to the top or bottom
                // edge.
                var p = new Point(x, Math.Clamp(Y(ChannelResponse.MagnitudeDb(channel, Hz(x))), 0, size.Height));
                if (x == 0) g.BeginFigure(p, false); else g.LineTo(p);
            }
            g.EndFigure(false);
        }
        bool active = ChannelResponse.EqActive(channel);
        var accent = Brush("Nd.Brush.Range", Brushes.SeaGreen);
        context.DrawGeometry(null, new Pen(active ? accent : Brush("Nd.Brush.DisplayScale", Brushes.Gray), 1.6), curve);
        if (!Interactive) return;
        foreach (var (band, p) in Handles(channel))
        {
            bool on = ChannelResponse.GetBand(channel, band).On;
            context.DrawEllipse(Brush("Nd.Brush.Display", Brushes.Black), new Pen(on ? accent : Brush("Nd.Brush.DisplayScale", Brushes.Gray), 1.5),
                p, HandleRadius, HandleRadius);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!Interactive || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        int band = HitBand(e.GetPosition(this));
        if (band < 0) return;
        _dragBand = band;
        e.Pointer.Capture(this);
        DragStarted?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragBand < 0) return;
        var at = e.GetPosition(this);
        // The frequency is rounded to whole Hz and the gain to 0.1 dB within ±Range.
        BandChanging?.Invoke(_dragBand, Math.Round(Hz(at.X)), Math.Round(Math.Clamp(Db(at.Y), -Range, Range) * 10) / 10);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragBand < 0) return;
        // Releasing capture can also raise the capture-lost handler. EndDrag's check keeps
        // DragCompleted to one call per drag.
        e.Pointer.Capture(null);
        EndDrag();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        EndDrag();
    }

    private void EndDrag()
    {
        if (_dragBand < 0) return;
        _dragBand = -1;
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (!Interactive || Shown is not { } channel) return;
        int band = HitBand(e.GetPosition(this));
        if (band < 0) return;
        // Each 4 units of wheel delta doubles or halves Q, so a delta of 1 multiplies it by about
        // 1.19.
        double q = ChannelResponse.GetBand(channel, band).Q * Math.Pow(2, e.Delta.Y / 4);
        // Each wheel step is framed as its own complete drag.
        DragStarted?.Invoke(this, EventArgs.Empty);
        BandQChanging?.Invoke(band, Math.Round(Math.Clamp(q, 0.1, 18) * 100) / 100);
        DragCompleted?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }
}
