using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using static System.Math;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Bakes a track's Mix Space placement into its volume, pan and room send — as automation
    /// when it has two or more keyframes, as plain settings otherwise, and not at all when the
    /// device sits on the channel — then removes the Mix Space device. One undo step.
    /// </summary>
    public void BakeMixSpace(ulong trackId)
    {
        RequireMixSpaceTrack(trackId);
        DeviceModel? device = MixSpaceDevice(trackId);
        if (device is null) throw new ArgumentException("The track is not placed in Mix Space.");
        // A device parameter at or above 0.5 counts as on; a missing parameter counts as off, so
        // the placement is baked.
        bool direct = device.Param("on_channel") is >= 0.5;
        IReadOnlyList<MixSpaceKeyframe> keys = MixSpaceKeyframesOf(trackId);
        TrackModel track = Project.FindTrack(trackId)!;
        TrackModel? room = MixSpaceRoomTrack;
        double wet = device.Param("room") ?? 1;
        // Everything up to the device removal lands in one undo group, so undo restores the device
        // and the old settings together.
        using var _ = BeginUndoGroup(BakeLabel);
        if (!direct)
        {
            if (keys.Count >= 2)
            {
                // Sampled every half beat (at most 512 points), plus the last keyframe.
                double from = keys[0].Beat, end = keys[^1].Beat;
                // Sample count is the half-beat steps from the first to the last keyframe, capped
                // at 512. For keyframes at beats 0 and 10 that gives 21 samples at 0, 0.5 … 10.
                // Append(end) adds the last keyframe when the cap or a non-half-beat span stops
                // short of it, and Distinct drops it when it already landed on the grid.
                List<(double Beat, MixSpacePlacement Placement)> baked = [.. Enumerable.Range(0, (int)Min(512, Floor((end - from) / 0.5) + 1))
                    .Select(i => from + i * 0.5).Append(end).Distinct().Select(b => (b, MixSpacePlacementAt(trackId, b)))];
                SetAutomationPoints(trackId, AutomationTarget.Volume, baked.Select(p =>
                    new AutomationPoint(p.Beat, Decibels.Clamp(track.VolumeDb + MixSpaceLayout.DirectGainDb(MixSpaceLayout.SlantDistance(p.Placement))))), BakeLabel);
                SetAutomationPoints(trackId, AutomationTarget.Pan, baked.Select(p =>
                    new AutomationPoint(p.Beat, Clamp(p.Placement.Azimuth / JumpDegrees, -1, 1))), BakeLabel);
                if (room is not null)
                {
                    SetAutomationPoints(trackId, AutomationTarget.Send(room.Id), baked.Select(p =>
                        new AutomationPoint(p.Beat, MixSpaceLayout.ChannelSendDb(MixSpaceLayout.SlantDistance(p.Placement), wet))), BakeLabel);
                }
            }
            else
            {
                MixSpacePlacement placement = MixSpacePlacementOf(trackId);
                SetTrackVolume(trackId, Decibels.Clamp(track.VolumeDb + MixSpaceLayout.DirectGainDb(MixSpaceLayout.SlantDistance(placement))));
                SetTrackPan(trackId, Clamp(placement.Azimuth / JumpDegrees, -1, 1));
                // With no room track there is no send target, so the room amount is dropped
                // silently.
                if (room is not null) SetSend(trackId, room.Id, MixSpaceLayout.ChannelSendDb(MixSpaceLayout.SlantDistance(placement), wet));
            }
        }
        // The device is removed in every case, including when it sat on the channel and nothing
        // was baked.
        RemoveDevice(trackId, device.Id);
    }

    /// <summary>
    /// The last measured loudness difference, in decibels, between the mix with a track's
    /// devices and without them (clamped to ±24, rounded to tenths); zero when a
    /// measurement was not finite.
    /// </summary>
    public double AutoMixBypassMatchDb { get; private set; }

    /// <summary>
    /// Renders the master through a temporary folder with and without the track's devices,
    /// records the loudness difference in <see cref="AutoMixBypassMatchDb" />, then bypasses
    /// the track's devices and returns that difference.
    /// </summary>
    public async Task<double> BypassTrackDevicesMatchedAsync(ulong trackId, CancellationToken cancel = default)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        // Disabled clips are ignored; with no enabled clip the range starts at beat 0.
        double clipsStart = track.Clips.Where(c => c.Enabled).Min(c => (double?)c.Start) ?? 0;
        // From the first enabled clip to the mastering end, kept between 4 and 32 past it.
        double from = clipsStart, end = Min(Max(clipsStart + 4, MasteringEnd), from + 32);
        // Every track that produces sound is listed as muted in the job.
        ImmutableList<ulong> allTracks = [.. Project.Tracks.Where(t => t.Type is TrackType.Midi or TrackType.Audio).Select(t => t.Id)];
        RenderJob job = new RenderJob("bypass")
        {
            Master = true, Muted = allTracks, Range = RenderRangeKind.Custom, Start = from, End = end,
            Format = AudioExportFormat.Wav, Encoding = AudioExportEncoding.Float32, Dither = false, TailSeconds = 0.5,
        }.Validated();
        // Only the target track loses its devices in the copy; the live project is not touched.
        Project bypassed = Project with { Tracks = [.. Project.Tracks.Select(t => t.Id == trackId ? t with { Devices = [] } : t)] };
        // A fresh folder name for each call keeps concurrent or leftover renders from colliding.
        string folder = Path.Combine(Path.GetTempPath(), "gas-bypass-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Renders the job's master from the given project into the folder and measures its
        // integrated loudness.
        async Task<double> IntegratedMasterAsync(Project project, string name)
        {
            RenderPlan plan = PlanRender(project, job with { Name = name }, folder, "bypass");
            await ExportPlanAsync(plan, null, cancel);
            return Mastering.MixAnalysis.FromWav(plan.Outputs[0].Path, cancel).IntegratedLufs;
        }
        try
        {
            double with = await IntegratedMasterAsync(Project, "with");
            double without = await IntegratedMasterAsync(bypassed, "without");
            // When either loudness is not finite, for example from silence, the recorded match is
            // 0 rather than a bogus difference.
            AutoMixBypassMatchDb = double.IsFinite(with) && double.IsFinite(without)
                ? Round(Clamp(with - without, -24, 24), 1) : 0;
        }
        finally
        {
            // Cleanup failures are swallowed so the measured result still stands; only IO and
            // access errors are caught.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // The bypass below runs even when the measurement fell back to 0.
        _bypassedTrack = null;
        BypassTrackDevices(trackId);
        return AutoMixBypassMatchDb;
    }

    /// <summary>
    /// The render job whose version is being heard, or null for the live project; it lapses
    /// when the project changes or the job leaves the render queue.
    /// </summary>
    public string? HearingRenderVersion
    {
        // The stored generation ties the choice to one project state; any edit makes it read as
        // null without clearing the field.
        get => _hearVersion is ({ } name, { } generation) && generation == ProjectGeneration &&
            Project.RenderQueue.Any(j => j.Name == name) ? name : null;
    }

    /// <summary>
    /// Hears a render job's version through this session, or the live project with null.
    /// </summary>
    public void HearRenderVersion(string? job)
    {
        if (job is not null && Project.RenderQueue.All(j => j.Name != job)) throw new ArgumentException($"No render job '{job}'.");
        // Compares against the effective value, so choosing a job whose selection has lapsed still
        // re-applies it.
        if (HearingRenderVersion == job) return;
        _hearVersion = job is null ? null : (job, ProjectGeneration);
        // The cached view belongs to the previous choice and must be rebuilt.
        _versionView = null;
        _sync.Apply(Project);
        RaiseChanged();
    }

    /// <summary>The project as it actually sounds: the version transform, when hearing one.</summary>
    private Project VersionPlaybackView(Project project)
    {
        if (HearingRenderVersion is not string job ||
            project.RenderQueue.FirstOrDefault(j => j.Name == job) is not { } renderJob) return project;
        // The cache holds only while the exact same project instance is passed in; any new
        // instance rebuilds the variant.
        if (_versionView is var (source, view) && ReferenceEquals(source, project)) return view;
        view = RenderVariant(project, renderJob);
        _versionView = (project, view);
        return view;
    }


    /// <summary>The severity (0…1, rounded to hundredths) from which Auto Mix shows its findings — undoable.</summary>
    public void SetAutoMixShowFrom(double severity)
    {
        if (!double.IsFinite(severity) || severity < 0 || severity > 1) throw new ArgumentException("A severity is 0…1.");
        // Rounding comes before the comparison, so 0.501 and 0.5 count as the same setting and add
        // no undo step.
        severity = Round(severity, 2);
        if (Abs(Project.MixShowFrom - severity) < 1e-9) return;
        Update(p => p with { MixShowFrom = severity }, ShowFromLabel);
    }

    /// <summary>
    /// Whether the first-run Auto Mix tour has been seen: kept in the preferences when the
    /// shell has loaded them, otherwise only for this session.
    /// </summary>
    public bool AutoMixTourSeen
    {
        get => Preferences?.AutoMixTourSeen ?? _ownTourSeen;
        set
        {
            if (Preferences is { } preferences)
            {
                preferences.AutoMixTourSeen = value;
            }
            else
            {
                _ownTourSeen = value;
            }
            // Raised on every assignment, even when the value is unchanged.
            PreferencesChanged?.Invoke();
        }
    }

    /// <summary>
    /// Stores three Mix Space scenes of the placed tracks under the alternative names, as one
    /// undo step, and returns the scene names. Throws when no track is placed.
    /// </summary>
    public IReadOnlyList<string> MakeMixSpaceAlternatives()
    {
        List<(ulong TrackId, MixSpacePlacement Placement)> placed =
            [.. MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null)
                .Select(t => (t.Id, MixSpacePlacementOf(t.Id)))];
        if (placed.Count == 0) throw new InvalidOperationException("Place some tracks first.");
        Dictionary<ulong, MixSpaceUntangled> untangled = UntangleMixSpace(false).Moved
            .ToDictionary(p => p.TrackId);
        // More air: every track a quarter further and a quarter wider; tighter: a fifth nearer
        // and a quarter narrower; the third: the untangled places, mirrored left for right.
        MixSpaceScene[] scenes =
        [
            new(AlternativeNames[0], placed.ToImmutableDictionary(p => p.TrackId,
                p => new MixSpaceScenePlace(p.Placement.Azimuth, Clamp(Round(p.Placement.Distance * 1.25, 3), 0.5, 40),
                    p.Placement.Height, Clamp(p.Placement.Width + 0.25, 0, 2)))),
            new(AlternativeNames[1], placed.ToImmutableDictionary(p => p.TrackId,
                p => new MixSpaceScenePlace(p.Placement.Azimuth, Clamp(Round(p.Placement.Distance * 0.8, 3), 0.5, 40),
                    p.Placement.Height, Clamp(p.Placement.Width - 0.25, 0, 2)))),
            new(AlternativeNames[2], placed.ToImmutableDictionary(p => p.TrackId,
                p => untangled.TryGetValue(p.TrackId, out MixSpaceUntangled? v)
                    ? new MixSpaceScenePlace(-v.ToAzimuth, v.ToDistance, p.Placement.Height, p.Placement.Width)
                    : new MixSpaceScenePlace(-p.Placement.Azimuth, p.Placement.Distance, p.Placement.Height, p.Placement.Width))),
        ];
        Update(p => p with { MixSpaceScenes = [.. p.MixSpaceScenes.Where(s => !AlternativeNames.Contains(s.Name)), .. scenes] },
            AlternativesLabel);
        return [.. scenes.Select(s => s.Name)];
    }

    /// <summary>
    /// The most recent earlier project state in which the track's Mix Space placement differs
    /// from its current one; null when none does or the track did not exist then.
    /// </summary>
    private Project? BeforeLastMove(ulong trackId)
    {
        MixSpacePlacement current = MixSpacePlacementOf(trackId);
        // Walks past states until the first one that differs; a state in which the track is
        // missing stops the search with null.
        foreach (Project past in _history.PastStates)
        {
            TrackModel? before = past.FindTrack(trackId);
            if (before is null) return null;
            // When the track currently has no Mix Space device, the past device is treated as
            // absent, so the first past state returns.
            DeviceModel? device = MixSpaceDevice(trackId) is null ? null
                : before.Devices.FirstOrDefault(d => d.Type == "mixspace");
            (double Azimuth, double Distance, double Height, double Width)? place = device is null ? null
                : (device.Param("azimuth") ?? 0, device.Param("distance") ?? MaxStrength,
                    device.Param("height") ?? 0, device.Param("width") ?? 1);
            if (place is null) return past;
            // Each coordinate is compared against TransitionBeatTolerance; any one exceeding it
            // counts as a move.
            if (Abs(place.Value.Azimuth - current.Azimuth) > TransitionBeatTolerance ||
                Abs(place.Value.Distance - current.Distance) > TransitionBeatTolerance ||
                Abs(place.Value.Height - current.Height) > TransitionBeatTolerance ||
                Abs(place.Value.Width - current.Width) > TransitionBeatTolerance) return past;
        }
        return null;    // no earlier state differs
    }


    /// <summary>
    /// Whether a track is being heard with its placement from before its last move; lapses
    /// when the project changes.
    /// </summary>
    public bool HearingPreviousPlace
    {
        get => _previousPlace is var (_, _, generation) && generation == ProjectGeneration;
    }

    /// <summary>
    /// Hears a Mix Space track as it was before its last placement move, or stops doing so
    /// when <paramref name="on" /> is false. False when there is nothing to go back to.
    /// </summary>
    public bool HearPreviousPlace(ulong trackId, bool on)
    {
        if (!on)
        {
            _previousPlace = null;
            _previousView = null;
            _sync.Apply(Project);
            RaiseChanged();
            return true;
        }
        RequireMixSpaceTrack(trackId);
        // Nothing is set when there is no earlier differing state, and the current listening state
        // is kept.
        if (BeforeLastMove(trackId) is not { } before) return false;
        _previousPlace = (trackId, before, ProjectGeneration);
        _previousView = null;
        _sync.Apply(Project);
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// The project as heard through the previous-place listening state: the named track's
    /// volume, pan, sends (to tracks that still exist), devices, racks and automation from
    /// before its last placement move, everything else as now. Cached by project identity.
    /// </summary>
    private Project PreviousPlacePlaybackView(Project project)
    {
        if (!HearingPreviousPlace || _previousPlace is not var (trackId, past, _) ||
            past.FindTrack(trackId) is not { } then) return project;
        if (_previousView is var (source, view) && ReferenceEquals(source, project)) return view;
        view = project with
        {
            Tracks = [.. project.Tracks.Select(t => t.Id != trackId ? t : t with
            {
                VolumeDb = then.VolumeDb,
                Pan = then.Pan,
                Sends = then.Sends.Where(kv => project.FindTrack(kv.Key) is not null).ToImmutableDictionary(),
                Devices = then.Devices,
                Racks = then.Racks,
                Automation = then.Automation,
            })],
        };
        _previousView = (project, view);
        return view;
    }

    /// <summary>
    /// The Auto Mix log entry being heard, or null when the project is heard as it is; lapses
    /// when the project changes.
    /// </summary>
    public int? HearingAutoMixLog
    {
        get => _hearLog is (_, var generation, var index) && generation == ProjectGeneration ? index : null;
    }

    /// <summary>
    /// Hears an Auto Mix log entry instead of the project as it is. Null, or the entry already
    /// heard, returns to the project and gives false; an entry the Undo history can no longer
    /// reach throws.
    /// </summary>
    public bool HearAutoMixLog(int? index)
    {
        int? current = HearingAutoMixLog;
        // Any previous log audition is cleared first, so an invalid index that throws below leaves
        // nothing being heard.
        _hearLog = null;
        _hearLogView = null;
        // Choosing the entry already heard toggles it off.
        if (index is not { } i || i == current)
        {
            _sync.Apply(Project);
            RaiseChanged();
            return false;
        }
        if (!CanGoBackToAutoMixLog(i)) throw new InvalidOperationException("That step is no longer in the Undo history.");
        // The state is stored by value, so the audition still plays if the log changes later,
        // until the generation moves on.
        _hearLog = (_logStates[AutoMixLog[i]], ProjectGeneration, i);
        _sync.Apply(Project);
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// The project as it sounds while an Auto Mix log entry is heard: each track that existed
    /// then takes that state's volume, pan, mute, sends (to tracks that still exist), devices,
    /// racks, automation and channel, the master its volume, pan, devices, racks, channel and
    /// automation; everything else as now. Cached by project identity.
    /// </summary>
    private Project LogPlaybackView(Project project)
    {
        if (HearingAutoMixLog is not { } _ || _hearLog is not var (state, _, _)) return project;
        if (_hearLogView is var (source, view) && ReferenceEquals(source, project)) return view;
        Dictionary<ulong, TrackModel> then = state.Tracks.ToDictionary(t => t.Id);
        view = project with
        {
            Tracks = [.. project.Tracks.Select(t => then.TryGetValue(t.Id, out TrackModel v) ? t with
            {
                VolumeDb = v.VolumeDb,
                Pan = v.Pan,
                Mute = v.Mute,
                Sends = v.Sends.Where(kv => project.FindTrack(kv.Key) is not null).ToImmutableDictionary(),
                Devices = v.Devices,
                Racks = v.Racks,
                Automation = v.Automation,
                Channel = v.Channel,
            } : t)],
            Master = project.Master with
            {
                VolumeDb = state.Master.VolumeDb,
                Pan = state.Master.Pan,
                Devices = state.Master.Devices,
                Racks = state.Master.Racks,
                Channel = state.Master.Channel,
                Automation = state.Master.Automation,
            },
        };
        _hearLogView = (project, view);
        return view;
    }

    /// <summary>
    /// Replaces the Auto Mix problem markers with one marker per finding, most severe first and
    /// at most 32, named "Auto Mix: " plus its title (shortened to 60 characters). One undo
    /// step; returns the number of markers added.
    /// </summary>
    public int MarkAutoMixProblems()
    {
        AutoMixAnalysis analysis = AutoMix ?? throw new InvalidOperationException("Analyze the arrangement first.");
        // A stale analysis is refused just like a missing one.
        if (analysis.Stale) throw new InvalidOperationException("Analyze the arrangement first.");
        var heard = analysis.Findings.OrderByDescending(f => f.Severity).Select(f => (
                f, times: AutoMixFindingStretches(f) is { Count: > 0 } at
                    ? (ValueTuple<double, double>?)(at[0].Start, at[0].End) : null))
            .Where(p => p.times is not null).Take(32).ToList();
        using var _ = BeginUndoGroup(ProblemMarkersLabel);
        // Old problem markers are cleared inside the same undo group, so one undo restores them.
        ClearAutoMixProblemMarkers();
        foreach ((AutoMixFinding finding, (double First, double Second)? times) in heard)
        {
            // Titles longer than 60 become 57 characters plus "...", exactly 60 in all.
            string title = finding.Title.Length > 60 ? finding.Title[..57] + "..." : finding.Title;
            // Only the first time places the marker; the second is unused.
            AddMarker(ProblemMarkerPrefix + title, times!.Value.First);
        }
        return heard.Count;
    }
}
