/*
 * Sums several 32-bit float stereo WAV renders into one file, block by block. Each input is opened
 * and its header read for rate and frame count. The inputs are then read in step, and each one
 * adds samples only while it still has frames, so a shorter input counts as silence past its end.
 * The finally block closes every opened stream, even when a rate check throws.
 */
namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Stem groups ──────────────

    /// <summary>
    /// Mixes 32-bit float stereo WAVs (the engine's renders) into one file at the given rate:
    /// sample by sample summed, as long as the longest input.
    /// </summary>
    private static void SumWavs(IReadOnlyList<string> inputs, string output, uint rate)
    {
        var streams = new List<(FileStream Stream, long Frames)>();
        try
        {
            foreach (var path in inputs)
            {
                var stream = File.OpenRead(path);
                var (inputRate, frames) = Mastering.MixAnalysis.ReadHeader(stream);
                // The stream is added before its rate is checked, so the finally block still
                // closes it when the check throws.
                streams.Add((stream, frames));
                if (inputRate != rate)
                    throw new InvalidDataException($"{Path.GetFileName(path)} is not at {rate} Hz.");
            }
            // With no inputs the total is zero and the loop writes nothing.
            long total = streams.Count == 0 ? 0 : streams.Max(s => s.Frames);
            const int Block = 8192;
            // Each frame is 8 bytes: a little-endian left float, then a right float.
            var bytes = new byte[Block * 8];
            var left = new float[Block];
            var right = new float[Block];
            using var writer = new Stems.FloatWavWriter(output, checked((int)rate));
            for (long at = 0; at < total; at += Block)
            {
                int frames = (int)Math.Min(Block, total - at);
                // Only the frames this block writes need clearing, since only those are summed and
                // written.
                Array.Clear(left, 0, frames);
                Array.Clear(right, 0, frames);
                foreach (var (stream, length) in streams)
                {
                    // An input with 10000 frames gives 8192 frames for the block at 0, then 1808
                    // for the block at 8192; any later block gets 0 and skips it.
                    int own = (int)Math.Clamp(length - at, 0, frames);
                    if (own == 0) continue;
                    stream.ReadExactly(bytes, 0, own * 8);
                    for (int i = 0; i < own; i++)
                    {
                        left[i] += System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 8));
                        right[i] += System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 8 + 4));
                    }
                }
                writer.Write(left.AsSpan(0, frames), right.AsSpan(0, frames));
            }
        }
        finally
        {
            foreach (var (stream, _) in streams) stream.Dispose();
        }
    }
}
