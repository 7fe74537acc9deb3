using System;
using System.Linq;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;

namespace AlsaFen.Core;

/// <summary>
/// The compared features: per-band powers, level, crest and width, carried as decibels
/// once, at quantization time. Comparison never transforms values, it only subtracts them.
/// </summary>
public sealed record ExplainFeatures(
    double[] BandDb,
    double Lufs,
    double RmsDb,
    double CrestDb,
    double WidthPercent)
{
    /// <summary>Level at or below which a signal counts as silence.</summary>
    public const double SilentRmsDb = -80.0;
    /// <summary>
    /// Written as a negated comparison so a NaN level also counts as silent.
    /// </summary>
    public bool IsSilent => !(RmsDb > SilentRmsDb);

    private sealed class Listener : IMixAnalysisListener
    {
        // The six AutoMixBands bins are the only output, so the per-bin vectors the hook
        // delivers are summed straight into these running totals and never held:
        // constant memory however long the file.
        // _frames counts analysis frames.
        private readonly double[] _band = new double[6];
        private int[] _bandOfBin;
        private double _mid, _side, _power, _peak;
        private long _samples, _frames;

        public void Block(ReadOnlySpan<float> stereo)
        {
            for (int o = 0; o + 1 < stereo.Length; o += 2)
            {
                double l = stereo[o], r = stereo[o + 1];
                double m = (l + r) / 2, s = (l - r) / 2;
                _mid += m * m; _side += s * s; _power += (l * l + r * r) / 2;
                _peak = Math.Max(_peak, Math.Max(Math.Abs(l), Math.Abs(r)));
                _samples++;
            }
        }

        public void Frame(ReadOnlySpan<double> binPower, double binHz)
        {
            if (_bandOfBin == null)
            {
                _bandOfBin = new int[binPower.Length];
                // Bin 0 is left unmapped and skipped below, so the DC bin never adds to any band.
                for (int k = 1; k < binPower.Length; k++) _bandOfBin[k] = AutoMixBands.Of(k * binHz);
            }
            for (int k = 1; k < binPower.Length; k++) _band[_bandOfBin[k]] += binPower[k];
            _frames++;
        }

        public ExplainFeatures Finish(MixAnalysis audio) => new(
            _band.Select(p => Qnt(_frames == 0 ? 0 : p / 1.5 / _frames)).ToArray(),
            audio.IsSilent ? double.NegativeInfinity : audio.IntegratedLufs, Qnt(_samples == 0 ? 0 : _power / _samples),
            Qnt(_peak * _peak) - Qnt(_samples == 0 ? 0 : _power / _samples),
            _mid + _side > 1e-12 ? 100.0 * _side / (_mid + _side) : 0);
    }

    public static ExplainFeatures FromSamples(float[] stereo, uint rate)
    {
        var listener = new Listener();
        return listener.Finish(MixAnalysis.FromSamples(stereo, rate, listener));
    }

    public static ExplainFeatures FromWav(string path, System.Threading.CancellationToken cancel = default)
    {
        var listener = new Listener();
        return listener.Finish(MixAnalysis.FromWav(path, cancel, listener));
    }

    /// <summary>
    /// Power is clamped at 1e-12 so silence quantizes to -120 dB rather than negative infinity.
    /// </summary>
    private static double Qnt(double power) => 10 * Math.Log10(Math.Max(power, 1e-12));
}

/// <summary>
/// The per-feature difference between two feature sets, after minus before.
/// </summary>
public sealed record ExplainDelta(double[] BandDb, double LevelLu, double CrestDb, double WidthPercent)
{
    public const double BandGateDb = 50;

    public static ExplainDelta Between(ExplainFeatures after, ExplainFeatures before)
    {
        // Bands more than BandGateDb below the loudest band of either set are clamped to a shared
        // floor, so two near-silent bands compare as equal rather than as large noise-driven
        // swings; the floor never drops below -110 dB.
        double floor = Math.Max(-110, Math.Max(after.BandDb.Max(), before.BandDb.Max()) - BandGateDb);
        var band = new double[6];
        for (int k = 0; k < 6; k++)
            band[k] = Math.Max(after.BandDb[k], floor) - Math.Max(before.BandDb[k], floor);
        return new(band,
            double.IsFinite(after.Lufs) && double.IsFinite(before.Lufs)
                ? after.Lufs - before.Lufs
                : after.RmsDb - before.RmsDb,
            after.CrestDb - before.CrestDb,
            after.WidthPercent - before.WidthPercent);
    }

    public ExplainDelta Abs() => new(BandDb.Select(Math.Abs).ToArray(), Math.Abs(LevelLu), Math.Abs(CrestDb), Math.Abs(WidthPercent));

    public static readonly ExplainDelta Zero = new(new double[6], 0, 0, 0);
}

/// <summary>
/// A probe's per-feature acceptance threshold: a measurement floor per feature plus a
/// margin times the measured deviation between two equal-intent measurements.
/// </summary>
public sealed record ExplainThreshold(double[] BandDb, double LevelLu, double CrestDb, double WidthPercent)
{
    public const double BandFloorDb = 0.3;
    public const double LevelFloorLu = 0.3;
    public const double CrestFloorDb = 0.5;
    public const double WidthFloorPercent = 2.0;

    public const double NoiseMargin = 2.0;

    /// <summary>
    /// Thresholds from the noise measured between two feature sets of the same material.
    /// </summary>
    public static ExplainThreshold From(ExplainFeatures first, ExplainFeatures second)
    {
        var noise = ExplainDelta.Between(second, first).Abs();
        // With a band noise of 0.2 dB the threshold is 0.3 + 2 * 0.2 = 0.7 dB.
        return new(noise.BandDb.Select(n => BandFloorDb + NoiseMargin * n).ToArray(),
            LevelFloorLu + NoiseMargin * noise.LevelLu,
            CrestFloorDb + NoiseMargin * noise.CrestDb,
            WidthFloorPercent + NoiseMargin * noise.WidthPercent);
    }

    /// <summary>Floor-only thresholds, for gates that do not need a measured noise budget.</summary>
    public static readonly ExplainThreshold Floors = new(Enumerable.Repeat(BandFloorDb, 6).ToArray(),
        LevelFloorLu, CrestFloorDb, WidthFloorPercent);
}

public sealed record ExplainFix(ExplainFixKind Kind, string Label);

public enum ExplainFixKind { Level, Dynamics, ForcedDynamics, Amplitude, Width }
