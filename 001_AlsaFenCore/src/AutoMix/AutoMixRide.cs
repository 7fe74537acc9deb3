namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Riding a vocal phrase by phrase: the vocal sits high over the thin parts of the song and gets lost in the dense ones, and one fader setting serves neither, so the fix is a volume envelope over each phrase toward the level the vocal holds over the music most of the time.
/// Phrases, not syllables: a gap under <see cref="GapSeconds" /> stays inside one phrase, and each phrase is compared with the music alongside it at that moment.
/// </summary>
public static class AutoMixRide
    {
    /// <summary>
    /// The spread of the phrases, 90 % minus 10 %, below which the vocal already sits where it belongs for the whole song: no envelope is offered.
    /// </summary>
    public const double SwingDb = 4;

    /// <summary>
    /// The most the ride moves any phrase, in either direction.
    /// </summary>
    public const double MaxMoveDb = 6;

    /// <summary>
    /// The longest silence inside a phrase, in seconds.
    /// </summary>
    public const double GapSeconds = .4;

    /// <summary>
    /// The shortest phrase; shorter sung bits are left alone.
    /// </summary>
    public const double MinPhraseSeconds = .6;

    // Every number here is interpolated into a sentence the listener reads beside a mixer.

    private static string T(FormattableString s)
        {
        return s.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

    /// <summary>
    /// The phrases of a vocal in one song: maximal runs of frames above noise (relative to the track's own loudest frame, so a quiet stem is not all phrase) separated by gaps under <see cref="GapSeconds" />, each with how far over the music it sits: its power averaged over its voiced frames against the music's over the same frames, in dB. The music is the other stems.
    /// </summary>
    public static List<Phrase> Phrases(StemFeatures vocal, IReadOnlyList<StemFeatures> music, double frameSeconds)
        {
        // Frame powers only, and common count: stems are rendered over the same span, but a count off by a frame must not go unread.
        double[] Power(StemFeatures q, int count)
            {
            // A frame's power is the sum over bands of each band's dB turned back into power.
            return Enumerable.Range(0, count).Select(f => q.BandFrames.Sum(b => Math.Pow(10, b[f] / 10d))).ToArray();
            }

        // The frame count is the shortest band of any stem, so every index up to it is valid in
        // every band of every stem. A music stem with no bands leaves the count as it was.
        int frames = vocal.BandFrames.Length == 0 ? 0 : vocal.BandFrames.Min(b => b.Length);
        foreach (StemFeatures m in music)
            frames = Math.Min(frames, m.BandFrames.Length == 0 ? frames : m.BandFrames.Min(b => b.Length));
        if (frames == 0)
            return new List<Phrase>();

        double[] voice = Power(vocal, frames);
        double[] under = new double[frames];
        foreach (StemFeatures m in music)
            {
            double[] mp = Power(m, frames);
            for (int f = 0; f < frames; f++)
                under[f] += mp[f];
            }

        // Voiced parts only: the loudest frame of the vocal as the reference, a thousandth of it (30 dB) below which a frame is not the sung part.
        double loudest = voice.Max();
        // A frame is voiced when its power is above a floor of 1e-7 and within 30 dB of the
        // loudest frame. For example, with a loudest frame of 1, any frame under 0.001 is off.
        bool[] on = voice.Select(p => p > 1e-7 && p >= loudest / 1000).ToArray();
        // The gap in frames is at least one. For example, with 0.1 s frames, 0.4 s becomes 4
        // frames.
        int gap = Math.Max(1, (int)Math.Round(GapSeconds / frameSeconds));
        List<Phrase> found = new ();
        for (int f = 0; f < frames; f++)
            {
            if (!on[f])
                continue;

            int end = f;
            // The scan stops once more than `gap` frames have passed since the last voiced frame,
            // so the phrase ends on its last voiced frame.
            for (int g = f + 1; g < frames && g - end <= gap; g++)
                {
                if (on[g])
                    end = g;
                }

            List<int> voiced = Enumerable.Range(f, end - f + 1).Where(k => on[k]).ToList();
            if ((end - f + 1) * frameSeconds >= MinPhraseSeconds && voiced.Count > 0)
                {
                // The vocal's power against the music it sits in over the same frames, each averaged over the voiced frames, then in dB.
                double phrase = 10 * Math.Log10(voiced.Average(k => voice[k]));
                // The music's average is kept at or above 1e-12 so a silent accompaniment gives a
                // large finite figure rather than an infinite one.
                double accompaniment = 10 * Math.Log10(Math.Max(voiced.Average(k => under[k]), 1e-12));
                found.Add(new Phrase(f * frameSeconds, (end + 1) * frameSeconds, phrase - accompaniment));
                }

            // The loop goes on after the phrase; a run too short to count is skipped as a whole,
            // not searched again frame by frame.
            f = end;
            }

        return found;
        }

    /// <summary>
    /// The loudest vocal of a song, if its phrases swing over the music by at least <see cref="SwingDb" />: one finding, offering a half ride and a full ride, each a volume envelope over the phrases that moves each toward the median.
    /// </summary>
    public static AutoMixFinding? Find(IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, double frameSeconds, Func<double, double> secondsToBeat)
        {
        // Of the stems whose role is vocal, the loudest by LUFS is the one ridden; if there is
        // none, there is no finding.
        if (stems.Where(s => roles.TryGetValue(s.TrackId, out AutoMixRole role) && role == AutoMixRole.Vocal).MaxBy(s => s.LevelLufs) is not { } vocal)
            return null;

        List<StemFeatures> music = stems.Where(s => s.TrackId != vocal.TrackId && !s.Features.IsSilent).Select(s => s.Features).ToList();
        if (music.Count == 0)
            return null;

        List<Phrase> phrases = Phrases(vocal.Features, music, frameSeconds);
        // At least three phrases are needed for a median and a spread to mean anything.
        if (phrases.Count < 3)
            return null;

        List<double> over = phrases.Select(p => p.OverMusicDb).Order().ToList();
        double median = over[over.Count / 2];
        // The spread runs from the 10th to the 90th percentile of the sorted list, so a single
        // outlying phrase does not set it. For example, with 11 phrases it is over[9] minus
        // over[1].
        double swing = over[(int)Math.Round(.9 * (over.Count - 1))] - over[(int)Math.Round(.1 * (over.Count - 1))];
        if (swing < SwingDb)
            return null;

        double Move(double p, double share)
            {
            // Each move is capped at 6 dB either way. For example, a phrase 10 dB under the median
            // on a full ride is raised 6 dB, not 10.
            return Math.Clamp((median - p) * share, -MaxMoveDb, MaxMoveDb);
            }

        // Each offer moves each phrase by its share of the way to the median; moves under half a dB are left out.
        AutoMixFix Ride(double share, string id)
            {
            return new AutoMixFix(id, T($"Ride {vocal.Name} {share * 100:0} %: {phrases.Count} phrases toward the middle"), "A volume envelope over each phrase, short ramps at its ends, moving it toward the level the vocal holds over the music most of the time; between the phrases nothing moves.",
                phrases.Select(p => (Move: Math.Round(Move(p.OverMusicDb, share), 1), Phrase: p)).Where(x => Math.Abs(x.Move) >= .5).Select(x => (AutoMixAction)new AutoMixSectionVolume(vocal.TrackId, secondsToBeat(x.Phrase.StartSeconds), secondsToBeat(x.Phrase.EndSeconds), x.Move)).ToArray());
            }

        AutoMixFix half = Ride(.5, "ride");
        // If no phrase would move by half a dB or more on the half ride, nothing is offered, not
        // even the full ride.
        if (half.Actions.Count == 0)
            return null;

        string why = T($"Some phrases sit far over the music and others sink under it: the listener reaches for the fader. Riding the vocal phrase by phrase keeps it in one place.");
        // Severity starts at 0.25 at a 4 dB spread and grows by 0.05 per dB, reaching its cap of
        // 0.5 at 9 dB.
        return new AutoMixFinding($"ride:{vocal.TrackId}", AutoMixFindingKind.Balance, Math.Min(.5, .25 + (swing - SwingDb) / 20), T($"{vocal.Name}: its phrases swing {swing:0.0} dB against the music"), why,
            new[]
                {
                vocal.TrackId
                }, new AutoMixFix[]
            {
            half, Ride(1, "ride-full")
            });
        }

    /// <summary>
    /// One vocal phrase, in the renderer's seconds, with how far over the music it sits (its power against the music's alongside, in dB).
    /// </summary>
    public sealed record Phrase(double StartSeconds, double EndSeconds, double OverMusicDb);
    }
