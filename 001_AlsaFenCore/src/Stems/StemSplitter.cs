namespace AlsaFen.Core.Stems;

/// <summary>
/// Overlap-add splitting of a whole clip, stem by stem: a quarter of each chunk overlaps
/// the next one, and the complementary linear fades over that overlap sum to one.
/// </summary>
public static class StemSplitter
{
    /// <summary>Names in model output order: drums / bass / other / vocals.</summary>
    public static readonly IReadOnlyList<string> Names = ["Drums", "Bass", "Other", "Vocals"];

    /// <summary>The rate the model works at.</summary>
    public const int SampleRate = 44_100;

    /// <summary>How many chunks a clip of <paramref name="frames"/> at <paramref name="segment"/> takes.</summary>
    public static int SegmentCount(long frames, int segment)
    {
        var blank = segment / 4;
        var stride = segment - blank;
        // After the first chunk, each one adds stride new frames. Example: segment 400 gives blank
        // 100 and stride 300, and 1000 frames take ceil(900 / 300) = 3 chunks.
        return frames <= segment ? 1 : (int)((frames - blank + stride - 1) / stride);
    }

    /// <summary>Splits a clip; progress runs 0→1, once per chunk.</summary>
    public static void Split(
        IStemModel model,
        long frames,
        Action<long, Span<float>, Span<float>> read,
        Action<int, ReadOnlySpan<float>, ReadOnlySpan<float>> write,
        Action<double>? progress = null,
        CancellationToken cancel = default)
    {
        if (frames <= 0) throw new ArgumentException("The audio is empty.");
        var segment = model.Segment;
        var stemCount = model.StemCount;
        var blank = segment / 4;
        var stride = segment - blank;
        var segments = SegmentCount(frames, segment);

        var mix = new float[2 * segment];
        var stems = new float[stemCount * 2 * segment];
        var held = new float[stemCount * 2 * blank];
        var left = new float[segment];
        var right = new float[segment];

        for (var k = 0; k < segments; k++)
        {
            cancel.ThrowIfCancellationRequested();
            // A chunk can run past the end of the clip. The reader pads it with silence, and
            // length below trims what is written.
            var start = (long)k * stride;
            read(start, mix.AsSpan(0, segment), mix.AsSpan(segment, segment));
            model.Run(mix, stems);

            var last = k == segments - 1;
            // Middle chunks emit only stride frames, because their last blank frames are held back
            // to be crossfaded into the next chunk. The last chunk emits all the rest.
            var length = (int)Math.Min(last ? segment : stride, frames - start);
            for (var s = 0; s < stemCount; s++)
            {
                var kept = stems.AsSpan(s * 2 * segment, segment);
                var keptRight = stems.AsSpan(s * 2 * segment + segment, segment);
                var tail = held.AsSpan(s * 2 * blank, blank);
                var tailRight = held.AsSpan(s * 2 * blank + blank, blank);

                for (var i = 0; i < length; i++)
                {
                    // The fade-in (i + 0.5) / blank plus the held fade-out 1 − (i + 0.5) / blank
                    // sums to 1 at every overlap frame.
                    if (k > 0 && i < blank)
                    {
                        var head = (i + 0.5f) / blank;
                        left[i] = tail[i] + kept[i] * head;
                        right[i] = tailRight[i] + keptRight[i] * head;
                    }
                    else
                    {
                        left[i] = kept[i];
                        right[i] = keptRight[i];
                    }
                }
                // The tail is taken from frames stride to segment − 1 of this chunk, which are the
                // same source frames as the first blank frames of the next chunk.
                if (!last)
                {
                    for (var i = 0; i < blank; i++)
                    {
                        var fade = 1 - (i + 0.5f) / blank;
                        tail[i] = kept[stride + i] * fade;
                        tailRight[i] = keptRight[stride + i] * fade;
                    }
                }
                // The write callback receives a slice of a buffer that is reused for every stem
                // and chunk, so it must consume or copy the data before it returns.
                write(s, left.AsSpan(0, length), right.AsSpan(0, length));
            }
            progress?.Invoke((k + 1) / (double)segments);
        }
    }
}
