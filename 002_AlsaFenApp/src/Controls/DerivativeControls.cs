/*
 * Draws live device displays, each a LiveDisplay subclass built from a device box view model and
 * the names of the parameters it shows. Every Render reads parameter values, plus the box's meter
 * values or LiveOutputs where the display shows live data, and draws with named theme brushes.
 * Classes that override Tick update state of their own (grain scatter, spectrum peaks, tuner
 * smoothing) that Render then draws. GrainPad and ResonatorDisplay also return handles and
 * override Drag, which turns a pointer position back into parameter values by inverting the
 * mapping used to place those handles.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;
public sealed class GrainPad : LiveDisplay
{
    /// <summary>
    /// The fixed seed makes the grain scatter repeat the same sequence each time a pad is created.
    /// </summary>
    readonly Random _random = new(5);
    /// <summary>
    /// Grain offsets are stored as fractions of the pad size around the handle, so they scale with
    /// the control when it is resized.
    /// </summary>
    readonly Point[] _grains = new Point[24];
    public GrainPad(DeviceBoxViewModel box) : base(box, ["spray", "pitch", "random_pitch", "frequency"])
    {
        FollowsFrames = true; Cursor = new Cursor(StandardCursorType.Cross);
    }
    protected override string GestureLabel => "Move XY Pad";
    protected override bool GrabNearestOnClick => true;
    /// <summary>
    /// The square root spreads small spray times across more of the width: spray 125 ms gives
    /// 125/500 = 0.25, drawn at 0.5 of the width.
    /// </summary>
    double XFraction() => Math.Sqrt(Math.Clamp(V("spray", 15) / 500, 0, 1));
    /// <summary>
    /// Maps pitch from -24..+24 semitones to 0..1, so 0 st sits at the vertical middle.
    /// </summary>
    double YFraction() => (V("pitch", 0) + 24) / 48;
    protected override IReadOnlyList<Point> Handles(Size size) => [new(XFraction() * size.Width, (1 - YFraction()) * size.Height)];
    /// <summary>
    /// Inverts XFraction and YFraction, so a dragged handle lands where the pointer is.
    /// </summary>
    protected override void Drag(int handle, Point position, Size size)
    {
        // Screen Y grows downward, so it is flipped to make the top edge +24 st; Math.Max(1, …)
        // avoids dividing by zero on a collapsed control.
        var x = Math.Clamp(position.X / Math.Max(1, size.Width), 0.0, 1.0); var y = Math.Clamp(1 - position.Y / Math.Max(1, size.Height), 0.0, 1.0);
        // Example: x = 0.5 writes spray 500·0.25 = 125 ms, and y = 0.75 writes pitch 36 − 24 =
        // 12.0 st, rounded to tenths; the null-conditional skips the write when P returns null.
        P("spray")?.SetValue(500 * x * x); P("pitch")?.SetValue(Math.Round((y * 48 - 24) * 10) / 10);
    }
    protected override void Tick()
    {
        // On each tick every grain has a one-in-four chance of being re-placed, so the cloud
        // shimmers instead of jumping all at once.
        for (var i = 0; i < _grains.Length; i++) if (_random.NextDouble() < 0.25)
        {
            var spray = XFraction(); var around = V("random_pitch", 0);
            // The horizontal spread grows with the spray position and the vertical spread with
            // random_pitch; each has a minimum (4% and 2% of the size) so grains stay visible at
            // zero.
            _grains[i] = new((_random.NextDouble() * 2 - 1) * (0.04 + spray * 0.25), (_random.NextDouble() * 2 - 1) * (0.02 + around * 0.25));
        }
    }
    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size; var grid = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (var i = 1; i < 4; i++)
        {
            // Adding half a pixel to a rounded coordinate centres one-pixel lines on a pixel,
            // which keeps them crisp.
            var x = Math.Round(s.Width * i / 4.0) + .5; var y = Math.Round(s.Height * i / 4.0) + .5;
            ctx.DrawLine(grid, new(x, 0), new(x, s.Height)); ctx.DrawLine(grid, new(0, y), new(s.Width, y));
        }
        var c = Handles(s)[0];
        // Grains are drawn around the current handle position, so the cloud moves with the pad.
        foreach (var g in _grains) ctx.DrawEllipse(Alpha("Nd.Brush.Range", .5), null, new Point(c.X + g.X * s.Width, c.Y + g.Y * s.Height), 1.8, 1.8);
        var zero = new Pen(Alpha("Nd.Brush.Range", .55));
        ctx.DrawLine(zero, new(c.X, 0), new(c.X, s.Height)); ctx.DrawLine(zero, new(0, c.Y), new(s.Width, c.Y));
        ctx.DrawEllipse(Alpha("Nd.Brush.DisplayAccent", .25), new Pen(Brush("Nd.Brush.DisplayAccent"), 2), c, 7, 7);
        Text(ctx, $"Spray {Fmt.Num(V("spray", 15), "0")} ms   Pitch {Fmt.Signed(V("pitch", 0), "0.0")} st", new(3, 2), "Nd.Brush.DisplayTitle", 9);
    }
}

public sealed class BeatRepeatDisplay : LiveDisplay
{
    /// <summary>
    /// Indexed by the rounded interval setting; the default index 5 gives 4 beats.
    /// </summary>
    static readonly double[] IntervalBeats = [.125, .25, .5, 1, 2, 4, 8, 16];
    /// <summary>
    /// Parallel to Grids: the same index gives the grid length in beats and its label, e.g. index 2
    /// is 0.25 beats, shown as "1/16".
    /// </summary>
    static readonly double[] GridBeats = [.125, 1.0 / 6, .25, 1.0 / 3, .5, 2.0 / 3, 1, 2];
    static readonly string[] Grids = ["1/32", "1/16 T", "1/16", "1/8 T", "1/8", "1/4 T", "1/4", "1/2"];
    public BeatRepeatDisplay(DeviceBoxViewModel box) : base(box, ["interval", "offset", "grid", "gate", "chance", "repeat", "variation"])
    { FollowsFrames = true; }
    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size; var interval = IntervalBeats[Math.Clamp((int)Math.Round(V("interval", 5)), 0, 7)];
        // The plot rectangle leaves 18 pixels above for the title and 18 below for the offset
        // label.
        var grid = GridBeats[Math.Clamp((int)Math.Round(V("grid", 2)), 0, 7)]; var rect = new Rect(2, 18, s.Width - 4, s.Height - 36);
        // Maps a beat position inside one interval to an x coordinate, clamped so anything past
        // the interval sits on the right edge.
        double X(double beats) => rect.X + rect.Width * Math.Clamp(beats / interval, 0, 1);
        var eighths = (int)Math.Round(interval * 4);
        var subtle = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        // Draws a line every quarter beat and uses the stronger pen on each whole beat (every
        // fourth line).
        for (var i = 1; i < eighths && eighths <= 64; i++) { var x = Math.Round(X(i / 4.0)) + .5; ctx.DrawLine(i % 4 == 0 ? new Pen(Brush("Nd.Brush.DisplayLine")) : subtle, new(x, rect.Top), new(x, rect.Bottom)); }
        // Offset and gate are divided by 4 to turn them into beats, so the default 8 becomes 2
        // beats; a live meter value of at least 0.5 also counts as repeating.
        var offset = V("offset", 8) / 4; var gate = V("gate", 8) / 4; var repeating = Box.MeterValue >= .5 || V("repeat", 0) >= .5;
        // The repeat region runs from the offset to offset+gate, cut off at the interval end:
        // interval 4, offset 2 and gate 4 cover beats 2 to 4; it is at least 2 pixels wide so a
        // tiny gate stays visible.
        var clip = new Rect(X(offset), rect.Top, Math.Max(2, X(Math.Min(interval, offset + gate)) - X(offset)), rect.Height);
        ctx.DrawRectangle(Alpha(repeating ? "Nd.Brush.DisplayAccent" : "Nd.Brush.Range", repeating ? .45 : .2), null, clip);
        // Marks each grid step inside the repeat region; the 1e-9 margin keeps rounding in the
        // running sum from adding a marker exactly on the region's end.
        for (var marker = offset + grid; marker < Math.Min(interval, offset + gate) - 1e-9; marker += grid)
            ctx.DrawLine(new Pen(Brush(repeating ? "Nd.Brush.DisplayAccent" : "Nd.Brush.Range")), new(X(marker), rect.Top + 3), new(X(marker), rect.Bottom - 3));
        ctx.DrawRectangle(null, new Pen(Brush("Nd.Brush.DisplayScale")), rect);
        // MeterInput is read as a 0..1 fraction of the interval and drawn as a playhead that
        // reaches slightly past the rectangle.
        var x2 = rect.X + rect.Width * Math.Clamp(Box.MeterInput, 0, 1);
        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayTitle"), 1.5), new(x2, rect.Top - 3), new(x2, rect.Bottom + 3));
        Text(ctx, $"Grid {Grids[Math.Clamp((int)Math.Round(V("grid", 2)), 0, 7)]}   Chance {Fmt.Num(V("chance", 1) * 100, "0")}%", new(3, 2), "Nd.Brush.DisplayTitle", 9);
        Text(ctx, repeating ? "Repeating" : "", new(s.Width - 3, 2), "Nd.Brush.DisplayAccent", 9, true);
        Text(ctx, "Offset", new(X(offset), rect.Bottom + 3), "Nd.Brush.DisplayScale", 9, false, true);
    }
}

public sealed class ShifterDisplay : LiveDisplay
{
    public ShifterDisplay(DeviceBoxViewModel box) : base(box, ["mode", "freq", "fine", "lfo_amount", "wide"]) { FollowsFrames = true; }
    public override void Render(DrawingContext ctx)
    {
        // Mode values of 0.5 or more select ring mode, which shows both sum and difference
        // frequencies.
        var s = Bounds.Size; FrequencyGrid(ctx, s, 0, -1, 1); var ring = V("mode", 0) >= .5;
        // Prefers the live meter shift when it is finite, and otherwise shows the coarse plus fine
        // setting.
        var shift = double.IsFinite(Box.MeterValue) ? Box.MeterValue : V("freq", 0) + V("fine", 0);
        var modulation = V("lfo_amount", 0);
        for (var h = 1; h <= 10; h++)
        {
            // Ten harmonics of 220 Hz, each shorter by 1/√h, form the input spectrum, drawn as
            // grey base lines.
            var centre = 220 * h; var height = s.Height * .55 / Math.Sqrt(h); var basex = Math.Round(XOf(centre, s.Width)) + .5;
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .55)), new(basex, s.Height), new(basex, s.Height - height));
            // Example: centre 440 Hz with a shift of 100 draws 540 Hz only in shift mode, and both
            // 540 and 340 Hz in ring mode.
            foreach (var target in ring ? new[] { centre + shift, centre - shift } : new[] { centre + shift })
            {
                // Negative results fold back onto positive frequencies: 220 − 500 = −280 is drawn
                // at 280 Hz.
                var absolute = Math.Abs(target);
                // Partials outside the drawable range (below 20 Hz or above MaxHz) are skipped.
                if (absolute < 20 || absolute > MaxHz) continue;
                if (modulation > 0)
                {
                    // The LFO amount widens each partial into a band of ±amount Hz, with the low
                    // edge held at 20 Hz.
                    var lo = XOf(Math.Max(20, Math.Abs(target) - modulation), s.Width); var hi = XOf(Math.Abs(target) + modulation, s.Width);
                    ctx.DrawRectangle(Alpha("Nd.Brush.Range", .08), null, new(lo, s.Height - height, Math.Max(1, hi - lo), height));
                }
                var x = Math.Round(XOf(absolute, s.Width)) + .5;
                // Ring-mode lines are drawn at 70% of the harmonic's height so the pair reads as
                // split energy.
                ctx.DrawLine(new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 2), new(x, s.Height), new(x, s.Height - height * (ring ? .7 : 1)));
            }
        }
        Text(ctx, $"{(ring ? "Ring" : "Shift")} {Fmt.Signed(shift, "0.0")} Hz{(V("wide", 0) >= .5 ? "  Wide" : "")}", new(3, 2), "Nd.Brush.DisplayTitle", 9);
    }
}

public sealed class ResonatorDisplay : LiveDisplay
{
    static readonly string[] Names = ["I", "II", "III", "IV", "V"];
    public ResonatorDisplay(DeviceBoxViewModel box) : base(box, ["base_note", "r2_on", "r2_pitch", "r3_on", "r3_pitch", "r4_on", "r4_pitch", "r5_on", "r5_pitch"]) { }
    protected override string GestureLabel => "Tune Resonator";
    /// <summary>
    /// The keyboard spans 49 keys, two octaves below the base note to two above, so changing the
    /// base re-centres it.
    /// </summary>
    int Base => (int)Math.Round(V("base_note", 60)); int Low => Base - 24;
    static bool Black(int note) => note % 12 is 1 or 3 or 6 or 8 or 10;
    /// <summary>
    /// Returns the centre x of a key, found from its index counted from the lowest key.
    /// </summary>
    double KeyX(int note, Size s) => (note - Low + .5) * s.Width / 49;
    /// <summary>
    /// Index 0 is the fundamental; the other resonators add a semitone offset stored under r2..r5
    /// _pitch.
    /// </summary>
    int Note(int index) => index == 0 ? Base : Base + (int)Math.Round(V($"r{index + 1}_pitch", 0));
    protected override IReadOnlyList<Point> Handles(Size size)
    {
        List<Point> handles = [.. Enumerable.Range(0, 5).Select(i => new Point(KeyX(Note(i), size), 12))];
        // Fundamental first, so handle zero is the central control.
        return handles;
    }
    protected override void Drag(int handle, Point position, Size size)
    {
        // Picks the key under the pointer: at width 490 and x = 245, floor(24.5) = 24 gives Low +
        // 24, the base note.
        var note = Low + (int)Math.Floor(position.X / Math.Max(1, size.Width) * 49);
        // The fundamental is set as an absolute note kept to 24..96, and the others as an offset
        // from it kept to ±24 semitones.
        if (handle == 0) P("base_note")?.SetValue(Math.Clamp(note, 24, 96));
        else P($"r{handle + 1}_pitch")?.SetValue(Math.Clamp(note - Base, -24, 24));
    }
    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size; var keyTop = 24d; var keyWidth = s.Width / 49;
        for (var note = Low; note < Low + 49; note++)
        {
            var rect = new Rect((note - Low) * keyWidth, keyTop, keyWidth - .5, s.Height - keyTop);
            // Black keys are shortened by deflating 40% of their height off the bottom.
            ctx.DrawRectangle(Brush(Black(note) ? "Nd.Brush.ControlBg" : "Nd.Brush.DisplayLine"), null, Black(note) ? rect.Deflate(new Thickness(0, 0, 0, rect.Height * .4)) : rect);
            // Labels each C; the note/12 − 2 numbering puts note 60 in octave 3.
            if (note % 12 == 0) Text(ctx, $"C{note / 12 - 2}", new(rect.X + 1, s.Height - 11), "Nd.Brush.DisplayScale", 9);
        }
        // Runs backwards so the fundamental is painted last and stays on top when notes coincide.
        for (var i = 4; i >= 0; i--)
        {
            // The fundamental is always on; the other resonators count as on when their switch is
            // unset.
            var on = i == 0 || V($"r{i + 1}_on", 1) >= .5; var x = KeyX(Note(i), s);
            var brush = i == 0 ? "Nd.Brush.DisplayAccent" : "Nd.Brush.Range";
            ctx.DrawRectangle(on ? Alpha(brush, .75) : Alpha("Nd.Brush.DisplayScale", .35), null, new(x - keyWidth / 2 + .5, keyTop, keyWidth - 1, s.Height - keyTop - 13));
            // Names alternate between two rows (y 3 and 12) so the labels of neighbouring keys do
            // not overlap.
            Text(ctx, Names[i], new(x, 3 + i % 2 * 9), on ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale", 9, false, true);
        }
    }
}

public sealed class VocoderDisplay : LiveDisplay
{
    static readonly string[] Carriers = ["Noise", "Saw", "Chord", "Pitch Track", "External"];
    public VocoderDisplay(DeviceBoxViewModel box) : base(box, ["bands", "low", "high", "carrier", "formant"]) { FollowsFrames = true; }
    public override void Render(DrawingContext ctx)
    {
        // The band count is kept to 4..40, and the bars share the width equally.
        var s = Bounds.Size; var bands = Math.Clamp((int)Math.Round(V("bands", 20)), 4, 40);
        var top = 14d; var plotHeight = s.Height - top - 12; var width = s.Width / bands;
        for (var i = 1; i < 4; i++) { var y = Math.Round(top + plotHeight * i / 4.0) + .5; ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayLine", .7)), new(0, y), new(s.Width, y)); }
        for (var b = 0; b < bands; b++)
        {
            // A band with no live value, or with a non-finite one, is drawn empty, and values are
            // clamped to 0..1 of the plot height.
            var value = b < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[b]) ? Math.Clamp(Box.LiveOutputs[b], 0, 1) : 0;
            var h = plotHeight * value;
            ctx.DrawRectangle(Alpha("Nd.Brush.DisplayLine", .6), null, new(b * width + .5, top, Math.Max(1, width - 1.5), plotHeight));
            ctx.DrawRectangle(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), null, new(b * width + .5, top + plotHeight - h, Math.Max(1, width - 1.5), h));
        }
        Text(ctx, $"Carrier: {Carriers[Math.Clamp((int)Math.Round(V("carrier", 1)), 0, 4)]}   Formant {Fmt.Signed(V("formant", 0), "0.0")} st", new(3, 1), "Nd.Brush.DisplayTitle", 9);
        Text(ctx, Fmt.Num(V("low", 80), "0") + " Hz", new(2, s.Height - 11), "Nd.Brush.DisplayScale", 9);
        Text(ctx, Fmt.Num(V("high", 12000) / 1000, "0.#") + " kHz", new(s.Width - 2, s.Height - 11), "Nd.Brush.DisplayScale", 9, true);
    }
}

public sealed class SpectrumDisplay : LiveDisplay
{
    /// <summary>
    /// Peak-hold levels for the 128 bins start at −200 dB, so the first Tick takes the live levels.
    /// </summary>
    readonly double[] _peaks = Enumerable.Repeat(-200.0, 128).ToArray();
    public SpectrumDisplay(DeviceBoxViewModel box) : base(box, ["floor", "ceiling", "tilt", "style"]) { FollowsFrames = true; }
    /// <summary>
    /// The bins are spaced logarithmically over 20 Hz to 20 kHz: bin 0 centres near 20.5 Hz and bin
    /// 127 near 19.5 kHz.
    /// </summary>
    static double Centre(int b) => 20 * Math.Pow(1000, (b + .5) / 128.0);
    /// <summary>
    /// Tilt adds that many dB per octave relative to 1 kHz: with tilt 3, a 2 kHz bin gains 3 dB and
    /// a 250 Hz bin loses 6 dB.
    /// </summary>
    double Level(int b) => (b < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[b]) ? Box.LiveOutputs[b] : -200) + V("tilt", 3) * Math.Log2(Centre(b) / 1000);
    protected override void Tick()
    {
        // Each peak follows a louder level at once and otherwise falls 0.6 dB per tick.
        for (var i = 0; i < _peaks.Length; i++) _peaks[i] = Math.Max(Level(i), _peaks[i] - .6);
    }
    public override void Render(DrawingContext ctx)
    {
        // The floor is kept at least 6 dB below the ceiling, so the dB scale never collapses or
        // inverts.
        var s = Bounds.Size; var ceiling = V("ceiling", 0); var floor = Math.Min(ceiling - 6, V("floor", -96));
        FrequencyGrid(ctx, s, ceiling, floor, 12);
        var bars = V("style", 0) >= .5; var points = new List<Point>(); var peakPoints = new List<Point>();
        for (var b = 0; b < 128; b++)
        {
            var x = XOf(Centre(b), s.Width); var y = YOfDb(Level(b), s.Height, ceiling, floor);
            if (bars)
            {
                var barWidth = s.Width / 128.0;
                ctx.DrawRectangle(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), null, new(b * barWidth + .25, y, Math.Max(.6, barWidth - .5), Math.Max(0, s.Height - y)));
            }
            points.Add(new(x, y)); peakPoints.Add(new(x, YOfDb(_peaks[b], s.Height, ceiling, floor)));
        }
        if (!bars)
        {
            // In line mode a translucent closed shape fills beneath the curve before the outline
            // is drawn.
            ctx.DrawGeometry(Alpha("Nd.Brush.Range", .18), null, Polyline(points, true, s.Height));
            ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.3), Polyline(points, false));
        }
        ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayAccent", .7)), Polyline(peakPoints, false));
        foreach (var hz in new[] { 100, 1000, 10000 }) Text(ctx, hz >= 1000 ? $"{hz / 1000}k" : $"{hz}", new(XOf(hz, s.Width) + 2, s.Height - 11), "Nd.Brush.DisplayScale", 9);
        Text(ctx, Fmt.Num(ceiling, "0") + " dB", new(s.Width - 2, 2), "Nd.Brush.DisplayScale", 9, true);
    }
}

public sealed class TunerDisplay : LiveDisplay
{
    static readonly string[] Notes = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
    /// <summary>
    /// Holds the smoothed cents reading and the accumulated strobe phase across ticks.
    /// </summary>
    double _cents, _strobe;
    public TunerDisplay(DeviceBoxViewModel box) : base(box, ["reference", "view"]) { FollowsFrames = true; }
    /// <summary>
    /// Reads the detected pitch from the first live output; 0 stands for no pitch.
    /// </summary>
    double Frequency => Box.LiveOutputs.Count > 0 && double.IsFinite(Box.LiveOutputs[0]) ? Box.LiveOutputs[0] : 0;
    public static (string Name, int Octave, double Cents) Analyse(double hz, double reference)
    {
        // Converts to a fractional MIDI note: 450 Hz against 440 gives 69.389, which rounds to 69
        // = A4 at +38.9 cents.
        var midi = 69 + 12 * Math.Log2(hz / reference); var rounded = (int)Math.Round(midi);
        // The double modulo keeps the note index in 0..11 even when the rounded note is negative.
        return (Notes[((rounded % 12) + 12) % 12], rounded / 12 - 1, (midi - rounded) * 100);
    }
    protected override void Tick()
    {
        // When no pitch is found, both the reading and the strobe hold their last state.
        if (Frequency <= 0) return;
        var target = Analyse(Frequency, V("reference", 440)).Cents;
        // The reading moves 35% of the way to the new target on each tick, and the strobe moves in
        // proportion to the error, so it stops when the pitch is in tune.
        _cents += (target - _cents) * .35; _strobe += _cents * .02;
    }
    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size; var has = Frequency > 0;
        var (name, octave, _) = has ? Analyse(Frequency, V("reference", 440)) : ("—", 0, 0d);
        // Within ±3 cents counts as in tune and switches the note to the Range brush.
        var inTune = has && Math.Abs(_cents) < 3;
        var accent = !has ? "Nd.Brush.DisplayScale" : inTune ? "Nd.Brush.Range" : "Nd.Brush.DisplayAccent";
        Text(ctx, has ? $"{name}{octave}" : "—", new(s.Width / 2, 4), accent, 26, false, true);
        if (V("view", 0) >= .5)
        {
            var rect = new Rect(6, s.Height * .52, s.Width - 12, s.Height * .22); ctx.DrawRectangle(Brush("Nd.Brush.ControlBg"), null, rect);
            // Wraps the phase into 0..1 (negative phases too) and scales it to the 18-pixel stripe
            // period.
            var width = 18.0; var offset = (_strobe % 1 + 1) % 1 * width;
            // Stripes start one period left of the rectangle so its left edge stays covered as
            // they move.
            using (ctx.PushClip(rect)) for (var x = rect.X - width + offset; x < rect.Right; x += width) ctx.DrawRectangle(Alpha(accent, has ? .8 : .3), null, new(x, rect.Y, width / 2, rect.Height));
        }
        else
        {
            var centre = new Point(s.Width / 2, s.Height * .98);
            // The scale factors cancel, so each cent becomes one degree: ±50 cents swings the
            // needle ±50° from vertical.
            Point At(double cents, double radius) { var a = cents / 50 * 50 * Math.PI / 180; return new(centre.X + Math.Sin(a) * radius, centre.Y - Math.Cos(a) * radius); }
            var r = Math.Min(s.Width * .45, s.Height * .55);
            // Ticks every 10 cents, with longer ticks at −50, 0 and +50 and a thicker one at
            // centre.
            for (var cents = -50; cents <= 50; cents += 10) ctx.DrawLine(new Pen(Brush(cents == 0 ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), cents == 0 ? 2 : 1), At(cents, r), At(cents, r - (cents % 50 == 0 || cents == 0 ? 9 : 5)));
            ctx.DrawLine(new Pen(Brush(accent), 2), centre, At(has ? Math.Clamp(_cents, -50, 50) : 0, r - 2));
            ctx.DrawEllipse(Brush("Nd.Brush.DisplayTitle"), null, centre, 3.5, 3.5);
        }
        Text(ctx, has ? Fmt.Signed(_cents, "0") + " ct" : "No pitch", new(4, s.Height - 13), accent, 9);
        Text(ctx, has ? Fmt.Num(Frequency, "0.00") + " Hz" : "A = " + Fmt.Num(V("reference", 440), "0") + " Hz", new(s.Width - 4, s.Height - 13), "Nd.Brush.DisplayScale", 9, true);
    }
}
