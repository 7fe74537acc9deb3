/*
 * Builds one AutoMixAnalysis snapshot from the stored listenings and the project as it stands. It
 * picks a listening whose fingerprint matches the project, or one that differs only in fader
 * moves. It settles each stem's role, builds the template's plan, keeps locked tracks at their
 * current settings, and finds placement conflicts before and after the plan. It gathers finding
 * cards only when that listening is current: a sorted first batch, a dismissed/snoozed filter,
 * change tracking, then an unsorted second batch. It removes locked findings, records the score,
 * and packages everything. A stale listening yields no findings, no changes and an empty summary.
 */
using AlsaFen.Engine;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// AutoMix's decisions, looked at together: the plan, the conflicts, the role levels and every
    /// finding card, read off the newest listening for the project.
    /// </summary>
    private AutoMixAnalysis BuildAutoMixAnalysis()
    {
        // The template is read once here and the same value feeds both the planner and the
        // findings pass.
        AutoMixTemplate template = CurrentAutoMixTemplate;
        // The project's current fingerprint is compared against each stored listening's
        // fingerprint to decide whether a listening still describes this project.
        object[] now = AutoMixFingerprint(Project);
        // The listening to reuse - the newest one for exactly this project as it now stands, else
        // one for the project altered in only its fader moves.
        AutoMixListening? fresh = _autoMixListenings.FindLast(m => AutoMixFingerprintEquals(m.Fingerprint, now))
                                  ?? AutoMixFaderMoved(now);
        // A current listening whose mix measurement is estimated is handed to
        // MeasureAutoMixMixLater when its stems are estimated too or the master shapes the sound.
        // The rest of this build still uses the listening as it is now.
        if (fresh is not null && fresh.MixEstimated && (fresh.StemsEstimated || AutoMixMasterShapes(Project)))
            MeasureAutoMixMixLater(fresh);
        // With nothing current, the newest listening there is stands in.
        AutoMixListening listening = fresh ?? _autoMixListenings[^1];

        // An explicit role always wins; otherwise the listening's guess is used.
        Dictionary<ulong, AutoMixRole> roles = [];
        // Holds the ids of tracks whose role came from the track's own MixRole rather than a
        // guess, so the analysis can tell explicit roles from inferred ones.
        HashSet<ulong> stated = [];
        // A stem whose track is no longer found, or whose MixRole does not parse, takes the
        // guessed role. Guesses is indexed directly, so each stem is expected to have an entry
        // there.
        foreach (AutoMixStem s in listening.Stems)
            if (AutoMixRoles.TryParse(Project.FindTrack(s.TrackId)?.MixRole, out AutoMixRole stated_))
            {
                // An explicit role is written into roles and its id into stated. Both sets are
                // keyed by track id, so a duplicate stem id just overwrites.
                roles[s.TrackId] = stated_;
                stated.Add(s.TrackId);
            }
            else roles[s.TrackId] = listening.Guesses[s.TrackId].Role;

        // The moves the template would make across the whole project.
        AutoMixPlan plan = AutoMixPlanner.Build(listening.Stems, roles, template, AutoMixPlaceOf,
                                                AutoMixChosenPlanes(listening.Stems));
        // Tracks locked from mix moves keep their current settings.
        HashSet<ulong> locked = Project.Tracks.Where(t => t.MixLocked).Select(t => t.Id).ToHashSet();
        // The plan is only rebuilt when something is locked. Select keeps the move order, and each
        // locked track's move is swapped for StockMove(m), so its track id stays in the same slot.
        if (locked.Count > 0)
            plan = plan with
            {
                Moves = new List<AutoMixMove>(
                    plan.Moves.Select(m => locked.Contains(m.TrackId) ? StockMove(m) : m)),
            };
        // Runs after the whole-track lock pass, so it sees the plan with stocked moves already in
        // place.
        plan = WithLockedParts(plan);
        // Placement conflicts as the tracks stand now; the conflicts that follow are where the
        // plan would put them, at its target levels.
        IReadOnlyList<AutoMixConflict> conflicts = AutoMixConflicts.Find(listening.Stems, AutoMixPlaceOf,
                                                                         lid => plan.Move(lid)?.LevelNow ?? 0);
        // The same conflict search, but each stem sits where the plan would move it. A stem with
        // no move keeps its current place, and the level used is the plan's target, or 0 without a
        // move.
        IReadOnlyList<AutoMixConflict> hopConflicts = AutoMixConflicts.Find(listening.Stems,
                                                                            lid => plan.Move(lid)?.Place ?? AutoMixPlaceOf(lid),
                                                                            lid => plan.Move(lid)?.LevelTarget ?? 0);
        // Role levels compare each move's current level with its target level, over the
        // already-locked plan.
        IReadOnlyList<AutoMixRoleLevel> levels =
            AutoMixPlanner.RoleLevels(plan.Moves, m => m.LevelNow, m => m.LevelTarget);
        // Only a current listening produces findings. With a stale one this list starts empty and
        // every later card pass is skipped, so the analysis shows only plan and conflicts.
        List<AutoMixFinding> findings = fresh is null ? [] :
            AutoMixFindings.Find(listening, roles, template, plan, conflicts,
                                 lid => Project.FindTrack(lid), AutoMixPlaceOf);

        // The deeper reads, sections first.
        if (fresh is not null)
            findings = findings
                .Concat(listening.Range == null
                    ? AutoMixSections.Find(listening, roles, AutoMixSectionsOf(Project),
                        beat => Project.TempoMap.SecondsAt(beat, Project.Tempo))
                    : [])
            .Concat(AutoMixReturns.Find(Project, listening.Stems.Select(s => s.TrackId).ToList(),
                                        (r, d) => Project.FindTrack(r)?.FindDevice(d)?.Param("mix")))
            .Concat(listening.Range == null && listening.MixFeatures != null && listening.Reference != null
                ? AutoMixReferenceParts.Find(listening.MixFeatures, listening.FrameSeconds,
                                             listening.Reference, AutoMixSectionsOf(Project),
                                             beat => Project.TempoMap.SecondsAt(beat, Project.Tempo),
                                             listening.Stems)
                : [])
            .Concat(AutoMixStemFindings(listening))
            // The reference's whole: level and loudness range against the mix.
            .Concat(listening.Reference is { } whole
                ? AutoMixImage.Find(listening.MixCorrelation, listening.Mix.LoudnessRange,
                    whole, AutoMixWidthDevice?.Param("out_side"),
                    listening.Stems, roles, AutoMixPlaceOf, listening.Mix.Lufs, AutoMixGlueNow, AutoMixGlueGroups(listening),
                    AutoMixImage.RangeOf(listening.Stems.Select(s => s.Features).ToList(), listening.FrameSeconds),
                    listening.MixBandCorrelations, AutoMixWidthBandsNow)
                : [])
            // The reference's smooth tonal shape against the mix's.
            .Concat(listening.MixSpectrumDb is { } ourShape && listening.Reference is { } ours
                ? (AutoMixTone.Find(listening.MasteredSpectrumDb ?? ourShape, ours.SpectrumDb, ours.Name,
                        AutoMixToneDevice?.Params,
                        mastered: listening.MasteredSpectrumDb != null,
                        spread: ours.ToneSpread) is { } deviation
                    ? [deviation] : [])
                : [])
            // Without a reference, the template's genre curve against the mix.
            .Concat(listening.MixSpectrumDb is { } ourShape2 && listening.Reference == null
                ? (AutoMixTone.Find(ourShape2, GenreCurve(AutoMixGenreOf(AutoMixTemplateId)),
                        $"the {AutoMixTemplateOf(AutoMixTemplateId)?.Name ?? AutoMixTemplateId} curve",
                        AutoMixToneDevice?.Params,
                        mastered: false, spread: GenreCurveSpread) is { } article
                    ? [article] : [])
                : [])
            .Concat(AutoMixRide.Find(listening.Stems, roles, listening.FrameSeconds,
                                     AutoMixSecondsToBeat(listening)) is { } ride
                ? [ride] : [])
            .Concat(AutoMixMono.Find(listening.MixBandCorrelations, listening.Reference, listening.Stems,
                                     lid => plan.Move(lid)?.LevelTarget) is { } mono
                ? [mono] : [])
            .Concat(AutoMixPunch.Find(listening.Stems, roles,
                                      lid => plan.Move(lid) is not null))
            .Concat(AutoMixPumping.Find(listening.MixFeatures, listening.FrameSeconds,
                                        listening.Reference, AutoMixCompressionNow()) is { } pump
                ? [pump] : [])
            .Concat(AutoMixReturnTone.Find(listening.ReturnSpectra, lid =>
                Project.FindTrack(lid) is { IsReturn: true } t
                    ? (t.Name, !AutoMixReturnNamedByUs(t.Name))
                    : null))
            .Concat(AutoMixInputs.Find(listening.InputPeaks, listening.Stems,
                                       lid => AutoMixOwnDevice(lid, "Auto Mix Input Trim") is not null))
            .Concat(AutoMixSibilance.Find(listening.Stems, roles, AutoMixDeEssOf))
            .Concat(AutoMixPhase.Find(listening.Stems, roles, lid => AutoMixOwnDevice(lid, AutoMixPhase.DeviceName) is not null) is { } phase
                ? [phase] : [])
            .Concat(AutoMixSibilance.FindHarsh(listening.Stems, roles,
                                               AutoMixTameOf, listening.MixFeatures, listening.Reference))
            // The acoustics: delay, bus glue, resonance and phone-like vocals.
            .Concat(AutoMixSpaceCards.Delay(listening.Stems, roles, AutoMixDry))
            .Concat(AutoMixSpaceCards.Bus(listening.Stems, roles, lid => Project.FindTrack(lid) is { } t && Project.ParentGroup(t) is null))
            .Concat(AutoMixSpaceCards.Resonance(listening.Stems, roles, lid => AutoMixOwnDevice(lid, AutoMixSpaceCards.ResonanceDeviceName) is not null))
            .Concat(AutoMixSpaceCards.Phone(listening.Stems, roles, lid => AutoMixOwnDevice(lid, AutoMixSpaceCards.PhoneDeviceName) is not null) is { } phone
                ? [phone] : [])
            // The cleaner cards.
            .Concat(AutoMixCleanCards.Throws(listening.Stems, roles, listening.FrameSeconds,
                                             AutoMixSecondsToBeat(listening), AutoMixThrowing) is { } thrown
                ? [thrown] : [])
            .Concat(AutoMixCleanCards.Lean(listening.Stems, AutoMixPlaceOf) is { } lean ? [lean] : [])
            .Concat(AutoMixCleanCards.Polarity(listening.Stems, roles, lid => AutoMixOwnDevice(lid, AutoMixCleanCards.PolarityName) is not null))
            .Concat(listening.Stems.Select(AutoMixCleanCards.Spiky).OfType<AutoMixFinding>())
            .Concat(AutoMixCleanCards.Spiky(listening.Stems, roles, lid => plan.Move(lid) is not null))
            // The polish cards.
            .Concat(AutoMixPolishCards.ThinVocal(listening.Stems, roles, listening.MixCorrelation,
                                                 lid => AutoMixOwnDevice(lid, AutoMixPolishCards.DoublerName) is not null) is { } thin ? [thin] : [])
            .Concat(AutoMixPolishCards.RideJumps(Project, listening.Stems.Select(s => s.TrackId).ToList()))
            // The master cards.
            .Concat(AutoMixMasterCards.SharpVocal(listening.Stems, roles, lid => AutoMixOwnDevice(lid, AutoMixMasterCards.PresenceTameName) is not null) is { } sharp
                ? [sharp] : [])
            .Concat(AutoMixMasterCards.DuckTempo(Project, Project.Tempo) is { } duck ? [duck] : [])
            .Concat(AutoMixMasterCards.MasterOrder(Project.Master) is { } masterOrder ? [masterOrder] : [])
            .Concat(AutoMixMasterCards.KickClick(listening.Stems, roles, lid => AutoMixOwnDevice(lid, AutoMixMasterCards.KickClickName) is not null) is { } kick
                ? [kick] : [])
            .Concat(AutoMixToneCards.ReverbDuck(listening.Stems, roles, Project))
            .Concat(AutoMixToneCards.Mud(listening, roles, lid => AutoMixOwnDevice(lid, AutoMixToneCards.MudCutName) is not null) is { } mud
                ? [mud] : [])
            .Concat(AutoMixToneCards.EvenBass(listening.Stems, roles,
                                              lid => AutoMixOwnDevice(lid, AutoMixToneCards.BassEvenName) is not null) is { } bass ? [bass] : [])
            .Concat(AutoMixToneCards.KickTune(listening.Stems, roles, Project) is { } kickTune
                ? [kickTune] : [])
            // The return cards.
            .Concat(AutoMixReturnCards.ReverbTime(Project, roles, Project.Tempo, Project.TimeSignature.BeatsPerBar))
            .Concat(AutoMixReturnCards.ReturnEsses(listening.Stems, roles, Project))
            .Concat(AutoMixReturnCards.HotGroups(listening.GroupPeaks, Project,
                lid => plan.Move(lid) is { } m && m.LevelTarget - m.LevelNow <= -1))
            .Concat(AutoMixReturnCards.Pump(listening.Stems, roles, AutoMixTemplateId, Project.Tempo,
                (part, kick) => AutoMixKeyedFrom(part, kick)))
            .OrderByDescending(f => f.Severity)
            .ThenBy(f => f.Kind)
            .ThenBy(f => f.Id, StringComparer.Ordinal)
            .ToList();

        // Counted before the filter, over the sorted first batch only. For example, with 5
        // findings, 2 of them with dismissed ids and 1 snoozed, dismissed is 2 and 2 findings
        // remain.
        int dismissed = findings.Count(f => _autoMixDismissed.Contains(f.Id));
        // Dismissed ids and snoozed findings both leave the list. Only dismissals are reflected in
        // the count above.
        findings = findings.Where(f => !_autoMixDismissed.Contains(f.Id) && !IsSnoozed(f)).ToList();

        // Change tracking works on the first batch as sorted and filtered. Cards appended further
        // down never enter changes or resolved.
        Dictionary<string, AutoMixChange> changes;
        List<string> resolved;
        // Changes are computed against the current listening only; a stale analysis has nothing to
        // compare.
        if (fresh is not null)
        {
            (changes, resolved) = AutoMixChangesSince(fresh, findings);
        }
        else
        {
            // With no current listening there are no changes and nothing resolved.
            changes = new Dictionary<string, AutoMixChange>();
            resolved = [];
        }
        // The second batch is appended after the sort and the dismissed/snoozed filter. These
        // cards keep the order they are added in, not severity order, and a dismissed id among
        // them is not removed here.
        if (fresh is not null)
        {
            // MuteSolo yields at most one card, so a null result adds nothing.
            if (AutoMixPolishCards.MuteSolo(Project) is { } inherited)
                findings = [.. findings, inherited];
            // NarrowReverb and VocalPreDelay each contribute a sequence, possibly empty, spread
            // straight into the list.
            findings = [.. findings, .. AutoMixReturnCards.NarrowReverb(Project, listening.MixCorrelation),
                        .. AutoMixReturnCards.VocalPreDelay(listening.Stems, roles, Project, Project.Tempo)];
            // OverLimited compares the measured mix with the master chain and adds a card only
            // when it returns one.
            if (AutoMixMasterCards.OverLimited(listening.Mix, Project.Master) is { } over)
                findings = [.. findings, over];
            if (AutoMixTidyCards.Tidy(Project) is { } tidy)
                findings = [.. findings, tidy];
            // Range is null for a listening of the whole song. Section-based lift cards are only
            // built then, since sections are mapped to seconds through the tempo map.
            if (listening.Range == null)
                findings = [.. findings, .. AutoMixLiftCards.Lift(
                    listening, roles, AutoMixSectionsOf(Project), beat => Project.TempoMap.SecondsAt(beat, Project.Tempo),
                    lid => AutoMixCleanCards.PreLift(listening.Stems, lid))];
            // Finders that return a single card or null are wrapped in arrays and passed through
            // OfType, which drops the nulls. Finders that return sequences are spread as they are.
            findings = [.. findings,
                .. new[] { AutoMixFinishCards.Ending(Project), AutoMixFinishCards.SilentStart(Project) }
                    .OfType<AutoMixFinding>(),
                .. AutoMixFinishCards.Rumble(listening.Stems, roles, lid => AutoMixOwnDevice(lid, AutoMixFinishCards.RumbleCutName) is not null),
                .. AutoMixFinishCards.Hum(listening.Stems, roles, lid => AutoMixOwnDevice(lid, AutoMixFinishCards.HumNotchName) is not null),
                .. new[] { AutoMixCraftCards.AbruptEnd(Project), AutoMixCraftCards.AbruptStart(Project) }
                    .OfType<AutoMixFinding>(),
                .. AutoMixCraftCards.UnsyncedDelay(Project),
                .. AutoMixCraftCards.HeavyCompression(listening.Stems, roles, Project),
                .. AutoMixStagingCards.GainStaging(listening.Stems, Project),
                .. AutoMixStagingCards.LowVerb(listening.Stems, roles, Project),
                .. AutoMixStagingCards.FightingEq(Project),
                .. AutoMixChainCards.RunawayDelay(Project),
                .. AutoMixChainCards.DoubleCompression(listening.Stems, roles, Project),
                .. AutoMixRoutingCards.UnheardReturns(Project),
                .. new[] { AutoMixRoutingCards.MasterFader(Project.Master) }.OfType<AutoMixFinding>(),
                .. AutoMixRoutingCards.ReturnStaging(Project),
                .. AutoMixBalanceCards.OffCentreLows(listening.Stems, roles, Project,
                    lid => Project.FindTrack(lid) is not { } t ? null
                        : MixSpaceDevice(lid) is null ? t.Pan * JumpDegrees : MixSpacePlacementOf(lid).Azimuth),
                .. AutoMixBalanceCards.NarrowBoost(Project),
                .. AutoMixBalanceCards.QuietSends(Project),
                .. AutoMixBalanceCards.DeadKeys(Project),
                .. AutoMixDeviceCards.GhostSends(Project),
                .. AutoMixDeviceCards.IdleCompressors(Project, listening.InputPeaks),
                .. AutoMixDeviceCards.ClosedGates(Project, listening.InputPeaks),
                .. AutoMixDeviceCards.LonelyGroups(Project),
                .. AutoMixDeviceCards.FlatLanes(Project),
                .. AutoMixDeviceCards.StereoLows(listening.Stems, roles, Project),
            ];
        }
        // Locked tracks are filtered out of both batches at once, then WithoutLockedParts is
        // applied to what remains.
        findings = WithoutLockedParts(WithoutLocked(findings, locked)).ToList();
        // board is a separate copy, so the Learned pass below cannot alter the list the score is
        // taken from.
        var board = findings.ToList();
        if (fresh is not null)
        {
            // The score is taken from every remaining finding's severity. board.Count equals
            // findings.Count at this point, since Learned has not run yet.
            RememberScore(fresh, AutoMixToneCards.Score(findings.Select(f => f.Severity)), board.Count);
            // Per-finding severities are stored against the current listening alongside the score.
            RememberSeverities(fresh, findings);
        }
        // Learned is applied to board only, after the score has been recorded, so Score and the
        // stored history reflect the findings before this pass.
        board = Learned(board).ToList();
        // The flag passed as fresh is null marks the analysis as built from a stale listening.
        // Chains are built from the hop conflicts, not the current-placement ones.
        var analysis = new AutoMixAnalysis(listening, AutoMixTemplateId, roles,
                           stated, plan, conflicts, hopConflicts, levels, fresh is null,
                           board, dismissed,
                           AutoMixChains.Build(listening.Stems, roles, plan, hopConflicts))
        {
            Changes = changes, Resolved = resolved,
            Score = AutoMixToneCards.Score(findings.Select(f => f.Severity)),
            ScoreBefore = fresh is not null && _autoMixShownBefore is { } shown
                ? AutoMixToneCards.Score(shown.Values.Select(v => v.Item1)) as int?
                : null,
            Summary = fresh is null ? "" : AutoMixToneCards.Summary(board),
        };
        // ScoreBefore is set only for a current listening with an earlier shown set, scored from
        // the first item of each stored value. Otherwise it stays null.
        return analysis;
    }
}
