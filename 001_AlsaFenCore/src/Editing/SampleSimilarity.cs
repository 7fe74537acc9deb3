/*
 * SampleSimilarity turns audio into a 64-float timbre vector, and SampleEmbedding compares two
 * such vectors. The engine overload averages every channel into one mono buffer of at most 288,000
 * frames and passes it to the span overload. The span overload takes level and zero-crossing
 * statistics, then slides a Hann-windowed 2048-point FFT in 1024-sample hops and sums per-frame
 * spectral measures. It then averages them into 32 mel shares, 12 cepstral coefficients and 20
 * clamped spectral and envelope scalars. Finally it scales the vector to unit length, which lets
 * CosineSimilarity use a plain dot product.
 */
using System;
using System.Linq;
using System.Numerics;
using AlsaFen.Engine;

namespace AlsaFen.Core.Editing;

/// <summary>64-axis timbre embedding for one-shot matching. Cosine similarity is signed; negative substitutes are poor substitutes.</summary>
/// <param name="Vector">Dimensional feature vector representing timbral information.</param>
public sealed record SampleEmbedding(float[] Vector)
{
    /// <summary>The number of feature axes in the timbre embedding.</summary>
    public const int Dimensions = 64;

    /// <summary>Computes the cosine similarity between this embedding and another.</summary>
    /// <param name="other">The other embedding to compare against.</param>
    /// <returns>A similarity score clamped between 0 and 1.</returns>
    public double CosineSimilarity(SampleEmbedding other)
    {
        // Norms are not divided out, so this dot product equals cosine similarity only for
        // unit-length vectors such as those ExtractEmbedding produces. An all-zero embedding
        // scores 0 against anything.
        if (Vector.Length != Dimensions || other.Vector.Length != Dimensions)
            return 0.0;

        double dot = 0.0;
        for (int i = 0; i < Dimensions; i++)
            dot += Vector[i] * other.Vector[i];

        // Negative dot products clamp to 0, so opposed vectors score the same as orthogonal ones.
        // For example, -0.3 becomes 0, and 0.87 becomes 87 in MatchPercentage.
        return Math.Clamp(dot, 0.0, 1.0);
    }

    /// <summary>Computes a whole percentage match based on cosine similarity.</summary>
    /// <param name="other">The other embedding to compare against.</param>
    /// <returns>An integer percentage representing timbral match.</returns>
    public int MatchPercentage(SampleEmbedding other)
        => (int)Math.Round(CosineSimilarity(other) * 100.0);
}

/// <summary>Extracts a 64-axis timbre embedding from an imported sample. The axes are deliberately interpretable so the prompt can tell the model HOW two things differ, not just that they do.</summary>
public static class SampleSimilarity
{
    /// <summary>
    /// ComputeFft is radix-2, so this size must stay a power of two. A hop of half the FFT size
    /// gives 50% frame overlap.
    /// </summary>
    public const int FftSize = 2048;
    public const int HopSize = 1024;
    /// <summary>
    /// The mel shares fill features 0..31 and the cepstral coefficients fill 32..43, leaving
    /// exactly 20 slots for the scalars from index 44.
    /// </summary>
    public const int MelBands = 32;
    public const int MfccCount = 12;

    public static SampleEmbedding ExtractEmbedding(AudioEngine engine, ulong sampleId, SampleInfo info)
    {
        // A channel count of zero is treated as one, so the division in the mixing loop never
        // divides by zero.
        int channels = Math.Max(1, info.Channels);
        long frames = (long)info.Frames;
        if (frames < 128) return EmptyEmbedding();

        // analyze at most 3 s at 96 kHz — beyond that a one-shot has told us what it is
        int total = (int)Math.Min(frames, 288_000L);
        // The mono buffer starts at zero and accumulates each channel scaled by 1/channels, so it
        // ends up holding the channel average.
        var mono = new float[total];
        var buffer = new float[65536];
        for (int ch = 0; ch < channels; ch++)
        {
            int pos = 0;
            while (pos < total)
            {
                int want = Math.Min(buffer.Length, total - pos);
                // A short read leaves the unread positions at zero. pos still advances by want, so
                // the gap stays silent rather than being retried.
                int got = engine.ReadFrames(sampleId, ch, pos, buffer.AsSpan(0, want));
                for (int i = 0; i < got; i++) mono[pos + i] += buffer[i] / channels;
                pos += want;
            }
        }

        return ExtractEmbedding(mono, info.SampleRate);
    }

    public static SampleEmbedding ExtractEmbedding(ReadOnlySpan<float> mono, double sampleRate)
    {
        // This is the same 128-sample floor as the engine overload, so callers of either overload
        // get the zero embedding for very short input.
        if (mono.Length < 128 || sampleRate <= 0) return EmptyEmbedding();

        var features = new float[SampleEmbedding.Dimensions];

        // ── time-domain features
        int n = mono.Length;
        double sumSq = 0, zeroCrossings = 0;
        float peak = 0;
        for (int i = 0; i < n; i++)
        {
            float v = mono[i];
            float a = Math.Abs(v);
            if (a > peak) peak = a;
            sumSq += v * (double)v;
            // A sample of exactly zero counts as non-negative, so only a true sign change between
            // neighbouring samples adds a crossing.
            if (i > 0 && ((mono[i] >= 0f && mono[i - 1] < 0f) || (mono[i] < 0f && mono[i - 1] >= 0f)))
                zeroCrossings++;
        }

        double rms = Math.Sqrt(sumSq / n);
        if (rms < 1e-6 || peak < 1e-5) return EmptyEmbedding(); // silence has no timbre

        // This is a symmetric Hann window, because the N-1 denominator makes both end samples
        // zero.
        var window = new float[FftSize];
        for (int i = 0; i < FftSize; i++)
            window[i] = (float)(0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / (FftSize - 1)));

        // The filters span 30 Hz up to 20 kHz or Nyquist, whichever is lower. At a 32 kHz rate the
        // top is 16 kHz.
        var melFilterbank = CreateMelFilterbank(MelBands, FftSize, sampleRate, 30.0,
            Math.Min(20_000.0, sampleRate * 0.5));
        // Only full frames are counted. For n=10000, (7952/1024)+1 = 8 hops, so samples from 9216
        // on are never analysed. Input shorter than the FFT truncates to 0 and becomes a single
        // zero-padded frame.
        int hops = Math.Max(1, (n - FftSize) / HopSize + 1);
        var melEnergy = new double[MelBands];
        var melLog = new double[MelBands];
        var buffer = new Complex[FftSize];
        var spectrum = new double[FftSize / 2 + 1];
        var magnitudes = new double[FftSize / 2 + 1];
        var previous = new double[FftSize / 2 + 1];
        var centroidSum = 0.0; var rolloff85Sum = 0.0; var rolloff95Sum = 0.0; var concentrationSum = 0.0;
        var flatnessSum = 0.0; var crestSum = 0.0; var changeSum = 0.0;
        var lowSum = 0.0; var midSum = 0.0;
        var highSum = 0.0; var presenceSum = 0.0; int analyzedHops = 0;
        // Despite its name, this is the Nyquist frequency. Every frequency feature below is
        // divided by it to land in 0..1.
        double hz4 = sampleRate * 0.5;

        for (int h = 0; h < hops; h++)
        {
            int offset = h * HopSize;
            if (offset >= n) break;
            for (int i = 0; i < FftSize; i++)
            {
                int p = offset + i;
                float sample = p < n ? mono[p] : 0f; // last bins are zero padding, not missing data
                buffer[i] = new Complex(sample * window[i], 0.0);
            }
            ComputeFft(buffer);

            double frameEnergy = 0;
            // spectrum holds power and magnitudes holds amplitude for bins 0..1024. frameEnergy
            // includes the DC bin.
            for (int k = 0; k <= FftSize / 2; k++)
            {
                double real = buffer[k].Real, imaginary = buffer[k].Imaginary;
                double squared = real * real + imaginary * imaginary;
                spectrum[k] = squared;
                magnitudes[k] = Math.Sqrt(squared);
                frameEnergy += squared;
            }
            // Silent frames are excluded from every average, and they do not replace the previous
            // spectrum used by the change measure.
            if (frameEnergy < 1e-12) continue;
            analyzedHops++;

            // mel energies and log energies
            for (int m = 0; m < MelBands; m++)
            {
                var (startBin, _, weights) = melFilterbank[m];
                double bandEnergy = 0;
                for (int i = 0; i < weights.Length; i++)
                {
                    int bin = startBin + i;
                    if (bin <= FftSize / 2) bandEnergy += spectrum[bin] * weights[i];
                }
                melEnergy[m] += bandEnergy;
                // The log energy is floored at 1e-12 so an empty band adds a finite value rather
                // than negative infinity. These averaged logs feed the cepstral step.
                melLog[m] += Math.Log(Math.Max(1e-12, bandEnergy));
            }

            // spectral centroid
            double totalEnergy = 0, weightedMagnitudeSum = 0;
            // The DC bin is skipped. Bin k sits at k*rate/2048, so bin 100 at 48 kHz is 2343.75
            // Hz. Despite its name, totalEnergy sums magnitudes, not power.
            for (int k = 1; k <= FftSize / 2; k++)
            {
                double freq = k * sampleRate / FftSize;
                totalEnergy += magnitudes[k];
                weightedMagnitudeSum += freq * magnitudes[k];
            }
            double centroidFrame = totalEnergy > 1e-12 ? weightedMagnitudeSum / totalEnergy : 0;
            centroidSum += centroidFrame / hz4; // Nyquist-normalized 0..1

            // spectral spread around centroid
            double spread = 0;
            for (int k = 1; k <= FftSize / 2; k++)
            {
                double freq = k * sampleRate / FftSize;
                double dev = freq - centroidFrame;
                spread += dev * dev * magnitudes[k];
            }
            // The spread is the magnitude-weighted standard deviation around this frame's
            // centroid.
            double spreadFrame = totalEnergy > 1e-12 ? Math.Sqrt(spread / totalEnergy) : 0;
            concentrationSum += spreadFrame / hz4;

            // spectral rolloff (85% and 95% points)
            double accumulated = 0;
            // Each rolloff stays at Nyquist unless the cumulative power reaches its threshold
            // first.
            double rolloff85f = hz4, rolloff95f = hz4;
            bool found85 = false, found95 = false;
            double thr85 = frameEnergy * 0.85, thr95 = frameEnergy * 0.95;
            for (int k = 0; k <= FftSize / 2; k++)
            {
                accumulated += spectrum[k];
                if (!found85 && accumulated >= thr85)
                {
                    rolloff85f = k * sampleRate / FftSize;
                    found85 = true;
                }
                if (!found95 && accumulated >= thr95)
                {
                    rolloff95f = k * sampleRate / FftSize;
                    found95 = true;
                    // The 95% threshold is never below the 85% one, so by the time it is reached
                    // the 85% point is already set and the scan can stop.
                    break;
                }
            }
            rolloff85Sum += rolloff85f / hz4;
            rolloff95Sum += rolloff95f / hz4;

            // spectral flatness (geometric mean / arithmetic mean)
            double logSum = 0, linearSum = 0;
            int denominatorCount = FftSize / 2;
            for (int k = 1; k <= FftSize / 2; k++)
            {
                // The tiny offset keeps Log finite for empty bins. The ratio approaches 1 for
                // noise-like frames and 0 for tonal ones.
                double eps = spectrum[k] + 1e-14;
                logSum += Math.Log(eps);
                linearSum += eps;
            }
            double geoMean = Math.Exp(logSum / denominatorCount);
            double ariMean = linearSum / denominatorCount;
            double flatness = ariMean > 1e-14 ? geoMean / ariMean : 0;
            flatnessSum += Math.Clamp(flatness, 0, 1);

            // spectral crest (peak / mean magnitude)
            double peakMag = 0;
            for (int k = 1; k <= FftSize / 2; k++)
                if (magnitudes[k] > peakMag) peakMag = magnitudes[k];
            // The mean magnitude over bins 1..N/2, the crest ratio's
            // denominator.
            double meanMagnitude = totalEnergy / denominatorCount;
            // A crest of 10 maps to 0.5 on the next line, and anything from 20 upward saturates at
            // 1.
            double crestFrame = meanMagnitude > 1e-12 ? peakMag / meanMagnitude : 1.0;
            crestSum += Math.Clamp(crestFrame / 20.0, 0, 1);

            // spectral change (frame-to-frame difference)
            if (analyzedHops > 1)
            {
                double diff = 0;
                for (int k = 0; k <= FftSize / 2; k++)
                {
                    double d = magnitudes[k] - previous[k];
                    diff += d * d;
                }
                // This is the Euclidean distance between consecutive analysed magnitude spectra,
                // divided by the current frame's magnitude sum. The first analysed frame only
                // seeds previous.
                changeSum += Math.Sqrt(diff) / (totalEnergy + 1e-6);
            }
            // The copy happens after the comparison, so the next analysed frame is compared
            // against this one.
            Array.Copy(magnitudes, previous, magnitudes.Length);

            // low/mid/high/presence band split
            int lowEnd = Math.Min(FftSize / 2, (int)Math.Round(300.0 * FftSize / sampleRate));
            int midEnd = Math.Min(FftSize / 2, (int)Math.Round(1_200.0 * FftSize / sampleRate));
            int highEnd = Math.Min(FftSize / 2, (int)Math.Round(5_000.0 * FftSize / sampleRate));
            int presenceEnd = Math.Min(FftSize / 2, (int)Math.Round(12_000.0 * FftSize / sampleRate));

            // At 48 kHz the edges round to bins 13, 51, 213 and 512. Low covers bins [0,13), mid
            // [13,51), high [51,213), and presence covers 512 up to Nyquist.
            double lowEnergy = 0, midEnergy = 0, highEnergy = 0, presenceEnergy = 0;
            for (int k = 0; k < lowEnd; k++) lowEnergy += spectrum[k];
            for (int k = lowEnd; k < midEnd; k++) midEnergy += spectrum[k];
            for (int k = midEnd; k < highEnd; k++) highEnergy += spectrum[k];
            for (int k = presenceEnd; k <= FftSize / 2; k++) presenceEnergy += spectrum[k];

            // Each band is a share of the frame's total power, so the four shares together never
            // exceed 1.
            lowSum += lowEnergy / frameEnergy;
            midSum += midEnergy / frameEnergy;
            highSum += highEnergy / frameEnergy;
            presenceSum += presenceEnergy / frameEnergy;
        }

        // If every frame was silent, the zero embedding is returned, just as for silent input.
        if (analyzedHops == 0) return EmptyEmbedding();

        for (int m = 0; m < MelBands; m++)
        {
            melEnergy[m] /= analyzedHops;
            melLog[m] /= analyzedHops;
        }
        // Dividing by the total makes the 32 mel features sum to 1 before the final normalisation.
        double melSum = melEnergy.Sum();
        for (int m = 0; m < MelBands; m++)
            features[m] = (float)(melSum > 1e-12 ? melEnergy[m] / melSum : 0);

        // This is a DCT-II of the averaged log mel energies. Coefficient 0, the overall level, is
        // skipped, and the 12 results are scaled by 1/64.
        for (int c = 1; c <= MfccCount; c++)
        {
            double sum = 0;
            for (int m = 0; m < MelBands; m++)
                sum += melLog[m] * Math.Cos(Math.PI * c * (m + 0.5) / MelBands);
            features[MelBands + (c - 1)] = (float)(sum / (MelBands * 2.0));
        }

        int timbreBase = MelBands + MfccCount;
        features[timbreBase] = (float)Math.Clamp(centroidSum / analyzedHops, 0, 1);
        features[timbreBase + 1] = (float)Math.Clamp(concentrationSum / analyzedHops, 0, 1);
        features[timbreBase + 2] = (float)Math.Clamp(rolloff85Sum / analyzedHops, 0, 1);
        features[timbreBase + 3] = (float)Math.Clamp(rolloff95Sum / analyzedHops, 0, 1);
        features[timbreBase + 4] = (float)Math.Clamp(flatnessSum / analyzedHops, 0, 1);
        features[timbreBase + 5] = (float)Math.Clamp(crestSum / analyzedHops, 0, 1);
        // There is one fewer change comparison than analysed frames. Max(1, ...) keeps a
        // single-frame sample from dividing by zero.
        features[timbreBase + 6] = (float)Math.Clamp(changeSum / Math.Max(1, analyzedHops - 1), 0, 1);

        // Crossings per sample are doubled, so a rate of 0.25 gives 0.5 and anything from 0.5 per
        // sample up saturates.
        features[timbreBase + 7] = (float)Math.Clamp((double)zeroCrossings / n * 2.0, 0, 1);
        features[timbreBase + 8] = (float)Math.Clamp(lowSum / analyzedHops, 0, 1);
        features[timbreBase + 9] = (float)Math.Clamp(presenceSum / analyzedHops, 0, 1);

        // temporal/envelope
        int peakIdx = 0;
        // This finds the first sample whose magnitude equals the peak found in the opening pass,
        // so the match is exact.
        for (int i = 0; i < n; i++)
            if (Math.Abs(mono[i]) == peak) { peakIdx = i; break; }
        double timeToPeak = peakIdx / sampleRate;
        features[timbreBase + 10] = (float)Math.Clamp(timeToPeak / 0.5, 0, 1);
        // This is a log-time scale: 1 ms or less maps to 0, 10 ms to 1/3, and 1 s or more to 1.
        features[timbreBase + 11] = (float)Math.Clamp((Math.Log10(Math.Max(0.001, timeToPeak)) + 3.0) / 3.0, 0, 1);

        // Despite its name, this window covers the first 100 ms of the sample, or the whole sample
        // if it is shorter.
        int tail = Math.Min(n, (int)Math.Round(0.1 * sampleRate));
        double energyTail = 0;
        for (int i = 0; i < tail; i++) energyTail += mono[i] * (double)mono[i];
        double rmsTail = Math.Sqrt(energyTail / Math.Max(1, tail));
        double crestAmplitude = rmsTail > 1e-6 ? peak / rmsTail : 1;
        // A peak-to-RMS ratio of 1 maps to 0 and a ratio of 11 or more maps to 1.
        features[timbreBase + 12] = (float)Math.Clamp((crestAmplitude - 1) / 10.0, 0, 1);

        // temporal centroid of the energy
        double totalEnergyFrame = 0, centroidEnergyFrame = 0;
        for (int i = 0; i < n; i++)
        {
            double s = mono[i] * (double)mono[i];
            totalEnergyFrame += s;
            centroidEnergyFrame += (double)i / sampleRate * s;
        }
        // This is the energy-weighted mean time in seconds. The next line maps 1 s to 0.5.
        double temporalCentroid = totalEnergyFrame > 1e-12 ? centroidEnergyFrame / totalEnergyFrame : 0;
        features[timbreBase + 13] = (float)Math.Clamp(temporalCentroid / 2.0, 0, 1);

        int split = n / 2;
        double first = 0, last = 0;
        for (int i = 0; i < split; i++) first += mono[i] * (double)mono[i];
        for (int i = split; i < n; i++) last += mono[i] * (double)mono[i];
        // This is second-half energy over first-half energy. Any sample that is louder later reads
        // as 1 after the clamp.
        double energyZcr = first > 1e-12 ? last / first : 0;
        features[timbreBase + 14] = (float)Math.Clamp(energyZcr, 0, 1);

        // Blocks are 20 ms long but at least 32 samples, so 960 at 48 kHz. Any trailing partial
        // block is ignored, and with fewer than two blocks this feature stays 0.
        int decayLength = Math.Max(MelBands, (int)(0.02 * sampleRate));
        int frames = n / decayLength;
        if (frames > 1)
        {
            double logSum = 0, energySum = 0;
            for (int f = 0; f < frames; f++)
            {
                double local = 0;
                for (int i = 0; i < decayLength; i++)
                {
                    float v = mono[f * decayLength + i];
                    local += v * v;
                }
                local = local / decayLength + 1e-12;
                logSum += Math.Log(local);
                energySum += local;
            }
            double geometricMean = Math.Exp(logSum / frames);
            double arithmeticMean = energySum / frames;
            // The ratio of geometric to arithmetic mean of block energies is 1 for a steady level
            // and falls toward 0 as the level decays or varies.
            features[timbreBase + 15] = (float)Math.Clamp(geometricMean / arithmeticMean, 0, 1);
        }

        // durations and ratios
        double attackThreshold = peak * peak * 0.001;
        // This walks back from the last sample until one reaches 0.001 of the peak power, which is
        // 30 dB below peak. The next line maps 4 s to 1.
        int end = n - 1;
        while (end > 0 && mono[end] * mono[end] < attackThreshold) end--;
        double effectiveDuration = end / sampleRate;
        features[timbreBase + 16] = (float)Math.Clamp(effectiveDuration / 4.0, 0, 1);
        // rms is at least 1e-6 here because silent input returned earlier. A peak-to-RMS of 20 dB
        // maps to 0.5.
        double peakDb = rms > 1e-12 ? 20.0 * Math.Log10(peak / rms) : 0;
        features[timbreBase + 17] = (float)Math.Clamp(peakDb / 40.0, 0, 1);
        features[timbreBase + 18] = (float)Math.Clamp(highSum / analyzedHops, 0, 1);
        features[timbreBase + 19] = (float)Math.Clamp(midSum / analyzedHops, 0, 1);

        // Normalize for cosine invariance to loudness
        double magSq = 0;
        // Scaling to unit length is what lets CosineSimilarity treat its raw dot product as a
        // cosine.
        for (int i = 0; i < SampleEmbedding.Dimensions; i++) magSq += features[i] * (double)features[i];
        double magnitude = Math.Sqrt(magSq);
        if (magnitude > 1e-9)
            for (int i = 0; i < SampleEmbedding.Dimensions; i++) features[i] = (float)(features[i] / magnitude);
        return new SampleEmbedding(features);
    }

    /// <summary>
    /// An all-zero vector scores 0 against any embedding and is never normalised.
    /// </summary>
    private static SampleEmbedding EmptyEmbedding() => new(new float[SampleEmbedding.Dimensions]);

    private static (int StartBin, int EndBin, float[] Weights)[] CreateMelFilterbank(
        int numFilters, int fftSize, double sampleRate, double minFreq, double maxFreq)
    {
        static double HzToMel(double hz) => 2595.0 * Math.Log10(1.0 + hz / 700.0);
        static double MelToHz(double mel) => 700.0 * (Math.Pow(10.0, mel / 2595.0) - 1.0);

        double minMel = HzToMel(minFreq), maxMel = HzToMel(maxFreq);
        // numFilters+2 edge points are spaced evenly in mel. Filter m rises from point m, peaks at
        // m+1 and falls to m+2, so neighbouring triangles overlap by half.
        double melStep = (maxMel - minMel) / (numFilters + 1);
        var centres = new double[numFilters + 2];
        var fftBins = new int[numFilters + 2];
        for (int i = 0; i < numFilters + 2; i++)
        {
            double hz = MelToHz(minMel + i * melStep);
            centres[i] = hz;
            // Edges are rounded to the nearest FFT bin and clamped to 0..fftSize/2.
            fftBins[i] = (int)Math.Round(hz * fftSize / sampleRate);
            fftBins[i] = Math.Clamp(fftBins[i], 0, fftSize / 2);
        }

        var filterbank = new (int, int, float[])[numFilters];
        for (int m = 0; m < numFilters; m++)
        {
            int startBin = fftBins[m];
            int endBin = fftBins[m + 2];
            int centreBin = fftBins[m + 1];

            // keep each triangle at least one bin wide on either side of its centre
            centreBin = Math.Max(centreBin, startBin + 1);
            // Widening can push endBin past fftSize/2, which is why the mel loop checks each bin
            // before indexing the spectrum.
            endBin = Math.Max(endBin, centreBin + 1);

            // The weights are 0 at both ends and 1 at the centre. For start 10, centre 12 and end
            // 15 they are 0, 0.5, 1, 0.667, 0.333, 0.
            var weights = new float[endBin - startBin + 1];
            for (int k = startBin; k <= endBin; k++)
            {
                if (k < centreBin)
                    weights[k - startBin] = (float)(k - startBin) / (centreBin - startBin);
                else
                    weights[k - startBin] = (float)(endBin - k) / (endBin - centreBin);
            }
            filterbank[m] = (startBin, endBin, weights);
        }
        return filterbank;
    }

    /// <summary>
    /// This is an in-place iterative radix-2 forward FFT without scaling, so the buffer length must
    /// be a power of two.
    /// </summary>
    private static void ComputeFft(Complex[] buffer)
    {
        int n = buffer.Length;
        int i = 0;
        for (int j = 0; j < n - 1; j++)
        {
            // i holds the bit-reversed value of j. Swapping only when j < i exchanges each pair
            // once instead of twice.
            if (j < i)
            {
                (buffer[i], buffer[j]) = (buffer[j], buffer[i]);
            }
            // This increments i as a bit-reversed counter by clearing its high set bits and then
            // setting the next one.
            int k = n >> 1;
            while (k <= i)
            {
                i -= k;
                k >>= 1;
            }
            i += k;
        }

        for (int len = 2; len <= n; len <<= 1)
        {
            double angle = -2.0 * Math.PI / len;
            // This twiddle step for the current stage is e^(-2πi/len). w advances by repeated
            // multiplication instead of a fresh Cos and Sin per butterfly.
            var wlen = new Complex(Math.Cos(angle), Math.Sin(angle));
            for (int start = 0; start < n; start += len)
            {
                Complex w = Complex.One;
                for (int j = 0; j < len / 2; j++)
                {
                    Complex u = buffer[start + j];
                    Complex v = buffer[start + j + len / 2] * w;
                    buffer[start + j] = u + v;
                    buffer[start + j + len / 2] = u - v;
                    w *= wlen;
                }
            }
        }
    }
}
