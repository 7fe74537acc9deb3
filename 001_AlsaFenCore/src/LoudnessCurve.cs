/*
 * Measures the loudness of an audio file or an interleaved stereo buffer as one integrated value
 * plus a curve of equal time slices, so any fractional range can be re-measured later without
 * rereading audio. FromFile and FromSamples both wrap their source in a per-channel FrameReader
 * and hand it to FromReader. FromReader streams the frames once, feeding every frame to a
 * whole-program LoudnessMeter and to exactly one fresh meter per slice. LufsBetween then averages
 * the stored slice values on the energy scale.
 */
namespace AlsaFen.Core;

using AlsaFen.Engine;

/// <summary>
/// A loudness measurement of a file: its integrated loudness and the loudness of each equal slice (LUFS).
/// </summary>
public sealed record LoudnessCurve(string Name, double Seconds, double IntegratedLufs, double[] SliceLufs)
{
    public const int DefaultSlices = 200;

    /// <summary>Slices at or below this level count as silence.</summary>
    private const double SilentLufs = -70;

    /// <summary>Integrated loudness over the [from,to] fraction range.</summary>
    public double LufsBetween(double from, double to)
    {
        if (SliceLufs.Length == 0)
            return double.NegativeInfinity;

        // Fractions map to slice indices. For example, with 200 slices, 0.25..0.5 gives start 50
        // and end ceil(100)-1 = 99, so 50 slices. A reversed pair is swapped first.
        from = Math.Clamp(from, 0, 1);
        to = Math.Clamp(to, 0, 1);
        if (to < from)
            (from, to) = (to, from);

        int start = Math.Min(SliceLufs.Length - 1, (int)Math.Floor(from * SliceLufs.Length));
        int end = Math.Max(start, Math.Min(SliceLufs.Length - 1, (int)Math.Ceiling(to * SliceLufs.Length) - 1));

        double agg = 0;
        int n = 0;
        for (int i = start; i <= end; i++)
            if (double.IsFinite(SliceLufs[i]) && SliceLufs[i] > SilentLufs)
            {
                // BS.1770 block loudness aggregates on the energy (mean-square) scale, never by
                // averaging decibel values.
                agg += Math.Pow(10, (SliceLufs[i] + 0.691) / 10);
                n++;
            }

        // With slices at -20 and -30 LUFS, the mean energy reads about -22.6 LUFS, not -25. Slices
        // at or below -70 are skipped, and if every slice is skipped the result is -∞.
        return n == 0 ? double.NegativeInfinity : LoudnessMeter.ToLufs(agg / n);
    }

    /// <summary>Measure an audio file.</summary>
    public static LoudnessCurve FromFile(SampleLibrary samples, string path, int slices = DefaultSlices,
        CancellationToken cancel = default)
    {
        // A library sample is read in place and left loaded, because the library still holds it.
        if (samples.TryGet(path, out var loaded))
            return FromReader(Path.GetFileNameWithoutExtension(path), (uint)loaded.Info.SampleRate, (long)loaded.Info.Frames,
                Math.Max(1, loaded.Info.Channels),
                (channel, at, buffer) => samples.Engine.ReadFrames(loaded.Id, channel, at, buffer),
                slices, cancel);

        // Not in the library: load the file for the measurement and release it afterwards.
        ulong id = samples.Engine.LoadSampleFile(Path.GetFullPath(path));
        try
        {
            var info = samples.Engine.GetSampleInfo(id);
            return FromReader(Path.GetFileNameWithoutExtension(path), (uint)info.SampleRate, (long)info.Frames,
                Math.Max(1, info.Channels), (channel, at, buffer) => samples.Engine.ReadFrames(id, channel, at, buffer),
                slices, cancel);
        }
        finally
        {
            // Runs even when measuring throws or is cancelled, so the temporary load never leaks.
            samples.Engine.ReleaseSample(id);
        }
    }

    public static LoudnessCurve FromSamples(string name, float[] stereo, uint rate, int slices = DefaultSlices) =>
        FromReader(name, rate, stereo.Length / 2, 2,
            (int channel, long at, Span<float> buffer) =>
            {
                // Clamps to the frames remaining after at and returns that count, as FrameReader
                // requires.
                int count = (int)Math.Min(buffer.Length, stereo.Length / 2 - at);
                for (int i = 0; i < count; i++)
                    buffer[i] = stereo[2 * (at + i) + channel];
                return count;
            }, slices, default(CancellationToken));

    /// <summary>
    /// One pass over the frames: a BS.1770 meter for the whole program and an independent one per slice.
    /// </summary>
    private static LoudnessCurve FromReader(string name, uint rate, long frames, int channels, FrameReader read,
        int slices, CancellationToken cancel)
    {
        if (rate < 8_000)
            throw new ArgumentException("The file's sample rate is too low to measure loudness.");
        if (frames <= 0)
            throw new ArgumentException("The file is empty.");

        // Caps the slice count so each slice spans about half a second or more, longer than one
        // 400 ms gating block. For example, a 10 s file at 48 kHz allows at most 480000 / 24000 =
        // 20 slices.
        slices = (int)Math.Clamp(slices, 1, Math.Max(1, frames / Math.Max(1u, rate / 2)));

        // Only loudness is needed here, so true-peak oversampling is skipped.
        var whole = new LoudnessMeter(rate, truePeak: false);
        var window = Enumerable.Range(0, slices).Select(_ => new LoudnessMeter(rate, truePeak: false)).ToArray();

        const int Frame = 32 * 1024;
        var left = new float[Frame];
        var right = new float[Frame];
        var interleaved = new float[Frame * 2];

        int slice = 0;
        for (long at = 0; at < frames; at += Frame)
        {
            cancel.ThrowIfCancellationRequested();
            int count = (int)Math.Min(Frame, frames - at);
            int read0 = read(0, at, left.AsSpan(0, count));
            // Mono input is copied into the right channel so the stereo meters see two identical
            // channels.
            if (channels > 1)
                read(1, at, right.AsSpan(0, count));
            else
                left.AsSpan(0, read0).CopyTo(right);

            for (int i = 0; i < read0; i++)
            {
                interleaved[2 * i] = left[i];
                interleaved[2 * i + 1] = right[i];
            }
            whole.Process(interleaved.AsSpan(0, read0 * 2));

            // Splits each chunk at slice boundaries, so every frame goes to exactly one slice
            // meter.
            for (int i = 0; i < read0;)
            {
                while (slice < slices - 1 && at + i >= FrameAt(slice))
                    slice++;
                int run = (int)Math.Min(read0 - i, FrameAt(slice) - (at + i));
                if (run <= 0)
                    run = read0 - i;
                window[slice].Process(interleaved.AsSpan(i * 2, run * 2));
                i += run;
            }
            if (read0 < count)
                break;
        }
        whole.Finish();

        return new LoudnessCurve(name, (double)frames / rate, whole.Integrated,
            window.Select(m => { m.Finish(); return m.Integrated; }).ToArray());

        // Gives the exclusive end frame of slice i. For example, 480000 frames in 20 slices gives
        // FrameAt(0) = 24000.
        long FrameAt(int i) => (long)Math.Round((double)(i + 1) * frames / slices);
    }

    /// <summary>
    /// Fills buffer with one channel starting at frame at and returns how many frames it wrote. A
    /// short count ends the measurement.
    /// </summary>
    internal delegate int FrameReader(int channel, long at, Span<float> buffer);
}
