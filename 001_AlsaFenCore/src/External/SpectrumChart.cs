using System.Text.Json.Nodes;
using AlsaFen.Engine;

namespace AlsaFen.Core.External;

/// <summary>
/// Renders a visualize result into a PNG: the master spectrum as one filled bar per band, each track's
/// spectrum as a line on top of it, and a row of loudness bars below.
/// </summary>
/// <remarks>
/// Hand-drawn on an RGB buffer: filled rectangles and two-pixel lines are all the chart needs.
/// </remarks>
public static class SpectrumChart
{
    public const int Width = 640;
    public const int Height = 300;

    private const int SpectrumTop = 8;
    private const int SpectrumBottom = 196;
    private const int BarsTop = 212;
    private const int BarsBottom = 292;
    private const int Left = 8;
    private const int Right = 632;

    // Value ranges of the spectrum area and of the loudness bars.
    private const double FloorDb = -96;
    private const double CeilingDb = 0;
    private const double BarFloorLufs = -48;
    private const double BarCeilingLufs = 0;

    /// <summary>
    /// One hue per track, in track order.
    /// </summary>
    private static readonly (byte R, byte G, byte B)[] TrackColors =
    {
        (230, 120, 60),
        (90, 190, 110),
        (200, 90, 200),
        (230, 200, 70),
        (80, 200, 220),
        (240, 90, 110),
    };

    /// <summary>
    /// Renders a visualize result (the JSON the `visualize` tool returns) into a PNG. Null when the result
    /// carries no master spectrum to chart.
    /// </summary>
    public static byte[]? FromResult(JsonNode? result)
    {
        // Accept either the result itself or an envelope that carries it under "result" next to a "status".
        if (result?["result"] is JsonObject inner && result["status"] is not null)
        {
            result = inner;
        }

        if (result?["master"]?["bandsDb"] is JsonArray master && master.Count > 0)
        {
            // Each track may carry its levels as "spectrumDb" or "bandsDb"; the first that is an
            // array wins. Beyond six tracks the rest are dropped, so TrackColors[t] is always in
            // range.
            var tracks = (result["tracks"] as JsonArray ?? [])
                .Select(t => t?["spectrumDb"] as JsonArray ?? t?["bandsDb"] as JsonArray)
                // Only tracks whose band count matches the master's: the chart shares one x scale.
                .Where(b => b is not null && b.Count == master.Count)
                .Take(TrackColors.Length)
                .Select(Values)
                .ToList();
            // A bar whose "lufs" is missing or not a number keeps its slot as NaN, so later bars
            // stay in place and the gap is simply left empty.
            var bars = (result["bars"] as JsonArray ?? [])
                .Select(b => b?["lufs"] is JsonValue value && value.TryGetValue(out double lufs) ? lufs : double.NaN)
                .ToArray();
            return Render(Values(master), tracks, bars);
        }

        return null;
    }

    private static double[] Values(JsonArray array) =>
        array.Select(n => n is JsonValue value && value.TryGetValue(out double db) ? db : FloorDb).ToArray();

    /// <summary>Master band levels in dB, per-track band levels and per-bar LUFS → PNG.</summary>
    public static byte[] Render(IReadOnlyList<double> master, IReadOnlyList<double[]> tracks, IReadOnlyList<double> bars)
    {
        // Maps a level to a row: floor lands on bottom, ceiling on top. NaN or infinite counts as
        // the floor. With -96..0 over rows 8..196, -48 dB gives 196 - 94 = 102.
        double Y(double db, double floor, double ceiling, int top, int bottom)
        {
            double v = double.IsFinite(db) ? db : floor;
            return bottom - Math.Round((Math.Clamp(v, floor, ceiling) - floor) / (ceiling - floor) * (bottom - top));
        }

        var pixels = new byte[Width * Height * 3];
        Fill(0, 0, Width, Height, (24, 26, 32), pixels);
        Fill(Left, SpectrumTop, Right, SpectrumBottom, (32, 35, 44), pixels);
        // Grid lines every 12 dB, from 0 dB down to the floor.
        for (double db = 0; db >= FloorDb; db -= 12)
        {
            // Each grid line is one pixel tall; the same row is computed for its top and bottom
            // edge.
            Fill(Left, (int)Y(db, FloorDb, CeilingDb, SpectrumTop, SpectrumBottom), Right,
                (int)Y(db, FloorDb, CeilingDb, SpectrumTop, SpectrumBottom) + 1, (52, 56, 68), pixels);
        }

        int bandCount = master.Count;
        // Bands share the chart width evenly; with 31 bands each is about 20.1 pixels wide.
        double step = (Right - Left) / (double)bandCount;
        // Vertical guides at bands 7, 17 and 27 (100 Hz, 1 kHz and 10 kHz of the third-octave centers).
        foreach (int band in new[] { 7, 17, 27 })
        {
            if (band < bandCount)
            {
                Fill(BandCenter(band, step), SpectrumTop, BandCenter(band, step) + 1, SpectrumBottom, (60, 64, 78), pixels);
            }
        }

        // Master: a filled bar per band
        for (int band = 0; band < bandCount; band++)
        {
            // One pixel of inset on each side leaves a dark gap between neighbouring bars.
            int x0 = Left + (int)Math.Round(step * band) + 1;
            int x1 = Left + (int)Math.Round(step * (band + 1)) - 1;
            Fill(x0, (int)Y(master[band], FloorDb, CeilingDb, SpectrumTop, SpectrumBottom), x1, SpectrumBottom, (96, 140, 220), pixels);
        }

        // Tracks on top, one hue each, in track order
        for (int t = 0; t < tracks.Count; t++)
        {
            // Starts at band 1 because each segment joins the previous band's center to this
            // one's.
            for (int band = 1; band < bandCount; band++)
            {
                Line(BandCenter(band - 1, step), (int)Y(tracks[t][band - 1], FloorDb, CeilingDb, SpectrumTop, SpectrumBottom),
                    BandCenter(band, step), (int)Y(tracks[t][band], FloorDb, CeilingDb, SpectrumTop, SpectrumBottom), TrackColors[t], pixels);
            }
        }

        // Loudness row: one LUFS value per entry. A non-finite value gets no bar
        if (bars.Count > 0)
        {
            Fill(Left, BarsTop, Right, BarsBottom, (32, 35, 44), pixels);
            double barStep = (Right - Left) / (double)bars.Count;
            for (int i = 0; i < bars.Count; i++)
            {
                if (!double.IsFinite(bars[i]))
                {
                    continue;
                }

                int x0 = Left + (int)Math.Round(barStep * i);
                // Wide slots keep a one-pixel gap; below 3 pixels per bar the gap is dropped, and
                // every bar is still at least one pixel wide.
                int x1 = Math.Max(x0 + 1, Left + (int)Math.Round(barStep * (i + 1)) - (barStep > 3 ? 1 : 0));
                Fill(x0, (int)Y(bars[i], BarFloorLufs, BarCeilingLufs, BarsTop, BarsBottom), x1, BarsBottom, (120, 200, 150), pixels);
            }
        }

        return Png(pixels);
    }

    private static byte[] Png(byte[] rgb) =>
        PngWriter.Encode(Width, Height, rgb, 3);

    private static void Dot(int x, int y, (byte R, byte G, byte B) c, byte[] pixels)
    {
        // Out-of-frame points are skipped, so Fill and Line may be given coordinates past the
        // edges.
        if (x < 0 || y < 0 || x >= Width || y >= Height)
        {
            return;
        }

        int i = (y * Width + x) * 3;
        pixels[i] = c.R;
        pixels[i + 1] = c.G;
        pixels[i + 2] = c.B;
    }

    private static void Fill(int x0, int y0, int x1, int y1, (byte R, byte G, byte B) c, byte[] pixels)
    {
        for (int y = Math.Max(0, y0); y < Math.Min(Height, y1); y++)
        {
            for (int x = Math.Max(0, x0); x < Math.Min(Width, x1); x++)
            {
                Dot(x, y, c, pixels);
            }
        }
    }

    // Bresenham, thickened to two pixels: a one-pixel trace vanishes against a dense band bar
    private static void Line(int x0, int y0, int x1, int y1, (byte R, byte G, byte B) c, byte[] pixels)
    {
        int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0), sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx + dy;
        while (true)
        {
            Dot(x0, y0, c, pixels);
            // The second dot one row below gives the trace its two-pixel thickness.
            Dot(x0, y0 + 1, c, pixels);
            if (x0 == x1 && y0 == y1)
            {
                break;
            }

            int e2 = 2 * err;
            if (e2 >= dy)
            {
                err += dy;
                x0 += sx;
            }

            if (e2 <= dx)
            {
                err += dx;
                y0 += sy;
            }
        }
    }

    private static int BandCenter(int band, double step) => Left + (int)Math.Round(step * (band + 0.5));
}
