/*
 * Builds the outline of an audio fade as a stream geometry, either a closed shaded shape or an
 * open curve line. At maps t in 0..1 to x between from and to, and lifts y from bottom toward top
 * by the fade gain. A fade-out reads the gain at 1 - t, which mirrors the fade-in.
 */
using Avalonia;
using Avalonia.Media;
using AlsaFen.Engine;

namespace AlsaFen.App.Controls;

internal static class AudioFadeGeometry
{
    public static StreamGeometry Create(
        double from,
        double to,
        double top,
        double bottom,
        bool input,
        AudioFadeShape shape,
        double curve,
        bool shade = true)
    {
        Point At(double t) => new(from + ((to - from) * t), bottom - ((bottom - top) * Core.Model.AudioFade.Gain(input ? t : 1 - t, shape, curve)));

        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // When shaded, the figure starts at the top-left corner and runs back along the top
            // edge to close, so the fill lies between the curve and top.
            c.BeginFigure(shade ? new Point(from, top) : At(0), shade);
            if (shade)
                c.LineTo(At(0), true);

            // An S-curve with curve 0 is drawn as one segment; every other case is sampled in 64
            // segments.
            var n = shape == AudioFadeShape.SCurve && curve == 0 ? 1 : 64;
            for (var i = 1; i <= n; i++)
                c.LineTo(At(i / (double)n), true);

            if (shade)
                c.LineTo(new Point(to, top), true);

            c.EndFigure(shade);
        }

        return g;
    }
}
