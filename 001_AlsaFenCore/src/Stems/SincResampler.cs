/*
 * Resamples stereo audio pulled through the read callback. The constructor precomputes a filter
 * table and Frames. Each Read fetches one source window covering all requested outputs, then
 * convolves each output frame with coefficients interpolated between adjacent phase rows.
 */
namespace AlsaFen.Core.Stems;

/// <summary>
/// Bandlimited resampling: a Kaiser-windowed sinc at 512 fractional phases per source
/// frame, Kaiser(8.6)-weighted over 64 taps, and scaled down on downsampling so it works
/// as an anti-aliasing filter.
/// </summary>
public sealed class SincResampler
{
    const int Half = 32;
    const int Phases = 512;

    readonly Action<long, Span<float>, Span<float>> _read;
    readonly double _step;
    readonly float[] _table;
    float[] _left = Array.Empty<float>();
    float[] _right = Array.Empty<float>();

    public SincResampler(Action<long, Span<float>, Span<float>> read, long inputFrames, int inputRate, int outputRate)
    {
        _read = read;
        // Going from 48000 to 44100 gives a step of about 1.0884, so 1000 input frames yield
        // ceil(918.75) = 919 output frames.
        _step = (double)inputRate / outputRate;
        Frames = (long)Math.Ceiling(inputFrames / _step);
        // The cutoff is lowered only when downsampling; scaling each tap by the cutoff keeps the
        // passband gain near one.
        var cutoff = 0.97 * Math.Min(1, 1 / _step);
        // The extra row at phase 1.0 lets block 511 interpolate toward block + 1.
        _table = new float[(Phases + 1) * Half * 2];
        var denominator = BesselI0(8.6);
        for (var p = 0; p <= Phases; p++)
        {
            var phase = p / (double)Phases;
            for (var k = 0; k < 2 * Half; k++)
            {
                var t = k - (Half - 1) - phase;
                var window = Math.Abs(t) >= Half ? 0 : BesselI0(8.6 * Math.Sqrt(1 - t / Half * (t / Half))) / denominator;
                var sinc = t == 0 ? 1.0 : Math.Sin(Math.PI * cutoff * t) / (Math.PI * cutoff * t);
                _table[p * 2 * Half + k] = (float)(cutoff * sinc * window);
            }
        }
    }

    /// <summary>The length in the output rate.</summary>
    public long Frames { get; }

    /// <summary>Reads output frames starting at <paramref name="start"/>; past either end is silence.</summary>
    public void Read(long start, Span<float> left, Span<float> right)
    {
        if (left.Length != right.Length) throw new ArgumentException("Channels differ in length.");
        if (left.Length == 0) return;
        // The window runs from 32 frames before the first output's source position, which may be
        // negative, to past the last one, so index + k stays within count for every output frame.
        var firstSource = (long)Math.Floor(start * _step) - Half;
        var count = (int)((long)Math.Floor((start + left.Length - 1) * _step) + Half + 1 - firstSource + 1);
        if (_left.Length < count) { _left = new float[count]; _right = new float[count]; }
        _read(firstSource, _left.AsSpan(0, count), _right.AsSpan(0, count));
        for (var i = 0; i < left.Length; i++)
        {
            var source = (start + i) * _step;
            var center = (long)Math.Floor(source);
            var position = (source - center) * Phases;
            var block = (int)position;
            var weight = (float)(position - block);
            var tapsA = block * 2 * Half;
            var tapsB = tapsA + 2 * Half;
            var index = (int)(center - (Half - 1) - firstSource);
            float l = 0, r = 0;
            for (var k = 0; k < 2 * Half; k++)
            {
                var coefficient = _table[tapsA + k] + (_table[tapsB + k] - _table[tapsA + k]) * weight;
                l += _left[index + k] * coefficient;
                r += _right[index + k] * coefficient;
            }
            left[i] = l;
            right[i] = r;
        }
    }

    /// <summary>
    /// Power series for the Kaiser window's I0 that stops once a term drops below 1e-12 of the sum.
    /// </summary>
    static double BesselI0(double x)
    {
        double sum = 1, term = 1, x2 = x * x / 4;
        for (var k = 1; k < 50; k++)
        {
            term *= x2 / (k * k);
            sum += term;
            if (term < 1e-12 * sum) break;
        }
        return sum;
    }
}
