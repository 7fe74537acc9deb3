/*
 * Judges a project against a fixed, ordered list of finishing checks, each tied to a stage and a
 * set of genres, and turns the results into scores, a deadline pace, a status line and an export
 * gate. Evaluate runs every check through Run, which reads the project plus caller-supplied inputs
 * (track roles, arrangement advice, file existence, a loudness reading) and returns Pass, Fail or
 * Unknown with a reason and sometimes a document fix. Evaluate then lays the project's stored
 * marks and genre applicability over that verdict, scores each stage, and averages the stages by
 * weight. DeadlineOf converts the overall score into a pace against the stored target, and
 * StatusText and ExportGate only read the finished report. All shared state is static readonly
 * tables, so calls can come in any order.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Nodes;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;

namespace AlsaFen.Core;

/// <summary>
/// The Finish Line's ruleset: what being finished means, per genre, and how to judge it.
/// Pure data and decisions: no audio, no UI. Every check names what would fix it, and some
/// checks carry the document operation that does the fixing.
/// </summary>
public static class FinishLine
{
    /// <summary>
    /// These ids are the case labels in Run's switch and the keys Evaluate uses to look up stored
    /// marks, so changing a value's text detaches any marks already saved under the old id.
    /// </summary>
    public const string KickBassRoles = "kickbass.roles";
    public const string KickBassSidechain = "kickbass.sidechain";
    public const string KickBassCheck = "kickbass.check";
    public const string GrooveDrums = "groove.drums";
    public const string GrooveLayers = "groove.layers";
    public const string ArrangeSections = "arrange.sections";
    public const string ArrangeSecondDrop = "arrange.secondDrop";
    public const string ArrangeBreakBeforeDrop = "arrange.breakBeforeDrop";
    public const string ArrangeEnergy = "arrange.energy";
    public const string FillsTransitions = "fills.transitions";
    public const string FillsJoints = "fills.joints";
    public const string MixSolo = "mix.solo";
    public const string MixMissingFiles = "mix.missingFiles";
    public const string MasterLoudness = "master.loudness";
    public const string MasterFadeOut = "master.fadeOut";
    public const string MasterTail = "master.tail";

    /// <summary>The fewest layers that count as a groove.</summary>
    public const int MinGrooveLayers = 4;

    /// <summary>How far measured loudness may sit from the target and still count as on it.</summary>
    public const double LoudnessToleranceLu = 1;

    /// <summary>How much the true peak may exceed its ceiling before the check fails.</summary>
    public const double TruePeakToleranceDb = 0.1;

    /// <summary>How far under the last loud material the song must end to count as faded out.</summary>
    public const double MasterFadeDb = 12;

    /// <summary>The longest a snooze may run, so nothing is hidden for good by accident.</summary>
    public const int MaxSnoozeDays = 366;

    /// <summary>
    /// Window identifiers passed as the last argument of the Arrange and Fills rows that take one,
    /// and of the loudness row.
    /// </summary>
    private const string AdviceWindow = "arrangement.adviceWindow";
    private const string MasteringWindow = "view.masteringAssistant";

    // Which genres each check presents on.
    private static readonly IReadOnlySet<string> All =
        Genres("off", "psytrance", "techno", "house", "trance", "bass", "song", "ambient");
    /// <summary>
    /// NotAmbient is All without "ambient". Genres builds ordinal sets, so the names are compared
    /// case-sensitively.
    /// </summary>
    private static readonly IReadOnlySet<string> NotAmbient =
        Genres("off", "psytrance", "techno", "house", "trance", "bass", "song");
    /// <summary>
    /// Club also drops "song" and is used by the two sidechain-related Kick/Bass rows.
    /// </summary>
    private static readonly IReadOnlySet<string> Club =
        Genres("off", "psytrance", "techno", "house", "trance", "bass");

    /// <summary>
    /// The checks, in the order the line reads.
    /// </summary>
    public static readonly IReadOnlyList<FinishCheck> Checks =
    [
        // Kick/Bass: naming the tracks before anything else.
        new(KickBassRoles, FinishStage.KickBass, "A kick and a bass", 2, false, NotAmbient),
        // The duck is what makes the bass and the kick one groove instead of two.
        new(KickBassSidechain, FinishStage.KickBass, "The bass ducks under the kick (sidechain)",
            2, false, Club),
        new(KickBassCheck, FinishStage.KickBass, "Kick & Bass Check converges", 1, false, Club),
        // Groove.
        new(GrooveDrums, FinishStage.Groove, "Drums beyond the kick", 1, false, NotAmbient),
        new(GrooveLayers, FinishStage.Groove, $"At least {MinGrooveLayers} layers", 1, false, All),
        // Arrange. The rules of form come from Arrangement Advice; each row opens it.
        new(ArrangeSections, FinishStage.Arrange, "Sections, each with material", 2, false, All,
            AdviceWindow),
        new(ArrangeSecondDrop, FinishStage.Arrange, "A second drop", 1, false, NotAmbient,
            AdviceWindow),
        new(ArrangeBreakBeforeDrop, FinishStage.Arrange, "A break before a drop", 1, false,
            Genres("off", "psytrance", "house", "trance", "bass", "song"), AdviceWindow),
        new(ArrangeEnergy, FinishStage.Arrange, "The form holds against the energy target", 1, false,
            All, AdviceWindow),
        // Fills. The riser is what makes a drop arrive instead of switch on.
        new(FillsTransitions, FinishStage.Fills, "Every drop has a lead-in", 2, false, NotAmbient,
            AdviceWindow),
        new(FillsJoints, FinishStage.Fills, "Every joint auditioned, none weak", 1, false, All),
        // Mix: the checks the export itself enforces, so finishing means exporting cleanly.
        new(MixSolo, FinishStage.Mix, "No solo left on", 2, true, All),
        new(MixMissingFiles, FinishStage.Mix, "No missing files", 3, true, All),
        // Master: the loudness row opens the Mastering Assistant.
        new(MasterLoudness, FinishStage.Master, "Master at the target loudness", 2, false, All,
            MasteringWindow),
        new(MasterFadeOut, FinishStage.Master, "The song fades out", 1, false,
            Genres("off", "song", "ambient")),
        new(MasterTail, FinishStage.Master, "The export keeps the effects' tails", 1, false, All)
    ];

    // ---------------------------------------------------------------------
    // Stages
    // ---------------------------------------------------------------------

    /// <summary>
    /// Arrange and Mix weigh more than the rest: they decide whether the thing holds
    /// together.
    /// </summary>
    public static double StageWeight(FinishStage stage) =>
        stage is FinishStage.Arrange or FinishStage.Mix ? 1.5 : 1;

    /// <summary>The stage's display name: "Kick/Bass" for the kick and bass stage, else the enum's name.</summary>
    public static string StageTitle(FinishStage stage) =>
        stage == FinishStage.KickBass ? "Kick/Bass" : stage.ToString();

    /// <summary>The stage's stable identifier.</summary>
    public static string StageId(FinishStage stage) =>
        stage == FinishStage.KickBass ? "kickBass" : stage.ToString().ToLowerInvariant();

    /// <summary>The state's stable identifier.</summary>
    public static string StateId(FinishState state) =>
        state == FinishState.NotApplicable ? "notApplicable" : state.ToString().ToLowerInvariant();

    /// <summary>The check a finding refers to, or null when no such check exists here.</summary>
    public static FinishCheck? CheckOf(string id) => Checks.FirstOrDefault(c => c.Id == id);

    /// <summary>The meter a genre presets, for the Master's loudness check without one mounted.</summary>
    public static LoudnessMeterLayout.Target GenreTarget(ArrangeGenre? genre) =>
        genre is ArrangeGenre.Psytrance or ArrangeGenre.Techno or ArrangeGenre.House
            or ArrangeGenre.Trance or ArrangeGenre.BassMusic
                ? LoudnessMeterLayout.Targets[3]
                : LoudnessMeterLayout.Targets[0];

    /// <summary>Whether a mark is muting the item today.</summary>
    public static bool IsSnoozed(FinishMark? mark, DateOnly today) =>
        mark is { Kind: FinishMarkKind.Snoozed } && (mark.Until is not { } until || today < until);

    // ---------------------------------------------------------------------
    // Evaluation
    // ---------------------------------------------------------------------

    /// <summary>
    /// Every check, in order, on this project and genre, framed against today. Pure: the
    /// caller gathers what cannot live in the document (the advice, file existence, the
    /// loudness reading), this decides.
    /// </summary>
    public static FinishReport Evaluate(Project project, ArrangeGenre? genre, FinishInputs inputs,
                                        DateOnly today)
    {
        // One item per entry in Checks, in the same order, so the report reads in the line's
        // order.
        var items = new List<FinishItem>();
        foreach (FinishCheck check in Checks)
        {
            // Run always produces a verdict, even for checks that are later overridden below, so
            // an overridden item still carries Run's reason, beat, track and fix.
            FinishItem evaluated = Run(check, project, genre, inputs);
            // A mark is looked up by check id. Absent marks give null, and every item gets its
            // mark attached whether or not it changes the state.
            FinishMark? mark = project.FinishLine.Marks.GetValueOrDefault(check.Id);
            FinishItem item = evaluated with { Mark = mark };
            // The order sets the precedence: a user's not-applicable mark wins over genre, and
            // genre wins over a snooze. A snoozed check outside the genre therefore reads
            // NotApplicable with ByGenre set, and only checks that apply to the genre can read
            // Snoozed.
            if (mark is { Kind: FinishMarkKind.NotApplicable })
                item = item with { State = FinishState.NotApplicable };
            else if (!check.AppliesTo(genre))
                item = item with { State = FinishState.NotApplicable, ByGenre = true };
            else if (IsSnoozed(mark, today))
                item = item with { State = FinishState.Snoozed };
            items.Add(item);
        }

        // Stage is a local function that reads items, so this call must stay after the loop.
        // ToList forces every stage score now, in the enum's declaration order.
        var stages = Enum.GetValues<FinishStage>().Select(Stage).ToList();
        // Stages whose score is null (nothing passed or failed) are left out of the overall score
        // entirely, so an all-unknown stage neither raises nor lowers it.
        List<FinishStageScore> scored = stages.Where(s => s.Score is not null).ToList();
        // Weighted mean of stage scores. Example: Arrange 0.5 at weight 1.5, Mix 1.0 at 1.5 and
        // Kick/Bass 1.0 at 1 give (0.75 + 1.5 + 1) / 4 = 0.8125. With no scored stage, overall is
        // null.
        double? overall = scored.Count == 0
            ? null
            : scored.Sum(s => s.Weight * s.Score!.Value) / scored.Sum(s => s.Weight);
        // The earliest stage, in enum order, that is scored and short of full. The 1e-9 margin
        // keeps floating-point noise from marking a complete stage as unfinished. The result is
        // null when every scored stage is complete or none is scored.
        FinishStage? first = stages.FirstOrDefault(s => s.Score is not null && s.Score.Value < 1 - 1e-9)?.Stage;

        // The deadline pace is computed from the overall fraction just found, not from any single
        // stage.
        FinishDeadline deadline = DeadlineOf(project.FinishLine, overall, today);

        FinishStageScore Stage(FinishStage stage)
        {
            // Stage and State decide the score. Marks have already been folded into State above,
            // so snoozed and not-applicable items drop out here.
            List<FinishItem> mine = items.Where(i => i.Stage == stage).ToList();
            // Earned counts the check weights that pass, and counted adds the ones that fail.
            // Unknown, Snoozed and NotApplicable weigh nothing either way. Example: a pass of
            // weight 2, a fail of 1 and an unknown of 1 score 2 / 3.
            double earned = mine.Where(i => i.State == FinishState.Pass).Sum(i => i.Check.Weight);
            double counted = mine
                .Where(i => i.State is FinishState.Pass or FinishState.Fail)
                .Sum(i => i.Check.Weight);

            // The score is null when no pass or fail weight exists, for instance when every item
            // in the stage is snoozed. The counts give the breakdown of all five states.
            return new FinishStageScore(
                stage,
                FinishLine.StageTitle(stage),
                StageWeight(stage),
                counted <= 0 ? null : earned / counted,
                mine.Count(i => i.State == FinishState.Pass),
                mine.Count(i => i.State == FinishState.Fail),
                mine.Count(i => i.State == FinishState.Unknown),
                mine.Count(i => i.State == FinishState.Snoozed),
                mine.Count(i => i.State == FinishState.NotApplicable));
        }

        // The report carries the stage list in enum order alongside the per-check items.
        return new FinishReport(genre, today, items, stages, overall, first, deadline);
    }

    // ---------------- one check ----------------

    private static FinishItem Run(FinishCheck check, Project p, ArrangeGenre? genre, FinishInputs inputs)
    {
        // Bar converts a beat position to a bar number for the messages. The bar value is one
        // bar's length in beats, used by the Master fade-out case and by MasterFades.
        TimeSignature signature = p.TimeSignature;
        double bar = signature.BeatsPerBar;
        int Bar(double beat) => MusicalPosition.FromBeats(beat, signature).Bar;

        // A track counts as audible when it is audio or MIDI, not disabled and has at least one
        // enabled clip. Mute is not consulted here, unlike in sounding below.
        List<TrackModel> audible = p.Tracks.Where(Plays).ToList();
        // Roles come from the caller's RoleOf and are looked for only among audible tracks, so a
        // kick track without enabled clips leaves kicks empty.
        List<TrackModel> kicks = audible.Where(t => inputs.RoleOf(t) == TrackRole.Kick).ToList();
        List<TrackModel> basses = audible.Where(t => inputs.RoleOf(t) == TrackRole.Bass).ToList();

        // The arrangement's sections from EnergyTargets.Sections.
        List<ArrangementMarker> sections = EnergyTargets.Sections(p);
        // The kinds list runs parallel to sections by index, and the drop and break cases below
        // index both with the same i.
        List<SectionKind> kinds = sections.Select(s => AutoArranger.KindOf(s.Name)).ToList();

        // The latest end of any enabled clip on an unmuted, enabled, non-return track, in the same
        // beat units as bar. It is 0 when there is no such clip, which the two Master end-of-song
        // cases treat as Unknown.
        double sounding = p.Tracks
                          .Where(t => !t.Mute && !t.IsReturn && !t.Disabled)
                          .SelectMany(t => t.Clips).Where(c => c.Enabled)
                          .Select(c => c.End)
                          .DefaultIfEmpty(0)
                          .Max();

        // Every case returns its own item. Each id in Checks has a case here, so the default
        // branch is reached only by an id outside that list.
        switch (check.Id)
        {
            case KickBassRoles:
                // The failure names exactly which role is missing, or both when neither exists.
                return kicks.Count > 0 && basses.Count > 0
                    ? Pass(check, $"Kick: {Names(kicks.Select(t => t.Name), 3)}; bass: "
                                   + $"{Names(basses.Select(t => t.Name), 3)}.")
                    : Fail(check, (kicks.Count == 0 && basses.Count == 0
                                      ? "No kick and no bass track"
                                      : kicks.Count == 0
                                          ? "No kick track"
                                          : "No bass track")
                                   + " with clips: name the track Kick or Bass, or set its Auto Mix role.");

            case KickBassSidechain:
            {
                // Returning Unknown rather than Fail keeps a missing kick or bass from being
                // counted twice against the stage: Unknown adds no weight to the stage's
                // denominator.
                if (kicks.Count == 0 || basses.Count == 0)
                    return Unknown(check, "Needs a kick and a bass track first.");
                HashSet<ulong> kickIds = kicks.Select(k => k.Id).ToHashSet();
                // A bass ducks when any of its non-bypassed devices of a Ducking type is
                // sidechained from any kick track, not only from the first one.
                bool DucksUnder(TrackModel bass) => bass.Devices.Any(d =>
                    !d.Bypass && Ducking.Contains(d.Type)
                              && d.Sidechain is { } sc && kickIds.Contains(sc.SourceTrackId));

                // The basses with no such device.
                List<TrackModel> exposed = basses.Where(b => !DucksUnder(b)).ToList();
                // With one bass the verb takes "s". Example: "Sub ducks under Kick".
                if (exposed.Count == 0)
                    return Pass(check, $"{Names(basses.Select(b => b.Name), 3)} duck{(basses.Count == 1 ? "s" : "")} under {kicks[0].Name}.");

                // The item points at the first exposed bass by default. The loop below may repoint
                // it at the bass the fix applies to.
                FinishItem item = Fail(check,
                             $"{Names(exposed.Select(b => b.Name), 3)} {(exposed.Count == 1 ? "has" : "have")} "
                             + $"no sidechain from {kicks[0].Name}: a compressor on the bass listening to the kick.")
                         with { TrackId = exposed[0].Id };

                // A compressor, glue, multiband or spacer already on the bass is one move
                // away: point its Sidechain at the kick.
                foreach (TrackModel bass in exposed)
                {
                    // Only a ducking device with no sidechain at all is offered for the fix. A
                    // device already listening to another track is left alone, and the fix always
                    // targets kicks[0]. The first exposed bass that has such a device wins.
                    DeviceModel? device = bass.Devices.FirstOrDefault(d =>
                        !d.Bypass && Ducking.Contains(d.Type) && d.Sidechain is null);
                    if (device is null) continue;

                    return item with
                    {
                        TrackId = bass.Id,
                        Fix = Fix("device.setSidechain",
                            new JsonObject
                            {
                                ["trackId"] = bass.Id, ["deviceId"] = device.Id,
                                ["sourceTrackId"] = kicks[0].Id
                            },
                            $"{device.Name} on {bass.Name} listens to {kicks[0].Name}")
                    };
                }

                // No exposed bass has a free ducking device, so the failure carries no fix.
                return item; // no compressor here yet; the notes say how to add one
            }

            case KickBassCheck:
            {
                // The host is the first track carrying a "kbcheck" device.
                TrackModel? host = p.Tracks.FirstOrDefault(t =>
                    t.Devices.Any(d => d.Type == "kbcheck"));
                // This check never passes. Its result is always Unknown, and the message tells the
                // user to clear it with a not-applicable mark. The item points at the host, or
                // else at the first bass, or at no track.
                return Unknown(check,
                    host is not null
                        ? $"Kick & Bass Check on {host.Name} reads live and keeps no result in the project: "
                          + "listen with it, and mark this item not applicable once it converges."
                        : "Insert Kick & Bass Check "
                          + "on the bass and listen: its reading is live and not kept in the project.") with
                    { TrackId = host?.Id ?? basses.FirstOrDefault()?.Id };
            }

            case GrooveDrums:
            {
                // Kick is not in DrumRoles, so only other drum layers satisfy this.
                List<TrackModel> layers = audible.Where(t => DrumRoles.Contains(inputs.RoleOf(t))).ToList();
                return layers.Count > 0
                    ? Pass(check, $"{Names(layers.Select(t => t.Name), 3)}.")
                    : Fail(check, "Only the kick drives the groove: add hats, a clap or percussion.");
            }

            case GrooveLayers:
                // Every audible track counts, kick and bass included. Example: three audible
                // tracks fail with "3 layers play", and one gives "1 layer plays".
                return audible.Count >= MinGrooveLayers
                    ? Pass(check, $"{audible.Count} layers play.")
                    : Fail(check, $"{audible.Count} layer{(audible.Count == 1 ? "" : "s")} "
                                   + $"play{(audible.Count == 1 ? "s" : "")}: a groove usually needs drums, a bass and two more.");

            case ArrangeSections:
            {
                // With no sections, the message points the user at creating some.
                if (sections.Count == 0)
                    return Fail(check, "No sections: drag sections in the marker lane or insert a "
                                       + "song structure (Create → Song Structure).");
                // One or two sections fail, and the item points at the start of the last one.
                if (sections.Count < 3)
                    return Fail(check, $"Only {sections.Count} section{(sections.Count == 1 ? "" : "s")}: "
                                       + "a finished song has a start, a main part and an end.") with
                    { Beat = sections[^1].Start };

                // Emptiness is read from the caller's advice sections (Layers == 0), not from the
                // markers, so this depends on the advice matching the current sections.
                List<SectionEnergy> empty = inputs.Advice.Sections.Where(e => e.Layers == 0).ToList();
                // Up to three empty sections are named with their bar numbers, and the item points
                // at the first of them.
                return empty.Count == 0
                    ? Pass(check, $"{sections.Count} sections, each with material.")
                    : Fail(check, $"{Names(empty.Select(e => $"{e.Name} (bar {Bar(e.Start)})"), 3)} "
                                   + $"{(empty.Count == 1 ? "is" : "are")} empty.") with { Beat = empty[0].Start };
            }

            case ArrangeSecondDrop:
            {
                // With no sections, the result is Unknown rather than a second Fail on top of
                // ArrangeSections.
                if (sections.Count == 0)
                    return Unknown(check, "Needs sections first.");
                // Drops are found by section kind, which KindOf derives from the section's name.
                List<ArrangementMarker> drops =
                    sections.Where((s, i) => kinds[i] == SectionKind.Drop).ToList();
                // Two or more drops pass, naming the first two. A single drop fails with the beat
                // at its end, where a second drop could follow.
                return drops.Count >= 2
                    ? Pass(check, $"{drops[0].Name} and {drops[1].Name} (bar {Bar(drops[1].Start)}).")
                    : drops.Count == 1
                        ? Fail(check, $"One drop ({drops[0].Name}, bar {Bar(drops[0].Start)}): "
                                      + "a second one gives the song its peak.") with { Beat = drops[0].End }
                        : Fail(check, "No drop: name the peak section Drop (or Chorus).");
            }

            case ArrangeBreakBeforeDrop:
            {
                // Indices of the drop sections, kept as indices so the walk below can step back
                // through the kinds list.
                List<int> drops = Enumerable.Range(0, sections.Count)
                    .Where(i => kinds[i] == SectionKind.Drop).ToList();
                // Without a drop, this check cannot be judged.
                if (drops.Count == 0)
                    return Unknown(check, "Needs a drop section first.");
                // The first drop found with a break before it passes the whole check. Example:
                // Intro, Break, Build, Build, Drop walks back over both Builds and lands on Break.
                // A drop at index 0 leaves j at -1 and cannot pass.
                foreach (int i in drops)
                {
                    // Skip the Build that usually stands between a break and a drop.
                    int j = i - 1;
                    while (j >= 0 && kinds[j] == SectionKind.Build) j--;
                    if (j >= 0 && kinds[j] == SectionKind.Break)
                        return Pass(check, $"{sections[j].Name} (bar {Bar(sections[j].Start)}) "
                                           + $"leads into {sections[i].Name}.");
                }

                // When no drop has a break before it, the failure points at the last drop.
                ArrangementMarker missing = sections[drops[^1]];
                return Fail(check, $"No break before a drop: a break before {missing.Name} "
                                   + $"(bar {Bar(missing.Start)}) gives it contrast.") with { Beat = missing.Start };
            }

            // Passes or fails on the advice findings, excluding missing-transition ones.
            case ArrangeEnergy:
            {
                if (sections.Count == 0)
                    return Unknown(check, "Needs sections first.");
                // Missing-transition advice is excluded here because FillsTransitions judges it,
                // so one missing riser does not fail two checks.
                List<ArrangementAdvice> findings =
                    inputs.Advice.Advice.Where(a => a.Kind != "transition.missing").ToList();
                // The pass message depends on whether a genre or at least one section energy
                // target exists to compare against.
                if (findings.Count == 0)
                    return Pass(check, genre is not null || !sections.All(s => s.EnergyTarget is null)
                        ? "The sections meet their energy targets."
                        : "The rules of form hold (no energy profile: choose one in Arrangement Advice "
                          + "to compare with a genre).");
                // With several findings, only the first finding's text is shown, and the item
                // points at that finding's beat.
                return Fail(check, findings.Count == 1
                           ? findings[0].Text
                           : $"{findings.Count} pieces of advice; first: {findings[0].Text}") with
                { Beat = findings[0].Beat };
            }

            case FillsTransitions:
            {
                // Every drop deserves a riser into it.
                List<TransitionJoint> joints = TransitionAuditionPlan.Joints(p.Markers)
                    .Where(j => j.ToKind == SectionKind.Drop).ToList();
                // Joints come from the markers through TransitionAuditionPlan, and only those
                // leading into a drop are kept. With none, the message says whether sections are
                // missing altogether.
                if (joints.Count == 0)
                    return Unknown(check,
                        sections.Count == 0 ? "Needs sections first." : "No joint leads into a drop.");
                // The verdict comes from the advice's missing-transition findings. The joint count
                // is used only for the pass text, so a drop joint the advice does not flag counts
                // as covered.
                List<ArrangementAdvice> needs =
                    inputs.Advice.Advice.Where(a => a.Kind == "transition.missing").ToList();
                return needs.Count == 0
                    ? Pass(check, $"{joints.Count} drop joint{(joints.Count == 1 ? " has" : "s have")} "
                                   + $"a lead-in or {(joints.Count == 1 ? "is" : "are")} marked OK.")
                    : Fail(check, needs.Count == 1
                               ? needs[0].Text
                               : $"Nothing leads into "
                                 + $"{Names(needs.Select(m => $"{m.Section} (bar {m.Bar})"), 3)} "
                                 + "— put a riser before each.") with { Beat = needs[0].Beat };
            }

            case FillsJoints:
            {
                // Unlike FillsTransitions, this check judges every joint, not just drop joints.
                IReadOnlyList<TransitionJoint> joints = TransitionAuditionPlan.Joints(p.Markers);
                if (joints.Count == 0)
                    return Unknown(check, "No section joints yet.");
                // Weak joints take precedence: any joint marked weak fails the check before
                // untried joints are considered.
                List<TransitionJoint> weak = joints.Where(j => j.Review == TransitionReview.Weak).ToList();
                if (weak.Count > 0)
                    return Fail(check, $"{Names(weak.Select(j => $"{j.From} → {j.To} (bar {Bar(j.Beat)})"), 3)} "
                                       + "marked weak.") with { Beat = weak[0].Beat };
                // A review of None counts as not auditioned. The check passes only when no joint
                // is Weak or None.
                List<TransitionJoint> untried =
                    joints.Where(j => j.Review == TransitionReview.None).ToList();
                return untried.Count > 0
                    ? Fail(check, $"{untried.Count} of {joints.Count} joints not auditioned yet: "
                                  + "Audition Transitions, then mark each OK or weak.") with { Beat = untried[0].Beat }
                    : Pass(check, $"All {joints.Count} joints auditioned and OK.");
            }

            case MixSolo:
            {
                // Any soloed track fails, whatever its type.
                List<TrackModel> soloed = p.Tracks.Where(t => t.Solo).ToList();
                // The fix unsolos only the first soloed track, non-exclusively. With several
                // soloed tracks the check keeps failing until each is cleared.
                return soloed.Count == 0
                    ? Pass(check, "No track soloed.")
                    : Fail(check, $"Solo left on {Names(soloed.Select(t => t.Name), 3)}: the export plays only "
                                   + $"{(soloed.Count == 1 ? "it" : "them")}.") with
                    {
                        TrackId = soloed[0].Id,
                        Fix = Fix("track.setSolo",
                            new JsonObject { ["trackId"] = soloed[0].Id, ["solo"] = false, ["exclusive"] = false },
                            $"Unsolo {soloed[0].Name}")
                    };
            }

            case MixMissingFiles:
            {
                // Paths come from ProjectMedia, and existence is decided by the caller's
                // FileExists. A project with no paths passes.
                List<string> paths = ProjectMedia.Paths(p).ToList();
                // Every path FileExists rejects counts as missing.
                List<string> missing = paths.Where(path => !inputs.FileExists(path)).ToList();
                if (missing.Count == 0)
                    return Pass(check, paths.Count == 0 ? "No sample files." : $"All {paths.Count} files found.");

                // Finds the track that references the first missing path by asking ProjectMedia
                // about a copy of the project holding only that track, with the Master replaced by
                // new MasterModel(0, 0) so the original Master's content is not part of the
                // search. When no track matches, TrackId stays null.
                TrackModel? fed = p.Tracks.FirstOrDefault(t => ProjectMedia.Paths(p with
                {
                    Tracks = ImmutableList.Create(t),
                    Master = new MasterModel(0, 0)
                }).Contains(missing[0]));
                // Only file names are shown. OfType<string> drops any null that Path.GetFileName
                // returns.
                return Fail(check, $"{missing.Count} missing file{(missing.Count == 1 ? "" : "s")}: "
                                   + $"{Names(missing.Select(Path.GetFileName).OfType<string>(), 3)}.") with
                { TrackId = fed?.Id };
            }

            case MasterLoudness:
            {
                // The Master's own opinion when it carries a mounted Loudness Meter, else the
                // genre's target.
                DeviceModel? meter = p.Master.Devices.FirstOrDefault(d =>
                    LoudnessMeterLayout.Is(d.Type) && !d.Bypass);
                // A mounted, non-bypassed Loudness Meter on the Master supplies its target through
                // its "target" parameter, defaulting to index 0 when that parameter is absent.
                // Without a meter the target comes from the genre via GenreTarget.
                LoudnessMeterLayout.Target target =
                    meter is null ? GenreTarget(genre) : LoudnessMeterLayout.TargetAt(meter.Param("target") ?? 0);
                // The source name is shown so the user can tell whether the meter, the genre
                // profile or neither set the target.
                string from = meter is not null
                    ? "the Master's Loudness Meter"
                    : genre is { } g ? $"the {AutoArranger.GenreName(g)} profile" : "no profile";
                // Formatting uses the invariant culture, so the decimal separator is a point
                // whatever the machine's locale.
                string heard = string.Create(CultureInfo.InvariantCulture,
                    $"{target.Name}, {target.Lufs:0.#} LUFS, true peak {target.TruePeak:0.#} dB ({from})");

                // A missing or non-finite (NaN or infinite) reading gives Unknown rather than
                // Fail. Like every result of the Master rows here, this one sets TrackId to 0.
                if (inputs.Loudness is not { Lufs: var measured } || double.IsFinite(measured) == false)
                    return Unknown(check,
                        "Not measured on the song as it is: analyze the whole song offline or run the "
                        + $"Mastering Assistant. Target: {heard}.") with { TrackId = 0 };

                // The offset is signed: negative means quieter than the target. Example: a target
                // of -14 and a reading of -12.6 give off = 1.4, outside the 1 LU tolerance, so the
                // check fails with "1.4 LU over the target".
                double off = inputs.Loudness.Value.Lufs - target.Lufs;
                string reading = string.Create(CultureInfo.InvariantCulture,
                    $"{inputs.Loudness.Value.Lufs:0.0} LUFS, true peak {inputs.Loudness.Value.TruePeakDb:0.0} dB");
                // The true peak may exceed the ceiling by up to 0.1 dB. Example: with a -1 dB
                // ceiling, -0.95 passes and -0.8 fails.
                bool peakOk = inputs.Loudness.Value.TruePeakDb <= target.TruePeak + TruePeakToleranceDb + 1e-9;

                // Both loudness and peak must be within tolerance to pass.
                if (Math.Abs(off) <= LoudnessToleranceLu + 1e-9 && peakOk)
                    return Pass(check, $"{reading}: on target ({heard}).") with
                    { TrackId = 0 };

                // When loudness and peak are both off, only the loudness shortfall is named.
                string shape = Math.Abs(off) > LoudnessToleranceLu + 1e-9
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"{Math.Abs(off):0.0} LU {(off < 0 ? "under" : "over")} the target")
                    : string.Create(CultureInfo.InvariantCulture,
                        $"the true peak is over the {target.TruePeak:0.#} dB ceiling");
                return Fail(check, $"{reading}: {shape} ({heard}).") with
                { TrackId = 0 };
            }

            case MasterFadeOut:
            {
                // No sounding clip means there is no end to judge.
                if (sounding <= 0)
                    return Unknown(check, "No clips yet.");
                // Master volume automation that fades out is enough to pass, before any clip fades
                // are looked at.
                if (MasterFades(p, sounding, bar))
                    return Pass(check, "The Master's volume fades out at the end.") with
                    { TrackId = 0 };

                // Without a fade on the Master, the verdict rests on AutoMixCraftCards.AbruptEnd.
                // A null result means the ending passes.
                AutoMixFinding? abrupt = AutoMixCraftCards.AbruptEnd(p);
                if (abrupt is null)
                    return Pass(check, "The last clips fade out (or end on their own).");

                // The item points one bar before the last sounding beat, clamped at 0.
                FinishItem item = Fail(check, $"{abrupt.Title}: fade the last clips out, "
                                              + "or automate the Master's volume down.") with
                {
                    Beat = Math.Max(0, sounding - bar)
                };
                // The same move Auto Fix makes: a fade on the last clips.
                AutoMixFix? first = abrupt.Fixes.FirstOrDefault();
                // The fix reuses the first clip-fade action of the finding's first Auto Mix fix.
                AutoMixClipFades? fades = first?.Actions.OfType<AutoMixClipFades>().FirstOrDefault();
                // The fix is offered only when that action lists clips and its track still exists.
                // It fades only the first listed clip, using 2 beats when no fade-out length is
                // given.
                if (fades?.Clips is { Count: > 0 } clips
                    && p.FindTrack(fades.TrackId) is { } eligible)
                {
                    (ulong clipId, _, double? fadeOut) = clips[0];
                    return item with
                    {
                        TrackId = eligible.Id,
                        Fix = Fix("clip.setFades",
                            new JsonObject { ["trackId"] = eligible.Id, ["clipId"] = clipId, ["fadeOut"] = fadeOut ?? 2 },
                            string.Create(CultureInfo.InvariantCulture,
                                $"Fade out {eligible.Name} over {fadeOut ?? 2:0.##} beats"))
                    };
                }

                // Without a usable clip-fade action, the failure carries no fix.
                return item;
            }

            case MasterTail:
            {
                // As in the fade-out case, no sounding clip gives Unknown.
                if (sounding <= 0)
                    return Unknown(check, "No clips yet.");
                // The verdict comes entirely from AutoMixFinishCards.Ending. A failure points at
                // the last sounding beat.
                AutoMixFinding? finding = AutoMixFinishCards.Ending(p);
                return finding is null
                    ? Pass(check, "The export runs on long enough for the effects' tails.")
                    : Fail(check, $"{finding.Title}: set a longer export tail (Auto Mix, or Export "
                                  + "Audio's Tail).") with { Beat = sounding };
            }

            default:
                // Unreachable for any check in Checks, each of which has a case above.
                return Unknown(check, "Not checked.");
        }
    }

    /// <summary>
    /// Whether the Master's volume automation ends at least <see cref="MasterFadeDb"/> under
    /// its level four or eight bars before the end.
    /// </summary>
    private static bool MasterFades(Project p, double end, double bar)
    {
        // The first enabled Master volume lane with at least two points. Any other volume lanes
        // are ignored.
        AutomationLane? lane = p.Master.Automation.FirstOrDefault(l =>
            l.Target.Kind == AutomationKind.Volume && l.Enabled && l.Points.Count >= 2);
        if (lane is null) return false;

        // No value at the end means no fade can be shown.
        if (lane.ValueAt(end) is not { } atEnd) return false;
        // The loudest of the lane's values four and eight bars before the end. Positions before
        // zero are skipped, and a null value counts as minus infinity. Example: with 4-beat bars
        // and the end at 64, beats 48 and 32 are sampled. If the louder is 0 and the end is -12,
        // the check passes. Songs under four bars long get minus infinity and fail for any finite
        // end value.
        double louder = new[] { end - 4 * bar, end - 8 * bar }
            .Where(b => b >= 0)
            .Select(b => lane.ValueAt(b) ?? double.NegativeInfinity)
            .DefaultIfEmpty(double.NegativeInfinity).Max();
        // The end must sit at least MasterFadeDb below the louder point. The 1e-9 margin lets an
        // exact 12 dB drop count.
        return atEnd <= louder - MasterFadeDb + 1e-9;
    }

    // ---------------------------------------------------------------------
    // The deadline and status
    // ---------------------------------------------------------------------

    /// <summary>The date, the target, how many days remain and the per-day rate still needed.</summary>
    public static FinishDeadline DeadlineOf(FinishLineState state, double? overall, DateOnly today)
    {
        // A null overall counts as 0 % for the pace, but it can never count as reached.
        double percent = (overall ?? 0) * 100;
        // Reached compares percentages against TargetPercent, allowing 1e-9 of floating-point
        // slack.
        bool reached = overall is not null && percent >= state.TargetPercent - 1e-9;
        // Without a deadline, only the target and whether it is reached are reported.
        if (state.Deadline is not { } date)
            return new FinishDeadline(null, state.TargetPercent, null, null, reached);

        // Days can be negative once the deadline has passed.
        int days = date.DayNumber - today.DayNumber;
        // A pace is given only when the target is not yet reached and the deadline has not passed.
        // Example: target 90, at 72 %, 3 days left gives 6 per day. On the due day, days is 0 and
        // the divisor is clamped to 1.
        double? perDay = !reached && days >= 0
            ? (state.TargetPercent - percent) / Math.Max(1, days)
            : null;
        // Days left and per-day pace are null only when no deadline is set. The pace alone is also
        // null once the target is reached or the deadline is past.
        return new FinishDeadline(date, state.TargetPercent, days, perDay, reached);
    }

    /// <summary>The status line, in one place: "Finish 82 % · 3 days · +6 %/day".</summary>
    public static string StatusText(FinishReport report)
    {
        // An en dash stands in for the percentage when the report has none.
        string head = "Finish " + (report.OverallPercent is { } percent ? $"{percent} %" : "–");
        FinishDeadline deadline = report.Deadline;
        // The "target reached" suffix is left off only when no date is set and the target is 100.
        if (deadline.Reached)
            return head + (deadline.Date is null && deadline.Target == 100 ? "" : " · target reached");
        if (deadline.DaysLeft is not { } days)
            return head;

        // An overdue deadline shows days over instead of a pace, with "day" singular at exactly
        // one day.
        if (days < 0)
            return head + $" · {-days} day{(days == -1 ? "" : "s")} over";
        // The pace rounds up to a whole percent, with the epsilon keeping values like 6.0000000001
        // from becoming 7. Example: 5.2 becomes 6. The per-day figure shown is never below 1, but
        // on the due day it can read +0.
        int perDay = (int)Math.Ceiling(Math.Max(0, deadline.PerDay ?? 0) - 1e-9);
        // On the due day, the text shows the remaining amount as a single figure with no per-day
        // unit.
        return head + (days == 0 ? $" · due today · +{perDay} %" : $" · {days} day{(days == 1 ? "" : "s")} · +{Math.Max(1, perDay)} %/day");
    }

    /// <summary>The failed items that stand in the way of an export: the Master's and the blockers.</summary>
    public static IReadOnlyList<FinishItem> ExportGate(FinishReport report) =>
        new List<FinishItem>(report.Items.Where(i =>
            i.State == FinishState.Fail && (i.Stage == FinishStage.Master || i.Check.Blocker)));

    // ---------------------------------------------------------------------
    // Internals
    // ---------------------------------------------------------------------

    private static readonly HashSet<TrackRole> DrumRoles =
    [
        TrackRole.Snare, TrackRole.Clap, TrackRole.Hats, TrackRole.Cymbal,
        TrackRole.Toms, TrackRole.Perc, TrackRole.Drums, TrackRole.Loop
    ];

    // The devices that make two layers one groove instead of two loud ones.
    private static readonly HashSet<string> Ducking = new(StringComparer.Ordinal)
    {
        "compressor", "glue", "multiband", "dynamiceq", "spacer"
    };

    /// <summary>
    /// Pass, Fail and Unknown each pass the same state twice to FinishItem.
    /// </summary>
    private static FinishItem Pass(FinishCheck c, string reason) =>
        new(c, FinishState.Pass, FinishState.Pass, reason);

    private static FinishItem Fail(FinishCheck c, string reason) =>
        new(c, FinishState.Fail, FinishState.Fail, reason);

    private static FinishItem Unknown(FinishCheck c, string reason) =>
        new(c, FinishState.Unknown, FinishState.Unknown, reason);

    /// <summary>
    /// The fix's arguments are carried as serialized JSON text next to the operation name and a
    /// title.
    /// </summary>
    private static AnnotationFix Fix(string operation, JsonObject args, string title) =>
        new(operation, args.ToJsonString(), title);

    /// <summary>A track that sounds in the mix at all.</summary>
    private static bool Plays(TrackModel t) =>
        t.Type is TrackType.Audio or TrackType.Midi
        && !t.Disabled
        && t.Clips.Any(c => c.Enabled);

    /// <summary>Up to <paramref name="max"/> names joined, with the remainder counted.</summary>
    private static string Names(IEnumerable<string> names, int max = 3)
    {
        // The input is materialized once so it can be both counted and taken from. Example: five
        // names with max 3 give "a, b, c and 2 more".
        List<string> all = names.ToList();
        return string.Join(", ", all.Take(max)) + (all.Count > max ? $" and {all.Count - max} more" : "");
    }

    /// <summary>
    /// Builds the ordinal, case-sensitive genre-name sets used for each check's genre list.
    /// </summary>
    private static IReadOnlySet<string> Genres(params string[] names) => new HashSet<string>(names, StringComparer.Ordinal);

}
