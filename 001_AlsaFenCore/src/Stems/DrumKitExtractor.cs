/*
 * Turns a stereo track into drum hits and one representative sample span per drum piece. Read
 * streams the audio in chunks and mixes it to mono. From that it builds a 40-band magnitude
 * spectrogram and dB levels per 64-sample block. Factorise splits the spectrogram into four
 * components held near fixed templates, and Peaks turns each component's activation into hit
 * frames. Analyze keeps a peak only when Shares says its template claims enough of the onset flux,
 * places it with Attack on the fine level track, then prunes and relabels hits in a fixed sequence
 * before choosing sounds. Clean, PadOf and NameOf are separate helpers for callers.
 */
using System.Buffers;

namespace AlsaFen.Core.Stems;

/// <summary>
/// Drum hits out of sound: the track's band spectrum is factorised into kick, snare, clap and hat components, peaks of
/// each component become hits, and one representative sound per piece is picked from the settled hits.
/// </summary>
public static class DrumKitExtractor
{
    /// <summary>
    /// A frame covers 1024 samples and starts every 256, so frame t spans samples 256t to
    /// 256t+1023. A fine block is 64 samples, four per hop. At 44.1 kHz a hop is about 5.8 ms and a
    /// fine block about 1.45 ms. Rounds is the number of factorisation iterations.
    /// </summary>
    private const int FftSize = 1024, FrameHop = 256, FineHop = 64, BandCount = 40, Components = 4, Rounds = 40;
    /// <summary>
    /// Component indices into the activation and weight arrays, and indices into Features.Fine. The
    /// Fine order matches the filter chains built in Read: unfiltered, low-passed at 150 Hz,
    /// band-passed 200 Hz to 5 kHz, and high-passed at 5 kHz.
    /// </summary>
    private const int KickC = 0, SnareC = 1, ClapC = 2, HatC = 3, FineFull = 0, FineLow = 1, FineMid = 2, FineHigh = 3;

    /// <summary>The longest stretch of audio analysed, in seconds.</summary>
    public const double MaxSeconds = 2400;

    /// <summary>The General MIDI percussion note of a piece.</summary>
    public static int PadOf(DrumPiece piece) => piece switch
    {
        DrumPiece.Kick => 36,
        DrumPiece.Snare => 38,
        DrumPiece.Clap => 39,
        DrumPiece.ClosedHat => 42,
        _ => 46
    };

    /// <summary>The display name of a piece.</summary>
    public static string NameOf(DrumPiece piece) => piece switch
    {
        DrumPiece.ClosedHat => "Closed Hat",
        DrumPiece.OpenHat => "Open Hat",
        _ => piece.ToString()
    };

    /// <summary>How much of a piece's body is worth keeping, in seconds.</summary>
    private static double WantedSeconds(DrumPiece piece) => piece switch
    {
        DrumPiece.Kick => 0.6,
        DrumPiece.Snare or DrumPiece.Clap => 0.45,
        DrumPiece.ClosedHat => 0.15,
        _ => 0.5
    };

    /// <summary>
    /// Two second-order high-passes at the corner that suits the piece: 140 Hz for snare and clap, 2 kHz for hats. A kick
    /// is left as it is.
    /// </summary>
    public static void Clean(DrumPiece piece, float[] left, float[] right, int rate)
    {
        // Only snare, clap and hats get a corner; a kick, or any other piece value, gets zero and
        // returns unchanged.
        var corner = piece is DrumPiece.Snare or DrumPiece.Clap ? 140d : piece is DrumPiece.ClosedHat or DrumPiece.OpenHat ? 2000d : 0d;
        if (corner <= 0)
        {
            return;
        }
        // Each channel gets its own fresh pair of filters, so no filter state passes from left
        // into right. The two identical sections in series roughly double the slope below the
        // corner. The caller's arrays are overwritten in place.
        foreach (var channel in new[] { left, right })
        {
            var a = Biquad.Make(true, corner, rate); var b = Biquad.Make(true, corner, rate);
            for (var i = 0; i < channel.Length; i++)
            {
                channel[i] = (float)b.Run(a.Run(channel[i]));
            }
        }
    }

    private static bool IsHat(DrumPiece piece) => piece is DrumPiece.ClosedHat or DrumPiece.OpenHat;

    /// <summary>Whether a band centred at <paramref name="hz"/> belongs to the range where a piece has its body.</summary>
    private static bool InBand(DrumPiece piece, double hz) => piece switch
    {
        DrumPiece.Kick => hz < 150,
        DrumPiece.Snare or DrumPiece.Clap => hz >= 150 && hz < 5000,
        _ => hz >= 4000
    };

    /// <summary>
    /// Biquad is a mutable struct: Run updates the stored history, so it must be called on a
    /// variable or array element, as this code does. Calling it through a copy would drop the
    /// history on every sample.
    /// </summary>
    private struct Biquad
    {
        private double _b0, _b1, _b2, _a1, _a2, _x1, _x2, _y1, _y2;

        /// <summary>A Butterworth low- or high-pass at <paramref name="hz"/>, held below 0.45 of the rate.</summary>
        public static Biquad Make(bool high, double hz, int rate)
        {
            // Clamping the corner to 0.45 of the rate keeps w below pi. With Q = sqrt(0.5), alpha
            // = sin w / sqrt 2. At 44.1 kHz and 2 kHz, w ≈ 0.285, cos ≈ 0.960 and alpha ≈ 0.199.
            var w = 2 * Math.PI * Math.Min(hz, rate * 0.45) / rate;
            var cos = Math.Cos(w);
            var alpha = Math.Sin(w) / (2 * Math.Sqrt(0.5));
            var a0 = 1 + alpha;
            var b = high ? new[] { (1 + cos) / 2, -(1 + cos), (1 + cos) / 2 } : new[] { (1 - cos) / 2, 1 - cos, (1 - cos) / 2 };
            // All coefficients are divided by a0, so Run can treat the leading feedback
            // coefficient as one.
            return new Biquad { _b0 = b[0] / a0, _b1 = b[1] / a0, _b2 = b[2] / a0, _a1 = -2 * cos / a0, _a2 = (1 - alpha) / a0 };
        }

        public double Run(double x)
        {
            // Direct form I: the two past inputs and two past outputs are shifted along after each
            // sample.
            var y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1;
            _x1 = x;
            _y2 = _y1;
            _y1 = y;
            return y;
        }
    }

    /// <summary>
    /// Everything Analyze needs from the audio, computed once by Read. Row t of V holds frame t's
    /// 40 bands starting at index t*BandCount.
    /// </summary>
    private sealed class Features
    {
        public required float[] V; // T x BandCount magnitudes, row-major, sqrt already taken
        public required int T;
        public required double[] Centres; // geometric centre of each band in Hz
        public required float[][] Fine; // dB per 64-sample block, for the high-resolution attack pass
    }

    /// <summary>
    /// Value is the component's peak activation divided by its calibration level, so 1 means as
    /// loud as the 99.5th percentile.
    /// </summary>
    private sealed record Peak(int Frame, double Value);

    /// <summary>
    /// Band magnitudes over 40 log-spaced bands from 40 Hz up to 16 kHz (or 0.45 of the rate), and the level in dB of every
    /// 64-sample block in four views: the full signal, below 150 Hz, 200 Hz to 5 kHz, and above 5 kHz.
    /// </summary>
    private static Features Read(Action<long, Span<float>, Span<float>> read, long frames, int rate, CancellationToken cancel)
    {
        // Caps the analysis at 2400 seconds, e.g. 115,200,000 frames at 48 kHz. T and the fine
        // tracks are both sized from this capped count.
        frames = Math.Min(frames, (long)(MaxSeconds * rate));
        var top = Math.Min(16000d, rate * 0.45);
        // Band edges are spaced geometrically. At 44.1 kHz top is 16 kHz, so each edge is about
        // 1.16 times the previous one and band 0 runs from 40 to about 46.5 Hz.
        var edges = Enumerable.Range(0, BandCount + 1).Select(i => 40d * Math.Pow(top / 40d, i / (double)BandCount)).ToArray();
        var bandOf = new int[FftSize / 2];
        for (var k = 0; k < bandOf.Length; k++)
        {
            var f = k * (double)rate / FftSize;
            // Maps each FFT bin to the band holding its frequency, or to -1 when it lies below 40
            // Hz or at or above top. At 44.1 kHz bins are about 43 Hz apart, so bin 1 lands in
            // band 0, while several low bands receive no bin and stay zero.
            bandOf[k] = f < edges[0] || f >= edges[^1] ? -1 : Math.Min(BandCount - 1, Array.FindLastIndex(edges, e => e <= f));
        }

        // For a track of at least FftSize frames this counts the full windows: 44,100 frames give
        // 43,076/256 = 168 hops plus the first window, 169 frames.
        var T = (int)Math.Max(0, (frames - FftSize) / FrameHop + 1);
        var V = new float[T * BandCount];
        // Periodic Hann window.
        var window = Enumerable.Range(0, FftSize).Select(i => 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / FftSize)).ToArray();
        // A trailing partial block is not measured.
        var fineCount = (int)(frames / FineHop);
        var fine = Enumerable.Range(0, Components).Select(_ => new float[fineCount]).ToArray();
        // The four chains feed the four fine tracks. Their Biquads live in arrays, so filter state
        // carries on across samples and chunks.
        var profiles = new[]
        {
            Array.Empty<Biquad>(), // 0 kick: body
            new[] { Biquad.Make(false, 150, rate), Biquad.Make(false, 150, rate) },
            new[] { Biquad.Make(true, 200, rate), Biquad.Make(false, 5000, rate) },
            new[] { Biquad.Make(true, 5000, rate), Biquad.Make(true, 5000, rate) },
        };
        // acc holds the summed squared output of each chain for the block being filled.
        var acc = new double[Components];
        int filled = 0, inFine = 0;
        const int ChunkFrames = 65536;
        // The ring keeps the latest 1024 mono samples; seen counts all samples so far and picks
        // the slot to overwrite.
        var ring = new float[FftSize];
        long seen = 0;
        var re = new double[FftSize]; var im = new double[FftSize];
        var t = 0;
        var left = new float[ChunkFrames]; var right = new float[ChunkFrames];
        for (long start = 0; start < frames; start += ChunkFrames)
        {
            cancel.ThrowIfCancellationRequested();
            var n = (int)Math.Min(ChunkFrames, frames - start);
            read(start, left.AsSpan(0, n), right.AsSpan(0, n));
            for (var i = 0; i < n; i++)
            {
                var s = (left[i] + right[i]) * 0.5f;
                ring[seen % FftSize] = s;
                seen++;
                for (var c = 0; c < Components; c++)
                {
                    double p = s;
                    var chain = profiles[c];
                    for (var j = 0; j < chain.Length; j++)
                    {
                        p = chain[j].Run(p);
                    }
                    acc[c] += p * p;
                }
                if (++filled == FineHop)
                {
                    if (inFine < fineCount)
                    {
                        for (var c = 0; c < Components; c++)
                        {
                            // Mean power per block in dB. The 1e-12 floor makes digital silence
                            // read -120 dB rather than negative infinity.
                            fine[c][inFine] = (float)(10 * Math.Log10(acc[c] / FineHop + 1e-12));
                        }
                    }
                    inFine++; filled = 0; Array.Clear(acc);
                }
                // A frame is due when seen equals 1024 + 256t, so the ring then holds exactly
                // samples 256t to 256t+1023. Reading from seen % 1024, the next slot to overwrite,
                // gives them oldest first: at seen = 1280, slot 256 holds sample 256.
                if (seen >= FftSize && (seen - FftSize) % FrameHop == 0 && t < T)
                {
                    for (var k = 0; k < FftSize; k++)
                    {
                        re[k] = ring[(seen + k) % FftSize] * window[k]; im[k] = 0;
                    }
                    Fft(re, im);
                    var row = t * (long)BandCount;
                    // Bins 1 to 511 add their power into their band, skipping DC and Nyquist. The
                    // square root afterwards gives each band the root of its summed power. Each
                    // row starts at zero from allocation and is written by one frame only.
                    for (var k = 1; k < FftSize / 2; k++)
                    {
                        if (bandOf[k] >= 0)
                        {
                            V[row + bandOf[k]] += (float)(re[k] * re[k] + im[k] * im[k]);
                        }
                    }
                    for (var b = 0; b < BandCount; b++)
                    {
                        V[row + b] = MathF.Sqrt(V[row + b]);
                    }
                    t++;
                }
            }
        }
        // Each band's centre is the geometric mean of its two edges.
        var centres = edges.Zip(edges.Skip(1), (a, b) => Math.Sqrt(a * b)).ToArray();
        return new() { V = V, T = T, Centres = centres, Fine = fine };
    }

    /// <summary>In-place radix-2 complex FFT.</summary>
    private static void Fft(double[] re, double[] im)
    {
        // Requires a power-of-two length, 1024 here. The first loop reorders the elements into
        // bit-reversed index order.
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            while ((j & bit) != 0) { j ^= bit; bit >>= 1; }
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        // Butterfly stages of growing length. The twiddle is advanced by complex multiplication
        // with the stage's unit step instead of computing a fresh cosine and sine each time. The
        // negative angle gives a forward transform, with no scaling.
        for (var len = 2; len <= n; len <<= 1)
        {
            var ang = -2 * Math.PI / len;
            var wr = Math.Cos(ang); var wi = Math.Sin(ang);
            for (var i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (var k = 0; k < len / 2; k++)
                {
                    var a = i + k; var b = a + len / 2;
                    var tr = re[b] * cr - im[b] * ci; var ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti; re[a] += tr; im[a] += ti;
                    var ncr = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = ncr;
                }
            }
        }
    }

    // ---------------- the mixture ----------------

    private static double[][] Templates(double[] centres)
    {
        // Log-Gaussian bumps per piece, each template normalised to sum to one.
        double Ewc(double f, double centre, double octaves)
        {
            // A Gaussian in log2 frequency. One width away from the centre, e.g. at 2^1.3 times 70
            // Hz for the kick, it gives exp(-0.5) ≈ 0.61.
            var o = Math.Log2(f / centre) / octaves;
            return Math.Exp(-0.5 * o * o);
        }
        // Rows are kick, snare, clap and hat, in component order. The hat row is a logistic in
        // octaves around 5 kHz: 0.5 at 5 kHz, about 0.92 at 10 kHz and 0.08 at 2.5 kHz, plus a
        // small floor.
        var t = new[]
        {
            centres.Select(f => Ewc(f, 70, 1.3) + 0.25 * Ewc(f, 3500, 1.3)).ToArray(),
            centres.Select(f => 0.5 * Ewc(f, 250, 0.6) + 0.5 * Ewc(f, 3500, 1.6) + 0.05).ToArray(),
            centres.Select(f => Ewc(f, 1500, 0.8) + 0.05).ToArray(),
            centres.Select(f => 1 / (1 + Math.Exp(-2.5 * Math.Log2(f / 5000))) + 0.01).ToArray(),
        };
        // Each row is normalised to sum to one across the bands, which leaves loudness to the
        // activations; the update rules in Factorise rely on it. The values depend on the band
        // centres, and so on the sample rate.
        foreach (var row in t)
        {
            var s = row.Sum();
            for (var i = 0; i < row.Length; i++)
            {
                row[i] /= s;
            }
        }
        return t;
    }

    /// <summary>Multiplicative-update NMF of the band magnitudes, each component's weights pulled back towards its template by half for the first quarter of the rounds and by a quarter after.</summary>
    private static (float[][] H, double[][] W) Factorise(Features f, CancellationToken cancel)
    {
        // W starts as a copy of the templates, so the blend below can keep pulling it towards the
        // originals.
        var typical = Templates(f.Centres);
        var W = typical.Select(w => w.ToArray()).ToArray();
        var T = f.T;
        var V = f.V;
        var H = Enumerable.Range(0, Components).Select(_ => new float[T]).ToArray();
        // Starting activations project each frame onto each template. The 1e-9 keeps every value
        // positive, since a multiplicative update can never lift a zero.
        for (var t = 0; t < T; t++)
        {
            for (var c = 0; c < Components; c++)
            {
                double s = 0;
                for (var b = 0; b < BandCount; b++)
                {
                    s += W[c][b] * V[t * (long)BandCount + b];
                }
                H[c][t] = (float)(s + 1e-9);
            }
        }
        var ratio = new float[BandCount];
        var raw = Enumerable.Range(0, Components).Select(_ => new double[BandCount]).ToArray();
        var mass = new double[Components];
        for (var round = 0; round < Rounds; round++)
        {
            cancel.ThrowIfCancellationRequested();
            foreach (var r in raw)
            {
                Array.Clear(r);
            }
            Array.Clear(mass);
            for (var t = 0; t < T; t++)
            {
                var row = t * (long)BandCount;
                for (var b = 0; b < BandCount; b++)
                {
                    // ratio is V divided by the current reconstruction W·H for this frame; 1e-9
                    // guards against division by zero.
                    double residual = 1e-9;
                    for (var c = 0; c < Components; c++)
                    {
                        residual += W[c][b] * H[c][t];
                    }
                    ratio[b] = (float)(V[row + b] / residual);
                }
                for (var c = 0; c < Components; c++)
                {
                    double pull = 0;
                    for (var b = 0; b < BandCount; b++)
                    {
                        pull += W[c][b] * ratio[b];
                    }
                    var keep = H[c][t];
                    // KL-divergence multiplicative update: H is scaled by the template-weighted
                    // ratio. The usual division by the sum of the component's weights is left out
                    // because each W row sums to one.
                    H[c][t] = (float)(keep * pull);
                    for (var b = 0; b < BandCount; b++)
                    {
                        // The W update gathers ratio times the activation from before this round's
                        // update, so the weights and the activations in a round both use the same
                        // old H.
                        raw[c][b] += ratio[b] * keep;
                    }
                    mass[c] += keep;
                }
            }
            // Rounds 0 to 9 of the 40 blend half of the template back in; later rounds blend in a
            // quarter.
            var iota = round < Rounds / 4 ? 0.5 : 0.25;
            for (var c = 0; c < Components; c++)
            {
                // A component with no activation anywhere in the track keeps its weights unchanged
                // this round.
                if (mass[c] <= 0)
                {
                    continue;
                }
                for (var b = 0; b < BandCount; b++)
                {
                    // W is scaled by the activation-weighted mean ratio, then normalised, blended
                    // with the template and normalised again. Every row therefore sums to one for
                    // the next H update.
                    W[c][b] *= raw[c][b] / mass[c];
                }
                var scalable = W[c].Sum();
                for (var b = 0; b < BandCount; b++)
                {
                    W[c][b] = (1 - iota) * (W[c][b] / Math.Max(scalable, 1e-12)) + iota * typical[c][b];
                }
                var scaled = W[c].Sum();
                for (var b = 0; b < BandCount; b++)
                {
                    W[c][b] /= scaled;
                }
            }
        }
        // Analyze uses only H; its peaks are checked against the original templates, not these
        // adapted weights.
        return (H, W);
    }

    /// <summary>
    /// Spectral flux per band at a frame: the highest magnitude over this frame and the next two,
    /// minus the highest over the three before, floored at zero. At frame 0 there is nothing
    /// before, so the flux equals the peak. Near the end the forward window is shortened.
    /// </summary>
    private static double[] Flux(Features f, int frame)
    {
        var d = new double[BandCount];
        for (var b = 0; b < BandCount; b++)
        {
            double peak = 0, earlier = 0;
            for (var t = frame; t < Math.Min(f.T, frame + 3); t++)
            {
                peak = Math.Max(peak, f.V[t * (long)BandCount + b]);
            }
            for (var t = Math.Max(0, frame - 3); t < frame; t++)
            {
                earlier = Math.Max(earlier, f.V[t * (long)BandCount + b]);
            }
            d[b] = Math.Max(0, peak - earlier);
        }
        return d;
    }

    /// <summary>
    /// How one moment's spectral flux divides among the four templates, by sixty rounds of multiplicative reconstruction: a
    /// component claims in proportion to what it already explains. The shares sum to one, or are all zero without flux.
    /// </summary>
    private static double[] Shares(Features f, double[][] w, int frame)
    {
        var flux = Flux(f, frame);
        var total = flux.Sum();
        // The starting coefficients split the total flux evenly.
        var c = Enumerable.Repeat(total / Components + 1e-12, Components).ToArray();
        // Without any positive flux there is nothing to divide, and all shares are zero.
        if (total <= 0)
        {
            return new double[Components];
        }
        // Fixed-weight KL updates of the four coefficients. Each band's flux is divided by the
        // current model, and a component's coefficient grows with how well its template covers
        // where the model falls short. Because each template sums to one, no denominator is
        // needed. Flux lying only in the bands where the kick template is largest drives the kick
        // share towards one.
        for (var round = 0; round < 60; round++)
        {
            var num = new double[Components];
            for (var b = 0; b < BandCount; b++)
            {
                double model = 1e-12;
                for (var i = 0; i < Components; i++)
                {
                    model += w[i][b] * c[i];
                }
                var ratio = flux[b] / model;
                for (var i = 0; i < Components; i++)
                {
                    num[i] += w[i][b] * ratio;
                }
            }
            for (var i = 0; i < Components; i++)
            {
                c[i] *= num[i];
            }
        }
        var sum = c.Sum();
        // Shares are normalised to sum to one.
        return c.Select(x => x / Math.Max(sum, 1e-12)).ToArray();
    }

    /// <summary>A two-means split of <paramref name="values"/>: the midpoint of the two cluster means when they lie at least 6 apart and each cluster holds enough values, otherwise null.</summary>
    private static double? Split(double[] values)
    {
        if (values.Length < 4)
        {
            return null;
        }
        var a = values.Min();
        var b = values.Max();
        for (var round = 0; round < 20; round++)
        {
            var low = values.Where(x => Math.Abs(x - a) <= Math.Abs(x - b)).ToList();
            var high = values.Where(x => Math.Abs(x - a) > Math.Abs(x - b)).ToList();
            if (low.Count == 0 || high.Count == 0)
            {
                return null;
            }
            a = low.Average();
            b = high.Average();
        }
        var moved = values.Count(x => Math.Abs(x - a) > Math.Abs(x - b));
        var stays = values.Length - moved;
        return b - a >= 6 && Math.Min(stays, moved) >= Math.Max(2, values.Length / 10) ? (a + b) / 2 : null;
    }

    // ---------------- the attack separator ----------------

    /// <summary>Local maxima of a component's rise that clear a calibrated floor, thinned strongest first so kept peaks lie at least the gap apart, returned in frame order.</summary>
    private static List<Peak> Peaks(float[] activation, int rate, double gapSeconds, double relativeRise = 0.5, double minPeak = 0.12)
    {
        // A component with nothing positive in it has no top to measure against.
        var calibration = Percentile(activation, 0.995);
        // With no positive activation the percentile is zero, and no peaks can be measured.
        if (calibration <= 0)
        {
            return new();
        }
        var n = activation.Length;
        var rise = new float[n];
        for (var t = 0; t < n; t++)
        {
            var floor = Math.Max(t >= 1 ? activation[t - 1] : 0f, t >= 2 ? activation[t - 2] : 0f);
            var r = activation[t] - floor;
            // A frame rises when its activation exceeds the larger of the two previous frames by
            // more than relativeRise times that level. With relativeRise 0.5 and a previous level
            // of 2, a value of 3.2 counts (1.2 > 1.0) but 2.9 does not. The rise is then divided
            // by the calibration level.
            rise[t] = r > relativeRise * floor ? (float)(r / calibration) : 0;
        }
        // gap is half of gapSeconds in frames, at least one. For 0.07 s at 44.1 kHz, 12.06 frames
        // halved and rounded gives 6.
        var gap = Math.Max(1, (int)Math.Round(gapSeconds * rate / FrameHop / 2d));
        // reach is 50 ms of frames, 9 at 44.1 kHz: the span after a rise that is searched for the
        // activation's peak.
        var reach = (int)Math.Ceiling(0.05 * rate / FrameHop);
        var raw = new List<Peak>();
        for (var t = 0; t < n; t++)
        {
            // Rises below 0.06 of the calibration level are ignored.
            if (rise[t] < 0.06)
            {
                continue;
            }
            var isMax = true;
            for (var d = Math.Max(0, t - gap); d <= Math.Min(n - 1, t + gap) && isMax; d++)
            {
                // A frame is a local maximum only if no frame within gap rises higher. On a tie
                // the earlier frame wins, so a flat plateau yields one peak.
                if (rise[d] > rise[t] || (rise[d] == rise[t] && d < t))
                {
                    isMax = false;
                }
            }
            if (!isMax)
            {
                continue;
            }
            double peak = 0;
            for (var u = t; u < Math.Min(n, t + reach); u++)
            {
                peak = Math.Max(peak, activation[u] / calibration);
            }
            // A peak must also reach minPeak times the calibration level in its activation, not
            // only in its rise.
            if (peak >= minPeak)
            {
                raw.Add(new(t, peak));
            }
        }
        // Thinning uses the full gap. Taking the strongest first, a peak is kept only if it lies
        // at least keepGap frames from every peak already kept (12 frames for 0.07 s at 44.1 kHz).
        // Equal values keep their frame order, since OrderByDescending is stable.
        var keepGap = (int)Math.Round(gapSeconds * rate / FrameHop);
        var kept = new List<Peak>();
        foreach (var p in raw.OrderByDescending(p => p.Value))
        {
            if (kept.All(k => Math.Abs(k.Frame - p.Frame) >= keepGap))
            {
                kept.Add(p);
            }
        }
        return kept.OrderBy(p => p.Frame).ToList();
    }

    /// <summary>The value at fraction <paramref name="p"/> of the sorted positive values, or zero when there are none.</summary>
    private static double Percentile(IEnumerable<float> values, double p)
    {
        var xs = values.Where(x => x > 0).OrderBy(x => x).ToArray();
        // Non-positive values are excluded before sorting, and the index truncates, so with 1000
        // positive values p = 0.995 picks index 994.
        return xs.Length == 0 ? 0 : xs[Math.Clamp((int)(p * (xs.Length - 1)), 0, xs.Length - 1)];
    }

    /// <summary>
    /// The fine block where a hit starts: the first step around the frame that rises at least 3 dB and six tenths of the
    /// steepest step, walked back over a rise that leads into it.
    /// </summary>
    private static int Attack(float[] fine, int frame, int rate, bool wide)
    {
        // The frame's centre in fine blocks, 4·frame + 8: frame 10 gives (2560 + 512)/64 = 48.
        var onset = (frame * FrameHop + FftSize / 2) / FineHop;
        // Wide windows (non-hat pieces) look 30 ms back and 6 ms ahead; narrow ones look 12 ms
        // each way. At 44.1 kHz that is 21 and 5 blocks, or 9 and 9.
        var back = (int)Math.Ceiling(wide ? 0.030 * rate / FineHop : 0.012 * rate / FineHop);
        var ahead = (int)Math.Ceiling(wide ? 0.006 * rate / FineHop : 0.012 * rate / FineHop);
        // Starting no earlier than block 3 keeps fine[t - 3] in range below.
        var a = Math.Max(3, onset - back);
        var b = Math.Min(fine.Length - 1, onset + ahead);
        // When the window is empty, e.g. because the fine track is too short, the centre estimate
        // is returned, clamped into the track.
        if (a > b)
        {
            return Math.Clamp(onset, 0, Math.Max(0, fine.Length - 1));
        }
        var steps = new double[b - a + 1];
        for (var t = a; t <= b; t++)
        {
            // Each step compares a block with the lowest of the three before it, so a rise spread
            // over three blocks still counts in full.
            steps[t - a] = fine[t] - Math.Min(fine[t - 1], Math.Min(fine[t - 2], fine[t - 3]));
        }
        var steepest = steps.Max();
        // The threshold is at least 3 dB. When even the steepest step is below 3 dB, FindIndex
        // gives -1, onStep falls below a, and the steepest step is used instead.
        var onStep = a + Array.FindIndex(steps, x => x >= Math.Max(3, 0.6 * steepest));
        if (onStep < a)
        {
            onStep = a + Array.IndexOf(steps, steepest);
        }
        // Walks back while the block before rose more than 1 dB over its own predecessor, so the
        // result sits at the foot of the ramp; it never goes below a.
        while (onStep > a && fine[onStep - 1] > fine[onStep - 2] + 1) { onStep--; }
        return onStep;
    }

    // ---------------- orchestration ----------------

    /// <summary>
    /// Kick, snare, clap and hat hits in the audio <paramref name="read"/> delivers, with one representative sound per piece.
    /// Given <paramref name="bassOnsets"/> in seconds, kicks on a bass onset that are clearly quieter than the usual kick are dropped.
    /// </summary>
    public static DrumKitAnalysis Analyze(Action<long, Span<float>, Span<float>> read, long frames, int rate, CancellationToken cancel = default, IReadOnlyList<double>? bassOnsets = null)
    {
        var features = Read(read, frames, rate, cancel);
        // Fewer than four analysis frames yield an empty result.
        if (features.T < 4)
        {
            return new DrumKitAnalysis(Array.Empty<DrumHit>(), Array.Empty<DrumSound>());
        }
        var (h, _) = Factorise(features, cancel);
        // Shares are measured against the unadapted templates.
        var typical = Templates(features.Centres);
        var fineSeconds = FineHop / (double)rate;
        // At: the fine block of the attack; Frame: the analysis frame of the component peak.
        var hits = new List<(int At, DrumPiece Piece, double Level, int Frame)>();

        // For each peak, the share is taken one frame before it, so the forward flux window spans
        // from that frame to the one after the peak, and it must reach minShare. Level is 20·log10
        // of the normalised peak: a peak equal to the calibration reads 0 dB, and 0.3 reads about
        // -10.5 dB. The attack is found on the full-band fine track.
        void Collect(int component, DrumPiece piece, double gap, int fineBand, double minShare, double relativeRise = 0.5, double minPeak = 0.12)
        {
            foreach (var p in Peaks(h[component], rate, gap, relativeRise, minPeak))
            {
                if (Shares(features, typical, Math.Max(0, p.Frame - 1))[component] >= minShare)
                {
                    hits.Add((Attack(features.Fine[FineFull], p.Frame, rate, wide: !IsHat(piece)), piece, 20 * Math.Log10(p.Value), p.Frame));
                }
            }
        }
        // Kicks use a 0.15 s gap, a lower relative rise (0.3) and a higher peak floor (0.3) than
        // hats.
        Collect(KickC, DrumPiece.Kick, 0.15, FineLow, 0.2, 0.3, 0.3);

        // Loose snare and clap peaks, kept as places a kick's real attack may lie.
        var candidates = new List<(int At, int Frame)>();
        foreach (var component in new[] { SnareC, ClapC })
        {
            foreach (var p in Peaks(h[component], rate, 0.07, 0.5, 0.12))
            {
                if (Shares(features, typical, Math.Max(0, p.Frame - 1))[component] >= 0.2)
                {
                    // Candidates use the narrow attack window and looser thresholds (minPeak 0.12,
                    // share 0.2) than the snare and clap hits collected next.
                    candidates.Add((Attack(features.Fine[FineFull], p.Frame, rate, false), p.Frame));
                }
            }
        }
        Collect(SnareC, DrumPiece.Snare, 0.07, FineMid, 0.3, 0.5, 0.3);
        Collect(ClapC, DrumPiece.Clap, 0.07, FineMid, 0.4, 0.5, 0.3);
        // Hats are collected as closed hats; some turn into open hats further down.
        Collect(HatC, DrumPiece.ClosedHat, 0.045, FineHigh, 0.1, 0.5, 0.12);
        // tol is 20 ms in fine blocks, 14 at 44.1 kHz. Throughout the rest of Analyze, two hits
        // within tol count as together.
        var tol = (int)Math.Ceiling(0.02 * rate / FineHop);

        // When most kicks have a candidate attack shortly before them and none on them, the kicks move to those attacks,
        // and snares and claps standing on a moved kick go.
        {
            // late is 90 ms, 63 blocks at 44.1 kHz. A kick qualifies when the nearest candidate
            // lies between tol and late blocks before it and no candidate lies within tol of it.
            var late = (int)Math.Ceiling(0.09 * rate / FineHop);
            var kicks = hits.Select((x, i) => (x, i)).Where(p => p.x.Piece == DrumPiece.Kick).ToList();
            var shifted = new List<(int Index, int At, int Frame)>();
            foreach (var (k, index) in kicks)
            {
                var before = candidates.Where(p => k.At - p.At >= tol && k.At - p.At <= late).OrderBy(p => k.At - p.At).ToList();
                if (before.Count > 0 && !candidates.Any(p => Math.Abs(p.At - k.At) <= tol))
                {
                    shifted.Add((index, before[0].At, before[0].Frame));
                }
            }
            // The move is all or nothing. With at least four kicks and 60% of them qualifying,
            // e.g. 6 of 10, every qualifying kick takes its candidate's attack and frame. Indices
            // into hits stay valid because nothing has been removed yet.
            if (kicks.Count >= 4 && shifted.Count >= 0.6 * kicks.Count)
            {
                foreach (var (index, at, frame) in shifted)
                {
                    hits[index] = (at, hits[index].Piece, hits[index].Level, frame);
                }
                var moved = shifted.Select(p => p.At).ToList();
                // Snare and clap hits within tol of a kick's new attack are removed.
                hits.RemoveAll(x => (x.Piece is DrumPiece.Snare or DrumPiece.Clap) && moved.Any(f => Math.Abs(f - x.At) <= tol));
            }
        }

        // Mean normalised flux of kicks and of hats, taken from hits that no other piece stands beside where there are enough.
        var profiles = new (string Name, DrumPiece Piece, Func<DrumPiece, bool> Test)[]
        {
            ("kick", DrumPiece.Kick, p => p == DrumPiece.Kick),
            ("hat", DrumPiece.ClosedHat, IsHat),
        };
        var body = new Dictionary<string, (DrumPiece Piece, double[] Profile)>();
        foreach (var (name, piece, test) in profiles)
        {
            var own = hits.Where(x => test(x.Piece)).ToList();
            // clean keeps the hits that have no hit of another piece within tol. When fewer than
            // three are clean, all of the piece's hits are used. With fewer than three in all, the
            // profile is skipped, which later rules that body out as a fit.
            var clean = own.Where(x => !hits.Any(o => !test(o.Piece) && Math.Abs(o.At - x.At) <= tol)).ToList();
            if (clean.Count < 3)
            {
                clean = own;
            }
            if (clean.Count < 3)
            {
                continue;
            }
            var profile = new double[BandCount];
            foreach (var x in clean)
            {
                // Flux is taken a frame before the peak, as in Collect, and normalised to sum to
                // one, so each hit weighs equally. A hit with zero flux adds nothing but still
                // counts in the divisor below.
                var flux = Flux(features, Math.Max(0, x.Frame - 1));
                var sum = flux.Sum();
                if (sum <= 0)
                {
                    continue;
                }
                for (var b = 0; b < BandCount; b++)
                {
                    profile[b] += flux[b] / sum;
                }
            }
            body[name] = (piece, profile.Select(v => v / clean.Count).ToArray());
        }

        // A snare or clap beside a kick or hat goes when those bodies explain two thirds of the flux in its own range.
        var remainder = new List<(int At, DrumPiece Piece, double Level, int Frame)>();
        foreach (var x in hits)
        {
            if (x.Piece is not (DrumPiece.Snare or DrumPiece.Clap))
            {
                continue;
            }
            var fits = new List<string>();
            // Only bodies that exist and have a hit within tol of this snare or clap are tried.
            if (hits.Any(o => o.Piece == DrumPiece.Kick && Math.Abs(o.At - x.At) <= tol) && body.ContainsKey("kick"))
            {
                fits.Add("kick");
            }
            if (hits.Any(o => IsHat(o.Piece) && Math.Abs(o.At - x.At) <= tol) && body.ContainsKey("hat"))
            {
                fits.Add("hat");
            }
            if (fits.Count == 0)
            {
                continue;
            }
            var d = Flux(features, Math.Max(0, x.Frame - 1));
            // total is the flux in the snare or clap's own band range, 150 Hz to 5 kHz. With none
            // at all, the hit is removed.
            var total = Enumerable.Range(0, BandCount).Where(b => InBand(x.Piece, features.Centres[b])).Sum(b => d[b]);
            if (total <= 0)
            {
                remainder.Add(x);
                continue;
            }
            var rest = d.ToArray();
            foreach (var fit in fits)
            {
                var (piece, profile) = body[fit];
                var shared = Enumerable.Range(0, BandCount).Where(b => InBand(piece, features.Centres[b]) && profile[b] > 0)
                    .OrderByDescending(b => profile[b]).Take(4).ToList();
                if (shared.Count == 0)
                {
                    continue;
                }
                // lift is the middle of the sorted flux-to-profile ratios; for four bands that is
                // the third smallest. The scaled profile is then subtracted from every band,
                // floored at zero. A second body works on what the first one left.
                var lift = shared.Select(b => rest[b] / profile[b]).Order().ElementAt(shared.Count / 2);
                for (var b = 0; b < BandCount; b++)
                {
                    rest[b] = Math.Max(0, rest[b] - lift * profile[b]);
                }
            }
            var after = Enumerable.Range(0, BandCount).Where(b => InBand(x.Piece, features.Centres[b])).Sum(b => rest[b]);
            // The hit goes when less than a third of its own-range flux remains: with a total of
            // 9, 2.5 left removes it and 3.5 left keeps it.
            if (after < total / 3)
            {
                remainder.Add(x);
            }
        }
        // Removal matches by tuple value, so any hit equal to one in remainder goes.
        hits.RemoveAll(remainder.Contains);

        if (bassOnsets != null && bassOnsets.Count > 0)
        {
            var onsets = bassOnsets.Order().ToArray();
            bool NearBass(double seconds)
            {
                var i = Array.BinarySearch(onsets, seconds);
                if (i < 0)
                {
                    i = ~i;
                }
                // True when the nearest onset on either side of the search point lies within 20
                // ms.
                return (i < onsets.Length && Math.Abs(onsets[i] - seconds) <= 0.02) || (i > 0 && Math.Abs(onsets[i - 1] - seconds) <= 0.02);
            }
            // Kick attacks are converted from fine blocks to seconds to compare them with the
            // onsets.
            var kicks = hits.Where(x => x.Piece == DrumPiece.Kick).Select(x => (Hit: x, Bass: NearBass(x.At * fineSeconds))).ToList();
            var levels = kicks.Where(k => !k.Bass).Select(k => k.Hit.Level).Order().ToList();
            if (levels.Count >= 4)
            {
                // usual is the median level of kicks away from bass onsets (the upper middle for
                // an even count); at least four such kicks are needed. Kicks on a bass onset more
                // than 4.5 dB below usual are removed: with usual at -3 dB, a kick at -8 dB goes.
                var usual = levels[levels.Count / 2];
                var quiet = kicks.Where(k => k.Bass && k.Hit.Level < usual - 4.5).Select(k => k.Hit).ToHashSet();
                hits.RemoveAll(quiet.Contains);
            }
        }

        var kickHits = hits.Where(x => x.Piece == DrumPiece.Kick).ToList();

        // A snare or clap that sits on the kicks throughout is the kick heard again.
        foreach (var piece in new[] { DrumPiece.Snare, DrumPiece.Clap })
        {
            var own = hits.Where(x => x.Piece == piece).ToList();
            if (own.Count >= 4 && kickHits.Count >= 4)
            {
                // onKick holds the piece's hits that sit near a kick; covered counts the kicks
                // that have one of the piece's hits near them. Both must reach 80%, and then only
                // the hits on kicks are removed.
                var onKick = own.Where(x => kickHits.Any(k => Math.Abs(k.At - x.At) <= tol)).ToList();
                var covered = kickHits.Count(k => own.Any(x => Math.Abs(k.At - x.At) <= tol));
                if (onKick.Count >= 0.8 * own.Count && covered >= 0.8 * kickHits.Count)
                {
                    hits.RemoveAll(onKick.Contains);
                }
            }
        }

        // Snare and clap together: the smaller set goes whole when most of it doubles the larger, else the weaker of each pair.
        var snares = hits.Where(x => x.Piece == DrumPiece.Snare).ToList();
        var claps = hits.Where(x => x.Piece == DrumPiece.Clap).ToList();
        if (snares.Count > 0 && claps.Count > 0)
        {
            // On equal counts, claps are taken as the larger set.
            var (large, small) = snares.Count > claps.Count ? (snares, claps) : (claps, snares);
            // When more than half of the smaller set lies within tol of the larger, the whole
            // smaller piece is removed.
            if (small.Count(s => large.Any(x => Math.Abs(x.At - s.At) <= tol)) * 2 > small.Count)
            {
                hits.RemoveAll(x => x.Piece == small[0].Piece);
            }
            else
            {
                // Otherwise a snare or clap goes when the other piece has a louder hit within tol;
                // equal levels keep both.
                hits.RemoveAll(x => (x.Piece is DrumPiece.Snare or DrumPiece.Clap) && hits.Any(o => o.Piece != x.Piece
                    && (o.Piece is DrumPiece.Snare or DrumPiece.Clap) && Math.Abs(o.At - x.At) <= tol && o.Level > x.Level));
            }
        }

        // A closed hat whose component stays above a quarter of its peak for longer than 120 ms is an open hat.
        var chip = h[HatC];
        // reach is 120 ms of frames, 21 at 44.1 kHz.
        var reach = (int)Math.Ceiling(0.12 * rate / FrameHop);
        for (var i = 0; i < hits.Count; i++)
        {
            if (hits[i].Piece != DrumPiece.ClosedHat)
            {
                continue;
            }
            var frame = hits[i].Frame;
            // The quarter threshold is taken from the activation at the hit's own frame, not from
            // a later peak.
            var high = chip[frame];
            var upper = frame;
            // The walk stops at the frame of the next closed-hat hit, or at the end of the track.
            var next = hits.Where(q => q.Piece == DrumPiece.ClosedHat && q.Frame > frame).Select(q => q.Frame).DefaultIfEmpty(chip.Length).Min();
            while (upper < Math.Min(chip.Length, next) && chip[upper] > high * 0.25)
            {
                upper++;
            }
            if (upper - frame > reach)
            {
                hits[i] = (hits[i].At, DrumPiece.OpenHat, hits[i].Level, frame);
            }
        }
        // Sorting by attack makes onsetFrames ascending, which the binary search below requires.
        hits.Sort((x, y) => x.At.CompareTo(y.At));
        cancel.ThrowIfCancellationRequested();

        var floor = features.Fine[FineFull];
        var sounds = new List<DrumSound>();
        var onsetFrames = hits.Select(x => x.At).ToArray();
        // One sound per piece: the strong hit that stands alone and rings longest before the next onset.
        foreach (var acc in hits.GroupBy(x => x.Piece).OrderBy(g => PadOf(g.Key)))
        {
            var piece = acc.Key;
            // want is the piece's wanted length in fine blocks: 0.6 s for a kick at 44.1 kHz is
            // 414 blocks.
            var want = (int)Math.Ceiling(WantedSeconds(piece) / fineSeconds);
            var bodyLevel = acc.Max(x => x.Level);
            var (at, bend, best, clean) = (-1, 0, double.NegativeInfinity, false);
            foreach (var x in acc)
            {
                // Only hits within 9 dB of the piece's loudest hit compete.
                if (x.Level < bodyLevel - 9)
                {
                    continue;
                }
                var alone = !hits.Any(o => o.Piece != piece && Math.Abs(o.At - x.At) <= tol);
                if (alone)
                {
                    // Kicks and hats also count as not alone when a loose snare or clap candidate
                    // lies within tol.
                    alone = piece is DrumPiece.Snare or DrumPiece.Clap || !candidates.Any(o => Math.Abs(o.At - x.At) <= tol);
                }
                var i = Array.BinarySearch(onsetFrames, x.At);
                if (i < 0)
                {
                    i = ~i;
                }
                var next = int.MaxValue;
                for (var k = i; k < onsetFrames.Length; k++)
                {
                    // next is the first attack of any hit, the same piece included, more than tol
                    // after this one. With none, length is want.
                    if (onsetFrames[k] > x.At + tol)
                    {
                        next = onsetFrames[k];
                        break;
                    }
                }
                var length = (int)Math.Min(want, (long)next - x.At - 1L);
                // The level term lies between -0.5 and 0 and the length term between 0 and 1. An
                // alone hit at full length, 3 dB below the loudest, scores 1 + 1 - 0.17 = 1.83.
                // That is more than any hit that is not alone can reach, since such a hit scores
                // at most 1.
                var score = (alone ? 1 : 0) + (double)length / want + (x.Level - bodyLevel) / 18;
                if (score > best)
                {
                    (at, bend, best, clean) = (x.At, length, score, alone);
                }
            }
            if (at < 0)
            {
                continue;
            }
            var peak = -120.0;
            // peak is the loudest full-band level over the first quarter of the span, at least
            // four blocks, starting from the -120 dB silence floor.
            for (var s = at; s < Math.Min(floor.Length, at + Math.Max(4, bend / 4)); s++)
            {
                peak = Math.Max(peak, floor[s]);
            }
            // The sound lasts at least 40 ms (28 blocks at 44.1 kHz). It is extended while the
            // level stays within 50 dB of that peak, up to the span before the next onset.
            var end = Math.Max(1, (int)Math.Ceiling(0.040 / fineSeconds));
            while (end < bend && at + end < floor.Length && floor[at + end] > peak - 50)
            {
                end++;
            }
            // The sound starts 1 ms before its attack, but not before zero, and lasts its measured
            // length plus 1 ms. It carries the piece's hit count and a flag that is true when the
            // chosen hit was not alone.
            sounds.Add(new DrumSound(piece, PadOf(piece), Math.Max(0, at * fineSeconds - 0.001), Math.Min(end, Math.Max(bend, 1)) * fineSeconds + 0.001, acc.Count(), !clean));
        }
        // Attacks are converted from fine blocks to seconds.
        return new(hits.Select(x => new DrumHit(x.At * fineSeconds, x.Piece, x.Level)).ToList(), sounds);
    }
}
