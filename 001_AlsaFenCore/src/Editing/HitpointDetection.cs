using AlsaFen.Engine;

namespace AlsaFen.Core.Editing;

/// <summary>One transient: where it is, how big a jump it is over what led up to it, and how loud it is.</summary>
public sealed record HitpointCandidate(double Seconds, double RiseDb, double LevelDb);

/// <summary>
/// Finds the transients in a loop or a break — the kick, the snare, the pluck — so a machine can slice it where a
/// person would, and so sample-accurate slicing (which the zero-crossing-only split can't give for freehand
/// placement) has somewhere real to aim.
///
/// The detector folds the file to mono and works on <b>short-term energy</b> in windows of about 1.3 ms.
/// A transient is a place where the windows <em>behind</em> it (quiet) and the window <em>under</em> it (the
/// attack) are far apart — plus an absolute minimum, below which nothing counts as a hit. Comparing only the two
/// is what lets a hit on a sustained bass tone be told apart from a gentle swell: a swell's two windows are the
/// same level, a hit's aren't.
/// </summary>
public static class HitpointDetection
{
    /// <summary>No two hit points closer than this. A 200 BPM 1/16th-note kick is 75 ms, so this still lets those through.</summary>
    public const double MinGapSeconds = 0.03;

    /// <summary>How far above the running noise floor a window has to be to count, by sensitivity (least → most).</summary>
    public static double MinRiseDb(double sensitivity) => 20 - 16 * Math.Clamp(sensitivity, 0, 1); // 20 … 4 dB

    /// <summary>…and how loud a hit has to be, in dBFS.</summary>
    public static double MinLevelDb(double sensitivity) => -24 - 36 * Math.Clamp(sensitivity, 0, 1); // -24 … -60 dBFS

    public static bool Passes(HitpointCandidate c, double sensitivity) => c.RiseDb >= MinRiseDb(sensitivity) && c.LevelDb >= MinLevelDb(sensitivity);

    /// <summary>
    /// Every transient in <paramref name="info"/>, onset first, already thinned to one per hit. Works on whole windows,
    /// so it's as fast as the engine can read the file. Each onset is refined to the sample and pulled back towards
    /// the nearby zero crossing it rose from.
    /// </summary>
    public static IReadOnlyList<HitpointCandidate> Detect(AudioEngine engine, ulong sampleId, SampleInfo info)
    {
        int rate = Math.Max(1, info.SampleRate), channels = Math.Max(1, info.Channels);
        long total = (long)info.Frames;
        // A hop is about 1.3 ms but never under 16 frames. At 48 kHz that is 64 frames.
        int hop = Math.Max(16, rate / 750); // 1.3 ms
        // The tail after the last whole hop is ignored.
        int n = (int)Math.Min(int.MaxValue, total / hop);
        if (n < 8) return Array.Empty<HitpointCandidate>();

        double[] power = new double[n];
        var buffer = new float[1 << 16]; var mono = new float[1 << 16];
        for (long from = 0; from < (long)n * hop; from += 1 << 16)
        {
            // Chunks are 65536 frames. Both frame positions and the hop are whole frames, so a
            // window can straddle a chunk boundary and still accumulate correctly, because power
            // is indexed by the absolute frame.
            int count = (int)Math.Min(1 << 16, (long)n * hop - from);
            Array.Clear(mono, 0, count);
            for (int c = 0; c < channels; c++)
            {
                int got = engine.ReadFrames(sampleId, c, from, buffer.AsSpan(0, count));
                // Frames past what ReadFrames returned stay zero from the clear above, so a short
                // read counts as silence.
                for (int i = 0; i < got; i++) mono[i] += buffer[i] / channels;
            }
            for (int i = 0; i < count; i++) power[(int)((from + i) / hop)] += (double)mono[i] * mono[i];
        }

        var db = new double[n];
        // Each dB value averages a window with its successor, which is why the divisor is 2 * hop;
        // the last window is doubled with itself. The 1e-12 term keeps log10 finite on digital
        // silence.
        for (int w = 0; w < n; w++) db[w] = 10 * Math.Log10((power[w] + (w + 1 < n ? power[w + 1] : power[w])) / (2 * hop) + 1e-12);

        // At 48 kHz with a 64-frame hop, gap is round(22.5) = 22 windows (about 30 ms), and reach
        // below is round(7.5) = 8 windows.
        int gap = Math.Max(4, (int)Math.Round(MinGapSeconds * rate / hop));      // how much of this counts as "just before"
        int reach = Math.Max(2, (int)Math.Round(0.010 * rate / hop));            // how much of it counts as "under the transient"
        var rise = new double[n]; var floor = new double[n];
        for (int w = 1; w < n; w++)
        {
            double f = double.MaxValue;
            // The floor is the quietest window in the preceding gap windows, so a steady tone
            // rises 0 dB over its own floor.
            for (int i = Math.Max(0, w - gap); i < w; i++) f = Math.Min(f, db[i]);
            floor[w] = f; rise[w] = db[w] - f;
        }

        var found = new List<HitpointCandidate>();
        for (int w = 1; w < n; w++)
        {
            // These fixed limits match the loosest sensitivity (4 dB rise, about -60 dBFS), so
            // Passes can tighten them later without rerunning detection.
            if (rise[w] < 4 || db[w] < -66) continue;                            // below these there's no transient, only gain staging
            bool strongest = true;
            for (int i = Math.Max(1, w - reach); i <= Math.Min(n - 1, w + reach) && strongest; i++)
                if (rise[i] > rise[w] || (rise[i] == rise[w] && i < w)) strongest = false;
            if (!strongest) continue;

            // Where it really starts: walk back over the windows still well above the floor the hit rose from,
            // to the front of the hit, which is what a split belongs at.
            int first = w;
            while (first > 1 && db[first - 1] > floor[w] + 3 && w - first < gap) first--;
            // The search spans two windows before the walked-back start to two windows past the
            // peak window's successor. The floor is converted from power dB to amplitude, dividing
            // by 20.
            var (seconds, level) = Refine(engine, sampleId, channels, total, rate, (first - 2) * (long)hop, (w + 2) * (long)hop + 2 * hop, Math.Pow(10, floor[w] / 20));
            found.Add(new(seconds, rise[w], level));
        }

        // Thin what's left: where two candidates are close, the bigger one is *the* transient (the lesser is its wake or its tail).
        var result = new List<HitpointCandidate>();
        // Candidates are sorted by time, and each one is compared only with the last one kept. So
        // a chain of close hits collapses towards the largest rise, but the time of the first kept
        // hit is not used as an anchor.
        foreach (var c in found.OrderBy(c => c.Seconds))
        {
            if (result.Count > 0 && c.Seconds - result[^1].Seconds < MinGapSeconds)
            {
                if (c.RiseDb > result[^1].RiseDb) result[^1] = c;
                continue;
            }
            result.Add(c);
        }
        return result;
    }

    /// <summary>
    /// Where a transient really starts, to the sample, and how loud it really is. The 1.3 ms windows lose about that
    /// much on each side, and report a whole window's loudness, not the hit's.
    ///
    /// This refines on the <em>samples</em>: find the first sample that's clearly above the quiet that came before,
    /// then walk back, at most 2 ms, across the rise towards its zero crossing. The level is the peak of the stretch.
    /// </summary>
    private static (double Seconds, double LevelDb) Refine(AudioEngine engine, ulong sampleId, int channels,
        long total, int rate, long from, long to, double quietRms)
    {
        from = Math.Clamp(from, 0, total);
        // The span is at least MinGapSeconds long and clipped to the file, so a hit near the end
        // gets a shorter span.
        int len = (int)(Math.Clamp(Math.Max(to, from + (long)(MinGapSeconds * rate)), from, total) - from);
        // An empty span, at the file end, gives the clamped start position and a nominal -120 dB.
        if (len <= 0) return ((double)from / rate, -120);
        var buffer = new float[len]; var s = new float[len];
        for (int c = 0; c < channels; c++) { int got = engine.ReadFrames(sampleId, c, from, s); for (int i = 0; i < got; i++) buffer[i] += s[i] / channels; }

        float peak = 0; foreach (float v in buffer) peak = Math.Max(peak, Math.Abs(v));
        // A hit must exceed twice the quiet amplitude (about +6 dB) or a tenth of the span's peak,
        // whichever is higher, so loud hits over low noise are not triggered early.
        double loud = Math.Max(quietRms * 2, peak * 0.10);

        // 1. The first sample that's clearly above the quiet that was already there, i.e. that the hit has started.
        int i0 = 0; while (i0 < len - 1 && Math.Abs(buffer[i0]) < loud) i0++;
        // 2. Back across the rise towards its zero crossing, so a slice there can't click. Back at most 2 ms.
        int at = i0, limit = Math.Max(0, i0 - rate / 500);
        while (at > limit && Math.Sign(buffer[at - 1]) == Math.Sign(buffer[i0]) && Math.Abs(buffer[at - 1]) <= Math.Abs(buffer[at]) && buffer[at - 1] != 0) at--;

        // The peak is floored at 1e-6, so an all-silent span reports -120 dBFS rather than minus
        // infinity.
        return ((from + at) / (double)rate, 20 * Math.Log10(Math.Max((double)peak, 1e-6)));
    }
}
