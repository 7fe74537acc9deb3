/*
 * Measures a stereo mix in one streaming pass and packs the results into an immutable record. Each
 * of the three entry points wraps its source in a callback that fills an interleaved float block
 * and returns the frames read, zero meaning the end, and hands it to Analyze. Analyze feeds every
 * block to the loudness meter and the optional listener, accumulates time-domain sums and Goertzel
 * hum filters per sample, and runs non-overlapping Hann-windowed FFT frames for the spectrum, band
 * peaks and band correlations. Shifted rescales finished results for a gain change without reading
 * the audio again.
 */
using System.Numerics;
using System.Buffers.Binary;
using AlsaFen.Core.External;

namespace AlsaFen.Core.Mastering;

/// <summary>Loudness, spectrum and stereo measurements of a stereo mix.</summary>
public sealed record MixAnalysis(
    /// <summary>Integrated loudness (LUFS).</summary>
    double IntegratedLufs,
    /// <summary>True peak (dBFS).</summary>
    double TruePeakDb,
    /// <summary>Loudness range (LU).</summary>
    double LoudnessRange,
    /// <summary>Length in seconds.</summary>
    double Seconds,
    /// <summary>Third-octave bands of the average power spectrum, in dB.</summary>
    double[] SpectrumDb,
    /// <summary>Per band of <see cref="Splits"/>, the 95th percentile of the frame power in dB.</summary>
    double[] BandPeakDb,
    /// <summary>Correlation below <see cref="LowCorrelationHz"/>. -1 is mono-incompatible bass.</summary>
    double LowCorrelation,
    /// <summary>Whole-track correlation of the samples.</summary>
    double Correlation)
{
    /// <summary>Upper edge of <see cref="LowCorrelation"/>.</summary>
    public const double LowCorrelationHz = 150;

    /// <summary>Correlation per band of <see cref="CorrelationSplits"/>; NaN for a silent band.</summary>
    public double[] BandCorrelations { get; init; }

    /// <summary>Mean square per channel.</summary>
    public double LeftPower { get; init; }
    public double RightPower { get; init; }

    /// <summary>Share of the power below <see cref="RumbleHz"/>.</summary>
    public double SubShare { get; init; }

    /// <summary>Mean of (L+R)/2.</summary>
    public double DcOffset { get; init; }

    /// <summary>Mains frequency, 50 or 60 Hz, whose first three harmonics stand out. Zero without one.</summary>
    public double HumHz { get; init; }

    /// <summary>How far the weakest of those harmonics stands above the power <see cref="HumBeside"/> Hz
    /// higher, in dB. Zero without one.</summary>
    public double HumDb { get; init; }

    /// <summary>Below this the power counts towards <see cref="SubShare"/>.</summary>
    public const double RumbleHz = 25;

    /// <summary>Offset in Hz of the reference beside each hum harmonic.</summary>
    public const double HumBeside = 7.5;

    /// <summary>
    /// Samples per FFT frame; Fft needs a power of two, and each read asks for at most this many
    /// stereo frames.
    /// </summary>
    public const int FrameSize = 4096;

    /// <summary>
    /// A NaN or infinite loudness counts as silent, as does anything below -70 LUFS.
    /// </summary>
    public bool IsSilent => !double.IsFinite(IntegratedLufs) || IntegratedLufs < -70;

    /// <summary>Band edges in Hz: four splits, five bands from sub-bass to air.</summary>
    public static readonly double[] Splits = [120, 500, 2500, 8000];

    /// <summary>Band edges in Hz for <see cref="BandCorrelations"/>.</summary>
    public static readonly double[] CorrelationSplits = [150, 4000];

    /// <summary>Mains frequencies in Hz.</summary>
    public static readonly double[] HumBases = [50, 60];

    /// <summary>The analysis as if the mix were <paramref name="db"/> louder.</summary>
    public MixAnalysis Shifted(double db) => db == 0 ? this : this with
    {
        IntegratedLufs = IntegratedLufs + db,
        TruePeakDb = TruePeakDb + db,
        SpectrumDb = SpectrumDb.Select(v => v + db).ToArray(),
        BandPeakDb = BandPeakDb.Select(v => v + db).ToArray(),
        LeftPower = LeftPower * Math.Pow(10, db / 10),
        RightPower = RightPower * Math.Pow(10, db / 10),
        DcOffset = DcOffset * Math.Pow(10, db / 20)
    };

    /// <summary>Streams a 32-bit float stereo WAV.</summary>
    public static MixAnalysis FromWav(string path,
        CancellationToken cancel = default, IMixAnalysisListener? listener = null)
    {
        // The stream is disposed when the analysis returns.
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        // ReadHeader leaves the stream at the first sample of the data chunk, and remaining counts
        // stereo frames still owed by that chunk; the lambda decrements it, so anything after the
        // chunk is never read as audio.
        var (rate, remaining) = ReadHeader(input);
        // Grown on demand to eight bytes per requested frame, two 32-bit floats, and reused across
        // calls.
        byte[] bytes = [];
        return Analyze(rate, remaining, (buffer, count) =>
        {
            int want = (int)Math.Min(count, remaining);
            if (want <= 0)
                return 0;
            if (bytes.Length < want * 8)
                bytes = new byte[want * 8];
            // A short read at end of file is allowed; dividing by eight drops any incomplete
            // trailing frame, and the lambda then returns fewer frames than asked.
            int n = input.ReadAtLeast(bytes.AsSpan(0, want * 8), want * 8, throwOnEndOfStream: false) / 8;
            for (int i = 0; i < n * 2; i++)
                buffer[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 4));
            remaining -= n;
            return n;
        }, cancel, listener);
    }

    /// <summary>Interleaved stereo already in memory.</summary>
    public static MixAnalysis FromSamples(float[] stereo, uint rate,
        IMixAnalysisListener? listener = null)
    {
        // Counts frames, not floats; an odd trailing sample in the array is ignored because the
        // length is halved. This path takes no cancellation token.
        int position = 0;
        return Analyze(rate, stereo.Length / 2, (buffer, count) =>
        {
            int n = Math.Min(count, stereo.Length / 2 - position);
            Array.Copy(stereo, position * 2, buffer, 0, n * 2);
            position += n;
            return n;
        }, listener: listener);
    }

    /// <summary>Reads one channel from frame <paramref name="at"/> into the buffer and returns the
    /// frames read.</summary>
    public delegate int ChannelReader(int channel, long at, Span<float> buffer);

    /// <summary>Analyses a source read channel by channel; a mono source is used for both sides.</summary>
    public static MixAnalysis FromChannels(uint rate, long frames, int channels, ChannelReader read,
        CancellationToken cancel = default, IMixAnalysisListener? listener = null)
    {
        long position = 0;
        float[] left = [];
        float[] right = [];
        return Analyze(rate, frames, (buffer, count) =>
        {
            // want caps each request at the frames left, so the reader is never asked for frames
            // past the end.
            int want = (int)Math.Min(count, frames - position);
            if (want <= 0)
                return 0;
            // One scratch array per channel, grown to the largest request and reused.
            if (left.Length < want)
            {
                left = new float[want];
                right = new float[want];
            }
            int n = read(0, position, left.AsSpan(0, want));
            // If the channels return different counts only the shorter common run is used, and the
            // next read restarts both from there; a mono source copies left into right, so both
            // sides match and correlate at 1.
            if (channels > 1)
                n = Math.Min(n, read(1, position, right.AsSpan(0, want)));
            else
                left.AsSpan(0, n).CopyTo(right);
            for (int i = 0; i < n; i++)
            {
                buffer[2 * i] = left[i];
                buffer[2 * i + 1] = right[i];
            }
            position += n;
            return n;
        }, cancel, listener);
    }

    /// <summary>
    /// Normalised correlation c / sqrt(a·b) of a cross sum and two power sums; if either power is
    /// at most 1e-12 it returns 1, so silence counts as fully correlated. For example c = -1 with a
    /// = b = 1 gives -1.
    /// </summary>
    internal static double Ratio(double c, double a, double b)
    {
        if (a <= 1e-12 || b <= 1e-12)
            return 1;
        return c / Math.Sqrt(a * b);
    }

    /// <summary>
    /// Pulls blocks through read until it returns zero or a block shorter than half a frame; each
    /// block holds 2 * n interleaved floats.
    /// </summary>
    static MixAnalysis Analyze(uint rate, long frames, Func<float[], int, int> read,
        CancellationToken cancel = default, IMixAnalysisListener? listener = null)
    {
        var meter = new LoudnessMeter(rate, true);
        const int size = FrameSize;
        var window = new double[size];
        double gain = 0;
        for (int i = 0; i < size; i++)
        {
            // Hann window; its sum, gain, is the coherent gain used to turn FFT magnitudes back
            // into sine amplitudes.
            window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (size - 1));
            gain += window[i];
        }
        var average = new double[size / 2 + 1];
        // Per-frame spectrum for the listener, allocated only when one is attached and overwritten
        // each frame.
        var frame = listener == null ? null : new double[size / 2 + 1];
        double sum = 0, cross = 0, left = 0, right = 0, rumble = 0, lowCross = 0, lowLeft = 0, lowRight = 0, all = 0;
        var spectra = Enumerable.Range(0, Splits.Length + 1).Select(_ => new List<double>()).ToArray();
        var left2 = new Complex[size];
        var right2 = new Complex[size];
        var block = new float[size * 2];
        double[] bandCross = new double[CorrelationSplits.Length + 1];
        double[] bandLeft = new double[CorrelationSplits.Length + 1];
        double[] bandRight = new double[CorrelationSplits.Length + 1];
        int frames2 = 0;
        // Bin spacing in Hz; at 48000 Hz it is 48000 / 4096 ≈ 11.72 Hz, so the 25 Hz rumble limit
        // takes bins 1 and 2 and the 150 Hz low-correlation limit takes bins 1 to 12.
        double bin = rate / (double)size;
        // Mains hum and its first three harmonics, each with a reference just above it.
        double[] centres = HumBases.SelectMany(f => new[] { 1, 2, 3 }.SelectMany(k => new[] { f * k, f * k + HumBeside })).ToArray();
        // Goertzel coefficient per centre; centres come in pairs of harmonic then reference,
        // ordered 50, 57.5, 100, 107.5, 150, 157.5, then the same for 60, which Hum indexes as
        // base * 6 + harmonic * 2.
        double[] coefficients = centres.Select(f => 2 * Math.Cos(2 * Math.PI * f / rate)).ToArray();
        // a and b hold each filter's last two outputs, driven by the recurrence below on the mid
        // signal (L+R)/2.
        var (a, b) = (new double[centres.Length], new double[centres.Length]);
        var humPower = new double[centres.Length];
        int run = 0;
        for (int at = 0, n; (n = read(block, size)) > 0; at += n)
        {
            cancel.ThrowIfCancellationRequested();
            meter.Process(block.AsSpan(0, n * 2));
            listener?.Block(block.AsSpan(0, n * 2));
            for (int i = 0; i < n; i++)
            {
                // These time-domain sums cover every sample, including a final short block that
                // gets no FFT.
                double l = block[2 * i], r = block[2 * i + 1];
                cross += l * r;
                left += l * l;
                right += r * r;
                sum += l + r;
                double m = (l + r) / 2;
                for (int k = 0; k < centres.Length; k++)
                {
                    double next = m + coefficients[k] * a[k] - b[k];
                    (b[k], a[k]) = (a[k], next);
                }
                // Every rate samples, one second, each filter's power a² + b² − coeff·a·b is added
                // and its state cleared; one-second blocks resolve about 1 Hz, keeping a harmonic
                // apart from its reference 7.5 Hz away. A trailing partial second never reaches
                // humPower.
                if (++run == (int)rate)
                {
                    for (int k = 0; k < centres.Length; k++)
                    {
                        humPower[k] += a[k] * a[k] + b[k] * b[k] - coefficients[k] * a[k] * b[k];
                        a[k] = b[k] = 0;
                    }
                    run = 0;
                }
            }
            // A block under half a frame ends the loop without an FFT, so a reader returning a
            // short count before the end cuts the analysis off there.
            if (n < size / 2)
                break;
            for (int i = 0; i < size; i++)
            {
                // A block between half a frame and a full frame is zero-padded to the FFT size.
                left2[i] = new Complex(i < n ? block[2 * i] * window[i] : 0, 0);
                right2[i] = new Complex(i < n ? block[2 * i + 1] * window[i] : 0, 0);
            }
            Fft(left2);
            Fft(right2);
            var bands = new double[Splits.Length + 1];
            double frameSum = 0;
            // Bin 0 is skipped, so average[0] stays zero.
            for (int i = 1; i <= size / 2; i++)
            {
                // 2 / gain scales a magnitude to the amplitude of a sine in that bin, and (lm² +
                // rm²) / 4 is that sine's mean square averaged over both channels.
                double lm = left2[i].Magnitude * 2 / gain, rm = right2[i].Magnitude * 2 / gain;
                double power = (lm * lm + rm * rm) / 4;
                frameSum += power;
                average[i] += power;
                all += power;
                if (i * bin < RumbleHz)
                    rumble += power;
                if (frame != null)
                    frame[i] = power;
                double frequency = i * bin;
                int band = 0;
                // The band index is the number of splits at or below the frequency: 1000 Hz passes
                // 120 and 500 and stops at 2500, giving band 2.
                while (band < Splits.Length && frequency >= Splits[band])
                    band++;
                bands[band] += power;
                int correlationBand = frequency < CorrelationSplits[0] ? 0
                    : frequency < CorrelationSplits[1] ? 1 : 2;
                // The real part of L·conj(R) summed over bins, set against the summed squared
                // magnitudes, gives through Ratio the correlation within each band.
                bandCross[correlationBand] += (left2[i] * Complex.Conjugate(right2[i])).Real;
                bandLeft[correlationBand] += left2[i].Magnitude * left2[i].Magnitude;
                bandRight[correlationBand] += right2[i].Magnitude * right2[i].Magnitude;
                if (frequency < LowCorrelationHz)
                {
                    lowCross += (left2[i] * Complex.Conjugate(right2[i])).Real;
                    lowLeft += left2[i].Magnitude * left2[i].Magnitude;
                    lowRight += right2[i].Magnitude * right2[i].Magnitude;
                }
            }
            if (frame != null)
                listener!.Frame(frame, bin);
            // Frames whose total power is at most 1e-8 are left out of the band-level lists,
            // though they still count in the averaged spectrum.
            if (frameSum > 1e-8)
                for (int i = 0; i < bands.Length; i++)
                    spectra[i].Add(10 * Math.Log10(Math.Max(1e-12, bands[i] / 1.5)));
            frames2++;
        }
        meter.Finish();
        if (frames2 > 0)
            for (int i = 0; i < average.Length; i++)
                average[i] /= frames2;
        // True peak is floored at 1e-9, so a zero peak reports -180 dB; a band whose list is empty
        // reports -90.
        return new MixAnalysis(meter.Integrated, 20 * Math.Log10(Math.Max(1e-9, meter.TruePeak)),
            meter.LoudnessRange, frames / (double)rate, ThirdOctaveAnalyzer.Bands(average, rate),
            spectra.Select(list => list.Count == 0 ? -90 : Percentile(list, 0.95)).ToArray(),
            Ratio(lowCross, lowLeft, lowRight), Ratio(cross, left, right))
        {
            // A band with either channel's power at or below 1e-6 is NaN, unlike the fallback of 1
            // that Ratio gives the low and whole-track values.
            BandCorrelations = Enumerable.Range(0, CorrelationSplits.Length + 1)
                .Select(b => bandLeft[b] > 1e-6 && bandRight[b] > 1e-6
                    ? Ratio(bandCross[b], bandLeft[b], bandRight[b]) : double.NaN)
                .ToArray(),
            LeftPower = frames > 0 ? left / frames : 0,
            RightPower = frames > 0 ? right / frames : 0,
            SubShare = all > 1e-12 ? rumble / all : 0,
            DcOffset = frames > 0 ? sum / (2 * frames) : 0,
            HumHz = Hum(humPower).Hz,
            HumDb = Hum(humPower).Db
        };
    }

    /// <summary>
    /// For each mains base, takes the weakest of its three harmonic-to-reference ratios in dB, a
    /// harmonic or reference too small counting as 0 dB, and keeps the base whose weakest ratio is
    /// largest above zero. Ratios of 12, 9 and 15 dB at 50 Hz against 4, 6 and 3 dB at 60 Hz give
    /// (50, 9.0).
    /// </summary>
    static (double Hz, double Db) Hum(double[] power)
    {
        double hz = 0, db = 0;
        for (int b = 0; b < HumBases.Length; b++)
        {
            double worst = Enumerable.Range(0, 3)
                .Select(k => power[b * 6 + k * 2] is > 1e-12 and var h && power[b * 6 + k * 2 + 1] is > 1e-15 and var s
                    ? 10 * Math.Log10(h / s) : 0)
                .Min();
            // Strict comparison: a tie keeps the earlier base, and a worst ratio of zero or less
            // leaves the result at (0, 0).
            if (worst > db)
                (hz, db) = (HumBases[b], Math.Round(worst, 1));
        }
        return (hz, db);
    }

    /// <summary>
    /// Nearest-rank percentile that sorts the list in place; with 21 values and q = 0.95 the index
    /// is round(19) = 19.
    /// </summary>
    static double Percentile(List<double> values, double q)
    {
        values.Sort();
        return values[Math.Clamp((int)Math.Round(q * (values.Count - 1)), 0, values.Count - 1)];
    }

    internal static (uint Rate, long Frames) ReadHeader(Stream input)
    {
        // Checks the RIFF tag and the WAVE form type, skipping the four-byte RIFF size between
        // them.
        Span<byte> header = stackalloc byte[12];
        input.ReadExactly(header);
        if (!header[..4].SequenceEqual("RIFF"u8) || !header[8..].SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Not a WAV file.");
        uint rate = 0;
        int channels = 0, bits = 0, format = 0;
        Span<byte> chunk = stackalloc byte[8];
        Span<byte> fmt = stackalloc byte[40];
        // Walks chunks until data, seeking past unknown ones plus a pad byte for odd sizes, so the
        // stream must be seekable; a data chunk before any fmt chunk fails the format check.
        while (true)
        {
            input.ReadExactly(chunk);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
            if (chunk[..4].SequenceEqual("fmt "u8))
            {
                if (size < 16)
                    throw new InvalidDataException("Malformed fmt chunk.");
                // At most 40 bytes of fmt are kept; the rest is seeked over.
                int length = (int)Math.Min(size, (uint)fmt.Length);
                input.ReadExactly(fmt[..length]);
                if (size > length)
                    input.Seek(size - length, SeekOrigin.Current);
                format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
                rate = BinaryPrimitives.ReadUInt32LittleEndian(fmt[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);
                // For WAVE_FORMAT_EXTENSIBLE the actual format code is the first two bytes of the
                // sub-format GUID at offset 24.
                if (format == 0xFFFE && size >= 26)
                    format = BinaryPrimitives.ReadUInt16LittleEndian(fmt[24..]);
            }
            else if (chunk[..4].SequenceEqual("data"u8))
            {
                if (format != 3 || channels != 2 || bits != 32)
                    throw new InvalidDataException("Expected a 32-bit float stereo WAV.");
                if (rate == 0)
                    throw new InvalidDataException("Malformed fmt chunk.");
                // size / 8 converts data bytes to stereo 32-bit frames.
                return (rate, size / 8);
            }
            else
                input.Seek(size + (size & 1), SeekOrigin.Current);
        }
    }

    /// <summary>
    /// In-place iterative radix-2 FFT with a negative exponent; the length must be a power of two.
    /// </summary>
    static void Fft(Complex[] data)
    {
        int n = data.Length;
        // Bit-reversal permutation: j tracks i with its bits reversed, incremented from the top
        // bit, and i < j swaps each pair once.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            if (i < j)
                (data[i], data[j]) = (data[j], data[i]);
        }
        // Butterfly passes of doubling span, the twiddle w stepping by e^(−2πi/size).
        for (int size = 2; size <= n; size <<= 1)
        {
            var step = Complex.FromPolarCoordinates(1, -2 * Math.PI / size);
            for (int i = 0; i < n; i += size)
            {
                var w = Complex.One;
                for (int k = 0; k < size / 2; k++)
                {
                    var a = data[i + k];
                    var b = data[i + k + size / 2] * w;
                    data[i + k] = a + b;
                    data[i + k + size / 2] = a - b;
                    w *= step;
                }
            }
        }
    }
}
