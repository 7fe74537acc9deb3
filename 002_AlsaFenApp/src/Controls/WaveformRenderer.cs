using System.Buffers;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>Static renderer: draws a cached <see cref="Waveform"/>.
/// Peak and RMS geometries are cached on the waveform's column
/// entries, so geometry re-opens are rare.</summary>
public static class WaveformRenderer
{
    /// <summary>At or above this screen resolution (source frames
    /// per pixel), the column form is symmetric: the peak becomes
    /// the mirrored maximum magnitude.</summary>
    private const double SymmetricFramesPerPixel = 16;

    /// <summary>Draw the waveform for the horizontal screen columns
    /// of `area`. `reverse` mirrors the read direction (clip
    /// Reverse flag): screen columns step through the source
    /// backwards.</summary>
    public static void Draw(
        DrawingContext context,
        Waveform waveform,
        Rect area,
        double startSeconds,
        double secondsPerPixel,
        bool reverse,
        float gain,
        Color color
    )
    {
        var paint = PaintFor(color);
        Draw(
            context,
            waveform,
            area,
            startSeconds,
            secondsPerPixel,
            reverse,
            gain,
            in paint
        );
    }

    /// <summary>The renderer's paint for a color, taken from the
    /// shared clip palette.</summary>
    private static WaveformPaint PaintFor(Color color)
    {
        var palette = ClipPalette.For(color);
        return new WaveformPaint(
            palette.Peak,
            palette.Core,
            palette.CenterLine,
            null,
            null
        );
    }

    public static void Draw(
        DrawingContext context,
        Waveform waveform,
        Rect area,
        double startSeconds,
        double secondsPerPixel,
        bool reverse,
        float gain,
        IBrush peakBrush,
        IBrush rmsBrush,
        IPen? peakPen = null,
        IPen? rmsPen = null
    )
    {
        var paint = new WaveformPaint(peakBrush, rmsBrush, null, peakPen, rmsPen);
        Draw(context, waveform, area, startSeconds, secondsPerPixel, reverse, gain, in paint);
    }

    private static void Draw(
        DrawingContext context,
        Waveform waveform,
        Rect area,
        double startSeconds,
        double secondsPerPixel,
        bool reverse,
        float gain,
        in WaveformPaint paint
    )
    {
        var width = (int)Math.Ceiling(area.Width);
        // Below 2 px height the half-height would go negative, so nothing is drawn.
        if (width <= 0 || area.Height < 2)
        {
            return;
        }

        // Stereo is split into two rows only when each row gets at least 18 px. Otherwise one row
        // is drawn with channel -1.
        var channel = waveform.Channels == 2 && area.Height >= 36;
        var rows = channel ? 2 : 1;
        var rowHeight = area.Height / rows;
        var framesPerPixel = waveform.FramesPerPixel(secondsPerPixel);
        for (var row = 0; row < rows; row++)
        {
            var rect = new Rect(area.X, area.Y + row * rowHeight, area.Width, rowHeight);
            var channelIndex = channel ? row : -1;

            // Row center, on the pixel grid.
            var mid = Math.Floor(rect.Y + rect.Height / 2) + 0.5;
            // Below 1 source frame per pixel the sample curve is
            // drawn instead of the column geometry.
            if (framesPerPixel < 1)
            {
                DrawCurve(
                    context,
                    waveform,
                    rect,
                    mid,
                    channelIndex < 0 ? 0 : channelIndex,
                    startSeconds,
                    secondsPerPixel,
                    reverse,
                    gain,
                    in paint
                );
                continue;
            }

            var entry = waveform.ColumnsFor(
                channelIndex,
                startSeconds,
                secondsPerPixel,
                reverse,
                width
            );

            // Both geometries are scaled to the row's half-height.
            var half = rect.Height / 2 - 1;
            // The cache is keyed by half-height and gain. Changing either rebuilds both
            // geometries. NoteGeometry then lets the waveform cache account for the new entry.
            if (!entry.TryGetGeometry(half, gain, out var envelope, out var level))
            {
                (envelope, level) = BuildForm(entry, half, gain, symmetric: framesPerPixel >= SymmetricFramesPerPixel);
                entry.SetGeometry(half, gain, envelope, level);
                waveform.Cache.NoteGeometry(entry);
            }

            if (paint.CenterLine is { } centerFill)
            {
                context.FillRectangle(
                    centerFill,
                    new Rect(rect.X, mid - 0.5, rect.Width, 1),
                    0
                );
            }

            // Geometry x is the column index and y is relative to zero. The translation places it
            // at the row's left edge and midpoint.
            using (context.PushTransform(Matrix.CreateTranslation(rect.X, mid)))
            {
                context.DrawGeometry(paint.Peak, paint.PeakPen, envelope);
                context.DrawGeometry(paint.Rms, paint.RmsPen, level);
            }
        }
    }

    /// <summary>The peak-envelope and RMS-overlay geometries of one
    /// resolution, built from the per-column min/max/RMS
    /// arrays.</summary>
    private static (StreamGeometry Envelope, StreamGeometry Level) BuildForm(
        WaveformColumns entry,
        double half,
        float gain,
        bool symmetric
    )
    {
        var count = entry.Count;
        var pool = ArrayPool<float>.Shared;
        // Rented arrays can be longer than `count`, so every use is sliced to `count`. All four
        // are returned in the finally block, even on the early symmetric return.
        var upperScratch = pool.Rent(count);
        var lowerScratch = pool.Rent(count);
        var rms = pool.Rent(count);
        var scratch = pool.Rent(count);
        try
        {
            var upper = upperScratch.AsSpan(0, count);
            var lower = lowerScratch.AsSpan(0, count);
            var rmsSpan = rms.AsSpan(0, count);
            var work = scratch.AsSpan(0, count);
            var minValues = entry.Min;
            var maxValues = entry.Max;
            var rmsValues = entry.Rms;

            // RMS is smoothed in both forms.
            rmsValues.CopyTo(rmsSpan);
            Smooth(rmsSpan);
            if (symmetric)
            {
                // Maximum magnitude per column (in `upper`).
                for (var index = 0; index < count; index++)
                {
                    // The column form takes the larger of |min| and |max|. Example: min -0.7 and
                    // max 0.4 give 0.7, drawn above and, mirrored, below.
                    upper[index] = Math.Max(Math.Abs(minValues[index]), Math.Abs(maxValues[index]));
                }

                // Dilated by one column (using `lower` as
                // scratch), then smoothed twice; RMS is kept
                // within the magnitude.
                Dilate(upper, lower);
                Smooth(upper);
                Smooth(upper);
                for (var index = 0; index < count; index++)
                {
                    // After dilating and smoothing, RMS could still exceed the magnitude. Clamping
                    // keeps the RMS overlay inside the peak shape.
                    rmsSpan[index] = Math.Min(rmsSpan[index], upper[index]);
                }

                return (
                    Envelope(half, gain, upper, upper, mirrorLower: true),
                    Envelope(half, gain, rmsSpan, rmsSpan, mirrorLower: true)
                );
            }
            maxValues.CopyTo(upper);
            minValues.CopyTo(lower);
            Smooth(upper);
            Smooth(lower);

            for (var index = 0; index < count; index++)
            {
                // The envelope always spans the baseline; the
                // RMS band stays within the envelope.
                upper[index] = Math.Max(upper[index], 0);
                lower[index] = Math.Min(lower[index], 0);
                // The lower RMS edge is the negated RMS, cut off at the lower envelope. It goes
                // into `work` because `rmsSpan` still holds the upper edge for the next line.
                work[index] = Math.Max(-rmsSpan[index], lower[index]);
                rmsSpan[index] = Math.Min(rmsSpan[index], upper[index]);
            }

            return (
                Envelope(half, gain, upper, lower, mirrorLower: false),
                Envelope(half, gain, rmsSpan, work, mirrorLower: false)
            );
        }
        finally
        {
            pool.Return(upperScratch);
            pool.Return(lowerScratch);
            pool.Return(rms);
            pool.Return(scratch);
        }
    }

    /// <summary>
    /// Draw one clip. Tempo-automated and repitched clips are drawn
    /// in fixed screen chunks through their mapped source positions;
    /// otherwise the clip is drawn per warp segment (the whole clip
    /// for unwarped audio), so each segment has a uniform scale.
    /// </summary>
    public static void DrawClip(
        DrawingContext context,
        Waveform waveform,
        AudioClipModel clip,
        double clipLeft,
        double pixelsPerBeat,
        Rect visible,
        double tempo,
        Color color,
        float gain,
        TempoMapModel? map = null
    )
    {
        var paint = PaintFor(color);
        DrawClip(
            context,
            waveform,
            clip,
            clipLeft,
            pixelsPerBeat,
            visible,
            tempo,
            gain,
            map,
            in paint
        );
    }

    /// <summary>Overload with explicit brushes and optional pens.</summary>
    public static void DrawClip(
        DrawingContext context,
        Waveform waveform,
        AudioClipModel clip,
        double clipLeft,
        double pixelsPerBeat,
        Rect visible,
        double tempo,
        IBrush peakBrush,
        IBrush rmsBrush,
        float gain,
        TempoMapModel? map = null,
        IPen? peakPen = null,
        IPen? rmsPen = null
    )
    {
        var paint = new WaveformPaint(peakBrush, rmsBrush, null, peakPen, rmsPen);
        DrawClip(
            context,
            waveform,
            clip,
            clipLeft,
            pixelsPerBeat,
            visible,
            tempo,
            gain,
            map,
            in paint
        );
    }

    private static void DrawClip(
        DrawingContext context,
        Waveform waveform,
        AudioClipModel clip,
        double clipLeft,
        double pixelsPerBeat,
        Rect visible,
        double tempo,
        float gain,
        TempoMapModel? map,
        in WaveformPaint paint
    )
    {
        if (visible.Width <= 0)
        {
            return;
        }

        // Automation only affects non-warped clips. Walk the source
        // as contiguous screen chunks.
        if (map?.Enabled == true && !clip.IsWarped)
        {
            // Source time is not affine in a tempo automated
            // project, so paint fixed screen chunks through their mapped
            // endpoints rather than one affine waveform source range.
            const double chunk = 4;
            // Each 4 px chunk gets its own affine range from the mapped endpoints. Example: a
            // chunk at 100–104 px maps beats at those two edges only.
            for (var a = Math.Max(visible.X, clipLeft); a < visible.Right; a += chunk)
            {
                var b = Math.Min(visible.Right, a + chunk);
                var beatA = (a - clipLeft) / pixelsPerBeat;
                var beatB = (b - clipLeft) / pixelsPerBeat;
                // Chunks whose elapsed source time is at or past the source span are skipped, so
                // nothing is drawn beyond the end of the audio.
                if (map.SourceElapsedSeconds(clip, beatA, tempo) >= map.SourceSpanSeconds(clip, tempo))
                {
                    continue;
                }
                var startA = map.PlaybackSourceSeconds(clip, beatA, tempo);
                var startB = map.PlaybackSourceSeconds(clip, beatB, tempo);
                var segment = new Rect(a, visible.Y, b - a, visible.Height);
                // The clip is scoped to each loop iteration, so it is popped before the next
                // chunk.
                using var chunkClip = context.PushClip(segment);
                Draw(
                    context,
                    waveform,
                    segment,
                    startA,
                    Math.Abs(startB - startA) / segment.Width,
                    clip.Reverse,
                    gain,
                    paint
                );
            }
            return;
        }

        // A negative RepitchSourceSpanSeconds without pitch automation falls through to segment
        // drawing.
        if (clip.Repitch && (clip.HasPitchAutomation || clip.RepitchSourceSpanSeconds >= 0))
        {
            var sourceSeconds = clip.SourceSpanSeconds(tempo);
            // With pitch automation, the clip beat at which the source runs out comes from the
            // pitch envelope over the source distance in beats. Otherwise it is the source seconds
            // divided by the clip's seconds per beat.
            var sourceBeat = clip.HasPitchAutomation
                ? RepitchMath.For(clip.PitchEnvelope).BeatAtDistance(sourceSeconds * tempo / 60.0)
                : sourceSeconds / clip.SecondsPerBeat(tempo);
            // Drawing stops at whichever comes first: the clip length, the end of the source, or
            // the visible right edge.
            var sourceEnd = Math.Min(
                visible.Right,
                clipLeft + Math.Min(clip.Length, sourceBeat) * pixelsPerBeat
            );
            const double repitchChunk = 4;
            for (var a = Math.Max(visible.X, clipLeft); a < sourceEnd; a += repitchChunk)
            {
                var b = Math.Min(sourceEnd, a + repitchChunk);
                var startA = clip.PlaybackSourceSeconds(
                    (a - clipLeft) / pixelsPerBeat,
                    tempo
                );
                var startB = clip.PlaybackSourceSeconds(
                    (b - clipLeft) / pixelsPerBeat,
                    tempo
                );
                var segment = new Rect(a, visible.Y, b - a, visible.Height);
                using var chunkClip = context.PushClip(segment);
                Draw(
                    context,
                    waveform,
                    segment,
                    startA,
                    Math.Abs(startB - startA) / segment.Width,
                    clip.Reverse,
                    gain,
                    paint
                );
            }
            return;
        }
        var warped = clip.IsWarped;
        var markers = clip.WarpMarkers;
        var previous = 0d;
        // Unwarped clips run once with index 0, which goes to the else branch and draws the whole
        // clip, from 0 to the clip length.
        for (var index = 0; index <= (warped ? markers.Count : 0); index++)
        {
            double boundary;
            if (warped && index < markers.Count)
            {
                var markerBeat = markers[index].Beat;
                // Markers at or outside the clip's own beats are skipped, and `previous` is left
                // as it was. A duplicate marker beat would give a zero-length segment that
                // DrawSegment drops.
                if (markerBeat <= 0 || markerBeat >= clip.Length)
                {
                    continue;
                }
                boundary = markerBeat;
            }
            else
            {
                boundary = clip.Length;
            }

            DrawSegment(
                context,
                waveform,
                clip,
                clipLeft,
                pixelsPerBeat,
                visible,
                tempo,
                gain,
                paint,
                previous,
                boundary
            );
            previous = boundary;
        }
    }

    /// <summary>One constant-rate clip segment, clipped to the
    /// visible region. Warp segments map linearly from beat to
    /// source; for unwarped clips the rate is the clip's seconds
    /// per beat. Unwarped reverse clips read backwards from the
    /// source end.</summary>
    private static void DrawSegment(
        DrawingContext context,
        Waveform waveform,
        AudioClipModel clip,
        double clipLeft,
        double pixelsPerBeat,
        Rect visible,
        double tempo,
        float gain,
        in WaveformPaint paint,
        double ba,
        double bb
    )
    {
        var left = clipLeft + ba * pixelsPerBeat;
        var right = clipLeft + bb * pixelsPerBeat;
        var clippedLeft = Math.Max(left, visible.X);
        var clippedRight = Math.Min(right, visible.Right);
        // Segments narrower than half a pixel once clipped are skipped. This also covers
        // zero-length warp segments before any division uses them.
        if (clippedRight - clippedLeft < 0.5)
        {
            return;
        }

        // This segment's source seconds per beat (warp maps are
        // piecewise linear between adjacent markers).
        var rate =
            clip.IsWarped
                ? (clip.SourceSeconds(bb, tempo) - clip.SourceSeconds(ba, tempo)) / (bb - ba)
                : clip.SecondsPerBeat(tempo);

        // Source seconds per display pixel.
        var spp = rate / pixelsPerBeat;
        var segmentBeat = ba + (clippedLeft - left) / pixelsPerBeat;
        double startSeconds;
        if (clip.Reverse && !clip.IsWarped)
        {
            // Ascending beat walks the source end backward.
            startSeconds = clip.SourceStart + (clip.Length - segmentBeat) * clip.SecondsPerBeat(tempo);
        }
        else
        {
            // Starting from the segment's own left beat keeps each warp segment linear, even when
            // its left part is off screen.
            startSeconds = clip.SourceSeconds(ba, tempo) + (segmentBeat - ba) * rate;
        }
        var rect = new Rect(clippedLeft, visible.Y, clippedRight - clippedLeft, visible.Height);
        using var chunkClip = context.PushClip(rect);
        Draw(
            context,
            waveform,
            rect,
            startSeconds,
            spp,
            clip.Reverse && !clip.IsWarped,
            gain,
            in paint
        );
    }

    /// <summary>Envelope polygon: the upper edge left to right,
    /// then the lower edge (optionally mirrored) right to
    /// left.</summary>
    private static StreamGeometry Envelope(
        double half,
        float gain,
        ReadOnlySpan<float> upper,
        ReadOnlySpan<float> lower,
        bool mirrorLower
    )
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            var scale = mirrorLower ? -1f : 1f;
            // The polygon starts at the first upper value and closes back along the lower edge. An
            // empty span would fail on `upper[0]`.
            context.BeginFigure(new Point(0, Y(half, gain, upper[0])), true);
            for (var index = 1; index < upper.Length; index++)
            {
                context.LineTo(new Point(index, Y(half, gain, upper[index])), true);
            }

            for (var index = lower.Length - 1; index >= 0; index--)
            {
                context.LineTo(new Point(index, Y(half, gain, scale * lower[index])), true);
            }

            context.EndFigure(true);
        }

        return geometry;
    }

    /// <summary>
    /// Screen offset for a value: the gained value is clamped to
    /// full scale and mapped over the half-height, positive
    /// upwards.
    /// </summary>
    private static double Y(double half, float gain, float v)
    {
        // Gain is applied before clamping, so loud values flatten at ±half instead of leaving the
        // row. The sign is negated because screen y grows downward.
        return -Math.Clamp(v * gain, -1f, 1f) * half;
    }

    /// <summary>Curve pens per brush: the trace pen and the thin
    /// center-line pen.</summary>
    private static readonly ConditionalWeakTable<IBrush, Pen[]> CurvePens = new();

    private static void DrawCurve(
        DrawingContext context,
        Waveform waveform,
        Rect rect,
        double center,
        int channel,
        double startSeconds,
        double secondsPerPixel,
        bool reverse,
        float gain,
        in WaveformPaint paint
    )
    {
        var width = (int)Math.Ceiling(rect.Width);
        var entry = waveform.CurveFor(channel, startSeconds, secondsPerPixel, reverse, width);
        var values = entry.Values;
        var half = rect.Height / 2 - 1;
        if (
            !entry.TryGetGeometry(half, gain, out var path, out var body)
        )
        {
            // The open trace and the filled body down to the
            // baseline.
            path = new StreamGeometry();
            using (var geometry = path.Open())
            {
                geometry.BeginFigure(new Point(0, Y(half, gain, values[0])), false);
                // The trace has one point per screen column, up to `width`. `values` is assumed to
                // hold at least that many.
                for (var index = 1; index < width; index++)
                {
                    geometry.LineTo(new Point(index, Y(half, gain, values[index])), true);
                }

                geometry.EndFigure(false);
            }

            body = new StreamGeometry();
            using (var geometry = body.Open())
            {
                geometry.BeginFigure(new Point(0, 0), true);
                for (var index = 0; index < width; index++)
                {
                    geometry.LineTo(new Point(index, Y(half, gain, values[index])), true);
                }
                // The body returns to the baseline under the last column, so the fill is closed
                // between the trace and zero.
                geometry.LineTo(new Point(width - 1, 0), true);
                geometry.EndFigure(true);
            }

            entry.SetGeometry(half, gain, path, body);
            waveform.Cache.NoteGeometry(entry);
        }

        var row = paint.Rms;
        var pens = CurvePens.GetValue(
            row,
            static brush => [
                new Pen(brush, 1.5, null, PenLineCap.Flat, PenLineJoin.Miter),
                new Pen(brush, 0.5, null, PenLineCap.Flat, PenLineJoin.Miter),
            ]
        );

        // A 1px center line at the row's midpoint.
        if (paint.CenterLine is { } centerFill)
        {
            context.FillRectangle(
                centerFill,
                new Rect(rect.X, center - 0.5, rect.Width, 1),
                0
            );
        }
        else
        {
            // With no palette centre fill, the thin half-pixel pen from the same brush stands in
            // for it.
            context.DrawLine(
                pens[1],
                new Point(rect.X, center),
                new Point(rect.Right, center)
            );
        }

        using (context.PushTransform(Matrix.CreateTranslation(rect.X, center)))
        {
            context.DrawGeometry(paint.Peak, null, body);

            // The trace is stroked above the body.
            context.DrawGeometry(null, pens[0], path);
        }

        // When sample points are well spaced, every visible
        // source sample gets its own dot.
        if (waveform.FramesPerPixel(secondsPerPixel) <= 0.35)
        {
            var rate = waveform.Info.SampleRate;
            // The source span covered by the rect. When reversed, it extends backwards from
            // startSeconds.
            var a = (startSeconds + (reverse ? -rect.Width : 0) * secondsPerPixel) * rate;
            var b = (startSeconds + (reverse ? 0 : rect.Width) * secondsPerPixel) * rate;
            var first = Math.Max(0L, (long)Math.Floor(Math.Min(a, b)));
            // Frames are clamped to the source, so dots never go before frame 0 or after the last
            // frame.
            var last = Math.Min((long)waveform.Info.Frames - 1, (long)Math.Ceiling(Math.Max(a, b)));
            for (var frame = first; frame <= last; frame++)
            {
                // Reversed reading flips the sign of the pixel step, so later frames land further
                // left.
                var x = rect.X + (frame / (double)rate - startSeconds) / (reverse ? -secondsPerPixel : secondsPerPixel);
                // The dot's height comes from the nearest column's curve value, clamped into the
                // values range, so it sits on the trace.
                var index = Math.Clamp((int)Math.Round(x - rect.X), 0, width - 1);
                if (x >= rect.X && x <= rect.Right)
                {
                    context.DrawEllipse(
                        row,
                        null,
                        new Point(x, center + Y(half, gain, values[index])),
                        2,
                        2
                    );
                }
            }
        }
    }

    private static void Dilate(Span<float> values, Span<float> scratch)
    {
        var end = values.Length - 1;
        for (var index = 0; index <= end; index++)
        {
            // The ends clamp to themselves, so the first and last columns compare only against one
            // neighbour.
            scratch[index] = Math.Max(
                values[index],
                Math.Max(values[Math.Max(index - 1, 0)], values[Math.Min(index + 1, end)])
            );
        }

        // Values are copied back only after every maximum is taken. Writing in place would let an
        // updated neighbour spread further than one column.
        scratch[..values.Length].CopyTo(values);
    }

    private static void Smooth(Span<float> values)
    {
        // Fewer than three values have no inner element with both neighbours, so they pass through
        // unchanged.
        if (values.Length < 3)
        {
            return;
        }

        var previous = values[0];
        for (var index = 1; index < values.Length - 1; index++)
        {
            var current = values[index];
            // Weights 1-2-1 over 4 use the unsmoothed left neighbour kept in `previous`, so the
            // pass reads like a copy. Example: 2, 6, 2 gives (2 + 12 + 2) / 4 = 4 for the middle.
            // The first and last values are never changed.
            values[index] = (previous + 2 * current + values[index + 1]) / 4;
            previous = current;
        }
    }
}
