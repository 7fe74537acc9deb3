using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>The MasteringEQ response surface (P048): its 24 shaping bands - each a row of seven params sharing the plugin's
/// port order - draw analytic curves, the L/R/M/S response reads by colour; the live analysis spectrums, live latency and
/// auto-gain are shown only while the plugin runs. Handles are draggable: a drag writes the band's frequency with its shape's
/// own params - bell/shelf gain (0.1 dB steps), cut Q from the dragged level, pass-band Q by inverse distance; a double click
/// adds a band under the cursor (guessing its shape from the side: below 30 Hz a high-pass, above 16 kHz a low-pass) or, on a
/// handle, removes it as one gesture (so does a right click on a handle); the wheel writes Q.</summary>
public sealed class MasteringEqDisplay : LiveDisplay
{
    public MasteringEqDisplay(DeviceBoxViewModel box, Func<int> selected, Action<int> select) : base(box)
    {
        _selected = selected;
        _select = select;
        FollowsFrames = true;
    }
    /// <summary>The band fields (port order) in one read probe.</summary>
    private static readonly string[] BandFields = ["on", "type", "freq", "gain", "q", "slope", "channel"];

    /// <summary>Marks for the non-stereo channel routes (1 = Left, 2 = Right, 3 = Mid, 4 = Side).</summary>
    private static readonly string[] ChannelMarks = ["", "L", "R", "M", "S"];

    /// <summary>The spectrum's floor in dB: the bottom edge of the spectrum drawing.</summary>
    private const double SpectrumFloor = -90.0;

    /// <summary>Type labels, the EQ param's item order.</summary>
    private static readonly string[] ShapeNames = ["Bell", "Low Shelf", "High Shelf", "Low Cut", "High Cut", "Notch", "Band Pass", "Tilt"];

    private readonly Func<int> _selected;
    private readonly Action<int> _select;

    /// <summary>Handle index to band number, refreshed at each render's handle build (bands ascend, on only).</summary>
    private readonly List<int> _handleBands = [];

    protected override string GestureLabel => "Edit EQ Band";

    /// <summary>The surface range in dB, read live from the "scale" param's step.</summary>
    private double Range => MasteringEqLayout.Scales[Math.Clamp((int) Math.Round(V("scale", 2)), 0, MasteringEqLayout.Scales.Length - 1)];

    /// <summary>A band's "on" param, read as on from a half.</summary>
    private bool On(int b) => V(MasteringEqLayout.Param(b, "on"), 0) >= 0.5;

    /// <summary>Band shape index, the type list's order.</summary>
    private int Type(int b) => (int) Math.Round(V(MasteringEqLayout.Param(b, "type"), 0));

    private MasteringEqCurve.Band BandOf(int b) => new(On(b), Type(b), V(MasteringEqLayout.Param(b, "freq"), 1000), V(MasteringEqLayout.Param(b, "gain"), 0),
        V(MasteringEqLayout.Param(b, "q"), 1), (int) Math.Round(V(MasteringEqLayout.Param(b, "slope"), 3)), (int) Math.Round(V(MasteringEqLayout.Param(b, "channel"), 0)));

    /// <summary>
    /// This covers bands 1 to 24 inclusive, matching the 1-based band numbers used by Param.
    /// </summary>
    private IReadOnlyList<MasteringEqCurve.Band> Bands => Enumerable.Range(1, 24).Select(BandOf).ToList();

    /// <summary>The live output value (auto-gain, latency), or the fallback: finite only while the plugin runs.</summary>
    private double Live(int output, double fallback) => output < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[output]) ? Box.LiveOutputs[output] : fallback;

    /// <summary>A shaping handle's level dB: the gain knob for gain-bearing shapes, the tilt at 0 dB, any other shape
    /// its own response at its frequency.</summary>
    private double HandleDb(int b)
    {
        MasteringEqCurve.Band band = BandOf(b);
        // Tilt counts as gain-bearing but its handle is pinned to the 0 dB line.
        return MasteringEqLayout.HasGain(band.Type) && band.Type != 7 ? band.GainDb
            : band.Type == 7 ? 0.0
            : Db(MasteringEqCurve.Response(band, band.Hz));
    }

    /// <summary>One handle per on band (<see cref="HandleDb"/>' levels), keeping the band numbers in parallel order.</summary>
    protected override IReadOnlyList<Point> Handles(Size size)
    {
        // This list must stay parallel to the returned points. Render and HitBand both index it by
        // handle position.
        _handleBands.Clear();
        List<Point> points = [];
        for (int b = 1; b <= 24; b++)
            if (On(b))
            {
                _handleBands.Add(b);
                // The handle level is clamped to the visible ±Range, so out-of-range gains sit on
                // the edge.
                points.Add(new(XOf(V(MasteringEqLayout.Param(b, "freq"), 1000), size.Width), YOfDb(Math.Clamp(HandleDb(b), -Range, Range), size.Height, Range, -Range)));
            }
        return points;
    }

    /// <summary>The vertical pixel <i>y</i> as a level dB, the curve drawing's linear read inverted.</summary>
    private double DbOfY(double y, Size size) => Range - (y / Math.Max(1, size.Height)) * 2 * Range;
    /// <summary>One drag writes its band's frequency and its shape's own params; a drag selects the dragged band.</summary>
    protected override void Drag(int handle, Point position, Size size)
    {
        // The handle index comes from the last handle build. Anything outside it is ignored rather
        // than indexing past the list.
        if (handle < 0 || handle >= _handleBands.Count)
            return;
        int b = _handleBands[handle];
        // Select only on a change, so repeated drag steps don't write the selection again.
        if (_selected() != b)
            _select(b);
        P(MasteringEqLayout.Param(b, "freq"))?.SetValue(HzOf(position.X, size.Width));
        double level = DbOfY(position.Y, size);
        int type = Type(b);
        if (MasteringEqLayout.HasGain(type))
            P(MasteringEqLayout.Param(b, "gain"))?.SetValue(Math.Round(Math.Clamp(level, -30, 30) * 10) / 10);
        else if (MasteringEqLayout.IsCut(type))
            P(MasteringEqLayout.Param(b, "q"))?.SetValue(0.7071 * Math.Pow(2, (level + 3) / 6));
        else
            P(MasteringEqLayout.Param(b, "q"))?.SetValue(Math.Pow(2, -level / 6));
    }

    /// <summary>A double click adds a band under the pointer (the "on" write is the repaint); a double click or a right
    /// click on a handle removes its band - as one gesture each.</summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(this);
        Point at = e.GetPosition(this);
        int hit = HitBand(at);
        if (Enabled && ((e.ClickCount == 2 && point.Properties.IsLeftButtonPressed) || (point.Properties.IsRightButtonPressed && hit > 0)))
        {
            // A hit always removes its band. A miss adds one only on a left double click, because
            // a right click reaches this point only on a hit.
            if (hit > 0)
                using (Box.BeginGesture("Remove EQ Band"))
                    P(MasteringEqLayout.Param(hit, "on"))?.SetValue(0);
            else if (point.Properties.IsLeftButtonPressed)
                AddBand(at);
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // Presses that are not an add or remove fall through to the base handling, which covers
        // dragging.
        base.OnPointerPressed(e);
    }

    /// <summary>The first handle under a point (7 px), in handle order, as its band number, or 0.</summary>
    private int HitBand(Point at)
    {
        // Handles rebuilds _handleBands, so the index found here maps onto the current on bands.
        IReadOnlyList<Point> handles = Handles(Bounds.Size);
        for (int h = 0; h < handles.Count; h++)
            if (Math.Abs(handles[h].X - at.X) <= 7 && Math.Abs(handles[h].Y - at.Y) <= 7)
                return _handleBands[h];
        return 0;
    }

    /// <summary>A new band under the pointer: the lowest free number, shaped by its side of the frequency axis.</summary>
    private void AddBand(Point at)
    {
        // Band numbers start at 1, so FirstOrDefault's 0 can only mean all 24 bands are on, and
        // nothing is added.
        int band = Enumerable.Range(1, 24).FirstOrDefault(b => !On(b));
        if (band == 0)
            return;
        double hz = HzOf(at.X, Bounds.Width);
        int type = hz < 30 ? 3 : hz > 16000 ? 4 : 0;    // a high-pass under 30 Hz, a low-pass above 16 kHz, else a bell.
        using (Box.BeginGesture("Add EQ Band"))
        {
            P(MasteringEqLayout.Param(band, "type"))?.SetValue(type);
            P(MasteringEqLayout.Param(band, "freq"))?.SetValue(hz);
            // Only a bell takes its gain from the click height. Cuts start at 0 dB.
            P(MasteringEqLayout.Param(band, "gain"))?.SetValue(type == 0 ? Math.Round(Math.Clamp(DbOfY(at.Y, Bounds.Size), -30, 30) * 10) / 10 : 0.0);
            // A new bell starts at Q 1. Cuts start at 0.7071, the same Q the cut drag writes at -3
            // dB.
            P(MasteringEqLayout.Param(band, "q"))?.SetValue(type == 0 ? 1 : 0.7071);
            // "on" is written last, so the band appears only after its type, frequency, gain and Q
            // are set, all inside the same gesture.
            P(MasteringEqLayout.Param(band, "on"))?.SetValue(1);
        }
        _select(band);
    }
    /// <summary>The wheel scales the selected band's Q.</summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        int b = _selected();
        if (Enabled && b >= 1 && On(b) && P(MasteringEqLayout.Param(b, "q")) is { } q)
        {
            using (Box.BeginGesture("Change Band Q"))
                q.SetValue(q.Value * Math.Pow(2, e.Delta.Y / 6));
            e.Handled = true;
        }
    }

    /// <summary>A live analysis spectrum from 128 outputs starting at <paramref name="first"/>: log-spaced bins from 20 Hz
    /// to 20 kHz, their dB read with a 3 dB/octave tilt (P048.2) - pink noise draws flat; filled or as a line, under both
    /// the response and the handles.</summary>
    private void Spectrum(DrawingContext ctx, Size size, int first, string key, bool fill)
    {
        var line = new List<Point>();
        for (int p = 0; p < 128; p++)
        {
            // The bins are log-spaced across a 1000:1 span from 20 Hz, centred in each slot. Bin 0
            // sits near 20.5 Hz and bin 127 near 19.5 kHz.
            double hz = 20 * Math.Pow(1000, (p + 0.5) / 128);
            // This adds a 3 dB/octave tilt pivoting at 1 kHz: +3 dB at 2 kHz and -3 dB at 500 Hz.
            // A missing or non-finite output reads -200 dB, which pins that bin to the floor.
            double db = Live(first + p, -200) + 3 * Math.Log2(hz / 1000);
            // 0 dB maps to the top edge and SpectrumFloor to the bottom, so -45 dB lands at half
            // height. Levels above 0 dB are clamped to the top.
            line.Add(new(XOf(hz, size.Width), size.Height * Math.Clamp(db / SpectrumFloor, 0, 1)));
        }
        if (fill)
            ctx.DrawGeometry(Alpha(key, 0.14), null, Polyline(line, true, size.Height));
        var pen = new Pen(Alpha(key, fill ? 0.3 : 0.55), 1);
        ctx.DrawGeometry(null, pen, Polyline(line, false, 0));
    }

    /// <summary>One front-end response read, sampled every 1.5 px - no plugin call.</summary>
    private List<Point> Curve(Size size, Func<double, double> db)
    {
        var points = new List<Point>();
        // Sampling every 1.5 px gives 201 points across 300 px, evaluated with no plugin call.
        for (double x = 0; x <= size.Width; x += 1.5)
            points.Add(new(x, YOfDb(db(HzOf(x, size.Width)), size.Height, Range, -Range)));
        return points;
    }

    public override void Render(DrawingContext ctx)
    {
        Size size = Bounds.Size;
        FrequencyGrid(ctx, size, Range, -Range, Range / 2);
        // An analyzer value of 2 also draws the filled spectrum from output 2. Any non-zero value
        // draws the line from output 130.
        int analyzer = (int) Math.Round(V("analyzer", 2));
        if (analyzer == 2)
            Spectrum(ctx, size, 2, "Nd.Brush.DisplayScale", true);
        // The side-chain spectrum is drawn only when at least one of its 128 outputs is finite and
        // above -140 dB, so a silent or stopped side chain draws nothing.
        if (V("sc_analyzer", 1) >= 0.5 && Box.LiveOutputs.Skip(258).Take(128).Any(v => double.IsFinite(v) && v > -140))
            Spectrum(ctx, size, 258, "Nd.Brush.DisplayAccent2", false);   // the side-chain spectrum draws as a line.
        if (analyzer != 0)
            Spectrum(ctx, size, 130, "Nd.Brush.Range", false);

        // The bands are read once for the whole frame. Each curve point still sums all of them
        // through Paths.
        IReadOnlyList<MasteringEqCurve.Band> bands = Bands;          // one read of the bands for the whole frame
        int selected = _selected();
        double zeroY = YOfDb(0, size.Height, Range, -Range);        // the selected band's tint closes on the 0 dB line
        if (selected >= 1 && On(selected))
        {
            MasteringEqCurve.Band band = BandOf(selected);
            ctx.DrawGeometry(Alpha("Nd.Brush.DisplayAccent", 0.12), null, Polyline(Curve(size, hz => Db(MasteringEqCurve.Response(band, hz))), true, zeroY));
        }
        // The mid, side and right curves are drawn only when some on band is routed to that
        // channel. The left curve is always drawn.
        bool stereo = bands.Any(b => b.On && b.Channel is 1 or 2), mid = bands.Any(b => b.On && b.Channel == 3), side = bands.Any(b => b.On && b.Channel == 4);
        IBrush brush = Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), sideBrush = Brush(Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale");
        if (mid)
            ctx.DrawGeometry(null, new Pen(sideBrush, 1.3), Polyline(Curve(size, hz => Db(MasteringEqCurve.Paths(bands, hz).Mid)), false, 0));
        if (side)
            ctx.DrawGeometry(null, new Pen(sideBrush, 1.3) { DashStyle = new DashStyle([3, 2], 0) }, Polyline(Curve(size, hz => Db(MasteringEqCurve.Paths(bands, hz).Side)), false, 0));
        if (stereo)
            ctx.DrawGeometry(null, new Pen(brush, 1.3) { DashStyle = new DashStyle([3, 2], 0) }, Polyline(Curve(size, hz => Db(MasteringEqCurve.Paths(bands, hz).Right)), false, 0));
        ctx.DrawGeometry(null, new Pen(brush, 1.7), Polyline(Curve(size, hz => Db(MasteringEqCurve.Paths(bands, hz).Left)), false, 0));

        // band handles: numbered, channel-routed bands marked.
        IReadOnlyList<Point> handles = Handles(size);
        for (int h = 0; h < handles.Count; h++)
        {
            int b = _handleBands[h];
            Point p = handles[h];
            bool sel = b == selected;
            string key = sel ? "Nd.Brush.DisplayAccent" : "Nd.Brush.Range";
            ctx.DrawEllipse(sel ? Brush(key) : Brush("Nd.Brush.Display"), new Pen(Brush(key), 1.4), p, 6, 6);
            Text(ctx, b.ToString(System.Globalization.CultureInfo.InvariantCulture), new(p.X, p.Y - 5.5), sel ? "Nd.Brush.Display" : key, 9, false, true);
            int channel = BandOf(b).Channel;
            if (channel > 0 && channel < ChannelMarks.Length)
                Text(ctx, ChannelMarks[channel], new(p.X, p.Y + 6), key, 9, false, true);
        }

        // the selected band's type, frequency and its gain / Q.
        if (selected >= 1 && On(selected))
        {
            MasteringEqCurve.Band band = BandOf(selected);
            string gain = MasteringEqLayout.HasGain(band.Type) ? "  " + Fmt.Signed(band.GainDb, "0.0") + " dB" : "";
            Text(ctx, $"{selected} {ShapeNames[Math.Clamp(band.Type, 0, ShapeNames.Length - 1)]}  {HzText(band.Hz)}{gain}  Q {Fmt.Num(band.Q, "0.00")}",
                new(3, 2), "Nd.Brush.DisplayScale", 9, false, false);
        }
        else if (handles.Count == 0)
            Text(ctx, "Double-click to add a band", new(3, 2), "Nd.Brush.DisplayScale", 9, false, false);

        // live latency in ms, shown while above zero.
        double latency = Live(1, 0);
        if (latency > 0)
        {
            uint samples = Box.Owner.Session.Engine.SampleRate;
            // Latency arrives in samples: 480 samples at 48000 Hz reads 10.0 ms. A zero sample
            // rate falls back to 48000.
            Text(ctx, Fmt.Num(1000 * latency / (samples > 0 ? (int) samples : 48000), "0.0") + " ms", new(size.Width - 3, 2), "Nd.Brush.DisplayScale", 9, true, false);
        }
        // auto-gain readout from 0.05 dB on (live only: finite then).
        double autoGain = Live(0, 0);
        // The auto-gain readout is hidden below ±0.05 dB, where it would round to 0.0 anyway.
        if (Math.Abs(autoGain) >= 0.05)
            Text(ctx, "Auto " + Fmt.Signed(autoGain, "0.0") + " dB", new(size.Width - 3, size.Height - 13), "Nd.Brush.DisplayScale", 9, true, false);
    }

    /// <summary>Hz below 1 kHz, else kHz: 25 Hz / 120 Hz / 1.00 kHz / 16.0 kHz.</summary>
    internal static string HzText(double hz) => hz >= 1000 ? Fmt.Num(hz / 1000, hz >= 10000 ? "0.0" : "0.00") + " kHz" : Fmt.Num(hz, "0") + " Hz";
}
