using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The staging cards the planner writes: a track pushed up inside its chain
/// to meet a low fader (turned into a trim at the start of the chain, with
/// the fader put back), reverb returns that keep the lows of the vocal or the
/// bass sent to them (a low cut at the start of the return, or a lower send),
/// and two bands of an EQ fighting on the same frequency (merged into one).
/// Each closes with the actions that carry it out.
/// </summary>
public static class AutoMixStagingCards
{
    /// <summary>The fader level at or below which a track's fader counts as low.</summary>
    public const double LowFaderDb = -15;
    /// <summary>How much the devices must raise a track before the card is written.</summary>
    public const double DeviceBoostDb = 6;
    public const string LowVerbCutName = "Auto Mix Reverb Low Cut";
    public const double LowSendDb = -20, LowVerbCutHz = 150, LowSendDropDb = 10;
    public const double FightOctaves = 0.3333333333333333, FightGainDb = 1;

    /// <summary>
    /// Invariant culture so decibels and hertz in the card text always use a point as the decimal
    /// mark.
    /// </summary>
    private static string T(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>How much the devices raise a track's level before the mix ever sees it: a utility's gain, a compressor's makeup, a limiter's gain, the positive side.</summary>
    public static double DeviceBoost(TrackModel track) => track.Devices.Where(d => !d.Bypass)
        .Sum(d => Math.Max(0, d.Type switch
        {
            "utility" => d.Param("gain") ?? 0,
            "compressor" => d.Param("makeup") ?? 0,
            "limiter" => d.Param("gain") ?? 0,
            _ => 0,
        }));

    /// <summary>
    /// A track pushed up inside its chain to meet a fader near the bottom.
    /// The devices stay as they are; a trim at the start of the chain lowers
    /// the level before any of them, and the fader comes back up. Only for
    /// faders at or below <see cref="LowFaderDb" /> (and above -70 dB), without
    /// volume automation, and with devices adding at least
    /// <see cref="DeviceBoostDb" />.
    /// </summary>
    public static IEnumerable<AutoMixFinding> GainStaging(IReadOnlyList<AutoMixStem> stems, Project project)
    {
        foreach (var stem in stems.Where(s => !s.Features.IsSilent))
        {
            var track = project.FindTrack(stem.TrackId);
            // The -70 dB floor leaves out faders that are effectively off, where a trim would
            // carry the whole cut.
            if (track is null || track.VolumeDb > LowFaderDb || track.VolumeDb <= -70) continue;
            // An enabled volume lane with points would override the fader, so the fader that would
            // be given back could not be relied on.
            if (track.FindLane(AutomationTarget.Volume) is { Enabled: true, Points.Count: > 0 }) continue;
            var boost = DeviceBoost(track);
            if (boost < DeviceBoostDb) continue;
            // The trim already at the start of the chain, the trim it becomes, and the fader that is left.
            var existing = track.Devices.FirstOrDefault(d => d.Name == "Auto Mix Input Trim")?.Param("gain") ?? 0;
            // The new trim takes over the fader's cut: an existing 0 dB trim with the fader at -20
            // becomes a -20 dB trim, clamped to ±24 dB and rounded to 0.1.
            var trim = Math.Round(Math.Clamp(existing + track.VolumeDb, -24, 24), 1);
            // Whatever the trim could not absorb stays on the fader: at -30 dB the trim clamps to
            // -24 and the fader is left at -6.
            var fader = track.VolumeDb - (trim - existing);
            yield return new(
                $"gainstage:{track.Id}", AutoMixFindingKind.Balance,
                Math.Round(Math.Clamp(0.15 + (LowFaderDb - track.VolumeDb) * 0.01, 0.15, 0.3), 3),
                T($"{track.Name}: its devices add {boost:0} dB and its fader takes {-track.VolumeDb:0} dB away"),
                "Pushing a signal up inside the chain and pulling it down at the fader leaves the fader at the bottom of its travel, where a small move is a big jump, and drives the devices harder than the mix needs.",
                new[] { track.Id },
                new AutoMixFix[] { new(
                    "trim", T($"Trim {trim:+0.#;−0.#} dB at the start of the chain, the fader to {fader:+0.#;−0.#;0} dB"),
                    "The cut moves in front of the devices; the track stays as loud in the mix, the fader gets its range back.",
                    new AutoMixAction[] { new AutoMixInputTrim(track.Id, trim) }) });
        }
    }

    /// <summary>True if the track's chain already rolls off its lows (a low cut of the kind we add, or an EQ set so).</summary>
    public static bool CutsLows(TrackModel track) => track.Devices.Any(d => !d.Bypass && (
        d.Name == LowVerbCutName
        || d.Type == "eq8" && Enumerable.Range(1, 8).Any(b => d.Param($"b{b}_on") >= 0.5
            && (int)Math.Round(d.Param($"b{b}_type") ?? 3) is 0 or 1 && (d.Param($"b{b}_freq") ?? 0) >= 80)));

    /// <summary>
    /// Low end into a reverb return: a vocal or bass track sends at
    /// <see cref="LowSendDb" /> or more to a return whose reverb keeps its
    /// lows. The fix is a low cut at the start of the return, or a send
    /// <see cref="LowSendDropDb" /> lower. Each return is named once.
    /// </summary>
    /// <param name="stems">The stems whose sends are checked.</param>
    /// <param name="roles">The assigned role for each stem track id.</param>
    /// <param name="project">The mutable project graph being inspected and edited.</param>
    public static IEnumerable<AutoMixFinding> LowVerb(IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, Project project)
    {
        // Returns already reported, so a return fed by several vocal or bass tracks is named only
        // once, on the first stem that reaches it.
        var done = new HashSet<ulong>();
        foreach (var stem in stems.Where(s => !s.Features.IsSilent
            && roles.GetValueOrDefault(s.TrackId, AutoMixRole.Other) is AutoMixRole.Vocal or AutoMixRole.Bass))
        foreach (var (returnId, level) in project.FindTrack(stem.TrackId)?.Sends ?? ImmutableDictionary<ulong, double>.Empty)
        {
            // Sends are in dB; only sends at -20 dB or louder count.
            if (level < LowSendDb || done.Contains(returnId)) continue;
            var back = project.FindTrack(returnId);
            if (back is null || !back.IsReturn || !back.Devices.Any(d => d.Type == "reverb" && !d.Bypass)) continue;
            // A return that already cuts its lows, including one given our cut on an earlier pass,
            // is not flagged again.
            if (CutsLows(back)) continue;
            done.Add(returnId);
            // The high-pass: twelve dB per octave at LowVerbCutHz; every other band off.
            var bands = new Dictionary<string, double>();
            // Every band is set off explicitly, so only band 1 acts in the added EQ.
            for (var b = 1; b <= 8; b++) bands[$"b{b}_on"] = 0;
            bands["b1_on"] = 1; bands["b1_type"] = 1; bands["b1_freq"] = LowVerbCutHz; bands["b1_q"] = 0.71;
            yield return new(
                $"lowverb:{returnId}", AutoMixFindingKind.LowEnd,
                0.3,
                T($"{stem.Name} goes into {back.Name} at {level:0} dB, and the reverb keeps its lows"),
                "A reverb on the kick or the bass rings in the low end, where the ear cannot tell it from the note: the lows lose their punch and the mix turns muddy.",
                new[] { stem.TrackId, returnId },
                new AutoMixFix[]
                {
                    new("cut", T($"Cut the reverb's lows from {LowVerbCutHz:0} Hz"),
                        "A 12 dB/oct high-pass at the start of the return: everything that sends there keeps its space above it.",
                        new AutoMixAction[] { new AutoMixAddDevice(returnId, "eq8", LowVerbCutName, bands) { AtStart = true } }),
                    new("send", T($"Send {stem.Name} {LowSendDropDb:0} dB less"),
                        "Only its send changes; the return and the others stay.",
                        new AutoMixAction[] { new AutoMixSetSend(stem.TrackId, returnId, level - LowSendDropDb) }),
                });
        }
    }

    /// <summary>
    /// Two bands of an EQ Eight of the same type within a third of an octave
    /// of each other, one boosting and one cutting by at least
    /// <see cref="FightGainDb" />: what is heard is mostly their sum. The fix
    /// gives the boost the sum of both gains and turns the cut off.
    /// </summary>
    /// <param name="project">The mutable project graph being inspected and edited.</param>
    public static IEnumerable<AutoMixFinding> FightingEq(Project project)
    {
        foreach (var track in project.Tracks.Where(t => !t.Mute))
        {
            // Only enabled bands of types 2, 3 and 5 are compared; a missing frequency reads as
            // 1000 Hz and a missing gain as 0.
            var bands = track.Devices.Where(d => d.Type == "eq8" && !d.Bypass).SelectMany(d => Enumerable.Range(1, 8)
                .Where(b => d.Param($"b{b}_on") >= 0.5)
                .Select(b => (dev: d, band: b, type: (int)Math.Round(d.Param($"b{b}_type") ?? 3),
                    hz: d.Param($"b{b}_freq") ?? 1000, gain: d.Param($"b{b}_gain") ?? 0)))
                .Where(x => x.type is 2 or 3 or 5).ToList();
            // Each band takes part in at most one pair, so one cut is not merged into two boosts.
            var used = new HashSet<(ulong, int)>();
            foreach (var up in bands.Where(x => x.gain >= FightGainDb))
            {
                if (used.Contains((up.dev.Id, up.band))) continue;
                // Within a third of an octave either way: a boost at 1000 Hz pairs with a cut from
                // about 794 to 1260 Hz. Bands may sit in different EQ devices on the same track.
                var down = bands.FirstOrDefault(x => x.gain <= -FightGainDb && x.type == up.type
                    && !used.Contains((x.dev.Id, x.band)) && Math.Abs(Math.Log2(Math.Max(x.hz, 1) / Math.Max(up.hz, 1))) <= FightOctaves);
                // The default tuple has a null device, which marks that no matching cut was found.
                if (down.dev is null) continue;
                used.Add((up.dev.Id, up.band)); used.Add((down.dev.Id, down.band));
                // A +4 dB boost against a -3 dB cut becomes one band at +1 dB.
                var sum = Math.Round(up.gain + down.gain, 1);
                yield return new(
                    $"eqfight:{track.Id}:{up.dev.Id}:{up.band}", AutoMixFindingKind.Tone,
                    0.15,
                    T($"{track.Name}: a {up.gain:+0.#} dB boost at {up.hz:0} Hz and a {down.gain:0.#} dB cut at {down.hz:0} Hz fight"),
                    "Two bands on the same frequencies, one up and one down, mostly cancel: what is left is their sum, with the phase shift and colour of both.",
                    new[] { track.Id },
                    new AutoMixFix[]
                    {
                        new("merge", T($"One band at {up.hz:0} Hz, {sum:+0.#;−0.#;0} dB"),
                            "The boost takes the sum of both gains; the cut is turned off. The rest of the EQ stays.",
                            new AutoMixAction[]
                            {
                                new AutoMixSetDeviceParam(track.Id, up.dev.Id, $"b{up.band}_gain", sum),
                                new AutoMixSetDeviceParam(track.Id, down.dev.Id, $"b{down.band}_on", 0),
                            }),
                    });
            }
        }
    }
}
