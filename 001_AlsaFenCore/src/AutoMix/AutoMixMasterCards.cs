using System.Globalization;
using System.Linq;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>The five proposals about the mix as a whole, on the Master or on a whole stem.</summary>
public static class AutoMixMasterCards
{
    /// <summary>The name of the device a presence proposal puts on the stem.</summary>
    public const string PresenceTameName = "Auto Mix Presence Tame";

    /// <summary>The share of a stem's own power in the 2.5 to 6 kHz band from which it counts as sharp.</summary>
    public const double SharpShare = 0.3;

    /// <summary>Where the presence proposal tames a voice: the core of its upper mids.</summary>
    public const double PresenceHz = 3500;

    /// <summary>The <see cref="AutoMixBands"/> index of that presence band.</summary>
    private const int Presence = 4;

    /// <summary>How far from the nearest of the two musical values the release time has to be before it is called off-tempo: 15 % of it.</summary>
    public const double OffTempo = 0.15;

    /// <summary>The loudness range, in LU, below which the Master is called over-limited.</summary>
    public const double SquashedLra = 3;

    /// <summary>How close to its ceiling the Master's peak has to be before the limiter is called on: within a dB and a half.</summary>
    public const double AtCeilingDb = 1.5;

    /// <summary>How much the limiter's drive comes down by when the mix is over-limited: two dB.</summary>
    public const double EaseOffDb = 2;

    /// <summary>The name of the device the kick-click proposal puts on the kick.</summary>
    public const string KickClickName = "Auto Mix Kick Click";

    /// <summary>How much over the click's own level a masker has to be, on that band, before the click is called buried.</summary>
    public const double BuriedDb = 6;

    /// <summary>
    /// Formats with the invariant culture, so decimals in the text always use a point whatever the
    /// user's locale.
    /// </summary>
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>The loudest vocal stem whose share of its own power in 2.5 to 6 kHz is at least <see cref="SharpShare"/>, unless it is already tamed.</summary>
    /// <remarks>
    /// The share is measured on the stem's own power, like every other band check here, so a track with nothing there at all does not pass.
    /// <paramref name="tamed"/> keeps the card off a voice that is already taken care of.
    /// </remarks>
    public static AutoMixFinding? SharpVocal(IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, Func<ulong, bool> tamed)
    {
        // Only the loudest non-silent vocal is judged; with several voices the quieter ones are
        // never checked.
        var voice = stems.Where(s => roles.GetValueOrDefault(s.TrackId) == AutoMixRole.Vocal && !s.Features.IsSilent).MaxBy(s => s.LevelLufs);
        if (voice == null || tamed(voice.TrackId)) return null;
        var share = voice.Features.BandShares[Presence];
        if (share < SharpShare) return null;
        // The bell's threshold is the presence band's level less the fader, between -60 and 0 dB. A bell set where the song is quiet never comes down,
        // and one set where it is loud comes down on every word.
        var threshold = Math.Round(Math.Clamp(voice.Features.BandLevelDb[Presence] - voice.FaderDb, -60, 0), 1);
        // Confidence climbs with how far the share is over the mark and tops out at 0.45: a share
        // of 0.35 gives 0.30, one of 0.5 or more gives 0.45.
        return new AutoMixFinding($"vocalsharp:{voice.TrackId}", AutoMixFindingKind.Tone, Math.Min(0.45, 0.25 + (share - SharpShare)),
            T($"{voice.Name} is sharp in its upper mids: {share * 100:0} % of it between 2.5 and 6 kHz"),
            "A voice that much in its upper mids cuts like a saw on its loud notes and tires the ear long before the song ends; its esses are another matter.",
            [voice.TrackId], [new AutoMixFix("tame", T($"Tame {voice.Name} around {PresenceHz / 1000:0.0} kHz on its loud notes (Dynamic EQ, at most 4 dB)"),
                "A bell that comes down only while the voice is loud there; its quiet lines keep their presence. Checked on a new render.",
                [new AutoMixAddDevice(voice.TrackId, "dynamiceq", PresenceTameName, new Dictionary<string, double>
                {
                    [DynamicEqLayout.Param(1, "on")] = 1,
                    [DynamicEqLayout.Param(1, "type")] = 2,
                    [DynamicEqLayout.Param(1, "freq")] = PresenceHz,
                    [DynamicEqLayout.Param(1, "q")] = 1.4,
                    [DynamicEqLayout.Param(1, "dyn")] = 1,
                    [DynamicEqLayout.Param(1, "thresh")] = threshold,
                    [DynamicEqLayout.Param(1, "ratio")] = 3,
                    [DynamicEqLayout.Param(1, "attack")] = 5,
                    [DynamicEqLayout.Param(1, "release")] = 80,
                    [DynamicEqLayout.Param(1, "range")] = -4,
                })])]);
    }

    /// <summary>What a sixteenth note and an eighth note come to, in milliseconds, at a tempo: 15000/BPM and 30000/BPM.</summary>
    public static (double Sixteenth, double Eighth) NoteMs(double tempo) => (15000 / tempo, 30000 / tempo);

    /// <summary>A sidechain Auto Mix Duck whose release is neither a sixteenth nor an eighth note at the project's tempo: 15000/BPM and 30000/BPM.</summary>
    /// <remarks>
    /// At 120 BPM the two values are 125 and 250 ms: a duck at 130 passes, one at 200 or 320 is caught.
    /// </remarks>
    public static AutoMixFinding? DuckTempo(Project project, double tempo)
    {
        // At 120 BPM these are 125 and 250 ms; a tempo of zero gives infinities, and then no duck
        // is flagged.
        var (sixteenth, eighth) = NoteMs(tempo);
        var offTempo = new List<(ulong Track, string Name, ulong DeviceId, double Ms, double Ideal)>();
        foreach (var track in project.Tracks)
            foreach (var duck in track.Devices.Where(d => d.Type == "compressor" && d.Name == "Auto Mix Duck" && !d.Bypass))
            {
                // A duck with no release set counts as 120 ms, which at 120 BPM is within 15 % of
                // the sixteenth and so passes.
                var ms = duck.Param("release") ?? 120;
                // A tie between the two goes to the sixteenth.
                var ideal = Math.Abs(ms - sixteenth) <= Math.Abs(ms - eighth) ? sixteenth : eighth;
                // The distance is relative to the target: at 120 BPM a 200 ms release is 20 % from
                // 250, so it is caught, while 140 ms is 12 % from 125 and passes. The target is
                // rounded to a tenth of a millisecond before it is stored.
                if (Math.Abs(ms - ideal) / ideal >= OffTempo) offTempo.Add((track.Id, track.Name, duck.Id, ms, Math.Round(ideal, 1)));
            }
        if (offTempo.Count == 0) return null;
        // The card's weight is the tolerance itself, 0.15, whatever the number of ducks.
        return new AutoMixFinding("ducktempo", AutoMixFindingKind.Tempo, OffTempo,
            T($"{offTempo.Count} duck{(offTempo.Count == 1 ? "" : "s")} let go out of time at {tempo:0} BPM"),
            "A sidechain duck that comes back at its own pace breathes against the beat; one that comes back in a sixteenth or an eighth note breathes with it.",
            offTempo.Select(m => m.Track).Distinct().ToArray(),
            [new AutoMixFix("tempo", T($"Releases to the beat: {string.Join(", ", offTempo.Select(m => T($"{m.Name} {m.Ms:0} → {m.Ideal:0} ms")))}"),
                "Only the ducks' release times change; their depth stays.",
                offTempo.Select(m => (AutoMixAction)new AutoMixSetDeviceParam(m.Track, m.DeviceId, "release", m.Ideal)).ToArray())]);
    }

    /// <summary>The device types that set the Master's ceiling, and the ones that only watch the signal and may sit after them.</summary>
    private static readonly HashSet<string> Limiters = ["limiter", "maximizer"];
    /// <summary>
    /// Meters pass the signal through unchanged, so they may follow the limiter without moving its
    /// ceiling.
    /// </summary>
    private static readonly HashSet<string> Watchers = ["loudnessmeter", "spectrum", "tuner"];

    /// <summary>A Master chain with a device after its last limiter that can change the level again.</summary>
    /// <remarks>
    /// The chain lists its devices in processing order. Bypassed devices and meters after the limiter do not count. The fix moves the limiter to where
    /// the last of the other devices sits.
    /// </remarks>
    public static AutoMixFinding? MasterOrder(MasterModel master)
    {
        var chain = master.Devices;
        // Only the last active limiter matters: an earlier one followed by a later one is not
        // itself a problem.
        var limit = chain.FindLastIndex(d => Limiters.Contains(d.Type) && !d.Bypass);
        if (limit < 0) return null;
        var after = chain.Skip(limit + 1).Where(d => !d.Bypass && !Watchers.Contains(d.Type)).ToList();
        if (after.Count == 0) return null;
        var limiter = chain[limit];
        // The target index is the last offending device's position, counted with the limiter still
        // in the chain; with the limiter taken out, everything after it moves up one place, so the
        // limiter lands right after that device.
        var end = chain.IndexOf(after[^1]);
        return new AutoMixFinding("masterorder", AutoMixFindingKind.Headroom, 0.45,
            T($"On the Master, {string.Join(", ", after.Select(d => d.Name ?? d.Type))} come{(after.Count == 1 ? "s" : "")} after the {limiter.Name ?? limiter.Type}"),
            "The limiter keeps the mix under its ceiling only if nothing after it changes the level again: an EQ or a compressor after it can take the peaks over full scale.",
            [], [new AutoMixFix("order", T($"Move the {limiter.Name ?? limiter.Type} to the end of the Master's chain"),
                "The devices keep their settings; only the order changes, so the limiter is the last thing that touches the sound.",
                [new AutoMixMoveDevice(0, limiter.Id, end)])]);
    }

    /// <summary>A mix the limiter is already squashing: its loudness range is small and its peak is at its ceiling, so loudness is bought with dynamics.</summary>
    /// <remarks>
    /// Reads the mix's loudness range and true peak and the Master's last limiter. The fix eases a limiter's gain, or a maximizer's threshold, by two dB;
    /// the ceiling itself is never touched.
    /// </remarks>
    public static AutoMixFinding? OverLimited(AutoMixMixStats mix, MasterModel master)
    {
        // A missing measurement, a NaN or an infinity, ends the check with no card rather than a
        // guess.
        if (!double.IsFinite(mix.LoudnessRange) || mix.LoudnessRange >= SquashedLra || !double.IsFinite(mix.TruePeakDb)) return null;
        var limiter = master.Devices.LastOrDefault(d => Limiters.Contains(d.Type) && !d.Bypass);
        if (limiter == null) return null;
        // Each device type has its own default ceiling when none is stored: -0.3 dB for a limiter
        // and -1 dB for a maximizer.
        var ceiling = limiter.Param("ceiling") ?? (limiter.Type == "limiter" ? -0.3 : -1);
        // A ceiling of -1 dB counts as hit from a true peak of -2.5 dB upward.
        if (mix.TruePeakDb < ceiling - AtCeilingDb) return null;
        string parameter;
        double current, eased;
        // A limiter's gain never goes below 0, and a maximizer's threshold never above 0. A gain
        // of 1 dB therefore eases by only 1, and a gain already at 0 does not ease at all.
        if (limiter.Type == "limiter") { parameter = "gain"; current = limiter.Param("gain") ?? 0; eased = Math.Max(0, (limiter.Param("gain") ?? 0) - EaseOffDb); }
        else { parameter = "threshold"; current = limiter.Param("threshold") ?? 0; eased = Math.Min(0, current + EaseOffDb); }
        // When there is nothing left to ease, there is no card: a fix that changes less than 0.1
        // dB would do nothing audible.
        if (Math.Abs(eased - current) < 0.1) return null;
        return new AutoMixFinding("overlimited", AutoMixFindingKind.Headroom, 0.35,
            T($"The Master is over-limited: {mix.LoudnessRange:0.0} LU of range, peaks at the {limiter.Name ?? limiter.Type}'s ceiling"),
            "With the loud and the quiet parts squeezed to one level, the mix loses its movement and its punch; a streaming service turns it down anyway.", [],
            [new AutoMixFix("ease", T($"Ease the {limiter.Name ?? limiter.Type} off by {Math.Abs(eased - current):0.#} dB"),
                "Only its drive changes; the ceiling stays, so the peaks stay safe. A new render shows how much range comes back.",
                [new AutoMixSetDeviceParam(0, limiter.Id, parameter, Math.Round(eased, 1))])]);
    }

    /// <summary>A kick whose click, in 2.5 to 6 kHz, is covered by another stem's energy while the kick plays.</summary>
    /// <remarks>
    /// The masker is measured on its own band's level while the kick is playing, which is where the click and the other stem compete; its level over the
    /// whole track would count a bass note holding under every bar, which says nothing about the hit. Louder by six dB or more on that band and the
    /// click is called buried.
    /// </remarks>
    public static AutoMixFinding? KickClick(IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, Func<ulong, bool> lifted)
    {
        var kick = stems.Where(s => roles.GetValueOrDefault(s.TrackId) == AutoMixRole.Kick && !s.Features.IsSilent).MaxBy(s => s.LevelLufs);
        if (kick == null || lifted(kick.TrackId)) return null;
        var own = kick.Features.BandLevelDb[Presence];
        // A click more than 30 dB under the kick's own loudest band is taken as absent, so there
        // is nothing to bury.
        if (!double.IsFinite(own) || own < kick.Features.BandLevelDb.Max() - 30) return null;
        var maskers = stems.Where(s => s.TrackId != kick.TrackId && !s.Features.IsSilent)
            .Select(s => (s, db: BandWhileHit(s.Features, kick.Features, Presence))).Where(x => double.IsFinite(x.db)).ToList();
        if (maskers.Count == 0) return null;
        var masker = maskers.MaxBy(x => x.db);
        // For example, a click band at -30 dB is buried by a masker at -24 dB or louder.
        if (masker.db < own + BuriedDb) return null;
        // All eight bands are written, seven of them switched off, so the device does not start
        // from a preset that could colour the kick.
        var bands = Enumerable.Range(1, 8).ToDictionary(b => $"b{b}_on", _ => 0.0);
        bands["b6_on"] = 1;
        bands["b6_type"] = 3;
        bands["b6_freq"] = 4000;
        bands["b6_gain"] = 3;
        bands["b6_q"] = 1.5;
        // The masker's dip is given as a second fix next to the lift, and it takes the id "dip".
        var fix = AutoMixFindings.Dip(kick, masker.s, Presence, 3);
        return new AutoMixFinding($"kickclick:{kick.TrackId}", AutoMixFindingKind.Conflict, 0.35,
            T($"{kick.Name}'s click is buried under {masker.s.Name} ({masker.db - own:0.0} dB over it at 2.5–6 kHz)"),
            "The kick's attack is what makes it heard on small speakers and through a busy mix; covered there, the kick turns into a dull thud.",
            [kick.TrackId, masker.s.TrackId], [new AutoMixFix("lift", T($"Lift {kick.Name}'s click: +3 dB at 4 kHz"),
                "A Parametric EQ bell on the kick, narrow enough to leave its body alone. Checked on a new render.",
                [new AutoMixAddDevice(kick.TrackId, "eq8", KickClickName, bands)]), fix with { Id = "dip" }],
            Presence);
    }

    /// <summary>The level of <paramref name="target"/>'s band, averaged over the frames its <paramref name="key"/> is playing on, in dB.</summary>
    /// <remarks>
    /// The frames the key is playing on are those where the sum of its own band powers is within 20 dB of its loudest frame.
    /// <c>NaN</c> when the key never plays.
    /// </remarks>
    public static double BandWhileHit(StemFeatures target, StemFeatures key, int band)
    {
        // Only frames present in every one of the key's bands, and in the target's band, are used;
        // if the target has no such band, the result is NaN.
        var frames = Math.Min(target.BandFrames.Length > band ? target.BandFrames[band].Length : 0, key.BandFrames.Length == 0 ? 0 : key.BandFrames.Min(b => b.Length));
        if (frames == 0) return double.NaN;
        // Each band's dB is turned back into power before summing, because summing dB values would
        // be meaningless.
        var power = Enumerable.Range(0, frames).Select(i => key.BandFrames.Sum(b => Math.Pow(10, b[i] / 10.0))).ToArray();
        var loudest = power.Max();
        // Dividing by 100 in power is the 20 dB window, and the 1e-9 floor keeps digital silence
        // out even in a key that is otherwise quiet.
        var hit = Enumerable.Range(0, frames).Where(i => power[i] > 1e-9 && power[i] >= loudest / 100).ToList();
        // The average is taken in power and then converted to dB, so a few loud frames outweigh
        // many quiet ones.
        return hit.Count == 0 ? double.NaN : 10 * Math.Log10(hit.Average(i => Math.Pow(10, target.BandFrames[band][i] / 10.0)));
    }

    /// <summary>The correction that brings a measured integrated loudness to a platform's target, in dB; positive is gain to add, negative is attenuation.</summary>
    /// <remarks>
    /// Gain is added only on a platform that turns a quiet track up (<see cref="Streaming"/>), and only as far as keeps the true peak at -1 dB; elsewhere
    /// a loud mix only loses level. 0 on an unmeasured silence or an unknown platform: the proposal has nothing to say then.
    /// </remarks>
    public static double StreamingGain(string platform, double lufs, double truePeakDb)
    {
        // Platform ids are matched exactly and are lower-case.
        if (!Streaming.TryGetValue(platform, out var target) || !double.IsFinite(lufs)) return 0;
        var difference = target.Lufs - lufs;
        // A track louder than the target is always turned down by the whole difference, with no
        // peak limit.
        if (difference <= 0) return Math.Round(difference, 1);
        if (!target.AddsGain || !double.IsFinite(truePeakDb)) return 0;
        // For example, at -18 LUFS with a -3 dB peak, Spotify's 4 dB is held to 2 dB; a peak
        // already above -1 dB gives 0.
        return Math.Round(Math.Max(0, Math.Min(difference, -1 - truePeakDb)), 1);
    }

    /// <summary>The platforms mastering works against: their name, integrated loudness, and whether the platform turns a quiet track up.</summary>
    public static readonly IReadOnlyDictionary<string, (string Name, double Lufs, bool AddsGain)> Streaming = new Dictionary<string, (string, double, bool)>
    {
        // Only Spotify turns quiet tracks up; Apple Music and YouTube only turn loud ones down.
        ["spotify"] = ("Spotify", -14, true),
        ["apple"] = ("Apple Music", -16, false),
        ["youtube"] = ("YouTube", -14, false),
    };
}
