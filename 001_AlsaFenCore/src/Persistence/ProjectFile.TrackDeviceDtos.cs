/*
 * Converts a project's tracks and their devices into serializable DTOs, and rebuilds device models
 * from DTOs on load. Media paths are made relative to the bundle with RelativeIfInside when saving
 * and resolved again with ResolvePath when loading. Opaque plugin state goes through StateFile
 * under a per-owner key into the states dictionary; when states is null, it is also inlined as
 * base64 StateData. On both sides, device state passes through DeviceMedia.Remap so that paths
 * inside it follow the same conversion.
 */
using System.Collections.Immutable;
using System.Linq;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Persistence;

public static partial class ProjectFile {
    /// <summary>The tracks of a ToDto snapshot (model → DTO, no disk I/O).</summary>
    private static List<TrackDto> TrackDtos(Project p, TransportSettings t, string? bundlePath, Dictionary<string, byte[]>? states) {
        // Unset or default values are written as null rather than false, zero or empty, and
        // unknown enum values fall back to "audio" or "auto". An Output of ulong.MaxValue means no
        // output, so it is stored as Output 0 with OutputNone true. The follow offsets are dropped
        // when there is no follow target or when they sit at their defaults (azimuth 0, distance
        // 1, lag 0). Session clips are sorted by scene id to give a stable order. A frozen track
        // is saved by running the full ToDto on a default project that holds its source track,
        // mappings, modulations and the current tempo.
        var tracks = p.Tracks.Select(tr => new TrackDto {
            Id = tr.Id, Type = tr.Type switch { TrackType.Midi => "midi", TrackType.Return => "return", TrackType.Group => "group", _ => "audio" }, Name = tr.Name,
            Color = tr.Color, VolumeDb = tr.VolumeDb, Pan = tr.Pan, Output = tr.Output == ulong.MaxValue ? 0 : tr.Output, OutputNone = tr.Output == ulong.MaxValue,
            Mute = tr.Mute, Solo = tr.Solo, Arm = tr.Arm,
            Monitor = tr.Monitor switch { MonitorMode.Off => "off", MonitorMode.In => "in", _ => "auto" },
            Instrument = tr.Instrument is not {} ins ? null : new InstrumentDto {
                Type = ins.Type, Params = ins.Params.Count > 0 ? new(ins.Params) : null,
                Sample = ins.SamplePath is { } sample ? RelativeIfInside(sample, bundlePath) : null,
                Pads = ins.PadSamples.Count > 0 ? ins.PadSamples.ToDictionary(kv => kv.Key, kv => RelativeIfInside(kv.Value, bundlePath)) : null,
                Name = ins.Name,
                State = StateFile(ins.State, tr.Id + "-instrument", states),
                StateData = states == null && ins.State is { } bytes ? Convert.ToBase64String(bytes) : null,
                Isolated = ins.Isolated ? true : null,
                SidechainTrack = ins.Sidechain?.SourceTrackId, SidechainPoint = ins.Sidechain?.Point.ToString(), SidechainGain = ins.Sidechain?.GainDb,
            },
            Clips = tr.Clips.Count == 0 ? null : tr.Clips.Select(c => ToClipDto(c, bundlePath)).ToList(),
            TakeLanes = tr.TakeLanes.Count == 0 ? null : [.. tr.TakeLanes.Select(l => new TakeLaneDto {
                Id = l.Id, Name = l.Name, Tempo = l.Tempo, TempoMap = l.TempoMap,
                Clips = [.. l.Clips.Select(c => ToClipDto(c, bundlePath))],
            })],
            NextTakeId = tr.NextTakeId,
            Sends = tr.Sends.Count > 0 ? new(tr.Sends) : null, PreFader = tr.PreFader, Automation = AutomationDtos(tr.Automation),
            Channel = ChannelDtoOf(tr.Channel),
            ClipEffects = DeviceDtos(tr.ClipEffects, $"{tr.Id}", states, bundlePath),
            Disabled = tr.Disabled ? true : null,
            Hidden = tr.Hidden ? true : null,
            MixRole = tr.MixRole,
            MixPlane = tr.MixPlane, MixLocked = tr.MixLocked ? true : null,
            SpacePinned = tr.SpacePinned ? true : null,
            SpaceLink = tr.SpaceLink,
            MixLockParts = tr.MixLockParts == 0 ? null : tr.MixLockParts,
            SpaceLinkMotionOff = tr.SpaceLinkMotionOff ? true : null,
            SpaceFollow = tr.SpaceFollow,
            SpaceFollowAzimuth = tr.SpaceFollow is null || tr.SpaceFollowAzimuth == 0 ? null : tr.SpaceFollowAzimuth,
            SpaceFollowDistance = tr.SpaceFollow is null || tr.SpaceFollowDistance == 1 ? null : tr.SpaceFollowDistance,
            SpaceFollowLag = tr.SpaceFollow is null || tr.SpaceFollowLag == 0 ? null : tr.SpaceFollowLag,
            Alternatives = tr.Alternatives.Count == 0 ? null : [.. tr.Alternatives.Select(a => new TrackAlternativeDto {
                Id = a.Id, Name = a.Name, Clips = a.Clips.Count == 0 ? null : [.. a.Clips.Select(c => ToClipDto(c, bundlePath))] })],
            ActiveAlternative = tr.ActiveAlternative, NextAlternativeId = tr.NextAlternativeId,
            SessionClips = tr.SessionClips.Count == 0 ? null : [.. tr.SessionClips.OrderBy(kv => kv.Key).Select(kv => new SessionClipDto {
                SceneId = kv.Key, Clip = ToClipDto(kv.Value.Clip, bundlePath),
                Mode = kv.Value.Mode.ToString().ToLowerInvariant(), Quantization = kv.Value.Quantization, Loop = kv.Value.Loop,
                Follow = kv.Value.Follow is { } follow ? new FollowDto {
                    Time = follow.Time, A = follow.A.ToString().ToLowerInvariant(), B = follow.B.ToString().ToLowerInvariant(),
                    ChanceA = follow.ChanceA, JumpA = follow.JumpA, JumpB = follow.JumpB } : null,
                Automation = AutomationDtos(kv.Value.Automation), Sends = kv.Value.SendsDb.Count > 0 ? new(kv.Value.SendsDb) : null })],
            Frozen = tr.Frozen is not {} frozen ? null : ToDto(Project.CreateDefault() with { Tempo = p.Tempo,
                Tracks = [frozen.Source], MidiMappings = frozen.Mappings, Modulations = frozen.Modulations }, t, bundlePath, states),
            InputChannel = tr.InputChannel, InputChannels = tr.InputChannels,
            MidiInputChannel = tr.MidiInputChannel, MidiInputPortId = tr.MidiInputPortId, MidiInputPortName = tr.MidiInputPortName,
            Devices = DeviceDtos(tr.Devices, $"{tr.Id}", states, bundlePath), Racks = tr.Racks.Count == 0 ? null : [.. tr.Racks],
            NextDeviceId = tr.NextDeviceId,
            TuningRetune = tr.TuningRetune == 0 ? null : tr.TuningRetune.ToString(),
            TuningBendRange = tr.TuningBendRange,
        }).ToList();
        // ToList has already run the Select, so every StateFile call for these tracks has finished
        // before the list is returned.
        return tracks; }

    /// <summary>
    /// Each device's state key is "{owner}-{deviceId}", for example owner "7" and device 3 give
    /// "7-3". The Remap of the state is computed once for State and again for StateData.
    /// </summary>
    private static List<DeviceDto>? DeviceDtos(ImmutableList<DeviceModel> devices, string owner,
        Dictionary<string, byte[]>? states, string? bundlePath) {
        // An empty device list is saved as null, like the other empty collections here.
        if (devices.Count == 0) return null;
        return [.. devices.Select(d => new DeviceDto { Id = d.Id, Type = d.Type, Name = d.Name,
            ClipScene = d.ClipScene == 0 ? null : d.ClipScene,
            Source = d.Source is { } source ? source with {
                SamplePath = source.SamplePath is { } sample ? RelativeIfInside(sample, bundlePath) : null,
                PadSamples = source.PadSamples.ToImmutableDictionary(k => k.Key, k => RelativeIfInside(k.Value, bundlePath)) } : null,
            Bypass = d.Bypass, InsertSlot = d.InsertSlot,
            Params = d.Params.Count > 0 ? new(d.Params) : null,
            State = StateFile(DeviceMedia.Remap(d.Type, d.State, p => RelativeIfInside(p, bundlePath)), $"{owner}-{d.Id}", states),
            StateData = states == null && DeviceMedia.Remap(d.Type, d.State, p => RelativeIfInside(p, bundlePath)) is {} bytes ? Convert.ToBase64String(bytes) : null,
            SidechainTrack = d.Sidechain?.SourceTrackId, SidechainPoint = d.Sidechain?.Point.ToString(), SidechainGain = d.Sidechain?.GainDb,
            MidiFrom = d.MidiFrom,
            Isolated = d.Isolated ? true : null,
        })];
    }

    /// <summary>
    /// Skips entries with Id 0, an empty Type, or an Id that is already in ids; the caller owns
    /// ids, so the first occurrence wins across every call that shares the set. A blank name gets
    /// the type's default name. InsertSlot is kept only within 0..255, so 300 becomes null. Params
    /// drop empty keys and NaN or infinite values. MidiFrom is kept only when it is nonzero and the
    /// type accepts it. Isolated is kept only for plugin types. A missing ClipScene becomes 0,
    /// which reverses the save side's 0-to-null.
    /// </summary>
    private static ImmutableList<DeviceModel> Devices(IEnumerable<DeviceDto>? dtos, HashSet<ulong> ids, string? bundlePath) =>
        (dtos ?? []).Where(d => d.Id != 0 && d.Type.Length > 0 && ids.Add(d.Id))
            .Select(d => new DeviceModel(d.Id, d.Type, string.IsNullOrWhiteSpace(d.Name) ? DeviceTypes.DefaultName(d.Type) : d.Name) { Bypass = d.Bypass,
                Source = d.Source is { } source ? source with { SamplePath = source.SamplePath is { } path ? ResolvePath(path, bundlePath) : null,
                    PadSamples = source.PadSamples.ToImmutableDictionary(k => k.Key, k => ResolvePath(k.Value, bundlePath)) } : null,
                InsertSlot = d.InsertSlot is { } s && s is >= 0 and <= 255 ? s : null,
                Params = (d.Params ?? new Dictionary<string, double>()).Where(p => !string.IsNullOrEmpty(p.Key) && double.IsFinite(p.Value)).ToImmutableDictionary(),
                State = DeviceMedia.Remap(d.Type, ReadState(d.State, d.StateData, bundlePath), p => ResolvePath(p, bundlePath)),
                Sidechain = ReadSidechain(d.Type, d.SidechainTrack, d.SidechainPoint, d.SidechainGain),
                MidiFrom = d.MidiFrom is { } midiFrom and not 0 && DeviceTypes.AcceptsMidiFrom(d.Type) ? midiFrom : null,
                Isolated = d.Isolated == true && DeviceTypes.IsPlugin(d.Type),
                ClipScene = d.ClipScene ?? 0,
            })
            .ToImmutableList();
}
