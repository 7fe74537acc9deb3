/*
 * Draws the small live graphs shown in device boxes, with one LiveDisplay subclass per device
 * kind: an envelope, a transfer curve, a four-band filterbank, a modulation waveform, a velocity
 * map, a scale map and a chord keyboard. Each constructor hands the base class the box and, for
 * most displays, a list of ids, and each Render rebuilds its picture from the current values every
 * time it is called, so no drawing state is kept between calls. The envelope and filterbank
 * displays also override Handles and Drag, and both of those use the same layout as Render, so a
 * dragged point is turned back into values with the inverse of the mapping that placed it.
 */
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlsaFen.App.Controls;

public sealed class EnvelopeDisplay : LiveDisplay
{
    /// <summary>
    /// The base receives the ids of both envelopes joined into one array, while adsr and second are
    /// also kept separately so each can be laid out on its own; each array is indexed 0..3 as
    /// attack, decay, sustain and release.
    /// </summary>
    public EnvelopeDisplay(DeviceBoxViewModel box, string[] adsr, string[]? second, double maxSeconds) : base(box, [.. adsr, .. second ?? []])
    {
        _adsr = adsr;
        _second = second;
        _maxSeconds = maxSeconds;
    }
    protected override string GestureLabel => "Set Envelope";
    private readonly string[] _adsr;
    private readonly string[]? _second;
    private readonly double _maxSeconds;
    /// <summary>
    /// Offset inside the logarithm so that a time of zero maps to position zero instead of minus
    /// infinity.
    /// </summary>
    private const double Floor = 0.002;

    /// <summary>
    /// Maps a time to 0..1 on a log scale: with _maxSeconds 1, 0.1 s gives ln(51)/ln(501) ≈ 0.63,
    /// so short times take up most of the width. Negative input is treated as 0, but values above
    /// _maxSeconds are not capped.
    /// </summary>
    private double Norm(double seconds) => System.Math.Log(1 + System.Math.Max(0, seconds) / Floor) / System.Math.Log(1 + _maxSeconds / Floor);
    /// <summary>
    /// Exact inverse of Norm for inputs in 0..1, since (1 + max/Floor)^Norm(s) equals 1 + s/Floor;
    /// the clamp keeps dragged positions within 0.._maxSeconds.
    /// </summary>
    private double Seconds(double norm) => Floor * (System.Math.Pow(1 + _maxSeconds / Floor, System.Math.Clamp(norm, 0, 1)) - 1);
    /// <summary>
    /// Returns start, peak, decay end, release start and end points. Attack, decay and release each
    /// get up to 27% of the inner width and the sustain plateau gets a fixed 16%, so the whole
    /// shape fits in 97% of the width.
    /// </summary>
    private (Point A, Point D, Point S, Point R, Point E) Layout(string[] ids, Size size)
    {
        const double left = 6; double width = size.Width - 2 * left, top = 5, bottom = size.Height - 5;
        double span = width * .27;
        double a = Norm(V(ids[0])) * span, d = Norm(V(ids[1])) * span, r = Norm(V(ids[3])) * span;
        // Sustain is a level rather than a time: a value of 1 sits at the top margin and 0 at the
        // bottom margin.
        double sy = bottom - (bottom - top) * System.Math.Clamp(V(ids[2]), 0, 1);
        double x0 = left, x1 = x0 + a, x2 = x1 + d, x3 = x2 + width * .16, x4 = x3 + r;
        return (new(x0, bottom), new(x1, top), new(x2, sy), new(x3, sy), new(x4, bottom));
    }
    /// <summary>
    /// Handles sit at the peak, the decay end and the release end; their order fixes the meaning of
    /// the handle index in Drag.
    /// </summary>
    protected override IReadOnlyList<Point> Handles(Size size) { var l = Layout(_adsr, size); return [l.D, l.S, l.E]; }
    protected override void Drag(int handle, Point position, Size size)
    {
        // Span must match the one Layout uses (width minus both 6 px margins, times .27), or a
        // drag would not land where the handle is drawn.
        var l = Layout(_adsr, size); double span = (size.Width - 6 - 6) * .27;
        // Each time is measured from the point where its segment starts: the peak sets attack from
        // A.X, the decay end sets decay from D.X and the end point sets release from R.X.
        if (handle == 0) P(_adsr[0])?.SetValue(Seconds((position.X - l.A.X) / span));
        else if (handle == 1) { P(_adsr[1])?.SetValue(Seconds((position.X - l.D.X) / span)); P(_adsr[2])?.SetValue(System.Math.Clamp((size.Height - 5 - position.Y) / (size.Height - 10), 0, 1)); }
        else P(_adsr[3])?.SetValue(Seconds((position.X - l.R.X) / span));
    }
    private StreamGeometry Shape((Point A, Point D, Point S, Point R, Point E) l, bool fill)
    {
        var g = new StreamGeometry();
        using var ctx = g.Open();
        ctx.BeginFigure(l.A, fill); ctx.LineTo(l.D, true);
        // The control point lies a quarter of the way along the segment at the target height,
        // which bends decay and release into a curve that flattens as it arrives.
        ctx.QuadraticBezierTo(new Point(l.D.X + (l.S.X - l.D.X) * .25, l.S.Y), l.S, true);
        ctx.LineTo(l.R, true); ctx.QuadraticBezierTo(new Point(l.R.X + (l.E.X - l.R.X) * .25, l.E.Y), l.E, true);
        // When fill is true the figure is closed back to the start point, so the area under the
        // envelope can be painted.
        ctx.EndFigure(fill); return g;
    }
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size; var line = new Pen(Alpha("Nd.Brush.DisplayLine", .7));
        // Three guide lines at quarter heights, each shifted by half a pixel so a 1 px line covers
        // a single pixel row.
        for (int i = 1; i < 4; i++) { double y = System.Math.Round(size.Height * i / 4) + .5; ctx.DrawLine(line, new(0, y), new(size.Width, y)); }
        // The optional second envelope is drawn first, as an outline only, so the main envelope is
        // painted over it.
        if (_second is not null) ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayAccent", .75), 1.2), Shape(Layout(_second, size), false));
        var l = Layout(_adsr, size);
        ctx.DrawGeometry(Alpha("Nd.Brush.Range", .13), null, Shape(l, true));
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.6), Shape(l, false));
        Square(ctx, l.D, "Nd.Brush.DisplayAccent"); Square(ctx, l.S, "Nd.Brush.DisplayAccent"); Square(ctx, l.E, "Nd.Brush.DisplayAccent");
    }
}

public sealed class TransferDisplay : LiveDisplay
{
    private readonly System.Func<double, double> _curve;
    private readonly System.Func<double>? _range;
    /// <summary>
    /// The curve takes an input in -1..1; inputRange, when given, returns how much of that span to
    /// shade.
    /// </summary>
    public TransferDisplay(DeviceBoxViewModel box, System.Func<double, double> curve, string[] watch, System.Func<double>? inputRange = null) : base(box, watch) { _curve = curve; _range = inputRange; }
    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size; double cx = System.Math.Round(s.Width / 2) + .5, cy = System.Math.Round(s.Height / 2) + .5;
        var line = new Pen(Brush("Nd.Brush.DisplayLine"));
        ctx.DrawLine(line, new(cx, 0), new(cx, s.Height)); ctx.DrawLine(line, new(0, cy), new(s.Width, cy));
        // One output unit equals 42% of the height, so ±1 stays within the panel and the clamp to
        // ±1.15 below allows some overshoot without leaving it.
        double k = s.Height * .42;
        // Shaded band centred on the middle: a range of 0.5 on a 200 px panel gives h = 50,
        // covering x 50..150, which is inputs -0.5..0.5.
        if (_range is not null) { double h = System.Math.Clamp(_range(), 0, 1) * s.Width / 2; ctx.DrawRectangle(Alpha("Nd.Brush.Range", .16), null, new Rect(cx - h, 0, 2 * h, s.Height)); }
        // A 45° reference line through the centre, one k in each direction.
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .35)), new(cx - k, cy + k), new(cx + k, cy - k));
        var points = new List<Point>();
        for (double px = 0; px <= s.Width; px++)
        {
            // Every pixel column maps linearly to input, with the left edge at -1, the centre at 0
            // and the right edge at +1.
            double input = (px - s.Width / 2) / (s.Width / 2);
            points.Add(new(px, cy - System.Math.Clamp(_curve(input), -1.15, 1.15) * k));
        }
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.7), Polyline(points, false, 0));
    }
}

public sealed class MultibandDisplay : LiveDisplay
{
    public MultibandDisplay(DeviceBoxViewModel box) : base(box) => FollowsFrames = true;
    /// <summary>
    /// Five edges bound four bands: band b spans Edges[b] to Edges[b+1].
    /// </summary>
    private static readonly string[] Edges = ["low", "split1", "split2", "split3", "high"];
    /// <summary>
    /// Vertical scale in dB: y = 0 shows +24 dB and the bottom shows -30 dB.
    /// </summary>
    private const double Top = 24, Bottom = -30;
    protected override string GestureLabel => "Edit Filterbank";
    private double[] EdgeValues()
    {
        var values = Edges.Select(id => V(id, 1000)).ToArray();
        // Forces each edge to be at least 5% above the one before it, so 1000 followed by 900
        // becomes 1000 followed by 1050; later edges can be pushed up in turn.
        for (int i = 1; i < values.Length; i++) values[i] = System.Math.Max(values[i], values[i - 1] * 1.05);
        return values;
    }
    private static double BandDb(double hz, double low, double high)
    {
        // The lower edge is moved up by 15%, and hi is kept above lo so width is never zero. With
        // low 1000 and high 2000: lo 1150, center ≈ 1517, width 850.
        double lo = low * 1.15, hi = System.Math.Max(high, lo * 1.001), center = System.Math.Sqrt(lo * hi), width = hi - lo;
        double x = (hz * hz - center * center) / (width * hz);
        // x is 0 at the centre, giving 0 dB, and ±1 gives about -3 dB; the eighth power makes the
        // skirts fall off steeply.
        return -10 * System.Math.Log10(1 + System.Math.Pow(x, 8));
    }
    private bool Active(int band)
    {
        // A band is heard if it is not muted and either no band is soloed or this band is soloed.
        // Mute and solo are treated as on at 0.5 or above.
        bool anySolo = Enumerable.Range(1, 4).Any(b => V($"solo{b}") >= .5);
        return V($"mute{band + 1}") < .5 && (!anySolo || V($"solo{band + 1}") >= .5);
    }
    protected override IReadOnlyList<Point> Handles(Size size)
    {
        // Indices 0..3 are drive diamonds at each band's centre, and 4..8 are edge rings along the
        // bottom; Drag relies on this order.
        var edges = EdgeValues(); var points = new List<Point>();
        for (int i = 0; i < 4; i++)
        {
            // Same centre as BandDb (sqrt of low·1.15·high), so a diamond sits on its band's peak
            // unless the 1.001 floor applied.
            double center = System.Math.Sqrt(edges[i] * 1.15 * edges[i + 1]);
            points.Add(new(XOf(center, size.Width), YOfDb(V($"drive{i + 1}"), size.Height, Top, Bottom)));
        }
        foreach (double e in edges) points.Add(new(XOf(e, size.Width), size.Height - 6));
        return points;
    }
    protected override void Drag(int handle, Point position, Size size)
    {
        // Inverts the dB scale linearly, with y = 0 giving 24 and y = height giving -30, then
        // rounds to 0.1 dB. At height 108, y = 54 gives -3.0. Max(1, …) avoids a division by zero.
        if (handle < 4) { double db = Top - position.Y / System.Math.Max(1, size.Height) * (Top - Bottom); P($"drive{handle + 1}")?.SetValue(System.Math.Round(db * 10) / 10); return; }
        int edge = handle - 4; var edges = EdgeValues(); double hz = HzOf(position.X, size.Width);
        // An edge cannot come within 5% of its neighbours, which keeps the same order that
        // EdgeValues enforces.
        if (edge > 0) hz = System.Math.Max(hz, edges[edge - 1] * 1.05);
        if (edge < 4) hz = System.Math.Min(hz, edges[edge + 1] / 1.05);
        P(Edges[edge])?.SetValue(hz);
    }
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size; FrequencyGrid(ctx, size, Top, Bottom);
        var edges = EdgeValues();
        for (int b = 0; b < 4; b++)
        {
            double shelf = V($"drive{b + 1}"); var points = new List<Point>();
            // Samples every 1.5 px; the band gain is its filter shape plus its drive offset.
            for (double x = 0; x <= size.Width; x += 1.5)
            {
                double db = BandDb(HzOf(x, size.Width), edges[b], edges[b + 1]) + shelf;
                // Floored at -34 dB, just below the -30 dB bottom, so the filled area stays closed
                // along the bottom edge instead of running far off the panel.
                points.Add(new(x, YOfDb(System.Math.Max(db, -34), size.Height, Top, Bottom)));
            }
            // Active bands alternate between two colours by index, and inactive bands or a
            // disabled display use the scale colour.
            string key = !Enabled ? "Nd.Brush.DisplayScale" : (Active(b) ? (b % 2 == 0 ? "Nd.Brush.Range" : "Nd.Brush.DisplayAccent") : "Nd.Brush.DisplayScale");
            ctx.DrawGeometry(Alpha(key, Active(b) ? .15 : .05), null, Polyline(points, true, size.Height));
            ctx.DrawGeometry(null, new Pen(Brush(key), Active(b) ? 1.5 : 1), Polyline(points, false, 0));
            Text(ctx, (b + 1).ToString(CultureInfo.InvariantCulture), new(XOf(System.Math.Sqrt(edges[b] * 1.15 * edges[b + 1]), size.Width), 2), key, 9, false, true);
        }
        var handles = Handles(size);
        for (int i = 0; i < handles.Count; i++)
        {
            // The first four handles are drawn as 5 px diamonds (drive) and the rest as rings
            // (edges), matching the order from Handles.
            if (i < 4) { var p = handles[i]; var g = new StreamGeometry(); using (var c = g.Open()) { c.BeginFigure(new(p.X, p.Y - 5), true); c.LineTo(new(p.X + 5, p.Y), true); c.LineTo(new(p.X, p.Y + 5), true); c.LineTo(new(p.X - 5, p.Y), true); c.EndFigure(true); } ctx.DrawGeometry(Brush("Nd.Brush.Display"), new Pen(Brush("Nd.Brush.DisplayAccent"), 1.5), g); }
            else Ring(ctx, handles[i], "Nd.Brush.Range", 4);
        }
    }
}

public sealed class ModulationDisplay : LiveDisplay
{
    public ModulationDisplay(DeviceBoxViewModel box) : base(box, ["rate","depth","delay","stereo_phase","voices","feedback"]) {}
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size; var line = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (int i = 1; i < 4; i++) { double y = System.Math.Round(size.Height * i / 4) + .5; ctx.DrawLine(line, new(0, y), new(size.Width, y)); }
        // Depth as a fraction of its Info.Max, or of 10 when that is null; the .000001 floor
        // avoids dividing by zero.
        double amount = System.Math.Clamp(V("depth") / System.Math.Max(.000001, P("depth")?.Info.Max ?? 10), 0, 1);
        // At least 6% of the half-height is kept, so a wave stays visible at zero depth.
        double amplitude = (size.Height / 2 - 5) * System.Math.Max(.06, amount);
        void Trace(double offset, string key, double opacity)
        {
            var points = new List<Point>();
            // Two full cycles span the width; offset shifts the wave by a fraction of a cycle.
            for (double x = 0; x <= size.Width; x++) { double phase = x / size.Width * 2 + offset; points.Add(new(x, size.Height / 2 - amplitude * System.Math.Sin(System.Math.Tau * phase))); }
            ctx.DrawGeometry(null, new Pen(Alpha(key, opacity), 1.6), Polyline(points, false, 0));
        }
        // stereo_phase is in degrees, so 90 shifts the right trace by a quarter cycle. Only a
        // chorus draws more than one voice: voices 2 gives three traces at offsets 0, 1/3 and 2/3.
        double offsetChannel = V("stereo_phase") / 360; int voices = Box.Type == "chorus" ? (int)System.Math.Round(V("voices")) + 1 : 1;
        // Voices are drawn from the last to the first, so voice 0 is drawn last at full opacity,
        // on top of the faint extra voices.
        for (int i = voices - 1; i >= 0; i--) { Trace(offsetChannel + i / (double)voices, "Nd.Brush.DisplayAccent", i == 0 ? 1 : .4); Trace(i / (double)voices, "Nd.Brush.Range", i == 0 ? 1 : .4); }
        Text(ctx, "L", new(3, 2), "Nd.Brush.Range"); Text(ctx, "R", new(13, 2), "Nd.Brush.DisplayAccent");
    }
}

public sealed class VelocityDisplay : LiveDisplay
{
    public VelocityDisplay(DeviceBoxViewModel box) : base(box, ["mode","drive","offset","low","high","curve","random"]) {}
    private double Map(double input)
    {
        // Low and high are sorted into min and max, so swapped limits still give a valid range.
        int mode = (int)System.Math.Round(V("mode")); double min = System.Math.Min(V("low", 1), V("high", 127)), max = System.Math.Max(V("low", 1), V("high", 127));
        // Mode 2 always outputs max. Otherwise the output is a power curve scaled by drive and
        // shifted by offset: curve 1, drive 1, offset 10 and input 64 give 74.
        double output = mode == 2 ? max : System.Math.Clamp(127 * System.Math.Pow(input / 127, V("curve", 1)) * V("drive", 1) + V("offset"), 1, 127);
        // Mode 1 rescales the 1..127 result into min..max, where other modes only clip it.
        if (mode == 1) output = min + (output - 1) * (max - min) / 126;
        return System.Math.Clamp(output, min, max);
    }
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size; var grid = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (int i = 1; i < 4; i++) { double x = System.Math.Round(size.Width * i / 4) + .5, y = System.Math.Round(size.Height * i / 4) + .5; ctx.DrawLine(grid, new(x, 0), new(x, size.Height)); ctx.DrawLine(grid, new(0, y), new(size.Width, y)); }
        // Local mapping of velocity 1..127 onto the panel inside a 4 px margin, with output
        // increasing upward; it hides the base member of the same name within Render.
        Point P(double input, double output) => new(4 + (size.Width - 8) * (input - 1) / 126, size.Height - 4 - (size.Height - 8) * (output - 1) / 126);
        double jitter = V("random");
        if (jitter > 0)
        {
            var points = new List<Point>();
            // Outline of the random band: the upper edge runs forward at +jitter, the lower edge
            // runs back at -jitter, and each is clipped to 1..127, so the two lists form one
            // closed polygon.
            for (int v = 1; v <= 127; v += 2) points.Add(P(v, System.Math.Min(127, Map(v) + jitter)));
            for (int v = 127; v >= 1; v -= 2) points.Add(P(v, System.Math.Max(1, Map(v) - jitter)));
            var g = new StreamGeometry(); using (var c = g.Open()) { c.BeginFigure(points[0], true); foreach (var p in points.Skip(1)) c.LineTo(p, true); c.EndFigure(true); }
            ctx.DrawGeometry(Alpha("Nd.Brush.Range", .18), null, g);
        }
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .35)), P(1, 1), P(127, 127));
        var curve = Enumerable.Range(1, 127).Select(v => P(v, Map(v))).ToList();
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.7), Polyline(curve, false, 0));
        Text(ctx, "In", new(size.Width - 4, size.Height - 13), "Nd.Brush.DisplayScale", 9, true); Text(ctx, "Out", new(4, 2), "Nd.Brush.DisplayScale", 9);
    }
}

public sealed class ScaleDisplay : LiveDisplay
{
    public ScaleDisplay(DeviceBoxViewModel box) : base(box, ["root","scale","mode","transpose"]) {}
    /// <summary>
    /// Each mask is a 12-bit set in which bit i allows the pitch i semitones above the root.
    /// </summary>
    private static readonly uint[] Masks = [0xFFF, 0xAB5, 0x5AD, 0x6AD, 0x295, 0x4A9];
    private static readonly string[] Names = ["C","C#","D","D#","E","F","F#","G","G#","A","A#","B"];
    private int? Map(int input)
    {
        // Input 0..11 is placed from note 60, then moved by transpose.
        int note = 60 + input + (int)System.Math.Round(V("transpose")), root = (int)System.Math.Round(V("root")), mode = (int)System.Math.Round(V("mode"));
        uint mask = Masks[System.Math.Clamp((int)System.Math.Round(V("scale")), 0, Masks.Length - 1)];
        // The double modulo keeps the bit index in 0..11 even when n is below root.
        bool Allowed(int n) => (mask & (1u << (((n - root) % 12 + 12) % 12))) != 0;
        // Searches outward for the nearest allowed note. Mode 1 only looks up and mode 2 only
        // looks down; other modes try down before up, so ties go down. Mode 3 accepts only an
        // exact match and returns null on the first miss.
        for (int i = 0; i < 12; i++)
        {
            if (mode != 1 && Allowed(note - i)) return (note - i) % 12;
            if (mode != 2 && Allowed(note + i)) return (note + i) % 12;
            if (mode == 3) return null;
        }
        return null;
    }
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // A 12 px strip on the left and bottom is left for labels; the rest is split into 12
        // columns (inputs) and 12 rows (output pitch classes).
        double guide = 12, cell = (size.Width - guide) / 12, row = (size.Height - guide) / 12;
        int root = (int)System.Math.Round(V("root"));
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (int i = 0; i < 12; i++)
        {
            // Columns whose name has two characters are shaded as black keys.
            if (Names[i].Length > 1) ctx.DrawRectangle(Alpha("Nd.Brush.DisplayLine", .35), null, new(guide + i * cell, 0, cell, size.Height - guide));
            ctx.DrawLine(grid, new(System.Math.Round(guide + i * cell) + .5, 0), new(System.Math.Round(guide + i * cell) + .5, size.Height - guide));
            ctx.DrawLine(grid, new(guide, System.Math.Round(i * row) + .5), new(size.Width, System.Math.Round(i * row) + .5));
            Text(ctx, Names[i][..1], new(guide + i * cell + cell / 2, size.Height - guide + 1), i == root ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale", 9, false, true);
        }
        for (int input = 0; input < 12; input++)
        {
            int? output = Map(input); if (output is null) continue;
            var key = output == root % 12 ? "Nd.Brush.DisplayAccent" : "Nd.Brush.Range";
            // Row 11 - output puts higher pitch classes nearer the top; inputs that map to nothing
            // leave their column empty.
            ctx.DrawRectangle(Brush(Enabled ? key : "Nd.Brush.DisplayScale"), null, new(guide + input * cell + 1.5, (11 - output.Value) * row + 1.5, System.Math.Max(1, cell - 2), System.Math.Max(1, row - 2)));
        }
    }
}

public sealed class ChordDisplay : LiveDisplay
{
    public ChordDisplay(DeviceBoxViewModel box) : base(box, ["original","shift1","shift2","shift3","shift4","shift5","shift6"]) {}
    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size; var active = new HashSet<int>();
        // 0 stands for the played note itself.
        if (V("original") >= .5) active.Add(0);
        // A shift counts only when its magnitude is above 0.5, and it is then rounded to whole
        // semitones; the set removes duplicates.
        for (int i = 1; i <= 6; i++) if (System.Math.Abs(V($"shift{i}")) > .5) active.Add((int)System.Math.Round(V($"shift{i}")));
        // The keyboard covers -12..24 (37 semitones, ending on a C) and lays out only the 22 white
        // keys evenly, so 220 px gives 10 px keys.
        var visible = Enumerable.Range(-12, 37).Where(n => !IsBlack(n)).ToList();
        double key = size.Width / visible.Count;
        for (int i = 0; i < visible.Count; i++)
        {
            int pitch = visible[i]; var rect = new Rect(i * key + .5, .5, key - 1, size.Height - 1);
            ctx.DrawRectangle(active.Contains(pitch) ? Brush(pitch == 0 ? "Nd.Brush.DisplayAccent" : "Nd.Brush.Range") : Alpha("Nd.Brush.DisplayTitle", .75), null, rect);
        }
        for (int n = -12; n <= 24; n++) if (IsBlack(n))
        {
            int left = visible.FindIndex(x => x == n - 1); if (left < 0) continue;
            // A black key is centred on the boundary just right of the white key one semitone
            // below it, at 64% of a white key's width and 60% of its height.
            var rect = new Rect((left + 1) * key - key * .32, 0, key * .64, size.Height * .6);
            ctx.DrawRectangle(active.Contains(n) ? Brush(n == 0 ? "Nd.Brush.DisplayAccent" : "Nd.Brush.Range") : Brush("Nd.Brush.Display"), null, rect);
        }
        // Active pitches outside the keyboard are shown as text instead: negative ones at the left
        // and positive ones right-aligned at the right, so 36 shows as "+36".
        foreach (var h in active.Where(n => n < -12 || n > 24)) Text(ctx, (h > 0 ? "+" : "") + h.ToString(CultureInfo.InvariantCulture), new(h < -12 ? 2 : size.Width - 2, size.Height - 12), "Nd.Brush.Range", 9, h > 24);
    }
    /// <summary>
    /// Normalising the remainder makes negative pitches work: -11 % 12 is -11, plus 12 gives 1,
    /// which counts as a black key.
    /// </summary>
    private static bool IsBlack(int n) => ((n % 12) + 12) % 12 is 1 or 3 or 6 or 8 or 10;
}
