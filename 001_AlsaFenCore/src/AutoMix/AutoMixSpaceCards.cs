using System.Globalization;
using AlsaFen.Core.External;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Where things stand: space and depth.
///
/// - The loudest vocal or lead with no returns on it sounds pasted on: it gets a send to
///   a quiet delay in time with the song, with lows and tops taken out of the repeats.
///   The voice itself is not moved or touched.
/// - A track whose energy peaks in one 1/3-octave band far over the bands beside it
///   rings: one Parametric EQ bell on that band only, half the excess or 6 dB at most
///   (Q 4). Kick, bass and pads are left alone.
/// - Drums, or the music bed, playing without a bus are grouped with one gentle glue
///   compressor; the tracks keep their own faders and effects.
/// - A bass whose harmonics sit far under its lows is not heard on a phone, a laptop or
///   a small speaker: it gets a warm Saturation mixed in parallel.
/// </summary>
public static class AutoMixSpaceCards
{
    // Delay return
    /// <summary>The name of the delay return (dotted eighths).</summary>
    public const string DelayReturnName = "Auto Mix Delay";
    /// <summary>The name of the delay device on that return.</summary>
    public const string DelayDeviceName = "Auto Mix Delay";
    /// <summary>Send for a dry voice (dB).</summary>
    public const double DelaySendDb = -14;
    /// <summary>Returns above this level mean the voice is no longer dry.</summary>
    public const double DryReturnsDb = 0.3;
    // Resonance bell
    /// <summary>The band device on a track with a ring: Parametric EQ, one bell.</summary>
    public const string ResonanceDeviceName = "Auto Mix Resonance";
    /// <summary>A band this far over the two bands on either side of it is a ring (dB).</summary>
    public const double ResonanceOverDb = 8;
    /// <summary>Cut - half the excess, at most (dB).</summary>
    public const double MaxResonanceCutDb = 6;
    /// <summary>Narrow-band Q of the bell.</summary>
    public const double ResonanceQ = 4;
    /// <summary>The 1/3-octave band has to be inside this range: the bottom bands are
    /// bass and kick, the top ones hiss.</summary>
    public const double ResonanceLowHz = 150;
    public const double ResonanceHighHz = 8000;
    /// <summary>Bands of the region count as broad content only up to this much lower
    /// than the ringing band (dB).</summary>
    public const double BroadWithinDb = 30;
    /// <summary>At least this many bands of the region have to be within BroadWithinDb
    /// of the ringing band - otherwise it is a single note, not a ring.</summary>
    public const int MinBroadBands = 10;
    // Thin phone drive
    /// <summary>'Auto Mix Phone Drive', Saturation for a thin bass.</summary>
    public const string PhoneDeviceName = "Auto Mix Phone Drive";
    /// <summary>A bass whose harmonics (250 Hz - 2 kHz) sit at or below this much
    /// against its lows (dB) is not heard on small speakers.</summary>
    public const double PhoneHarmonicsDb = -30;
    /// <summary>Saturation mix (parallel drive).</summary>
    public const double PhoneMix = 0.35;
    /// <summary>The drive brings the track's peak this much above 0 dB before its fader.</summary>
    public const double PhoneOverDb = 2;
    /// <summary>
    /// For example, a peak of -10 dB with the fader at -4 dB puts the pre-fader peak at -6, so the
    /// drive is 2 - (-6) = 8 dB. The result is then clamped between these two limits.
    /// </summary>
    public const double MinPhoneDrive = 6;
    public const double MaxPhoneDrive = 24;

    /// <summary>
    /// Formats with the invariant culture so decimals in titles always print with a dot, whatever
    /// the machine's locale.
    /// </summary>
    static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The loudest vocal and the loudest lead with no returns on them: a pasted-on
    /// sound. A send to a quiet delay in time with the song (lows and tops taken out of
    /// the repeats); the voice itself is not changed or moved.
    /// </summary>
    public static IEnumerable<AutoMixFinding> Delay(
        IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Func<ulong, bool> dry)
    {
        // At most one finding per role, so at most two in all, each keyed by its own track id.
        foreach (var role in new[] { AutoMixRole.Vocal, AutoMixRole.Lead })
        {
            var voices = stems.Where(s => roles.GetValueOrDefault(s.TrackId) == role && !s.Features.IsSilent);
            // Only the loudest non-silent track of each role is checked. If that one already has
            // returns or is not dry, quieter tracks of the same role are not looked at. MaxBy on
            // an empty set gives null, and the role is then skipped.
            if (voices.MaxBy(s => s.LevelLufs) is not { } edge
                || edge.ReturnsDb > DryReturnsDb || !dry(edge.TrackId)) continue;
            yield return new AutoMixFinding(
                $"delay:{edge.TrackId}",
                AutoMixFindingKind.Space, 0.25,
                T($"{edge.Name} is dry: no space around it"),
                "A voice with no echo or room sounds pasted on in front of the mix; a quiet delay in time gives it a space without pushing it back.",
                [edge.TrackId],
                [new AutoMixFix("delay",
                    T($"Send {edge.Name} to a dotted-eighth delay ({DelaySendDb:0} dB)"),
                    "A return \"Auto Mix Delay\" in time with the song (dotted eighths, lows under 300 Hz and top over 6 kHz taken out of the repeats); the voice itself stays as it is. Checked on a new render.",
                    [new AutoMixDelaySend(edge.TrackId, DelaySendDb)])]);
        }
    }

    /// <summary>
    /// Two or more tracks of the same group (drums or the music bed) without a bus: one
    /// group with a gentle glue compressor, its threshold 2 dB over their summed
    /// level. The tracks keep their own faders and effects.
    /// </summary>
    public static IEnumerable<AutoMixFinding> Bus(
        IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Func<ulong, bool> loose)
    {
        foreach (var (key, name, kinds) in Buses)
        {
            // A track with no role counts as Other, which is in neither group. The callback leaves
            // out tracks that already sit on a bus.
            var members = stems.Where(s => kinds.Contains(roles.GetValueOrDefault(s.TrackId, AutoMixRole.Other))
                && !s.Features.IsSilent && loose(s.TrackId)).ToList();
            if (members.Count < 2) continue;                                // a track by itself is not a group
            // Adding in the power domain rather than adding dB values: two equal tracks come out 3
            // dB over one, not twice its dB.
            var power = members.Sum(s => Math.Pow(10, s.Features.ActiveRmsDb / 10));
            // The rms levels are summed as power, then 2 dB is added and the result is kept within
            // -40..0. For example, two members at -20 dB each give 0.01 + 0.01 = 0.02, which is
            // -17.0 dB, so the threshold is -15.0 dB. The 1e-12 floor keeps Log10 off zero when
            // every member is at -infinity.
            var glue = Math.Round(Math.Clamp(10 * Math.Log10(Math.Max(power, 1e-12)) + 2, -40, 0), 1);
            // One finding per group. The key is "bus:" plus the group key, so drums and music
            // never collide.
            yield return new AutoMixFinding(
                "bus:" + key, AutoMixFindingKind.Level, 0.2,
                T($"The {name.ToLowerInvariant()} have no bus: {string.Join(", ", members.Select(s => s.Name))}"),
                "Tracks that play together glue better through one group: one fader for all of them, one compressor that moves them together.",
                [.. members.Select(s => s.TrackId)],
                [new AutoMixFix("group", T($"Group them as \"{name}\" with a gentle glue (2:1 at {glue:0.0} dB)"),
                    "The tracks keep their faders and effects; the group goes to where they went. Checked on a new render.",
                    [new AutoMixBus(members[0].TrackId, [.. members.Select(s => s.TrackId)], name, glue)])]);
        }
    }

    /// <summary>
    /// A band that rings: one 1/3-octave band at least ResonanceOverDb over the two
    /// bands on either side of it, with enough broad content around it. The band and
    /// how far it stands out.
    /// </summary>
    public static (int Band, double Over)? Peak(IReadOnlyList<double> spectrum)
    {
        // Band indices here and in the spectrum are assumed to line up with these centres.
        var centers = ThirdOctaveAnalyzer.Centers;
        (int Band, double Over)? best = null;
        // Starts at 2 and stops three short of the end so that i-2 and i+2 always exist. The bound
        // is the shorter of the centre table and the spectrum, so a short spectrum never indexes
        // past its end.
        for (var i = 2; i + 2 < Math.Min(centers.Length, spectrum.Count); i++)
        {
            if (centers[i] < ResonanceLowHz || centers[i] > ResonanceHighHz || !double.IsFinite(spectrum[i])) continue;
            var around = new[] { spectrum[i - 2], spectrum[i - 1], spectrum[i + 1], spectrum[i + 2] };
            // A neighbour at -infinity or NaN would poison the average, so such a band is passed
            // over rather than reported.
            if (around.Any(v => !double.IsFinite(v))) continue;
            // The excess is measured against the plain mean of the four dB values, not their power
            // sum. This matches OverAt.
            var over = spectrum[i] - around.Average();
            if (over < ResonanceOverDb) continue;
            // On a tie the lower band wins, because only a strictly larger excess replaces the
            // current best.
            if (best is null || over > best.Value.Over) best = (i, over);   // the most prominent one
        }

        if (best is not { } b) return null;

        // ...and broad content around it: enough bands of the region within BroadWithinDb
        // of the peak band, otherwise the track is a single note.
        var broad = 0;
        for (var i = 0; i < Math.Min(centers.Length, spectrum.Count); i++)
        {
            if (centers[i] < ResonanceLowHz || centers[i] > ResonanceHighHz) continue;
            // The ringing band counts itself here. Non-finite values fail the comparison and are
            // not counted. Bands outside 150 Hz - 8 kHz never count, so MinBroadBands is reached
            // only from inside that range.
            if (spectrum[i] >= spectrum[b.Band] - BroadWithinDb) broad++;
        }

        // A single held note also stands far over its neighbours. Its other bands sit more than 30
        // dB down, which is what tells it apart.
        return broad >= MinBroadBands ? b : null;               // otherwise: a note, not a ring
    }

    /// <summary>How far a band sits above the two bands on either side of it (dB); 0
    /// when it has no such neighbours.</summary>
    public static double OverAt(IReadOnlyList<double> spectrum, int band)
        => band >= 2 && band + 2 < spectrum.Count
            ? spectrum[band] - new[] { spectrum[band - 2], spectrum[band - 1], spectrum[band + 1], spectrum[band + 2] }.Average()
            : 0;

    /// <summary>
    /// A track with a band that rings gets a narrow cut at it: one Parametric EQ bell with
    /// half the excess (at most 6 dB) at this band, Q 4. Kick, bass and pads are
    /// left as they are.
    /// </summary>
    public static IEnumerable<AutoMixFinding> Resonance(
        IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, Func<ulong, bool> cut)
    {
        foreach (var stem in stems)
        {
            if (stem.Features.IsSilent) continue;
            var role = roles.GetValueOrDefault(stem.TrackId);
            // Kick, bass and pads are skipped because narrow peaks are expected there.
            if (role == AutoMixRole.Kick || role == AutoMixRole.Bass || role == AutoMixRole.Pad) continue;
            // A true result from the callback means the track already has this cut, so no second
            // bell is proposed.
            if (cut(stem.TrackId)) continue;
            var found = Peak(stem.Audio.SpectrumDb);
            if (found is not { Band: var band, Over: var over }) continue;
            var hz = ThirdOctaveAnalyzer.Centers[band];
            // For example, 10 dB over gives a 5.0 dB cut, while 14 dB over would give 7 and is
            // capped at 6.0.
            var db = Math.Round(Math.Min(over / 2, MaxResonanceCutDb), 1);   // half the ring, at most 6
            var parameters = new Dictionary<string, double>();
            // All eight bands are switched off first, so the device does nothing except the single
            // band set below.
            for (var i = 1; i <= 8; i++) parameters[$"b{i}_on"] = 0;        // unused bands off; only the resonance one set
            parameters["b5_on"] = 1;
            parameters["b5_type"] = 3;                                       // bell
            parameters["b5_freq"] = hz;
            // The gain is negated because db holds the cut as a positive amount.
            parameters["b5_gain"] = -db;
            parameters["b5_q"] = ResonanceQ;
            // Severity grows with the excess: 8 dB over gives 0.2, and 14 dB or more gives the cap
            // of 0.5.
            yield return new AutoMixFinding(
                $"resonance:{stem.TrackId}",
                AutoMixFindingKind.Tone, Math.Clamp(0.2 + (over - ResonanceOverDb) / 20, 0.2, 0.5),
                T($"{stem.Name} rings at {hz:0} Hz ({over:0.0} dB over the bands beside it)"),
                "One narrow band that stands far over its neighbours is heard as a ring or a boxy note: it gets louder than the rest of the sound and tires the ear.",
                [stem.TrackId],
                [new AutoMixFix("notch", T($"Cut {db:0.0} dB at {hz:0} Hz, narrow (Q {ResonanceQ:0})"),
                    "A Parametric EQ bell that takes half the excess (at most 6 dB) out of that band only; the sound around it stays. Checked on a new render.",
                    [new AutoMixAddDevice(stem.TrackId, "eq8", ResonanceDeviceName, parameters)])]);
        }
    }

    /// <summary>
    /// How hard to drive a thin bass: enough to bring its pre-fader peak PhoneOverDb
    /// over 0 dB, kept between MinPhoneDrive and MaxPhoneDrive.
    /// </summary>
    public static double PhoneDrive(AutoMixStem bass)
        => Math.Round(Math.Clamp(PhoneOverDb - (bass.Features.PeakDb - bass.FaderDb),
            MinPhoneDrive, MaxPhoneDrive), 1);

    /// <summary>Energy between 250 Hz and 2 kHz against the energy at 125 Hz and below,
    /// in dB. A track with no lows counts as 0.</summary>
    public static double Harmonics(IReadOnlyList<double> spectrum)
    {
        var centers = ThirdOctaveAnalyzer.Centers;
        double low = 0, high = 0;
        for (var i = 0; i < Math.Min(centers.Length, spectrum.Count); i++)
        {
            // Bands at -infinity or NaN add nothing rather than making the sums NaN.
            if (!double.IsFinite(spectrum[i])) continue;
            var power = Math.Pow(10, spectrum[i] / 10);
            // Only bands up to 125 Hz count as lows and 250 Hz - 2 kHz as harmonics. The bands in
            // between count for neither.
            if (centers[i] <= 125) low += power;            // 1/3-octave ends are nominal
            else if (centers[i] >= 250 && centers[i] <= 2000) high += power;
        }
        // With no low energy the result is 0, which sits above PhoneHarmonicsDb, so Phone proposes
        // nothing for such a track. The 1e-20 floor keeps the log finite when there are no
        // harmonics at all.
        return low > 0 ? 10 * Math.Log10(Math.Max(high, 1e-20) / low) : 0;
    }

    /// <summary>
    /// The loudest bass, when its harmonics sit far under its lows, is not heard on a
    /// phone, a laptop or a small speaker - warm drive on the track, mixed beside the
    /// original sound.
    /// </summary>
    public static AutoMixFinding? Phone(
        IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Func<ulong, bool> driven)
    {
        // Only the loudest non-silent bass is considered. It is skipped when the callback says it
        // is already driven.
        if (stems.Where(s => roles.GetValueOrDefault(s.TrackId) == AutoMixRole.Bass && !s.Features.IsSilent)
                .MaxBy(s => s.LevelLufs) is not { } bass
            || driven(bass.TrackId)) return null;
        // The ratio is taken on this stem's own spectrum, so the fader position does not change
        // it.
        var harmonics = Harmonics(bass.Audio.SpectrumDb);
        if (harmonics > PhoneHarmonicsDb) return null;                      // already audible on its own
        return new AutoMixFinding(
            $"phone:{bass.TrackId}",
            AutoMixFindingKind.Tone, 0.3,
            T($"{bass.Name} disappears on small speakers (its harmonics {harmonics:0} dB under its lows)"),
            "A phone, a laptop or a small speaker plays almost nothing under 150 Hz: a bass that is only a low sine is not heard there at all. Its harmonics are what the ear follows.",
            [bass.TrackId],
            [new AutoMixFix("drive",
                T($"Give {bass.Name} harmonics: warm Saturation ({PhoneDrive(bass):0.#} dB drive), {PhoneMix * 100:0} % mixed in"),
                "Warm drive mixed in parallel adds overtones an octave and more above the note; the lows stay as they are. Checked on a new render.",
                [new AutoMixAddDevice(bass.TrackId, "saturation", PhoneDeviceName,
                    new Dictionary<string, double> { ["drive"] = PhoneDrive(bass), ["curve"] = 0, ["mix"] = PhoneMix })])]);
    }

    /// <summary>The delay on the return for a dry voice: synced, lows under 300 Hz and
    /// tops over 6 kHz taken out of the repeats, fully wet; the level comes from the
    /// send.</summary>
    public static readonly IReadOnlyDictionary<string, double> DelayParams = new Dictionary<string, double>
    {
        ["sync"] = 1, ["division"] = 3, ["feedback"] = 0.3, ["mix"] = 1,
        ["low_cut"] = 300, ["high_cut"] = 6000,
    };

    // Track groups that ought to be one fader - matched on the stems' roles, in this order.
    private static readonly (string Key, string Name, AutoMixRole[] Kinds)[] Buses =
    [
        ("drums", "Drums", [AutoMixRole.Kick, AutoMixRole.Snare, AutoMixRole.Hats, AutoMixRole.Percussion, AutoMixRole.Drums]),
        ("music", "Music", [AutoMixRole.Music, AutoMixRole.Pad, AutoMixRole.Atmos]),
    ];
}
