using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>
/// The master channel's editable state.
/// <see cref="Devices"/> is the non-rack mixer-strip chain; <see cref="Channel"/> is the
/// mandatory terminal device whose <see cref="DeviceModel.Enabled"/>
/// is the Master mute, not a bypass. <see cref="EngineChain"/> is the send-ready chain.
/// </summary>
public sealed record MasterModel(double VolumeDb = 0.0, double Pan = 0.0)
{
    /// <summary>
    /// The positional parameter is re-declared as an init property so that `with` expressions can
    /// replace it; the default of 0.0 dB leaves the master level at unity gain.
    /// </summary>
    public double VolumeDb { get; init; } = VolumeDb;
    /// <summary>
    /// Defaults to 0.0 and is set the same way as VolumeDb.
    /// </summary>
    public double Pan { get; init; } = Pan;
    /// <summary>
    /// Excludes the Channel device, which EngineChain appends last. FindDevice searches this list
    /// for non-channel ids and returns null when nothing matches, or the first match if ids repeat.
    /// </summary>
    public ImmutableList<DeviceModel> Devices { get; init; } = ImmutableList<DeviceModel>.Empty;
    /// <summary>Master data-device ids start at 1.</summary>
    public ulong NextDeviceId { get; init; } = 1;
    /// <summary>The rack scope (0 = Master chain), mirroring a track's <see cref="TrackModel.Racks"/>.</summary>
    public ImmutableList<DeviceRackModel> Racks { get; init; } = [];
    /// <summary>Master-scope automation lanes (Master VolumeDb / Pan).</summary>
    public ImmutableList<AutomationLane> Automation { get; init; } = [];
    /// <summary>The mandatory terminal (output/mute) device.</summary>
    public ChannelModel Channel { get; init; } = ChannelModel.Default;

    /// <summary>Find a data device by id; the channel id resolves to <see cref="Channel"/>.</summary>
    public DeviceModel? FindDevice(ulong id) =>
        ChannelModel.IsChannelDevice(id) ? Channel.Get(id) : Devices.Find(d => d.Id == id);

    /// <summary>The send-ready chain: racks with bypass applied, then terminated by the
    /// channel device.</summary>
    public ImmutableList<DeviceModel> EngineChain => Channel.ChainWith(DeviceRacks.ApplyBypass(Devices, Racks));
}
