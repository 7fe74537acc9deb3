using System.Globalization;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Balance cards: off-centre lows, narrow boosts, inaudible sends and silent
/// sidechain keys, each with an undoable remedy.
/// </summary>
public static class AutoMixBalanceCards
{
    /// <summary>
    /// Invariant culture keeps numbers in the card text the same whatever the user's locale.
    /// </summary>
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The low-end roles belong in the middle: panned or placed off centre, one
    /// speaker works harder than the other. The remedy centres the pan and the
    /// Mix Space azimuth, whichever is off.
    /// </summary>
    public const double OffCentrePan = 0.2;
    /// <summary>
    /// Degrees off centre either way; 20° or less is not reported.
    /// </summary>
    public const double OffCentreAzimuth = 20;
    public static IEnumerable<AutoMixFinding> OffCentreLows(IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, Project project, Func<ulong, double?> azimuthOf)
    {
        foreach (var st in stems)
        {
            if (st.Features.IsSilent
                || !roles.TryGetValue(st.TrackId, out var role)
                || role is not (AutoMixRole.Kick or AutoMixRole.Bass))
                continue;
            if (project.FindTrack(st.TrackId) is not { } track)
                continue;
            // A track whose pan is automated reads 0 above, so judging it would
            // invite "centre pan" onto a lane that would hand the pan back later.
            var pan = st.PanAutomated ? 0 : track.Pan;
            var azimuth = azimuthOf(track.Id) ?? 0;
            var panOn = Math.Abs(pan) > OffCentrePan;
            var azimuthOn = Math.Abs(azimuth) > OffCentreAzimuth;
            if (!panOn && !azimuthOn)
                continue;
            // With both off, the side follows the pan.
            var side = (panOn ? pan : azimuth) < 0 ? "left" : "right";
            var state = panOn && azimuthOn
                ? T($"panned {Math.Abs(pan) * 100:0} % and placed {Math.Abs(azimuth):0}° {side}")
                : panOn ? T($"panned {Math.Abs(pan) * 100:0} % {side}")
                : T($"placed {Math.Abs(azimuth):0}° {side} in Mix Space");
            var actions = new List<AutoMixAction>();
            if (panOn)
                actions.Add(new AutoMixSetPan(track.Id, 0));
            if (azimuthOn)
                actions.Add(new AutoMixSetPlace(track.Id, 0));
            // Starts at 0.2 and grows with whichever is further past its threshold, capped at
            // 0.45; pan 0.5 at azimuth 0 gives 0.2 + 0.3 = 0.45.
            var severity = Math.Round(Math.Clamp(0.2 + Math.Max(Math.Abs(pan) - 0.2, (Math.Abs(azimuth) - 20) / 90), 0.2, 0.45), 3);
            yield return new AutoMixFinding(
                $"offcentre:{track.Id}", AutoMixFindingKind.LowEnd,
                severity,
                T($"{track.Name} ({AutoMixRoles.Name(role)}) is {state}"),
                "The lows carry the mix's weight: off the middle, one speaker works harder than the other, the low end leans and the mono fold-down shifts its balance.",
                [track.Id],
                [new("centre", "To the centre", "The pan to the middle and its Mix Space azimuth to 0°; distance, height and width stay.", actions)]);
        }
    }

    /// <summary>
    /// A narrow boost rings like a resonance: it hits the same notes over and
    /// over and pushes one frequency into the compressors and the room after it.
    /// Boosts sound best broad and gentle; narrow is for cutting.
    /// </summary>
    public const double NarrowQ = 6;
    public const double NarrowGainDb = 6;
    public const double WiderQ = 1.5;
    public static IEnumerable<AutoMixFinding> NarrowBoost(Project project)
    {
        foreach (var track in project.Tracks.Where(t => !t.Mute))
        {
            foreach (var eq in track.Devices.Where(d => d.Type == "eq8" && !d.Bypass))
            {
                // Bands 1–8; type 3, the default when unset, is taken here as the bell type that
                // can boost narrowly.
                for (var band = 1; band <= 8; band++)
                {
                    if ((eq.Param($"b{band}_on") ?? 0) < 0.5
                        || (int)Math.Round(eq.Param($"b{band}_type") ?? 3) != 3)
                        continue;
                    // Missing parameters fall back to Q 0.71, 0 dB and 1000 Hz, so an unset band
                    // is never reported.
                    var q = eq.Param($"b{band}_q") ?? 0.71;
                    var gain = eq.Param($"b{band}_gain") ?? 0;
                    var freq = eq.Param($"b{band}_freq") ?? 1000;
                    if (q < NarrowQ || gain < NarrowGainDb)
                        continue;
                    // The remedy halves the gain: 9 dB becomes 4.5 dB at Q 1.5.
                    var widerGain = Math.Round(gain / 2, 1);
                    // The id includes the band so each band of each EQ gets its own card.
                    yield return new AutoMixFinding(
                        $"narrowboost:{track.Id}:{eq.Id}:{band}", AutoMixFindingKind.Tone,
                        Math.Round(Math.Clamp(0.15 + (gain - 6) / 40 + (q - 6) / 60, 0.15, 0.4), 3),
                        T($"{track.Name}: {eq.Name ?? "EQ"} boosts {gain:+0.#} dB at {freq:0} Hz with Q {q:0.#}"),
                        "A narrow, tall boost rings like a resonance: it whistles on the notes that hit it and pushes one frequency into the compressors and the room after it. Boosts sound best broad and gentle; narrow bands are for cutting.",
                        [track.Id],
                        [new("widen", T($"Q {WiderQ:0.#}, {widerGain:+0.#} dB"),
                            "A broad, gentle lift of the same frequency: the colour stays, the ringing goes.",
                            [new AutoMixSetDeviceParam(track.Id, eq.Id, $"b{band}_q", WiderQ),
                             new AutoMixSetDeviceParam(track.Id, eq.Id, $"b{band}_gain", widerGain)])]);
                }
            }
        }
    }

    /// <summary>
    /// A send at or below −40 dB that no automation lane moves adds nothing
    /// audible: the track sounds dry while the project says it has its space.
    /// The remedy takes those sends away.
    /// </summary>
    public const double QuietSendDb = -40;
    public static IEnumerable<AutoMixFinding> QuietSends(Project project)
    {
        // Returns whose output is ulong.MaxValue are skipped.
        foreach (var ret in project.Tracks.Where(t => t.IsReturn && !t.Mute && t.Output != ulong.MaxValue))
        {
            var senders = project.Tracks
                .Where(t => !t.Mute && !t.IsReturn
                    && t.Sends.TryGetValue(ret.Id, out var level) && level > -69.99 && level <= QuietSendDb
                    && t.FindLane(AutomationTarget.Send(ret.Id)) == null)
                .ToList();
            if (senders.Count == 0)
                continue;
            // Names up to three senders and counts the rest: five senders show three names and
            // "and 2 more".
            var named = string.Join(", ", senders.Take(3).Select(t => T($"{t.Name} ({t.Sends[ret.Id]:0} dB)")));
            if (senders.Count > 3)
                named += T($" and {senders.Count - 3} more");
            yield return new AutoMixFinding(
                $"quietsend:{ret.Id}", AutoMixFindingKind.Space,
                0.1,
                T($"{named} send{(senders.Count == 1 ? "s" : "")} into {ret.Name} too quietly to be heard"),
                "A send at −40 dB adds nothing you can hear: the track sounds dry while the project says it has its space. Take it away, or bring it up until you hear it.",
                [ret.Id, ..senders.Select(t => t.Id)],
                [new("remove",
                    senders.Count == 1 ? "Take the send away" : T($"Take the {senders.Count} sends away"),
                    $"The return and the other sends into it stay as they are.",
                    [..senders.Select(t => (AutoMixAction)new AutoMixRemoveSend(t.Id, ret.Id))])]);
        }
    }

    /// <summary>
    /// A sidechained device whose key track is gone, or muted and tapped after
    /// its fader, never hears its key: the ducking or gating it was set up for
    /// never happens. The remedies move the key before the fader, where the key
    /// track still exists, or bypass the device.
    /// </summary>
    public static IEnumerable<AutoMixFinding> DeadKeys(Project project)
    {
        foreach (var track in project.Tracks.Where(t => !t.Mute))
        {
            foreach (var device in track.Devices.Where(d => !d.Bypass && d.Sidechain != null))
            {
                var key = device.Sidechain!;
                var source = project.FindTrack(key.SourceTrackId);
                // A key is dead only when its source track is missing, or muted and tapped
                // post-mixer.
                if (source != null && (!source.Mute || key.Point != SidechainPoint.PostMixer))
                    continue;
                var name = device.Name ?? device.Type;
                var fixes = new List<AutoMixFix>();
                // Moving the tap point is offered only if the source track still exists; bypass is
                // always offered.
                if (source != null)
                    fixes.Add(new("prefader", "Key before the fader",
                        T($"{source.Name} stays muted; {name} hears it after its effects, before the fader."),
                        [new AutoMixSetSidechainPoint(track.Id, device.Id, SidechainPoint.PostFx)]));
                fixes.Add(new("bypass", T($"Bypass {name}"), "It does nothing now; bypassed, not removed.", [new AutoMixBypassDevice(track.Id, device.Id)]));
                yield return new AutoMixFinding(
                    $"deadkey:{track.Id}:{device.Id}", AutoMixFindingKind.Routing,
                    OffCentrePan,
                    source == null
                        ? T($"{name} on {track.Name} listens to a track that is gone")
                        : T($"{name} on {track.Name} listens to {source.Name} after its fader, and {source.Name} is muted"),
                    "Its key is silent, so the sidechain never triggers: the ducking or the gating you set up is not happening, while the device looks busy.",
                    source != null ? [track.Id, source.Id] : [track.Id],
                    fixes);
            }
        }
    }
}
