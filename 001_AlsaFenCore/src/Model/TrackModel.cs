/*
 * Immutable snapshot of one track's settings and content, with helpers that look up its clips,
 * devices and automation lanes. Changes are made by copying the record with new init values.
 * EngineChain builds the device chain for the engine: rack bypass is applied to the insert
 * devices, the track's clip effects are placed in front of them, and the result goes to the
 * channel. A static weak cache keeps repeated reads from building a new combined list when the
 * same list instances are passed again.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using AlsaFen.Engine;

namespace AlsaFen.Core.Model;

public sealed record TrackModel(ulong Id, TrackType Type, string Name, string Color,
    double VolumeDb = 0, double Pan = 0, bool Mute = false, bool Solo = false, bool Arm = false)
{
    /// <summary>
    /// Default value of Output.
    /// </summary>
    public const ulong MasterOutput = 0;
    public const ulong NoOutput = ulong.MaxValue;
    public const double MaxSendDb = 0;

    public ImmutableList<ClipModel> Clips { get; init; } = ImmutableList<ClipModel>.Empty;
    public ImmutableList<TakeLaneModel> TakeLanes { get; init; } = [];
    public ulong NextTakeId { get; init; } = 1;
    public bool Disabled { get; init; }
    public bool Hidden { get; init; }
    public string MixRole { get; init; } = "";
    public string MixPlane { get; init; } = "";
    public bool MixLocked { get; init; }
    public bool SpacePinned { get; init; }
    public ulong? SpaceLink { get; init; }
    public int MixLockParts { get; init; }
    public bool SpaceLinkMotionOff { get; init; }
    public ulong? SpaceFollow { get; init; }
    public double SpaceFollowAzimuth { get; init; }
    public double SpaceFollowDistance { get; init; } = 1;
    public double SpaceFollowLag { get; init; }
    public ImmutableList<TrackAlternative> Alternatives { get; init; } = [];
    public ulong ActiveAlternative { get; init; }
    public ulong NextAlternativeId { get; init; } = 1;
    public InstrumentModel? Instrument { get; init; }
    public ImmutableList<DeviceModel> Devices { get; init; } = ImmutableList<DeviceModel>.Empty;
    public ulong NextDeviceId { get; init; } = 1;
    public ImmutableList<DeviceRackModel> Racks { get; init; } = [];
    public ChannelModel Channel { get; init; } = ChannelModel.Default;
    public ImmutableList<DeviceModel> ClipEffects { get; init; } = ImmutableList<DeviceModel>.Empty;

    /// <summary>
    /// Filters every clip effect by its ClipScene and returns a new list on each call.
    /// </summary>
    public ImmutableList<DeviceModel> ClipEffectsOf(ulong sceneId) =>
        ClipEffects.Where(d => d.ClipScene == sceneId).ToImmutableList();

    /// <summary>
    /// Ids that the channel claims are looked up only in Channel. Other ids are searched in Devices
    /// first and then in ClipEffects, so the insert wins if both lists hold the id.
    /// </summary>
    public DeviceModel? FindDevice(ulong id)
    {
        if (ChannelModel.IsChannelDevice(id))
        {
            return Channel.Get(id);
        }

        return Devices.Find(d => d.Id == id) ?? ClipEffects.Find(d => d.Id == id);
    }
    /// <summary>
    /// Clip effects come before the rack-processed inserts. For example, clip effects [A, B] and
    /// inserts [C] give [A, B, C], which is then passed to Channel.ChainWith.
    /// </summary>
    public ImmutableList<DeviceModel> EngineChain =>
        Channel.ChainWith(WithClipEffects(ClipEffects, DeviceRacks.ApplyBypass(Devices, Racks)));
    
    /// <summary>
    /// Two-level cache keyed by list instance, not by content. The outer key is the clip-effects
    /// list and the inner key is the inserts list. An entry disappears once either list is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ImmutableList<DeviceModel>,
        ConditionalWeakTable<ImmutableList<DeviceModel>, ImmutableList<DeviceModel>>> ClipChains = [];

    private static ImmutableList<DeviceModel> WithClipEffects(ImmutableList<DeviceModel> clip,
        ImmutableList<DeviceModel> inserts)
    {
        // With no clip effects, the inserts list is returned as is and nothing is cached.
        if (clip.Count == 0)
        {
            return inserts;
        }

        var cache = ClipChains.GetOrCreateValue(clip);
        // The lock makes the lookup and the insert one step, so concurrent callers with the same
        // pair of lists get the same chain instance.
        lock (cache)
        {
            if (cache.TryGetValue(inserts, out var chain))
            {
                return chain;
            }

            chain = clip.AddRange(inserts);
            cache.AddOrUpdate(inserts, chain);
            return chain;
        }
    }

    public TuningRetune TuningRetune { get; init; } = TuningRetune.Off;
    public double TuningBendRange { get; init; } = 48;
    public int MidiInputChannel { get; init; } = -1;
    public string MidiInputPortId { get; init; } = "";
    public string MidiInputPortName { get; init; } = "";
    public int InputChannel { get; init; }
    public int InputChannels { get; init; } = 2;
    public MonitorMode Monitor { get; init; } = MonitorMode.Auto;
    public ulong Output { get; init; } = MasterOutput;
    public ImmutableList<AutomationLane> Automation { get; init; } = ImmutableList<AutomationLane>.Empty;
    public AutomationLane? FindLane(AutomationTarget target) =>
        Automation.Find(l => l.Target == target);
    public ImmutableDictionary<ulong, double> Sends { get; init; } = ImmutableDictionary<ulong, double>.Empty;
    public bool PreFader { get; init; }
    public ImmutableDictionary<ulong, SessionClipModel> SessionClips { get; init; } =
        ImmutableDictionary<ulong, SessionClipModel>.Empty;
    public FrozenTrack? Frozen { get; init; }
    public bool IsFrozen => Frozen is not null;
    public bool HasClips => Type is TrackType.Audio or TrackType.Midi;
    public bool IsReturn => Type == TrackType.Return;
    public bool IsGroup => Type == TrackType.Group;
    /// <summary>
    /// A return with no entry in Sends reads as -70 dB.
    /// </summary>
    public double SendDb(ulong returnId) => Sends.TryGetValue(returnId, out var db) ? db : -70;
    public ClipModel? FindClip(ulong id) => Clips.Find(c => c.Id == id);
}
