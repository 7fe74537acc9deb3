using AlsaFen.Core.Mastering;

namespace AlsaFen.Core.AutoMix;

/// <summary>What a single stem stream is, measured once at load.</summary>
/// <remarks>
/// Every judgement AutoMix makes about a stem afterwards — how busy it is,
/// whether it leads or follows, whether two stems actually fight — is a
/// comparison between instances of this. Level alone cannot say any of it: a
/// stab is loud and rare, a pad is quiet and constant, and the difference
/// between them is in the peak.
/// </remarks>
public sealed record StemFeatures(
    double LevelLufs,
    double ActiveRmsDb,
    double PeakDb,
    double CrestDb,
    double ActiveShare,
    double OnsetsPerSecond,
    double Sustain,
    double[] BandShares,
    double[] BandLevelDb,
    sbyte[][] BandFrames)
{
    /// <summary>What counts as a stem at all; below need not be shifted.</summary>
    public const double SilentLufs = -70.0;

    /// <summary>
    /// Non-finite covers the negative-infinity level given to stems with no loudness at all.
    /// </summary>
    public bool IsSilent => !double.IsFinite(LevelLufs) || LevelLufs <= SilentLufs;

    /// <summary>Low — where kick and bass mute each other.</summary>
    public double Low => BandShares[0] + BandShares[1];

    /// <summary>Mid — where leads and chords mute each other.</summary>
    public double Mid => BandShares[2] + BandShares[3];

    /// <summary>Highs — how much air a stem has.</summary>
    public double Bright => BandShares[4] + BandShares[5];

    /// <summary>The same stem <paramref name="db"/> louder.</summary>
    /// <remarks>
    /// Level, band levels and the per-frame band track all move by the same
    /// amount; frames already at the floor stay there. This is how a suggested
    /// fader change is evaluated against the full mix rather than just the
    /// stems that changed.
    /// </remarks>
    public StemFeatures Shifted(double db)
    {
        // A zero shift returns the same instance rather than a copy.
        if (db == 0.0)
        {
            return this;
        }

        // Band frames are stored as whole-dB sbytes, so they move by the rounded gain. Level
        // fields move by the exact gain, so a shift of 2.4 dB moves frames by 2 and levels by 2.4.
        var whole = (int)Math.Round(db);

        return this with
        {
            LevelLufs = LevelLufs + db,
            ActiveRmsDb = ActiveRmsDb + db,
            PeakDb = PeakDb + db,
            BandLevelDb = BandLevelDb.Select(v => v + db).ToArray(),
            BandFrames = BandFrames.Select(band => band.Select(
                f => f <= Listener.FloorDb ? f : (sbyte)Math.Clamp(f + whole, Listener.FloorDb, 30)).ToArray()).ToArray(),
        };
    }

    /// <summary>Measures a stem's WAV.</summary>
    public static (MixAnalysis audio, StemFeatures features) FromWav(
        string path, uint rate, CancellationToken cancel = default)
    {
        var listener = new Listener(rate);
        var audio = MixAnalysis.FromWav(path, cancel, listener);
        return (audio, listener.Finish(audio));
    }

    /// <summary>Measures a stem already read from disk.</summary>
    public static (MixAnalysis audio, StemFeatures features) FromChannels(
        uint rate, long frames, int channels, MixAnalysis.ChannelReader read, CancellationToken cancel = default)
    {
        var listener = new Listener(rate);
        var audio = MixAnalysis.FromChannels(rate, frames, channels, read, cancel, listener);
        return (audio, listener.Finish(audio));
    }

    /// <summary>Measures an in-memory stereo stream.</summary>
    public static (MixAnalysis audio, StemFeatures features) FromSamples(
        float[] stereo, uint rate)
    {
        var listener = new Listener(rate);
        var audio = MixAnalysis.FromSamples(stereo, rate, listener);
        return (audio, listener.Finish(audio));
    }

    /// <summary>True when a band is active at this hop's level.</summary>
    /// <remarks>
    /// Within 10 dB of the band's own level, and never quieter than -50 dB:
    /// a stem's quietest fill must not turn everything under it into activity.
    /// </remarks>
    public static bool Active(sbyte frame, double bandLevelDb) =>
        frame > Math.Max(-50.0, bandLevelDb - 10.0);

    /// <summary>
    /// The share of two stems' active frames in which they sound at once, and
    /// how much they then conflict in that band: the one number behind every
    /// "these two are fighting" finding.
    /// </summary>
    /// <remarks>
    /// Both conditions matter. Two stems can share a band without fighting —
    /// heard together the band just gets bigger — and the things that belong
    /// together (a kick and its sub, a string lead and its entry) share one
    /// deliberately; masking is when one of them making a sound takes the other
    /// one away. The weaker stream is taken as the frame total, so a track with
    /// a long silence at the end is not mostly "free" frames.
    /// </remarks>
    public static (double share, double with) Overlap(
        StemFeatures a, StemFeatures b, int band, double gainA = 0.0, double gainB = 0.0)
    {
        var fa = a.BandFrames[band];
        var fb = b.BandFrames[band];
        var both = 0;
        var onA = 0;
        var onB = 0;
        var with = 0.0;
        var count = Math.Min(fa.Length, fb.Length);

        var levelA = a.BandLevelDb[band];
        var levelB = b.BandLevelDb[band];

        for (var i = 0; i < count; i++)
        {
            var sounds = Active(fa[i], levelA);
            // Despite the names, sounds and quiet are simply the activity of stem a and stem b in
            // this band.
            var quiet = Active(fb[i], levelB);
            if (sounds)
            {
                onA++;
            }
            if (quiet)
            {
                onB++;
            }
            if (sounds && quiet)
            {
                both++;

                // How far into the band the two now meet, under the gains
                // being evaluated.
                with += MixSpaceMasking.BandConflict(fa[i] + gainA, fb[i] + gainB);
            }
        }

        var weaker = Math.Min(onA, onB);

        // A stem that is never active has no frame to share nor to disturb.
        return weaker == 0 || both == 0
            ? (0.0, 0.0)
            : ((double)both / weaker, with / both);
    }

    /// <summary>How often two stems are making a sound at once: 0 never, 1 always.</summary>
    /// <remarks>
    /// The occupancy view the frequency axis does not capture: two parts covering
    /// the same span of the spectrum are a fight only when they are also filling,
    /// together, a large part of the time — and a part turning off while the other
    /// plays is not masking it at all. Measured against the stem that sounds less.
    /// </remarks>
    public static double Together(StemFeatures a, StemFeatures b, IReadOnlyList<int> bands)
    {
        var (together, awakeA, awakeB) = Frames(a, b, bands);
        var weaker = Math.Min(awakeA, awakeB);

        // NaN, not zero, marks that one stem never sounds, so callers can tell "no data" from
        // "never together".
        return weaker == 0 ? double.NaN : (double)together.Count(x => x) / weaker;
    }

    /// <summary>Which frames two stems are both sounding in, over a set of bands.</summary>
    public static (bool[] together, int awakeA, int awakeB) Frames(
        StemFeatures a, StemFeatures b, IReadOnlyList<int> bands)
    {
        var (fa, levelA) = Combined(a, bands);
        var (fb, levelB) = Combined(b, bands);

        var together = new bool[Math.Min(fa.Length, fb.Length)];
        var awakeA = 0;
        var awakeB = 0;

        for (var i = 0; i < together.Length; i++)
        {
            // This repeats the Active threshold, applied to the combined frames and combined level
            // rather than to a single band.
            var awake = fa[i] > Math.Max(-50.0, levelA - 10.0);
            var over = fb[i] > Math.Max(-50.0, levelB - 10.0);
            if (awake)
            {
                awakeA++;
            }
            if (over)
            {
                awakeB++;
            }
            together[i] = awake && over;
        }

        return (together, awakeA, awakeB);
    }

    /// <summary>A set of bands as one stem: the power of all of them, frame by frame.</summary>
    internal static (double[] frames, double level) Combined(StemFeatures f, IReadOnlyList<int> bands)
    {
        // Only frames present in every requested band are combined. The extra frames of a longer
        // band are dropped.
        var n = bands.Min(k => f.BandFrames[k].Length);
        var frames = new double[n];
        for (var i = 0; i < n; i++)
        {
            double power = 0;
            foreach (var k in bands)
            {
                // Band powers are added rather than their dB values. Two bands at -20 dB combine
                // to about -17 dB.
                power += Math.Pow(10.0, f.BandFrames[k][i] / 10.0);
            }
            frames[i] = 10.0 * Math.Log10(Math.Max(power, 1e-30));
        }

        // The combined level is the power sum of the band levels, which keeps it on the same scale
        // as the combined frames it gates.
        var level = 10.0 * Math.Log10(Math.Max(bands.Sum(k => Math.Pow(10.0, f.BandLevelDb[k] / 10.0)), 1e-30));
        return (frames, level);
    }

    /// <summary>How loud a band of one stem is while another one sounds there, in dB.</summary>
    /// <remarks>
    /// The argument a masking reason makes: "the bass sits at 45 dB there while
    /// the lead plays" is something to show; "these two overlap" needs the
    /// reader to work out what the overlap is for.
    /// </remarks>
    public static double LevelWhile(StemFeatures stem, StemFeatures other, int band)
    {
        var mine = stem.BandFrames[band];
        var theirs = other.BandFrames[band];
        double power = 0;
        var frames = 0;

        for (var i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            // Only frames where the other stem is active count toward this stem's level.
            if (!Active(theirs[i], other.BandLevelDb[band])) continue;

            power += Math.Pow(10.0, mine[i] / 10.0);
            // Each frame is a dB value, so it is turned back into power before averaging: a mean
            // of dB values would not be the mean power. Two frames at -20 and -40 dB average to
            // about -23 dB here, not -30.
            frames++;
        }

        // NaN means the other stem is never active in this band, so there is no "while" to report.
        return frames == 0 ? double.NaN : 10.0 * Math.Log10(Math.Max(power / frames, 1e-12));
    }

    /// <summary>One pass over the samples: level, crest, activity, onsets, bands.</summary>
    private sealed class Listener(uint rate) : IMixAnalysisListener
    {
        private const double HopSeconds = 0.021333333333333333;

        // A rise this far above the recent floor is a new event.
        private const double OnsetRiseDb = 9.0;
        private const double FrameFloorDb = -100.0;
        internal const sbyte FloorDb = (sbyte)FrameFloorDb;

        // How far back the floor for a new event is taken. Long enough to still
        // be inside a kick's attack when the click lands, so the follow-on
        // clicks of one hit are swallowed; short enough that a new hit after a
        // gap sounds above a floor it has earned.
        private const int OnsetLookBack = 4;

        // Three hops (~64 ms) between counted events — the kick's own click
        // train sits closer together than that.
        private const int OnsetRefractory = 3;

        /// <summary>
        /// One hop is about 21.3 ms: 1024 samples at 48 kHz, 941 at 44.1 kHz. Very low rates still
        /// get at least 64 samples.
        /// </summary>
        private readonly int _hop = Math.Max(64, (int)Math.Round(rate * HopSeconds));
        private readonly List<float> _hops = [];
        private readonly List<sbyte>[] _frames =
            Enumerable.Range(0, 6).Select(_ => new List<sbyte>()).ToArray();
        private readonly double[] _bandEnergy = new double[6];

        private double _sum;
        private double _peak;
        private int _inHop;
        private int _frameCount;
        private int[]? _bandOfBin;

        public void Block(ReadOnlySpan<float> stereo)
        {
            for (var i = 0; i + 1 < stereo.Length; i += 2)
            {
                double a = stereo[i], b = stereo[i + 1];
                // Power is the mean of the two channels, so a mono signal copied to both sides
                // reads the same as one channel.
                _sum += (a * a + b * b) / 2.0;
                _peak = Math.Max(_peak, Math.Max(Math.Abs(a), Math.Abs(b)));

                // A partial hop left at the end of the stream is never added to _hops.
                if (++_inHop == _hop)
                {
                    _hops.Add((float)ToDb(_sum / _hop));
                    _sum = 0;
                    _inHop = 0;
                }
            }
        }

        /// <summary>
        /// One spectrum frame: its bins summed into the six bands (bin 0, DC, is left out), added
        /// to each band's energy and kept as that frame's band level in whole dB, with the Hann
        /// window's 1.5 taken out as the analysis does for its own spectrum.
        /// </summary>
        public void Frame(ReadOnlySpan<double> binPower, double binHz)
        {
            if (_bandOfBin is null || _bandOfBin.Length != binPower.Length)
            {
                _bandOfBin = new int[binPower.Length];
                for (var k = 1; k < binPower.Length; k++) _bandOfBin[k] = AutoMixBands.Of(k * binHz);
            }
            Span<double> bands = stackalloc double[6];
            for (var k = 1; k < binPower.Length; k++) bands[_bandOfBin[k]] += binPower[k];
            for (var b = 0; b < 6; b++)
            {
                _bandEnergy[b] += bands[b];
                _frames[b].Add((sbyte)Math.Clamp(Math.Round(ToDb(bands[b] / 1.5)), FloorDb, 30));
            }
            _frameCount++;
        }

        public StemFeatures Finish(MixAnalysis audio)
        {
            // The peak is squared because ToDb takes power. A full-scale sample gives 0 dB.
            var peakDb = ToDb(_peak * _peak);

            // A stem with no hops at all reads as floor.
            var loudestHop = _hops.Count == 0 ? FrameFloorDb : _hops.Max();

            // Hops more than 40 dB under the loudest one, or under -60 dBFS,
            // are not the stem sounding.
            var threshold = Math.Max(-60.0, loudestHop - 40.0);

            double power = 0;
            var active = 0;
            var first = -1;
            var last = -1;

            for (var i = 0; i < _hops.Count; i++)
            {
                if (_hops[i] <= threshold) continue;

                // This is a float division, so the exponent carries float precision; the result
                // goes into the same power mean either way.
                power += Math.Pow(10.0, _hops[i] / 10f);
                active++;
                if (first < 0)
                {
                    first = i;
                }
                last = i;
            }

            var activeDb = active == 0 ? FrameFloorDb : ToDb(power / active);

            // Sustain: the share of sounding hops that stay within 6 dB of the
            // stem's active level. Onsets: jumps above the recent floor.
            var steady = 0;
            var onsets = 0;
            var refractory = OnsetRefractory;

            for (var index = 0; index < _hops.Count; index++)
            {
                if (_hops[index] > threshold && Math.Abs(_hops[index] - activeDb) <= 6.0)
                {
                    steady++;
                }

                refractory++;
                // A candidate onset needs a previous hop to compare against. It must also come at
                // least OnsetRefractory hops after the last counted onset, and must not sit more
                // than 15 dB under the active level. Since refractory starts at OnsetRefractory
                // and is incremented before this test, the first eligible hop is not blocked.
                if (index == 0 || refractory < OnsetRefractory || _hops[index] <= activeDb - 15)
                {
                    continue;
                }

                // The floor is the quietest of the last few hops — the attack of a
                // hit ends on the decay, and that decay is a quiet frame right behind
                // the next hit.
                var floor = _hops[index - 1];
                for (var k = 2; k <= OnsetLookBack && index - k >= 0; k++)
                {
                    floor = Math.Min(floor, _hops[index - k]);
                }

                if (_hops[index] - floor >= OnsetRiseDb)
                {
                    onsets++;
                    // Resetting to zero blocks the next two hops. The increment at the top of the
                    // loop brings refractory back to OnsetRefractory on the third hop after this
                    // one.
                    refractory = 0;
                }
            }

            var sustain = active == 0 ? 0.0 : (double)steady / active;
            // Onsets are counted per second of the span from the first to the last sounding hop,
            // so leading or trailing silence does not dilute the rate. At 48 kHz the hop is 1024
            // samples; 100 hops from first to last is about 2.13 s.
            var seconds = first < 0 ? 0.0 : (double)(last - first + 1) * _hop / rate;
            var onsetRate = seconds > 0 ? onsets / seconds : 0.0;

            var total = _bandEnergy.Sum();
            var shares = _bandEnergy.Select(e => total > 0 ? e / total : 0.0).ToArray();
            var frames = _frames.Select(f => f.ToArray()).ToArray();

            return new StemFeatures(
                !audio.IsSilent ? audio.IntegratedLufs : activeDb > SilentLufs ? activeDb - 3.0 : double.NegativeInfinity,
                activeDb,
                peakDb,
                peakDb - activeDb,
                _hops.Count == 0 ? 0.0 : (double)active / _hops.Count,
                onsetRate,
                sustain,
                shares,
                frames.Select(BandLevel).ToArray(),
                frames);
        }

        /// <summary>A band's level over the stream: the mean power of its frames within 30 dB of its loudest.</summary>
        private static double BandLevel(sbyte[] frames)
        {
            if (frames.Length == 0)
            {
                return FrameFloorDb;
            }

            // The band level is gated at 30 dB under the band's own loudest frame. For a peak of
            // -10 dB, only frames above -40 dB count.
            var peak = frames.Max();

            // The gate never drops to the floor itself: a silent band must stay
            // silent, since the share of frames a band is active in is measured
            // against this level.
            var gate = Math.Max(FrameFloorDb + 1.0, peak - 30);
            double powerSum = 0;
            var count = 0;

            foreach (var frame in frames)
            {
                if (frame <= gate) continue;

                powerSum += Math.Pow(10.0, frame / 10.0);
                count++;
            }

            return count == 0 ? FrameFloorDb : ToDb(powerSum / count);
        }

        private static double ToDb(double power) => 10.0 * Math.Log10(Math.Max(power, 1e-12));
    }
}
