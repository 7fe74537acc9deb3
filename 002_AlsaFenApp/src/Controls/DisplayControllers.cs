/*
 * Draws an interactive linear-phase multiband display with one column per band between crossover
 * splits, and a companion curve display showing one band's input-to-output level curve. Both read
 * parameters through V and P and meter values from Box.LiveOutputs. The band display returns
 * crossover handles first and threshold handles after them as one flat list, which Drag decodes
 * back into a split or a band. Band selection moves through caller-supplied delegates that use
 * zero-based indices, while LinearMultibandLayout ids use one-based bands.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.Core.Model;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>Linear-phase multiband: vertical splits, one threshold pin per band.</summary>
public sealed class LinearMultibandDisplay : LiveDisplay
{
    public LinearMultibandDisplay(DeviceBoxViewModel box, Func<int> selected, Action<int> select) : base(box)
    {
        _selected = selected;
        _select = select;
        FollowsFrames = true;
    }
    /// <summary>
    /// The level axis runs from TopDb down to BottomDb; MinRatio is the smallest frequency ratio
    /// Drag keeps between neighbouring splits.
    /// </summary>
    private const double TopDb = 0, BottomDb = -60, MinRatio = 1.26;
    private const double Header = 12;
    private readonly Func<int> _selected;
    private readonly Action<int> _select;
    protected override string GestureLabel => "Edit Linear-Phase Multiband";
    private static readonly double[] FactoryVertical = [120, 500, 2500, 8000];
    public int BandCount => LinearMultibandLayout.BandCountOf(V("bands", 3));
    public double Split(int split) => V(LinearMultibandLayout.Split(split), FactoryVertical[split - 1]);
    /// <summary>
    /// Falls back when the meter list is too short or the value is NaN or infinite, so rendering
    /// never uses a missing or invalid reading.
    /// </summary>
    private double Live(int output, double fallback) =>
        output < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[output]) ? Box.LiveOutputs[output] : fallback;
    /// <summary>
    /// Band 1 starts at 20 Hz and the last band ends at MaxHz; inner edges are the neighbouring
    /// splits.
    /// </summary>
    private (double From, double To) Edges(int band) => (band == 1 ? 20 : Split(band - 1), band == BandCount ? MaxHz : Split(band));
    /// <summary>
    /// Maps 0 dB to the bottom of the header and -60 dB to the bottom edge; with height 132, -30 dB
    /// lands at 12 + 120 * 30 / 60 = 72.
    /// </summary>
    private static double Y(double db, Size size) => Header + (size.Height - Header) *
        (TopDb - Math.Clamp(db, BottomDb, TopDb)) / (TopDb - BottomDb);
    /// <summary>
    /// Inverse of Y; Math.Max stops a division by zero or a negative height when the control is
    /// shorter than the header.
    /// </summary>
    private static double DbOf(double y, Size size) => TopDb - (y - Header) / Math.Max(1, size.Height - Header) * (TopDb - BottomDb);
    private double BandX(int band, Size size) { var (f, t) = Edges(band); return (XOf(f, size.Width) + XOf(t, size.Width)) / 2; }
    protected override IReadOnlyList<Point> Handles(Size size)
    {
        // Handle order matters to Drag: indices 0 to bands-2 are split pins along the top, and the
        // rest are threshold pins for bands 1 to bands.
        int bands = BandCount; var pins = new List<Point>(2 * bands);
        for (int b = 1; b < bands; b++) pins.Add(new Point(XOf(Split(b), size.Width), 6));
        for (int b = 1; b <= bands; b++) pins.Add(new Point(BandX(b, size), Y(V(LinearMultibandLayout.Param(b, "threshold"), -18), size)));
        return pins;
    }
    protected override void Drag(int handle, Point position, Size size)
    {
        int bands = BandCount;
        if (handle < bands - 1)
        {
            int split = handle + 1;
            // Keeps a split at least MinRatio away from each neighbour; for split 2 between 500
            // and 2500 Hz the allowed range is 630 to about 1984 Hz.
            double lower = split > 1 ? Split(split - 1) * MinRatio : 20, upper = split < bands - 1 ? Split(split + 1) / MinRatio : MaxHz;
            // Math.Max keeps the clamp's upper bound at or above its lower bound when the
            // neighbours are already too close, since Math.Clamp throws if min exceeds max.
            P(LinearMultibandLayout.Split(split))?.SetValue(Math.Clamp(HzOf(position.X, size.Width), lower, Math.Max(lower, upper)));
            return;
        }
        // With 3 bands, handle 2 maps to band 1 and handle 4 maps to band 3.
        int band = handle - (bands - 1) + 1;
        // clicking another band's pin also takes focus before dragging the threshold
        if (_selected() != band - 1) _select(band - 1);
        double threshold = Math.Clamp(DbOf(position.Y, size), BottomDb, TopDb);
        // Snaps the threshold to 0.5 dB steps, so -17.3 dB becomes -17.5.
        P(LinearMultibandLayout.Param(band, "threshold"))?.SetValue(Math.Round(threshold * 2) / 2);
    }
    /// <summary>
    /// Returns a zero-based band index; with splits at 120 and 500 Hz, a point at 300 Hz gives 1.
    /// </summary>
    public int BandAt(double x, double width)
    {
        double hz = HzOf(x, width);
        for (int b = 1; b < BandCount; b++)
            if (hz < Split(b)) return b - 1;
        return BandCount - 1;
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // The base class may already have consumed the press, for example to grab a handle, so
        // only unhandled left presses change the selection.
        if (e.Handled || !Enabled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _select(BandAt(e.GetPosition(this).X, Bounds.Width));
        InvalidateVisual();
        e.Handled = true;
    }
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size; if (size.Width < 10 || size.Height < 20) return;
        FrequencyGrid(ctx, size, TopDb, -1, 1000);
        var lineGrid = new Pen(Alpha("Nd.Brush.DisplayLine", .45));
        // Draws labelled level lines every 12 dB from -12 down to -60.
        for (double db = -12; db >= BottomDb; db -= Header)
        {
            double y = Math.Round(Y(db, size)) + .5; ctx.DrawLine(lineGrid, new Point(0, y), new Point(size.Width, y));
            Text(ctx, db.ToString(CultureInfo.InvariantCulture), new Point(size.Width - 2, y - 11), "Nd.Brush.DisplayScale", 9, true);
        }
        int bandCount = BandCount;
        // Once any band is soloed, only soloed bands count as audible.
        bool anySolo = Enumerable.Range(1, bandCount).Any(b => V(LinearMultibandLayout.Param(b, "solo"), 0) >= .5);
        string dot = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale", ring = Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale";
        for (int band = 1; band <= bandCount; band++)
        {
            var (f, t) = Edges(band); double x0 = XOf(f, size.Width), x1 = XOf(t, size.Width);
            var body = new Rect(x0, Header, Math.Max(1, x1 - x0), size.Height - Header);
            bool audible = V(LinearMultibandLayout.Param(band, "mute"), 0) < .5 && (!anySolo || V(LinearMultibandLayout.Param(band, "solo"), 0) >= .5);
            bool bypassed = V(LinearMultibandLayout.Param(band, "bypass"), 0) >= .5;
            if (_selected() == band - 1) ctx.DrawRectangle(Alpha("Nd.Brush.DisplayAccent", .08), null, body);
            double inset = Math.Min(10, (x1 - x0) / 5);
            var fill = new Rect(x0 + inset, Header, Math.Max(2, x1 - x0 - 2 * inset), size.Height - Header);
            double input = Live(LinearMultibandLayout.LevelOutput(band), -120);
            // The input level bar grows upward from the bottom and is skipped at or below the -60
            // dB floor.
            if (input > BottomDb) ctx.DrawRectangle(Alpha("Nd.Brush.DisplayScale", .28), null,
                new Rect(fill.X, Y(input, size), fill.Width, size.Height - Y(input, size)));
            double db = Live(LinearMultibandLayout.ReductionOutput(band), 0), reduction = bypassed ? 0 : db;
            // The gain-reduction bar hangs down from the header; 6 dB of reduction reaches Y(-6).
            // Bypassed bands show none.
            if (reduction > .05) ctx.DrawRectangle(Alpha(ring, .75), null, new Rect(fill.X + fill.Width / 4, Header, fill.Width / 2, Y(-reduction, size) - Header));
            double y = Math.Round(Y(V(LinearMultibandLayout.Param(band, "threshold"), -18), size)) + .5;
            ctx.DrawLine(new Pen(Alpha(dot, bypassed ? .35 : .95), 1.4), new Point(fill.X, y), new Point(fill.Right, y));
            Square(ctx, new Point(BandX(band, size), y), dot, 5);
            // The dimming overlay is drawn after the band's contents so it covers them.
            if (!audible) ctx.DrawRectangle(Alpha("Nd.Brush.Display", .5), null, body);
            // Columns under 44 pixels wide show only the band number and omit the gain label.
            bool narrow = x1 - x0 < 44;
            double labelX = x0 + (band > 1 ? 7 : 3);
            Text(ctx, narrow ? $"{band}" : bypassed ? $"{band}  Byp" : reduction < .05 ? $"{band}  0.0" : $"{band}  −{reduction.ToString("0.0", CultureInfo.InvariantCulture)}",
                new Point(labelX, Header), audible ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale", 9);
            double gain = V(LinearMultibandLayout.Param(band, "gain"), 0);
            if (!narrow && Math.Abs(gain) >= .05) Text(ctx, Fmt.Signed(gain, "0.0") + " dB", new Point(labelX, size.Height - 13), "Nd.Brush.DisplayAccent", 9);
        }
        var line = new Pen(Brush(dot)!, 1);
        // Split lines and their ring handles are drawn last so they sit above every band column.
        for (int split = 1; split < bandCount; split++)
        {
            double x = Math.Round(XOf(Split(split), size.Width)) + .5;
            ctx.DrawLine(line, new Point(x, 10), new Point(x, size.Height));
            Ring(ctx, new Point(x, 6), dot, 4);
        }
    }
}

/// <summary>Output and reduction curve for the selected band.</summary>
public sealed class LinearMultibandCurveDisplay : LiveDisplay
{
    public LinearMultibandCurveDisplay(DeviceBoxViewModel box, Func<int> band) : base(box) => _band = band;
    private readonly Func<int> _band;
    public override void Render(DrawingContext ctx)
    {
        bool bypassed;
        var size = Bounds.Size; if (size.Width < 10 || size.Height < 10) return;
        // Converts the zero-based delegate value to a one-based band limited to 1 through 5.
        int band = Math.Clamp(_band() + 1, 1, 5);
        string Id(string field) => LinearMultibandLayout.Param(band, field);
        double X(double db) => size.Width * (db + 60) / 60;
        // Spans +12 dB at the top to -60 dB at the bottom; with height 144, -24 dB maps to 144 *
        // 36 / 72 = 72.
        double Y(double db) => size.Height * (12 - Math.Clamp(db, -60, 12)) / 72;
        // Output is the input plus make-up gain minus the computed reduction, which uses this
        // band's threshold, ratio and range with a knee parameter shared by all bands.
        double Out(double input) => input + V(Id("gain"), 0) - (bypassed ? 0 : LinearMultibandLayout.ReductionDb(input, V(Id("threshold"), -18), V(Id("ratio"), 2), V("knee", 6), V(Id("range"), 12)));
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", .45));
        for (double db = -48; db <= 0; db += 12)
        { ctx.DrawLine(grid, new Point(Math.Round(X(db)) + .5, 0), new Point(Math.Round(X(db)) + .5, size.Height));
          ctx.DrawLine(grid, new Point(0, Math.Round(Y(db)) + .5), new Point(size.Width, Math.Round(Y(db)) + .5)); }
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .35)), new Point(X(-60), Y(-60)), new Point(X(0), Y(0)));
        // Out reads bypassed, so it is assigned here before Out is first called to build the
        // curve.
        bypassed = V(Id("bypass"), 0) >= .5;
        var points = new List<Point>();
        // Samples one point per pixel column, mapping x from 0 to the full width onto input levels
        // from -60 to 0 dB.
        for (double x = 0; x <= size.Width; x++) { double input = x / size.Width * 60 - 60; points.Add(new Point(x, Y(Out(input)))); }
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale")!, 1.6), Polyline(points, false));
        // current input sample's operating point
        double input2 = Box.LiveOutputs.Count > LinearMultibandLayout.LevelOutput(band) ? Box.LiveOutputs[LinearMultibandLayout.LevelOutput(band)] : double.NaN;
        if (double.IsFinite(input2) && input2 > -60) Ring(ctx, new Point(X(Math.Min(input2, 0)), Y(Out(Math.Min(input2, 0)))), Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale", 3);
        Text(ctx, $"Band {band}", new Point(3, 1), "Nd.Brush.DisplayTitle", 9);
    }
}
