/*
 * Manages automation lanes stored on session (launcher) clips. It edits and enables their points,
 * works out whether playback automation currently drives a target, and records live values into
 * the playing clip. It also fits, slices, prunes and moves lanes between tracks, and copies them
 * into the arrangement. Edits go through UpdateSessionClip or SetAutomationPoints with a label
 * naming the edit. The _overridden, _sessionAutomationWrite and _syncedSidechains fields carry
 * state between calls. Sidechain settings are read, validated, flattened into engine descriptors
 * and sent to the engine only when they change.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    public void SetSessionAutomationPoints(ulong trackId, ulong sceneId, AutomationTarget target,
        IEnumerable<AutomationPoint> points, string label = "Edit Clip Automation")
    {
        var clip = RequireSessionClip(trackId, sceneId);
        var range = AutomationRange(trackId, target);
        var list = points.ToList();
        // Any null point, any point outside the inclusive range from 0 to the clip length, or any
        // non-finite value rejects the whole set before anything changes; with a clip length of 4,
        // a beat of 4.0 passes and 4.01 throws.
        if (list.Any(p => p is null || !double.IsFinite(p.Beat) || p.Beat < 0 || p.Beat > clip.Clip.Length
            || !double.IsFinite(p.Value) || !double.IsFinite(p.Curve)))
            throw new ArgumentException("Clip automation points must be inside the clip with finite values.");
        // Values are clamped to the target's range and rounded only after clamping on stepped
        // targets, so with range 0..10, 10.6 becomes 10 and 3.4 becomes 3; curves are clamped to
        // [-1, 1].
        var sorted = AutomationLane.Sort(list.Select(p => p with
        {
            Value = range.Stepped ? Math.Round(Math.Clamp(p.Value, range.Min, range.Max)) : Math.Clamp(p.Value, range.Min, range.Max),
            Curve = Math.Clamp(p.Curve, -1, 1)
        }));
        var automation = clip.Automation;
        int i = automation.FindIndex(l => l.Target == target);
        // An empty point set removes the lane, and when there is no lane to remove the method
        // returns without issuing an edit.
        if (sorted.Count == 0)
        {
            if (i < 0) return;
            automation = automation.RemoveAt(i);
        }
        else
        {
            // Identical points return early so no redundant labelled edit is recorded; a new lane
            // starts enabled, while a replaced lane keeps its previous Enabled flag.
            if (i >= 0 && automation[i].Points.SequenceEqual(sorted)) return;
            var lane = new AutomationLane(target, sorted) { Enabled = i < 0 || automation[i].Enabled };
            automation = i < 0 ? automation.Add(lane) : automation.SetItem(i, lane);
        }
        UpdateSessionClip(trackId, sceneId, clip with { Automation = automation }, label);
    }

    public void SetSessionAutomationEnabled(ulong trackId, ulong sceneId, AutomationTarget target, bool enabled)
    {
        var clip = RequireSessionClip(trackId, sceneId);
        int i = clip.Automation.FindIndex(l => l.Target == target);
        if (i < 0) return;
        // The override entry is only removed when enabling, because of short-circuiting; disabling
        // leaves it in place. A removed override forces the update even if the lane was already
        // enabled, and _sync is told afterwards.
        bool revert = enabled && _overridden.Remove((trackId, target));
        if (clip.Automation[i].Enabled == enabled && !revert) return;
        UpdateSessionClip(trackId, sceneId, clip with
        {
            Automation = clip.Automation.SetItem(i, clip.Automation[i] with { Enabled = enabled })
        }, "Enable/Bypass Clip Automation");
        if (revert) _sync.SetAutomationEnabled(trackId, target, true);
    }

    public bool IsSessionAutomationActive(ulong trackId, AutomationTarget target)
    {
        // Nothing is active while the transport is stopped or while the track/target pair is
        // overridden.
        var t = _engine.GetTransportState();
        if (!t.Playing || IsAutomationOverridden(trackId, target)) return false;
        var playing = PlayingSessionClip(trackId);
        // An enabled playing session clip with an enabled lane for the target wins; otherwise the
        // first enabled arrangement clip covering the transport beat in [Start, End) decides.
        if (playing is { Clip: { Clip: { Enabled: true } } session } && session.Automation.Any(l => l.Target == target && l.Enabled))
            return true;
        var track = Project.FindTrack(trackId);
        if (track is not null && track.HasClips)
        {
            var ac = track.Clips.FirstOrDefault(c => c.Enabled && t.Beat >= c.Start && t.Beat < c.End);
            if (ac is not null) return ac.Envelopes.Any(l => l.Target == target && l.Enabled);
        }
        return false;
    }
    private (ulong id, SessionClipModel Clip, double local)? PlayingSessionClip(ulong trackId)
    {
        var track = Project.FindTrack(trackId);
        if (track is null || !track.HasClips) return null;
        var state = _engine.GetLauncherState(trackId);
        if (state.Playing < 0 || state.Playing >= Project.Scenes.Count) return null;
        var id = Project.Scenes[state.Playing].Id;
        var clip = track.SessionClips.GetValueOrDefault(id);
        return clip is null ? null : (id, clip, clip.Loop ? state.Position % clip.Clip.Length : Math.Min(state.Position, clip.Clip.Length));
    }
    private void WriteSessionAutomation(ulong trackId, (ulong id, SessionClipModel clip, double local) playing,
        AutomationTarget target, double value)
    {
        // The last written beat is remembered per track, clip and target, so successive writes
        // during one pass erase what lies between them.
        var key = (trackId, playing.clip.Clip.Id, target);
        double beat = playing.local;
        var current = playing.clip.Automation.Find(l => l.Target == target)?.Points ?? ImmutableList<AutomationPoint>.Empty;
        // A write is continuing only when the previous beat is not after this one; after a loop
        // wraps, the beat drops and the write starts afresh.
        bool continuing = _sessionAutomationWrite.TryGetValue(key, out double previous) && previous <= beat;
        double from = continuing ? previous : beat;
        bool coalesce = continuing && beat - previous < 1.0 / 64;
        // Points in [from, beat] are erased except the one at from, which is kept unless writes
        // are under 1/64 beat apart. Previous 2.0 and beat 3.0 keep 2.0 and replace (2, 3];
        // previous 2.0 and beat 2.01 drop 2.0 as well, so fast writes replace each other.
        var points = current.Where(p => p.Beat < from || p.Beat > beat || (!coalesce && p.Beat == from && from < beat)).ToList();
        points.Add(new AutomationPoint(beat, value, 0));
        _sessionAutomationWrite[key] = beat;
        // The override is cleared here, so SetSessionAutomationEnabled below sees no revert and
        // this method informs _sync itself.
        bool recovering = _overridden.Remove((trackId, target));
        SetSessionAutomationPoints(trackId, playing.id, target, points, "Record Clip Automation");
        SetSessionAutomationEnabled(trackId, playing.id, target, true);
        if (recovering) _sync.SetAutomationEnabled(trackId, target, true);
    }
    internal double SessionAutomationValue(ulong trackId, AutomationLane lane, double beat)
    {
        // Only device parameter targets look up parameter info; non-float kinds and logarithmic
        // parameters with a positive minimum set ValueAt's flags, and a null result reads as 0.
        var info = lane.Target.Kind == AutomationKind.DeviceParam
            ? DeviceParameters(trackId, lane.Target.Id).FirstOrDefault(p => p.Id == lane.Target.Param) : null;
        return lane.ValueAt(beat, info is { Kind: not DeviceParamKind.Float },
            info is { Logarithmic: true, Min: > 0 }) ?? 0;
    }
    private ImmutableList<AutomationLane> FitSessionAutomation(ulong trackId, SessionClipModel clip, double length) =>
        clip.Automation.Select(l => l.Points.All(p => p.Beat <= length) ? l : SliceAutomation(trackId, l, 0, length)).ToImmutableList();
    private static Project PruneSessionAutomation(Project project)
    {
        for (int i = 0; i < project.Tracks.Count; i++)
        {
            var track = project.Tracks[i];
            var clips = track.SessionClips;
            foreach (var (id, clip) in track.SessionClips)
            {
                // Drops lanes whose device is no longer in the track's device list or whose send
                // names a track that is not a return track. Send levels for missing return tracks
                // are dropped too; reference comparisons rebuild only changed clips and tracks.
                var automation = clip.Automation.RemoveAll(l => l.Target.Kind switch
                {
                    AutomationKind.DeviceParam => track.Devices.All(d => d.Id != l.Target.Id),
                    AutomationKind.Send => !project.Tracks.Any(t => t.IsReturn && t.Id == l.Target.Id),
                    _ => false
                });
                var sends = clip.SendsDb.RemoveRange(clip.SendsDb.Keys.Where(id => !project.Tracks.Any(t => t.IsReturn && t.Id == id)));
                if (automation != clip.Automation || sends != clip.SendsDb)
                    clips = clips.SetItem(id, clip with { Automation = automation, SendsDb = sends });
            }
            if (clips != track.SessionClips) project = project with { Tracks = project.Tracks.SetItem(i, track with { SessionClips = clips }) };
        }
        return project;
    }
    private AutomationLane SliceAutomation(ulong trackId, AutomationLane lane, double from, double to)
    {
        // The slice is rebased to start at 0, with the lane's value at from as its first point,
        // the points in [from, to) shifted, and the value at to as its last point.
        var list = new List<AutomationPoint> { new(0, SessionAutomationValue(trackId, lane, from), 0) };
        list.AddRange(lane.Points.Where(p => p.Beat >= from && p.Beat < to).Select(p => p with { Beat = p.Beat - from }));
        list.Add(new AutomationPoint(to - from, SessionAutomationValue(trackId, lane, to), 0));
        for (int i = 0; i + 1 < list.Count; i++)
        {
            // Each curve is rescaled by the new segment length over the length of the original
            // segment containing that position. Points 0 and 4 with curve 0.8, sliced from 1 to 3,
            // give 0.8*(2-0)/(4-0) = 0.4; positions past the last point or before the first get 0.
            double at = from + list[i].Beat;
            int n = lane.Points.FindLastIndex(p => p.Beat <= at);
            double curve = n >= 0 && n + 1 < lane.Points.Count && lane.Points[n + 1].Beat > at
                ? lane.Points[n].Curve * (list[i + 1].Beat - list[i].Beat) / (lane.Points[n + 1].Beat - lane.Points[n].Beat) : 0;
            list[i] = list[i] with { Curve = curve };
        }
        return lane with { Points = list.ToImmutableList() };
    }
    private static AutomationTarget? TransferTarget(TrackModel source, TrackModel target, AutomationTarget automation, bool sameProject)
    {
        // Sends stay only within the same project, and targets that are not device parameters pass
        // unchanged.
        if (automation.Kind == AutomationKind.Send) return sameProject ? automation : null;
        if (automation.Kind != AutomationKind.DeviceParam) return automation;
        // Id 0 passes only when both instruments have the same type, which includes both being
        // absent.
        if (automation.Id == 0) return source.Instrument?.Type == target.Instrument?.Type ? automation : null;
        if (automation.Id == ulong.MaxValue - 1 || automation.Id == ulong.MaxValue - 2) return automation;
        int index = source.Devices.FindIndex(d => d.Id == automation.Id);
        if (index < 0) return null;
        if (sameProject && source.Id == target.Id) return automation;
        // Other devices are matched by position, so the target track needs a device of the same
        // type at the same index, whose id replaces the source id.
        return index < target.Devices.Count && source.Devices[index].Type == target.Devices[index].Type
            ? automation with { Id = target.Devices[index].Id } : null;
    }
    private static ImmutableList<AutomationLane> TransferAutomation(TrackModel source, TrackModel target,
        IEnumerable<AutomationLane> lanes, bool sameProject, double ratio = 1) =>
        lanes.Select(l => TransferTarget(source, target, l.Target, sameProject) is { } moved
            ? l with { Target = moved, Points = ratio == 1 ? l.Points : l.Points.Select(p => p with { Beat = p.Beat * ratio }).ToImmutableList() }
            : null).OfType<AutomationLane>().ToImmutableList();
    /// <summary>Recorded clip automation is copied as ordinary time-stamped points, replacing the
    /// destination window while preserving neighouring timeline/manual lanes.</summary>
    private void BakeSessionAutomation(ulong targetId, double at, double length, ImmutableList<AutomationLane> lanes)
    {
        // Only enabled lanes that have points are copied.
        foreach (var lane in lanes.Where(l => l.Enabled && l.Points.Count > 0))
        {
            var existing = FindLane(targetId, lane.Target);
            // A missing or disabled arrangement lane is replaced by a flat lane whose single point
            // takes the session lane's value at beat 0.
            var destination = existing is { Enabled: true } ? existing
                : new AutomationLane(lane.Target, [new AutomationPoint(0, SessionAutomationValue(targetId, lane, 0), 0)]);
            var before = SliceAutomation(targetId, destination, 0, at).Points;
            // The window [at, at + length) is replaced. With at 8 and length 4, clip points 0..4
            // land on 8..12, and the part of the destination after beat 12 is sliced out and
            // shifted back to start at 12.
            var after = SliceAutomation(targetId, destination, at + length, Math.Max(at + length, destination.Points[^1].Beat)).Points;
            SetAutomationPoints(targetId, lane.Target,
                before.Concat(lane.Points.Select(p => p with { Beat = at + p.Beat })).Concat(after.Select(p => p with { Beat = at + length + p.Beat })),
                "Copy Clip Automation to Arrangement");
        }
    }

    public SidechainModel? DeviceSidechain(ulong trackId, ulong deviceId)
    {
        // Channel devices have no sidechain. Device id 0 stands for the track's instrument, and
        // track 0 reports none for it.
        if (ChannelModel.IsChannelDevice(deviceId)) return null;
        return deviceId == 0 ? trackId == 0 ? null : Project.FindTrack(trackId)?.Instrument?.Sidechain : RequireDevice(trackId, deviceId).Sidechain;
    }
    public void SetDeviceSidechain(ulong trackId, ulong deviceId, SidechainModel? sidechain)
    {
        if (ChannelModel.IsChannelDevice(deviceId) || (deviceId == 0 && trackId == 0))
            throw new ArgumentException("Only audio effects with a detector and Psy Bass accept a sidechain.");
        string type = deviceId == 0 ? RequireInstrument(trackId).Type : RequireDevice(trackId, deviceId).Type;
        if (!DeviceTypes.AcceptsSidechain(type)) throw new ArgumentException($"{DeviceTypes.DefaultName(type)} has no sidechain input.");
        if (sidechain is not null)
        {
            // Checks run in order: no self-source, a non-zero existing source track, then a finite
            // gain, which is clamped to ±24 dB, so 30 becomes 24.
            if (sidechain.SourceTrackId == trackId) throw new ArgumentException("A device cannot use its own track as a sidechain.");
            if (sidechain.SourceTrackId == 0 || Project.FindTrack(sidechain.SourceTrackId) is null) throw new ArgumentException("Choose an existing track as the sidechain source.");
            if (!double.IsFinite(sidechain.GainDb)) throw new ArgumentException("Sidechain gain must be a number.");
            sidechain = sidechain with { GainDb = Math.Clamp(sidechain.GainDb, -24, 24) };
        }
        // The edit is issued only when the new value differs from the stored one.
        if (deviceId == 0) { if (RequireInstrument(trackId).Sidechain != sidechain) UpdateTrack(trackId, t => t with { Instrument = t.Instrument with { Sidechain = sidechain } }, sidechain is null ? "Remove Sidechain" : "Set Sidechain"); }
        else if (RequireDevice(trackId, deviceId).Sidechain != sidechain) UpdateDevices(trackId, list => MapList(list, d => d.Id != deviceId ? d : d with { Sidechain = sidechain }), sidechain is null ? "Remove Sidechain" : "Set Sidechain");
    }
    public static IReadOnlyList<SidechainDesc> SidechainsOf(Project project)
    {
        var list = new List<SidechainDesc>();
        foreach (var track in project.Tracks)
        {
            if (track.Instrument is { Sidechain: { } instrument } && DeviceTypes.AcceptsSidechain(track.Instrument.Type))
                list.Add(new SidechainDesc(track.Id, 0, instrument.SourceTrackId, (SidechainTap)instrument.Point, (float)Math.Pow(10, instrument.GainDb / 20)));
            add(track.Id, track.Devices);
        }
        // Master devices are listed with owner 0.
        add(0, project.Master.Devices);
        return list;
        void add(ulong owner, ImmutableList<DeviceModel> devices)
        {
            foreach (var device in devices)
                if (device.Sidechain is { } sidechain && DeviceTypes.AcceptsSidechain(device.Type))
                    list.Add(new SidechainDesc(owner, device.Id, sidechain.SourceTrackId, (SidechainTap)sidechain.Point, (float)Math.Pow(10, sidechain.GainDb / 20)));
        }
    }
    private void SyncSidechains()
    {
        var desired = SidechainsOf(Project);
        // The engine is called only when the list differs element by element from the last one
        // sent, and the first call always sends because nothing is stored yet.
        if (_syncedSidechains is { } previous && previous.SequenceEqual(desired)) return;
        _engine.SetSidechains(desired);
        _syncedSidechains = desired;
    }

    public IReadOnlyList<double> SlicePoints(ulong trackId, ulong clipId, SliceMode mode, double gridBeats = 0.25,
        double sensitivity = 0.5) =>
        SlicePoints(trackId, clipId, new SliceShuffleOptions { Mode = mode, GridBeats = gridBeats, Sensitivity = sensitivity });
}
