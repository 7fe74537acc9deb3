using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Infrastructure;

/// <summary>
/// One source's peak levels as plain managed arrays, read once from the engine.
/// Min/Max/RMS for a pixel column is a scan over these arrays instead of a native call per pixel.
/// </summary>
public sealed class Waveform
{
    // Below this many frames per pixel the true min/max is cheaper and exact.
    private const int MinBlockForPeaks = 64;
    // Column boundaries are computed by f64 division, so exact block edges can land a ulp
    // short of the true sample frame. Round them toward the block they belong to.
    private const double FrameSnap = 1e-06;
    /// <summary>
    /// Peak levels are copied into managed arrays in chunks of this many entries per engine call.
    /// </summary>
    private const int ReadBatch = 65536;

    private readonly AudioEngine _engine;
    private readonly ulong _sampleId;
    private readonly Level?[] _levels;
    private readonly WaveformColumnCache _columns;
    private int[]? _blockSizes;
    private readonly float[][] _raw;
    /// <summary>
    /// Shared across all instances and bumped atomically, so every Waveform gets a distinct Serial
    /// even when built on different threads.
    /// </summary>
    private static long _serials;

    internal Waveform(AudioEngine engine, ulong sampleId, SampleInfo info, WaveformColumnCache? columns = null)
    {
        _engine = engine;
        _sampleId = sampleId;
        Info = info;
        _levels = new Level?[info.PeakLevels];
        _columns = columns ?? new WaveformColumnCache();
        // At least one slot, so a zero-channel info still yields a valid scratch array for RentRaw
        // and ReturnRaw.
        _raw = new float[Math.Max(1, info.Channels)][];
        Serial = Interlocked.Increment(ref _serials);
    }

    public SampleInfo Info { get; }
    internal ulong SampleId => _sampleId;
    internal long Serial { get; }
    public int Channels => Info.Channels;
    public WaveformColumnCache Cache => _columns;

    public WaveformColumns ColumnsFor(
        int channel,
        double startSeconds,
        double secondsPerPixel,
        bool reverse,
        int columns) =>
        _columns.Get(this, channel, startSeconds, secondsPerPixel, reverse, columns, curve: false);

    public WaveformColumns CurveFor(
        int channel,
        double startSeconds,
        double secondsPerPixel,
        bool reverse,
        int columns) =>
        _columns.Get(this, channel, startSeconds, secondsPerPixel, reverse, columns, curve: true);

    /// <summary>
    /// Min/Max/RMS of each output pixel's source span. <paramref name="channel"/> &lt; 0
    /// overlays every channel into one track, which is what a mono strip wants.
    /// </summary>
    public void Columns(
        int channel,
        double startSeconds,
        double secondsPerPixel,
        bool reverse,
        Span<float> min,
        Span<float> max,
        Span<float> rms) =>
        ComputeColumns(channel, startSeconds, secondsPerPixel, reverse, 0, min, max, rms);

    internal void ComputeColumns(
        int channel,
        double startSeconds,
        double secondsPerPixel,
        bool reverse,
        int firstColumn,
        Span<float> min,
        Span<float> max,
        Span<float> rms)
    {
        var rate = Info.SampleRate;
        var framesPerPixel = secondsPerPixel * rate;
        // Below MinBlockForPeaks frames per pixel, or when no level's block fits in a pixel, the
        // raw frames are scanned instead.
        var level = PickLevel(framesPerPixel); // null: read the frames themselves
        var count = min.Length;
        var total = (long)Info.Frames;

        long rawStart = 0;
        int rawCount = 0;
        if (level is null)
        {
            // The whole column span in one read. start and end are plain evaluations, not
            // a running sum, so a column's extent never depends on where the view began.
            var first = (long)Math.Floor(SourceFrame(startSeconds, firstColumn, secondsPerPixel, reverse, rate));
            var last = (long)Math.Ceiling(SourceFrame(startSeconds, firstColumn + count, secondsPerPixel, reverse, rate));
            // Two frames of margin either side, clamped to [0, total]; with reverse, first is
            // larger than last, hence the Min and Max.
            rawStart = Math.Max(0, Math.Min(first, last) - 2);
            var rawEnd = Math.Min(total, Math.Max(first, last) + 2);
            // Raw buffers are rented here and always returned in the finally below, even if the
            // column loop throws.
            rawCount = RentRaw(rawStart, (int)Math.Max(0, rawEnd - rawStart), channel);
        }

        try
        {
            for (var x = 0; x < count; x++)
            {
                var a = SourceFrame(startSeconds, firstColumn + x, secondsPerPixel, reverse, rate);
                var b = SourceFrame(startSeconds, firstColumn + x + 1, secondsPerPixel, reverse, rate);
                // The snap pulls an edge that lands a hair past a frame boundary back onto it.
                // Example: 127.9999999 + 1e-06 floors to 128 rather than 127, so the column does
                // not reach back into the previous frame.
                var f0 = Math.Max(0, (long)Math.Floor(Math.Min(a, b) + FrameSnap));
                // f1 is exclusive and clamped to the sample length, so columns past the end get f1
                // <= f0 and draw as zero.
                var f1 = Math.Min(total, (long)Math.Ceiling(Math.Max(a, b) - FrameSnap));
                float lo = 0f, hi = 0f, sumSq = 0f;
                var n = 0;
                if (f1 > f0)
                {
                    // These sentinels only survive if nothing is scanned, and the n == 0 check
                    // below resets them to zero.
                    lo = float.MaxValue;
                    hi = float.MinValue;
                    if (level is not null)
                    {
                        // Only the block-aligned blocks this column covers, min/max/rms at once.
                        var first = f0 / level.BlockSize;
                        // At least one block even for a span narrower than a block. Example: block
                        // 256, f0 = 300, f1 = 700 covers blocks 1 and 2.
                        var last = Math.Max(first + 1, (f1 + level.BlockSize - 1) / level.BlockSize);
                        for (var ch = 0; ch < Channels; ch++)
                        {
                            if (channel >= 0 && ch != channel)
                            {
                                continue;
                            }

                            var mn = level.Min[ch];
                            var mx = level.Max[ch];
                            var rs = level.Rms[ch];
                            // The block index is also bounded by the array length, since a level's
                            // last block can end before f1.
                            for (long block = first; block < last && block < mn.Length; block++)
                            {
                                lo = Math.Min(lo, mn[block]);
                                hi = Math.Max(hi, mx[block]);
                                // RMS across blocks is the root of the mean of squared block RMS
                                // values, which weights every block equally.
                                sumSq += rs[block] * rs[block];
                                n++;
                            }
                        }
                    }
                    else
                    {
                        // Only the channels that RentRaw filled hold a buffer; the others stay
                        // null and are skipped, so channel < 0 overlays them all.
                        for (var ch = 0; ch < _raw.Length; ch++)
                        {
                            var raw = _raw[ch];
                            if (raw is null)
                            {
                                continue;
                            }

                            var lo0 = (int)(f0 - rawStart);
                            // Bounded by rawCount, so a read shortened by the end of the sample
                            // never indexes past the rented data.
                            var hi0 = (int)Math.Min(rawCount, f1 - rawStart);
                            for (var f = lo0; f < hi0; f++)
                            {
                                var v = raw[f];
                                lo = Math.Min(lo, v);
                                hi = Math.Max(hi, v);
                                sumSq += v * v;
                                n++;
                            }
                        }
                    }

                    if (n == 0)
                    {
                        lo = hi = 0f;
                    }
                }

                min[x] = lo;
                max[x] = hi;
                rms[x] = n > 0 ? MathF.Sqrt(sumSq / n) : 0f;
            }
        }
        finally
        {
            ReturnRaw();
        }
    }

    /// <summary>
    /// One value per output pixel: the source sample interpolated at that pixel's own frame.
    /// </summary>
    public void Curve(int channel, double startSeconds, double secondsPerPixel, bool reverse, Span<float> values) =>
        ComputeCurve(channel, startSeconds, secondsPerPixel, reverse, values);

    internal void ComputeCurve(int channel, double startSeconds, double secondsPerPixel, bool reverse, Span<float> values)
    {
        var rate = Info.SampleRate;
        var count = values.Length;
        var a = SourceFrame(startSeconds, 0, secondsPerPixel, reverse, rate);
        var b = SourceFrame(startSeconds, count, secondsPerPixel, reverse, rate);
        // Frames either side of the span, so the end columns interpolate from real
        // samples rather than reading past what was read.
        var first = Math.Max(0L, (long)Math.Floor(Math.Min(a, b)) - 2);
        // Three frames past the end, because Catmull-Rom at frame i also reads i + 2.
        var last = Math.Min((long)Info.Frames, (long)Math.Ceiling(Math.Max(a, b)) + 3);
        // The curve always reads a single channel: a negative channel means channel 0, and one out
        // of range means the last channel.
        var ch = Math.Clamp(channel, 0, Channels - 1);
        var n = RentRaw(first, (int)Math.Max(0, last - first), ch);
        try
        {
            // The rented array can be longer than requested, so only the first n entries are valid
            // data.
            ReadOnlySpan<float> data = n > 0 ? _raw[ch].AsSpan(0, n) : default;
            for (var x = 0; x < count; x++)
            {
                // The frame is made relative to `first` because the buffer starts at that frame.
                var frame = SourceFrame(startSeconds, x, secondsPerPixel, reverse, rate) - first;
                values[x] = data.Length == 0 ? 0f : Hermite(data, frame);
            }
        }
        finally
        {
            ReturnRaw();
        }
    }

    /// <summary>Source frames per output pixel at the given zoom.</summary>
    public double FramesPerPixel(double secondsPerPixel) => secondsPerPixel * Info.SampleRate;

    private static double SourceFrame(double startSeconds, double x, double secondsPerPixel, bool reverse, int rate) =>
        (startSeconds + (reverse ? -x : x) * secondsPerPixel) * rate;

    /// <summary>
    /// The coarsest peak level whose blocks are no larger than a pixel, or null when none
    /// qualifies and the frames themselves should be read.
    /// </summary>
    private Level? PickLevel(double framesPerPixel)
    {
        // Below this many frames per pixel, any peak block would cover more than one pixel.
        if (framesPerPixel < MinBlockForPeaks)
        {
            return null;
        }

        if (_blockSizes is null)
        {
            // Block sizes are fetched once and kept. The loop below stops at the first level
            // coarser than a pixel, so levels must be ordered fine to coarse.
            _blockSizes = new int[_levels.Length];
            for (var i = 0; i < _levels.Length; i++)
            {
                (_blockSizes[i], _) = _engine.GetPeakLevel(_sampleId, i);
            }
        }

        Level? chosen = null;
        for (var i = 0; i < _levels.Length; i++)
        {
            if (_blockSizes[i] > framesPerPixel)
            {
                break;
            }

            // Every level up to the chosen one is loaded as the scan passes over it, not just the
            // chosen one.
            chosen = LoadLevel(i);
        }

        return chosen;
    }

    /// <summary>
    /// Each level is read from the engine once and reused afterward.
    /// </summary>
    private Level LoadLevel(int index)
    {
        var level = _levels[index];
        if (level is not null)
        {
            return level;
        }

        var (blockSize, blockCount) = _engine.GetPeakLevel(_sampleId, index);
        var min = new float[Channels][];
        var max = new float[Channels][];
        var rms = new float[Channels][];
        for (var ch = 0; ch < Channels; ch++)
        {
            min[ch] = new float[blockCount];
            max[ch] = new float[blockCount];
            rms[ch] = new float[blockCount];
            for (long i = 0; i < blockCount; i += ReadBatch)
            {
                // Offsets are cast to int because managed arrays are int-indexed, so a level
                // longer than int.MaxValue entries cannot be held.
                var n = (int)Math.Min(ReadBatch, blockCount - i);
                _engine.ReadPeaks(
                    _sampleId,
                    ch,
                    index,
                    i,
                    min[ch].AsSpan((int)i, n),
                    max[ch].AsSpan((int)i, n),
                    rms[ch].AsSpan((int)i, n));
            }
        }

        return _levels[index] = new Level(blockSize, min, max, rms);
    }

    /// <summary>
    /// Reads a frame range into rented buffers, one per channel; <paramref name="channel"/> &lt; 0
    /// reads them all. Returns the frame count read, never negative.
    /// </summary>
    private int RentRaw(long start, int count, int channel)
    {
        count = Math.Max(0, count);
        for (var ch = 0; ch < Channels; ch++)
        {
            if (channel >= 0 && ch != channel)
            {
                continue;
            }

            // Always rents at least one element, so ReturnRaw has a real array to hand back even
            // when count is 0.
            var buf = ArrayPool<float>.Shared.Rent(Math.Max(1, count));
            if (count > 0)
            {
                _engine.ReadFrames(_sampleId, ch, start, buf.AsSpan(0, count));
            }

            _raw[ch] = buf;
        }

        return count;
    }

    private void ReturnRaw()
    {
        for (var ch = 0; ch < _raw.Length; ch++)
        {
            if (_raw[ch] is { } buf)
            {
                ArrayPool<float>.Shared.Return(buf);
            }

            // Slots are cleared, so the null check in ComputeColumns skips channels this read did
            // not fill.
            _raw[ch] = null!;
        }
    }

    // Catmull-Rom through the four frames around the position.
    private static float Hermite(ReadOnlySpan<float> data, double position)
    {
        var i = (int)Math.Floor(position);
        // t is the fraction between i and i + 1. Neighbours outside the buffer read as 0 through
        // At.
        var t = (float)(position - i);
        var p0 = At(data, i - 1);
        var p1 = At(data, i);
        var p2 = At(data, i + 1);
        var p3 = At(data, i + 2);
        var a0 = 0.5f * (p2 - p0);
        var a1 = p0 - 2.5f * p1 + 2f * p2 - 0.5f * p3;
        var a2 = 0.5f * (p3 - p0) + 1.5f * (p1 - p2);
        return ((a2 * t + a1) * t + a0) * t + p1;
    }

    internal static float At(ReadOnlySpan<float> data, int k) =>
        k < 0 || k >= data.Length ? 0f : data[k];

    private sealed record Level(int BlockSize, float[][] Min, float[][] Max, float[][] Rms);
}

/// <summary>
/// A path read once: the engine sample plus its waveform levels as plain managed arrays, so
/// the timeline and every mini strip draw without a native call per pixel column. Clips naming
/// the same file share one.
/// </summary>
public sealed class WaveformCache
{
    private readonly SampleLibrary _samples;
    private readonly Dictionary<string, Waveform?> _cache = new(StringComparer.Ordinal);

    public WaveformCache(SampleLibrary samples)
    {
        _samples = samples;
        Columns = new WaveformColumnCache();
    }

    public WaveformColumnCache Columns { get; }

    public bool IsLoading(AudioClipModel clip) => _samples.IsLoading(clip.FilePath);

    /// <summary>
    /// The clip's waveform. Clips with sample edits are keyed by their source key, so edited
    /// and unedited versions of the same file stay apart.
    /// </summary>
    public Waveform? Get(AudioClipModel clip)
    {
        // The synthetic file is populated off-thread; poll it in on a later frame.
        if (clip.SampleEdits.Count == 0)
            return Get(clip.FilePath);

        if (!_samples.TryGet(clip, out var edited))
            return null;

        var key = clip.SourceKey;
        if (_cache.TryGetValue(key, out var cached))
        {
            // The same source key with a new engine sample means the edits changed, so the old
            // waveform's columns are dropped.
            if (cached?.SampleId == edited.Id)
                return cached;
            if (cached is not null)
                Columns.Remove(cached);
        }

        // Evict old synthetic keys when the cache grows, or they would leak Waveform objects forever.
        if (_cache.Count > 64)
        {
            var stale = _cache.Keys.Where(k => k.Contains("#edits:", StringComparison.Ordinal)).ToList();
            foreach (var k in stale)
            {
                if (_cache[k] is { } eviction)
                    Columns.Remove(eviction);
                _cache.Remove(k);
            }
        }

        // The new waveform shares this cache's column cache, so Columns.Remove can drop it later.
        return _cache[key] = new Waveform(_samples.Engine, edited.Id, edited.Info, Columns);
    }

    public Waveform? Get(string path)
    {
        // A found entry is returned even if it is null, but only non-null waveforms are ever
        // stored here.
        if (_cache.TryGetValue(path, out var found))
        {
            return found;
        }

        // Not in cache yet: the decode runs on the library's worker, and this polls the
        // finished sample in on a later frame.
        if (!_samples.TryGet(path, out var sample))
        {
            return null;
        }

        return _cache[path] = new Waveform(_samples.Engine, sample.Id, sample.Info, Columns);
    }
}
