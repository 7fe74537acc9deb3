/*
 * Moves an edit position to a nearby point where the sample's waveform crosses zero. FindNearest
 * maps a beat inside a clip to a source frame, scans a window around that frame, and maps the
 * chosen frame back to a beat within the clip. FindNearestFrame runs the same scan directly on
 * frame numbers. Both average up to two channels to mono. Each sign change is scored by its
 * distance in frames plus 200 times its amplitude. When there is no data or no crossing, both fall
 * back to the requested position.
 */
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Editing;

public static class ZeroCrossing
{
    public static double FindNearest(AudioEngine engine, SampleLibrary samples, AudioClipModel clip, double beat, double tempo, double windowSeconds = 0.015)
    {
        if (clip.Length <= 0 || !samples.TryGet(clip.FilePath, out var res))
            return beat;
        var info = res.Info;
        if (info.Frames == 0 || info.SampleRate <= 0) return beat;
        int sampleRate = info.SampleRate;

        double offset = Math.Clamp(beat - clip.Start, 0, clip.Length);
        double sourceSeconds = clip.PlaybackSourceSeconds(offset, tempo);
        long targetFrame = (long)Math.Round(sourceSeconds * sampleRate);
        if (targetFrame < 0 || targetFrame >= (long)info.Frames) return beat;

        // At 48 kHz, 0.015 s gives 720 frames on each side of the target. The clamp to 32..2048
        // keeps the window usable at extreme sample rates.
        int half = (int)Math.Clamp((long)(windowSeconds * sampleRate), 32, 2048);
        long start = Math.Max(0, targetFrame - half);
        long end = Math.Min((long)info.Frames, targetFrame + half);
        int length = (int)(end - start);
        if (length < 2) return beat;

        // Channels beyond the second are ignored, and each channel is weighted by 1/ch.
        int ch = Math.Clamp(info.Channels, 1, 2);
        var buf = new float[length];
        var mono = new float[length];
        for (int c = 0; c < ch; c++)
        {
            int read = engine.ReadFrames(res.Id, c, start, buf);
            for (int i = 0; i < read; i++) mono[i] += buf[i] / ch; // Average to mono
        }

        long foundFrame = targetFrame;
        double bestDist = double.MaxValue;
        long mid = targetFrame - start;

        for (int i = 0; i < length - 1; i++)
        {
            float a = mono[i];
            float b = mono[i + 1];
            // The tests include equality, so a sample that is exactly 0 counts as a crossing.
            if ((a <= 0 && b >= 0) || (a >= 0 && b <= 0))
            {
                // Of the two samples around the sign change, the one nearer zero is chosen.
                int best = (Math.Abs(a) <= Math.Abs(b) ? i : i + 1);
                // A crossing 10 frames away at amplitude 0.01 scores 10 + 2 = 12. One 5 frames
                // away at 0.05 scores 5 + 10 = 15. The farther but quieter point wins.
                double d = Math.Abs(best - mid) + Math.Abs(mono[best]) * 200;
                if (d < bestDist)
                {
                    bestDist = d;
                    foundFrame = start + best;
                }
            }
        }

        if (bestDist == double.MaxValue) return beat;

        double returnSource = (double)foundFrame / sampleRate;
        double retnBeat;
        if (clip.IsWarped)
        {
            // Warped clips convert the source time back to a beat through their warp markers.
            retnBeat = Model.WarpMath.Beat(clip.WarpMarkers, returnSource);
        }
        else
        {
            double rel = returnSource - clip.SourceStart;
            // For reversed clips, the position is counted back from the end of the source span.
            if (clip.Reverse) rel = clip.SourceSpanSeconds(tempo) - rel;
            double spb = clip.SecondsPerBeat(tempo);
            if (spb <= 0) return beat;
            retnBeat = rel / spb;
        }

        // The clamp keeps the result inside the clip even if the mapping overshoots.
        return Math.Clamp(clip.Start + retnBeat, clip.Start, clip.End);
    }

    public static long FindNearestFrame(AudioEngine engine, ulong sampleId, SampleInfo info, long targetFrame, double windowSeconds = 0.015)
    {
        if (info.Frames < 2 || info.SampleRate <= 0) return targetFrame;
        // The target is clamped into the sample, so the fallback result is a valid frame.
        targetFrame = Math.Clamp(targetFrame, 0, (long)info.Frames - 1);

        // The upper cap here is 4096 frames, wider than FindNearest's 2048.
        int half = (int)Math.Clamp((long)(windowSeconds * info.SampleRate), 32, 4096);
        long start = Math.Max(0, targetFrame - half);
        long end = Math.Min((long)info.Frames, targetFrame + half);
        int length = (int)(end - start);
        if (length < 2) return targetFrame;

        int ch = Math.Clamp(info.Channels, 1, 2);
        var buf = new float[length];
        var mono = new float[length];
        for (int c = 0; c < ch; c++)
        {
            int read = engine.ReadFrames(sampleId, c, start, buf);
            for (int i = 0; i < read; i++) mono[i] += buf[i] / ch;
        }

        long foundFrame = targetFrame;
        double bestDist = double.MaxValue;
        long mid = targetFrame - start;
        for (int i = 0; i < length - 1; i++)
        {
            float a = mono[i], b = mono[i + 1];
            if ((a <= 0 && b >= 0) || (a >= 0 && b <= 0))
            {
                int best = Math.Abs(a) <= Math.Abs(b) ? i : i + 1;
                double d = Math.Abs(best - mid) + Math.Abs(mono[best]) * 200;
                if (d < bestDist) { bestDist = d; foundFrame = start + best; }
            }
        }
        return foundFrame;
    }
}
