/*
 * Checks a project's return tracks and group tracks for common mix problems and proposes fixes.
 * Every public method is a lazy iterator: it reads the project, the per-track role map and, where
 * taken, the analysed stems, then yields AutoMixFinding records. Each finding carries an id, a
 * kind, a title, an explanation, the tracks involved and fixes. The fixes are described as
 * parameter sets, added devices or input trims; none of these methods change the project. Nothing
 * runs until a result is enumerated, and any de-duplication set lives only for that one
 * enumeration.
 */
using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Everything the return chain says: how long the reverb rings, what arrives there unfiltered,
/// and the per-group maths for the template groups. Each fix is small and says what it does
/// not touch too.
/// </summary>
public static class AutoMixReturnCards
{
    /// <summary>A send at or above this level is heard in its return.</summary>
    public const double HeardSendDb = -40;
    /// <summary>
    /// A reverb decay counts as long once it reaches 1.25 bars.
    /// </summary>
    public const double LongOverBar = 1.25;
    public const string ReturnDeEssName = "Auto Mix Return De-Ess";
    /// <summary>
    /// A group is flagged when its peak minus its fader level is at least −0.5 dB.
    /// </summary>
    public const double HotGroupDb = -0.5;
    public const double GroupAimDb = -6;
    /// <summary>
    /// Depth passed to the duck fix used by Pump.
    /// </summary>
    public const double PumpDb = 4;
    public const double NarrowReverbWidth = 0.6;
    public const double OpenedWidth = 1.2;
    /// <summary>
    /// A mix correlation at or below this counts as wide; lower correlation means a wider stereo
    /// picture.
    /// </summary>
    public const double WideMixCorrelation = 0.8;
    public const double ShortPreDelayMs = 10;

    /// <summary>
    /// Matched exactly and case-sensitively by Array.IndexOf in Pump.
    /// </summary>
    public static readonly string[] PumpingTemplates = ["house", "techno"];

    /// <summary>
    /// Formats with the invariant culture, so decimals always print with a dot whatever the
    /// machine's locale.
    /// </summary>
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    public static IEnumerable<AutoMixFinding> ReverbTime(Project project, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        double tempo, double beatsPerBar)
    {
        // Bar length in seconds: 4 beats at 120 BPM gives 4 × 60 / 120 = 2 s.
        var bar = beatsPerBar * 60 / tempo;
        // A 32nd note in milliseconds: 120 BPM gives 500 ms per beat, divided by 8 is 62.5 ms,
        // then clamped to 0–200 ms.
        var preDelay = Math.Round(Math.Clamp(60000 / tempo / 8, 0, 200), 1);
        foreach (var ret in project.Returns)
        {
            // Collects the non-return tracks with a drum role whose send to this return is at
            // least −40 dB; a return no drum feeds is skipped.
            var drums = project.Tracks.Where(t => !t.IsReturn && roles.TryGetValue(t.Id, out var g) && IsDrum(g)
                && t.SendDb(ret.Id) >= HeardSendDb).ToList();
            if (drums.Count == 0) continue;
            foreach (var rv in ret.Devices.Where(d => d.Type == "reverb" && !d.Bypass))
            {
                // A reverb without a decay parameter is treated as 2 s.
                var decay = rv.Param("decay") ?? 2;
                // With a 2 s bar the limit is 2.5 s: a 2 s decay passes, a 3 s decay is reported.
                if (decay < bar * LongOverBar) continue;
                // The id joins return and device, so two long reverbs on one return give two
                // findings. The proposed decay is the bar length, at least 0.1 s, rounded to 0.01
                // s.
                yield return new AutoMixFinding($"reverbtime:{ret.Id}:{rv.Id}", AutoMixFindingKind.Return, 0.3,
                    T($"{ret.Name}: the reverb rings {decay:0.0} s, past a bar ({bar:0.00} s at {tempo:0} BPM)"),
                    T($"{string.Join(", ", drums.Select(t => t.Name))} send into it: each hit's tail is still sounding when the next bar's hits come, and the groove blurs."),
                    [ret.Id],
                    [new AutoMixFix("tempo", T($"Decay to a bar ({bar:0.00} s), pre-delay a 32nd note ({preDelay:0} ms)"),
                        "The tail fits the bar and starts just after the hit, so the hit stays dry and clear in front of its own room.",
                        [new AutoMixSetDeviceParam(ret.Id, rv.Id, "decay", Math.Round(Math.Max(0.1, bar), 2)),
                         new AutoMixSetDeviceParam(ret.Id, rv.Id, "pre_delay", preDelay)])]);
            }
        }
    }

    /// <summary>
    /// This range check depends on the AutoMixRole members from Kick through Drums being declared
    /// next to each other. Reordering the enum changes which roles count as drums.
    /// </summary>
    private static bool IsDrum(AutoMixRole role) => role is >= AutoMixRole.Kick and <= AutoMixRole.Drums;

    public static IEnumerable<AutoMixFinding> ReturnEsses(IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles, Project project)
    {
        // Shared across all vocals, so a return fed by several vocals is reported only for the
        // first vocal in stem order, and its threshold comes from that vocal.
        var done = new HashSet<ulong>();
        foreach (var stem in stems.Where(s => roles.GetValueOrDefault(s.TrackId) is AutoMixRole.Vocal && !s.Features.IsSilent))
        {
            // Skips vocals whose sibilance cannot be measured or whose ratio is negative.
            if (AutoMixSibilance.Measure(stem.Features) is not ({ } ratio, var voiceDb) || ratio < 0) continue;
            if (project.FindTrack(stem.TrackId) is not { } voice) continue;
            // A return qualifies when this voice's send is heard, it has an active reverb or
            // convolution, and it has no device named like the de-esser. Once the fix is applied,
            // the finding no longer appears.
            foreach (var ret in project.Returns.Where(r => voice.SendDb(r.Id) >= HeardSendDb
                && r.Devices.Any(d => d.Type is "reverb" or "convolution" && !d.Bypass)
                && !r.Devices.Any(d => d.Name == ReturnDeEssName)))
            {
                // Each return is reported once, even when several vocals send to it.
                if (!done.Add(ret.Id)) continue;
                // Estimates the vocal's level as it arrives at the return. A voice at −12 dB with
                // its fader at −3 dB and a −10 dB send gives −12 + 3 − 10 = −19.0 dB, clamped to
                // −60..0.
                var thresh = Math.Round(Math.Clamp(voiceDb - stem.FaderDb + voice.SendDb(ret.Id), -60, 0), 1);
                yield return new AutoMixFinding($"returness:{ret.Id}", AutoMixFindingKind.Return, 0.3,
                    T($"{stem.Name}'s esses splash in {ret.Name}"),
                    "A reverb holds every \"s\" for its whole tail: hissing clouds after each word, even when the dry vocal is fine.",
                    [ret.Id, stem.TrackId],
                    [new AutoMixFix("deess", T($"De-ess what goes into {ret.Name} (5–9 kHz from {thresh:0.0} dB)"),
                        "A Dynamic EQ in De-Esser mode at the start of the return: only the esses going into the reverb come down; the vocal itself stays as it is.",
                        [new AutoMixAddDevice(ret.Id, "dynamiceq", ReturnDeEssName,
                            new Dictionary<string, double>
                            {
                                ["mode"] = 1, ["ds_low"] = 5000, ["ds_high"] = 9000,
                                ["ds_thresh"] = thresh, ["ds_range"] = 8, ["ds_release"] = 80, ["ds_wide"] = 0,
                            }) { AtStart = true }])]);
            }
        }
    }

    public static IEnumerable<AutoMixFinding> HotGroups(IReadOnlyDictionary<ulong, double>? peaks, Project project,
        Func<ulong, bool> trimmed)
    {
        // Without peak data there is nothing to check.
        if (peaks is null) yield break;
        foreach (var (id, peak) in peaks)
        {
            // Only group tracks are considered, and groups the trimmed callback reports are
            // skipped.
            if (project.FindTrack(id) is not { IsGroup: true } group || trimmed(id)) continue;
            // Removes the fader from the measured peak: a −2 dB peak on a group whose fader is at
            // −3 dB gives an excess of +1.0 dB.
            var excess = peak - group.VolumeDb;
            // Non-finite values, such as an infinite excess from a silent group, are dropped.
            if (!double.IsFinite(excess) || excess < HotGroupDb) continue;
            // Moves the sum's peak to −6 dB: with +1.0 dB of excess the trim is −7.0 dB.
            var trim = Math.Round(GroupAimDb - excess, 1);
            yield return new AutoMixFinding($"grouphot:{id}", AutoMixFindingKind.Headroom, 0.4,
                T($"The group {group.Name} runs hot: its sum peaks at {excess:+0.0;−0.0} dBFS"),
                "The tracks add up past full scale inside the group: its compressor or limiter works much harder than it was set to, and a meter on it is red.",
                [id],
                [new AutoMixFix("trim", T($"Trim the group's input by {trim:0.0} dB (its fader up as much)"),
                    "A Utility at the start of the group brings its sum's peaks to −6 dBFS; the group's fader moves the other way, so the level leaving it stays.",
                    [new AutoMixInputTrim(id, trim)])]);
        }
    }

    public static IEnumerable<AutoMixFinding> Pump(IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles, string templateId, double tempo, Func<ulong, ulong, bool> ducked)
    {
        // Pumping is only suggested for the listed templates.
        if (Array.IndexOf(PumpingTemplates, templateId) < 0) yield break;
        // Uses the loudest non-silent kick by LevelLufs; with no kick there is nothing to report.
        if (stems.Where(s => roles.GetValueOrDefault(s.TrackId) == AutoMixRole.Kick && !s.Features.IsSilent)
                .MaxBy(s => s.LevelLufs) is not { } kick) yield break;
        // Counts kick onsets per beat and requires at least 0.8. At 128 BPM (about 2.13 beats/s)
        // the kick needs about 1.71 onsets/s.
        if (kick.Features.OnsetsPerSecond / (tempo / 60) < 0.8) yield break;
        // Takes at most the three loudest pad or music stems that this kick does not already duck.
        foreach (var part in stems.Where(s => roles.GetValueOrDefault(s.TrackId) is AutoMixRole.Pad or AutoMixRole.Music
                     && !s.Features.IsSilent && !ducked(s.TrackId, kick.TrackId))
                     .OrderByDescending(s => s.LevelLufs).Take(3))
        {
            // Reuses the shared duck fix with a 4 dB depth and renames it so it shows as a pump
            // fix.
            var fix = AutoMixFindings.Duck(kick, part, PumpDb, 500) with { Id = "pump" };
            yield return new AutoMixFinding($"pump:{part.TrackId}", AutoMixFindingKind.Depth, 0.2,
                T($"{part.Name} does not breathe with {kick.Name}"),
                T($"In {templateId} the pads and chords dip on every kick and swell back between them: the groove pumps, and the kick has room."),
                [kick.TrackId, part.TrackId], [fix], 2);
        }
    }

    public static IEnumerable<AutoMixFinding> NarrowReverb(Project project, double mixCorrelation)
    {
        // Runs only for a finite correlation at or below 0.8.
        if (!double.IsFinite(mixCorrelation) || mixCorrelation > WideMixCorrelation) yield break;
        // Gathers every track id that receives a send above −69.99 dB.
        var sentTo = project.Tracks.SelectMany(t => t.Sends.Where(kv => kv.Value > -69.99).Select(kv => kv.Key)).ToHashSet();
        // A reverb without a width parameter counts as fully wide (1), so it is never reported.
        foreach (var ret in project.Tracks.Where(t => t.IsReturn && sentTo.Contains(t.Id)))
        foreach (var rv in ret.Devices.Where(d => d.Type == "reverb" && !d.Bypass && (d.Param("width") ?? 1) < NarrowReverbWidth))
        {
            yield return new AutoMixFinding($"narrowverb:{ret.Id}", AutoMixFindingKind.Return, 0.2,
                T($"{ret.Name}: the reverb is narrow ({(rv.Param("width") ?? 1) * 100:0} % wide) in a wide mix"),
                "A room that sits as a thin strip in the middle of a wide picture sounds small and pasted on; open, it wraps around the parts that send to it.",
                [ret.Id],
                [new AutoMixFix("open", T($"Open the reverb to {OpenedWidth * 100:0} %"),
                    "Only its width changes; its length, tone and level stay.",
                    [new AutoMixSetDeviceParam(ret.Id, rv.Id, "width", OpenedWidth)])]);
        }
    }

    public static IEnumerable<AutoMixFinding> VocalPreDelay(IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles, Project project, double tempo)
    {
        var done = new HashSet<ulong>();
        // A 64th note in whole milliseconds, kept within 20–40 ms. At 120 BPM, 500 / 16 = 31.25
        // rounds to 31 ms; at 90 BPM, 41.7 is clamped to 40 ms.
        var preDelay = Math.Round(Math.Clamp(60000 / Math.Clamp(tempo, 20, 999) / 16, 20, 40));
        foreach (var vocal in stems.Where(s => roles.GetValueOrDefault(s.TrackId) == AutoMixRole.Vocal && !s.Features.IsSilent))
        foreach (var (retId, send) in project.FindTrack(vocal.TrackId)?.Sends ?? ImmutableDictionary<ulong, double>.Empty)
        {
            // Sends below −30 dB are ignored, and a return already reported is skipped.
            if (send < -30 || done.Contains(retId)) continue;
            if (project.FindTrack(retId) is not { IsReturn: true } ret) continue;
            // A missing pre-delay counts as 15 ms, so it is not reported.
            if (ret.Devices.FirstOrDefault(d => d.Type == "reverb" && !d.Bypass && (d.Param("pre_delay") ?? 15) < ShortPreDelayMs)
                is not { } rv) continue;
            // A return is marked only once it qualifies, so a later vocal with a louder send can
            // still report a return that an earlier, quieter send left out.
            done.Add(retId);
            yield return new AutoMixFinding($"predelay:{retId}", AutoMixFindingKind.Space, 0.25,
                T($"{vocal.Name} goes into {ret.Name} with {rv.Param("pre_delay") ?? 15:0} ms of pre-delay"),
                "Without a gap between the voice and its room, the reverb starts on top of the words and blurs them; a short pre-delay keeps the words clear with the space after them.",
                [vocal.TrackId, retId],
                [new AutoMixFix("predelay", T($"Pre-delay {preDelay:0} ms (a 64th note at {tempo:0} BPM)"),
                    "Only the reverb's pre-delay changes; its length and level stay.",
                    [new AutoMixSetDeviceParam(retId, rv.Id, "pre_delay", preDelay)])]);
        }
    }
}
