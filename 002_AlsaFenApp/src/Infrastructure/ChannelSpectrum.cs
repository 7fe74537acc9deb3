/*
 * Computes a per-track spectrum from engine audio, but only while at least one subscriber's
 * visibility callback returns true. Each `Update` call polls those callbacks, turns the engine's
 * track analyzer on or off to match, and reads up to 2048 samples per channel. It then runs a
 * Hann-windowed radix-2 FFT on each channel, keeps the larger power per bin, and folds that into
 * `LevelsDb` with a decay limit. After each refresh it raises `Updated`. The owner must call
 * `Update` periodically. Disposing the last subscription switches the analyzer off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlsaFen.Engine;

namespace AlsaFen.App.Infrastructure;

public sealed class ChannelSpectrum
{
    /// <summary>
    /// This must be a power of two, because the bit-reversal and butterfly loops in `Transform`
    /// assume it.
    /// </summary>
    public const int Size = 2048;
    private readonly AudioEngine _engine;
    private readonly ulong _trackId;
    private readonly float[] _left = new float[Size], _right = new float[Size];
    private readonly System.Numerics.Complex[] _fft = new System.Numerics.Complex[Size];
    /// <summary>
    /// There are 1025 bins, covering DC up to half the sample rate.
    /// </summary>
    private readonly double[] _power = new double[Size / 2 + 1];
    private readonly List<Func<bool>> _consumers = [];
    private bool _enabled;

    public ChannelSpectrum(AudioEngine engine, ulong trackId)
    {
        _engine = engine;
        _trackId = trackId;
        LevelsDb = Enumerable.Repeat(-90.0, Size / 2 + 1).ToArray();
    }

    public double[] LevelsDb { get; }
    public uint SampleRate => _engine.SampleRate;

    public event Action? Updated;

    public IDisposable Subscribe(Func<bool> visible)
    {
        _consumers.Add(visible);
        return new Subscription(() =>
        {
            _consumers.Remove(visible);
            // The analyzer is switched off here only when no consumers remain. Otherwise the next
            // `Update` decides from the visibility callbacks.
            if (_consumers.Count == 0) SetEnabled(false);
        });
    }

    private void SetEnabled(bool enabled)
    {
        if (_enabled == enabled) return;
        try
        {
            _engine.UseTrackAnalyzer(_trackId, enabled);
            // `_enabled` changes only after the engine call succeeds. On failure it stays false,
            // so the next `Update` tries again.
            _enabled = enabled;
        }
        catch (Exception e) when (e is EngineException or ObjectDisposedException)
        {
            _enabled = false;
        }
    }

    public void Update()
    {
        SetEnabled(_consumers.Any(static c => c()));
        if (!_enabled) return;
        int count;
        try { count = _engine.ReadTrackSignal(_trackId, _left, _right); }
        catch (Exception e) when (e is EngineException or ObjectDisposedException) { return; }

        // The power array is cleared once per update, because `Transform` keeps the maximum of
        // both channels in it.
        Array.Clear(_power);
        Transform(_left, count);
        Transform(_right, count);
        // Each bin is floored at 1e-12 power (which clamps to -90 dB) and capped at 0 dB. It may
        // fall at most 3 dB per update: a bin at -20 with new power at -60 shows -23.
        for (var i = 0; i < LevelsDb.Length; i++)
            LevelsDb[i] = Math.Max(
                Math.Clamp(10 * Math.Log10(Math.Max(1e-12, _power[i])), -90, 0),
                LevelsDb[i] - 3);
        Updated?.Invoke();
    }

    private void Transform(float[] samples, int count)
    {
        var windowPower = 0.0;
        for (var i = 0; i < Size; i++)
        {
            // Hann window. Over 2048 points the coefficients sum to 1023.5, which `windowPower`
            // holds for scaling later.
            var value = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (Size - 1));
            windowPower += value;
            // Samples past `count` are zero-padded.
            _fft[i] = new((i < count ? samples[i] : 0f) * value, 0);
        }
        var bits = (int)Math.Log2(Size);
        for (var i = 1; i < Size; i++)
        {
            var reversed = 0;
            // This reverses the 11 index bits, so for example 1 maps to 1024. Swapping only when
            // `i < reversed` exchanges each pair exactly once.
            for (var bit = 0; bit < bits; bit++) if ((i & (1 << bit)) != 0) reversed |= 1 << (bits - 1 - bit);
            if (i < reversed) (_fft[i], _fft[reversed]) = (_fft[reversed], _fft[i]);
        }
        // Iterative Cooley–Tukey butterflies. Stage length doubles from 2 to 2048, and the twiddle
        // steps by e^(-2πi/len).
        for (var len = 2; len <= Size; len <<= 1)
        {
            var step = System.Numerics.Complex.FromPolarCoordinates(1, -2 * Math.PI / len);
            for (var start = 0; start < Size; start += len)
            {
                var twiddle = System.Numerics.Complex.One;
                for (var half = 0; half < len / 2; half++)
                {
                    var even = _fft[start + half];
                    var odd = _fft[start + half + len / 2] * twiddle;
                    _fft[start + half] = even + odd;
                    _fft[start + half + len / 2] = even - odd;
                    twiddle *= step;
                }
            }
        }
        for (var i = 0; i < _power.Length; i++)
        {
            // Scaling by 2/windowPower makes a full-scale sine read about 1.0, i.e. near 0 dB.
            var amplitude = _fft[i].Magnitude * 2 / windowPower;
            _power[i] = Math.Max(_power[i], amplitude * amplitude);
        }
    }

    private sealed class Subscription(Action release) : IDisposable
    {
        /// <summary>
        /// The exchange nulls the callback, so disposing twice runs the release only once.
        /// </summary>
        public void Dispose() => System.Threading.Interlocked.Exchange(ref release, null)?.Invoke();
    }
}
