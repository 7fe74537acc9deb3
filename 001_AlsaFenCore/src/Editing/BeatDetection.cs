using System;
using System.Collections.Generic;
using AlsaFen.Engine;

namespace AlsaFen.Core.Editing;

/// <summary>Detects tempo from real audio: spectral-flux onsets folded into the autocorrelation that best explains their spacing.</summary>
public static class BeatDetection
{
    public const double MinBpm = 78;
    public const double MaxBpm = 180;
    private const double MaxSeconds = 240;

    /// <summary>Tempo evidence is local. Every window that clears the support threshold is a candidate.</summary>
    private const double WindowSeconds = 10;

    private const double StepSeconds = 2.5;
    private const double ChangeRatio = 0.015;

    public static BeatGrid? Detect(AudioEngine engine, ulong sampleId, SampleInfo info, double fromSeconds, double toSeconds)
        => Analyze(engine, sampleId, info, fromSeconds, toSeconds)?.Grid;

    public static BeatAnalysis? Analyze(AudioEngine engine, ulong sampleId, SampleInfo info, double fromSeconds, double toSeconds)
    {
        var onset = Onsets(engine, sampleId, info, fromSeconds, toSeconds, out var hop);
        // Fewer than four seconds of onset curve cannot hold the ten-second windows or enough
        // beats for the autocorrelation, so no result is returned.
        if (onset == null || onset.Length * hop < 4)
        {
            return null;
        }

        var grid = Global(onset, hop);
        // The global grid gates everything else; without it no tempo segments are attempted.
        return grid == null ? null : new BeatAnalysis(grid, Segments(onset, hop, grid));
    }

    /// <summary>Keeps every answer that has support, then connects them tightly enough to remain one musical tempo.</summary>
    private static IReadOnlyList<TempoSegment> Segments(float[] onset, double hop, BeatGrid grid)
    {
        var window = (int)(WindowSeconds / hop);
        var step = (int)(StepSeconds / hop);
        // The onset curve must span one window plus two steps, so at least three windows can be
        // tried before a change can be confirmed.
        if (onset.Length < window + 2 * step)
        {
            return [];
        }

        // Search the neighbourhood of the recording's persistent tempo, protecting the downbeat
        // gate from ghost-tempo half and double errors without discarding real gradual drift.
        var raw = new List<(int Frame, double Bpm)>();
        for (var start = 0; start + window <= onset.Length; start += step)
        {
            // The search stays within ±15% of the global tempo, which keeps half and double tempi
            // out of reach while still allowing gradual drift.
            var found = Search(onset, start, start + window, grid.Bpm * 0.85, grid.Bpm * 1.15, 0.25, hop);
            // A window counts only when its best comb stands at least three times above its own
            // phase-averaged background.
            if (found is var (candidate, meter, strength) && strength >= 3)
            {
                raw.Add((start, candidate));
            }
        }

        if (raw.Count < 3)
        {
            return [];
        }

        // A change must repeat, and the values around it must then agree around the new value.
        var boundaries = new List<(int From, int To)>();
        var boundary = 0;
        var plateau = raw[0].Bpm;
        for (var i = 1; i < raw.Count; i++)
        {
            // A 1.5% ratio marks a change, so 120 BPM becomes 121.8 BPM before it counts.
            var changes = Math.Abs(raw[i].Bpm / plateau - 1) > ChangeRatio;
            // The next window must agree with this one within 0.75%; a single outlier therefore
            // never opens a boundary, and the last window can never open one.
            var confirmed = i + 1 < raw.Count && Math.Abs(raw[i + 1].Bpm / raw[i].Bpm - 1) < ChangeRatio / 2;
            if (changes && confirmed)
            {
                // The boundary sits midway between the previous window's start and this window's
                // end, which is where the two readings overlap.
                var at = (raw[i - 1].Frame + raw[i].Frame + window) / 2;
                boundaries.Add((boundary, at));
                boundary = at;
                plateau = raw[i].Bpm;
            }
            else if (!changes)
            {
                // Agreeing readings pull the plateau a quarter of the way toward themselves, so
                // slow drift is followed without resetting it.
                plateau = (plateau * 3 + raw[i].Bpm) / 4;
            }
        }

        if (boundaries.Count == 0)
        {
            return [];
        }

        // The final plateau runs from the last boundary to the end of the onset curve.
        boundaries.Add((boundary, onset.Length));
        var segments = new List<TempoSegment>();
        (double Bpm, double Meter)? previous = null;
        foreach (var (from, to) in boundaries)
        {
            // Accumulated over the whole plateau for phase; current evidence may move the nearest beat.
            var found = Search(onset, from, to, grid.Bpm * 0.85, grid.Bpm * 1.15, 0.05, hop);
            if (found is not var (bpm, meter, _))
            {
                continue;
            }

            // Values within 0.05 BPM of an integer snap to it; otherwise two decimals are kept, so
            // 119.97 becomes 120 and 119.9 stays 119.9.
            var snapped = Math.Abs(bpm - Math.Round(bpm)) < 0.05 ? Math.Round(bpm) : Math.Round(bpm, 2);
            var period = 60.0 / snapped / hop;
            // The double modulo folds the phase to the first beat at or after the plateau start,
            // even when the phase lies before it.
            var beat = from + ((meter - from) % period + period) % period;
            // A plateau that lands within 1.5% of the previous segment's tempo is dropped, so
            // neighbouring segments always differ by more than that ratio.
            if (segments.Count > 0 && Math.Abs(snapped / segments[^1].Bpm - 1) <= ChangeRatio)
            {
                continue;
            }

            // Each plateau is a new tempo, never a reanalysis of the past.
            if (previous is var (last, previousMeter))
            {
                // The previous plateau's meter may have landed two beats away from the new tempo's grid.
                // Snap onto the nearest beat both sides can see, so the shared instant is one
                // consecutive beat rather than the quarter-beat slot dotted back to the old tempo.
                var oldPeriod = 60.0 / last / hop;
                // The gate spans four seconds of frames on each side of a candidate beat.
                var gate = 4 / hop;
                var nearest = double.NegativeInfinity;
                // The loop visits candidate beats of the new grid within half a window on either
                // side of the boundary.
                for (var point = meter + Math.Ceiling((from - window / 2.0 - meter) / period) * period; point <= from + window / 2.0; point += period)
                {
                    if (point < 0 || point >= onset.Length)
                    {
                        continue;
                    }

                    // The old grid is scored before the candidate point and the new grid after it;
                    // the best sum places the shared beat.
                    var score = Beats(onset, previousMeter, oldPeriod, point - gate, point)
                      + Beats(onset, meter, period, point, point + gate);
                    if (score > nearest)
                    {
                        nearest = score;
                        beat = point;
                    }
                }
            }

            segments.Add(new TempoSegment(beat * hop, snapped));
            previous = (snapped, meter);
        }

        // A single segment only repeats the global grid, so at least two are required.
        return segments.Count <= 1 ? [] : segments;
    }

    /// <summary>One answer from one neighbourhood: coarse tempo search, exact local refinement, then phase.</summary>
    private static (double Bpm, double Meter, double Strength)? Search(float[] onset, int from, int to, double minBpm, double maxBpm, double stepBpm, double hop)
    {
        // The upper bound is clamped because plateau ends may run to the curve length.
        var slice = onset[from..Math.Min(to, onset.Length)];
        (double Bpm, double Phase, double Strength, double Background) best = (0, 0, double.NegativeInfinity, 0);

        void Try(double bpm, double phaseStep)
        {
            var period = 60.0 / bpm / hop;
            var evidence = 0.0;
            var samples = 0;
            for (var phase = 0.0; phase < period; phase += phaseStep)
            {
                var score = Comb(slice, period, phase);
                evidence += score;
                samples++;
                if (score > best.Strength)
                {
                    // Background is reset to 0 here and refilled only if this tempo is still the
                    // best once all its phases are scanned.
                    best = (bpm, phase, score, 0);
                }
            }

            // The mean over all phases becomes the background; the strength-to-background ratio
            // then measures how peaked the comb is.
            if (best.Bpm == bpm)
            {
                best.Background = evidence / Math.Max(1, samples);
            }
        }

        for (var bpm = minBpm; bpm <= maxBpm; bpm += stepBpm)
        {
            Try(bpm, 1);
        }

        if (best.Bpm == 0)
        {
            return null;
        }

        var coarse = best.Bpm;
        // Refinement scans ±one coarse step in 0.01 BPM increments.
        for (var bpm = coarse - stepBpm; bpm <= coarse + stepBpm; bpm += 0.01)
        {
            Try(bpm, 1);
        }

        var refinedPeriod = 60.0 / best.Bpm / hop;
        // The phase is refined to a tenth of a frame within ±1 frame of the coarse phase.
        for (var phase = best.Phase - 1; phase <= best.Phase + 1; phase += 0.1)
        {
            var score = Comb(slice, refinedPeriod, phase);
            if (score > best.Strength)
            {
                best = (best.Bpm, phase, score, best.Background);
            }
        }

        // Meter is returned in absolute frames, because the phase was measured inside the slice.
        return (best.Bpm, from + best.Phase, best.Background > 0 ? best.Strength / best.Background : 0);
    }

    private static BeatGrid? Global(float[] onset, double hopSeconds)
    {
        var minLag = (int)Math.Floor(60.0 / MaxBpm / hopSeconds);
        var maxLag = (int)Math.Ceiling(60.0 / MinBpm / hopSeconds);
        // The array is sized to 2·maxLag+2 so the doubled lag read in the scoring loop stays in
        // bounds.
        var acf = new double[2 * maxLag + 2];
        for (var lag = minLag; lag < acf.Length && lag < onset.Length / 2; lag++)
        {
            var sum = 0.0;
            for (var i = 0; i + lag < onset.Length; i++)
            {
                sum += onset[i] * onset[i + lag];
            }

            // Dividing by the overlap length keeps long lags from being penalised simply because
            // fewer products are summed.
            acf[lag] = sum / (onset.Length - lag);
        }

        var bestLag = 0;
        var bestScore = 0.0;
        for (var lag = minLag; lag <= maxLag; lag++)
        {
            var bpm = 60.0 / (lag * hopSeconds);
            // Public playback material centres tempo perception; the curve decides only
            // whether lag n or its half-time relative is the stable denominator.
            var prior = Math.Exp(-0.5 * Math.Pow(Math.Log2(bpm / 125.0) / 0.5, 2));
            // Adding half the score at double the lag favours a lag whose half-tempo relative is
            // also periodic.
            var score = (acf[lag] + 0.5 * acf[Math.Min(acf.Length - 1, 2 * lag)]) * prior;
            if (score > bestScore)
            {
                bestScore = score;
                bestLag = lag;
            }
        }

        if (bestLag == 0)
        {
            return null;
        }

        var coarse = 60.0 / (bestLag * hopSeconds);
        // 0.01 BPM is finer than any audible track-end drift yet cheap: comb is O(onset length).
        (double Bpm, double Phase, double Strength, double Background) best = (coarse, 0, double.NegativeInfinity, 0);

        void Consider(double bpm, double phase)
        {
            var score = Comb(onset, 60.0 / bpm / hopSeconds, phase);
            if (score > best.Strength)
            {
                best = (bpm, phase, score, best.Background);
            }
        }

        void Background(double bpm, double phaseStep)
        {
            var period = 60.0 / bpm / hopSeconds;
            var evidence = 0.0;
            var samples = 0;
            for (var phase = 0.0; phase < period; phase += phaseStep)
            {
                var score = Comb(onset, period, phase);
                evidence += score;
                samples++;
                if (score > best.Strength)
                {
                    best = (bpm, phase, score, 0);
                }
            }

            if (best.Bpm == bpm)
            {
                best.Background = evidence / Math.Max(1, samples);
            }
        }

        // The fine search covers ±1.5% around the coarse tempo in 0.01 BPM steps, starting from a
        // rounded value.
        for (var candidate = Math.Round(coarse * 0.985, 2); candidate <= coarse * 1.015; candidate += 0.01)
        {
            Background(candidate, 1);
        }

        var period = 60.0 / best.Bpm / hopSeconds;
        for (var candidatePhase = best.Phase - 1; candidatePhase <= best.Phase + 1; candidatePhase += 0.1)
        {
            Consider(best.Bpm, candidatePhase);
        }

        var confidence = best.Background > 0 ? best.Strength / best.Background : 0;
        // Below a 4:1 comb-to-background ratio the tempo is treated as unsupported, and no grid is
        // returned.
        if (confidence < 4)
        {
            return null;
        }

        // A metronomic recording should not freeze an estimated percussion period. Only
        // project backwards to the beat nearest the analysed start; never run past the
        // start of existing material. Tiny projected drift is estimator noise.
        var snapped = Math.Round(best.Bpm);
        var tempo = Math.Abs(best.Bpm - snapped) < 0.03 ? snapped : Math.Round(best.Bpm, 2);
        // The offset is folded into one period, then converted from frames to seconds.
        var offset = ((best.Phase % period) + period) % period * hopSeconds;
        // An offset within 15 ms of a full beat is treated as zero.
        if (60.0 / tempo - offset < ChangeRatio)
        {
            offset = 0;
        }

        return new BeatGrid(tempo, offset, confidence);
    }

    /// <summary>Mean linearly interpolated onset over a phase arithmetic progression, the same measure by which a true tempo dominates.</summary>
    private static double Beats(float[] onset, double phase, double period, double from, double to)
    {
        var sum = 0.0;
        var count = 0;
        // The first point is the progression term at or after from.
        for (var t = phase + Math.Ceiling((from - phase) / period) * period; t < to; t += period)
        {
            // One frame is left at the end because interpolation reads the next frame.
            if (t < 0 || t >= onset.Length - 1)
            {
                continue;
            }

            var lower = (int)t;
            // Every terminal corresponds to a subframe beat between the stored onset and its successor.
            var fraction = t - lower;
            sum += onset[lower] + (onset[lower + 1] - onset[lower]) * fraction;
            count++;
        }

        return count <= 0 ? 0 : sum / count;
    }

    /// <summary>Mean onset height at beat positions δ + k·period, linearly interpolated between hops.</summary>
    private static double Comb(float[] onset, double period, double phase)
    {
        var sum = 0.0;
        var count = 0;
        for (var t = phase; t < onset.Length - 1; t += period)
        {
            if (t < 0)
            {
                continue;
            }

            var lower = (int)t;
            var fraction = t - lower;
            sum += onset[lower] + (onset[lower + 1] - onset[lower]) * fraction;
            count++;
        }

        return count <= 0 ? 0 : sum / count;
    }

    /// <summary>Spectral flux per hop: only energy *arising* in each frequency counts, so sustained notes and vocals do not beat.</summary>
    private static float[]? Onsets(AudioEngine engine, ulong sampleId, SampleInfo info, double fromSeconds, double toSeconds, out double hopSeconds)
    {
        var sampleRate = info.SampleRate;
        // A hop of about 5 ms gives 200 onset frames per second; at 44100 Hz that is 221 samples.
        var hop = Math.Max(1, (int)Math.Round(sampleRate / 200.0));
        hopSeconds = hop / (double)sampleRate;
        var total = (long)info.Frames;
        var start = Math.Clamp((long)(fromSeconds * sampleRate), 0, total);
        // Analysis is capped at 240 seconds from the start, and end is never earlier than start.
        var end = Math.Clamp((long)(toSeconds * sampleRate), start, Math.Min(total, start + (long)(MaxSeconds * sampleRate)));
        var frames = (int)((end - start) / hop);
        if (frames < 8)
        {
            return null;
        }

        // One-pole low-pass coefficients; the 200 Hz and 2000 Hz filters split the signal into
        // low, mid and high bands.
        double Coefficient(double hz) => 1 - Math.Exp(-2 * Math.PI * hz / sampleRate);
        var fastCoefficient = Coefficient(200);
        var slowCoefficient = Coefficient(2000);
        var low = 0.0;
        var high = 0.0;
        // Three bands preserve the low/mid/high decomposition while leaving percussion onsets separable.
        var bands = new double[3, frames];
        var audio = new float[1 << 16];
        var scratch = new float[audio.Length];
        for (long frame = start; frame < start + (long)frames * hop; frame += audio.Length)
        {
            var count = (int)Math.Min(audio.Length, start + (long)frames * hop - frame);
            // Channels are summed into a mono average; the buffer is cleared because a read may
            // return fewer than count frames.
            Array.Clear(audio, 0, count);
            for (var channel = 0; channel < Math.Max(1, info.Channels); channel++)
            {
                var read = engine.ReadFrames(sampleId, channel, frame, scratch.AsSpan(0, count));
                for (var i = 0; i < read; i++)
                {
                    audio[i] += scratch[i] / Math.Max(1, info.Channels);
                }
            }

            for (var i = 0; i < count; i++)
            {
                var sample = audio[i];
                low += fastCoefficient * (sample - low);
                high += slowCoefficient * (sample - high);
                var position = (int)((frame - start + i) / hop);
                bands[0, position] += low * low;
                bands[1, position] += (high - low) * (high - low);
                bands[2, position] += (sample - high) * (sample - high);
            }
        }

        var decibels = new double[] { 1.0, 0.7, 0.5 };
        var log = new double[frames];
        for (var band = 0; band < 3; band++)
        {
            for (var i = 1; i < frames; i++)
            {
                // Log energy difference per band; the 1e-10 floor avoids the log of zero on
                // silence.
                var change = Math.Log10(bands[band, i] / hop + 1e-10) - Math.Log10(bands[band, i - 1] / hop + 1e-10);
                // Only rises count, so falling energy never cancels an onset.
                if (change > 0)
                {
                    log[i] += decibels[band] * change;
                }
            }
        }

        var onset = new float[frames];
        // Mean subtraction over ±0.25 s removes the slowly varying level, leaving the peaks.
        var width = Math.Max(1, (int)(0.25 / hopSeconds));
        var sum = 0.0;
        var tail = 0;
        var head = -1;
        for (var i = 0; i < frames; i++)
        {
            while (head < Math.Min(frames - 1, i + width))
            {
                sum += log[++head];
            }

            while (tail < i - width)
            {
                sum -= log[tail++];
            }

            // Negative values are clamped, so the curve is never below zero.
            onset[i] = (float)Math.Max(0, log[i] - sum / (head - tail + 1));
        }

        return onset;
    }
}
