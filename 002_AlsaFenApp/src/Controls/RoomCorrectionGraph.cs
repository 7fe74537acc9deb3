/*
 * Draws room-measurement curves on a chart with a logarithmic frequency axis from 20 Hz to 20 kHz
 * and a dB axis centred on zero, under a shaded band for the correction range and draggable band
 * markers. SetData stores the curves, per-position traces, bands and range, then requests a
 * redraw. Render maps every value through X and Y and hands the drawing to Curve, Label and
 * Legend. The pointer handlers share _drag and _bands: a press picks the nearest band marker,
 * moves rewrite a local copy of the band list, and release reports the result through BandMoved.
 * In Compact mode most labels, the markers and the legend are hidden and editing is disabled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.Core;
using AlsaFen.Core.RoomCorrection;
using AlsaFen.App.Infrastructure;
using TypographyUI = AlsaFen.App.Themes.Typography;

namespace AlsaFen.App.Controls;

/// <summary>
/// Measured curves on a logarithmic-frequency, dB-scaled display.
/// </summary>
public sealed class RoomCorrectionGraph : Control
{
    public RoomCorrectionGraph()
    {
        // Curves are clamped only to just outside the control and markers can sit near its edges,
        // so clipping keeps that overdraw inside the bounds.
        ClipToBounds = true;
    }

    public bool Compact { get; init; }
    /// <summary>
    /// Half the plot height in dB, so the top edge is +RangeDb and the bottom is −RangeDb; Y
    /// divides by it, so it must be nonzero.
    /// </summary>
    public double RangeDb { get; set; } = 18;
    public bool ShowMeasured { get; set; } = true;
    public bool ShowTarget { get; set; } = true;
    public bool ShowCorrection { get; set; } = true;
    public bool ShowPredicted { get; set; } = true;
    public bool ShowPositions { get; set; } = true;

    private RoomCurves? _curves;
    private IReadOnlyList<float[]> _positions = Array.Empty<float[]>();
    private IReadOnlyList<RoomBand> _bands = Array.Empty<RoomBand>();
    private double _lowHz = 20, _highHz = 500;
    /// <summary>
    /// A value of −1 means no drag is active; Render also uses this index to fill the matching
    /// marker.
    /// </summary>
    private int _drag = -1;     // band index being dragged on the graphic
    private Point _dragAt;

    public RoomCurves? Curves => _curves;

    /// <summary>Dragging a band on the graphic reports the new frequency/gain.</summary>
    public event Action<int, double, double>? BandMoved;     // index, Hz, gain
    public event Action<int, double>? BandQChanged;          // wheel adjusts Q

    /// <summary>
    /// The lists are stored as given and replace any band positions edited by an earlier drag.
    /// </summary>
    public void SetData(RoomCurves? curves, IReadOnlyList<float[]> positions,
        IReadOnlyList<RoomBand> bands, double lowHz, double highHz)
    {
        _curves = curves;
        _positions = positions;
        _bands = bands;
        _lowHz = lowHz;
        _highHz = highHz;
        InvalidateVisual();
    }

    // --- theme brushes ---
    private IBrush Brush(string key)
    {
        // Falls back to gray when the key is missing or the resource is not a brush.
        if (this.TryFindResource(key, ActualThemeVariant, out var resource)
            && resource is IBrush brush)
            return brush;
        return Brushes.Gray;
    }

    private IBrush Alpha(string key, double opacity)
    {
        // Non-solid brushes fall back to gray, and the alpha byte is truncated, so opacity 0.08
        // gives 20 (from 20.4).
        var color = (Brush(key) as ISolidColorBrush)?.Color ?? Colors.Gray;
        return new SolidColorBrush(Color.FromArgb(
            (byte)Math.Clamp(opacity * 255, 0, 255), color.R, color.G, color.B));
    }

    // --- mapping ---
    private const double MinHz = 20, MaxHz = 20000;

    /// <summary>
    /// Maps frequency onto the log axis: 20 Hz lands at 0, 20 kHz at w, and about 632 Hz, their
    /// geometric mean, at w/2; out-of-range values pin to the edges.
    /// </summary>
    private double X(double hz, double w)
        => Math.Log(Math.Clamp(hz, MinHz, MaxHz) / MinHz)
           / Math.Log(MaxHz / MinHz) * w;

    /// <summary>
    /// Inverse of X; the width is floored at 1 to avoid dividing by zero, and the fraction is
    /// clamped, so dragging past an edge stays within 20–20000 Hz.
    /// </summary>
    private double Hz(double x, double w)
        => MinHz * Math.Pow(MaxHz / MinHz, Math.Clamp(x / Math.Max(1, w), 0, 1));

    /// <summary>
    /// Puts 0 dB at mid-height; with h = 200 and RangeDb = 18, +9 dB maps to 100 − 50 = 50.
    /// </summary>
    private double Y(double db, double h)
        => h / 2 - db / RangeDb * h / 2;

    private double Db(double y, double h)
        => (h / 2 - y) / (h / 2) * RangeDb;

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        ctx.FillRectangle(Brush("Nd.Brush.Display"), new Rect(0, 0, w, h));

        // When _highHz is below _lowHz the shaded width is clamped to zero.
        double lo = X(_lowHz, w), hi = X(_highHz, w);
        ctx.FillRectangle(Alpha("Nd.Brush.Range", 0.08), new Rect(lo, 0, Math.Max(0, hi - lo), h));

        var gridPen = new Pen(Brush("Nd.Brush.DisplayLine"));
        var labelBrush = Brush("Nd.Brush.DisplayScale");
        // vertical gridlines at decades and halves-of-decade
        foreach (var hz in new double[] { 50, 100, 200, 500, 1000, 2000, 5000, 10000 })
        {
            // Rounding and adding half a pixel centres the one-pixel line on a pixel, which keeps
            // it crisp.
            double x = Math.Round(X(hz, w)) + 0.5;
            ctx.DrawLine(gridPen, new Point(x, 0), new Point(x, h));
            if (!Compact || (hz == 100 || hz == 1000 || hz == 10000))
                Label(ctx, hz >= 1000 ? $"{hz / 1000:0}k" : $"{hz:0}",
                    new Point(x + 2, h - 12), labelBrush);
        }
        // horizontal gridlines every 3 or 6 dB, zero line emphasised
        double step = RangeDb > 12 ? 6 : 3;
        // The loop starts one step above the bottom edge and stops below the top. With RangeDb 18
        // and step 6 it draws −12, −6, 0, 6 and 12; with RangeDb 10 and step 3 it draws −7, −4 and
        // so on, and never reaches 0.
        for (double db = -RangeDb + step; db < RangeDb; db += step)
        {
            double y = Math.Round(Y(db, h)) + 0.5;
            ctx.DrawLine(db == 0 ? new Pen(Brush("Nd.Brush.DisplayScale")) : gridPen,
                new Point(0, y), new Point(w, y));
            if (!Compact || db == 0)
                Label(ctx, db > 0 ? $"+{db:0}" : $"{db:0}",
                    new Point(2, y - 11), labelBrush);
        }

        // The grid is still drawn, so an empty graph keeps its scale.
        if (_curves is null)
        {
            Label(ctx, "No measurement", new Point(w / 2 - 34, h / 2 - 6), labelBrush);
            return;
        }

        var c = _curves;
        // The offset is subtracted from the measured, position, target and predicted curves so
        // they sit around 0 dB. Without a valid summary it is the mean of the finite measured
        // values, or 0 if there are none.
        double offset = c.Summary.Valid ? c.Summary.OffsetDb
            : (Average(c.Measured) ?? 0);

        // Individual positions are drawn faintly, and only when there is more than one.
        if (ShowPositions && _positions.Count > 1)
            foreach (var pos in _positions)
                Curve(ctx, c.Hz, pos, offset, new Pen(Alpha("Nd.Brush.DisplayTitle", .22)), w, h);
        if (ShowMeasured)
            Curve(ctx, c.Hz, c.Measured, offset, new Pen(Brush("Nd.Brush.DisplayTitle"), Compact ? 1 : 1.3), w, h);
        if (ShowTarget && c.Summary.Valid)
            Curve(ctx, c.Hz, c.Target, offset,
                new Pen(Brush("Nd.Brush.Accent")) { DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0) }, w, h);
        if (ShowCorrection && c.Summary.Valid)
            Curve(ctx, c.Hz, c.Correction, 0, new Pen(Brush("Nd.Brush.Modulation"), Compact ? 1 : 1.3), w, h);
        if (ShowPredicted && c.Summary.Valid)
            Curve(ctx, c.Hz, c.Predicted, offset, new Pen(Brush("Nd.Brush.Range"), Compact ? 1.4 : 1.8), w, h);

        if (!Compact)
        {
            var bandPen = new Pen(Brush("Nd.Brush.Accent"), 1.4);
            for (int i = 0; i < _bands.Count; i++)
            {
                var b = _bands[i];
                // Markers use the raw band gain, without the curve offset.
                var p = new Point(X(b.Hz, w), Y(b.Gain, h));
                ctx.DrawEllipse(i == _drag ? Brush("Nd.Brush.Accent") : null,
                    b.On ? bandPen : new Pen(labelBrush), p, 4, 4);
            }
            Legend(ctx, w);
        }
    }

    static double? Average(float[] values)
    {
        // NaN and infinite values are ignored, so an array with no finite values yields null.
        var finite = values.Where(float.IsFinite).ToList();
        return finite.Count == 0 ? null : finite.Average(v => v);
    }

    private void Curve(DrawingContext ctx, float[] hz, float[] db,
        double offset, Pen pen, double w, double h)
    {
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            bool started = false;
            double lastX = double.NegativeInfinity;
            // Stops at the shorter of the two arrays.
            for (int i = 0; i < hz.Length && i < db.Length; i++)
            {
                // An unusable sample ends the current figure, leaving a gap instead of a line
                // bridging across it.
                if (hz[i] < MinHz || hz[i] > MaxHz || !float.IsFinite(db[i]))
                {
                    if (started) { g.EndFigure(false); started = false; }
                    continue;
                }
                double x = X(hz[i], w);
                // decimate sub-pixel: the log axis packs thousands of bins
                // into the first few pixels, and drawing every one turns that
                // region into a fill. One point per pixel.
                if (started && x - lastX < 0.5 && i + 1 < hz.Length) continue;
                // The last sample is never skipped by the decimation check, so the trace reaches
                // its final point. Off-scale values are clamped just past the edges, where
                // clipping hides them.
                double y = Math.Clamp(Y(db[i] - offset, h), -2, h + 2);
                var point = new Point(x, y);
                if (!started) { g.BeginFigure(point, false); started = true; }
                else g.LineTo(point, isStroked: true);
                lastX = x;
            }
            if (started) g.EndFigure(false);
        }
        ctx.DrawGeometry(null, pen, geo);
    }

    private void Legend(DrawingContext ctx, double w)
    {
        var entries = new[]
        {
            (T: "Measured", K: "Nd.Brush.DisplayTitle", On: ShowMeasured),
            (T: "Target", K: "Nd.Brush.Accent", On: ShowTarget),
            (T: "Correction", K: "Nd.Brush.Modulation", On: ShowCorrection),
            (T: "Predicted", K: "Nd.Brush.Range", On: ShowPredicted),
        };
        // The legend is laid out right to left from 8 px before the edge, so the entries are
        // reversed to read Measured, Target, Correction, Predicted from left to right. Hidden
        // curves are skipped, and the position traces have no entry.
        double x = w - 8;
        foreach (var e in entries.Reverse())
        {
            if (!e.On) continue;
            var ft = new FormattedText(Localization.T(e.T),
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, TypographyUI.Regular, 9, Brush("Nd.Brush.DisplayTitle"));
            x -= ft.Width;
            ctx.DrawText(ft, new Point(x, 4));
            // Leaves a 4 px gap between the 10 px swatch and its text, then 10 px before the next
            // entry.
            x -= 14;
            ctx.DrawLine(new Pen(Brush(e.K), 2), new Point(x, 10), new Point(x + 10, 10));
            x -= 10;
        }
    }

    private static void Label(DrawingContext ctx, string text, Point at, IBrush brush)
    {
        // Numeric axis labels also pass through Localization.T.
        ctx.DrawText(new FormattedText(Localization.T(text),
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            TypographyUI.Regular, 9, brush), at);
    }

    // --- direct manipulation on the graphic ---
    private int HitBand(Point at)
    {
        // Only markers closer than 9 px count. The nearest one wins, and on a tie the lower index
        // is kept because the comparison is strict.
        int best = -1; double bestDist = 9;
        for (int i = 0; i < _bands.Count; i++)
        {
            var p = new Point(X(_bands[i].Hz, Bounds.Width), Y(_bands[i].Gain, Bounds.Height));
            double dist = Math.Sqrt(Math.Pow(p.X - at.X, 2) + Math.Pow(p.Y - at.Y, 2));
            if (dist < bestDist) { bestDist = dist; best = i; }
        }
        return best;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Compact || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _drag = HitBand(e.GetPosition(this));
        if (_drag < 0) return;
        _dragAt = e.GetPosition(this);
        // Capturing the pointer keeps move and release events arriving after it leaves the
        // control.
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag < 0) return;
        _dragAt = e.GetPosition(this);
        var band = _bands[_drag];
        // The edit goes into a copy, so the list passed to SetData is left unchanged. Frequency
        // and gain are rounded to 0.1.
        var updated = _bands.ToList();
        updated[_drag] = band with
        {
            Hz = Math.Round(Hz(_dragAt.X, Bounds.Width), 1),
            Gain = Math.Round(Db(_dragAt.Y, Bounds.Height), 1),
        };
        // Only the local display changes here; nothing is reported until release.
        _bands = updated;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag < 0) return;
        int index = _drag;
        _drag = -1;
        e.Pointer.Capture(null);
        // The values reported are the last ones from the drag, or the original values if the
        // pointer never moved.
        BandMoved?.Invoke(index, _bands[index].Hz, _bands[index].Gain);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (Compact) return;
        int index = HitBand(e.GetPosition(this));
        if (index < 0) return;
        // Wheel up multiplies Q by 1.15 and wheel down divides by it, clamped to 0.1–40; for
        // example, Q 1 becomes 1.15. The local bands are not changed, and the event is marked
        // handled only when a marker was hit.
        BandQChanged?.Invoke(index,
            Math.Clamp(_bands[index].Q * (e.Delta.Y > 0 ? 1.15 : 1 / 1.15), 0.1, 40));
        e.Handled = true;
    }
}
