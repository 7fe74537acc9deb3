/*
 * Part of the session object that moves and copies device racks within and between channels and
 * checks whether single-device moves break rack grouping. It also normalizes rack data across a
 * project, turns a recorded take's timing points into warp markers and a tempo map, and edits the
 * render queue and its render ranges. Every mutation goes through Update or UpdateDevices with a
 * label string. Validation always runs and throws ArgumentException before any update, so a
 * rejected edit leaves the project unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Moves a rack's devices as one block to the insertion index within the same channel, after
    /// checking the instrument, nesting and boundary rules.
    /// </summary>
    public void MoveRack(ulong trackId, ulong id, int index)
    {
        var rack = RequireRack(trackId, id);
        var all = DevicesOf(trackId);
        if (index < 0 || index > all.Count)
        {
            throw new ArgumentException("Rack position outside the chain.");
        }
        // The block holds the rack's devices in chain order, and start is the position of its
        // first device; the arithmetic below treats the block as contiguous.
        var start = all.FindIndex(device => rack.Devices.Contains(device.Id));
        var block = all.Where(device => rack.Devices.Contains(device.Id)).ToImmutableList();
        // Any index from start through start+count leaves the order unchanged: for a 3-device
        // block at 2, indices 2 to 5 return early.
        if (index >= start && index <= start + block.Count)
        {
            return;
        }
        if (rack.IsInstrument)
        {
            throw new ArgumentException("An instrument rack stays at the start of its channel.");
        }
        // A nested rack may land only strictly after its parent's first device and at most just
        // past its last device.
        if (rack.ParentRackId is { } parentId)
        {
            var parent = RequireRack(trackId, parentId);
            var parentStart = all.FindIndex(device => parent.Devices.Contains(device.Id));
            var parentEnd = all.FindLastIndex(device => parent.Devices.Contains(device.Id)) + 1;
            if (index <= parentStart || index > parentEnd)
            {
                throw new ArgumentException("Ungroup or transfer the nested rack before moving it outside its parent.");
            }
        }
        // Passing the moving rack lets its own ancestors be skipped, so a nested rack can move
        // inside its parent's span.
        RequireRackBoundary(trackId, index, movingRack: id);
        // Removing the block shifts later positions down: a 2-device block at 1 dropped at index 5
        // is reinserted at 3.
        var at = index > start ? index - block.Count : index;
        UpdateDevices(
            trackId,
            devices => devices.RemoveAll(device => rack.Devices.Contains(device.Id)).InsertRange(at, block),
            "Move Rack");
    }

    /// <summary>
    /// Throws when the index falls strictly inside any rack's span on the track. Placing at a
    /// rack's first or one-past-last position is allowed. A rack with no devices gives start -1 and
    /// never matches.
    /// </summary>
    private void RequireRackBoundary(ulong trackId, int index, ulong? movingRack = null)
    {
        var devices = DevicesOf(trackId);
        foreach (var rack in RacksOf(trackId))
        {
            // Skips racks that contain the moving rack, not racks it contains.
            if (movingRack is { } moving && IsRackWithin(trackId, moving, rack.Id))
            {
                continue;
            }
            var start = devices.FindIndex(device => rack.Devices.Contains(device.Id));
            var length = devices.Count(device => rack.Devices.Contains(device.Id));
            if (index > start && index < start + length)
            {
                throw new ArgumentException("Place the rack before or after another rack; group it explicitly to nest.");
            }
        }
    }

    /// <summary>
    /// Validates moving one device to a new index within its channel. Devices with a Source cannot
    /// change position. MIDI effects inside a parallel rack stay in their branch before its
    /// instrument. No move may cross any rack's first-to-last device span.
    /// </summary>
    private void CheckRackDeviceMove(ulong trackId, ulong deviceId, int index)
    {
        var all = DevicesOf(trackId);
        var current = all.FindIndex(device => device.Id == deviceId);
        if (all[current].Source is not null && index != current)
        {
            throw new ArgumentException("Move instruments between branch rows; their position before FX is fixed.");
        }
        if (DeviceTypes.FindBuiltIn(all[current].Type)?.Category == DeviceCategory.MidiEffect)
        {
            var deviceRack = RackOfDevice(trackId, deviceId);
            if (deviceRack is not null)
            {
                // Uses the device's own rack if parallel, otherwise the smallest enclosing
                // parallel rack by device count.
                var parallel = deviceRack.IsParallel
                    ? deviceRack
                    : RacksOf(trackId)
                        .Where(rack => rack.IsParallel && rack.Devices.Contains(deviceId))
                        .OrderBy(rack => rack.Devices.Count)
                        .FirstOrDefault();
                if (parallel is not null)
                {
                    var branch = parallel.Chains.Single(chain => chain.Devices.Contains(deviceId));
                    var instrument = all.FindIndex(device => branch.Devices.Contains(device.Id) && device.Source is not null);
                    // The target must be a device of the same branch, not the branch's own id, and
                    // before the branch's first Source device when there is one.
                    if (!branch.Devices.Contains(all[index].Id) || all[index].Id == branch.Id
                        || (instrument >= 0 && index >= instrument))
                    {
                        throw new ArgumentException("Reorder MIDI effects before the instrument in the same branch; use branch rows to move between branches.");
                    }
                }
            }
        }
        foreach (var rack in RacksOf(trackId))
        {
            var start = all.FindIndex(device => rack.Devices.Contains(device.Id));
            // The index of the rack's last device; the span checks below are inclusive.
            var last = all.FindLastIndex(device => rack.Devices.Contains(device.Id));
            // The device whose id equals the rack id must stay ahead of the rack's other devices,
            // so nothing inside the rack may move to or before it.
            if (rack.IsParallel && deviceId != rack.Id
                && index <= all.FindIndex(device => device.Id == rack.Id)
                && current >= start && current <= last)
            {
                throw new ArgumentException("The parallel rack controller stays before its branches.");
            }
            // Being inside the span before and after the move must agree, so a device can neither
            // leave nor enter a rack this way.
            if ((current >= start && current <= last) != (index >= start && index <= last))
            {
                throw new ArgumentException("Move the whole rack, transfer the device to another channel, or ungroup it first.");
            }
        }
    }

    /// <summary>
    /// Walks parent links upward from child's parent, returning true on reaching ancestor. The seen
    /// set stops the walk on a parent cycle. An unknown child returns false.
    /// </summary>
    public bool IsRackWithin(ulong trackId, ulong child, ulong ancestor)
    {
        var racks = RacksOf(trackId);
        var current = racks.Find(rack => rack.Id == child);
        var seen = new HashSet<ulong>();
        while (current?.ParentRackId is { } parent && seen.Add(parent))
        {
            if (parent == ancestor)
            {
                return true;
            }
            current = racks.Find(rack => rack.Id == parent);
        }
        return false;
    }

    /// <summary>
    /// True when any bypassed rack lists the device, whether it is the device's innermost rack or
    /// an enclosing one.
    /// </summary>
    public bool IsRackEffectivelyBypassed(ulong trackId, ulong deviceId)
        => RacksOf(trackId).Any(rack => rack.Bypass && rack.Devices.Contains(deviceId));

    /// <summary>
    /// Runs DeviceRacks.Normalize on every track and the master. Only tracks with an instrument
    /// pass true, and the master always passes false.
    /// </summary>
    private static Project NormalizeRacks(Project project)
    {
        var tracks = MapTracks(project.Tracks, track =>
        {
            var racks = DeviceRacks.Normalize(track.Racks, track.Devices, track.Instrument is not null);
            // Unchanged rack lists keep the original track instance, so the project is rebuilt
            // only when something differs.
            return racks == track.Racks ? track : track with { Racks = racks };
        });
        var masterRacks = DeviceRacks.Normalize(project.Master.Racks, project.Master.Devices, false);
        return tracks != project.Tracks || masterRacks != project.Master.Racks
            ? project with
            {
                Tracks = tracks,
                Master = masterRacks == project.Master.Racks ? project.Master : project.Master with { Racks = masterRacks },
            }
            : project;
    }

    /// <summary>
    /// Moves or copies a rack with its nested racks, automation lanes and modulations to another
    /// channel at the given index. Returns the rack's id on the destination.
    /// </summary>
    public ulong TransferRack(
        ulong trackId,
        ulong rackId,
        ulong toTrackId,
        int index,
        bool copy = false)
    {
        var rack = RequireRack(trackId, rackId);
        var target = DevicesOf(toTrackId);
        if (index < 0 || index > target.Count)
        {
            throw new ArgumentException("Rack position outside the chain.");
        }
        // A plain move within one channel is delegated. A copy to the same channel continues below
        // and inserts duplicates.
        if (!copy && trackId == toTrackId)
        {
            MoveRack(trackId, rackId, index);
            return rackId;
        }
        // An instrument rack needs a MIDI destination with no instrument and no Source device, and
        // must go at index 0.
        if (rack.IsInstrument)
        {
            var destination = Project.FindTrack(toTrackId);
            if (destination is null || destination.Type != TrackType.Midi
                || destination.Instrument is not null
                || Project.FindTrack(toTrackId).Devices.Any(device => device.Source is not null)
                || index != 0)
            {
                throw new ArgumentException("Drop an instrument rack at the start of a MIDI channel with no instrument.");
            }
        }
        var move = DevicesOf(trackId).Where(device => rack.Devices.Contains(device.Id)).ToImmutableList();
        if (move.Any(device => DeviceTypes.FindBuiltIn(device.Type)?.Category == DeviceCategory.MidiEffect)
            && Project.FindTrack(toTrackId)?.Type != TrackType.Midi)
        {
            throw new ArgumentException("This rack contains MIDI effects and requires a MIDI track.");
        }
        RequireRackBoundary(toTrackId, index);
        // Plugin states are captured first, and Project and the moved devices are re-read
        // afterwards so the copies carry what the capture wrote.
        CapturePluginStates(track => track.Id == trackId || track.Id == toTrackId, trackId == 0 || toTrackId == 0);
        var before = Project;
        move = DevicesOf(trackId).Where(device => rack.Devices.Contains(device.Id)).ToImmutableList();
        var next = toTrackId == 0 ? before.Master.NextDeviceId : before.FindTrack(toTrackId).NextDeviceId;
        // New ids come from the destination's counter in chain order: with next 10 and devices 4,
        // 7, 8 they become 10, 11, 12, and next ends at 13.
        var ids = move.ToDictionary(device => device.Id, _ => next++);
        var placed = move.Select(device => device with { Id = ids[device.Id] }).ToImmutableList();
        // The moved rack becomes top-level at the destination. Nested racks keep their parent
        // links and are remapped, with ids outside the map left as they are.
        var newRack = (rack with { ParentRackId = null }).Remap(id => ids[id]);
        var subracks = RacksOf(trackId).Where(r => r.Id != rackId && IsRackWithin(trackId, r.Id, rackId)).ToArray();
        var subIds = subracks.Select(r => r.Id).ToHashSet();
        var newRacks = subracks.Select(r => r.Remap(id => ids.TryGetValue(id, out var mapped) ? mapped : id)).ToImmutableList();
        // Only device-parameter lanes for moved devices are carried over, retargeted to the new
        // ids.
        var lanes = (trackId == 0 ? before.Master.Automation : before.FindTrack(trackId).Automation)
            .Where(lane => lane.Target.Kind == AutomationKind.DeviceParam && ids.ContainsKey(lane.Target.Id))
            .Select(lane => lane with { Target = lane.Target with { Id = ids[lane.Target.Id] } })
            .ToImmutableList();
        var nextMod = before.NextModulationId;
        // A copy duplicates modulations whose source and target both lie in the rack, with fresh
        // ids. A move retargets modulations aimed into the rack. Their source follows only when it
        // was also moved, otherwise it keeps pointing at the old track.
        var mods = copy
            ? before.Modulations.AddRange(before.Modulations.Where(m => m.TargetTrackId == trackId
                && ids.ContainsKey(m.TargetDeviceId)
                && m.SourceTrackId == trackId && ids.ContainsKey(m.SourceDeviceId))
                .Select(m => m with
                {
                    Id = nextMod++,
                    TargetTrackId = toTrackId, TargetDeviceId = ids[m.TargetDeviceId],
                    SourceTrackId = toTrackId, SourceDeviceId = ids[m.SourceDeviceId],
                }))
            : before.Modulations.Select(m => m.TargetTrackId == trackId && ids.ContainsKey(m.TargetDeviceId)
                ? m.SourceTrackId == trackId && ids.ContainsKey(m.SourceDeviceId)
                    ? m with { TargetTrackId = toTrackId, TargetDeviceId = ids[m.TargetDeviceId], SourceTrackId = toTrackId, SourceDeviceId = ids[m.SourceDeviceId] }
                    : m with { TargetTrackId = toTrackId, TargetDeviceId = ids[m.TargetDeviceId] }
                : m).ToImmutableList();
        Update(
            project =>
            {
                // The destination is built first. For a move, the source then loses the devices,
                // lanes, the rack, its subracks and any rack whose devices were all moved.
                var mapped = WithStrip(project, toTrackId, track => track with
                {
                    Devices = track.Devices.InsertRange(index, placed).ToImmutableList(),
                    Racks = track.Racks.Add(newRack).AddRange(newRacks),
                    Automation = track.Automation.AddRange(lanes),
                    NextDeviceId = next,
                });
                if (!copy)
                {
                    mapped = WithStrip(mapped, trackId, track => track with
                    {
                        Devices = track.Devices.RemoveAll(device => move.Any(moved => moved.Id == device.Id)).ToImmutableList(),
                        Automation = track.Automation.RemoveAll(lane => lane.Target.Kind == AutomationKind.DeviceParam && ids.ContainsKey(lane.Target.Id)),
                        Racks = track.Racks.RemoveAll(r => r.Id == rackId || subIds.Contains(r.Id) || r.Devices.All(id => ids.ContainsKey(id))),
                    });
                }
                return mapped with { Modulations = mods, NextModulationId = nextMod };
            },
            copy ? "Copy Rack" : "Move Rack to Channel");
        return newRack.Id;
    }

    /// <summary>
    /// Builds warp markers and a step tempo map from a take's timing points. Timing that is
    /// incomplete, overflowed, shorter than three points or longer than MaxChords yields neither.
    /// </summary>
    private static (ImmutableList<WarpMarker> Markers, TempoMapModel? TempoMap) RecordedTiming(RecordedTakeInfo take)
    {
        if (take.Overflow || take.TimingIncomplete)
        {
            return (ImmutableList<WarpMarker>.Empty, null);
        }
        var timing = take.Timing;
        if (timing is null || timing.Count < 3)
        {
            return (ImmutableList<WarpMarker>.Empty, null);
        }
        var duration = (double)take.Frames / take.SampleRate;
        var last = timing[timing.Count - 1];
        // The points must start at the take's start beat and zero seconds and end at its end beat
        // and duration. They must be finite, non-negative and strictly increasing in both beat and
        // seconds.
        if (timing.Count > MaxChords
            || Math.Abs(timing[0].Beat - take.StartBeat) > 1e-7
            || Math.Abs(timing[0].Seconds) > 1e-9
            || Math.Abs(last.Beat - take.EndBeat) > 1e-7
            || Math.Abs(last.Seconds - duration) > 1e-9
            || timing.Any(point => !double.IsFinite(point.Beat) || !double.IsFinite(point.Seconds) || point.Beat < 0 || point.Seconds < 0)
            || timing.Zip(timing.Skip(1)).Any(pair => pair.Second.Beat <= pair.First.Beat || pair.Second.Seconds <= pair.First.Seconds))
        {
            return (ImmutableList<WarpMarker>.Empty, null);
        }
        // Marker beats are relative to the take start, while tempo point beats below stay
        // absolute.
        var markers = timing.Select(point => new WarpMarker(point.Beat - take.StartBeat, point.Seconds)).ToImmutableList();
        var points = ImmutableList.CreateBuilder<TempoMapPoint>();
        ulong nextId = 1;
        for (var n = 0; n + 1 < timing.Count; n++)
        {
            // Tempo over each segment is beats times 60 over seconds: 2 beats in 1 second gives
            // 120.
            var rate = (timing[n + 1].Beat - timing[n].Beat) * 60 / (timing[n + 1].Seconds - timing[n].Seconds);
            // A rate outside 20 to 999 keeps the markers but drops the tempo map. The clamp only
            // trims rounding within the tolerance.
            if (rate is < 19.999999 or > 999.000001)
            {
                return (markers, null);
            }
            rate = Math.Clamp(rate, 20, 999);
            // When the take starts after beat 0, an extra point at 0 carries the first segment's
            // rate. The final timing point only closes the last segment and gets no tempo point of
            // its own.
            if (n == 0 && timing[n].Beat > 0)
            {
                points.Add(new TempoMapPoint(nextId++, 0, rate, TempoShape.Step, 1.0 / 3, null, 2.0 / 3, null));
            }
            points.Add(new TempoMapPoint(nextId++, timing[n].Beat, rate, TempoShape.Step, 1.0 / 3, null, 2.0 / 3, null));
        }
        return (markers, new TempoMapModel(true, points.ToImmutable(), nextId));
    }

    /// <summary>
    /// Validates the job, appends it to a queue capped at 64, and returns its position.
    /// </summary>
    public int AddRenderJob(RenderJob job)
    {
        if (Project.RenderQueue.Count >= 64)
        {
            throw new ArgumentException("The render queue holds at most 64 jobs.");
        }
        var valid = job.Validated();
        Update(p => p with { RenderQueue = p.RenderQueue.Add(valid) }, "Add Render Job");
        return Project.RenderQueue.Count - 1;
    }

    public void UpdateRenderJob(int index, RenderJob job)
    {
        RequireRenderJob(index);
        var valid = job.Validated();
        Update(p => p with { RenderQueue = p.RenderQueue.SetItem(index, valid) }, "Edit Render Job");
    }

    public void RemoveRenderJob(int index)
    {
        RequireRenderJob(index);
        Update(p => p with { RenderQueue = p.RenderQueue.RemoveAt(index) }, "Remove Render Job");
    }

    public void MoveRenderJob(int index, int to)
    {
        RequireRenderJob(index);
        if (to < 0 || to >= Project.RenderQueue.Count)
        {
            throw new ArgumentException("Target position is outside the render queue.");
        }
        if (to == index)
        {
            return;
        }
        Update(
            p =>
            {
                var moved = p.RenderQueue[index];
                // Removing before inserting makes `to` the final position: moving 0 to 2 in
                // [A,B,C] gives [B,C,A].
                return p with { RenderQueue = p.RenderQueue.RemoveAt(index).Insert(to, moved) };
            },
            "Move Render Job");
    }

    private void RequireRenderJob(int index)
    {
        if (index < 0 || index >= Project.RenderQueue.Count)
        {
            throw new ArgumentException($"No render job {index}.");
        }
    }

    /// <summary>
    /// Tracks with clips come first, followed by every return track.
    /// </summary>
    public static IReadOnlyList<TrackModel> DefaultStemTracks(Project project)
        => project.Tracks.Where(t => t.HasClips && t.Clips.Count > 0).Concat(project.Tracks.Where(t => t.Type == TrackType.Return)).ToList();

    /// <summary>
    /// The loop range lasts at least 0.25. A section comes from its marker and throws if the marker
    /// is gone. The default runs from 0 to the latest clip end, or 16 with no clips.
    /// </summary>
    public static (double Start, double End) RenderRange(Project project, RenderJob job) => job.Range switch
    {
        RenderRangeKind.Loop => (project.Loop.Start, Math.Max(project.Loop.Start + 0.25, project.Loop.End)),
        RenderRangeKind.Custom => (job.Start, job.End),
        RenderRangeKind.Section => project.Markers.FirstOrDefault(m => m.Id == job.SectionId && m.IsSection) is { } section
            ? (section.Start, section.End)
            : throw new ArgumentException($"Render job \"{job.Name}\": its section marker no longer exists."),
        _ => (
            0,
            Math.Max(
                0.25,
                project.Tracks.SelectMany(t => t.Clips).Select(c => c.End).DefaultIfEmpty(16).Max())
            ),
    };
}
