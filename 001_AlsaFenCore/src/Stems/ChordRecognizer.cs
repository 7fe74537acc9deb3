namespace AlsaFen.Core.Stems {
using AlsaFen.Core.Model;

/// <summary>One detected harmonic sound of the song.</summary>
public sealed record RecognisedChord(
    double Start, double End, int Root, ChordQuality Quality, int Bass);

/// <summary>
/// Chord recognition: per-frame chroma from a windowed FFT, summed over whole
/// beats (a chord lasts the beats it lasts, so beat-integration steadies the
/// frame-by-frame chroma), then matched per beat against 12 roots x 8
/// qualities.  Candidates are scored by correlation minus a per-quality
/// penalty that favours simpler qualities, and the per-beat winners are
/// conflated: a <see cref="ChangeCost"/> switching penalty lets a run of
/// ambiguous beats ride one clear label instead of flickering.
/// </summary>
public static class ChordRecognizer {
    private const int FftSize = 8192;             // ~170 ms: fine low-frequency bins
    private const int Hop = 2048;                 // ~43 ms frames
    private const double MinHz = 55, MaxHz = 4000, BassHz = 130;
    public const double ChangeCost = 0.12;

    /// <summary>Iterative radix-2 FFT in place.</summary>
    private static void Fft(double[] re, double[] im) {
        int n = re.Length;
        // Bit-reversal permutation; n must be a power of two for this and the butterflies below.
        for (int i = 1, j = 0; i < n; i++) {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1) {
            double ang = -2 * Math.PI / len;
            double wcos = Math.Cos(ang), wsin = Math.Sin(ang);
            for (int i = 0; i < n; i += len) {
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++) {
                    int a = i + k, b = a + len / 2;
                    double tr = re[b] * cr - im[b] * ci, ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                    (cr, ci) = (cr * wcos - ci * wsin, cr * wsin + ci * wcos);
                }
            }
        }
    }

    /// <summary>Chroma frames over the first 2400 seconds.</summary>
    public static IReadOnlyList<ChromaFrame> Chroma(Action<long, Span<float>, Span<float>> read, long frames, int rate,
        CancellationToken cancel = default) {
        // Caps analysis at 2400 seconds of audio, whatever length is given.
        frames = Math.Min(frames, (long)(2400.0 * rate));
        var window = Enumerable.Range(0, FftSize)
            .Select(i => 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / FftSize)).ToArray();
        var bin = new int[FftSize / 2];            // pitch class per FFT bin (-1 out of range)
        var wt = new double[FftSize / 2];          // cosine weight toward that note (inharmonicity)
        for (int k = 1; k < FftSize / 2; k++) {
            double f = k * (double)rate / FftSize;
            if (f < MinHz || f > MaxHz) { bin[k] = -1; continue; }
            // MIDI note number, with A440 as 69; 261.6 Hz gives about 60.
            double note = 69 + 12 * Math.Log2(f / 440);
            double nearest = Math.Round(note);
            // Double modulo keeps the class in 0..11 even for notes below MIDI 0, where % returns
            // a negative value.
            bin[k] = (int)(((nearest % 12) + 12) % 12);
            // Weight is 1 at a note centre and falls to 0 a quarter-tone away, so bins between two
            // notes add almost nothing.
            wt[k] = Math.Cos(Math.PI * (note - nearest));
        }
        var result = new List<ChromaFrame>();
        var re = new double[FftSize];
        var im = new double[FftSize];
        var l = new float[FftSize]; var r = new float[FftSize];
        // Only whole windows are analysed, so a tail shorter than FftSize gives no frame and fewer
        // than 8192 samples gives an empty list.
        for (long start = 0; start + FftSize <= frames; start += Hop) {
            // Checking cancellation every 64 frames keeps the token polled without a check per
            // FFT.
            if (result.Count % 64 == 0) cancel.ThrowIfCancellationRequested();
            read(start, l, r);
            double energy = 0;
            for (int i = 0; i < FftSize; i++) {
                double v = (l[i] + r[i]) * 0.5;
                energy += v * v;
                re[i] = v * window[i];
                im[i] = 0;
            }
            Fft(re, im);
            var chroma = new double[12];
            var bass = new double[12];
            for (int k = 1; k < FftSize / 2; k++) {
                if (bin[k] < 0) continue;
                // Square root of the magnitude compresses dynamics, so loud low partials do not
                // swamp the softer chord tones.
                double amp = Math.Sqrt(Math.Sqrt(re[k] * re[k] + im[k] * im[k])); // amplitude^0.5
                chroma[bin[k]] += amp * wt[k];
                if (k * (double)rate / FftSize < BassHz) bass[bin[k]] += amp * wt[k];
            }
            // Frame time is the window centre; the level adds 1e-12 so a silent frame gives -120
            // dB rather than negative infinity.
            result.Add(new ChromaFrame((start + FftSize / 2.0) / rate, chroma, bass,
                10 * Math.Log10(energy / FftSize + 1e-12)));
        }
        return result;
    }

    // Quality table: each quality and its overlap penalty.
    private static readonly (ChordQuality Q, double Penalty)[] Qualities = {
        (ChordQuality.Major, 0), (ChordQuality.Minor, 0),
        (ChordQuality.Dominant7, 0.06), (ChordQuality.Minor7, 0.06), (ChordQuality.Major7, 0.08),
        (ChordQuality.Sus4, 0.05), (ChordQuality.Sus2, 0.05), (ChordQuality.Diminished, 0.06),
    };

    /// <summary>Unit-norm chord template: root strongest, fifth and the rest weighted down.</summary>
    private static double[] Template(int root, ChordQuality quality) {
        var t = new double[12];
        var intervals = ChordSymbol.Intervals(quality);
        for (int d = 0; d < intervals.Length; d++)
            t[(root + intervals[d]) % 12] += d == 0 ? 1.2 : intervals[d] == 7 ? 1.0 : 0.9;
        double norm = Math.Sqrt(t.Sum(x => x * x));
        return t.Select(x => x / norm).ToArray();
    }

    /// <summary>
    /// Detected chords for a tempo grid of <paramref name="beats"/> beats
    /// (<paramref name="beatOf"/> maps seconds to the beat position).
    /// </summary>
    public static IReadOnlyList<RecognisedChord> Recognise(
        IReadOnlyList<ChromaFrame> frames, Func<double, double> beatOf, double beats) {
        // Subtracting 1e-9 keeps a whole beat count that floating point left just above an integer
        // from gaining an empty extra beat; 8.0000000001 beats gives 8, 8.3 gives 9.
        int n = (int)Math.Ceiling(beats - 1e-9);
        if (n <= 0 || frames.Count == 0) return Array.Empty<RecognisedChord>();
        var chroma = new double[n][]; var bass = new double[n][];
        var count = new int[n]; var level = new List<double>[n];
        for (int b = 0; b < n; b++) { chroma[b] = new double[12]; bass[b] = new double[12];
            level[b] = new List<double>(); }
        foreach (var f in frames) {
            double pos = beatOf(f.Seconds);
            if (pos < 0 || pos >= n) continue;
            int b = (int)pos;
            for (int i = 0; i < 12; i++) { chroma[b][i] += f.Chroma[i]; bass[b][i] += f.Bass[i]; }
            level[b].Add(f.LevelDb);
            count[b]++;
        }
        // Loudness of each beat's frames (median); quiet beats are not analysed.
        var loudness = level.Select(l => l.Count == 0 ? -120.0
            : l.Order().ElementAt(l.Count / 2)).ToArray();
        var levels = Enumerable.Range(0, n).Where(b => count[b] > 0).Select(b => loudness[b]).ToArray();
        if (levels.Length == 0) return Array.Empty<RecognisedChord>();
        // Index 0.95*(count-1) rounds down, so with 21 sounding beats the gate is the 20th
        // loudest-ranked value, and a single loud beat cannot lift it.
        double gate = levels.Order().ElementAt((int)(0.95 * (levels.Length - 1))); // 95th percentile

        var candidates = new List<(int Root, ChordQuality Q, double Pen, double[] Template)>();
        for (int root = 0; root < 12; root++)
            foreach (var (q, pen) in Qualities) candidates.Add((root, q, pen, Template(root, q)));
        int c = candidates.Count;

        var score = new double[n][];           // per-beat candidate scores
        var skip = new bool[n];                // beat too weak to analyse
        for (int b = 0; b < n; b++) {
            score[b] = new double[c];
            // A beat counts as quiet when it has no frames or sits more than 35 dB under the gate;
            // with a -10 dB gate, beats under -45 dB are skipped.
            bool quiet = count[b] == 0 || loudness[b] < gate - 35;
            double norm = Math.Sqrt(chroma[b].Sum(x => x * x));
            skip[b] = quiet || norm <= 0;
            if (skip[b]) continue;
            for (int q = 0; q < c; q++) {
                double corr = 0;
                for (int i = 0; i < 12; i++) corr += chroma[b][i] / norm * candidates[q].Template[i];
                // The penalty makes a seventh or sus chord win only when its correlation beats the
                // plain triad by more than the penalty gap.
                score[b][q] = corr - candidates[q].Pen;
            }
        }

        // Conflation: Viterbi path over beats; a <see cref="ChangeCost"/> switching
        // penalty lets a run of ambiguous beats ride one clear label.
        var path = new double[n][];
        var back = new int[n][];
        for (int b = 0; b < n; b++) {
            path[b] = new double[c]; back[b] = new int[c];
            if (skip[b]) continue;
            // A skipped beat breaks the path, so the next sounding beat starts afresh from its own
            // scores and cannot carry a label across silence.
            bool prevSilent = b == 0 || skip[b - 1];
            int best = 0; double stay = double.NegativeInfinity;
            if (!prevSilent) for (int q = 0; q < c; q++)
                if (path[b - 1][q] > stay) { stay = path[b - 1][q]; best = q; }
            for (int q = 0; q < c; q++) {
                if (prevSilent) { path[b][q] = score[b][q]; back[b][q] = -1; continue; }
                double switching = stay - ChangeCost;
                // Staying wins ties with switching, so a label changes only when the best previous
                // path beats this one's by more than ChangeCost.
                if (path[b - 1][q] >= switching) { path[b][q] = path[b - 1][q] + score[b][q]; back[b][q] = q; }
                else { path[b][q] = switching + score[b][q]; back[b][q] = best; }
            }
        }
        var state = new int[n];
        for (int b = n - 1; b >= 0; b--) {
            if (skip[b]) { state[b] = -1; continue; }
            // Backtracking restarts at each segment end (last beat or before a skipped beat) from
            // that beat's best total, since back pointers never cross silence.
            if (b == n - 1 || skip[b + 1] || state[b + 1] < 0) {
                int best = 0;
                for (int q = 1; q < c; q++) if (path[b][q] > path[b][best]) best = q;
                state[b] = best;
            } else state[b] = back[b + 1][state[b + 1]];
        }

        var result = new List<RecognisedChord>();
        int i0 = 0;
        while (i0 < n) {
            if (state[i0] < 0) { i0++; continue; }
            int i1 = i0;
            while (i1 + 1 < n && state[i1 + 1] == state[i0]) i1++;
            var cand = candidates[state[i0]];
            var runBass = new double[12];
            for (int b = i0; b <= i1; b++) for (int i = 0; i < 12; i++) runBass[i] += bass[b][i];
            int lowest = Array.IndexOf(runBass, runBass.Max());
            var tones = ChordSymbol.Intervals(cand.Q).Select(i => (cand.Root + i) % 12).ToList();
            // A slash bass needs a chord tone other than the root as the strongest bass class, at
            // least 1.5 times the root's bass energy; a silent run keeps -1.
            int slash = runBass.Max() > 0 && lowest != cand.Root && tones.Contains(lowest)
                     && runBass[lowest] >= 1.5 * runBass[cand.Root] ? lowest : -1;
            // Start and end are beat indices, not seconds; the last run ends at the fractional
            // beat count rather than past it.
            result.Add(new RecognisedChord(i0, Math.Min(beats, i1 + 1),
                cand.Root, cand.Q, slash));
            i0 = i1 + 1;
        }
        return result;
    }
}
}
