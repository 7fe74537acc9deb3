using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The Spectrograph: what the delay did to the signal, as a picture of its spectrum — 128
/// bands up the side, history scrolling across, freeze flashes marked, and the delay
/// profile in a gutter on the right.
/// </summary>
/// <remarks>
/// The history is a bitmap, a column a frame, redrawn from the oldest column so the scroll
/// is a constant sweep whatever the width. Its axis is the same logarithmic hertz axis
/// (20 Hz–20 kHz) the other frequency displays wear.
/// </remarks>
public sealed class SpectrogramDisplay : LiveDisplay
{
    private const int Columns = 220; // frames of history
    private const int Floor = -96;   // dBFS, the scale's two ends
    private const int Ceiling = -6;

    // The width of the right-hand gutter the delay profile is drawn in: a tap's length
    // against where on the frequency axis it falls.
    private const int Profile = 34;

    // Note divisions for a synced delay, in beats.
    private static readonly double[] SyncLengths =
        [32, 16, 8, 4, 2, 1, 0.5, 0.25, 0.125, 4.0 / 3, 2.0 / 3, 1.0 / 3, 1.0 / 6, 1.5, 0.75];

    private WriteableBitmap? _bitmap;
    /// <summary>
    /// -200 dB lies below the -96 dB floor, so unfilled history draws as the darkest palette entry.
    /// </summary>
    private readonly float[] _history = [.. Enumerable.Repeat(-200f, Columns * SpectralBands.Count)];
    private readonly bool[] _marks = new bool[Columns];
    private readonly int[] _pixels = new int[Columns * SpectralBands.Count];
    private readonly int[] _palette = new int[256];
    private int _head;
    private bool _flashSeen;
    private Color _paletteKey;

    public SpectrogramDisplay(DeviceBoxViewModel box) : base(box,
        "freeze", "freeze_mode", "time", "time_sync", "division", "tilt", "spray",
        "delay_on", "feedback", "stereo") =>
        FollowsFrames = true;

    private double Output(int index) =>
        index < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[index])
            ? Box.LiveOutputs[index]
            : double.NaN;

    protected override void Tick()
    {
        for (int b = 0; b < SpectralBands.Count; b++)
        {
            double v = Output(b);
            // Outputs 0–127 are the band levels; a missing band is stored as -200 dB and reads as
            // silence.
            _history[_head * SpectralBands.Count + b] = (float)(double.IsFinite(v) ? v : -200);
        }

        // Output 129 marks a freeze flash; only its rising edge across 0.85 is marked, so a flash
        // lasting several frames gives one tick.
        bool mark = Output(129) > 0.85;
        _marks[_head] = mark && !_flashSeen;
        _flashSeen = mark;
        _head = (_head + 1) % Columns;
    }

    private void BuildPalette()
    {
        static double Mix(byte a, byte b, double t) => a + (b - a) * t;

        Color from = ColorOf("Nd.Brush.Display"), mid = ColorOf("Nd.Brush.Range"), hot = ColorOf("Nd.Brush.DisplayAccent2");
        // The palette is rebuilt only when the background colour changes or it has not been built;
        // the last entry being zero means not built yet.
        if (_paletteKey == from && _palette[^1] != 0)
            return;
        _paletteKey = from;
        for (int i = 0; i < 256; i++)
        {
            // The lower 55% of the scale runs from the background to the range colour with a
            // gamma, so noise stays dark; the rest runs on up to the hot colour.
            double x = i / 255.0;
            Color a, b;
            double t;
            if (x < 0.55) { (a, b, t) = (from, mid, Math.Pow(x / 0.55, 1.4)); }
            else { (a, b, t) = (mid, hot, (x - 0.55) / 0.45); }
            byte r = (byte)Mix(a.R, b.R, t), g = (byte)Mix(a.G, b.G, t), bl = (byte)Mix(a.B, b.B, t);
            // Packed as opaque ARGB in an int, which on little-endian memory matches the Bgra8888
            // byte order of the bitmap.
            _palette[i] = unchecked((int)0xFF000000) | (r << 16) | (g << 8) | bl;
        }
    }

    // One tap's length: milliseconds, or a note division when synced, capped at 2.5 s and
    // bent by the 2^2t tilt, plus half the spray.
    private double DelaySeconds(double hz)
    {
        if (V("delay_on", 1) < 0.5)
            return 0;
        double length = V("time", 250) / 1000.0;
        if (V("time_sync", 0) >= 0.5)
            length = SyncLengths[Math.Clamp((int)Math.Round(V("division", 6)), 0, SyncLengths.Length - 1)] * 0.5;

        // This maps 20 Hz to -1 and 20 kHz to +1 around 632 Hz, their geometric middle; a tilt of
        // 1 then doubles the top taps' length twice and quarters the bottom ones'.
        double signed = Math.Clamp(Math.Log2(hz / 632.4555) / 4.982892, -1, 1);
        return Math.Min(length, 2.5) * Math.Pow(2, 2 * V("tilt", 0) * signed) + V("spray", 0) / 1000.0 * 0.5;
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var plot = new Rect(0, 0, Math.Max(1, size.Width - Profile), size.Height);
        BuildPalette();

        // The history, one source pixel a frame (220 columns wide, the 128 bands tall),
        // scrolled by redrawing it from the oldest column.
        const int w = Columns, h = SpectralBands.Count;
        // The bitmap is fixed at 220 by 128 whatever the control's size, and DrawImage scales it
        // into the plot.
        _bitmap ??= new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);

        for (int i = 0; i < w; i++)
        {
            int col = (_head + i) % Columns; // oldest first
            for (int b = 0; b < h; b++)
            {
                // -96 dBFS reads as nothing at all, -6 dBFS as the hottest colour; the
                // bitmap's top row is the highest band.
                float v = (_history[col * SpectralBands.Count + b] - Floor) / (Ceiling - Floor);
                // With the -96 to -6 dB range, -51 dB maps to 127.5 and takes entry 127;
                // out-of-range values clamp to the ends.
                _pixels[(h - 1 - b) * w + i] = _palette[(int)Math.Clamp(v * 255, 0, 255)];
            }
        }

        // Copied row by row because RowBytes may be wider than 220 pixels times four bytes.
        using (var frame = _bitmap.Lock())
        {
            for (int y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(
                    _pixels, y * w, frame.Address + y * frame.RowBytes, w);
        }
        ctx.DrawImage(_bitmap, new Rect(0, 0, Columns, SpectralBands.Count), plot);

        // The same grid every logarithmic display wears, in the divider colour; the hertz
        // labels sit on the left.
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
        foreach (int hz in new[] { 100, 1_000, 10_000 })
        {
            double y = Math.Round(SpectralBands.YOf(hz, size.Height)) + 0.5;
            ctx.DrawLine(grid, new Point(0, y), new Point(size.Width, y));
            Text(ctx, hz >= 1_000 ? $"{hz / 1_000}k" : $"{hz}", new Point(2, y - 11), "Nd.Brush.DisplayScale");
        }

        // The freeze flashes: a tick at the top where each arrived, with a faint line down
        // the column.
        var flash = new Pen(Alpha("Nd.Brush.DisplayTitle", 0.75));
        for (int i = 0; i < Columns; i++)
        {
            if (!_marks[(_head + i) % Columns])
                continue;
            double x = Math.Round(plot.Width * (i + 0.5) / Columns) + 0.5;
            ctx.DrawLine(flash, new Point(x, 0), new Point(x, 5));
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayTitle", 0.18)),
                new Point(x, 5), new Point(x, size.Height));
        }

        // The delay profile, in its own gutter: how long each tap is, where on the frequency
        // scale it falls, relative to the longest.
        var gutter = new Rect(plot.Right, 0, Profile, size.Height);
        ctx.DrawRectangle(Brush("Nd.Brush.Display"), null, gutter);
        ctx.DrawLine(new Pen(Brush("Nd.Brush.DisplayLine")),
            new Point(gutter.X + 0.5, 0), new Point(gutter.X + 0.5, size.Height));
        var curve = new List<Point>();
        // Taps are sampled at 33 points from 20 Hz to 20 kHz; the longest scales the curve to the
        // 28-pixel width.
        double longest = Enumerable.Range(0, 33)
            .Select(i => DelaySeconds(20 * Math.Pow(1_000, i / 32.0)))
            .DefaultIfEmpty(0).Max();
        for (int i = 0; i <= 32; i++)
        {
            double hz = 20 * Math.Pow(1_000, i / 32.0);
            // The 0.05 s floor keeps very short delays from being stretched across the whole
            // gutter.
            double fraction = longest > 0 ? DelaySeconds(hz) / Math.Max(longest, 0.05) : 0;
            curve.Add(new Point(gutter.X + 3 + 28 * fraction, SpectralBands.YOf(hz, size.Height)));
        }
        ctx.DrawGeometry(null, new Pen(Brush(Enabled && V("delay_on", 1) >= 0.5 ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale"), 1.4), Polyline(curve, false, 0));

        // The state, in the same header spot every display speaks from.
        double frozen = Output(128);
        // The mode is rounded and clamped so any stored value picks one of the four names.
        string how = new[] { "Manual", "Onset", "Sync", "MIDI" }[Math.Clamp((int)Math.Round(V("freeze_mode", 0)), 0, 3)];
        if (frozen > 0.01)
            Text(ctx, "Frozen · " + how, new Point(plot.Right - 4, 2), "Nd.Brush.DisplayAccent", alignRight: true);
        else if (V("freeze", 0) >= 0.5)
            Text(ctx, "Freeze · " + how, new Point(plot.Right - 4, 2), "Nd.Brush.DisplayTitle", alignRight: true);
        Text(ctx, "Delay", new Point(gutter.X + 17, size.Height - 12), "Nd.Brush.DisplayScale", alignRight: false, horizontalCenter: true);
    }
}
