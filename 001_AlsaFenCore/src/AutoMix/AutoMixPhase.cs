using System.Globalization;

using AlsaFen.Core.Mastering;



namespace AlsaFen.Core.AutoMix;



/// <summary>Align the phase between the kick and the bass when their low ends push against each other. This happens when one has its polarity turned, or comes a little late or early against the other. The lows of both are compared by correlation. The fix is a Phase Align on the bass.</summary>
public static class AutoMixPhase
{
    /// <summary>The rate the low waves are read and compared at: 1 kHz.</summary>
    public const int Rate = 1000;

    /// <summary>The span read from each stem's start, in seconds.</summary>
    public const int Seconds = 60;

    /// <summary>How far either way, in milliseconds, the best match between two stems is searched for.</summary>
    public const int MaxLagMs = 10;

    /// <summary>Below this the lows barely correlate either way — nothing to align.</summary>
    public const double MinMatch = 0.3;

    /// <summary>A shift under a millisecond is not worth moving.</summary>
    public const double MinDelayMs = 1;

    /// <summary>The name the added Phase Align goes under.</summary>
    public const string DeviceName = "Auto Mix Phase";

    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>A stem's low end as a mono wave at Rate, up to Seconds long. The render's stereo float WAV is averaged to mono and passed through two one-pole low-pass stages at 150 Hz. It is then sampled every step frames. The wave is shorter where the file ends first.</summary>
    public static float[]? LowWave(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        (uint rate, long frames) = MixAnalysis.ReadHeader(fs);
        int step = Math.Max(1, (int)Math.Round(rate / (double)Rate)), take = (int)Math.Min(frames / step, Seconds * Rate);
        var w = new float[take];
        // This is the one-pole coefficient for 150 Hz at the file's own rate. Applied twice in
        // line 121, it gives a steeper low-pass before decimation.
        double a = 1 - Math.Exp(-2 * Math.PI * 150 / rate), lo = 0, bp = 0;
        var buffer = new byte[32768];
        long done = 0;
        int got = 0;
        while (got < take && done < frames)
        {
            int frames2 = (int)Math.Min(4096, frames - done);
            // Each frame is 8 bytes: two little-endian 32-bit floats, left then right. The count
            // is whole frames, so a trailing partial frame is dropped.
            int read = fs.ReadAtLeast(buffer.AsSpan(0, frames2 * 8), frames2 * 8, false) / 8;
            if (read == 0) break;
            for (int i = 0; i < read && got < take; i++)
            {
                double x = 0.5 * (System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(8 * i)) + System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(8 * i + 4)));
                lo += a * (x - lo); bp += a * (lo - bp);
                // A sample is kept only when the absolute frame index is a multiple of step. This
                // keeps the spacing even across chunk boundaries. At 48 kHz step is 48, which
                // keeps every 48th filtered frame.
                if ((done + i) % step == 0) w[got++] = (float)bp;
            }
            done += read;
        }
        // The wave is trimmed when the file ends before take samples. A short render therefore
        // yields a short wave rather than trailing zeros.
        return got == take ? w : w[..got];
    }

    /// <summary>The lag (in milliseconds, positive <c>B</c> is late) and correlation of <c>A</c> and <c>B</c> at their best match within MaxLagMs. The lag is refined between samples. Also returns the correlation in sync. null where the waves are shorter than a second or hold nothing.</summary>
    public static (double lag, double correlation, double inSync)? Compare(float[] a, float[] b)
    {
        int n = Math.Min(a.Length, b.Length);
        if (n < Rate) return null;
        double ea = 0, eb = 0;
        for (int i = 0; i < n; i++) { ea += (double)a[i] * a[i]; eb += (double)b[i] * b[i]; }
        double norm = Math.Sqrt(ea * eb);
        if (norm < 1e-9) return null;
        double At(int lag) // the correlation at a whole-sample lag (positive: B late), over every overlapping sample
        {
            double s = 0;
            // Only overlapping samples are summed, but the norm is over all n. A larger lag
            // therefore sums fewer terms, and at 10 ms of 60 s that bias is negligible.
            for (int i = Math.Max(0, -lag); i < n && i + lag < n; i++) s += (double)a[i] * b[i + lag];
            return s / norm;
        }
        int best = 0; double peak = At(0), inSync = peak;
        // One sample is 1 ms at Rate, so the search spans ±10 ms in whole steps. Lag 0 is compared
        // again here but cannot replace itself.
        for (int lag = -MaxLagMs; lag <= MaxLagMs; lag++)
        {
            double c = At(lag);
            // The peak is picked by magnitude, so a strong negative match wins over a weaker
            // positive one. That is how inverted polarity is caught.
            if (Math.Abs(c) > Math.Abs(peak)) (peak, best) = (c, lag);
        }
        // A parabola through the best lag and its two neighbours places the match between samples, at most half a sample off.
        double offset = 0;
        // The refinement is skipped at the search edge, because only one neighbour is inside the
        // range there.
        if (best > -MaxLagMs && best < MaxLagMs)
        {
            double p = At(best - 1), c = peak, r = At(best + 1), d = p - 2 * c + r;
            if (Math.Abs(d) > 1e-12) offset = Math.Clamp(0.5 * (p - r) / d, -0.5, 0.5);
        }
        // This converts samples to ms, 1 ms per sample at 1 kHz. For example, best = 3 with offset
        // -0.2 gives 2.8 ms.
        return ((best + offset) * (1000.0 / Rate), peak, inSync);
    }

    /// <summary>The kick and the bass whose lows push against each other. Either their best match is upside down, or it lies at least MinDelayMs away and clearly above the match in sync. The fix is a Phase Align on the bass, set to turn its polarity and/or delay it by up to 20 ms. null where either role is missing, the bass is already phased, or the lows barely correlate.</summary>
    public static AutoMixFinding? Find(IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, Func<ulong, bool> phased)
    {
        if (Role(stems, roles, AutoMixRole.Kick) is not { } kick || Role(stems, roles, AutoMixRole.Bass) is not { } bass || phased(bass.TrackId)) return null;
        // Role only returns stems with a LowWave, so the null-forgiving operators hold.
        if (Compare(kick.LowWave!, bass.LowWave!) is not { } m || Math.Abs(m.correlation) < MinMatch) return null;
        bool inverted = m.correlation < 0;
        // A shift counts only when the best match beats the in-sync correlation by more than 0.1
        // in magnitude. Otherwise a flat correlation curve would produce spurious delays.
        bool shifted = Math.Abs(m.lag) >= MinDelayMs && Math.Abs(m.correlation) > Math.Abs(m.inSync) + 0.1;
        if (!inverted && !shifted) return null;
        var what = new List<string>();
        if (inverted) what.Add("its polarity is turned");
        if (shifted) what.Add(T($"it comes {Math.Abs(m.lag):0.0} ms {(m.lag > 0 ? "late" : "early")}"));
        var settings = new Dictionary<string, double>
        {
            ["invert_l"] = inverted ? 1 : 0,
            ["invert_r"] = inverted ? 1 : 0,
            ["delay"] = shifted ? Math.Round(Math.Clamp(-m.lag, -20, 20), 2) : 0,
        };
        return new AutoMixFinding($"phase:{kick.TrackId}:{bass.TrackId}", AutoMixFindingKind.LowEnd,
            Severity: Math.Min(0.6, MinMatch + Math.Abs(m.correlation) / 4),
            T($"{bass.Name} against {kick.Name}: {string.Join(" and ", what)}"),
            T($"Their lows match best {(inverted ? "upside down" : "shifted")} ({m.correlation:0.00} against {m.inSync:0.00} as they are): where they meet the low end thins out."),
            [kick.TrackId, bass.TrackId],
            [new("phase", T($"Align {bass.Name} to {kick.Name}{(inverted ? ": polarity turned" : "")}{(shifted ? T($"{(inverted ? "," : ":")} {Math.Abs(m.lag):0.0} ms {(m.lag > 0 ? "earlier" : "later")}") : "")} (Phase Align)"),
                "A Phase Align on the bass in front of its Mix Space: the lows of both push together again; checked on a new render.",
                [new AutoMixAddDevice(bass.TrackId, "phasealign", DeviceName, settings, null, 0)])], -1);
    }

    /// <summary>The loudest stem with the given role that has a low wave.</summary>
    private static AutoMixStem? Role(IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, AutoMixRole role)
    {
        var bass = stems.Where(s => roles.TryGetValue(s.TrackId, out var r) && r == role && s.LowWave != null).MaxBy(s => s.LevelLufs);
        return bass;
    }
}
