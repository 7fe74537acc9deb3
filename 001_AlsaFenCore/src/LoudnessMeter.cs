namespace AlsaFen.Core;

/// <summary>
/// An ITU-R BS.1770-4 / EBU R 128 loudness meter. Continuous: momentary
/// (400 ms) and short-term (3 s) windows update every 100 ms as frames arrive, exactly the semantics the
/// broadcast meters use. Integrated loudness and loudness range are computed on demand; call
/// <see cref="Finish"/> at the end of a program to flush the true-peak detector's trailing taps.
/// <br/>
/// It is fed one block of program at a time (mastering, a preview): playback transitions are the caller's
/// business and simply reset the meter.
/// </summary>
public sealed class LoudnessMeter
{
    /// <summary>Absolute gate and the relative gate's offset from the ungated mean, per BS.1770.</summary>
    private const double AbsoluteGate = -70, RelativeGate = -10;

    /// <summary>One sub-block: 100 ms. A 400 ms gating block is four of them.</summary>
    public const double SubBlockSeconds = 0.1;

    /// <summary>
    /// Momentary loudness is the mean of the last four 100 ms sub-blocks, a 400 ms block
    /// overlapping 75% with the previous one.
    /// </summary>
    private const int SubBlocksPerGate = 4;

    private readonly KWeighting _left, _right;
    private readonly TruePeakDetector? _peakLeft, _peakRight;
    private readonly int _subBlockFrames;
    private double _sum;
    private int _count;
    private long _subBlocks;
    /// <summary>
    /// Thirty sub-blocks make the 3 s short-term window, the longest window this meter keeps.
    /// </summary>
    private readonly double[] _recent = new double[30]; // enough sub-blocks for the longest defined windows
    private readonly List<double> _blocks = [];     // gated program blocks (mean-square)
    private readonly List<double> _shortTerm = [];  // short-term blocks (mean-square), for LRA
    private double? _integrated, _range;            // cached, invalidated when the program changes
    private double _truePeak;                       // externally measured true peak, linear

    public LoudnessMeter(uint sampleRate, bool truePeak = true)
    {
        if (sampleRate < 8_000)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        SampleRate = sampleRate;
        _left = new KWeighting(sampleRate);
        _right = new KWeighting(sampleRate);
        // At 48 kHz a sub-block is 4800 frames; at 44.1 kHz, 4410.
        _subBlockFrames = (int)Math.Round(sampleRate * SubBlockSeconds);
        if (truePeak)
        {
            _peakLeft = new TruePeakDetector();
            _peakRight = new TruePeakDetector();
        }
        Reset();
    }

    public uint SampleRate { get; }

    /// <summary>Live readings, LUFS. -∞ when the window holds only silence.</summary>
    public double Momentary { get; private set; }
    public double ShortTerm { get; private set; }
    public double MaxMomentary { get; private set; }
    public double MaxShortTerm { get; private set; }

    /// <summary>Plain (sample) peak of the program, linear. 0 dBFS is 1.0.</summary>
    public double SamplePeak { get; private set; }

    /// <summary>True peak (ITU-R BS.1770 §4.1.1), linear — 4×-oversampled polyphase detection, not sample peak.</summary>
    public double TruePeak => Math.Max(Math.Max(SamplePeak, _truePeak), Math.Max(_peakLeft?.Peak ?? 0, _peakRight?.Peak ?? 0));

    /// <summary>Seconds of program analysed so far.</summary>
    public double Seconds => _subBlocks * SubBlockSeconds;

    /// <summary>New program: clears all state, filters included.</summary>
    public void Reset()
    {
        _left.Reset();
        _right.Reset();
        _peakLeft?.Reset();
        _peakRight?.Reset();
        Array.Clear(_recent);
        _blocks.Clear();
        _shortTerm.Clear();
        _sum = 0;
        _count = 0;
        _subBlocks = 0;
        // -∞ rather than 0 so the first real reading always becomes the maximum.
        MaxMomentary = MaxShortTerm = Momentary = ShortTerm = double.NegativeInfinity;
        SamplePeak = 0;
        _truePeak = 0;
        _integrated = _range = null;
    }

    /// <summary>LUFS from mean-square energy. EBU R 128 loudness, LU = dB.</summary>
    public static double ToLufs(double energy) => energy > 0 ? -0.691 + 10 * Math.Log10(energy) : double.NegativeInfinity;

    /// <summary>
    /// Inverse of ToLufs: -70 LUFS gives 10^(-6.9309) of mean-square energy.
    /// </summary>
    private static double ToEnergy(double lufs) => Math.Pow(10, (lufs + 0.691) / 10);

    /// <summary>dB (dBFS) from a linear amplitude or drive factor. Zero or negative reads as silence, and
    /// non-finite input is the caller's bug: measurements use LUFS for their own specials rather than
    /// inheriting them from here.</summary>
    public static double ToDb(double linear) => linear > 0 ? 20 * Math.Log10(linear) : double.NegativeInfinity;

    /// <summary>
    /// Feed interleaved stereo frames (L,R,L,R…). The bus is stereo-only, so this is the only layout the
    /// meter nails down; call as many times as you have blocks, then <see cref="Finish"/>. Sub-blocks
    /// complete as soon as 100 ms of frames have arrived, wherever the call boundaries fall.
    /// </summary>
    public void Process(ReadOnlySpan<float> stereo)
    {
        double peak = SamplePeak;
        // A trailing odd sample is skipped; only whole L,R frames are weighed.
        for (int i = 0; i + 1 < stereo.Length; i += 2)
        {
            // Non-finite samples are treated as 0.
            float l = float.IsFinite(stereo[i]) ? stereo[i] : 0;
            float r = float.IsFinite(stereo[i + 1]) ? stereo[i + 1] : 0;
            peak = Math.Max(peak, Math.Max(Math.Abs(l), Math.Abs(r)));
            _peakLeft?.Process(l);
            _peakRight?.Process(r);

            double sl = _left.Process(l), sr = _right.Process(r);
            // Both channels have weight 1 in BS.1770, so their squared K-weighted samples simply
            // add.
            _sum += sl * sl + sr * sr;

            // The partial sum carries across calls, so sub-block boundaries do not depend on how
            // the caller splits blocks.
            if (++_count == _subBlockFrames)
            {
                AddSubBlock(_sum / _count);
                _sum = 0;
                _count = 0;
            }
        }
        SamplePeak = peak;
    }

    /// <summary>End of program: flush the true-peak filters' trailing taps and finalize peaks.</summary>
    public void Finish()
    {
        _peakLeft?.Flush();
        _peakRight?.Flush();
    }

    /// <summary>
    /// Complete one 100 ms sub-block of mean-square energy. Forms the
    /// overlapping 400 ms and 3 s windows as soon as enough history exists.
    /// </summary>
    public void AddSubBlock(double energy)
    {
        // Non-finite or negative energy counts as silence, keeping the windows and gates finite.
        energy = double.IsFinite(energy) && energy >= 0 ? energy : 0;
        // _recent is a ring indexed by the total sub-block count; the slot written here is the
        // newest.
        _recent[_subBlocks % _recent.Length] = energy;
        _subBlocks++;
        // Any new sub-block changes the program, so the cached integrated and range values are
        // dropped.
        _integrated = _range = null;

        // No momentary or gating block exists until the first 400 ms have arrived.
        if (_subBlocks >= SubBlocksPerGate)
        {
            double mean = Mean(SubBlocksPerGate);
            _blocks.Add(mean);
            Momentary = ToLufs(mean);
            MaxMomentary = Math.Max(MaxMomentary, Momentary);
        }
        // Short-term and loudness-range blocks start only after a full 3 s.
        if (_subBlocks >= _recent.Length)
        {
            double mean = Mean(_recent.Length);
            _shortTerm.Add(mean);
            ShortTerm = ToLufs(mean);
            MaxShortTerm = Math.Max(MaxShortTerm, ShortTerm);
        }
    }

    /// <summary>
    /// Folds externally measured sample and true peaks into the sample and true peaks.
    /// </summary>
    public void AddPeaks(double samplePeak, double truePeak)
    {
        SamplePeak = Math.Max(SamplePeak, samplePeak);
        _truePeak = Math.Max(_truePeak, truePeak);
    }

    /// <summary>
    /// Mean of the newest count sub-blocks; count must not exceed the ring length or _subBlocks.
    /// </summary>
    private double Mean(int count)
    {
        double sum = 0;
        for (int i = 1; i <= count; i++)
            sum += _recent[(_subBlocks - i) % _recent.Length];
        return sum / count;
    }

    /// <summary>Integrated loudness over the whole program (two-stage gating), LUFS.</summary>
    public double Integrated => _integrated ??= Gate(_blocks, RelativeGate);

    /// <summary>
    /// Two-stage gate: drop blocks at or below -70 LUFS, then drop those at or below the mean of
    /// the rest plus relative (-10 LU), and average what is left.
    /// </summary>
    private static double Gate(List<double> blocks, double relative)
    {
        double absolute = ToEnergy(AbsoluteGate);
        double sum = 0;
        int n = 0;
        foreach (double b in blocks)
            if (b > absolute)
            {
                sum += b;
                n++;
            }
        if (n == 0)
            return double.NegativeInfinity;

        // The relative threshold is taken in LUFS then turned back into energy: a mean of -20 LUFS
        // gives a -30 LUFS gate.
        double level = ToEnergy(ToLufs(sum / n) + relative);
        sum = 0;
        n = 0;
        foreach (double b in blocks)
            if (b > absolute && b > level)
            {
                sum += b;
                n++;
            }
        return n == 0 ? double.NegativeInfinity : ToLufs(sum / n);
    }

    /// <summary>
    /// Loudness range (EBU Tech 3342): the 95% − 10% spread of gated short-term loudness, in LU.
    /// 0 when fewer than two short-term windows pass the gates.
    /// </summary>
    public double LoudnessRange => _range ??= Range();

    private double Range()
    {
        double absolute = ToEnergy(AbsoluteGate);
        double sum = 0;
        int n = 0;
        foreach (double b in _shortTerm)
            if (b > absolute)
            {
                sum += b;
                n++;
            }
        if (n == 0)
            return 0;

        // The relative gate for loudness range is 20 LU below the absolutely gated mean, not 10 as
        // for integrated loudness.
        double threshold = ToEnergy(ToLufs(sum / n) - 20);
        var loudness = _shortTerm.Where(s => s > absolute && s > threshold).Select(ToLufs).Order().ToArray();
        if (loudness.Length < 2)
            return 0;

        // Percentiles by nearest rank: with 21 values the low index is 2 and the high index is 19.
        double low = loudness[(int)Math.Round((loudness.Length - 1) * 0.10)];
        double high = loudness[(int)Math.Round((loudness.Length - 1) * 0.95)];
        return Math.Max(0, high - low);
    }

    /// <summary>
    /// BS.1770 K-weighting (the two-stage head-diffraction + RLB high-pass) as a biquad cascade, with the
    /// analog prototypes bilinear-transformed at the live sample rate (BS.1770-4 Annex 1 at the rates the
    /// host actually runs; the 48 kHz reference values are this exact transform evaluated there).
    /// </summary>
    private sealed class KWeighting
    {
        private readonly double _b0, _b1, _b2, _a1, _a2;   // high shelf (+4 dB)
        /// <summary>
        /// The high-pass numerator is fixed at 1, -2, 1, so only the feedback terms are stored.
        /// </summary>
        private readonly double _c1, _c2;                  // RLB high-pass (a0 = 1 by construction)
        private double _s1, _s2, _t1, _t2;

        public KWeighting(double rate)
        {
            // Stage 1: ~1.5 kHz high shelf.
            const double cutoff = 1681.9744509555319, q = 0.7071752369554196, gainDb = 3.999843853973347;
            // Prewarped bilinear transform: tan(π·f/rate) places the shelf frequency correctly at
            // any sample rate.
            double k = Math.Tan(Math.PI * cutoff / rate);
            double vh = Math.Pow(10, gainDb / 20), vb = Math.Pow(vh, 0.4996667741545416);
            double d1 = 1 + k / q + k * k;
            _b0 = (vh + vb * k / q + k * k) / d1;
            _b1 = 2 * (k * k - vh) / d1;
            _b2 = (vh - vb * k / q + k * k) / d1;
            _a1 = 2 * (k * k - 1) / d1;
            _a2 = (1 - k / q + k * k) / d1;

            // Stage 2: revised low-frequency B-curve, ~38 Hz.
            const double f2 = 38.13547087602444, q2 = 0.5003270373238773;
            double kk = Math.Tan(Math.PI * f2 / rate);
            double d2 = 1 + kk / q2 + kk * kk;
            _c1 = 2 * (kk * kk - 1) / d2;
            _c2 = (1 - kk / q2 + kk * kk) / d2;
        }

        public void Reset() => _s1 = _s2 = _t1 = _t2 = 0;

        /// <summary>
        /// Transposed direct form II: the shelf output h feeds the high-pass straight away within
        /// the same sample.
        /// </summary>
        public double Process(double x)
        {
            double h = _b0 * x + _s1;
            _s1 = _b1 * x - _a1 * h + _s2;
            _s2 = _b2 * x - _a2 * h;

            double y = h + _t1; // _c0 = 1
            _t1 = -2 * h - _c1 * y + _t2;
            _t2 = h - _c2 * y;
            return y;
        }
    }

    /// <summary>
    /// True-peak (ITU-R BS.1770 §4.1.1) detection as a 4× polyphase interpolator, so the upsampled result
    /// isn't stored — only its reconstructed peak. The interpolator is a Kaiser-windowed sinc in 4 phases
    /// (phase 0 is the input itself); flushing <see cref="Half"/> trailing zeros at program end lets the
    /// last samples' interpolated peaks through.
    /// </summary>
    internal sealed class TruePeakDetector
    {
        private const int Factor = 4;
        private const int Half = 8;
        private const int Taps = 2 * Half;

        private static readonly float[][] Phases = Design();

        /// <summary>
        /// Twice Taps long so the newest Taps samples always form one contiguous span.
        /// </summary>
        private readonly float[] _history = new float[2 * Taps];
        private int _at;

        public double Peak { get; private set; }

        /// <summary>The 4 phases of a 4×-upsampled sinc: tap k of phase p is sinc(p/4 − k + 7), Kaiser-windowed over 16 taps.</summary>
        private static float[][] Design()
        {
            // Modified Bessel I0, series expansion — enough for the Kaiser window's beta.
            static double I0(double x)
            {
                double sum = 1, term = 1;
                for (int m = 1; m < 32; m++)
                {
                    term *= x * x / (4.0 * m * m);
                    sum += term;
                }
                return sum;
            }
            var phases = new float[Factor][];
            for (int p = 0; p < Factor; p++)
            {
                var taps = new double[Taps];
                double sum = 0;
                for (int k = 0; k < Taps; k++)
                {
                    // Tap k of phase p sits at offset p/4 − (k − 7), so phase 0 is a unit impulse
                    // at the centre and reproduces the input.
                    double t = (double)p / Factor - (k - (Half - 1));
                    double sinc = Math.Abs(t) < 1e-12 ? 1 : Math.Sin(Math.PI * t) / (Math.PI * t);
                    double u = t / Half;
                    // The Kaiser window is zero from |t| ≥ 8 outward, which tapers the ends of the
                    // 16-tap support.
                    double window = Math.Abs(u) < 1 ? I0(8.0 * Math.Sqrt(1 - u * u)) / I0(8.0) : 0; // Kaiser, β = 8
                    taps[k] = sinc * window;
                    sum += taps[k];
                }
                // Normalize each phase to unity gain: a DC input reconstructs exactly its own level.
                phases[p] = taps.Select(v => (float)(v / sum)).ToArray();
            }
            return phases;
        }

        public void Reset()
        {
            Array.Clear(_history);
            _at = 0;
            Peak = 0;
        }

        public void Process(float x)
        {
            // Doubled history: each sample lands twice, Taps apart, so the newest Taps samples are always a
            // contiguous slice — indexable without a per-sample modulo.
            _history[_at] = x;
            _history[_at + Taps] = x;
            _at = (_at + 1) % Taps;
            var window = _history.AsSpan(_at, Taps); // k = 0 is the oldest, Taps−1 the newest

            double peak = Peak;
            // Phase 0 equals the input itself, so only phases 1 to 3 are computed; the input
            // sample is added to the peak below.
            for (int phase = 1; phase < Factor; phase++)
            {
                var tap = Phases[phase];
                float sum = 0;
                for (int k = 0; k < Taps; k++)
                    sum += tap[k] * window[k];
                peak = Math.Max(peak, Math.Abs(sum));
            }
            Peak = Math.Max(peak, Math.Abs(x));
        }

        /// <summary>Push the filters' trailing taps through so peaks near the end of the program aren't cut off.</summary>
        public void Flush()
        {
            double peak = Peak;
            // Half zeros move the last real samples through the centre of the filter so their
            // interpolated values are seen.
            for (int i = 0; i < Half; i++)
                Process(0);
            Peak = Math.Max(Peak, peak); // the zeros don't lower it, but keep monotonic
        }
    }
}
