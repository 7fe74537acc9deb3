using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The cards where a device is set up wrong: a send kept at +6 dB after its track was pulled
/// down, a compressor that never sees a signal, a chorus sweeping its two ears out of phase,
/// a track that went through a group doing nothing. Each one re-reads the same project and
/// aims the same kind of move back at it.
/// </summary>
public static class AutoMixDeviceCards
{
    /// <summary>"Pulled down" for the ghost-send scan: under this, a track is sitting out.</summary>
    public const double PulledDownDb = -60d;

    /// <summary>A send above this still carries hearable signal at the return even into a quiet fader.</summary>
    public const double GhostSendDb = -40d;

    /// <summary>How much louder than its threshold a compressor's input must get to be doing a job.</summary>
    public const double IdleMarginDb = 1.0;

    /// <summary>How far under the loudest peak an idle compressor's threshold is aimed.</summary>
    public const double IdleAimDb = 6d;

    // ---- gates ---------------------------------------------------------------------

    /// <summary>A gate's threshold aim: 30 dB under the loudest signal that reaches it.</summary>
    public const double ClosedAimDb = 30d;

    /// <summary>A gate whose floor sits above this only dips the signal and never shuts it out.</summary>
    public const double ClosedFloorDb = -20d;
    // ---- stereo ---------------------------------------------------------------------

    /// <summary>Chorus/flanger phasing past this, on a stem that reads as centre, smears the low end into a cloud.</summary>
    public const double ChorusPhaseDeg = 10d;
    /// <summary>Utility's width past this, on a centred stem, is the same wide low end from one knob.</summary>
    public const double UtilityWide = 1.05;

    /// <summary>A doubler's low cut past this in a stem already leaning side keeps its body stereo.</summary>
    public const double DoublerLowCutHz = 150;

    /// <summary>
    /// Formats numbers with the invariant culture so every title shows "-9.5", never "-9,5",
    /// whatever the machine's locale.
    /// </summary>
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A return that every dry track whispers into, before the fader: pull the dry tracks down
    /// and what you hear is still the send speaking, one return on over a silent mix. The fix
    /// is to take the sends away — or to move the switch.
    /// </summary>
    public static IEnumerable<AutoMixFinding> GhostSends(Project project)
    {
        // Only unmuted pre-fader returns are scanned, since a post-fader send already follows the
        // fader. A return whose Output is ulong.MaxValue is skipped.
        foreach (TrackModel ret in project.Tracks.Where(t =>
                     t.IsReturn && t.PreFader && !t.Mute && t.Output != ulong.MaxValue))
        {
            // A track counts only if it is a dry, unmuted track with its fader at or under -60 dB,
            // no volume lane, and a send above -40 dB into this return. A volume lane could bring
            // the fader back up. Example: fader -70 dB with a send at -12 dB is listed; the same
            // track with a send at -45 dB is not.
            List<TrackModel> open = project.Tracks
                .Where(t => !t.IsReturn && !t.Mute && t.VolumeDb <= PulledDownDb
                            && t.FindLane(AutomationTarget.Volume) == null
                            && t.Sends.TryGetValue(ret.Id, out var db) && db > GhostSendDb)
                .ToList();
            if (open.Count == 0) continue;

            // Names the first three tracks only. Five tracks read "A, B, C and 2 more".
            string who = string.Join(", ", open.Take(3).Select(t => t.Name)) + (open.Count > 3 ? T($" and {open.Count - 3} more") : "");
            // The Id is keyed by the return alone, so each return gives at most one finding
            // listing all of its tracks.
            yield return new AutoMixFinding(
                Id: $"ghostsend:{ret.Id}",
                Kind: AutoMixFindingKind.Routing, Severity: 0.25,
                Title: T($"{who} {(open.Count == 1 ? "is" : "are")} pulled down but still heard in {ret.Name} (sends before the fader)"),
                Why: "A pre-fader send ignores the fader: the dry track is gone, its reverb or echo plays on alone, a ghost in the mix. Usually the fader was meant to take it all away.",
                Tracks: [ret.Id, .. open.Select(t => t.Id)],
                Fixes:
                [
                    new AutoMixFix("remove",
                        open.Count == 1 ? "Take the send away" : T($"Take the {open.Count} sends away"),
                        "The return and the other sends into it stay as they are.",
                        [.. open.Select(t => (AutoMixAction)new AutoMixRemoveSend(t.Id, ret.Id))]),
                    new AutoMixFix("post", T($"{ret.Name}: sends after the fader"),
                        "Every send into this return follows its track's fader from now on; the tracks pulled down go quiet in it too.",
                        [new AutoMixSetPreFader(ret.Id, false)])]);
        }
    }

    /// <summary>
    /// A device that can do nothing. The only ones asked about are the two that have a threshold
    /// above loudness: compressor and gate. Everything else earns its slot differently — a gate
    /// that is wide open IS its job done; a bypassed device earns nothing at all and is not
    /// re-reported.
    /// </summary>
    private static DeviceModel? First(TrackModel track) =>
        track.Devices.FirstOrDefault(d => !d.Bypass && d.Type != "mixspace");

    public static IEnumerable<AutoMixFinding> IdleCompressors(
        Project project, IReadOnlyDictionary<ulong, double>? inputPeaks)
    {
        // Without metered peaks nothing can be judged, so nothing is reported.
        if (inputPeaks is null) yield break;
        // Ordered by track id so findings come out in the same order whatever the dictionary's
        // order.
        foreach (var (trackId, peakDb) in inputPeaks.OrderBy(kv => kv.Key))
        {
            // A non-finite peak, such as -∞ for silence or NaN, gives no level to aim at.
            if (!double.IsFinite(peakDb)) continue;
            TrackModel? track = project.FindTrack(trackId);
            if (track is null || track.Mute) continue;

            // Only the first active device that is not a mixspace is judged, because that device
            // is the one the metered input peak reaches directly.
            DeviceModel? dev = First(track);
            // A sidechained compressor reacts to another track's signal, so this track's peak says
            // nothing about whether it acts.
            if (dev is null || dev.Type != "compressor" || dev.Sidechain is not null) continue;   // can't set it alone

            // These defaults stand in when the device has no stored value for the parameter.
            double threshold = dev.Param("threshold") ?? -18;
            double ratio = dev.Param("ratio") ?? 4;
            // A finding comes only when the threshold is at least 1 dB above the peak and the
            // ratio is above 1.05. Example: peak -10 dB and threshold -8 dB is flagged, because -8
            // ≥ -9. Threshold -9.5 dB is skipped.
            if (ratio <= UtilityWide || threshold < peakDb + IdleMarginDb) continue;

            string name = dev.Name ?? "Compressor";
            // Down to 6 dB under the loudest peak the track sees: it now catches its loudest hits.
            double aim = Math.Round(Math.Clamp(peakDb - 6, PulledDownDb, 0));
            yield return new AutoMixFinding(
                Id: $"idlecomp:{track.Id}:{dev.Id}",
                Kind: AutoMixFindingKind.Balance, Severity: 0.15,
                Title: T($"{name} on {track.Name} never works: its threshold {threshold:0.#} dB is above the loudest peak in ({peakDb:0.#} dB)"),
                Why: "The signal never reaches the threshold, so not one hit is compressed: the device costs a slot and promises control the track does not get.",
                Tracks: [track.Id],
                Fixes:
                [
                    new AutoMixFix("threshold", T($"Threshold {aim:0} dB"),
                        T($"6 dB under the loudest peak: the loudest hits get caught, the rest passes. Ratio, attack and release stay."),
                        [new AutoMixSetDeviceParam(track.Id, dev.Id, "threshold", aim)]),
                    new AutoMixFix("bypass", T($"Bypass {name}"),
                        "It does nothing now; bypassed, not removed.",
                        [new AutoMixBypassDevice(track.Id, dev.Id)]),
                ]);
        }
    }

    /// <summary>
    /// The loudest the compressor finds out is what reaches it — which is exactly what a gate
    /// is set against: below the gate, nothing comes through at all. It is the same metering
    /// as <see cref="IdleCompressors"/>, asked the other way round.
    /// </summary>
    public static IEnumerable<AutoMixFinding> ClosedGates(
        Project project, IReadOnlyDictionary<ulong, double>? inputPeaks)
    {
        if (inputPeaks is null) yield break;
        foreach (var (trackId, peakDb) in inputPeaks.OrderBy(kv => kv.Key))
        {
            if (!double.IsFinite(peakDb)) continue;
            TrackModel? track = project.FindTrack(trackId);
            if (track is null || track.Mute) continue;

            DeviceModel? dev = First(track);
            if (dev is null || dev.Type != "gate" || dev.Sidechain is not null) continue;

            double threshold = dev.Param("threshold") ?? -40;
            double floor = dev.Param("floor") ?? -80;
            // An already-closed gate is someone's choice (a ducking gate keyed from the kick);
            // flip=1 means closed is the point, not the problem.
            bool flip = (dev.Param("flip") ?? 0) >= 0.5;
            // A gate is flagged only when it is not flipped, its floor is at or under -20 dB (so
            // it really shuts), and its threshold is no more than 1 dB under the peak. Example:
            // peak -30 dB with threshold -25 dB is flagged; threshold -32 dB is skipped.
            if (flip || floor > ClosedFloorDb || threshold < peakDb - IdleMarginDb) continue;

            string name = dev.Name ?? "Gate";
            // Peak -12 dB gives a threshold of -42 dB. The clamp keeps it within [-80, 0].
            double aim = Math.Round(Math.Clamp(peakDb - ClosedAimDb, -80, 0));
            yield return new AutoMixFinding(
                Id: $"closedgate:{track.Id}:{dev.Id}",
                Kind: AutoMixFindingKind.Balance, Severity: 0.45,
                Title: T($"{name} on {track.Name} never opens: its threshold {threshold:0.#} dB, the loudest peak in {peakDb:0.#} dB"),
                Why: "Nothing coming in is loud enough to open the gate, so the track plays and is not heard. A gate is meant to shut the gaps, not the notes.",
                Tracks: [track.Id],
                Fixes:
                [
                    new AutoMixFix("threshold", T($"Threshold {aim:0} dB"),
                        "30 dB under the loudest peak: the notes open it, the hiss between them stays shut. Attack, hold and release stay.",
                        [new AutoMixSetDeviceParam(track.Id, dev.Id, "threshold", aim)]),
                    new AutoMixFix("bypass", T($"Bypass {name}"),
                        "The track is heard without it; bypassed, not removed.",
                        [new AutoMixBypassDevice(track.Id, dev.Id)]),
                ]);
        }
    }

    // ---- groups ---------------------------------------------------------------------

    /// <summary>
    /// A group holding one track, nothing, and a fader at unity: it still owns a strip, a
    /// send row, and a routing decision — while changing no sound at all.
    /// </summary>
    public static IEnumerable<AutoMixFinding> LonelyGroups(Project project)
    {
        foreach (TrackModel group in project.Tracks.Where(t => t.IsGroup && !t.Mute && !t.Solo))
        {
            // A group's children are the tracks whose Output points at it.
            List<TrackModel> children = project.Tracks.Where(t => t.Output == group.Id).ToList();
            // An empty group or a group with several children is not one of these.
            if (children.Count != 1) continue;
            if (group.Devices.Count > 0 || group.Automation.Count > 0) continue;
            // A send above -70 dB, with 0.01 dB of slack, counts as feeding a return. Any such
            // send keeps the group.
            if (group.Sends.Values.Any(db => db > -70 + 0.01)) continue;             // a return it feeds
            // Unity means a fader within 0.05 dB of 0 and a pan within 0.005 of centre. Rounding
            // noise from a stored fader still counts as untouched.
            if (Math.Abs(group.VolumeDb) > 0.05 || Math.Abs(group.Pan) > 0.005) continue;
            // A group used as a sidechain key, including by a device on the master, would lose
            // that key if it were ungrouped.
            if (project.Tracks.SelectMany(t => t.Devices).Concat(project.Master.Devices)
                    .Any(d => d.Sidechain?.SourceTrackId == group.Id)) continue;

            TrackModel child = children[0];
            yield return new AutoMixFinding(
                Id: $"lonegroup:{group.Id}",
                Kind: AutoMixFindingKind.Edit, Severity: 0.10,
                Title: T($"The group {group.Name} holds only {child.Name} and does nothing to it"),
                Why: "A group with one track, no effects and its fader at 0 dB changes nothing you hear: it is one more strip to look past and one more level to open.",
                Tracks: [group.Id, child.Id],
                Fixes:
                [
                    new AutoMixFix("ungroup", "Ungroup",
                        T($"{child.Name} goes straight where the group went; the group is removed."),
                        [new AutoMixUngroup(group.Id)]),
                ]);
        }
    }

    // ---- lanes ---------------------------------------------------------------------

    /// <summary>
    /// An enabled lane whose every point is the same value — a fader pinned at +2 dB. The track
    /// behaves exactly as its static value says; the only thing the lane adds is that the knob
    /// can no longer be moved by hand, because the lane wins, permanently.
    /// </summary>
    public static IEnumerable<AutoMixFinding> FlatLanes(Project project)
    {
        foreach (TrackModel track in project.Tracks)
        {
            var acts = new List<(AutomationLane Lane, string What, AutoMixAction Action)>();
            foreach (var lane in track.Automation.Where(l => l.Enabled && l.Points.Count > 0))
            {
                double v = lane.Points[0].Value;
                // Values within 1e-6 of the first point count as equal, so float noise from stored
                // points still reads as flat.
                if (lane.Points.Any(p => Math.Abs(p.Value - v) > 1e-6)) continue;   // it moves

                switch (lane.Target.Kind)
                {
                    case AutomationKind.Volume:
                        acts.Add((lane, T($"volume {v:0.#} dB"), new AutoMixSetFader(track.Id, v)));
                        break;
                    case AutomationKind.Pan:
                        acts.Add((lane, T($"pan {v:0.##}"), new AutoMixSetPan(track.Id, v)));
                        break;
                    case AutomationKind.Send:
                        // This continue skips to the next lane. A send lane whose send has gone
                        // has no static value to write back.
                        if (!track.Sends.ContainsKey(lane.Target.Id)) continue;
                        acts.Add((lane, T($"send to {project.FindTrack(lane.Target.Id)?.Name ?? "a return"} {v:0.#} dB"),
                                  new AutoMixSetSend(track.Id, lane.Target.Id, v)));
                        break;
                    case AutomationKind.DeviceParam:
                        DeviceModel? d = track.Devices.FirstOrDefault(x => x.Id == lane.Target.Id);
                        // Lanes on a mixspace device, or on a device no longer on the track, are
                        // left alone.
                        if (d is not null && d.Type != "mixspace")
                            acts.Add((lane, T($"{d.Name ?? d.Type} · {lane.Target.Param} {v:0.##}"),
                                      new AutoMixSetDeviceParam(track.Id, d.Id, lane.Target.Param, v)));
                        break;
                }
            }
            if (acts.Count == 0) continue;

            string what = string.Join(", ", acts.Take(3).Select(a => a.What)) + (acts.Count > 3 ? T($" and {acts.Count - 3} more") : "");
            yield return new AutoMixFinding(
                Id: $"flatlane:{track.Id}",
                Kind: AutoMixFindingKind.Hygiene, Severity: 0.10,
                Title: T($"{track.Name}: automation that never moves ({what})"),
                Why: "Every point holds the same value, so the lane changes nothing — but while it is there the knob or the fader cannot be moved by hand: it snaps back.",
                Tracks: [track.Id],
                Fixes:
                [
                    new AutoMixFix("static",
                        acts.Count == 1 ? "Take the lane away, keep the value" : T($"Take the {acts.Count} lanes away, keep the values"),
                        "The parameter stays where the lane held it and can be moved by hand again.",
                        [.. acts.SelectMany(a => new AutoMixAction[] { new AutoMixSetAutomation(track.Id, a.Lane.Target, []), a.Action })]),
                ]);
        }
    }

    // ---- mid/side (on a stem) ---------------------------------------------------------

    /// <summary>
    /// A low-end stem whose chain spreads it into stereo: a chorus or flanger sweeping its two
    /// sides apart, a utility widening it, a doubler copying it from low down. Each device found
    /// is mended where it sits, or bypassed.
    /// </summary>
    public static IEnumerable<AutoMixFinding> StereoLows(
        IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, Project project)
    {
        foreach (AutoMixStem st in stems.Where(s => !s.Features.IsSilent))
        {
            // Only stems whose role is Kick or Bass are checked, and a stem with no role is
            // skipped.
            if (!roles.TryGetValue(st.TrackId, out AutoMixRole role) || role is not (AutoMixRole.Kick or AutoMixRole.Bass)) continue;
            TrackModel? track = project.FindTrack(st.TrackId);
            if (track is null) continue;

            foreach (DeviceModel d in track.Devices.Where(d => !d.Bypass))
            {
                (string Title, AutoMixFix Fix)? mended = d.Type switch
                {
                    "chorus" or "flanger" when (d.Param("stereo_phase") ?? (d.Type == "chorus" ? 90 : 180)) > ChorusPhaseDeg
                        && (d.Param("mix") ?? 0.5) > 0.05 =>
                        (T($"{name(d)} sweeps its voices {d.Param("stereo_phase") ?? (d.Type == "chorus" ? 90 : 180):0}° apart"),
                         new AutoMixFix("narrow", T($"{name(d)}: stereo phase 0°"),
                             "The same movement in both channels: the colour stays, the lows stay in the middle.",
                             [new AutoMixSetDeviceParam(track.Id, d.Id, "stereo_phase", 0)])),
                    "utility" when (d.Param("width") ?? 1) > UtilityWide && (d.Param("mono") ?? 0) < 0.5 =>
                        (T($"{name(d)} widens it to {(d.Param("width") ?? 1) * 100:0} %"),
                         new AutoMixFix("narrow", T($"{name(d)}: width 100 %"),
                             "The track as it was recorded, no wider.",
                             [new AutoMixSetDeviceParam(track.Id, d.Id, "width", 1)])),
                    "doubler" when (d.Param("low_cut") ?? 100) < DoublerLowCutHz
                        && (d.Param("width") ?? 0.8) > 0.05 && (d.Param("mix") ?? 0.5) > 0.05 =>
                        (T($"{name(d)} doubles it from {d.Param("low_cut") ?? 100:0} Hz up"),
                         new AutoMixFix("narrow", T($"{name(d)}: low cut {DoublerLowCutHz:0} Hz"),
                             "The copies only above 150 Hz: the body stays single and centred, the top still spreads.",
                             [new AutoMixSetDeviceParam(track.Id, d.Id, "low_cut", DoublerLowCutHz)])),
                    _ => null,
                };
                // Devices that match none of the cases add nothing.
                if (mended is null) continue;
                yield return new AutoMixFinding(
                    Id: $"stereolows:{track.Id}:{d.Id}",
                    Kind: AutoMixFindingKind.Mix, Severity: 0.30,
                    Title: T($"{track.Name} ({AutoMixRoles.Name(role)}): {mended.Value.Title}"),
                    Why: "Lows in stereo smear and lose their punch, and in mono — a phone, a club, a speaker — part of them cancels. The low end should stay single and in the middle.",
                    Tracks: [track.Id],
                    Fixes:
                    [
                        mended.Value.Fix,
                        new AutoMixFix("bypass", T($"Bypass {name(d)}"), "Bypassed, not removed.",
                            [new AutoMixBypassDevice(track.Id, d.Id)]),
                    ]);

                // Falls back to the device type when the device has no name.
                static string name(DeviceModel d) => d.Name ?? d.Type;
            }
        }
    }
}
