namespace AlsaFen.Core;

using System.Collections.Immutable;
using AutoMix;
using Model;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Writes each picked mix snapshot into the automation of the arrangement section the given beat falls in,
    /// ramping in from the level before and back out to the level after over <paramref name="fade"/> beats.
    /// </summary>
    /// <param name="parts">A beat inside each section and the name of the snapshot to apply there.</param>
    /// <param name="fade">How many beats each change ramps over.</param>
    public IReadOnlyList<(double Start, double End, string Snapshot)> ApplyMixSnapshotsToSections(
        IReadOnlyList<(double Beat, string Snapshot)> parts, double fade = 0.25)
    {
        // An empty list is rejected, so the result always names at least one section.
        if (parts.Count == 0)
            throw new ArgumentException("Give at least one section and its snapshot.");
        if (!double.IsFinite(fade) || fade < 0)
            throw new ArgumentException("The fade is a number of beats ≥ 0.");

        // Several beats in the same section collapse to one entry, and the later entry in the list
        // wins. The result is then ordered by section start, so each section is written at most
        // once, in beat order.
        var sections = parts
            .Select(p =>
            {
                var snapshot = this.FindSnapshot(p.Snapshot);
                var (start, end) = this.SectionAt(p.Beat)
                    ?? throw new ArgumentException("No section there: add markers to the arrangement.");
                return (Start: start, End: end, Snapshot: snapshot);
            })
            .GroupBy(s => s.Start)
            .Select(g => g.Last())
            .OrderBy(s => s.Start)
            .ToList();

        // The song end is read once, before any automation is edited.
        double songEnd = this.MasteringEnd;
        var project = this.Project;
        // All lanes of all tracks are edited inside one undo group, so a single undo removes the
        // whole application.
        using (this.BeginUndoGroup(SnapshotsToSectionsLabel))
        {
            foreach (var track in project.Tracks)
            {
                var lanes = new List<(AutomationTarget Target, double Fixed, Func<MixState, double> Read)>
                {
                    (AutomationTarget.Volume, track.VolumeDb, m => m.VolumeDb),
                    (AutomationTarget.Pan, track.Pan, m => m.Pan),
                };
                // A send that a snapshot does not store reads as -70 dB for that snapshot.
                foreach (var (sendId, sendDb) in track.Sends)
                    lanes.Add((AutomationTarget.Send(sendId), sendDb,
                        m => ImmutableDictionary.GetValueOrDefault(m.Sends, sendId, -70d)));

                foreach (var (target, fixedNow, read) in lanes)
                {
                    var found = track.FindLane(target);
                    // A disabled lane counts as no lane, so the current value falls back to the
                    // track's fixed setting.
                    var lane = found is { Enabled: true } ? found : null;
                    double Now(double beat) => lane?.ValueAt(beat, false, false) ?? fixedNow;

                    // Edits go to a copy of the points, which is written back only if at least one
                    // section changed it.
                    var points = lane?.Points.ToList() ?? new List<AutomationPoint>();
                    bool changed = false;
                    foreach (var (start, end, snapshot) in sections)
                    {
                        if (!snapshot.Tracks.TryGetValue(track.Id, out var state)) continue;

                        double wanted = read(state);
                        // The section is skipped when the value already matches near both its
                        // start and its end, within HoldGap. Both ends are checked because
                        // existing automation may move inside the section.
                        if (Math.Abs(wanted - Now(start)) < HoldGap
                            && Math.Abs(wanted - Now(Math.Max(start, end - TransitionBeatTolerance))) < HoldGap)
                            continue;

                        // The ramp is at most half the section, so the ramp in and the ramp out
                        // never overlap. With fade 0.25, a section from 16 to 16.2 gets a ramp of
                        // 0.1.
                        double ramp = Math.Min(fade, (end - start) / 2);
                        // The ramp start is kept at beat 0 or later.
                        double from = Math.Max(0, start - ramp);
                        // Now reads the lane as it was, not the edited list. So points added for
                        // earlier sections do not change the levels ramped from and back to.
                        double before = Now(from);
                        double after = Now(end);
                        // The 1e-9 margin also clears points that sit exactly on the ramp start or
                        // the section end.
                        points.RemoveAll(p => p.Beat >= from - 1e-9 && p.Beat <= end + 1e-9);
                        // At beat 0, or with no fade, there is no ramp-in point and the value
                        // jumps at the section start.
                        if (start > 0 && ramp > 0)
                            points.Add(new AutomationPoint(from, before, 0));
                        points.Add(new AutomationPoint(start, wanted, 0));
                        // For a section from 8 to 16 with fade 0.25, the points are 7.75 (old
                        // level), 8 and 15.75 (snapshot level) and 16 (following level). A section
                        // reaching the song end instead holds the snapshot level to its end.
                        if (end < songEnd && ramp > 0)
                        {
                            points.Add(new AutomationPoint(end - ramp, wanted, 0));
                            points.Add(new AutomationPoint(end, after, 0));
                        }
                        else
                        {
                            points.Add(new AutomationPoint(end, wanted, 0));
                        }
                        changed = true;
                    }

                    // Points are sorted by beat before they are written.
                    if (changed)
                        this.SetAutomationPoints(track.Id, target, points.OrderBy(p => p.Beat), SnapshotsToSectionsLabel);
                }
            }
        }

        return [.. sections.Select(s => (s.Start, s.End, s.Snapshot.Name))];
    }

    /// <summary>
    /// The speaker preset playback is heard through, or null when none is picked for the current project.
    /// </summary>
    public string? HearingSpeaker => this._speaker is (var name, var generation) && generation == this.ProjectGeneration ? name : null;

    /// <summary>Picks the speaker preset to monitor through, or none.</summary>
    /// <param name="speaker">The speaker preset's name; null to hear the project as it is.</param>
    public void SetMixSpeaker(string? speaker)
    {
        if (speaker is not null && !MixSpeakers.ContainsKey(speaker))
            throw new ArgumentException($"Unknown speaker '{speaker}': {string.Join(", ", MixSpeakers.Keys)}.");
        // Picking the speaker already heard is a no-op and raises no change.
        if (this.HearingSpeaker == speaker) return;

        this._speaker = speaker is not null ? (speaker, this.ProjectGeneration) : null;
        // The cached view is dropped so the next playback rebuilds it for the new speaker.
        this._speakerView = null;
        this._sync.Apply(this.Project, false);
        this.RaiseChanged();
    }

    /// <summary>The project as heard through the selected speaker: its EQ, and a mono utility for a mono speaker, added to the
    /// master chain. The last view is kept for the project it was built from.</summary>
    /// <param name="project">The project being translated.</param>
    private Project SpeakerPlaybackView(Project project)
    {
        var name = this.HearingSpeaker;
        if (name is null) return project;
        // The cached view is reused only for the very same project instance, by reference.
        if (this._speakerView is (var source, var view) && ReferenceEquals(source, project)) return view;

        var speaker = MixSpeakers[name];
        var parameters = ImmutableDictionary.CreateBuilder<string, double>();
        // All eight bands start off, so bands the preset does not list stay disabled.
        foreach (var band in Enumerable.Range(1, 8)) parameters[$"b{band}_on"] = 0;
        foreach (var (band, type, freq, gain, q) in speaker.Eq)
        {
            parameters[$"b{band}_on"] = 1;
            parameters[$"b{band}_type"] = type; parameters[$"b{band}_freq"] = freq;
            parameters[$"b{band}_gain"] = gain; parameters[$"b{band}_q"] = q;
        }
        var master = project.Master.Devices;
        // For a mono speaker, the mono utility is appended to the end of the master chain ahead of
        // the speaker EQ, so the EQ comes last.
        if (speaker.Mono) master = master.Add(new DeviceModel(TranslationMonoDeviceId, "utility", "Speaker Mono")
        {
            Params = ImmutableDictionary<string, double>.Empty.Add("mono", 1)
        });
        var eq = new DeviceModel(TranslationEqDeviceId, "eq8", $"Speaker: {speaker.Name}") { Params = parameters.ToImmutable() };
        master = master.Add(eq);
        var heard = project with { Master = project.Master with { Devices = master } };
        this._speakerView = (project, heard);
        return heard;
    }

    /// <summary>The stems of the latest listening that drop 6 dB or more on the given speaker, the worst first;
    /// empty when no current listening exists.</summary>
    /// <param name="speaker">Which speaker to listen through.</param>
    public IReadOnlyList<MixSpeakerLoss> MixSpeakerLosses(string speaker)
    {
        if (!MixSpeakers.TryGetValue(speaker, out var info))
            throw new ArgumentException($"Unknown speaker '{speaker}'.");
        // A listening from another project generation is treated as no listening.
        if (this._autoMixListenings.Count == 0 || this._autoMixGeneration != this.ProjectGeneration)
            return [];

        var listening = this.AutoMix is { Stale: false } analysis ? analysis.Listening : this._autoMixListenings[^1];
        // Silent stems and stems without a finite level are left out.
        var level = listening.Stems.Where(s => !s.Features.IsSilent && double.IsFinite(s.LevelLufs)).ToList();
        if (level.Count == 0)
            return [];

        // LUFS is converted to linear power, so -10 LUFS becomes 0.1.
        var power = level.ToDictionary(s => s.TrackId, s => Math.Pow(10, s.LevelLufs / 10));
        // The mix's own loss on the speaker: the stems' power through its band response against their power as they are.
        var mix = 10 * Math.Log10(level.Sum(s => power[s.TrackId] * Heard(s)) / level.Sum(s => power[s.TrackId]));

        // The share of a stem's power that the speaker's band response lets through.
        double Heard(AutoMixStem stem)
        {
            var shares = stem.Features.BandShares;
            double heard = 0;
            for (int i = 0; i < shares.Length && i < info.BandDb.Length; i++)
                heard += shares[i] * Math.Pow(10, info.BandDb[i] / 10);
            return heard;
        }

        // A stem's level through the speaker's band response, against the mix's.
        MixSpeakerLoss Loss(AutoMixStem stem)
        {
            double db = Math.Round(10 * Math.Log10(Math.Max(Heard(stem), 1e-12)) - mix, 1);
            return new MixSpeakerLoss(stem.TrackId, Project.FindTrack(stem.TrackId)?.Name ?? "", db);
        }
        var result = new List<MixSpeakerLoss>();
        result.AddRange(level.Select(Loss).Where(l => l.Db <= -6).OrderBy(l => l.Db));
        return result;
    }

    /// <summary>How many seconds of output to keep after the last clip on export.
    ///     Clears the setting when none is given.</summary>
    /// <param name="seconds">How many seconds to add after the last clip, up to a minute; clears the setting when none is given.</param>
    public void SetExportTail(double? seconds)
    {
        // Null clears the tail. NaN, infinities and values outside 0 to 60 are rejected.
        if (seconds is { } tail && (!double.IsFinite(tail) || tail is < 0 or > 60))
            throw new ArgumentException("The tail is 0 to 60 seconds.");

        // Setting the same value adds no undo step.
        if (this.Project.ExportTail == seconds) return;
        this.Update(p => p with { ExportTail = seconds }, ExportTailLabel);
    }

    /// <summary>The role the automix gave the track in Mix Space, if any.</summary>
    /// <param name="trackId">The track's id.</param>
    public AutoMixRole? MixSpaceRole(ulong trackId) => this.MixSpaceRoleOf(trackId);

    /// <summary>The track's level in the latest listening, or null when it was silent or no current listening exists.</summary>
    /// <param name="trackId">The track's id.</param>
    public double? MixSpaceLevelHeard(ulong trackId)
    {
        if (this._autoMixListenings.Count == 0 || this._autoMixGeneration != this.ProjectGeneration)
            return null;

        var listening = this.AutoMix?.Listening ?? this._autoMixListenings[^1];
        return listening.Stems.FirstOrDefault(s => s.TrackId == trackId && !s.Features.IsSilent)?.LevelLufs;
    }

    /// <summary>Writes the Mix Space picture as an SVG file.</summary>
    /// <param name="path">Where to write the file.</param>
    /// <param name="width">The picture's width in pixels.</param>
    /// <param name="height">The picture's height in pixels.</param>
    public void ExportMixSpaceSvg(string path, int width = 840, int height = 480)
    {
        if (width is < 100 or > 4000 || height is < 100 or > 4000)
            throw new ArgumentException("100 to 4000 pixels each way.");

        File.WriteAllText(path, MixSpaceSvg(width, height));
    }

    /// <summary>The tracks that can be placed in Mix Space: all but the return tracks.</summary>
    public IEnumerable<TrackModel> MixSpaceTracks => this.Project.Tracks.Where(t => !t.IsReturn);

    /// <summary>The track's last Mix Space device outside any rack, if it has one.</summary>
    /// <param name="trackId">The track's id.</param>
    public DeviceModel? MixSpaceDevice(ulong trackId)
    {
        var track = this.Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        // Devices that sit inside a rack are excluded by id, so only top-level Mix Space devices
        // count.
        var inRacks = track.Racks.SelectMany(r => r.Devices).ToHashSet();
        return track.Devices.LastOrDefault(d => d.Type == "mixspace" && !inRacks.Contains(d.Id));
    }

    /// <summary>Where the track sits in Mix Space; without a device, its pan gives the direction.</summary>
    /// <param name="trackId">The track's id.</param>
    public MixSpacePlacement MixSpacePlacementOf(ulong trackId)
    {
        var device = this.MixSpaceDevice(trackId);
        double P(string id, double fallback) => device?.Param(id) ?? fallback;

        // Pan is clamped to -1 to 1 and scaled by JumpDegrees, so a full left pan points to
        // -JumpDegrees.
        double azimuth = Math.Clamp(this.Project.FindTrack(trackId)!.Pan, -1, 1) * JumpDegrees;
        return new MixSpacePlacement(trackId, device?.Id, P("azimuth", azimuth), P("distance", MaxStrength), P("height", 0), P("width", 1));
    }

    /// <summary>The return track holding the Mix Space room, if there is one.</summary>
    public TrackModel? MixSpaceRoomTrack => this.Project.Returns.FirstOrDefault(t => t.Devices.Any(d => d.Type == "spaceroom"));

    /// <summary>Makes sure the track has a Mix Space device and the room exists, keeping the selection as it was.</summary>
    /// <param name="trackId">The track's id.</param>
    /// <returns>The Mix Space device's id.</returns>
    public ulong EnsureMixSpace(ulong trackId)
    {
        this.RequireMixSpaceTrack(trackId);
        // The selection is saved because creating the room or adding a device may change it.
        var selected = this.SelectedTrackId;
        if (this.MixSpaceRoomTrack is null)
            this.CreateMixSpaceRoom();

        ulong deviceId;
        if (this.MixSpaceDevice(trackId)?.Id is { } existing)
        {
            deviceId = existing;
        }
        else
        {
            deviceId = this.AddDevice(trackId, "mixspace", null, null, false);
            this.SetDeviceParam(trackId, deviceId, "on_channel", 1);
            // The new device starts at the direction the pan already gives, so placing the track
            // does not move its sound.
            this.SetDeviceParam(trackId, deviceId, "azimuth", Math.Clamp(this.Project.FindTrack(trackId)!.Pan, -1, 1) * JumpDegrees);
            this.SyncMixSpaceChannel(trackId, this.MixSpacePlacementOf(trackId));
        }

        if (this.SelectedTrackId != selected)
            this.SelectTrack(selected);
        return deviceId;
    }

    /// <summary>Carries a change of placement over to the track's volume, pan and room send.</summary>
    /// <param name="trackId">The track's id.</param>
    /// <param name="before">The placement before the change.</param>
    private void SyncMixSpaceChannel(ulong trackId, MixSpacePlacement before)
    {
        if (this.MixSpaceDevice(trackId) is not { } device || this.MixSpaceRoomTrack is not { } room) return;

        var track = this.Project.FindTrack(trackId)!;
        var placement = this.MixSpacePlacementOf(trackId);
        // A channel that is not driven by the device gets no room send. A missing or NaN
        // "on_channel" also counts as off.
        if (!(device.Param("on_channel") >= 0.5))
        {
            if (!track.Sends.TryGetValue(room.Id, out var sent) || !(Math.Abs(sent - 0) < 1e-9))
                this.SetSend(trackId, room.Id, 0);
            return;
        }

        bool distanceAutomated = this.MixSpacePlaceAutomated(trackId, ["distance", "height"]);
        // While distance or height is automated, the volume is left alone. Otherwise it changes by
        // the difference in direct gain between the old and new slant distances.
        double gain = distanceAutomated
            ? 0
            : MixSpaceLayout.DirectGainDb(MixSpaceLayout.SlantDistance(placement)) - MixSpaceLayout.DirectGainDb(MixSpaceLayout.SlantDistance(before));
        if (Math.Abs(gain) > 1e-9)
        {
            var volumeLane = track.FindLane(AutomationTarget.Volume);
            // An enabled volume lane is shifted as a whole instead of changing the fixed volume.
            if (volumeLane is { Enabled: true })
                this.SetAutomationPoints(trackId, AutomationTarget.Volume, OffsetVolumePoints(volumeLane.Points, gain), "Edit Automation");
            else
                this.SetTrackVolume(trackId, track.VolumeDb + gain);
        }

        double pan = Math.Clamp(placement.Azimuth / JumpDegrees, -1, 1);
        if (!this.MixSpacePlaceAutomated(trackId, ["azimuth"]))
        {
            var panLane = track.FindLane(AutomationTarget.Pan);
            if (panLane is { Enabled: true })
            {
                // The pan lane is shifted by the change in direction. The stored pan is also
                // updated so the two stay in step.
                double turn = pan - Math.Clamp(before.Azimuth / JumpDegrees, -1, 1);
                if (Math.Abs(turn) > 1e-9)
                    this.SetAutomationPoints(trackId, AutomationTarget.Pan, OffsetPanPoints(panLane.Points, turn), "Edit Automation");
                if (Math.Abs(pan - track.Pan) > 1e-9)
                    this.UpdateTrack(trackId, t => t with { Pan = pan }, "Set Pan");
            }
            else if (Math.Abs(pan - track.Pan) > 1e-9)
            {
                this.SetTrackPan(trackId, pan);
            }
        }

        // A missing "room" parameter counts as 1.
        double sendDb = MixSpaceLayout.ChannelSendDb(MixSpaceLayout.SlantDistance(placement), device.Param("room") ?? 1);
        // While distance or height is automated, the room send is not touched.
        if (!distanceAutomated && (!track.Sends.TryGetValue(room.Id, out var current) || !(Math.Abs(current - sendDb) < 1e-9)))
            this.SetSend(trackId, room.Id, sendDb);
    }

    /// <summary>Shifts every pan point by <paramref name="turn"/>, kept within -1 to 1.</summary>
    internal static IEnumerable<AutomationPoint> OffsetPanPoints(IEnumerable<AutomationPoint> points, double turn)
        => points.Select(p => p with { Value = Math.Clamp(p.Value + turn, -1, 1) });

    /// <summary>Adds the return track that holds the Mix Space room.</summary>
    private ulong CreateMixSpaceRoom()
    {
        ulong room = this.CreateTrack(TrackType.Return, null);
        this.RenameTrack(room, "Mix Space Room");
        this.AddDevice(room, "spaceroom", null, null, false);
        return room;
    }

    /// <summary>The track with the given id, which must not be a return track.</summary>
    /// <param name="trackId">The track's id.</param>
    private TrackModel RequireMixSpaceTrack(ulong trackId)
    {
        var track = this.Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (track.IsReturn)
            throw new ArgumentException("Return tracks have no place in Mix Space.");
        return track;
    }

    /// <summary>Moves the track in Mix Space; values left out stay as they are, the others are clamped to their range.</summary>
    /// <param name="trackId">The track's id.</param>
    /// <param name="azimuth">The direction in degrees, -90 to 90.</param>
    /// <param name="distance">The distance, 0.5 to 40.</param>
    /// <param name="height">The height, -2 to 4.</param>
    /// <param name="width">The width, 0 to 2.</param>
    public MixSpacePlacement SetMixSpacePosition(ulong trackId, double? azimuth, double? distance, double? height = null, double? width = null)
    {
        this.RequireMixSpaceTrack(trackId);
        // Non-finite values are rejected before clamping, so NaN never reaches a device parameter.
        foreach (var value in new[] { azimuth, distance, height, width })
            if (value is { } given && !double.IsFinite(given))
                throw new ArgumentException("Mix Space values must be numbers.");

        // Creating the device, moving it and syncing the channel are undone as one step.
        using (this.BeginUndoGroup(MixSpacePositionLabel))
        {
            ulong device = this.EnsureMixSpace(trackId);
            void Set(string id, double? value, double current, double min, double max)
            {
                if (value is not { } given) return;
                double clamped = Math.Clamp(given, min, max);
                if (Math.Abs(clamped - current) > 1e-9)
                    this.SetDeviceParam(trackId, device, id, clamped);
            }

            // The before state is read after EnsureMixSpace, so a device created just now counts
            // with its starting values.
            var before = this.MixSpacePlacementOf(trackId);
            Set("azimuth", azimuth, before.Azimuth, -90, JumpDegrees);
            Set("distance", distance, before.Distance, 0.5, 40);
            Set("height", height, before.Height, -2, 4);
            Set("width", width, before.Width, 0, 2);
            this.SyncMixSpaceChannel(trackId, before);
            this.FollowLeader(trackId);
        }

        return this.MixSpacePlacementOf(trackId);
    }

    /// <summary>Puts the track back at the default Mix Space position, if it has a Mix Space device.</summary>
    /// <param name="trackId">The track's id.</param>
    public void ResetMixSpacePosition(ulong trackId)
    {
        this.RequireMixSpaceTrack(trackId);
        if (this.MixSpaceDevice(trackId) is null) return;

        using (this.BeginUndoGroup("Reset Mix Space Position"))
            this.SetMixSpacePosition(trackId, 0, MaxStrength, 0, 1);
    }
}
