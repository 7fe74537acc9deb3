using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Json;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>What the engine runs: the project as it is, or with the bypassed track's devices
    /// bypassed (its Mix Space stays) and its level matched. Kept per project so a repeat call
    /// does not rebuild it.</summary>
    private Project BypassPlaybackView(Project project)
    {
        if (AutoMixBypassedTrack is not { } id) return project;
        // The cache hit is judged by reference. Any edit yields a new Project, so a changed
        // project always rebuilds, and an unchanged one reuses its view.
        if (_bypassView is { } view && ReferenceEquals(view.Exact, project)) return view.Shown;
        Project bypassed = project with
        {
            Tracks = [..project.Tracks.Select(t => t.Id == id ? t with
            {
                Devices = [..t.Devices.Select(d => d.Type == "mixspace" ? d : d with { Bypass = true })],
                VolumeDb = Decibels.Clamp(t.VolumeDb + AutoMixBypassMatchDb),
            } : t)],
        };
        // Only the latest project is remembered. The cache keeps a single pair, not one entry per
        // project.
        _bypassView = (project, bypassed);
        return bypassed;
    }

    /// <summary>The latest analysis in prose: one line per finding, worst first, with the fix where
    /// there is one.</summary>
    public string AutoMixTodoText()
    {
        AutoMixAnalysis analysis = AutoMix
            ?? throw new InvalidOperationException("Analyze first.");
        var text = new StringBuilder();
        text.AppendLine(CultureInfo.InvariantCulture, $"# {ProjectName ?? "Mix"}: Auto Mix to-do ({DateTime.Now:yyyy-MM-dd})");
        if (!analysis.Stale) text.AppendLine(CultureInfo.InvariantCulture, $"Score {analysis.Score}/100.");
        text.AppendLine();
        foreach (var finding in analysis.Findings.OrderByDescending(f => f.Severity))
        {
            text.Append(CultureInfo.InvariantCulture, $"- [ ] {finding.Title}");
            if (finding.Fixes.Count > 0) text.Append(" — " + finding.Fixes[0].Label);
            text.AppendLine();
            if (AutoMixNote(finding.Id) is { } note) text.AppendLine(CultureInfo.InvariantCulture, $"  - Note: {note}");
        }
        if (analysis.Findings.Count == 0) text.AppendLine("Nothing to fix.");
        return text.ToString();
    }

    /// <summary>True while the plan preview is on and the project has not changed since.</summary>
    public bool PreviewingAutoMixPlan => _planPreview is { } preview
        && preview.Generation == ProjectGeneration;

    /// <summary>The level the preview spends on the master, in dB, so the plan plays as loud as the mix.</summary>
    public double AutoMixPlanMatchDb { get; private set; }

    /// <summary>Turn the plan preview on or off: on, the engine plays the analysis's plan with the
    /// master matched; off, it plays the project as it is.</summary>
    public void PreviewAutoMixPlan(bool on)
    {
        if (!on)
        {
            _planPreview = null;
            // The cache is dropped along with the preview so a later preview cannot reuse a view
            // built for another analysis.
            _planView = null;
            AutoMixPlanMatchDb = 0;
            _sync.Apply(Project, false);
            RaiseChanged();
            return;
        }
        AutoMixAnalysis analysis = AutoMix
            ?? throw new InvalidOperationException("Analyze first: the plan comes from the analysis.");
        if (analysis.Stale) throw new InvalidOperationException("Analyze first: the plan comes from the analysis.");
        // The difference in level the tracks were given is the preview's own: spend it the other way
        // and the two ends play as loud.
        List<AutoMixMove> plan = [.. analysis.Plan.Moves
            .Where(m => double.IsFinite(m.LevelNow) && double.IsFinite(m.LevelTarget) && m.MovesLevel)];
        // Loudness is summed as power, not averaged in dB: two moves both at -20 LUFS give
        // 2·10^-2, and nudging one of them to -14 raises the total about 4.3 dB, not 3.
        double powerNow = plan.Sum(m => Math.Pow(10, m.LevelNow / 10)),
            powerTarget = plan.Sum(m => Math.Pow(10, m.LevelTarget / 10));
        // SpotlightDb scales the log of the power ratio, and the result is held to ±6 dB and
        // rounded to 0.1. With no usable level moves, or a zero sum on either side, the match is
        // 0.
        AutoMixPlanMatchDb = powerNow > 0 && powerTarget > 0
            ? Math.Round(Math.Clamp(SpotlightDb * Math.Log10(powerTarget / powerNow), -6, 6), 1)
            : 0;
        _planPreview = (analysis, ProjectGeneration);
        // The cached view is cleared so the new match level is used on the next build, even if the
        // project instance is the same.
        _planView = null;
        _sync.Apply(Project, false);
        RaiseChanged();
    }

    /// <summary>What the engine runs while the picture is on: the plan onto the tracks it touched,
    /// and the level the picture had to give spent on the master.</summary>
    private Project PlanPlaybackView(Project project)
    {
        // The preview is shown only while the generation still matches. After any project change
        // this returns the project unchanged, even though _planPreview is still set.
        if (!PreviewingAutoMixPlan || _planPreview is not { } preview) return project;
        // The cache follows the same rule as the bypass view: it is valid only for the very
        // Project instance it was built from.
        if (_planView is { } view && ReferenceEquals(view.Exact, project)) return view.Shown;
        // Moves for tracks that no longer exist are left out, so the plan touches only tracks that
        // are still in the project.
        HashSet<ulong> touched = [.. preview.Analysis.Plan.Moves.Select(m => m.TrackId)
            .Where(id => project.FindTrack(id) is not null)];
        Project shown = WithAutoMixPlan(project, preview.Analysis.Plan,
            new AutoMixApplyOptions(true, true, null), touched, null);
        // The master is shifted by the match level, then clamped to the decibel range.
        shown = shown with
        {
            Master = shown.Master with { VolumeDb = Decibels.Clamp(shown.Master.VolumeDb + AutoMixPlanMatchDb) },
        };
        _planView = (project, shown);
        return shown;
    }

    /// <summary>The parts of a track that Auto Mix leaves alone; none for an unknown track.</summary>
    public MixLockPart AutoMixLockedParts(ulong trackId)
    {
        TrackModel? track = Project.FindTrack(trackId);
        return track is null ? MixLockPart.None : (MixLockPart)track.MixLockParts;
    }

    private bool IsPartLocked(ulong trackId, MixLockPart part) => (AutoMixLockedParts(trackId) & part) != 0;

    /// <summary>Lock or open one track's parts. They are kept on the track, and travel with the project.</summary>
    public void SetAutoMixLockedParts(ulong trackId, MixLockPart parts)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        // Only the low three lock bits are kept, so any higher flags passed in are dropped before
        // comparing and storing.
        int bits = (int)parts & 0b111;
        // When the bits already match, nothing is stored, so no undo step is recorded.
        if (track.MixLockParts == bits) return;
        UpdateTrack(trackId, t => t with { MixLockParts = bits }, LockPartsLabel);
    }

    /// <summary>The plan without the moves that locked parts forbid.</summary>
    private AutoMixPlan WithLockedParts(AutoMixPlan plan) =>
        // A project that locked nothing has nothing to hold.
        !Project.Tracks.Any(t => t.MixLockParts != 0)
            ? plan
            : (plan with
            {
                Moves = [.. plan.Moves.Select(m => m with
                {
                    Fader = IsPartLocked(m.TrackId, MixLockPart.Fader) ? null : m.Fader,
                    // Locking the fader holds its volume lane with it.
                    VolumeLaneOffset = IsPartLocked(m.TrackId, MixLockPart.Fader) ? null : m.VolumeLaneOffset,
                    Place = IsPartLocked(m.TrackId, MixLockPart.Place) ? null : m.Place,
                })],
            });

    /// <summary>The part of a track an action changes, or none.</summary>
    private static MixLockPart PartOf(AutoMixAction action) => action switch
    {
        AutoMixSetFader or AutoMixOffsetVolume or AutoMixSectionVolume => MixLockPart.Fader,
        AutoMixSetAutomation { Target.Kind: AutomationKind.Volume } => MixLockPart.Fader,
        AutoMixSetPlace or AutoMixSectionWidth => MixLockPart.Place,
        AutoMixAddDevice or AutoMixSetDeviceParam or AutoMixRemoveDevice or AutoMixMoveDevice
            or AutoMixInputTrim or AutoMixGlue => MixLockPart.Devices,
        _ => MixLockPart.None,
    };

    /// <summary>The findings without the fixes that touch a locked part; a finding left with no
    /// fix at all is dropped.</summary>
    private IReadOnlyList<AutoMixFinding> WithoutLockedParts(IReadOnlyList<AutoMixFinding> findings)
    {
        // When no track locks anything, the same list instance is returned.
        if (!Project.Tracks.Any(t => t.MixLockParts != 0)) return findings;
        List<AutoMixFinding> kept = [];
        foreach (AutoMixFinding finding in findings)
        {
            List<AutoMixFix> fixes = [.. finding.Fixes.Where(x =>
                !x.Actions.Any(a => IsPartLocked(a.TrackId, PartOf(a))))];
            // A finding that never had fixes stays in the list; only one whose fixes were all
            // removed is dropped.
            if (finding.Fixes.Count > 0 && fixes.Count == 0) continue; // nothing left to do about it
            // An untouched finding is kept as the same instance, so callers see no change where
            // nothing was removed.
            kept.Add(fixes.Count == finding.Fixes.Count ? finding : finding with { Fixes = fixes });
        }
        return kept;
    }

    /// <summary>Make way for the vocal: the tracks that play under it are sent back while the vocal
    /// sings — an 'automate place' on each of them, four marks a phrase (in, back, held, out).
    /// <paramref name="depth"/> is how many times further back the track sits while the vocal sings.
    /// One undo step for the whole move.</summary>
    public IReadOnlyList<ulong> MakeWayForVocal(double depth = 1.3)
    {
        if (!double.IsFinite(depth) || depth < 1.05 || depth > 2)
            throw new ArgumentException("Back by 1.05 to 2 times.");
        AutoMixAnalysis analysis = AutoMix
            ?? throw new InvalidOperationException("Analyze first: the vocal's phrases come from the analysis.");
        // The loudest stem with the Vocal role leads. The other stems are then tested against that
        // one stem.
        AutoMixStem vocal = analysis.Listening.Stems.Where(s => IsVocalStem(analysis, s)).MaxBy(s => s.LevelLufs)
            ?? throw new InvalidOperationException("No track has the Vocal role.");
        IReadOnlyList<(double Time, double Lufs)> loudness = AutoMixLoudnessOverSong(vocal.TrackId);
        if (loudness.Count == 0) throw new InvalidOperationException("The vocal is not heard.");
        double peak = loudness.Max(p => p.Lufs);
        // A time counts as heard only if IsVocalPhrase accepts it relative to the loudest point,
        // so the threshold follows the vocal's own peak.
        List<double> heard = [.. loudness.Where(p => IsVocalPhrase(p, peak)).Select(p => p.Time)];
        List<(double Start, double End)> phrases = [];
        foreach (double time in heard)
        {
            // A sample starting within 2 s of the last phrase's end extends that phrase. Each
            // sample covers 1 s, so heard times 10, 11 and 14 merge into one phrase from 10 to 15.
            if (phrases.Count > 0 && time - phrases[^1].End <= 2)
                phrases[^1] = (phrases[^1].Start, time + 1);
            else
                phrases.Add((time, time + 1));
        }
        List<ulong> moved = [.. analysis.Listening.Stems
            .Where(s => MakesWayFor(analysis, vocal, s)).Select(s => s.TrackId)];
        // All tracks are automated inside one undo group, so a single undo reverts the whole move.
        using (BeginUndoGroup(MakeWayLabel))
        {
            foreach (ulong id in moved)
            {
                List<MixSpaceKeyframe> keys = [];
                // At most 128 phrases are used per track, which limits each lane to 512 keyframes.
                foreach ((double start, double end) in phrases.Take(128))
                {
                    // The lead-in mark is skipped when it would fall before time zero, so a phrase
                    // starting under 0.5 s gets only three marks.
                    if (start >= 0.5) keys.Add(MakeWayKeyframe(id, start - 0.5, 1));
                    keys.Add(MakeWayKeyframe(id, start, depth));
                    keys.Add(MakeWayKeyframe(id, end, depth));
                    keys.Add(MakeWayKeyframe(id, end + 0.5, 1));
                }
                // A track with no phrases gets no automation call, so its place is left as it is.
                if (keys.Count > 0) AutomateMixSpacePlace(id, keys, false, null);
            }
        }
        return moved;
    }

    public int MixSpaceDepthByTone()
    {
        AutoMixAnalysis analysis = AutoMix
            ?? throw new InvalidOperationException("Analyze first: the tone comes from the analysis.");
        List<AutoMixStem> moving = [.. analysis.Listening.Stems.Where(s =>
            !s.Features.IsSilent && MixSpaceDevice(s.TrackId) is not null && !IsSpacePinned(s.TrackId))];

        // How bright a track sounds: its share of highs and air, with half of the upper mids.
        static double Brightness(AutoMixStem s) =>
            s.Features.BandShares[4] + s.Features.BandShares[5] + 0.5 * s.Features.BandShares[3];

        // Returning before the undo group opens means an empty run leaves no undo step.
        if (moving.Count == 0) return 0;
        List<AutoMixStem> ranked = [.. moving.OrderByDescending(Brightness)];
        using var _ = BeginUndoGroup(DepthByToneLabel);
        for (int i = 0; i < ranked.Count; i++)
        {
            AutoMixRole role = analysis.Roles.GetValueOrDefault(ranked[i].TrackId);
            // Rank runs from 0 for the brightest stem to 1 for the dullest. A single stem gets 0
            // and so sits on the front plane.
            double rank = ranked.Count == 1 ? 0 : i / (double)(ranked.Count - 1);
            // Kick, bass and vocal still take part in the ranking, so they shift the spacing of
            // the others even though they stay on the front plane.
            double depth = role is AutoMixRole.Kick or AutoMixRole.Bass or AutoMixRole.Vocal
                ? MixSpaceLayout.Planes[0] // anchored
                : Math.Round(MixSpaceLayout.Planes[0] *
                    Math.Pow(MixSpaceLayout.Planes[^1] / MixSpaceLayout.Planes[0], rank), 2);
            SetMixSpacePosition(ranked[i].TrackId, null, depth, null, null);
        }
        return ranked.Count;
    }

    /// <summary>Compare two scenes, or one scene against where the handles are now: the signed
    /// direction each track will go under <see cref="SelectMixSpaceScene"/>. Reads both; changes
    /// nothing.</summary>
    public IReadOnlyList<SceneMove> CompareMixSpaceScenes(string a, string? b = null)
    {
        ImmutableDictionary<ulong, MixSpaceScenePlace> from = Scene(a).Places,
            to = b is null
                ? ImmutableDictionary.ToImmutableDictionary(
                    MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null),
                    t => t.Id, t => { MixSpacePlacement p = MixSpacePlacementOf(t.Id); return new MixSpaceScenePlace(p.Azimuth, p.Distance, p.Height, p.Width); })
                : Scene(b).Places;
        string Name(ulong id) => Project.FindTrack(id)?.Name ?? $"Track {id}";
        List<SceneMove> moves = [];
        foreach (ulong id in from.Keys.Union(to.Keys))
        {
            MixSpaceScenePlace? x = from.GetValueOrDefault(id), y = to.GetValueOrDefault(id);
            // A track present in only one scene is reported with a unit ratio, and Missing names the
            // scene it is missing from. When b is null, the current handles are shown as "now".
            if (x is null || y is null) { moves.Add(new SceneMove(id, Name(id), 0, 1, 0, 0, x is not null ? b ?? "now" : a)); continue; }
            // Distance is a ratio rather than a difference, and the divisor is held at HoldGap or
            // more so a track at zero distance cannot divide by zero.
            var move = new SceneMove(id, Name(id), Math.Round(y.Azimuth - x.Azimuth, 1), Math.Round(y.Distance / Math.Max(HoldGap, x.Distance), 2), Math.Round(y.Height - x.Height, 2), Math.Round(y.Width - x.Width, 2), null);
            // A track that hardly moves is left out.
            if (Math.Abs(move.Azimuth) >= 0.1 || Math.Abs(move.Distance - 1) >= 0.01 || Math.Abs(move.Height) >= 0.01 || Math.Abs(move.Width) >= 0.01) moves.Add(move);
        }
        return moves;
    }

    private static MixState StateOf(TrackModel t)
    {
        return new MixState(t.VolumeDb, t.Pan, t.Sends, t.Devices, t.Racks, t.Channel, t.Automation, t.Mute, t.Solo);
    }

    public IReadOnlyList<string> MixSnapshots
    {
        get
        {
            // Snapshots taken at an older generation are hidden, so the list is empty after any
            // project change until new snapshots are taken.
            return [.. _snapshots.Where(s => s.Generation == ProjectGeneration).Select(s => s.Name)];
        }
    }
}
