namespace AlsaFen.Core.Stems;

/// <summary>Monophonic line transcription (bass by default): mono-mix, low-pass, decimate, YIN f0 per window.
/// Level gate at -40dB below the stem's P99 level; onsets from a 4ms level envelope; a note is cut after 3 frames
/// off its median pitch; notes under 30ms are dropped. Octave errors flagged by the YIN votes are corrected against
/// neighbouring notes. A silent stem gives no notes.</summary>
public static class BassTranscriber
{
    private const double HopSeconds = 0.01;      // YIN frame hop
    private const double FineSeconds = 0.004;    // dB sampling window size for the onset envelope
    public const double MaxSeconds = 2400;      // cap CPU

    // Mono-mix L,R -> low-pass -> decimate to about the range's target rate.
    // A Range is the transcription tuning: which pitches YIN may pick, how much of the band to keep,
    // and how wide the f0 window is. Bass and lead stems want entirely different numbers.
    /// <summary>YIN/spectral tuning for one stem class. Bass lives low with a slow 70ms window; the
    /// lead voice lives higher with a faster 40ms window.</summary>
    public sealed record Range(double MinHz, double MaxHz, double WindowSeconds, double LowPassHz, int TargetRate)
    {
        public static readonly Range Bass = new(30, 400, 0.07, 800, 5512);
        public static readonly Range Lead = new(80, 1500, 0.04, 4000, 11025);
    }

    private static (float[] Mono, double Rate) Decimate(Action<long, Span<float>, Span<float>> read, long frames, int rate, Range range, CancellationToken cancel)
    {
        frames = Math.Min(frames, (long)(MaxSeconds * rate));
        int step = Math.Max(1, rate / range.TargetRate);
        var output = new float[frames / step];
        var low = Biquad.LowPass(range.LowPassHz, rate);
        var low2 = Biquad.LowPass(range.LowPassHz, rate);
        const int chunk = 1 << 16;
        var left = new float[chunk];
        var right = new float[chunk];
        long n = 0;
        for (long start = 0; start < frames; start += chunk)
        {
            cancel.ThrowIfCancellationRequested();
            int length = (int)Math.Min(chunk, frames - start);
            read(start, left.AsSpan(0, length), right.AsSpan(0, length));
            for (int i = 0; i < length; i++)
            {
                // Two cascaded biquads: a 24dB/oct cut at the range's low-pass, so the decimated band has little energy to fold.
                double sample = low2.Run(low.Run((left[i] + right[i]) * 0.5));
                if ((start + i) % step == 0 && n < output.Length) output[n++] = (float)sample;
            }
        }
        return (output, rate / (double)step);
    }

    private static double Db(ReadOnlySpan<float> x)
    {
        double sum = 0; foreach (var v in x) sum += v * v;
        return 10 * Math.Log10(sum / Math.Max(1, x.Length) + 1e-12);
    }

    /// <summary>YIN f0 (de Cheveigné and Kawahara): cumulative mean normalised difference, first dip &lt;0.2,
    /// else the deepest dip if it is at most 0.35. Returns NaN when no confident period. The chosen lag is refined
    /// by parabolic interpolation through its neighbours. <paramref name="octave"/>
    /// is the octave vote when an alternative lag also fits (+1: lag/2 competitive, the pitch
    /// may be up an octave; -1: 2*lag clearly better, down an octave; 0: unambiguous).</summary>
    internal static double Yin(ReadOnlySpan<float> x, double rate, double minHz = 30, double maxHz = 400)
        => Yin(x, rate, minHz, maxHz, out _);

    internal static double Yin(ReadOnlySpan<float> x, double rate, double minHz, double maxHz, out int octave)
    {
        octave = 0;
        int minLag = Math.Max(2, (int)Math.Floor(rate / maxHz));
        int maxLag = Math.Min(x.Length / 2, (int)Math.Ceiling(rate / minHz));
        if (maxLag <= minLag + 2) return double.NaN;
        int n = x.Length - maxLag;
        var difference = new double[maxLag + 1];
        // Lag 0 is left at zero; the CMND below treats it separately as 1, so it never competes as
        // a period.
        for (int lag = 1; lag <= maxLag; lag++)
        {
            double sum = 0;
            for (int i = 0; i < n; i++) { float d = x[i] - x[i + lag]; sum += d * d; }
            difference[lag] = sum;
        }
        // Cumulative mean normalised difference (CMND): cmnd[0]=1, d'[t]=d[t]*t/sum_{1..t}.
        var cmnd = new double[maxLag + 1];
        cmnd[0] = 1;
        double running = 0;
        for (int lag = 1; lag <= maxLag; lag++)
        {
            running += difference[lag];
            // A silent window has a zero running sum, so its CMND stays at 1 and no dip below 0.2
            // or 0.35 can be found there.
            cmnd[lag] = running > 0 ? difference[lag] * lag / running : 1;
        }
        int best = -1;
        // The loop stops one short of maxLag so that lag + 1 is always a valid index for the
        // neighbour test.
        for (int lag = minLag; lag < maxLag; lag++)
            if (cmnd[lag] < 0.2 && cmnd[lag] <= cmnd[lag - 1] && cmnd[lag] <= cmnd[lag + 1]) { best = lag; break; }
        if (best < 0)
        {
            var dip = double.MaxValue;
            for (int lag = minLag; lag < maxLag; lag++) if (cmnd[lag] < dip) { dip = cmnd[lag]; best = lag; }
            if (dip > 0.35) return double.NaN;
        }
        // A period whose half lag fits almost as well, or whose double lag fits clearly better, is flagged for the octave vote.
        var chosenCmnd = cmnd[best];
        // Halving is checked first; a periodic frame's double lag always fits about as well as
        // its period, so doubling votes down only when it fits clearly better.
        if (best / 2 >= minLag && Lowest(cmnd, best / 2) <= chosenCmnd + 0.08) octave = 1;
        else if (2 * best <= maxLag && Lowest(cmnd, 2 * best) + 0.08 <= chosenCmnd) octave = -1;
        // Parabolic (quadratic) dip interpolation in the CMND at fractional lag, not the integer lag.
        double refined = best;
        // Parabolic vertex: with a=0.3, b=0.1, c=0.2 the shift is 0.5*0.1/0.3, about 0.17, so lag
        // 50 becomes about 50.17.
        if (best > 1 && best < maxLag)
        {
            double a = cmnd[best - 1], b = cmnd[best], c = cmnd[best + 1];
            double denominator = a - 2 * b + c;
            if (Math.Abs(denominator) > 1e-12) refined = best + 0.5 * (a - c) / denominator;
        }
        return rate / refined;
    }

    /// <summary>
    /// Takes the lowest of the lag and its two neighbours; an index outside the array counts as 1,
    /// the worst CMND score.
    /// </summary>
    private static double Lowest(double[] cmnd, int lag) => Math.Min(cmnd[lag], Math.Min(lag > 0 ? cmnd[lag - 1] : 1, lag + 1 < cmnd.Length ? cmnd[lag + 1] : 1));

    public static IReadOnlyList<BassNote> Transcribe(Action<long, Span<float>, Span<float>> read, long frames, int rate, CancellationToken cancel = default, Range? range = null)
    {
        range ??= Range.Bass;
        var (mono, sr) = Decimate(read, frames, rate, range, cancel);
        int hop = Math.Max(1, (int)Math.Round(HopSeconds * sr));
        int window = (int)Math.Round(range.WindowSeconds * sr);
        int count = (mono.Length - window) / hop;
        if (count < 3) return Array.Empty<BassNote>();

        // 1) Per-overlapping-frame level (dB) for the gate.
        var levels = new double[count];
        for (int j = 0; j < count; j++) levels[j] = Db(mono.AsSpan(j * hop, window));

        // 2) Gate at -40dB relative to the stem's P99 level. A stem whose P99 level is below -90dB has no notes.
        var sorted = levels.OrderBy(v => v).ToArray();
        // P99 rather than the maximum, so a single click cannot raise the gate; with 200 frames
        // this picks sorted[197].
        double max = sorted[Math.Clamp((int)(0.99 * (sorted.Length - 1)), 0, sorted.Length - 1)];
        if (max < -90) return Array.Empty<BassNote>();

        // 3) YIN f0 for gated frames; NaN (unvoiced) elsewhere. Each voiced frame also records its octave vote.
        var frequency = new double[count];
        var votes = new int[count];
        for (int j = 0; j < count; j++)
        {
            // Cancellation is polled once every 64 frames to keep the check out of the inner cost.
            if ((j & 63) == 0) cancel.ThrowIfCancellationRequested();
            frequency[j] = levels[j] >= max - 40
                ? Yin(mono.AsSpan(j * hop, window), sr, range.MinHz, range.MaxHz, out votes[j])
                : double.NaN;
        }

        // 4) Onsets. Build a 4ms-window dB envelope, smooth it, and take peaks above the -35dB gate that rise
        //    at least 6dB over the preceding 28ms and lie at least 52ms apart. Peaks are in time order.
        int fineHop = Math.Max(1, (int)Math.Round(FineSeconds * sr));
        int fineCount = mono.Length / fineHop;
        var fineEnvelope = new double[fineCount];
        for (int j = 0; j < fineCount; j++) fineEnvelope[j] = Db(mono.AsSpan(j * fineHop, fineHop));
        // Running-sum smoothing over 6 windows (24ms).
        int subs = 6;
        var smooth = new double[fineCount];
        double running = 0;
        for (int j = 0; j < fineCount; j++)
        {
            running += Math.Pow(10, fineEnvelope[j] / 10);
            if (j >= subs) running -= Math.Pow(10, fineEnvelope[j - subs] / 10);
            // Averaging is done on power, not dB, and the divisor ramps up from 1 so the first
            // five windows are not pulled down.
            smooth[j] = 10 * Math.Log10(Math.Max(running, 1e-12) / Math.Min(subs, j + 1));
        }
        int peakMin = 13;     // minimum spacing between peaks, in envelope windows
        int riseWindow = 7;   // lookback for the rise, in envelope windows
        var peaks = new List<double>();
        int lastPeak = -peakMin;
        for (int j = 0; j < fineCount; j++)
        {
            if (j - lastPeak < peakMin || smooth[j] < max - 35) continue;
            // The peak must rise at least 6dB above the lowest smoothed level just before it.
            double before = j < riseWindow ? -120 : double.MaxValue;
            for (int back = Math.Max(0, j - riseWindow); back < j; back++) before = Math.Min(before, smooth[back]);
            if (smooth[j] - before < 6) continue;
            // Move the onset back to where the raw envelope first rose 3dB above that low.
            int start = j;
            while (start > Math.Max(0, j - subs - 2) && fineEnvelope[start - 1] - before >= 3) start--;
            // The FineSeconds factors cancel: start 25 with fineHop 22 at 5512.5Hz gives 550 /
            // 5512.5, about 0.0998s.
            peaks.Add(start * FineSeconds * fineHop / (sr * FineSeconds));
            lastPeak = j;
        }

        // 5) Note assembly.
        var notes = new List<BassNote>();
        var octaveVotes = new List<int>();   // per-note octave vote, -1/0/+1, for post-assembly correction
        int? first = null;
        double envelopePeak = -120, noteStart = 0;
        var pitches = new List<double>(); var votesInNote = new List<int>();
        int unvoiced = 0, moved = 0;
        double? assignedPeak = null;
        bool decayed = false;
        // Counts unvoiced frames between notes; three of them let a voiced frame open a note after
        // a decay close.
        int gate = 0;  // unvoiced frames seen while no note is open
        void Close(double end)
        {
            // An open note with no pitches is dropped and its state cleared, so the notes and
            // octaveVotes lists stay the same length.
            if (first == null || pitches.Count == 0) { first = null; envelopePeak = -120; unvoiced = 0; moved = 0; pitches.Clear(); votesInNote.Clear(); return; }
            // Notes shorter than 30ms are discarded, together with their octave vote.
            if (end - noteStart >= 0.03)
            {
                var ordered = pitches.OrderBy(p => p).ToArray();
                // The median pitch is rounded to a MIDI number and clamped to 0..127.
                int voted = (int)Math.Clamp(Math.Round(ordered[ordered.Length / 2]), 0, 127);
                notes.Add(new BassNote(noteStart, end, voted, envelopePeak));
                int down = votesInNote.Count(v => v < 0), up = votesInNote.Count(v => v > 0);
                // A vote counts only when it holds a strict majority of the note's frames; a tie
                // gives 0.
                octaveVotes.Add(down * 2 > votesInNote.Count ? -1 : up * 2 > votesInNote.Count ? 1 : 0);
            }
            first = null; envelopePeak = -120; unvoiced = 0; moved = 0; pitches.Clear(); votesInNote.Clear();
        }
        // A frame's time is its window centre, not its first sample.
        double Time(int j) => (j * hop + window / 2.0) / sr;

        int next = 0;
        for (int i = 0; i < count; i++)
        {
            double at = Time(i);
            bool voiced = !double.IsNaN(frequency[i]);
            double midi = voiced ? 69 + 12 * Math.Log2(frequency[i] / 440.0) : double.NaN;

            bool onsetSplit = false; double splitAt = 0;
            // All peaks up to 5ms past this frame are used; when several are pending, only the
            // last one becomes the split point.
            while (next < peaks.Count && peaks[next] <= at + 0.005)
            {
                onsetSplit = true; splitAt = peaks[next]; next++;
            }

            // Onset detected during a running note: close the note at the onset; the next note may start there.
            if (onsetSplit && first != null) Close(splitAt);
            // The onset is kept for the next note to start at, even if this frame is unvoiced.
            if (onsetSplit) assignedPeak = splitAt;

            if (first == null)
            {
                if (!voiced) { gate++; }
                else if (!decayed || assignedPeak != null || gate >= 3)
                {
                    // After a decay close, only a detected onset or enough unvoiced frames start the next note.
                    decayed = false;
                    gate = 0;
                    first = i; envelopePeak = levels[i];
                    // Start at a recent onset if there is one, otherwise half a hop before the frame centre.
                    noteStart = assignedPeak is double onset && at - onset < range.WindowSeconds ? onset : at - 0.005;
                    assignedPeak = null;
                    pitches.Add(midi); votesInNote.Add(votes[i]);
                }
                continue;
            }
            // Once a note is open, a pending onset is no longer wanted; it must not move a later
            // note's start.
            assignedPeak = null;

            envelopePeak = Math.Max(envelopePeak, levels[i]);
            // Decay gate: level falls >30dB below the note's peak. Close.
            if (levels[i] < envelopePeak - 30) { Close(at); decayed = true; continue; }

            // Three unvoiced frames end the note at the first of them, two hops back.
            if (!voiced) { if (++unvoiced >= 3) Close(at - 2 * HopSeconds); continue; }
            unvoiced = 0;

            // Pitch-displacement gate: three frames at least 0.8 semitones off the note's median pitch
            // close the note and start a new one; a shorter wobble does not cut the note.
            double median = pitches.OrderBy(p => p).ElementAt(pitches.Count / 2);
            if (Math.Abs(midi - median) >= 0.8 && pitches.Count >= 3)
            {
                moved++;
                // On the third off-pitch frame the new note begins two hops back, where the move
                // started; earlier off frames are not added to it.
                if (moved >= 3) { Close(at - 2 * HopSeconds); first = i; noteStart = at - 2 * HopSeconds; envelopePeak = levels[i]; pitches.Add(midi); votesInNote.Add(votes[i]); }
                continue;
            }
            moved = 0;
            pitches.Add(midi); votesInNote.Add(votes[i]);
        }
        // Whatever note is still open is closed half a hop past the last frame's centre.
        Close(Time(count - 1) + 0.005);
        FixOctaves(notes, octaveVotes);
        // Levels become relative to the loudest note; the stem's own loudness is the track fader's job.
        double loudest = notes.Count > 0 ? notes.Max(n => n.LevelDb) : 0;
        return notes.Select(n => n with { LevelDb = n.LevelDb - loudest }).ToList();
    }

    /// <summary>A note whose octave votes mostly lean one way is moved an octave that way when that lands it
    /// at least 6 semitones closer to the median pitch of up to four notes on either side (notes without an
    /// octave vote are preferred when there are at least two).</summary>
    internal static void FixOctaves(List<BassNote> notes, IReadOnlyList<int> octaveVotes)
    {
        for (int i = 0; i < notes.Count; i++)
        {
            if (octaveVotes[i] == 0) continue;
            // Up to four notes on each side; hi is exclusive, so i + 5 includes note i + 4.
            int lo = Math.Max(0, i - 4), hi = Math.Min(notes.Count, i + 5);
            var others = Enumerable.Range(lo, hi - lo).Where(k => k != i).ToList();
            var clean = others.Where(k => octaveVotes[k] == 0).Select(k => notes[k].Pitch).ToList();
            var mode = clean.Count >= 2 ? clean : others.Select(k => notes[k].Pitch).ToList();
            if (mode.Count == 0) continue;
            // An even count takes the upper of the two middle pitches.
            int anchor = mode.OrderBy(p => p).ElementAt(mode.Count / 2);
            int flipped = notes[i].Pitch + 12 * octaveVotes[i];
            // With anchor 40 and a note at 52 voting -1, flipping gives 40, which is 12 closer, so
            // the note moves.
            if (Math.Abs(flipped - anchor) + 6 <= Math.Abs(notes[i].Pitch - anchor))
                notes[i] = notes[i] with { Pitch = flipped };
        }
    }

    // Finds the step pattern (index into PatternSteps, 0 when none) that the largest share of measures between
    // from and to match exactly, with that share. A start within a quarter slot of its nearest cell occupies it;
    // any other start makes its measure a mismatch. A pattern needs at least 4 measures with notes to be judged.
    public static ValueTuple<int, double> Pattern(IReadOnlyList<double> starts, double from, double to)
    {
        int best = 0; double bestAgreement = 0;
        for (int i = 1; i < PatternSteps.Count; i++)
        {
            var steps = PatternSteps[i]; int n = steps.Length; double slot = 1.0 / n;
            int measures = 0, agreeing = 0;
            // Measures are counted in whole units from the floor of from; a measure is checked
            // only when its start is before to.
            for (double measure = Math.Floor(from); measure < to; measure++)
            {
                var occupied = new bool[n]; bool off = false;
                foreach (var start in starts)
                {
                    // A measure takes starts from half a slot before its downbeat up to half a
                    // slot before the next one.
                    if (start < measure - slot / 2 || start >= measure + 1 - slot / 2) continue;
                    int s = (int)Math.Round((start - measure) / slot);
                    // Rounding can reach cell n only for a start just under the window's end,
                    // which belongs to the next downbeat.
                    if (s >= n) continue;
                    // Within a quarter slot of the nearest cell occupies it; anything else is off the grid.
                    (Math.Abs(start - (measure + s * slot)) <= slot / 4 ? ref occupied[Math.Max(0, s)] : ref off) = true;
                }
                // Measures with no starts at all are skipped and do not count toward the four
                // needed.
                if (!occupied.Any(o => o) && !off) continue;
                measures++;
                if (!off && Enumerable.Range(0, n).All(k => occupied[k] == (steps[k] == 'x'))) agreeing++;
            }
            if (measures < 4) continue; // too few measures to judge
            double agreement = (double)agreeing / measures;
            // Strictly greater, so on equal agreement the lower pattern index is kept.
            if (agreement > bestAgreement) { bestAgreement = agreement; best = i; }
        }
        return (best, bestAgreement);
    }

    /// <summary>Step patterns by index: 'x' marks an occupied slot, '-' an empty one. Index 0 is the empty
    /// pattern, returned when nothing matches.</summary>
    public static readonly IReadOnlyList<string> PatternSteps = ["", "-xxx", "-xx-", "--x-", "-xx", "xxxx", "-x-x"];

    private struct Biquad
    {
        private double _b0, _b1, _b2, _a1, _a2;
        private double _x1, _x2, _y1, _y2;

        // Second-order Butterworth low-pass; the cutoff is kept below 0.45 of the rate.
        public static Biquad LowPass(double hz, double rate)
        {
            // Limiting the cutoff to 0.45 of the rate keeps omega below pi, where the formula is
            // valid.
            double omega = 2 * Math.PI * Math.Min(hz, rate * 0.45) / rate;
            double cos = Math.Cos(omega);
            double alpha = Math.Sin(omega) / Math.Sqrt(2);
            double a0 = 1 + alpha;
            return new Biquad { _b0 = (1 - cos) / 2 / a0, _b1 = (1 - cos) / a0, _b2 = (1 - cos) / 2 / a0, _a1 = -2 * cos / a0, _a2 = (1 - alpha) / a0 };
        }

        public double Run(double x)
        {
            // Direct form I: the two last inputs and outputs are kept in the struct, so each
            // channel needs its own instance.
            double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1; _x1 = x;
            _y2 = _y1; _y1 = y;
            return y;
        }
    }
}
