using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Session clips ──────────────

    /// <summary>
    /// Takes a session clip's effects (the source track's clip effects of <paramref name="sceneId"/>)
    /// along to the clip's new slot: a move within the track only re-files them under
    /// <paramref name="toSceneId"/>; otherwise they are copied onto the destination with new ids,
    /// and the clip's automation of them follows the new ids.
    /// </summary>
    private static (TrackModel Destination, SessionClipModel Clip) CarryClipEffects(TrackModel source, ulong sceneId,
        TrackModel destination, ulong toSceneId, SessionClipModel clip, ImmutableList<AutomationLane> automation, bool move)
    {
        var effects = source.ClipEffectsOf(sceneId);
        if (effects.Count == 0) return (destination, clip);
        if (move)
            return (destination with
            {
                ClipEffects = destination.ClipEffects.Select(d => d.ClipScene == sceneId ? d with { ClipScene = toSceneId } : d).ToImmutableList(),
            }, clip);
        ulong next = destination.NextDeviceId;
        var ids = effects.ToDictionary(d => d.Id, _ => next++);
        var copies = effects.Select(d => d with { Id = ids[d.Id], ClipScene = toSceneId });
        var lanes = automation.Select(l => l.Target.Kind == AutomationKind.DeviceParam && ids.TryGetValue(l.Target.Id, out ulong id)
            ? l with { Target = l.Target with { Id = id } } : l).ToImmutableList();
        return (destination with { ClipEffects = destination.ClipEffects.AddRange(copies), NextDeviceId = next },
            clip with { Automation = lanes });
    }
}
