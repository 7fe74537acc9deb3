using AlsaFen.Engine;

namespace AlsaFen.Core.Editing;

/// <summary>Detects transient onsets in an imported sample. Pure DSP, no UI thread needed.</summary>
public static class Transients
{
    /// <summary>Onsets between two times, in seconds from the start of the sample. The result is stable for a given sample and window.</summary>
    /// <param name="sensitivity">0..1; higher finds more, weaker transients.</param>
    public static IReadOnlyList<double> Detect(AudioEngine engine, ulong sampleId, SampleInfo info,
        double fromSeconds, double toSeconds, double sensitivity = 0.5)
    {
        int sr = info.SampleRate;
        // sr / 200 samples is 5 ms; 48 kHz gives 240-sample hops.
        int hop = Math.Max(1, sr / 200); // 5 ms, fine enough to separate rolled notes
        long total = (long)info.Frames;
        long from = Math.Clamp((long)(fromSeconds * sr), 0, total);
        long to = Math.Clamp((long)(toSeconds * sr), from, total);
        // Windows shorter than four hops return no onsets.
        if (to - from < hop * 4L) return Array.Empty<double>();

        int frames = (int)Math.Min(int.MaxValue, (to - from) / hop);
        var envelope = new double[frames];
        int channels = Math.Max(1, info.Channels);
        // Reads are made 2,048 hops at a time to bound buffer size.
        var read = new float[hop * 2048];
        var mix = new float[read.Length];
        for (int f = 0; f < frames; f += 2048)
        {
            int n = Math.Min(2048, frames - f);
            int samples = n * hop;
            Array.Clear(mix, 0, samples);
            for (int ch = 0; ch < channels; ch++)
            {
                int got = engine.ReadFrames(sampleId, ch, from + f * (long)hop, read.AsSpan(0, samples));
                // A short read leaves zeros in the mix, which read as silence in the envelope.
                for (int i = 0; i < got; i++) mix[i] += read[i] / channels;
            }
            for (int w = 0; w < n; w++)
            {
                double sum = 0;
                for (int i = w * hop; i < (w + 1) * hop; i++) sum += mix[i] * mix[i];
                // Envelope is mean power in dB, floored near -120 dB for silent hops.
                envelope[f + w] = 10.0 * Math.Log10(sum / hop + 1e-12);
            }
        }

        sensitivity = Math.Clamp(sensitivity, 0.0, 1.0);
        double risedB = 18.0 - 12.0 * sensitivity;     // 18 dB..6 dB
        double floorDb = -30.0 - 20.0 * sensitivity;   // -30 dB..-50 dB
        // At 48 kHz this is 12 hops between successive onsets.
        int minGapFrames = (int)Math.Ceiling(0.06 * sr / hop); // 60 ms
        var onsets = new List<double>();
        // Starting at -minGapFrames lets the very first hop qualify.
        int lastOnset = -minGapFrames;
        for (int i = 1; i < frames; i++)
        {
            if (envelope[i] < floorDb || i - lastOnset < minGapFrames) continue;
            double previousMin = double.MaxValue;
            // The rise is measured against the quietest of up to ten preceding hops, about 50 ms.
            for (int j = Math.Max(0, i - 10); j < i; j++) previousMin = Math.Min(previousMin, envelope[j]);
            if (envelope[i] - previousMin < risedB) continue;
            // walk back to where the rise began
            int start = i;
            while (start > 0 && envelope[start - 1] > previousMin + 3.0 && i - start < 10) start--;
            // Onsets are offset by fromSeconds, so they stay relative to the sample start.
            onsets.Add(fromSeconds + start * (double)hop / sr);
            lastOnset = i;
        }
        return onsets;
    }
}
