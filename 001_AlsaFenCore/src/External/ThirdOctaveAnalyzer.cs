using System.Numerics;
using AlsaFen.Engine;

namespace AlsaFen.Core.External;

/// <summary>
/// Third-octave band levels of an engine track: a 4096-point Hann-windowed FFT of the left and of the right
/// signal, their powers summed per bin, then summed per band and expressed in dB.
/// </summary>
public sealed class ThirdOctaveAnalyzer
{
    public const int Size = 4096;

    // Nominal third-octave centers, 20 Hz to 20 kHz.
    public static readonly double[] Centers =
    {
        20, 25, 31.5, 40, 50, 63, 80, 100, 125, 160,
        200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600,
        2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000, 12500, 16000, 20000,
    };

    private readonly double _windowSum;
    private readonly float[] _left = new float[Size];
    private readonly float[] _right = new float[Size];
    private readonly Complex[] _fft = new Complex[Size];
    private readonly double[] _power = new double[Size / 2 + 1];
    private readonly double[] _window = new double[Size];

    public ThirdOctaveAnalyzer()
    {
        for (int i = 0; i < Size; i++)
        {
            // Hann window over Size - 1, so both ends are exactly zero. The sum is kept so
            // magnitudes can be normalized by the window's gain.
            _window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (Size - 1));
            _windowSum += _window[i];
        }
    }

    /// <summary>
    /// Third-octave band levels of the newest audio the track retains, null when it retains none. Also null
    /// when the read fails, for instance because the track goes away or the engine is disposed meanwhile.
    /// </summary>
    public double[]? Read(AudioEngine engine, ulong trackId)
    {
        int count;
        try
        {
            // The track fills at most Size samples per channel; count says how many are valid.
            count = engine.ReadTrackSignal(trackId, _left, _right);
        }
        catch (Exception ex) when (ex is EngineException or ObjectDisposedException or ArgumentException)
        {
            return null;
        }

        // Zero or a negative count means nothing was retained, so there is nothing to transform.
        if (count <= 0)
        {
            return null;
        }

        // Both channels add into the same power array, so it must start from zero for each read.
        Array.Clear(_power);
        Transform(_left, count);
        Transform(_right, count);
        return Bands(_power, engine.SampleRate);
    }

    /// <summary>
    /// Per-band levels in dB from a one-sided power spectrum (DC through Nyquist).
    /// </summary>
    public static double[] Bands(double[] power, double sampleRate)
    {
        int bins = power.Length;
        // power holds bins+1 entries from DC to Nyquist, so the FFT size is (bins - 1) * 2. With
        // 2049 bins at 48 kHz, each bin is 48000 / 4096, about 11.7 Hz.
        double binWidth = sampleRate / ((bins - 1) * 2d);
        var bands = new double[Centers.Length];
        for (int b = 0; b < Centers.Length; b++)
        {
            // Band edges a sixth of an octave either side of the center
            double low = Centers[b] / Math.Pow(2d, 1d / 6);
            double high = Centers[b] * Math.Pow(2d, 1d / 6);
            int first = (int)Math.Ceiling(low / binWidth);
            int last = (int)Math.Floor(high / binWidth);
            double sum = 0;
            // Bands at or above Nyquist can't be measured and read as the -90 floor.
            if (Centers[b] >= sampleRate / 2)
            {
                bands[b] = -90;
                continue;
            }

            if (last < first)
            {
                // Band narrower than one bin: its own bin
                sum = power[Math.Clamp((int)Math.Round(Centers[b] / binWidth), 1, bins - 1)];
            }
            else
            {
                // DC is skipped and the range is kept inside the spectrum.
                for (int bin = Math.Max(1, first); bin <= Math.Min(bins - 1, last); bin++)
                {
                    sum += power[bin];
                }

                // Hann smears a tone over about 1.5 bins of noise bandwidth, so the sum is divided
                // by that amount to undo it.
                sum /= 1.5;
            }

            // In dB, clamped to [-90, 6] and rounded to half a dB
            double db = 10 * Math.Log10(Math.Max(1e-12, sum));
            // Example: a power sum of 0.01 is -20 dB.
            bands[b] = Math.Round(Math.Clamp(db, -90, 6) * 2) / 2;
        }

        return bands;
    }

    /// <summary>
    /// Hann window, FFT, then power += mag² / 2 of the window-normalized magnitude for every bin from DC
    /// through Nyquist.
    /// </summary>
    private void Transform(float[] samples, int count)
    {
        // The newest `count` samples sit at the end of the frame; the slots before them are silence.
        int offset = Size - count;
        for (int i = 0; i < Size; i++)
        {
            // Audio is aligned to the end of the frame, so a short read pads zeros at the start.
            _fft[i] = new Complex((i >= offset ? samples[i - offset] : 0f) * _window[i], 0);
        }

        // In-place radix-2 FFT
        for (int i = 1, j = 0; i < Size; i++)
        {
            int bit = Size >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1)
            {
            }

            j ^= bit;
            if (i < j)
            {
                (_fft[i], _fft[j]) = (_fft[j], _fft[i]);
            }
        }

        for (int len = 2; len <= Size; len <<= 1)
        {
            var wlen = Complex.FromPolarCoordinates(1, -2 * Math.PI / len);
            for (int i = 0; i < Size; i += len)
            {
                var w = Complex.One;
                for (int k = 0; k < len / 2; k++)
                {
                    var u = _fft[i + k];
                    var v = _fft[i + k + len / 2] * w;
                    _fft[i + k] = u + v;
                    _fft[i + k + len / 2] = u - v;
                    w *= wlen;
                }
            }
        }

        for (int bin = 0; bin < _power.Length; bin++)
        {
            // Scaling by 2 / window sum makes a full-scale sine read as amplitude 1. Halving the
            // square gives its RMS power, 0.5.
            double d = _fft[bin].Magnitude * 2 / _windowSum;
            _power[bin] += d * d / 2;
        }
    }
}
