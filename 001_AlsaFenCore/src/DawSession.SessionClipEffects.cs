using AlsaFen.Core.Modular;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>The effects of a Session clip, in chain order.</summary>
    public IReadOnlyList<DeviceModel> SessionClipEffects(ulong trackId, ulong sceneId) =>
        RequireSlotTrack(trackId, sceneId).ClipEffectsOf(sceneId);

    /// <summary>
    /// Adds an effect that runs only while one Session clip plays: an audio effect after the clip's
    /// sound, or a MIDI effect (MIDI tracks) before the track's own. The index counts among the
    /// clip's effects of the same kind; the end by default. One Undo step; returns the device id.
    /// </summary>
    public ulong AddSessionClipEffect(ulong trackId, ulong sceneId, string type, int? index = null)
    {
        TrackModel track = RequireSlotTrack(trackId, sceneId);
        var category = DeviceTypes.FindBuiltIn(type)?.Category;
        if (category is not (DeviceCategory.AudioEffect or DeviceCategory.MidiEffect) && !DeviceTypes.IsPlugin(type))
            throw new ArgumentException($"Unknown effect type '{type}'.");
        bool midi = category == DeviceCategory.MidiEffect;
        if (midi && track.Type != TrackType.Midi) throw new ArgumentException("MIDI effects require a MIDI track.");
        ulong id = track.NextDeviceId;
        var device = new DeviceModel(id, type, DeviceTypes.DefaultName(type))
        {
            ClipScene = sceneId,
            State = ModularCatalog.IsModular(type) ? ModularCatalog.DefaultPatch(type).ToState()
                : ConvolutionImpulse.Is(type) ? ConvolutionImpulse.DefaultState() : null,
        };
        UpdateTrack(trackId, t => t with
        {
            ClipEffects = t.ClipEffects.Insert(ClipEffectPosition(t, sceneId, midi, index, null), device),
            NextDeviceId = id + 1,
        }, "Add Clip Effect");
        return id;
    }

    /// <summary>Moves a clip effect within its clip's chain (among the effects of its kind).</summary>
    public void MoveSessionClipEffect(ulong trackId, ulong deviceId, int index)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        DeviceModel device = track.ClipEffects.Find(d => d.Id == deviceId) ?? throw new ArgumentException($"No clip effect {deviceId} on this track.");
        bool midi = IsMidiEffect(device.Type);
        var same = track.ClipEffects.Where(d => d.ClipScene == device.ClipScene && IsMidiEffect(d.Type) == midi).ToList();
        if (same.IndexOf(device) == Math.Clamp(index, 0, same.Count - 1)) return;
        UpdateTrack(trackId, t =>
        {
            var rest = t with { ClipEffects = t.ClipEffects.Remove(device) };
            return rest with { ClipEffects = rest.ClipEffects.Insert(ClipEffectPosition(rest, device.ClipScene, midi, index, null), device) };
        }, "Move Clip Effect");
    }

    /// <summary>Deletes a clip effect.</summary>
    public void RemoveSessionClipEffect(ulong trackId, ulong deviceId)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        DeviceModel device = track.ClipEffects.Find(d => d.Id == deviceId) ?? throw new ArgumentException($"No clip effect {deviceId} on this track.");
        UpdateTrack(trackId, t => t with { ClipEffects = t.ClipEffects.Remove(device) }, "Delete Clip Effect");
    }

    private TrackModel RequireSlotTrack(ulong trackId, ulong sceneId)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (!track.SessionClips.ContainsKey(sceneId)) throw new ArgumentException("This slot has no clip.");
        return track;
    }

    private static bool IsMidiEffect(string type) => DeviceTypes.FindBuiltIn(type)?.Category == DeviceCategory.MidiEffect;

    /// <summary>Where in the track's clip-effect list the index-th effect of one kind of one clip goes.</summary>
    private static int ClipEffectPosition(TrackModel track, ulong sceneId, bool midi, int? index, DeviceModel? _)
    {
        var all = track.ClipEffects;
        var same = all.Select((d, i) => (d, i)).Where(x => x.d.ClipScene == sceneId && IsMidiEffect(x.d.Type) == midi).ToList();
        if (same.Count == 0)
        {
            // MIDI effects of a clip come before its audio effects.
            var clip = all.Select((d, i) => (d, i)).Where(x => x.d.ClipScene == sceneId).ToList();
            return clip.Count == 0 ? all.Count : midi ? clip[0].i : clip[^1].i + 1;
        }
        int at = Math.Clamp(index ?? same.Count, 0, same.Count);
        return at < same.Count ? same[at].i : same[^1].i + 1;
    }
}
